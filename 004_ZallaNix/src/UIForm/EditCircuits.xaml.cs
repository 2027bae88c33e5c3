/*
 * A modal WPF window for editing the electrical circuits of one or more panels inside Revit, with
 * the static commands that open it. Each command first works out a list of panel ids: from the
 * current selection, from a given circuit list, or as passed in. It then builds the model, view
 * model and window and shows the window modally inside a TransactionGroup, so the edits made while
 * it is open become one undo step. The code-behind mostly forwards grid and button events to the
 * view model. The odd and even circuit grids share the IgnoreSelectionChange flag so that clearing
 * one grid from code does not fire the other grid's handler again.
 */
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Common.DynamicView;
using ZallaNix.UIForm.Custom;
using ZallaNix.Model.FamilyParameters;
using ZallaNix.Model.FamilyParameters.PanelParameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class EditCircuits : Window
    {
        private UIDocument uiDoc { get; set; }
        /// <summary>
        /// Bound through DataContext; the constructor also gives it the note text box and a grid
        /// refresh callback.
        /// </summary>
        private EditCircuitsViewModel viewModel { get; set; }

        public EditCircuits(EditCircuitsViewModel vm, UIDocument uidoc)
        {
            // Must run before circuit_note_tb is used below, because named XAML elements are only
            // created by InitializeComponent.
            InitializeComponent();

            viewModel = vm;
            uiDoc = uidoc;
            DataContext = viewModel;
            vm.panelScheduleCircuitNoteControl = circuit_note_tb;

            // Lets the view model ask for a grid refresh without a reference to the window; the
            // refresh itself is queued on the dispatcher.
            viewModel.RefreshCircuitGrids = RefreshCircuitGrids;

            WPFUtil.SetRevitAsOwner(this);
            Loaded += Window_Loaded;
        }

        /// <summary>
        /// Saves placement for the window and each layout part. This mirrors the loading done in
        /// Window_SourceInitialized and Window_Loaded.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
            WPFUtil.SavePlacement(MainGrid, "");
            WPFUtil.SavePlacement(Circuits, "");
            WPFUtil.SavePlacement(Circuits_and_Info, "");
            panelList.SavePlacement();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(MainGrid, "");
            panelList.LoadPlacement();
            WPFUtil.LoadPlacement(Circuits, "");
            WPFUtil.LoadPlacement(Circuits_and_Info, "");

            // Unsubscribing makes the placement restore and deferred initialization run only on
            // the first Loaded event.
            Loaded -= Window_Loaded;

            // ApplicationIdle priority runs the initialization after layout, rendering and pending
            // input are done, so the window is already visible.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                RunDeferredInitialization();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void RunDeferredInitialization()
        {
            // The flag is set before RaisePropertyChanged_all so every binding that re-reads a
            // property sees the loaded state.
            viewModel.isAfterWPFLoaded = true;
            viewModel.RaisePropertyChanged_all();

            // CanShowError is turned on first so the internal circuit error can be shown once the
            // window is up.
            if (viewModel.ShowInternalException)
            {
                viewModel.CanShowError = true;
                viewModel.InternalCircuitErrorMessage();
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized comes before Loaded, so the window's own size and position are
            // restored before its first display.
            WPFUtil.LoadPlacement(this, "", true);

            panelList.Focus();
        }

        private void ContentControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // When fields are disabled, a click on the content shows the workshare warning instead
            // of doing nothing.
            if (!viewModel.AllFieldsIsEnabled)
            {
                viewModel.ShowWorkshareWarning();
            }
        }
        /// <summary>
        /// Public entry points that let other controls forward tree and list changes to the view
        /// model.
        /// </summary>
        public void Tree_Changed()
        {
            viewModel.TreeList_Changed();
        }

        public void List_Changed()
        {
            viewModel.ListBoxList_Changed();
        }

        /// <summary>
        /// True while code, not the user, changes grid selection, so the selection handlers return
        /// without acting.
        /// </summary>
        private bool IgnoreSelectionChange { get; set; }

        private void OddCircuits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events are ignored until the view model's pauseCheck has expired.
            if (viewModel.pauseCheck != null && !viewModel.pauseCheck.IsTimeUp()) return;
            if (IgnoreSelectionChange) return;

            // A plain click in the odd grid clears the even grid, so only one column stays
            // selected. Holding either Ctrl key keeps both selections for multi-select. The flag
            // is raised around the clear because it fires EvenCircuits_SelectionChanged, which
            // would otherwise clear this grid too.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
            {
                IgnoreSelectionChange = true;
                viewModel.ClearEvenCircuits();
                IgnoreSelectionChange = false;
            }

            viewModel.UpdateCircuitInformation();
        }

        private void EvenCircuits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (viewModel.pauseCheck != null && !viewModel.pauseCheck.IsTimeUp()) return;
            if (IgnoreSelectionChange) return;

            // Mirror of the odd grid: a click without Ctrl clears the odd grid, guarded by the
            // same flag.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
            {
                IgnoreSelectionChange = true;
                viewModel.ClearOddCircuits();
                IgnoreSelectionChange = false;
            }

            viewModel.UpdateCircuitInformation();
        }

        private void CircuitDescription_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Only the two description columns are checked; every other column begins editing
            // unchecked.
            if (e.Column != OddCircuitDescription && e.Column != EvenCircuitDescription) return;

            // If the row item is not a CircuitRow, the cast yields null and that null is passed on
            // to CanEditDescriptionInGrid.
            var circuitRow = e.Row?.Item as CircuitRow;

            if (!viewModel.CanEditDescriptionInGrid(circuitRow))
            {
                e.Cancel = true;
            }
        }

        private void ExitButton(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RefreshCircuitGrids()
        {
            // Queued at Background priority, so the refresh runs after pending input and rendering
            // work. Each call queues its own refresh.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(RefreshCircuitGridsNow));
        }

        private void RefreshCircuitGridsNow()
        {
            // The previous value is restored, not forced to false, so a refresh that runs while a
            // selection handler already holds the guard leaves it set.
            var wasIgnoring = IgnoreSelectionChange;
            IgnoreSelectionChange = true;
            try
            {
                // Pending row edits are committed first because a WPF Items.Refresh throws while
                // an item is still in edit mode.
                odd_circuits.CommitEdit(DataGridEditingUnit.Row, true);
                even_circuits.CommitEdit(DataGridEditingUnit.Row, true);

                // Refreshing can change grid selection; the raised flag keeps the selection
                // handlers from reacting.
                odd_circuits.Items.Refresh();
                even_circuits.Items.Refresh();
            }
            catch
            {
                // Ignore refresh errors
            }
            finally
            {
                IgnoreSelectionChange = wasIgnoring;
            }
        }

        private void EditPanelButton(object sender, RoutedEventArgs e)
        {
            // The window is closed before the panel editor opens, which receives the selected
            // panels as integer ids.
            this.Close();
            PanelEditView.PanelEditCommandFromOther(uiDoc, viewModel.SelectedPanels.Select(x => x.fi.Id.GetIntValue()).ToList());
        }

        private void HighlightPanelButton(object sender, RoutedEventArgs e)
        {
            this.Close();
            // Each highlight button closes this window first, then highlights the selected panels'
            // family instances.
            HighlightClass highlight = new HighlightClass(viewModel.SelectedPanels.Select(x => x.fi).ToList());

            highlight.Highlight();
        }

        private void HighlightCircuitButton(object sender, RoutedEventArgs e)
        {
            this.Close();
            HighlightClass highlight = new HighlightClass(viewModel.SelectedElectricalSystems);
            highlight.Highlight();
        }

        private void InstanceEditButton(object sender, RoutedEventArgs e)
        {
            this.Close();
            // When all selected circuits are feeders, the panels they feed are opened in the panel
            // editor. Otherwise the devices on the selected circuits go to the instance editor.
            if (viewModel.AllFeeders)
            {
                List<int> panelIds = new List<int>();
                foreach (var c in viewModel.GetSelectedCircuits())
                {
                    if (c.es != null)
                    {
                        if (Circuit.IsFeeder(c.es, out FamilyInstance panel))
                        {
                            if (panel != null)
                            {
                                panelIds.Add(panel.Id.GetIntValue());
                            }
                        }
                    }
                }

                PanelEditView.PanelEditCommandFromOther(uiDoc, panelIds);
            }
            else
            {
                var idList = new List<ElementId>();

                foreach (var c in viewModel.GetSelectedCircuits())
                {
                    if (c.es != null)
                    {
                        foreach (var device in Circuit.ElectricalSystem_Elements(c.es))
                        {
                            if (device == null) continue;

                            var familyInstance = DMUtil.GetFamilyInstanceFromElement(device);
                            if (familyInstance == null) continue;
                            // A device shared by two selected circuits is added once; panels are
                            // left out of the instance edit.
                            if (idList.Contains(familyInstance.Id)) continue;
                            if (DistributionEquipment.IsPanel(familyInstance)) continue;

                            idList.Add(familyInstance.Id);
                        }
                    }
                }

                EditInstance.InstanceEditCommandWithDeviceIdList(uiDoc.Document, idList);
            }
        }

        /// <summary>
        /// Reads the current Revit selection once, at construction, and exposes the panels and
        /// circuits the command should start with.
        /// </summary>
        private class EditCircuitCommand_BuildListClass
        {
            private UIDocument uidoc { get; set; }

            public List<int> panelIdList { get; private set; } = new List<int>();
            public List<ElectricalSystem> circuitList { get; private set; } = new List<ElectricalSystem>();
            /// <summary>
            /// Filled by PickObject and then read by GetPanelAndCircuitList, so PickObject must run
            /// first.
            /// </summary>
            private List<ElementId> modelDeviceList { get; set; } = new List<ElementId>();

            public EditCircuitCommand_BuildListClass(UIDocument uidoc)
            {
                this.uidoc = uidoc;
                BuildList();
            }

            private void BuildList()
            {
                // The selected-panel list is read before PickObject and is only used when
                // PickObject returns false.
                var defaultPanelIdList = DistributionEquipment.GetSelectedPanel(uidoc, out _);

                if (PickObject())
                {
                    GetPanelAndCircuitList();
                }
                else if (defaultPanelIdList.FirstOrDefault() > 0)
                {
                    panelIdList = new List<int>(defaultPanelIdList);
                }
            }

            /// <summary>
            /// First collects the base-equipment panel and each power circuit of every model
            /// device. A second pass then adds the panels of circuits that PickObject took straight
            /// from one-line feeders without the power-circuit check.
            /// </summary>
            private void GetPanelAndCircuitList()
            {
                panelIdList = new List<int>();

                foreach (var id in modelDeviceList)
                {
                    var device = uidoc.Document.GetElement(id);
                    var familyInstance = DMUtil.GetFamilyInstanceFromElement(device);

                    MEPModel? mepElectrical = familyInstance.MEPModel;

                    if (mepElectrical != null)
                    {
                        foreach (var circuit in mepElectrical.GetElectricalSystems())
                        {
                            if (circuit.CircuitType == CircuitType.PowerCircuit && circuit.BaseEquipment != null)
                            {
                                if (!panelIdList.Contains(circuit.BaseEquipment.Id.GetIntValue()))
                                {
                                    panelIdList.Add(circuit.BaseEquipment.Id.GetIntValue());
                                }

                                if (!circuitList.Contains(circuit))
                                {
                                    circuitList.Add(circuit);
                                }
                            }
                        }
                    }
                }

                foreach (var c in circuitList)
                {
                    if (c.BaseEquipment != null)
                    {
                        if (!panelIdList.Contains(c.BaseEquipment.Id.GetIntValue()))
                        {
                            panelIdList.Add(c.BaseEquipment.Id.GetIntValue());
                        }
                    }
                }
            }

            /// <summary>
            /// Sorts the selection into panels, model devices and circuits. One-line device symbols
            /// are mapped to their model device and one-line feeders to their circuit; other
            /// instances are kept as they are. Returns false only when panels were selected and no
            /// device or circuit came out. An empty selection returns true, so BuildList takes the
            /// device path and finds no panels.
            /// </summary>
            private bool PickObject()
            {
                Selection sel = uidoc.Selection;

                var modelDeviceSelectedList = new List<FamilyInstance>();
                var selectedPanels = new List<FamilyInstance>();


                if (sel.GetElementIds().Count > 0)
                {
                    foreach (var id in sel.GetElementIds())
                    {
                        var element = uidoc.Document.GetElement(id);
                        var familyInstance = DMUtil.GetFamilyInstanceFromElement(element);
                        if (familyInstance == null) continue;

                        if (DistributionEquipment.IsPanel(familyInstance))
                        {
                            selectedPanels.Add(familyInstance);
                        }
                        else
                        {
                            DMElementInfo eleInfo = ElementInfo.GetOneLineInstanceDeviceInfo(familyInstance);

                            if (eleInfo.GetBool("bOneLineDevice"))
                            {
                                FamilyInstance? deviceModel = OneLineDiagram.DeviceModelFromOneLine(familyInstance);

                                if (deviceModel == null || !deviceModel.IsValidObject) continue;

                                if (DistributionEquipment.IsPanel(deviceModel))
                                {
                                    selectedPanels.Add(familyInstance);
                                    continue;
                                }
                                else modelDeviceSelectedList.Add(deviceModel);
                            }
                            else if (eleInfo.GetBool("bOneLineFeeder"))
                            {
                                ElectricalSystem? circuit = OneLineDiagram.CircuitModelFromOneLine(familyInstance);

                                if (circuit == null || !circuit.IsValidObject) continue;

                                circuitList.Add(circuit);
                                modelDeviceSelectedList.Add(familyInstance);
                            }
                            else
                            {
                                modelDeviceSelectedList.Add(familyInstance);
                            }
                        }
                    }
                }

                // A selection of only panels skips the device path, so the caller falls back to
                // the selected-panel list.
                if (modelDeviceSelectedList.Count == 0 && circuitList.Count == 0 && selectedPanels.Count > 0) return false;

                modelDeviceList = new List<ElementId>();

                foreach (var modelDevice in modelDeviceSelectedList)
                {
                    if (modelDevice == null) continue;

                    FamilyInstance? insert;

                    // A detail component is resolved to its model device through the one-line
                    // diagram.
                    if (modelDevice.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_DetailComponents].Id)
                    {
                        insert = OneLineDiagram.DeviceModelFromOneLine(modelDevice);
                    }
                    else
                    {
                        insert = modelDevice;
                    }

                    // Only devices whose category is in this set are kept, and their ids are
                    // deduplicated.
                    if (modelDevice.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_MechanicalEquipment].Id ||
                        modelDevice.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_ElectricalEquipment].Id ||
                        modelDevice.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_ElectricalFixtures].Id ||
                        modelDevice.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_LightingDevices].Id ||
                        modelDevice.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_LightingFixtures].Id ||
                        modelDevice.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_SpecialityEquipment].Id ||
                        modelDevice.Category.Id == uidoc.Document.Settings.Categories[(BuiltInCategory)(-2008234)].Id)
                    {
                        if (!modelDeviceList.Contains(insert.Id))
                        {
                            modelDeviceList.Add(insert.Id);
                        }
                    }
                }

                // Repeats the panels-only check after the category filter, for when every picked
                // device was dropped.
                if (modelDeviceList.Count == 0 && circuitList.Count == 0 && selectedPanels.Count > 0) return false;

                return true;
            }

            public bool HasInitCircuits
            {
                get
                {
                    // True when any circuit was found; the command then preselects these circuits
                    // instead of the first one.
                    return circuitList.Count > 0;
                }
            }
        }

        /// <summary>
        /// Edit the circuits
        /// </summary>
        public static void EditCircuitCommand(UIDocument uiDoc, string name)
        {
            // Both caches stay alive for the whole modal session and are disposed after ShowDialog
            // returns.
            using (new ElementInfo.FamilyInfoCache())
            using (new OneLineDiagram.Caches())
            {
                var buildList = new EditCircuitCommand_BuildListClass(uiDoc);
                var model = new EditCircuitsModel(uiDoc.Document);
                var vm = new EditCircuitsViewModel(model, buildList.panelIdList);
                var editCircuit = new EditCircuits(vm, uiDoc);

                if (buildList.HasInitCircuits)
                {
                    vm.circuitsToLoadOnInit = buildList.circuitList;
                    // The view model loads these circuits on start and does not select the first
                    // circuit by default.
                    vm.SelectDefaultFirstCircuit = false;
                }

                // ShowDialog blocks until the window closes. The transactions made meanwhile are
                // then merged by Assimilate into one undo entry, named after the command with line
                // breaks removed.
                using (TransactionGroup t = new TransactionGroup(uiDoc.Document, DMUtil.RemoveLinebreaks(name)))
                {
                    t.Start();

                    editCircuit.ShowDialog();

                    t.Assimilate();
                }
            }
        }

        /// <summary>
        /// Edit the circuits
        /// </summary>
        public static void EditCircuitCommandWithCircuitList(UIDocument uiDoc, string name, List<ElectricalSystem> circuitList)
        {
            using (new ElementInfo.FamilyInfoCache())
            using (new OneLineDiagram.Caches())
            {
                var panelIdList = new List<int>();
                // An empty circuit list gives no panels and no preselected circuits.
                if (circuitList.Count > 0)
                {
                    GetPanelList(circuitList, uiDoc.Document, out panelIdList);
                }

                var model = new EditCircuitsModel(uiDoc.Document);
                var vm = new EditCircuitsViewModel(model, panelIdList);
                var editCircuit = new EditCircuits(vm, uiDoc);

                if (circuitList.Count > 0)
                {
                    vm.circuitsToLoadOnInit = circuitList;
                    vm.SelectDefaultFirstCircuit = false;
                }

                using (TransactionGroup t = new TransactionGroup(uiDoc.Document, DMUtil.RemoveLinebreaks(name)))
                {
                    t.Start();

                    editCircuit.ShowDialog();

                    t.Assimilate();
                }
            }
        }

        /// <summary>
        /// Opens the editor directly on the given panels, under a fixed transaction group name.
        /// </summary>
        public static void EditCircuitCommandWithPanelList(UIDocument uiDoc, List<int> panelIdList)
        {
            using (new ElementInfo.FamilyInfoCache())
            using (new OneLineDiagram.Caches())
            {
                var model = new EditCircuitsModel(uiDoc.Document);
                var vm = new EditCircuitsViewModel(model, panelIdList);
                var editCircuit = new EditCircuits(vm, uiDoc);

                using (TransactionGroup t = new TransactionGroup(uiDoc.Document, DMUtil.RemoveLinebreaks("Edit Circuits")))
                {
                    t.Start();

                    editCircuit.ShowDialog();

                    t.Assimilate();
                }
            }
        }

        /// <summary>
        /// Keeps each power circuit's base equipment id once, in first-seen order. Example:
        /// circuits on panels 101, 101 and 205 give [101, 205]. Circuits of other types, or with no
        /// base equipment, are skipped.
        /// </summary>
        private static void GetPanelList(List<ElectricalSystem> circuitList, Document doc, out List<int> panelIdList)
        {
            panelIdList = new List<int>();
            foreach (var es in circuitList)
            {
                if (es.CircuitType == CircuitType.PowerCircuit && es.BaseEquipment != null)
                {
                    if (!panelIdList.Contains(es.BaseEquipment.Id.GetIntValue()))
                    {
                        panelIdList.Add(es.BaseEquipment.Id.GetIntValue());
                    }
                }
            }
        }

    }
}
