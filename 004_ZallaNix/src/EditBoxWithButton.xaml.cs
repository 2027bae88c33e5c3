/*
 * A labelled text box paired with a button, exposing the label, text, button caption, enabled
 * flags and button command as dependency properties. Its only logic dims the button to half
 * opacity whenever ButtonIsEnabled turns false and restores full opacity when it turns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for EditBoxWithButton.xaml
    /// </summary>
    public partial class EditBoxWithButton : UserControl
    {

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(object), typeof(EditBoxWithButton));
        
        /// <summary>
        /// Text defaults to an empty string rather than null and is kept in the navigation journal.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(EditBoxWithButton),
                new FrameworkPropertyMetadata("",FrameworkPropertyMetadataOptions.Journal));

        public static readonly DependencyProperty ButtonLabelProperty =
            DependencyProperty.Register("ButtonLabel", typeof(string), typeof(EditBoxWithButton));

        /// <summary>
        /// Both enabled flags default to true, so the text and the button start usable without any
        /// setting.
        /// </summary>
        public static readonly DependencyProperty TextIsEnabledProperty =
            DependencyProperty.Register("TextIsEnabled", typeof(bool), typeof(EditBoxWithButton), new PropertyMetadata(true));

        /// <summary>
        /// OnIsEnabledChanged runs only on an actual change. With the default of true it is not
        /// called at construction, and the button keeps its initial opacity until the flag first
        /// becomes false.
        /// </summary>
        public static readonly DependencyProperty ButtonIsEnabledProperty =
            DependencyProperty.Register("ButtonIsEnabled", typeof(bool), typeof(EditBoxWithButton), new PropertyMetadata(true, OnIsEnabledChanged));

        /// <summary>
        /// Typed as object rather than ICommand, so any value can be assigned or bound here.
        /// </summary>
        public static readonly DependencyProperty ButtonCommandProperty =
            DependencyProperty.Register("ButtonCommand", typeof(object), typeof(EditBoxWithButton));
 
        public EditBoxWithButton()
        {
            InitializeComponent();
        }

        public object Label
        {
            get
            {
                return GetValue(LabelProperty);
            }
            set
            {
                SetValue(LabelProperty, value);
            }
        }

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        public bool TextIsEnabled
        {
            get
            {
                return (bool)GetValue(TextIsEnabledProperty);
            }
            set
            {
                SetValue(TextIsEnabledProperty, value);
            }
        }

        public string ButtonLabel
        {
            get
            {
                return (string)GetValue(ButtonLabelProperty);
            }
            set
            {
                SetValue(ButtonLabelProperty, value);
            }
        }

        /// <summary>
        /// Gives only a visual cue: true sets opacity 1.0 and false sets 0.5. The callback itself
        /// does not disable the button or block its command.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var obj = (EditBoxWithButton)d;

            var newValue = (bool)e.NewValue;
            if (newValue == true)
                obj.button.Opacity = 1.0;
            else
                obj.button.Opacity = 0.5;
        }

        public bool ButtonIsEnabled
        {
            get
            {
                return (bool)GetValue(ButtonIsEnabledProperty);
            }
            set
            {
                SetValue(ButtonIsEnabledProperty, value);
            }
        }

        public object ButtonCommand
        {
            get
            {
                return GetValue(ButtonCommandProperty);
            }
            set
            {
                SetValue(ButtonCommandProperty, value);
            }
        }
    }
}
