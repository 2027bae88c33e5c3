using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// One level's elevation, as read back in the same call. `elevation` is the API's internal-unit number
    /// and `elevationFormatted` the same value in the project's display units — keep the number, it is what
    /// arithmetic works on, and quote the formatted string, which is what a person expects to read.
    /// </summary>
    internal static class ListLevelsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // args may be null here. In that case the host document and its levels are used.
            var linkInstanceId = args?.Value<long?>("linkInstanceId");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document host = DocumentTarget.Resolve(uiapp, args).Document;
                // With a linkInstanceId, doc is the linked document. The ids, names and elevations
                // below then belong to the link and not to the host.
                LinkScope scope = LinkScope.Open(host, linkInstanceId);
                Document doc = scope.Doc;
                string linkedDocumentTitle = scope.IsLink ? doc.Title : null;

                List<Level> levels;
                using (McpSort.NaturalStringComparer natural = McpSort.New())
                {
                    // Orders levels bottom-up by elevation. Levels at the same height fall back to
                    // natural name order.
                    levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .ThenBy(l => SafeName(l), natural)
                        .ToList();
                }

                var rows = new JArray();
                foreach (Level l in levels)
                {
                    // Counts as a building story unless the parameter exists and is 0.
                    bool bld = true;
                    Autodesk.Revit.DB.Parameter ibp = l.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
                    if (ibp != null) bld = ibp.AsInteger() != 0;

                    string fmt = null;
                    // The formatted string comes from the parameter in display units. Any failure
                    // leaves it empty rather than failing the listing.
                    try { fmt = l.get_Parameter(BuiltInParameter.LEVEL_ELEV)?.AsValueString(); } catch { /* defensive */ }

                    rows.Add(new JObject
                    {
                        ["id"] = l.Id.GetIdValue(),
                        ["name"] = SafeName(l),
                        ["elevation"] = McpGeom.Len(l.Elevation),
                        ["elevationFormatted"] = fmt ?? "",
                        ["isBuildingStory"] = bld
                    });
                }

                var result = new JObject { ["count"] = rows.Count };
                if (linkInstanceId.HasValue)
                {
                    result["linkInstanceId"] = linkInstanceId.Value;
                    result["linkedDocumentTitle"] = linkedDocumentTitle ?? "";
                    // Without this note a caller takes these ids into the next call and gets "element not found",
                    // with nothing wrong visibly: a level id only resolves in the document that owns it.
                    result["note"] = "These are the LINKED document's levels. Their ids are valid only for reading that link "
                        + "(e.g. query_model with the same linkInstanceId); tools that place into this project (insert_family_instance, "
                        + "create_panel, transform_elements op copy_to_levels) need a HOST levelId — call list_levels without linkInstanceId "
                        + "for those, and match by name or elevation.";
                }
                result["levels"] = rows;
                return (JToken)result;
            });
        }

        /// <summary>
        /// Name can throw on some elements, so both that case and a null name come back as an empty
        /// string, which keeps sorting and output from failing.
        /// </summary>
        private static string SafeName(Element e) { try { return e?.Name ?? ""; } catch { return ""; } }
    }
}
