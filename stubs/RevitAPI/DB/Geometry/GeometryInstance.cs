// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Instance geometry comes only from Revit's geometry engine, which the stand-in does not have.</summary>
    public abstract class GeometryInstance : GeometryObject
    {
        public GeometryElement GetInstanceGeometry() => throw new NotSupportedException("GeometryInstance.GetInstanceGeometry");
    }
}
