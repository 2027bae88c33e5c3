/*
 * Renames one element type in a project document through an MCP tool call. ExecuteAsync checks
 * that the type is identified exactly one way, by typeId or by familyName together with typeName,
 * validates the new name and dispatches DoRename. DoRename finds the type by id or by a
 * case-insensitive search of the family's symbols, returns early for an identical name and refuses
 * a name used by a sibling type. It then renames inside McpWriteScope while moving DorleRa
 * per-type settings keyed on the old name. When settings exist but cannot move, the write throws
 * so nothing is renamed, and any failure evicts the family from ElementInfo.familyInfoCache before
 * rethrowing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.DataAccess.Services;
using ZallaNix.MCP.Security;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// rename_type — renames ONE family type in the PROJECT. Rename-in-place: the type keeps its id,
/// so placed instances follow automatically.
/// </summary>
internal static class RenameTypeTool
{
    // Only argument parsing runs on the MCP thread.
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null)
            throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

        var typeIdArg = args.Value<long?>("typeId");
        var familyNameArg = args.Value<string>("familyName");
        var typeNameArg = args.Value<string>("typeName");

        // haveNames is true if either name is present, so familyName alone passes the first two
        // checks and is rejected by the third.
        bool haveNames = !string.IsNullOrWhiteSpace(familyNameArg) || !string.IsNullOrWhiteSpace(typeNameArg);
        if (typeIdArg == null && !haveNames)
            throw new McpException(McpErrorCodes.InvalidParams,
                "Identify the type to rename: pass typeId, or familyName + typeName.");
        if (typeIdArg != null && haveNames)
            throw new McpException(McpErrorCodes.InvalidParams,
                "Identify the type with EITHER typeId OR familyName + typeName, not both.");
        if (haveNames && (string.IsNullOrWhiteSpace(familyNameArg) || string.IsNullOrWhiteSpace(typeNameArg)))
            throw new McpException(McpErrorCodes.InvalidParams, "familyName and typeName are required together.");

        string newName = ProjectRenameCommon.ValidateNewName(args);
        return RevitDispatcher.RunAsync(uiapp => DoRename(uiapp, args, typeIdArg, familyNameArg, typeNameArg, newName));
    }

    private static JToken DoRename(UIApplication uiapp, JObject args,
                                   long? typeIdArg, string familyNameArg, string typeNameArg,
                                   string newName)
    {
        var doc = ProjectRenameCommon.ResolveProject(uiapp, args, "edit_family op rename_type");

        ElementType type;
        if (typeIdArg != null)
        {
            var byId = doc.GetElement(DmExtensions.MakeElementId(typeIdArg.Value));
            if (byId == null)
                throw new McpException(-32002, $"No element with id {typeIdArg.Value} in '{doc.Title}'.",
                    new JObject { ["kind"] = "NotFound" });
            // An instance id fails here with NotAType; the message tells the caller to pass the
            // type's id instead.
            if (!(byId is ElementType asType))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Element {typeIdArg.Value} is not a type (it is a {byId.GetType().Name}). Pass the TYPE's id — " +
                    "get_element_data on an instance reports it as its type id — or familyName + typeName.",
                    new JObject { ["kind"] = "NotAType" });
            type = asType;
        }
        else
        {
            // Resolve the family with LoadFamilyTool's lookup.
            var family = LoadFamilyTool.FindFamilyByName(doc, familyNameArg.Trim());
            if (family == null)
                throw new McpException(-32002,
                    $"No family named '{familyNameArg}' is loaded in '{doc.Title}'.",
                    new JObject { ["kind"] = "NotFound" });

            // The type list is built before the search so a miss can report every available name,
            // both in the message and as availableTypes.
            JArray available = ProjectRenameCommon.TypesJson(family);
            // Case-insensitive match on the trimmed type name.
            var found = family.GetFamilySymbolIds()
                .Select(id => doc.GetElement(id) as FamilySymbol)
                .FirstOrDefault(fs => fs != null && string.Equals(
                    ProjectRenameCommon.SafeName(fs).Trim(), typeNameArg.Trim(), StringComparison.OrdinalIgnoreCase));
            // Both sides are trimmed and compared ignoring case, so typeName " 600mm " matches a
            // type named "600MM".
            if (found == null)
                throw new McpException(-32002,
                    $"Family '{family.Name}' has no type named '{typeNameArg}'. Available: " +
                    string.Join(", ", available.Select(t => "'" + (string)t["name"] + "'")) + ".",
                    new JObject { ["kind"] = "TypeNotFound", ["availableTypes"] = available });
            type = found;
        }

        var symbol = type as FamilySymbol;
        // oldName is read before the write; it is the key handed to RemapProjectTypeName and the
        // reported previousName.
        string oldName = ProjectRenameCommon.SafeName(type);
        string? familyName = null;
        // A FamilySymbol reports its family's name, other types fall back to FamilyName; a failure
        // leaves null and the familyName key is omitted.
        try { familyName = symbol?.Family?.Name ?? type.FamilyName; } catch { /* best effort */ }

        JObject BuildResult()
        {
            var json = new JObject
            {
                ["document"]       = doc.Title,
                ["typeId"]         = type.Id.GetIdValue(),
                ["typeName"]       = ProjectRenameCommon.SafeName(type),
                ["previousName"]   = oldName
            };
            if (!string.IsNullOrEmpty(familyName)) json["familyName"] = familyName;
            // familyId is reported only for FamilySymbols, since other element types have no
            // Family here.
            if (symbol?.Family != null)            json["familyId"] = symbol.Family.Id.GetIdValue();
            string? cat = ProjectRenameCommon.CategoryName(type);
            if (cat != null) json["category"] = cat;
            return json;
        }

        // Exactly the same name: skip the write so we don't stamp an empty transaction into the
        // model's undo stack, and say so honestly.
        if (string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            var unchanged = BuildResult();
            unchanged["renamed"] = false;
            unchanged["unchanged"] = true;
            // Unlike the successful path, no instanceCount, types or note keys are added.
            return unchanged;
        }

        // The new name must not collide with another type of the SAME family: refuse up front
        // with a clear message instead of a raw Revit failure.
        if (symbol?.Family != null)
        {
            // The type itself is excluded so a case-only rename passes. Only sibling names are
            // trimmed before the case-insensitive match. Element types that are not FamilySymbols
            // skip this check and go straight to the write.
            var taken = symbol.Family.GetFamilySymbolIds()
                .Where(id => id != symbol.Id)
                .Select(id => doc.GetElement(id))
                .FirstOrDefault(e => e != null && string.Equals(
                    ProjectRenameCommon.SafeName(e).Trim(), newName, StringComparison.OrdinalIgnoreCase));
            if (taken != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Family '{familyName}' already has a type named '{ProjectRenameCommon.SafeName(taken)}' (id {taken.Id.GetIdValue()}).",
                    new JObject { ["kind"] = "TypeNameExists", ["existingTypeId"] = taken.Id.GetIdValue() });
        }

        // Both flags are set inside the write lambda: dmHad says settings existed under the old
        // name, dmMoved says they were moved.
        bool dmMoved = false, dmHad = false;
        JObject wrote;
        try
        {
            wrote = McpWriteScope.Write(uiapp, doc, "Rename type (MCP)", () =>
            {
                // The name is assigned first, so RemapProjectTypeName receives the name as read
                // back from the symbol after the assignment, paired with oldName.
                type.Name = newName;

                // Keep DM's type-scoped settings on the renamed type.
                if (symbol != null)
                    dmMoved = EditFamilyShared.RemapProjectTypeName(symbol, oldName, ProjectRenameCommon.SafeName(symbol), out dmHad);

                // If DM HAD per-type settings for the old name but could not migrate them, they
                // would still answer to the old name and silently stop applying. Abort so the
                // rename is all-or-nothing.
                if (dmHad && !dmMoved)
                    throw new McpException(-32003,
                        $"'{oldName}' has DorleRa per-type settings, but family '{familyName}' cannot be edited here " +
                        "(in a workshared model it is probably owned by another user), so the settings could not follow the new name. " +
                        "Nothing was renamed. Get the family element relinquished, then retry.",
                        new JObject { ["kind"] = "FamilyNotEditable", ["familyId"] = symbol.Family.Id.GetIdValue() });

                return new JObject();
            });
        }
        catch
        {
            // Never leave a cache entry reporting a name that was never successfully written.
            if (symbol?.Family != null)
            {
                // The cache is keyed by the family's integer id; errors while removing are
                // swallowed so the rethrown exception is the write's own.
                try { ElementInfo.familyInfoCache?.Remove(symbol.Family.Id.GetIntValue()); }
                catch { /* cache is a performance feature — never part of a failure path */ }
            }
            // A bare throw keeps the original exception, including McpException codes and data,
            // for the caller.
            throw;
        }

        var result = BuildResult();
        result["renamed"] = true;
        int instances = ProjectRenameCommon.InstanceCount(doc, symbol);
        // A negative count from InstanceCount means no count is reported, so the key is left out.
        if (instances >= 0) result["instanceCount"] = instances;
        if (symbol != null)
        {
            // Because dmHad without dmMoved aborts the write, false here on a successful rename
            // means no settings were found under the old name.
            result["dorleRaSettingsFollowed"] = dmMoved;
            result["types"] = ProjectRenameCommon.TypesJson(symbol.Family);
        }
        // The disk note applies only to family types; other element types have no .rfa to mention.
        result["note"] = symbol != null
            ? "Renamed in the PROJECT: every placed instance follows, and nothing is left behind to purge. " +
              "The family's .rfa on disk is unchanged — reloading it from disk would bring the OLD name back as an additional type."
            : "Renamed in the PROJECT: every element of this type follows.";

        // Write-scope keys are copied last and overwrite any result key with the same name.
        foreach (var p in wrote.Properties()) result[p.Name] = p.Value;
        return result;
    }
}
