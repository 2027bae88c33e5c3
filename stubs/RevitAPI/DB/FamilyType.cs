// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A named set of family parameter values.</summary>
    public class FamilyType
    {
        private readonly Dictionary<FamilyParameter, object> values = new Dictionary<FamilyParameter, object>();

        internal FamilyType(string name)
        {
            Name = name;
        }

        public string Name { get; internal set; }

        internal object this[FamilyParameter parameter]
        {
            get => values.TryGetValue(parameter, out var v) ? v : null;
            set
            {
                if (value == null) values.Remove(parameter);
                else values[parameter] = value;
            }
        }

        internal FamilyType CopyAs(string name)
        {
            var copy = new FamilyType(name);
            foreach (var kv in values) copy.values[kv.Key] = kv.Value;
            return copy;
        }

        internal void CopyValue(FamilyParameter parameter, Parameter target)
        {
            var v = this[parameter];
            if (v != null) target.Store(parameter.StorageType, v);
        }

        public bool HasValue(FamilyParameter familyParameter) => values.ContainsKey(familyParameter);

        public double? AsDouble(FamilyParameter familyParameter) => this[familyParameter] as double?;

        public int? AsInteger(FamilyParameter familyParameter) => this[familyParameter] as int?;

        public string AsString(FamilyParameter familyParameter) => this[familyParameter] as string;

        public ElementId AsElementId(FamilyParameter familyParameter) => this[familyParameter] as ElementId;

        /// <summary>
        /// AsValueString here gives only the stored object's ToString, with no unit formatting,
        /// unlike Revit, which formats the value by the document's display units.
        /// </summary>
        public string AsValueString(FamilyParameter familyParameter) => this[familyParameter]?.ToString();

        public override string ToString() => Name;
    }
}
