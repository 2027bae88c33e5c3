// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A cut in a host; cutting its geometry is Revit's work.</summary>
    public class Opening : Element
    {
        internal Opening(Document document, Element host) : base(document)
        {
            Host = host;
        }

        public Element Host { get; }

        internal override bool DependsOn(ElementId id) => Host?.Id == id;
    }
}
