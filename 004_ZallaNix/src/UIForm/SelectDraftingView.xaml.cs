/*
 * Lets the user pick one drafting view from a supplied list, optionally remembering the choice as
 * a project default. The view model reads the stored default name from the document's info under
 * the OLD_drafting_view key and preselects the list item whose text matches it, falling back to
 * the first item. Confirming by button or double-click sets DialogResult true and, if the default
 * box is checked, writes the selected item's text back under the same key inside a transaction;
 * cancelling closes without saving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for SelectDraftingView.xaml
    /// </summary>
    public partial class SelectDraftingView : Window
    {
        private Autodesk.Revit.DB.Document Doc { get; set; }
        private SelectDraftingViewViewModel ViewModel { get; set; }
        public SelectDraftingView(SelectDraftingViewViewModel vm, Autodesk.Revit.DB.Document doc)
        {
            this.InitializeComponent();
            this.Doc = doc;
            this.ViewModel = vm;
            WPFUtil.SetRevitAsOwner(this);
            this.DataContext = ViewModel;
            WPFUtil.SetRevitAsOwner(this);
        }
        private void Window_Closing(object sender, CancelEventArgs e)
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
            this.DialogResult = true;
            // Both confirm paths call this and cancel does not, so a checked default box has no
            // effect on cancel.
            SaveDefaultDraftingView();
            this.Close();
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void lbList_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = true;
            SaveDefaultDraftingView();
            this.Close();
        }
        private void SaveDefaultDraftingView()
        {
            if (ViewModel.IsDefault)
            {
                // The as-cast yields null when the active item is not a ViewWrapper or nothing is
                // selected, and nothing is saved then.
                ViewWrapper vw = ViewModel.ActiveItem as ViewWrapper;
                if (vw == null)
                    return;
                // Revit only allows document changes inside an open transaction, which is why
                // SaveDuringTransaction sits between Start and Commit.
                using (Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction(this.Doc, "Saving Default Drafting View"))
                {
                    trans.Start();
                    DMElementInfo docInfo = ElementInfo.GetDocumentInfo(Doc);
                    // The view is remembered by its ToString text, the same text the view model
                    // matches against when the dialog opens again.
                    docInfo.SetString("OLD_drafting_view", vw.ToString());
                    docInfo.SaveDuringTransaction();
                    trans.Commit();
                }
            }
        }

    }
    public class SelectDraftingViewViewModel : ViewModelBase
    {
        public string DefaultDraftingView { get; set; }
        public string CheckBoxLabel { get; set; } = "Set as default view for this project";

        private Autodesk.Revit.DB.Document Doc { get; set; }
        private SelectDraftingViewModel Model { get; set; }
        public List<object> TheList { get; set; }
        private bool _isDefault { get; set; } = false;

        public SelectDraftingViewViewModel(SelectDraftingViewModel m, List<object> theList, Autodesk.Revit.DB.Document doc, string checkBoxLabel)
        {
            TheList = theList;
            Model = m;
            Doc = doc;
            DMElementInfo docInfo = ElementInfo.GetDocumentInfo(Doc);
            DefaultDraftingView = docInfo.GetString("OLD_drafting_view");
            CheckBoxLabel = checkBoxLabel;
            // With an empty list this is null and no item is preselected.
            ActiveItem = TheList.FirstOrDefault();
            // Every item is checked and the loop does not stop early, so when several items share
            // the stored text the last one wins; with no match the first item stays active.
            if (DefaultDraftingView != "None")
            {
                foreach (object o in TheList)
                {
                    if (o.ToString() == DefaultDraftingView)
                        ActiveItem = o;
                }
            }
        }
        /// <summary>
        /// Backed by the model's Item, so the choice stays in the model object passed in after this
        /// view model is gone.
        /// </summary>
        public object ActiveItem
        {
            get
            {
                return Model.Item;
            }
            set
            {
                Model.Item = value;
                RaisePropertyChanged("ActiveItem");
                RaisePropertyChanged("IsDefault");
            }
        }

        public bool IsDefault
        {
            get
            {
                return _isDefault;
            }
            set
            {
                _isDefault = value;
                RaisePropertyChanged("IsDefault");
            }
        }

    }
    public class SelectDraftingViewModel
    {
        private object _item;
        public SelectDraftingViewModel()
        {
            _item = null;
        }
        public object Item
        {
            get { return _item; }
            set
            {
                _item = value;
            }
        }
    }

}
