/*
 * Holds the section choices for exporting or importing customization settings with a Revit
 * document. On import, the constructor resolves the file path saved in the document's info. It
 * falls back to a default name in the project directory and clears the path if that file is
 * missing. Every section starts as included and present. For imports, UpdateFromFile then reads
 * the file's version and section list, marks only the listed sections as present, and turns off
 * inclusion for the others. SaveFileToProject writes the chosen path back under the same document
 * key.
 */
using System.IO;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The Include flags are the user's choices. The DoesExist flags tell whether the import file
    /// has each section, and an absent section is never left included.
    /// </summary>
    public class Export_Import_OptionsModel
    {
        #region Constructors
        public Export_Import_OptionsModel(UIDocument uidoc, bool isImport = false)
        {
            Uidoc = uidoc;
            Doc = uidoc.Document;
            IsImport = isImport;
            FilePath = "";
            if (IsImport)
            {
                // The document info stores the last-used file name. An empty value falls back to
                // the default name below.
                var info = ElementInfo.GetDocumentInfo(Doc);
                var fp = info.GetString("sExportCustomizationFileName");
                if (fp == "")
                    fp = "dm_elec-rt-customization-export.dmc";
                FilePath = fp;
                // A bare file name has no directory part, so it is placed in the project's
                // directory path.
                if (Path.GetDirectoryName(FilePath) == "")
                    FilePath = DMUtil.GetDirectoryPath(Doc) + @"\" + FilePath;
                // A missing file leaves FilePath empty, and UpdateFromFile then keeps all flags at
                // their defaults.
                if (!File.Exists(FilePath))
                    FilePath = "";
            }

            // Defaults
            Include_Options_General = true;
            Include_Options_WireCallouts = true;
            Include_Options_CircuitDescriptions = true;
            Include_Options_Lengths = true;
            Include_Options_VoltageDrop = true;
            Include_Options_SCG = true;
            Include_Options_OLD = true;
            Include_Options_FeederId = true;
            Include_Options_Schedules = true;
            Include_Wires_Conduits_Amps = true;
            Include_XFMR_OCP = true;

            // Set all Options to exist
            DoesExist_Options_General = true;
            // For exports, and for imports with no readable file, every section stays available.
            DoesExist_Options_WireCallouts = true;
            DoesExist_Options_CircuitDescriptions = true;
            DoesExist_Options_Lengths = true;
            DoesExist_Options_VoltageDrop = true;
            DoesExist_Options_SCG = true;
            DoesExist_Options_OLD = true;
            DoesExist_Options_FeederId = true;
            DoesExist_Options_Schedules = true;
            DoesExist_Wires_Conduits_Amps = true;
            DoesExist_XFMR_OCP = true;

            // This must run after the defaults above, because UpdateFromFile first clears the
            // DoesExist flags and then narrows the Include flags.
            if (IsImport)
            {
                UpdateFromFile();
            }
        }
        #endregion Constructors

        #region Public Methods
        public bool IsImport { get; set; }

        public Document Doc { get; set; }

        public UIDocument Uidoc { get; set; }

        public string FilePath { get; set; }

        public bool Include_Options_General { get; set; }

        public bool DoesExist_Options_General { get; set; }

        public bool Include_Options_WireCallouts { get; set; }

        public bool DoesExist_Options_WireCallouts { get; set; }

        public bool Include_Options_CircuitDescriptions { get; set; }

        public bool DoesExist_Options_CircuitDescriptions { get; set; }

        public bool Include_Options_Lengths { get; set; }

        public bool DoesExist_Options_Lengths { get; set; }

        public bool Include_Options_VoltageDrop { get; set; }

        public bool DoesExist_Options_VoltageDrop { get; set; }

        public bool Include_Options_SCG { get; set; }

        public bool DoesExist_Options_SCG { get; set; }

        public bool Include_Options_OLD { get; set; }

        public bool DoesExist_Options_OLD { get; set; }

        public bool Include_Options_FeederId { get; set; }

        public bool DoesExist_Options_FeederId { get; set; }

        public bool Include_Options_Schedules { get; set; }

        public bool DoesExist_Options_Schedules { get; set; }

        public bool Include_Wires_Conduits_Amps { get; set; }

        public bool DoesExist_Wires_Conduits_Amps { get; set; }

        public bool Include_XFMR_OCP { get; set; }

        public bool DoesExist_XFMR_OCP { get; set; }

        /// <summary>
        /// Writes FilePath under the key the constructor reads, so the next import starts from this
        /// file.
        /// </summary>
        public void SaveFileToProject()
        {
            var info = ElementInfo.GetDocumentInfo(Doc);
            info = ElementInfo.GetDocumentInfo(Doc);
            info.SetString("sExportCustomizationFileName", FilePath);
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// All DoesExist flags are cleared before the file's list is read, so only listed sections
        /// count as present.
        /// </summary>
        private void TurnOffDoesExist()
        {
            DoesExist_Options_General = false;
            DoesExist_Options_OLD = false;
            DoesExist_Options_WireCallouts = false;
            DoesExist_Options_CircuitDescriptions = false;
            DoesExist_Options_Lengths = false;
            DoesExist_Options_VoltageDrop = false;
            DoesExist_Options_SCG = false;
            DoesExist_Options_FeederId = false;
            DoesExist_Options_Schedules = false;
            DoesExist_Wires_Conduits_Amps = false;
            DoesExist_XFMR_OCP = false;
        }

        /// <summary>
        /// Clears the Include choice of every section the file lacks; Include flags for present
        /// sections are left as they are.
        /// </summary>
        private void CheckIncludenExist()
        {
            if (!DoesExist_Options_General) Include_Options_General = false;
            if (!DoesExist_Options_OLD) Include_Options_OLD = false;
            if (!DoesExist_Options_WireCallouts) Include_Options_WireCallouts = false;
            if (!DoesExist_Options_CircuitDescriptions) Include_Options_CircuitDescriptions = false;
            if (!DoesExist_Options_Lengths) Include_Options_Lengths = false;
            if (!DoesExist_Options_VoltageDrop) Include_Options_VoltageDrop = false;
            if (!DoesExist_Options_SCG) Include_Options_SCG = false;
            if (!DoesExist_Options_FeederId) Include_Options_FeederId = false;
            if (!DoesExist_Options_Schedules) Include_Options_Schedules = false;
            if (!DoesExist_Wires_Conduits_Amps) Include_Wires_Conduits_Amps = false;
            if (!DoesExist_XFMR_OCP) Include_XFMR_OCP = false;
        }

        /// <summary>
        /// The file starts with a version number. Then come pairs of lines: a "&lt;INCLUDE&gt;"
        /// line and a section name matching one of the display strings below.
        /// </summary>
        public void UpdateFromFile()
        {
            if (IsImport && FilePath != "" && File.Exists(FilePath))
            {
                using (StreamReader sr = new StreamReader(FilePath))
                {
                    // Files below version 5 return before any flag changes, so all sections stay
                    // present and included.
                    var value = DMUtil.atoi(sr.ReadLine());
                    if (value < 5)
                        return;
                    TurnOffDoesExist();
                    // Reading stops at the first line that is not "<INCLUDE>". This includes the
                    // end of the file, where ReadLine returns null.
                    while (sr.ReadLine() == INCLUDE_display)
                    {
                        // Names that match no display string are skipped without error.
                        var sItem = sr.ReadLine();
                        if (sItem == Options_General_display)
                        {
                            DoesExist_Options_General = true;
                        }
                        if (sItem == Options_WireCallouts_display)
                        {
                            DoesExist_Options_WireCallouts = true;
                        }
                        if (sItem == Options_CircuitDescriptions_display)
                        {
                            DoesExist_Options_CircuitDescriptions = true;
                        }
                        if (sItem == Options_Lengths_display)
                        {
                            DoesExist_Options_Lengths = true;
                        }
                        if (sItem == Options_VoltageDrop_display)
                        {
                            DoesExist_Options_VoltageDrop = true;
                        }
                        if (sItem == Options_SCG_display)
                        {
                            DoesExist_Options_SCG = true;
                        }
                        if (sItem == Options_OLD_display)
                        {
                            DoesExist_Options_OLD = true;
                        }
                        if (sItem == Options_FeederId_display)
                        {
                            DoesExist_Options_FeederId = true;
                        }
                        if (sItem == Options_Schedules_display)
                        {
                            DoesExist_Options_Schedules = true;
                        }
                        if (sItem == Wires_Conduits_Amps_display)
                        {
                            DoesExist_Wires_Conduits_Amps = true;
                        }
                        if (sItem == XFMR_OCP_display)
                        {
                            DoesExist_XFMR_OCP = true;
                        }
                    }
                    // In a version 5 file, a listed OPTIONS GENERAL section also makes the wire
                    // callout, circuit description, length and voltage drop sections present. For
                    // example, a version 5 file that lists only OPTIONS GENERAL ends with those
                    // five sections present and the other six cleared.
                    if (value < 6)
                    {
                        if (DoesExist_Options_General)
                        {
                            DoesExist_Options_WireCallouts = true;
                            DoesExist_Options_CircuitDescriptions = true;
                            DoesExist_Options_Lengths = true;
                            DoesExist_Options_VoltageDrop = true;
                        }
                    }
                    CheckIncludenExist();
                }
            }
        }
        #endregion Public Methods

        #region Display Properties
        /// <summary>
        /// These strings are both labels and the exact tokens matched in import files, so changing
        /// one stops older files from matching that section.
        /// </summary>
        public string Options_General_display => "OPTIONS GENERAL";

        public string Options_WireCallouts_display => "OPTIONS WIRECALLOUTS";

        public string Options_CircuitDescriptions_display => "OPTIONS CIRCUITDESCRIPTIONS";

        public string Options_Lengths_display => "OPTIONS LENGTHS";

        public string Options_VoltageDrop_display => "OPTIONS VOLTAGEDROP";

        public string Options_SCG_display => "OPTIONS SCG";

        public string Options_OLD_display => "OPTIONS OLD";

        public string Options_FeederId_display => "OPTIONS FEEDERID";

        public string Options_Schedules_display => "OPTIONS SCHEDULES";

        public string Wires_Conduits_Amps_display => "WIRE CONDUITS AMPS";

        public string XFMR_OCP_display => "XFMR OCP";

        /// <summary>
        /// Marker line that comes before each section name in the file.
        /// </summary>
        public string INCLUDE_display => "<INCLUDE>";
        #endregion Display Properties
    }
}
