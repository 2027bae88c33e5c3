// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    /// <summary>MEP properties that mirror a built-in parameter: they read what is stored, and only Revit can fill an empty one.</summary>
    internal static class MepParameters
    {
        internal static double Double(Element e, BuiltInParameter b, [CallerMemberName] string member = null) =>
            e.get_Parameter(b) is Parameter p && p.HasValue ? p.AsDouble() : throw Unset(e, member);

        internal static int Int(Element e, BuiltInParameter b, [CallerMemberName] string member = null) =>
            e.get_Parameter(b) is Parameter p && p.HasValue ? p.AsInteger() : throw Unset(e, member);

        internal static string String(Element e, BuiltInParameter b, [CallerMemberName] string member = null) =>
            e.get_Parameter(b) is Parameter p && p.HasValue ? p.AsString() : throw Unset(e, member);

        private static NotSupportedException Unset(Element e, string member) => new NotSupportedException(e.GetType().Name + "." + member);

        /// <summary>True when a parameter of another element holds <paramref name="e"/>'s id.</summary>
        internal static bool IsReferenced(Element e) =>
            e.Document.Elements.Any(o => o != e && o.AllParameters.Any(p => p.StorageType == StorageType.ElementId && p.AsElementId() == e.Id));

        internal static void Set(Element e, BuiltInParameter b, double value) => e.get_Parameter(b).Set(value);
    }
}
