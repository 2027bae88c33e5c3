/*
 * Creates, edits or deletes one circuit naming scheme on Revit's thread through
 * RevitDispatcher.RunAsync. The scheme is looked up first, by id or name, and the request is
 * checked against it before anything is written: create needs a name that no scheme has plus
 * parts, edit and delete need a scheme that exists, and delete refuses the project's default.
 * Parts are parsed and passed to Revit's validity check before the single write transaction, so
 * bad input throws with the document unchanged. The result holds the scheme's row from before the
 * change and from after it, with the default scheme read again after the write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Creates, edits or deletes a circuit naming scheme, which is how new circuits are named.
    ///
    /// A scheme is a sequence of parts (TableCellCombinedParameterData: a parameter plus an optional prefix, suffix and separator) joined in order into
    /// the circuit's name. Revit checks the parts with CircuitNamingScheme.IsValidCombinedParameters. The project's default scheme cannot be deleted.
    /// </summary>
    internal static class EditCircuitNamingTool
    {
        /// <summary>
        /// These names appear only in the error text shown when Revit refuses the parts; the code
        /// does not check parts against this list.
        /// </summary>
        private static readonly string[] NamingParameters = new string[]
        {
            "RBS_ELEC_CIRCUIT_PANEL_PARAM",          "RBS_ELEC_CIRCUIT_NAMING_INDEX", "RBS_ELEC_CIRCUIT_NAME",
            "RBS_ELEC_CIRCUIT_TYPE",                 "CIRCUIT_LOAD_CLASSIFICATION_ABBREVIATION_PARAM", "RBS_ELEC_NUMBER_OF_POLES",
            "RBS_ELEC_CIRCUIT_RATING_PARAM",         "RBS_ELEC_CIRCUIT_FRAME_PARAM",  "RBS_ELEC_VOLTAGE",
            "CIRCUIT_PHASE_PARAM",                   "CIRCUIT_WAYS_PARAM",            "RBS_ELEC_CIRCUIT_SLOT_INDEX"
        };

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request becomes an empty object, so every lookup below reads a missing value
            // instead of throwing.
            args = args ?? new JObject();
            string action = ElectricalSettingsShared.Action(args, "create", "edit", "delete");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document document = DocumentTarget.Resolve(uiapp, args).Document;
                // Null when no scheme is found; create requires null, while edit and delete throw
                // NotFound on it.
                CircuitNamingScheme scheme = ElectricalSettingsShared.Find<CircuitNamingScheme>(document, args,
                    "circuitNamingSchemeId", "circuit naming scheme");
                string name = args.Value<string>("name")?.Trim();
                ElementId currentDefault = ElementId.InvalidElementId;
                // The default is read up front so delete can refuse it and NamingRow can mark it;
                // if the settings can't be read, it stays InvalidElementId, which matches no
                // scheme, so delete is not blocked.
                try { currentDefault = CircuitNamingSchemeSettings.GetCircuitNamingSchemeSettings(document).CircuitNamingSchemeId; } catch { }

                if (action == "create")
                {
                    if (string.IsNullOrEmpty(name))
                        throw new McpException(McpErrorCode.InvalidParams, "create needs name.");
                    if (scheme != null)
                        throw new McpException(McpErrorCode.InvalidParams,
                            "A circuit naming scheme named '" + scheme.Name + "' already exists; use action 'edit'.",
                            new JObject { { "kind", "NameInUse" } });
                }
                else if (scheme == null)
                {
                    throw new McpException(McpErrorCode.InvalidParams, "Pass circuitNamingSchemeId or name.", new JObject { { "kind", "NotFound" } });
                }
                // Snapshot taken before any write; on create there is no scheme yet, so it stays
                // null and the result gets no "before" entry.
                JObject before = scheme == null ? null : ElectricalSettingsShared.NamingRow(document, scheme, currentDefault);

                if (action == "delete")
                {
                    if (scheme.Id == currentDefault)
                        throw new McpException(McpErrorCode.QuantityUnsatisfiable,
                            "'" + scheme.Name + "' is the project's default scheme; make another the default first (makeDefault, or op "
                            + "electrical_general defaultCircuitNamingSchemeId).", new JObject { { "kind", "InUse" } });
                    // The transaction returns an empty object, which is then filled with the row
                    // taken before deletion, because the deleted element can no longer be
                    // described.
                    JObject deleted = McpWriteScope.Write(uiapp, document, "Delete circuit naming scheme", () =>
                    {
                        document.Delete(scheme.Id);
                        return new JObject();
                    });
                    deleted["deleted"] = before;
                    return deleted;
                }

                // PARSE PHASE.
                List<TableCellCombinedParameterData> parts = null;
                JArray partsJson = args["parts"] as JArray;
                // With no parts array, parts stays null and edit keeps the scheme's current parts;
                // an empty array is not the same and is rejected below.
                if (partsJson != null)
                {
                    parts = new List<TableCellCombinedParameterData>();
                    for (int i = 0; i < partsJson.Count; i++)
                    {
                        JObject part = partsJson[i] as JObject
                            ?? throw new McpException(McpErrorCode.InvalidParams, "parts[" + i + "] must be {parameter, prefix?, suffix?, separator?}.");
                        TableCellCombinedParameterData data = TableCellCombinedParameterData.Create();
                        // Every part is tied to the electrical circuit category, so each parameter
                        // is resolved as a circuit parameter.
                        data.CategoryId = new ElementId(BuiltInCategory.OST_ElectricalCircuit);
                        data.ParamId = ElectricalSettingsShared.ResolveCircuitParameter(document, part.Value<string>("parameter"), "parts[" + i + "].parameter");
                        // Prefix, suffix and separator are set only when their keys are present;
                        // otherwise they keep the values that Create gave the part.
                        if (part["prefix"] != null) data.Prefix = part.Value<string>("prefix");
                        if (part["suffix"] != null) data.Suffix = part.Value<string>("suffix");
                        if (part["separator"] != null) data.Separator = part.Value<string>("separator");
                        parts.Add(data);
                    }
                    if (parts.Count == 0)
                        throw new McpException(McpErrorCode.InvalidParams, "parts must have at least one parameter.");
                    // Revit judges the whole list here, before the transaction, so a refused
                    // combination throws BadParts with nothing written.
                    if (!CircuitNamingScheme.IsValidCombinedParameters(document, parts))
                        throw new McpException(McpErrorCode.InvalidParams,
                            "Revit refused these parts. A naming scheme takes only shared parameters and " + string.Join(", ", NamingParameters)
                            + " (the circuit's number within the scheme is RBS_ELEC_CIRCUIT_NAMING_INDEX).",
                            new JObject { { "kind", "BadParts" } });
                }
                // Create with no parts array reaches this check only after the parse step has been
                // skipped.
                if (action == "create" && parts == null)
                    throw new McpException(McpErrorCode.InvalidParams, "create needs parts.");

                string newName = args.Value<string>("newName")?.Trim();
                ElectricalSettingsShared.CheckNewName<CircuitNamingScheme>(document, newName, scheme?.Id ?? ElementId.InvalidElementId, "circuit naming scheme");

                JObject result = McpWriteScope.Write(uiapp, document, action == "create" ? "Create circuit naming scheme" : "Edit circuit naming scheme",
                    () =>
                {
                    // Inside the write, scheme is null only on create; assigning the captured
                    // variable lets the "after" row below describe the newly created scheme.
                    if (scheme == null)
                        scheme = CircuitNamingScheme.Create(document, name, parts);
                    else if (parts != null)
                        scheme.SetCombinedParameters(parts);
                    // The rename is skipped when newName is empty or equal to the current name.
                    if (!string.IsNullOrEmpty(newName) && newName != scheme.Name)
                        scheme.Name = newName;
                    // Only an explicit true changes the default; false or a missing value leaves
                    // the default alone.
                    if (args.Value<bool?>("makeDefault") == true)
                        CircuitNamingSchemeSettings.GetCircuitNamingSchemeSettings(document).CircuitNamingSchemeId = scheme.Id;
                    return new JObject();
                });
                // Read again so the "after" row shows a default that makeDefault has just changed.
                try { currentDefault = CircuitNamingSchemeSettings.GetCircuitNamingSchemeSettings(document).CircuitNamingSchemeId; } catch { }

                result["created"] = action == "create";
                if (before != null) result["before"] = before;
                result["after"] = ElectricalSettingsShared.NamingRow(document, scheme, currentDefault);
                return result;
            });
        }
    }
}
