/*
 * Lists, draws, redraws and deletes selective coordination graphs on drafting views for MCP
 * callers, returning JSON rows. A graph is identified by its number, stored under the graph-number
 * key in its elements' info, and by its anchor detail line, the one flagged bOffset whose stored
 * settings GetGraphInfo reads. Document-wide lookups start from the element ids registered in the
 * document info, while per-view lookups scan the view's detail lines. Requested curves are
 * validated by ResolveCurves, and every change goes through RunDraw, one transaction group that is
 * assimilated on success and rolled back on any error. List and the change tools share
 * TryReadGraph, so every result row has the same shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Electrical;
using ZallaNix.MCP.BreakerCurve;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.CoordinationGraph
{
    /// <summary>
    /// MCP tools for selective coordination (time-current curve) graphs on drafting views.
    ///   <see cref="List"/>    → reads every graph's curves and settings through <c>TimeCurrentCurve.GetGraphInfo</c>.
    ///   <see cref="Insert"/>  → <c>TimeCurrentCurve.DrawGraph</c> with a new graph number.
    ///   <see cref="Edit"/>    → redraws a graph with new curves or settings, keeping what is not given.
    ///   <see cref="Redraw"/>  → <c>TimeCurrentCurve.UpdateGraph</c> for one graph, the graphs showing a panel or device, or all graphs.
    ///   <see cref="Delete"/>  → deletes every element that carries the graph's number.
    /// Every change runs in one transaction group with Revit dialogs (<c>SuppressRevitDialogs</c>) and
    /// warnings (<c>SuppressRevitWarnings</c>) suppressed.
    ///
    /// A curve is named either by
    ///   • panelId/position — a panel's OCP, or
    ///   • instanceId       — a device's breaker.
    /// Custom curves can not be added; if <c>Edit</c> replaces a curve list that had custom curves, they are
    /// returned as <c>droppedCustomCurves</c>.
    /// </summary>
    internal static class CoordinationGraphService
    {
        /// <summary>
        /// Element info key that holds the graph number; every element of a graph carries it, and
        /// it is how anchors, members and the graph of any element are found.
        /// </summary>
        private const string GraphNumKey = "iSCGraphNum";
        /// <summary>
        /// Document info key of the id list that Enumerate walks to find graphs across the whole
        /// document.
        /// </summary>
        private const string RegistryKey = "TCCGraph";

        // ______________________________________________________________________ List ‑‑‑‑

        public static JObject List(Document doc, long? viewId, long? panelId, long? instanceId,
                                   int maxResults)
        {
            // The caches are disposed with this using block, so they live only for this one read.
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            using (var tg = new TransactionGroup(doc, "List selective coordination graphs (MCP)"))
            {
                // The group is started but never committed: SafeRollback in the finally discards
                // anything changed while reading, and it runs on both return and throw.
                tg.Start();
                try
                {
                    return ListGraphs(doc, viewId, panelId, instanceId, maxResults);
                }
                finally
                {
                    SafeRollback(tg);
                }
            }
        }

        /// <summary>
        /// Only graphs whose settings can be read are kept; with a viewId only that view is
        /// scanned, otherwise every registered graph of the document.
        /// </summary>
        private static JObject ListGraphs(Document doc, long? viewId, long? panelId, long? instanceId,
                                          int maxResults)
        {
            List<GraphRef> refs;
            if (viewId.HasValue)
            {
                // Any element that is not a ViewDrafting, and any id that finds nothing, both end
                // in the NotFound error below.
                var view = doc.GetElement(viewId.Value.MakeElementId()) as ViewDrafting;
                if (view == null)
                    throw new McpException(McpErrorCodes.NotFound,
                        "viewId " + viewId.Value + " is not a drafting view. Coordination graphs are drawn on "
                        + "drafting views only (list_views viewType='DraftingView').",
                        new JObject { ["kind"] = "NotADraftingView" });
                // Read straight from the view's anchor lines, so graphs missing from the document
                // registry are still found here.
                refs = GraphsOnView(view);
            }
            else
            {
                // Only registered graphs whose anchor line still exists are returned here.
                refs = Enumerate(doc);
            }

            var all = new List<JObject>();
            // Rows are sorted by view name, ignoring case, and then by graph number, so truncation
            // by maxResults always drops the same graphs for the same model.
            foreach (var gr in refs.OrderBy(g => SafeName(g.View), StringComparer.OrdinalIgnoreCase)
                                   .ThenBy(g => g.GraphNum))
            {
                // A graph whose stored settings can not be read is left out silently, both from
                // the rows and from totalCount.
                if (!TryReadGraph(gr, out var row, out var curves))
                    continue;

                // panelId/instanceId keep only the graphs that draw a curve of that panel or device.
                if (panelId.HasValue && !curves.Any(c =>
                        c.TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Panel
                        && c.Id?.GetIdValue() == panelId.Value))
                    continue;
                // Both filters can apply together; a graph is then kept only when it draws a curve
                // of the panel and a curve of the device.
                if (instanceId.HasValue && !curves.Any(c =>
                        c.TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Equipment
                        && c.Id?.GetIdValue() == instanceId.Value))
                    continue;

                all.Add(row);
            }

            var arr  = new JArray();
            // A negative maxResults means no limit; 0 keeps only the counts. For example 7 matches
            // with maxResults 3 give count 3, totalCount 7 and truncated true.
            int max  = maxResults < 0 ? int.MaxValue : maxResults;
            foreach (var row in all.Take(max))
                arr.Add(row);

            // count is the number of rows returned and totalCount the number that matched before
            // truncation.
            var result = new JObject { ["count"] = arr.Count, ["totalCount"] = all.Count, ["graphs"] = arr };
            // The truncation fields are added only when rows were cut, so their absence means the
            // list is complete.
            if (arr.Count < all.Count)
            {
                result["truncated"] = true;
                // The note differs for 0 because nothing is listed then, not just a first few
                // rows.
                result["truncatedNote"] = maxResults == 0
                    ? all.Count + " graphs matched; NO graphs are listed because maxResults is 0 (counts only)."
                    : all.Count + " graphs matched; the first " + arr.Count + " are listed (maxResults). "
                      + "Narrow with viewId / panelId / instanceId, or pass maxResults:\"all\".";
            }
            return result;
        }

        // ______________________________________________________________________ Insert ‑‑‑‑

        public static JObject Insert(UIDocument uidoc, ViewDrafting view, XYZ location,
                                     List<CurveRequest> curves,
                                     string title, string subtitle, string note)
        {
            // The curves check below runs before any transaction is opened, so a missing list
            // fails without touching the model.
            var doc = uidoc.Document;
            if (curves == null || curves.Count == 0)
                throw new McpException(McpErrors.InvalidParams,
                    "curves is required: at least one panel OCP or device breaker to draw.",
                    new JObject { ["kind"] = "MissingField", ["field"] = "curves" });

            // The number is taken from the view's anchors before drawing; with anchors numbered 1
            // and 3 the new graph is 4.
            int graphNum = NextGraphNum(view);
            // Everything inside the lambda runs within RunDraw's transaction group, so a curve
            // error thrown here rolls back the whole insert.
            return RunDraw(uidoc, doc, "Insert Selective Coordination Graph (MCP)", () =>
            {
                // Throws one InvalidParams error carrying every bad curve, so nothing is drawn
                // unless all curves resolve.
                var breakerList = ResolveCurves(doc, curves);
                // Only a null title falls back to the document's stored default, or to an empty
                // string when there is none; an empty title passed in is kept as given.
                if (title == null)
                    title = ElementInfo.GetDocumentInfo(doc).GetString("SCG_title") ?? "";

                Draw(view, location, graphNum, breakerList,
                     title, subtitle ?? "", note ?? "");

                // The row is read back from the drawn graph, so it shows what was actually stored.
                return GraphResult(view, graphNum);
            });
        }

        // ______________________________________________________________________ Edit (redraw from the current settings) ‑‑‑‑

        public static JObject Edit(UIDocument uidoc, Element graphEl,
                                            List<CurveRequest> curves,
                                            string title, string subtitle, string note,
                                            XYZ location)
        {
            // Any element of the graph is accepted; ResolveGraph finds the graph's view, number
            // and anchor from it.
            var doc = uidoc.Document;
            var gr  = ResolveGraph(graphEl);
            // A null list keeps the current curves, while an empty list is rejected because it
            // would leave a graph with nothing to draw.
            if (curves != null && curves.Count == 0)
                throw new McpException(McpErrors.InvalidParams,
                    "curves is empty. Pass the whole new curve list, or omit curves to keep the current one.",
                    new JObject { ["kind"] = "MissingField", ["field"] = "curves" });

            return RunDraw(uidoc, doc, "Edit Selective Coordination Graph (MCP)", () =>
            {
                // The current number, location, curves and texts are read from the anchor, and
                // each argument that is null falls back to them.
                if (!TimeCurrentCurve.GetGraphInfo(gr.Anchor, gr.View.Id,
                        out var num, out var currentLocation, out var current,
                        out var curTitle, out var curSubtitle, out var curNote))
                    throw new McpException(McpErrorCodes.StateConflict,
                        "The settings of graph " + gr.GraphNum + " on '" + SafeName(gr.View) + "' could not be read.",
                        new JObject { ["kind"] = "GraphUnreadable" });

                // Stays null unless a new curve list replaces one that held custom curves, which
                // also decides whether the dropped fields are added below.
                JArray dropped = null;
                if (curves != null)
                {
                    // Custom curves can not be named through CurveRequest, so replacing the list
                    // loses them; they are collected first to be reported.
                    var customs = current.Where(b => b.TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Custom).ToList();
                    if (customs.Count > 0)
                        dropped = new JArray(customs.Select(c => (object)new JObject
                        {
                            ["label"] = c.Name, ["filePath"] = c.FilePath
                        }).ToArray());
                    // The new list replaces the old one entirely, custom curves included.
                    current = ResolveCurves(doc, curves);
                }

                // The graph keeps its own number, so it is redrawn in place instead of being added
                // as a new graph.
                Draw(gr.View, location ?? currentLocation, graphNum: num, breakerList: current,
                     title: title ?? curTitle,
                     subtitle: subtitle ?? curSubtitle,
                     note: note ?? curNote);

                // The graphId in this row is read after drawing, so callers use it rather than the
                // one they passed in.
                var result = GraphResult(gr.View, num);
                if (dropped != null)
                {
                    result["droppedCustomCurves"] = dropped;
                    result["droppedCustomCurvesNote"] =
                        "The new curve list replaced the old one, which had custom curves. Custom curves can "
                        + "not be added through MCP (the graph never drew them; they showed as CURVE NOT SET), so "
                        + "they were removed.";
                }
                return result;
            });
        }

        // ______________________________________________________________________ Redraw (from the current model data) ‑‑‑‑

        /// <summary>
        /// Redraws graphs with <c>UpdateGraph</c> so that they show the current breakers, panels and curves.
        /// <paramref name="graphEl"/> names one graph; otherwise <paramref name="panel"/>/<paramref name="device"/>
        /// picks the graphs that draw it, and <paramref name="all"/> takes every graph.
        /// </summary>
        public static JObject Redraw(UIDocument uidoc, Element graphEl, FamilyInstance panel, FamilyInstance device, bool all)
        {
            // UpdateGraph rereads breakers, panels and curves from the model; unlike Edit, no
            // curve list or text is changed here.
            return RunDraw(uidoc, uidoc.Document, "Update Selective Coordination Graph (MCP)", () =>
            {
                List<GraphRef> targets;
                string mode;
                if (graphEl != null)
                {
                    // A named graph is updated even when it draws no curve of the given panel or
                    // device.
                    targets = new List<GraphRef> { ResolveGraph(graphEl) };
                    mode    = "graphId";
                }
                else
                {
                    // A panel takes precedence over a device; when both are null the id stays
                    // null.
                    long? id       = panel != null ? (long?)panel.Id.GetIdValue()
                                   :                 (long?)device?.Id.GetIdValue();
                    // The curve type to match follows the same choice: Panel when a panel is
                    // given, otherwise Equipment.
                    var    eType   = panel != null ? TCCInfo.EquipmentType.Panel : TCCInfo.EquipmentType.Equipment;
                    targets = Enumerate(uidoc.Document).Where(gr =>
                    {
                        // all accepts every graph without reading its curves, so even graphs whose
                        // settings can not be read are targeted.
                        if (all) return true;
                        // A curve matches when its type matches and its id equals the requested
                        // one; a curve without an id matches only when no id was requested.
                        return TryReadCurves(gr, out var curves) && curves.Any(c =>
                            c.TimeCurrentCurveInfo.eType == eType
                            && (c.Id == null ? (id == null) : c.Id.GetIdValue() == id));
                    }).ToList();
                    // With all set an empty target list is not an error; the result then simply
                    // has updatedCount 0.
                    if (targets.Count == 0 && !all)
                        throw new McpException(McpErrorCodes.StateConflict,
                            "'" + SafeName(panel ?? (Element)device) + "' (" + id + ") is not on any selective "
                            + "coordination graph. list_coordination_graphs lists the graphs.",
                            new JObject { ["kind"] = "NotOnAnyGraph" });
                    // mode tells the caller which selector was used: graphId, all, panelId or
                    // instanceId, in that order of precedence.
                    mode = all ? "all" : panel != null ? "panelId" : "instanceId";
                }

                var updated = new JArray();
                var skipped = new JArray();
                foreach (var gr in targets)
                {
                    // A false return leaves that graph unchanged and does not stop the others;
                    // only graphs that were redrawn are checked and reported as updated.
                    if (TimeCurrentCurve.UpdateGraph(gr.View, gr.Anchor, false))
                    {
                        // Throws when the anchor is gone after the update, which rolls back the
                        // whole group, graphs already updated included.
                        EnsureDrawn(gr.View, gr.GraphNum);
                        updated.Add(GraphResult(gr.View, gr.GraphNum));
                    }
                    else
                    {
                        // A skipped graph is reported by number and view, not by graphId, since no
                        // row is read back for it.
                        skipped.Add(new JObject
                        {
                            ["graphNum"] = gr.GraphNum,
                            ["viewId"]   = gr.View.Id.GetIdValue(),
                            ["viewName"] = SafeName(gr.View),
                            ["kind"]     = "NotEditable",
                            ["message"]  = "The graph, the project's DorleRa settings, or a panel or device on "
                                         + "it is owned by another user or grouped, so the graph was left as it was."
                        });
                    }
                }

                // The failed array is added only when at least one graph was skipped.
                var result = new JObject { ["mode"] = mode, ["updatedCount"] = updated.Count, ["graphs"] = updated };
                if (skipped.Count > 0) result["failed"] = skipped;
                return result;
            });
        }

        // ______________________________________________________________________ Delete ‑‑‑‑

        public static JObject Delete(UIDocument uidoc, Element graphEl)
        {
            // The graph and its member ids are resolved before the group starts, so an element
            // that is not a graph fails without any transaction.
            var doc = uidoc.Document;
            var gr  = ResolveGraph(graphEl);
            // Every element on the view carrying this graph number is deleted, the anchor
            // included.
            var ids = GraphElementIds(gr.View, gr.GraphNum);

            return RunDraw(uidoc, doc, "Delete Selective Coordination Graph (MCP)", () =>
            {
                using (var t = new Transaction(doc, "Delete Selective Coordination Graph"))
                {
                    t.Start();
                    // On a workshared model the elements are checked out first, so the editability
                    // check below reflects what checkout achieved.
                    if (doc.IsWorkshared)
                        DMUtil.CheckoutElements(doc, ids);

                    // Any element still not editable aborts the delete; the throw leaves the
                    // transaction uncommitted and RunDraw rolls the group back, so no part of the
                    // graph is removed.
                    foreach (var id in ids)
                    {
                        var e = doc.GetElement(id);
                        // An id that no longer finds an element is skipped here and still passed
                        // to Delete.
                        if (e != null && !e.IsEditable())
                            throw new McpException(McpErrorCodes.StateConflict,
                                "Element " + id.GetIdValue() + " of the graph is owned by another user or grouped, "
                                + "so the graph was not deleted.",
                                new JObject { ["kind"] = "NotEditable", ["elementId"] = id.GetIdValue() });
                    }

                    // All members are deleted in one call, after every check has passed.
                    doc.Delete(ids);
                    t.Commit();
                }
                return new JObject
                {
                    ["deleted"]             = true,
                    ["graphNum"]            = gr.GraphNum,
                    ["viewId"]              = gr.View.Id.GetIdValue(),
                    ["viewName"]            = SafeName(gr.View),
                    ["deletedElementCount"] = ids.Count
                };
            });
        }

        // ______________________________________________________________________ Curve parsing and validation ‑‑‑‑

        internal sealed class CurveRequest
        {
            /// <summary>
            /// PanelId set means a panel OCP curve; otherwise the request is read as a device curve
            /// through InstanceId.
            /// </summary>
            public long?   PanelId;
            public long?   InstanceId;
            /// <summary>
            /// Position applies only to panel curves and may be left empty when the panel has just
            /// one OCP.
            /// </summary>
            public string  Position;
        }

        /// <summary>
        /// Turns the requested curves into <see cref="SCGInfo"/> entries. All problems are collected and reported
        /// together.
        /// </summary>
        private static List<SCGInfo> ResolveCurves(Document doc, List<CurveRequest> curves)
        {
            // Curves keep the order of the request, which is the order they are passed to
            // DrawGraph.
            var list     = new List<SCGInfo>();
            var problems = new JArray();

            for (int i = 0; i < curves.Count; i++)
            {
                var req   = curves[i];
                var where = "curves[" + i + "]: ";
                // Each entry is resolved on its own, so one bad entry does not hide the problems
                // of later ones.
                try
                {
                    var c = req.PanelId.HasValue
                        ? PanelCurve(doc, req.PanelId.Value, req.Position, where)
                        : DeviceCurve(doc, req.InstanceId.Value, where);
                    // Duplicates are found with SCGInfo's own equality, so what counts as the same
                    // OCP is decided there.
                    if (list.Contains(c))
                        throw new McpException(McpErrors.InvalidParams,
                            where + "is already on the list (each OCP is drawn once).",
                            new JObject { ["kind"] = "DuplicateCurve" });
                    list.Add(c);
                }
                catch (McpException ex)
                {
                    // The index and message come first, then the error data's fields are copied
                    // in, and a field of the same name overwrites them.
                    var p = new JObject { ["index"] = i, ["message"] = ex.Message };
                    if (ex.ErrorData is JObject dataObj)
                        foreach (var prop in dataObj.Properties())
                            p[prop.Name] = prop.Value;
                    problems.Add(p);
                }
            }

            // Nothing is returned unless every entry resolved; a partial list is never drawn.
            switch (problems.Count)
            {
                case 0:
                    return list;
                case 1:
                    // A single problem is reported with its own message and data.
                    var single = (JObject)problems[0];
                    // The single problem object, index included, becomes the error data, so
                    // callers see the same fields whether there is one problem or several.
                    throw new McpException(McpErrors.InvalidParams, (string)single["message"], single);
                default:
                    // Several problems are joined into one message and also listed one by one
                    // under problems.
                    throw new McpException(McpErrors.InvalidParams,
                        problems.Count + " problems in curves: "
                        + string.Join(" ", problems.Select(p => (string)p["message"])),
                        new JObject { ["kind"] = "BadCurves", ["problems"] = problems });
            }
        }

        /// <summary>A panel's OCP curve (main, feeder 1 or feeder 2).</summary>
        private static SCGInfo PanelCurve(Document doc, long panelId, string position, string where)
        {
            // Any element that is not a FamilyInstance, and any id that finds nothing, both give
            // NotFound here.
            var fi = doc.GetElement(panelId.MakeElementId()) as FamilyInstance;
            if (fi == null)
                throw new McpException(McpErrors.InvalidParams,
                    where + "panelId " + panelId + " is not a family instance in this document.",
                    new JObject { ["kind"] = "NotFound", ["panelId"] = panelId });
            if (!DistributionEquipment.IsPanel(fi))
                throw new McpException(McpErrors.InvalidParams,
                    where + "panelId " + panelId + " ('" + SafeName(fi) + "') is not a panel or transformer. "
                    + "A device's own breaker is named with instanceId.",
                    new JObject { ["kind"] = "NotDistributionEquipment", ["panelId"] = panelId });

            // An empty list comes with a reason set by PanelPositions, used as the error message.
            var available = PanelPositions(fi, out var noneReason);
            if (available.Count == 0)
                throw new McpException(McpErrorCodes.StateConflict, where + noneReason,
                    new JObject { ["kind"] = "NoUpstreamOcp", ["panelId"] = panelId });

            BreakerCurvePosition at;
            // Without a position, a panel with exactly one OCP uses it; with more the caller must
            // choose, and the valid names are returned.
            if (string.IsNullOrWhiteSpace(position))
            {
                if (available.Count > 1)
                    throw new McpException(McpErrors.InvalidParams,
                        where + "'" + SafeName(fi) + "' has more than one OCP to draw, so position is required: "
                        + "one of " + string.Join(", ", available.Select(BreakerCurveService.PositionName)) + ".",
                        new JObject
                        {
                            ["kind"]           = "MissingField",
                            ["field"]          = "position",
                            ["validPositions"] = new JArray(available.Select(BreakerCurveService.PositionName))
                        });
                at = available[0];
            }
            else
            {
                // ParsePosition may return a position the panel lacks, Device included, which is
                // never in the list, so the membership check is what rejects it.
                at = BreakerCurveService.ParsePosition(position, where);
                if (!available.Contains(at))
                    throw new McpException(McpErrors.InvalidParams,
                        where + "'" + SafeName(fi) + "' has no " + BreakerCurveService.PositionName(at)
                        + " OCP to draw. It has: " + string.Join(", ", available.Select(BreakerCurveService.PositionName)) + ".",
                        new JObject
                        {
                            ["kind"]           = "BadValue",
                            ["field"]          = "position",
                            ["validPositions"] = new JArray(available.Select(BreakerCurveService.PositionName))
                        });
            }

            // The panel is added first, then its type and connection are set on the
            // TimeCurrentCurveInfo that the graph reads.
            var scg = new SCGInfo();
            scg.AddPanel(fi.Id, doc);
            scg.TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Panel;
            var tcc = scg.TimeCurrentCurveInfo;
            // Feeder1 maps to OCP1 and Feeder2 to OCP2; every other position, which here can only
            // be Main, maps to Main.
            switch (at)
            {
                case BreakerCurvePosition.Feeder1: tcc.cType = TCCInfo.ConnectionType.OCP1; break;
                case BreakerCurvePosition.Feeder2: tcc.cType = TCCInfo.ConnectionType.OCP2; break;
                default:                           tcc.cType = TCCInfo.ConnectionType.Main;  break;
            }
            return scg;
        }

        /// <summary>
        /// The OCP positions a panel can draw: a transformer has Feeder1; a panel has Feeder1, Feeder2 when it
        /// has two upstream panels, and Main when it has a main disconnect. A panel fed from a transformer without
        /// a main breaker has none.
        /// </summary>
        internal static List<BreakerCurvePosition> PanelPositions(FamilyInstance fi, out string noneReason)
        {
            // Stays null whenever at least one position is returned.
            noneReason = null;
            // A transformer always offers exactly Feeder1, without checking feeders or a main
            // disconnect.
            if (DistributionEquipment.IsXFMR(fi))
                return new List<BreakerCurvePosition> { BreakerCurvePosition.Feeder1 };

            var feeders    = DistributionEquipment.FindFeeders(fi);
            // Two or more upstream panels add Feeder2; one upstream panel gives Feeder1 alone.
            bool hasFeeder2 = DistributionEquipment.FindUpstreamPanels(fi).Count >= 2;
            var  info       = ElementInfo.GetPanelInfo(fi);
            int  mainType   = DistributionEquipment.GetMainDisconnectType(info, fi);
            // Only main disconnect types 5 and 6 add the Main position; any other value leaves it
            // out.
            bool mainMain   = mainType == 5
                           || mainType == 6;

            // The empty case needs all four: no second feeder, no main of type 5 or 6, exactly one
            // feeder, and that feeder's base equipment a transformer.
            if (!hasFeeder2 && !mainMain && feeders.Count == 1 && feeders[0].BaseEquipment != null
                && DistributionEquipment.IsXFMR(feeders[0].BaseEquipment))
            {
                noneReason = "'" + SafeName(fi) + "' is fed from a transformer and has no main breaker, "
                           + "so it has no OCP to draw.";
                return new List<BreakerCurvePosition>();
            }

            // Feeder1 is always first, so a panel with one OCP defaults to it. For example two
            // upstream panels and main type 5 give Feeder1, Feeder2, Main.
            var list = new List<BreakerCurvePosition> { BreakerCurvePosition.Feeder1 };
            if (hasFeeder2) list.Add(BreakerCurvePosition.Feeder2);
            if (mainMain)   list.Add(BreakerCurvePosition.Main);
            return list;
        }

        /// <summary>A device's own breaker curve.</summary>
        private static SCGInfo DeviceCurve(Document doc, long instanceId, string @where)
        {
            // Checks run in a fixed order: existence, not a panel, not a feeder segment, then
            // category.
            var fi = doc.GetElement(instanceId.MakeElementId()) as FamilyInstance;
            if (fi == null)
                throw new McpException(McpErrors.InvalidParams,
                    where + "instanceId " + instanceId + " is not a family instance in this document.",
                    new JObject { ["kind"] = "NotFound", ["instanceId"] = instanceId });
            // Panels are sent to panelId so that their OCP can be chosen by position.
            if (DistributionEquipment.IsPanel(fi))
                throw new McpException(McpErrors.InvalidParams,
                    where + "instanceId " + instanceId + " ('" + SafeName(fi) + "') is a panel. Name a panel's "
                    + "OCP with panelId and position.",
                    new JObject { ["kind"] = "UsePanelId", ["instanceId"] = instanceId });
            if (OneLineDiagram.IsFeederSegment(fi))
                throw new McpException(McpErrors.InvalidParams,
                    where + "instanceId " + instanceId + " is a one-line feeder segment. To draw a feeder OCP, "
                    + "name the downstream panel with panelId.",
                    new JObject { ["kind"] = "UsePanelId", ["instanceId"] = instanceId });

            // A missing category gives 0, which is then compared against the allowed categories
            // like any other id.
            long cat = fi.Category?.Id.GetIdValue() ?? 0;
            // Allowed categories are those in DeviceCategories; the enum values are cast to long
            // to compare with the element's category id.
            if (!DeviceCategories.Any(b => (long)b == cat))
                throw new McpException(McpErrors.InvalidParams,
                    where + "instanceId " + instanceId + " is in category '" + fi.Category?.Name
                    + "'. A device curve takes Electrical Equipment, Electrical Fixtures, Lighting Devices, "
                    + "Lighting Fixtures, Mechanical Equipment, Specialty Equipment or Plumbing Equipment.",
                    new JObject { ["kind"] = "UnsupportedCategory", ["instanceId"] = instanceId });

            // Only the device is recorded; no connection type is set, and CurveRow reads such a
            // curve as the Device position.
            var scg = new SCGInfo();
            scg.AddEquipment(fi.Id, doc);
            scg.TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Equipment;
            return scg;
        }

        /// <summary>
        /// The categories a device curve may come from; DeviceCurve rejects instances of any other
        /// category.
        /// </summary>
        private static readonly BuiltInCategory[] DeviceCategories =
        {
            BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_LightingDevices,     BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_SpecialityEquipment
        };

        // ______________________________________________________________________ Lookup ‑‑‑‑

        /// <summary>
        /// All graphs of the document, found through the elements registered in the document info. Each graph
        /// is listed once and only when its anchor line still exists.
        /// </summary>
        private static List<GraphRef> Enumerate(Document doc)
        {
            // The registry may list several elements of one graph, and elements that no longer
            // exist; both are filtered below.
            var info = ElementInfo.GetDocumentInfo(doc);
            var seen = new HashSet<string>();    // "viewId:graphNum"
            var refs = new List<GraphRef>();

            foreach (var id in info.GetIdList(RegistryKey))
            {
                var ownerEl = doc.GetElement(id);
                // Registered ids of deleted elements are skipped rather than reported.
                if (ownerEl == null || !ownerEl.IsValidObject) continue;
                // Only elements owned by a drafting view count, so model elements and other view
                // types are ignored.
                if (!(doc.GetElement(ownerEl.OwnerViewId) is ViewDrafting view)) continue;
                if (!ElementInfo.GetElementInfoReadOnly(ownerEl).TryGetInt(GraphNumKey, out int graphNum)) continue;
                // The key combines view id and number because graph numbers are only unique within
                // one view; for example view 123 graph 2 gives "123:2".
                if (!seen.Add(view.Id.GetIdValue() + ":" + graphNum)) continue;

                // A graph whose anchor line is gone is left out, since its settings can not be
                // read.
                var anchor = FindAnchor(view, graphNum);
                if (anchor != null)
                    refs.Add(new GraphRef { View = view, GraphNum = graphNum, Anchor = anchor });
            }
            return refs;
        }

        /// <summary>
        /// The graphs on one drafting view, found by their anchor lines.
        /// </summary>
        private static List<GraphRef> GraphsOnView(ViewDrafting view)
        {
            var refs = new List<GraphRef>();
            foreach (var cv in new FilteredElementCollector(view.Document).OwnedByView(view.Id).OfClass(typeof(CurveElement)).OfType<DetailLine>())
            {
                var info = ElementInfo.GetElementInfoReadOnly(cv);
                // Only anchor lines carry bOffset, so the other detail lines of a graph are
                // skipped.
                if (!info.GetBool("bOffset")) continue;
                if (!info.TryGetInt(GraphNumKey, out int graphNum)) continue;
                // The first anchor found for a number is kept and any later line with the same
                // number is ignored.
                if (refs.Any(g => g.GraphNum == graphNum)) continue;
                refs.Add(new GraphRef { View = view, GraphNum = graphNum, Anchor = cv });
            }
            return refs;
        }

        /// <summary>The anchor line of a graph — the detail line that carries the graph's settings.</summary>
        private static DetailLine FindAnchor(View view, int graphNum)
        {
            // Scans every detail line of the view on each call; the first anchor with the number
            // wins.
            foreach (var cv in new FilteredElementCollector(view.Document)
                               .OwnedByView(view.Id).OfClass(typeof(CurveElement)).OfType<DetailLine>())
            {
                var info = ElementInfo.GetElementInfoReadOnly(cv);
                if (info.GetBool("bOffset")
                    && info.TryGetInt(GraphNumKey, out int n) && n == graphNum)
                    return cv;
            }
            return null;
        }

        /// <summary>Every element on the view that carries the graph's number, the anchor included.</summary>
        private static List<ElementId> GraphElementIds(View view, int graphNum)
        {
            var list = new List<ElementId>();
            // Every element owned by the view is checked, not just detail lines, so text and other
            // annotations of the graph are included.
            foreach (var el in new FilteredElementCollector(view.Document).OwnedByView(view.Id))
            {
                if (ElementInfo.GetElementInfoReadOnly(el).TryGetInt(GraphNumKey, out int n) && n == graphNum)
                    list.Add(el.Id);
            }
            return list;
        }

        /// <summary>
        /// The element a graphId names.
        /// </summary>
        public static Element ResolveGraphElement(Document doc, long id)
        {
            // Any existing element is returned; whether it belongs to a graph is checked later by
            // ResolveGraph.
            var el = doc.GetElement(id.MakeElementId());
            if (el == null)
                throw new McpException(McpErrorCodes.NotFound,
                    "graphId " + id + " not found. list_coordination_graphs lists the graphs; their ids change on every redraw.",
                    new JObject { ["kind"] = "NotFound" });
            return el;
        }

        /// <summary>The graph an element belongs to, found by its graph number and view.</summary>
        private static GraphRef ResolveGraph(Element e)
        {
            // Any element carrying a graph number is accepted, not only the anchor, so a graphId
            // may name any part of the graph.
            if (!ElementInfo.GetElementInfoReadOnly(e).TryGetInt(GraphNumKey, out int graphNum))
                throw new McpException(McpErrors.InvalidParams,
                    "Element " + e.Id.GetIdValue() + " ('" + SafeName(e) + "') is not part of a selective "
                    + "coordination graph. Pass a graphId from list_coordination_graphs or an "
                    + "edit_coordination_graphs result.",
                    new JObject { ["kind"] = "NotAGraph" });

            // The graph is looked for on the element's owner view; an element that is not owned by
            // a drafting view fails here.
            var view = e.Document.GetElement(e.OwnerViewId) as ViewDrafting;
            if (view == null)
                throw new McpException(McpErrorCodes.StateConflict,
                    "Element " + e.Id.GetIdValue() + " is not on a drafting view.",
                    new JObject { ["kind"] = "NotADraftingView" });

            // Resolving also requires the anchor, since reading, redrawing and deleting all start
            // from it.
            var anchor = FindAnchor(view, graphNum);
            if (anchor == null)
                throw new McpException(McpErrorCodes.StateConflict,
                    "Graph " + graphNum + " on '" + SafeName(view) + "' has lost the line that carries its "
                    + "settings (it was deleted in Revit), so it can not be read or redrawn. Delete it and insert it again.",
                    new JObject { ["kind"] = "GraphUnreadable" });
            return new GraphRef { View = view, GraphNum = graphNum, Anchor = anchor };
        }

        /// <summary>
        /// The next free graph number on this view: one more than the highest anchor's number, at least 1.
        /// </summary>
        private static int NextGraphNum(View view)
        {
            // Starting at 1 makes an empty view give graph 1; numbers below the highest are never
            // reused.
            int max = 1;
            foreach (var cv in new FilteredElementCollector(view.Document).OwnedByView(view.Id).OfClass(typeof(CurveElement)).OfType<DetailLine>())
            {
                var info = ElementInfo.GetElementInfoReadOnly(cv);
                // Only anchor lines count toward the next number, so member elements with a number
                // but no anchor do not raise it.
                if (info.GetBool("bOffset")
                    && info.TryGetInt(GraphNumKey, out int n))
                    max = Math.Max(max, n + 1);
            }
            return max;
        }

        // ______________________________________________________________________ Drawing and results ‑‑‑‑

        /// <summary>
        /// Draws the graph and checks that it was drawn.
        /// </summary>
        private static void Draw(ViewDrafting view, XYZ location, int graphNum,
                                 List<SCGInfo> breakerList, string title, string subtitle, string note)
        {
            // DrawGraph returns false when the settings, a panel or device, or the existing graph can not be edited.
            if (!TimeCurrentCurve.DrawGraph(view, location, graphNum, breakerList, title, subtitle, note,
                    false))
                throw new McpException(McpErrorCodes.StateConflict,
                    "The graph could not be drawn: the project's DorleRa settings, a panel or device on "
                    + "it, or the existing graph is owned by another user or grouped. Nothing was changed.",
                    new JObject { ["kind"] = "NotEditable" });

            // DrawGraph returning true is not trusted on its own; a missing anchor afterwards is
            // also treated as a failure.
            EnsureDrawn(view, graphNum);
        }

        /// <summary>
        /// Checks that the graph's anchor line exists after drawing.
        /// </summary>
        private static void EnsureDrawn(View view, int graphNum)
        {
            // Returns silently when the anchor exists; the throw rolls back the whole group
            // through RunDraw.
            if (FindAnchor(view, graphNum) != null)
                return;
            throw new McpException(McpErrorCodes.ServerError,
                "Graph " + graphNum + " on '" + SafeName(view) + "' did not draw. Nothing was changed.",
                new JObject { ["kind"] = "NothingDrawn", ["graphNum"] = graphNum });
        }

        /// <summary>
        /// Runs a change in one transaction group with Revit dialogs and warnings suppressed; the group is
        /// rolled back on any error. Suppressed warnings are attached to the result.
        /// </summary>
        private static JObject RunDraw(UIDocument uidoc, Document doc, string groupName, Func<JObject> draw)
        {
            // Assigned only when draw succeeds; every failing path throws before it is read.
            JObject result;
            // The suppressors are declared outside the using block so their collected warnings can
            // still be attached after they are disposed.
            SuppressRevitWarnings suppressWarnings;
            SuppressRevitDialogs suppressDialogs;
            using (suppressWarnings = new SuppressRevitWarnings(uidoc.Application.Application, true))
            using (suppressDialogs  = new SuppressRevitDialogs(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            using (var tg = new TransactionGroup(doc, groupName))
            {
                // All transactions the draw callback opens fall inside this group, so a rollback
                // undoes each of them.
                tg.Start();
                try
                {
                    result = draw();
                    // Assimilate merges the inner transactions into one undo step named after the
                    // group.
                    tg.Assimilate();
                }
                catch (McpException)
                {
                    SafeRollback(tg);
                    throw;
                }
                catch (Exception ex)
                {
                    SafeRollback(tg);
                    throw new McpException(McpErrorCodes.ServerError, groupName + " failed: " + ex.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
            }

            // Runs after the group and the suppressors are disposed, so warnings raised by any
            // inner transaction are included.
            suppressDialogs.AttachWarnings(result);
            suppressWarnings.AttachWarnings(result);
            return result;
        }

        /// <summary>The row of one graph after drawing — the same schema as List.</summary>
        private static JObject GraphResult(ViewDrafting view, int graphNum)
        {
            // The anchor is looked up again because drawing replaces the graph's elements and
            // their ids.
            var anchor = FindAnchor(view, graphNum);
            var gr     = new GraphRef { View = view, GraphNum = graphNum, Anchor = anchor };
            if (anchor != null && TryReadGraph(gr, out var row, out _))
                return row;
            // A minimal row is returned when the anchor is missing or its settings can not be
            // read, rather than throwing after a successful change.
            return new JObject { ["graphNum"] = graphNum, ["viewId"] = view.Id.GetIdValue(), ["viewName"] = SafeName(view) };
        }

        // ______________________________________________________________________ Reading graph information ‑‑‑‑

        /// <summary>The curves of a graph, read with <c>TimeCurrentCurve.GetGraphInfo</c>.</summary>
        private static bool TryReadCurves(GraphRef gr, out List<SCGInfo> curves)
        {
            // curves is left null on every false return.
            curves = null;
            // Only the curve list is kept; number, location and texts are discarded.
            if (!TimeCurrentCurve.GetGraphInfo(gr.Anchor, gr.View.Id,
                    out _, out _, out var arr, out _, out _, out _))
                return false;
            curves = arr;
            return curves != null;
        }

        private static bool TryReadGraph(GraphRef gr, out JObject row, out List<SCGInfo> curves)
        {
            // row is left null whenever false is returned.
            row = null;
            // Curves, location and settings as stored on the anchor line.
            if (!TimeCurrentCurve.GetGraphInfo(gr.Anchor, gr.View.Id,
                    out int num, out var location, out curves,
                    out var graphTitle, out var graphSubtitle, out var graphNote)
                || curves == null)
                return false;
            var doc = gr.View.Document;

            var arr            = new JArray();
            // Counts curves whose breakerSelected is explicitly false, which includes custom
            // curves and missing panels or devices.
            int needSelectCount = 0;
            for (int i = 0; i < curves.Count; i++)
            {
                var c = CurveRow(doc, curves[i], i);
                if (c.Value<bool?>("breakerSelected") == false) needSelectCount++;
                arr.Add(c);
            }

            row = new JObject
            {
                ["graphId"]    = gr.Anchor.Id.GetIdValue(),
                ["graphNum"]   = num,
                ["viewId"]     = gr.View.Id.GetIdValue(),
                ["viewName"]   = SafeName(gr.View),
                ["title"]      = graphTitle,
                ["subtitle"]   = graphSubtitle,
                ["note"]       = graphNote,
                ["location"]   = location == null ? null : McpGeom.Point2D(location),
            };
            // extent is added only when at least one element of the graph has a bounding box in
            // the view.
            var extent = Extent(gr.View, num);
            if (extent != null) row["extent"] = extent;
            row["curveCount"] = curves.Count;
            row["curves"]     = arr;
            // The note is added only when at least one curve has nothing to draw.
            if (needSelectCount > 0)
                row["curvesNotSetNote"] = needSelectCount + " curve(s) have no breaker or curve to draw and show "
                    + "as CURVE NOT SET (with an X across the graph when it has a border). "
                    + "Select their breakers with set_breaker_curve (refreshDisplay:true redraws this graph).";
            return true;
        }

        /// <summary>
        /// One curve → row: its kind (custom, panel or device), the panel or device id or the custom file path,
        /// and whether a breaker is selected for it.
        /// </summary>
        private static JObject CurveRow(Document doc, SCGInfo c, int index)
        {
            // index is the curve's place in the graph's list, the same order used when drawing.
            var row = new JObject { ["index"] = index };
            var tcc = c.TimeCurrentCurveInfo;
            // Custom curves return early with breakerSelected false and no id, since they refer to
            // a file, not an element.
            if (tcc.eType == TCCInfo.EquipmentType.Custom)
            {
                row["kind"]            = "custom";
                row["label"]           = c.Name;
                row["filePath"]        = c.FilePath;
                row["breakerSelected"] = false;
                row["customNote"]      = "Custom curves are not drawn (CURVE NOT SET).";
                return row;
            }

            // A null id or an element that is no longer a FamilyInstance both end in the missing
            // case below.
            var fi     = c.Id == null ? null : doc.GetElement(c.Id) as FamilyInstance;
            bool panel = tcc.eType == TCCInfo.EquipmentType.Panel;
            row["kind"] = panel ? "panel" : "device";
            row[panel ? "panelId" : "instanceId"] = c.Id?.GetIdValue();
            // For panels OCP2 maps to Feeder2, Main to Main and any other connection to Feeder1;
            // every non-panel curve is a Device.
            var position = panel
                ? (tcc.cType == TCCInfo.ConnectionType.Main  ? BreakerCurvePosition.Main
                 : tcc.cType == TCCInfo.ConnectionType.OCP2 ? BreakerCurvePosition.Feeder2
                 :                                            BreakerCurvePosition.Feeder1)
                : BreakerCurvePosition.Device;
            row["position"] = BreakerCurveService.PositionName(position);

            // A missing panel or device still reports kind, id and position, so the caller can see
            // which entry to replace.
            if (fi == null)
            {
                row["missing"]         = true;
                row["breakerSelected"] = false;
                return row;
            }

            // Panels use their element name, devices the description from
            // Circuit.GetDeviceDescription.
            row["name"] = panel ? SafeName(fi) : Circuit.GetDeviceDescription(fi, null);
            var info    = panel ? ElementInfo.GetPanelInfo(fi) : ElementInfo.GetFamilyInstanceInfo(fi);
            // The breaker counts as selected only when the stored index for this position's suffix
            // is above 0; a 0 or missing info reads as not selected.
            row["breakerSelected"] = info != null
                && info.GetInt("ixBreakerLeaf" + BreakerCurveSelection.Suffix(position)) > 0;

            return row;
        }

        /// <summary>The union of the bounding boxes of the graph's elements in the view (project units).</summary>
        private static JObject Extent(View view, int graphNum)
        {
            // Sentinels start inverted, so any box makes min at most max; with none they stay
            // inverted.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var id in GraphElementIds(view, graphNum))
            {
                // Elements without a bounding box in this view are skipped instead of failing the
                // whole extent.
                var bb = view.Document.GetElement(id)?.get_BoundingBox(view);
                if (bb == null) continue;
                // For example boxes from (0,0) to (2,1) and from (1,-1) to (3,0.5) give min (0,-1)
                // and max (3,1).
                minX = Math.Min(minX, bb.Min.X); minY = Math.Min(minY, bb.Min.Y);
                maxX = Math.Max(maxX, bb.Max.X); maxY = Math.Max(maxY, bb.Max.Y);
            }
            // True only when no element contributed a box, and then extent is left out of the row.
            if (minX > maxX) return null;
            return new JObject
            {
                ["min"] = McpGeom.Point2D(new XYZ(minX, minY, 0)),
                ["max"] = McpGeom.Point2D(new XYZ(maxX, maxY, 0)),
            };
        }

        // ______________________________________________________________________ Helpers ‑‑‑‑

        private static void SafeRollback(TransactionGroup tg)
        {
            // Rolls back only a group still in the Started state, so a group already assimilated
            // or rolled back is left alone.
            try { if (tg.GetStatus() == TransactionStatus.Started) tg.RollBack(); }
            catch { /* a failed rollback must not hide the original error */ }
        }

        private static string SafeName(Element e)
        {
            // Name is read inside try because the getter can throw, and an empty string is used
            // then, as for a null element.
            try { return e?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// One graph as found in the model: its drafting view, its number on that view, and the
        /// anchor detail line holding its settings.
        /// </summary>
        private sealed class GraphRef
        {
            public ViewDrafting View;
            public int          GraphNum;
            public DetailLine   Anchor;
        }
    }
}
