/*
 * Wraps a ListBox named lb in a user control and keeps an optional bound ObservableCollection of
 * strings in step with its selection, using each item's ToString text. Lb_SelectionChanged adds
 * and removes entries in that collection and then re-raises the change as SelectionChangedList;
 * Lb_MouseDoubleClick re-raises double-clicks as MouseDoubleClickList. When SelectFirstItem is
 * true, which is the default, an empty selection is replaced by the first item. SelectedItem and
 * SelectedItemsList bind two-way by default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for ListBoxDM.xaml
    /// </summary>
    public partial class ListBoxDM : UserControl
    {
        public ListBoxDM()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Registered without metadata, so the default is the enum's zero value,
        /// SelectionMode.Single.
        /// </summary>
        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register("SelectionMode", typeof(SelectionMode), typeof(ListBoxDM));

        public System.Windows.Controls.SelectionMode SelectionMode
        {
            get { return (SelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }


        /// <summary>
        /// Null by default; until a collection is bound or assigned, all selection tracking into it
        /// is skipped.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsListProperty =
            DependencyProperty.Register("SelectedItemsList", typeof(ObservableCollection<String>), typeof(ListBoxDM),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelctedItemsChanged));

        public ObservableCollection<String> SelectedItemsList
        {
            get { return (ObservableCollection<string>)GetValue(SelectedItemsListProperty); }
            set { SetValue(SelectedItemsListProperty, value); }
        }

        private static void OnSelctedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }



        public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register("Label", typeof(object),
            typeof(ListBoxDM));

        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }



        public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register("ItemsSource", typeof(System.Collections.IEnumerable),
            typeof(ListBoxDM));

        public System.Collections.IEnumerable ItemsSource
        {
            get { return (System.Collections.IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }



        public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register("SelectedItem", typeof(object), typeof(ListBoxDM),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set 
            { 
                // Only this CLR setter syncs the string list; WPF bindings write through SetValue
                // directly, so a bound SelectedItem change does not clear or refill
                // SelectedItemsList.
                SetValue(SelectedItemProperty, value);
                if (this.SelectedItemsList != null)
                {
                    // Replaces the whole list with the single new item's text: selecting "B" while
                    // the list holds "A" and "C" leaves just "B", and a null value leaves it
                    // empty. The event is then raised with null arguments, so handlers must not
                    // read e.
                    this.SelectedItemsList.Clear();
                    if (value != null)
                        this.SelectedItemsList.Add(value.ToString());
                    this.SelectionChangedList?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Typed as object with a null default, so readers must cast the value; bound two-way by
        /// default.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.Register("IsEnabled", typeof(object),
            typeof(ListBoxDM), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public object IsEnabled
        {
            get { return GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }


        public event SelectionChangedEventHandler SelectionChangedList;

        private void Lb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.SelectedItemsList != null)
            {
                // Items are stored by their ToString text, so two items with the same text share
                // entries, and Remove takes out only the first matching string.
                foreach (var val in e.AddedItems)
                {
                    this.SelectedItemsList.Add(val.ToString());
                }
                foreach (var val in e.RemovedItems)
                {
                    this.SelectedItemsList.Remove(val.ToString());
                }
            }

            // If everything is deselected, the first item is reselected once the tracked list is
            // synced. That raises this handler again with an added item.
            if (e.AddedItems.Count == 0 && this.SelectFirstItem)
            {
                // Setting the index raises the list box's SelectionChanged again, so the nested
                // call fires SelectionChangedList for the added first item before this call fires
                // it for the deselection.
                lb.SelectedIndex = 0;
            }

            this.SelectionChangedList?.Invoke(this, e);
        }


        public bool Focus()
        {
            if (lb.SelectedItem != null)
            {
                // Prefers focusing the selected item's container so keyboard navigation starts
                // there; it falls back to the list box itself when nothing is selected or
                // ContainerFromItem returns null because the container has not been generated.
                if (lb.ItemContainerGenerator.ContainerFromItem(lb.SelectedItem) is ListBoxItem lbi)
                {
                    return lbi.Focus();
                }
            }
            return lb.Focus();

        }

        public event MouseButtonEventHandler MouseDoubleClickList;

        private void Lb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Raised only when there are subscribers, with this control as sender rather than the
            // inner list box.
            if (MouseDoubleClickList != null)
            {
                MouseDoubleClickList(this, e);
            }
        }

        public void ScrollIntoView(object item)
        {
            lb.ScrollIntoView(item);
        }


        //This bool flags if SelectedIndex should be set automaticaly if no selection exist
        public static readonly DependencyProperty SelectFirstItemProperty =
            DependencyProperty.Register("SelectFirstItem", typeof(bool),
            typeof(ListBoxDM), new PropertyMetadata(true));

        public bool SelectFirstItem
        {
            get { return (bool)GetValue(SelectFirstItemProperty); }
            set { SetValue(SelectFirstItemProperty, value); }
        }
    }
}
