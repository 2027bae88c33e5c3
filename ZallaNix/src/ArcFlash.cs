/*
 * Computes arc-flash results for a Revit electrical panel, writes them back to the panel's
 * parameters, and can print HTML warning labels and build a schedule of the results. Calculate
 * reads stored inputs through DMElementInfo and uses the IEEE 1584-2018 table equations when
 * voltage, bolted fault and gap fall inside the bands it checks; otherwise it falls back to the
 * Lee formula, taking trip times from the supplied TimeCurrentCurve. Labels need a fixed call
 * order: PrintSticker_CreateHTML, then PrintSticker for each panel, then
 * PrintSticker_CloseandOpenHTML, all sharing one StreamWriter and folder path. CreateSchedule
 * lists the parameters Calculate fills.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace ZallaNix
{
    [Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class ArcFlash
    {
        /// <summary>
        /// Integer codes are compared with values read through GetInt, and each is paired with sX
        /// display strings; the _metric strings express the same choice in millimeters. Calculate
        /// compares stored ints against these constants, so changing a value would change how codes
        /// already held in panel info are read.
        /// </summary>
        public const int iSize_unknown = 0;
        public const int iSize_known = 1;
        public const string sSize_unknown = "Unknown (20\"x20\"x9\")";
        public const string sSize_unknown_metric = "Unknown (500mmx500mmx230mm\")";
        public const string sSize_known = "Known";
        /// <summary>
        /// Depth codes: Calculate uses 228.6 mm for typical and the user's dArcEnclosureDepth for
        /// specific. Any other stored code, shallow included, gets 203.2 mm.
        /// </summary>
        public const int iDepth_typical = 0;
        public const int iDepth_shallow = 1;
        public const int iDepth_specific = 2;
        public const string sDepth_typical = "Typical (> 8\")";
        public const string sDepth_shallow = "Shallow (<= 8\")";
        public const string sDepth_typical_metric = "Typical (> 200mm)";
        public const string sDepth_shallow_metric = "Shallow (<= 200mm)";
        public const string sDepth_specific = "Specific";
        /// <summary>
        /// When the gap is unknown, GapMM uses 76.2 mm at or below 0.6 kV and 254 mm above, the 3"
        /// and 10" named in these labels.
        /// </summary>
        public const int iGap_unknown = 0;
        public const int iGap_known = 1;
        public const string sGap_unknown = "Unknown (3\" <= 600V, 10\" > 600V)";
        public const string sGap_unknown_metric = "Unknown (75mm <= 600V, 250mm > 600V)";
        public const string sGap_known = "Known";
        /// <summary>
        /// An unknown working distance becomes 304.8 mm in WorkingDistanceMM, the 12" of the label,
        /// whatever the voltage.
        /// </summary>
        public const int iWorkingDist_unknown = 0;
        public const int iWorkingDist_known = 1;
        public const string sWorkingDist_unknown = "Unknown (12\")";
        public const string sWorkingDist_unknown_metric = "Unknown (300mm)";
        public const string sWorkingDist_known = "Known";
        /// <summary>
        /// Unknown (0) takes the same coefficient branch as HCB in every table lookup, because the
        /// tables test the other codes and leave the rest to their final else. In Calculate it also
        /// gets the default 508 x 508 x 203.2 mm enclosure.
        /// </summary>
        public const int iElectrodeConfiguration_unknown = 0;
        public const int iElectrodeConfiguration_VCB = 1;
        public const int iElectrodeConfiguration_VCBB = 2;
        public const int iElectrodeConfiguration_HCB = 3;
        public const int iElectrodeConfiguration_VOA = 4;
        public const int iElectrodeConfiguration_HOA = 5;
        public const string sElectrodeConfiguration_unknown = "Unknown (Horizontal conductors or electrodes inside a metal box or enclosure)";
        public const string sElectrodeConfiguration_VCB = "Vertical conductors or electrodes inside a metal box or enclosure";
        public const string sElectrodeConfiguration_VCBB = "Vertical conductors or electrodes terminated in an insulating barrier inside a metal box or enclosure";
        public const string sElectrodeConfiguration_HCB = "Horizontal conductors or electrodes inside a metal box or enclosure";
        public const string sElectrodeConfiguration_VOA = "Vertical conductors or electrodes in open air";
        public const string sElectrodeConfiguration_HOA = "Horizontal conductors or electrodes in open air";

        // Retrieve the gap (in millimeters) between conductors/electrodes.
        public static double GapMM(
            DMElementInfo infoPanel, double Voc)
        {
            // Any stored code other than unknown means a gap was entered, so dArcGap is returned
            // as stored. Otherwise the default depends on Voc in kV: exactly 0.6 still counts as
            // low voltage and gets 76.2 mm, while 0.601 gets 254 mm.
            if (infoPanel.GetInt("iArcGap") != iGap_unknown)
            {
                return infoPanel.GetDouble("dArcGap");
            }
            else if (Voc <= 0.6)
                return 76.2;
            else
                return 254;
        }

        // Retrieve the working distance (in millimeters).
        public static double WorkingDistanceMM(DMElementInfo infoPanel)
        {
            // Same pattern as GapMM: a known distance comes from dArcWorkingDist, and an unknown
            // one gets the fixed 304.8 mm.
            if (infoPanel.GetInt("iArcWorkingDist") != iWorkingDist_unknown)
            {
                return infoPanel.GetDouble("dArcWorkingDist");
            }
            else
                return 304.8;
        }

        // Joules to Calories
        public static double JtoCal(double dJoules)
        {
            // The factor is the reciprocal of the 4.184 in CalToJ, so the two conversions undo
            // each other; for example 20 J/cm² becomes about 4.78 cal/cm². Calculate uses it for
            // every cal/cm² text it writes.
            return dJoules * 0.239005736;
        }

        // Calories to Joules
        public static double CalToJ(double dCalories)
        {
            return dCalories * 4.184;
        }

        // Create the HTML document for the arc flash labels.
        public static StreamWriter PrintSticker_CreateHTML(string path)
        {
            // The file name is fixed and joined with a backslash, so each run writes the same
            // arc-flash-sticker.html in the chosen folder, and File.CreateText replaces any
            // existing file. PrintSticker_CloseandOpenHTML rebuilds this exact name, so the two
            // must stay in step.
            string xfilename = path + "\\arc-flash-sticker.html";
            StreamWriter fSticker = File.CreateText(xfilename);
            fSticker.WriteLine("<html>");
            fSticker.WriteLine("<head>");
            fSticker.WriteLine("<title>");
            fSticker.WriteLine("Arc Flash Label");
            fSticker.WriteLine("</title>");
            // The stylesheet here and the warning-header image written by PrintSticker are
            // relative references. They resolve only if those files sit in the same folder as the
            // HTML.
            fSticker.WriteLine("<link rel=\"stylesheet\" type=\"text/css\" href=\"zallanix-arc-flash.css\" title=\"default\"/>");
            fSticker.WriteLine("</head>");
            fSticker.WriteLine("<body>");
            // The writer is returned open, with the body tag left unclosed. The caller appends
            // labels with PrintSticker and must finish with PrintSticker_CloseandOpenHTML, which
            // closes both the markup and the writer.
            return fSticker;
        }

        // Close the HTML document and open it in the user's web browser.
        public static void PrintSticker_CloseandOpenHTML(StreamWriter fSticker,
            string path)
        {
            // The closing tags are written before Close so the file is complete on disk before the
            // shell opens it. After this call the writer can no longer be used.
            fSticker.WriteLine("</body>");
            fSticker.WriteLine("</html>");
            fSticker.Close();
            string xfilename = path + "\\arc-flash-sticker.html";
            try
            {
                Process p = new Process();
                // With UseShellExecute the HTML path is handed to the shell, which opens it in the
                // program associated with .html files. Only UnauthorizedAccessException is caught
                // here; any other exception from Process.Start reaches the caller after the file
                // has already been written and closed.
                p.StartInfo = new ProcessStartInfo(xfilename);
                p.StartInfo.UseShellExecute = true;
                p.Start();
            }
            catch (UnauthorizedAccessException)
            {
                DMUtil.MessageBoxError("Error opening arc flash");
            }
        }

        // Append an arc flash label to the HTML document.
        public static void PrintSticker(FamilyInstance panel,
            string sPath, StreamWriter fSticker)
        {
            // A null panel is skipped silently, so a caller can pass every selected element
            // without checking first.
            if (panel == null)
                return;

            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
            // Only panels with bArcCalcFault set get a label. The same flag decides in Calculate
            // whether results are computed or blanked, so the values read below are the parameters
            // Calculate fills when the flag is set.
            if (!infoPanel.GetBool("bArcCalcFault"))
                return;

            try
            {
                // Each label is its own table, so several panels can be appended to one document
                // in sequence. Both header rows span the two columns, the first carrying the
                // warning image.
                string sWarningHeader = "zallanix-arc-flash-warning-header.gif";
                string sCSSwarningHeader = "warningHeader";
                string sAppropriatePPE = "Appropriate PPE Required";
                fSticker.WriteLine("<table width=\"100%\" class=\"sticker\">");
                fSticker.WriteLine("<thead>");
                fSticker.WriteLine("<tr>");
                fSticker.WriteLine(
                    "<th class=\"" + sCSSwarningHeader + "\" colspan=\"2\">");
                fSticker.WriteLine(
                    "<img src=\"" + sWarningHeader + "\">");
                fSticker.WriteLine("</th>");
                fSticker.WriteLine("</tr>");
                fSticker.WriteLine("<tr>");
                fSticker.WriteLine(
                    "<th class=\"subHeader\" colspan=\"2\">" +
                    "Arc-Flash and Shock Hazard<br>" + sAppropriatePPE
                    + "</th>");
                fSticker.WriteLine("</tr>");
                fSticker.WriteLine("</thead>");
                // Each row pairs a caption with a panel parameter read as text. The fault current
                // string goes through DMLicense.RealValue before " A" is appended.
                PrintStickerRow("Equipment Name:", panel.Name, fSticker);
                // The voltage text is kept in sVtoL because it is printed here and parsed again
                // below to choose the shock approach boundaries.
                string sVtoL = DMUtil.GetParamString(panel,
                    DMP.DMET_Panel_LineToLineVoltage);
                PrintStickerRow("Voltage:", sVtoL,
                    fSticker);
                PrintStickerRow("Available Fault Current:",
                    DMLicense.RealValue(DMUtil.GetParamString(panel,
                    DMP.DMET_Fault_FaultAtDevice_NoWarnings)) + " A",
                    fSticker);

                // Working distance and incident energy are copied from the text parameters
                // Calculate wrote. On the Lee path the energy text ends with the newline-separated
                // basis lines, which HTML shows as spaces within the cell.
                PrintStickerHeader("Arc-Flash Protection", fSticker);
                PrintStickerRow("Working Distance:",
                    DMUtil.GetParamString(panel,
                    DMP.DMET_ArcFlash_WorkingDistance_ft),
                    fSticker);
                PrintStickerRow("Incident Energy:",
                    DMUtil.GetParamString(panel,
                    DMP.DMET_ArcFlash_MaximumIncidentEnergy_cal),
                    fSticker);

                // The boundary text is the larger of the full and reduced boundaries on the IEEE
                // path, or Dprime on the Lee path, as Calculate wrote it.
                PrintStickerHeader("Arc-Flash Boundary", fSticker);
                PrintStickerRow("Distance:",
                    DMUtil.GetParamString(panel,
                    DMP.DMET_ArcFlash_ProtectionBoundaryDistance_ft),
                    fSticker);

                PrintStickerHeader("Shock Protection", fSticker);
                // Both approach boundaries default to "?". They keep that value when the voltage
                // parameter is null or the parsed value is above 36,000.
                string sLimitedApproach = "?";
                string sRestrictedApproach = "?";
                if (sVtoL != null)
                {
                    // atof turns the parameter text into a number, and Convert.ToInt32 rounds it
                    // to the nearest integer before the band tests. The comparisons treat it as
                    // volts: for example "480" fails the 150 test, lands in the 750 band, and
                    // prints 3'-6" and 1'.
                    int iVtoL = Convert.ToInt32(DMUtil.atof(sVtoL));
                    if (iVtoL <= 150)
                    {
                        sLimitedApproach = "3'-6\"";
                        sRestrictedApproach = "Avoid contact";
                    }
                    else if (iVtoL <= 750)
                    {
                        sLimitedApproach = "3'-6\"";
                        sRestrictedApproach = "1'";
                    }
                    else if (iVtoL <= 15000)
                    {
                        sLimitedApproach = "5'";
                        sRestrictedApproach = "2'-2\"";
                    }
                    else if (iVtoL <= 36000)
                    {
                        sLimitedApproach = "6'";
                        sRestrictedApproach = "2'-7\"";
                    }
                }
                PrintStickerRow("Limited Approach Boundary:",
                    sLimitedApproach, fSticker);
                PrintStickerRow("Restricted Approach Boundary:",
                    sRestrictedApproach, fSticker);

                // The label is dated with today's date in the current culture's short format, not
                // the date the results were calculated.
                PrintStickerHeader("Date: "
                    + DateTime.Today.ToShortDateString(), fSticker);
                // Only the table is closed here. The body and html tags are left for
                // PrintSticker_CloseandOpenHTML.
                fSticker.WriteLine("</table>"); 
            }
            catch (UnauthorizedAccessException)
            {
                // On either of these two exception types a message is shown and the method returns
                // normally. Rows already written for this label stay in the file.
                DMUtil.MessageBoxError("You do not have the required "
                    + "permissions to create a file in the selected folder.");
            }
            catch (DirectoryNotFoundException)
            {
                DMUtil.MessageBoxError("The selected folder cannot be found.");
            }
        }

        // Print a single line in the arc flash label.
        private static void PrintStickerRow(
            string sLabel, string sValue, StreamWriter sFile)
        {
            // Writes one two-column row. The caller's table supplies the surrounding tags, so this
            // must run between the thead and the closing table tag.
            sFile.WriteLine("<tr><td>" + sLabel + "</td>");
            sFile.WriteLine("<td>" + sValue + "</td></tr>");
        }

        // Print the header in the arc flash label.
        private static void PrintStickerHeader(string sLabel,
            StreamWriter sFile)
        {
            // Section headers use the subHeader class and span both columns, matching the header
            // row layout written in PrintSticker.
            sFile.WriteLine(
                "<tr><td class=\"subHeader\" colspan=\"2\">"
                + sLabel + "</td></tr>");
        }

        // Calculate the arc flash results.
        public static bool Calculate(FamilyInstance panel,
            TimeCurrentCurve tcc,
            ref bool bDisplayError)
        {
            // Returns false only for a null panel. Every other path, whether it blanks or
            // calculates, returns true.
            if (panel == null)
                return false;

            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);

            // Voc is the panel's line-to-line voltage divided by 1000, in kV, the unit every range
            // test and equation below expects.
            double Voc = DistributionEquipment.
                GetVoltageLineToLine(panel) / 1000.0; // kilovolts
            // When bArcCalcFault is off, every result is blanked instead of calculated: text
            // parameters get empty strings, the calculate flag gets No, numeric parameters get 0,
            // and the old_ parameters are cleared too. The method returns before
            // SaveDuringTransaction, so panel info is not saved on this path.
            if (!infoPanel.GetBool("bArcCalcFault"))
            {
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_MaximumIncidentEnergy_cal, "", true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_MaximumIncidentEnergy_J, "", true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_WorkingDistance_ft, "", true);
                DMUtil.SetParam(panel, DMP.DMET_ArcFlash_WorkingDistance_mm,
                    "", true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ProtectionBoundaryDistance_ft, "",
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ProtectionBoundaryDistance_mm, "",
                    true);
                // Each text goes through Options.filter before it is set. Here the calculate flag
                // becomes No, which CreateSchedule's filter uses to drop panels, and the detail
                // texts become empty.
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_Calculate,
                    Options.filter(panel, "No"),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ElectrodeConfiguration,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_EnclosureWidth_inch,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_EnclosureWidth_mm,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_EnclosureHeight_inch,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_EnclosureHeight_mm,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_EnclosureDepth_inch,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_EnclosureDepth_mm,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ConductorGap_inch,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ConductorGap_mm,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_TripTime,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_TripTimeAtMaximumCurrent,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_TripTimeAtReducedCurrent,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ArcingCurrentMaximum,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ArcingCurrentReduced,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_cal,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_J,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtReducedCurrent_cal,
                    Options.filter(panel, ""),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtReducedCurrent_J,
                    Options.filter(panel, ""),
                    true);

                // Numeric counterparts are zeroed, so anything reading the numeric parameters sees
                // 0 rather than a result from an earlier calculation.
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_MaximumIncidentEnergy, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_WorkingDistance, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ProtectionBoundaryDistance, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_EnclosureWidth, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_EnclosureHeight, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_EnclosureDepth, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ConductorGap, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_TripTime, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_TripTimeAtMaximumCurrent, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_TripTimeAtReducedCurrent, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ArcingCurrentMaximum, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ArcingCurrentReduced, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_IncidentEnergyAtMaximumCurrent, 0);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_IncidentEnergyAtReducedCurrent, 0);

                // The old_ text parameters are set to the same blanked values as their current
                // counterparts.
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_MaximumIncidentEnergy_cal, "");
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_MaximumIncidentEnergy_J, "");
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_WorkingDistance_ft, "");
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_WorkingDistance_mm, "");
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_ProtectionBoundaryDistance_ft, "");
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_ProtectionBoundaryDistance_mm, "");
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_Calculate,
                    Options.filter(panel, "No"));
                return true;
            }
            // dFault is the bolted fault in amperes, and dividing by 1000 gives kA, the unit the
            // range test and equations use. For example, 25,000 A becomes 25 kA.
            double Bolted = infoPanel.GetDouble("dFault") / 1000.0; // kA
            double G = GapMM(infoPanel, Voc);
            // ss and si are the gap's display texts in mm and inches. For an unknown gap they are
            // replaced just below with labelled defaults.
            string ss = DMUtil.millimeterToString(G);
            string si = DMUtil.millimeterToInchString(G);
            // The labels match GapMM's defaults: 76.2 mm (3") up to 0.6 kV and 254 mm (10") above,
            // tested with the same <= 0.6 comparison.
            if (infoPanel.GetInt("iArcGap") == iGap_unknown)
            {
                if (Voc <= 0.6)
                {
                    ss = "Unknown (76.2 mm)";
                    si = "Unknown (3\")";
                }
                else
                {
                    ss = "Unknown (254 mm)";
                    si = "Unknown (10\")";
                }
            }
            // D is the working distance in mm. W, H and DEPTH stay 0 for open-air configurations,
            // whose enclosure strings also stay empty and are written out that way at the end.
            double D = WorkingDistanceMM(infoPanel);
            double W = 0;
            double H = 0;
            double DEPTH = 0;
            // Electrode configuration
            // VERTICAL = Vertical
            // HORIZONTAL = Horizontal
            // CB = Box (as in "box")
            // OA = Open Air
            // Unknown (HCB) = HORIZONTAL CONDUCTOR, UNKNOWN ENCLOSURE
            //                 AND UNKNOWN LENGTH
            int EC = infoPanel.GetInt("iArcElectrodeConfiguration");
            string sWidthMM = "";
            string sWidthIn = "";
            string sHeightMM = "";
            string sHeightIn = "";
            string sDepthMM = "";
            string sDepthIn = "";
            // Enclosure size is read only for configurations other than VOA and HOA. Open-air
            // panels skip this block and later keep Cf at 1.
            if (EC != iElectrodeConfiguration_VOA && EC != iElectrodeConfiguration_HOA) // not VOA or HOA
            {
                // Entered dimensions are used only when the configuration is VCB, VCBB or HCB and
                // the size is flagged known. An unknown configuration falls to the defaults in the
                // else even if dimensions were entered.
                if ((EC == iElectrodeConfiguration_VCB || EC == iElectrodeConfiguration_VCBB || EC == iElectrodeConfiguration_HCB) // VCB, VCBB, or HCB
                    && infoPanel.GetInt("iArcEnclosureSize") == iSize_known)
                {
                    W = infoPanel.GetDouble("dArcEnclosureWidth");
                    H = infoPanel.GetDouble("dArcEnclosureHeight");
                    sWidthMM = DMUtil.millimeterToString(W);
                    sWidthIn = DMUtil.millimeterToInchString(W);
                    sHeightMM = DMUtil.millimeterToString(H);
                    sHeightIn = DMUtil.millimeterToInchString(H);
                    // Depth is 228.6 mm for typical, the entered value for specific, and 203.2 mm
                    // for every other code. The exact value matters because bBig below compares
                    // DEPTH against 203.2.
                    if (infoPanel.GetInt("iArcEnclosureDepth") ==
                        iDepth_typical)
                    {
                        // 228.6 mm exceeds 203.2, so a typical depth makes bBig true even for a
                        // narrow, short low-voltage box.
                        DEPTH = 228.6;
                        sDepthMM = "Typical (> 203.2 mm)";
                        sDepthIn = sDepth_typical;
                    }
                    else if (infoPanel.GetInt("iArcEnclosureDepth") ==
                        iDepth_specific)
                    {
                        DEPTH = infoPanel.GetDouble("dArcEnclosureDepth");
                        sDepthMM = DMUtil.millimeterToString(DEPTH);
                        sDepthIn = DMUtil.millimeterToInchString(DEPTH);
                    }
                    else
                    {
                        // The shallow depth is exactly 203.2 mm, which still satisfies DEPTH <=
                        // 203.2 in the bBig test.
                        DEPTH = 203.2;
                        sDepthMM = "Typical (<= 203.2 mm)";
                        sDepthIn = "Typical (<= 8\")";
                    }
                }
                else
                {
                    // With the defaults, W and H equal 508 rather than falling under it, so bBig
                    // below is true for every panel that takes this branch.
                    W = 508; // DEFAULT_WIDTH;
                    H = 508; // DEFAULT_HEIGHT;
                    DEPTH = 203.2; // DEFAULT_DEPTH
                    sWidthMM = "Unknown (508 mm)";
                    sWidthIn = "Unknown (20\")";
                    sHeightMM = "Unknown (508 mm)";
                    sHeightIn = "Unknown (20\")";
                    sDepthMM = "Unknown (Typical, > 203.2 mm)";
                    sDepthIn = "Unknown (Typical, > 8\")";
                }
            }

            // All bounds are inclusive, and GapMM's unknown-gap defaults sit exactly on the upper
            // gap limits, so an unknown gap on its own never sends a panel to the Lee method. For
            // example, 0.48 kV at 20 kA with an unknown gap (76.2 mm) passes, while 0.48 kV at 120
            // kA fails and goes to the else branch.
            if (Voc >= 0.208
                && Voc <= 15
                && (    // 208-600V, Ibf 0.5kA-106kA, Gap 6.35-76.2mm
                        (Voc <= 0.6
                        && Bolted >= 0.5
                        && Bolted <= 106
                        && G >= 6.35
                        && G <= 76.2
                        )
                        ||
                        (
                        // 601-15,000V, Ibf 0.2kA-65kA, Gap 19.05-254mm
                        Voc > 0.6
                        && Bolted >= 0.2
                        && Bolted <= 65
                        && G >= 19.05
                        && G <= 254
                        )
                    )
                )
            {
                // Calculate using IEEE 1584-2018

                // Equation 1
                double Iarc600 = ieee1584_2018_equation1(EC, 600,
                    Bolted, G);

                // These stay 0 unless Voc exceeds 0.6, and the low-voltage path does not read
                // them. VarCF, computed next, is a sixth-degree polynomial in Voc with table 2
                // coefficients, and each reduced current is a full current times (1 - 0.5 ×
                // VarCF).
                double Iarc_600 = 0;
                double Iarc_2700 = 0;
                double Iarc_14300 = 0;
                double Iarc85_600 = 0;
                double Iarc85_2700 = 0;

                // Equation 27 to adjust currents
                double VarCF = (ieee1584_2018_table2(EC, 1) * Math.Pow(Voc, 6.0)
                    + ieee1584_2018_table2(EC, 2) * Math.Pow(Voc, 5.0)
                    + ieee1584_2018_table2(EC, 3) * Math.Pow(Voc, 4.0)
                    + ieee1584_2018_table2(EC, 4) * Math.Pow(Voc, 3.0)
                    + ieee1584_2018_table2(EC, 5) * Math.Pow(Voc, 2.0)
                    + ieee1584_2018_table2(EC, 6) * Voc
                    + ieee1584_2018_table2(EC, 7));

                // Iarc_mean13 and Iarc85_mean13 end up as the full and reduced arcing currents in
                // kA at the panel's own voltage. They set the trip times and, at or below 0.6 kV,
                // feed the energy and boundary equations directly.
                double Iarc_mean13 = 0;
                double Iarc85_mean13 = 0;

                // Above 0.6 kV the current is found at 0.6, 2.7 and 14.3 kV and interpolated to
                // Voc. Iarc_600 holds the reduced 600 V current, Iarc85_600 the reduced 2700 V
                // current and Iarc85_2700 the reduced 14300 V current, and the energy and boundary
                // calls below pair them that way.
                if (Voc > 0.6)
                {
                    // Equation 1
                    Iarc_2700 = ieee1584_2018_equation1(
                        EC, 2700, Bolted, G);

                    // Equation 1
                    Iarc_14300 = ieee1584_2018_equation1(
                        EC, 14300, Bolted, G);

                    // Equation 12
                    Iarc_600 = Iarc600 * (1 - 0.5 * VarCF);

                    // Equation 27
                    Iarc85_600 = Iarc_2700 * (1 - 0.5 * VarCF);

                    // Equation 27
                    Iarc85_2700 = Iarc_14300 * (1 - 0.5 * VarCF);

                    // This is a straight line through the 2.7 and 14.3 kV currents, evaluated at
                    // Voc: at 2.7 it gives Iarc_2700 and at 14.3 it gives Iarc_14300. The reduced
                    // line below does the same through the reduced 2700 and 14300 values.
                    double Iarc_Intermediate = (Iarc_14300 - Iarc_2700) /
                        (14.3 - 2.7) * (Voc - 14.3) + Iarc_14300;

                    double Iarc85_Intermediate = (Iarc85_2700 - Iarc85_600) /
                        (14.3 - 2.7) * (Voc - 14.3) + Iarc85_2700;

                    // Between 0.6 and 2.7 kV a second line through the 0.6 and 2.7 kV values is
                    // blended with the first, with weights (2.7 - Voc)/2.1 and (Voc - 0.6)/2.1. At
                    // 1.65 kV each line counts half, and at 2.7 kV the blend equals the else
                    // branch, so the result has no jump at that voltage.
                    if (Voc <= 2.7)
                    {
                        double Iarc13_Intermediate =
                            (Iarc_2700 - Iarc600) /
                            (2.7 - 0.6) * (Voc - 2.7) + Iarc_2700;

                        double Iarc85_13_Intermediate =
                            (Iarc85_600 - Iarc_600) /
                            (2.7 - 0.6) * (Voc - 2.7) + Iarc85_600;

                        Iarc_mean13 = Iarc13_Intermediate
                            * (2.7 - Voc) / (2.7 - 0.6)
                            + Iarc_Intermediate * (Voc - 0.6) / (2.7 - 0.6);
                        Iarc85_mean13 = Iarc85_13_Intermediate
                            * (2.7 - Voc) / (2.7 - 0.6)
                            + Iarc85_Intermediate * (Voc - 0.6) / (2.7 - 0.6);
                    }
                    else
                    {
                        // From 2.7 kV up only the 2.7 to 14.3 kV line is used, and it extrapolates
                        // for Voc between 14.3 and 15.
                        Iarc_mean13 = Iarc_Intermediate;
                        Iarc85_mean13 = Iarc85_Intermediate;
                    }
                }
                else
                {
                    // Equation 25
                    Iarc_mean13 =
                        ieee1584_2018_equation25(
                        Voc, Iarc600, Bolted);
                    // Equation 12 and Equation 27
                    Iarc85_mean13 = Iarc_mean13 * (1 - 0.5 * VarCF);
                }

                // Trip times come from the time-current curve at the full and reduced arcing
                // currents in kA, with the flag true for the full case and false for the reduced
                // one. They are multiplied by 1000 because the energy and boundary equations take
                // milliseconds.
                double TripTime100 = tcc.TripTime(
                    panel, Iarc_mean13, true) * 1000.0;
                double TripTime85 = tcc.TripTime(
                    panel, Iarc85_mean13, false) * 1000.0;

                // Calculate Cf
                double Cf = 1.0;
                // Cf stays 1.0 for open-air configurations, and only boxed ones compute it from
                // the enclosure size.
                if (EC != iElectrodeConfiguration_VOA && EC != iElectrodeConfiguration_HOA) // not VOA or HOA
                {
                    // bBig is false only when all four hold: Voc under 0.6 (so 0.6 itself counts
                    // as big), width and height under 508 mm, and depth at most 203.2 mm. bBig is
                    // passed to table 7 as its bTypical flag.
                    bool bBig = !(Voc < 0.6 && W < 508 && H < 508
                        && DEPTH <= 203.2);
                    // Each dimension becomes an equivalent size in inches: under 508 mm it is 20
                    // for a big box or the true size for a small one, and 508 to 660.4 mm uses the
                    // true size. Larger sizes go through equation 11, and from 1244.5 mm up the
                    // size is evaluated at 1244.6 mm.
                    double ConverterW = 0;
                    if (W < 508)
                    {
                        if (bBig)
                        {
                            // A big box narrower than 508 mm is counted as 20 in wide.
                            ConverterW = 20;
                        }
                        else
                        {
                            // A small box keeps its true width in inches, so averages under 20
                            // reach the small-box table 7 coefficients.
                            ConverterW = DMUtil.mmToInch(W);
                        }
                    }
                    else if (W <= 660.4)
                    {
                        ConverterW = DMUtil.mmToInch(W);
                    }
                    else if (W < 1244.5)
                    {
                        // For example, an HCB box 900 mm wide at 4.16 kV gets the factor (4.16 +
                        // 10) / 22 ≈ 0.644, so 660.4 + 239.6 × 0.644 ≈ 814.6 mm before conversion
                        // to inches.
                        ConverterW = ieee1584_2018_equation11(W, Voc, EC);
                    }
                    else
                    {
                        // Every width from 1244.5 mm up gives the same result, the equation 11
                        // value at 1244.6 mm.
                        ConverterW = ieee1584_2018_equation11(1244.6, Voc, EC);
                    }

                    // Height follows the same steps as width through equation 12, which evaluates
                    // the same expression as equation 11.
                    double ConverterH = 0;
                    if (H < 508)
                    {
                        if (bBig)
                        {
                            ConverterH = 20;
                        }
                        else
                        {
                            ConverterH = DMUtil.mmToInch(H);
                        }
                    }
                    else if (H <= 660.4)
                    {
                        ConverterH = DMUtil.mmToInch(H);
                    }
                    else if (H < 1244.5)
                    {
                        ConverterH = ieee1584_2018_equation12(H, Voc, EC);
                    }
                    else
                    {
                        ConverterH = ieee1584_2018_equation12(1244.6, Voc, EC);
                    }

                    // For a big box the average is raised to at least 20 and Cf is the table 7
                    // quadratic itself; for a small box Cf is its reciprocal. For HCB, a big box
                    // averaging 20 gives -0.0001923×400 + 0.01935×20 + 0.6899 ≈ 1.000, so Cf ≈ 1.
                    // A small box averaging 14 gives -0.0005556×196 + 0.03722×14 + 0.4778 ≈ 0.890,
                    // so Cf ≈ 1.124.
                    double ConverterAverage = (ConverterH + ConverterW) / 2.0;
                    if (bBig)
                    {
                        // The floor means a big box never takes its Cf from an average below 20,
                        // even when both converted sizes come out smaller.
                        ConverterAverage = Math.Max(ConverterAverage, 20);
                        Cf = ieee1584_2018_table7(EC, bBig, 1) *
                            Math.Pow(ConverterAverage, 2) +
                            ieee1584_2018_table7(EC, bBig, 2) *
                            ConverterAverage +
                            ieee1584_2018_table7(EC, bBig, 3);
                    }
                    else
                    {
                        double equation27denominator =
                            ieee1584_2018_table7(EC, bBig, 1) *
                            Math.Pow(ConverterAverage, 2) +
                            ieee1584_2018_table7(EC, bBig, 2) *
                            ConverterAverage +
                            ieee1584_2018_table7(EC, bBig, 3);
                        // Cf enters the energy and boundary equations as log10(1/Cf), so a Cf
                        // above 1 lowers the result. Cf ≈ 1.124 scales energy by about 0.89.
                        Cf = 1 / equation27denominator;
                    }
                }

                // Incident energy follows the same scheme as the current. Above 0.6 kV it is
                // computed at 0.6, 2.7 and 14.3 kV with equations 3, 4 and 5 and interpolated to
                // Voc with the same lines and weights; at or below 0.6 kV equation 6 gives it
                // directly. Results are in J/cm², the unit appended to the texts below.
                double Emaximum100 = 0;
                double Emaximum85 = 0;
                if (Voc > 0.6)
                {
                    // Each trio shares one trip time, taken at the interpolated current for its
                    // case, plus the same G, Ibf, D and Cf. Only the table and the arcing current
                    // change; the reduced trio uses the reduced current at each voltage point.
                    double Emaximum100_600 = ieee1584_2018_equation3(TripTime100, G, Iarc600, Bolted, D, Cf, EC);
                    double Emaximum100_2700 = ieee1584_2018_equation4(TripTime100, G, Iarc_2700, Bolted, D, Cf, EC);
                    double Emaximum100_14300 = ieee1584_2018_equation5(TripTime100, G, Iarc_14300, Bolted, D, Cf, EC);
                    double Emaximum85_600 = ieee1584_2018_equation3(TripTime85, G, Iarc_600, Bolted, D, Cf, EC);
                    double Emaximum85_2700 = ieee1584_2018_equation4(TripTime85, G, Iarc85_600, Bolted, D, Cf, EC);
                    double Emaximum85_14300 = ieee1584_2018_equation5(TripTime85, G, Iarc85_2700, Bolted, D, Cf, EC);

                    // This is the same straight line through the 2.7 and 14.3 kV points used for
                    // the currents, here applied to energy.
                    double Intermediate_100 = (Emaximum100_14300 - Emaximum100_2700) /
                        (14.3 - 2.7)
                        * (Voc - 14.3) + Emaximum100_14300;
                    double Intermediate_85 = (Emaximum85_14300 - Emaximum85_2700) /
                        (14.3 - 2.7)
                        * (Voc - 14.3) + Emaximum85_14300;

                    if (Voc <= 2.7)
                    {
                        double Intermediate13_100 = (Emaximum100_2700 - Emaximum100_600) /
                            (2.7 - 0.6)
                            * (Voc - 2.7) + Emaximum100_2700;
                        double Intermediate13_85 = (Emaximum85_2700 - Emaximum85_600) /
                            (2.7 - 0.6)
                            * (Voc - 2.7) + Emaximum85_2700;

                        // Same distance weighting as the currents: at 0.6 kV only the lower line
                        // counts, and at 2.7 kV only the upper one.
                        Emaximum100 = Intermediate13_100 * (2.7 - Voc) / (2.7 - 0.6)
                            + Intermediate_100 * (Voc - 0.6) / (2.7 - 0.6);
                        Emaximum85 = Intermediate13_85 * (2.7 - Voc) / (2.7 - 0.6)
                            + Intermediate_85 * (Voc - 0.6) / (2.7 - 0.6);
                    }
                    else
                    {
                        Emaximum100 = Intermediate_100;
                        Emaximum85 = Intermediate_85;
                    }
                }
                else
                {
                    // Equation 6 takes Iarc600 for the term divided by the Ibf polynomial and the
                    // final arcing current, full or reduced, for the log term. Equations 3 to 5
                    // pass one current to both places.
                    Emaximum100 = ieee1584_2018_equation6(TripTime100, G, Iarc600, Iarc_mean13, Bolted, D, Cf, EC);
                    Emaximum85 = ieee1584_2018_equation6(TripTime85, G, Iarc600, Iarc85_mean13, Bolted, D, Cf, EC);
                }

                // Boundaries reuse the energy structure with equations 7 to 10 and the same
                // interpolation above 0.6 kV. The boundary formula drops the index 12 log10(D)
                // term and divides the rest by minus that coefficient, so D is not an input.
                double Dboundary100 = 0;
                double Dboundary85 = 0;
                if (Voc > 0.6)
                {
                    double Dboundary100_600 = ieee1584_2018_equation7(TripTime100, G, Iarc600, Bolted, Cf, EC);
                    double Dboundary100_2700 = ieee1584_2018_equation8(TripTime100, G, Iarc_2700, Bolted, Cf, EC);
                    double Dboundary100_14300 = ieee1584_2018_equation9(TripTime100, G, Iarc_14300, Bolted, Cf, EC);
                    double Dboundary85_600 = ieee1584_2018_equation7(TripTime85, G, Iarc_600, Bolted, Cf, EC);
                    double Dboundary85_2700 = ieee1584_2018_equation8(TripTime85, G, Iarc85_600, Bolted, Cf, EC);
                    double Dboundary85_14300 = ieee1584_2018_equation9(TripTime85, G, Iarc85_2700, Bolted, Cf, EC);

                    double Intermediate_100 = (Dboundary100_14300 - Dboundary100_2700) /
                        (14.3 - 2.7)
                        * (Voc - 14.3) + Dboundary100_14300;
                    double Intermediate_85 = (Dboundary85_14300 - Dboundary85_2700) /
                        (14.3 - 2.7)
                        * (Voc - 14.3) + Dboundary85_14300;

                    if (Voc <= 2.7)
                    {
                        double Intermediate13_100 = (Dboundary100_2700 - Dboundary100_600) /
                            (2.7 - 0.6)
                            * (Voc - 2.7) + Dboundary100_2700;
                        double Intermediate13_85 = (Dboundary85_2700 - Dboundary85_600) /
                            (2.7 - 0.6)
                            * (Voc - 2.7) + Dboundary85_2700;

                        Dboundary100 = Intermediate13_100 * (2.7 - Voc) / (2.7 - 0.6)
                            + Intermediate_100 * (Voc - 0.6) / (2.7 - 0.6);
                        Dboundary85 = Intermediate13_85 * (2.7 - Voc) / (2.7 - 0.6)
                            + Intermediate_85 * (Voc - 0.6) / (2.7 - 0.6);
                    }
                    else
                    {
                        Dboundary100 = Intermediate_100;
                        Dboundary85 = Intermediate_85;
                    }
                }
                else
                {
                    Dboundary100 = ieee1584_2018_equation10(TripTime100, G, Iarc600, Iarc_mean13, Bolted, Cf, EC);
                    Dboundary85 = ieee1584_2018_equation10(TripTime85, G, Iarc600, Iarc85_mean13, Bolted, Cf, EC);
                }

                // Arcing currents change from kA to amperes only after every equation has used
                // them in kA.
                Iarc_mean13 = Iarc_mean13 * 1000.0;
                Iarc85_mean13 = Iarc85_mean13 * 1000.0;

                double TripTimeAtMaximumCurrent = TripTime100 / 1000.0;
                double TripTimeAtReducedCurrent = TripTime85 / 1000.0;
                // TripTime100 is reused to hold, in seconds, the trip time of whichever case gives
                // the larger energy, and a tie picks the reduced case. It feeds both TripTime
                // parameters below.
                if (Emaximum100 > Emaximum85)
                    TripTime100 = TripTimeAtMaximumCurrent;
                else
                    TripTime100 = TripTimeAtReducedCurrent;

                // Panel info keeps both cases and the larger boundary. sLeeBasis is emptied so a
                // reason stored by an earlier Lee calculation on this panel does not remain.
                infoPanel.SetDouble("dArcTime100", TripTimeAtMaximumCurrent);
                infoPanel.SetDouble("dArcTime85", TripTimeAtReducedCurrent);
                infoPanel.SetDouble("dArcCurrent100", Iarc_mean13);
                infoPanel.SetDouble("dArcCurrent85", Iarc85_mean13);
                infoPanel.SetDouble("dArcIncidentEnergy100", Emaximum100);
                infoPanel.SetDouble("dArcIncidentEnergy85", Emaximum85);
                // Only the larger of the two boundaries is kept, in mm.
                infoPanel.SetDouble("dArcFPBDistance",
                    Math.Max(Dboundary100, Dboundary85));
                infoPanel.SetString("sLeeBasis", "");

                // Reported energy is the larger of the two cases, converted with JtoCal for the
                // cal/cm² text. Energy texts use N2, two decimals with group separators in the
                // current culture.
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_MaximumIncidentEnergy_cal,
                    Options.filter(panel,
                    JtoCal(Math.Max(Emaximum100, Emaximum85)).ToString("N2")
                    + " cal/cm²"),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_MaximumIncidentEnergy_J,
                    Options.filter(panel,
                    Math.Max(Emaximum100, Emaximum85).ToString("N2")
                    + " J/cm²"),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_WorkingDistance_ft,
                    Options.filter(panel, DMUtil.millimeterToFootString(D)),
                    true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_WorkingDistance_mm,
                    Options.filter(panel, DMUtil.millimeterToString(D)),
                    true);
                // The reported boundary is the larger of the full- and reduced-current boundaries,
                // written as feet text and as mm text.
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ProtectionBoundaryDistance_ft,
                    Options.filter(panel,
                    DMUtil.millimeterToFootString(Math.Max(Dboundary100,
                    Dboundary85))), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ProtectionBoundaryDistance_mm,
                    Options.filter(panel, DMUtil.millimeterToString(
                    Math.Max(Dboundary100, Dboundary85))), true);
                DMUtil.SetParam(panel, DMP.DMET_ArcFlash_Calculate,
                    Options.filter(panel, "Yes"), true);

                // Trip times are shown in seconds with up to three decimals, with trailing zeros
                // dropped.
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_TripTime,
                    Options.filter(panel,
                    TripTime100.ToString("0.###")), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_TripTimeAtMaximumCurrent,
                    Options.filter(panel, TripTimeAtMaximumCurrent.ToString("0.###")), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_TripTimeAtReducedCurrent,
                    Options.filter(panel, TripTimeAtReducedCurrent.ToString("0.###")), true);
                // Currents are shown in whole amperes with group separators; for example, 14.775
                // kA appears as 14,775 A.
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ArcingCurrentMaximum,
                    Options.filter(panel, Iarc_mean13.ToString("N0") + " A"), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ArcingCurrentReduced,
                    Options.filter(panel,
                    Iarc85_mean13.ToString("N0") + " A"), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_cal,
                    Options.filter(panel, JtoCal(Emaximum100).ToString("N2")
                    + " cal/cm²"), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_J,
                    Options.filter(panel, Emaximum100.ToString("N2")
                    + " J/cm²"), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtReducedCurrent_cal,
                    Options.filter(panel, JtoCal(Emaximum85).ToString("N2")
                    + " cal/cm²"), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtReducedCurrent_J,
                    Options.filter(panel, Emaximum85.ToString("N2")
                    + " J/cm²"), true);

                // Save the raw numeric values
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_MaximumIncidentEnergy,
                    Math.Max(Emaximum100, Emaximum85));
                // Distances are stored as feet through mmToFeet, while energies stay in J/cm²,
                // currents in amperes and trip times in seconds.
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_WorkingDistance,
                    DMUtil.mmToFeet(D));
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ProtectionBoundaryDistance,
                    DMUtil.mmToFeet(Math.Max(Dboundary100,
                    Dboundary85)));
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_TripTime,
                    TripTime100);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_TripTimeAtMaximumCurrent,
                    TripTimeAtMaximumCurrent);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_TripTimeAtReducedCurrent,
                    TripTimeAtReducedCurrent);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ArcingCurrentMaximum,
                    Iarc_mean13);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ArcingCurrentReduced,
                    Iarc85_mean13);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_IncidentEnergyAtMaximumCurrent,
                    Emaximum100);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_IncidentEnergyAtReducedCurrent,
                    Emaximum85);

                // The old_ parameters get the same texts as their current counterparts, so both
                // sets agree after each calculation.
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_MaximumIncidentEnergy_cal,
                    Options.filter(panel,
                    JtoCal(Math.Max(Emaximum100, Emaximum85)).ToString("N2")
                    + " cal/cm²"));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_MaximumIncidentEnergy_J,
                    Options.filter(panel,
                    Math.Max(Emaximum100, Emaximum85).ToString("N2")
                    + " J/cm²"));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_WorkingDistance_ft,
                    Options.filter(panel,
                    DMUtil.millimeterToFootString(D)));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_WorkingDistance_mm,
                    Options.filter(panel,
                    DMUtil.millimeterToString(D)));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_ProtectionBoundaryDistance_ft,
                    Options.filter(panel,
                    DMUtil.millimeterToFootString(Math.Max(Dboundary100,
                    Dboundary85))));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_ProtectionBoundaryDistance_mm,
                    Options.filter(panel, DMUtil.millimeterToString(
                    Math.Max(Dboundary100, Dboundary85))));
                DMUtil.SetOldParam(panel, DMP.old_DMET_ArcFlash_Calculate,
                    Options.filter(panel, "Yes"));
            }
            else
            {
                // Lee Method or voltage out of range
                double L = tcc.TripTime(panel, Bolted, true) * 1000; // in ms
                // The Lee formula: E = 2.142e6 × V(kV) × Ibf(kA) × t(s) / D(mm)². Working
                // distance D is squared, so halving D quadruples E.
                double E = 2.142E6 * Voc * Bolted * (L / 1000.0 / (D * D));
                // Setting E to 5 in the Lee formula and solving for distance gives Dprime in mm.
                // For example, at 0.12 kV, 20 kA and a 100 ms trip, E at 304.8 mm is about 5.53
                // J/cm², and Dprime is √(514,080 / 5) ≈ 320.6 mm.
                double Dprime = Math.Sqrt(2.142E6 * Voc * Bolted
                    * (L / 1000.0 / 5.0));
                // Lee uses one trip time, taken at the bolted current with the flag true, so the
                // full and reduced cases are identical. L is then reassigned from ms to seconds
                // for the outputs.
                double TripTimeAtMaximumCurrent = L / 1000.0;
                double TripTimeAtReducedCurrent = L / 1000.0;
                L = TripTimeAtMaximumCurrent;

                // Both cases store the same trip time and the same energy.
                infoPanel.SetDouble("dArcTime100", TripTimeAtMaximumCurrent);
                infoPanel.SetDouble("dArcTime85", TripTimeAtReducedCurrent);
                // Both arcing-current entries record the bolted current converted to amperes.
                infoPanel.SetDouble("dArcCurrent100", Bolted * 1000.0);
                infoPanel.SetDouble("dArcCurrent85", Bolted * 1000.0);
                infoPanel.SetDouble("dArcIncidentEnergy100", E);
                infoPanel.SetDouble("dArcIncidentEnergy85", E);
                infoPanel.SetDouble("dArcFPBDistance", Dprime);
                // sBasis starts on a new line and gets at most one reason, tested in order
                // voltage, then fault current, then gap. It is appended to every energy text so
                // the parameter shows why Lee was used; at 0.12 kV it reads "Lee Method" then
                // "Voltage < 208V" on separate lines.
                string sBasis = "\nLee Method";
                if (Voc < 0.208)
                {
                    sBasis += "\nVoltage < 208V";
                }
                else if (Voc > 15)
                {
                    sBasis += "\nVoltage > 15,000V";
                }
                else if (Voc <= 0.6)
                {
                    // Low-voltage reasons are tested in order: fault below 0.5 kA, fault above 106
                    // kA, gap below 6.35 mm, gap above 76.2 mm. Only the first match is recorded.
                    if (Bolted < 0.5)
                    {
                        sBasis += "\nFault < 500A";
                    }
                    else if (Bolted > 106)
                    {
                        sBasis += "\nFault > 106,000A";
                    }
                    else if (G < 6.35)
                    {
                        sBasis += "\nGap < 0.25\"";
                    }
                    else if (G > 76.2)
                    {
                        sBasis += "\nGap > 3\"";
                    }
                }
                else
                {
                    // Above 0.6 kV the same order applies with the 0.2 to 65 kA and 19.05 to 254
                    // mm limits.
                    if (Bolted < 0.2)
                    {
                        sBasis += "\nFault < 200A";
                    }
                    else if (Bolted > 65)
                    {
                        sBasis += "\nFault > 65,000A";
                    }
                    else if (G < 19.05)
                    {
                        sBasis += "\nGap < 0.75\"";
                    }
                    else if (G > 254)
                    {
                        sBasis += "\nGap > 10\"";
                    }
                }
                infoPanel.SetString("sLeeBasis", sBasis);
                // Bolted is converted to amperes only after sBasis is built, because the reason
                // tests compare it in kA.
                Bolted = Bolted * 1000.0;

                // Energy texts on this path end with sBasis, so they span several lines. The
                // energy value is in J/cm², as on the IEEE path.
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_MaximumIncidentEnergy_cal,
                    Options.filter(panel,
                    JtoCal(E).ToString("N2") + " cal/cm²" + sBasis), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_MaximumIncidentEnergy_J,
                    Options.filter(panel,
                    E.ToString("N2") + " J/cm²" + sBasis), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_WorkingDistance_ft,
                    Options.filter(panel, DMUtil.millimeterToFootString(D)), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_WorkingDistance_mm,
                    Options.filter(panel, DMUtil.millimeterToString(D)), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ProtectionBoundaryDistance_ft,
                    Options.filter(panel, DMUtil.millimeterToFootString(Dprime)), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ProtectionBoundaryDistance_mm,
                    Options.filter(panel, DMUtil.millimeterToString(Dprime)), true);
                DMUtil.SetParam(panel, DMP.DMET_ArcFlash_Calculate,
                    Options.filter(panel, "Yes"), true);

                // Trip time here is shown with up to four decimals, one more than on the IEEE
                // path.
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_TripTime,
                    Options.filter(panel, L.ToString("0.####")), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_TripTimeAtMaximumCurrent,
                    Options.filter(panel, TripTimeAtMaximumCurrent.ToString("0.####")), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_TripTimeAtReducedCurrent,
                    Options.filter(panel, TripTimeAtReducedCurrent.ToString("0.####")), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ArcingCurrentMaximum,
                    Options.filter(panel, Bolted.ToString("N0") + " A"), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ArcingCurrentReduced,
                    Options.filter(panel, Bolted.ToString("N0") + " A"), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_cal,
                    Options.filter(panel, JtoCal(E).ToString("N2") + " cal/cm²"
                    + sBasis), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_J,
                    Options.filter(panel,
                    E.ToString("N2") + " J/cm²" + sBasis), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtReducedCurrent_cal,
                    Options.filter(panel, JtoCal(E).ToString("N2") + " cal/cm²"
                    + sBasis), true);
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_IncidentEnergyAtReducedCurrent_J,
                    Options.filter(panel,
                    E.ToString("N2") + " J/cm²" + sBasis), true);

                // Save the raw numeric values
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_MaximumIncidentEnergy, E);
                // Numeric values match the IEEE path's units: feet for distances, amperes for
                // currents and seconds for trip times.
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_WorkingDistance, DMUtil.mmToFeet(D));
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ProtectionBoundaryDistance,
                    DMUtil.mmToFeet(Dprime));
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_TripTime, L);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_TripTimeAtMaximumCurrent,
                    TripTimeAtMaximumCurrent);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_TripTimeAtReducedCurrent,
                    TripTimeAtReducedCurrent);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ArcingCurrentMaximum, Bolted);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_ArcingCurrentReduced, Bolted);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_IncidentEnergyAtMaximumCurrent, E);
                DMUtil.SetParam(panel,
                    DMP.DMEN_ArcFlash_IncidentEnergyAtReducedCurrent, E);

                // The old_ texts carry the same values and basis lines as the current text
                // parameters.
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_MaximumIncidentEnergy_cal,
                    Options.filter(panel, JtoCal(E).ToString("N2")
                    + " cal/cm²" + sBasis));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_MaximumIncidentEnergy_J,
                    Options.filter(panel,
                    E.ToString("N2") + " J/cm²" + sBasis));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_WorkingDistance_ft,
                    Options.filter(panel, DMUtil.millimeterToFootString(D)));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_WorkingDistance_mm,
                    Options.filter(panel, DMUtil.millimeterToString(D)));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_ProtectionBoundaryDistance_ft,
                    Options.filter(panel,
                    DMUtil.millimeterToFootString(Dprime)));
                DMUtil.SetOldParam(panel,
                    DMP.old_DMET_ArcFlash_ProtectionBoundaryDistance_mm,
                    Options.filter(panel, DMUtil.millimeterToString(Dprime)));
                DMUtil.SetOldParam(panel, DMP.old_DMET_ArcFlash_Calculate,
                    Options.filter(panel, "Yes"));
            }

            // The configuration is written as a short code after either branch. A stored value
            // outside the six known codes matches none of these tests and leaves the parameter
            // unchanged.
            if (EC == iElectrodeConfiguration_unknown) // (non-enum version of "Unknown (HCB)")
            {
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ElectrodeConfiguration,
                    Options.filter(panel, "Unknown (HCB)"), true);
            }
            else if (EC == iElectrodeConfiguration_VCB) // VCB
            {
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ElectrodeConfiguration,
                    Options.filter(panel, "VCB"), true);
            }
            else if (EC == iElectrodeConfiguration_VCBB) // VCBB
            {
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ElectrodeConfiguration,
                    Options.filter(panel, "VCBB"), true);
            }
            else if (EC == iElectrodeConfiguration_HCB) // HCB
            {
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ElectrodeConfiguration,
                    Options.filter(panel, "HCB"), true);
            }
            else if (EC == iElectrodeConfiguration_VOA) // VOA
            {
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ElectrodeConfiguration,
                    Options.filter(panel, "VOA"), true);
            }
            else if (EC == iElectrodeConfiguration_HOA) // HOA
            {
                DMUtil.SetParam(panel,
                    DMP.DMET_ArcFlash_ElectrodeConfiguration,
                    Options.filter(panel, "HOA"), true);
            }
            // The enclosure and gap texts prepared before the branch are written on both paths,
            // Lee included. Open-air panels get empty enclosure texts.
            DMUtil.SetParam(panel, DMP.DMET_ArcFlash_EnclosureWidth_inch,
                    Options.filter(panel, sWidthIn), true);
            DMUtil.SetParam(panel, DMP.DMET_ArcFlash_EnclosureWidth_mm,
                Options.filter(panel, sWidthMM), true);
            DMUtil.SetParam(panel, DMP.DMET_ArcFlash_EnclosureHeight_inch,
                Options.filter(panel, sHeightIn), true);
            DMUtil.SetParam(panel, DMP.DMET_ArcFlash_EnclosureHeight_mm,
                Options.filter(panel, sHeightMM), true);
            DMUtil.SetParam(panel, DMP.DMET_ArcFlash_EnclosureDepth_inch,
                Options.filter(panel, sDepthIn), true);
            DMUtil.SetParam(panel, DMP.DMET_ArcFlash_EnclosureDepth_mm,
                Options.filter(panel, sDepthMM), true);
            DMUtil.SetParam(panel, DMP.DMET_ArcFlash_ConductorGap_inch,
                Options.filter(panel, si), true);
            DMUtil.SetParam(panel, DMP.DMET_ArcFlash_ConductorGap_mm,
                Options.filter(panel, ss), true);
            // Numeric enclosure sizes and the gap are stored in feet, converted from the mm values
            // used in the equations. Open-air panels get 0 for the enclosure sizes.
            DMUtil.SetParam(panel, DMP.DMEN_ArcFlash_EnclosureWidth,
                DMUtil.mmToFeet(W));
            DMUtil.SetParam(panel, DMP.DMEN_ArcFlash_EnclosureHeight,
                DMUtil.mmToFeet(H));
            DMUtil.SetParam(panel, DMP.DMEN_ArcFlash_EnclosureDepth,
                DMUtil.mmToFeet(DEPTH));
            DMUtil.SetParam(panel, DMP.DMEN_ArcFlash_ConductorGap,
                DMUtil.mmToFeet(G));

            // Persists the panel-info values set during the calculation. The blanking path returns
            // before reaching this call.
            infoPanel.SaveDuringTransaction();
            return true;
        }

        // Table 1 from the standard
        private static double ieee1584_2018_table1(
            // IEEE 1584-2018 Table 1
            int ec,
            int v,
            int i)
        {
            // Returns one coefficient for a configuration, a voltage of 600, 2700 or 14300, and an
            // index from 1 to 10. In equation 1, index 1 is the constant, 2 and 3 multiply log10
            // Ibf and log10 G, and 4 to 10 form the polynomial in Ibf from the sixth power down to
            // the constant.
            if (ec == iElectrodeConfiguration_VCB)
            {
                // VCB (equipment in a metal box with vertical conductors)
                if (v == 600)
                {
                    if (i == 1) return -0.04287;
                    if (i == 2) return 1.035;
                    if (i == 3) return -0.083;
                    if (i == 4) return 0;
                    if (i == 5) return 0;
                    if (i == 6) return -0.00000000478300;
                    if (i == 7) return 0.000001962;
                    if (i == 8) return -0.000229;
                    if (i == 9) return 0.003141;
                    if (i == 10) return 1.092;
                }
                else if (v == 2700)
                {
                    if (i == 1) return 0.0065;
                    if (i == 2) return 1.001;
                    if (i == 3) return -0.024;
                    if (i == 4) return -0.0000000000015570;
                    if (i == 5) return 0.0000000004556;
                    if (i == 6) return -0.00000004186;
                    if (i == 7) return 0.0000008346;
                    if (i == 8) return 0.00005482;
                    if (i == 9) return -0.003191;
                    if (i == 10) return 0.9729;
                }
                else if (v == 14300)
                {
                    if (i == 1) return 0.005795;
                    if (i == 2) return 1.015;
                    if (i == 3) return -0.011;
                    if (i == 4) return -0.0000000000015570;
                    if (i == 5) return 0.0000000004556;
                    if (i == 6) return -0.00000004186;
                    if (i == 7) return 0.0000008346;
                    if (i == 8) return 0.00005482;
                    if (i == 9) return -0.003191;
                    if (i == 10) return 0.9729;
                }
            }
            else if (ec == iElectrodeConfiguration_VCBB)
            {
                // VCBB (equipment with vertical conductors in an insulated
                // barrier in a metal box)
                if (v == 600)
                {
                    if (i == 1) return -0.017432;
                    if (i == 2) return 0.98;
                    if (i == 3) return -0.05;
                    if (i == 4) return 0;
                    if (i == 5) return 0;
                    if (i == 6) return -0.00000000576700;
                    if (i == 7) return 0.000002524;
                    if (i == 8) return -0.00034;
                    if (i == 9) return 0.01187;
                    if (i == 10) return 1.013;
                }
                else if (v == 2700)
                {
                    if (i == 1) return 0.002823;
                    if (i == 2) return 0.995;
                    if (i == 3) return -0.0125;
                    if (i == 4) return 0;
                    if (i == 5) return -0.00000000009204;
                    if (i == 6) return 0.00000002901;
                    if (i == 7) return -0.000003262;
                    if (i == 8) return 0.0001569;
                    if (i == 9) return -0.004003;
                    if (i == 10) return 0.9825;
                }
                else if (v == 14300)
                {
                    if (i == 1) return 0.014827;
                    if (i == 2) return 1.01;
                    if (i == 3) return -0.01;
                    if (i == 4) return 0;
                    if (i == 5) return -0.00000000009204;
                    if (i == 6) return 0.00000002901;
                    if (i == 7) return -0.000003262;
                    if (i == 8) return 0.0001569;
                    if (i == 9) return -0.004003;
                    if (i == 10) return 0.9825;
                }
            }
            else if (ec == iElectrodeConfiguration_VOA)
            {
                // VOA (vertical conductors or electrodes in open air)
                if (v == 600)
                {
                    if (i == 1) return 0.043785;
                    if (i == 2) return 1.04;
                    if (i == 3) return -0.18;
                    if (i == 4) return 0;
                    if (i == 5) return 0;
                    if (i == 6) return -0.00000000478300;
                    if (i == 7) return 0.000001962;
                    if (i == 8) return -0.000229;
                    if (i == 9) return 0.003141;
                    if (i == 10) return 1.092;
                }
                else if (v == 2700)
                {
                    if (i == 1) return -0.02395;
                    if (i == 2) return 1.006;
                    if (i == 3) return -0.0188;
                    if (i == 4) return -0.0000000000015570;
                    if (i == 5) return 0.0000000004556;
                    if (i == 6) return -0.00000004186;
                    if (i == 7) return 0.0000008346;
                    if (i == 8) return 0.00005482;
                    if (i == 9) return -0.003191;
                    if (i == 10) return 0.9729;
                }
                else if (v == 14300)
                {
                    if (i == 1) return 0.005371;
                    if (i == 2) return 1.0102;
                    if (i == 3) return -0.029;
                    if (i == 4) return -0.0000000000015570;
                    if (i == 5) return 0.0000000004556;
                    if (i == 6) return -0.00000004186;
                    if (i == 7) return 0.0000008346;
                    if (i == 8) return 0.00005482;
                    if (i == 9) return -0.003191;
                    if (i == 10) return 0.9729;
                }
            }
            else if (ec == iElectrodeConfiguration_HOA)
            {
                // HOA (horizontal conductors or electrodes in open air)
                if (v == 600)
                {
                    if (i == 1) return 0.111147;
                    if (i == 2) return 1.008;
                    if (i == 3) return -0.24;
                    if (i == 4) return 0;
                    if (i == 5) return 0;
                    if (i == 6) return -0.00000000389500;
                    if (i == 7) return 0.000001641;
                    if (i == 8) return -0.000197;
                    if (i == 9) return 0.002615;
                    if (i == 10) return 1.1;
                }
                else if (v == 2700)
                {
                    if (i == 1) return 0.000435;
                    if (i == 2) return 1.006;
                    if (i == 3) return -0.038;
                    if (i == 4) return 0;
                    if (i == 5) return 0;
                    if (i == 6) return 0.0000000007859;
                    if (i == 7) return -0.000000191400;
                    if (i == 8) return -0.000009128;
                    if (i == 9) return -0.0007;
                    if (i == 10) return 0.9981;
                }
                else if (v == 14300)
                {
                    if (i == 1) return 0.000904;
                    if (i == 2) return 0.999;
                    if (i == 3) return -0.02;
                    if (i == 4) return 0;
                    if (i == 5) return 0;
                    if (i == 6) return 0.0000000007859;
                    if (i == 7) return -0.000000191400;
                    if (i == 8) return -0.000009128;
                    if (i == 9) return -0.0007;
                    if (i == 10) return 0.9981;
                }
            }
            else
            // HCB (horizontal conductors in a metal box)
            // and unknown configurations
            {
                // HCB and every code not matched above, unknown (0) included, use this set.
                if (v == 600)
                {
                    if (i == 1) return 0.054922;
                    if (i == 2) return 0.988;
                    if (i == 3) return -0.11;
                    if (i == 4) return 0;
                    if (i == 5) return 0;
                    if (i == 6) return -0.000000005382;
                    if (i == 7) return 0.000002316;
                    if (i == 8) return -0.000302;
                    if (i == 9) return 0.0091;
                    if (i == 10) return 0.9725;
                }
                else if (v == 2700)
                {
                    if (i == 1) return 0.001011;
                    if (i == 2) return 1.003;
                    if (i == 3) return -0.0249;
                    if (i == 4) return 0;
                    if (i == 5) return 0;
                    if (i == 6) return 0.0000000004859;
                    if (i == 7) return -0.0000001814;
                    if (i == 8) return -0.000009128;
                    if (i == 9) return -0.0007;
                    if (i == 10) return 0.9881;
                }
                else if (v == 14300)
                {
                    if (i == 1) return 0.008693;
                    if (i == 2) return 0.999;
                    if (i == 3) return -0.02;
                    if (i == 4) return 0;
                    if (i == 5) return -0.00000000005043;
                    if (i == 6) return 0.00000002233;
                    if (i == 7) return -0.000003046;
                    if (i == 8) return 0.000116;
                    if (i == 9) return -0.001145;
                    if (i == 10) return 0.9839;
                }
            }
            // Reached for any other voltage, or an index outside 1 to 10. A zero coefficient
            // simply removes its term.
            return 0;
        }

        // Table 2 from the standard
        private static double ieee1584_2018_table2(
            int ec /* IEEE 1584-2018 Table 2 */,
            int i)
        {
            // Seven coefficients for the VarCF polynomial: index 1 multiplies Voc^6 and index 7 is
            // the constant. For HCB at 0.48 kV, VarCF ≈ 0.34627 - 0.16182×0.48 + 0.033308×0.2304 -
            // ... ≈ 0.276, so reduced currents are about 0.862 of full ones. For example, 14.775
            // kA becomes about 12.74 kA.
            if (ec == iElectrodeConfiguration_VCB)
            {
                // VCB (equipment in a metal box with vertical conductors)
                if (i == 1) return 0;
                if (i == 2) return -0.0000014269;
                if (i == 3) return 0.000083137;
                if (i == 4) return -0.0019382;
                if (i == 5) return 0.022366;
                if (i == 6) return -0.12645;
                if (i == 7) return 0.30226;
            }
            else if (ec == iElectrodeConfiguration_VCBB)
            {
                // VCBB (equipment with vertical conductors in an insulated
                // barrier in a metal box)
                if (i == 1) return 0.000001138;
                if (i == 2) return -0.000060287;
                if (i == 3) return 0.0012758;
                if (i == 4) return -0.013778;
                if (i == 5) return 0.080217;
                if (i == 6) return -0.24066;
                if (i == 7) return 0.33524;
            }
            else if (ec == iElectrodeConfiguration_VOA)
            {
                // VOA (vertical conductors or electrodes in open air)
                if (i == 1) return 0.00000095606;
                if (i == 2) return -0.000051543;
                if (i == 3) return 0.0011161;
                if (i == 4) return -0.01242;
                if (i == 5) return 0.075125;
                if (i == 6) return -0.23584;
                if (i == 7) return 0.33696;
            }
            else if (ec == iElectrodeConfiguration_HOA)
            {
                // HOA (horizontal conductors or electrodes in open air)
                if (i == 1) return 0;
                if (i == 2) return -0.0000031555;
                if (i == 3) return 0.0001682;
                if (i == 4) return -0.0034607;
                if (i == 5) return 0.034124;
                if (i == 6) return -0.1599;
                if (i == 7) return 0.34629;
            }
            else
            // HCB (horizontal conductors in a metal box)
            // and unknown configurations
            {
                if (i == 1) return 0;
                if (i == 2) return -0.0000030970;
                if (i == 3) return 0.00016405;
                if (i == 4) return -0.0033609;
                if (i == 5) return 0.033308;
                if (i == 6) return -0.16182;
                if (i == 7) return 0.34627;
            }
            // Returns zero for an index outside 1 to 7.
            return 0;
        }

        // Table 3 from the standard
        private static double ieee1584_2018_table3(
            int ec,
            int i)
        {
            // Thirteen coefficients for the 600 V point, used by equations 3, 6, 7 and 10. Index 1
            // is the constant, 2 multiplies log10 G, and 3 multiplies Iarc divided by the
            // polynomial of indices 4 to 10 in Ibf (seventh power down to first). Indices 11, 12
            // and 13 multiply log10 Ibf, log10 D and log10 of the arcing current.
            if (ec == iElectrodeConfiguration_VCB)
            {
                // VCB (equipment in a metal box with vertical conductors)
                if (i == 1) return 0.753364;
                if (i == 2) return 0.566;
                if (i == 3) return 1.752636;
                if (i == 4) return 0;
                if (i == 5) return 0;
                if (i == 6) return -0.00000000478300;
                if (i == 7) return 0.000001962;
                if (i == 8) return -0.000229;
                if (i == 9) return 0.003141;
                if (i == 10) return 1.092;
                if (i == 11) return 0;
                if (i == 12) return -1.598;
                if (i == 13) return 0.957;
            }
            else if (ec == iElectrodeConfiguration_VCBB)
            {
                // VCBB (equipment with vertical conductors in an insulated
                // barrier in a metal box)
                if (i == 1) return 3.068459;
                if (i == 2) return 0.26;
                if (i == 3) return -0.098107;
                if (i == 4) return 0;
                if (i == 5) return 0;
                if (i == 6) return -0.00000000576700;
                if (i == 7) return 0.000002524;
                if (i == 8) return -0.00034;
                if (i == 9) return 0.01187;
                if (i == 10) return 1.013;
                if (i == 11) return -0.06;
                if (i == 12) return -1.809;
                if (i == 13) return 1.19;
            }
            else if (ec == iElectrodeConfiguration_VOA)
            {
                // VOA (vertical conductors or electrodes in open air)
                if (i == 1) return 0.679294;
                if (i == 2) return 0.746;
                if (i == 3) return 1.222636;
                if (i == 4) return 0;
                if (i == 5) return 0;
                if (i == 6) return -0.00000000478300;
                if (i == 7) return 0.000001962;
                if (i == 8) return -0.000229;
                if (i == 9) return 0.003141;
                if (i == 10) return 1.092;
                if (i == 11) return 0;
                if (i == 12) return -1.598;
                if (i == 13) return 0.997;
            }
            else if (ec == iElectrodeConfiguration_HOA)
            {
                // HOA (horizontal conductors or electrodes in open air)
                if (i == 1) return 3.470417;
                if (i == 2) return 0.465;
                if (i == 3) return -0.261863;
                if (i == 4) return 0;
                if (i == 5) return 0;
                if (i == 6) return -0.00000000389500;
                if (i == 7) return 0.000001641;
                if (i == 8) return -0.000197;
                if (i == 9) return 0.002615;
                if (i == 10) return 1.1;
                if (i == 11) return 0;
                if (i == 12) return -1.99;
                if (i == 13) return 1.04;
            }
            else
            // HCB (horizontal conductors in a metal box)
            // and unknown configurations
            {
                if (i == 1) return 4.073745;
                if (i == 2) return 0.344;
                if (i == 3) return -0.370259;
                if (i == 4) return 0;
                if (i == 5) return 0;
                if (i == 6) return -0.000000005382;
                if (i == 7) return 0.000002316;
                if (i == 8) return -0.000302;
                if (i == 9) return 0.0091;
                if (i == 10) return 0.9725;
                if (i == 11) return 0;
                if (i == 12) return -2.03;
                if (i == 13) return 1.036;
            }
            return 0;
        }

        // Table 4 from the standard
        private static double ieee1584_2018_table4(
            int ec,
            int i)
        {
            // Same thirteen-index layout as table 3, used for the 2700 V point by equations 4 and
            // 8.
            if (ec == iElectrodeConfiguration_VCB)
            {
                // VCB (equipment in a metal box with vertical conductors)
                if (i == 1) return 2.40021;
                if (i == 2) return 0.165;
                if (i == 3) return 0.354202;
                if (i == 4) return -0.0000000000015570;
                if (i == 5) return 0.0000000004556;
                if (i == 6) return -0.00000004186;
                if (i == 7) return 0.0000008346;
                if (i == 8) return 0.00005482;
                if (i == 9) return -0.003191;
                if (i == 10) return 0.9729;
                if (i == 11) return 0;
                if (i == 12) return -1.569;
                if (i == 13) return 0.9778;
            }
            else if (ec == iElectrodeConfiguration_VCBB)
            {
                // VCBB (equipment with vertical conductors in an insulated
                // barrier in a metal box)
                if (i == 1) return 3.870592;
                if (i == 2) return 0.185;
                if (i == 3) return -0.736618;
                if (i == 4) return 0;
                if (i == 5) return -0.00000000009204;
                if (i == 6) return 0.00000002901;
                if (i == 7) return -0.000003262;
                if (i == 8) return 0.0001569;
                if (i == 9) return -0.004003;
                if (i == 10) return 0.9825;
                if (i == 11) return 0;
                if (i == 12) return -1.742;
                if (i == 13) return 1.09;
            }
            else if (ec == iElectrodeConfiguration_VOA)
            {
                // VOA (vertical conductors or electrodes in open air)
                if (i == 1) return 3.880724;
                if (i == 2) return 0.105;
                if (i == 3) return -1.906033;
                if (i == 4) return -0.0000000000015570;
                if (i == 5) return 0.0000000004556;
                if (i == 6) return -0.00000004186;
                if (i == 7) return 0.0000008346;
                if (i == 8) return 0.00005482;
                if (i == 9) return -0.003191;
                if (i == 10) return 0.9729;
                if (i == 11) return 0;
                if (i == 12) return -1.515;
                if (i == 13) return 1.115;
            }
            else if (ec == iElectrodeConfiguration_HOA)
            {
                // HOA (horizontal conductors or electrodes in open air)
                if (i == 1) return 3.616266;
                if (i == 2) return 0.149;
                if (i == 3) return -0.761561;
                if (i == 4) return 0;
                if (i == 5) return 0;
                if (i == 6) return 0.0000000007859;
                if (i == 7) return -0.000000191400;
                if (i == 8) return -0.000009128;
                if (i == 9) return -0.0007;
                if (i == 10) return 0.9981;
                if (i == 11) return 0;
                if (i == 12) return -1.639;
                if (i == 13) return 1.078;
            }
            else
            // HCB (horizontal conductors in a metal box)
            // and unknown configurations
            {
                if (i == 1) return 3.486391;
                if (i == 2) return 0.177;
                if (i == 3) return -0.193101;
                if (i == 4) return 0;
                if (i == 5) return 0;
                if (i == 6) return 0.0000000004859;
                if (i == 7) return -0.0000001814;
                if (i == 8) return -0.000009128;
                if (i == 9) return -0.0007;
                if (i == 10) return 0.9881;
                if (i == 11) return 0.027;
                if (i == 12) return -1.723;
                if (i == 13) return 1.055;
            }
            return 0;
        }

        // Table 5 from the standard
        private static double ieee1584_2018_table5(
            int ec,
            int i)
        {
            // Same thirteen-index layout as table 3, used for the 14300 V point by equations 5 and
            // 9.
            if (ec == iElectrodeConfiguration_VCB)
            {
                // VCB (equipment in a metal box with vertical conductors)
                if (i == 1) return 3.825917;
                if (i == 2) return 0.11;
                if (i == 3) return -0.999749;
                if (i == 4) return -0.0000000000015570;
                if (i == 5) return 0.0000000004556;
                if (i == 6) return -0.00000004186;
                if (i == 7) return 0.0000008346;
                if (i == 8) return 0.00005482;
                if (i == 9) return -0.003191;
                if (i == 10) return 0.9729;
                if (i == 11) return 0;
                if (i == 12) return -1.568;
                if (i == 13) return 0.99;
            }
            else if (ec == iElectrodeConfiguration_VCBB)
            {
                // VCBB (equipment with vertical conductors in an insulated
                // barrier in a metal box)
                if (i == 1) return 3.644309;
                if (i == 2) return 0.215;
                if (i == 3) return -0.585522;
                if (i == 4) return 0;
                if (i == 5) return -0.00000000009204;
                if (i == 6) return 0.00000002901;
                if (i == 7) return -0.000003262;
                if (i == 8) return 0.0001569;
                if (i == 9) return -0.004003;
                if (i == 10) return 0.9825;
                if (i == 11) return 0;
                if (i == 12) return -1.677;
                if (i == 13) return 1.06;
            }
            else if (ec == iElectrodeConfiguration_VOA)
            {
                // VOA (vertical conductors or electrodes in open air)
                if (i == 1) return 3.405454;
                if (i == 2) return 0.12;
                if (i == 3) return -0.93245;
                if (i == 4) return -0.0000000000015570;
                if (i == 5) return 0.0000000004556;
                if (i == 6) return -0.00000004186;
                if (i == 7) return 0.0000008346;
                if (i == 8) return 0.00005482;
                if (i == 9) return -0.003191;
                if (i == 10) return 0.9729;
                if (i == 11) return 0;
                if (i == 12) return -1.534;
                if (i == 13) return 0.979;
            }
            else if (ec == iElectrodeConfiguration_HOA)
            {
                // HOA (horizontal conductors or electrodes in open air)
                if (i == 1) return 2.04049;
                if (i == 2) return 0.177;
                if (i == 3) return 1.005092;
                if (i == 4) return 0;
                if (i == 5) return 0;
                if (i == 6) return 0.0000000007859;
                if (i == 7) return -0.000000191400;
                if (i == 8) return -0.000009128;
                if (i == 9) return -0.0007;
                if (i == 10) return 0.9981;
                if (i == 11) return -0.05;
                if (i == 12) return -1.633;
                if (i == 13) return 1.151;
            }
            else
            // HCB (horizontal conductors in a metal box)
            // and unknown configurations
            {
                if (i == 1) return 3.044516;
                if (i == 2) return 0.125;
                if (i == 3) return 0.245106;
                if (i == 4) return 0;
                if (i == 5) return -0.00000000005043;
                if (i == 6) return 0.00000002233;
                if (i == 7) return -0.000003046;
                if (i == 8) return 0.000116;
                if (i == 9) return -0.001145;
                if (i == 10) return 0.9839;
                if (i == 11) return 0;
                if (i == 12) return -1.655;
                if (i == 13) return 1.084;
            }
            return 0;
        }

        // Table 7 from the standard
        private static double ieee1584_2018_table7(
            int ec,
            bool bTypical,
            int i)
        {
            // Three quadratic coefficients for Cf: index 1 multiplies the squared average size, 2
            // the average, and 3 is the constant. Calculate passes bBig as bTypical, so big boxes
            // use the first set and small ones the second. Any configuration other than VCB or
            // VCBB takes the last set in each; in Calculate that means HCB or unknown, since
            // open-air panels never call this.
            if (bTypical) // type == TYP
            {
                if (ec == iElectrodeConfiguration_VCB) // ELECTRODE_VCB
                {
                    if (i == 1) return -0.000302;
                    if (i == 2) return 0.03441;
                    if (i == 3) return 0.4325;
                }
                else if (ec == iElectrodeConfiguration_VCBB) // ELECTRODE_VCBB
                {
                    if (i == 1) return -0.0002976;
                    if (i == 2) return 0.032;
                    if (i == 3) return 0.479;
                }
                else // ELECTRODE_HCB or ELECTRODE_HOA
                {
                    if (i == 1) return -0.0001923;
                    if (i == 2) return 0.01935;
                    if (i == 3) return 0.6899;
                }
            }
            else // EQU
            {
                if (ec == iElectrodeConfiguration_VCB) // ELECTRODE_VCB
                {
                    if (i == 1) return 0.002222;
                    if (i == 2) return -0.02556;
                    if (i == 3) return 0.6222;
                }
                else if (ec == iElectrodeConfiguration_VCBB) // ELECTRODE_VCBB
                {
                    if (i == 1) return -0.002778;
                    if (i == 2) return 0.1194;
                    if (i == 3) return -0.2778;
                }
                else // ELECTRODE_HCB or ELECTRODE_HOA
                {
                    if (i == 1) return -0.0005556;
                    if (i == 2) return 0.03722;
                    if (i == 3) return 0.4778;
                }
            }
            return 0;
        }

        // Equation 1 from the standard
        private static double ieee1584_2018_equation1(
            int iElectrodeConfiguration, int iVolts, double dBoltedFault,
            double dConductorGap)
        {
            // Arcing current in kA at one table voltage: 10 raised to a log-linear term in Ibf and
            // G, times a polynomial in Ibf. For HCB at 600 with Ibf 20 kA and G 25 mm, the
            // exponent is 0.054922 + 0.988×1.30103 - 0.11×1.39794 ≈ 1.1866, giving about 15.37.
            // The polynomial is about 1.051, so Iarc ≈ 16.2 kA. The range test in Calculate keeps
            // Ibf and G positive before this is reached.
            return Math.Pow(10.0,
                ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 1) +
                ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 2) *
                Math.Log(dBoltedFault, 10.0) +
                ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 3) *
                Math.Log(dConductorGap, 10.0)) *
                (ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 4) *
                Math.Pow(dBoltedFault, 6.0)
                + ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 5) *
                Math.Pow(dBoltedFault, 5.0)
                + ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 6) *
                Math.Pow(dBoltedFault, 4.0)
                + ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 7) *
                Math.Pow(dBoltedFault, 3.0)
                + ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 8) *
                Math.Pow(dBoltedFault, 2.0)
                + ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 9) *
                dBoltedFault
                + ieee1584_2018_table1(iElectrodeConfiguration, iVolts, 10));
        }

        // Equation 3 from the standard
        private static double ieee1584_2018_equation3(
            double Time,
            double G,
            double Iarc,
            double Ibf,
            double D,
            double CF,
            int EC)
        {
            // Equations 3, 4 and 5 are wrappers that pass one current as both Iarc and Iarc13 and
            // differ only in the equation number, which picks the table.
            return ieee1584_2018_equation3and4and5(
                Time,
                G,
                Iarc,
                Iarc,
                Ibf,
                D,
                CF,
                EC,
                3);
        }

        // Equation 4 from the standard
        private static double ieee1584_2018_equation4(
            double Time,
            double G,
            double Iarc,
            double Ibf,
            double D,
            double CF,
            int EC)
        {
            return ieee1584_2018_equation3and4and5(
                Time,
                G,
                Iarc,
                Iarc,
                Ibf,
                D,
                CF,
                EC,
                4);
        }

        // Equation 5 from the standard
        private static double ieee1584_2018_equation5(
            double Time,
            double G,
            double Iarc,
            double Ibf,
            double D,
            double CF,
            int EC)
        {
            return ieee1584_2018_equation3and4and5(
                Time,
                G,
                Iarc,
                Iarc,
                Ibf,
                D,
                CF,
                EC,
                5);
        }

        // Equation 6 from the standard
        private static double ieee1584_2018_equation6(
            double Time,
            double G,
            double Iarc,
            double Iarc13,
            double Ibf,
            double D,
            double CF,
            int EC)
        {
            // Equation 6 passes two currents: Iarc, which Calculate supplies as Iarc600, for the
            // polynomial term, and Iarc13, the final low-voltage current, for the log term. The
            // equation number selects table 3.
            return ieee1584_2018_equation3and4and5(
                Time,
                G,
                Iarc,
                Iarc13,
                Ibf,
                D,
                CF,
                EC,
                6);
        }

        // Select the right table for equations 3, 4, 5, and 6
        private static double ieee1584_2018_table3or4or5(int EC, int i,
            int iEquationNumber)
        {
            // Maps an equation number to its table: 3, 6, 7 and 10 use table 3; 4 and 8 use table
            // 4; 5 and 9 use table 5. Any other number makes every coefficient 0.
            if (iEquationNumber == 3)
            {
                return ieee1584_2018_table3(EC, i);
            }
            else if (iEquationNumber == 4)
            {
                return ieee1584_2018_table4(EC, i);
            }
            else if (iEquationNumber == 5)
            {
                return ieee1584_2018_table5(EC, i);
            }
            else if (iEquationNumber == 6)
            {
                return ieee1584_2018_table3(EC, i);
            }
            else if (iEquationNumber == 7)
            {
                return ieee1584_2018_table3(EC, i);
            }
            else if (iEquationNumber == 8)
            {
                return ieee1584_2018_table4(EC, i);
            }
            else if (iEquationNumber == 9)
            {
                return ieee1584_2018_table5(EC, i);
            }
            else if (iEquationNumber == 10)
            {
                return ieee1584_2018_table3(EC, i);
            }
            else
            {
                return 0;
            }
        }

        // Equation 3, 4, 5, and 6 from the standard
        private static double ieee1584_2018_equation3and4and5(
            double Time,
            double G,
            double Iarc,
            double Iarc13,
            double Ibf,
            double D,
            double CF,
            int EC,
            int iEquationNumber)
        {
            // The polynomial in Ibf divides the Iarc term. Indices 4 to 10 multiply Ibf^7 down to
            // Ibf^1, with no constant, so the sum is 0 at Ibf 0; a zero sum is replaced by 1 so
            // the division stays finite.
            double equation3denominator =
                        ieee1584_2018_table3or4or5(EC, 4, iEquationNumber) *
                        Math.Pow(Ibf, 7.0)
                        + ieee1584_2018_table3or4or5(EC, 5, iEquationNumber) *
                        Math.Pow(Ibf, 6.0)
                        + ieee1584_2018_table3or4or5(EC, 6, iEquationNumber) *
                        Math.Pow(Ibf, 5.0)
                        + ieee1584_2018_table3or4or5(EC, 7, iEquationNumber) *
                        Math.Pow(Ibf, 4.0)
                        + ieee1584_2018_table3or4or5(EC, 8, iEquationNumber) *
                        Math.Pow(Ibf, 3.0)
                        + ieee1584_2018_table3or4or5(EC, 9, iEquationNumber) *
                        Math.Pow(Ibf, 2.0)
                        + ieee1584_2018_table3or4or5(EC, 10, iEquationNumber) *
                        Ibf;
            if (equation3denominator == 0)
            {
                equation3denominator = 1.0;
            }
            // A zero CF is treated as 1, so the log10(1/CF) term becomes 0 instead of infinite.
            if (CF == 0)
            {
                CF = 1;
            }

            // Energy is 0.25104 × Time × 10^(exponent). Time arrives in ms from Calculate, so
            // doubling the trip time doubles the energy. D enters only through index 12, which is
            // negative in tables 3, 4 and 5, so energy falls as D grows.
            return (0.25104 * Time * Math.Pow(10.0,
                ieee1584_2018_table3or4or5(EC, 1, iEquationNumber) +
                ieee1584_2018_table3or4or5(EC, 2, iEquationNumber) *
                Math.Log10(G) +
                ieee1584_2018_table3or4or5(EC, 3, iEquationNumber) *
                Iarc / equation3denominator +
                ieee1584_2018_table3or4or5(EC, 11, iEquationNumber) *
                Math.Log10(Ibf) +
                ieee1584_2018_table3or4or5(EC, 12, iEquationNumber) *
                Math.Log10(D) +
                ieee1584_2018_table3or4or5(EC, 13, iEquationNumber) *
                Math.Log10(Iarc13) +
                Math.Log10(1.0 / CF)));
        }

        // Equation 7 from the standard
        private static double ieee1584_2018_equation7(
            double Time,
            double G,
            double Iarc,
            double Ibf,
            double CF,
            int EC)
        {
            // Equations 7, 8 and 9 are wrappers that pass one current for both Iarc and Iarc13 and
            // differ only in the equation number.
            return ieee1584_2018_equation7and8and9and10(
                Time,
                G,
                Iarc,
                Iarc,
                Ibf,
                CF,
                EC,
                7);
        }

        // Equation 8 from the standard
        private static double ieee1584_2018_equation8(
            double Time,
            double G,
            double Iarc,
            double Ibf,
            double CF,
            int EC)
        {
            return ieee1584_2018_equation7and8and9and10(
                Time,
                G,
                Iarc,
                Iarc,
                Ibf,
                CF,
                EC,
                8);
        }

        // Equation 9 from the standard
        private static double ieee1584_2018_equation9(
            double Time,
            double G,
            double Iarc,
            double Ibf,
            double CF,
            int EC)
        {
            return ieee1584_2018_equation7and8and9and10(
                Time,
                G,
                Iarc,
                Iarc,
                Ibf,
                CF,
                EC,
                9);
        }

        // Equation 10 from the standard
        private static double ieee1584_2018_equation10(
            double Time,
            double G,
            double Iarc,
            double Iarc13,
            double Ibf,
            double CF,
            int EC)
        {
            return ieee1584_2018_equation7and8and9and10(
                Time,
                G,
                Iarc,
                Iarc13,
                Ibf,
                CF,
                EC,
                10);
        }

        // Equation 7, 8, 9, and 10 from the standard
        private static double ieee1584_2018_equation7and8and9and10(
            double Time,
            double G,
            double Iarc,
            double Iarc13,
            double Ibf,
            double CF,
            int EC,
            int iEquationNumber)
        {
            // This is the same Ibf polynomial as in the energy equations, again with a zero sum
            // replaced by 1.
            double equation7denominator =
                        ieee1584_2018_table3or4or5(EC, 4, iEquationNumber) *
                        Math.Pow(Ibf, 7.0)
                        + ieee1584_2018_table3or4or5(EC, 5, iEquationNumber) *
                        Math.Pow(Ibf, 6.0)
                        + ieee1584_2018_table3or4or5(EC, 6, iEquationNumber) *
                        Math.Pow(Ibf, 5.0)
                        + ieee1584_2018_table3or4or5(EC, 7, iEquationNumber) *
                        Math.Pow(Ibf, 4.0)
                        + ieee1584_2018_table3or4or5(EC, 8, iEquationNumber) *
                        Math.Pow(Ibf, 3.0)
                        + ieee1584_2018_table3or4or5(EC, 9, iEquationNumber) *
                        Math.Pow(Ibf, 2.0)
                        + ieee1584_2018_table3or4or5(EC, 10, iEquationNumber) *
                        Ibf;
            if (equation7denominator == 0)
            {
                equation7denominator = 1.0;
            }
            // The divisor is minus the index 12 coefficient, positive in every table set. The
            // result is the D at which -k12 × log10(D) equals the other terms minus
            // log10(20/Time). A zero divisor is replaced by 1.
            double equation7exponent = -ieee1584_2018_table3or4or5(EC, 12,
                    iEquationNumber);
            if (equation7exponent == 0)
            {
                equation7exponent = 1;
            }

            // A zero CF or zero Time skips its log term rather than dividing by zero, leaving that
            // term at 0.
            double equation7Log10OneOverCF = 0;
            if (!(CF == 0))
            {
                equation7Log10OneOverCF = Math.Log10(1 / CF);
            }
            double equation710twenty = 0;
            if (!(Time == 0))
            {
                equation710twenty = Math.Log10(20 / Time);
            }
            return Math.Pow(10,
                (ieee1584_2018_table3or4or5(EC, 1, iEquationNumber) +
                ieee1584_2018_table3or4or5(EC, 2, iEquationNumber) *
                Math.Log10(G) +
                ieee1584_2018_table3or4or5(EC, 3, iEquationNumber) *
                Iarc / equation7denominator +
                ieee1584_2018_table3or4or5(EC, 11, iEquationNumber) *
                Math.Log10(Ibf) +
                ieee1584_2018_table3or4or5(EC, 13, iEquationNumber) *
                Math.Log10(Iarc13) +
                equation7Log10OneOverCF -
                equation710twenty) /
                equation7exponent);
        }

        // Equation 11 from the standard
        private static double ieee1584_2018_equation11(
            double Width,
            double Voc,
            int EC)
        {
            // Equations 11 and 12 both call the same expression, so width and height are scaled
            // identically.
            return ieee1584_2018_equation11and12(Width, Voc, EC);
        }

        // Equation 12 from the standard
        private static double ieee1584_2018_equation12(
            double Height,
            double Voc,
            int EC)
        {
            return ieee1584_2018_equation11and12(Height, Voc, EC);
        }

        // Equation 11 and 12 from the standard
        private static double ieee1584_2018_equation11and12(
            double WidthOrHeight,
            double Voc,
            int EC)
        {
            // The part of the size beyond 660.4 mm is scaled by (Voc + 10) / 22, or by (Voc + 4) /
            // 20 for VCB, and the total is converted to inches. At 12 kV the non-VCB factor is
            // exactly 1, so the size passes through unchanged; at 0.48 kV it is 10.48/22 ≈ 0.476,
            // shrinking the excess by about half.
            double Vocplus = 10.0;
            double VocPlusPlus = 22.0;
            if (EC == iElectrodeConfiguration_VCB)
            {
                // Equipment in a box with vertical conductors
                Vocplus = 4;
                VocPlusPlus = 20;
            }
            return DMUtil.mmToInch(660.4
                + (WidthOrHeight - 660.4) * ((Voc + Vocplus) / VocPlusPlus));
        }

        // Equation 25 from the standard
        private static double ieee1584_2018_equation25(
            // Iarc (kA) for 208-600 V switchgear Voc <= 0.6 kV
            double Voc,
            double Iarc_600,
            double Ibf)
        {
            // Low-voltage arcing current at Voc, derived from the 600 V current: 1 / √(Dvar² ×
            // (1/Iarc_600² - (0.36 - Voc²)/(0.36 × Ibf²))), with Dvar = 0.6/Voc. At 0.48 kV,
            // Iarc_600 16.155 kA and Ibf 20 kA, Dvar is 1.25 and the bracket is 0.0038317 -
            // 0.1296/144 = 0.0029317; times 1.5625 this gives 0.0045808, so the result is about
            // 14.78 kA. At exactly 0.6 kV the second term vanishes and the result equals Iarc_600.
            double Dvar = 1;
            if (!(Voc == 0))
            {
                Dvar = 0.6 / Voc;
            }
            double Evar = 1;
            if (!(Iarc_600 == 0))
            {
                Evar = 1 / (Iarc_600 * Iarc_600);
            }
            double Ebf = 1;
            if (!(Ibf == 0))
            {
                Ebf = 0.36 * Ibf * Ibf;
            }

            // A zero input is replaced by 1 in its own factor to avoid dividing by zero, and a
            // zero bracket returns 0. A negative bracket gives NaN from Math.Sqrt, and that NaN is
            // returned.
            double inner = Dvar * Dvar * (Evar - (0.36 - Voc * Voc) / Ebf);
            if (!(inner == 0))
            {
                return 1 / Math.Sqrt(inner);
            }
            return 0;
        }

        // Create a schedule for the arc flash fields.
        public static void CreateSchedule(UIDocument uidoc,
            string commandName)
        {
            // Either shows an existing arc-flash schedule or builds one over the Electrical
            // Equipment category with up to seven parameter columns in a fixed order. The build
            // happens inside a transaction group, so it appears as a single undo step named
            // commandName.
            Document doc = uidoc.Document;

            // See if the schedule already exists.
            string sTitle = Options.Schedules.GetTitle(
                ElementInfo.GetDocumentInfo(doc),
                "Schedules_arcFlashTitle",
                "ARC-FLASH SCHEDULE");
            // Schedules are matched by exact name against the configured title. If one is found it
            // is made the active view and nothing is modified, so no transaction is opened.
            FilteredElementCollector collector =
                new FilteredElementCollector(doc);
            collector.OfClass(typeof(ViewSchedule));
            foreach (Element e in collector)
            {
                ViewSchedule view = (ViewSchedule)e;
                if (view.Name == sTitle)
                {
                    // Show the schedule view and exit.
                    uidoc.ActiveView = (Autodesk.Revit.DB.View)view;
                    return;
                }
            }

            // Create the schedule.
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();
                using (Transaction t = new Transaction(doc,
                    "Created arc-flash schedule"))
                {
                    t.Start();
                    // The schedule covers the Electrical Equipment category, so every equipment
                    // instance is a row unless the filter below removes it.
                    ViewSchedule schedule = ViewSchedule.CreateSchedule(
                        doc, new ElementId(BuiltInCategory.OST_ElectricalEquipment));
                    ScheduleDefinition definition = schedule.Definition;
                    // Fields are collected by parameter name into slots 1 to 7, which fix the
                    // column order below. The Contains checks keep only the first field found for
                    // each name.
                    Hashtable fields = new Hashtable();
                    foreach (SchedulableField field in
                        definition.GetSchedulableFields())
                    {
                        string sParameter = field.GetName(doc);
                        if (sParameter == "DMET_PanelTree_Label")
                        {
                            if (!fields.Contains(1))
                                fields.Add(1, field);
                        }
                        else if (sParameter == "DMET_PanelTree_SortOrder")
                        {
                            if (!fields.Contains(2))
                                fields.Add(2, field);
                        }
                        else if (sParameter == "DMET_ArcFlash_Calculate")
                        {
                            if (!fields.Contains(3))
                                fields.Add(3, field);
                        }
                        else if (sParameter ==
                            "DMET_Panel_LineToLineVoltage")
                        {
                            if (!fields.Contains(4))
                                fields.Add(4, field);
                        }
                        else if (sParameter ==
                            "DMET_ArcFlash_MaximumIncidentEnergy_cal")
                        {
                            if (!fields.Contains(5))
                                fields.Add(5, field);
                        }
                        else if (sParameter ==
                            "DMET_ArcFlash_WorkingDistance_ft")
                        {
                            if (!fields.Contains(6))
                                fields.Add(6, field);
                        }
                        else if (sParameter ==
                            "DMET_ArcFlash_ProtectionBoundaryDistance_ft")
                        {
                            if (!fields.Contains(7))
                                fields.Add(7, field);
                        }
                    }
                    // Slots are added in order 1 to 7. A parameter missing from the schedulable
                    // fields leaves its slot null and is skipped, and the remaining columns keep
                    // their relative order.
                    for (int i = 1; i <= 7; i++)
                    {
                        SchedulableField field =
                            (SchedulableField)fields[i];
                        if (field != null)
                        {
                            definition.AddField(field);
                            string sParameter = field.GetName(doc);
                            // AddField appends, so the new field is at index count - 1.
                            int ifieldcount = definition.GetFieldCount();
                            ifieldcount--;
                            if (sParameter == "DMET_PanelTree_Label")
                            {
                                // DEVICE
                                definition.GetField(ifieldcount).ColumnHeading =
                                    "DEVICE";
                            }
                            else if (sParameter == "DMET_PanelTree_SortOrder")
                            {
                                // The sort-order field is hidden but still drives sorting, so rows
                                // follow the panel-tree order without showing the column.
                                definition.GetField(ifieldcount).IsHidden =
                                    true;
                                definition.AddSortGroupField(
                                    new ScheduleSortGroupField(
                                    definition.GetField(ifieldcount).FieldId));
                            }
                            else if (sParameter == "DMET_ArcFlash_Calculate")
                            {
                                // The calculate flag is hidden and filtered with NotEqual "No", so
                                // panels whose calculate parameter is exactly No drop out of the
                                // schedule.
                                definition.GetField(ifieldcount).IsHidden = true;
                                ScheduleFilter xfilter =
                                    new ScheduleFilter(definition.GetField(
                                    ifieldcount).FieldId,
                                    ScheduleFilterType.NotEqual, "No");
                                definition.AddFilter(xfilter);
                            }
                            else if (sParameter ==
                                "DMET_Panel_LineToLineVoltage")
                            {
                                definition.GetField(ifieldcount).ColumnHeading =
                                    "VOLTAGE";
                            }
                            else if (sParameter ==
                                "DMET_ArcFlash_MaximumIncidentEnergy_cal")
                            {
                                definition.GetField(ifieldcount).ColumnHeading =
                                    "INCIDENT ENERGY";
                            }
                            else if (sParameter ==
                                "DMET_ArcFlash_WorkingDistance_ft")
                            {
                                definition.GetField(ifieldcount).ColumnHeading =
                                    "WORKING DISTANCE";
                            }
                            else if (sParameter ==
                                "DMET_ArcFlash_ProtectionBoundaryDistance_ft")
                            {
                                definition.GetField(ifieldcount).ColumnHeading =
                                    "ARC-FLASH BOUNDARY DISTANCE";
                            }
                        }
                    }

                    // The title is applied through SetScheduleNameUnique with "ARC-FLASH SCHEDULE"
                    // as the second argument. The existence check above compares view names
                    // against sTitle only.
                    DMUtil.SetScheduleNameUnique(schedule,
                        sTitle, "ARC-FLASH SCHEDULE");

                    t.Commit();

                    // The schedule is made active after Commit, and Assimilate then merges the
                    // group's transactions into one.
                    uidoc.ActiveView = schedule;
                }
                tg.Assimilate();
            }
        }
    }
}
