/*
 * View model behind the quality-control window. It exposes the model's rows and the selected row
 * for binding, starts with the first row selected, and routes the highlight command to an action
 * the window supplies. Export asks for a path and writes every row to .csv or .xlsx. It stores the
 * chosen path, and whether that path sat beside the project file, in the document info, so the
 * next export opens at the same place. The OK and Cancel commands only set DialogResult and raise
 * its change notification.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using ZallaNix.UIForm.Custom;
using System.Windows.Input;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System;
using System.Linq;
using System.Windows;

namespace ZallaNix.UIForm
{
    public class Quality_ControlViewModel : ViewModelBase
    {
        private Quality_ControlRow _selectedRow;
        private bool? _dialogResult = null;
        private ICommand _cmdOK;
        private ICommand _cmdCancel;

        public Quality_ControlViewModel(Quality_ControlModel _model, UIDocument uidoc)
        {
            Model = _model;
            Uidoc = uidoc;
            // With no rows, Selected_Row stays null, and the window's edit and highlight then
            // report that nothing is selected.
            if (Model.qc_rows.Count > 0)
            {
                Selected_Row = Model.qc_rows.First();
            }
            // Highlight_Device invokes HighlightAction, which the window assigns after this
            // constructor returns. The command works only once that has happened.
            this.Highlight_Click = new RelayCommand(Highlight_Device);
            this.Export_To_Excel_Click = new RelayCommand(Export_To_File);
        }
        private UIDocument Uidoc { get; set; }
        private Quality_ControlModel Model { get; set; }
        public System.Windows.Input.ICommand Export_To_Excel_Click { get; set; }
        /// <summary>
        /// Key names under which the document info stores export settings. Renaming them orphans
        /// values already saved in projects.
        /// </summary>
        private string InProjectFolderAtt { get { return "Is QC Export File In Project Folder";} }
        private string ExportFullFilePathAtt { get { return "QC Export Full File Path"; } }
        public void Export_To_File(object obj) 
        {
            // Get File Path
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            // The dialog defaults to the project's folder and file name. A saved path overrides
            // the name, and also the folder when the last export was outside the project folder.
            // Any exception here is swallowed, and the dialog opens with whatever was set before
            // it.
            try
            {
                DMElementInfo info_doc = ElementInfo.GetDocumentInfo(Uidoc.Document);
                string DirectoryPath = Uidoc.Document.PathName;
                string FilePath = info_doc.GetString(ExportFullFilePathAtt);
                sfd.InitialDirectory = System.IO.Path.GetDirectoryName(DirectoryPath);
                sfd.FileName = System.IO.Path.GetFileNameWithoutExtension(DirectoryPath);
                if (FilePath != "")
                {
                    // When the last export went to the project folder, the directory is not taken
                    // from the saved path, so the dialog follows the project if it moves.
                    if (!info_doc.GetBool(InProjectFolderAtt))
                    {
                        sfd.InitialDirectory = System.IO.Path.GetDirectoryName(FilePath);
                    }
                    sfd.FileName = System.IO.Path.GetFileNameWithoutExtension(FilePath);
                }
            }
            catch (Exception) { }
            // The order of the filter entries makes .xlsx the default type.
            sfd.Filter = "Excel Spreedsheet|*.xlsx|Comma Delimited|*.csv";
            sfd.RestoreDirectory = true;
            System.Windows.Forms.DialogResult dr = sfd.ShowDialog(new RevitWindowHandle(Uidoc.Application));
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                // Save file location in <documentinfo>
                bool InProjectFolder = System.IO.Path.GetDirectoryName(sfd.FileName) == System.IO.Path.GetDirectoryName(Uidoc.Document.PathName);
                // The folder check compares text; for example, exporting C:\Jobs\A\qc.csv for
                // project C:\Jobs\A\A.rvt stores true. The settings are committed before the file
                // is written, so they are kept even if writing fails.
                using (Transaction t = new Transaction(Uidoc.Document,"Saving file Loation"))
                {
                    t.Start();
                    DMElementInfo info_doc = ElementInfo.GetDocumentInfo(Uidoc.Document);
                    info_doc.SetBool(InProjectFolderAtt, InProjectFolder);
                    info_doc.SetString(ExportFullFilePathAtt, sfd.FileName);
                    info_doc.SaveDuringTransaction();
                    t.Commit();
                }
                // The comparison is case-sensitive, so only a lowercase .csv goes to the CSV
                // writer and anything else goes to the Excel writer.
                if (System.IO.Path.GetExtension(sfd.FileName) == ".csv")
                {
                    Export_To_File_CSV(sfd.FileName);
                }
                else
                {
                    Export_To_File_Excel(sfd.FileName);
                }
            }
        }
        private void Export_To_File_CSV(string filename) 
        {
            StringBuilder sb = new StringBuilder();
            // Header line with the six columns, in the order Export_List returns them.
            string initial_output = string.Format("{0},{1},{2},{3},{4},{5}",new string[]{"Object Id","DeviceType","Device","Property","Value","Comment"});
            sb.AppendLine(initial_output);
            foreach (var row in Model.qc_rows)
            {
                List<string> output_list = row.Export_List();
                // Device, Value and Comment are wrapped in quotes, so a comma inside them stays in
                // one field; for example, Value 3,4 is written as "3,4". The other three fields
                // are written bare.
                initial_output = string.Format("{0},{1},\"{2}\",{3},\"{4}\",\"{5}\"",new string[]{output_list[0],output_list[1],output_list[2],output_list[3],output_list[4],output_list[5] });
                sb.AppendLine(initial_output);
            }
            try
            {
                // Write errors such as a locked file are reported to the user in a message.
                System.IO.File.WriteAllText(filename, sb.ToString());
            }
            catch (Exception ex)
            {
                // A write failure, such as a locked file, is shown in a dialog instead of
                // propagating.
                TaskDialog.Show("Export", "The file could not be written: " + ex.Message);
            }
        }
        /// <summary>
        /// Writes one sheet with the header in row 0, then one row per qc_row, where cell i holds
        /// the i-th Export_List value. FileMode.Create overwrites an existing file.
        /// </summary>
        private void Export_To_File_Excel(string filename) 
        {
            // Build Excel Sheet
            NPOI.SS.UserModel.IWorkbook wb = new NPOI.XSSF.UserModel.XSSFWorkbook();

            // Create Summary Page
            NPOI.SS.UserModel.ISheet mySheet = wb.CreateSheet("2");

            // Create Initial Row
            int myRow = 0;
            int myCol = 0;
            NPOI.SS.UserModel.IRow rowDevice = mySheet.CreateRow(myRow);
            rowDevice.CreateCell(0).SetCellValue("Object Id");
            rowDevice.CreateCell(1).SetCellValue("DeviceType");
            rowDevice.CreateCell(2).SetCellValue("Device");
            rowDevice.CreateCell(3).SetCellValue("Property");
            rowDevice.CreateCell(4).SetCellValue("Value");
            rowDevice.CreateCell(5).SetCellValue("Comment");
            foreach (var row in Model.qc_rows)
            {
                myRow++;
                NPOI.SS.UserModel.IRow nowRow = mySheet.CreateRow(myRow);
                // myCol starts at -1 because it is incremented before each cell, so the first cell
                // lands in column 0.
                myCol = -1;
                foreach (var cell in row.Export_List())
                {
                    myCol++;
                    nowRow.CreateCell(myCol).SetCellValue(cell);
                }
            }

            using (System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                wb.Write(fs, false);
                fs.Close();
            }
        }

        public ICommand Highlight_Click { get; set; }
        public Action HighlightAction { get; set; }
        public void Highlight_Device(object obj) 
        {
            HighlightAction.Invoke();
        }
        public ICommand Edit_Click { get; set; }
        /// <summary>
        /// The setter replaces the model's collection and notifies, so a bound grid picks up the
        /// new list.
        /// </summary>
        public ParentObservableCollection<Quality_ControlRow> QC_Rows
        {
            get
            {
                return Model.qc_rows;
            }
            set
            {
                Model.qc_rows = value;
                RaisePropertyChanged("QC_Rows");
            }
        }

        public Quality_ControlRow Selected_Row
        {
            get
            {
                return _selectedRow;
            }
            set
            {
                _selectedRow = value;
                RaisePropertyChanged("Selected_Row");
            }
        }

        /// <summary>
        /// When this is true then the window closes with a result of true 
        /// </summary>
        public bool? DialogResult
        {
            // Setting this raises its change notification, which a binding can use to close the
            // window with this result.
            get
            {
                return _dialogResult;
            }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        /// <summary>
        /// Command executes when btnOK is clicked and sets the DialogResult to true
        /// </summary>
        public ICommand CmdOK
        {
            get
            {
                // The command is created on first access, and the same instance is returned
                // afterwards; CmdCancel works the same way.
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(
                        p => this.BtnOK()
                    );
                }
                return _cmdOK;
            }
        }
        private void BtnOK()
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// Command executes when btnCancel is clicked and sets the DialogResult to false
        /// </summary>
        public ICommand CmdCancel
        {
            get
            {
                if (_cmdCancel == null)
                {
                    _cmdCancel = new RelayCommand(
                        p => this.BtnCancel()
                    );
                }
                return _cmdCancel;
            }
        }
        private void BtnCancel()
        {
            this.DialogResult = false;
        }
    }
}
