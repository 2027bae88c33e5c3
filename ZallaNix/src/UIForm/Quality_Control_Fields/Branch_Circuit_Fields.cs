/*
 * Collects quality-control rows for branch circuits whose stored circuit settings have been set by
 * hand. BuildList walks every panel from DistributionEquipment.FindAllPanels and skips Space
 * circuits. It wraps each remaining circuit in a QC_Branch_Circuit and builds one object of each
 * row type listed in QC_Class_Types through reflection. Each row reads one setting from the
 * wrapper's shared InfoCircuit, decides whether it counts as manually set, and formats a display
 * value. Rows that pass are wrapped in Quality_ControlRow and appended to the static Fields_List,
 * which each BuildList call replaces. Comments are stored back on the same InfoCircuit, and edits
 * go through the wrapper's single circuit-edit command.
 */
using Autodesk.Revit.DB.Electrical;

using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Text;
using System.Reflection;

namespace ZallaNix.UIForm.Quality_Control_Fields
{
    /// <summary>
    /// Container for the branch-circuit wrapper and its row classes; every row class takes a
    /// QC_Branch_Circuit and reads its settings from that wrapper.
    /// </summary>
    public class Branch_Circuit_Fields
    {

        /// <summary>
        /// Device-type label shared by every branch-circuit row, returned through
        /// QC_Branch_Circuit.DeviceType.
        /// </summary>
        public static string CircuitDeviceType
        {
            get
            {
                return "Circuit";
            }
        }

        /// <summary>
        /// Wraps one electrical system with the project and its stored circuit info, so the row
        /// classes can share one description and one info object. The constructor is protected, so
        /// instances come from BuildList inside this class.
        /// </summary>
        public class QC_Branch_Circuit
        {
            /// <summary>
            /// Static result of the latest BuildList run, shared by all callers. It is replaced
            /// with a new list at the start of each run, so rows from an earlier scan are dropped.
            /// </summary>
            public static List<Quality_ControlRow> Fields_List;

            public QC_Project Project { get; set; }
            public Autodesk.Revit.DB.Electrical.ElectricalSystem Branch_Circuit { get; set; }
            /// <summary>
            /// Circuit settings object read by every row's Is_Manually_Set and GetValue and written
            /// by SetComment, so a comment saved through one row lands on the object the other rows
            /// of the same circuit read.
            /// </summary>
            public DMElementInfo InfoCircuit { get; set; }

            /// <summary>
            /// Display text built once in the constructor and returned unchanged by Device for
            /// every row of this circuit.
            /// </summary>
            private string branch_circuit_description { get; set; }

            /// <summary>
            /// Stores the project and circuit, loads the circuit info, then builds the display
            /// text. Feeders use the circuit's load name, and other circuits use a generated
            /// description. The panel and circuit number are prefixed in both cases.
            /// </summary>
            protected QC_Branch_Circuit(Autodesk.Revit.DB.Electrical.ElectricalSystem es, QC_Project project)
            {
                Project = project;

                Branch_Circuit = es;

                InfoCircuit = ElementInfo.GetCircuitInfo(Branch_Circuit);

                Autodesk.Revit.DB.FamilyInstance panel;
                // The panel returned through the out parameter is not used here; only the feeder
                // test decides which description source applies.
                if (Circuit.IsFeeder(Branch_Circuit, out panel))
                {
                    branch_circuit_description = Branch_Circuit.LoadName;
                }
                else
                {

                    // The room-name switch comes from the document-level bool bRoomNameInCircuit,
                    // not from the per-circuit iRoomNameInCircuit key that QC_BC_IncludeRoomName
                    // reports.
                    DMElementInfo pInfo = ElementInfo.GetDocumentInfo(Project.Doc);
                    branch_circuit_description = Circuit.GetDescription(es, InfoCircuit, pInfo.GetBool("bRoomNameInCircuit"), false);
                }

                // Example: panel "LP1", circuit number "3" and description "Receptacles" give
                // "LP1(3) - Receptacles".
                branch_circuit_description = es.PanelName + "(" + es.CircuitNumber + ") - " + branch_circuit_description;
            }

