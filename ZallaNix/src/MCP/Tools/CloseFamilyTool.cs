/*
 * Closes one family document named in the request on Revit's thread, optionally saving it, and
 * reports what was closed. The save flag is read before dispatch. Inside the dispatched call the
 * family document is resolved and its title and reportable path are captured before Close, so the
 * reply can still name it. Three refusal checks run in order, then Close runs inside an
 * McpWriteScope whose gathered messages go into either the error detail or the reply.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// manage_families op "close". Closes an open family document with Document.Close,
    /// optionally saving it. The active document is refused, and so is saving a family that
    /// has no file of its own (one opened from a project, or one without a path).
    /// </summary>
    internal static class CloseFamilyTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
            {
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            }

            // Only an explicit true saves; a missing or null "save" closes without saving.
            bool save = args["save"] != null
                && args["save"].Type != JTokenType.Null
                && args.Value<bool>("save");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document familyDoc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
                string documentTitle = familyDoc.Title;
                // A family document opened from a project has no .rfa of its own, so its path is
                // not reported as one.
                bool fromProject = FamilyDocOrigin.IsFromProject(familyDoc);
                // For a project-opened family the path is blanked even when PathName holds the
                // file it was first loaded from. A standalone family that was never saved also
                // ends up with an empty path here.
                string pathName = fromProject ? "" : (familyDoc.PathName ?? "");

                // ActiveUIDocument can be null when no document is open; the active-document check
                // is then skipped.
                Document activeDocument = uiapp.ActiveUIDocument?.Document;
                if (activeDocument != null && familyDoc.Equals(activeDocument))
                {
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Family '{documentTitle}' is the active document and cannot be closed via MCP. Switch the active view to a project first.",
                        new JObject { ["kind"] = "DocumentIsActive" });
                }

                // Runs before the empty-path check because that check would also catch every
                // project-opened family (its pathName is blanked above). Checking here first lets
                // the message name the file that saving would overwrite.
                if (save && fromProject)
                {
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Family '{documentTitle}' was opened from a project, so it has no .rfa of its own to save to" +
                        (string.IsNullOrEmpty(familyDoc.PathName)
                            ? ""
                            : $" ('{familyDoc.PathName}' is only the file it was first loaded from; saving would overwrite it)") +
                        ". To keep the changes, call manage_families op load_into_project first, then close with save=false.",
                        new JObject { ["kind"] = "FamilyHasNoPath" });
                }

                // Reached with save=true only for a family not opened from a project, meaning one
                // whose own PathName is empty.
                if (save && string.IsNullOrEmpty(pathName))
                {
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Family '{documentTitle}' has no file path (opened from a project), so it can't be saved to disk. To keep the changes, call manage_families op load_into_project first, then close with save=false.",
                        new JObject { ["kind"] = "FamilyHasNoPath" });
                }

                // The scope gathers messages Revit raises during Close. On failure they are
                // attached with WithIntercepted, and on success with AttachWarnings.
                using (McpWriteScope guard = new McpWriteScope(uiapp, 1))
                {
                    bool closed;
                    try
                    {
                        closed = familyDoc.Close(save);
                    }
                    catch (Exception ex)
                    {
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Failed to close family '{documentTitle}': {ex.Message}",
                            FamilyManagerCommon.WithIntercepted(guard, new JObject
                            {
                                ["kind"] = "CloseFailed"
                            }));
                    }

                    // "closed" is true whenever Close did not throw, while "closeReturned" carries
                    // Close's own return value, so the two can differ.
                    JObject result = new JObject
                    {
                        ["closed"] = true,
                        ["familyDocument"] = documentTitle,
                        ["pathName"] = pathName,
                        ["saved"] = save,
                        ["closeReturned"] = closed
                    };
                    guard.AttachWarnings(result);
                    return result;
                }
            });
        }
    }
}
