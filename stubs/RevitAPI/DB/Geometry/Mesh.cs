// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Meshes come only from Face.Triangulate, which the stand-in does not support.</summary>
    public abstract class Mesh : GeometryObject
    {
        public IList<XYZ> Vertices => throw new NotSupportedException("Mesh.Vertices");
    }
}
