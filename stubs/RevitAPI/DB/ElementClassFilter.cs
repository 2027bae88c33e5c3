// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Elements of a class or its subclasses.</summary>
    public class ElementClassFilter : ElementFilter
    {
        public ElementClassFilter(Type type) : this(type, false)
        {
        }

        public ElementClassFilter(Type type, bool inverted) : base(inverted)
        {
            ElementClass = type;
        }

        public Type ElementClass { get; }

        internal override bool Test(Element element) => ElementClass.IsInstanceOfType(element);
    }
}
