/*
 * A user control built around a combo box named cb that exposes a label, an item source, a display
 * member path and a selected item as dependency properties for a parent view to bind. SelectedItem
 * binds two-way by default, so a choice made in the control flows back to its bound source without
 * declaring Mode=TwoWay. ComboBoxEnabled drives a change callback that sets the combo box's
 * opacity to 1 when true and 0.5 when false.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for PopUpList.xaml
    /// </summary>
    public partial class PopupList : UserControl
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(object), typeof(PopupList));
        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register("DisplayMemberPath", typeof(String), typeof(PopupList));
        /// <summary>
        /// Typed as IEnumerable, so any sequence can be bound here, unlike PopupListCustom, which
        /// needs an IList.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(PopupList));
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof (object), typeof (PopupList),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.
                                                        BindsTwoWayByDefault));

        public PopupList()
        {
            InitializeComponent();

        }

        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public String DisplayMemberPath
        {
            get { return (String)GetValue(DisplayMemberPathProperty); }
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
        /// Runs only when ComboBoxEnabled actually changes, with e.NewValue holding the new bool;
        /// because the default is true, opacity is left untouched until the property first becomes
        /// false.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PopupList list = d as PopupList;

            if ((bool)e.NewValue == true)
            {
                list.cb.Opacity = 1;
            }
            else
            {
                list.cb.Opacity = .5;
            }
        }

        public bool ComboBoxEnabled
        {
            get { return (bool)GetValue(ComboBoxEnabledProperty); }
            set { SetValue(ComboBoxEnabledProperty, value); }
        }
        /// <summary>
        /// Defaults to true; static fields are all initialized before any instance exists, so
        /// declaring this after the wrapper property is harmless.
        /// </summary>
        public static readonly DependencyProperty ComboBoxEnabledProperty =
            DependencyProperty.Register("ComboBoxEnabled", typeof(bool), typeof(PopupList), new PropertyMetadata(true, new PropertyChangedCallback(OnIsEnabledChanged)));
     
    }
}
