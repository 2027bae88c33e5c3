// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A view shown as a table; its rows are computed by Revit from the model.</summary>
    public abstract class TableView : View
    {
        protected TableView(Document document, ViewType viewType) : base(document, viewType)
        {
        }

        public TableData GetTableData() => throw new NotSupportedException(GetType().Name + ".GetTableData");

        public string GetCellText(SectionType sectionType, int row, int column) => throw new NotSupportedException(GetType().Name + ".GetCellText");
    }
}
