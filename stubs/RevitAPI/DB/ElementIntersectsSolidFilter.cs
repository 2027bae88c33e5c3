// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Needs Revit's solid modeller.</summary>
    public class ElementIntersectsSolidFilter : ElementFilter
    {
        public ElementIntersectsSolidFilter(Solid solid) : base(false)
        {
        }

        internal override bool Test(Element element) => throw new NotSupportedException("ElementIntersectsSolidFilter");
    }
}
