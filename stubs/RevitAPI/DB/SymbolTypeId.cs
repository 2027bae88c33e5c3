// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Unit symbols: the code names none, so the stand-in's units carry no symbol.</summary>
    public static class SymbolTypeId
    {
    }
}
