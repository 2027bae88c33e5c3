/*
 * Converts and labels current and length units expressed as DMUnitType values. GetRevitDisplayType
 * and its Length, Area and Current variants read a document's format options for a spec and map
 * the unit's type catalog string onto DMUnitType, with CUSTOM as the fallback. GetAbbreviation and
 * GetUnitTypeDescription turn those values into short labels, and the Remove helpers strip labels
 * from text. ConvertUnit routes lengths through feet or meters to move between imperial and
 * metric, and the amps helpers scale between saved amperes and a milli- or kilo-ampere display.
 */
namespace ZallaNix.Utilities.Units
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class DmUnitUtils
    {
        public static string VoltsUnit => "volts";
        public static string VoltAmpsUnit => "volt amps";
        public static string AmpsUnit => "amps";
        public static string ShakuUnit => "尺";

        public static string[] lstFootUnits = new[] { "ft", "'" };
        public static string sFootUnit = "ft";

        public static string[] lstInchUnits = new[] { "in", "\"" };
        public static string sInchUnit = "in";

        public static string sMeterUnit = "m";
        public static string sDecimeterUnit = "dm";
        public static string sCentimeterUnit = "cm";
        public static string sMillimeterUnit = "mm";

        /// <summary>
        /// Static field initializers run in declaration order, so these arrays must stay below the
        /// single-unit fields they copy; placed above them, they would hold nulls.
        /// </summary>
        public static string[] lstImperialUnits = new[] { sFootUnit, sInchUnit };
        public static string[] lstMetricUnits = new[] { sMillimeterUnit, sCentimeterUnit, sDecimeterUnit, sMeterUnit };

        /// <summary>
        /// Declared before DisplayAbbreviations because that initializer reads it; GetAbbreviation
        /// also returns it for unmapped types.
        /// </summary>
        private static readonly string _sUknown = "N/A";

        /// <summary>
        /// The saved value is in amperes: 0.25 displays as 250 for MILLIAMPERES, and 1500 displays
        /// as 1.5 for KILOAMPERES. Any other unit, AMPERES included, passes the value through.
        /// </summary>
        public static double GetAmpsDisplayFromSaveValue(DMUnitType unitLoadType, double value)
        {
            return unitLoadType switch
            {
                DMUnitType.MILLIAMPERES => value * 1000,
                DMUnitType.KILOAMPERES => value / 1000,
                _ => value,
            };
        }

        /// <summary>
        /// This is the inverse of GetAmpsDisplayFromSaveValue, so 250 displayed as MILLIAMPERES
        /// saves as 0.25.
        /// </summary>
        public static double GetAmpsSaveValueFromDisplay(DMUnitType unitLoadType, double value)
        {
            return unitLoadType switch
            {
                DMUnitType.MILLIAMPERES => value / 1000,
                DMUnitType.KILOAMPERES => value * 1000,
                _ => value,
            };
        }

        /// <summary>
        /// Only these types have labels; square units and other missing keys fall back to "N/A" in
        /// GetAbbreviation. Some labels are shared: INCHES and FRACTIONAL_INCHES both give "in",
        /// and CUSTOM gives the same "N/A" as an unmapped type.
        /// </summary>
        public static readonly Dictionary<DMUnitType, string> DisplayAbbreviations =
            new()
            {
                { DMUnitType.INCHES, "in" },

                { DMUnitType.FEET, "ft" },

                { DMUnitType.METERS, "m" },
                { DMUnitType.DECIMETERS, "dm" },
                { DMUnitType.CENTIMETERS, "cm" },
                { DMUnitType.MILLIMETERS, "mm" },

                { DMUnitType.FEET_AND_FRACTIONAL_INCHES, "ft in" },
                { DMUnitType.FRACTIONAL_INCHES, "in" },

                { DMUnitType.METERS_AND_CENTIMETERS, "m cm" },

                { DMUnitType.US_SURVEY_FEET, "sft" },
                { DMUnitType.SHAKU, ShakuUnit },
                {DMUnitType.AMPERES, "A"},
                { DMUnitType.MILLIAMPERES, "mA" },
{ DMUnitType.KILOAMPERES, "kA" },
                { DMUnitType.CUSTOM, _sUknown },
            };

        /// <summary>
        /// TryGetValue avoids a KeyNotFoundException for types without an entry.
        /// </summary>
        public static string GetAbbreviation(this DMUnitType unitType)
        {
            if (DisplayAbbreviations.TryGetValue(unitType, out string description))
            {
                return description;
            }

            return _sUknown;
        }

        /// <summary>
        /// True only for the metric length types accepted by IsMetric; feet, inches and anything
        /// mapped to CUSTOM give false.
        /// </summary>
        public static bool AreLengthProjectUnitsMetric(Autodesk.Revit.DB.Document doc)
        {
            var unitType = GetRevitDisplayTypeForLength(doc);
            return IsMetric(unitType);
        }

        /// <summary>
        /// Area units pass the same IsMetric test, which includes SQUARE_METERS, SQUARE_CENTIMETERS
        /// and SQUARE_MILLIMETERS.
        /// </summary>
        public static bool AreAreaProjectUnitsMetric(Autodesk.Revit.DB.Document doc)
        {
            var unitType = GetRevitDisplayTypeForArea(doc);
            return IsMetric(unitType);
        }

        /// <summary>
        /// Takes the document's format options for the given spec, such as SpecTypeId.Current, and
        /// maps its unit id; the Length and Area variants repeat these steps with a fixed spec.
        /// </summary>
        public static DMUnitType GetRevitDisplayType(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ForgeTypeId unitTypeId)
        {
            var fopt = doc.GetUnits().GetFormatOptions(unitTypeId);
            var unitSymbolType = fopt.GetUnitTypeId();

            return ForgeTypeIdToDmUnitType(unitSymbolType);
        }

        public static DMUnitType GetRevitDisplayTypeForCurrent(Autodesk.Revit.DB.Document doc)
        {
            return DmUnitUtils.GetRevitDisplayType(doc, Autodesk.Revit.DB.SpecTypeId.Current);
        }

        public static DMUnitType GetRevitDisplayTypeForLength(Autodesk.Revit.DB.Document doc)
        {
            var fopt = doc.GetUnits().GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length);
            var unitSymbolType = fopt.GetUnitTypeId();

            return ForgeTypeIdToDmUnitType(unitSymbolType);
        }

        public static DMUnitType GetRevitDisplayTypeForArea(Autodesk.Revit.DB.Document doc)
        {
            var fopt = doc.GetUnits().GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Area);
            var unitSymbolType = fopt.GetUnitTypeId();

            return ForgeTypeIdToDmUnitType(unitSymbolType);
        }

        /// <summary>
        /// Matching is by name: the unit's catalog string must parse as a DMUnitType member,
        /// otherwise CUSTOM is returned instead of an exception being thrown.
        /// </summary>
        public static DMUnitType ForgeTypeIdToDmUnitType(this Autodesk.Revit.DB.ForgeTypeId unitTypeId)
        {
            var typeId = Autodesk.Revit.DB.UnitUtils.GetTypeCatalogStringForUnit(unitTypeId);
            if (Enum.TryParse<DMUnitType>(typeId, out var dmUnitType))
            {
                return dmUnitType;
            }
            else
            {
                return DMUnitType.CUSTOM;
            }
        }

        /// <summary>
        /// Gives the label for the unit the document uses for a spec, such as "mm" when that
        /// resolves to MILLIMETERS, and "N/A" when it is not recognised.
        /// </summary>
        public static string GetUnitTypeDescription(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ForgeTypeId typeId)
        {
            var fopt = doc.GetUnits().GetFormatOptions(typeId);
            var fType = ForgeTypeIdToDmUnitType(fopt.GetUnitTypeId());
            return DmUnitUtils.GetAbbreviation(fType);
        }

        /// <summary>
        /// Covers both length and area types; METERS_AND_CENTIMETERS counts as metric here, and
        /// ConvertUnit treats it as plain meters.
        /// </summary>
        public static bool IsMetric(DMUnitType dMUnitType)
        {
            switch (dMUnitType)
            {
                case DMUnitType.METERS:
                case DMUnitType.DECIMETERS:
                case DMUnitType.CENTIMETERS:
                case DMUnitType.MILLIMETERS:
                case DMUnitType.METERS_AND_CENTIMETERS:
                case DMUnitType.SQUARE_METERS:
                case DMUnitType.SQUARE_CENTIMETERS:
                case DMUnitType.SQUARE_MILLIMETERS:
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Only FEET and INCHES count, so FEET_AND_FRACTIONAL_INCHES, FRACTIONAL_INCHES and
        /// US_SURVEY_FEET return false and ConvertUnit leaves those values as they are.
        /// </summary>
        public static bool IsImperial(DMUnitType dMUnitType)
        {
            switch(dMUnitType)
            {
                case DMUnitType.FEET:
                case DMUnitType.INCHES:
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Replace removes every occurrence, not only a suffix. The order mm, cm, dm, m matters:
        /// removing "m" first would turn "5cm" into "5c". "250 mm" becomes "250 ", with the space
        /// kept.
        /// </summary>
        public static string RemoveMetricAbbreviation(string sValue)
        {
            foreach (var sUnit in lstMetricUnits)
            {
                sValue = sValue.Replace(sUnit, string.Empty);
            }

            return sValue;
        }

        /// <summary>
        /// Null or empty input is returned as it is. Metric labels go first, then "ft" and "in";
        /// the ' and " symbols in lstFootUnits and lstInchUnits are left in place. "3 ft" gives "3
        /// ".
        /// </summary>
        public static string RemoveAbbreviation(string sValue)
        {
            if (!string.IsNullOrEmpty(sValue))
            {
                foreach (var sUnit in lstMetricUnits.Concat(lstImperialUnits))
                {
                    sValue = sValue.Replace(sUnit, string.Empty);
                }
            }

            return sValue;
        }

        #region In base units

        private static double GetMetricMultiplier(DMUnitType dMUnitType)
        {
            switch (dMUnitType)
            {
                case DMUnitType.METERS:
                    return 1.0;

                case DMUnitType.DECIMETERS:
                    return 0.1;

                case DMUnitType.CENTIMETERS:
                    return 0.01;

                case DMUnitType.MILLIMETERS:
                    return 0.001;

                default: return 1.0;
            }
        }

        public static double InchesToFeet(double inches)
        {
            if (inches == 0)
            {
                return 0;
            }

            // 18 inches gives 1.5 feet.
            return inches / 12;
        }

        public static double FeetToInches(double feet)
        {
            return feet * 12;
        }

        // convert feet to meters
        public static double FeetToMeters(double feet)
        {
            // 0.3048 is the exact international foot.
            return feet * 0.3048;
        }

        public static double MetersToDecimeters(double meters)
        {
            return meters * 10;
        }

        public static double MetersToCentimeters(double meters)
        {
            return meters * 100;
        }

        public static double MetersToMillimeters(double meters)
        {
            return meters * 1000;
        }

        public static double MetersToFeet(double meters)
        {
            // 3.28084 is rounded, so 0.3048 × 3.28084 is 1.000000032, and a round trip through
            // meters is very close to the starting value but not exactly equal.
            return meters * 3.28084;
        }

        public static double CentimetersToMeters(double cm)
        {
            return cm * 0.01;
        }

        public static double DecimetersToMeters(double cm)
        {
            return cm * 0.1;
        }

        public static double MillimetersToMeters(double cm)
        {
            return cm * 0.001;
        }

        /// <summary>
        /// Equal types return at once. Imperial input is brought to feet and metric input to
        /// meters, then scaled to the target. A source or target outside both families returns the
        /// input unchanged. 6 INCHES to METERS goes to 0.5 ft, then 0.1524 m.
        /// </summary>
        public static double ConvertUnit(this double value, DMUnitType fromType, DMUnitType toType)
        {
            var returnValue = value;
            if (fromType == toType)
                return value;

            if (IsImperial(fromType))
            {
                var fromValue = returnValue;

                //Convert from inches to feet.
                if (fromType == DMUnitType.INCHES)
                {
                    // Feet are the imperial pivot, so inches are divided by 12 before any scaling
                    // to the target.
                    fromValue = InchesToFeet(returnValue);
                }

                // from imperial to imperial
                if (IsImperial(toType))
                {
                    // This is reached only for FEET to INCHES or INCHES to FEET, because equal
                    // types returned earlier; on the FEET path the raw value is already in feet,
                    // so 2 ft gives 24 in.
                    return toType == DMUnitType.FEET
                        ? fromValue
                        : FeetToInches(value);
                }

                // from imperial to metric
                if (IsMetric(toType))
                {
                    var meterValue = FeetToMeters(fromValue);
                    // METERS_AND_CENTIMETERS receives the plain meter value.
                    return toType switch
                    {
                        DMUnitType.METERS or DMUnitType.METERS_AND_CENTIMETERS => meterValue,
                        DMUnitType.CENTIMETERS => MetersToCentimeters(meterValue),
                        DMUnitType.DECIMETERS => MetersToDecimeters(meterValue),
                        DMUnitType.MILLIMETERS => MetersToMillimeters(meterValue),
                        _ => meterValue,
                    };
                }
            }
            else if (IsMetric(fromType))
            {
                double meterValue;

                // Sources other than cm, dm and mm, which means METERS, METERS_AND_CENTIMETERS and
                // the square types, are taken as meters.
                switch (fromType)
                {
                    case DMUnitType.CENTIMETERS:
                        meterValue = CentimetersToMeters(value);
                        break;

                    case DMUnitType.DECIMETERS:
                        meterValue = DecimetersToMeters(value);
                        break;

                    case DMUnitType.MILLIMETERS:
                        meterValue = MillimetersToMeters(value);
                        break;

                    default:
                        meterValue = value;
                        break;
                }

                //convert from metric to metric
                if (IsMetric(toType))
                {
                    // 250 MILLIMETERS to CENTIMETERS becomes 0.25 m, then 25 cm.
                    return toType switch
                    {
                        DMUnitType.CENTIMETERS => MetersToCentimeters(meterValue),
                        DMUnitType.DECIMETERS => MetersToDecimeters(meterValue),
                        DMUnitType.MILLIMETERS => MetersToMillimeters(meterValue),
                        _ => meterValue,
                    };
                }

                //convert from metric to imperial
                if (IsImperial(toType))
                {
                    // 250 mm to FEET is 0.25 m × 3.28084, about 0.8202 ft; for INCHES that is
                    // multiplied by 12, about 9.84.
                    var ftValue = MetersToFeet(meterValue);
                    return toType == DMUnitType.FEET
                        ? ftValue
                        : FeetToInches(ftValue);
                }
            }

            // Reached when the target is neither imperial nor metric, so the value comes back
            // unconverted.
            return returnValue;
        }

        public static double MetricToFeet(double value, DMUnitType metricType)
        {
            // Non-metric types, and metric types without a case below such as
            // METERS_AND_CENTIMETERS, return the value unchanged; 300 cm is 3 m, about 9.8425 ft.
            if(IsMetric(metricType))
            {
                switch(metricType)
                {
                    case DMUnitType.METERS:
                        return MetersToFeet(value);
                    case DMUnitType.CENTIMETERS:
                        return MetersToFeet(CentimetersToMeters(value));
                    case DMUnitType.DECIMETERS:
                        return MetersToFeet(DecimetersToMeters(value));
                    case DMUnitType.MILLIMETERS:
                        return MetersToFeet(MillimetersToMeters(value));
                    default:
                        return value;
                }
            }

            return value;
        }

        public static double ImperialToMeters(double value, DMUnitType imperialType)
        {
            // 24 INCHES becomes 2 ft, then 0.6096 m; types other than FEET and INCHES pass
            // through.
            if(IsImperial(imperialType))
            {
                switch(imperialType)
                {
                    case DMUnitType.FEET:
                        return FeetToMeters(value);
                    case DMUnitType.INCHES:
                        return FeetToMeters(InchesToFeet(value));
                    default:
                        return value;
                }
            }

            return value;
        }
        #endregion In base units

    }
}
