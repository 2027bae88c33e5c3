/*
 * Checks the JSON arguments for two label edits on a one-line diagram, then runs the Revit work
 * through RevitDispatcher against a resolved, configured document. Argument-shape errors are
 * thrown before dispatch, so they fail without touching the model. Inside, ResolveLabel finds the
 * tag and the first tagged element that OneLineViewShared.Classify accepts. Each edit opens its
 * own Transaction inside OneLineEditShared.Write and finishes with OneLineEditShared.Commit.
 * LabelJson then builds the reply from the tag as it stands after that commit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Text labels on a one-line diagram: moving a label and adding a label authored like an existing one.
    /// A label is a tag on the view (category OST_DetailComponentTags) whose tagged element is a one-line
    /// symbol or feeder segment.
    /// </summary>
    internal static class OneLineLabelTools
    {
        /// <summary>
        /// Move: either a translation ("offset") or a new head position ("location"). Leader elbows and
        /// free leader ends move along with the head.
        /// </summary>
        public static Task<JToken> MoveAsync(JObject args)
        {
            // A null args object falls through to the same InvalidParams error as a missing
            // labelId.
            var labelId = args?.Value<long?>("labelId")
                          ?? throw new McpException(McpErrorCodes.InvalidParams, "labelId is required.");
            var hasOffset = args["offset"] is JObject;
            var hasLocation = args["location"] is JObject;
            // Equality rejects both the case where both are given and the case where neither is.
            // Each must be a JSON object, so a scalar offset counts as absent.
            if (hasOffset == hasLocation)
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Provide exactly one of offset {x,y} (a translation) or location {x,y} (the new label head position), in the document's length unit.");
            }
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(target);
                var doc = target.Document;
                var (tag, host) = ResolveLabel(doc, labelId);

                var before = tag.TagHeadPosition;
                // Both inputs become one translation, so the head and the leader points shift by
                // the same amount. With location it is the new head minus the old one: head (10,5)
                // and location (12,5) give (2,0).
                var translation = hasOffset ? ArgParse.ReadPoint(args["offset"], "offset") : ArgParse.ReadPoint(args["location"], "location") - before;
                // Zeroing Z keeps the shift in X and Y only, whatever Z the points carry.
                translation = new XYZ(translation.X, translation.Y, 0);

                return OneLineEditShared.Write(target, "Move Label (MCP)", () =>
                {
                    using (var tx = new Transaction(doc, "Move label"))
                    {
                        tx.Start();
                        // A tag without a leader gets an empty list, so only its head moves.
                        var references = tag.HasLeader ? tag.GetTaggedReferences() : new List<Reference>();
                        foreach (var reference in references)
                        {
                            // Elbows and free leader ends get the same translation as the head,
                            // which keeps the leader's shape. Leader ends are moved only when the
                            // end condition is Free.
                            if (tag.HasLeaderElbow(reference)) tag.SetLeaderElbow(reference, tag.GetLeaderElbow(reference) + translation);
                            if (tag.LeaderEndCondition == LeaderEndCondition.Free) tag.SetLeaderEnd(reference, tag.GetLeaderEnd(reference) + translation);
                        }
                        // before was captured outside the transaction, so on the location path
                        // this lands exactly on the requested point.
                        tag.TagHeadPosition = before + translation;
                        OneLineEditShared.Commit(tx);
                    }
                    // The host id comes from ResolveLabel. The prior head is added so the caller
                    // can see where the label was.
                    var moved = LabelJson(tag, host.Fi.Id.GetIdValue());
                    moved["before"] = McpGeom.Point2D(before);
                    return moved;
                });
            });
        }

        /// <summary>Add: exactly one of tagTypeId or copyFromLabelId; the stored OCP label setting comes along on the copy-from path.</summary>
        public static Task<JToken> AddAsync(JObject args)
        {
            // hostId is only checked here for presence. Whether it is a one-line symbol or segment
            // is checked against the model after dispatch.
            var hostId = args?.Value<long?>("hostId")
                         ?? throw new McpException(McpErrorCodes.InvalidParams, "hostId is required (a symbolId or segmentId).");
            var typeId = args.Value<long?>("tagTypeId");
            var copyFrom = args.Value<long?>("copyFromLabelId");
            if ((typeId.HasValue) == (copyFrom.HasValue))
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Provide exactly one of tagTypeId (a Detail Item Tags type: list_family_symbols category OST_DetailComponentTags) or copyFromLabelId (an existing label whose type and settings to copy).");
            }
            // Unlike move, add takes only an absolute head position.
            if (!(args["location"] is JObject))
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    "location {x,y} is required (the label head, in the document's length unit).");
            }
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(target);
                var doc = target.Document;
                var at = ArgParse.ReadPoint(args["location"], "location");

                // An id that is missing, or is not a FamilyInstance, is passed to Classify as
                // null. If Classify returns null, the call is rejected as NotFound.
                var host = OneLineViewShared.Classify(doc.GetElement(hostId.MakeElementId()) as FamilyInstance);
                if (host == null)
                {
                    throw new McpException(McpErrorCodes.NotFound,
                        $"hostId {hostId} is not a one-line symbol or feeder segment.",
                        new JObject { ["kind"] = "NotAOneLineSymbol" });
                }
                IndependentTag template = null;
                ElementId tagType;
                if (copyFrom.HasValue)
                {
                    // The template must itself be a one-line label, since ResolveLabel throws
                    // otherwise. Its type becomes the new tag's type, and it is passed on to
                    // CreateTag.
                    template = ResolveLabel(doc, copyFrom.Value).Tag;
                    tagType = template.GetTypeId();
                }
                else
                {
                    var symbol = doc.GetElement(typeId.Value.MakeElementId()) as FamilySymbol;
                    // A missing id, a non-FamilySymbol element, or a type outside the Detail Item
                    // Tags category is rejected before any transaction starts.
                    if (symbol?.Category == null
                        || symbol.Category.Id.GetIdValue() != (long)BuiltInCategory.OST_DetailComponentTags)
                    {
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"tagTypeId {typeId} is not a Detail Item Tags type (list_family_symbols category OST_DetailComponentTags).",
                            new JObject { ["kind"] = "NotATagType" });
                    }
                    tagType = symbol.Id;
                }

                return OneLineEditShared.Write(target, "Add Label (MCP)", () =>
                {
                    IndependentTag tag;
                    using (var tx = new Transaction(doc, "Add label"))
                    {
                        tx.Start();
                        // The tag goes into the host's owner view, at the given X and Y with Z 0.
                        // If this throws, the transaction is left uncommitted, and disposing a
                        // started Revit Transaction rolls it back.
                        tag = OneLineDiagram.CreateTag(doc, host.Fi.OwnerViewId, host.Fi, tagType, new XYZ(at.X, at.Y, 0), template);
                        if (tag == null)
                        {
                            throw new McpException(McpErrorCodes.StateConflict,
                                $"Revit would not place a tag of that type on {hostId} (the tag's category must be Detail Items).",
                                new JObject { ["kind"] = "TagFailed" });
                        }
                        // The OCP flag is copied only when the template's stored value is true. It
                        // is written to the new tag's label info and saved inside the open
                        // transaction, so it commits with the tag.
                        if (template != null && ElementInfo.GetElementInfoReadOnly(template).GetBool("bOCPLabel"))
                        {
                            var info = ElementInfo.GetOneLineLabelInfo(tag);
                            info.SetBool("bOCPLabel", true);
                            info.SaveDuringTransaction();
                        }
                        OneLineEditShared.Commit(tx);
                    }
                    return LabelJson(tag, hostId);
                });
            });
        }

        /// <summary>Resolve a label id to its tag + one-line host metadata; null host throws NotAOneLineLabel.</summary>
        private static (IndependentTag Tag, OneLineViewShared.Item Host) ResolveLabel(Document doc, long id)
        {
            // Any element that is not an IndependentTag, including a missing id, is reported as
            // NotALabel.
            var tag = doc.GetElement(id.MakeElementId()) as IndependentTag
                      ?? throw new McpException(McpErrorCodes.NotFound,
                          $"labelId {id} is not a tag (describe_one_line_view labelIds).",
                          new JObject { ["kind"] = "NotALabel" });
            OneLineViewShared.Item host = null;
            // For a tag on several elements, the first tagged element that Classify accepts
            // becomes the host, and the rest are ignored.
            foreach (var identifier in tag.GetTaggedLocalElementIds())
            {
                host = OneLineViewShared.Classify(doc.GetElement(identifier) as FamilyInstance);
                if (host != null) break;
            }
            // This is reached when the tag references no local elements or none of them classify.
            if (host == null)
            {
                throw new McpException(McpErrorCodes.NotFound,
                    $"labelId {id} does not tag a one-line symbol or feeder segment.",
                    new JObject { ["kind"] = "NotAOneLineLabel" });
            }
            return (tag, host);
        }

        /// <summary>
        /// tagType is "FamilyName : TypeName", or null when the type element is not a FamilySymbol.
        /// </summary>
        private static JObject LabelJson(IndependentTag tag, long hostId) => new JObject
        {
            ["labelId"] = tag.Id.GetIdValue(),
            ["hostId"] = hostId,
            ["tagTypeId"] = tag.GetTypeId().GetIdValue(),
            ["tagType"] = McpJson.StrOrNull(() =>
            {
                var symbol = tag.Document.GetElement(tag.GetTypeId()) as FamilySymbol;
                return symbol != null ? symbol.FamilyName + " : " + symbol.Name : null;
            }),
            ["head"] = McpGeom.Point2D(tag.TagHeadPosition),
        };
    }
}
