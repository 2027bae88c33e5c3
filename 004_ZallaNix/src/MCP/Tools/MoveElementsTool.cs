/*
 * Moves the requested elements by one vector inside a transaction group, then checks where each
 * one landed. Resolved ids are split into one-line devices, which go to
 * OneLineEquipmentMoveRouting, and the rest. For the rest, the host binding decides whether the
 * full vector or only its in-plane part is applied. A face-hosted element that the vector would
 * lift off its face blocks the whole call before anything changes. Positions, lines and family
 * parameters are snapshotted before the transaction and compared after it, so the response reports
 * per-element results, elements that ended up elsewhere and parameter changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// move_elements — translate elements by a vector.
    ///
    /// Face-hosted elements are moved by the part of the translation that lies in their host face. If any
    /// of them would be pushed off that face, the whole call is refused unless allowOffHostTranslation is
    /// set. One-line devices are moved through the one-line equipment routing instead of a geometric move.
    /// Afterwards every element's position is read back, and those that did not land where the translation
    /// sent them are reported.
    /// </summary>
    internal static class MoveElementsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpJsonRpc.ErrInvalidParams, "request is required.");

            // Duplicates are dropped so each element is moved once, and requestedCount counts only
            // the distinct ids.
            var requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();
            // allowZero accepts a zero vector, which runs the whole pipeline and moves nothing.
            var translation = ArgParse.ReadVector(args["translation"] as JObject, "translation",
                allowZero: true, required: true);
            var allowOffHost = args.Value<bool?>("allowOffHostTranslation") ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.ResolveAny(uiapp, args);
                var doc = uidoc.Document;

                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out var foundIds, out var notFound);
                // If no id resolves, this is an error rather than an empty response.
                if (foundIds.Count == 0)
                    throw new McpException(McpJsonRpc.ErrInvalidParams,
                        "None of the requested elementIds resolved in the target document; nothing to move.",
                        new JObject { ["kind"] = "NoElements" });

                var toMove = foundIds;
                var equipmentMove = new List<ElementId>();
                // One-line routing is considered only when TryEnsureDmConfigured succeeds.
                // Otherwise every found id takes the geometric path.
                if (DocumentTarget.TryEnsureDmConfigured(uidoc))
                {
                    equipmentMove = toMove
                        .Where(id => OneLineEquipmentMoveRouting.IsOneLineDevice(doc, id)).ToList();
                    // Afterwards toMove and equipmentMove share no id, so no element is moved by
                    // both paths.
                    toMove = toMove.Where(id => !equipmentMove.Contains(id)).ToList();
                }

                var warnings = new List<string>();
                var hosts = new Dictionary<long, TransformHelpers.HostBinding>();

                // Face-hosted devices: the part of the translation that slides them along their face, and
                // the distance the rest would take them off it.
                var planeMove = new Dictionary<long, XYZ>();
                var offFaceDistance = new Dictionary<long, double>();   // signed, along the face normal
                var blocked = new JArray();
                // This holds the largest absolute off-face distance among blocked elements, used
                // in the error message. For example, offsets of -0.3 and 0.2 give 0.3.
                double worstOff = 0;
                foreach (var id in toMove)
                {
                    var binding = TransformHelpers.HostBindingOf(doc.GetElement(id));
                    // A binding is kept for every geometric element so its host details can be
                    // merged into the per-element report later.
                    hosts[id.GetIdValue()] = binding;

                    if (binding.IsHosted && !binding.IsFaceHosted)
                        warnings.Add(
                            $"Element {id.GetIdValue()} is hosted (host " +
                            $"{(binding.HostId?.ToString() ?? "unknown")}) but not " +
                            $"FACE-hosted, so its host plane cannot be derived and the translation was applied " +
                            $"in full. Check afterwards that it is still mounted where you expect.");

                    if (binding.IsFaceHosted && binding.FaceNormal == null)
                        warnings.Add(
                            $"Element {id.GetIdValue()} is face-hosted but its work-plane normal could not be read, so the " +
                            $"translation was applied in full and may have moved it off its host face. Verify it in Revit.");

                    // With allowOffHostTranslation set, no element enters planeMove, so every
                    // element, face-hosted or not, receives the full vector.
                    if (!binding.Constrains || allowOffHost) continue;

                    var inPlane = TransformHelpers.ProjectOntoHostPlane(translation, binding.FaceNormal!,
                        out var off);
                    // The in-plane part is recorded even when the off-face part is within
                    // tolerance. Such an element still moves by the in-plane part only and is left
                    // out of the full-translation set.
                    planeMove[id.GetIdValue()] = inPlane;
                    offFaceDistance[id.GetIdValue()] = off;

                    // Off-face distances up to 0.001 are treated as zero and do not block the
                    // move.
                    if (Math.Abs(off) <= 0.001) continue;

                    worstOff = Math.Max(worstOff, Math.Abs(off));
                    var entry = new JObject
                    {
                        ["elementId"] = id.GetIdValue(),
                        ["offHostDistance"] = McpGeom.Len(off), // signed
                        ["translationInPlane"] = TransformHelpers.Pt(inPlane),
                    };
                    entry.Merge(TransformHelpers.HostJson(binding));
                    blocked.Add(entry);
                }

                // This is thrown before any transaction starts, so one blocked element leaves the
                // document untouched. The error data lists every blocked element with its host
                // data.
                if (blocked.Count > 0)
                    throw new McpException(McpJsonRpc.ErrInvalidParams,
                        $"{blocked.Count} of {toMove.Count} element(s) are FACE-HOSTED and this translation would " +
                        $"push them off their host face by up to {McpUnits.Inv(McpGeom.Len(worstOff))} {McpUnits.LengthSymbol}. Revit carries the host binding through " +
                        $"a translate without re-checking it, so that move does not fail — it leaves the device hosted to " +
                        $"the face it started on with its geometry somewhere else, which then has to be repaired by hand. " +
                        $"NOTHING was moved. Each blocked element reports translationInPlane, the part of your vector that " +
                        $"slides it along its own host face: re-send that to slide the device. To change its standoff from " +
                        $"the host on purpose, pass allowOffHostTranslation=true. " +
                        $"TO PUT A DEVICE ON A DIFFERENT HOST there are two routes, and the count and the device decide " +
                        $"which: for MANY simple devices, re-place them with insert_family_instance against the new host — " +
                        $"Revit exposes no API to reassign an existing instance's host, so that is a delete + re-insert, and " +
                        $"the element id changes, taking the device off its circuit, out of panel schedules and away from any " +
                        $"tag pointing at it. For a FEW devices, or anything costly to re-create such as a panel, do not " +
                        $"re-place it: ask the user to re-host it by hand in Revit — select the device and use Pick New Work " +
                        $"Plane on the Modify tab — which the UI can do even though the API cannot, and which keeps the same " +
                        $"element and with it its circuiting, schedule entries and tags.",
                        new JObject { ["kind"] = "OffHostTranslation", ["elements"] = blocked });

                // Everything that is not face-constrained takes the full translation.
                var full = toMove.Where(id => !planeMove.ContainsKey(id.GetIdValue())).ToList();

                // Taken before the move so that family parameter changes can be reported afterwards.
                var family = TransformHelpers.FamilyParameterSnapshot(doc);

                // Positions read before the move, compared with those read after it.
                var before = toMove.ToDictionary(id => id.GetIdValue(),
                    id => TransformHelpers.ProbePosition(doc.GetElement(id)));
                // Line snapshots let the readback accept a line-based element whose probed point
                // shifted along its own line.
                var lines = toMove.ToDictionary(id => id.GetIdValue(),
                    id => TransformHelpers.ProbeLine(doc.GetElement(id)));

                McpWriteScope scope;
                // scope is declared outside the using so it is still in reach for AttachWarnings
                // at the end.
                using (scope = new McpWriteScope(uiapp, 1))
                {
                    using (var group = new TransactionGroup(doc, "Move elements"))
                    {
                        group.Start();
                        try
                        {
                            // When every found element is a one-line device, no geometric
                            // transaction is opened.
                            if (toMove.Count > 0)
                            {
                                using var t = new Transaction(doc, "Move elements");
                                t.Start();
                                if (full.Count > 0)
                                    ElementTransformUtils.MoveElements(doc, full, translation);

                                // Face-hosted devices move by the in-plane part of the translation only.
                                foreach (var kv in planeMove)
                                {
                                    // An in-plane part shorter than 0.001 is not applied. The
                                    // element stays put, yet it is still checked against that
                                    // small expected shift.
                                    if (kv.Value.GetLength() < 0.001) continue;
                                    ElementTransformUtils.MoveElement(doc,
                                        kv.Key.MakeElementId(), kv.Value);
                                }

                                // Regenerate so the positions read back below are current.
                                doc.Regenerate();

                                scope.Commit(t, "Move elements");
                            }

                            // The equipment routing runs after the geometric transaction but
                            // inside the same group. An exception from it therefore rolls back the
                            // geometric move too.
                            if (equipmentMove.Count > 0)
                                OneLineEquipmentMoveRouting.MoveDevices(uidoc, equipmentMove, translation);

                            group.Assimilate();
                        }
                        catch (McpException) { try { group.RollBack(); } catch {} throw; }
                        catch (Exception ex)
                        {
                            try { group.RollBack(); } catch {}
                            // The attempted count is foundIds, which covers both geometric
                            // elements and one-line devices.
                            throw new McpException(-32000,
                                $"Move failed; no elements were moved (rolled back). " +
                                $"Attempted {foundIds.Count} element(s): {ex.Message}",
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }

                // Elements that did not end up where the translation sent them — compared against the
                // in-plane part for face-hosted ones, and against the full translation for the rest.
                var shouldHaveMoved = new List<long>();
                var elements = new JArray();
                // Report entries cover every found element, including one-line devices.
                foreach (var id in foundIds)
                {
                    var entry = new JObject { ["elementId"] = id.GetIdValue() };
                    entry["movedVia"] = equipmentMove.Contains(id) ? "equipmentMove" : "geometric";
                    if (planeMove.TryGetValue(id.GetIdValue(), out var applied))
                    {
                        entry["hostConstrained"] = true;
                        entry["translationApplied"] = TransformHelpers.Pt(applied);
                        entry["offHostDiscarded"] =
                            McpGeom.Len(offFaceDistance.TryGetValue(id.GetIdValue(), out var o) ? o : 0);
                        if (hosts.TryGetValue(id.GetIdValue(), out var b)) entry.Merge(TransformHelpers.HostJson(b));
                    }
                    else entry["hostConstrained"] = false;
                    entry.Merge(TransformHelpers.DescribeLocation(doc.GetElement(id)));

                    // Only elements in toMove have a before snapshot. One-line devices, and
                    // elements whose position could not be probed, are never flagged as missed.
                    if (before.TryGetValue(id.GetIdValue(), out var start) && start != null)
                    {
                        var now = TransformHelpers.ProbePosition(doc.GetElement(id));
                        var expected = planeMove.TryGetValue(id.GetIdValue(), out var ip) ? ip : translation;
                        // An element is missed when its measured displacement differs from the
                        // expected vector by more than 0.0001. A position that cannot be read
                        // afterwards counts as moved.
                        var missed = now != null && (now - start).DistanceTo(expected) > 0.0001;
                        // A line-based element is checked against its original line instead of a single point.
                        if (missed && lines.TryGetValue(id.GetIdValue(), out var line) && line != null)
                            missed = line.Distance(now - expected) > 0.0001;
                        if (missed)
                        {
                            entry["notMovedAsRequested"] = true;
                            entry["actualTranslation"] = TransformHelpers.Pt(now - start);
                            shouldHaveMoved.Add(id.GetIdValue());
                        }
                    }
                    elements.Add(entry);
                }

                if (shouldHaveMoved.Count > 0)
                    warnings.Add(
                        $"{shouldHaveMoved.Count} element(s) did not end up where the translation sent them " +
                        $"({string.Join(", ", shouldHaveMoved)}; see actualTranslation). Revit pulls an element that is aligned and locked " +
                        $"to a reference plane, or held by a dimension, back to it on regenerate without reporting an error. " +
                        $"In a family, move the reference plane it is locked to (or change the parameter that places that plane) instead.");

                // movedCount subtracts only the flagged elements from foundIds, so one-line
                // devices count as moved once the routing returns without error.
                var response = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["movedCount"] = foundIds.Count - shouldHaveMoved.Count,
                    ["equipmentMovedCount"] = equipmentMove.Count,
                    ["hostConstrainedCount"] = planeMove.Count,
                    ["translation"] = TransformHelpers.Pt(translation),
                    ["elements"] = elements,
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFound),
                };
                if (warnings.Count > 0)
                    response["warnings"] = new JArray(warnings.Cast<object>().ToArray());

                // The pre-move family snapshot is passed in with the current document so that
                // parameter changes caused by the move can be added to the response.
                TransformHelpers.AttachFamilyParameterChanges(response, family, doc);

                // Write-scope warnings are attached after the tool's own warnings list has been
                // set.
                scope.AttachWarnings(response);

                return response;
            });
        }
    }
}
