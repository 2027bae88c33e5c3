/*
 * Dialog for choosing a drafting view from the list in its view model. OK and a double-click on
 * the list both set DialogResult true, store the choice as the project default when the checkbox
 * is ticked, and close; Cancel only closes. The window placement is restored when the native
 * window is created and saved on closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
	/// <summary>
	/// Interaction logic for SelectDraftingView.xaml
	/// </summary>
	public partial class SelectDraftingView : Window
	{
        Autodesk.Revit.DB.Document Doc { get; set; }

		private SelectDraftingViewViewModel ViewModel { get; set; }

		public SelectDraftingView(SelectDraftingViewViewModel vm, Autodesk.Revit.DB.Document doc)
		{
			this.InitializeComponent();
            this.Doc = doc;
			this.ViewModel = vm;
            WPFUtil.SetRevitAsOwner(this);
            DataContext = ViewModel;
            WPFUtil.SetRevitAsOwner(this);
        }

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			WPFUtil.SavePlacement(this, "");
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			WPFUtil.LoadPlacement(this, "", true);
			this.lbList.Focus();
		}

		private void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
            SaveDefaultDraftingView();
			Close();
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
            Close();
		}

		private void lbList_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
		{
			DialogResult = true;
            SaveDefaultDraftingView();
			Close();
		}

        private void SaveDefaultDraftingView()
        {
            // Stores the active item's text under the document key that the view model reads on
            // construction, so next time the default is matched again by its ToString value.
            if (ViewModel.IsDefault)
            {
                var curView = ViewModel.ActiveItem as ViewWrapper;

                // Changing the document's stored info needs a started Revit transaction, and
                // nothing is kept unless it is committed.
                using (Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(Doc, "Saving Default Drafting View"))
                {
                    transaction.Start();
                    DMElementInfo docInfo = ElementInfo.GetDocumentInfo(Doc);
                    docInfo.SetString("OLD_drafting_view", curView.ToString());
                    docInfo.SaveDuringTransaction();
                    transaction.Commit();
                }

            }
        }

	}
}
