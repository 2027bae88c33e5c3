/*
 * Removes one named family parameter from the open, writable family document. The name is checked
 * before dispatch. Inside the Revit callback the parameter is resolved, built-in parameters are
 * refused, and its associated element parameters are counted. RemoveParameter then runs in one
 * transaction inside a TransactionGroup that is assimilated on success and rolled back on any
 * exception. An ArgumentException from Revit becomes InvalidParams with kind
 * ParameterNotRemovable; any other failure becomes ServerError with kind RevitApiFailed. The
 * response reports the resolved name, its kind and, when nonzero, the association count.
 */
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// delete_family_parameter — remove a family parameter from the OPEN
    /// family document, by name.
    ///
    /// Built-in family parameters are refused up front. A removal that Revit
    /// rejects is rolled back and reported with kind = ParameterNotRemovable.
    /// </summary>
    internal static class DeleteFamilyParameterTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpJsonRpc.InvalidParams, "request is required.");

            string paramName = args.Value<string>("parameter");
            if (string.IsNullOrWhiteSpace(paramName))
                throw new McpException(McpJsonRpc.InvalidParams, "parameter is required.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                FamilyManager fm = famDoc.FamilyManager;

                FamilyParameter fp = FamilyManagerCommon.RequireParameter(famDoc, paramName);
                // The stored definition name is used in every message and in the response; the
                // requested text is the fallback when the name cannot be read.
                string actual = FamilyManagerCommon.DefName(fp) ?? paramName;
                string kind = FamilyManagerCommon.KindOf(fp);
                if (kind == "builtIn")
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"'{actual}' is one of Revit's built-in family parameters and cannot be removed — only family and shared parameters can. Clear its value instead (edit_family op set_parameter with value:\"\").",
                        new JObject { ["kind"] = "BuiltInParameter" });

                // Counted before the removal, while fp is still valid. If the enumeration throws,
                // the partial count is kept, and it is reported only when above zero.
                int associated = 0;
                try { foreach (Parameter ignored in fp.AssociatedParameters) associated++; } catch { }

                using (var write = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(famDoc, "Delete family parameter (MCP)"))
                {
                    group.Start();
                    try
                    {
                        using (var tx = new Transaction(famDoc, "Delete family parameter (MCP)"))
                        {
                            tx.Start();
                            // No removability check is made beforehand; Revit decides, and a
                            // refusal arrives as the ArgumentException handled below.
                            fm.RemoveParameter(fp);
                            write.Commit(tx, "Delete family parameter (MCP)");
                        }
                        // Assimilate merges the transaction into a single undo entry named after
                        // the group.
                        group.Assimilate();
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    // A removal Revit rejects is reported as an argument
                    // problem, not an engine failure.
                    catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                    { try { group.RollBack(); } catch { } throw new McpException(McpJsonRpc.InvalidParams, $"Revit refused to remove '{actual}': {ex.Message}", new JObject { ["kind"] = "ParameterNotRemovable" }); }
                    catch (Exception ex) { try { group.RollBack(); } catch { } throw new McpException(McpErrorCodes.ServerError, $"Could not remove '{actual}': {ex.Message}", new JObject { ["kind"] = "RevitApiFailed" }); }

                    // This is reached only after a successful Assimilate, because every catch
                    // above rethrows.
                    var result = FamilyManagerCommon.Header(famDoc);
                    result["deleted"] = true;
                    result["parameter"] = actual;
                    result["parameterKind"] = kind;
                    if (associated > 0) result["hadAssociatedParameters"] = associated;
                    result["note"] =
                        "Any formula that referenced this parameter was removed with it (Revit does that automatically), and dimensions or visibility it drove are now unparameterized. Re-read the family with describe_family_type before relying on other formulas.";
                    write.AttachWarnings(result);
                    return (JToken)result;
                }
            });
        }
    }
}
