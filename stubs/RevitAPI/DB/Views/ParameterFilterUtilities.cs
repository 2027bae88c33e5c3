// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Which categories and parameters views can filter on is Revit's knowledge.</summary>
    public static class ParameterFilterUtilities
    {
        public static ICollection<ElementId> GetAllFilterableCategories() =>
            throw new NotSupportedException("ParameterFilterUtilities.GetAllFilterableCategories");

        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories) =>
            throw new NotSupportedException("ParameterFilterUtilities.GetFilterableParametersInCommon");
    }
}
