/*
 * Answers with the fields either an existing schedule or a category's new schedule can show,
 * giving each field's name and field type, optionally narrowed by a name substring. Arguments are
 * checked before the work is handed to RevitDispatcher. Both paths end in Describe, which reads
 * the fields from the schedule's definition.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// list_schedule_fields — the fields a new schedule of a category, or an existing schedule,
    /// can show. For a category the schedule is created in a transaction that always rolls back,
    /// so answering leaves the document untouched.
    /// </summary>
    internal static class ListScheduleFieldsTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(JsonRpcCodes.InvalidParams, "request is required.");
            var category = args.Value<string>("category");
            var scheduleId = args.Value<long?>("scheduleId");
            var nameFilter = args.Value<string>("nameFilter");
            // Equal sides mean both arguments were given or neither was. Category alone gives
            // false == true, which passes.
            if (string.IsNullOrWhiteSpace(category) == !scheduleId.HasValue)
                throw new McpException(JsonRpcCodes.InvalidParams,
                    "Pass exactly one of category or scheduleId.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                if (scheduleId.HasValue)
                    return Describe(doc, RevitScheduleShared.RequireSchedule(doc, scheduleId.Value), null, nameFilter);
                var cat = ViewFilterShared.ResolveCategory(doc, category, "category");
                if (!ViewSchedule.IsValidCategoryForSchedule(cat.Id))
                    throw new McpException(JsonRpcCodes.InvalidParams,
                        "Revit cannot schedule the " + cat.Name + " category.",
                        new JObject { ["kind"] = "NotSchedulable" });
                using (new McpWriteScope(uiapp, 1))
                using (var t = new Transaction(doc, "List schedule fields"))
                {
                    t.Start();
                    // The finally rolls back only after Describe has built its JObject, so the
                    // answer holds plain strings already read from the schedule. pickFirst: true
                    // lets an Areas category with several schemes use the first scheme instead of
                    // throwing.
                    try { return Describe(doc, RevitScheduleShared.Create(doc, cat, null, pickFirst: true), cat, nameFilter); }
                    finally { t.RollBack(); }
                }
            });
        }

        private static JObject Describe(Document doc, ViewSchedule vs, Category cat, string nameFilter)
        {
            var all = RevitScheduleShared.Fields(doc, vs.Definition);
            // The trimmed filter matches anywhere in the name, ignoring case, so "len" keeps
            // "Length". totalFieldCount still counts every field, so a caller can tell how many
            // were filtered out.
            var shown = string.IsNullOrWhiteSpace(nameFilter) ? all
                : all.Where(f => f.Name.IndexOf(nameFilter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // A category request reports the category's key. A schedule request reports its
            // category name instead, which is Multi-Category when the schedule has none.
            return new JObject
            {
                ["category"] = cat != null ? ViewFilterShared.CategoryKey(cat)
                    : RevitScheduleShared.CategoryName(doc, vs.Definition.CategoryId),
                ["totalFieldCount"] = all.Count,
                ["fieldCount"] = shown.Count,
                ["fields"] = new JArray(shown.Select(f => (JToken) new JObject
                {
                    ["name"] = f.Name,
                    ["fieldType"] = f.Field.FieldType.ToString(),
                }).ToArray()),
            };
        }
    }
}
