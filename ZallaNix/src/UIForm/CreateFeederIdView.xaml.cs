/*
 * Code-behind for a WPF window. It builds a CreateFeederIdViewModel from the Revit document, the
 * feeder tag group and an optional tag list, and sets it as the binding context. It focuses the
 * ampacity list, makes Revit the owner, saves its placement on closing and restores it when the
 * window source is initialized.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using WinForms = System.Windows.Forms;
using System;
using System.ComponentModel;


namespace ZallaNix.UIForm
{
	/// <summary>
	/// Interaction logic for CreateFeederIdView.xaml
	/// </summary>
	public partial class CreateFeederIdView : Window
	{
		public CreateFeederIdView(UIDocument _uidoc, FeederTagGroupModel groupModel, FeederTagList tagList = null)
		{
			this.InitializeComponent();
            this.DataContext = new CreateFeederIdViewModel(_uidoc, groupModel, tagList);
            listAmpacity.Focus();
            WPFUtil.SetRevitAsOwner(this);
		}

        private void Window_Closing(object sender, CancelEventArgs e) {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e) {
            WPFUtil.LoadPlacement(this, "", true);
        }
    }
}
