// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class ViewDrafting : View
    {
        private ViewDrafting(Document document) : base(document, ViewType.DraftingView)
        {
        }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            var view = new ViewDrafting(document);
            view.SetTypeId(viewFamilyTypeId);
            return view;
        }
    }
}
