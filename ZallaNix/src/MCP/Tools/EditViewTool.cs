/*
 * Checks an edit_view request up front, then on the Revit dispatcher resolves the target document
 * and views, computes any crop or section box once, and applies the requested settings to every
 * view inside a single write scope. Each setting goes through a local wrapper that records it as
 * applied or failed for that view, so a rejected setting does not stop the other settings or the
 * other views. Template assignment and copy-apply run before the rest, because they overwrite the
 * settings a template controls. Helpers limit settings to plan or 3D views, guard parameter
 * writes, and merge a partial view range onto the plan's current range.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// edit_view — change settings on one view or a batch.
    ///
    /// Batch-first: viewIds (max 200) get the same settings in ONE transaction ("Edit
    /// view"). All settings are OPT-IN — pass only the keys to change, every other
    /// aspect of the view is left exactly as it was.
    ///
    /// Per view (failures skip that view only): name, scale, detailLevel, displayStyle,
    /// discipline, phaseId, phaseFilterId, viewTemplateId (null removes), applyTemplateId
    /// (copy-apply), cropBoxActive, cropBoxVisible, annotationCropActive, cropRegion |
    /// cropToElementIds, scopeBoxId (null removes), plan-only viewRange, 3D-only
    /// sectionBox|sectionBoxToElementIds + sectionBoxActive, underlayBaseLevelId.
    ///
    /// Settings must not be ambiguous: a setting controlled by the view's own template
    /// can only change on the template (pass its id) or after removing the template.
    /// </summary>
    internal static class EditViewTool
    {
        /// <summary>
        /// These keys count as settings only for the "nothing to change" check and its message.
        /// margin is not listed, so a request carrying only margin is rejected.
        /// </summary>
        private static readonly string[] SettingKeys =
        {
            "name", "scale", "detailLevel", "displayStyle", "discipline", "phaseId",
            "phaseFilterId", "viewTemplateId", "applyTemplateId", "cropBoxActive",
            "cropBoxVisible", "annotationCropActive", "cropRegion", "cropToElementIds",
            "scopeBoxId", "viewRange", "sectionBox", "sectionBoxToElementIds",
            "sectionBoxActive", "underlayBaseLevelId"
        };

        /// <summary>
        /// Argument checks here throw before any Revit work. Model access runs later, on the Revit
        /// thread, through RevitDispatcher.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // The id list is taken as given, so the 200 limit and the single-view rule for name
            // count duplicate ids. For example, [5, 5] with a name is rejected even though it
            // names one view.
            var viewIds = ArgParse.RequireElementIds(args, "viewIds");
            if (viewIds.Count > 200)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "viewIds: at most 200 per call.");
            // A key sent as JSON null yields a Null-typed token, not C# null, so
            // viewTemplateId:null or scopeBoxId:null counts as a setting here and in Do.
            if (!SettingKeys.Any(k => args[k] != null))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Nothing to change: pass at least one setting (" +
                    string.Join(", ", SettingKeys) + ").");
            // A name is unique per view, so a batch rename would collide on the second view.
            if (args["name"] != null && viewIds.Count != 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "name can only be set on one view at a time.");
            // Both keys feed the one crop value, and the crop step runs for either key, so
            // allowing both would set the crop twice from one box.
            if (args["cropRegion"] != null && args["cropToElementIds"] != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass cropRegion OR cropToElementIds, not both.");
            if (args["sectionBox"] != null && args["sectionBoxToElementIds"] != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass sectionBox OR sectionBoxToElementIds, not both.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                // targeting first: a bad doc/file is a param error before any model touch
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                // margin only pads the boxes built from cropToElementIds or
                // sectionBoxToElementIds. It defaults to 2.0 when absent.
                double margin = ArgParse.ReadNamedLength(args, "margin") ?? 2.0;
                // Distinct makes each view get edited once. allowViewTemplate lets a template be
                // edited directly, which is the way to change settings a template controls. Any
                // bad id throws here and fails the whole call before the write.
                var views = viewIds.Distinct().Select(id =>
                    ViewToolsShared.RequireView(doc, id, "viewIds entry",
                        allowViewTemplate: true)).ToList();

                (XYZ min, XYZ max)? crop = null;
                // Boxes are computed once, before the write, and shared by every view in the
                // batch. A bad box or bad element id fails the whole call rather than one view.
                if (args["cropRegion"] is JObject crObj)
                    crop = ViewToolsShared.ReadBox(crObj, "cropRegion");
                else if (args["cropToElementIds"] != null)
                    crop = ViewToolsShared.ElementsBox(doc, ArgParse.RequireElementIds(args, "cropToElementIds"), margin, "cropToElementIds");
                (XYZ min, XYZ max)? sb = null;
                if (args["sectionBox"] is JObject sbObj)
                    sb = ViewToolsShared.ReadBox(sbObj, "sectionBox");
                else if (args["sectionBoxToElementIds"] != null)
                    sb = ViewToolsShared.ElementsBox(doc, ArgParse.RequireElementIds(args, "sectionBoxToElementIds"), margin, "sectionBoxToElementIds");

                // Every view's changes go into the one write scope, under the name "Edit view".
                return McpWriteScope.Write(uiapp, doc, "Edit view", () =>
                {
                    var viewsOut = new JArray();
                    int failedTotal = 0;

                    foreach (var v in views)
                    {
                        var applied = new JArray();
                        var failed = new JArray();

                        // Missing keys are skipped. McpException messages are reported as they
                        // are. Any other exception, such as a Revit API rejection, goes through
                        // Reason, which may add a hint about the view's template.
                        void Do(string key, Action act)
                        {
                            if (args[key] == null) return;
                            try { act(); applied.Add(key); }
                            catch (McpException ex)
                            { failed.Add(new JObject { ["setting"] = key, ["reason"] = ex.Message }); }
                            catch (Exception ex)
                            { failed.Add(new JObject { ["setting"] = key, ["reason"] = Reason(doc, v, ex) }); }
                        }

                        // --- template first: applying a template OVERWRITES every
                        //     setting it controls, so it runs before the other
                        //     same-call settings (id = assign, null = remove).
                        Do("viewTemplateId", () =>
                        {
                            var raw = args["viewTemplateId"];
                            // A null value maps to 0. Any id at or below 0, such as 0 or -1,
                            // therefore also removes the template.
                            long id = raw.Type == JTokenType.Null ? 0 : raw.Value<long>();
                            if (id > 0)
                                ViewToolsShared.AssignTemplate(doc, v, id.MakeElementId());
                            else
                                v.ViewTemplateId = ElementId.InvalidElementId;
                        });

                        // --- copy-apply: value = template id copied onto the view ---
                        Do("applyTemplateId", () =>
                        {
                            // allowViewTemplate is needed so the template itself can be resolved.
                            // The IsTemplate check then rejects ids of ordinary views.
                            var tpl = ViewToolsShared.RequireView(doc, args.Value<long>("applyTemplateId"),
                                "applyTemplateId", allowViewTemplate: true);
                            if (!tpl.IsTemplate)
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    $"applyTemplateId {tpl.Id.GetIdValue()} is not a view template.");
                            // This copies the template's parameters onto the view once, without
                            // assigning the template as ViewTemplateId.
                            v.ApplyViewTemplateParameters(tpl);
                        });

                        // --- view-level writables ---
                        Do("name", () => ViewToolsShared.SetName(v, args.Value<string>("name")));

                        Do("scale", () =>
                        {
                            int s = args.Value<int>("scale");
                            // A scale of 0 or less is rejected before the write. For example, 100
                            // gives 1:100.
                            if (s <= 0)
                                throw new McpException(McpErrorCodes.InvalidParams, "scale must be a positive integer.");
                            v.Scale = s;
                        });

                        Do("detailLevel", () => v.DetailLevel = ViewToolsShared.ParseDetailLevel(args.Value<string>("detailLevel")));

                        Do("displayStyle", () => v.DisplayStyle = ViewToolsShared.ParseDisplayStyle(args.Value<string>("displayStyle")));

                        // The discipline is written through the view's parameter, so SetParam's
                        // checks for a missing or read-only parameter apply.
                        Do("discipline", () => SetParam(v, BuiltInParameter.VIEW_DISCIPLINE,
                            p => p.Set(ViewToolsShared.ParseDiscipline(args.Value<string>("discipline")))));

                        Do("phaseId", () =>
                        {
                            var id = args.Value<long>("phaseId").MakeElementId();
                            // The id must resolve to a Phase element. Any other element, or none,
                            // is reported as a failure on that view.
                            if (!(doc.GetElement(id) is Phase))
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    $"phaseId {id.GetIdValue()} is not a phase (list_phases).");
                            SetParam(v, BuiltInParameter.VIEW_PHASE, p => p.Set(id));
                        });

                        Do("phaseFilterId", () =>
                        {
                            var id = args.Value<long>("phaseFilterId").MakeElementId();
                            if (!(doc.GetElement(id) is PhaseFilter))
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    $"phaseFilterId {id.GetIdValue()} is not a phase filter.");
                            SetParam(v, BuiltInParameter.VIEW_PHASE_FILTER, p => p.Set(id));
                        });

                        Do("scopeBoxId", () =>
                        {
                            var raw = args["scopeBoxId"];
                            // This follows the viewTemplateId pattern: null or a non-positive id
                            // clears the scope box by writing InvalidElementId.
                            long id = raw.Type == JTokenType.Null ? 0 : raw.Value<long>();
                            var eid = id > 0 ? id.MakeElementId() : ElementId.InvalidElementId;
                            if (id > 0)
                            {
                                var e = doc.GetElement(eid);
                                // A scope box is recognised by its OST_VolumeOfInterest category.
                                // An element with no category is rejected too.
                                if (e?.Category == null
                                    || e.Category.GetBuiltInCategory() != BuiltInCategory.OST_VolumeOfInterest)
                                    throw new McpException(McpErrorCodes.InvalidParams,
                                        $"scopeBoxId {id} is not a scope box.");
                            }
                            SetParam(v, BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP, p => p.Set(eid));
                        });

                        // --- crop box ---
                        Do("cropRegion", () => ViewToolsShared.SetCropToWorldBox(v, crop.Value.min, crop.Value.max));
                        // Only one of the two crop keys can be present, because of the earlier
                        // check. Either one applies the same precomputed crop.
                        Do("cropToElementIds", () => ViewToolsShared.SetCropToWorldBox(v, crop.Value.min, crop.Value.max));
                        Do("cropBoxActive", () => v.CropBoxActive = args.Value<bool>("cropBoxActive"));
                        Do("cropBoxVisible", () => v.CropBoxVisible = args.Value<bool>("cropBoxVisible"));
                        // The parameter stores an integer, so true is written as 1 and false as 0.
                        Do("annotationCropActive", () => SetParam(v, BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE,
                            p => p.Set(args.Value<bool>("annotationCropActive") ? 1 : 0)));

                        // --- plan-only ---
                        Do("viewRange", () => SetViewRange(doc, RequirePlan(v, "viewRange"), args["viewRange"] as JObject));
                        // RequirePlan runs first, so a non-plan view fails this setting even when
                        // the value is null.
                        Do("underlayBaseLevelId", () =>
                        {
                            var plan = RequirePlan(v, "underlayBaseLevelId");
                            var raw = args["underlayBaseLevelId"];
                            long id = raw.Type == JTokenType.Null ? 0 : raw.Value<long>();
                            if (id > 0 && !(doc.GetElement(id.MakeElementId()) is Level))
                                throw new McpException(McpErrorCodes.InvalidParams,
                                    $"underlayBaseLevelId {id} is not a level.");
                            // A null or non-positive id clears the underlay base level.
                            plan.SetUnderlayBaseLevel(id > 0 ? id.MakeElementId() : ElementId.InvalidElementId);
                        });

                        // --- 3D-only section box ---
                        Do("sectionBox", () =>
                        {
                            // Setting a box also turns the section box on. The sectionBoxActive
                            // step runs later, so sectionBox together with sectionBoxActive:false
                            // leaves the box set but inactive.
                            var td = Require3D(v, "sectionBox");
                            td.SetSectionBox(new BoundingBoxXYZ { Min = sb.Value.min, Max = sb.Value.max });
                            td.IsSectionBoxActive = true;
                        });
                        Do("sectionBoxToElementIds", () =>
                        {
                            // Same as the sectionBox step, using the element-based box. A non-3D
                            // view's error message names the key as sectionBox.
                            var td = Require3D(v, "sectionBox");
                            td.SetSectionBox(new BoundingBoxXYZ { Min = sb.Value.min, Max = sb.Value.max });
                            td.IsSectionBoxActive = true;
                        });
                        Do("sectionBoxActive", () => Require3D(v, "sectionBoxActive")
                            .IsSectionBoxActive = args.Value<bool>("sectionBoxActive"));

                        // Failures are counted across all views so the summary can report a total
                        // and decide whether to add the note.
                        failedTotal += failed.Count;
                        var entry = new JObject
                        {
                            ["viewId"] = v.Id.GetIdValue(),
                            ["viewName"] = ViewToolsShared.NameOf(v),
                            ["applied"] = applied
                        };
                        // The failed array appears only on views where something failed. applied
                        // is always present, even when empty.
                        if (failed.Count > 0) entry["failed"] = failed;
                        viewsOut.Add(entry);
                    }

                    var summary = new JObject
                    {
                        ["viewCount"] = views.Count,
                        ["failedCount"] = failedTotal,
                        ["views"] = viewsOut
                    };
                    // The note is added only when at least one setting failed on some view.
                    if (failedTotal > 0)
                        summary["note"] = "Settings listed under failed were not changed on " +
                            "that view; the others were. A setting its view template " +
                            "controls can only change on the template (pass the template's " +
                            "id) or after removing the template (viewTemplateId:null).";

                    return summary;
                });
            });
        }

        /// <summary>Failure reason: add the template hint when the write was rejected
        /// on a templated view.</summary>
        private static string Reason(Document doc, View v, Exception ex)
        {
            string msg = ex.Message;
            // The hint is added only for an ordinary view that has a valid template. Template
            // views and views without one get the bare exception message.
            if (!v.IsTemplate && ViewToolsShared.IsValidId(v.ViewTemplateId))
                msg += " (view template '"
                    + ViewToolsShared.NameOf(doc.GetElement(v.ViewTemplateId))
                    + "' may control this setting)";
            return msg;
        }

        private static void SetParam(View v, BuiltInParameter bip, Action<Parameter> set)
        {
            // A view type without this parameter, or a read-only parameter, raises McpException.
            // Do reports such a message unchanged, so Reason's hint is not added.
            var p = v.get_Parameter(bip)
                ?? throw new McpException(McpErrorCodes.StateConflict,
                    $"View '{v.Name}' ({v.ViewType}) has no such setting.");
            if (p.IsReadOnly)
                throw new McpException(McpErrorCodes.StateConflict,
                    $"It is read-only on '{v.Name}'"
                    + (ViewToolsShared.IsValidId(v.ViewTemplateId)
                        ? " — its view template controls it." : "."));
            set(p);
        }

        /// <summary>
        /// The cast returns the view as a plan when it is one; any other view type throws an
        /// InvalidParams error that names the key and the view type.
        /// </summary>
        private static ViewPlan RequirePlan(View v, string key)
            => v as ViewPlan ?? throw new McpException(McpErrorCodes.InvalidParams,
                $"{key} applies to plan views only ('{v.Name}' is {v.ViewType}).");

        /// <summary>
        /// Same pattern as RequirePlan, for View3D.
        /// </summary>
        private static View3D Require3D(View v, string key)
            => v as View3D ?? throw new McpException(McpErrorCodes.InvalidParams,
                $"{key} applies to 3D views only ('{v.Name}' is {v.ViewType}).");

        /// <summary>viewRange: optional {topLevelId, topOffset, cutPlaneOffset,
        /// bottomLevelId, bottomOffset, viewDepthLevelId, viewDepthOffset} on top of the
        /// current range (missing keys unchanged).</summary>
        private static void SetViewRange(Document doc, ViewPlan plan, JObject o)
        {
            // A viewRange value that is not a JSON object arrives here as null, because of the
            // as-cast at the call site.
            if (o == null)
                throw new McpException(McpErrorCodes.InvalidParams, "viewRange must be an object.");
            // Changes build up on vr, which starts from the current range, and reach the view only
            // through plan.SetViewRange at the end. Keys left out keep their current values.
            var vr = plan.GetViewRange();

            // Each plane is given an optional level and an optional offset. The level is set
            // before the offset so that both apply to the same plane.
            void Side(PlanViewPlane pl, string offStem, string levelKey)
            {
                if (levelKey != null && o[levelKey] != null)
                {
                    // The level id is checked against the document before use. An id that is not a
                    // level throws, and the range is left unchanged because SetViewRange is never
                    // reached.
                    var lid = o.Value<long>(levelKey).MakeElementId();
                    if (!(doc.GetElement(lid) is Level))
                        throw new McpException(McpErrorCodes.InvalidParams, $"viewRange.{levelKey} is not a level.");
                    vr.SetLevelId(pl, lid);
                }
                var off = ArgParse.ReadNamedLength(o, offStem);
                if (off.HasValue) vr.SetOffset(pl, off.Value);
            }

            Side(PlanViewPlane.TopClipPlane, "topOffset", "topLevelId");
            // The cut plane takes an offset only, since no level key is passed for it. For
            // example, {"cutPlaneOffset": x} changes that one value and leaves the other planes as
            // they were.
            Side(PlanViewPlane.CutPlane, "cutPlaneOffset", null);
            Side(PlanViewPlane.BottomClipPlane, "bottomOffset", "bottomLevelId");
            Side(PlanViewPlane.ViewDepthPlane, "viewDepthOffset", "viewDepthLevelId");

            plan.SetViewRange(vr);
        }
    }
}
