// CreateViewTool: plan, section, elevation, callout and 3D view creation; DuplicateViewTool: view duplication.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    internal static partial class CreateViewTool
    {
        private const int MaxViews = 100;

        /// <summary>
        /// Replaces every occurrence of token, ignoring case, and resumes scanning after each
        /// inserted value, so a value that itself contains the token is not scanned again.
        /// </summary>
        private static string ReplaceToken(string s, string token, string value)
        {
            int i = 0;
            while ((i = s.IndexOf(token, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                s = s.Substring(0, i) + value + s.Substring(i + token.Length);
                // After a replacement the search resumes past the inserted value. Example: s
                // "a{n}b", token "{n}", value "x{n}" gives "ax{n}b" and i = 1 + 4 = 5. The next
                // search from 5 finds nothing, so the inserted "{n}" is not replaced again.
                i += value.Length;
            }
            return s;
        }

        // Z-extent when the caller gives none: the project's level span with a little headroom.
        private static (double bottom, double top) DefaultHeights(Document doc)
        {
            // A level whose ProjectElevation throws counts as 0 rather than aborting the whole
            // default.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(l => { try { return l.ProjectElevation; } catch { return 0.0; } })
                .ToList();
            // With no levels at all, a fixed span from -4 to 20 is used.
            if (levels.Count == 0) return (-4.0, 20.0);
            // Levels at 0 and 30 give (-4, 50): four below the lowest level and twenty above the
            // highest.
            return (levels.Min() - 4.0, levels.Max() + 20.0);
        }

        // The plan a marker sits in: an explicit plan view wins, then the active view when it
        // already is a plan, then the first non-template floor plan.
        private static ViewPlan ResolveHostPlan(Document doc, UIDocument uidoc, long? planViewId)
        {
            // An explicit id must name a plan view; anything else is rejected as a bad parameter,
            // with no fallback.
            if (planViewId != null)
            {
                var v = ViewToolsShared.RequireView(doc, planViewId.Value, "planViewId");
                return v as ViewPlan ?? throw new McpException(McpErrorCodes.InvalidParams,
                    $"planViewId {planViewId.Value} ('{v.Name}') is not a plan view.",
                    new JObject { ["kind"] = "NotAPlanView" });
            }
            // An active view is used only when it is a non-template plan of any plan type.
            if (uidoc.ActiveView is ViewPlan active && !active.IsTemplate) return active;
            // The fallback accepts only floor plans. Finding none is a state conflict, and the
            // message tells the caller to pass planViewId.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)
                ?? throw new McpException(McpErrorCodes.StateConflict, "An elevation marker needs a plan view to sit in, and this project has none; pass planViewId.",
                    new JObject { ["kind"] = "NoPlanView" });
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Argument checks run here, before dispatching, so bad input fails without touching
            // the document.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            string kind = (args.Value<string>("kind") ?? "").Trim();
            if (kind.Length == 0) throw new McpException(McpErrorCodes.InvalidParams,
                "kind is required: floorPlan, ceilingPlan, structuralPlan, section, elevation, callout or threeD.");
            long? vftId = args.Value<long?>("viewFamilyTypeId");
            string vftName = args.Value<string>("viewFamilyTypeName");
            string name = args.Value<string>("name");
            int? scale = args.Value<int?>("scale");
            // Zero or negative scales are rejected, while a missing scale stays null.
            if (scale != null && scale.Value <= 0) throw new McpException(McpErrorCodes.InvalidParams,
                "scale must be a positive integer (e.g. 96 for 1/8\"=1'-0\").");
            long? templateId = args.Value<long?>("viewTemplateId");
            // Activation is opt-in; without it the active view is left unchanged.
            bool activate = args.Value<bool?>("activate") ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                var notes = new JArray();

                // All creation runs inside one write scope. CreateViews returns a result holding
                // the new view ids under "_ids" and appends any warnings to notes.
                var r = McpWriteScope.Write(uiapp, doc, "Create view", () =>
                    CreateViews(uidoc, doc, args, kind, vftId, vftName, name, scale, templateId, notes));

                var ids = ((JArray)r["_ids"]).Select(t => DmExtensions.MakeElementId((long)t)).ToList();
                // The internal id list is stripped from the reply, and the views are reported
                // through "views" instead.
                r.Remove("_ids");
                bool activated = false;
                // Only the first created view is activated, after the write scope has closed, with
                // dialogs suppressed.
                if (activate && ids.Count > 0)
                {
                    try
                    {
                        using (new SuppressRevitDialogs(uiapp, 1))
                            uidoc.ActiveView = (View)doc.GetElement(ids[0]);
                        // Success is judged by reading the active view back. Any exception leaves
                        // activated false, and the created views are still returned.
                        activated = (uidoc.ActiveView)?.Id == ids[0];
                    }
                    catch { }
                }
                // This is built after activation, so each view's active flag reflects whichever
                // view is now active.
                r["views"] = new JArray(ids.Select(id => ViewContextShared.ViewInfo((View)doc.GetElement(id), uidoc.ActiveView?.Id, false)).ToArray());
                // The activated flag appears only when activation was asked for.
                if (activate) r["activated"] = activated;
                if (notes.Count > 0) r["notes"] = notes;
                return r;
            });
        }
    }

    internal static class DuplicateViewTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var viewIds = ArgParse.RequireElementIds(args, "viewIds");
            if (viewIds.Count > 100) throw new McpException(McpErrorCodes.InvalidParams, "viewIds: at most 100 per call.");
            string mode = (args.Value<string>("mode") ?? "duplicate").Trim();
            // Mode matching ignores case, but the reply echoes the trimmed mode exactly as the
            // caller wrote it.
            ViewDuplicateOption option = mode.ToLowerInvariant() switch
            {
                "duplicate" => ViewDuplicateOption.Duplicate,
                "withdetailing" => ViewDuplicateOption.WithDetailing,
                "asdependent" => ViewDuplicateOption.AsDependent,
                _ => throw new McpException(McpErrorCodes.InvalidParams, $"mode '{mode}' is not duplicate, withDetailing or asDependent."),
            };
            // Names are positional: names[i] applies to the copy of viewIds[i], and a null JSON
            // entry becomes a null name.
            var names = (args["names"] as JArray)?.Select(t => t?.ToString()).ToList();
            if (names != null && names.Count != viewIds.Count) throw new McpException(McpErrorCodes.InvalidParams,
                $"names has {names.Count} entries but viewIds has {viewIds.Count}; give one name per view, in the same order.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                var doc = uidoc.Document;
                // Every source is resolved and checked before the write scope opens. A single
                // missing or non-duplicable view therefore rejects the whole call, and no copies
                // are made.
                var sources = viewIds.Select(id => ViewToolsShared.RequireView(doc, id, "viewIds entry")).ToList();
                foreach (var s in sources)
                    if (!s.CanViewBeDuplicated(option)) throw new McpException(McpErrorCodes.StateConflict,
                        $"View '{s.Name}' ({s.ViewType}) cannot be duplicated {mode}.",
                        new JObject { ["kind"] = "ViewNotDuplicable", ["viewId"] = DmExtensions.GetIdValue(s.Id) });
                return McpWriteScope.Write(uiapp, doc, "Duplicate view", () =>
                {
                    var arr = new JArray();
                    for (int i = 0; i < sources.Count; i++)
                    {
                        // Duplicate returns only the new view's id, so the element is fetched to
                        // rename and describe it.
                        var copy = (View)doc.GetElement(sources[i].Duplicate(option));
                        // A null, empty or blank name keeps the name Revit gave the copy.
                        if (names != null && !string.IsNullOrWhiteSpace(names[i])) ViewToolsShared.SetName(copy, names[i]);
                        var info = ViewContextShared.ViewInfo(copy, uidoc.ActiveView?.Id, false);
                        // sourceViewId ties each copy back to its source, and the results follow
                        // the order of viewIds.
                        info["sourceViewId"] = DmExtensions.GetIdValue(sources[i].Id);
                        arr.Add(info);
                    }
                    return new JObject { ["mode"] = mode, ["views"] = arr };
                });
            });
        }
    }
}
