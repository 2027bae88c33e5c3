/*
 * Pairs a combo box (cb) with a text box (tb) so a value is either picked from ItemsSource or
 * typed in tb. When SelectedItem changes, its string form is copied into tb. Then cb is set to
 * that value, or to a custom entry when the value is "Custom" or absent from ItemsSource. Picking
 * in cb enables tb only for the "Custom" entry. Text, bound two-way, names the entry cb shows for
 * custom values.
 */
using System;
using System.Collections;
using System.Linq;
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
            DependencyProperty.Register("Label", typeof(object), typeof(PopupListCustom));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IList), typeof(PopupListCustom));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(PopupListCustom),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SelectedItem_PropertyChanged));         

        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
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
            var popupListCustom = obj as PopupListCustom;
            if (popupListCustom != null)
            {
                // NewValue and ItemsSource are dereferenced without checks, so SelectedItem must
                // be non-null and ItemsSource must be set before SelectedItem changes.
                popupListCustom.tb.Text = e.NewValue.ToString();
                // ItemsSource is searched for the string form of the value. Example with
                // ItemsSource {"Small","Large","Custom"}: new value "42" is not found, so tb is
                // enabled and cb shows Text, or "Custom" when Text is null. New value "Large"
                // disables tb and selects "Large" in cb.
                if ((popupListCustom.IsCustom(e.NewValue.ToString())) || (!popupListCustom.ItemsSource.Contains(e.NewValue.ToString())))
                {
                    popupListCustom.tb.IsEnabled = true;
                    if (popupListCustom.GetValue(TextProperty)==null)
                    {
                        popupListCustom.cb.SelectedItem = "Custom";
                    }
                    else
                    {
                        popupListCustom.cb.SelectedItem = popupListCustom.GetValue(TextProperty).ToString();
                    } 

                }
                else
                {
                    popupListCustom.tb.IsEnabled = false;
                    popupListCustom.cb.SelectedItem = e.NewValue.ToString();
                }
            }
        }


        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty TextProperty = 
            DependencyProperty.Register("Text", typeof(string), typeof(PopupListCustom),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change with no added item, such as cleared selection, leaves tb as it
            // is.
            if (e.AddedItems.Count>0)
            {
                if(IsCustom(e.AddedItems[0].ToString()))
                {
                    tb.IsEnabled = true;
                    // Selecting all before focusing lets the user type over the previous value at
                    // once.
                    tb.SelectAll();
                    tb.Focus();
                }
                else
                {
                    tb.IsEnabled = false;
                }
            }            
        }

        public bool IsCustom(string s)
        {
            // Exact, case-sensitive match against the literal entry; both the property callback
            // and the selection handler depend on it.
            return s == "Custom";
        }

        public PopupListCustom()
        {
            InitializeComponent();
        }

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.SelectAll();            
        }
    }




}
