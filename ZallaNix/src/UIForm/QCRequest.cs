/*
 * Request that the modeless quality-control window queues on the external event handler. Execute
 * acts only on EditPanel, by calling DoEdit on the selected row, and does nothing for any other
 * id.
 */
using Autodesk.Revit.UI;
using ZallaNix.Utilities;

namespace ZallaNix.UIForm
{
    public class QCRequest : IDMRequest
    {
        public QCRequestId RequestID { get; set; }
        public Quality_ControlRow SelectedRow { get; set; }
        public UIDocument Uidoc { get; set; }

        public void Execute()
        {
            switch (RequestID)
            {
                case QCRequestId.None:
                    return;
                case QCRequestId.EditPanel:
                    SelectedRow.DoEdit();
                    break;
            }
        }

        public enum QCRequestId
        {
            None = 0,
            EditPanel = 1,
            HighlightPanel = 2,
        }
    }
}
