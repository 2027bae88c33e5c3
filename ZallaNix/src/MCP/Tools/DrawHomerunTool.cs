/*
 * Draws one homerun wire in a plan view, starting at a circuit device's connector and running
 * toward the circuit's panel or to a point the caller gives. Arguments are checked before anything
 * touches Revit; the model work runs later inside the RevitDispatcher callback. That callback
 * picks the device and circuit, works out the far end, and refuses to draw if a homerun already
 * exists or is shared with another circuit. Any old wires are deleted and the new wire is created
 * inside one transaction group. The group is rolled back if circuit membership changes or anything
 * fails, so the model is left untouched on every error path.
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
    /// draw_homerun: draw a homerun wire from a circuit's device toward its panel.
    /// </summary>
    internal static class DrawHomerunTool
    {
        /// <summary>Paper space (inches on the printed sheet) for the default run.</summary>
        private const double PaperInches = 0.5;

        /// <summary>
        /// Lower bound for the default run length, in feet, applied before the half-distance cap.
        /// </summary>
        private const double MinLengthFt = 1.0;

        /// <summary>Caps the default run; the caller should pass a length for anything longer.</summary>
        private const double MaxLengthFt = 10.0;

        /// <summary>
        /// Parsing and validation happen here, on the caller's thread, so bad input fails without
        /// touching the model; the returned task completes with the result JSON built inside the
        /// dispatcher callback.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");

            long? circuitId = args.Value<long?>("circuitId");
            long? deviceId = args.Value<long?>("deviceId");
            if (circuitId == null && deviceId == null)
                throw new McpException(McpErrors.InvalidParams,
                    "Pass circuitId (the device nearest its panel is used) or deviceId (or both).");
            // An endPoint value that is not a JSON object makes the cast return null, so it is
            // ignored rather than rejected.
            JObject endObj = args["endPoint"] as JObject;
            XYZ endPointIn = endObj != null
                ? ArgParse.ReadPoint(endObj, "endPoint", required: true) : null;
            // The result is null when no length is given; zero or negative lengths are rejected on
            // the next line.
            double? requestedLength = ArgParse.ReadNamedLength(args, "length");
            if (requestedLength != null && requestedLength.Value <= 0)
                throw new McpException(McpErrors.InvalidParams,
                    "lengthFeet / lengthMeters / length must be a positive length.");
            // endPoint and a length both decide where the wire ends, so they are mutually
            // exclusive.
            if (requestedLength != null && endPointIn != null)
                throw new McpException(McpErrors.InvalidParams,
                    "Pass endPoint OR a length (lengthFeet / lengthMeters / length), not both — " +
                    "endPoint fixes where the homerun ends.");
            long? viewId = args.Value<long?>("viewId");
            long? wireTypeId = args.Value<long?>("wireTypeId");
            // Defaults to false, so an existing homerun makes the call fail unless the caller opts
            // in.
            bool replaceExisting = args.Value<bool?>("replaceExisting") ?? false;
            WiringType wiringType = WireToolsShared.ReadWiringType(args);

            // Every model read and write below runs inside this callback, after all argument
            // checks have passed.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                Document doc = uidoc.Document;
                View view = WireToolsShared.ResolvePlanView(uidoc, viewId);
                // This set of ids is used twice: to filter candidates when choosing the nearest
                // device, and in the final visibility check on the chosen device.
                var shownInView = AnnotationShared.ElementsShownIn(doc, view);
                var notes = new List<string>();

                // Resolve device and circuit. The two are independent inputs: you can ask for the
                // homerun of a circuit (device = its device nearest the panel) or for the
                // circuit that a specific device belongs to.
                ElectricalSystem circuit;
                FamilyInstance device;
                string deviceChosenBy;
                if (deviceId != null)
                {
                    // An explicit device wins, and deviceChosenBy records which path chose it.
                    device = WireToolsShared.ResolveDevice(doc, deviceId.Value, "deviceId");
                    if (circuitId != null)
                    {
                        circuit = WireToolsShared.ResolveCircuit(doc, circuitId.Value);
                        // When both ids are given, a device with no connector on that circuit is a
                        // conflict rather than a silent switch to another circuit.
                        if (WireToolsShared.ConnectorOnCircuit(device, circuit) == null)
                            throw new McpException(McpErrorCodes.StateConflict,
                                $"Device {deviceId.Value} is not on circuit {circuitId.Value}.",
                                new JObject
                                {
                                    ["kind"] = "NotOnCircuit",
                                    ["circuitId"] = circuitId.Value,
                                    ["elementId"] = deviceId.Value
                                });
                    }
                    else
                    {
                        // With only deviceId given, the circuit is derived from the device.
                        circuit = WireToolsShared.SingleCircuitOf(device, "deviceId");
                    }
                    deviceChosenBy = "deviceId";
                }
                else
                {
                    // circuitId is non-null here, because the check near the top rejects requests
                    // that have neither id.
                    circuit = WireToolsShared.ResolveCircuit(doc, circuitId.Value);
                    device = null;
                    deviceChosenBy = "nearestToPanel";
                }

                // The panel end is Revit's BaseEquipment. It can be null on a circuit that never
                // got a panel; a homerun then has no panel to point at.
                FamilyInstance panel = null;
                // Any exception from BaseEquipment is swallowed and treated the same as having no
                // panel.
                try { panel = circuit.BaseEquipment; } catch { /* no base equipment */ }
                // panelPt stays null when there is no panel; later steps branch on it for the
                // nearest-device choice, the distance and the default direction.
                XYZ panelPt = panel != null ? DMUtil.InsertionPoint(panel) : null;

                if (device == null)
                {
                    // Pick the shown device nearest the panel, measured in plan.
                    if (panelPt == null)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"Circuit {circuit.Id.GetIdValue()} is not fed by a panel, so there is no " +
                            "'device nearest the panel'. Pass deviceId (and endPoint), or " +
                            "assign the circuit to a panel first (edit_circuits op move).",
                            new JObject { ["kind"] = "NoPanel", ["circuitId"] = circuit.Id.GetIdValue() });

                    // Candidates are family instances on the circuit that are not panels and have
                    // a connector on this circuit.
                    var devices = new List<FamilyInstance>();
                    try
                    {
                        // If reading Elements throws, the list stays empty and the NoDevices error
                        // below is raised.
                        foreach (Element e in circuit.Elements)
                            if (e is FamilyInstance st && !DistributionEquipment.IsPanel(st)
                                && WireToolsShared.ConnectorOnCircuit(st, circuit) != null)
                                devices.Add(st);
                    }
                    catch { /* ElectricalSystem.Elements is not guaranteed accessible */ }
                    if (devices.Count == 0)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"Circuit {circuit.Id.GetIdValue()} has no devices to run a homerun from.",
                            new JObject { ["kind"] = "NoDevices", ["circuitId"] = circuit.Id.GetIdValue() });

                    // Only devices visible in the target view are candidates, because the wire is
                    // drawn in that view.
                    var shownDevices = devices.Where(d => shownInView.Contains(d.Id)).ToList();
                    if (shownDevices.Count == 0)
                        throw WireToolsShared.NotVisible(doc, view,
                            devices.Select(d => d.Id.GetIdValue()));

                    var pFlat = WireToolsShared.Flat(panelPt);
                    // Devices are ranked by plan distance to the panel. OrderBy is stable, so on a
                    // tie the device listed first in circuit.Elements wins.
                    device = shownDevices
                        .OrderBy(d => WireToolsShared.Flat(DMUtil.InsertionPoint(d)).DistanceTo(pFlat))
                        .First();
                }

                // This lookup also covers the deviceId-only path, where the device's circuit came
                // from SingleCircuitOf and no connector check has run yet.
                Connector dConn = WireToolsShared.ConnectorOnCircuit(device, circuit);
                if (dConn == null)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Device {device.Id.GetIdValue()} has no connector on circuit {circuit.Id.GetIdValue()}.",
                        new JObject { ["kind"] = "NotOnCircuit" });
                // The wire starts at the connector origin, not the family insertion point used for
                // the distance ranking.
                XYZ dPt = dConn.Origin;

                // Plan distance from device to panel, or null without a panel; it feeds the
                // overshoot note, the default-length cap and the result.
                double? distance = panelPt != null
                    ? (double?)(WireToolsShared.Flat(panelPt).DistanceTo(WireToolsShared.Flat(dPt))) : null;

                // Where the far end goes: an explicit endPoint, else straight at the panel from the
                // device at the requested length.
                XYZ endPoint;
                string endChosenBy;
                if (endPointIn != null)
                {
                    // The caller's Z is discarded, so the wire stays at the connector's elevation.
                    endPoint = new XYZ(endPointIn.X, endPointIn.Y, dPt.Z);
                    endChosenBy = "endPoint";
                    // 0.1 is in Revit internal units (feet), so an endPoint within about 1.2
                    // inches of the device in plan is rejected.
                    if (WireToolsShared.Flat(endPoint).DistanceTo(WireToolsShared.Flat(dPt)) < 0.1)
                        throw new McpException(McpErrors.InvalidParams,
                            "endPoint is on top of the device; a homerun needs some length.");
                }
                else
                {
                    if (panelPt == null)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"Circuit {circuit.Id.GetIdValue()} is not fed by a panel, so the homerun has " +
                            "nothing to point at. Pass endPoint.",
                            new JObject { ["kind"] = "NoPanel", ["circuitId"] = circuit.Id.GetIdValue() });

                    // Plan vector from the device to the panel. Its length is the same as
                    // distance, but it is measured from the connector rather than the insertion
                    // point.
                    XYZ dir = WireToolsShared.Flat(panelPt) - WireToolsShared.Flat(dPt);
                    if (dir.GetLength() < 0.1)
                        throw new McpException(McpErrorCodes.StateConflict,
                            "The device sits directly over the panel in plan, so there is no direction " +
                            "to point the homerun. Pass endPoint.",
                            new JObject { ["kind"] = "NoDirection" });

                    double length;
                    if (requestedLength != null)
                    {
                        length = requestedLength.Value;
                        endChosenBy = "towardPanel(length)";
                        // Overshooting the panel is allowed; only a note is added.
                        if (distance != null && length > distance.Value)
                            notes.Add($"The requested length {McpUnits.Inv(McpGeom.Len(length))} " +
                                      $"{McpUnits.LengthSymbol} is longer than the " +
                                      $"{McpUnits.Inv(McpGeom.Len(distance.Value))} " +
                                      $"{McpUnits.LengthSymbol} to the panel, so the homerun runs past it.");
                    }
                    else
                    {
                        // Half a paper inch of the drawing the caller is editing, between 1 and 10 ft,
                        // and no more than half the way to the panel.
                        int scale = 96;
                        // Scale 96 is the fallback when the view's scale cannot be read or is not
                        // positive.
                        try { if (view.Scale > 0) scale = view.Scale; } catch { }
                        // Half a paper inch times the scale gives model inches, which
                        // InchesPerFoot turns into feet. For example, scale 96 gives 48 inches (4
                        // ft), scale 48 gives 2 ft, and scale 384 gives 16 ft, clamped to 10.
                        length = Math.Max(MinLengthFt, Math.Min(MaxLengthFt,
                            PaperInches * scale / MepCurveShared.InchesPerFoot));
                        // The half-distance cap runs after the clamp, so it can go below
                        // MinLengthFt. For example, a panel 1.5 ft away gives a 0.75 ft run.
                        if (distance != null && length > distance.Value * 0.5)
                            length = distance.Value * 0.5;
                        endChosenBy = "towardPanel(defaultLength)";
                    }

                    XYZ dir2 = dir.Normalize();
                    // The far end is the connector moved length feet along the unit plan
                    // direction, kept at the connector's Z.
                    endPoint = new XYZ(dPt.X + dir2.X * length, dPt.Y + dir2.Y * length, dPt.Z);
                }

                // This check matters most on the deviceId path; the nearest-device path already
                // chose only from shown devices.
                if (!shownInView.Contains(device.Id))
                    throw WireToolsShared.NotVisible(doc, view, new[] { device.Id.GetIdValue() });

                // An existing homerun from this device in this view is only replaced when
                // replaceExisting is set. If any of it is shared with another circuit, deleting it
                // would strip that circuit, so stop rather than damage the model.
                var wireCircuitsBefore = new WireCircuits();
                // The same WireCircuits instance is passed in here and later queried with Of to
                // see which circuits each existing wire carries.
                var existing = WireToolsShared.HomerunsFrom(
                    WireToolsShared.CircuitWiresInView(doc, view, circuit, wireCircuitsBefore), device);
                // Reaching past this point with existing wires means replaceExisting is true.
                if (existing.Count > 0 && !replaceExisting)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Device {device.Id.GetIdValue()} already has a homerun on circuit " +
                        $"{circuit.Id.GetIdValue()} in this view (wire(s) " +
                        $"[{string.Join(",", existing.Select(w => w.Id.GetIdValue()))}]). Pass " +
                        "replaceExisting=true to redraw it.",
                        new JObject
                        {
                            ["kind"] = "HomerunExists",
                            ["existingWireIds"] = McpJson.Ids(existing.Select(w => w.Id.GetIdValue()))
                        });
                // A wire reported as carrying more than one circuit counts as shared; one shared
                // wire is enough to stop the whole replacement.
                var shared = existing.Where(w => wireCircuitsBefore.Of(w).Count > 1).ToList();
                if (shared.Count > 0)
                {
                    // Lists the other circuits for the error, without this circuit and without
                    // duplicates.
                    var otherCircuits = shared.SelectMany(w => wireCircuitsBefore.Of(w))
                        .Select(c => c.Id.GetIdValue()).Where(i => i != circuit.Id.GetIdValue()).Distinct().ToList();
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Device {device.Id.GetIdValue()}'s homerun on circuit {circuit.Id.GetIdValue()} " +
                        $"in this view (wire(s) [{string.Join(",", shared.Select(w => w.Id.GetIdValue()))}]) is " +
                        $"shared with circuit(s) [{string.Join(",", otherCircuits)}], so replacing it would " +
                        "delete their homerun too; it was left alone. Delete it with delete_elements first " +
                        "if that is really intended.",
                        new JObject
                        {
                            ["kind"] = "HomerunShared",
                            ["sharedWireIds"] = McpJson.Ids(shared.Select(w => w.Id.GetIdValue())),
                            ["otherCircuitIds"] = McpJson.Ids(otherCircuits)
                        });
                }
                // Captured before the transaction, because these elements are deleted inside it
                // and the ids are still reported in the result.
                var replacedIds = existing.Select(w => w.Id).ToList();
                // Snapshots this circuit and the device's other circuits before any change,
                // leaving out circuits the device itself feeds; MembershipChanges compares against
                // this after the wire is drawn.
                var circuitsBefore = WireToolsShared.Snapshot(
                    new[] { circuit }.Concat(
                        WireToolsShared.CircuitsOf(device).Values.Where(c => !WireToolsShared.IsFedBy(c, device))));

                McpWriteScope scope = null;
                using (scope = new McpWriteScope(uiapp))
                using (TransactionGroup tg = new TransactionGroup(doc, "Draw homerun"))
                {
                    // The group lets the membership check below undo a transaction that has
                    // already been committed.
                    tg.Start();
                    try
                    {
                        JObject wireJson;
                        using (Transaction t = new Transaction(doc, "Draw homerun"))
                        {
                            t.Start();
                            // Old wires are deleted in the same transaction as the new wire is
                            // created, so a failed create also restores them.
                            if (replacedIds.Count > 0)
                                doc.Delete(replacedIds);

                            ElementId typeId = WireToolsShared.ResolveWireType(doc, wireTypeId, circuit);

                            // The far end's Z is forced to the connector's Z again, so both
                            // vertices lie at the same elevation.
                            IList<XYZ> vertices = WireToolsShared.Vertices(dPt,
                                new XYZ(endPoint.X, endPoint.Y, dPt.Z));

                            Wire wire;
                            try
                            {
                                // The wire is attached to the device connector at its start; the
                                // far end gets no connector and stays free.
                                wire = Wire.Create(doc, typeId, view.Id, wiringType,
                                    vertices, dConn, null);
                            }
                            catch (Exception ex)
                            {
                                // Thrown inside the transaction's using block, so the transaction
                                // is disposed uncommitted and the outer catch rolls the group
                                // back.
                                throw new McpException(McpErrorCodes.ServerError,
                                    $"Revit refused the homerun wire: {ex.Message}",
                                    new JObject { ["kind"] = "RevitApiFailed" });
                            }

                            // Regenerating first lets the membership comparison and the wire's
                            // circuit lookup see the new wire.
                            doc.Regenerate();

                            // The transaction is committed here, before the check; undoing it
                            // depends on rolling back the group.
                            scope.Commit(t, "Draw homerun");

                            // Drawing the homerun must not change any circuit's membership; if it
                            // did, roll back rather than silently rewire elsewhere.
                            var changed = WireToolsShared.MembershipChanges(doc, circuitsBefore);
                            // Any change throws, and the McpException catch rolls back the group,
                            // undoing both the deletion and the new wire.
                            if (changed.Count > 0)
                                throw new McpException(McpErrorCodes.StateConflict,
                                    "Drawing the homerun changed circuit membership, so it was " +
                                    "rolled back and the model is unchanged.",
                                    new JObject
                                    {
                                        ["kind"] = "WireNetworkMerge",
                                        ["circuitChanges"] = new JArray(changed.ToArray())
                                    });

                            var wireCircuits = new WireCircuits();
                            wireJson = WireToolsShared.WireToJson(wire, wireCircuits);
                            var carrying = wireCircuits.Of(wire);
                            // A wire Revit did not put on the target circuit is kept and only
                            // reported in a note.
                            if (!carrying.Any(c => c.Id == circuit.Id))
                                notes.Add($"Revit did not put the new wire on circuit " +
                                          $"{circuit.Id.GetIdValue()} " +
                                          $"(it carries: [{string.Join(",", carrying.Select(c => c.Id.GetIdValue()))}]).");
                            else if (carrying.Count > 1)
                                notes.Add("The device is on wiring shared with other circuits, so the homerun " +
                                          "carries them too (circuitIds [" +
                                          string.Join(",", carrying.Select(c => c.Id.GetIdValue())) + "]).");
                        }

                        // Refresh DM's record of this circuit only.
                        WireToolsShared.DmRefresh dm = WireToolsShared.RefreshDm(uidoc,
                            new[] { circuit });
                        // Called only after the DM refresh, so all changes in the group end up as
                        // one undo step.
                        tg.Assimilate();

                        var result = new JObject
                        {
                            ["viewId"] = view.Id.GetIdValue(),
                            ["viewName"] = view.Name,
                            ["circuitId"] = circuit.Id.GetIdValue(),
                            ["circuitNumber"] = McpJson.StrOrNull(() => circuit.CircuitNumber),
                            ["panelId"] = panel != null ? (JToken)panel.Id.GetIdValue() : JValue.CreateNull(),
                            ["deviceId"] = device.Id.GetIdValue(),
                            ["deviceChosenBy"] = deviceChosenBy,
                            ["endChosenBy"] = endChosenBy,
                            ["wiringType"] = WireToolsShared.Name(wiringType),
                            ["wire"] = wireJson
                        };
                        // The reported length is the plan distance actually drawn, which with an
                        // explicit endPoint can differ from any requested value.
                        McpUnits.SetNamedLength(result, "length", WireToolsShared.Flat(endPoint).DistanceTo(WireToolsShared.Flat(dPt)));
                        if (distance != null)
                            McpUnits.SetNamedLength(result, "distanceToPanel", distance.Value);
                        if (replacedIds.Count > 0)
                            result["replacedWireIds"] = McpJson.Ids(replacedIds.Select(id => id.GetIdValue()));
                        if (notes.Count > 0)
                            result["notes"] = new JArray(notes.Cast<object>().ToArray());
                        WireToolsShared.NoteDm(result, dm);
                        scope.AttachWarnings(result);
                        // Returned from inside the using blocks, so the scope and group are
                        // disposed after Assimilate has already run.
                        return (JToken)result;
                    }
                    catch (McpException) { try { tg.RollBack(); } catch { } throw; }
                    catch (Exception ex)
                    {
                        // Rollback errors are ignored so that the original failure's message is
                        // the one reported; the McpException catch above rolls back the same way
                        // but rethrows the error unchanged.
                        try { tg.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Drawing the homerun failed (rolled back): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            });
        }
    }
}
