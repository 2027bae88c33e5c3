using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // Save / close projects, exit Revit and undo. Revit 2022 API: Document.Save /
    // Document.SaveAs(ModelPath, SaveAsOptions) / Document.Close(bool); UIApplication.PostCommand(RevitCommandId)
    // (for Undo and ExitRevit); PathName for paths.
    //
    //     SaveProject's save-in-place is always allowed. Save As to another path (or overwrite) is only
    //       allowed when dangerous tools are enabled; otherwise it throws -32012 (kind=SaveAsDisabled).
    //     CloseProject saves first only when save=true.
    //     CloseRevit optionally saves the open project documents, then posts the Exit command.
    //   Undo needs no permission: it targets the ACTIVE document.

    internal static class SaveProjectTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpException.InvalidParams, "request is required.");
            string saveAsPath = args.Value<string>("saveAsPath");
            bool hasSaveAs = !string.IsNullOrWhiteSpace(saveAsPath);
            // A missing or JSON-null "overwrite" counts as false, so only an explicit true asks to
            // overwrite an existing file.
            bool overwrite = args["overwrite"] != null && args["overwrite"].Type != JTokenType.Null && args.Value<bool>("overwrite");

            // Save As (or overwrite) is gated behind the dangerous-tools setting; an in-place save is not.
            if (hasSaveAs || overwrite)
            {
                // The permission check runs before dispatching to Revit, so a refused Save As
                // fails without touching the document.
                if (!ToolManifest.AreDangerousToolsEnabled())
                    throw new McpException(-32012,
                        "save_project saves the document in place only; Save As to another path is disabled in MCP. "
                        + "Ask the user to use File > Save As in Revit.",
                        new JObject { ["kind"] = "SaveAsDisabled" });
            }

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                if (doc.IsLinked)
                    throw new McpException(McpErrorCodes.StateConflict, "The target document is a link; a linked model can't be saved on its own.",
                        new JObject { ["kind"] = "DocumentIsLink" });
                if (doc.IsFamilyDocument)
                    throw new McpException(McpErrorCodes.StateConflict, "The target 'document' is a family document; manage_families op close (save=true) saves a family.",
                        new JObject { ["kind"] = "NotAProjectDocument" });
                // A read-only document is rejected only for in-place saves; a Save As to a new
                // path is still attempted for it.
                if (!hasSaveAs && doc.IsReadOnly)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "'" + doc.Title + "' is read-only and can't be saved. Ask the user to save a copy with File > Save As in Revit.",
                        new JObject { ["kind"] = "DocumentReadOnly" });
                // The extension check is case-insensitive, so "Model.RVT" passes; any other
                // extension is rejected before any write.
                if (hasSaveAs && !saveAsPath.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                    throw new McpException(McpException.InvalidParams, "saveAsPath must end with .rvt.");

                // A never-saved project has no path to save to — the user must Save As once first,
                // then save_project can save in place from then on.
                if (!hasSaveAs && string.IsNullOrEmpty(doc.PathName))
                    throw new McpException(McpException.InvalidParams,
                        "'" + doc.Title + "' has never been saved (no file path). Ask the user to save it once in Revit (File > Save As) to "
                        + "choose where it goes; after that save_project can save it.",
                        new JObject { ["kind"] = "ProjectHasNoPath" });

                using (new SuppressRevitWarnings(uiapp.Application, true))
                using (new SuppressRevitDialogs(uiapp, 1))
                {
                    // An in-place save returns AgentSave's own result object, so the savedAs
                    // response below is only built after a Save As.
                    if (!hasSaveAs)
                        return AgentSave.Save(doc);

                    try
                    {
                        ModelPath target = ModelPathUtils.ConvertUserVisiblePathToModelPath(saveAsPath);
                        doc.SaveAs(target, new SaveAsOptions { OverwriteExistingFile = overwrite });
                    }
                    catch (global::Autodesk.Revit.Exceptions.ApplicationException ex)
                    {
                        // Only Revit API exceptions are wrapped as SaveFailed; any other exception
                        // type propagates unchanged.
                        throw new McpException(McpErrorCodes.ServerError, "Failed to save '" + doc.Title + "': " + ex.Message,
                            new JObject { ["kind"] = "SaveFailed" });
                    }
                }

                // PathName is read after SaveAs, so it reports the new location rather than the
                // one the document had before.
                return new JObject
                {
                    ["saved"] = true, ["title"] = doc.Title, ["pathName"] = doc.PathName ?? "",
                    ["savedAs"] = true,
                };
            });
        }
    }

    internal static class CloseProjectTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpException.InvalidParams, "request is required.");
            // Same rule as overwrite: absent or null "save" means close without saving.
            bool save = args["save"] != null && args["save"].Type != JTokenType.Null && args.Value<bool>("save");  // default false

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                if (doc.IsLinked)
                    throw new McpException(McpErrorCodes.StateConflict, "The target document is a link; close its host project, not the link.",
                        new JObject { ["kind"] = "DocumentIsLink" });
                if (doc.IsFamilyDocument)
                    throw new McpException(McpErrorCodes.StateConflict, "The target 'document' is a family document; use manage_families op close.",
                        new JObject { ["kind"] = "NotAProjectDocument" });
                // Title and path are copied before Close, because the document can't be read once
                // it is closed.
                string title = doc.Title;
                string path = doc.PathName ?? "";

                Document activeDoc = uiapp.ActiveUIDocument?.Document;
                // Revit does not let the active document be closed through the API, so it is
                // refused here with a clearer error than the API would give.
                if (activeDoc != null && doc.Equals(activeDoc))
                    throw new McpException(McpErrorCodes.StateConflict,
                        "'" + title + "' is the active document and cannot be closed via MCP. Switch Revit's active view to another open project first, "
                        + "or use close_revit to exit the whole application.",
                        new JObject { ["kind"] = "DocumentIsActive" });

                // This path check runs before any save or close, so a failed request leaves the
                // document open and unchanged.
                if (save && string.IsNullOrEmpty(path))
                    throw new McpException(McpException.InvalidParams,
                        "'" + title + "' has never been saved (no file path), so save=true can't write it. Ask the user to save it once in Revit (File > Save As), "
                        + "or close with save=false to discard.",
                        new JObject { ["kind"] = "ProjectHasNoPath" });

                bool closeReturned;
                JObject saveResult = null;
                using (new SuppressRevitWarnings(uiapp.Application, true))
                using (new SuppressRevitDialogs(uiapp, 1))
                {
                    // The read-only check sits inside the suppression scope but runs before any
                    // save, so throwing here leaves nothing half done.
                    if (save && doc.IsReadOnly)
                        throw new McpException(McpErrorCodes.StateConflict,
                            "'" + title + "' is read-only and can't be saved; close with save=false to discard, or ask the user to save a copy in Revit.",
                            new JObject { ["kind"] = "DocumentReadOnly" });
                    // If AgentSave throws, the exception leaves before Close, so the document
                    // stays open rather than closing unsaved.
                    if (save)
                        saveResult = AgentSave.Save(doc);
                }
                try
                {
                    using (new SuppressRevitWarnings(uiapp.Application, true))
                    using (new SuppressRevitDialogs(uiapp, 1))
                    {
                        // Close always discards changes; any save the caller asked for has already
                        // happened above, so no Revit prompt is raised here.
                        closeReturned = doc.Close(saveModified: false);
                    }
                }
                catch (Exception ex)
                {
                    throw new McpException(McpErrorCodes.ServerError, "Failed to close '" + title + "': " + ex.Message,
                        new JObject { ["kind"] = "CloseFailed" });
                }

                // "saved" is true only when a save ran and AgentSave reported success;
                // "closeReturned" passes on Close's own return value as it is.
                return new JObject
                {
                    ["closed"] = true, ["title"] = title, ["pathName"] = path,
                    ["saved"] = saveResult != null && (bool)saveResult["saved"], ["closeReturned"] = closeReturned,
                    ["save"] = saveResult,
                };
            });
        }
    }

    internal static class CloseRevitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Unlike the other tools, a null args is allowed here and means exit without saving.
            bool save = args != null && args["save"] != null && args["save"].Type != JTokenType.Null && args.Value<bool>("save");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                // Save each open, writable project document BEFORE posting the exit command.
                // Skips linked docs, family docs, read-only docs, and docs without a saved path;
                // a per-document save error is ignored and we still exit.
                int savedCount = 0;
                var saves = new JArray();
                if (save)
                {
                    using (new SuppressRevitWarnings(uiapp.Application, true))
                    using (new SuppressRevitDialogs(uiapp, 1))
                    {
                        foreach (Document doc in uiapp.Application.Documents)
                        {
                            // Invalid or linked documents are skipped before their other
                            // properties are read.
                            if (doc == null || !doc.IsValidObject || doc.IsLinked) continue;
                            if (doc.IsFamilyDocument) continue;   // families aren't project docs
                            if (doc.IsReadOnly) continue;        // can't save — leave it to the UI prompt / user
                            if (string.IsNullOrEmpty(doc.PathName)) continue;   // never-saved: no path, can't save in place
                            try
                            {
                                // Every attempted save goes into "saves", but savedCount counts
                                // only the ones that report saved=true.
                                var r = AgentSave.Save(doc);
                                saves.Add(r);
                                if ((bool)r["saved"]) savedCount++;
                            }
                            catch { /* best-effort: still exit below */ }
                        }
                    }
                }

                // The exit command is looked up only after the saves, so they finish before the
                // exit is queued.
                RevitCommandId exit = RevitCommandId.LookupPostableCommandId(PostableCommand.ExitRevit);
                if (exit == null)
                    throw new McpException(McpErrorCodes.ServerError, "Revit did not provide the Exit command id; cannot close the application.",
                        new JObject { ["kind"] = "RevitReturnedNothing" });
                // Because the post is deferred, the response can still be returned before Revit
                // shuts down.
                uiapp.PostCommand(exit);   // asynchronous: the command runs after this closure returns
                return new JObject
                {
                    ["exiting"] = true,
                    ["savedDocuments"] = savedCount,
                    ["saves"] = saves,
                    ["message"] = "Revit is exiting. If any document has unsaved changes, Revit will prompt to save it in the UI."
                };
            });
        }
    }

    internal static class UndoTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = uiapp.ActiveUIDocument;
                // Undo has no document argument; without an active UI document there is nothing to
                // post it to.
                if (uidoc == null)
                    throw new McpException(-32001, "No active document to undo.",
                        new JObject { ["kind"] = "NoActiveDocument" });

                // Document name kept purely as response context: posting the command does NOT prove
                // a document was changed or undoable.
                string title = uidoc.Document?.Title ?? "";

                // Like close_revit, this only queues a command, so the response can't report
                // whether anything was undone.
                RevitCommandId undo = RevitCommandId.LookupPostableCommandId(PostableCommand.Undo);
                if (undo == null)
                    throw new McpException(McpErrorCodes.ServerError, "Revit did not provide the Undo command id.",
                        new JObject { ["kind"] = "RevitReturnedNothing" });
                uiapp.PostCommand(undo);   // asynchronous: the command runs after this closure returns
                return new JObject
                {
                    ["posted"] = true,
                    ["activeDocument"] = title,
                    ["message"] = "Undo posted for the active document; it runs immediately after this response. No-op if there was nothing to undo. "
                        + "Undo always targets the ACTIVE document — switch it first (revit_ui op activate_view / open_project) to undo a different one.",
                };
            });
        }
    }

    // Inventory of the Revit instance this server is running in: a single row with this process's PID,
    // the read-only / trial state, and whichever project is active.
    internal static class GetRunningRevitInstancesTool
    {
        public static Task<JToken> ExecuteAsync()
        {
            // The PID is read on the calling thread, so it is available even when Revit is not
            // dispatched to.
            int processId = System.Diagnostics.Process.GetCurrentProcess().Id;   // captured once, both branches need it

            // While an async job is running, dispatching to Revit from inside it could never complete,
            // so the cached active-document snapshot is used instead.
            if (AsyncJob.IsRunning)
                return Task.FromResult<JToken>(BuildResult(processId, McpServerHost.ActiveDocSnapshotJson()));

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
                BuildResult(processId, McpServerHost.CaptureActiveDocSnapshot(uiapp)));
        }

        private static JArray BuildResult(int processId, JToken activeDocument)
        {
            var instance = new JObject
            {
                ["processId"] = processId,
            };
            // Read-only state is checked on every call rather than cached, so the row reflects the
            // current setting.
            bool readOnly = McpReadOnly.IsReadOnly();
            instance["readOnly"] = readOnly;
            if (readOnly)
                instance["readOnlyNote"] = "This MCP server is in READ-ONLY mode: every model-modifying tool will be rejected with error -32011 (kind=ReadOnly). Only a human can change it, in " + McpServerHost.Product + "'s Customization > User Options. Plan read-only work, or ask the user to switch it off.";
            if (McpServerHost.IsTrialMode) instance["trialModeWarning"] = McpServerHost.TrialModeWarning();
            instance["activeDocument"] = activeDocument;

            // Always exactly one row: only the instance hosting this server is reported.
            return new JArray { instance };
        }
    }
}
