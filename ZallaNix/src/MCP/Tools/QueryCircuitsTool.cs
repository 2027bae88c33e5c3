/*
 * Lists electrical circuits from the Revit model, either as one flat capped list or grouped by
 * each of several requested devices. Argument checks run first. On the Revit thread, a circuit
 * source is then picked from the single-selector arguments, narrowed by the optional filters,
 * ordered by id, and projected at the requested detail level. The filter step and the projection
 * are local functions that capture the parsed arguments. DeviceGrouping receives them as
 * delegates, so both output shapes filter and project circuits the same way. Both shapes report
 * how many circuits passed the filters alongside how many were returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// `query_circuits` — circuits overall, or a targeted subset.
    /// </summary>
    internal static class QueryCircuitsTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            // Null args are treated as an empty request, which lists every circuit in the document
            // up to the default cap.
            args ??= new JObject();
            long? circuitId = args.Value<long?>("circuitId");
            long? panelId = args.Value<long?>("panelId");
            // A single device, or several at once (`deviceIds`). The array form gives
            // the whole device-to-circuit mapping in one call instead of a round trip
            // per device.
            long? deviceId = args.Value<long?>("deviceId");
            List<long> deviceIds = ArgParse.ReadIdList(args["deviceIds"]);
            string? typeName = args.Value<string>("systemType");
            bool? filterConnectedToPanel = args.Value<bool?>("connectedToPanel");
            string? circuitNumberFilter = args.Value<string>("circuitNumberFilter");
            // The default cap is 50 circuits.
            int maxResults = ArgParse.ReadMaxResults(args, 50);
            // The default returns the standard circuit summary WITHOUT `elementIds`,
            // because those arrays are the bulk of a project-wide listing. Ask for them
            // when you have already narrowed to what you intend to touch.
            string detail = (args.Value<string>("detail") ?? "standard").Trim().ToLowerInvariant();
            // The check runs after trimming and lowercasing, so "Complete" or " IDS " are
            // accepted.
            if (detail != "ids" && detail != "standard" && detail != "complete")
            {
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Unknown detail '{detail}'. Use 'ids' (circuitId, circuitNumber, panelName, " +
                    "elementCount), 'standard' (default — the full circuit summary WITHOUT the " +
                    "per-circuit elementIds), or 'complete' (adds elementIds; pair it with " +
                    "circuitId/panelId/deviceId or maxResults).");
            }
            // A list with a scope is an error, not a silently-ignored scope.
            if (deviceIds.Count > 0 &&
                (circuitId.HasValue || panelId.HasValue || deviceId.HasValue))
            {
                // circuitId, panelId and deviceId may be passed together, but only one of them
                // takes effect, chosen by the precedence in the branches below.
                throw new McpException(McpErrorCodes.InvalidParams,
                    "deviceIds cannot be combined with circuitId, panelId or deviceId. Pass " +
                    "deviceIds alone for the per-device grouping, or one of the others for a " +
                    "flat circuit list.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            }

            ElectricalSystemType? filterType = null;
            if (!string.IsNullOrEmpty(typeName))
            {
                // The parse ignores case, so "power" and "Power" both match an
                // ElectricalSystemType name.
                if (!Enum.TryParse(typeName, true, out ElectricalSystemType t))
                    throw new McpException(McpErrorCodes.InvalidParams, $"Unknown systemType '{typeName}'.");
                filterType = t;
            }

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                IEnumerable<ElectricalSystem> source;
                // circuitId takes precedence over panelId, which takes precedence over deviceId.
                // With none of them given, every ElectricalSystem in the document is the source.
                if (circuitId.HasValue)
                {
                    if (!(doc.GetElement(DmExtensions.MakeElementId(circuitId.Value)) is ElectricalSystem one))
                        throw new McpException(McpErrorCodes.NotFound, $"circuitId {circuitId.Value} is not an ElectricalSystem.",
                            new JObject { ["kind"] = "NotACircuit" });
                    source = new[] { one };
                }
                else if (panelId.HasValue)
                {
                    Element? el = doc.GetElement(DmExtensions.MakeElementId(panelId.Value));
                    if (el == null) throw new McpException(McpErrorCodes.NotFound, $"panelId {panelId.Value} not found.",
                        new JObject { ["kind"] = "NotFound" });
                    if (!(el is FamilyInstance fi) || fi.MEPModel == null)
                        throw new McpException(McpErrorCodes.NotFound, $"panelId {panelId.Value} ('{el.Name}') is not MEP equipment.",
                            new JObject { ["kind"] = "NotMepEquipment" });
                    // For a panel, the source is its assigned systems, meaning the circuits it
                    // feeds. A null result becomes an empty list.
                    source = fi.MEPModel.GetAssignedElectricalSystems() ?? Enumerable.Empty<ElectricalSystem>();
                }
                else if (deviceId.HasValue)
                {
                    Element? el = doc.GetElement(DmExtensions.MakeElementId(deviceId.Value));
                    if (el == null) throw new McpException(McpErrorCodes.NotFound, $"deviceId {deviceId.Value} not found.",
                        new JObject { ["kind"] = "NotFound" });
                    if (!(el is FamilyInstance fi) || fi.MEPModel == null)
                        throw new McpException(McpErrorCodes.NotFound, $"deviceId {deviceId.Value} ('{el.Name}') has no MEP model.",
                            new JObject { ["kind"] = "NoMepModel" });
                    // For a device, the source is the electrical systems the device belongs to,
                    // which can be more than one.
                    source = fi.MEPModel.GetElectricalSystems() ?? Enumerable.Empty<ElectricalSystem>();
                }
                else
                {
                    source = new FilteredElementCollector(doc)
                        .OfClass(typeof(ElectricalSystem))
                        .Cast<ElectricalSystem>();
                }

                // The per-device grouping takes over here. It gets the same filter and projection
                // functions, so its circuits match what the flat list would return.
                if (deviceIds.Count > 0)
                    return DeviceGrouping(doc, deviceIds, Filtered, CircuitToJson, detail,
                        maxResults, filterConnectedToPanel);

                // count = returned, totalCount = every circuit that passed the filters.
                var circuits = new JArray();
                int total = 0;
                // Example: with 120 circuits passing the filters and maxResults 50, the first 50
                // by id are serialised, and the loop goes on only to count, giving count 50 and
                // totalCount 120.
                foreach (ElectricalSystem es in Filtered(source))
                {
                    // Pool counted in full, the response built only while inside the cap.
                    total++;
                    // continue rather than break, so that total still reaches the full filtered
                    // count.
                    if (circuits.Count >= maxResults) continue;
                    circuits.Add(CircuitToJson(es));
                }
                var result = new JObject
                {
                    ["count"] = circuits.Count,
                    ["totalCount"] = total,
                    ["detail"] = detail,
                    ["circuits"] = circuits
                };
                if (filterConnectedToPanel.HasValue)
                    result["connectedToPanelFilter"] = filterConnectedToPanel.Value;
                // In the ids and standard modes the projection has no elementIds, so the note
                // tells the caller how to get them.
                if (detail != "complete") result["elementIdsOmittedNote"] =
                    "Each circuit reports elementCount but NOT elementIds — those arrays are " +
                    "the bulk of a project-wide listing. Use detail:'complete' (ideally with " +
                    "circuitId / panelId / deviceId) when you need the device ids to act on.";
                // The truncation details are derived from the filtered total against the number
                // returned.
                ArgParse.AttachTruncation(result, total, circuits.Count,
                    "Narrow with panelId, deviceId, systemType, connectedToPanel or " +
                    "circuitNumberFilter.");
                return result;

                // Applies the systemType, connectedToPanel and circuitNumberFilter filters
                // and orders the circuits by id.
                IEnumerable<ElectricalSystem> Filtered(IEnumerable<ElectricalSystem> src)
                {
                    // A circuit whose SystemType cannot be read is excluded rather than failing
                    // the whole query.
                    if (filterType.HasValue)
                        src = src.Where(s =>
                        {
                            try { return s.SystemType == filterType.Value; }
                            catch { return false; }
                        });
                    if (filterConnectedToPanel.HasValue)
                        src = src.Where(s =>
                        {
                            bool conn;
                            // "Connected" means the circuit has a BaseEquipment. A read that
                            // throws counts as not connected, so such circuits only pass
                            // connectedToPanel:false.
                            try { conn = ((MEPSystem)s).BaseEquipment != null; }
                            catch { conn = false; }
                            return conn == filterConnectedToPanel.Value;
                        });
                    if (!string.IsNullOrWhiteSpace(circuitNumberFilter))
                        src = src.Where(s =>
                        {
                            // This is a case-insensitive substring match on the circuit number.
                            // For example, the filter "2" matches "2", "12" and "2,4". A circuit
                            // number that cannot be read is treated as empty and only matches a
                            // filter that becomes empty after trimming.
                            string cn = null;
                            try { cn = s.CircuitNumber; } catch { }
                            return (cn ?? "").IndexOf(circuitNumberFilter.Trim(),
                                       StringComparison.OrdinalIgnoreCase) >= 0;
                        });
                    // Ordering by id fixes which circuits fall inside the cap, so repeating the
                    // same call returns the same subset.
                    return src.OrderBy(s => s.Id.GetIdValue());
                }

                // Per-circuit projection at the caller's declared detail level.
                JObject CircuitToJson(ElectricalSystem es)
                {
                    // The ids mode builds the usual summary without elementIds, then keeps only
                    // five of its fields. A field missing from the summary comes through as null.
                    if (detail == "ids")
                    {
                        // Identification + membership only.
                        JObject c = CircuitToolsShared.CircuitToJson(es, includeElementIds: false);
                        return new JObject
                        {
                            ["circuitId"] = c["circuitId"],
                            ["circuitNumber"] = c["circuitNumber"],
                            ["connectedToPanel"] = c["connectedToPanel"],
                            ["panelName"] = c["panelName"],
                            ["elementCount"] = c["elementCount"]
                        };
                    }
                    // Only the complete mode asks the shared serializer for elementIds.
                    return CircuitToolsShared.CircuitToJson(es, detail == "complete");
                }
            });
        }

        // The device↔circuit mapping in one shot: `deviceIds[]` in, one row per
        // device out, each carrying ITS OWN matching circuits (a device can span
        // several circuits, and circuits carry other devices too — so grouping by
        // device, not just a flat union, is what makes the mapping readable).
        // Per-device `found`/`circuitCount` answer "is this mapped at all" without
        // a second call. Output order = input order.
        private static JObject DeviceGrouping(Document d, List<long> dids,
            Func<IEnumerable<ElectricalSystem>, IEnumerable<ElectricalSystem>> applyFilters,
            Func<ElectricalSystem, JObject> circuitJson, string detailLevel,
            int cap, bool? connFilter)
        {
            // byDevice gets one row for each entry in dids, including unknown ids. A duplicated id
            // gives a duplicate row, and its circuits are counted again in total.
            var byDevice = new JArray();
            var notFound = new JArray();
            int total = 0;
            // The response is spent a whole DEVICE at a time: accumulate rows until
            // the next device would breach the cap, then stop. No device is ever
            // reported with a partial circuit list, and a device past the cap degrades
            // to found/circuitCount/empty-circuits rather than vanishing.
            // First device alone over the cap: its row carries the rows it has and
            // circuitsTruncated.
            int listed = 0;       // circuits actually present in returned rows
            // Once set, every later device gets an empty circuits array, even if its circuits
            // would still fit under the cap.
            bool full = false;

            foreach (long wanted in dids)
            {
                var row = new JObject { ["deviceId"] = wanted };
                Element? el = d.GetElement(DmExtensions.MakeElementId(wanted));
                // An unknown id gets found:false with no circuitCount, and its id is also
                // collected into notFoundDeviceIds.
                if (el == null)
                {
                    row["found"] = false;
                    notFound.Add(wanted);
                    byDevice.Add(row);
                    continue;
                }
                row["found"] = true;
                row["name"] = FieldEngine.SafeStr(() => el.Name);
                // An element without an MEP model is found, but it reports zero circuits and a
                // note instead of being treated as an error.
                if (!(el is FamilyInstance fi) || fi.MEPModel == null)
                {
                    // Not connectable. Not an error: the row says WHY there are no circuits.
                    row["circuitCount"] = 0;
                    row["circuits"] = new JArray();
                    row["note"] = "This element has no MEP model, so it cannot be on a circuit.";
                    byDevice.Add(row);
                    continue;
                }

                // The request-level filters and id ordering are applied to each device's own
                // circuits, so circuitCount is the number left after filtering.
                var mine = applyFilters(fi.MEPModel.GetElectricalSystems()
                                            ?? Enumerable.Empty<ElectricalSystem>())
                    .ToList();
                row["circuitCount"] = mine.Count;
                // total is summed before any capping, so it reflects every matching circuit across
                // all devices, with repeats when devices share circuits.
                total += mine.Count;

                var circs = new JArray();
                if (!full)
                {
                    // Example with cap 50: device A has 30 circuits and is listed (listed 30), and
                    // B has 15 and is listed (45). C has 10, and 55 exceeds the cap, so C gets an
                    // empty list and full is set. A later D with 2 circuits is also left empty,
                    // even though 47 would fit.
                    if (listed + mine.Count <= cap)
                    {
                        foreach (ElectricalSystem es in mine)
                            circs.Add(circuitJson(es));
                        listed += mine.Count;
                    }
                    else if (listed == 0)
                    {
                        // Only a first device that alone exceeds the cap is cut part-way. For
                        // example, 80 circuits against a cap of 50 lists the first 50 by id, flags
                        // circuitsTruncated and sets full.
                        foreach (ElectricalSystem es in mine.Take(cap))
                            circs.Add(circuitJson(es));
                        listed = circs.Count;
                        row["circuitsTruncated"] = true;
                        full = true;
                    }
                    else
                    {
                        // A device that does not fit and is not the first gets no circuits.
                        // Setting full here also stops every device after it.
                        full = true;
                    }
                }
                row["circuits"] = circs;
                byDevice.Add(row);
            }

            // count is the number of circuits actually serialised across all rows, while
            // totalCount is the uncapped sum of circuitCount.
            var outp = new JObject
            {
                ["deviceCount"] = byDevice.Count,
                ["count"] = listed,
                ["totalCount"] = total,
                ["detail"] = detailLevel,
                ["byDevice"] = byDevice,
                ["byDeviceNote"] =
                    "One row per requested device, in request order; circuitCount is " +
                    "that device's matching circuits before any maxResults cap. " +
                    "maxResults is spent a whole DEVICE at a time, so a listed device's " +
                    "circuits are all of them: a device past the cap reports its " +
                    "circuitCount with an empty circuits array rather than a partial " +
                    "list. (The single exception is a first device whose own circuits " +
                    "exceed the cap, whose row carries circuitsTruncated.) Rows are not " +
                    "de-duplicated across devices — two devices on the same circuit both " +
                    "report it, which is what makes the device-to-circuit mapping " +
                    "readable without correlating elementIds."
            };
            if (notFound.Count > 0) outp["notFoundDeviceIds"] = notFound;
            if (connFilter.HasValue) outp["connectedToPanelFilter"] = connFilter.Value;
            if (detailLevel != "complete") outp["elementIdsOmittedNote"] =
                "Each circuit reports elementCount but NOT elementIds. Use detail:'complete' " +
                "when you need the other devices on these circuits.";
            // Truncation is judged on circuits, listed against total, not on device rows. Every
            // requested device always gets a row.
            ArgParse.AttachTruncation(outp, total, listed,
                "Narrow with systemType, connectedToPanel or circuitNumberFilter, or ask for " +
                "fewer devices.");
            return outp;
        }
    }
}