            /// <summary>
            /// Shown as the device column by every row built from this wrapper.
            /// </summary>
            public string Device
            {
                get
                {
                    return branch_circuit_description;

                }
            }

            public string DeviceType
            {
                get
                {
                    return CircuitDeviceType;
                }
            }

            /// <summary>
            /// Opens the circuit edit command on a one-item list holding only this circuit. Every
            /// row's DoEdit lands here, so all fields of a circuit open the same editor.
            /// </summary>
            public void EditBranchCircuitField(string sField)
            {
                    EditCircuits.EditCircuitCommandWithCircuitList(Project.Uidoc, "Circuit\nEdit", new List<Autodesk.Revit.DB.Electrical.ElectricalSystem>() { this.Branch_Circuit });
            }

            /// <summary>
            /// Row types checked for each circuit; their order here is the order their rows are
            /// added per circuit. Each type must implement IQuality_ControlRow and have one public
            /// constructor taking a QC_Branch_Circuit, because BuildList invokes the first public
            /// constructor with that single argument. A new list is built on every access.
            /// </summary>
            private static List<System.Type> QC_Class_Types
            {
                get
                {
                    List<Type> List_Types = new List<Type>()
                    {
                        typeof(QC_BC_DescriptionPrefix), 
                        typeof(QC_BC_DescriptionSuffix),
                        typeof(QC_BC_DescriptionReplacement),
                        typeof(QC_BC_IncludeRoomName),
                        typeof(QC_BC_OCPTrip), 
                        typeof(QC_BC_OCPFrame), 
                        typeof(QC_BC_Conductor), 
                        typeof(QC_BC_Neutral), 
                        typeof(QC_BC_Ground), 
                        typeof(QC_BC_Conduit), 
                        typeof(QC_BC_AmbientTemp), 
                        typeof(QC_BC_CircuitLength), 
                        typeof(QC_BC_Makeup), 
                        typeof(QC_BC_MakeupEachDevice),
                    };

                    return List_Types;
                }
            }


