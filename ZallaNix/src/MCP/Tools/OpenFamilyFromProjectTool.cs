using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// manage_families op open_from_project: opens a family that is loaded in a project for editing,
/// without Revit's warning dialogs. The family is resolved by exactly one of `familyId` (the Family
/// element), `symbolId` (a family type, resolving to its Family) or `familyName`. It is looked up
/// in the family document named by `familyDocument` when given, otherwise in the resolved project.
/// </summary>
internal static class OpenFamilyFromProjectTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args is null) throw new McpException(ErrorCodes.InvalidParams, "request is required.");
        // A present key whose value is JSON null counts as not given, so {"familyId": null} does
        // not clash with a symbolId or familyName.
        bool hasFamilyId = args["familyId"] is not null && args["familyId"]!.Type != JTokenType.Null;
        bool hasSymbolId = args["symbolId"] is not null && args["symbolId"]!.Type != JTokenType.Null;
        string? familyName = args.Value<string>("familyName");
        bool hasFamilyName = !string.IsNullOrWhiteSpace(familyName);
        // Exactly one selector must be set. Zero and more than one are rejected before any Revit
        // work is queued.
        int given = (hasFamilyId ? 1 : 0) + (hasSymbolId ? 1 : 0) + (hasFamilyName ? 1 : 0);
        if (given == 0)
            throw new McpException(ErrorCodes.InvalidParams,
                "Provide exactly one of familyId, symbolId, or familyName.");
        if (given > 1)
            throw new McpException(ErrorCodes.InvalidParams,
                "Provide only ONE of familyId, symbolId, or familyName.");

        return RevitDispatcher.RunAsync(uiapp =>
        {
            // ResolveFamilyDocument resolves the named family document when `familyDocument` is
            // given; otherwise Resolve resolves the project.
            bool familyTargeted = args["familyDocument"] is not null && args["familyDocument"]!.Type != JTokenType.Null;
            // familyDocument takes precedence over the project target, so a nested family can be
            // opened from inside another family document.
            Document doc = familyTargeted
                ? DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument")
                : DocumentTarget.Resolve(uiapp, args).Document;

            Family family;
            if (hasFamilyId)
            {
                long familyIdValue = args.Value<long>("familyId");
                var fam = doc.GetElement(familyIdValue.MakeElementId()) as Family;
                if (fam is null)
                    throw new McpException(McpErrorCodes.NotFound,
                        $"No Family with id {familyIdValue} in '{doc.Title}'.",
                        new JObject { ["kind"] = "NotFound" });
                family = fam;
            }
            else if (hasSymbolId)
            {
                long symbolIdValue = args.Value<long>("symbolId");
                if (doc.GetElement(symbolIdValue.MakeElementId()) is not FamilySymbol sym)
                    throw new McpException(McpErrorCodes.NotFound,
                        $"No FamilySymbol (family type) with id {symbolIdValue} in '{doc.Title}'.",
                        new JObject { ["kind"] = "NotFound" });
                // A type resolves to the Family that owns it, so familyId and symbolId can land on
                // the same family.
                family = sym.Family;
            }
            else
            {
                Family? fam = FindFamilyByName(doc, familyName!);
                if (fam is null)
                    throw new McpException(McpErrorCodes.NotFound,
                        $"No family named '{familyName}' loaded in '{doc.Title}'.",
                        new JObject { ["kind"] = "NotFound" });
                family = fam;
            }

            // This catches a family that sym.Family returned as null or that has stopped being
            // valid.
            if (family is null || !family.IsValidObject)
                throw new McpException(McpErrorCodes.NotFound, "Could not resolve the family to edit.",
                    new JObject { ["kind"] = "NotFound" });
            // System families and in-place families report IsEditable false, and EditFamily cannot
            // open them.
            if (!family.IsEditable)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"Family '{family!.Name}' is not editable (a system family or in-place family).",
                    new JObject { ["kind"] = "FamilyNotEditable" });

            // EditFamily opens the family in its own document; open it inside a write scope so
            // warnings can be attached.
            using var scope = new McpWriteScope(uiapp, 1);
            // Open it without Revit's warning dialogs.
            Document? familyDoc = DMUtil.EditFamilyWithoutWarnings(doc, family);
            // A document that came back but is not a family document is treated the same as none
            // at all.
            if (familyDoc is null || !familyDoc.IsFamilyDocument)
                throw new McpException(McpErrorCodes.ServerError,
                    $"Revit did not open family '{family.Name}' for editing.",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "RevitReturnedNothing" }));

            // Remember that this copy came from a project.
            FamilyDocOrigin.MarkFromProject(familyDoc, family.Name);

            // The source is reported under one of two keys, depending on whether it was a family
            // document or the project.
            JObject result = DocumentTarget.DescribeFamilyDocument(familyDoc);
            result["openedFrom"] = familyTargeted ? "family" : "project";
            result[familyTargeted ? "sourceFamilyDocument" : "sourceProject"] = doc.Title;
            scope.AttachWarnings(result);
            return result;
        });
    }

    /// <summary>Looks the family up by name through LoadFamilyTool.</summary>
    internal static Family? FindFamilyByName(Document doc, string name)
        => LoadFamilyTool.FindFamilyByName(doc, name);
}
