// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Elements owned by (drawn only in) a view.</summary>
    public class ElementOwnerViewFilter : ElementFilter
    {
        public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false)
        {
        }

        public ElementOwnerViewFilter(ElementId viewId, bool inverted) : base(inverted)
        {
            ViewId = viewId;
        }

        public ElementId ViewId { get; }

        internal override bool Test(Element element) => element.OwnerViewId == ViewId;
    }
}
