/*
 * Validates a JSON request, then on Revit's thread picks a circuit and one of its devices, works
 * out an end point, and draws one wire from the device's connector on that circuit, either toward
 * the panel or to a given end point. Argument parsing and cross-argument checks happen before
 * dispatch. Everything touching the model runs inside the RevitDispatcher callback. The chosen
 * device fixes the connector, and that connector's origin drives the end point, the distance to
 * the panel and the existing-homerun check. The wire is created inside a transaction group, so a
 * membership change, a Revit refusal or any later failure rolls the whole group back; on success a
 * JSON summary with notes and warnings is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Draws a circuit's homerun: a wire from one of the circuit's devices, pointing toward the circuit's panel
    /// (or ending at an explicit <c>endPoint</c>).
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><b>No <c>deviceId</c>:</b> the device nearest the panel in plan, among the circuit's devices visible
    ///   in the view.</item>
    /// <item><b>With <c>deviceId</c>:</b> that device; with <c>circuitId</c> too, it must be on that circuit.</item>
    /// <item><b>Length:</b> an explicit length, or by default half an inch of paper at the view's scale (clamped
    ///   between one and ten feet, and never more than half the way to the panel).</item>
    /// <item><b>Replacing an existing homerun:</b> <c>replaceExisting=true</c> deletes the device's homerun on the
    ///   circuit first; without it the tool refuses. A homerun shared with other circuits is never replaced.</item>
    /// </list>
    /// </remarks>
    internal static class DrawHomerunTool
    {
        /// <summary>
        /// Paper length of the default homerun, in inches; it is multiplied by the view scale and
        /// divided by 12 to get model feet. At scale 96 that is 0.5 * 96 / 12 = 4 feet.
        /// </summary>
        private const double PaperInches = 0.5;
        /// <summary>
        /// Lower clamp on the default length only. It does not apply to an explicit length, nor to
        /// the half-distance cap applied after the clamp.
        /// </summary>
        private const double MinLengthFt = 1.0;
        /// <summary>
        /// Upper clamp on the default length. At scale 480 the raw value 0.5 * 480 / 12 = 20 feet
        /// is cut to 10.
        /// </summary>
        private const double MaxLengthFt = 10.0;

        /// <summary>
        /// Validation errors before dispatch are thrown directly. Errors inside the callback
        /// surface through the returned task.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpError.InvalidParams, "request is required.", null);
            var circuitId = args.Value<long?>("circuitId");
            var deviceId = args.Value<long?>("deviceId");
            if (circuitId == null && deviceId == null)
                throw new McpException(McpError.InvalidParams,
                    "Pass circuitId (the device nearest its panel is used) or deviceId (or both).", null);
            // An endPoint that is not a JSON object is treated as absent, so it neither fixes the
            // end nor conflicts with a length.
            var endArg = args["endPoint"] as JObject;
            var endPoint = endArg != null ? ArgParse.ReadPoint(endArg, "endPoint", true, 0.0, false) : null;
            // ReadNamedLength reads the lengthFeet / lengthMeters / length forms into one value.
            // Null means the default length is computed later from the view scale.
            var length = ArgParse.ReadNamedLength(args, "length");
            if (length != null && length <= 0) throw new McpException(McpError.InvalidParams,
                "lengthFeet / lengthMeters / length must be a positive length.", null);
            // The two are exclusive because an end point already fixes both the direction and the
            // distance.
            if (length != null && endPoint != null) throw new McpException(McpError.InvalidParams,
                "Pass endPoint OR a length (lengthFeet / lengthMeters / length), not both — endPoint fixes where the homerun ends.", null);
            var viewId = args.Value<long?>("viewId");
            var wireTypeId = args.Value<long?>("wireTypeId");
            // Only an explicit true enables replacement; a missing value or false keeps the
            // refusal.
            var replaceExisting = args.Value<bool?>("replaceExisting") == true;
            var wiringType = WireToolsShared.ReadWiringType(args);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The target document comes from the args, and the plan view is resolved against
                // it. shownInView is computed once and reused for both visibility checks on the
                // device.
                var ui = DocumentTarget.Resolve(uiapp, args);
                var doc = ui.Document;
                var view = WireToolsShared.ResolvePlanView(ui, viewId);
                var shownInView = AnnotationShared.ElementsShownIn(doc, view);
                var notes = new List<string>();

                // ---- what the caller asked about: a circuit, a device, or both -------------------------
                ElectricalSystem circuit;
                FamilyInstance device;
                string deviceChosenBy;
                // With a deviceId the device is fixed. The circuit is then either checked against
                // it or, without circuitId, taken as the device's single circuit.
                if (deviceId != null)
                {
                    device = WireToolsShared.ResolveDevice(doc, deviceId.Value, "deviceId");
                    if (circuitId != null)
                    {
                        circuit = WireToolsShared.ResolveCircuit(doc, circuitId.Value);
                        if (WireToolsShared.ConnectorOnCircuit(device, circuit) == null)
                            throw new McpException(-32003,
                                $"Device {deviceId.Value} is not on circuit {circuitId.Value}.",
                                new JObject { ["kind"] = "NotOnCircuit",
                                    ["circuitId"] = circuitId.Value, ["elementId"] = deviceId.Value });
                    }
                    else circuit = WireToolsShared.SingleCircuitOf(device, "deviceId");
                    deviceChosenBy = "deviceId";
                }
                else
                {
                    // circuitId cannot be null here, because a request with neither id was
                    // rejected before dispatch.
                    circuit = WireToolsShared.ResolveCircuit(doc, circuitId!.Value);
                    device = null;   // chosen below, after the panel is known
                    deviceChosenBy = "nearestToPanel";
                }

                FamilyInstance panel = null;
                // Reading BaseEquipment can throw, so any failure is treated like a circuit with
                // no panel. panelPoint then stays null, and later steps that need the panel either
                // ask for endPoint or skip the distance.
                try { panel = circuit.BaseEquipment; } catch { }
                var panelPoint = panel != null ? DMUtil.InsertionPoint(panel) : null;

                // ---- which device ----------------------------------------------------------------------
                if (device == null)
                {
                    // Without a panel there is no reference point to rank devices by, so this path
                    // fails before collecting devices.
                    if (panelPoint == null) throw new McpException(-32003,
                        $"Circuit {circuit.Id.GetIdValue()} is not fed by a panel, so there is no 'device nearest " +
                        "the panel'. Pass deviceId (and endPoint), or assign the circuit to a panel first " +
                        "(edit_circuits op move).",
                        new JObject { ["kind"] = "NoPanel", ["circuitId"] = circuit.Id.GetIdValue() });
                    // Holds every candidate regardless of view: non-panel family instances with a
                    // connector on this circuit. Visibility is filtered separately below, so the
                    // NotVisible error can list the hidden candidates.
                    var visibleDevices = new List<FamilyInstance>();
                    // If enumerating circuit.Elements throws, the candidates gathered so far are
                    // kept. An empty list then falls through to the NoDevices error.
                    try
                    {
                        foreach (var d in circuit.Elements)
                            if (d is FamilyInstance fi && !DistributionEquipment.IsPanel(fi)
                                && WireToolsShared.ConnectorOnCircuit(fi, circuit) != null)
                                visibleDevices.Add(fi);
                    }
                    catch { }
                    if (visibleDevices.Count == 0)
                        throw new McpException(-32003,
                            $"Circuit {circuit.Id.GetIdValue()} has no devices to run a homerun from.",
                            new JObject { ["kind"] = "NoDevices", ["circuitId"] = circuit.Id.GetIdValue() });
                    // Separates a circuit with no devices from one whose devices exist but none is
                    // shown in this view.
                    var visible = visibleDevices.Where(d => shownInView.Contains(d.Id)).ToList();
                    if (visible.Count == 0)
                        throw WireToolsShared.NotVisible(doc, view, visibleDevices.Select(d => d.Id.GetIdValue()));

                    // "the device nearest the panel" is judged in plan
                    var pFlat = WireToolsShared.Flat(panelPoint);
                    // OrderBy is stable, so on equal plan distances the earliest device in
                    // circuit.Elements order wins. Example: devices 12 and 7 feet from the panel
                    // in plan give the one at 7.
                    device = visible
                        .OrderBy(d => WireToolsShared.Flat(DMUtil.InsertionPoint(d)).DistanceTo(pFlat))
                        .First();
                }

                // On the nearest-device path this was already checked non-null; here it mainly
                // guards the deviceId-only path, where SingleCircuitOf supplied the circuit.
                var connector = WireToolsShared.ConnectorOnCircuit(device, circuit);
                if (connector == null)
                    throw new McpException(-32003,
                        $"Device {device.Id.GetIdValue()} has no connector on circuit {circuit.Id.GetIdValue()}.",
                        new JObject { ["kind"] = "NotOnCircuit" });
                // The wire starts at the connector origin, and distanceToPanel is measured from
                // it. The device ranking above used insertion points instead.
                var p = connector.Origin;
                double? distanceToPanel = panelPoint == null ? (double?)null
                    : WireToolsShared.Flat(panelPoint).DistanceTo(WireToolsShared.Flat(p));

                // ---- where the homerun ends ------------------------------------------------------------
                XYZ end;
                string endChosenBy;
                if (endPoint != null)
                {
                    // The caller's Z is discarded so the end lies at the connector's elevation.
                    // Because the 0.1 check is in plan, an end point directly above or below the
                    // connector is rejected.
                    end = new XYZ(endPoint.X, endPoint.Y, p.Z);
                    endChosenBy = "endPoint";
                    if (WireToolsShared.Flat(end).DistanceTo(WireToolsShared.Flat(p)) < 0.1)
                        throw new McpException(McpError.InvalidParams,
                            "endPoint is on top of the device; a homerun needs some length.", null);
                }
                else
                {
                    if (panelPoint == null) throw new McpException(-32003,
                        $"Circuit {circuit.Id.GetIdValue()} is not fed by a panel, so the homerun has nothing to point at. Pass endPoint.",
                        new JObject { ["kind"] = "NoPanel", ["circuitId"] = circuit.Id.GetIdValue() });
                    // Plan vector from connector to panel; its length equals distanceToPanel, and
                    // below 0.1 it gives no usable direction.
                    var toPanel = WireToolsShared.Flat(panelPoint) - WireToolsShared.Flat(p);
                    if (toPanel.GetLength() < 0.1)
                        throw new McpException(-32003,
                            "The device sits directly over the panel in plan, so there is no direction to point the homerun. Pass endPoint.",
                            new JObject { ["kind"] = "NoDirection" });
                    double runLength;
                    if (length != null)
                    {
                        runLength = length.Value;
                        endChosenBy = "towardPanel(length)";
                        // An explicit length is kept even when it overshoots the panel; only a
                        // note records it.
                        if (distanceToPanel != null && runLength > distanceToPanel.Value)
                            notes.Add($"The requested length {McpUnits.Inv(McpGeom.Len(runLength))} {McpUnits.LengthSymbol} is longer than the " +
                                      $"{McpUnits.Inv(McpGeom.Len(distanceToPanel.Value))} {McpUnits.LengthSymbol} to the panel, " +
                                      "so the homerun runs past it.");
                    }
                    else
                    {
                        // 96 is the fallback when the view's scale cannot be read or is not
                        // positive.
                        var scale = 96;
                        try { if (view.Scale > 0) scale = view.Scale; } catch { }
                        // Example: scale 48 gives 0.5 * 48 / 12 = 2 feet, inside the 1 to 10
                        // range. Scale 12 gives 0.5, which is raised to 1.
                        runLength = Math.Max(MinLengthFt, Math.Min(MaxLengthFt, PaperInches * scale / 12.0));
                        // This cap runs after the clamp, so it can take the length below
                        // MinLengthFt: a panel 1.5 feet away gives 0.75.
                        if (distanceToPanel != null && runLength > distanceToPanel.Value * 0.5)
                            runLength = distanceToPanel.Value * 0.5;
                        endChosenBy = "towardPanel(defaultLength)";
                    }
                    var direction = toPanel.Normalize();
                    // The end is placed along the unit plan direction at the connector's Z, so the
                    // drawn wire stays level.
                    end = new XYZ(p.X + direction.X * runLength, p.Y + direction.Y * runLength, p.Z);
                }

                // On the nearest-device path the device was picked from visible ones, so this can
                // only fail for an explicitly passed deviceId.
                if (!shownInView.Contains(device.Id))
                    throw WireToolsShared.NotVisible(doc, view, new long[] { device.Id.GetIdValue() });

                // ---- the homerun that would be replaced ------------------------------------------------
                var circuitsBefore = new WireCircuits();
                // circuitsBefore is filled while this circuit's wires in the view are collected.
                // It later maps each wire to all the circuits it carries, which the shared-wire
                // check relies on.
                var existing = WireToolsShared.CircuitWiresInView(doc, view, circuit, circuitsBefore);
                var homeruns = WireToolsShared.HomerunsFrom(existing, device);
                // An existing homerun stops the tool before any write unless replacement was
                // requested.
                if (homeruns.Count > 0 && !replaceExisting)
                    throw new McpException(-32003,
                        $"Device {device.Id.GetIdValue()} already has a homerun on circuit " +
                        $"{circuit.Id.GetIdValue()} in this view (wire(s) [{string.Join(",", homeruns.Select(w => w.Id.GetIdValue()))}]). " +
                        "Pass replaceExisting=true to redraw it.",
                        new JObject { ["kind"] = "HomerunExists",
                            ["existingWireIds"] = McpJson.Ids(homeruns.Select(w => w.Id.GetIdValue())) });

                // Only wires that belong to this circuit alone may be replaced: deleting a wire shared with
                // other circuits would delete their homerun too.
                var sharedWithOthers = homeruns.Where(w => circuitsBefore.Of(w).Count > 1).ToList();
                if (sharedWithOthers.Count > 0)
                {
                    // Lists the other circuits on the shared wires, excluding this one, for the
                    // error payload.
                    var otherCircuitIds = sharedWithOthers
                        .SelectMany(w => circuitsBefore.Of(w))
                        .Select(c => c.Id.GetIdValue())
                        .Where(id => id != circuit.Id.GetIdValue())
                        .Distinct()
                        .ToList();
                    throw new McpException(-32003,
                        $"Device {device.Id.GetIdValue()}'s homerun on circuit {circuit.Id.GetIdValue()} in this view " +
                        $"(wire(s) [{string.Join(",", sharedWithOthers.Select(w => w.Id.GetIdValue()))}]) is " +
                        $"shared with circuit(s) [{string.Join(",", otherCircuitIds)}], so replacing it would delete " +
                        "their homerun too; it was left alone. Delete it with delete_elements first if that is " +
                        "really intended.",
                        new JObject { ["kind"] = "HomerunShared",
                            ["sharedWireIds"] = McpJson.Ids(sharedWithOthers.Select(w => w.Id.GetIdValue())),
                            ["otherCircuitIds"] = McpJson.Ids(otherCircuitIds) });
                }
                // Captured before the write so the deletion inside the transaction needs only ids.
                var replacedIds = homeruns.Select(w => w.Id).ToList();

                // Records membership for this circuit and for each other circuit of the device
                // that IsFedBy does not report as fed by it. It is compared after the commit to
                // detect circuits merged by the new wire.
                var membersBefore = WireToolsShared.Snapshot(
                    new[] { circuit }.Concat(WireToolsShared.CircuitsOf(device).Values
                        .Where(c => !WireToolsShared.IsFedBy(c, device))));

                // ---- draw ------------------------------------------------------------------------------
                using (var scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, "Draw homerun"))
                {
                    // The group wraps the transaction, so a failure found after tx commits, such
                    // as the membership check, can still undo it through group.RollBack.
                    group.Start();
                    try
                    {
                        Wire created;
                        JObject wireJson;
                        using (var tx = new Transaction(doc, "Draw homerun"))
                        {
                            tx.Start();
                            // Deleting in the same transaction as the creation means a failed
                            // creation restores the old homerun along with everything else.
                            if (replacedIds.Count > 0) doc.Delete(replacedIds);
                            var wireType = WireToolsShared.ResolveWireType(doc, wireTypeId, circuit);
                            // Both vertices share the connector's Z; end already has that Z on
                            // both paths.
                            var vertices = WireToolsShared.Vertices(p, new XYZ(end.X, end.Y, p.Z));
                            try
                            {
                                // The connector is passed as the start connection and null as the
                                // end, so only the device end is attached.
                                created = Wire.Create(doc, wireType, view.Id, wiringType, vertices, connector, null);
                            }
                            catch (Exception ex)
                            {
                                throw new McpException(-32000, "Revit refused the homerun wire: " + ex.Message,
                                    new JObject { ["kind"] = "RevitApiFailed" });
                            }
                            // Regenerating before the commit lets circuit membership reflect the
                            // new wire when it is checked.
                            doc.Regenerate();
                            // The group stays open after this commit, so the commit is still
                            // undone if the membership check throws and the catch rolls the group
                            // back.
                            scope.Commit(tx, "Draw homerun");

                            var accidental = WireToolsShared.MembershipChanges(doc, membersBefore);
                            if (accidental.Count > 0)
                                throw new McpException(-32003,
                                    "Drawing the homerun changed circuit membership, so it was rolled back and the model is unchanged.",
                                    new JObject { ["kind"] = "WireNetworkMerge",
                                        ["circuitChanges"] = new JArray(accidental.ToArray()) });

                            // A new WireCircuits is built rather than reusing circuitsBefore,
                            // which was filled before the wire existed.
                            var circuitsAfter = new WireCircuits();
                            wireJson = WireToolsShared.WireToJson(created, circuitsAfter);
                            var carried = circuitsAfter.Of(created);
                            // Neither case fails the call; both become notes. The first covers
                            // Revit leaving the wire off this circuit, the second a wire that
                            // carries several circuits.
                            if (!carried.Any(c => c.Id == circuit.Id))
                                notes.Add($"Revit did not put the new wire on circuit {circuit.Id.GetIdValue()} " +
                                          $"(it carries: [{string.Join(",", carried.Select(c => c.Id.GetIdValue()))}]).");
                            else if (carried.Count > 1)
                                notes.Add("The device is on wiring shared with other circuits, so the homerun carries them too (circuitIds [" +
                                          string.Join(",", carried.Select(c => c.Id.GetIdValue())) + "]).");
                        }
                        // RefreshDm runs before Assimilate, so anything it changes in the document
                        // is merged into the single Draw homerun undo entry along with the
                        // transaction.
                        var refresh = WireToolsShared.RefreshDm(ui, new[] { circuit });
                        group.Assimilate();

                        var json = new JObject
                        {
                            ["viewId"] = view.Id.GetIdValue(), ["viewName"] = view.Name,
                            ["circuitId"] = circuit.Id.GetIdValue(), ["circuitNumber"] = McpJson.StrOrNull(() => circuit.CircuitNumber),
                            ["panelId"] = panel != null ? (JToken)panel.Id.GetIdValue() : JValue.CreateNull(),
                            ["deviceId"] = device.Id.GetIdValue(), ["deviceChosenBy"] = deviceChosenBy,
                            ["endChosenBy"] = endChosenBy, ["wiringType"] = WireToolsShared.Name(wiringType),
                            ["wire"] = wireJson
                        };
                        // The reported length is the plan distance from connector to end: whatever
                        // the explicit endPoint gives, or else the clamped or capped default, or
                        // the explicit length.
                        McpUnits.SetNamedLength(json, "length", WireToolsShared.Flat(end).DistanceTo(WireToolsShared.Flat(p)));
                        if (distanceToPanel != null) McpUnits.SetNamedLength(json, "distanceToPanel", distanceToPanel.Value);
                        if (replacedIds.Count > 0) json["replacedWireIds"] = McpJson.Ids(replacedIds.Select(id => id.GetIdValue()));
                        // Notes become a JSON array only when at least one was added.
                        if (notes.Count > 0) json["notes"] = new JArray(notes.Cast<object>().ToArray());
                        WireToolsShared.NoteDm(json, refresh);
                        scope.AttachWarnings(json);
                        return json;
                    }
                    catch (McpException)
                    {
                        // McpExceptions, including the membership-change error, are rethrown
                        // unchanged after the rollback. A failing rollback is swallowed so the
                        // original error still surfaces.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is wrapped as RevitApiFailed after the same
                        // rollback.
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Drawing the homerun failed (rolled back): " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            });
        }
    }
}
