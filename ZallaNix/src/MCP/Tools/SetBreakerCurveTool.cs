/*
 * Turns set_breaker_curve arguments into a flat list of BreakerCurveService.Edit items and applies
 * them with BreakerCurveService.SetMany inside RevitDispatcher.RunAsync. ReadEdits chooses between
 * the per-target `edits` array and the top-level form. Both forms go through Targets, which
 * expands the id selectors into one Edit per id with its position, and then through WithBreaker,
 * which attaches the breaker object or the clear flag. All validation throws before the dispatched
 * call is made.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZallaNix.Electrical;
using ZallaNix.MCP.BreakerCurve;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `set_breaker_curve` — selects a breaker-curve leaf (with its adjustment settings) for
    /// a panel's main / feeder breaker or a device's own breaker. `clear: true` removes the
    /// selection.
    ///
    /// `describe_breaker_curve` reads the same data. Call it with detail:'edit' to get the
    /// leaf catalog.
    /// </summary>
    internal static class SetBreakerCurveTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.", new JObject { ["kind"] = "MissingField" });

            var edits = ReadEdits(args);
            // Both flags default to false when absent and are passed unchanged to SetMany.
            var refreshDisplay = (bool?)args["refreshDisplay"] ?? false;
            var stopOnError = (bool?)args["stopOnError"] ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var ui = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(ui);
                return BreakerCurveService.SetMany(ui, edits, refreshDisplay, stopOnError);
            });
        }

        /// <summary>
        /// Reads the request's targets, given at the top level or in `edits`. A target is
        /// { panelId | panelIds (with a position: main / feeder1 / feeder2) } or
        /// { instanceId | instanceIds }. Conflicting selectors are rejected here, before the
        /// document is touched.
        /// </summary>
        private static List<BreakerCurveService.Edit> ReadEdits(JObject args)
        {
            var edits = new List<BreakerCurveService.Edit>();
            // Only the presence of the keys is tested, so even panelIds: [] counts as a target in
            // the conflict check below.
            bool target = args["panelId"] != null || args["panelIds"] != null || args["instanceId"] != null || args["instanceIds"] != null;
            // An `edits` value that is not an array skips this branch, and the request is then
            // read in the top-level form.
            if (args["edits"] is JArray arr)
            {
                // Any top-level target, breaker, clear or position next to `edits` is rejected, so
                // each item's values cannot be confused with shared ones.
                if (target || args["breaker"] != null || args["clear"] != null || args["position"] != null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Pass `edits` (a breaker per target) OR a target with `breaker` / `clear` at the top level, not both.",
                        new JObject { ["kind"] = "ConflictingSelectors" });
                int i = 0;
                foreach (var t in arr)
                {
                    string where = string.Format("edits[{0}]: ", i++);
                    if (!(t is JObject o))
                        throw new McpException(McpErrorCodes.InvalidParams, where + "must be an object { panelId + position | instanceId, breaker | clear }.",
                            new JObject { ["kind"] = "BadType", ["field"] = "edits" });
                    // Because allowMany is false, each item yields exactly one Edit, and its
                    // errors carry a prefix such as "edits[2]: ".
                    edits.AddRange(Targets(o, where, allowMany: false).Select(x => WithBreaker(x, o, where)));
                }
                // An empty array is rejected instead of producing a call with nothing to change.
                if (edits.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "`edits` is empty.",
                        new JObject { ["kind"] = "MissingField", ["field"] = "edits" });
                return edits;
            }

            if (!target)
                throw new McpException(McpErrorCodes.InvalidParams, "Name what to set: panelId / panelIds with a position (main, feeder1, feeder2), instanceId / instanceIds for a device's own breaker, or `edits` for a different breaker per target.",
                    new JObject { ["kind"] = "MissingField" });
            // At the top level the list forms expand. For example, panelIds [1,2,3] with position
            // feeder1 and one breaker yields three Edits that share the same breaker JObject.
            foreach (var t in Targets(args, "", allowMany: true))
                edits.Add(WithBreaker(t, args, ""));
            return edits;
        }

        /// <summary>
        /// The targets of one change. Exactly one of panelId / panelIds / instanceId /
        /// instanceIds must be given; the list forms are allowed only at the top level.
        /// Panels need a position.
        /// </summary>
        private static List<BreakerCurveService.Edit> Targets(JObject o, string where, bool allowMany)
        {
            var panelId = (long?)o["panelId"];
            // With allowMany false, the list forms become empty lists. An `edits` item that gives
            // only panelIds therefore counts zero selectors and fails the exactly-one check.
            var panelIds = allowMany ? ArgParse.ReadIdList(o["panelIds"]) : new List<long>();
            var instanceId = (long?)o["instanceId"];
            var instanceIds = allowMany ? ArgParse.ReadIdList(o["instanceIds"]) : new List<long>();
            // Counting the selectors present catches both "none" and "several". panelId with
            // instanceIds sums to 2 and fails, and an empty object sums to 0 and also fails.
            if ((panelId.HasValue ? 1 : 0) + (panelIds.Count > 0 ? 1 : 0) + (instanceId.HasValue ? 1 : 0) + (instanceIds.Count > 0 ? 1 : 0) != 1)
                throw new McpException(McpErrorCodes.InvalidParams, where + (allowMany
                        ? "pass exactly one of panelId, panelIds, instanceId, instanceIds (or use `edits`)."
                        : "pass exactly one of panelId (with position) or instanceId."),
                    new JObject { ["kind"] = "ConflictingSelectors" });

            var list = new List<BreakerCurveService.Edit>();
            string positionArg = (string)o["position"];
            if (panelId.HasValue || panelIds.Count > 0)
            {
                if (string.IsNullOrEmpty(positionArg))
                    throw new McpException(McpErrorCodes.InvalidParams, where + "position is required for a panel: main (main disconnect), feeder1 or feeder2 (the upstream breaker on the panel's first / second feeder).",
                        new JObject { ["kind"] = "MissingField", ["field"] = "position" });
                // The prefix is passed on so that ParsePosition's errors name the item.
                var pos = BreakerCurveService.ParsePosition(positionArg, where);
                // A single id is wrapped in an array so that both forms share one loop.
                foreach (var id in panelId.HasValue ? (IEnumerable<long>)new[] { panelId.Value } : panelIds)
                    list.Add(new BreakerCurveService.Edit { Id = id, IsPanel = true, Position = pos });
            }
            else
            {
                if (!string.IsNullOrEmpty(positionArg))
                    throw new McpException(McpErrorCodes.InvalidParams, where + "position applies to panels; a device has one breaker.",
                        new JObject { ["kind"] = "BadArgument" });
                foreach (var id in instanceId.HasValue ? (IEnumerable<long>)new[] { instanceId.Value } : instanceIds)
                    list.Add(new BreakerCurveService.Edit { Id = id, IsPanel = false, Position = BreakerCurvePosition.Device });
            }
            return list;
        }

        /// <summary>
        /// Folds the `breaker` selection / `clear` onto one target.
        /// </summary>
        private static BreakerCurveService.Edit WithBreaker(BreakerCurveService.Edit e, JObject o, string where)
        {
            // clear defaults to false when absent.
            bool clear = (bool?)o["clear"] ?? false;
            var breaker = o["breaker"] as JObject;
            // A breaker that is present but not an object, such as a string, gets its own BadType
            // error, separate from the missing case below.
            if (o["breaker"] != null && breaker == null)
                throw new McpException(McpErrorCodes.InvalidParams, where + "breaker must be an object { leaf, ltDelay?, stPickup?, stDelay?, i2t?, instPickup? }.",
                    new JObject { ["kind"] = "BadType", ["field"] = "breaker" });
            if (clear && breaker != null)
                throw new McpException(McpErrorCodes.InvalidParams, where + "pass `breaker` (select one) or clear:true (remove the selection), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            // An empty breaker {} counts as missing. With clear:true, breaker is known to be null
            // at this point.
            if (!clear && (breaker == null || !breaker.Properties().Any()))
                throw new McpException(McpErrorCodes.InvalidParams, where + "`breaker` is required (or clear:true to remove the selection).",
                    new JObject { ["kind"] = "MissingField", ["field"] = "breaker" });
            // Breaker is null whenever Clear is true, and non-empty otherwise.
            e.Breaker = breaker;
            e.Clear = clear;
            return e;
        }
    }
}
