/*
 * Backs a control that pairs a label with a text element. Label and Text are plain dependency
 * properties for binding, and TextIsEnabled dims the element named tb to half opacity when it is
 * set to false.
 */
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for LabelBox.xaml
    /// </summary>
    public partial class LabelBox : UserControl
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(LabelBox));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(LabelBox));
        /// <summary>
        /// Defaults to true, and the callback fires only on a change, so tb keeps its markup
        /// opacity until TextIsEnabled is first set to false.
        /// </summary>
        public static readonly DependencyProperty TextIsEnabledProperty = DependencyProperty.Register("TextIsEnabled", typeof(bool), typeof(LabelBox), new PropertyMetadata(true, OnIsEnabledChanged));
        public LabelBox()
        {
            InitializeComponent();
        }
        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string Text
        {
            get { return(string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Sets tb to opacity 1.0 when the new value is true and 0.5 when it is false; nothing else
        /// about the element changes here.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = d as LabelBox;
            if ((bool)e.NewValue)
            {
                ctl.tb.Opacity = 1.0;
            }
            else
            {
                ctl.tb.Opacity = 0.5;
            }
        }

        public bool TextIsEnabled
        {
            get { return (bool)GetValue(TextIsEnabledProperty); }
            set { SetValue(TextIsEnabledProperty, value); }
        }
    }
}
