/*
 * Implements list_distribution_systems. It collects every valid DistributionSysType in the
 * resolved document, sorts them by name through McpSort.ByName (a name read that throws sorts as
 * ""), and emits one object per system with id, name, phase, wire count and rounded voltages, plus
 * a count. Each property read goes through a small wrapper, so a throwing read nulls or blanks
 * that one field instead of failing the whole listing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using ZallaNix.Utilities.Extensions;

using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `list_distribution_systems` — every <see cref="DistributionSysType"/>
    /// in the project (the pick-list behind create_panel's / set_electrical_-
    /// panel's distributionSystemId/secondaryDistributionSystemId). Read-only,
    /// no execute-and-log scope.
    /// </summary>
    internal static class ListDistributionSystemsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                    Document doc = uidoc.Document;

                    var dsArray = new JArray();
                    var systems = McpSort.ByName(
                        new FilteredElementCollector(doc).OfClass(typeof(DistributionSysType)).Cast<DistributionSysType>()
                            .Where(d => d != null && d.IsValidObject),
                        d => { try { return d.Name; } catch { return ""; } });
                    foreach (DistributionSysType ds in systems)
                    {
                        dsArray.Add(new JObject
                        {
                            ["id"] = ds.Id.GetIdValue(),
                            ["name"] = Safe(() => ds.Name),
                            ["phase"] = PhaseNumber(ds),
                            ["wires"] = TryInt(() => ds.NumWires),
                            ["voltageLineToLine"] = Volts(() => ds.VoltageLineToLine),
                            ["voltageLineToGround"] = Volts(() => ds.VoltageLineToGround)
                        });
                    }

                    var result = new JObject
                    {
                        ["count"] = dsArray.Count,
                        ["distributionSystems"] = dsArray
                    };
                    return (JToken)result;
                });
        }

        /// <summary>
        /// 3 for a three-phase system, otherwise 1. Null when the read throws.
        /// </summary>
        private static JToken PhaseNumber(DistributionSysType ds)
        {
            // Any phase other than ThreePhase, including single phase, is reported as 1.
            try { return ds.ElectricalPhase == ElectricalPhase.ThreePhase ? 3 : 1; }
            catch { return JValue.CreateNull(); }
        }

        private static JToken TryInt(Func<int> f)
        {
            try { return f(); } catch { return JValue.CreateNull(); }
        }

        private static JToken Volts(Func<VoltageType> get)
        {
            try
            {
                VoltageType vt = get();
                if (vt == null) return JValue.CreateNull();
                // A null VoltageType gives null. Otherwise the value from VT.Actual is rounded to
                // the nearest integer: 207.8 becomes 208, and midpoints go to the even neighbour,
                // so 120.5 becomes 120.
                return (int)Math.Round(VT.Actual(vt));
            }
            catch { return JValue.CreateNull(); }
        }

        private static JToken Safe(Func<string> f)
        {
            // A null name and a throwing read both yield "".
            try { return f() ?? ""; } catch { return ""; }
        }
    }
}
