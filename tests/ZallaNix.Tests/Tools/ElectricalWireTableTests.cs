using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>The product's wire sizing tables: edit_wire_settings and the list tools that read them back.</summary>
    [Collection("Revit")]
    public class ElectricalWireTableTests
    {
        private static async Task<JToken> Ok(string method, string args)
        {
            var answer = await RevitSession.Ask(method, args);
            Assert.True(answer["error"] == null, answer.ToString());
            return answer["result"];
        }

        private static Task<JToken> Edit(string args) => Ok("edit_wire_settings", args);

        private static async Task<JToken> Refused(string args)
        {
            var error = (await RevitSession.Ask("edit_wire_settings", args))["error"];
            Assert.NotNull(error);
            return error;
        }

        /// <summary>A set-up project with wire size #12 (group Copper), conduit group EMT and sizing option 1, active.</summary>
        private static async Task<RevitSession> Tables()
        {
            var revit = new RevitSession("Tables " + Guid.NewGuid());
            revit.Fill(doc => ElectricalSchemas.SetIsDMERTProject(doc, true));
            await Edit("""{"op":"wire_sizes","action":"addGroup","group":"Copper"}""");
            await Edit("""{"op":"wire_sizes","action":"addSize","group":"Copper","name":"#12","areaSquareInches":0.0133,"conductorAreaCircularMils":6530}""");
            await Edit("""{"op":"conduit_sizes","action":"addGroup","group":"EMT"}""");
            await Edit("""{"op":"sizing_options","action":"add","name":"NEC 75C"}""");
            await Edit("""{"op":"sizing_options","action":"setActive","sizingOptionId":1}""");
            return revit;
        }

        private static Task<JToken> AddAmpacity(int amps, string description) =>
            Edit($$"""{"op":"add_ampacity","breakerAmps":{{amps}},"wireSize":"#12","description":"{{description}}","conduitSizeGroup":"EMT"}""");

        private static async Task<JToken> Row(int ampacityId) =>
            (await Ok("list_wire_ampacities", """{"detail":"complete"}"""))["ampacities"].Single(a => (int)a["ampacityId"] == ampacityId);

        [Fact]
        public async Task WireSizesOpAddsSizesThatListWireSizesReads()
        {
            using var revit = await Tables();
            await Edit("""{"op":"wire_sizes","action":"editSize","wireSizeId":1,"areaSquareInches":0.02}""");

            var group = (await Ok("list_wire_sizes", "{}"))["groups"].Single();
            Assert.Equal("Copper", (string)group["name"]);
            var size = group["wireSizes"].Single();
            Assert.Equal(("#12", 0.02, 6530d), ((string)size["name"], (double)size["areaSquareInches"], (double)size["conductorAreaCircularMils"]));
        }

        [Fact]
        public async Task WireSizesOpRefusesTheReservedNameAndADuplicateGroup()
        {
            using var revit = await Tables();

            var reserved = await Refused("""{"op":"wire_sizes","action":"addSize","group":"Copper","name":"None","areaSquareInches":1,"conductorAreaCircularMils":1}""");
            Assert.Equal("ReservedWireSizeName", (string)reserved["data"]["kind"]);
            var duplicate = await Refused("""{"op":"wire_sizes","action":"addGroup","group":"copper"}""");
            Assert.Equal("DuplicateGroupName", (string)duplicate["data"]["kind"]);
            Assert.Single((await Ok("list_wire_sizes", "{}"))["groups"].Single()["wireSizes"]);
        }

        [Fact]
        public async Task ConduitSizesOpAddsASizeToItsGroup()
        {
            using var revit = await Tables();
            await Edit("""{"op":"conduit_sizes","action":"addSize","group":"EMT","name":"3/4\"","areaSquareInches":0.533}""");

            var size = (await Ok("list_conduit_sizes", "{}"))["groups"].Single()["conduitSizes"].Single();
            Assert.Equal(("3/4\"", 0.533, true), ((string)size["name"], (double)size["areaSquareInches"], (bool)size["isStandard"]));
        }

        [Fact]
        public async Task SizingOptionsOpRenamesAndActivatesAnOption()
        {
            using var revit = await Tables();
            await Edit("""{"op":"sizing_options","action":"add","name":"NEC 60C"}""");
            await Edit("""{"op":"sizing_options","action":"rename","sizingOptionId":2,"newName":"NEC 90C"}""");
            await Edit("""{"op":"sizing_options","action":"setActive","sizingOptionId":2}""");

            var listed = await Ok("list_wire_ampacities", "{}");
            Assert.Equal(2, (int)listed["activeSizingOptionId"]);
            Assert.Equal(new[] { "NEC 75C", "NEC 90C" }, listed["sizingOptions"].Select(o => (string)o["name"]));
        }

        [Fact]
        public async Task AddAmpacityAddsAKeyedRowWithNoStandardTicks()
        {
            using var revit = await Tables();
            await AddAmpacity(20, "Cu");

            var row = await Row(1);
            Assert.Equal(("20 Cu", "#12", "EMT", 20), ((string)row["key"], (string)row["wireSize"], (string)row["conduitSizeGroup"], (int)row["wireAmpacityAmps"]));
            var standard = row["standards"].Single();
            Assert.Equal(1, (int)standard["sizingOptionId"]);
            Assert.False((bool)standard["branchCircuit"] || (bool)standard["equipment"] || (bool)standard["feeder"]);

            var duplicate = await Refused("""{"op":"add_ampacity","breakerAmps":20,"wireSize":"#12","description":"cu","conduitSizeGroup":"EMT"}""");
            Assert.Equal("DuplicateWireAmpacity", (string)duplicate["data"]["kind"]);
        }

        [Fact]
        public async Task EditAmpacityMovesOnlyTheGivenFields()
        {
            using var revit = await Tables();
            await AddAmpacity(20, "Cu");
            await Edit("""{"op":"edit_ampacity","ampacityId":1,"wireAmpacityAmps":25,"tempRatingC":90}""");

            var row = await Row(1);
            Assert.Equal((25, 90, 20, "#12"), ((int)row["wireAmpacityAmps"], (int)row["tempRatingC"], (int)row["breakerAmps"], (string)row["wireSize"]));
        }

        [Fact]
        public async Task MoveAmpacitySwapsRowsOfOneBreakerTripOnly()
        {
            using var revit = await Tables();
            await AddAmpacity(20, "Cu");
            await AddAmpacity(20, "Al");
            await AddAmpacity(30, "Cu");
            await Edit("""{"op":"move_ampacity","ampacityId":2,"direction":"up"}""");

            var order = (await Ok("list_wire_ampacities", "{}"))["ampacities"].Select(a => (string)a["key"]);
            Assert.Equal(new[] { "20 Al", "20 Cu", "30 Cu" }, order);
            var crossing = await Refused("""{"op":"move_ampacity","ampacityId":3,"direction":"up"}""");
            Assert.Equal("MoveCrossesBreakerTrip", (string)crossing["data"]["kind"]);
        }

        [Fact]
        public async Task AmpacityStandardTickMovesOffTheTripsOtherRow()
        {
            using var revit = await Tables();
            await AddAmpacity(20, "Cu");
            await AddAmpacity(20, "Al");
            await Edit("""{"op":"ampacity_standard","ampacityId":1,"branchCircuit":true,"feeder":true}""");
            await Edit("""{"op":"ampacity_standard","ampacityId":2,"branchCircuit":true}""");

            var first = (await Row(1))["standards"].Single();
            var second = (await Row(2))["standards"].Single();
            Assert.Equal((false, true), ((bool)first["branchCircuit"], (bool)first["feeder"]));
            Assert.Equal((true, false), ((bool)second["branchCircuit"], (bool)second["feeder"]));
        }

        [Fact]
        public async Task ListTransformerOcpSizesReadsTheStoredTable()
        {
            using var revit = new RevitSession("Tables " + Guid.NewGuid());
            revit.Fill(doc =>
            {
                ElectricalSchemas.SetIsDMERTProject(doc, true);
                Schema groups = ElectricalSchemas.GetXfmrSizeGroupSchema(), sizes = ElectricalSchemas.GetXfmrSizeSchema();
                var group = new Entity(groups);
                group.Set("sxXfmrSizeGroup", (IDictionary<string, int>)new Dictionary<string, int> { ["480"] = 0 });
                group.Set("sVoltage", (IDictionary<int, string>)new Dictionary<int, string> { [0] = "480" });
                var size = new Entity(sizes);
                size.Set("sxXfmrSize", (IDictionary<string, int>)new Dictionary<string, int> { ["480:45"] = 1 });
                size.Set("sxXfmrSizeGroup", (IDictionary<int, string>)new Dictionary<int, string> { [1] = "480" });
                size.Set(sizes.GetField("dkVA"), (IDictionary<int, double>)new Dictionary<int, double> { [1] = 45 }, UnitTypeId.Custom);
                size.Set("iOcpOne", (IDictionary<int, int>)new Dictionary<int, int> { [1] = 0 });
                size.Set("iOcpThree", (IDictionary<int, int>)new Dictionary<int, int> { [1] = 70 });
                var storage = ElementInfo.GetDocumentDataStorage(doc);
                storage.SetEntity(group);
                storage.SetEntity(size);
                return 0;
            });

            var voltage = (await Ok("list_transformer_ocp_sizes", "{}"))["voltages"].Single();
            Assert.Equal(480, (int)voltage["voltageVolts"]);
            var row = voltage["sizes"].Single();
            Assert.Equal((45d, 70), ((double)row["kva"], (int)row["ocpThreePhaseAmps"]));
            Assert.Equal(JTokenType.Null, row["ocpSinglePhaseAmps"].Type); // 0 is N/A
            var missing = (await RevitSession.Ask("list_transformer_ocp_sizes", """{"voltageVolts":208}"""))["error"];
            Assert.Equal("TransformerVoltageNotFound", (string)missing["data"]["kind"]);
        }
    }
}
