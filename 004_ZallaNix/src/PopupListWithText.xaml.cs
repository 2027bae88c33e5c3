/*
 * A WPF user control that pairs a list, bound through ItemsSource and SelectedItem, with a text
 * box named tb. SelectedItem and Text write back to their bindings by default. Change callbacks on
 * the other dependency properties act on the parts directly: they focus the text box, set the
 * opacity of the element named cb, and show or collapse the text box. Focus that lands on the
 * control itself is passed on to the text box, and the text box then selects all its text.
 */
using System; // PropertyChangedEventHandler, EventArgs, IDisposable
using System.Windows;
using System.Collections;
using System.Windows.Threading;

namespace ZallaNix
{
    // Interaction logic for PopupListWithText.xaml
    public partial class PopupListWithText : System.Windows.Controls.UserControl
    {
        public PopupListWithText() => InitializeComponent();

        // make it obvious what caption (if any) this control has
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(PopupListWithText));

        public object Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        /// <summary>
        /// Typed as the non-generic IList, so any list of items can be bound, whatever its element
        /// type.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IList), typeof(PopupListWithText));
        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Registered as two-way by default, so a plain binding on SelectedItem updates the source
        /// when the user picks an item.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(PopupListWithText), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// Two-way by default, like SelectedItem, so typing in the text box flows back to a plain
        /// binding.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(PopupListWithText), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly DependencyProperty TextIsEnabledProperty = DependencyProperty.Register("TextIsEnabled", typeof(bool), typeof(PopupListWithText), new PropertyMetadata(true));
        public bool TextIsEnabled
        {
            get => (bool)GetValue(TextIsEnabledProperty);
            set => SetValue(TextIsEnabledProperty, value);
        }

        /// <summary>
        /// Default false. The callback fires only on a change, so to focus the text box again the
        /// value must go back to false before it is set to true.
        /// </summary>
        public static readonly DependencyProperty TextIsFocusedProperty = DependencyProperty.Register("TextIsFocused", typeof(bool), typeof(PopupListWithText), new PropertyMetadata(false, ChangeOn_TextIsFocused));

        /// <summary>
        /// Acts only when the new value is true; setting the flag to false does not move focus
        /// away.
        /// </summary>
        public static void ChangeOn_TextIsFocused(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                var x = obj as PopupListWithText;
                x.SetFocusOn();
            }
        }
        /// <summary>
        /// Focus is queued at ContextIdle rather than set at once, so it runs after pending layout
        /// and input work has been handled.
        /// </summary>
        public void SetFocusOn()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => 
                    {
                        tb.Focus();
                    }));
        }

        public bool TextIsFocused
        {
            get => (bool)GetValue(TextIsFocusedProperty);
            set => SetValue(TextIsFocusedProperty, value);
        }

        /// <summary>
        /// Like the text-focus flag, this changes only the opacity of cb: 1 when true, 0.5 when
        /// false. The default true sends no callback.
        /// </summary>
        private static void OnComboBoxIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PopupListWithText x)
            {
                if ((bool)e.NewValue)
                {
                    x.cb.Opacity = 1;
                }
                else
                {
                    x.cb.Opacity = .5;
                }
            }
        }
        public static readonly DependencyProperty ComboBoxIsEnabledProperty = DependencyProperty.Register("ComboBoxIsEnabled", typeof(bool), typeof(PopupListWithText), new PropertyMetadata(true, OnComboBoxIsEnabledChanged));
        public bool ComboBoxIsEnabled
        {
            get => (bool)GetValue(ComboBoxIsEnabledProperty);
            set => SetValue(ComboBoxIsEnabledProperty, value);
        }

        /// <summary>
        /// Collapsed, unlike Hidden, gives up the text box's layout space, so the other parts can
        /// take its room.
        /// </summary>
        private static void OnTextIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PopupListWithText x)
            {
                if ((bool)e.NewValue)
                {
                    x.tb.Visibility = Visibility.Visible;
                }
                else
                {
                    x.tb.Visibility = Visibility.Collapsed;
                }
            }
        }
        public static readonly DependencyProperty TextIsVisibleProperty = DependencyProperty.Register("TextIsVisible", typeof(bool), typeof(PopupListWithText), new PropertyMetadata(true, OnTextIsVisibleChanged));
        public bool TextIsVisible
        {
            get => (bool)GetValue(TextIsVisibleProperty);
            set => SetValue(TextIsVisibleProperty, value);
        }

        /// <summary>
        /// Passes focus that lands on the control itself on to the text box, where tb_GotFocus then
        /// selects its contents.
        /// </summary>
        private void Self_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.Focus();
        }

        /// <summary>
        /// Selecting all the text on focus means that typing replaces the current value instead of
        /// adding to it.
        /// </summary>
        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.SelectAll();
        }
    }

}
