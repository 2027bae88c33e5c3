/*
 * Defines the option keys, fixed choice values and display labels that a Revit electrical add-in
 * keeps per document, and builds the ordered row list that an options grid is drawn from. Stored
 * values are looked up by key text through the document info object returned by
 * ElementInfo.GetDocumentInfo. The key's string value, not the constant's name, is therefore what
 * ties a setting to its saved value. OptionsRow.GetAllOptions loads the equipment and feeder
 * graphics lists first, then emits header, subheader and typed rows in display order. The static
 * helpers at the end read options back: GetParameter resolves an option's stored parameter name on
 * an element, and the filter overloads apply the uppercase option to output text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

using System.Windows.Forms;
using System.Xml.Serialization;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;

using static ZallaNix.OneLineDiagram;
using ZallaNix.Utilities.Units;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Serves only as a container of constants, nested groups and static helpers; nothing in it
    /// keeps instance state, so callers reach everything as Options.Name without creating an
    /// object.
    /// </summary>
    public class Options
    {
        //Wire Callouts
        public const int iConduitLocation_front = 0;
        public const int iConduitLocation_back = 1;

        //Global
        public const string s_key_setManually = "";
        /// <summary>
        /// Integer counterpart of s_key_setManually; -1 differs from every other integer choice
        /// constant declared in this class, the lowest of which is -3.
        /// </summary>
        public const int i_key_setManually = -1;

        //General
        public const int iXFMRVoltageDrop_ignore = 0;
        public const int iXFMRVoltageDrop_reset = 1;
        public const int iXFMRVoltageDrop_include = 2;
        /// <summary>
        /// Preset limits written as fractions, so 0.02 is two percent, 0.03 three percent and 0.05
        /// five percent.
        /// </summary>
        public const double dVoltageDropLimit_2Percent = 0.02;
        public const double dVoltageDropLimit_3Percent = 0.03;
        public const double dVoltageDropLimit_5Percent = 0.05;

        //Lengths 
        public const int iCircuitDistanceMethod_shortest = 0;
        public const int iCircuitDistanceMethod_orthogonal = 1;
        public const int iCircuitDistanceMethod_revit = -3;

        /// <summary>
        /// Display labels paired by position with the int values above in the branch circuit length
        /// pulldown; the feeder set below uses the same text and the same numbers.
        /// </summary>
        public const string sCircuitDistanceMethod_shortest = "Straight line";
        public const string sCircuitDistanceMethod_orthogonal = "Right angles";
        public const string sCircuitDistanceMethod_revit = "Revit calculated length";

        /// <summary>
        /// Feeder length choice values, numerically equal to the branch circuit ones, so a given
        /// stored integer selects the same method for either setting.
        /// </summary>
        public const int iFeederDistanceMethod_shortest = 0;
        public const int iFeederDistanceMethod_orthogonal = 1;
        public const int iFeederDistanceMethod_revit = -3;

        public const string sFeederDistanceMethod_shortest = "Straight line";
        public const string sFeederDistanceMethod_orthogonal = "Right angles";
        public const string sFeederDistanceMethod_revit = "Revit calculated length";

        //Voltage Drop
        public const int iVDPF_revit = 0;
        public const int iVDPF_85 = 1;
        public const string sVDPF_revit = "Based upon Revit settings";
        public const string sVDPF_85 = "Fixed at 0.85";

        //Keys
        public const string bNeutralSeparate = "bNeutralSeparate";
        public const string iConduitLocation = "iConduitLocation";

        public const string iXFMRVoltageDrop = "iXFMRVoltageDrop";
        public const string dFeederVoltageDropLimit = "dFeederVoltageDropLimit";
        public const string dBranchVoltageDropLimit = "dBranchVoltageDropLimit";
        public const string dTotalVoltageDropLimit = "dTotalVoltageDropLimit";
        public const string iBranchVoltageDropLimit = "iBranchVoltageDropLimit";
        public const string iTotalVoltageDropLimit = "iTotalVoltageDropLimit";

        /// <summary>
        /// Values for the iHomerunCallout pulldown. They match by position the choices of showing
        /// every homerun callout, hiding callouts for #12 wire, and hiding them only for #12 wire
        /// on 1-pole circuits.
        /// </summary>
        public const int iHomerunCallout_all = 0;
        public const int iHomerunCallout_no12 = 1;
        public const int iHomerunCallout_no1pole12 = 2;

        /// <summary>
        /// Key for the circuit description method; its pulldown lists the Revit choice first with
        /// iCircuitDescription_Revit (0), then iCircuitDescription_DM (1).
        /// </summary>
        public const string iDMCircuitDescriptions = "iDMCircuitDescriptions";
        public const int iCircuitDescription_Revit = 0;
        public const int iCircuitDescription_DM = 1;

        /// <summary>
        /// Bool option shown under the Circuit Descriptions header with a default of true.
        /// </summary>
        public const string bRoomNameInCircuit = "bRoomNameInCircuit";

        /// <summary>
        /// Keys for the two length method pulldowns; GetAllOptions shows the feeder one first,
        /// although LengthsRows lists the circuit one first.
        /// </summary>
        public const string iCircuitDistanceMethod = "iCircuitDistanceMethod";
        public const string iFeederDistanceMethod = "iFeederDistanceMethod";

        /// <summary>
        /// Key for a double row in the lengths section, built without length conversion.
        /// </summary>
        public const string dBuildingAngle = "dBuildingAngle";
        /// <summary>
        /// Read by updateStringFromOptions at the end of this class; when its bool is true, every
        /// string passed through a filter overload comes back uppercased.
        /// </summary>
        public const string bUppercaseParameter = "bUppercaseParameter";

        /// <summary>
        /// Make-up length keys. The two double rows are built with length conversion on and
        /// labelled with the document's length unit, while bCircuitMakeupEachDevice is a bool row
        /// defaulting to false.
        /// </summary>
        public const string dFeederMakeupLength = "dFeederMakeupLength";
        public const string dCircuitMakeupLength = "dCircuitMakeupLength";
        public const string bCircuitMakeupEachDevice = "bCircuitMakeupEachDevice";

        /// <summary>
        /// The feeder key's stored text is "bVoltageDrop80", without the Feeder suffix of the
        /// constant's name, so lookups must go through the constant, never through a string built
        /// from the name.
        /// </summary>
        public const string bVoltageDrop80Feeder = "bVoltageDrop80";
        public const string bVoltageDrop80Branch = "bVoltageDrop80Branch";

        /// <summary>
        /// Upsize switches and their multipliers; GetAllOptions places each multiplier directly
        /// under its switch inside the Feeder and Branch Circuit subheaders.
        /// </summary>
        public const string bVoltageDropUpsizeBranch = "bVoltageDropUpsizeBranch";
        public const string bVoltageDropUpsizeFeeder = "bVoltageDropUpsizeFeeder";
        public const string dVoltageDropUpsizeFeederMultiplier = "dVoltageDropUpsizeFeederMultiplier";
        public const string dVoltageDropUpsizeBranchMultiplier = "dVoltageDropUpsizeBranchMultiplier";

        /// <summary>
        /// Key for the power factor pulldown whose values are iVDPF_revit and iVDPF_85.
        /// </summary>
        public const string iVoltageDropPowerFactor = "iVoltageDropPowerFactor";

        public const string iHomerunCallout = "iHomerunCallout";

        /// <summary>
        /// Key for the first row under the General header, an editable double.
        /// </summary>
        public const string dAmbientTemperature = "dAmbientTemperature";

        /// <summary>
        /// Wire label keys, each with a matching Default constant holding its standard text; all
        /// three become editable string rows.
        /// </summary>
        public const string sNeutralWireLabel = "sNeutralWireLabel";
        public const string sGroundWireLabel = "sGroundWireLabel";
        public const string sGroundIsoWireLabel = "sGroundIsoWireLabel";
        public const string sNeutralWireLabelDefault = "N";
        public const string sGroundWireLabelDefault = "G";
        public const string sGroundIsoWireLabelDefault = "IG";

        /// <summary>
        /// Text placed around parallel run counts. The row labels promise that spaces are kept, so
        /// any code storing or reading these values has to leave leading and trailing spaces alone.
        /// </summary>
        public const string sParallelRunsPrefix = "sParallelRunsPrefix";
        public const string sParallelRunsSuffix = "sParallelRunsSuffix";
        public const string sParallelRunsPrefixDefault = "(";
        public const string sParallelRunsSuffixDefault = ")";

        //SCG
        public const string SCG_title = "SCG_title";
        public const string SCG_textTitle = "SCG_textTitle";
        public const string SCG_text = "SCG_text";
        public const string SCG_draw_border = "SCG_draw_border";
        public const string SCG_border = "SCG_border";
        public const string SCG_curve = "SCG_curve";
        public const string SCG_curve_hatch1 = "SCG_curve_hatch1";
        public const string SCG_curve_hatch2 = "SCG_curve_hatch2";
        public const string SCG_curve_hatch3 = "SCG_curve_hatch3";
        public const string SCG_curve_hatch4 = "SCG_curve_hatch4";
        public const string SCG_fault = "SCG_fault";
        public const string SCG_grid_major = "SCG_grid_major";
        public const string SCG_grid_minor = "SCG_grid_minor";

        /// <summary>
        /// Border choice values; 0 draws the border, so a stored zero selects "Draw border".
        /// </summary>
        public const int iSCG_draw_border = 0;
        public const int iSCG_no_border = 1;
        public const string sSCG_draw_border = "Draw border";
        public const string sSCG_no_border = "No border";

        //OLD-2021

        //Keys
        public const string OLD_feeder_offset = "OLD_feeder_offset";
        public const string OLD_device_spacing = "OLD_device_spacing";
        public const string OLD_circuit_vertical_spacing = "OLD_circuit_vertical_spacing";

        //Defaults
        public static class Defaults
        {
            public const double OLD_feeder_offset = 0.3;
            public const double OLD_device_spacing = 0.75;
            public const double OLD_circuit_vertical_spacing = 1;
        }

        //Options Dialog
        public const string OLD_default_graphics = "OLD_default_graphics";
        public const string OLD_feederSegment_family_default = "OLD_feeder_default";
        public const string OLD_feederSegment_type_default = "OLD_feederType_default";
        public const string OLD_panel_ocpFamily_default = "OLD_opc_default";
        public const string OLD_panel_ocpType_default = "OLD_opcType_default";
        public const string OLD_drafting_view = "OLD_drafting_view";
        public const string OLD_drafting_view_prompt = "None";

        /// <summary>
        /// Group keys whose stored text ends in "_display"; their rows are display pulldowns built
        /// from group names, with no separate key list.
        /// </summary>
        public const string OLD_feederSegment_group_default = "OLD_feederSegment_group_display";
        public const string OLD_panel_ocpGroup_default = "OLD_panel_ocpGroup_display";

        /// <summary>
        /// Group keys for the generated one-line diagram. There are three panel tiers but two
        /// transformer tiers, matching the row labels "0 or 1 subpanels" and "2+ subpanels".
        /// </summary>
        public const string Generate_OLD_defaultPanel0Group = "Generate_OLD_defaultPanel0Group_display";
        public const string Generate_OLD_defaultPanel1Group = "Generate_OLD_defaultPanel1Group_display";
        public const string Generate_OLD_defaultPanel2Group = "Generate_OLD_defaultPanel2Group_display";
        public const string Generate_OLD_defaultTransformer0Group = "Generate_OLD_defaultTransformer0Group_display";
        public const string Generate_OLD_defaultTransformer2Group = "Generate_OLD_defaultTransformer2Group_display";
        public const string Generate_OLD_defaultBranchCircuitGroup = "Generate_OLD_defaultBranchCircuitGroup_display";

        /// <summary>
        /// Riser group keys, laid out exactly like the one-line ones above.
        /// </summary>
        public const string Generate_Riser_defaultPanel0Group = "Generate_Riser_defaultPanel0Group_display";
        public const string Generate_Riser_defaultPanel1Group = "Generate_Riser_defaultPanel1Group_display";
        public const string Generate_Riser_defaultPanel2Group = "Generate_Riser_defaultPanel2Group_display";
        public const string Generate_Riser_defaultTransformer0Group = "Generate_Riser_defaultTransformer0Group_display";
        public const string Generate_Riser_defaultTransformer2Group = "Generate_Riser_defaultTransformer2Group_display";
        public const string Generate_Riser_defaultBranchCircuitGroup = "Generate_Riser_defaultBranchCircuitGroup_display";

        public const string OLD_ask_user_to_store_default_view = "OLD_ask_user_to_store_default_view";

        //Settings
        public const string sOLD_default_graphics_OneLine = "One-Line";
        public const string sOLD_default_graphics_Riser = "Riser";

        public const int iOLD_default_graphics_OneLine = 0;
        public const int iOLD_default_graphics_Riser = 1;

        //Option-specific
        public const string Generate_OLD_horizontalSpacing = "Generate_OLD_horizontalSpacing";
        public const string Generate_OLD_verticalSpacing = "Generate_OLD_verticalSpacing";

        /// <summary>
        /// Graphic and Type keys come in pairs per tier. A Graphic row is a fixed pulldown of
        /// family labels and family keys, and its Type row is a lazy pulldown built with no values
        /// of its own.
        /// </summary>
        public const string Generate_OLD_defaultPanel0Graphic = "Generate_OLD_defaultPanel0Graphic";
        public const string Generate_OLD_defaultPanel0Type = "Generate_OLD_defaultPanel0Type";

        public const string Generate_OLD_defaultPanel1Graphic = "Generate_OLD_defaultPanel1Graphic";
        public const string Generate_OLD_defaultPanel1Type = "Generate_OLD_defaultPanel1Type";

        public const string Generate_OLD_defaultPanel2Graphic = "Generate_OLD_defaultPanel2Graphic";
        public const string Generate_OLD_defaultPanel2Type = "Generate_OLD_defaultPanel2Type";

        public const string Generate_OLD_defaultTransformer0Graphic = "Generate_OLD_defaultTransformer0Graphic";
        public const string Generate_OLD_defaultTransformer0Type = "Generate_OLD_defaultTransformer0Type";
        public const string Generate_OLD_defaultTransformer1Graphic = "Generate_OLD_defaultTransformer1Graphic";
        public const string Generate_OLD_defaultTransformer1Type = "Generate_OLD_defaultTransformer1Type";
        public const string Generate_OLD_defaultTransformer2Graphic = "Generate_OLD_defaultTransformer2Graphic";
        public const string Generate_OLD_defaultTransformer2Type = "Generate_OLD_defaultTransformer2Type";

        public const string Generate_OLD_defaultBranchCircuitGraphic = "Generate_OLD_defaultBranchCircuitGraphic";
        public const string Generate_OLD_defaultBranchCircuitType = "Generate_OLD_defaultBranchCircuitType";

        /// <summary>
        /// Key for the circuit sort pulldown; its values are WireSort.Method members cast to int,
        /// so a stored number is tied to that enum's numeric values.
        /// </summary>
        public const string Generate_OLD_sortOrder = "Generate_OLD_sortOrder";

        // 2022
        //SLD - Riser
        public const string Generate_Riser_verticalScale = "Generate_Riser_verticalScale";
        public const string Generate_Riser_defaultPanel0Graphic = "Generate_Riser_defaultPanel0Graphic";
        public const string Generate_Riser_defaultPanel0Type = "Generate_Riser_defaultPanel0Type";

        public const string Generate_Riser_defaultPanel1Graphic = "Generate_Riser_defaultPanel1Graphic";
        public const string Generate_Riser_defaultPanel1Type = "Generate_Riser_defaultPanel1Type";

        public const string Generate_Riser_defaultPanel2Graphic = "Generate_Riser_defaultPanel2Graphic";
        public const string Generate_Riser_defaultPanel2Type = "Generate_Riser_defaultPanel2Type";

        public const string Generate_Riser_defaultTransformer0Graphic = "Generate_Riser_defaultTransformer0Graphic";
        public const string Generate_Riser_defaultTransformer0Type = "Generate_Riser_defaultTransformer0Type";
        public const string Generate_Riser_defaultTransformer1Graphic = "Generate_Riser_defaultTransformer1Graphic";
        public const string Generate_Riser_defaultTransformer1Type = "Generate_Riser_defaultTransformer1Type";
        public const string Generate_Riser_defaultTransformer2Graphic = "Generate_Riser_defaultTransformer2Graphic";
        public const string Generate_Riser_defaultTransformer2Type = "Generate_Riser_defaultTransformer2Type";

        public const string Generate_Riser_defaultBranchCircuitGraphic = "Generate_Riser_defaultBranchCircuitGraphic";
        public const string Generate_Riser_defaultBranchCircuitType = "Generate_Riser_defaultBranchCircuitType";

        public const string Generate_Riser_sortOrder = "Generate_Riser_sortOrder";
        /// <summary>
        /// Labels shared by the one-line and riser sort pulldowns, paired by position with
        /// BreakerSize, CircuitNumber and EquipmentName.
        /// </summary>
        public const string Circuit_SortOrder_breakerSizeLabel = "Breaker Size";
        public const string Circuit_SortOrder_circuitNumberLabel = "Circuit Number";
        public const string Circuit_SortOrder_equipmentNameLabel = "Equipment Name";

        public const string Riser_Address_Separator = "";
        public const string Yes = "Yes";
        public const string No = "No";
        public const string regLastSelectedOption = "Last Project Option Field Selected";

        //Feeder ID
        public class FeederId
        {
            public const string IncludeId = "FeederId_IncludeId";
            public const string format = "FeederId_format";
            public const string autoCreate = "FeederId_autoCreate";
            public const string copyFromMaster = "FeederId_copyFromMaster";
            public const string copyToMaster = "FeederId_copyToMaster";
            public const string ServiceGroundLetter = "FeederId_serviceGroundLetter";

            public class Schedule
            {
                public const string defaulTitle = "FeederId_schedule_defaulTitle";
                public const string titleText = "FeederId_schedule_titleText";
                public const string calloutText = "FeederId_schedule_calloutText";
                public const string borderStyle = "FeederId_schedule_borderStyle";
                public const string cellStyle = "FeederId_schedule_cellStyle";
                public const string maxHeight = "FeederId_schedule_maxHeight";
            }

            /// <summary>
            /// Choices for the service ground letter. GetAllOptions shows the LongName texts and
            /// pairs them by position with the ShortName letters as string keys, so "J (for
            /// Jumper)" corresponds to the key "J". The field is readonly, but the array's slots
            /// can still be written, and a write would change every pulldown built from it
            /// afterwards.
            /// </summary>
            public readonly static ServiceGroundLetterItem[] ServiceGroundLetterList = new ServiceGroundLetterItem[]
            {
                new ServiceGroundLetterItem("T", "T (for Transformer)"),
                new ServiceGroundLetterItem("J", "J (for Jumper)"),
                new ServiceGroundLetterItem("S", "S (for Service ground)"),
            };
            /// <summary>
            /// Immutable pair: both properties are get-only and are set once in the constructor.
            /// </summary>
            public struct ServiceGroundLetterItem
            {
                public string ShortName { get; }
                public string LongName { get; }
                public ServiceGroundLetterItem(string shortName, string longName)
                {
                    ShortName = shortName;
                    LongName = longName;
                }
            }
        }

        // Panel Schedule
        public class PanelSchedule
        {
            public const string panelDefault = "PanelSchedule_panelDefault";
            public const string transformerDefault = "PanelSchedule_transformerDefault";
            public const string otherDefault = "PanelSchedule_otherDefault";
            public const string padding = "panel_schedule_padding";
            /// <summary>
            /// Evaluated at compile time as 0.25 divided by 6, about 0.0417; the padding row is
            /// built with length conversion on.
            /// </summary>
            public const double paddingDefault = 0.25 / 6;

            /// <summary>
            /// Key for the schedule order, with its two int choices: 0 for order_alphabetical and 1
            /// for order_distribution.
            /// </summary>
            public const string order = "panel_schedule_order";
            public const int order_alphabetical = 0;
            public const int order_distribution = 1;

        }

        //Schedules dialog
        public class Schedules
        {
            public const string faultTitle = "Schedules_faultTitle";
            public const string voltageDropTitle = "Schedules_voltageDropTitle";
            public const string voltageDropReviewTitle = "Schedules_voltageDropReviewTitle";
            public const string arcFlashTitle = "Schedules_arcFlashTitle";

            public const string faultTitleDefault = "FAULT CURRENT SCHEDULE";
            public const string voltageDropTitleDefault = "VOLTAGE DROP SCHEDULE";
            public const string voltageDropReviewTitleDefault = "VOLTAGE DROP UPSIZE REVIEW";
            public const string arcFlashTitleDefault = "ARC-FLASH SCHEDULE";
            /// <summary>
            /// Builds a new array of key and default-title pairs on every access, so a caller may
            /// change its copy without affecting the next read. The order is fault current, voltage
            /// drop, upsize review, arc-flash.
            /// </summary>
            public static (string key, string title)[] TitleOptions
            {
                get
                {
                    return new (string key, string title)[]
                    {
                        (faultTitle, faultTitleDefault),
                        (voltageDropTitle, voltageDropTitleDefault),
                        (voltageDropReviewTitle, voltageDropReviewTitleDefault),
                        (arcFlashTitle, arcFlashTitleDefault)
                    };
                }
            }

            /// <summary>
            /// Reads the stored title for sKey and falls back to sDefault when the value is null,
            /// empty or only whitespace; otherwise it returns the value trimmed. A stored "  Main
            /// Panel " returns "Main Panel", and a stored "   " returns sDefault.
            /// </summary>
            public static string GetTitle(DMElementInfo infoDoc, string sKey, string sDefault)
            {
                var value = infoDoc.GetString(sKey);
                if (string.IsNullOrWhiteSpace(value))
                {
                    return sDefault;
                }
                return value.Trim();
            }

            /// <summary>
            /// Characters a schedule title may not contain; IsValidScheduleName rejects a name that
            /// holds any one of them.
            /// </summary>
            private readonly static char[] InvalidNameCharacters = new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };
            /// <summary>
            /// Blank or null titles pass, matching GetTitle, which falls back to the default for
            /// such values. Otherwise IndexOfAny returns -1 only when none of the listed characters
            /// occurs, so "Load: A" fails on the colon while "Load - A" passes.
            /// </summary>
            public static bool IsValidScheduleName(string sTitle)
            {
                if (string.IsNullOrWhiteSpace(sTitle)) return true;
                return sTitle.IndexOfAny(InvalidNameCharacters) < 0;
            }
        }

        //Supporting classes
        public class OptionsRow
        {
            //Defaults
            public bool DoLengthConvertion { get; set; } = false; // This will be set individually

            //1. Supporting

            public static class Header_Strings
            {
                public static string General { get { return "General"; } }
                public static string WireCallouts { get { return "Wire Callouts"; } }
                public static string CircuitDescriptions { get { return "Circuit Descriptions"; } }
                public static string Lengths { get { return "Feeder and Circuit Lengths"; } }
                public static string VoltageDrop { get { return "Voltage Drop"; } }
                public static string SCG { get { return "Selective Coordination Graph"; } }
                public static string OLD { get { return "Single-Line Diagram"; } }
                public static string Generate_OLD { get { return "Single-Line Diagram: Generate One-Line"; } }
                public static string Generate_Riser { get { return "Single-Line Diagram: Generate Riser"; } }
                public static string FeederId { get { return "Feeder ID"; } }
                public static string PanelSchedule { get { return "Panel Schedules"; } }
                public static string Schedules { get { return "Schedules"; } }
            }

            /// <summary>
            /// Each of the section methods here returns a fresh list of the keys in one section,
            /// with no headers, labels or values, so a caller may change its list freely.
            /// </summary>
            public static List<string> GeneralRows()
            {
                var rows = new List<string>();
                rows.Add(dAmbientTemperature);
                rows.Add(bUppercaseParameter);
                return rows;
            }

            public static List<string> WireCalloutsRows()
            {
                var rows = new List<string>();
                rows.Add(bNeutralSeparate);
                rows.Add(iConduitLocation);
                rows.Add(iHomerunCallout);
                rows.Add(sNeutralWireLabel);
                rows.Add(sGroundWireLabel);
                rows.Add(sGroundIsoWireLabel);
                rows.Add(sParallelRunsPrefix);
                rows.Add(sParallelRunsSuffix);
                return rows;
            }

            public static List<string> CircuitDescriptionsRows()
            {
                var rows = new List<string>();
                rows.Add(iDMCircuitDescriptions);
                rows.Add(bRoomNameInCircuit);
                return rows;
            }

            /// <summary>
            /// Lists the make-up keys before the length methods, which is not the order in which
            /// GetAllOptions shows them, so these indexes can't be used to address rows.
            /// </summary>
            public static List<string> LengthsRows()
            {
                var rows = new List<string>();
                rows.Add(dFeederMakeupLength);
                rows.Add(dCircuitMakeupLength);
                rows.Add(bCircuitMakeupEachDevice);
                rows.Add(dBuildingAngle);
                rows.Add(iCircuitDistanceMethod);
                rows.Add(iFeederDistanceMethod);
                return rows;
            }

            /// <summary>
            /// Gathers the transformer method, the three limits, both 80% switches, the power
            /// factor and the upsize switches with their multipliers from all three voltage drop
            /// subheaders.
            /// </summary>
            public static List<string> VoltageDropRows()
            {
                var rows = new List<string>();
                //General
                rows.Add(iXFMRVoltageDrop);
                rows.Add(dFeederVoltageDropLimit);
                rows.Add(dBranchVoltageDropLimit);
                rows.Add(dTotalVoltageDropLimit);
                rows.Add(bVoltageDrop80Feeder);
                rows.Add(bVoltageDrop80Branch);
                rows.Add(iVoltageDropPowerFactor);
                rows.Add(bVoltageDropUpsizeFeeder);
                rows.Add(dVoltageDropUpsizeFeederMultiplier); 
                rows.Add(bVoltageDropUpsizeBranch);
                rows.Add(dVoltageDropUpsizeBranchMultiplier);
                return rows;
            }

            public static List<string> SCGRows()
            {
                var rows = new List<string>();
                rows.Add(SCG_title);
                rows.Add(SCG_textTitle);
                rows.Add(SCG_text);
                rows.Add(SCG_draw_border);
                rows.Add(SCG_border);
                rows.Add(SCG_curve);
                rows.Add(SCG_curve_hatch1);
                rows.Add(SCG_curve_hatch2);
                rows.Add(SCG_curve_hatch3);
                rows.Add(SCG_curve_hatch4);
                rows.Add(SCG_fault);
                rows.Add(SCG_grid_major);
                rows.Add(SCG_grid_minor);
                return rows;
            }

            public static List<string> OLDRows()
            {
                var rows = new List<string>();
                rows.Add(OLD_feeder_offset);
                rows.Add(OLD_default_graphics);
                rows.Add(OLD_feederSegment_family_default);
                rows.Add(OLD_feederSegment_type_default);
                rows.Add(OLD_panel_ocpFamily_default);
                rows.Add(OLD_panel_ocpType_default);
                rows.Add(OLD_drafting_view);
                rows.Add(OLD_ask_user_to_store_default_view);
                return rows;
            }

            /// <summary>
            /// Spacing and sort keys come first, then Graphic and Type keys in pairs per tier; the
            /// group keys are not part of this list.
            /// </summary>
            public static List<string> Generate_OLDRows()
            {
                var rows = new List<string>();
                //1. Spacing
                rows.Add(Generate_OLD_horizontalSpacing);
                rows.Add(Generate_OLD_verticalSpacing);
                rows.Add(Generate_OLD_sortOrder);
                //2. Default graphics:
                rows.Add(Generate_OLD_defaultPanel0Graphic);
                rows.Add(Generate_OLD_defaultPanel0Type);

                rows.Add(Generate_OLD_defaultPanel1Graphic);
                rows.Add(Generate_OLD_defaultPanel1Type);

                rows.Add(Generate_OLD_defaultPanel2Graphic);
                rows.Add(Generate_OLD_defaultPanel2Type);

                rows.Add(Generate_OLD_defaultTransformer0Graphic);
                rows.Add(Generate_OLD_defaultTransformer0Type);

                rows.Add(Generate_OLD_defaultTransformer1Graphic);
                rows.Add(Generate_OLD_defaultTransformer1Type);

                rows.Add(Generate_OLD_defaultTransformer2Graphic);
                rows.Add(Generate_OLD_defaultTransformer2Type);

                rows.Add(Generate_OLD_defaultBranchCircuitGraphic);
                rows.Add(Generate_OLD_defaultBranchCircuitType);
                return rows;
            }

            /// <summary>
            /// Same layout as Generate_OLDRows, with the vertical scale in place of the two spacing
            /// keys.
            /// </summary>
            public static List<string> Generate_RiserRows()
            {
                var rows = new List<string>();
                //1. Spacing
                rows.Add(Generate_Riser_verticalScale);
                rows.Add(Generate_Riser_sortOrder);
                //2. Default graphics:
                rows.Add(Generate_Riser_defaultPanel0Graphic);
                rows.Add(Generate_Riser_defaultPanel0Type);

                rows.Add(Generate_Riser_defaultPanel1Graphic);
                rows.Add(Generate_Riser_defaultPanel1Type);

                rows.Add(Generate_Riser_defaultPanel2Graphic);
                rows.Add(Generate_Riser_defaultPanel2Type);

                rows.Add(Generate_Riser_defaultTransformer0Graphic);
                rows.Add(Generate_Riser_defaultTransformer0Type);

                rows.Add(Generate_Riser_defaultTransformer1Graphic);
                rows.Add(Generate_Riser_defaultTransformer1Type);

                rows.Add(Generate_Riser_defaultTransformer2Graphic);
                rows.Add(Generate_Riser_defaultTransformer2Type);

                rows.Add(Generate_Riser_defaultBranchCircuitGraphic);
                rows.Add(Generate_Riser_defaultBranchCircuitType);
                return rows;
            }

            /// <summary>
            /// Reaches into the nested FeederId and FeederId.Schedule classes; ServiceGroundLetter
            /// sits third, right after the format key.
            /// </summary>
            public static List<string> FeederIdRows()
            {
                var rows = new List<string>();
                rows.Add(FeederId.IncludeId);
                rows.Add(FeederId.format);
                rows.Add(FeederId.ServiceGroundLetter);
                rows.Add(FeederId.autoCreate);
                rows.Add(FeederId.copyFromMaster);
                rows.Add(FeederId.copyToMaster);
                rows.Add(FeederId.Schedule.defaulTitle);
                rows.Add(FeederId.Schedule.titleText);
                rows.Add(FeederId.Schedule.calloutText);
                rows.Add(FeederId.Schedule.borderStyle);
                rows.Add(FeederId.Schedule.cellStyle);
                rows.Add(FeederId.Schedule.maxHeight);
                return rows;
            }

            public static List<string> PanelScheduleRows()
            {
                var rows = new List<string>();
                rows.Add(PanelSchedule.panelDefault);
                rows.Add(PanelSchedule.transformerDefault);
                rows.Add(PanelSchedule.otherDefault);
                rows.Add(PanelSchedule.padding);
                return rows;
            }

            /// <summary>
            /// The same four keys, in the same order, as Schedules.TitleOptions.
            /// </summary>
            public static List<string> SchedulesRows()
            {
                var rows = new List<string>();
                rows.Add(Schedules.faultTitle);
                rows.Add(Schedules.voltageDropTitle);
                rows.Add(Schedules.voltageDropReviewTitle);
                rows.Add(Schedules.arcFlashTitle);
                return rows;
            }

            //2.

            public static List<OptionsRow> GetAllOptions(Document doc)
            {
                EquipmentGraphics.Load(doc);
                FeederGraphics.Load(doc);

                DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
                List<OptionsRow> options = new List<OptionsRow>();

                //1.
                //General
                options.Add(AddHeaderRow(Header_Strings.General));
                // Double, string and percentage rows get true here to allow editing; bool rows
                // instead get their default value, as with false for uppercase output.
                options.Add(AddDoubleRow(dAmbientTemperature, "Ambient temperature (°C):", true));
                options.Add(AddBoolRow(bUppercaseParameter, "Output shared parameter values as uppercase:", false));

                //Wire Callouts
                options.Add(AddHeaderRow(Header_Strings.WireCallouts));
                // The third argument is the default the bool row carries, true here.
                options.Add(AddBoolRow(bNeutralSeparate, "Display neutral wire count separately from phase wire count:", true));

                // Labels and int values pair by array position, so both arrays have to keep the
                // same length and order.
                options.Add(AddPulldownFixedRow(iConduitLocation, "Conduit location:", new string[] { "Start of wire callout", "End of wire callout" }, new int[] { iConduitLocation_front, iConduitLocation_back }));

                options.Add(AddPulldownFixedRow(iHomerunCallout, "Homerun wire callouts:", new string[] { "Display wire callout for all homeruns", "Hide wire callouts for #12 wire", "Hide wire callouts for #12 wire on 1-pole circuits" }, new int[] { iHomerunCallout_all, iHomerunCallout_no12, iHomerunCallout_no1pole12 }));

                options.Add(AddStringRow(sNeutralWireLabel, "Neutral wire label:", true));
                options.Add(AddStringRow(sGroundWireLabel, "Ground wire label:", true));
                options.Add(AddStringRow(sGroundIsoWireLabel, "Isolated ground wire label:", true));

                // These differ from other string rows only in their label text; the promise to
                // keep spaces has to hold wherever the value is saved and used.
                options.Add(AddStringRow(sParallelRunsPrefix, "Text before parallel runs (spaces are kept):", true));
                options.Add(AddStringRow(sParallelRunsSuffix, "Text after parallel runs (spaces are kept):", true));


                //Circuit Descriptions
                options.Add(AddHeaderRow(Header_Strings.CircuitDescriptions));
                // The Revit descriptions come first with value 0, so a stored 0 selects Revit
                // text.
                options.Add(AddPulldownFixedRow(iDMCircuitDescriptions, "Circuit description method:", new string[] { "Use Revit circuit descriptions", "Use ElectroBIM circuit descriptions" }, new int[] { iCircuitDescription_Revit, iCircuitDescription_DM }));
                options.Add(AddBoolRow(bRoomNameInCircuit, "Include room names in circuit descriptions:", true));

                //Feeders and Circuits
                options.Add(AddHeaderRow(Header_Strings.Lengths));
                // The feeder method is shown before the branch circuit one; each pairs three
                // labels with 0, 1 and -3.
                options.Add(AddPulldownFixedRow(iFeederDistanceMethod, "Feeder length calculation method:", new string[] { sFeederDistanceMethod_shortest, sFeederDistanceMethod_orthogonal, sFeederDistanceMethod_revit }, new int[] { iFeederDistanceMethod_shortest, iFeederDistanceMethod_orthogonal, iFeederDistanceMethod_revit }));
                options.Add(AddPulldownFixedRow(iCircuitDistanceMethod, "Branch circuit length calculation method:", new string[] { sCircuitDistanceMethod_shortest, sCircuitDistanceMethod_orthogonal, sCircuitDistanceMethod_revit }, new int[] { iCircuitDistanceMethod_shortest, iCircuitDistanceMethod_orthogonal, iCircuitDistanceMethod_revit }));
                options.Add(AddDoubleRow(dBuildingAngle, "Building angle:", true));
                // Reads the unit in which the document formats lengths and converts it to the
                // add-in's unit type, so that its abbreviation can be put into the two make-up
                // labels; those rows also get length conversion on.
                var unit = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                DMUnitType dmUintType = DmUnitUtils.ForgeTypeIdToDmUnitType(unit);
                options.Add(AddDoubleRow(dFeederMakeupLength, "Feeder wire make-up length (" + dmUintType.GetAbbreviation() +"):", true, true));
                options.Add(AddDoubleRow(dCircuitMakeupLength, "Branch circuit wire make-up length (" + dmUintType.GetAbbreviation() + "):", true, true));
                options.Add(AddBoolRow(bCircuitMakeupEachDevice, "Add branch circuit wire make-up for each device:", false));

                //Voltage Drop
                options.Add(AddHeaderRow(Header_Strings.VoltageDrop));
                // Subheaders split voltage drop into Feeder, Branch Circuit and Other blocks; each
                // is a label-only row with no key.
                options.Add(AddSubheaderRow("Feeder"));
                options.Add(AddBoolRow(bVoltageDropUpsizeFeeder, "Upsize when limit exceeded:", false));
                // Limit rows come from AddPercentageRow, so they carry IsPercentage rather than
                // IsDouble.
                options.Add(AddPercentageRow(dFeederVoltageDropLimit, "Voltage drop limit (percentage):", true));
                options.Add(AddDoubleRow(dVoltageDropUpsizeFeederMultiplier, "Maximum upsize multiplier:", true));
                options.Add(AddBoolRow(bVoltageDrop80Feeder, "Calculate based upon 80% of panel capacity:", false));

                options.Add(AddSubheaderRow("Branch Circuit"));
                options.Add(AddBoolRow(bVoltageDropUpsizeBranch, "Upsize when limit exceeded:", false));
                options.Add(AddPercentageRow(dBranchVoltageDropLimit, "Voltage drop limit (percentage):", true));
                options.Add(AddDoubleRow(dVoltageDropUpsizeBranchMultiplier, "Maximum upsize multiplier:", true));
                options.Add(AddBoolRow(bVoltageDrop80Branch, "Calculate based upon 80% of breaker capacity:", false));

                options.Add(AddSubheaderRow("Other"));
                options.Add(AddPercentageRow(dTotalVoltageDropLimit, "Total voltage drop warning (percentage):", true));
                // The labels run include, ignore, reset while the values run 2, 0, 1; picking the
                // first label yields iXFMRVoltageDrop_include, which is 2.
                options.Add(AddPulldownFixedRow(iXFMRVoltageDrop, "Transformer voltage drop calculation method:", new string[] { "Include transformers in voltage drop", "Ignore transformers", "Reset voltage drop at transformers" }, new int[] { iXFMRVoltageDrop_include, iXFMRVoltageDrop_ignore, iXFMRVoltageDrop_reset }));
                options.Add(AddPulldownFixedRow(iVoltageDropPowerFactor, "Voltage drop power factor:", new string[] { sVDPF_revit, sVDPF_85 }, new int[] { iVDPF_revit, iVDPF_85 }));

                //Selective Coordination Graph
                options.Add(AddHeaderRow(Header_Strings.SCG));
                options.Add(AddStringRow(SCG_title, "Default title:", true));
                options.Add(AddStringRow(SCG_textTitle, "Title text type:", true));
                options.Add(AddStringRow(SCG_text, "Label text type:", true));
                // The one pulldown in this section; every other SCG row is a free text row.
                options.Add(AddPulldownFixedRow(SCG_draw_border, "Graph border:", new string[] { sSCG_draw_border, sSCG_no_border }, new int[] { iSCG_draw_border, iSCG_no_border }));
                options.Add(AddStringRow(SCG_border, "Border line style:", true));
                options.Add(AddStringRow(SCG_fault, "Fault line style:", true));
                options.Add(AddStringRow(SCG_grid_major, "Major grid line style:", true));
                options.Add(AddStringRow(SCG_grid_minor, "Minor grid line style:", true));
                options.Add(AddStringRow(SCG_curve, "Curve line style:", true));
                options.Add(AddStringRow(SCG_curve_hatch1, "Curve filled region type 1:", true));
                options.Add(AddStringRow(SCG_curve_hatch2, "Curve filled region type 2:", true));
                options.Add(AddStringRow(SCG_curve_hatch3, "Curve filled region type 3:", true));
                options.Add(AddStringRow(SCG_curve_hatch4, "Curve filled region type 4:", true));

                //One-Line Diagram Options
                options.Add(AddHeaderRow(Header_Strings.OLD));
                options.Add(AddDoubleRow(OLD_feeder_offset, "Feeder offset multiplier:", true));

                // Built as lists and then turned into arrays with ToArray; the row gets the same
                // arrays that literals would give.
                List<string> keys1 = new List<string>() { sOLD_default_graphics_OneLine, sOLD_default_graphics_Riser };
                List<int> values1 = new List<int>() { iOLD_default_graphics_OneLine, iOLD_default_graphics_Riser };
                options.Add(AddPulldownFixedRow(OLD_default_graphics, "Default graphics:", keys1.ToArray(), values1.ToArray()));

                //old options
                options.Add(AddPulldownDisplayRow(OLD_feederSegment_group_default, "Default feeder segment group:", FeederGraphics.SegmentGroupList.Select(x => x.Name).ToArray()));
                // The labels come from SegmentFamilyList_label and the keys from
                // SegmentFamilyList_family, read in two separate calls, so the two lists have to
                // return matching order and length.
                options.Add(AddPulldownFixedRow(OLD_feederSegment_family_default, "Default feeder segment graphic:", FeederGraphics.SegmentFamilyList_label().ToArray(), FeederGraphics.SegmentFamilyList_family().ToArray()));
                options.Add(AddPulldownLazyRow(OLD_feederSegment_type_default, "Default feeder segment type:"));

                // FeederGraphics.NoneName is put ahead of the OCP group names, so it is the first
                // entry in this list.
                options.Add(AddPulldownDisplayRow(OLD_panel_ocpGroup_default, "Default OCP group:", new string[] { FeederGraphics.NoneName }.Concat(FeederGraphics.OCPGroupList.Select(x => x.Name)).ToArray()));
                options.Add(AddPulldownFixedRow(OLD_panel_ocpFamily_default, "Default OCP graphic:", FeederGraphics.OCPFamilyList_label(true).ToArray(), FeederGraphics.OCPFamilyList_family(true).ToArray()));
                options.Add(AddPulldownLazyRow(OLD_panel_ocpType_default, "Default OCP type:"));

                // The only AddPulldownRow in the list; DropDownList style limits the choice to the
                // entries returned by DraftingViewsWithPrompt for this document.
                options.Add(AddPulldownRow(OLD_drafting_view, "Default drafting view:", OneLineDiagram.DraftingViewsWithPrompt(doc).ToArray(), ComboBoxStyle.DropDownList));

                //Generate OLD
                options.Add(AddHeaderRow(Header_Strings.Generate_OLD));

                options.Add(AddDoubleRow(Generate_OLD_horizontalSpacing, "Horizontal spacing:", true));
                options.Add(AddDoubleRow(Generate_OLD_verticalSpacing, "Vertical spacing:", true));

                // Stored values are the int form of WireSort.Method members, in the same order as
                // the three labels.
                options.Add(AddPulldownFixedRow(Generate_OLD_sortOrder, "Circuit sort order:", new string[] { Circuit_SortOrder_breakerSizeLabel, Circuit_SortOrder_circuitNumberLabel, Circuit_SortOrder_equipmentNameLabel },
                    new int[] { (int)WireSort.Method.BreakerSize, (int)WireSort.Method.CircuitNumber, (int)WireSort.Method.EquipmentName }));

                // Each panel tier gets a group, a graphic and a type row. Groups are filtered to
                // GroupType.PANEL, and the graphic labels and families are asked for with the same
                // group type, so the lists line up.
                options.Add(AddPulldownDisplayRow(Generate_OLD_defaultPanel0Group, "Default panel group (0 subpanels):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.PANEL).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_OLD_defaultPanel0Graphic, "Default panel graphic (0 subpanels):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.PANEL).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.PANEL).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_OLD_defaultPanel0Type, "Default panel type (0 subpanels):"));

                options.Add(AddPulldownDisplayRow(Generate_OLD_defaultPanel1Group, "Default panel group (1 subpanel):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.PANEL).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_OLD_defaultPanel1Graphic, "Default panel graphic (1 subpanel):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.PANEL).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.PANEL).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_OLD_defaultPanel1Type, "Default panel type (1 subpanel):"));

                options.Add(AddPulldownDisplayRow(Generate_OLD_defaultPanel2Group, "Default panel group (2+ subpanels):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.PANEL).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_OLD_defaultPanel2Graphic, "Default panel graphic (2+ subpanels):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.PANEL).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.PANEL).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_OLD_defaultPanel2Type, "Default panel type (2+ subpanels):"));


                // Transformers get two tiers, "0 or 1 subpanels" and "2+ subpanels", each filtered
                // to GroupType.TRANSFORMER.
                options.Add(AddPulldownDisplayRow(Generate_OLD_defaultTransformer0Group, "Default transformer group (0 or 1 subpanels):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.TRANSFORMER).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_OLD_defaultTransformer0Graphic, "Default transformer graphic (0 or 1 subpanels):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.TRANSFORMER).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.TRANSFORMER).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_OLD_defaultTransformer0Type, "Default transformer type (0 or 1 subpanels):"));

                options.Add(AddPulldownDisplayRow(Generate_OLD_defaultTransformer2Group, "Default transformer group (2+ subpanels):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.TRANSFORMER).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_OLD_defaultTransformer2Graphic, "Default transformer graphic (2+ subpanels):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.TRANSFORMER).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.TRANSFORMER).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_OLD_defaultTransformer2Type, "Default transformer type (2+ subpanels):"));


                // Branch circuit devices use GroupType.OTHER for both the group filter and the
                // graphic lists.
                options.Add(AddPulldownDisplayRow(Generate_OLD_defaultBranchCircuitGroup, "Default branch circuit device group:", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.OTHER).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_OLD_defaultBranchCircuitGraphic, "Default branch circuit device graphic:", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.OTHER).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.OTHER).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_OLD_defaultBranchCircuitType, "Default branch circuit device type:"));



                //Generate Riser
                options.Add(AddHeaderRow(Header_Strings.Generate_Riser));

                // The riser section repeats the one-line layout with its own keys, except that a
                // single vertical scale row replaces the two spacing rows.
                options.Add(AddDoubleRow(Generate_Riser_verticalScale, "Vertical scale:", true));

                options.Add(AddPulldownFixedRow(Generate_Riser_sortOrder, "Circuit sort order:", new string[] { Circuit_SortOrder_breakerSizeLabel, Circuit_SortOrder_circuitNumberLabel, Circuit_SortOrder_equipmentNameLabel },
                    new int[] { (int)WireSort.Method.BreakerSize, (int)WireSort.Method.CircuitNumber, (int)WireSort.Method.EquipmentName }));

                options.Add(AddPulldownDisplayRow(Generate_Riser_defaultPanel0Group, "Default panel group (0 subpanels):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.PANEL).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_Riser_defaultPanel0Graphic, "Default panel graphic (0 subpanels):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.PANEL).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.PANEL).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_Riser_defaultPanel0Type, "Default panel type (0 subpanels):"));

                options.Add(AddPulldownDisplayRow(Generate_Riser_defaultPanel1Group, "Default panel group (1 subpanel):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.PANEL).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_Riser_defaultPanel1Graphic, "Default panel graphic (1 subpanel):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.PANEL).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.PANEL).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_Riser_defaultPanel1Type, "Default panel type (1 subpanel):"));

                options.Add(AddPulldownDisplayRow(Generate_Riser_defaultPanel2Group, "Default panel group (2+ subpanels):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.PANEL).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_Riser_defaultPanel2Graphic, "Default panel graphic (2+ subpanels):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.PANEL).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.PANEL).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_Riser_defaultPanel2Type, "Default panel type (2+ subpanels):"));

                options.Add(AddPulldownDisplayRow(Generate_Riser_defaultTransformer0Group, "Default transformer group (0 or 1 subpanels):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.TRANSFORMER).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_Riser_defaultTransformer0Graphic, "Default transformer graphic (0 or 1 subpanels):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.TRANSFORMER).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.TRANSFORMER).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_Riser_defaultTransformer0Type, "Default transformer type (0 or 1 subpanels):"));

                options.Add(AddPulldownDisplayRow(Generate_Riser_defaultTransformer2Group, "Default transformer group (2+ subpanels):", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.TRANSFORMER).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_Riser_defaultTransformer2Graphic, "Default transformer graphic (2+ subpanels):", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.TRANSFORMER).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.TRANSFORMER).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_Riser_defaultTransformer2Type, "Default transformer type (2+ subpanels):"));

                options.Add(AddPulldownDisplayRow(Generate_Riser_defaultBranchCircuitGroup, "Default branch circuit device group:", EquipmentGraphics.GroupList.Where(x => x.Type == EquipmentGraphics.Group.GroupType.OTHER).Select(x => x.Name).ToArray()));
                options.Add(AddPulldownFixedRow(Generate_Riser_defaultBranchCircuitGraphic, "Default branch circuit device graphic:", EquipmentGraphics.OneLineList_label(EquipmentGraphics.Group.GroupType.OTHER).ToArray(), EquipmentGraphics.OneLineList_family(EquipmentGraphics.Group.GroupType.OTHER).ToArray()));
                options.Add(AddPulldownLazyRow(Generate_Riser_defaultBranchCircuitType, "Default branch circuit device type:"));

                //Feeder ID
                options.Add(AddHeaderRow(Header_Strings.FeederId));
                options.Add(AddBoolRow(FeederId.IncludeId, "Include IDs on feeders:", true));
                // Single-array overload: each format name serves as both the shown text and the
                // stored key.
                options.Add(AddPulldownFixedRow(FeederId.format, "Format:", FeederTagFormatList.GetNames().ToArray()));
                // The letters become keys and the long names become shown text; the call passes
                // valueSG before keySG to match the (values, keys) parameter order.
                string[] keySG = FeederId.ServiceGroundLetterList.Select(a => a.ShortName).ToArray();
                string[] valueSG = FeederId.ServiceGroundLetterList.Select(a => a.LongName).ToArray();
                options.Add(AddPulldownFixedRow(FeederId.ServiceGroundLetter, "Service ground letter:", valueSG, keySG));
                // Auto-create defaults to on, while both master schedule transfers default to off.
                options.Add(AddBoolRow(FeederId.autoCreate, "Automatically create feeder IDs:", true));
                options.Add(AddBoolRow(FeederId.copyToMaster, "Copy feeder IDs to master schedule when created:", false));
                options.Add(AddBoolRow(FeederId.copyFromMaster, "Transfer feeder IDs from master schedule if possible:", false));
                options.Add(AddStringRow(FeederId.Schedule.defaulTitle, "Default title:", true));
                options.Add(AddStringRow(FeederId.Schedule.titleText, "Title text type:", true));
                options.Add(AddStringRow(FeederId.Schedule.calloutText, "Callout text type:", true));
                options.Add(AddStringRow(FeederId.Schedule.borderStyle, "Border line style:", true));
                options.Add(AddStringRow(FeederId.Schedule.cellStyle, "Cell line style:", true));
                options.Add(AddDoubleRow(FeederId.Schedule.maxHeight, "Maximum height:", true));

                //Schedules
                options.Add(AddHeaderRow(Header_Strings.Schedules));
                // Schedule names are free text; Schedules.GetTitle and IsValidScheduleName read
                // and check these same keys.
                options.Add(AddStringRow(Schedules.faultTitle, "Fault current schedule name:", true));
                options.Add(AddStringRow(Schedules.voltageDropTitle, "Voltage drop schedule name:", true));
                options.Add(AddStringRow(Schedules.voltageDropReviewTitle, "Voltage drop review schedule name:", true));
                options.Add(AddStringRow(Schedules.arcFlashTitle, "Arc-flash schedule name:", true));
                //Panel Schedule
                options.Add(AddHeaderRow(Header_Strings.PanelSchedule));
                // Only the padding key of PanelSchedule gets a row here, with length conversion
                // on, as for the make-up lengths.
                options.Add(AddDoubleRow(PanelSchedule.padding, "Spacing between schedules:", true, true));

                // Header and subheader rows are part of the returned list, so counts and indexes
                // include them.
                return options;
            }

            //3.

            //defaults
            public string Label { get; set; }
            public string Key { get; set; }
            public string[] ValuesList { get; set; }
            public int[] IntKeysList { get; set; }
            public string[] StringKeysList { get; set; }
            public ComboBoxStyle Style { get; set; }

            /// <summary>
            /// Kind flags. Each factory sets exactly one of IsBool, IsInt, IsHeader, IsSubheader,
            /// IsPulldown, IsFixedPulldown, IsDisplayPulldown, IsLazyPulldown, IsDouble, IsString
            /// or IsPercentage. IsIntKeys tells which key list a fixed pulldown uses, and IsDefault
            /// carries a bool row's default.
            /// </summary>
            public bool IsBool { get; set; }
            public bool IsInt { get; set; }
            public bool IsIntKeys { get; set; }
            public bool IsDefault { get; set; }
            public bool CanEditValue { get; set; }
            public bool IsHeader { get; set; }
            public bool IsSubheader { get; set; }
            public bool IsPulldown { get; set; }
            public bool IsFixedPulldown { get; set; }
            public bool IsDisplayPulldown { get; set; }
            public bool IsLazyPulldown { get; set; }
            public bool IsDouble { get; set; }
            public bool IsString { get; set; }
            public bool IsPercentage { get; set; }

            /// <summary>
            /// bEditValue is copied to CanEditValue; every string row in GetAllOptions passes true.
            /// </summary>
            public static OptionsRow AddStringRow(string key, string label, bool bEditValue)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsString = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.CanEditValue = bEditValue;

                return oRow;
            }

            /// <summary>
            /// Same shape as AddStringRow, but it marks the row IsPercentage.
            /// </summary>
            public static OptionsRow AddPercentageRow(string key, string label, bool bEditValue)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsPercentage = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.CanEditValue = bEditValue;

                return oRow;
            }

            /// <summary>
            /// The optional DoLengthConvertion argument is copied to the property of the same name;
            /// leaving it out keeps false.
            /// </summary>
            public static OptionsRow AddDoubleRow(string key, string label, bool bEditValue, bool DoLengthConvertion = false)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsDouble = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.CanEditValue = bEditValue;
                oRow.DoLengthConvertion = DoLengthConvertion;

                return oRow;
            }

            /// <summary>
            /// Builds an int row the same way as the string and double factories, setting IsInt.
            /// </summary>
            public static OptionsRow AddIntRow(string key, string label, bool bEditValue)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsInt = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.CanEditValue = bEditValue;

                return oRow;
            }

            /// <summary>
            /// General pulldown: the caller picks the ComboBoxStyle, and only shown values are set,
            /// with no key list.
            /// </summary>
            public static OptionsRow AddPulldownRow(string key, string label, string[] values, ComboBoxStyle style)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsPulldown = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.ValuesList = values;
                oRow.Style = style;

                return oRow;
            }

            /// <summary>
            /// values[i] is shown for keys[i], so callers have to pass arrays of equal length;
            /// IsIntKeys is set true, so IntKeysList rather than StringKeysList is the list to
            /// read.
            /// </summary>
            public static OptionsRow AddPulldownFixedRow(string key, string label, string[] values, int[] keys)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsFixedPulldown = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.ValuesList = values;
                oRow.IntKeysList = keys;
                oRow.IsIntKeys = true;

                return oRow;
            }

            /// <summary>
            /// String-key twin of the overload above: it fills StringKeysList and sets IsIntKeys
            /// false.
            /// </summary>
            public static OptionsRow AddPulldownFixedRow(string key, string label, string[] values, string[] keys)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsFixedPulldown = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.ValuesList = values;
                oRow.StringKeysList = keys;
                oRow.IsIntKeys = false;

                return oRow;
            }

            /// <summary>
            /// Stores the same array reference as both ValuesList and StringKeysList, so shown text
            /// and key stay equal, and changing one slot changes both.
            /// </summary>
            public static OptionsRow AddPulldownFixedRow(string key, string label, string[] keys_values)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsFixedPulldown = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.ValuesList = keys_values;
                oRow.StringKeysList = keys_values;
                oRow.IsIntKeys = false;

                return oRow;
            }

            /// <summary>
            /// Header rows hold only a label and the IsHeader flag; Key stays null.
            /// </summary>
            public static OptionsRow AddHeaderRow(string label)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsHeader = true;
                oRow.Label = label;

                return oRow;
            }

            /// <summary>
            /// Only the key, the label and the DropDownList style are set; ValuesList stays null,
            /// so whatever shows this row has to obtain its choices some other way.
            /// </summary>
            public static OptionsRow AddPulldownLazyRow(string key, string label)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsLazyPulldown = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.Style = ComboBoxStyle.DropDownList;

                return oRow;
            }

            /// <summary>
            /// Shown values with no key list; unlike AddPulldownRow, the style is fixed to
            /// DropDownList.
            /// </summary>
            public static OptionsRow AddPulldownDisplayRow(string key, string label, string[] values)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsDisplayPulldown = true;
                oRow.Key = key;
                oRow.Label = label;
                oRow.ValuesList = values;
                oRow.Style = ComboBoxStyle.DropDownList;

                return oRow;
            }

            /// <summary>
            /// Subheader rows, like headers, hold only a label and their flag.
            /// </summary>
            public static OptionsRow AddSubheaderRow(string label)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.IsSubheader = true;
                oRow.Label = label;

                return oRow;
            }

            /// <summary>
            /// bDefault is stored in IsDefault; CanEditValue is left false for bool rows.
            /// </summary>
            public static OptionsRow AddBoolRow(string key, string label, bool bDefault)
            {
                OptionsRow oRow = new OptionsRow();

                oRow.Label = label;
                oRow.Key = key;
                oRow.IsDefault = bDefault;
                oRow.IsBool = true;

                return oRow;
            }

        }
        /// <summary>
        /// Reads the parameter name stored under sOptionsKey and looks it up on the instance first,
        /// then on its type (Symbol), then on the family, returning the first match. An empty
        /// stored name skips the lookup and gives null, as does a name found on none of the three.
        /// If one name exists as both an instance and a type parameter, the instance one wins.
        /// </summary>
        private static Parameter GetParameter(FamilyInstance fi, string sOptionsKey)
        {
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(fi.Document);
            string sOption = infoDoc.GetString(sOptionsKey, "");
            if (sOption != "")
            {
                // Instance parameters
                Parameter p = null;
                if (fi.ParametersMap.Contains(sOption))
                {
                    p = fi.ParametersMap[sOption];
                }
                else if (fi.Symbol.ParametersMap.Contains(sOption)) // Type parameters
                {
                    p = fi.Symbol.ParametersMap[sOption];
                }
                else if (fi.Symbol.Family.ParametersMap.Contains(sOption))
                {
                    p = fi.Symbol.Family.ParametersMap[sOption];
                }
                return p;
            }
            else
                return null;
        }

        /// <summary>
        /// Converts the found parameter by its storage type: integers widen to double, doubles come
        /// back as AsDouble gives them in Revit's internal units, and strings go through
        /// DMUtil.atof. A missing parameter or any other storage type, such as ElementId, returns
        /// -1.0, so that result may mean no usable parameter.
        /// </summary>
        public static double GetDoubleParameter(FamilyInstance fi, string sOptionsKey)
        {
            Parameter p = GetParameter(fi, sOptionsKey);
            if (p != null)
            {
                if (p.StorageType == StorageType.Integer)
                {
                    return p.AsInteger();
                }
                else if (p.StorageType == StorageType.Double)
                {
                    return p.AsDouble();
                }
                else if (p.StorageType == StorageType.String)
                {
                    string s = p.AsString();
                    return DMUtil.atof(s);
                }
            }
            return -1.0;
        }

        /// <summary>
        /// Returns the parameter's text only when it stores a string; a missing parameter or a
        /// numeric one yields an empty string, not a formatted number.
        /// </summary>
        public static string GetStringParameter(FamilyInstance fi, string sOptionsKey)
        {
            Parameter p = GetParameter(fi, sOptionsKey);
            if (p != null)
            {
                if (p.StorageType == StorageType.String)
                {
                    return p.AsString();
                }
            }
            return "";
        }

        /// <summary>
        /// The five filter overloads each take their argument's document, get its document info and
        /// hand the text to updateStringFromOptions, so they differ only in the type they accept
        /// and all give the same result.
        /// </summary>
        public static string filter(Wire wire, string sInitString)
        {
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(wire.Document);
            return updateStringFromOptions(infoDoc, sInitString);
        }
        public static string filter(ElectricalSystem es, string sInitString)
        {
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(es.Document);
            return updateStringFromOptions(infoDoc, sInitString);
        }
        public static string filter(FamilyInstance fi, string sInitString)
        {
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(fi.Document);
            return updateStringFromOptions(infoDoc, sInitString);
        }
        public static string filter(Document doc, string sInitString)
        {
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
            return updateStringFromOptions(infoDoc, sInitString);
        }
        public static string filter(Element e, string sInitString)
        {
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(e.Document);
            return updateStringFromOptions(infoDoc, sInitString);
        }
        /// <summary>
        /// Null input becomes an empty string, so callers never get null back. When the uppercase
        /// option is on, ToUpper applies the current culture's casing, turning "Panel 2a" into
        /// "PANEL 2A"; otherwise the text is returned unchanged.
        /// </summary>
        private static string updateStringFromOptions(DMElementInfo infoDoc, string sInitString)
        {
            if (sInitString == null)
            {
                sInitString = "";
            }
            if (infoDoc.GetBool(bUppercaseParameter))
            {
                return sInitString.ToUpper();
            }
            else
            {
                return sInitString;
            }
        }
    }
}
