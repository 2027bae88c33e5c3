using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;


namespace ZallaNix {
    /// <summary>
    /// Voltage drop of feeders and branch circuits: k·I·Zeff·L/1000 over the system voltage, with
    /// k = √3 for three-phase and 2 otherwise, Zeff the conductor's effective impedance per 1000 ft
    /// and L the length in feet. Feeder drops add up from the source down; at a transformer the
    /// running sum is either carried on (ignore), carried on with the transformer's own drop
    /// (include) or restarted (reset), as the document's iXFMRVoltageDrop chooses.
    /// </summary>
    class VoltageDrop {
        const int iXFMRIgnore = 0, iXFMRReset = 1;

        /// <summary>Running feeder drop at a panel for the three transformer modes.</summary>
        class Running {
            public double Ignore, Include, Reset;
            public double Pick(int iMode) => iMode == iXFMRIgnore ? Ignore : iMode == iXFMRReset ? Reset : Include;
        }

        /// <summary>Per-panel running drops; cleared before each pass and each panel calculation.</summary>
        static readonly Dictionary<ElementId, Running> Cache = new Dictionary<ElementId, Running>();

        public static void CalculateUpstreamPanelFactoryClearCache() {
            Cache.Clear();
        }

        /// <summary>
        /// Fraction of the voltage lost: k·I·Z·L/1000/V. For example 100 A over 200 ft of
        /// 0.05 ohm/1000 ft at 480 V three-phase gives 1.732·100·0.05·0.2/480 ≈ 0.36 %.
        /// </summary>
        public static double Percent(double dAmps, double dEffectiveZ, double dLength, double dVolts, bool bThreePhase) {
            if (dVolts <= 0)
                return 0;
            return (bThreePhase ? DMUtil.root3 : 2) * dAmps * dEffectiveZ * dLength / 1000 / dVolts;
        }

        /// <summary>The current the drop is worked from: the load, or 80 % of the rating when the
        /// document option asks for it.</summary>
        static double Amps(ElectricalSystem es, string sOption80) {
            return ElementInfo.GetDocumentInfo(es.Document).GetBool(sOption80) ? 0.8 * es.Rating : es.ApparentCurrent;
        }

        static int XFMRMode(Document doc) => ElementInfo.GetDocumentInfo(doc).GetInt("iXFMRVoltageDrop", 1);

        /// <summary>Drop of one feeder of the panel, with its effective impedance per 1000 ft.</summary>
        static double FeederPercent(FamilyInstance panel, DMElementInfo infoPanel, ElectricalSystem feeder, int iFeederNumber,
            out double dEffectiveZ, ref bool bDisplayError) {
            dEffectiveZ = DistributionEquipment.GetFeederEffectiveZ(infoPanel, panel, iFeederNumber, ref bDisplayError);
            double dLength = DistributionEquipment.GetFeederLength(panel, infoPanel, feeder, iFeederNumber);
            return Percent(Amps(feeder, Options.bVoltageDrop80Feeder), dEffectiveZ, dLength,
                DistributionEquipment.GetVoltageVoltageDrop(panel, feeder), feeder.PolesNumber == 3);
        }

        /// <summary>
        /// A transformer's own drop: its load over its rating times the effective percent
        /// impedance, the impedance split into X and R by its X/R ratio.
        /// </summary>
        static double TransformerPercent(FamilyInstance xfmr) {
            DMElementInfo info = ElementInfo.GetPanelInfo(xfmr);
            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(xfmr);
            double dKVA = DistributionEquipment.GetXFMRkVA(info, xfmr);
            if (feeders.Count == 0 || dKVA <= 0)
                return 0;
            DistributionEquipment.XFMRImpedance(info, xfmr, dKVA, out double dZ);
            DistributionEquipment.XFMRXRRatio(info, xfmr, out double dXR);
            ElectricalSystem feeder = feeders[0];
            double dLoadKVA = DMUtil.ampsToKVA(feeder.ApparentCurrent, DistributionEquipment.GetVoltageLineToLine(xfmr),
                DistributionEquipment.GetVoltageLineToNeutral(xfmr), feeder.PolesNumber == 3);
            return dLoadKVA / dKVA * Circuit.CalculateEffectiveZ(Fault.CalcX(dZ, dXR), Fault.CalcR(dZ, dXR), feeder) / 100;
        }

        /// <summary>Running drop at the panel's source side carried past a transformer source.</summary>
        static Running FromSource(FamilyInstance source) {
            Running up = Upstream(source);
            if (!DistributionEquipment.IsXFMR(source))
                return up;
            return new Running { Ignore = up.Ignore, Include = up.Include + TransformerPercent(source), Reset = 0 };
        }

