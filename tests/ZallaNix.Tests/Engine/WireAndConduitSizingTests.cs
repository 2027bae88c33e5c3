using Xunit;

namespace ZallaNix.Tests.Engine
{
    /// <summary>Wire ampacity rows, the ambient temperature rule and conduit trade sizes.</summary>
    public class WireAndConduitSizingTests
    {
        [Fact]
        public void AmpacityKeyJoinsAmpsAndDescription()
        {
            // The key is the amps and the description joined by a space.
            Assert.Equal("225 Main", WireAmpacity.sxWireAmpacity(225, "Main"));
            // An empty description leaves only the amps, with no trailing space.
            Assert.Equal("225", WireAmpacity.sxWireAmpacity(225, ""));
        }

        [Fact]
        public void AmpacityRowsSortByAmpsThenSortOrder()
        {
            var a = new WireAmpacity { iAmpacity = 100, iSortOrder = 2 };
            var b = new WireAmpacity { iAmpacity = 100, iSortOrder = 1 };
            var c = new WireAmpacity { iAmpacity = 60, iSortOrder = 9 };
            // With equal amps the sort order decides: 2 sorts after 1.
            Assert.Equal(1, WireAmpacity.Compare(a, b));
            // Amps decide first: 100 sorts after 60 even though c's sort order of 9 is higher.
            Assert.Equal(1, WireAmpacity.Compare(a, c));
            Assert.Equal(-1, WireAmpacity.Compare(c, b));
        }

        [Fact]
        public void ThirtyDegreesWithoutDoubleNeutralNeedsNoCorrection()
        {
            // The index must come back unchanged: 30 degrees with this option set calls for no
            // correction.
            int ix = 7;
            var options = new Circuit.WireAmpacityConvertOptions { iAmbientTemp = 1, dAmbientTemp = 30, iPoles = 3 };
            Assert.True(Circuit.getAmbientTempWireSize(null, 100, options, ref ix));
            Assert.Equal(7, ix);
        }

        [Fact]
        public void ConduitTradeSizeRoundsTheAreaDiameterToAQuarterInch()
        {
            // diameter = 2·sqrt(0.44/π) = 0.7485, nearest quarter inch 0.75
            Assert.Equal(0.75, ConduitSize.EstimateTradeSizeFromArea(0.44));
            // An area of π gives radius 1, so the diameter is exactly 2.0.
            Assert.Equal(2.0, ConduitSize.EstimateTradeSizeFromArea(System.Math.PI));
            // The reverse is a square, not a circle: 0.75² = 0.5625.
            Assert.Equal(0.5625, ConduitSize.GetAreaFromNominal(0.75));
        }

        [Fact]
        public void ConduitTradeSizeReadsANameWithItsUnitOrADotInACommaCulture()
        {
            // The name's inch unit is read and the size comes back in feet: 0.5 / 12.
            Assert.Equal(0.5 / 12, ConduitSize.EstimateTradeSize("1/2 in", 0), 9);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so this checks that "2.5" still reads
            // as 2.5. The culture is restored in finally so later tests do not run under it.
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
            var doc = new Autodesk.Revit.DB.Document(new Autodesk.Revit.ApplicationServices.Application("2026"), "Conduits");
            var settings = Autodesk.Revit.DB.Electrical.ConduitSizeSettings.GetConduitSizeSettings(doc);
            // Adding sizes changes the document, so it needs a started transaction.
            using (var t = new Autodesk.Revit.DB.Transaction(doc, "Standards"))
            {
                t.Start();
                settings.AddSize("EMT", ConduitSize.ConvertToRevit(0.5 / 12));
                settings.AddSize("PVC", ConduitSize.ConvertToRevit(1.0 / 12));
                t.Commit();
            }
            // PVC has only 1 inch and EMT has 1/2 inch. Adding 1/2 to PVC should leave PVC with
            // two sizes.
            Assert.True(new ConduitGroupsAndSizes(doc, false).AddSizeToRevit("PVC", new ConduitSize { Name = "1/2", RevitTradeSize = 0.5 / 12 }));
            Assert.Contains(settings, kvp => kvp.Key == "PVC" && System.Linq.Enumerable.Count(kvp.Value) == 2);
        }
    }
}
