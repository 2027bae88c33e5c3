/*
 * Backs a composite control with a label, a text box and a button, exposing each part through WPF
 * dependency properties that its markup can bind to. Each CLR property only wraps GetValue and
 * SetValue, so bindings and styles set values without going through the setters. Text binds
 * two-way by default, so edits flow back to the bound source. Only the button enable flag has a
 * change callback, and that callback dims the button named in the markup.
 */
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for EditBoxWithButton.xaml
    /// </summary>
    public partial class EditBoxWithButton : UserControl
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(EditBoxWithButton));
        /// <summary>
        /// Defaults to an empty string rather than null, and binds two-way unless a binding says
        /// otherwise, so a plain binding on Text writes typed text back to its source.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(EditBoxWithButton), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty ButtonLabelProperty = DependencyProperty.Register("ButtonLabel", typeof(string), typeof(EditBoxWithButton));
        public static readonly DependencyProperty TextIsEnabledProperty = DependencyProperty.Register("TextIsEnabled", typeof(bool), typeof(EditBoxWithButton), new PropertyMetadata(true));
        /// <summary>
        /// Defaults to true, and WPF runs the callback only when the value actually changes, so the
        /// button keeps its markup opacity until this is first set to false.
        /// </summary>
        public static readonly DependencyProperty ButtonIsEnabledProperty = DependencyProperty.Register("ButtonIsEnabled", typeof(bool), typeof(EditBoxWithButton), new PropertyMetadata(true, OnIsEnabledChanged));
        /// <summary>
        /// Typed as object rather than a command interface, so no type check happens when a value
        /// is assigned.
        /// </summary>
        public static readonly DependencyProperty ButtonCommandProperty = DependencyProperty.Register("ButtonCommand", typeof(object), typeof(EditBoxWithButton));

        public EditBoxWithButton()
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
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public bool TextIsEnabled
        {
            get { return (bool)GetValue(TextIsEnabledProperty); }
            set { SetValue(TextIsEnabledProperty, value); }
        }
        public string ButtonLabel
        {
            get { return (string)GetValue(ButtonLabelProperty); }
            set { SetValue(ButtonLabelProperty, value); }
        }

        /// <summary>
        /// Maps true to full opacity and false to half, e.g. setting ButtonIsEnabled to false sets
        /// the button's Opacity to 0.5; this callback changes only appearance.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = d as EditBoxWithButton;
            bool enabled = (bool)e.NewValue;
            if (enabled)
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
        public object ButtonCommand
        {
            get { return GetValue(ButtonCommandProperty); }
            set { SetValue(ButtonCommandProperty, value); }
        }
    }
}
