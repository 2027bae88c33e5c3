/*
 * Lists and adds shared-parameter definitions through Revit. The listing tool checks its
 * arguments, then opens a SharedParameterFileScope (on an override path when one is given) inside
 * a RevitDispatcher callback. It counts definitions per group, filters definitions by group and by
 * a case-insensitive name substring, and caps the output while still counting every match. The
 * creation tool checks name, type and group before dispatching, then inside the scope refuses a
 * read-only file and finds the group or, if allowed, creates it. It reuses a definition with the
 * same name only when the type and any pinned GUID agree, and otherwise creates a new one. Both
 * tools build their result on scope.Header() and dispose the scope before returning.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class ListSharedParametersTool
    {
        /// <summary>
        /// Fallback cap handed to ArgParse.ReadMaxResults when the caller gives none; it limits how
        /// many entries are listed, not how many are counted.
        /// </summary>
        private const int DefaultMax = 50;

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request is treated as empty, so every optional argument takes its default;
            // listing has no required argument.
            if (args == null) args = new JObject();
            // A missing detail means "standard", and the value is trimmed, so " Complete " is
            // accepted.
            string detail = (args.Value<string>("detail") ?? "standard").Trim();
            if (!detail.Equals("standard", StringComparison.OrdinalIgnoreCase)
                && !detail.Equals("complete", StringComparison.OrdinalIgnoreCase))
                throw new McpException(McpErrors.InvalidParams,
                    $"Unknown detail '{detail}'. Use 'standard' or 'complete'.");
            // Passed to DefinitionJson for each listed entry to choose between the standard and
            // the complete entry shape.
            bool complete = detail.Equals("complete", StringComparison.OrdinalIgnoreCase);

            string groupName = args.Value<string>("sharedParameterGroup");
            string nameFilter = args.Value<string>("nameFilter");
            string fileOverride = args.Value<string>("sharedParameterFile");
            // All arguments are read here, outside the Revit callback; only these captured values
            // are used inside it.
            int maxResults = ArgParse.ReadMaxResults(args, DefaultMax);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The using block disposes the scope whether the callback returns or throws, and
                // every read of groups and definitions happens inside it.
                using (var scope = new SharedParameterFileScope(uiapp.Application, fileOverride))
                {
                    // A blank or whitespace groupName means every group. A named group that does
                    // not exist fails with NotFound and a "kind" tag instead of returning an empty
                    // list.
                    if (!string.IsNullOrWhiteSpace(groupName) && scope.FindGroup(groupName) == null)
                        throw new McpException(McpErrorCodes.NotFound,
                            $"No group '{groupName}' in '{scope.FilePath}' — {scope.GroupsForMessage()}.",
                            new JObject { ["kind"] = "SharedParameterGroupNotFound" });

                    // Only consulted when given: resolving "whatever is open" when the caller named no
                    // family would make `alreadyInFamily` depend on what the user happens to have open,
                    // which is a worse surprise than simply leaving that field out.
                    Document familyDoc = null;
                    // Both an absent key and an explicit JSON null skip resolution, so
                    // alreadyInFamily is then left out of every entry.
                    if (args["familyDocument"] != null && args["familyDocument"].Type != JTokenType.Null)
                        familyDoc = FamilyManagerCommon.Resolve(uiapp, args);

                    var groupList = new JArray();
                    foreach (DefinitionGroup g in scope.Groups())
                    {
                        // Counting walks Definitions. If enumeration throws partway, the count
                        // reached so far is kept rather than failing the whole listing: a throw
                        // after three definitions reports 3.
                        int n = 0;
                        try { foreach (Definition d in g.Definitions) n++; } catch { }
                        groupList.Add(new JObject
                        {
                            ["name"] = SharedParameterFileScope.SafeName(g),
                            ["parameterCount"] = n,
                        });
                    }

                    // The Key of each pair goes to DefinitionJson in the position the create tool
                    // fills with the group. defs.Count later becomes totalParameterCount, before
                    // any name filtering.
                    var defs = scope.Definitions(groupName);
                    var parameters = new JArray();
                    int matched = 0;
                    int returned = 0;
                    foreach (var pair in defs)
                    {
                        // A null name becomes "" so the filter test cannot throw. Because a
                        // non-blank filter is non-empty after trimming, an unnamed definition
                        // never matches it.
                        string nm = SharedParameterFileScope.SafeDefName(pair.Value) ?? "";
                        if (!string.IsNullOrWhiteSpace(nameFilter)
                            && nm.IndexOf(nameFilter.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        matched++;
                        // Past the cap the loop keeps running only to count matches. With 120
                        // matches and maxResults 50, returned stops at 50 and matched reaches 120.
                        if (returned >= maxResults) continue;

                        var entry = SharedParameterFileScope.DefinitionJson(pair.Key, pair.Value, complete);
                        if (familyDoc != null)
                        {
                            bool inFamily = false;
                            // A non-null result means the family already holds a parameter for
                            // this definition; any exception leaves inFamily false.
                            try { inFamily = familyDoc.FamilyManager.get_Parameter(pair.Value) != null; }
                            catch { /* non-family context */ }
                            entry["alreadyInFamily"] = inFamily;
                        }
                        parameters.Add(entry);
                        returned++;
                    }

                    var result = scope.Header();
                    result["groupCount"] = groupList.Count;
                    result["groups"] = groupList;
                    result["parameterCount"] = matched; // after nameFilter — what the caller actually got
                    // Counts every definition in the selected group or groups before nameFilter,
                    // so it can exceed parameterCount.
                    result["totalParameterCount"] = defs.Count;
                    result["parameters"] = parameters;
                    if (familyDoc != null) result["familyDocument"] = familyDoc.Title;
                    // Both truncation keys are set only when some matches were left out; otherwise
                    // they are absent, not false.
                    if (matched > returned)
                    {
                        result["truncated"] = true;
                        result["truncatedNote"] =
                            $"{matched} parameters matched; the first {returned} are listed. " +
                            "Narrow with nameFilter or sharedParameterGroup — a company shared-parameter file can hold thousands, and this cap is stated rather than silent.";
                    }
                    return result;
                }
            });
        }
    }

    internal static class CreateSharedParameterTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Unlike listing, a null request is rejected, because name, type and group are all
            // required.
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");

            string name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(McpErrors.InvalidParams, "name is required (the new shared parameter's name).");
            // The trimmed name is used both for the duplicate lookup and for creation.
            name = name.Trim();

            string specName = args.Value<string>("parameterType");
            if (string.IsNullOrWhiteSpace(specName))
                throw new McpException(McpErrors.InvalidParams,
                    "parameterType is required (e.g. 'Text', 'Length', 'Yes/No', 'Electrical Current') — " +
                    "a shared parameter's type is fixed at creation and cannot be changed afterwards.");

            string groupName = args.Value<string>("sharedParameterGroup");
            if (string.IsNullOrWhiteSpace(groupName))
                throw new McpException(McpErrors.InvalidParams,
                    "sharedParameterGroup is required (the group inside the shared-parameter file). Naming it is " +
                    "deliberate: definitions cannot be deleted or moved out of a file once created.");
            groupName = groupName.Trim();
            // Defaults to false, so a missing group is an error unless the caller opts in.
            bool createGroup = args.Value<bool?>("createGroup") ?? false;

            string guidRaw = args.Value<string>("guid");
            string fileOverride = args.Value<string>("sharedParameterFile");

            // Checked before dispatching, against the override path only, so this guard runs
            // before any Revit work.
            DorleRaSharedParameterFile.RefuseFor("manage_parameters op create_shared", fileOverride,
                "the DorleRa file is shipped product data, replaced by every update, so a definition " +
                "added there would be lost and could collide with a future DorleRa parameter.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                using (var scope = new SharedParameterFileScope(uiapp.Application, fileOverride))
                {
                    // A read-only file would refuse the save at the end, and only after the group and the
                    // definition have been created in memory — so it is refused up front.
                    bool readOnly = false;
                    // If IsReadOnly throws, the file is treated as writable.
                    try { readOnly = scope.File.IsReadOnly; } catch { }
                    if (readOnly)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"The shared-parameter file '{scope.FilePath}' is read-only, so nothing can be added to it.",
                            new JObject { ["kind"] = "FileReadOnly" });

                    // The type is resolved before any group is created, so whatever ResolveSpec
                    // does with an unknown type name happens before the file is touched.
                    ForgeTypeId spec = FamilyManagerCommon.ResolveSpec(specName);

                    DefinitionGroup group = scope.FindGroup(groupName);
                    if (group == null)
                    {
                        if (!createGroup)
                            throw new McpException(McpErrors.InvalidParams,
                                $"No group '{groupName}' in '{scope.FilePath}'. Pass createGroup:true to add it, " +
                                $"or use an existing one — {scope.GroupsForMessage()}.",
                                new JObject
                                {
                                    ["kind"] = "SharedParameterGroupNotFound",
                                    ["existingGroups"] = new JArray(scope.Groups().Select(g => SharedParameterFileScope.SafeName(g))),
                                });
                        // Creation failures are wrapped as ServerError with a kind tag; a null
                        // group is handled just below.
                        try { group = scope.File.Groups.Create(groupName); }
                        catch (Exception ex)
                        {
                            throw new McpException(McpErrorCodes.ServerError,
                                $"Could not create group '{groupName}': {ex.Message}",
                                new JObject { ["kind"] = "GroupCreateFailed" });
                        }
                        if (group == null)
                            throw new McpException(McpErrorCodes.ServerError,
                                $"Revit returned no group for '{groupName}'.",
                                new JObject { ["kind"] = "RevitReturnedNothing" });
                    }

                    // ── CREATE-IF-MISSING, NEVER DUPLICATE ──────────────────────────────────────
                    // An existing definition of the same name is re-used — Revit's Definitions.Create
                    // would otherwise mint a SECOND definition with a different GUID and the same name.
                    var existing = scope.Definitions(groupName)
                        .Where(p => string.Equals(SharedParameterFileScope.SafeDefName(p.Value), name,
                                                  StringComparison.OrdinalIgnoreCase))
                        .Select(p => p.Value).FirstOrDefault();
                    // The lookup ignores case, so a request for "Width" when "width" exists takes
                    // this branch; only the first match is considered.
                    if (existing != null)
                    {
                        // Reusing a definition of the same name is right when nobody named a GUID; when
                        // `guid` WAS passed and differs, reuse would report success for a different
                        // parameter. Revit matches shared parameters on the GUID, so two definitions with
                        // the same name and different GUIDs are unrelated. Fail loudly instead, and name
                        // both GUIDs.
                        ForgeTypeId existingSpec = null;
                        // An unreadable or empty data type leaves existingType null, and the
                        // conflict message then shows it as "unknown".
                        try { existingSpec = ((Definition)existing).GetDataType(); } catch { }
                        string existingType = (existingSpec != null && !existingSpec.Empty())
                            ? existingSpec.TypeId : null;
                        if (!string.Equals(existingType, spec.TypeId, StringComparison.Ordinal))
                            throw new McpException(McpErrors.InvalidParams,
                                $"'{name}' already exists in group '{groupName}' with a DIFFERENT type " +
                                $"({existingType ?? "unknown"}, not {spec.TypeId}). A shared parameter's type is " +
                                "fixed at creation and there is no API to delete one, so this cannot be corrected " +
                                "from here — pick a different name, or edit the file in Revit.",
                                new JObject { ["kind"] = "SharedParameterTypeConflict" });

                        if (!string.IsNullOrWhiteSpace(guidRaw))
                        {
                            // The GUID is parsed here as well as in the creation path, so an
                            // invalid GUID gets the same GuidInvalid error whether or not the name
                            // already exists.
                            if (!Guid.TryParse(guidRaw.Trim(), out Guid requested))
                                throw new McpException(McpErrors.InvalidParams, $"guid '{guidRaw}' is not a GUID.",
                                    new JObject { ["kind"] = "GuidInvalid" });
                            Guid existingGuid = Guid.Empty;
                            // An unreadable GUID stays Guid.Empty and is reported as "unreadable"
                            // in both the message and the data.
                            try { existingGuid = ((ExternalDefinition)existing).GUID; } catch { }
                            if (existingGuid != requested)
                                throw new McpException(McpErrors.InvalidParams,
                                    $"'{name}' already exists in group '{groupName}' with a DIFFERENT GUID " +
                                    $"({(existingGuid == Guid.Empty ? "unreadable" : existingGuid.ToString())}, not " +
                                    $"{requested}). Revit matches shared parameters on the GUID, so that is a different " +
                                    "parameter that happens to share the name, and it would not line up with schedules " +
                                    "or families built on the pinned GUID. Use the existing definition (drop `guid`), " +
                                    "pick a different name, or edit the file in Revit.",
                                    new JObject
                                    {
                                        ["kind"] = "SharedParameterGuidConflict",
                                        ["existingGuid"] = existingGuid == Guid.Empty ? "unreadable" : existingGuid.ToString(),
                                        ["requestedGuid"] = requested.ToString(),
                                    });
                        }

                        // The reuse path returns created:false with alreadyExists:true and the
                        // complete entry for the existing definition; no new definition is created
                        // here.
                        var jRet = scope.Header();
                        jRet["created"] = false;
                        jRet["alreadyExists"] = true;
                        jRet["parameter"] = SharedParameterFileScope.DefinitionJson(
                            group, (ExternalDefinition)existing, true);
                        return jRet;
                    }

                    // Built from the trimmed name and the resolved spec. Each optional flag below
                    // is set only when it is supplied, so Revit's defaults stand otherwise.
                    var options = new ExternalDefinitionCreationOptions(name, spec);
                    if (!string.IsNullOrWhiteSpace(guidRaw))
                    {
                        // Not deterministic from the name: the same name gets a different GUID on two
                        // machines unless the caller pins one.
                        if (!Guid.TryParse(guidRaw.Trim(), out Guid guid))
                            throw new McpException(McpErrors.InvalidParams, $"guid '{guidRaw}' is not a GUID.",
                                new JObject { ["kind"] = "GuidInvalid" });
                        try { options.GUID = guid; }
                        catch (Exception ex)
                        {
                            throw new McpException(McpErrors.InvalidParams,
                                $"Revit rejected guid {guid}: {ex.Message}",
                                new JObject { ["kind"] = "GuidRejected" });
                        }
                    }
                    // The key must be present and not JSON null; an explicit false is applied, not
                    // ignored.
                    if (args["visible"] != null && args["visible"].Type != JTokenType.Null)
                        options.Visible = args.Value<bool>("visible");
                    if (args["userModifiable"] != null && args["userModifiable"].Type != JTokenType.Null)
                        options.UserModifiable = args.Value<bool>("userModifiable");
                    if (args["hideWhenNoValue"] != null && args["hideWhenNoValue"].Type != JTokenType.Null)
                        options.HideWhenNoValue = args.Value<bool>("hideWhenNoValue");
                    string description = args.Value<string>("description");
                    // An empty description is skipped, but a whitespace-only one is kept, because
                    // the test is IsNullOrEmpty.
                    if (!string.IsNullOrEmpty(description)) options.Description = description;

                    Definition created;
                    // Any exception from Create is wrapped as ServerError naming the parameter and
                    // the group.
                    try { created = group.Definitions.Create(options); }
                    catch (Exception ex)
                    {
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Revit could not create shared parameter '{name}' in '{groupName}': {ex.Message}",
                            new JObject { ["kind"] = "CreateFailed" });
                    }
                    // The pattern test rejects both a null result and a definition that is not an
                    // ExternalDefinition, and binds ext for the result.
                    if (!(created is ExternalDefinition ext))
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Revit returned no shared-parameter definition for '{name}'.",
                            new JObject { ["kind"] = "RevitReturnedNothing" });

                    // The new definition is reported with complete detail, like the reuse path, so
                    // the caller sees its GUID.
                    var result = scope.Header();
                    result["created"] = true;
                    result["parameter"] = SharedParameterFileScope.DefinitionJson(group, ext, true);
                    result["note"] =
                        "Written to the shared-parameter FILE, not to any document — nothing uses it until it is " +
                        "loaded somewhere (edit_family op add_parameter with sharedParameterName, for a family). " +
                        "IRREVERSIBLE from here: the Revit API exposes no way to delete a shared parameter or a " +
                        "group, so removing this needs Revit's UI or hand-editing the .txt. Record the guid — " +
                        "that, not the name, is what Revit matches on.";
                    return result;
                }
            });
        }
    }
}
