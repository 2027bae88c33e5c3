/*
 * Wraps a list box named lb and re-raises its selection and double-click events as its own events,
 * with the control as sender. While SelectedItemsList holds a collection, each selection change is
 * mirrored into it as the items' ToString text. SelectedItem also writes through to that
 * collection, replacing its contents. With SelectFirstItem on, which is the default, a selection
 * that becomes empty falls back to the first item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for ListBoxDM.xaml
    /// </summary>
    public partial class ListBoxDM : UserControl
    {
        /// <summary>
        /// No default is registered, so it starts at SelectionMode.Single, the enum's zero value.
        /// </summary>
        public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register("SelectionMode", typeof(SelectionMode), typeof(ListBoxDM));
        public SelectionMode SelectionMode
        {
            get { return (SelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        /// <summary>
        /// Default is null. While it stays null, the selection handler and the SelectedItem setter
        /// skip all list syncing.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsListProperty = DependencyProperty.Register("SelectedItemsList", typeof(ObservableCollection<string>), typeof(ListBoxDM), new FrameworkPropertyMetadata(default(ObservableCollection<string>), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelctedItemsChanged));
        public ObservableCollection<string> SelectedItemsList
        {
            get { return (ObservableCollection<string>)GetValue(SelectedItemsListProperty); }
            set { SetValue(SelectedItemsListProperty, value); }
        }
        private static void OnSelctedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            
        }

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(ListBoxDM));
        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(System.Collections.IEnumerable), typeof(ListBoxDM));
        public System.Collections.IEnumerable ItemsSource
        {
            get { return (System.Collections.IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(ListBoxDM), new FrameworkPropertyMetadata(default(object), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set
            { SetValue(SelectedItemProperty, value);
                // Replaces the mirrored list with just the new value's text and raises
                // SelectionChangedList with null event args, so subscribers must accept a null e.
                // With no list set, no event is raised here.
                if (SelectedItemsList!=null)
                {
                    SelectedItemsList.Clear();
                    if (value != null)
                        SelectedItemsList.Add(value.ToString());
                    SelectionChangedList?.Invoke(this, null);
                }
            }
        }

        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(object), typeof(ListBoxDM), new FrameworkPropertyMetadata(default(object), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public object IsEnabled
        {
            get { return GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        //Constructor
        public ListBoxDM()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Raised after each change of lb's selection with lb's arguments, and from the
        /// SelectedItem setter with null arguments.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChangedList;
        private void Lb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedItemsList != null)
            {
                // Added items are recorded before removed ones are taken out. Matching is by text:
                // Remove deletes the first equal string, so two items that print the same are not
                // told apart.
                foreach (Object item in e.AddedItems)
                {
                    SelectedItemsList.Add(item.ToString());
                }

                foreach (Object item in e.RemovedItems)
                {
                    SelectedItemsList.Remove(item.ToString());
                }
            }
            // When the selection becomes empty and SelectFirstItem is set, the first item is
            // reselected after the tracked list is synced. Setting SelectedIndex raises this
            // handler again.
            if (e.AddedItems.Count == 0)
            {
                if (SelectFirstItem && lb.SelectedItems.Count == 0)
                {
                    lb.SelectedIndex = 0;
                }
            }
            SelectionChangedList?.Invoke(this, e);
        }
        /// <summary>
        /// Prefers the generated ListBoxItem of the selected item, so keyboard focus starts on it.
        /// When there is no selection or no container for it, the list box itself is focused.
        /// </summary>
        public bool Focus()
        {
            if (lb.SelectedItem!=null)
            {
                if (lb.ItemContainerGenerator.ContainerFromItem(lb.SelectedItem) is ListBoxItem container) 
                {
                    return container.Focus();
                }
            }
            return lb.Focus();
        }
        public event MouseButtonEventHandler MouseDoubleClickList;
        private void Lb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Forwards with this control as sender, so handlers see the wrapper rather than lb.
            if (MouseDoubleClickList != null) MouseDoubleClickList(this, e);
        }

        public void ScrollIntoView(object item)
        {
            lb.ScrollIntoView(item);
        }

        /// <summary>
        /// Defaults to true, so an emptied selection returns to the first item unless this is
        /// turned off.
        /// </summary>
        public static readonly DependencyProperty SelectFirstItemProperty = DependencyProperty.Register("SelectFirstItem", typeof(bool), typeof(ListBoxDM), new PropertyMetadata(true));
        public bool SelectFirstItem
        {
            get { return (bool)GetValue(SelectFirstItemProperty); }
            set { SetValue(SelectFirstItemProperty, value); }
        }
    }
}