            /// <summary>
            /// Fills Fields_List with one row per circuit field that reports itself as manually
            /// set. The order is panel order, then circuit order within a panel, then
            /// QC_Class_Types order. If the progress bar is cancelled, the method returns early and
            /// the list keeps the rows gathered so far.
            /// </summary>
            public static void BuildList(DMProgressBar progressBar, QC_Project qc_project)
            {
                Autodesk.Revit.DB.Document doc = qc_project.Doc;

                // Reset before scanning so a cancelled or empty scan never leaves rows from a
                // previous run.
                Fields_List = new List<Quality_ControlRow>();

                // The three flags are passed straight to FindAllPanels and decide which panels are
                // included.
                List<Autodesk.Revit.DB.FamilyInstance> l_panels = DistributionEquipment.FindAllPanels(doc, true, true, false);

                foreach (Autodesk.Revit.DB.FamilyInstance panel in l_panels)
                {
                    // Cancellation is checked once per panel, so all circuits of the current panel
                    // finish before the loop stops.
                    if (progressBar.Cancel) return;

                    List<Autodesk.Revit.DB.Electrical.ElectricalSystem> systems_to_add = new List<Autodesk.Revit.DB.Electrical.ElectricalSystem>();

                    Autodesk.Revit.DB.MEPModel mep;
                    // Skips null panels, panels with no MEP model, and panels with no assigned
                    // systems. Only panels with at least one circuit reach the inner loop.
                    if (panel != null && (mep = panel.MEPModel) != null && (mep.GetAssignedElectricalSystems()).Count > 0)
                    {
                        foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem es in mep.GetAssignedElectricalSystems())
                        {
                            // Space circuits carry no settings to check and get no rows.
                            if (es.CircuitType == CircuitType.Space)
                            {
                                continue;
                            }


                            // One wrapper per circuit is shared by all of its row objects, so the
                            // description and info are loaded once per circuit, not once per
                            // field.
                            QC_Branch_Circuit bc = new QC_Branch_Circuit(es, qc_project);

                            foreach (System.Type item in QC_Class_Types)
                            {
                                // GetConstructors returns public instance constructors only.
                                // Adding a second public constructor to a row type could change
                                // which one is at index 0, and the single-argument Invoke would
                                // then fail.
                                ConstructorInfo[] cs = item.GetConstructors();
                                object ret = cs[0].Invoke(new object[] { bc });

                                // A listed type that does not implement IQuality_ControlRow would
                                // make the cast null and throw here. Rows that are not manually
                                // set are discarded.
                                if ((ret as IQuality_ControlRow).Is_Manually_Set())
                                {
                                    Fields_List.Add(new Quality_ControlRow(ret as IQuality_ControlRow, doc));
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reports a stored description prefix for the circuit.
        /// </summary>
        public class QC_BC_DescriptionPrefix : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_DescriptionPrefix(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Description Prefix"; }
            /// <summary>
            /// Key read from InfoCircuit; it also forms Comment_Field.
            /// </summary>
            private static string Field { get { return "sCircuitDescriptionPrefix"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Returns false when the document's iDMCircuitDescriptions mode equals
            /// Options.iCircuitDescription_Revit, or when a replacement description is stored.
            /// Otherwise it returns true for any non-empty prefix.
            /// </summary>
            public bool Is_Manually_Set()
            {
                if (this.QC_BC_Object.Project.InfoDoc.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_Revit) return false;

                // While a replacement text exists, the prefix is not reported even if it is
                // non-empty.
                if (this.QC_BC_Object.InfoCircuit.GetString("sCircuitDescriptionReplacement") != "") return false;

                return (this.QC_BC_Object.InfoCircuit.GetString(Field) != "");
            }

            public string GetValue()
            {
                return this.QC_BC_Object.InfoCircuit.GetString(Field);
            }

            /// <summary>
            /// Per-field comment key, here "sComment_sCircuitDescriptionPrefix". Each row class
            /// derives its own key from its Field, so comments never collide between fields of one
            /// circuit.
            /// </summary>
            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            /// <summary>
            /// Writes the comment to InfoCircuit and saves it with SaveDuringTransaction straight
            /// away, so each call persists on its own.
            /// </summary>
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            /// <summary>
            /// Opens the shared circuit editor for this row's circuit.
            /// </summary>
            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }

        /// <summary>
        /// Reports a stored description suffix, with the same gating as the prefix row.
        /// </summary>
        public class QC_BC_DescriptionSuffix : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_DescriptionSuffix(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Description Suffix"; }
            private static string Field { get { return "sCircuitDescriptionSuffix"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Not reported when the document mode equals Options.iCircuitDescription_Revit or when
            /// a replacement is stored; otherwise reported for any non-empty suffix.
            /// </summary>
            public bool Is_Manually_Set()
            {
                if (this.QC_BC_Object.Project.InfoDoc.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_Revit) return false;

                if (this.QC_BC_Object.InfoCircuit.GetString("sCircuitDescriptionReplacement") != "") return false;

                return (this.QC_BC_Object.InfoCircuit.GetString(Field) != "");
            }

            public string GetValue()
            {
                return this.QC_BC_Object.InfoCircuit.GetString(Field);
            }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            /// <summary>
            /// Same comment storage and immediate save as the other rows, under
            /// "sComment_sCircuitDescriptionSuffix".
            /// </summary>
            public void SetComment(string comment)
            {
                QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment);
                QC_BC_Object.InfoCircuit.SaveDuringTransaction();
            }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }

        /// <summary>
        /// Reports a stored replacement description, the same key that suppresses the prefix,
        /// suffix and room-name rows.
        /// </summary>
        public class QC_BC_DescriptionReplacement : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_DescriptionReplacement(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Description Replacement"; }
            private static string Field { get { return "sCircuitDescriptionReplacement"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Only the document mode check applies here; a replacement does not suppress itself,
            /// so any non-empty text is reported.
            /// </summary>
            public bool Is_Manually_Set()
            {
                if (this.QC_BC_Object.Project.InfoDoc.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_Revit) return false;
                return (this.QC_BC_Object.InfoCircuit.GetString(Field) != "");
            }

            public string GetValue()
            {
                return this.QC_BC_Object.InfoCircuit.GetString(Field);
            }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }
        /// <summary>
        /// Reports the per-circuit choice on including the room name in the description.
        /// </summary>
        public class QC_BC_IncludeRoomName : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_IncludeRoomName(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Include Room Name in Description"; }
            /// <summary>
            /// Integer key: 1 and 2 are the two explicit choices, and any other value counts as not
            /// set.
            /// </summary>
            private static string Field { get { return "iRoomNameInCircuit"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Gated like the prefix row, then reported only for 1 or 2. For example, a value of 0
            /// with no replacement gives false.
            /// </summary>
            public bool Is_Manually_Set()
            {
                if (this.QC_BC_Object.Project.InfoDoc.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_Revit) return false;
                if (this.QC_BC_Object.InfoCircuit.GetString("sCircuitDescriptionReplacement") != "") return false;

                return ((this.QC_BC_Object.InfoCircuit.GetInt(Field) == 1) || (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 2));
            }

            /// <summary>
            /// Maps 1 to "Yes" and 2 to "No"; any other value gives an empty string, which
            /// Is_Manually_Set already filters out.
            /// </summary>
            public string GetValue()
            {
                if ((this.QC_BC_Object.InfoCircuit.GetInt(Field) == 1)) return "Yes";
                else if ((this.QC_BC_Object.InfoCircuit.GetInt(Field) == 2)) return "No";
                else return "";
            }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }

        /// <summary>
        /// Reports the overcurrent protection trip setting.
        /// </summary>
        public class QC_BC_OCPTrip : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_OCPTrip(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            private static string Field { get { return "iSizeBreaker"; } }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Any non-zero key counts as manually set, including 1, which GetValue shows as
            /// "None".
            /// </summary>
            public bool Is_Manually_Set()
            {
                return (this.QC_BC_Object.InfoCircuit.GetInt(Field) != 0);
            }

            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public string GetDevice() { return this.QC_BC_Object.Device; }

            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetProperty() { return "OCP Trip"; }
            /// <summary>
            /// For 1 it returns "None". For any other non-zero value it passes the stored
            /// sxWireAmpacityBreaker string to WireAmpacity.GetAmpacity and returns the result as
            /// text.
            /// </summary>
            public string GetValue()
            {
                if (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 1)
                {
                    return "None";
                }
                else
                {
                    String Ampacity = this.QC_BC_Object.InfoCircuit.GetString("sxWireAmpacityBreaker");
                    bool Unqiue = false;
                    // The quoted label is passed to GetAmpacity along with the document.
                    return WireAmpacity.GetAmpacity(Ampacity, this.QC_BC_Object.Project.Doc, "\"OCP Trip\" for this circuit", ref Unqiue).ToString();
                }
            }

            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }

        /// <summary>
        /// Reports the overcurrent protection frame setting, built like the trip row but from the
        /// frame keys.
        /// </summary>
        public class QC_BC_OCPFrame : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_OCPFrame(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "OCP Frame"; }
            private static string Field { get { return "iSizeBreakerFrame"; } }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            public bool Is_Manually_Set()
            {
                return (this.QC_BC_Object.InfoCircuit.GetInt(Field) != 0);
            }

            /// <summary>
            /// For 1 it returns "None"; otherwise it resolves sxWireAmpacityBreakerFrame through
            /// WireAmpacity.GetAmpacity and converts the result to text.
            /// </summary>
            public string GetValue()
            {
                if (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 1)
                {
                    return "None";
                }
                else
                {
                    String Ampacity = this.QC_BC_Object.InfoCircuit.GetString("sxWireAmpacityBreakerFrame");
                    bool Unqiue = false;
                    return WireAmpacity.GetAmpacity(Ampacity, this.QC_BC_Object.Project.Doc, "\"OCP Frame\" for this circuit", ref Unqiue).ToString();
                }
            }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }

        /// <summary>
        /// Reports the conductor size setting.
        /// </summary>
        public class QC_BC_Conductor : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_Conductor(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Conductor"; }
            private static string Field { get { return "iSizeConductor"; } }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// True unless the key is 0 and iSizeConductorOption is -1. For example, key 0 with
            /// option 2 is reported, while key 0 with option -1 is not.
            /// </summary>
            public bool Is_Manually_Set()
            {
                return (this.QC_BC_Object.InfoCircuit.GetInt(Field) != 0)
                    || ((this.QC_BC_Object.InfoCircuit.GetInt(Field) == 0) && (this.QC_BC_Object.InfoCircuit.GetInt("iSizeConductorOption") != -1));
            }

            /// <summary>
            /// For 1 it returns "None", and for 3 it returns the free text in sCustomFeeder.
            /// Otherwise it looks up a conductor option from the key, iSizeConductorOption and
            /// sxWireAmpacityConductor.
            /// </summary>
            public string GetValue()
            {
                if (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 1)
                {
                    return "None";
                }
                else if (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 3)
                {
                    return this.QC_BC_Object.InfoCircuit.GetString("sCustomFeeder");
                }
                else
                {
                    int size_field = this.QC_BC_Object.InfoCircuit.GetInt(Field);
                    string sXF = this.QC_BC_Object.InfoCircuit.GetString("sxWireAmpacityConductor");
                    int option = this.QC_BC_Object.InfoCircuit.GetInt("iSizeConductorOption");
                    ConductorOption conductor;
                    // FirstOrDefaultOption fills the out parameter, and its LabelText becomes the
                    // displayed value.
                    this.QC_BC_Object.Project.Conductor_Options.FirstOrDefaultOption(out conductor, size_field, option, sXF);
                    return conductor.LabelText;
                }
            }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }

        /// <summary>
        /// Reports the neutral conductor size setting.
        /// </summary>
        public class QC_BC_Neutral : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_Neutral(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Neutral"; }
            private static string Field { get { return "iSizeNeutral"; } }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Reported only when the circuit actually has neutral conductors and the key is
            /// non-zero. A circuit with NeutralConductorsNumber 0 gives false whatever is stored.
            /// </summary>
            public bool Is_Manually_Set()
            {
                return (this.QC_BC_Object.Branch_Circuit.NeutralConductorsNumber != 0) && (this.QC_BC_Object.InfoCircuit.GetInt(Field) != 0);
            }

            /// <summary>
            /// For 3 it returns "Double phase"; any other value shows the stored sxWireSizeNeutral
            /// text.
            /// </summary>
            public string GetValue()
            {
                if (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 3)
                {
                    return "Double phase";
                }
                else
                    return this.QC_BC_Object.InfoCircuit.GetString("sxWireSizeNeutral");
            }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }

        /// <summary>
        /// Reports the ground conductor size setting.
        /// </summary>
        public class QC_BC_Ground : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_Ground(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Ground"; }
            private static string Field { get { return "iSizeGround"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            public bool Is_Manually_Set()
            {
                return (this.QC_BC_Object.InfoCircuit.GetInt(Field) != 0);
            }

            /// <summary>
            /// For 1 it returns "None", and for 5 and 4 it returns fixed labels. Any other value
            /// shows the stored sxWireSizeGround text.
            /// </summary>
            public string GetValue()
            {
                if (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 1)
                {
                    return "None";
                }
                else if (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 5)
                {
                    return "NEC 250.102 Service";
                }
                else if (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 4)
                {
                    return "NEC 250.122 Equipment";
                }
                else
                    return this.QC_BC_Object.InfoCircuit.GetString("sxWireSizeGround");
            }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }

        /// <summary>
        /// Reports the conduit size setting.
        /// </summary>
        public class QC_BC_Conduit : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_Conduit(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Conduit"; }
            private static string Field { get { return "iSizeConduit"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            public bool Is_Manually_Set()
            {
                return (this.QC_BC_Object.InfoCircuit.GetInt(Field) != 0);
            }

            /// <summary>
            /// For 1 it returns "None"; any other value shows the stored sxConduitSize text.
            /// </summary>
            public string GetValue()
            {
                if (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 1)
                {
                    return "None";
                }
                else
                    return this.QC_BC_Object.InfoCircuit.GetString("sxConduitSize");
            }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }
        /// <summary>
        /// Reports an overridden ambient temperature.
        /// </summary>
        public class QC_BC_AmbientTemp : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_AmbientTemp(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Ambient Temperature (°C)"; }
            private static string Field { get { return "iAmbientTemp"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Reported only when the flag is exactly 1, not for any other non-zero value.
            /// </summary>
            public bool Is_Manually_Set()
            {
                return (this.QC_BC_Object.InfoCircuit.GetInt(Field) == 1);
            }

            /// <summary>
            /// The value comes from the separate double key dAmbientTemp, formatted with the
            /// current culture's ToString. The comment key is still derived from the flag key,
            /// giving "sComment_iAmbientTemp".
            /// </summary>
            public string GetValue()
            {
                return this.QC_BC_Object.InfoCircuit.GetDouble("dAmbientTemp").ToString();
            }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }
        /// <summary>
        /// Reports how the circuit length is determined.
        /// </summary>
        public class QC_BC_CircuitLength : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_CircuitLength(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Circuit Length (ft)"; }

            private static string Field { get { return "iCircuitDistanceMethod"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Here -1 is the only value treated as not set; 0 and negative values such as -3 still
            /// count as manually set.
            /// </summary>
            public bool Is_Manually_Set()
            {
                return  ((this.QC_BC_Object.InfoCircuit.GetInt(Field)) != -1);
            }

            /// <summary>
            /// Maps 0, 1 and -3 to method labels. Any other value, for example 2, shows the stored
            /// dCircuitLength number instead.
            /// </summary>
            public string GetValue()
            {
                if ((this.QC_BC_Object.InfoCircuit.GetInt(Field)) == 0)
                {
                    return "Straight line";
                }
                else if ((this.QC_BC_Object.InfoCircuit.GetInt(Field)) == 1)
                {
                    return "Right angles";
                }
                else if ((this.QC_BC_Object.InfoCircuit.GetInt(Field)) == -3)
                {
                    return "Revit calculated length";
                }
                else
                    return this.QC_BC_Object.InfoCircuit.GetDouble("dCircuitLength").ToString();
            }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }
        /// <summary>
        /// Reports an extra wire make-up length.
        /// </summary>
        public class QC_BC_Makeup : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_Makeup(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Wire Make-Up (ft)"; }
            private static string Field { get { return "iCircuitMakeup"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Any non-zero flag counts as set.
            /// </summary>
            public bool Is_Manually_Set()
            {
                return (this.QC_BC_Object.InfoCircuit.GetInt(Field) != 0);
            }

            /// <summary>
            /// The value comes from the double key dCircuitMakeup rather than from the flag itself.
            /// </summary>
            public string GetValue()
            {
                return this.QC_BC_Object.InfoCircuit.GetDouble("dCircuitMakeup").ToString();
            }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }
        /// <summary>
        /// Reports the choice on adding wire make-up for each device.
        /// </summary>
        public class QC_BC_MakeupEachDevice : IQuality_ControlRow
        {
            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public QC_BC_MakeupEachDevice(QC_Branch_Circuit bc)
            {
                this.QC_BC_Object = bc;
            }

            public string GetProperty() { return "Add Wire Make-Up for Each Device"; }
            private static string Field { get { return "iCircuitMakeupEachDevice"; } }

            public bool Is_Workshare_Status_Ok() { return this.QC_BC_Object.Branch_Circuit.IsEditable(); }
            /// <summary>
            /// Any non-zero flag counts as set.
            /// </summary>
            public bool Is_Manually_Set()
            {
                return (this.QC_BC_Object.InfoCircuit.GetInt(Field) != 0);
            }

            /// <summary>
            /// Maps 1 to "Yes" and 2 to "No"; any other value returns an empty string.
            /// </summary>
            public string GetValue()
            {
                if ((this.QC_BC_Object.InfoCircuit.GetInt(Field) == 1))
                {
                    return "Yes";
                }
                else if ((this.QC_BC_Object.InfoCircuit.GetInt(Field) == 2))
                {
                    return "No";
                }
                else
                    return "";
            }

            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return this.QC_BC_Object.Device; }
            public string GetDeviceType() { return this.QC_BC_Object.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return this.QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment() { return QC_BC_Object.InfoCircuit.GetString(Comment_Field); }
            public void SetComment(string comment) { QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment); QC_BC_Object.InfoCircuit.SaveDuringTransaction(); }

            public void DoEdit() { this.QC_BC_Object.EditBranchCircuitField(Field); }
        }
    }
}
