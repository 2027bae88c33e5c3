// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    public abstract class PlanarFace : Face
    {
        public XYZ Origin => throw new NotSupportedException("PlanarFace.Origin");
        public XYZ FaceNormal => throw new NotSupportedException("PlanarFace.FaceNormal");
        public XYZ XVector => throw new NotSupportedException("PlanarFace.XVector");
    }
}
