/*
 * Checks wire ampacity keys and their ordering, the ambient temperature derating done by
 * Circuit.getAmbientTempWireSize, and the conduit trade size arithmetic in ConduitSize. The pure
 * calculations run without a document. The derating test and the conduit standard test first build
 * tables or sizes inside a transaction on an in-memory Revit document, then call the code under
 * test. Sizes go in as inches divided by 12, so the values stored for Revit are in feet.
 */
using Xunit;

namespace ZallaNix.Tests.Engine
{
    /// <summary>Wire ampacity rows, the ambient temperature rule and conduit trade sizes.</summary>
    public class WireAndConduitSizingTests
    {
        [Fact]
        public void AmpacityKeyJoinsAmpsAndDescription()
        {
            // With an empty description no trailing space is added.
            Assert.Equal("225 Main", WireAmpacity.sxWireAmpacity(225, "Main"));
            Assert.Equal("225", WireAmpacity.sxWireAmpacity(225, ""));
        }

        [Fact]
        public void AmpacityRowsSortByAmpsThenSortOrder()
        {
            var a = new WireAmpacity { iAmpacity = 100, iSortOrder = 2 };
            var b = new WireAmpacity { iAmpacity = 100, iSortOrder = 1 };
            var c = new WireAmpacity { iAmpacity = 60, iSortOrder = 9 };
            // With equal amps the sort order decides, so 2 against 1 gives 1.
            Assert.Equal(1, WireAmpacity.Compare(a, b));
            // Amps decide first: 100 beats 60 even though 60 has the higher sort order of 9.
            Assert.Equal(1, WireAmpacity.Compare(a, c));
            Assert.Equal(-1, WireAmpacity.Compare(c, b));
        }

        [Fact]
        public void ThirtyDegreesWithoutDoubleNeutralNeedsNoCorrection()
        {
            int ix = 7;
            var options = new Circuit.WireAmpacityConvertOptions { iAmbientTemp = 1, dAmbientTemp = 30, iPoles = 3 };
            // At 30 degrees the call succeeds even with a null document and leaves ix at 7.
            Assert.True(Circuit.getAmbientTempWireSize(null, 100, options, ref ix));
            Assert.Equal(7, ix);
        }

        [Fact]
        public void AmbientDeratingOfABranchCircuitPicksFromTheBranchCircuitStandards()
        {
            // Sizing option 1 lists 100 A as an equipment standard and 125 A as a branch-circuit one.
            var doc = new Autodesk.Revit.DB.Document(new Autodesk.Revit.ApplicationServices.Application("2026"), "Derating");
            using (var t = new Autodesk.Revit.DB.Transaction(doc, "Tables"))
            {
                t.Start();
                var standards = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), doc);
                var wires = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), doc);
                // Row 1 is a 100 A equipment standard and row 2 a 125 A branch-circuit standard.
                // Both tables use the same row number, and that number is what comes back as
                // ixWire.
                foreach (var (ix, amps, branch) in new[] { (1, 100, false), (2, 125, true) })
                {
                    standards.SetField("ixWireSizingOption", ix, 1);
                    standards.SetField("sxWireAmpacity", ix, WireAmpacity.sxWireAmpacity(amps, ""));
                    standards.SetField("bStandardBranchCircuit", ix, branch);
                    standards.SetField("bStandardEquipment", ix, !branch);
                    wires.SetField("iAmpacity", ix, amps);
                    wires.SetField("iWireAmpacity", ix, amps);
                    wires.SetField("iParallelRuns", ix, 1);
                    wires.SetField("iTempRating", ix, 90);
                    wires.SetField("sDescription", ix, "");
                }
                standards.SaveDuringTransaction();
                wires.SaveDuringTransaction();
                t.Commit();
            }

            // 100 A at 40 °C needs 100 / sqrt(50/60) ≈ 109.5 A, which only the 125 A branch standard covers.
            int ixWire = 0;
            // ixSizingOptionConductor matches the ixWireSizingOption of 1 written above, and
            // bStandardBranchCircuit limits the choice to branch-circuit rows.
            var options = new Circuit.WireAmpacityConvertOptions { iAmbientTemp = 1, dAmbientTemp = 40, iPoles = 1, ixSizingOptionConductor = 1, bStandardBranchCircuit = true };
            Assert.True(Circuit.getAmbientTempWireSize(doc, 100, options, ref ixWire));
            Assert.Equal(2, ixWire);
        }

        [Fact]
        public void ConduitTradeSizeRoundsTheAreaDiameterToAQuarterInch()
        {
            // diameter = 2·sqrt(0.44/π) = 0.7485, nearest quarter inch 0.75
            Assert.Equal(0.75, ConduitSize.EstimateTradeSizeFromArea(0.44));
            // An area of π gives 2·sqrt(π/π), which is exactly 2.
            Assert.Equal(2.0, ConduitSize.EstimateTradeSizeFromArea(System.Math.PI));
            // GetAreaFromNominal squares the nominal size: 0.75² = 0.5625.
            Assert.Equal(0.5625, ConduitSize.GetAreaFromNominal(0.75));
        }

        [Fact]
        public void ConduitTradeSizeReadsANameWithItsUnitOrADotInACommaCulture()
        {
            // The unit suffix is stripped and the half inch comes back in feet, compared to 9
            // decimals.
            Assert.Equal(0.5 / 12, ConduitSize.EstimateTradeSize("1/2 in", 0), 9);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // German culture uses a comma as its decimal separator, yet "2.5" must still parse as
            // 2.5. The finally block restores the culture for later tests.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { Assert.Equal(2.5 / 12, ConduitSize.EstimateTradeSize("2.5\"", 0), 9); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void BendRadiusOfAThreeQuarterInchConduitIsInches()
        {
            // 4·0.75 in + 2.5 in = 5.5 in, stored in feet
            Assert.Equal(5.5 / 12, ConduitSize.ConvertToRevit(0.75 / 12).BendRadius, 9);
        }

        [Fact]
        public void ASizeOnlyAnotherStandardHasIsAddedToTheTargetStandard()
        {
            // EMT gets only a 1/2 size and PVC only a 1 size, so 1/2 exists in another standard
            // but not in PVC.
            var doc = new Autodesk.Revit.DB.Document(new Autodesk.Revit.ApplicationServices.Application("2026"), "Conduits");
            var settings = Autodesk.Revit.DB.Electrical.ConduitSizeSettings.GetConduitSizeSettings(doc);
            using (var t = new Autodesk.Revit.DB.Transaction(doc, "Standards"))
            {
                t.Start();
                settings.AddSize("EMT", ConduitSize.ConvertToRevit(0.5 / 12));
                settings.AddSize("PVC", ConduitSize.ConvertToRevit(1.0 / 12));
                t.Commit();
            }
            // Adding 1/2 to PVC must succeed and leave PVC with two sizes.
            Assert.True(new ConduitGroupsAndSizes(doc, false).AddSizeToRevit("PVC", new ConduitSize { Name = "1/2", RevitTradeSize = 0.5 / 12 }));
            Assert.Contains(settings, kvp => kvp.Key == "PVC" && System.Linq.Enumerable.Count(kvp.Value) == 2);
        }
    }
}
