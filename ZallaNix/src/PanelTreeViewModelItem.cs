/*
 * One panel node of a tree: its element id, a selection flag that notifies bound views, and a list
 * of the child nodes it feeds.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ZallaNix.UIForm;

namespace ZallaNix
{
    /// <summary>One panel of the panel tree, with the panels it feeds.</summary>
    public class PanelTreeViewModelItem : ViewModelBase
    {
        public ElementId PanelId { get; set; }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            // Notifies even when the value does not change.
            set { isSelected = value; RaisePropertyChanged("IsSelected"); }
        }

        public List<PanelTreeViewModelItem> DownStreamPanels { get; } = new List<PanelTreeViewModelItem>();
    }
}
