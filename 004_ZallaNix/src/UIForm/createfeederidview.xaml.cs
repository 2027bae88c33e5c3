/*
 * Shows a window whose data context is a CreateFeederIdViewModel built from the document, tag
 * group and optional tag list. It focuses the ampacity list on open and saves and restores its
 * placement under an empty key.
 */
using System;
using Autodesk.Revit.UI;
using System.Windows;

namespace ZallaNix.UIForm
{
	public partial class CreateFeederIdView : Window
	{
		public CreateFeederIdView(UIDocument _uidoc, FeederTagGroupModel groupModel, FeederTagList tagList = null)
		{
			InitializeComponent();
			this.DataContext = new CreateFeederIdViewModel(_uidoc, groupModel, tagList);
			listAmpacity.Focus();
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
