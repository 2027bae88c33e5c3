/*
 * Exchanges feeder conduit run data between the project's distribution equipment and an Excel
 * workbook. Export first calls CleanIds, through BuildConduitRunList, to give every empty feeder
 * slot a numeric id. It then builds one EvolveConduitRunModel per exportable feeder and refuses to
 * continue if any id is shared. Finally it writes a header taken from the EvolveConduitRunFields
 * descriptions, plus one row per model from PropertiesToStringList. Import goes the other way: it
 * maps the ids in each panel's two id fields to that panel's info, refuses duplicates, and writes
 * a length from each matching spreadsheet row back as a custom feeder length. The chosen export
 * path is stored in the document with project placeholders by ReplaceWithProjectPathAndName, and
 * ParseExportPath expands them again on the next export.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Files;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows.Controls;
using System.Windows.Forms;


namespace ZallaNix.Evolve
{
    public class EvolveConduitRun
    {
        /// <summary>
        /// Caps how many duplicate id groups Import spells out in its message; groups beyond this
        /// are still counted and reported as "...and N more."
        /// </summary>
        private const int iMaxDuplicatesListed = 20;

        /// <summary>
        /// Keys of values kept in document and panel info: the counter holds the next number
        /// CleanIds tries, and the two id fields hold the conduit run id of a panel's first and
        /// second feeder.
        /// </summary>
        public static string IdCounterFieldName { get; } = "iConduitRunIdCounter";
        public static string IdFieldName { get; } = "sConduitRunId";
        public static string IdFieldName2 { get; } = "sConduitRunId2";

        /// <summary>
        /// Key under which the export path is stored, both in document info by SetExportPathInDoc
        /// and by SetRegExportPath.
        /// </summary>
        public static string ExportPathFieldName { get; } = "sEvolveExportPath";

        /// <summary>
        /// Placeholders written into stored paths by ReplaceWithProjectPathAndName and
        /// SetRegExportPath and expanded by ParseExportPath and GetRegExportPath against the
        /// current project path, so a stored location follows the project's folder and name.
        /// </summary>
        private static string UseProjectPathString { get; } = "<PROJECTPATH>";
        private static string UseProjectNameString { get; } = "<PROJECTNAME>";

        /// <summary>
        /// Nothing is written when the run list is empty, when any id is shared, or when the user
        /// cancels a path dialog.
        /// </summary>
        public static void Export(Document doc)
        {
            List<EvolveConduitRunModel> runList = BuildConduitRunList(doc);

            // duplicate check
            IEnumerable < IGrouping < string, EvolveConduitRunModel >> groupsWithDuplicates= runList.Where(a => !String.IsNullOrEmpty(a.ID)).GroupBy(e => e.ID)
                     .Where(g => g.Count() > 1);


            // Runs with an empty id are left out of the grouping, so only real collisions stop the
            // export. The message lists the Finish panel of each run sharing an id, sorted by
            // DMUtil.NaturalComparer, under that id.
            if (groupsWithDuplicates.Any())
            {
                string dupeMessage = "Duplicate conduit run ids found.\n\nModify the distribution equipment so that the conduit run ids are unique, then export again.";

                using (var comparer = new DMUtil.NaturalComparer())
                {
                    foreach (var kvp in groupsWithDuplicates)
                    {
                        var sortedFinish = kvp.Select(item => item.Finish).ToList();
                        sortedFinish.Sort(comparer);
                        string allValues = string.Join(", ", sortedFinish);
                        // A group whose finishes join to an empty string is left out of the
                        // message, but the export is still stopped.
                        if (!string.IsNullOrEmpty(allValues))
                        {
                            dupeMessage += "\n\n" + kvp.Key + ": " + allValues;
                        }
                    }
                    DMUtil.MessageBox(dupeMessage);
                }

                return;
            }

            List<string> headerFieldNames = new();
            // Enum values whose description is empty get no header column.
            foreach (EvolveConduitRunFields field in Enum.GetValues(typeof(EvolveConduitRunFields))) // this enumerator preserves sort order
            {
                string fieldName = field.GetDescription();
                if (!string.IsNullOrEmpty(fieldName))
                {
                    headerFieldNames.Add(fieldName);
                }
            }

            List<List<string>> filteredRunProperties = new();
            foreach (EvolveConduitRunModel model in runList)
            {
                List<string> runProperties = new();
                // Each model yields one string per enum value, produced by GetPropertyStringValue.
                foreach (var property in model.PropertiesToStringList())
                {
                    runProperties.Add(property);
                }
                filteredRunProperties.Add(runProperties);
            }

            if (filteredRunProperties.Count > 0)
            {
                try
                {
                    // A null or empty path means the user cancelled a dialog; in that case nothing
                    // is stored and no workbook is written.
                    string exportPath = GetExportPathFromUser(doc);
                    if (!exportPath.IsNullOrEmpty())
                    {
                        // The path is stored in the document before the workbook is written, so it
                        // is kept even when writing fails.
                        SetExportPathInDoc(doc, exportPath);

                        var exm = new DMExcelManager(exportPath, false);
                        // Rows are written only when WorkbookExists is true; otherwise the export
                        // ends without any message.
                        if (exm.WorkbookExists)
                        {
                            exm.WriteDataWithHeaders("EBIM Export", headerFieldNames, filteredRunProperties);
                            exm.Save();
                            DMUtil.MessageBox("File exported successfully.\n\n" + exportPath);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception from choosing the path, storing it or writing the workbook is
                    // logged here instead of reaching the caller.
                    DmErrorLogger.LogError(e, "Export failed.");
                }
            }
        }


        /// <summary>
        /// With no stored path the user goes straight to the save dialog. With a stored path, its
        /// placeholders are expanded and the user either confirms it or picks another. Returns null
        /// when the user cancels either way.
        /// </summary>
        public static string GetExportPathFromUser(Document doc)
        {
            string expPath = EvolveConduitRun.GetExportPathFromDoc(doc);

            if (string.IsNullOrEmpty(expPath))
            {
                expPath = EvolveConduitRun.SaveExportFilePathDialog(doc);
            }
            else
            {
                expPath = ParseExportPath(doc, expPath);
                expPath = AskAndShowExportDialog(doc, expPath);
            }
            return expPath;
        }


        // Records sId as belonging to "panel". The display name is the panel name parameter
        // (or the element name when that is empty), with a "(Feeder 2)" suffix for the second feeder.
        private static void RecordConduitRunIdOwner(SortedDictionary<string, List<string>> namesById,
            string sId, FamilyInstance panel, bool bFeeder2)
        {
            string sLabel = "";
            Parameter pLabel = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
            if (pLabel != null) sLabel = pLabel.AsString();
            if (string.IsNullOrEmpty(sLabel)) sLabel = panel.Name;
            if (bFeeder2) sLabel += " (Feeder 2)";

            // Each id maps to the list of every feeder that claims it, so a list longer than one
            // marks a duplicate. A panel whose two feeders carry the same id appears twice in that
            // list.
            if (!namesById.TryGetValue(sId, out List<string> lst))
            {
                lst = new List<string>();
                namesById.Add(sId, lst);
            }
            lst.Add(sLabel);
        }

        public static void Import(Document doc)
        {
            int iCount = 0;
            List<FamilyInstance> orderedPanels = DistributionEquipmentShared.OrderPanels(doc);
            if (orderedPanels.Count <= 0) { return; }
            // infoList maps first-feeder ids and infoList2 maps second-feeder ids to the owning
            // panel's info. For a repeated id only the first panel in OrderPanels order is kept,
            // which is why the duplicate check must run before these maps are used.
            Dictionary<string, DMElementInfo> infoList = new Dictionary<string, DMElementInfo>();
            Dictionary<string, DMElementInfo> infoList2 = new Dictionary<string, DMElementInfo>();

            // Detect duplicate Conduit Run Ids before using the id->panel maps.
            // If two feeders share an id, the lookup below keeps only the first one
            // and would assign the spreadsheet row to the wrong panel.
            SortedDictionary<string, List<string>> namesById = new SortedDictionary<string, List<string>>();

            foreach (FamilyInstance panel in orderedPanels)
            {
                DMElementInfo pInfo = ElementInfo.GetPanelInfo(panel);
                string idValue = pInfo.GetString(EvolveConduitRun.IdFieldName);
                if (!string.IsNullOrEmpty(idValue))
                {
                    RecordConduitRunIdOwner(namesById, idValue, panel, false);
                    if (!infoList.ContainsKey(idValue)) infoList.Add(idValue, pInfo);
                }
                string idValue2 = pInfo.GetString(EvolveConduitRun.IdFieldName2);
                if (!string.IsNullOrEmpty(idValue2))
                {
                    RecordConduitRunIdOwner(namesById, idValue2, panel, true);
                    if (!infoList2.ContainsKey(idValue2)) infoList2.Add(idValue2, pInfo);
                }
            }

            // Ids are walked in sorted key order. Only the first iMaxDuplicatesListed ids with
            // more than one owner are spelled out; later ones are only counted. Example: 23
            // duplicate ids list 20 and end with "...and 3 more."
            int iDuplicateGroups = 0;
            string sDuplicateMessage = "";
            foreach (KeyValuePair<string, List<string>> kvp in namesById)
            {
                if (kvp.Value.Count <= 1) continue;
                iDuplicateGroups++;
                if (iDuplicateGroups > iMaxDuplicatesListed) continue;
                sDuplicateMessage += "\n    " + kvp.Key + ":  " + string.Join(", ", kvp.Value);
            }
            if (iDuplicateGroups > 0)
            {
                if (iDuplicateGroups > iMaxDuplicatesListed)
                {
                    sDuplicateMessage += "\n    ...and " + (iDuplicateGroups - iMaxDuplicatesListed).ToString() + " more.";
                }
                DMUtil.MessageBox("The same 'Conduit Run Id' is used more than once, so the import cannot tell which panel each row of the spreadsheet belongs to."
                    + "\n\nGive each feeder a unique 'Conduit Run Id' and run the import again."
                    + "\n" + sDuplicateMessage);
                return;
            }

            if (infoList.Count == 0 && infoList2.Count == 0)
            {
                DMUtil.MessageBox("None of the panels currently have a 'Conduit Run Id' set. Please ensure at least one panel has a Conduit Run ID before proceeding with the import.");
                return;
            }

            // A null path means the file picker was cancelled; then no transaction runs and no
            // count is shown.
            string excelFilePath = GetSpreadsheetFilePath();
            if (!string.IsNullOrEmpty(excelFilePath))
            {
                var exm = new DMExcelManager(excelFilePath, true);
                if (exm.ReadHeaderAndRows() > 0)
                {
                    // One transaction wraps every row, so all updated lengths are committed
                    // together.
                    using (Transaction t = new Transaction(doc, "Import from Evolve"))
                    {
                        t.Start();
                        foreach (Dictionary<string, string> dict in exm.Rows)
                        {
                            // Rows with no Id cell, or an empty one, are skipped.
                            dict.TryGetValue(EvolveConduitRunFields.Id.GetDescription(), out string? id);

                            if (!string.IsNullOrEmpty(id))
                            {

                                double dLength = 0;
                                string sLengthString = "";
                                // the order length is tried first, then the installed length, then the modeled length
                                dict.TryGetValue(EvolveConduitRunFields.OrderLength.GetDescription(), out sLengthString);
                                // A value that fails to parse or parses to zero falls through to
                                // the next column. Example: a blank order length fails, an
                                // installed length of "0" parses to 0, so the modeled length is
                                // tried and, if positive, used. A negative order length neither
                                // fails nor is zero, so it is kept and the row is then skipped by
                                // the check below.
                                if (ConduitSize.TryParseLength(doc, sLengthString, out dLength) == false || dLength == 0)
                                {
                                    dict.TryGetValue(EvolveConduitRunFields.InstalledLength.GetDescription(), out sLengthString);
                                    if (ConduitSize.TryParseLength(doc, sLengthString, out dLength) == false || dLength == 0)
                                    {
                                        dict.TryGetValue(EvolveConduitRunFields.ModeledLength.GetDescription(), out sLengthString);
                                        ConduitSize.TryParseLength(doc, sLengthString, out dLength);
                                    }
                                }

                                // Rows whose chosen length is zero or negative, or whose id
                                // matches no panel, change nothing and are not counted.
                                if (dLength > 0)
                                {
                                    DMElementInfo? pPanel = null;
                                    string s2Append = "";
                                    // First-feeder ids are checked before second-feeder ids. A
                                    // match in infoList2 selects the "2" variants of the feeder
                                    // length keys.
                                    if (infoList.TryGetValue(id, out pPanel)) { s2Append = ""; }
                                    else if (infoList2.TryGetValue(id, out pPanel)) { s2Append = "2"; }
                                    if (pPanel != null)
                                    {
                                        iCount++;
                                        pPanel.SetInt("iFeederLengthBasis" + s2Append, -2); // indicate to use custom length
                                        pPanel.SetDouble("dFeederLength" + s2Append, dLength);
                                        pPanel.SaveDuringTransaction();
                                    }
                                }
                            }
                        }
                        t.Commit();
                    }
                }

                // The count is shown even when the workbook had no rows, in which case it reads "0
                // records imported."
                DMUtil.MessageBox(string.Format("{0} records imported.", iCount));
            }  // user cancelled at file picker
        }

        /// <summary>
        /// Example: a project saved as Tower.rvt gives "Tower-evolve" followed by
        /// DMExcelManager.FileExtension. An unsaved project, whose PathName is empty, gives just
        /// "-evolve" plus the extension.
        /// </summary>
        public static string GetExportFileName(Document doc)
        {
            return Path.GetFileNameWithoutExtension(doc.PathName) + "-evolve" + DMExcelManager.FileExtension;
        }

        /// <summary>
        /// Only the folder of filePath is used; the suggested file name is always
        /// GetExportFileName. With an empty filePath the project's folder is used, and with no
        /// folder at all (an unsaved project) the desktop. Returns null if the dialog is not
        /// confirmed.
        /// </summary>
        public static string SaveExportFilePathDialog(Document doc, string filePath = "")
        {
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = doc.PathName;
            }
            string projectDirectory = Path.GetDirectoryName(filePath);
            string originalFileName = GetExportFileName(doc);

            if (string.IsNullOrEmpty(projectDirectory))
            {
                projectDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            filePath = Path.Combine(projectDirectory, originalFileName);

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.InitialDirectory = projectDirectory;
            saveFileDialog.FileName = originalFileName;
            saveFileDialog.Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                return saveFileDialog.FileName;
            }
            else return null;
        }


        /// <summary>
        /// Returns the chosen spreadsheet path, or null when the dialog is not confirmed, which
        /// Import treats as a cancel.
        /// </summary>
        private static string? GetSpreadsheetFilePath()
        {
            // Create an instance of the open file dialog box.
            OpenFileDialog openFileDialog1 = new OpenFileDialog();

            // Set filter options.
            openFileDialog1.DefaultExt = ".xlsx";
            openFileDialog1.Filter = "Excel files (*.xlsx;*.xls)|*.xlsx;*.xls|All files (*.*)|*.*";

            // Call the ShowDialog method to show the dialog box.
            DialogResult userClickedOK = openFileDialog1.ShowDialog();

            // Process input if the user clicked OK.
            if (userClickedOK == DialogResult.OK)
            {
                return openFileDialog1.FileName;
            }
            return null;
        }

        /// <summary>
        /// The code treats choice 1 as keeping exportLocation, and choice 2 as picking a new path
        /// in a save dialog opened on that location's folder. Any other result counts as a cancel
        /// and returns null.
        /// </summary>
        private static string AskAndShowExportDialog(Document doc, string exportLocation)
        {
            int iChoice = DMUtil.DoTaskDialog("Export EVOLVE Conduit Run Schedule", "Export Location:\n\n" + exportLocation,
                "Export", "Choose new location", 1, true);
            if (iChoice == 1)
            {
                return exportLocation;
            }
            else if (iChoice == 2)
            {
                // An empty location falls back to the project path, so the save dialog still opens
                // in the project's folder.
                if (string.IsNullOrEmpty(exportLocation))
                {
                    exportLocation = doc.PathName;
                }
                exportLocation = SaveExportFilePathDialog(doc, exportLocation);
                return exportLocation;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Stores only the folder of filePath, with a trailing backslash, through DMUtil.RegPut. A
        /// folder equal to the project's folder (ignoring case) is stored as the project path
        /// placeholder instead.
        /// </summary>
        private static void SetRegExportPath(Document doc, string filePath)
        {
            if (doc != null && filePath != null)
            {
                string sDocDir = Path.GetDirectoryName(doc.PathName);
                string sFileDir = Path.GetDirectoryName(filePath);

                if (sFileDir.Equals(sDocDir, StringComparison.InvariantCultureIgnoreCase))
                {
                    sFileDir = UseProjectPathString;
                }

                DMUtil.RegPut(EvolveConduitRun.ExportPathFieldName, sFileDir + "\\");
            }
        }

        /// <summary>
        /// Counterpart of SetRegExportPath: returns the stored folder with a leading project path
        /// placeholder replaced by the folder of projectPath, or null when nothing is stored. The
        /// placeholder is left in place when projectPath is empty or has no folder.
        /// </summary>
        private static string GetRegExportPath(string projectPath)
        {
            string exportPath = DMUtil.RegGetStr(EvolveConduitRun.ExportPathFieldName, null);
            if (!string.IsNullOrEmpty(exportPath))
            {
                if (exportPath.StartsWith(UseProjectPathString) && !string.IsNullOrEmpty(projectPath))
                {
                    string path = Path.GetDirectoryName(projectPath);
                    if (!string.IsNullOrEmpty(path))
                    {
                        exportPath = exportPath.Replace(UseProjectPathString, path);
                    }
                }
                return exportPath;
            }
            else return null;
        }

        /// <summary>
        /// Returns the path SetExportPathInDoc stored in the document info, which may still contain
        /// placeholders. Returns an empty string when doc is null.
        /// </summary>
        private static string GetExportPathFromDoc(Document doc)
        {
            string expPath = "";
            if (doc != null)
            {
                // Use the default
                DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
                return info.GetString(EvolveConduitRun.ExportPathFieldName);
            }
            return expPath;
        }


        /// <summary>
        /// Example: for a project Tower.rvt in folder Jobs,
        /// "&lt;PROJECTPATH&gt;\&lt;PROJECTNAME&gt;" becomes Jobs\Tower-evolve plus the export
        /// extension. The path placeholder is expanded only at the start, while the name
        /// placeholder is expanded anywhere. An empty filepath yields the project folder combined
        /// with the default export name.
        /// </summary>
        public static string ParseExportPath(Document doc, string filepath)
        {
            string projFile = doc.PathName;

            string projDirectory = Path.GetDirectoryName(projFile);

            if (string.IsNullOrEmpty(filepath))
            {
                return Path.Combine(projDirectory, EvolveConduitRun.GetExportFileName(doc));
            }

            if (filepath.StartsWith(UseProjectPathString))
            {
                filepath = filepath.Replace(UseProjectPathString, projDirectory);
            }

            if (filepath.Contains(UseProjectNameString))
            {
                string projectExportFileName = EvolveConduitRun.GetExportFileName(doc);
                filepath = filepath.Replace(UseProjectNameString, projectExportFileName);
            }

            return filepath;
        }


        /// <summary>
        /// Stores the path in placeholder form, so a later export resolves it against wherever the
        /// project then lives. The transaction is committed only when StartIfModifiable reported
        /// that it started it.
        /// </summary>
        private static void SetExportPathInDoc(Document doc, string filePath)
        {
            if (doc != null && !string.IsNullOrEmpty(filePath))
            {
                filePath = ReplaceWithProjectPathAndName(doc, filePath);

                if (!string.IsNullOrEmpty(filePath))
                {
                    using (Transaction t = new Transaction(doc, "Saving evolve file Loation"))
                    {
                        bool bWasTransStarted = t.StartIfModifiable(doc);

                        DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
                        info.SetString(EvolveConduitRun.ExportPathFieldName, filePath ?? "");
                        info.SaveDuringTransaction();

                        if (bWasTransStarted)
                        {
                            t.CommitIfStarted(doc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of ParseExportPath. The folder becomes the project path placeholder when it
        /// equals the project's folder, and the file name becomes the project name placeholder when
        /// it equals GetExportFileName, both ignoring case. Example: Jobs\Tower-evolve plus
        /// extension, for project Jobs\Tower.rvt, becomes
        /// "&lt;PROJECTPATH&gt;\&lt;PROJECTNAME&gt;"; a file in another folder keeps its folder.
        /// </summary>
        public static string ReplaceWithProjectPathAndName(Document doc, string filepath)
        {
            string projFile = doc.PathName;
            string projDir = Path.GetDirectoryName(projFile);
            string projFileName = EvolveConduitRun.GetExportFileName(doc);

            string fileDir = Path.GetDirectoryName(filepath);
            string fileName = Path.GetFileName(filepath);
            if (projDir.Equals(fileDir, StringComparison.OrdinalIgnoreCase))
            {
                filepath = filepath.Replace(fileDir, UseProjectPathString);
            }

            if (projFileName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            {
                filepath = filepath.Replace(fileName, UseProjectNameString);
            }

            return filepath;
        }

        /// <summary>
        /// Gives each feeder slot of the ordered panels that has no conduit run id a new numeric
        /// id, leaves existing ids as they are, and stores the advanced counter in the document
        /// info.
        /// </summary>
        public static void CleanIds(Document doc)
        {
            if (doc != null)
            {
                using (Transaction t = new Transaction(doc, "Resetting conduit run ids"))
                {
                    DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);

                    int iNextId = docInfo.GetInt(EvolveConduitRun.IdCounterFieldName);
                    // A missing or non-positive counter makes numbering start at 1.
                    if (!(iNextId > 0)) { iNextId = 1; }

                    bool bWasTransStarted = t.StartIfModifiable(doc);

                    List<FamilyInstance> orderedPanels = DistributionEquipmentShared.OrderPanels(doc);

                    string[] fieldnames = new string[] { EvolveConduitRun.IdFieldName, EvolveConduitRun.IdFieldName2 };

                    // iterate through orderedPanels and collect all of the nonempty ids into a List
                    List<string> issuedIds = new List<string>();
                    List<(DMElementInfo, int)> listEmptyIds = new List<(DMElementInfo, int)>();
                    foreach (FamilyInstance panel in orderedPanels)
                    {
                        DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
                        List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel); // should not include spare/space
                        // Feeder 1 uses IdFieldName and feeder 2 uses IdFieldName2. The number of
                        // slots checked per panel is the number of feeders FindFeeders returns.
                        for (int circuitIndex = 1; circuitIndex <= feeders.Count; circuitIndex++)
                        {
                            string fieldname = fieldnames[circuitIndex - 1];
                            string id = panelInfo.GetString(fieldname);
                            if (string.IsNullOrEmpty(id))
                            {
                                listEmptyIds.Add((panelInfo, circuitIndex));
                            }
                            else
                            {
                                issuedIds.Add(id);
                            }
                        }

                    }

                    // Each empty slot takes the counter's value, skipping numbers already used as
                    // ids, and the counter then moves one past it. Example: counter 3, existing
                    // ids "3" and "5", two empty slots: the first gets "4", the second gets "6",
                    // and 7 is saved.
                    foreach ((DMElementInfo panelInfo, int circuitIndex) in listEmptyIds)
                    {
                        string fieldname = fieldnames[circuitIndex - 1];

                        // re-issue the next available number sequentially
                        string newId = iNextId.ToString();
                        while (issuedIds.Contains(newId))
                        {
                            iNextId++;
                            newId = iNextId.ToString();
                        }
                        if (!string.IsNullOrEmpty(newId))
                        {
                            panelInfo.SetString(fieldname, newId);
                            panelInfo.SaveDuringTransaction();
                            // Newly issued ids are not added to issuedIds; moving the counter past
                            // each one is what keeps them from repeating.
                            iNextId++;
                        }
                    }

                    // The counter is saved even when no slot needed an id.
                    docInfo.SetInt(EvolveConduitRun.IdCounterFieldName, iNextId);
                    docInfo.SaveDuringTransaction();

                    if (bWasTransStarted)
                    {
                        t.CommitIfStarted(doc);
                    }
                }
            }
        }

        /// <summary>
        /// Produces one model per feeder that has a callout and a conduit size known to
        /// ConduitGroupsAndSizes, in OrderPanels order and then feeder order. Returns null when doc
        /// is null. It runs CleanIds first, so the document is modified before any row is built.
        /// </summary>
        private static List<EvolveConduitRunModel> BuildConduitRunList(Document doc)
        {
            List<EvolveConduitRunModel> conduitRunData = null;
            if (doc != null)
            {
                var conduitSizes = new ConduitGroupsAndSizes(doc, true);

                // Create a list to store the EvolveConduitRunModel objects
                conduitRunData = new List<EvolveConduitRunModel>();

                // Fill in any missing conduit run ids before exporting.
                CleanIds(doc);

                // Iterate through each FamilyInstance
                foreach (FamilyInstance panel in DistributionEquipmentShared.OrderPanels(doc))
                {
                    string panelName = panel.Name;

                    DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);

                    // Get the feeders
                    List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);

                    // Check if there are feeders
                    if (feeders != null && feeders.Count > 0)
                    {
                        int numFeeders = 0;
                        foreach (ElectricalSystem feeder in feeders)
                        {
                            string baseEquipment = feeder.BaseEquipment.Name;
                            // circuitIndex is 1 for a panel's first feeder and 2 for its second.
                            // It selects the id field and whether the "2"-suffixed info keys
                            // apply.
                            int circuitIndex = numFeeders + 1;

                            // Find the feeder callout
                            bool bAllowSizeChangeRequests = false;
                            string feederCallout, feederCalloutCustom, feederCalloutCustom2;
                            int sizePanel;
                            string sSizeCondCustom;
                            double actualConduitFillPercent;
                            string sSizePhCustom;
                            string sConduitSizeCustom;
                            string sSizeGndCustom;
                            string sAnnotationCustom;
                            string useCustomHomerun;
                            bool bIsFutureCircuitCustom;
                            bool bIsSpareCircuitCustom;
                            double feederLengthCustom;
                            double feederLengthCustom2;
                            double feederLengthCalculated;
                            int serviceType;
                            double wireLengthCustom;
                            int runsCalloutCustom;
                            DistributionEquipment.GetFeederCalloutFromInfoComplete(panelInfo, panel, circuitIndex,
                                out feederCallout, out feederCalloutCustom, out feederCalloutCustom2, null,
                                out sizePanel, out sSizeCondCustom, out actualConduitFillPercent,
                                out sSizePhCustom, out sConduitSizeCustom, out sSizeGndCustom, out sAnnotationCustom, out useCustomHomerun,
                                out bIsFutureCircuitCustom, out bIsSpareCircuitCustom,
                                out feederLengthCustom, out feederLengthCustom2, out feederLengthCalculated,
                                out serviceType, out wireLengthCustom, out runsCalloutCustom, ref bAllowSizeChangeRequests);

                            // Feeders with an empty callout produce no row.
                            if (!string.IsNullOrEmpty(feederCallout))
                            {
                                // Create an instance of EvolveConduitRunModel
                                string finish = panel.Name;
                                string id;
                                ConduitSize cs;
                                string sCircuitNFormatted = Circuit.ConvertCircuitNumberToString(feeder);
                                double dWireLength = DistributionEquipment.GetFeederLength(panel, panelInfo, feeder, circuitIndex);
                                DistributionSysType dst = DistributionEquipment.GetVoltageSystem(panel);
                                string voltage = dst != null ? dst.Name : "";
                                id = (circuitIndex == 1) ? panelInfo.GetString(EvolveConduitRun.IdFieldName) : panelInfo.GetString(EvolveConduitRun.IdFieldName2);

                                string s2Panel = (numFeeders == 0) ? "" : "2";
                                // For custom conductor sizing, the parallel run count and, when
                                // set, the conduit size are read from this feeder's panel info
                                // keys. They override the values GetFeederCalloutFromInfoComplete
                                // returned.
                                if (panelInfo.GetInt("iSizeConductor" + s2Panel) == Circuit.iSizeConductorCustom)
                                {
                                    runsCalloutCustom = panelInfo.GetInt("iCustomParallelRuns" + s2Panel);
                                    string s2 = panelInfo.GetString("sxCustomConduitSize" + s2Panel);
                                    if (!s2.IsNullOrEmpty())
                                    {
                                        sConduitSizeCustom = s2;
                                    }
                                }
                                // A feeder whose conduit size name is not found in conduitSizes is
                                // left out of the export.
                                if (conduitSizes.GetSizeByName(sConduitSizeCustom, out cs))
                                {
                                    // Start is the feeder's base equipment, the panel it is
                                    // connected to, and Finish is this panel. EstimatedLength
                                    // carries GetFeederLength, while the other length properties
                                    // stay 0.
                                    EvolveConduitRunModel evolveConduitRun = new EvolveConduitRunModel
                                    {
                                        Doc = panel.Document,
                                        ID = id,
                                        Start = baseEquipment,
                                        Finish = finish,
                                        TradeSize = cs.RevitTradeSize,
                                        Type = cs.SxConduitSizeGroup,
                                        ParallelQuantity = runsCalloutCustom,
                                        Amperage = sizePanel,
                                        Circuit = sCircuitNFormatted,
                                        ConduitFill = actualConduitFillPercent,
                                        EstimatedLength = dWireLength,
                                        Voltage = voltage,
                                        WireDescription = feederCallout,
                                    };
                                    conduitRunData.Add(evolveConduitRun);

                                }
                            }

                            numFeeders++;
                        }
                    }
                }
            }

            return conduitRunData;
        }
    }


    /// <summary>
    /// Holds one conduit run as exported to the spreadsheet. BuildConduitRunList fills only some
    /// properties; the rest keep their default values.
    /// </summary>
    public class EvolveConduitRunModel
    /// <summary>
    /// Represents an Evolve conduit run.
    /// </summary>
    {
        public EvolveConduitRunModel() { }

        /// <summary>
        /// Sets the id, Finish and document from the panel. Start comes from the base equipment of
        /// the panel's first feeder, when the panel has any feeders.
        /// </summary>
        public EvolveConduitRunModel(string id, FamilyInstance panel)
        {
            this.ID = id;
            this.Finish = panel.Name;
            this.Doc = panel.Document;

            List < ElectricalSystem > feeders = DistributionEquipment.FindFeeders(panel);
            if (feeders != null && feeders.Count > 0)
            {
                this.Start = feeders[0].BaseEquipment.Name;
            }
        }

        public string? ID { get; set; }
        public string? System { get; set; }
        public Document Doc { get; set; }
        public string? Start { get; set; }
        public string? Finish { get; set; }
        public int ParallelQuantity { get; set; }
        public double TradeSize { get; set; }
        public string Type { get; set; }
        public string? WireFillId { get; set; }
        public string? Material { get; set; }
        public string? Insulation { get; set; }
        public string Voltage { get; set; }
        public int Amperage { get; set; }
        public string? WireDescription { get; set; }
        public double ConduitFill { get; set; }
        public double ModeledLength { get; set; }
        public double EstimatedLength { get; set; }
        public double MakeupLength { get; set; }
        public double InstalledLength { get; set; }
        public double WireLength { get; set; }
        public string? Status { get; set; }
        public string Circuit { get; set; }
        public string? Notes { get; set; }

        /// <summary>
        /// Formats one field for export; trade size and lengths go through ConduitSize using the
        /// model's document. Order length is derived as modeled plus makeup length, so 100 and 5
        /// give the string for 105. An amperage of 200 gives "200 A", and enum values without a
        /// case give "".
        /// </summary>
        public string? GetPropertyStringValue(EvolveConduitRunFields field)
        {
            switch (field)
            {
                case EvolveConduitRunFields.Id: return ID.ToString();
                case EvolveConduitRunFields.Start: return Start;
                case EvolveConduitRunFields.Finish: return Finish;
                case EvolveConduitRunFields.System: return this.System;
                case EvolveConduitRunFields.ParallelQuantity: return ParallelQuantity.ToString();
                case EvolveConduitRunFields.SizeIn: return ConduitSize.GetSizeAsRevitString(Doc, TradeSize);
                case EvolveConduitRunFields.Type: return Type == null ? "" : Type;
                case EvolveConduitRunFields.WireFillId: return WireFillId;
                case EvolveConduitRunFields.Material: return Material;
                case EvolveConduitRunFields.Insulation: return Insulation;
                case EvolveConduitRunFields.Voltage: return Voltage;
                case EvolveConduitRunFields.Amperage: return string.Format("{0} A", Amperage);
                case EvolveConduitRunFields.WireDescription: return WireDescription;
                case EvolveConduitRunFields.ConduitFill: return ConduitFill.ToString();
                case EvolveConduitRunFields.ModeledLength: return ConduitSize.GetLengthAsRevitString(Doc, ModeledLength);
                case EvolveConduitRunFields.EstimatedLength: return ConduitSize.GetLengthAsRevitString(Doc, EstimatedLength);
                case EvolveConduitRunFields.InstalledLength: return ConduitSize.GetLengthAsRevitString(Doc, InstalledLength); 
                case EvolveConduitRunFields.MakeupLength: return ConduitSize.GetLengthAsRevitString(Doc, MakeupLength);
                case EvolveConduitRunFields.OrderLength: return ConduitSize.GetLengthAsRevitString(Doc, ModeledLength + MakeupLength);
                case EvolveConduitRunFields.Status: return Status;
                case EvolveConduitRunFields.Circuit: return Circuit;
                case EvolveConduitRunFields.Notes: return Notes;
            }
            return "";
        }

        private string? ToStringNullSafe(object value)
        {
            return (value == null) ? "" : value.ToString();
        }

        /// <summary>
        /// Adds one entry per enum value, in the order Enum.GetValues returns them, which is the
        /// same order Export walks to build its header.
        /// </summary>
        public List<string> PropertiesToStringList()
        {
            List<string> list = new List<string>();
            foreach (EvolveConduitRunFields field in Enum.GetValues(typeof(EvolveConduitRunFields)))
            {
                list.Add(GetPropertyStringValue(field));
            }

            return list;
        }

    }

}
