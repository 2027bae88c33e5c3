/*
 * Handles match_labels. It checks that a source id and at least one target id are given. Then, on
 * the Revit thread, it resolves each id to a one-line item and requires every target to be the
 * same kind as the source, symbol or feeder segment, and on the source's view. All checks finish
 * before the write starts, so one bad target rejects the whole request. Inside the write, labels
 * are copied target by target, and the label ids each target now has are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// op 'match_labels' — copy the label set of one one-line item (source) onto several others (targets)
    /// of the same kind on the same view.
    /// </summary>
    internal static class MatchOneLineLabelsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long sourceId = args?.Value<long?>("sourceId")
                            ?? throw new McpException(JsonRpcError.InvalidParams, "sourceId is required.");
            // The id list reader may give null. Both null and empty lists are rejected.
            List<long> targetIds = ArgParse.ReadIdList(args["targetIds"]);
            if (targetIds == null || targetIds.Count == 0)
                throw new McpException(JsonRpcError.InvalidParams, "targetIds is required (at least one).");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                var source = ResolveItem(doc, sourceId, "sourceId");
                // Duplicates collapse and the source id is dropped. For example, targets [7, 7, 3]
                // with source 3 become [7]. If only the source id was given, the list ends up
                // empty and no labels change.
                List<OneLineViewShared.Item> targets = targetIds.Distinct().Where(id => id != sourceId)
                    .Select(id => ResolveItem(doc, id, "targetIds entry")).ToList();
                foreach (OneLineViewShared.Item t in targets)
                {
                    if (t.IsSymbol != source.IsSymbol)
                        throw new McpException(JsonRpcError.InvalidParams,
                            $"Target {t.Fi.Id.GetIdValue()} is a {(t.IsSymbol ? "symbol" : "feeder segment")} but the " +
                            $"source is a {(source.IsSymbol ? "symbol" : "feeder segment")}; labels match between " +
                            "items of the same kind.",
                            new JObject { ["kind"] = "KindMismatch" });
                    // Compares owner views, so items on different views are rejected even when
                    // they are the same kind.
                    if (t.Fi.OwnerViewId != source.Fi.OwnerViewId)
                        throw new McpException(JsonRpcError.InvalidParams,
                            $"Target {t.Fi.Id.GetIdValue()} is on a different view from the source.",
                            new JObject { ["kind"] = "DifferentView" });
                }

                return OneLineEditShared.Write(uidoc, "Match Labels (MCP)", () =>
                {
                    var results = new JArray();
                    foreach (OneLineViewShared.Item target in targets)
                    {
                        // The label ids are read after the match, so they show the target's labels
                        // after copying.
                        OneLineDiagram.MatchLabels(source.Fi, target.Fi);
                        results.Add(new JObject
                        {
                            ["targetId"] = target.Fi.Id.GetIdValue(),
                            ["labelIds"] = OneLineViewShared.TagIds(target.Fi)
                        });
                    }
                    return new JObject
                    {
                        ["sourceId"] = sourceId,
                        ["sourceLabelCount"] = OneLineViewShared.TagIds(source.Fi).Count,
                        ["targets"] = results
                    };
                });
            });
        }

        /// <summary>
        /// Turns an id into a classified one-line item. A missing element gets kind NotFound. Any
        /// element that is not a FamilyInstance, or that Classify returns null for, gets kind
        /// NotAOneLineSymbol. Both use the NotFound error code.
        /// </summary>
        private static OneLineViewShared.Item ResolveItem(Document doc, long id, string field)
        {
            Element element = doc.GetElement(id.MakeElementId());
            if (element == null)
                throw new McpException(McpErrorCodes.NotFound, $"{field} {id} not found.",
                    new JObject { ["kind"] = "NotFound" });
            var fi = element as FamilyInstance;
            OneLineViewShared.Item item = fi != null ? OneLineViewShared.Classify(fi) : null;
            if (item == null)
                throw new McpException(McpErrorCodes.NotFound,
                    $"{field} {id} is not a one-line symbol or feeder segment.",
                    new JObject { ["kind"] = "NotAOneLineSymbol" });
            return item;
        }
    }
}
