/*
 * Adds update checking, thread error handling and panel data transfer to a Revit add-in. Version
 * compares its build number with one read from a downloaded text file, then reminds the user
 * according to dates and an ignored build kept in the registry. DMThread reports an unhandled
 * thread exception and closes the open form. Recover copies panel and power-circuit data into the
 * current document, either from another project opened in Revit or through a tagged text file
 * written by Export and read back by Import. Panels are matched by name, and names that occur more
 * than once are left out.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Holds the add-in's build number and runs the update check against the number published in
    /// the downloaded file.
    /// </summary>
    public class Version
    {
        static private int iCurrentVersion = 33416; // Build Version Number (Update at every new build)
        static private bool bChecked = false;    // Whether we have checked for a new version during this session
        
        /// <summary>
        /// With bDisplayError false, the check runs at most once per session and shows a dialog
        /// only when a newer build exists, its reminder date has passed and that build is not the
        /// ignored one. With true, the dialog or a "latest version" message is shown every time.
        /// </summary>
        public static void Check(bool bDisplayError, Autodesk.Revit.ApplicationServices.Application app)
        {
            if (bChecked && !bDisplayError) return; // Don't check more than once per session, if not displaying error
            // The flag is set before the download, so a failed download is not retried in the same
            // session unless an explicit check asks for it.
            bChecked = true;
            
            // Download file to temp file
            string tempFile = DMUtil.DownloadFile(
                "http://files.dorlera.biz/electrobim.txt", "");
                
            if (tempFile == "")
                return;     // either no internet connection or website error
            
            // The first line of the file is the published build number; when it is newer, the next
            // two lines are read for the dialog.
            StreamReader stream = File.OpenText(tempFile);
            string sBuild = stream.ReadLine();
            // atoi gives the number compared with iCurrentVersion; for example, 33500 against
            // 33416 counts as newer, and 33416 does not.
            if (DMUtil.atoi(sBuild) > iCurrentVersion)
            {
                // New version is available! 
                long iDate = DMUtil.RegGetLong("iNextUpdateCheckDate");
                string sBadBuild = DMUtil.RegGetStr("sBuildToIgnore");

                // The stored date must be strictly earlier than today's midnight in UTC ticks. A
                // value stored for day D+7 therefore first lets the dialog show on day D+8.
                if (bDisplayError || (iDate < DateTime.Today.ToUniversalTime().Ticks && sBadBuild != sBuild))
                {
                    // s2 is read only to move past the dialog-text line so that the next line
                    // gives the version name; it is not used otherwise.
                    string s2 = stream.ReadLine();  // dialog text
                    string sName = stream.ReadLine(); // program version name
                    TaskDialog version_window = new TaskDialog("ElectroBIM");

                    version_window.TitleAutoPrefix = false;
                    version_window.MainInstruction = "A newer version of ElectroBIM is available.";
                    
                    // Name and Build already carry their own "Version: " and "Build: " headings.
                    version_window.MainContent = "Current Version: " + Version.Name + " (Build " + Version.Build + ")\n\n"
                                                 + "New Version: " + sName + " (Build " + sBuild + ")";

                    version_window.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Visit the update page on our website");
                    version_window.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Remind me tomorrow");
                    version_window.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Remind me in a week");
                    version_window.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Don't remind me again");

                    version_window.CommonButtons = TaskDialogCommonButtons.Close;
                    version_window.DefaultButton = TaskDialogResult.Close;

                    // Closing the dialog, or any other result, stores nothing, so the prompt can
                    // return on the next session's check.
                    TaskDialogResult iResponse = version_window.Show();
                    
                    if (iResponse == TaskDialogResult.CommandLink1)
                    {
                        DMUtil.Browse(@"https://www.dorlera.biz/help/electrobim/installation/update/");
                    }
                    else if (iResponse == TaskDialogResult.CommandLink2)
                    {
                        // Today's midnight plus one day is stored in UTC ticks, the same form the
                        // check at the top compares against.
                        DMUtil.RegPut("iNextUpdateCheckDate", DateTime.Today.AddDays(1).ToUniversalTime().Ticks);
                    }
                    else if (iResponse == TaskDialogResult.CommandLink3)
                    {
                        DMUtil.RegPut("iNextUpdateCheckDate", DateTime.Today.AddDays(7).ToUniversalTime().Ticks);
                    }
                    else if (iResponse == TaskDialogResult.CommandLink4)
                    {
                        // The ignored build is also stored, so this build stays silent after the
                        // one-day delay; a higher build can still prompt.
                        DMUtil.RegPut("iNextUpdateCheckDate", DateTime.Today.AddDays(1).ToUniversalTime().Ticks);
                        DMUtil.RegPut("sBuildToIgnore", sBuild);
                    }
                }
            }
            else
            {
                // An up-to-date result is shown only when the user asked for the check.
                if (bDisplayError)
                {
                    DMUtil.MessageBox("You are running the latest version of ElectroBIM." + "\n\n" +
                                      Version.Name + "\n" + Version.Build + "\n" +
                                      "Revit Version: " + app.VersionNumber.ToString() + "\n" + "\n" +
                                      "Website Build: " + sBuild);
                }
            }
            // The reader is closed on both branches; after the file is opened there is no early
            // return.
            stream.Close();
        }

        static public string Name
        {
            get { return "Version: 2.10.1"; }
        }

        static public string NameOnly
        {
            // "Version: " is 9 characters, so "Version: 2.10.1" gives "2.10.1".
            get { return Name.Substring(9); }    // drop the heading "Version: "
        }

        /// <summary>
        /// The number in this text matches iCurrentVersion, and both appear in the update dialog
        /// and the message.
        /// </summary>
        static public string Build
        {
            get { return "Build: 33416"; }
        }
    }

    /// <summary>
    /// Handles a thread exception raised while a form is open, reports it and then closes that
    /// form.
    /// </summary>
    public class DMThread
    {
        /// <summary>
        /// Shared static state: the handler does nothing while this is null.
        /// </summary>
        public static Form currentForm;

        /// <summary>
        /// Has the signature of a ThreadExceptionEventHandler. Every path inside the null check
        /// ends by closing currentForm.
        /// </summary>
        public static void Exception(Object sender, System.Threading.ThreadExceptionEventArgs t)
        {
            if (currentForm != null)
            {
                if (t != null)
                {
                    // A Revit ArgumentNullException that names a parameter is reported as a
                    // missing shared parameter, with that name in both the user text and the
                    // logged text.
                    if (t.Exception is Autodesk.Revit.Exceptions.ArgumentNullException)
                    {
                        if (((Autodesk.Revit.Exceptions.ArgumentNullException)t.Exception).ParamName != null)
                        {
                            DMCommand.HandleExceptionMessage(
                                "Shared parameter \"" + ((Autodesk.Revit.Exceptions.ArgumentNullException)t.Exception).ParamName + "\" could not be found." +
                                "\n" + "Close and reopen this file to recreate the parameters.",
                                "Thread Exception" +
                                "\n" + "Shared parameter \"" + ((Autodesk.Revit.Exceptions.ArgumentNullException)t.Exception).ParamName + "\" could not be found.",
                                "Thread", t.Exception, null);
                        }
                        else
                        {
                            DMCommand.HandleException("Thread", t.Exception);
                        }
                    }
                    else
                    {
                        DMCommand.HandleException("Thread", t.Exception);
                    }
                }
                else
                {
                    DMAnalytics.TrackError(false, "Thread", null, "thread_exception_args_null", null);
                    DMUtil.MessageBox("Unknown thread exception." + "\n\nException is null.");
                }
                // The form is closed after the report, whether the exception was recognised,
                // generic or missing.
                currentForm.Close();
            }
        }
    }

    /// <summary>
    /// Moves panel and power-circuit data into the active document, either from another project
    /// file or through a tagged text file.
    /// </summary>
    public class Recover
    {
        /// <summary>
        /// Opens a chosen .rvt project in Revit and copies panel data, and then power-circuit data,
        /// onto same-named panels in the active document inside one transaction. The source
        /// document is closed without saving in every case.
        /// </summary>
        public static void FromProject(Autodesk.Revit.UI.UIDocument uidoc)
        {
            Autodesk.Revit.DB.Document doc = uidoc.Document;

            OpenFileDialog fileDlg = new OpenFileDialog();
            fileDlg.Title = "Select project to recover from";
            try
            {
                // If the directory lookup throws, the dialog keeps its default starting folder.
                fileDlg.InitialDirectory = DMUtil.GetDirectoryPath(doc) + "\\";
            }
            catch (Exception)
            { }
            fileDlg.Filter = "Revit Project|*.rvt";
            fileDlg.RestoreDirectory = true;
            // The dialog is parented to the Revit main window; any result other than OK ends the
            // recovery.
            if (fileDlg.ShowDialog(new RevitWindowHandle(uidoc.Application)) != DialogResult.OK)
                return;

            Document recovery_source;
            try
            {
                // Both catch blocks return, so recovery_source is set whenever the code below
                // runs.
                recovery_source = doc.Application.OpenDocumentFile(fileDlg.FileName);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return; // operation canceled.. user may need to retry passwords
            }
            catch (Exception e)
            {
                DMCommand.HandleExceptionMessage("Error opening recovery project file." + "\n\nFile Name: " + fileDlg.FileName, "FromProject", "FromProject", e, null);
                return;
            }

            try
            {
                // Maps each panel name in the source to its panel, or to null when the name is not
                // unique. Null entries are later skipped.
                System.Collections.Generic.Dictionary<string, FamilyInstance> dict = new System.Collections.Generic.Dictionary<string, FamilyInstance>();
                string warning_text = "";
                int warning_count = 0;
                foreach (FamilyInstance fi in DistributionEquipment.FindAllPanels(recovery_source, false, false, false))
                {
                    FamilyInstance old_fi;
                    // With three panels named A, the first adds A, the second finds a non-null
                    // entry, counts one warning and sets A to null, and the third finds null and
                    // is not counted again. warning_count is therefore the number of duplicated
                    // names.
                    if (dict.TryGetValue(fi.Name, out old_fi))
                    {
                        if (old_fi != null)
                        {
                            // Up to ten names are listed, then one ". . ." line; later duplicates
                            // are only counted.
                            if (warning_count < 10)
                            {
                                warning_text += "\n" + fi.Name;
                            }
                            else if (warning_count == 10)
                            {
                                warning_text += "\n" + ". . .";
                            }
                            warning_count++;
                            dict.Remove(fi.Name);
                            dict.Add(fi.Name, null);
                        }
                    }
                    else
                    {
                        dict.Add(fi.Name, fi);
                    }
                }
                if (warning_count > 0)
                {
					// Substring(1) drops the leading line break. Any result other than 1 stops
					// before a transaction is started.
					if (DMUtil.DoTaskDialog("Duplicate panel names found in the recovery project.",  warning_text.Substring(1), "Continue with the recovery", true) != 1)
                        return;
                }
                // All changes to the active document are made in this one transaction and
                // committed together.
                using (Transaction t = new Transaction(doc, "Recovered DME data"))
                {
                    t.Start();
                    foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
                    {
                        FamilyInstance old_fi;
                        if (dict.TryGetValue(panel.Name, out old_fi))
                        {
                            // A name duplicated in the source is not matched to any target panel.
                            if (old_fi == null)
                                continue;

                            // Transfer panel data
                            DMElementInfo dmeiPanel = ElementInfo.GetPanelInfo(panel);
                            DMElementInfo dmeiOld_fi = ElementInfo.GetPanelInfo(old_fi);
                            // Panel data is transferred before the circuit checks, so the continue
                            // statements below still leave it copied.
                            dmeiPanel.TransferData(dmeiOld_fi);

                            // Transfer circuit data
                            System.Collections.Generic.Dictionary<string, ElectricalSystem> circuits = new System.Collections.Generic.Dictionary<string, ElectricalSystem>();
                            // Source power circuits are keyed by circuit number, and the first
                            // circuit with a given number is kept.
                            var mep_model = old_fi.MEPModel;
                            if (mep_model == null)
                                continue;
                            if (mep_model.GetAssignedElectricalSystems().Count == 0)
                                continue;
                            foreach (ElectricalSystem circuit in mep_model.GetAssignedElectricalSystems())
                            {
                                if (Circuit.IsPower(circuit))
                                {
                                    if (!(circuits.ContainsKey(circuit.CircuitNumber)))
                                    {
                                        circuits.Add(circuit.CircuitNumber, circuit);
                                    }
                                }
                            }
                            // Target circuits are matched to source circuits by the same circuit
                            // number; unmatched ones are left unchanged.
                            var mepmodel = panel.MEPModel;
                            if (mepmodel == null)
                                continue;
                            if (mepmodel.GetAssignedElectricalSystems().Count == 0)
                                continue;
                            foreach (ElectricalSystem circuit in mepmodel.GetAssignedElectricalSystems())
                            {
                                if (Circuit.IsPower(circuit))
                                {
                                    ElectricalSystem old_circuit;
                                    if (circuits.TryGetValue(circuit.CircuitNumber, out old_circuit))
                                    {
                                        DMElementInfo dmeiCircuit = ElementInfo.GetCircuitInfo(circuit);
                                        DMElementInfo dmeiOld_circuit = ElementInfo.GetCircuitInfo(old_circuit);
                                        dmeiCircuit.TransferData(dmeiOld_circuit);
                                    }
                                }
                            }
                        }
                    }
                    t.Commit();
                }
                // The source is closed without saving. The finally block closes it again only if
                // it is still a valid object.
                recovery_source.Close(false);
            }
            finally
            {
                // Runs after an early return, a failed transfer or normal completion, and any
                // error from closing is ignored.
                if (recovery_source != null)
                {
                    if (recovery_source.IsValidObject)
                    {
                        try
                        {
                            recovery_source.Close(false);    // if error -- likely due to user canceling during save
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes every panel's data, with its power circuits, to a .dmexport text file in the
        /// tagged line format that Import reads.
        /// </summary>
        public static void Export(Autodesk.Revit.UI.UIDocument uidoc)
        {
            Autodesk.Revit.DB.Document doc = uidoc.Document;

            SaveFileDialog fileDlg = new SaveFileDialog();
            fileDlg.Title = "Project export file name";
            try
            {
                // The current project's folder and name are offered as defaults; if either lookup
                // throws, the dialog keeps its own defaults.
                fileDlg.InitialDirectory = DMUtil.GetDirectoryPath(doc) + "\\";
                fileDlg.FileName = Path.GetFileNameWithoutExtension(doc.PathName);
            }
            catch (Exception)
            {}
            fileDlg.Filter = "DM Project Export|*.dmexport";
            fileDlg.RestoreDirectory = true;
            if (fileDlg.ShowDialog(new RevitWindowHandle(uidoc.Application)) != DialogResult.OK)
                return;
            StreamWriter f = File.CreateText(fileDlg.FileName);
            System.Collections.Generic.Dictionary<string, FamilyInstance> dict = new System.Collections.Generic.Dictionary<string, FamilyInstance>();
            foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
            {
                // Each panel block is <PANEL>, <NAME>, the name, </NAME>, the panel data, any
                // <CIRCUIT> blocks, and </PANEL>, with each item on its own line.
                f.WriteLine("<PANEL>");
                f.WriteLine("<NAME>");
                f.WriteLine(panel.Name);
                f.WriteLine("</NAME>");
                DMElementInfo dmei = ElementInfo.GetPanelInfo(panel);
                // ExportData writes the panel's data straight to the stream, between </NAME> and
                // the first circuit block.
                dmei.ExportData(f);
                var mep_model = panel.MEPModel;
                // Panels with no MEP model or no assigned systems get an empty circuit section.
                if (mep_model != null && mep_model.GetAssignedElectricalSystems().Count > 0)
                {
                    foreach (ElectricalSystem circuit in mep_model.GetAssignedElectricalSystems())
                    {
                        if (Circuit.IsPower(circuit))
                        {
                            f.WriteLine("<CIRCUIT>");
                            // Import looks up this line as the circuit key among the target
                            // panel's circuit start slots.
                            f.WriteLine(circuit.StartSlot.ToString());
                            DMElementInfo cdmei = ElementInfo.GetCircuitInfo(circuit);
                            cdmei.ExportData(f);
                            f.WriteLine("</CIRCUIT>");
                        }
                    }
                }
                f.WriteLine("</PANEL>");
            }
            f.Close();
        }

        /// <summary>
        /// Reads a .dmexport file and applies its panel and circuit data to same-named panels in
        /// the active document in one transaction. Circuits are matched by start slot within each
        /// panel.
        /// </summary>
        public static void Import(Autodesk.Revit.UI.UIDocument uidoc)
        {
            Autodesk.Revit.DB.Document doc = uidoc.Document;

            OpenFileDialog fileDlg = new OpenFileDialog();
            fileDlg.Title = "Project export file to import";
            try
            {
                fileDlg.InitialDirectory = DMUtil.GetDirectoryPath(doc) + "\\";
            }
            catch (Exception)
            { }
            fileDlg.Filter = "DM Project Export|*.dmexport";
            fileDlg.RestoreDirectory = true;
            if (fileDlg.ShowDialog(new RevitWindowHandle(uidoc.Application)) != DialogResult.OK)
                return;
            string filename = Path.Combine(Path.GetDirectoryName(fileDlg.FileName), fileDlg.FileName);

            System.Collections.Generic.Dictionary<string, FamilyInstance> dict = new System.Collections.Generic.Dictionary<string, FamilyInstance>();
            string warning_text = "";
            int warning_count = 0;
            // Builds the same name-to-panel map as FromProject, but from the active document:
            // names used more than once map to null and are skipped.
            foreach (FamilyInstance fi in DistributionEquipment.FindAllPanels(doc, false, false, false))
            {
                FamilyInstance old_fi;
                if (dict.TryGetValue(fi.Name, out old_fi))
                {
                    if (old_fi != null)
                    {
                        if (warning_count < 10)
                        {
                            warning_text += "\n" + fi.Name;
                        }
                        else if (warning_count == 10)
                        {
                            warning_text += "\n" + ". . .";
                        }
                        warning_count++;
                        dict.Remove(fi.Name);
                        dict.Add(fi.Name, null);
                    }
                }
                else
                {
                    dict.Add(fi.Name, fi);
                }
            }
            if (warning_count > 0)
            {
				if (DMUtil.DoTaskDialog("Duplicate panel names found in the recovery project.",  warning_text.Substring(1), "Continue with the recovery", true) != 1)
                    return;
            }
            using (Transaction t = new Transaction(doc, "Recovered DME data"))
            {
                t.Start();
                // The file is parsed line by line while the transaction is open, and lines outside
                // a <PANEL> block are ignored.
                StreamReader f = new StreamReader(filename);
                string s = f.ReadLine();
                while (s != null)
                {
                    if (s == "<PANEL>")
                    {
                        s = f.ReadLine();
                        // If <PANEL> is not followed by <NAME>, that line is dropped and scanning
                        // resumes with the next line.
                        if (s == "<NAME>")
                        {
                            string panel_name;
                            panel_name = f.ReadLine();
                            s = f.ReadLine();
                            // A multi-line panel name is joined with single spaces. A missing
                            // </NAME> ends the loop at the end of the file.
                            while (s != "</NAME>" && (s != null))
                            {
                                panel_name += " " + s;
                                s = f.ReadLine();
                            }
                            FamilyInstance panel;
                            // Panels that are unknown or have duplicate names do not take data;
                            // their whole block is skipped by the loop that looks for </PANEL>.
                            if (dict.TryGetValue(panel_name, out panel) && panel != null)
                            {
                                DMElementInfo dmei = ElementInfo.GetPanelInfo(panel);
                                // ImportData reads the panel's data from the current position in
                                // the stream, so it must be called before the circuit lines are
                                // read.
                                dmei.ImportData(f);

                                // This line is expected to be <CIRCUIT> or </PANEL>.
                                s = f.ReadLine();
                                System.Collections.Generic.Dictionary<string, ElectricalSystem> circuits = new System.Collections.Generic.Dictionary<string, ElectricalSystem>();
                                // The target's power circuits are keyed by start slot as text, the
                                // same key Export writes, and the first circuit at a given slot is
                                // kept.
                                var mep_model = panel.MEPModel;
                                if (mep_model != null)
                                {
                                    foreach (ElectricalSystem circuit in mep_model.GetAssignedElectricalSystems())
                                    {
                                        if (Circuit.IsPower(circuit))
                                        {
                                            string key = circuit.StartSlot.ToString();
                                            if (!(circuits.ContainsKey(key)))
                                            {
                                                circuits.Add(key, circuit);
                                            }
                                        }
                                    }
                                }
                                // Each pass reads the slot line, imports data if that slot exists,
                                // then skips to </CIRCUIT> and reads the line after it. Unmatched
                                // circuit blocks are passed over in the same way.
                                while (s == "<CIRCUIT>")
                                {
                                    string circuit_name;
                                    circuit_name = f.ReadLine();
                                    ElectricalSystem circuit;
                                    if (circuits.TryGetValue(circuit_name, out circuit))
                                    {
                                        DMElementInfo cdmei = ElementInfo.GetCircuitInfo(circuit);
                                        cdmei.ImportData(f);
                                    }
                                    // At this point s still holds "<CIRCUIT>", so the loop reads
                                    // at least one further line before it finds the closing tag.
                                    while (s != "</CIRCUIT>" && (s != null))
                                    {
                                        s = f.ReadLine();
                                    }
                                    s = f.ReadLine();
                                }
                            }
                            // Skips any lines left in the block up to </PANEL>, or up to the end
                            // of the file.
                            while (s != "</PANEL>" && (s != null))
                            {
                                s = f.ReadLine();
                            }
                        }
                    }
                    // Moves past </PANEL> or an unrecognised line and continues with the next
                    // block.
                    s = f.ReadLine();
                }
                // The transaction is committed even when no panel in the file matched.
                t.Commit();
                f.Close();
            }
        }
    }
}
