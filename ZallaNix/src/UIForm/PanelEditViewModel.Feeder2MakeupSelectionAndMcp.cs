/*
 * Backs the second-feeder part of the panel edit dialog: the building angle, the wire make-up
 * combo box with its custom length box, and the conduit run ID. Each of these reads from the first
 * selected panel and shows the Varies marker when the selected panels disagree. Edits go through
 * SaveField with a save delegate that writes the panel's info object and saves it during a
 * transaction, and most setters then refresh the electrical system feeder.
 * RaisePropertyChanged_all clears cached lists, dictionaries and shared-parameter holders and then
 * raises a change for every property, while a nestable updating-field flag guards the setter calls
 * this sets off. The Mcp_ methods read make-up lengths, and bind or read shared-parameter names
 * for input fields, for an outside command layer.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using System.Windows;

using ZallaNix.Utilities;

using Autodesk.Revit.UI;
using System.Text;


using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.ApplicationServices;
using System.Windows.Documents;
using System.Resources;
using System.Windows.Threading;
using Autodesk.Revit.UI.Events;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Units;

#endregion

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region Building Angle 2 

        /// <summary>
        /// Shows the second building angle. Only when the feeder length 2 selection is "Right
        /// angles" is the per-panel dBuildingAngle2 shown and compared across the selection;
        /// otherwise the document-wide dBuildingAngle is returned.
        /// </summary>
        public string BuildingAngle2Text
        {
            get
            {
                var sBuildingAngle = "";
                if (SelectedPanels.Count < 1) return "";

                // Builds the feeder length 2 list on first read, before its selected item is
                // tested below, and tells the view that the list now exists.
                if (FeederLength2ItemSource == null)
                {
                    SetFeederLength2ItemSource();
                    RaisePropertyChanged(nameof(FeederLength2ItemSource));
                }

                if (FeederLength2SelectedItem == EditMultiUtil.Varies)
                {
                    return EditMultiUtil.Varies;
                }

                else if (FeederLength2SelectedItem != "Right angles" || FirstSelectedPanelListItem == null)
                {
                    // Outside right-angle mode the value comes from the document, so every
                    // selected panel shows the same text and no Varies check is needed.
                    var docInfo = ElementInfo.GetDocumentInfo(doc);
                    return docInfo.GetDouble("dBuildingAngle").ToString();
                }
                else // FeederLength2SelectedItem == "Right angles"
                    sBuildingAngle = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dBuildingAngle2").ToString();

                // The comparison is on ToString output, so two angles that print the same count as
                // equal.
                if (!SinglePanel && SelectedPanels.Any(x => x.InfoPanelClassObject.GetDouble("dBuildingAngle2").ToString() != sBuildingAngle))
                {
                    return EditMultiUtil.Varies;
                }
                return sBuildingAngle;
            }
            set
            {
                // The text is saved to each selected panel through BuildingAngle2Save, which skips
                // text that does not parse as a double.
                SaveField(BuildingAngle2Save, value);
                RaisePropertyChanged(nameof(BuildingAngle2Text));

                // With one panel, the feeder 2 custom length is recomputed by GetFeederLength for
                // feeder index 2 after the angle has been saved.
                if (SinglePanel)
                {
                    FeederLength2CustomText = GetFeederLength(FirstSelectedPanelListItem, 2);
                }
                UpdateElectricalSystemFeeder();
            }
        }

        /// <summary>
        /// Records the panel's stored angle as text under BuildingAngle2Save, as the initial state
        /// for that field.
        /// </summary>
        void BuildingAngle2InitValue(PanelListItem pli)
        {
            var sBuildingAngle = pli.InfoPanelClassObject.GetDouble("dBuildingAngle2").ToString();
            InitPanelState_Add(pli.fi, BuildingAngle2Save, sBuildingAngle);

        }

        void BuildingAngle2Save(PanelListItem pli, string value)
        {
            var info = pli.InfoPanelClassObject.Info;
            // Text that double.TryParse rejects leaves the stored angle unchanged, and nothing is
            // saved.
            if (!double.TryParse(value, out double dBuildingAngle2)) return;
            pli.InfoPanelClassObject.SetDouble("dBuildingAngle2", dBuildingAngle2);
            info.SaveDuringTransaction();
        }
        #endregion

        #region FeederMakeup2Label

        /// <summary>
        /// Builds the label from the abbreviation of the document's current length unit, so it
        /// follows the project's length format options.
        /// </summary>
        public string FeederMakeup2Label
        {
            get
            {
                var currentUnitsFormat = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
                var feetOrMeterUnitType = currentUnitsFormat.GetUnitTypeId().ForgeTypeIdToDmUnitType();
                return "Wire Make-Up  (" + feetOrMeterUnitType.GetAbbreviation() + "):";
            }
        }

        #endregion FeederMakeup2Label

        #region FeederMakeup2 ComboBox

        /// <summary>
        /// Besides returning the list, this getter sets the selected item, custom text and enabled
        /// flags to match the selection. It raises the updating-field flag while doing so and
        /// restores the flag's previous state on every return path after that point.
        /// </summary>
        public List<string> FeederMakeup2ItemSource
        {
            get
            {
               
                // An empty selection returns an empty list before the flag is touched.
                if (SelectedPanels.Count == 0) return new List<string>();
                
                var xx = TurnOn_IgnoreSave_UpdatingField();

                if (!SinglePanel)
                {
                    // If any selected panel has a length basis of -2, the combo box is disabled
                    // and offers only the Varies item.
                    if (SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt("iFeederLengthBasis2") == -2))
                    {
                        FeederMakeup2ComboBoxIsEnabled = false;
                        FeederMakeup2SelectedItem = EditMultiUtil.Varies;
                        TurnOff_IgnoreSave_UpdatingField(xx);
                        return new List<string>() {EditMultiUtil.Varies};
                    }
                }

                var itemsource = new List<string>();
                FeederMakeup2ComboBoxIsEnabled = true;
                var docInfo = ElementInfo.GetDocumentInfo(doc);
                // Document default make-up length, with 10 passed as the fallback value.
                var defSize = docInfo.GetDouble("dFeederMakeupLength", 10d);
                // The list always holds a default entry that shows this length, followed by
                // Custom. Index 0 is the default unless Varies is inserted ahead of it.
                itemsource.Add(
                    Display_Strings.DefaultWithValue(ConduitSize.GetLengthAsRevitString(doc, defSize))
                );
                itemsource.Add(Display_Strings.Custom);

                if (FirstSelectedPanelListItem == null)
                {
                    TurnOff_IgnoreSave_UpdatingField(xx);
                    return itemsource;
                }

                var iFeederMakeup2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iFeederMakeup2");
                // When the panels have different make-up modes, Varies goes first in the list and
                // is selected, and the custom box is disabled.
                if (!SinglePanel && SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt("iFeederMakeup2") != iFeederMakeup2))
                {
                    itemsource.Insert(0, EditMultiUtil.Varies);
                    FeederMakeup2SelectedItem = EditMultiUtil.Varies;
                    FeederMakeup2CustomText = EditMultiUtil.Varies;
                    FeederMakeup2CustomEnabled = false;
                }
                else if (iFeederMakeup2 == 1)
                {
                    // Mode 1 selects the default entry and shows the document default length in
                    // the custom box as read-only.
                    FeederMakeup2SelectedItem = itemsource.First();
                    FeederMakeup2CustomText = ConduitSize.GetLengthAsRevitString(doc, defSize);
                    FeederMakeup2CustomEnabled = false;
                }
                else // (iFeederMakeup2 == 2)
                {
                    // Any mode other than 1 lands here and is treated as Custom, with the box
                    // enabled and filled from the panels' own dFeederMakeup2.
                    FeederMakeup2SelectedItem = Display_Strings.Custom;
                    if (FirstSelectedPanelListItem == null)
                    {
                        TurnOff_IgnoreSave_UpdatingField(xx);
                        return itemsource;
                    }

                    var sFeederMakeup = ConduitSize.GetLengthAsRevitString(doc, FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dFeederMakeup2"));
                    // Lengths are compared after formatting, so values that format to the same
                    // text do not count as differing.
                    if (!SinglePanel && SelectedPanels.Any(x => ConduitSize.GetLengthAsRevitString(doc, x.InfoPanelClassObject.GetDouble("dFeederMakeup2")) != sFeederMakeup))
                    {
                        sFeederMakeup = EditMultiUtil.Varies;
                    }
                    FeederMakeup2CustomText = sFeederMakeup;
                    FeederMakeup2CustomEnabled = true;
                }

                TurnOff_IgnoreSave_UpdatingField(xx);
                return itemsource;
            }
        }
        #endregion

        #region FeederMakeup2CustomText
        /// <summary>
        /// Backing store for the custom make-up text. It is written only by the public setter
        /// below.
        /// </summary>
        private string _feederMakeup2CustomText { get; set; }

        public string FeederMakeup2CustomText
        {
            get { return _feederMakeup2CustomText; }
            set
            {
                // The minus sign is removed from the text before it is stored. The save also takes
                // Math.Abs of the parsed value.
                value = value.StripNegativeSign();
                _feederMakeup2CustomText = value;
                RaisePropertyChanged(nameof(FeederMakeup2CustomText));
                // FeederMakeup2CustomSave writes the length only while Custom is selected, so text
                // set in default mode is displayed but not stored.
                SaveField(FeederMakeup2CustomSave, value);

                // Upsizing and the feeder 2 size update run after the save on every assignment,
                // including assignments made by the item source getter and the selected-item
                // setter.
                UpsizePanels(true, true);

                UpdateFeederSize_and_More2();
            }
        }

        /// <summary>
        /// The custom box is hidden when feeder length 2 is set to the FIXEDSTR item.
        /// </summary>
        public bool FeederMakeup2CustomIsVisible => FeederLength2SelectedItem != Display_Strings.FIXEDSTR;

        /// <summary>
        /// Plain auto-property with no change notification of its own. The selected-item setter
        /// raises its change explicitly.
        /// </summary>
        public bool FeederMakeup2CustomEnabled { get; set; }

        private bool _feederMakeup2ComboBoxIsEnabled { get; set; }

        public bool FeederMakeup2ComboBoxIsEnabled
        {
            get { return _feederMakeup2ComboBoxIsEnabled; }
            set
            {
                _feederMakeup2ComboBoxIsEnabled = value;
                RaisePropertyChanged(nameof(FeederMakeup2ComboBoxIsEnabled));
            }
        }

        private bool _feederMakeup2CustomIsFocused { get; set; }

        public bool FeederMakeup2CustomIsFocused
        {
            get { return _feederMakeup2CustomIsFocused; }
            set
            {
                // While the updating-field flag is set, focus requests are ignored, so list
                // rebuilding cannot move focus into the box.
                if (IgnoreSave_UpdatingField) return;

                //Must force property changed since the bound variable was changed from XAML
                if (value == _feederMakeup2CustomIsFocused)
                {
                    // For example, with true requested while the field is already true, the field
                    // flips to false and notifies, then goes back to true and notifies again.
                    _feederMakeup2CustomIsFocused = !_feederMakeup2CustomIsFocused;
                    RaisePropertyChanged(nameof(FeederMakeup2CustomIsFocused));
                }

                _feederMakeup2CustomIsFocused = value;
                RaisePropertyChanged(nameof(FeederMakeup2CustomIsFocused));
            }
        }

        #endregion

        #region FeederMakeup2SelectedItem

        private string _feederMakeup2SelectedItem { get; set; }

        public string FeederMakeup2SelectedItem
        {
            get { return _feederMakeup2SelectedItem; }
            set
            {
                // The backing field is set before saving and before the branches below, so
                // FeederMakeup2CustomSave sees the new selection.
                _feederMakeup2SelectedItem = value;
                SaveField(FeederMakeup2Save, value);

                // Choosing Custom enables the length box and asks the view to focus it.
                if (value == Display_Strings.Custom)
                {
                    FeederMakeup2CustomEnabled = true;
                    FeederMakeup2CustomIsFocused = true;
                }
                else
                {
                    // Any other choice resets the box to the document default length. The
                    // updating-field flag is on, and the custom save also returns early here
                    // because the selection is not Custom.
                    var xx = TurnOn_IgnoreSave_UpdatingField();
                    var docInfo = ElementInfo.GetDocumentInfo(doc);
                    var defSize = docInfo.GetDouble("dFeederMakeupLength", 10d);
                    FeederMakeup2CustomText = ConduitSize.GetLengthAsRevitString(doc, defSize);
                    FeederMakeup2CustomEnabled = false;

                    TurnOff_IgnoreSave_UpdatingField(xx);
                }

                // The custom-enabled flag and BuildingAngle2IsEnabled depend on the selection, so
                // their changes are raised along with it.
                RaisePropertyChanged(nameof(FeederMakeup2SelectedItem));
                RaisePropertyChanged(nameof(FeederMakeup2CustomEnabled));
                RaisePropertyChanged(nameof(BuildingAngle2IsEnabled));

                UpdateElectricalSystemFeeder();
            }
        }

        /// <summary>
        /// Maps the stored mode to the text the combo box save expects. Mode 2 becomes Custom, and
        /// every other mode becomes a placeholder that FeederMakeup2Save turns back into mode 1.
        /// </summary>
        void FeederMakeup2InitValue(PanelListItem pli)
        {
            var iFeederMakeup2 = pli.InfoPanelClassObject.GetInt("iFeederMakeup2");
            var sFeederMakeup2 = "This will be Default";

            if (iFeederMakeup2 == 2)
            {
                sFeederMakeup2 = Display_Strings.Custom;
            }

            InitPanelState_Add(pli.fi, FeederMakeup2Save, sFeederMakeup2);
        }

        /// <summary>
        /// Only the exact Custom string stores mode 2. Any other text, Varies included, stores mode
        /// 1.
        /// </summary>
        void FeederMakeup2Save(PanelListItem pli, string value)
        {
            var feederMakeup2QTY = 1; //Default
            if (value == Display_Strings.Custom)
            {
                feederMakeup2QTY = 2; //Custom
            }

            var info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetInt("iFeederMakeup2", feederMakeup2QTY);
            info.SaveDuringTransaction();
        }
        #endregion

        #region FeederMakeup2CustomText Events

        void FeederMakeup2CustomInitValue(PanelListItem pli)
        {
            // Initial state is the stored length formatted in document units, the same form that
            // FeederMakeup2CustomSave parses back.
            var dFeederMakeup2 = pli.InfoPanelClassObject.GetDouble("dFeederMakeup2");
            InitPanelState_Add(pli.fi, FeederMakeup2CustomSave, ConduitSize.GetLengthAsRevitString(doc, dFeederMakeup2));
        }

        void FeederMakeup2CustomSave(PanelListItem pli, string value)
        {
            // Outside Custom mode the panel's stored custom length is left as it is.
            if (FeederMakeup2SelectedItem != Display_Strings.Custom) return;

            // Parses the text with document length units first and falls back to atof when that
            // fails.
            if (!ConduitSize.TryParseLength(doc, value, out var dFeederMakeup))
            {
                dFeederMakeup = value.atof();
            }

            var info = pli.InfoPanelClassObject.Info;
            // Stored as an absolute value, so a negative entry is saved as its magnitude.
            pli.InfoPanelClassObject.SetDouble("dFeederMakeup2", Math.Abs(dFeederMakeup));
            info.SaveDuringTransaction();
        }

        #endregion

        #region ConduitRunId2
        /// <summary>
        /// Shows the second conduit run ID. With several panels, any difference in the exact string
        /// gives Varies, so a difference in case alone also counts.
        /// </summary>
        public string ConduitRunId2Text
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                {
                    return "";
                }

                var sConduitRunId2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sConduitRunId2");

                if (!SinglePanel && SelectedPanels.Any(x => x.InfoPanelClassObject.GetString("sConduitRunId2") != sConduitRunId2))
                {
                    return EditMultiUtil.Varies;
                }
                return sConduitRunId2;
            }
            set
            {
                // The string is saved to every selected panel as entered, with no parsing, and
                // then the feeder is refreshed.
                SaveField(ConduitRunId2TextSave, value);
                RaisePropertyChanged(nameof(ConduitRunId2Text));
                
                UpdateElectricalSystemFeeder();
            }
        }
        void ConduitRunId2TextInitValue(PanelListItem pli)
        {
            // Records the panel's stored run ID under ConduitRunId2TextSave as its initial state.
            InitPanelState_Add(pli.fi, ConduitRunId2TextSave, pli.InfoPanelClassObject.GetString("sConduitRunId2"));
        }

        private void ConduitRunId2TextSave(PanelListItem pli, string sConduitRunId2)
        {
            var info = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sConduitRunId2", sConduitRunId2);
            info.SaveDuringTransaction();
        }

        #endregion Conduit Run ID 2

        #region Raise Property Changed
        /// <summary>
        /// Resets cached view state for the current selection and raises one change for every
        /// property, so each binding re-reads its getter. The getters then rebuild the caches
        /// cleared here.
        /// </summary>
        public override void RaisePropertyChanged_all()
        {

            // Does nothing until the WPF view has loaded.
            if (!isAfterWPFLoaded) return;

            IsRaiseAllPropertiesFlag = true;
            var xx = TurnOn_IgnoreSave_UpdatingField();

            // Clears and then reloads the per-panel initial field values, so later edits compare
            // against the current selection.
            InitPanelState_Clear();
            InitPanelState_Load();

            _FirstSelectedPanelInfo = null;
            // SinglePanel reads this cached value, so it reflects the selection only as of the
            // last call to this method.
            _SinglePanel = SelectedPanels.Count == 1;

            // Cleared so their getters rebuild them on the next read, as FeederLength2ItemSource
            // does when it finds the list null.
            _feederLengthItemSource = null;
            _feederLength2ItemSource = null;
            _feederDistanceMethodItemSource = null;
            _circuitDistanceMethodItemSource = null;
            _arcEnclosureSizeSelectedItem = null;

            // Per-element conduit fill and callout caches for both feeders are replaced with empty
            // dictionaries.
            _dictConduitFill1 = new Dictionary<ElementId, string>();
            _dictFeederCallout1 = new Dictionary<ElementId, string>();
            _dictConduitFill2 = new Dictionary<ElementId, string>();
            _dictFeederCallout2 = new Dictionary<ElementId, string>();

            _arcCalcManuallySelectedItem = null;

            oneLineGroupItemSource = null;
            oneLineFamilyItemSource = null;
            oneLineTypeItemSource = null;
            upstreamOcpTypeItemSource = null;
            upstreamOcpTypeItemSource2 = null;
            ocpTypeItemSource = null;
            upstreamOcpGroupItemSource = null;
            upstreamOcpGroupItemSource2 = null;
            ocpGroupItemSource = null;
            feederIdGroupItemSource = null;
            feederIdGroupItemSource2 = null;

            _conductorAmpsSelectedItem = "";

            upstreamDescItemSource = null;
            upstreamDescCustomText = null;

            _familyTypeSelectedItem = null;

            // Each shared-parameter holder is replaced with an empty instance before the mass
            // refresh.
            ocpTripSharedParameterClassObject = new DMSharedParameterClass();
            ocpTrip2SharedParameterClassObject = new DMSharedParameterClass();
            ocpFrameSharedParameterClassObject = new DMSharedParameterClass();
            ocpFrame2SharedParameterClassObject = new DMSharedParameterClass();
            xfmrImpedanceSharedParameterClassObject = new DMSharedParameterClass();
            xfmrXRRatioSharedParameterClassObject = new DMSharedParameterClass();
            xfmrkVASharedParameterClassObject = new DMSharedParameterClass();
            xfmrkFactorSharedParameterClassObject = new DMSharedParameterClass();
            mainDisconnectTypeSharedParameterClassObject = new DMSharedParameterClass();
            mainDisconnectTripSharedParameterClassObject = new DMSharedParameterClass();
            mainDisconnectFrameSharedParameterClassObject = new DMSharedParameterClass();
            upstreamDescSharedParameterClassObject = new DMSharedParameterClass();
            busAmpsSharedParameterClassObject = new DMSharedParameterClass();
            displayOneLineSharedParameterClassObject = new DMSharedParameterClass();
            igSharedParameterClassObject = new DMSharedParameterClass();
            ig2SharedParameterClassObject = new DMSharedParameterClass();

            Model.ConductorUpsized = null;
            Model.ConductorUpsized2 = null;

            // The selection classification flags are set before the change is raised, so getters
            // that run during it see the current selection.
            SetSelectedPanelsContainsMLO();
            SetSelectedPanelsOnlyMLO();
            SetSelectedPanelsContainsFixedXFMR();

            SetSelectedPanelsHaveMixedCustomFeeder();
            SetSelectedPanelsHaveMixedCustomFeeder2();

            // During the mass raise the feeder caches are not cleared and panel-list saves are
            // suppressed. Both are restored in reverse order afterwards.
            bClearFeederCache = false;
            bClearFeederCache2 = false;
            IgnoreSave_RefreshingPanelList = true;
            // An empty property name tells WPF that every property on the view model has changed.
            RaisePropertyChanged(string.Empty);
            IgnoreSave_RefreshingPanelList = false;
            bClearFeederCache = true;
            bClearFeederCache2 = true;
            IsRaiseAllPropertiesFlag = false;

            // Restores the updating-field flag to its state on entry, which keeps this call
            // nestable.
            TurnOff_IgnoreSave_UpdatingField(xx);
        }


        private bool _SinglePanel { get; set; }

        private bool SinglePanel => _SinglePanel;

        /// <summary>
        /// First in SelectedPanels order, or null with no selection.
        /// </summary>
        private FamilyInstance FirstSelectedFamilyInstance => SelectedPanels.Count > 0 ? SelectedPanels.First().fi : null;

        private PanelListItem FirstSelectedPanelListItem => SelectedPanels.Count > 0 ? SelectedPanels.First() : null;

        void ClearFirstSelectedPanelInfo()
        {
            _FirstSelectedPanelInfo = null;
        }

        /// <summary>
        /// Reset by RaisePropertyChanged_all and ClearFirstSelectedPanelInfo, but the getter below
        /// does not read it.
        /// </summary>
        private DMElementInfo _FirstSelectedPanelInfo { get; set; }

        private DMElementInfo FirstSelectedPanelInfo
        {
            // Always reads the info of the current first list item, so a re-sorted list is
            // followed directly.
            get
            {
                //Possible issues with the _FirstSelectedPanelInfo selected because of sorting
                if (FirstSelectedPanelListItem != null)
                {
                    return FirstSelectedPanelListItem.InfoPanelClassObject.Info;
                }
                return null;
            }
        }

        /// <summary>
        /// True when at least one selected panel is a transformer. An empty selection gives false.
        /// </summary>
        bool SelectedPanelsContainsXFMR
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    return SelectedPanels.Any(x => DistributionEquipment.IsXFMR(x.fi));
                }
                return false;
            }
        }

        /// <summary>
        /// True only if all selected panels have 2 or more sources feeding it
        /// </summary>
        bool SelectedPanelsAllHaveSecondFeeder
        {
            get
            {
                // An empty selection counts as false.
                if (SelectedPanels.Count == 0) return false;

                foreach (var pli in SelectedPanels)
                {
                    // Only a panel with exactly one feeder found makes the result false. Every
                    // other count lets the loop continue.
                    if (DistributionEquipment.FindFeeders(pli.fi).Count == 1)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True only if all selected panels have 2 or more sources feeding it
        /// </summary>
        bool SelectedPanelsAllHaveConnectedSecondFeeder
        {
            get
            {
                // An empty selection counts as false.
                if (SelectedPanels.Count == 0) return false;

                foreach (var pli in SelectedPanels)
                {
                    // Counts upstream panels found, not feeders, so a panel with fewer than two
                    // connected sources makes the result false.
                    if (DistributionEquipment.FindUpstreamPanels(pli.fi).Count < 2)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True when at least one selected panel is not a transformer. An empty selection gives
        /// false.
        /// </summary>
        bool SelectedPanelsContainsNonXFMR
        {
            get
            {
                if (SelectedPanels.Count > 0)
                {
                    return SelectedPanels.Any(x => !DistributionEquipment.IsXFMR(x.fi));
                }
                return false;
            }
        }
        /// <summary>
        /// For each selected panel that is not editable, calls ForceRevitError on its instance.
        /// Editable panels are left alone.
        /// </summary>
        public void ShowWorkshareWarning()
        {
            if (SelectedPanels.Any(x => !x.fi.IsEditable()))
            {
                foreach (var pli in SelectedPanels)
                {
                    if (!pli.fi.IsEditable())
                    {
                        pli.fi.ForceRevitError();
                    }
                }
            }
        }

        #endregion

        #region IgnoreSave_UpdatingField

        /// <summary>
        /// Used to avoid calls to InitVlaues (and is used across raisePropertyChange_all, setvalues and other places directly calling RaisePropChange),
        /// UpdateCircuitsInPanels, Undo, circuitization and other
        /// </summary>
        private bool IgnoreSave_UpdatingField { get; set; }

        /// <summary>
        /// Necessary for nested calls
        /// </summary>
        /// <returns></returns>
        private bool TurnOn_IgnoreSave_UpdatingField()
        {
            // Returns the flag's previous state for the matching TurnOff call. For example, when
            // an outer call turns the flag on (previous false) and an inner call does too
            // (previous true), the inner TurnOff leaves it on and only the outer TurnOff clears
            // it.
            var tmp = IgnoreSave_UpdatingField;
            IgnoreSave_UpdatingField = true;
            return tmp;
        }

        /// <summary>
        /// Necessary for nested calls
        /// </summary>
        /// <param name="previous_IgnoreSave_UpdatingField"></param>
        private void TurnOff_IgnoreSave_UpdatingField(bool previous_IgnoreSave_UpdatingField)
        {
            // The flag is cleared only when it was off before the matching TurnOn, so an inner
            // call never ends an outer call's suppression.
            if (!previous_IgnoreSave_UpdatingField)
            {
                IgnoreSave_UpdatingField = false;
            }
        }

        #endregion IgnoreSave_UpdatingField

        #region IgnoreCalc

        private bool IgnoreCalc { get; set; }

        #endregion

        #region Model Connections


        /// <summary>
        /// Clears the updating field flag so nested property-changed events run, as the dialog's
        /// own edit flows do (e.g. after a type change). MCP command use only.
        /// </summary>
        internal void Mcp_ClearUpdatingFieldFlag()
        {
            // Clears the flag outright, ignoring any nesting still in progress.
            IgnoreSave_UpdatingField = false;
        }

        /// <summary>
        /// Circuit wire make-up length in feet for the selected panels, or null when they disagree.
        /// MCP command use only.
        /// </summary>
        internal double? Mcp_CircuitMakeupFeet()
        {
            // Circuit mode 0 means the document default, with a fallback of 10, and any other mode
            // reads the panel's own dCircuitMakeup. The mode numbering differs from the feeder one
            // below.
            return Mcp_SameFeet(pli => pli.InfoPanelClassObject.GetInt("iCircuitMakeup") == 0
                ? InfoDoc.GetDouble("dCircuitMakeupLength", 10d)
                : pli.InfoPanelClassObject.GetDouble("dCircuitMakeup"));
        }

        /// <summary>
        /// Feeder wire make-up length in feet (feeder 1 or 2) for the selected panels, or null
        /// when they disagree. MCP command use only.
        /// </summary>
        internal double? Mcp_FeederMakeupFeet(int iFeeder)
        {
            // iFeeder 2 selects the keys iFeederMakeup2 and dFeederMakeup2. Any other number uses
            // the feeder 1 keys without a suffix.
            var suffix = iFeeder == 2 ? "2" : "";
            // Feeder mode 1 means the document default, with a fallback of 10, and any other mode
            // reads the panel's stored length.
            return Mcp_SameFeet(pli => pli.InfoPanelClassObject.GetInt("iFeederMakeup" + suffix) == 1
                ? InfoDoc.GetDouble("dFeederMakeupLength", 10d)
                : pli.InfoPanelClassObject.GetDouble("dFeederMakeup" + suffix));
        }

        /// <summary>
        /// Applies the given length function to the first selected panel and returns that value
        /// when every selected panel agrees with it. Returns null with no selection or on any
        /// disagreement.
        /// </summary>
        private double? Mcp_SameFeet(Func<PanelListItem, double> feet)
        {
            if (FirstSelectedPanelListItem == null) return null;
            var v = feet(FirstSelectedPanelListItem);
            // Values within 1e-9 of the first panel's count as equal. For example, 10.0 and
            // 10.0000000001 agree, but 10.0 and 10.01 give null.
            if (!SinglePanel && !SelectedPanels.All(x => Math.Abs(feet(x) - v) < 1e-9)) return null;
            return v;
        }

        /// <summary>
        /// Binds a panel input field to a user-supplied shared or project parameter, using the
        /// same FamilyOptions flow as the Element Info dialog's shared-parameter chooser.
        /// fieldKey: upstreamDescription | busAmps | mainDisconnectType | mainDisconnectTrip |
        /// mainDisconnectFrame | xfmrKva | xfmrKFactor | ocpTrip | ocpFrame | ocpTrip2 |
        /// ocpFrame2 | xfmrImpedance | xfmrXR | displayOneLine | igConductor | igConductor2.
        /// MCP command use only.
        /// </summary>
        internal void Mcp_SetSharedParamName(string fieldKey, string name)
        {
            // Clears the updating-field flag first, so the selected-item setters below run their
            // full chains.
            Mcp_ClearUpdatingFieldFlag();

            var fi = FirstSelectedFamilyInstance;
            // Looks the parameter up by name on the first selected panel. An empty Name means it
            // was not found, and the method throws before binding anything.
            var param = new DMSharedParameterClass(fi, name);
            if (string.IsNullOrEmpty(param.Name))
            {
                throw new ArgumentException("No shared or family parameter named '" + name +
                                            "' exists on this panel. Add the parameter to the panel family/project first, then bind the field to it.");
            }

            // Each case selects the use-parameter option on the field's combo box, stores the
            // holder, and saves the parameter's resolved Name through the field's save method. An
            // unknown key throws.
            switch (fieldKey)
            {
                case "upstreamDescription":
                    UpstreamDescSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    upstreamDescSharedParameterClassObject = param;
                    SaveField(UpstreamDescSharedParameterSave, param.Name);
                    break;
                case "busAmps":
                    BusAmpsSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    busAmpsSharedParameterClassObject = param;
                    SaveField(BusAmpsSharedParameterSave, param.Name);
                    break;
                case "mainDisconnectType":
                    MainDisconnectTypeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    mainDisconnectTypeSharedParameterClassObject = param;
                    SaveField(MainDisconnectTypeSharedParameterSave, param.Name);
                    break;
                case "mainDisconnectTrip":
                    MainDisconnectAmpsTripSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    mainDisconnectTripSharedParameterClassObject = param;
                    SaveField(MainDisconnectTripSharedParameterSave, param.Name);
                    break;
                case "mainDisconnectFrame":
                    MainDisconnectAmpsFrameSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    mainDisconnectFrameSharedParameterClassObject = param;
                    SaveField(MainDisconnectFrameSharedParameterSave, param.Name);
                    break;
                case "xfmrKva":
                    XFMRkVASelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    xfmrkVASharedParameterClassObject = param;
                    SaveField(XFMRkVASharedParameterSave, param.Name);
                    break;
                case "xfmrKFactor":
                    XFMRkFactorSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    xfmrkFactorSharedParameterClassObject = param;
                    SaveField(XFMRkFactorSharedParameterSave, param.Name);
                    break;
                case "ocpTrip":
                    OCPTripSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    ocpTripSharedParameterClassObject = param;
                    SaveField(OCPTripSharedParameterSave, param.Name);
                    break;
                case "ocpFrame":
                    OCPFrameSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    ocpFrameSharedParameterClassObject = param;
                    SaveField(OCPFrameSharedParameterSave, param.Name);
                    break;
                case "ocpTrip2":
                    OCPTrip2SelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    ocpTrip2SharedParameterClassObject = param;
                    SaveField(OCPTrip2SharedParameterSave, param.Name);
                    break;
                case "ocpFrame2":
                    OCPFrame2SelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    ocpFrame2SharedParameterClassObject = param;
                    SaveField(OCPFrame2SharedParameterSave, param.Name);
                    break;
                case "xfmrImpedance":
                    XFMRImpedanceSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    xfmrImpedanceSharedParameterClassObject = param;
                    SaveField(XFMRImpedanceSharedParameterSave, param.Name);
                    break;
                case "xfmrXR":
                    XFMRXRRatioSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    xfmrXRRatioSharedParameterClassObject = param;
                    SaveField(XFMRXRRatioSharedParameterSave, param.Name);
                    break;
                case "displayOneLine":
                    DisplayOneLineSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    displayOneLineSharedParameterClassObject = param;
                    SaveField(DisplayOneLineSharedParameterSave, param.Name);
                    break;
                case "igConductor":
                    IGSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    igSharedParameterClassObject = param;
                    SaveField(IGSharedParameterSave, param.Name);
                    break;
                case "igConductor2":
                    IG2SelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    ig2SharedParameterClassObject = param;
                    SaveField(IG2SharedParameterSave, param.Name);
                    break;
                default:
                    throw new ArgumentException("Unknown shared-parameter field '" + fieldKey + "'.");
            }
        }

        /// <summary>
        /// Resolves the per-panel shared/project parameter GUID bound to a panel input field into
        /// the parameter's current display name, or "" if the field has none. GUIDs cannot be
        /// passed around or compared by hand, so this is the way the MCP layer carries a binding.
        /// MCP command use only.
        /// </summary>
        internal string Mcp_GetSharedParamName(string fieldKey)
        {
            // With no selection, or for an unknown key, the result is an empty string.
            var pli = FirstSelectedPanelListItem;
            if (pli == null) return "";

            var info = pli.InfoPanelClassObject;
            string guid;
            switch (fieldKey)
            {
                case "upstreamDescription":
                    guid = info.GetString(PanelFields.sUpstreamDescription_SharedParameter);
                    break;
                case "busAmps":
                    guid = info.GetString(PanelFields.sBusAmps_SharedParameter);
                    break;
                case "mainDisconnectType":
                    guid = info.GetString(PanelFields.sMainDisconnectType_SharedParameter);
                    break;
                case "mainDisconnectTrip":
                    guid = info.GetString(PanelFields.sSizeMainBreakerTrip_SharedParameter);
                    break;
                case "mainDisconnectFrame":
                    guid = info.GetString(PanelFields.sSizeMainBreakerFrame_SharedParameter);
                    break;
                case "xfmrKva":
                    guid = info.GetString(PanelFields.sXFMRkVA_SharedParameter);
                    break;
                case "xfmrKFactor":
                    guid = info.GetString(PanelFields.sXFMRkFactor_SharedParameter);
                    break;
                case "ocpTrip":
                    guid = info.GetString(PanelFields.sSizeOCP_SharedParameter);
                    break;
                case "ocpFrame":
                    guid = info.GetString(PanelFields.sSizeFrame_SharedParameter);
                    break;
                case "ocpTrip2":
                    guid = info.GetString(PanelFields.sSizeOCP_SharedParameter2);
                    break;
                case "ocpFrame2":
                    guid = info.GetString(PanelFields.sSizeFrame_SharedParameter2);
                    break;
                case "xfmrImpedance":
                    guid = info.GetString(PanelFields.sXFMRImpedance_SharedParameter);
                    break;
                case "xfmrXR":
                    guid = info.GetString(PanelFields.sXFMRXRRatio_SharedParameter);
                    break;
                case "displayOneLine":
                    guid = info.GetString(PanelFields.sDisplayOneLine_SharedParameter);
                    break;
                case "igConductor":
                    guid = info.GetString(PanelFields.sIG_SharedParameter);
                    break;
                case "igConductor2":
                    guid = info.GetString(PanelFields.sIG2_SharedParameter);
                    break;
                default:
                    return "";
            }

            // An empty stored value means the field is not bound.
            if (string.IsNullOrEmpty(guid)) return "";
            try
            {
                // Resolves the stored value to the parameter's current name. The raw stored value
                // is returned when no name is found or when the lookup throws.
                var param = new DMSharedParameterClass(FirstSelectedFamilyInstance, guid);
                return string.IsNullOrEmpty(param.Name) ? guid : param.Name;
            }
            catch
            {
                return guid;
            }
        }
        #endregion Model Connections
    }
}
