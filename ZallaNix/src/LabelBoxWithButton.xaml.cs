/*
 * Backs a control that combines a label, a text display and a button, exposing each part's content
 * through dependency properties for binding. Unlike EditBoxWithButton, Text has no metadata, so it
 * defaults to null and binds one-way by default. The enable flag feeds a callback that only dims
 * the button named in the markup. ButtonCommand is typed as object.
 */
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for LabelBoxWithButton.xaml
    /// </summary>
    public partial class LabelBoxWithButton : UserControl
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(LabelBoxWithButton));
        /// <summary>
        /// No metadata is given, so the default is null and bindings are one-way unless they ask
        /// for two-way.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(LabelBoxWithButton));
        public static readonly DependencyProperty ButtonLabelProperty = DependencyProperty.Register("ButtonLabel", typeof(string), typeof(LabelBoxWithButton));
        /// <summary>
        /// Defaults to true, and its callback runs only on a change, so the button keeps its markup
        /// opacity until the value is first set to false.
        /// </summary>
        public static readonly DependencyProperty ButtonIsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(LabelBoxWithButton), new PropertyMetadata(true, OnIsEnabledChanged));
        public static readonly DependencyProperty ButtonCommandProperty = DependencyProperty.Register("ButtonCommand", typeof(object), typeof(LabelBoxWithButton));
        public LabelBoxWithButton()
        {
            InitializeComponent();
        }
        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string Text
        {
            get { return(string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string ButtonLabel
        {
            get { return (string)GetValue(ButtonLabelProperty); }
            set { SetValue(ButtonLabelProperty, value); }
        }

        /// <summary>
        /// Uses the same mapping as the other controls: true gives opacity 1.0 and false gives 0.5,
        /// e.g. setting ButtonIsEnabled to false halves the button's opacity.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = d as LabelBoxWithButton;
            if ((bool)e.NewValue)
            {
                ctl.button.Opacity = 1.0;
            }
            else
            {
                ctl.button.Opacity = 0.5;
            }
        }

        public bool ButtonIsEnabled
        {
            get { return (bool)GetValue(ButtonIsEnabledProperty); }
            set { SetValue(ButtonIsEnabledProperty, value); }
        }

        /// <summary>
        /// Typed as object, so assigning a value does not check that it is a command.
        /// </summary>
        public object ButtonCommand
        {
            get { return GetValue(ButtonCommandProperty); }
            set { SetValue(ButtonCommandProperty, value); }
        }
    }
}
