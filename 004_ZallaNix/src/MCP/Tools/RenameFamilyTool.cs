/*
 * Renames a loaded family inside a project document through an MCP tool call. ExecuteAsync checks
 * the arguments on the calling thread, requiring exactly one of familyId or familyName plus a
 * validated new name, then hands DoRename to RevitDispatcher so all model access happens there.
 * DoRename resolves the project and finds the family by id (a family type id leads to its family)
 * or by name. It returns early when the name is unchanged, rejects a case-insensitive clash with
 * another family, and writes the new name inside McpWriteScope. The response reports the old and
 * new names and the family's types, and adds a warning for annotation and detail families.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.DataAccess.Services;
using ZallaNix.MCP.Security;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// rename_family — renames the Family ELEMENT in the PROJECT. Rename-in-place: the family element,
/// its types and every placed instance keep their ids, so they follow automatically. The .rfa on
/// disk is NOT touched (see the note in the result).
/// </summary>
internal static class RenameFamilyTool
{
    // Only argument parsing runs on the MCP thread.
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null)
            throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

        // Value<long?> yields null when familyId is absent, which is how the id branch is told
        // apart from the name branch.
        var familyIdArg = args.Value<long?>("familyId");
        var familyNameArg = args.Value<string>("familyName");

        // A name that is empty or only whitespace counts as not given, so {"familyName": "  "}
        // with no id fails the first check.
        bool haveName = !string.IsNullOrWhiteSpace(familyNameArg);
        if (familyIdArg == null && !haveName)
            throw new McpException(McpErrorCodes.InvalidParams,
                "Identify the family to rename: pass familyId or familyName.");
        if (familyIdArg != null && haveName)
            throw new McpException(McpErrorCodes.InvalidParams,
                "Identify the family with EITHER familyId OR familyName, not both.");

        // The new name is validated before dispatch, so a bad name is rejected without touching
        // the model.
        string newName = ProjectRenameCommon.ValidateNewName(args);
        return RevitDispatcher.RunAsync(uiapp => DoRename(uiapp, args, familyIdArg, familyNameArg, newName));
    }

    private static JToken DoRename(UIApplication uiapp, JObject args,
                                   long? familyIdArg, string? familyNameArg, string newName)
    {
        var doc = ProjectRenameCommon.ResolveProject(uiapp, args,
            "manage_families ops close / open_from_disk on a renamed .rfa " +
            "(a family document takes its name from its file)");

        Family family;
        if (familyIdArg != null)
        {
            var element = doc.GetElement(DmExtensions.MakeElementId(familyIdArg.Value));
            if (element == null)
                throw new McpException(-32002,
                    $"No element with id {familyIdArg.Value} in '{doc.Title}'.",
                    new JObject { ["kind"] = "NotFound" });

            // A FamilySymbol id is accepted too, so passing a type's id renames the family that
            // owns it.
            if (element is Family asFamily)
                family = asFamily;
            else if (element is FamilySymbol asSymbol && asSymbol.Family != null)
                family = asSymbol.Family;
            else
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Element {familyIdArg.Value} is not a family or a family type (it is a {element.GetType().Name}).",
                    new JObject { ["kind"] = "NotAFamily" });
        }
        else
        {
            // The lookup uses the trimmed name, but the error message echoes the argument as sent.
            var found = LoadFamilyTool.FindFamilyByName(doc, familyNameArg!.Trim());
            if (found == null)
                throw new McpException(-32002,
                    $"No family named '{familyNameArg}' is loaded in '{doc.Title}'.",
                    new JObject { ["kind"] = "NotFound" });
            family = found;
        }

        // oldName is captured before the write, while BuildResult reads the name again, so after a
        // rename familyName and previousName differ.
        string oldName = ProjectRenameCommon.SafeName(family);

        JObject BuildResult()
        {
            var json = new JObject
            {
                ["document"]     = doc.Title,
                ["familyId"]     = family.Id.GetIdValue(),
                ["familyName"]   = ProjectRenameCommon.SafeName(family),
                ["previousName"] = oldName
            };
            // Reading FamilyCategory is guarded so a failure only drops the familyCategory key
            // instead of failing the rename.
            string? categoryName = null;
            try
            {
                categoryName = family.FamilyCategory?.Name;
            }
            catch { /* best effort */ }
            if (categoryName != null) json["familyCategory"] = categoryName;
            return json;
        }

        // No-op rename: skip the write so we don't stamp an empty transaction into the model's
        // undo stack, and report honestly (mirrors rename_type).
        if (string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            // The ordinal comparison means "Round" to "round" is not a no-op and goes on to the
            // clash check and write.
            var unchanged = BuildResult();
            unchanged["renamed"] = false;
            unchanged["unchanged"] = true;
            unchanged["types"] = ProjectRenameCommon.TypesJson(family);
            return unchanged;
        }

        // Family names are unique within a document. Case-insensitive match, self EXCLUDED — a
        // case-only rename ("Round" -> "round") must not clash with itself.
        var clash = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
            .FirstOrDefault(f => f.Id != family.Id
                && string.Equals(ProjectRenameCommon.SafeName(f), newName, StringComparison.OrdinalIgnoreCase));
        // Renaming to "DOOR" while another family is called "Door" ends here with FamilyNameExists
        // and that family's id.
        if (clash != null)
            throw new McpException(McpErrorCodes.InvalidParams,
                $"'{doc.Title}' already has a family named '{clash.Name}' (id {clash.Id.GetIdValue()}).",
                new JObject { ["kind"] = "FamilyNameExists", ["existingFamilyId"] = clash.Id.GetIdValue() });

        // The lambda returns an empty object, so the only extra keys in the response are the ones
        // McpWriteScope puts into its result.
        JObject wrote = McpWriteScope.Write(uiapp, doc, "Rename family (MCP)", () =>
        {
            family.Name = newName;
            return new JObject();
        });

        var result = BuildResult();
        result["renamed"] = true;
        result["types"] = ProjectRenameCommon.TypesJson(family);
        result["note"] =
            "Renamed in the PROJECT: placed instances and DorleRa's settings follow (both reference the family " +
            "by id). The .rfa on disk keeps its old name — loading it again from disk adds a SECOND family under the " +
            "old name rather than updating this one.";

        // DorleRa looks up one-line / riser graphics by family NAME, so renaming an
        // annotation or detail family can silently break those lookups. Attach a warning.
        bool isAnnotation = false;
        try
        {
            Category? fcat = family.FamilyCategory;
            // Detail components are not an annotation category type, so their category id is
            // matched separately.
            isAnnotation = fcat != null
                && (fcat.CategoryType == CategoryType.Annotation
                    || fcat.Id.GetIdValue() == (long)BuiltInCategory.OST_DetailComponents);
        }
        catch { /* best effort */ }
        if (isAnnotation)
            result["dorleRaWarning"] =
                "This is an annotation/detail family. If it is used as a DorleRa one-line or riser graphic " +
                "(OCP, feeder ID, custom one-line symbol), DorleRa references it by NAME, so panels using it " +
                "will no longer find it. Check with list_single_line_graphics and reassign, or rename it back.";

        // Write-scope keys are copied last and overwrite any result key with the same name.
        foreach (var p in wrote.Properties()) result[p.Name] = p.Value;
        return result;
    }
}
