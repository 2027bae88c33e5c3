/*
 * Draws a circuit's feeder on a one-line drafting view as a chain of line-based family instances,
 * one per leg between consecutive points. Argument rules are checked before any Revit work. A
 * circuit linked by circuitId must not also pass graphic choices, and a drafted circuit must pass
 * both; points needs two or more entries with no zero-length leg. In the Revit dispatch the tool
 * resolves the view, enforces its scale and refuses a circuit already drawn there. Then, inside
 * OneLineEditShared.Write, it picks the OCP, span and feeder ID symbols, inserts and initializes
 * the segments in a transaction, and adds the feeder ID segment and link ids afterwards. The
 * response describes the chosen graphics and the resulting feeder path, with any scale warning
 * added after the write.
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
    /// Draw a circuit's OCP and feeder onto a one-line diagram view.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A linked circuit (<c>circuitId</c>) takes its OCP graphic, its feeder ID graphic and its upstream device
    /// (its base equipment) from the model. A drafted circuit (no circuit id) needs <c>ocpGraphic</c> +
    /// <c>feederIdGraphic</c> (a family name or file from <c>list_feeder_graphics</c>, or <c>"None"</c>).
    /// </para>
    /// <para>
    /// The first leg of <c>points</c> carries the OCP and has to span at least the breaker graphic's length; every
    /// later leg is drawn with the project's default feeder segment graphic. A circuit already drawn on the view
    /// is refused.
    /// </para>
    /// </remarks>
    internal static class InsertCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long? circuitId = args?.Value<long?>("circuitId");
            string ocpRef = args?.Value<string>("ocpGraphic");
            string idRef = args?.Value<string>("feederIdGraphic");
            // The two Type keys are tested as tokens, so one sent with a JSON null value still
            // counts as given and is refused alongside circuitId.
            if (circuitId.HasValue && ((ocpRef != null) || (idRef != null) || args["ocpGraphicType"] != null || args["feederIdGraphicType"] != null))
                throw new McpException(McpError.InvalidParams,
                    "A circuit's OCP and feeder ID graphics come from the model (set_single_line_graphics); " +
                    "ocpGraphic / feederIdGraphic are only for a drafted circuit without circuitId.");
            // "None" is a non-null value and satisfies this rule; only a missing or null reference
            // fails it.
            if (!circuitId.HasValue && (ocpRef == null || idRef == null))
                throw new McpException(McpError.InvalidParams,
                    "Give circuitId, or for a drafted circuit not linked to the model both ocpGraphic and " +
                    "feederIdGraphic (a name or file from list_feeder_graphics, or \"None\").");

            // args cannot be null here: a null args leaves circuitId and both references null,
            // which the check above has already rejected.
            JArray pointsJson = args["points"] as JArray;
            if (pointsJson == null || pointsJson.Count < 2)
                throw new McpException(McpError.InvalidParams,
                    "points is required: at least 2 {x,y} points in the document's length unit, from the start " +
                    "of the circuit; the first leg carries the OCP.");
            // Each point is read with its index for error messages and flattened to z = 0, so any
            // z the reader returns is dropped.
            List<XYZ> points = pointsJson.Select((JToken p, int i) => ArgParse.ReadPoint(p, $"points[{i}]", true)).Select(p => new XYZ(p.X, p.Y, 0)).ToList();
            // Only neighbouring points are compared: (0,0),(0,0.0005) fails on points[1], while a
            // path that returns to an earlier non-adjacent point is allowed.
            for (int i = 1; i < points.Count; i++)
                if (points[i].DistanceTo(points[i - 1]) < 0.001)
                    throw new McpException(McpError.InvalidParams, $"points[{i}] repeats points[{i - 1}]; every leg needs a length.",
                        new JObject { ["kind"] = "ZeroLengthLeg" });

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;
                View view = OneLineViewShared.ResolveView(doc, args, true);
                // Passing ignoreScaleWarning true is what lets the scale check through; absent or
                // false keeps it enforced.
                OneLineToolsShared.EnforceScale((ViewDrafting)view, args.Value<bool?>("ignoreScaleWarning") == true);

                ElectricalSystem circuit = null;
                if (circuitId.HasValue)
                {
                    // An id that exists but is not an ElectricalSystem gives the same NotFound as
                    // a missing element.
                    circuit = doc.GetElement(circuitId.Value.MakeElementId()) as ElectricalSystem
                        ?? throw new McpException(McpErrorCodes.NotFound, $"circuitId {circuitId} is not a circuit.",
                            new JObject { ["kind"] = "NotFound" });
                    // A circuit is drawn once per view.
                    List<FamilyInstance> drawn = OneLineDiagram.FeederFromCircuit(circuit, view.Id).Where(x => x != null && x.IsValidObject).ToList();
                    if (drawn.Count > 0)
                        throw new McpException(McpErrorCodes.StateConflict,
                            $"Circuit {circuitId} is already drawn on this view (segments " +
                            $"{string.Join(", ", drawn.Select(x => x.Id.GetIdValue()))}); a circuit is drawn " +
                            $"once per view. Redraw it with op reroute_feeder, or remove it with op " +
                            $"remove_feeder first.",
                            new JObject { ["kind"] = "AlreadyInserted", ["segmentIds"] = McpJson.Ids(drawn.Select(x => x.Id.GetIdValue())) });
                }

                JObject response = OneLineEditShared.Write(uidoc, "Circuit Insert (MCP)", () =>
                {
                    // The project's default feeder segment graphic draws the spans after the first.
                    FamilySymbol spanSymbol = OneLineDiagram.LoadDefaultFeederSegmentGraphic(doc, false);
                    // The default span symbol is needed even for a single leg, because without an
                    // OCP it also draws the first leg.
                    if (spanSymbol == null || !spanSymbol.IsValidObject)
                        throw new McpException(McpErrorCodes.StateConflict,
                            "The project's default feeder segment family could not be loaded (desktop Project " +
                            "Options: default feeder segment graphic / type).",
                            new JObject { ["kind"] = "GraphicLoadFailed" });

                    // Empty file names mean no graphic is chosen, and a drafted circuit keeps
                    // circuit number 1 and no downstream element or upstream device.
                    string ocpFile = "", ocpType = "";
                    string feederIdFile = "";
                    FamilySymbol idSymbol = null;
                    int circuitNumber = 1;
                    ElementId downstreamElementId = null;
                    FamilyInstance upstreamSymbol = null;

                    if (circuit != null)
                    {
                        // Refresh the circuit's OCP values before they are read.
                        OneLineDiagram.UpdateElectricalSystemOCPValues(circuit);
                        // For a linked circuit these out values replace the drafted defaults,
                        // including the OCP file and type used below.
                        OneLineDiagram.FindDownstreamDeviceOnCircuit(circuit, out circuitNumber, out _,
                            out downstreamElementId, out ocpFile, out ocpType);
                        OneLineDiagram.LoadFeederIdGraphic(circuit, doc, out feederIdFile, out idSymbol);
                        // Without base equipment the upstream device stays null and the segments
                        // are initialized with none.
                        if (circuit.BaseEquipment != null)
                            upstreamSymbol = OneLineDiagram.DeviceFromModel(circuit.BaseEquipment, view.Id);
                    }
                    else
                    {
                        // A drafted circuit takes its graphics from the caller, by family name or file;
                        // "None" leaves that graphic out.
                        FeederGraphicCatalog.EnsureLoaded(doc);
                        // "None" leaves ocpFile empty, which skips loading an OCP symbol below and
                        // so removes the first-leg length rule.
                        if (!IsNone(ocpRef))
                        {
                            FeederGraphicCatalog.Entry ocp = FeederGraphicCatalog.Resolve(ocpRef);
                            ocpFile = ocp.File;
                            ocpType = FeederGraphicCatalog.ResolveType(doc, ocp.File, (string)args["ocpGraphicType"]);
                        }
                        if (!IsNone(idRef))
                        {
                            FeederGraphicCatalog.Entry id = FeederGraphicCatalog.Resolve(idRef);
                            feederIdFile = id.File;
                            // The feeder ID type comes from feederIdGraphicType resolved against
                            // the chosen file; only the loaded symbol is kept from Load's result.
                            idSymbol = FeederGraphicCatalog.Load(doc, id.File, FeederGraphicCatalog.ResolveType(doc, id.File, (string)args["feederIdGraphicType"])).Item1;
                        }
                    }

                    FamilySymbol ocpSymbol = null, ocpInitSymbol = null;
                    if (!string.IsNullOrEmpty(ocpFile))
                        OneLineDiagram.LoadFeederSegmentGraphic(ocpFile, ocpType, doc, out ocpSymbol, out ocpInitSymbol, false);
                    // There is no OCP when no file was chosen or loading gave no valid symbol;
                    // ocpLength is then 0.
                    bool haveOcp = ocpSymbol != null && ocpSymbol.IsValidObject;
                    double ocpLength = haveOcp ? OneLineDiagram.GetOCPLength(ocpSymbol, view) : 0;
                    // The 0.001 tolerance lets a leg that is just short pass: with ocpLength 0.5,
                    // a 0.4995 leg is accepted and a 0.498 leg fails.
                    if (haveOcp && points[0].DistanceTo(points[1]) < ocpLength - 0.001)
                        throw new McpException(McpError.InvalidParams,
                            $"The first leg carries the OCP ({ocpFile}) and must be at least {McpGeom.LenText(ocpLength)} " +
                            $"long; it is {McpGeom.LenText(points[0].DistanceTo(points[1]))}.",
                            new JObject { ["kind"] = "FirstLegTooShort", ["minimumLength"] = McpGeom.Len(ocpLength) });

                    // The first leg is drawn with the OCP symbol when there is one, otherwise with
                    // the default span symbol like the other legs.
                    FamilySymbol ocpSpanSymbol = haveOcp ? ocpSymbol : spanSymbol;
                    // The span symbol is passed through MatchFamilySymbolType against the first
                    // leg's symbol and then against the feeder ID symbol, which may be null.
                    spanSymbol = OneLineDiagram.MatchFamilySymbolType(spanSymbol, ocpSpanSymbol);
                    spanSymbol = OneLineDiagram.MatchFamilySymbolType(spanSymbol, idSymbol);

                    List<FamilyInstance> result = new List<FamilyInstance>();
                    using (Transaction t = new Transaction(doc, "Circuit insert"))
                    {
                        t.Start();
                        FamilyInstance first = OneLineDiagram.InsertLine(view, points[0], points[1], ocpSpanSymbol, t);
                        OneLineDiagram.InitializeLine(first, null, upstreamSymbol, circuit, downstreamElementId, circuitNumber, view);
                        if (haveOcp)
                        {
                            // The flip takes the instance by ref and may replace it, which is why
                            // the line is initialized again right after.
                            OneLineDiagram.OCPFlipSymbol(ref first);
                            OneLineDiagram.InitializeLine(first, null, upstreamSymbol, circuit, downstreamElementId, circuitNumber, view);
                            OneLineDiagram.SetVertical(first, t);
                            OneLineDiagram.SetIsDefaultSegment(first, false, ocpFile, 0);
                            OneLineDiagram.SetIsOCPSegment(first, true);
                            // The transaction is committed before the breaker label is inserted
                            // and started again afterwards, so the label is placed outside it and
                            // the later spans go into a fresh run of the same transaction.
                            OneLineEditShared.Commit(t);
                            // The breaker label is placed once the OCP span is committed.
                            OneLineDiagram.InsertBreakerLabel(first, ocpInitSymbol, view.Id);
                            t.Start();
                        }
                        // The first leg is marked as coming from upstream whether or not it
                        // carries an OCP.
                        OneLineDiagram.SetIsFirstSegmentFromUpstream(first, true);
                        result.Add(first);
                        // Legs after the first: with four points this draws points[1] to points[2]
                        // and points[2] to points[3].
                        for (int i = 1; i + 1 < points.Count; i++)
                        {
                            FamilyInstance span = OneLineDiagram.InsertLine(view, points[i], points[i + 1], spanSymbol, t);
                            OneLineDiagram.InitializeLine(span, null, upstreamSymbol, circuit, downstreamElementId, circuitNumber, view);
                            OneLineDiagram.SetIsDefaultSegment(span, true, "", 0);
                            result.Add(span);
                        }
                        OneLineEditShared.Commit(t);
                    }

                    // Feeder ID and link ids are added after the segments are committed; ocpLength
                    // is passed on and is 0 when there is no OCP.
                    OneLineDiagram.AddFeederIdSegment(result, idSymbol, feederIdFile, 0, ocpLength);
                    OneLineDiagram.AddFeederLinkIds(result, true);

                    // The feeder path is read back from the first segment that is still valid
                    // after the edits above.
                    OneLineFeederPath feeder = OneLineFeederPath.Of(result.First(x => x.IsValidObject));
                    // Pieces that do not apply (circuit, upstream device, OCP, feeder ID graphic)
                    // are written as JSON null rather than left out.
                    JObject data = new JObject
                    {
                        ["circuitId"] = circuit == null ? (JToken)JValue.CreateNull() : circuit.Id.GetIdValue(),
                        ["linked"] = circuit != null,
                        ["viewId"] = view.Id.GetIdValue(),
                        ["upstreamSymbolId"] = upstreamSymbol == null ? (JToken)JValue.CreateNull() : upstreamSymbol.Id.GetIdValue(),
                        ["ocpGraphic"] = !haveOcp ? (JToken)JValue.CreateNull() : new JObject { ["file"] = ocpFile, ["type"] = ocpType },
                        ["feederIdGraphic"] = idSymbol == null ? (JToken)JValue.CreateNull() : new JObject { ["file"] = feederIdFile, ["type"] = idSymbol.Name },
                        ["segmentIds"] = McpJson.Ids(feeder.Segments.Select(x => x.Fi.Id.GetIdValue())),
                        ["feeder"] = feeder.ToJson()
                    };
                    return data;
                });
                // The scale warning is added after the write returns, on the response it produced.
                OneLineToolsShared.AddScaleWarning(response, (ViewDrafting)view);
                return (JToken)response;
            });
        }

        /// <summary>True when the reference is "None" (trimmed, in any case).</summary>
        internal static bool IsNone(string reference) => string.Equals(reference?.Trim(), OneLineDiagram.FeederGraphics.NoneName, StringComparison.OrdinalIgnoreCase);
    }
}
