/*
 * View model for the drafting view dialog. It wraps the candidate list, keeps the chosen item in
 * the model, and holds the checkbox state that decides whether the view saves the choice as
 * default. On construction it reads the stored default name from the document info and preselects
 * the matching entry.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZallaNix.UIForm
{
    public class SelectDraftingViewViewModel : ViewModelBase
    {
        public string DefaultDraftingView { get; set; }
        Document Doc { get; set; }

        public string CheckBoxLabel { get; set; } = "Set as default view for this project";
        private bool _isDefault { get; set; } = false;

        SelectDraftingViewModel Model { get; set; }



        public SelectDraftingViewViewModel(SelectDraftingViewModel m, List<object> theList, Document doc, string checkBoxLabel)
        {
            TheList = theList;
            Model = m;
            Doc = doc;

            DMElementInfo docInfo = ElementInfo.GetDocumentInfo(Doc);
            DefaultDraftingView = docInfo.GetString("OLD_drafting_view");

            CheckBoxLabel = checkBoxLabel;
            // Starts on the first entry, or null for an empty list, so an entry is still selected
            // when no stored name matches.
            ActiveItem = TheList.FirstOrDefault();
            if (DefaultDraftingView != "None")
            {
                // Matches by ToString, the form the view stores. With entries [A, B] and a stored
                // "B", B ends up active; if several entries match, the last one wins.
                foreach (object curObject in TheList)
                {
                    if (curObject.ToString() == DefaultDraftingView)
                        ActiveItem = curObject;
                }

            }


        }

        public List<object> TheList { get; set; }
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
}
