// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    public static class SpecUtils
    {
        public static bool IsSpec(ForgeTypeId typeId) => typeId != null && typeId.TypeId.StartsWith("spec:");

        /// <summary>Every spec SpecTypeId names.</summary>
        public static IList<ForgeTypeId> GetAllSpecs() =>
            new[] { typeof(SpecTypeId) }.Concat(typeof(SpecTypeId).GetNestedTypes())
                .SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Static))
                .Select(p => (ForgeTypeId)p.GetValue(null)).ToList();
    }
}