        /// <summary>Running drop at the panel, its worst feeder counting; panels without feeders start at 0.</summary>
        static Running Upstream(FamilyInstance panel) {
            if (panel == null)
                return new Running();
            if (Cache.TryGetValue(panel.Id, out Running cached))
                return cached;
            Running result = new Running();
            Cache[panel.Id] = result;
            bool bDisplayError = false;
            DMElementInfo info = ElementInfo.GetPanelInfo(panel);
            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
            for (int i = 0; i < feeders.Count && i < 2; i++) {
                Running up = FromSource(feeders[i].BaseEquipment);
                double dFeeder = FeederPercent(panel, info, feeders[i], i + 1, out double dZ, ref bDisplayError);
                result.Ignore = Math.Max(result.Ignore, up.Ignore + dFeeder);
                result.Include = Math.Max(result.Include, up.Include + dFeeder);
                result.Reset = Math.Max(result.Reset, up.Reset + dFeeder);
            }
            return result;
        }

        /// <summary>
        /// Calculates and writes the panel's feeder (also on each feeder circuit, with the total), transformer, worst
        /// branch circuit and total drops, and keeps the running feeder drops in the panel's info.
        /// The branch circuits must have been calculated first. Needs an open transaction.
        /// </summary>
        public static void Calculate(FamilyInstance panel, ref bool bDisplayError) {
            if (panel == null)
                return;
            // Conductors may have changed since the running drops were cached (upsizing).
            Cache.Clear();
            DMElementInfo info = ElementInfo.GetPanelInfo(panel);
            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
            var running = new Running[2] { new Running(), new Running() };
            double[] dFeeder = new double[2], dZ = new double[2];
            for (int i = 0; i < feeders.Count && i < 2; i++) {
                Running up = FromSource(feeders[i].BaseEquipment);
                dFeeder[i] = FeederPercent(panel, info, feeders[i], i + 1, out dZ[i], ref bDisplayError);
                running[i] = new Running { Ignore = up.Ignore + dFeeder[i], Include = up.Include + dFeeder[i], Reset = up.Reset + dFeeder[i] };
                feeders[i].SetParam(DMP.DMEN_Circuit_VoltageDrop, dFeeder[i]);
                feeders[i].SetParam(DMP.DMET_Circuit_VoltageDrop, Options.filter(feeders[i], dFeeder[i].ToString("P2")), true);
            }
            info.SetDouble("dVoltageDropIgnore", running[0].Ignore);
            info.SetDouble("dVoltageDropInclude", running[0].Include);
            info.SetDouble("dVoltageDropReset", running[0].Reset);
            info.SetDouble("dVoltageDropIgnore2", running[1].Ignore);
            info.SetDouble("dVoltageDropInclude2", running[1].Include);
            info.SetDouble("dVoltageDropReset2", running[1].Reset);
            info.SaveDuringTransaction();
            panel.SetParam(DMP.DMEN_VoltageDrop_Feeder1, dFeeder[0]);
            panel.SetParam(DMP.DMET_VoltageDrop_Feeder1, Options.filter(panel, dFeeder[0].ToString("P2")), true);
            panel.SetParam(DMP.DMEN_VoltageDrop_Feeder2, dFeeder[1]);
            panel.SetParam(DMP.DMET_VoltageDrop_Feeder2, Options.filter(panel, feeders.Count > 1 ? dFeeder[1].ToString("P2") : ""), true);

            double dTransformer = DistributionEquipment.IsXFMR(panel) ? TransformerPercent(panel) : 0;
            panel.SetParam(DMP.DMEN_VoltageDrop_Transformer, dTransformer);
            panel.SetParam(DMP.DMET_VoltageDrop_Transformer, Options.filter(panel, dTransformer.ToString("P2")), true);

            double dMaxCircuit = SetMaxCircuit(panel);
            DistributionEquipment.SetVoltageDrop(panel, running[0].Ignore, running[0].Include, running[0].Reset, feeders.Count > 1,
                running[1].Ignore, running[1].Include, running[1].Reset, dMaxCircuit, dZ[0], dZ[1]);
            double dTotal = DMUtil.GetParamDouble(panel, DMP.DMEN_VoltageDrop_Feeder);
            foreach (ElectricalSystem feeder in feeders.Take(2)) {
                feeder.SetParam(DMP.DMEN_Circuit_VoltageDrop_Total, dTotal);
                feeder.SetParam(DMP.DMET_Circuit_VoltageDrop_Total, Options.filter(feeder, dTotal.ToString("P2")), true);
            }
        }

