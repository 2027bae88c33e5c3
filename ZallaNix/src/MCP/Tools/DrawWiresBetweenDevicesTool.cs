/*
 * Wires a list of devices in a plan view, one wire per consecutive pair, and reports what it
 * created or skipped. Arguments are checked first; everything else runs in the RunAsync callback:
 * resolve the document, view, devices and optional circuit, then plan every segment with its
 * connectors and circuits. Planning and the visibility check finish before any transaction opens,
 * so those errors leave the model untouched. Wires are then created in one transaction inside a
 * transaction group. After commit, circuit membership is compared with a snapshot taken before the
 * writes. A membership change without allowWireNetworkMerge, or any failure, rolls the whole group
 * back; otherwise the group is assimilated and a JSON result is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Tool <c>draw_wires_between_devices</c>: creates Electrical Wires in a plan view between
    /// consecutive devices, given by element id. Write; one transaction group, rolled back on failure;
    /// the standard change-capture envelope.</summary>
    internal static class DrawWiresBetweenDevicesTool
    {
        /// <summary>
        /// The method is not async, so argument errors thrown before the dispatch reach the caller
        /// directly rather than through the returned task.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            var deviceIds = ArgParse.RequireElementIds(args, "deviceIds");
            // n ids give n-1 segments; for example [A, B, C] gives A→B and B→C.
            if (deviceIds.Count < 2)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "deviceIds needs at least 2 devices; consecutive pairs are wired in order (A→B, B→C, …).");
            // Only neighbouring ids are compared, so [A, B, A] passes and plans A→B then B→A.
            for (int i = 1; i < deviceIds.Count; i++)
                if (deviceIds[i] == deviceIds[i - 1])
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"deviceIds[{i}] repeats deviceIds[{i - 1}] ({deviceIds[i]}); a wire needs two different devices.");

            // Each optional value is null when its key is absent.
            long? circuitId    = args.Value<long?>("circuitId");
            long? viewId       = args.Value<long?>("viewId");
            long? wireTypeId   = args.Value<long?>("wireTypeId");
            // An absent or null flag means membership changes are refused.
            bool allowMerge    = args.Value<bool?>("allowWireNetworkMerge") ?? false;
            WiringType wiringType = WireToolsShared.ReadWiringType(args);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // All model access happens inside this callback, from here to the end.
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc   = uidoc.Document;

                View view = WireToolsShared.ResolvePlanView(uidoc, viewId);

                // The index becomes a label such as "deviceIds[2]", which ResolveDevice receives
                // with each id.
                var devices = deviceIds
                    .Select((id, i) => WireToolsShared.ResolveDevice(doc, id, $"deviceIds[{i}]"))
                    .ToList();

                // Null means no restriction; each pair then gets its circuit in the loop below.
                ElectricalSystem restrictTo = circuitId.HasValue
                    ? WireToolsShared.ResolveCircuit(doc, circuitId.Value) : null;

                // ── Plan every segment, validate everything, BEFORE opening a transaction ──────────
                var plan = new List<(
                        FamilyInstance from, FamilyInstance to,
                        ElectricalSystem circuit, Connector a, Connector b, ElectricalSystem[] onCircuits)>();

                // Pairs are adjacent devices: with three devices, i is 0 and then 1.
                for (int i = 0; i + 1 < devices.Count; i++)
                {
                    FamilyInstance from = devices[i], to = devices[i + 1];

                    // A given circuitId applies to every pair, and a device without a connector on
                    // it fails the whole call before anything is created.
                    if (restrictTo != null)
                    {
                        Connector a = WireToolsShared.ConnectorOnCircuit(from, restrictTo);
                        Connector b = WireToolsShared.ConnectorOnCircuit(to, restrictTo);
                        if (a is null || b is null)
                            throw new McpException(McpErrorCodes.StateConflict,
                                $"Device {(a is null ? from : to).Id.GetIdValue()} is not on circuit {restrictTo.Id.GetIdValue()}. " +
                                "circuitId applies to every device; to wire devices on different circuits, omit it " +
                                "(the wire then carries both circuits).",
                                new JObject
                                {
                                    ["kind"] = "NotOnCircuit",
                                    ["circuitId"] = restrictTo.Id.GetIdValue(),
                                });
                        // A non-null circuit marks the segment as single-circuit, so it is not
                        // counted as cross-circuit at creation.
                        plan.Add((from, to, restrictTo, a, b, new[] { restrictTo }));
                        continue;
                    }

                    var fromCircuits = WireToolsShared.CircuitsOf(from);
                    var toCircuits   = WireToolsShared.CircuitsOf(to);
                    // Keys present for both devices are kept, the from device's circuit object is
                    // taken for each, and circuits for which IsFedBy holds for either device are
                    // dropped.
                    var shared = fromCircuits.Keys.Intersect(toCircuits.Keys)
                                     .Select(k => fromCircuits[k])
                                     .Where(c => !(WireToolsShared.IsFedBy(c, from) || WireToolsShared.IsFedBy(c, to)))
                                     .ToList();

                    // Two or more candidates cannot be chosen between, so the caller must pass
                    // circuitId.
                    if (shared.Count > 1)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"Devices {from.Id.GetIdValue()} and {to.Id.GetIdValue()} share {shared.Count} circuits; " +
                            "pass circuitId to say which one to wire.",
                            new JObject
                            {
                                ["kind"] = "AmbiguousCircuit",
                                ["circuitIds"] = McpJson.Ids(shared.Select(c => c.Id.GetIdValue())),
                            });

                    // Exactly one shared circuit: both connectors are taken on that circuit.
                    if (shared.Count == 1)
                    {
                        ElectricalSystem one = shared[0];
                        plan.Add((from, to, one, WireToolsShared.ConnectorOnCircuit(from, one),
                                  WireToolsShared.ConnectorOnCircuit(to, one), new[] { one }));
                        continue;
                    }

                    // Devices on different circuits: wire them with a connector each, stamped with
                    // BOTH circuits.
                    ElectricalSystem fromPrimary = WireToolsShared.SingleCircuitOf(from, $"deviceIds[{i}]");
                    ElectricalSystem toPrimary   = WireToolsShared.SingleCircuitOf(to,   $"deviceIds[{i + 1}]");
                    // The null circuit marks a cross-circuit segment. onCircuits lists the from
                    // device's circuit first, and ResolveWireType later reads that first entry.
                    plan.Add((from, to, null, WireToolsShared.ConnectorOnCircuit(from, fromPrimary),
                              WireToolsShared.ConnectorOnCircuit(to, toPrimary),
                              new[] { fromPrimary, toPrimary }));
                }

                // The devices' circuits that none of the devices feeds; their membership is
                // snapshotted so changes made by the new wires can be detected.
                var circuits = devices.SelectMany(d => WireToolsShared.CircuitsOf(d).Values)
                                      .Where(c => !devices.Any(d => WireToolsShared.IsFedBy(c, d)))
                                      .ToList();
                // Taken before any write, so the comparison after commit shows only changes made
                // by this call.
                var baseline = WireToolsShared.Snapshot(circuits);

                // Every device must be shown in the view; otherwise create nothing.
                var shownInView = AnnotationShared.ElementsShownIn(doc, view);
                // Distinct matters because a device can appear more than once in a non-adjacent
                // position.
                var notVisible = devices
                    .Where(d => !shownInView.Contains(d.Id))
                    .Select(d => d.Id.GetIdValue()).Distinct().ToList();
                // Thrown before the transaction group opens, so nothing has been created.
                if (notVisible.Count > 0)
                    throw WireToolsShared.NotVisible(doc, view, notVisible);

                var created = new List<Wire>();
                var skipped = new JArray();
                var touched = new List<ElectricalSystem>();
                McpWriteScope scope = null;
                using (scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Draw wires"))
                {
                    // The group wraps the transaction so a check made after the commit can still
                    // undo it.
                    group.Start();
                    try
                    {
                        using (var t = new Transaction(doc, "Draw wires"))
                        {
                            t.Start();
                            int crossCircuit = 0;

                            foreach (var p in plan)
                            {
                                // Already wired in this view? Skip rather than stacking a second wire.
                                var existing = WireToolsShared.WiresBetweenInView(doc, view, p.from, p.to);
                                // An existing wire between the pair is recorded in skipped, so
                                // createdCount can be lower than requestedSegmentCount.
                                if (existing.Count > 0)
                                {
                                    skipped.Add(new JObject
                                    {
                                        ["fromElementId"] = p.from.Id.GetIdValue(),
                                        ["toElementId"] = p.to.Id.GetIdValue(),
                                        ["existingWireIds"] = McpJson.Ids(existing.Select(w => w.Id.GetIdValue())),
                                        ["reason"] = "These two devices are already wired together in this view.",
                                    });
                                    continue;
                                }

                                // With no wireTypeId, the type is resolved against the segment's
                                // first circuit, which is the from device's circuit for a
                                // cross-circuit pair.
                                ElementId typeId = WireToolsShared.ResolveWireType(doc, wireTypeId, p.onCircuits[0]);
                                var vertices = WireToolsShared.Vertices(p.a.Origin, p.b.Origin);

                                Wire wire;
                                try
                                {
                                    // A refusal becomes an McpException, which the outer handler
                                    // catches to roll back the wires already made in this call.
                                    wire = Wire.Create(doc, typeId, view.Id, wiringType, vertices, p.a, p.b);
                                }
                                catch (Exception ex)
                                {
                                    throw new McpException(McpErrorCodes.ServerError,
                                        $"Revit refused the wire {p.from.Id.GetIdValue()} → {p.to.Id.GetIdValue()}: {ex.Message}",
                                        new JObject { ["kind"] = "RevitApiFailed" });
                                }

                                // The model is regenerated after each wire, so the next pair's
                                // existing-wire check and connectors run against a model that
                                // includes it.
                                doc.Regenerate();
                                created.Add(wire);
                                // A circuit appears once for each segment that carries it; this
                                // list drives the later refresh.
                                touched.AddRange(p.onCircuits);
                                // Counts segments planned without a single circuit, which drives
                                // crossCircuitNote.
                                if (p.circuit is null) crossCircuit++;
                            }

                            // The transaction is committed so membership can be read from the
                            // committed model, while the open group still allows a full rollback.
                            scope.Commit(t, "Draw wires");

                            // Compares current membership with the baseline; the result has one
                            // entry per changed circuit.
                            var membership = WireToolsShared.MembershipChanges(doc, baseline);

                            // Circuit membership changes are refused by default; the whole batch rolls back.
                            if (membership.Count > 0 && !allowMerge)
                                throw new McpException(McpErrorCodes.StateConflict,
                                    $"Drawing these wires made Revit change the membership of {membership.Count} circuit(s) " +
                                    "(see circuitChanges), so the whole call was ROLLED BACK and the model is unchanged. " +
                                    "Pass allowWireNetworkMerge=true only if that change is what you want.",
                                    new JObject
                                    {
                                        ["kind"] = "WireNetworkMerge",
                                        ["circuitChanges"] = new JArray(membership.ToArray()),
                                    });

                            // Built after the commit so each wire's JSON reflects the circuits the
                            // wire carries now.
                            var wcAfter = new WireCircuits();
                            var result = new JObject
                            {
                                ["viewId"] = view.Id.GetIdValue(),
                                ["viewName"] = view.Name,
                                ["wiringType"] = WireToolsShared.Name(wiringType),
                                ["requestedSegmentCount"] = plan.Count,
                                ["createdCount"] = created.Count,
                                ["wires"] = new JArray(created.Select(w => WireToolsShared.WireToJson(w, wcAfter)).ToArray()),
                                ["skipped"] = skipped,
                            };
                            // The note is added only when at least one cross-circuit wire was
                            // created; a skipped cross-circuit pair is not counted.
                            if (crossCircuit > 0)
                                result["crossCircuitNote"] =
                                    $"{crossCircuit} wire(s) join devices on different circuits, so each carries both " +
                                    "circuits (see its circuitIds). The circuits themselves are unchanged.";
                            // Reached with changes only when allowMerge was true; otherwise the
                            // throw above has already rolled the group back.
                            if (membership.Count > 0)
                            {
                                result["circuitChanges"] = new JArray(membership.ToArray());
                                result["wireNetworkMerge"] =
                                    "allowWireNetworkMerge=true was passed and Revit changed circuit membership " +
                                    "(see circuitChanges). Verify the panel schedule; run recalculate (scope " +
                                    "'part' on the panel) once confirmed.";
                            }

                            // Refresh BEFORE the group is assimilated so the writes commit with the wires.
                            // The devices' circuits are included only when membership changed.
                            var refresh = WireToolsShared.RefreshDm(uidoc,
                                touched.Concat(membership.Count > 0 ? circuits : Enumerable.Empty<ElectricalSystem>()));

                            // Assimilation merges the group into one undo step; after it the group
                            // can no longer be rolled back.
                            group.Assimilate();
                            // NoteDm runs after assimilation and adds the refresh outcome to the
                            // result.
                            WireToolsShared.NoteDm(result, refresh);
                            if (membership.Count > 0)
                                result["recalculateNeeded"] = true;
                            scope.AttachWarnings(result);
                            // Returning disposes the transaction, the group and the scope in that
                            // order.
                            return (JToken)result;
                        }
                    }
                    catch (McpException) { try { group.RollBack(); } catch { } throw; }
                    catch (Exception ex)
                    {
                        // A rollback failure is swallowed so the original error still reaches the
                        // caller; the McpException handler above does the same.
                        try { group.RollBack(); } catch { }
                        // Any other exception is reported as a server error of kind
                        // RevitApiFailed, after the rollback has been attempted.
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Drawing wires failed; nothing was drawn (rolled back): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            });
        }
    }
}
