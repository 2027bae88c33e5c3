/*
 * Builds JSON views and structured MCP errors for circuit and panel tools over Revit's electrical
 * model. MembershipSnapshot, taken before a change, and UnrequestedMembers, called after it, give
 * the element ids Revit added to a circuit without being asked. WireNetworkMergeError turns those
 * ids into a rollback error and uses BridgingWires to name the wires involved; NoteAllowedMerge
 * annotates the result when merging is permitted instead. RefreshDmAfterCircuitChange rewrites
 * panel and circuit data in its own transaction. ReadSlots maps each panel slot number to its
 * occupant from every assigned system's slot list, and PanelAssignFailure uses that map to report
 * either a capacity error or a compatibility error. Most Revit property reads sit in empty
 * catches, so an unreadable property falls back to an empty or default value instead of aborting
 * the tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared helpers for circuit/panel tools.
    /// </summary>
    internal static class CircuitToolsShared
    {
        /// <summary>
        /// The circuit data a circuit/panel write refreshes in place.
        /// </summary>
        public const string RefreshedCircuitData =
            "wire size, breaker, description, feeder callout";

        /// <summary>
        /// The follow-up read after a write that consumed panel capacity.
        /// </summary>
        internal const string OccupancyReadHint = "list_panel_slots";

        /// <summary>
        /// Collects the member ids before building the object, so elementCount is filled even when
        /// includeElementIds is false. The panel fields are JSON null whenever BaseEquipment is
        /// null or throws.
        /// </summary>
        public static JObject CircuitToJson(ElectricalSystem es, bool includeElementIds = true)
        {
            var elemIds = new JArray();
            try
            {
                // If enumeration throws partway through, the ids gathered so far are kept, and
                // elementCount counts only those.
                foreach (Element el in es.Elements)
                    elemIds.Add(el.Id.GetIdValue());
            }
            catch
            {
            }

            Element baseEquip = null;
            try
            {
                // A BaseEquipment read that throws is treated the same as a circuit with no panel.
                baseEquip = es.BaseEquipment;
            }
            catch
            {
            }

            bool connected = baseEquip != null;
            var j = new JObject
            {
                ["circuitId"] = es.Id.GetIdValue(),
                ["systemType"] = es.SystemType.ToString(),
                ["circuitNumber"] = SafeStr(() => es.CircuitNumber),
                ["connectedToPanel"] = connected,
                ["panelId"] = connected ? (JToken)baseEquip.Id.GetIdValue() : JValue.CreateNull(),
                ["panelName"] = connected ? (JToken)SafeStr(() => es.PanelName) : JValue.CreateNull(),
                ["name"] = SafeStr(() => es.Name),
                ["elementCount"] = elemIds.Count
            };
            // The array is always built because elementCount needs its size; only including it in
            // the output is optional.
            if (includeElementIds) j["elementIds"] = elemIds;
            return j;
        }

        /// <summary>
        /// Turns a null result or any exception into an empty string, so a JSON field reads ""
        /// rather than null or failing. The string converts implicitly to a JToken.
        /// </summary>
        private static JToken SafeStr(Func<string> f)
        {
            try
            {
                return f() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The error data carries only the kind, so a caller can branch on error.data.kind without
        /// parsing the message.
        /// </summary>
        public static McpException Fail(int code, string kind, string message)
        {
            return new McpException(code, message, new JObject {["kind"] = kind});
        }

        // --- Revit's wire-aware re-circuit, made visible ------------------------------------------
        //
        // When the MEP model re-circuits an element Revit also re-circuits everything it is WIRED
        // to, because a wire has one circuit and the connected ends must agree. So one requested
        // id can come back with more devices on its new circuit and fewer on the old one. The
        // mutation calls snapshot circuit membership before/after and describe that delta.

        /// <summary>
        /// Every element currently assigned to the circuit, as element ids.
        /// </summary>
        public static HashSet<long> MembershipSnapshot(ElectricalSystem circuit)
        {
            var ids = new HashSet<long>();
            // A null or deleted circuit yields an empty set, so a later UnrequestedMembers call on
            // it also returns an empty list.
            if (circuit == null || !circuit.IsValidObject) return ids;
            try
            {
                foreach (Element e in circuit.Elements)
                    ids.Add(e.Id.GetIdValue());
            }
            catch
            {
            }

            return ids;
        }

        /// <summary>
        /// Members Revit carried onto the circuit that were neither there before nor requested —
        /// i.e. the wire-connected devices Revit dragged along.
        /// </summary>
        public static List<long> UnrequestedMembers(ElectricalSystem circuit,
            HashSet<long> before, IEnumerable<ElementId> requested)
        {
            // Copies before into a new set, so adding the requested ids does not change the
            // caller's snapshot. A null before counts as empty.
            var asked = new HashSet<long>(before ?? new HashSet<long>());
            if (requested != null)
                foreach (ElementId r in requested)
                    asked.Add(r.GetIdValue());
            // Membership is read fresh and filtered against before plus requested. Example: before
            // {1,2}, requested {3}, members now {1,2,3,4,5} gives [4,5].
            return MembershipSnapshot(circuit).Where(id => !asked.Contains(id)).ToList();
        }

        /// <summary>
        /// The wire ids reachable from the given elements by walking their electrical connectors.
        /// </summary>
        public static HashSet<long> BridgingWires(Document doc, IEnumerable<long> networkElementIds)
        {
            // Breadth-first walk over electrical connectors. seen prevents revisiting, and a
            // duplicate seed id is queued once. A seed that is itself a wire is added to the
            // result only if some other walked element's connector points back to it, because
            // wires are recorded only when found as a peer.
            var wires = new HashSet<long>();
            var seen = new HashSet<long>();
            var queue = new Queue<long>();
            foreach (long id in networkElementIds ?? Enumerable.Empty<long>())
                if (seen.Add(id)) queue.Enqueue(id);
            // The limit checks the number of distinct ids discovered, not the number processed.
            // Once 2000 ids are known, the loop ends even with items still queued, and the wires
            // found so far are returned.
            int cap = 2000; // guard the walk
            while (queue.Count > 0 && seen.Count < cap)
            {
                // A deleted id gives a null element; both casts then give null, cm is null, and
                // the id is skipped.
                Element cur = doc.GetElement(DmExtensions.MakeElementId(queue.Dequeue()));
                // FamilyInstance (most MEP devices) and the wire itself both carry a
                // ConnectorManager; a generic element does not.
                ConnectorManager cm =
                    (cur as FamilyInstance)?.MEPModel?.ConnectorManager ??
                    (cur as Wire)?.ConnectorManager;
                if (cm == null) continue;
                try
                {
                    // One try covers the whole connector loop. An exception drops the remaining
                    // connectors of this element only; the walk goes on with the rest of the
                    // queue.
                    foreach (Connector c in cm.Connectors)
                    {
                        if (c.Domain != Domain.DomainElectrical) continue;
                        foreach (Connector peer in c.AllRefs)
                        {
                            Element owner = null;
                            try
                            {
                                owner = peer.Owner;
                            }
                            catch
                            {
                            }

                            // A peer whose owner cannot be read, or which points back at the
                            // current element, is ignored.
                            if (owner == null || owner.Id == cur.Id) continue;
                            // Circuit objects are not walked through, so the search follows device
                            // and wire connections only.
                            if (owner is ElectricalSystem) continue;
                            long pid = owner.Id.GetIdValue();
                            // Wires are both recorded and queued, so chains such as device, wire,
                            // device, wire are followed to their ends. Non-wire owners are queued
                            // but not recorded.
                            if (owner is Wire) wires.Add(pid);
                            if (seen.Add(pid)) queue.Enqueue(pid);
                        }
                    }
                }
                catch
                {
                    // keep what was gathered so far
                }
            }

            return wires;
        }

        /// <summary>
        /// The rollback message for a batch Revit dragged wired-on members into: names what was
        /// requested, what was actually moved, which circuits will now be empty, which wires
        /// caused it, and the opt-in.
        /// </summary>
        public static McpException WireNetworkMergeError(
            Autodesk.Revit.DB.Document doc,
            ElectricalSystem circuit, List<long> dragged,
            IEnumerable<ElementId> requested, string toolName)
        {
            // Count enumerates requested once; a null sequence reports 0 requested.
            int asked = requested != null ? requested.Count() : 0;

            // Which other circuits on the same panel are now empty.
            var wouldEmpty = new JArray();
            try
            {
                // An exception anywhere in this block leaves wouldEmpty with whatever circuits
                // were added before it.
                FamilyInstance baseEq = circuit.BaseEquipment;
                if (baseEq?.MEPModel != null)
                {
                    // Every other circuit on the same panel whose member count is zero is listed.
                    // That includes one whose count could not be read, since n stays 0.
                    foreach (ElectricalSystem es in baseEq.MEPModel.GetAssignedElectricalSystems())
                    {
                        if (es == null || !es.IsValidObject || es.Id == circuit.Id) continue;
                        int n = 0;
                        try { n = es.Elements?.Size ?? 0; } catch { }
                        if (n > 0) continue;
                        wouldEmpty.Add(new JObject
                        {
                            ["circuitId"] = es.Id.GetIdValue(),
                            ["circuitNumber"] = SafeStr(() => es.CircuitNumber)
                        });
                    }
                }
            }
            catch
            {
            }

            // The wires are searched from the dragged elements, because those are the ones the
            // wires pulled across.
            HashSet<long> wires = BridgingWires(doc, dragged);
            // Both arrays are capped at 50 entries. unrequestedCount still carries the full
            // dragged total, but the full wire count is not reported.
            var draggedArr = new JArray(dragged.Take(50).Cast<object>().ToArray());
            var wireArr = new JArray(wires.Take(50).Cast<object>().ToArray());

            string message =
                $"{toolName} was asked to re-circuit {asked} element(s), but Revit moved " +
                $"{dragged.Count} ADDITIONAL element(s) onto circuit " +
                $"{circuit.Id.GetIdValue()} as well, so the " +
                "whole operation was ROLLED BACK and the model is unchanged. Cause: Revit WIRES " +
                "connect the requested device(s) to devices on other circuits, and a wire belongs " +
                "to exactly one circuit — so re-circuiting one device drags every wire-connected " +
                "device with it and empties the circuits they came from" +
                (wouldEmpty.Count > 0 ? $" ({wouldEmpty.Count} circuit(s) would have been emptied)" : "") +
                ". Fix the model first (delete or re-draw the wires that span circuits — see the " +
                "wireIds in error.data, and get_connectors on a device shows its wires), or pass " +
                "allowWireNetworkMerge=true if merging these circuits is genuinely what you want.";

            // StateConflict with kind WireNetworkMerge lets callers tell this rollback apart from
            // other failures and retry with allowWireNetworkMerge.
            return new McpException(McpErrorCodes.StateConflict, message, new JObject
            {
                ["kind"] = "WireNetworkMerge",
                ["circuitId"] = circuit.Id.GetIdValue(),
                ["requestedCount"] = asked,
                ["unrequestedCount"] = dragged.Count,
                ["unrequestedElementIds"] = draggedArr,
                ["wouldEmptyCircuits"] = wouldEmpty,
                ["wireIds"] = wireArr
            });
        }

        /// <summary>
        /// Refreshes DorleRa's persisted state for an in-place circuit change in its own
        /// transaction:
        ///   1. panel/feeder parameters for every touched panel;
        ///   2. the circuit data of every valid circuit that has a panel and members.
        /// </summary>
        public static void RefreshDmAfterCircuitChange(Document doc, IEnumerable<ElementId> touchedIds,
            params ElectricalSystem[] circuits)
        {
            // Starting a Revit Transaction here means the caller must not have another transaction
            // open on doc. The panel updates run before the circuit updates within the same
            // commit.
            using (var refreshTrans = new Transaction(doc, "Update feeder/circuit parameters"))
            {
                refreshTrans.Start();
                // 1) panel parameters for every touched panel
                if (touchedIds != null)
                    foreach (ElementId id in touchedIds)
                    {
                        // Ids that are not family instances, or not panels, are ignored, so
                        // touchedIds may mix devices and panels.
                        var panel = doc.GetElement(id) as FamilyInstance;
                        if (panel != null && DistributionEquipment.IsPanel(panel))
                        {
                            // The ref argument is required by the call; its value is not used
                            // afterwards.
                            bool statusChanged = false;
                            DistributionEquipment.UpdatePanelAndFeederParameters(panel, ref statusChanged);
                        }
                    }

                // 2) circuit rows for every healthy, deduplicated circuit we touched
                var refreshed = new HashSet<long>();
                // circuits is a params array, so callers may pass none, one or several. Null
                // entries and deleted circuits are skipped.
                if (circuits != null)
                    foreach (ElectricalSystem circuit in circuits)
                    {
                        if (circuit == null || !circuit.IsValidObject) continue;
                        // Deduplication is by id, so the same circuit passed twice, for example as
                        // both source and target of a move, is updated only once.
                        if (!refreshed.Add(circuit.Id.GetIdValue())) continue;
                        bool hasBase = false, hasElements = false;
                        try
                        {
                            // A read that throws leaves the flag false, and that circuit is then
                            // skipped.
                            hasBase = circuit.BaseEquipment != null;
                        }
                        catch
                        {
                        }

                        try
                        {
                            hasElements = circuit.Elements != null && circuit.Elements.Size > 0;
                        }
                        catch
                        {
                        }

                        // A circuit left without a panel or without members, such as one emptied
                        // by a move, is not updated.
                        if (!hasBase || !hasElements) continue;
                        DistributionEquipment.UpdateCircuit(circuit);
                    }

                // Regenerate applies the parameter writes to the model before the transaction
                // commits.
                doc.Regenerate();
                refreshTrans.Commit();
            }
        }

        /// <summary>
        /// Seeds the Revit rating of a branch circuit from DorleRa's breaker sizing, and its
        /// frame size when one is found. Feeders, circuits without a panel and empty circuits are
        /// left alone.
        /// </summary>
        public static void SeedRevitRatingFromDm(ElectricalSystem es)
        {
            // Guard order matters: invalid, unpanelled, empty and feeder circuits all return
            // before any breaker sizing is attempted.
            if (es == null || !es.IsValidObject) return;
            try
            {
                if (es.BaseEquipment == null) return; // needs a panel binding
                if (es.Elements == null || es.Elements.Size == 0) return;
                if (Circuit.IsFeeder(es)) return;

                var info = ElementInfo.GetCircuitInfo(es);
                bool confident = false;
                // The same confident flag is passed to both sizing calls; its final value is not
                // read here.
                int size = Circuit.GetBreakerSize(es, info, ref confident);
                int frame = Circuit.GetBreakerFrameSize(es, info, ref confident);
                // A size of 0 or less means no sizing was found, so Rating is left as it was. The
                // frame is written only when it is positive.
                if (size <= 0) return;

                // If SetFrameSize below throws, the empty catch keeps the Rating already written.
                es.Rating = size;
                if (frame > 0) Circuit.SetFrameSize(es, frame);
            }
            catch
            {
            }
        }

        /// <summary>Stamps an allowed batch merge onto the result so the caller can see that other
        /// circuits were emptied and have DorleRa re-sync them.</summary>
        public static void NoteAllowedMerge(JObject result, List<long> dragged)
        {
            // Nothing is stamped when no merge happened, so a normal result carries no merge keys.
            if (result == null || dragged == null || dragged.Count == 0) return;
            // Unlike the rollback error, this list is not capped.
            result["mergedInElementIds"] = new JArray(dragged.Cast<object>().ToArray());
            result["mergedInCount"] = dragged.Count;
            result["wireNetworkMerge"] =
                "allowWireNetworkMerge=true was passed, so Revit also moved " +
                $"{dragged.Count} wire-connected element(s) you did NOT request onto this circuit, " +
                "emptying the circuit(s) they came from (an emptied circuit becomes a spare and " +
                "keeps its panel slot; delete_elements removes it). Verify the panel schedule.";
            // The merge emptied OTHER circuits, so the panel needs a recalculate.
            result["recalculateNeeded"] = true;
            result["dorleRaDataRefreshed"] =
                "DorleRa's data was refreshed for the target circuit, but this merge " +
                "emptied other circuits, so the panel is NOT fully consistent — run recalculate " +
                "(scope 'part' on this panel is enough) once you have " +
                "confirmed the merge is what you wanted.";
        }

        /// <summary>
        /// Calculation posture for a write that refreshes DorleRa's persisted copy in place.
        /// </summary>
        public static void NoteNoRecalculateNeeded(JObject result)
        {
            // Sets recalculateNeeded to false, which NoteAllowedMerge overwrites with true if it
            // runs later on the same result.
            if (result == null) return;
            result["recalculateNeeded"] = false;
            result["dorleRaDataRefreshed"] =
                "DorleRa's data for the affected circuit (wire size, breaker, description, feeder callout) was updated in place — " +
                "do NOT run recalculate for this change. A recalculate is only needed for project-wide fault / voltage-drop numbers " +
                "or a fully synced single-line.";
        }

        // --- Panel slot / occupancy analysis -------------------------------------------------------
        //
        // Circuit AREAS (runs of poles down one breaker column) and SLOTS are different things: one
        // wide breaker occupies several slots, so a count of free slots does not say whether a
        // multi-pole circuit would fit. Everything below reads the panel's assigned systems.

        internal sealed class SlotInfo
        {
            /// <summary>
            /// Slot number, starting at 1.
            /// </summary>
            public int Slot;
            public string State = "free"; // circuit | spare | space | free
            /// <summary>
            /// Id of the occupying system; 0 for a free slot or an unreadable id.
            /// </summary>
            public long CircuitId;
            public string CircuitNumber;
            /// <summary>
            /// The occupying system's pole count, repeated on each slot it holds.
            /// </summary>
            public int Poles;
            /// <summary>
            /// True only for the first slot in the system's slot list.
            /// </summary>
            public bool IsStart;
            public string LoadName;
        }

        internal sealed class PanelSlots
        {
            public int TotalSlots;
            /// <summary>
            /// Pole fields count occupied slots, taken from each system's slot list rather than
            /// from its pole count.
            /// </summary>
            public int CircuitPoles; // real circuits' poles
            public int SparePoles;
            public int SpacePoles;
            public int FreePoles;    // genuinely free slots
            /// <summary>
            /// These count systems, not slots.
            /// </summary>
            public int CircuitCount, SpareCount, SpaceCount;
            /// <summary>
            /// Longest free run, measured with the detected stride or with 1 when the stride is
            /// unknown.
            /// </summary>
            public int LargestBreakerPolesThatFit;
            public int SlotStride;   // 1 = single-column panel, 2 = two-column, 0 = cannot tell
            /// <summary>
            /// Filled only when SlotStride is 0; it measures the same free slots with a stride of
            /// 2.
            /// </summary>
            public int LargestBreakerPolesThatFitIfTwoColumn; // upper bound when stride is unknown
            /// <summary>
            /// Set when the panel has no usable max-pole value and reports at most one slot, so the
            /// slot totals cannot be relied on.
            /// </summary>
            public bool SlotCountUnknown;
            public readonly List<SlotInfo> Slots = new List<SlotInfo>();
            public readonly List<int> FreeSlots = new List<int>();
        }

        /// <summary>
        /// Maps a panel's slots → occupants straight from its assigned systems, and derives the
        /// free poles and the largest breaker that fits, taking the slot stride into account.
        /// </summary>
        public static PanelSlots ReadSlots(FamilyInstance panel)
        {
            // A null panel returns all zeros with SlotCountUnknown set.
            var ps = new PanelSlots();
            if (panel == null)
            {
                ps.SlotCountUnknown = true;
                return ps;
            }

            try
            {
                // A count that cannot be read becomes 0, which can then make the slot count
                // unknown.
                ps.TotalSlots = DistributionEquipment.NumberOfCircuits(panel);
            }
            catch
            {
                ps.TotalSlots = 0;
            }

            // Missing or unset max-pole value with no usable count: there is no count to trust.
            var maxParam = SafeParam(panel, BuiltInParameter.RBS_ELEC_MAX_POLE_BREAKERS);
            // The flag is set before the attached circuits are read, so it stays set even if their
            // slots later raise TotalSlots. A negative count also satisfies the at-most-one test.
            ps.SlotCountUnknown = (maxParam == null || !maxParam.HasValue) && ps.TotalSlots <= 1;
            if (ps.TotalSlots < 0) ps.TotalSlots = 0;

            // slot number → info, derived from every assigned system's own slot assignments
            var occupied = new Dictionary<int, SlotInfo>();
            // Maps each gap between a system's first two slots to the number of systems that show
            // that gap.
            var startCounts = new Dictionary<int, int>();
            foreach (ElectricalSystem es in AssignedSystems(panel))
            {
                // A system that lists the panel among its elements is the one feeding it. It holds
                // no slot in this panel, so it is skipped.
                if (IsFeederOf(es, panel)) continue;
                string use = ClassifySlotUse(es);
                int poles = 1;
                try
                {
                    // A pole count of 0, or one that cannot be read, becomes 1.
                    poles = Math.Max(1, es.PolesNumber);
                }
                catch
                {
                }

                long id = 0;
                try
                {
                    id = es.Id.GetIdValue();
                }
                catch
                {
                }

                string cn = null, ln = null;
                try
                {
                    cn = es.CircuitNumber;
                }
                catch
                {
                }

                try
                {
                    ln = es.LoadName;
                }
                catch
                {
                }

                // If two systems claim the same slot, the later one in the assigned list replaces
                // the earlier one in the map, while both still add to the pole counts.
                var slots = OccupiedSlots(es, poles);
                bool first = true;
                foreach (int s in slots)
                {
                    if (s <= 0) continue;
                    occupied[s] = new SlotInfo
                    {
                        Slot = s, State = use, CircuitId = id, CircuitNumber = cn,
                        Poles = poles, IsStart = first, LoadName = ln
                    };
                    first = false;
                }

                // stride: distance between a circuit's first two slots
                if (slots.Count >= 2)
                {
                    // Uses the first two slots as listed. Example: "1,3,5" adds one vote for a gap
                    // of 2. Zero or negative gaps are not counted.
                    int gap = slots[1] - slots[0];
                    if (gap > 0) startCounts[gap] = startCounts.TryGetValue(gap, out int c) ? c + 1 : 1;
                }

                // Counters add slots.Count, so a system with no readable slots adds to its count
                // but adds no poles.
                if (use == "space")
                {
                    ps.SpaceCount++;
                    ps.SpacePoles += slots.Count;
                }
                else if (use == "spare")
                {
                    ps.SpareCount++;
                    ps.SparePoles += slots.Count;
                }
                else
                {
                    ps.CircuitCount++;
                    ps.CircuitPoles += slots.Count;
                }

                // Trust the attached circuit's span, not just the panel's claim of how many slots
                // it has.
                foreach (int s in slots)
                    if (s > ps.TotalSlots) ps.TotalSlots = s;
            }

            // every slot nobody occupies is free
            for (int s = 1; s <= ps.TotalSlots; s++)
            {
                // Slots run from 1 to TotalSlots in order, so FreeSlots ends up ascending.
                if (occupied.TryGetValue(s, out var si))
                {
                    ps.Slots.Add(si);
                }
                else
                {
                    ps.Slots.Add(new SlotInfo {Slot = s, State = "free"});
                    ps.FreeSlots.Add(s);
                    ps.FreePoles++;
                }
            }

            // Chooses the most common gap, and breaks ties with the smaller gap. Example: gap 2
            // seen 5 times and gap 1 seen 5 times gives 1. With no multi-slot systems the stride
            // is 0.
            ps.SlotStride = startCounts.Count == 0
                ? 0
                : startCounts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
            // An unknown stride is measured as 1, so the largest fitting breaker is then read
            // straight down the numbering.
            ps.LargestBreakerPolesThatFit = LongestFreeRun(ps.FreeSlots, ps.TotalSlots,
                ps.SlotStride > 0 ? ps.SlotStride : 1);
            // The second measurement is kept so the summary can report the two-column reading
            // alongside the first.
            if (ps.SlotStride == 0)
                ps.LargestBreakerPolesThatFitIfTwoColumn = LongestFreeRun(ps.FreeSlots, ps.TotalSlots, 2);
            return ps;
        }

        /// <summary>
        /// Null and deleted systems are dropped. An exception during enumeration keeps the systems
        /// collected so far.
        /// </summary>
        private static List<ElectricalSystem> AssignedSystems(FamilyInstance panel)
        {
            var result = new List<ElectricalSystem>();
            try
            {
                MEPModel mep = panel.MEPModel;
                if (mep == null) return result;
                foreach (ElectricalSystem es in mep.GetAssignedElectricalSystems())
                    if (es != null && es.IsValidObject) result.Add(es);
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Uses the Circuit helper's element list and compares each member to the panel by id. Any
        /// exception counts as not a feeder.
        /// </summary>
        private static bool IsFeederOf(ElectricalSystem es, FamilyInstance panel)
        {
            try
            {
                foreach (Element el in Circuit.ElectricalSystem_Elements(es))
                    if (el != null && el.Id == panel.Id) return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// SPACE is checked before SPARE. The load name match is trimmed and case-insensitive. If
        /// reading CircuitType throws, the name checks are also skipped and the system counts as a
        /// circuit.
        /// </summary>
        private static string ClassifySlotUse(ElectricalSystem es)
        {
            string ln = null;
            try
            {
                ln = es.LoadName;
            }
            catch
            {
            }

            string up = (ln ?? "").Trim().ToUpperInvariant();
            try
            {
                if (es.CircuitType == CircuitType.Space || up == "SPACE") return "space";
                if (es.CircuitType == CircuitType.Spare || up == "SPARE") return "spare";
            }
            catch
            {
            }

            return "circuit";
        }

        /// <summary>All slots a system occupies, from the model's own SlotIndex assignments with a
        /// StartSlot + k*2 arithmetic fallback.</summary>
        private static List<int> OccupiedSlots(ElectricalSystem es, int poles)
        {
            // Parses SlotIndex as comma-separated integers and drops blanks, non-numbers and
            // values of 0 or less. Example: "1, 3,x,5" gives [1,3,5].
            var list = new List<int>();
            string si = null;
            try
            {
                si = es.SlotIndex;
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(si))
            {
                foreach (string part in si.Split(','))
                {
                    if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0)
                        list.Add(v);
                }
            }

            // The fallback runs only when SlotIndex yielded no usable slot.
            if (list.Count == 0)
            {
                int start = 0;
                try
                {
                    start = es.StartSlot;
                }
                catch
                {
                }

                if (start > 0)
                {
                    // Example: StartSlot 7 with 3 poles gives 7, 9, 11. A StartSlot of 0 or less
                    // leaves the list empty, so the system occupies no slot.
                    for (int i = 0; i < poles; i++) list.Add(start + i * 2);
                }
            }

            return list;
        }

        /// <summary>Longest contiguous (stride-aligned) run of free slots. 0 when nothing is free.</summary>
        private static int LongestFreeRun(List<int> freeSlots, int totalSlots, int stride)
        {
            // From every free slot it counts how many slots at s, s+stride, s+2·stride… are free
            // in a row. Example: free {2,4,6,7} in 8 slots gives 3 with stride 2 (2,4,6) and 2
            // with stride 1 (6,7).
            if (freeSlots == null || freeSlots.Count == 0) return 0;
            // A stride below 1 would never advance t, so it is forced to 1.
            if (stride < 1) stride = 1;
            var set = new HashSet<int>(freeSlots);
            int best = 0;
            for (int s = 1; s <= totalSlots; s++)
            {
                if (!set.Contains(s)) continue;
                int run = 0;
                for (int t = s; t <= totalSlots && set.Contains(t); t += stride) run++;
                if (run > best) best = run;
            }

            return best;
        }

        /// <summary>
        /// A null element or a throwing lookup both give null, which callers treat as a missing
        /// parameter.
        /// </summary>
        private static Parameter SafeParam(Element e, BuiltInParameter bip)
        {
            try
            {
                return e?.get_Parameter(bip);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The panel's own distribution-system name — the first thing to compare when a
        /// circuit refuses to place on it.</summary>
        private static JToken DistributionSystemName(FamilyInstance panel)
        {
            // Prefers the parameter's display string. Otherwise it resolves the stored element id
            // to that element's name, and returns JSON null when neither works.
            var p = SafeParam(panel, BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM);
            if (p == null) return JValue.CreateNull();
            try
            {
                string vs = p.AsValueString();
                if (!string.IsNullOrEmpty(vs)) return vs;
            }
            catch
            {
            }

            try
            {
                ElementId id = p.AsElementId();
                if (id == null || id == ElementId.InvalidElementId) return JValue.CreateNull();
                Element ds = panel.Document.GetElement(id);
                // An element with a null name gives an empty string rather than JSON null.
                return ds == null ? (JToken) JValue.CreateNull() : ds.Name ?? "";
            }
            catch
            {
                return JValue.CreateNull();
            }
        }

        /// <summary>Serialises a PanelSlots snapshot summary.</summary>
        public static JObject SlotSummaryToJson(PanelSlots ps)
        {
            // usedPoles adds all three pole kinds. A panel with zero total slots also reports
            // isFull true, because FreePoles is 0.
            var s = new JObject
            {
                ["totalSlots"] = ps.TotalSlots,
                ["usedPoles"] = ps.CircuitPoles + ps.SparePoles + ps.SpacePoles,
                ["freePoles"] = ps.FreePoles,
                ["circuitPoles"] = ps.CircuitPoles,
                ["sparePoles"] = ps.SparePoles,
                ["spacePoles"] = ps.SpacePoles,
                ["circuitCount"] = ps.CircuitCount,
                ["spareCount"] = ps.SpareCount,
                ["spaceCount"] = ps.SpaceCount,
                ["largestBreakerPolesThatFit"] = ps.LargestBreakerPolesThatFit,
                ["slotStride"] = ps.SlotStride,
                ["isFull"] = ps.FreePoles == 0
            };
            // Utilization is written only when the slot count can be trusted. Example: 30 used of
            // 42 gives 0.7143.
            if (!ps.SlotCountUnknown && ps.TotalSlots > 0)
                s["poleUtilization"] = Math.Round((double) (ps.CircuitPoles + ps.SparePoles + ps.SpacePoles) / ps.TotalSlots, 4,
                    MidpointRounding.AwayFromZero);
            // With an unknown stride, the single-column figure is flagged as an upper bound. The
            // two-column figure is added only when it is positive and differs from it.
            if (ps.SlotStride == 0)
            {
                s["largestBreakerPolesThatFitIsUpperBound"] = true;
                if (ps.LargestBreakerPolesThatFitIfTwoColumn > 0 &&
                    ps.LargestBreakerPolesThatFitIfTwoColumn != ps.LargestBreakerPolesThatFit)
                    s["largestBreakerPolesThatFitIfTwoColumn"] = ps.LargestBreakerPolesThatFitIfTwoColumn;
            }

            // Only the first 64 free slots are listed, and the truncation flag tells the caller
            // there are more.
            s["freeSlots"] = new JArray(ps.FreeSlots.Take(64).Cast<object>().ToArray());
            if (ps.FreeSlots.Count > 64) s["freeSlotsTruncated"] = true;
            if (ps.SlotCountUnknown)
                s["note"] =
                    "This panel carries no 'Max #1 Pole Breakers' value and has no circuits, so its " +
                    "slot count is unknown — the counts above are a floor, not the panel's real " +
                    "capacity. Set it with create_panel's maxSinglePoleBreakers (at creation) or " +
                    "set_parameter RBS_ELEC_MAX_POLE_BREAKERS.";
            return s;
        }

        /// <summary>
        /// The standard failure for a panel refusal: reads the panel's own slot occupancy and its
        /// distribution system, then names the actual cause (panel full vs. incompatible) instead
        /// of Revit's bare message.
        /// </summary>
        public static McpException PanelAssignFailure(FamilyInstance panel, ElectricalSystem circuit,
            string revitMessage, string verb)
        {
            // Ids and names default to 0 and "" when unreadable, so the message can always be
            // built.
            long panelId = 0;
            string panelName = "";
            try
            {
                panelId = panel.Id.GetIdValue();
            }
            catch
            {
            }

            try
            {
                panelName = panel.Name;
            }
            catch
            {
            }

            // A pole count of 0 or less, or one that cannot be read, is treated as 1 so the
            // capacity comparisons stay meaningful.
            int poles = 1;
            try
            {
                poles = Math.Max(1, circuit.PolesNumber);
            }
            catch
            {
            }

            // If ReadSlots throws, ps stays null, there is no slot summary, and the code falls
            // through to the mismatch error.
            PanelSlots ps = null;
            try
            {
                ps = ReadSlots(panel);
            }
            catch
            {
            }

            var data = new JObject
            {
                ["panelId"] = panelId,
                ["panelName"] = panelName,
                ["requiredPoles"] = poles
            };
            if (ps != null) data["slotSummary"] = SlotSummaryToJson(ps);

            // Only blame slot exhaustion when slots actually look scarce: too few free poles, or
            // (with a known stride) the longest free run can't hold this many slots.
            bool slotsExhausted = ps != null && !ps.SlotCountUnknown &&
                ((ps.FreePoles < poles) ||
                 (ps.SlotStride > 0 && ps.LargestBreakerPolesThatFit < poles));

            // Example: 4 free poles, a 3-pole circuit, stride 2 and a longest run of 2 counts as
            // exhausted through the run test, and the message explains the missing contiguous run.
            if (slotsExhausted)
            {
                data["kind"] = "PanelSlotsExhausted";
                // The free-pole reason takes priority over the run reason when both apply.
                string why = ps.FreePoles < poles
                    ? $"only {ps.FreePoles} free pole(s) remain of {ps.TotalSlots}"
                    : $"{ps.FreePoles} pole(s) are free but the longest run in one column is " +
                      $"{ps.LargestBreakerPolesThatFit}, so a {poles}-pole breaker has nowhere contiguous to land";
                return new McpException(McpErrorCodes.StateConflict,
                    $"Panel {panelId} ('{panelName}') has no room for this {poles}-pole circuit: {why}. " +
                    "Read the panel's occupancy with list_panel_slots; free a slot (delete_elements on " +
                    "a spare, or edit_circuits op move some other circuit elsewhere), or enlarge the panel by raising its " +
                    "'Max #1 Pole Breakers' (set_parameter RBS_ELEC_MAX_POLE_BREAKERS). " +
                    $"Revit reported: {revitMessage}",
                    data);
            }

            // Every case that is not clear slot exhaustion is reported as a mismatch, under
            // ServerError rather than StateConflict.
            data["kind"] = "PanelMismatch";
            data["panelDistributionSystem"] = DistributionSystemName(panel);
            try
            {
                // Voltage is converted from Revit internal units to volts. If the conversion
                // throws, the key is left out.
                data["circuitVoltage"] = UnitUtils.ConvertFromInternalUnits(circuit.Voltage, UnitTypeId.Volts);
            }
            catch
            {
            }

            try
            {
                data["circuitSystemType"] = circuit.SystemType.ToString();
            }
            catch
            {
            }

            // Without a trusted snapshot the message cannot rule out capacity, so it hedges before
            // giving the compatibility advice.
            string lead = !(ps != null && !ps.SlotCountUnknown)
                ? "The panel's slot count could not be read, so capacity could not be ruled out; check it with " +
                  "list_panel_slots. Otherwise this is a compatibility problem: "
                : "The panel still has free slots, so this is a compatibility problem, not capacity: ";
            return new McpException(McpErrorCodes.ServerError,
                $"Could not {verb} panel {panelId} ('{panelName}'): {revitMessage}. " + lead +
                "check that the panel's distribution system (voltage / phase / wires) matches " +
                "the circuit's voltage and pole count — compare panelDistributionSystem and " +
                "circuitVoltage in error.data, and see list_distribution_systems.",
                data);
        }

        /// <summary>
        /// The defined electrical system types a device exposes on its electrical connectors.
        /// </summary>
        public static List<ElectricalSystemType> CircuitableConnectorTypes(Element device)
        {
            // Returns one entry per electrical connector, so duplicates are kept. Undefined types
            // and types that cannot be read are skipped.
            var list = new List<ElectricalSystemType>();
            var connMgr = (device as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (connMgr == null) return list;
            foreach (Connector c in connMgr.Connectors)
            {
                if (c.Domain != Domain.DomainElectrical) continue;
                ElectricalSystemType t;
                try
                {
                    t = c.ElectricalSystemType;
                }
                catch
                {
                    continue;
                }

                if (t != ElectricalSystemType.UndefinedSystemType)
                    list.Add(t);
            }

            return list;
        }

        /// <summary>
        /// Why a device cannot be put on a circuit at all: no MEPModel, no connector manager, or
        /// no electrical connector. Lets a caller fix the model instead of guessing at ids.
        /// </summary>
        public static string DescribeNotCircuitable(Element device)
        {
            // Checks run from the coarsest to the finest: not a family instance, then no connector
            // manager, then no electrical connector.
            var fi = device as FamilyInstance;
            if (fi == null) return "it is not a family instance with an MEP model";
            var connMgr = fi.MEPModel?.ConnectorManager;
            if (connMgr == null) return "it has no MEP connectors (no MEPModel/ConnectorManager)";
            int total = 0;
            var found = new List<string>();
            foreach (Connector c in connMgr.Connectors)
            {
                if (c.Domain != Domain.DomainElectrical) continue;
                total++;
                try
                {
                    found.Add(c.ElectricalSystemType.ToString());
                }
                catch
                {
                }
            }

            if (total == 0) return "it has no electrical connector";
            // Reaching this point only means at least one electrical connector exists; this method
            // does not inspect the types themselves. found lists the distinct type names that
            // could be read.
            return $"its electrical connector(s) have no circuitable system type (found: " +
                   $"{string.Join(", ", found.Distinct())})";
        }

        /// <summary>
        /// Thin pass-through, so circuit tools can parse id lists from this class.
        /// </summary>
        public static List<long> ReadIds(JToken tok)
        {
            return ArgParse.ReadIdList(tok);
        }

        /// <summary>Electrical systems of the given type that a device is assigned to.</summary>
        public static List<ElectricalSystem> ExistingSystemsOfType(FamilyInstance fi, ElectricalSystemType type)
        {
            // A null device, a missing MEP model or a failed read gives an empty list. A system
            // that throws while being checked is skipped.
            var result = new List<ElectricalSystem>();
            ISet<ElectricalSystem> sys = null;
            try
            {
                sys = fi?.MEPModel?.GetElectricalSystems();
            }
            catch
            {
            }

            if (sys == null) return result;
            foreach (ElectricalSystem es in sys)
            {
                try
                {
                    if (es != null && es.IsValidObject && es.SystemType == type) result.Add(es);
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Explains why ElectricalSystem.Create refused — usually because the device is already
        /// on a circuit of that type, so its connector is spoken for. Lists the pre-existing
        /// circuits so the caller can assign them by id instead.
        /// </summary>
        public static McpException BuildCreateFailureError(Document doc, List<ElementId> elemIds,
            ElectricalSystemType systemType, long? intendedPanelId, string revitMessage)
        {
            // Devices that are not family instances, or that have no existing circuit of this
            // type, are left out of the report.
            var devices = new JArray();
            var detail = new List<string>();
            bool anyUnassigned = false;
            ElectricalSystem sampleUnassigned = null;
            int unassignedCount = 0;
            foreach (ElementId id in elemIds)
            {
                var fi = doc.GetElement(id) as FamilyInstance;
                if (fi == null) continue;

                var existing = ExistingSystemsOfType(fi, systemType);
                if (existing.Count == 0) continue;

                var circs = new JArray();
                foreach (ElectricalSystem es in existing)
                {
                    Element baseEquip = null;
                    try
                    {
                        baseEquip = es.BaseEquipment;
                    }
                    catch
                    {
                    }

                    bool connected = baseEquip != null;
                    long cid = es.Id.GetIdValue();
                    // The plain-string form can be tested with IsNullOrEmpty and placed directly
                    // into the detail text.
                    string pname = SafeStrRaw(() => es.PanelName);
                    if (!connected)
                    {
                        anyUnassigned = true;
                        unassignedCount++;
                        // Holds the last unassigned circuit seen. It is used only when exactly one
                        // was found, so it is then that circuit.
                        sampleUnassigned = es;
                    }

                    circs.Add(new JObject
                    {
                        ["circuitId"] = cid,
                        ["connectedToPanel"] = connected,
                        ["panelId"] = connected ? (JToken) baseEquip.Id.GetIdValue() : JValue.CreateNull(),
                        ["panelName"] = connected ? (JToken) pname : JValue.CreateNull()
                    });
                    detail.Add($"{id.GetIdValue()} ('{fi.Name}') → circuit {cid} " +
                               (connected
                                   ? $"(already fed by panel {baseEquip.Id.GetIdValue()}" +
                                     (string.IsNullOrEmpty(pname) ? "" : $" '{pname}'") + ")"
                                   : "(no panel assigned)"));
                }

                devices.Add(new JObject
                {
                    ["elementId"] = id.GetIdValue(),
                    ["name"] = fi.Name,
                    ["existingCircuits"] = circs
                });
            }

            // When no device explains the refusal, a generic CreateFailed error is returned, with
            // Revit's message appended only if there is one.
            if (devices.Count == 0)
                return Fail(McpErrorCodes.ServerError, "CreateFailed",
                    $"Revit could not create a {systemType} circuit from the given device(s)" +
                    (string.IsNullOrEmpty(revitMessage) ? "" : ": " + revitMessage) +
                    ". Common causes: the devices' connector system types are mixed, or none has an unused " +
                    $"connector matching the {systemType} circuit type.");

            // Point at the fix that actually applies: when the only pre-existing circuit has no
            // panel, name the move call that assigns it.
            string fix;
            // Exactly one unassigned circuit gets a ready-made move call, with the intended panel
            // filled in when known. Several unassigned circuits get general advice. If every
            // existing circuit has a panel, the advice points to add or move_devices.
            if (unassignedCount == 1 && sampleUnassigned != null)
            {
                long scid = sampleUnassigned.Id.GetIdValue();
                fix = intendedPanelId.HasValue
                    ? $"That circuit ({scid}) has no panel — to assign it, call edit_circuits op move " +
                      $"{{ circuitId: {scid}, panelId: {intendedPanelId.Value} }}."
                    : $"That circuit ({scid}) has no panel — to assign one, call edit_circuits op move " +
                      $"{{ circuitId: {scid}, panelId: <panel> }}.";
            }
            else if (anyUnassigned)
            {
                fix = "For each device already on an unassigned circuit (no panel), assign that EXISTING circuit to a panel with " +
                      "edit_circuits op move { circuitId, panelId } — do NOT create a new one.";
            }
            else
            {
                fix = "Those circuits already have panels; add the device(s) to a different circuit with edit_circuits ops add / move_devices, " +
                      "or edit_circuits op remove first if you truly want a fresh circuit.";
            }

            // intendedPanelId is echoed as JSON null when absent, so the key is always present.
            var data = new JObject
            {
                ["kind"] = "AlreadyCircuited",
                ["systemType"] = systemType.ToString(),
                ["devices"] = devices,
                ["intendedPanelId"] = intendedPanelId.HasValue
                    ? (JToken) intendedPanelId.Value
                    : JValue.CreateNull()
            };

            // devices.Count counts only the devices found on an existing circuit of this type,
            // which can be fewer than the ids requested.
            return new McpException(McpErrorCodes.StateConflict,
                $"Cannot create a new {systemType} circuit: {devices.Count} of the device(s) are ALREADY on a " +
                $"{systemType} circuit, so their connector is not free for a new one " +
                $"[{string.Join("; ", detail)}]. {fix} " +
                "(edit_circuits op create only builds a NEW circuit from an unused connector.)",
                data);
        }

        /// <summary>
        /// Same fallback as SafeStr, but returns a plain string for use in message text and
        /// comparisons.
        /// </summary>
        private static string SafeStrRaw(Func<string> f)
        {
            try
            {
                return f() ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
