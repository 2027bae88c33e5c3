/*
 * Handles the family editor's selection changes, its device-type picker, and the
 * circuit-description, load and isolated-ground fields for the family types chosen in the list.
 * SelectionChanged resets the per-selection state and raises a refresh for all bindings. The
 * item-source getters then read each selected type's stored values, turn any disagreement into the
 * Varies marker, and set the bound selections while IgnoreSave_UpdatingField is raised. Setters
 * pass edits to SaveField along with a save method that writes the family info and calls
 * SaveDuringTransaction. The InitValue methods register each type's starting value with that save
 * method. Device type is stored once per family as 1, 2, 4, 8 or 16, and the is... properties
 * derive field visibility from it.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Autodesk.Revit.UI;


namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        /// <summary>
        /// Reports whether a field is in shared-parameter mode, judged only by the first selected
        /// type, so a mixed selection answers for that one type alone. With no selection, or a key
        /// not listed in the switch, the result is false.
        /// </summary>
        internal bool Mcp_IsSharedParamMode(string fieldKey)
        {
            var pli = FirstSelectedPanelListItem;
            if (pli == null) return false;
            // Every per-type flag below is read at this index, so the answer belongs to the first
            // selected type and not to the whole selection.
            int ixType = pli.ixFamilyType;
            switch (fieldKey)
            {
                case "circuitDescription":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iCircuitDescription_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                // These two keys share the single device_iIG field. Its shared-parameter mode is
                // the value iIG_SharedParameter rather than the iSharedParameter_UseParameter used
                // by the other keys, so the two cases stay in step by construction.
                case "isolatedGround":
                case "igConductor":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.device_iIG)
                        == FamilyOptions.iIG_SharedParameter;
                // Like the isolated-ground field, show-on-one-line has its own mode constant.
                // Comparing it against iSharedParameter_UseParameter would give a different
                // answer.
                case "showOnOneLine":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iShowOnOneLine)
                        == FamilyOptions.iShowOnOneLine_SharedParameter;
                case "fla":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iFLA_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "mca":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iMCA_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "mocp":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iMOCP_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "ocpTrip":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iEqu_breakerSize_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "conductor":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iEqu_wireSize_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "upstreamDescription":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iDE_upstreamDescription_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "upstreamPrefix":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iDE_upstreamPrefix_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "upstreamSuffix":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iDE_upstreamSuffix_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "busAmps":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iPanel_BusAmps_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "mainDisconnectType":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "mainDisconnectTrip":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "mainDisconnectFrame":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "transformerKva":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "transformerKFactor":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "transformerImpedance":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
                case "transformerXr":
                    return infoFamily.GetInt(ixType, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter)
                        == FamilyOptions.iSharedParameter_UseParameter;
            }
            // Reached by any key the switch does not list, including null.
            return false;
        }

        /// <summary>
        /// Runs whenever the list selection changes. Nothing happens until the WPF view has loaded,
        /// so early selection events during construction are ignored.
        /// </summary>
        public void SelectionChanged()
        {
            if (!isAfterWPFLoaded) return;
            // The selected types have to be resolved first, because InitState_Load and the enable
            // checks below read SelectedFamilyTypes.
            SetSelectedFamilyType();

            //InitState_dict이 FamilyType을 키값으로 사용해서 오류가 너무 많이 발생하기 때문에 매번 초기화
            InitState_dict = new Dictionary<FamilyType, IDictionary<Action<PanelListItem, string>, string>>();
            // This must follow the new dictionary; otherwise the starting values would be recorded
            // into the map that was just discarded.
            InitState_Load();


            // Raises change events for every visibility and label property that depends on the
            // device type, so the view re-reads them for the new selection.
            DeviceTypeUpdateVisibility();

            // Copying settings is turned off only when every type in the list is selected.
            // Example: 4 of 4 selected gives false, 3 of 4 gives true.
            if (SelectedFamilyTypes.Count == FamilyTypeListItemSource.Count)
            {
                CopySettingsIsEnabled = false;
            }
            else
            {
                CopySettingsIsEnabled = true;
            }
            // The enabled state of renaming also depends on the selection, so the view is told to
            // read it again.
            RaisePropertyChanged("RenameTypeIsEnabled");

            // Every list source is cleared so that no items left over from the previous selection
            // are shown. These fields are not raised one by one because the empty-name
            // notification at the end covers them.
            oneLineGroup0ItemSource = null;
            oneLineGraphic0ItemSource = null;
            oneLineType0ItemSource = null;
            oneLineGroup1ItemSource = null;
            oneLineGraphic1ItemSource = null;
            oneLineType1ItemSource = null;
            oneLineGroup2ItemSource = null;
            oneLineGraphic2ItemSource = null;
            oneLineType2ItemSource = null;
            riserGroup0ItemSource = null;
            riserGraphic0ItemSource = null;
            riserType0ItemSource = null;
            riserGroup1ItemSource = null;
            riserGraphic1ItemSource = null;
            riserType1ItemSource = null;
            riserGroup2ItemSource = null;
            riserGraphic2ItemSource = null;
            riserType2ItemSource = null;
            ocpGraphicItemSource = null;
            ocpTypeItemSource = null;
            feederIdGraphicItemSource = null;
            feederIdTypeItemSource = null;
            downstreamOcpGraphicItemSource = null;
            downstreamOcpTypeItemSource = null;

            // The disconnect type list is cleared here too, together with the graphics lists.
            disconnectTypeItemSource = null;

            //Shared Parameter 개체 초기화            
            circuitDescriptionSharedParameterClassObject = new DMSharedParameterClass();
            // Each shared-parameter holder is replaced with an empty instance, so a parameter
            // chosen for the old selection does not carry over into the display or a later save.
            // The circuit-description holder is reset the same way just above.
            flaSharedParameterClassObject = new DMSharedParameterClass();
            mcaSharedParameterClassObject = new DMSharedParameterClass();
            mocpSharedParameterClassObject = new DMSharedParameterClass();
            ocpTripSharedParameterClassObject = new DMSharedParameterClass();
            conductorSharedParameterClassObject = new DMSharedParameterClass();
            upstreamDescriptionSharedParameterClassObject = new DMSharedParameterClass();
            busAmpsSharedParameterClassObject = new DMSharedParameterClass();
            upstreamPrefixSharedParameterClassObject = new DMSharedParameterClass();
            upstreamSuffixSharedParameterClassObject = new DMSharedParameterClass();
            disconnectTypeSharedParameterClassObject = new DMSharedParameterClass();
            disconnectTripSharedParameterClassObject = new DMSharedParameterClass();
            disconnectFrameSharedParameterClassObject = new DMSharedParameterClass();
            kvaSharedParameterClassObject = new DMSharedParameterClass();
            kfactorSharedParameterClassObject = new DMSharedParameterClass();
            impedanceSharedParameterClassObject = new DMSharedParameterClass();
            xrSharedParameterClassObject = new DMSharedParameterClass();
            isolatedGroundSharedParameterClassObject = new DMSharedParameterClass();
            igConductorSharedParameterClassObject = new DMSharedParameterClass();
            showOnSingleLineSharedParameterClassObject = new DMSharedParameterClass();

            // An empty property name is the INotifyPropertyChanged convention for all properties,
            // so every binding re-reads its getter after the resets above.
            RaisePropertyChanged(string.Empty);

        }


        ///<summary>family type List 초기화 구분선</summary>
        ObservableCollection<PanelListItem> familyTypeListItemSource
        {
            // This is the backing store behind the read-only public FamilyTypeListItemSource.
            get; set;
        }
        /// <summary>
        /// Gives the view the list of family types but not the setter, so only code inside this
        /// class can replace the collection.
        /// </summary>
        public ObservableCollection<PanelListItem> FamilyTypeListItemSource
        {
            get
            {
                return familyTypeListItemSource;
            }
        }


        ///<summary>Device Type ComboBox 초기화 구분선</summary>

        public List<string> DeviceTypeItemSource
        {
            // The getter also sets DeviceTypeSelectedItem from the stored device type, so binding
            // to this list is what fills in the current choice.
            get
            {
                // With nothing selected the getter returns null, while
                // CircuitDescriptionItemSource returns an empty list in the same case.
                if (SelectedFamilyTypes.Count == 0)
                {
                    return null;
                }
                else
                {
                    // The flag is raised around the assignment below so that code which checks it,
                    // such as UpdateSingleLineDiagramList and the focus setter, skips its work
                    // during this refresh.
                    IgnoreSave_UpdatingField = true;
                    // The order of this list is the order the ComboBox shows. GetDeviceType maps
                    // these same five strings to 1, 2, 4, 8 and 16.
                    List<string> deviceTypeItemSource = new List<string>() { sDevice_otherBranchCircuit, sDevice_equipment, 
                        sDevice_otherDistributionEquipment, sDevice_panel, sDevice_xfmr};
                    // This runs the full setter, including SaveField and the list reloads, while
                    // the flag is set.
                    DeviceTypeSelectedItem = GetDeviceTypeFromInfo();                    
                    // The flag must be lowered before returning, or later user edits would still
                    // be skipped.
                    IgnoreSave_UpdatingField = false;
                    return deviceTypeItemSource;
                }
            }
        }

        /// <summary>
        /// The setter writes the choice and then refreshes everything that depends on device type.
        /// Visibility comes first so the labels and lists are re-read against the new type.
        /// </summary>
        public string DeviceTypeSelectedItem
        {
            get
            {
                return deviceTypeSelectedItem;
            }
            set
            {
                deviceTypeSelectedItem = value;
                // DeviceTypeSave ignores the per-type argument and writes the value once for the
                // whole family.
                SaveField(DeviceTypeSave, value);
                RaisePropertyChanged("DeviceTypeSelectedItem");
                DeviceTypeUpdateVisibility();
                // This returns early while IgnoreSave_UpdatingField is set, but ReloadGraphicsList
                // below still clears and re-raises the same group lists.
                UpdateSingleLineDiagramList();
                UpdateGraphicsLabels();
                ReloadGraphicsList();
            }
        }

        /// <summary>
        /// Only the level-0 labels are raised here. DeviceTypeUpdateVisibility raises the two
        /// level-0 group labels as well.
        /// </summary>
        void UpdateGraphicsLabels()
        {
            RaisePropertyChanged("OneLineGroup0Label");
            RaisePropertyChanged("OneLineGraphic0Label");
            RaisePropertyChanged("OneLineType0Label");
            RaisePropertyChanged("RiserGroup0Label");
            RaisePropertyChanged("RiserGraphic0Label");
            RaisePropertyChanged("RiserType0Label");
        }
        /// <summary>
        /// Clears all eighteen one-line and riser group, graphic and type sources for levels 0 to
        /// 2, and raises a change for each one, so every ComboBox re-reads its getter.
        /// </summary>
        void ReloadGraphicsList()
        {
            oneLineGroup0ItemSource = null;
            oneLineGraphic0ItemSource = null;
            oneLineType0ItemSource = null;
            RaisePropertyChanged("OneLineGroup0ItemSource");
            RaisePropertyChanged("OneLineGraphic0ItemSource");
            RaisePropertyChanged("OneLineType0ItemSource");
            oneLineGroup1ItemSource = null;
            oneLineGraphic1ItemSource = null;
            oneLineType1ItemSource = null;
            RaisePropertyChanged("OneLineGroup1ItemSource");
            RaisePropertyChanged("OneLineGraphic1ItemSource");
            RaisePropertyChanged("OneLineType1ItemSource");
            oneLineGroup2ItemSource = null;
            oneLineGraphic2ItemSource = null;
            oneLineType2ItemSource = null;
            RaisePropertyChanged("OneLineGroup2ItemSource");
            RaisePropertyChanged("OneLineGraphic2ItemSource");
            RaisePropertyChanged("OneLineType2ItemSource");
            riserGroup0ItemSource = null;
            riserGraphic0ItemSource = null;
            riserType0ItemSource = null;
            RaisePropertyChanged("RiserGroup0ItemSource");
            RaisePropertyChanged("RiserGraphic0ItemSource");
            RaisePropertyChanged("RiserType0ItemSource");
            riserGroup1ItemSource = null;
            riserGraphic1ItemSource = null;
            riserType1ItemSource = null;
            RaisePropertyChanged("RiserGroup1ItemSource");
            RaisePropertyChanged("RiserGraphic1ItemSource");
            RaisePropertyChanged("RiserType1ItemSource");
            riserGroup2ItemSource = null;
            riserGraphic2ItemSource = null;
            riserType2ItemSource = null;
            RaisePropertyChanged("RiserGroup2ItemSource");
            RaisePropertyChanged("RiserGraphic2ItemSource");
            RaisePropertyChanged("RiserType2ItemSource");
        }

        /// <summary>
        /// Clears the group lists for one-line levels 0 to 2 and riser level 0. It then raises all
        /// six group sources, which includes riser levels 1 and 2 that were not cleared here.
        /// </summary>
        void UpdateSingleLineDiagramList()
        {
            // This is skipped while IgnoreSave_UpdatingField is set, for example while
            // DeviceTypeItemSource writes DeviceTypeSelectedItem.
            if (IgnoreSave_UpdatingField) return;

            var info = ElementInfo.GetFamilyInfo(model.doc.OwnerFamily);
            int iDeviceType = info.GetInt(ElementInfo.FamilyFields.iDeviceType);
            oneLineGroup0ItemSource = null;
            riserGroup0ItemSource = null;

            oneLineGroup1ItemSource = null;
            oneLineGroup2ItemSource = null;

            RaisePropertyChanged("OneLineGroup0ItemSource");
            RaisePropertyChanged("OneLineGroup1ItemSource");
            RaisePropertyChanged("OneLineGroup2ItemSource");

            RaisePropertyChanged("RiserGroup0ItemSource");
            RaisePropertyChanged("RiserGroup1ItemSource");
            RaisePropertyChanged("RiserGroup2ItemSource");
        }

        /// <summary>
        /// Raises change events only and stores nothing. The getters behind these names read the
        /// current device type, so this must run after the device type has changed.
        /// </summary>
        void DeviceTypeUpdateVisibility()
        {
            RaisePropertyChanged("CircuitDescriptionIsVisible");
            RaisePropertyChanged("LoadIsVisible");
            RaisePropertyChanged("IsolatedGroundIsVisible");
            RaisePropertyChanged("OcpGraphicLabel");
            RaisePropertyChanged("OcpTypeLabel");
            RaisePropertyChanged("FlaIsVisible");
            RaisePropertyChanged("McaIsVisible");
            RaisePropertyChanged("MocpIsVisible");
            RaisePropertyChanged("OcpTripIsVisible");
            RaisePropertyChanged("ConductorIsVisible");
            RaisePropertyChanged("MotorMultiplierIsVisible");
            RaisePropertyChanged("MotorXRIsVisible");
            RaisePropertyChanged("UpstreamDescriptionIsVisible");
            RaisePropertyChanged("UpstreamPrefixIsVisible");
            RaisePropertyChanged("UpstreamSuffixIsVisible");
            RaisePropertyChanged("NeutralIsVisible");
            RaisePropertyChanged("GroundIsVisible");
            RaisePropertyChanged("IgConductorIsVisible");
            RaisePropertyChanged("OneLineGroup0Label");
            RaisePropertyChanged("OneLineGraphic0IsVisible");
            RaisePropertyChanged("OneLineType0IsVisible");
            RaisePropertyChanged("OneLineGroup1IsVisible");
            RaisePropertyChanged("OneLineGraphic1IsVisible");
            RaisePropertyChanged("OneLineType1IsVisible");
            RaisePropertyChanged("OneLineGroup2IsVisible");
            RaisePropertyChanged("OneLineGraphic2IsVisible");
            RaisePropertyChanged("OneLineType2IsVisible");
            RaisePropertyChanged("RiserGroup0Label");
            RaisePropertyChanged("RiserGraphic0IsVisible");
            RaisePropertyChanged("RiserType0IsVisible");
            RaisePropertyChanged("RiserGroup1IsVisible");
            RaisePropertyChanged("RiserGraphic1IsVisible");
            RaisePropertyChanged("RiserType1IsVisible");
            RaisePropertyChanged("RiserGroup2IsVisible");
            RaisePropertyChanged("RiserGraphic2IsVisible");
            RaisePropertyChanged("RiserType2IsVisible");
            RaisePropertyChanged("DownstreamOcpGroupIsVisible");
            RaisePropertyChanged("DownstreamOcpGraphicIsVisible");
            RaisePropertyChanged("DownstreamOcpTypeIsVisible");
            RaisePropertyChanged("BusAmpsIsVisible");
            RaisePropertyChanged("DisconnectTypeIsVisible");
            RaisePropertyChanged("DisconnectTripIsVisible");
            RaisePropertyChanged("DisconnectFrameIsVisible");
            RaisePropertyChanged("KvaIsVisible");
            RaisePropertyChanged("KfactorIsVisible");
            RaisePropertyChanged("ImpedanceIsVisible");
            RaisePropertyChanged("XrIsVisible");
            RaisePropertyChanged("IsolatedGroundSharedParameterIsVisible");
        }

        /// <summary>
        /// True for stored device type 1 or 2. This value drives CircuitDescriptionIsVisible,
        /// LoadIsVisible and IsolatedGroundIsVisible.
        /// </summary>
        bool isBrachCircuitDevice
        {
            get
            {
                // Device type is read at family level with no type index, so every type in the
                // family shares one value.
                int deviceType = infoFamily.GetInt(ElementInfo.FamilyFields.iDeviceType);
                if (deviceType == 1 || deviceType == 2) return true;
                return false;
            }
        }

        /// <summary>
        /// True only for device type 2, which is a subset of the values matched by
        /// isBrachCircuitDevice.
        /// </summary>
        bool isBrachCircuitEquipment
        {
            get
            {
                int deviceType = infoFamily.GetInt(ElementInfo.FamilyFields.iDeviceType);
                if (deviceType == 2) return true;
                return false;
            }
        }

        /// <summary>
        /// True for device types 4, 8 and 16. Panel (8) and transformer (16) are therefore also
        /// distribution equipment.
        /// </summary>
        bool isDistributionEquipment
        {
            get
            {
                int deviceType = infoFamily.GetInt(ElementInfo.FamilyFields.iDeviceType);
                if (deviceType == 4) return true;
                if (deviceType == 8) return true;
                if (deviceType == 16) return true;
                return false;
            }
        }

        bool isPanel
        {
            get
            {
                int deviceType = infoFamily.GetInt(ElementInfo.FamilyFields.iDeviceType);
                if (deviceType == 8) return true;
                return false;
            }
        }

        bool isTransformer
        {
            get
            {
                int deviceType = infoFamily.GetInt(ElementInfo.FamilyFields.iDeviceType);
                if (deviceType == 16) return true;
                return false;
            }
        }


        /// <summary>
        /// Turns the stored device type into the ComboBox string, so it is the inverse of
        /// GetDeviceType for 1, 2, 4, 8 and 16.
        /// </summary>
        string GetDeviceTypeFromInfo()
        {
            int deviceType = infoFamily.GetInt(ElementInfo.FamilyFields.iDeviceType);
            switch (deviceType)
            {
                case 1:
                    return sDevice_otherBranchCircuit;
                case 2:
                    return sDevice_equipment;
                case 4:
                    return sDevice_otherDistributionEquipment;
                case 8:
                    return sDevice_panel;
                case 16:
                    return sDevice_xfmr;
                // Sums of the flag values from 3 to 15, and any other number through the default
                // below, all show as the branch-circuit choice. Example: a stored 6 displays as
                // sDevice_otherBranchCircuit, and saving that choice writes 1.
                case 3:
                case 5:
                case 6:
                case 7:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    return sDevice_otherBranchCircuit;
            }
            return sDevice_otherBranchCircuit;
        }

        /// <summary>
        /// Turns a ComboBox string into the stored number. An unknown string, or null, becomes 1,
        /// the same fallback used by GetDeviceTypeFromInfo.
        /// </summary>
        int GetDeviceType(string sDeviceType)
        {
            switch (sDeviceType)
            {
                case sDevice_otherBranchCircuit:
                    return 1;
                case sDevice_equipment:
                    return 2;
                case sDevice_otherDistributionEquipment:
                    return 4;
                case sDevice_panel:
                    return 8;
                case sDevice_xfmr:
                    return 16;
            }
            return 1;
        }

        /// <summary>
        /// Registers the current device-type string in InitState_dict, paired with DeviceTypeSave
        /// and keyed by this item's family type.
        /// </summary>
        void DeviceTypeInitValue(PanelListItem pli)
        {
            string deviceTypeStr = GetDeviceTypeFromInfo();
            InitFamilyTypeState_Add(pli.type, DeviceTypeSave, deviceTypeStr);
        }

        

        /// <summary>
        /// The value is written to the family info of model.doc.OwnerFamily and not to pli's type,
        /// so one save applies to all types.
        /// </summary>
        void DeviceTypeSave(PanelListItem pli, string value)
        {
            //deviceType이 변경되어도 circuit desciption의 값은 업데이트하지 않는다
            DMElementInfo info = ElementInfo.GetFamilyInfo(model.doc.OwnerFamily);
            // Example: saving sDevice_xfmr stores 16, and isTransformer and
            // isDistributionEquipment then read true.
            int iDeviceType = GetDeviceType(value);
            info.SetInt(ElementInfo.FamilyFields.iDeviceType, iDeviceType);
            info.SaveDuringTransaction();
            // Like every save method in this file, it sets infoFamily to null after saving.
            infoFamily = null;
        }


        ///circuitDescription Label 초기화 구분선

        public bool CircuitDescriptionIsVisible
        {
            get
            {
                // The circuit description is shown only for device types 1 and 2.
                return isBrachCircuitDevice;
            }
        }
        /// <summary>
        /// A plain auto-property with no change event of its own. The selected-item setter raises
        /// the event by hand after setting it.
        /// </summary>
        public bool CircuitDescriptionTextIsEnabled { get; set; }
        bool circuitDescriptionTextIsFocused { get; set; }
        public bool CircuitDescriptionTextIsFocused
        {
            get
            {
                return circuitDescriptionTextIsFocused;
            }
            // When the value equals the current state, it is first flipped to the opposite value
            // and raised, so the bound focus sees a real change and takes focus again. It is then
            // set back to the requested value and raised once more.
            set//내가 직접 이렇게 세팅해줘야지 blink가 더 이상 일어나지 않음
            {
                // No change is raised while the flag is set, so list refreshes do not move the
                // focus.
                if (IgnoreSave_UpdatingField) return;
                if (circuitDescriptionTextIsFocused == value)
                {
                    circuitDescriptionTextIsFocused = !value;
                    RaisePropertyChanged("CircuitDescriptionTextIsFocused");
                }
                circuitDescriptionTextIsFocused = value;
                RaisePropertyChanged("CircuitDescriptionTextIsFocused");
            }
        }
        public bool CircuitDescriptionComboBoxIsEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Turns the per-type mode flag into the pulldown string. Any flag other than use-parameter
        /// reads as standard input.
        /// </summary>
        string GetCircuitDescriprtionPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iCircuitDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            return FamilyOptions.sSharedParameter_StandardInput;
        }
        /// <summary>
        /// Reads the stored description. When it is empty, the document title with ".rfa" removed
        /// is used instead, so "Receptacle.rfa" shows as "Receptacle".
        /// </summary>
        string GetCircuitDescriprtionFromInfo(PanelListItem pli)
        {
            string circuitDescriptionStr = infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sCircuitDescription);
            if (circuitDescriptionStr == "")
            {
                // Replace removes every ".rfa" in the title, not only one at the end.
                circuitDescriptionStr = model.doc.Title.Replace(".rfa", "");
            }
            return circuitDescriptionStr;
        }

        /// <summary>
        /// Building the option list also sets the selected mode, shows or hides the text and
        /// parameter controls, and loads the text or the shared parameter for the selection.
        /// </summary>
        public List<string> CircuitDescriptionItemSource
        {
            get
            {
                // When nothing is selected, an empty list is returned and none of the state below
                // changes.
                if (SelectedFamilyTypes.Count == 0) return new List<string>();
                IgnoreSave_UpdatingField = true;
                List<string> options = new List<string>() { 
                    FamilyOptions.sSharedParameter_StandardInput,
                    FamilyOptions.sSharedParameter_UseParameter,
                };

                string circuitDescriptionSelectedItems = GetCircuitDescriprtionPulldownItemFromInfo(FirstSelectedPanelListItem);
                // If any selected type's mode differs from the first type's mode, Varies is both
                // selected and added to the top of the options so the ComboBox can show it.
                if (!SelectedFamilyTypes.All(x => GetCircuitDescriprtionPulldownItemFromInfo(x) == circuitDescriptionSelectedItems))
                {
                    circuitDescriptionSelectedItems = EditMultiUtil.Varies;
                    options.Insert(0, EditMultiUtil.Varies);
                }
                // Assigning the selected item runs its setter, which calls SaveField and also sets
                // the visibility; the branches below then set visibility again for each case.
                CircuitDescriptionSelectedItem = circuitDescriptionSelectedItems;

                if (circuitDescriptionSelectedItems == EditMultiUtil.Varies)
                {
                    CircuitDescriptionSelectedItem = EditMultiUtil.Varies;
                    CircuitDescriptionTextIsVisible = false;
                    CircuitDescriptionSharedParameterIsVisible = false;
                }
                // The Varies branch above and these mode branches cannot both match, because each
                // one compares the same string against a different constant.
                if (circuitDescriptionSelectedItems == FamilyOptions.sSharedParameter_StandardInput)
                {
                    CircuitDescriptionTextIsVisible = true;
                    CircuitDescriptionSharedParameterIsVisible = false;
                    string circuitDescription = GetCircuitDescriprtionFromInfo(FirstSelectedPanelListItem);
                    // The descriptions are compared after the title fallback, so two types with
                    // empty stored text in the same document count as equal.
                    if (!SelectedFamilyTypes.All(x => GetCircuitDescriprtionFromInfo(x) == circuitDescription))
                    {
                        //CircuitDescription TextBox  Varies 표시
                        circuitDescription = EditMultiUtil.Varies;
                    }
                    // The setter also calls SaveField with this text, including Varies when the
                    // selected types differ.
                    CircuitDescriptionText = circuitDescription;
                }
                if (circuitDescriptionSelectedItems == FamilyOptions.sSharedParameter_UseParameter)
                {
                    CircuitDescriptionTextIsVisible = false;
                    CircuitDescriptionSharedParameterIsVisible = true;

                    // This branch reads through each item's InfoFamilyClassObject instead of
                    // infoFamily when it compares the saved parameter strings.
                    string circuitDescription_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sCircuitDescription_SharedParameter);
                    if (SelectedFamilyTypes.All(x => x.InfoFamilyClassObject.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sCircuitDescription_SharedParameter) == circuitDescription_SharedParameter))
                    {
                        // When all types hold the same saved string, a holder is built from the
                        // document, that string and every selected FamilyType, so its display
                        // reflects the parameter across the whole selection.
                        DMSharedParameterClass.ParameterClass param = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> typeList = SelectedFamilyTypes.Select(x => x.type).ToList();
                        param.doc = model.doc;
                        param.savedSharedParameterString = circuitDescription_SharedParameter;
                        param.typeList = typeList;

                        circuitDescriptionSharedParameterClassObject = new DMSharedParameterClass(param);
                        RaisePropertyChanged("CircuitDescriptionSharedParameterText");

                    }
                    else
                    {
                        // When the saved strings differ, a holder named Varies with its value set
                        // to varies is shown instead of any one type's parameter.
                        DMSharedParameterClass shrP = new DMSharedParameterClass();
                        shrP.Name = EditMultiUtil.Varies;
                        shrP.SetValueToVaries();
                        circuitDescriptionSharedParameterClassObject = shrP;
                        RaisePropertyChanged("CircuitDescriptionSharedParameterText");
                    }
                }
                // This resets the flag that was set at the start of the getter; the early return
                // for an empty selection never set it.
                IgnoreSave_UpdatingField = false;
                return options;
            }
        }

        string circuitDescriptionText { get; set; }
        public string CircuitDescriptionText
        {
            get
            {
                return circuitDescriptionText;
            }
            set
            {
                circuitDescriptionText = value;
                // Every assignment, including those made by CircuitDescriptionItemSource, is
                // passed to SaveField with CircuitDescriptionTextSave.
                SaveField(CircuitDescriptionTextSave, value);
                RaisePropertyChanged("CircuitDescriptionText");
            }
        }

        string circuitDescriptionSelectedItem { get; set; }
        public string CircuitDescriptionSelectedItem
        {
            get
            {
                return circuitDescriptionSelectedItem;
            }
            set
            {
                circuitDescriptionSelectedItem = value;
                // Saving comes before the visibility changes, so CircuitDescriptionSave sees the
                // raw value, including Varies.
                SaveField(CircuitDescriptionSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    CircuitDescriptionTextIsVisible = false;
                    CircuitDescriptionSharedParameterIsVisible = true;
                }
                else if (value == FamilyOptions.sSharedParameter_StandardInput)
                {
                    CircuitDescriptionTextIsVisible = true;
                    CircuitDescriptionSharedParameterIsVisible = false;
                    // When the mode is switched to standard input, the text box is enabled and
                    // focused; the focus setter forces a fresh focus even if it was already true.
                    CircuitDescriptionTextIsEnabled = true;
                    RaisePropertyChanged("CircuitDescriptionTextIsEnabled");
                    CircuitDescriptionTextIsFocused = true;

                }
                else
                {
                    // Used for Varies or any value that is not one of the two modes. Both controls
                    // are hidden.
                    CircuitDescriptionTextIsVisible = false;
                    CircuitDescriptionSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("CircuitDescriptionSelectedItem");
            }
        }


        void CircuitDescriptionInitValue(PanelListItem pli)
        {
            // Despite the local's name, this holds the mode string, not the description text.
            string circuitDescriptionText = GetCircuitDescriprtionPulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, CircuitDescriptionSave, circuitDescriptionText);
        }
        /// <summary>
        /// The raw stored text is registered without the title fallback, so an empty description is
        /// recorded as empty.
        /// </summary>
        void CircuitDescriptionTextInitValue(PanelListItem pli)
        {
            string sCircuitDescriptionText = infoFamily.GetString(pli.ixFamilyType, ElementInfo.FamilyFields.sCircuitDescription);
            InitFamilyTypeState_Add(pli.type, CircuitDescriptionTextSave, sCircuitDescriptionText);
        }
        void CircuitDescriptionSave(PanelListItem pli, string value)
        {
            // A null value skips the save and writes nothing.
            if (value == null)
            {
                return;
            }

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iCircuitDescription_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                // Switching to use-parameter also clears the stored text, so a later return to
                // standard input shows the document-title fallback until new text is typed.
                infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sCircuitDescription, "");
            }
            else
            {
                // Any other non-null value writes the standard-input flag and leaves the stored
                // text unchanged.
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iCircuitDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            }
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        void CircuitDescriptionTextSave(PanelListItem pli, string value)
        {
            if (value == null)//onPropertyChange제한을 위한 초기화.
            {
                return;
            }
            // The value is stored as given; an empty string is shown as the document title by
            // GetCircuitDescriprtionFromInfo.
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sCircuitDescription, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }



        bool circuitDescriptionSharedParameterIsVisible { get; set; }
        public bool CircuitDescriptionSharedParameterIsVisible
        {
            get
            {
                return circuitDescriptionSharedParameterIsVisible;
            }
            set
            {
                circuitDescriptionSharedParameterIsVisible = value;
                RaisePropertyChanged("CircuitDescriptionSharedParameterIsVisible");
            }
        }

        /// <summary>
        /// This is the backing field for CircuitDescriptionTextIsVisible.
        /// </summary>
        bool circuitDescriptionextIsVisible { get; set; }
        public bool CircuitDescriptionTextIsVisible
        {
            get
            {
                return circuitDescriptionextIsVisible;
            }
            set
            {
                circuitDescriptionextIsVisible = value;
                RaisePropertyChanged("CircuitDescriptionTextIsVisible");
            }
        }

        /// <summary>
        /// Replaced in SelectionChanged, in the item-source getter and by the picker dialog.
        /// CircuitDescriptionSharedParameterSave reads it, so it must already hold the chosen
        /// parameter when SaveField runs.
        /// </summary>
        DMSharedParameterClass circuitDescriptionSharedParameterClassObject { get; set; }
        public string CircuitDescriptionSharedParameterText
        {
            get
            {
                // When there is no holder, the display is an empty string rather than a null.
                if (circuitDescriptionSharedParameterClassObject == null) return "";
                return circuitDescriptionSharedParameterClassObject.DialogDisplay;
            }
        }

        /// <summary>
        /// Uses the same SharedParameterButtonIsEnabled value as the other shared-parameter
        /// buttons.
        /// </summary>
        public bool CircuitDescriptionSharedParameterIsEnabled
        {
            get
            {
                return SharedParameterButtonIsEnabled;
            }
        }

        public ICommand CircuitDescriptionSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker with the current holder's name as the starting choice.
        /// This assumes the holder is not null, which SelectionChanged ensures by creating empty
        /// instances.
        /// </summary>
        public void CircuitDescriptionSharedParameter(object obj)
        {
            SelectSharedParamModel choice = new SelectSharedParamModel(model.doc, circuitDescriptionSharedParameterClassObject.Name);
            SelectSharedParamViewModel select_model = new SelectSharedParamViewModel(choice);
            SelectSharedParamView select_view = new SelectSharedParamView(select_model);
            bool? result = select_view.ShowDialog();
            // Only an explicit OK (true) applies the choice. Cancel or a closed window (false or
            // null) leaves the holder and the stored data as they were.
            if (result.GetValueOrDefault())
            {
                circuitDescriptionSharedParameterClassObject = choice.SelectedParameter;
                RaisePropertyChanged("CircuitDescriptionSharedParameterText");
                // The name is what SaveField receives, but the save method ignores its value and
                // writes the holder's SaveString instead.
                SaveField(CircuitDescriptionSharedParameterSave, circuitDescriptionSharedParameterClassObject.Name);
            }
        }

        void CircuitDescriptionSharedParameterSave(PanelListItem pli, string value)
        {
            // Writes the holder's SaveString, which CircuitDescriptionItemSource later compares
            // across types and passes back in as savedSharedParameterString.
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sCircuitDescription_SharedParameter, circuitDescriptionSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }


        ///<summary>Load Label 초기화 구분선</summary>

        public bool LoadIsVisible
        {
            get
            {
                // Load is shown for the same device types (1 and 2) as the circuit description.
                return isBrachCircuitDevice;
            }
        }
        public string LoadText
        {
            get
            {
                // With no selection the getter returns "0.0", while Mcp_LoadVA returns null.
                if (FirstSelectedPanelListItem == null) return "0.0";
                string sLoad = "";
                // The connected-load reads run inside a transaction named for this getter, which
                // is committed before the text is returned.
                using (Transaction trans = new Transaction(model.doc, "LoadText"))
                {
                    trans.Start();
                    sLoad = DMUtil.kvaToString(DistributionEquipment.GetConnectedLoad_Family(model.doc, FirstSelectedPanelListItem.type));
                    // Loads are compared as formatted strings, so values that differ only below
                    // the display precision count as the same. Mcp_LoadVA compares the raw numbers
                    // instead.
                    if (!SelectedFamilyTypes.All(x => DMUtil.kvaToString(DistributionEquipment.GetConnectedLoad_Family(model.doc, x.type)) == sLoad))
                    {
                        sLoad = EditMultiUtil.Varies;
                    }
                    trans.Commit();
                }
                return sLoad;
            }
        }

        /// <summary>Load (VA) 읽기전용 double; "Varies" 시 null</summary>
        internal double? Mcp_LoadVA()
        {
            // With no selection the result is null, the same result as a mixed selection.
            if (FirstSelectedPanelListItem == null) return null;
            using (Transaction trans = new Transaction(model.doc, "LoadVA"))
            {
                trans.Start();
                double dKva = DistributionEquipment.GetConnectedLoad_Family(model.doc, FirstSelectedPanelListItem.type);
                bool allSame = SelectedFamilyTypes.All(x =>
                    Math.Abs(DistributionEquipment.GetConnectedLoad_Family(model.doc, x.type) - dKva) < 1e-9);
                trans.Commit();
                if (!allSame) return null;
                // Turns kVA into VA and rounds to one decimal. Example: 1.23456 kVA becomes
                // 1234.56 and is returned as 1234.6.
                return Math.Round(dKva * 1000.0, 1);
            }
        }


        ///<summary>Isolated Ground Label 초기화 구분선</summary>
        public bool IsolatedGroundIsVisible
        {
            get
            {
                // Isolated ground is shown for the same device types (1 and 2) as load and circuit
                // description.
                return isBrachCircuitDevice;
            }
        }


        /// <summary>
        /// Turns device_iIG into a display string: the shared-parameter constant gives the
        /// use-parameter label, 1 gives "Yes", and any other value, including 0, gives "No".
        /// </summary>
        string GetIsolatedGroundFromInfo(PanelListItem pli)
        {
            int iIsolatedGroundState = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.device_iIG);
            if (iIsolatedGroundState == FamilyOptions.iIG_SharedParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (iIsolatedGroundState == 1)
            {
                return "Yes";
            }
            return "No";
        }
    }
}
