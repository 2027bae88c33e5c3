using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Draw or refresh a one-line diagram view's feeder schedule.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Rebuilding removes the view's current schedule first and then draws the table again from current data, at
    /// <c>location</c> when given and otherwise where the old table was. <c>replacedExisting</c> says whether there
    /// was one; <c>deletedElementCount</c> how many elements that removed.
    /// </para>
    /// </remarks>
    internal static class FeederScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Only an {x,y} object counts as a location; any other token falls back to the old
            // table's place.
            bool hasLocation = args?["location"] is JObject;
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;
                View view = OneLineViewShared.ResolveView(doc, args, true);

                // The existing table's location must be read before the old table is removed.
                List<ElementId> oldIds = FeederSchedule.FindSchedule(view, out XYZ existingLocation);
                XYZ at = hasLocation ? ArgParse.ReadPoint(args["location"], "location", true) : existingLocation;
                if (at == null)
                    throw new McpException(McpError.InvalidParams,
                        "This view has no feeder schedule yet, so location {x,y} (in the document's length unit; " +
                        "the schedule's top-left corner) is required.",
                        new JObject { ["kind"] = "LocationRequired" });

                // Counted before any change. Feeder ID segments are detail-component instances
                // owned by this view and flagged IsFeederIdSegment.
                int idCount = new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_DetailComponents)
                    .OfClass(typeof(FamilyInstance)).OwnedByView(view.Id)
                    .Count(e => ElementInfo.GetElementInfoReadOnly(e).GetBool("IsFeederIdSegment"));
                // With no feeder IDs the old table is left in place, because this check comes
                // before the delete.
                if (idCount == 0)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"No feeder IDs are drawn on view '{view.Name}', so there is nothing to schedule. " +
                        $"(Feeder IDs come with the feeders: the project's Include feeder ID option and each " +
                        $"panel's feeder ID graphic.)",
                        new JObject { ["kind"] = "NoFeederIds" });

                return OneLineEditShared.Write(uidoc, "Schedule Insert (MCP)", () =>
                {
                    // Remove the old table first.
                    if (oldIds.Count > 0)
                    {
                        // The delete runs in its own transaction before the redraw, so the new
                        // table never meets the old elements.
                        using (Transaction t = new Transaction(doc, "Delete feeder schedule"))
                        {
                            t.Start();
                            // The elements are checked out before they are deleted.
                            DMUtil.CheckoutElements(doc, oldIds);
                            doc.Delete(oldIds);
                            OneLineEditShared.Commit(t);
                        }
                    }
                    // The location is flattened to z = 0.
                    FeederSchedule.UpdateSchedule(view, new XYZ(at.X, at.Y, 0));
                    // The position is read back from the drawn table; if none is found, the
                    // response reports the requested point.
                    List<ElementId> newIds = FeederSchedule.FindSchedule(view, out XYZ bottomLeft);

                    // The schedule's footprint: the union of the drawn elements' bounding boxes in the view.
                    // Elements with no bounding box are skipped.
                    BoundingBoxXYZ box = null;
                    foreach (ElementId id in newIds)
                    {
                        BoundingBoxXYZ b = null;
                        // Any element whose bounding box cannot be read is skipped, the same as
                        // one with no box.
                        try { b = doc.GetElement(id)?.get_BoundingBox(view); } catch { }
                        if (b == null) continue;
                        // The first box is copied rather than kept, so the union never changes an
                        // element's own box. The union stays in the view plane at z = 0.
                        box = box == null
                            ? new BoundingBoxXYZ { Min = b.Min, Max = b.Max }
                            : new BoundingBoxXYZ
                            {
                                Min = new XYZ(Math.Min(box.Min.X, b.Min.X), Math.Min(box.Min.Y, b.Min.Y), 0),
                                Max = new XYZ(Math.Max(box.Max.X, b.Max.X), Math.Max(box.Max.Y, b.Max.Y), 0)
                            };
                    }
                    return new JObject
                    {
                        ["viewId"] = view.Id.GetIdValue(),
                        ["location"] = McpGeom.Point2D(bottomLeft ?? at),
                        ["replacedExisting"] = oldIds.Count > 0,
                        // Elements removed with the old table.
                        ["deletedElementCount"] = oldIds.Count,
                        ["elementCount"] = newIds.Count,
                        // Feeder ID segments drawn on the view.
                        ["feederIdSegmentCount"] = idCount,
                        ["box"] = OneLineViewShared.Box2D(box)
                    };
                });
            });
        }
    }
}
