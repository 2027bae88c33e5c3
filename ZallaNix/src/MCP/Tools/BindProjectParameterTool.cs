/*
 * Binds a shared parameter from the shared-parameter file to categories of one document as an
 * Instance or Type binding. The request arguments are validated first, off Revit's thread. Inside
 * the dispatcher callback, the code resolves the document, the target categories and the external
 * definition. It then looks up any binding already held for the definition's GUID and works out
 * the final category set and group. A binding of the other kind is refused. When nothing would
 * change, no transaction is opened; otherwise one transaction either Inserts a new binding or
 * ReInserts the existing one, and the response is built by reading the model back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>bind_project_parameter</c> — bind a shared parameter to a set of project categories as an
    /// Instance (or Type) binding. The write is one Document.ParameterBindings Insert/ReInsert inside
    /// one McpWriteScope, and the Binding carries a CategorySet built from categories of this document.
    /// Only SHARED parameters can bind — ParameterBindings.Insert requires an ExternalDefinition.
    /// <list type="bullet">
    /// <item><description>Binding TYPE is explicit and never defaulted. Instance = a value per
    /// placed element; Type = one value shared by every element of a type. Changing the type of
    /// an existing binding is not an edit — Revit discards the values already entered under the
    /// other one — so the tool refuses it and points at manage_parameters op unbind.</description></item>
    /// <item><description>Re-binding an existing one is a different operation from binding a new
    /// one: the CategorySet is the union of what is already bound and what was asked for by
    /// default, and only with categoryMode:"replace" is it exactly what was asked for. The
    /// response reports the binding as it stands and how many categories were removed.</description></item>
    /// </list>
    /// </summary>
    internal static class BindProjectParameterTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Arguments are checked before anything is dispatched to Revit, so a bad request fails
            // without touching the model.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            string sharedName = args.Value<string>("sharedParameterName");
            if (string.IsNullOrWhiteSpace(sharedName))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "sharedParameterName is required (the name or GUID of a definition in the shared-parameter file). " +
                    "Only SHARED parameters can be bound through the API.");

            // bindingType has no default: a missing or blank value throws here instead of falling
            // back to Instance.
            string bindingType = args.Value<string>("bindingType");
            if (string.IsNullOrWhiteSpace(bindingType))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "bindingType is required — 'Instance' (each placed element carries its own value) or " +
                    "'Type' (one value per element type). Deliberately not defaulted: it cannot be changed later " +
                    "without Revit discarding every value already entered.");
            bool instance;
            // Both comparisons trim and ignore case, so " instance " counts as Instance; any other
            // word throws before Revit is reached.
            if (bindingType.Trim().Equals("Instance", StringComparison.OrdinalIgnoreCase)) instance = true;
            else if (bindingType.Trim().Equals("Type", StringComparison.OrdinalIgnoreCase)) instance = false;
            else throw new McpException(McpErrorCodes.InvalidParams,
                $"Unknown bindingType '{bindingType}'. Use 'Instance' or 'Type'.");

            // A missing categoryMode is coalesced to "add" before Trim, so leaving the key out
            // does not throw.
            string catMode = (args.Value<string>("categoryMode") ?? "add").Trim();
            if (!catMode.Equals("add", StringComparison.OrdinalIgnoreCase) &&
                !catMode.Equals("replace", StringComparison.OrdinalIgnoreCase))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Unknown categoryMode '{catMode}'. Use 'add' or 'replace'.");
            // After the check above only "add" or "replace" can remain, so this flag fully decides
            // which mode runs.
            bool replace = catMode.Equals("replace", StringComparison.OrdinalIgnoreCase);

            // These three optional strings may be null; each is passed on as it is to the
            // resolvers below.
            string sharedGroup = args.Value<string>("sharedParameterGroup");
            string sharedFile = args.Value<string>("sharedParameterFile");
            string groupName = args.Value<string>("group");

            // All model access happens inside this callback; args is captured and also given to
            // DocumentTarget.Resolve to choose the document.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var document = DocumentTarget.Resolve(uiapp, args).Document;
                // The read-only check runs before categories are resolved or the shared file is
                // opened, so such a document fails fast with kind DocumentReadOnly.
                if (document.IsReadOnly)
                    throw new McpException(McpErrorCodes.StateConflict, $"'{document.Title}' is read-only.",
                        new JObject { ["kind"] = "DocumentReadOnly" });

                // Categories are resolved against this document before the shared-parameter file
                // scope is opened.
                var targets = ProjectParameterCommon.ResolveCategories(document, args["categories"]);

                // The file scope stays open until the result is built, because fileScope.FilePath
                // is read into the response.
                using (var fileScope = new SharedParameterFileScope(uiapp.Application, sharedFile))
                {
                    ExternalDefinition def = fileScope.RequireDefinition(sharedName, sharedGroup);

                    // The existing binding for THIS parameter, if any.
                    Guid defGuid = Guid.Empty;
                    // If reading the GUID throws, defGuid stays Guid.Empty; the "guid" field is
                    // then left out of the result and the readback looks for an empty GUID.
                    try { defGuid = def.GUID; } catch { }
                    InternalDefinition existingDef = null;
                    Binding existingBinding = null;
                    // Any exception during the lookup is swallowed and leaves existingBinding
                    // null, so the tool then takes the Insert path as if nothing were bound.
                    try
                    {
                        var bound = SharedParameterElement.Lookup(document, defGuid);
                        if (bound != null)
                        {
                            existingDef = bound.GetDefinition();
                            // The Contains check guards the indexer: a SharedParameterElement that
                            // exists in the document without a binding counts as not bound.
                            if (existingDef != null && document.ParameterBindings.Contains(existingDef))
                                existingBinding = document.ParameterBindings[existingDef];
                        }
                    }
                    catch { }

                    // The group the existing binding sits in, if any.
                    ForgeTypeId currentGroup = null;
                    try
                    {
                        var g = existingDef?.GetGroupTypeId();
                        // An empty group id is treated as no group, so the default group is used
                        // further down.
                        if (g != null && !g.Empty()) currentGroup = g;
                    }
                    catch { }
                    ForgeTypeId groupTypeId;
                    // Group precedence is the explicit group name first, then the existing
                    // binding's group, then ResolveGroup(null, null). A re-bind with no group
                    // therefore keeps its current group.
                    if (!string.IsNullOrWhiteSpace(groupName))
                        groupTypeId = FamilyManagerCommon.ResolveGroup(groupName, null);
                    else
                        groupTypeId = currentGroup ?? FamilyManagerCommon.ResolveGroup(null, null);

                    // The CategorySet the binding will end up with.
                    var existing = ProjectParameterCommon.CategoriesOf(existingBinding);
                    // The kind check applies only to re-binding; a new binding can be of either
                    // kind.
                    if (existingBinding != null)
                    {
                        // A Binding's concrete type tells us its kind.
                        string kind = ProjectParameterCommon.BindingKind(existingBinding);
                        bool requestedInstance = instance;
                        // Example: an existing Type binding with bindingType "Instance" gives
                        // (false == true), which is false, so the call throws StateConflict with
                        // kind BindingTypeChange.
                        bool kindMatches = (kind == "Instance") == requestedInstance;
                        if (!kindMatches)
                            throw new McpException(McpErrorCodes.StateConflict,
                                $"'{SharedParameterFileScope.SafeDefName(def)}' is already bound in '{document.Title}' as a " +
                                $"{kind} parameter, and switching between Instance and Type is not an edit — Revit drops every " +
                                $"value already entered for it. Unbind it first (manage_parameters op unbind), accepting that " +
                                $"data loss deliberately, then bind it the other way.",
                                new JObject { ["kind"] = "BindingTypeChange", ["existingBindingType"] = kind,
                                    ["requestedBindingType"] = instance ? "Instance" : "Type" });
                    }

                    // Example: with {Walls, Doors} already bound and {Doors, Windows} requested,
                    // add mode yields Walls, Doors, Windows and replace mode yields Doors,
                    // Windows.
                    var requestedSet = new List<Category>();
                    if (existingBinding != null && !replace)
                        requestedSet.AddRange(existing);   // keep what is already bound: the union
                    // Duplicates are found by id value, so a category listed twice, or one that is
                    // already bound, is added only once.
                    foreach (var c in targets)
                        if (!requestedSet.Any(x => x.Id.GetIdValue() == c.Id.GetIdValue())) requestedSet.Add(c);

                    // Both id lists are sorted so that SequenceEqual compares category sets
                    // regardless of their order.
                    var beforeIds = existing.Select(c => c.Id.GetIdValue()).OrderBy(v => v).ToList();
                    var afterIds = requestedSet.Select(c => c.Id.GetIdValue()).OrderBy(v => v).ToList();
                    // A group counts as changing only when the caller named one and it differs
                    // from the current group. Leaving the group out never forces a write.
                    bool groupChanging = !string.IsNullOrWhiteSpace(groupName) &&
                                         (currentGroup == null || !currentGroup.Equals(groupTypeId));
                    // Example: in add mode, asking again for categories that are already all bound
                    // gives equal id lists, so no transaction is opened.
                    bool alreadyBound = existingBinding != null && afterIds.SequenceEqual(beforeIds) && !groupChanging;

                    // The write scope covers both the optional transaction and the result, so its
                    // warnings are attached even when nothing was written.
                    using (var write = new McpWriteScope(uiapp, 1))
                    {
                        if (!alreadyBound)
                        {
                            using (var tx = new Transaction(document, "Bind project parameter (MCP)"))
                            {
                                tx.Start();
                                // The CategorySet is built from requestedSet only after the
                                // transaction has started.
                                CategorySet set = ProjectParameterCommon.ToSet(uiapp, requestedSet);
                                // A fresh binding object of the requested kind; because a kind
                                // mismatch was refused above, ReInsert keeps the existing kind.
                                Binding binding = instance
                                    ? (Binding)uiapp.Application.Create.NewInstanceBinding(set)
                                    : uiapp.Application.Create.NewTypeBinding(set);

                                bool ok;
                                try
                                {
                                    // ReInsert uses the document's InternalDefinition for an
                                    // existing binding; Insert needs the file's ExternalDefinition
                                    // for a new one.
                                    ok = existingBinding != null
                                        ? document.ParameterBindings.ReInsert(existingDef, binding, groupTypeId)
                                        : document.ParameterBindings.Insert(def, binding, groupTypeId);
                                }
                                catch (Exception ex)
                                {
                                    // The rollback sits in its own try so that a failure there
                                    // does not hide the original Revit error.
                                    try { tx.RollBack(); } catch { }
                                    throw new McpException(McpErrorCodes.ServerError,
                                        $"Revit failed binding '{SharedParameterFileScope.SafeDefName(def)}' in '{document.Title}': {ex.Message}",
                                        FamilyManagerCommon.WithIntercepted(write, new JObject { ["kind"] = "BindFailed" }));
                                }
                                // A false return is treated like an exception: the transaction is
                                // rolled back and the call throws with kind BindRefused.
                                if (!ok)
                                {
                                    try { tx.RollBack(); } catch { }
                                    throw new McpException(McpErrorCodes.ServerError,
                                        $"Revit refused to bind '{SharedParameterFileScope.SafeDefName(def)}' in '{document.Title}' " +
                                        $"(Insert returned false and nothing was changed). Common causes: the parameter is already " +
                                        $"bound under a different definition of the same name, or none of the requested categories " +
                                        $"accepts it.",
                                        FamilyManagerCommon.WithIntercepted(write, new JObject { ["kind"] = "BindRefused" }));
                                }
                                // The commit goes through the write scope, which receives the
                                // transaction and its name.
                                write.Commit(tx, "Bind project parameter (MCP)");
                            }
                        }

                        // Exactly one of bound, updated and alreadyBound is true: bound for a new
                        // binding, updated when an existing one changed, and alreadyBound when it
                        // was left as it was.
                        var result = new JObject
                        {
                            ["document"] = document.Title,
                            ["parameter"] = SharedParameterFileScope.SafeDefName(def) ?? "",
                            ["sharedParameterFile"] = fileScope.FilePath,
                            ["bindingType"] = instance ? "Instance" : "Type",
                            ["bound"] = existingBinding == null,
                            ["updated"] = existingBinding != null && !alreadyBound,
                            ["alreadyBound"] = existingBinding != null && alreadyBound,
                            ["categoryMode"] = replace ? "replace" : "add"
                        };
                        // The GUID is reported only when it could be read.
                        if (defGuid != Guid.Empty) result["guid"] = defGuid.ToString();

                        // Report the binding as it stands now by reading the model back.
                        var now = ProjectParameterCommon.All(document).FirstOrDefault(e => e.IsShared && e.Guid == defGuid);
                        // "binding" is omitted when the readback finds no shared entry with this
                        // GUID.
                        if (now != null) result["binding"] = ProjectParameterCommon.BoundJson(now, true);

                        // Only replace mode can remove categories, since add mode is a superset.
                        // Example: before {Walls, Doors}, replace with {Doors} gives
                        // categoriesRemoved 1.
                        var removed = beforeIds.Except(afterIds).ToList();
                        if (removed.Count > 0) result["categoriesRemoved"] = removed.Count;

                        result["note"] = "A project parameter exists only in THIS document — it is not stored in the " +
                                         "shared-parameter file and does not travel with a family. Values live on the " +
                                         "elements of the bound categories.";
                        // Warnings collected by the write scope are attached just before the
                        // result is returned.
                        write.AttachWarnings(result);
                        return result;
                    }
                }
            });
        }
    }
}
