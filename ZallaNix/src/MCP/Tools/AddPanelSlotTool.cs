/*
 * Adds a spare or a space to one slot of a panel's schedule and returns the circuit that now fills
 * it. Arguments are checked before any work is dispatched to Revit, so malformed input fails
 * without opening a transaction. On the Revit side, the panel is checked, the slot is mapped to a
 * schedule cell and confirmed empty, the insertion is committed, and the new circuit id is read
 * back from the same cell. An optional OCP trip is then set in a second transaction. Both
 * transactions run inside one transaction group, which is rolled back as a whole on any failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.MCP.CircuitEdit;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using DB = Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `add_panel_slot` — put a spare or a space on a panel's schedule at a chosen slot.
    ///
    /// The slot is addressed by panel-schedule slot number, resolved through
    /// PanelScheduleView.GetCellsBySlotNumber, and the result is confirmed against the
    /// cell's contents before and after the insertion.
    ///
    /// A spare can optionally be given its OCP trip in the same call, in its own
    /// transaction after the insertion commits.
    /// </summary>
    internal static class AddPanelSlotTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long panelId = args.Value<long?>("panelId")
                           ?? throw new McpException(McpErrorCodes.InvalidParams, "panelId is required.");
            int slot = args.Value<int?>("slot")
                       ?? throw new McpException(McpErrorCodes.InvalidParams,
                           "slot is required (the panel-schedule slot number to fill).");
            // A missing kind becomes an empty string, so it fails the check below with the same
            // message as an unknown kind.
            string kind = (args.Value<string>("kind") ?? "")
                          .Trim().ToLowerInvariant();
            if (kind != "spare" && kind != "space")
                throw new McpException(McpErrorCodes.InvalidParams, "kind is required and must be 'spare' or 'space'.");

            // Optional OCP trip for a spare, as a non-negative number of amps.
            bool hasOcp = args["ocpTrip"] != null && args["ocpTrip"]!.Type != JTokenType.Null;
            // Stays 0 and is only read when hasOcp is true.
            double ocpAmps = 0;
            if (hasOcp)
            {
                if (kind != "spare")
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "ocpTrip applies only to a spare (a space has no breaker).");
                // A numeric token or a string token such as "20" both go through the same parse,
                // so 20 and "20" give 20.0 amps, while "-5", "NaN" or "abc" are rejected.
                string trip = args["ocpTrip"]!.ToString();
                if (!double.TryParse(trip, NumberStyles.Float, CultureInfo.InvariantCulture,
                        out ocpAmps) || double.IsNaN(ocpAmps) || double.IsInfinity(ocpAmps) ||
                    ocpAmps < 0)
                {
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"'{trip}' is not a valid OCP trip rating; it must be a non-negative " +
                        "number of amps.");
                }
            }

            // Everything from here on runs through the dispatcher, because the Revit document is
            // read and changed below.
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var ui = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(ui);
                Document doc = ui.Document;

                // The pattern match fails for a missing element, for an element that is not a
                // FamilyInstance, and for a family instance that is not a panel.
                if (!(doc.GetElement(DmExtensions.MakeElementId(panelId)) is FamilyInstance fi) ||
                    !DistributionEquipment.IsPanel(fi))
                {
                    throw new McpException(McpErrorCodes.NotFound,
                        $"panelId {panelId} is not a panel / distribution equipment managed by " +
                        $"{McpServerHost.Product}.",
                        new JObject { ["kind"] = "NotAPanel" });
                }

                // Both are declared outside the using blocks so that the write scope's warnings
                // and the new id are still reachable when the result is built after the group has
                // closed.
                McpWriteScope? sc = null;
                long newCircuitId = 0;

                // The group holds both the insertion and the OCP transaction, so a failure in
                // either rolls back both.
                using (sc = new McpWriteScope(uiapp, 1))
                using (TransactionGroup tg = new TransactionGroup(doc, "Add panel slot (MCP)"))
                {
                    tg.Start();
                    try
                    {
                        PanelScheduleView view = MoveCircuitTool.FindOrCreateScheduleView(
                            doc, panelId, out _);

                        // GetCellsBySlotNumber fills these lists; null or empty lists mean the
                        // slot number has no cell in this schedule.
                        IList<int> columns = null, rows = null;
                        view.GetCellsBySlotNumber(slot, ref columns, ref rows);
                        if (columns == null || columns.Count == 0 || rows == null || rows.Count == 0)
                        {
                            throw new McpException(McpErrorCodes.InvalidParams,
                                $"Slot {slot} is not a valid slot in panel {panelId}'s schedule.",
                                new JObject { ["kind"] = "SlotNotFound" });
                        }
                        // Only the first cell returned for the slot is used, both for the
                        // occupancy check and for the insertion.
                        int col = columns[0];
                        int row = rows[0];

                        // The slot must hold nothing right now, and a circuit afterwards.
                        ElementId occupant = null;
                        // If reading the cell throws, the slot is treated as empty and the
                        // insertion goes ahead.
                        try { occupant = view.GetCircuitIdByCell(col, row); } catch { }
                        // Only a positive circuit id counts as an occupant.
                        if (occupant != null && occupant != ElementId.InvalidElementId &&
                            occupant.GetIdValue() > 0)
                        {
                            throw new McpException(McpErrorCodes.StateConflict,
                                $"Slot {slot} is already occupied (circuit " +
                                $"{occupant.GetIdValue()}). Choose an empty slot.",
                                new JObject { ["kind"] = "SlotOccupied" });
                        }

                        using (Transaction tx = new Transaction(doc, "Add " + kind))
                        {
                            tx.Start();
                            if (kind == "spare") view.AddSpare(col, row);
                            else view.AddSpace(col, row);
                            // Regenerates before committing so the new circuit can be read from
                            // the cell once the transaction ends.
                            doc.Regenerate();
                            sc.Commit(tx, "Add " + kind);
                        }

                        // Reads the circuit id from the cell the spare or space was just added to.
                        // An empty result becomes a ServerError, and the catch below rolls back
                        // the group.
                        ElementId created = view.GetCircuitIdByCell(col, row);
                        if (created == null || created == ElementId.InvalidElementId)
                        {
                            throw new McpException(McpErrorCodes.ServerError,
                                $"The {kind} was not created at slot {slot}.",
                                new JObject { ["kind"] = "CreateFailed" });
                        }
                        newCircuitId = created.GetIdValue();

                        // A spare may be given its trip in the same call. It gets its own
                        // transaction, after the insertion has committed.
                        if (hasOcp &&
                            doc.GetElement(created) is ElectricalSystem createdSpare)
                        {
                            using (Transaction tx2 = new Transaction(doc, "Set spare OCP"))
                            {
                                tx2.Start();
                                // `ocpAmps` was validated at entry.
                                CircuitEditService.ApplySpareOcp(createdSpare, ocpAmps);
                                doc.Regenerate();
                                sc.Commit(tx2, "Set spare OCP");
                            }
                        }

                        // Assimilate merges the committed transactions into the single named
                        // group.
                        tg.Assimilate();
                    }
                    catch (McpException)
                    {
                        // The rollback is wrapped so that a failure there cannot replace the
                        // original McpException, which is rethrown with its own code and kind.
                        try { tg.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception also rolls back the whole group and is reported as a
                        // ServerError, with the Revit message included.
                        try { tg.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            $"Add {kind} failed: {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // Looks the circuit up again after the group has closed. If it cannot be found,
                // the result carries only the circuit id.
                var es = doc.GetElement(DmExtensions.MakeElementId(newCircuitId)) as ElectricalSystem;
                JObject result = es != null
                    ? CircuitToolsShared.CircuitToJson(es, true)
                    : new JObject { ["circuitId"] = newCircuitId };

                result["slot"] = slot;
                result["kind"] = kind;
                if (hasOcp && es != null)
                {
                    // The rating is read back from the circuit rather than echoed from the input.
                    // A failure to read it leaves ocpTrip out of the result.
                    try { result["ocpTrip"] = es.Rating; } catch { }
                }
                sc?.AttachWarnings(result);
                return result;
            });
        }
    }
}
