using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The Revit-native schedule surface a quantity takeoff is built on: creating a schedule for a
    /// category, finding and filtering its fields, and reading its rows back. A shape Revit refuses
    /// to schedule is named back to the caller rather than guessed around.
    /// </summary>
    internal static class RevitScheduleShared
    {
        // The schedule surface read as a quantity takeoff: family instances, so the exported rows
        // carry the parameters a takeoff needs — length, count, size, system type, mark, comments.
        public static readonly string[] TakeoffFieldCandidates = new[]
        {
            "System Type", "Family and Type", "Size", "Length", "Count"
        };

        // Itemized quantities — the usual totals on a conduit/wire/cable-tray/duct run takeoff.
        public static readonly string[] DefaultTotalFields = new[] { "Length", "Count", "Area", "Volume" };

        // An Areas schedule lists one area scheme: the one named, the only one, or with pickFirst
        // the first; otherwise the caller is told which schemes there are to name.
        public static ViewSchedule Create(Document doc, Category cat, string areaScheme, bool pickFirst)
        {
            // Any category other than Areas is created without a scheme; an areaScheme passed for
            // it is refused here rather than silently dropped.
            if (DmExtensions.GetIdValue(cat.Id) != (long) BuiltInCategory.OST_Areas)
            {
                if (!string.IsNullOrWhiteSpace(areaScheme))
                    throw new McpException(JsonRpcCodes.InvalidParams,
                        "areaScheme is only for an Areas schedule, not " + cat.Name + ".",
                        new JObject { ["kind"] = "NotAnAreaSchedule" });
                return ViewSchedule.CreateSchedule(doc, cat.Id);
            }

            // Sorted by name, so "the first" scheme under pickFirst, and the order of names listed
            // back in an error, are the same on every call.
            var schemes = McpSort.ByName(new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>(),
                s => s.Name);
            // With no scheme at all there is no valid scheme id to pass to CreateSchedule, so the
            // call is refused before creating anything.
            if (schemes.Count == 0)
                throw new McpException(McpErrorCodes.StateConflict,
                    "The project has no area schemes, so there is nothing for an Areas schedule to list.",
                    AreaSchemes("NoAreaScheme", schemes));
            AreaScheme scheme;
            if (!string.IsNullOrWhiteSpace(areaScheme))
            {
                // The name is matched case-insensitively, or as the scheme's element id written in
                // invariant digits, so a caller may pass either "Gross Building" style names or an
                // id such as "12345".
                var want = areaScheme.Trim();
                scheme = schemes.FirstOrDefault(s => string.Equals(s.Name, want, StringComparison.OrdinalIgnoreCase)
                    || DmExtensions.GetIdValue(s.Id).ToString(CultureInfo.InvariantCulture) == want);
                if (scheme == null)
                    throw new McpException(JsonRpcCodes.InvalidParams,
                        "There is no area scheme '" + want + "'. Area schemes: "
                        + string.Join(", ", schemes.Select(s => s.Name)) + ".",
                        AreaSchemes("UnknownAreaScheme", schemes));
            }
            else if (schemes.Count > 1 && !pickFirst)
                throw new McpException(JsonRpcCodes.InvalidParams,
                    "An Areas schedule lists one area scheme; pass areaScheme naming one of: "
                    + string.Join(", ", schemes.Select(s => s.Name)) + ".",
                    AreaSchemes("AreaSchemeRequired", schemes));
            else
                scheme = schemes[0];
            // Only reached with a scheme chosen: the named one, the only one, or with pickFirst
            // the first by name.
            return ViewSchedule.CreateSchedule(doc, cat.Id, scheme.Id);
        }

        public static ViewSchedule RequireSchedule(Document doc, long id)
        {
            var el = doc.GetElement(DmExtensions.MakeElementId(id));
            if (el == null)
                throw new McpException(McpErrorCodes.NotFound, $"scheduleId {id} not found.",
                    new JObject { ["kind"] = "NotFound" });
            // An element that exists but is some other view or element is reported by its class
            // and name, so the caller can tell a wrong id from a missing one.
            if (el is ViewSchedule vs) return vs;
            throw new McpException(McpErrorCodes.NotFound,
                $"scheduleId {id} is a {el.GetType().Name} ('{AnnotationShared.SafeName(el)}'), not a Revit schedule. "
                + "Panel schedules and DorleRa's drafted schedules are not read by this tool.",
                new JObject { ["kind"] = "NotASchedule" });
        }

        // Every field a schedule of this category can show, each name read through the document;
        // a field whose name cannot be read, or is empty, is left out.
        public static List<(string Name, SchedulableField Field)> Fields(Document doc, ScheduleDefinition def)
        {
            var result = new List<(string, SchedulableField)>();
            foreach (SchedulableField f in def.GetSchedulableFields())
            {
                string name;
                // A field whose name Revit cannot read is skipped rather than failing the whole
                // listing.
                try { name = f.GetName(doc); } catch { continue; }
                if (!string.IsNullOrEmpty(name)) result.Add((name, f));
            }
            return result;
        }

        // Name or BuiltInParameter — a BuiltInParameter whose key the whole name matches first,
        // then the exact name (case-insensitive). Returns null rather than guessing a near miss.
        public static SchedulableField FindField(List<(string Name, SchedulableField Field)> fields, string want)
        {
            // A name that parses as a BuiltInParameter is tried by parameter id first, since a
            // display name can repeat across fields while the parameter id does not; INVALID is
            // excluded because it matches nothing.
            if (Enum.TryParse<BuiltInParameter>(want, out var bip) && bip != BuiltInParameter.INVALID)
            {
                var pid = new ElementId(bip);
                var byParam = fields.FirstOrDefault(f => f.Field.ParameterId == pid);
                // A BuiltInParameter with no field here falls through to the name match rather
                // than returning null.
                if (byParam.Field != null) return byParam.Field;
            }
            // With duplicate names the first field in schedulable-field order wins.
            var named = fields.FirstOrDefault(f => string.Equals(f.Name, want, StringComparison.OrdinalIgnoreCase));
            return named.Field;
        }

        public static McpException UnknownField(string want, string argName,
            List<(string Name, SchedulableField Field)> fields, Category cat)
        {
            // Duplicate names collapse case-insensitively and at most 120 are listed; with 300
            // names the message shows 120 then "…", while the count still says 300.
            var names = fields.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return new McpException(JsonRpcCodes.InvalidParams,
                $"{argName}: '{want}' is not a field a {cat?.Name ?? "this"} schedule can show. "
                + $"Available ({names.Count}): " + string.Join(", ", names.Take(120))
                + (names.Count > 120 ? ", …" : "") + ".",
                new JObject { ["kind"] = "UnknownScheduleField", ["field"] = want });
        }

        // The definition's own field for a schedulable field, matched on parameter and field type.
        public static ScheduleField FieldInDefinition(ScheduleDefinition def, SchedulableField sf)
        {
            foreach (var fid in def.GetFieldOrder())
            {
                var f = def.GetField(fid);
                // Parameter id alone is not enough: the same parameter can appear as an instance
                // field and as, for example, a count or formula-derived field, so the field type
                // must match too.
                if (f.ParameterId == sf.ParameterId && f.FieldType == sf.FieldType) return f;
            }
            return null;
        }

        public static ScheduleFilterType ParseComparison(string s)
        {
            // A null comparison means equals; matching is on the trimmed, lower-cased word, so
            // "NotEquals" and " notequals " are the same.
            switch ((s ?? "equals").Trim().ToLowerInvariant())
            {
                case "equals": return ScheduleFilterType.Equal;
                case "notequals": return ScheduleFilterType.NotEqual;
                case "contains": return ScheduleFilterType.Contains;
                case "notcontains": return ScheduleFilterType.NotContains;
                case "beginswith": return ScheduleFilterType.BeginsWith;
                case "notbeginswith": return ScheduleFilterType.NotBeginsWith;
                case "endswith": return ScheduleFilterType.EndsWith;
                case "notendswith": return ScheduleFilterType.NotEndsWith;
                case "greaterthan": return ScheduleFilterType.GreaterThan;
                case "greaterthanorequal": return ScheduleFilterType.GreaterThanOrEqual;
                case "lessthan": return ScheduleFilterType.LessThan;
                case "lessthanorequal": return ScheduleFilterType.LessThanOrEqual;
                default:
                    throw new McpException(JsonRpcCodes.InvalidParams,
                        "filters[].comparison '" + s + "' is not one of equals, notEquals, contains, "
                        + "notContains, beginsWith, notBeginsWith, endsWith, notEndsWith, greaterThan, "
                        + "greaterThanOrEqual, lessThan, lessThanOrEqual.");
            }
        }

        // A field filter compares on a ScheduleFilter's typed value: a double on a measurable field,
        // a string, an integer, and an ElementId for each type, level or phase of that name — tried
        // in that order, keeping the first Revit accepts.
        public static void AddFilter(Document doc, ScheduleDefinition def, ScheduleField field,
            ScheduleFilterType type, string value)
        {
            ForgeTypeId spec = null;
            // Fields with no spec type throw here, which leaves spec null and skips the measured
            // candidate.
            try { spec = field.GetSpecTypeId(); } catch { }
            var candidates = new List<Func<ScheduleFilter>>();
            bool measurable = false;
            try { measurable = spec != null && UnitUtils.IsMeasurableSpec(spec); } catch { }
            if (measurable)
            {
                // A bare number or a value with units, read in the field's own spec.
                double? dv = null;
                // A value that does not parse in the field's spec adds no measured candidate, and
                // the string and integer forms are still tried.
                try { dv = McpUnits.ParseQuantity(doc, spec, value,
                    $"filter on '{field.GetName()}'", out _); }
                catch (McpException) { /* not measurable in that spec — no measured candidate */ }
                if (dv.HasValue) { var d = dv.Value; candidates.Add(() => new ScheduleFilter(field.FieldId, type, d)); }
            }
            // The string form is always a candidate, so a filter always has at least one to try.
            candidates.Add(() => new ScheduleFilter(field.FieldId, type, value));
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv))
                candidates.Add(() => new ScheduleFilter(field.FieldId, type, iv));
            // Element types, levels and phases whose names match give one ElementId candidate
            // each; several same-named elements are tried in collector order.
            var fieldValues = new FilteredElementCollector(doc).WhereElementIsElementType()
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(Level)))
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(Phase)))
                .Where(t => string.Equals(t.Name, value, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var fv in fieldValues)
            {
                var id = fv.Id;
                candidates.Add(() => new ScheduleFilter(field.FieldId, type, id));
            }
            Exception last = null;
            foreach (var make in candidates)
            {
                // The first candidate Revit accepts is kept and the rest are never tried; last is
                // cleared so a success after earlier failures is not reported as an error.
                try { def.AddFilter(make()); last = null; break; }
                catch (Exception ex) { last = ex; }
            }
            // Only the last rejection's message reaches the caller, since each later candidate
            // overwrites it.
            if (last != null)
                throw new McpException(JsonRpcCodes.InvalidParams,
                    $"Could not filter '{field.GetName()}' {type} '{value}': {last.Message}. "
                    + "Measured fields take a bare number in the reporting unit (ft / m, in / mm, CFM / L/s … — the unit "
                    + "get_element_data reports) or a value with units (e.g. 2\" or 10' or 300 mm); "
                    + "a field that names an element (System Type, Level, Phase) takes that element's exact name.",
                    new JObject { ["kind"] = "InvalidScheduleFilter", ["field"] = field.GetName() });
        }

        // Headings are the visible fields' column headings; rows are the body section's rows.
        // Rows whose every cell is empty are skipped, as is a row that repeats the headings.
        public static JObject Read(ViewSchedule vs, int maxRows)
        {
            var def = vs.Definition;
            var headings = new List<string>();
            foreach (var fid in def.GetFieldOrder())
            {
                var f = def.GetField(fid);
                if (f.IsHidden) continue;
                string heading;
                // A heading that cannot be read falls back to the field's name, so the columns
                // array keeps one entry per visible field.
                try { heading = f.ColumnHeading; } catch { heading = f.GetName(); }
                headings.Add(heading);
            }

            var rows = new JArray(); int matched = 0;
            var body = vs.GetTableData().GetSectionData(SectionType.Body);
            if (body != null)
            {
                for (int r = body.FirstRowNumber; r <= body.LastRowNumber; r++)
                {
                    var cells = new List<string>();
                    for (int c = body.FirstColumnNumber; c <= body.LastColumnNumber; c++)
                    {
                        string t;
                        // A cell Revit cannot render reads as empty rather than aborting the read.
                        try { t = vs.GetCellText(SectionType.Body, r, c); } catch { t = ""; }
                        cells.Add(t ?? "");
                    }
                    if (cells.All(string.IsNullOrEmpty)) continue;
                    // Only a row with exactly as many cells as visible headings, equal in order,
                    // is taken for the heading row.
                    if (cells.Count == headings.Count && cells.SequenceEqual(headings)) continue; // The title row when the heading data row is shown.
                    // rowCount counts every data row, including those beyond maxRows, so
                    // truncation can report how many were left out.
                    matched++;
                    // A maxRows of zero or less returns no rows but still counts them all.
                    if (rows.Count < maxRows) rows.Add(new JArray(cells.Select(x => (JToken) x).ToArray()));
                }
            }

            var result = new JObject
            {
                ["scheduleId"] = DmExtensions.GetIdValue(vs.Id),
                ["name"] = vs.Name,
                ["category"] = CategoryName(vs.Document, def.CategoryId),
                ["itemized"] = def.IsItemized,
                ["columns"] = new JArray(headings.Select(x => (JToken) x).ToArray()),
                ["rowCount"] = matched,
                ["rows"] = rows,
            };
            ArgParse.AttachTruncation(result, matched, rows.Count,
                "Filter the schedule, or set itemize:false, to shorten it.");
            return result;
        }

        // The schedule's category name, or Multi-Category for a schedule without one.
        public static string CategoryName(Document doc, ElementId catId)
        {
            // A schedule with no category id is multi-category; a lookup that fails returns null
            // rather than a name.
            if (catId == null || catId == ElementId.InvalidElementId) return "Multi-Category";
            try { return Category.GetCategory(doc, catId)?.Name; } catch { return null; }
        }

        private static JObject AreaSchemes(string kind, List<AreaScheme> schemes) => new JObject
        {
            ["kind"] = kind,
            ["areaSchemes"] = new JArray(schemes.Select(s => (JToken) new JObject
            {
                ["id"] = DmExtensions.GetIdValue(s.Id),
                ["name"] = s.Name,
            }).ToArray()),
        };
    }
}
