/*
 * Drives the feeder ID graphic, feeder ID type, FLA and MCA controls of the instance edit dialog,
 * for one or more selected panel items. Each group follows one pattern. An item list is built
 * lazily from every selected device, and any disagreement among them collapses into the Varies
 * entry. Setting a selected item pushes the value through SaveField to a per-item save method,
 * which writes instance fields and calls SaveDuringTransaction. The graphic choice drives the type
 * list: building or changing the graphic clears feederIdTypeItemSource, so the type list is
 * rebuilt from the new graphic. The InitValue methods register each item's starting value with
 * InitPanelState_Add, paired with the matching save method.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public partial class EditInstanceViewModel : ViewModelBase
    {
        #region FeederIdGraphics
        /// <summary>
        /// Raises change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool FeederIdGraphicsIsEnabled
        {
            get { return feederIdGraphicsIsEnabled; }
            set
            {
                feederIdGraphicsIsEnabled = value;
                RaisePropertyChanged("FeederIdGraphicsIsEnabled");
            }
        }

        /// <summary>
        /// Cache behind FeederIdGraphicsItemSource; a null value means the next read rebuilds it
        /// through GetFeederIdGraphicsItemSource.
        /// </summary>
        private List<string> feederIdGraphicsItemSource { get; set; }
        public List<string> FeederIdGraphicsItemSource
        {
            get
            {
                if (feederIdGraphicsItemSource == null)
                {
                    feederIdGraphicsItemSource = GetFeederIdGraphicsItemSource();
                }
                return feederIdGraphicsItemSource;
            }
        }


        /// <summary>
        /// Derives the graphic list and also sets the feeder group list, the selected group, the
        /// selected graphic and the type list's state, so one read refreshes the whole feeder ID
        /// area. The using block disposes the SuspendFieldSave scope on both return paths.
        /// </summary>
        private List<string> GetFeederIdGraphicsItemSource()
        {
            using (SaveSuspension pSuspendFieldSave = SuspendFieldSave())
            {
                // Makes the cache non-null at once, so a read of FeederIdGraphicsItemSource while
                // this runs returns this list instead of starting another build; the getter then
                // replaces it with the returned list.
                feederIdGraphicsItemSource = new List<string>();

                //  Determine whether the graphic (Feeder ID family) is set to display "Varies"
                string familyDefault = GetFeederIdGraphicsDefault(FirstSelectedPanelListItem);

                // If any selected device's default differs from the first one's, the default entry
                // becomes the Varies marker. For example, two devices whose families give
                // different defaults show the default as Varies.
                if (!SelectedDevices.All(x => GetFeederIdGraphicsDefault(x) == familyDefault))
                {
                    familyDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                }

                int iFeederIdFamily = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.FeederIdFieldName.iFamily);
                string sFeederIdFamily = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.FeederIdFieldName.sFamily);

                bool SelectedIsCustom = (iFeederIdFamily == OneLineDiagram.FeederIdFieldValue.iCustom);

                // True when the devices do not share one graphic mode, or when the first is custom
                // and the devices point to different family files. For example, custom with file A
                // plus custom with file B gives true, and default mode plus custom gives true from
                // the first clause alone.
                bool FeederIdGraphicHasVaried_or_CustomGraphic =
                    !SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.FeederIdFieldName.iFamily) == iFeederIdFamily) ||
                    (SelectedIsCustom && !SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.FeederIdFieldName.sFamily) == sFeederIdFamily));

                string feederGroupNameFor_sFeederIdFamily = null;
                // Only a uniform custom selection whose file is not the None file, and which the
                // model places in no group, is given the custom group name for
                // BuildFeederGroupItemSource.
                if (!FeederIdGraphicHasVaried_or_CustomGraphic && 
                    SelectedIsCustom &&
                    sFeederIdFamily != OneLineDiagram.FeederGraphics.NoneFile &&
                    model.FeederIdGroupNameForFamily(sFeederIdFamily) == null)
                {
                    feederGroupNameFor_sFeederIdFamily = sCustomFeederGroup;
                }

                // The group list is rebuilt and announced before the selected group is computed
                // from the same inputs. The group box is then enabled in every case.
                feederIdGroupItemSource = BuildFeederGroupItemSource(FeederIdGroupSet, familyDefault, FeederIdGraphicHasVaried_or_CustomGraphic, feederGroupNameFor_sFeederIdFamily);
                RaisePropertyChanged("FeederIdGroupItemSource");

                feederIdGroupSelectedItem = GetFeederGroupSelectedItem(FeederIdGroupSet, SelectedIsCustom, sFeederIdFamily, familyDefault, FeederIdGraphicHasVaried_or_CustomGraphic);
                RaisePropertyChanged("FeederIdGroupSelectedItem");
                FeederIdGroupIsEnabled = true;

                // For a non-custom selection or a fixed group, graphic and type collapse to the
                // group entry itself. Both lists hold only that string, it is selected in both,
                // both boxes are disabled, and that single entry is returned.
                if (!SelectedIsCustom || IsFixedFeederGroup(FeederIdGroupSet, feederIdGroupSelectedItem))
                {
                    var retlist = new List<string>() { feederIdGroupSelectedItem };

                    feederIdGraphicsSelectedItem = feederIdGroupSelectedItem;
                    RaisePropertyChanged("FeederIdGraphicsSelectedItem");
                    FeederIdGraphicsIsEnabled = false;

                    feederIdTypeItemSource = new List<string>() { feederIdGroupSelectedItem };
                    RaisePropertyChanged("FeederIdTypeItemSource");
                    feederIdTypeSelectedItem = feederIdGroupSelectedItem;
                    RaisePropertyChanged("FeederIdTypeSelectedItem");
                    FeederIdTypeIsEnabled = false;

                    return retlist;
                }

                // Registers the file with the model first, so the label lookup below finds its
                // key; the same check-then-add precedes the other map lookups here.
                if (!model.feederIdFamilyToLabel.ContainsKey(sFeederIdFamily))
                {
                    model.AddToFeederIdGraphics(sFeederIdFamily);
                }

                string labelForFeederIdFamily = model.feederIdFamilyToLabel[sFeederIdFamily];

                List<string> retval;
                // The custom group offers only the current family's own label. Any other group
                // offers the names of every graphic the model lists for it.
                retval =
                    feederIdGroupSelectedItem == sCustomFeederGroup
                    ? new List<string>() { labelForFeederIdFamily }
                    : model.FeederIdGraphicsInGroup(feederIdGroupSelectedItem).Select(x => x.Name).ToList();

                // If the current label is not on offer, the first entry is selected instead, or an
                // empty string when the group has no graphics.
                if (!retval.Contains(labelForFeederIdFamily))
                {
                    labelForFeederIdFamily = retval.FirstOrDefault() ?? "";
                }

                FeederIdGraphicsIsEnabled = true;
                feederIdGraphicsSelectedItem = labelForFeederIdFamily;
                RaisePropertyChanged("FeederIdGraphicsSelectedItem");

                // Clearing the type cache and raising the notice makes the next read of
                // FeederIdTypeItemSource rebuild it from the graphic just chosen.
                feederIdTypeItemSource = null;
                RaisePropertyChanged("FeederIdTypeItemSource");

                return retval;
            }
        }

        public string FeederIdGraphicsSelectedItem
        {
            get { return feederIdGraphicsSelectedItem; }
            set { SetFeederIdGraphicsSelectedItem(value); }
        }
        /// <summary>
        /// Stores the graphic and saves it for each item through FeederIdGraphicsSave, then brings
        /// the type list and the one-line diagram in line with it.
        /// </summary>
        private void SetFeederIdGraphicsSelectedItem(string value)
        {
            feederIdGraphicsSelectedItem = value;
            SaveField(FeederIdGraphicsSave, value);
            RaisePropertyChanged("FeederIdGraphicsSelectedItem");

            // A Varies or default graphic has no types of its own. The type list holds only that
            // value, selected and disabled, and the method returns before the family check below.
            if (IsVaries(value) || IsDefault(value))
            {
                feederIdTypeItemSource = new List<string>() { value };
                RaisePropertyChanged("FeederIdTypeItemSource");

                feederIdTypeSelectedItem = value;
                RaisePropertyChanged("FeederIdTypeSelectedItem");

                FeederIdTypeIsEnabled = false;

                UpdateOneLine();
                return;
            }

            // For a custom graphic the type list is cleared, so its getter rebuilds it from the
            // new family's types.
            feederIdTypeItemSource = null;
            RaisePropertyChanged("FeederIdTypeItemSource");

            FeederIdTypeSelectedItem = feederIdTypeItemSource == null ? "" : feederIdTypeItemSource[0];

            UpdateOneLine();

            // Makes sure the label maps to a family file, then checks that family in Doc with the
            // GENERAL call source.
            if (!model.feederIdFamilyLabelToFamily.ContainsKey(value)) { model.AddToFeederIdGraphics(value); }
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Doc, model.feederIdFamilyLabelToFamily[value], OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);

        }
        /// <summary>
        /// Registers each item's starting graphic. A custom item starts with its file's label; any
        /// other item starts with the family default marker.
        /// </summary>
        private void FeederIdGraphicsInitValue(PanelListItem pli)
        {
            string familyDefault = DMFamily.FamilyDefault("Does not matter");

            int iFamily = pli.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.FeederIdFieldName.iFamily);

            if (iFamily == OneLineDiagram.FeederIdFieldValue.iCustom)
            {
                string sFamily = pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.FeederIdFieldName.sFamily);

                if (!model.feederIdFamilyToLabel.ContainsKey(sFamily)) 
                {
                    model.AddToFeederIdGraphics(sFamily);
                }
                familyDefault = model.feederIdFamilyToLabel[sFamily];
            }

            InitPanelState_Add(pli.fi, FeederIdGraphicsSave, familyDefault);
        }
        /// <summary>
        /// The default marker writes iDefault with an empty sFamily. Any other label writes iCustom
        /// with the file mapped from that label. Both fields are written on every call, so
        /// switching back to default clears the stored file.
        /// </summary>
        private void FeederIdGraphicsSave(PanelListItem pli, string value)
        {
            var oInfo = pli.InfoFamilyInstanceClassObject.Info;

            int iFeederIdFamily = OneLineDiagram.FeederIdFieldValue.iCustom;
            string sCustomFeederId = "";
            if (DMFamily.IsFamilyDefault(value))
            {
                iFeederIdFamily = OneLineDiagram.FeederIdFieldValue.iDefault;
            }
            else
            {
                if (!model.feederIdFamilyLabelToFamily.ContainsKey(value))
                {
                    model.AddToFeederIdGraphics(value);
                }
                sCustomFeederId = model.feederIdFamilyLabelToFamily[value];
            }
            pli.InfoFamilyInstanceClassObject.SetInt(OneLineDiagram.FeederIdFieldName.iFamily, iFeederIdFamily);
            pli.InfoFamilyInstanceClassObject.SetString(OneLineDiagram.FeederIdFieldName.sFamily, sCustomFeederId);

            oInfo.SaveDuringTransaction();
        }

        #endregion FeederIdGraphics

        #region FeederIdType
        /// <summary>
        /// Reads the type default from family-level data for the item's symbol, not from the
        /// instance.
        /// </summary>
        private string GetFeederIdTypeDefault(PanelListItem pli)
        {
            string familyDefault = DMFamily.FamilyDefault(sUseDefaultFeederGroup);

            // Row index of the symbol's type entry, keyed by its type name; the per-type values
            // below are read at this index.
            int ixFamilyType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int iFeederIdFamily = pli.InfoFamilyClassObject.Info.GetInt(ixFamilyType, OneLineDiagram.FeederIdFieldName.iFamily);

            // The stored type name becomes the default only when that type is custom and its file
            // is one of the known feeder ID graphics, None included. Otherwise the default wraps
            // sUseDefaultFeederGroup.
            if ((iFeederIdFamily == OneLineDiagram.FeederIdFieldValue.iCustom) &&
                OneLineDiagram.FeederGraphics.FeederIdGraphicListWithNone.Any(x => x.File == pli.InfoFamilyClassObject.Info.GetString(ixFamilyType, OneLineDiagram.FeederIdFieldName.sFamily)))
            {
                familyDefault = DMFamily.FamilyDefault(pli.InfoFamilyClassObject.Info.GetString(ixFamilyType, OneLineDiagram.FeederIdFieldName.sType));
            }

            return familyDefault;
        }
        private bool feederIdTypeIsEnabled { get; set; }
        public bool FeederIdTypeIsEnabled
        {
            get { return feederIdTypeIsEnabled; }
            set
            {
                feederIdTypeIsEnabled = value;
                RaisePropertyChanged("FeederIdTypeIsEnabled");
            }
        }

        /// <summary>
        /// Cache behind FeederIdTypeItemSource; the graphic code sets it to null to force a
        /// rebuild.
        /// </summary>
        private List<string> feederIdTypeItemSource { get; set; }
        public List<string> FeederIdTypeItemSource
        {
            get
            {
                if (feederIdTypeItemSource == null)
                {
                    feederIdTypeItemSource = GetFeederIdTypeItemSource();
                }

                return feederIdTypeItemSource;
            }
        }

        private List<string> GetFeederIdTypeItemSource()
        {
            List<string> retval;
            // The branches below decide from feederIdGraphicsSelectedItem, which
            // GetFeederIdGraphicsItemSource sets. Raising the notice while the graphic list is
            // unbuilt lets a bound view read that list first.
            if (feederIdGraphicsItemSource == null) { RaisePropertyChanged("FeederIdGraphicsItemSource"); }
            using (SaveSuspension pSuspendFieldSave = SuspendFieldSave())
            {
                string familyDefault = GetFeederIdTypeDefault(FirstSelectedPanelListItem);

                if (!SelectedDevices.All(x => GetFeederIdTypeDefault(x) == familyDefault))
                {
                    familyDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                }

                // A varied graphic gives a varied type: a single disabled Varies entry.
                if (feederIdGraphicsSelectedItem == EditMultiUtil.Varies)
                {
                    feederIdTypeSelectedItem = EditMultiUtil.Varies;
                    RaisePropertyChanged("FeederIdTypeSelectedItem");

                    FeederIdTypeIsEnabled = false;
                    retval = new List<string>() { EditMultiUtil.Varies };
                }
                else if (DMFamily.IsFamilyDefault(feederIdGraphicsSelectedItem))
                {
                    // A default graphic shows the computed type default, which is itself Varies
                    // when the devices' type defaults differ.
                    feederIdTypeSelectedItem = familyDefault;
                    RaisePropertyChanged("FeederIdTypeSelectedItem");

                    FeederIdTypeIsEnabled = false;
                    retval = new List<string>() { familyDefault };
                }
                else if (feederIdGraphicsSelectedItem == "None")
                {
                    // The "None" graphic has no types, so the list holds just "None", disabled.
                    feederIdTypeSelectedItem = feederIdGraphicsSelectedItem;
                    RaisePropertyChanged("FeederIdTypeSelectedItem");

                    FeederIdTypeIsEnabled = false;
                    retval = new List<string>() { feederIdGraphicsSelectedItem };
                }
                else
                {
                    // A custom graphic lists the types that its family file has in Doc.
                    FeederIdTypeIsEnabled = true;

                    string sFeederGraphicsFamily = model.feederIdFamilyLabelToFamily[feederIdGraphicsSelectedItem];
                    // A natural sort orders embedded numbers by value, for example "Type 2" before
                    // "Type 10".
                    List<string> retStrings = OneLineDiagram.FeederGraphics.TypeList(sFeederGraphicsFamily, Doc).ToList();
                    using (DMUtil.NaturalComparer pNaturalComparer = new DMUtil.NaturalComparer())
                    {
                        retStrings.Sort(pNaturalComparer);
                    }
                    string sFeederIdType = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.FeederIdFieldName.sType);

                    // When the devices' stored types differ, Varies is put first and selected, and
                    // every real type stays selectable below it.
                    if (!SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.FeederIdFieldName.sType) == sFeederIdType))
                    {
                        feederIdTypeSelectedItem = EditMultiUtil.Varies;
                        RaisePropertyChanged("FeederIdTypeSelectedItem");

                        retStrings.Insert(0, EditMultiUtil.Varies);
                        retval = retStrings;
                    }
                    else
                    {
                        feederIdTypeSelectedItem = sFeederIdType;
                        RaisePropertyChanged("FeederIdTypeSelectedItem");

                        retval = retStrings;
                    }
                }
            }
            return retval;
        }


        public string FeederIdTypeSelectedItem
        {
            get { return feederIdTypeSelectedItem; }
            set { SetFeederIdTypeSelectedItem(value); }
        }
        /// <summary>
        /// A null or empty value is ignored entirely: nothing is saved or announced, and the
        /// diagram is not updated.
        /// </summary>
        private void SetFeederIdTypeSelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value)) { return; }

            feederIdTypeSelectedItem = value;
            SaveField(FeederIdTypeSave, value);
            RaisePropertyChanged("FeederIdTypeSelectedItem");

            UpdateOneLine();
        }
        /// <summary>
        /// The starting value is the raw stored sType of each item.
        /// </summary>
        private void FeederIdTypeInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, FeederIdTypeSave, pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.FeederIdFieldName.sType));
        }
        /// <summary>
        /// Writes only sType; the graphic mode and file are left to FeederIdGraphicsSave.
        /// </summary>
        private void FeederIdTypeSave(PanelListItem pli, string value)
        {
            var oInfo = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetString(OneLineDiagram.FeederIdFieldName.sType, value);
            oInfo.SaveDuringTransaction();
        }
        #endregion FeederIdType


        #region FLAText
        /// <summary>
        /// Plain auto-property with no notice of its own; FLASelectedItem raises FLATextIsEnabled
        /// explicitly after setting it.
        /// </summary>
        public bool FLATextIsEnabled { get; set; }

        private bool flaTextIsFocused { get; set; }

        /// <summary>
        /// Ignored while IgnoreSave_UpdatingField is set. An unchanged value produces two notices;
        /// a changed one produces one.
        /// </summary>
        public bool FLATextIsFocused
        {
            get { return flaTextIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (flaTextIsFocused == value)
                {
                    //  Set it to the opposite: the on-settable part will then put it back to the original.
                    flaTextIsFocused = !value;
                    RaisePropertyChanged("FLATextIsFocused");
                }

                flaTextIsFocused = value;
                RaisePropertyChanged("FLATextIsFocused");
            }
        }
        #endregion FLAText
        #region FLAComboBox
        public bool FLAComboBoxIsEnabled { get { return true; } }

        /// <summary>
        /// Text for the FLA default entry, taken from the family sizing data of the item's symbol
        /// and wrapped by DMFamily.FamilyDefault.
        /// </summary>
        private string GetFLAFamilyDisplay(PanelListItem pli)
        {
            int iFLAOverride = 0;
            if (pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iFLAOverride) == 2)
            {
                iFLAOverride = 2;
            }

            var FamilySizingData = new EquipmentSizingInfo();
            FamilySizingData.Get(pli.fi.Symbol);

            // "0.##" keeps at most two decimals and drops trailing zeros: 12.5 gives "12.5",
            // 12.345 gives "12.35", and 20.0 gives "20".
            string sFamilyValue = DMFamily.FamilyDefault(FamilySizingData.dFLA.ToString("0.##"));
            // When the family takes FLA from a shared parameter, that parameter's dialog text is
            // shown. Any exception while reading it leaves the numeric text in place.
            if (FamilySizingData.iFLA_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                string sFLA_SharedParameter = FamilySizingData.sFLA_SharedParameter;
                try
                {
                    DMSharedParameterClass FLA_SharedParameterClassObject = new DMSharedParameterClass(pli.fi, sFLA_SharedParameter);
                    sFamilyValue = DMFamily.FamilyDefault(FLA_SharedParameterClassObject.DialogDisplay);
                }
                catch { }
            }

            return sFamilyValue;
        }

        /// <summary>
        /// Override values 0 and 2 count as default; any other value, such as the 1 that FLASave
        /// writes for Custom, does not.
        /// </summary>
        private bool IsFLADefault(int iFLAOverride)
        {
            if (iFLAOverride == 2) return true;
            else if (iFLAOverride == 0) return true;
            else return false;
        }

        /// <summary>
        /// Besides returning the list, the getter sets FLASelectedItem, the visibility flags, the
        /// shared parameter object or FLAText. Each read therefore re-derives the whole FLA panel
        /// from the selection.
        /// </summary>
        public List<string> FLAItemSource
        {
            get
            {
                // An empty selection returns an empty list and changes no state.
                if (SelectedDevices.Count == 0) return new List<string>();
                
                using (SaveSuspension pSuspendFieldSave = SuspendFieldSave())
                {
                    //  Default: "The default options."
                    //  Varies: "The selected options can vary."
                    //  N/A: "No configurable data."
                    string sDefault = "N/A";

                    // All equipment gives the common family display, or a default-marked Varies
                    // when the displays differ. Mixed equipment and non-equipment gives plain
                    // Varies, and no equipment keeps "N/A".
                    if (AllDevicesAreEquipment)
                    {
                        sDefault = GetFLAFamilyDisplay(FirstSelectedPanelListItem);
                        if (!SelectedDevices.All(x => GetFLAFamilyDisplay(x) == sDefault))
                        {
                            sDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                        }
                    }
                    else if (AnyDevicesAreEquipment)
                    {
                        sDefault = EditMultiUtil.Varies;
                    }

                    var retlist = new List<string>()
                    {
                        sDefault,
                        FamilyOptions.sSharedParameter_UseParameter,
                        "Custom"
                    };

                    // Each All/Any pair tells uniform from mixed: Any true with All false means
                    // some, but not all, devices match.
                    bool Selected_SharedParameter_Equals_IntVal1 = SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iFLA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter);
                    bool Any_AreSelected_SharedParameterIntVal1 = SelectedDevices.Any(x => x.InfoFamilyInstanceClassObject.Info.GetInt(InstanceFields.iFLA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter );

                    bool BothValuesAreDefault = SelectedDevices.All(x => IsFLADefault(x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iFLAOverride)));
                    bool AnyAreBothValuesAreDefault = SelectedDevices.Any(x => IsFLADefault(x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iFLAOverride)));

                    // A mixed shared-parameter flag or a mixed default state makes Varies the
                    // selection and hides both input fields. For example, overrides 0 and 1 give
                    // Any true with All false, so this branch is taken.
                    if ((Any_AreSelected_SharedParameterIntVal1 && !Selected_SharedParameter_Equals_IntVal1) ||
                        (AnyAreBothValuesAreDefault && !BothValuesAreDefault))
                    {
                        retlist.Insert(0, EditMultiUtil.Varies);
                        FLASelectedItem = retlist.First();

                        FLATextIsVisible = false;
                        FLASharedParameterIsVisible = false;

                        return retlist;
                    }
                    else if (Selected_SharedParameter_Equals_IntVal1)
                    {
                        // This is checked before the default state, so devices that all use a
                        // shared parameter land here whatever their override says. The text shows
                        // the common parameter, or a placeholder object set to Varies when the
                        // parameter names differ.
                        FLASelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        FLATextIsVisible = false;
                        FLASharedParameterIsVisible = true;

                        string sFLA_SharedParameter = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(InstanceFields.sFLA_SharedParameter);
                        if (SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(InstanceFields.sFLA_SharedParameter) == sFLA_SharedParameter))
                        {
                            flaSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sFLA_SharedParameter);
                            RaisePropertyChanged("FLASharedParameterText");
                        }
                        else
                        {
                            flaSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
                            flaSharedParameterClassObject.SetValueToVaries();
                            RaisePropertyChanged("FLASharedParameterText");
                        }
                        return retlist;
                    }
                    else if (BothValuesAreDefault)
                    {
                        // All devices have override 0 or 2, so the default entry at the head of
                        // the list is selected.
                        FLASelectedItem = retlist.First();

                        FLATextIsVisible = false;
                        FLASharedParameterIsVisible = false;

                        return retlist;

                    }

                    else
                    {
                        // Remaining case, all custom. FLA values are compared as their ToString
                        // text, and any difference shows Varies in the text box.
                        FLASelectedItem = "Custom";

                        FLATextIsVisible = true;
                        FLASharedParameterIsVisible = false;

                        string sFLA = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetDouble(InstanceFields.dFLA).ToString();
                        if (!SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetDouble(InstanceFields.dFLA).ToString() == sFLA))
                        {
                            sFLA = EditMultiUtil.Varies;
                        }
                        // Goes through the FLAText setter, so the text is stripped and also saved
                        // via FLATextSave.
                        FLAText = sFLA;



                        return retlist;
                    }
                }
            }
        }


        private string flaText { get; set; }
        public string FLAText
        {
            get
            {
                return flaText;
            }
            set
            {
                // The input is reduced by StripToPositiveNumber before storing, announcing and
                // saving, so the bound box shows the stripped value.
                value = DMUtil.StripToPositiveNumber(value);

                flaText = value;
                RaisePropertyChanged("FLAText");
                SaveField(FLATextSave, value);
            }
        }

        private string flaSelectedItem { get; set; }
        public string FLASelectedItem
        {
            get
            {
                return flaSelectedItem;
            }
            // Saves first, then sets visibility to match. Custom also enables the text box and
            // requests focus on it.
            set
            {
                flaSelectedItem = value;
                SaveField(FLASave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    FLATextIsVisible = false;
                    FLASharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    FLATextIsVisible = true;
                    FLASharedParameterIsVisible = false;

                    FLATextIsEnabled = true;
                    RaisePropertyChanged("FLATextIsEnabled");

                    // Goes through the FLATextIsFocused toggle, so the focus change is raised even
                    // when the flag is already true.
                    FLATextIsFocused = true;
                }   
                else
                {
                    FLATextIsVisible = false;
                    FLASharedParameterIsVisible = false;
                }

                RaisePropertyChanged("FLASelectedItem");                
            }
        }
        /// <summary>
        /// Checks the shared-parameter flag before the override, in the same order as
        /// FLAItemSource. Override 0 or 2 gives the default marker; anything else gives Custom.
        /// </summary>
        private void FLAInitValue(PanelListItem pli)
        {
            string sValue = "Custom";
            if (pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iFLA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                sValue = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (IsFLADefault(pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iFLAOverride)))
            {
                sValue = DMFamily.FamilyDefault("does not matter");
            }

            InitPanelState_Add(pli.fi, FLASave, sValue);
        }
        private void FLATextInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, FLATextSave, pli.InfoFamilyInstanceClassObject.GetDouble(InstanceFields.dFLA).ToString());
        }
        /// <summary>
        /// Null is ignored. Choosing the shared parameter sets its flag, override 0 and FLA 0. Any
        /// other value sets the standard-input flag, with override 1 for "Custom" and 2 for
        /// everything else. Traced back, 1 fails IsFLADefault, so FLAInitValue reads such an item
        /// as Custom.
        /// </summary>
        private void FLASave(PanelListItem pli, string value)
        {
            if (value == null) return;

            var oInfo = pli.InfoFamilyInstanceClassObject.Info;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iFLA_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iFLAOverride, 0);
                pli.InfoFamilyInstanceClassObject.SetDouble(InstanceFields.dFLA, 0);
                oInfo.SaveDuringTransaction();
            }
            else
            {
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iFLA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                if (value == "Custom")
                {
                    pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iFLAOverride, 1);
                }
                else
                {
                    pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iFLAOverride, 2);
                }
                oInfo.SaveDuringTransaction();
            }

        }
        /// <summary>
        /// Null is ignored; other text is converted with DMUtil.atof and stored as the FLA value.
        /// </summary>
        private void FLATextSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            var oInfo = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetDouble(InstanceFields.dFLA, DMUtil.atof(value));
            oInfo.SaveDuringTransaction();
        }

        /// <summary>
        /// Each visibility setter raises its notice on every set.
        /// </summary>
        private bool flaSharedParameterIsVisible { get; set; }
        public bool FLASharedParameterIsVisible
        {
            get { return flaSharedParameterIsVisible; }
            set
            {
                flaSharedParameterIsVisible = value;
                RaisePropertyChanged("FLASharedParameterIsVisible");
            }
        }

        private bool flaTextIsVisible { get; set; }
        public bool FLATextIsVisible
        {
            get { return flaTextIsVisible; }
            set
            {
                flaTextIsVisible = value;
                RaisePropertyChanged("FLATextIsVisible");
            }
        }

        /// <summary>
        /// Holds the FLA shared parameter chosen by FLAItemSource or the selection dialog.
        /// FLASharedParameterText shows its dialog text, or an empty string while it is null.
        /// </summary>
        private DMSharedParameterClass flaSharedParameterClassObject { get; set; }
        public string FLASharedParameterText
        {
            get
            {
                if (flaSharedParameterClassObject == null) return "";
                return flaSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// Enabled exactly when SharedParameterButtonIsEnabled is.
        /// </summary>
        public bool FLASharedParameterIsEnabled { get { return SharedParameterButtonIsEnabled; } }

        public ICommand FLASharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the parameter dialog seeded with the current object's SaveString, so
        /// flaSharedParameterClassObject must already be set. Only a true dialog result replaces
        /// the object, refreshes the text and saves.
        /// </summary>
        public void FLASharedParameter(object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, flaSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel SelectSharedParamViewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView SelectSharedParamView = new SelectSharedParamView(SelectSharedParamViewModel);

            if (SelectSharedParamView.ShowDialog() == true)
            {
                flaSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("FLASharedParameterText");
                SaveField(FLASharedParameterSave, flaSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Writes the SaveString of the current shared parameter object to each item; the passed
        /// value is not what gets stored.
        /// </summary>
        private void FLASharedParameterSave(PanelListItem pli, string value)
        {
            var oInfo = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sFLA_SharedParameter, flaSharedParameterClassObject.SaveString);
            oInfo.SaveDuringTransaction();
        }
        #endregion FLAComboBox

        #region MCAText
        public bool MCATextIsEnabled { get; set; }

        private bool mcaTextIsFocused { get; set; }

        /// <summary>
        /// Same toggle rule as FLATextIsFocused: ignored while IgnoreSave_UpdatingField is set,
        /// with two notices when the value is unchanged.
        /// </summary>
        public bool MCATextIsFocused
        {
            get { return mcaTextIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (mcaTextIsFocused == value)
                {
                    //  Set it to the opposite: the on-settable part will then put it back to the original.
                    mcaTextIsFocused = !value;
                    RaisePropertyChanged("MCATextIsFocused");
                }

                mcaTextIsFocused = value;
                RaisePropertyChanged("MCATextIsFocused");
            }
        }
        #endregion MCAText
        #region MCAComboBox
        public bool MCAComboBoxIsEnabled { get { return true; } }

        /// <summary>
        /// Same derivation as GetFLAFamilyDisplay, using the MCA sizing fields: "0.##" formatting,
        /// wrapped as the family default, and replaced by the shared parameter's dialog text when
        /// the family uses one.
        /// </summary>
        private string GetMCAFamilyDisplay(PanelListItem pli)
        {
            int iMCAOverride = 0;
            if (pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iMCAOverride) == 2)
            {
                iMCAOverride = 2;
            }

            var FamilySizingData = new EquipmentSizingInfo();
            FamilySizingData.Get(pli.fi.Symbol);

            string sFamilyValue = DMFamily.FamilyDefault(FamilySizingData.dMCA.ToString("0.##"));
            if (FamilySizingData.iMCA_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                string sMCA_SharedParameter = FamilySizingData.sMCA_SharedParameter;
                try
                {
                    DMSharedParameterClass MCA_SharedParameterClassObject = new DMSharedParameterClass(pli.fi, sMCA_SharedParameter);
                    sFamilyValue = DMFamily.FamilyDefault(MCA_SharedParameterClassObject.DialogDisplay);
                }
                catch { }
            }

            return sFamilyValue;
        }

        /// <summary>
        /// Same rule as IsFLADefault: override values 0 and 2 count as default, and any other value
        /// does not.
        /// </summary>
        private bool IsMCADefault(int iMCAOverride)
        {
            if (iMCAOverride == 2) return true;
            else if (iMCAOverride == 0) return true;
            else return false;
        }
        #endregion MCAComboBox
    }
}
