/*
 * Calls ToolManifest's private static builders (TitleFor, Entry, Op, OpEntry) by reflection and
 * checks the JObjects they return.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.MCP;

namespace ZallaNix.Tests.Mcp
{
    /// <summary>The helpers every manifest entry is built with: titles, the gate marker, timeouts, idempotence.</summary>
    public class ToolManifestTests
    {
        /// <summary>
        /// The lookup is by name only, among non-public static methods; null arguments are passed
        /// through to Invoke as they are.
        /// </summary>
        private static object Call(string name, params object[] args) =>
            typeof(ToolManifest).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        private static JObject Schema() => new JObject { ["type"] = "object", ["properties"] = new JObject() };

        [Theory]
        [InlineData("list_circuits", "List Circuits")]
        [InlineData("describe_ocp__kva_ids", "Describe OCP kVA IDs")]
        [InlineData("zoom_3d_view", "Zoom 3D View")]
        public void TitlesCapitaliseWordsAndKeepFixedSpellings(string name, string title)
        {
            // The double underscore in describe_ocp__kva_ids still gives single spaces, and OCP,
            // kVA, IDs and 3D keep their own spelling instead of being capitalised word by word.
            Assert.Equal(title, Call("TitleFor", name));
        }

        [Fact]
        public void EntriesCarryGateAndTimeoutOnlyWhenGiven()
        {
            // The arguments are positional: name, description, two flags, input schema, timeout, a
            // null, then the gate. A zero timeout and the None gate leave both keys out.
            var plain = (JObject)Call("Entry", "rename_level", "d", false, false, Schema(), 0d, null, ToolManifest.ToolGate.None);
            Assert.Null(plain["_gate"]);
            Assert.Null(plain["timeoutSeconds"]);
            Assert.False((bool)plain["idempotent"]);
            Assert.Equal("Rename Level", (string)plain["title"]);

            // Here the second flag is true and the entry comes out idempotent; the timeout of 120
            // and the Dangerous gate both appear.
            var gated = (JObject)Call("Entry", "close_revit", "d", false, true, Schema(), 120d, null, ToolManifest.ToolGate.Dangerous);
            // The Dangerous gate is written as the number 1 under _gate.
            Assert.Equal(1, (int)gated["_gate"]);
            Assert.Equal(120d, (double)gated["timeoutSeconds"]);
            Assert.True((bool)gated["idempotent"]);   // listed as safe to repeat
        }

        [Fact]
        public void CombinedToolsTakeTheLongestOpTimeout()
        {
            JObject Op(string name, double timeout) => (JObject)Call("Op", name, "s", Schema(), null, timeout);
            // The null in the op list is dropped, so two ops remain; the entry takes the longest
            // timeout, 90 rather than 30.
            var entry = (JObject)Call("OpEntry", "edit_views", "d", false, false, new JObject(),
                new[] { Op("edit", 30), Op("create", 90), null });
            Assert.Equal(90d, (double)entry["timeoutSeconds"]);
            var ops = (JArray)entry["_ops"];
            Assert.Equal(2, ops.Count);
            Assert.True((bool)ops[0]["idempotent"]);    // edit_views.edit is listed
            Assert.Null(ops[1]["idempotent"]);           // a create repeated would duplicate
            // The op itself keeps no timeoutSeconds once it is merged into the entry.
            Assert.Null(ops[0]["timeoutSeconds"]);
            // The op enum lists help after the given ops even though no help op was passed.
            Assert.Equal(new[] { "edit", "create", "help" }, ((JArray)entry["inputSchema"]["properties"]["op"]["enum"]).ToObject<string[]>());
        }
    }
}
