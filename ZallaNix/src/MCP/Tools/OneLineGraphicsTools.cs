using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Customization;
using ZallaNix.MCP.OneLineGeneration;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Argument resolution and scale checks shared by generate_one_line, generate_riser and
    /// insert_link.
    /// </summary>
    internal static class OneLineToolsShared
    {
        /// <summary>The fixed drawing scale of one-line/riser diagram graphics.
        /// <see cref="GenerateOneLineTool"/>, <see cref="GenerateRiserTool"/> and
        /// <see cref="InsertLinkTool"/> all refuse to draw on a view at another scale
        /// unless the caller explicitly opts out via <c>ignoreScaleWarning</c>.</summary>
        public const int RequiredDiagramScale = 12;

        public static FamilyInstance ResolvePanel(Document doc, long panelId)
        {
            var el = doc.GetElement(panelId.MakeElementId());
            if (el == null)
                throw new McpException(McpErrorCodes.NotFound, $"panelId {panelId} not found.", new JObject { ["kind"] = "NotFound" });
            var fi = el as FamilyInstance;
            if (fi == null || !DistributionEquipment.IsPanel(fi))
                throw new McpException(McpErrorCodes.NotFound,
                    $"panelId {panelId} ('{el.Name}') is not a panel / distribution equipment.",
                    new JObject { ["kind"] = "NotAPanel" });
            return fi;
        }

        /// <summary>
        /// Unlike the single-line resolver, this also accepts panels. It additionally rejects an
        /// instance whose IsValidObject is false.
        /// </summary>
        public static FamilyInstance ResolveDevice(Document doc, long instanceId)
        {
            var el = doc.GetElement(instanceId.MakeElementId());
            if (el == null)
                throw new McpException(McpErrorCodes.NotFound, $"instanceId {instanceId} not found.", new JObject { ["kind"] = "NotFound" });
            var fi = DMUtil.GetFamilyInstanceFromElement(el);
            if (fi == null || !fi.IsValidObject)
                throw new McpException(McpErrorCodes.NotFound, $"instanceId {instanceId} ('{el.Name}') is not a family instance.",
                    new JObject { ["kind"] = "NotAFamilyInstance" });
            return fi;
        }

        /// <summary>The drafting view one-line/riser diagrams are drawn on. Insists the resolved
        /// view IS a drafting view and refuses a missing viewId outright.</summary>
        public static ViewDrafting ResolveDraftingView(Document doc, JObject args)
        {
            // A missing viewId is always an argument error (-32602), whereas a wrong element type
            // is -32002.
            var viewId = args?.Value<long?>("viewId");
            if (viewId == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "viewId is required (a drafting view — see list_views with viewType='DraftingView').", null);
            var el = doc.GetElement(viewId.Value.MakeElementId());
            var dv = el as ViewDrafting;
            if (dv == null)
                throw new McpException(McpErrorCodes.NotFound,
                    $"viewId {viewId.Value} is not a drafting view. One-line/riser diagrams are drawn on drafting views only.",
                    new JObject { ["kind"] = "NotADraftingView" });
            return dv;
        }

        /// <summary>Non-throwing scale probe shared by the pre-checks and the post-result
        /// warning: returns the message describing why the cited view cannot be drawn at
        /// the diagram's fixed scale, or null when it can.</summary>
        public static string ScaleProblem(View view)
        {
            // Any exception reading the view or the option counts as "no problem", so this probe
            // never blocks a call by failing.
            try
            {
                if (view == null || view.Scale == RequiredDiagramScale)
                    return null;
                // Honour the user's option to ignore the one-line scale.
                if (UserOptions.OneLineIgnoreScale)
                    return null;
                return $"View '{view.Name}' is set to 1:{view.Scale}. DorleRa's default one-line / riser " +
                    $"graphics are drawn for 1:{RequiredDiagramScale}, so symbols and text will be mis-sized at this scale.";
            }
            catch { return null; }
        }

        /// <summary>Hard pre-check used by the write tools: when the cited drafting view's
        /// scale is off the diagram's fixed 1:<see cref="RequiredDiagramScale"/>, throws a
        /// structured McpException naming the fix —
        /// unless the caller passed <c>ignoreScaleWarning</c>.</summary>
        public static void EnforceScale(View view, bool ignoreScaleWarning)
        {
            var problem = ScaleProblem(view);
            // For example, a view at 1:48 with ignoreScaleWarning false throws -32003 with
            // viewScale 48 and requiredScale 12. At 1:12 it returns without throwing.
            if (problem == null || ignoreScaleWarning)
                return;
            throw new McpException(McpErrorCodes.StateConflict,
                problem + " Nothing was drawn. Set that drafting view's scale to 1:" + RequiredDiagramScale +
                " and call again, or pass ignoreScaleWarning:true to draw at the current scale anyway.",
                new JObject
                {
                    ["kind"] = "ViewScaleNotSet",
                    ["viewId"] = view?.Id.GetIdValue(),
                    ["viewScale"] = view?.Scale,
                    ["requiredScale"] = RequiredDiagramScale
                });
        }

        /// <summary>Adds the off-scale-drawing warning to a write result, so the client sees it
        /// even on the success path.</summary>
        public static void AddScaleWarning(JObject result, View view)
        {
            // This runs only after EnforceScale has passed, so a non-null problem here means the
            // caller opted out. That is why the text says "Drawn anyway".
            var problem = ScaleProblem(view);
            if (problem != null && result != null)
                result["scaleWarning"] = problem + " Drawn anyway because ignoreScaleWarning was set.";
        }

        /// <summary>Reads an XYZ location. <paramref name="required"/> distinguishes insert_link
        /// (required) from the generate tools (optional). Delegates validation to
        /// <see cref="ArgParse.ReadPoint"/>.</summary>
        public static XYZ ReadLocation(JToken tok, bool required, string name = "location")
            => ArgParse.ReadPoint(tok, name, required, default, true);
    }

    /// <summary>
    /// generate_one_line / generate_riser (write): runs OneLineGenerationService for a panel on an
    /// explicitly cited drafting view.
    /// </summary>
    internal static class GenerateOneLineTool
    {
        public static Task<JToken> ExecuteAsync(JObject args) => GenerateToolShared.Execute(args, oneLine: true);
    }

    internal static class GenerateRiserTool
    {
        public static Task<JToken> ExecuteAsync(JObject args) => GenerateToolShared.Execute(args, oneLine: false);
    }

    internal static class GenerateToolShared
    {
        public static Task<JToken> Execute(JObject args, bool oneLine)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "panelId and viewId are required.", null);
            var panelId = args.Value<long?>("panelId");
            if (panelId == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "panelId is required (the starting panel / distribution equipment).", null);
            // Only a literal true turns these on; an absent value or null leaves them off.
            bool ignoreScaleWarning = args.Value<bool?>("ignoreScaleWarning") == true;
            bool dryRun = args.Value<bool?>("dryRun") == true;
            var operation = oneLine ? "generate_one_line" : "generate_riser";

            // These ids are passed to AsyncToolRunner along with the operation name.
            var reqIds = new JObject { ["panelId"] = panelId.Value };
            var viewId = args.Value<long?>("viewId");
            if (viewId.HasValue)
                reqIds["viewId"] = viewId.Value;

            // The first callback validates everything before generation starts: active document,
            // configuration, panel, drafting view, location and scale. Its result is not used by
            // the second callback.
            return AsyncToolRunner.StartAsync(operation, reqIds, uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.RequireActiveDocument(uiapp, uidoc, operation);
                DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;

                OneLineToolsShared.ResolvePanel(doc, panelId.Value);
                var dv = OneLineToolsShared.ResolveDraftingView(doc, args);
                // The location is parsed here only so a malformed value fails in validation. It is
                // read again for real below.
                OneLineToolsShared.ReadLocation(args["location"], required: false);
                OneLineToolsShared.EnforceScale(dv, ignoreScaleWarning);
                return doc;
            }, uiapp =>
            {
                // Everything is resolved again in the second callback rather than reusing objects
                // from the pre-check, since those cannot be shared between the two callbacks.
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;

                var panel = OneLineToolsShared.ResolvePanel(doc, panelId.Value);
                var dv = OneLineToolsShared.ResolveDraftingView(doc, args);
                var location = OneLineToolsShared.ReadLocation(args["location"], required: false);

                var result = OneLineGenerationService.Generate(uidoc, panel, dv, location, oneLine, dryRun);
                // "success" is set after Generate returns, so it overwrites any value the service
                // put in.
                result["success"] = true;
                OneLineToolsShared.AddScaleWarning(result, dv);
                return result;
            });
        }
    }

    /// <summary>
    /// insert_link (write): places a one-line link for a panel or device at a location on a
    /// drafting view through OneLineGenerationService.InsertLink.
    /// </summary>
    internal static class InsertLinkTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Provide panelId or instanceId, plus viewId and location.", null);
            var panelId = args.Value<long?>("panelId");
            var instanceId = args.Value<long?>("instanceId");
            // This fails when both ids are given or both are missing, because (a == null) equals
            // (b == null) in exactly those cases.
            if ((panelId == null) == (instanceId == null))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Provide exactly one of panelId or instanceId.", null);
            var graphic = args.Value<string>("graphic");
            var graphicType = args.Value<string>("graphicType");
            // Feeders are drawn unless drawFeeders is explicitly false.
            bool drawFeeders = args.Value<bool?>("drawFeeders") ?? true;
            bool ignoreScaleWarning = args.Value<bool?>("ignoreScaleWarning") == true;
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                var doc = uidoc.Document;

                bool isPanel = panelId != null;
                var itemFi = isPanel
                    ? OneLineToolsShared.ResolvePanel(doc, panelId.Value)
                    : OneLineToolsShared.ResolveDevice(doc, instanceId.Value);
                var dv = OneLineToolsShared.ResolveDraftingView(doc, args);
                // Unlike the generate tools, location is required here, so a missing one throws.
                var location = OneLineToolsShared.ReadLocation(args["location"], required: true);
                // The scale check comes after every argument is resolved, so argument errors are
                // reported before scale errors.
                OneLineToolsShared.EnforceScale(dv, ignoreScaleWarning);

                var result = OneLineGenerationService.InsertLink(uidoc, itemFi, isPanel, dv, location,
                    graphic, graphicType, drawFeeders);
                OneLineToolsShared.AddScaleWarning(result, dv);
                return result;
            });
        }
    }

    internal static class OneLineViewShared
    {
        /// <summary>One one-line node: the FamilyInstance plus its one-line bookkeeping.</summary>
        internal sealed class Item
        {
            public FamilyInstance Fi;
            public DMElementInfo Info;
            /// <summary>
            /// IsEol is recorded but does not affect whether Classify keeps the item.
            /// </summary>
            public bool IsSymbol, IsFeeder, IsBranchCircuit, IsEol;
        }

        /// <summary>Classifies one instance: a one-line symbol, feeder, or branch circuit, else null.</summary>
        public static Item Classify(FamilyInstance fi)
        {
            if (fi == null || !fi.IsValidObject)
                return null;
            DMElementInfo info;
            // If the element info cannot be read, the instance is treated as not a one-line item
            // rather than an error.
            try { info = ElementInfo.GetElementInfoReadOnly(fi); }
            catch { return null; }
            var item = new Item
            {
                Fi = fi, Info = info,
                IsSymbol = info.GetBool("bOneLineDevice"),
                IsFeeder = info.GetBool("bOneLineFeeder"),
                IsBranchCircuit = info.GetBool("bOneLineBranchCircuit"),
                IsEol = info.GetBool("bEOL")
            };
            // Only symbols, feeders and branch circuits count. Everything else returns null and is
            // left out of ItemsOnView.
            return (item.IsSymbol || item.IsFeeder || item.IsBranchCircuit) ? item : null;
        }

        /// <summary>The one-line items among the detail-component instances owned by the view,
        /// keyed by element id.</summary>
        public static Dictionary<ElementId, Item> ItemsOnView(View view)
        {
            var dict = new Dictionary<ElementId, Item>();
            // The view-scoped collector plus OwnedByView restricts results to detail components
            // drawn on this view.
            var annotations = new FilteredElementCollector(view.Document, view.Id)
                .OfCategory(BuiltInCategory.OST_DetailComponents)
                .OfClass(typeof(FamilyInstance))
                .OwnedByView(view.Id);
            foreach (FamilyInstance fi in annotations.Cast<FamilyInstance>())
            {
                var item = Classify(fi);
                if (item != null)
                    dict[fi.Id] = item;
            }
            return dict;
        }

        /// <summary>An id param's value, or null when unset / invalid.</summary>
        public static ElementId IdOrNull(DMElementInfo info, string key)
        {
            try
            {
                // A null or InvalidElementId value is treated the same as an absent key.
                if (info.TryGetId(key, out var id) && id != null && id != ElementId.InvalidElementId)
                    return id;
            }
            catch { }
            return null;
        }

        /// <summary>True when the id entry is present but set to the invalid id.</summary>
        public static bool LinkDeleted(DMElementInfo info, string key)
        {
            try
            {
                // Separates an explicitly cleared link (present but invalid) from a link that was
                // never set. IdOrNull returns null for both.
                return info.TryGetId(key, out var id) && id == ElementId.InvalidElementId;
            }
            catch { return false; }
        }

        /// <summary>An ElementId as a reader-shaped number, or null when null.</summary>
        public static JToken IdValue(ElementId id) =>
            id == null ? JValue.CreateNull() : (JToken)id.GetIdValue();

        /// <summary>The marker's ordered id list (empty on corruption).</summary>
        public static List<ElementId> IdList(DMElementInfo info, string key)
        {
            // A null list or any read exception becomes an empty list, so callers can iterate
            // without checks.
            try { return info.GetIdList(key) ?? new List<ElementId>(); } catch { return new List<ElementId>(); }
        }

        /// <summary>The linked model instance behind an item, or null.</summary>
        public static FamilyInstance LinkedModel(Item item)
        {
            var eid = IdOrNull(item.Info, "idOneLineDevice");
            // Returns null when the id points to a deleted element or to something that is not a
            // FamilyInstance.
            return eid == null ? null : item.Fi.Document.GetElement(eid) as FamilyInstance;
        }

        /// <summary>The run system behind a one-line feeder / branch circuit, or null.</summary>
        public static ElectricalSystem LinkedCircuit(Item item)
        {
            var eid = IdOrNull(item.Info, "idCircuit");
            return eid == null ? null : item.Fi.Document.GetElement(eid) as ElectricalSystem;
        }

        /// <summary>
        /// A stored value of 0, whether unset or failed to read, maps to 1. The connection number
        /// is therefore at least 1 unless a negative value is stored.
        /// </summary>
        public static int ConnectionNumber(Item item)
        {
            int n = 0;
            try { n = item.Info.GetInt("iConnectionNumber"); } catch { }
            return n == 0 ? 1 : n;
        }

        /// <summary>Panel: its panel name; other model families:
        /// Family: instance name.</summary>
        public static string ModelName(FamilyInstance fi)
        {
            if (fi == null)
                return null;
            if (DistributionEquipment.IsPanel(fi))
                return PanelConnectivityShared.PanelName(fi);
            // If reading the symbol throws, the result falls back to the instance name alone,
            // without the family prefix.
            try { return fi.Symbol.FamilyName + ": " + fi.Name; }
            catch { return fi.Name; }
        }

        /// <summary>Independent-tag ids tagging an element.</summary>
        public static JArray TagIds(Element e)
        {
            var ids = new JArray();
            try
            {
                // Only dependent elements of type IndependentTag are returned. Any exception gives
                // whatever ids were collected so far.
                foreach (var tid in e.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                    ids.Add(tid.GetIdValue());
            }
            catch { }
            return ids;
        }

        /// <summary>Sheet-local min/max 2D box.</summary>
        public static JObject Box2D(BoundingBoxXYZ bb)
        {
            if (bb == null)
                return null;
            return new JObject
            {
                ["min"] = McpGeom.Point2D(bb.Min),
                ["max"] = McpGeom.Point2D(bb.Max)
            };
        }

        /// <summary>View-specific element box including labels, falling back to the plain
        /// view bounding box.</summary>
        public static BoundingBoxXYZ BoxWithLabels(Element e, View view)
        {
            // The label-inclusive box is tried first. If it throws, the plain view box is used. If
            // that throws too, the result is null.
            try { return DMUtil.BoundingBoxWithLabels(e, view, false); }
            catch { }
            try { return e.get_BoundingBox(view); } catch { return null; }
        }

        /// <summary>Family name of a one-line symbol.</summary>
        public static string FamilyName(FamilyInstance fi)
        {
            try { return fi.Symbol.FamilyName; } catch { return null; }
        }

        /// <summary>Type name of a one-line symbol.</summary>
        public static string TypeName(FamilyInstance fi)
        {
            try { return fi.Symbol.Name; } catch { return null; }
        }

        /// <summary>Resolve the requested view (viewId param; null when absent and not required)
        /// and verify it is a drafting view.</summary>
        public static View ResolveView(Document doc, JObject args, bool required)
        {
            var viewId = args?.Value<long?>("viewId");
            if (viewId == null)
            {
                if (required)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "viewId is required (a drafting view — see list_views with viewType='DraftingView').", null);
                return null;
            }
            var el = doc.GetElement(viewId.Value.MakeElementId());
            var dv = el as ViewDrafting;
            if (dv == null)
                throw new McpException(McpErrorCodes.NotFound,
                    $"viewId {viewId.Value} is not a drafting view. One-line diagrams are drawn on drafting views only.",
                    new JObject { ["kind"] = "NotADraftingView" });
            return dv;
        }
    }
}
