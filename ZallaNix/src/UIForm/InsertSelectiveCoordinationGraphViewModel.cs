/*
 * Backs the dialog that builds or edits a selective coordination graph. The graph is a list of
 * curve entries (panels with a chosen OCP, other equipment, or custom curve files) plus a title,
 * subtitle and note, all stored in the model and exposed through forwarding properties. Entries
 * are added by choosing a panel from a list, picking an element in the Revit view or loading a
 * custom file; each is skipped when an equal entry is already listed, and otherwise appended and
 * selected. SelectGraph or SelectCurve can load an existing graph first, and Okay closes the
 * window through CloseAction and passes a copy of the list to TimeCurrentCurve.InsertGraph.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    public class InsertSelectiveCoordinationGraphViewModel : ViewModelBase
    {
        #region Constructor
        /// <summary>
        /// Model is created first because Title, Subtitle, Note and BreakerList all forward to it.
        /// GraphNum starts at 0 and InsertionPoint at null until SelectGraph or SelectCurve load an
        /// existing graph. The default title comes from the document's stored SCG_title value.
        /// </summary>
        public InsertSelectiveCoordinationGraphViewModel(UIDocument _uidoc)
        {
            Model = new InsertSelectiveCoordinationGraphModel();
            Uidoc = _uidoc;
            Doc = _uidoc.Document;
            GraphNum = 0;

            EditNote_Click = new RelayCommand(EditNote);
            EditEquipment_Click = new RelayCommand(EditEquipment);
            EditCurve_Click = new RelayCommand(EditCurve);
            MoveUp_Click = new RelayCommand(MoveUp);
            MoveDown_Click = new RelayCommand(MoveDown);
            RemoveCurve_Click = new RelayCommand(RemoveCurve);
            AddPanel_Click = new RelayCommand(AddPanel);
            SelectDevice_Click = new RelayCommand(SelectDevice);
            AddCustom_Click = new RelayCommand(AddCustom);
            Okay_Click = new RelayCommand(Okay);
            Cancel_Click = new RelayCommand(Cancel);

            DMElementInfo info = ElementInfo.GetDocumentInfo(Doc);
            Title = info.GetString("SCG_title");
            DialogTitle = "Insert Selective Coordination Graph";
        }
        #endregion

        #region Properties
        /// <summary>
        /// Supplied by the window so the view model can close, hide and reshow it without holding a
        /// reference to it. Okay, Cancel and SelectDevice call these actions directly.
        /// </summary>
        public Action CloseAction { get; set; }
        public Action ShowAction { get; set; }
        public Action HideAction { get; set; }

        public InsertSelectiveCoordinationGraphModel Model
        {
            get { return model; }
            set
            {
                model = value;
            }
        }
        #endregion

        #region Data Members
        public Document Doc { get; set; }
        public UIDocument Uidoc { get; set; }
        public string DialogTitle { get; set; }

        public string Title
        {
            get { return Model.Title; }
            set
            {
                Model.Title = value;
            }
        }

        public string Subtitle
        {
            get { return Model.Subtitle; }
            set
            {
                Model.Subtitle = value;
            }
        }

        /// <summary>
        /// Setting this raises a change notification so the list selection stays in step. Title,
        /// Subtitle, Note and BreakerList raise none from their setters.
        /// </summary>
        public SCGInfo SelectedBreaker
        {
            get { return m_selectedBreaker; }
            set
            {
                m_selectedBreaker = value;
                RaisePropertyChanged("SelectedBreaker");
            }
        }

        public string Note
        {
            get { return Model.Note; }
            set
            {
                Model.Note = value;
            }
        }

        public ObservableCollection<SCGInfo> BreakerList
        {
            get { return Model.BreakerList; }
            set
            {
                Model.BreakerList = value;
            }
        }

        /// <summary>
        /// GraphNum and InsertionPoint are set only by SelectGraph or SelectCurve, and Okay passes
        /// them unchanged to InsertGraph.
        /// </summary>
        public int GraphNum { get; set; }
        public XYZ InsertionPoint { get; set; }

        SCGInfo m_selectedBreaker;
        InsertSelectiveCoordinationGraphModel model;
        #endregion

        #region CommandImplementation
        public ICommand Okay_Click { get; set; }
        /// <summary>
        /// The window is closed first. InsertGraph then receives a new List built from the entries,
        /// so it works on its own copy of the order rather than on the bound collection.
        /// </summary>
        public void Okay(object ojb)
        {
            CloseAction();
            TimeCurrentCurve.InsertGraph(Uidoc, GraphNum, new List<SCGInfo>(BreakerList), Title, Subtitle, Model.Note, InsertionPoint);
        }

        public ICommand Cancel_Click { get; set; }
        /// <summary>
        /// Closes through the same CloseAction as Okay but inserts nothing.
        /// </summary>
        public void Cancel(object ojb)
        {
            CloseAction();
        }

        public ICommand EditNote_Click { get; set; }
        /// <summary>
        /// The note is edited on a separate model and written back with a notification only when
        /// that dialog returns true, so cancelling leaves the note unchanged.
        /// </summary>
        public void EditNote(object obj)
        {
            EditNoteModel mdl = new EditNoteModel();
            mdl.Note = Model.Note;
            EditNoteViewModel vm = new EditNoteViewModel(mdl);
            EditNoteView pg = new EditNoteView(vm);

            pg.ShowDialog();

            if (pg.DialogResult == true)
            {
                Model.Note = mdl.Note;
                RaisePropertyChanged("Note");
            }
        }

        public ICommand EditCurve_Click { get; set; }
        /// <summary>
        /// Dispatches on the selected entry's equipment type. Nothing happens when no entry is
        /// selected or when the type is none of the three.
        /// </summary>
        public void EditCurve(object obj)
        {
            if (SelectedBreaker != null)
            {
                switch (SelectedBreaker.TimeCurrentCurveInfo.eType)
                {
                case TCCInfo.EquipmentType.Panel:
                    EditPanelCurve();
                    break;
                case TCCInfo.EquipmentType.Equipment:
                    EditEquipmentCurve();
                    break;
                case TCCInfo.EquipmentType.Custom:
                    EditCustomCurve();
                    break;
                default:
                    // Nothing to do
                    break;
                }
            }
        }

        /// <summary>
        /// The trip source depends on which OCP the entry stands for. Main reads the main
        /// disconnect trip with index 1, while OCP1 and OCP2 read feeder trip 1 or 2 with the
        /// matching index. Any other connection type builds no view model and shows no dialog. The
        /// TimeCurrentCurve lives only for the dialog and is disposed when the dialog closes.
        /// </summary>
        private void EditPanelCurve()
        {
            Element elem = Doc.GetElement(SelectedBreaker.Id);
            FamilyInstance panel = elem as FamilyInstance;

            if (panel != null)
            {
                using (TimeCurrentCurve tc = new TimeCurrentCurve())
                {
                    SelectBreakerCurveViewModel tcViewModel = null;
                    bool ocpFound = true;   // not used in this context
                    if (SelectedBreaker.TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.Main)
                    {
                        tcViewModel = new SelectBreakerCurveViewModel(Doc, panel, tc, DistributionEquipment.GetMainDisconnectTrip (panel, ref ocpFound)
                                , false, 1);
                    }
                    else if (SelectedBreaker.TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP1)
                    {
                        tcViewModel = new SelectBreakerCurveViewModel (Doc, panel, tc, DistributionEquipment.GetFeederOCPTrip (panel, 1, ref ocpFound)
                                , true, 1);
                    }
                    else if (SelectedBreaker.TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP2)
                    {
                        tcViewModel = new SelectBreakerCurveViewModel (Doc, panel, tc, DistributionEquipment.GetFeederOCPTrip (panel, 2, ref ocpFound)
                                , true, 2);
                    }

                    if (tcViewModel != null)
                    {
                        SelectBreakerCurve tcView = new SelectBreakerCurve(tcViewModel);
                        tcView.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Shows the same curve dialog for non-panel equipment, taking the trip from
        /// Device.GetBreakerSize. If the element is gone or is not a family instance, nothing is
        /// shown.
        /// </summary>
        private void EditEquipmentCurve()
        {
            Element elem = Doc.GetElement(SelectedBreaker.Id);
            FamilyInstance breaker = elem as FamilyInstance;

            if (breaker != null)
            {
                using (TimeCurrentCurve tc = new TimeCurrentCurve())
                {
                    bool ocpFound = true;   // not used in this context
                    SelectBreakerCurveViewModel tcViewModel = new SelectBreakerCurveViewModel(Doc, elem as FamilyInstance, tc, Device.GetBreakerSize(breaker, ref ocpFound)
                            , false, 1);
                    SelectBreakerCurve tcView = new SelectBreakerCurve(tcViewModel);
                    tcView.ShowDialog();
                }
            }
        }

        /// <summary>
        /// The dialog is prefilled with the entry's file and label. When it is accepted, a new
        /// custom entry replaces the old one at the same index and becomes the selection; when it
        /// is cancelled, the list is untouched.
        /// </summary>
        private void EditCustomCurve()
        {
            AddCustomCurveModel addModel = new AddCustomCurveModel();
            addModel.FilePath = SelectedBreaker.FilePath;
            addModel.Label = SelectedBreaker.Name;
            AddCustomCurveViewModel addView = new AddCustomCurveViewModel(addModel, Uidoc);
            addView.DialogTitle = "Edit Custom Curve";
            AddCustomCurve addDialog = new AddCustomCurve(addView);
            addDialog.ShowDialog();

            if (addDialog.DialogResult == true)
            {
                SCGInfo newInfo = new SCGInfo();
                newInfo.AddCustom(addModel.FilePath, addModel.Label);
                UpdateBreakerList(newInfo, SelectedBreaker);
                SelectedBreaker = newInfo;
            }
        }

        public ICommand EditEquipment_Click { get; set; }
        /// <summary>
        /// Unlike EditCurve, this opens the element's own editor. Panels go through the panel edit
        /// command, other equipment goes through the instance editor, and custom entries reuse the
        /// custom curve dialog. The command parameter is used as the owner window only for panels.
        /// </summary>
        public void EditEquipment(object obj)
        {
            if (SelectedBreaker != null)
            {
                Window owner = obj as Window;
                switch (SelectedBreaker.TimeCurrentCurveInfo.eType)
                {
                case TCCInfo.EquipmentType.Panel:
                    EditPanel(owner);
                    break;
                case TCCInfo.EquipmentType.Equipment:
                    EditInstance();
                    break;
                case TCCInfo.EquipmentType.Custom:
                    EditCustomCurve();
                    break;
                default:
                    // Nothing to do
                    break;
                }
            }
        }

        /// <summary>
        /// After the panel edit, every listed entry with the same element Id is rebuilt, because
        /// one panel can appear several times with different connection types. Each rebuild calls
        /// AddPanel without prompting and then restores the old connection type. For example, a
        /// panel listed as both OCP1 and Main has both entries refreshed, and each keeps its OCP.
        /// </summary>
        private void EditPanel(Window owner)
        {
            PanelEditViewModel.PanelEditCommandFromOther(Uidoc, SelectedBreaker.Id.GetIntValue());
            // Matches are collected first because UpdateBreakerList removes from and inserts into
            // BreakerList, which would break a foreach running over it.
            List<SCGInfo> itemsToUpdate = new List<SCGInfo>();
            foreach (SCGInfo item in BreakerList)
            {
                if (item.Id == SelectedBreaker.Id)
                    itemsToUpdate.Add(item);
            }

            foreach (SCGInfo item in itemsToUpdate)
            {
                SCGInfo newInfo = new SCGInfo();
                if (newInfo.AddPanel(item.Id, Doc, false, owner))
                {
                    newInfo.TimeCurrentCurveInfo.cType = item.TimeCurrentCurveInfo.cType;
                    UpdateBreakerList(newInfo, item);

                    // The comparison is by value, so only the entry equal to the selection (same
                    // Id, type and connection) is reselected.
                    if (item == SelectedBreaker)
                        SelectedBreaker = newInfo;
                }
            }
        }

        /// <summary>
        /// Opens the instance editor for the selected element alone. A deleted element, or one that
        /// is not a family instance, leads to nothing.
        /// </summary>
        private void EditInstance()
        {
            Element elem = Doc.GetElement(SelectedBreaker.Id);
            FamilyInstance maybeInstance = elem as FamilyInstance;

            if (maybeInstance != null)
            {
                Document doc = maybeInstance.Document;
                List<ElementId> ids = new List<ElementId> { maybeInstance.Id };
                ZallaNix.UIForm.EditInstance.InstanceEditCommandWithDeviceIdList(doc, ids);
            }
        }

        public ICommand MoveUp_Click { get; set; }
        /// <summary>
        /// IndexOf compares by value, so the first equal entry is the one moved. The guard keeps an
        /// entry at index 0 in place; an entry at index 2 moves to 1.
        /// </summary>
        public void MoveUp(object obj)
        {
            if (SelectedBreaker != null && BreakerList.IndexOf(SelectedBreaker) > 0)
            {
                int oldIdx = BreakerList.IndexOf(SelectedBreaker);
                BreakerList.Move(oldIdx, oldIdx - 1);
                RaisePropertyChanged("BreakerList");
            }
        }

        public ICommand MoveDown_Click { get; set; }
        public void MoveDown(object obj)
        {
            // With 3 entries the last index is 2, so an entry at 2 fails the check and stays put,
            // while an entry at 0 moves to 1.
            if (SelectedBreaker != null && BreakerList.IndexOf(SelectedBreaker) < (BreakerList.Count - 1))
            {
                int oldIdx = BreakerList.IndexOf(SelectedBreaker);
                BreakerList.Move(oldIdx, oldIdx + 1);
                RaisePropertyChanged("BreakerList");
            }
        }

        public ICommand RemoveCurve_Click { get; set; }
        public void RemoveCurve(object obj)
        {
            if (SelectedBreaker != null)
            {
                // Remove uses value equality, so the first entry equal to the selection is the one
                // removed. If the list becomes empty, the selection is cleared.
                BreakerList.Remove(SelectedBreaker);
                RaisePropertyChanged("BreakerList");
                if (BreakerList.Count > 0)
                    SelectedBreaker = BreakerList[0];
                else
                    SelectedBreaker = null;
            }
        }

        public ICommand AddPanel_Click { get; set; }
        /// <summary>
        /// Both caches are active only while the selection view model is built, and both are
        /// disposed before the dialog is shown.
        /// </summary>
        public void AddPanel(object obj)
        {
            SelectDistributionEquipmentModel selectModel = null;
            SelectDistributionEquipmentView selectView = null;

            using (new DistributionEquipment.Caches(true))
            {
                using (new ElementInfo.FamilyInfoCache())
                {
                    selectModel = new SelectDistributionEquipmentModel();
                    SelectDistributionEquipmentViewModel selectViewModel = new SelectDistributionEquipmentViewModel(selectModel, Doc);
                    selectView = new SelectDistributionEquipmentView(selectViewModel);
                }
            }

            if (selectView == null)
                return;
            selectView.ShowDialog();

            if (selectView.DialogResult == true)
            {
                SCGInfo newInfo = new SCGInfo();
                Window owner = obj as Window;
                // AddPanel may prompt for which OCP to graph. It returns false when the user picks
                // none or when there is nothing to graph, and in that case nothing is added.
                if (newInfo.AddPanel(selectModel.ID, Doc, true, owner))
                {
                    // The duplicate check compares by value, so the same panel can be listed once
                    // per connection type. An exact repeat is silently skipped and the selection
                    // stays where it was.
                    if (!DuplicatePanel(newInfo))
                    {
                        BreakerList.Add(newInfo);
                        SelectedBreaker = newInfo;
                        RaisePropertyChanged("BreakerList");
                    }
                }
            }
        }

        /// <summary>
        /// Uses the overloaded == operator, so a match follows SCGInfo.Equals rather than reference
        /// identity.
        /// </summary>
        private bool DuplicatePanel(SCGInfo _currentPanel)
        {
            foreach (SCGInfo panel in BreakerList)
            {
                if (_currentPanel == panel)
                    return true;
            }
            return false;
        }

        public ICommand SelectDevice_Click { get; set; }
        /// <summary>
        /// The dialog is hidden so the user can pick in the Revit view. ShowAction reopens it on
        /// every path, including the early return when AddPanel is declined.
        /// </summary>
        public void SelectDevice(object obj)
        {
            HideAction();

            ElementId id;
            if (PickEquipment(out id))
            {
                if(id != null)
                {
                    Element elem = Doc.GetElement(id);
                    FamilyInstance maybeInstance = elem as FamilyInstance;
                    if (maybeInstance != null)
                    {
                        SCGInfo newInfo = new SCGInfo();
                        // Panels get the OCP prompt through AddPanel. Any other family instance is
                        // added as plain equipment, which always reports success.
                        if (DistributionEquipment.IsPanel(maybeInstance))
                        {
                            if (!newInfo.AddPanel(id, Doc, true, null))
                            {
                                ShowAction();
                                return;
                            }
                        }
                        else
                        {
                            newInfo.AddEquipment(id, Doc);
                        }

                        if (!DuplicatePanel(newInfo))
                        {
                            BreakerList.Add(newInfo);
                            SelectedBreaker = newInfo;
                            RaisePropertyChanged("BreakerList");
                        }
                    }
                }
            }

            ShowAction();
        }

        public ICommand AddCustom_Click { get; set; }
        /// <summary>
        /// Custom entries are equal when their file paths match, so adding the same file twice
        /// keeps only the first entry.
        /// </summary>
        public void AddCustom(object obj)
        {
            AddCustomCurveModel addModel = new AddCustomCurveModel();
            AddCustomCurveViewModel addView = new AddCustomCurveViewModel(addModel, Uidoc);
            addView.DialogTitle = "Add Custom Curve";
            AddCustomCurve addDialog = new AddCustomCurve(addView);
            addDialog.ShowDialog();

            if (addDialog.DialogResult == true)
            {
                SCGInfo newInfo = new SCGInfo();
                newInfo.AddCustom(addModel.FilePath, addModel.Label);

                if (!DuplicatePanel(newInfo))
                {
                    BreakerList.Add(newInfo);
                    SelectedBreaker = newInfo;
                    RaisePropertyChanged ("BreakerList");
                }
            }
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Returns true only with eid set to a family instance in one of the six accepted
        /// categories. Cancelling the pick, or a view where picking is not allowed, returns false.
        /// After a pick, eid can already hold the picked id even when false is returned, so the
        /// caller goes by the return value.
        /// </summary>
        public bool PickEquipment(out ElementId eid)
        {
            Selection sel = Uidoc.Selection;
            eid = null;
            try
            {
                View currView = Uidoc.ActiveView;
                Reference maybeRef = sel.PickObject(ObjectType.Element, "Select family instance to add to graph:");
                eid = maybeRef.ElementId;
                Uidoc.ActiveView = currView;    // if 3d view was opened, it will be closed (implied by fact that we've been in modal dialog). This restores active view as it was.
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                DMUtil.MessageBox("You cannot run this command in the current view.");
                return false;
            }

            Element elem = Uidoc.Document.GetElement(eid);
            FamilyInstance instance = DMUtil.GetFamilyInstanceFromElement(elem);
            if (instance == null)
            {
                return false;
            }

            // Feeder segments are rejected with a hint to pick the downstream equipment instead.
            if (OneLineDiagram.IsFeederSegment (instance))
            {
                DMUtil.MessageBox ("Selected item is a feeder.\nTo add a feeder OCP to the graph, select the downstream equipment.");
                return false;
            }

            // A detail component is replaced by the instance that
            // OneLineDiagram.DeviceModelFromOneLine returns for it. That result can be null, which
            // is why the next check follows.
            if (instance.Category.Id == Uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents).Id)
            {
                instance = OneLineDiagram.DeviceModelFromOneLine(instance);
            }

            if (instance == null)
            {
                return false;
            }

            if (instance.Category.Id != Uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalEquipment).Id
                && instance.Category.Id != Uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalFixtures).Id
                && instance.Category.Id != Uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_LightingDevices).Id
                && instance.Category.Id != Uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_SpecialityEquipment).Id
                && instance.Category.Id != Uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_LightingFixtures).Id
                && instance.Category.Id != Uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_MechanicalEquipment).Id)
            {
                DMUtil.MessageBox("Category of selected item is not supported." +
                    "\n\nSelected Category:" +
                    "\n    " + instance.Category.Name +
                    "\n\nSupported Categories:" +
                    "\n    Electrical Equipment" +
                    "\n    Electrical Fixtures" +
                    "\n    Lighting Devices" +
                    "\n    Lighting Fixtures" +
                    "\n    Mechanical Equipment");
                return false;
            }

            // The returned id belongs to the resolved instance, which may differ from the element
            // that was picked.
            eid = instance.Id;
            return true;
        }

        /// <summary>
        /// Replaces the entry in place so it keeps its position in the graph order. IndexOf matches
        /// by value, so the first entry equal to oldBreaker is the one replaced.
        /// </summary>
        private void UpdateBreakerList(SCGInfo newBreaker, SCGInfo oldBreaker)
        {
            int idx = BreakerList.IndexOf(oldBreaker);
            BreakerList.RemoveAt(idx);
            BreakerList.Insert(idx, newBreaker);
            RaisePropertyChanged("BreakerList");
        }

        /// <summary>
        /// Works only in a drafting view. When the picked graph's data can be read, all dialog
        /// state is replaced, including a fresh BreakerList collection. GraphNum and InsertionPoint
        /// are stored for Okay to pass to InsertGraph.
        /// </summary>
        public bool SelectGraph()
        {
            Document doc = Uidoc.Document;

            if (DMUtil.IsDraftingView(doc) == false)
            {
                return false;
            }

            View activeView = doc.ActiveView;

            Element firstCurve = TimeCurrentCurve.SelectCoordinationGraph("Select selective coordination graph:", Uidoc);
            if (firstCurve != null)
            {
                int gNum = 0;
                XYZ point;
                List<SCGInfo> items;
                string myTitle, mySubtitle, myNote;
                if (TimeCurrentCurve.GetGraphInfo (firstCurve, activeView.Id, out gNum, out point, out items, out myTitle, out mySubtitle, out myNote))
                {
                    GraphNum = gNum;
                    InsertionPoint = point;
                    Title = myTitle;
                    Subtitle = mySubtitle;
                    Note = myNote;
                    BreakerList = new ObservableCollection<SCGInfo>(items);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same as SelectGraph, except that the user picks a single curve; GetGraphInfo then fills
        /// the same graph-wide values from that curve.
        /// </summary>
        public bool SelectCurve()
        {
            Document doc = Uidoc.Document;

            if (DMUtil.IsDraftingView(doc) == false)
            {
                return false;
            }

            View activeView = doc.ActiveView;

            Element firstCurve = TimeCurrentCurve.SelectCoordinationCurve("Select selective coordination graph", Uidoc);
            if (firstCurve != null)
            {
                int gNum = 0;
                XYZ point;
                List<SCGInfo> items;
                string myTitle, mySubtitle, myNote;
                if (TimeCurrentCurve.GetGraphInfo(firstCurve, activeView.Id, out gNum, out point, out items, out myTitle, out mySubtitle, out myNote))
                {
                    GraphNum = gNum;
                    InsertionPoint = point;
                    Title = myTitle;
                    Subtitle = mySubtitle;
                    Note = myNote;
                    BreakerList = new ObservableCollection<SCGInfo>(items);

                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
