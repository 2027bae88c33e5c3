/*
 * Supplies a picker for a panel and one of its circuits: ActivePanel selects a panel by integer
 * id, Circuits lists that panel's electrical systems as sorted CircuitRecord rows, and
 * ActiveCircuit tracks the chosen row. The selection is written into the CopyLinkModel (panel id)
 * and the InsertCircuitModel (panel and circuit) passed to Init, which must run before these
 * properties return data. The circuit list is cached with the panel it was built for and rebuilt
 * when CircuitModel.Panel is a different object. Building the list also makes its first circuit
 * current, so Init saves any circuit already chosen and restores it afterwards.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZallaNix.UIForm
{
    public class ChangeFeederLinkViewModel : PanelTreeListViewModelBase
    {
        /// <summary>
        /// cachedPanel and cachedCircuits form a single cache entry: the list is valid only while
        /// cachedPanel is the same object as CircuitModel.Panel.
        /// </summary>
        private FamilyInstance cachedPanel = null;
        private ObservableCollection<CircuitRecord> cachedCircuits = null;

        public ChangeFeederLinkViewModel(Document _doc) : base(_doc, false)
        {
            Doc = _doc;
        }

        public void Init(CopyLinkModel _panelModel, InsertCircuitModel _circuitModel)
        {
            PanelModel = _panelModel;
            CircuitModel = _circuitModel;
            // Read before ActivePanel is set, because rebuilding Circuits overwrites
            // CircuitModel.Circuit with the first record's system.
            ElectricalSystem _es = CircuitModel.Circuit;
            // cachedCircuits is reset here; setting ActivePanel rebuilds it, and the circuit read
            // above is then restored as ActiveCircuit.
            cachedCircuits = null;
            if (CircuitModel.Panel == null)
            {
                cachedPanel = null;
            }
            else
            {
                cachedPanel = Doc.GetElement(CircuitModel.Panel.Id) as FamilyInstance;
                ActivePanel = CircuitModel.Panel.Id.GetIntValue();
                // When no circuit was chosen beforehand, this falls back to whichever circuit the
                // panel change selected.
                _es = _es ?? CircuitModel.Circuit;
                if (_es != null)
                {
                    if (cachedCircuits != null)
                    {
                        // The saved circuit is selected again only if the rebuilt list contains
                        // it; otherwise the selection made by the rebuild stays.
                        if (cachedCircuits.Any(x => x.esId == _es.Id))
                        {

                            ActiveCircuit = cachedCircuits.Single(x => x.esId == _es.Id);
                        }
                    }
                }
            }
        }

        private Document Doc { get; set; }
        private CopyLinkModel PanelModel { get; set; }
        private InsertCircuitModel CircuitModel { get; set; }
        public bool IsRemoveLinkVisible { get; set; }

        /// <summary>
        /// Returns -1 when there is no panel model or no stored id.
        /// </summary>
        public int ActivePanel
        {
            get
            {
                if (PanelModel != null)
                {
                    if (PanelModel.ID != null)
                    {
                        return PanelModel.ID.GetIntValue();
                    }
                }
                return -1;
            }
            set
            {
                if (PanelModel != null)
                {
                    // The id is stored even when it does not resolve to a FamilyInstance; the
                    // circuit model changes only when it does.
                    PanelModel.ID = new ElementId(value);

                    if (Doc.GetElement(PanelModel.ID) is FamilyInstance panel)
                    {
                        // Selecting the panel that is already current is ignored while it still
                        // has circuits listed, which keeps the chosen circuit.
                        if (CircuitModel.Panel != null && CircuitModel.Panel.Id.GetIntValue() == value && Circuits != null && Circuits.Count > 0)
                        {
                            return;
                        }
                        CircuitModel.Panel = panel;
                        // Clearing the cache and raising Circuits makes the bound list read the
                        // getter again and rebuild for the new panel; the first circuit then
                        // becomes active.
                        cachedCircuits = null;
                        cachedPanel = null;
                        RaisePropertyChanged("PanelName");
                        RaisePropertyChanged("Circuits");
                        if(Circuits != null && Circuits.Count > 0)
                        {
                            ActiveCircuit = Circuits.First();
                        }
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

        /// <summary>
        /// Resolves in order: with no circuit model it returns null; a panel that matches the
        /// cached one by reference returns the cached list, which may be null; a panel with
        /// assigned electrical systems gets a freshly built list; anything else clears the cache
        /// and returns null.
        /// </summary>
        public ObservableCollection<CircuitRecord> Circuits
        {
            get
            {
                if(CircuitModel==null)
                {
                    return null;
                }
                else if(ReferenceEquals(cachedPanel, CircuitModel.Panel ))
                {
                    return cachedCircuits;
                }
                else if(CircuitModel.Panel != null && CircuitModel.Panel.MEPModel != null && CircuitModel.Panel.MEPModel.GetAssignedElectricalSystems().Count > 0)
                { // add new CircuitRecord to ObservableCollection<CircuitRecord> Circuits

                    RaisePropertyChanged("ActiveCircuit");
                    List<ElectricalSystem> esList = new List<ElectricalSystem>();

                    foreach (ElectricalSystem es in CircuitModel.Panel.MEPModel.GetAssignedElectricalSystems())
                    {
                        esList.Add(es);
                    }
                    // Panels with taps use the switchboard ordering, and all other panels use the
                    // panel ordering.
                    if (DistributionEquipment.HasTaps(CircuitModel.Panel))
                    {
                        esList.Sort(Circuit.CompareSwitchboard);
                    }
                    else
                    {
                        esList.Sort(Circuit.ComparePanel);
                    }
                    ObservableCollection<CircuitRecord> result = new ObservableCollection<CircuitRecord>();
                    double toNeutralVoltage = DistributionEquipment.GetVoltageLineToNeutral(CircuitModel.Panel);
                    double toLineVoltage = DistributionEquipment.GetVoltageLineToLine(CircuitModel.Panel);
                    DMElementInfo docMap = ElementInfo.GetDocumentInfo(doc);


                    foreach (ElectricalSystem es in esList)
                    {
                        CircuitRecord record = new CircuitRecord();

                        record.es = es;
                        record.Number = es.CircuitNumber;
                        // Breaker reads rating over poles, so a rating of 20 on 1 pole gives
                        // "20/1".
                        record.Breaker = es.Rating.ToString() + "/" + es.PolesNumber.ToString();
                        double VA = 0;
                        // Three-pole and two-pole circuits pass the line-to-line voltage and
                        // differ only in the last flag; any other pole count passes the
                        // line-to-neutral voltage for both voltage arguments.
                        if (es.PolesNumber == 3)
                        {
                            VA = DMUtil.ampsToKVA(es.ApparentCurrent, toLineVoltage, toNeutralVoltage, true);
                        }
                        else if (es.PolesNumber == 2)
                        {
                            VA = DMUtil.ampsToKVA(es.ApparentCurrent, toLineVoltage, toNeutralVoltage, false);
                        }
                        else
                        {
                            VA = DMUtil.ampsToKVA(es.ApparentCurrent, toNeutralVoltage, toNeutralVoltage, false);
                        }
                        // "N2" gives two decimals with group separators in the current culture, so
                        // 1234.5 becomes "1,234.50 A" in an English culture.
                        record.LoadAmps = es.ApparentCurrent.ToString("N2") + " A";
                        record.LoadKVA = DMUtil.kvaToString(VA);

                        // Feeders always show their load name; other circuits use the generated
                        // description only when the document setting iDMCircuitDescriptions equals
                        // Options.iCircuitDescription_DM.
                        if (Circuit.IsFeeder(es, out FamilyInstance dummy))
                        {
                            record.Description = es.LoadName;
                        }
                        else
                        {
                            if (docMap.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_DM)
                            {
                                DMElementInfo circuitMap = ElementInfo.GetCircuitInfo(es);
                                record.Description = Circuit.GetDescription(es, circuitMap, false, false);
                            }
                            else
                            {
                                record.Description = es.LoadName;
                            }
                        }
                        result.Add(record);
                    }
                    // The new list is cached against this exact panel object, so later reads
                    // return it without rebuilding.
                    cachedCircuits = result;
                    cachedPanel = CircuitModel.Panel;
                    if(result.Count > 0)
                    {
                        // A rebuild resets the current circuit to the first row, which is why Init
                        // saves the previous circuit first.
                        CircuitModel.Circuit = result[0].es;
                    }
                    return result;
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
            get
            {
                if (CircuitModel == null)
                {
                    return null;
                }
                else 
                {
                    // Looks for the cached record whose system id matches CircuitModel.Circuit,
                    // then falls back to the first cached record, then to null; it only reads the
                    // cache and never builds it.
                    if (CircuitModel.Circuit != null && cachedCircuits != null)
                    {
                        foreach (CircuitRecord record in cachedCircuits)
                        {
                            if (record.esId == CircuitModel.Circuit.Id)
                            {
                                return record;
                            }
                        }
                    }
                    if (cachedCircuits != null && cachedCircuits.Count > 0)
                    {
                        return cachedCircuits[0];
                    }
                    return null;
                }
            }
            set
            {
                // Stores the record's system, or clears the circuit when the value is null, then
                // raises ActiveCircuit so bound selections refresh.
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
