/*
 * Implements the edit_text_notes tool. It first checks for a non-empty edits array. Then, inside a
 * dispatched Revit callback, it resolves the target document and runs every edit within a single
 * write scope named "Edit text notes". Each entry goes through FamilyDrawingShared.Item with its
 * index and a "Nothing was changed" message. EditOne applies the text or find-and-replace change,
 * then the type change, then the move, to one note. The result holds each note's before and after
 * text, its type id and its location.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>edit_text_notes: re-word, re-type or move existing text notes.</summary>
    internal static class EditTextNotesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var d = args["edits"];
            var edits = d as JArray;
            // A missing key, a non-array value and an empty array are all rejected here, before
            // any document work.
            if (edits == null || edits.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "edits is required: [{textNoteId, text? | find + replace?, typeId?, location?}].");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.ResolveAny(uiapp, args).Document;
                return McpWriteScope.Write(uiapp, doc, "Edit text notes", () =>
                {
                    var edited = new JArray();
                    for (var i = 0; i < edits.Count; i++)
                    {
                        // The loop variable is copied so the lambda captures this iteration's
                        // index. A C# for-loop variable is shared across iterations, so a deferred
                        // call would otherwise see its final value.
                        var index = i;
                        // A non-object entry throws inside the item wrapper, so the error is tied
                        // to that entry's index.
                        edited.Add(FamilyDrawingShared.Item("edits", index, () =>
                            EditOne(doc, edits[index] as JObject
                                         ?? throw new McpException(McpErrorCodes.InvalidParams, "must be an object.")),
                            "Nothing was changed (rolled back)."));
                    }
                    return new JObject { ["editedCount"] = edited.Count, ["textNotes"] = edited };
                });
            });
        }

        private static JObject EditOne(Document doc, JObject o)
        {
            // A missing or null textNoteId both fail here.
            var id = o.Value<long?>("textNoteId") ?? throw new McpException(McpErrorCodes.InvalidParams, "textNoteId is required.");
            if (!(doc.GetElement(id.MakeElementId()) is TextNote note))
                throw new McpException(McpErrorCodes.NotFound,
                    $"textNoteId {id} is not a text note (got {AnnotationShared.Describe(doc, id)}).",
                    new JObject { ["kind"] = "NotATextNote" });

            var text = o.Value<string>("text");
            var find = o.Value<string>("find");
            var replace = o.Value<string>("replace");
            var typeId = o.Value<long?>("typeId");
            var location = o["location"] as JObject;

            // Whole-text replacement and partial find + replace cannot be combined. An empty
            // replace is allowed and deletes the found text, but an empty find or empty text is
            // refused, and at least one kind of change must be requested.
            if (text != null && find != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "pass text (replace the whole note) OR find + replace (change part of it), not both.");
            if (find != null && replace == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "find needs replace (an empty string deletes the found text).");
            if (find != null && find.Length == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "find must not be empty.");
            if (text != null && text.Length == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "text must not be empty; delete_elements removes a note.");
            if (text == null && find == null && typeId == null && location == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "nothing to change: pass text, find + replace, typeId or location.");

            // The original text is kept for the output and for the not-found message.
            var before = note.Text;
            var outr = new JObject { ["textNoteId"] = id, ["before"] = before };

            if (text != null)
                note.Text = text;
            else if (find != null)
            {
                // Find-and-replace edits the note's FormattedText range by range and writes it
                // back once, after the loop.
                var ft = note.GetFormattedText();
                var replaced = 0;
                var from = 0;
                // Cap the walk so a replace whose result still contains the
                // find text cannot loop.
                while (replaced <= 10000)
                {
                    var r = ft.Find(find, from, true, false);
                    if (r == null || r.Length == 0) break;
                    ft.SetPlainText(r, replace);
                    // The search resumes after the inserted text, so the replacement itself is
                    // never rescanned. For example, with text "a-a", find "a" and replace "bb":
                    // the first match at 0 gives "bb-a" with from = 2; the next match at 3 gives
                    // "bb-bb" with from = 5; there is then no further match, so replaced = 2.
                    from = r.Start + replace.Length;
                    replaced++;
                }
                // In this branch no text has been written yet, so throwing leaves the note as it
                // was.
                if (replaced == 0)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"'{find}' was not found in text note {id} (matching case). " +
                        $"Its text is: {before}",
                        new JObject { ["kind"] = "TextNotFound" });
                note.SetFormattedText(ft);
                outr["replacements"] = replaced;
            }

            if (typeId != null)
            {
                // The id must resolve to a TextNoteType before ChangeTypeId is called.
                if (!(doc.GetElement(typeId.Value.MakeElementId()) is TextNoteType))
                    throw new McpException(McpErrorCodes.NotFound,
                        $"typeId {typeId.Value} is not a TextNoteType " +
                        $"(got {AnnotationShared.Describe(doc, typeId.Value)}).",
                        new JObject { ["kind"] = "NotATextNoteType" });
                note.ChangeTypeId(typeId.Value.MakeElementId());
            }

            // When location is given, it must hold a complete point.
            if (location != null)
                note.Coord = ArgParse.ReadPoint(location, "location", required: true);

            // Regenerating first makes the text, type and coordinate read back below reflect the
            // edits.
            doc.Regenerate();
            outr["after"] = note.Text;
            outr["typeId"] = note.GetTypeId().GetIdValue();
            outr["location"] = TransformHelpers.Pt(note.Coord);
            return outr;
        }
    }
}
