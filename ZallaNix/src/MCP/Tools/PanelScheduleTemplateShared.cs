/*
 * Reads Revit panel schedule templates into JSON and writes cell styles back to them. SectionJson
 * walks one section's grid and reports column widths, a most-common default style and row height,
 * and only the cells that differ from them. In the body, ReadBodyRows first splits the rows so
 * that all circuit rows are folded into a single per-column description. Parameter and line style
 * names from callers are turned into element ids by ResolveParam and RequireLineStyle.
 * ValidateStyle is meant to run before ApplyStyle so that bad keys are rejected before any cell is
 * touched. Revit calls that may throw are wrapped in Safe, which turns a failure into null, false
 * or zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrawnSchedule = ZallaNix.PanelScheduleMakerNS.PanelScheduleMakerOperations.DrawnSchedule;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared helpers for the panel schedule template tools: reading a template section into
    /// JSON, resolving parameters and line styles given by name, and checking and applying
    /// cell styles.
    /// </summary>
    internal static class PanelScheduleTemplateShared
    {
        /// <summary>TableCellStyle.TextSize units per inch of paper.</summary>
        public const double TextSizeUnitsPerInch = 96.0;

        /// <summary>
        /// The four section kinds in the order every loop here visits them. Section names and
        /// errors follow this order.
        /// </summary>
        public static readonly SectionType[] AllSections =
        {
            SectionType.Header, SectionType.Body, SectionType.Summary, SectionType.Footer
        };

        /// <summary>
        /// Splits body row numbers into headings, circuit rows and trailing rows. ReadBodyRows
        /// fills it, and SectionJson, HeadingText and MirrorColumn read it.
        /// </summary>
        public sealed class BodyRows
        {
            /// <summary>
            /// Both bounds stay at -1 when no row qualifies as a circuit row. Callers test
            /// FirstCircuitRow &gt;= 0 before using either bound.
            /// </summary>
            public int FirstCircuitRow = -1;
            public int LastCircuitRow = -1;

            // Body rows before the first circuit row — the column headings.
            public List<int> HeadingRows = new List<int>();
            // Body rows after the last circuit row.
            public List<int> TrailingRows = new List<int>();

            /// <summary>
            /// Any row between the bounds counts as a circuit row, even one that failed the
            /// majority test on its own. With no circuit rows this is false for every r.
            /// </summary>
            public bool IsCircuitRow(int r) => FirstCircuitRow >= 0 && r >= FirstCircuitRow && r <= LastCircuitRow;
            /// <summary>The heading row nearest the circuit rows, or -1 when there is none.</summary>
            public int HeadingRow => HeadingRows.Count > 0 ? HeadingRows[HeadingRows.Count - 1] : -1;
        }

        /// <summary>
        /// Lower-cased enum name, for example "header" or "body". ParseSection matches user text
        /// against this same form.
        /// </summary>
        public static string SectionName(SectionType st) => st.ToString().ToLowerInvariant();

        /// <summary>
        /// The widths of the shown sections, in inches, when they differ by more than 0.01 inch.
        /// Null when fewer than two sections are shown or the widths agree.
        /// </summary>
        public static JObject UnequalSectionWidths(PanelScheduleTemplate t)
        {
            // Column widths come back in feet and are summed per section, then converted with
            // InchesPerFoot. Hidden header, summary and footer sections are skipped, while the
            // body is always measured.
            PanelScheduleData data = t.GetTableData();
            JObject sectionWidths = new JObject();
            List<double> widthsIn = new List<double>();
            foreach (SectionType s in AllSections)
            {
                if (s == SectionType.Header && data.IsHeaderSectionHidden) continue;
                if (s == SectionType.Summary && data.IsSummarySectionHidden) continue;
                if (s == SectionType.Footer && data.IsFooterSectionHidden) continue;

                TableSectionData sd = t.GetSectionData(s);
                if (sd == null) continue;
                double w = 0;
                for (int c = sd.FirstColumnNumber; c <= sd.LastColumnNumber; c++)
                    w += sd.GetColumnWidth(c);
                widthsIn.Add(w * MepCurveShared.InchesPerFoot);
                sectionWidths[SectionName(s)] = McpUnits.Paper(w * MepCurveShared.InchesPerFoot);
            }
            // Example: body 7.50 in and footer 7.52 in differ by 0.02, which is more than 0.01, so
            // both widths are returned. With only one shown section the count test yields null.
            return widthsIn.Count > 1 && widthsIn.Max() - widthsIn.Min() > 0.01
                ? sectionWidths : null;
        }

        /// <summary>
        /// Matching is trimmed and case-insensitive, so " Body " gives SectionType.Body. A null or
        /// unknown string falls through to the exception, which lists the four accepted names.
        /// </summary>
        public static SectionType ParseSection(string s, string argName)
        {
            foreach (SectionType st in AllSections)
                if (string.Equals(SectionName(st), s?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return st;

            throw new McpException(
                McpErrorCodes.InvalidParams,
                argName + ": '" + s + "' is not a section. Use header, body, summary or footer.");
        }

        /// <summary>
        /// Known types get fixed lower-case names, and any other value falls back to its enum name.
        /// </summary>
        public static string TypeName(PanelScheduleType t)
        {
            switch (t)
            {
                case PanelScheduleType.Branch: return "branch";
                case PanelScheduleType.Switchboard: return "switchboard";
                case PanelScheduleType.Data: return "data";
                default: return t.ToString();
            }
        }

        /// <summary>
        /// Known configurations get camel-case names, and any other value falls back to its enum
        /// name.
        /// </summary>
        public static string ConfigName(PanelConfiguration c)
        {
            switch (c)
            {
                case PanelConfiguration.OneColumn: return "oneColumn";
                case PanelConfiguration.TwoColumnsCircuitsAcross: return "twoColumnsCircuitsAcross";
                case PanelConfiguration.TwoColumnsCircuitsDown: return "twoColumnsCircuitsDown";
                default: return c.ToString();
            }
        }

        /// <summary>The first element of a category, to read parameters from; null when there is none.</summary>
        private static Element SampleElement(Document doc, ElementId categoryId) => Safe(() =>
            new FilteredElementCollector(doc)
                .OfCategoryId(categoryId)
                .WhereElementIsNotElementType()
                .FirstElement());

        /// <summary>
        /// An id that is missing or belongs to another kind of element gives the same
        /// "TemplateNotFound" error. Callers can therefore rely on a non-null template.
        /// </summary>
        public static PanelScheduleTemplate RequireTemplate(Document doc, long id, string argName)
        {
            if (doc.GetElement(id.MakeElementId()) is PanelScheduleTemplate template)
                return template;

            throw new McpException(McpErrorCodes.InvalidParams, string.Format(
                "{0} {1} is not a panel schedule template. describe_panel_schedule_templates lists them.",
                argName, id),
                new JObject { ["kind"] = "TemplateNotFound" });
        }

        /// <summary>
        /// Sorted by name without regard to case, so listings come out in a steady order.
        /// </summary>
        public static List<PanelScheduleTemplate> AllTemplates(Document doc) =>
            new FilteredElementCollector(doc)
                .OfClass(typeof(PanelScheduleTemplate))
                .Cast<PanelScheduleTemplate>()
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>Runs read directly when the document is open for editing, otherwise inside a transaction that is rolled back.</summary>
        public static T Read<T>(Document doc, Func<T> read)
        {
            // Inside an open transaction the delegate runs as is, because starting a nested
            // Transaction there is not allowed.
            if (doc.IsModifiable)
                return read();

            // Anything the read changes in the document is discarded, because the transaction is
            // never committed.
            using (Transaction t = new Transaction(doc, "Read panel schedule template"))
            {
                t.Start();
                try
                {
                    return read();
                }
                finally
                {
                    // The rollback sits in finally so it also runs when read throws, and the
                    // exception still reaches the caller.
                    t.RollBack();
                }
            }
        }

        /// <summary>
        /// The name of a parameter id: a negative id is a BuiltInParameter, shown by its label;
        /// any other id is an element, shown by its name.
        /// </summary>
        public static string ParamName(Document doc, ElementId id)
        {
            // Built-in parameters have negative id values, which is how they are told apart from
            // parameter elements.
            long i = id.GetIdValue();
            if (i < 0)
            {
                // GetLabelFor can throw for some built-in values, so the enum name is used
                // instead.
                try { return LabelUtils.GetLabelFor((BuiltInParameter)i); }
                catch { return ((BuiltInParameter)i).ToString(); }
            }
            // A positive id that names no element is shown as its bare number.
            return doc.GetElement(id)?.Name ?? i.ToString();
        }

        /// <summary>
        /// Resolves a parameter given as an element id, a BuiltInParameter name, a parameter of a
        /// sample element of the section's category, or a project parameter name, and checks that
        /// Revit accepts it in the given column.
        /// </summary>
        public static ElementId ResolveParam(Document doc, TableSectionData s, SectionType st,
            int column, JToken spec, string where)
        {
            // Lookups are tried in order, and the first one that yields an id wins: a number is
            // taken as an element id, then a BuiltInParameter name (case-sensitive), then a
            // parameter found on a sample element of the section's category, then a project
            // parameter element with that name in any case.
            string q = (string)spec;
            if (string.IsNullOrWhiteSpace(q))
                throw new McpException(McpErrorCodes.InvalidParams, where + ": parameter is empty.");
            q = q.Trim();

            ElementId cat = SectionCategory(s, st);
            ElementId id = null;

            // A number is accepted without checking that such a parameter exists. The Revit
            // acceptance check further down is what rejects a bad id.
            if (long.TryParse(q, out long n))
                id = n.MakeElementId();
            else
            {
                if (Enum.TryParse(q, out BuiltInParameter bip) && bip != BuiltInParameter.INVALID)
                    id = new ElementId(bip);

                if (id == null)
                {
                    // The sample is null when the category has no instances in the project, and
                    // this step is then skipped.
                    Element sample = SampleElement(doc, cat);
                    Parameter pm = sample == null ? null : ArgParse.ResolveParameterOnElement(sample, q);
                    if (pm != null) id = pm.Id;
                }

                if (id == null)
                    id = new FilteredElementCollector(doc).OfClass(typeof(ParameterElement))
                        .Cast<ParameterElement>()
                        .FirstOrDefault(e => string.Equals(e.Name, q, StringComparison.OrdinalIgnoreCase))?.Id;
            }

            if (id == null)
                throw new McpException(McpErrorCodes.InvalidParams, where + ": no parameter '" + q
                    + "' was found for the " + SectionName(st)
                    + " section. describe_panel_schedule_templates with includeAvailableFields lists the ones it takes.",
                    new JObject { ["kind"] = "ParameterNotFound" });

            // Revit's own check of whether this parameter belongs in the section.
            if (!Safe(() => s.IsAcceptableParamIdAndCategoryId(column, id, cat)))
                throw new McpException(McpErrorCodes.InvalidParams, where + ": Revit does not accept '"
                    + ParamName(doc, id) + "' in the " + SectionName(st)
                    + " section. describe_panel_schedule_templates with includeAvailableFields"
                    + " lists the ones it takes.",
                    new JObject { ["kind"] = "ParameterNotAllowed", ["parameterId"] = id.GetIdValue() });

            return id;
        }

        /// <summary>The category the fields of a section are drawn from — the most common category among its parameter cells.</summary>
        public static ElementId SectionCategory(TableSectionData s, SectionType st)
        {
            // Only cells that hold a parameter vote on the category. Text and empty cells are
            // skipped.
            Dictionary<ElementId, int> counts = new Dictionary<ElementId, int>();
            for (int r = s.FirstRowNumber; r <= s.LastRowNumber; r++)
                for (int c = s.FirstColumnNumber; c <= s.LastColumnNumber; c++)
                {
                    if (CellParam(s, r, c) == null) continue;

                    ElementId cat = Safe(() => s.GetCellCategoryId(r, c));
                    if (cat == null || cat == ElementId.InvalidElementId) continue;

                    counts[cat] = counts.TryGetValue(cat, out int k) ? k + 1 : 1;
                }

            // Example: three circuit-category cells and one equipment-category cell give the
            // circuit category.
            if (counts.Count > 0)
                return counts.OrderByDescending(kv => kv.Value).First().Key;

            // A section without parameter cells falls back on its kind: the body holds
            // circuit fields, the summary load classification fields, the rest panel fields.
            switch (st)
            {
                case SectionType.Body: return new ElementId(BuiltInCategory.OST_ElectricalCircuit);
                case SectionType.Summary: return new ElementId(BuiltInCategory.OST_ElectricalLoadClassifications);
                default: return new ElementId(BuiltInCategory.OST_ElectricalEquipment);
            }
        }

        /// <summary>
        /// Maps an invalid id, a null and an exception from Revit all to null. Callers then need
        /// only one test for "no parameter here".
        /// </summary>
        public static ElementId CellParam(TableSectionData s, int r, int c)
        {
            ElementId id = Safe(() => s.GetCellParamId(r, c));
            return id != null && id != ElementId.InvalidElementId ? id : null;
        }

        /// <summary>
        /// Every configuration other than one column counts as two-column, across or down alike.
        /// </summary>
        public static bool IsTwoColumn(PanelScheduleTemplate t) =>
            Safe(() => t.GetTableData().PanelConfiguration) != PanelConfiguration.OneColumn;

        /// <summary>
        /// Finds the column that mirrors c in a two-column layout, or returns -1.
        /// </summary>
        public static int MirrorColumn(PanelScheduleTemplate t, TableSectionData b,
            BodyRows rows, int c)
        {
            if (!IsTwoColumn(t) || rows.FirstCircuitRow < 0)
                return -1;

            int first = b.FirstColumnNumber;
            int last = b.LastColumnNumber;
            // The mirror is the column at the same distance from the opposite edge. With columns 0
            // to 9, c = 2 gives m = 7, and the centre column of an odd count mirrors itself and is
            // rejected.
            int m = first + last - c;
            if (m == c || m < first || m > last)
                return -1;

            // Every pair from the outer edge inward to c must hold the same parameter in the first
            // circuit row. For c = 2 those are (0,9), (1,8) and (2,7), and one empty or differing
            // pair gives -1.
            for (int cc = first; cc <= Math.Min(c, m); cc++)
            {
                ElementId a = CellParam(b, rows.FirstCircuitRow, cc);
                ElementId z = CellParam(b, rows.FirstCircuitRow, first + last - cc);
                if (a == null || z == null || a != z) return -1;
            }
            return m;
        }

        /// <summary>
        /// The text a body column's heading cell shows, read from the top-left cell of any merge
        /// that covers it. Null where there is no heading row.
        /// </summary>
        public static string HeadingText(TableSectionData b, BodyRows rows, int c)
        {
            // Only the heading row nearest the circuit rows is read.
            int r = rows.HeadingRow;
            if (r < 0) return null;

            TableMergedCell m = Safe(() => b.GetMergedCell(r, c));
            // Revit keeps a merged cell's text in its top-left cell. If the heading spans columns
            // 3 to 5, asking for column 4 reads cell (r, 3).
            if (m != null && (m.Top != r || m.Left != c))
                return Safe(() => b.GetCellText(m.Top, m.Left));

            return Safe(() => b.GetCellText(r, c));
        }

        /// <summary>The font, text size, emphasis, alignment and, if asked, borders of a cell style.</summary>
        public static JObject StyleJson(TableCellStyle st, bool borders, Document doc)
        {
            // TextSize is divided by 96 to give inches, so 9 units reports as 3/32 inch. PaperKey
            // and Paper put the size in the output's paper units.
            JObject o = new JObject
            {
                ["font"] = st.FontName,
                [McpUnits.PaperKey("textSize")] = McpUnits.Paper(st.TextSize / TextSizeUnitsPerInch),
                ["bold"] = st.IsFontBold,
                ["italic"] = st.IsFontItalic,
                ["underline"] = st.IsFontUnderline,
                ["horizontalAlignment"] = st.FontHorizontalAlignment.ToString().ToLowerInvariant(),
                ["verticalAlignment"] = st.FontVerticalAlignment.ToString().ToLowerInvariant()
            };

            if (borders)
            {
                // Border line styles are written as names, and a side with no style is written as
                // null.
                o["borders"] = new JObject
                {
                    ["top"] = LineStyleName(doc, st.BorderTopLineStyle),
                    ["bottom"] = LineStyleName(doc, st.BorderBottomLineStyle),
                    ["left"] = LineStyleName(doc, st.BorderLeftLineStyle),
                    ["right"] = LineStyleName(doc, st.BorderRightLineStyle)
                };
            }
            return o;
        }

        /// <summary>
        /// Keeps the entries of style that differ from def. For nested objects such as borders only
        /// the changed sides are kept, and an object with no changes is dropped. Example: def
        /// {bold:false, borders:{top:A, left:B}} and style {bold:true, borders:{top:C, left:B}}
        /// give {bold:true, borders:{top:C}}. Keys found only in def are not reported.
        /// </summary>
        public static JObject StyleDiff(JObject def, JObject style)
        {
            JObject diff = new JObject();
            foreach (JProperty p in style.Properties())
            {
                if (p.Value is JObject sides && def[p.Name] is JObject defSides)
                {
                    JObject changed = new JObject(
                        sides.Properties().Where(s => !JToken.DeepEquals(s.Value, defSides[s.Name])));
                    if (changed.Count > 0) diff[p.Name] = changed;
                }
                else if (!JToken.DeepEquals(p.Value, def[p.Name]))
                    diff[p.Name] = p.Value;
            }
            return diff;
        }

        private static JToken LineStyleName(Document doc, ElementId id)
        {
            // A side with no line style gives null, the reverse of the "none" that
            // RequireLineStyle accepts.
            if (id == null || id == ElementId.InvalidElementId)
                return null;
            return doc.GetElement(id)?.Name ?? id.GetIdValue().ToString();
        }

        /// <summary>
        /// Matches name, in any case, against the subcategories of the Lines category. A match
        /// returns that subcategory's projection graphics style, which is what a cell border takes.
        /// </summary>
        private static ElementId RequireLineStyle(Document doc, string name, string where)
        {
            // "none" gives InvalidElementId, which the caller stores to clear that border.
            if (string.Equals(name, "none", StringComparison.OrdinalIgnoreCase))
                return ElementId.InvalidElementId;

            Category lines = doc.Settings.Categories[BuiltInCategory.OST_Lines];
            foreach (Category c in lines.SubCategories)
                if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                    return c.GetGraphicsStyle(GraphicsStyleType.Projection).Id;

            // An unknown name is reported with every existing line style name, so the caller can
            // pick a valid one.
            List<string> names = new List<string>();
            foreach (Category c in lines.SubCategories) names.Add(c.Name);
            throw new McpException(McpErrorCodes.InvalidParams, where + ": no line style '" + name + "'. "
                + "Line styles: " + string.Join(", ", McpSort.Names(names)) + ", or 'none'.",
                new JObject { ["kind"] = "LineStyleNotFound" });
        }

        /// <summary>Checks a style's keys, text size and alignments before it is applied.</summary>
        public static void ValidateStyle(JObject style, string where)
        {
            // A null style means no style was given, and it passes.
            if (style == null) return;

            HashSet<string> keys = new HashSet<string>
            {
                "font", "textSizeInches", "textSizeMm", "bold", "italic", "underline",
                "horizontalAlignment", "verticalAlignment", "borders"
            };
            // Any key outside this set is rejected, so a misspelt key fails and is not silently
            // ignored. The contents of "borders" are not checked here. ApplyStyle resolves their
            // line style names.
            foreach (JProperty p in style.Properties())
                if (!keys.Contains(p.Name))
                    throw new McpException(McpErrorCodes.InvalidParams, where + ": unknown style key '"
                        + p.Name + "'. Keys: " + string.Join(", ", keys) + ".");

            // ReadPaper reads the text size under a unit-suffixed key, and the result is in
            // inches. It must be above 0 and at most 1; for example 0.09375 (3/32") passes and 0
            // fails.
            double? fontIn = McpUnits.ReadPaper(style, "textSize", where);
            if (fontIn.HasValue && (fontIn.Value <= 0 || fontIn.Value > 1))
                throw new McpException(McpErrorCodes.InvalidParams, where + ": the text size must be between 0 and"
                    + " 1 inch of paper (textSizeInches 3/32\" = 0.09375, or textSizeMm 2.5).");

            // Parsed only to raise an error early. Absent alignments come back as null and pass.
            ParseEnum<HorizontalAlignmentStyle>(style.Value<string>("horizontalAlignment"),
                where + ".horizontalAlignment");
            ParseEnum<VerticalAlignmentStyle>(style.Value<string>("verticalAlignment"),
                where + ".verticalAlignment");
        }

        /// <summary>
        /// Null input gives null, meaning the key is absent. Parsing trims and ignores case, so "
        /// Center " matches. The error lists the enum's names in lower case.
        /// </summary>
        static T? ParseEnum<T>(string s, string where) where T : struct
        {
            if (s == null) return null;
            if (Enum.TryParse(s.Trim(), true, out T v)) return v;

            throw new McpException(McpErrorCodes.InvalidParams, where + ": '" + s + "' is not one of "
                + string.Join(", ", Enum.GetNames(typeof(T)).Select(n => n.ToLowerInvariant())) + ".");
        }

        /// <summary>Applies one override style to one cell.</summary>
        public static void ApplyStyle(Document doc, TableSectionData s, int r, int c, JObject style, string where)
        {
            // Starts from the cell's current style and its override flags, so keys absent from
            // style leave those settings and flags as they were.
            TableCellStyle st = s.GetTableCellStyle(r, c);
            TableCellStyleOverrideOptions o = st.GetCellStyleOverrideOptions();

            // Each value present in style sets its override flag together with the value. The
            // flags are what make the cell use its own value and not the section's.
            if (style["font"] != null) { o.Font = true; st.FontName = style.Value<string>("font"); }

            double? fontIn = McpUnits.ReadPaper(style, "textSize", where);
            // Inches are turned back to TextSize units, so 0.09375 in becomes 9.
            if (fontIn.HasValue) { o.FontSize = true; st.TextSize = fontIn.Value * TextSizeUnitsPerInch; }

            if (style["bold"] != null) { o.Bold = true; st.IsFontBold = style.Value<bool>("bold"); }
            if (style["italic"] != null) { o.Italics = true; st.IsFontItalic = style.Value<bool>("italic"); }
            if (style["underline"] != null) { o.Underline = true; st.IsFontUnderline = style.Value<bool>("underline"); }

            HorizontalAlignmentStyle? h = ParseEnum<HorizontalAlignmentStyle>(
                style.Value<string>("horizontalAlignment"), where);
            if (h.HasValue) { o.HorizontalAlignment = true; st.FontHorizontalAlignment = h.Value; }

            VerticalAlignmentStyle? v = ParseEnum<VerticalAlignmentStyle>(
                style.Value<string>("verticalAlignment"), where);
            if (v.HasValue) { o.VerticalAlignment = true; st.FontVerticalAlignment = v.Value; }

            // A border side that is given is resolved by name. An unknown name throws here, before
            // SetCellStyle is reached.
            if (style["borders"] is JObject borders)
            {
                if (borders["top"] != null)
                { o.BorderTopLineStyle = true; st.BorderTopLineStyle = RequireLineStyle(doc, (string)borders["top"], where + ".borders.top"); }
                if (borders["bottom"] != null)
                { o.BorderBottomLineStyle = true; st.BorderBottomLineStyle = RequireLineStyle(doc, (string)borders["bottom"], where + ".borders.bottom"); }
                if (borders["left"] != null)
                { o.BorderLeftLineStyle = true; st.BorderLeftLineStyle = RequireLineStyle(doc, (string)borders["left"], where + ".borders.left"); }
                if (borders["right"] != null)
                { o.BorderRightLineStyle = true; st.BorderRightLineStyle = RequireLineStyle(doc, (string)borders["right"], where + ".borders.right"); }
            }

            // The flags are stored on the style object before the style is written to the cell.
            st.SetCellStyleOverrideOptions(o);
            s.SetCellStyle(r, c, st);
        }

        /// <summary>
        /// Builds one template's listing entry. revitViewCounts comes from RevitViewCounts, and
        /// drawn is filtered to the schedules made from this template.
        /// </summary>
        public static JObject Summary(Document doc, PanelScheduleTemplate t,
            Dictionary<ElementId, int> revitViewCounts, List<DrawnSchedule> drawn, bool listDrawn)
        {
            PanelScheduleData data = t.GetTableData();

            // Only the header, summary and footer have a hidden flag, so the body never appears in
            // this list.
            JArray hidden = new JArray();
            if (data.IsHeaderSectionHidden) hidden.Add("header");
            if (data.IsSummarySectionHidden) hidden.Add("summary");
            if (data.IsFooterSectionHidden) hidden.Add("footer");

            // Drawn schedules are matched to this template by template id.
            DrawnSchedule[] mine = drawn.Where(x => x.TemplateId == t.Id).ToArray();

            JObject o = new JObject
            {
                ["templateId"] = t.Id.GetIdValue(),
                ["name"] = t.Name,
                ["scheduleType"] = TypeName(t.GetPanelScheduleType()),
                ["configuration"] = ConfigName(data.PanelConfiguration),
                ["isDefault"] = t.IsDefault,
                ["slots"] = data.NumberOfSlots,
                ["phaseLoadType"] = data.PhaseLoadType.ToString(),
                ["phasesAsCurrents"] = data.PhasesAsCurrents,
                ["hiddenSections"] = hidden,
                ["revitScheduleViewCount"] = revitViewCounts.TryGetValue(t.Id, out int n) ? n : 0,
                ["drawnScheduleCount"] = mine.Length
            };
            // The count is always reported, and the list of drawn schedules is added only when
            // asked for.
            if (listDrawn) o["drawnSchedules"] = DrawnJson(mine);
            return o;
        }

        /// <summary>The panel and view of each drawn schedule, by id and by name.</summary>
        public static JArray DrawnJson(IEnumerable<DrawnSchedule> drawn) => new JArray(drawn.Select(x => new JObject
        {
            ["panelId"] = x.Panel.Id.GetIdValue(),
            ["panelName"] = x.Panel.Name,
            ["viewId"] = x.View.Id.GetIdValue(),
            ["viewName"] = x.View.Name
        }));

        /// <summary>How many panel schedule views use each template.</summary>
        public static Dictionary<ElementId, int> RevitViewCounts(Document doc)
        {
            // Counts only real schedule views: view templates and panel schedule template views
            // are skipped, as are views whose template cannot be read.
            Dictionary<ElementId, int> counts = new Dictionary<ElementId, int>();
            foreach (PanelScheduleView v in new FilteredElementCollector(doc)
                     .OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>())
            {
                if (v.IsTemplate || Safe(() => v.IsPanelScheduleTemplate())) continue;
                ElementId tid = Safe(() => v.GetTemplate());
                if (tid == null || tid == ElementId.InvalidElementId) continue;
                counts[tid] = counts.TryGetValue(tid, out int n) ? n + 1 : 1;
            }
            return counts;
        }

        /// <summary>
        /// Describes one section. Each cell style and row height is reduced to a most-common
        /// default, and the body's circuit rows are folded into one entry per column.
        /// </summary>
        public static JObject SectionJson(Document doc, PanelScheduleTemplate t, SectionType st,
            bool borders, bool availableFields)
        {
            TableSectionData s = t.GetSectionData(st);
            JObject o = new JObject
            {
                ["firstRow"] = s.FirstRowNumber,
                ["lastRow"] = s.LastRowNumber,
                ["firstColumn"] = s.FirstColumnNumber,
                ["lastColumn"] = s.LastColumnNumber
            };
            // A section with no rows or no columns reports only its bounds and "empty".
            if (s.LastRowNumber < s.FirstRowNumber || s.LastColumnNumber < s.FirstColumnNumber)
            {
                o["empty"] = true;
                return o;
            }

            o[McpUnits.PaperKey("columnWidths")] = new JArray(
                Enumerable.Range(s.FirstColumnNumber, s.LastColumnNumber - s.FirstColumnNumber + 1)
                    .Select(c => (JToken)McpUnits.Paper(Safe(() => s.GetColumnWidth(c)) * MepCurveShared.InchesPerFoot)));

            // Each cell style is keyed by its compact JSON text, so cells with equal styles share
            // one key. styleUses counts how many cells use each key.
            Dictionary<(int, int), string> styleKeyAt = new Dictionary<(int, int), string>();
            Dictionary<string, JObject> styleByKey = new Dictionary<string, JObject>();
            Dictionary<string, int> styleUses = new Dictionary<string, int>();
            for (int r = s.FirstRowNumber; r <= s.LastRowNumber; r++)
                for (int c = s.FirstColumnNumber; c <= s.LastColumnNumber; c++)
                {
                    TableCellStyle cellStyle = Safe(() => s.GetTableCellStyle(r, c));
                    if (cellStyle == null) continue;
                    JObject styleJson = StyleJson(cellStyle, borders, doc);
                    string key = styleJson.ToString(Formatting.None);
                    styleKeyAt[(r, c)] = key;
                    styleByKey[key] = styleJson;
                    styleUses[key] = styleUses.TryGetValue(key, out int n) ? n + 1 : 1;
                }

            // The most common style becomes the default. Cells report only a StyleDiff against it.
            string defaultKey = styleUses.Count == 0 ? null
                : styleUses.OrderByDescending(kv => kv.Value).First().Key;
            if (defaultKey != null) o["defaultStyle"] = styleByKey[defaultKey];

            Dictionary<int, double> rowHeights = Enumerable.Range(s.FirstRowNumber, s.LastRowNumber - s.FirstRowNumber + 1)
                .ToDictionary(r => r, r => McpUnits.Paper(Safe(() => s.GetRowHeight(r)) * MepCurveShared.InchesPerFoot));
            // The most common row height; only rows that differ from it report their own.
            double defaultRowHeight = rowHeights.Values.GroupBy(h => h).OrderByDescending(g => g.Count()).First().Key;
            o[McpUnits.PaperKey("defaultRowHeight")] = defaultRowHeight;

            BodyRows rows = st == SectionType.Body ? ReadBodyRows(s) : null;
            // Only the body is split into rows, and only a body that has circuit rows gets the
            // circuitRows and circuitColumns entries.
            if (rows != null && rows.FirstCircuitRow >= 0)
            {
                int cr0 = rows.FirstCircuitRow;
                o["circuitRows"] = new JObject
                {
                    ["first"] = cr0,
                    ["last"] = rows.LastCircuitRow,
                    ["count"] = rows.LastCircuitRow - cr0 + 1,
                    // The height of the first circuit row.
                    [McpUnits.PaperKey("height")] = rowHeights[cr0]
                };

                // Circuit fields are reported once per column, read from the first circuit row.
                JArray cc = new JArray();
                for (int c = s.FirstColumnNumber; c <= s.LastColumnNumber; c++)
                {
                    ElementId param = CellParam(s, cr0, c);
                    JObject col = new JObject
                    {
                        ["column"] = c,
                        ["heading"] = HeadingText(s, rows, c) ?? ""
                    };
                    if (param != null) col["parameter"] = ParamJson(doc, param);

                    // How many circuit rows hold the same parameter, said only when not all do.
                    int held = 0;
                    int circuitRows = rows.LastCircuitRow - cr0 + 1;
                    // ElementId compares by value here. A column whose parameter changes among
                    // circuit rows reports how many of them match the first one.
                    for (int r = cr0; r <= rows.LastCircuitRow; r++) if (CellParam(s, r, c) == param) held++;
                    if (held != circuitRows) col["onlySomeCircuitRows"] = held;

                    // A style key is found only when the cell style could be read, and a found key
                    // also means defaultKey is set.
                    if (styleKeyAt.TryGetValue((cr0, c), out string css) && css != defaultKey)
                        col["style"] = StyleDiff(styleByKey[defaultKey], styleByKey[css]);

                    // mirrorColumn is added only for two-column layouts where the parameters pair
                    // up symmetrically.
                    int mirror = MirrorColumn(t, s, rows, c);
                    if (mirror >= 0) col["mirrorColumn"] = mirror;
                    cc.Add(col);
                }
                o["circuitColumns"] = cc;
            }

            JArray outRows = new JArray();
            for (int r = s.FirstRowNumber; r <= s.LastRowNumber; r++)
            {
                // Circuit rows were already described per column above, so they are not listed
                // again.
                if (rows != null && rows.IsCircuitRow(r))
                    continue; // circuitRows above

                JArray cells = new JArray();
                for (int c = s.FirstColumnNumber; c <= s.LastColumnNumber; c++)
                {
                    TableMergedCell merged = Safe(() => s.GetMergedCell(r, c));
                    // A merge counts only when it spans more than one cell. Revit may report a
                    // single-cell merge for an ordinary cell.
                    bool mergedHere = merged != null && (merged.Bottom > merged.Top || merged.Right > merged.Left);
                    if (mergedHere && (merged.Top != r || merged.Left != c))
                        continue; // covered by a merge started elsewhere

                    JObject cell = new JObject { ["column"] = c };

                    ElementId param = CellParam(s, r, c);
                    string text = Safe(() => s.GetCellText(r, c));
                    // A parameter takes the place of any text the cell shows, and text is listed
                    // only when the cell has no parameter.
                    if (param != null) cell["parameter"] = ParamJson(doc, param);
                    else if (!string.IsNullOrEmpty(text)) cell["text"] = text;

                    if (mergedHere)
                        cell["span"] = new JObject
                        {
                            ["rows"] = merged.Bottom - merged.Top + 1,
                            ["columns"] = merged.Right - merged.Left + 1
                        };

                    // A cell that only has its column number carries no content and is left out.
                    // Its style is not reported either.
                    if (cell.Count == 1)
                        continue; // no parameter, text or merge — not listed

                    if (styleKeyAt.TryGetValue((r, c), out string ks) && ks != defaultKey)
                        cell["style"] = StyleDiff(styleByKey[defaultKey], styleByKey[ks]);

                    cells.Add(cell);
                }

                JObject row = new JObject { ["row"] = r };
                // A body row outside the circuit rows says whether it is above or below them.
                if (rows != null) row["part"] = rows.HeadingRows.Contains(r) ? "heading" : "trailing";
                if (rowHeights[r] != defaultRowHeight) row[McpUnits.PaperKey("height")] = rowHeights[r];
                row["cells"] = cells;
                outRows.Add(row);
            }
            o["rows"] = outRows;

            // Listing available fields means reading a sample element and testing each of its
            // parameters, so it is done only on request.
            if (availableFields)
                o["availableFields"] = AvailableFields(doc, s, st);
            return o;
        }

        /// <summary>
        /// Gives one entry per requested section under its lower-case name.
        /// </summary>
        public static JObject Detail(Document doc, PanelScheduleTemplate t,
            IEnumerable<SectionType> sections, bool borders, bool availableFields)
        {
            JObject o = new JObject();
            foreach (SectionType st in sections)
            {
                // A section that throws is reported with its message, so the other sections are
                // still returned.
                try { o[SectionName(st)] = SectionJson(doc, t, st, borders, availableFields); }
                catch (Exception e) { o[SectionName(st)] = new JObject { ["error"] = e.Message }; }
            }
            return o;
        }

        /// <summary>
        /// Splits a body into heading, circuit and trailing rows. Circuit rows are those where
        /// more than half the cells are parameter cells; rows above them are headings and rows
        /// below them trailing.
        /// </summary>
        public static BodyRows ReadBodyRows(TableSectionData b)
        {
            // The first pass marks rows where parameter cells are a strict majority, keeping the
            // first and last such rows.
            BodyRows rows = new BodyRows();
            int nCols = b.LastColumnNumber - b.FirstColumnNumber + 1;
            for (int r = b.FirstRowNumber; r <= b.LastRowNumber; r++)
            {
                int parameterCells = 0;
                for (int c = b.FirstColumnNumber; c <= b.LastColumnNumber; c++)
                    if (Safe(() => b.GetCellType(r, c)) == CellType.Parameter) parameterCells++;
                // Example: with 9 columns, 5 parameter cells give 10 > 9 and the row is a circuit
                // row, while 4 give 8 and it is not.
                if (parameterCells * 2 > nCols)
                {
                    if (rows.FirstCircuitRow < 0) rows.FirstCircuitRow = r;
                    rows.LastCircuitRow = r;
                }
            }
            // The second pass puts every row above the circuit block, or every row when there is
            // none, into HeadingRows and rows below it into TrailingRows.
            for (int r = b.FirstRowNumber; r <= b.LastRowNumber; r++)
            {
                if (rows.FirstCircuitRow < 0 || r < rows.FirstCircuitRow) rows.HeadingRows.Add(r);
                else if (r > rows.LastCircuitRow) rows.TrailingRows.Add(r);
            }
            return rows;
        }

        /// <summary>
        /// The never-written flag is added only when it applies. NeverWrittenNotes later looks for
        /// this flag to build its notes.
        /// </summary>
        public static JObject ParamJson(Document doc, ElementId id)
        {
            JObject o = new JObject { ["id"] = id.GetIdValue(), ["name"] = ParamName(doc, id) };
            if (NeverWritten(id, out ManagedParameters.NativeParameterRule rule))
                o["neverWrittenByDorleRa"] = true;
            return o;
        }

        /// <summary>Whether a built-in (negative id) parameter has a managed rule that hides it.</summary>
        public static bool NeverWritten(ElementId id, out ManagedParameters.NativeParameterRule rule)
        {
            // Element-id parameters (non-negative) never have a rule and always return false. A
            // rule that exists but does not hide also returns false.
            rule = null;
            long n = id.GetIdValue();
            return n < 0 && ManagedParameters.TryGetNativeRule((BuiltInParameter)n, out rule) && rule.Hide;
        }

        /// <summary>
        /// One note for each distinct never-written parameter found in a result, with the
        /// guidance of its rule.
        /// </summary>
        public static JArray NeverWrittenNotes(Document doc, JToken json)
        {
            // Scans every "parameter" token at any depth and every entry of any "fields" array,
            // which covers both SectionJson cells and AvailableFields output.
            JArray notes = new JArray();
            HashSet<long> done = new HashSet<long>();
            foreach (JToken t in json.SelectTokens("$..parameter").Concat(json.SelectTokens("$..fields[*]")))
            {
                if (!(t is JObject o) || !o.Value<bool?>("neverWrittenByDorleRa").GetValueOrDefault()) continue;
                long id = o.Value<long>("id");
                // The id is recorded before the rule is looked up, so each parameter gets at most
                // one note even when it appears many times.
                if (!done.Add(id) || !NeverWritten(id.MakeElementId(), out ManagedParameters.NativeParameterRule rule)) continue;
                notes.Add(new JObject { ["parameter"] = o["name"], ["note"] = ManagedParameters.GuidanceFor(rule, doc) });
            }
            return notes;
        }

        /// <summary>
        /// The parameters of a sample element of the section's category that Revit accepts in
        /// the section's first column, sorted by name.
        /// </summary>
        public static JObject AvailableFields(Document doc, TableSectionData s, SectionType st)
        {
            // Acceptance is tested only against the first column, so a field listed here may still
            // be refused in another column.
            int probe = s.FirstColumnNumber;
            ElementId cat = SectionCategory(s, st);
            Element sample = SampleElement(doc, cat);

            JObject o = new JObject
            {
                ["category"] = Safe(() => Category.GetCategory(doc, cat)?.Name)
            };

            // Without a sample element there is nothing to enumerate. The note tells the caller
            // that ResolveParam can still find a parameter by name.
            if (sample == null)
            {
                o["fields"] = new JArray();
                o["note"] = "No element of this category is in the project to read parameters from."
                    + " A parameter can still be named by its BuiltInParameter name or project parameter name.";
                return o;
            }

            // Parameters are de-duplicated by id, and those whose id cannot be read are skipped.
            HashSet<long> seen = new HashSet<long>();
            List<JObject> fields = new List<JObject>();
            foreach (Parameter p in sample.Parameters)
            {
                ElementId pid = Safe(() => p.Id);
                if (pid == null || !seen.Add(pid.GetIdValue()))
                    continue;
                if (!Safe(() => s.IsAcceptableParamIdAndCategoryId(probe, pid, cat)))
                    continue;

                JObject f = ParamJson(doc, pid);
                // The parameter's own definition name replaces the name from ParamJson when it has
                // one.
                if (p.Definition?.Name != null) f["name"] = p.Definition.Name;
                fields.Add(f);
            }

            // Fields are ordered by name through McpSort.ByName.
            o["fields"] = new JArray(McpSort.ByName(fields, f => (string)f["name"]));
            return o;
        }

        /// <summary>The value of f, or the default of T when f throws.</summary>
        public static T Safe<T>(Func<T> f)
        {
            // Every exception is swallowed, and the caller gets null, false or zero. Callers treat
            // that as "absent" or "not allowed".
            try { return f(); }
            catch { return default(T); }
        }
    }
}
