/*
 * Drives a picker that lists the circuits of one electrical panel and tracks which circuit is
 * chosen. Init supplies the panel and circuit models that the properties read and write. Setting
 * ActivePanel moves the panel into the circuit model and clears cachedPanel and cachedCircuits.
 * The Circuits getter then builds a sorted list of CircuitRecord rows and caches it against that
 * panel. ActiveCircuit maps the model's ElectricalSystem to its row in that cache, so it finds
 * nothing until Circuits has been built.
 */
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
namespace ZallaNix.UIForm
{
    public class ChangeFeederLinkViewModel : PanelTreeListViewModelBase
    {
        #region fields
        /// <summary>
        /// The panel the cached list was built for; Circuits compares it with the model's panel to
        /// decide whether to rebuild.
        /// </summary>
        FamilyInstance cachedPanel = null;
        ObservableCollection<CircuitRecord> cachedCircuits = null;
        #endregion
        public ChangeFeederLinkViewModel(Document _doc) : base(_doc, false)
        {
            Doc = _doc;
        }
        public void Init(CopyLinkModel _panelModel, InsertCircuitModel _circuitModel)
        {
            PanelModel = _panelModel;
            CircuitModel = _circuitModel;

            // The circuit is read before ActivePanel is set because rebuilding the list selects
            // its first circuit, which overwrites CircuitModel.Circuit.
            ElectricalSystem es = CircuitModel.Circuit;
            // cachedCircuits is reset here; setting ActivePanel rebuilds it, and the circuit read
            // above is then restored as ActiveCircuit.
            cachedCircuits = null;
            // With no panel both caches stay null, so the method returns before any circuit is
            // restored.
            if (CircuitModel.Panel == null)
            {
                cachedPanel = null;
            }
            else
            {
                cachedPanel = Doc.GetElement(CircuitModel.Panel.Id) as FamilyInstance;
                ActivePanel = CircuitModel.Panel.Id.GetIntValue();
            }
            if (es == null) return;
            if (cachedCircuits == null) return;
            // The saved circuit is restored only if the rebuilt list holds it; Single expects at
            // most one row per circuit id.
            if (cachedCircuits.Any(x => x.esId == es.Id)) 
                ActiveCircuit = cachedCircuits.Single(x => x.esId == es.Id);
        }
        Document Doc { get; set; }
        CopyLinkModel PanelModel { get; set; }
        InsertCircuitModel CircuitModel { get; set; }
        public bool IsRemoveLinkVisible { get; set; }

        /// <summary>
        /// Reports -1 when there is no panel model or no id yet.
        /// </summary>
        public int ActivePanel
        {
            get
            {                
                if (PanelModel != null && PanelModel.ID != null)
                {
                    return PanelModel.ID.GetIntValue();
                }
                else return -1;
            }
            set
            {
                // The new id is stored before the element is checked. An id that is not a family
                // instance therefore stays in the panel model while the circuit model keeps its
                // old panel.
                if (PanelModel != null)
                {
                    PanelModel.ID = new ElementId(value);
                    FamilyInstance pnl = Doc.GetElement(PanelModel.ID) as FamilyInstance;
                    if (pnl == null) return;
                    // Keeps the same panel without rebuilding or resetting the selected circuit
                    // when the list is already loaded; a missing CircuitModel.Panel counts as a
                    // different panel.
                    if (CircuitModel.Panel != null && CircuitModel.Panel.Id.GetIntValue() == value && Circuits != null && Circuits.Count > 0)
                    {
                        return;
                    }
                    else
                    {
                        // Clearing both caches forces the next Circuits read to rebuild for the
                        // new panel; the read just below builds the list and selects its first
                        // row.
                        CircuitModel.Panel = pnl;
                        cachedCircuits = null;
                        cachedPanel = null;

                        RaisePropertyChanged("PanelName");

                        RaisePropertyChanged("Circuits");
                        if (Circuits != null && Circuits.Count > 0)
                            ActiveCircuit = Circuits.First();
                    }
                }
            }
        }
        public string PanelName
        {
            get
            {
                if (CircuitModel != null && CircuitModel.Panel != null)
                {
                    return CircuitModel.Panel.Name;
                }
                else
                {
                    return "";
                }
            }
        }

