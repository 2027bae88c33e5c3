/*
 * A user control that joins a label, a list with a two-way SelectedItem, a text box and a label
 * box with a button, all driven through dependency properties. SelectedItem and Text bind two-way
 * by default, so bindings write back without setting Mode. Change callbacks act directly on the
 * named parts: they change the opacity of cb, collapse or show lbwb and tb, and move focus to tb
 * after a delay. Focus given to the control is passed on to tb, and tb selects all its text when
 * it gets focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for PopupListWithTextAndLabelBoxWithButton.xaml
    /// </summary>
    public partial class PopupListWithTextAndLabelBoxWithButton : UserControl
    {
        public PopupListWithTextAndLabelBoxWithButton()
        {
            InitializeComponent();
        }
        #region PopupListWithTextBox
        /// <summary>
        /// Typed as object so any content, not just a string, can be shown.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
           DependencyProperty.Register("Label", typeof(object), typeof(PopupListWithTextAndLabelBoxWithButton));
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IList), typeof(PopupListWithTextAndLabelBoxWithButton));

        /// <summary>
        /// BindsTwoWayByDefault lets a plain binding push the user's choice back to the source.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(PopupListWithTextAndLabelBoxWithButton),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(PopupListWithTextAndLabelBoxWithButton),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// No callback; the default true only matters where the XAML binds to this property.
        /// </summary>
        public static readonly DependencyProperty TextIsEnabledProperty =
            DependencyProperty.Register("TextIsEnabled", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton),
            new PropertyMetadata(true));
        /// <summary>
        /// The callback acts only when the value becomes true. Callbacks fire only when the value
        /// changes, so to focus again the value must be set to false and then back to true.
        /// </summary>
        public static readonly DependencyProperty TextIsFocusedProperty =
            DependencyProperty.Register("TextIsFocused", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton),
            new PropertyMetadata(false, ChangeOn_TextIsFocused));
        /// <summary>
        /// Only dims cb to half opacity; the callback itself leaves cb's IsEnabled alone.
        /// </summary>
        public static readonly DependencyProperty ComboBoxIsEnabledProperty =
           DependencyProperty.Register("ComboBoxIsEnabled", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton),
           new PropertyMetadata(true, OnComboBoxIsEnabledChanged));
        /// <summary>
        /// The property is registered on this type alone, so the cast to the control gives the
        /// control the value changed on.
        /// </summary>
        public static void
          ChangeOn_TextIsFocused(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                PopupListWithTextAndLabelBoxWithButton usrCntrl = obj as PopupListWithTextAndLabelBoxWithButton;
                usrCntrl.SetFocusOn();
            }
        }

        /// <summary>
        /// Focus is queued at ContextIdle, after higher-priority dispatcher work such as layout and
        /// rendering, so it lands once tb is ready to take it instead of being lost during an
        /// update.
        /// </summary>
        public void SetFocusOn()
        {
            this.Dispatcher.BeginInvoke(
           new Action(() =>
           {
               this.tb.Focus();
           }),
           System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        /// <summary>
        /// Default values do not raise change callbacks, so cb keeps its XAML opacity until this
        /// property first changes away from true.
        /// </summary>
        static void OnComboBoxIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PopupListWithTextAndLabelBoxWithButton myUserControl = d as PopupListWithTextAndLabelBoxWithButton;

            if ((bool)e.NewValue)
            {
                // Full opacity when enabled and 0.5 when disabled; nothing in between is used.
                myUserControl.cb.Opacity = 1;
            }
            else
            {
                myUserControl.cb.Opacity = 0.5;
            }
        }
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

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public bool TextIsEnabled
        {
            get
            { return (bool)GetValue(TextIsEnabledProperty); }
            set
            { SetValue(TextIsEnabledProperty, value); }
        }
        public bool TextIsFocused
        {
            get
            { return (bool)GetValue(TextIsFocusedProperty); }
            set
            { SetValue(TextIsFocusedProperty, value); }
        }
        public bool ComboBoxIsEnabled
        {
            get
            { return (bool)GetValue(ComboBoxIsEnabledProperty); }
            set
            { SetValue(ComboBoxIsEnabledProperty, value); }
        }
        #endregion

        #region LabelBoxWithButton
        /// <summary>
        /// The label box properties below without metadata take their type's default: null for the
        /// object and string ones, and false for the bool.
        /// </summary>
        public static readonly DependencyProperty LabelBoxLabelProperty =
       DependencyProperty.Register("LabelBoxLabel", typeof(object), typeof(PopupListWithTextAndLabelBoxWithButton));
        public static readonly DependencyProperty LabelBoxTextProperty =
            DependencyProperty.Register("LabelBoxText", typeof(string), typeof(PopupListWithTextAndLabelBoxWithButton));

        public static readonly DependencyProperty LabelBoxButtonLabelProperty =
            DependencyProperty.Register("LabelBoxButtonLabel", typeof(string), typeof(PopupListWithTextAndLabelBoxWithButton));
        /// <summary>
        /// With no metadata the default is false, so the button starts disabled unless a value is
        /// set or bound.
        /// </summary>
        public static readonly DependencyProperty LabelBoxButtonIsEnabledProperty =
        DependencyProperty.Register("LabelBoxButtonIsEnabled", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton));
        /// <summary>
        /// Typed as object rather than ICommand, so any value can be bound here.
        /// </summary>
        public static readonly DependencyProperty LabelBoxButtonCommandProperty =
           DependencyProperty.Register("LabelBoxButtonCommand", typeof(object), typeof(PopupListWithTextAndLabelBoxWithButton));
        /// <summary>
        /// false collapses lbwb so it takes no layout space, instead of only hiding it; the default
        /// true raises no callback.
        /// </summary>
        public static readonly DependencyProperty LabelBoxIsVisibleProperty =
           DependencyProperty.Register("LabelBoxIsVisible", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton),
           new PropertyMetadata(true, OnLabelBoxIsVisibleChanged));
        /// <summary>
        /// Same rule as the label box, applied to tb: collapsed when false, visible when true.
        /// </summary>
        public static readonly DependencyProperty TextIsVisibleProperty =
          DependencyProperty.Register("TextIsVisible", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton),
          new PropertyMetadata(true, OnTextIsVisibleChanged));
        static void OnLabelBoxIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PopupListWithTextAndLabelBoxWithButton myUserControl = d as PopupListWithTextAndLabelBoxWithButton;
            if ((bool)e.NewValue)
            {
                myUserControl.lbwb.Visibility = Visibility.Visible;
            }
            else
            {
                myUserControl.lbwb.Visibility = Visibility.Collapsed;
            }
        }
        static void OnTextIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PopupListWithTextAndLabelBoxWithButton myUserControl = d as PopupListWithTextAndLabelBoxWithButton;
            if ((bool)e.NewValue)
            {
                myUserControl.tb.Visibility = Visibility.Visible;
            }
            else
            {
                myUserControl.tb.Visibility = Visibility.Collapsed;
            }
        }
        public object LabelBoxLabel
        {
            get { return GetValue(LabelBoxLabelProperty); }
            set { SetValue(LabelBoxLabelProperty, value); }
        }
        public string LabelBoxText
        {
            get { return (string)GetValue(LabelBoxTextProperty); }
            set { SetValue(LabelBoxTextProperty, value); }
        }
        public string LabelBoxButtonLabel
        {
            get { return (string)GetValue(LabelBoxButtonLabelProperty); }
            set { SetValue(LabelBoxButtonLabelProperty, value); }
        }

        public bool LabelBoxButtonIsEnabled
        {
            get { return (bool)GetValue(LabelBoxButtonIsEnabledProperty); }
            set { SetValue(LabelBoxButtonIsEnabledProperty, value); }
        }

        public object LabelBoxButtonCommand
        {
            get { return GetValue(LabelBoxButtonCommandProperty); }
            set { SetValue(LabelBoxButtonCommandProperty, value); }
        }

        public bool LabelBoxIsVisible
        {
            get
            { return (bool)GetValue(LabelBoxIsVisibleProperty); }
            set
            { SetValue(LabelBoxIsVisibleProperty, value); }
        }

        public bool TextIsVisible
        {
            get
            { return (bool)GetValue(TextIsVisibleProperty); }
            set
            { SetValue(TextIsVisibleProperty, value); }
        }
        #endregion

        /// <summary>
        /// Passes focus given to the control itself on to tb.
        /// </summary>
        private void Self_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.Focus();
        }

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all text on focus means the first keystroke replaces the current value.
            this.tb.SelectAll();
        }
    }
}
