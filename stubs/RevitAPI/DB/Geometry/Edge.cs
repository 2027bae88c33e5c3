// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Edges come only from Revit's solid modeller, which the stand-in does not have.</summary>
    public abstract class Edge : GeometryObject
    {
        public Curve AsCurve() => throw new NotSupportedException("Edge.AsCurve");
        public IList<XYZ> Tessellate() => throw new NotSupportedException("Edge.Tessellate");
    }
}
