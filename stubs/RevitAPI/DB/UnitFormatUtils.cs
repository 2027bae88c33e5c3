// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>Writes and reads values in a document's display units (no unit symbols: the stand-in's units have none).</summary>
    public static class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            if (!UnitUtils.IsMeasurableSpec(specTypeId)) return Number(units, null, value);
            var fo = units.GetFormatOptions(specTypeId);
            double shown = UnitUtils.ConvertFromInternalUnits(value, fo.GetUnitTypeId());
            return fo.IsFractional ? Fractional(fo, shown) : Number(units, fo, shown);
        }

        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            var fo = UnitUtils.IsMeasurableSpec(specTypeId) ? units.GetFormatOptions(specTypeId) : null;
            var text = (stringToParse ?? "").Trim();
            if (units.DecimalSymbol == DecimalSymbol.Comma) text = text.Replace(".", "").Replace(',', '.');
            else text = text.Replace(",", "");
            // Only a plain number parses here, unlike Revit's TryParse, which also reads unit
            // symbols and feet-and-inches text such as 1' 6".
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return false;
            value = fo == null ? number : UnitUtils.ConvertToInternalUnits(number, fo.GetUnitTypeId());
            return true;
        }

        private static double Round(double v, double step, RoundingMethod method)
        {
            double q = v / step;
            q = method == RoundingMethod.Up ? Math.Ceiling(q - 1e-9) : method == RoundingMethod.Down ? Math.Floor(q + 1e-9) : Math.Round(q, MidpointRounding.AwayFromZero);
            return q * step;
        }

        private static string Number(Units units, FormatOptions fo, double v)
        {
            int decimals = fo == null ? 2 : Math.Max(0, (int)Math.Round(-Math.Log10(fo.Accuracy)));
            if (fo != null) v = Round(v, fo.Accuracy, fo.RoundingMethod);
            var nf = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            nf.NumberDecimalSeparator = units.DecimalSymbol == DecimalSymbol.Comma ? "," : ".";
            nf.NumberGroupSeparator = units.DigitGroupingSymbol switch
            {
                DigitGroupingSymbol.Dot => ".", DigitGroupingSymbol.Space => " ", DigitGroupingSymbol.Apostrophe => "'", DigitGroupingSymbol.Tick => "`", _ => ","
            };
            nf.NumberGroupSizes = units.DigitGroupingAmount == DigitGroupingAmount.Two ? new[] { 3, 2 } : new[] { 3 };
            var s = v.ToString((fo != null && fo.UseDigitGrouping ? "N" : "F") + decimals, nf);
            if (fo == null) return s;
            if (fo.SuppressTrailingZeros && decimals > 0) s = s.TrimEnd('0').TrimEnd(nf.NumberDecimalSeparator[0]);
            if (fo.SuppressLeadingZeros && Math.Abs(v) < 1 && v != 0) s = s.Replace("0" + nf.NumberDecimalSeparator, nf.NumberDecimalSeparator);
            if (fo.UsePlusPrefix && v > 0) s = "+" + s;
            return s;
        }

        private static string Fractional(FormatOptions fo, double shown)
        {
            bool feet = fo.GetUnitTypeId() == UnitTypeId.FeetFractionalInches;
            double step = feet ? fo.Accuracy * 12 : fo.Accuracy;
            double inches = Round(Math.Abs(feet ? shown * 12 : shown), step, fo.RoundingMethod);
            int denominator = (int)Math.Round(1 / step);
            long steps = (long)Math.Round(inches * denominator);
            long whole = steps / denominator, rest = steps % denominator;
            long ft = feet ? whole / 12 : 0, inch = feet ? whole % 12 : whole;
            int d = denominator;
            while (rest > 0 && rest % 2 == 0) { rest /= 2; d /= 2; }
            string inchText = inch + (rest > 0 ? " " + rest + "/" + d : "") + "\"";
            string sign = shown < 0 ? "-" : fo.UsePlusPrefix && shown > 0 ? "+" : "";
            if (!feet) return sign + inchText;
            return sign + ft + "'" + (fo.SuppressSpaces ? "" : " ") + "-" + (fo.SuppressSpaces ? "" : " ") + inchText;
        }
    }
}
