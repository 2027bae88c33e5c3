/*
 * Backs the panel editor's overcurrent-protection type field and the feeder ID graphic pickers.
 * The feeder ID pickers run as a group, family and type cascade for the first feeder, with a
 * parallel set suffixed 2 for a second feeder. Reading FeederIdFamilyItemSource, or its 2 twin,
 * rebuilds the whole cascade: it works out each panel's default graphic from its family data,
 * checks whether the stored settings agree across the selected panels, and fills the group list
 * and selection. It then either opens the family and type lists or collapses them to the group's
 * choice. Setters pass each value to SaveField with a per-field save method that writes the
 * panel's stored fields, and the InitValue methods register each panel's starting value with that
 * same save method.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// When no list has been built yet, the getter raises a change for OcpFamilyItemSource and
        /// then returns the field as it stands, which can still be null.
        /// </summary>
        public List<string> OcpTypeItemSource { get { if (ocpTypeItemSource == null) { RaisePropertyChanged(@"OcpFamilyItemSource"); } return ocpTypeItemSource; } }
        /// <summary>
        /// Each assignment is saved through OcpTypeSave and marks updateOneLine, even when the same
        /// value is assigned again.
        /// </summary>
        public string OcpTypeSelectedItem { get => ocpTypeSelectedItem; set { ocpTypeSelectedItem = value; SaveField(OcpTypeSave, value); RaisePropertyChanged(@"OcpTypeSelectedItem"); updateOneLine = true; } }
        /// <summary>
        /// The starting custom OCP type is read only when the panel's bCustomOCPFamily flag is set;
        /// otherwise the empty string is registered as the starting value.
        /// </summary>
        private void OcpTypeInitValue(PanelListItem pli)
        {
            bool bCustomOCPFamily = pli.InfoPanelClassObject.GetBool("bCustomOCPFamily");
            string sCustomOCPType = "";
            if (bCustomOCPFamily)
            {
                sCustomOCPType = pli.InfoPanelClassObject.GetString("sCustomOCPType");
            }
            InitPanelState_Add(pli.fi, OcpTypeSave, sCustomOCPType);
        }

        /// <summary>
        /// Used as the save callback for this field; it overwrites sCustomOCPType without touching
        /// bCustomOCPFamily, then commits through SaveDuringTransaction.
        /// </summary>
        private void OcpTypeSave(PanelListItem pli, string value)
        {
            DMElementInfo elementInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sCustomOCPType", value);
            elementInfo.SaveDuringTransaction();
        }

        public bool FeederIdGroupVisible { get => true; }
        private bool _feederIdGroupIsEnabled { get; set; }
        public bool FeederIdGroupIsEnabled { get => _feederIdGroupIsEnabled; set { _feederIdGroupIsEnabled = value; RaisePropertyChanged(@"FeederIdGroupIsEnabled"); } }
        /// <summary>
        /// Stays null until FeederIdFamilyItemSource first runs and assigns it; the public getter
        /// uses null as its cue to trigger that rebuild.
        /// </summary>
        private List<string> feederIdGroupItemSource { get; set; } = null;
        /// <summary>
        /// FeederIdFamilyItemSource is read here only for its side effect of filling
        /// feederIdGroupItemSource and the group selection; the notification then makes the family
        /// combo re-read its list.
        /// </summary>
        public List<string> FeederIdGroupItemSource { get { if (feederIdGroupItemSource == null) { var tmp = FeederIdFamilyItemSource; RaisePropertyChanged(@"FeederIdFamilyItemSource"); } return feederIdGroupItemSource; } }
        public string FeederIdGroupSelectedItem { get => feederIdGroupSelectedItem; set => SetFeederIdGroupSelectedItem(value); }
        /// <summary>
        /// Null or empty values and repeats of the current group return early, so a binding that
        /// echoes the same value back does not reapply the group or re-save the family and type.
        /// </summary>
        private void SetFeederIdGroupSelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            if (feederIdGroupSelectedItem == value) return;
            feederIdGroupSelectedItem = value;
            RaisePropertyChanged(@"FeederIdGroupSelectedItem");
            // ApplyGraphicGroupChange receives both save methods so it can write the family and
            // type for the new group; the notifications after it make the bindings re-read the
            // family list, which rebuilds the family and type lists and selections.
            ApplyGraphicGroupChange(FeederIdGroupSet, value, FeederIdFamilySave, FeederIdTypeSave);
            RaisePropertyChanged("FeederIdFamilyItemSource");
            RaisePropertyChanged("FeederIdFamilySelectedItem");
            RaisePropertyChanged("FeederIdTypeItemSource");
            RaisePropertyChanged("FeederIdTypeSelectedItem");
            updateOneLine = true;
        }

        public bool FeederIdFamilyVisible { get => true; }
        private bool _feederIdFamilyIsEnabled { get; set; }
        public bool FeederIdFamilyIsEnabled { get => _feederIdFamilyIsEnabled; set { _feederIdFamilyIsEnabled = value; RaisePropertyChanged(@"FeederIdFamilyIsEnabled"); } }

        /// <summary>
        /// Works out the feeder ID graphic label and type that a panel's family supplies by
        /// default. A null panel gives sUseDefaultFeederGroup for both outputs. When both caches
        /// hold the panel's PanelId, the cached family name is turned into its display label if one
        /// is mapped. Otherwise a custom iFamily value yields the stored family and type, while any
        /// other value yields sUseDefaultFeederGroup and caches nothing, so that path reads the
        /// family data again on every call.
        /// </summary>
        private void GetFeederIdGraphicAndTypeFromFamily(PanelListItem pli, out string feederIdGraphic, out string feederIdType)
        {
            if (pli == null)
            {
                feederIdGraphic = PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup;
                feederIdType = PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup;
            }
            else if (_feederIdGraphicFamilyCache.ContainsKey(pli.PanelId) && _feederIdTypeFamilyCache.ContainsKey(pli.PanelId))
            {
                feederIdGraphic = _feederIdGraphicFamilyCache[pli.PanelId];
                feederIdType = _feederIdTypeFamilyCache[pli.PanelId];
                if (Model.FeederIdFamilyToLabel.ContainsKey(feederIdGraphic))
                {
                    feederIdGraphic = Model.FeederIdFamilyToLabel[feederIdGraphic];
                }
            }
            else
            {
                DMElementInfo panelInfo = pli.InfoFamilyClassObject.Info;
                // The integer stored under the symbol's DMFamily.TypeName is used as the record
                // index for the iFamily, sFamily and sType reads below.
                int recEquipType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                int iFam = panelInfo.GetInt(recEquipType, OneLineDiagram.FeederIdFieldName.iFamily);
                if (iFam == OneLineDiagram.FeederIdFieldValue.iCustom)
                {
                    feederIdGraphic = panelInfo.GetString(recEquipType, OneLineDiagram.FeederIdFieldName.sFamily);
                    feederIdType = panelInfo.GetString(recEquipType, OneLineDiagram.FeederIdFieldName.sType);
                    // The caches keep the raw family name rather than the label, which is why a
                    // cache hit repeats the label lookup.
                    _feederIdGraphicFamilyCache[pli.PanelId] = feederIdGraphic;
                    _feederIdTypeFamilyCache[pli.PanelId] = feederIdType;
                    if (Model.FeederIdFamilyToLabel.ContainsKey(feederIdGraphic))
                    {
                        feederIdGraphic = Model.FeederIdFamilyToLabel[feederIdGraphic];
                    }
                }
                else
                {
                    feederIdGraphic = PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup;
                    feederIdType = PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup;
                }
            }
        }

        /// <summary>
        /// Rebuilds the first-feeder group list and selection, the family list and selection, and
        /// the type list on every read, raising notifications as it goes, and returns the family
        /// list.
        /// </summary>
        public List<string> FeederIdFamilyItemSource
        {
            get
            {
                // Everything up to the TurnOff call in either branch runs with the ignore-save
                // state on. That includes setters reached during the rebuild, such as
                // FeederIdTypeSelectedItem inside SetFeederIdTypeItemSource, which call SaveField.
                // The returned flag is handed back to TurnOff_IgnoreSave_UpdatingField.
                bool sOn = TurnOn_IgnoreSave_UpdatingField();

                GetFeederIdGraphicAndTypeFromFamily(FirstSelectedPanelListItem, out string selectedFeederIdFamilyGraphic, out string selectedFeederIdFamilyType);
                // Each selected panel's family graphic is compared with the first panel's, and one
                // mismatch turns the value into Varies; later comparisons against Varies keep it
                // there. Example: labels A, A, B end as Varies.
                foreach (PanelListItem pli in SelectedPanels)
                {
                    GetFeederIdGraphicAndTypeFromFamily(pli, out string feederIdFamilyGraphic, out string feederIdFamilyType);
                    if (feederIdFamilyGraphic != selectedFeederIdFamilyGraphic)
                    {
                        selectedFeederIdFamilyGraphic = EditMultiUtil.Varies;
                    }
                }
                // When every selected panel has the distribution-equipment bit in its device type,
                // the label is wrapped by DMFamily.FamilyDefault; otherwise it is used as is. All
                // is true for an empty selection, so an empty selection also gets the wrapped
                // form.
                string firstSelectedFeederIdFamilyGraphic = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & FamilyOptions.iDevice_distributionEquipment) != 0) ? DMFamily.FamilyDefault(selectedFeederIdFamilyGraphic) : selectedFeederIdFamilyGraphic;

                // With no first selected panel, the stored flag falls back to iDefault and the
                // name to the empty string, and both agreement checks below compare against these.
                int iFeederIdFamily = OneLineDiagram.FeederIdFieldValue.iDefault;
                string sFeederIdFamily = "";
                if (FirstSelectedPanelListItem != null)
                {
                    iFeederIdFamily = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iFeederIdFamily");
                    sFeederIdFamily = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sFeederIdFamily");
                }
                bool allIFeederIdFamilySame = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iFeederIdFamily") == iFeederIdFamily);
                bool allSFeederIdFamilySame = SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sFeederIdFamily") == sFeederIdFamily);
                // Varies is offered only for a multi-selection where the stored flag or the stored
                // family name differs across the panels. If both agree, the first panel's values
                // stand for the whole selection.
                bool addVaries = !SinglePanel && (!allIFeederIdFamilySame || !allSFeederIdFamilySame);
                // Only the first panel's stored flag decides whether the family counts as custom,
                // even when the rest of the selection differs.
                bool customFeederIdFamily = iFeederIdFamily == OneLineDiagram.FeederIdFieldValue.iCustom;
                string customGroup = null;
                // A custom family that is not the none file and belongs to no named group gets the
                // extra sCustomOcpGroup entry, so the stored family still has a group to show.
                // This step is skipped when the selection varies.
                if (!addVaries && customFeederIdFamily && sFeederIdFamily != OneLineDiagram.FeederGraphics.NoneFile && Model.FeederIdGroupNameForFamily(sFeederIdFamily) == null)
                {
                    customGroup = sCustomOcpGroup;
                }
                // The group backing fields are assigned directly rather than through
                // SetFeederIdGroupSelectedItem, so ApplyGraphicGroupChange and its saves do not
                // run during a rebuild.
                feederIdGroupItemSource = BuildGraphicGroupItemSource(FeederIdGroupSet, firstSelectedFeederIdFamilyGraphic, addVaries, customGroup);
                RaisePropertyChanged(@"FeederIdGroupItemSource");
                feederIdGroupSelectedItem = GetGraphicGroupSelectedItem(FeederIdGroupSet, customFeederIdFamily, sFeederIdFamily, firstSelectedFeederIdFamilyGraphic, addVaries);
                RaisePropertyChanged(@"FeederIdGroupSelectedItem");
                FeederIdGroupIsEnabled = true;
                List<string> result;

                // The family list opens only for a custom stored family whose group is not fixed.
                // The custom group lists just that family's label, and a named group lists its
                // graphics by name. If the stored label is not among them, the first entry is
                // chosen, or the empty string when the list is empty.
                if (customFeederIdFamily && !IsFixedGraphicGroup(FeederIdGroupSet, feederIdGroupSelectedItem))
                {
                    string feederIdLabel = GraphicLabelForFamily(sFeederIdFamily, Model.FeederIdLabelToFamily, Model.FeederIdFamilyToLabel, Model.FeederIdLabelList);
                    result = feederIdGroupSelectedItem == sCustomOcpGroup ? new List<string>() { feederIdLabel } : Model.FeederIdGraphicsInGroup(feederIdGroupSelectedItem).Select(x => x.Name).ToList();
                    FeederIdFamilyIsEnabled = true;
                    if (!result.Contains(feederIdLabel))
                    {
                        feederIdLabel = result.FirstOrDefault() ?? "";
                    }
                    // Assigning the backing field skips SetFeederIdFamilySelectedItem, so the
                    // stored family is not re-saved; SetFeederIdTypeItemSource then rebuilds the
                    // type list from this label.
                    feederIdFamilySelectedItem = feederIdLabel;
                    RaisePropertyChanged(@"FeederIdFamilySelectedItem");
                    SetFeederIdTypeItemSource();
                    RaisePropertyChanged(@"FeederIdTypeItemSource");
                    RaisePropertyChanged(@"FeederIdTypeSelectedItem");
                    TurnOff_IgnoreSave_UpdatingField(sOn);
                }
                else
                {
                    // In the default or fixed-group case, the family and type lists each offer
                    // only the group's selected item and are disabled, and the backing fields are
                    // set directly so nothing is saved here.
                    result = new List<string> { feederIdGroupSelectedItem };
                    feederIdFamilySelectedItem = feederIdGroupSelectedItem;
                    RaisePropertyChanged(@"FeederIdFamilySelectedItem");
                    FeederIdFamilyIsEnabled = false;
                    feederIdTypeItemSource = new List<string> { feederIdGroupSelectedItem };
                    RaisePropertyChanged(@"FeederIdTypeItemSource");
                    feederIdTypeSelectedItem = feederIdGroupSelectedItem;
                    RaisePropertyChanged(@"FeederIdTypeSelectedItem");
                    FeederIdTypeIsEnabled = false;
                    TurnOff_IgnoreSave_UpdatingField(sOn);
                }
                return result;
            }
        }
        public string FeederIdFamilySelectedItem { get => feederIdFamilySelectedItem; set => SetFeederIdFamilySelectedItem(value); }
        /// <summary>
        /// The value is saved before SetFeederIdTypeItemSource runs, so the type list is built from
        /// the newly chosen family. Only a concrete label that maps to a family name triggers
        /// CheckFamilyExists in doc; family-default entries, sUseDefaultFeederGroup and unmapped
        /// labels skip the check.
        /// </summary>
        private void SetFeederIdFamilySelectedItem(string value)
        {
            feederIdFamilySelectedItem = value;
            SaveField(FeederIdFamilySave, value);
            RaisePropertyChanged(@"FeederIdFamilySelectedItem");
            SetFeederIdTypeItemSource();
            RaisePropertyChanged(@"FeederIdTypeItemSource");
            RaisePropertyChanged(@"FeederIdTypeSelectedItem");
            updateOneLine = true;
            if (!DMFamily.IsFamilyDefault(value) && value != PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup)
            {
                if (Model.FeederIdLabelToFamily.ContainsKey(value))
                {
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, Model.FeederIdLabelToFamily[value], OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }
        /// <summary>
        /// A custom panel starts from its stored family name. Otherwise the default comes from the
        /// first selected panel's family, which need not be pli's. For distribution equipment, that
        /// default is turned into a label when it is a mapped family name and then wrapped with
        /// DMFamily.FamilyDefault; other equipment registers the graphic unchanged.
        /// </summary>
        private void FeederIdFamilyInitValue(PanelListItem pli)
        {
            int iFeederIdFamily = pli.InfoPanelClassObject.GetInt("iFeederIdFamily");
            string sFeederFamily = "";
            if (iFeederIdFamily == OneLineDiagram.FeederIdFieldValue.iCustom)
            {
                sFeederFamily = pli.InfoPanelClassObject.GetString("sFeederIdFamily");
            }
            else
            {
                GetFeederIdGraphicAndTypeFromFamily(FirstSelectedPanelListItem, out string feederIdGraphic, out string feederIdType);
                if ((pli.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & FamilyOptions.iDevice_distributionEquipment) != 0)
                {
                    if (Model.FeederIdFamilyToLabel.ContainsKey(feederIdGraphic))
                    {
                        feederIdGraphic = Model.FeederIdFamilyToLabel[feederIdGraphic];
                    }
                    sFeederFamily = DMFamily.FamilyDefault(feederIdGraphic);
                }
                else
                {
                    sFeederFamily = feederIdGraphic;
                }
            }
            InitPanelState_Add(pli.fi, FeederIdFamilySave, sFeederFamily);
        }

        /// <summary>
        /// Maps a chosen label back to the stored fields. Example: a label L that
        /// FeederIdLabelToFamily maps to family F stores iCustom and F. A label missing from the
        /// map stores iCustom with an empty name. A family-default entry or sUseDefaultFeederGroup
        /// stores iDefault and the empty string.
        /// </summary>
        private void FeederIdFamilySave(PanelListItem pli, string value)
        {
            DMElementInfo elementInfo = pli.InfoPanelClassObject.Info;
            int iFeederIdFamily = OneLineDiagram.FeederIdFieldValue.iDefault;
            string sFeederIdFamily = "";
            if (!DMFamily.IsFamilyDefault(value) && value != PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup)
            {
                iFeederIdFamily = OneLineDiagram.FeederIdFieldValue.iCustom;
                if (Model.FeederIdLabelToFamily.ContainsKey(value))
                {
                    sFeederIdFamily = Model.FeederIdLabelToFamily[value];
                }
            }
            pli.InfoPanelClassObject.SetInt("iFeederIdFamily", iFeederIdFamily);
            pli.InfoPanelClassObject.SetString("sFeederIdFamily", sFeederIdFamily);
            elementInfo.SaveDuringTransaction();
        }

        public bool FeederIdTypeVisible { get => true; }
        private bool _feederIdTypeIsEnabled { get; set; }
        public bool FeederIdTypeIsEnabled { get => _feederIdTypeIsEnabled; set { _feederIdTypeIsEnabled = value; RaisePropertyChanged(@"FeederIdTypeIsEnabled"); } }

        /// <summary>
        /// Rebuilds the type list from feederIdFamilySelectedItem, checking cases in order. Varies,
        /// its family-default form, sUseDefaultFeederGroup and None each give a one-item disabled
        /// list holding the same text. Other family-default entries give one family-default type. A
        /// label missing from FeederIdLabelToFamily gives an empty list and an empty selection, and
        /// only a mapped label opens the list. Every selection goes through the
        /// FeederIdTypeSelectedItem setter, so each branch calls SaveField.
        /// </summary>
        private void SetFeederIdTypeItemSource()
        {
            if (feederIdFamilySelectedItem == EditMultiUtil.Varies)
            {
                feederIdTypeItemSource = new List<string> { EditMultiUtil.Varies };
                FeederIdTypeSelectedItem = EditMultiUtil.Varies;
                FeederIdTypeIsEnabled = false;
            }
            else if (feederIdFamilySelectedItem == DMFamily.FamilyDefault(EditMultiUtil.Varies))
            {
                feederIdTypeItemSource = new List<string> { DMFamily.FamilyDefault(EditMultiUtil.Varies) };
                FeederIdTypeSelectedItem = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                FeederIdTypeIsEnabled = false;
            }
            else if (feederIdFamilySelectedItem == PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup)
            {
                feederIdTypeItemSource = new List<string> { PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup };
                FeederIdTypeSelectedItem = feederIdTypeItemSource.First();
                FeederIdTypeIsEnabled = false;
            }
            else if (feederIdFamilySelectedItem == "None")
            {
                feederIdTypeItemSource = new List<string> { "None" };
                FeederIdTypeSelectedItem = "None";
                FeederIdTypeIsEnabled = false;
            }
            else if (DMFamily.IsFamilyDefault(feederIdFamilySelectedItem))
            {
                // The family-default entry of the use-default group shows the literal Family
                // default. Otherwise, the type cached under the first selected instance's Id is
                // wrapped, with Default as the fallback when nothing is cached.
                if (feederIdFamilySelectedItem == DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup))
                {
                    feederIdTypeItemSource = new List<string> { "Family default" };
                }
                else if (FirstSelectedFamilyInstance != null && _feederIdTypeFamilyCache.ContainsKey(FirstSelectedFamilyInstance.Id))
                {
                    feederIdTypeItemSource = new List<string> { DMFamily.FamilyDefault(_feederIdTypeFamilyCache[FirstSelectedFamilyInstance.Id]) };
                }
                else
                {
                    feederIdTypeItemSource = new List<string> { DMFamily.FamilyDefault("Default") };
                }
                FeederIdTypeSelectedItem = feederIdTypeItemSource.First();
                FeederIdTypeIsEnabled = false;
            }
            else if (!Model.FeederIdLabelToFamily.ContainsKey(feederIdFamilySelectedItem))
            {
                FeederIdTypeIsEnabled = false;
                feederIdTypeItemSource = new List<string>();
                FeederIdTypeSelectedItem = "";
            }
            else
            {
                string feederIdFamilyDefault = Model.FeederIdLabelToFamily[feederIdFamilySelectedItem];
                FeederIdTypeIsEnabled = true;
                // The types offered are those of the family the label maps to, looked up in doc.
                feederIdTypeItemSource = OneLineDiagram.FeederGraphics.TypeList(feederIdFamilyDefault, doc);

                string sFeederIdType = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sFeederIdType");
                // When the stored sFeederIdType agrees across the selection, it is selected if the
                // family offers it; otherwise the first listed type is selected, or the empty
                // string. Example: types T1 and T2 with stored T2 select T2, while stored T3
                // selects T1.
                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sFeederIdType") == sFeederIdType))
                {
                    FeederIdTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(feederIdFamilyDefault, doc);
                    if (feederIdTypeItemSource.Contains(sFeederIdType))
                    {
                        FeederIdTypeSelectedItem = sFeederIdType;
                    }
                    else
                    {
                        FeederIdTypeSelectedItem = feederIdTypeItemSource.FirstOrDefault() ?? "";
                    }
                }
                else
                {
                    // If the stored types differ across the selection, Varies is put at the front
                    // of the list and selected, and the real types stay selectable after it.
                    feederIdTypeItemSource.Insert(0, EditMultiUtil.Varies);
                    FeederIdTypeSelectedItem = EditMultiUtil.Varies;
                }
            }
        }

        /// <summary>
        /// Null until a family-list rebuild fills it; the public getter uses null as its cue.
        /// </summary>
        private List<string> feederIdTypeItemSource { get; set; } = null;
        /// <summary>
        /// When the list is empty, the getter raises a change for FeederIdFamilyItemSource so the
        /// family binding re-reads it, and that rebuild fills this list; the field is returned as
        /// it stands after the notification.
        /// </summary>
        public List<string> FeederIdTypeItemSource { get { if (feederIdTypeItemSource == null) { RaisePropertyChanged(@"FeederIdFamilyItemSource"); } return feederIdTypeItemSource; } }
        /// <summary>
        /// Each assignment is saved through FeederIdTypeSave and marks updateOneLine, even when the
        /// same value is assigned again.
        /// </summary>
        public string FeederIdTypeSelectedItem { get => feederIdTypeSelectedItem; set { feederIdTypeSelectedItem = value; SaveField(FeederIdTypeSave, value); RaisePropertyChanged(@"FeederIdTypeSelectedItem"); updateOneLine = true; } }
        /// <summary>
        /// Only panels with a custom feeder ID family start from their stored type; all others
        /// register the empty string.
        /// </summary>
        private void FeederIdTypeInitValue(PanelListItem pli)
        {
            int iFeederIdFamily = pli.InfoPanelClassObject.GetInt("iFeederIdFamily");
            string sFeederIdType = "";
            if (iFeederIdFamily == OneLineDiagram.FeederIdFieldValue.iCustom)
            {
                sFeederIdType = pli.InfoPanelClassObject.GetString("sFeederIdType");
            }
            InitPanelState_Add(pli.fi, FeederIdTypeSave, sFeederIdType);
        }

        /// <summary>
        /// Used as the type save callback; it writes whatever value it receives into sFeederIdType
        /// without checking iFeederIdFamily.
        /// </summary>
        private void FeederIdTypeSave(PanelListItem pli, string value)
        {
            DMElementInfo elementInfo = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sFeederIdType", value);
            elementInfo.SaveDuringTransaction();
        }

        /// <summary>
        /// The second-feeder group is shown exactly when the second-feeder family picker is.
        /// </summary>
        public bool FeederIdGroupVisible2 { get => FeederIdFamilyVisible2; }
        private bool _feederIdGroupIsEnabled2 { get; set; }
        public bool FeederIdGroupIsEnabled2 { get => _feederIdGroupIsEnabled2; set { _feederIdGroupIsEnabled2 = value; RaisePropertyChanged(@"FeederIdGroupIsEnabled2"); } }
        private List<string> feederIdGroupItemSource2 { get; set; } = null;
        /// <summary>
        /// As for the first feeder, FeederIdFamilyItemSource2 is read only for its side effect of
        /// filling this list and its selection.
        /// </summary>
        public List<string> FeederIdGroupItemSource2 { get { if (feederIdGroupItemSource2 == null) { var tmp = FeederIdFamilyItemSource2; RaisePropertyChanged(@"FeederIdFamilyItemSource2"); } return feederIdGroupItemSource2; } }
        public string FeederIdGroupSelectedItem2 { get => feederIdGroupSelectedItem2; set => SetFeederIdGroupSelectedItem2(value); }
        /// <summary>
        /// Same early returns and flow as the first-feeder group setter, using the shared
        /// FeederIdGroupSet with the second feeder's save methods and notifications.
        /// </summary>
        private void SetFeederIdGroupSelectedItem2(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            if (feederIdGroupSelectedItem2 == value) return;
            feederIdGroupSelectedItem2 = value;
            RaisePropertyChanged(@"FeederIdGroupSelectedItem2");
            ApplyGraphicGroupChange(FeederIdGroupSet, value, FeederIdFamily2Save, FeederIdType2Save);
            RaisePropertyChanged("FeederIdFamilyItemSource2");
            RaisePropertyChanged("FeederIdFamilySelectedItem2");
            RaisePropertyChanged("FeederIdTypeItemSource2");
            RaisePropertyChanged("FeederIdTypeSelectedItem2");
            updateOneLine = true;
        }

        /// <summary>
        /// The second-feeder pickers appear only when SelectedPanelsAllHaveConnectedSecondFeeder is
        /// true.
        /// </summary>
        public bool FeederIdFamilyVisible2 { get => SelectedPanelsAllHaveConnectedSecondFeeder; }
        private bool _feederIdFamilyIsEnabled2 { get; set; }
        public bool FeederIdFamilyIsEnabled2 { get => _feederIdFamilyIsEnabled2; set { _feederIdFamilyIsEnabled2 = value; RaisePropertyChanged(@"FeederIdFamilyIsEnabled2"); } }
        /// <summary>
        /// Same rebuild as FeederIdFamilyItemSource, but it reads and compares iFeederIdFamily2 and
        /// sFeederIdFamily2 and fills the second-feeder fields. The family-supplied default still
        /// comes from GetFeederIdGraphicAndTypeFromFamily, which reads the same family fields and
        /// caches as for the first feeder.
        /// </summary>
        public List<string> FeederIdFamilyItemSource2
        {
            get
            {
                bool sOn = TurnOn_IgnoreSave_UpdatingField();

                GetFeederIdGraphicAndTypeFromFamily(FirstSelectedPanelListItem, out string selectedFeederIdFamilyGraphic, out string selectedFeederIdFamilyType);
                foreach (PanelListItem pli in SelectedPanels)
                {
                    GetFeederIdGraphicAndTypeFromFamily(pli, out string feederIdFamilyGraphic, out string feederIdFamilyType);
                    if (feederIdFamilyGraphic != selectedFeederIdFamilyGraphic)
                    {
                        selectedFeederIdFamilyGraphic = EditMultiUtil.Varies;
                    }
                }
                string firstSelectedFeederIdFamilyGraphic = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & FamilyOptions.iDevice_distributionEquipment) != 0) ? DMFamily.FamilyDefault(selectedFeederIdFamilyGraphic) : selectedFeederIdFamilyGraphic;

                int iFeederIdFamily2 = OneLineDiagram.FeederIdFieldValue.iDefault;
                string sFeederIdFamily2 = "";
                if (FirstSelectedPanelListItem != null)
                {
                    iFeederIdFamily2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iFeederIdFamily2");
                    sFeederIdFamily2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sFeederIdFamily2");
                }
                bool allIFeederIdFamily2Same = SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iFeederIdFamily2") == iFeederIdFamily2);
                bool allSFeederIdFamily2Same = SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sFeederIdFamily2") == sFeederIdFamily2);
                bool addVaries = !SinglePanel && (!allIFeederIdFamily2Same || !allSFeederIdFamily2Same);
                bool customFeederIdFamily2 = iFeederIdFamily2 == OneLineDiagram.FeederIdFieldValue.iCustom;
                string customGroup = null;
                if (!addVaries && customFeederIdFamily2 && sFeederIdFamily2 != OneLineDiagram.FeederGraphics.NoneFile && Model.FeederIdGroupNameForFamily(sFeederIdFamily2) == null)
                {
                    customGroup = sCustomOcpGroup;
                }
                feederIdGroupItemSource2 = BuildGraphicGroupItemSource(FeederIdGroupSet, firstSelectedFeederIdFamilyGraphic, addVaries, customGroup);
                RaisePropertyChanged(@"FeederIdGroupItemSource2");
                feederIdGroupSelectedItem2 = GetGraphicGroupSelectedItem(FeederIdGroupSet, customFeederIdFamily2, sFeederIdFamily2, firstSelectedFeederIdFamilyGraphic, addVaries);
                RaisePropertyChanged(@"FeederIdGroupSelectedItem2");
                FeederIdGroupIsEnabled2 = true;
                List<string> result;

                // As for the first feeder, SetFeederIdTypeItemSource2 rebuilds the second type
                // list from the label chosen here.
                if (customFeederIdFamily2 && !IsFixedGraphicGroup(FeederIdGroupSet, feederIdGroupSelectedItem2))
                {
                    string feederIdLabel = GraphicLabelForFamily(sFeederIdFamily2, Model.FeederIdLabelToFamily, Model.FeederIdFamilyToLabel, Model.FeederIdLabelList);
                    result = feederIdGroupSelectedItem2 == sCustomOcpGroup ? new List<string>() { feederIdLabel } : Model.FeederIdGraphicsInGroup(feederIdGroupSelectedItem2).Select(x => x.Name).ToList();
                    FeederIdFamilyIsEnabled2 = true;
                    if (!result.Contains(feederIdLabel))
                    {
                        feederIdLabel = result.FirstOrDefault() ?? "";
                    }
                    feederIdFamilySelectedItem2 = feederIdLabel;
                    RaisePropertyChanged(@"FeederIdFamilySelectedItem2");
                    SetFeederIdTypeItemSource2();
                    RaisePropertyChanged(@"FeederIdTypeItemSource2");
                    RaisePropertyChanged(@"FeederIdTypeSelectedItem2");
                    TurnOff_IgnoreSave_UpdatingField(sOn);
                }
                else
                {
                    result = new List<string> { feederIdGroupSelectedItem2 };
                    feederIdFamilySelectedItem2 = feederIdGroupSelectedItem2;
                    RaisePropertyChanged(@"FeederIdFamilySelectedItem2");
                    FeederIdFamilyIsEnabled2 = false;
                    feederIdTypeItemSource2 = new List<string> { feederIdGroupSelectedItem2 };
                    RaisePropertyChanged(@"FeederIdTypeItemSource2");
                    feederIdTypeSelectedItem2 = feederIdGroupSelectedItem2;
                    RaisePropertyChanged(@"FeederIdTypeSelectedItem2");
                    FeederIdTypeIsEnabled2 = false;
                    TurnOff_IgnoreSave_UpdatingField(sOn);
                }
                return result;
            }
        }
        public string FeederIdFamilySelectedItem2 { get => feederIdFamilySelectedItem2; set => SetFeederIdFamilySelectedItem2(value); }
        /// <summary>
        /// Same order as the first-feeder setter: save through FeederIdFamily2Save, then rebuild
        /// the second type list, then check that a concrete family exists in doc.
        /// </summary>
        private void SetFeederIdFamilySelectedItem2(string value)
        {
            feederIdFamilySelectedItem2 = value;
            SaveField(FeederIdFamily2Save, value);
            RaisePropertyChanged(@"FeederIdFamilySelectedItem2");
            SetFeederIdTypeItemSource2();
            RaisePropertyChanged(@"FeederIdTypeItemSource2");
            RaisePropertyChanged(@"FeederIdTypeSelectedItem2");
            updateOneLine = true;
            if (!DMFamily.IsFamilyDefault(value) && value != PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup)
            {
                if (Model.FeederIdLabelToFamily.ContainsKey(value))
                {
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, Model.FeederIdLabelToFamily[value], OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }
        /// <summary>
        /// Mirrors FeederIdFamilyInitValue on the second-feeder stored fields; the non-custom
        /// default again comes from the first selected panel's family.
        /// </summary>
        private void FeederIdFamily2InitValue(PanelListItem pli)
        {
            int iFeederIdFamily2 = pli.InfoPanelClassObject.GetInt("iFeederIdFamily2");
            string sFeederFamily2 = "";
            if (iFeederIdFamily2 == OneLineDiagram.FeederIdFieldValue.iCustom)
            {
                sFeederFamily2 = pli.InfoPanelClassObject.GetString("sFeederIdFamily2");
            }
            else
            {
                GetFeederIdGraphicAndTypeFromFamily(FirstSelectedPanelListItem, out string feederIdGraphic, out string feederIdType);
                if ((pli.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & FamilyOptions.iDevice_distributionEquipment) != 0)
                {
                    if (Model.FeederIdFamilyToLabel.ContainsKey(feederIdGraphic))
                    {
                        feederIdGraphic = Model.FeederIdFamilyToLabel[feederIdGraphic];
                    }
                    sFeederFamily2 = DMFamily.FamilyDefault(feederIdGraphic);
                }
                else
                {
                    sFeederFamily2 = feederIdGraphic;
                }
            }
            InitPanelState_Add(pli.fi, FeederIdFamily2Save, sFeederFamily2);
        }

        /// <summary>
        /// Same mapping as FeederIdFamilySave, written to iFeederIdFamily2 and sFeederIdFamily2.
        /// </summary>
        private void FeederIdFamily2Save(PanelListItem pli, string value)
        {
            DMElementInfo elementInfo = pli.InfoPanelClassObject.Info;
            int iFeederIdFamily2 = OneLineDiagram.FeederIdFieldValue.iDefault;
            string sFeederIdFamily2 = "";
            if (!DMFamily.IsFamilyDefault(value) && value != PanelEditViewModel.Display_Strings.sUseDefaultFeederGroup)
            {
                iFeederIdFamily2 = OneLineDiagram.FeederIdFieldValue.iCustom;
                if (Model.FeederIdLabelToFamily.ContainsKey(value))
                {
                    sFeederIdFamily2 = Model.FeederIdLabelToFamily[value];
                }
            }
            pli.InfoPanelClassObject.SetInt("iFeederIdFamily2", iFeederIdFamily2);
            pli.InfoPanelClassObject.SetString("sFeederIdFamily2", sFeederIdFamily2);
            elementInfo.SaveDuringTransaction();
        }

        /// <summary>
        /// Visible under the same condition as the second-feeder family picker.
        /// </summary>
        public bool FeederIdTypeVisible2 { get => SelectedPanelsAllHaveConnectedSecondFeeder; }
        private bool _feederIdTypeIsEnabled2 { get; set; }
        public bool FeederIdTypeIsEnabled2 { get => _feederIdTypeIsEnabled2; set { _feederIdTypeIsEnabled2 = value; RaisePropertyChanged(@"FeederIdTypeIsEnabled2"); } }
    }
}
