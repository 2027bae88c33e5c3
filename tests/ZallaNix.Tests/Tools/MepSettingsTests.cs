/*
 * Exercises each op of the edit_mep_settings tool against a live Revit document. Each test builds
 * the settings it needs through the session's Fill and calls the tool with a JSON argument string.
 * It then reads the document's electrical, conduit and cable tray settings back to check what was
 * written. Refusals are checked through the kind of the failed answer, together with a look at the
 * element that should have survived. All tests share the "Revit" collection, so xUnit runs them
 * one at a time rather than in parallel.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.MepKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>edit_mep_settings, op by op, against the settings the document holds.</summary>
    [Collection("Revit")]
    public class MepSettingsTests
    {
        /// <summary>
        /// Converts a value in volts to Revit's internal electrical units, so expected values
        /// compare like with like against what the voltage types store.
        /// </summary>
        private static double Volts(double v) => UnitUtils.ConvertToInternalUnits(v, UnitTypeId.Volts);

        /// <summary>
        /// Finds the one element of type T with exactly this name; Single throws on none or
        /// several, so a create op that makes a duplicate also fails the test.
        /// </summary>
        private static T Single<T>(Document doc, string name) where T : Element =>
            new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().Single(e => e.Name == name);

        [Fact]
        public async Task ElectricalGeneralSetsThePhaseNamesAndTheDefaultRating()
        {
            using var s = new RevitSession();
            // Only phase A's name and the rating are sent; the rating goes in as amps, is read
            // back from the settings in internal units, and is echoed in amps in the answer's
            // after block.
            var result = await Ok("edit_mep_settings", "{\"op\":\"electrical_general\",\"phaseNameA\":\"L1\",\"circuitRatingAmps\":30}");

            var es = ElectricalSetting.GetElectricalSettings(s.Document);
            Assert.Equal("L1", es.CircuitNamePhaseA);
            Assert.Equal(UnitUtils.ConvertToInternalUnits(30, UnitTypeId.Amperes), es.CircuitRating, 9);
            Assert.Equal(30.0, (double)result["after"]["circuitRatingAmps"]);
        }

        [Fact]
        public async Task VoltageStoresVoltsInRevitsUnitsAndKeepsOneInUse()
        {
            using var s = new RevitSession();
            // The 208 V type is put to use by a distribution system so that the delete below has
            // something holding on to it.
            var v208 = s.Fill(doc =>
            {
                var es = ElectricalSetting.GetElectricalSettings(doc);
                var v = es.AddVoltageType("208", Volts(208), Volts(200), Volts(220));
                es.AddDistributionSysType("208 3P", ElectricalPhase.ThreePhase, ElectricalPhaseConfiguration.Wye, 4, v, null);
                return v;
            });

            // Only the nominal volts are given, yet the assertions expect a minimum of 432 V,
            // which is 90% of 480, so the tool fills in the range itself.
            var made = await Ok("edit_mep_settings", "{\"op\":\"voltage\",\"action\":\"create\",\"name\":\"480\",\"volts\":480}");
            var v480 = Single<VoltageType>(s.Document, "480");
            Assert.Equal(Volts(480), v480.ActualValue, 6);
            Assert.Equal(Volts(432), v480.MinValue, 6);
            Assert.Equal(480.0, (double)made["voltage"]["volts"]);

            // Editing just maxVolts must leave the actual value at 480 while moving the maximum to
            // 500.
            await Ok("edit_mep_settings", "{\"op\":\"voltage\",\"action\":\"edit\",\"voltageId\":" + v480.Id.Value + ",\"maxVolts\":500}");
            Assert.Equal(Volts(480), v480.ActualValue, 6);
            Assert.Equal(Volts(500), v480.MaxValue, 6);

            // Deleting a voltage that a distribution system still uses is refused as InUse, and
            // IsValidObject confirms the element was not removed.
            var refused = await Fail("edit_mep_settings", "{\"op\":\"voltage\",\"action\":\"delete\",\"voltageId\":" + v208.Id.Value + "}");
            Assert.Equal("InUse", Kind(refused));
            Assert.True(v208.IsValidObject);
        }

        [Fact]
        public async Task DistributionSystemCreatesTheSystemOnItsVoltages()
        {
            using var s = new RevitSession();
            var v208 = s.Fill(doc => ElectricalSetting.GetElectricalSettings(doc).AddVoltageType("208", Volts(208), Volts(200), Volts(220)));

            // The line-to-line voltage is named by its voltage type's name, "208", and no
            // line-to-ground voltage is given, so that side is expected to stay null.
            await Ok("edit_mep_settings", "{\"op\":\"distribution_system\",\"action\":\"create\",\"name\":\"208 1P\",\"phase\":\"single\",\"configuration\":\"Wye\",\"wires\":3,\"lineToLine\":\"208\"}");
            var ds = Single<DistributionSysType>(s.Document, "208 1P");
            Assert.Equal(ElectricalPhase.SinglePhase, ds.ElectricalPhase);
            Assert.Equal(3, ds.NumWires);
            Assert.Equal(v208.Id, ds.VoltageLineToLine.Id);
            Assert.Null(ds.VoltageLineToGround);
        }

        [Fact]
        public async Task LoadClassificationAndDemandFactorCreateTheDefinitions()
        {
            using var s = new RevitSession();

            // A Constant rule takes a single value; the definition is found by its name, and the
            // load classification below refers to it the same way.
            await Ok("edit_mep_settings", "{\"op\":\"demand_factor\",\"action\":\"create\",\"name\":\"Lighting DF\",\"rule\":\"Constant\",\"values\":[{\"factor\":0.8}]}");
            var df = Single<ElectricalDemandFactorDefinition>(s.Document, "Lighting DF");
            Assert.Equal(ElectricalDemandFactorRule.Constant, df.RuleType);
            Assert.Equal(0.8, df.GetValues().Single().Factor);

            await Ok("edit_mep_settings", "{\"op\":\"load_classification\",\"action\":\"create\",\"name\":\"Lighting\",\"abbreviation\":\"L\",\"demandFactor\":\"Lighting DF\"}");
            var lc = Single<ElectricalLoadClassification>(s.Document, "Lighting");
            Assert.Equal("L", lc.Abbreviation);
            Assert.Equal(df.Id, lc.DemandFactorId);
        }

        [Fact]
        public async Task CircuitNamingRenamesAndDefaultsASchemeAndKeepsTheDefault()
        {
            using var s = new RevitSession();
            var scheme = s.Fill(doc => CircuitNamingScheme.Create(doc, "Numbers", new TableCellCombinedParameterData[0]));

            // One edit both renames the scheme and makes it the document's default circuit naming
            // scheme.
            await Ok("edit_mep_settings", "{\"op\":\"circuit_naming\",\"action\":\"edit\",\"circuitNamingSchemeId\":" + scheme.Id.Value + ",\"newName\":\"Panel Numbers\",\"makeDefault\":true}");
            Assert.Equal("Panel Numbers", scheme.Name);
            Assert.Equal(scheme.Id, CircuitNamingSchemeSettings.GetCircuitNamingSchemeSettings(s.Document).CircuitNamingSchemeId);

            // Once it is the default, deleting it by its new name is refused as InUse and the
            // scheme survives.
            var refused = await Fail("edit_mep_settings", "{\"op\":\"circuit_naming\",\"action\":\"delete\",\"name\":\"Panel Numbers\"}");
            Assert.Equal("InUse", Kind(refused));
            Assert.True(scheme.IsValidObject);
        }

        [Fact]
        public async Task ConduitTypeDuplicatesATypeOnAStandardOfTheProject()
        {
            using var s = new RevitSession();
            var emt = s.Fill(Emt);

            // The copy keeps the source's conduit standard, EMT, and the answer's conduitTypeId
            // must match the element actually created.
            var made = await Ok("edit_mep_settings", "{\"op\":\"conduit_type\",\"duplicateFromTypeId\":" + emt.Id.Value + ",\"name\":\"EMT Steel\"}");
            var copy = Single<ConduitType>(s.Document, "EMT Steel");
            Assert.Equal(copy.Id.Value, (long)made["conduitTypeId"]);
            Assert.Equal("EMT", copy.get_Parameter(BuiltInParameter.RBS_CONDUIT_STANDARD).AsString());

            // RMC is not a standard the project holds, so assigning it to the type is refused as
            // UnknownStandard.
            var refused = await Fail("edit_mep_settings", "{\"op\":\"conduit_type\",\"conduitTypeId\":" + emt.Id.Value + ",\"standard\":\"RMC\"}");
            Assert.Equal("UnknownStandard", Kind(refused));
        }

        [Fact]
        public async Task ConduitStandardCopiesAStandardAndAddsSizesToIt()
        {
            using var s = new RevitSession();
            s.Fill(Emt);

            // PVC is made as a copy of EMT and then given one extra size of 1.25 inches.
            await Ok("edit_mep_settings", "{\"op\":\"conduit_standard\",\"standard\":\"PVC\",\"createFromStandard\":\"EMT\","
                + "\"addInches\":[{\"tradeSize\":1.25,\"innerDiameter\":1.3,\"outerDiameter\":1.4,\"minBendRadius\":8}]}");
            var pvc = ConduitSizeSettings.GetConduitSizeSettings(s.Document).Single(kv => kv.Key == "PVC").Value;
            // Nominal diameters are divided by Inch, rounded to six places to drop float noise,
            // and sorted; the expected 0.75 and 1.0 come over from EMT and the 1.25 comes from
            // addInches.
            Assert.Equal(new[] { 0.75, 1.0, 1.25 }, pvc.Select(z => z.NominalDiameter / Inch).OrderBy(x => x).Select(x => System.Math.Round(x, 6)));
        }

        [Fact]
        public async Task CableTrayTypeDuplicatesAType()
        {
            using var s = new RevitSession();
            // The source type's bend multiplier is set to 1.5 so the copy can be seen to carry it.
            var ladder = s.Fill(doc => { var t = NewType<CableTrayType>(doc, "Ladder"); t.BendMultiplier = 1.5; return t; });

            var made = await Ok("edit_mep_settings", "{\"op\":\"cable_tray_type\",\"duplicateFromTypeId\":" + ladder.Id.Value + ",\"name\":\"Ladder 2\"}");
            Assert.Equal(Single<CableTrayType>(s.Document, "Ladder 2").Id.Value, (long)made["cableTrayTypeId"]);
            // The answer reports the copied multiplier under the key bendRadiusMultiplier.
            Assert.Equal(1.5, (double)made["after"]["bendRadiusMultiplier"]);
        }

        [Fact]
        public async Task CableTraySizesAddsAndRemovesTheProjectsSizes()
        {
            using var s = new RevitSession();

            // The two calls add 12 and 18 inch sizes, then remove 12; Single also requires that
            // the fresh document held no other size, so only 18 inches in internal units remains.
            await Ok("edit_mep_settings", "{\"op\":\"cable_tray_sizes\",\"addInches\":[12,18]}");
            await Ok("edit_mep_settings", "{\"op\":\"cable_tray_sizes\",\"removeInches\":[12]}");
            Assert.Equal(18 * Inch, CableTraySizes.GetCableTraySizes(s.Document).Single().NominalDiameter, 9);
        }
    }
}
