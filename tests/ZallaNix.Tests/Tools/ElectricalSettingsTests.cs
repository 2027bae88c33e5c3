/*
 * Checks how the electrical settings tools read a project built by ElectricalModel.Build, and that
 * a product tool refuses a project that was never marked for the product. Voltages stored in
 * Revit's internal units come back in volts, and voltage types and systems carry the ids the model
 * recorded.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>The project's electrical settings as the tools read them, and the setup every product tool needs.</summary>
    [Collection("Revit")]
    public class ElectricalSettingsTests
    {
        private static Task<JObject> Ask(string method, string args) => RevitSession.Ask(method, args);

        [Fact]
        public async Task ListDistributionSystemsReportsVoltagesInVolts()
        {
            using var revit = new RevitSession("Settings " + Guid.NewGuid());
            var m = ElectricalModel.Build(revit);

            // Stored as 208 × Volt and 120 × Volt, the voltages read back in volts as 208 and 120.
            var ds = (await Ask("list_distribution_systems", "{}"))["result"]["distributionSystems"].Single();
            Assert.Equal(m.System208, (long)ds["id"]);
            Assert.Equal("208Y/120", (string)ds["name"]);
            Assert.Equal((3, 4), ((int)ds["phase"], (int)ds["wires"]));
            Assert.Equal((208d, 120d), ((double)ds["voltageLineToLine"], (double)ds["voltageLineToGround"]));
        }

        [Fact]
        public async Task DescribeElectricalSettingsReadsTheRequestedSections()
        {
            using var revit = new RevitSession("Settings " + Guid.NewGuid());
            var m = ElectricalModel.Build(revit);

            // Only the requested sections are returned; general was not asked for and is absent.
            var r = (await Ask("describe_electrical_settings", """{"sections":["voltages","distribution_systems"]}"""))["result"];
            Assert.Null(r["general"]);
            // Picked by id, so any other voltage types in the list don't affect the check.
            var v208 = r["voltages"].Single(v => (long)v["voltageId"] == m.Volts208);
            Assert.Equal(208d, (double)v208["volts"]);
            // The 208Y/120 system refers to this voltage type, and the type reads as in use.
            Assert.True((bool)v208["inUse"]);
            var ds = r["distributionSystems"].Single();
            // Here phase and configuration are words, where list_distribution_systems gives phase
            // as the number 3; the line-to-line voltage is given by its voltage id.
            Assert.Equal(("three", "wye"), ((string)ds["phase"], (string)ds["configuration"]));
            Assert.Equal(m.Volts208, (long)ds["lineToLine"]["voltageId"]);

            // An unknown section name is refused with -32602.
            var bad = (await Ask("describe_electrical_settings", """{"sections":["wires"]}"""))["error"];
            Assert.Equal(-32602, (int)bad["code"]);
        }

        [Fact]
        public async Task ProductToolsRefuseAProjectNeverSetUp()
        {
            // There is no ElectricalModel.Build here, so SetIsDMERTProject is never called on this
            // project.
            using var revit = new RevitSession("Plain " + Guid.NewGuid());

            var error = (await Ask("list_wire_sizes", "{}"))["error"];
            Assert.Equal(-32003, (int)error["code"]);
            Assert.Equal("NotADorleRaProject", (string)error["data"]["kind"]);
        }
    }
}
