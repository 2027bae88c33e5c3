/*
 * Computes motor fault contributions and refreshes branch-circuit parameters for distribution
 * equipment in a Revit electrical model. CalculateDownstreamMotorFault sums a panel's branch
 * circuits through CalculateDirectMotorFaultFromCircuit, then recurses into the panels it feeds.
 * For each of those it adds feeder and transformer impedance and refers the result to the primary
 * voltage before combining it. UpdateCircuits and the UpdateCircuit overloads all reach one method
 * that sizes wire, breaker and voltage drop, can upsize conductors, and writes the results through
 * SetCircuitParameters and SetVoltageDropCircuitParameters. Impedances travel as Vector values
 * with reactance in X and resistance in Y, and partial sums are stored on element info records
 * under dMotorX/dMotorR keys that later calls read back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ZallaNix
{
    partial class DistributionEquipment
    {
        /// <summary>
        /// Returns the combined motor impedance seen at the panel, from its own branch circuits
        /// plus every downstream panel whose pair is not already in cacheMotorPair. Recursion depth
        /// follows the feeder tree, and bDisplayError is threaded by reference through every helper
        /// call.
        /// </summary>
        public static Vector CalculateDownstreamMotorFault(FamilyInstance panel, ref bool bDisplayError)
        {
            Vector impedance = new Vector();

            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
            // Stored motor results are zeroed first because CalculateDirectMotorFaultFromCircuit
            // seeds each circuit's sum from the panel's dMotorX/dMotorR. Without this reset, old
            // values would be counted again.
            if(panel.IsEditable())
            {
                DMUtil.SetParam(panel, DMP.DMET_Fault_FaultMotorDirectlyConnected, "0", true);
                DMUtil.SetParam(panel, DMP.DMEN_Fault_FaultMotorDirectlyConnected, 0);
                infoPanel.SetDouble("dMotorX", 0);
                infoPanel.SetDouble("dMotorR", 0);
                infoPanel.SetDouble("dMotorXDownstream", 0);
                infoPanel.SetDouble("dMotorRDownstream", 0);
                infoPanel.SaveDuringTransaction();
            }

            MEPModel MEPM = panel.MEPModel;
            if(MEPM != null)
            {
                ICollection<ElectricalSystem> circuits = MEPM.GetAssignedElectricalSystems();
                foreach (ElectricalSystem es in circuits)
                {
                    // Circuits whose category cannot hold bound parameters are skipped.
                    if (!(es.Category.AllowsBoundParameters)) continue;

                    // Circuits that Circuit.IsFeeder reports as feeders stay out of the
                    // branch-motor sum; panel contributions come only from the downstream loop
                    // below.
                    if (Circuit.IsFeeder(es)) continue;

                    DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);

                    // Separate motor sources are combined with DMUtil.AddImpedances, while series
                    // elements such as feeders and transformers are added component by component
                    // further down.
                    impedance = DMUtil.AddImpedances(impedance, CalculateDirectMotorFaultFromCircuit(es, infoCircuit, panel, ref bDisplayError));
                }

                // The line-to-neutral voltage is divided by Fault.CalcZ of the summed impedance,
                // and the result stays 0 when that value is 0. This avoids dividing by zero when
                // no motors were found. The N0 format rounds to whole numbers, so 1234.6 is
                // written as 1,235 under an en-US culture.
                double dFaultCurrent = Fault.CalcZ(impedance);
                double dFaultKA = 0;
                if (dFaultCurrent != 0)
                {
                    dFaultKA = GetVoltageLineToNeutral(panel) / dFaultCurrent;
                }
                if(panel.IsEditable())
                {
                    DMUtil.SetParam(panel, DMP.DMET_Fault_FaultMotorDirectlyConnected, Options.filter(panel, dFaultKA.ToString("N0")), true);
                    DMUtil.SetParam(panel, DMP.DMEN_Fault_FaultMotorDirectlyConnected, dFaultKA);
                    // The stored X/R hold only this panel's branch-circuit motors; downstream
                    // contributions are added to impedance afterwards and kept under separate
                    // keys.
                    infoPanel.SetDouble("dMotorX", impedance.X);
                    infoPanel.SetDouble("dMotorR", impedance.Y);
                    infoPanel.SaveDuringTransaction();
                }
            }

            // This accumulates only contributions from downstream panels, so they can be stored
            // apart from the branch-circuit sum.
            Vector impedanceDownstream = new Vector();

            List<FamilyInstance> downstreamPanels = FindDownstreamPanels(panel, true);

            foreach (FamilyInstance downstreamPanel in downstreamPanels)
            {
                // The recursive call also resets and rewrites the downstream panel's own stored
                // values. A zero result means no motors below it, so no feeder or transformer
                // impedance is added for it.
                Vector p1 = CalculateDownstreamMotorFault(downstreamPanel, ref bDisplayError);
                if (p1.LengthSquared == 0) continue;

                List<ElectricalSystem> feeders = FindFeeders(downstreamPanel);
                int feederIndex = 0;
                // feederIndex is 1 or 2 when the downstream panel's first or second feeder has
                // this panel as base equipment. Only those two feeders are checked. At 0 the
                // contribution is still added, but with no feeder or transformer impedance.
                if (feeders.Count > 0 && feeders[0].BaseEquipment.Id == panel.Id)
                {
                    feederIndex = 1;
                }
                else if (feeders.Count > 1 && feeders[1].BaseEquipment.Id == panel.Id)
                {
                    feederIndex = 2;
                }
                if (feederIndex != 0)
                {
                    DMElementInfo infoFeeder = ElementInfo.GetPanelInfo(downstreamPanel);
                    double length = GetFeederLength(downstreamPanel, infoFeeder, feeders[feederIndex - 1], feederIndex);
                    double R, X;
                    GetFeederImpedance(infoFeeder, downstreamPanel, feederIndex, out X, out R, ref bDisplayError);
                    // Per-1000 values are scaled by length, so X = 0.05 over a length of 200 adds
                    // 0.01. The results are summed in series onto the downstream contribution.
                    double feederX = (X * length / 1000.0);
                    double feederR = (R * length / 1000.0);
                    p1.X += feederX;
                    p1.Y += feederR;

                    // For a transformer, poles defaults to 3 and becomes 2 only when a secondary
                    // system exists and is single-phase.
                    if (IsXFMR(downstreamPanel))
                    {
                        double primaryVLN = GetVoltageLineToNeutral(downstreamPanel);
                        double secondaryVLN = GetSecondaryVoltageLineToNeutral(downstreamPanel);
                        int poles = 3;
                        DistributionSysType secondarySystem = GetSecondaryVoltageSystem(downstreamPanel);
                        if (secondarySystem != null)
                        {
                            if (secondarySystem.ElectricalPhase == ElectricalPhase.SinglePhase)
                            {
                                poles = 2;
                            }
                        }
                        double kva = GetXFMRkVA(infoFeeder, downstreamPanel);
                        double Z;
                        XFMRImpedance(infoFeeder, downstreamPanel, kva, out Z);
                        double XFMRZ = 0;
                        if (kva != 0)
                        {
                            // Z is used as a percentage of a base built from the secondary
                            // voltage. For example, 120 V, 3 poles, Z = 5 and 75 kVA give
                            // 120·120·3·5 / (75·1000·100) = 216000 / 7500000 = 0.0288. When kVA is
                            // 0 the transformer adds no impedance.
                            XFMRZ = (secondaryVLN * secondaryVLN * (poles) * Z) / (kva * 1000.0 * 100.0);
                        }

                        double XFMRXR = 0;
                        XFMRXRRatio(infoFeeder, downstreamPanel, out XFMRXR);
                        // The transformer impedance is split into reactance and resistance by its
                        // X/R ratio and added in series to the contribution.
                        p1.X += Fault.CalcX(XFMRZ, XFMRXR);
                        p1.Y += Fault.CalcR(XFMRZ, XFMRXR);

                        // Dividing by (secondary/primary)² refers the secondary-side impedance to
                        // this panel's voltage. For example, 120 V over 277 V gives a scale of
                        // about 0.1877, so impedances grow about 5.33 times. When the secondary
                        // voltage is 0, the scale stays 1.
                        double scale = 1.0;
                        if (secondaryVLN != 0)
                        {
                            scale = (secondaryVLN / primaryVLN) * (secondaryVLN / primaryVLN);       //voltage squared
                        }
                        if (scale != 0)
                        {
                            p1.X = p1.X / scale;
                            p1.Y = p1.Y / scale;
                        }
                    }
                }

                // Each (panel, downstream) pair is counted once. Entries are never removed here,
                // so a pair left from an earlier run is skipped, and its contribution is then left
                // out of both sums even though the recursion above still ran.
                Tuple<int, int> pair = Tuple.Create<int, int>(panel.Id.GetIntValue(), downstreamPanel.Id.GetIntValue());
                if(!cacheMotorPair.ContainsKey(pair))
                {
                    cacheMotorPair.Add(pair, p1);
                    impedance = DMUtil.AddImpedances(impedance, p1);
                    impedanceDownstream = DMUtil.AddImpedances(impedanceDownstream, p1);
                }
            }
            // Only the downstream part is stored here; the branch-circuit part was saved above.
            if (panel.IsEditable())
            {
                infoPanel.SetDouble("dMotorXDownstream", impedanceDownstream.X);
                infoPanel.SetDouble("dMotorRDownstream", impedanceDownstream.Y);
                infoPanel.SaveDuringTransaction();
            }
            
            double FaultAmps = Fault.CalcFault(GetVoltageLineToNeutral(panel), impedance);
            // The returned vector holds branch-circuit plus counted downstream contributions. A
            // recursive caller then adds its own feeder and transformer impedance on top of it.
            return impedance;
        }

        /// <summary>
        /// Document settings are read once, and then every editable circuit on the panel gets the
        /// full update. UpdateCircuit replaces null options only in its local copy, so each circuit
        /// builds its own defaults.
        /// </summary>
        public static void UpdateCircuits(FamilyInstance panel, FeederTagOptions tagOptions = null, ConductorOptions conOps = null)
        {
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
            DMElementInfo infoDocument = ElementInfo.GetDocumentInfo(panel.Document);

            bool bRoomNameInCircuit = infoDocument.GetBool("bRoomNameInCircuit");
            // Circuit descriptions are enabled only when the document setting equals exactly 1.
            bool bDMCircuitDescriptions = (infoDocument.GetInt("iDMCircuitDescriptions") == 1);

            if (panel != null)
            {
                MEPModel MEPM = panel.MEPModel;
                if (MEPM != null)
                {
                    ICollection<ElectricalSystem> circuits = MEPM.GetAssignedElectricalSystems();
                    foreach (ElectricalSystem es in circuits)
                    {
                        // Non-editable circuits are skipped, with no parameter writes.
                        if (!es.IsEditable()) continue;

                        UpdateCircuit(es, panel, bRoomNameInCircuit, bDMCircuitDescriptions, tagOptions, conOps);
                    }
                }
            }

        }

        public static void UpdateCircuit(ElectricalSystem es)
        {
            // When the base equipment is not a FamilyInstance, the as-cast passes null as the
            // panel.
            UpdateCircuit(es, es.BaseEquipment as FamilyInstance);
        }

        public static void UpdateCircuit(ElectricalSystem es, FamilyInstance panel)
        {
            // Document settings are re-read on every call; UpdateCircuits reads them once for a
            // whole panel.
            DMElementInfo infoDocument = ElementInfo.GetDocumentInfo(es.Document);
            bool bRoomNameInCircuit = infoDocument.GetBool("bRoomNameInCircuit");
            bool bDMCircuitDescriptions = (infoDocument.GetInt("iDMCircuitDescriptions") == 1);
            UpdateCircuit(es, panel, bRoomNameInCircuit, bDMCircuitDescriptions);
        }

        /// <summary>
        /// Returns the circuit's info record after a full branch-circuit update. It returns null
        /// for spaces, spares, non-power circuits, feeders and categories without bound parameters.
        /// </summary>
        public static DMElementInfo UpdateCircuit(ElectricalSystem es, FamilyInstance panel, bool bRoomNameInCircuit, bool bDMCircuitDescriptions, FeederTagOptions tagOptions = null, ConductorOptions conOps = null)
        {
            if ((!es.Category.AllowsBoundParameters) || (es.CircuitType == CircuitType.Space) || (es.CircuitType == CircuitType.Spare))
            {
                // Power-system spaces with a zero rating get a default breaker rating and a
                // matching frame size. Spares are never changed, and both cases return null.
                if (es.CircuitType == CircuitType.Space && ((es.SystemType == ElectricalSystemType.PowerCircuit || es.SystemType == ElectricalSystemType.PowerBalanced) || (es.SystemType == ElectricalSystemType.PowerUnBalanced)))
                {
                    if (es.Rating == 0)
                    {
                        bool unused = false;
                        es.Rating = WireAmpacity.GetBreakerAmps(0, es.Document, false, true, false, true, -1, "", ref unused);
                        Circuit.SetFrameSize(es, es.Rating);
                        es.SetModifiedTimeStamp();
                    }
                }
                return null;
            }

            if (!Circuit.IsPower(es)) return null;

            // Legacy parameters are kept current; the circuit number goes into two of them.
            DMUtil.SetOldParam(es, DMP.old_DMET_Circuit_Number, Options.filter(es, es.CircuitNumber));
            DMUtil.SetOldParam(es, DMP.old_DMET_Circuit_Number2, Options.filter(es, es.CircuitNumber));
            DMUtil.SetOldParam(es, DMP.old_DMEN_Circuit_Poles, es.PolesNumber);

            String sWireCallout = "";
            String sWireCalloutCompact = "";
            String sWireCalloutHR = "";
            String sConduitFill = "";
            String sConduitSize = "";
            String sWireSize = "";
            String sNeutral = "";
            String sGround = "";
            double dConduitArea = 0, dConductorArea = 0, dNeutralArea = 0, dGroundArea = 0;
            Int32 iNeutralCount = 0, parallelRuns = 0;
            // Only non-feeder circuits are updated here; feeders fall through to return null.
            if (!Circuit.IsFeeder(es, out FamilyInstance outputDataFeeder))
            {
                DMElementInfo infoCkt = ElementInfo.GetCircuitInfo(es);

                bool bDisplayError = false;

                bool bDisplayAmbientTempError = false;

                // A default tag-options set is built from the document with CreateMissing on.
                if (tagOptions == null)
                {
                    tagOptions = new FeederTagOptions(es.Document);
                    tagOptions.CreateMissing = true;
                }
                // Conductor options are created only when the circuit is already marked upsized
                // and the document allows branch upsizing. Options from the caller are still gated
                // by CanUpsizeBranchCircuit below.
                if (conOps == null && IsConductorUpsized(infoCkt) && VoltageDrop.CanUpsizeBranchCircuit(es.Document))
                {
                    conOps = new ConductorOptions(es.Document, true);
                }

                string wireOriginal = "";
                // The upsize state is reset before the first callout pass, whose wireOriginal
                // output later selects the starting conductor option.
                ResetCircuitUpsize(infoCkt, es);


                Circuit.GetWireCalloutComplete(es, infoCkt, out sWireCallout, out sWireCalloutCompact, out sWireCalloutHR, tagOptions, out int iAmpacity, out sConduitFill, out double dConduitFill, out sConduitSize, out sWireSize, out wireOriginal, out sNeutral, out sGround, out bool bServiceGround, out bool bIG, out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea, out parallelRuns, ref bDisplayError, ref bDisplayAmbientTempError);

                int breakerSize = Circuit.GetBreakerSize(es, infoCkt, ref bDisplayError);
                int breakerFrameSize = Circuit.GetBreakerFrameSize(es, infoCkt, ref bDisplayError);
                // Breaker rating and frame size from the first pass are written to the circuit
                // before voltage drop is calculated.
                es.Rating = breakerSize;
                Circuit.SetFrameSize(es, breakerFrameSize);

                double voltageDrop, voltageDropTotal, circuitLength;
                string loadName = es.LoadName;
                // This gives the branch drop, the total drop including upstream, and the circuit
                // length used in every later write.
                VoltageDrop.CalculateCircuitTotal(es, infoCkt, panel, out voltageDrop, out voltageDropTotal, out circuitLength);

                if (conOps != null && VoltageDrop.CanUpsizeBranchCircuit(es.Document))
                {
                    // The pre-upsize voltage drop is written first. When the circuit is not marked
                    // upsized, these values also become the Original values.
                    SetVoltageDropCircuitParameters(es, voltageDrop, circuitLength, voltageDropTotal, VoltageDrop.IsCircuitUpsized(infoCkt));

                    ConductorOption selectedConductorOption;
                    // If no conductor option matches the original wire, UpsizeCircuit gets no
                    // starting option.
                    if (!conOps.FindByWire(out selectedConductorOption, wireOriginal))
                    {
                        selectedConductorOption = null;
                    }
                    VoltageDrop.UpsizeCircuit(panel, es, conOps, out ConductorOption optimzedConductorOption, selectedConductorOption, infoCkt);

                    // The voltage drops are re-read after upsizing, while circuitLength keeps the
                    // value computed earlier.
                    VoltageDrop.GetBranchValues(es, out voltageDrop, out voltageDropTotal);

                    // The callout, conduit and conductor outputs are recomputed so that the tag
                    // and parameters reflect any upsized conductor.
                    Circuit.GetWireCalloutComplete(es, infoCkt, out sWireCallout, out sWireCalloutCompact, out sWireCalloutHR, tagOptions, out iAmpacity, out sConduitFill, out dConduitFill, out sConduitSize, out sWireSize, out wireOriginal, out sNeutral, out sGround, out bServiceGround, out bIG, out dConduitArea, out dConductorArea, out dNeutralArea, out iNeutralCount, out dGroundArea, out parallelRuns, ref bDisplayError, ref bDisplayAmbientTempError);

                    breakerSize = Circuit.GetBreakerSize(es, infoCkt, ref bDisplayError);
                    breakerFrameSize = Circuit.GetBreakerFrameSize(es, infoCkt, ref bDisplayError);
                }

                string description = Circuit.GetDescription(es, infoCkt, bRoomNameInCircuit, true);

                string tagID;
                int ixFeederTagGroup;
                // The feeder tag is looked up by a key built from ampacity, the compact callout
                // and the service-ground flag.
                DmFeederTags.QuickFind(es.Document, FeederTagModel.GetSx(iAmpacity, sWireCalloutCompact, bServiceGround), out tagID, out ixFeederTagGroup);

                // The parallel-run prefix is joined to the wire size for one argument, while the
                // plain size is also passed separately.
                SetCircuitParameters(es, sWireCallout, sWireCalloutCompact, sWireCalloutHR, tagID, ixFeederTagGroup, parallelRuns, sConduitFill, dConduitFill, Circuit.ParallelRunsString(es, parallelRuns) + sWireSize, sWireSize, sGround,
                    bIG, sNeutral, sConduitSize, dConductorArea, dGroundArea, dNeutralArea, dConduitArea, voltageDrop, circuitLength, description, bDMCircuitDescriptions, voltageDropTotal, true);
                es.SetModifiedTimeStamp();

                return infoCkt;
            }

            return null;
        }

        /// <summary>
        /// Copies fault and voltage-drop data onto each feeder circuit of the panel, using the
        /// instance that IsFeeder reports; non-feeder circuits are skipped.
        /// </summary>
        public static void UpdateFaultAndVoltageDropOnFeederCircuits(FamilyInstance panel)
        {
            if (panel != null)
            {
                MEPModel MEPM = panel.MEPModel;
                if (MEPM != null)
                {
                    ICollection<ElectricalSystem> circuits = MEPM.GetAssignedElectricalSystems();
                    foreach (ElectricalSystem es in circuits)
                    {
                        FamilyInstance panelUpstream;
                        if (!Circuit.IsFeeder(es, out panelUpstream)) continue;

                        CopyFaultAndVoltageDropToCircuit(panelUpstream, es);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one circuit's motor impedance. The sum is seeded from the panel's stored
        /// dMotorX/dMotorR, each editable device's motor is added, and the circuit's wire impedance
        /// is added when the sum is nonzero. Per-device and per-circuit parameters are written
        /// along the way.
        /// </summary>
        public static Vector CalculateDirectMotorFaultFromCircuit(ElectricalSystem es, DMElementInfo infoCircuit, FamilyInstance panel, ref bool bDisplayError)
        {
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
            Vector impedance = new Vector(infoPanel.GetDouble("dMotorX"), infoPanel.GetDouble("dMotorR"));

            double voltsLineToNeutral = Circuit.LineToNeutralVoltage(es);

            foreach (Element e in Circuit.ElectricalSystem_Elements(es))
            {
                FamilyInstance fi = e as FamilyInstance;
                // Non-editable devices add nothing, and their parameters are left unchanged.
                if (fi != null && fi.IsEditable())
                {
                    double P = Device.GetMotorLoadOnDevice(fi, es);
                    DMElementInfo infoFI = ElementInfo.GetFamilyInfo(fi);
                    // The device type name selects the family-info row that holds the motor
                    // multiplier and X/R settings.
                    int motorSizeID = infoFI.GetInt(DMFamily.TypeName(fi.Symbol.Name));
                    // The locked-rotor multiplier defaults to 4 and uses the custom value only
                    // when its flag is 1. So a load of 10 enters the amps conversion as 40,
                    // treated as three-phase when the circuit has 3 poles.
                    double k = 4;
                    if (infoFI.GetInt(motorSizeID, ElementInfo.FamilyFields.iEqu_motorMultiplier) == 1)
                    {
                        k = infoFI.GetDouble(motorSizeID, ElementInfo.FamilyFields.dEqu_customMotorMultiplier);
                    }
                    if (P != 0 && k != 0)
                    {
                        
                        double dMotorCurrent = DMUtil.kvaToAmps(P * k, DMUtil.RevitGetVoltsConversion(es.Voltage), 0, (es.PolesNumber == 3));
                        // This X is an X/R ratio with a default of 5, not a reactance.
                        double X = 5;
                        if (infoFI.GetInt(motorSizeID, ElementInfo.FamilyFields.iEqu_motorXR) == 1)
                        {
                            X = infoFI.GetDouble(motorSizeID, ElementInfo.FamilyFields.dEqu_customMotorXR);
                        }

                        // Motor impedance is voltage over current; 277 V and 200 A give 1.385 ohms
                        // before the X/R split.
                        double dMotorZ = voltsLineToNeutral / dMotorCurrent;
                        double dMotorX = Fault.CalcX(dMotorZ, X);
                        double dMotorR = Fault.CalcR(dMotorZ, X);
                        impedance = DMUtil.AddImpedances(impedance, new Vector(dMotorX, dMotorR));
                        
                        // Each device stores its own motor current, with the text version rounded
                        // by N0.
                        DMUtil.SetParam(fi, DMP.DMEN_Fault_FaultMotorDirectlyConnected, dMotorCurrent);
                        DMUtil.SetParam(fi, DMP.DMET_Fault_FaultMotorDirectlyConnected, Options.filter(fi, dMotorCurrent.ToString("N0")), true);
                    }
                    else
                    {
                        // A zero load or zero multiplier clears the device's motor fault values.
                        DMUtil.SetParam(fi, DMP.DMEN_Fault_FaultMotorDirectlyConnected, 0);
                        DMUtil.SetParam(fi, DMP.DMET_Fault_FaultMotorDirectlyConnected, Options.filter(fi, ""), true);
                    }
                }
            }

            // On a non-editable circuit, the device sum plus seed is returned without circuit
            // parameters and without wire impedance.
            if (!es.IsEditable()) return impedance;

            // LengthSquared includes the panel seed, so a nonzero seed alone enters this branch.
            if (impedance.LengthSquared != 0)
            {
                // The stored fault amps and dMotorX/dMotorR exclude the circuit's wire impedance,
                // which is added only to the returned vector.
                double FaultAmps = Fault.CalcFault(voltsLineToNeutral, impedance.X, impedance.Y);
                DMUtil.SetParam(es, DMP.DMEN_Circuit_FaultMotorDirectlyConnected, FaultAmps);
                DMUtil.SetParam(es, DMP.DMET_Circuit_FaultMotorDirectlyConnected, Options.filter(es, FaultAmps.ToString("N0")), true);
                infoCircuit.SetDouble("dMotorX", impedance.X);
                infoCircuit.SetDouble("dMotorR", impedance.Y);
                infoCircuit.SaveDuringTransaction();

                double length = Circuit.GetLength(es, infoCircuit, panel);
                if (infoCircuit.GetInt("iCircuitDistanceMethod") == -2)
                {
                    length = Circuit.GetLength(es, infoCircuit, panel);
                }

                double R = 0, X = 0;
                // Per-1000 values are scaled by length, so R = 0.5 over 300 adds 0.15.
                Circuit.GetCircuitImpedance(es, infoCircuit, out R, out X, ref bDisplayError);
                // Like the other Vectors here, this one puts X first and R second.
                impedance += new Vector((X * length / 1000.0), (R * length / 1000.0));
            }
            else
            {
                // With no motor contribution, both fault parameters on the circuit are cleared.
                DMUtil.SetParam(es, DMP.DMEN_Circuit_FaultMotorDirectlyConnected, 0);
                DMUtil.SetParam(es, DMP.DMET_Circuit_FaultMotorDirectlyConnected, Options.filter(es, ""), true);
            }

            return impedance;
        }

        /// <summary>
        /// Returns null when the element is not a FamilyInstance, has no MEP model or has no
        /// connector manager, so callers must check for null.
        /// </summary>
        private static ConnectorSet GetConnectors(Element e)
        {
            ConnectorSet retSet = null;

            FamilyInstance fi = e as FamilyInstance;
            if (fi != null)
            {
                MEPModel MEPM = fi.MEPModel;
                if (MEPM != null)
                {
                    if (MEPM.ConnectorManager != null)
                    {
                        retSet = MEPM.ConnectorManager.Connectors;
                    }
                }
            }

            return retSet;
        }

        public static double CalculateCircuitEffectiveZ(ElectricalSystem es, DMElementInfo infoCircuit)
        {
            // The error flag is local, so any error it records is discarded.
            double R = 0, X = 0;
            bool bDisplayError = false;
            Circuit.GetCircuitImpedance(es, infoCircuit, out R, out X, ref bDisplayError);
            return Circuit.CalculateEffectiveZ(R, X, es);
        }

        /// <summary>
        /// Copies the panel's feeder wire size and voltage drop onto its first and second feeder
        /// circuits as Original values. It writes nothing when the panel has no feeders, and only
        /// the first feeder when it has one.
        /// </summary>
        public static void CopyVoltageDropOriginalParameters(FamilyInstance panel)
        {
            List<ElectricalSystem> feeders = FindFeeders(panel);

            if (feeders.Count > 0)
            {
                // The feeder-2 branch below writes the panel's Feeder2 voltage-drop value read into
                // vdFeeder1_A. The Feeder1 value read into vdFeeder1_A is not written.
                string sxWireOriginal = DMUtil.GetParamString(panel, DMP.DMET_Feeder1_ConductorWireSize);
                double vdFeeder1 = DMUtil.GetParamDouble(panel, DMP.DMEN_VoltageDrop_Feeder);
                double vdFeeder1_A = DMUtil.GetParamDouble(panel, DMP.DMEN_VoltageDrop_Feeder1);
                // P2 multiplies by 100 and keeps two decimals, so 0.0312 becomes 3.12 followed by
                // a culture-dependent percent sign. These strings are not passed through
                // Options.filter.
                string vdTotalFeeder1 = vdFeeder1.ToString("P2");
                string vdTotalFeeder1_A = vdFeeder1_A.ToString("P2");

                ElectricalSystem feeder = feeders[0];
                DMUtil.SetParam(feeder, DMP.DMET_Circuit_ConductorWireSize_Original, sxWireOriginal, true);
                DMUtil.SetParam(feeder, DMP.DMET_Circuit_VoltageDrop_Original, vdTotalFeeder1, true);
                DMUtil.SetParam(feeder, DMP.DMET_Circuit_VoltageDrop_Total_Original, vdTotalFeeder1, true);

                if (feeders.Count > 1)
                {
                    sxWireOriginal = DMUtil.GetParamString(panel, DMP.DMET_Feeder2_ConductorWireSize);
                    vdFeeder1_A = DMUtil.GetParamDouble(panel, DMP.DMEN_VoltageDrop_Feeder2);
                    vdTotalFeeder1_A = vdFeeder1_A.ToString("P2");

                    feeder = feeders[1];
                    DMUtil.SetParam(feeder, DMP.DMET_Circuit_ConductorWireSize_Original, sxWireOriginal, true);
                    DMUtil.SetParam(feeder, DMP.DMET_Circuit_VoltageDrop_Original, vdTotalFeeder1_A, true);
                    DMUtil.SetParam(feeder, DMP.DMET_Circuit_VoltageDrop_Total_Original, vdTotalFeeder1_A, true);
                }
            }
        }

        /// <summary>
        /// Writes branch and total voltage drop and the circuit length, as filtered text and raw
        /// numbers, onto the circuit and onto every wire connected to its elements.
        /// </summary>
        public static void SetVoltageDropCircuitParameters(ElectricalSystem es, double dVoltageDrop, double dCircuitLength, double dVoltageDropTotal, bool isUpsized, string sxWireOriginal = "")
        {
            string sVoltageDrop = Options.filter(es, dVoltageDrop.ToString("P2"));
            DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop, sVoltageDrop, true);
            string sVolDrpCktTotal = Options.filter(es, dVoltageDropTotal.ToString("P2"));
            DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop_Total, sVolDrpCktTotal, true);
            // Length is written both as feet text and as metre text from the same value.
            DMUtil.SetParam(es, DMP.DMET_Circuit_Length_ft, Options.filter(es, DMUtil.feetToString(dCircuitLength)), true);
            DMUtil.SetParam(es, DMP.DMET_Circuit_Length_m, Options.filter(es, DMUtil.feetToMeterString(dCircuitLength)), true);
            DMUtil.SetParam(es, DMP.DMEN_Circuit_VoltageDrop, dVoltageDrop);
            DMUtil.SetParam(es, DMP.DMEN_Circuit_VoltageDrop_Total, dVoltageDropTotal);
            DMUtil.SetParam(es, DMP.DMEN_Circuit_Length, dCircuitLength);
            // An empty sxWireOriginal, the default, leaves the stored original wire size
            // unchanged.
            if (!String.IsNullOrEmpty(sxWireOriginal))
            {
                DMUtil.SetParam(es, DMP.DMET_Circuit_ConductorWireSize_Original, sxWireOriginal, true);
            }

            // When the circuit is upsized, the Original values are left alone so they keep the
            // pre-upsize drop. Otherwise, the current values overwrite them.
            if (isUpsized)
            {
                DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop_Upsized, "Yes", true);
                DMUtil.SetParam(es, DMP.DMEN_Circuit_VoltageDrop_Upsized, 1);
            }
            else
            {
                DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop_Upsized, "No", true);
                DMUtil.SetParam(es, DMP.DMEN_Circuit_VoltageDrop_Upsized, 0);

                DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop_Original, sVoltageDrop, true);
                DMUtil.SetParam(es, DMP.DMET_Circuit_VoltageDrop_Total_Original, sVolDrpCktTotal, true);
            }


            // Connected wires are found through each element connector's AllRefs, and only owners
            // that are Wire get values. A wire reached through several references is written again
            // with the same values.
            foreach (Element e in Circuit.ElectricalSystem_Elements(es))
            {
                FamilyInstance fi = (FamilyInstance)e;
                if (fi.MEPModel != null)
                {
                    foreach (Connector con in fi.MEPModel.ConnectorManager.Connectors)
                    {
                        foreach (Connector conRef in con.AllRefs)
                        {
                            Element refOwner = conRef.Owner;
                            Wire w = refOwner as Wire;
                            if (w != null)
                            {
                                DMUtil.SetParam(w, DMP.DMET_Circuit_VoltageDrop, Options.filter(w, dVoltageDrop.ToString("P2")), true);
                                DMUtil.SetParam(w, DMP.DMET_Circuit_VoltageDrop_Total, Options.filter(w, dVoltageDropTotal.ToString("P2")), true);

                                DMUtil.SetParam(w, DMP.DMET_Circuit_Length_ft, Options.filter(w, DMUtil.feetToString(dCircuitLength)), true);
                                DMUtil.SetParam(w, DMP.DMET_Circuit_Length_m, Options.filter(w, DMUtil.feetToMeterString(dCircuitLength)), true);

                                DMUtil.SetParam(w, DMP.DMEN_Circuit_VoltageDrop, dVoltageDrop);
                                DMUtil.SetParam(w, DMP.DMEN_Circuit_VoltageDrop_Total, dVoltageDropTotal);
                                DMUtil.SetParam(w, DMP.DMEN_Circuit_Length, dCircuitLength);
                            }
                        }
                    }
                }
            }
        }
    }
}
