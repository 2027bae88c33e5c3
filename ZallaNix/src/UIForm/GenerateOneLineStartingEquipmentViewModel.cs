/*
 * View model for picking the starting equipment of a one-line diagram. It builds on the panel tree
 * and list from PanelTreeListViewModelBase and highlights the panels already on the one-line. The
 * selected panel is stored in the shared model as an ElementId. Each of the three commands records
 * a close reason in that model and then calls CloseAction, which the view supplies, so the caller
 * can read both the reason and the selection after the dialog closes.
 */
using ZallaNix.Utilities.Extensions;

using Autodesk.Revit.DB;

using System;
using System.Windows;
using System.Windows.Input;


using Application = Autodesk.Revit.ApplicationServices.Application;
using ZallaNix;

namespace ZallaNix.UIForm
{
    public class GenerateOneLineStartingEquipmentViewModel : PanelTreeListViewModelBase
    {

        /// <summary>
        /// The constructor replaces this instance with the caller's model, so the caller and this
        /// view model share one object.
        /// </summary>
        public GenerateOneLineStartingEquipmentModel Model = new GenerateOneLineStartingEquipmentModel();

        private RelayCommand m_okCommand;
        private RelayCommand m_panelEditCommand;
        private RelayCommand m_selectCommand;

        public GenerateOneLineStartingEquipmentViewModel(GenerateOneLineStartingEquipmentModel _m, Document _doc) : 
            base(_doc)
        {
            #region To Be Removed
            Model = _m;

            // temp fix until set attribute check group boxes both
            // if on one line -or- panel edit

            HighlightPanelsOnOneline(true);
            #endregion

            // The command properties below return these instances, so each binding invokes the
            // matching method with its command parameter, which is ignored.
            m_okCommand = new RelayCommand(Okay);
            m_panelEditCommand = new RelayCommand(PanelEdit);
            m_selectCommand = new RelayCommand(Select);
        }

        public string DialogTitle { get; set; }

        /// <summary>
        /// This is an integer view of Model.ID. A null ID reads as -1. Setting 5 stores new
        /// ElementId(5), and setting -1 stores ElementId(-1), not null.
        /// </summary>
        public int ActivePanel
        {
            get
            {
                if (Model != null &&
                    Model.ID != null)
                {
                    return Model.ID.GetIntValue();
                }
                return -1;
            }
            set
            {
                if (Model != null)
                {
                    Model.ID = new ElementId(value);
                }
            }
        }

        /// <summary>
        /// This action must be set before any command runs, because the commands call it directly.
        /// The view's constructor sets it when it is still empty.
        /// </summary>
        public Action CloseAction { get; set; }

        #region Commands
        // we can't change these inserted lines and make it work
        // but I couldn't find a way to accept the enter key on the first window to make it
        // into a "double-click" like effect. I'd be willing to look again if we can.
        public ICommand OK_Click
        {
            get
            {
                return m_okCommand;
            }
        }

        public ICommand PanelEdit_Click
        {
            get
            {
                return m_panelEditCommand;
            }
        }

        public ICommand Select_Click
        {
            get
            {
                return m_selectCommand;
            }
        }


        /// <summary>
        /// The reason is written before closing, so it is already in place when the dialog's caller
        /// resumes.
        /// </summary>
        public void Okay(object ojb)
        {
            Model.Reason = GenerateOneLineStartingEquipmentModel.CloseReason.Okay;
            CloseAction();
        }

        public void PanelEdit(object ojb)
        {
            Model.Reason = GenerateOneLineStartingEquipmentModel.CloseReason.PanelEdit;
            CloseAction();
        }

        public void Select(object ojb)
        {
            Model.Reason = GenerateOneLineStartingEquipmentModel.CloseReason.Select;
            CloseAction();
        }

        /// <summary>
        /// Passing false clears every highlight. Passing true highlights only the items marked
        /// IsOnOneLine. Both the tree and the flat list are updated so the two displays agree.
        /// </summary>
        void HighlightPanelsOnOneline(bool isHighlighted)
        {
            foreach (PanelListItem item in PanelTree)
            {
                item.IsHighlighted = isHighlighted && item.IsOnOneLine;
            }

            foreach (PanelListItem item in PanelList)
            {
                item.IsHighlighted = isHighlighted && item.IsOnOneLine;
            }
        }

        /// <summary>
        /// Sets the close reason without closing the dialog.
        /// </summary>
        public void Reason(GenerateOneLineStartingEquipmentModel.CloseReason passedReason)
        {
            Model.Reason = passedReason;
        }

        #endregion

    }
}
