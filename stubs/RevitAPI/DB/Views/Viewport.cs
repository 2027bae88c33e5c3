// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A view placed on a sheet; its box on the sheet comes from drawing the view, which is Revit's work.</summary>
    public class Viewport : Element
    {
        private XYZ boxCenter;

        private Viewport(Document document) : base(document)
        {
        }

        public ElementId SheetId { get; private set; }
        public ElementId ViewId { get; private set; }
        public ViewportRotation Rotation { get; set; }

        /// <summary>A view goes on one sheet at most, and a sheet is not placed on a sheet.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view && !(view is ViewSheet)
            && !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId);

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Exceptions.ArgumentException("The view cannot be added to the sheet.", nameof(viewId));
            var viewport = new Viewport(document) { SheetId = viewSheetId, ViewId = viewId, boxCenter = point };
            viewport.OwnerViewId = viewSheetId;
            return viewport;
        }

        public XYZ GetBoxCenter() => boxCenter;

        public void SetBoxCenter(XYZ newCenterPoint) => boxCenter = newCenterPoint;

        public Outline GetBoxOutline() => throw new NotSupportedException("Viewport.GetBoxOutline");
    }
}
