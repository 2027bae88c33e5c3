// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A section or callout: the box it was made from is its crop box, and the box's axes are its directions.</summary>
    public class ViewSection : View
    {
        private ViewSection(Document document, ViewType viewType) : base(document, viewType)
        {
        }

        private static ViewSection Create(Document document, ElementId viewFamilyTypeId, ViewType viewType, BoundingBoxXYZ box)
        {
            var t = box.Transform ?? Transform.Identity;
            var view = new ViewSection(document, viewType)
            {
                CropBox = box, CropBoxActive = true, Origin = t.Origin, RightDirection = t.BasisX, UpDirection = t.BasisY, ViewDirection = t.BasisZ
            };
            view.SetTypeId(viewFamilyTypeId);
            return view;
        }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) =>
            Create(document, viewFamilyTypeId, ViewType.Section, sectionBox);

        /// <summary>A detail view of the region between the two points, in the parent view's directions.</summary>
        public static View CreateCallout(Document document, ElementId parentViewId, ElementId viewFamilyTypeId, XYZ point1, XYZ point2)
        {
            var parent = document.GetElement(parentViewId) as View ?? throw new Exceptions.ArgumentException("The id is not a view.", nameof(parentViewId));
            var t = Transform.Identity;
            t.BasisX = parent.RightDirection;
            t.BasisY = parent.UpDirection;
            t.BasisZ = parent.ViewDirection;
            var min = new XYZ(Math.Min(point1.X, point2.X), Math.Min(point1.Y, point2.Y), Math.Min(point1.Z, point2.Z));
            var max = new XYZ(Math.Max(point1.X, point2.X), Math.Max(point1.Y, point2.Y), Math.Max(point1.Z, point2.Z));
            var view = Create(document, viewFamilyTypeId, ViewType.Detail, new BoundingBoxXYZ { Min = min, Max = max, Transform = t });
            view.Scale = parent.Scale;
            return view;
        }
    }
}
