using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;             // DmExtensions.MakeElementId / GetIdValue
using ZallaNix.PanelScheduleMakerNS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared validation, geometry and result shapes for the panel-schedule tools.
    /// A thin wrapper over <see cref="PanelScheduleMakerOperations"/>.
    /// </summary>
    internal static class PanelScheduleShared
    {
        // ---- validation -----------------------------------------------------

        /// <summary>Resolve an element to a panel the tool understands, or throw an <see cref="McpException"/>.</summary>
        public static FamilyInstance RequirePanel(Document doc, long id, string argName)
        {
            var e = doc.GetElement(id.MakeElementId()) as FamilyInstance;
            // The element must be both a FamilyInstance and recognised by IsPanel; a missing id
            // and a non-panel element both end in the same NotAPanel error.
            if (e != null && DistributionEquipment.IsPanel(e)) return e;

            throw new McpException(
                McpErrorCodes.NotFound,
                $"{argName} {id} is not a panel / distribution equipment managed by {McpServerHost.Product}.",
                new JObject
                {
                    ["kind"]  = "NotAPanel",
                });
        }

        /// <summary>Resolve a view and require it to be a DRAFTING view.</summary>
        public static View RequireDraftingView(UIDocument uidoc, long? viewId)
        {
            var view = AnnotationShared.ResolveView(uidoc, viewId);
            // A view of any other type is refused with code -32003, and the view's id and type are
            // attached so the caller can see what it passed.
            if (view.ViewType != ViewType.DraftingView)
                throw new McpException(
                    McpErrorCodes.StateConflict,
                    $"View '{view.Name}' is a {view.ViewType}; panel schedules are drawn on DRAFTING views. " +
                    "Make one with edit_views op create (kind drafting), then put it on a sheet with edit_sheets op place.",
                    new JObject
                    {
                        ["kind"]     = "NotADraftingView",
                        ["viewId"]   = view.Id.GetIdValue(),
                        ["viewType"] = view.ViewType.ToString(),
                    });
            return view;
        }

        // ---- geometry -------------------------------------------------------

        /// <summary>A point in the server's 2D JSON point shape.</summary>
        public static JObject Point(XYZ p) => McpGeom.Point2D(p);

        /// <summary>
        /// An element's name, or the empty string when the element or its name is null,
        /// or when reading the name throws.
        /// </summary>
        public static string NameOf(Element e)
        {
            // Reading Name can throw for some elements; the empty string is returned so one bad
            // read does not fail a whole listing.
            try { return e?.Name ?? ""; } catch { return ""; }
        }

        // ---- result shapes --------------------------------------------------

        public static JObject DrawnJson(Document doc, PanelScheduleMakerOperations.DrawnSchedule x)
        {
            var o = new JObject
            {
                ["panelId"]   = x.Panel.Id.GetIdValue(),
                ["panelName"] = x.Panel.Name,
                ["viewId"]    = x.View.Id.GetIdValue(),
                ["viewName"]  = x.View.Name,
                ["origin"]    = Point(x.Origin),
            };
            // A drawn schedule may have no recorded template, in which case both template fields
            // are left off the result.
            if (x.TemplateId != null)
            {
                o["templateId"]   = x.TemplateId.GetIdValue();
                o["templateName"] = NameOf(doc.GetElement(x.TemplateId));  // null-safe; templateId above still identifies it
            }
            return o;
        }

        public static JObject OutcomeJson(PanelScheduleMakerOperations.InsertOutcome r, View view, string placement)
        {
            var o = new JObject
            {
                ["panelId"]   = r.Panel.Id.GetIdValue(),
                ["panelName"] = r.Panel.Name,
            };
            // A panel that was not drawn gets only its id, name, kind and message; no template,
            // origin or size is reported for it.
            if (!r.Drawn)
            {
                o["kind"]    = r.FailureKind.ToString();
                o["message"] = r.Error;
                return o;
            }
            // Width and Height are in model units on the view; multiplying by 12 / Scale converts
            // feet to paper inches. For example, at Scale 48 a 4.0 ft wide schedule comes to 1.0
            // in on paper.
            double toPaper = MepCurveShared.InchesPerFoot / view.Scale;
            o["templateId"]      = r.Template.Id.GetIdValue();
            o["templateName"]    = r.Template.Name;
            o["placement"]       = placement;
            o["replacedExisting"] = r.ReplacedExisting;
            o["origin"]          = Point(r.Origin);
            McpUnits.SetNamedLength(o, "width",  r.Width);
            McpUnits.SetNamedLength(o, "height", r.Height);
            McpUnits.SetPaper(o, "widthPaper",  r.Width  * toPaper);
            McpUnits.SetPaper(o, "heightPaper", r.Height * toPaper);
            o["elementCount"]    = r.ElementCount;
            return o;
        }

        /// <summary>
        /// The bounding box of what was just drawn, so the caller can see whether the
        /// placed schedules fit where it expects them.
        /// </summary>
        public static JObject Extents(IEnumerable<PanelScheduleMakerOperations.InsertOutcome> outcomes)
        {
            var drawn = outcomes.Where(r => r.Drawn).ToList();
            // With nothing drawn, Extents returns null so the caller can leave the field off the
            // result.
            if (drawn.Count == 0) return null;                  // nothing drawn ⇒ nothing to box ⇒ omit, don't invent

            // r.Origin is the top-left corner with Y growing up: Origin.X is the left edge,
            // Origin.Y the top edge, and the schedule extends Width to the right and Height down.
            return new JObject
            {
                ["min"] = Point(new XYZ(drawn.Min(r => r.Origin.X), drawn.Min(r => r.Origin.Y - r.Height), 0)),
                ["max"] = Point(new XYZ(drawn.Max(r => r.Origin.X + r.Width), drawn.Max(r => r.Origin.Y), 0)),
            };
        }

        /// <summary>
        /// A note that some panels were not drawn, or <c>null</c> when everything was drawn,
        /// so the caller can leave the field off.
        /// </summary>
        public static string FailureNote(int failed)
            => failed == 0 ? null : $"{failed} panel(s) were not drawn; see failed[] for why. The others were.";

        /// <summary>
        /// Where <c>placement = "belowExistingContent"</c> puts the stack: at the leftmost X of the
        /// view's drawn content, <paramref name="padding"/> below its lowest point.
        ///
        /// An EMPTY view (no drawn content) returns the origin and sets <paramref name="viewWasEmpty"/>.
        /// </summary>
        public static XYZ BelowExistingContent(Document doc, View view, double padding, out bool viewWasEmpty)
        {
            double minX = double.MaxValue, minY = double.MaxValue;
            foreach (var e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                BoundingBoxXYZ bb;
                // An element whose bounding box read throws is skipped, so one element that cannot
                // be measured does not stop the placement calculation.
                try { bb = e.get_BoundingBox(view); } catch { continue; }
                if (bb == null) continue;                        // annotation/viewport with no view-space extent
                if (bb.Min.X < minX) minX = bb.Min.X;
                if (bb.Min.Y < minY) minY = bb.Min.Y;
            }

            // minX stays at double.MaxValue only when no element in the view reported a bounding
            // box, so that sentinel is what marks the view as empty; minY is not checked
            // separately because both are set together.
            viewWasEmpty = minX == double.MaxValue;
            // The result sits padding below the lowest Min.Y. For example, content whose lowest
            // point is -2.0 with a padding of 0.25 gives a Y of -2.25, and the X is the leftmost
            // Min.X of that content.
            return viewWasEmpty ? XYZ.Zero : new XYZ(minX, minY - padding, 0);
        }
    }

    /// <summary>
    /// <c>list_panel_schedules</c> — what panel schedules already exist on a document.
    ///
    /// READ-ONLY.
    /// </summary>
    internal static class ListPanelSchedulesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing argument object is treated as empty, so every filter falls back to its
            // default.
            args = args ?? new JObject();

            var viewId = args.Value<long?>("viewId");
            var panelIds = ArgParse.ReadIdList(args["panelIds"]);
            // Unscheduled panels are left out unless the caller asks for them explicitly.
            bool unscheduled = args.Value<bool?>("includeUnscheduledPanels") ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;

                // Only confirms the view exists; the view's type is not checked here, so any view
                // kind may be filtered on.
                if (viewId != null) ViewToolsShared.RequireView(doc, viewId.Value, "viewId", false);

                // An empty panelIds list gives an empty set, which both filters below read as "no
                // restriction".
                var wanted = new HashSet<long>(panelIds);

                // Validate the asked-for panels ONCE, so a typo'd member comes back named rather
                // than silently missing from the result.
                foreach (var id in panelIds) PanelScheduleShared.RequirePanel(doc, id, "panelIds entry");

                var all = PanelScheduleMakerOperations.DrawnSchedules(doc);
                var matches = all
                    .Where(x => viewId == null      || x.View.Id.GetIdValue() == viewId.Value)
                    .Where(x => wanted.Count == 0   || wanted.Contains(x.Panel.Id.GetIdValue()))
                    // One deterministic order: view name first, then panel (ComparePanelNames).
                    .OrderBy(x => x.View.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.Panel, Comparer<FamilyInstance>.Create(DistributionEquipment.ComparePanelNames))
                    .ToList();

                var result = new JObject
                {
                    ["count"]     = matches.Count,
                    ["schedules"] = new JArray(matches.Select(x => PanelScheduleShared.DrawnJson(doc, x))),
                };

                if (unscheduled)
                {
                    // Panels with no drawn schedule anywhere in the document.
                    var scheduled = new HashSet<long>(all.Select(x => x.Panel.Id.GetIdValue()));

                    var unscheduledPanels = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                            .OfClass(typeof(FamilyInstance))
                            .Cast<FamilyInstance>()
                            .Where(p => DistributionEquipment.IsPanel(p))
                            .Where(p => !scheduled.Contains(p.Id.GetIdValue()))
                            .Where(p => wanted.Count == 0 || wanted.Contains(p.Id.GetIdValue()))
                            .OrderBy(p => p, Comparer<FamilyInstance>.Create(DistributionEquipment.ComparePanelNames))
                            .ToList();

                    result["unscheduledPanels"] = new JArray(unscheduledPanels.Select(p => new JObject
                    {
                        ["panelId"]   = p.Id.GetIdValue(),
                        ["panelName"] = p.Name,
                    }));
                }

                return (JToken)result;
            });
        }
    }
}
