/*
 * Drives the circuit and wire tools through RevitSession.Ask against a new project per test, each
 * built by ElectricalModel.Build with one panel, LP-1, feeding circuit 1 of two receptacles, plus
 * a floor plan. Each test reads either the response's result or its error and checks it against
 * the ids the model recorded. Two tests also check what is left in the document afterwards. Wires
 * are added straight through the Revit API inside revit.Fill before the tool is asked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Circuits and wires: query_circuits, list_wires, edit_circuits.</summary>
    [Collection("Revit")]
    public class ElectricalCircuitTests
    {
        /// <summary>
        /// Returns the whole response, so each test picks its own "result" or "error" member.
        /// </summary>
        private static Task<JObject> Ask(string method, string args) => RevitSession.Ask(method, args);

        [Fact]
        public async Task QueryCircuitsListsThePanelsCircuitWithItsDevices()
        {
            // The GUID gives each test's project its own name.
            using var revit = new RevitSession("Circuits " + Guid.NewGuid());
            var m = ElectricalModel.Build(revit);

            var c = (await Ask("query_circuits", $$"""{"panelId":{{m.Panel}},"detail":"complete"}"""))["result"]["circuits"].Single();
            Assert.Equal(m.Circuit, (long)c["circuitId"]);
            Assert.Equal("LP-1", (string)c["panelName"]);
            Assert.Equal("1", (string)c["circuitNumber"]);
            // Devices come back in the order the model added them to the circuit: Device1, then
            // Device2.
            Assert.Equal(new[] { m.Device1, m.Device2 }, c["elementIds"].Select(t => (long)t));
        }

        [Fact]
        public async Task QueryCircuitsGroupsByDeviceAndRefusesMixedSelectors()
        {
            using var revit = new RevitSession("Circuits " + Guid.NewGuid());
            var m = ElectricalModel.Build(revit);

            // 9999 names no element. It yields a byDevice entry with found false and is listed
            // again under notFoundDeviceIds, while byDevice keeps the order of the request.
            var r = (await Ask("query_circuits", $$"""{"deviceIds":[{{m.Device2}},9999]}"""))["result"];
            Assert.Equal(m.Circuit, (long)r["byDevice"][0]["circuits"].Single()["circuitId"]);
            Assert.False((bool)r["byDevice"][1]["found"]);
            Assert.Equal(9999, (long)r["notFoundDeviceIds"].Single());

            // Device ids and a circuit id together are refused with -32602, JSON-RPC's
            // invalid-params code, and the kind ConflictingSelectors.
            var mixed = (await Ask("query_circuits", $$"""{"deviceIds":[{{m.Device2}}],"circuitId":{{m.Circuit}}}"""))["error"];
            Assert.Equal(-32602, (int)mixed["code"]);
            Assert.Equal("ConflictingSelectors", (string)mixed["data"]["kind"]);
        }

        [Fact]
        public async Task ListWiresGroupsTheWiresOfAView()
        {
            using var revit = new RevitSession("Wires " + Guid.NewGuid());
            var m = ElectricalModel.Build(revit);
            // The wire has no type (InvalidElementId) and joins no circuit; it runs as an arc
            // through three points in the plan.
            long wire = revit.Fill(doc => Wire.Create(doc, ElementId.InvalidElementId, new ElementId(m.Plan), WiringType.Arc,
                new[] { new XYZ(10, 0, 0), new XYZ(15, 3, 0), new XYZ(20, 0, 0) }, null, null).Id.Value);

            var r = (await Ask("list_wires", $$"""{"viewId":{{m.Plan}}}"""))["result"];
            Assert.Equal(1, (int)r["wireCount"]);
            var row = r["circuits"].Single();
            // A wire on no circuit is grouped under a row whose circuitId is JSON null.
            Assert.Equal(JTokenType.Null, row["circuitId"].Type);
            Assert.Equal(wire, (long)row["views"].Single()["wireIds"].Single());
        }

        [Fact]
        public async Task CreatingACircuitRefusesADeviceWithoutAnElectricalConnector()
        {
            using var revit = new RevitSession("Circuits " + Guid.NewGuid());
            var m = ElectricalModel.Build(revit);

            // The receptacle family from ElectricalModel.Symbol is given only a category and a
            // type, and the tool refuses it with NoConnector.
            var error = (await Ask("edit_circuits", $$"""{"op":"create","elementIds":[{{m.Device1}}]}"""))["error"];
            Assert.Equal("NoConnector", (string)error["data"]["kind"]);
            // Only the model's own circuit exists afterwards, so the refusal left no new circuit
            // behind.
            Assert.Single(new FilteredElementCollector(revit.Document).OfClass(typeof(ElectricalSystem)));
        }

        [Fact]
        public async Task ListWiresOfCircuitIdsThatNameNothingListsNoWire()
        {
            using var revit = new RevitSession("Wires " + Guid.NewGuid());
            var m = ElectricalModel.Build(revit);
            revit.Fill(doc => Wire.Create(doc, ElementId.InvalidElementId, new ElementId(m.Plan), WiringType.Arc,
                new[] { new XYZ(10, 0, 0), new XYZ(15, 3, 0), new XYZ(20, 0, 0) }, null, null));

            // A circuit-id filter that matches nothing yields zero wires rather than every wire,
            // even though the plan holds one.
            var r = (await Ask("list_wires", """{"circuitIds":[9999]}"""))["result"];
            Assert.Equal(0, (int)r["wireCount"]);
        }
    }
}
