/*
 * Drives a circuit-editing window over Revit electrical panels. It lays the circuits of the
 * selected panels out in two grid columns, one for odd slot numbers and one for even, or one row
 * per tap circuit, and exposes per-field properties that show either a value shared by all
 * selected circuits or EditMultiUtil.Varies. SelectedCircuits turns row selection into a cached
 * list of PanelListItem wrappers, and UpdateCircuitInformation must run after every selection
 * change to snapshot initial values, classify the selection and refresh every bound property.
 * Combo ItemSource getters push the shown choice into their SelectedItem with
 * IgnoreSave_UpdatingField raised, so only user edits reach SaveField. SaveField writes one stored
 * field for every selected circuit inside a Revit transaction group. Edits that change sizing then
 * clear the feeder-callout cache and rerun circuit update, voltage drop and fault calculations.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Units;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// doc, SelectedPanels, LoadPanels() and SelectPanels are not declared here, so they come from
    /// PanelTreeListMultiViewModelBase. They decide which panels' circuits fill the two grids.
    /// </summary>
    public class EditCircuitsViewModel : PanelTreeListMultiViewModelBase
    {
        //--- Members ---
        public EditCircuitsViewModel(EditCircuitsModel _model,List<int> idList) : base(_model.Doc, idList)
        {
            EditCircuitsCommonConstructor( _model, idList.Count==0);
        }
        /// <summary>
        /// Opens focused on one panel. A null id counts as all panels loaded.
        /// </summary>
        public EditCircuitsViewModel(EditCircuitsModel _model, ElementId panel_to_select_id) : base(_model.Doc, panel_to_select_id)
        {
            EditCircuitsCommonConstructor(_model, panel_to_select_id == null);
        }
        /// <summary>
        /// Shared setup for both constructors, run after the base constructor. It creates the
        /// selection list and the callout cache before any binding can read them, and it zeroes the
        /// rebuild counter that LoadCircuits uses for its default-selection rules.
        /// </summary>
        void EditCircuitsCommonConstructor(EditCircuitsModel _model, bool allPanelsLoaded)
        {
            LoadPanelsButton = new RelayCommand((Action<object>)LoadPanels);
            model = _model;
            selectedCircuits = new List<PanelListItem>();
            // Starts empty. GetFeederCalloutCache also recreates it if it is ever null.
            feederCalloutCache = new Dictionary<ElectricalSystem, FeederCalloutCacheClass>();

            SelectDefaultFirstCircuit = true;
            numberofTimesPanelsLoadedOnInit = 0;
            IgnoreClearCircuits = false;
            areAllPanelsLoaded = allPanelsLoaded;

            // Button command that opens the note dialog through PanelScheduleCircuitNote.
            PanelScheduleCircuitNote_Click = new RelayCommand(PanelScheduleCircuitNote);
        }

        protected override bool MarkUnusedPanels => true;

        /// <summary>
        /// Shows one message naming every selected panel, joined with commas; panels P1 and P2 give
        /// "P1, P2". It does nothing until CanShowError is set. Aggregate without a seed throws on
        /// an empty sequence, and LoadCircuits calls this from inside its panel loop, where at
        /// least one panel is selected.
        /// </summary>
        public void InternalCircuitErrorMessage()
        {
            if (!CanShowError) return;
            string panelNames = SelectedPanels.Select(x => x.Name).Aggregate((x, y) => x + ", " + y);
            DMUtil.MessageBox("ElectroBIM has encountered an internal exception error from Revit.\n\nThe list of circuits on " + panelNames + " cannot be read.\n\nPossible solutions:\n    Restart Revit.\n    Delete and recreate this piece of equipment.\n    Restore the project from a backup.\n\nIf you continue running into the error, contact us.");
        }
        /// <summary>
        /// Off by default, which keeps InternalCircuitErrorMessage silent until something sets it.
        /// </summary>
        public bool CanShowError { get; set; } = false;
        /// <summary>
        /// RaisePropertyChanged_all, and through it LoadCircuits, act only after this is set.
        /// </summary>
        public bool isAfterWPFLoaded { get; set; } = false;
        /// <summary>
        /// Set by LoadCircuits when a panel's circuit list could not be read, and cleared after a
        /// full successful pass.
        /// </summary>
        public bool ShowInternalException { get; private set; } = false;
        /// <summary>
        /// Panels whose circuits were already updated on load. LoadCircuitsFromPanel adds a panel
        /// before attempting the update, so each panel instance gets at most one update attempt per
        /// view model, even when the workshare check fails.
        /// </summary>
        private List<FamilyInstance> updatedCircuitsCache = new List<FamilyInstance>();

        public ICommand LoadPanelsButton { get; set; }
        /// <summary>
        /// True once every panel is in the tree. The Load Panels button is enabled only while this
        /// is false.
        /// </summary>
        private bool areAllPanelsLoaded { get; set; }
        public bool LoadPanelIsButtonIsEnabled { get { return !(areAllPanelsLoaded); } }
        /// <summary>
        /// Enables instance editing when at least one selected circuit is a feeder, or has a
        /// connected element that resolves to a FamilyInstance. Empty slots have no circuit and are
        /// skipped. With no selection the result is false.
        /// </summary>
        public bool InstanceEditButtonIsEnabled
        {
            get
            {
                foreach (PanelListItem pli in GetSelectedCircuits())
                {
                    if (pli.es == null) continue;

                    bool isFeeder = Circuit.IsFeeder(pli.es, out FamilyInstance upstreamPanel);
                    if (isFeeder)
                    {
                        return true;
                    }

                    foreach (Element e in Circuit.ElectricalSystem_Elements(pli.es))
                    {
                        if (e == null) continue;

                        FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(e);
                        if (fi == null) continue;

                        return true;
                    }
                }

                return false;
            }
        }
        /// <summary>
        /// Panel edit needs at least one selected panel. The two highlight buttons below simply
        /// mirror the panel and instance rules.
        /// </summary>
        public bool PanelEditButtonIsEnabled { get {
                return SelectedPanels.Count > 0;
            } }
        public bool HighlightPanelButtonIsEnabled { get
            {
                return PanelEditButtonIsEnabled;
            }
        }
        public bool HighlightCircuitButtonIsEnabled { get
            {
                return InstanceEditButtonIsEnabled;
            }
        }

        /// <summary>
        /// Command handler for Load Panels. It remembers the selected panels, and the currently
        /// selected circuits in circuitsToLoadOnInit, then reloads the panel list through the base
        /// LoadPanels() and reselects the panels. IgnoreClearCircuits stays true throughout, so the
        /// grid clear handlers cannot wipe the remembered circuits while rows are rebuilt. Setting
        /// the counter to 1 feeds the default-selection rules in LoadCircuits.
        /// </summary>
        public void LoadPanels(object obj)
        {
            IgnoreClearCircuits = true;
            List<ElementId> preSelectedPanels = new List<ElementId>(SelectedPanels.Select(x => x.fi.Id));
            circuitsToLoadOnInit = new List<ElectricalSystem>();
            numberofTimesPanelsLoadedOnInit = 1;
            foreach (PanelListItem pli in SelectedCircuits)
            {
                // Empty slots carry no circuit and cannot be reselected after the reload.
                if (pli.es == null) continue;
                circuitsToLoadOnInit.Add(pli.es);
            }
            LoadPanels();
            SelectPanels(preSelectedPanels);
            IgnoreClearCircuits = false;
            // Loading is one-way: nothing sets this back to false, so the button stays disabled
            // afterwards.
            areAllPanelsLoaded = true;
            RaisePropertyChanged("LoadPanelIsButtonIsEnabled");
        }




        public EditCircuitsModel model { get; set; }

        /// <summary>
        /// Set by the view. UpdateSelectedCircuitDescriptions and
        /// SetSpareDescriptionReplacementText call it after changing row text, so the grids redraw.
        /// </summary>
        public Action RefreshCircuitGrids { get; set; }
        /// <summary>
        /// All editors are enabled only when every selected panel and circuit is editable in a
        /// workshared model. Null panels and empty slots do not block editing.
        /// </summary>
        public bool AllFieldsIsEnabled
        {
            get
            {
                bool result = SelectedPanels.All(x => x.fi == null || x.fi.IsEditable());
                bool result2 = SelectedCircuits.All(x => x.es == null || x.es.IsEditable());
                return result && result2;
            }
        }
        /// <summary>
        /// For each selected panel or circuit the user cannot edit, attempts a change so that Revit
        /// reports the conflict. Panels go through ForceRevitError. Circuits get Rating + 1 written
        /// inside a transaction named for forcing a Revit error.
        /// </summary>
        public void ShowWorkshareWarning()
        {
            if (SelectedPanels.Any(x => x.fi != null && !x.fi.IsEditable()))
            {
                foreach (PanelListItem pli in SelectedPanels)
                {
                    if (pli.fi != null && !pli.fi.IsEditable())
                    {
                        pli.fi.ForceRevitError();
                    }
                }
            }
            if (SelectedCircuits.Any(x => x.es != null && !x.es.IsEditable()))
            {
                foreach (PanelListItem pli in SelectedCircuits)
                {
                    if (pli.es != null && !pli.es.IsEditable())
                    {
                        using (Transaction t = new Transaction(pli.es.Document, "Forcing Revit Error"))
                        {
                            t.Start();
                            pli.es.Rating = pli.es.Rating + 1;
                            t.Commit();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs when panel selection changes. Before the WPF view has loaded it does nothing, so
        /// bindings are not touched while the window is being built. Afterwards it refreshes the
        /// panel buttons and rebuilds both circuit grids.
        /// </summary>
        public override void RaisePropertyChanged_all()
        {
            if (!isAfterWPFLoaded) return;

            RaisePropertyChanged("PanelEditButtonIsEnabled");
            RaisePropertyChanged("HighlightPanelButtonIsEnabled");

            LoadCircuits();
        }
        /// <summary>
        /// Rebuilds both grid columns from SelectedPanels. IgnoreClearCircuits is held true for the
        /// whole rebuild, so selection events raised by the grids cannot clear rows. It is reset on
        /// both the normal exit and the failure exit.
        /// </summary>
        private void LoadCircuits()
        {
            IgnoreClearCircuits = true;
            // These checks use the counter before it is incremented. Once the counter exceeds 1
            // with an empty, non-null remembered list, or exceeds 2 in any case,
            // SelectDefaultFirstCircuit is set back to true.
            if (circuitsToLoadOnInit != null && circuitsToLoadOnInit.Count < 1 && numberofTimesPanelsLoadedOnInit > 1)
            {
                SelectDefaultFirstCircuit = true;
            }
            if (numberofTimesPanelsLoadedOnInit > 2)
            {
                SelectDefaultFirstCircuit = true;
            }
            numberofTimesPanelsLoadedOnInit++;
            oddCircuitsItemsSource = new List<CircuitRow>();
            evenCircuitsItemsSource = new List<CircuitRow>();

            bool bMultiPanelView = (SelectedPanels.Count > 1);
            // Drops cached upstream-panel data in the voltage drop and fault calculators, so later
            // values reflect the current model.
            VoltageDrop.CalculateUpstreamPanelFactoryClearCache();
            Fault.CalculateUpstreamPanelFactoryClearCache();

            // Keeps the remembered circuits only if every one has base equipment among the
            // selected panels, compared by integer id. Otherwise the whole list is discarded. For
            // example, circuits remembered from panels A and B are all dropped when only A is now
            // selected.
            if (circuitsToLoadOnInit != null && circuitsToLoadOnInit.Count > 0)
            {
                if (!circuitsToLoadOnInit.All(x => x.BaseEquipment != null && SelectedPanels.Any(y => y.fi != null && y.fi.Id.GetIntValue() == x.BaseEquipment.Id.GetIntValue())))
                {
                    circuitsToLoadOnInit = new List<ElectricalSystem>();
                }
            }
            foreach (PanelListItem pli in SelectedPanels)
            {
                // In multi-panel view each panel gets one header row. The same object is added to
                // both columns so the columns stay row-aligned, and its index is its position in
                // the odd column.
                if (bMultiPanelView)
                {
                    CircuitRow cr = new CircuitRow(null);
                    cr.IsHeaderRow = true;
                    cr.IsSpare = false;
                    cr.PanelName = pli.Name;
                    cr.PanelElementId = PanelRowId(pli);
                    cr.index = oddCircuitsItemsSource.Count;
                    oddCircuitsItemsSource.Add(cr);
                    evenCircuitsItemsSource.Add(cr);
                }
                // A null result means the panel's circuits could not be read. The rebuild stops at
                // that panel, leaving later panels unlisted and the two list notifications below
                // unraised.
                if (LoadCircuitsFromPanel(pli) == null)
                {
                    ShowInternalException = true;
                    InternalCircuitErrorMessage();
                    IgnoreClearCircuits = false;
                    return;
                }
            }
            ShowInternalException = false;
            // With nothing remembered, every selection is cleared and the first row is selected.
            // That is index 0 in single-panel view and index 1 in multi-panel view, which skips
            // the first panel's header row. The odd column is preferred; the even column is used
            // only when the odd column is empty.
            if (circuitsToLoadOnInit == null || circuitsToLoadOnInit.Count == 0)
            {
                int hasHeaderRow = 0;
                if (bMultiPanelView) hasHeaderRow = 1;

                foreach (CircuitRow cr in oddCircuitsItemsSource) // clear any preselected circuit, default selection of first circuit should be false.
                {
                    if (cr.IsSelected) cr.IsSelected = false;
                }
                foreach (CircuitRow cr in evenCircuitsItemsSource) // clear any preselected circuit, default selection of first circuit should be false.
                {
                    if (cr.IsSelected) cr.IsSelected = false;
                }
                if (oddCircuitsItemsSource.Count > 0)
                {
                    oddCircuitsItemsSource[(0 + hasHeaderRow)].IsSelected = true;
                }
                else if (evenCircuitsItemsSource.Count>0)
                {
                    evenCircuitsItemsSource[(0 + hasHeaderRow)].IsSelected = true;
                }
            }
            // Notifies only after both lists are complete, so the grids bind to the finished list
            // instances.
            RaisePropertyChanged("OddCircuitsItemsSource");
            RaisePropertyChanged("EvenCircuitsItemsSource");
            IgnoreClearCircuits = false;
        }
        /// <summary>
        /// Adds empty grid rows for one panel to both columns and returns the slot rows in slot
        /// order, so LoadCircuitsFromPanel can attach circuits by slot number. Rows with
        /// CircuitNumber -1 are placeholders that keep the columns aligned, and they are never
        /// returned. Each row's index is its position in its column at the time it was added.
        /// </summary>
        List<CircuitRow> GridCircuitsFill(int _iMaxCircuits, bool _bTaps, int _iPanelId)
        {
            List<CircuitRow> Circuits = new List<CircuitRow>();
            // A panel with no slots gets one message row, shared by both columns.
            if (_iMaxCircuits == 0)
            {
                CircuitRow cr = new CircuitRow(null);
                cr.Description = "Panel does not have circuits.";
                cr.index = oddCircuitsItemsSource.Count;
                cr.PanelElementId = _iPanelId;
                evenCircuitsItemsSource.Add(cr);
                oddCircuitsItemsSource.Add(cr);
            }
            else
            {
                // With taps, every slot is listed in the odd column as 1..n, and the even column
                // receives the same placeholder object once per slot. For example, 3 taps give odd
                // rows 1, 2 and 3 beside three references to one blank row.
                if (_bTaps)
                {
                    CircuitRow crEven = new CircuitRow(null);
                    crEven.CircuitNumber = -1;
                    crEven.PanelElementId = _iPanelId;

                    for (int i = 1; i <= _iMaxCircuits; i++)
                    {
                        CircuitRow cr = new CircuitRow(null);
                        cr.CircuitNumber = i;
                        cr.index = oddCircuitsItemsSource.Count;
                        cr.PanelElementId = _iPanelId;
                        crEven.index = evenCircuitsItemsSource.Count;
                        oddCircuitsItemsSource.Add(cr);
                        evenCircuitsItemsSource.Add(crEven);
                        Circuits.Add(cr);
                    }
                }
                else
                {
                    int iMax;

                    // The number of row pairs is n / 2 rounded up: 5 slots give 3 pairs, and 6
                    // slots also give 3 pairs.
                    if ((_iMaxCircuits % 2) == 1)
                    {
                        iMax = (_iMaxCircuits + 1) / 2;
                    }
                    else
                    {
                        iMax = _iMaxCircuits / 2;
                    }

                    int iNum = 0;

                    // Pair k holds slot 2k-1 on the odd side and slot 2k on the even side. With 5
                    // slots the odd column is 1, 3, 5, the even column is 2, 4 plus one
                    // placeholder, and the returned list is 1, 2, 3, 4, 5.
                    for (int i = 0; i < iMax; i++)
                    {
                        iNum++;
                        CircuitRow cr = new CircuitRow(null);
                        cr.CircuitNumber = (iNum * 2) - 1;
                        cr.index = oddCircuitsItemsSource.Count;
                        cr.PanelElementId = _iPanelId;
                        oddCircuitsItemsSource.Add(cr);
                        Circuits.Add(cr);

                        CircuitRow crEven = new CircuitRow(null);
                        crEven.PanelElementId = _iPanelId;
                        // When the slot count is odd, the last even cell is a placeholder.
                        if ((iNum * 2) <= _iMaxCircuits)
                        {
                            crEven.CircuitNumber = (iNum * 2);
                            crEven.index = evenCircuitsItemsSource.Count;
                            evenCircuitsItemsSource.Add(crEven);
                            Circuits.Add(crEven);
                        }
                        else
                        {
                            crEven.CircuitNumber = -1;
                            crEven.index = evenCircuitsItemsSource.Count;
                            evenCircuitsItemsSource.Add(crEven);
                        }
                    }
                }
            }
            return Circuits;
        }
        /// <summary>
        /// Integer id of the panel, used to tag every row with its panel. It is -1 when there is no
        /// panel instance.
        /// </summary>
        static int PanelRowId(PanelListItem pli)
        {
            return pli == null || pli.fi == null ? -1 : pli.fi.Id.GetIntValue();
        }

        /// <summary>
        /// When true, loading the grids skips the panel update and the feeder voltage-drop writes,
        /// so circuits are only read.
        /// </summary>
        internal bool Mcp_LoadWithoutUpdate { get; set; }

        /// <summary>
        /// Decides whether a panel update can touch everything it needs: the panel, each assigned
        /// circuit, and each connected element that resolves to a FamilyInstance. All their ids are
        /// first passed to DMUtil.CheckoutElements. It then returns false as soon as any collected
        /// element is still not editable. A missing or read-only panel fails at once.
        /// </summary>
        private bool CheckPanelCircuitsDevicesForWorkshareOk(PanelListItem pli)
        {
            if (pli.fi == null) return false;
            if (!pli.fi.IsEditable()) return false;

            List<Element> elementsInUncheckedOutList = new List<Element>();
            List<ElementId> elementsInUncheckedOutList_Ids = new List<ElementId>();
            MEPModel mEPModel = pli.fi.MEPModel;
            List<ElectricalSystem> eses = new List<ElectricalSystem>();
            eses = mEPModel.GetAssignedElectricalSystems().ToList();

            foreach (ElectricalSystem es in eses)
            {
                elementsInUncheckedOutList.Add(es);
                elementsInUncheckedOutList_Ids.Add(es.Id);

                if (es == null)
                {
                    continue;
                }
                foreach (Element e in Circuit.ElectricalSystem_Elements(es))
                {
                    if (e == null)
                    {
                        continue;
                    }

                    FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(e);
                    if (fi == null)
                    {
                        continue;
                    }

                    elementsInUncheckedOutList.Add(e);
                    elementsInUncheckedOutList_Ids.Add(e.Id);
                }
            }

            DMUtil.CheckoutElements(doc, elementsInUncheckedOutList_Ids);
            foreach (Element e in elementsInUncheckedOutList)
            {
                if (!e.IsEditable()) return false;
            }

            return true;
        }

        /// <summary>
        /// Fills the rows that GridCircuitsFill created for one panel with that panel's circuits.
        /// It returns null only when the panel, its MEP model or its circuit list cannot be read.
        /// Otherwise it returns an empty list, so callers use the result only as a success signal.
        /// A Revit InternalException while reading circuits also switches the grid to its error
        /// label through CircuitInternalExceptionIsVisible.
        /// </summary>
        private List<CircuitRow> LoadCircuitsFromPanel(PanelListItem pli)
        {
            List<CircuitRow> circuitList = new List<CircuitRow>();
            if (pli.fi == null) return null;
            MEPModel mEPModel = pli.fi.MEPModel;
            if (mEPModel == null) return null;

            List<ElectricalSystem> eses = new List<ElectricalSystem>();
            try
            {
                eses = mEPModel.GetAssignedElectricalSystems().ToList<ElectricalSystem>();
            }
            catch (InternalException)
            {
                CircuitInternalExceptionIsVisible = true;
                return null;
            }
            catch (Exception)
            {
                return null;
            }
            CircuitInternalExceptionIsVisible = false;

            // A panel with no assigned circuits still gets its empty slot rows in the else branch
            // at the end.
            if (pli.fi != null && mEPModel != null && mEPModel.GetAssignedElectricalSystems().Count > 0)
            {
                // When we access the model we load the circuits we check to make sure they are updated.
                if (!Mcp_LoadWithoutUpdate && !updatedCircuitsCache.Contains(pli.fi) && pli.fi.IsEditable())
                {
                    // The panel is recorded before the workshare check, so a failed check is not
                    // retried on the next rebuild.
                    updatedCircuitsCache.Add(pli.fi);
                    // The update runs only when the panel, its circuits and their devices can all
                    // be edited. It reruns circuit sizing and the panel's fault calculation in one
                    // transaction, committed only when its start reported success.
                    if (CheckPanelCircuitsDevicesForWorkshareOk(pli))
                    {
                        using (Transaction t = new Transaction(doc, "Updated panel"))
                        {
                            bool itStarted = t.StartIfModifiable(doc);
                            DistributionEquipment.UpdateCircuits(pli.fi, null, model.conductor_options);
                            bool dummy = false;
                            Fault.Calculate(pli.fi, true, ref dummy);
                            t.CommitIfStarted(doc, itStarted);
                        }
                    }
                }
                int iNumOfCircuits = DistributionEquipment.NumberOfCircuits(pli.fi);
                bool bHasTaps = DistributionEquipment.HasTaps(pli.fi);
                double dLineToNeutral = DistributionEquipment.GetVoltageLineToNeutral(pli.fi);
                double dLineToLine = DistributionEquipment.GetVoltageLineToLine(pli.fi);
                // Circuits lists the numbered slot rows in slot order. Each circuit below is
                // matched to its row by StartSlot.
                List<CircuitRow> Circuits = GridCircuitsFill(iNumOfCircuits, bHasTaps, PanelRowId(pli));

                // Create circuit number and wire string
                if (bHasTaps)
                {
                    // Tapped equipment and ordinary panels sort their circuits with different
                    // comparers.
                    eses.Sort(Circuit.CompareSwitchboard);
                }
                else
                {
                    eses.Sort(Circuit.ComparePanel);
                }
                int index = 0;
                DMElementInfo panelInfo = ElementInfo.GetDocumentInfo(pli.fi);
                // Panel setting. When it equals Options.iCircuitDescription_DM, regular circuits
                // show the generated description instead of Revit's load name.
                bool mcp_show_circuit_description = (panelInfo.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_DM);

                if (eses.Count > 0)
                {
                    foreach (ElectricalSystem es in eses)
                    {
                        DMElementInfo info = ElementInfo.GetCircuitInfo(es);

                        bool bEven = IsCircuitEven(es.StartSlot,bHasTaps);


                        CircuitRow cr = new CircuitRow(es);
                        cr.PanelElementId = PanelRowId(pli);

                        // Reuses the slot row for the circuit's start slot. At this step real
                        // circuits clear the row's IsSpare flag, while spaces and spares leave it
                        // as it was.
                        if (Circuits.Any(x => x.CircuitNumber == es.StartSlot))
                        {
                            cr = Circuits.First(x => x.CircuitNumber == es.StartSlot);
                            cr.electricalSystem = es;
                            if (es != null && es.CircuitType != CircuitType.Space && es.CircuitType != CircuitType.Spare)
                            {
                                cr.IsSpare = false;
                            }

                            // Circuits remembered by LoadPanels are reselected by id after the
                            // rebuild.
                            if (circuitsToLoadOnInit != null && circuitsToLoadOnInit.Exists(x => x.Id == es.Id))
                            {
                                cr.IsSelected = true;
                            }

                            // Multi-pole breakers also occupy the next slots on the same side, two
                            // apart. A 3-pole circuit at slot 1 fills rows 1, 3 and 5, and a
                            // 2-pole circuit at slot 2 fills rows 2 and 4. Those rows point at the
                            // same circuit and are marked not spare. Tapped equipment lists one
                            // row per circuit, so this step is skipped there.
                            if (!bHasTaps)
                            {
                                if(es.PolesNumber==3)
                                {
                                    CircuitRow cr_2no3pole = new CircuitRow(es);
                                    if (Circuits.Any(x => x.CircuitNumber == es.StartSlot+2))
                                    {
                                        cr_2no3pole = Circuits.First(x => x.CircuitNumber == es.StartSlot + 2);
                                        cr_2no3pole.electricalSystem = es;
                                        cr_2no3pole.IsSpare = false;
                                    }
                                    CircuitRow cr_4no3pole = new CircuitRow(es);
                                    if (Circuits.Any(x => x.CircuitNumber == es.StartSlot + 4))
                                    {
                                        cr_4no3pole = Circuits.First(x => x.CircuitNumber == es.StartSlot + 4);
                                        cr_4no3pole.electricalSystem = es;
                                        cr_4no3pole.IsSpare = false;
                                    }
                                }
                                else if (es.PolesNumber == 2)
                                {
                                    CircuitRow cr_2nd2pole = new CircuitRow(es);
                                    if (Circuits.Any(x => x.CircuitNumber == es.StartSlot + 2))
                                    {
                                        cr_2nd2pole = Circuits.First(x => x.CircuitNumber == es.StartSlot + 2);
                                        cr_2nd2pole.electricalSystem = es;
                                        cr_2nd2pole.IsSpare = false;
                                    }
                                }
                            }

                            // Whatever the circuit type, the start-slot row ends with IsSpare
                            // false here, including Revit spaces and spares.
                            if (Circuits.Any(x => (x.CircuitNumber == es.StartSlot && x.IsSpare)))
                            {
                                foreach (CircuitRow cr_to_unspare in Circuits.Where(x => (x.CircuitNumber == es.StartSlot && x.IsSpare)))
                                {
                                    cr_to_unspare.IsSpare = false;
                                }
                            }
                        }
                        FamilyInstance familyInstance;
                        // familyInstance receives the equipment that IsFeeder associates with this
                        // circuit. It is used only when the circuit is a feeder.
                        bool isFeeder = Circuit.IsFeeder(es, out familyInstance);

                        // The OCP column shows rating/poles, for example 20/1 or 100/3.
                        cr.OCP = es.Rating + "/" + es.PolesNumber;

                        double amps = 0.0;
                        // The kVA figure uses line-to-line voltage for 2- and 3-pole circuits and
                        // line-to-neutral voltage for single-pole circuits. Only the 3-pole call
                        // passes true as the last argument. The variable named amps holds that kVA
                        // result.
                        if (es.PolesNumber == 3)
                        {
                            amps = DMUtil.ampsToKVA(es.ApparentCurrent, dLineToLine, dLineToNeutral, true);
                        }
                        else if (es.PolesNumber == 2)
                        {
                            amps = DMUtil.ampsToKVA(es.ApparentCurrent, dLineToLine, dLineToNeutral, false);
                        }
                        else
                        {
                            amps = DMUtil.ampsToKVA(es.ApparentCurrent, dLineToNeutral, dLineToNeutral, false);
                        }

                        // Current is shown with two decimals, so 12.5 becomes "12.50 A".
                        cr.LoadAmps = es.ApparentCurrent.ToString("N2") + " A";
                        cr.LoadkVA = DMUtil.kvaToString(amps);
                        string circd = "";
                        string voltd = "0.00%";
                        // Feeders show the fed equipment's default description and a feeder
                        // voltage drop read from that equipment. Other circuits show their own
                        // generated description and circuit voltage drop. voltd starts at 0.00%
                        // for feeders whose drop is not matched below.
                        if (isFeeder)
                        {
                            circd = DistributionEquipment.GetDefaultUpstreamDescription(familyInstance);

                            // Unless loading without update, the voltage drop on that equipment is
                            // recomputed before it is read. The inner transaction sits in a group
                            // that is assimilated when it was started.
                            if (Mcp_LoadWithoutUpdate == false && familyInstance.IsEditable())
                            {
                                using (TransactionGroup tg = new TransactionGroup(familyInstance.Document, "Updated voltage drop"))
                                {
                                    bool itStarted = tg.StartIfModifiable(familyInstance.Document);
                                    using (Transaction t = new Transaction(familyInstance.Document, "Updated voltage drop"))
                                    {
                                        bool itStarted_2 = t.StartIfModifiable(familyInstance.Document);
                                        bool udontCare = true;
                                        VoltageDrop.Calculate(familyInstance, ref udontCare);
                                        t.CommitIfStarted(familyInstance.Document, itStarted_2);
                                    }
                                    tg.AssimilateIfStarted();
                                }
                            }

                            List<ElectricalSystem> lFeeders = DistributionEquipment.FindFeeders(familyInstance);

                            // Only equipment fed by exactly one feeder, coming from this panel,
                            // shows its Feeder1 drop.
                            if (lFeeders.Count < 2 && lFeeders.Count > 0)
                            {
                                if (lFeeders[0].BaseEquipment.Id == pli.fi.Id)
                                {
                                    // P2 shows a fraction as a percent, so 0.0312 appears as
                                    // 3.12%.
                                    voltd = DMUtil.GetParamDouble(familyInstance, DMP.DMEN_VoltageDrop_Feeder1).ToString("P2");
                                }
                                else if (lFeeders.Count > 1 && lFeeders[1].BaseEquipment.Id == pli.fi.Id)
                                {
                                    voltd = DMUtil.GetParamDouble(familyInstance, DMP.DMEN_VoltageDrop_Feeder2).ToString("P2");
                                }
                            }
                        }
                        else
                        {
                            circd = Circuit.GetDescription(es, info, model.bRoomNameInCircuit, false);
                            voltd = DMUtil.GetParamDouble(es, DMP.DMEN_Circuit_VoltageDrop).ToString("P2");

                        }

                        // Only regular circuits use the generated text, and only when the panel
                        // asks for it. Spaces, spares and other circuit types show their load
                        // name.
                        if (mcp_show_circuit_description && es.CircuitType == CircuitType.Circuit)
                        {
                            cr.Description = circd;
                        }
                        else
                        {
                            cr.Description = es.LoadName;
                        }

                        // Hooks the row so that text typed into the grid goes back through
                        // SetDescriptionFromGrid.
                        AttachGridDescriptionHandler(cr);

                        cr.VoltageDrop = voltd;
                        index++;
                    }
                }

            }
            else
            {
                GridCircuitsFill(DistributionEquipment.NumberOfCircuits(pli.fi), DistributionEquipment.HasTaps(pli.fi), PanelRowId(pli));
            }
            // The list is always empty; rows were added directly to the shared column lists.
            return circuitList;
        }

        /// <summary>
        /// Reports the parity of a slot's row when slots are paired two per row: odd numbers are
        /// rounded up, halved and tested for evenness. Slot 1 gives 1 (false), slot 3 gives 2
        /// (true), slot 5 gives 3 (false) and slot 7 gives 4 (true). Slots 2 and 4 give the same
        /// answers as 1 and 3. Tapped equipment always gives false.
        /// </summary>
        private bool IsCircuitEven(int _iCircuitNum, bool _bTaps)
        {
            if (!_bTaps)
            {
                if (_iCircuitNum % 2 != 0)
                {
                    _iCircuitNum++;// for some reason the loop is actually even then odds. 
                }
                _iCircuitNum /= 2;
            }
            if ((!_bTaps) && ((_iCircuitNum % 2) == 0))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Backing lists for the two grid columns. LoadCircuits replaces them on each rebuild, and
        /// the public getters create empty lists if they are read before the first rebuild.
        /// </summary>
        List<CircuitRow> oddCircuitsItemsSource { get; set; }
        public List<CircuitRow> OddCircuitsItemsSource
        {
            get
            {
                if (oddCircuitsItemsSource == null)
                {
                    oddCircuitsItemsSource = new List<CircuitRow>();
                }
                return oddCircuitsItemsSource;
            }
        }
        List<CircuitRow> evenCircuitsItemsSource { get; set; }
        public List<CircuitRow> EvenCircuitsItemsSource
        {
            get
            {
                if (evenCircuitsItemsSource == null)
                {
                    evenCircuitsItemsSource = new List<CircuitRow>();
                }
                return evenCircuitsItemsSource;
            }
        }
        /// <summary>
        /// Circuits behind the current selection. Selected empty-slot rows contribute null entries.
        /// </summary>
        public List<ElectricalSystem> SelectedElectricalSystems
        {
            get
            {
                if (selectedCircuits == null)
                {
                    selectedCircuits = new List<PanelListItem>();
                }
                return selectedCircuits.Select(x => x.es).ToList();

            }
        }
        /// <summary>
        /// Public access to the cached selection, also used by InstanceEditButtonIsEnabled.
        /// </summary>
        public List<PanelListItem> GetSelectedCircuits()
        {
            return SelectedCircuits;
        }
        private List<PanelListItem> selectedCircuits { get; set; }
        /// <summary>
        /// Lazily builds and caches the selection. Even-column rows are scanned before odd ones, so
        /// selecting slots 1 and 2 makes slot 2 the first item, which is the one
        /// FirstSelectedPanelListItem returns. Header rows, placeholders and unselected rows are
        /// skipped, and each kept row becomes a PanelListItem whose ExtraDataObject is the row. A
        /// 3-pole circuit with all three rows selected therefore appears three times. The cache is
        /// rebuilt only after selectedCircuits is set to null.
        /// </summary>
        private List<PanelListItem> SelectedCircuits
        {
            get
            {
                if (selectedCircuits != null) return selectedCircuits;

                selectedCircuits = new List<PanelListItem>();
                List<CircuitRow> SelectedCircuitRows = new List<CircuitRow>();
                SelectedCircuitRows.AddRange(evenCircuitsItemsSource);
                SelectedCircuitRows.AddRange(oddCircuitsItemsSource);

                foreach (CircuitRow cr in SelectedCircuitRows)
                {
                    if (cr.IsHeaderRow)
                    {
                        continue;
                    }
                    if (cr.CircuitNumber < 0)
                    {
                        continue;
                    }
                    if (!cr.IsSelected)
                    {
                        continue;
                    }
                    PanelListItem pli = new PanelListItem(cr.electricalSystem, 0);
                    pli.ExtraDataObject = cr;
                    selectedCircuits.Add(pli);
                }
                return selectedCircuits;
            }
        }
        /// <summary>
        /// Circuits to reselect after the next rebuild, set by LoadPanels or from outside. While it
        /// still matches the selection, it also suspends the clear handlers.
        /// </summary>
        public List<ElectricalSystem> circuitsToLoadOnInit { get; set; }
        private int numberofTimesPanelsLoadedOnInit { get; set; }
        public bool SelectDefaultFirstCircuit { get; set; }

        /// <summary>
        /// Marks as selected every row whose circuit is in the given list, skipping spare-flagged
        /// and header rows. It never clears other selections, and it matches every row of a
        /// multi-pole circuit.
        /// </summary>
        public void SetSelectedCircuits(List<ElectricalSystem> _selectedCircuits)
        {
            foreach (CircuitRow cr in oddCircuitsItemsSource)
            {
                if (cr.IsSpare)
                {
                    continue;
                }
                if (cr.IsHeaderRow)
                {
                    continue;
                }
                if (cr.electricalSystem != null)
                {
                    if (_selectedCircuits.Contains(cr.electricalSystem))
                    {
                        cr.IsSelected = true;
                    }
                }
            }
            foreach (CircuitRow cr in evenCircuitsItemsSource)
            {
                if (cr.IsSpare)
                {
                    continue;
                }
                if (cr.IsHeaderRow)
                {
                    continue;
                }

                if (cr.electricalSystem != null)
                {
                    if (_selectedCircuits.Contains(cr.electricalSystem))
                    {
                        cr.IsSelected = true;
                    }
                }
            }
        }
        /// <summary>
        /// Inline grid editing of a description is allowed only for the start-slot row of an
        /// editable, non-feeder circuit, when exactly one circuit is selected and that row is the
        /// one backing the selection. Extra pole rows fail the StartSlot test; for example, row 3
        /// of a 3-pole circuit starting at slot 1 is rejected.
        /// </summary>
        public bool CanEditDescriptionInGrid(CircuitRow row)
        {
            if (row == null) return false;
            if (row.IsHeaderRow) return false;
            if (row.CircuitNumber < 0) return false;
            if (row.electricalSystem == null) return false;
            if (row.electricalSystem.StartSlot != row.CircuitNumber) return false;
            if (!row.electricalSystem.IsEditable()) return false;
            if (Circuit.IsFeeder(row.electricalSystem)) return false;
            if (SelectedCircuits.Count != 1) return false;
            if (FirstSelectedPanelListItem?.ExtraDataObject != row) return false;
            return true;
        }
        /// <summary>
        /// The description is read-only unless exactly one non-spare circuit is selected and
        /// CanEditDescriptionInGrid accepts its row.
        /// </summary>
        public bool IsSelectedCircuitDescriptionReadOnly
        {
            get
            {
                if (SelectedCircuits.Count != 1) return true;
                if (IsSpare(FirstSelectedPanelListItem)) return true;
                return !CanEditDescriptionInGrid(FirstSelectedPanelListItem?.ExtraDataObject as CircuitRow);
            }
        }

        //-------------------------------------------------------
        //---------- START Info from WinForms ------------------
        //-------------------------------------------------------

        public bool IgnoreClearCircuits { get; private set; }
        /// <summary>
        /// Measures elapsed wall-clock time from construction. IsTimeUp turns true once more than 3
        /// seconds have passed.
        /// </summary>
        public class HumanPauseCheckClass
        {
            public HumanPauseCheckClass()
            {
                startTime = DateTime.Now;
            }
            private DateTime startTime { get; set; }
            public bool IsTimeUp()
            {
                if (DateTime.Now.Subtract(startTime).TotalSeconds > 3.0d)
                {
                    return true;
                }
                return false;
            }
        }
        public HumanPauseCheckClass pauseCheck { get; private set; }

        /// <summary>
        /// Drops the odd grid's selection. It is skipped while the grids are rebuilding, and also
        /// while a remembered selection is still being applied. If every selected row in both
        /// columns is empty, spare or one of circuitsToLoadOnInit, clearing would undo that
        /// reselection, so it returns without clearing.
        /// </summary>
        public void ClearOddCircuits()
        {
            if (IgnoreClearCircuits)
            {
                return;
            }
            if (circuitsToLoadOnInit != null && circuitsToLoadOnInit.Count > 0)
            {
                if (oddCircuitsItemsSource.All(checkInitLoadOnInit))
                {
                    // if all circuits are not found or are spare and all circuits selected to load on init are either found, are a space, a spare, or elecSys==null return
                    if (evenCircuitsItemsSource.All(checkInitLoadOnInit))
                    {
                        return;
                    }
                }
            }
            foreach (CircuitRow cr in oddCircuitsItemsSource) // clear any preselected circuit, default selection of first circuit should be false.
            {
                if (cr.IsSelected)
                {
                    cr.IsSelected = false;
                }
            }
        }
        /// <summary>
        /// Mirror of ClearOddCircuits for the even column, with the same two conditions that skip
        /// clearing.
        /// </summary>
        public void ClearEvenCircuits()
        {
            if (IgnoreClearCircuits)
            {
                return;
            }
            if (circuitsToLoadOnInit != null && circuitsToLoadOnInit.Count > 0)
            {
                if (evenCircuitsItemsSource.All(checkInitLoadOnInit))
                {
                    // if all circuits are not found or are spare and all circuits selected to load on init are either found, are a space, a spare, or elecSys==null return
                    if (oddCircuitsItemsSource.All(checkInitLoadOnInit))
                    {
                        return;
                    }
                }
            }
            foreach (CircuitRow cr in evenCircuitsItemsSource) // clear any preselected circuit, default selection of first circuit should be false.
            {
                if (cr.IsSelected)
                {
                    cr.IsSelected = false;
                }
            }
        }
        /// <summary>
        /// True when a row does not conflict with the remembered selection. That covers null rows,
        /// unselected rows, rows with no circuit or an invalid id, spare-flagged rows, and circuits
        /// whose id is in circuitsToLoadOnInit. Null or invalid entries in that list are ignored.
        /// </summary>
        private bool checkInitLoadOnInit(CircuitRow cr)
        {
            if (cr == null) return true;
            if (!cr.IsSelected) return true;
            if (cr.electricalSystem == null) return true;
            if (cr.electricalSystem.Id == ElementId.InvalidElementId) return true;
            if (cr.IsSpare) return true;
            foreach (ElectricalSystem es in circuitsToLoadOnInit)
            {
                if (es == null) continue;
                if (es.Id == ElementId.InvalidElementId) continue;
                if (es.Id == cr.electricalSystem.Id)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Initial value of each field per circuit, keyed first by circuit id and then by the save
        /// delegate that writes the field. Delegates compare equal when they wrap the same method
        /// on the same target, so a fresh method-group conversion such as OcpTripSave finds the
        /// entry stored earlier. SaveField reads these values back when a field is set to Varies.
        /// </summary>
        private IDictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>> InitCircuitState_dict { get; set; }
        /// <summary>
        /// Snapshots every editable field of each selected non-spare circuit. GetInfoCircuit is
        /// called with dictCircuitKeyList for each item before the getters below read its
        /// InfoCircuitClassObject.
        /// </summary>
        private void InitCircuitState_Load()
        {
            foreach (PanelListItem pli in SelectedCircuits)
            {
                if (IsSpare(pli))
                {
                    continue;// don't store what it was for spares
                }

                pli.GetInfoCircuit(dictCircuitKeyList);

                DescriptionPrefixInitValue(pli);
                DescriptionSuffixInitValue(pli);
                DescriptionReplacementInitValue(pli);

                RoomNameInCircuitInitValue(pli);

                OcpTripInitValue(pli);
                OcpFrameInitValue(pli);

                ConductorInitValue(pli);
                NeutralInitValue(pli);
                GroundInitValue(pli);
                ConduitInitValue(pli);
                AmbientTempInitValue(pli);
                AmbientTempTextInitValue(pli);

                CustomCalloutInitValue(pli);
                CustomFeederIdInitValue(pli);
                CustomX1000InitValue(pli);
                CustomR1000InitValue(pli);

                CircuitLengthInitValue(pli);
                CircuitLengthTextInitValue(pli);

                BuildingAngleInitValue(pli);

                CircuitMakeupInitValue(pli);
                CircuitMakeupTextInitValue(pli);
                CircuitMakeupEachDeviceInitValue(pli);

                PanelScheduleCircuitNoteInitValue(pli);
            }
        }
        private void InitCircuitState_Clear()
        {
            InitCircuitState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
        }
        /// <summary>
        /// A later add for the same circuit and field overwrites the earlier value.
        /// </summary>
        private void InitCircuitState_Add(ElectricalSystem es, Action<PanelListItem, string> savefunc, string value)
        {
            if (!InitCircuitState_dict.ContainsKey(es.Id))
            {
                InitCircuitState_dict[es.Id] = new Dictionary<Action<PanelListItem, string>, string>();
            }
            InitCircuitState_dict[es.Id][savefunc] = value;
        }
        /// <summary>
        /// Returns "" when nothing was stored, as for spares, which InitCircuitState_Load skips.
        /// </summary>
        private string InitCircuitState_Value(ElectricalSystem es, Action<PanelListItem, string> savefunc)
        {
            if (InitCircuitState_dict.ContainsKey(es.Id))
            {
                if (InitCircuitState_dict[es.Id].ContainsKey(savefunc))
                {
                    return InitCircuitState_dict[es.Id][savefunc];
                }
            }
            return "";
        }
        /// <summary>
        /// Builds a new map on every read, pairing each stored circuit field name with the type it
        /// is read as. InitCircuitState_Load and UpdateVoltageDrop pass it to GetInfoCircuit.
        /// </summary>
        private Dictionary<string, Type> dictCircuitKeyList
        {
            get
            {
                Dictionary<string, Type> dictCircuitKeyList = new Dictionary<string, Type>();

                dictCircuitKeyList[CircuitFields.sCircuitDescriptionPrefix] = typeof(string);
                dictCircuitKeyList[CircuitFields.sCircuitDescriptionSuffix] = typeof(string);
                dictCircuitKeyList[CircuitFields.sCircuitDescriptionReplacement] = typeof(string);
                dictCircuitKeyList[CircuitFields.iRoomNameInCircuit] = typeof(int);

                dictCircuitKeyList[CircuitFields.iSizeBreaker] = typeof(int);
                dictCircuitKeyList[CircuitFields.sxWireAmpacityBreaker] = typeof(string);

                dictCircuitKeyList[CircuitFields.iSizeConductor] = typeof(int);
                dictCircuitKeyList[CircuitFields.iSizeConductorOption] = typeof(int);
                dictCircuitKeyList[CircuitFields.iConductorUpsized] = typeof(int);
                dictCircuitKeyList[CircuitFields.sxWireAmpacityConductor] = typeof(string);

                dictCircuitKeyList[CircuitFields.iSizeBreakerFrame] = typeof(int);
                dictCircuitKeyList[CircuitFields.sxWireAmpacityBreakerFrame] = typeof(string);

                dictCircuitKeyList[CircuitFields.iDeviceCount] = typeof(int);

                dictCircuitKeyList[CircuitFields.iSizeNeutral] = typeof(int);
                dictCircuitKeyList[CircuitFields.sxWireSizeNeutral] = typeof(string);

                dictCircuitKeyList[CircuitFields.iSizeGround] = typeof(int);
                dictCircuitKeyList[CircuitFields.sxWireSizeGround] = typeof(string);

                dictCircuitKeyList[CircuitFields.iSizeConduit] = typeof(int);
                dictCircuitKeyList[CircuitFields.sxConduitSize] = typeof(string);

                dictCircuitKeyList[CircuitFields.iAmbientTemp] = typeof(int);
                dictCircuitKeyList[CircuitFields.dAmbientTemp] = typeof(double);

                dictCircuitKeyList[CircuitFields.sCustomFeeder] = typeof(string);
                dictCircuitKeyList[CircuitFields.sCustomFeederId] = typeof(string);
                dictCircuitKeyList[CircuitFields.dCustomX1000] = typeof(double);
                dictCircuitKeyList[CircuitFields.dCustomR1000] = typeof(double);

                dictCircuitKeyList[CircuitFields.iCircuitDistanceMethod] = typeof(int);
                dictCircuitKeyList[CircuitFields.dCircuitLength] = typeof(double);
                dictCircuitKeyList[CircuitFields.dBuildingAngle] = typeof(double);

                dictCircuitKeyList[CircuitFields.iCircuitMakeup] = typeof(int);
                dictCircuitKeyList[CircuitFields.dCircuitMakeup] = typeof(double);
                dictCircuitKeyList[CircuitFields.iCircuitMakeupEachDevice] = typeof(int);

                return dictCircuitKeyList;
            }
        }
        /// <summary>
        /// Guard raised while an ItemSource or text getter pushes a computed value into a setter.
        /// SaveField returns at once while it is true, so displaying a value never writes it back.
        /// </summary>
        private bool IgnoreSave_UpdatingField { get; set; } // false

        /// <summary>
        /// Lets outside callers reset the guard.
        /// </summary>
        internal void Mcp_ClearUpdatingFieldFlag()
        {
            IgnoreSave_UpdatingField = false;
        }

        /// <summary>
        /// Both return null when nothing or a spare is selected, or when reading throws.
        /// </summary>
        internal double? Mcp_CircuitLengthFeet() => Mcp_Feet(CircuitLengthFeet);
        internal double? Mcp_CircuitMakeupFeet() => Mcp_Feet(CircuitMakeupFeet);

        /// <summary>
        /// Length of the first selected circuit. It is computed as in GetCircuitLength, except for
        /// the Fixed method, where the stored length is extended by the whole-circuit make-up plus
        /// the per-device make-up times the device count, as GetActualLength does. Any exception
        /// gives null.
        /// </summary>
        internal double? Mcp_ActualLengthFeet()
        {
            PanelListItem pli = FirstSelectedPanelListItem;
            if (pli == null || IsSpare(pli)) return null;
            if (pli.InfoCircuitClassObject.GetInt(CircuitFields.iCircuitDistanceMethod) != CircuitDistanceMethod.Fixed) return Mcp_CircuitLengthFeet();
            try
            {
                double result = pli.InfoCircuitClassObject.GetDouble(CircuitFields.dCircuitLength);
                result += Circuit.GetCircuitMakeupLengthWholeCircuit(pli.es, pli.es.BaseEquipment);
                result += Circuit.ElectricalSystem_Elements(pli.es).Size * Circuit.GetCircuitMakeupLengthEachDevice(pli.es, pli.es.BaseEquipment);
                return result;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns only the numeric length; the method label is discarded. CircuitMakeupFeet below
        /// does the same for the make-up length.
        /// </summary>
        private double CircuitLengthFeet(PanelListItem pli)
        {
            double dCircuitLength;
            string label = GetCircuitLength(pli, out _, out dCircuitLength);
            return dCircuitLength;
        }
        private double CircuitMakeupFeet(PanelListItem pli)
        {
            double dMakeupFeet;
            string sCircuitMakeup;
            string method = GetCircuitMakeup(pli, out sCircuitMakeup, out dMakeupFeet);
            return dMakeupFeet;
        }
        /// <summary>
        /// Applies a reader to the first selected circuit, turning an empty selection, a spare or
        /// an exception into null.
        /// </summary>
        private double? Mcp_Feet(Func<PanelListItem, double> read)
        {
            PanelListItem pli = FirstSelectedPanelListItem;
            if (pli == null || IsSpare(pli)) return null;
            try { return read(pli); }
            catch { return null; }
        }
        /// <summary>
        /// Note of the first selected circuit, or Varies when any selected circuit differs. Null
        /// notes count as "". It is "" when nothing or a spare is selected.
        /// </summary>
        internal string Mcp_PanelScheduleCircuitNote()
        {
            if (FirstSelectedPanelListItem == null || IsSpare(FirstSelectedPanelListItem)) return "";
            string note = DMUtil.GetParamString(FirstSelectedPanelListItem.es, BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM) ?? "";
            if (!SelectedCircuits.All(x => (DMUtil.GetParamString(x.es, BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM) ?? "") == note))
                return EditMultiUtil.Varies;
            return note;
        }
        // Mirrors ConductorSelectedItem's setter recompute tail: drop the cached feeder callout,
        // then refresh the calc-derived outputs (FeederText / voltage drop / faults).
        internal void Mcp_RecomputeSelectedCircuits()
        {
            if (SelectedCircuits == null) selectedCircuits = null;
            ClearFeederCalloutCache(SelectedCircuits);
            RecalculateCircuits();
            UpdateVoltageDrop();
            UpdateFaults();
        }
        // The neutral label of the first selected circuit ("" when none is selected or it is a spare).
        internal string Mcp_EffectiveNeutralLabel()
        {
            if (SelectedCircuits == null) selectedCircuits = null;
            PanelListItem pli = FirstSelectedPanelListItem;
            return pli == null ? "" : GetNeutralFromInfo(pli);
        }
        // Returns the warning text when Revit counts no neutral on the circuit but a neutral
        // setting other than "None" is stored; null otherwise.
        internal string Mcp_NeutralIgnoredWarning()
        {
            if (SelectedCircuits == null) selectedCircuits = null;
            PanelListItem pli = FirstSelectedPanelListItem;
            if (pli == null || IsSpare(pli)) return null;
            if (NeutralExistOnCircuit(pli)) return null; // Revit counts a neutral — nothing to warn about
            if (pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeNeutral) == CircuitProperties.None)
                return null; // user chose "None"
            return "Revit reports no neutral conductor on this circuit, so the neutral setting " +
                   "is stored but has no effect and the circuit still carries no neutral. " +
                   "Revit's neutral count follows the circuit's Wire Type (RBS_ELEC_CIRCUIT_WIRE_TYPE_PARAM): " +
                   "switch it to a wire type that requires a neutral and the stored setting applies.";
        }

        /// <summary>
        /// Writes one field to every selected circuit inside a transaction group holding one
        /// transaction, both named after the current description. Spares are skipped unless
        /// includeSpares is set, and circuits the user cannot edit are skipped silently. Varies is
        /// never written as text: each circuit instead gets back its own value from
        /// InitCircuitState_dict, so choosing Varies after a change restores the per-circuit
        /// originals. Each written circuit is time-stamped as modified.
        /// </summary>
        private void SaveField(Action<PanelListItem, string> savefunc, string value, bool includeSpares = false)
        {
            if (IgnoreSave_UpdatingField) return;

            using (TransactionGroup tg = new TransactionGroup(doc, "Circuit Edit:" + DescriptionText))
            {
                // When Revit refuses to start the group, the edit is dropped without a message.
                try { tg.Start(); } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return; }
                using (Transaction t = new Transaction(doc, "Circuit Edit: " + DescriptionText))
                {
                    t.Start();
                    foreach (PanelListItem pli in SelectedCircuits)
                    {
                        if (!includeSpares)
                        {
                            if ((pli.ExtraDataObject as CircuitRow).IsSpare)
                            {
                                continue;// skip spares
                            }
                        }
                        if (!pli.es.IsEditable()) continue;//not editable                       

                        if (value != EditMultiUtil.Varies)
                        {
                            savefunc(pli, value);
                            BuiltInCategoryExtensions.SetModifiedTimeStamp(pli.es); // mark as "I'm Editing This"
                        }
                        if (value == EditMultiUtil.Varies)
                        {
                            savefunc(pli, InitCircuitState_Value(pli.es, savefunc));
                            BuiltInCategoryExtensions.SetModifiedTimeStamp(pli.es); // mark as "I'm Editing This"
                        }
                    }
                    t.Commit();
                }
                tg.Assimilate();
            }
        }
        /// <summary>
        /// Must run after every change of grid selection. Initial values are stored before any
        /// setter can be triggered by the notifications below. The feeder, spare and custom-callout
        /// flags and ClassifySelection are computed before the visibility and message properties
        /// read them. An empty selection counts as spaces, which hides most editors. The
        /// notifications then make the view reread every editor; each ItemSource getter sets its
        /// SelectedItem under the save guard.
        /// </summary>
        public void UpdateCircuitInformation()
        {
            // Clear any stale selection state so the getters rebuild it from the current grid rows.
            selectedCircuits = null;
            InitCircuitState_Clear();
            InitCircuitState_Load();//stores init values to dictionary
            IgnoreSave_UpdatingField = false;

            // Both flags ignore spares. With nothing selected, All is true and Any is false.
            AllFeeders = SelectedCircuits.All(x => !IsSpare(x) && Circuit.IsFeeder(x.es));
            AnyFeeders = SelectedCircuits.Any(x => !IsSpare(x) && Circuit.IsFeeder(x.es));
            AnySelectedCircuitsAreSpaces = SelectedCircuits.Any(x => IsSpare(x)) || SelectedCircuits.Count==0;


            ClassifySelection();

            // Custom callouts hide the neutral, ground, conduit, fill and temperature editors; see
            // their visibility getters.
            AllCustomCallouts = SelectedCircuits.All(x => !IsSpare(x) && x.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductor) == Circuit.iSizeConductorCustom);
            AnyCustomCallouts = SelectedCircuits.Any(x => !IsSpare(x) && x.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductor) == Circuit.iSizeConductorCustom);


            RaisePropertyChanged("CircuitInternalExceptionIsVisible");

            RaisePropertyChanged("CircuitsIsVisible");

            RaisePropertyChanged("DescriptionIsVisible");
            RaisePropertyChanged("DescriptionLabelIsVisible");
            RaisePropertyChanged("DescriptionText");

            RaisePropertyChanged("OCPText");
            RaisePropertyChanged("OCPIsVisible");

            RaisePropertyChanged("DescriptionPrefixText");
            RaisePropertyChanged("DescriptionPrefixIsVisible");

            RaisePropertyChanged("DescriptionSuffixText");
            RaisePropertyChanged("DescriptionSuffixIsVisible");

            RaisePropertyChanged("DescriptionReplacementText");
            RaisePropertyChanged("DescriptionReplacementIsVisible");

            RaisePropertyChanged("RoomNameInCircuitItemSource");
            RaisePropertyChanged("RoomNameInCircuitSelectedItem");
            RaisePropertyChanged("RoomNameInCircuitIsVisible");

            RaisePropertyChanged("OcpTripItemSource");
            RaisePropertyChanged("OcpTripSelectedItem");
            RaisePropertyChanged("OcpTripIsVisible");

            RaisePropertyChanged("OcpFrameItemSource");
            RaisePropertyChanged("OcpFrameSelectedItem");
            RaisePropertyChanged("OcpFrameIsVisible");

            RaisePropertyChanged("FeederText");
            RaisePropertyChanged("FeederIsVisible");

            RaisePropertyChanged("VoltageDropText");
            RaisePropertyChanged("VoltageDropIsVisible");

            RaisePropertyChanged("VoltageDropTotalText");
            RaisePropertyChanged("VoltageDropTotalIsVisible");

            RaisePropertyChanged("FaultText");
            RaisePropertyChanged("FaultIsVisible");

            RaisePropertyChanged("ConductorItemSource");
            RaisePropertyChanged("ConductorSelectedItem");
            RaisePropertyChanged("ConductorIsVisible");

            RaisePropertyChanged("NeutralItemSource");
            RaisePropertyChanged("NeutralSelectedItem");
            RaisePropertyChanged("NeutralIsVisible");

            RaisePropertyChanged("GroundItemSource");
            RaisePropertyChanged("GroundSelectedItem");
            RaisePropertyChanged("GroundIsVisible");

            RaisePropertyChanged("ConduitItemSource");
            RaisePropertyChanged("ConduitSelectedItem");
            RaisePropertyChanged("ConduitIsVisible");

            RaisePropertyChanged("ConduitFillText");
            RaisePropertyChanged("ConduitFillIsVisible");

            RaisePropertyChanged("AmbientTempItemSource");
            RaisePropertyChanged("AmbientTempSelectedItem");
            RaisePropertyChanged("AmbientTempIsVisible");
            RaisePropertyChanged("AmbientTempText");
            RaisePropertyChanged("AmbientTempTextIsEnabled");
            RaisePropertyChanged("AmbientTempTextIsFocused");


            RaisePropertyChanged("CustomCalloutText");
            RaisePropertyChanged("CustomCalloutIsVisible");

            RaisePropertyChanged("CustomFeederIdText");
            RaisePropertyChanged("CustomFeederIdIsVisible");

            RaisePropertyChanged("CustomX1000Text");
            RaisePropertyChanged("CustomX1000IsVisible");
            RaisePropertyChanged("CustomR1000Text");
            RaisePropertyChanged("CustomR1000IsVisible");


            RaisePropertyChanged("CircuitLengthItemSource");
            RaisePropertyChanged("CircuitLengthSelectedItem");
            RaisePropertyChanged("CircuitLengthIsVisible");

            RaisePropertyChanged("CircuitLengthText");
            RaisePropertyChanged("CircuitLengthTextIsEnabled");
            RaisePropertyChanged("CircuitLengthTextIsFocused");

            RaisePropertyChanged("ActualLengthText");
            RaisePropertyChanged("ActualLengthIsVisible");

            RaisePropertyChanged("BuildingAngleText");
            RaisePropertyChanged("BuildingAngleIsVisible");
            RaisePropertyChanged("BuildingAngleIsEnabled");

            RaisePropertyChanged("CircuitMakeupItemSource");
            RaisePropertyChanged("CircuitMakeupSelectedItem");
            RaisePropertyChanged("CircuitMakeupIsVisible");

            RaisePropertyChanged("CircuitMakeupText");
            RaisePropertyChanged("CircuitMakeupTextIsEnabled");
            RaisePropertyChanged("CircuitMakeupTextIsFocused");

            RaisePropertyChanged("CircuitMakeupEachDeviceIsVisible");
            RaisePropertyChanged("CircuitMakeupEachDeviceItemSource");
            RaisePropertyChanged("CircuitMakeupEachDeviceSelectedItem");

            RaisePropertyChanged("PanelScheduleCircuitNoteIsVisible");
            RaisePropertyChanged("PanelScheduleCircuitNoteText");

            RaisePropertyChanged("CircuitDetailsMessageIsVisible");
            RaisePropertyChanged("EditFeederMessageIsVisible");
            RaisePropertyChanged("EditFeederMessageText");
            RaisePropertyChanged("EmptySlotMessageIsVisible");
            RaisePropertyChanged("EmptySlotMessageText");
            RaisePropertyChanged("MixedCircuitTypesMessageIsVisible");
            RaisePropertyChanged("MixedCircuitTypesMessageText");
            RaisePropertyChanged("EditSpareMessageIsVisible");
            RaisePropertyChanged("EditSpareMessageText");
            RaisePropertyChanged("SpareOcpTripIsVisible");
            RaisePropertyChanged("SpareOcpTripText");
            RaisePropertyChanged("SpareDescriptionReplacementIsVisible");
            RaisePropertyChanged("SpareDescriptionReplacementText");

            // The button states depend on the rebuilt selection.
            RaisePropertyChanged("InstanceEditButtonIsEnabled");
            RaisePropertyChanged("HighlightCircuitButtonIsEnabled");
            RaisePropertyChanged("AllFieldsIsEnabled");
        }
        /// <summary>
        /// Reads the cached list directly rather than through SelectedCircuits, so it is current
        /// only after SelectedCircuits has been built. It returns null for an empty selection.
        /// </summary>
        private PanelListItem FirstSelectedPanelListItem
        {
            get => selectedCircuits.Count > 0 ? selectedCircuits.First() : null;
        }
        public bool AllFeeders { get; private set; }
        private bool AnyFeeders { get; set; }
        private bool AllCustomCallouts { get; set; }
        private bool AnyCustomCallouts { get; set; }
        private bool AnySelectedCircuitsAreSpaces { get; set; }

        /// <summary>
        /// Kind of a selected item, used for the selection messages. Checks run in the order empty
        /// slot, space, spare, feeder, regular.
        /// </summary>
        private enum SelectedCircuitKind { Feeder, Regular, Spare, Space, EmptySlot }
        private SelectedCircuitKind GetSelectedCircuitKind(PanelListItem pli)
        {
            if (pli == null) return SelectedCircuitKind.EmptySlot;
            if (pli.es == null) return SelectedCircuitKind.EmptySlot;
            if (pli.es.CircuitType == CircuitType.Space) return SelectedCircuitKind.Space;
            if (pli.es.CircuitType == CircuitType.Spare) return SelectedCircuitKind.Spare;
            if (Circuit.IsFeeder(pli.es)) return SelectedCircuitKind.Feeder;
            return SelectedCircuitKind.Regular;
        }
        private int SelectedFeederCount { get; set; }
        private int SelectedRegularCount { get; set; }
        private int SelectedSpareCount { get; set; }
        private int SelectedSpaceCount { get; set; }
        private int SelectedEmptySlotCount { get; set; }
        /// <summary>
        /// Counts the selection by kind for the message properties; every item lands in exactly one
        /// counter.
        /// </summary>
        private void ClassifySelection()
        {
            SelectedFeederCount = 0;
            SelectedRegularCount = 0;
            SelectedSpareCount = 0;
            SelectedSpaceCount = 0;
            SelectedEmptySlotCount = 0;

            foreach (PanelListItem pli in SelectedCircuits)
            {
                switch (GetSelectedCircuitKind(pli))
                {
                    case SelectedCircuitKind.Feeder: SelectedFeederCount++; break;
                    case SelectedCircuitKind.Regular: SelectedRegularCount++; break;
                    case SelectedCircuitKind.Spare: SelectedSpareCount++; break;
                    case SelectedCircuitKind.Space: SelectedSpaceCount++; break;
                    default: SelectedEmptySlotCount++; break;
                }
            }
        }
        /// <summary>
        /// Treats anything that cannot be edited as a circuit as spare: null items, items without a
        /// row, empty slots, Revit spaces and spares, and rows flagged IsSpare. Most getters return
        /// "" for such items. Compare IsRealSpare, which is true only for Revit spaces and spares.
        /// </summary>
        private bool IsSpare(PanelListItem pli)
        {
            if (pli == null) return true;
            if (pli.ExtraDataObject == null) return true;
            if (pli.es == null) return true;
            if (pli.es.CircuitType == CircuitType.Space) return true;
            if (pli.es.CircuitType == CircuitType.Spare) return true;
            return (pli.ExtraDataObject as CircuitRow).IsSpare;
        }
        /// <summary>
        /// Fixed labels shared by the combo lists and the save methods. Saves compare against these
        /// exact strings, so list text and parsing must stay in step.
        /// </summary>
        private string sUseProjectOptions
        {
            get => "Use project options setting";
        }
        private string sUseUpstreamDE
        {
            get => "Use upstream distribution equipment";
        }
        private string sSizeAutomatically
        {
            get => "Size automatically";
        }
        private string sSizeSameAsTrip
        {
            get => "Same as trip";
        }
        private string sSizeNone
        {
            get => "None";
        }
        private string sNeutralSameAsPhase
        {
            get => "Same as phase";
        }
        private string sNeutralDoublePhase
        {
            get => "Double phase";
        }

        //-------------------------------------------------------
        //---------- END Info from WinForms ---------------------
        //-------------------------------------------------------




        //-------------------------------------------------------
        //---------- START Circuit Name and Description -- ------
        //-------------------------------------------------------

        private bool circuitInternalExceptionIsVisible { get; set; }
        /// <summary>
        /// Setting this also notifies CircuitsIsVisible, which is always its opposite.
        /// </summary>
        public bool CircuitInternalExceptionIsVisible
        {
            get
            {
                return circuitInternalExceptionIsVisible;
            }
            set
            {
                circuitInternalExceptionIsVisible = value;
                RaisePropertyChanged("CircuitInternalExceptionIsVisible");
                RaisePropertyChanged("CircuitsIsVisible");
            }
        }
        public bool CircuitsIsVisible => !CircuitInternalExceptionIsVisible;
        public string CircuitInternalExceptionLabel
        {
            get
            {
                return "Error reading circuits from panel";
            }
        }
        /// <summary>
        /// Editable description box. It shows only when Revit's load name is the description and no
        /// spaces or feeders are selected. Otherwise DescriptionLabelIsVisible shows a read-only
        /// label instead, and neither shows when spaces are selected.
        /// </summary>
        public bool DescriptionIsVisible
        {
            get => !AnySelectedCircuitsAreSpaces && !AnyFeeders && model.IsDescriptionControlledByRevit;
        }
        public bool DescriptionLabelIsVisible
        {
            get => !AnySelectedCircuitsAreSpaces && (AnyFeeders || !model.IsDescriptionControlledByRevit);
        }
        public bool DescriptionApplies => !AnySelectedCircuitsAreSpaces && !AnyFeeders;
        /// <summary>
        /// Description of one circuit as displayed. It is Revit's load name when Revit controls
        /// descriptions, the fed equipment's default description for feeders, and otherwise the
        /// generated description using the project room-name setting. Spares give "".
        /// </summary>
        private string GetCircuitDescription(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            if (model.IsDescriptionControlledByRevit)
            {
                return pli.es.LoadName;
            }
            if (Circuit.IsFeeder(pli.es))
            {
                Circuit.IsFeeder(pli.es, out FamilyInstance familyInstance);
                return DistributionEquipment.GetDefaultUpstreamDescription(familyInstance);
            }
            return Circuit.GetDescription(pli.es, ElementInfo.GetCircuitInfo(pli.es), model.bRoomNameInCircuit, false);
        }
        /// <summary>
        /// Description shared by all selected circuits, or Varies. Setting it goes through
        /// SetDescriptionText.
        /// </summary>
        public string DescriptionText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                string description = GetCircuitDescription(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCircuitDescription(x) == description))
                {
                    description = EditMultiUtil.Varies;
                }
                return description;
            }
            set
            {
                SetDescriptionText(value);
            }
        }
        /// <summary>
        /// Ignored for Varies, feeders or spaces. When Revit controls descriptions, the text is
        /// written as each circuit's load name and the grid rows are refreshed. Otherwise it is
        /// split into prefix, suffix and replacement by SetDescriptionReplacementText.
        /// </summary>
        private void SetDescriptionText(string value)
        {
            if (FirstSelectedPanelListItem == null) return;
            if (SelectedCircuits.Count == 0) return;
            if (value == EditMultiUtil.Varies) return;
            if (AnyFeeders) return;
            if (AnySelectedCircuitsAreSpaces) return;
            if (model.IsDescriptionControlledByRevit)
            {
                SaveField(CircuitLoadNameSave, value);
                RaisePropertyChanged("DescriptionText");
                UpdateSelectedCircuitDescriptions();
            }
            else
            {
                SetDescriptionReplacementText(value);
                RaisePropertyChanged("DescriptionText");
            }
        }
        private void CircuitLoadNameSave(PanelListItem pli, string value)
        {
            if (pli.es == null) return;
            pli.es.LoadName = value;
        }
        /// <summary>
        /// Re-entry guard: a description save refreshes row text, which could otherwise call back
        /// into SetDescriptionFromGrid.
        /// </summary>
        private bool savingDescriptionFromGrid { get; set; }
        /// <summary>
        /// Handler for text typed into a grid row, applied to the first selected circuit. Spaces
        /// and spares go to the spare load-name editor, and other circuits to the normal
        /// description path. Feeders and empty slots are ignored.
        /// </summary>
        private void SetDescriptionFromGrid(string value)
        {
            if (savingDescriptionFromGrid) return;
            PanelListItem selectedPanelListItem = FirstSelectedPanelListItem;
            if (selectedPanelListItem == null) return;
            if (selectedPanelListItem.es == null) return;
            if (value == EditMultiUtil.Varies) return;
            if (Circuit.IsFeeder(selectedPanelListItem.es)) return;
            savingDescriptionFromGrid = true;
            try
            {
                switch (selectedPanelListItem.es.CircuitType)
                {
                    case CircuitType.Space: case CircuitType.Spare: SetSpareDescriptionReplacementText(value); break;
                    default: SetDescriptionText(value); break;
                }
            }
            finally { savingDescriptionFromGrid = false; }
        }
        private void AttachGridDescriptionHandler(CircuitRow cr)
        {
            cr.UpdateDescription = SetDescriptionFromGrid;
        }
        /// <summary>
        /// Detaches the row's handler while assigning, so a programmatic refresh is not taken for a
        /// user edit, then reattaches it.
        /// </summary>
        private void SetRowDescriptionQuietly(CircuitRow cr, string value)
        {
            cr.UpdateDescription = null;
            cr.Description = value;
            AttachGridDescriptionHandler(cr);
        }


        /// <summary>
        /// Read-only OCP text shows only when feeders are selected; OcpTripIsVisible covers the
        /// non-feeder case.
        /// </summary>
        public bool OCPIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return AnyFeeders; //switchboard, can add supply and main transformer
            }
        }
        /// <summary>
        /// Feeder OCP as rating/poles, for example 200/3. Empty slots give "".
        /// </summary>
        private string GetFeederOCP(PanelListItem pli)
        {
            if (pli.es == null) return "";
            return pli.es.Rating.ToString() + "/" + pli.es.PolesNumber.ToString();
        }
        public string OCPText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                if (IsSpare(FirstSelectedPanelListItem)) return "";
                string ocpText = GetFeederOCP(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetFeederOCP(x) == ocpText))
                {
                    ocpText = EditMultiUtil.Varies;
                }
                return ocpText;
            }
        }

        /// <summary>
        /// Prefix, suffix and replacement apply only to generated descriptions of regular circuits.
        /// </summary>
        public bool DescriptionPrefixIsVisible => DescriptionApplies && !model.IsDescriptionControlledByRevit;
        private string GetDescriptionPrefix(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            return pli.InfoCircuitClassObject.GetString(CircuitFields.sCircuitDescriptionPrefix);
        }
        /// <summary>
        /// Stored prefix shared by the selection, or Varies. Setting it saves to every circuit,
        /// then refreshes the grid rows unless the value is Varies.
        /// </summary>
        public string DescriptionPrefixText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                if (IsSpare(FirstSelectedPanelListItem)) return "";
                string sCircuitDescriptionPrefix = GetDescriptionPrefix(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => (GetDescriptionPrefix(x) == sCircuitDescriptionPrefix)))
                {
                    sCircuitDescriptionPrefix = EditMultiUtil.Varies;
                }
                return sCircuitDescriptionPrefix;
            }
            set
            {
                SaveField(DescriptionPrefixSave, value);
                RaisePropertyChanged("DescriptionPrefixText");
                RaisePropertyChanged("DescriptionText");
                if (value != EditMultiUtil.Varies)
                {
                    UpdateSelectedCircuitDescriptions();
                }
            }
        }
        /// <summary>
        /// Recomputes trip and frame for every selected row in both columns. Extra pole rows of a
        /// multi-pole circuit repeat the work on the same circuit.
        /// </summary>
        private void UpdateSelectedCircuitOcpTrip()
        {
            foreach (CircuitRow cr in oddCircuitsItemsSource)
            {
                if (cr.IsSelected)
                {
                    UpdateCircuitOcpTrip(cr);
                    UpdateCircuitOcpFrame(cr);
                }
            }

            foreach (CircuitRow cr in evenCircuitsItemsSource)
            {
                if (cr.IsSelected)
                {
                    UpdateCircuitOcpTrip(cr);
                    UpdateCircuitOcpFrame(cr);
                }
            }
        }
        /// <summary>
        /// Writes a new breaker rating to one row's circuit. Feeders, placeholders and empty slots
        /// are skipped. Spaces and spares are handled only when their system type is a power type,
        /// and then through the spare path. Regular circuits get a rating from
        /// Circuit.GetBreakerSize using their stored settings, in their own transaction, and the
        /// row's OCP text is refreshed, for example to 30/2.
        /// </summary>
        private void UpdateCircuitOcpTrip(CircuitRow cr)
        {
            if (cr.electricalSystem == null) return;
            if (cr.CircuitNumber < 0) return;
            if (Circuit.IsFeeder(cr.electricalSystem)) return;
            if (cr.electricalSystem.CircuitType != CircuitType.Circuit)
            {//space or spare
                if ((cr.electricalSystem.CircuitType != CircuitType.Space && cr.electricalSystem.CircuitType != CircuitType.Spare)
                    || (
                        cr.electricalSystem.SystemType != ElectricalSystemType.PowerCircuit
                        && cr.electricalSystem.SystemType != ElectricalSystemType.PowerBalanced
                        && cr.electricalSystem.SystemType != ElectricalSystemType.PowerUnBalanced
                        )
                    )
                {
                    return;
                }
            }
            if (!cr.electricalSystem.IsEditable())
            {
                return;
            }
            if (cr.electricalSystem.CircuitType == CircuitType.Space || cr.electricalSystem.CircuitType == CircuitType.Spare)
            {
                UpdateCircuitOcpTripSpare(cr);
            }
            else
            {
                DMElementInfo info = ElementInfo.GetCircuitInfo(cr.electricalSystem);

                using (Transaction t = new Transaction(doc, "Circuit Edit: " + DescriptionText))
                {
                    t.Start();

                    bool bDummy = false;
                    cr.electricalSystem.Rating = Circuit.GetBreakerSize(cr.electricalSystem, info, ref bDummy);

                    t.Commit();
                }

                cr.OCP = cr.electricalSystem.Rating + "/" + cr.electricalSystem.PolesNumber;
            }
        }
        /// <summary>
        /// Copies the shared trip entered in SpareOcpTripText to a spare. Spaces keep their rating,
        /// and Varies leaves every spare unchanged.
        /// </summary>
        private void UpdateCircuitOcpTripSpare(CircuitRow cr)
        {
            if (!cr.electricalSystem.IsEditable()) return;
            if (cr.electricalSystem.CircuitType == CircuitType.Space) return;

            if (SpareOcpTripText == EditMultiUtil.Varies) return;

            using (Transaction t = new Transaction(doc, "Circuit Edit: " + DescriptionText))
            {
                t.Start();
                cr.electricalSystem.Rating = DMUtil.atof(SpareOcpTripText);
                t.Commit();
            }
            cr.OCP = cr.electricalSystem.Rating.ToString() + "/" + cr.electricalSystem.PolesNumber.ToString();
        }
        /// <summary>
        /// Refreshes the description shown in every selected row of both columns, then asks the
        /// view to redraw.
        /// </summary>
        private void UpdateSelectedCircuitDescriptions()
        {
            foreach (CircuitRow cr in oddCircuitsItemsSource)
            {
                if (cr.IsSelected)
                {
                    UpdateCircuitDescription(cr);
                }
            }

            foreach (CircuitRow cr in evenCircuitsItemsSource)
            {
                if (cr.IsSelected)
                {
                    UpdateCircuitDescription(cr);
                }
            }

            RefreshCircuitGrids?.Invoke();
        }
        /// <summary>
        /// Placeholders, empty slots and feeders keep their row text. Spaces, spares and
        /// Revit-controlled descriptions show the load name, and other circuits show a freshly
        /// generated description.
        /// </summary>
        private void UpdateCircuitDescription(CircuitRow cr)
        {
            if (cr.electricalSystem == null) return;
            if (cr.CircuitNumber < 0) return;
            if (Circuit.IsFeeder(cr.electricalSystem)) return;
            if (cr.electricalSystem.CircuitType != CircuitType.Circuit)
            {
                SetRowDescriptionQuietly(cr, cr.electricalSystem.LoadName);
                return;
            }
            if (model.IsDescriptionControlledByRevit)
            {
                SetRowDescriptionQuietly(cr, cr.electricalSystem.LoadName);
                return;
            }

            DMElementInfo info = ElementInfo.GetCircuitInfo(cr.electricalSystem);
            SetRowDescriptionQuietly(cr, Circuit.GetDescription(cr.electricalSystem, info, model.bRoomNameInCircuit, false));
        }

        /// <summary>
        /// Each init-value method stores the current display value under the save delegate that can
        /// write it back. SaveField uses that value when Varies is chosen.
        /// </summary>
        private void DescriptionPrefixInitValue(PanelListItem pli)//stores init values to dictionary
        {
            string val = GetDescriptionPrefix(pli);
            InitCircuitState_Add(pli.es, DescriptionPrefixSave, val);
        }
        /// <summary>
        /// Runs inside SaveField's transaction. It sets the stored field, saves the info during
        /// that transaction, then updates the circuit so its generated text follows.
        /// </summary>
        private void DescriptionPrefixSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetString(CircuitFields.sCircuitDescriptionPrefix, value);
            info.SaveDuringTransaction();
            DistributionEquipment.UpdateCircuit(pli.es);
        }


        public bool DescriptionSuffixIsVisible => DescriptionApplies && !model.IsDescriptionControlledByRevit;
        private string GetDescriptionSuffix(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            return pli.InfoCircuitClassObject.GetString(CircuitFields.sCircuitDescriptionSuffix);
        }
        /// <summary>
        /// Unlike the prefix getter, this does not return early for a spare first item;
        /// GetDescriptionSuffix gives "" for it instead.
        /// </summary>
        public string DescriptionSuffixText
        {
            get
            {
                if (SelectedCircuits.Count == 0) return "";
                string sCircuitDescriptionSuffix = GetDescriptionSuffix(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => (GetDescriptionSuffix(x) == sCircuitDescriptionSuffix)))
                {
                    sCircuitDescriptionSuffix = EditMultiUtil.Varies;
                }
                return sCircuitDescriptionSuffix;
            }
            set
            {
                SaveField(DescriptionSuffixSave, value);
                RaisePropertyChanged("DescriptionSuffixText");
                RaisePropertyChanged("DescriptionText");
                if (value != EditMultiUtil.Varies)
                {
                    UpdateSelectedCircuitDescriptions();
                }
            }
        }

        private void DescriptionSuffixInitValue(PanelListItem pli)
        {
            string val = GetDescriptionSuffix(pli);
            InitCircuitState_Add(pli.es, DescriptionSuffixSave, val);
        }
        private void DescriptionSuffixSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetString(CircuitFields.sCircuitDescriptionSuffix, value);
            info.SaveDuringTransaction();
            DistributionEquipment.UpdateCircuit(pli.es);
        }

        /// <summary>
        /// The room-name choice is offered only for generated descriptions of regular, non-feeder
        /// circuits.
        /// </summary>
        public bool RoomNameInCircuitIsVisible
        {
            get
            {
                if (AnyFeeders) return false;
                if (model.IsDescriptionControlledByRevit) return false;
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }
        /// <summary>
        /// Maps the stored integer to Yes or No. Any other value, and any spare, shows the caller's
        /// default label.
        /// </summary>
        private string GetRoomNameInCircuitFromInfo(PanelListItem pli, string sDefault)
        {
            if (IsSpare(pli)) return sDefault;
            int iRoomNameInCircuit = pli.InfoCircuitClassObject.GetInt(CircuitFields.iRoomNameInCircuit);
            if (iRoomNameInCircuit == RoomNameInCircuit.Yes) return "Yes";
            if (iRoomNameInCircuit == RoomNameInCircuit.No) return "No";
            return sDefault;
        }
        /// <summary>
        /// Combo pattern shared by every ItemSource below. With the save guard raised, it builds
        /// the choices and reads the first item's value; if any selected circuit differs, it
        /// switches to Varies and adds that at the top. It then pushes the value into SelectedItem
        /// and releases the guard. The default entry names the project setting, for example
        /// "Project default (Yes)".
        /// </summary>
        public List<string> RoomNameInCircuitItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                string sDefaultRoomNameInCircuit = "Project default (No)";
                if (model.bRoomNameInCircuit) { sDefaultRoomNameInCircuit = "Project default (Yes)"; }
                IgnoreSave_UpdatingField = true;
                List<string> items = new List<string>() { sDefaultRoomNameInCircuit, "Yes","No" };
                string selectedItem = GetRoomNameInCircuitFromInfo(FirstSelectedPanelListItem, sDefaultRoomNameInCircuit);
                if (!SelectedCircuits.All(x => GetRoomNameInCircuitFromInfo(x, sDefaultRoomNameInCircuit) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, selectedItem);
                }
                RoomNameInCircuitSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;
                return items;
            }
        }
        private string roomNameInCircuitSelectedItem { get; set; }
        /// <summary>
        /// Saves on every set. Descriptions are regenerated only for real user choices, not for
        /// Varies or guarded assignments.
        /// </summary>
        public string RoomNameInCircuitSelectedItem
        {
            get
            {
                return roomNameInCircuitSelectedItem;
            }

            set
            {
                roomNameInCircuitSelectedItem = value;
                SaveField(RoomNameInCircuitSave, value);
                RaisePropertyChanged("RoomNameInCircuitSelectedItem");
                RaisePropertyChanged("DescriptionText");
                if (value != EditMultiUtil.Varies && !IgnoreSave_UpdatingField)
                {
                    UpdateSelectedCircuitDescriptions();
                }
            }
        }
        /// <summary>
        /// Stored initial labels are Default, Yes or No. RoomNameInCircuitSave maps Default, and
        /// any other text, to RoomNameInCircuit.Default.
        /// </summary>
        private void RoomNameInCircuitInitValue(PanelListItem pli)
        {
            int val = pli.InfoCircuitClassObject.GetInt(CircuitFields.iRoomNameInCircuit);
            string label = "Default";
            if (val == RoomNameInCircuit.Yes) label = "Yes";
            if (val == RoomNameInCircuit.No) label = "No";
            InitCircuitState_Add(pli.es, RoomNameInCircuitSave, label);
        }
        private void RoomNameInCircuitSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            int iRoomNameInCircuit = RoomNameInCircuit.Default;
            if (value == "Yes") iRoomNameInCircuit = RoomNameInCircuit.Yes;
            if (value == "No") iRoomNameInCircuit = RoomNameInCircuit.No;
            pli.InfoCircuitClassObject.SetInt(CircuitFields.iRoomNameInCircuit, iRoomNameInCircuit);
            info.SaveDuringTransaction();
            DistributionEquipment.UpdateCircuit(pli.es);
        }
        public bool DescriptionReplacementIsVisible => DescriptionApplies && !model.IsDescriptionControlledByRevit;
        private string GetDescriptionReplacement(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            return pli.InfoCircuitClassObject.GetString(CircuitFields.sCircuitDescriptionReplacement);
        }
        /// <summary>
        /// Replacement text shared by the selection, or Varies. It is "" when the first item is a
        /// spare.
        /// </summary>
        public string DescriptionReplacementText
        {
            get
            {
                if (SelectedCircuits.Count == 0) return "";
                if (IsSpare(FirstSelectedPanelListItem)) return "";
                string sCircuitDescriptionReplacement = GetDescriptionReplacement(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => (GetDescriptionReplacement(x) == sCircuitDescriptionReplacement)))
                {
                    sCircuitDescriptionReplacement = EditMultiUtil.Varies;
                }
                return sCircuitDescriptionReplacement;
            }
            set
            {
                SaveField(DescriptionReplacementSave, value);
                RaisePropertyChanged("DescriptionReplacementText");
                RaisePropertyChanged("DescriptionText");
                if (value != EditMultiUtil.Varies)
                {
                    UpdateSelectedCircuitDescriptions();
                }
            }
        }
        /// <summary>
        /// Splits typed text against the first selected circuit's generated prefix and suffix.
        /// Empty text stores the generated text as the replacement. Text equal to the generated
        /// text clears all three fields. Text containing the generated prefix and ending with the
        /// generated suffix keeps the parts around the prefix as user prefix and suffix. Anything
        /// else becomes the replacement. With generated prefix "LIGHTING" and an empty suffix, "EXT
        /// LIGHTING NORTH" gives prefix "EXT " and suffix " NORTH". Only fields that change are
        /// saved, to all selected circuits.
        /// </summary>
        public void SetDescriptionReplacementText(string value)
        {
            PanelListItem pli = FirstSelectedPanelListItem;
            if (pli?.es == null) return;
            ElectricalSystem es = pli.es;
            DMElementInfo info = ElementInfo.GetCircuitInfo(es);

            Circuit.GetGeneratedDescriptionParts(es, info, model.bRoomNameInCircuit,
                out string prefix, out string suffix);

            string newPrefix = "";
            string newSuffix = "";
            string newReplacement = "";

            int suffixStart = -1;
            // The generated prefix is searched for only in the part before the generated suffix.
            // An empty generated prefix never matches.
            if (prefix != "" && value.EndsWith(suffix, StringComparison.Ordinal))
            {
                suffixStart = value.IndexOf(prefix, 0, value.Length - suffix.Length, StringComparison.Ordinal);
            }

            if (value == "")
            {
                newReplacement = prefix + suffix;
            }
            else if (value == prefix + suffix)
            {
                // Keep the auto-generated description editable as normal prefix/suffix text.
            }
            else if (suffixStart >= 0)
            {
                newPrefix = value.Substring(0, suffixStart);
                newSuffix = value.Substring(suffixStart + prefix.Length, value.Length - suffix.Length - suffixStart - prefix.Length);
            }
            else
            {
                newReplacement = value;
            }

            if (DescriptionPrefixText != newPrefix) DescriptionPrefixText = newPrefix;
            if (DescriptionSuffixText != newSuffix) DescriptionSuffixText = newSuffix;
            if (DescriptionReplacementText != newReplacement) DescriptionReplacementText = newReplacement;
        }
        private void DescriptionReplacementInitValue(PanelListItem pli)
        {
            string val = GetDescriptionReplacement(pli);
            InitCircuitState_Add(pli.es, DescriptionReplacementSave, val);
        }
        private void DescriptionReplacementSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetString(CircuitFields.sCircuitDescriptionReplacement, value);
            info.SaveDuringTransaction();
            DistributionEquipment.UpdateCircuit(pli.es);
        }


        //-------------------------------------------------------
        //---------- END Circuit Name and Description -----------
        //-------------------------------------------------------







        //-------------------------------------------------------
        //---------- START OCP -------- -------------------------
        //-------------------------------------------------------


        public bool OcpTripIsVisible
        {
            // Trip and frame editors are hidden when any space or feeder is selected.
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return !AnyFeeders;
            }
        }
        public bool OcpFrameIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return !AnyFeeders;
            }
        }
        /// <summary>
        /// Display value of the stored trip setting: the automatic or none labels, or else the
        /// ampacity decoded from the stored wire-ampacity key, as number text.
        /// </summary>
        private string OcpTripFromInfo(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            int iSizeBreaker = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeBreaker);
            if (iSizeBreaker == BreakerSize.Auto) // size automatically
            {
                return sSizeAutomatically;
            }
            else if (iSizeBreaker == BreakerSize.None) // None
            {
                return sSizeNone;
            }
            else
            {
                bool bUpsized = false;
                return WireAmpacity.GetAmpacity(
                    pli.InfoCircuitClassObject.GetString(CircuitFields.sxWireAmpacityBreaker), doc,
                    "\"OCP Trip\" for this circuit", ref bUpsized).ToString();
            }
        }
        /// <summary>
        /// Choices are the model's trip sizes, placed after "Size automatically" and "None".
        /// </summary>
        public List<string> OcpTripItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;
                List<string> breakerTrip = new List<string>(model.breakerTripSizeList);
                breakerTrip.Insert(0, sSizeAutomatically);
                breakerTrip.Insert(1, sSizeNone);

                string selectedItem = OcpTripFromInfo(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => OcpTripFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    breakerTrip.Insert(0, selectedItem);
                }
                OcpTripSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;

                return breakerTrip;
            }
        }
        private string ocpTripSelectedItem { get; set; }
        public string OcpTripSelectedItem
        {
            get
            {
                return ocpTripSelectedItem;
            }
            // Every set is saved. User changes also drop cached callouts, refresh the callout and
            // fill text, write new breaker ratings, and recompute voltage drop and faults for the
            // selection.
            set
            {
                ocpTripSelectedItem = value;
                SaveField(OcpTripSave, value);
                RaisePropertyChanged("OcpTripSelectedItem");
                if (!IgnoreSave_UpdatingField)
                {
                    ClearFeederCalloutCache(SelectedCircuits);
                    RaisePropertyChanged("FeederText");
                    RaisePropertyChanged("ConduitFillText");
                }
                
                if (!IgnoreSave_UpdatingField)
                {
                    UpdateSelectedCircuitOcpTrip();
                    UpdateVoltageDrop();
                    UpdateFaults();
                }
            }
        }
        private void OcpTripInitValue(PanelListItem pli)
        {
            string val = OcpTripFromInfo(pli);
            InitCircuitState_Add(pli.es, OcpTripSave, val);
        }
        /// <summary>
        /// Maps the label to the sizing mode, then converts the amperage to the stored
        /// wire-ampacity key. Labels found in model.wireAmpacityLabelToRecord use that record's
        /// ampacity; other labels are parsed as integers by DMUtil.atoi. When the conductor is
        /// sized automatically its option is passed along, and otherwise -1 is passed. The
        /// circuit's upsize state is reset afterwards.
        /// </summary>
        private void OcpTripSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            WireAmpacity wa;

            string newwire = "";
            int conductorsize = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductor);
            int conductorOption = -1;
            if (conductorsize == CircuitProperties.Auto)
            {
                conductorOption = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductorOption);
            }
            
            bool upsized = false;
            int iSizeBreaker = BreakerSize.UserSelect;
            if (value == sSizeAutomatically) // size automatically
            {
                iSizeBreaker = BreakerSize.Auto;
            }
            else if (value == sSizeNone) // None don't size
            {
                iSizeBreaker = BreakerSize.None;
            }
            if (model.wireAmpacityLabelToRecord.TryGetValue(value,out wa))
            {
                newwire = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(
                    wa.iAmpacity, doc,
                    false, true, false, conductorOption, "", ref upsized);
            }
            else
            {
                newwire = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(
                    DMUtil.atoi(value), doc,
                    false, true, false, conductorOption, "", ref upsized);
            }

            pli.InfoCircuitClassObject.SetInt(CircuitFields.iSizeBreaker, iSizeBreaker);
            pli.InfoCircuitClassObject.SetString(CircuitFields.sxWireAmpacityBreaker, newwire);
            info.SaveDuringTransaction();

            DistributionEquipment.ResetCircuitUpsize(info);
        }
        /// <summary>
        /// Same decoding for the frame, with "Same as trip" standing for automatic frame sizing.
        /// </summary>
        private string OcpFrameFromInfo(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            int iSizeBreaker = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeBreakerFrame);
            if (iSizeBreaker == BreakerSize.Auto) // size automatically
            {
                return sSizeSameAsTrip;
            }
            else if (iSizeBreaker == BreakerSize.None) // None
            {
                return sSizeNone;
            }
            else
            {
                bool bUpsized = false;
                return WireAmpacity.GetAmpacity(
                    pli.InfoCircuitClassObject.GetString(CircuitFields.sxWireAmpacityBreakerFrame),doc,
                    "\"OCP Frame\" for this circuit", ref bUpsized).ToString();
            }
        }
        public List<string> OcpFrameItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;
                List<string> breakerFrame = new List<string>(model.breakerFrameSizeList);
                breakerFrame.Insert(0, sSizeSameAsTrip);
                breakerFrame.Insert(1, sSizeNone);

                string selectedItem = OcpFrameFromInfo(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => OcpFrameFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    breakerFrame.Insert(0, selectedItem);
                }
                OcpFrameSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;

                return breakerFrame;
            }
        }
        private string ocpFrameSelectedItem { get; set; }
        public string OcpFrameSelectedItem
        {
            get
            {
                return ocpFrameSelectedItem;
            }
            // Every set is saved, but only real user choices push frames to Revit.
            set
            {
                ocpFrameSelectedItem = value;
                SaveField(OcpFrameSave, value);
                RaisePropertyChanged("OcpFrameSelectedItem");
                if (value != EditMultiUtil.Varies && !IgnoreSave_UpdatingField)
                {
                    UpdateSelectedCircuitOcpFrame();
                }
            }
        }
        private void UpdateSelectedCircuitOcpFrame()
        {

            foreach (CircuitRow cr in oddCircuitsItemsSource)
            {
                if (cr.IsSelected)
                {
                    UpdateCircuitOcpFrame(cr);
                }
            }

            foreach (CircuitRow cr in evenCircuitsItemsSource)
            {
                if (cr.IsSelected)
                {
                    UpdateCircuitOcpFrame(cr);
                }
            }
        }
        /// <summary>
        /// Writes the breaker frame to Revit. Frame setting None, or "same as trip" with no trip
        /// breaker, gives a frame of 0. Otherwise the frame is the stored trip ampacity key
        /// ("same as trip") or the stored frame ampacity key, converted to a number.
        /// </summary>
        private void UpdateCircuitOcpFrame(CircuitRow cr)
        {
            // Only editable regular circuits get a frame. Placeholders, empty slots, feeders,
            // spaces and spares are left alone.
            if (cr.electricalSystem == null) return;
            if (cr.CircuitNumber < 0) return;
            if (Circuit.IsFeeder(cr.electricalSystem)) return;
            if (cr.electricalSystem.CircuitType != CircuitType.Circuit) return;//space or spare
            if (!cr.electricalSystem.IsEditable()) return;
            DMElementInfo info = ElementInfo.GetCircuitInfo(cr.electricalSystem);
            int iSizeBreaker = info.GetInt(CircuitFields.iSizeBreakerFrame);
            using (Transaction t = new Transaction(doc, "Circuit Edit: " + DescriptionText))
            {
                t.Start();
                if (iSizeBreaker == BreakerSize.None) // None
                {
                    cr.electricalSystem.Frame = 0;
                    t.Commit();
                    return;
                }
                if (iSizeBreaker == BreakerSize.Auto && info.GetInt(CircuitFields.iSizeBreaker) == BreakerSize.None)
                {//size automatically, and there is no breaker trip OCP, reset frame to none
                    cr.electricalSystem.Frame = 0;
                    t.Commit();
                    return;
                }

                string sxAmpacity = info.GetString(iSizeBreaker == BreakerSize.Auto ? CircuitFields.sxWireAmpacityBreaker : CircuitFields.sxWireAmpacityBreakerFrame);
                cr.electricalSystem.Frame = DMUtil.atof(sxAmpacity);


                t.Commit();
            }
        }

        private void OcpFrameInitValue(PanelListItem pli)
        {
            string val = OcpFrameFromInfo(pli);
            InitCircuitState_Add(pli.es, OcpFrameSave, val);
        }
        /// <summary>
        /// Same as OcpTripSave, but it writes the frame mode and frame ampacity key.
        /// </summary>
        private void OcpFrameSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            WireAmpacity wa;
            string newwire = "";
            int conductorsize = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductor);
            int conductorOption = -1;
            if (conductorsize == CircuitProperties.Auto)
            {
                conductorOption = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductorOption);
            }

            bool upsized = false;
            int iSizeBreaker = BreakerSize.UserSelect;
            if (value == sSizeSameAsTrip)
            {
                iSizeBreaker = BreakerSize.Auto;
            }
            else if (value == sSizeNone)
            {
                iSizeBreaker = BreakerSize.None;
            }
            if (model.wireAmpacityLabelToRecord.TryGetValue(value, out wa))
            {
                newwire = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(
                    wa.iAmpacity, doc,
                    false, true, false, conductorOption, "", ref upsized);
            }
            else
            {
                newwire = WireAmpacity.GetSxWireAmpacityFromAmpsExactMatch(
                    DMUtil.atoi(value), doc,
                    false, true, false, conductorOption, "", ref upsized);
            }
            pli.InfoCircuitClassObject.SetInt(CircuitFields.iSizeBreakerFrame, iSizeBreaker);
            pli.InfoCircuitClassObject.SetString(CircuitFields.sxWireAmpacityBreakerFrame, newwire);
            info.SaveDuringTransaction();

            DistributionEquipment.ResetCircuitUpsize(info);
        }

        //-------------------------------------------------------
        //---------- END OCP ------ -----------------------------
        //-------------------------------------------------------



        public bool FeederIsVisible
        {
            // The callout shows for any selection without spaces, feeders included.
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }
        /// <summary>
        /// Callouts cached per circuit, so getters comparing callouts across the selection do not
        /// rebuild them. ClearFeederCalloutCache removes entries after edits.
        /// </summary>
        private Dictionary<ElectricalSystem, FeederCalloutCacheClass> feederCalloutCache { get; set; }
        private class FeederCalloutCacheClass
        {
            public string sFeeder { get; set; }
            public string sConduitFill { get; set; }
        }
        /// <summary>
        /// Builds or returns the cached callout for one circuit. Feeders take the callout stored by
        /// the equipment that IsFeeder returns, at the circuit's one-based position in that
        /// equipment's feeder list; a circuit not found gives FindIndex -1, so index 0, which
        /// becomes 1. Other circuits use their own short wire callout. Only the long label and the
        /// conductor text are kept, and the conductor text is shown as conduit fill. A null item
        /// gets empty strings and is not cached.
        /// </summary>
        private FeederCalloutCacheClass GetFeederCalloutCache(PanelListItem pli)
        {
            if (feederCalloutCache == null)
            {
                feederCalloutCache = new Dictionary<ElectricalSystem, FeederCalloutCacheClass>();
            }
            if (pli == null)
            {
                FeederCalloutCacheClass ret = new FeederCalloutCacheClass();
                ret.sConduitFill = "";
                ret.sFeeder = "";
                return ret;
            }
            FeederCalloutCacheClass c;
            if (feederCalloutCache.TryGetValue(pli.es, out c))
            {
                return c;
            }
            c = new FeederCalloutCacheClass();

            string sShortLabel, sLonglLabel, sLabelWithoutVoltDrop, sLabelVarious, sLabelJustVoltDrop, sConductor, sConduitFill;
            FeederTagOptions fto = new FeederTagOptions(pli.es.BaseEquipment.Document);
            string d1, d2;
            bool revitCalloutOptionsMatch = false;
            DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(pli.es);
            if (Circuit.IsFeeder(pli.es, out FamilyInstance upstreamDistributionEquipment))
            {
                List<ElectricalSystem> upcs_es = DistributionEquipment.FindFeeders(upstreamDistributionEquipment);
                int index = upcs_es.FindIndex(f => f.Id == pli.es.Id) + 1;
                if (index < 1) index = 1;
                DistributionEquipment.GetFeederCalloutFromInfoComplete(
                    ElementInfo.GetPanelInfo(upstreamDistributionEquipment),
                    upstreamDistributionEquipment, index,
                    out sLonglLabel, out sShortLabel, out sLabelWithoutVoltDrop, fto,
                    out _, out sConductor, out double dWireAmpacity, out sLabelVarious,
                    out _, out d1, out d2, out sLabelJustVoltDrop, out _, out _, out _, out _, out _, out int _, out double _, out int _,
                    ref revitCalloutOptionsMatch);
            }
            else
            {
                Circuit.GetWireCalloutShort(pli.es, infoCircuit,
                out sLonglLabel, out sShortLabel, out sLabelWithoutVoltDrop, fto,
                out sConductor, out sLabelVarious, out _, out d1, out d2,
                ref revitCalloutOptionsMatch);
            }
            c.sFeeder = sLonglLabel;
            c.sConduitFill = sConductor;
            feederCalloutCache.Add(pli.es, c);
            return c;
        }
        /// <summary>
        /// Forgets the cached callouts of the given items. Spares are skipped.
        /// </summary>
        private void ClearFeederCalloutCache(List<PanelListItem> pli_list)
        {
            foreach (PanelListItem pli in pli_list)
            {
                if (IsSpare(pli))
                {
                    continue;
                }
                if (feederCalloutCache.ContainsKey(pli.es))
                {
                    feederCalloutCache.Remove(pli.es);
                }
            }
        }
        /// <summary>
        /// Callout of a real circuit. Spares, spaces and empty slots give "".
        /// </summary>
        private string GetFeeder(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            if (pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare)
            {
                return "";
            }
            FeederCalloutCacheClass fcc = GetFeederCalloutCache(pli);
            return fcc.sFeeder;
        }
        /// <summary>
        /// Shared long callout, or Varies. When the shared conductor is not "Custom" and no guarded
        /// update is running, reading this also writes each circuit's own generated callout into
        /// its custom-callout field. It does so one circuit at a time, by narrowing
        /// selectedCircuits to that item so that SaveField writes only there. The finally block
        /// restores the full selection even if a save throws.
        /// </summary>
        public string FeederText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                string wirecallout = GetFeeder(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetFeeder(x) == wirecallout))
                {
                    wirecallout = EditMultiUtil.Varies;
                }

                string selected_conductor = GetConductorFromInfo(FirstSelectedPanelListItem, out _);
                if (!SelectedCircuits.All(x => GetConductorFromInfo(x, out _) == selected_conductor))
                {
                    selected_conductor = EditMultiUtil.Varies;
                }

                if (selected_conductor != "Custom" && !IgnoreSave_UpdatingField)
                {
                    List<PanelListItem> allSelected = selectedCircuits;
                    try
                    {
                        foreach (PanelListItem pli in allSelected)
                        {
                            string feeder = GetFeeder(pli);
                            selectedCircuits = new List<PanelListItem>() { pli };
                            SaveField(CustomCalloutSave, feeder);
                        }
                    }
                    finally
                    {
                        selectedCircuits = allSelected;
                    }
                }
                return wirecallout;
            }
        }
        public bool VoltageDropIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return !AnyFeeders;
            }
        }
        /// <summary>
        /// Circuit voltage drop from its parameter, formatted as a percent, so 0.025 shows as
        /// 2.50%.
        /// </summary>
        private string GetVoltageDrop(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            if (pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare)
            {
                return "";
            }
            string voltageDrop = DMUtil.GetParamDouble(pli.es, DMP.DMEN_Circuit_VoltageDrop).ToString("P2");
            return voltageDrop;
        }
        public string VoltageDropText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                string voltageDrop = GetVoltageDrop(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetVoltageDrop(x) == voltageDrop))
                {
                    voltageDrop = EditMultiUtil.Varies;
                }

                return voltageDrop;
            }
        }
        /// <summary>
        /// Recomputes total voltage drop for each selected circuit in one transaction. Circuits or
        /// panels the user cannot edit are skipped. The result parameters are written only when
        /// every connected element is editable, but the circuit is updated in either case. Its
        /// stored fields are then reloaded, so later reads see the new values.
        /// </summary>
        private void UpdateVoltageDrop()
        {
            using (Transaction t = new Transaction(doc, "Updated panel"))
            {
                t.Start();
                foreach (PanelListItem pli in selectedCircuits)
                {
                    if (IsSpare(pli)) continue;
                    if (!pli.es.IsEditable()) continue;
                    double d1, d2, d3;
                    FamilyInstance fi = pli.es.BaseEquipment;
                    if (fi.IsEditable())
                    {
                        VoltageDrop.CalculateCircuitTotal(pli.es, pli.InfoCircuitClassObject.Info, fi, out d1, out d2, out d3);
                        if (Circuit.ElectricalSystem_Elements(pli.es).Cast<Element>().ToList().All(x=>x.IsEditable()))
                        {
                            DistributionEquipment.SetVoltageDropCircuitParameters(pli.es, d1, d3, d2, VoltageDrop.IsCircuitUpsized(pli.InfoCircuitClassObject.Info));
                        }
                        DistributionEquipment.UpdateCircuit(pli.es, fi, model.bRoomNameInCircuit, !model.IsDescriptionControlledByRevit, null, model.conductor_options);
                        pli.GetInfoCircuit(dictCircuitKeyList);
                    }
                }
                t.Commit();
            }
            RaisePropertyChanged("VoltageDropText");
            RaisePropertyChanged("VoltageDropTotalText");
        }
        /// <summary>
        /// Drops cached callouts, reruns circuit update for the selection in one transaction, then
        /// refreshes the callout text.
        /// </summary>
        private void RecalculateCircuits()
        {
            ClearFeederCalloutCache(SelectedCircuits);
            using (Transaction t = new Transaction(doc, "Updated panel"))
            {
                t.Start();
                foreach (PanelListItem pli in selectedCircuits)
                {
                    if (IsSpare(pli)) continue;
                    if (!pli.es.BaseEquipment.IsEditable()) continue;
                    if (!pli.es.IsEditable()) continue;
                    DistributionEquipment.UpdateCircuit(pli.es, pli.es.BaseEquipment, model.bRoomNameInCircuit, !model.IsDescriptionControlledByRevit, null, model.conductor_options);
                }
                t.Commit();
            }
            RaisePropertyChanged("FeederText");
        }

        /// <summary>
        /// Recomputes faults for each selected circuit's panel. A panel with several selected
        /// circuits is calculated once per circuit.
        /// </summary>
        private void UpdateFaults()
        {
            bool udontCare = false;
            using (Transaction t = new Transaction(doc, "Updated panel"))
            {
                t.Start();
                foreach (PanelListItem pli in selectedCircuits)
                {
                    if (IsSpare(pli)) continue;
                    if (!pli.es.BaseEquipment.IsEditable()) continue;
                    if (!pli.es.IsEditable()) continue;

                    Fault.Calculate(pli.es.BaseEquipment, true, ref udontCare);
                }
                t.Commit();
            }
            RaisePropertyChanged("FaultText");
        }


        public bool VoltageDropTotalIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return !AnyFeeders;
            }
        }
        private string GetVoltageDropTotal(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            if (pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare)
            {
                return "";
            }
            string voltageDrop = DMUtil.GetParamDouble(pli.es, DMP.DMEN_Circuit_VoltageDrop_Total).ToString("P2");
            return voltageDrop;
        }
        public string VoltageDropTotalText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                string voltageDrop = GetVoltageDropTotal(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetVoltageDropTotal(x) == voltageDrop))
                {
                    voltageDrop = EditMultiUtil.Varies;
                }
                return voltageDrop;
            }
        }
        public bool FaultIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return !AnyFeeders;
            }
        }
        /// <summary>
        /// Fault current text from the circuit parameter with " A" appended. A missing or empty
        /// value shows as "0 A".
        /// </summary>
        private string GetFault(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            if (pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare)
            {
                return "";
            }
            string voltageDrop = DMUtil.GetParamString(pli.es, DMP.DMET_Circuit_FaultAtDevice);
            if (string.IsNullOrEmpty(voltageDrop))
            {
                voltageDrop = "0";
            }
            voltageDrop = voltageDrop + " A";
            return voltageDrop;
        }
        public string FaultText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                string voltageDrop = GetFault(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetFault(x) == voltageDrop))
                {
                    voltageDrop = EditMultiUtil.Varies;
                }

                return voltageDrop;
            }
        }

        public bool ConductorIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return !AnyFeeders;
            }
        }
        /// <summary>
        /// Conductor label for one circuit, read from its stored info. When no conductor option
        /// matches the stored size, option and ampacity key, the first conductor is used. When the
        /// stored upsize reason is positive, it returns the USE_UPSIZE_OPTION marker and gives the
        /// upsized option's label through the out value, for callers to swap in.
        /// </summary>
        private string GetConductorFromInfo(PanelListItem pli, out string upsized_conductor_string)
        {
            upsized_conductor_string = "";
            DMElementInfo info = ElementInfo.GetCircuitInfo(pli.es);

            string sxWireAmpacityConductor = info.GetString(CircuitFields.sxWireAmpacityConductor);
            int iSizeConductorOption = info.GetInt(CircuitFields.iSizeConductorOption);
            int iSizeConductor = info.GetInt(CircuitFields.iSizeConductor);

            if (!model.conductor_options.FirstOrDefaultOption(out ConductorOption conductor, iSizeConductor, iSizeConductorOption, sxWireAmpacityConductor))
            {
                conductor = model.conductor_options.Conductors[0];
            }

            int iConductorUpsized = info.GetInt(CircuitFields.iConductorUpsized);
            if (conductor != null && iConductorUpsized > 0)
            {
                ConductorOption upsized_conductor = new ConductorOption(conductor);
                upsized_conductor.SetUpsize(iConductorUpsized,
                    model.conductor_options.GetAutoBasisLabel(iSizeConductorOption));
                upsized_conductor_string = upsized_conductor.LabelText;
                return USE_UPSIZE_OPTION;
            }
            else return conductor.LabelText;
        }
        /// <summary>
        /// Marker value returned in place of a label. It is never shown in the list.
        /// </summary>
        private string USE_UPSIZE_OPTION = "use upsize option";
        
        private ConductorOption GetConductorOption(PanelListItem pli)
        {
            string sxWireAmpacityConductor = pli.InfoCircuitClassObject.GetString(CircuitFields.sxWireAmpacityConductor);
            int iSizeConductorOption = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductorOption);
            int iSizeConductor = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductor);

            if (!model.conductor_options.FirstOrDefaultOption(out ConductorOption conductor, iSizeConductor, iSizeConductorOption, sxWireAmpacityConductor))
            {
                conductor = model.conductor_options.Conductors[0];
            }
            return conductor;
        }
        /// <summary>
        /// Copy of the matched conductor with the stored upsize applied, or null when the circuit
        /// is not upsized.
        /// </summary>
        private ConductorOption GetUpsizedConductor(PanelListItem pli)
        {
            ConductorOption conductor = GetConductorOption(pli);
            int iConductorUpsized = pli.InfoCircuitClassObject.GetInt(CircuitFields.iConductorUpsized);
            if (conductor != null && iConductorUpsized > 0)
            {
                int iSizeConductorOption = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductorOption);
                ConductorOption upsized_conductor = new ConductorOption(conductor);
                upsized_conductor.SetUpsize(iConductorUpsized,
                    model.conductor_options.GetAutoBasisLabel(iSizeConductorOption));
                return upsized_conductor;
            }
            else return null;
        }
        /// <summary>
        /// Resolves a list label. The circuit's own upsized option wins if its label matches;
        /// otherwise the option with that label is used; otherwise the first conductor is used and
        /// the result is false.
        /// </summary>
        private bool GetConductorFromLabel(PanelListItem pli, string sLabel, out ConductorOption conductor)
        {
            conductor = null;
            bool success = true;
            ConductorOption upsized_conductor = GetUpsizedConductor(pli);
            if (upsized_conductor != null && upsized_conductor.LabelText == sLabel)
            {
                conductor = upsized_conductor;
            }
            else if (!model.conductor_options.GetConductorFromLabel(sLabel, ref conductor))
            {
                conductor = model.conductor_options.Conductors.First();
                success = false;
            }
            return success;
        }
        /// <summary>
        /// Conductor choices from the model. When the selection is upsized, the upsized label
        /// replaces its basis conductor's entry, or goes first if the basis is not listed.
        /// Differing upsized labels collapse to "(Upsized, Varies)". Varies goes on top when the
        /// base choice differs.
        /// </summary>
        public List<string> ConductorItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;
                List<string> listConductor = new List<string>(model.conductor_options.GetLabels());

                string selectedItem = GetConductorFromInfo(FirstSelectedPanelListItem, out string upsized_conductor_string);
                foreach (PanelListItem pli in SelectedCircuits)
                {
                    if (GetConductorFromInfo(pli, out string upsized_test_string) != selectedItem)
                    {
                        selectedItem = EditMultiUtil.Varies;
                    }

                    if (upsized_conductor_string != upsized_test_string)
                    {
                        upsized_conductor_string = "(Upsized, " + EditMultiUtil.Varies + ")";
                    }
                }
                if (selectedItem == USE_UPSIZE_OPTION)
                {
                    selectedItem = upsized_conductor_string;
                    string basisLabel = GetUpsizedConductor(FirstSelectedPanelListItem)?.BasisLabel;
                    int bi = (String.IsNullOrEmpty(basisLabel) ? -1 : listConductor.IndexOf(basisLabel));
                    if (bi >= 0) listConductor[bi] = selectedItem; else listConductor.Insert(0, selectedItem);
                }


                if (selectedItem == EditMultiUtil.Varies)
                {
                    listConductor.Insert(0, selectedItem);
                }
                ConductorSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;
                return listConductor;
            }
        }
        private string conductorSelectedItem { get; set; }
        /// <summary>
        /// Choosing Custom turns on the custom-callout flags, Varies recomputes them from stored
        /// data, and any other conductor turns them off. Visibility of the dependent editors is
        /// refreshed afterwards. A user change then drops cached callouts and reruns voltage drop
        /// and faults.
        /// </summary>
        public string ConductorSelectedItem
        {
            get
            {
                return conductorSelectedItem;
            }
            set
            {
                conductorSelectedItem = value;
                // Default impedances are written before the conductor save, so the custom X and R
                // fields start from the circuit's computed values.
                if (value == "Custom" && !IgnoreSave_UpdatingField)
                {
                    SetDefaultXR();
                }

                SaveField(ConductorSave, value);
                if (value == "Custom")
                {
                    AllCustomCallouts = true;
                    AnyCustomCallouts = true;
                }
                else if (value == EditMultiUtil.Varies)
                {
                    AllCustomCallouts = SelectedCircuits.All(x => !IsSpare(x) && x.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductor) == Circuit.iSizeConductorCustom);
                    AnyCustomCallouts = SelectedCircuits.Any(x => !IsSpare(x) && x.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConductor) == Circuit.iSizeConductorCustom);
                }
                else
                {
                    AllCustomCallouts = false;
                    AnyCustomCallouts = false;
                }
                if (!IgnoreSave_UpdatingField)
                {
                    RaisePropertyChanged("NeutralIsVisible");
                    RaisePropertyChanged("GroundIsVisible");
                    RaisePropertyChanged("ConduitIsVisible");
                    RaisePropertyChanged("ConduitFillIsVisible");
                    RaisePropertyChanged("AmbientTempIsVisible");

                    RaisePropertyChanged("CustomCalloutIsVisible");
                    RaisePropertyChanged("CustomFeederIdIsVisible");
                    RaisePropertyChanged("CustomX1000IsVisible");
                    RaisePropertyChanged("CustomR1000IsVisible");
                }


                // Focuses the custom callout box and refreshes the custom fields that are about to
                // be edited.
                if (value == "Custom")
                {
                    CustomCalloutTextFocused = true;
                    RaisePropertyChanged("CustomX1000Text");
                    RaisePropertyChanged("CustomR1000Text");
                    RaisePropertyChanged("CustomCalloutText");
                }
                RaisePropertyChanged("ConductorSelectedItem");
                if (!IgnoreSave_UpdatingField)
                {
                    ClearFeederCalloutCache(SelectedCircuits);
                    RaisePropertyChanged("FeederText");
                    RaisePropertyChanged("ConduitFillText");
                    UpdateVoltageDrop();
                    UpdateFaults();
                }
            }
        }
        /// <summary>
        /// Stores fallback impedances for each selected circuit. Unlike SaveField, it does not skip
        /// spares or circuits the user cannot edit, and it saves through info.Save().
        /// </summary>
        private void SetDefaultXR()
        {
            foreach (PanelListItem pli in SelectedCircuits)
            {
                GetDefaultXR(pli, out double dDefaultX, out double dDefaultR);
                DMElementInfo info = pli.InfoCircuitClassObject.Info;
                pli.InfoCircuitClassObject.SetDouble(CircuitFields.dCustomX1000, dDefaultX);
                pli.InfoCircuitClassObject.SetDouble(CircuitFields.dCustomR1000, dDefaultR);
                info.Save();
            }
        }
        /// <summary>
        /// Impedance from the circuit's current calculation. A zero result is replaced by 0.05 for
        /// X and 1.0 for R, so the custom fields never start at zero.
        /// </summary>
        private void GetDefaultXR(PanelListItem pli, out double dX, out double dR)
        {
            bool foo = false;
            Circuit.GetCircuitImpedance(pli.es, ElementInfo.GetCircuitInfo(pli.es), out dX, out dR, ref foo);
            if (dX == 0.0)
            {
                dX = 0.05;
            }
            if (dR == 0.0)
            {
                dR = 1.0;
            }
        }
        /// <summary>
        /// Stores the displayed label, so an upsized circuit's initial value is its "(Upsized"
        /// label, which ConductorSave recognises.
        /// </summary>
        private void ConductorInitValue(PanelListItem pli)
        {
            string val, val2;
            val = GetConductorFromInfo(pli, out val2);
            if (val == USE_UPSIZE_OPTION)
            {
                val = val2;
            }
            InitCircuitState_Add(pli.es, ConductorSave, val);
        }
        /// <summary>
        /// Stores the size mode, option, ampacity key and upsize reason of the resolved conductor.
        /// The ampacity key is written only for a fixed conductor value, and is "" otherwise.
        /// Labels starting with "(Upsized" take the circuit's own upsized option.
        /// </summary>
        private void ConductorSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;

            ConductorOption conductor=null;
            if (value.StartsWith("(Upsized"))
            {
                conductor = GetUpsizedConductor(pli);
            }
            else
            {
                GetConductorFromLabel(pli, value, out conductor);
            }
            
            int iSizeConductor = conductor.SizeConductor;
            int iSizeConductorOption = conductor.SizeOption;
            string sxWireAmpacityConductor = "";
            int iConductorUpsized = (int)conductor.UpsizeReason;
            if (iSizeConductor == Circuit.iSizeConductorAutomatic)
            {
                iSizeConductorOption = conductor.SizeOption;
            }

            if (iSizeConductor == Circuit.iSizeConductorValue)
            {
                sxWireAmpacityConductor = conductor.Wire.sxWireAmpacity();
            }

            pli.InfoCircuitClassObject.SetInt(CircuitFields.iSizeConductorOption, iSizeConductorOption);
            pli.InfoCircuitClassObject.SetInt(CircuitFields.iSizeConductor, iSizeConductor);
            pli.InfoCircuitClassObject.SetString(CircuitFields.sxWireAmpacityConductor, sxWireAmpacityConductor);
            pli.InfoCircuitClassObject.SetInt(CircuitFields.iConductorUpsized, iConductorUpsized);
            info.SaveDuringTransaction();
        }
        /// <summary>
        /// Neutral, ground and conduit editors are hidden when any custom callout, space or feeder
        /// is selected.
        /// </summary>
        public bool NeutralIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyCustomCallouts) return false;
                return !AnyFeeders;
            }
        }
        /// <summary>
        /// Shows None whenever Revit counts no neutral on the circuit, whatever the stored setting.
        /// Otherwise it maps the stored mode to its label or shows the stored wire size name.
        /// </summary>
        private string GetNeutralFromInfo(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            int num = (pli.ExtraDataObject as CircuitRow).electricalSystem.NeutralConductorsNumber;
            if (num == 0) return sSizeNone;

            int iSizeNeutral = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeNeutral);
            string sxWireSizeNeutral = pli.InfoCircuitClassObject.GetString(CircuitFields.sxWireSizeNeutral);
            if (iSizeNeutral == CircuitProperties.Auto)
            {//size automatically
                return sNeutralSameAsPhase;
            }
            else if (iSizeNeutral == CircuitProperties.Double)
            {
                return sNeutralDoublePhase;
            }
            else if (iSizeNeutral == CircuitProperties.None)
            {
                return sSizeNone;
            }
            else return sxWireSizeNeutral;

        }
        /// <summary>
        /// Spares count as having a neutral, so they do not remove None from the list.
        /// </summary>
        private bool NeutralExistOnCircuit(PanelListItem pli)
        {
            if (IsSpare(pli)) return true;
            int num = (pli.ExtraDataObject as CircuitRow).electricalSystem.NeutralConductorsNumber;
            if (num == 0) return false;
            else return true;
        }
        /// <summary>
        /// "None" is offered only when every selected circuit has a neutral. Circuits without one
        /// already show None through GetNeutralFromInfo.
        /// </summary>
        public List<string> NeutralItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;
                List<string> phaseAndNuetral = new List<string>(model.wireSizes.Select(x => x.sName).ToList());
                phaseAndNuetral.Insert(0, sNeutralSameAsPhase);
                phaseAndNuetral.Insert(1, sNeutralDoublePhase);
                if(SelectedCircuits.All(x=>NeutralExistOnCircuit(x)))
                {
                    phaseAndNuetral.Insert(2, sSizeNone);
                }
                
                string selectedItem = GetNeutralFromInfo(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetNeutralFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    phaseAndNuetral.Insert(0, selectedItem);
                }
                NeutralSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;

                return phaseAndNuetral;
            }
        }
        private string neutralSelectedItem { get; set; }
        public string NeutralSelectedItem
        {
            get
            {
                return neutralSelectedItem;
            }
            set
            {
                neutralSelectedItem = value;
                SaveField(NeutralSave, value);
                RaisePropertyChanged("NeutralSelectedItem");
                if (!IgnoreSave_UpdatingField)
                {
                    ClearFeederCalloutCache(SelectedCircuits);
                    RaisePropertyChanged("FeederText");
                    RaisePropertyChanged("ConduitFillText");
                } 
            }
        }
        private void NeutralInitValue(PanelListItem pli)
        {
            string val = GetNeutralFromInfo(pli);
            InitCircuitState_Add(pli.es, NeutralSave, val);
        }
        /// <summary>
        /// Labels other than the fixed ones are looked up as wire size names in
        /// model.wireSizeLabelToRecord. The integer starting value is kept for that case, and the
        /// wire size name is stored.
        /// </summary>
        private void NeutralSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;

            int iSizeNeutral = 2;
            string sxWireSizeNeutral = "";
            if (value == sNeutralSameAsPhase)
            {
                iSizeNeutral = CircuitProperties.Auto;
            }
            else if (value == sNeutralDoublePhase)
            {
                iSizeNeutral = CircuitProperties.Double;
            }
            else if (value == sSizeNone)
            {
                iSizeNeutral = CircuitProperties.None;
            }
            else
            {
                var ws = model.wireSizeLabelToRecord[value];
                sxWireSizeNeutral = ws.sName;
            }

            pli.InfoCircuitClassObject.SetInt(CircuitFields.iSizeNeutral, iSizeNeutral);
            pli.InfoCircuitClassObject.SetString(CircuitFields.sxWireSizeNeutral, sxWireSizeNeutral);
            info.SaveDuringTransaction();
        }
        public bool GroundIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyCustomCallouts) return false;
                return !AnyFeeders;
            }
        }
        private string GetGroundFromInfo(PanelListItem pli)
        {

            if (IsSpare(pli)) return "";
            int iSizeGround = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeGround);
            string sxWireSizeGround = pli.InfoCircuitClassObject.GetString(CircuitFields.sxWireSizeGround);
            if (iSizeGround == CircuitProperties.Auto)
            {//size automatically
                return sSizeAutomatically;
            }
            else if (iSizeGround == CircuitProperties.InternalCircuitFeederCalloutService)
            {
                return sGroundService;
            }
            else if (iSizeGround == CircuitProperties.InternalCircuitFeederCalloutEquipment)
            {
                return sGroundEquipment;
            }
            else if (iSizeGround == CircuitProperties.None)
            {
                return sSizeNone;
            }
            else return sxWireSizeGround;
        }
        public List<string> GroundItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;

                List<string> ground = new List<string>(model.wireSizes.Select(x => x.sName).ToList());
                ground.Insert(0, sSizeAutomatically);
                ground.Insert(1, sGroundEquipment);
                ground.Insert(2, sGroundService);
                ground.Insert(3, sSizeNone);

                string selectedItem = GetGroundFromInfo(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetGroundFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    ground.Insert(0,selectedItem);
                }
                GroundSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;
                return ground;
            }
        }
        private string groundSelectedItem { get; set; }
        public string GroundSelectedItem
        {
            get
            {
                return groundSelectedItem;
            }
            set
            {
                groundSelectedItem = value;
                SaveField(GroundSave, value);
                RaisePropertyChanged("GroundSelectedItem");
                if (!IgnoreSave_UpdatingField)
                {
                    ClearFeederCalloutCache(SelectedCircuits);
                    RaisePropertyChanged("FeederText");
                    RaisePropertyChanged("ConduitFillText");
                }
            }
        }
        private void GroundInitValue(PanelListItem pli)
        {
            string val = GetGroundFromInfo(pli);
            InitCircuitState_Add(pli.es, GroundSave, val);
        }
        /// <summary>
        /// Same mapping as NeutralSave, plus the two code-rule grounding choices.
        /// </summary>
        private void GroundSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            int iSizeGround = 2;
            string sxWireSizeGround = "";
            if (value == sSizeAutomatically)
            {
                iSizeGround = CircuitProperties.Auto;
            }
            else if (value == sGroundService)
            {
                iSizeGround = CircuitProperties.InternalCircuitFeederCalloutService;
            }
            else if (value == sGroundEquipment)
            {
                iSizeGround = CircuitProperties.InternalCircuitFeederCalloutEquipment;
            }
            else if (value == sSizeNone)
            {
                iSizeGround = CircuitProperties.None;
            }
            else
            {
                var ws = model.wireSizeLabelToRecord[value];
                sxWireSizeGround = ws.sName;
            }
            pli.InfoCircuitClassObject.SetInt(CircuitFields.iSizeGround, iSizeGround);
            pli.InfoCircuitClassObject.SetString(CircuitFields.sxWireSizeGround, sxWireSizeGround);
            info.SaveDuringTransaction();
        }
        /// <summary>
        /// Labels for the two grounding-rule options. GroundSave matches these exact strings.
        /// </summary>
        private string sGroundEquipment
        {
            get => "NEC 250.122 Equipment";
        }
        private string sGroundService
        {
            get => "NEC 250.102 Service";
        }
        public bool ConduitIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyCustomCallouts) return false;
                return !AnyFeeders;
            }
        }
        private string GetConduitFromInfo(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            int iSizeConduit = pli.InfoCircuitClassObject.GetInt(CircuitFields.iSizeConduit);
            string sxConduitSize = pli.InfoCircuitClassObject.GetString(CircuitFields.sxConduitSize);
            if (iSizeConduit == CircuitProperties.Auto)
            {//size automatically
                return sSizeAutomatically;
            }
            else if (iSizeConduit == CircuitProperties.None)
            {
                return sSizeNone;
            }
            else return sxConduitSize;
        }
        public List<string> ConduitItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;
                List<string> conduitSizes = new List<string>(model.conduitSizes.Select(x => x.Name).ToList());
                conduitSizes.Insert(0, sSizeAutomatically);
                conduitSizes.Insert(1, sSizeNone);

                string selectedItem = GetConduitFromInfo(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetConduitFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    conduitSizes.Insert(0, selectedItem);
                }
                ConduitSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;
                return conduitSizes;
            }
        }
        
        private string conduitSelectedItem { get; set; }
        public string ConduitSelectedItem
        {
            get
            {
                return conduitSelectedItem;
            }
            set
            {
                conduitSelectedItem = value;
                SaveField(ConduitSave, value);
                RaisePropertyChanged("ConduitSelectedItem");
                if (!IgnoreSave_UpdatingField)
                {
                    ClearFeederCalloutCache(SelectedCircuits);
                    RaisePropertyChanged("FeederText");
                    RaisePropertyChanged("ConduitFillText");
                }
            }
        }
        private void ConduitInitValue(PanelListItem pli)
        {
            string val = GetConduitFromInfo(pli);
            InitCircuitState_Add(pli.es, ConduitSave, val);
        }
        private void ConduitSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            int iSizeConduit = 2;
            string sxConduitSize = "";
            if (value == sSizeAutomatically)
            {
                iSizeConduit = CircuitProperties.Auto;
            }
            else if (value == sSizeNone)
            {
                iSizeConduit = CircuitProperties.None;
            }
            else
            {
                var ms = model.conduitSizeLabelToRecord[value];
                sxConduitSize = ms.Name;
            }

            pli.InfoCircuitClassObject.SetInt(CircuitFields.iSizeConduit, iSizeConduit);
            pli.InfoCircuitClassObject.SetString(CircuitFields.sxConduitSize, sxConduitSize);
            info.SaveDuringTransaction();
        }



        public bool ConduitFillIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyCustomCallouts) return false;
                if (AnyFeeders) return false;
                return true;
            }
        }
        /// <summary>
        /// Conduit fill text is the conductor string cached with the callout.
        /// </summary>
        private string GetConduitFill(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            if (pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare)
            {
                return "";
            }
            FeederCalloutCacheClass fcc = GetFeederCalloutCache(pli);
            return fcc.sConduitFill;
        }
        public string ConduitFillText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                string conduitFill = GetConduitFill(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetConduitFill(x) == conduitFill))
                {
                    conduitFill = EditMultiUtil.Varies;
                }
                return conduitFill;
            }
        }




        public bool AmbientTempIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyCustomCallouts) return false;
                if (AnyFeeders) return false;
                return true;
            }
        }
        private bool ambientTempTextIsEnabled { get; set; }
        public bool AmbientTempTextIsEnabled
        {
            get => ambientTempTextIsEnabled;
            set
            {
                ambientTempTextIsEnabled = value;
                RaisePropertyChanged("AmbientTempTextIsEnabled");
            }
        }
        private bool ambientTempTextIsFocused { get; set; }
        /// <summary>
        /// Setting focus to its current value first writes the opposite and notifies, then writes
        /// the value and notifies again. The view therefore sees a change even on a repeated focus
        /// request. The set is ignored while the save guard is raised.
        /// </summary>
        public bool AmbientTempTextIsFocused
        {
            get => ambientTempTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (ambientTempTextIsFocused == value)
                {
                    ambientTempTextIsFocused = !value;
                    RaisePropertyChanged("AmbientTempTextIsFocused");
                }
                ambientTempTextIsFocused = value;
                RaisePropertyChanged("AmbientTempTextIsFocused");
            }
        }

        /// <summary>
        /// Returns Custom with the circuit's own temperature, or Default with the project
        /// temperature from InfoDoc. The temperature comes back as text through the out value.
        /// </summary>
        private string GetAmbientTemp(PanelListItem pli, out string dAmbientTemp)
        {
            if (IsSpare(pli))
            {
                dAmbientTemp = "";
                return "";
            }
            int iAmbientTemp = pli.InfoCircuitClassObject.GetInt(CircuitFields.iAmbientTemp);
            if (iAmbientTemp == Circuit.iAmbientTempCustom)
            {
                dAmbientTemp = pli.InfoCircuitClassObject.GetDouble(CircuitFields.dAmbientTemp).ToString();
                return "Custom";
            }
            dAmbientTemp = model.InfoDoc.GetDouble("dAmbientTemperature").ToString();
            return "Default";
        }
        /// <summary>
        /// Also sets the temperature text, which becomes Varies when temperatures differ, and
        /// enables the text only for Custom.
        /// </summary>
        public List<string> AmbientTempItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;
                List<string> listAmbientTemps = new List<string>() { "Default", "Custom" };

                string selectedItem = GetAmbientTemp(FirstSelectedPanelListItem, out string dAmbientTemp);
                foreach (PanelListItem pli in SelectedCircuits)
                {
                    if (GetAmbientTemp(pli, out string val) != selectedItem)
                    {
                        selectedItem = EditMultiUtil.Varies;
                    }
                    // The temperature text collapses to Varies independently of the mode.
                    if(dAmbientTemp!= val)
                    {
                        dAmbientTemp = EditMultiUtil.Varies;
                    }
                }
                if (selectedItem == EditMultiUtil.Varies)
                {
                    listAmbientTemps.Insert(0, EditMultiUtil.Varies);
                }
                AmbientTempSelectedItem = selectedItem;
                AmbientTempText = dAmbientTemp;
                AmbientTempTextIsEnabled = false;
                if (selectedItem == "Custom")
                {
                    AmbientTempTextIsEnabled = true;
                }
                IgnoreSave_UpdatingField = false;
                return listAmbientTemps;
            }
        }
        private string ambientTempText { get; set; }
        /// <summary>
        /// The text is saved on each set. Outside guarded updates, it also refreshes callouts,
        /// voltage drop and faults.
        /// </summary>
        public string AmbientTempText
        {
            get
            {
                return ambientTempText;
            }
            set
            {
                ambientTempText = value;
                RaisePropertyChanged("AmbientTempText");
                SaveField(AmbientTempTextSave, value);
                if (!IgnoreSave_UpdatingField)
                {
                    ClearFeederCalloutCache(SelectedCircuits);
                    RaisePropertyChanged("FeederText");
                    RaisePropertyChanged("ConduitFillText");
                    UpdateVoltageDrop();
                    UpdateFaults();
                }
            }
        }
        private string ambientTempSelectedItem { get; set; }
        /// <summary>
        /// Default disables the temperature box, Custom enables and focuses it, and Varies leaves
        /// it enabled.
        /// </summary>
        public string AmbientTempSelectedItem
        {
            get
            {
                return ambientTempSelectedItem;
            }
            set
            {
                ambientTempSelectedItem = value;
                SaveField(AmbientTempSave, value);
                if (value == "Default")
                {
                    AmbientTempTextIsEnabled = false;
                }
                else if (value == "Custom")
                {
                    AmbientTempTextIsEnabled = true;
                    AmbientTempTextIsFocused = true;
                }
                else
                {
                    AmbientTempTextIsEnabled = true;
                }
                RaisePropertyChanged("AmbientTempText");
                RaisePropertyChanged("AmbientTempSelectedItem");
                if (!IgnoreSave_UpdatingField)
                {
                    ClearFeederCalloutCache(SelectedCircuits);
                    RaisePropertyChanged("FeederText");
                    RaisePropertyChanged("ConduitFillText");
                    UpdateVoltageDrop();
                    UpdateFaults();
                }
            }
        }
        private void AmbientTempInitValue(PanelListItem pli)
        {
            string val, val2;
            val = GetAmbientTemp(pli, out val2);
            InitCircuitState_Add(pli.es, AmbientTempSave, val);
        }
        /// <summary>
        /// Any label other than Default, including Custom, stores the custom mode.
        /// </summary>
        private void AmbientTempSave(PanelListItem pli, string value)
        {
            int iAmbientTemp = Circuit.iAmbientTempCustom;
            if (value == "Default")
            {
                iAmbientTemp = Circuit.iAmbientTempDefault;
            }
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetInt(CircuitFields.iAmbientTemp, iAmbientTemp);
            info.SaveDuringTransaction();
        }
        /// <summary>
        /// Stores the displayed temperature text. Restoring Varies therefore writes back each
        /// circuit's shown value, including the project temperature for circuits set to Default.
        /// </summary>
        private void AmbientTempTextInitValue(PanelListItem pli)
        {
            string val;
            string val2 = GetAmbientTemp(pli, out val);
            InitCircuitState_Add(pli.es, AmbientTempTextSave, val);
        }
        private void AmbientTempTextSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetDouble(CircuitFields.dAmbientTemp, DMUtil.atof(value));
            info.SaveDuringTransaction();
        }
        /// <summary>
        /// Custom callout, feeder id and impedance editors show only when every selected circuit
        /// uses a custom callout; a mixed selection hides them.
        /// </summary>
        public bool CustomCalloutIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyFeeders) return false;
                if (AnyCustomCallouts == true && AllCustomCallouts == false) return false;
                if (AnyCustomCallouts == false) return false;
                return true;
            }
        }
        private bool customCalloutTextFocused { get; set; }
        public bool CustomCalloutTextFocused
        {
            get => customCalloutTextFocused;
            set
            {
                customCalloutTextFocused = value;
                RaisePropertyChanged("CustomCalloutTextFocused");
            }
        }
        private string GetCustomCallout(PanelListItem pli)
        {
            if (IsSpare(pli))
            {
                return "";
            }
            DMElementInfo info = ElementInfo.GetCircuitInfo(pli.es);
            return info.GetString(CircuitFields.sCustomFeeder);
        }
        /// <summary>
        /// Shared custom callout text, or Varies. Setting it saves the text as typed.
        /// </summary>
        public string CustomCalloutText
        {
            get
            {
                if (SelectedCircuits.Count == 0) return "";
                if (FirstSelectedPanelListItem == null) return "";
                IgnoreSave_UpdatingField = true;
                string returnValue = GetCustomCallout(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCustomCallout(x) == returnValue))
                {
                    returnValue = EditMultiUtil.Varies;
                }
                IgnoreSave_UpdatingField = false;
                return returnValue;
            }
            set
            {
                SaveField(CustomCalloutSave, value);
            }
        }
        private void CustomCalloutInitValue(PanelListItem pli)
        {
            string val = GetCustomCallout(pli);
            InitCircuitState_Add(pli.es, CustomCalloutSave, val);
        }
        private void CustomCalloutSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetString(CircuitFields.sCustomFeeder, value);
            info.SaveDuringTransaction();
        }

        // ----------------------------------------

        public bool CustomFeederIdIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyFeeders) return false;
                if (AnyCustomCallouts == true && AllCustomCallouts == false) return false;
                if (AnyCustomCallouts == false) return false;
                return true;
            }
        }
        private bool customFeederIdTextFocused { get; set; }
        public bool CustomFeederIdTextFocused
        {
            get => customFeederIdTextFocused;
            set
            {
                customFeederIdTextFocused = value;
                RaisePropertyChanged("CustomFeederIdTextFocused");
            }
        }
        private string GetCustomFeederId(PanelListItem pli)
        {
            if (IsSpare(pli))
            {
                return "";
            }
            return pli.InfoCircuitClassObject.GetString(CircuitFields.sCustomFeederId);
        }
        public string CustomFeederIdText
        {
            get
            {
                if (SelectedCircuits.Count == 0) return "";
                if (FirstSelectedPanelListItem == null) return "";
                IgnoreSave_UpdatingField = true;
                string returnValue = GetCustomFeederId(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCustomFeederId(x) == returnValue))
                {
                    returnValue = EditMultiUtil.Varies;
                }
                IgnoreSave_UpdatingField = false;
                return returnValue;
            }
            set
            {
                SaveField(CustomFeederIdSave, value);
            }
        }
        private void CustomFeederIdInitValue(PanelListItem pli)
        {
            string val = GetCustomFeederId(pli);
            InitCircuitState_Add(pli.es, CustomFeederIdSave, val);
        }
        private void CustomFeederIdSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetString(CircuitFields.sCustomFeederId, value);
            info.SaveDuringTransaction();
        }
        // ----------------------------------------
        public bool CustomX1000IsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyFeeders) return false;
                if (AnyCustomCallouts == true && AllCustomCallouts == false) return false;
                if (AnyCustomCallouts == false) return false;
                return true;
            }
        }
        private bool customX1000TextFocused { get; set; }
        public bool CustomX1000TextFocused
        {
            get => customX1000TextFocused;
            set
            {
                customX1000TextFocused = value;
                RaisePropertyChanged("CustomX1000TextFocused");
            }
        }
        private string GetCustomX1000(PanelListItem pli)
        {
            if (IsSpare(pli))
            {
                return "";
            }
            return pli.InfoCircuitClassObject.GetDouble(CircuitFields.dCustomX1000).ToString();
        }
        /// <summary>
        /// Setting strips the text to a positive number before saving, then reruns voltage drop and
        /// faults on every set.
        /// </summary>
        public string CustomX1000Text
        {
            get
            {
                if (SelectedCircuits.Count == 0) return "";
                if (FirstSelectedPanelListItem == null) return "";
                IgnoreSave_UpdatingField = true;
                string returnValue = GetCustomX1000(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCustomX1000(x) == returnValue))
                {
                    returnValue = EditMultiUtil.Varies;
                }
                IgnoreSave_UpdatingField = false;
                return returnValue;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                SaveField(CustomX1000Save, value);
                RaisePropertyChanged("CustomX1000Text");
                UpdateVoltageDrop();
                UpdateFaults();
            }
        }
        private void CustomX1000InitValue(PanelListItem pli)
        {
            string val = GetCustomX1000(pli);
            InitCircuitState_Add(pli.es, CustomX1000Save, val);
        }
        private void CustomX1000Save(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetDouble(CircuitFields.dCustomX1000, DMUtil.atof(value));
            info.SaveDuringTransaction();
        }

        // ----------------------------------------
        public bool CustomR1000IsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyFeeders) return false;
                if (AnyCustomCallouts == true && AllCustomCallouts == false) return false;
                if (AnyCustomCallouts == false) return false;
                return true;
            }
        }
        private bool customR1000TextFocused { get; set; }
        public bool CustomR1000TextFocused
        {
            get => customR1000TextFocused;
            set
            {
                customR1000TextFocused = value;
                RaisePropertyChanged("CustomR1000TextFocused");
            }
        }
        private string GetCustomR1000(PanelListItem pli)
        {
            if (IsSpare(pli))
            {
                return "";
            }
            return pli.InfoCircuitClassObject.GetDouble(CircuitFields.dCustomR1000).ToString();
        }
        public string CustomR1000Text
        {
            get
            {
                if (SelectedCircuits.Count == 0) return "";
                if (FirstSelectedPanelListItem == null) return "";
                IgnoreSave_UpdatingField = true;
                string returnValue = GetCustomR1000(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCustomR1000(x) == returnValue))
                {
                    returnValue = EditMultiUtil.Varies;
                }
                IgnoreSave_UpdatingField = false;
                return returnValue;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                SaveField(CustomR1000Save, value);
                RaisePropertyChanged("CustomR1000Text");
                UpdateVoltageDrop();
                UpdateFaults();
            }
        }
        private void CustomR1000InitValue(PanelListItem pli)
        {
            string val = GetCustomR1000(pli);
            InitCircuitState_Add(pli.es, CustomR1000Save, val);
        }
        private void CustomR1000Save(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetDouble(CircuitFields.dCustomR1000, DMUtil.atof(value));
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// The label carries the abbreviation of the project's length display unit.
        /// </summary>
        public string CircuitLengthLabel
        {
            get
            {
                FormatOptions formatOptions = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
                DMUnitType utdLength = DmUnitUtils.ForgeTypeIdToDmUnitType(formatOptions.GetUnitTypeId());
                return "Circuit Length (" + DmUnitUtils.GetAbbreviation(utdLength) + "):";
            }
        }
        public bool CircuitLengthIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyFeeders) return false;
                return true;
            }
        }
        private bool circuitLengthTextIsEnabled { get; set; }
        public bool CircuitLengthTextIsEnabled
        {
            get => circuitLengthTextIsEnabled;
            set
            {
                circuitLengthTextIsEnabled = value;
                RaisePropertyChanged("CircuitLengthTextIsEnabled");
            }
        }
        private bool circuitLengthTextIsFocused { get; set; }
        public bool CircuitLengthTextIsFocused
        {
            get => circuitLengthTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (circuitLengthTextIsFocused == value)
                {
                    circuitLengthTextIsFocused = !value;
                    RaisePropertyChanged("CircuitLengthTextIsFocused");
                }
                circuitLengthTextIsFocused = value;
                RaisePropertyChanged("CircuitLengthTextIsFocused");
            }
        }
        /// <summary>
        /// Returns one circuit's method label, its length as Revit-formatted text, and the raw
        /// length. A circuit set to Default follows its panel's method and angle, and a panel set
        /// to Default follows the project's. Fixed returns the stored length. An unrecognised
        /// method gives an empty label and zero length.
        /// </summary>
        private string GetCircuitLength(PanelListItem pli, out string sCircuitLength)
        {
            return GetCircuitLength(pli, out sCircuitLength, out _);
        }
        private string GetCircuitLength(PanelListItem pli, out string sCircuitLength, out double dLengthFeet)
        {
            if (IsSpare(pli))
            {
                sCircuitLength = "";
                dLengthFeet = 0;
                return "";
            }

            int iCircuitDistanceMethod = pli.InfoCircuitClassObject.GetInt(CircuitFields.iCircuitDistanceMethod);

            string method = "";
            double dBuildingAngle = 0.0;
            double dLength = 0.0;

            DMElementInfo panelInfo = ElementInfo.GetPanelInfo(pli.es.BaseEquipment);
            int panelMethod = panelInfo.GetInt("iCircuitDistanceMethod");

            switch (iCircuitDistanceMethod)
            {
                case CircuitDistanceMethod.Default:
                    {
                        dBuildingAngle = panelInfo.GetDouble("dCircuitBuildingAngle");
                        if (panelMethod == CircuitDistanceMethod.Default)
                        {
                            panelMethod = model.InfoDoc.GetInt("iCircuitDistanceMethod");
                            dBuildingAngle = model.InfoDoc.GetDouble("dBuildingAngle");
                        }
                        method = "Default";
                        dLength = Circuit.CalculateCircuitLength(pli.es, panelMethod, dBuildingAngle);
                        break;
                    }
                case CircuitDistanceMethod.CircuitDistanceMethodMinkowski:
                    {
                        dBuildingAngle = pli.InfoCircuitClassObject.GetDouble(CircuitFields.dBuildingAngle);
                        method = "Right angles";
                        dLength = Circuit.CalculateCircuitLength(pli.es, iCircuitDistanceMethod, dBuildingAngle);
                        break;
                    }
                case CircuitDistanceMethod.Fixed:
                    {
                        method = "Fixed";
                        dLength = pli.InfoCircuitClassObject.GetDouble(CircuitFields.dCircuitLength);
                        break;
                    }
                case CircuitDistanceMethod.CircuitDistanceMethodEuclidean:
                    {
                        dBuildingAngle = 0.0;
                        method = "Straight line";
                        dLength = Circuit.CalculateCircuitLength(pli.es, iCircuitDistanceMethod, dBuildingAngle);
                        break;
                    }
                case CircuitDistanceMethod.RevitCalculatedLength:
                    {
                        dBuildingAngle = 0.0;
                        method = "Revit calculated length";
                        dLength = Circuit.CalculateCircuitLength(pli.es, iCircuitDistanceMethod, dBuildingAngle);
                        break;
                    }

            }
            sCircuitLength = ConduitSize.GetLengthAsRevitString(doc, dLength);
            dLengthFeet = dLength;
            return method;

        }
        /// <summary>
        /// Label for the Default entry. It reads "Default (Use project options setting)" when every
        /// non-spare circuit's panel defers to the project, "Default (Use upstream distribution
        /// equipment)" when every panel has its own method, Varies when these are mixed, and
        /// "Default ()" when only spares are selected.
        /// </summary>
        private string getDefaultCircuitDistanceMethod()
        {
            string defaultMethod = "";
            foreach (PanelListItem pli in SelectedCircuits)
            {
                if (IsSpare(pli))
                {
                    continue;
                }
                DMElementInfo panelInfo = ElementInfo.GetPanelInfo(pli.es.BaseEquipment);
                if (panelInfo.GetInt("iCircuitDistanceMethod") == CircuitDistanceMethod.Default)
                {
                    if (defaultMethod == "")
                    {
                        defaultMethod = sUseProjectOptions;
                    }
                    else if (defaultMethod != sUseProjectOptions)
                    {
                        defaultMethod = EditMultiUtil.Varies;
                    }
                }
                else
                {
                    if (defaultMethod == "")
                    {
                        defaultMethod = sUseUpstreamDE;
                    }
                    else if (defaultMethod != sUseUpstreamDE)
                    {
                        defaultMethod = EditMultiUtil.Varies;
                    }
                }
            }
            return "Default (" + defaultMethod + ")";
        }
        /// <summary>
        /// Also sets the length text and enables it only for Fixed. A stored Default is shown as
        /// the full Default label, which CircuitLengthSave maps back to Default because it matches
        /// no other choice.
        /// </summary>
        public List<string> CircuitLengthItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;
                string sDefaultCircuitDistanceMethod = getDefaultCircuitDistanceMethod();
                List<string> circuitDistanceMethods = new List<string>() {
                    sDefaultCircuitDistanceMethod,
                    "Straight line", "Right angles",
                    "Revit calculated length",
                    "Fixed" };

                string selectedItem = GetCircuitLength(FirstSelectedPanelListItem, out string val);
                foreach (PanelListItem pli in SelectedCircuits)
                {
                    if (GetCircuitLength(pli, out string val2) != selectedItem)
                    {
                        selectedItem = EditMultiUtil.Varies;
                    }
                    if (val != val2)
                    {
                        val = EditMultiUtil.Varies;
                    }
                }
                if (selectedItem == EditMultiUtil.Varies)
                {
                    circuitDistanceMethods.Insert(0, EditMultiUtil.Varies);
                }
                // Any Default selection shows the full label, so it matches the first list entry.
                if (selectedItem.Contains("Default"))
                {
                    selectedItem = sDefaultCircuitDistanceMethod;
                }
                CircuitLengthSelectedItem = selectedItem;
                CircuitLengthText = val;
                CircuitLengthTextIsEnabled = false;
                if (selectedItem == "Fixed")
                {
                    CircuitLengthTextIsEnabled = true;
                }

                IgnoreSave_UpdatingField = false;
                return circuitDistanceMethods;
            }
        }
        private string circuitLengthText { get; set; }
        /// <summary>
        /// Negative signs are removed before the text is saved as the fixed length. A user change
        /// recalculates circuits, voltage drop and faults, and refreshes the conductor list.
        /// </summary>
        public string CircuitLengthText
        {
            get
            {
                return circuitLengthText;
            }
            set
            {
                value = DMUtil.StripNegativeSign(value);
                circuitLengthText = value;
                RaisePropertyChanged("CircuitLengthText");
                SaveField(CircuitLengthTextSave, value);
                if (!IgnoreSave_UpdatingField)
                {
                    RecalculateCircuits();
                    UpdateVoltageDrop();
                    UpdateFaults();
                    RaisePropertyChanged("ConductorItemSource");
                }
                RaisePropertyChanged("ActualLengthText");
            }
        }
        
        private string circuitLengthSelectedItem { get; set; }
        /// <summary>
        /// Re-entry guard for the lazy getter below.
        /// </summary>
        private bool _resolvingCircuitLength;
        /// <summary>
        /// On first read the getter computes the selection by running CircuitLengthItemSource,
        /// swallows any error, and restores the save guard to its earlier state.
        /// </summary>
        public string CircuitLengthSelectedItem
        {
            get
            {
                if (circuitLengthSelectedItem == null && !_resolvingCircuitLength)
                {
                    _resolvingCircuitLength = true;
                    bool prev = IgnoreSave_UpdatingField;
                    try
                    {
                        // Force the item source to compute the initial (possibly "Varies") selection.
                        try { var _ = CircuitLengthItemSource; } catch { }
                    }
                    finally
                    {
                        IgnoreSave_UpdatingField = prev;
                        _resolvingCircuitLength = false;
                    }
                }
                return circuitLengthSelectedItem;
            }
            set
            {
                // Switching to right angles first saves the angle currently shown. For other
                // methods that is the panel or project default, so the circuit keeps it as its own
                // angle.
                if (value == "Right angles")
                {
                    SaveField(BuildingAngleSave, BuildingAngleText);
                }
                circuitLengthSelectedItem = value;
                SaveField(CircuitLengthSave, value);
                RaisePropertyChanged("BuildingAngleIsEnabled");
                // Switching to Fixed saves the length currently shown as the fixed length, so the
                // circuit keeps its last computed length; the text box is then enabled and
                // focused.
                if (value == "Fixed")
                {
                    SaveField(CircuitLengthTextSave, circuitLengthText);
                    if (!IgnoreSave_UpdatingField)
                    {
                        RecalculateCircuits();
                        UpdateVoltageDrop();
                        UpdateFaults();
                        RaisePropertyChanged("ConductorItemSource");
                    }
                    CircuitLengthTextIsEnabled = true;
                    CircuitLengthTextIsFocused = true;
                }
                else if (value == EditMultiUtil.Varies)
                {

                    CircuitLengthTextIsEnabled = false;
                }
                else
                {
                    // For computed methods the text shows the shared computed length, or Varies.
                    CircuitLengthTextIsEnabled = false;
                    if (!IgnoreSave_UpdatingField)
                    {
                        string val = GetCircuitLength(FirstSelectedPanelListItem, out string val2);
                        foreach (PanelListItem pli in SelectedCircuits)
                        {
                            GetCircuitLength(pli, out string val3);
                            if (val2 != val3)
                            {
                                val2 = EditMultiUtil.Varies;
                            }
                        }
                        circuitLengthText = val2;
                    }
                }

                if (!IgnoreSave_UpdatingField)
                {
                    RecalculateCircuits();
                    UpdateVoltageDrop();
                    UpdateFaults();
                    RaisePropertyChanged("ConductorItemSource");
                }
                RaisePropertyChanged("CircuitLengthText");
                RaisePropertyChanged("CircuitLengthSelectedItem");
                if (!IgnoreSave_UpdatingField)
                {
                    RaisePropertyChanged("ActualLengthText");
                    RaisePropertyChanged("BuildingAngleText");
                }
            }
        }
        private void CircuitLengthInitValue(PanelListItem pli)
        {
            string val, val2;
            val = GetCircuitLength(pli, out val2);
            InitCircuitState_Add(pli.es, CircuitLengthSave, val);
        }
        /// <summary>
        /// Unrecognised labels, including the full Default label and the stored "Default" init
        /// value, map to the Default method.
        /// </summary>
        private void CircuitLengthSave(PanelListItem pli, string value)
        {
            int iCircuitDistanceMethod = CircuitDistanceMethod.Default;
            if (value == "Right angles")
            {
                iCircuitDistanceMethod = CircuitDistanceMethod.CircuitDistanceMethodMinkowski;
            }
            else if (value == "Straight line")
            {
                iCircuitDistanceMethod = CircuitDistanceMethod.CircuitDistanceMethodEuclidean;
            }
            else if (value == "Revit calculated length")
            {
                iCircuitDistanceMethod = CircuitDistanceMethod.RevitCalculatedLength;
            }
            else if (value == "Fixed")
            {
                iCircuitDistanceMethod = CircuitDistanceMethod.Fixed;
            }
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetInt(CircuitFields.iCircuitDistanceMethod, iCircuitDistanceMethod);
            info.SaveDuringTransaction();
        }
        private void CircuitLengthTextInitValue(PanelListItem pli)
        {
            string val, val2;
            val = GetCircuitLength(pli, out val2);
            InitCircuitState_Add(pli.es, CircuitLengthTextSave, val2);
        }
        /// <summary>
        /// Parses the text in project units through ConduitSize.TryParseLength, falling back to a
        /// plain number.
        /// </summary>
        private void CircuitLengthTextSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            if (!ConduitSize.TryParseLength(doc, value, out double dCircuitLength))
            {
                dCircuitLength = DMUtil.atof(value);
            }
            pli.InfoCircuitClassObject.SetDouble(CircuitFields.dCircuitLength, dCircuitLength);
            info.SaveDuringTransaction();
        }
        /// <summary>
        /// Refreshes the shown length after a setting that changes it, then, outside guarded
        /// updates, reruns circuits, voltage drop and faults.
        /// </summary>
        private void CalulateAndUpdateCircuitLength()
        {
            string val = GetCircuitLength(FirstSelectedPanelListItem, out string val2);
            foreach (PanelListItem pli in SelectedCircuits)
            {
                GetCircuitLength(pli, out string val3);
                if (val2 != val3)
                {
                    val2 = EditMultiUtil.Varies;
                }
            }
            circuitLengthText = val2;
            if (!IgnoreSave_UpdatingField)
            {
                RecalculateCircuits();
                UpdateVoltageDrop();
                UpdateFaults();
                RaisePropertyChanged("ConductorItemSource");
            }
            RaisePropertyChanged("CircuitLengthText");
            RaisePropertyChanged("ActualLengthText");
        }
        public string ActualLengthLabel
        {
            get
            {
                FormatOptions formatOptions = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
                DMUnitType utdLength = DmUnitUtils.ForgeTypeIdToDmUnitType(formatOptions.GetUnitTypeId());
                return "Actual Length (" + DmUnitUtils.GetAbbreviation(utdLength) + "):";
            }
        }
        public bool ActualLengthIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyFeeders) return false;
                return true;
            }
        }
        /// <summary>
        /// Fixed length plus make-up. A stored length of 100 with whole-circuit make-up 10 and 4
        /// connected elements at 2 each gives 118, formatted in project units.
        /// </summary>
        private string GetActualLength(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            if (pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare)
            {
                return "";
            }
            double dLength = pli.InfoCircuitClassObject.GetDouble(CircuitFields.dCircuitLength);
            dLength += Circuit.GetCircuitMakeupLengthWholeCircuit(pli.es, pli.es.BaseEquipment);
            dLength += Circuit.ElectricalSystem_Elements(pli.es).Size * Circuit.GetCircuitMakeupLengthEachDevice(pli.es, pli.es.BaseEquipment);

            return ConduitSize.GetLengthAsRevitString(doc, dLength);
        }
        /// <summary>
        /// For computed methods the length text already is the actual length, so it is returned
        /// directly. Only Fixed adds make-up, through GetActualLength.
        /// </summary>
        public string ActualLengthText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                if (CircuitLengthText == EditMultiUtil.Varies)
                {
                    return EditMultiUtil.Varies;
                }
                else if (CircuitLengthSelectedItem != "Fixed")
                {
                    return CircuitLengthText;
                }
                string actualLength = GetActualLength(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetActualLength(x) == actualLength))
                {
                    actualLength = EditMultiUtil.Varies;
                }
                return actualLength;
            }
        }
        public bool BuildingAngleIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyFeeders) return false;
                return true;
            }
        }
        /// <summary>
        /// Angle editing is enabled only for the right-angles method.
        /// </summary>
        public bool BuildingAngleIsEnabled => CircuitLengthSelectedItem == "Right angles";
        private string GetBuildingAngle(PanelListItem pli)
        {
            if (IsSpare(pli))
            {
                return "";
            }
            int iCircuitDistanceMethod = pli.InfoCircuitClassObject.GetInt(CircuitFields.iCircuitDistanceMethod);
            if (iCircuitDistanceMethod != CircuitDistanceMethod.CircuitDistanceMethodMinkowski)//strange but right angles uses the circuit building angle, the others show the default.
            {
                DMElementInfo panelInfo = ElementInfo.GetPanelInfo(pli.es.BaseEquipment);
                int panelMethod = panelInfo.GetInt("iCircuitDistanceMethod");
                double dBuildingAngle = panelInfo.GetDouble("dCircuitBuildingAngle");
                if (panelMethod == CircuitDistanceMethod.Default)
                {
                    DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(pli.es.BaseEquipment);
                    panelMethod = documentInfo.GetInt("iCircuitDistanceMethod");
                    dBuildingAngle = documentInfo.GetDouble("dBuildingAngle");
                }
                return dBuildingAngle.ToString("0.##");
            }
            return pli.InfoCircuitClassObject.GetDouble(CircuitFields.dBuildingAngle).ToString("0.##");
        }
        /// <summary>
        /// Saving the angle refreshes the computed length unless the value is Varies or the set is
        /// guarded.
        /// </summary>
        public string BuildingAngleText
        {
            get
            {
                if (SelectedCircuits.Count == 0) return "";
                if (FirstSelectedPanelListItem == null) return "";
                IgnoreSave_UpdatingField = true;
                string returnValue = GetBuildingAngle(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetBuildingAngle(x) == returnValue))
                {
                    returnValue = EditMultiUtil.Varies;
                }
                IgnoreSave_UpdatingField = false;
                return returnValue;
            }
            set
            {
                SaveField(BuildingAngleSave, value);
                RaisePropertyChanged("CircuitLengthText");
                RaisePropertyChanged("ActualLengthText");
                if (value != EditMultiUtil.Varies && !IgnoreSave_UpdatingField)
                {
                    CalulateAndUpdateCircuitLength();
                }
            }
        }
        private void BuildingAngleInitValue(PanelListItem pli)
        {
            string val = GetBuildingAngle(pli);
            InitCircuitState_Add(pli.es, BuildingAngleSave, val);
        }
        private void BuildingAngleSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetDouble(CircuitFields.dBuildingAngle, DMUtil.atof(value));
            info.SaveDuringTransaction();
        }
        public string CircuitMakeupLabel
        {
            get
            {
                FormatOptions formatOptions = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
                DMUnitType utdLength = DmUnitUtils.ForgeTypeIdToDmUnitType(formatOptions.GetUnitTypeId());
                return "Wire Make-Up (" + DmUnitUtils.GetAbbreviation(utdLength) + "):";
            }
        }
        public bool CircuitMakeupIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyFeeders) return false;
                return true;
            }
        }
        private bool circuitMakeupTextIsEnabled { get; set; }
        public bool CircuitMakeupTextIsEnabled
        {
            get => circuitMakeupTextIsEnabled;
            set
            {
                circuitMakeupTextIsEnabled = value;
                RaisePropertyChanged("CircuitMakeupTextIsEnabled");
            }
        }
        private bool circuitMakeupTextIsFocused { get; set; }
        public bool CircuitMakeupTextIsFocused
        {
            get => circuitMakeupTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (circuitMakeupTextIsFocused == value)
                {
                    circuitMakeupTextIsFocused = !value;
                    RaisePropertyChanged("CircuitMakeupTextIsFocused");
                }
                circuitMakeupTextIsFocused = value;
                RaisePropertyChanged("CircuitMakeupTextIsFocused");
            }
        }
        private string GetCircuitMakeup(PanelListItem pli, out string sCircuitMakeup)
        {
            return GetCircuitMakeup(pli, out sCircuitMakeup, out _);
        }
        /// <summary>
        /// Make-up length for one circuit. Default follows the panel's make-up, and a panel set to
        /// Default follows the project's dCircuitMakeupLength. Custom uses the circuit's own value.
        /// </summary>
        private string GetCircuitMakeup(PanelListItem pli, out string sCircuitMakeup,out double dMakeupFeet)
        {
            if (IsSpare(pli))
            {
                sCircuitMakeup = "";
                dMakeupFeet = 0;
                return "";
            }
            int iCircuitMakeup = pli.InfoCircuitClassObject.GetInt(CircuitFields.iCircuitMakeup);
            double dMakeup = 0.0;
            if (iCircuitMakeup == Circuit.iCircuitMakeupDefault)
            {
                DMElementInfo panelInfo = ElementInfo.GetPanelInfo(pli.es.BaseEquipment);
                if (panelInfo.GetInt("iCircuitMakeup") == Circuit.iCircuitMakeupDefault)
                {
                    dMakeup = model.InfoDoc.GetDouble("dCircuitMakeupLength");
                    sCircuitMakeup = ConduitSize.GetLengthAsRevitString(doc, dMakeup);
                    dMakeupFeet = dMakeup;
                }
                else
                {
                    dMakeup = panelInfo.GetDouble("dCircuitMakeup");
                    sCircuitMakeup = ConduitSize.GetLengthAsRevitString(doc, dMakeup);
                    dMakeupFeet = dMakeup;
                }
                return "Default";
            }
            dMakeup = pli.InfoCircuitClassObject.GetDouble(CircuitFields.dCircuitMakeup);
            sCircuitMakeup = ConduitSize.GetLengthAsRevitString(doc, dMakeup);
            dMakeupFeet = dMakeup;
            return "Custom";
        }
        /// <summary>
        /// Same Default-label rule as getDefaultCircuitDistanceMethod, applied to the panels'
        /// make-up setting.
        /// </summary>
        private string GetCircuitMakeupDefault()
        {
            string defaultMethod = "";
            foreach (PanelListItem pli in SelectedCircuits)
            {
                if (IsSpare(pli))
                {
                    continue;
                }
                DMElementInfo panelInfo = ElementInfo.GetPanelInfo(pli.es.BaseEquipment);
                if (panelInfo.GetInt("iCircuitMakeup") == Circuit.iCircuitMakeupDefault)
                {
                    if (defaultMethod == "")
                    {
                        defaultMethod = sUseProjectOptions;
                    }
                    else if (defaultMethod != sUseProjectOptions)
                    {
                        defaultMethod = EditMultiUtil.Varies;
                    }
                }
                else
                {
                    if (defaultMethod == "")
                    {
                        defaultMethod = sUseUpstreamDE;
                    }
                    else if (defaultMethod != sUseUpstreamDE)
                    {
                        defaultMethod = EditMultiUtil.Varies;
                    }
                }
            }
            return "Default (" + defaultMethod + ")";
        }
        /// <summary>
        /// Also sets the make-up text and enables it only for Custom.
        /// </summary>
        public List<string> CircuitMakeupItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;
                string sDefaultCircuitMakeup = GetCircuitMakeupDefault();
                List<string> listCircuitMakeup = new List<string>() { sDefaultCircuitMakeup, "Custom" };

                string selectedItem = GetCircuitMakeup(FirstSelectedPanelListItem, out string val);
                foreach (PanelListItem pli in SelectedCircuits)
                {
                    if (GetCircuitMakeup(pli, out string val2) != selectedItem)
                    {
                        selectedItem = EditMultiUtil.Varies;
                    }
                    if (val != val2)
                    {
                        val = EditMultiUtil.Varies;
                    }
                }
                if (selectedItem == EditMultiUtil.Varies)
                {
                    listCircuitMakeup.Insert(0, EditMultiUtil.Varies);
                }
                if (selectedItem.Contains("Default"))
                {
                    selectedItem = sDefaultCircuitMakeup;
                }
                CircuitMakeupSelectedItem = selectedItem;
                CircuitMakeupText = val;
                CircuitMakeupTextIsEnabled = false;
                if (selectedItem == "Custom")
                {
                    CircuitMakeupTextIsEnabled = true;
                }
                IgnoreSave_UpdatingField = false;
                return listCircuitMakeup;
            }
        }
        private string circuitMakeupText { get; set; }
        public string CircuitMakeupText
        {
            get
            {
                return circuitMakeupText;
            }
            set
            {
                value = DMUtil.StripNegativeSign(value);
                circuitMakeupText = value;
                RaisePropertyChanged("CircuitMakeupText");
                SaveField(CircuitMakeupTextSave, value);
                if (!IgnoreSave_UpdatingField)
                {
                    CalulateAndUpdateCircuitLength();
                }
            }
        }
        private string circuitMakeupSelectedItem { get; set; }
        /// <summary>
        /// The text box stays enabled for every choice; Custom also focuses it.
        /// </summary>
        public string CircuitMakeupSelectedItem
        {
            get
            {
                return circuitMakeupSelectedItem;
            }
            set
            {
                circuitMakeupSelectedItem = value;
                SaveField(CircuitMakeupSave, value);
                if (value == "Custom")
                {
                    CircuitMakeupTextIsEnabled = true;
                    CircuitMakeupTextIsFocused = true;
                }
                else
                {
                    CircuitMakeupTextIsEnabled = true;
                }
                RaisePropertyChanged("CircuitMakeupText");
                RaisePropertyChanged("CircuitMakeupSelectedItem");
                if (!IgnoreSave_UpdatingField)
                {
                    CalulateAndUpdateCircuitLength();
                }
            }
        }
        private void CircuitMakeupInitValue(PanelListItem pli)
        {
            string val, val2;
            val = GetCircuitMakeup(pli, out val2);
            InitCircuitState_Add(pli.es, CircuitMakeupSave, val);
        }
        /// <summary>
        /// Any label containing Default stores the default mode; all others store custom.
        /// </summary>
        private void CircuitMakeupSave(PanelListItem pli, string value)
        {
            int iCircuitMakeup = Circuit.iCircuitMakeupCustom;
            if (value.Contains("Default"))
            {
                iCircuitMakeup = Circuit.iCircuitMakeupDefault;
            }
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetInt(CircuitFields.iCircuitMakeup, iCircuitMakeup);
            info.SaveDuringTransaction();
        }
        private void CircuitMakeupTextInitValue(PanelListItem pli)
        {
            string val, val2;
            val = GetCircuitMakeup(pli, out val2);
            InitCircuitState_Add(pli.es, CircuitMakeupTextSave, val2);
        }
        private void CircuitMakeupTextSave(PanelListItem pli, string value)
        {
            if(!ConduitSize.TryParseLength(doc, value, out double dCircuitMakeup))
            {
                dCircuitMakeup = DMUtil.atof(value);
            }
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetDouble(CircuitFields.dCircuitMakeup, dCircuitMakeup);
            info.SaveDuringTransaction();
        }
        public bool CircuitMakeupEachDeviceIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyFeeders) return false;
                return true;
            }
        }
        /// <summary>
        /// Maps the stored value to Default, Yes or No. Spares and unknown values give Default.
        /// </summary>
        private string GetCircuitMakeupEachDevice(PanelListItem pli)
        {
            if (IsSpare(pli)) return "Default";
            int val = pli.InfoCircuitClassObject.GetInt(CircuitFields.iCircuitMakeupEachDevice);
            switch (val)
            {
                case Circuit.iCircuitMakeupEachDeviceDefault:
                    return "Default";
                case Circuit.iCircuitMakeupEachDeviceYes:
                    return "Yes";
                case Circuit.iCircuitMakeupEachDeviceNo:
                    return "No";
            }
            return "Default";
        }
        /// <summary>
        /// Same Default-label rule, applied to the panels' per-device make-up setting.
        /// </summary>
        private string GetDefaultCircuitMakeupEachDevice()
        {
            string result = "";
            foreach (PanelListItem pli in SelectedCircuits)
            {
                if (IsSpare(pli))
                {
                    continue;
                }
                DMElementInfo panelInfo = ElementInfo.GetPanelInfo(pli.es.BaseEquipment);
                if (panelInfo.GetInt("iCircuitMakeupEachDevice") == Circuit.iCircuitMakeupEachDeviceDefault)
                {
                    if (result == "")
                    {
                        result = sUseProjectOptions;
                    }
                    else if (result != sUseProjectOptions)
                    {
                        result = EditMultiUtil.Varies;
                    }
                }
                else
                {
                    if (result == "")
                    {
                        result = sUseUpstreamDE;
                    }
                    else if (result != sUseUpstreamDE)
                    {
                        result = EditMultiUtil.Varies;
                    }
                }

            }
            return "Default (" + result + ")";
        }
        public List<string> CircuitMakeupEachDeviceItemSource
        {
            get
            {
                if (SelectedCircuits.Count == 0) return null;
                IgnoreSave_UpdatingField = true;
                string sDefaultCircuitMakeupEachDevice = GetDefaultCircuitMakeupEachDevice();
                List<string> listCircuitMakeupEachDevice = new List<string>() { sDefaultCircuitMakeupEachDevice, "Yes", "No" };

                string selectedItem = GetCircuitMakeupEachDevice(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCircuitMakeupEachDevice(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    listCircuitMakeupEachDevice.Insert(0, selectedItem);
                }
                if (selectedItem.Contains("Default"))
                {
                    selectedItem = sDefaultCircuitMakeupEachDevice;
                }
                CircuitMakeupEachDeviceSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;
                return listCircuitMakeupEachDevice;
            }
        }
        private string circuitMakeupEachDeviceSelectedItem { get; set; }
        public string CircuitMakeupEachDeviceSelectedItem
        {
            get
            {
                return circuitMakeupEachDeviceSelectedItem;
            }
            set
            {
                circuitMakeupEachDeviceSelectedItem = value;
                SaveField(CircuitMakeupEachDeviceSave, value);
                RaisePropertyChanged("CircuitMakeupEachDeviceSelectedItem");
                if (!IgnoreSave_UpdatingField)
                {
                    CalulateAndUpdateCircuitLength();
                }
            }
        }
        private void CircuitMakeupEachDeviceInitValue(PanelListItem pli)
        {
            string val = GetCircuitMakeupEachDevice(pli);
            InitCircuitState_Add(pli.es, CircuitMakeupEachDeviceSave, val);
        }
        private void CircuitMakeupEachDeviceSave(PanelListItem pli, string value)
        {
            int iCircuitMakeupEachDevice = Circuit.iCircuitMakeupEachDeviceDefault;
            if (value == "Yes")
            {
                iCircuitMakeupEachDevice = Circuit.iCircuitMakeupEachDeviceYes;
            }
            else if (value == "No")
            {
                iCircuitMakeupEachDevice = Circuit.iCircuitMakeupEachDeviceNo;
            }
            DMElementInfo info = pli.InfoCircuitClassObject.Info;
            pli.InfoCircuitClassObject.SetInt(CircuitFields.iCircuitMakeupEachDevice, iCircuitMakeupEachDevice);
            info.SaveDuringTransaction();
        }
        public bool PanelScheduleCircuitNoteIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (AnyCustomCallouts) return false;
                if (AnyFeeders) return false;
                return true;
            }
        }
        public EditBoxWithButton panelScheduleCircuitNoteControl { get; set; }
        private string panelScheduleCircuitNoteText { get; set; }
        /// <summary>
        /// Shows the shared Revit circuit note. A note wider than the text box, or spanning several
        /// lines, is shortened for display and the box is disabled, so the full note is edited
        /// through the dialog; panelScheduleCircuitNoteText keeps the full text. The width falls
        /// back to 400 when the control is missing or not yet measured. Differing notes show Varies
        /// in an enabled box.
        /// </summary>
        public string PanelScheduleCircuitNoteText
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                {
                    return "";
                }
                if (IsSpare(FirstSelectedPanelListItem))
                {
                    return "";
                }
                string sPanelScheduleCircuitNote = DMUtil.GetParamString(FirstSelectedPanelListItem.es, BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM);
                if (!SelectedCircuits.All(x => DMUtil.GetParamString(x.es, BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM) == sPanelScheduleCircuitNote))
                {
                    PanelScheduleCircuitTextIsEnabled = true;
                    panelScheduleCircuitNoteText = EditMultiUtil.Varies;
                    return EditMultiUtil.Varies;
                }
                Size measurement = TextRenderer.MeasureText(sPanelScheduleCircuitNote, null);

                panelScheduleCircuitNoteText = sPanelScheduleCircuitNote;
                double sizeOfTextBox = panelScheduleCircuitNoteControl?.tb?.tb?.ActualWidth ?? 400; // 400 default width until it starts looking appropriate
                if (sizeOfTextBox == 0) sizeOfTextBox = 400;
                if (measurement.Width > sizeOfTextBox || sPanelScheduleCircuitNote.Contains(Environment.NewLine))
                {
                    sPanelScheduleCircuitNote = panelScheduleNoteFormattted(sPanelScheduleCircuitNote, sizeOfTextBox);
                    PanelScheduleCircuitTextIsEnabled = false;
                }
                else
                {
                    PanelScheduleCircuitTextIsEnabled = true;
                }
                return sPanelScheduleCircuitNote;
            }
            set
            {
                SaveField(PanelScheduleCircuitNoteSave, value);
                RaisePropertyChanged("PanelScheduleCircuitNoteText");
            }
        }

        private bool panelScheduleCircuitTextIsEnabled { get; set; }
        public bool PanelScheduleCircuitTextIsEnabled
        {
            get
            {
                return panelScheduleCircuitTextIsEnabled;
            }
            set
            {
                panelScheduleCircuitTextIsEnabled = value;
                RaisePropertyChanged("PanelScheduleCircuitTextIsEnabled");
            }
        }
        /// <summary>
        /// Shortens a note for display. A multi-line note that already fits keeps its first line
        /// plus an ellipsis. Otherwise the character count comes from the average width: a
        /// 200-character note measuring 1000 wide averages 5 per character, so a 400-wide box
        /// allows 80, minus 3, giving 77 characters plus "...".
        /// </summary>
        private string panelScheduleNoteFormattted(string text, double sizeOfTextBox)
        {
            Size ellipsesSize = TextRenderer.MeasureText("...", null);
            Size measurementOriginal = TextRenderer.MeasureText(text, null);
            if (measurementOriginal.Width <= sizeOfTextBox) return text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)[0] + "...";
            double averageCharSize = (double)measurementOriginal.Width / (double)text.Length;
            int charsThatShouldFindWithoutEllipses = (int)((sizeOfTextBox) / averageCharSize);
            charsThatShouldFindWithoutEllipses -= 3; // make sure it doesn't stretch it, by reducing the number of allowed characters.
            charsThatShouldFindWithoutEllipses = Math.Max(0, Math.Min(charsThatShouldFindWithoutEllipses, text.Length)); // clamp
            string splitedText = text.Substring(0, charsThatShouldFindWithoutEllipses) + "...";
            return splitedText;
        }
        private void PanelScheduleCircuitNoteInitValue(PanelListItem pli)
        {
            InitCircuitState_Add(pli.es, PanelScheduleCircuitNoteSave, DMUtil.GetParamString(pli.es, BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM));
        }
        private void PanelScheduleCircuitNoteSave(PanelListItem pli, string sNote)
        {
            DMUtil.SetParam(pli.es, BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM, sNote);
        }

        public ICommand PanelScheduleCircuitNote_Click { get; set; }
        /// <summary>
        /// Opens the note dialog on the full note. On OK, the edited note is saved to every
        /// selected circuit through PanelScheduleCircuitNoteText.
        /// </summary>
        public void PanelScheduleCircuitNote(object obj)
        {
            if (FirstSelectedPanelListItem == null) return;
            EditNoteModel model = new EditNoteModel();
            model.Note = panelScheduleCircuitNoteText;
            var vm = new EditNoteViewModel(model);
            var view = new EditNoteView(vm);
            bool? result = view.ShowDialog();
            if(result ?? false)
            {
                PanelScheduleCircuitNoteText = model.Note;
            }
        }


        //Messages:

        public bool CircuitDetailsMessageIsVisible
        {
            // The circuit details message shows whenever the selection is not empty and holds no
            // spares.
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }
        public bool EditFeederMessageIsVisible
        {
            get
            {
                return SelectedFeederCount > 0;
            }
        }
        /// <summary>
        /// Shown when empty slots are mixed with circuits and no feeders are selected, for example
        /// three rows of which one is an empty slot. A selection of only empty slots hides it.
        /// </summary>
        public bool EmptySlotMessageIsVisible
        {
            get
            {
                if (SelectedFeederCount > 0) return false;
                if (SelectedEmptySlotCount == 0) return false;
                return SelectedCircuits.Count > SelectedEmptySlotCount;
            }
        }
        public string EmptySlotMessageText
        {
            get => "Empty slots and circuits selected.\nNo changes can be made.";
        }
        /// <summary>
        /// Shown for regular circuits mixed with spares or spaces, unless the feeder or empty-slot
        /// message already applies.
        /// </summary>
        public bool MixedCircuitTypesMessageIsVisible
        {
            get
            {
                if (SelectedFeederCount > 0) return false;
                if (EmptySlotMessageIsVisible) return false;
                if (SelectedRegularCount == 0) return false;
                return SelectedSpareCount > 0 || SelectedSpaceCount > 0;
            }
        }
        public string MixedCircuitTypesMessageText
        {
            get
            {
                string mixedType;
                if (SelectedSpaceCount > 0 && SelectedSpareCount > 0)
                {
                    mixedType = "Regular, space, and spare circuits are selected.";
                }
                else if (SelectedSpareCount > 0)
                {
                    mixedType = "Regular and spare circuits are selected.";
                }
                else
                {
                    mixedType = "Regular and space circuits are selected.";
                }
                return mixedType + "\nSelect only one type of circuit to make changes here.";
            }
        }
        /// <summary>
        /// A single feeder names the equipment that IsFeeder returns. Otherwise the text depends on
        /// whether branch circuits are mixed in.
        /// </summary>
        public string EditFeederMessageText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                if (SelectedCircuits.Count == 1)
                {
                    Circuit.IsFeeder(FirstSelectedPanelListItem.es, out FamilyInstance upstreamPanel);
                    if (upstreamPanel != null)
                    {
                        return upstreamPanel.Name + " feeder selected. Use the \"Panel Edit\" command to make changes.";
                    }
                }
                if (!AllFeeders)
                {//switchboard
                    return "Feeders and branch circuits selected.\nSelect only branch circuits to make changes here.\nUse the \"Panel Edit\" command to make changes to feeders.";
                }
                return "Feeders selected. Use the \"Panel Edit\" command to make changes.";
            }
        }
        /// <summary>
        /// True only for Revit spaces and spares. Null items, empty slots and items without a row
        /// give false, unlike IsSpare.
        /// </summary>
        bool IsRealSpare(PanelListItem pli)
        {
            if (pli == null) return false;
            if (pli.ExtraDataObject == null) return false;
            if (pli.es == null) return false;
            if (pli.es.CircuitType == CircuitType.Space) return true;
            if (pli.es.CircuitType == CircuitType.Spare) return true;
            return false;
        }
        public bool EditSpareMessageIsVisible
        {
            get
            {
                if (SelectedCircuits.Count == 0) return false;
                if (SelectedFeederCount > 0) return false;
                if (SelectedRegularCount > 0) return false;
                if (SelectedEmptySlotCount > 0) return false;
                return SelectedSpareCount > 0 || SelectedSpaceCount > 0;
            }
        }
        /// <summary>
        /// The plural follows the count: one spare gives "Spare selected...", two give "Spares
        /// selected...".
        /// </summary>
        public string EditSpareMessageText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                int count1 = SelectedSpaceCount;
                int count2 = SelectedSpareCount;
                if (count1 > 0 && count2 > 0)
                {
                    return "Spaces and spares selected. Limited changes can be made.";
                }
                else if (count2 > 0)
                {
                    return "Spare" + (count2 > 1 ? "s" : "") + " selected. Limited changes can be made.";
                }
                else
                {
                    return "Space" + (count1 > 1 ? "s" : "") + " selected. Limited changes can be made.";
                }
            }
        }

        /// <summary>
        /// Spare trip editing needs every selected item to be a Revit space or spare, and any space
        /// hides it.
        /// </summary>
        public bool SpareOcpTripIsVisible
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return false;
                if (SelectedCircuits.Count == 0) return false;
                if (!SelectedCircuits.All(x => IsRealSpare(x))) return false;
                if (SelectedSpaceCount > 0) return false;
                return true;
            }
        }
        public string SpareOcpTripText
        {
            get => GetSpareOcpTripText();
            set => SetSpareOcpTripText(value);
        }
        /// <summary>
        /// Shared rating without trailing zeros, so 20 shows as "20" and 17.5 as "17.5"; Varies
        /// when ratings differ.
        /// </summary>
        private string GetSpareOcpTripText()
        {
            if (FirstSelectedPanelListItem == null) return "";
            if (SelectedCircuits.Count == 0) return "";
            if (!SelectedCircuits.All(x => IsRealSpare(x))) return "";
            double rating = FirstSelectedPanelListItem.es.Rating;
            if (!SelectedCircuits.All(x => x.es.Rating == rating))
            {
                return EditMultiUtil.Varies;
            }
            return  rating.ToString("0.##");
        }
        /// <summary>
        /// Saves with includeSpares set, because SaveField otherwise skips spare rows. Each
        /// selected row's OCP text is then refreshed through UpdateSelectedCircuitOcpTrip.
        /// </summary>
        private void SetSpareOcpTripText(string value)
        {
            if (FirstSelectedPanelListItem == null) return;
            if (SelectedCircuits.Count == 0) return;
            if (!SelectedCircuits.All(x => IsRealSpare(x))) return;
            if (value == EditMultiUtil.Varies) return;
            value = DMUtil.StripToPositiveNumber(value);

            SaveField(SpareOcpTripSave, value, true);
            RaisePropertyChanged("SpareOcpTripText");
            UpdateSelectedCircuitOcpTrip();
        }
        /// <summary>
        /// Spaces are skipped, so only spares get the new rating.
        /// </summary>
        private void SpareOcpTripSave(PanelListItem pli, string value)
        {
            if (pli.es == null) return;
            if (pli.es.CircuitType == CircuitType.Space) return;
            double rating = DMUtil.atof(value);
            pli.es.Rating = rating;

        }
        public bool SpareDescriptionReplacementIsVisible
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return false;
                if (SelectedCircuits.Count == 0) return false;
                if (!SelectedCircuits.All(x => IsRealSpare(x))) return false;
                return true;
            }
        }
        public string SpareDescriptionReplacementText
        {
            get => GetSpareDescriptionReplacementText();
            set => SetSpareDescriptionReplacementText(value);
        }
        private string GetSpareDescriptionReplacementText()
        {
            if (FirstSelectedPanelListItem == null) return "";
            if (SelectedCircuits.Count == 0) return "";
            if (!SelectedCircuits.All(x => IsRealSpare(x))) return "";
            string load_name = FirstSelectedPanelListItem.es.LoadName;
            if (!SelectedCircuits.All(x => x.es.LoadName == load_name))
            {
                return EditMultiUtil.Varies;
            }
            return load_name;
        }
        /// <summary>
        /// Writes the text as the load name of every selected spare or space. It then updates the
        /// selected rows' text without triggering the grid handler, and redraws.
        /// </summary>
        private void SetSpareDescriptionReplacementText(string value)
        {
            if (FirstSelectedPanelListItem == null) return;
            if (SelectedCircuits.Count == 0) return;
            if (!SelectedCircuits.All(x => IsRealSpare(x))) return;
            if (value == EditMultiUtil.Varies) return;

            SaveField(SpareDescriptionReplacementSave, value, true);
            RaisePropertyChanged("SpareDescriptionReplacementText");
            foreach (CircuitRow cr in oddCircuitsItemsSource.Concat(evenCircuitsItemsSource))
            {
                if (!cr.IsSelected) continue;
                if (cr.electricalSystem == null)
                {
                    continue;
                }
                if (cr.CircuitNumber < 0)
                {
                    continue;
                }
                SetRowDescriptionQuietly(cr, value);
            }
            RefreshCircuitGrids?.Invoke();
        }
        private void SpareDescriptionReplacementSave(PanelListItem pli, string value)
        {
            pli.es.LoadName = value;
        }
    }
}
