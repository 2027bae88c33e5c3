/*
 * Answers a read-only request for project-wide settings. ExecuteAsync first checks the requested
 * section names and removes repeats, touching only JSON. It then hands a closure to
 * RevitDispatcher.RunAsync, which resolves the target document and fills one JSON object with a
 * key per section. Each section has its own builder that reads the document and shapes rows
 * through ProjectSettingsShared; the builders share no state. Bad arguments raise McpException
 * with InvalidParams, either before dispatch (section names) or inside it (disciplines,
 * categoryType).
 */
using System;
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
    /// describe_project_settings: the document's project-wide Settings — Project Information, Units format,
    /// Global Parameters, graphic styles — as a readable list.
    /// </summary>
    internal static class DescribeProjectSettingsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args becomes an empty object, so the indexers below and the builders that
            // read args inside the closure do not throw.
            args = args ?? new JObject();

            var sections = new List<string>();
            if (args["sections"] is JArray list)
            {
                foreach (var n in list)
                {
                    string section = n?.ToString().Trim();
                    // Matching ignores case, but the spelling stored is the one from Sections, so
                    // the switch compares against canonical names; a null entry gives a null
                    // section, matches nothing and throws.
                    string match = ProjectSettingsShared.Sections.FirstOrDefault(s => string.Equals(s, section, StringComparison.OrdinalIgnoreCase))
                                   ?? throw new McpException(McpErrorCodes.InvalidParams,
                                       $"sections: unknown section '{section}'. Sections: {string.Join(", ", ProjectSettingsShared.Sections)}.");
                    // Repeats collapse, so ["units","UNITS"] builds the units section once;
                    // first-seen order is kept and sets the key order of the result.
                    if (!sections.Contains(match)) sections.Add(match);
                }
            }
            // An absent or empty array, or one whose entries all collapse to nothing, falls back
            // to these three sections.
            if (sections.Count == 0) sections.AddRange(new[] { "project_info", "units", "global_parameters" });

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var result = new JObject { ["document"] = doc.Title };

                foreach (var section in sections)
                    switch (section)
                    {
                        case "project_info": result["projectInfo"] = ProjectInfo(doc); break;
                        case "units":
                            result["units"] = UnitsSection(doc, args);
                            break;
                        case "global_parameters": result["globalParameters"] = Globals(doc); break;
                        case "object_styles":
                            result["objectStyles"] = ObjectStyles(doc, args);
                            break;
                        case "line_styles": result["lineStyles"] = LineStyles(doc); break;
                        case "line_patterns": result["linePatterns"] = LinePatterns(doc); break;
                        case "text_types": result["textTypes"] = TextTypes(doc); break;
                    }
                // The cast makes the lambda return JToken, so RunAsync yields the Task<JToken>
                // this method promises.
                return (JToken)result;
            });
        }

        // ── Project Information ─────────────────────────────────────────────

        /// <summary>
        /// Every real Project Information parameter, in the document's order. Parameters without storage
        /// and repeated names are dropped.
        /// </summary>
        private static JObject ProjectInfo(Document doc)
        {
            ProjectInfo pi = doc.ProjectInformation;
            if (pi == null)
                return new JObject { ["note"] = "This document has no Project Information (a family document)." };

            var rows = new JArray();
            var named = new HashSet<string>(StringComparer.Ordinal);
            foreach (Parameter p in pi.GetOrderedParameters())
            {
                if (p?.Definition == null || p.StorageType == StorageType.None) continue;
                // HashSet.Add returns false for a name already seen, so only the first parameter
                // with that name survives, in GetOrderedParameters order; the comparison is
                // ordinal, so names differing only in case both stay.
                if (!named.Add(p.Definition.Name)) continue;

                var row = new JObject
                {
                    ["name"] = p.Definition.Name,
                    ["value"] = ProjectSettingsShared.ParamValue(doc, p),
                };
                // Optional keys are added only when they apply, so a plain project parameter row
                // carries just name and value.
                if (p.Definition is InternalDefinition id && id.BuiltInParameter != BuiltInParameter.INVALID)
                    row["builtInParameter"] = id.BuiltInParameter.ToString();
                if (p.IsShared) row["sharedParameterGuid"] = p.GUID.ToString();
                if (p.IsReadOnly) row["readOnly"] = true;
                rows.Add(row);
            }
            // parameterCount counts rows after the drops, not every parameter on the element.
            return new JObject { ["elementId"] = pi.Id.GetIdValue(), ["parameterCount"] = rows.Count, ["parameters"] = rows };
        }

        // ── Units (Format Units) ────────────────────────────────────────────

        /// <summary>
        /// The display units per discipline. Pass disciplines to select some, or "all";
        /// default: the "Common" discipline.
        /// </summary>
        private static JObject UnitsSection(Document doc, JObject args)
        {
            var units = doc.GetUnits();

            var wanted = new List<string>();
            // Blank entries are dropped, so [" "] behaves like no disciplines at all and falls
            // back to Common below.
            if (args["disciplines"] is JArray dnames)
                wanted.AddRange(dnames.Select(x => x.ToString().Trim()).Where(x => x.Length > 0));
            // "all" anywhere in the list wins: ["Common","all"] lists every spec and skips the
            // name check, so other entries are never validated.
            bool all = wanted.Any(w => string.Equals(w, "all", StringComparison.OrdinalIgnoreCase));
            // This runs after the "all" test, so the Common default applies only when no non-blank
            // name was given.
            if (wanted.Count == 0) wanted.Add("Common");

            var modifiable = Units.GetModifiableSpecs().ToList();
            // Accepted discipline names come from the modifiable specs themselves, so any accepted
            // name can select at least one spec; specs without a label drop out of this list.
            var disciplines = modifiable.Select(ProjectSettingsShared.DisciplineLabel)
                .Where(d => d != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            if (!all)
                foreach (string w in wanted)
                    if (!disciplines.Contains(w, StringComparer.OrdinalIgnoreCase))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"disciplines: unknown discipline '{w}'. Disciplines: {string.Join(", ", disciplines)}, or 'all'.");

            var specs = new JArray();
            // A spec with a null discipline label compares as "", so it appears only under "all";
            // results are ordered by discipline, then spec label.
            foreach (ForgeTypeId spec in modifiable
                .Where(s => all || wanted.Contains(ProjectSettingsShared.DisciplineLabel(s) ?? "", StringComparer.OrdinalIgnoreCase))
                .OrderBy(s => ProjectSettingsShared.DisciplineLabel(s))
                .ThenBy(s => ProjectSettingsShared.SpecLabel(s)))
            {
                // A spec whose row throws is skipped, so specCount can be lower than the number of
                // specs that matched.
                try { specs.Add(ProjectSettingsShared.UnitRow(units, spec)); }
                catch { /* a spec a discipline doesn't take a format for */ }
            }

            // The disciplines key lists every available discipline, not only the ones requested,
            // so a caller can see what else to ask for.
            JObject result = ProjectSettingsShared.UnitGlobals(units);
            result["disciplines"] = new JArray(disciplines.ToArray());
            result["specCount"] = specs.Count;
            result["specs"] = specs;
            return result;
        }

        // ── Global Parameters ───────────────────────────────────────────────

        private static JObject Globals(Document doc)
        {
            if (!GlobalParametersManager.AreGlobalParametersAllowed(doc))
                return new JObject { ["count"] = 0, ["note"] = "This document cannot have global parameters." };

            var list = new JArray();
            // Ids whose element is not a GlobalParameter add no row, so count is the number of
            // rows actually listed.
            foreach (ElementId id in GlobalParametersManager.GetGlobalParametersOrdered(doc))
                if (doc.GetElement(id) is GlobalParameter gp) list.Add(ProjectSettingsShared.GlobalRow(doc, gp));
            return new JObject { ["count"] = list.Count, ["globalParameters"] = list };
        }

        // ── Object Styles ───────────────────────────────────────────────────

        /// <summary>
        /// Each category's style row. The top-level categories only: subcategories ride on
        /// includeSubcategories, and categoryType (model / annotation / analytical) picks which to show.
        /// </summary>
        private static JObject ObjectStyles(Document doc, JObject args)
        {
            var cats = new List<Category>();
            // Only a non-empty array counts as naming categories; an empty one falls through to
            // the categoryType branch.
            bool named = args["categories"] is JArray cs && cs.Count > 0;

            if (named)
                foreach (var n in (JArray)args["categories"])
                {
                    Category c = ProjectSettingsShared.ResolveCategory(doc, n?.ToString(), "categories");
                    // Naming two subcategories of the same parent yields that parent once, thanks
                    // to the Id check on the next line.
                    if (c.Parent != null) c = c.Parent;  // a subcategory stands for its parent
                    if (!cats.Any(x => x.Id == c.Id)) cats.Add(c);
                }
            else
            {
                // Trimmed and lowercased, so " Annotation " is accepted; the result is compared
                // with CategoryTypeName's string for each category.
                string ct = (args.Value<string>("categoryType") ?? "model").Trim().ToLowerInvariant();
                if (ct != "model" && ct != "annotation" && ct != "analytical")
                    throw new McpException(McpErrorCodes.InvalidParams, $"categoryType '{ct}': use model, annotation or analytical.");
                foreach (Category c in doc.Settings.Categories)
                    if (ProjectSettingsShared.CategoryTypeName(c.CategoryType) == ct) cats.Add(c);
            }

            // By default, named categories bring their subcategories and browsing by type does
            // not; an explicit includeSubcategories overrides either.
            bool includeSubs = args.Value<bool?>("includeSubcategories") ?? named;
            int cap = ArgParse.ReadMaxResults(args, 300);
            var rows = new JArray();
            int total = 0;

            foreach (Category c in McpSort.ByName(cats, x => x.Name))
            {
                // total counts every row that would be emitted, including those past the cap: 250
                // categories with one subcategory each under cap 300 gives count 500, 300 styles
                // and "200 more".
                total++;
                if (rows.Count < cap) rows.Add(ProjectSettingsShared.StyleRow(doc, c));
                if (!includeSubs) continue;

                // Sorting a snapshot of the subcategories, not the live SubCategories map.
                var subs = new List<Category>();
                foreach (Category s in c.SubCategories) subs.Add(s);
                foreach (Category s in McpSort.ByName(subs, x => x.Name))
                {
                    total++;
                    if (rows.Count < cap) rows.Add(ProjectSettingsShared.StyleRow(doc, s));
                }
            }

            var result = new JObject { ["count"] = total, ["styles"] = rows };
            // truncated appears only when rows were actually cut by the cap.
            if (total > rows.Count) result["truncated"] = $"{total - rows.Count} more; narrow with categories or raise maxResults.";
            if (!includeSubs) result["note"] = "Subcategories left out: pass categories (or includeSubcategories:true) to list them.";
            return result;
        }

        // ── Line Styles ─────────────────────────────────────────────────────

        /// <summary>
        /// The line styles: the subcategories of the document's Lines category.
        /// </summary>
        private static JObject LineStyles(Document doc)
        {
            Category lines = ProjectSettingsShared.LinesCategory(doc);
            var subs = new List<Category>();
            // The subcategories are copied into a list before McpSort.ByName orders them by name.
            foreach (Category c in lines.SubCategories) subs.Add(c);

            var rows = McpSort.ByName(subs, x => x.Name).Select(s => ProjectSettingsShared.LineStyleRow(doc, s)).ToArray();
            var list = new JArray(rows);
            return new JObject { ["count"] = list.Count, ["lineStyles"] = list };
        }

        // ── Line Patterns ───────────────────────────────────────────────────

        /// <summary>
        /// The document's line patterns. "Solid" is not among them: it is not an element and is always
        /// available by name.
        /// </summary>
        private static JObject LinePatterns(Document doc)
        {
            var patterns = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))
                .Cast<LinePatternElement>().ToList();
            var rows = McpSort.ByName(patterns, x => x.Name).Select(e => ProjectSettingsShared.LinePatternRow(e)).ToArray();
            var list = new JArray(rows);
            return new JObject
            {
                ["count"] = list.Count,
                ["linePatterns"] = list,
                ["note"] = "'Solid' is not an element; it is always available by that name.",
            };
        }

        // ── Text Types ──────────────────────────────────────────────────────

        /// <summary>
        /// The text types (`TextNoteType`) with the note count each carries, so the count says which of
        /// them are in use.
        /// </summary>
        private static JObject TextTypes(Document doc)
        {
            var types = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>().ToList();

            // Text notes are grouped by type id; a type with no notes has no key in counts, and
            // TextTypeRow receives the whole map to look up each type.
            var counts = new FilteredElementCollector(doc).OfClass(typeof(TextNote))
                .WhereElementIsNotElementType()
                .GroupBy(e => e.GetTypeId())
                .ToDictionary(g => g.Key, g => g.Count());

            ElementId def = ElementId.InvalidElementId;
            // If asking for the default type throws, def stays InvalidElementId, so no real type
            // id can equal it as the default.
            try { def = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType); } catch { }

            var rows = McpSort.ByName(types, x => x.Name).Select(t => ProjectSettingsShared.TextTypeRow(doc, t, def, counts)).ToArray();
            var list = new JArray(rows);
            return new JObject { ["count"] = list.Count, ["textTypes"] = list };
        }
    }
}
