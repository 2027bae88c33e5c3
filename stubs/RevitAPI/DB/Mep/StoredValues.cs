// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    /// <summary>Values an MEP object stores once set (undone with the transaction); one never set is Revit's to supply.</summary>
    internal static class StoredValues
    {
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> all = new ConditionalWeakTable<object, Dictionary<string, object>>();

        internal static T Get<T>(object owner, [CallerMemberName] string member = null) =>
            all.TryGetValue(owner, out var values) && values.TryGetValue(member, out var v) ? (T)v
                : throw new NotSupportedException(owner.GetType().Name + "." + member);

        internal static void Copy(object from, object to)
        {
            if (all.TryGetValue(from, out var values)) all.AddOrUpdate(to, new Dictionary<string, object>(values));
        }

        internal static void Set(Document document, object owner, object value, [CallerMemberName] string member = null)
        {
            document.CheckModifiable(owner.GetType().Name + "." + member);
            var values = all.GetOrCreateValue(owner);
            bool had = values.TryGetValue(member, out var old);
            document.Record(() => { if (had) values[member] = old; else values.Remove(member); });
            values[member] = value;
        }
    }
}
