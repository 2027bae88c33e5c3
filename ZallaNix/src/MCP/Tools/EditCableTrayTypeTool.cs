/*
 * Edits an existing cable tray type or creates one by duplication, then reports its state. A
 * request naming an existing type must ask for at least one change. In the write scope,
 * CurveTypeShared.TypeToEdit chooses or creates the type and reports whether it created one. An
 * existing type is snapshotted before any edit, then renamed. After that, fittings and the bend
 * radius multiplier are applied, and the document is regenerated before the closing snapshot. The
 * response holds the created flag, the type id, the before snapshot for existing types and the
 * after snapshot.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class EditCableTrayTypeTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
            {
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            }

            long? typeId = args.Value<long?>("cableTrayTypeId");
            long? fromId = args.Value<long?>("duplicateFromTypeId");
            string name = args.Value<string>("name");
            var fittings = args["fittings"] as JObject;
            double? multiplier = args.Value<double?>("bendRadiusMultiplier");

            // This check runs only when an existing type id is given. Without an id the type is
            // duplicated, and a request with no other edits is accepted.
            if (typeId != null && string.IsNullOrWhiteSpace(name) && fittings == null && multiplier == null)
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Nothing to change: pass name, fittings and/or bendRadiusMultiplier.");
            }

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                // The default type id is read once and passed to both snapshots, so before and
                // after are built against the same default.
                ElementId defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.CableTrayType);

                return McpWriteScope.Write(uiapp, doc, "Edit cable tray type", () =>
                {
                    bool created;
                    CableTrayType type = CurveTypeShared.TypeToEdit<CableTrayType>(
                        doc, typeId, fromId, name, "cableTrayTypeId", "list_cable_tray_types", out created);

                    // A newly created type has no earlier state, so before stays null and the
                    // response omits it.
                    JObject before = created ? null : CurveTypeShared.CableTrayTypeJson(doc, type, defaultId);

                    // For a created type the name has already been handed to TypeToEdit, so only
                    // existing types are renamed here.
                    if (!created)
                    {
                        CurveTypeShared.Rename(type, name);
                    }

                    CurveTypeShared.SetFittings(doc, type, fittings,
                        CurveTypeShared.CableTrayFittings, BuiltInCategory.OST_CableTrayFitting);

                    if (multiplier != null)
                    {
                        // The multiplier is validated before assignment. An invalid value throws
                        // with kind InvalidValue instead of being written.
                        if (!type.IsValidBendMultiplier(multiplier.Value))
                        {
                            throw new McpException(McpErrorCodes.InvalidParams,
                                string.Format("bendRadiusMultiplier {0} is not valid for Revit (it must be positive).",
                                    multiplier.Value),
                                new JObject { ["kind"] = "InvalidValue" });
                        }

                        type.BendMultiplier = multiplier.Value;
                    }

                    // Regeneration comes before the after snapshot, so that snapshot is read from
                    // the regenerated document.
                    doc.Regenerate();

                    var result = new JObject
                    {
                        ["created"] = created,
                        ["cableTrayTypeId"] = type.Id.GetIdValue()
                    };

                    if (before != null)
                    {
                        result["before"] = before;
                    }

                    result["after"] = CurveTypeShared.CableTrayTypeJson(doc, type, defaultId);
                    return result;
                });
            });
        }
    }
}
