// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A panel's schedule view: its panel and template. Which cells a slot takes is laid out by Revit.</summary>
    public class PanelScheduleView : TableView
    {
        private readonly ElementId templateId;

        private PanelScheduleView(Document document, ElementId templateId, ElementId panelId) : base(document, ViewType.PanelSchedule)
        {
            this.templateId = templateId;
            TargetId = panelId;
        }

        public static PanelScheduleView CreateInstanceView(Document document, ElementId templateId, ElementId panelId) =>
            new PanelScheduleView(document, templateId, panelId);

        /// <summary>
        /// Throws in this stub, whereas Revit creates the view from the panel's default template.
        /// </summary>
        public static PanelScheduleView CreateInstanceView(Document document, ElementId panelId) =>
            throw new NotSupportedException("PanelScheduleView.CreateInstanceView (the panel's default template)");

        public ElementId TargetId { get; }

        public ElementId GetPanel() => TargetId;

        public ElementId GetTemplate() => templateId;

        public bool IsPanelScheduleTemplate() => false;

        /// <summary>
        /// These slot and cell methods all throw in this stub, while Revit answers them from the
        /// schedule's layout.
        /// </summary>
        public void GetCellsBySlotNumber(int slotNumber, ref IList<int> columnNumbers, ref IList<int> rowNumbers) =>
            throw new NotSupportedException("PanelScheduleView.GetCellsBySlotNumber");

        public ElementId GetCircuitIdByCell(int column, int row) => throw new NotSupportedException("PanelScheduleView.GetCircuitIdByCell");

        public bool IsSlotLocked(int column, int row) => throw new NotSupportedException("PanelScheduleView.IsSlotLocked");

        public bool CanMoveSlotTo(int fromColumn, int fromRow, int toColumn, int toRow) =>
            throw new NotSupportedException("PanelScheduleView.CanMoveSlotTo");

        public void MoveSlotTo(int fromColumn, int fromRow, int toColumn, int toRow) =>
            throw new NotSupportedException("PanelScheduleView.MoveSlotTo");

        public void AddSpare(int column, int row) => throw new NotSupportedException("PanelScheduleView.AddSpare");

        public void AddSpace(int column, int row) => throw new NotSupportedException("PanelScheduleView.AddSpace");
    }
}
