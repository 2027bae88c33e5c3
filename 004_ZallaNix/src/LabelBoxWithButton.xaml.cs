/*
 * A WPF user control that exposes a caption, a text value, a button caption, a button command and
 * a button-enabled flag as dependency properties, so each can be bound or styled. The only logic
 * is the flag's change callback, which sets the opacity of the element named button.
 */
using System; // PropertyChangedEventHandler, EventArgs, IDisposable
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls; // Grid
using System.Windows.Automation.Text;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB;


namespace ZallaNix
{
    // Interaction logic for LabelBoxWithButton.xaml
    public partial class LabelBoxWithButton : UserControl
    {
        public LabelBoxWithButton() => InitializeComponent();

        // make it obvious what caption (if any) this control has
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(LabelBoxWithButton));

        /// <summary>
        /// Typed as object rather than string, so the caption can hold any value or element, not
        /// only text.
        /// </summary>
        public object Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        /// <summary>
        /// No metadata is given, so Text defaults to null and binds one-way unless a binding asks
        /// for two-way.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(LabelBoxWithButton));
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly DependencyProperty ButtonLabelProperty = DependencyProperty.Register("ButtonLabel", typeof(string), typeof(LabelBoxWithButton));
        public string ButtonLabel
        {
            get => (string)GetValue(ButtonLabelProperty);
            set => SetValue(ButtonLabelProperty, value);
        }

        /// <summary>
        /// Only the button's opacity changes here: true gives 1 and false gives 0.5.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LabelBoxWithButton x)
            {
                if ((bool)e.NewValue)
                {
                    x.button.Opacity = 1;
                }
                else
                {
                    x.button.Opacity = .5;
                }
            }
        }
        /// <summary>
        /// The default is true and the callback runs only when the value changes. So the button
        /// keeps its starting opacity until the flag is first set to false.
        /// </summary>
        public static readonly DependencyProperty ButtonIsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(LabelBoxWithButton), new PropertyMetadata(true, OnIsEnabledChanged));
        public bool ButtonIsEnabled
        {
            get => (bool)GetValue(ButtonIsEnabledProperty);
            set => SetValue(ButtonIsEnabledProperty, value);
        }
        /// <summary>
        /// Typed as object, so any value is accepted here and nothing checks that it is a command.
        /// </summary>
        public static readonly DependencyProperty ButtonCommandProperty = DependencyProperty.Register("ButtonCommand", typeof(object), typeof(LabelBoxWithButton));
        public object ButtonCommand
        {
            get => GetValue(ButtonCommandProperty);
            set => SetValue(ButtonCommandProperty, value);
        }
    }

}
