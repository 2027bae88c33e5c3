/*
 * Builds the lists behind a dialog that reports conductors flagged as upsized. The constructor
 * loads the document info and reads whether feeder and branch upsizing are enabled. It then walks
 * the panels in OrderPanels order: each panel contributes up to two feeder rows (suffixes "" and
 * "2") and one row per flagged system from GetAssignedElectricalSystems, and every row carries the
 * original and new ampacity. An empty grid gets an overlay message saying whether the option is
 * off or nothing was upsized. The commands act on the selected row: they set DialogResult true,
 * then highlight the element or open the panel editor.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Viewmodel of the form to view upsized circuits.
    /// </summary>
    public class UpsizedCircuitsViewModel : ViewModelBase
    {
        /// <summary>  
        /// The ctor.  
        /// </summary>  
        /// <param name="uidoc">The active document.</param>  
        public UpsizedCircuitsViewModel(UIDocument uidoc)
        {
            // The document is stored even when null, but loading is skipped then, which leaves
            // both lists empty and no overlay text set.
            UIDoc = uidoc;
            if (uidoc != null)
                LoadCircuits(uidoc.Document);
        }

        /// <summary>
        /// Document in Revit
        /// </summary>
        public UIDocument UIDoc { get; set; }

        /// <summary>
        /// Model
        /// </summary>
        public Document Doc { get; set; }

        /// <summary>
        /// The list of the upsized branch circuits.
        /// </summary>
        public ObservableCollection<UpsizedCircuitModel> UpsizedCircuits { get; set; } = new ObservableCollection<UpsizedCircuitModel>();

        /// <summary>
        /// The list of the upsized feeder circuits.
        /// </summary>
        public ObservableCollection<UpsizedCircuitModel> UpsizedFeeders { get; set; } = new ObservableCollection<UpsizedCircuitModel>();

        /// <summary>
        /// Dialog result
        /// </summary>
        private bool? _dialogResult = null;

        /// <summary>
        /// Dialog result
        /// </summary>
        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        private UpsizedCircuitModel _selectedFeeder;
        private UpsizedCircuitModel _selectedBranchCircuit;

        /// <summary>
        /// Which feeder was selected.
        /// </summary>
        public UpsizedCircuitModel SelectedFeeder
        {
            get => _selectedFeeder;
            set
            {
                _selectedFeeder = value;
                RaisePropertyChanged("SelectedFeeder");
            }
        }

        /// <summary>
        /// Which circuit was selected.
        /// </summary>
        public UpsizedCircuitModel SelectedBranchCircuit
        {
            get => _selectedBranchCircuit;
            set
            {
                _selectedBranchCircuit = value;
                RaisePropertyChanged("SelectedBranchCircuit");
            }
        }

        private bool _feedersGridTextHasText;
        private string _feedersGridTextBlock;
        private string _branchGridTextBlock;
        private bool _branchGridTextHasText;

        /// <summary>
        /// Whether there is text to show in the overlay on the Feeders grid.
        /// </summary>
        public bool FeedersGridTextHasText
        {
            get => _feedersGridTextHasText;
            set
            {
                _feedersGridTextHasText = value;
                RaisePropertyChanged("FeedersGridTextHasText");
            }
        }

        /// <summary>
        /// Text to show in the overlay on the Feeders grid.
        /// </summary>
        public string FeedersGridTextBlock
        {
            get => _feedersGridTextBlock;
            set
            {
                _feedersGridTextBlock = value;
                // Keeps the has-text flag in step with the text: null or "" gives false, any other
                // text gives true.
                FeedersGridTextHasText = !string.IsNullOrEmpty(_feedersGridTextBlock);
                RaisePropertyChanged("FeedersGridTextBlock");
            }
        }

        /// <summary>
        /// Text to show in the overlay on the Branch grid.
        /// </summary>
        public string BranchGridTextBlock
        {
            get => _branchGridTextBlock;
            set
            {
                _branchGridTextBlock = value;
                // Same rule as the feeders text: the flag is true only for non-empty text.
                BranchGridTextHasText = !string.IsNullOrEmpty(_branchGridTextBlock);
                RaisePropertyChanged("BranchGridTextBlock");
            }
        }

        /// <summary>
        /// Whether there is text to show in the overlay on the Branch grid.
        /// </summary>
        public bool BranchGridTextHasText
        {
            get => _branchGridTextHasText;
            set
            {
                _branchGridTextHasText = value;
                RaisePropertyChanged("BranchGridTextHasText");
            }
        }

        /// <summary>
        /// The "off" messages are used when the matching upsizing option is disabled, and the
        /// "empty" messages when it is enabled but no row was found.
        /// </summary>
        private string _feedersOff = "Feeders are not being upsized.\nEnable this feature in the Project Options command.";
        private string _branchOff = "Branch circuits are not being upsized.\nEnable this feature in the Project Options command.";
        private string _feedersEmpty = "No feeders have been upsized.";
        private string _branchEmpty = "No branch circuits have been upsized.";
        private ICommand _highlightBranchCircuitCommand;
        private ICommand _highlightFeederCommand;
        private ICommand _editFeederCommand;

        /// <summary>
        /// Click -> highlight the branch circuit in the model.
        /// </summary>
        public ICommand HighlightBranchCircuitCommand
        {
            get
            {
                // Created on first access and cached; it can execute only while a branch row is
                // selected.
                if (_highlightBranchCircuitCommand == null)
                    _highlightBranchCircuitCommand = new RelayCommand(a => ClickHighlightBranchCircuit(), a => CanClickEditBranchCircuit());
                return _highlightBranchCircuitCommand;
            }
        }

        /// <summary>
        /// Click -> highlight the branch circuit in the model.
        /// </summary>
        private void ClickHighlightBranchCircuit()
        {
            // DialogResult is set before highlighting, and the highlight runs on the row's Cir,
            // which only the branch constructor fills.
            DialogResult = true;
            HighlightClass h = new HighlightClass(SelectedBranchCircuit.Cir);
            h.Highlight();
        }

        private bool CanClickEditBranchCircuit()
        {
            // Can-execute check for the branch highlight command; it is false while no branch row
            // is selected.
            return SelectedBranchCircuit != null;
        }

        /// <summary>
        /// Click -> highlight the feeder in the model.
        /// </summary>
        public ICommand HighlightFeederCommand
        {
            get
            {
                // Shares CanDoEditFeeder with the edit command, so both need a selected feeder
                // row.
                if (_highlightFeederCommand == null)
                    _highlightFeederCommand = new RelayCommand(a => DoHighlightFeeder(), a => CanDoEditFeeder());
                return _highlightFeederCommand;
            }
        }

        /// <summary>
        /// Click -> highlight the feeder in the model.
        /// </summary>
        private void DoHighlightFeeder()
        {
            DialogResult = true;
            // Uses the row's Panel, which only the feeder constructor sets.
            HighlightClass h = new HighlightClass(SelectedFeeder.Panel);
            h.Highlight();
        }

        /// <summary>
        /// Click -> open the panel editor for the feeder.
        /// </summary>
        public ICommand EditFeederCommand
        {
            get
            {
                if (_editFeederCommand == null)
                    _editFeederCommand = new RelayCommand(a => ClickEditFeeder(), a => CanDoEditFeeder());
                return _editFeederCommand;
            }
        }

        private bool CanDoEditFeeder()
        {
            return SelectedFeeder != null;
        }

        private void ClickEditFeeder()
        {
            DialogResult = true;
            // The panel editor is built on the same UIDocument and opened modally on the selected
            // feeder's PanelId, after DialogResult is set.
            PanelEditModel m = new PanelEditModel(UIDoc);
            PanelEditViewModel vm = new PanelEditViewModel(m, SelectedFeeder.PanelId);
            PanelEditView p = new PanelEditView(vm);
            p.ShowDialog();
        }

        private ICommand _cmdOK;
        public ICommand CmdOK
        {
            get
            {
                // OK needs no selection; it only sets DialogResult.
                if (_cmdOK == null)
                    _cmdOK = new RelayCommand(p => BtnOK());
                return _cmdOK;
            }
        }

        private void BtnOK()
        {
            DialogResult = true;
        }

        /// <summary>
        /// Filled by LoadDoc and read by LoadCircuits; both flags stay false and the info stays
        /// null until a non-null document is loaded.
        /// </summary>
        private bool _canUpsizeFeederCircuits = false;
        private bool _canUpsizeBranchCircuits = false;
        private DMElementInfo _infoDoc = null;

        private bool LoadDoc(Document doc = null)
        {
            // With a null document the earlier state is kept, so the result reports whether info
            // from a previous load exists.
            if (doc != null)
            {
                Doc = doc;
                _infoDoc = ElementInfo.GetDocumentInfo(Doc);
                _canUpsizeFeederCircuits = VoltageDrop.CanUpsizeFeederCircuit(_infoDoc);
                _canUpsizeBranchCircuits = VoltageDrop.CanUpsizeBranchCircuit(_infoDoc);
            }

            // Returns false when GetDocumentInfo yields null, which makes LoadCircuits skip both
            // the lists and the overlay messages.
            return _infoDoc != null;
        }

        private void LoadCircuits(Document doc)
        {
            if (LoadDoc(doc))
            {
                // When both options are off the panel walk is skipped entirely, but the overlay
                // step below still runs and shows the "off" texts.
                if (_canUpsizeFeederCircuits || _canUpsizeBranchCircuits)
                {
                    // One ConductorOptions instance is built per load and used to turn size
                    // strings and stored conductor choices into wire ampacities.
                    ConductorOptions options = new ConductorOptions(doc);
                    bool locationsInNames = _infoDoc.GetBool("bRoomNameInCircuit");
                    bool ignored = false;
                    foreach (FamilyInstance equip in DistributionEquipmentShared.OrderPanels(doc))
                    {
                        // Panel info is read once per panel and shared by both feeder checks.
                        DMElementInfo eqInfo = ElementInfo.GetPanelInfo(equip);
                        if (_canUpsizeFeederCircuits)
                        {
                            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(equip);
                            // A panel with no feeder circuits adds no feeder rows, even if its
                            // info marks a conductor as upsized.
                            if (feeders != null && feeders.Count > 0)
                            {
                                // Suffix "" checks the first feeder; the "2" block below repeats
                                // the same steps for the second.
                                if (DistributionEquipment.IsConductorUpsized(eqInfo, ""))
                                {
                                    // The first circuit from FindFeeders supplies the description
                                    // of feeder 1.
                                    ElectricalSystem circuit = feeders[0];
                                    ConductorOption cond = null;
                                    int originalAmpacity = 0;
                                    string origSizeStr, calcSizeStr;
                                    // origSizeStr receives the original size text, which
                                    // FindByWire then turns into the original ampacity.
                                    DistributionEquipment.GetFeederConductorAuto(eqInfo, equip, 1, false, out origSizeStr, out calcSizeStr, ref ignored);
                                    if (options.FindByWire(out cond, origSizeStr))
                                    {
                                        // Ampacity falls back to 0 when the size is not found or
                                        // the option has no wire, so a row can show 0 for either
                                        // value.
                                        originalAmpacity = cond.Wire != null ? cond.Wire.iAmpacity : 0;
                                    }
                                    int newAmpacity = 0;
                                    // The new ampacity comes from the conductor stored for the
                                    // element under the same suffix, and is again 0 when there is
                                    // none or it has no wire.
                                    cond = Circuit.GetConductorFromElement(options, eqInfo, "");
                                    if (cond != null)
                                    {
                                        newAmpacity = cond.Wire != null ? cond.Wire.iAmpacity : 0;
                                    }
                                    string str = GetCircuitDescription(circuit);
                                    // Feeder number 1 gives a row named after the panel; number 2
                                    // makes the model constructor append " (2)".
                                    UpsizedCircuitModel model = new UpsizedCircuitModel(equip, 1, str, originalAmpacity, newAmpacity);
                                    UpsizedFeeders.Add(model);
                                }
                                if (DistributionEquipment.IsConductorUpsized(eqInfo, "2"))
                                {
                                    // feeders[1] is taken only when FindFeeders returned a second
                                    // circuit; otherwise the description reports an error.
                                    ElectricalSystem circuit = feeders.Count > 1 ? feeders[1] : null;
                                    ConductorOption cond = null;
                                    int originalAmpacity = 0;
                                    string origSizeStr, calcSizeStr;
                                    // Passes 2 as the feeder number, matching the "2" suffix used
                                    // for the upsize check and the conductor lookup.
                                    DistributionEquipment.GetFeederConductorAuto(eqInfo, equip, 2, false, out origSizeStr, out calcSizeStr, ref ignored);
                                    if (options.FindByWire(out cond, origSizeStr))
                                    {
                                        originalAmpacity = cond.Wire != null ? cond.Wire.iAmpacity : 0;
                                    }
                                    int newAmpacity = 0;
                                    cond = Circuit.GetConductorFromElement(options, eqInfo, "2");
                                    if (cond != null)
                                    {
                                        newAmpacity = cond.Wire != null ? cond.Wire.iAmpacity : 0;
                                    }
                                    string str = GetCircuitDescription(circuit);
                                    UpsizedCircuitModel model = new UpsizedCircuitModel(equip, 2, str, originalAmpacity, newAmpacity);
                                    UpsizedFeeders.Add(model);
                                }
                            }
                        }

                        if (_canUpsizeBranchCircuits)
                        {
                            // The null check guards the MEPModel access; a panel without an
                            // MEPModel contributes no branch rows.
                            if (equip != null)
                            {
                                MEPModel m = equip.MEPModel;
                                if (m != null)
                                {
                                    var cirs = m.GetAssignedElectricalSystems();
                                    // Each system is checked separately, so one panel can add many
                                    // branch rows, in the order they are returned.
                                    foreach (ElectricalSystem es in cirs)
                                    {
                                        DMElementInfo cirInfo = ElementInfo.GetCircuitInfo(es);
                                        string lName = es.LoadName;
                                        // Branch rows use the circuit's own info with suffix "",
                                        // while feeders use the panel info.
                                        if (DistributionEquipment.IsConductorUpsized(cirInfo, ""))
                                        {
                                            int originalAmpacity = 0;
                                            // origConSize receives this circuit's original
                                            // conductor size text, which is looked up the same way
                                            // as the feeder sizes.
                                            Circuit.GetWireCalloutCompleteAuto(es, cirInfo, out _, out _, out _, null, out _, out _, out _, out _, out _, out string origConSize,
                                                out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, ref ignored, ref ignored);
                                            if (options.FindByWire(out ConductorOption cond, origConSize))
                                            {
                                                originalAmpacity = cond.Wire != null ? cond.Wire.iAmpacity : 0;
                                            }
                                            int newAmpacity = 0;
                                            cond = Circuit.GetConductorFromElement(options, cirInfo, "");
                                            if (cond != null)
                                            {
                                                newAmpacity = cond.Wire != null ? cond.Wire.iAmpacity : 0;
                                            }
                                            // The branch constructor leaves FeederNumber at 0, so
                                            // these rows report IsFeeder false.
                                            UpsizedCircuitModel model = new UpsizedCircuitModel(es, originalAmpacity, newAmpacity);
                                            UpsizedCircuits.Add(model);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Example: with feeder upsizing disabled and no rows the text is _feedersOff;
                // enabled but nothing flagged gives _feedersEmpty; any row leaves the text unset.
                if (UpsizedFeeders.Count <= 0)
                {
                    if (!_canUpsizeFeederCircuits)
                        FeedersGridTextBlock = _feedersOff;
                    else
                        FeedersGridTextBlock = _feedersEmpty;
                }
                // The branch overlay follows the same rule as the feeders overlay.
                if (UpsizedCircuits.Count <= 0)
                {
                    if (!_canUpsizeBranchCircuits)
                        BranchGridTextBlock = _branchOff;
                    else
                        BranchGridTextBlock = _branchEmpty;
                }
            }
        }

        /// <summary>
        /// Get the description of the circuit.
        /// </summary>
        /// <param name="es"></param>
        /// <returns></returns>
        private string GetCircuitDescription(ElectricalSystem es = null)
        {
            // Joins the base equipment name with the circuit number text in parentheses; a null
            // system, such as a missing second feeder, gives the fixed error text.
            if (es != null)
                return es.BaseEquipment.Name + " ("+Circuit.ConvertCircuitNumberToString(es)+")";
            return "error reading description";
        }
    }

    /// <summary>
    /// Model.
    /// </summary>
    public class UpsizedCircuitModel : ViewModelBase
    {
        /// <summary>
        /// Stays 0 when the branch constructor is used; the feeder constructor stores 1 or 2.
        /// </summary>
        public int FeederNumber { get; set; } = 0;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="feederNum"></param>
        /// <param name="cirStr"></param>
        /// <param name="oldSize"></param>
        /// <param name="newSize"></param>
        public UpsizedCircuitModel(FamilyInstance panel, int feederNum, string cirStr, int oldSize, int newSize)
        {
            // Feeder row: the id and name are read from panel, so panel must not be null; the two
            // int arguments are the ampacities worked out in LoadCircuits.
            Panel = panel;
            PanelId = panel.Id;
            PanelName = panel.Name;
            if (feederNum == 2)
                PanelName += " (2)";
            CircuitStr = cirStr;
            FeederNumber = feederNum;

            OriginalConductorAmps = oldSize;
            NewConductorAmps = newSize;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="es"></param>
        /// <param name="oldSize"></param>
        /// <param name="newSize"></param>
        public UpsizedCircuitModel(ElectricalSystem es, int oldSize, int newSize)
        {
            // Branch row: Panel and PanelId stay null, PanelName holds the load name and
            // CircuitStr holds the equipment name and circuit number.
            Cir = es;
            PanelName = es.LoadName;
            CircuitStr = GetCircuitDescription(es);
            OriginalConductorAmps = oldSize;
            NewConductorAmps = newSize;
        }

        /// <summary>
        /// Set only for feeder rows and read by the feeder highlight command, while the editor uses
        /// PanelId.
        /// </summary>
        public FamilyInstance Panel { get; set; }

        /// <summary>
        /// Set only for branch rows; the branch highlight command reads it.
        /// </summary>
        public ElectricalSystem Cir { get; set; }

        public ElementId PanelId { get; set; }

        /// <summary>
        /// Name of the board (for a feeder) or the circuit (for a branch circuit).
        /// </summary>
        public string PanelName { get; set; }

        /// <summary>
        /// Circuit number or a list of the connected devices.
        /// </summary>
        public string CircuitStr { get; set; }

        /// <summary>
        /// The ampacity of the original conductor.
        /// </summary>
        public int OriginalConductorAmps { get; set; }

        /// <summary>
        /// The ampacity of the upsized conductor.
        /// </summary>
        public int NewConductorAmps { get; set; }

        /// <summary>
        /// A cirucit counts as a feeder if has a feeder number.
        /// 1 or 2 for panels, 0 for branch circuits.
        /// </summary>
        public bool IsFeeder
        {
            get { return FeederNumber > 0; }
        }

        /// <summary>
        /// Get the description of the circuit.
        /// </summary>
        /// <param name="es"></param>
        /// <returns></returns>
        private string GetCircuitDescription(ElectricalSystem es = null)
        {
            // Same text as the view model's helper: equipment name and circuit number, or the
            // fixed error text for null.
            if (es != null)
                return es.BaseEquipment.Name + " (" + Circuit.ConvertCircuitNumberToString(es) + ")";
            return "error reading description";
        }
    }
}
