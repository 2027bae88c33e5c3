using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// load_family — load a family (.rfa) from disk into the targeted open
    /// document, which may be a project or a family document.
    ///
    /// When the family is already loaded, the file is not read unless
    /// reload:true is passed; a reload pushes the file's current contents
    /// over the loaded definition, honoring overwriteParameterValues.
    ///
    /// loadedVia reports how the result was obtained: "path" (LoadFamily by
    /// path) or "openedDocument" (the .rfa was opened and loaded into the
    /// target from there).
    /// </summary>
    internal static class LoadFamilyTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            // Unlike the listing tool, no default is substituted: filePath is mandatory.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            string filePath = args.Value<string>("filePath");
            if (string.IsNullOrWhiteSpace(filePath))
                throw new McpException(McpErrorCodes.InvalidParams, "filePath is required.");

            bool reload = args.Value<bool?>("reload") ?? false;
            bool overwriteParamValues = args.Value<bool?>("overwriteParameterValues") ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // load_family targets whichever open document it is aimed
                // at — family documents included.
                var docT = DocumentTarget.ResolveAny(uiapp, args);
                var doc = docT.Document;

                // The file checks run on the model thread, after the target document is resolved.
                if (!System.IO.File.Exists(filePath))
                    throw new McpException(McpErrorCodes.InvalidParams, "File not found: " + filePath);
                // The extension is checked only after existence, so a missing non-.rfa path
                // reports "File not found".
                if (!filePath.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
                    throw new McpException(McpErrorCodes.InvalidParams, "filePath must point to a .rfa family file.");

                // A read-only document cannot take a loaded family — refuse
                // cleanly before any transaction is started.
                if (doc.IsReadOnly)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "'" + doc.Title + "' is read-only, so a family cannot be loaded into it.",
                        new JObject { ["kind"] = "DocumentReadOnly" });

                // Loading a family into itself is circular — refuse before
                // Revit throws a bare message.
                if (doc.IsFamilyDocument
                    && !string.IsNullOrEmpty(doc.PathName)
                    && string.Equals(doc.PathName, filePath, StringComparison.OrdinalIgnoreCase))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "'" + filePath + "' IS the target family document — a family cannot be nested inside itself.",
                        new JObject { ["kind"] = "CircularFamilyReference" });

                // Existing-family detection is by file name only, case-insensitive: a family named
                // "Door" matches any Door.rfa regardless of folder.
                string baseName = Path.GetFileNameWithoutExtension(filePath);
                var existing = FindFamilyByName(doc, baseName);
                bool existed = existing != null;

                bool loaded = false;
                bool reloaded = false;
                string loadedVia = null; // path | openedDocument

                // All writes and the response are built inside the scope so its intercepted
                // warnings can be attached before it is disposed.
                using (var guard = new McpWriteScope(uiapp, 1))
                {
                    if (existing == null)
                    {
                        // Not loaded yet -> LoadFamily inside a transaction,
                        // rolled back when Revit returns nothing.
                        existing = LoadFirstTime(doc, filePath, baseName, guard, out loaded);
                        // When LoadFamily returns nothing but a same-named family exists, the
                        // result is reported as already loaded rather than an error.
                        if (loaded) loadedVia = "path";
                        else existed = true; // found by name after the load returned nothing
                    }
                    else if (reload)
                    {
                        // Already loaded and a reload was requested: push the
                        // file's current contents over the loaded definition.
                        existing = Reload(uiapp, doc, filePath, baseName, overwriteParamValues, guard, out loadedVia);
                        reloaded = true;
                    }
                    // else: already loaded, reload not requested — no-op, and
                    // the response says so (isNewlyLoaded=false, reloaded=false).

                    var symbols = new JArray();
                    // Lists every type of the family after any load or reload, so a reload shows
                    // types added or removed by the file.
                    foreach (var symId in existing.GetFamilySymbolIds())
                    {
                        var sym = doc.GetElement(symId) as FamilySymbol;
                        if (sym == null) continue;
                        symbols.Add(new JObject
                        {
                            ["id"] = symId.GetIdValue(),
                            ["name"] = sym.Name ?? "",
                            ["isActive"] = sym.IsActive
                        });
                    }

                    var familyObj = new JObject
                    {
                        ["familyId"] = existing.Id.GetIdValue(),
                        ["familyName"] = existing.Name ?? "",
                        ["targetDocument"] = doc.Title,
                        ["targetIsFamily"] = doc.IsFamilyDocument,
                        ["isNewlyLoaded"] = loaded,
                        ["reloaded"] = reloaded
                    };
                    if (loadedVia != null) familyObj["loadedVia"] = loadedVia;
                    if (reloaded) familyObj["overwriteParameterValues"] = overwriteParamValues;
                    familyObj["symbols"] = symbols;
                    // Also set when a first-time load returned nothing but a same-named family was
                    // found.
                    if (existed && !reloaded)
                        familyObj["note"] = "'" + existing.Name + "' was ALREADY loaded in '" + doc.Title
                            + "', so the file on disk was not read and nothing changed. Pass reload:true to "
                            + "push the file's current contents over the loaded definition.";
                    if (doc.IsFamilyDocument)
                        familyObj["familyNote"] = "Loaded into a FAMILY document (a nested family). It reaches a " +
                            "project only when that family is pushed there with manage_families op load_into_project.";

                    guard.AttachWarnings(familyObj);
                    return familyObj;
                }
            });
        }

        /// <summary>
        /// Loads the family by path inside a transaction. When Revit hands
        /// back nothing the transaction is rolled back; a family of the same
        /// name already in the document is then returned, otherwise a
        /// specific error is thrown with the guard's intercepted messages.
        /// </summary>
        private static Family LoadFirstTime(Document doc, string filePath, string baseName,
            McpWriteScope guard, out bool loaded)
        {
            Family outFamily;
            using (var tx = new Transaction(doc, "Load family"))
            {
                tx.Start();
                bool ok;
                // Any exception rolls the transaction back before rethrowing, so no transaction is
                // left open.
                try { ok = doc.LoadFamily(filePath, out outFamily); }
                catch { tx.RollBack(); throw; }
                // Revit can return true with a null or invalid family; all three conditions are
                // required to commit.
                if (ok && outFamily != null && outFamily.IsValidObject)
                {
                    tx.Commit();
                    loaded = true;
                    return outFamily;
                }
                tx.RollBack(); // nothing was added — leave no stray family
            }
            loaded = false;
            // The lookup runs after rollback, so it only sees families that were present before
            // this call.
            var existing = FindFamilyByName(doc, baseName);
            if (existing != null) return existing;
            throw new McpException(McpErrorCodes.ServerError,
                "Failed to load family from '" + filePath + "'. Revit loaded no family — the file may be " +
                "authored in a newer Revit version than this session, or may not be a loadable family.",
                FamilyManagerCommon.WithIntercepted(guard,
                    new JObject { ["kind"] = "RevitReturnedNothing" }));
        }

        /// <summary>
        /// Force a reload of an already-loaded family from its current .rfa.
        /// First tries LoadFamily(path, IFamilyLoadOptions) in place; if that
        /// fails or returns nothing, the .rfa is opened (or an already-open
        /// family document for the same file is reused) and loaded into the
        /// target via LoadFamily(doc, options). A document opened here is
        /// closed again afterwards.
        /// </summary>
        private static Family Reload(UIApplication uiapp, Document doc, string filePath, string baseName,
            bool overwriteParamValues, McpWriteScope guard, out string loadedVia)
        {
            // The same options object drives both routes, so overwriteParameterValues applies
            // whichever route succeeds.
            var opts = new McpFamilyLoadOptions(overwriteParamValues);

            // Route 1: in-place path reload.
            try
            {
                Family reloaded = null;
                bool ok;
                using (var tx = new Transaction(doc, "Reload family"))
                {
                    tx.Start();
                    ok = doc.LoadFamily(filePath, opts, out reloaded);
                    // Commit and the return check use the same condition, so a committed
                    // transaction always yields a returned family.
                    if (ok && reloaded != null && reloaded.IsValidObject) tx.Commit(); else tx.RollBack();
                }
                if (ok && reloaded != null && reloaded.IsValidObject)
                {
                    loadedVia = "path";
                    return reloaded;
                }
            }
            catch
            {
                // Fall through to the opened-document route.
            }

            // Route 2: open the .rfa and load it into the target. Reuse an
            // already-open document for the same file; otherwise open our
            // own and close it afterwards.
            Document famDoc = null;
            bool openedByUs = false;
            try
            {
                foreach (Document d in uiapp.Application.Documents)
                {
                    if (d == null || !d.IsValidObject || !d.IsFamilyDocument) continue;
                    // Family documents opened from a project are never a reload source.
                    if (ZallaNix.MCP.FamilyDocOrigin.IsFromProject(d)) continue;
                    if (!string.IsNullOrEmpty(d.PathName)
                        && string.Equals(d.PathName, filePath, StringComparison.OrdinalIgnoreCase))
                    { famDoc = d; break; }
                }
                if (famDoc == null)
                {
                    // Opening happens only when no matching open document was found; openedByUs
                    // ensures only that document is closed.
                    famDoc = uiapp.Application.OpenDocumentFile(filePath);
                    openedByUs = true;
                }
                if (famDoc == null || !famDoc.IsFamilyDocument)
                    throw new McpException(McpErrorCodes.ServerError, "Could not open '" + filePath + "' to reload it.",
                        FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "ReloadFailed" }));

                // This overload manages its own changes in the target, so no transaction is opened
                // here.
                var reloaded = famDoc.LoadFamily(doc, opts);
                if (reloaded == null || !reloaded.IsValidObject)
                    reloaded = FindFamilyByName(doc, baseName);
                if (reloaded == null || !reloaded.IsValidObject)
                    throw new McpException(McpErrorCodes.ServerError,
                        "Reloading '" + baseName + "' from '" + filePath + "' into '" + doc.Title + "' loaded no family. " +
                        "Both routes were tried (in-place by path, then via an opened document).",
                        FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "ReloadFailed" }));

                loadedVia = "openedDocument";
                return reloaded;
            }
            finally
            {
                // Close the family document only when this tool opened it.
                if (openedByUs && famDoc != null && famDoc.IsValidObject)
                {
                    // Closed without saving, so the file on disk is never modified by a reload.
                    try { famDoc.Close(false); }
                    catch
                    {
                        // Leaving it open is harmless.
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first valid family whose name equals the given name ignoring case, or null
        /// when there is none.
        /// </summary>
        internal static Family FindFamilyByName(Document doc, string name)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => f.IsValidObject && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
