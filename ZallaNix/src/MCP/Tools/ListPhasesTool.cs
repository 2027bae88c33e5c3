/*
 * Builds a JSON list of the target document's phases, in the order the document returns them,
 * inside a Revit dispatcher call; the result holds a count and an array of id, name and position
 * entries.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// list_phases - every Phase in the target document, in project order, with its id, name and position.
    /// </summary>
    internal static class ListPhasesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;

                var arr = new JArray();
                // Incremented for every phase, including skipped ones, so sequenceNumber keeps
                // document position and can have gaps.
                var i = 0;
                foreach (Phase phase in doc.Phases)
                {
                    if (phase != null && phase.IsValidObject)
                    {
                        string name;
                        // If reading the name throws, it falls back to an empty string so one bad
                        // phase doesn't fail the call.
                        try { name = phase.Name ?? ""; } catch { name = ""; }
                        arr.Add(new JObject
                        {
                            ["id"] = phase.Id.GetIdValue(),
                            ["name"] = name,
                            ["sequenceNumber"] = i
                        });
                    }
                    i++;
                }
                // count is the number of phases output, which can be lower than i.
                return new JObject { ["count"] = arr.Count, ["phases"] = arr };
            });
        }
    }
}
