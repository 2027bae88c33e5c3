// Describe_Spaces: report the spaces - each one's data and, per include, the HVAC and
// electrical detail. Filters: spaceIds / levelId / nameFilter (name or number);
// include = 'all' (default) | 'hvac' | 'electrical' | 'summary'.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class DescribeSpacesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCode.InvalidParams, "request is required.");
            var idsArr = args["spaceIds"] as JArray;
            // Ids are kept as a list, so a duplicate id reports the same space twice.
            var ids = idsArr?.Select(x => (long)x).ToList();
            long? levelId = args.Value<long?>("levelId");
            string nameFilter = args.Value<string>("nameFilter");
            string include = (args.Value<string>("include") ?? "all").Trim().ToLowerInvariant();
            if (include != "all" && include != "hvac" && include != "electrical" && include != "summary")
                throw new McpException(McpErrorCode.InvalidParams, "include must be 'all' (default), 'hvac', 'electrical' or 'summary'.");
            // The cap defaults to 100 and limits only how many detailed entries are built; the
            // count still covers every match.
            int max = ArgParse.ReadMaxResults(args, 100);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // With spaceIds given, each id is looked up with RequireSpace. The query is lazy,
                // so an invalid id throws when the list is built below, not here.
                IEnumerable<Space> selected = ids != null
                    ? ids.Select(id => SpaceShared.RequireSpace(doc, id, "spaceIds entry"))
                    : new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces)
                        .WhereElementIsNotElementType().OfType<Space>();
                // The level and name filters also apply to explicitly listed ids, so a listed
                // space on another level is left out without an error.
                if (levelId.HasValue) selected = selected.Where(s => s.LevelId.GetIdValue() == levelId.Value);
                if (!string.IsNullOrWhiteSpace(nameFilter))
                    selected = selected.Where(s => (s.Name ?? "").IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0
                                                || (s.Number ?? "").IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0);
                // Spaces are sorted by number and then by name, with nulls counted as empty,
                // before the cap is applied.
                var list = McpSort.ByName(selected.ToList(), s => s.Number ?? "", s => s.Name ?? "");
                // 'summary' leaves both flags false, so SpaceJson is asked for neither the HVAC
                // nor the electrical detail.
                bool hvac = include == "all" || include == "hvac";
                bool elec = include == "all" || include == "electrical";
                // SpaceJson runs only on the first max spaces; for example, 250 matches with max
                // 100 give count 250, returned 100 and truncated true.
                var arr = new JArray(list.Take(max).Select(s => SpaceShared.SpaceJson(doc, s, hvac, elec)).ToArray());
                var result = new JObject
                {
                    ["count"] = list.Count,
                    ["returned"] = arr.Count,
                    ["spaces"] = arr
                };
                // Mark the truncation ONLY when there really is more.
                if (arr.Count < list.Count) result["truncated"] = true;
                return result;
            });
        }
    }
}
