// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class TableCellStyle
    {
        private TableCellStyleOverrideOptions overrides = new TableCellStyleOverrideOptions();

        public string FontName { get; set; }
        public double TextSize { get; set; }
        public bool IsFontBold { get; set; }
        public bool IsFontItalic { get; set; }
        public bool IsFontUnderline { get; set; }
        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; }
        public VerticalAlignmentStyle FontVerticalAlignment { get; set; }
        public ElementId BorderTopLineStyle { get; set; }
        public ElementId BorderBottomLineStyle { get; set; }
        public ElementId BorderLeftLineStyle { get; set; }
        public ElementId BorderRightLineStyle { get; set; }

        public TableCellStyleOverrideOptions GetCellStyleOverrideOptions() => overrides.Copy();

        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions helper) => overrides = helper.Copy();

        internal TableCellStyle Copy()
        {
            var copy = (TableCellStyle)MemberwiseClone();
            copy.overrides = overrides.Copy();
            return copy;
        }
    }
}
