// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class RevisionCloud : Element
    {
        private IList<Curve> curves;

        private RevisionCloud(Document document) : base(document)
        {
        }

        public ElementId RevisionId { get; set; }

        internal void Transform(Transform t) => curves = curves.Select(c => c.CreateTransformed(t)).ToList();

        /// <summary>A cloud in the view along the curves; an issued revision takes no new clouds.</summary>
        public static RevisionCloud Create(Document document, View view, ElementId revisionId, IList<Curve> curves)
        {
            var revision = document.GetElement(revisionId) as Revision ?? throw new Exceptions.ArgumentException("The id is not a revision.", nameof(revisionId));
            if (revision.Issued) throw new Exceptions.ArgumentException("The revision is issued.", nameof(revisionId));
            var cloud = new RevisionCloud(document) { RevisionId = revisionId, curves = curves.ToList() };
            cloud.OwnerViewId = view.Id;
            return cloud;
        }
    }
}
