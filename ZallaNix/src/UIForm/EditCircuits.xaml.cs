/*
 * Shows a Revit window for editing electrical circuits and wires it to its view model. The static
 * command methods work out which panels to list, and optionally which circuits to preload, from
 * the current selection, a circuit list or a panel id list. They then build the model, view model
 * and window, and show the window modally inside a transaction group that is assimilated once the
 * window closes. The window restores its saved layout as it opens, saves it on close, and holds
 * back view-model start-up until the dispatcher is idle. The odd and even circuit grids share a
 * guard flag so that clearing one grid's selection from code does not set off the other grid's
 * handler.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditCircuits.xaml
    /// </summary>
    public partial class EditCircuits : Window
    {
        #region Properties_and_Constructor

        /// <summary>
        /// Kept so the panel-edit and instance-edit commands launched from the buttons can reach
        /// the document after the window closes.
        /// </summary>
        Autodesk.Revit.UI.UIDocument uiDoc { get; set; }

        EditCircuitsViewModel viewModel { get; set; }

        /// <summary>
        /// InitializeComponent must run before circuit_note_tb is read, because named controls only
        /// exist after it. Handing RefreshCircuitGrids to the view model lets it ask the view to
        /// repaint both grids without holding references to the DataGrids.
        /// </summary>
        public EditCircuits(EditCircuitsViewModel vm, Autodesk.Revit.UI.UIDocument uidoc)
        {
            InitializeComponent();
            viewModel = vm;
            uiDoc = uidoc;
            this.DataContext = viewModel;
            vm.panelScheduleCircuitNoteControl = circuit_note_tb;

            viewModel.RefreshCircuitGrids = RefreshCircuitGrids;

            WPFUtil.SetRevitAsOwner(this);
            Loaded += Window_Loaded;
        }

        /// <summary>
        /// Saves the placement of the window, its grids and the panel list;
        /// Window_SourceInitialized and Window_Loaded read these back on the next open.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            WPFUtil.SavePlacement(MainGrid);
            WPFUtil.SavePlacement(Circuits);
            WPFUtil.SavePlacement(Circuits_and_Info);
            panelList.SavePlacement();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Position the main grid first so the view paints once in its final layout state.
            WPFUtil.LoadPlacement(MainGrid, ""); // see Window_SourceInitialized for why position based on Owner is being loaded here
            panelList.LoadPlacement(); // Already set to revit owner
            WPFUtil.LoadPlacement(Circuits, ""); // see Window_SourceInitialized for why position based on Owner is being loaded here
            WPFUtil.LoadPlacement(Circuits_and_Info, ""); // see Window_SourceInitialized for why position based on Owner is being loaded here

            // Unsubscribing also stops a second Loaded from queuing the deferred initialization
            // twice.
            Loaded -= Window_Loaded; // Loaded event is called twice because of the above LoadPlacement :(

            // Keep the WPF window shell minimal; push provider / highlight work after first paint.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // ApplicationIdle is the lowest dispatcher priority, so this runs only after
                // layout, render and pending input have been processed.
                RunDeferredInitialization();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// isAfterWPFLoaded is set before every property change is raised, so bindings that read it
        /// see the loaded state. CanShowError is enabled before the internal error message is
        /// requested.
        /// </summary>
        private void RunDeferredInitialization()
        {
            viewModel.isAfterWPFLoaded = true;
            viewModel.RaisePropertyChanged_all();

            if (viewModel.ShowInternalException)
            {
                viewModel.CanShowError = true;
                viewModel.InternalCircuitErrorMessage();
            }
        }

        /// <summary>
        /// Callback for after the window is rendered, which is useful for staging events against the UI after the fact.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
        }

        /// <summary>
        /// SourceInitialized fires before Loaded, so the window's own position is restored before
        /// it is first shown.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true); // see Window_Loaded for why position based on Revit Position is being loaded here
            panelList.Focus();
        }

        /// <summary>
        /// Prevents edits until the model is checked not to be workshared, or is checked out in a workshared model.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ContentControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only shows the warning; the event is not marked handled, so the mouse-down still
            // reaches other handlers.
            if (!viewModel.AllFieldsIsEnabled)
            {
                viewModel.ShowWorkshareWarning();
            }
        }
        #endregion

        #region Tree_and_List_Control

        /// <summary>
        /// Updates the ViewModel each time a user makes a selection change to the list of panels or circuits in the tree view.
        /// </summary>
        public void Tree_Changed()
        {
            viewModel.TreeList_Changed();
        }

        /// <summary>
        /// Updates the ViewModel each time a user makes a selection change in the list box.
        /// </summary>
        public void List_Changed()
        {
            viewModel.ListBoxList_Changed();
        }
        #endregion

        #region Circuit_Grid

        /// <summary>
        /// Re-entrancy guard shared by both circuit grids and by the grid refresh, so selection
        /// changes made from code are not treated as user clicks.
        /// </summary>
        private bool IgnoreSelectionChange { get; set; } = false;

        /// <summary>
        /// While pauseCheck exists and its time is not up, selection changes are ignored entirely.
        /// Clearing the even grid raises EvenCircuits_SelectionChanged, and the guard keeps that
        /// handler from clearing this grid in turn. For example, a plain click on an odd row clears
        /// the even grid, so circuit information reflects the odd selection alone; with either Ctrl
        /// key held, both grids keep their selections.
        /// </summary>
        private void OddCircuits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (viewModel.pauseCheck != null && !viewModel.pauseCheck.IsTimeUp()) return;
            if (IgnoreSelectionChange) return;

            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && (!Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                IgnoreSelectionChange = true;
                viewModel.ClearEvenCircuits();
                IgnoreSelectionChange = false;
            }
            viewModel.UpdateCircuitInformation();
        }

        /// <summary>
        /// Mirror of OddCircuits_SelectionChanged with the grids swapped.
        /// </summary>
        private void EvenCircuits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (viewModel.pauseCheck != null && !viewModel.pauseCheck.IsTimeUp()) return;
            if (IgnoreSelectionChange) return;

            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && (!Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                IgnoreSelectionChange = true;
                viewModel.ClearOddCircuits();
                IgnoreSelectionChange = false;
            }
            viewModel.UpdateCircuitInformation();
        }

        /// <summary>
        /// Only the two description columns are gated; edits to any other column start normally. A
        /// row whose item is not a CircuitRow is passed on as null, and CanEditDescriptionInGrid
        /// decides.
        /// </summary>
        private void CircuitDescription_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Column != OddCircuitDescription && e.Column != EvenCircuitDescription) return;

            var circuitRow = e.Row?.Item as CircuitRow;

            if (!viewModel.CanEditDescriptionInGrid(circuitRow))
            {
                e.Cancel = true;
                return;
            }
        }

        private void ExitButton(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Posted at Background priority so the refresh runs after the current event handler and
        /// any pending input have finished, not in the middle of the view model's update.
        /// </summary>
        private void RefreshCircuitGrids()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(RefreshCircuitGridsNow));
        }

        private void RefreshCircuitGridsNow()
        {
            // The previous value is restored rather than reset to false, so a refresh that runs
            // while a handler is already suppressing selection changes does not end that
            // suppression early.
            bool wasIgnoringSelectionChange = IgnoreSelectionChange;
            IgnoreSelectionChange = true;
            try
            {
                // Pending row edits are committed first because Items.Refresh on a DataGrid that
                // is still in an edit transaction throws.
                odd_circuits.CommitEdit(DataGridEditingUnit.Row, true);
                even_circuits.CommitEdit(DataGridEditingUnit.Row, true);
                odd_circuits.Items.Refresh();
                even_circuits.Items.Refresh();
            }
            catch
            {
                // WPF can throw if refresh happens while the DataGrid is still processing
                // a commit/selection event. The run already finished, so the visual refresh
                // is only to repaint the fields; the next circuit selection will redraw.
            }
            finally
            {
                // Runs even when the refresh throws, so the grids never stay stuck ignoring user
                // selections.
                IgnoreSelectionChange = wasIgnoringSelectionChange;
            }
        }

        /// <summary>
        /// Calls the EditPanel Command and exits talking to the panels selected.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EditPanelButton(object sender, RoutedEventArgs e)
        {
            // Close only ends the modal loop once this handler returns, so the panel edit command
            // below runs before ShowDialog returns in the caller, and so inside the open
            // transaction group.
            Close();
            PanelEditView.PanelEditCommandFromOther(uiDoc, viewModel.SelectedPanels.Select(x=>x.fi.Id.GetIntValue()).ToList());
        }

        /// <summary>
        /// Closes the form and highlights the selected panels.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HighlightPanelButton(object sender, RoutedEventArgs e)
        {
            Close();
            // Highlights the family instances of the selected panels; the circuit button below
            // does the same with the selected electrical systems.
            HighlightClass highlightObj = new HighlightClass(viewModel.SelectedPanels.Select(x => x.fi).ToList());
            highlightObj.Highlight();
        }

        private void HighlightCircuitButton(object sender, RoutedEventArgs e)
        {
            Close();
            HighlightClass highlightObj = new HighlightClass(viewModel.SelectedElectricalSystems);
            highlightObj.Highlight();
        }

        /// <summary>
        /// When AllFeeders is true, opens panel edit on the panels fed by the selected circuits.
        /// Otherwise it gathers the distinct non-panel family instances on those circuits and opens
        /// instance edit; for example, two selected circuits that both reach the same device add
        /// its id only once.
        /// </summary>
        private void InstanceEditButton(object sender, RoutedEventArgs e)
        {
            Close();
            if (viewModel.AllFeeders)
            {
                var panelIds = new List<int>();
                foreach (var circuit in viewModel.GetSelectedCircuits())
                {
                    if (circuit.es == null) continue;
                    // The out panel is checked separately because a feeder can still come back
                    // with no panel.
                    if (Circuit.IsFeeder(circuit.es, out FamilyInstance panel))
                    {
                        if (panel != null) panelIds.Add(panel.Id.GetIntValue());
                    }
                }
                PanelEditView.PanelEditCommandFromOther(uiDoc, panelIds);
            }
            else
            {
                var deviceIds = new List<ElementId>();
                foreach (var circuit in viewModel.GetSelectedCircuits())
                {
                    if (circuit.es == null) continue;
                    var items = Circuit.ElectricalSystem_Elements(circuit.es);
                    foreach (var item in items)
                    {
                        if (item == null) continue;
                        var fi = item.GetFamilyInstanceFromElement(); if (fi == null) continue;
                        if (deviceIds.Contains(fi.Id)) continue;
                        // Panels on a circuit, such as its equipment, are left out so only load
                        // devices go to instance edit.
                        if (DistributionEquipment.IsPanel(fi)) continue;
                        deviceIds.Add(fi.Id);
                    }
                }
                EditInstance.InstanceEditCommandWithDeviceIdList(uiDoc.Document, deviceIds);
            }
        }

        #endregion

        #region Circuit_Command

        /// <summary>
        /// Both caches stay alive for the whole time the dialog is open and are disposed after it
        /// closes. If the selection produced circuits, they are preloaded and the automatic
        /// selection of the first circuit is turned off.
        /// </summary>
        public static void EditCircuitCommand(Autodesk.Revit.UI.UIDocument uiDoc, string name)
        {
            using (new ElementInfo.FamilyInfoCache())
            using (new OneLineDiagram.Caches())
            {
                var circuitValues = new EditCircuitCommand_BuildListClass(uiDoc);

                var model = new EditCircuitsModel(uiDoc.Document);
                var vm = new EditCircuitsViewModel(model, circuitValues.panelIdList);
                EditCircuits ps = new EditCircuits(vm, uiDoc);
                if (circuitValues.HasInitCircuits)
                {
                    vm.circuitsToLoadOnInit = circuitValues.circuitList;
                    vm.SelectDefaultFirstCircuit = false;
                }

                // Assimilate merges every transaction committed while the dialog was open into one
                // undo entry named after the line-break-free command name.
                using (TransactionGroup tg = new TransactionGroup(uiDoc.Document, name.RemoveLinebreaks()))
                {
                    tg.Start();
                    ps.ShowDialog();
                    tg.Assimilate();
                };
            }
        }

        /// <summary>
        /// Panels are taken from the given circuits' base equipment. With an empty list, no panels
        /// or circuits are preloaded and the default first-circuit selection stays on.
        /// </summary>
        public static void EditCircuitCommandWithCircuitList(Autodesk.Revit.UI.UIDocument uiDoc, string name, List<ElectricalSystem> circuitList)
        {
            using (new ElementInfo.FamilyInfoCache())
            using (new OneLineDiagram.Caches())
            {
                List<int> panelIdList = new List<int>();
                if (circuitList.Count > 0)
                {
                    GetPanelList(circuitList, uiDoc.Document, out panelIdList);
                }
                var model = new EditCircuitsModel(uiDoc.Document);
                var vm = new EditCircuitsViewModel(model, panelIdList);
                EditCircuits ps = new EditCircuits(vm, uiDoc);
                if (circuitList.Count > 0)
                {
                    vm.circuitsToLoadOnInit = circuitList;
                    vm.SelectDefaultFirstCircuit = false;
                }

                using (TransactionGroup tg = new TransactionGroup(uiDoc.Document, name.RemoveLinebreaks()))
                {
                    tg.Start();
                    ps.ShowDialog();
                    tg.Assimilate();
                };
            }
        }

        /// <summary>
        /// Lists the given panels with no preloaded circuits, under the fixed group name "Edit
        /// Circuits".
        /// </summary>
        public static void EditCircuitCommandWithPanelList(Autodesk.Revit.UI.UIDocument uiDoc, List<int> panelIdList)
        {
            using (new ElementInfo.FamilyInfoCache())
            using (new OneLineDiagram.Caches())
            {
                List<ElementId> modelDeviceList = new List<ElementId>();
                List<ElectricalSystem> circuitList = new List<ElectricalSystem>();

                var model = new EditCircuitsModel(uiDoc.Document);
                var vm = new EditCircuitsViewModel(model, panelIdList);
                EditCircuits ps = new EditCircuits(vm, uiDoc);
                
                using (TransactionGroup tg = new TransactionGroup(uiDoc.Document, "Edit Circuits".RemoveLinebreaks()))
                {
                    tg.Start();
                    ps.ShowDialog();
                    tg.Assimilate();
                };
            }
        }

        /// <summary>
        /// Keeps only circuits of type Circuit that have base equipment, and records each panel id
        /// once in first-seen order. For example, circuits A and B on panel 101 and C on panel 205
        /// give [101, 205].
        /// </summary>
        private static void GetPanelList(List<ElectricalSystem> circuitList, Document doc, out List<int> panelIdList)
        {
            panelIdList = new List<int>();
            foreach (ElectricalSystem circuit in circuitList)
            {
                if (circuit.CircuitType == CircuitType.Circuit &&
                    circuit.BaseEquipment != null)
                {
                    if (!panelIdList.Contains(circuit.BaseEquipment.Id.GetIntValue()))
                        panelIdList.Add(circuit.BaseEquipment.Id.GetIntValue());
                }
            }
        }

        private void panelList_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Works out the panels and circuits to open with from the current Revit selection as soon
        /// as it is constructed.
        /// </summary>
        private class EditCircuitCommand_BuildListClass
        {
            private Autodesk.Revit.UI.UIDocument uidoc { get; set; }

            public List<int> panelIdList { get; private set; } = new List<int>();
            public List<ElectricalSystem> circuitList { get; private set; } = new List<ElectricalSystem>();
            /// <summary>
            /// Filled by PickObject and read by GetPanelAndCircuitList, so PickObject must run
            /// first.
            /// </summary>
            private List<ElementId> modelDeviceList { get; set; } = new List<ElementId>();

            public EditCircuitCommand_BuildListClass(Autodesk.Revit.UI.UIDocument uidoc)
            {
                this.uidoc = uidoc;
                BuildList();
            }

            /// <summary>
            /// GetSelectedPanel runs before PickObject. When PickObject returns true, panels come
            /// from devices and circuits; otherwise the selected panels are used only if the first
            /// id is positive. FirstOrDefault gives 0 on an empty list, which leaves panelIdList
            /// empty.
            /// </summary>
            private void BuildList()
            {
                var panelIds = DistributionEquipment.GetSelectedPanel(uidoc, out List<int> _);
                if (PickObject()) GetPanelAndCircuitList();
                else if (panelIds.FirstOrDefault() > 0) panelIdList = new List<int>(panelIds);
            }

            /// <summary>
            /// The first pass collects base equipment and circuits from each device's electrical
            /// systems. The second pass also covers circuits PickObject added from one-line
            /// feeders, which skipped the first pass.
            /// </summary>
            private void GetPanelAndCircuitList()
            {
                panelIdList = new List<int>();
                foreach (var id in modelDeviceList)
                {
                    var element = uidoc.Document.GetElement(id);
                    var fi = element.GetFamilyInstanceFromElement();
                    var model = fi.MEPModel;
                    if (model != null)
                    {
                        foreach (ElectricalSystem circuit in model.GetElectricalSystems())
                        {
                            if (circuit.CircuitType == CircuitType.Circuit &&
                                circuit.BaseEquipment != null)
                            {
                                if (!panelIdList.Contains(circuit.BaseEquipment.Id.GetIntValue()))
                                    panelIdList.Add(circuit.BaseEquipment.Id.GetIntValue());

                                if (!circuitList.Contains(circuit))
                                    circuitList.Add(circuit);
                            }
                        }
                    }
                }
                // Unlike the first pass, this one does not filter on CircuitType; it only needs
                // base equipment.
                foreach (ElectricalSystem circuit in circuitList)
                {
                    if (circuit.BaseEquipment != null)
                    {
                        if (!panelIdList.Contains(circuit.BaseEquipment.Id.GetIntValue()))
                            panelIdList.Add(circuit.BaseEquipment.Id.GetIntValue());
                    }
                }
            }

            /// <summary>
            /// Sorts the selection into panels, one-line devices (resolved to their model device),
            /// one-line feeders (resolved to their circuit) and other instances. Returns false only
            /// when panels were picked and nothing else usable was found, so BuildList falls back
            /// to the selected panels. An empty selection returns true with empty lists, which
            /// gives an empty panel list.
            /// </summary>
            private bool PickObject()
            {
                Selection selection = uidoc.Selection;
                List <FamilyInstance> items = new List<FamilyInstance>();
                List<FamilyInstance> pickedPanels = new List<FamilyInstance>();
                if (selection.GetElementIds().Count > 0)
                {
                    foreach (ElementId id in selection.GetElementIds())
                    {
                        var element = uidoc.Document.GetElement(id);
                        var fi = element.GetFamilyInstanceFromElement(); if (fi == null) continue;
                        if (DistributionEquipment.IsPanel(fi))
                        {
                            pickedPanels.Add(fi);
                            continue;
                        }
                        var elementInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                        if (elementInfo.GetBool("bOneLineDevice"))
                        {
                            var deviceModel = OneLineDiagram.DeviceModelFromOneLine(fi);
                            if (deviceModel == null || !deviceModel.IsValidObject) continue;
                            // A one-line device whose model is a panel counts as a picked panel;
                            // the one-line instance itself is the one stored.
                            if (DistributionEquipment.IsPanel(deviceModel)) pickedPanels.Add(fi);
                            else items.Add(deviceModel);
                        }
                        else
                        {
                            if (elementInfo.GetBool("bOneLineFeeder"))
                            {
                                var circuitModel = OneLineDiagram.CircuitModelFromOneLine(fi);
                                if (circuitModel == null || !circuitModel.IsValidObject) continue;
                                circuitList.Add(circuitModel);
                            }
                            // A feeder's one-line instance is added to items too, but the category
                            // filter below decides whether it becomes a device.
                            items.Add(fi);
                        }
                    }
                }

                // A selection of panels alone skips the device step, and the selected panels are
                // listed.
                if (items.Count == 0 && circuitList.Count == 0 && pickedPanels.Count > 0) return false;

                modelDeviceList = new List<ElementId>();
                foreach (var item in items)
                {
                    if (item == null) continue;
                    //Get device model if one line
                    FamilyInstance equipment;
                    if (item.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents).Id)
                        equipment = OneLineDiagram.DeviceModelFromOneLine(item);
                    else equipment = item;
                    // The category test uses the item's own category, and only these six model
                    // categories add a device; anything else is dropped.
                    if (item.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_MechanicalEquipment).Id ||
                        item.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalEquipment).Id ||
                        item.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalFixtures).Id ||
                        item.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_LightingDevices).Id ||
                        item.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_LightingFixtures).Id ||
                        item.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_SpecialityEquipment).Id)
                    {
                        if (!modelDeviceList.Contains(equipment.Id)) modelDeviceList.Add(equipment.Id);
                    }
                }
                // Checked again after filtering, because panels plus items from other categories
                // can still leave no devices or circuits.
                if (modelDeviceList.Count == 0 && circuitList.Count == 0 && pickedPanels.Count > 0) return false;

                return true;
            }

            /// <summary>
            /// True when the selection yielded at least one circuit, which makes EditCircuitCommand
            /// preload circuits instead of selecting the first one.
            /// </summary>
            public bool HasInitCircuits => circuitList.Count > 0;

        }

        #endregion
    }
}
