// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A linked CAD file's type; loading one needs Revit.</summary>
    public class CADLinkType : ElementType
    {
        internal CADLinkType(Document document) : base(document)
        {
        }

        public LinkLoadResult LoadFrom(string path) => throw new NotSupportedException("CADLinkType.LoadFrom");

        public LinkLoadResult Reload() => throw new NotSupportedException("CADLinkType.Reload");
    }
}
