/*
 * Turns Revit project settings into JSON rows for a reader and resolves user-supplied strings back
 * into Revit ids and elements for writers. ForgeTypeIds for specs, units and symbols are named
 * through three reflection-built maps, created lazily on first use and shared afterwards. Resolve
 * matches text in a fixed order: name, then full or bare TypeId, then a unique label. It throws an
 * McpException listing the choices when nothing matches. Most row builders wrap each Revit read in
 * its own try/catch, so a failing property drops only its key and the rest of the row is still
 * built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Shared between the describe_project_settings reader and the alter_* writers:
    /// section names, spec/unit/symbol/colour/pattern/graphics-style lookups and
    /// serialisation. The display-unit ForgeTypeIds ride next to every value.</summary>
    internal static class ProjectSettingsShared
    {
        /// <summary>The project-settings sections, one tool surface, one dispatch.</summary>
        public static readonly string[] Sections = { "project_info", "units", "global_parameters", "object_styles", "line_styles", "line_patterns", "text_types" };

        // ---------- types <-> machine ids ----------

        /// <summary>Bare type id -> public static ForgeTypeId property name. Reflection,
        /// so new Revit releases' unit families work unchanged.</summary>
        private static readonly Lazy<IdNames>
            _specs = new Lazy<IdNames>(() => Map(typeof(SpecTypeId))),
            _units = new Lazy<IdNames>(() => Map(typeof(UnitTypeId))),
            _symbols = new Lazy<IdNames>(() => Map(typeof(SymbolTypeId)));

        /// <summary>
        /// NameByBase keeps the first property name seen for each bare id, and ByName keeps the
        /// first id seen for each property name, so later aliases never overwrite earlier entries.
        /// </summary>
        private sealed class IdNames
        {
            /// <summary>
            /// Bare ids are matched exactly, with ordinal comparison.
            /// </summary>
            public readonly Dictionary<string, string> NameByBase = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// This map is case-insensitive, so NameOf's clash check ignores case when it tests a
            /// guessed name.
            /// </summary>
            public readonly Dictionary<string, ForgeTypeId> ByName = new Dictionary<string, ForgeTypeId>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans the type's own public static properties first and then those of its directly
        /// nested public types (for example SpecTypeId.Boolean), all into one map. Outer names
        /// therefore win when two properties share a bare id.
        /// </summary>
        private static IdNames Map(Type t)
        {
            var m = new IdNames();
            Add(t, m);
            foreach (var nested in t.GetNestedTypes(System.Reflection.BindingFlags.Public))
                Add(nested, m);

            return m;
        }

        private static void Add(Type x, IdNames m)
        {
            // Only ForgeTypeId-typed properties count. Ids whose bare form is null or empty are
            // skipped, because they could not be looked up later.
            foreach (var p in x.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (p.PropertyType != typeof(ForgeTypeId)) continue;
                ForgeTypeId id;
                // A getter that throws is skipped rather than aborting the whole map.
                try { id = (ForgeTypeId)p.GetValue(null); } catch { continue; }
                string b = McpTypeIds.Bare(id);
                if (string.IsNullOrEmpty(b)) continue;
                if (!m.NameByBase.ContainsKey(b)) m.NameByBase[b] = p.Name;
                if (!m.ByName.ContainsKey(p.Name)) m.ByName[p.Name] = id;
            }
        }

        /// <summary>
        /// The first call to any of these builds that family's map. Lazy's default mode makes the
        /// build thread-safe.
        /// </summary>
        public static string SpecName(ForgeTypeId id) => NameOf(_specs.Value, id);
        public static string UnitName(ForgeTypeId id) => NameOf(_units.Value, id);
        public static string SymbolName(ForgeTypeId id) => NameOf(_symbols.Value, id);

        // An id no property maps to falls back to its last segment, upper-cased the
        // way the API names them, or to the full TypeId when that guess already names
        // another property.
        private static string NameOf(IdNames m, ForgeTypeId id)
        {
            // Bare may return null, and a Dictionary lookup with a null key would throw, so null
            // becomes an empty string here.
            string b = McpTypeIds.Bare(id) ?? "";
            if (m.NameByBase.TryGetValue(b, out var n)) return n;

            // Fallback naming: if the bare id ends ":fooBar" and no property maps to it, the guess
            // is "FooBar". If ByName already holds "FooBar" for a different id, the full TypeId is
            // returned instead, so two ids never share one name.
            int i = b.LastIndexOf(':');
            string tail = i >= 0 ? b.Substring(i + 1) : b;
            // An empty tail, including a null id, returns the raw TypeId, which is null for a null
            // id.
            if (tail.Length == 0) return id?.TypeId;
            string guess = char.ToUpperInvariant(tail[0]) + tail.Substring(1);
            return m.ByName.ContainsKey(guess) ? id.TypeId : guess;
        }

        /// <summary>
        /// These label helpers turn any LabelUtils exception into null. Resolve's label comparison
        /// and the row builders can then treat "no label" uniformly.
        /// </summary>
        public static string SpecLabel(ForgeTypeId id) { try { return LabelUtils.GetLabelForSpec(id); } catch { return null; } }
        public static string UnitLabel(ForgeTypeId id) { try { return LabelUtils.GetLabelForUnit(id); } catch { return null; } }
        public static string SymbolLabel(ForgeTypeId id) { try { return LabelUtils.GetLabelForSymbol(id); } catch { return null; } }

        /// <summary>The label of UnitUtils.GetDiscipline for the spec, or null.</summary>
        public static string DisciplineLabel(ForgeTypeId spec)
        {
            // Any failure, whether getting the discipline or its label, yields null.
            try { return LabelUtils.GetLabelForDiscipline(UnitUtils.GetDiscipline(spec)); }
            catch { return null; }
        }

        // ---------- resolution ----------

        private static ForgeTypeId Resolve(string s, IEnumerable<ForgeTypeId> candidates,
            Func<ForgeTypeId, string> name, Func<ForgeTypeId, string> label, string arg, string noun, string kind)
        {
            // Null input is treated as empty after trimming. The order is: property name
            // (case-insensitive), then full TypeId or bare id, then label. A label counts only
            // when exactly one candidate carries it.
            s = (s ?? "").Trim();
            // The candidates are materialised once because they are enumerated several times
            // below.
            var all = candidates.ToList();
            var hit = all.FirstOrDefault(c => string.Equals(name(c), s, StringComparison.OrdinalIgnoreCase))
                   ?? all.FirstOrDefault(c => string.Equals(c.TypeId, s, StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(McpTypeIds.Bare(c), s, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;

            // Zero label matches, or several, fall through to the error below.
            var byLabel = all.Where(c => string.Equals(label(c), s, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byLabel.Count == 1) return byLabel[0];

            // Several candidates sharing a label produce a message listing their names. Otherwise
            // up to 60 choices are shown, each followed by its label in parentheses when that
            // differs from the name. With 75 candidates, the first 60 appear followed by "… (75 in
            // all)".
            string choices = byLabel.Count > 1
                ? "'" + s + "' is the label of several: " + string.Join(", ", byLabel.Select(name)) + "; pass one of those names."
                : "Choices: " + string.Join(", ", all.Take(60).Select(c =>
                    name(c) + (label(c) != null && !string.Equals(label(c), name(c), StringComparison.OrdinalIgnoreCase) ? " (" + label(c) + ")" : "")))
                  + (all.Count > 60 ? " … (" + all.Count + " in all)" : "") + ".";

            // The "kind" value lets callers tell UnknownSpec, UnknownUnit and UnknownSymbol apart
            // without parsing the message.
            throw new McpException(McpErrorCodes.InvalidParams, arg + ": unknown " + noun + " '" + s + "'. " + choices,
                new JObject { ["kind"] = kind });
        }

        /// <summary>A spec by its name ("Length", "LineWeightNumber", ...) or its label.</summary>
        public static ForgeTypeId ResolveSpec(string s, IEnumerable<ForgeTypeId> candidates, string arg)
            => Resolve(s, candidates, SpecName, SpecLabel, arg, "spec", "UnknownSpec");

        /// <summary>A display unit the spec accepts — by UnitName ("Feet",
        /// "FractionalInches", ...) or label ("Inches").</summary>
        public static ForgeTypeId ResolveUnit(string s, ForgeTypeId spec, string arg)
            => Resolve(s, UnitUtils.GetValidUnits(spec), UnitName, UnitLabel, arg, "unit for " + SpecName(spec), "UnknownUnit");

        /// <summary>A rounding symbol the unit accepts — "none" (the API's explicit
        /// no-symbol) or a SymbolTypeId name.</summary>
        public static ForgeTypeId ResolveSymbol(string s, ForgeTypeId unit, string arg)
        {
            // Blank input or "none" returns an empty ForgeTypeId, the API's explicit no-symbol
            // value. This matches the "none" that UnitRow writes out.
            if (string.IsNullOrWhiteSpace(s) || string.Equals(s.Trim(), "none", StringComparison.OrdinalIgnoreCase))
                return new ForgeTypeId();
            // Empty symbols are removed from the candidates, so "none" is the only way to pick no
            // symbol and the error's choices never list an empty entry.
            var valid = FormatOptions.GetValidSymbols(unit).Where(x => x != null && !x.Empty()).ToList();
            return Resolve(s, valid, SymbolName, SymbolLabel, arg, "symbol for " + UnitName(unit) + " ('none' for no symbol)", "UnknownSymbol");
        }

        // ---------- input units ----------

        /// <summary>A length given in inches or in millimetres, returned in feet;
        /// passing both is an error.</summary>
        public static double? InchesOrMm(JObject o, string name)
        {
            // For name "offset", the keys read are "offsetInches" and "offsetMm". The value is
            // divided into feet, Revit's internal length unit, and null is returned when neither
            // key is present.
            double? inches = o.Value<double?>(name + "Inches"), mm = o.Value<double?>(name + "Mm");
            if (inches != null && mm != null)
                throw new McpException(McpErrorCodes.InvalidParams, "Pass " + name + "Inches OR " + name + "Mm, not both.", null);
            return inches != null ? inches / MepCurveShared.InchesPerFoot : (mm != null ? mm / MepCurveShared.MmPerFoot : (double?)null);
        }

        // ---------- serialisation ----------

        public static JToken Ref(Document doc, ElementId id)
        {
            // Null is returned for a null or invalid id, and for an id whose element no longer
            // exists. Otherwise the result is {id, name}.
            if (id == null || id == ElementId.InvalidElementId) return JValue.CreateNull();
            Element e = doc.GetElement(id);
            return e != null
                ? (JToken)new JObject { ["id"] = id.GetIdValue(), ["name"] = e.Name }
                : JValue.CreateNull();
        }

        /// <summary>"#RRGGBB", or null for a missing or invalid colour.</summary>
        public static string Hex(Color c) => c != null && c.IsValid ? ViewFilterShared.Hex(c) : null;

        // Colours are parsed by ViewFilterShared — the one implementation for the
        // MCP's colour contract (#RRGGBB or r,g,b) across every tool that takes one.
        public static Color ParseColor(string s, string arg)
        {
            // Only McpException from the shared parser is replaced, with a BadColor kind and a
            // message naming both accepted forms. Other exceptions propagate unchanged.
            try { return ViewFilterShared.ParseColor(s, arg); }
            catch (McpException)
            {
                throw new McpException(McpErrorCodes.InvalidParams, arg + " '" + s + "' is not a colour. Use \"#RRGGBB\" or \"r,g,b\" (0-255 each).",
                    new JObject { ["kind"] = "BadColor" });
            }
        }

        // ---------- line patterns ----------

        public static ElementId ResolveLinePattern(Document doc, string s, string arg)
        {
            // Matching order: "Solid" in any case, then numeric text that is the id of a
            // LinePatternElement, then name. Numeric text that is not such an id falls through to
            // the name lookup.
            s = (s ?? "").Trim();
            if (string.Equals(s, "Solid", StringComparison.OrdinalIgnoreCase))
                return LinePatternElement.GetSolidPatternId();

            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
                && doc.GetElement(id.MakeElementId()) is LinePatternElement byId)
                return byId.Id;

            // The API's name lookup is tried first. The collector pass then compares names
            // ignoring case.
            var byName = LinePatternElement.GetLinePatternElementByName(doc, s)
                      ?? new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>()
                         .FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase));
            if (byName != null) return byName.Id;

            throw new McpException(McpErrorCodes.InvalidParams, arg + ": no line pattern named '" + s + "'. Use 'Solid' or a name from "
                + "describe_project_settings sections ['line_patterns'].",
                new JObject { ["kind"] = "LinePatternNotFound" });
        }

        /// <summary>"Solid" for the solid pattern, null when there is no pattern or the
        /// element is gone, else its name.</summary>
        public static JToken LinePatternRef(Document doc, ElementId id)
        {
            // The solid id is checked before GetElement, so the solid pattern always reads as
            // "Solid", whatever its element's name is.
            if (id == null || id == ElementId.InvalidElementId) return JValue.CreateNull();
            if (id == LinePatternElement.GetSolidPatternId()) return "Solid";
            string n = doc.GetElement(id)?.Name;
            return n != null ? (JToken)n : JValue.CreateNull();
        }

        public static int CheckLineWeight(int w, string arg)
        {
            // The range is 1 to 16 inclusive. Returning w lets callers validate inline.
            if (w < 1 || w > 16)
                throw new McpException(McpErrorCodes.InvalidParams, string.Format("{0} {1} is not a line weight; Revit's line weights are 1–16.", arg, w),
                    new JObject { ["kind"] = "BadLineWeight" });
            return w;
        }

        // ---------- global parameter VALUES ----------

        /// <summary>The text form of a JSON value: empty for null, "1"/"0" for a
        /// boolean, a round-trip invariant string for a float, else its ToString.</summary>
        public static string ValueText(JToken t)
        {
            // Examples: true gives "1", and 2.5 gives "2.5". The "R" format with the invariant
            // culture keeps a "." decimal point and full precision, whatever the current culture.
            if (t == null || t.Type == JTokenType.Null) return "";
            if (t.Type == JTokenType.Boolean) return (bool)t ? "1" : "0";
            if (t.Type == JTokenType.Float) return ((double)t).ToString("R", CultureInfo.InvariantCulture);
            return t.ToString();
        }

        /// <summary>Yes/No writes: "1"/"true"/"yes" -> true, "0"/"false"/"no" -> false,
        /// null otherwise (the caller then takes the value apart as a number).</summary>
        public static bool? YesNo(string s)
        {
            // The input is trimmed and lower-cased invariantly, so " YES " gives true and "2"
            // gives null.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                    return true;
                case "0":
                case "false":
                case "no":
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>True when the definition's spec is SpecTypeId.Boolean.YesNo.</summary>
        public static bool IsYesNo(Definition d)
        {
            // A definition that throws on GetDataType, or a null definition, counts as not Yes/No.
            try { return SpecTypeId.Boolean.YesNo.Equals(d?.GetDataType()); }
            catch { return false; }
        }

        // ---------- parameters ----------

        public static JToken ParamValue(Document doc, Parameter p)
        {
            // The shape follows the storage type. Strings are returned as is. Integers become
            // booleans for Yes/No definitions and numbers otherwise. Doubles go through
            // McpUnits.ParamValue, falling back to the internal-unit number rounded to 6 places
            // when that returns null. Element ids become a Ref.
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString();
                    case StorageType.Integer: return IsYesNo(p.Definition) ? (JToken)(p.AsInteger() != 0) : (JToken)p.AsInteger();
                    case StorageType.Double: return McpUnits.ParamValue(p) ?? new JValue(Math.Round(p.AsDouble(), 6));
                    case StorageType.ElementId: return Ref(doc, p.AsElementId());
                }
            }
            catch { }
            // Reached for StorageType.None or after any exception, so an unreadable parameter
            // serialises as null.
            return JValue.CreateNull();
        }

        // ---------- categories / graphics styles ----------

        /// <summary>ViewFilterShared.ResolveCategory — one implementation.</summary>
        public static Category ResolveCategory(Document doc, string s, string arg)
        {
            return ViewFilterShared.ResolveCategory(doc, s, arg);
        }

        public static Category FindSubcategory(Category parent, string name)
        {
            // The requested name is trimmed and compared ignoring case, with a null name treated
            // as empty. The first subcategory that matches is returned, or null when none does.
            foreach (Category c in parent.SubCategories)
                if (string.Equals(c.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        public static string CategoryTypeName(CategoryType t)
        {
            switch (t)
            {
                case CategoryType.Model: return "model";
                case CategoryType.Annotation: return "annotation";
                case CategoryType.AnalyticalModel: return "analytical";
                // Any other category type falls back to its enum name in lower case.
                default: return t.ToString().ToLowerInvariant();
            }
        }

        /// <summary>One row of the Object Styles panel — a category, or a subcategory of
        /// one (parent/child); builtIn marks the negative subcategory ids Revit owns;
        /// builtInCategory names the top-level category when it has one.</summary>
        public static JObject StyleRow(Document doc, Category c)
        {
            // A subcategory row carries its parent's name in "category" and its own name in
            // "subcategory". builtInCategory always comes from the top-level category, and
            // categoryType is written only for top-level rows.
            bool sub = c.Parent != null;
            var row = new JObject();
            if (sub) { row["category"] = c.Parent.Name; row["subcategory"] = c.Name; }
            else row["category"] = c.Name;

            Category top = sub ? c.Parent : c;
            BuiltInCategory bic = top.GetBuiltInCategory();
            if (bic != BuiltInCategory.INVALID) row["builtInCategory"] = bic.ToString();

            row["categoryId"] = c.Id.GetIdValue();
            if (!sub) row["categoryType"] = CategoryTypeName(c.CategoryType);

            try { row["projectionLineWeight"] = c.GetLineWeight(GraphicsStyleType.Projection); } catch { }
            try
            {
                // Cut weight is read only for cuttable categories. A null weight leaves the key
                // out rather than writing null.
                if (c.IsCuttable)
                {
                    int? cut = c.GetLineWeight(GraphicsStyleType.Cut);
                    if (cut.HasValue) row["cutLineWeight"] = cut.Value;
                }
            }
            catch { }
            try { var hex = Hex(c.LineColor); if (hex != null) row["lineColor"] = hex; } catch { }
            // Unlike LineStyleRow, this row omits linePattern when there is no pattern or the
            // element is gone, instead of writing null.
            try { var lp = LinePatternRef(doc, c.GetLinePatternId(GraphicsStyleType.Projection)); if (lp.Type != JTokenType.Null) row["linePattern"] = lp; } catch { }
            try { if (c.Material != null) row["material"] = new JObject { ["id"] = c.Material.Id.GetIdValue(), ["name"] = c.Material.Name }; } catch { }

            // Revit's own subcategory ids are negative; the builtIn flag marks them.
            if (sub && c.Id.GetIdValue() < 0) row["builtIn"] = true;
            // The key is present only on top-level rows, and only when the value is true.
            if (!sub && c.CanAddSubcategory) row["canAddSubcategory"] = true;

            return row;
        }

        /// <summary>One row of the Line Styles list — a subcategory of Lines with its
        /// projection graphics style, weight, colour and pattern.</summary>
        public static JObject LineStyleRow(Document doc, Category c)
        {
            // Unlike StyleRow, keys here are written even when their value is null, for example a
            // missing graphics style or an invalid colour. Only a throwing read drops a key.
            var row = new JObject { ["name"] = c.Name, ["categoryId"] = c.Id.GetIdValue() };
            try { row["graphicsStyleId"] = c.GetGraphicsStyle(GraphicsStyleType.Projection)?.Id.GetIdValue(); } catch { }
            try { row["lineWeight"] = c.GetLineWeight(GraphicsStyleType.Projection); } catch { }
            try { row["lineColor"] = Hex(c.LineColor); } catch { }
            try { row["linePattern"] = LinePatternRef(doc, c.GetLinePatternId(GraphicsStyleType.Projection)); } catch { }
            // A negative id marks a Revit-owned style, the same rule StyleRow uses.
            if (c.Id.GetIdValue() < 0) row["builtIn"] = true;
            return row;
        }

        /// <summary>The Lines category — the one the Line Styles sub-categories live
        /// under.</summary>
        public static Category LinesCategory(Document doc)
        {
            // A missing Lines category is reported as a document-state conflict, not as bad input.
            Category c = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
            if (c == null)
                throw new McpException(McpErrorCodes.StateConflict, "This document has no Lines category.", new JObject { ["kind"] = "NoLinesCategory" });
            return c;
        }

        /// <summary>
        /// Each segment records its kind in lower case. Dots get no length, and every other kind
        /// gets a length converted from feet to inches. If reading throws partway through, the
        /// segments already added are kept.
        /// </summary>
        public static JObject LinePatternRow(LinePatternElement e)
        {
            var segs = new JArray();
            try
            {
                foreach (LinePatternSegment s in e.GetLinePattern().GetSegments())
                {
                    // GetSegments hands back feet; the output is in inches.
                    var seg = new JObject { ["kind"] = s.Type.ToString().ToLowerInvariant() };
                    if (s.Type != LinePatternSegmentType.Dot) McpUnits.SetPaper(seg, "length", s.Length * MepCurveShared.InchesPerFoot);
                    segs.Add(seg);
                }
            }
            catch { }

            return new JObject
            {
                ["linePatternId"] = e.Id.GetIdValue(),
                ["name"] = e.Name,
                ["segments"] = segs,
            };
        }

        // ---------- text types ----------

        private static Parameter P(Element e, BuiltInParameter b)
        { try { return e.get_Parameter(b); } catch { return null; } }

        /// <summary>One row of the Text Types panel. isDefault marks the type whose id is
        /// defaultId; textNoteCount comes from the counts the caller gathered up front.</summary>
        public static JObject TextTypeRow(Document doc, TextNoteType t, ElementId defaultId, Dictionary<ElementId, int> counts)
        {
            // A missing parameter gives a null font and false for bold, italic and underline,
            // because null?.AsInteger() == 1 is false. Paper sizes are converted from feet to
            // inches.
            var row = new JObject { ["textTypeId"] = t.Id.GetIdValue(), ["name"] = t.Name };
            if (t.Id == defaultId) row["isDefault"] = true;

            row["font"] = P(t, BuiltInParameter.TEXT_FONT)?.AsString();
            Parameter size = P(t, BuiltInParameter.TEXT_SIZE);
            if (size != null) McpUnits.SetPaper(row, "size", size.AsDouble() * MepCurveShared.InchesPerFoot); // feet to inches
            row["bold"] = P(t, BuiltInParameter.TEXT_STYLE_BOLD)?.AsInteger() == 1;
            row["italic"] = P(t, BuiltInParameter.TEXT_STYLE_ITALIC)?.AsInteger() == 1;
            row["underline"] = P(t, BuiltInParameter.TEXT_STYLE_UNDERLINE)?.AsInteger() == 1;
            Parameter wf = P(t, BuiltInParameter.TEXT_WIDTH_SCALE);
            if (wf != null) row["widthFactor"] = Math.Round(wf.AsDouble(), 4);

            Parameter col = P(t, BuiltInParameter.LINE_COLOR);
            // LINE_COLOR is read as an integer with red in the low byte, and IntToHex converts it
            // to "#RRGGBB".
            if (col != null) row["color"] = IntToHex(col.AsInteger());
            Parameter lw = P(t, BuiltInParameter.LINE_PEN);
            if (lw != null) row["lineWeight"] = lw.AsInteger();

            // TEXT_BACKGROUND: 1 = transparent, 0 = opaque.
            Parameter bg = P(t, BuiltInParameter.TEXT_BACKGROUND);
            if (bg != null) row["background"] = bg.AsInteger() == 1 ? "transparent" : "opaque";
            Parameter border = P(t, BuiltInParameter.TEXT_BOX_VISIBILITY);
            if (border != null) row["showBorder"] = border.AsInteger() == 1;

            Parameter off = P(t, BuiltInParameter.LEADER_OFFSET_SHEET);
            if (off != null) McpUnits.SetPaper(row, "leaderBorderOffset", off.AsDouble() * MepCurveShared.InchesPerFoot);
            Parameter tab = P(t, BuiltInParameter.TEXT_TAB_SIZE);
            if (tab != null) McpUnits.SetPaper(row, "tabSize", tab.AsDouble() * MepCurveShared.InchesPerFoot);

            Parameter arrow = P(t, BuiltInParameter.LEADER_ARROWHEAD);
            if (arrow != null) row["leaderArrowhead"] = Ref(doc, arrow.AsElementId());

            // textNoteCount is written only when the caller passed counts. A type absent from the
            // counts reads 0.
            if (counts != null) row["textNoteCount"] = counts.TryGetValue(t.Id, out int c) ? c : 0;
            return row;
        }

        /// <summary>
        /// Red sits in the low byte. For example, 255 becomes "#FF0000", and ColorToInt(255,0,0)
        /// gives 255 back.
        /// </summary>
        public static string IntToHex(int v) => string.Format("#{0:X2}{1:X2}{2:X2}", v & 0xFF, (v >> 8) & 0xFF, (v >> 16) & 0xFF);
        public static int ColorToInt(Color c) => c.Red | (c.Green << 8) | (c.Blue << 16);

        // ---------- units ----------

        public static JObject UnitRow(Units units, ForgeTypeId spec)
        {
            // Format options are looked up per spec, and the display unit is read from them.
            // Optional settings further down are written only when the matching Can* check says
            // they apply.
            FormatOptions fo = units.GetFormatOptions(spec);
            ForgeTypeId u = fo.GetUnitTypeId();
            var o = new JObject
            {
                ["spec"] = SpecName(spec),
                ["label"] = SpecLabel(spec),
                ["discipline"] = DisciplineLabel(spec),
                ["unit"] = UnitName(u),
                ["unitLabel"] = UnitLabel(u),
            };
            try { o["accuracy"] = fo.Accuracy; } catch { }
            try { o["rounding"] = fo.RoundingMethod.ToString(); } catch { } // RoundingMethod is an ENUM (Nearest/Up/Down).

            try
            {
                // Symbol keys appear only when the unit can carry a symbol. symbolLabel is added
                // only when a real symbol is set.
                if (fo.CanHaveSymbol())
                {
                    ForgeTypeId sym = fo.GetSymbolTypeId();
                    o["symbol"] = (sym == null || sym.Empty()) ? "none" : SymbolName(sym); // Autodesk's own "none" isn't .NET null
                    if (sym != null && !sym.Empty()) o["symbolLabel"] = SymbolLabel(sym);
                }
            }
            catch { }
            try { if (fo.CanSuppressTrailingZeros()) o["suppressTrailingZeros"] = fo.SuppressTrailingZeros; } catch { }
            try { if (fo.CanSuppressLeadingZeros()) o["suppressLeadingZeros"] = fo.SuppressLeadingZeros; } catch { }
            try { if (fo.CanSuppressSpaces()) o["suppressSpaces"] = fo.SuppressSpaces; } catch { }
            try { if (fo.CanUsePlusPrefix()) o["usePlusPrefix"] = fo.UsePlusPrefix; } catch { }
            try { o["useDigitGrouping"] = fo.UseDigitGrouping; } catch { }

            // A readback nobody has to do maths on.
            try { o["example"] = UnitFormatUtils.Format(units, spec, UnitUtils.ConvertToInternalUnits(1234.5678, u), false); } catch { }
            return o;
        }

        /// <summary>
        /// All three values are emitted as the ToString of what Units returns, including the
        /// grouping amount.
        /// </summary>
        public static JObject UnitGlobals(Units units) => new JObject
        {
            ["decimalSymbol"] = units.DecimalSymbol.ToString(),
            ["digitGroupingSymbol"] = units.DigitGroupingSymbol.ToString(),
            ["digitGroupingAmount"] = units.DigitGroupingAmount.ToString(),
        };

        // ---------- global parameters ----------

        /// <summary>GlobalParametersManager's own gate — family documents cannot carry
        /// global parameters.</summary>
        public static void RequireGlobalParameters(Document doc)
        {
            // Callers run this before any global-parameter read or write, so family documents get
            // a StateConflict.
            if (!GlobalParametersManager.AreGlobalParametersAllowed(doc))
                throw new McpException(McpErrorCodes.StateConflict, "'" + doc.Title + "' cannot have global parameters (family documents cannot).",
                    new JObject { ["kind"] = "GlobalParametersNotAllowed" });
        }

        public static ForgeTypeId DataType(GlobalParameter gp)
        {
            // A failure returns an empty ForgeTypeId rather than null, so the SpecName, SpecLabel
            // and Equals calls downstream still receive an object.
            try { return ((Definition)gp.GetDefinition()).GetDataType(); } catch { return new ForgeTypeId(); }
        }

        /// <summary>The current value in its shape: a measurable number as a quantity
        /// carrying the formatted display string too (else the number rounded), a Yes/No
        /// boolean, a whole number, a string, an element ref, or null when the value is
        /// undefined.</summary>
        public static JToken GlobalValue(Document doc, GlobalParameter gp)
        {
            // Measurable doubles are formatted with the document's units and wrapped by
            // McpUnits.Quantity. Non-measurable doubles, or a null Quantity, give the raw number
            // rounded to 6 places. Integers become booleans only for Yes/No. Any other value type,
            // or any exception, gives null.
            ForgeTypeId dt = DataType(gp);
            try
            {
                ParameterValue v = gp.GetValue();

                if (v is DoubleParameterValue dv)
                {
                    if (UnitUtils.IsMeasurableSpec(dt))
                    {
                        string formatted = null;
                        // A formatting failure leaves formatted null, and the quantity is still
                        // built without a display string.
                        try { formatted = UnitFormatUtils.Format(doc.GetUnits(), dt, dv.Value, false); } catch { }
                        JObject q = McpUnits.Quantity(doc, dt, dv.Value, formatted);
                        if (q != null) return q;
                    }
                    return Math.Round(dv.Value, 6);
                }

                if (v is IntegerParameterValue iv)
                    return SpecTypeId.Boolean.YesNo.Equals(dt) ? (JToken)(iv.Value != 0) : (JToken)iv.Value;
                if (v is StringParameterValue sv) return sv.Value;
                if (v is ElementIdParameterValue ev) return Ref(doc, ev.Value);
            }
            catch { }
            return JValue.CreateNull();
        }

        public static JObject GlobalRow(Document doc, GlobalParameter gp)
        {
            ForgeTypeId dt = DataType(gp);
            var o = new JObject
            {
                ["globalParameterId"] = gp.Id.GetIdValue(),
                ["name"] = gp.Name,
                ["dataType"] = SpecName(dt),
                ["dataTypeLabel"] = SpecLabel(dt),
                ["value"] = GlobalValue(doc, gp),
            };

            // Optional keys appear only when meaningful: a non-empty formula, isReporting when
            // true, and labeledDimensionCount when above zero.
            try
            {
                string f = gp.GetFormula();
                if (!string.IsNullOrEmpty(f)) o["formula"] = f;
            }
            catch { }
            try { if (gp.IsReporting) o["isReporting"] = true; } catch { }
            try
            {
                // The count is always the full total, but ids are capped at 50. With 120 affected
                // elements, the count is 120 and 50 ids are listed.
                ISet<ElementId> affected = gp.GetAffectedElements();
                o["affectedElementCount"] = affected.Count;
                if (affected.Count > 0)
                    o["affectedElementIds"] = new JArray(affected.Take(50).Select(x => (object)x.GetIdValue()).ToArray());
            }
            catch { }
            try { int n = gp.GetLabeledDimensions().Count; if (n > 0) o["labeledDimensionCount"] = n; } catch { }
            return o;
        }

        /// <summary>The global parameter a write names: by globalParameterId, or else
        /// by name.</summary>
        public static GlobalParameter FindGlobal(Document doc, JObject args)
        {
            // A supplied id wins outright. If it is not a global parameter, the error is thrown
            // even when a valid name was also passed.
            long? id = args.Value<long?>("globalParameterId");
            string name = args.Value<string>("name");

            if (id != null)
            {
                GlobalParameter found = doc.GetElement(id.Value.MakeElementId()) as GlobalParameter;
                if (found == null)
                    throw new McpException(McpErrorCodes.InvalidParams, string.Format("globalParameterId {0} is not a global parameter (got {1}).", id, AnnotationShared.Describe(doc, id.Value)),
                        new JObject { ["kind"] = "GlobalParameterNotFound" });
                return found;
            }

            // Reached only when no id was given, so a name is then required.
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(McpErrorCodes.InvalidParams, "Pass globalParameterId or name (the global parameter to change).", null);

            // The name is trimmed before lookup. A null or invalid result produces an error
            // listing every existing name in the manager's order.
            ElementId hit = GlobalParametersManager.FindByName(doc, name.Trim());
            if (hit == null || hit == ElementId.InvalidElementId)
                throw new McpException(McpErrorCodes.InvalidParams, "No global parameter named '" + name + "'. Existing: "
                    + string.Join(", ", GlobalParametersManager.GetGlobalParametersOrdered(doc).Select(x => doc.GetElement(x)?.Name)) + ".",
                    new JObject { ["kind"] = "GlobalParameterNotFound" });
            // FindByName returned a valid id for a global parameter, so the cast is expected to
            // succeed.
            return (GlobalParameter)doc.GetElement(hit);
        }
    }
}
