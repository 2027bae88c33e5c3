/*
 * Builds a JSON description of the feeder graphic catalog for a tool call, running the work
 * through RevitDispatcher. Inside that call it resolves the target document, checks its
 * configuration, loads the catalog, then lists catalog entries under each group in GroupList by
 * matching GroupId. When a graphic argument is given, it also reports that graphic's type names
 * and a chosen default type.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Customization;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // 계통도 피더 그래픽 카탈로그 조회 — 그룹별 그래픽 목록을 돌려주고,
    // graphic 을 지정하면 해당 그래픽의 타입 목록과 현재 기본 타입도 함께 돌려준다.
    internal static class ListFeederGraphicsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // With null args, graphic is null and the per-graphic section is skipped.
            var graphic = args?.Value<string>("graphic");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uiDoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uiDoc);
                var doc = uiDoc.Document;

                // Loading must come before All and Resolve, which read the catalog.
                FeederGraphicCatalog.EnsureLoaded(doc);

                var groups = new JArray();
                var all = FeederGraphicCatalog.All();
                // Entries whose GroupId matches no listed group are left out; a group with no
                // entries gets an empty graphics array.
                foreach (var g in OneLineDiagram.FeederGraphics.GroupList)
                    groups.Add(new JObject
                    {
                        ["groupId"] = g.Id,
                        ["name"] = g.Name,
                        ["kind"] = FeederGraphicCatalog.KindOf(g),
                        ["graphics"] = new JArray(all.Where(e => e.GroupId == g.Id)
                            .Select(e => (object)new JObject { ["name"] = e.Name, ["file"] = e.File }).ToArray()),
                    });

                var result = new JObject
                {
                    ["catalogFile"] = System.IO.Path.Combine(UserOptions.CustomizationPath() ?? "", OneLineDiagram.FeedersFileName),
                    ["groups"] = groups,
                };

                if (!string.IsNullOrWhiteSpace(graphic))
                {
                    var entry = FeederGraphicCatalog.Resolve(graphic);
                    string def = null;
                    // Any failure here is swallowed, leaving def null so the fallback below
                    // decides.
                    try { def = OneLineDiagram.GetDefaultTypeFromFamily(entry.File, doc); } catch { }
                    var types = OneLineDiagram.FeederGraphics.TypeList(entry.File, doc) ?? new System.Collections.Generic.List<string>();
                    result["graphic"] = new JObject
                    {
                        ["name"] = entry.Name,
                        ["file"] = entry.File,
                        ["groupId"] = entry.GroupId,
                        ["kind"] = entry.Kind,
                        ["types"] = new JArray(types.Cast<object>().ToArray()),
                        ["defaultType"] = types.FirstOrDefault(t =>
                            string.Equals(t?.Trim(), def?.Trim(), System.StringComparison.OrdinalIgnoreCase))
                            ?? types.FirstOrDefault(),
                    };
                }
                return result;
            });
        }
    }
}