        /// <summary>Writes the panel's branch circuit with the largest drop and returns that drop.</summary>
        static double SetMaxCircuit(FamilyInstance panel) {
            DistributionEquipment.GetMaxVoltageDropCircuit(panel, out ElectricalSystem esMax);
            double dMax = esMax == null ? 0 : DMUtil.GetParamDouble(esMax, DMP.DMEN_Circuit_VoltageDrop);
            double dLimit = ElementInfo.GetDocumentInfo(panel).GetDouble("dBranchVoltageDropLimit", .03);
            string sMax = esMax == null ? "" : dMax.ToString("P2");
            panel.SetParam(DMP.DMEN_VoltageDrop_MaxCircuit, dMax);
            panel.SetParam(DMP.DMET_VoltageDrop_MaxCircuit, Options.filter(panel, dMax > dLimit ? "!!! " + sMax + " !!!" : sMax), true);
            panel.SetParam(DMP.DMET_VoltageDrop_MaxCircuit_NoWarnings, Options.filter(panel, sMax), true);
            panel.SetParam(DMP.DMET_VoltageDrop_MaxCircuit_Number, esMax == null ? "" : esMax.CircuitNumber, true);
            panel.SetParam(DMP.DMET_VoltageDrop_MaxCircuit_WireCallout, esMax == null ? "" : DMUtil.GetParamString(esMax, DMP.DMET_Circuit_WireCallout), true);
            panel.SetParam(DMP.DMET_VoltageDrop_MaxCircuit_WireCalloutCompact, esMax == null ? "" : DMUtil.GetParamString(esMax, DMP.DMET_Circuit_WireCalloutCompact), true);
            panel.SetParam(DMP.DMET_VoltageDrop_MaxCircuit_ConductorWireSize, esMax == null ? "" : DMUtil.GetParamString(esMax, DMP.DMET_Circuit_ConductorWireSize), true);
            panel.SetParam(DMP.DMET_VoltageDrop_MaxCircuit_ConductorWireSizeOnly, esMax == null ? "" : DMUtil.GetParamString(esMax, DMP.DMET_Circuit_ConductorWireSizeOnly), true);
            double dLength = esMax == null ? 0 : DMUtil.GetParamDouble(esMax, DMP.DMEN_Circuit_Length);
            panel.SetParam(DMP.DMEN_VoltageDrop_MaxCircuit_Length, dLength);
            panel.SetParam(DMP.DMET_VoltageDrop_MaxCircuit_Length_ft, Options.filter(panel, esMax == null ? "" : DMUtil.feetToString(dLength)), true);
            panel.SetParam(DMP.DMET_VoltageDrop_MaxCircuit_Length_m, Options.filter(panel, esMax == null ? "" : DMUtil.feetToMeterString(dLength)), true);
            return dMax;
        }

        /// <summary>The branch circuit's drop as a fraction and in volts.</summary>
        public static void CalculateCircuit(ElectricalSystem es, DMElementInfo infoCircuit, FamilyInstance panel,
            out double dVoltageDropPercent, out double dVoltageDrop) {
            bool bDisplayError = false;
            Circuit.GetCircuitImpedance(es, infoCircuit, out double dX, out double dR, ref bDisplayError);
            double dVolts = DMUtil.RevitGetVoltsConversion(es.Voltage);
            dVoltageDropPercent = Percent(Amps(es, "bVoltageDrop80Branch"), Circuit.CalculateEffectiveZ(dX, dR, es),
                Circuit.GetLength(es, infoCircuit, panel), dVolts, es.PolesNumber == 3);
            dVoltageDrop = dVoltageDropPercent * Math.Max(dVolts, 0);
        }

        /// <summary>The branch circuit's drop, its drop plus the running feeder drop at the panel, and its length.</summary>
        public static void CalculateCircuitTotal(ElectricalSystem es, DMElementInfo infoCircuit, FamilyInstance panel,
            out double dVoltageDrop, out double dVoltageDropTotal, out double dCircuitLength) {
            CalculateCircuit(es, infoCircuit, panel, out dVoltageDrop, out double dVolts);
            dCircuitLength = Circuit.GetLength(es, infoCircuit, panel);
            dVoltageDropTotal = dVoltageDrop + Upstream(panel).Pick(XFMRMode(es.Document));
        }

