/*
 * Wraps a TextBox named tb in a user control and exposes Label, Text, TextBoxEnabled,
 * TextBoxToolTip, AcceptsReturn and TextBoxFocused as dependency properties for binding. Text
 * binds two-way by default, so edits flow back to the bound source without extra binding settings.
 * Focus can be driven from a view model: a change of TextBoxFocused to true runs
 * ChangeOn_TextIsFocused, which queues a focus-and-select-all on the dispatcher. Focus and
 * SelectAll act on the inner TextBox directly.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for EditBox.xaml
    /// </summary>
    public partial class EditBox : UserControl
    {
        public EditBox()
        {
            InitializeComponent();
            // The registered default is false, so each instance turns itself on here; a value set
            // later in XAML or by a binding replaces it.
            this.TextBoxEnabled = true;
        }





        public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register("Label", typeof(object),
            typeof(EditBox));

        /// <summary>
        /// The default is an empty string rather than null, and BindsTwoWayByDefault makes a plain
        /// binding on Text write back to its source.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string),
            typeof(EditBox), new FrameworkPropertyMetadata("",FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


        public static readonly DependencyProperty TextBoxEnabledProperty =
        DependencyProperty.Register("TextBoxEnabled", typeof(Boolean), typeof(EditBox), new PropertyMetadata(false));

        /// <summary>
        /// The callback runs only when the value changes, so a bound flag must return to false
        /// before a second true can move focus again.
        /// </summary>
        public static readonly DependencyProperty TextBoxFocusedProperty =
        DependencyProperty.Register("TextBoxFocused", typeof(Boolean), typeof(EditBox), new PropertyMetadata(false, ChangeOn_TextIsFocused));


        //use SetFocusOn()
        public bool Focus()
        {
            // Selects the text first, then gives keyboard focus; the result is the inner TextBox's
            // own Focus result, false when it could not take focus.
            tb.SelectAll();
            return tb.Focus();
            
        }


        
        public void SelectAll()
        {
            tb.SelectAll();
        }

        private void GotFocus_SelectAll(object sender, RoutedEventArgs e)
        {
            tb.SelectAll();
        }





        public static readonly DependencyProperty TextBoxToolTipProperty =
        DependencyProperty.Register("TextBoxToolTip", typeof(String), typeof(EditBox), new PropertyMetadata(null));

        public static readonly DependencyProperty AcceptsReturnProperty =
            DependencyProperty.Register("AcceptsReturn", typeof(bool),
            typeof(EditBox), new PropertyMetadata(false));


        #region Properties
        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string Text
        {
            get { return (string)(this.GetValue(EditBox.TextProperty)); }
            set { this.SetValue(EditBox.TextProperty, value); }
        }




        public bool TextBoxEnabled
        {
            get { return (bool)GetValue(TextBoxEnabledProperty); }
            set { SetValue(TextBoxEnabledProperty, value); }
        }

        /// <summary>
        /// To be bound to DependencyProperty with OneWayToSource binding. i.e. setting this property to
        /// true will result in the textbox being focused.
        /// </summary>
        public static void ChangeOn_TextIsFocused(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to true acts; a change to false leaves focus where it is.
            if ((bool)e.NewValue)
            {
                EditBox tb = obj as EditBox;
                tb.SetFocusOn();
            }
        }

        public void SetFocusOn()
        {
            // Runs later, at ContextIdle priority, after higher-priority dispatcher work such as
            // layout and rendering has finished.
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle,
                new Action(delegate()
                {
                    tb.Focus();
                    tb.SelectAll();
                }));
        }





        public bool TextBoxFocused
        {
            get { return (bool)GetValue(TextBoxFocusedProperty); }
            set { SetValue(TextBoxFocusedProperty, value); }
        }

        public String TextBoxToolTip
        {
            get { return (String)GetValue(TextBoxToolTipProperty); }
            set { SetValue(TextBoxToolTipProperty, value); }
        }

        public bool AcceptsReturn
        {
            get { return (bool)GetValue(AcceptsReturnProperty); }
            set { SetValue(AcceptsReturnProperty, value); }
        }
        #endregion

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {

        }
    }
}
