/*
 * Defines a user control whose dependency properties give its markup a label, an item source with
 * an optional display path, and a selected item to bind to. SelectedItem binds two-way by default,
 * so a plain binding on it writes the chosen item back to the source. ComboBoxEnabled works
 * through a change callback that sets only the opacity of the cb element.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for PopupList.xaml
    /// </summary>
    public partial class PopupList : UserControl
    {
        #region Properties
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(object), typeof(PopupList));

        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(PopupList));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(PopupList));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(PopupList),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string DisplayMemberPath
        {
            get { return (string)GetValue(DisplayMemberPathProperty); }
            set { SetValue(DisplayMemberPathProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// Defaults to true; WPF does not run the change callback for the default value, so cb
        /// keeps the opacity its markup gives it until this property first changes.
        /// </summary>
        public static readonly DependencyProperty ComboBoxEnabledProperty =
            DependencyProperty.Register("ComboBoxEnabled", typeof(bool), typeof(PopupList),
                new PropertyMetadata(true, OnIsEnabledChanged));

        private static void OnIsEnabledChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // The property is registered on PopupList only, so d is always a PopupList here.
            var popup = d as PopupList;
            // Example: setting ComboBoxEnabled to false fades cb to half opacity, and setting it
            // back to true restores full opacity.
            if ((bool)e.NewValue)
                popup.cb.Opacity = 1;
            else
                popup.cb.Opacity = .5;
        }

        public bool ComboBoxEnabled
        {
            get { return (bool)GetValue(ComboBoxEnabledProperty); }
            set { SetValue(ComboBoxEnabledProperty, value); }
        }
        #endregion
        public PopupList()
        {
            // InitializeComponent loads the markup and creates cb, which the change callback above
            // dereferences.
            InitializeComponent();
        }
    }
}
