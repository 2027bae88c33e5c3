/*
 * Draws wires between each consecutive pair of devices in a plan view, as one undoable step.
 * Arguments are checked before Revit is touched. Inside the dispatcher callback, the document,
 * view, devices and optional circuit are resolved, and a per-hop plan of routing circuit and
 * connectors is built. The membership of the affected circuits is snapshotted, and hidden devices
 * are refused, all before any write. One transaction inside a transaction group creates the wires
 * and skips pairs already wired; the membership diff taken afterwards either rolls the group back
 * or ends in a result JSON and assimilation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Tool <c>draw_wires_between_devices</c>: draws wires between consecutive devices in a plan view.
    ///
    /// <para>Each hop is routed on the circuit the two devices share (or on <c>circuitId</c> when given);
    /// devices on different circuits are joined by a wire that carries both. Every device must be
    /// visible in the view. Circuit membership is snapshotted before drawing and compared afterwards;
    /// an unexpected change rolls the whole call back unless <c>allowWireNetworkMerge</c> is set.</para>
    /// </summary>
    internal static class DrawWiresBetweenDevicesTool
    {
        /// <summary>
        /// Argument checks run before dispatch, so malformed requests fail without touching Revit.
        /// The returned task completes with the JSON result built inside RunAsync, or faults with
        /// an McpException.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            var deviceIds = ArgParse.RequireElementIds(args, "deviceIds");
            if (deviceIds.Count < 2)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "deviceIds needs at least 2 devices; consecutive pairs are wired in order (A→B, B→C, …).");
            // Only adjacent duplicates are rejected. For example, [A,A,B] fails at index 1, but
            // [A,B,A] passes and yields hops A→B and B→A.
            for (var i = 1; i < deviceIds.Count; i++)
                if (deviceIds[i] == deviceIds[i - 1])
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"deviceIds[{i}] repeats deviceIds[{i - 1}] ({deviceIds[i]}); a wire needs two different devices.");

            // Absent keys read as null here, so later steps fall back to their own defaults.
            // allowMerge becomes false when the key is missing.
            var circuitId = args.Value<long?>("circuitId");
            var viewId = args.Value<long?>("viewId");
            var wireTypeId = args.Value<long?>("wireTypeId");
            var allowMerge = args.Value<bool?>("allowWireNetworkMerge") ?? false;
            var wiringType = WireToolsShared.ReadWiringType(args);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uiDoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uiDoc.Document;
                var view = WireToolsShared.ResolvePlanView(uiDoc, viewId);

                // Each device is resolved with its array-position label, so an error names the
                // offending index.
                var devices = deviceIds
                    .Select((id, i) => WireToolsShared.ResolveDevice(doc, id, $"deviceIds[{i}]"))
                    .ToList();
                // A null circuit means routing is chosen per hop from the circuits the two devices
                // share.
                var circuit = circuitId.HasValue ? WireToolsShared.ResolveCircuit(doc, circuitId.Value) : null;

                // Pick a routing circuit per hop. Nothing is written until every hop has one, so
                // an ambiguous call fails before the model is touched.
                var plan = new List<(FamilyInstance A, FamilyInstance B, ElectricalSystem Circuit,
                    Connector CA, Connector CB, ElectricalSystem[] Involved)>();

                // Runs Count-1 times, one per hop; three devices give the hops (0,1) and (1,2).
                for (var h = 0; h + 1 < devices.Count; h++)
                {
                    var a = devices[h];
                    var b = devices[h + 1];

                    // With an explicit circuitId, both ends of every hop must have a connector on
                    // that circuit. The error names whichever end lacks one, checking A first.
                    if (circuit != null)
                    {
                        var ca = WireToolsShared.ConnectorOnCircuit(a, circuit);
                        var cb = WireToolsShared.ConnectorOnCircuit(b, circuit);
                        if (ca is null || cb is null)
                            throw new McpException(-32003,
                                $"Device {(ca is null ? a : b).Id.GetIdValue()} is not on circuit "
                                + $"{circuit.Id.GetIdValue()}. circuitId applies to "
                                + $"every device; to wire devices on different circuits, omit it (the wire then carries both circuits).",
                                new JObject { ["kind"] = "NotOnCircuit", ["circuitId"] = circuit.Id.GetIdValue() });
                        plan.Add((a, b, circuit, ca, cb, new[] { circuit }));
                        continue;
                    }

                    var circuitsA = WireToolsShared.CircuitsOf(a);
                    var circuitsB = WireToolsShared.CircuitsOf(b);
                    // Shared circuits are those both devices belong to, minus any circuit for
                    // which IsFedBy reports either device as its feed. So a feeding device does
                    // not count as sharing its outgoing circuit.
                    var shared = circuitsA.Keys.Intersect(circuitsB.Keys)
                                              .Select(k => circuitsA[k])
                                              .Where(c => !WireToolsShared.IsFedBy(c, a) && !WireToolsShared.IsFedBy(c, b))
                                              .ToList();

                    // Two or more candidates cannot be chosen between automatically. The error
                    // lists them all so the caller can retry with circuitId.
                    if (shared.Count > 1)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"Devices {a.Id.GetIdValue()} and {b.Id.GetIdValue()} share {shared.Count} "
                            + "circuits; pass circuitId to say which one to wire.",
                            new JObject
                            {
                                ["kind"] = "AmbiguousCircuit",
                                ["circuitIds"] = McpJson.Ids(shared.Select(c => c.Id.GetIdValue()))
                            });

                    if (shared.Count == 1)
                    {
                        var c = shared[0];
                        plan.Add((a, b, c, WireToolsShared.ConnectorOnCircuit(a, c),
                                  WireToolsShared.ConnectorOnCircuit(b, c), new[] { c }));
                        continue;
                    }

                    // Zero shared circuits: the pair is joined by a wire that carries both circuits.
                    var aOnly = WireToolsShared.SingleCircuitOf(a, $"deviceIds[{h}]");
                    var bOnly = WireToolsShared.SingleCircuitOf(b, $"deviceIds[{h + 1}]");
                    // A null Circuit marks this hop as cross-circuit, which crossCircuitCount
                    // later counts. Involved lists both circuits, with device A's circuit first.
                    plan.Add((a, b, null, WireToolsShared.ConnectorOnCircuit(a, aOnly),
                              WireToolsShared.ConnectorOnCircuit(b, bOnly), new[] { aOnly, bOnly }));
                }

                // Which of our circuits are these wires going to re-parent? The snapshot is taken
                // BEFORE anything is written; the diff afterwards is the honest record of what
                // Revit did (which can be MORE than the caller asked for — see allowWireNetworkMerge).
                var affected = devices
                    .SelectMany(d => WireToolsShared.CircuitsOf(d).Values)
                    .Where(c => !devices.Any(d => WireToolsShared.IsFedBy(c, d)))
                    .ToList();
                // Circuits fed by any listed device are left out of affected, matching the
                // shared-circuit filter. The snapshot exists only so MembershipChanges can diff it
                // after the commit.
                var before = WireToolsShared.Snapshot(affected);

                // Revit refuses a wire endpoint at a device the view does not show, so hidden
                // devices are refused before the write scope is opened.
                var shownInView = AnnotationShared.ElementsShownIn(doc, view);
                // Distinct matters because non-adjacent repeats are allowed; without it, [A,B,A]
                // with A hidden would report A twice.
                var hidden = devices
                    .Where(d => !shownInView.Contains(d.Id))
                    .Select(d => d.Id.GetIdValue())
                    .Distinct()
                    .ToList();
                if (hidden.Count > 0)
                    throw WireToolsShared.NotVisible(doc, view, hidden);

                var created = new List<Wire>();
                var skipped = new JArray();           // a hop whose two devices are already wired
                var touched = new List<ElectricalSystem>();
                // Nullable so the finally block disposes the scope only when its constructor
                // succeeded.
                McpWriteScope? scope = null;

                try
                {
                    scope = new McpWriteScope(uiapp, 1);
                    // The group wraps the single transaction so that work already committed by
                    // scope.Commit can still be rolled back when the membership check fails.
                    // Assimilate then folds it into one undo entry.
                    using (var transGroup = new TransactionGroup(doc, "Draw wires"))
                    {
                        transGroup.Start();
                        try
                        {
                            using (var t = new Transaction(doc, "Draw wires"))
                            {
                                t.Start();

                                var crossCircuitCount = 0;
                                foreach (var pair in plan)
                                {
                                    // An existing wire between the pair in this view turns the hop
                                    // into a skipped entry, not an error. A skipped hop adds
                                    // nothing to created, touched or crossCircuitCount.
                                    var existing = WireToolsShared.WiresBetweenInView(doc, view, pair.A, pair.B);
                                    if (existing.Count > 0)
                                    {
                                        skipped.Add(new JObject
                                        {
                                            ["fromElementId"] = pair.A.Id.GetIdValue(),
                                            ["toElementId"]   = pair.B.Id.GetIdValue(),
                                            ["existingWireIds"] = McpJson.Ids(existing.Select(w => w.Id.GetIdValue())),
                                            ["reason"] = "These two devices are already wired together in this view."
                                        });
                                        continue;
                                    }

                                    // The wire type is resolved against the first involved
                                    // circuit, which for a cross-circuit hop is device A's
                                    // circuit.
                                    var typeId = WireToolsShared.ResolveWireType(doc, wireTypeId, pair.Involved[0]);
                                    var vertices = WireToolsShared.Vertices(pair.CA.Origin, pair.CB.Origin);
                                    Wire wire;
                                    try
                                    {
                                        // A Revit refusal is rethrown as an McpException. The
                                        // outer catch then rolls back the group, undoing wires
                                        // drawn for earlier hops in this call as well.
                                        wire = Wire.Create(doc, typeId, view.Id, wiringType, vertices, pair.CA, pair.CB);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new McpException(-32000,
                                            $"Revit refused the wire {pair.A.Id.GetIdValue()} → "
                                            + $"{pair.B.Id.GetIdValue()}: {ex.Message}",
                                            new JObject { ["kind"] = "RevitApiFailed" });
                                    }
                                    // Regenerating after each wire lets later hops' existence
                                    // checks and the membership diff query the updated model.
                                    doc.Regenerate();

                                    created.Add(wire);
                                    touched.AddRange(pair.Involved);
                                    if (pair.Circuit is null) crossCircuitCount++;
                                }

                                // Only the inner transaction is committed here; the group stays
                                // open, so a later throw still undoes everything.
                                scope.Commit(t, "Draw wires");

                                // What Revit did to circuit membership. A wire can pull
                                // other devices onto its circuit, so this is reported whether
                                // or not it was wanted.
                                var changes = WireToolsShared.MembershipChanges(doc, before);
                                // Any membership change without allowMerge throws. The
                                // McpException catch below rolls back the group, and the error
                                // carries the same change list that a permitted merge would
                                // report.
                                if (changes.Count > 0 && !allowMerge)
                                    throw new McpException(-32003,
                                        $"Drawing these wires made Revit change the membership of {changes.Count} circuit(s) (see circuitChanges), "
                                        + "so the whole call was ROLLED BACK and the model is unchanged. Pass allowWireNetworkMerge=true only if that change is what you want.",
                                        new JObject { ["kind"] = "WireNetworkMerge", ["circuitChanges"] = new JArray(changes.ToArray()) });

                                // Built after the commit, so each wire's JSON reflects the
                                // circuits it carries in the updated model.
                                var wcAfter = new WireCircuits();
                                // requestedSegmentCount counts planned hops, while createdCount
                                // excludes skipped ones. For example, four devices with one pair
                                // already wired give 3 and 2.
                                var result = new JObject
                                {
                                    ["viewId"] = view.Id.GetIdValue(),
                                    ["viewName"] = view.Name,
                                    ["wiringType"] = WireToolsShared.Name(wiringType),
                                    ["requestedSegmentCount"] = plan.Count,
                                    ["createdCount"] = created.Count,
                                    ["wires"] = new JArray(created.Select(w => WireToolsShared.WireToJson(w, wcAfter)).ToArray()),
                                    ["skipped"] = skipped
                                };
                                // The note appears only when at least one cross-circuit hop was
                                // actually drawn, not merely planned.
                                if (crossCircuitCount > 0)
                                    result["crossCircuitNote"] =
                                        $"{crossCircuitCount} wire(s) join devices on different circuits, so each carries both "
                                        + "circuits (see its circuitIds). The circuits themselves are unchanged.";

                                if (changes.Count > 0)
                                {
                                    result["circuitChanges"] = new JArray(changes.ToArray());
                                    result["wireNetworkMerge"] =
                                        "allowWireNetworkMerge=true was passed and Revit changed circuit membership (see circuitChanges). "
                                        + "Verify the panel schedule; run recalculate (scope 'part' on the panel) once confirmed.";
                                }

                                // Refreshes the circuits of drawn wires, plus all affected
                                // circuits when Revit changed membership; skipped hops contribute
                                // nothing here.
                                var refresh = WireToolsShared.RefreshDm(uiDoc, touched.Concat(changes.Count > 0 ? affected : Enumerable.Empty<ElectricalSystem>()));

                                // After assimilation the wires are one undo step and nothing below
                                // rolls them back.
                                transGroup.Assimilate();

                                WireToolsShared.NoteDm(result, refresh);
                                // recalculateNeeded is set only together with circuitChanges, that
                                // is, only when a permitted merge happened.
                                if (changes.Count > 0)
                                    result["recalculateNeeded"] = true;
                                scope.AttachWarnings(result);
                                return result;
                            }
                        }
                        catch (McpException) { try { transGroup.RollBack(); } catch { } throw; }
                        catch (Exception ex)
                        {
                            // Any other exception is converted to -32000 with kind RevitApiFailed
                            // after the same rollback attempt.
                            try { transGroup.RollBack(); } catch { }
                            throw new McpException(-32000,
                                "Drawing wires failed; nothing was drawn (rolled back): " + ex.Message,
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }
                finally { scope?.Dispose(); }
            });
        }
    }
}
