// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>How a spec's values are shown: unit, accuracy, rounding and the zero/space/sign flags.</summary>
    public class FormatOptions
    {
        private ForgeTypeId unit;
        private ForgeTypeId symbol = new ForgeTypeId();

        internal FormatOptions(ForgeTypeId unitTypeId)
        {
            unit = unitTypeId;
        }

        public FormatOptions(FormatOptions other)
        {
            unit = other.unit;
            symbol = other.symbol;
            Accuracy = other.Accuracy;
            RoundingMethod = other.RoundingMethod;
            UseDefault = other.UseDefault;
            SuppressTrailingZeros = other.SuppressTrailingZeros;
            SuppressLeadingZeros = other.SuppressLeadingZeros;
            SuppressSpaces = other.SuppressSpaces;
            UsePlusPrefix = other.UsePlusPrefix;
            UseDigitGrouping = other.UseDigitGrouping;
        }

        public bool UseDefault { get; set; }

        public double Accuracy { get; set; } = 0.01;

        public RoundingMethod RoundingMethod { get; set; }

        public bool SuppressTrailingZeros { get; set; }

        public bool SuppressLeadingZeros { get; set; }

        public bool SuppressSpaces { get; set; }

        public bool UsePlusPrefix { get; set; }

        public bool UseDigitGrouping { get; set; }

        internal bool IsFractional => unit == UnitTypeId.FeetFractionalInches || unit == UnitTypeId.FractionalInches;

        public ForgeTypeId GetUnitTypeId() => unit;

        public void SetUnitTypeId(ForgeTypeId unitTypeId) => unit = unitTypeId;

        public ForgeTypeId GetSymbolTypeId() => symbol;

        public void SetSymbolTypeId(ForgeTypeId symbolTypeId)
        {
            if (!symbolTypeId.Empty()) throw new Exceptions.ArgumentException("The unit takes no symbol.", nameof(symbolTypeId));
            symbol = symbolTypeId;
        }

        /// <summary>The stand-in's units carry no symbols.</summary>
        public bool CanHaveSymbol() => false;

        public bool IsValidSymbol(ForgeTypeId symbolTypeId) => symbolTypeId.Empty();

        /// <summary>
        /// The unit argument is ignored and only the empty id is offered. In Revit, units such as
        /// meters offer symbols, and SetSymbolTypeId accepts them.
        /// </summary>
        public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId) => new List<ForgeTypeId> { new ForgeTypeId() };

        /// <summary>Decimal units round to a power of ten; fractional-inch units to 1/2^n inch (n = 0..8).</summary>
        public bool IsValidAccuracy(double accuracy)
        {
            if (accuracy <= 0) return false;
            if (IsFractional)
            {
                double n = Math.Log(1 / (unit == UnitTypeId.FeetFractionalInches ? accuracy * 12 : accuracy), 2);
                return n > -1e-9 && n < 8 + 1e-9 && Math.Abs(n - Math.Round(n)) < 1e-9;
            }
            double k = -Math.Log10(accuracy);
            return k > -1e-9 && k < 12 + 1e-9 && Math.Abs(k - Math.Round(k)) < 1e-9;
        }

        public bool CanSuppressTrailingZeros() => !IsFractional;

        public bool CanSuppressLeadingZeros() => !IsFractional;

        public bool CanSuppressSpaces() => unit == UnitTypeId.FeetFractionalInches || unit == UnitTypeId.MetersCentimeters;

        public bool CanUsePlusPrefix() => true;
    }
}
