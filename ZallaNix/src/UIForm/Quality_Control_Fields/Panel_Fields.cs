/*
 * Builds the panel part of a quality-control list. For each panel found in the Revit document, one
 * row object is made per setting class, and only rows whose Is_Manually_Set check passes are kept.
 * QC_Panel.BuildList wraps each panel in a QC_Panel that reads the instance and family
 * DMElementInfo once. It then builds every type in QC_Class_Types through reflection with that
 * QC_Panel, so all rows of a panel share the same cached info. Each row gives device, label and
 * formatted value, keeps a comment under its own key, and opens the panel editor on edit. Classes
 * ending in 2 return false unless IsSecondFeederConnected is true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;

using ZallaNix.Utilities.Extensions;

using static ZallaNix.OneLineDiagram;
using System.Windows;

namespace ZallaNix.UIForm.Quality_Control_Fields
{
    /// <summary>
    /// Outer container for QC_Panel and the row classes. Its parameterless constructor does
    /// nothing, and the only shared state is the static list on QC_Panel.
    /// </summary>
    public class Panel_Fields
    {
        public Panel_Fields() { }

        /// <summary>
        /// Per-panel context handed to every row class. Its constructor is protected, so instances
        /// come from BuildList or derived types. It evaluates the transformer test, both info
        /// objects and the upstream-panel count once. Rows then read these properties instead of
        /// querying the model again.
        /// </summary>
        public class QC_Panel
        {
            /// <summary>
            /// Static result of the most recent BuildList call, shared by all callers. It is null
            /// until BuildList first runs. Each run assigns a new list, so a reference taken before
            /// a rebuild keeps the old rows.
            /// </summary>
            public static List<Quality_ControlRow> Fields_List;

            protected QC_Panel(FamilyInstance panel, QC_Project qc_project)
            {
                // Panel must be assigned before IsXFMR and InfoPanel are computed, because those
                // two lines read the property. The InfoFamily and upstream lines use the argument
                // directly and do not depend on this order.
                Panel = panel;
                Project = qc_project;
                IsXFMR = DistributionEquipment.IsXFMR(Panel);
                // The instance info and the family info are separate objects. Every value a row
                // shows or writes goes through one of these two.
                InfoPanel = ElementInfo.GetPanelInfo(Panel);
                InfoFamily = ElementInfo.GetFamilyInfo(panel);
                // Two or more upstream panels make this true. A count of 0 or 1 gives false, which
                // hides every row whose class name ends in 2.
                IsSecondFeederConnected = DistributionEquipment.FindUpstreamPanels(panel).Count > 1;
            }

            /// <summary>
            /// The setters are public and rows read these properties on each call rather than
            /// copying them, so a later change is seen by rows already built for this panel.
            /// </summary>
            public bool IsSecondFeederConnected { get; set; }
            /// <summary>
            /// Project supplies the UIDocument for editing, the document-wide InfoDoc options, the
            /// wire ampacity table and the conductor options used by the rows.
            /// </summary>
            public QC_Project Project { get; set; }

            public FamilyInstance Panel { get; set; }

            /// <summary>
            /// Every row's GetDevice returns this, so all rows of one panel carry the element's
            /// Name in the device column.
            /// </summary>
            public string Device { get { return Panel.Name; } }
            /// <summary>
            /// Constant device-type text shared by all rows built from QC_Panel, whatever kind of
            /// equipment the element is.
            /// </summary>
            public string DeviceType { get { return "Electrical Equipment"; } }
            public bool IsXFMR { get; set; }

            /// <summary>
            /// Rows read their settings from InfoPanel. InfoFamily is read only for its iDeviceType
            /// value, which splits panels from switchboards and tests the distribution-equipment
            /// bit.
            /// </summary>
            public DMElementInfo InfoPanel { get; set; }
            public DMElementInfo InfoFamily { get; set; }

            /// <summary>
            /// Every row's DoEdit ends here. It opens the panel edit command from
            /// PanelEditViewModel for this panel, using the project's UIDocument.
            /// </summary>
            public void EditPanelField(string sField)
            {
                // The element id is converted to an integer with GetIntValue before being passed
                // to the edit command.
                PanelEditViewModel.PanelEditCommandFromOther(Project.Uidoc, Panel.Id.GetIntValue());
                return;
            }

            // Create a list of types where all the classes are
            static List<Type> QC_Class_Types
            {
                // Each get builds a fresh list of 42 types. Its order fixes the order in which one
                // panel's rows are added to Fields_List; for example, the description rows come
                // before the main-disconnect rows. Each type must implement IQuality_ControlRow.
                // It must also have a public constructor taking one QC_Panel as the first entry
                // from GetConstructors, and each class here declares exactly one.
                get
                {
                    List<Type> _QC_Class_Types =
                            new List<Type>() {
                            // Panel fields

                            typeof(QC_Panel_DescriptionInUpstreamEquipment),
                            typeof(QC_Panel_DescriptionInUpstreamEquipment2),

                            typeof(QC_Panel_MainDisconnectType),
                            typeof(QC_Panel_MainDisconnectTrip),
                            typeof(QC_Panel_MainDisconnectFrame),

                            typeof(QC_Panel_OneLineFamily),
                            typeof(QC_Panel_OneLineType),

                            typeof(QC_Panel_DownstreamOCPFamily),
                            typeof(QC_Panel_DownstreamOCPType),

                            typeof(QC_Panel_UpstreamOCPFamily),
                            typeof(QC_Panel_UpstreamOCPFamily2),

                            typeof(QC_Panel_UpstreamOCPType),
                            typeof(QC_Panel_UpstreamOCPType2),

                            typeof(QC_Panel_FeederIdGraphic),
                            typeof(QC_Panel_FeederIdGraphic2),

                            typeof(QC_Panel_FeederIdType),
                            typeof(QC_Panel_FeederIdType2),

                            typeof(QC_Panel_OCPTrip),
                            typeof(QC_Panel_OCPTrip2),

                            typeof(QC_Panel_OCPFrame),
                            typeof(QC_Panel_OCPFrame2),

                            typeof(QC_Panel_Conductor),
                            typeof(QC_Panel_Conductor2),

                            typeof(QC_Panel_Neutral),
                            typeof(QC_Panel_Neutral2),

                            typeof(QC_Panel_Ground),
                            typeof(QC_Panel_Ground2),

                            typeof(QC_Panel_IG),
                            typeof(QC_Panel_IG2),

                            typeof(QC_Panel_Conduit),
                            typeof(QC_Panel_Conduit2),

                            typeof(QC_Panel_AmbientTemp),
                            typeof(QC_Panel_AmbientTemp2),

                            typeof(QC_Panel_Length),
                            typeof(QC_Panel_Length2),

                            typeof(QC_Panel_FeederMakeup),
                            typeof(QC_Panel_FeederMakeup2),

                            typeof(QC_Panel_FeederDistanceMethod),

                            typeof(QC_Panel_CircuitDistanceMethod),

                            typeof(QC_Panel_CircuitMakeup),

                            typeof(QC_Panel_CircuitMakeupEachDevice),

                            typeof(QC_Panel_UtilityFaultAtDevice),
                    };

                    return _QC_Class_Types;
                }
            }

            /// <summary>
            /// Rebuilds Fields_List from scratch. Panels come from FindAllPanels, called with the
            /// flags true, true, false. Each panel is wrapped in a QC_Panel, and all types from
            /// QC_Class_Types are built for it. Rows whose Is_Manually_Set returns true are wrapped
            /// in Quality_ControlRow with the document and kept. With no panels found, Fields_List
            /// ends as an empty list, not null.
            /// </summary>
            public static void BuildList(DMProgressBar progressBar, QC_Project qc_project)
            {
                // The document comes from the project object and is also passed to every
                // Quality_ControlRow that is kept.
                Document doc = qc_project.Doc;

                // The list is replaced before the loop, so a cancelled run leaves Fields_List
                // holding only the rows gathered up to that point.
                Fields_List = new List<Quality_ControlRow>();

                List<FamilyInstance> panelList = DistributionEquipment.FindAllPanels(doc, true, true, false);
                foreach (FamilyInstance panel in panelList)
                {
                    // Cancel is tested once per panel, before any row for it is built. A panel
                    // already being processed is always finished, and only later panels are
                    // skipped.
                    if (progressBar.Cancel) return;

                    // One QC_Panel per panel. All of that panel's row objects share it, so the
                    // upstream search and info reads happen once per panel, not once per row.
                    QC_Panel qc_panel = new QC_Panel(panel, qc_project);

                    foreach (Type tType in QC_Class_Types)
                    {
                        // Reflection lets a new row class be picked up by adding it to
                        // QC_Class_Types alone. Invoke throws if that constructor does not take
                        // exactly one argument compatible with QC_Panel.
                        var constructorInfos = tType.GetConstructors();
                        var innerObj = constructorInfos[0].Invoke(new object[] { qc_panel });
                        // The as cast yields null for a type that does not implement
                        // IQuality_ControlRow, and the call on it would then throw
                        // NullReferenceException. Rows returning false are dropped here.
                        if ((innerObj as IQuality_ControlRow).Is_Manually_Set())
                        {
                            Fields_List.Add(new Quality_ControlRow(innerObj as IQuality_ControlRow, doc));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Row for the OCP trip. It is listed when the stored iSizeOCP value is 1 or 2, or when the
        /// shared-parameter mode is set. Value 0 without that mode keeps it out.
        /// </summary>
        public class QC_Panel_OCPTrip : IQuality_ControlRow
        {
            /// <summary>
            /// The constructor only keeps the QC_Panel, and every method reads InfoPanel when
            /// called, so values reflect the info at that moment rather than at construction.
            /// </summary>
            public QC_Panel_OCPTrip(QC_Panel panel) { Panel = panel; }
            /// <summary>
            /// The Revit instance behind the row, used here only for the editability check.
            /// </summary>
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            /// <summary>
            /// Field is the stored key tested for listing. It is also the base of the comment key,
            /// and DoEdit hands it to EditPanelField.
            /// </summary>
            private static string Field { get { return PanelFields.iSizeOCP; } }
            /// <summary>
            /// The comment key is built by prefixing sComment_ to the field name, giving each row
            /// its own comment slot in InfoPanel.
            /// </summary>
            public string Comment_Field { get { return "sComment_" + Field; } }
            /// <summary>
            /// Defers to the IsEditable extension on the panel element. Every row class in this
            /// document uses the same check.
            /// </summary>
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                // Values 2 and 1 return true before the shared-parameter mode is read. Value 0
                // with shared-parameter mode set still returns true through the second branch.
                if (Panel.InfoPanel.GetInt(Field) == 2 || Panel.InfoPanel.GetInt(Field) == 1)
                {
                    return true;
                }
                else if (Panel.InfoPanel.GetInt(PanelFields.iSizeOCP_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Device, device type and id come from the owning QC_Panel and are the same for all of
            /// its rows. Only the label, value and comment key differ between them.
            /// </summary>
            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "OCP Trip"; }

            /// <summary>
            /// Shared-parameter mode is checked first and wins even over value 1. So a panel with
            /// value 1 in shared mode shows the parameter's Name, not Lugs or N/A.
            /// </summary>
            public string GetValue()
            {
                if (Panel.InfoPanel.GetInt(PanelFields.iSizeOCP_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                {
                    // The wrapper is built from the panel and the parameter name stored under
                    // sSizeOCP_SharedParameter, and its Name is what the row shows.
                    DMSharedParameterClass pClass = new DMSharedParameterClass(Panel.Panel, Panel.InfoPanel.GetString(PanelFields.sSizeOCP_SharedParameter));
                    return pClass.Name;
                }
                // Value 1 is shown as fixed text. Value 2 falls through to the ampacity table
                // below.
                if (Panel.InfoPanel.GetInt(Field) == 1) return "Lugs or N/A";

                bool bFound = false;
                // Two-step lookup. The stored sxWireAmpacityOCP text is matched in the
                // sxWireAmpacity column to give an integer key, with an empty string as the third
                // argument.
                string sxWireAmpacity = Panel.InfoPanel.GetString("sxWireAmpacityOCP");
                int ixWireAmpacity = Panel.Project.tblWireAmpacity.GetFieldInt(tblWireAmpacity.Fields.sxWireAmpacity, sxWireAmpacity, "", ref bFound);
                // The key from the previous line selects the iAmpacity column, shown with
                // int.ToString; a table value of 200 is shown as 200.
                int iAmpacity = Panel.Project.tblWireAmpacity.GetFieldInt(tblWireAmpacity.Fields.iAmpacity, ixWireAmpacity);
                return iAmpacity.ToString();
            }

            /// <summary>
            /// Each row reads its own comment slot from the panel's info. For this row the slot is
            /// sComment_ plus the iSizeOCP name.
            /// </summary>
            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            /// <summary>
            /// The comment is written into the InfoPanel shared by every row of this panel, then
            /// SaveDuringTransaction is called on that same object, so other rows of the panel see
            /// the new text.
            /// </summary>
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                // DoEdit passes this row's Field to the owning QC_Panel.
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the OCP trip row. It reads iSizeOCP2, the second shared-parameter mode
        /// and name, and sxWireAmpacityOCP2.
        /// </summary>
        public class QC_Panel_OCPTrip2 : IQuality_ControlRow
        {
            public QC_Panel_OCPTrip2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iSizeOCP2; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                // Returns false before any field is read when the panel has fewer than two
                // upstream panels. The same early exit opens every class ending in 2.
                if (!Panel.IsSecondFeederConnected) return false;

                // Three conditions are joined in one expression. The outcome matches the first
                // row: value 2, value 1 or shared-parameter mode lists it.
                if (Panel.InfoPanel.GetInt(Field) == 2 ||
                    Panel.InfoPanel.GetInt(PanelFields.iSizeOCP_SharedParameter2) == FamilyOptions.iSharedParameter_UseParameter ||
                    Panel.InfoPanel.GetInt(Field) == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "OCP Trip 2"; }

            /// <summary>
            /// Same precedence as the first trip row: shared parameter, then value 1 as Lugs or
            /// N/A, then the ampacity table keyed by sxWireAmpacityOCP2.
            /// </summary>
            public string GetValue()
            {
                if (Panel.InfoPanel.GetInt(PanelFields.iSizeOCP_SharedParameter2) == FamilyOptions.iSharedParameter_UseParameter)
                {
                    DMSharedParameterClass pClass = new DMSharedParameterClass(Panel.Panel, Panel.InfoPanel.GetString(PanelFields.sSizeOCP_SharedParameter2));
                    return pClass.Name;
                }
                if (Panel.InfoPanel.GetInt(Field) == 1) return "Lugs or N/A";

                bool bFound = false;
                string sxWireAmpacity = Panel.InfoPanel.GetString("sxWireAmpacityOCP2");
                int ixWireAmpacity = Panel.Project.tblWireAmpacity.GetFieldInt(tblWireAmpacity.Fields.sxWireAmpacity, sxWireAmpacity, "", ref bFound);
                int iAmpacity = Panel.Project.tblWireAmpacity.GetFieldInt(tblWireAmpacity.Fields.iAmpacity, ixWireAmpacity);
                return iAmpacity.ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// Row for the OCP frame. Any non-zero iSizeFrame lists it, as does shared-parameter mode,
        /// while the trip row accepts only 1 or 2.
        /// </summary>
        public class QC_Panel_OCPFrame : IQuality_ControlRow
        {
            public QC_Panel_OCPFrame(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "OCP Frame"; }
            private static string Field { get { return PanelFields.iSizeFrame; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                // Zero is the only stored value that hides this row without the shared parameter.
                // Values 1, 2 or 3 all list it.
                return (
                    Panel.InfoPanel.GetInt(Field) != 0 ||
                    Panel.InfoPanel.GetInt(PanelFields.iSizeFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
            }
            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                // There is no Lugs or N/A case for the frame. After the shared-parameter branch,
                // the value always comes from the ampacity table through sxWireAmpacityFrame.
                if (Panel.InfoPanel.GetInt(PanelFields.iSizeFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                {
                    DMSharedParameterClass pClass = new DMSharedParameterClass(Panel.Panel, Panel.InfoPanel.GetString(PanelFields.sSizeFrame_SharedParameter));
                    return pClass.Name;
                }

                bool bFound = false;
                string sxWireAmpacity;
                sxWireAmpacity = Panel.InfoPanel.GetString("sxWireAmpacityFrame");
                // The panel's Name is the third lookup argument here, where the trip rows pass an
                // empty string.
                int ixWireAmpacity = Panel.Project.tblWireAmpacity.GetFieldInt(tblWireAmpacity.Fields.sxWireAmpacity, sxWireAmpacity, Panel.Panel.Name, ref bFound);
                int iAmpacity = Panel.Project.tblWireAmpacity.GetFieldInt(tblWireAmpacity.Fields.iAmpacity, ixWireAmpacity);
                return iAmpacity.ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the frame row. It reads iSizeFrame2, the second shared-parameter pair
        /// and sxWireAmpacityFrame2.
        /// </summary>
        public class QC_Panel_OCPFrame2 : IQuality_ControlRow
        {
            public QC_Panel_OCPFrame2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "OCP Frame 2"; }
            private static string Field { get { return PanelFields.iSizeFrame2; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                return (
                    Panel.InfoPanel.GetInt(Field) != 0 ||
                    Panel.InfoPanel.GetInt(PanelFields.iSizeFrame_SharedParameter2) == FamilyOptions.iSharedParameter_UseParameter);
            }
            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                // The second shared-parameter mode and name come from iSizeFrame_SharedParameter2
                // and sSizeFrame_SharedParameter2.
                if (Panel.InfoPanel.GetInt(PanelFields.iSizeFrame_SharedParameter2) == FamilyOptions.iSharedParameter_UseParameter)
                {
                    DMSharedParameterClass pClass = new DMSharedParameterClass(Panel.Panel, Panel.InfoPanel.GetString(PanelFields.sSizeFrame_SharedParameter2));
                    return pClass.Name;
                }

                bool bFound = false;
                string sxWireAmpacity;
                sxWireAmpacity = Panel.InfoPanel.GetString("sxWireAmpacityFrame2");
                // As in the first frame row, the panel Name is passed as the third lookup
                // argument.
                int ixWireAmpacity = Panel.Project.tblWireAmpacity.GetFieldInt(tblWireAmpacity.Fields.sxWireAmpacity, sxWireAmpacity, Panel.Panel.Name, ref bFound);
                int iAmpacity = Panel.Project.tblWireAmpacity.GetFieldInt(tblWireAmpacity.Fields.iAmpacity, ixWireAmpacity);
                return iAmpacity.ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the conductor. Its comment key is the constant
        /// PanelFields.sComment_iSizeConductor rather than a string built from Field, unlike every
        /// other row here.
        /// </summary>
        public class QC_Panel_Conductor : IQuality_ControlRow
        {
            public QC_Panel_Conductor(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iSizeConductor; } }
            public string Comment_Field { get { return PanelFields.sComment_iSizeConductor; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                DMElementInfo info = Panel.InfoPanel;
                // bAutomaticConductor covers value 0 paired with an option other than -1. Value 0
                // with option 2 lists the row, value 0 with option -1 does not, and values 1, 2
                // and 3 list it whatever the option.
                bool bAutomaticConductor = Panel.InfoPanel.GetInt(Field) == 0 && Panel.InfoPanel.GetInt(PanelFields.iSizeConductorOption) != -1;
                return (
                    Panel.InfoPanel.GetInt(Field) == 1 ||
                    Panel.InfoPanel.GetInt(Field) == 2 ||
                    Panel.InfoPanel.GetInt(Field) == 3 ||
                    bAutomaticConductor);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "Conductor"; }

            public string GetValue()
            {
                // Value 3 shows the free-text sCustomFeeder instead of a table option.
                if (Panel.InfoPanel.GetInt(Field) == 3) return Panel.InfoPanel.GetString(PanelFields.sCustomFeeder);

                // Field and iSizeConductor name the same setting, so iLugs is the number just
                // tested. It goes with the option index and wire ampacity text to
                // FirstOrDefaultOption, and the chosen option's LabelText is shown.
                int iLugs = Panel.InfoPanel.GetInt(PanelFields.iSizeConductor);
                int iOption = Panel.InfoPanel.GetInt(PanelFields.iSizeConductorOption);
                string sWireAmpacity = Panel.InfoPanel.GetString(PanelFields.sxWireAmpacityConductor);
                ConductorOption option;
                Panel.Project.Conductor_Options.FirstOrDefaultOption(out option, iLugs, iOption, sWireAmpacity);

                return option.LabelText;
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the conductor row. It reads iSizeConductor2, iSizeConductorOption2,
        /// sCustomFeeder2 and sxWireAmpacityConductor2, and its comment key is built from Field.
        /// </summary>
        public class QC_Panel_Conductor2 : IQuality_ControlRow
        {
            public QC_Panel_Conductor2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iSizeConductor2; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                bool bAutomaticConductor = Panel.InfoPanel.GetInt(Field) == 0 && Panel.InfoPanel.GetInt(PanelFields.iSizeConductorOption2) != -1;
                return (
                    Panel.InfoPanel.GetInt(Field) == 1 ||
                    Panel.InfoPanel.GetInt(Field) == 2 ||
                    Panel.InfoPanel.GetInt(Field) == 3 ||
                    bAutomaticConductor);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "Conductor 2"; }

            public string GetValue()
            {
                if (Panel.InfoPanel.GetInt(Field) == 3) return Panel.InfoPanel.GetString(PanelFields.sCustomFeeder2);

                int iLugs = Panel.InfoPanel.GetInt(PanelFields.iSizeConductor2);
                int iOption = Panel.InfoPanel.GetInt(PanelFields.iSizeConductorOption2);
                string sWireAmpacity = Panel.InfoPanel.GetString(PanelFields.sxWireAmpacityConductor2);
                ConductorOption option;
                // Uses the same project-wide Conductor_Options as the first conductor row, so both
                // rows take labels from one list.
                Panel.Project.Conductor_Options.FirstOrDefaultOption(out option, iLugs, iOption, sWireAmpacity);

                return option.LabelText;
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the main disconnect type. GetTrueMainDisconnectType returns one integer and
        /// writes a second through its out parameter. Is_Manually_Set tests the returned integer,
        /// while GetValue chooses its label from the out value.
        /// </summary>
        public class QC_Panel_MainDisconnectType : IQuality_ControlRow
        {
            public QC_Panel_MainDisconnectType(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Main Disconnect Type"; }
            private static string Field { get { return PanelFields.iMainDisconnectType; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                int iCheck;
                int iDisconnectType = DistributionEquipment.GetTrueMainDisconnectType(Panel.InfoPanel, Panel.Panel, out iCheck);

                // Only the family device type iDevice_panel can list this row; the other branch,
                // marked Switchboard, always returns false. For a panel, returned types 1, 2 and 3
                // hide it, so a returned 0 or 4 lists it.
                int iPanelType = Panel.InfoFamily.GetInt("iDeviceType");
                if (iPanelType == FamilyOptions.iDevice_panel)
                {
                    // Panel
                    if (iDisconnectType == 1 || iDisconnectType == 2 || iDisconnectType == 3)
                    {
                        return false;
                    }
                }
                else
                {  // Switchboard
                    return false;
                }

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetValue()
            {
                int iRead;
                int iDisconnectType = DistributionEquipment.GetTrueMainDisconnectType(Panel.InfoPanel, Panel.Panel, out iRead);
                // Out value 5 shows the main breaker label and 6 the main fuse label. Any other
                // value, including 0, falls back to the MLO label.
                if (iRead == 5) return DistributionEquipment.sMainBreaker;
                else if (iRead == 6) return DistributionEquipment.sMainFuse;
                
                return DistributionEquipment.sMainMLO;
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// Row for the main disconnect trip. The out value of GetTrueMainDisconnectType is read
        /// first, then the trip outputs, and the family device type chooses which rules apply.
        /// </summary>
        public class QC_Panel_MainDisconnectTrip : IQuality_ControlRow
        {
            public QC_Panel_MainDisconnectTrip(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iSizeMainBreakerTrip; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                int iCheck;
                DistributionEquipment.GetTrueMainDisconnectType(Panel.InfoPanel, Panel.Panel, out iCheck);

                int iSizeTrip;
                int iNoSizeTrip;
                int iNoAmps;
                bool bCancel = false;
                DistributionEquipment.GetTrueMainDisconnectTrip(Panel.InfoPanel, Panel.Panel, out iNoSizeTrip, out iSizeTrip, out iNoAmps, ref bCancel);

                int iPanelType = Panel.InfoFamily.GetInt("iDeviceType");
                // Panels list the row for check values 5, 2, 6 or 3, unless iNoSizeTrip is 1 or 2,
                // iSizeTrip is 3 or iNoAmps is 0. Switchboards list it only for 5 or 6, unless
                // iSizeTrip is 3 or iNoAmps is 0. A panel with check 2, iNoSizeTrip 0, iSizeTrip 0
                // and iNoAmps 225 is listed.
                if (iPanelType == FamilyOptions.iDevice_panel)
                {  // Panel
                    if (iCheck == 5 || iCheck == 2 || iCheck == 6 || iCheck == 3)
                    {
                        // show in table
                        if (iNoSizeTrip == 1 || iNoSizeTrip == 2 || iSizeTrip == 3 || iNoAmps == 0)
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {  // Switchboard
                    if (iCheck == 5 || iCheck == 6)
                    {
                        if (iSizeTrip == 3 || iNoAmps == 0)
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "Main Disconnect Trip"; }

            /// <summary>
            /// Calls GetTrueMainDisconnectTrip with a fresh bCancel and shows iSizeTrip as text.
            /// </summary>
            public string GetValue()
            {
                int iSizeTrip, iNoSizeTrip, iNoAmps;
                bool bCancel = false;
                DistributionEquipment.GetTrueMainDisconnectTrip(Panel.InfoPanel, Panel.Panel, out iNoSizeTrip, out iNoAmps, out iSizeTrip, ref bCancel);
                return iSizeTrip.ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// Row for the main disconnect frame. It follows the same panel and switchboard split as
        /// the trip row, but the frame is shown as the text sSizeFrame, and empty text hides the
        /// row.
        /// </summary>
        public class QC_Panel_MainDisconnectFrame : IQuality_ControlRow
        {
            public QC_Panel_MainDisconnectFrame(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iSizeMainBreakerFrame; } }
            public string GetProperty() { return "Main Disconnect Frame"; }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                int iCheck, iSizeFrame, iNoSizeFrame;
                string sSizeFrame;
                // The out value iCheck must be read before the frame test, because the branch
                // below decides on it.
                DistributionEquipment.GetTrueMainDisconnectType(Panel.InfoPanel, Panel.Panel, out iCheck);
                bool bCancel = false;
                DistributionEquipment.GetTrueMainDisconnectFrame(Panel.InfoPanel, Panel.Panel, out iNoSizeFrame, out iSizeFrame, out sSizeFrame, ref bCancel);

                int iPanelType = Panel.InfoFamily.GetInt("iDeviceType");
                // Panels list the row for check values 5, 2, 6 or 3, unless iNoSizeFrame is 2 or
                // 3, iSizeFrame is 4 or the text is empty. Switchboards list it only for 5 or 6,
                // unless iSizeFrame is 4 or the text is empty. A switchboard with check 6,
                // iSizeFrame 1 and non-empty text is listed.
                if (iPanelType == FamilyOptions.iDevice_panel)
                {  // Panel
                    if (iCheck == 5 || iCheck == 2 || iCheck == 6 || iCheck == 3)
                    {
                        // show in table
                        if (iNoSizeFrame == 2 || iNoSizeFrame == 3 || iSizeFrame == 4 || sSizeFrame == "")
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {  // Switchboard
                    if (iCheck == 5 || iCheck == 6)
                    {
                        if (iSizeFrame == 4 || sSizeFrame == "")
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetValue()
            {
                int iSizeFrame;
                string sSizeFrame;
                int iNoSizeFrame;
                bool bCancel = false;
                // Shows sSizeFrame as written by GetTrueMainDisconnectFrame. Because empty text
                // hides the row, a row built by BuildList always has a non-empty value at build
                // time.
                DistributionEquipment.GetTrueMainDisconnectFrame(Panel.InfoPanel, Panel.Panel, out iNoSizeFrame, out iSizeFrame, out sSizeFrame, ref bCancel);
                return sSizeFrame;
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the neutral, driven by the mode number iNoSizeNeutral that GetNeutral writes as
        /// its first output.
        /// </summary>
        public class QC_Panel_Neutral : IQuality_ControlRow
        {
            public QC_Panel_Neutral(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iSizeNeutral; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                int iSizeNeutral;
                string sSizeNeutral;
                int iNoSizeNeutral, iNeutralAmps;
                string sNeutralHot, sHot;
                DistributionEquipment.GetNeutral(Panel.InfoPanel, Panel.Panel, out iNoSizeNeutral, out sSizeNeutral, out iNeutralAmps, out sNeutralHot, out iSizeNeutral, out sHot);
                int iPanelType = Panel.InfoFamily.GetInt("iDeviceType");
                // The family device type is tested as a bit mask. With the
                // iDevice_distributionEquipment bit set, modes 4 to 7 hide the row; otherwise
                // modes 0 and 4 hide it. Distribution equipment in mode 3 is listed, and other
                // equipment in mode 0 is not.
                if ((iPanelType & FamilyOptions.iDevice_distributionEquipment) != 0)
                {
                    if (iNoSizeNeutral == 4 || iNoSizeNeutral == 5 || iNoSizeNeutral == 6 || iNoSizeNeutral == 7)
                    {
                        return false;
                    }
                }
                else
                {
                    if (iNoSizeNeutral == 0 || iNoSizeNeutral == 4)
                    {
                        return false;
                    }
                }

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "Neutral"; }

            public string GetValue()
            {
                int iSizeNeutral;
                string sSizeNeutral;
                int iNoSizeNeutral, iNeutralAmps;
                string sNoNeutral, sNeutralHot;
                // The string outputs are named differently from Is_Manually_Set, but by position,
                // the text shown for modes 3 and 7 is the sixth argument.
                DistributionEquipment.GetNeutral(Panel.InfoPanel, Panel.Panel, out iNoSizeNeutral, out sNoNeutral, out iNeutralAmps, out sNeutralHot, out iSizeNeutral, out sSizeNeutral);
                // Modes come in pairs showing the same text: 0 or 4 same as phase, 1 or 5 double
                // phase, 2 or 6 none, and 3 or 7 the size text. Any other mode shows an empty
                // string.
                if (iNoSizeNeutral == 0 || iNoSizeNeutral == 4) return "Same as phase";
                if (iNoSizeNeutral == 1 || iNoSizeNeutral == 5) return "Double phase";
                if (iNoSizeNeutral == 2 || iNoSizeNeutral == 6) return "None";
                if (iNoSizeNeutral == 3 || iNoSizeNeutral == 7) return sSizeNeutral;

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the neutral row. It applies the same mode rules to the outputs of
        /// GetNeutral2.
        /// </summary>
        public class QC_Panel_Neutral2 : IQuality_ControlRow
        {
            public QC_Panel_Neutral2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iSizeNeutral2; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                int iSizeNeutral;
                string sSizeNeutral;
                int iNoSizeNeutral, iNeutralAmps;
                string sNeutralHot, sHot;
                DistributionEquipment.GetNeutral2(Panel.InfoPanel, Panel.Panel, out iNoSizeNeutral, out sSizeNeutral, out iNeutralAmps, out sNeutralHot, out iSizeNeutral, out sHot);
                int iPanelType = Panel.InfoFamily.GetInt("iDeviceType");
                if ((iPanelType & FamilyOptions.iDevice_distributionEquipment) != 0)
                {
                    if (iNoSizeNeutral == 4 || iNoSizeNeutral == 5 || iNoSizeNeutral == 6 || iNoSizeNeutral == 7)
                    {
                        return false;
                    }
                }
                else
                {
                    if (iNoSizeNeutral == 0 || iNoSizeNeutral == 4)
                    {
                        return false;
                    }
                }

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "Neutral 2"; }

            public string GetValue()
            {
                int iSizeNeutral;
                string sSizeNeutral;
                int iNoSizeNeutral, iNeutralAmps;
                string sNoNeutral, sNeutralHot;
                DistributionEquipment.GetNeutral2(Panel.InfoPanel, Panel.Panel, out iNoSizeNeutral, out sNoNeutral, out iNeutralAmps, out sNeutralHot, out iSizeNeutral, out sSizeNeutral);
                if (iNoSizeNeutral == 0 || iNoSizeNeutral == 4) return "Same as phase";
                if (iNoSizeNeutral == 1 || iNoSizeNeutral == 5) return "Double phase";
                if (iNoSizeNeutral == 2 || iNoSizeNeutral == 6) return "None";
                if (iNoSizeNeutral == 3 || iNoSizeNeutral == 7) return sSizeNeutral;

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the ground, driven by the mode number iNoSizeGround that GetGround writes as its
        /// first output.
        /// </summary>
        public class QC_Panel_Ground : IQuality_ControlRow
        {
            public QC_Panel_Ground(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iSizeGround; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                int iSizeGround;
                string sSizeGround;
                int iNoSizeGround, iGroundChoice;
                string sNoGround, sSameAsNeutral;
                DistributionEquipment.GetGround(Panel.InfoPanel, Panel.Panel, out iNoSizeGround, out sNoGround, out iGroundChoice, out sSameAsNeutral, out iSizeGround, out sSizeGround);
                int iPanelType = Panel.InfoFamily.GetInt("iDeviceType");
                // Distribution equipment hides modes 5 through 9. Distribution equipment in mode 4
                // is listed and shows Size automatically.
                if ((iPanelType & FamilyOptions.iDevice_distributionEquipment) != 0)
                {
                    if (iNoSizeGround == 5 || iNoSizeGround == 6 || iNoSizeGround == 7 || iNoSizeGround == 8 || iNoSizeGround == 9)
                    {
                        return false;
                    }
                }
                else if (iNoSizeGround == 5 || iNoSizeGround == 4)
                {
                    return false;
                }

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "Ground"; }

            public string GetValue()
            {
                int iSizeGround;
                string sSizeGround;
                int iNoSizeGround, iGroundChoice;
                string sNoGround, sSameAsNeutral;
                DistributionEquipment.GetGround(Panel.InfoPanel, Panel.Panel, out iNoSizeGround, out sNoGround, out iGroundChoice, out sSameAsNeutral, out iSizeGround, out sSizeGround);
                // Mode 4 has its own label. The rest pair up: 0 and 6 with NEC 250.122 Equipment,
                // 1 and 7 with NEC 250.102 Service, 2 and 8 with None, and 3 and 9 with the size
                // text. Mode 5 and unknown modes show an empty string.
                if (iNoSizeGround == 4) return "Size automatically";
                if (iNoSizeGround == 0 || iNoSizeGround == 6) return "NEC 250.122 Equipment";
                if (iNoSizeGround == 1 || iNoSizeGround == 7) return "NEC 250.102 Service";
                if (iNoSizeGround == 2 || iNoSizeGround == 8) return "None";
                if (iNoSizeGround == 3 || iNoSizeGround == 9) return sSizeGround;

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the ground row. It applies the same mode rules to the outputs of
        /// GetGround2.
        /// </summary>
        public class QC_Panel_Ground2 : IQuality_ControlRow
        {
            public QC_Panel_Ground2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iSizeGround2; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                int iSizeGround;
                string sSizeGround;
                int iNoSizeGround, iGroundChoice;
                string sNoGround, sSameAsNeutral;
                DistributionEquipment.GetGround2(Panel.InfoPanel, Panel.Panel, out iNoSizeGround, out sNoGround, out iGroundChoice, out sSameAsNeutral, out iSizeGround, out sSizeGround);
                int iPanelType = Panel.InfoFamily.GetInt("iDeviceType");
                if ((iPanelType & FamilyOptions.iDevice_distributionEquipment) != 0)
                {
                    if (iNoSizeGround == 5 || iNoSizeGround == 6 || iNoSizeGround == 7 || iNoSizeGround == 8 || iNoSizeGround == 9)
                    {
                        return false;
                    }
                }
                else if (iNoSizeGround == 5 || iNoSizeGround == 4)
                {
                    return false;
                }

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "Ground 2"; }

            public string GetValue()
            {
                int iSizeGround;
                string sSizeGround;
                int iNoSizeGround, iGroundChoice;
                string sNoGround, sSameAsNeutral;
                DistributionEquipment.GetGround2(Panel.InfoPanel, Panel.Panel, out iNoSizeGround, out sNoGround, out iGroundChoice, out sSameAsNeutral, out iSizeGround, out sSizeGround);
                if (iNoSizeGround == 4) return "Size automatically";
                if (iNoSizeGround == 0 || iNoSizeGround == 6) return "NEC 250.122 Equipment";
                if (iNoSizeGround == 1 || iNoSizeGround == 7) return "NEC 250.102 Service";
                if (iNoSizeGround == 2 || iNoSizeGround == 8) return "None";
                if (iNoSizeGround == 3 || iNoSizeGround == 9) return sSizeGround;

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the IG conductor choice. Only equipment whose family device type has the
        /// distribution-equipment bit can list it.
        /// </summary>
        public class QC_Panel_IG : IQuality_ControlRow
        {
            public QC_Panel_IG(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            private static string Field { get { return PanelFields.iIG; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                bool bSingleIG;
                int iIGSelect, iInstanceIG;
                // GetIG writes an instance value, a selection value and a single-IG flag. Listing
                // and display both depend on the instance value.
                DistributionEquipment.GetIG(Panel.InfoPanel, Panel.Panel, out iInstanceIG, out iIGSelect, out bSingleIG);
                int iPanelType = Panel.InfoFamily.GetInt("iDeviceType");
                // For such equipment, instance values 2 and 3 hide the row, so 0, 1 and any other
                // value list it. Equipment without the bit never lists it.
                if ((iPanelType & FamilyOptions.iDevice_distributionEquipment) != 0)
                {
                    if (iInstanceIG == 3 || iInstanceIG == 2)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetProperty() { return "IG Conductor"; }

            public string GetValue()
            {
                bool bSingleIG;
                int iInstanceIG, iDefaultIG;
                DistributionEquipment.GetIG(Panel.InfoPanel, Panel.Panel, out iInstanceIG, out iDefaultIG, out bSingleIG);
                // In rows kept by BuildList, values 2 and 3 cannot occur, so 1 shows Yes, 0 shows
                // No, and any other value shows empty text.
                if (iInstanceIG == 1 || iInstanceIG == 3) return "Yes";
                if (iInstanceIG == 0 || iInstanceIG == 2) return "No";

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the IG row. It uses GetIG2 and the same bit test and value rules.
        /// </summary>
        public class QC_Panel_IG2 : IQuality_ControlRow
        {
            public QC_Panel_IG2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "IG Conductor 2"; }
            private static string Field { get { return PanelFields.iIG2; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                bool bSingleIG;
                int iIGSelect, iInstanceIG;
                DistributionEquipment.GetIG2(Panel.InfoPanel, Panel.Panel, out iInstanceIG, out iIGSelect, out bSingleIG);
                int iPanelType = Panel.InfoFamily.GetInt("iDeviceType");
                if ((iPanelType & FamilyOptions.iDevice_distributionEquipment) != 0)
                {
                    if (iInstanceIG == 3 || iInstanceIG == 2)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetValue()
            {
                bool bSingleIG;
                int iInstanceIG, iDefaultIG;
                DistributionEquipment.GetIG2(Panel.InfoPanel, Panel.Panel, out iInstanceIG, out iDefaultIG, out bSingleIG);
                if (iInstanceIG == 1 || iInstanceIG == 3) return "Yes";
                if (iInstanceIG == 0 || iInstanceIG == 2) return "No";

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the conduit. Stored value 0 keeps it out, 1 shows None, 2 shows the
        /// sxConduitSize text, and any other non-zero value is listed with empty text.
        /// </summary>
        public class QC_Panel_Conduit : IQuality_ControlRow
        {
            public QC_Panel_Conduit(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Conduit"; }
            private static string Field { get { return PanelFields.iSizeConduit; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                // Reads PanelFields.iSizeConduit directly, which is the same key Field returns.
                int iSizeConduit = Panel.InfoPanel.GetInt(PanelFields.iSizeConduit);
                if (iSizeConduit == 0) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetValue()
            {
                int iSizeConduit = Panel.InfoPanel.GetInt(PanelFields.iSizeConduit);
                if (iSizeConduit == 1) return "None";
                else if (iSizeConduit == 2) return Panel.InfoPanel.GetString(PanelFields.sxConduitSize);

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the conduit row. It reads iSizeConduit2 and sxConduitSize2 with the
        /// same value rules.
        /// </summary>
        public class QC_Panel_Conduit2 : IQuality_ControlRow
        {
            public QC_Panel_Conduit2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Conduit 2"; }
            private static string Field { get { return PanelFields.iSizeConduit2; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                int iSizeConduit = Panel.InfoPanel.GetInt(PanelFields.iSizeConduit2);
                if (iSizeConduit == 0) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }

            public string GetValue()
            {
                int iSizeConduit = Panel.InfoPanel.GetInt(PanelFields.iSizeConduit2);
                if (iSizeConduit == 1) return "None";
                else if (iSizeConduit == 2) return Panel.InfoPanel.GetString(PanelFields.sxConduitSize2);

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// Row for ambient temperature. Listing depends on the integer iAmbientTemp being non-zero,
        /// while the shown value is the separate double dAmbientTemp.
        /// </summary>
        public class QC_Panel_AmbientTemp : IQuality_ControlRow
        {
            public QC_Panel_AmbientTemp(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Ambient Temperature (°C)"; } 
            private static string Field { get { return PanelFields.iAmbientTemp; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                int iAmbientTemp = Panel.InfoPanel.GetInt(PanelFields.iAmbientTemp);
                if (iAmbientTemp == 0) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                // double.ToString uses the current culture. A stored 40 shows as 40, and 30.5
                // shows with that culture's decimal separator.
                return Panel.InfoPanel.GetDouble(PanelFields.dAmbientTemp).ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the ambient temperature row. It tests iAmbientTemp2 and shows
        /// dAmbientTemp2.
        /// </summary>
        public class QC_Panel_AmbientTemp2 : IQuality_ControlRow
        {
            public QC_Panel_AmbientTemp2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Ambient Temperature 2 (°C)"; }
            private static string Field { get { return PanelFields.iAmbientTemp2; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                int iAmbientTemp = Panel.InfoPanel.GetInt(PanelFields.iAmbientTemp2);
                if (iAmbientTemp == 0) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return Panel.InfoPanel.GetDouble(PanelFields.dAmbientTemp2).ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the feeder length basis. -1 keeps it out.
        /// </summary>
        public class QC_Panel_Length : IQuality_ControlRow
        {
            public QC_Panel_Length(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Length (ft)"; }
            private static string Field { get { return PanelFields.iFeederLengthBasis; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                int iBasis = Panel.InfoPanel.GetInt(PanelFields.iFeederLengthBasis);
                if (iBasis == -1) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                int iBasis = Panel.InfoPanel.GetInt(PanelFields.iFeederLengthBasis);
                // 0 shows straight line, 1 right angles, and -3 Revit calculated length. -2 shows
                // the FIXEDSTR text with dFeederLength in parentheses; format 0.## keeps at most
                // two decimals and drops trailing zeros, so 30 gives (30) and 12.5 gives (12.5).
                // Other values give empty text.
                if (iBasis == 0) return "Straight line";
                else if (iBasis == 1) return "Right angles";
                else if (iBasis == -3) return "Revit calculated length";
                else if (iBasis == -2) return PanelEditViewModel.Display_Strings.FIXEDSTR + "(" + Panel.InfoPanel.GetDouble(PanelFields.dFeederLength).ToString("0.##") + ")";

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the length row. It tests iFeederLengthBasis2 and shows dFeederLength2
        /// for the fixed case.
        /// </summary>
        public class QC_Panel_Length2 : IQuality_ControlRow
        {
            public QC_Panel_Length2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Length 2 (ft)"; }
            private static string Field { get { return PanelFields.iFeederLengthBasis2; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                int iBasis = Panel.InfoPanel.GetInt(PanelFields.iFeederLengthBasis2);
                if (iBasis == -1) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                int iBasis = Panel.InfoPanel.GetInt(PanelFields.iFeederLengthBasis2);
                if (iBasis == 0) return "Straight line";
                else if (iBasis == 1) return "Right angles";
                else if (iBasis == -3) return "Revit calculated length";
                else if (iBasis == -2) return PanelEditViewModel.Display_Strings.FIXEDSTR + "(" + Panel.InfoPanel.GetDouble(PanelFields.dFeederLength2).ToString("0.##") + ")";

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the feeder wire make-up, listed for every stored iFeederMakeup except 1. The
        /// double dFeederMakeup is shown through double.ToString.
        /// </summary>
        public class QC_Panel_FeederMakeup : IQuality_ControlRow
        {
            public QC_Panel_FeederMakeup(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Wire Make-Up (ft-in)"; }
            private static string Field { get { return PanelFields.iFeederMakeup; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                int iFeederMakeup = Panel.InfoPanel.GetInt(PanelFields.iFeederMakeup);
                // Here 1 hides the row and 0 lists it. The branch-circuit make-up row further down
                // is listed only when its value is exactly 1.
                if (iFeederMakeup == 1) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return Panel.InfoPanel.GetDouble(PanelFields.dFeederMakeup).ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the make-up row. It tests iFeederMakeup2 and shows dFeederMakeup2.
        /// </summary>
        public class QC_Panel_FeederMakeup2 : IQuality_ControlRow
        {
            public QC_Panel_FeederMakeup2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Wire Make-Up 2 (ft-in)"; }
            private static string Field { get { return PanelFields.iFeederMakeup2; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                int iFeederMakeup = Panel.InfoPanel.GetInt(PanelFields.iFeederMakeup2);
                if (iFeederMakeup == 1) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return Panel.InfoPanel.GetDouble(PanelFields.dFeederMakeup2).ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the downstream feeder length method, which has no 2 variant. -1 keeps it out. 1,
        /// 0 and -3 map to their labels, and other values such as -2 are listed with an empty
        /// value.
        /// </summary>
        public class QC_Panel_FeederDistanceMethod : IQuality_ControlRow
        {
            public QC_Panel_FeederDistanceMethod(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Downstream Feeder Length Calculation Method"; }
            private static string Field { get { return PanelFields.iFeederDistanceMethod; } }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public bool Is_Manually_Set()
            {
                int iMethod = Panel.InfoPanel.GetInt(PanelFields.iFeederDistanceMethod);
                if (iMethod == -1) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                int iMethod = Panel.InfoPanel.GetInt(PanelFields.iFeederDistanceMethod);
                if (iMethod == 1) return "Right angles";
                else if (iMethod == 0) return "Straight line";
                else if (iMethod == -3)
                {
                    return "Revit calculated length";
                }

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Same value rules as the feeder distance method, applied to iCircuitDistanceMethod.
        /// </summary>
        public class QC_Panel_CircuitDistanceMethod : IQuality_ControlRow
        {
            public QC_Panel_CircuitDistanceMethod(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Branch Circuit Length Calculation Method"; }
            private static string Field { get { return PanelFields.iCircuitDistanceMethod; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                int iMethod = Panel.InfoPanel.GetInt(PanelFields.iCircuitDistanceMethod);
                if (iMethod == -1) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                int iMethod = Panel.InfoPanel.GetInt(PanelFields.iCircuitDistanceMethod);
                if (iMethod == 1) return "Right angles";
                else if (iMethod == 0) return "Straight line";
                else if (iMethod == -3)
                {
                    return "Revit calculated length";
                }

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for branch-circuit wire make-up.
        /// </summary>
        public class QC_Panel_CircuitMakeup : IQuality_ControlRow
        {
            public QC_Panel_CircuitMakeup(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Branch Circuit Wire Make-Up (ft-in)"; }
            private static string Field { get { return PanelFields.iCircuitMakeup; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                int iMakeup = Panel.InfoPanel.GetInt(PanelFields.iCircuitMakeup);
                // Listed only when iCircuitMakeup is exactly 1; then dCircuitMakeup is shown
                // through double.ToString. Values 0 or 2 keep the row out.
                if (iMakeup != 1) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return Panel.InfoPanel.GetDouble(PanelFields.dCircuitMakeup).ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }


        /// <summary>
        /// Row for per-device branch-circuit make-up. Value 0 keeps it out, 1 shows Yes, 2 shows
        /// No, and anything else shows empty text.
        /// </summary>
        public class QC_Panel_CircuitMakeupEachDevice : IQuality_ControlRow
        {
            public QC_Panel_CircuitMakeupEachDevice(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Add Branch Circuit Wire Make-Up for Each Device"; }
            private static string Field { get { return PanelFields.iCircuitMakeupEachDevice; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }

            public bool Is_Manually_Set()
            {
                int iMakeup = Panel.InfoPanel.GetInt(PanelFields.iCircuitMakeupEachDevice);
                if (iMakeup == 0) return false;

                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                int iMakeup = Panel.InfoPanel.GetInt(PanelFields.iCircuitMakeupEachDevice);
                if (iMakeup == 1) return "Yes";
                else if (iMakeup == 2) return "No";

                return "";
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }


        /// <summary>
        /// Row for the default downstream OCP graphic, listed when bCustomOCPFamily is true. The
        /// stored sCustomOCPFamily is a file reference that GetValue turns into a display name.
        /// </summary>
        public class QC_Panel_DownstreamOCPFamily : IQuality_ControlRow
        {
            public QC_Panel_DownstreamOCPFamily(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Default Downstream OCP Graphic"; }
            private static string Field { get { return PanelFields.sCustomOCPFamily; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                // The flag alone decides, so a custom graphic set to the none file is still
                // listed.
                return Panel.InfoPanel.GetBool(PanelFields.bCustomOCPFamily);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                string sFile = Panel.InfoPanel.GetString(PanelFields.sCustomOCPFamily);
                // Linear search of OCPGraphicListWithNone by File. The first match's Name is
                // shown, and a file found in no entry is shown exactly as stored.
                foreach (FeederGraphics.OneLine ol in FeederGraphics.OCPGraphicListWithNone)
                {
                    if (sFile == ol.File) return ol.Name;
                }

                return sFile;
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// Requires both the custom flag and a family file other than FeederGraphics.NoneFile.
        /// Choosing none as the graphic therefore hides this type row while the graphic row stays
        /// listed.
        /// </summary>
        public class QC_Panel_DownstreamOCPType : IQuality_ControlRow
        {
            public QC_Panel_DownstreamOCPType(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Default Downstream OCP Type"; }
            private static string Field { get { return PanelFields.sCustomOCPType; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                return (Panel.InfoPanel.GetBool(PanelFields.bCustomOCPFamily) && Panel.InfoPanel.GetString(PanelFields.sCustomOCPFamily) != FeederGraphics.NoneFile);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                // The type is shown as stored, with no lookup against any list.
                return Panel.InfoPanel.GetString(PanelFields.sCustomOCPType);
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }


        /// <summary>
        /// Row for the upstream OCP graphic. It follows the downstream graphic row but uses
        /// bCustomUpstreamOCPFamily and sCustomUpstreamOCPFamily.
        /// </summary>
        public class QC_Panel_UpstreamOCPFamily : IQuality_ControlRow
        {
            public QC_Panel_UpstreamOCPFamily(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Upstream OCP Graphic"; }
            private static string Field { get { return PanelFields.sCustomUpstreamOCPFamily; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                return Panel.InfoPanel.GetBool(PanelFields.bCustomUpstreamOCPFamily);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                string sFile = Panel.InfoPanel.GetString(PanelFields.sCustomUpstreamOCPFamily);
                // Uses the same OCPGraphicListWithNone as the downstream row, so upstream and
                // downstream files map to the same names.
                foreach (FeederGraphics.OneLine ol in FeederGraphics.OCPGraphicListWithNone)
                {
                    if (sFile == ol.File) return ol.Name;
                }

                return sFile;
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the upstream graphic row. It uses bCustomUpstreamOCPFamily2 and
        /// sCustomUpstreamOCPFamily2.
        /// </summary>
        public class QC_Panel_UpstreamOCPFamily2 : IQuality_ControlRow
        {
            public QC_Panel_UpstreamOCPFamily2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Upstream OCP Graphic 2"; }
            private static string Field { get { return PanelFields.sCustomUpstreamOCPFamily2; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                return Panel.InfoPanel.GetBool(PanelFields.bCustomUpstreamOCPFamily2);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                string sFile = Panel.InfoPanel.GetString(PanelFields.sCustomUpstreamOCPFamily2);
                foreach (FeederGraphics.OneLine ol in FeederGraphics.OCPGraphicListWithNone)
                {
                    if (sFile == ol.File) return ol.Name;
                }

                return sFile;
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the upstream OCP type. It is listed only when the upstream graphic flag is set
        /// and its file is not NoneFile, and it shows sCustomUpstreamOCPType as stored.
        /// </summary>
        public class QC_Panel_UpstreamOCPType : IQuality_ControlRow
        {
            public QC_Panel_UpstreamOCPType(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Upstream OCP Type"; }
            private static string Field { get { return PanelFields.sCustomUpstreamOCPType; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                return (Panel.InfoPanel.GetBool(PanelFields.bCustomUpstreamOCPFamily) && Panel.InfoPanel.GetString(PanelFields.sCustomUpstreamOCPFamily) != FeederGraphics.NoneFile);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return Panel.InfoPanel.GetString(PanelFields.sCustomUpstreamOCPType);
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the upstream type row. It tests the second upstream flag and file, and
        /// shows sCustomUpstreamOCPType2.
        /// </summary>
        public class QC_Panel_UpstreamOCPType2 : IQuality_ControlRow
        {
            public QC_Panel_UpstreamOCPType2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Upstream OCP Type 2"; }
            private static string Field { get { return PanelFields.sCustomUpstreamOCPType2; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                return (Panel.InfoPanel.GetBool(PanelFields.bCustomUpstreamOCPFamily2) && Panel.InfoPanel.GetString(PanelFields.sCustomUpstreamOCPFamily2) != FeederGraphics.NoneFile);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return Panel.InfoPanel.GetString(PanelFields.sCustomUpstreamOCPType2);
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the feeder ID graphic. Field is the integer key iFamily, but the file shown
        /// comes from the separate sFamily string.
        /// </summary>
        public class QC_Panel_FeederIdGraphic : IQuality_ControlRow
        {
            public QC_Panel_FeederIdGraphic(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Feeder ID Graphic"; }
            private static string Field {  get { return FeederIdFieldName.iFamily; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                // Only FeederIdFieldValue.iCustom lists the row. Every other integer hides it.
                int iValue = Panel.InfoPanel.GetInt(Field);
                return (iValue == FeederIdFieldValue.iCustom);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                string sFile = Panel.InfoPanel.GetString(FeederIdFieldName.sFamily);
                // NoneFile is answered with NoneName before the list is searched. Other files are
                // matched by File in FeederIdGraphicListWithNone, and an unmatched file is shown
                // as stored.
                if (sFile == FeederGraphics.NoneFile)
                {
                    return FeederGraphics.NoneName;
                }
                else
                {
                    foreach (FeederGraphics.OneLine ol in FeederGraphics.FeederIdGraphicListWithNone)
                    {
                        if (sFile == ol.File) return ol.Name;
                    }

                    return sFile;
                }
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                // DoEdit passes the integer key iFamily here, not the sFamily key that GetValue
                // reads.
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// The 2 variant of the graphic row. It checks iFamily2 and maps sFamily2 directly through
        /// FeederIdGraphicListWithNone, with no separate NoneFile branch.
        /// </summary>
        public class QC_Panel_FeederIdGraphic2 : IQuality_ControlRow
        {
            public QC_Panel_FeederIdGraphic2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Feeder ID Graphic 2"; }
            private static string Field { get { return FeederIdFieldName.iFamily2; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                int iValue = Panel.InfoPanel.GetInt(Field);
                return (iValue == FeederIdFieldValue.iCustom);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                string sFile = Panel.InfoPanel.GetString(FeederIdFieldName.sFamily2);
                foreach (FeederGraphics.OneLine ol in FeederGraphics.FeederIdGraphicListWithNone)
                {
                    if (sFile == ol.File) return ol.Name;
                }

                return sFile;
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Listing depends on the graphic settings iFamily and sFamily. Value, comment key and edit
        /// use Field, which is the sType string. A custom graphic with file NoneFile lists the
        /// graphic row but not this one.
        /// </summary>
        public class QC_Panel_FeederIdType : IQuality_ControlRow
        {
            public QC_Panel_FeederIdType(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Feeder ID Type"; }
            private static string Field { get { return FeederIdFieldName.sType; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                int iValue = Panel.InfoPanel.GetInt(FeederIdFieldName.iFamily);
                string sFile = Panel.InfoPanel.GetString(FeederIdFieldName.sFamily);
                return (iValue == FeederIdFieldValue.iCustom && sFile != FeederGraphics.NoneFile);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                // The type text is shown exactly as stored under sType.
                return Panel.InfoPanel.GetString(Field);
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /// <summary>
        /// The 2 variant of the feeder ID type row. It tests iFamily2 and sFamily2, and shows
        /// sType2.
        /// </summary>
        public class QC_Panel_FeederIdType2 : IQuality_ControlRow
        {
            public QC_Panel_FeederIdType2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Feeder ID Type 2"; }
            private static string Field { get { return FeederIdFieldName.sType2; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                if (!Panel.IsSecondFeederConnected) return false;

                int iValue = Panel.InfoPanel.GetInt(FeederIdFieldName.iFamily2);
                string sFile = Panel.InfoPanel.GetString(FeederIdFieldName.sFamily2);
                return (iValue == FeederIdFieldValue.iCustom && sFile != FeederGraphics.NoneFile);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return Panel.InfoPanel.GetString(Field);
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the panel's description in upstream equipment.
        /// </summary>
        public class QC_Panel_DescriptionInUpstreamEquipment : IQuality_ControlRow
        {
            public QC_Panel_DescriptionInUpstreamEquipment(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Description in Upstream Equipment"; }
            private static string Field { get { return PanelFields.bUpstreamDescription; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                // The document-wide option iDMCircuitDescriptions is read from the project's
                // InfoDoc. When it equals iCircuitDescription_Revit, the row is never listed for
                // any panel.
                if (Panel.Project.InfoDoc.GetInt(Options.iDMCircuitDescriptions) == Options.iCircuitDescription_Revit) return false;

                // Otherwise the panel's bUpstreamDescription flag decides. The shown value comes
                // from sUpstreamDescription, a different key from Field.
                return Panel.InfoPanel.GetBool(PanelFields.bUpstreamDescription);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return Panel.InfoPanel.GetString(PanelFields.sUpstreamDescription);
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        public class QC_Panel_DescriptionInUpstreamEquipment2 : IQuality_ControlRow
        {
            public QC_Panel_DescriptionInUpstreamEquipment2(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Description in Upstream Equipment 2"; }
            private static string Field { get { return PanelFields.bUpstreamDescription2; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                // The second-feeder test runs before the document option, and either one alone
                // hides the row.
                if (!Panel.IsSecondFeederConnected) return false;
                if (Panel.Project.InfoDoc.GetInt(Options.iDMCircuitDescriptions) == Options.iCircuitDescription_Revit) return false;

                return Panel.InfoPanel.GetBool(PanelFields.bUpstreamDescription2);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return Panel.InfoPanel.GetString(PanelFields.sUpstreamDescription2);
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the utility fault, listed when bFault is true. It shows dFault through
        /// double.ToString, and its comment key is sComment_ plus the bFault name.
        /// </summary>
        public class QC_Panel_UtilityFaultAtDevice : IQuality_ControlRow
        {
            public QC_Panel_UtilityFaultAtDevice(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Utility Fault At Device"; }
            private static string Field { get { return PanelFields.bFault; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                return Panel.InfoPanel.GetBool(PanelFields.bFault);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                return  Panel.InfoPanel.GetDouble(PanelFields.dFault).ToString();
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Row for the equipment one-line graphic, listed when bCustomOneLineFamily is true.
        /// </summary>
        public class QC_Panel_OneLineFamily : IQuality_ControlRow
        {
            public QC_Panel_OneLineFamily(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Equipment Graphic"; }
            private static string Field { get { return PanelFields.sCustomOneLineFamily; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                return Panel.InfoPanel.GetBool(PanelFields.bCustomOneLineFamily);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                string sFile = Panel.InfoPanel.GetString(PanelFields.sCustomOneLineFamily);
                // IsXFMR, decided once in QC_Panel, selects the list. Transformers are searched in
                // OneLineListTransformer and everything else in OneLineListPanel. A file missing
                // from the chosen list is shown as stored, even if the other list has it.
                if (Panel.IsXFMR)
                {
                    foreach (EquipmentGraphics.OneLine ol in EquipmentGraphics.OneLineListTransformer)
                    {
                        if (sFile == ol.File) return ol.Name;
                    }
                }
                else
                {
                    foreach (EquipmentGraphics.OneLine ol in EquipmentGraphics.OneLineListPanel)
                    {
                        if (sFile == ol.File) return ol.Name;
                    }
                }
                return sFile;
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }

        /// <summary>
        /// Shares the bCustomOneLineFamily flag with the graphic row, so the two are listed or
        /// hidden together. It has no NoneFile test, unlike the OCP type rows.
        /// </summary>
        public class QC_Panel_OneLineType : IQuality_ControlRow
        {
            public QC_Panel_OneLineType(QC_Panel panel) { Panel = panel; }
            FamilyInstance Element { get { return Panel.Panel; } }
            private QC_Panel Panel { get; set; }
            public string GetProperty() { return "Equipment Type"; }
            private static string Field { get { return PanelFields.sCustomOneLineType; } }
            public bool Is_Workshare_Status_Ok() { return Element.IsEditable(); }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                return Panel.InfoPanel.GetBool(PanelFields.bCustomOneLineFamily);
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                // The equipment type is shown as stored under sCustomOneLineType.
                return Panel.InfoPanel.GetString(PanelFields.sCustomOneLineType);
            }

            public string GetComment() { return Panel.InfoPanel.GetString(Comment_Field); }
            public void SetComment(string comment) { Panel.InfoPanel.SetString(Comment_Field, comment); Panel.InfoPanel.SaveDuringTransaction(); }

            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
    }
}
