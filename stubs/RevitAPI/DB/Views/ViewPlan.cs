// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.

namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        private PlanViewRange viewRange = new PlanViewRange();

        private ViewPlan(Document document, ViewType viewType) : base(document, viewType)
        {
        }

        /// <summary>A floor, ceiling or structural plan of the level, as the view family type names.</summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType
                       ?? throw new Exceptions.ArgumentException("The id is not a view family type.", nameof(viewFamilyTypeId));
            var viewType = type.ViewFamily switch
            {
                ViewFamily.FloorPlan => ViewType.FloorPlan,
                ViewFamily.CeilingPlan => ViewType.CeilingPlan,
                ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
                _ => throw new Exceptions.ArgumentException("The view family type is not a plan type.", nameof(viewFamilyTypeId))
            };
            var view = new ViewPlan(document, viewType) { GenLevel = document.GetElement(levelId) as Level };
            view.SetTypeId(viewFamilyTypeId);
            return view;
        }

        private ElementId underlayBaseLevel = ElementId.InvalidElementId;

        public ElementId GetUnderlayBaseLevel() => underlayBaseLevel;

        public void SetUnderlayBaseLevel(ElementId levelId) => underlayBaseLevel = levelId;

        public PlanViewRange GetViewRange() => new PlanViewRange(viewRange);

        public void SetViewRange(PlanViewRange newViewRange) => viewRange = new PlanViewRange(newViewRange);
    }
}
