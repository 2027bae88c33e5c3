// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    public static class ParameterUtils
    {
        /// <summary>Every group GroupTypeId names.</summary>
        public static IList<ForgeTypeId> GetAllBuiltInGroups() =>
            typeof(GroupTypeId).GetProperties(BindingFlags.Public | BindingFlags.Static).Select(p => (ForgeTypeId)p.GetValue(null)).ToList();
    }
}
