/*
 * Exercises edit_wire_settings against the product's wire tables and reads each change back
 * through the list tools. Each test starts from Tables, which marks a new project and makes a
 * first product call so the default tables exist. Edits then go through Edit, which expects a
 * result, or Refused, which expects an error. AddAmpacity always adds a 65 A row on wire size #12
 * in conduit group EMT, a trip the defaults have no row for, so the rows a test adds are the only
 * ones at 65 A. Two tests write extensible storage directly to set up stored tables before asking
 * the tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;

namespace ZallaNix.Tests.Tools
{
    /// <summary>The product's wire sizing tables: edit_wire_settings and the list tools that read them back.</summary>
    [Collection("Revit")]
    public class ElectricalWireTableTests
    {
        /// <summary>
        /// Ok comes from the static import of RevitSession and gives back the response's result.
        /// </summary>
        private static Task<JToken> Edit(string args) => Ok("edit_wire_settings", args);

        /// <summary>
        /// Asks directly so that the error can be read; Assert.NotNull fails the test if the tool
        /// applied the edit instead.
        /// </summary>
        private static async Task<JToken> Refused(string args)
        {
            var error = (await RevitSession.Ask("edit_wire_settings", args))["error"];
            Assert.NotNull(error);
            return error;
        }

        /// <summary>A project configured by its first product call, so it holds the product's default tables
        /// (wire size #12, conduit group EMT, three sizing options with the first active, no 65 A row).</summary>
        private static async Task<RevitSession> Tables()
        {
            // Made outside a using because it is returned to the caller, who disposes it; only a
            // failure here has to dispose it before rethrowing.
            var revit = new RevitSession("Tables " + Guid.NewGuid());
            try
            {
                revit.Fill(doc => ElectricalSchemas.SetIsDMERTProject(doc, true));
                // This first product call is what writes the default tables the tests rely on; its
                // result is not used.
                await Ok("list_wire_sizes", "{}");
                return revit;
            }
            catch
            {
                revit.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The row's key is the breaker amps plus the description, so "65" and "Cu" give "65 Cu";
        /// ampacityId is read from the applied part of the result.
        /// </summary>
        private static async Task<int> AddAmpacity(string description) =>
            (int)(await Edit($$"""{"op":"add_ampacity","breakerAmps":65,"wireSize":"#12","description":"{{description}}","conduitSizeGroup":"EMT"}"""))["applied"]["ampacityId"];

        /// <summary>
        /// Picks one row by id from the full, unfiltered list.
        /// </summary>
        private static async Task<JToken> Row(int ampacityId) =>
            (await Ok("list_wire_ampacities", "{}"))["ampacities"].Single(a => (int)a["ampacityId"] == ampacityId);

        /// <summary>
        /// Finds a group by its exact name in a list tool's groups.
        /// </summary>
        private static async Task<JToken> Group(string tool, string name) =>
            (await Ok(tool, "{}"))["groups"].Single(g => (string)g["name"] == name);

        [Fact]
        public async Task WireSizesOpAddsSizesThatListWireSizesReads()
        {
            using var revit = await Tables();
            await Edit("""{"op":"wire_sizes","action":"addGroup","group":"Copper"}""");
            // Sizes are added by group name; editSize then takes the id this add returns.
            var added = await Edit("""{"op":"wire_sizes","action":"addSize","group":"Copper","name":"#14","areaSquareInches":0.0097,"conductorAreaCircularMils":4110}""");
            await Edit($$"""{"op":"wire_sizes","action":"editSize","wireSizeId":{{added["applied"]["wireSizeId"]}},"areaSquareInches":0.02}""");

            var size = (await Group("list_wire_sizes", "Copper"))["wireSizes"].Single();
            // editSize changed only the area, from 0.0097 to 0.02; the name and the circular mils
            // keep their added values.
            Assert.Equal(("#14", 0.02, 4110d), ((string)size["name"], (double)size["areaSquareInches"], (double)size["conductorAreaCircularMils"]));
        }

        [Fact]
        public async Task WireSizesOpRefusesTheReservedNameADuplicateSizeAndADuplicateGroup()
        {
            using var revit = await Tables();
            await Edit("""{"op":"wire_sizes","action":"addGroup","group":"Copper"}""");

            // "None" is refused as a reserved size name. "#12" clashes with the default size,
            // which lies outside the new Copper group, so size names are checked across groups.
            var reserved = await Refused("""{"op":"wire_sizes","action":"addSize","group":"Copper","name":"None","areaSquareInches":1,"conductorAreaCircularMils":1}""");
            Assert.Equal("ReservedWireSizeName", (string)reserved["data"]["kind"]);
            var size = await Refused("""{"op":"wire_sizes","action":"addSize","group":"Copper","name":"#12","areaSquareInches":1,"conductorAreaCircularMils":1}""");
            Assert.Equal("DuplicateWireSizeName", (string)size["data"]["kind"]);
            // "copper" clashes with "Copper", so group names are compared ignoring case.
            var duplicate = await Refused("""{"op":"wire_sizes","action":"addGroup","group":"copper"}""");
            Assert.Equal("DuplicateGroupName", (string)duplicate["data"]["kind"]);
            // None of the refused adds reached Copper.
            Assert.Empty((await Group("list_wire_sizes", "Copper"))["wireSizes"]);
        }

        [Fact]
        public async Task SizingOptionsOpRenamesAndActivatesAnOption()
        {
            using var revit = await Tables();
            // An added option comes back with an id, which rename and setActive both take.
            int id = (int)(await Edit("""{"op":"sizing_options","action":"add","name":"NEC 60C"}"""))["applied"]["sizingOptionId"];
            await Edit($$"""{"op":"sizing_options","action":"rename","sizingOptionId":{{id}},"newName":"NEC 90C"}""");
            await Edit($$"""{"op":"sizing_options","action":"setActive","sizingOptionId":{{id}}}""");

            var listed = await Ok("list_wire_ampacities", "{}");
            // activeSizingOptionId has moved from the default first option to the new one.
            Assert.Equal(id, (int)listed["activeSizingOptionId"]);
            Assert.Equal("NEC 90C", (string)listed["sizingOptions"].Single(o => (int)o["sizingOptionId"] == id)["name"]);
        }

        [Fact]
        public async Task AddAmpacityAddsAKeyedRowWithNoStandardTicks()
        {
            using var revit = await Tables();
            var row = await Row(await AddAmpacity("Cu"));

            // Key, size and conduit group read back as added, and wireAmpacityAmps reads 65, the
            // same as breakerAmps, although the add never gave it.
            Assert.Equal(("65 Cu", "#12", "EMT", 65), ((string)row["key"], (string)row["wireSize"], (string)row["conduitSizeGroup"], (int)row["wireAmpacityAmps"]));
            // A new row carries one standards entry, for sizing option 0, with all three ticks
            // off.
            var standard = row["standards"].Single();
            Assert.Equal(0, (int)standard["sizingOptionId"]);
            Assert.False((bool)standard["branchCircuit"] || (bool)standard["equipment"] || (bool)standard["feeder"]);

            // "cu" at the same trip gives the key "65 cu", which is refused against "65 Cu", so
            // keys are compared ignoring case.
            var duplicate = await Refused("""{"op":"add_ampacity","breakerAmps":65,"wireSize":"#12","description":"cu","conduitSizeGroup":"EMT"}""");
            Assert.Equal("DuplicateWireAmpacity", (string)duplicate["data"]["kind"]);
        }

        [Fact]
        public async Task EditAmpacityMovesOnlyTheGivenFields()
        {
            using var revit = await Tables();
            int id = await AddAmpacity("Cu");
            // Only ampacity and temperature rating are sent; breaker amps and wire size must stay
            // as they were added.
            await Edit($$"""{"op":"edit_ampacity","ampacityId":{{id}},"wireAmpacityAmps":70,"tempRatingC":90}""");

            var row = await Row(id);
            Assert.Equal((70, 90, 65, "#12"), ((int)row["wireAmpacityAmps"], (int)row["tempRatingC"], (int)row["breakerAmps"], (string)row["wireSize"]));
        }

        [Fact]
        public async Task MoveAmpacitySwapsRowsOfOneBreakerTripOnly()
        {
            using var revit = await Tables();
            // Within the trip the rows keep the order they were added in, Cu then Al, until Al
            // moves up.
            await AddAmpacity("Cu");
            int al = await AddAmpacity("Al");
            await Edit($$"""{"op":"move_ampacity","ampacityId":{{al}},"direction":"up"}""");

            var order = (await Ok("list_wire_ampacities", """{"breakerAmps":65}"""))["ampacities"].Select(a => (string)a["key"]);
            Assert.Equal(new[] { "65 Al", "65 Cu" }, order);
            // Al is now the first 65 A row, so moving it up again would pass a row of another
            // trip, and that is refused.
            var crossing = await Refused($$"""{"op":"move_ampacity","ampacityId":{{al}},"direction":"up"}""");
            Assert.Equal("MoveCrossesBreakerTrip", (string)crossing["data"]["kind"]);
        }

        [Fact]
        public async Task AmpacityStandardTickMovesOffTheTripsOtherRow()
        {
            using var revit = await Tables();
            int cu = await AddAmpacity("Cu"), al = await AddAmpacity("Al");
            // Cu takes branchCircuit and feeder. Al then takes branchCircuit, which clears Cu's
            // branchCircuit tick while its feeder tick stays, so each tick is held by one row of
            // the trip.
            await Edit($$"""{"op":"ampacity_standard","ampacityId":{{cu}},"branchCircuit":true,"feeder":true}""");
            await Edit($$"""{"op":"ampacity_standard","ampacityId":{{al}},"branchCircuit":true}""");

            var first = (await Row(cu))["standards"].Single();
            var second = (await Row(al))["standards"].Single();
            Assert.Equal((false, true), ((bool)first["branchCircuit"], (bool)first["feeder"]));
            Assert.Equal((true, false), ((bool)second["branchCircuit"], (bool)second["feeder"]));
        }

        [Fact]
        public async Task ListTransformerOcpSizesReadsTheStoredTable()
        {
            using var revit = await Tables();
            revit.Fill(doc =>
            {
                // In each schema one dictionary maps a row's key to its index ("480" to 0,
                // "480:45" to 1), and the other fields map that index to a value. Size row 1
                // therefore belongs to group "480", is 45 kVA, and has 70 for three-phase and 0
                // for single-phase OCP.
                Schema groups = ElectricalSchemas.GetXfmrSizeGroupSchema(), sizes = ElectricalSchemas.GetXfmrSizeSchema();
                var group = new Entity(groups);
                group.Set("sxXfmrSizeGroup", (IDictionary<string, int>)new Dictionary<string, int> { ["480"] = 0 });
                group.Set("sVoltage", (IDictionary<int, string>)new Dictionary<int, string> { [0] = "480" });
                var size = new Entity(sizes);
                size.Set("sxXfmrSize", (IDictionary<string, int>)new Dictionary<string, int> { ["480:45"] = 1 });
                size.Set("sxXfmrSizeGroup", (IDictionary<int, string>)new Dictionary<int, string> { [1] = "480" });
                // dkVA is set through its Field with UnitTypeId.Custom, unlike the other fields,
                // which are set by name.
                size.Set(sizes.GetField("dkVA"), (IDictionary<int, double>)new Dictionary<int, double> { [1] = 45 }, UnitTypeId.Custom);
                size.Set("iOcpOne", (IDictionary<int, int>)new Dictionary<int, int> { [1] = 0 });
                size.Set("iOcpThree", (IDictionary<int, int>)new Dictionary<int, int> { [1] = 70 });
                // Both entities go on the document's data storage element, which the tool then
                // reads.
                var storage = ElementInfo.GetDocumentDataStorage(doc);
                storage.SetEntity(group);
                storage.SetEntity(size);
                // The 0 only gives the lambda a value for Fill to return.
                return 0;
            });

            var voltage = (await Ok("list_transformer_ocp_sizes", "{}"))["voltages"].Single();
            // The group key "480" reads back as the number 480, in volts.
            Assert.Equal(480, (int)voltage["voltageVolts"]);
            var row = voltage["sizes"].Single();
            Assert.Equal((45d, 70), ((double)row["kva"], (int)row["ocpThreePhaseAmps"]));
            Assert.Equal(JTokenType.Null, row["ocpSinglePhaseAmps"].Type); // 0 is N/A
            // No group is stored for 208 V, so asking for it gives an error rather than an empty
            // list.
            var missing = (await RevitSession.Ask("list_transformer_ocp_sizes", """{"voltageVolts":208}"""))["error"];
            Assert.Equal("TransformerVoltageNotFound", (string)missing["data"]["kind"]);
        }

        [Fact]
        public async Task EditSizeOfASizeWhoseGroupIsGoneListsEveryGroup()
        {
            using var revit = await Tables();
            await Edit("""{"op":"wire_sizes","action":"addGroup","group":"Copper"}""");
            int id = (int)(await Edit("""{"op":"wire_sizes","action":"addSize","group":"Copper","name":"#14","areaSquareInches":0.0097,"conductorAreaCircularMils":4110}"""))["applied"]["wireSizeId"];
            // Rewrites this size's group in the stored table to a name that no group has.
            revit.Fill(doc =>
            {
                Schema sizes = ElectricalSchemas.GetWireSizeSchema();
                var storage = ElementInfo.GetDocumentDataStorage(doc);
                var entity = storage.GetEntity(sizes);
                // The index-to-group dictionary is keyed by the wireSizeId the add returned, so
                // groups[id] is this size's group.
                var groups = entity.Get<IDictionary<int, string>>(sizes.GetField("sxWireSizeGroup"));
                groups[id] = "Gone";
                entity.Set("sxWireSizeGroup", groups);
                // The changed entity is set back on the storage element.
                storage.SetEntity(entity);
                return 0;
            });

            // editSize still finds the size by id and applies the area, and the size is returned
            // under orphanedWireSizes because its group is not listed.
            var result = await Edit($$"""{"op":"wire_sizes","action":"editSize","wireSizeId":{{id}},"areaSquareInches":0.02}""");
            Assert.Equal(0.02, (double)result["orphanedWireSizes"].Single()["areaSquareInches"]);
        }
    }
}
