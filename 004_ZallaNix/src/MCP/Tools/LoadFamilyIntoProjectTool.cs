/*
 * Loads an open family document into a project or into another open family document, and closes
 * family documents. Each tool rejects a null request, reads its flags from the JSON arguments, and
 * then does its Revit work inside a callback passed to RevitDispatcher.RunAsync. The Revit call is
 * wrapped in an McpWriteScope. Failures become McpExceptions whose data is merged with the scope's
 * intercepted messages by FamilyManagerCommon.WithIntercepted, and successes get the scope's
 * warnings attached. When Revit refuses a load, LoadFailure compares the loading family with
 * same-named families in the target to build a diagnosis.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Loads an open editable family document into another open document (Document.LoadFamily),
    /// so a family edited via edit_family actually replaces the target's copy -- closing the edit_family
    /// workflow. <c>familyDocument</c> names the family to load; <c>targetFamilyDocument</c>, when given,
    /// names a family document to load into instead of the project.
    /// </summary>
    internal static class LoadFamilyIntoProjectTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request is rejected here, before anything is queued on RevitDispatcher.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            // An absent key or an explicit JSON null both read as false, because the token's type
            // is checked before Value<bool> converts it.
            bool overwriteParamValues = args["overwriteParameterValues"] != null
                && args["overwriteParameterValues"].Type != JTokenType.Null
                && args.Value<bool>("overwriteParameterValues");
            // Reading as bool? means absent, null and false all leave disconnect off; only a
            // literal true turns it on.
            bool disconnect = args.Value<bool?>("disconnectFromSystems") == true;

            // The args object is captured by the callback, so document names are resolved only
            // when the callback runs.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document famDoc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");

                // Only a present, non-null targetFamilyDocument switches the target to a family
                // document; otherwise DocumentTarget.Resolve picks the project.
                bool targetIsFamilyDoc = args["targetFamilyDocument"] != null
                    && args["targetFamilyDocument"].Type != JTokenType.Null;
                Document projectDoc = targetIsFamilyDoc
                    ? DocumentTarget.ResolveFamilyDocument(uiapp, args, "targetFamilyDocument")
                    : DocumentTarget.Resolve(uiapp, args).Document;

                // This is checked before the write scope is opened, so the refusal leaves no scope
                // behind.
                if (projectDoc.Equals(famDoc))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "targetFamilyDocument is the family being loaded; name the family it is nested in.",
                        new JObject { ["kind"] = "SameDocument" });

                using McpWriteScope guard = new McpWriteScope(uiapp, 1) { ResolveErrorsWhere = disconnect ? IsSystemDisconnect : null };
                // The scope above is given IsSystemDisconnect as ResolveErrorsWhere only when
                // disconnectFromSystems is true; otherwise the property is null.
                Family loaded;
                try
                {
                    // The overwrite flag decides how McpFamilyLoadOptions answers when the family
                    // already exists in the target.
                    loaded = famDoc.LoadFamily(projectDoc, new McpFamilyLoadOptions(overwriteParamValues));
                }
                catch (McpException)
                {
                    // MCP errors are passed on unchanged so that LoadFailure's diagnosis wraps
                    // only Revit's own exceptions.
                    throw;
                }
                catch (Exception ex)
                {
                    // Revit throws a bare ArgumentException with a generic message when it refuses a
                    // load; the reasons (a placed family's placement, host behaviour or category that
                    // this family would change) are not said, and an MCP client retries loads blind.
                    // Compare the two families' headers and explain the refusal from the same attributes
                    // Revit checks.
                    throw LoadFailure(famDoc, projectDoc, ex, guard);
                }

                // A null or invalid family counts as a failure even though no exception was
                // thrown.
                if (loaded == null || !loaded.IsValidObject)
                    throw new McpException(-32000,
                        $"LoadFamily returned no family when loading into '{projectDoc.Title}'.",
                        FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "RevitReturnedNothing" }));

                var symbols = new JArray();
                // Ids whose element in the target is not a FamilySymbol are skipped, so the
                // symbols array can be shorter than the id set.
                foreach (ElementId sid in loaded.GetFamilySymbolIds())
                {
                    if (projectDoc.GetElement(sid) is not FamilySymbol fs) continue;
                    symbols.Add(new JObject
                    {
                        ["id"] = sid.GetIdValue(),
                        ["name"] = fs.Name ?? "",
                        ["isActive"] = fs.IsActive,
                    });
                }

                // The key that holds the target's title is named after the kind of target, either
                // targetFamilyDocument or targetProject.
                var result = new JObject
                {
                    ["familyId"] = loaded.Id.GetIdValue(),
                    ["familyName"] = loaded.Name ?? "",
                    [targetIsFamilyDoc ? "targetFamilyDocument" : "targetProject"] = projectDoc.Title,
                    ["overwriteParameterValues"] = overwriteParamValues,
                    ["symbols"] = symbols,
                };
                guard.AttachWarnings(result);
                return result;
            });
        }

        /// <summary>A connector Revit wants to disconnect on its own is reported as an error whose
        /// message names the System the connector is assigned to.</summary>
        private static bool IsSystemDisconnect(string message)
            => message.IndexOf("for the System", StringComparison.OrdinalIgnoreCase) >= 0
               || message.IndexOf("Connector has been modified", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Builds the exception without throwing it; the caller throws it. Each attribute read sits
        /// in its own try, so one failing read leaves only that value null and the diagnosis still
        /// runs.
        /// </summary>
        private static McpException LoadFailure(Document famDoc, Document projectDoc, Exception ex, McpWriteScope guard)
        {
            string name = famDoc.Title ?? "";
            // A title such as 'Desk.rfa' becomes 'Desk', which is the name used to find clashing
            // families in the target.
            if (name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            Family loadingFamily = famDoc.OwnerFamily;

            string? category = null, hostBehavior = null, workPlaneBased = null;
            try { category = loadingFamily?.FamilyCategory?.Name; } catch { }
            try { hostBehavior = loadingFamily?.get_Parameter(BuiltInParameter.FAMILY_HOSTING_BEHAVIOR)
                ?.AsValueString(); } catch { }
            // The == 1 test runs after ?., so a missing parameter gives "no"; workPlaneBased stays
            // null only when a read throws.
            try { workPlaneBased = loadingFamily?.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED)
                ?.AsInteger() == 1 ? "yes" : "no"; } catch { }

            var reasons = new JArray();
            var families = new JArray();
            // Names are matched without regard to case.
            foreach (Family existing in new FilteredElementCollector(projectDoc)
                .OfClass(typeof(Family)).Cast<Family>()
                .Where(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                string? exCategory = null, exPlacement = null;
                try { exCategory = existing.FamilyCategory?.Name; } catch { }
                try { exPlacement = existing.FamilyPlacementType.ToString(); } catch { }
                bool exInPlace = false;
                try { exInPlace = existing.IsInPlace; } catch { }
                int placedInstances = 0;
                try
                {
                    // Instances are counted per symbol, each with a fresh collector, and summed;
                    // if any count throws, the total stays 0.
                    placedInstances = existing.GetFamilySymbolIds().Sum(id =>
                        new FilteredElementCollector(projectDoc).WherePasses(new FamilyInstanceFilter(projectDoc, id)).GetElementCount());
                }
                catch { }

                families.Add(new JObject
                {
                    ["familyId"] = existing.Id.GetIdValue(), ["name"] = existing.Name,
                    ["category"] = exCategory, ["placementType"] = exPlacement,
                    ["inPlace"] = exInPlace, ["placedInstances"] = placedInstances,
                });

                // A category mismatch is reported only when both category names could be read.
                if (exCategory != null && category != null && exCategory != category)
                    reasons.Add($"the project already has a family named '{existing.Name}' in category {exCategory}, and this one is {category}: Revit cannot replace a family with one of another category.");
                if (exInPlace)
                    reasons.Add($"'{existing.Name}' in the project is an in-place family, which a loaded family cannot replace.");
                if (exPlacement != null && hostBehavior != null)
                {
                    string placement = exPlacement;
                    string hb = hostBehavior.ToLowerInvariant();
                    // Host behaviour counts as hosted when its text is anything but "none" or
                    // empty, or when the family is work plane-based.
                    bool hostedByCategory = hb is not ("none" or "") || workPlaneBased == "yes";
                    bool existingUnhosted = placement != FamilyPlacementType.OneLevelBased.ToString()
                        && placement != FamilyPlacementType.ViewBased.ToString();
                    // The reason is added when the two flags differ. For example, with host
                    // behaviour "None", not work plane-based, and an existing family placed
                    // OneLevelBased, both flags are false and no reason is added; the same family
                    // against an existing WorkPlaneBased one adds it.
                    if (hostedByCategory != existingUnhosted)
                        reasons.Add($"the project's '{existing.Name}' is placed as {exPlacement}, and this one's host behaviour is {hostBehavior}{(workPlaneBased == "yes" ? ", work plane-based" : "")}: Revit may refuse to swap a hosted family for an unhosted one (or the reverse) under the same name while it is placed{(placedInstances > 0 ? $" ({placedInstances} instance(s))" : "")}.");
                }
            }

            // Placed instances may be connected, through the project's connectors, to systems (pipes,
            // ducts, a circuit) made from this family's connector set. Check whether Revit says those
            // systems block the load, and suggest to pass disconnectFromSystems=true to let Revit
            // disconnect them itself.
            bool systemBlocksLoad = false;
            try
            {
                // This uses the same message test as ResolveErrorsWhere; if reading the messages
                // throws, the flag stays false.
                systemBlocksLoad = guard.InterceptedMessages.Any(IsSystemDisconnect);
            }
            catch
            {
            }
            // The system reason is inserted at index 0 so that it leads the "Likely cause" text.
            if (systemBlocksLoad)
                reasons.Insert(0, "placed instances are connected to a system (pipes, ducts or a circuit) through connectors this version of the family no longer has, or has changed, and Revit refuses the load rather than disconnect them on its own. Pass disconnectFromSystems:true to load it and let Revit disconnect them (reconnect afterwards), or keep the connectors the same.");

            // A load refused by another open transaction or a read-only project also comes back bare.
            try
            {
                if (projectDoc.IsReadOnly)
                    reasons.Add($"project '{projectDoc.Title}' is read-only.");
            }
            catch
            {
            }
            try
            {
                // A target that reports itself modifiable is taken as having another transaction
                // open.
                if (projectDoc.IsModifiable)
                    reasons.Add("the project has a transaction open (another command is mid-edit).");
            }
            catch
            {
            }
            try
            {
                if (loadingFamily != null && loadingFamily.IsInPlace)
                    reasons.Add("this family document is an in-place family, which cannot be loaded.");
            }
            catch { }

            // Reasons are joined with spaces. With no reasons, the text depends on whether any
            // same-named family was found in the target.
            string likely = reasons.Count > 0
                ? "Likely cause: " + string.Join(" ", reasons.Select(r => (string)r!))
                : (families.Count == 0
                    ? $"No family named '{name}' is in the project yet, so it is not a clash with an existing family; check `intercepted` for Revit's own failure messages."
                    : $"A family named '{name}' is already in the project (familiesWithSameName), with the same category and hosting; check `intercepted` for Revit's own failure messages.");
            // Rename or delete advice is offered only when a same-named family exists and no
            // system connection blocks the load.
            string advice = families.Count > 0 && !systemBlocksLoad
                ? " To load it anyway: rename the project's family first (manage_families op rename) and load again (this one then loads under its own name beside it; move the instances over, then delete the old family), or delete the project's family if nothing uses it."
                : "";

            var data = new JObject
            {
                ["kind"] = "LoadFamilyFailed",
                ["revitMessage"] = ex.Message,
                ["familyName"] = name,
                ["loadingFamily"] = new JObject
                {
                    ["category"] = category, ["hostBehavior"] = hostBehavior, ["workPlaneBased"] = workPlaneBased,
                },
                ["familiesWithSameName"] = families,
                ["reasons"] = reasons,
            };

            // The message ends with "Nothing was loaded", and the data carries the header
            // comparison along with the intercepted messages.
            return new McpException(-32000,
                $"Revit could not load '{name}' into '{projectDoc.Title}': {ex.Message} {likely}{advice} Nothing was loaded.",
                FamilyManagerCommon.WithIntercepted(guard, data));
        }
    }

    /// <summary>Closes a family document MCP opened with edit_family.</summary>
    internal static class CloseFamilyTool
    {
        /// <summary>
        /// Resolves the family document, refuses unsafe or impossible saves, then calls Close
        /// inside a write scope.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Same parsing as the overwrite flag: an absent or null save reads as false.
            bool save = args["save"] != null && args["save"].Type != JTokenType.Null
                && args.Value<bool>("save");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document fam = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
                // Read the title now: after Close, or after a SaveAs, the Document object says elsewhere.
                string title = fam.Title;
                // For a family opened from a project, pathBefore stays empty because its PathName
                // is only the file it was first loaded from.
                bool fromProject = FamilyDocOrigin.IsFromProject(fam);
                string pathBefore = fromProject ? "" : (fam.PathName ?? "");

                // The active document can't be the tail end of the edit focus; closing it would pull
                // the UIDocument out from under the client.
                Document? active = uiapp.ActiveUIDocument?.Document;
                // Refused before any scope is opened.
                if (active != null && fam.Equals(active))
                    throw new McpException(-32003,
                        $"Family '{title}' is the active document and cannot be closed via MCP. Switch the active view to a project first.",
                        new JObject { ["kind"] = "DocumentIsActive" });

                // Saving is refused for families opened from a project, and the message names the
                // origin file if there is one.
                if (save && fromProject)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Family '{title}' was opened from a project, so it has no .rfa of its own to save to"
                        + (string.IsNullOrEmpty(fam.PathName) ? "" : $" ('{fam.PathName}' is only the file it was first loaded from; saving would overwrite it)")
                        + ". To keep the changes, call manage_families op load_into_project first, then close with save=false.",
                        new JObject { ["kind"] = "FamilyHasNoPath" });

                // The project case has already thrown, so this catches a family document whose own
                // PathName is empty.
                if (save && string.IsNullOrEmpty(pathBefore))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Family '{title}' has no file path (opened from a project), so it can't be saved to disk. To keep the changes, call manage_families op load_into_project first, then close with save=false.",
                        new JObject { ["kind"] = "FamilyHasNoPath" });

                using McpWriteScope guard = new McpWriteScope(uiapp, 1);
                bool closed;
                try
                {
                    // Close's return value is kept and reported as closeReturned.
                    closed = fam.Close(save);
                }
                catch (Exception ex)
                {
                    throw new McpException(-32000,
                        $"Failed to close family '{title}': {ex.Message}",
                        FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "CloseFailed" }));
                }

                // closed is the literal true, while closeReturned carries what Close returned, and
                // pathName is the path captured before closing.
                var result = new JObject
                {
                    ["closed"] = true,
                    ["familyDocument"] = title,
                    ["pathName"] = pathBefore,
                    ["saved"] = save,
                    ["closeReturned"] = closed,
                };
                guard.AttachWarnings(result);
                return result;
            });
        }
    }
}
