// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        private BoundingBoxXYZ sectionBox;

        private View3D(Document document) : base(document, ViewType.ThreeD)
        {
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            var view = new View3D(document);
            view.SetTypeId(viewFamilyTypeId);
            return view;
        }

        /// <summary>Only isometric 3D views can be made.</summary>
        public bool IsPerspective => false;

        public bool IsSectionBoxActive { get; set; }

        public BoundingBoxXYZ GetSectionBox() => sectionBox;

        public void SetSectionBox(BoundingBoxXYZ boundingBox) => sectionBox = boundingBox;
    }
}
