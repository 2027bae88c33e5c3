/*
 * Edits an existing Revit text note type, or creates one by duplicating another, from JSON
 * arguments. All input is looked up and checked before McpWriteScope.Write runs. Inside that
 * single write call the type is duplicated or renamed, each given parameter is set, the default
 * may be changed, and the document is regenerated. A settings row is read before and after the
 * change and attached to the result. ResolveArrowhead turns the leaderArrowhead argument into an
 * element id before the write starts.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // Edit or make a text type: font, size, bold / italic / underline, width factor, colour, line weight,
    // background, border, leader border offset, tab size, leader arrowhead, default setting.
    // The leader arrowhead is a type name, "none", or its id.
    internal static class EditTextTypeTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null argument object counts as empty, so the check below raises the
            // missing-argument error instead of a null reference.
            args = args ?? new JObject();
            long? id = args.Value<long?>("textTypeId");
            string name = args.Value<string>("name")?.Trim();
            if (!id.HasValue && string.IsNullOrEmpty(name))
                throw new McpException(-32602, "Pass textTypeId (change it) or name (change the type of that name, or make it).");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                var types = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
                // When textTypeId is given, name is not used for the lookup. A name match ignores
                // case and takes the first of any duplicates. An id that is not a text type throws
                // and never leads to creating a type.
                TextNoteType t; if (!id.HasValue) t = types.FirstOrDefault(x => string.Equals(x.Name, name, System.StringComparison.OrdinalIgnoreCase));
                else { t = doc.GetElement(id.Value.MakeElementId()) as TextNoteType; if (t == null) throw new McpException(-32602, $"textTypeId {id.Value} is not a text type (got {AnnotationShared.Describe(doc, id.Value)}).", new JObject { ["kind"] = "NotATextNoteType" }); }
                // A type is created only when the lookup was by name and nothing matched.
                bool create = (t == null);
                TextNoteType source = null;
                if (create)
                {
                    long? dup = args.Value<long?>("duplicateFromTextTypeId");
                    // Copy from duplicateFromTextTypeId, or else the document's default text type.
                    // If that element is not a TextNoteType, the first text type listed is used.
                    ElementId did = dup.HasValue ? dup.Value.MakeElementId() : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                    source = doc.GetElement(did) as TextNoteType ?? types.FirstOrDefault();
                    if (source == null) throw new McpException(-32003, "There is no text type to copy.", new JObject { ["kind"] = "NoTextType" });
                }
                string newName = args.Value<string>("newName")?.Trim();
                // The type being edited is left out of the clash check. So renaming "Note" to
                // "note" passes here, and the ordinal comparison before the rename then applies
                // it. When creating, t is null, so every existing type counts as a clash.
                if (!string.IsNullOrEmpty(newName) && types.Any(x => x.Id != t?.Id && string.Equals(x.Name, newName, System.StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(-32602, "A text type named '" + newName + "' already exists.", new JObject { ["kind"] = "NameInUse" });

                // Every value is parsed and checked here, before the write, so bad input throws
                // before any change is attempted.
                Color color = args["color"] != null ? ProjectSettingsShared.ParseColor(args.Value<string>("color"), "color") : null;
                int? pen = args["lineWeight"] != null ? ProjectSettingsShared.CheckLineWeight(args.Value<int>("lineWeight"), "lineWeight") : (int?)null;
                double? size = ProjectSettingsShared.InchesOrMm(args, "size");
                double? offset = ProjectSettingsShared.InchesOrMm(args, "leaderBorderOffset");
                double? tab = ProjectSettingsShared.InchesOrMm(args, "tabSize");
                if (size.HasValue && size.Value <= 0) throw new McpException(-32602, "size must be greater than 0.");
                double? width = args.Value<double?>("widthFactor");
                // widthFactor must lie in (0, 100]: 0 is rejected, 1.5 is accepted.
                if (width.HasValue && (width.Value <= 0 || width.Value > 100)) throw new McpException(-32602, "widthFactor must be greater than 0 (1 = normal width).");
                string background = args.Value<string>("background")?.Trim().ToLowerInvariant();
                if (background != null && background != "opaque" && background != "transparent") throw new McpException(-32602, "background: opaque or transparent.");
                ElementId arrow = null; if (args["leaderArrowhead"] != null) arrow = ResolveArrowhead(doc, args.Value<string>("leaderArrowhead"));

                // Reading the default may throw. In that case InvalidElementId is passed on to
                // TextTypeRow.
                ElementId defId = ElementId.InvalidElementId; try { defId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType); } catch { }
                // For an existing type, this row is taken before any change. A new type has no
                // "before" row.
                JObject before = create ? null : ProjectSettingsShared.TextTypeRow(doc, t, defId, null);

                // This local function reads t when it is called, so inside the write it acts on
                // the duplicate once t has been reassigned. A missing or read-only parameter
                // throws NotSettable from inside the write callback.
                void SetParam(BuiltInParameter b, System.Action<Parameter> act, string arg)
                {
                    Parameter p = t.get_Parameter(b);
                    if (p == null || p.IsReadOnly) throw new McpException(-32602, $"{arg}: this text type has no settable {b} parameter.", new JObject { ["kind"] = "NotSettable" });
                    act(p);
                }

                JObject after = null;
                // r is what Write returns; the fields below are added to it after the write.
                JObject r = McpWriteScope.Write(uiapp, doc, create ? "Create text type" : "Edit text type", () =>
                {
                    // The duplicate takes newName when given, otherwise the looked-up name.
                    if (create) t = (TextNoteType)source.Duplicate(string.IsNullOrEmpty(newName) ? name : newName);
                    else if (!string.IsNullOrEmpty(newName) && newName != t.Name) t.Name = newName;

                    if (args["font"] != null) SetParam(BuiltInParameter.TEXT_FONT, p => p.Set(args.Value<string>("font")), "font");
                    if (size.HasValue) SetParam(BuiltInParameter.TEXT_SIZE, p => p.Set(size.Value), "size");
                    // Bold, italic, underline and border flags are stored as integers 1 or 0.
                    if (args["bold"] != null) SetParam(BuiltInParameter.TEXT_STYLE_BOLD, p => p.Set(args.Value<bool>("bold") ? 1 : 0), "bold");
                    if (args["italic"] != null) SetParam(BuiltInParameter.TEXT_STYLE_ITALIC, p => p.Set(args.Value<bool>("italic") ? 1 : 0), "italic");
                    if (args["underline"] != null) SetParam(BuiltInParameter.TEXT_STYLE_UNDERLINE, p => p.Set(args.Value<bool>("underline") ? 1 : 0), "underline");
                    if (width.HasValue) SetParam(BuiltInParameter.TEXT_WIDTH_SCALE, p => p.Set(width.Value), "widthFactor");
                    if (color != null) SetParam(BuiltInParameter.LINE_COLOR, p => p.Set(ProjectSettingsShared.ColorToInt(color)), "color");
                    if (pen.HasValue) SetParam(BuiltInParameter.LINE_PEN, p => p.Set(pen.Value), "lineWeight");
                    // transparent is stored as 1 and opaque as 0.
                    if (background != null) SetParam(BuiltInParameter.TEXT_BACKGROUND, p => p.Set(background == "transparent" ? 1 : 0), "background");
                    if (args["showBorder"] != null) SetParam(BuiltInParameter.TEXT_BOX_VISIBILITY, p => p.Set(args.Value<bool>("showBorder") ? 1 : 0), "showBorder");
                    if (offset.HasValue) SetParam(BuiltInParameter.LEADER_OFFSET_SHEET, p => p.Set(offset.Value), "leaderBorderOffset");
                    if (tab.HasValue) SetParam(BuiltInParameter.TEXT_TAB_SIZE, p => p.Set(tab.Value), "tabSize");
                    // For "none", arrow holds InvalidElementId, which is not null, so the
                    // parameter is still set.
                    if (arrow != null) SetParam(BuiltInParameter.LEADER_ARROWHEAD, p => p.Set(arrow), "leaderArrowhead");

                    // Only an explicit true changes the default. False or an absent value leaves
                    // it as it was.
                    if (args.Value<bool?>("makeDefault") == true) doc.SetDefaultElementTypeId(ElementTypeGroup.TextNoteType, t.Id);
                    // Regenerating before the row is built lets the "after" values reflect the
                    // edits.
                    doc.Regenerate();
                    // The default is read again so the "after" row shows the effect of
                    // makeDefault. If the read throws, the earlier value is kept.
                    ElementId def = defId; try { def = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType); } catch { }
                    after = ProjectSettingsShared.TextTypeRow(doc, t, def, null);
                    return new JObject();
                });
                r["created"] = create;
                if (before != null) r["before"] = before;
                r["after"] = after;
                // The note is added only when a font was passed.
                if (args["font"] != null)
                    r["fontNote"] = "Revit stores any font name it is given; a font not installed on a machine is drawn in a substitute there.";
                return r;
            });
        }

        /// <summary>
        /// Resolves "none" to InvalidElementId, then a numeric string to a matching arrowhead id,
        /// then a unique name match that ignores case. A number that matches no id is tried as a
        /// name, so "12345" looks for a type named "12345".
        /// </summary>
        private static ElementId ResolveArrowhead(Document doc, string s)
        {
            s = (s ?? "").Trim();
            if (string.Equals(s, "none", System.StringComparison.OrdinalIgnoreCase)) return ElementId.InvalidElementId;
            // Every arrowhead type in the document.
            var arrows = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>().Where(x =>
            {
                // Any element type carrying an ARROW_TYPE parameter counts as an arrowhead. A type
                // that throws on that read is skipped.
                try { return x.get_Parameter(BuiltInParameter.ARROW_TYPE) != null; } catch { return false; }
            }).ToList();
            long n; if (long.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n))
            {
                var byId = arrows.FirstOrDefault(x => x.Id.GetIdValue() == n); if (byId != null) return byId.Id;
            }
            var byName = arrows.Where(x => string.Equals(x.Name, s, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1) return byName[0].Id;
            // The list sorts names, and a name shared by several types lists their ids, for
            // example "Dot (ids 101, 102)", so the caller can pick one.
            string names = string.Join(", ", arrows.GroupBy(x => x.Name).OrderBy(g => g.Key).Select(g => g.Count() == 1 ? g.Key : g.Key + " (ids " + string.Join(", ", g.Select(x => x.Id.GetIdValue())) + ")"));
            // Several matches give AmbiguousArrowhead with the matching ids. No match gives
            // ArrowheadNotFound with the full list.
            throw new McpException(-32602, byName.Count > 1
                ? $"leaderArrowhead: {byName.Count} arrowhead types are named '{s}'; pass one's id ({string.Join(", ", byName.Select(x => x.Id.GetIdValue()))})."
                : $"leaderArrowhead: no arrowhead type '{s}'. Arrowheads: {names}, or 'none'.",
                new JObject { ["kind"] = byName.Count > 1 ? "AmbiguousArrowhead" : "ArrowheadNotFound" });
        }
    }
}
