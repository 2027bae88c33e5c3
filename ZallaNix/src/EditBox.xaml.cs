/*
 * Pairs a text box named tb with dependency properties for a label, text, enabled state, tooltip
 * and return-key setting. Focus can be given directly through Focus or SelectAll, or from a
 * binding by switching TextBoxFocused to true, which queues focus and full selection on the
 * dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for EditBox.xaml
    /// </summary>
    public partial class EditBox : UserControl
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(EditBox));
        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(EditBox),
         new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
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

        /// <summary>
        /// Selects the whole text before focusing, so the box gets focus with everything
        /// highlighted. Returns the result of tb.Focus, which is false when the text box could not
        /// take focus.
        /// </summary>
        public bool Focus()
        {
            tb.SelectAll();
            return tb.Focus();
        }

        public void SelectAll()
        {
            tb.SelectAll();
        }

        void GotFocus_SelectAll(object sender, RoutedEventArgs e)
        {
            tb.SelectAll();
        }

        public static readonly DependencyProperty TextBoxEnabledProperty = DependencyProperty.Register("TextBoxEnabled", typeof(bool), typeof(EditBox), new PropertyMetadata(false));
        public bool TextBoxEnabled
        {
            get { return (bool)GetValue(TextBoxEnabledProperty); }
            set { SetValue(TextBoxEnabledProperty, value); }
        }

        public EditBox()
        {
            InitializeComponent();
            // The property is registered with false, but this sets true as a local value, which
            // outranks style setters and the registered default.
            TextBoxEnabled = true;
        }

        /// <summary>
        /// WPF only runs the change callback when the value actually changes, so a binding must set
        /// false before a second true can refocus the box.
        /// </summary>
        public static readonly DependencyProperty TextBoxFocusedProperty = DependencyProperty.Register("TextBoxFocused", typeof(bool), typeof(EditBox), new PropertyMetadata(false, new PropertyChangedCallback(ChangeOn_TextIsFocused)));

        public static void ChangeOn_TextIsFocused(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Only a switch to true acts; going back to false leaves focus where it is.
            if ((bool)e.NewValue)
            {
                EditBox Stc = obj as EditBox;
                Stc.SetFocusOn();
            }
        }
        public void SetFocusOn()
        {
            // Deferred at ContextIdle so focusing runs after pending layout and loading work. The
            // selection follows the focus inside the same callback.
            this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
                      new Action(() =>
                      {
                          tb.Focus();
                          tb.SelectAll();
                      }
                      ));
        }

        public bool TextBoxFocused
        {
            get { return (bool)GetValue(TextBoxFocusedProperty); }
            set { SetValue(TextBoxFocusedProperty, value); }
        }

        public static readonly DependencyProperty TextBoxToolTipProperty = DependencyProperty.Register("TextBoxToolTip", typeof(string), typeof(EditBox), new PropertyMetadata(null));
        public string TextBoxToolTip
        {
            get { return (string)GetValue(TextBoxToolTipProperty); }
            set { SetValue(TextBoxToolTipProperty, value); }
        }

        public static readonly DependencyProperty AcceptsReturnProperty = DependencyProperty.Register("AcceptsReturn", typeof(bool), typeof(EditBox), new PropertyMetadata(false));
        public bool AcceptsReturn
        {
            get { return (bool)GetValue(AcceptsReturnProperty); }
            set { SetValue(AcceptsReturnProperty, value); }
        }

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
        }
    }
}
