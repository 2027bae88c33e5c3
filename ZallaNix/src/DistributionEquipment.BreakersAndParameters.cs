/*
 * Writes calculated circuit, feeder and panel data into Revit parameters, and picks a default main
 * overcurrent size for panels and transformers. UpdatePanelParameters writes the panel's voltages
 * and main disconnect trip and frame, then fills feeder slots 1 and 2 through
 * UpdateFeederParameters. UpdateFeederParameters writes feeder sizing onto the panel and passes
 * the same values to SetCircuitParameters. SetCircuitParameters copies them onto the circuit, onto
 * devices on it and onto wires tagged with its panel and circuit number. GetDefaultMainBreaker
 * chooses between a transformer table lookup, the main disconnect trip and the bus amps;
 * GetXFMRMainBreaker falls back to 125% of transformer output current when the table has no match.
 * All of these writes change the model, so they must run inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Electrical;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace ZallaNix
{
    partial class DistributionEquipment
    {
        #region "Section: Panel methods."

        /// <summary>
        /// Pushes one circuit's sizing results to three kinds of element: the ElectricalSystem
        /// itself, each non-panel family instance on it that carries the circuit description
        /// parameter, and wires whose from-panel and circuit-number values name this circuit. Text
        /// values go to DMET parameters and raw numbers to DMEN parameters, so most values are
        /// written in both forms. The element info fetched first collects the feeder tag group and
        /// the device count and is saved at the end.
        /// </summary>
        public static void SetCircuitParameters(Autodesk.Revit.DB.Electrical.ElectricalSystem es, string sWireCallout, string sWireCalloutCompact,
            string sWireCalloutHR, string sFeederId, int ixFeederTagGroup, int iParallelRuns, string sConduitFill, double dConduitFill, string sWireSize,
            string sWireSizeOnly, string sGround, bool bIG, string sNeutral, string sConduitSize, double dConductorArea,
            double dGroundArea, double dNeutralArea, double dConduitArea, double dVoltageDrop, double dCircuitLength,
            string sCircuitDescription, bool bDMCircuitDescriptions, double dVoltageDropTotal, bool isBranchCircuit = true)
        {
            //Create or update DorleRa element and data.
            DMElementInfo eleInfo = ElementInfo.GetCircuitInfo(es);

            DMUtil.SetParam(es, DMP.DMET_Circuit_WireCallout, sWireCallout, true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_WireCalloutCompact, sWireCalloutCompact, true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_WireCalloutHR, sWireCalloutHR, true);
            //Check for custom Feeder ID. Another method writes custom ID but was using default.
            if (Circuit.GetCustomFeederId(eleInfo, 1, out string sFeederIdCircuitCustom)) { sFeederId = sFeederIdCircuitCustom; }

            // sFeederId may have just been replaced by the circuit's custom ID, and that same ID
            // is then written to the circuit, its devices and its wires.
            DMUtil.SetParam(es, DMP.DMET_Circuit_FeederID, sFeederId, true);
            // The tag group index is kept only in the element info, not as a parameter, and is
            // persisted by SaveDuringTransaction at the end.
            eleInfo.SetInt("ixFeederTagGroup", ixFeederTagGroup);
            DMUtil.SetParam(es, DMP.DMET_Circuit_ConduitSize, sConduitSize, true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_ConductorWireSize, sWireSize, true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_ConductorWireSizeOnly, sWireSizeOnly, true);
            // The parallel run count goes through Circuit.ParallelRunsString for this text
            // parameter and is written raw to DMEN_Circuit_ParallelRuns further down.
            DMUtil.SetParam(es, DMP.DMET_Circuit_ParallelRuns, Circuit.ParallelRunsString(es, iParallelRuns), true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_ConduitFill, sConduitFill, true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_GroundWireSize, sGround, true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_NeutralWireSize, sNeutral, true);
            // Format P2 multiplies by 100 and keeps two decimals, so a drop of 0.0312 becomes 3.12
            // with the culture's percent sign; the unformatted fraction goes to
            // DMEN_Circuit_VoltageDrop below.
            DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop, Options.filter(es, dVoltageDrop.ToString("P2")), true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop_Total, Options.filter(es, dVoltageDropTotal.ToString("P2")), true);
            // The same dCircuitLength value is turned into both a feet string and a metre string.
            DMUtil.SetParam(es, DMP.DMET_Circuit_Length_ft, Options.filter(es, DMUtil.feetToString(dCircuitLength)), true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_Length_m, Options.filter(es, DMUtil.feetToMeterString(dCircuitLength)), true);
            // Defaults to a branch circuit; UpdateFeederParameters passes false, so its circuits
            // are labelled Feeder.
            string circuitType = "Branch Circuit";
            if (!isBranchCircuit)
                circuitType = "Feeder";
            DMUtil.SetParam(es, DMP.DMET_Circuit_Type, circuitType, true);
            //Set Load name if not overriden.
            if (bDMCircuitDescriptions) es.LoadName = sCircuitDescription;

            /* Now has dedicated DM params that the sys params are intended to eventually replace. All callers set both now.
             * Would need to update old schedule fields ("Wire Callout"->DM Wire Callout, etc.) to scheds.
             */
            DMUtil.SetOldParam(es, DMP.old_DMET_Circuit_WireCallout, sWireCallout);
            // Together with the line above, the legacy copies on the circuit cover only the
            // callout and the conductor, ground and neutral sizes; wires further down also get the
            // circuit number and conduit size.
            DMUtil.SetOldParam(es, DMP.old_DMET_Circuit_ConductorWireSize, sWireSize);
            DMUtil.SetOldParam(es, DMP.old_DMET_Circuit_GroundWireSize, sGround);
            DMUtil.SetOldParam(es, DMP.old_DMET_Circuit_NeutralWireSize, sNeutral);

            // Areas pass through DMUtil.sqIntoSqFt before storage, while parallel runs, fill, drop
            // and length are stored unchanged.
            DMUtil.SetParam(es, DMP.DMEN_Circuit_ConduitArea, DMUtil.sqIntoSqFt(dConduitArea));
            DMUtil.SetParam(es, DMP.DMEN_Circuit_ConductorWireArea, DMUtil.sqIntoSqFt(dConductorArea));
            DMUtil.SetParam(es, DMP.DMEN_Circuit_GroundWireArea, DMUtil.sqIntoSqFt(dGroundArea));
            DMUtil.SetParam(es, DMP.DMEN_Circuit_NeutralWireArea, DMUtil.sqIntoSqFt(dNeutralArea));
            DMUtil.SetParam(es, DMP.DMEN_Circuit_ParallelRuns, iParallelRuns);
            DMUtil.SetParam(es, DMP.DMEN_Circuit_ConduitFill, dConduitFill);
            DMUtil.SetParam(es, DMP.DMEN_Circuit_VoltageDrop, dVoltageDrop);
            DMUtil.SetParam(es, DMP.DMEN_Circuit_VoltageDrop_Total, dVoltageDropTotal);
            DMUtil.SetParam(es, DMP.DMEN_Circuit_Length, dCircuitLength);

            // Frame size starts as the circuit rating, so a circuit without the frame-size
            // built-in parameter reports its trip rating as the frame on every device.
            double dFrameSize = es.Rating;
            //https://thebuildingcoder.typepad.com/blog/2016/12/BuiltInParameter-generated-excel-file.html#11
            // Panel Main Breaker - Frame Size (built-in typename "PANEL_MAIN_BREAKER_FRAME_SIZE")
            int frameSizeParamID = -1140154;
            // The cast lets the numeric id be used as a BuiltInParameter; get_Parameter returns
            // null when the circuit lacks it, which keeps the rating default.
            var frameSizeParam = es.get_Parameter((BuiltInParameter)frameSizeParamID);
            if (frameSizeParam != null)
            {
                dFrameSize = frameSizeParam.AsDouble();
            }

            // Counts non-panel family instances on the circuit. Panels are excluded, and the total
            // is stored in the element info after the loop.
            int iDeviceCount = 0;
            foreach (Element element in Circuit.ElectricalSystem_Elements(es))
            {
                // Elements that are not family instances are skipped entirely, both for counting
                // and for the wire scan.
                FamilyInstance fi = element as FamilyInstance;
                if (fi != null)
                {
                    if (!IsPanel(fi))
                    {
                        // A device is counted even if it lacks the circuit description parameter
                        // and so receives none of the writes below.
                        iDeviceCount++;

                        //https://knowledge.autodesk.com/support/revit-products/learn-explore/caas/sfdcarticles/sfdcarticles/How-to-update-a-custom-shared-parameter-with-Dynamo-for-Revit.html
                        // Since all non-panel instances have CircuitDescription param, check it.
                        if (fi.get_Parameter(DMP.DMET_Instance_CircuitDescription) is Parameter)
                        {
                            // The presence of DMET_Instance_CircuitDescription gates every device
                            // write in this block, including the feeder and fault fields.
                            DMUtil.SetParam(fi, DMP.DMET_Instance_ThisDescription, Circuit.GetDeviceDescription(fi, es), true);
                            // With circuit descriptions on, the device gets the computed
                            // description. Otherwise it gets the circuit's existing LoadName,
                            // which the code above leaves untouched in that case.
                            if (bDMCircuitDescriptions)
                            {
                                DMUtil.SetParam(fi, DMP.DMET_Instance_CircuitDescription, sCircuitDescription, true);
                            }
                            else
                            {
                                DMUtil.SetParam(fi, DMP.DMET_Instance_CircuitDescription, es.LoadName, true);
                            }

                            // Devices receive the DMET_Feeder and DMEN_Feeder parameter families
                            // even for branch circuits, so the same fields describe whichever
                            // circuit serves the device.
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_WireCallout, sWireCallout, true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_WireCalloutCompact, sWireCalloutCompact, true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_FeederID, sFeederId, true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_ConduitSize, sConduitSize, true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_ConductorWireSize, sWireSize, true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_ConductorWireSizeOnly, sWireSizeOnly, true);
                            // Unlike on the circuit, the device's parallel-runs text is passed
                            // through Options.filter with the device as context.
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_ParallelRuns, Options.filter(fi, Circuit.ParallelRunsString(fi, iParallelRuns)), true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_ConduitFill, sConduitFill, true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_GroundWireSize, sGround, true);
                            // bIG is stored as the text Yes or No rather than as a number.
                            if (bIG)
                                DMUtil.SetParam(fi, DMP.DMET_Feeder_IGConductor, "Yes", true);
                            else
                                DMUtil.SetParam(fi, DMP.DMET_Feeder_IGConductor, "No", true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_NeutralWireSize, sNeutral, true);
                            DMUtil.SetParam(fi, DMP.DMET_VoltageDrop_Feeder, Options.filter(fi, dVoltageDrop.ToString("P2")), true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_Length_ft, Options.filter(fi, DMUtil.feetToString(dCircuitLength)), true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_Length_m, Options.filter(fi, DMUtil.feetToMeterString(dCircuitLength)), true);
                            // Trip/poles joins the circuit rating and pole count with a slash; for
                            // example, a rating of 20 with 2 poles gives 20/2.
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_Trip_Poles, Options.filter(fi, es.Rating.ToString() + '/' + es.PolesNumber.ToString()), true);
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_TripSize, es.Rating.ToString(), true);

                            // Every device on the circuit gets the single dFrameSize resolved
                            // before the loop.
                            DMUtil.SetParam(fi, DMP.DMET_Feeder_FrameSize, dFrameSize.ToString(), true);

                            DMUtil.SetParam(fi, DMP.DMEN_Feeder_ConduitArea, DMUtil.sqIntoSqFt(dConduitArea));
                            DMUtil.SetParam(fi, DMP.DMEN_Feeder_ConductorWireArea, DMUtil.sqIntoSqFt(dConductorArea));
                            DMUtil.SetParam(fi, DMP.DMEN_Feeder_GroundWireArea, DMUtil.sqIntoSqFt(dGroundArea));
                            DMUtil.SetParam(fi, DMP.DMEN_Feeder_NeutralWireArea, DMUtil.sqIntoSqFt(dNeutralArea));
                            DMUtil.SetParam(fi, DMP.DMEN_Feeder_ParallelRuns, iParallelRuns);
                            DMUtil.SetParam(fi, DMP.DMEN_Feeder_ConduitFill, dConduitFill);
                            DMUtil.SetParam(fi, DMP.DMEN_VoltageDrop_Feeder, dVoltageDrop);
                            DMUtil.SetParam(fi, DMP.DMEN_Feeder_Length, dCircuitLength);
                            DMUtil.SetParam(fi, DMP.DMEN_Feeder_TripSize, es.Rating);
                            DMUtil.SetParam(fi, DMP.DMEN_Feeder_FrameSize, dFrameSize);

                            //Clear out fault current parameters for circuits.
                            DMUtil.SetParam(fi, DMP.DMET_Fault_FaultAtDevice, "", true);
                            DMUtil.SetParam(fi, DMP.DMET_Fault_FaultAtDevice_NoWarnings, "", true);
                            DMUtil.SetParam(fi, DMP.DMET_Fault_FaultUtility, "", true);
                            DMUtil.SetParam(fi, DMP.DMET_Fault_FaultMotorTotal, "", true);

                            // Text fault fields are blanked and numeric ones set to zero, so a
                            // device that has just been written here shows no fault current
                            // values.
                            DMUtil.SetParam(fi, DMP.DMEN_Fault_FaultAtDevice, 0);
                            DMUtil.SetParam(fi, DMP.DMEN_Fault_FaultUtility, 0);
                            DMUtil.SetParam(fi, DMP.DMEN_Fault_FaultMotorTotal, 0);
                        }
                    }

                    //Network style wire (circuitwire-tofrom distinction).
                    if (fi.MEPModel is MEPModel)
                    {
                        // This wire scan also runs for panels and does not depend on the
                        // description parameter. It walks every connector of the instance and
                        // every connector that references it.
                        foreach (Connector connector in fi.MEPModel.ConnectorManager.Connectors)
                        {
                            foreach (Connector connectorOther in connector.AllRefs)
                            {
                                // Only connected elements that are wires are considered; other
                                // connected equipment is ignored.
                                Element eleInRef = connectorOther.Owner;
                                if (eleInRef is Autodesk.Revit.DB.Electrical.Wire)
                                {
                                    Autodesk.Revit.DB.Electrical.Wire wire = eleInRef as Autodesk.Revit.DB.Electrical.Wire;

                                    // Wire - From Panel (built-in typename "RBS_ELEC_WIRE_FROM_PANEL")
                                    int wCalloutParamID = -1140104;
                                    // Both built-in parameters must exist on the wire, and a wire
                                    // missing either is skipped.
                                    var wCalloutParam = wire.get_Parameter((BuiltInParameter)wCalloutParamID);
                                    if (wCalloutParam != null)
                                    {
                                        // Wire - Circuit Number (built-in typename "RBS_ELEC_WIRE_CIRCUIT_NUMBER")
                                        int wCalloutParamID2 = -1140102;
                                        var wCalloutParam2 = wire.get_Parameter((BuiltInParameter)wCalloutParamID2);
                                        if (wCalloutParam2 != null)
                                        {
                                            // A wire is updated only when its from-panel and
                                            // circuit-number strings exactly equal the circuit's
                                            // PanelName and CircuitNumber, so a wire touching this
                                            // device but tagged for another circuit keeps its
                                            // values. A wire reached through several connectors or
                                            // devices is simply written again with the same
                                            // values.
                                            if (es.PanelName == wCalloutParam.AsString() && es.CircuitNumber == wCalloutParam2.AsString())
                                            {
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_WireCallout, sWireCallout, true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_WireCalloutCompact, sWireCalloutCompact, true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_WireCalloutHR, sWireCalloutHR, true);

                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_FeederID, sFeederId, true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_ConduitSize, sConduitSize, true);
                                                // On wires the conductor size text is the
                                                // parallel-runs string followed by sWireSize,
                                                // whereas the circuit stores sWireSize alone.
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_ConductorWireSize, Options.filter(wire, Circuit.ParallelRunsString(wire, iParallelRuns) + sWireSize), true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_ConductorWireSizeOnly, sWireSizeOnly, true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_ParallelRuns, Options.filter(wire, Circuit.ParallelRunsString(wire, iParallelRuns)), true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_ConduitFill, sConduitFill, true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_GroundWireSize, sGround, true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_NeutralWireSize, sNeutral, true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_VoltageDrop, Options.filter(wire, dVoltageDrop.ToString("P2")), true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_VoltageDrop_Total, Options.filter(wire, dVoltageDropTotal.ToString("P2")), true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_Length_ft, Options.filter(wire, DMUtil.feetToString(dCircuitLength)), true);
                                                DMUtil.SetParam(wire, DMP.DMET_Circuit_Length_m, Options.filter(wire, DMUtil.feetToMeterString(dCircuitLength)), true);

                                                /* Now has dedicated DM params that the sys params are intended to eventually replace. All callers set both now. */
                                                DMUtil.SetOldParam(wire, DMP.old_DMET_Circuit_Number, Options.filter(wire, es.CircuitNumber));
                                                // The circuit number goes to two legacy number
                                                // fields. The legacy size fields follow, with
                                                // conduit size added compared with the circuit.
                                                DMUtil.SetOldParam(wire, DMP.old_DMET_Circuit_Number2, Options.filter(wire, es.CircuitNumber));
                                                DMUtil.SetOldParam(wire, DMP.old_DMET_Circuit_WireCallout, sWireCallout);
                                                DMUtil.SetOldParam(wire, DMP.old_DMET_Circuit_ConduitSize, sConduitSize);
                                                DMUtil.SetOldParam(wire, DMP.old_DMET_Circuit_ConductorWireSize, sWireSize);
                                                DMUtil.SetOldParam(wire, DMP.old_DMET_Circuit_GroundWireSize, sGround);
                                                DMUtil.SetOldParam(wire, DMP.old_DMET_Circuit_NeutralWireSize, sNeutral);

                                                // These numeric copies mirror those on the circuit,
                                                // so wire and circuit schedules read the same DMEN
                                                // values.
                                                DMUtil.SetParam(wire, DMP.DMEN_Circuit_ConduitArea, DMUtil.sqIntoSqFt(dConduitArea));
                                                DMUtil.SetParam(wire, DMP.DMEN_Circuit_ConductorWireArea, DMUtil.sqIntoSqFt(dConductorArea));
                                                DMUtil.SetParam(wire, DMP.DMEN_Circuit_GroundWireArea, DMUtil.sqIntoSqFt(dGroundArea));
                                                DMUtil.SetParam(wire, DMP.DMEN_Circuit_NeutralWireArea, DMUtil.sqIntoSqFt(dNeutralArea));
                                                DMUtil.SetParam(wire, DMP.DMEN_Circuit_ParallelRuns, iParallelRuns);
                                                DMUtil.SetParam(wire, DMP.DMEN_Circuit_ConduitFill, dConduitFill);
                                                DMUtil.SetParam(wire, DMP.DMEN_Circuit_VoltageDrop, dVoltageDrop);
                                                DMUtil.SetParam(wire, DMP.DMEN_Circuit_VoltageDrop_Total, dVoltageDropTotal);
                                                DMUtil.SetParam(wire, DMP.DMEN_Circuit_Length, dCircuitLength);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Stored after the loop so the count covers every element returned for the circuit.
            eleInfo.SetInt("iDeviceCount", iDeviceCount);
            //If inside another transaction group we must save element right away or value is lost with multiple Modes in same transaction.
            eleInfo.SaveDuringTransaction();
        }

        /// <summary>
        /// Determine panel default main breaker to feed backfed breakers if not specified.
        /// Switchboard will use XFMR kva.
        /// Panel will use bus amps or trip depending on main disconnect type.
        /// If panel has main BKR, then bus is irrelevant - use frame size (TripSize is 0/No Main).
        /// If no main BKR, then use bus amps.
        /// </summary>
        /// <param name="panel">panel instance</param>
        /// <param name="bDisplayError">display input errors</param>
        public static int GetDefaultMainBreaker(FamilyInstance panel, ref bool bDisplayError, int iFeederNumber = 1)
        {
            // Reads the panel's stored main disconnect data and transformer kVA, then delegates to
            // the full overload with iBusAmps 0. When no main trip applies, the bus amps are
            // therefore always read from the panel.
            DMElementInfo eleInfo = ElementInfo.GetPanelInfo(panel);

            int iSizeMainBreakerTrip, iMainBreakerTrip;
            // bDisplayError is passed by reference, so input problems met while reading the trip
            // reach the caller through the same variable.
            GetMainDisconnectTrip(eleInfo, panel, out iSizeMainBreakerTrip, out iMainBreakerTrip, ref bDisplayError);
            // The size option key is iSizeConductorOption2 only when iFeederNumber is exactly 2;
            // any other number, including 1, reads iSizeConductorOption.
            return GetDefaultMainBreaker(panel, GetXFMRkVA(eleInfo, panel),
                GetMainDisconnectType(eleInfo, panel), 0, iSizeMainBreakerTrip, iMainBreakerTrip,
                eleInfo.GetInt("iSizeConductorOption" + (iFeederNumber == 2 ? "2" : "")), ref bDisplayError);
        }

        /// <summary>
        /// Builds the voltage key used to match rows of the transformer size table. The
        /// line-to-line voltage is tried first; when it is 0, the line-to-neutral voltage is
        /// converted with Convert.ToInt32, which rounds to nearest with halves to even, so 120.0
        /// gives 120. Invariant culture keeps the text independent of the user's locale.
        /// </summary>
        public static string GetXfmrSizeVoltageKey(FamilyInstance xfmr)
        {
            int kVolts = GetVoltageLineToLineInt(xfmr);
            if (kVolts == 0)
            {
                kVolts = Convert.ToInt32(GetVoltageLineToNeutral(xfmr));
            }
            return kVolts.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks up the overcurrent protection for a transformer of the given kVA in the document's
        /// transformer size table; _ocp stays -1 when no row matches.
        /// </summary>
        public static bool GetXfmrOcp(FamilyInstance _panel, double _kva, out int _ocp)
        {
            _ocp = -1;

            var sKey = GetXfmrSizeVoltageKey(_panel);

            // Any phase count other than 3 uses the single-phase OCP column.
            bool bThree = ( GetVoltagePhases(_panel) == 3 );

            // convert
            DMTable xfmrSizeSchema = new DMTable(ElectricalSchemas.GetXfmrSizeSchema(),
                ElementInfo.GetDocumentDataStorage(_panel) );


            // The three maps share row indexes as keys, which is how LookupXfmrOcp ties a voltage
            // and kVA match to the OCP of the same row; the matched row index is discarded here.
            return LookupXfmrOcp( xfmrSizeSchema.GetMapString("sxXfmrSizeGroup"),
                xfmrSizeSchema.GetMapDouble("dkVA"),
                xfmrSizeSchema.GetMapInt(bThree ? "iOcpThree" : "iOcpOne"),
                sKey, _kva, out _ocp, out _);
        }

        /// <summary>
        /// Return true if OCP found.
        /// </summary>
        public static bool LookupXfmrOcp(IDictionary<int, string> sizeVoltage, IDictionary<int,
            double> sizeKva, IDictionary<int, int> sizeOcp, string sVoltage, double kva,
            out int ocp, out int ixSize )
        {
            //get protection size (three) when size and volts matches
            ocp = -1;
            // Both outputs start at -1, so a miss leaves them negative.
            ixSize = -1;

            // Takes the first entry, in the map's enumeration order, whose voltage equals sVoltage
            // exactly and whose kVA differs from kva by less than XfmrKvaTolerance. Rows with a
            // matching voltage but no kVA entry are skipped, and the search stops at the first
            // match.
            foreach (var entry in sizeVoltage)
            {
                if (entry.Value != sVoltage)
                    continue;

                if (!sizeKva.TryGetValue(entry.Key, out double kvaItem))
                    continue;

                if (Math.Abs(kvaItem - kva) >= XfmrKvaTolerance)
                    continue;

                ixSize = entry.Key;
                break;
            }
            // A matched row without an OCP entry leaves ocp at -1. A stored OCP of 0 or less makes
            // the result false even though ixSize was set.
            if ((ixSize >= 0) && sizeOcp.TryGetValue(ixSize, out int ocpItem))
            {
                ocp = ocpItem;
            }

            return ( ocp > 0 );

        }

        /// <summary>
        /// Chooses the default main overcurrent size. Transformers go to GetXFMRMainBreaker and
        /// ignore the disconnect and bus arguments. Otherwise a main breaker or main fuse whose
        /// size option equals iMainTripValue returns its trip; every other case, including a main
        /// breaker with a different size option, falls back to bus amps.
        /// </summary>
        public static int GetDefaultMainBreaker(FamilyInstance panel, double dXFMRkVA,
            int iMainDisconnectType, int iBusAmps, int iSizeMainBreakerTrip,
            int iMainBreakerTrip, int ixSizeOption, ref bool bDisplayError)
        {
            if (IsXFMR(panel))
            {
                return GetXFMRMainBreaker(panel, dXFMRkVA, ixSizeOption);
            }

            // For example, a main fuse with iSizeMainBreakerTrip equal to iMainTripValue and a
            // trip of 225 returns 225, whatever the bus rating.
            if ((iMainDisconnectType == iMainBreaker || iMainDisconnectType == iMainFuse) && iSizeMainBreakerTrip == iMainTripValue)
            {
                return iMainBreakerTrip;
            }

            //No main breaker -> use bus amps.
            if (iBusAmps == 0)
            {
                // A nonzero iBusAmps from the caller wins; 0 means the rating is read from the
                // panel.
                iBusAmps = GetBusAmps(panel);
            }
            return iBusAmps;
        }

        /// <summary>
        /// Return XFMR MCB-defaulting.
        /// If switchboard_xfmr_secondary_ocp, then use stock table, else use transformer amps * 125%.
        /// </summary>
        public static int GetXFMRMainBreaker(FamilyInstance panel, double dXFMRkVA, int ixSizeOption)
        {
            // The static legacy switch replaces the tolerance-based table match with the older
            // sorted-table method.
            if (s_legacyXfmrOcpSizing)
            {
                return GetXFMRMainBreakerLegacy(panel, dXFMRkVA);
            }

            //Use table values based on voltage and kva and phases.
            if (GetXfmrOcp(panel, dXFMRkVA, out int ocp) && ocp>0)
            {
                return ocp;
            }

            // Else compute new logic.
            // Size so that if output kva current load 125% of current -> 25% less than breaker value.
            double oput_amps = GetXFMRAmps(dXFMRkVA, panel);
            // The output current is scaled by 125%; for example, 80 A becomes 100 A, and the
            // breaker chosen must be at least that.
            double scaled_amps = oput_amps * 1.25;

            bool bPhantom = false;
            // GetBreakerAmps receives the scaled current and the size option. Its result is
            // accepted when positive and not below the scaled current, with 0.00001 of slack, so a
            // scaled value of 100.000001 still accepts a 100 A size. Otherwise the scaled current
            // rounded up to a whole amp is returned, such as 101 for 100.2.
            int _amps = WireAmpacity.GetBreakerAmps( scaled_amps, panel.Document, true, false, false, true, ixSizeOption, panel.Name, ref bPhantom);

            //Returned ocp is valid and greater than the amps before scaling by safety factor.
            if (_amps > 0 && ( (_amps + .00001) >= scaled_amps))
                return _amps;


            //Migration - Did not register -0.00001, so scaled 80 would select next and size was wrongly 103 rather than 100.
            //Error is not practical.
            return (int)Math.Ceiling(scaled_amps);
        }

        /// <summary>
        /// Older sizing: rows with the panel's voltage key are ordered by kVA, and the smallest
        /// rated kVA at or above the request supplies the OCP. If no row qualifies or its OCP is
        /// not positive, 125% of output current plus one is truncated to an int; for example, 80 A
        /// gives 101.
        /// </summary>
        private static int GetXFMRMainBreakerLegacy(FamilyInstance panel, double dXFMRkVA )
        {
            // N0 rounds to a whole number and adds the current culture's group separators, so 4160
            // V gives 4,160 in an English culture, while GetXfmrSizeVoltageKey gives 4160.
            var vll = GetVoltageLineToLine(panel).ToString("N0");
            // A zero line-to-line voltage formats as 0, which switches the key to the
            // line-to-neutral voltage.
            if (vll == "0")
            {
                vll = GetVoltageLineToNeutral(panel).ToString("N0");
            }
            var bPhase3 = (GetVoltagePhases(panel) == 3);

            // convert
            DMTable xfmrSizeSchema = new DMTable(ElectricalSchemas.GetXfmrSizeSchema(),
                ElementInfo.GetDocumentDataStorage(panel) );

            // Both maps are keyed by the same row index as the voltage map iterated below.
            IDictionary<int, double> dKvaMap = xfmrSizeSchema.GetMapDouble("dkVA");
            IDictionary<int, int> iOcpMap = xfmrSizeSchema.GetMapInt(bPhase3 ? "iOcpThree" : "iOcpOne");

            // Build up map of the kVa and Ocp back to the row index.
            SortedDictionary<double, int> sizeKvaRows = new SortedDictionary<double, int>();
            // Only rows with a matching voltage key and a kVA entry are kept. When two rows share
            // a kVA, the first one enumerated is kept.
            foreach (var map in xfmrSizeSchema.GetMapString("sxXfmrSizeGroup"))
            {
                if (map.Value == vll)
                {
                    if (dKvaMap.TryGetValue(map.Key, out double kva))
                    {
                        if (!sizeKvaRows.ContainsKey(kva))
                        {
                            sizeKvaRows.Add(kva, map.Key);
                        }
                    }
                }
            }

            // Find the first (minimum) kva within the collection.
            var xfmrRow = sizeKvaRows.FirstOrDefault(x => x.Key >= dXFMRkVA);

            int main_breaker_amps;
            // FirstOrDefault returns a pair with key 0 when no kVA is large enough, so the Key > 0
            // test sends that case, and any OCP of 0 or less, to the computed fallback. For
            // example, with rows of 45, 75 and 112.5 kVA, a request of 50 selects the 75 kVA row.
            if (xfmrRow.Key > 0
                && iOcpMap.TryGetValue(xfmrRow.Value, out int ocp)
                && (ocp > 0)
                )
            {
                main_breaker_amps = ocp;
            }
            else
            {
                //Max possible amps output if 100% continuous.
                //Then apply a 125% OCPD rating to find OCPD.
                //"Size the OCPD at 125% of the output current.If 125 % does not correspond to a standard  OCPD size, round up to the next largest size." 
                main_breaker_amps = (int)(GetXFMRAmps(dXFMRkVA, panel) * 1.25 + 1);
            }
            return main_breaker_amps;
        }

        /// <summary>
        /// Convenience overload with error display off.
        /// </summary>
        public static void UpdatePanelAndFeederParameters(FamilyInstance panel)
        {
            bool bDisplayError = false;
            UpdatePanelAndFeederParameters(panel, ref bDisplayError);
        }

        public static void UpdatePanelAndFeederParameters(FamilyInstance panel, ref bool bDisplayError)
        {
            // Panel parameters are written before fault and voltage drop are updated on the feeder
            // circuits.
            UpdatePanelParameters(panel, ref bDisplayError);
            UpdateFaultAndVoltageDropOnFeederCircuits(panel);
        }

        /// <summary>
        /// Convenience overload with error display off. The circuit description setting is read
        /// from document info by the overload below.
        /// </summary>
        public static void UpdatePanelParameters(FamilyInstance panel)
        {
            bool bDisplayError = false;
            UpdatePanelParameters(panel, ref bDisplayError);
        }

        /// <summary>
        /// Writes the panel's own parameters (voltages, system, main disconnect, sources) and,
        /// for each feeder, its callout and sizes on the panel and on the feeder circuit.
        /// Needs an open transaction.
        /// </summary>
        public static void UpdatePanelParameters(FamilyInstance panel, bool bDMCircuitDescriptions, ref bool bDisplayError,
            FeederTagOptions tagOptions, DmBreakerOps breakerOps)
        {
            // Order matters here. Voltages and main disconnect values are written first, then the
            // breaker operations' non-feeder update runs, and only then are the two feeder slots
            // filled, each followed by its own breaker operations update.
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
            // A missing tag options object is created from the panel's document, so callers may
            // pass null.
            if (tagOptions == null)
                tagOptions = new FeederTagOptions(panel.Document);
            double dLL = GetVoltageLineToLine(panel), dLN = GetVoltageLineToNeutral(panel);
            DMUtil.SetParam(panel, DMP.DMEN_Panel_LineToLineVoltage, dLL);
            DMUtil.SetParam(panel, DMP.DMET_Panel_LineToLineVoltage, Options.filter(panel, dLL.ToString("N0")), true);
            DMUtil.SetParam(panel, DMP.DMEN_Panel_LineToNeutralVoltage, dLN);
            DMUtil.SetParam(panel, DMP.DMET_Panel_LineToNeutralVoltage, Options.filter(panel, dLN.ToString("N0")), true);
            DistributionSysType ds = GetVoltageSystem(panel);
            // A panel without a distribution system gets an empty name.
            DMUtil.SetParam(panel, DMP.DMET_Panel_Distribution_System, ds == null ? "" : ds.Name, true);

            int iMainType = GetMainDisconnectType(infoPanel, panel);
            DMUtil.SetParam(panel, DMP.DMEN_Panel_MainDisconnectType, iMainType);
            DMUtil.SetParam(panel, DMP.DMET_Panel_MainDisconnectType, ConvertiMainDisconnectType(iMainType), true);
            // The trip text is left empty when the trip is 0 or below, while the numeric parameter
            // still receives that value; the frame below follows the same rule.
            int iTrip = GetMainDisconnectTrip(infoPanel, panel, ref bDisplayError);
            DMUtil.SetParam(panel, DMP.DMEN_Panel_MainDisconnectTripSize, iTrip);
            DMUtil.SetParam(panel, DMP.DMET_Panel_MainDisconnectTripSize, iTrip > 0 ? iTrip.ToString() : "", true);
            GetMainDisconnectFrame(infoPanel, panel, out int iSizeFrame, out string sxFrame, ref bDisplayError);
            // An empty frame selection gives 0 without a lookup; otherwise the selection is
            // resolved through the wire ampacity lookup.
            int iFrame = sxFrame == "" ? 0 : WireAmpacity.GetAmpacity(sxFrame, panel.Document, panel.Name, ref bDisplayError);
            DMUtil.SetParam(panel, DMP.DMEN_Panel_MainDisconnectFrameSize, iFrame);
            DMUtil.SetParam(panel, DMP.DMET_Panel_MainDisconnectFrameSize, iFrame > 0 ? iFrame.ToString() : "", true);

            // breakerOps is optional; with null, no equipment breaker update happens.
            breakerOps?.UpdateEquipmentParameters(panel, infoPanel, false, 1);
            // Exactly two feeder slots are processed. With one feeder found, slot 2 receives null,
            // which clears its fed-from fields; a third or later feeder is not written.
            List<ElectricalSystem> feeders = FindFeeders(panel);
            for (int n = 1; n <= 2; n++)
            {
                UpdateFeederParameters(panel, infoPanel, feeders.Count >= n ? feeders[n - 1] : null, n, bDMCircuitDescriptions, tagOptions, ref bDisplayError);
                breakerOps?.UpdateEquipmentParameters(panel, infoPanel, true, n);
            }
        }

        /// <summary>Source, callout and sizes of one feeder, on the panel and on the feeder circuit.</summary>
        static void UpdateFeederParameters(FamilyInstance panel, DMElementInfo infoPanel, ElectricalSystem feeder, int n,
            bool bDMCircuitDescriptions, FeederTagOptions tagOptions, ref bool bDisplayError)
        {
            // b2 selects the slot-2 or slot-1 parameter of each pair below.
            bool b2 = n == 2;
            // Fed-from, circuit and upstream description are written before the null check, so an
            // empty slot has them cleared to empty strings.
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Panel_FedFrom2 : DMP.DMET_Panel_FedFrom, feeder?.BaseEquipment?.Name ?? "", true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Panel_FedFromCircuit2 : DMP.DMET_Panel_FedFromCircuit, feeder == null ? "" : Circuit.ConvertCircuitNumberToString(feeder), true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Panel_UpstreamDescription2 : DMP.DMET_Panel_UpstreamDescription, feeder == null ? "" : GetDescriptionInUpstreamPanel(panel, infoPanel, n), true);
            if (feeder == null)
                return;

            // All sizing outputs for feeder n come from the panel's stored info in this single
            // call.
            GetFeederCalloutFromInfoComplete(infoPanel, panel, n, out string sFeeder, out string sCompact, out string sHR, tagOptions,
                out int iAmpacity, out string sConduitFill, out double dConduitFill, out string sConduitSize, out string sxConduitSize,
                out string sNeutral, out string sGround, out string sxGround, out bool bServiceGround, out bool bIG,
                out double dConduitArea, out double dConductorArea, out double dNeutralArea, out int iNeutralCount, out double dGroundArea,
                out int iParallelRuns, ref bDisplayError);
            string sWireSize = "";
            // The conductor size text stays empty unless a conductor selection exists and its key
            // is found in the wire ampacity table; in that case the matching row's wire size is
            // used.
            if (GetFeederConductor(infoPanel, panel, n, true, out string sxWire, out string sxAuto, ref bDisplayError) && sxWire != "")
            {
                DMTable table = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(panel.Document));
                if (table.FieldIntExists("sxWireAmpacity", sxWire, out int ixWire))
                    sWireSize = table.GetFieldString("sxWireSize", ixWire);
            }
            int iTrip = GetFeederOCPTrip(infoPanel, panel, n, ref bDisplayError);

            // Slot 1 uses a mix of Feeder and Feeder1 parameter names, while slot 2 uses Feeder2
            // throughout.
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_WireAmpacity : DMP.DMET_Feeder_WireAmpacity, iAmpacity > 0 ? iAmpacity.ToString() : "", true);
            DMUtil.SetParam(panel, b2 ? DMP.DMEN_Feeder2_WireAmpacity : DMP.DMEN_Feeder_WireAmpacity, iAmpacity);
            DMUtil.SetParam(panel, b2 ? DMP.DMEN_Feeder2_NeutralWireCount : DMP.DMEN_Feeder_NeutralWireCount, iNeutralCount);
            // The conductor text is the parallel-runs string followed by the wire size, while the
            // SizeOnly field holds the wire size alone.
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_ConductorWireSize : DMP.DMET_Feeder1_ConductorWireSize, Circuit.ParallelRunsString(panel, iParallelRuns) + sWireSize, true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_ConductorWireSizeOnly : DMP.DMET_Feeder1_ConductorWireSizeOnly, sWireSize, true);
            // Conductor area is written as text with four decimals, so 0.21 becomes 0.2100, before
            // filtering.
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_ConductorWireArea : DMP.DMET_Feeder1_ConductorWireArea, Options.filter(panel, dConductorArea.ToString("N4")), true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_ConduitSize : DMP.DMET_Feeder1_ConduitSize, sConduitSize, true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_GroundWireSize : DMP.DMET_Feeder1_GroundWireSize, sGround, true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_NeutralWireSize : DMP.DMET_Feeder1_NeutralWireSize, sNeutral, true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_WireCallout : DMP.DMET_Feeder_WireCallout, sFeeder, true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_WireCalloutCompact : DMP.DMET_Feeder_WireCalloutCompact, sCompact, true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_ConduitFill : DMP.DMET_Feeder_ConduitFill, sConduitFill, true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_ParallelRuns : DMP.DMET_Feeder_ParallelRuns, Options.filter(panel, Circuit.ParallelRunsString(panel, iParallelRuns)), true);
            DMUtil.SetParam(panel, b2 ? DMP.DMET_Feeder2_TripSize : DMP.DMET_Feeder_TripSize, iTrip > 0 ? iTrip.ToString() : "", true);
            DMUtil.SetParam(panel, b2 ? DMP.DMEN_Feeder2_TripSize : DMP.DMEN_Feeder_TripSize, iTrip);
            DMUtil.SetParam(panel, b2 ? DMP.DMEN_Feeder2_ConduitFill : DMP.DMEN_Feeder_ConduitFill, dConduitFill);
            DMUtil.SetParam(panel, b2 ? DMP.DMEN_Feeder2_ParallelRuns : DMP.DMEN_Feeder_ParallelRuns, iParallelRuns);
            DMUtil.SetParam(panel, b2 ? DMP.DMEN_Feeder2_ConductorWireArea : DMP.DMEN_Feeder_ConductorWireArea, DMUtil.sqIntoSqFt(dConductorArea));
            DMUtil.SetParam(panel, b2 ? DMP.DMEN_Feeder2_ConduitArea : DMP.DMEN_Feeder_ConduitArea, DMUtil.sqIntoSqFt(dConduitArea));
            DMUtil.SetParam(panel, b2 ? DMP.DMEN_Feeder2_GroundWireArea : DMP.DMEN_Feeder_GroundWireArea, DMUtil.sqIntoSqFt(dGroundArea));
            DMUtil.SetParam(panel, b2 ? DMP.DMEN_Feeder2_NeutralWireArea : DMP.DMEN_Feeder_NeutralWireArea, DMUtil.sqIntoSqFt(dNeutralArea));

            // The feeder ID and tag group come from the panel's tag lookup for this slot, with
            // suffix 2 for the second feeder. SetCircuitParameters may still replace the ID with a
            // custom ID stored on the circuit.
            DmFeederTags.QuickFind(panel, out string sFeederId, out int ixFeederTagGroup, b2 ? "2" : "");
            // The per-slot voltage drop is read back from the panel's parameter, so it reflects
            // whatever an earlier step stored there. The total passed below is read from
            // DMEN_VoltageDrop_Feeder for either slot.
            double dVoltageDrop = DMUtil.GetParamDouble(panel, b2 ? DMP.DMEN_VoltageDrop_Feeder2 : DMP.DMEN_VoltageDrop_Feeder1);
            // The feeder circuit gets the same strings and areas as the panel, the wire size twice
            // as both full and size-only value, and the panel name as its description.
            // isBranchCircuit is false, so the circuit is labelled as a feeder.
            SetCircuitParameters(feeder, sFeeder, sCompact, sHR, sFeederId, ixFeederTagGroup, iParallelRuns, sConduitFill, dConduitFill,
                sWireSize, sWireSize, sGround, bIG, sNeutral, sConduitSize, dConductorArea, dGroundArea, dNeutralArea, dConduitArea,
                dVoltageDrop, GetFeederLength(panel, infoPanel, feeder, n), panel.Name, bDMCircuitDescriptions,
                DMUtil.GetParamDouble(panel, DMP.DMEN_VoltageDrop_Feeder), false);
        }

        public static void UpdatePanelParameters(FamilyInstance panel, ref bool bDisplayError,
            FeederTagOptions tagOptions = null, DmBreakerOps breakerOps = null)
        {
            // The circuit description setting is stored at file level, and only a stored value of
            // 1 turns it on.
            var info = ElementInfo.GetDocumentInfo(panel);
            //use document info for app settings, file level.
            bool withCircuitDescriptions = info.GetInt("iDMCircuitDescriptions") == 1;
            UpdatePanelParameters(panel, withCircuitDescriptions, ref bDisplayError, tagOptions, breakerOps);
        }

        #endregion
    }
}
