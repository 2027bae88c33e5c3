/*
 * Holds the MCP tool surface as shared argument-description text plus lookups by tool name for
 * gate, read-only flag and timeout, and Build, which turns the tool list into the tools/list
 * array. Build reads each entry's gate marker, drops the entry while that gate is closed, and
 * strips both internal markers from what it lists. A null or unknown name gets the same answers
 * from every lookup: gate None, not known, not read-only, and the default timeout. Whether the
 * Dangerous gate is open is read from the user option each time Build runs, so toggling it changes
 * the next listing.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// The MCP tool surface: each tool's name, description, inputSchema, read-only flag, gate and
    /// execution timeout.
    /// </summary>
    internal static partial class ToolManifest
    {
        private const bool McpFirst = false;
        private const string PidDesc = "Process ID returned by get_running_revit_instances.";
        /// <summary>
        /// The leading space means this hint can follow a finished sentence directly when the
        /// strings are joined.
        /// </summary>
        private const string InstanceBreakerCurveHint = " The breaker CURVE of a device's own breaker (Edit Instance's \"Select Breaker Curve...\": manufacturer breaker and trip-unit settings) IS settable, with describe_breaker_curve / set_breaker_curve.";

        private const string DocDesc = "Target a specific open document by title or full file path (from list_documents). Optional only when exactly one project is open; REQUIRED when multiple documents are open (omitting it then returns an error listing them).";
        private const string FamilyDocDesc = "The open family document to act on: its title, its owner-family name, or its full path (from list_documents, which flags isFamily, or from manage_families ops open_from_project / open_from_disk). Optional when exactly one family document is open.";
        /// <summary>
        /// The same path-or-'DorleRa' rule applies wherever a tool takes a shared-file argument,
        /// since they all use this text.
        /// </summary>
        private const string SharedFileArgDesc = "Absolute path to a shared-parameter .txt to use FOR THIS CALL ONLY — it is applied, used, and the session's previous shared-parameter file is put back afterwards (the response says so). Omit to use whatever file the session currently has set (manage_parameters op set_shared_file, or Revit's Manage > Shared Parameters). Prefer this over relying on a previous set: DorleRa's own commands temporarily repoint that global setting, so it may not be what you left it as. Pass the word 'DorleRa' instead of a path to use this product's own bundled shared-parameter file — the one whose GUIDs DorleRa binds and writes — located automatically (its name varies by product and Revit year). It can be read and loaded from, but manage_parameters op create_shared refuses it: it is shipped product data.";
        private const string FamilyDocOnGenericDesc = "Target an open FAMILY document instead of a project: its title, owner-family name, or full path. Use this to inspect what is inside a family you are editing (its geometry, reference planes, nested instances, connectors). Element ids returned are ids in THAT family document and mean nothing in a project. A family has no levels and no phases, and while it is open in the background it has no active view. Pass this OR `document`, not both.";
        /// <summary>
        /// Uses the same -32003 error code as ScaleOverrideDesc; callers tell the two refusals
        /// apart by kind (WireNetworkMerge here, ViewScaleNotSet there).
        /// </summary>
        private const string MergeArgDesc = "Accept a wire-network merge instead of refusing it. Default false: if Revit pulls MORE elements onto the circuit than you requested (because wires connect them to devices on other circuits), the operation is rolled back and errors -32003 kind=WireNetworkMerge. Set true ONLY when combining those circuits is the actual intent — the result then reports mergedInElementIds and sets recalculateNeeded=true, and the emptied source circuits remain as spares occupying their panel slots.";
        private const string ScaleOverrideDesc = "Draw even though the target drafting view's scale is not 1:12. Default false: DorleRa's stock one-line / riser graphics are drawn for 1:12, so at any other scale the call is refused with -32003 (kind=ViewScaleNotSet) and NOTHING is drawn — the fix is normally to set the view's scale to 1:12 and call again. Set true only when the current scale is deliberate (e.g. custom graphics sized for it); the result then carries a scaleWarning saying the diagram was drawn at a non-standard scale.";

        private const string DescribePanelToolName = "describe_electrical_panel";
        private const string SetPanelToolName = "set_electrical_panel";
        /// <summary>
        /// The trailing space lets further text be appended without running the sentences together.
        /// </summary>
        private const string CreateCircuitRatingNote = "When a panel is given, Revit's own circuit Rating is seeded from the DorleRa breaker size before the transaction commits, so Revit's \"total connected apparent power exceeds 80% of the defined rating\" check runs against the real OCP rather than its 20 A default, so that warning is meaningful. ";

        /// <summary>
        /// Ends with a space for the same reason as CreateCircuitRatingNote: it reads correctly
        /// with text placed after it.
        /// </summary>
        private const string FamilyConnectorLinkHint = "This is how to answer \"why does this device carry the wrong load\": DorleRa reads a device's load from its electrical connector's Apparent Load (RBS_ELEC_APPARENT_LOAD), so if that parameter's associatedFamilyParameter is null the connector holds a FIXED number and editing the family's Load parameter changes nothing the calculation sees. ";

        // Gate marker on a manifest entry; an entry without it is Safe. A tool whose gate is
        // closed is left out of tools/list.
        private const string GateKey = "_gate";
        /// <summary>
        /// TimeoutSecondsFor returns this for a null name or for any tool that has no entry in the
        /// timeout table.
        /// </summary>
        public const double DefaultTimeoutSeconds = 60d;

        private const string GenerateDryRunDesc = "Preview only: draw the diagram, measure it, and roll it all back (nothing is left on the view; it takes as long as drawing). lastResult then has dryRun:true, no created ids, and insertionPoint, extents{min,max} and size{width,height} of everything the run would draw (labels included), extentsFromInsertion (that box relative to the insertion point, so it can be placed anywhere: new extents = location + extentsFromInsertion), overlapCount and overlaps:[{elementId, category, box}] (existing elements on the view it would overlap, at most 50; the starting symbol, when already drawn, is not counted), graphicIssues:[{issue ('TypeSubstituted'|'DeviceSkipped'|'FeederPlainSegment'|'FeederIdMissing'), element?, graphic, type, substitutedType?}] (configured graphics the run could not find — fix them with set_single_line_graphics before drawing), locationAssumed (true when location was omitted and (0,0) was used). Compare with describe_one_line_view's extents and otherContent to choose a clear location.";

        private const string SetParamListNote = "LIST FORMS, one undo entry for the whole call: elementIds + parameter + value writes the SAME value to several elements (change every instance of one type to another: query_model for the instances, then elementIds with parameter ELEM_TYPE_PARAM and the new type's name or id), and edits:[{elementId, parameter?, value}] writes a value per element. They return {count, failedCount, totalCount, rolledBack?, stopOnError, elements:[{elementId, parameter, storageType, value, unitApplied?, error?, rolledBack?}], notFoundElementIds?, warnings?}. An element that fails gets an `error` on its row and the rest stand; stopOnError:true rolls the whole call back on the first failure instead. A panel parameter that the single form routes through the panel tool is refused on its row in a list (kind=PanelParameterNotBatchable): that tool has list forms of its own.";

        /// <summary>
        /// Internal marker on a manifest entry; Build removes it from every entry, gated or not, so
        /// it never reaches tools/list.
        /// </summary>
        private const string OpsKey = "_ops";

        private const string InsertParamCheck = "Every value is READ BACK after the placement has regenerated: one the family put back is written again (appliedParameters row reapplied:true), and one that still does not hold comes back as held:false with its current value and a warning. A TYPE parameter (many air terminals' and fittings' sizes are) is not set here, with a warning naming the type: place a type with that size, or set_parameter on the type to change every instance of it.";

        /// <summary>The named tool's gate; Safe when the tool has none or is unknown.</summary>
        public static ToolGate GateOf(string toolName)
        => toolName != null && _gateByName.Value.TryGetValue(toolName, out var g) ? g : ToolGate.None;

        /// <summary>True when the named tool is Dangerous-gated.</summary>
        public static bool IsDangerousTool(string toolName) => GateOf(toolName) == ToolGate.Dangerous;

        /// <summary>
        /// Whether DorleRa's dangerous-tools setting is on.
        /// </summary>
        public static bool AreDangerousToolsEnabled()
            => ZallaNix.Customization.UserOptions.McpDangerousTools;

        /// <summary>
        /// Whether a tool at this gate is dispatchable right now: Dangerous only while Design
        /// Master's dangerous-tools setting is on, every other gate always.
        /// </summary>
        private static bool IsGateOpen(ToolGate gate)
        {
            // Only Dangerous depends on a setting; None and any other gate value fall to the
            // default branch and count as open.
            switch (gate)
            {
                case ToolGate.Dangerous:
                    return AreDangerousToolsEnabled();
                default:
                    return true;
            }
        }

        /// <summary>
        /// Produces the tools/list payload: every entry from BuildList whose gate is open, with the
        /// _gate and _ops markers removed. Example: an entry marked Dangerous while
        /// McpDangerousTools is false is skipped; with the option true, its marker is removed and
        /// the entry is listed like a Safe one.
        /// </summary>
        public static JArray Build()
        {
            JArray tools = new JArray();
            // The entries are edited in place by the Remove calls below, so the objects added to
            // the result are the same ones BuildList returned.
            foreach (JObject tool in BuildList())
            {
                // The JObject indexer yields null for a missing key, and the pattern test is false
                // for null, so an entry with no gate marker skips this block and is listed as
                // Safe.
                if (tool[GateKey] is JToken token)
                {
                    // Unlisted while its gate is closed.
                    if (!IsGateOpen((ToolGate)(int)token)) continue;   // JToken→enum needs an int hop
                    // Removed only after the gate has been read, because the check above needs the
                    // marker's value.
                    tool.Remove(GateKey);
                }
                // JObject.Remove on an absent key just returns false, so entries without an _ops
                // marker pass through unchanged.
                tool.Remove(OpsKey);
                // Entries keep the order BuildList gave them; closed ones are left out without
                // leaving gaps.
                tools.Add(tool);
            }

            // An empty array comes back when BuildList yields nothing or every entry is gated
            // shut.
            return tools;
        }

        /// <summary>
        /// Whether a tool is in the manifest at all.
        /// </summary>
        public static bool IsKnownTool(string toolName) => toolName != null && _readOnlyByName.Value.ContainsKey(toolName);

        /// <summary>
        /// True only when the name is non-null, present in the read-only table, and its flag there
        /// is true; a null or unknown name gives false, the same as a tool marked writable.
        /// </summary>
        public static bool IsReadOnlyTool(string toolName)
        => toolName != null && _readOnlyByName.Value.TryGetValue(toolName, out var ro) && ro;

        /// <summary>
        /// Falls back to DefaultTimeoutSeconds (60) for a null name or a tool with no timeout
        /// entry, so a caller always gets a usable number of seconds.
        /// </summary>
        public static double TimeoutSecondsFor(string toolName)
        => toolName != null && _timeoutByName.Value.TryGetValue(toolName, out var t) ? t : DefaultTimeoutSeconds;
    }
}
