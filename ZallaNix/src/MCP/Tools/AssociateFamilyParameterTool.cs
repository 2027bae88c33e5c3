/*
 * Checks the request, then on the Revit side resolves the open family document, finds the element
 * and its parameter, and sets or clears that parameter's link to a family parameter through
 * FamilyManager. Checks that need no document run before RevitDispatcher.RunAsync. Element,
 * parameter, permission and type checks run inside it, and each failure throws an McpException
 * whose data carries a kind. The current link is read first, so a request that would change
 * nothing skips the write. The reply is built inside the same McpWriteScope either way, so it
 * carries the scope's warnings, the previous link and the parameter's current state.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// edit_family op associate_parameter — links an element's parameter in
    /// the open family (typically a connector's) to a family parameter, or
    /// removes that link. The element parameter is then driven by the family
    /// parameter. Nothing changes when the requested link already exists (or,
    /// for unlink, when there is none).
    /// </summary>
    internal static class AssociateFamilyParameterTool
    {
        /// <summary>
        /// Returns the dispatcher's task. Argument errors throw synchronously, before any Revit
        /// work is queued.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long? elementId = args.Value<long?>("elementId");
            if (elementId == null)
                throw new McpException(McpErrorCodes.InvalidParams, "elementId is required: the connector (or other element) in the family document — list_family_connectors gives connectorId.");

            string elementParam = args.Value<string>("elementParameter");
            if (string.IsNullOrWhiteSpace(elementParam))
                throw new McpException(McpErrorCodes.InvalidParams, "elementParameter is required: the element's parameter to link, by name or BuiltInParameter (e.g. RBS_ELEC_APPARENT_LOAD).");

            string familyParam = args.Value<string>("familyParameter");
            // A missing or null unlink counts as false, so only an explicit true selects removal.
            bool unlink = args.Value<bool?>("unlink") == true;

            // Rejects both invalid pairings. With unlink:true plus a familyParameter, the check is
            // true == true. With neither, it is false == false. In both cases the comparison is
            // true and the request is rejected.
            if (unlink == !string.IsNullOrWhiteSpace(familyParam))
                throw new McpException(McpErrorCodes.InvalidParams, "Pass exactly one of familyParameter (to link) or unlink:true (to remove the link).");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The family document must be resolved and writable before anything in it is
                // looked up.
                var doc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(doc);

                var fm  = doc.FamilyManager;
                var element = doc.GetElement(elementId.Value.MakeElementId());
                if (element == null)
                    throw new McpException(McpErrorCodes.NotFound, $"No element {elementId.Value} in family document '{doc.Title}'. Call list_family_connectors for connector ids.",
                        new JObject { ["kind"] = "NotFound" });

                // Trimmed so that surrounding spaces in the request still match a parameter name
                // or BuiltInParameter.
                var param = ArgParse.ResolveParameterOnElement(element, elementParam.Trim());
                if (param == null)
                    throw new McpException(McpErrorCodes.NotFound, $"Element {elementId.Value} has no parameter '{elementParam}'. list_family_connectors shows the ones that can be linked.",
                        new JObject { ["kind"] = "ParameterNotFound" });

                // Prefers Revit's own definition name for messages and the reply, and falls back
                // to the caller's text.
                string paramLabel = param.Definition?.Name ?? elementParam;

                // This is checked before the family parameter is resolved, so an element parameter
                // that cannot be linked fails the same way for link and unlink.
                if (!FamilyConnectorCommon.CanAssociate(fm, param))
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Revit does not allow '{paramLabel}' on element {elementId.Value} to be linked to a family parameter.",
                        new JObject { ["kind"] = "CannotAssociate", ["elementParameter"] = paramLabel });

                // Captured before any change, both to detect a no-op and to report the old link in
                // the reply.
                var previous = FamilyConnectorCommon.AssociatedOf(fm, param);
                FamilyParameter target = null;
                if (!unlink)
                {
                    // Only needed when linking. For unlink, target stays null.
                    target = FamilyManagerCommon.RequireParameter(doc, familyParam.Trim());
                    // Revit only links parameters of the same type.
                    if (!FamilyConnectorCommon.Compatible(param, target))
                    {
                        // When no spec label is available, the storage type (for example Double)
                        // names the mismatch instead.
                        string from = FamilyConnectorCommon.SpecLabel(param.Definition) ?? param.StorageType.ToString();
                        string to   = FamilyConnectorCommon.SpecLabel(target.Definition) ?? target.StorageType.ToString();
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"'{paramLabel}' is {from} but family parameter '{FamilyManagerCommon.DefName(target)}' is {to}; Revit only links parameters of the same type. Add a family parameter of type '{from}' (edit_family op add_parameter parameterType), move the value onto it, and link that one.",
                            new JObject { ["kind"] = "IncompatibleParameterType", ["elementParameterType"] = from, ["familyParameterType"] = to });
                    }
                }

                // For unlink, nothing changes when no link exists. For link, nothing changes when
                // the same family parameter is already linked. target is non-null on the link
                // branch, so reading target.Id is safe there.
                bool noop = unlink ? previous == null : previous != null && previous.Id == target.Id;

                using (var writeScope = new McpWriteScope(uiapp, 1))
                {
                    if (!noop)
                    {
                        // Wrap the edit so a Revit rejection leaves the family
                        // unchanged and the caller gets a reason instead of a
                        // raw Revit exception.
                        using (var tg = new TransactionGroup(doc, "Associate family parameter (MCP)"))
                        {
                            tg.Start();
                            try
                            {
                                using (var t = new Transaction(doc, "Associate family parameter (MCP)"))
                                {
                                    t.Start();
                                    // With a null target, which is the unlink case, the Revit API
                                    // removes the existing association instead of creating one.
                                    fm.AssociateElementParameterToFamilyParameter(param, target);
                                    writeScope.Commit(t, "Associate family parameter");
                                }
                                // Merges the inner transaction into the group, leaving one
                                // undoable step.
                                tg.Assimilate();
                            }
                            catch (McpException)
                            {
                                // A rollback failure is swallowed so that the original error is
                                // the one the caller sees.
                                try { tg.RollBack(); } catch { }
                                throw;
                            }
                            catch (System.Exception ex)
                            {
                                try { tg.RollBack(); } catch { }
                                // Any non-MCP exception, including one from Revit, becomes a
                                // ServerError that carries Revit's message and the direction
                                // attempted.
                                throw new McpException(McpErrorCodes.ServerError, $"Revit refused to {(unlink ? "unlink" : "link")} '{paramLabel}': {ex.Message}",
                                    new JObject { ["kind"] = "RevitApiFailed" });
                            }
                        }
                    }

                    var body = FamilyManagerCommon.Header(doc);
                    // If reading the current type name fails, familyType is simply left out of the
                    // reply.
                    try { body["familyType"] = FamilyManagerCommon.NameOf(fm.CurrentType); } catch { }
                    body["elementId"]                 = elementId.Value;
                    body["changed"]                   = !noop;
                    // null when the element parameter had no link before this call.
                    body["previousFamilyParameter"]   = previous == null ? null : FamilyConnectorCommon.FamilyParameterRef(previous);
                    body["elementParameter"]          = FamilyConnectorCommon.ParameterJson(fm, param);
                    body["note"] = "The change is in the open family only. Push it to the project with manage_families op load_into_project; that updates every instance of the family. Where the linked parameter is a TYPE parameter, each family type now supplies its own value.";
                    // Called after the write, so warnings raised by the commit are included in the
                    // reply.
                    writeScope.AttachWarnings(body);
                    return body;
                }
            });
        }
    }
}
