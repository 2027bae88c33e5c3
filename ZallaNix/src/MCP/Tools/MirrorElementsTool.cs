/*
 * Mirrors the resolved elements of the target document across a plane built from a caller point
 * and a normalised normal, either moving them in place or creating mirrored copies. Arguments are
 * checked before any document work is scheduled. Inside the dispatched callback the document is
 * resolved, found ids are split from unfound ones, and family parameters are snapshotted. The
 * mirror then runs in one transaction wrapped in a transaction group, and any exception rolls the
 * group back. The JSON result reports counts and the plane, then either new ids paired with their
 * sources or the moved elements' locations, followed by family-parameter changes and write-scope
 * warnings.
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
    /// <c>mirror_elements</c>: mirror elements across an explicit plane.
    /// <para>
    /// The plane is a single point + normal (normalised here), passed straight into
    /// <see cref="Plane.CreateByNormalAndOrigin"/> — there is no
    /// geometry-dependent "which plane?" inference here.
    /// </para>
    /// </summary>
    internal static class MirrorElementsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(JsonRpcCodes.InvalidParams, "request is required.");

            // Duplicates are dropped so each source is mirrored once and requestedCount counts
            // distinct ids; for example, [5, 5, 7] gives 2.
            List<long> requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();
            XYZ planeOrigin = ArgParse.ReadPoint(args["planeOrigin"] as JObject, "planeOrigin", required: true)!;
            XYZ rawNormal = ArgParse.ReadVector(args["planeNormal"] as JObject, "planeNormal", required: true, allowZero: false)!;
            // Normalize divides by the length, so a normal shorter than 1e-9 is refused here
            // rather than turned into an undefined plane.
            if (rawNormal.GetLength() < 1e-9)
                throw new McpException(JsonRpcCodes.InvalidParams, "planeNormal must be a non-zero vector.");
            // The reported planeNormal is therefore unit length; for example, (0, 0, 2) becomes
            // (0, 0, 1).
            XYZ planeNormal = rawNormal.Normalize();

            // A missing or null mirrorCopies means mirroring in place: the originals move and no
            // new elements are created.
            bool mirrorCopies = args.Value<bool?>("mirrorCopies") ?? false;

            // Everything that touches the document runs inside this callback, so argument errors
            // above are thrown before it is scheduled.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uiDoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uiDoc.Document;

                // Unknown ids are collected and reported instead of failing the call; the call
                // fails with kind NoElements only when none of them resolve.
                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out List<ElementId> foundIds, out List<long> notFoundIds);
                if (foundIds.Count == 0)
                {
                    throw new McpException(JsonRpcCodes.InvalidParams,
                        "None of the requested elementIds resolved in the target document; nothing to mirror.",
                        new JObject { ["kind"] = "NoElements" });
                }

                List<ElementId> newIds;

                // Snapshot family parameters BEFORE the transaction opens so
                // changes caused by the mirror can be reported afterwards.
                var paramSnapshot = TransformHelpers.FamilyParameterSnapshot(doc);

                // Write-capable MCP path.
                McpWriteScope writeScope;
                using (writeScope = new McpWriteScope(uiapp))
                using (var group = new TransactionGroup(doc, "Mirror elements"))
                {
                    group.Start();
                    try
                    {
                        using (var txn = new Transaction(doc, "Mirror elements"))
                        {
                            txn.Start();
                            var plane = Plane.CreateByNormalAndOrigin(planeNormal, planeOrigin);
                            IList<ElementId>? returned = ElementTransformUtils.MirrorElements(doc, foundIds, plane, mirrorCopies);
                            // A null return is treated as an empty list, so the counts and pairing
                            // below stay valid.
                            newIds = returned != null ? returned.ToList() : new List<ElementId>();
                            // Regenerate inside the transaction so any resulting
                            // Revit element error is actually observable and
                            // rollback-capable before the scope evaluates it.
                            doc.Regenerate();
                            writeScope.Commit(txn, "Mirror elements");
                        }

                        // Assimilate merges the inner transaction into the group, so the mirror
                        // appears as a single undo step.
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        // Rollback errors are swallowed so the original McpException reaches the
                        // caller unchanged.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        // Any other exception is wrapped as a ServerError with kind
                        // RevitApiFailed, carrying the attempted count and the underlying message.
                        throw new McpException(JsonRpcCodes.ServerError,
                            $"Mirror failed; no elements were mirrored (rolled back). Attempted {foundIds.Count} element(s): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                var payload = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["sourceCount"] = foundIds.Count,
                    ["mirrorCopies"] = mirrorCopies,
                    ["planeOrigin"] = TransformHelpers.Pt(planeOrigin),
                    ["planeNormal"] = McpGeom.Direction(planeNormal),
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFoundIds),
                };

                // The result shape depends on the mode: copies report new ids and pairing, while
                // in-place mirrors report each original's new location.
                if (mirrorCopies)
                {
                    payload["createdCount"] = newIds.Count;
                    // paired is false when fewer ids came back than there were sources; for
                    // example, 3 sources and 2 returned ids.
                    payload["paired"] = newIds.Count == foundIds.Count;
                    payload["copies"] = TransformHelpers.PairCopies(doc, foundIds, newIds);
                    payload["newElementIds"] = TransformHelpers.ToArray(newIds.Select(i => i.GetIdValue()));
                }
                else
                {
                    var elements = new JArray();
                    foreach (ElementId id in foundIds)
                    {
                        var entry = new JObject { ["elementId"] = id.GetIdValue() };
                        // The location is read after the transaction has committed, so it reflects
                        // the mirrored position.
                        entry.Merge(TransformHelpers.DescribeLocation(doc.GetElement(id)));
                        elements.Add(entry);
                    }
                    payload["elements"] = elements;
                }
                // Compares against the snapshot taken before the transaction, so family parameters
                // changed by the mirror are reported.
                TransformHelpers.AttachFamilyParameterChanges(payload, paramSnapshot, doc);
                writeScope.AttachWarnings(payload);
                return payload;
            });
        }
    }
}
