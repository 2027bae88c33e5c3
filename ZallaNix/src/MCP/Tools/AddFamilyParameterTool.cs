/*
 * Validates a request to add one parameter to the open family. It then, on Revit's thread, either
 * loads a shared parameter from the shared-parameter file or creates a family-local or "Family
 * Type" parameter in a single transaction. Arguments are checked before dispatch, so a malformed
 * request fails without touching the document. Both paths commit through an McpWriteScope and turn
 * Revit exceptions into McpException tagged with a "kind". They return the family header, the
 * parameter's JSON and any warnings the scope collected.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Adds a parameter to the family open in the Family Editor.
    /// Uses FamilyManager.AddParameter(name, group, ForgeTypeId, bool),
    /// AddParameter(name, group, Category, bool) for a "Family Type" parameter,
    /// or AddParameter(ExternalDefinition, group, bool) for shared parameters.
    ///
    /// New parameters have no value on any type — set one with edit_family op `set_parameter`;
    /// they reach a project via `load_into_project`.
    /// </summary>
    internal static class AddFamilyParameterTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");
            string? name = args.Value<string>("name");
            string? specName = args.Value<string>("parameterType");
            string? categoryName = args.Value<string>("familyTypeCategory");
            string? sharedName = args.Value<string>("sharedParameterName");
            string? sharedGroup = args.Value<string>("sharedParameterGroup");
            string? sharedFile = args.Value<string>("sharedParameterFile");

            bool hasSpec = !string.IsNullOrWhiteSpace(specName);
            bool hasCategory = !string.IsNullOrWhiteSpace(categoryName);
            bool hasShared = !string.IsNullOrWhiteSpace(sharedName);
            // Counts how many of the three creation modes were requested. For example,
            // parameterType "Length" plus familyTypeCategory gives 2, and a request with neither
            // these nor sharedParameterName gives 0; both are rejected.
            int kinds = (hasSpec ? 1 : 0) + (hasCategory ? 1 : 0) + (hasShared ? 1 : 0);
            if (kinds != 1)
                throw new McpException(McpErrors.InvalidParams,
                    "Provide exactly ONE of: parameterType (a Revit parameter type such as 'Length', 'Text', 'Yes/No' — creates a family-LOCAL parameter), sharedParameterName (loads an existing SHARED parameter out of the shared-parameter file), or familyTypeCategory (a BuiltInCategory name, for a \"Family Type\" parameter selecting a nested family).");

            if (hasShared)
            {
                // A shared parameter takes its name from its definition in the file, so a supplied
                // name is an error rather than being ignored.
                if (!string.IsNullOrWhiteSpace(name))
                    throw new McpException(McpErrors.InvalidParams,
                        "name does not apply when loading a SHARED parameter: it keeps the name and GUID it has in the shared-parameter file, and renaming it there is not possible from here. Drop `name` — or use parameterType to create a family-local parameter called that instead.");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new McpException(McpErrors.InvalidParams, "name is required (the new parameter's name).");
                // The trimmed name is the one used for both the duplicate check and AddParameter,
                // so "Width " and "Width" are treated as the same name.
                name = name.Trim();
                // The shared-file arguments would otherwise be silently unused on the local and
                // Family Type paths.
                if (!string.IsNullOrWhiteSpace(sharedGroup) || !string.IsNullOrWhiteSpace(sharedFile))
                    throw new McpException(McpErrors.InvalidParams,
                        "sharedParameterGroup / sharedParameterFile apply only when loading a SHARED parameter. Pass sharedParameterName to do that, or drop them.");
            }

            string? groupName = args.Value<string>("group");
            // A missing, null or false isInstance all give false, which creates a type parameter.
            bool isInstance = args.Value<bool?>("isInstance") == true;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                FamilyManager fm = famDoc.FamilyManager;

                // The shared path returns here, so it skips the name-duplicate check below;
                // AddShared does its own duplicate detection by definition.
                if (hasShared)
                    return AddShared(uiapp, famDoc, fm, sharedName!, sharedGroup, sharedFile, groupName, isInstance);

                // The duplicate name is rejected before any transaction is opened, so nothing has
                // to be rolled back.
                if (FamilyManagerCommon.FindParameter(famDoc, name!) != null)
                    throw new McpException(McpErrors.InvalidParams,
                        $"'{famDoc.Title}' already has a parameter named '{name}'.",
                        new JObject { ["kind"] = "FamilyParameterExists" });

                ForgeTypeId group = FamilyManagerCommon.ResolveGroup(groupName, fm);
                // Exactly one of spec and category ends up non-null, because kinds was 1 and the
                // shared case has already returned.
                ForgeTypeId? spec = hasSpec ? FamilyManagerCommon.ResolveSpec(specName!) : null;
                Category? category = null;
                BuiltInCategory builtIn = BuiltInCategory.INVALID;
                if (hasCategory)
                {
                    // An unparsable name or an explicit INVALID value both fail here with kind
                    // CategoryInvalid.
                    if (!Enum.TryParse(categoryName!.Trim(), out builtIn) || builtIn == BuiltInCategory.INVALID)
                        throw new McpException(McpErrors.InvalidParams,
                            $"'{categoryName}' is not a BuiltInCategory enum name (e.g. OST_LightingFixtures, OST_ElectricalFixtures).",
                            new JObject { ["kind"] = "CategoryInvalid" });
                    // If the Categories indexer throws for a category this document lacks, the
                    // exception is swallowed. That leaves category null, which the next check
                    // reports.
                    try { category = famDoc.Settings.Categories[builtIn]; } catch { }
                    if (category == null)
                        throw new McpException(McpErrors.InvalidParams,
                            $"Revit has no category '{categoryName}' in this document.",
                            new JObject { ["kind"] = "CategoryInvalid" });
                }

                // The scope is created outside the try, so each catch can pass it to
                // WithIntercepted and report what it captured.
                using var scope = new McpWriteScope(uiapp);
                FamilyParameter? newParam;
                try
                {
                    using var tx = new Transaction(famDoc, "Add family parameter (MCP)");
                    tx.Start();
                    // The spec overload makes an ordinary parameter, and the Category overload
                    // makes a "Family Type" parameter selecting a nested family.
                    newParam = hasSpec ? fm.AddParameter(name!, group, spec!, isInstance) : fm.AddParameter(name!, group, category!, isInstance);
                    // Commit goes through the scope rather than tx.Commit, so the scope sees the
                    // commit of this transaction.
                    scope.Commit(tx, "Add family parameter (MCP)");
                    if (newParam == null)
                        throw new McpException(McpErrorCodes.ServerError, $"Revit returned no parameter for '{name}'.",
                            new JObject { ["kind"] = "RevitReturnedNothing" });
                }
                catch (McpException) { throw; }
                catch (Autodesk.Revit.Exceptions.ArgumentException aex)
                {
                    // Revit's ArgumentException is reported as invalid params, because it reflects
                    // the supplied name, group or type.
                    throw new McpException(McpErrors.InvalidParams,
                        $"Revit rejected the new parameter '{name}': {aex.Message}",
                        FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "ParameterRejected" }));
                }
                catch (Exception ex)
                {
                    // Other failures on the Family Type path get StateConflict plus the category
                    // and Revit's message, telling the caller to use the Family Types dialog
                    // instead.
                    if (hasCategory)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"Revit refused to create the \"Family Type\" parameter '{name}' bound to {categoryName}: {ex.Message}. " +
                            "This overload was rejected on every family and category tested (Revit 2026), while ordinary parameters (parameterType) create normally — so treat it as not currently available rather than as a problem with your arguments. " +
                            "Add the Family Type parameter in Revit's Family Types dialog; once it exists, get_family_parameter and edit_family op set_parameter read and write it (including by nested-family type name). Nothing was created.",
                            FamilyManagerCommon.WithIntercepted(scope, new JObject
                            {
                                ["kind"] = "FamilyTypeParameterUnsupported",
                                ["familyTypeCategory"] = categoryName,
                                ["revitMessage"] = ex.Message
                            }));
                    // Any remaining failure on the local path is a server error tagged
                    // RevitApiFailed.
                    throw new McpException(McpErrorCodes.ServerError, $"Could not add parameter '{name}': {ex.Message}",
                        FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "RevitApiFailed" }));
                }

                FamilyType? current = null;
                // If reading CurrentType throws, it is ignored, and the parameter is described
                // with no current type.
                try { current = fm.CurrentType; } catch { }

                JObject result = FamilyManagerCommon.Header(famDoc);
                result["created"] = true;
                result["parameter"] = FamilyManagerCommon.ParameterJson(famDoc, newParam!, current, true);
                // elementOptions is added only when OptionsJson returns something for this
                // parameter.
                JObject? perElement = FamilyManagerCommon.OptionsJson(famDoc, newParam!);
                if (perElement != null) result["elementOptions"] = perElement;
                result["note"] = "A new parameter has no value on any type yet — set one with edit_family op set_parameter (or give it a formula). It reaches a project only via manage_families op load_into_project.";
                // Warnings are attached last, after the transaction has been committed and the
                // result fully built.
                scope.AttachWarnings(result);
                return result;
            });
        }

        /// <summary>
        /// Resolves a SHARED parameter from the shared-parameter file and adds it to the family.
        /// If the family already has it, reports it instead of adding it again.
        /// </summary>
        private static JObject AddShared(UIApplication uiapp, Document famDoc, FamilyManager fm,
            string sharedName, string? sharedGroup, string? sharedFile, string? groupName, bool isInstance)
        {
            // The file scope stays open for the whole method, so openScope.FilePath and the
            // definition remain usable in both result branches; it is disposed on return or throw.
            using var openScope = new SharedParameterFileScope(uiapp.Application, sharedFile);
            // Finds the definition by sharedName, narrowed by sharedGroup when one is given.
            ExternalDefinition definition = openScope.RequireDefinition(sharedName, sharedGroup);
            ForgeTypeId group = FamilyManagerCommon.ResolveGroup(groupName, fm);

            FamilyParameter? alreadyThere = null;
            // The lookup is by definition, not by name. If get_Parameter throws, the parameter is
            // treated as absent and the add is attempted.
            try { alreadyThere = fm.get_Parameter(definition); } catch { }
            // When the family already holds the parameter, the method returns created false and
            // alreadyPresent true without opening a transaction. This makes repeated calls
            // harmless.
            if (alreadyThere != null)
            {
                FamilyType? currentAlready = null;
                try { currentAlready = fm.CurrentType; } catch { }
                JObject again = FamilyManagerCommon.Header(famDoc);
                again["created"] = false;
                again["alreadyPresent"] = true;
                again["sharedParameterFile"] = openScope.FilePath;
                again["sharedParameter"] = SharedParameterFileScope.DefinitionJson(null, definition, true);
                again["parameter"] = FamilyManagerCommon.ParameterJson(famDoc, alreadyThere, currentAlready, true);
                return again;
            }

            // The write scope is created only on the path that actually modifies the family.
            using var scope = new McpWriteScope(uiapp);
            FamilyParameter? newParam;
            try
            {
                using var tx = new Transaction(famDoc, "Add shared parameter (MCP)");
                tx.Start();
                // The definition overload keeps the name and GUID from the file; group and
                // isInstance decide where it appears and whether it varies per instance.
                newParam = fm.AddParameter(definition, group, isInstance);
                scope.Commit(tx, "Add shared parameter (MCP)");
                if (newParam == null)
                    throw new McpException(McpErrorCodes.ServerError,
                        $"Revit returned no parameter when loading shared parameter '{SharedParameterFileScope.SafeDefName(definition)}'.",
                        new JObject { ["kind"] = "RevitReturnedNothing" });
            }
            catch (McpException) { throw; }
            catch (Exception ex)
            {
                // Every non-Mcp failure, including ArgumentException, maps to a server error here.
                // The response carries the file path so the caller can tell which file was used.
                throw new McpException(McpErrorCodes.ServerError,
                    $"Could not load shared parameter '{SharedParameterFileScope.SafeDefName(definition)}' into '{famDoc.Title}': {ex.Message}",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject
                    {
                        ["kind"] = "SharedParameterLoadFailed",
                        ["sharedParameterFile"] = openScope.FilePath
                    }));
            }

            FamilyType? current = null;
            try { current = fm.CurrentType; } catch { }

            JObject result = FamilyManagerCommon.Header(famDoc);
            result["created"] = true;
            result["sharedParameterFile"] = openScope.FilePath;
            result["sharedParameter"] = SharedParameterFileScope.DefinitionJson(null, definition, true);
            result["parameter"] = FamilyManagerCommon.ParameterJson(famDoc, newParam!, current, true);
            // The note's claim about scheduling and tagging follows from the parameter being
            // shared.
            result["note"] = "The shared parameter now exists in the FAMILY with no value on any type — set one with edit_family op set_parameter. It reaches a project via manage_families op load_into_project, and because it is shared it can then be scheduled and tagged there (a family-local parameter cannot).";
            scope.AttachWarnings(result);
            return result;
        }
    }
}
