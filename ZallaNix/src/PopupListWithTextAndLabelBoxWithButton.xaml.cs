/*
 * WPF user control that combines a combo box (cb), a text box (tb) and a label box with a button
 * (lbwb), each exposed through dependency properties. SelectedItem and Text bind two-way by
 * default. Four boolean properties have change callbacks that act directly on the named children:
 * ComboBoxIsEnabled sets opacity, LabelBoxIsVisible and TextIsVisible collapse elements, and
 * TextIsFocused moves focus to the text box. The two focus handlers forward focus to the text box
 * and select its contents. The other properties have no callback in this class.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static System.Windows.Visibility;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for PopupListWithTextAndLabelBoxWithButton.xaml
    /// </summary>
    public partial class PopupListWithTextAndLabelBoxWithButton : UserControl
    {
        #region Constructor(s)

        /// <summary>
        /// InitializeComponent creates cb, tb and lbwb, which the callbacks use. Registered
        /// defaults do not invoke change callbacks, so these children keep their initial state
        /// until a property actually changes.
        /// </summary>
        public PopupListWithTextAndLabelBoxWithButton()
        {
            InitializeComponent();
        }

        #endregion
        #region Dependency Properties

        #region Label

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        public object Label
        {
            get
            {
                return GetValue(LabelProperty);
            }
            set
            {
                SetValue(LabelProperty, value);
            }
        }
        /// <summary>
        /// Typed as object, so the label can hold any content, not just a string.
        /// </summary>
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(PopupListWithTextAndLabelBoxWithButton));

        #endregion
        #region ItemsSource

        /// <summary>
        /// Gets or sets the items source.
        /// </summary>
        public IList ItemsSource
        {
            get
            {
                // The property is registered as IList, so setting a value that does not implement
                // IList is rejected.
                return (IList)GetValue(ItemsSourceProperty);
            }
            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IList), typeof(PopupListWithTextAndLabelBoxWithButton));

        #endregion
        #region SelectedItem

        /// <summary>
        /// Gets or sets the selected item.
        /// </summary>
        public object SelectedItem
        {
            get
            {
                return GetValue(SelectedItemProperty);
            }
            set
            {
                SetValue(SelectedItemProperty, value);
            }
        }
        /// <summary>
        /// Because the property binds two-way by default, a binding with no explicit Mode writes
        /// the user's selection back to its source.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(PopupListWithTextAndLabelBoxWithButton), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        #endregion
        #region Text

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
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
        /// Like SelectedItem, this binds two-way by default. Its default value is null, not an
        /// empty string.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(PopupListWithTextAndLabelBoxWithButton), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        #endregion
        #region TextIsEnabled

        /// <summary>
        /// Gets or sets TextIsEnabled.
        /// </summary>
        public bool TextIsEnabled
        {
            get
            {
                return (bool)GetValue(TextIsEnabledProperty);
            }
            set
            {
                SetValue(TextIsEnabledProperty, value);
            }
        }
        /// <summary>
        /// The default is true and there is no change callback here.
        /// </summary>
        public static readonly DependencyProperty TextIsEnabledProperty = DependencyProperty.Register("TextIsEnabled", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton), new PropertyMetadata(true));

        #endregion
        #region TextIsFocused

        /// <summary>
        /// Only a change to true moves focus. Setting false does not remove focus, and setting true
        /// again while it is already true fires no callback.
        /// </summary>
        public static void ChangeOn_TextIsFocused(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {

            if ((bool)e.NewValue)
            {
                // The property is registered on this type, so obj is always this control here.
                var control = obj as PopupListWithTextAndLabelBoxWithButton;
                control.SetFocusOn();
            }
        }

        public void SetFocusOn()
        {
            // Focus is deferred to ContextIdle priority so it runs after pending layout and
            // rendering. This lets the text box accept focus even if it has only just been shown.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                new System.Action(() =>
                {
                    this.tb.Focus();

                }));
        }

        /// <summary>
        /// Gets or sets TextIsFocused.
        /// </summary>
        public bool TextIsFocused
        {
            get
            {
                return (bool)GetValue(TextIsFocusedProperty);
            }
            set
            {
                SetValue(TextIsFocusedProperty, value);
            }
        }
        /// <summary>
        /// The default is false, so focus is requested only when a binding or caller sets it to
        /// true.
        /// </summary>
        public static readonly DependencyProperty TextIsFocusedProperty = DependencyProperty.Register
            (   
              "TextIsFocused",
              typeof(bool), 
              typeof(PopupListWithTextAndLabelBoxWithButton),
              new PropertyMetadata(false, ChangeOn_TextIsFocused)
            );

        #endregion
        #region ComboBoxIsEnabled

        /// <summary>
        /// Only opacity is changed here, 1.0 when enabled and 0.5 when disabled. This callback does
        /// not touch the combo box's IsEnabled.
        /// </summary>
        private static void OnComboBoxIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as PopupListWithTextAndLabelBoxWithButton;
            if ((bool)e.NewValue)
            {
                self.cb.Opacity = 1.0;
            }
            else
            {
                self.cb.Opacity = 0.5;
            }

        }

        /// <summary>
        /// Gets or sets ComboBoxIsEnabled.
        /// </summary>
        public bool ComboBoxIsEnabled
        {
            get
            {
                return (bool)GetValue(ComboBoxIsEnabledProperty);
            }
            set
            {
                SetValue(ComboBoxIsEnabledProperty, value);
            }
        }
        /// <summary>
        /// The default is true. Because defaults skip the callback, the combo box keeps its initial
        /// opacity until the value changes.
        /// </summary>
        public static readonly DependencyProperty ComboBoxIsEnabledProperty = DependencyProperty.Register("ComboBoxIsEnabled", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton), new PropertyMetadata(true, OnComboBoxIsEnabledChanged));

        #endregion
        #region LabelBoxLabel

        /// <summary>
        /// Gets or sets LabelBoxLabel.
        /// </summary>
        public object LabelBoxLabel
        {
            get
            {
                return GetValue(LabelBoxLabelProperty);
            }
            set
            {
                SetValue(LabelBoxLabelProperty, value);
            }
        }
        /// <summary>
        /// Typed as object, like Label, so any content can be supplied.
        /// </summary>
        public static readonly DependencyProperty LabelBoxLabelProperty = DependencyProperty.Register("LabelBoxLabel", typeof(object), typeof(PopupListWithTextAndLabelBoxWithButton));

        #endregion
        #region LabelBoxText

        /// <summary>
        /// Gets or sets LabelBoxText.
        /// </summary>
        public string LabelBoxText
        {
            get
            {
                return (string)GetValue(LabelBoxTextProperty);
            }
            set
            {
                SetValue(LabelBoxTextProperty, value);
            }
        }
        public static readonly DependencyProperty LabelBoxTextProperty = DependencyProperty.Register("LabelBoxText", typeof(string), typeof(PopupListWithTextAndLabelBoxWithButton));

        #endregion
        #region LabelBoxButtonLabel

        /// <summary>
        /// Gets or sets LabelBoxButtonLabel.
        /// </summary>
        public string LabelBoxButtonLabel
        {
            get
            {
                return (string)GetValue(LabelBoxButtonLabelProperty);
            }
            set
            {
                SetValue(LabelBoxButtonLabelProperty, value);
            }
        }
        /// <summary>
        /// A string for the button's label, with no metadata, so its default is null.
        /// </summary>
        public static readonly DependencyProperty LabelBoxButtonLabelProperty = DependencyProperty.Register("LabelBoxButtonLabel", typeof(string), typeof(PopupListWithTextAndLabelBoxWithButton));

        #endregion
        #region LabelBoxButtonIsEnabled

        /// <summary>
        /// Gets or sets LabelBoxButtonIsEnabled.
        /// </summary>
        public bool LabelBoxButtonIsEnabled
        {
            get
            {
                return (bool)GetValue(LabelBoxButtonIsEnabledProperty);
            }
            set
            {
                SetValue(LabelBoxButtonIsEnabledProperty, value);
            }
        }
        /// <summary>
        /// Registered without metadata, so this defaults to false, unlike the other IsEnabled
        /// properties, which default to true.
        /// </summary>
        public static readonly DependencyProperty LabelBoxButtonIsEnabledProperty = DependencyProperty.Register("LabelBoxButtonIsEnabled", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton));

        #endregion
        #region LabelBoxButtonCommand

        /// <summary>
        /// Gets or sets LabelBoxButtonCommand.
        /// </summary>
        public object LabelBoxButtonCommand
        {
            get
            {
                return GetValue(LabelBoxButtonCommandProperty);
            }
            set
            {
                SetValue(LabelBoxButtonCommandProperty, value);
            }
        }
        /// <summary>
        /// Typed as object, not ICommand, so the registration does not check the type of the
        /// assigned value.
        /// </summary>
        public static readonly DependencyProperty LabelBoxButtonCommandProperty = DependencyProperty.Register("LabelBoxButtonCommand", typeof(object), typeof(PopupListWithTextAndLabelBoxWithButton));

        #endregion
        #region LabelBoxIsVisible

        private static void OnLabelBoxIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as PopupListWithTextAndLabelBoxWithButton;
            if ((bool)e.NewValue)
            {
                // When the value is false, Collapsed is used rather than Hidden, so the label box
                // takes no layout space.
                self.lbwb.Visibility = Visibility.Visible;
            }
            else
            {
                self.lbwb.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets or sets LabelBoxIsVisible.
        /// </summary>
        public bool LabelBoxIsVisible
        {
            get
            {
                return (bool)GetValue(LabelBoxIsVisibleProperty);
            }
            set
            {
                SetValue(LabelBoxIsVisibleProperty, value);
            }
        }
        /// <summary>
        /// The default is true. The callback runs only when the value changes.
        /// </summary>
        public static readonly DependencyProperty LabelBoxIsVisibleProperty = DependencyProperty.Register("LabelBoxIsVisible", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton), new PropertyMetadata(true, OnLabelBoxIsVisibleChanged));

        #endregion
        #region TextIsVisible

        private static void OnTextIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as PopupListWithTextAndLabelBoxWithButton;
            if ((bool)e.NewValue)
            {
                // When hidden, the text box is also Collapsed, which removes it from layout.
                self.tb.Visibility = Visibility.Visible;
            }
            else
            {
                self.tb.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets or sets TextIsVisible.
        /// </summary>
        public bool TextIsVisible
        {
            get
            {
                return (bool)GetValue(TextIsVisibleProperty);
            }
            set
            {
                SetValue(TextIsVisibleProperty, value);
            }
        }
        /// <summary>
        /// The default is true. The callback runs only when the value changes.
        /// </summary>
        public static readonly DependencyProperty TextIsVisibleProperty = DependencyProperty.Register("TextIsVisible", typeof(bool), typeof(PopupListWithTextAndLabelBoxWithButton), new PropertyMetadata(true, OnTextIsVisibleChanged));

        #endregion

        #endregion

        /// <summary>
        /// Forwards focus received by the control to the text box.
        /// </summary>
        private void Self_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.Focus();
        }

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selects all the text whenever the text box gets focus, so typing replaces it.
            // SetFocusOn therefore also ends with the text selected.
            this.tb.SelectAll();
        }
    }
}
