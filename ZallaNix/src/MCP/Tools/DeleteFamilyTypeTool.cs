/*
 * Deletes one named type from a family document over MCP. The type name is checked before
 * RevitDispatcher.RunAsync. The dispatched lambda then resolves the document, checks that it is
 * writable, requires the type to exist, and refuses a family with a single type as a
 * StateConflict. EditFamilyShared.DeleteFamilyType runs inside a transaction group that is
 * assimilated on success and rolled back on any exception. The result lists the remaining types.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Shared;   // EditFamilyShared

namespace ZallaNix.MCP.Tools
{
    internal static class DeleteFamilyTypeTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpServerHost.InvalidParams, "request is required.");

            string typeName = args.Value<string>("familyType");
            if (string.IsNullOrWhiteSpace(typeName))
                throw new McpException(McpServerHost.InvalidParams,
                    "familyType is required (the family type to delete).");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                // RequireType runs before the count check, so an unknown name fails there rather
                // than as LastFamilyType.
                Autodesk.Revit.DB.FamilyType famType = FamilyManagerCommon.RequireType(famDoc, typeName, "familyType");
                // The type's own name, not the caller's text, is used in messages and the result;
                // it is read here while the type still exists.
                string typeLabel = FamilyManagerCommon.NameOf(famType);

                var types = FamilyManagerCommon.TypeList(famDoc);
                // With exactly one type, that type is famType itself, so deleting it would leave
                // the family with none.
                if (types.Count <= 1)
                    throw new McpException(McpErrorCodes.StateConflict,
                        "'" + typeLabel + "' is the only family type in '" + famDoc.Title
                        + "' and Revit will not delete a family's last type. Create the replacement type first "
                        + "(edit_family op create_type), then delete this one.",
                        new JObject { ["kind"] = "LastFamilyType" });

                JObject result;
                using (var writeScope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(famDoc, "Delete family type (MCP)"))
                {
                    group.Start();
                    try
                    {
                        EditFamilyShared.DeleteFamilyType(famDoc, famType);
                        // Assimilate folds the group into one undo step; TypesJson below reads the
                        // type list as it stands after the deletion.
                        group.Assimilate();

                        result = FamilyManagerCommon.Header(famDoc);
                        result["deleted"] = true;
                        result["familyType"] = typeLabel;
                        result["familyTypes"] = FamilyManagerCommon.TypesJson(famDoc);
                        result["note"] =
                            "Deleted in the FAMILY only. Instances of this type already placed in a project are "
                          + "NOT removed by manage_families op load_into_project — Revit leaves them on the "
                          + "now-orphaned type. Retype or delete those instances in the project.";

                        writeScope.AttachWarnings(result);
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (Exception e)
                    {
                        // A failure inside RollBack is swallowed so the wrapped RevitApiFailed
                        // error carries the original message.
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            "Could not delete family type '" + typeLabel + "': " + e.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                return (JToken)result;
            });
        }
    }
}
