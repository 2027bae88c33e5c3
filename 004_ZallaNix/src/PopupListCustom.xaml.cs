/*
 * A combo box cb paired with a text box tb that lets the user pick a listed value or choose the
 * "Custom" entry and type a free value. Setting SelectedItem, by binding or code, copies its text
 * into tb and then picks a mode: a value equal to "Custom" or absent from ItemsSource enables tb
 * and points cb at Text, or at "Custom" while Text is null; a listed value disables tb and selects
 * it in cb. User picks in cb go through Cb_SelectionChanged, which enables and focuses tb only for
 * "Custom". SelectedItem and Text both bind two-way by default.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for PopupListCustom.xaml
    /// </summary>
    public partial class PopupListCustom : UserControl
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof (object), typeof (PopupListCustom));
        /// <summary>
        /// Typed as IList because the change callback calls Contains with the new value's
        /// ToString(), so a match needs an element equal to that string.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof (IList), typeof (PopupListCustom));
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(PopupListCustom), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SelectedItem_PropertyChanged));
              
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof (string), typeof (PopupListCustom), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public PopupListCustom()
        {
            InitializeComponent();
        }

        public IList ItemsSource
        {
            get { return (IList)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        private static void SelectedItem_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            PopupListCustom theObj = obj as PopupListCustom;

            if (theObj != null)
            {
                theObj.tb.Text = e.NewValue.ToString();

                // Example: with ItemsSource {"A","B","Custom"}, a new value "C" is not listed, so
                // tb is enabled and cb shows Text or "Custom"; a new value "B" disables tb and
                // selects "B".
                if (theObj.IsCustom(e.NewValue.ToString()) || !(theObj.ItemsSource.Contains(e.NewValue.ToString())))
                {
                    theObj.tb.IsEnabled = true;

                    if (theObj.GetValue(PopupListCustom.TextProperty) == null)
                    {
                        theObj.cb.SelectedItem = "Custom";
                    }
                    else
                    {
                        theObj.cb.SelectedItem = theObj.GetValue(PopupListCustom.TextProperty).ToString();
                    }
                }
                else
                {
                    theObj.tb.IsEnabled = false;
                    theObj.cb.SelectedItem = e.NewValue.ToString();
                }
                
            }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }


        private void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // AddedItems is empty when the selection is cleared, which leaves tb in whatever state
            // it had.
            if (e.AddedItems.Count > 0)
            {
                if (IsCustom(e.AddedItems[0].ToString()))
                {
                    tb.IsEnabled = true;
                    // Enabling comes before Focus because a disabled element cannot take keyboard
                    // focus.
                    tb.SelectAll();
                    tb.Focus();
                }
                else
                {
                    tb.IsEnabled = false;

                }
            }
        }

        /// <summary>
        /// The sentinel entry is matched by exact, case-sensitive string equality.
        /// </summary>
        public bool IsCustom(string s)
        {
            return s == "Custom";
        }

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all on focus makes typing replace the current text instead of appending to
            // it.
            tb.SelectAll();
        }
    }
}
