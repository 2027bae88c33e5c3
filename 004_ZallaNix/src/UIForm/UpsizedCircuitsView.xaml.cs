/*
 * Shows a window that builds its own view model from the given UIDocument, sets its owner through
 * WPFUtil, and saves its position on closing and restores it when its source initializes, under an
 * empty registry name.
 */
using Autodesk.Revit.UI;
using System;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for UpsizedCircuits.xaml
    /// </summary>
    public partial class UpsizedCircuitsView : Window
    {

        public UpsizedCircuitsView(UIDocument doc)
        {
            InitializeComponent();
            UpsizedCircuitsViewModel vm = new UpsizedCircuitsViewModel(doc);
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }

    }
}
