/*
 * Gathers the quality-control rows for a project. Quality_ControlModel creates a QC_Project, then
 * shows a modal progress bar whose DoWork builds the panel, branch circuit and instance lists in
 * that order. Afterwards it copies the built lists into one observable collection for the grid.
 * QC_Project holds the document, wire ampacity table and conductor options that the builders read.
 * The first time a document is seen, QC_Project marks the editable family instances and the
 * document itself with the eligibility flag, inside one transaction group.
 */
using Autodesk.Revit.UI;
using ZallaNix.UIForm.Custom;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using ZallaNix.UIForm.Quality_Control_Fields;
using static ZallaNix.UIForm.Quality_Control_Fields.Instance_Fields;
using System.Windows.Controls;
using Newtonsoft.Json;
using static ZallaNix.UIForm.Quality_ControlRow;
using static ZallaNix.OneLineDiagram;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using static ZallaNix.UIForm.Quality_Control_Fields.Panel_Fields;
using static ZallaNix.UIForm.Quality_Control_Fields.Branch_Circuit_Fields;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB.Electrical;
using System.Windows.Interop;
using System.Runtime;

namespace ZallaNix.UIForm
{
    public class Quality_ControlModel
    {
        public Quality_ControlModel(UIDocument uidoc, string commandName) 
        {
            Project = new QC_Project(uidoc, commandName);
            progressBar = new DMProgressBar("Building Override List for Review", DoWork, Project);
            progressBar.ShowDialog();
            // After a cancel, qc_rows stays null, and callers rely on IsCanceled before touching
            // it.
            if (IsCanceled) { return; }
            qc_rows = new ParentObservableCollection<Quality_ControlRow>();
            // A builder may leave its list null, and such lists are skipped. The order of adding
            // here (panels, then circuits, then instances) is the row order in the grid and in
            // exports.
            if (QC_Panel.Fields_List != null)
            {
                QC_Panel.Fields_List.ForEach(u => qc_rows.Add(u));
            }
            if (QC_Branch_Circuit.Fields_List != null)
            {
                QC_Branch_Circuit.Fields_List.ForEach(u => qc_rows.Add(u));
            }
            if (QC_Instance.Fields_List != null)
            {
                QC_Instance.Fields_List.ForEach(u => qc_rows.Add(u));
            }
        }

        void DoWork(DMProgressBar asyncBar, object obj)
        {
            QC_Project _project = obj as QC_Project;
            // Cancel is honoured only at these points between stages. A cancel stops the following
            // stages from starting.
            if (asyncBar.Cancel) return;
            QC_Panel.BuildList(asyncBar, _project);
            if (asyncBar.Cancel) return;
            QC_Branch_Circuit.BuildList(asyncBar, _project);
            if (asyncBar.Cancel) return;
            QC_Instance.BuildList(asyncBar, _project);
        }

        DMProgressBar progressBar { get; set; }
        public bool IsCanceled { get { return progressBar.Cancel; } }
        QC_Project Project { get; set; }
        public ParentObservableCollection<Quality_ControlRow> qc_rows { get; set; }
    }
    public sealed class QC_Project
    {

        public QC_Project(UIDocument uidoc, string commandName) 
        {
            Uidoc = uidoc;
            Doc = uidoc.Document;
            tblWireAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(Doc));
            Conductor_Options = new ConductorOptions(Doc, true);

            OneLineDiagram.FeederGraphics.Load(Doc);
            InfoDoc = ElementInfo.GetDocumentInfo(Doc);
            // The document-level flag records that the eligibility pass has already run, so the
            // pass happens once per document and not each time the window opens.
            if (!InfoDoc.GetBool(QC_Instance.EligibilityString))
            {
                this.UpdateProjectObjects(commandName);
            }
        }
        void UpdateProjectObjects(string commandName) 
        {
            // Assimilate merges the two transactions into a single undo entry named after the
            // command.
            using (TransactionGroup tg = new TransactionGroup(Doc, commandName))
            {
                tg.Start();
                using (Transaction t = new Transaction(Doc,"trans")) 
                {
                    t.Start();
                    List<FamilyInstance> fi_list = QC_Instance.GetProjectFamilyInstances(Doc, false);
                    foreach (var fi in fi_list)
                    {
                        // Instances that IsEditable rejects are skipped and stay unmarked.
                        if (!fi.IsEditable()) { continue; }
                        DMElementInfo info_fi = ElementInfo.GetFamilyInstanceInfo(fi);
                        info_fi.SetBool(QC_Instance.EligibilityString, true);
                        info_fi.SaveDuringTransaction();
                    }
                    t.Commit();
                }
                // The document flag is written in its own transaction after the instance
                // transaction has committed. The pass is therefore recorded as done only once the
                // instances are marked.
                using (Transaction t = new Transaction(Doc, "trans"))
                {
                    t.Start();
                    DMElementInfo info_doc = ElementInfo.GetDocumentInfo(Doc);
                    info_doc.SetBool(QC_Instance.EligibilityString, true);
                    info_doc.SaveDuringTransaction();
                    t.Commit();
                }
                tg.Assimilate();
            }
        }
        public DMElementInfo InfoDoc { get; set; }
        public UIDocument Uidoc { get; set; }
        public Document Doc { get; set; }
        public DMTable tblWireAmpacity { get; set; }
        public ConductorOptions Conductor_Options { get; set; }
    }
}
