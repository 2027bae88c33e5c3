// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A test an element passes or not; collectors keep the elements that pass.</summary>
    public abstract class ElementFilter
    {
        protected ElementFilter(bool inverted)
        {
            Inverted = inverted;
        }

        public bool Inverted { get; }

        internal bool Passes(Element element) => Test(element) != Inverted;

        internal abstract bool Test(Element element);
    }
}
