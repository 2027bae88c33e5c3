using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Electrical;
using ZallaNix.Utilities;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Routes moves of one-line equipment through OneLineDiagram.MoveEquipment, so the plan
    /// symbol and its one-line counterpart move together.
    /// </summary>
    internal static class OneLineEquipmentMoveRouting
    {
        public static bool IsOneLineDevice(Document doc, ElementId id)
        {
            // Invalid or non-FamilyInstance elements are not one-line devices and keep the normal
            // move path.
            if (!(doc.GetElement(id) is FamilyInstance f) || !f.IsValidObject) return false;
            // A failure reading the device info counts as not a one-line device, so the ordinary
            // move path is used instead.
            try { return ElementInfo.GetOneLineInstanceDeviceInfo(f).GetBool("bOneLineDevice"); }
            catch { return false; }
        }

        /// <summary>
        /// Moves every device by the translation's plan XY only; Z is zeroed before the move. All
        /// devices are moved inside one write scope, and the plan and one-line copies move
        /// together inside MoveEquipment.
        /// </summary>
        public static void MoveDevices(UIDocument uidoc, System.Collections.Generic.List<ElementId> ids, XYZ translation)
        {
            Document doc = uidoc.Document;
            Autodesk.Revit.UI.UIApplication uiapp = uidoc.Application;
            // The translation is already in feet, which is the unit MoveEquipment expects, so it
            // applies to the elements directly as its offset — nothing converts it any further.
            XYZ planOffset = new XYZ(translation.X, translation.Y, 0.0);

            // The caches span the whole loop so a multi-device batch does not rebuild them per device.
            using (new GraphicDocCleanup(uiapp.Application))
            using (new McpWriteScope(uiapp, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                foreach (ElementId id in ids)
                {
                    FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
                    if (fi == null || !fi.IsValidObject) continue;
                    View callerView = doc.GetElement(fi.OwnerViewId) as View;
                    // Only view-owned instances are moved; model-owned instances are skipped
                    // without any report.
                    if (callerView == null) continue; // not owned by a view
                    // Each device gets its own owning view, so a batch can span several views.
                    OneLineDiagram.MoveEquipment(fi, planOffset, callerView);
                }
            }
        }
    }
}
