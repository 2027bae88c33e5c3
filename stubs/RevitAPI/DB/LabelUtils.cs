// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    /// <summary>Display names: the stand-in has no localized labels, so a label is the name split into words.</summary>
    public static class LabelUtils
    {
        private static string Words(ForgeTypeId id)
        {
            var name = UnitUtils.NameOf(id) ?? throw new Exceptions.ArgumentException("Not a valid id: " + id?.TypeId, nameof(id));
            return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ");
        }

        public static string GetLabelFor(BuiltInParameter parameterId) => parameterId.ToString();

        public static string GetLabelFor(BuiltInCategory categoryId) => categoryId.ToString();

        public static string GetLabelForSpec(ForgeTypeId specTypeId) => Words(specTypeId);

        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => Words(unitTypeId);

        public static string GetLabelForGroup(ForgeTypeId groupTypeId) => Words(groupTypeId);

        public static string GetLabelForSymbol(ForgeTypeId symbolTypeId) => Words(symbolTypeId);

        public static string GetLabelForDiscipline(ForgeTypeId disciplineTypeId) => Words(disciplineTypeId);
    }
}
