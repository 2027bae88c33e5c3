/*
 * Backs a header control whose only setting is Label, a dependency property typed as object, so
 * the markup can bind text or any other content there.
 */
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for HeaderBox.xaml
    /// </summary>
    public partial class HeaderBox : UserControl
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(HeaderBox));
        public HeaderBox()
        {
            InitializeComponent();
        }
        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }
    }
}
