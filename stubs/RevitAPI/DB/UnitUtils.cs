// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Unit conversion with real factors. Internal units are feet, seconds, kilograms and amperes,
    /// so a volt is kg·ft²/(s³·A), a watt kg·ft²/s³ and a pascal kg/(ft·s²).
    /// </summary>
    public static class UnitUtils
    {
        private const double Ft = 0.3048; // metres per foot

        // internal units per display unit, by unit name
        private static readonly Dictionary<string, double> PerUnit = new Dictionary<string, double>
        {
            ["Custom"] = 1,
            ["Feet"] = 1, ["FeetFractionalInches"] = 1, ["Inches"] = 1 / 12.0, ["FractionalInches"] = 1 / 12.0,
            ["Millimeters"] = 0.001 / Ft, ["Meters"] = 1 / Ft, ["MetersCentimeters"] = 1 / Ft, ["UsSurveyFeet"] = 1200.0 / 3937.0 / Ft,
            ["SquareFeet"] = 1, ["SquareInches"] = 1 / 144.0, ["SquareMeters"] = 1 / (Ft * Ft),
            ["CubicFeet"] = 1, ["CubicInches"] = 1 / 1728.0, ["CubicCentimeters"] = 1e-6 / (Ft * Ft * Ft),
            ["CubicFeetPerMinute"] = 1 / 60.0, ["LitersPerSecond"] = 0.001 / (Ft * Ft * Ft), ["UsGallonsPerMinute"] = 231.0 / 1728.0 / 60.0,
            ["Amperes"] = 1,
            ["Volts"] = 1 / (Ft * Ft), ["VoltAmperes"] = 1 / (Ft * Ft), ["KilovoltAmperes"] = 1000 / (Ft * Ft), ["Watts"] = 1 / (Ft * Ft),
            ["Pascals"] = Ft, ["Kilopascals"] = 1000 * Ft, ["PoundsForcePerSquareInch"] = 6894.757293168 * Ft,
            ["InchesOfWater60DegreesFahrenheit"] = 248.84 * Ft,
        };

        // the units each measurable spec accepts; the first is a new document's display unit
        private static readonly Dictionary<string, string[]> SpecUnits = new Dictionary<string, string[]>
        {
            ["Length"] = new[] { "Feet", "FeetFractionalInches", "Inches", "FractionalInches", "Millimeters", "Meters", "MetersCentimeters", "UsSurveyFeet" },
            ["Area"] = new[] { "SquareFeet", "SquareInches", "SquareMeters" },
            ["Volume"] = new[] { "CubicFeet", "CubicInches", "CubicCentimeters" },
            ["AirFlow"] = new[] { "CubicFeetPerMinute", "LitersPerSecond" },
            ["Flow"] = new[] { "UsGallonsPerMinute", "LitersPerSecond" },
            ["Current"] = new[] { "Amperes" },
            ["ElectricalPotential"] = new[] { "Volts" },
            ["ApparentPower"] = new[] { "VoltAmperes", "KilovoltAmperes" },
            ["ElectricalPower"] = new[] { "Watts" },
        };

        // the discipline each measurable spec is listed under
        private static readonly Dictionary<string, string[]> DisciplineSpecs = new Dictionary<string, string[]>
        {
            ["Common"] = new[] { "Length", "Distance", "Area", "Volume" },
            ["Electrical"] = new[] { "Current", "ElectricalPotential", "ApparentPower", "ElectricalPower", "ConduitSize", "CableTraySize" },
            ["Hvac"] = new[] { "AirFlow", "DuctSize" },
            ["Piping"] = new[] { "Flow", "PipeSize" },
        };

        internal static string NameOf(ForgeTypeId id)
        {
            var m = Regex.Match(id?.TypeId ?? "", @":(\w+)-");
            return m.Success ? char.ToUpperInvariant(m.Groups[1].Value[0]) + m.Groups[1].Value.Substring(1) : null;
        }

        /// <summary>
        /// A spec offers only the units in SpecUnits, so Length has no centimetres or decimetres
        /// here, unlike Revit, which offers both.
        /// </summary>
        private static string[] UnitsOf(ForgeTypeId spec)
        {
            var name = NameOf(spec);
            if (name == "Distance") name = "Length";
            if (name == "ConduitSize" || name == "CableTraySize" || name == "DuctSize" || name == "PipeSize")
                return SpecUnits["Length"].Skip(2).ToArray();
            return name != null && SpecUnits.TryGetValue(name, out var u) ? u : null;
        }

        private static double Factor(ForgeTypeId unit) =>
            PerUnit.TryGetValue(NameOf(unit) ?? "", out var f) ? f : throw new Exceptions.ArgumentException("Not a unit: " + unit?.TypeId, nameof(unit));

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);

        /// <summary>
        /// Only Length, Distance, the four size specs and the specs keyed in SpecUnits count as
        /// measurable here, unlike Revit, where specs such as Angle are measurable too.
        /// </summary>
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => UnitsOf(specTypeId) != null;

        public static IList<ForgeTypeId> GetValidUnits(ForgeTypeId specTypeId) =>
            (UnitsOf(specTypeId) ?? throw new Exceptions.ArgumentException("Not a measurable spec.", nameof(specTypeId))).Select(UnitTypeId.Id).ToList();

        internal static ForgeTypeId DefaultUnit(ForgeTypeId specTypeId) => UnitTypeId.Id(UnitsOf(specTypeId)?[0] ?? "Custom");

        internal static IEnumerable<ForgeTypeId> MeasurableSpecs =>
            new[] { "Length", "Distance", "ConduitSize", "CableTraySize", "DuctSize", "PipeSize" }.Concat(SpecUnits.Keys.Skip(1)).Select(SpecTypeId.Id);

        /// <summary>The unit's name in upper case, words joined by '_' ("FEET_AND_FRACTIONAL_INCHES").</summary>
        public static string GetTypeCatalogStringForUnit(ForgeTypeId unitTypeId)
        {
            Factor(unitTypeId);
            var name = NameOf(unitTypeId).Replace("FeetFractional", "FeetAndFractional").Replace("MetersCentimeters", "MetersAndCentimeters");
            return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", "_").ToUpperInvariant();
        }

        public static ForgeTypeId GetDiscipline(ForgeTypeId specTypeId) =>
            new ForgeTypeId("discipline:" + (DisciplineSpecs.FirstOrDefault(kv => kv.Value.Contains(NameOf(specTypeId))).Key?.ToLowerInvariant()
                ?? throw new Exceptions.ArgumentException("Not a measurable spec.", nameof(specTypeId))) + "-1.0.0");
    }
}
