using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.MCP;
using ZallaNix.MCP.Tools;

namespace ZallaNix.Tests.Mcp
{
    /// <summary>Tool arguments and the -32602 errors (with their kinds) a malformed one gets.</summary>
    public class ArgParseTests
    {
        private static string KindOf(Action read)
        {
            var ex = Assert.Throws<McpException>(read);
            Assert.Equal(-32602, ex.Code);
            return (string)ex.ErrorData["kind"];
        }

        [Fact]
        public void IdListsReadIntegersAndIntegerStrings()
        {
            Assert.Equal(new long[] { 1, 2 }, ArgParse.ReadIdList(JToken.Parse("[1, \"2\"]")));
            Assert.Empty(ArgParse.ReadIdList(null));
            Assert.Equal("InvalidElementId", KindOf(() => ArgParse.ReadIdList(JObject.Parse("{\"ids\": [1.5]}")["ids"])));
            Assert.Equal("MissingField", KindOf(() => ArgParse.RequireElementIds(JObject.Parse("{\"elementIds\": []}"), "elementIds")));
        }

        [Fact]
        public void PointsReadLengthsAndDefaultTheirZ()
        {
            XYZ p = ArgParse.ReadPoint(JObject.Parse("{\"x\": 1, \"y\": \"6 in\"}"), "location", true, 3.0);
            Assert.Equal(new[] { 1.0, 0.5, 3.0 }, new[] { p.X, p.Y, p.Z });
            Assert.Null(ArgParse.ReadPoint(null, "location", required: false));
            Assert.Equal("MissingField", KindOf(() => ArgParse.ReadPoint(null, "location")));
            Assert.Equal("InvalidPoint", KindOf(() => ArgParse.ReadPoint(new JArray(1, 2), "location")));
            Assert.Equal("MissingField", KindOf(() => ArgParse.ReadPoint(JObject.Parse("{\"x\": 1, \"y\": 2}"), "p", allowMissingZ: false)));
            Assert.Equal("UnknownField", KindOf(() => ArgParse.ReadPoint(JObject.Parse("{\"x\": 1, \"y\": 2, \"X\": 3}"), "p", qualityChecks: true)));
            Assert.Equal("ZeroVector", KindOf(() => ArgParse.ReadVector(JObject.Parse("{\"x\": 0, \"y\": 0}"), "axis")));
            Assert.NotNull(ArgParse.ReadVector(JObject.Parse("{\"x\": 0, \"y\": 0}"), "move", allowZero: true));
        }

        [Fact]
        public void MaxResultsIsACountOrAll()
        {
            Assert.Equal(50, ArgParse.ReadMaxResults(new JObject(), 50));
            Assert.Equal(int.MaxValue, ArgParse.ReadMaxResults(JObject.Parse("{\"maxResults\": \"All\"}")));
            Assert.Equal(0, ArgParse.ReadMaxResults(JObject.Parse("{\"maxResults\": 0}")));
            Assert.Equal("InvalidMaxResults", KindOf(() => ArgParse.ReadMaxResults(JObject.Parse("{\"maxResults\": -1}"))));
        }

        [Fact]
        public void NamedLengthsTakeOneOfTheirThreeForms()
        {
            Assert.Equal(4.0, ArgParse.ReadNamedLength(JObject.Parse("{\"heightFeet\": 4}"), "height"));
            Assert.Equal(1.2 / 0.3048, ArgParse.ReadNamedLength(JObject.Parse("{\"heightMeters\": 1.2}"), "height").Value, 9);
            Assert.Equal(4.0, ArgParse.ReadNamedLength(JObject.Parse("{\"height\": \"48 in\"}"), "height").Value, 9);
            Assert.Null(ArgParse.ReadNamedLength(new JObject(), "height"));
            Assert.Equal("ConflictingFields", KindOf(() => ArgParse.ReadNamedLength(JObject.Parse("{\"heightFeet\": 4, \"height\": 4}"), "height")));
        }

        [Fact]
        public void AnglesNameTheirUnit()
        {
            Assert.Equal(Math.PI / 2, ArgParse.ReadAngleRadians(JObject.Parse("{\"angleDegrees\": 90}"), "angleDegrees", "angleRadians").Value, 12);
            Assert.Null(ArgParse.ReadAngleRadians(new JObject(), "angleDegrees", "angleRadians"));
            Assert.Equal("AngleLooksLikeDegrees", KindOf(() => ArgParse.ReadAngleRadians(JObject.Parse("{\"angleRadians\": 90}"), "angleDegrees", "angleRadians")));
            Assert.Equal("ConflictingFields", KindOf(() => ArgParse.ReadAngleRadians(JObject.Parse("{\"angleRadians\": 1, \"angleDegrees\": 1}"), "angleDegrees", "angleRadians")));
            Assert.Equal("UnitlessAngle", KindOf(() => ArgParse.RejectUnitlessAngle(JObject.Parse("{\"angle\": 90}"), "angle", "angleDegrees", "angleRadians")));
        }

        [Fact]
        public void TruncationIsMarkedOnlyWhenTheListIsCut()
        {
            var cut = new JObject();
            ArgParse.AttachTruncation(cut, 10, 3, "Narrow it.");
            Assert.True((bool)cut["truncated"]);
            Assert.Equal("10 matched; the first 3 are listed. Narrow it.", (string)cut["truncatedNote"]);
            var whole = new JObject();
            ArgParse.AttachTruncation(whole, 3, 3, "Narrow it.");
            Assert.Null(whole["truncated"]);
        }
    }
}
