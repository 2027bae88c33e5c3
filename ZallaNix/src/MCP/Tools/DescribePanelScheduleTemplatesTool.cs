/*
 * Reads a Revit document's panel schedule templates and returns them as JSON. Arguments are
 * checked on the calling thread, and the Revit work is handed to RevitDispatcher. Inside that
 * callback the target document is resolved and view counts and drawn schedules are gathered once.
 * Each template is then summarized, or detailed, inside PanelScheduleTemplateShared.Read.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PanelScheduleMakerNS;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Read-only description of the document's panel schedule templates. Without templateIds it returns
    /// a summary of every template. With templateIds it adds the requested sections' detail and any
    /// parameters that are never written.
    /// </summary>
    internal static class DescribePanelScheduleTemplatesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            var ids = ArgParse.ReadIdList(args["templateIds"]);
            var sectionArr = args["sections"] as JArray;
            // An absent or empty list means every section. Otherwise each name is parsed with an
            // index label such as sections[1], and Distinct drops repeats.
            var sections = (sectionArr == null || sectionArr.Count == 0) ? PanelScheduleTemplateShared.AllSections.ToList()
                : sectionArr.Select((s, i) => PanelScheduleTemplateShared.ParseSection((string)s, $"sections[{i}]")).Distinct().ToList();
            bool borders = args.Value<bool?>("includeBorders") ?? false;
            bool fields = args.Value<bool?>("includeAvailableFields") ?? false;
            // This check runs before dispatching, so a bad request fails without touching Revit.
            if (fields && ids.Count == 0)
                throw new McpException(JsonRpc.InvalidParams,
                    "includeAvailableFields needs templateIds: the fields depend on the template's sections.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                var doc = target.Document;
                // Computed once per call and shared by every Summary below rather than rebuilt per
                // template.
                var viewCounts = PanelScheduleTemplateShared.RevitViewCounts(doc);
                var drawn = PanelScheduleMakerOperations.DrawnSchedules(doc);
                return PanelScheduleTemplateShared.Read(doc, () =>
                {
                    // The summary-only branch passes false as Summary's last argument; the per-id
                    // branch passes true.
                    if (ids.Count == 0)
                    {
                        var templates = PanelScheduleTemplateShared.AllTemplates(doc);
                        return new JObject
                        {
                            ["count"] = templates.Count,
                            ["templates"] = new JArray(templates.Select(t =>
                                PanelScheduleTemplateShared.Summary(doc, t, viewCounts, drawn, false))),
                        };
                    }
                    var results = new JArray();
                    foreach (var rawId in ids)
                    {
                        // The label passed here names the templateIds argument for this lookup.
                        var template = PanelScheduleTemplateShared.RequireTemplate(doc, rawId, "templateIds entry");
                        var t = PanelScheduleTemplateShared.Summary(doc, template, viewCounts, drawn, true);
                        t["sections"] = PanelScheduleTemplateShared.Detail(doc, template, sections, borders, fields);
                        // This reads the section detail stored just above, so it must come after
                        // that assignment; the key appears only when notes exist.
                        var neverWritten = PanelScheduleTemplateShared.NeverWrittenNotes(doc, t["sections"]);
                        if (neverWritten.Count > 0) t["neverWrittenParameters"] = neverWritten;
                        results.Add(t);
                    }
                    return new JObject { ["count"] = results.Count, ["templates"] = results };
                });
            });
        }
    }
}
