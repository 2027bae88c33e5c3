/*
 * Lists grids as JSON for a tool call, optionally from a linked document and filtered by a name
 * substring. The grouped grids from GridShared.Collect are shaped into objects carrying name, ids,
 * geometry and elevations. The list is then capped at maxResults. When the host has no grids at
 * all, a warning names any loaded links that do.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class ListGridsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Arguments are read before RevitDispatcher.RunAsync, and the document work happens
            // inside its callback.
            long? linkInstanceId = (long?)args?["linkInstanceId"];
            string nameFilter = (string)args?["nameFilter"];
            int maxResults = ArgParse.ReadMaxResults(args, 200);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document host = DocumentTarget.Resolve(uiapp, args).Document;
                LinkScope scope = LinkScope.Open(host, linkInstanceId);
                var all = GridShared.Collect(scope);
                if (!string.IsNullOrWhiteSpace(nameFilter))
                    all = all.Where(g => g.Name.IndexOf(nameFilter.Trim(), System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                var arr = new JArray();
                foreach (var g in all.Take(maxResults))
                {
                    var o = new JObject { ["name"] = g.Name, ["ids"] = McpJson.Ids(g.Ids) };
                    // A single-curve grid has its curve fields merged into the top level of its
                    // object. A multi-segment grid gets a "segments" array instead.
                    if (g.Curves.Count == 1)
                    {
                        foreach (var prop in GridShared.CurveJson(g.Curves[0]).Properties()) o[prop.Name] = prop.Value;
                    }
                    else
                        o["segments"] = new JArray(g.Curves.Select(c => GridShared.CurveJson(c)).ToArray());

                    if (g.Bottom.HasValue) o["bottomElevation"] = McpGeom.Len(g.Bottom.Value);
                    if (g.Top.HasValue) o["topElevation"] = McpGeom.Len(g.Top.Value);
                    arr.Add(o);
                }

                // count is the total after filtering but before Take, which lets AttachTruncation
                // compare it with the number actually returned.
                var result = new JObject { ["count"] = all.Count };
                scope.Stamp(result);
                // The link hint is given only for an unfiltered host query with no grids, because
                // a filter or a link scope could explain an empty result.
                if (all.Count == 0 && !scope.IsLink && string.IsNullOrWhiteSpace(nameFilter))
                {
                    string msg = GridShared.LinkedGridSources(host);
                    if (msg != null) result["warnings"] = new JArray(msg);
                }
                result["grids"] = arr;
                ArgParse.AttachTruncation(result, all.Count, arr.Count, "Narrow with nameFilter.");
                return result;
            });
        }
    }
}
