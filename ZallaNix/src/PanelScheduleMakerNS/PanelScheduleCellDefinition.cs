using Autodesk.Revit.DB;

namespace ZallaNix.PanelScheduleMakerNS
{
    /// <summary>
    /// Snapshot of the formatting and content of a single cell in a panel schedule
    /// section, read from a source schedule.
    /// </summary>
    public class PanelScheduleCellDefinition
    {
        /// <summary>
        /// Row and Column are absolute numbers within the section, matching the keys used in the
        /// section layout's Cells dictionary.
        /// </summary>
        public SectionType SectionType { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }

        public CellType CellType { get; set; }

        // Parameter / category binding. For a Body cell this names the parameter
        // that feeds the cell.
        public ElementId ParamId { get; set; } = ElementId.InvalidElementId;
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// A null ParamId counts as not parameter-based, so a cell read with no binding and one
        /// never read both report false.
        /// </summary>
        public bool IsParameterBased => ParamId != null && ParamId != ElementId.InvalidElementId;

        // Literal text of the cell, e.g. header labels and totals.
        public string TemplateText { get; set; } = "";

        // Merge geometry. A cell is the upper-left of its merge region when
        // IsMergeOrigin is true; RowSpan/ColumnSpan give the region size.
        public bool IsMergeOrigin { get; set; } = true;
        /// <summary>
        /// Spans stay 1 for unmerged cells, so every cell describes a region of at least one by
        /// one.
        /// </summary>
        public int RowSpan { get; set; } = 1;
        public int ColumnSpan { get; set; } = 1;

        // Character size in FEET (the internal unit).
        public double TextSize { get; set; }

        public string FontName { get; set; } = "";

        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool IsUnderline { get; set; }

        public HorizontalAlignmentStyle HorizontalAlignment { get; set; } = HorizontalAlignmentStyle.Left;
        public VerticalAlignmentStyle VerticalAlignment { get; set; } = VerticalAlignmentStyle.Middle;

        // Border line styles. ElementId.InvalidElementId means "no explicit style".
        public ElementId BorderTopLineStyleId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// The bottom, left and right borders follow the same rule as the top: an invalid id means
        /// no explicit style.
        /// </summary>
        public ElementId BorderBottomLineStyleId { get; set; } = ElementId.InvalidElementId;
        public ElementId BorderLeftLineStyleId { get; set; } = ElementId.InvalidElementId;
        public ElementId BorderRightLineStyleId { get; set; } = ElementId.InvalidElementId;
    }
}
