/*
 * Renames an element type in a project document. The target is found either by id or by family
 * name plus type name. The new name is validated, the document is resolved, and renames that
 * change nothing or clash with a sibling type are rejected before any write. The Name change and
 * the remapping of per-type settings happen in one McpWriteScope.Write call. If settings existed
 * but could not be moved, the delegate throws, and the family's cached info is dropped before the
 * error propagates. The report is built afterwards from the type's state as read back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // ════════════════════════════════════════════════════════════════════════
    //  edit_family op rename_type
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Renames a loaded family TYPE in a PROJECT. DM keys its per-type
    /// settings by type NAME, so this moves DM's settings to the new name in
    /// the same write; if they cannot follow, nothing is renamed.
    /// The family's .rfa on disk is NOT edited.
    /// </summary>
    internal static class RenameTypeTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            // The target can be given as typeId alone, or as familyName and typeName together.
            long? typeIdArg     = args.Value<long?>("typeId");
            var   familyNameArg = args.Value<string>("familyName");
            var   typeNameArg   = args.Value<string>("typeName");

            // True if either name is given, so a lone familyName passes the next two checks and is
            // caught by the pairing check below.
            bool hasByName = !string.IsNullOrWhiteSpace(familyNameArg) || !string.IsNullOrWhiteSpace(typeNameArg);
            if (!typeIdArg.HasValue && !hasByName)
                throw new McpException(McpErrorCodes.InvalidParams, "Identify the type to rename: pass typeId, or familyName + typeName.");
            if (typeIdArg.HasValue && hasByName)
                throw new McpException(McpErrorCodes.InvalidParams, "Identify the type with EITHER typeId OR familyName + typeName, not both.");
            if (hasByName && (string.IsNullOrWhiteSpace(familyNameArg) || string.IsNullOrWhiteSpace(typeNameArg)))
                throw new McpException(McpErrorCodes.InvalidParams, "familyName and typeName are required together.");

            // Validated before dispatch, so a bad name fails without touching Revit.
            string newName = ProjectRenameCommon.ValidateNewName(args);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = ProjectRenameCommon.ResolveProject(uiapp, args, "edit_family op rename_type");

                // ---- target type ------------------------------------------
                ElementType type;
                if (typeIdArg.HasValue)
                {
                    var e = doc.GetElement(typeIdArg.Value.MakeElementId());
                    if (e == null)
                        throw new McpException(McpErrorCodes.NotFound, $"No element with id {typeIdArg.Value} in '{doc.Title}'.",
                            new JObject { ["kind"] = "NotFound" });
                    // Instances are rejected here. Only type elements can be renamed by this tool.
                    if (!(e is ElementType))
                        throw new McpException(McpErrorCodes.InvalidParams, $"Element {typeIdArg.Value} is not a type (it is a {e.GetType().Name}). Pass the TYPE's id — " +
                            "get_element_data on an instance reports it as its type id — or familyName + typeName.",
                            new JObject { ["kind"] = "NotAType" });
                    type = (ElementType)e;
                }
                else
                {
                    var family = LoadFamilyTool.FindFamilyByName(doc, familyNameArg.Trim());
                    if (family == null)
                        throw new McpException(McpErrorCodes.NotFound, $"No family named '{familyNameArg}' is loaded in '{doc.Title}'.",
                            new JObject { ["kind"] = "NotFound" });

                    // Built before the lookup so that a failed match can list every type the
                    // family does have.
                    var available = ProjectRenameCommon.TypesJson(family);
                    // Matching trims both sides and ignores case. If two types match, the first id
                    // returned wins.
                    var symbol = family.GetFamilySymbolIds()
                        .Select(id => doc.GetElement(id) as FamilySymbol)
                        .FirstOrDefault(fs => fs != null && string.Equals(
                            ProjectRenameCommon.SafeName(fs).Trim(), typeNameArg.Trim(), System.StringComparison.OrdinalIgnoreCase));
                    if (symbol == null)
                        throw new McpException(McpErrorCodes.NotFound,
                            $"Family '{family.Name}' has no type named '{typeNameArg}'. Available: " +
                            string.Join(", ", available.Select(t => $"'{(string)t["name"]}'")) + ".",
                            new JObject { ["kind"] = "TypeNotFound", ["availableTypes"] = available });
                    type = symbol;
                }

                // null when typeId pointed at a type that is not a FamilySymbol. The clash check
                // and the settings remap are then skipped.
                var symbol2   = type as FamilySymbol;
                string oldName = ProjectRenameCommon.SafeName(type);
                string famName = null;
                // Falls back to ElementType.FamilyName for types without a Family. If reading
                // either throws, famName stays null.
                try { famName = symbol2?.Family?.Name ?? type.FamilyName; } catch { }

                // The comparison is ordinal, so a case-only rename such as "type a" to "Type A" is
                // not treated as a no-op.
                if (string.Equals(oldName, newName, System.StringComparison.Ordinal))
                {
                    var noop = BaseInfo(doc, type, oldName, famName);
                    noop["renamed"]   = false;
                    noop["unchanged"] = true;
                    return noop;
                }

                if (symbol2?.Family != null)
                {
                    // Compares against the other types of the same family only, ignoring case. The
                    // renamed type itself is excluded, so a case-only rename does not clash with
                    // itself.
                    var clash = symbol2.Family.GetFamilySymbolIds()
                        .Where(id => id != symbol2.Id)
                        .Select(id => doc.GetElement(id))
                        .FirstOrDefault(e => e != null && string.Equals(
                            ProjectRenameCommon.SafeName(e).Trim(), newName, System.StringComparison.OrdinalIgnoreCase));
                    if (clash != null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"Family '{famName}' already has a type named '{ProjectRenameCommon.SafeName(clash)}' (id {clash.Id.GetIdValue()}).",
                            new JObject { ["kind"] = "TypeNameExists", ["existingTypeId"] = clash.Id.GetIdValue() });
                }

                // ---- rename (one Revit transaction + DM settings together) --
                bool dmMoved = false, dmHad = false;
                JObject result;
                try
                {
                    result = McpWriteScope.Write(uiapp, doc, "Rename type (MCP)", () =>
                    {
                        // The name is set first, so the remap below receives the name exactly as
                        // the type now reports it.
                        type.Name = newName;
                        if (symbol2 != null)
                            dmMoved = EditFamilyShared.RemapProjectTypeName(symbol2, oldName, ProjectRenameCommon.SafeName(symbol2), out dmHad);
                        // A move failure matters only when settings existed. When dmHad is false,
                        // the rename stands even if dmMoved is false.
                        if (dmHad && !dmMoved)
                            throw new McpException(McpErrorCodes.StateConflict,
                                $"'{oldName}' has DorleRa per-type settings, but family '{famName}' cannot be edited here (in a workshared model it is probably owned by " +
                                "another user), so the settings could not follow the new name. Nothing was renamed. Get the family element relinquished, then retry.",
                                new JObject {
                                    ["kind"] = "FamilyNotEditable",
                                    ["familyId"] = symbol2.Family.Id.GetIdValue() });
                        return new JObject();
                    });
                }
                catch
                {
                    // Drop the family's cached info before passing the error on.
                    if (symbol2?.Family != null)
                    {
                        // Removal is keyed by the family's integer id. Its own failures are
                        // ignored so that the original exception is the one rethrown.
                        try { ElementInfo.familyInfoCache?.Remove(symbol2.Family.Id.GetIntValue()); } catch { }
                    }
                    throw;
                }

                // ---- report ------------------------
                var body = BaseInfo(doc, type, oldName, famName);
                body["renamed"] = true;
                // -1 for a non-family type or a failed count, in which case instanceCount is
                // omitted.
                int inst = ProjectRenameCommon.InstanceCount(doc, symbol2);
                if (inst >= 0) body["instanceCount"] = inst;
                if (symbol2 != null)
                {
                    body["dorleRaSettingsFollowed"] = dmMoved;
                    // Read after the rename, so the list shows the new name in its sorted
                    // position.
                    body["types"] = ProjectRenameCommon.TypesJson(symbol2.Family);
                }
                body["note"] = symbol2 != null
                    ? "Renamed in the PROJECT: every placed instance follows, and nothing is left behind to purge. The family's "
                      + ".rfa on disk is unchanged — reloading it from disk would bring the OLD name back as an additional type."
                    : "Renamed in the PROJECT: every element of this type follows.";
                // Copies whatever Write returned onto the report, overwriting any keys with the
                // same names.
                foreach (var p in result.Properties()) body[p.Name] = p.Value;
                return body;
            });
        }

        // ────────────────────────────────────────────────────────────────────
        private static JObject BaseInfo(Document doc, ElementType type, string oldName, string famName)
        {
            // typeName is read from the type at call time. After a rename it is the new name, and
            // for a no-op it equals previousName.
            var body = new JObject
            {
                ["document"]     = doc.Title,
                ["typeId"]       = type.Id.GetIdValue(),
                ["typeName"]     = ProjectRenameCommon.SafeName(type),
                ["previousName"] = oldName,
            };
            // familyName is omitted when the lookup above produced null or an empty string.
            if (!string.IsNullOrEmpty(famName)) body["familyName"] = famName;
            if (type is FamilySymbol fs2 && fs2.Family != null) body["familyId"] = fs2.Family.Id.GetIdValue();
            string cat = ProjectRenameCommon.CategoryName(type);
            if (cat != null) body["category"] = cat;
            return body;
        }
    }
}
