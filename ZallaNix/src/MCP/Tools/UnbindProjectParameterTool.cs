/*
 * Removes one project parameter from a document by name or shared-parameter GUID, resolved against
 * the document's own bindings. Exactly one match is required, and shared parameters whose GUID
 * ManagedParameters recognises are refused. The binding's kind, categories and JSON description
 * are captured first, because the binding is gone after removal. The removal runs in a single
 * transaction inside a write scope, and the response reports what the binding was.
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
    /// <c>unbind_project_parameter</c> — remove a project parameter from the document. This
    /// deletes the PARAMETER itself, not merely a binding: Revit removes every value it held on
    /// every element its categories contained, and that cannot be undone by re-binding it (a fresh
    /// bind creates it empty). The tool reports what the binding was before it is dropped, and
    /// refuses the product's own shared parameters.
    /// </summary>
    internal static class UnbindProjectParameterTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Arguments are checked before dispatch, so a missing parameter fails without touching
            // Revit.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            string want = args.Value<string>("parameter");
            if (string.IsNullOrWhiteSpace(want))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "parameter is required (the project parameter's name, or a shared-parameter GUID). Resolved " +
                    "against the DOCUMENT's bindings, so no shared-parameter file is needed.");
            // Trimming lets a GUID with surrounding spaces still parse below.
            want = want.Trim();

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // The read-only check comes before any lookup, so such a document fails with kind
                // DocumentReadOnly.
                var document = DocumentTarget.Resolve(uiapp, args).Document;
                if (document.IsReadOnly)
                    throw new McpException(McpErrorCodes.StateConflict, $"'{document.Title}' is read-only.",
                        new JObject { ["kind"] = "DocumentReadOnly" });

                var all = ProjectParameterCommon.All(document);

                Guid wantGuid;
                List<ProjectParameterCommon.Bound> matching;
                // Text that parses as a GUID is matched only against shared entries by GUID, never
                // by name.
                if (Guid.TryParse(want, out wantGuid))
                    matching = all.Where(e => e.IsShared && e.Guid == wantGuid).ToList();
                else
                    matching = all.Where(e => string.Equals(e.Name, want, StringComparison.OrdinalIgnoreCase)).ToList();

                if (matching.Count == 0)
                    throw new McpException(McpErrorCodes.NotFound,
                        $"'{want}' is not a project parameter in '{document.Title}'. Call list_project_parameters to see them.",
                        new JObject { ["kind"] = "ProjectParameterNotFound" });
                // On a name clash the caller is asked for the GUID, because the GUID branch
                // matches on GUID alone.
                if (matching.Count > 1)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"'{want}' matches {matching.Count} project parameters in '{document.Title}'. Pass the GUID to say which.",
                        new JObject { ["kind"] = "ProjectParameterAmbiguous" });

                var entry = matching[0];

                // A shared parameter the product manages itself is refused: dropping it deletes the
                // parameter from every element and strips the writes that expect it.
                if (entry.IsShared && entry.Guid != Guid.Empty && ManagedParameters.IsManagedGuid(entry.Guid))
                    throw new McpException(McpErrorCodes.ParameterInvalidElementType,
                        $"'{entry.Name}' is one of {McpServerHost.Product}'s own shared parameters. Unbinding it would " +
                        "delete it from every element in this project, and the product writes its computed values into " +
                        "it — the model would keep calculating with nowhere to put the answers, with nothing about the " +
                        "breakage pointing back here. Refused.",
                        new JObject { ["kind"] = "ManagedProjectParameter", ["guid"] = entry.Guid.ToString() });

                // Kind, categories and JSON are captured before Remove, since afterwards the
                // binding no longer exists to be read.
                var binding = entry.Binding;
                string bindingKind = ProjectParameterCommon.BindingKind(binding);
                var categories = ProjectParameterCommon.CategoriesOf(binding);
                var was = ProjectParameterCommon.BoundJson(entry, true);

                using (var write = new McpWriteScope(uiapp, 1))
                {
                    using (var tx = new Transaction(document, "Unbind project parameter (MCP)"))
                    {
                        tx.Start();
                        bool ok;
                        try
                        {
                            // Removal goes by the entry's Definition, as held in the document's
                            // bindings.
                            ok = document.ParameterBindings.Remove(entry.Definition);
                        }
                        catch (Exception ex)
                        {
                            // The rollback is wrapped on its own so that its failure does not
                            // replace the original error.
                            try { tx.RollBack(); } catch { }
                            throw new McpException(McpErrorCodes.ServerError, $"Revit failed removing '{entry.Name}': {ex.Message}",
                                FamilyManagerCommon.WithIntercepted(write, new JObject { ["kind"] = "UnbindFailed" }));
                        }
                        // A false return is rolled back and reported as UnbindRefused.
                        if (!ok)
                        {
                            try { tx.RollBack(); } catch { }
                            throw new McpException(McpErrorCodes.ServerError,
                                $"Revit refused to remove the binding for '{entry.Name}' (Remove returned false; nothing changed).",
                                FamilyManagerCommon.WithIntercepted(write, new JObject { ["kind"] = "UnbindRefused" }));
                        }
                        // The commit goes through the write scope, which receives the transaction
                        // and its name.
                        write.Commit(tx, "Unbind project parameter (MCP)");
                    }

                    // The response is built only after a successful commit, so "removed" is always
                    // true here.
                    var result = new JObject
                    {
                        ["document"] = document.Title,
                        ["removed"] = true,
                        ["parameter"] = entry.Name ?? "",
                        ["was"] = was,
                        ["note"] = $"The binding is gone, so the parameter and EVERY VALUE it held on the {categories.Count} bound " +
                                   bindingKind.ToLowerInvariant() + " categories are removed from this project. Re-binding it " +
                                   "(manage_parameters op bind) creates it empty — the old values do not come back. The " +
                                   "definition itself is untouched in the shared-parameter file."
                    };
                    // Warnings collected by the write scope are attached before the result is
                    // returned.
                    write.AttachWarnings(result);
                    return result;
                }
            });
        }
    }
}
