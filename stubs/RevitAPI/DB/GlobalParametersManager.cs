// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class GlobalParametersManager
    {
        public static bool AreGlobalParametersAllowed(Document document) => !document.IsFamilyDocument;

        public static bool IsUniqueName(Document document, string name) => FindByName(document, name) == ElementId.InvalidElementId;

        public static ElementId FindByName(Document document, string name) =>
            document.Elements.OfType<GlobalParameter>().FirstOrDefault(g => g.Name == name)?.Id ?? ElementId.InvalidElementId;

        /// <summary>In the order they were made.</summary>
        public static IList<ElementId> GetGlobalParametersOrdered(Document document) =>
            document.Elements.OfType<GlobalParameter>().Select(g => g.Id).ToList();
    }
}
