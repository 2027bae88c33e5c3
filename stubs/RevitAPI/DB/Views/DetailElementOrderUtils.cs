// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Drawing order of a view's detail elements (its detail curves, filled regions and detail
    /// components). The stand-in draws nothing, so a change of order is checked and has no effect.
    /// </summary>
    public static class DetailElementOrderUtils
    {
        public static bool IsDetailElement(Document document, View view, ElementId elementId) =>
            document.GetElement(elementId) is Element e && e.OwnerViewId == view.Id && (e is CurveElement || e is FilledRegion || e is FamilyInstance);

        private static void Check(Document document, View view, ElementId elementId)
        {
            if (!IsDetailElement(document, view, elementId)) throw new Exceptions.ArgumentException("The element is not a detail element of the view.", nameof(elementId));
        }

        private static void Check(Document document, View view, ICollection<ElementId> elementIds)
        {
            foreach (var id in elementIds) Check(document, view, id);
        }

        public static void SendToBack(Document document, View view, ElementId elementId) => Check(document, view, elementId);
        public static void BringToFront(Document document, View view, ICollection<ElementId> elementIds) => Check(document, view, elementIds);
        public static void SendToBack(Document document, View view, ICollection<ElementId> elementIds) => Check(document, view, elementIds);
        public static void BringForward(Document document, View view, ICollection<ElementId> elementIds) => Check(document, view, elementIds);
        public static void SendBackward(Document document, View view, ICollection<ElementId> elementIds) => Check(document, view, elementIds);
    }
}
