// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A named plane through the line from BubbleEnd to FreeEnd that also holds the cut vector.</summary>
    public class ReferencePlane : Element
    {
        internal ReferencePlane(Document document, XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View view) : base(document)
        {
            BubbleEnd = bubbleEnd;
            FreeEnd = freeEnd;
            Normal = (freeEnd - bubbleEnd).CrossProduct(cutVec).Normalize();
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_CLines);
        }

        public XYZ BubbleEnd { get; }

        public XYZ FreeEnd { get; }

        public XYZ Normal { get; private set; }

        public Reference GetReference() => new Reference(this);

        public void Flip()
        {
            Document.CheckModifiable("ReferencePlane.Flip");
            var old = Normal;
            Document.Record(() => Normal = old, this);
            Normal = -Normal;
        }
    }
}
