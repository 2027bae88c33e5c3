// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Display units; UnitUtils holds how many internal units (feet, seconds, kilograms, amperes) each is worth.</summary>
    public static class UnitTypeId
    {
        /// <summary>
        /// Ids are built as unit:name-1.0.0 with the first letter lowered. Revit's own unit ids
        /// begin with autodesk.unit.unit:, so TypeId strings from this stub do not equal Revit's.
        /// Revit's UnitTypeId also names far more units than the ones listed here.
        /// </summary>
        internal static ForgeTypeId Id(string name) => new ForgeTypeId("unit:" + char.ToLowerInvariant(name[0]) + name.Substring(1) + "-1.0.0");

        public static ForgeTypeId Custom => Id(nameof(Custom));
        public static ForgeTypeId Feet => Id(nameof(Feet));
        public static ForgeTypeId FeetFractionalInches => Id(nameof(FeetFractionalInches));
        public static ForgeTypeId Inches => Id(nameof(Inches));
        public static ForgeTypeId FractionalInches => Id(nameof(FractionalInches));
        public static ForgeTypeId Millimeters => Id(nameof(Millimeters));
        public static ForgeTypeId Meters => Id(nameof(Meters));
        public static ForgeTypeId MetersCentimeters => Id(nameof(MetersCentimeters));
        public static ForgeTypeId UsSurveyFeet => Id(nameof(UsSurveyFeet));
        public static ForgeTypeId SquareFeet => Id(nameof(SquareFeet));
        public static ForgeTypeId SquareInches => Id(nameof(SquareInches));
        public static ForgeTypeId SquareMeters => Id(nameof(SquareMeters));
        public static ForgeTypeId CubicFeet => Id(nameof(CubicFeet));
        public static ForgeTypeId CubicInches => Id(nameof(CubicInches));
        public static ForgeTypeId CubicCentimeters => Id(nameof(CubicCentimeters));
        public static ForgeTypeId CubicFeetPerMinute => Id(nameof(CubicFeetPerMinute));
        public static ForgeTypeId LitersPerSecond => Id(nameof(LitersPerSecond));
        public static ForgeTypeId UsGallonsPerMinute => Id(nameof(UsGallonsPerMinute));
        public static ForgeTypeId Amperes => Id(nameof(Amperes));
        public static ForgeTypeId Volts => Id(nameof(Volts));
        public static ForgeTypeId VoltAmperes => Id(nameof(VoltAmperes));
        public static ForgeTypeId KilovoltAmperes => Id(nameof(KilovoltAmperes));
        public static ForgeTypeId Watts => Id(nameof(Watts));
        public static ForgeTypeId Pascals => Id(nameof(Pascals));
        public static ForgeTypeId Kilopascals => Id(nameof(Kilopascals));
        public static ForgeTypeId PoundsForcePerSquareInch => Id(nameof(PoundsForcePerSquareInch));
        public static ForgeTypeId InchesOfWater60DegreesFahrenheit => Id(nameof(InchesOfWater60DegreesFahrenheit));
    }
}
