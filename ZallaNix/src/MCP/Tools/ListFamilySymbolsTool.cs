/*
 * Lists the family types loaded in an open Revit document as JSON, filtered by an optional
 * built-in category and by case-insensitive family-name and type-name substrings, at one of three
 * detail levels. Arguments are validated before the work is handed to RevitDispatcher.RunAsync, so
 * a bad category or detail value fails without touching the document. Inside, the symbols are
 * collected, sorted by family then type name, and filtered one by one. Every symbol that passes is
 * counted, but only up to maxResults entries are emitted. In 'families' mode the entries are per
 * family name rather than per symbol, and both result shapes report totals next to the returned
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// list_family_symbols — enumerates FamilySymbols (loaded family + type
    /// combinations) currently loaded in the target document.
    /// </summary>
    internal static class ListFamilySymbolsTool
    {
        /// <summary>
        /// Fallback cap for ArgParse.ReadMaxResults; it limits family entries in 'families' mode
        /// and symbol entries otherwise.
        /// </summary>
        private const int DefaultMax = 50;

        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) args = new JObject();
            string categoryFilter = args.Value<string>("category");
            string familyNameMatch = args.Value<string>("familyNameFilter");
            string typeNameMatch = args.Value<string>("typeNameFilter");
            int maxResults = ArgParse.ReadMaxResults(args, DefaultMax);
            // Trimming and lowercasing let " IDs " match "ids", and a missing value falls back to
            // "standard".
            string detail = (args.Value<string>("detail") ?? "standard").Trim().ToLowerInvariant();
            if (detail != "families" && detail != "ids" && detail != "standard")
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Unknown detail '" + detail + "'. Use 'families' (one entry per FAMILY with its typeCount — " +
                    "the cheapest way to see what is loaded), 'ids' (symbolId + family/type name only), or " +
                    "'standard' (default — adds category, isActive and placementType).");

            BuiltInCategory? bicFilter = null;
            if (!string.IsNullOrEmpty(categoryFilter))
            {
                BuiltInCategory parsed;
                // The parse ignores case, so "ost_doors" is accepted as OST_Doors.
                if (!Enum.TryParse(categoryFilter, ignoreCase: true, out parsed))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Unknown BuiltInCategory '{categoryFilter}'. Use enum names like OST_Doors, OST_LightingFixtures.");
                bicFilter = parsed;
            }

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // Any open document, not necessarily the active one.
                var doc = DocumentTarget.ResolveAny(uiapp, args).Document;
                var collector = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol));
                if (bicFilter.HasValue) collector = collector.OfCategory(bicFilter.Value);

                var matches = new JArray();

                // families mode groups by family (FamilyName), not by symbol.
                var groups = detail == "families"
                    ? new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase) : null;
                var allFamilies = detail == "families"
                    ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : null;
                int totalSymbols = 0;

                // Ordered by FamilyName, then TypeName, both natural-collated.
                List<FamilySymbol> symbols;
                using (var cmp = McpSort.New())
                {
                    symbols = collector
                        .Cast<FamilySymbol>()
                        .OrderBy(x => { try { return x.FamilyName ?? ""; } catch { return ""; } }, cmp)
                        .ThenBy(x => { try { return x.Name ?? ""; } catch { return ""; } }, cmp)
                        .ToList();
                }

                foreach (var fsObj in symbols)
                {
                    // Plain substring test, so a filter of "door" matches a family named
                    // "Single-Flush Door".
                    if (!string.IsNullOrEmpty(familyNameMatch))
                    {
                        string fn = fsObj.FamilyName ?? "";
                        if (fn.IndexOf(familyNameMatch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    }
                    if (!string.IsNullOrEmpty(typeNameMatch))
                    {
                        string tn = fsObj.Name ?? "";
                        if (tn.IndexOf(typeNameMatch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    }
                    string catName;
                    if (fsObj.Category != null)
                    {
                        var bic = fsObj.Category.GetBuiltInCategory();
                        // A category that maps to a built-in one is reported by its enum name, so
                        // it can be fed back as the category argument; otherwise its display name
                        // is used.
                        catName = bic != BuiltInCategory.INVALID ? bic.ToString() : fsObj.Category.Name;
                    }
                    else
                    {
                        catName = "(no category)";
                    }

                    string placement = "";
                    // Family?. makes a missing family give "" rather than a null placement.
                    try { placement = fsObj.Family?.FamilyPlacementType.ToString() ?? ""; }
                    catch { /* ignore — placement type is display-only here */ }

                    // The count is taken before either cap is checked, so totals cover every
                    // filtered symbol, not just the emitted ones.
                    totalSymbols++;

                    if (detail == "families")
                    {
                        // Count every matching type of the family; only the
                        // first maxResults families get an entry.
                        string famName = fsObj.FamilyName ?? "";
                        allFamilies.Add(famName);
                        JObject g;
                        if (groups.TryGetValue(famName, out g))
                        {
                            // Types of a family that already has an entry are still counted after
                            // the family cap is reached.
                            g["typeCount"] = (int)g["typeCount"] + 1;
                        }
                        else if (groups.Count < maxResults)
                        {
                            // The first symbol seen, in sort order, supplies the family's category
                            // and placement. Example with maxResults 2 and families A (3 types), B
                            // (1) and C (2): A and B get entries, and the result has familyCount
                            // 2, totalFamilyCount 3 and symbolCount 6.
                            groups[famName] = new JObject
                            {
                                ["familyName"] = famName,
                                ["category"] = catName,
                                ["placementType"] = placement,
                                ["typeCount"] = 1
                            };
                        }
                        continue;
                    }
                    // The loop skips instead of breaking, so totalSymbols keeps counting the
                    // matches past the cap.
                    if (matches.Count >= maxResults) continue;

                    var obj = new JObject
                    {
                        ["symbolId"] = fsObj.Id.GetIdValue(),
                        ["familyName"] = fsObj.FamilyName ?? "",
                        ["typeName"] = fsObj.Name ?? ""
                    };
                    // 'ids' mode stops at the id and the two names.
                    if (detail == "standard")
                    {
                        obj["category"] = catName;
                        obj["isActive"] = fsObj.IsActive;
                        obj["placementType"] = placement;
                    }
                    matches.Add(obj);
                }

                if (detail == "families")
                {
                    // The dictionary keeps no order, so the family entries are sorted by name
                    // again before they are returned.
                    var famList = new JArray(McpSort.ByName(groups.Values, f => (string)f["familyName"])
                        .Cast<object>().ToArray());
                    var gj = new JObject
                    {
                        ["detail"] = detail,
                        ["familyCount"] = famList.Count,
                        ["totalFamilyCount"] = allFamilies.Count,
                        ["symbolCount"] = totalSymbols,
                        ["families"] = famList
                    };
                    // Truncation here is judged by families (all seen versus emitted), not by
                    // symbols.
                    ArgParse.AttachTruncation(gj, allFamilies.Count, famList.Count,
                        "Narrow with category / familyNameFilter.");
                    return gj;
                }

                var sj = new JObject
                {
                    ["detail"] = detail,
                    ["symbolCount"] = matches.Count,
                    ["totalSymbolCount"] = totalSymbols,
                    ["symbols"] = matches
                };
                // For example, 120 matching symbols with the default cap of 50 give symbolCount 50
                // and totalSymbolCount 120.
                ArgParse.AttachTruncation(sj, totalSymbols, matches.Count,
                    "Narrow with category, familyNameFilter or typeNameFilter — or use detail:'families' to see " +
                    "what is loaded without every type.");
                return sj;
            });
        }
    }
}