        /// <summary>The drops last written to the circuit.</summary>
        public static void GetBranchValues(ElectricalSystem es, out double dVoltageDrop, out double dVoltageDropTotal) {
            dVoltageDrop = DMUtil.GetParamDouble(es, DMP.DMEN_Circuit_VoltageDrop);
            dVoltageDropTotal = DMUtil.GetParamDouble(es, DMP.DMEN_Circuit_VoltageDrop_Total);
        }

        /// <summary>The feeder drops last written to the panel; false when it has no feeder.</summary>
        public static bool GetFeederValuesFromPanel(FamilyInstance panel, out double dVoltageDrop1, out double dVoltageDrop2, out double dVoltageDropFeeder) {
            dVoltageDrop1 = DMUtil.GetParamDouble(panel, DMP.DMEN_VoltageDrop_Feeder1);
            dVoltageDrop2 = DMUtil.GetParamDouble(panel, DMP.DMEN_VoltageDrop_Feeder2);
            dVoltageDropFeeder = DMUtil.GetParamDouble(panel, DMP.DMEN_VoltageDrop_Feeder);
            return DistributionEquipment.FindFeeders(panel).Count > 0;
        }

        public static bool CanUpsizeFeederCircuit(DMElementInfo infoDoc) => infoDoc.GetBool("bVoltageDropUpsizeFeeder");

        public static bool CanUpsizeBranchCircuit(DMElementInfo infoDoc) => infoDoc.GetBool("bVoltageDropUpsizeBranch");

        public static bool CanUpsizeBranchCircuit(Document doc) => CanUpsizeBranchCircuit(ElementInfo.GetDocumentInfo(doc));

        public static bool IsCircuitUpsized(DMElementInfo infoCircuit) => DistributionEquipment.IsConductorUpsized(infoCircuit);

        /// <summary>
        /// Steps the branch circuit's conductor up one standard size at a time until its drop is
        /// within the branch limit, never past the upsize multiplier times the starting
        /// ampacity. A changed conductor is stored as a chosen wire marked upsized, and the new
        /// drops are written. Without a starting conductor nothing changes.
        /// </summary>
        public static void UpsizeCircuit(FamilyInstance panel, ElectricalSystem es, ConductorOptions conOps,
            out ConductorOption optimizedConductorOption, ConductorOption selectedConductorOption, DMElementInfo infoCircuit) {
            optimizedConductorOption = selectedConductorOption;
            if (selectedConductorOption?.Wire == null)
                return;
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(es);
            double dLimit = infoDoc.GetDouble("dBranchVoltageDropLimit", .03);
            double dMaxAmps = selectedConductorOption.Wire.iAmpacity * Math.Max(1, infoDoc.GetDouble("dVoltageDropUpsizeBranchMultiplier"));
            int ixOption = infoCircuit.GetInt("iSizeConductorOption");
            CalculateCircuitTotal(es, infoCircuit, panel, out double dVoltageDrop, out double dTotal, out double dLength);
            ConductorOption next = conOps.FindNextBranchConductor(selectedConductorOption, ixOption);
            while (dVoltageDrop > dLimit && next != null && next.Wire.iAmpacity <= dMaxAmps) {
                optimizedConductorOption = next;
                infoCircuit.SetInt("iSizeConductor", (int)ConductorOptionType.Wire);
                infoCircuit.SetString("sxWireAmpacityConductor", next.Wire.ToString());
                infoCircuit.SetInt("iConductorUpsized", (int)ConductorUpsizeReason.VoltageDrop);
                CalculateCircuitTotal(es, infoCircuit, panel, out dVoltageDrop, out dTotal, out dLength);
                next = conOps.FindNextBranchConductor(next, ixOption);
            }
            if (optimizedConductorOption == selectedConductorOption)
                return;
            infoCircuit.SaveDuringTransaction();
            DistributionEquipment.SetVoltageDropCircuitParameters(es, dVoltageDrop, dLength, dTotal, true, selectedConductorOption.Wire.ToString());
        }

        /// <summary>
        /// Upsizes feeder conductors above each end panel, worst drop first, until no panel on
        /// its way up exceeds the feeder limit or none can grow further.
        /// </summary>
        public static void UpsizeFeedersToLimit(List<FamilyInstance> endPanels, ConductorOptions conOps, List<FamilyInstance> panels, bool bSkipNonModifiable) {
            foreach (FamilyInstance panel in endPanels) {
                PanelUpsizeManager manager = new PanelUpsizeManager(panel, conOps, bSkipNonModifiable, panels);
                while (manager.CanUpsize && manager.DoNextUpsize() != null) {
                }
            }
        }

