// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>The marker elevations hang on; which way each of its four sides looks, and how far, is Revit's work.</summary>
    public class ElevationMarker : Element
    {
        private ElevationMarker(Document document) : base(document)
        {
        }

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            var marker = new ElevationMarker(document) { Location = new LocationPoint { Point = origin } };
            marker.SetTypeId(viewFamilyTypeId);
            return marker;
        }

        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index) =>
            throw new NotSupportedException("ElevationMarker.CreateElevation");
    }
}
