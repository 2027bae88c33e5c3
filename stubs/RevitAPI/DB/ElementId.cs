// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An element's number; ids of built-in categories and parameters are their (negative) enum values.</summary>
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(int id) : this((long)id)
        {
        }

        public ElementId(BuiltInCategory category) : this((long)category)
        {
        }

        public ElementId(BuiltInParameter parameter) : this((long)parameter)
        {
        }

        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public long Value { get; }

        public int IntegerValue => (int)Value;

        public bool Equals(ElementId other) => other is not null && other.Value == Value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => Value.GetHashCode();

        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);

        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);

        public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;

        public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
    }
}
