namespace ZallaNix.Utilities.Units
{
    /// <summary>
    /// Display units the add-in tells apart. The member names are Revit's type catalog strings for
    /// the units, which is how DmUnitUtils.ForgeTypeIdToDmUnitType maps them; CUSTOM is any other.
    /// </summary>
    public enum DMUnitType
    {
        CUSTOM,
        FEET,
        INCHES,
        FEET_AND_FRACTIONAL_INCHES,
        FRACTIONAL_INCHES,
        US_SURVEY_FEET,
        METERS,
        DECIMETERS,
        CENTIMETERS,
        MILLIMETERS,
        METERS_AND_CENTIMETERS,
        SHAKU,
        SQUARE_METERS,
        SQUARE_CENTIMETERS,
        SQUARE_MILLIMETERS,
        AMPERES,
        MILLIAMPERES,
        KILOAMPERES,
    }
}
