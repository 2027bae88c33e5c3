/*
 * Backs a dialog for attaching a custom curve file and its label to an AddCustomCurveModel. Three
 * RelayCommands route the button clicks: one edits the label in a separate note dialog, one picks
 * a .dbc file and can fill the label from the file's header lines, and one checks both values
 * before calling CloseAction. The label and the path live only in the model, and FileLabel shows a
 * shortened form of the label that it works out each time it is read. The view must assign
 * CloseAction before OK can succeed.
 */
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class AddCustomCurveViewModel : ViewModelBase
    {
        private ICommand editLabelCommand;
        private ICommand selectCurveFileCommand;
        private ICommand okCommand;
        private bool isLabelEnabled;
        /// <summary>
        /// Starts true, so the label field has focus when the view first binds.
        /// </summary>
        private bool isFileLabelFocused = true;
        private bool isCurveFilePathFocused = false;


        public AddCustomCurveViewModel(AddCustomCurveModel _model, UIDocument _uidoc)
        {
            this.Model = _model;
            this.Uidoc = _uidoc;

            this.EditLabel_Click = new RelayCommand(EditLabel);
            this.SelectCurveFile_Click = new RelayCommand(SelectCurveFile);
            this.OK_Click = new RelayCommand(Okay);
        }

        public AddCustomCurveModel Model { get; set; }
        public UIDocument Uidoc { get; set; }
        public string DialogTitle { get; set; }

        /// <summary>
        /// Setting the same value first sets false and raises a notification, then sets the value
        /// and raises again, so a binding sees a change even when focus is requested twice in a
        /// row; Okay uses this to move focus back to a field after each failed check.
        /// </summary>
        public bool IsFileLabelFocused { get { return isFileLabelFocused; } set { if (isFileLabelFocused == value) { isFileLabelFocused = false; RaisePropertyChanged("IsFileLabelFocused"); } isFileLabelFocused = value; RaisePropertyChanged("IsFileLabelFocused"); } } 
        public bool IsCurveFilePathFocused { get { return isCurveFilePathFocused; } set { if (isCurveFilePathFocused == value) { isCurveFilePathFocused = false; RaisePropertyChanged("IsCurveFilePathFocused"); } isCurveFilePathFocused = value; RaisePropertyChanged("IsCurveFilePathFocused"); } }

        /// <summary>
        /// Okay calls this once both of its checks pass; nothing here assigns it, so the view must
        /// set it before the first successful OK.
        /// </summary>
        public Action CloseAction { get; set; }

        public ICommand OK_Click { get { return okCommand; } set { okCommand = value; } }

        /// <summary>
        /// Reading returns a display form of Model.Label: a label longer than 75 characters or
        /// containing a newline is cut to its first line, minus that line's last character, then to
        /// at most 75 characters, with "..." added. For example "Main\r\nSecond" shows as
        /// "Main...", and an 80-character single line shows its first 75 characters plus "...".
        /// Writing stores the value unchanged and raises no notification, so callers raise
        /// FileLabel themselves.
        /// </summary>
        public string FileLabel
        {
            get
            {
                if(Model.Label.Length > 75 || Model.Label.Contains('\n'))
                {
                    // Reading has a side effect: IsLabelEnabled turns false for a shortened label
                    // and true otherwise, raising its notification on every read.
                    IsLabelEnabled = false;
                    string[] lines = Model.Label.Split('\n');
                    string firstLine = lines[0].Substring(0, lines[0].Length-1);
                    if (firstLine.Length > 75)
                    {
                        firstLine = firstLine.Substring(0, 75);
                    }
                    return firstLine + "...";
                }
                else
                {
                    IsLabelEnabled = true;
                    return Model.Label;
                }
            }
            set
            {
                Model.Label = value;
            }
        }

        public ICommand EditLabel_Click { get { return editLabelCommand; } set { editLabelCommand = value; } }
        public ICommand SelectCurveFile_Click { get { return selectCurveFileCommand; } set { selectCurveFileCommand = value; } }

        public bool IsLabelEnabled { get => isLabelEnabled; set { isLabelEnabled = value; RaisePropertyChanged("IsLabelEnabled"); } }
        public string CurveFilePath { get => Model.FilePath; set { Model.FilePath = value; RaisePropertyChanged("CurveFilePath"); } }


        /// <summary>
        /// Copies the full Model.Label, not the shortened FileLabel, into an EditNoteModel and
        /// shows the note editor modally. It then writes back whatever Note holds after the editor
        /// closes and raises FileLabel, because the setter does not notify.
        /// </summary>
        private void EditLabel(object obj)
        {
            EditNoteModel eNote = new EditNoteModel();
            eNote.Note = Model.Label;

            EditNoteViewModel noteModel = new EditNoteViewModel(eNote);
            EditNoteView noteForm = new EditNoteView(noteModel);
            noteForm.ShowDialog();

            FileLabel = eNote.Note;
            RaisePropertyChanged("FileLabel");

        }

        private void SelectCurveFile(object obj)
        {
            Autodesk.Revit.DB.Document doc = Uidoc.Document;
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            openFileDialog1.Title = "Select curve file";
            try
            {
                // Any failure to find the project directory is ignored, and the dialog opens at
                // its default start folder.
                openFileDialog1.InitialDirectory = DMUtil.GetDirectoryPath(doc) + "\\";
            }
            catch (Exception)
            {
            }
            openFileDialog1.Filter = "DBC Files|*.dbc";
            openFileDialog1.RestoreDirectory = true;
            // The dialog is owned by the Revit main window through RevitWindowHandle, and nothing
            // changes unless the user confirms with OK.
            if (openFileDialog1.ShowDialog(new RevitWindowHandle(Uidoc.Application)) == System.Windows.Forms.DialogResult.OK)
            {
                CurveFilePath = openFileDialog1.FileName;
                bool overwriteLabel = false;
                // An empty label is filled from the file without asking; otherwise the task dialog
                // decides, and only a result of 1 overwrites the label.
                if (Model.Label == "")
                {
                    overwriteLabel = true;
                }
                else
                {
                    int dlgResult = DMUtil.DoTaskDialog("Custom Curve Label", "Overwrite label with default label value?", "Yes, overwrite the label", "No, use the default label value", 2, false);
                    overwriteLabel = dlgResult == 1;
                }
                if (overwriteLabel)
                {
                    try
                    {
                        // The default label is every line before the first line that reads exactly
                        // <NEXTCURVE>, or the whole file if there is none, joined with \n. A file
                        // whose lines start "Curve A", "100A", "<NEXTCURVE>" gives "Curve
                        // A\n100A". Read errors are swallowed, leaving the old label.
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(CurveFilePath))
                        {
                            string line;
                            string newLabel = "";

                            while ((line = sr.ReadLine()) != null && line != "<NEXTCURVE>")
                            {
                                if (newLabel == "")
                                {
                                    newLabel = line;
                                }
                                else
                                {
                                    newLabel = newLabel + "\n" + line;
                                }
                            }
                            FileLabel = newLabel;
                            RaisePropertyChanged("FileLabel");

                            sr.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The checks run in order: the curve file must exist, then FileLabel must be non-empty.
        /// The first check that fails shows a message and moves focus to its field, and CloseAction
        /// runs only when both pass.
        /// </summary>
        public void Okay(object ojb)
        {
            if (!System.IO.File.Exists(CurveFilePath))
            {
                DMUtil.MessageBox("The selected time current curve file cannot be found.");
                IsCurveFilePathFocused = true;
            }
            else if (FileLabel == "")
            {
                DMUtil.MessageBox("No time current curve label given");
                IsFileLabelFocused = true;
            }
            else CloseAction();
        }
    }
}
