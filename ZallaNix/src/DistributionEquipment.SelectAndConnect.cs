/*
 * Handles distribution equipment for export, selection lookup, one-line diagram updates and
 * circuit connection. It gives panels unique export indices and writes two source-link records per
 * panel. It finds a panel's highest voltage-drop branch circuit and builds tree labels from feeder
 * circuit numbers. It maps the current selection or panel schedule view to panel ids, and pushes
 * model data into one-line detail components. Connect links a downstream device to an upstream
 * panel by creating or re-pointing power circuits, each in its own transaction. GetIxPanelExport
 * reads and adds to the shared UsedIxPanelExport dictionary, while DoExportLinksHelper only reads
 * stored indices, so the indices it writes are the ones assigned before it runs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit;

namespace ZallaNix
{
    partial class DistributionEquipment
    {
        #region Export

        /// <summary>
        /// Returns the panel's stored export index unless it is zero or UsedIxPanelExport already
        /// holds it; then it takes the next free value above the document counter. Example: stored
        /// 5 is already used, the counter is 7 and 8 is used, so the result is 9, and both the
        /// counter and the panel are set to 9. A second call for the same panel in one pass finds
        /// its own index already recorded and allocates a new one.
        /// </summary>
        public static int GetIxPanelExport(FamilyInstance distributionEquipment, DMElementInfo infoPanel)
        {
            int iEx = infoPanel.GetInt("ixPanelExport");

            // An index already handed out counts as unassigned, so it is replaced rather than
            // shared by two panels.
            if (UsedIxPanelExport.ContainsKey(iEx))
            {
                iEx = 0;
            }

            if (iEx == 0)
            {
                DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(distributionEquipment);

                // Counting starts one above the document-wide counter and skips past every value
                // UsedIxPanelExport already holds.
                iEx = infoDoc.GetInt("ixPanelExportNext") + 1;

                while (UsedIxPanelExport.ContainsKey(iEx))
                {
                    iEx++;
                }

                // The counter is moved to the value just taken, so the next allocation starts
                // above it.
                infoDoc.SetInt("ixPanelExportNext", iEx);
                infoDoc.SaveDuringTransaction();

                infoPanel.SetInt("ixPanelExport", iEx);
                infoPanel.SaveDuringTransaction();
            }

            // Add cannot meet a duplicate key here: either iEx was not in the dictionary, or the
            // loop above moved it past every used value.
            UsedIxPanelExport.Add(iEx, iEx);

            return iEx;
        }

        /// <summary>
        /// Writes link records for every panel FindAllPanels returns with all three flags false, in
        /// the order it returns them.
        /// </summary>
        public static void DoExportLinks(Document doc, System.IO.StreamWriter fExport)
        {
            List<FamilyInstance> panels = FindAllPanels(doc, false, false, false);
            foreach (FamilyInstance distributionEquipment in panels)
            {
                DoExportLinksHelper(distributionEquipment, fExport);
            }
        }

        /// <summary>
        /// Writes exactly two PANELLINK records, numbered 1 and 2, for the panel. Each record has
        /// five lines: the tag, the source number, the upstream index or UTILITY, this panel's
        /// stored index, and a connection field. Feeders beyond the second are not written.
        /// </summary>
        public static void DoExportLinksHelper(FamilyInstance panel, System.IO.StreamWriter fExport)
        {
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);

            List<ElectricalSystem> feeders = FindFeeders(panel);

            // A panel with no feeder gets UTILITY for both sources, with connection field 0.
            if (feeders.Count == 0)
            {
                fExport.WriteLine("<PANELLINK>");
                fExport.WriteLine("1");
                fExport.WriteLine("UTILITY");
                fExport.WriteLine(infoPanel.GetInt("ixPanelExport"));
                fExport.WriteLine("0");
                fExport.WriteLine("<PANELLINK>");
                fExport.WriteLine("2");
                fExport.WriteLine("UTILITY");
                fExport.WriteLine(infoPanel.GetInt("ixPanelExport"));
                fExport.WriteLine("0");
            }

            if (feeders.Count > 0)
            {
                fExport.WriteLine("<PANELLINK>");
                fExport.WriteLine("1");
                // The upstream index is the one stored on the feeder's base equipment, so that
                // panel needs an index already saved.
                DMElementInfo infoUpstreamEquipment1 = ElementInfo.GetPanelInfo(feeders[0].BaseEquipment);
                fExport.WriteLine(infoUpstreamEquipment1.GetInt("ixPanelExport"));
                fExport.WriteLine(infoPanel.GetInt("ixPanelExport"));

                // The connection field is -1 for a double connection and 0 for a feedthrough;
                // otherwise it is the feeder's start slot number.
                int iFeederConnectionType1 = GetFeederConnectionType(feeders[0]);
                if (iFeederConnectionType1 == iConnectionTypeDouble)
                {
                    fExport.WriteLine("-1"); // 3-phase feeder (interpreted as phase 3)
                }
                else if (iFeederConnectionType1 == iConnectionTypeFeedthrough)
                {
                    fExport.WriteLine("0"); // 3 phase-all phases feeder
                }
                else
                {
                    fExport.WriteLine(feeders[0].StartSlot);
                }
            }

            // The second record is built the same way from the second feeder.
            if (feeders.Count > 1)
            {
                fExport.WriteLine("<PANELLINK>");
                fExport.WriteLine("2");
                DMElementInfo infoUpstreamEquipment2 = ElementInfo.GetPanelInfo(feeders[1].BaseEquipment);
                fExport.WriteLine(infoUpstreamEquipment2.GetInt("ixPanelExport"));
                fExport.WriteLine(infoPanel.GetInt("ixPanelExport"));

                int iFeederConnectionType2 = GetFeederConnectionType(feeders[1]);
                if (iFeederConnectionType2 == iConnectionTypeDouble)
                {
                    fExport.WriteLine("-1"); // 3-phase feeder (interpreted as phase 3)
                }
                else if (iFeederConnectionType2 == iConnectionTypeFeedthrough)
                {
                    fExport.WriteLine("0"); // 3 phase-all phases feeder
                }
                else
                {
                    fExport.WriteLine(feeders[1].StartSlot);
                }
            }
            else if (feeders.Count == 1)
            {
                // With a single feeder, source 2 is written as a UTILITY placeholder so the panel
                // still has two records.
                fExport.WriteLine("<PANELLINK>");
                fExport.WriteLine("2");
                fExport.WriteLine("UTILITY");
                fExport.WriteLine(infoPanel.GetInt("ixPanelExport"));
                fExport.WriteLine("0");
            }
        }
        #endregion Export

        /// <summary>
        /// Scans the circuits assigned to the panel, skipping any that Circuit.IsFeeder reports as
        /// feeders, and keeps the one with the largest DMEN_Circuit_VoltageDrop value. The result
        /// is null if the panel or its MEPModel is null, or if no circuit has a drop above 0. The
        /// test is strictly greater, so on a tie the first circuit is kept: drops of 1.2, 3.0 and
        /// 3.0 return the second circuit.
        /// </summary>
        public static void GetMaxVoltageDropCircuit(FamilyInstance panel, out ElectricalSystem return_es)
        {
            return_es = null;

            double max_VoltageDrop = 0;

            if (panel != null && panel.MEPModel != null)
            {
                foreach (ElectricalSystem es in panel.MEPModel.GetAssignedElectricalSystems())
                {
                    FamilyInstance feeder;

                    if (!Circuit.IsFeeder(es, out feeder))
                    {
                        Parameter p = es.get_Parameter(DMP.DMEN_Circuit_VoltageDrop);

                        if (p != null && p.AsDouble() > max_VoltageDrop)
                        {
                            return_es = es;
                            max_VoltageDrop = p.AsDouble();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the label for a panel shown under upstreamPanel, marking which feeder or feeders
        /// come from that upstream panel. With circuit numbers, two feeders give: first feeder not
        /// from upstream shows feeder 2's number; both from upstream shows both numbers; otherwise
        /// feeder 1's number. One feeder shows its number without checking the upstream panel, and
        /// none shows the bare name. Without circuit numbers, the first test needs only one feeder,
        /// so a lone feeder from elsewhere is labelled "(Feeder 2)". A lone feeder from
        /// upstreamPanel gives the bare name.
        /// </summary>
        public static string PanelNameForTree(FamilyInstance panel, FamilyInstance upstreamPanel, ref List<ElectricalSystem> feeders, bool bDisplayCircuitNumber = true)
        {

            if (bDisplayCircuitNumber)
            {
                if (feeders.Count > 1 && feeders[0].BaseEquipment.Id != upstreamPanel.Id)
                {
                    return panel.Name + " (" + Circuit.ConvertCircuitNumberToString(feeders[1]) + " , Feeder 2)";
                }
                else if (feeders.Count > 1 && feeders[1].BaseEquipment.Id == upstreamPanel.Id)
                {
                    return panel.Name + " ("
                        + Circuit.ConvertCircuitNumberToString(feeders[0])
                        + ", Feeder 1 & " + Circuit.ConvertCircuitNumberToString(feeders[1])
                        + ", Feeder 2)";
                }
                else if (feeders.Count > 1)
                {
                    return panel.Name + " (" + Circuit.ConvertCircuitNumberToString(feeders[0]) + ", Feeder 1)";
                }
                else if (feeders.Count > 0)
                {
                    return panel.Name + " (" + Circuit.ConvertCircuitNumberToString(feeders[0]) + ")";
                }
                else
                {
                    return panel.Name;
                }
            }
            else
            {
                if (feeders.Count > 0 && feeders[0].BaseEquipment.Id != upstreamPanel.Id)
                {
                    return panel.Name + " (Feeder 2)";
                }
                else if (feeders.Count > 1 && feeders[1].BaseEquipment.Id == upstreamPanel.Id)
                {
                    return panel.Name + " (Feeder 1 & Feeder 2)";
                }
                else if (feeders.Count > 1)
                {
                    return panel.Name + " (Feeder 1)";
                }
                else
                {
                    return panel.Name;
                }
            }
        }

        /// <summary>
        /// Returns only the first selected panel id, or 0 when none is found, and discards the
        /// circuit id.
        /// </summary>
        public static int GetSelectedPanel(UIDocument uidoc)
        {
            int iCircuitId = 0;

            return GetSelectedPanel(uidoc, out iCircuitId);
        }

        /// <summary>
        /// Both values come from FirstOrDefault, so each is 0 when its list is empty. The circuit
        /// id belongs to the first circuit-derived panel, which need not be the first panel in the
        /// list.
        /// </summary>
        public static int GetSelectedPanel(UIDocument uidoc, out int iCircuitId)
        {
            iCircuitId = 0;

            List<int> iCircuitId_list = new List<int>();

            List<int> iPanel_list = GetSelectedPanel(uidoc, out iCircuitId_list);

            iCircuitId = iCircuitId_list.FirstOrDefault();

            return iPanel_list.FirstOrDefault();
        }

        /// <summary>
        /// Resolves the panel schedule view's target, or each selected element, to panel element
        /// ids. Schedule graphics resolve to their panel, panels to themselves, and one-line detail
        /// components to their device model. Any other instance resolves to the base equipment of
        /// each circuit it is on, and those circuit ids are collected alongside. Only
        /// schedule-graphic panels are de-duplicated, so the same panel can appear more than once.
        /// </summary>
        public static List<int> GetSelectedPanel(UIDocument uidoc, out List<int> iCircuitId_list)
        {
            int iPanel = -1;
            int iCircuitId = 0;

            List<int> iPanel_list = new List<int>();

            iCircuitId_list = new List<int>();

            // The cast below relies on this ViewType check; in a schedule view the selection is
            // ignored and only the schedule's target is used.
            if (uidoc.Document.ActiveView.ViewType == ViewType.PanelSchedule)
            {
                // User is viewing a Panel Schedule. Check to see if it's a Panel Schedule
                PanelScheduleView ps = (PanelScheduleView)uidoc.Document.ActiveView;

                Element elem = uidoc.Document.GetElement(ps.TargetId);

                FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(elem);

                if (fi != null)
                {
                    if (IsPanel(fi))
                    {
                        iPanel = fi.Id.GetIntValue();
                        iPanel_list.Add(iPanel);
                    }
                }
            }
            else
            {
                Selection sel = uidoc.Selection;

                foreach (ElementId eId in sel.GetElementIds())
                {
                    Element elem = uidoc.Document.GetElement(eId);

                    FamilyInstance fi;

                    // An element that gives no family instance may still be panel schedule
                    // graphics, so it is looked up as such.
                    if ((fi = DMUtil.GetFamilyInstanceFromElement(elem)) == null)
                    {
                        FamilyInstance GetPanelSchedule;

                        if ((GetPanelSchedule = PanelScheduleMakerNS.PanelScheduleMakerOperations.PanelFromScheduleElement(elem)) != null)
                        {
                            iPanel = GetPanelSchedule.Id.GetIntValue();
                            if (iPanel_list.Contains(iPanel) == false) iPanel_list.Add(iPanel);
                        }
                    }
                    else if (IsPanel(fi))
                    {
                        iPanel = fi.Id.GetIntValue();
                        iPanel_list.Add(iPanel);
                    }
                    else if (fi.Category.Id == uidoc.Document.Settings.Categories.get_Item(Autodesk.Revit.DB.BuiltInCategory.OST_DetailComponents).Id) //one-line symbol, not model circuit
                    { //return the selected panel from one-line
                        fi = OneLineDiagram.DeviceModelFromOneLine(fi);
                        if (fi != null)
                        {
                            iPanel = fi.Id.GetIntValue();
                            iPanel_list.Add(iPanel);
                        }
                    }
                    else
                    {
                        MEPModel mepModelChild = fi.MEPModel;

                        if (mepModelChild != null)
                        {
                            foreach (ElectricalSystem es in mepModelChild.GetElectricalSystems())
                            {
                                // Only branch circuits with a base equipment count, so an
                                // unconnected circuit adds neither a panel nor a circuit id.
                                if (es.CircuitType == CircuitType.Circuit && es.BaseEquipment != null)
                                {
                                    iPanel = es.BaseEquipment.Id.GetIntValue();
                                    iPanel_list.Add(iPanel);
                                    iCircuitId = es.Id.GetIntValue();
                                    iCircuitId_list.Add(iCircuitId);
                                }
                            }
                        }
                    }
                }
            }


            return iPanel_list;
        }

        /// <summary>
        /// Resolves panels like GetSelectedPanel but collects no circuit ids. A one-line feeder
        /// symbol resolves to the downstream device it feeds instead of its device model. In a
        /// schedule view whose target is not a panel, the result is a single -1; an empty selection
        /// outside such a view gives an empty list.
        /// </summary>
        public static List<int> GetSelectedPanels(UIDocument uidoc)
        {
            if (uidoc.Document.ActiveView.ViewType == ViewType.PanelSchedule)
            {
                // User is viewing a Panel Schedule. Check to see if it's a Panel Schedule
                PanelScheduleView ps = (PanelScheduleView)uidoc.Document.ActiveView;

                Element elem = uidoc.Document.GetElement(ps.TargetId);

                FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(elem);

                if (fi != null)
                {
                    if (IsPanel(fi))
                    {
                        return new List<int>
                        {
                            fi.Id.GetIntValue(),
                        };
                    }
                }
            }
            else
            {
                Selection sel = uidoc.Selection;

                List<int> iPanel_list = new List<int>();

                foreach (ElementId eId in sel.GetElementIds())
                {
                    Element elem = uidoc.Document.GetElement(eId);

                    FamilyInstance fi;

                    if ((fi = DMUtil.GetFamilyInstanceFromElement(elem)) == null)
                    {
                        FamilyInstance GetPanelSchedule;

                        if ((GetPanelSchedule = PanelScheduleMakerNS.PanelScheduleMakerOperations.PanelFromScheduleElement(elem)) != null)
                        {
                            int iPanel = GetPanelSchedule.Id.GetIntValue();
                            if (iPanel_list.Contains(iPanel) == false) iPanel_list.Add(iPanel);
                        }
                    }
                    else if (IsPanel(fi))
                    {
                        iPanel_list.Add(fi.Id.GetIntValue());
                    }
                    else if (fi.Category.Id == uidoc.Document.Settings.Categories.get_Item(Autodesk.Revit.DB.BuiltInCategory.OST_DetailComponents).Id) //one-line symbol, not model circuit
                    {
                        DMElementInfo infoDeviceInstance = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

                        // A feeder symbol stands for the device it feeds, read from its stored
                        // "idDeviceDownstream".
                        if (infoDeviceInstance.GetBool("bOneLineFeeder"))
                        {
                            ElementId idDeviceDownstream = infoDeviceInstance.GetId("idDeviceDownstream");

                            // The as cast turns a missing element or one that is not a family
                            // instance into null, which is skipped.
                            FamilyInstance DeviceDownstream = uidoc.Document.GetElement(idDeviceDownstream) as FamilyInstance;

                            if (DeviceDownstream != null)
                            {
                                iPanel_list.Add(DeviceDownstream.Id.GetIntValue());
                            }
                        }
                        else
                        {
                            fi = OneLineDiagram.DeviceModelFromOneLine(fi);

                            if (fi != null)
                            {
                                iPanel_list.Add(fi.Id.GetIntValue());
                            }
                        }
                    }
                    else
                    {
                        MEPModel mepModelChild = fi.MEPModel;

                        if (mepModelChild != null)
                        {
                            foreach (ElectricalSystem es in mepModelChild.GetElectricalSystems())
                            {
                                if (es.CircuitType == CircuitType.Circuit && es.BaseEquipment != null)
                                {
                                    iPanel_list.Add(es.BaseEquipment.Id.GetIntValue());
                                }
                            }
                        }
                    }
                }

                return iPanel_list;
            }

            // Reached only from a panel schedule view whose target is not a panel.
            return new List<int>() { -1 };
        }
         
        /// <summary>
        /// Returns 2 when the above-mains-lugs-only parameter is 1, otherwise 3 when its
        /// three-phase version is 1, otherwise 1. The first parameter is checked first, so when
        /// both are 1 the result is 2; a missing parameter counts as not set.
        /// </summary>
        public static int GetLugs(FamilyInstance distributionEquipment)
        {
            Parameter mainBreaker3Phases = distributionEquipment.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_ABOVE_MAINS_LUGS_ONLY_PARAM);
          
            if (mainBreaker3Phases != null && mainBreaker3Phases.AsInteger() == 1)
            {
                return 2;
            }
            else
            {
                Parameter mainLugs3Phases = distributionEquipment.get_Parameter(BuiltInParameter.RBS_ELEC_THREE_PHASE_PANEL_ABOVE_MAINS_LUGS_ONLY_PARAM);
                
                if (mainLugs3Phases != null && mainLugs3Phases.AsInteger() == 1)
                {
                    return 3;
                }
                else return 1;
            }
        }

        /// <summary>
        /// Refreshes every one-line detail component from the model element it is linked to.
        /// Checkout runs first so that, in a workshared model, the symbols can be edited. Device
        /// symbols linked to a non-panel instance and feeder symbols linked to an existing circuit
        /// receive data inside one transaction. Panels are refreshed after the commit through
        /// TransferDataFromEquipment, then all feeder schedules are updated. Returns the symbols
        /// whose link was broken, after their data has been cleared.
        /// </summary>
        public static List<FamilyInstance> TransferOneLineDiagram(Document doc)
        {
            CheckoutTransferOneLineElements(doc);

            List<FamilyInstance> deviceInstances = new List<FamilyInstance>();

            using (Transaction t = new Transaction(doc))
            {
                t.Start("Calculated DME information");

                FilteredElementCollector deviceCollector = new FilteredElementCollector(doc);
                deviceCollector.OfCategory(BuiltInCategory.OST_DetailComponents);
                deviceCollector.OfClass(typeof(FamilyInstance));

                foreach (FamilyInstance deviceInstance in deviceCollector.ToElements())
                {
                    DMElementInfo infoDeviceInstance = ElementInfo.GetOneLineInstanceDeviceInfo(deviceInstance);

                    if (infoDeviceInstance.GetBool("bOneLineDevice"))
                    {
                        FamilyInstance fi = doc.GetElement(infoDeviceInstance.GetId("idOneLineDevice")) as FamilyInstance;

                        if (fi != null)
                        {
                            // Panel symbols are skipped here because the loop after the commit
                            // covers every panel.
                            if (IsPanel(fi) == false)
                            {
                                // Symbols that are not editable are left untouched and are not
                                // reported as orphans.
                                if (!deviceInstance.IsEditable()) continue;
                                OneLineDiagram.TransferData(fi, deviceInstance, true);
                            }
                        }
                        else
                        {
                            // Linked device does not exist
                            deviceInstances.Add(deviceInstance);

                            OneLineDiagram.ClearData(deviceInstance);
                        }
                    }
                    else if (infoDeviceInstance.GetBool("bOneLineFeeder"))
                    {
                        ElementId id;

                        // Feeder symbols without a stored "idCircuit" entry are skipped entirely.
                        if (infoDeviceInstance.TryGetId("idCircuit", out id))
                        {
                            // An id of -1 means no circuit, so it goes on to the unlinked-feeder
                            // check.
                            if (id.GetIntValue() != -1)
                            {
                                Element e = doc.GetElement(id);
                                ElectricalSystem circuit = e as ElectricalSystem;

                                if (circuit != null)
                                {
                                    if (!deviceInstance.IsEditable()) continue;
                                    OneLineDiagram.TransferData(circuit, deviceInstance, false);
                                    // Leaving here keeps a linked feeder from reaching the
                                    // unlinked handling below.
                                    continue;
                                }
                            }

                            // Linked feeder does not exist

                            if (OneLineDiagram.CheckUnlinkedFeeder(deviceInstance, infoDeviceInstance))
                            {
                                deviceInstances.Add(deviceInstance);

                                OneLineDiagram.ClearData(deviceInstance);
                            }
                        }
                    }
                }

                t.Commit();
            }

            foreach (FamilyInstance panel in FindAllPanels(doc, false, false, false))
            {
                OneLineDiagram.TransferDataFromEquipment(panel);
            }

            FeederSchedule.UpdateAllSchedules(doc);


            return deviceInstances;
        }


        /// <summary>
        /// In a workshared model only, collects device symbols and feeder symbols that hold any
        /// "idCircuit" entry, even -1. It updates all feeder schedules and then checks out the
        /// collected ids in one call. A symbol flagged as both a device and a feeder is added
        /// twice.
        /// </summary>
        public static void CheckoutTransferOneLineElements(Document doc)
        {
            if (!doc.IsWorkshared) return;

            List<ElementId> ids = new List<ElementId>();

            FilteredElementCollector deviceCollector = new FilteredElementCollector(doc);
            deviceCollector.OfCategory(BuiltInCategory.OST_DetailComponents);
            deviceCollector.OfClass(typeof(FamilyInstance));

            foreach (FamilyInstance deviceInstance in deviceCollector.ToElements())
            {
                DMElementInfo infoDeviceInstance = ElementInfo.GetOneLineInstanceDeviceInfo(deviceInstance);

                if (infoDeviceInstance.GetBool("bOneLineDevice"))
                {
                    ids.Add(deviceInstance.Id);
                }

                if (infoDeviceInstance.GetBool("bOneLineFeeder"))
                {
                    ElementId id;

                    if (infoDeviceInstance.TryGetId("idCircuit", out id))
                    {
                        ids.Add(deviceInstance.Id);
                    }
                }
            }

            FeederSchedule.UpdateAllSchedules(doc);

            DMUtil.CheckoutElements(doc, ids);
        }

        /// <summary>
        /// Rejects an upstream element that is not a panel, or a device connected to itself, after
        /// showing a message; it does not check whether a connection is already present.
        /// </summary>
        public static bool CanConnect(FamilyInstance panelUpstream, FamilyInstance deviceDownstream)
        {
            if (!IsPanel(panelUpstream))
            {
                DMUtil.MessageBox("Cannot connect to selected device.\nIt is not a piece of distribution equipment.");
                return false;
            }
            else if (panelUpstream.Id == deviceDownstream.Id)
            {
                DMUtil.MessageBox("Cannot connect equipment to itself.");
                return false;
            }

            return true;
        }

        public static ElectricalSystem Connect(FamilyInstance panelUpstream, FamilyInstance deviceDownstream)
        {
            bool bSecondConnectionPossible = false;

            return Connect(panelUpstream, deviceDownstream, out bSecondConnectionPossible);
        }

        /// <summary>
        /// Takes the first two electrical connectors of the downstream device. A device with two
        /// can have two sources: a free connector gets a new circuit, and otherwise an existing
        /// feeder is re-pointed after the user picks one. A device with one connector gets a new
        /// circuit if it is free; otherwise its feeder is re-pointed unless it already comes from
        /// this panel. Each change is made in its own transaction and rolled back when SetPanel
        /// fails, returning null.
        /// </summary>
        public static ElectricalSystem Connect(FamilyInstance panelUpstream, FamilyInstance deviceDownstream, out bool bSecondConnectionPossible)
        {
            bSecondConnectionPossible = false;

            Document doc = panelUpstream.Document;

            Connector connector1 = null, connector2 = null;
            if (deviceDownstream == null || !deviceDownstream.IsValidObject)
            {
                return null;
            }
            if (deviceDownstream.MEPModel == null || deviceDownstream.MEPModel.ConnectorManager == null
                || deviceDownstream.MEPModel.ConnectorManager.Connectors == null)
            {
                DMUtil.MessageBox("Error connecting device.\n\nUse standard Revit commands to connect this device.");
                return null;
            }

            foreach (Connector connector in deviceDownstream.MEPModel.ConnectorManager.Connectors)
            {
                if (connector.Domain == Domain.DomainElectrical)
                {
                    if (connector1 == null)
                    {
                        connector1 = connector;
                    }
                    else if (connector2 == null)
                    {
                        connector2 = connector;
                    }
                }
            }

            // connector2 is set only when the device has at least two electrical connectors.
            if (connector2 != null)
            {
                // An AllRefs size of 0 means nothing is attached to the connector yet.
                if (connector1.AllRefs.Size == 0)
                {
                    using (Transaction t = new Transaction(doc, "Connected distribution equipment"))
                    {
                        t.Start();
                        // The circuit is created on the connector before SetPanel; rolling back on
                        // failure discards it again.
                        ElectricalSystem circuit = ElectricalSystem.Create(connector1, ElectricalSystemType.PowerCircuit);
                        DMUtil.MarkEditable(circuit);
                        if (circuit.SetPanel(panelUpstream, deviceDownstream))
                        {
                            t.Commit();

                            // Checked after the commit; true means the device's other connector
                            // can still take a second source.
                            bSecondConnectionPossible = (connector2.AllRefs.Size == 0);

                            if (bSecondConnectionPossible)
                            {
                                // Feeder number 1 is stored on the circuit only when the second
                                // connector is still open.
                                DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(circuit);
                                infoCircuit.SetInt("iFeederNumber", 1);
                                infoCircuit.Save();
                            }

                            return circuit;
                        }
                        else
                        {
                            t.RollBack();
                            return null;
                        }
                    }
                }

                if (connector2.AllRefs.Size == 0)
                {
                    using (Transaction t = new Transaction(doc, "Connected distribution equipment"))
                    {
                        t.Start();
                        ElectricalSystem circuit = ElectricalSystem.Create(connector2, ElectricalSystemType.PowerCircuit);
                        DMUtil.MarkEditable(circuit);
                        if (circuit.SetPanel(panelUpstream, deviceDownstream))
                        {
                            t.Commit();
                            return circuit;
                        }
                        else
                        {
                            t.RollBack();
                            return null;
                        }
                    }
                }

                List<ElectricalSystem> feeders = FindFeeders(deviceDownstream);

                // When both connectors already carry feeders, the user chooses which source to
                // move to this panel.
                if (feeders.Count == 2)
                {
                    FindUpstreamPanels(deviceDownstream);

                    int iChoice = DMUtil.DoTaskDialog("Distribution equipment already connected to two sources.",
                                       "Which source do you want to connect to?",
                                       "Source 1 (Currently connected to " + feeders[0].BaseEquipment.Name + ")",
                                       "Source 2 (Currently connected to " + feeders[1].BaseEquipment.Name + ")",
                                       1, true);

                    // Any choice other than 1 or 2 returns null without changing anything.
                    if (iChoice == 1)
                    {
                        using (Transaction t = new Transaction(doc, "Connected distribution equipment"))
                        {
                            t.Start();
                            if (feeders[0].SetPanel(panelUpstream, deviceDownstream))
                            {
                                t.Commit();
                                return feeders[0];
                            }
                            else
                            {
                                t.RollBack();
                                return null;
                            }
                        }
                    }
                    else if (iChoice == 2)
                    {
                        using (Transaction t = new Transaction(doc, "Connected distribution equipment"))
                        {
                            t.Start();
                            if (feeders[1].SetPanel(panelUpstream, deviceDownstream))
                            {
                                t.Commit();
                                return feeders[1];
                            }
                            else
                            {
                                t.RollBack();
                                return null;
                            }
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    // Neither connector has AllRefs size 0, and there are not exactly two feeders.
                    // A connector whose refs include no ElectricalSystem still gets a new circuit,
                    // and connector1 is tried first.
                    List<Connector> connectorList = new List<Connector> { connector1, connector2 };

                    foreach (Connector con in connectorList)
                    {
                        bool bUnconnected = false;
                        foreach (Connector con2 in con.AllRefs)
                        {
                            ElectricalSystem report = con2.Owner as ElectricalSystem;
                            if (report != null)
                            {
                                bUnconnected = true;
                            }
                        }
                        if (bUnconnected == false)
                        {
                            return Connect_SetPanel(con, panelUpstream, deviceDownstream);
                        }
                    }

                    // Reached when both connectors carry an electrical system; the method then
                    // falls through to return null.
                    DMUtil.MessageBox("Error connecting device.\n\nUse standard Revit commands to connect this device.");
                }
            }
            else if (connector1 != null)
            {
                // With one electrical connector, a free connector simply gets a new circuit from
                // this panel.
                if (connector1.AllRefs.Size == 0)
                {
                    return Connect_SetPanel(connector1, panelUpstream, deviceDownstream);
                }
                else
                {
                    List<ElectricalSystem> feeders = FindFeeders(deviceDownstream);

                    // Only the first feeder decides: it is re-pointed if it has no base equipment
                    // or comes from another panel, otherwise a message is shown. Either way the
                    // method returns on the first pass.
                    foreach (ElectricalSystem feeder in feeders)
                    {
                        if (feeder.BaseEquipment == null || feeder.BaseEquipment.Id != panelUpstream.Id)
                        {
                            using (Transaction t = new Transaction(doc, "Connected distribution equipment"))
                            {
                                t.Start();
                                if (feeder.SetPanel(panelUpstream, deviceDownstream))
                                {
                                    t.Commit();
                                    return feeder;
                                }
                                else
                                {
                                    t.RollBack();
                                    return null;
                                }
                            }
                        }
                        else
                        {
                            DMUtil.MessageBox(deviceDownstream.Name + " is already fed from " + panelUpstream.Name + ".");
                            return null;
                        }
                    }


                    // Reached only when FindFeeders finds none. The first ElectricalSystem among
                    // the connector's refs is re-pointed, or reported if it already comes from
                    // this panel.
                    foreach (Connector con in connector1.AllRefs)
                    {
                        ElectricalSystem report = con.Owner as ElectricalSystem;

                        if (report != null)
                        {
                            if (report.BaseEquipment == null || report.BaseEquipment.Id != panelUpstream.Id)
                            {

                                using (Transaction t = new Transaction(doc, "Connected distribution equipment"))
                                {
                                    t.Start();
                                    if (report.SetPanel(panelUpstream, deviceDownstream))
                                    {
                                        t.Commit();
                                    }
                                    else
                                    {
                                        t.RollBack();
                                        return null;
                                    }
                                }

                                return report;
                            }
                            else
                            {
                                DMUtil.MessageBox(deviceDownstream.Name + " is already fed from " + panelUpstream.Name + ".");
                                return null;
                            }
                        }
                    }

                    // The connector has refs but none is an electrical system, so a new circuit is
                    // created on it.
                    return Connect_SetPanel(connector1, panelUpstream, deviceDownstream);
                }
            }

            // Reached when the device has no electrical connector, or both connectors are taken
            // and no new circuit could be made.
            return null;
        }

        /// <summary>
        /// Creates a power circuit on the given connector and assigns it to the panel in one
        /// transaction. It returns the circuit, or null after a rollback when SetPanel fails.
        /// </summary>
        private static ElectricalSystem Connect_SetPanel(Connector con, FamilyInstance panelUpstream, FamilyInstance deviceDownstream)
        {
            using (Transaction t = new Transaction(panelUpstream.Document, "connection"))
            {
                t.Start();
                ElectricalSystem es = ElectricalSystem.Create(con, ElectricalSystemType.PowerCircuit);
                DMUtil.MarkEditable(es);
                if (es.SetPanel(panelUpstream, deviceDownstream))
                {
                    t.Commit();
                    return es;
                }
                else
                {
                    t.RollBack();
                    return null;
                }
            }
        }

        /// <summary>
        /// Passes the circuit and device to the three-argument overload and discards its
        /// second-connection flag.
        /// </summary>
        public static ElectricalSystem Connect(ElectricalSystem es, FamilyInstance deviceDownstream)
        {
            bool bSecondConnectionPossible = false;

            return Connect(es, deviceDownstream, out bSecondConnectionPossible);
        }



    }
}
