/*
 * Lists every concrete class in this assembly that implements IProjectIteratorExecutable, sorted
 * by name with the first preselected. RunCommand runs the chosen one over the chosen folder. Run
 * creates a single instance and reuses it for every file, so any state the job keeps carries over
 * between files. Files are opened through the host document's Application. After the last file the
 * view model raises CloseRequested, and its window closes in answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using ZallaNix.UIForm;

namespace ZallaNix.Utilities.ProjectIterator
{
    /// <summary>
    /// Runs one chosen IProjectIteratorExecutable on every family and project file under a folder:
    /// open, execute, save when modified or when the job asks for it, close.
    /// </summary>
    public class ProjectIteratorViewModel : ViewModelBase
    {
        private readonly Document _doc;
        private string _folder = "";
        private ICommand _runCommand;

        public event EventHandler CloseRequested;

        public ProjectIteratorViewModel(Document doc)
        {
            _doc = doc;
            // Implementers are found by reflection, not by registration; each needs a public
            // parameterless constructor for Activator in Run.
            Executables = typeof(IProjectIteratorExecutable).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IProjectIteratorExecutable).IsAssignableFrom(t))
                .OrderBy(t => t.Name)
                .ToList();
            SelectedExecutable = Executables.FirstOrDefault();
        }

        public List<Type> Executables { get; }

        public Type SelectedExecutable { get; set; }

        public string Folder
        {
            get { return _folder; }
            set { SetProperty(ref _folder, value); }
        }

        public ICommand RunCommand =>
            _runCommand ?? (_runCommand = new RelayCommand(p => Run(), p => SelectedExecutable != null && Directory.Exists(Folder)));

        /// <summary>The .rfa and .rvt files under Folder, subfolders included, without Revit's backups (name.0001.rvt).</summary>
        private List<string> Files()
        {
            // Example: Panel.0003.rvt has the name Panel.0003, which ends in a dot and four
            // digits, so it is dropped; Panel.rvt and Panel.12.rvt are kept.
            return Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories)
                .Where(f => Path.GetExtension(f).Equals(".rfa", StringComparison.OrdinalIgnoreCase)
                         || Path.GetExtension(f).Equals(".rvt", StringComparison.OrdinalIgnoreCase))
                .Where(f => !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(f), @"\.\d{4}$"))
                .OrderBy(f => f)
                .ToList();
        }

        private void Run()
        {
            IProjectIteratorExecutable executable = (IProjectIteratorExecutable)Activator.CreateInstance(SelectedExecutable);
            foreach (string file in Files())
            {
                Document doc = null;
                try
                {
                    DesktopLog.Log($"Iterator {SelectedExecutable.Name}: {file}");
                    doc = _doc.Application.OpenDocumentFile(file);
                    executable.Execute(doc);
                    if (doc.IsModified || executable.SaveIfNotModified())
                    {
                        doc.Save();
                    }
                }
                catch (Exception ex)
                {
                    // One file that fails to open, run or save is logged and the rest still run.
                    DesktopLog.Log($"Iterator failed on {file}: {ex.Message}");
                }
                finally
                {
                    // Close(false) discards unsaved changes. A failed open leaves doc null, so
                    // nothing is closed for that file.
                    doc?.Close(false);
                }
            }
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
