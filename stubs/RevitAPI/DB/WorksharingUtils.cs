// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Element ownership. The stand-in's documents are not workshared: nobody else owns anything, so
    /// every element can be checked out; what needs a central model is not available.
    /// </summary>
    public static class WorksharingUtils
    {
        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout) =>
            elementsToCheckout.ToList();

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => CheckoutStatus.NotOwned;

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = "";
            return CheckoutStatus.NotOwned;
        }

        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) =>
            throw new NotSupportedException("WorksharingUtils.GetModelUpdatesStatus (needs a central model)");

        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) =>
            throw new NotSupportedException("WorksharingUtils.GetWorksharingTooltipInfo (needs a central model)");
    }
}
