/*
 * Joins a text box (tb) and a combo box (cb) into one control whose label, items, selected item
 * and text are dependency properties for binding, with SelectedItem and Text bound two-way by
 * default. The boolean properties steer the two parts: setting TextIsFocused to true queues
 * keyboard focus to tb, TextIsVisible shows or collapses tb, and ComboBoxIsEnabled changes cb's
 * opacity. Focus reaching the control is handed to tb, which then selects its whole text so typing
 * replaces it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for PopupListWithText.xaml
    /// </summary>
    public partial class PopupListWithText : UserControl
    {
        public PopupListWithText()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty LabelProperty =
                          DependencyProperty.Register("Label", typeof(object),
                          typeof(PopupListWithText));
        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// Typed as IList, so a bound source must implement the non-generic IList.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
                          DependencyProperty.Register("ItemsSource", typeof(IList),
                          typeof(PopupListWithText));
        public IList ItemsSource
        {
            get { return (IList)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Registered two-way so a plain binding writes the chosen item back to the source without
        /// a Mode setting.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
                          DependencyProperty.Register("SelectedItem", typeof(object),
                          typeof(PopupListWithText), new FrameworkPropertyMetadata(null,
                          FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                          null, null));
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public static readonly DependencyProperty TextProperty =
                          DependencyProperty.Register("Text", typeof(string),
                          typeof(PopupListWithText), new FrameworkPropertyMetadata(null,
                          FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                          null, null));
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }




        /// <summary>
        /// Defaults to true; no change callback is registered for it in this class.
        /// </summary>
        public static readonly DependencyProperty TextIsEnabledProperty =
                      DependencyProperty.Register("TextIsEnabled", typeof(bool), typeof(PopupListWithText), new PropertyMetadata(true));
        public bool TextIsEnabled
        {
            get { return (bool)GetValue(TextIsEnabledProperty); }
            set { SetValue(TextIsEnabledProperty, value); }
        }


        /// <summary>
        /// The callback runs only when the value actually changes, so to refocus, the property has
        /// to go to false and back to true.
        /// </summary>
        public static readonly DependencyProperty TextIsFocusedProperty =
                      DependencyProperty.Register("TextIsFocused", typeof(bool), typeof(PopupListWithText), new PropertyMetadata(false, ChangeOn_TextIsFocused));
        /// <summary>
        /// Acts only on a change to true; a change to false leaves focus where it is.
        /// </summary>
        public static void ChangeOn_TextIsFocused(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                var mySelf = obj as PopupListWithText;
                mySelf.SetFocusOn();
            }
        }

        public void SetFocusOn()
        {
            // Queued at ContextIdle so the focus call runs after higher-priority work already
            // waiting, such as layout and rendering.
            this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                tb.Focus();
            }));
        }


        public bool TextIsFocused
        {
            get { return (bool)GetValue(TextIsFocusedProperty); }
            set
            {
                SetValue(TextIsFocusedProperty, value);
            }
        }





        public static readonly DependencyProperty ComboBoxIsEnabledProperty =
                      DependencyProperty.Register("ComboBoxIsEnabled", typeof(bool), typeof(PopupListWithText), new PropertyMetadata(true, OnComboBoxIsEnabledChanged));

        /// <summary>
        /// Only dims cb to half opacity when false and restores full opacity when true; cb's
        /// IsEnabled is not set here.
        /// </summary>
        private static void OnComboBoxIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var mySelf = d as PopupListWithText;
            if ((bool)e.NewValue)
            {
                mySelf.cb.Opacity = 1.0;
            }
            else
            {
                mySelf.cb.Opacity = 0.50;
            }
        }
        public bool ComboBoxIsEnabled
        {
            get { return (bool)GetValue(ComboBoxIsEnabledProperty); }
            set { SetValue(ComboBoxIsEnabledProperty, value); }
        }




        public static readonly DependencyProperty TextIsVisibleProperty =
                      DependencyProperty.Register("TextIsVisible", typeof(bool), typeof(PopupListWithText), new PropertyMetadata(true, OnTextIsVisibleChanged));

        /// <summary>
        /// Collapsed rather than Hidden, so the hidden text box takes no layout space.
        /// </summary>
        private static void OnTextIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var mySelf = d as PopupListWithText;
            if ((bool)e.NewValue)
            {
                mySelf.tb.Visibility = Visibility.Visible;
            }
            else
            {
                mySelf.tb.Visibility = Visibility.Collapsed;
            }
        }
        public bool TextIsVisible
        {
            get { return (bool)GetValue(TextIsVisibleProperty); }
            set { SetValue(TextIsVisibleProperty, value); }
        }




        /// <summary>
        /// Hands focus that arrives at the control on to the text box.
        /// </summary>
        private void Self_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.Focus();
        }

        /// <summary>
        /// Selects all text whenever tb gains focus, so new input overwrites the current value.
        /// </summary>
        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.SelectAll();
        }
    }
}
