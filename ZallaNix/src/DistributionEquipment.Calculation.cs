/*
 * Runs the electrical calculations over distribution equipment, either for the whole model or for
 * one starting panel and the panels ordered from it. A public entry point opens a transaction and
 * checks out the elements it will touch. It then runs one or two calculation passes, each of which
 * labels the panel tree, updates panel and circuit parameters, and runs fault, arc flash and
 * voltage drop per panel. After the transaction commits, panel schedules are refreshed.
 * FindFeeders resolves the primary and secondary feeders of a panel and caches them in
 * feederCache, which most other steps here read through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Electrical;
using ZallaNix.PanelScheduleMakerNS;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{

    internal static partial class DistributionEquipment
    {

        // Find Feeders fed from this distribution equipment
        // based on Distribution Equipment's MEP Model
        public static List<ElectricalSystem> FindFeeders(this FamilyInstance panel)
        {
            // If feeders have been calculated, return cached value.
            // Otherwise, calculate and return value.
            List<ElectricalSystem> feeders;
            // The cache is keyed by the panel's integer id, and the same list instance stored
            // there is handed back on every later call for that panel.
            if (feederCache != null && feederCache.TryGetValue(panel.Id.GetIntValue(), out feeders))
            {
                return feeders;
            }
            
            feeders = new List<ElectricalSystem>();

            if (panel == null)
                return feeders;
            //get panel circuits and based on panel parameter separate out circuits connected to the panel as feeders
            MEPModel model = panel.MEPModel;
            // A panel with no model or no connected circuits gets an empty list, and that empty
            // result is cached as well.
            if (null == model || 0 == model.GetElectricalSystems().Count)
            {
                if (feederCache != null)
                {
                    feederCache.Add(panel.Id.GetIntValue(), feeders);
                }
                return feeders;   // empty
            }

            //will only happen on the first iteration because feeders to a panel cannot have the same panel for baseEquipment
            FamilyInstance feederFedBy = null;
            // Holds the first qualifying feeder so it can be ranked against the second one when
            // that is found.
            ElectricalSystem feeder2 = null;

            //go through the circuit connected to this panel if it is a feeder(has base equipment as the panel)
            //if it is the first feeder circuit start a list else do primary and secondary comparison
            foreach (object electricalSystem1 in model.GetElectricalSystems())
            {
                ElectricalSystem circuit1 = electricalSystem1 as ElectricalSystem;
                if (null == circuit1) { continue; }

                {
                    FamilyInstance feederFedBy1 = circuit1.BaseEquipment;
                    if (feederFedBy1 == null) { continue; }

                    // Only circuits whose base equipment is some other element that IsPanel
                    // accepts count as feeders; circuits this panel feeds itself carry this panel
                    // as base equipment and are skipped.
                    if (feederFedBy1.Id != panel.Id && IsPanel(feederFedBy1))
                    {
                        if (feederFedBy == null)
                        {
                            //first panel found start list of feeders
                            feederFedBy = feederFedBy1;
                            feeder2 = circuit1;
                            feeders.Add(circuit1);
                        }
                        else // found the second panel, only two will be returned
                        {
                            // Clear feeders because earlier feeder was either duplicate or had different panel than this feeder.
                            // Want feeders from same panel and then keep track of primary / secondary feeders.
                            feeders.Clear();
                            //both feeders found now
                            //order the primary and secondary feeder by panel id as proxy for which one is primary.
                            DMElementInfo infoCircuit1 = circuit1.GetCircuitInfo();
                            DMElementInfo infoFeeder2 = feeder2.GetCircuitInfo();

                            // iFeederNumber is the stored primary/secondary marker of each
                            // circuit; the checks below put the circuit marked 1, or the other one
                            // marked 2, first.
                            int iFeeder1PrimarySec = infoCircuit1.GetInt("iFeederNumber");
                            int iFeeder2PrimarySec = infoFeeder2.GetInt("iFeederNumber");

                            //if both different than the ugly algorithm can go away
                            if (iFeeder1PrimarySec == iFeeder2PrimarySec)
                            {
                                //use panel id to determines primary secondary
                                if (feederFedBy1.Id < feederFedBy.Id)
                                {
                                    feeders.Add(circuit1);
                                    feeders.Add(feeder2);
                                }
                                else
                                {
                                    feeders.Add(feeder2);
                                    feeders.Add(circuit1);
                                }
                            }
                            else if (iFeeder1PrimarySec == 1 || iFeeder2PrimarySec == 2)
                            {
                                feeders.Add(circuit1);
                                feeders.Add(feeder2);
                            }
                            else if (iFeeder2PrimarySec == 1 || iFeeder1PrimarySec == 2)
                            {
                                feeders.Add(feeder2);
                                feeders.Add(circuit1);
                            }
                            else
                            {
                                // Markers that are unequal but are neither 1 nor 2 for the
                                // deciding side, such as 0 and 3, fall back to the base-equipment
                                // id order.
                                if (feederFedBy1.Id < feederFedBy.Id)
                                {
                                    feeders.Add(circuit1);
                                    feeders.Add(feeder2);
                                }
                                else
                                {
                                    feeders.Add(feeder2);
                                    feeders.Add(circuit1);
                                }
                            }

                            if (feederCache != null)
                            {
                                feederCache.Add(panel.Id.GetIntValue(), feeders);
                            }
                            // The loop stops at the second qualifying feeder, so at most two
                            // feeders are ever returned, and any further circuits are not looked
                            // at.
                            return feeders;
                        }
                    }
                }
            }

            // Reached with zero or one feeder; that result is cached too.
            if (feederCache != null)
            {
                feederCache.Add(panel.Id.GetIntValue(), feeders);
            }
            return feeders;
        }

        /// <summary>
        /// Writes elevation and FLA/MCA/MOCP sizing parameters on fixture-like family instances,
        /// and switches the fault, voltage drop and arc flash display parameters to "No" on
        /// electrical equipment that is not a panel.
        /// </summary>
        public static void CalculateFixtures(Document doc, Transaction t)
        {
            // Get all electrical fixtures, lighting fixtures, lighting devices, mechanical equipment and specialty equipment.
            List<ElementId> listCheckout = new List<ElementId>();
            List<FamilyInstance> lightingFixtures = new List<FamilyInstance>();
            List<BuiltInCategory> categoryList = new List<BuiltInCategory>();
            categoryList.Add(BuiltInCategory.OST_ElectricalFixtures);
            categoryList.Add(BuiltInCategory.OST_LightingFixtures);
            categoryList.Add(BuiltInCategory.OST_LightingDevices);
            categoryList.Add(BuiltInCategory.OST_MechanicalEquipment);
            categoryList.Add(BuiltInCategory.OST_SpecialityEquipment);
            // Each category gets its own collector because OfCategory takes a single category; all
            // five result sets go into one list.
            foreach (BuiltInCategory cat in categoryList)
            {
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                collector.OfCategory(cat);
                collector.OfClass(typeof(FamilyInstance));
                foreach (FamilyInstance fixture in collector.ToElements())
                {
                    lightingFixtures.Add(fixture);
                    listCheckout.Add(fixture.Id);
                }
            }

            // Get all electrical equipment; panels are skipped below.
            List<FamilyInstance> fixtureOtherEquips = new List<FamilyInstance>();
            FilteredElementCollector collectorOthers = new FilteredElementCollector(doc);
            collectorOthers.OfCategory(BuiltInCategory.OST_ElectricalEquipment);
            collectorOthers.OfClass(typeof(FamilyInstance));
            foreach (FamilyInstance item in collectorOthers.ToElements())
            {
                fixtureOtherEquips.Add(item);
                listCheckout.Add(item.Id);
            }

            // All collected ids are checked out in one call, before any of the editability tests
            // below.
            DMUtil.CheckoutElements(doc, listCheckout);

            foreach (FamilyInstance fixture in lightingFixtures)
            {
                if (!fixture.IsEditable()){ continue;}

                SetFixtureInfo(fixture);
            }

            foreach (FamilyInstance equip in fixtureOtherEquips)
            {
                if (!equip.IsEditable()) { continue; }
                // Panels keep their display settings; CreatePanelTree sets those from the panel's
                // own info.
                if (IsPanel(equip)) { continue; }

                DMUtil.SetParam(equip, DMP.DMET_Fault_Display, "No", true);
                DMUtil.SetParam(equip, DMP.DMET_VoltageDrop_Display, "No", true);
                DMUtil.SetParam(equip, DMP.DMET_ArcFlash_Calculate, "No", true);
            }
        }

        /// <summary>
        /// Skips fixtures that are members of a group, since a GroupId of -1 means the element
        /// belongs to no group. Otherwise it stores an elevation, then copies the sizing values
        /// from EquipmentSizingInfo onto the fixture and stamps it as modified.
        /// </summary>
        public static void SetFixtureInfo(FamilyInstance fixture)
        {
            // Don't set elevation for a fixture that is a part of a multi-fixture.
            if (!(fixture.GroupId.GetIntValue() == -1)) return;

            // Set elevation based on Lighting Fixture Elevation in Instance Properties of Lighting Fixture.
            Parameter pLightingElevation = fixture.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
            if (null != pLightingElevation && pLightingElevation.HasValue)
            {
                DMUtil.SetParam(fixture, DMP.DMEN_Fixture_Elevation, pLightingElevation.AsDouble());
            }
            else // Get elevation from bounding box(top of box height).
            {
                BoundingBoxXYZ bb = fixture.get_BoundingBox(null);
                if (bb != null)
                {
                    DMUtil.SetParam(fixture, DMP.DMEN_Fixture_Elevation, bb.Max.Z);
                }
                else // Don't know elevation, set elevation to 0 so equipment is not included in COMCHK calcs.
                {
                    DMUtil.SetParam(fixture, DMP.DMEN_Fixture_Elevation, 0);
                }
            }

            EquipmentSizingInfo info = new EquipmentSizingInfo();
            // Get fills dFLA, dMCA and dMOCP from the fixture, and these are written out unchanged
            // below.
            info.Get(fixture);

            DMUtil.SetParam(fixture, DMP.DMEN_Equipment_FLA, info.dFLA);
            DMUtil.SetParam(fixture, DMP.DMEN_Equipment_MCA, info.dMCA);
            DMUtil.SetParam(fixture, DMP.DMEN_Equipment_MOCP, info.dMOCP);

            fixture.SetModifiedTimeStamp();
        }

        /// <summary>
        /// Full-model entry point. The panel schedule refresh runs after the commit, outside this
        /// transaction.
        /// </summary>
        public static void Calculate(Document doc)
        {
            using (var t = new Transaction(doc, "Calculated electrical equipment information"))
            {
                t.Start();
                Calculate(doc, t);
                t.Commit();
            }
            
            // The schedule refresh covers every panel from FindAllPanels, not only the panels the
            // passes calculated.
            UpdateAfterCalculateTransaction(doc);
        }

        /// <summary>
        /// calculate a portion of a model ie a startingPanel and all circuits downstream
        /// almost everything calculated is then a function of upstream and downstream
        /// upstream not implemented yet
        /// </summary>
        /// <param name="startingPanel"></param>
        public static void CalculatePart(FamilyInstance startingPanel)
        {
            // Partial entry point. The same transaction and commit wrapping as the full
            // calculation, but scoped to startingPanel.OrderPanels() and to the schedules of those
            // panels.
            using (var t = new Transaction(startingPanel.Document, "Calculated electrical equipment information"))
            {
                t.Start();
                CalculatePart(startingPanel, t);
                t.Commit();
            }
            UpdateAfterCalculateTransaction(startingPanel.Document, startingPanel);
            
        }

        /// <summary>
        /// Runs one full-model pass. The panel tree and motor fault run first for each root panel.
        /// Then, for each editable panel in doc.OrderPanels() order, it updates panel parameters
        /// and circuits, runs fault, arc flash and voltage drop, and optionally upsizes feeders at
        /// the end.
        /// </summary>
        public static void DoCalculate(Document doc, ref bool bDisplayError, bool doUpsizing, bool resetValues)
        {
            // Despite its name, iDepth is the running sort counter. Example: root A with children
            // B and C gives A=1, B=2, C=3, and the next root starts at 4.
            int iDepth = 1;
            // The motor pair cache is cleared before the motor fault walk so that results from an
            // earlier pass do not carry over.
            cacheMotorPair.Clear();
            foreach (FamilyInstance panel in FindRootPanels(doc, true, false))
            {
                // Sets item menu labels and display results parameters.
                iDepth = CreatePanelTree(panel, null, "", iDepth);

                // Sets bolted fault and arc flash display parameters for items upstream of 1c motors.
                CalculateDownstreamMotorFault(panel, ref bDisplayError);
                panel.SetModifiedTimeStamp();

            }

            DMElementInfo doc_info = doc.GetDocumentInfo();
            // Recorded in the document info and saved right away within the open transaction.
            doc_info.SetBool("CircuitsNotLocked", false);
            doc_info.SaveDuringTransaction();
            bool bDMCircuitDescriptions = doc_info.GetInt("iDMCircuitDescriptions") == 1;

            FeederTagOptions tagOptions = new FeederTagOptions(doc) { TagList = new FeederTagList(doc, false, false, true), CreateMissing = true };

            DmBreakerOps newBreakerOps = new DmBreakerOps();
            // One TimeCurrentCurve instance is shared by every arc flash calculation in the pass
            // and is disposed when the pass ends.
            using (var timeCurrentCurve = new TimeCurrentCurve())
            {
                List<FamilyInstance> panels = doc.OrderPanels();

                if (resetValues)
                {
                    // Clears earlier upsizing on every ordered panel before any voltage drop is
                    // recalculated, so the recalculation starts from unupsized conductors.
                    ResetFeedersUpsized(panels);
                }

                ConductorOptions conOps = new ConductorOptions(doc, true);
                foreach (FamilyInstance panel in panels)
                {
                    // Don't calc shared panels in linked model.
                    if (!panel.IsEditable()) { continue; }

                    UpdatePanelParameters(panel, bDMCircuitDescriptions, ref bDisplayError, tagOptions, newBreakerOps);

                    UpdateCircuits(panel, tagOptions, conOps);

                    // Arc flash runs only when the fault calculation reports success for that
                    // panel; voltage drop runs either way.
                    if (Fault.Calculate(panel, true, ref bDisplayError, tagOptions))
                    {
                        ArcFlash.Calculate(panel, timeCurrentCurve, ref bDisplayError);
                    }
                    VoltageDrop.Calculate(panel, ref bDisplayError);

                    if (resetValues)
                    {
                        // Only the resetting pass records the freshly calculated voltage drop
                        // values as the originals.
                        CopyVoltageDropOriginalParameters(panel);
                    }
                    panel.SetModifiedTimeStamp();
                }

                if (doUpsizing)
                {
                    // Upsizing runs once, after every panel has been calculated, so it sees the
                    // voltage drops of the whole model.
                    VoltageDrop.UpsizeAllFeedersToLimit(doc, conOps);
                }
            }
            // Runs inside the caller's transaction; the panel schedule refresh is left to the
            // caller.
            UpdateAfterCalculate(doc);
        }

        /// <summary>
        /// Runs the full calculation inside the caller's transaction. When feeder upsizing is
        /// allowed there are two passes: the first resets and upsizes, and the second recalculates
        /// without resetting so the results match the upsized conductors.
        /// </summary>
        public static void Calculate(Document doc, Transaction t)
        {
            // The same flag goes by reference through both passes, so a change made in the first
            // pass carries into the second.
            bool bDisplayError = true;
            DMElementInfo doc_info = doc.GetDocumentInfo();

            CheckOutElementsForCalculation(doc, null);

            bool bUpsizeFirst = VoltageDrop.CanUpsizeFeederCircuit(doc_info);
            DoCalculate(doc, ref bDisplayError, bUpsizeFirst, true);

            //do a second calculate at start without upsizing so that all edits are correct after upsizing
            //if no upsizing don't do it
            if (bUpsizeFirst)
            {
                DoCalculate(doc, ref bDisplayError, false, false);
            }
        }

        /// <summary>
        /// On workshared documents, gathers every element the calculation will edit and checks them
        /// out in one call. startingPanel narrows the scope to its ordered panels, and null means
        /// all panels.
        /// </summary>
        public static void CheckOutElementsForCalculation(Document doc, FamilyInstance startingPanel)
        {
            if (!doc.IsWorkshared)
                return;
            bool doDistribution = DMUtil.RegGetBool(ZallaNix.Calculate.DoDistributionEquipment, true);
            bool doBranches = DMUtil.RegGetBool(ZallaNix.Calculate.DoBranchCircuits, true);
            List<ElementId> checkoutList = new List<ElementId>();
            List<FamilyInstance> panels;
            if (startingPanel != null)
            {
                panels = startingPanel.OrderPanels();
            }
            else
            {
                panels = FindAllPanels(doc);
            }
            // Feeders come from FindFeeders, so this call also fills feederCache for these panels
            // ahead of the passes.
            foreach (FamilyInstance panel in panels)
            {
                checkoutList.Add(panel.Id);
                foreach (ElectricalSystem es in FindFeeders(panel))
                {
                    checkoutList.Add(es.Id);
                }
            }
            
            // Branch circuit elements are gathered only when branch circuit calculation is enabled
            // in the stored setting, which defaults to true.
            if (doBranches)
            {
                foreach (FamilyInstance panel in panels)
                {
                    MEPModel model = panel.MEPModel;
                    if (null == model)
                        continue;
                    foreach (ElectricalSystem es in model.GetAssignedElectricalSystems())
                    {
                        checkoutList.Add(es.Id);
                        // Adds every element on each circuit the panel serves, then looks through
                        // their connectors for wires.
                        ElementSet circuits = Circuit.ElectricalSystem_Elements(es);
                        foreach (Element ce in circuits)
                        {
                            checkoutList.Add(ce.Id);
                            FamilyInstance eItem = ce as FamilyInstance;
                            if (eItem != null)
                            {
                                if(eItem.MEPModel != null)
                                {
                                    foreach (Connector connectorItem in eItem.MEPModel.ConnectorManager.Connectors)
                                    {
                                        foreach (Connector connector1 in connectorItem.AllRefs)
                                        {
                                            // A connector can be shared with several circuits, so
                                            // a wire is only added when its panel name and circuit
                                            // number both match the circuit being walked.
                                            Element owner = connector1.Owner;
                                            Wire wire = owner as Wire;
                                            if (null == wire) { continue; }
                                            Parameter panelName = wire.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                                            if (null == panelName) { continue; }
                                            Parameter circuitNumber = wire.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER);
                                            if (null == circuitNumber) { continue; }
                                            if (es.PanelName != panelName.AsString())
                                            {
                                                continue;
                                            }
                                            if (es.CircuitNumber != circuitNumber.AsString())
                                            {
                                                continue;
                                            }

                                            checkoutList.Add(wire.Id);
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            }

            // The list can hold the same id more than once, for example a wire reached through two
            // connected elements.
            DMUtil.CheckoutElements(doc, checkoutList);
        }

        /// <summary>
        /// Partial counterpart of DoCalculate over startingPanel.OrderPanels(). The stored
        /// DoDistributionEquipment and DoBranchCircuits settings decide which steps run. conOps can
        /// be passed in so that both passes share one ConductorOptions.
        /// </summary>
        public static void DoCalculatePart(FamilyInstance startingPanel, ref bool bDisplayError, bool doUpsizing, bool resetValues, ConductorOptions conOps = null)
        {
            bool doDistribution = DMUtil.RegGetBool(ZallaNix.Calculate.DoDistributionEquipment, true);
            bool doBranches = DMUtil.RegGetBool(ZallaNix.Calculate.DoBranchCircuits, true);
            
            // The motor fault walk starts only from startingPanel and only when branch circuits
            // are calculated.
            if (doBranches)
            {
                // Collect all panels pupstream of motors.
                cacheMotorPair.Clear();
                CalculateDownstreamMotorFault(startingPanel, ref bDisplayError);
            }

            DMElementInfo doc_info = startingPanel.GetDocumentInfo();
            doc_info.SetBool("CircuitsNotLocked", false);
            doc_info.SaveDuringTransaction();

            FeederTagOptions tagOptions = new FeederTagOptions(startingPanel.Document) { TagList = new FeederTagList(startingPanel.Document, false, false, true), CreateMissing = true };
            bool bDMCircuitDescriptions = doc_info.GetInt("iDMCircuitDescriptions") == 1;
            List<FamilyInstance> panels = startingPanel.OrderPanels();

            if (resetValues)
            {
                ResetFeedersUpsized(panels);
            }

            if (conOps == null)
            {
                conOps = new ConductorOptions(startingPanel.Document, true);
            }

            using (var timeCurrentCurve = new TimeCurrentCurve())
            {
                foreach (FamilyInstance panel in panels)
                {
                    // Don't calc shared panels in linked model.
                    if (!panel.IsEditable()) { continue; }

                    if (doDistribution)
                    {
                        // Unlike the full pass, null is passed instead of a DmBreakerOps, and the
                        // tree label is refreshed in place instead of being rebuilt by
                        // CreatePanelTree.
                        UpdatePanelParameters(panel, bDMCircuitDescriptions, ref bDisplayError, tagOptions, null);

                        UpdatePanelTreeLabel(panel);
                    }

                    if (doBranches)
                    {
                        UpdateCircuits(panel, tagOptions, conOps);
                    }

                    // Fault.Calculate runs for every editable panel whichever settings are on,
                    // because it is evaluated before the doDistribution test; arc flash
                    // additionally needs doDistribution.
                    if (Fault.Calculate(panel, doBranches, ref bDisplayError, tagOptions) && doDistribution)
                    {
                        ArcFlash.Calculate(panel, timeCurrentCurve, ref bDisplayError);
                    }
                    if (doDistribution)
                    {
                        VoltageDrop.Calculate(panel, ref bDisplayError);
                        if (resetValues)
                        {
                            CopyVoltageDropOriginalParameters(panel);
                        }
                    }

                    panel.SetModifiedTimeStamp();
                }

                // Upsize conductors
                List<FamilyInstance> endPanelsInOrder = FindEndPanelsDownstream(panels);
                if (doUpsizing)
                {
                    VoltageDrop.UpsizeFeedersToLimit(endPanelsInOrder, conOps, panels, true);
                }
            }
            // Refreshes feeder ids and feeder circuit results for the same ordered panel set.
            UpdateAfterCalculate(startingPanel.Document, startingPanel);

            
            
        }
        /// <summary>
        /// Partial counterpart of Calculate(doc, t): checks out the scoped elements, then runs one
        /// pass, or two when upsizing is allowed, in the caller's transaction with one shared
        /// ConductorOptions.
        /// </summary>
        public static void CalculatePart(FamilyInstance startingPanel, Transaction t)
        {
            bool bDisplayError = true;
            DMElementInfo doc_info = startingPanel.GetDocumentInfo();

            ConductorOptions conOps = new ConductorOptions(startingPanel.Document, true);
            bool bUpsizeFirst = VoltageDrop.CanUpsizeFeederCircuit(doc_info);
            CheckOutElementsForCalculation(startingPanel.Document, startingPanel);
            DoCalculatePart(startingPanel, ref bDisplayError, bUpsizeFirst, true, conOps);

            //do a second calculate at start without upsizing so that all edits are correct after upsizing
            //if no upsizing don't do it
            if (bUpsizeFirst)
            {
                DoCalculatePart(startingPanel, ref bDisplayError, false, false, conOps);
            }
        }

        /// <summary>
        /// After the passes, renumbers panel id parameters when the document's feeder id format is
        /// Sequential, and refreshes fault and voltage drop values on feeder circuits for each
        /// editable panel in scope.
        /// </summary>
        public static void UpdateAfterCalculate(Document doc, FamilyInstance startingPanel=null)
        {
            List<FamilyInstance> panels;
            bool bSequentialFeederId;
            if (startingPanel != null)
            {
                panels = startingPanel.OrderPanels();
                // The format is stored as text, so it is compared with the enum member's name; any
                // other or missing value leaves ids unchanged.
                bSequentialFeederId = FeederTagFormat.Sequential.ToString().Equals(
                    startingPanel.Document.GetDocumentInfo().GetString("FeederId_format"));
            }
            else
            {
                panels = FindAllPanels(doc);
                bSequentialFeederId = FeederTagFormat.Sequential.ToString().Equals(
                    doc.GetDocumentInfo().GetString("FeederId_format"));
            }

            foreach (FamilyInstance panel in panels)
            {
                if (!panel.IsEditable()) { continue; }

                if (bSequentialFeederId)
                {
                    UpdatePanelIdParameters(panel);
                }

                UpdateFaultAndVoltageDropOnFeederCircuits(panel);
            }
        }

        /// <summary>
        /// Refreshes panel schedules for the panels in scope. The callers run it after their
        /// transaction has committed.
        /// </summary>
        public static void UpdateAfterCalculateTransaction(Document doc, FamilyInstance startingPanel = null)
        {
            List<FamilyInstance> panels;
            if (startingPanel != null)
            {
                panels = startingPanel.OrderPanels();
            }
            else
            {
                panels = FindAllPanels(doc);
            }
            PanelScheduleMakerOperations.Update(panels);
        }

        /// <summary>
        /// Imports the master feeder tags first and then rebuilds the map from them; it returns
        /// true whatever happens.
        /// </summary>
        public static bool UpdateFeederIdMap(Document doc)
        {
            DmFeederTags.ImportFromMaster(doc);
            DmFeederTags.UpdateMap(doc);

            return true;
        }

        #region Upsizing Conductor
        /// <summary>
        /// Reset upsized conductor values for feeder based on feederDMElementInfo
        /// </summary>
        /// <param name="info">DMElementInfo of distribution equipment with feeder circuits</param>
        /// <param name="fdrNumStr">empty string or "2"</param>
        /// <returns></returns>
        public static bool ResetCircuitUpsize(DMElementInfo info, ElectricalSystem es = null, string fdrNumStr = "")
        {
            // The circuit's own upsized parameters are reset whenever the circuit is editable,
            // even when the info below shows no upsizing.
            if(es != null)
            {
                if (es.IsEditable())
                {
                    DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop_Upsized, "No", true);
                    DMUtil.SetParam(es, DMP.DMEN_Circuit_VoltageDrop_Upsized, 0);
                }
            }
            // fdrNumStr is appended to each key: "" gives "iConductorUpsized" for the first
            // feeder, and "2" gives "iConductorUpsized2" for the second. It returns true only when
            // those info values were cleared.
            if (IsConductorUpsized(info, fdrNumStr))
            {
                info.SetInt("iConductorUpsized" + fdrNumStr, 0);
                info.SetInt("iSizeConductor" + fdrNumStr, 0);
                info.SetString("sxWireAmpacityConductor" + fdrNumStr, "");
                info.SaveDuringTransaction();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if ZallaNix has previously upsized the conductor dropdown order or size for this feeder
        /// </summary>
        /// <param name="info">DMElementInfo of distribution equipment with feeder circuits</param>
        /// <param name="fdrNumStr">empty string or "2"</param>
        /// <returns></returns>
        public static bool IsConductorUpsized(DMElementInfo info, string fdrNumStr = "")
        {
            // Any positive stored value counts as upsized; zero or negative does not.
            int iUpsized = info.GetInt("iConductorUpsized" + fdrNumStr);
            return iUpsized > 0;
        }

        /// <summary>
        /// Reset a list of panel's feeder's upsized conductor value for voltage drop calcualtions.
        /// </summary>
        /// <param name="panelsToReset">List of panel FamilyInstances</param>
        public static void ResetFeedersUpsized(List<FamilyInstance> panelsToReset)
        {
            // Null or empty input does nothing. The document is taken from the first panel, so all
            // panels are assumed to share it.
            if (panelsToReset != null && panelsToReset.Count > 0)
            {
                Document doc = panelsToReset[0].Document;
                using (Transaction source_t = new Transaction(doc, "Resetting conductor for voltage drop"))
                {
                    // The commit below runs only if this call reported that it started the
                    // transaction.
                    bool bSourceTStarted = source_t.StartIfModifiable(doc);

                    foreach (FamilyInstance panel in panelsToReset)
                    {
                        // Don't calc shared panels in linked model.
                        if (!panel.IsEditable()) { continue; }

                        DMElementInfo info = panel.GetPanelInfo();

                        List<ElectricalSystem> feedersSyss = FindFeeders(panel);
                        if (feedersSyss.Count < 1) { continue; }
                        // FindFeeders puts the primary feeder first, so index 0 pairs with the ""
                        // keys and index 1 with the "2" keys; panels with no feeders are skipped.
                        ResetCircuitUpsize(info, feedersSyss[0], "");

                        if (feedersSyss.Count < 2) { continue; }
                        ResetCircuitUpsize(info, feedersSyss[1], "2");
                    }

                    if (bSourceTStarted)
                    {
                        source_t.CommitIfStarted(doc, true);
                    }
                }
            }
        }
        #endregion
        #region General Update Parameters

        /// <summary>
        /// Walks the panel tree depth first and writes each panel's indented tree label, its sort
        /// order and its display flags. It returns the next unused sort number so that sibling and
        /// root calls keep counting.
        /// </summary>
        public static int CreatePanelTree(FamilyInstance panel, FamilyInstance upstreamPanel, string sIndent, int iSort)
        {
            if (panel.IsEditable())
            {
                // Label and sort order are written to both the current and the old parameters.
                DMUtil.SetParam(panel, DMP.DMET_PanelTree_Label, sIndent + panel.Name, true);
                DMUtil.SetParam(panel, DMP.DMET_PanelTree_SortOrder, iSort.ToString(), true);

                DMUtil.SetOldParam(panel, DMP.old_DMET_PanelTree_Label, sIndent + panel.Name);
                DMUtil.SetOldParam(panel, DMP.old_DMET_PanelTree_SortOrder, iSort.ToString());
            }
                

            DMElementInfo infoPanel = panel.GetPanelInfo();

            if (panel.IsEditable())
            {
                SetDisplay(panel, infoPanel, DMP.DMET_Fault_Display, DMP.old_DMET_Fault_Display, "bDisplayFault");
                SetDisplay(panel, infoPanel, DMP.DMET_VoltageDrop_Display, DMP.old_DMET_VoltageDrop_Display, "bDisplayVD");
                SetDisplay(panel, infoPanel, DMP.DMET_ArcFlash_Calculate, DMP.old_DMET_ArcFlash_Calculate, "bArcCalcFault");
            }
            
            iSort ++;
            // Levels below the root begin with a zero-width space, so a root label is just the
            // name and a child label is that space, then any indent, then the name.
            if (sIndent == "") { sIndent = "\u200B"; } // add zero width space.

            foreach (FamilyInstance item in FindDownstreamPanels(panel, true))
            {
                List<ElectricalSystem> feeders = FindFeeders(item);
                // A panel fed from two sources is visited only under the panel of its first
                // (primary) feeder, so it appears once in the tree; panels with a single feeder or
                // none are always visited. FindFeeders never returns a feeder without base
                // equipment, so BaseEquipment is set here.
                if (feeders.Count < 2 || feeders[0].BaseEquipment.Id == panel.Id)
                {
                    string sIndentInc = sIndent; // child elements begin with current panel label
                    if (infoPanel.GetBool("bDisplayFault") || infoPanel.GetBool("bDisplayVD")) // gap for child element if results display in label
                    {
                        // Example: with fault display on, a child of the root gets the zero-width
                        // space plus three spaces, and its own children get six spaces. With both
                        // displays off, the child gets the zero-width space alone.
                        sIndentInc += "   "; 
                    }
                    iSort = CreatePanelTree(item, panel, sIndentInc, iSort);
                }
            }
            return iSort;
        }

        /// <summary>
        /// Renames a panel's existing tree label in place. The leading zero-width space and indent
        /// written by CreatePanelTree are kept and the text after them is replaced with the panel's
        /// current name.
        /// </summary>
        public static void UpdatePanelTreeLabel(FamilyInstance panel)
        {
            string sOld = DMUtil.GetParamString(panel, DMP.DMET_PanelTree_Label);
            if (sOld != "") // Retain spaces at front of old tree label in the label.
            {
                // A leading zero-width space written by CreatePanelTree is kept; the whitespace
                // after it is the indent to keep.
                string sZWS = sOld[0] == '\u200B' ? "\u200B" : "";
                sOld = sOld.Substring(sZWS.Length);
                // The zero-width space is split off before this search because Char.IsWhiteSpace
                // does not treat it as whitespace. If it were left in, iStart would be 0 and the
                // indent would be lost. Example: zero-width space, three spaces, "LP1" keeps the
                // space and the three spaces and gives iStart 3.
                int iStart = sOld.IndexOf(sOld.FirstOrDefault(c => !Char.IsWhiteSpace(c)));
                string sWhiteSpace = "";
                // A label of only whitespace makes FirstOrDefault return '\0', which is not found,
                // so iStart is -1 and no indent is kept.
                if (iStart > 0)
                {
                    sWhiteSpace = sOld.Substring(0, iStart);
                }
                
                DMUtil.SetParam(panel, DMP.DMET_PanelTree_Label, sZWS + sWhiteSpace + panel.Name, true);
            }
            else
            {
                // With no previous label, the panel gets the one-level form: the zero-width space
                // followed by its name.
                DMUtil.SetParam(panel, DMP.DMET_PanelTree_Label, "\u200B" + panel.Name, true);
            }

        }

        /// <summary>
        /// Writes "Yes" or "No" to the current parameter only, according to the boolean stored
        /// under sBoolKey.
        /// </summary>
        private static void SetDisplay(FamilyInstance panel, DMElementInfo infoPanel, Guid guid, string sBoolKey)
        {
            if (infoPanel.GetBool(sBoolKey))
            {
                DMUtil.SetParam(panel, guid, "Yes", true);
            }
            else
            {
                DMUtil.SetParam(panel, guid, "No", true);
            }
        }

        /// <summary>
        /// Same as the four-argument overload, but also writes the matching old parameter with the
        /// same value.
        /// </summary>
        private static void SetDisplay(FamilyInstance panel, DMElementInfo infoPanel, Guid guid, Guid guidOld, string sBoolKey)
        {
            if (infoPanel.GetBool(sBoolKey))
            {
                DMUtil.SetParam(panel, guid, "Yes", true);
                DMUtil.SetOldParam(panel, guidOld, "Yes");
            }
            else
            {
                DMUtil.SetParam(panel, guid, "No", true);
                DMUtil.SetOldParam(panel, guidOld, "No");
            }
        }

        #endregion
    }
}