        public static void UpsizeAllFeedersToLimit(Document doc, ConductorOptions conOps) {
            List<FamilyInstance> panels = doc.OrderPanels();
            UpsizeFeedersToLimit(DistributionEquipment.FindEndPanelsDownstream(panels), conOps, panels, true);
        }

        /// <summary>Opens the named schedule, or builds it from the fields found (a null heading
        /// hides a field; the sort field orders the rows) and opens it.</summary>
        static void ShowSchedule(UIDocument uidoc, string commandName, string sTitle, string sDefault, BuiltInCategory category,
            (string name, string heading)[] fields, string sFilterField, string sFilterValue) {
            Document doc = uidoc.Document;
            ViewSchedule existing = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().FirstOrDefault(v => v.Name == sTitle);
            if (existing != null) {
                uidoc.ActiveView = existing;
                return;
            }
            using (TransactionGroup transGroup = new TransactionGroup(doc, commandName)) {
                transGroup.Start();
                ViewSchedule sched;
                using (Transaction trans = new Transaction(doc, "Created " + sDefault.ToLower())) {
                    trans.Start();
                    sched = ViewSchedule.CreateSchedule(doc, new ElementId(category));
                    ScheduleDefinition def = sched.Definition;
                    IList<SchedulableField> schedulable = def.GetSchedulableFields();
                    foreach (var (name, heading) in fields) {
                        SchedulableField sf = schedulable.FirstOrDefault(f => f.GetName(doc) == name);
                        if (sf == null)
                            continue;
                        def.AddField(sf);
                        ScheduleField field = def.GetField(def.GetFieldCount() - 1);
                        if (heading != null)
                            field.ColumnHeading = heading;
                        else
                            field.IsHidden = true;
                        if (name == "DMET_PanelTree_SortOrder")
                            def.AddSortGroupField(new ScheduleSortGroupField(field.FieldId));
                        if (name == sFilterField)
                            def.AddFilter(new ScheduleFilter(field.FieldId, ScheduleFilterType.Equal, sFilterValue));
                    }
                    DMUtil.SetScheduleNameUnique(sched, sTitle, sDefault);
                    trans.Commit();
                }
                uidoc.ActiveView = sched;
                transGroup.Assimilate();
            }
        }

        public static void CreateSchedule(UIDocument uidoc, string commandName) {
            string sTitle = Options.Schedules.GetTitle(ElementInfo.GetDocumentInfo(uidoc.Document), Options.Schedules.voltageDropTitle, Options.Schedules.voltageDropTitleDefault);
            ShowSchedule(uidoc, commandName, sTitle, Options.Schedules.voltageDropTitleDefault, BuiltInCategory.OST_ElectricalEquipment, new[] {
                ("DMET_PanelTree_Label", "DEVICE"), ("DMET_PanelTree_SortOrder", (string)null), ("DMET_VoltageDrop_Display", null),
                ("DMET_Panel_LineToLineVoltage", "VOLTAGE"), ("DMET_Feeder_ConductorWireSize", "SIZE"), ("DMET_Feeder_Length_ft", "LENGTH"),
                ("DMET_VoltageDrop_Feeder", "FEEDER"), ("DMET_VoltageDrop_MaxCircuit", "BRANCH"), ("DMET_VoltageDrop_Total", "TOTAL") },
                "DMET_VoltageDrop_Display", "No");
        }

        /// <summary>The circuits whose conductors were upsized for voltage drop, before and after.</summary>
        public static void CreateUpsizeSchedule(UIDocument uidoc) {
            string sTitle = Options.Schedules.GetTitle(ElementInfo.GetDocumentInfo(uidoc.Document), Options.Schedules.voltageDropReviewTitle, Options.Schedules.voltageDropReviewTitleDefault);
            ShowSchedule(uidoc, "Voltage Drop Review", sTitle, Options.Schedules.voltageDropReviewTitleDefault, BuiltInCategory.OST_ElectricalCircuit, new[] {
                ("Panel", "PANEL"), ("Circuit Number", "CIRCUIT"), ("DMET_Circuit_VoltageDrop_Upsized", (string)null),
                ("DMET_Circuit_ConductorWireSize_Original", "ORIGINAL SIZE"), ("DMET_Circuit_ConductorWireSize", "SIZE"),
                ("DMET_Circuit_VoltageDrop_Original", "ORIGINAL DROP"), ("DMET_Circuit_VoltageDrop", "DROP"),
                ("DMET_Circuit_VoltageDrop_Total_Original", "ORIGINAL TOTAL"), ("DMET_Circuit_VoltageDrop_Total", "TOTAL") },
                "DMET_Circuit_VoltageDrop_Upsized", "Yes");
        }
    }
}
