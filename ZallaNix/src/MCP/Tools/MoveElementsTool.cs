/*
 * Translates elements by a vector inside one transaction group while keeping constrained
 * face-hosted devices on their host face. When TryEnsureDmConfigured succeeds, one-line devices
 * are split off and moved by OneLineEquipmentMoveRouting after the geometric move, inside the same
 * group. For each remaining element it reads the host binding. Constrained elements get the vector
 * projected onto their host plane, and if any projection discards more than 0.001 the whole
 * request is refused before anything changes. After the commit, it compares each element's probed
 * position with the one captured beforehand and flags elements that did not land where requested.
 * It also attaches family parameter changes and warnings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    internal static class MoveElementsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);
            // Duplicate ids are removed here, so requestedCount counts distinct ids.
            var requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();
            // allowZero lets a zero translation through.
            var translation = ArgParse.ReadVector(args["translation"] as JObject, "translation", required: true, allowZero: true);
            bool allowOffHost = args.Value<bool?>("allowOffHostTranslation") ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var target = DocumentTarget.ResolveAny(uiapp, args);
                var doc = target.Document;
                // Unlike a delete, a request where no id resolves is an error rather than an empty
                // result.
                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out var validIds, out var notFound);
                if (validIds.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams, "None of the requested elementIds resolved in the target document; nothing to move.",
                        new JObject { ["kind"] = "NoElements" });

                var moveIds = validIds;
                var equipmentMove = new List<ElementId>();
                // One-line devices are split off only when this check succeeds. Otherwise every
                // resolved id takes the geometric path.
                if (DocumentTarget.TryEnsureDmConfigured(target))
                {
                    equipmentMove = moveIds.Where(id => OneLineEquipmentMoveRouting.IsOneLineDevice(doc, id)).ToList();
                    moveIds = moveIds.Where(id => !equipmentMove.Contains(id)).ToList();
                }

                var warnings = new List<string>();
                // These maps are keyed by id value and hold each element's host binding, its
                // projected vector and its discarded normal distance. They are read back when the
                // per-element result is built.
                var hostOf = new Dictionary<long, TransformHelpers.HostBinding>();
                var planeMove = new Dictionary<long, XYZ>();
                var discarded = new Dictionary<long, double>();
                var offHost  = new JArray();
                double worstOffHost = 0.0;

                // Host checks apply only to geometric-path ids. Equipment ids are neither warned
                // about nor constrained.
                foreach (var id in moveIds)
                {
                    var binding = TransformHelpers.HostBindingOf(doc.GetElement(id));
                    hostOf[id.GetIdValue()] = binding;

                    // Hosted elements that are not face-hosted, and face-hosted ones without a
                    // readable normal, take the full vector with a warning instead of being
                    // blocked.
                    if (binding.IsHosted && !binding.IsFaceHosted)
                        warnings.Add($"Element {id.GetIdValue()} is hosted (host {(binding.HostId?.ToString() ?? "unknown")}) but not " +
                                     "FACE-hosted, so its host plane cannot be derived and the translation was applied in full. Check " +
                                     "afterwards that it is still mounted where you expect.");
                    if (binding.IsFaceHosted && binding.FaceNormal == null)
                        warnings.Add($"Element {id.GetIdValue()} is face-hosted but its work-plane normal could not be read, so the " +
                                     "translation was applied in full and may have moved it off its host face. Verify it in Revit.");

                    // Unconstrained elements, or every element when allowOffHostTranslation is
                    // set, stay out of planeMove and take the full vector.
                    if (!binding.Constrains || allowOffHost) continue;

                    // The element is recorded in planeMove even when the discarded part is within
                    // tolerance.
                    var inPlane = TransformHelpers.ProjectOntoHostPlane(translation, binding.FaceNormal, out double offHostDistance);
                    planeMove[id.GetIdValue()] = inPlane;
                    discarded[id.GetIdValue()] = offHostDistance;
                    // For example, an offHostDistance of 0.0005 passes as in-plane, while 0.01
                    // produces an offHost record and blocks the request.
                    if (Math.Abs(offHostDistance) <= 0.001) continue;   // lying in the plane (a wall sconce, a hood)

                    // worstOffHost keeps the largest absolute push, which is used in the error
                    // message.
                    worstOffHost = Math.Max(worstOffHost, Math.Abs(offHostDistance));
                    var record = new JObject
                    {
                        ["elementId"] = id.GetIdValue(),
                        ["offHostDistance"] = McpGeom.Len(offHostDistance),
                        ["translationInPlane"] = TransformHelpers.Pt(inPlane)
                    };
                    record.Merge(TransformHelpers.HostJson(binding));
                    offHost.Add(record);
                }

                // This is thrown before any transaction opens, so a single off-host element blocks
                // the whole request. Every offending element is listed with its in-plane
                // alternative.
                if (offHost.Count > 0)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{offHost.Count} of {moveIds.Count} element(s) are FACE-HOSTED and this translation would " +
                        "push them off their host face by up to " + McpUnits.Inv(McpGeom.Len(worstOffHost)) + " " + McpUnits.LengthSymbol + ". " +
                        "Revit carries the host binding through a translate without re-checking it, so that move does " +
                        "not fail — it leaves the device hosted to the face it started on with its geometry somewhere " +
                        "else, which then has to be repaired by hand. NOTHING was moved. " +
                        "Each blocked element reports translationInPlane, the part of your vector that slides it along its " +
                        "own host face: re-send that to slide the device. To change its standoff from the host on " +
                        "purpose, pass allowOffHostTranslation=true. " +
                        "TO PUT A DEVICE ON A DIFFERENT HOST there are two routes, and the count and the device decide which: for " +
                        "MANY simple devices, re-place them with insert_family_instance against the new host — Revit exposes no " +
                        "API to reassign an existing instance's host, so that is a delete + re-insert, and the element id changes, " +
                        "taking the device off its circuit, out of panel schedules and away from any tag pointing at it. For a " +
                        "FEW devices, or anything costly to re-create such as a panel, do not re-place it: ask the user to " +
                        "re-host it by hand in Revit — select the device and use Pick New Work Plane on the Modify tab — which " +
                        "the UI can do even though the API cannot, and which keeps the same element and with it its circuiting, " +
                        "schedule entries and tags.",
                        new JObject { ["kind"] = "OffHostTranslation", ["elements"] = offHost });


                // Elements in plain take the full vector in one batch call. Elements in planeMove
                // are moved one at a time by their own projected vector.
                var plain = moveIds.Where(id => !planeMove.ContainsKey(id.GetIdValue())).ToList();

                // These snapshots are taken before the transaction, giving the post-move position
                // checks and the family parameter diff a baseline.
                var familyParamsBefore = TransformHelpers.FamilyParameterSnapshot(doc);
                var requestedCentres = moveIds.ToDictionary(id => id.GetIdValue(), id => TransformHelpers.ProbePosition(doc.GetElement(id)));
                var requestedLines = moveIds.ToDictionary(id => id.GetIdValue(), id => TransformHelpers.ProbeLine(doc.GetElement(id)));

                McpWriteScope scope = null;
                using (scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Move elements"))
                {
                    group.Start();
                    try
                    {
                        // moveIds can be empty when every resolved id is a one-line device. In
                        // that case only the equipment route runs.
                        if (moveIds.Count > 0)
                        {
                            using (var t = new Transaction(doc, "Move elements"))
                            {
                                t.Start();
                                if (plain.Count > 0)
                                    ElementTransformUtils.MoveElements(doc, plain, translation);
                                foreach (var entry in planeMove)
                                {
                                    // A skipped element stays in place but is still checked
                                    // afterwards against its projected vector.
                                    if (entry.Value.GetLength() < 1e-3) continue;   // the whole push went off-host
                                    ElementTransformUtils.MoveElement(doc, entry.Key.MakeElementId(), entry.Value);
                                }
                                // Regenerating before the commit makes the positions probed later
                                // reflect constraints such as locked reference planes.
                                doc.Regenerate();
                                scope.Commit(t, "Move elements");
                            }
                        }
                        if (equipmentMove.Count > 0)
                            OneLineEquipmentMoveRouting.MoveDevices(target, equipmentMove, translation);
                        // Assimilate folds every transaction into a single undo entry.
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Move failed; no elements were moved (rolled back). Attempted {validIds.Count} element(s): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                var elementsJson = new JArray();
                var notMoved = new List<long>();
                // The loop covers all resolved ids, including equipment ones, so every element
                // gets an entry.
                foreach (var id in validIds)
                {
                    var entry = new JObject
                    {
                        ["elementId"] = id.GetIdValue(),
                        ["movedVia"] = equipmentMove.Contains(id) ? "equipmentMove" : "geometric"
                    };
                    // Constrained elements report the in-plane vector actually applied and the
                    // normal distance that was dropped.
                    if (planeMove.TryGetValue(id.GetIdValue(), out var appliedInPlane))
                    {
                        entry["hostConstrained"] = true;
                        entry["translationApplied"] = TransformHelpers.Pt(appliedInPlane);
                        entry["offHostDiscarded"] = McpGeom.Len(discarded.TryGetValue(id.GetIdValue(), out var d) ? d : 0.0);
                        if (hostOf.TryGetValue(id.GetIdValue(), out var b)) entry.Merge(TransformHelpers.HostJson(b));
                    }
                    else
                    {
                        entry["hostConstrained"] = false;
                    }
                    entry.Merge(TransformHelpers.DescribeLocation(doc.GetElement(id)));

                    // Only elements whose position could be probed before the move are checked.
                    if (requestedCentres.TryGetValue(id.GetIdValue(), out var requestedCentre) && requestedCentre != null)
                    {
                        var after = TransformHelpers.ProbePosition(doc.GetElement(id));
                        // The expected displacement is the projected vector for constrained
                        // elements and the full translation otherwise, equipment moves included.
                        var requested = planeMove.TryGetValue(id.GetIdValue(), out var ip) ? ip : translation;
                        // For example, an element expected to move by (1,0,0) that ended 0.5 short
                        // differs by 0.5 and counts as a miss.
                        bool missed = after != null && (after - requestedCentre).DistanceTo(requested) > 1e-4;
                        // For elements with a probed line, a miss is forgiven if the post-move
                        // point shifted back by the requested vector lies within 1e-4 of the
                        // original line. This tolerates the probe point sliding along that line.
                        if (missed && requestedLines.TryGetValue(id.GetIdValue(), out var requestedLine) && requestedLine != null)
                            missed = requestedLine.Distance(after - requested) > 1e-4;
                        if (missed)
                        {
                            entry["notMovedAsRequested"] = true;
                            entry["actualTranslation"] = TransformHelpers.Pt(after - requestedCentre);
                            notMoved.Add(id.GetIdValue());
                        }
                    }
                    elementsJson.Add(entry);
                }

                if (notMoved.Count > 0)
                    warnings.Add($"{notMoved.Count} element(s) did not end up where the translation sent them " +
                                 $"({string.Join(", ", notMoved)}; see actualTranslation). Revit pulls an element that is aligned and " +
                                 "locked to a reference plane, or held by a dimension, back to it on regenerate without reporting an error. In " +
                                 "a family, move the reference plane it is locked to (or change the parameter that places that plane) instead.");

                var result = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["movedCount"] = validIds.Count - notMoved.Count,
                    ["equipmentMovedCount"] = equipmentMove.Count,
                    ["hostConstrainedCount"] = planeMove.Count,
                    ["translation"] = TransformHelpers.Pt(translation),
                    ["elements"] = elementsJson,
                    ["notFoundElementIds"] = TransformHelpers.ToArray(notFound)
                };
                // The warnings array appears only when there is at least one warning.
                if (warnings.Count > 0) result["warnings"] = new JArray(warnings.Cast<object>().ToArray());
                // Diffs family parameters against the snapshot taken before the transaction.
                TransformHelpers.AttachFamilyParameterChanges(result, familyParamsBefore, doc);
                scope.AttachWarnings(result);
                return (JToken)result;
            });
        }
    }
}
