using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.MCP;
using ZallaNix.MCP.Tools;

namespace ZallaNix.Tests.Mcp
{
    /// <summary>The unit context every MCP tool reads and writes through: the document's length unit, paper units, quantities.</summary>
    public class McpUnitsTests
    {
        private static Document Doc(bool metric)
        {
            var doc = new Document(new Application("2026"), metric ? "Metric" : "Imperial");
            if (metric)
            {
                Units units = doc.GetUnits();
                foreach (ForgeTypeId spec in new[] { SpecTypeId.Length, SpecTypeId.PipeSize })
                {
                    FormatOptions fo = units.GetFormatOptions(spec);
                    fo.SetUnitTypeId(spec == SpecTypeId.Length ? UnitTypeId.Meters : UnitTypeId.Millimeters);
                    units.SetFormatOptions(spec, fo);
                }
                using (var t = new Transaction(doc, "Metric units"))
                {
                    t.Start();
                    doc.SetUnits(units);
                    t.Commit();
                }
            }
            return doc;
        }

        // Runs the work as a request bound to the document, the way the dispatcher does.
        private static JObject InCall(Document doc, Func<JObject> work)
        {
            using (McpUnits.Begin(null, McpUnits.CaptureCall()))
            {
                McpUnits.Bind(doc);
                JObject result = work();
                McpUnits.AttachReport(result);
                return result;
            }
        }

        [Fact]
        public void LengthsFollowTheDocumentAndAreReported()
        {
            JObject metric = InCall(Doc(true), () =>
            {
                var o = new JObject { ["read"] = McpUnits.ReadLength(1.2, "x"), ["symbol"] = McpUnits.LengthSymbol };
                McpUnits.SetNamedLength(o, "distance", 1 / 0.3048);
                return o;
            });
            Assert.Equal(1.2 / 0.3048, (double)metric["read"], 9);
            Assert.Equal("m", (string)metric["symbol"]);
            Assert.Equal(1.0, (double)metric["distanceMeters"], 9);
            Assert.Equal("m", (string)metric["unitsApplied"]["length"]);

            JObject imperial = InCall(Doc(false), () => new JObject { ["read"] = McpUnits.ReadLength("1200 mm", "x") });
            Assert.Equal(1.2 / 0.3048, (double)imperial["read"], 9);
            Assert.Null(imperial["unitsApplied"]);   // a value with its own unit uses no document unit
        }

        [Theory]
        [InlineData("10 ft", 10)]
        [InlineData("3'-6\"", 3.5)]
        [InlineData("1 1/2 in", 0.125)]
        [InlineData("3/4\"", 0.0625)]
        [InlineData("-2 feet", -2)]
        [InlineData("1 m 50 cm", 1.5 / 0.3048)]
        public void LengthTextCarriesItsUnit(string text, double feet)
        {
            Assert.True(McpUnits.TryParseLengthText(text, out double ft));
            Assert.Equal(feet, ft, 9);
        }

        [Theory]
        [InlineData("5")]
        [InlineData("10 furlongs")]
        [InlineData("2/0 in")]
        [InlineData("ft")]
        public void TextWithoutALengthUnitIsNoLength(string text)
        {
            Assert.False(McpUnits.TryParseLengthText(text, out _));
        }

        [Fact]
        public void ALengthThatDoesNotReadIsRefused()
        {
            var ex = Assert.Throws<McpException>(() => InCall(Doc(false), () => new JObject { ["v"] = McpUnits.ReadLength("tall", "height") }));
            Assert.Equal(-32602, ex.Code);
            Assert.Equal("InvalidLength", (string)ex.ErrorData["kind"]);
        }

        [Fact]
        public void NumbersAreBareAndInvariant()
        {
            Assert.True(McpUnits.TryParseBareNumber("1.5e3", out double d) && d == 1500);
            Assert.False(McpUnits.TryParseBareNumber("1,5", out _));
            Assert.True(McpUnits.LooksLikeNumber("1,5"));
            Assert.True(McpUnits.LooksLikeNumber("20in"));
            Assert.False(McpUnits.LooksLikeNumber("Custom"));
            Assert.True(McpUnits.TryReadFieldNumber("12 ft", "ft", out double n) && n == 12);
            Assert.True(McpUnits.TryReadFieldNumber("6 in", "ft", out n) && n == 0.5);
            Assert.False(McpUnits.TryReadFieldNumber("12 A", "ft", out _));
        }

        [Fact]
        public void PaperSizesUseInchesOrMillimetres()
        {
            JObject o = InCall(Doc(true), () =>
            {
                var r = new JObject();
                McpUnits.SetPaper(r, "width", 1);
                r["read"] = McpUnits.ReadPaper(new JObject { ["heightMm"] = 12.7 }, "height");
                return r;
            });
            Assert.Equal(25.4, (double)o["widthMm"], 9);
            Assert.Equal(0.5, (double)o["read"], 9);

            var ex = Assert.Throws<McpException>(() => McpUnits.ReadPaper(new JObject { ["widthInches"] = 1, ["widthMm"] = 25 }, "width"));
            Assert.Equal("ConflictingFields", (string)ex.ErrorData["kind"]);
        }

        [Fact]
        public void QuantitiesReadBareNumbersInTheReportingUnit()
        {
            Document doc = Doc(true);
            JObject o = InCall(doc, () => new JObject
            {
                ["bare"] = McpUnits.ParseQuantity(doc, SpecTypeId.PipeSize, "150", "size", out string unit),
                ["unit"] = unit,
                ["withUnit"] = McpUnits.ParseQuantity(doc, SpecTypeId.PipeSize, "6 in", "size", out _),
                ["size"] = McpUnits.Size(SpecTypeId.PipeSize, 0.5),
            });
            Assert.Equal(150 / 304.8, (double)o["bare"], 9);
            Assert.Equal("mm", (string)o["unit"]);
            Assert.Equal(0.5, (double)o["withUnit"], 9);
            Assert.Equal(152.4, (double)o["size"]["value"], 6);
            Assert.Equal("mm", (string)o["size"]["unit"]);
        }
    }
}
