/*
 * Validates the add_text_note arguments, then, inside the callback given to
 * RevitDispatcher.RunAsync, resolves the document, view and note type and creates one TextNote.
 * The write is a single Transaction nested in a TransactionGroup under an McpWriteScope: the group
 * is assimilated on success and rolled back on any exception. Argument errors are thrown before
 * dispatch, while type lookup and creation errors are thrown as McpException from inside the
 * callback. The returned JSON echoes the new note's id, its view, the type actually applied, the
 * text and the point, with the scope's warnings attached last.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Tool: add_text_note.
    ///
    /// Places a text note at a point in a view (viewId or the active view), using
    /// typeId when given or the document's default TextNoteType otherwise. A
    /// failure to create the note (e.g. a non-graphical view) is reported as
    /// RevitApiFailed and the whole operation is rolled back.
    /// </summary>
    internal static class AddTextNoteTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            // These checks run before RunAsync, so a malformed request fails without the callback
            // ever running.
            if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var text = args.Value<string>("text");
            // IsNullOrEmpty rejects null and "", but whitespace-only text still passes.
            if (string.IsNullOrEmpty(text)) throw new McpException(McpErrorCodes.InvalidParams, "text is required and must be non-empty.");
            var viewId = args.Value<long?>("viewId");
            var typeId = args.Value<long?>("typeId");
            var point = ArgParse.ReadPoint(args["point"] as JObject, "point", required: true);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.ResolveAny(uiapp, args);
                var doc = uidoc.Document;
                var view = AnnotationShared.ResolveView(uidoc, viewId);

                ElementId typeElementId;
                if (typeId is long ti)
                {
                    // The cast yields null both for a missing id and for an element of another
                    // kind, and both cases lead to the NotFound error, which includes Describe's
                    // text for the id.
                    var textType = doc.GetElement(ti.MakeElementId()) as TextNoteType;
                    if (textType is null)
                        throw new McpException(McpErrorCodes.NotFound,
                            $"typeId {ti} is not a TextNoteType (got {AnnotationShared.Describe(doc, ti)}).",
                            new JObject { ["kind"] = "NotATextNoteType" });
                    typeElementId = ti.MakeElementId();
                }
                else
                {
                    typeElementId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                    // Both a null id and InvalidElementId mean the document has no default, so the
                    // caller must pass typeId instead.
                    if (typeElementId == null || typeElementId == ElementId.InvalidElementId)
                        throw new McpException(McpErrorCodes.StateConflict,
                            "No default TextNoteType is set in this document; pass typeId (a TextNoteType id).",
                            new JObject { ["kind"] = "NoDefaultType" });
                }

                // =========================== write ===========================
                TextNote textNote;
                // Declared outside the using statement so that AttachWarnings can still be called
                // on it after the block ends.
                McpWriteScope? scope = null;
                using (scope = new McpWriteScope(uiapp))
                {
                    using var tg = new TransactionGroup(doc, "Add text note");
                    tg.Start();
                    try
                    {
                        using (var t = new Transaction(doc, "Add text note"))
                        {
                            t.Start();
                            try
                            {
                                textNote = TextNote.Create(doc, view.Id, point, text, typeElementId);
                            }
                            catch (Exception ex)
                            {
                                // Wrapping the error gives creation failures the RevitApiFailed
                                // kind and the graphical-view hint. The McpException catch further
                                // out then rolls back the group and rethrows the error unchanged.
                                throw new McpException(McpErrorCodes.ServerError,
                                    $"TextNote.Create failed in view '{view.Name}' ({view.ViewType}): {ex.Message}. " +
                                    "Text notes can only be placed in graphical views (plans, sections, drafting views, etc.).",
                                    new JObject { ["kind"] = "RevitApiFailed" });
                            }
                            doc.Regenerate();
                            scope.Commit(t, "Add text note");
                        }
                        // Assimilate merges the group's transaction into a single undo entry.
                        tg.Assimilate();
                    }
                    catch (McpException) { try { tg.RollBack(); } catch { } throw; }
                    catch (Exception ex)
                    {
                        // Rollback errors are swallowed so that the caller sees the original
                        // failure message.
                        try { tg.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError, "Adding text note failed (rolled back): " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // textNote is always assigned at this point, because every path that skipped
                // creation threw. typeId is read back from the note instead of echoing the
                // requested value.
                var result = new JObject
                {
                    ["textNoteId"] = textNote.Id.GetIdValue(),
                    ["viewId"] = view.Id.GetIdValue(),
                    ["viewName"] = view.Name,
                    ["typeId"] = textNote.GetTypeId().GetIdValue(),
                    ["text"] = text,
                    ["location"] = TransformHelpers.Pt(point)
                };
                scope!.AttachWarnings(result);
                return result;
            });
        }
    }
}
