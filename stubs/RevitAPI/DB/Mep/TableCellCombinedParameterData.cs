// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>One part of a combined value: a parameter with its prefix, suffix and separator.</summary>
    public class TableCellCombinedParameterData
    {
        private TableCellCombinedParameterData()
        {
        }

        public static TableCellCombinedParameterData Create() => new TableCellCombinedParameterData();

        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;

        public ElementId ParamId { get; set; } = ElementId.InvalidElementId;

        public string Prefix { get; set; } = "";

        public string Suffix { get; set; } = "";

        public string Separator { get; set; } = "";
    }
}
