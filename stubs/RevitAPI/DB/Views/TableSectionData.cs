// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A grid of cells numbered from 0: each cell holds its text, its type, the parameter and
    /// category it shows, and its style; rows have heights, columns widths, and merges join cells.
    /// </summary>
    public class TableSectionData
    {
        private sealed class Cell
        {
            public string Text = "";
            public CellType Type = CellType.Text;
            public ElementId ParamId, CategoryId;
            public TableCellStyle Style = new TableCellStyle();
        }

        private readonly List<List<Cell>> rows = new List<List<Cell>>();
        private readonly List<double> rowHeights = new List<double>();
        private readonly List<double> columnWidths = new List<double>();
        private readonly List<TableMergedCell> merges = new List<TableMergedCell>();

        public int FirstRowNumber => 0;
        public int LastRowNumber => rows.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => columnWidths.Count - 1;

        private Cell At(int row, int column)
        {
            if (row < 0 || row >= rows.Count || column < 0 || column >= columnWidths.Count)
                throw new Exceptions.ArgumentException("The cell (" + row + ", " + column + ") is outside the section.", nameof(row));
            return rows[row][column];
        }

        /// <summary>A copy of the section, cell by cell.</summary>
        internal TableSectionData Copy()
        {
            var copy = new TableSectionData();
            foreach (var r in rows)
                copy.rows.Add(r.Select(c => new Cell { Text = c.Text, Type = c.Type, ParamId = c.ParamId, CategoryId = c.CategoryId, Style = c.Style.Copy() }).ToList());
            copy.rowHeights.AddRange(rowHeights);
            copy.columnWidths.AddRange(columnWidths);
            copy.merges.AddRange(merges.Select(m => new TableMergedCell(m.Top, m.Left, m.Bottom, m.Right)));
            return copy;
        }

        // ---------- rows and columns ----------

        public bool CanInsertRow(int row) => row >= 0 && row <= rows.Count;
        public bool CanInsertColumn(int column) => column >= 0 && column <= columnWidths.Count;
        public bool CanRemoveRow(int row) => row >= 0 && row < rows.Count;
        public bool CanRemoveColumn(int column) => column >= 0 && column < columnWidths.Count;

        /// <summary>
        /// Neither this nor any other change to the section checks for an open transaction, unlike
        /// Revit, which throws when a table is changed outside one.
        /// </summary>
        public void InsertRow(int row)
        {
            if (!CanInsertRow(row)) throw new Exceptions.ArgumentException("No row " + row + " here.", nameof(row));
            rows.Insert(row, columnWidths.Select(_ => new Cell()).ToList());
            rowHeights.Insert(row, 0);
            Shift(row, 1, true);
        }

        public void InsertColumn(int column)
        {
            if (!CanInsertColumn(column)) throw new Exceptions.ArgumentException("No column " + column + " here.", nameof(column));
            foreach (var r in rows) r.Insert(column, new Cell());
            columnWidths.Insert(column, 0);
            Shift(column, 1, false);
        }

        public void RemoveRow(int row)
        {
            if (!CanRemoveRow(row)) throw new Exceptions.ArgumentException("No row " + row + " here.", nameof(row));
            rows.RemoveAt(row);
            rowHeights.RemoveAt(row);
            Shift(row, -1, true);
        }

        public void RemoveColumn(int column)
        {
            if (!CanRemoveColumn(column)) throw new Exceptions.ArgumentException("No column " + column + " here.", nameof(column));
            foreach (var r in rows) r.RemoveAt(column);
            columnWidths.RemoveAt(column);
            Shift(column, -1, false);
        }

        /// <summary>Moves the merges past an inserted (by 1) or removed (by -1) row or column; a merge left empty goes.</summary>
        private void Shift(int at, int by, bool isRow)
        {
            foreach (var m in merges)
            {
                (int lo, int hi) = isRow ? (m.Top, m.Bottom) : (m.Left, m.Right);
                if (lo > at || (by > 0 && lo == at)) { lo += by; hi += by; }
                else if (hi >= at) hi += by;
                if (isRow) (m.Top, m.Bottom) = (lo, hi);
                else (m.Left, m.Right) = (lo, hi);
            }
            merges.RemoveAll(m => m.Bottom < m.Top || m.Right < m.Left);
        }

        public double GetRowHeight(int row) => rowHeights[row];
        public void SetRowHeight(int row, double height) => rowHeights[row] = height;
        public double GetColumnWidth(int column) => columnWidths[column];
        public void SetColumnWidth(int column, double width) => columnWidths[column] = width;

        // ---------- cells ----------

        public string GetCellText(int row, int column) => At(row, column).Text;
        public void SetCellText(int row, int column, string text) => At(row, column).Text = text ?? "";
        public CellType GetCellType(int row, int column) => At(row, column).Type;

        /// <summary>A text cell shows no parameter.</summary>
        public void SetCellType(int row, int column, CellType type)
        {
            var cell = At(row, column);
            cell.Type = type;
            if (type == CellType.Text) cell.ParamId = cell.CategoryId = null;
        }

        public ElementId GetCellParamId(int row, int column) => At(row, column).ParamId;
        public ElementId GetCellCategoryId(int row, int column) => At(row, column).CategoryId;

        public void SetCellParamIdAndCategoryId(int row, int column, ElementId paramId, ElementId categoryId)
        {
            var cell = At(row, column);
            cell.Type = CellType.Parameter;
            cell.ParamId = paramId;
            cell.CategoryId = categoryId;
        }

        /// <summary>Binds every cell of the column.</summary>
        public void SetCellParamIdAndCategoryId(int column, ElementId paramId, ElementId categoryId)
        {
            for (int r = 0; r < rows.Count; r++) SetCellParamIdAndCategoryId(r, column, paramId, categoryId);
        }

        /// <summary>Which parameters a cell may show is Revit's knowledge.</summary>
        public bool IsAcceptableParamIdAndCategoryId(int column, ElementId paramId, ElementId categoryId) =>
            throw new NotSupportedException("TableSectionData.IsAcceptableParamIdAndCategoryId");

        public TableCellStyle GetTableCellStyle(int row, int column) => At(row, column).Style.Copy();
        public void SetCellStyle(int row, int column, TableCellStyle style) => At(row, column).Style = style.Copy();

        // ---------- merges ----------

        /// <summary>The merge that covers the cell, or the cell alone.</summary>
        public TableMergedCell GetMergedCell(int row, int column)
        {
            At(row, column);
            var m = merges.FirstOrDefault(x => x.Top <= row && row <= x.Bottom && x.Left <= column && column <= x.Right);
            return m == null ? new TableMergedCell(row, column, row, column) : new TableMergedCell(m.Top, m.Left, m.Bottom, m.Right);
        }

        public void MergeCells(TableMergedCell mergedCell)
        {
            At(mergedCell.Top, mergedCell.Left);
            At(mergedCell.Bottom, mergedCell.Right);
            merges.RemoveAll(x => x.Top <= mergedCell.Bottom && mergedCell.Top <= x.Bottom && x.Left <= mergedCell.Right && mergedCell.Left <= x.Right);
            if (mergedCell.Bottom > mergedCell.Top || mergedCell.Right > mergedCell.Left)
                merges.Add(new TableMergedCell(mergedCell.Top, mergedCell.Left, mergedCell.Bottom, mergedCell.Right));
        }

        /// <summary>Replaces the merge that starts at the cell.</summary>
        public void SetMergedCell(int row, int column, TableMergedCell mergedCell)
        {
            merges.RemoveAll(x => x.Top == row && x.Left == column);
            MergeCells(mergedCell);
        }
    }
}
