/*
 * Redraws a panel schedule view's header, body and summary sections into a view as text notes and
 * straight detail lines. Build must run first: it fills the section list and sets LayoutWidth and
 * DrawnHeight. Draw then stacks the sections downward from Origin, turns row and column sizes into
 * edge positions, and writes each merged block's text and four borders. Every element it creates
 * goes into InsertedElements. Text types are found or duplicated by a name built from the font,
 * size and style, and cached in textTypes; all paper sizes are multiplied by the view scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix.PanelScheduleMakerNS
{
    /// <summary>
    /// Draws a panel schedule view onto another view as text notes and detail lines: its header,
    /// body and summary sections stacked from Origin downward, each cell at its column and row
    /// place, with the cell's text, font and border styles. Paper sizes are scaled by the view's
    /// scale. Build measures, Draw creates the elements (inside a transaction).
    /// </summary>
    public class PanelScheduleMaker
    {
        readonly Document doc;
        readonly View view;
        readonly PanelScheduleView psv;
        /// <summary>
        /// Filled by Build and read by Draw; it keeps the Header, Body, Summary order.
        /// </summary>
        readonly List<PanelScheduleSectionLayout> sections = new List<PanelScheduleSectionLayout>();
        /// <summary>
        /// Maps a built type name to its text type id for the life of this object, so cells with
        /// the same style skip the document search.
        /// </summary>
        readonly Dictionary<string, ElementId> textTypes = new Dictionary<string, ElementId>();

        public XYZ Origin { get; set; } = XYZ.Zero;
        public double LayoutWidth { get; private set; }
        public double DrawnHeight { get; private set; }
        public List<Element> InsertedElements { get; } = new List<Element>();

        /// <summary>The template is the one the schedule view was made from; its layout is read through the view.</summary>
        public PanelScheduleMaker(Document doc, View view, PanelScheduleView psv, PanelScheduleTemplate template)
        {
            this.doc = doc;
            this.view = view;
            this.psv = psv;
        }

        /// <summary>
        /// A scale below 1 is treated as 1, so sizes never shrink to zero; at a scale of 48 every
        /// paper size is multiplied by 48.
        /// </summary>
        double Scale => Math.Max(1, view.Scale);

        public void Build()
        {
            sections.Clear();
            TableData data = psv.GetTableData();
            foreach (SectionType type in new[] { SectionType.Header, SectionType.Body, SectionType.Summary })
            {
                PanelScheduleSectionLayout layout = PanelScheduleSectionLayout.Read(data.GetSectionData(type), type);
                // Empty sections are dropped, so they add no width, height or elements.
                if (!layout.IsEmpty)
                    sections.Add(layout);
            }
            // Width is the widest section and height is the sum of all sections. For example,
            // paper heights of 0.5 and 0.7 at a scale of 10 give a DrawnHeight of 12.
            LayoutWidth = sections.Count == 0 ? 0 : sections.Max(s => s.TotalWidth) * Scale;
            DrawnHeight = sections.Sum(s => s.TotalHeight) * Scale;
        }

        public void Draw()
        {
            // Cleared so the list holds only the elements of this draw.
            InsertedElements.Clear();
            double yTop = Origin.Y;
            foreach (PanelScheduleSectionLayout s in sections)
            {
                // X edges grow rightward from Origin.X; y edges grow downward (sign -1) from the
                // current section top.
                var x = Edges(s.FirstColumn, s.LastColumn, c => s.ColumnWidths[c], Origin.X, 1);
                var y = Edges(s.FirstRow, s.LastRow, r => s.RowHeights[r], yTop, -1);
                // Only the origin cell of a merged block is drawn, and it spans the block, so
                // merged cells are not drawn twice.
                foreach (PanelScheduleCellDefinition cell in s.Cells.Values.Where(c => c.IsMergeOrigin))
                {
                    // The span is clamped to the last edge. Column 3 with a span of 4 in a section
                    // ending at column 5 gives min(7, 6) = 6, the right edge of column 5.
                    double left = x[cell.Column], right = x[Math.Min(cell.Column + cell.ColumnSpan, s.LastColumn + 1)];
                    double top = y[cell.Row], bottom = y[Math.Min(cell.Row + cell.RowSpan, s.LastRow + 1)];
                    AddText(cell, psv.GetCellText(s.SectionType, cell.Row, cell.Column), left, right, top, bottom);
                    AddLine(cell.BorderTopLineStyleId, left, top, right, top);
                    AddLine(cell.BorderBottomLineStyleId, left, bottom, right, bottom);
                    AddLine(cell.BorderLeftLineStyleId, left, top, left, bottom);
                    AddLine(cell.BorderRightLineStyleId, right, top, right, bottom);
                }
                // The next section starts at this section's bottom edge, so the sections stack
                // with no gap.
                yTop = y[s.LastRow + 1];
            }
        }

        /// <summary>Positions of the edges before each index and after the last, stepping by the scaled sizes.</summary>
        Dictionary<int, double> Edges(int first, int last, Func<int, double> size, double start, int sign)
        {
            // Keys are absolute indices from first to last + 1. For first 2, last 3, sizes 0.1 and
            // 0.2, start 10, sign -1 and scale 1, the result is {2: 10, 3: 9.9, 4: 9.7}.
            var edges = new Dictionary<int, double> { [first] = start };
            for (int i = first; i <= last; i++)
                edges[i + 1] = edges[i] + sign * size(i) * Scale;
            return edges;
        }

        void AddText(PanelScheduleCellDefinition cell, string text, double left, double right, double top, double bottom)
        {
            // Blank cells get no note, but Draw still draws their borders.
            if (string.IsNullOrEmpty(text))
                return;
            double height = cell.TextSize * Scale;
            TextNoteOptions options = new TextNoteOptions(TextType(cell));
            // Any alignment other than Center or Right keeps x at the left edge.
            double x = left;
            if (cell.HorizontalAlignment == HorizontalAlignmentStyle.Center)
            {
                options.HorizontalAlignment = HorizontalTextAlignment.Center;
                x = (left + right) / 2;
            }
            else if (cell.HorizontalAlignment == HorizontalAlignmentStyle.Right)
            {
                options.HorizontalAlignment = HorizontalTextAlignment.Right;
                x = right;
            }
            // The code treats y as the top of the text: Bottom raises it by one text height, and
            // middle centres it. With top 10, bottom 9.8 and height 0.1, middle gives 9.95, so the
            // text covers 9.95 to 9.85 around the centre at 9.9.
            double y = cell.VerticalAlignment == VerticalAlignmentStyle.Top ? top
                : cell.VerticalAlignment == VerticalAlignmentStyle.Bottom ? bottom + height
                : (top + bottom + height) / 2;
            InsertedElements.Add(TextNote.Create(doc, view.Id, new XYZ(x, y, 0), text, options));
        }

        void AddLine(ElementId styleId, double x1, double y1, double x2, double y2)
        {
            // A null or invalid style means the cell has no border on that side, so no line is
            // made.
            if (styleId == null || styleId == ElementId.InvalidElementId)
                return;
            DetailCurve line = doc.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x2, y2, 0)));
            // If the id is not a GraphicsStyle, the line is still drawn and kept, but with its
            // default style.
            if (doc.GetElement(styleId) is GraphicsStyle style)
                line.LineStyle = style;
            InsertedElements.Add(line);
        }

        /// <summary>A text type of the cell's font, size and style, made from the default text type when missing.</summary>
        ElementId TextType(PanelScheduleCellDefinition cell)
        {
            ElementId idDefault = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            // A size of zero or less uses the default text type unchanged.
            if (cell.TextSize <= 0)
                return idDefault;
            // Size is in feet, so the name shows inches: Arial at 0.0078125 ft in bold becomes
            // "Arial 0.094" Bold".
            string name = string.Format("{0} {1:0.###}\"{2}{3}{4}", cell.FontName, cell.TextSize * 12,
                cell.IsBold ? " Bold" : "", cell.IsItalic ? " Italic" : "", cell.IsUnderline ? " Underline" : "");
            if (textTypes.TryGetValue(name, out ElementId id))
                return id;
            // Types of the same name made by earlier runs are reused, so no duplicate is made.
            TextNoteType type = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault(t => t.Name == name);
            if (type == null)
            {
                // The new type is copied from the default text type; an empty font name keeps the
                // copied font.
                type = (TextNoteType)((TextNoteType)doc.GetElement(idDefault)).Duplicate(name);
                type.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(cell.TextSize);
                if (cell.FontName != "")
                    type.get_Parameter(BuiltInParameter.TEXT_FONT).Set(cell.FontName);
                type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD).Set(cell.IsBold ? 1 : 0);
                type.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC).Set(cell.IsItalic ? 1 : 0);
                type.get_Parameter(BuiltInParameter.TEXT_STYLE_UNDERLINE).Set(cell.IsUnderline ? 1 : 0);
            }
            textTypes[name] = type.Id;
            return type.Id;
        }
    }
}
