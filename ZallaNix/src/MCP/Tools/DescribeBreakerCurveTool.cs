/*
 * Checks the describe_breaker_curve arguments and builds a BreakerCurveService.DescribeRequest
 * from them, then calls BreakerCurveService.Describe inside RevitDispatcher.RunAsync. The single
 * and list selectors for panels and devices are merged into the request's PanelIds and
 * InstanceIds. Position is parsed only when a panel is named, and the catalog options leafId,
 * search and maxResults are accepted only with detail 'edit'.
 */
using System;
using System.Threading.Tasks;
using ZallaNix.Electrical;
using ZallaNix.MCP.BreakerCurve;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `describe_breaker_curve` — reads the breaker curve data of a panel's main / feeder
    /// breakers or of a device's own breaker. With detail:'edit' it also returns the breaker
    /// catalog, which leafId, search and maxResults narrow.
    /// This tool only reads. `set_breaker_curve` is the matching write.
    /// </summary>
    internal static class DescribeBreakerCurveTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            var req = new BreakerCurveService.DescribeRequest();

            // The selectors are checked here, so a malformed or ambiguous input never
            // reaches the document.
            var panelId = (long?)args?["panelId"];
            // Presence of the list is judged by Count, so an absent panelIds and an empty one are
            // treated alike.
            var panelIds = ArgParse.ReadIdList(args?["panelIds"]);
            var instanceId = (long?)args?["instanceId"];
            var instanceIds = ArgParse.ReadIdList(args?["instanceIds"]);
            if (panelId.HasValue && panelIds.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams, "Pass panelId (one panel) or panelIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            if (instanceId.HasValue && instanceIds.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams, "Pass instanceId (one device) or instanceIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            // Panels and devices may both be named in one request. For example, panelId 5 with
            // instanceIds [7,8] gives PanelIds [5] and InstanceIds [7,8].
            if (panelId.HasValue) req.PanelIds.Add(panelId.Value); else req.PanelIds.AddRange(panelIds);
            if (instanceId.HasValue) req.InstanceIds.Add(instanceId.Value); else req.InstanceIds.AddRange(instanceIds);
            if (req.PanelIds.Count == 0 && req.InstanceIds.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "panelId / panelIds (a panel's main or feeder breakers) or instanceId / instanceIds (a device's own breaker) is required.",
                    new JObject { ["kind"] = "MissingField" });

            var positionArg = (string)args?["position"];
            // One position applies to every panel in the request. The empty string passed to
            // ParsePosition is the error prefix, since this is a top-level argument.
            if (!string.IsNullOrEmpty(positionArg))
            {
                if (req.PanelIds.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "position applies to panels (panelId / panelIds); a device has one breaker.",
                        new JObject { ["kind"] = "BadArgument" });
                req.Position = BreakerCurveService.ParsePosition(positionArg, "");
            }

            // Defaults to "standard". The value is trimmed and lower-cased, so " Edit " is
            // accepted as "edit".
            var detail = ((string)args?["detail"] ?? "standard").Trim().ToLowerInvariant();
            if (detail != "standard" && detail != "edit")
                throw new McpException(McpErrorCodes.InvalidParams, "Unknown detail '" + detail + "'. Use 'standard' (default) or 'edit'.",
                    new JObject { ["kind"] = "BadValue" });
            req.Edit = detail == "edit";

            req.LeafId = (int?)args?["leafId"];
            req.Search = (string)args?["search"];
            // Catalog options without detail 'edit' are rejected, not silently ignored. For
            // maxResults only the key's presence is tested, not its value.
            if (!req.Edit && (req.LeafId.HasValue || !string.IsNullOrWhiteSpace(req.Search)
                || args?["maxResults"] != null))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "leafId, search and maxResults shape the breaker catalog, which only detail:'edit' returns. Add detail:'edit'.",
                    new JObject { ["kind"] = "BadArgument" });
            // This read runs in standard mode too. There maxResults is known to be absent, so the
            // default of 50 applies.
            req.MaxResults = ArgParse.ReadMaxResults(args, 50);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var ui = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(ui);
                return BreakerCurveService.Describe(ui, req);
            });
        }
    }
}
