/*
 * Computes available short-circuit (fault) current for electrical distribution equipment in a
 * Revit model and writes the results into element parameters and stored element info; it also
 * builds a schedule view that lists them. Calculate works on one panel. It gets upstream values
 * for up to two feeders from the nested cached calculator, which walks up the feeder chain
 * recursively. It turns those currents into X and R impedance pairs, adds feeder cable, motor and
 * transformer impedance, and converts the totals back to currents. Unless forced mode applies, it
 * picks one of the two sources, stores the results, and can push per-circuit results down to
 * branch circuits and their devices. Cached upstream results live in a static dictionary that
 * lasts until CalculateUpstreamPanelFactoryClearCache is called, and the small CalcX, CalcR, CalcZ
 * and CalcFault helpers convert between current, voltage and impedance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using ZallaNix;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix {
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class Fault {
        public const double dMotorMultiplier = 4d;
        public const double dMotorXR = 5d;

        /// <summary>
        /// Computes the four values a downstream panel needs from one upstream panel: the fault
        /// without motors and with motors, each with its X/R ratio. Instances for panels that are
        /// not editable are computed once and kept in the static Cache. Editable panels are
        /// reloaded from their saved info on every request. Building one instance builds instances
        /// for the panel's own feeders first, so a chain of panels is resolved from the top down
        /// the first time the bottom one is asked for.
        /// </summary>
        private class CalculateUpstreamPanelFactory {

            /// <summary>
            /// Returns the cached instance for the panel's id when there is one; otherwise it
            /// builds a new one, and the constructor decides whether to store it. An editable panel
            /// is never stored, so it is never found here and is rebuilt from its saved info on
            /// each request.
            /// </summary>
            public static CalculateUpstreamPanelFactory Create(FamilyInstance panel) {
                if (Cache.ContainsKey(panel.Id)) {
                    return Cache[panel.Id];
                }

                // The constructor both calculates and caches, so the new object is returned as is
                // without another cache step here.
                return new Fault.CalculateUpstreamPanelFactory(panel);
            }

            /// <summary>
            /// Empties the shared cache so the next request recalculates every non-editable
            /// upstream panel. Until this runs, values computed earlier are returned again even if
            /// the model has changed since.
            /// </summary>
            public static void CleaCache() {
                Cache.Clear();
            }

            /// <summary>
            /// The panel this instance describes and its stored info; both stay null when a null
            /// panel is passed to the constructor.
            /// </summary>
            FamilyInstance panel = null;
            DMElementInfo info = null;
            /// <summary>
            /// Results read by the downstream calculation. They start at 0, which is what a null
            /// panel yields, and an upstream fault of 0 makes the downstream CalcX and CalcR
            /// produce a zero impedance pair for that source.
            /// </summary>
            public double dFault { get; set; } = 0;
            public double dFaultXRRatio { get; set; } = 0;
            public double dFaultWithMotor { get; set; } = 0;
            public double dFaultXRRatioWithMotor { get; set; } = 0;
            /// <summary>
            /// Private, so instances come only from Create, which is also what CalculateValues
            /// calls to reach upstream panels.
            /// </summary>
            CalculateUpstreamPanelFactory(FamilyInstance panel) {
                this.panel = panel;

                //Nothing to calculate if the panel is null.
                if (panel == null) {
                    return;
                }

                // The panel info supplies the saved results, the forced-mode flag and the motor
                // impedances used below.
                info = ElementInfo.GetPanelInfo(panel);

                //If the element is editable then use the saved information.
                if (panel.IsEditable()) {
                    // An editable panel keeps the values saved in its info under the same keys
                    // Calculate writes, rather than being recalculated; the early return below
                    // also keeps it out of the cache.
                    dFault = info.GetDouble("dFault");
                    dFaultXRRatio = info.GetDouble("dFaultXRRatio");
                    dFaultWithMotor = info.GetDouble("dFaultWithMotor");
                    dFaultXRRatioWithMotor = info.GetDouble("dFaultXRRatioWithMotor");
                    return;
                }

                // Recalculating calls Create for the upstream panels first, so this instance is
                // added to the cache only after its whole upstream chain has been resolved.
                CalculateValues();

                //Only add items to the cache if they're not editable.
                if (!Cache.ContainsKey(panel.Id)) {
                    // The ContainsKey guard avoids the exception Dictionary.Add throws for a
                    // duplicate key if an entry for the same panel id was stored while its
                    // upstream chain was being resolved.
                    Cache.Add(panel.Id, this);
                }
            }

            /// <summary>
            /// calculates upstream fault impedance, recursively if necessary.
            /// </summary>
            private void CalculateValues() {
                // Follows the same steps as Calculate up to the point where a source is chosen,
                // but keeps the result in the four properties instead of writing parameters.
                // bDisplayError is a local, so the impedance lookups made while resolving upstream
                // panels do not change the flag passed to Calculate.
                bool bDisplayError = false;
                dFault = 0;
                dFaultXRRatio = 0;
                dFaultWithMotor = 0;
                dFaultXRRatioWithMotor = 0;
                // Only the first two feeders are used: feeders[0] is source 1 and feeders[1] is
                // source 2; any further feeders are ignored.
                List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
                // bFault switches to forced mode, in which this panel's saved dFault and
                // dFaultXRRatio replace the upstream result as the no-motor fault and only the
                // with-motor values are derived.
                bool bNoFaultCalcBothUpstream = info.GetBool("bFault");
                double dFaultNoFault = info.GetDouble("dFault");
                double dFaultXRRatioNoFault = info.GetDouble("dFaultXRRatio");

                // Defaults for a missing source: zero current, which later turns into a zero
                // impedance pair, and an X/R of 5.
                double dFaultU1 = 0, dFaultU1XRRatio = 5;
                double dFaultU2 = 0, dFaultU2XRRatio = 5;
                double dFaultWO1 = 0, dFaultWO1XRRatio = 5;
                double dFaultWO2 = 0, dFaultWO2XRRatio = 5;
                double dFeeder1Length = 0, dFeeder2Length = 0;

                //If there are no upstream panels then use infinite available faults and 5X/R ratio.
                if (feeders.Count == 0) {
                    // With no feeder, source 1 is treated as a very large available current. For
                    // example, at 480 V the impedance is 480 / 1,000,000,000 = 0.00000048, so the
                    // panel's result is set almost entirely by its own feeder, motors or
                    // transformer.
                    dFaultU1 = 1000 * 1000 * 1000;
                    dFaultU1XRRatio = 5;
                    dFaultWO1 = 1000 * 1000 * 1000;
                    dFaultWO1XRRatio = 5;
                }
                if (feeders.Count > 0) {
                    // Create resolves the upstream panel by reading its cache entry or its saved
                    // info, or by calculating it in turn, so the recursion stops at a cached
                    // panel, an editable panel or a panel with no feeders.
                    CalculateUpstreamPanelFactory upstream1 = Create(feeders[0].BaseEquipment);
                    dFaultU1 = upstream1.dFault;
                    dFaultU1XRRatio = upstream1.dFaultXRRatio;
                    dFaultWO1 = upstream1.dFaultWithMotor;
                    dFaultWO1XRRatio = upstream1.dFaultXRRatioWithMotor;
                    // The feeder length comes from DistributionEquipment and is looked up even
                    // without a feeder, with null passed in; the second feeder uses the extra
                    // argument 2.
                    dFeeder1Length = DistributionEquipment.GetFeederLength(panel, info, feeders[0]);
                } else
                    dFeeder1Length = DistributionEquipment.GetFeederLength(panel, info, null);
                if (feeders.Count > 1) {
                    CalculateUpstreamPanelFactory upstream2 = Create(feeders[1].BaseEquipment);
                    dFaultU2 = upstream2.dFault;
                    dFaultU2XRRatio = upstream2.dFaultXRRatio;
                    dFaultWO2 = upstream2.dFaultWithMotor;
                    dFaultWO2XRRatio = upstream2.dFaultXRRatioWithMotor;
                    dFeeder2Length = DistributionEquipment.GetFeederLength(panel, info, feeders[1], 2);
                } else
                    dFeeder2Length = DistributionEquipment.GetFeederLength(panel, info, null, 2);
                // Each upstream current becomes an X and R pair at this panel's fault voltage. For
                // example, 24,000 at 480 V gives a total impedance of 480 / 24,000 = 0.02, which
                // X/R 5 splits into X ≈ 0.01961 and R ≈ 0.003922.
                double dVoltageFault = DistributionEquipment.GetVoltageFault(panel);
                double dFeederU1X = Fault.CalcX(dFaultU1, dVoltageFault, dFaultU1XRRatio);
                double dFeederU1R = Fault.CalcR(dFaultU1, dVoltageFault, dFaultU1XRRatio);
                double dFeederU2X = Fault.CalcX(dFaultU2, dVoltageFault, dFaultU2XRRatio);
                double dFeederU2R = Fault.CalcR(dFaultU2, dVoltageFault, dFaultU2XRRatio);
                double dFeederWO1X = Fault.CalcX(dFaultWO1, dVoltageFault, dFaultWO1XRRatio);
                double dFeederWO1R = Fault.CalcR(dFaultWO1, dVoltageFault, dFaultWO1XRRatio);
                double dFeederWO2X = Fault.CalcX(dFaultWO2, dVoltageFault, dFaultWO2XRRatio);
                double dFeederWO2R = Fault.CalcR(dFaultWO2, dVoltageFault, dFaultWO2XRRatio);
                // GetFeederImpedance gives impedance per 1000 units of length, so it is scaled by
                // the feeder length. For example, X = 0.05 per 1000 over a length of 200 gives
                // 0.05 × 200 / 1000 = 0.01.
                DistributionEquipment.GetFeederImpedance(info, panel, 1, out double dImp1X, out double dImp1R, ref bDisplayError);
                double dLengthImp1X = dImp1X * dFeeder1Length / 1000, dLengthImp1R = dImp1R * dFeeder1Length / 1000;
                DistributionEquipment.GetFeederImpedance(info, panel, 2, out double dImp2X, out double dImp2R, ref bDisplayError);
                double dLengthImp2X = dImp2X * dFeeder2Length / 1000, dLengthImp2R = dImp2R * dFeeder2Length / 1000;

                //By default subtract upstream fault across the downstream panel - on the load side.  If upstream was present.
                Vector dUD = DMUtil.SubtractImpedances(new System.Windows.Vector(dFeederWO1X, dFeederWO1R), new System.Windows.Vector(dFeederU1X, dFeederU1R));
                Vector dUD2 = DMUtil.SubtractImpedances(new System.Windows.Vector(dFeederWO2X, dFeederWO2R), new System.Windows.Vector(dFeederU2X, dFeederU2R));

                //If there was an upstream panel and we have motor fault pair information then update impedance.
                if (feeders.Count > 0 && DistributionEquipment.cacheMotorPair.TryGetValue(Tuple.Create(feeders[0].BaseEquipment.Id.GetIntValue(), panel.Id.GetIntValue()), out Vector tempMotorContribution)) {
                    dUD = DMUtil.SubtractImpedances(dUD, tempMotorContribution);
                    dUD = DMUtil.AddImpedances(dUD, new Vector(dFeederU1X, dFeederU1R));
                    dFeederWO1X = dUD.X;
                    dFeederWO1R = dUD.Y;
                }
                if (feeders.Count > 1 && DistributionEquipment.cacheMotorPair.TryGetValue(Tuple.Create(feeders[1].BaseEquipment.Id.GetIntValue(), panel.Id.GetIntValue()), out tempMotorContribution)) {
                    dUD2 = DMUtil.SubtractImpedances(dUD2, tempMotorContribution);
                    dUD2 = DMUtil.AddImpedances(dUD2, new Vector(dFeederU2X, dFeederU2R));
                    dFeederWO2X = dUD2.X;
                    dFeederWO2R = dUD2.Y;
                }

                //<summary>Calculate the impedance of the downstream motors that were directly connected.</summary>
                //Get the upstream and downstream junctions.
                Vector vectorMotorUpstreamImpedance = DMUtil.AddImpedances(
                    new Vector(info.GetDouble("dMotorX"), info.GetDouble("dMotorR")),
                    new Vector(info.GetDouble("dMotorXDownstream"), info.GetDouble("dMotorRDownstream")));


                // vectorMotorUpstreamImpedance, combined just above from this panel's stored motor
                // and downstream motor impedances, is reused by every branch below. Feeder cable
                // impedance is added only to a source whose upstream current is non-zero, so a
                // missing second source keeps a zero pair and therefore a zero fault.
                if (dFaultU1 != 0) {
                    //Add the impedance of feeder 1 back to the x and r to get the ckt to source impedance.
                    dFeederU1X += dLengthImp1X;
                    dFeederU1R += dLengthImp1R;
                }
                if (dFaultU2 != 0) {
                    //Add the impedance of feeder 2 back to the x and r to get the ckt to source impedance.
                    dFeederU2X += dLengthImp2X;
                    dFeederU2R += dLengthImp2R;
                }
                if (dFaultWO1 != 0) {
                    //Add the impedance of feeder 1 back to the x and r to get the ckt to source impedance.
                    dFeederWO1X += dLengthImp1X;
                    dFeederWO1R += dLengthImp1R;
                }
                if (dFaultWO2 != 0) {
                    //Add the impedance of feeder 2 back to the x and r to get the ckt to source impedance.
                    dFeederWO2X += dLengthImp2X;
                    dFeederWO2R += dLengthImp2R;
                }
                // CalcFault divides the voltage by the magnitude of X and R. When R is zero the
                // X/R ratio falls back to 5 instead of dividing by zero, so a missing source with
                // an all-zero pair yields a fault of 0 with X/R 5.
                double dcalcFaultU1 = Fault.CalcFault(dVoltageFault, dFeederU1X, dFeederU1R);
                double dcalcXRU1 = 5;
                if (!dFeederU1R.Equals(0))
                    dcalcXRU1 = dFeederU1X / dFeederU1R;
                double dcalcFaultU2 = Fault.CalcFault(dVoltageFault, dFeederU2X, dFeederU2R);
                double dcalcXRU2 = 5;
                if (!dFeederU2R.Equals(0))
                    dcalcXRU2 = dFeederU2X / dFeederU2R;

                // Panels that are not transformers take the first branch. Transformers take the
                // else branch, which adds the transformer impedance and works out results at the
                // voltage from GetSecondaryVoltageFault.
                if (!DistributionEquipment.IsXFMR(panel)) {   //If this isn't a transformer panel then the xfmr kva and impedance are zero.
                    // Normal mode: each source's with-motor pair is combined with the motor
                    // impedance through AddImpedances, and both sources are turned back into
                    // currents.
                    if (!bNoFaultCalcBothUpstream) {

                        //Add the two impedances in parallel and then subtract them (in series) from the motor.
                        Vector dTemp = DMUtil.AddImpedances(new Vector(dFeederWO1X, dFeederWO1R), vectorMotorUpstreamImpedance);
                        dFeederWO1X = dTemp.X;
                        dFeederWO1R = dTemp.Y;
                        dTemp = DMUtil.AddImpedances(new Vector(dFeederWO2X, dFeederWO2R), vectorMotorUpstreamImpedance);
                        dFeederWO2X = dTemp.X;
                        dFeederWO2R = dTemp.Y;
                        double dcalcFaultWO1 = CalcFault(dVoltageFault, dFeederWO1X, dFeederWO1R);
                        double dcalcXRWO1 = 5;
                        if (!dFeederWO1R.Equals(0))
                            dcalcXRWO1 = dFeederWO1X / dFeederWO1R;
                        double dcalcFaultWO2 = CalcFault(dVoltageFault, dFeederWO2X, dFeederWO2R);
                        double dcalcXRWO2 = 5;
                        if (!dFeederWO2R.Equals(0))
                            dcalcXRWO2 = dFeederWO2X / dFeederWO2R;
                        // Source 1 wins when source 2 has no no-motor fault or when source 1's
                        // with-motor fault is strictly larger; otherwise source 2 supplies all
                        // four results. For example, with-motor values of 20,000 and 22,000 pick
                        // source 2, and a tie also picks source 2.
                        if (dcalcFaultU2.Equals(0) || dcalcFaultWO1 > dcalcFaultWO2) {
                            dFault = dcalcFaultU1;
                            dFaultXRRatio = dcalcXRU1;
                            dFaultWithMotor = dcalcFaultWO1;
                            dFaultXRRatioWithMotor = dcalcXRWO1;
                        } else {
                            dFault = dcalcFaultU2;
                            dFaultXRRatio = dcalcXRU2;
                            dFaultWithMotor = dcalcFaultWO2;
                            dFaultXRRatioWithMotor = dcalcXRWO2;
                        }
                    } else {
                        // In forced mode the saved dFault and dFaultXRRatio are used as the
                        // no-motor result, and only the with-motor values are calculated.
                        dFault = dFaultNoFault;
                        dFaultXRRatio = dFaultXRRatioNoFault;
                        // The saved fault is turned into an impedance at this panel's fault
                        // voltage, combined with the motor impedance and turned back into a
                        // current, so the with-motor result follows the saved value rather than
                        // anything upstream; X/R falls back to 5 when R is zero.
                        Vector dUpstream = new Vector(Fault.CalcX(dFaultNoFault, dVoltageFault, dFaultXRRatioNoFault),
                                                                Fault.CalcR(dFaultNoFault, dVoltageFault, dFaultXRRatioNoFault));
                        Vector dDownstream = DMUtil.AddImpedances(dUpstream, vectorMotorUpstreamImpedance);
                        double dcalcFaultWOm = CalcFault(dVoltageFault, dDownstream.X, dDownstream.Y);
                        double dcalcXRWO1 = 5;
                        if (!dDownstream.Y.Equals(0))
                            dcalcXRWO1 = dDownstream.X / dDownstream.Y;
                        dFaultWithMotor = dcalcFaultWOm;
                        dFaultXRRatioWithMotor = dcalcXRWO1;
                    }
                } else {
                    //Get the declared XFMR kVA for this panel.
                    double dXFMRkVA = DistributionEquipment.GetXFMRkVA(info, panel);
                    //Get the declared impedance, in %, for this panel's XFMR.
                    double dXFMRimpedance;
                    // The transformer percent impedance is looked up by DistributionEquipment from
                    // the kVA just read.
                    DistributionEquipment.XFMRImpedance(info, panel, dXFMRkVA, out dXFMRimpedance);
                    //Get the declared XR ratio of this XFMR.
                    double dXFMRxrRatio;
                    DistributionEquipment.XFMRXRRatio(info, panel, out dXFMRxrRatio);
                    //Get the declared high side, or MV, voltage of the transformer to which this panel is connected.
                    double dXFMRHighSideVoltage = DistributionEquipment.GetSecondaryVoltageFault(panel);
                    // Phase factor for the transformer impedance: 3 by default, including when no
                    // secondary system is found, and 2 only for a single-phase system.
                    int iSingleOrTriple = 3;
                    DistributionSysType sysSingleOrTriple = DistributionEquipment.GetSecondaryVoltageSystem(panel);
                    if (sysSingleOrTriple != null) {
                        if (sysSingleOrTriple.ElectricalPhase == ElectricalPhase.SinglePhase)
                            iSingleOrTriple = 2;
                    }
                    if (!bNoFaultCalcBothUpstream) {
                        double dXFMRrsc = 0;
                        // A kVA of 0 leaves the transformer impedance at 0 instead of dividing by
                        // zero. Otherwise it is voltage² × phase factor × percent impedance / (kVA
                        // × 100000); for example 480 V, factor 3, 5.75 and 75 kVA give 230,400 × 3
                        // × 5.75 / 7,500,000 ≈ 0.5299.
                        if (!dXFMRkVA.Equals(0))
                            dXFMRrsc = dXFMRHighSideVoltage * dXFMRHighSideVoltage * iSingleOrTriple * dXFMRimpedance / (dXFMRkVA * 100000);
                        // voltRef is the square of the fault voltage over the transformer voltage,
                        // and stays 1 when the transformer voltage is 0. For example 480 over 208
                        // is 2.3077, squared 5.3254; the upstream pairs are divided by it to bring
                        // them to the transformer voltage.
                        double dXFMRvoltRef = 1;
                        //Make sure you're not dividing by 0.
                        if (!dXFMRHighSideVoltage.Equals(0))
                            dXFMRvoltRef = dVoltageFault / dXFMRHighSideVoltage * (dVoltageFault / dXFMRHighSideVoltage);
                        //We've got the xfmr impedance information so correct for per unit on the utility voltage in the event the xfmr is not 480.
                        double dXFMRU1X = dFeederU1X, dXFMRU1R = dFeederU1R, dXFMRWO1X = dFeederWO1X, dXFMRWO1R = dFeederWO1R;
                        // These starting values survive only when voltRef is 0, which happens when
                        // the fault voltage is 0 and the transformer voltage is not; otherwise
                        // every pair is replaced by the scaled value just below.
                        double dXFMRU2X = dFeederU2X, dXFMRU2R = dFeederU2R, dXFMRWO2X = dFeederU2X, dXFMRWO2R = dFeederU2R;
                        if (!dXFMRvoltRef.Equals(0)) {
                            dXFMRU1X = dFeederU1X / dXFMRvoltRef;
                            dXFMRU1R = dFeederU1R / dXFMRvoltRef;
                            dXFMRWO1X = dFeederWO1X / dXFMRvoltRef;
                            dXFMRWO1R = dFeederWO1R / dXFMRvoltRef;
                            dXFMRU2X = dFeederU2X / dXFMRvoltRef;
                            dXFMRU2R = dFeederU2R / dXFMRvoltRef;
                            dXFMRWO2X = dFeederWO2X / dXFMRvoltRef;
                            dXFMRWO2R = dFeederWO2R / dXFMRvoltRef;
                        }
                        //Then add them so that the fault at the primary can be calculated.
                        dXFMRU1X += Fault.CalcX(dXFMRrsc, dXFMRxrRatio);
                        // The same transformer impedance, split by its X/R ratio, is added
                        // component by component to all four source pairs.
                        dXFMRU1R += Fault.CalcR(dXFMRrsc, dXFMRxrRatio);
                        dXFMRU2X += Fault.CalcX(dXFMRrsc, dXFMRxrRatio);
                        dXFMRU2R += Fault.CalcR(dXFMRrsc, dXFMRxrRatio);
                        dXFMRWO1X += Fault.CalcX(dXFMRrsc, dXFMRxrRatio);
                        dXFMRWO1R += Fault.CalcR(dXFMRrsc, dXFMRxrRatio);
                        dXFMRWO2X += Fault.CalcX(dXFMRrsc, dXFMRxrRatio);
                        dXFMRWO2R += Fault.CalcR(dXFMRrsc, dXFMRxrRatio);
                        //Calculate the fault without the motors.
                        double dcalcFaultU1nm = Fault.CalcFault(dXFMRHighSideVoltage, dXFMRU1X, dXFMRU1R);
                        // In this branch a zero R leaves the X/R at 0 rather than the 5 used in
                        // the non-transformer branch.
                        double dcalcXRU1nm = 0;
                        if (!dXFMRU1R.Equals(0))
                            dcalcXRU1nm = dXFMRU1X / dXFMRU1R;
                        double dcalcFaultU2nm = Fault.CalcFault(dXFMRHighSideVoltage, dXFMRU2X, dXFMRU2R);
                        double dcalcXRU2nm = 0;
                        if (!dXFMRU2R.Equals(0))
                            dcalcXRU2nm = dXFMRU2X / dXFMRU2R;
                        // These checks use the primary-side results dcalcFaultU1 and dcalcFaultU2
                        // from before the transformer, so a missing upstream source stays at zero
                        // even though the transformer impedance alone could give a non-zero
                        // current.
                        if (dcalcFaultU1.Equals(0))  //If there was no fault upstream then there is none here either.
                        {
                            dcalcFaultU1nm = 0;
                            dcalcXRU1nm = 5;
                        }
                        if (dcalcFaultU2.Equals(0))  //If there was no fault upstream then there is none here either.
                        {
                            dcalcFaultU2nm = 0;
                            dcalcXRU2nm = 5;
                        }

                        //Add in any motor load information
                        Vector vectorMotorPrimaryLVTotal = DMUtil.AddImpedances(new Vector(dXFMRWO1X, dXFMRWO1R), vectorMotorUpstreamImpedance);
                        // Motor impedance is combined after the transformer impedance and the
                        // voltage scaling, so the motor contribution is applied at the
                        // transformer's voltage.
                        dXFMRWO1X = vectorMotorPrimaryLVTotal.X;
                        dXFMRWO1R = vectorMotorPrimaryLVTotal.Y;
                        vectorMotorPrimaryLVTotal = DMUtil.AddImpedances(new Vector(dXFMRWO2X, dXFMRWO2R), vectorMotorUpstreamImpedance);
                        dXFMRWO2X = vectorMotorPrimaryLVTotal.X;
                        dXFMRWO2R = vectorMotorPrimaryLVTotal.Y;
                        //Then calculate the faults.
                        double dcalcFaultWO1nm = CalcFault(dXFMRHighSideVoltage, dXFMRWO1X, dXFMRWO1R);
                        double dcalcXRWO1nm = 0;
                        if (!dXFMRWO1R.Equals(0))
                            dcalcXRWO1nm = dXFMRWO1X / dXFMRWO1R;
                        double dcalcFaultWO2nm = CalcFault(dXFMRHighSideVoltage, dXFMRWO2X, dXFMRWO2R);
                        double dcalcXRWO2nm = 0;
                        if (!dXFMRWO2R.Equals(0))
                            dcalcXRWO2nm = dXFMRWO2X / dXFMRWO2R;
                        // A with-motor fault of 0 keeps its value and only its X/R is reset to 5.
                        if (dcalcFaultWO1nm.Equals(0)) {
                            dcalcFaultWO1nm = 0;
                            dcalcXRWO1nm = 5;
                        }
                        if (dcalcFaultWO2nm.Equals(0)) {
                            dcalcFaultWO2nm = 0;
                            dcalcXRWO2nm = 5;
                        }

                        // Same selection rule as the non-transformer branch, applied to the
                        // transformer-side results: source 1 unless source 2 has a no-motor fault
                        // and a with-motor fault at least as large as source 1's.
                        if (dcalcFaultU2nm.Equals(0) || dcalcFaultWO1nm > dcalcFaultWO2nm) {
                            dFault = dcalcFaultU1nm;
                            dFaultXRRatio = dcalcXRU1nm;
                            dFaultWithMotor = dcalcFaultWO1nm;
                            dFaultXRRatioWithMotor = dcalcXRWO1nm;
                        } else {
                            dFault = dcalcFaultU2nm;
                            dFaultXRRatio = dcalcXRU2nm;
                            dFaultWithMotor = dcalcFaultWO2nm;
                            dFaultXRRatioWithMotor = dcalcXRWO2nm;
                        }
                    } else {
                        //If we're forcing a fault through a transformer with unknown characteristics then this is much easier
                        dFault = dFaultNoFault;
                        // In forced mode the saved fault is converted to impedance and the
                        // with-motor fault back to current at the same transformer voltage, while
                        // dFault keeps the saved value exactly.
                        dFaultXRRatio = dFaultXRRatioNoFault;
                        Vector vXFMRImpedance = new Vector(CalcX(dFaultNoFault, dXFMRHighSideVoltage, dFaultXRRatioNoFault),
                                                                     CalcR(dFaultNoFault, dXFMRHighSideVoltage, dFaultXRRatioNoFault));
                        Vector vectorMotorDownstreamImpedance = DMUtil.AddImpedances(vXFMRImpedance, vectorMotorUpstreamImpedance);
                        dFaultWithMotor = CalcFault(dXFMRHighSideVoltage, vectorMotorDownstreamImpedance.X, vectorMotorDownstreamImpedance.Y);
                        double dcalcXRWO = 5;
                        if (!vectorMotorDownstreamImpedance.Y.Equals(0))
                            dcalcXRWO = vectorMotorDownstreamImpedance.X / vectorMotorDownstreamImpedance.Y;
                        dFaultXRRatioWithMotor = dcalcXRWO;
                    }
                }
            }

            /// <summary>
            /// Static, so entries outlive a single Calculate call and are shared by every later
            /// call until cleared; only non-editable panels are stored.
            /// </summary>
            static Dictionary<ElementId, CalculateUpstreamPanelFactory> Cache = new Dictionary<ElementId, CalculateUpstreamPanelFactory>();
        }

        /// <summary>
        /// Public entry point for emptying the private upstream cache; call it before a
        /// recalculation that must see changes made to the model.
        /// </summary>
        public static void CalculateUpstreamPanelFactoryClearCache() {
            CalculateUpstreamPanelFactory.CleaCache();
        }

        /// <summary>
        /// Current from voltage and impedance, returning 0 rather than infinity when X and R are
        /// both zero. Example: X = 0.03 and R = 0.04 give a magnitude of 0.05, and 480 / 0.05 =
        /// 9,600.
        /// </summary>
        public static double CalcFault(double volts, double x, double r) {
            double z = CalcZ(x, r);
            if (!z.Equals(0))
                return volts / z;
            return 0;
        }
        /// <summary>
        /// X is taken from the vector's X component and R from its Y component, the layout every
        /// impedance Vector in this class uses.
        /// </summary>
        public static double CalcFault(double volts, Vector v) {
            return CalcFault(volts, v.X, v.Y);
        }
        public static double CalcZ(Vector v) {
            return CalcZ(v.X, v.Y);
        }
        /// <summary>
        /// Magnitude of the impedance, the square root of X² + R²; with X = 0.03 and R = 0.04 this
        /// is 0.05.
        /// </summary>
        public static double CalcZ(double x, double r) {
            return Math.Sqrt(x*x + r*r);
        }
        /// <summary>
        /// Splits the impedance volts / fault by the X/R ratio; a zero fault gives 0 rather than
        /// dividing by zero, which is how missing sources become zero pairs.
        /// </summary>
        public static double CalcX(double fault, double volts, double xrRatio) {
            if (!fault.Equals(0))
                return CalcX((volts / fault), xrRatio);
            return 0;
        }
        /// <summary>
        /// Partner of the X overload above, with the same zero-fault rule.
        /// </summary>
        public static double CalcR(double fault, double volts, double xrRatio) {
            if (!fault.Equals(0))
                return CalcR((volts / fault), xrRatio);
            return 0;
        }
        /// <summary>
        /// X = sqrt(z² / (1 + 1/ratio²)). With z = 1 and ratio 5: 1 + 1/25 = 1.04, so X = sqrt(1 /
        /// 1.04) ≈ 0.9806. A ratio of 0 returns 0, and because the ratio is squared a negative
        /// ratio gives the same X as its positive value.
        /// </summary>
        public static double CalcX(double z, double xrRatio) {
            double xrRatioSqr = xrRatio * xrRatio;
            double dCalcX = 0;
            if (!xrRatioSqr.Equals(0)) {
                double xrDivision = 1 + 1 / xrRatioSqr;
                if (!xrDivision.Equals(0))
                    dCalcX = Math.Sqrt((z * z) / xrDivision);
            }
            return dCalcX;
        }
        /// <summary>
        /// R = sqrt(z² / (1 + ratio²)), so that X / R equals the ratio and X² + R² equals z². With
        /// z = 1 and ratio 5: R = sqrt(1 / 26) ≈ 0.1961, and 0.9806 / 0.1961 ≈ 5. The divisor is at
        /// least 1 for any finite ratio.
        /// </summary>
        public static double CalcR(double z, double xrRatio) {
            double dCalcR = 0;
            double xrDivision = 1 + (xrRatio * xrRatio);
            if (!xrDivision.Equals(0))
                dCalcR = Math.Sqrt((z * z) / xrDivision);
            return dCalcR;
        }
        /// <summary>
        /// Calculates and stores the fault values for one panel. It reads up to two upstream
        /// sources through the cache and works out the four results the same way CalculateValues
        /// does. It also writes them to the panel's info and parameters, records feeder and
        /// transformer data, and, when calcBranchCircuits is true, carries the result to each power
        /// branch circuit and its devices. It returns false only for a null panel. bDisplayError
        /// goes to the feeder and circuit impedance lookups, tagOptions only to the circuit lookup,
        /// and the parameter writes need an open Revit transaction.
        /// </summary>
        public static bool Calculate(FamilyInstance downstreamPanel, bool calcBranchCircuits, ref bool bDisplayError, FeederTagOptions tagOptions = null) {
            if(downstreamPanel == null) return false;

            // The panel info holds the saved results and the motor impedances; the new results go
            // back into it and are saved before branch circuits are handled.
            DMElementInfo info = ElementInfo.GetPanelInfo(downstreamPanel);

            //<summary>Available Fault part 1</summary>
            //Initialize fault evaluation parameters

            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(downstreamPanel);
            // In forced mode these saved values are the panel's no-motor fault. The panel itself
            // is never looked up in the cache, so Calculate recalculates it whether or not it is
            // editable.
            bool bNoFaultCalcBothUpstream = info.GetBool("bFault");
            double dFault = info.GetDouble("dFault");
            double dXRRatio = info.GetDouble("dFaultXRRatio");

            // Same defaults as CalculateValues; the source pairs declared next keep the chosen
            // source's impedances for the branch-circuit step.
            double dFaultU1 = 0, dFaultU1XRRatio = 5;
            double dFaultU2 = 0, dFaultU2XRRatio = 5;
            double dFaultWO1 = 0, dFaultWO1XRRatio = 5;
            double dFaultWO2 = 0, dFaultWO2XRRatio = 5;
            double dFeeder1Length = 0, dFeeder2Length = 0;
            //Impedances of the selected source, used for the branch circuits.
            double dSourceUX = 0, dSourceUR = 0, dSourceWOX = 0, dSourceWOR = 0;

            //If there are no upstream panels then use infinite available faults and 5X/R ratio.
            if (feeders.Count == 0) {
                // Same very large source as in CalculateValues when the panel has no feeder.
                dFaultU1 = 1000 * 1000 * 1000;
                dFaultU1XRRatio = 5;
                dFaultWO1 = 1000 * 1000 * 1000;
                dFaultWO1XRRatio = 5;
            }
            if (feeders.Count > 0) {
                // Upstream values come from the cache or are calculated on demand, so results
                // cached by an earlier call are reused until the cache is cleared.
                CalculateUpstreamPanelFactory upstream = CalculateUpstreamPanelFactory.Create(feeders[0].BaseEquipment);
                dFaultU1 = upstream.dFault;
                dFaultU1XRRatio = upstream.dFaultXRRatio;
                dFaultWO1 = upstream.dFaultWithMotor;
                dFaultWO1XRRatio = upstream.dFaultXRRatioWithMotor;
                dFeeder1Length = DistributionEquipment.GetFeederLength(downstreamPanel, info, feeders[0]);
            } else
                dFeeder1Length = DistributionEquipment.GetFeederLength(downstreamPanel, info, null);
            if (feeders.Count > 1) {
                CalculateUpstreamPanelFactory upstream = CalculateUpstreamPanelFactory.Create(feeders[1].BaseEquipment);
                dFaultU2 = upstream.dFault;
                dFaultU2XRRatio = upstream.dFaultXRRatio;
                dFaultWO2 = upstream.dFaultWithMotor;
                dFaultWO2XRRatio = upstream.dFaultXRRatioWithMotor;
                dFeeder2Length = DistributionEquipment.GetFeederLength(downstreamPanel, info, feeders[1], 2);
            } else
                dFeeder2Length = DistributionEquipment.GetFeederLength(downstreamPanel, info, null, 2);

            //<summary>Available fault part two. Handles the cable impedances</summary>
            //<summary>Convert the utility fault to an impedance</summary>
            double dVoltageFault = DistributionEquipment.GetVoltageFault(downstreamPanel);
            // Each current becomes an X and R pair at this panel's fault voltage, and a zero
            // current becomes a zero pair.
            double dFeederU1X = Fault.CalcX(dFaultU1, dVoltageFault, dFaultU1XRRatio);
            double dFeederU1R = Fault.CalcR(dFaultU1, dVoltageFault, dFaultU1XRRatio);
            double dFeederU2X = Fault.CalcX(dFaultU2, dVoltageFault, dFaultU2XRRatio);
            double dFeederU2R = Fault.CalcR(dFaultU2, dVoltageFault, dFaultU2XRRatio);
            double dFeederWO1X = Fault.CalcX(dFaultWO1, dVoltageFault, dFaultWO1XRRatio);
            double dFeederWO1R = Fault.CalcR(dFaultWO1, dVoltageFault, dFaultWO1XRRatio);
            double dFeederWO2X = Fault.CalcX(dFaultWO2, dVoltageFault, dFaultWO2XRRatio);
            double dFeederWO2R = Fault.CalcR(dFaultWO2, dVoltageFault, dFaultWO2XRRatio);

            // dImp1X, dImp1R and the second pair keep the unscaled per-1000 values, which are
            // written to the per-1000 parameters after the transformer step.
            DistributionEquipment.GetFeederImpedance(info, downstreamPanel, 1, out double dImp1X, out double dImp1R, ref bDisplayError);
            double dLengthImp1X = dImp1X * dFeeder1Length / 1000, dLengthImp1R = dImp1R * dFeeder1Length / 1000;
            DistributionEquipment.GetFeederImpedance(info, downstreamPanel, 2, out double dImp2X, out double dImp2R, ref bDisplayError);
            double dLengthImp2X = dImp2X * dFeeder2Length / 1000, dLengthImp2R = dImp2R * dFeeder2Length / 1000;

            //<summary>Available fault part three. Setting up motor assets.</summary>
            //By default subtract upstream fault across the downstream panel - on the load side.  If upstream was present.
            Vector dUD = DMUtil.SubtractImpedances(new Vector(dFeederWO1X, dFeederWO1R), new Vector(dFeederU1X, dFeederU1R));
            // Same motor pair adjustment as in CalculateValues, keyed by the integer ids of the
            // upstream panel and this panel.
            Vector dUD2 = DMUtil.SubtractImpedances(new Vector(dFeederWO2X, dFeederWO2R), new System.Windows.Vector(dFeederU2X, dFeederU2R));

            //If there was an upstream panel and we have motor fault pair information then update impedance.
            if (feeders.Count > 0 && DistributionEquipment.cacheMotorPair.TryGetValue(Tuple.Create(feeders[0].BaseEquipment.Id.GetIntValue(), downstreamPanel.Id.GetIntValue()), out Vector tempMotorContribution)) {
                // The motor contribution recorded for this pair is removed before the no-motor
                // pair is added back, and the result replaces source 1's with-motor pair.
                dUD = DMUtil.SubtractImpedances(dUD, tempMotorContribution);
                dUD = DMUtil.AddImpedances(dUD, new Vector(dFeederU1X, dFeederU1R));
                dFeederWO1X = dUD.X;
                dFeederWO1R = dUD.Y;
            }
            if (feeders.Count > 1 && DistributionEquipment.cacheMotorPair.TryGetValue(Tuple.Create(feeders[1].BaseEquipment.Id.GetIntValue(), downstreamPanel.Id.GetIntValue()), out tempMotorContribution)) {
                dUD2 = DMUtil.SubtractImpedances(dUD2, tempMotorContribution);
                dUD2 = DMUtil.AddImpedances(dUD2, new Vector(dFeederU2X, dFeederU2R));
                dFeederWO2X = dUD2.X;
                dFeederWO2R = dUD2.Y;
            }

            //<summary>Calculate the impedance of the downstream motors that were directly connected.</summary>
            //Get the upstream and downstream junctions.
            Vector vectorMotorUpstreamImpedance = DMUtil.AddImpedances(
                new Vector(info.GetDouble("dMotorX"), info.GetDouble("dMotorR")),
                new Vector(info.GetDouble("dMotorXDownstream"), info.GetDouble("dMotorRDownstream")));


            // Feeder cable impedance is added only to sources with a non-zero upstream current, so
            // a missing source keeps a zero pair.
            if (dFaultU1 != 0) {
                //Add the impedance of feeder 1 back to the x and r to get the ckt to source impedance.
                dFeederU1X += dLengthImp1X;
                dFeederU1R += dLengthImp1R;
            }
            if (dFaultU2 != 0) {
                //Add the impedance of feeder 2 back to the x and r to get the ckt to source impedance.
                dFeederU2X += dLengthImp2X;
                dFeederU2R += dLengthImp2R;
            }
            if (dFaultWO1 != 0) {
                //Add the impedance of feeder 1 back to the x and r to get the ckt to source impedance.
                dFeederWO1X += dLengthImp1X;
                dFeederWO1R += dLengthImp1R;
            }
            if (dFaultWO2 != 0) {
                //Add the impedance of feeder 2 back to the x and r to get the ckt to source impedance.
                dFeederWO2X += dLengthImp2X;
                dFeederWO2R += dLengthImp2R;
            }
            // Example: X = 0.006 and R = 0.008 give a magnitude of 0.01, so 480 V gives 48,000 and
            // the X/R ratio is 0.75.
            double dcalcFaultU1 = Fault.CalcFault(dVoltageFault, dFeederU1X, dFeederU1R);
            double dcalcXRU1 = 5;
            if (!dFeederU1R.Equals(0))
                dcalcXRU1 = dFeederU1X / dFeederU1R;
            double dcalcFaultU2 = Fault.CalcFault(dVoltageFault, dFeederU2X, dFeederU2R);
            double dcalcXRU2 = 5;
            if (!dFeederU2R.Equals(0))
                dcalcXRU2 = dFeederU2X / dFeederU2R;


            //<summary>Available fault part four. transformer stuff.</summary>
            //Get the transformer stuff together.
            if (!DistributionEquipment.IsXFMR(downstreamPanel)) {   //If this isn't a transformer panel then the xfmr kva and impedance are zero.
                // Normal non-transformer mode: writes the chosen source's results to info and
                // records in bFaultSource2 whether source 2 was chosen.
                if (!bNoFaultCalcBothUpstream) {

                    //Add the two impedances in parallel and then subtract them (in series) from the motor.
                    Vector dTemp = DMUtil.AddImpedances(new Vector(dFeederWO1X, dFeederWO1R), vectorMotorUpstreamImpedance);
                    // Combining with the motor impedance happens after the feeder cable impedance
                    // was added, so the motor pair meets the full source-to-panel impedance.
                    dFeederWO1X = dTemp.X;
                    dFeederWO1R = dTemp.Y;
                    dTemp = DMUtil.AddImpedances(new Vector(dFeederWO2X, dFeederWO2R), vectorMotorUpstreamImpedance);
                    dFeederWO2X = dTemp.X;
                    dFeederWO2R = dTemp.Y;
                    double dcalcFaultWO1 = CalcFault(dVoltageFault, dFeederWO1X, dFeederWO1R);
                    double dcalcXRWO1 = 5;
                    if (!dFeederWO1R.Equals(0))
                        dcalcXRWO1 = dFeederWO1X / dFeederWO1R;
                    double dcalcFaultWO2 = CalcFault(dVoltageFault, dFeederWO2X, dFeederWO2R);
                    double dcalcXRWO2 = 5;
                    if (!dFeederWO2R.Equals(0))
                        dcalcXRWO2 = dFeederWO2X / dFeederWO2R;
                    // Selection as in CalculateValues: source 1 unless source 2 has a no-motor
                    // fault and a with-motor fault at least as large as source 1's.
                    if (dcalcFaultU2.Equals(0) || dcalcFaultWO1 > dcalcFaultWO2) {
                        info.SetDouble("dFault", dcalcFaultU1);
                        info.SetDouble("dFaultXRRatio", dcalcXRU1);
                        info.SetDouble("dFaultWithMotor", dcalcFaultWO1);
                        info.SetDouble("dFaultXRRatioWithMotor", dcalcXRWO1);
                        info.SetBool("bFaultSource2", false);
                        // The chosen source's pairs, including feeder impedance and, for the
                        // with-motor pair, the motor impedance, are kept for the branch-circuit
                        // step.
                        dSourceUX = dFeederU1X;
                        dSourceUR = dFeederU1R;
                        dSourceWOX = dFeederWO1X;
                        dSourceWOR = dFeederWO1R;
                    } else {
                        info.SetDouble("dFault", dcalcFaultU2);
                        info.SetDouble("dFaultXRRatio", dcalcXRU2);
                        info.SetDouble("dFaultWithMotor", dcalcFaultWO2);
                        info.SetDouble("dFaultXRRatioWithMotor", dcalcXRWO2);
                        info.SetBool("bFaultSource2", true);
                        dSourceUX = dFeederU2X;
                        dSourceUR = dFeederU2R;
                        dSourceWOX = dFeederWO2X;
                        dSourceWOR = dFeederWO2R;
                    }
                    // With at least one feeder, both sources' results go to
                    // DistributionEquipment.SetFault with a flag for a second feeder. With no
                    // feeder the panel's fault texts are marked as utility and its numeric
                    // fault-at-device and motor-total parameters are set to 0.
                    if (feeders.Count > 0) {
                        DistributionEquipment.SetFault(downstreamPanel, dcalcFaultU1, dcalcFaultU2, dcalcFaultWO1, dcalcFaultWO2, feeders.Count > 1);
                    } else {
                        // Each text value passes through Options.filter for this panel before it
                        // is written, and the same filtered text goes to the matching old
                        // parameter.
                        downstreamPanel.SetParam(DMP.DMET_Fault_FaultAtDevice, Options.filter(downstreamPanel, "UTILITY"), true);
                        downstreamPanel.SetParam(DMP.DMET_Fault_FaultAtDevice_NoWarnings, Options.filter(downstreamPanel, "UTILITY"), true);
                        downstreamPanel.SetParam(DMP.DMET_Fault_FaultUtility, Options.filter(downstreamPanel, "UTILITY"), true);
                        downstreamPanel.SetParam(DMP.DMET_Fault_FaultMotorTotal, Options.filter(downstreamPanel, "UTILITY"), true);
                        downstreamPanel.SetParam(DMP.DMEN_Fault_FaultAtDevice, 0);
                        downstreamPanel.SetParam(DMP.DMEN_Fault_FaultMotorTotal, 0);
                        downstreamPanel.SetOldParam(DMP.old_DMET_Fault_FaultAtDevice, Options.filter(downstreamPanel, "UTILITY"));
                        downstreamPanel.SetOldParam(DMP.old_DMET_Fault_FaultAtDevice_NoWarnings, Options.filter(downstreamPanel, "UTILITY"));
                    }
                } else {
                    // Forced non-transformer mode: the saved fault becomes the no-motor source
                    // pair directly, with no feeder impedance added, and the with-motor pair is
                    // that pair combined with the motor impedance; both pairs feed the branch
                    // circuits.
                    Vector dUpstream = new Vector(Fault.CalcX(dFault, dVoltageFault, dXRRatio),
                                                            Fault.CalcR(dFault, dVoltageFault, dXRRatio));
                    Vector dDownstream = DMUtil.AddImpedances(dUpstream, vectorMotorUpstreamImpedance);
                    dSourceUX = dUpstream.X;
                    dSourceUR = dUpstream.Y;
                    dSourceWOX = dDownstream.X;
                    dSourceWOR = dDownstream.Y;
                    double dcalcFaultWOm = CalcFault(dVoltageFault, dDownstream.X, dDownstream.Y);
                    double dcalcXRWO1 = 5;
                    if (!dDownstream.Y.Equals(0))
                        dcalcXRWO1 = dDownstream.X / dDownstream.Y;
                    // The three-argument SetFault receives only the saved fault and the with-motor
                    // fault; dFault and dFaultXRRatio in info stay as saved.
                    DistributionEquipment.SetFault(downstreamPanel, dFault, dcalcFaultWOm);

                    info.SetDouble("dFaultWithMotor", dcalcFaultWOm);
                    info.SetDouble("dFaultXRRatioWithMotor", dcalcXRWO1);
                }
                // A non-transformer panel gets every transformer text, numeric and old parameter
                // cleared, so transformer values written by an earlier run are overwritten.
                downstreamPanel.SetParam(DMP.DMET_Fault_Transformer_FaultAtPrimary, "", true);
                downstreamPanel.SetParam(DMP.DMET_Transformer_kVA, "", true);
                downstreamPanel.SetParam(DMP.DMET_Transformer_Z, "", true);
                downstreamPanel.SetParam(DMP.DMET_Transformer_XRRatio, "", true);
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_FaultAtPrimary, "");
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_kVA, "");
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_Z, "");
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_XRRatio, "");
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_kVA2, "");
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_Z2, "");
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_XRRatio2, "");
                //Clear the transformer values if the downstream panel is a panel and not a transformer.
                downstreamPanel.SetParam(DMP.DMEN_Fault_Transformer_FaultAtPrimary, 0);
                downstreamPanel.SetParam(DMP.DMEN_Transformer_VA, 0);
                downstreamPanel.SetParam(DMP.DMEN_Transformer_PrimaryCurrent_Connected, 0);
                downstreamPanel.SetParam(DMP.DMEN_Transformer_PrimaryCurrent_Calculated, 0);
                downstreamPanel.SetParam(DMP.DMEN_Transformer_Z, 0);
                downstreamPanel.SetParam(DMP.DMEN_Transformer_XRRatio, 0);
                downstreamPanel.SetOldParam(DMP.old_DMEN_Fault_Transformer_Z, 0);
                downstreamPanel.SetOldParam(DMP.old_DMEN_Fault_Transformer_XRRatio, 0);
                downstreamPanel.SetOldParam(DMP.old_DMEN_Fault_Transformer_VA, 0);
            } else {   //Figure all that good transformer junk out.
                       //Get the declared XFMR kVA for this panel.
                double dXFMRkVA = DistributionEquipment.GetXFMRkVA(info, downstreamPanel);
                // The kVA is stored in info; the percent impedance and X/R are then read using the
                // same info.
                info.SetDouble("dXFMRkVA", dXFMRkVA);
                //Get the declared impedance, in %, for this panel's XFMR.
                double dXFMRimpedance;     
                DistributionEquipment.XFMRImpedance(info, downstreamPanel, dXFMRkVA, out dXFMRimpedance);
                //Get the declared XR ratio of this XFMR.
                double dXFMRxrRatio;       
                DistributionEquipment.XFMRXRRatio(info, downstreamPanel, out dXFMRxrRatio);
                //Get the declared high side, or MV, voltage of the transformer to which this panel is connected.
                double dXFMRHighSideVoltage = DistributionEquipment.GetSecondaryVoltageFault(downstreamPanel);
                // Phase factor: 3, or 2 when the secondary system is single phase.
                int iSingleOrTriple = 3;    
                DistributionSysType sysSingleOrTriple = DistributionEquipment.GetSecondaryVoltageSystem(downstreamPanel);
                if (sysSingleOrTriple != null) {
                    if (sysSingleOrTriple.ElectricalPhase == ElectricalPhase.SinglePhase)
                        iSingleOrTriple = 2;
                }
                // Normal transformer mode follows the same steps as in CalculateValues:
                // transformer impedance from kVA, voltage scaling of the upstream pairs, component
                // addition of the transformer pair, then the motor impedance.
                if (!bNoFaultCalcBothUpstream) {
                    double dXFMRrsc = 0;
                    // Single-phase example: 240 V, factor 2, 2 and 25 kVA give 57,600 × 2 × 2 /
                    // 2,500,000 ≈ 0.09216; a kVA of 0 leaves it at 0.
                    if (!dXFMRkVA.Equals(0))
                        dXFMRrsc = dXFMRHighSideVoltage * dXFMRHighSideVoltage * iSingleOrTriple * dXFMRimpedance / (dXFMRkVA * 100000);
                    // Example in the other direction: 208 over 480 is 0.4333, squared 0.1878, so
                    // dividing by it multiplies the upstream pairs by about 5.325.
                    double dXFMRvoltRef = 1;
                    if (!dXFMRHighSideVoltage.Equals(0))
                        dXFMRvoltRef = dVoltageFault / dXFMRHighSideVoltage * (dVoltageFault / dXFMRHighSideVoltage);
                    //We've got the xfmr impedance information so correct for per unit on the utility voltage in the event the xfmr is not 480.
                    double dXFMRU1X = dFeederU1X, dXFMRU1R = dFeederU1R, dXFMRWO1X = dFeederWO1X, dXFMRWO1R = dFeederWO1R;
                    double dXFMRU2X = dFeederU2X, dXFMRU2R = dFeederU2R, dXFMRWO2X = dFeederU2X, dXFMRWO2R = dFeederU2R;
                    if (!dXFMRvoltRef.Equals(0)) {
                        dXFMRU1X = dFeederU1X / dXFMRvoltRef;
                        dXFMRU1R = dFeederU1R / dXFMRvoltRef;
                        dXFMRWO1X = dFeederWO1X / dXFMRvoltRef;
                        dXFMRWO1R = dFeederWO1R / dXFMRvoltRef;
                        dXFMRU2X = dFeederU2X / dXFMRvoltRef;
                        dXFMRU2R = dFeederU2R / dXFMRvoltRef;
                        dXFMRWO2X = dFeederWO2X / dXFMRvoltRef;
                        dXFMRWO2R = dFeederWO2R / dXFMRvoltRef;
                    }
                    //Then add them so that the fault at the secondary can be calculated.
                    dXFMRU1X += Fault.CalcX(dXFMRrsc, dXFMRxrRatio);
                    // The same transformer pair is added to all four source pairs.
                    dXFMRU1R += Fault.CalcR(dXFMRrsc, dXFMRxrRatio);
                    dXFMRU2X += Fault.CalcX(dXFMRrsc, dXFMRxrRatio);
                    dXFMRU2R += Fault.CalcR(dXFMRrsc, dXFMRxrRatio);
                    dXFMRWO1X += Fault.CalcX(dXFMRrsc, dXFMRxrRatio);
                    dXFMRWO1R += Fault.CalcR(dXFMRrsc, dXFMRxrRatio);
                    dXFMRWO2X += Fault.CalcX(dXFMRrsc, dXFMRxrRatio);
                    dXFMRWO2R += Fault.CalcR(dXFMRrsc, dXFMRxrRatio);
                    //Calculate the fault without the motors.
                    double dcalcFaultU1nm = Fault.CalcFault(dXFMRHighSideVoltage, dXFMRU1X, dXFMRU1R);
                    // A zero R leaves this X/R at 0.
                    double dcalcXRU1nm = 0;
                    if (!dXFMRU1R.Equals(0))
                        dcalcXRU1nm = dXFMRU1X / dXFMRU1R;
                    double dcalcFaultU2nm = Fault.CalcFault(dXFMRHighSideVoltage, dXFMRU2X, dXFMRU2R);
                    double dcalcXRU2nm = 0;
                    if (!dXFMRU2R.Equals(0))
                        dcalcXRU2nm = dXFMRU2X / dXFMRU2R;
                    // A missing primary-side source stays at zero after the transformer as well.
                    if (dcalcFaultU1.Equals(0))  //If there was no fault upstream then there is none here either.
                    {
                        dcalcFaultU1nm = 0;
                        dcalcXRU1nm = 5;
                    }
                    if (dcalcFaultU2.Equals(0))  //If there was no fault upstream then there is none here either.
                    {
                        dcalcFaultU2nm = 0;
                        dcalcXRU2nm = 5;
                    }

                    //Add in any motor load information
                    Vector vectorMotorPrimaryLVTotal = DMUtil.AddImpedances(new Vector(dXFMRWO1X, dXFMRWO1R), vectorMotorUpstreamImpedance);
                    // Motor impedance is combined after the transformer impedance and voltage
                    // scaling.
                    dXFMRWO1X = vectorMotorPrimaryLVTotal.X;
                    dXFMRWO1R = vectorMotorPrimaryLVTotal.Y;
                    vectorMotorPrimaryLVTotal = DMUtil.AddImpedances(new Vector(dXFMRWO2X, dXFMRWO2R), vectorMotorUpstreamImpedance);
                    dXFMRWO2X = vectorMotorPrimaryLVTotal.X;
                    dXFMRWO2R = vectorMotorPrimaryLVTotal.Y;
                    //Then calculate the faults.
                    double dcalcFaultWO1nm = CalcFault(dXFMRHighSideVoltage, dXFMRWO1X, dXFMRWO1R);
                    double dcalcXRWO1nm = 0;
                    if (!dXFMRWO1R.Equals(0))
                        dcalcXRWO1nm = dXFMRWO1X / dXFMRWO1R;
                    double dcalcFaultWO2nm = CalcFault(dXFMRHighSideVoltage, dXFMRWO2X, dXFMRWO2R);
                    double dcalcXRWO2nm = 0;
                    if (!dXFMRWO2R.Equals(0))
                        dcalcXRWO2nm = dXFMRWO2X / dXFMRWO2R;
                    if (dcalcFaultWO1nm.Equals(0)) {
                        dcalcFaultWO1nm = 0;
                        dcalcXRWO1nm = 5;
                    }
                    if (dcalcFaultWO2nm.Equals(0)) {
                        dcalcFaultWO2nm = 0;
                        dcalcXRWO2nm = 5;
                    }

                    // The chosen transformer-side results go to info; this branch writes no
                    // bFaultSource2 value.
                    if (dcalcFaultU2nm.Equals(0) || dcalcFaultWO1nm > dcalcFaultWO2nm) {
                        info.SetDouble("dFault", dcalcFaultU1nm);
                        info.SetDouble("dFaultXRRatio", dcalcXRU1nm);
                        info.SetDouble("dFaultWithMotor", dcalcFaultWO1nm);
                        info.SetDouble("dFaultXRRatioWithMotor", dcalcXRWO1nm);
                        dSourceUX = dXFMRU1X;
                        dSourceUR = dXFMRU1R;
                        dSourceWOX = dXFMRWO1X;
                        dSourceWOR = dXFMRWO1R;
                    } else {
                        info.SetDouble("dFault", dcalcFaultU2nm);
                        info.SetDouble("dFaultXRRatio", dcalcXRU2nm);
                        info.SetDouble("dFaultWithMotor", dcalcFaultWO2nm);
                        info.SetDouble("dFaultXRRatioWithMotor", dcalcXRWO2nm);
                        dSourceUX = dXFMRU2X;
                        dSourceUR = dXFMRU2R;
                        dSourceWOX = dXFMRWO2X;
                        dSourceWOR = dXFMRWO2R;
                    }
                    // Both sources' transformer-side results go to SetFault, with the flag for a
                    // second feeder.
                    DistributionEquipment.SetFault(downstreamPanel, dcalcFaultU1nm, dcalcFaultU2nm, dcalcFaultWO1nm, dcalcFaultWO2nm, feeders.Count > 1);
                } else {
                    //If we're forcing a fault through a transformer with unknown characteristics then this is much easier
                    Vector vXFMRImpedance = new Vector(CalcX(dFault, dXFMRHighSideVoltage, dXRRatio),
                                                                 CalcR(dFault, dXFMRHighSideVoltage, dXRRatio));
                    // Forced transformer mode: the saved fault is converted to impedance at the
                    // transformer voltage and combined with the motor impedance, and the
                    // with-motor fault is converted back at that voltage.
                    Vector vectorMotorDownstreamImpedance = DMUtil.AddImpedances(new Vector(vXFMRImpedance.X, vXFMRImpedance.Y), vectorMotorUpstreamImpedance);
                    double dcalcFaultWOm = CalcFault(dXFMRHighSideVoltage, vectorMotorDownstreamImpedance.X, vectorMotorDownstreamImpedance.Y);
                    double dcalcXRWO = 5;
                    if (!vectorMotorDownstreamImpedance.Y.Equals(0))
                        dcalcXRWO = vectorMotorDownstreamImpedance.X / vectorMotorDownstreamImpedance.Y;
                    // The saved fault and the with-motor fault go to the three-argument SetFault;
                    // info keeps its saved no-motor values.
                    DistributionEquipment.SetFault(downstreamPanel, dFault, dcalcFaultWOm);

                    info.SetDouble("dFaultWithMotor", dcalcFaultWOm);
                    info.SetDouble("dFaultXRRatioWithMotor", dcalcXRWO);
                }
                //Set all of the transformer parameters if we're going to set them
                if (!bNoFaultCalcBothUpstream) {
                    // The fault at primary shown is the larger of the primary-side no-motor
                    // results dcalcFaultU1 and dcalcFaultU2, taken before the transformer, and a
                    // tie shows source 2. With 30,000 and 0 it shows 30,000, formatted with N0
                    // group separators for the current culture.
                    if (feeders.Count > 0) {
                        if (dcalcFaultU1 > dcalcFaultU2) {
                            downstreamPanel.SetParam(DMP.DMET_Fault_Transformer_FaultAtPrimary, Options.filter(downstreamPanel, dcalcFaultU1.ToString("N0")), true);
                            downstreamPanel.SetParam(DMP.DMEN_Fault_Transformer_FaultAtPrimary, dcalcFaultU1);
                            downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_FaultAtPrimary, Options.filter(downstreamPanel, dcalcFaultU1.ToString("N0")));
                        } else {
                            downstreamPanel.SetParam(DMP.DMET_Fault_Transformer_FaultAtPrimary, Options.filter(downstreamPanel, dcalcFaultU2.ToString("N0")), true);
                            downstreamPanel.SetParam(DMP.DMEN_Fault_Transformer_FaultAtPrimary, dcalcFaultU2);
                            downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_FaultAtPrimary, Options.filter(downstreamPanel, dcalcFaultU2.ToString("N0")));
                        }
                    } else {
                        // With no feeder the primary fault is marked as utility and its numeric
                        // value is 0.
                        downstreamPanel.SetParam(DMP.DMET_Fault_Transformer_FaultAtPrimary, Options.filter(downstreamPanel, "UTILITY"), true);
                        downstreamPanel.SetParam(DMP.DMEN_Fault_Transformer_FaultAtPrimary, 0);
                        downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_FaultAtPrimary, Options.filter(downstreamPanel, "UTILITY"));
                    }
                } else {
                    // In forced mode the primary fault is not known, so its text and number are
                    // cleared.
                    downstreamPanel.SetParam(DMP.DMET_Fault_Transformer_FaultAtPrimary, "", true);
                    downstreamPanel.SetParam(DMP.DMEN_Fault_Transformer_FaultAtPrimary, 0);
                    downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_FaultAtPrimary, "");
                }

                // Primary currents come from DistributionEquipment and are written as numbers
                // below.
                double dcalcampsConnected = DistributionEquipment.GetConnectedAmpsPrimary(downstreamPanel);
                double dcalcampsCalculated = DistributionEquipment.GetCalculatedAmpsPrimary(downstreamPanel);
                // The kVA text uses "0.##", so 112.5 shows as "112.5" and 75 as "75", while the
                // old kVA parameters use "0.####"; impedance uses "0.####" and X/R uses "N2".
                downstreamPanel.SetParam(DMP.DMET_Transformer_kVA, Options.filter(downstreamPanel, dXFMRkVA.ToString("0.##")), true);
                downstreamPanel.SetParam(DMP.DMET_Transformer_Z, Options.filter(downstreamPanel, dXFMRimpedance.ToString("0.####")), true);
                downstreamPanel.SetParam(DMP.DMET_Transformer_XRRatio, Options.filter(downstreamPanel, dXFMRxrRatio.ToString("N2")), true);
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_kVA, Options.filter(downstreamPanel, dXFMRkVA.ToString("0.####")));
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_Z, Options.filter(downstreamPanel, dXFMRimpedance.ToString("0.####")));
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_XRRatio, Options.filter(downstreamPanel, dXFMRxrRatio.ToString("N2")));
                // The old parameters ending in 2 get the same text without Options.filter applied.
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_kVA2, dXFMRkVA.ToString("0.####"));
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_Z2, dXFMRimpedance.ToString("0.####"));
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_Transformer_XRRatio2, dXFMRxrRatio.ToString("N2"));
                // The VA parameter gets the kVA after DMUtil.RevitSetKVAConversion.
                downstreamPanel.SetParam(DMP.DMEN_Transformer_VA, DMUtil.RevitSetKVAConversion(dXFMRkVA));
                downstreamPanel.SetParam(DMP.DMEN_Transformer_PrimaryCurrent_Connected, dcalcampsConnected);
                downstreamPanel.SetParam(DMP.DMEN_Transformer_PrimaryCurrent_Calculated, dcalcampsCalculated);
                //These are not used anywhere so far.
                downstreamPanel.SetParam(DMP.DMEN_Transformer_Z, dXFMRimpedance);
                downstreamPanel.SetParam(DMP.DMEN_Transformer_XRRatio, dXFMRxrRatio);
                downstreamPanel.SetOldParam(DMP.old_DMEN_Fault_Transformer_Z, dXFMRimpedance);
                downstreamPanel.SetOldParam(DMP.old_DMEN_Fault_Transformer_XRRatio, dXFMRxrRatio);
                downstreamPanel.SetOldParam(DMP.old_DMEN_Fault_Transformer_VA, DMUtil.RevitSetKVAConversion(dXFMRkVA));
            }

            // The feeder 1 per-1000 strings start empty, so the two-feeder text below still has a
            // first part when feeder 1 wrote nothing.
            String strFeeder1ZPer1000Str = "", strFeeder1XPer1000Str = "", strFeeder1RPer1000Str = "";
            // Feeder 1 per-1000 values are written only when there is a feeder and both X and R
            // are non-zero. Z is CalcZ of the two: X 0.05 and R 0.12 give 0.13, written with N4 as
            // "0.1300".
            if (feeders.Count > 0 && !dImp1X.Equals(0) && !dImp1R.Equals(0)) {
                strFeeder1ZPer1000Str = CalcZ(dImp1X, dImp1R).ToString("N4");
                strFeeder1XPer1000Str = dImp1X.ToString("N4");
                strFeeder1RPer1000Str = dImp1R.ToString("N4");


                downstreamPanel.SetParam(DMP.DMET_Feeder_ZPer1000ft, Options.filter(downstreamPanel, strFeeder1ZPer1000Str), true);
                downstreamPanel.SetParam(DMP.DMET_Feeder_XPer1000ft, Options.filter(downstreamPanel, strFeeder1XPer1000Str), true);
                downstreamPanel.SetParam(DMP.DMET_Feeder_RPer1000ft, Options.filter(downstreamPanel, strFeeder1RPer1000Str), true);
                // The Feeder1 parameters hold feeder 1 alone, while the general Feeder parameters
                // above are replaced below when a second feeder qualifies.
                downstreamPanel.SetParam(DMP.DMET_Feeder1_ZPer1000ft, Options.filter(downstreamPanel, CalcZ(dImp1X, dImp1R).ToString("N4")), true);
                downstreamPanel.SetParam(DMP.DMET_Feeder1_XPer1000ft, Options.filter(downstreamPanel, dImp1X.ToString("N4")), true);
                downstreamPanel.SetParam(DMP.DMET_Feeder1_RPer1000ft, Options.filter(downstreamPanel, dImp1R.ToString("N4")), true);
                //These are not used anywhere so far.
                downstreamPanel.SetParam(DMP.DMEN_Feeder_ZPer1000ft, CalcZ(dImp1X, dImp1R));
                downstreamPanel.SetParam(DMP.DMEN_Feeder_XPer1000ft, dImp1X);
                downstreamPanel.SetParam(DMP.DMEN_Feeder_RPer1000ft, dImp1R);
                downstreamPanel.SetOldParam(DMP.old_DMET_Feeder_ZPer1000ft, Options.filter(downstreamPanel, CalcZ(dImp1X, dImp1R).ToString("N4")));
                downstreamPanel.SetOldParam(DMP.old_DMET_Feeder_XPer1000ft, Options.filter(downstreamPanel, dImp1X.ToString("N4")));
                downstreamPanel.SetOldParam(DMP.old_DMET_Feeder_RPer1000ft, Options.filter(downstreamPanel, dImp1R.ToString("N4")));
            } else {
                // Otherwise the feeder 1 and general per-1000 texts, numbers and old texts are all
                // cleared.
                downstreamPanel.SetParam(DMP.DMET_Feeder_ZPer1000ft, "", true);
                downstreamPanel.SetParam(DMP.DMET_Feeder_XPer1000ft, "", true);
                downstreamPanel.SetParam(DMP.DMET_Feeder_RPer1000ft, "", true);
                downstreamPanel.SetParam(DMP.DMET_Feeder1_ZPer1000ft, "", true);
                downstreamPanel.SetParam(DMP.DMET_Feeder1_XPer1000ft, "", true);
                downstreamPanel.SetParam(DMP.DMET_Feeder1_RPer1000ft, "", true);
                //These are not used anywhere so far.  This is in addition to a few lines above so they're covered now.
                downstreamPanel.SetParam(DMP.DMEN_Feeder_ZPer1000ft, 0);
                downstreamPanel.SetParam(DMP.DMEN_Feeder_XPer1000ft, 0);
                downstreamPanel.SetParam(DMP.DMEN_Feeder_RPer1000ft, 0);
                downstreamPanel.SetOldParam(DMP.old_DMET_Feeder_ZPer1000ft, "");
                downstreamPanel.SetOldParam(DMP.old_DMET_Feeder_XPer1000ft, "");
                downstreamPanel.SetOldParam(DMP.old_DMET_Feeder_RPer1000ft, "");
            }


            // With a qualifying second feeder the general texts become "feeder 1 / feeder 2", for
            // example "0.1300 / 0.2000", and the Feeder2 parameters hold feeder 2 alone; feeder 2
            // has no old parameters to write.
            if (feeders.Count > 1 && !dImp2X.Equals(0) && !dImp2R.Equals(0)) {
                downstreamPanel.SetParam(DMP.DMET_Feeder_ZPer1000ft, Options.filter(downstreamPanel, strFeeder1ZPer1000Str + " / " + CalcZ(dImp2X, dImp2R).ToString("N4")), true);
                downstreamPanel.SetParam(DMP.DMET_Feeder_XPer1000ft, Options.filter(downstreamPanel, strFeeder1XPer1000Str + " / " + dImp2X.ToString("N4")), true);
                downstreamPanel.SetParam(DMP.DMET_Feeder_RPer1000ft, Options.filter(downstreamPanel, strFeeder1RPer1000Str + " / " + dImp2R.ToString("N4")), true);
                downstreamPanel.SetParam(DMP.DMET_Feeder2_ZPer1000ft, Options.filter(downstreamPanel, CalcZ(dImp2X, dImp2R).ToString("N4")), true);
                downstreamPanel.SetParam(DMP.DMET_Feeder2_XPer1000ft, Options.filter(downstreamPanel, dImp2X.ToString("N4")), true);
                downstreamPanel.SetParam(DMP.DMET_Feeder2_RPer1000ft, Options.filter(downstreamPanel, dImp2R.ToString("N4")), true);
                //These are not used anywhere so far.
                downstreamPanel.SetParam(DMP.DMEN_Feeder2_ZPer1000ft, CalcZ(dImp2X, dImp2R));
                downstreamPanel.SetParam(DMP.DMEN_Feeder2_XPer1000ft, dImp2X);
                downstreamPanel.SetParam(DMP.DMEN_Feeder2_RPer1000ft, dImp2R);
            } else {
                // Without a qualifying second feeder only the Feeder2 parameters are cleared,
                // leaving the general ones as written for feeder 1.
                downstreamPanel.SetParam(DMP.DMET_Feeder2_ZPer1000ft, "", true);
                downstreamPanel.SetParam(DMP.DMET_Feeder2_XPer1000ft, "", true);
                downstreamPanel.SetParam(DMP.DMET_Feeder2_RPer1000ft, "", true);
                //These are not used anywhere so far.  This is in addition to a few lines above so they're covered now.
                downstreamPanel.SetParam(DMP.DMEN_Feeder2_ZPer1000ft, 0);
                downstreamPanel.SetParam(DMP.DMEN_Feeder2_XPer1000ft, 0);
                downstreamPanel.SetParam(DMP.DMEN_Feeder2_RPer1000ft, 0);
            }

            //Make sure we want to set this to not overwrite information about the utility fault
            if (feeders.Count > 0) {
                //Set _FedFromFault values
                downstreamPanel.SetParam(DMP.DMET_Fault_FedFromFault, Options.filter(downstreamPanel, dFaultU1.ToString("N0")), true);
                // FedFromFault holds source 1's upstream no-motor current as received, before this
                // panel's feeder, motor or transformer impedance, and FedFromFault1 gets the same
                // number.
                downstreamPanel.SetParam(DMP.DMEN_Fault_FedFromFault, dFaultU1);
                //Set the Multiple feeders _FedFromFault
                //_FedFromFault1 may be used in the future to switch the fault on some things that are fed from the equipment instead of those downstreamof the equipment.
                downstreamPanel.SetParam(DMP.DMEN_Fault_FedFromFault1, dFaultU1);
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_FedFromFault, Options.filter(downstreamPanel, dFaultU1.ToString("N0")));
            }
            // With two feeders the text is replaced by both values, such as "25,000 / 18,000", and
            // FedFromFault2 gets source 2; the old text parameter keeps source 1 alone.
            if (feeders.Count > 1) {
                downstreamPanel.SetParam(DMP.DMET_Fault_FedFromFault, Options.filter(downstreamPanel, dFaultU1.ToString("N0") + " / " + dFaultU2.ToString("N0")), true);
                downstreamPanel.SetParam(DMP.DMEN_Fault_FedFromFault2, dFaultU2);
            }
            if (feeders.Count == 0) {
                //If there was no utility fault then set the full fault to nothing.
                downstreamPanel.SetParam(DMP.DMET_Fault_FedFromFault, "", true);
                // With no feeder the very large placeholder current is not shown, and every
                // FedFromFault value is cleared.
                downstreamPanel.SetParam(DMP.DMEN_Fault_FedFromFault, 0);
                downstreamPanel.SetParam(DMP.DMEN_Fault_FedFromFault1, 0);
                downstreamPanel.SetParam(DMP.DMEN_Fault_FedFromFault2, 0);
                downstreamPanel.SetOldParam(DMP.old_DMET_Fault_FedFromFault, "");
            }

            // Saves info, now holding the new results, before branch circuits are handled, so a
            // panel with no MEP model still keeps them.
            info.SaveDuringTransaction();

            //<summary>Calculate branch circuits if the calcBranchCircuits parameter is true</summary>
            if (calcBranchCircuits) {

                //<summary>Available Fault Part five. Handles branch circuit calculations.</summary>
                MEPModel m = downstreamPanel.MEPModel;

                // A panel without an MEP model has no circuits to process; its own results are
                // already saved, so the call still returns true.
                if (m is null) return true;
                // Each circuit assigned to the panel is handled; spare circuits are skipped and
                // keep whatever values they had.
                foreach (ElectricalSystem es in m.GetAssignedElectricalSystems()) {
                    if (es.CircuitType == CircuitType.Spare) {
                        continue;
                    }
                    // The circuit's info supplies its directly connected motor impedance.
                    DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);

                    // Only power circuits that are not feeders get fault values; feeders and
                    // non-power circuits go to the else branch and are cleared.
                    if (!Circuit.IsFeeder(es) && Circuit.IsPower(es)) {
                        //Reset impedance parameters for each circuit.
                        double dCircuitImpedanceX = 0;
                        double dCircuitImpedanceR = 0;
                        // GetCircuitImpedance gives per-1000 values, scaled below by the distance
                        // to the closest device.
                        Circuit.GetCircuitImpedance(es, infoCircuit, out dCircuitImpedanceX, out dCircuitImpedanceR, ref bDisplayError, tagOptions);
                        double dLength = Circuit.GetClosestDeviceDistance(es, infoCircuit, downstreamPanel);
                        // Example: X = 0.05 per 1000 over a distance of 150 gives 0.05 × 150 /
                        // 1000 = 0.0075.
                        dCircuitImpedanceX *= dLength / 1000;
                        dCircuitImpedanceR *= dLength / 1000;
                        // Branch-circuit faults use the circuit's line-to-neutral voltage, not the
                        // panel's fault voltage.
                        double dLinetoNeutralVoltage = Circuit.LineToNeutralVoltage(es);  
                        // By default the with-motor result starts from the chosen source's
                        // with-motor pair.
                        double dChangeX = dSourceWOX;
                        double dChangeR = dSourceWOR;
                        //Adjust displayed impedance so it doesn't overlay upstream impedance
                        Vector vectorMotorImpedance = new Vector(infoCircuit.GetDouble("dMotorX"), infoCircuit.GetDouble("dMotorR"));
                        // The adjustment applies only when both the panel's motor impedance and
                        // this circuit's own motor impedance have a non-zero length. The circuit
                        // impedance is added to the circuit motor impedance by plain vector
                        // addition, and the source becomes dFeederWO1X and dFeederWO1R, as they
                        // stand after the earlier steps, combined with it through
                        // SubtractImpedances.
                        if (vectorMotorUpstreamImpedance.Length > 0d && vectorMotorImpedance.Length > 0d) {
                            vectorMotorImpedance += new Vector(dCircuitImpedanceX, dCircuitImpedanceR);
                            Vector dAdjustment = DMUtil.SubtractImpedances(new Vector(dFeederWO1X, dFeederWO1R), vectorMotorImpedance);
                            dChangeX = dAdjustment.X;
                            dChangeR = dAdjustment.Y;
                        }
                        // No-motor fault: the circuit pair is added component by component to the
                        // chosen no-motor source. Example: source (0.01, 0.005) plus circuit
                        // (0.02, 0.01) gives (0.03, 0.015), a magnitude of about 0.03354, and 277
                        // V gives about 8,259.
                        double dFaultFCKTWOm = CalcFault(dLinetoNeutralVoltage, dCircuitImpedanceX + dSourceUX, dCircuitImpedanceR + dSourceUR);
                        // With-motor fault: the circuit pair plus the source pair is combined with
                        // the circuit motor impedance through AddImpedances, and the Vector
                        // overload of CalcFault reads X from X and R from Y.
                        double dFaultCKT = CalcFault(dLinetoNeutralVoltage, DMUtil.AddImpedances(new Vector(dCircuitImpedanceX + dChangeX, dCircuitImpedanceR + dChangeR), vectorMotorImpedance));
                        // Circuit parameters are written only when the circuit is editable, but
                        // its devices are still processed below.
                        if (es.IsEditable()) {
                            es.SetParam(DMP.DMEN_Circuit_FaultAtDevice, dFaultCKT);
                            es.SetParam(DMP.DMEN_Circuit_FaultUtility, dFaultFCKTWOm);
                            // The motor contribution is the difference of the two results; for
                            // example 9,100 − 8,259 gives 841.
                            es.SetParam(DMP.DMEN_Circuit_FaultMotorTotal, (dFaultCKT - dFaultFCKTWOm)); 
                            es.SetParam(DMP.DMET_Circuit_FaultAtDevice, Options.filter(es, dFaultCKT.ToString("N0")), true);
                            es.SetParam(DMP.DMET_Circuit_FaultAtDevice_NoWarnings, Options.filter(es, dFaultCKT.ToString("N0")), true);
                            es.SetParam(DMP.DMET_Circuit_FaultUtility, Options.filter(es, dFaultFCKTWOm.ToString("N0")), true);
                            es.SetParam(DMP.DMET_Circuit_FaultMotorTotal, Options.filter(es, (dFaultCKT - dFaultFCKTWOm).ToString("N0")), true);
                        }
                        // Devices on the circuit receive the circuit's values; elements that are
                        // not editable are skipped.
                        foreach (Element elecElement in Circuit.ElectricalSystem_Elements(es)) {
                            if (!elecElement.IsEditable())
                                continue;
                            FamilyInstance fixture = elecElement as FamilyInstance;
                            // Panels on the circuit are excluded, and only family instances that
                            // have the circuit description parameter count as devices.
                            if (fixture != null && !DistributionEquipment.IsPanel(fixture)) {
                                Parameter param = fixture.get_Parameter(DMP.DMET_Instance_CircuitDescription);
                                //Fixtures with this parameter are devices.
                                if (param != null) {
                                    double dFaultMotor = Device.GetMotorLoadOnDevice(fixture, es);
                                    // Each device gets the same three numbers and four texts as
                                    // its circuit, with the text filtered through Options.filter
                                    // for the circuit.
                                    fixture.SetParam(DMP.DMEN_Fault_FaultAtDevice, dFaultCKT);
                                    fixture.SetParam(DMP.DMEN_Fault_FaultUtility, dFaultFCKTWOm);
                                    fixture.SetParam(DMP.DMEN_Fault_FaultMotorTotal,(dFaultCKT - dFaultFCKTWOm));
                                    fixture.SetParam(DMP.DMET_Fault_FaultAtDevice, Options.filter(es, dFaultCKT.ToString("N0")), true);
                                    fixture.SetParam(DMP.DMET_Fault_FaultAtDevice_NoWarnings, Options.filter(es, dFaultCKT.ToString("N0")), true);
                                    fixture.SetParam(DMP.DMET_Fault_FaultUtility, Options.filter(es, dFaultFCKTWOm.ToString("N0")), true);
                                    fixture.SetParam(DMP.DMET_Fault_FaultMotorTotal, Options.filter(es, (dFaultCKT - dFaultFCKTWOm).ToString("N0")), true);
                                    // The device's info keeps the with-motor result and is saved
                                    // at once.
                                    DMElementInfo infoFixture = ElementInfo.GetFamilyInstanceInfo(fixture);
                                    infoFixture.SetDouble("dFaultWithMotor", dFaultCKT); 
                                    infoFixture.SaveDuringTransaction();
                                }
                            }
                        }
                    } else //Non-power circuits need these values cleaned up
                    {
                        // Cleared circuits get zeros and empty texts, including the directly
                        // connected motor parameters, which the power branch does not write.
                        es.SetParam(DMP.DMEN_Circuit_FaultAtDevice, 0);
                        es.SetParam(DMP.DMEN_Circuit_FaultUtility, 0);
                        es.SetParam(DMP.DMEN_Circuit_FaultMotorTotal, 0);
                        es.SetParam(DMP.DMEN_Circuit_FaultMotorDirectlyConnected, 0);
                        es.SetParam(DMP.DMET_Circuit_FaultAtDevice, "", true);
                        es.SetParam(DMP.DMET_Circuit_FaultAtDevice_NoWarnings, "", true);
                        es.SetParam(DMP.DMET_Circuit_FaultUtility, "", true);
                        es.SetParam(DMP.DMET_Circuit_FaultMotorTotal, "", true);
                        es.SetParam(DMP.DMET_Circuit_FaultMotorDirectlyConnected, "", true);
                    }
                }
            }

            // Any panel that is not null ends here with true.
            return true;
        }

        //Create the fault Schedule.
        public static void CreateSchedule( UIDocument uidoc, string commandName)
        {
            // Opens the fault current schedule, creating it when absent. An existing schedule
            // whose name equals the localized title is made the active view and nothing else
            // changes. Otherwise a schedule of electrical circuits is built in two transactions
            // inside one group, which is then assimilated into a single undo step named by
            // commandName.
            Document doc = uidoc.Document;

            //Use the localized schedule name
            String faultTitle = Options.Schedules.GetTitle(ElementInfo.GetDocumentInfo(doc), "Schedules_faultTitle", "FAULT CURRENT SCHEDULE");

            //Look for schedule with correct name and switch to its view if it is found.  If not found then see below for schedule creation.
            FilteredElementCollector collectorSchedules = new FilteredElementCollector(doc);
            // Every schedule view in the document is checked, and the first with an exactly
            // matching name is used.
            collectorSchedules.OfClass(typeof(ViewSchedule));
            foreach (Element elemTemp in collectorSchedules) {
                ViewSchedule ourSched = (ViewSchedule)elemTemp;
                if (ourSched.Name == faultTitle) {
                    uidoc.ActiveView = ourSched;
                    return;
                }
            }
            using (TransactionGroup transGroup = new TransactionGroup(doc, commandName)) {
                transGroup.Start();
                //Create the Schedule View.
                using (Transaction trans = new Transaction(doc, "Created fault schedule")) {
                    trans.Start();
                    // The schedule uses the electrical circuit category, so each row is an
                    // electrical circuit.
                    ViewSchedule sched = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_ElectricalCircuit));
                    ScheduleDefinition def = sched.Definition;

                    //Create a hash table to hold the fields we want in the schedule so that we can sort the schedule fields prior to inserting them.
                    Hashtable schedFields = new Hashtable();
                    //Get the schedulable fields from the view.
                    IList<SchedulableField> schedulableFields = def.GetSchedulableFields();
                    // Each recognized parameter name gets a fixed slot from 0 to 10, which sets
                    // the column order whatever order the fields arrive in; only the first field
                    // with a given name is kept.
                    foreach (SchedulableField schfld in schedulableFields) {
                        //Get the name of the SchedulableField (Parameter).
                        string strTempName = schfld.GetName(doc);
                        //Add it to the hash if the name is equal to the proper parameter name.  This won't work with french.
                        if (strTempName == "DMET_PanelTree_Label") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(0))
                                schedFields.Add(0, schfld);
                        } else if (strTempName == "DMET_PanelTree_SortOrder") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(1))
                                schedFields.Add(1, schfld);
                        } else if (strTempName == "DMET_Fault_Display") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(2))
                                schedFields.Add(2, schfld);
                        } else if (strTempName == "DMET_Fault_FaultAtDevice") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(3))
                                schedFields.Add(3, schfld);
                        } else if (strTempName == "Short Circuit Rating") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(4))
                                schedFields.Add(4, schfld);
                        } else if (strTempName == "DMET_Panel_LineToLineVoltage") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(5))
                                schedFields.Add(5, schfld);
                        } else if (strTempName == "DMET_Feeder_ConductorWireSize") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(6))
                                schedFields.Add(6, schfld);
                        } else if (strTempName == "DMET_Feeder_Length_ft") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(7))
                                schedFields.Add(7, schfld);
                        } else if (strTempName == "DMET_Transformer_kVA") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(8))
                                schedFields.Add(8, schfld);
                        } else if (strTempName == "DMET_Transformer_Z") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(9))
                                schedFields.Add(9, schfld);
                        } else if (strTempName == "DMET_Fault_Transformer_FaultAtPrimary") {
                            //If it was added once, don't add it again.
                            if (!schedFields.Contains(10))
                                schedFields.Add(10, schfld);
                        }
                    }
                    //Add the schedule fields in the proper order to the schedule depending upon what is in the schedFields hashtable (provided its not null).
                    for (int i = 0; i < 11; i++) {
                        //If it was found for insertion add it to the schedule.
                        if ((SchedulableField)(schedFields[i]) != null) {
                            // A Hashtable indexer returns null for a missing key, so slots whose
                            // parameter is absent from the project are skipped and later columns
                            // move left.
                            def.AddField((SchedulableField)(schedFields[i]));
                            string strTempName = ((SchedulableField)(schedFields[i])).GetName(doc);
                            // AddField appends, so the last index is the field just added.
                            int x = def.GetFieldCount() - 1;
                            if (strTempName == "DMET_PanelTree_Label")
                                def.GetField(x).ColumnHeading = "DEVICE";
                            else if (strTempName == "DMET_PanelTree_SortOrder") {
                                def.GetField(x).IsHidden = true;
                                // The sort order field is hidden but still drives the sort of the
                                // rows.
                                def.AddSortGroupField(new ScheduleSortGroupField(def.GetField(x).FieldId));
                            } else if (strTempName == "DMET_Fault_Display") {
                                def.GetField(x).IsHidden = true;
                                // The display field is hidden and used as a filter; a schedule
                                // shows only rows that meet its filters, so only circuits whose
                                // value equals "No" appear.
                                def.AddFilter(new ScheduleFilter(def.GetField(x).FieldId, ScheduleFilterType.Equal, "No"));
                            } else if (strTempName == "DMET_Fault_FaultAtDevice")
                                def.GetField(x).ColumnHeading = "FAULT AT DEVICE";
                            else if (strTempName == "Short Circuit Rating")
                                def.GetField(x).ColumnHeading = "AIC RATING";
                            else if (strTempName == "DMET_Panel_LineToLineVoltage")
                                def.GetField(x).ColumnHeading = "VOLTAGE";
                            else if (strTempName == "DMET_Feeder_ConductorWireSize")
                                def.GetField(x).ColumnHeading = "SIZE";
                            else if (strTempName == "DMET_Feeder_Length_ft")
                                def.GetField(x).ColumnHeading = "LENGTH";
                            else if (strTempName == "DMET_Transformer_kVA")
                                def.GetField(x).ColumnHeading = "KVA";
                            else if (strTempName == "DMET_Transformer_Z")
                                def.GetField(x).ColumnHeading = "Z%";
                            else if (strTempName == "DMET_Fault_Transformer_FaultAtPrimary")
                                def.GetField(x).ColumnHeading = "FAULT AT PRIMARY";
                        }
                    }
                    //Guarantee a unique, localized schedule name.
                    DMUtil.SetScheduleNameUnique(sched, faultTitle, "FAULT CURRENT SCHEDULE");
                    // The first transaction is committed before the new schedule becomes the
                    // active view.
                    trans.Commit();
                    uidoc.ActiveView = sched;

                    //START 8.1 GROUP PANEL TREE
                    trans.Start("Grouped fault schedule headers");
                    // Header grouping runs in a second transaction on the same object, and
                    // CanGroupHeaders guards each range so one that cannot be grouped is skipped.
                    // Columns 4 to 5 of header row 0 become "FEEDER" when there are more than 5
                    // fields.
                    if (def.GetFieldCount() > 5) {
                        if (sched.CanGroupHeaders(0, 4, 0, 5))  //Device Fault At Device and LL Voltage
                            sched.GroupHeaders(0, 4, 0, 5, "FEEDER");
                    }
                    // Columns 6 to 8 of header row 0 become "TRANSFORMER" only when there are more
                    // than 10 fields.
                    if (def.GetFieldCount() > 10) {
                        if (sched.CanGroupHeaders(0, 6, 0, 8))  //Size, Length and KVA
                            sched.GroupHeaders(0, 6, 0, 8, "TRANSFORMER");
                    }
                    //END 8.1 GROUP PANEL TREE
                    trans.Commit();


                }
                // Merges the two transactions into one undo step.
                transGroup.Assimilate();
            }
        }
    }
}
