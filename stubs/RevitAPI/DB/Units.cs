// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A document's display units: format options per spec and the number separators.</summary>
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> options = new Dictionary<ForgeTypeId, FormatOptions>();

        internal Units()
        {
        }

        internal Units(Units other)
        {
            foreach (var kv in other.options) options[kv.Key] = new FormatOptions(kv.Value);
            DecimalSymbol = other.DecimalSymbol;
            DigitGroupingSymbol = other.DigitGroupingSymbol;
            DigitGroupingAmount = other.DigitGroupingAmount;
        }

        public DecimalSymbol DecimalSymbol { get; set; } = DecimalSymbol.Dot;

        public DigitGroupingSymbol DigitGroupingSymbol { get; set; } = DigitGroupingSymbol.Comma;

        public DigitGroupingAmount DigitGroupingAmount { get; set; } = DigitGroupingAmount.Three;

        /// <summary>Until set, a spec shows in its first valid unit (UnitUtils.GetValidUnits).</summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            new FormatOptions(options.TryGetValue(specTypeId, out var fo) ? fo : new FormatOptions(UnitUtils.DefaultUnit(specTypeId)));

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions formatOptions) =>
            options[specTypeId] = new FormatOptions(formatOptions);

        public static IList<ForgeTypeId> GetModifiableSpecs() => UnitUtils.MeasurableSpecs.ToList();
    }
}
