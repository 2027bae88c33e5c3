/*
 * Renames one family type over MCP. Both names are checked before RevitDispatcher.RunAsync. The
 * dispatched lambda resolves the writable document and the existing type. Renaming a type to its
 * exact current name returns an unchanged result with no transaction, and a name already used by
 * another type is refused. EditFamilyShared.RenameFamilyType runs inside a transaction group; the
 * type's name is then reread, and an unchanged name becomes a RenameRolledBack error. Success
 * assimilates the group; any exception rolls it back.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Shared;   // EditFamilyShared

namespace ZallaNix.MCP.Tools
{
    internal static class RenameFamilyTypeTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpServerHost.InvalidParams, "request is required.");

            string typeName = args.Value<string>("familyType");
            if (string.IsNullOrWhiteSpace(typeName))
                throw new McpException(McpServerHost.InvalidParams,
                    "familyType is required (the family type to rename).");

            string newName = args.Value<string>("newName");
            if (string.IsNullOrWhiteSpace(newName))
                throw new McpException(McpServerHost.InvalidParams, "newName is required.");
            // Only the new name is trimmed; the type to find goes to RequireType as given.
            newName = newName.Trim();

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                Autodesk.Revit.DB.FamilyType famType = FamilyManagerCommon.RequireType(famDoc, typeName, "familyType");

                string previous = FamilyManagerCommon.NameOf(famType);
                // Ordinal, so a case-only change such as 'type a' to 'Type A' counts as a real
                // rename and proceeds.
                if (string.Equals(previous, newName, StringComparison.Ordinal))
                {
                    // Renaming to itself is not worth an error, but it must not open a
                    // transaction or change anything.
                    JObject same = FamilyManagerCommon.Header(famDoc);
                    same["familyType"] = newName;
                    same["previousName"] = previous;
                    same["renamed"] = false;
                    same["unchanged"] = true;
                    same["familyTypes"] = FamilyManagerCommon.TypesJson(famDoc);
                    return same;
                }

                // Case-insensitive, but the type being renamed is skipped by reference, so a
                // case-only rename is not rejected as a duplicate of itself.
                foreach (Autodesk.Revit.DB.FamilyType t in FamilyManagerCommon.TypeList(famDoc))
                    if (!ReferenceEquals(t, famType)
                        && string.Equals(FamilyManagerCommon.NameOf(t), newName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new McpException(McpServerHost.InvalidParams,
                            "'" + famDoc.Title + "' already has a family type named '" + newName + "'.",
                            new JObject { ["kind"] = "FamilyTypeExists" });
                    }

                JObject result;
                using (var writeScope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(famDoc, "Rename family type (MCP)"))
                {
                    group.Start();
                    try
                    {
                        // The returned flag is reported as dorleRaSettingsFollowed.
                        bool carriedDorleRaSettings =
                            EditFamilyShared.RenameFamilyType(famDoc, famType, newName);

                        // A rename that was rolled back leaves the old name in place; report
                        // that instead of a success.
                        if (!string.Equals(FamilyManagerCommon.NameOf(famType), newName, StringComparison.Ordinal))
                        {
                            var detail = new JObject { ["kind"] = "RenameRolledBack" };
                            // Warnings are attached to the error detail before throwing; the
                            // McpException catch below then rolls the group back and rethrows.
                            writeScope.AttachWarnings(detail);
                            throw new McpException(McpErrorCodes.ServerError,
                                "Revit rolled the rename of '" + previous
                                + "' back: making that type current did not regenerate — usually over-constrained reference planes "
                                + "(any warnings Revit gave are attached).", detail);
                        }

                        // Assimilate runs only after the new name is confirmed, so the rename
                        // becomes one undo step.
                        group.Assimilate();

                        result = FamilyManagerCommon.Header(famDoc);
                        result["familyType"] = newName;
                        result["previousName"] = previous;
                        result["renamed"] = true;
                        result["dorleRaSettingsFollowed"] = carriedDorleRaSettings;
                        result["familyTypes"] = FamilyManagerCommon.TypesJson(famDoc);
                        result["note"] =
                            "Revit matches family types by NAME when a family is reloaded, so this rename does not "
                          + "follow through to instances ALREADY PLACED in a project: after manage_families op "
                          + "load_into_project the project keeps the old type for those instances and gains the "
                          + "new name as an additional type. Check the project if the type was already in use.";

                        writeScope.AttachWarnings(result);
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (Exception e)
                    {
                        // A failure inside RollBack is swallowed so the reported error is the
                        // rename failure, wrapped as RevitApiFailed.
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            "Could not rename family type '" + previous + "': " + e.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                return result;
            });
        }
    }
}
