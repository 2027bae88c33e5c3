/*
 * Collects every valid DistributionSysType in the target document, orders them by name through
 * McpSort.ByName, and returns a count plus one object per system. Each property read is wrapped in
 * a helper that turns an exception into null for numbers or an empty string for names. A single
 * unreadable system therefore still appears in the list rather than failing the call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// list_distribution_systems — every DistributionSysType in the project, for create_panel's
    /// distributionSystemId, sorted by name with its phase, wires and voltages.
    /// </summary>
    internal static class ListDistributionSystemsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync(uiApp =>
            {
                // Only the document is resolved here. EnsureDmConfigured is not called, unlike in
                // the panel tools.
                var doc = DocumentTarget.Resolve(uiApp, args).Document;
                var systems = new JArray();

                // The sort-key getter catches exceptions and falls back to an empty string, so a
                // system whose name cannot be read still sorts.
                var distributionSystems = McpSort.ByName(
                    new FilteredElementCollector(doc).OfClass(typeof(DistributionSysType))
                        .Cast<DistributionSysType>()
                        .Where(d => d != null && d.IsValidObject),
                    d => { try { return d.Name; } catch { return ""; } });

                foreach (var ds in distributionSystems)
                {
                    systems.Add(new JObject
                    {
                        ["id"] = ds.Id.GetIdValue(),
                        ["name"] = Safe(() => ds.Name),
                        ["phase"] = PhaseNumber(ds),
                        ["wires"] = TryInt(() => ds.NumWires),
                        ["voltageLineToLine"] = Volts(() => ds.VoltageLineToLine),
                        ["voltageLineToGround"] = Volts(() => ds.VoltageLineToGround)
                    });
                }

                return (JToken)new JObject
                {
                    // count equals the number of systems listed, after invalid elements were
                    // filtered out.
                    ["count"] = systems.Count,
                    ["distributionSystems"] = systems
                };
            });
        }

        /// <summary>ElectricalPhase.ThreePhase reports 3; every other value is single-phase.</summary>
        private static JToken PhaseNumber(DistributionSysType ds)
        {
            try
            {
                return ds.ElectricalPhase == ElectricalPhase.ThreePhase ? 3 : 1;
            }
            catch { return JValue.CreateNull(); }
        }

        private static JToken TryInt(Func<int> f)
        {
            try { return f(); }
            catch { return JValue.CreateNull(); }
        }

        /// <summary>
        /// A null VoltageType gives null. Otherwise the value from VT.Actual is rounded to a whole
        /// number, for example 207.8 becomes 208.
        /// </summary>
        private static JToken Volts(Func<VoltageType> get)
        {
            try
            {
                var vt = get();
                if (vt == null) return JValue.CreateNull();
                return (int)Math.Round(VT.Actual(vt));
            }
            catch { return JValue.CreateNull(); }
        }

        private static JToken Safe(Func<string> f)
        {
            try { return f() ?? ""; }
            catch { return ""; }
        }
    }
}
