// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        private List<ElementId> additionalRevisionIds = new List<ElementId>();

        private ViewSheet(Document document) : base(document, ViewType.DrawingSheet)
        {
        }

        /// <summary>An empty sheet; the title block type is remembered, no title block instance is placed.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheet = new ViewSheet(document);
            sheet.SetTypeId(titleBlockTypeId);
            return sheet;
        }

        public string SheetNumber { get; set; } = "";

        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id));

        /// <summary>The latest (highest sequence) revision shown on the sheet, or none.</summary>
        public ElementId GetCurrentRevision() =>
            GetAllRevisionIds().Select(id => Document.GetElement(id) as Revision).Where(r => r != null)
                .OrderBy(r => r.SequenceNumber).LastOrDefault()?.Id ?? ElementId.InvalidElementId;

        /// <summary>How revisions are numbered on sheets is a project setting the stand-in does not hold.</summary>
        public string GetRevisionNumberOnSheet(ElementId revisionId) => throw new System.NotSupportedException("ViewSheet.GetRevisionNumberOnSheet");

        public IList<ElementId> GetAdditionalRevisionIds() => additionalRevisionIds.ToList();

        public void SetAdditionalRevisionIds(ICollection<ElementId> projectRevisionIds) => additionalRevisionIds = projectRevisionIds.ToList();

        /// <summary>The additional revisions and those of the revision clouds on the sheet or on the views placed on it.</summary>
        public IList<ElementId> GetAllRevisionIds()
        {
            var views = new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId)) { Id };
            return additionalRevisionIds.Concat(Document.Elements.OfType<RevisionCloud>().Where(c => views.Contains(c.OwnerViewId))
                .Select(c => c.RevisionId)).Distinct().ToList();
        }
    }
}
