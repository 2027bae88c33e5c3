// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTrayType : ElementType
    {
        private CableTrayType(Document document) : base(document)
        {
        }

        public CableTrayShape ShapeType => StoredValues.Get<CableTrayShape>(this);

        public bool IsWithFitting => StoredValues.Get<bool>(this);

        public double BendMultiplier { get => StoredValues.Get<double>(this); set => StoredValues.Set(Document, this, value); }

        /// <summary>Which multipliers a tray type takes is Revit's rule.</summary>
        public bool IsValidBendMultiplier(double multiplier) => throw new NotSupportedException("CableTrayType.IsValidBendMultiplier");
    }
}
