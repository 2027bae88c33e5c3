/*
 * Keeps two linked group, family and type pickers for panel OCP graphics in step with the selected
 * panels: one set whose members end in 2 and use the upstream OCP fields, and one set that uses
 * the panel's own OCP fields. Each family item source getter is the hub. It reads every selected
 * panel's stored custom flag and family and decides whether the selection is mixed. It then fills
 * the group list and selection, the family and type lists and selections, and their enabled
 * states, all between TurnOn_IgnoreSave_UpdatingField and TurnOff_IgnoreSave_UpdatingField. Group
 * and type item source getters that find their list null trigger that hub, and selected-item
 * setters write through SaveField into per-panel Save methods that store a flag and a family or
 * type string in panel info. InitValue methods register each panel's starting value with
 * InitPanelState_Add, using the same Save delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        #region Upstream OCP Group/Family/Type
        /// <summary>
        /// The view reads this to fill the family list, but the getter also recomputes the group
        /// list and selection, the family selection, the type list and selection, and the enabled
        /// states, raising a change for each. Backing fields are assigned directly rather than
        /// through the public setters, so SetUpstreamOcpFamilySelectedItem2 and its SaveField call
        /// do not run for the family selection here.
        /// </summary>
        public List<string> UpstreamOcpFamilyItemSource2
        {
            get
            {
                //this function first sets the other options, while changing the Type
                //and then finishes off this one, so it can ignore the option selected
                //and set this value as it was being set from the Type and
                //not from the Selected value


                bool SaveToDoc_Initial = TurnOn_IgnoreSave_UpdatingField();

                // Starts from the first panel's graphic label, and the loop below turns it into
                // EditMultiUtil.Varies as soon as any panel differs. Once it is Varies, later
                // panels compare unequal to it, so it does not switch back: labels A, B, A give A,
                // then Varies, then Varies. The type value read here is not used further.
                GetUpstreamOcpGraphicAndTypeFromFamily(FirstSelectedPanelListItem, 2, out string oldGraphicValue, out string oldTypeValue);

                foreach (PanelListItem pli in SelectedPanels)
                {
                    GetUpstreamOcpGraphicAndTypeFromFamily(pli, 2, out string graphicValue, out string typeValue);

                    if (graphicValue != oldGraphicValue)
                    {
                        oldGraphicValue = EditMultiUtil.Varies;
                    }


                }

                //oldGraphicValue = OCP label, oldTypeValue = type name
                string graphicOldFamilyOption = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & FamilyOptions.iDevice_distributionEquipment) != 0) ? DMFamily.FamilyDefault(oldGraphicValue) : oldGraphicValue;

                bool bCustomUpstreamOCPFamily2 = false;
                string sCustomUpstreamOCPFamily2 = "";

                // With no first panel the flag stays false and the family stays empty, so the
                // first branch below, with its fixed single-entry lists, is taken.
                if (FirstSelectedPanelListItem != null)
                {
                    bCustomUpstreamOCPFamily2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bCustomUpstreamOCPFamily2");
                    sCustomUpstreamOCPFamily2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomUpstreamOCPFamily2");
                }

                // Both checks are measured against the first panel's stored values, and an empty
                // selection passes both because All is true when there are no elements. Example:
                // flags true, true, false make the first check false, so a three-panel selection
                // counts as mixed.
                bool bHasSameBoolAsPanelOne = SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bCustomUpstreamOCPFamily2") == bCustomUpstreamOCPFamily2);
                bool bHasSameFamilyAsPanelOne = SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sCustomUpstreamOCPFamily2") == sCustomUpstreamOCPFamily2);


                // Selections count as mixed when they differ in the custom flag or the custom
                // family. Only if both match the first panel for all panels is the group resolved
                // from the first panel's values. A single panel is never mixed.
                bool bMixedOldGraphicValues = !SinglePanel && !(bHasSameBoolAsPanelOne && bHasSameFamilyAsPanelOne);

                string customCreateNewFamilyGroup = null;
                // A custom group entry is offered only when the selection is not mixed, the custom
                // flag is set, the family is not the none file, and no OCP group lists that
                // family. In every other case null is passed to BuildGraphicGroupItemSource.
                if (!bMixedOldGraphicValues && bCustomUpstreamOCPFamily2 && sCustomUpstreamOCPFamily2 != OneLineDiagram.FeederGraphics.NoneFile 
                    && Model.OcpGroupNameForFamily(sCustomUpstreamOCPFamily2) == null)
                {
                    //custom
                    customCreateNewFamilyGroup = sCustomOcpGroup;
                }

                // graphicOldFamilyOption is the resolved label wrapped in DMFamily.FamilyDefault
                // when every selected panel's family has the distribution-equipment bit in
                // iDeviceType, and the plain label otherwise. It feeds both the group list and the
                // group selection.
                upstreamOcpGroupItemSource2 = BuildGraphicGroupItemSource(OcpGroupSet, graphicOldFamilyOption, bMixedOldGraphicValues, customCreateNewFamilyGroup);
                RaisePropertyChanged("UpstreamOcpGroupItemSource2");

                // The group selection comes from the first panel's flag and family together with
                // the mixed state. It is written straight to the backing field, so no save path
                // runs for it.
                upstreamOcpGroupSelectedItem2 = GetGraphicGroupSelectedItem(OcpGroupSet,
                    bCustomUpstreamOCPFamily2, sCustomUpstreamOCPFamily2, graphicOldFamilyOption,
                    bMixedOldGraphicValues);
                RaisePropertyChanged("UpstreamOcpGroupSelectedItem2");

                // The group picker is enabled on every path through this getter. Only the family
                // and type pickers change their enabled state below.
                UpstreamOcpGroupIsEnabled2 = true;

                // A non-custom selection, or a group that IsFixedGraphicGroup reports as fixed,
                // has no family or type choice of its own. All three selections collapse to the
                // group entry, and the family and type pickers are disabled.
                if (!bCustomUpstreamOCPFamily2 || IsFixedGraphicGroup(OcpGroupSet, upstreamOcpGroupSelectedItem2))
                {
                    List<string> retOcpFamilyItemSource2 = new List<string>() { upstreamOcpGroupSelectedItem2 };

                    upstreamOcpFamilySelectedItem2 = upstreamOcpGroupSelectedItem2;
                    RaisePropertyChanged("UpstreamOcpFamilySelectedItem2");
                    UpstreamOcpFamilyIsEnabled2 = false;

                    upstreamOcpTypeItemSource2 = new List<string>() { upstreamOcpGroupSelectedItem2 };
                    RaisePropertyChanged("UpstreamOcpTypeItemSource2");

                    upstreamOcpTypeSelectedItem2 = upstreamOcpGroupSelectedItem2;
                    RaisePropertyChanged("UpstreamOcpTypeSelectedItem2");
                    UpstreamOcpTypeIsEnabled2 = false;

                    // The value captured from TurnOn_IgnoreSave_UpdatingField is passed back here,
                    // and again before the other return, so both exits pair the two calls.
                    TurnOff_IgnoreSave_UpdatingField(SaveToDoc_Initial);

                    return retOcpFamilyItemSource2;
                }
                else
                {
                    // Maps the stored custom family to its display label through the upstream
                    // label and family tables and the label list.
                    string currGraphicLabel = GraphicLabelForFamily(sCustomUpstreamOCPFamily2,
                        Model.UpstreamOcpGraphicLabelToFamily, Model.UpstreamOcpGraphicFamilyToLabel, Model.UpstreamOcpGraphicLabelList);

                    // The custom group lists only the current label. Any other group lists the
                    // names of the graphics that Model.OcpGraphicsInGroup returns for it.
                    List<string> retOcpFamilyItemSource2 = (upstreamOcpGroupSelectedItem2 == sCustomOcpGroup)
                        ? new List<string>() { currGraphicLabel }
                        : Model.OcpGraphicsInGroup(upstreamOcpGroupSelectedItem2).Select(x => x.Name).ToList();

                    UpstreamOcpFamilyIsEnabled2 = true;

                    // If the current label is not in the list, the first entry is chosen, or an
                    // empty string when the group has no graphics. The family selection is
                    // therefore always a listed item or empty.
                    if (!retOcpFamilyItemSource2.Contains(currGraphicLabel))
                    {
                        currGraphicLabel = retOcpFamilyItemSource2.FirstOrDefault() ?? "";
                    }
                    upstreamOcpFamilySelectedItem2 = currGraphicLabel;
                    RaisePropertyChanged("UpstreamOcpFamilySelectedItem2");

                    // This call comes after the family field is set, because
                    // SetUpstreamOcpTypeItemSource2 branches on upstreamOcpFamilySelectedItem2. It
                    // assigns the type through the UpstreamOcpTypeSelectedItem2 setter, which
                    // reaches SaveField while the state set at the start of this getter is still
                    // in effect.
                    SetUpstreamOcpTypeItemSource2();
                    RaisePropertyChanged("UpstreamOcpTypeItemSource2");
                    RaisePropertyChanged("UpstreamOcpTypeSelectedItem2");

                    TurnOff_IgnoreSave_UpdatingField(SaveToDoc_Initial);

                    return retOcpFamilyItemSource2;
                }

            }
        }

        /// <summary>
        /// The getter returns the field. Setting it runs the save, the type-list rebuild and the
        /// family check in SetUpstreamOcpFamilySelectedItem2.
        /// </summary>
        public string UpstreamOcpFamilySelectedItem2
        {
            get { return upstreamOcpFamilySelectedItem2; }
            set
            {
                SetUpstreamOcpFamilySelectedItem2(value);
            }
        }
        /// <summary>
        /// The order matters. The field is set first, so SaveField stores the new label through
        /// UpstreamOcpFamily2Save and SetUpstreamOcpTypeItemSource2 builds the type list for this
        /// family, not the previous one. A label with a known family that is neither a family
        /// default nor sUseUpstreamOCP is then passed to CheckFamilyExists. updateOneLine is set
        /// last for any value.
        /// </summary>
        private void SetUpstreamOcpFamilySelectedItem2(string value)
        {
            upstreamOcpFamilySelectedItem2 = value;

            SaveField((x, y) => UpstreamOcpFamily2Save(x, y), value);

            RaisePropertyChanged("UpstreamOcpFamilySelectedItem2");

            SetUpstreamOcpTypeItemSource2();
            RaisePropertyChanged("UpstreamOcpTypeItemSource2");
            RaisePropertyChanged("UpstreamOcpTypeSelectedItem2");

                if (!DMFamily.IsFamilyDefault(value) && value != PanelEditViewModel.Display_Strings.sUseUpstreamOCP)
                {
                if (Model.UpstreamOcpGraphicLabelToFamily.ContainsKey(value))
                {
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, Model.UpstreamOcpGraphicLabelToFamily[value], OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
                }

            updateOneLine = true;
        }

        /// <summary>
        /// Registers the panel's starting family value with InitPanelState_Add, using the same save
        /// delegate as the setter. A panel whose custom flag is set contributes its stored family
        /// string. Otherwise the value comes from GetUpstreamOcpGraphicAndTypeFromFamily; for
        /// distribution equipment that family is mapped to its label when the table knows it and is
        /// then wrapped in DMFamily.FamilyDefault.
        /// </summary>
        private void UpstreamOcpFamily2InitValue(PanelListItem pli)
        {
            bool bCustomUpstreamOCPFamily2 = pli.InfoPanelClassObject.GetBool("bCustomUpstreamOCPFamily2");
            string sCustomUpstreamOCPFamily2 = "";
            if (bCustomUpstreamOCPFamily2)
            {
                sCustomUpstreamOCPFamily2 = pli.InfoPanelClassObject.GetString("sCustomUpstreamOCPFamily2");
            }
            else
            {
                GetUpstreamOcpGraphicAndTypeFromFamily(FirstSelectedPanelListItem, 2, out string graphicValue, out string typeValue);
                if ((pli.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & FamilyOptions.iDevice_distributionEquipment) != 0)
                {
                    //controllers (switch, contactor, relay)
                    if (Model.UpstreamOcpGraphicFamilyToLabel.ContainsKey(graphicValue))
                    {
                        graphicValue = Model.UpstreamOcpGraphicFamilyToLabel[graphicValue];
                    }
                    sCustomUpstreamOCPFamily2 = DMFamily.FamilyDefault(graphicValue);
                }
                else
                {
                    sCustomUpstreamOCPFamily2 = graphicValue;
                }
            }

            InitPanelState_Add(pli.fi, (x, y) => UpstreamOcpFamily2Save(x, y), sCustomUpstreamOCPFamily2);
        }

        /// <summary>
        /// Converts a picker value back into the two stored fields. Family-default values and
        /// sUseUpstreamOCP clear the custom flag and store an empty family. Any other value sets
        /// the flag. A label found in UpstreamOcpGraphicLabelToFamily stores its family, while an
        /// unlisted value leaves the family empty with the flag still true. Example: a label L that
        /// maps to family F stores true and F.
        /// </summary>
        private void UpstreamOcpFamily2Save(PanelListItem pli, string value)
        {
            DMElementInfo inf = pli.InfoPanelClassObject.Info;

            bool bCustomUpstreamOCPFamily2 = false;
            string sCustomUpstreamOCPFamily2 = "";
            if (!DMFamily.IsFamilyDefault(value) && value != PanelEditViewModel.Display_Strings.sUseUpstreamOCP)
            {
                bCustomUpstreamOCPFamily2 = true;
                if (Model.UpstreamOcpGraphicLabelToFamily.ContainsKey(value))
                {
                    sCustomUpstreamOCPFamily2 = Model.UpstreamOcpGraphicLabelToFamily[value];
                }
            }

            pli.InfoPanelClassObject.SetBool("bCustomUpstreamOCPFamily2", bCustomUpstreamOCPFamily2);
            pli.InfoPanelClassObject.SetString("sCustomUpstreamOCPFamily2", sCustomUpstreamOCPFamily2);
            // Persists the panel info through the DMElementInfo read at the top, after both fields
            // are set.
            inf.SaveDuringTransaction();
        }


        /// <summary>
        /// The upstream type picker is shown only while SelectedPanelsAllHaveConnectedSecondFeeder
        /// is true.
        /// </summary>
        public bool UpstreamOcpTypeVisible2
        {
            get { return SelectedPanelsAllHaveConnectedSecondFeeder;
}
        }

        private bool _upstreamOcpTypeIsEnabled2 { get; set; }
        /// <summary>
        /// Each assignment raises the change, so the view refreshes the type picker's enabled
        /// state.
        /// </summary>
        public bool UpstreamOcpTypeIsEnabled2
        {
            get { return _upstreamOcpTypeIsEnabled2; }
            set
            {
                _upstreamOcpTypeIsEnabled2 = value;
                RaisePropertyChanged("UpstreamOcpTypeIsEnabled2");
            }
        }

        #region Set 
        //'Set' methods need to look at the current values so their new type choice is ok

        private void SetUpstreamOcpTypeItemSource2()
        {
            // Builds the type list from the current family selection field and tests special
            // values in order: Varies, FamilyDefault(Varies), None and sUseUpstreamOCP each give a
            // one-item, disabled list. These tests come before the general IsFamilyDefault branch,
            // so these values take their own path and never reach the cache lookup.
            if (upstreamOcpFamilySelectedItem2 == EditMultiUtil.Varies)
            {
                upstreamOcpTypeItemSource2 = new List<string>() { EditMultiUtil.Varies };

                // Type selections in this method go through the UpstreamOcpTypeSelectedItem2
                // setter, so each branch also calls SaveField and sets updateOneLine.
                UpstreamOcpTypeSelectedItem2 = EditMultiUtil.Varies;
                UpstreamOcpTypeIsEnabled2 = false;

            }
            else if (upstreamOcpFamilySelectedItem2 == DMFamily.FamilyDefault(EditMultiUtil.Varies))
            {
                upstreamOcpTypeItemSource2 = new List<string>() { DMFamily.FamilyDefault(EditMultiUtil.Varies) };

                UpstreamOcpTypeSelectedItem2 = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                UpstreamOcpTypeIsEnabled2 = false;

            }
            else if (upstreamOcpFamilySelectedItem2 == "None")
            {
                upstreamOcpTypeItemSource2 = new List<string>() { "None" };

                UpstreamOcpTypeSelectedItem2 = "None";
                UpstreamOcpTypeIsEnabled2 = false;

            }
            else if (upstreamOcpFamilySelectedItem2 == PanelEditViewModel.Display_Strings.sUseUpstreamOCP)
            {
                upstreamOcpTypeItemSource2 = new List<string>() { PanelEditViewModel.Display_Strings.sUseUpstreamOCP };

                UpstreamOcpTypeSelectedItem2 = upstreamOcpTypeItemSource2.First();
                UpstreamOcpTypeIsEnabled2 = false;

            }
            else if (DMFamily.IsFamilyDefault(upstreamOcpFamilySelectedItem2))
            {
                // A family-default selection gets one disabled entry. The wrapped sUseUpstreamOCP
                // gives Family default. Otherwise the type cached for the first family instance's
                // Id is wrapped in FamilyDefault, or FamilyDefault(Default) is used when nothing
                // is cached or no instance is selected.
                if (upstreamOcpFamilySelectedItem2 == DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sUseUpstreamOCP))
                {
                    upstreamOcpTypeItemSource2 = new List<string>() { "Family default" };
                }
                else if (FirstSelectedFamilyInstance != null && _upstreamOcpTypeFamilyCache2.ContainsKey(FirstSelectedFamilyInstance.Id))
                {
                    upstreamOcpTypeItemSource2 = new List<string>() { DMFamily.FamilyDefault(_upstreamOcpTypeFamilyCache2[FirstSelectedFamilyInstance.Id]) };
                }
                else
                {
                    upstreamOcpTypeItemSource2 = new List<string>() { DMFamily.FamilyDefault("Default") };
                }

                UpstreamOcpTypeSelectedItem2 = upstreamOcpTypeItemSource2.First();
                UpstreamOcpTypeIsEnabled2 = false;

            }
            else if (!Model.UpstreamOcpGraphicLabelToFamily.ContainsKey(upstreamOcpFamilySelectedItem2))
            {
                // A label with no family mapping has no types to offer, so the list is emptied and
                // the selection is cleared to an empty string.
                UpstreamOcpTypeIsEnabled2 = false;
                upstreamOcpTypeItemSource2 = new List<string>();
                UpstreamOcpTypeSelectedItem2 = "";
            }
            else
            {
                // This is the only branch that enables the type picker. TypeList supplies the
                // types of the mapped family from the document.
                string currFamily = Model.UpstreamOcpGraphicLabelToFamily[upstreamOcpFamilySelectedItem2];

                UpstreamOcpTypeIsEnabled2 = true;

                upstreamOcpTypeItemSource2 = OneLineDiagram.FeederGraphics.TypeList(currFamily, doc);

                // The type is compared only against the first panel's stored value. The default
                // type is assigned first and then always overwritten below: by the stored type if
                // it is listed, otherwise by the list's first entry, or "" for an empty TypeList.
                string sCustomUpstreamOCPType2 = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomUpstreamOCPType2");

                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sCustomUpstreamOCPType2") == sCustomUpstreamOCPType2))
                {
                    UpstreamOcpTypeSelectedItem2 = OneLineDiagram.GetDefaultTypeFromFamily(currFamily, doc);

                    if (upstreamOcpTypeItemSource2.Contains(sCustomUpstreamOCPType2)) 
                    {
                        UpstreamOcpTypeSelectedItem2 = sCustomUpstreamOCPType2;
                    }
                    else 
                    {
                        UpstreamOcpTypeSelectedItem2 = upstreamOcpTypeItemSource2.FirstOrDefault() ?? "";
                    }
                }
                else
                {
                    // When the panels' stored types disagree, Varies is inserted at the top of the
                    // fetched list and selected.
                    upstreamOcpTypeItemSource2.Insert(0, EditMultiUtil.Varies);
                    UpstreamOcpTypeSelectedItem2 = EditMultiUtil.Varies;
                }
            }
        }
        #endregion
        
        /// <summary>
        /// This stays null until the family getter or SetUpstreamOcpTypeItemSource2 fills it, and
        /// the public getter uses that null as its trigger.
        /// </summary>
        private List<string> upstreamOcpTypeItemSource2 { get; set; } = null;
        public List<string> UpstreamOcpTypeItemSource2
        {
            get
            {
                // On first read the list is still null. Raising a change for
                // UpstreamOcpFamilyItemSource2 prompts a re-read of that getter, which builds this
                // list and raises UpstreamOcpTypeItemSource2. This read therefore returns null,
                // and a later read returns the filled list.
                if (upstreamOcpTypeItemSource2 == null)
                {
                    RaisePropertyChanged("UpstreamOcpFamilyItemSource2");
                }
                return upstreamOcpTypeItemSource2;
            }
        }

        /// <summary>
        /// Every assignment saves through UpstreamOcpType2Save via SaveField and sets
        /// updateOneLine, including assignments made from SetUpstreamOcpTypeItemSource2.
        /// </summary>
        public string UpstreamOcpTypeSelectedItem2
        {
            get { return upstreamOcpTypeSelectedItem2; }
            set
            {
                upstreamOcpTypeSelectedItem2 = value;

                SaveField((x, y) => UpstreamOcpType2Save(x, y), value);
                RaisePropertyChanged("UpstreamOcpTypeSelectedItem2");
                updateOneLine = true;
            }
        }
        /// <summary>
        /// Only a panel whose custom family flag is set contributes its stored type. All other
        /// panels register an empty string, matching the empty family that a non-custom save
        /// writes.
        /// </summary>
        private void UpstreamOcpType2InitValue(PanelListItem pli)
        {
            bool bCustomUpstreamOCPFamily2 = pli.InfoPanelClassObject.GetBool("bCustomUpstreamOCPFamily2");
            string sCustomUpstreamOCPType2 = "";
            if (bCustomUpstreamOCPFamily2)
            {
                sCustomUpstreamOCPType2 = pli.InfoPanelClassObject.GetString("sCustomUpstreamOCPType2");
            }

            InitPanelState_Add(pli.fi, (x, y) => UpstreamOcpType2Save(x, y), sCustomUpstreamOCPType2);
        }

        /// <summary>
        /// Stores the value as given, with no label mapping, and then persists the panel info.
        /// </summary>
        private void UpstreamOcpType2Save(PanelListItem pli, string value)
        {
            DMElementInfo inf = pli.InfoPanelClassObject.Info;
            pli.InfoPanelClassObject.SetString("sCustomUpstreamOCPType2", value);
            inf.SaveDuringTransaction();
        }

        #endregion
        #region Ocp Group/Family/Type


        public bool OcpGroupVisible
        {
            get { return true; }
        }
        private bool _ocpGroupIsEnabled { get; set; }
        public bool OcpGroupIsEnabled
        {
            get { return _ocpGroupIsEnabled; }
            set
            {
                _ocpGroupIsEnabled = value;
                RaisePropertyChanged("OcpGroupIsEnabled");
            }
        }

        //sOcpGroup
        List<string> ocpGroupItemSource { get; set; } = null;
        /// <summary>
        /// Unlike UpstreamOcpTypeItemSource2, a null list is filled before returning. Reading
        /// OcpFamilyItemSource runs that getter, which assigns ocpGroupItemSource. The local v
        /// exists only to force that read, and the change notice prompts the family list to refresh
        /// as well.
        /// </summary>
        public List<string> OcpGroupItemSource
        {
            get
            {
                if (ocpGroupItemSource == null)
                {
                    var v = OcpFamilyItemSource;
                    RaisePropertyChanged("OcpFamilyItemSource");
                }
                return ocpGroupItemSource;
            }
        }

        public string OcpGroupSelectedItem
        {
            get => ocpGroupSelectedItem;
            set => SetOcpGroupSelectedItem(value);
        }

        /// <summary>
        /// Null, empty and unchanged values return early, so a value equal to what
        /// OcpFamilyItemSource already stored in the field does nothing. Otherwise
        /// ApplyGraphicGroupChange receives the group set, the new group and both save delegates.
        /// The change notices that follow prompt a re-read of OcpFamilyItemSource, which rebuilds
        /// the family and type lists and selections from panel data.
        /// </summary>
        private void SetOcpGroupSelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            if (ocpGroupSelectedItem == value)
                return;

            ocpGroupSelectedItem = value;
            RaisePropertyChanged("OcpGroupSelectedItem");
            ApplyGraphicGroupChange(OcpGroupSet, value, (pli, val) => OcpFamilySave(pli, val), (pli, val) => OcpTypeSave(pli, val));
            RaisePropertyChanged("OcpFamilyItemSource");
            RaisePropertyChanged("OcpFamilySelectedItem");
            RaisePropertyChanged("OcpTypeItemSource");
            RaisePropertyChanged("OcpTypeSelectedItem");
            updateOneLine = true;
        }

        public bool OcpFamilyVisible
        {
            get { return true; }
        }

        private bool _ocpFamilyIsEnabled { get; set; }
        public bool OcpFamilyIsEnabled
        {
            get { return _ocpFamilyIsEnabled; }
            set
            {
                _ocpFamilyIsEnabled = value;
                RaisePropertyChanged("OcpFamilyIsEnabled");
            }
        }

        /// <summary>
        /// Resolves one panel's own OCP graphic, as a display label when the family is known,
        /// together with its type. No panel, or a family whose per-type iFamily field is not
        /// iCustom, yields sUseProjectOneLineGraphic for both, and that result is not cached. For
        /// custom entries the raw family and type are cached by PanelId and the label mapping is
        /// redone on each call, so the cache holds the family name, not the label.
        /// </summary>
        private void GetOcpGraphicAndTypeFromFamily(PanelListItem pli, out string ocpGraphic, out string ocpType)
        {
            if (pli == null)
            {
                ocpGraphic = PanelEditViewModel.Display_Strings.sUseProjectOneLineGraphic;
                ocpType = PanelEditViewModel.Display_Strings.sUseProjectOneLineGraphic;
            }
            else if (_ocpGraphicFamilyCache.ContainsKey(pli.PanelId) && _ocpTypeFamilyCache.ContainsKey(pli.PanelId))
            {
                ocpGraphic = _ocpGraphicFamilyCache[pli.PanelId];
                ocpType = _ocpTypeFamilyCache[pli.PanelId];
                if (Model.OcpPanelFamilyToLabel.ContainsKey(ocpGraphic))
                {
                    ocpGraphic = Model.OcpPanelFamilyToLabel[ocpGraphic];
                }
            }
            else
            {
                // The type number is read from a family info integer keyed by DMFamily.TypeName of
                // the symbol name. It selects which per-type row supplies the iFamily, sFamily and
                // sType fields.
                int iTypeNum = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
                int iCustom = pli.InfoFamilyClassObject.Info.GetInt(iTypeNum, OneLineDiagram.DownstreamOCPFieldName.iFamily);
                if (iCustom == OneLineDiagram.DownstreamOCPFieldValue.iCustom)
                {
                    ocpGraphic = pli.InfoFamilyClassObject.Info.GetString(iTypeNum, OneLineDiagram.DownstreamOCPFieldName.sFamily);
                    ocpType = pli.InfoFamilyClassObject.Info.GetString(iTypeNum, OneLineDiagram.DownstreamOCPFieldName.sType);

                    _ocpGraphicFamilyCache[pli.PanelId] = ocpGraphic;
                    _ocpTypeFamilyCache[pli.PanelId] = ocpType;

                    if (Model.OcpPanelFamilyToLabel.ContainsKey(ocpGraphic))
                    {
                        ocpGraphic = Model.OcpPanelFamilyToLabel[ocpGraphic];
                    }
                }
                else
                {
                    ocpGraphic = PanelEditViewModel.Display_Strings.sUseProjectOneLineGraphic;
                    ocpType = PanelEditViewModel.Display_Strings.sUseProjectOneLineGraphic;

                }
            }
        }
        /// <summary>
        /// Follows the same flow as UpstreamOcpFamilyItemSource2, but uses the panel's own
        /// bCustomOCPFamily and sCustomOCPFamily fields, the OcpPanel label tables and
        /// GetOcpGraphicAndTypeFromFamily. It fills ocpGroupItemSource, which OcpGroupItemSource
        /// relies on when its list is null.
        /// </summary>
        public List<string> OcpFamilyItemSource
        {
            get
            {
                //this function first sets the other options, while changing the Type
                //and then finishes off this one, so it can ignore the option selected
                //and set this value as it was being set from the Type and
                //not from the Selected value
                

                bool SaveToDoc_Initial = TurnOn_IgnoreSave_UpdatingField();
                
                // Starts from the first panel's label and becomes Varies once any selected panel's
                // label differs. After that it stays Varies, just as in the upstream getter.
                GetOcpGraphicAndTypeFromFamily(FirstSelectedPanelListItem, out string oldGraphicValue, out string oldTypeValue);

                foreach (PanelListItem pli in SelectedPanels)
                {
                    GetOcpGraphicAndTypeFromFamily(pli, out string graphicValue, out string typeValue);

                    if (graphicValue != oldGraphicValue)
                    {
                        oldGraphicValue = EditMultiUtil.Varies;
                    }


                }
                
                //oldGraphicValue = OCP label, oldTypeValue = type name
                string graphicOldFamilyOption = SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & FamilyOptions.iDevice_distributionEquipment) != 0) ? DMFamily.FamilyDefault(oldGraphicValue) : oldGraphicValue;

                bool bCustomOCPFamily = false;
                string sCustomOCPFamily = "";

                // With no first panel the custom flag stays false, so the fixed branch below is
                // taken.
                if (FirstSelectedPanelListItem != null)
                {
                    bCustomOCPFamily = FirstSelectedPanelListItem.InfoPanelClassObject.GetBool("bCustomOCPFamily");
                    sCustomOCPFamily = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomOCPFamily");
                }

                // Both checks compare each panel with the first panel's stored values, and both
                // are true for an empty selection.
                bool bHasSameBoolAsPanelOne = SelectedPanels.All(x => x.InfoPanelClassObject.GetBool("bCustomOCPFamily") == bCustomOCPFamily);
                bool bHasSameFamilyAsPanelOne = SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sCustomOCPFamily") == sCustomOCPFamily);


                // Mixed when panels differ in the flag or the family; a single panel is never
                // mixed.
                bool bMixedOldGraphicValues = !SinglePanel && !(bHasSameBoolAsPanelOne && bHasSameFamilyAsPanelOne);

                // A custom group entry is offered only for an unmixed custom family that is not
                // the none file and is not listed in any OCP group. Otherwise null is passed.
                string customCreateNewFamilyGroup = null;
                if (!bMixedOldGraphicValues && bCustomOCPFamily && sCustomOCPFamily != OneLineDiagram.FeederGraphics.NoneFile 
                    && Model.OcpGroupNameForFamily(sCustomOCPFamily) == null)
                {
                    //custom
                    customCreateNewFamilyGroup = sCustomOcpGroup;
                }

                // graphicOldFamilyOption is wrapped in DMFamily.FamilyDefault only when every
                // selected family has the distribution-equipment bit. It feeds both the group list
                // and the group selection.
                ocpGroupItemSource = BuildGraphicGroupItemSource(OcpGroupSet, graphicOldFamilyOption, bMixedOldGraphicValues, customCreateNewFamilyGroup);
                RaisePropertyChanged("OcpGroupItemSource");

                ocpGroupSelectedItem = GetGraphicGroupSelectedItem(OcpGroupSet,
                    bCustomOCPFamily, sCustomOCPFamily, graphicOldFamilyOption,
                    bMixedOldGraphicValues);
                RaisePropertyChanged("OcpGroupSelectedItem");
                
                OcpGroupIsEnabled = true;

                // Non-custom panels, or a fixed group, collapse all three selections to the group
                // entry and disable the family and type pickers. Fields are assigned directly, so
                // no save runs.
                if (!bCustomOCPFamily || IsFixedGraphicGroup(OcpGroupSet, ocpGroupSelectedItem))
                {
                    List<string> retOcpFamilyItemSource = new List<string>() { ocpGroupSelectedItem };

                    ocpFamilySelectedItem = ocpGroupSelectedItem;
                    RaisePropertyChanged("OcpFamilySelectedItem");
                    OcpFamilyIsEnabled = false;

                    ocpTypeItemSource = new List<string>() { ocpGroupSelectedItem };
                    RaisePropertyChanged("OcpTypeItemSource");

                    ocpTypeSelectedItem = ocpGroupSelectedItem;
                    RaisePropertyChanged("OcpTypeSelectedItem");
                    OcpTypeIsEnabled = false;

                    // Passes the captured state back to TurnOff_IgnoreSave_UpdatingField before
                    // this return, as the other branch also does.
                    TurnOff_IgnoreSave_UpdatingField(SaveToDoc_Initial);

                    return retOcpFamilyItemSource;
                }
                else 
                {
                    // Maps the stored custom family to its display label through the OcpPanel
                    // label and family tables.
                    string currGraphicLabel = GraphicLabelForFamily(sCustomOCPFamily, 
                        Model.OcpPanelLabelToFamily, Model.OcpPanelFamilyToLabel, Model.OcpPanelLabelList);
                    
                    List<string> retOcpFamilyItemSource = (ocpGroupSelectedItem == sCustomOcpGroup)
                        ? new List<string>() { currGraphicLabel }
                        : Model.OcpGraphicsInGroup(ocpGroupSelectedItem).Select(x => x.Name).ToList();

                    OcpFamilyIsEnabled = true;

                    // Falls back to the first listed graphic, or an empty string for an empty
                    // group, when the current label is not listed.
                    if (!retOcpFamilyItemSource.Contains(currGraphicLabel))
                    {
                        currGraphicLabel = retOcpFamilyItemSource.FirstOrDefault() ?? "";
                    }
                    ocpFamilySelectedItem = currGraphicLabel;
                    RaisePropertyChanged("OcpFamilySelectedItem");

                    // Called after ocpFamilySelectedItem is set, because SetOcpTypeItemSource
                    // branches on that field.
                    SetOcpTypeItemSource();
                    RaisePropertyChanged("OcpTypeItemSource");
                    RaisePropertyChanged("OcpTypeSelectedItem");

                    TurnOff_IgnoreSave_UpdatingField(SaveToDoc_Initial);

                    return retOcpFamilyItemSource;
                }

            }
        }

        public string OcpFamilySelectedItem
        {
            get { return ocpFamilySelectedItem; }
            set { SetOcpFamilySelectedItem(value); }
        }
        /// <summary>
        /// The field is updated before SaveField and SetOcpTypeItemSource, so both use the new
        /// label. Unlike the upstream setter, updateOneLine is set before the CheckFamilyExists
        /// call. That call runs only for a label mapped in OcpPanelLabelToFamily that is neither a
        /// family default nor sUseProjectOneLineGraphic.
        /// </summary>
        private void SetOcpFamilySelectedItem(string value)
        {
            ocpFamilySelectedItem = value;

            SaveField((x, y) => OcpFamilySave(x, y), value);

            RaisePropertyChanged("OcpFamilySelectedItem");
            
            SetOcpTypeItemSource();
            RaisePropertyChanged("OcpTypeItemSource");
            RaisePropertyChanged("OcpTypeSelectedItem");

            updateOneLine = true;

                if (!DMFamily.IsFamilyDefault(value) && value != PanelEditViewModel.Display_Strings.sUseProjectOneLineGraphic)
                {
                    if (Model.OcpPanelLabelToFamily.ContainsKey(value))
                    {
                        OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, Model.OcpPanelLabelToFamily[value], OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                    }
                }
        }

        /// <summary>
        /// Registers the panel's starting family value with InitPanelState_Add. A panel whose
        /// custom flag is set gives its stored family. Otherwise the first panel's resolved graphic
        /// is used, mapped to a label when known and wrapped in DMFamily.FamilyDefault for
        /// distribution equipment, or used as-is for other device types.
        /// </summary>
        private void OcpFamilyInitValue(PanelListItem pli)
        {
            bool bCustomOCPFamily = pli.InfoPanelClassObject.GetBool("bCustomOCPFamily");
            string sCustomOCPFamily = "";
            if (bCustomOCPFamily)
            {
                sCustomOCPFamily = pli.InfoPanelClassObject.GetString("sCustomOCPFamily");
            }
            else
            {
                GetOcpGraphicAndTypeFromFamily(FirstSelectedPanelListItem, out string graphicValue, out string typeValue);
                if ((pli.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & FamilyOptions.iDevice_distributionEquipment) != 0) 
                {
                    //controllers (switch, contactor, relay)
                    if (Model.OcpPanelFamilyToLabel.ContainsKey(graphicValue))
                    {
                        graphicValue = Model.OcpPanelFamilyToLabel[graphicValue];
                    }
                    sCustomOCPFamily = DMFamily.FamilyDefault(graphicValue);
                }
                else
                {
                    sCustomOCPFamily = graphicValue;
                }
            }
            
            InitPanelState_Add(pli.fi, (x, y) => OcpFamilySave(x, y), sCustomOCPFamily);
        }

        /// <summary>
        /// Family-default values and sUseProjectOneLineGraphic clear the custom flag and store an
        /// empty family. Any other value sets the flag and stores the mapped family when
        /// OcpPanelLabelToFamily has the label, or an empty family when it does not. The info is
        /// then persisted.
        /// </summary>
        private void OcpFamilySave(PanelListItem pli, string value)
        {
            DMElementInfo inf = pli.InfoPanelClassObject.Info;

            bool bCustomOCPFamily = false;
            string sCustomOCPFamily = "";
            if (!DMFamily.IsFamilyDefault(value) && value != PanelEditViewModel.Display_Strings.sUseProjectOneLineGraphic)
            {
                bCustomOCPFamily = true;
                if (Model.OcpPanelLabelToFamily.ContainsKey(value))
                {
                    sCustomOCPFamily = Model.OcpPanelLabelToFamily[value];
                }
            }

            pli.InfoPanelClassObject.SetBool("bCustomOCPFamily", bCustomOCPFamily);
            pli.InfoPanelClassObject.SetString("sCustomOCPFamily", sCustomOCPFamily);
            inf.SaveDuringTransaction();
        }



        public bool OcpTypeVisible
        {
            get { return true; }
        }

        private bool _ocpTypeIsEnabled { get; set; }
        public bool OcpTypeIsEnabled
        {
            get { return _ocpTypeIsEnabled; }
            set
            {
                _ocpTypeIsEnabled = value;
                RaisePropertyChanged("OcpTypeIsEnabled");
            }
        }

        #region Set 
        //'Set' methods need to look at the current values so their new type choice is ok

        private void SetOcpTypeItemSource()
        {
            // Mirrors SetUpstreamOcpTypeItemSource2 for the panel's own OCP, with
            // sUseProjectOneLineGraphic in place of sUseUpstreamOCP. Special values are tested in
            // order before any family lookup, and each gives a one-item list with the type picker
            // disabled.
            if (ocpFamilySelectedItem == EditMultiUtil.Varies)
            {
                ocpTypeItemSource = new List<string>() { EditMultiUtil.Varies };

                OcpTypeSelectedItem = EditMultiUtil.Varies;
                OcpTypeIsEnabled = false;

            }
            else if (ocpFamilySelectedItem == DMFamily.FamilyDefault(EditMultiUtil.Varies))
            {
                ocpTypeItemSource = new List<string>() { DMFamily.FamilyDefault(EditMultiUtil.Varies) };

                OcpTypeSelectedItem = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                OcpTypeIsEnabled = false;

            }
            else if (ocpFamilySelectedItem == "None")
            {
                ocpTypeItemSource = new List<string>() { "None" };
                
                OcpTypeSelectedItem = "None";
                OcpTypeIsEnabled = false;

            }
            else if (ocpFamilySelectedItem == PanelEditViewModel.Display_Strings.sUseProjectOneLineGraphic)
            {
                ocpTypeItemSource = new List<string>() { PanelEditViewModel.Display_Strings.sUseProjectOneLineGraphic };

                OcpTypeSelectedItem = ocpTypeItemSource.First();
                OcpTypeIsEnabled = false;

            }
            else if (DMFamily.IsFamilyDefault(ocpFamilySelectedItem))
            {
                // For a family-default selection the single entry is Family default for the
                // wrapped sUseProjectOneLineGraphic. Otherwise it is the cached type for the first
                // family instance's Id wrapped in FamilyDefault, or FamilyDefault(Default) when
                // there is no cached type.
                if (ocpFamilySelectedItem == DMFamily.FamilyDefault(PanelEditViewModel.Display_Strings.sUseProjectOneLineGraphic))
                {
                    ocpTypeItemSource = new List<string>() { "Family default" };
                }
                else if (FirstSelectedFamilyInstance != null && _ocpTypeFamilyCache.ContainsKey(FirstSelectedFamilyInstance.Id))
                {
                    ocpTypeItemSource = new List<string>() { DMFamily.FamilyDefault(_ocpTypeFamilyCache[FirstSelectedFamilyInstance.Id]) };
                }
                else
                {
                    ocpTypeItemSource = new List<string>() { DMFamily.FamilyDefault("Default") };
                }
                
                OcpTypeSelectedItem = ocpTypeItemSource.First();

                OcpTypeIsEnabled = false;

            }
            else if (!Model.OcpPanelLabelToFamily.ContainsKey(ocpFamilySelectedItem))
            {
                // A label with no family mapping offers no types, so the list is emptied, the
                // selection cleared and the picker disabled.
                OcpTypeIsEnabled = false;
                ocpTypeItemSource = new List<string>();
                OcpTypeSelectedItem = "";
            }
            else
            {
                string currFamily = Model.OcpPanelLabelToFamily[ocpFamilySelectedItem];

                OcpTypeIsEnabled = true;

                // Only this branch enables the type picker, and TypeList supplies the mapped
                // family's types from the document.
                ocpTypeItemSource = OneLineDiagram.FeederGraphics.TypeList(currFamily, doc);

                // If the stored types differ across panels, Varies is placed at the top and
                // selected. Otherwise the stored type is used when listed, or else the first type,
                // or "" for an empty type list.
                string sCustomOCPType = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomOCPType");

                if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sCustomOCPType") == sCustomOCPType))
                {
                    OcpTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(currFamily, doc);

                    if (ocpTypeItemSource.Contains(sCustomOCPType))
                    {
                        OcpTypeSelectedItem = sCustomOCPType;
                    }
                    else
                    {
                        OcpTypeSelectedItem = ocpTypeItemSource.FirstOrDefault() ?? "";
                    }
                }
                else
                {
                    ocpTypeItemSource.Insert(0, EditMultiUtil.Varies);
                    OcpTypeSelectedItem = EditMultiUtil.Varies;
                }
            }
        }
        #endregion


        /// <summary>
        /// Has no initializer, so it starts null. OcpFamilyItemSource and SetOcpTypeItemSource
        /// assign it.
        /// </summary>
        private List<string> ocpTypeItemSource { get; set; }
        #endregion


    }
}
