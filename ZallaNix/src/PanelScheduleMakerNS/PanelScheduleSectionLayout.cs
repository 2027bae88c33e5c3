/*
 * Captures one panel schedule section from a Revit TableSectionData into plain dictionaries. Read
 * first copies the row and column bounds, then every column width and row height, then builds one
 * PanelScheduleCellDefinition per position with its cell type, parameter and category binding,
 * text, merge span and style. Each API read sits in its own try/catch, so a failing call leaves
 * that value at its default instead of aborting the capture. A null section yields a layout whose
 * bounds are all zero and whose Cells is empty, which IsEmpty reports as empty.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.PanelScheduleMakerNS
{
    /// <summary>
    /// Layout of one section (Header / Body / Summary) of a panel schedule —
    /// column and row geometry, plus every cell's definition. Read off a
    /// TableSectionData with GetColumnWidth / GetRowHeight / GetCellType /
    /// GetCellParamId / GetCellCategoryId / GetCellText / GetTableCellStyle /
    /// GetMergedCell.
    /// </summary>
    public class PanelScheduleSectionLayout
    {
        public SectionType SectionType { get; set; }

        public int FirstRow { get; set; }
        public int LastRow { get; set; }
        public int FirstColumn { get; set; }
        public int LastColumn { get; set; }

        /// <summary>Column widths in FEET, keyed by absolute column number.</summary>
        public Dictionary<int, double> ColumnWidths { get; } = new Dictionary<int, double>();

        /// <summary>Row heights in FEET, keyed by absolute row number.</summary>
        public Dictionary<int, double> RowHeights { get; } = new Dictionary<int, double>();

        /// <summary>
        /// Keyed by the section's absolute (row, col) numbers, with an entry for every position,
        /// including positions covered by a merge and not only merge origins.
        /// </summary>
        public Dictionary<(int row, int col), PanelScheduleCellDefinition> Cells { get; }
            = new Dictionary<(int, int), PanelScheduleCellDefinition>();

        /// <summary>True when the section has no rows or no columns (e.g. no Summary).</summary>
        public bool IsEmpty => LastRow < FirstRow || LastColumn < FirstColumn || Cells.Count == 0;

        /// <summary>
        /// Sums every stored width, including the zeros stored where GetColumnWidth threw.
        /// </summary>
        public double TotalWidth => ColumnWidths.Values.Sum();
        public double TotalHeight => RowHeights.Values.Sum();

        // --- Reading -----------------------------------------------------

        /// <summary>
        /// 96 text-size units per inch.
        /// </summary>
        private const double TextSizeUnitsPerInch = 96.0;
        private const double InchesPerFoot = 12.0;

        /// <summary>Capture a section's geometry and cell definitions.</summary>
        public static PanelScheduleSectionLayout Read(TableSectionData section, SectionType sectionType)
        {
            var layout = new PanelScheduleSectionLayout { SectionType = sectionType };
            if (section == null) return layout;

            layout.FirstRow = section.FirstRowNumber;
            layout.LastRow = section.LastRowNumber;
            layout.FirstColumn = section.FirstColumnNumber;
            layout.LastColumn = section.LastColumnNumber;

            // Widths and heights default to 0 when the read throws, so each column and row in
            // range still gets an entry.
            for (int c = layout.FirstColumn; c <= layout.LastColumn; c++)
            {
                double width = 0;
                try { width = section.GetColumnWidth(c); } catch { }
                layout.ColumnWidths[c] = width;
            }
            for (int r = layout.FirstRow; r <= layout.LastRow; r++)
            {
                double height = 0;
                try { height = section.GetRowHeight(r); } catch { }
                layout.RowHeights[r] = height;
            }

            for (int r = layout.FirstRow; r <= layout.LastRow; r++)
            {
                for (int c = layout.FirstColumn; c <= layout.LastColumn; c++)
                {
                    var cell = new PanelScheduleCellDefinition
                    {
                        SectionType = sectionType,
                        Row = r,
                        Column = c
                    };

                    try
                    {
                        cell.CellType = section.GetCellType(r, c);
                        // The ?? fallbacks keep the InvalidElementId and empty-string defaults, so
                        // IsParameterBased and text consumers never see null.
                        cell.ParamId = section.GetCellParamId(r, c) ?? ElementId.InvalidElementId;
                        cell.CategoryId = section.GetCellCategoryId(r, c) ?? ElementId.InvalidElementId;
                        cell.TemplateText = section.GetCellText(r, c) ?? "";
                    }
                    catch { }

                    // Merge geometry.
                    try
                    {
                        // Example: a merge with Top=2, Left=1, Bottom=3, Right=4 read at (2,1)
                        // gives IsMergeOrigin true, RowSpan 2 and ColumnSpan 4. Read at (3,2), it
                        // gives the same spans with IsMergeOrigin false. A null result keeps the
                        // defaults true, 1 and 1.
                        TableMergedCell merged = section.GetMergedCell(r, c);
                        if (merged != null)
                        {
                            cell.IsMergeOrigin = merged.Top == r && merged.Left == c;
                            cell.RowSpan = merged.Bottom - merged.Top + 1;
                            cell.ColumnSpan = merged.Right - merged.Left + 1;
                        }
                    }
                    catch { }

                    // Style reading swallows its own failures, so a bad style never drops the cell
                    // from Cells.
                    PopulateStyle(cell, section, r, c);

                    layout.Cells[(r, c)] = cell;
                }
            }

            return layout;
        }

        private static void PopulateStyle(PanelScheduleCellDefinition cell, TableSectionData section, int r, int c)
        {
            // A throwing or null style leaves the cell with an empty font name, zero text size,
            // Left/Middle alignment and InvalidElementId borders.
            TableCellStyle style = null;
            try { style = section.GetTableCellStyle(r, c); }
            catch { }

            if (style == null) return;

            // Example: a TextSize of 96 becomes 96 / 96 / 12 ≈ 0.0833 feet, which is one inch.
            // Because one try covers the whole block, an exception on any property skips every
            // assignment after it.
            try
            {
                // TextSize is in 96 units per inch, not feet — convert.
                cell.TextSize = style.TextSize / TextSizeUnitsPerInch / InchesPerFoot;
                cell.FontName = style.FontName ?? "";

                cell.IsBold = style.IsFontBold;
                cell.IsItalic = style.IsFontItalic;
                cell.IsUnderline = style.IsFontUnderline;

                cell.HorizontalAlignment = style.FontHorizontalAlignment;
                cell.VerticalAlignment = style.FontVerticalAlignment;

                cell.BorderTopLineStyleId = style.BorderTopLineStyle ?? ElementId.InvalidElementId;
                cell.BorderBottomLineStyleId = style.BorderBottomLineStyle ?? ElementId.InvalidElementId;
                cell.BorderLeftLineStyleId = style.BorderLeftLineStyle ?? ElementId.InvalidElementId;
                cell.BorderRightLineStyleId = style.BorderRightLineStyle ?? ElementId.InvalidElementId;
            }
            catch { }
        }
    }
}
