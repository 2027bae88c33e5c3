/*
 * Binds a panel edit form to per-panel settings: the schedule footer note, the feeder and circuit
 * distance methods, the building angle, the branch circuit wire make-up and its each-device flag,
 * and the fault current. Each setting follows the same pattern. An item-source getter builds the
 * choice list from the document default and the selected panels, adding a Varies entry when the
 * panels disagree, and it picks the selection while TurnOn/TurnOff_IgnoreSave_UpdatingField
 * bracket the work. Setters hand the value and a per-panel Save method to SaveField. The matching
 * InitValue method records each panel's starting value against that same Save method through
 * InitPanelState_Add. Each Save method writes the panel's stored info and then calls
 * SaveDuringTransaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix;
using ZallaNix.Utilities.Units;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix
{
namespace UIForm
{

    public partial class PanelEditViewModel : ZallaNix.PanelTreeListMultiViewModelBase
    {
        public bool PanelScheduleFooterTextIsEnabled
        {
            get
            {
                return panelScheduleFooterTextIsEnabled;
            }
            set
            {
                panelScheduleFooterTextIsEnabled = value;
                RaisePropertyChanged("PanelScheduleFooterTextIsEnabled");
            }
        }
        /// <summary>
        /// Records the panel's current footer note parameter as its initial state, keyed by the
        /// element and paired with PanelScheduleFooterNoteTextSave so a restore writes it back
        /// through the same path.
        /// </summary>
        private void PanelScheduleFooterNoteTextInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, PanelScheduleFooterNoteTextSave, DMUtil.GetParamString(pli.fi, BuiltInParameter.PANEL_SCHEDULE_FOOTER_NOTE));
        }
        /// <summary>
        /// Writes the note straight to the built-in footer note parameter, with no stored info
        /// object or SaveDuringTransaction step, unlike the other Save methods here.
        /// </summary>
        private void PanelScheduleFooterNoteTextSave(PanelListItem pli, string sNote)
        {
            DMUtil.SetParam(pli.fi, BuiltInParameter.PANEL_SCHEDULE_FOOTER_NOTE, sNote);
        }
        public ICommand PanelScheduleFooterNote_Click
        {
            get; set;
        }
        /// <summary>
        /// Does nothing without a selected panel. Otherwise it opens the modal note editor seeded
        /// with the current text, and it assigns the edited note only when ShowDialog returns true.
        /// A false or null result (GetValueOrDefault turns null into false) leaves the text
        /// unchanged.
        /// </summary>
        public void PanelScheduleFooterNote(object obj)
        {
            if (FirstSelectedPanelListItem == null) return;

            EditNoteModel myData = new EditNoteModel();
            myData.Note = panelScheduleFooterNoteText;
            EditNoteViewModel EditNoteVM = new EditNoteViewModel(myData);
            EditNoteView window = new EditNoteView(EditNoteVM);
            bool? result = window.ShowDialog();
            if (result.GetValueOrDefault())
            {
                PanelScheduleFooterNoteText = EditNoteVM.Note;
            }
        }

        #region FeederDistanceMethod
        /// <summary>
        /// Builds the four feeder choices. Entry 0 is the default label, worded from the document's
        /// stored method (for example, document value orthogonal gives "Default (Right angles)"),
        /// and entries 1 to 3 are the explicit methods. The selection is written to the backing
        /// field rather than through the setter, so building the list never calls SaveField.
        /// Example: a single panel storing the shortest method selects "Straight line", and a value
        /// matching none of the three constants selects entry 0.
        /// </summary>
        private void SetFeederDistanceMethodItemSource()
        {
            int iFeederDistanceMethod;
            // The flag must be turned off on every exit, which is why the early return below turns
            // it off before leaving.
            var IgnoreSaveVal = TurnOn_IgnoreSave_UpdatingField();

            int iStdFeederDistanceMethod = InfoDoc.GetInt("iFeederDistanceMethod", 0);
            string sStdFeederDistanceMethod = "Default (Straight line)";
            if (iStdFeederDistanceMethod == Options.iFeederDistanceMethod_orthogonal) { sStdFeederDistanceMethod = "Default (Right angles)"; }
            else if (iStdFeederDistanceMethod == Options.iFeederDistanceMethod_revit) { sStdFeederDistanceMethod = "Default (Revit calculated length)"; }
            List<string> myStringList = new List<string>() { sStdFeederDistanceMethod, "Straight line", "Right angles", "Revit calculated length" };

            // With no selected panel the backing list stays null, so the getter tries to build it
            // again on its next read.
            if (FirstSelectedPanelListItem == null) { TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal); return; }
            iFeederDistanceMethod = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iFeederDistanceMethod");
            // In a multi-selection each panel's stored int is compared with the first panel's, and
            // any mismatch puts Varies at the front and selects it. That insert shifts the
            // indexes, which is why the index lookups sit only in the else branch.
            if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iFeederDistanceMethod") == iFeederDistanceMethod))
            {
                myStringList.Insert(0, EditMultiUtil.Varies);
                _feederDistanceMethodSelectedItem = EditMultiUtil.Varies;
            }
            else
            {
                //using values 0,1,-3
                if (iFeederDistanceMethod == Options.iFeederDistanceMethod_shortest) { _feederDistanceMethodSelectedItem = myStringList[1]; }
                else if (iFeederDistanceMethod == Options.iFeederDistanceMethod_orthogonal) { _feederDistanceMethodSelectedItem = myStringList[2]; }
                else if (iFeederDistanceMethod == Options.iFeederDistanceMethod_revit) { _feederDistanceMethodSelectedItem = myStringList[3]; }
                else _feederDistanceMethodSelectedItem = myStringList.First();
            }

            TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal);
            // Assigned last because the getter treats null as "not built yet"; once set, the list
            // is reused for the rest of this view model's life.
            _feederDistanceMethodItemSource = myStringList;
        }
        private List<string> _feederDistanceMethodItemSource { get; set; }
        public List<string> FeederDistanceMethodItemSource
        {
            get
            {
                // Building the list sets the selected item's backing field without raising a
                // change, so the change is raised here so the bound selection shows it.
                if (_feederDistanceMethodItemSource == null) { SetFeederDistanceMethodItemSource(); RaisePropertyChanged("FeederDistanceMethodSelectedItem"); }
                return _feederDistanceMethodItemSource;
            }
        }
        public string FeederDistanceMethodSelectedItem
        {
            get
            {
                return _feederDistanceMethodSelectedItem;
            }
            set
            {
                // The building angle box depends on this choice, so its enabled state is refreshed
                // along with the selection.
                _feederDistanceMethodSelectedItem = value;
                SaveField(FeederDistanceMethodSave, value);
                RaisePropertyChanged("FeederDistanceMethodSelectedItem");
                RaisePropertyChanged("CircuitBuildingAngleIsEnabled");
            }
        }
        public bool FeederDistanceMethodEnabled { get { return true; } }
        public bool FeederDistanceMethodListVisible { get { return true; } }
        /// <summary>
        /// Unmatched stored values are recorded as "Default". FeederDistanceMethodSave maps that
        /// text, and any text other than the three method labels, to
        /// DistributionEquipment.iFeederDistanceMethodDefault.
        /// </summary>
        private void FeederDistanceMethodInitValue(PanelListItem pli)
        {
            int iFeederDistanceMethod = pli.InfoPanelClassObject.GetInt("iFeederDistanceMethod");
            string sFeederDistanceMethod = "Default";
            if (iFeederDistanceMethod == Options.iFeederDistanceMethod_shortest) { sFeederDistanceMethod = "Straight line"; }
            else if (iFeederDistanceMethod == Options.iFeederDistanceMethod_orthogonal) { sFeederDistanceMethod = "Right angles"; }
            else if (iFeederDistanceMethod == Options.iFeederDistanceMethod_revit) { sFeederDistanceMethod = "Revit calculated length"; }

            InitPanelState_Add(pli.fi, FeederDistanceMethodSave, sFeederDistanceMethod);
        }
        /// <summary>
        /// Turns a label back into its stored int. The "Default (...)" entries match none of the
        /// three labels, so choosing one stores the default constant rather than the document's
        /// method.
        /// </summary>
        private void FeederDistanceMethodSave(PanelListItem pli, string value)
        {
            DMElementInfo dmP = pli.InfoPanelClassObject.Info;

            int iFeederDistanceMethod = DistributionEquipment.iFeederDistanceMethodDefault;
            if (value == "Straight line") iFeederDistanceMethod = Options.iFeederDistanceMethod_shortest;
            else if (value == "Right angles") iFeederDistanceMethod = Options.iFeederDistanceMethod_orthogonal;
            else if (value == "Revit calculated length") iFeederDistanceMethod = Options.iFeederDistanceMethod_revit;

            pli.InfoPanelClassObject.SetInt("iFeederDistanceMethod", iFeederDistanceMethod);
            // The int is set on the info object first, and SaveDuringTransaction then persists
            // that info object.
            dmP.SaveDuringTransaction();
        }
        #endregion
        #region CircuitDistanceMethod
        /// <summary>
        /// Mirrors the feeder version for the circuit method, reading the document's
        /// iCircuitDistanceMethod for the default label and the panels' iCircuitDistanceMethod for
        /// the selection.
        /// </summary>
        private void SetCircuitDistanceMethodItemSource()
        {
            int iCircuitDistanceMethod;
            var IgnoreSaveVal = TurnOn_IgnoreSave_UpdatingField();

            int iStdCircuitDistanceMethod = InfoDoc.GetInt("iCircuitDistanceMethod", 0);
            string sStdCircuitDistanceMethod = "Default (Straight line)";
            if (iStdCircuitDistanceMethod == Options.iCircuitDistanceMethod_orthogonal) { sStdCircuitDistanceMethod = "Default (Right angles)"; }
            else if (iStdCircuitDistanceMethod == Options.iCircuitDistanceMethod_revit) { sStdCircuitDistanceMethod = "Default (Revit calculated length)"; }
            List<string> myStringList = new List<string>() { sStdCircuitDistanceMethod, "Straight line", "Right angles", "Revit calculated length" };

            // As with the feeder list, an early return leaves the list null so the next read of
            // the getter builds it again.
            if (FirstSelectedPanelListItem == null) { TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal); return; }
            iCircuitDistanceMethod = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iCircuitDistanceMethod");
            // Any panel whose circuit method differs from the first panel's makes the selection
            // Varies, inserted at index 0.
            if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iCircuitDistanceMethod") == iCircuitDistanceMethod))
            {
                myStringList.Insert(0, EditMultiUtil.Varies);
                _circuitDistanceMethodSelectedItem = EditMultiUtil.Varies;
            }
            else
            {
                //using values 0,1,-3
                if (iCircuitDistanceMethod == Options.iCircuitDistanceMethod_shortest) { _circuitDistanceMethodSelectedItem = myStringList[1]; }
                else if (iCircuitDistanceMethod == Options.iCircuitDistanceMethod_orthogonal) { _circuitDistanceMethodSelectedItem = myStringList[2]; }
                else if (iCircuitDistanceMethod == Options.iCircuitDistanceMethod_revit) { _circuitDistanceMethodSelectedItem = myStringList[3]; }
                else _circuitDistanceMethodSelectedItem = myStringList.First();
            }

            TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal);
            _circuitDistanceMethodItemSource = myStringList;
        }
        private List<string> _circuitDistanceMethodItemSource { get; set; }
        public List<string> CircuitDistanceMethodItemSource
        {
            get
            {
                // The build fills the selected item's backing field silently, so its change is
                // raised here.
                if (_circuitDistanceMethodItemSource == null) { SetCircuitDistanceMethodItemSource(); RaisePropertyChanged("CircuitDistanceMethodSelectedItem"); }
                return _circuitDistanceMethodItemSource;
            }
        }
        public string CircuitDistanceMethodSelectedItem
        {
            get
            {
                return _circuitDistanceMethodSelectedItem;
            }
            set
            {
                // The selection is stored before SaveField and before the building angle enabled
                // state is refreshed.
                _circuitDistanceMethodSelectedItem = value;
                SaveField(CircuitDistanceMethodSave, value);
                RaisePropertyChanged("CircuitDistanceMethodSelectedItem");
                RaisePropertyChanged("CircuitBuildingAngleIsEnabled");
            }
        }
        public bool CircuitDistanceMethodEnabled { get { return true; } }
        public bool CircuitDistanceMethodListVisible { get { return true; } }
        /// <summary>
        /// Any stored value other than the three known constants is recorded as "Default", which
        /// CircuitDistanceMethodSave maps to Circuit.iCircuitDistanceMethodDefault.
        /// </summary>
        private void CircuitDistanceMethodInitValue(PanelListItem pli)
        {
            int iCircuitDistanceMethod = pli.InfoPanelClassObject.GetInt("iCircuitDistanceMethod");
            string sCircuitDistanceMethod = "Default";
            if (iCircuitDistanceMethod == Options.iCircuitDistanceMethod_shortest) { sCircuitDistanceMethod = "Straight line"; }
            else if (iCircuitDistanceMethod == Options.iCircuitDistanceMethod_orthogonal) { sCircuitDistanceMethod = "Right angles"; }
            else if (iCircuitDistanceMethod == Options.iCircuitDistanceMethod_revit) { sCircuitDistanceMethod = "Revit calculated length"; }

            InitPanelState_Add(pli.fi, CircuitDistanceMethodSave, sCircuitDistanceMethod);
        }
        /// <summary>
        /// Unknown labels, including the "Default (...)" entries, store
        /// Circuit.iCircuitDistanceMethodDefault.
        /// </summary>
        private void CircuitDistanceMethodSave(PanelListItem pli, string value)
        {
            DMElementInfo dmP = pli.InfoPanelClassObject.Info;

            int iCircuitDistanceMethod = Circuit.iCircuitDistanceMethodDefault;
            if (value == "Straight line") iCircuitDistanceMethod = Options.iCircuitDistanceMethod_shortest;
            else if (value == "Right angles") iCircuitDistanceMethod = Options.iCircuitDistanceMethod_orthogonal;
            else if (value == "Revit calculated length") iCircuitDistanceMethod = Options.iCircuitDistanceMethod_revit;

            pli.InfoPanelClassObject.SetInt("iCircuitDistanceMethod", iCircuitDistanceMethod);
            dmP.SaveDuringTransaction();
        }
        #endregion

        #region BuildingAngle
        /// <summary>
        /// Reading the item sources forces their lazy build, so both selected items are filled
        /// before they are compared. Only the exact "Right angles" entry enables the angle box.
        /// "Default (Right angles)" does not match, so a panel that inherits orthogonal routing
        /// from the document leaves it disabled.
        /// </summary>
        public bool CircuitBuildingAngleIsEnabled
        {
            get
            {
                if (FeederDistanceMethodItemSource == null) { SetFeederDistanceMethodItemSource(); RaisePropertyChanged("FeederDistanceMethodItemSource"); }
                if (CircuitDistanceMethodItemSource == null) { SetCircuitDistanceMethodItemSource(); RaisePropertyChanged("CircuitDistanceMethodItemSource"); }
                return FeederDistanceMethodSelectedItem == "Right angles" || CircuitDistanceMethodSelectedItem == "Right angles";
            }
        }
        /// <summary>
        /// Shows an empty string with nothing selected. When either method is explicitly "Right
        /// angles", it shows the panels' own dCircuitBuildingAngle, compared across panels as
        /// formatted strings, so values that format the same count as equal. Otherwise it shows the
        /// document-wide dBuildingAngle.
        /// </summary>
        public string CircuitBuildingAngleText
        {
            get
            {
                if (SelectedPanels.Count < 1) return "";
                else
                {
                    if (FeederDistanceMethodItemSource == null) { SetFeederDistanceMethodItemSource(); RaisePropertyChanged("FeederDistanceMethodItemSource"); }
                    if (CircuitDistanceMethodItemSource == null) { SetCircuitDistanceMethodItemSource(); RaisePropertyChanged("CircuitDistanceMethodItemSource"); }
                    if ((FeederDistanceMethodSelectedItem == "Right angles" || CircuitDistanceMethodSelectedItem == "Right angles") && FirstSelectedPanelListItem != null)
                    {
                        string sCircuitBuildingAngle = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dCircuitBuildingAngle").ToString();
                        if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dCircuitBuildingAngle").ToString() == sCircuitBuildingAngle))
                        {
                            return EditMultiUtil.Varies;
                        }
                        else return sCircuitBuildingAngle;
                    }
                    else
                    {
                        // return doc building angle
                        DMElementInfo dmDoc = ElementInfo.GetDocumentInfo(doc);
                        return dmDoc.GetDouble("dBuildingAngle").ToString();
                    }
                }
            }
            // No backing field is kept. The getter recomputes from panel or document data, so
            // after saving, the raised change makes the box show what was stored.
            set
            {
                SaveField(CircuitBuildingAngleSave, value);
                RaisePropertyChanged("CircuitBuildingAngleText");
            }
        }
        /// <summary>
        /// Records the panel's angle as text, and CircuitBuildingAngleSave parses that text back on
        /// restore.
        /// </summary>
        private void CircuitBuildingAngleInitValue(PanelListItem pli)
        {
            string sCircuitBuildingAngle = pli.InfoPanelClassObject.GetDouble("dCircuitBuildingAngle").ToString();
            InitPanelState_Add(pli.fi, CircuitBuildingAngleSave, sCircuitBuildingAngle);
        }
        /// <summary>
        /// Text that double.TryParse rejects, such as "abc" or Varies, returns before anything is
        /// written, so the stored angle keeps its old value.
        /// </summary>
        private void CircuitBuildingAngleSave(PanelListItem pli, string value)
        {
            DMElementInfo dmP = pli.InfoPanelClassObject.Info;
            if (!double.TryParse(value, out double dCircuitBuildingAngle)) return;
            pli.InfoPanelClassObject.SetDouble("dCircuitBuildingAngle", dCircuitBuildingAngle);
            dmP.SaveDuringTransaction();
        }
        #endregion
        #region Branch Circuit Wire Makeup


        /// <summary>
        /// The unit abbreviation in the label comes from the document's length format options, so
        /// it follows the project's length units.
        /// </summary>
        public string CircuitMakeupLabel
        {
            get
            {
                FormatOptions fo = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
                DMUnitType dmUnitType = DmUnitUtils.ForgeTypeIdToDmUnitType(fo.GetUnitTypeId());
                return "Branch Circuit Wire Make-Up  (" + DmUnitUtils.GetAbbreviation(dmUnitType) + "):";
            }
        }

        /// <summary>
        /// Rebuilt on every read, unlike the distance method lists. Entry 0 is the default labelled
        /// with the document's dCircuitMakeupLength (10.0 when none is stored) and entry 1 is
        /// Custom. The selection and custom text are assigned through their public setters, so
        /// those setters' SaveField calls and focus changes run while the ignore-save flag is on.
        /// </summary>
        public List<string> CircuitMakeupItemSource
        {
            get
            {
                int iCircuitMakeup;

                // Returns an empty list before the flag is turned on, so this exit needs no
                // TurnOff.
                if (SelectedPanels.Count == 0) return new List<string>();
                bool IgnoreSaveVal = TurnOn_IgnoreSave_UpdatingField();

                var list = new List<string>();

                DMElementInfo dmDoc = ElementInfo.GetDocumentInfo(doc);
                double dStdBranchCircuitWireMakeup = dmDoc.GetDouble("dCircuitMakeupLength", 10.0);
                list.Add(Display_Strings.DefaultWithValue(ConduitSize.GetLengthAsRevitString(doc, dStdBranchCircuitWireMakeup)));

                list.Add(Display_Strings.Custom);

                // The default and Custom entries are returned without a selection when no first
                // panel is available.
                if (FirstSelectedPanelListItem == null) { TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal); return list; }
                iCircuitMakeup = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iCircuitMakeup");
                if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iCircuitMakeup") == iCircuitMakeup))
                {
                    list.Insert(0, EditMultiUtil.Varies);
                    // Mixed make-up modes show Varies in both the list and the text, and the text
                    // box is disabled so no single length can be typed for all of them.
                    CircuitMakeupSelectedItem = EditMultiUtil.Varies;
                    CircuitMakeupCustomText = EditMultiUtil.Varies;
                    CircuitMakeupCustomIsEnabled = false;
                }
                else
                {
                    // In default mode the box is disabled and shows the document length formatted
                    // as a Revit length string.
                    if (iCircuitMakeup == Circuit.iCircuitMakeupDefault)
                    {
                        CircuitMakeupSelectedItem = list.First();
                        CircuitMakeupCustomText = ConduitSize.GetLengthAsRevitString(doc, dStdBranchCircuitWireMakeup);
                        CircuitMakeupCustomIsEnabled = false;
                    }
                    else
                    {
                        CircuitMakeupSelectedItem = Display_Strings.Custom;

                        // Custom lengths are compared as formatted Revit length strings, so two
                        // lengths that round to the same display text count as equal.
                        string sCircuitMakeup = ConduitSize.GetLengthAsRevitString(doc, FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dCircuitMakeup"));
                        if (!SinglePanel && !SelectedPanels.All(x => ConduitSize.GetLengthAsRevitString(doc, x.InfoPanelClassObject.GetDouble("dCircuitMakeup")) == sCircuitMakeup))
                        {
                            sCircuitMakeup = EditMultiUtil.Varies;
                        }
                        CircuitMakeupCustomText = sCircuitMakeup;
                        CircuitMakeupCustomIsEnabled = true;
                    }
                }
                TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal);
                return list;
            }
        }
        private string _circuitMakeupCustomText { get; set; }
        public string CircuitMakeupCustomText
        {
            get
            {
                return _circuitMakeupCustomText;
            }
            set
            {
                // A leading minus is stripped before the text is stored or saved, and
                // CircuitMakeupCustomSave also takes the absolute value after parsing.
                value = DMUtil.StripNegativeSign(value);
                _circuitMakeupCustomText = value;
                RaisePropertyChanged("CircuitMakeupCustomText");
                SaveField(CircuitMakeupCustomSave, value);
            }
        }
        public bool CircuitMakeupCustomIsEnabled { get; set; }
        private bool _circuitMakeupCustomIsFocused { get; set; }
        /// <summary>
        /// The setter returns at once while the ignore-save flag is on. When the new value equals
        /// the current one, it first flips the field and raises a change, then sets it back and
        /// raises again. This way a binding sees a change and re-applies focus even when the value
        /// was already true.
        /// </summary>
        public bool CircuitMakeupCustomIsFocused
        {
            get { return _circuitMakeupCustomIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (value == _circuitMakeupCustomIsFocused)
                {
                    _circuitMakeupCustomIsFocused = !_circuitMakeupCustomIsFocused;
                    RaisePropertyChanged("CircuitMakeupCustomIsFocused");
                }
                _circuitMakeupCustomIsFocused = value;
                RaisePropertyChanged("CircuitMakeupCustomIsFocused");

            }
        }

        private string _circuitMakeupSelectedItem { get; set; }
        /// <summary>
        /// The backing field is set before SaveField. Choosing Custom enables the text box and
        /// requests focus. Any other choice resets the text to the document length and disables the
        /// box.
        /// </summary>
        public string CircuitMakeupSelectedItem
        {
            get { return _circuitMakeupSelectedItem; }
            set
            {
                _circuitMakeupSelectedItem = value;
                SaveField(CircuitMakeupSave, value);

                if (value == Display_Strings.Custom)
                {
                    CircuitMakeupCustomIsEnabled = true;
                    CircuitMakeupCustomIsFocused = true;
                }
                else
                {
                    // The reset text is assigned with the ignore-save flag on, and the value
                    // returned by TurnOn is passed back to TurnOff.
                    var IgnoreSaveVal = TurnOn_IgnoreSave_UpdatingField();
                    // Reads the document default through InfoDoc, with 10.0 used when the document
                    // stores no length.
                    double dValue = InfoDoc.GetDouble("dCircuitMakeupLength", 10.0);
                    CircuitMakeupCustomText = ConduitSize.GetLengthAsRevitString(doc, dValue);
                    CircuitMakeupCustomIsEnabled = false;
                    TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal);
                }
                RaisePropertyChanged("CircuitMakeupSelectedItem");
                RaisePropertyChanged("CircuitMakeupCustomIsEnabled");
            }
        }

        /// <summary>
        /// Only a stored custom mode is recorded as Custom. Every other value is recorded as
        /// placeholder text, and CircuitMakeupSave turns anything that is not Custom into
        /// Circuit.iCircuitMakeupDefault.
        /// </summary>
        private void CircuitMakeupInitValue(PanelListItem pli)
        {
            int iCircuitMakeup = pli.InfoPanelClassObject.GetInt("iCircuitMakeup");

            string value = "This will be Default";
            if (iCircuitMakeup == Circuit.iCircuitMakeupCustom)
            {
                value = Display_Strings.Custom;
            }

            InitPanelState_Add(pli.fi, CircuitMakeupSave, value);
        }
        /// <summary>
        /// Stores only the mode. The custom length itself is written separately by
        /// CircuitMakeupCustomSave.
        /// </summary>
        private void CircuitMakeupSave(PanelListItem pli, string value)
        {
            int iCircuitMakeup = Circuit.iCircuitMakeupDefault;
            if (value == Display_Strings.Custom)
            {
                iCircuitMakeup = Circuit.iCircuitMakeupCustom;

            }

            var dmP = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetInt("iCircuitMakeup", iCircuitMakeup);
            dmP.SaveDuringTransaction();
        }

        private void CircuitMakeupCustomInitValue(PanelListItem pli)
        {
            double dValue = pli.InfoPanelClassObject.GetDouble("dCircuitMakeup");
            // The initial value is the length in display units, as the text box shows it. On
            // restore it goes back through TryParseLength or atof.
            InitPanelState_Add(pli.fi, CircuitMakeupCustomSave, ConduitSize.GetLengthAsRevitString(doc, dValue));
        }
        /// <summary>
        /// Parses the text as a length in the document's display units first. If that fails,
        /// DMUtil.atof reads it as a bare number. The result is stored as an absolute value, so
        /// "-5" is stored as 5.
        /// </summary>
        private void CircuitMakeupCustomSave(PanelListItem pli, string value)
        {
            double dValue;
            if (!ConduitSize.TryParseLength(doc, value, out dValue))
            {
                dValue = DMUtil.atof(value);
            }

            var dmP = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetDouble("dCircuitMakeup", Math.Abs(dValue));
            dmP.SaveDuringTransaction();
        }
        #endregion

        #region CircuitMakeupEachDevice
        /// <summary>
        /// Rebuilt on every read. Entry 0 names the document's bCircuitMakeupEachDevice default as
        /// "Default (Yes)" or "Default (No)". Unlike the make-up list there is no empty-selection
        /// check before the flag is turned on. The selection goes through the public setter, so
        /// SaveField runs while the flag is on.
        /// </summary>
        public List<string> CircuitMakeupEachDeviceItemSource
        {
            get
            {
                int iCircuitMakeupEachDevice;

                var IgnoreSaveVal = TurnOn_IgnoreSave_UpdatingField();

                bool bDefault = InfoDoc.GetBool("bCircuitMakeupEachDevice", false);
                string sDefault = "Default (No)";
                if (bDefault)
                {
                    sDefault = "Default (Yes)";
                }
                List<string> list;
                list = new List<string>() { sDefault, "Yes", "No" };

                if (FirstSelectedPanelListItem == null) { TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal); return list; }
                iCircuitMakeupEachDevice = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iCircuitMakeupEachDevice");
                // Panels with differing iCircuitMakeupEachDevice values put Varies first and
                // select it.
                if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iCircuitMakeupEachDevice") == iCircuitMakeupEachDevice))
                {
                    list.Insert(0, EditMultiUtil.Varies);
                    CircuitMakeupEachDeviceSelectedItem = EditMultiUtil.Varies;
                }
                else
                {
                    if (iCircuitMakeupEachDevice == Circuit.iCircuitMakeupEachDeviceYes) { CircuitMakeupEachDeviceSelectedItem = list[1]; }
                    else if (iCircuitMakeupEachDevice == Circuit.iCircuitMakeupEachDeviceNo) { CircuitMakeupEachDeviceSelectedItem = list[2]; }
                    else
                        CircuitMakeupEachDeviceSelectedItem = list.First();
                }

                TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal);
                return list;
            }
        }
        public string CircuitMakeupEachDeviceSelectedItem
        {
            get
            {
                return _circuitMakeupEachDeviceSelectedItem;
            }
            set
            {
                _circuitMakeupEachDeviceSelectedItem = value;
                SaveField(CircuitMakeupEachDeviceSave, value);
                RaisePropertyChanged("CircuitMakeupEachDeviceSelectedItem");
            }
        }
        public bool CircuitMakeupEachDeviceEnabled { get { return true; } }
        public bool CircuitMakeupEachDeviceListVisible { get { return true; } }
        /// <summary>
        /// Values other than the Yes and No constants are recorded as "Default", which
        /// CircuitMakeupEachDeviceSave maps to Circuit.iCircuitMakeupEachDeviceDefault.
        /// </summary>
        private void CircuitMakeupEachDeviceInitValue(PanelListItem pli)
        {
            int iCircuitMakeupEachDevice = pli.InfoPanelClassObject.GetInt("iCircuitMakeupEachDevice");
            string value = "Default";
            if (iCircuitMakeupEachDevice == Circuit.iCircuitMakeupEachDeviceYes) { value = "Yes"; }
            else if (iCircuitMakeupEachDevice == Circuit.iCircuitMakeupEachDeviceNo) { value = "No"; }
            InitPanelState_Add(pli.fi, CircuitMakeupEachDeviceSave, value);
        }
        /// <summary>
        /// Only the exact texts "Yes" and "No" map to explicit values. The default entry and any
        /// other text store the default constant.
        /// </summary>
        private void CircuitMakeupEachDeviceSave(PanelListItem pli, string value)
        {
            var dmP = pli.InfoPanelClassObject.Info;
            int iCircuitMakeupEachDevice = Circuit.iCircuitMakeupEachDeviceDefault;
            if (value == "Yes") { iCircuitMakeupEachDevice = Circuit.iCircuitMakeupEachDeviceYes; }
            else if (value == "No") { iCircuitMakeupEachDevice = Circuit.iCircuitMakeupEachDeviceNo; }
            pli.InfoPanelClassObject.SetInt("iCircuitMakeupEachDevice", iCircuitMakeupEachDevice);
            dmP.SaveDuringTransaction();
        }


        #endregion

        #region Fault
        /// <summary>
        /// Read-only. The value is formatted with "N0" (grouped, no decimals), and panels are
        /// compared by that text. For example, 12345.4 shows as "12,345" under a culture that
        /// groups with commas, so small fractional differences do not show as Varies.
        /// </summary>
        public string FaultWithMotorText
        {
            get
            {
                string val;
                if (SelectedPanels.Count == 0) return "";
                val = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dFaultWithMotor").ToString("N0");
                return (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dFaultWithMotor").ToString("N0") == val)) ? val : EditMultiUtil.Varies;
            }
        }
        public bool FaultTextIsEnabled { get; set; }
        private bool _faultTextIsFocused { get; set; }
        /// <summary>
        /// Follows the same guard-and-toggle pattern as CircuitMakeupCustomIsFocused, so a repeated
        /// true still raises a change that moves focus to the box.
        /// </summary>
        public bool FaultTextIsFocused
        {
            get { return _faultTextIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (_faultTextIsFocused == value)
                {
                    _faultTextIsFocused = !value;
                    RaisePropertyChanged("FaultTextIsFocused");
                }
                _faultTextIsFocused = value;
                RaisePropertyChanged("FaultTextIsFocused");
            }
        }
        /// <summary>
        /// Rebuilt on every read. Agreeing panels select Fixed when bFault is true, which enables
        /// the text box, or Calculated otherwise. Mixed panels get Varies at index 0, and the box
        /// is disabled. The text is then filled from the stored dFault values.
        /// </summary>
        public List<string> FaultItemSource
        {
            get
            {
                bool bFault;
                string sFault;

                if (SelectedPanels.Count == 0) return new List<string>();

                var IgnoreSaveVal = TurnOn_IgnoreSave_UpdatingField();
                var list = new List<string>() { Display_Strings.CALCSTR, Display_Strings.FIXEDSTR };

                if (FirstSelectedPanelListItem == null) { TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal); return list; }
                bFault = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bFault");
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bFault") == bFault))
                {
                    if (bFault)
                    {
                        FaultSelectedItem = Display_Strings.FIXEDSTR;
                        FaultTextIsEnabled = true;
                    }
                    else
                    {
                        FaultSelectedItem = Display_Strings.CALCSTR;
                        FaultTextIsEnabled = false;
                    }
                }
                else
                {
                    list.Insert(0, EditMultiUtil.Varies);
                    FaultSelectedItem = EditMultiUtil.Varies;
                    FaultTextIsEnabled = false;
                }
                // The "#" format rounds to a whole number and prints nothing for zero. For
                // example, 0.0 gives "" and 1234.4 gives "1234", hence the check that follows.
                sFault = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dFault").ToString("#");
                sFault = (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dFault").ToString("#") == sFault)) ? sFault : EditMultiUtil.Varies;
                if (sFault == "")
                {
                    sFault = "0";
                }
                // Goes through the FaultText setter, so SaveField and the TCC and arc flash
                // refreshes run here while the ignore-save flag is on.
                FaultText = sFault;

                RaisePropertyChanged("FaultTextIsEnabled");

                TurnOff_IgnoreSave_UpdatingField(IgnoreSaveVal);
                return list;
            }
        }
        private string _faultText { get; set; }
        /// <summary>
        /// Varies is kept as is. Any other text is reduced by StripToPositiveNumber before it is
        /// stored and saved. Each change also refreshes the with-motor text and calls
        /// UpdateTCCGraphs and UpdateArcFlash.
        /// </summary>
        public string FaultText
        {
            get
            {
                return _faultText;
            }
            set
            {
                if (value != EditMultiUtil.Varies) value = DMUtil.StripToPositiveNumber(value);
                _faultText = value;
                RaisePropertyChanged("FaultText");
                SaveField(FaultTextSave, value);
                RaisePropertyChanged("FaultWithMotorText");
                UpdateTCCGraphs();
                UpdateArcFlash();
            }
        }
        private string _faultSelectedItem { get; set; }
        /// <summary>
        /// The backing field is set first, so FaultTextSave, which checks FaultSelectedItem,
        /// already sees the new mode when the text is reassigned below. Fixed enables the box and
        /// asks for focus. Any other mode redisplays the stored dFault and disables the box.
        /// </summary>
        public string FaultSelectedItem
        {
            get
            {
                return _faultSelectedItem;
            }
            set
            {
                _faultSelectedItem = value;
                if (value == Display_Strings.FIXEDSTR)
                {
                    FaultTextIsEnabled = true;
                    RaisePropertyChanged("FaultTextIsEnabled");
                    FaultTextIsFocused = true;
                }
                else
                {
                    // Uses the same "#" rounding and empty-to-"0" rule as FaultItemSource, so
                    // switching away from Fixed shows the panels' stored fault again.
                    string sFault = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dFault").ToString("#");
                    sFault = (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dFault").ToString("#") == sFault)) ? sFault : EditMultiUtil.Varies;
                    if (sFault == "")
                    {
                        sFault = "0";
                    }
                    FaultText = sFault;
                    FaultTextIsEnabled = false;
                    RaisePropertyChanged("FaultTextIsEnabled");
                }
                RaisePropertyChanged("FaultText");
                SaveField(FaultSave, value);
                RaisePropertyChanged("FaultSelectedItem");
                RaisePropertyChanged("FaultXRRatioIsEnabled");
                UpdateTCCGraphs();
            }
        }
        /// <summary>
        /// Records Fixed or Calculated from the panel's bFault, and FaultSave reads it back by
        /// comparing against the Fixed string.
        /// </summary>
        private void FaultInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, FaultSave, (pli.InfoPanelClassObject.GetBool("bFault")) ? Display_Strings.FIXEDSTR : Display_Strings.CALCSTR);
        }
        /// <summary>
        /// Always writes bFault first. Only in Fixed mode does it go on to store the typed fault.
        /// Both dFault and dFaultWithMotor come from the same text. The motor's own X and R and its
        /// downstream X and R are combined, then added to the X and R that Fault.CalcX and
        /// Fault.CalcR derive from the fault current, the line-to-neutral voltage and the panel's
        /// X/R ratio.
        /// </summary>
        private void FaultSave(PanelListItem pli, string value)
        {
            DMElementInfo dmP = pli.InfoPanelClassObject.Info;

            // Set value in drawing
            pli.InfoPanelClassObject.SetBool("bFault", value == Display_Strings.FIXEDSTR);
            dmP.SaveDuringTransaction();

            if (value == Display_Strings.FIXEDSTR)
            {
                // A restore (the mode shows Varies) puts back each panel's own fault recorded at load.
                string sFaultText = FaultSelectedItem == EditMultiUtil.Varies ? InitPanelState_Value(pli.fi, FaultTextSave) : FaultText;
                // If the recorded or current text is still Varies, the panel's own stored dFault
                // is used. It is formatted with up to five decimals so the value keeps its
                // precision when it is parsed back.
                if (sFaultText == EditMultiUtil.Varies) sFaultText = pli.InfoPanelClassObject.GetDouble("dFault").ToString("0.#####");

                double dFault = DMUtil.atof(sFaultText); // positive         
                double dFaultWithMotor = DMUtil.atof(sFaultText);  // positive       

                // before fault     
                double dFaultXRRatio = pli.InfoPanelClassObject.GetDouble("dFaultXRRatio");
                double dVoltageLineToNeutral = DistributionEquipment.GetVoltageLineToNeutral(pli.fi);

                // The Vector's X holds reactance and its Y holds resistance, matching the order
                // the arguments are passed in.
                Vector vMotorWithConduit = DMUtil.AddImpedances(new Vector(
                        pli.InfoPanelClassObject.GetDouble("dMotorX"),
                        pli.InfoPanelClassObject.GetDouble("dMotorR")),
                    new Vector(
                        pli.InfoPanelClassObject.GetDouble("dMotorXDownstream"),
                        pli.InfoPanelClassObject.GetDouble("dMotorRDownstream")));
                Vector vNew = new Vector(Fault.CalcX(dFault, dVoltageLineToNeutral, dFaultXRRatio),
                                            Fault.CalcR(dFault, dVoltageLineToNeutral, dFaultXRRatio));
                Vector vNewWithMotor = DMUtil.AddImpedances(vNew, vMotorWithConduit);
                // The ratio is reactance over resistance. For example, a combined X of 0.04 and R
                // of 0.01 gives 4.0. It falls back to 5.0 when the combined resistance is zero, so
                // there is no division by zero.
                double dNewXRRatioWithMotor = 5.0;
                if (vNewWithMotor.Y != 0.0)
                {
                    dNewXRRatioWithMotor = vNewWithMotor.X / vNewWithMotor.Y;
                }
                // after update fault current
                DistributionEquipment.SetFault(pli.fi, dFault, dFaultWithMotor);
                pli.InfoPanelClassObject.SetDouble("dFault", dFault); // set private var because it's a fixed value
                pli.InfoPanelClassObject.SetDouble("dFaultWithMotor", dFaultWithMotor); // set private var because it's a fixed value
                pli.InfoPanelClassObject.SetDouble("dFaultXRRatioWithMotor", dNewXRRatioWithMotor);

                dmP.SaveDuringTransaction();
            }
        }
        /// <summary>
        /// Uses "0.#####" rather than "#", so the recorded text keeps up to five decimals and
        /// writes zero as "0". For example, 1234.5 is recorded as "1234.5".
        /// </summary>
        private void FaultTextInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, FaultTextSave, pli.InfoPanelClassObject.GetDouble("dFault").ToString("0.#####"));
        }
        /// <summary>
        /// Returns without writing unless the mode is Fixed. Otherwise it repeats FaultSave's
        /// impedance and X/R calculation with the given text. The text goes through DMUtil.atof and
        /// Math.Abs, so "-2500" stores 2500.
        /// </summary>
        private void FaultTextSave(PanelListItem pli, string value)
        {
            if (FaultSelectedItem == EditMultiUtil.Varies || FaultSelectedItem == Display_Strings.CALCSTR) return;

            DMElementInfo dmP = pli.InfoPanelClassObject.Info;

            // The value parameter is read, so a restore writes each panel's own text, and the
            // value is always forced positive.
            double dFault = Math.Abs(DMUtil.atof(value)); // positive           
            double dFaultWithMotor = Math.Abs(DMUtil.atof(value));  // positive       

            // calculator before
            double dFaultXRRatio = pli.InfoPanelClassObject.GetDouble("dFaultXRRatio");
            double dVoltageLineToNeutral = DistributionEquipment.GetVoltageLineToNeutral(pli.fi);

            Vector vMotorWithConduit = DMUtil.AddImpedances(new Vector(
                    pli.InfoPanelClassObject.GetDouble("dMotorX"),
                    pli.InfoPanelClassObject.GetDouble("dMotorR")),
                new Vector(
                    pli.InfoPanelClassObject.GetDouble("dMotorXDownstream"),
                    pli.InfoPanelClassObject.GetDouble("dMotorRDownstream")));
            Vector vNew = new Vector(Fault.CalcX(dFault, dVoltageLineToNeutral, dFaultXRRatio),
                                        Fault.CalcR(dFault, dVoltageLineToNeutral, dFaultXRRatio));
            var vNewWithMotor = DMUtil.AddImpedances(vNew, vMotorWithConduit);
            // Same 5.0 fallback as in FaultSave when the combined resistance is zero.
            double dNewXRRatioWithMotor = 5.0;
            if (vNewWithMotor.Y != 0.0)
            {
                dNewXRRatioWithMotor = vNewWithMotor.X / vNewWithMotor.Y;
            }
            // after update fault current
            DistributionEquipment.SetFault(pli.fi, dFault, dFaultWithMotor);
            pli.InfoPanelClassObject.SetDouble("dFault", dFault); // set private var because it's a fixed value
            pli.InfoPanelClassObject.SetDouble("dFaultWithMotor", dFaultWithMotor); // set private var because it's a fixed value
            pli.InfoPanelClassObject.SetDouble("dFaultXRRatioWithMotor", dNewXRRatioWithMotor);

            dmP.SaveDuringTransaction();
        }
        #endregion
    }
}
}
