/*
 * Backs a dialog that pairs a curve file on disk with a text label. AddCustomCurveModel stores the
 * path and the label and derives the file name and folder from the path. AddCustomCurveViewModel
 * exposes these to bindings, opens a file picker and a note editor through RelayCommands, and can
 * fill the label from the first lines of the chosen file. Okay checks that the file exists and
 * that the label is not empty before it calls CloseAction, so the owning view must assign
 * CloseAction before the OK command can run.
 */
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Linq;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Plain data holder; FilePath and Label start as empty strings, so the derived properties and
    /// the label length checks work before anything is assigned.
    /// </summary>
    public class AddCustomCurveModel
    {
        private string fullFilePath;
        public AddCustomCurveModel() : base()
        {
            FilePath = "";
            Label = "";
        }
        /// <summary>
        /// the full filepath
        /// </summary>
        public string FilePath
        {
            get
            {
                return fullFilePath;
            }
            set { fullFilePath = value; }
        }
        public string FileName
        {
            get
            {
                // An empty path gives an empty name without calling Path; otherwise the last
                // segment is returned, so \data\a.dbc gives a.dbc.
                if (fullFilePath == "") return "";
                else return Path.GetFileName(fullFilePath);
            }
        }
        public string FileDirectory
        {
            get
            {
                // Uses the same empty guard; for \data\a.dbc this returns \data.
                if (fullFilePath == "") return "";
                else return Path.GetDirectoryName(fullFilePath);
            }
        }
        public string Label { get; set; }
    }

    public class AddCustomCurveViewModel : ViewModelBase
    {
        #region fields
        private ICommand editLabelCommand;
        private ICommand selectCurveFileCommand;
        private ICommand okCommand;
        private bool isLabelEnabled = false;
        /// <summary>
        /// Focus is first requested for the label box and not for the file path box.
        /// </summary>
        private bool isFileLabelFocused = true;
        private bool isCurveFilePathFocused = false;
        #endregion
        /// <summary>
        /// Wires the three commands to the private handlers. The model object is shared, so changes
        /// made here are visible to whoever created it.
        /// </summary>
        public AddCustomCurveViewModel(AddCustomCurveModel _model, UIDocument _uidoc)
        {
            Model = _model;
            this.Uidoc = _uidoc;
            this.EditLabel_Click = new RelayCommand(this.EditLabel);
            this.SelectCurveFile_Click = new RelayCommand(this.SelectCurveFile);
            this.OK_Click = new RelayCommand(this.Okay);
        }
        public AddCustomCurveModel Model { get; set; }

        public UIDocument Uidoc { get; set; }
        public string DialogTitle { get; set; }
        #region boolean properties
        public bool IsFileLabelFocused
        {
            get { return isFileLabelFocused; }
            // Assigning the value the flag already holds first pushes false and then the value
            // again. A focus binding therefore still sees a change from false to true and can move
            // focus back to the box when the flag was already true.
            set
            {
                if (isFileLabelFocused == value)
                {
                    isFileLabelFocused = false;
                    RaisePropertyChanged("IsFileLabelFocused");
                }
                isFileLabelFocused = value;
                RaisePropertyChanged("IsFileLabelFocused");
            }
        }
        public bool IsCurveFilePathFocused
        {
            get { return isCurveFilePathFocused; }
            // Uses the same re-raise pattern as IsFileLabelFocused; Okay sets it when the file is
            // missing.
            set
            {
                if (isCurveFilePathFocused == value)
                {
                    isCurveFilePathFocused = false;
                    RaisePropertyChanged("IsCurveFilePathFocused");
                }
                isCurveFilePathFocused = value;
                RaisePropertyChanged("IsCurveFilePathFocused");
            }
        }
        #endregion
        /// <summary>
        /// Set by the view; Okay invokes it once validation passes.
        /// </summary>
        public Action CloseAction { get; set; }
        public ICommand OK_Click
        {
            get => okCommand;
            set { okCommand = value; }
        }
        public string FileLabel
        {
            // A label longer than 75 characters or spanning several lines is shown shortened: its
            // first line loses its last character, is cut to 75 characters and gets "..."
            // appended. The getter also sets IsLabelEnabled, which turns off direct typing, so
            // such a label can be changed only through the edit dialog. A short single-line label
            // is returned whole and stays editable.
            get
            {
                if (Model.Label.Length > 75 || Model.Label.Contains("\n"))
                {
                    IsLabelEnabled = false;
                    string[] lablines = Model.Label.Split('\n');
                    string lab = lablines[0].Substring(0, lablines[0].Length - 1);
                    if (lab.Length > 75)
                    {
                        lab = lab.Substring(0, 75);
                    }
                    return lab + "...";
                }
                else
                {
                    IsLabelEnabled = true;
                    return Model.Label;
                }
            }
            // Writes straight to the model without raising a change, so callers raise FileLabel
            // themselves, as EditLabel and SelectCurveFile do.
            set
            {
                Model.Label = value;
            }
        }
        public ICommand EditLabel_Click
        {
            get => editLabelCommand;
            set { editLabelCommand = value; }
        }
        public ICommand SelectCurveFile_Click
        {
            get => selectCurveFileCommand;
            set { selectCurveFileCommand = value; }
        }
        #region properties
        /// <summary>
        /// enables/disables the label reader
        /// </summary>
        public bool IsLabelEnabled
        {
            get { return isLabelEnabled; }
            set
            {
                isLabelEnabled = value;
                RaisePropertyChanged("IsLabelEnabled");
            }
        }
        /// <summary>
        /// Reads and writes the model's path directly; the change notification lets the path box
        /// refresh when the file picker fills it in.
        /// </summary>
        public string CurveFilePath
        {
            get { return Model.FilePath; }
            set
            {
                Model.FilePath = value;
                RaisePropertyChanged("CurveFilePath");
            }
        }
        #endregion
        #region methods
        /// <summary>
        /// Opens the note editor modally, seeded with the current label, and then takes whatever
        /// Note holds when the dialog returns. Raising FileLabel runs its getter again, which
        /// recomputes the shortened text and the enabled state.
        /// </summary>
        private void EditLabel(object obj)
        {
            EditNoteModel editModel = new EditNoteModel()
            {
                Note = Model.Label
            };
            EditNoteViewModel viewModel = new EditNoteViewModel(editModel);
            EditNoteView editView = new EditNoteView(viewModel);
            editView.ShowDialog();
            FileLabel = editModel.Note;
            RaisePropertyChanged("FileLabel");
        }
        private void SelectCurveFile(object obj)
        {
            Document _doc = Uidoc.Document;
            System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();
            fileDialog.Title = "Select curve file";
            try
            {
                // Starts in a folder derived from the document; any failure here is ignored, and
                // the dialog keeps its default folder.
                fileDialog.InitialDirectory = DMUtil.GetDirectoryPath(_doc) + "\\";
            }
            catch (Exception)
            {
            }
            fileDialog.Filter = "DBC Files|*.dbc";
            fileDialog.RestoreDirectory = true;
            if (fileDialog.ShowDialog(new RevitWindowHandle(Uidoc.Application)) == System.Windows.Forms.DialogResult.OK)
            {
                CurveFilePath = fileDialog.FileName;
                // An empty label is replaced without asking; otherwise a task dialog decides, and
                // only result 1 counts as overwrite.
                bool overwrite = false;
                if (Model.Label == "")
                {
                    overwrite = true;
                }
                else
                {
                    int taskDialogResult = DMUtil.DoTaskDialog("Custom Curve Label", "Overwrite label with default label value?", "Yes, overwrite the label", "No, use the default label value", 2, false);
                    overwrite = (taskDialogResult == 1);
                }
                if (overwrite)
                {
                    // A failure while reading is swallowed, and the old label stays in place.
                    try
                    {
                        using (StreamReader reader = new StreamReader(CurveFilePath))
                        {
                            String inputLine;
                            string newLabel = "";
                            // The label is every line up to the end of the file or up to the first
                            // line equal to <NEXTCURVE>, joined with newlines; a file with the
                            // lines A, B, <NEXTCURVE>, C gives A\nB.
                            while ((inputLine = reader.ReadLine()) != null && inputLine != "<NEXTCURVE>")
                            {
                                if (newLabel == "")
                                {
                                    newLabel = inputLine;
                                }
                                else
                                {
                                    newLabel = newLabel + "\n" + inputLine;
                                }
                            }

                            FileLabel = newLabel;
                            RaisePropertyChanged("FileLabel");
                            reader.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The checks run in order, so a missing file is reported before an empty label and only
        /// one message appears. FileLabel is the display form, so a long label still counts as
        /// given.
        /// </summary>
        public void Okay(object ojb)
        {

            if (!File.Exists(CurveFilePath))
            {
                DMUtil.MessageBox("The selected time current curve file cannot be found.");
                IsCurveFilePathFocused = true;
            }
            else if (FileLabel == "")
            {
                DMUtil.MessageBox("No time current curve label given");
                IsFileLabelFocused = true;
            }
            else
                CloseAction();
        }
        #endregion
    }
}