        public ObservableCollection<CircuitRecord> Circuits
        {
            get
            {
                // There are four cases. No model gives null. A panel matching cachedPanel returns
                // the cache, which is null when both are null. A panel with assigned circuits
                // builds a fresh list. Anything else clears the caches and returns null.
                if (CircuitModel == null)
                {
                    return null;
                }
                else
                if (cachedPanel == CircuitModel.Panel)
                {
                    return cachedCircuits;
                }
                else
                  if (CircuitModel.Panel != null && CircuitModel.Panel.MEPModel != null && CircuitModel.Panel.MEPModel.GetAssignedElectricalSystems().Count > 0)
                {
                    RaisePropertyChanged("ActiveCircuit"); //ActiveCircuit must be set...       
                    List<ElectricalSystem> esList = new List<ElectricalSystem>();
                    foreach (ElectricalSystem es in CircuitModel.Panel.MEPModel.GetAssignedElectricalSystems())
                    {
                        esList.Add(es);
                    }
                    // Panels with taps use the switchboard ordering; all others use the panel
                    // ordering.
                    if (DistributionEquipment.HasTaps(CircuitModel.Panel)) esList.Sort((x, y) => Circuit.CompareSwitchboard(x, y));
                    else esList.Sort((x, y) => Circuit.ComparePanel(x, y));
                    ObservableCollection<CircuitRecord> circuitRecords = new ObservableCollection<CircuitRecord>();
                    double Vln = DistributionEquipment.GetVoltageLineToNeutral(CircuitModel.Panel);
                    double Vll = DistributionEquipment.GetVoltageLineToLine(CircuitModel.Panel);
                    DMElementInfo di = ElementInfo.GetDocumentInfo(doc);
                    foreach (ElectricalSystem es in esList)
                    {
                        CircuitRecord c = new CircuitRecord();
                        c.es = es;
                        c.Number = es.CircuitNumber;
                        c.Breaker = es.Rating.ToString() + "/" + es.PolesNumber.ToString();
                        double _kva = 0.0;
                        // Three-pole circuits use the line-to-line voltage with the last flag set
                        // to true, and two-pole circuits use line-to-line with false. Any other
                        // pole count uses the line-to-neutral voltage for both voltage arguments.
                        if (es.PolesNumber == 3) _kva = DMUtil.ampsToKVA(es.ApparentCurrent, Vll, Vln, true);
                        else if (es.PolesNumber == 2) _kva = DMUtil.ampsToKVA(es.ApparentCurrent, Vll, Vln, false);
                        else _kva = DMUtil.ampsToKVA(es.ApparentCurrent, Vln, Vln, false);
                        // Amps are shown with two decimals, so 12.5 becomes "12.50 A".
                        c.LoadAmps = es.ApparentCurrent.ToString("N2") + " A";
                        c.LoadKVA = DMUtil.kvaToString(_kva);
                        FamilyInstance panelKid;
                        // Feeder circuits show their load name. Other circuits use the generated
                        // description only when the document's description setting equals the DM
                        // option, and the load name otherwise.
                        if (Circuit.IsFeeder(es, out panelKid))
                        {
                            c.Description = es.LoadName;
                        }
                        else
                        {
                            if (di.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_DM)
                            {
                                DMElementInfo ei = ElementInfo.GetCircuitInfo(es);
                                c.Description = Circuit.GetDescription(es, ei, false, false);
                            }
                            else
                            {
                                c.Description = es.LoadName;
                            }
                        }
                        circuitRecords.Add(c);
                    }
                    // The cache is stored and, when it is not empty, its first circuit becomes the
                    // model's selection, replacing any earlier choice.
                    cachedCircuits = circuitRecords;
                    cachedPanel = CircuitModel.Panel;
                    if (circuitRecords.Count > 0)
                        CircuitModel.Circuit = circuitRecords[0].es; //must be, if ever re-enter here...
                    return circuitRecords;
                }
                else
                {
                    cachedCircuits = null;
                    cachedPanel = null;
                    return null;
                }
            }
        }
        public CircuitRecord ActiveCircuit
        {
            // Returns the cached row whose circuit id matches the model's circuit, else the first
            // cached row, else null; it never builds the list itself.
            get
            {
                if (CircuitModel == null)
                {
                    return null;
                }
                else
                {

                    if (CircuitModel.Circuit != null && cachedCircuits != null)
                    {
                        foreach (CircuitRecord rec in cachedCircuits)
                        {
                            if (rec.esId == CircuitModel.Circuit.Id) return rec;
                        }
                    }
                    if (cachedCircuits != null && cachedCircuits.Count > 0)
                    {
                        return cachedCircuits[0];
                    }
                    else return null;
                }
            }
            set
            {
                // A null row clears the model's circuit; CircuitModel must already have been set
                // by Init.
                if (value != null)
                {
                    CircuitModel.Circuit = value.es;
                }
                else
                {
                    CircuitModel.Circuit = null;
                }
                RaisePropertyChanged("ActiveCircuit");
            }
        }
    }
}
