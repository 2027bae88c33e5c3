/*
 * Window listing upsized circuits. It builds its own view model from the given UIDocument, binds
 * it, makes Revit its owner, restores its placement when the native window is created and saves it
 * on closing.
 */
using static ZallaNix.Circuit;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for UpsizedCircuitsView.xaml
    /// </summary>
    public partial class UpsizedCircuitsView : Window
    {
        public UpsizedCircuitsView(Autodesk.Revit.UI.UIDocument doc)
        {
            InitializeComponent();
            var vm = new UpsizedCircuitsViewModel(doc);
            this.DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }

    }
}
