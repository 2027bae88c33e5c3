/*
 * Edits or creates a Revit text note type from JSON arguments. ExecuteAsync checks that an id or a
 * name is present and hands the work to RevitDispatcher. Run finds the target type, picks a source
 * type to duplicate when none matches the name, and checks most settings before any change is
 * made. Inside McpWriteScope.Write it duplicates or renames, applies each supplied setting through
 * Set, optionally makes the type the default, regenerates, and snapshots the result.
 * ResolveArrowhead turns the arrowhead argument into an ElementId, or throws an error that lists
 * the valid arrowhead names.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Create a TEXT TYPE, or adjust one's settings.
    ///
    /// Give textTypeId to adjust that one. Give `name` to adjust the text type of that
    /// name; if no text type has that name, <i>one is made</i> (copying the default text
    /// type, or `duplicateFromTextTypeId` if given) and the settings applied to it - so
    /// "use 3/32 inch Arial" works cold. newName renames instead.
    /// </summary>
    internal static class EditTextTypeTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null argument object becomes empty, so the later Value lookups return null instead
            // of dereferencing null.
            args = args ?? new JObject();
            long? id = args.Value<long?>("textTypeId");
            string name = args.Value<string>("name")?.Trim();
            if (id == null && string.IsNullOrEmpty(name))
                throw new McpException(McpError.InvalidParams,
                    "Pass textTypeId (change it) or name (change the type of that name, or make it).");
            return RevitDispatcher.RunAsync(uiapp => Run(uiapp, args, id, name));
        }

        private static JToken Run(UIApplication uiapp, JObject args, long? id, string name)
        {
            Document doc = DocumentTarget.Resolve(uiapp, args).Document;

            List<TextNoteType> ts = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>().ToList();

            // When textTypeId is given, name is ignored for the lookup; otherwise the name match
            // is case-insensitive and the first match wins.
            TextNoteType t = id != null
                ? doc.GetElement(id.Value.MakeElementId()) as TextNoteType
                : ts.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

            // Only a name lookup that finds nothing leads to creation; an id that resolves to
            // nothing, or to a different kind of element, is rejected below instead.
            bool create = id == null && t == null;

            if (!create && id != null && t == null)
                throw new McpException(McpError.InvalidParams,
                    $"textTypeId {id} is not a text type (got {AnnotationShared.Describe(doc, id.Value)}).",
                    new JObject { ["kind"] = "NotATextNoteType" });

            TextNoteType source = null;
            if (create)
            {
                long? fromId = args.Value<long?>("duplicateFromTextTypeId");
                ElementId fromEid = fromId != null ? fromId.Value.MakeElementId()
                                                   : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                // If the requested or default source is missing or is not a text type, the first
                // text type in the document is copied instead; only an empty list makes this fail.
                source = doc.GetElement(fromEid) as TextNoteType ?? ts.FirstOrDefault();
                if (source == null)
                    throw new McpException(McpErrorCodes.StateConflict, "There is no text type to copy.",
                        new JObject { ["kind"] = "NoTextType" });
            }

            string newName = args.Value<string>("newName")?.Trim();
            // The type being edited is excluded, so it can be renamed to a different-case spelling
            // of its own name. When creating, t is null, so any existing type with that name
            // blocks the request.
            if (!string.IsNullOrEmpty(newName)
                && ts.Any(x => x.Id != t?.Id && string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase)))
                throw new McpException(McpError.InvalidParams, "A text type named '" + newName + "' already exists.",
                    new JObject { ["kind"] = "NameInUse" });

            // Every value is checked up front, because a value Revit refuses part-way
            // through leaves a text type changed in one way and not in another.
            Color color = args["color"] != null ? ProjectSettingsShared.ParseColor(args.Value<string>("color"), "color") : null;
            // The line weight is checked here so a bad pen number fails before the write begins.
            int? pen = args["lineWeight"] != null ? ProjectSettingsShared.CheckLineWeight(args.Value<int>("lineWeight"), "lineWeight") : (int?)null;
            double? size = ProjectSettingsShared.InchesOrMm(args, "size");
            double? offset = ProjectSettingsShared.InchesOrMm(args, "leaderBorderOffset");
            double? tab = ProjectSettingsShared.InchesOrMm(args, "tabSize");
            // Only size is required to be positive; the leader offset and tab size are passed
            // through unchecked.
            if (size != null && size.Value <= 0) throw new McpException(McpError.InvalidParams, "size must be greater than 0.");
            double? width = args.Value<double?>("widthFactor");
            // The accepted range is above 0 and at most 100, so 0.8 gives narrower lettering and
            // 150 is rejected, although the message names only the lower bound.
            if (width != null && (width.Value <= 0 || width.Value > 100))
                throw new McpException(McpError.InvalidParams, "widthFactor must be greater than 0 (1 = normal width).");

            // "Opaque" is the solid box; "Transparent" is the lettering on its own.
            string background = args.Value<string>("background")?.Trim().ToLowerInvariant();
            // The value is lowercased first, so "Opaque" and "TRANSPARENT" are accepted.
            if (background != null && background != "opaque" && background != "transparent")
                throw new McpException(McpError.InvalidParams, "background: opaque or transparent.");

            // The arrowhead is a TEXT TYPE setting. It is what every LEADER of this
            // type draws at its tip.
            ElementId arrow = null;
            // The arrowhead is resolved before the write, so an unknown name fails with no change
            // made.
            if (args["leaderArrowhead"] != null) arrow = ResolveArrowhead(doc, args.Value<string>("leaderArrowhead"));

            ElementId defId = ElementId.InvalidElementId;
            // If reading the default fails, the default stays InvalidElementId, and the before row
            // is built with that id.
            try { defId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType); } catch { }
            // The before snapshot exists only for an edit, because a type that is being created
            // has no earlier state.
            JObject before = create ? null : ProjectSettingsShared.TextTypeRow(doc, t, defId, null);
            JObject after = null;

            JObject done = McpWriteScope.Write(uiapp, doc, create ? "Create text type" : "Edit text type", () =>
            {
                // A new type takes newName when it is given, and name otherwise, so a single call
                // can create a type under a name different from the one it looked up.
                if (create) t = (TextNoteType)source.Duplicate(string.IsNullOrEmpty(newName) ? name : newName);
                else if (!string.IsNullOrEmpty(newName) && newName != t.Name) t.Name = newName;

                if (args["font"] != null) Set(t, BuiltInParameter.TEXT_FONT, p => p.Set(args.Value<string>("font")), "font");
                if (size != null) Set(t, BuiltInParameter.TEXT_SIZE, p => p.Set(size.Value), "size");
                if (args["bold"] != null) Set(t, BuiltInParameter.TEXT_STYLE_BOLD, p => p.Set(args.Value<bool>("bold") ? 1 : 0), "bold");
                if (args["italic"] != null) Set(t, BuiltInParameter.TEXT_STYLE_ITALIC, p => p.Set(args.Value<bool>("italic") ? 1 : 0), "italic");
                if (args["underline"] != null) Set(t, BuiltInParameter.TEXT_STYLE_UNDERLINE, p => p.Set(args.Value<bool>("underline") ? 1 : 0), "underline");
                if (width != null) Set(t, BuiltInParameter.TEXT_WIDTH_SCALE, p => p.Set(width.Value), "widthFactor");
                if (color != null) Set(t, BuiltInParameter.LINE_COLOR, p => p.Set(ProjectSettingsShared.ColorToInt(color)), "color");
                if (pen != null) Set(t, BuiltInParameter.LINE_PEN, p => p.Set(pen.Value), "lineWeight");
                // Transparent is stored as 1 and opaque as 0.
                if (background != null) Set(t, BuiltInParameter.TEXT_BACKGROUND, p => p.Set(background == "transparent" ? 1 : 0), "background");
                if (args["showBorder"] != null) Set(t, BuiltInParameter.TEXT_BOX_VISIBILITY, p => p.Set(args.Value<bool>("showBorder") ? 1 : 0), "showBorder");
                if (offset != null) Set(t, BuiltInParameter.LEADER_OFFSET_SHEET, p => p.Set(offset.Value), "leaderBorderOffset");
                if (tab != null) Set(t, BuiltInParameter.TEXT_TAB_SIZE, p => p.Set(tab.Value), "tabSize");
                if (arrow != null) Set(t, BuiltInParameter.LEADER_ARROWHEAD, p => p.Set(arrow), "leaderArrowhead");

                // Only an explicit true changes the default; false or an absent value leaves the
                // current default in place.
                if (args.Value<bool?>("makeDefault") == true) doc.SetDefaultElementTypeId(ElementTypeGroup.TextNoteType, t.Id);

                // Regenerating before the snapshot means the after row reflects the values Revit
                // settled on.
                doc.Regenerate();

                ElementId defNow = defId;
                // The default is read again because makeDefault may have just changed it; if the
                // read fails, the earlier value is kept.
                try { defNow = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType); } catch { }
                after = ProjectSettingsShared.TextTypeRow(doc, t, defNow, null);
                // The empty object is the write's result, and the created, before and after fields
                // are added to it once the write returns.
                return new JObject();
            });
            done["created"] = create;
            if (before != null) done["before"] = before;
            done["after"] = after;
            if (args["font"] != null)
                done["fontNote"] = "Revit stores any font name it is given; a font not installed on a machine is drawn in a substitute there.";
            return done;
        }

        /// <summary>
        /// Applies one setting through act. A parameter that the type lacks, or that is read-only,
        /// throws an error naming the argument, so the caller can tell which input was refused.
        /// </summary>
        private static void Set(TextNoteType t, BuiltInParameter b, Action<Parameter> act, string arg)
        {
            Parameter p = t.get_Parameter(b);
            if (p == null || p.IsReadOnly)
                throw new McpException(McpError.InvalidParams,
                    $"{arg}: this text type has no settable {b} parameter.", new JObject { ["kind"] = "NotSettable" });
            act(p);
        }

        /// <summary>The arrowhead the tool was given, as the element Revit points at.
        /// "none" is InvalidElementId (the leader draws nothing at its tip).</summary>
        private static ElementId ResolveArrowhead(Document doc, string s)
        {
            // A null string is treated as empty, which matches no arrowhead and ends in the
            // not-found error.
            s = (s ?? "").Trim();
            if (string.Equals(s, "none", StringComparison.OrdinalIgnoreCase)) return ElementId.InvalidElementId;
            // Arrowheads are ElementType with the ARROW_TYPE parameter. Listing in the
            // error is how an agent gets the right name without guessing.
            List<ElementType> all = new FilteredElementCollector(doc).OfClass(typeof(ElementType))
                .Cast<ElementType>().Where(x => { try { return x.get_Parameter(BuiltInParameter.ARROW_TYPE) != null; } catch { return false; } }).ToList();
            long id;
            // A numeric string is tried as an element id first; if no arrowhead has that id, the
            // string is matched as a name, so an arrowhead named "3" can still be found.
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                var hit = all.FirstOrDefault(x => x.Id.GetIdValue() == id);
                if (hit != null) return hit.Id;
            }
            List<ElementType> byName = all.Where(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase)).ToList();
            // The name is used only when it matches exactly one arrowhead; duplicate names must be
            // resolved by id.
            if (byName.Count == 1) return byName[0].Id;
            // Names shared by several types are listed with their ids, for example "Arrow 30 (ids
            // 101, 102)", so the caller can pick one by id.
            string listed = string.Join(", ", all.GroupBy(x => x.Name).OrderBy(g => g.Key)
                .Select(g => g.Count() == 1 ? g.Key : g.Key + " (ids " + string.Join(", ", g.Select(x => x.Id.GetIdValue())) + ")"));
            // The message and the kind differ between an ambiguous name and a name that matched
            // nothing.
            throw new McpException(McpError.InvalidParams,
                byName.Count > 1
                    ? $"leaderArrowhead: {byName.Count} arrowhead types are named '{s}'; pass one's id ({string.Join(", ", byName.Select(x => x.Id.GetIdValue()))})."
                    : "leaderArrowhead: no arrowhead type '" + s + "'. Arrowheads: " + listed + ", or 'none'.",
                new JObject { ["kind"] = byName.Count > 1 ? "AmbiguousArrowhead" : "ArrowheadNotFound" });
        }
    }
}
