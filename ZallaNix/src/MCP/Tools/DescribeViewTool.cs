// DescribeViewTool: one view's type, discipline, crop region, plan view range, view template,
// and where it sits on sheets. Reads only.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    internal static class DescribeViewTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing or empty viewIds list means the active view is described instead.
            var viewIds = ArgParse.ReadIdList(args?["viewIds"]);
            if (viewIds.Count > 50) throw new McpException(McpErrorCodes.InvalidParams, "viewIds: at most 50 per call.");
            // Only an explicit true turns on the category and filter listing; null args or a
            // missing flag leave it off.
            bool graphics = ((JToken)args)?.Value<bool?>("includeGraphics") == true;
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                // View templates are accepted as inputs here. Having neither ids nor an active
                // view is a state conflict.
                var views = viewIds.Count > 0
                    ? viewIds.Select(id => ViewToolsShared.RequireView(doc, id, "viewIds entry", allowViewTemplate: true)).ToList()
                    : new List<View> { uidoc.ActiveView ?? throw new McpException(McpErrorCodes.StateConflict, "No active view; pass viewIds.", new JObject { ["kind"] = "NoActiveView" }) };
                // The sheet placement map is built once per call and shared by every described
                // view.
                var map = ViewToolsShared.PlacementMap(doc);
                return new JObject
                {
                    ["count"] = views.Count,
                    ["views"] = new JArray(views.Select(v => Describe(doc, v, uidoc.ActiveView?.Id, map, graphics)).ToArray()),
                };
            });
        }

        public static JObject Describe(Document doc, View v, ElementId activeId, Dictionary<ElementId, List<ViewToolsShared.Placement>> map, bool graphics)
        {
            var o = ViewContextShared.ViewInfo(v, activeId, false);
            // Type fields are added only when the view's type resolves to a ViewFamilyType.
            if (doc.GetElement(v.GetTypeId()) is ViewFamilyType vft)
            {
                o["viewFamilyTypeId"] = DmExtensions.GetIdValue(vft.Id);
                o["viewFamilyTypeName"] = ViewToolsShared.NameOf(vft);
            }
            // The viewTemplate key is written only for non-template views; a null value there
            // means none is assigned.
            if (!v.IsTemplate)
            {
                var tid = v.ViewTemplateId;
                o["viewTemplate"] = ViewToolsShared.IsValidId(tid) ? (JToken)ViewToolsShared.IdName(doc.GetElement(tid)) : JValue.CreateNull();
            }
            // Each of these reads is guarded separately, so a view that rejects one property still
            // gets the other.
            try { o["detailLevel"] = v.DetailLevel.ToString().ToLowerInvariant(); } catch { }
            try { o["displayStyle"] = ViewToolsShared.DisplayStyleName(v.DisplayStyle); } catch { }
            var disc = v.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
            // Discipline, phase and phase filter are written only when the parameter exists and
            // holds a value or a valid id.
            if (disc != null && disc.HasValue) o["discipline"] = ViewToolsShared.DisciplineName(disc.AsInteger());
            var phase = v.get_Parameter(BuiltInParameter.VIEW_PHASE);
            if (phase != null && ViewToolsShared.IsValidId(phase.AsElementId())) o["phase"] = ViewToolsShared.IdName(doc.GetElement(phase.AsElementId()));
            var phaseFilter = v.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
            if (phaseFilter != null && ViewToolsShared.IsValidId(phaseFilter.AsElementId())) o["phaseFilter"] = ViewToolsShared.IdName(doc.GetElement(phaseFilter.AsElementId()));

            // Crop details are read in one guarded block, so if any read throws, the whole crop
            // object is left out.
            try
            {
                var crop = new JObject { ["active"] = v.CropBoxActive, ["visible"] = v.CropBoxVisible };
                var ann = v.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                // The annotation crop parameter is an integer flag, where 1 means on.
                if (ann != null) crop["annotationCropActive"] = ann.AsInteger() == 1;
                if (v.CropBox != null) crop["cropRegion"] = ViewToolsShared.WorldHull(v.CropBox);
                o["crop"] = crop;
            }
            catch { }
            var scopeBox = v.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
            if (scopeBox != null && ViewToolsShared.IsValidId(scopeBox.AsElementId())) o["scopeBox"] = ViewToolsShared.IdName(doc.GetElement(scopeBox.AsElementId()));

            if (v is ViewPlan plan)
            {
                try
                {
                    var range = plan.GetViewRange();
                    var vr = new JObject();
                    // These are the four planes of the plan view range, each reported as a level
                    // plus an offset from that level.
                    foreach (var (key, plane) in new[] { ("top", PlanViewPlane.TopClipPlane), ("cutPlane", PlanViewPlane.CutPlane), ("bottom", PlanViewPlane.BottomClipPlane), ("viewDepth", PlanViewPlane.ViewDepthPlane) })
                    {
                        var lid = range.GetLevelId(plane);
                        var lev = doc.GetElement(lid) as Level;
                        // An id that is not a Level is compared with PlanViewRange's special ids
                        // and named levelAbove, levelBelow, unlimited or viewLevel; any other id
                        // becomes null.
                        var p = new JObject { ["level"] = lev != null ? (JToken)lev.Name : (lid == PlanViewRange.LevelAbove ? (JToken)"levelAbove" : lid == PlanViewRange.LevelBelow ? (JToken)"levelBelow" : lid == PlanViewRange.Unlimited ? (JToken)"unlimited" : lid == PlanViewRange.Current ? (JToken)"viewLevel" : JValue.CreateNull()),
                                                ["levelId"] = lev != null ? (JToken)DmExtensions.GetIdValue(lev.Id) : JValue.CreateNull() };
                        McpUnits.SetNamedLength(p, "offset", range.GetOffset(plane));
                        vr[key] = p;
                    }
                    o["viewRange"] = vr;
                }
                catch { }
                // The underlay is read in its own guard, so a failure here leaves viewRange
                // intact. It is null when no underlay level is set.
                try
                {
                    var under = plan.GetUnderlayBaseLevel();
                    o["underlayBaseLevel"] = ViewToolsShared.IsValidId(under) ? (JToken)ViewToolsShared.IdName(doc.GetElement(under)) : JValue.CreateNull();
                }
                catch { }
            }

            if (v is View3D v3)
            {
                o["isPerspective"] = v3.IsPerspective;
                // The box is null while the section box is inactive, so the key is always present
                // for 3D views.
                o["sectionBox"] = new JObject { ["active"] = v3.IsSectionBoxActive, ["box"] = v3.IsSectionBoxActive ? (JToken)ViewToolsShared.WorldHull(v3.GetSectionBox()) : JValue.CreateNull() };
            }

            // Sheet placements and primary or dependent links are reported only for non-template
            // views.
            if (!v.IsTemplate)
            {
                o["placedOn"] = ViewToolsShared.PlacementsJson(doc, map, v.Id);
                try
                {
                    // primaryViewId appears only when a valid primary id exists, and
                    // dependentViewIds only when there is at least one dependent.
                    var primary = v.GetPrimaryViewId();
                    if (ViewToolsShared.IsValidId(primary)) o["primaryViewId"] = DmExtensions.GetIdValue(primary);
                    var dependents = v.GetDependentViewIds();
                    if (dependents != null && dependents.Count > 0)
                        o["dependentViewIds"] = McpJson.Ids(dependents.Select(d => DmExtensions.GetIdValue(d)));
                }
                catch { }
            }

            if (graphics)
            {
                var hidden = new JArray();
                // Every document category is checked, and categories that cannot be hidden in this
                // view are skipped. A category that throws is skipped without losing the rest.
                foreach (Category c in doc.Settings.Categories)
                {
                    try { if (v.CanCategoryBeHidden(c.Id) && v.GetCategoryHidden(c.Id)) hidden.Add(ViewFilterShared.CategoryKey(c)); }
                    catch { }
                }
                o["hiddenCategories"] = hidden;
                var filters = new JArray();
                try
                {
                    // Each filter is listed with its visibility and enabled state. If listing
                    // fails partway, the filters gathered so far are kept.
                    foreach (var fid in v.GetFilters())
                        filters.Add(new JObject { ["filterId"] = DmExtensions.GetIdValue(fid), ["name"] = ViewToolsShared.NameOf(doc.GetElement(fid)), ["visible"] = v.GetFilterVisibility(fid), ["enabled"] = v.GetIsFilterEnabled(fid) });
                }
                catch { }
                o["filters"] = filters;
            }
            return o;
        }
    }
}
