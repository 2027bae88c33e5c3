// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Which of a cell style's settings override the table's defaults.</summary>
    public class TableCellStyleOverrideOptions
    {
        public bool Font { get; set; }
        public bool FontSize { get; set; }
        public bool Bold { get; set; }
        public bool Italics { get; set; }
        public bool Underline { get; set; }
        public bool HorizontalAlignment { get; set; }
        public bool VerticalAlignment { get; set; }
        public bool BorderTopLineStyle { get; set; }
        public bool BorderBottomLineStyle { get; set; }
        public bool BorderLeftLineStyle { get; set; }
        public bool BorderRightLineStyle { get; set; }

        internal TableCellStyleOverrideOptions Copy() => (TableCellStyleOverrideOptions)MemberwiseClone();
    }
}
