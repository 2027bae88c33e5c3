/*
 * Loads one open family document into a target document: a project by default, or another family
 * document when targetFamilyDocument is given. It then reports the loaded family and its types.
 * Both flags are read before dispatch, and the source and target are resolved on Revit's thread,
 * with a target equal to the source rejected. LoadFamily runs inside an McpWriteScope. That scope
 * gets IsSystemDisconnect as ResolveErrorsWhere only when disconnectFromSystems is true, and
 * LoadFailure applies the same predicate to the scope's intercepted messages to detect that cause.
 * Any other exception from LoadFamily is turned by LoadFailure into a ServerError, whose detail
 * compares the loading family with same-named families in the target and lists likely causes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// manage_families op "load_into_project".
    ///
    /// Loads an open family document into a project, or into another family document as a
    /// nested family, with Document.LoadFamily. On failure the reply names what each document is,
    /// the target's families already called that, and the likely cause.
    /// </summary>
    internal static class LoadFamilyIntoProjectTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
            {
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            }

            // Only an explicit true overwrites parameter values; a missing or null value means
            // false.
            bool overwriteParamValues = args["overwriteParameterValues"] != null
                && args["overwriteParameterValues"].Type != JTokenType.Null
                && args.Value<bool>("overwriteParameterValues");
            // Missing, null and false all give false through the nullable comparison.
            bool disconnect = args.Value<bool?>("disconnectFromSystems") == true;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document famDoc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
                // The document to load into: a project, or a family document that places it as a
                // nested family. Project is the default.
                bool intoFamily = args["targetFamilyDocument"] != null && args["targetFamilyDocument"].Type != JTokenType.Null;
                Document projectDoc = intoFamily
                    ? DocumentTarget.ResolveFamilyDocument(uiapp, args, "targetFamilyDocument")
                    : DocumentTarget.Resolve(uiapp, args).Document;
                // A family cannot be loaded into itself.
                if (projectDoc.Equals(famDoc))
                {
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "targetFamilyDocument is the family being loaded; name the family it is nested in.",
                        new JObject { ["kind"] = "SameDocument" });
                }

                // When disconnect is false, ResolveErrorsWhere is null, so no predicate is handed
                // to the scope.
                using (McpWriteScope guard = new McpWriteScope(uiapp, 1)
                {
                    ResolveErrorsWhere = disconnect ? (Func<string, bool>)IsSystemDisconnect : null,
                })
                {
                    Family loaded;
                    try
                    {
                        loaded = famDoc.LoadFamily(projectDoc, new McpFamilyLoadOptions(overwriteParamValues));
                    }
                    catch (McpException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw LoadFailure(famDoc, projectDoc, ex, guard);
                    }

                    // A null or invalidated Family is treated as a failure, not as an empty
                    // success.
                    if (loaded == null || !loaded.IsValidObject)
                    {
                        McpException nothing = new McpException(McpErrorCodes.ServerError,
                            "LoadFamily returned no family when loading into '" + projectDoc.Title + "'.",
                            FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "RevitReturnedNothing" }));
                        throw nothing;
                    }

                    JArray symbols = new JArray();
                    // Ids are looked up in the target document. Any id that does not resolve to a
                    // FamilySymbol is skipped, so "symbols" can be shorter than the id list.
                    foreach (ElementId id in loaded.GetFamilySymbolIds())
                    {
                        FamilySymbol symbol = projectDoc.GetElement(id) as FamilySymbol;
                        if (symbol == null)
                        {
                            continue;
                        }
                        symbols.Add(new JObject
                        {
                            ["id"] = id.GetIdValue(),
                            ["name"] = symbol.Name ?? "",
                            ["isActive"] = symbol.IsActive,
                        });
                    }

                    // The key naming the target depends on where it was loaded:
                    // "targetFamilyDocument" when loaded into a family, otherwise "targetProject".
                    JObject result = new JObject
                    {
                        ["familyId"] = loaded.Id.GetIdValue(),
                        ["familyName"] = loaded.Name ?? "",
                        [intoFamily ? "targetFamilyDocument" : "targetProject"] = projectDoc.Title,
                        ["overwriteParameterValues"] = overwriteParamValues,
                        ["symbols"] = symbols,
                    };
                    guard.AttachWarnings(result);
                    return result;
                }
            });
        }

        /// <summary>
        /// True for Revit's messages about placed instances whose connectors to a system were
        /// changed by the new version of the family ("for the System ..." / "Connector has been modified").
        /// </summary>
        private static bool IsSystemDisconnect(string message)
        {
            // Case-insensitive substring test, where either phrase is enough; for example, a
            // longer message containing "connector has been modified" matches.
            return message.IndexOf("for the System", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Connector has been modified", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// LoadFamily failed. Said here: the target's families already called that (and their
        /// metadata, so the two are comparable), the metadata of the family being loaded, and the
        /// likely cause. Revit's own message is appended, not replaced.
        /// </summary>
        private static McpException LoadFailure(Document famDoc, Document projectDoc, Exception ex, McpWriteScope guard)
        {
            // The name that target families are matched against is the title minus a trailing
            // ".rfa" in any case; for example, "Door.RFA" becomes "Door".
            string name = famDoc.Title ?? "";
            if (name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            Family ownFamily = famDoc.OwnerFamily;

            string category = null;
            string hostBehavior = null;
            string workPlaneBased = null;
            // Each metadata read has its own empty catch, so a failing read leaves null and the
            // report is still built around the original error.
            try { category = ownFamily?.FamilyCategory?.Name; } catch { }
            try { hostBehavior = ownFamily?.get_Parameter(BuiltInParameter.FAMILY_HOSTING_BEHAVIOR)?.AsValueString(); } catch { }
            // If the parameter is missing, the null result fails the == 1 test, so the value is
            // "no". It stays null only when the read throws.
            try { workPlaneBased = ownFamily?.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED)?.AsInteger() == 1 ? "yes" : "no"; } catch { }

            JArray reasons = new JArray();
            JArray families = new JArray();
            // Any project family named like this one, whatever its id or category.
            List<Family> sameName = new FilteredElementCollector(projectDoc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (Family existing in sameName)
            {
                string existingCategory = null;
                string existingPlacement = null;
                try { existingCategory = existing.FamilyCategory?.Name; } catch { }
                try { existingPlacement = existing.FamilyPlacementType.ToString(); } catch { }
                bool existingInPlace = false;
                try { existingInPlace = existing.IsInPlace; } catch { }
                int placedInstances = 0;
                // Instances are counted per type of the existing family, one FamilyInstanceFilter
                // collector per symbol id, and the counts are summed. Any failure leaves the count
                // at 0.
                try { placedInstances = existing.GetFamilySymbolIds().Sum(id => new FilteredElementCollector(projectDoc).WherePasses(new FamilyInstanceFilter(projectDoc, id)).GetElementCount()); } catch { }
                families.Add(new JObject
                {
                    ["familyId"] = existing.Id.GetIdValue(),
                    ["name"] = existing.Name,
                    ["category"] = existingCategory,
                    ["placementType"] = existingPlacement,
                    ["inPlace"] = existingInPlace,
                    ["placedInstances"] = placedInstances,
                });
                // A category clash is reported only when both categories were read.
                if (existingCategory != null && category != null && existingCategory != category)
                {
                    reasons.Add("the project already has a family named '" + existing.Name + "' in category " + existingCategory + ", and this one is " + category + ": Revit cannot replace a family with one of another category.");
                }
                if (existingInPlace)
                {
                    reasons.Add("'" + existing.Name + "' in the project is an in-place family, which a loaded family cannot replace.");
                }
                if (existingPlacement != null && hostBehavior != null)
                {
                    string hostBehaviorLower = hostBehavior.ToLowerInvariant();
                    // The loading family counts as hosted when its host-behaviour text is anything
                    // but "none" or empty, or when it is work-plane-based. The existing family
                    // counts as hosted unless placed OneLevelBased or WorkPlaneBased. For example,
                    // an existing OneLevelBased family and a loading family with "None" behaviour
                    // that is not work-plane-based are both unhosted, so no reason is added.
                    bool loadingHosted = !(hostBehaviorLower == "none" || hostBehaviorLower == "") || workPlaneBased == "yes";
                    bool existingHosted = existingPlacement != FamilyPlacementType.OneLevelBased.ToString() && existingPlacement != FamilyPlacementType.WorkPlaneBased.ToString();
                    if (existingHosted != loadingHosted)
                    {
                        reasons.Add("the project's '" + existing.Name + "' is placed as " + existingPlacement + ", and this one's host behaviour is " + hostBehavior + (workPlaneBased == "yes" ? ", work plane-based" : "") + ": Revit may refuse to swap a hosted family for an unhosted one (or the reverse) under the same name while it is placed" + (placedInstances > 0 ? $" ({placedInstances} instance(s))" : "") + ".");
                    }
                }
            }

            bool systemRefusal = false;
            // Put first in the reasons so this cause leads the message, ahead of name clashes
            // found above.
            try { systemRefusal = guard.InterceptedMessages.Any(IsSystemDisconnect); } catch { }
            if (systemRefusal)
            {
                reasons.Insert(0, "placed instances are connected to a system (pipes, ducts or a circuit) through connectors this version of the family no longer has, or has changed, and Revit refuses the load rather than disconnect them on its own. Pass disconnectFromSystems:true to load it and let Revit disconnect them (reconnect afterwards), or keep the connectors the same.");
            }
            try { if (projectDoc.IsReadOnly) reasons.Add("project '" + projectDoc.Title + "' is read-only."); } catch { }
            // IsModifiable is true while a transaction is open in that document.
            try { if (projectDoc.IsModifiable) reasons.Add("the project has a transaction open (another command is mid-edit)."); } catch { }
            try { if (ownFamily != null && ownFamily.IsInPlace) reasons.Add("this family document is an in-place family, which cannot be loaded."); } catch { }

            // With no reasons, the wording depends on the name search. No same-named family means
            // this is not a clash, and one or more same-named families means none differed in
            // category or hosting as far as it could be read.
            string cause = reasons.Count > 0
                ? "Likely cause: " + string.Join(" ", reasons.Select(r => (string)r))
                : sameName.Count == 0
                    ? "No family named '" + name + "' is in the project yet, so it is not a clash with an existing family; check `intercepted` for Revit's own failure messages."
                    : "A family named '" + name + "' is already in the project (familiesWithSameName), with the same category and hosting; check `intercepted` for Revit's own failure messages.";
            // Workarounds are offered only when a same-named family exists and the load was not
            // blocked by a system disconnect.
            string options = sameName.Count > 0 && !systemRefusal
                ? " To load it anyway: rename the project's family first (manage_families op rename) and load again (this one then loads under its own name beside it; move the instances over, then delete the old family), or delete the project's family if nothing uses it."
                : "";

            JObject detail = new JObject
            {
                ["kind"] = "LoadFamilyFailed",
                ["revitMessage"] = ex.Message,
                ["familyName"] = name,
                ["loadingFamily"] = new JObject { ["category"] = category, ["hostBehavior"] = hostBehavior, ["workPlaneBased"] = workPlaneBased },
                ["familiesWithSameName"] = families,
                ["reasons"] = reasons,
            };
            // Revit's message is kept, followed by the cause, any options and "Nothing was
            // loaded." The exception is returned, and the caller throws it.
            McpException outer = new McpException(McpErrorCodes.ServerError,
                "Revit could not load '" + name + "' into '" + projectDoc.Title + "': " + ex.Message + " " + cause + options + " Nothing was loaded.",
                FamilyManagerCommon.WithIntercepted(guard, detail));
            return outer;
        }
    }
}
