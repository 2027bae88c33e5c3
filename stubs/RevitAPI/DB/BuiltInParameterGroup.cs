// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameterGroup
    {
        INVALID,
        PG_CONSTRAINTS,
        PG_DATA,
        PG_ELECTRICAL,
        PG_ELECTRICAL_ANALYSIS,
        PG_ELECTRICAL_CIRCUITING,
        PG_FIRE_PROTECTION,
        PG_IDENTITY_DATA,
        PG_PHASING
    }
}
