// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Revision : Element
    {
        public Revision(Document document) : base(document)
        {
        }

        public int SequenceNumber { get; set; }
        public string RevisionNumber { get; set; } = "";
        public string Description { get; set; } = "";
        public string RevisionDate { get; set; } = "";
        public string IssuedTo { get; set; } = "";
        public string IssuedBy { get; set; } = "";
        public bool Issued { get; set; }
        public RevisionVisibility Visibility { get; set; }
        public ElementId RevisionNumberingSequenceId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The revisions in sequence order.</summary>
        public static IList<ElementId> GetAllRevisionIds(Document document) =>
            document.Elements.OfType<Revision>().OrderBy(r => r.SequenceNumber).Select(r => r.Id).ToList();
    }
}
