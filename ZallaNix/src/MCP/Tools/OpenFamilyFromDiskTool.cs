/*
 * Opens a saved family file and reports it with the shared family description, reusing a copy that
 * is already open. The dispatched work first scans the session's documents for a non-project
 * family at the same full path. If it finds one, it returns that family with alreadyOpen and, when
 * asked, tries to bring it to the front. Otherwise the file is opened inside a write scope, either
 * activated or in the background. If the result is a project, the earlier active document gets the
 * front back and the project is closed. A project copy that Revit hands back is reported unmarked.
 * A real file is marked disk-origin before its description and warnings are returned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading.Tasks;
using ZallaNix.Utilities.Extensions;
using AppException = Autodesk.Revit.Exceptions.ApplicationException;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// manage_families op open_from_disk: open a saved family file (.rfa) by its file path, for
/// inspection and editing. A family file that is already open from disk is reported as
/// `alreadyOpen` instead of being opened again; with `activate` it is brought to the front.
/// A file that opens as a project is closed again and refused.
/// </summary>
internal static class OpenFamilyFromDiskTool
{
    /// <summary>
    /// Shared by the already-open and the newly opened paths whenever the family ends up as the
    /// active document.
    /// </summary>
    const string ActiveNote =
        "The family is open in a Revit window as the active document, so the user can see it. " +
        "While it is in front and a project is also open, a call that names neither `document` nor `familyDocument` is refused (kind=DocumentRequired), so name the project in later project calls. " +
        "manage_families op close cannot close the active document: the user closes it in Revit, or another document is made active first (revit_ui op activate_view).";

    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args is null) throw new McpException(ErrorCodes.InvalidParams, "request is required.");
        string? filePath = args.Value<string>("filePath");
        // Only presence is checked here; existence and the .rfa extension are checked inside the
        // dispatch.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new McpException(ErrorCodes.InvalidParams, "filePath is required.");
        // Making the family the active document is opt-in.
        bool activate = args["activate"] is not null && args["activate"]!.Type != JTokenType.Null
            && args.Value<bool>("activate");

        return RevitDispatcher.RunAsync(uiapp =>
        {
            // Existence is checked before the extension, so a missing file is reported as not
            // found whatever its extension.
            if (!File.Exists(filePath))
                throw new McpException(ErrorCodes.InvalidParams, $"File not found: {filePath}");
            if (!filePath!.EndsWith(".rfa", System.StringComparison.OrdinalIgnoreCase))
                throw new McpException(ErrorCodes.InvalidParams, "filePath must point to a .rfa family file.");
            // The requested path and each open document's path go through the same FullPathOrSelf
            // before the case-insensitive comparison below, so both sides are compared in the same
            // form.
            filePath = AddFamilyImageTool.FullPathOrSelf(filePath);

            // A family file already open from disk is reported rather than opened again.
            foreach (Document open in uiapp.Application.Documents)
            {
                // Skips invalid documents, projects, families opened out of a project, and
                // families with no saved path; any other family at the same path is reused.
                if (open is null || !open.IsValidObject || !open.IsFamilyDocument || FamilyDocOrigin.IsFromProject(open)
                    || string.IsNullOrEmpty(open.PathName)
                    || !string.Equals(AddFamilyImageTool.FullPathOrSelf(open.PathName), filePath, System.StringComparison.OrdinalIgnoreCase))
                    continue;

                JObject existing = DocumentTarget.DescribeFamilyDocument(open);
                existing["openedFrom"] = "disk";
                existing["alreadyOpen"] = true;
                if (activate)
                {
                    bool inFront = DocumentTarget.IsActiveDocument(uiapp, open);
                    string? failure = null;
                    // Activation is only attempted when the family is not already in front; the
                    // attempt reopens it by its own path inside a write scope.
                    if (!inFront)
                    {
                        try
                        {
                            using (new McpWriteScope(uiapp, 1))
                                uiapp.OpenAndActivateDocument(open.PathName);
                        }
                        catch (System.Exception ex)
                        {
                            // The error is kept rather than thrown, so the caller still gets the
                            // description, with activated false and the reason in the note.
                            failure = ex.GetType().Name + ": " + ex.Message;
                        }
                        // Read back from Revit after the attempt instead of being inferred from
                        // whether the call threw.
                        inFront = DocumentTarget.IsActiveDocument(uiapp, open);
                    }
                    existing["activated"] = inFront;
                    existing["note"] = inFront ? ActiveNote
                        : "The family was already open in the background and Revit did not bring it to the front"
                          + (failure is not null ? $" ({failure})" : "")
                          + ". Close it (manage_families op close) and open it again with activate:true, or ask the user to open the file in Revit.";
                }
                return existing;
            }

            // Reached only when no reusable copy was found.
            using var scope = new McpWriteScope(uiapp, 1);

            // The active document before the open, so the front can be given back if Revit
            // hands back a project.
            Document? wasActive = null;
            // ActiveUIDocument is null when no UI document exists, which leaves wasActive null and
            // skips the restore below.
            try { wasActive = uiapp.ActiveUIDocument?.Document; } catch { /* no UI document */ }

            // Open it by its own path.
            Document? doc;
            JObject res;
            try
            {
                // With activate, OpenAndActivateDocument opens the file as the active document;
                // otherwise OpenDocumentFile opens it without changing the active document.
                doc = activate
                    ? uiapp.OpenAndActivateDocument(filePath)?.Document
                    : uiapp.Application.OpenDocumentFile(filePath);
            }
            catch (OperationCanceledException ex)
            {
                throw new McpException(McpErrorCodes.ServerError,
                    $"User canceled open of file '{filePath}': {ex.Message}",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "OpenCanceled" }));
            }
            catch (CorruptModelException ex)
            {
                throw new McpException(McpErrorCodes.ServerError,
                    $"Cannot open '{filePath}': {ex.Message} (the file may be authored in a newer Revit version than this session).",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "OpenFailed" }));
            }
            catch (AppException ex)
            {
                throw new McpException(McpErrorCodes.ServerError,
                    $"Revit could not open '{filePath}': {ex.Message}",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "OpenFailed" }));
            }

            // A null from either open call is reported as RevitReturnedNothing, with the scope's
            // intercepted details.
            if (doc is null)
                throw new McpException(McpErrorCodes.ServerError, $"Revit returned no document for '{filePath}'.",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "RevitReturnedNothing" }));

            if (!doc.IsFamilyDocument)
            {
                // Revit handed back a project: give the front back to the document that had it,
                // then close the project again.
                if (DocumentTarget.IsActiveDocument(uiapp, doc) && wasActive is not null && wasActive.IsValidObject && !wasActive.Equals(doc))
                    DocumentTarget.TryActivateByReopen(uiapp, wasActive, out _);

                // Close(false) discards changes. Either a false result or an exception leaves the
                // project open, and that is reported through leftOpen and the message.
                bool cleanClose = false;
                string? closeFailure = null;
                try { cleanClose = doc.Close(false); }
                catch (System.Exception ex) { closeFailure = ex.Message; }

                var notFamily = new JObject { ["kind"] = "NotAFamilyDocument" };
                string leftOpen = "";
                if (!cleanClose)
                {
                    notFamily["leftOpen"] = true;
                    // Lets the message say whether the leftover project is now the active
                    // document.
                    string still = DocumentTarget.IsActiveDocument(uiapp, doc) ? " as the ACTIVE document" : "";
                    leftOpen = " Revit would not close it again" + (closeFailure is null ? "" : $" ({closeFailure})")
                             + $", so it is still open{still}: ask the user to close it in Revit, and name `document` in calls until then.";
                }
                throw new McpException(ErrorCodes.InvalidParams,
                    $"'{filePath}' is not a loadable family (.rfa) document.{leftOpen}",
                    FamilyManagerCommon.WithIntercepted(scope, notFamily));
            }

            // Returned without MarkFromDisk, so this copy keeps its project-origin mark.
            if (FamilyDocOrigin.IsFromProject(doc))
            {
                // Revit returned the copy of this family that is already open from a project
                // instead of opening the file.
                res = DocumentTarget.DescribeFamilyDocument(doc);
                res["openedFrom"] = "project";
                res["alreadyOpen"] = true;
                if (activate) res["activated"] = DocumentTarget.IsActiveDocument(uiapp, doc);
                res["note"] = $"Revit did not open the file: it {(activate ? "brought forward" : "returned")} the copy of this family that is already open from a project (manage_families op open_from_project), which is what this familyDocument now names. Its edits go to the project with op load_into_project, not to the .rfa. To edit the file itself, close that copy first (op close) and open the file again.";
                scope.AttachWarnings(res);
                return res;
            }

            // Marked only after the project and project-copy cases are ruled out; the scan at the
            // top reuses this document later because IsFromProject is false for it.
            FamilyDocOrigin.MarkFromDisk(doc);

            res = DocumentTarget.DescribeFamilyDocument(doc);
            res["openedFrom"] = "disk";
            res["alreadyOpen"] = false;

            // Without `activate` Revit opens the family in the background and the active document
            // stays as it was.
            if (activate)
            {
                // Whether the family is frontmost is read back from Revit, not assumed from the
                // activate flag.
                bool frontmost = DocumentTarget.IsActiveDocument(uiapp, doc);
                res["activated"] = frontmost;
                res["note"] = frontmost ? ActiveNote
                    : "Revit opened the family but did not make it the active document; it is open in the background.";
            }

            scope.AttachWarnings(res);
            return res;
        });
    }
}
