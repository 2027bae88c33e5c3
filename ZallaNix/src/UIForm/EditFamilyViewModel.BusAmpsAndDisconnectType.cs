/*
 * Supplies the bindable state for editing the downstream OCP graphic and type, the panel bus amps
 * and the panel disconnect type across one or more selected family types at once. The settings
 * share one pattern. An item-source builder reads the stored value of every selected type through
 * infoFamily, shows Varies when they disagree, and sets the shown choice while
 * IgnoreSave_UpdatingField is true. A selected-item setter hands a per-type save callback to
 * SaveField, and that callback writes fields through infoFamily, calls SaveDuringTransaction and
 * then sets infoFamily to null. The InitValue methods register each type's starting value with
 * InitFamilyTypeState_Add, paired with the same callback. Changing the OCP graphic clears the
 * cached type list, so the lazy DownstreamOcpTypeItemSource getter rebuilds it on its next read.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Events;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        #region Downstream OCP
        /// <summary>
        /// Rebuilds the downstream OCP feeder-group and graphic lists from the stored settings of
        /// the selected family types and returns the graphic list, or null when nothing is
        /// selected. Selections are written to the backing fields rather than through the public
        /// setters, so SaveField is never reached here. IgnoreSave_UpdatingField stays true for the
        /// whole rebuild to mark it as a programmatic update.
        /// </summary>
        List<string> GetDownstreamOcpGraphicItemSource()
            {
                if (SelectedFamilyTypes.Count == 0) return null;

                IgnoreSave_UpdatingField = true;

                string selectedItem = GetDownstreamOcpGraphicFromInfo(FirstSelectedPanelListItem);
                // The first selected type is the reference. If any other selected type stores a
                // different graphic, the shared selection becomes Varies. With a single selected
                // type, All compares it with itself, so hasVaried stays false.
                bool hasVaried = SelectedFamilyTypes.All(x => GetDownstreamOcpGraphicFromInfo(x) == selectedItem) == false;
                if (hasVaried)
                {
                    selectedItem = EditMultiUtil.Varies;
                }

                // The feeder group is derived from the shown graphic, so a Varies selection gets
                // its group from the same helper with hasVaried set.
                var feederGroup = GetFeederGroupForLabel(OcpGroupSet, selectedItem, sUseProjectOneLineGraphic, hasVaried);

                // The custom feeder group is passed into the group list only when the current
                // graphic already belongs to it, so it is offered as a choice only when in use.
                downstreamOcpGroupItemSource = BuildFeederGroupItemSource(OcpGroupSet, sUseProjectOneLineGraphic, hasVaried, feederGroup == sCustomFeederGroup ? sCustomFeederGroup : null);

                RaisePropertyChanged("DownstreamOcpGroupItemSource");

                downstreamOcpGroupSelectedItem = feederGroup;
                RaisePropertyChanged("DownstreamOcpGroupSelectedItem");
                DownstreamOcpGroupIsEnabled = true;

                List<string> graphicItemSource;
                // A fixed feeder group offers no graphic choice: the list holds just the current
                // graphic and the graphic combo box is disabled.
                if (IsFixedFeederGroup(OcpGroupSet, feederGroup))
                {
                    graphicItemSource = new List<string> { selectedItem };
                    DownstreamOcpGraphicIsEnabled = false;
                }
                else
                {
                    graphicItemSource = FeederGroupGraphicLabels(OcpGroupSet, feederGroup, selectedItem);
                    // A group with no labels still gets the current graphic, so this branch never
                    // hands an empty list to the combo box.
                    if (graphicItemSource.Count == 0)
                    {
                        graphicItemSource.Add(selectedItem);
                    }

                    // When the stored graphic is not among the group's labels, the first label is
                    // shown instead. Because only the backing field is assigned, this substitute
                    // is not saved by this method.
                    if (!graphicItemSource.Contains(selectedItem))
                    {
                        selectedItem = graphicItemSource.First();
                    }
                    DownstreamOcpGraphicIsEnabled = true;
                }

                downstreamOcpGraphicItemSource = graphicItemSource;
                downstreamOcpGraphicSelectedItem = selectedItem;
                RaisePropertyChanged("DownstreamOcpGraphicSelectedItem");

                // Clearing the type cache and raising its change makes the lazy
                // DownstreamOcpTypeItemSource getter rebuild the type list for the new graphic on
                // the next read.
                downstreamOcpTypeItemSource = null;
                RaisePropertyChanged("DownstreamOcpTypeItemSource");

                IgnoreSave_UpdatingField = false;

                return graphicItemSource;
            }

        public string DownstreamOcpGraphicSelectedItem
        {
            get => downstreamOcpGraphicSelectedItem;
            set => SetDownstreamOcpGraphicSelectedItem(value);
        }
        /// <summary>
        /// Stores and saves the chosen graphic, then resets the dependent type list. Varies, None
        /// and the use-project option get a one-entry type list holding the same text and a
        /// disabled type box. Any other label clears the list so it is rebuilt. When that label
        /// maps to a family, it also selects the family's default type through the public setter,
        /// which saves that type for the selected types too.
        /// </summary>
        void SetDownstreamOcpGraphicSelectedItem(string value)
        {
            downstreamOcpGraphicSelectedItem = value;
            SaveField(DownstreamOcpGraphicSave, value);
            RaisePropertyChanged("DownstreamOcpGraphicSelectedItem");


            if (IsVaries(value) || IsUseProjectOption(value) || IsNoneOCP(value))
            {
                downstreamOcpTypeItemSource = new List<string>
                {
                    value
                };
                // The event raised here names the type list, which is the list that changed.
                RaisePropertyChanged("DownstreamOcpTypeItemSource");
                downstreamOcpTypeSelectedItem = value;
                RaisePropertyChanged("DownstreamOcpTypeSelectedItem");
                DownstreamOcpTypeIsEnabled = false; // not editable for Varies, None, Use Project OneLine Graphics
            }
            else // force recalculate from scratch
            {
                // Clearing the cache makes the next read of DownstreamOcpTypeItemSource build the
                // list from the graphic just stored in downstreamOcpGraphicSelectedItem.
                downstreamOcpTypeItemSource = null;
                RaisePropertyChanged("DownstreamOcpTypeItemSource");

                // A label missing from model.ocpFamilyLabelToFamily leaves the type selection
                // unchanged and runs no family check.
                if (model.ocpFamilyLabelToFamily.TryGetValue(value, out var fam))
                {
                    DownstreamOcpTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(fam, model.doc);
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(model.doc, fam, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }

        /// <summary>
        /// Pairs each type's stored graphic with DownstreamOcpGraphicSave, so the starting value
        /// and the callback that writes it are registered together.
        /// </summary>
        void DownstreamOcpGraphicInitValue(PanelListItem pli)
        {
            string graphicItem = GetDownstreamOcpGraphicFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, DownstreamOcpGraphicSave, graphicItem);
        }

        /// <summary>
        /// Writes one type's graphic choice. The use-project option stores the default marker with
        /// an empty family name. Any other value stores the custom marker with the family mapped
        /// from the label, or with the value's own text when the label is not in
        /// model.ocpFamilyLabelToFamily.
        /// </summary>
        void DownstreamOcpGraphicSave(PanelListItem pli, string value)
        {
            if (value == sUseProjectOneLineGraphic)
            {
                infoFamily.SetInt(pli.ixFamilyType, OneLineDiagram.DownstreamOCPFieldName.iFamily, OneLineDiagram.DownstreamOCPFieldValue.iDefault);
                infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.DownstreamOCPFieldName.sFamily, "");

                // Every save callback here commits with SaveDuringTransaction before setting
                // infoFamily to null, so the reference is not held from one save to the next.
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
            else
            {
                if (!model.ocpFamilyLabelToFamily.TryGetValue(value, out var fam))
                {
                    fam = value;
                }
                infoFamily.SetInt(pli.ixFamilyType, OneLineDiagram.DownstreamOCPFieldName.iFamily, OneLineDiagram.DownstreamOCPFieldValue.iCustom);
                infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.DownstreamOCPFieldName.sFamily, fam);

                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
        }
        #endregion

        #region Downstream OCP Type

        public bool DownstreamOcpTypeIsVisible
        {
            get => isDistributionEquipment;
        }

        /// <summary>
        /// Reads only the stored type name. The graphic's family lives in separate fields written
        /// by DownstreamOcpGraphicSave, so graphic and type are stored independently.
        /// </summary>
        string GetDownstreamOcpTypeFromInfo(PanelListItem pli)
        {
            return infoFamily.GetString(pli.ixFamilyType, OneLineDiagram.DownstreamOCPFieldName.sType);
        }

        /// <summary>
        /// Cache for the OCP type list, where null means stale. Other members force a rebuild by
        /// setting it to null and raising DownstreamOcpTypeItemSource, which makes the binding call
        /// the getter below.
        /// </summary>
        List<string> downstreamOcpTypeItemSource { get; set; }
        public List<string> DownstreamOcpTypeItemSource
        {
            get
            {
                if (downstreamOcpTypeItemSource == null)
                {
                    downstreamOcpTypeItemSource = GetDownstreamOcpTypeItemSource();
                }

                return downstreamOcpTypeItemSource;
            }
        }

        /// <summary>
        /// Builds the OCP type list from the current graphic selection and sets the shown type
        /// without saving it. It raises DownstreamOcpGraphicItemSource before doing anything else,
        /// so the graphic list binding refreshes first; when the graphic cache is null, that event
        /// is raised twice. Returns null when nothing is selected.
        /// </summary>
        List<string> GetDownstreamOcpTypeItemSource()
        {
            if (downstreamOcpGraphicItemSource == null)
            {
                RaisePropertyChanged("DownstreamOcpGraphicItemSource");
            }

            if (SelectedFamilyTypes.Count == 0) return null;

            RaisePropertyChanged("DownstreamOcpGraphicItemSource");

            IgnoreSave_UpdatingField = true;

            var list = new List<string>();
            // Varies, None and the use-project option have no types of their own. The list and the
            // selection both echo the graphic text and the box is disabled; this early return also
            // has to reset IgnoreSave_UpdatingField itself.
            if (IsVaries(downstreamOcpGraphicSelectedItem) || IsNoneOCP(downstreamOcpGraphicSelectedItem) || IsUseProjectOption(downstreamOcpGraphicSelectedItem))
            {
                list.Add(downstreamOcpGraphicSelectedItem);

                downstreamOcpTypeSelectedItem = downstreamOcpGraphicSelectedItem;
                RaisePropertyChanged("DownstreamOcpTypeSelectedItem");
                DownstreamOcpTypeIsEnabled = false; // not editable for Varies, None, Use Project OneLine Graphics

                IgnoreSave_UpdatingField = false;
                return list;
            }
            else
            {
                DownstreamOcpTypeIsEnabled = true;

                // Types come from the family mapped from the graphic label. A null or unmapped
                // label leaves the list empty at this point.
                if (downstreamOcpGraphicSelectedItem != null && model.ocpFamilyLabelToFamily.TryGetValue(downstreamOcpGraphicSelectedItem, out var fam))
                {
                    list.AddRange(OneLineDiagram.FeederGraphics.TypeList(fam, model.doc).ToArray());
                }

                string firstItem = GetDownstreamOcpTypeFromInfo(FirstSelectedPanelListItem);

                // Same comparison as for the graphic: one differing stored type turns the
                // selection into Varies. Varies is inserted at index 0, so the containment check
                // below keeps it.
                bool hasVaried = !SelectedFamilyTypes.All(x => GetDownstreamOcpTypeFromInfo(x) == firstItem);

                if (hasVaried)
                {
                    firstItem = EditMultiUtil.Varies;
                    list.Insert(0, EditMultiUtil.Varies);
                }
                
                // A stored type that the family does not offer falls back to the graphic label.
                if (!list.Contains(firstItem)) // No matching type
                {
                    firstItem = downstreamOcpGraphicSelectedItem;
                }

                // Example: the graphic label maps to no family, so the list is empty. The stored
                // type is not in it, so firstItem becomes the graphic label, and here that label
                // is added, giving a one-entry list that holds it. Varies needs no such step
                // because it was already inserted.
                if (firstItem != EditMultiUtil.Varies && list.Count == 0)
                {
                    list.Add(firstItem);
                }

                downstreamOcpTypeSelectedItem = firstItem;
                RaisePropertyChanged("DownstreamOcpTypeSelectedItem");

                IgnoreSave_UpdatingField = false;

                return list;
            }

        }

        public string DownstreamOcpTypeSelectedItem
        {
            get => downstreamOcpTypeSelectedItem;
            set => SetDownstreamOcpTypeSelectedItem(value);
        }
        /// <summary>
        /// The public setter saves through SaveField. The item-source builders bypass it by writing
        /// downstreamOcpTypeSelectedItem directly.
        /// </summary>
        void SetDownstreamOcpTypeSelectedItem(string value)
        {
            downstreamOcpTypeSelectedItem = value;
            SaveField(DownstreamOcpTypeSave, value);
            RaisePropertyChanged("DownstreamOcpTypeSelectedItem");
        }

        /// <summary>
        /// Starts enabled. The builders and the graphic setter switch it off for Varies, None and
        /// the use-project option.
        /// </summary>
        bool downstreamOcpTypeIsEnabled { get; set; } = true;
        public bool DownstreamOcpTypeIsEnabled
        {
            get
            {
                return downstreamOcpTypeIsEnabled;
            }
            set
            {
                downstreamOcpTypeIsEnabled = value;
                RaisePropertyChanged(nameof(DownstreamOcpTypeIsEnabled));
            }
        }

        /// <summary>
        /// Registers each type's stored OCP type text with DownstreamOcpTypeSave as its starting
        /// value.
        /// </summary>
        void DownstreamOcpTypeInitValue(PanelListItem pli)
        {
            string item = GetDownstreamOcpTypeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, DownstreamOcpTypeSave, item);
        }

        /// <summary>
        /// Writes the type text unchanged into the sType field, leaving the family fields set by
        /// DownstreamOcpGraphicSave alone.
        /// </summary>
        void DownstreamOcpTypeSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.DownstreamOCPFieldName.sType, value);

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        #endregion

        #region Bus Amps

        public bool BusAmpsIsVisible
        {
            get => isPanel;
        }

        /// <summary>
        /// Standard ratings that decide whether a stored amp value is shown as itself or as Custom.
        /// BusAmpsItemSource builds its combo items from its own literal list, so a number counts
        /// as standard only by this list.
        /// </summary>
        List<string> sBusAmpsList { get => PanelEditViewModel.Display_Strings.sBusAmpsList; }

        bool busAmpsTextIsEnabled { get; set; }
        public bool BusAmpsTextIsEnabled { get => busAmpsTextIsEnabled; set 
            { 
                busAmpsTextIsEnabled = value;
                RaisePropertyChanged(nameof(BusAmpsTextIsEnabled));
            } 
        }

        /// <summary>
        /// Focus request for the Custom amps text box, set when Custom is picked.
        /// </summary>
        bool busAmpsTextIsFocused { get; set; } = false;
        public bool BusAmpsTextIsFocused
        {
            get => busAmpsTextIsFocused;
            set
            {
                // Programmatic rebuilds never move focus, because every assignment is dropped
                // while the flag is set.
                if (IgnoreSave_UpdatingField) return; // Already ignoring, safe to return

                // Setting the current value again first flips it and raises, then sets it back and
                // raises again, so the focus binding sees a change each time. Example: already
                // true, set true → raises false, then true.
                if (busAmpsTextIsFocused == value)
                {
                    busAmpsTextIsFocused = !value;
                    RaisePropertyChanged(nameof(BusAmpsTextIsFocused));
                }
                busAmpsTextIsFocused = value;
                RaisePropertyChanged(nameof(BusAmpsTextIsFocused));
            }
        }

        public bool BusAmpsComboBoxIsEnabled
        {
            get => true;
        }

        /// <summary>
        /// Decodes the pulldown choice from three stored fields in priority order: the
        /// shared-parameter flag wins, then the set-in-instance flag, then the amp number. A number
        /// listed in sBusAmpsList is returned as its text, for example 225 gives "225"; any number
        /// not listed there gives Custom.
        /// </summary>
        string GetBusAmpsPulldownItemFromInfo(PanelListItem pli)
        {
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmpsSettings) == FamilyOptions.iFamilySetInInstance_Yes)
            {
                return FamilyOptions.sSetInInstance;
            }
            else  // not shared parameter, not set in instance
            {
                int ia = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps);
                if (sBusAmpsList.Contains(ia.ToString()))
                {
                    return ia.ToString();
                }
                else return "Custom";
            }
        }

        /// <summary>
        /// Raw stored amps for the Custom text box. BusAmpsSave writes 0 here for the
        /// shared-parameter and set-in-instance choices.
        /// </summary>
        string GetBusAmpsFromInfo(PanelListItem pli)
        {
            return infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps).ToString();
        }

        /// <summary>
        /// Rebuilt on every read with no cache. It also sets the selected item, editor visibility,
        /// the amps text and the shared-parameter object as side effects, so each read re-derives
        /// them from stored data. With nothing selected it returns an empty list before touching
        /// IgnoreSave_UpdatingField.
        /// </summary>
        public List<string> BusAmpsItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0) return new List<string>();

                IgnoreSave_UpdatingField = true;

                List<string> list = new List<string>
                {
                    "60", "100", "125", "150", "200", "225", "250", "300", "400", "600", "800",
                    "1000", "1200", "1600", "2000", "2500", "3000", "3200", "4000", "5000", "6000",
                    FamilyOptions.sSharedParameter_UseParameter,
                    FamilyOptions.sSetInInstance,
                    "Custom"
                };

                string selectedItem = GetBusAmpsPulldownItemFromInfo(FirstSelectedPanelListItem);

                // The first type's decoded choice is the reference. Any difference shows Varies,
                // which is inserted at the top so the combo box can display it.
                bool hasVaried = !SelectedFamilyTypes.All(x => GetBusAmpsPulldownItemFromInfo(x) == selectedItem);

                if (hasVaried)
                {
                    selectedItem = EditMultiUtil.Varies;
                    list.Insert(0, EditMultiUtil.Varies);
                }

                // Assigned through the public setter, so SaveField is called while
                // IgnoreSave_UpdatingField is true. A Custom choice's focus request is dropped by
                // BusAmpsTextIsFocused.
                BusAmpsSelectedItem = selectedItem;

                BusAmpsTextIsVisible = false;
                BusAmpsSharedParameterIsVisible = false;

                if (selectedItem == EditMultiUtil.Varies)
                {
                    BusAmpsSelectedItem = selectedItem;

                    BusAmpsTextIsVisible = false;
                    BusAmpsSharedParameterIsVisible = false;
                }

                // For Custom, the text box shows the first type's raw amps, or Varies when the
                // selected types store different numbers. The value goes through the BusAmpsText
                // setter, which strips and saves it.
                if (selectedItem == "Custom")
                {
                    BusAmpsTextIsVisible = true;
                    BusAmpsSharedParameterIsVisible = false;

                    string busAmps = GetBusAmpsFromInfo(FirstSelectedPanelListItem);

                    bool hasVaried_Amps = !SelectedFamilyTypes.All(x => GetBusAmpsFromInfo(x) == busAmps);

                    if (hasVaried_Amps)
                    {
                        busAmps = EditMultiUtil.Varies;
                    }

                    BusAmpsText = busAmps;
                }

                

                if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    BusAmpsTextIsVisible = false;
                    BusAmpsSharedParameterIsVisible = true;

                    // The first type's saved shared-parameter string is compared with every
                    // selected type's. When all match, a DMSharedParameterClass is built from the
                    // document, that string and all selected types; otherwise a placeholder named
                    // Varies with its value set to Varies stands in. BusAmpsSharedParameterText is
                    // refreshed in both cases.
                    string busAmps_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sPanel_BusAmps_SharedParameter);
                    bool hasVaried_Amps = !SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sPanel_BusAmps_SharedParameter) == busAmps_SharedParameter);

                    if (hasVaried_Amps == false)
                    {
                        DMSharedParameterClass.ParameterClass p = new DMSharedParameterClass.ParameterClass();
                        var types = SelectedFamilyTypes.Select(x => x.type).ToList();
                        p.doc = model.doc;
                        p.savedSharedParameterString = busAmps_SharedParameter;
                        p.typeList = types;
                        busAmpsSharedParameterClassObject = new DMSharedParameterClass(p);

                        RaisePropertyChanged("BusAmpsSharedParameterText");
                    }
                    else
                    {
                        busAmpsSharedParameterClassObject = new DMSharedParameterClass { Name = EditMultiUtil.Varies };
                        busAmpsSharedParameterClassObject.SetValueToVaries();

                        RaisePropertyChanged("BusAmpsSharedParameterText");
                    }

                }

                IgnoreSave_UpdatingField = false;

                return list;

            }

        }

        string busAmpsText { get; set; }
        public string BusAmpsText
        {
            get
            {
                return busAmpsText;
            }
            set
            {
                // Input is reduced by DMUtil.StripToPositiveNumber before it is stored and saved.
                // The displayed text and the saved value are therefore both the stripped form, and
                // the notification below pushes that form back to the box.
                value = DMUtil.StripToPositiveNumber(value);

                busAmpsText = value;
                SaveField(BusAmpsTextSave, value);

                RaisePropertyChanged("BusAmpsText");
            }
        }

        string busAmpsSelectedItem { get; set; }
        public string BusAmpsSelectedItem
        {
            get
            {
                return busAmpsSelectedItem;
            }
            set
            {
                // Saves the choice and shows exactly one editor for it: the shared-parameter
                // button, the Custom text box, or neither. Custom also enables the text box and
                // asks for focus.
                busAmpsSelectedItem = value;
                SaveField(BusAmpsSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    BusAmpsTextIsVisible = false;
                    BusAmpsSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    BusAmpsTextIsVisible = true;
                    BusAmpsSharedParameterIsVisible = false;

                    BusAmpsTextIsEnabled = true;
                    BusAmpsTextIsFocused = true;
                }
                else
                {
                    BusAmpsTextIsVisible = false;
                    BusAmpsSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("BusAmpsSelectedItem");
            }
        }

        /// <summary>
        /// Registers the decoded pulldown choice. BusAmpsTextInitValue registers the raw number
        /// separately because the two callbacks write different fields.
        /// </summary>
        void BusAmpsInitValue(PanelListItem pli)
        {
            string item = GetBusAmpsPulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, BusAmpsSave, item);
        }

        void BusAmpsTextInitValue(PanelListItem pli)
        {
            string item = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps).ToString();
            InitFamilyTypeState_Add(pli.type, BusAmpsTextSave, item);
        }

        /// <summary>
        /// Writes all three bus-amp fields together, so the read order in
        /// GetBusAmpsPulldownItemFromInfo reproduces the choice. Shared parameter sets its flag,
        /// zero amps and no instance flag. Set in instance sets standard input, zero amps and the
        /// instance flag. Any other text sets standard input, the number from DMUtil.atoi, and no
        /// instance flag. A null value writes nothing.
        /// </summary>
        void BusAmpsSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps, 0);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmpsSettings, FamilyOptions.iFamilySetInInstance_No);
            }
            else if (value == FamilyOptions.sSetInInstance)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps, 0);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmpsSettings, FamilyOptions.iFamilySetInInstance_Yes);
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps, DMUtil.atoi(value));
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmpsSettings, FamilyOptions.iFamilySetInInstance_No);
            }

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Writes only the amp number and leaves the shared-parameter and instance flags as they
        /// are. A null value writes nothing.
        /// </summary>
        void BusAmpsTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps, DMUtil.atoi(value));

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        bool busAmpsSharedParameterIsVisible { get; set; }
        public bool BusAmpsSharedParameterIsVisible { get => busAmpsSharedParameterIsVisible; set
            {
                busAmpsSharedParameterIsVisible = value;
                RaisePropertyChanged(nameof(BusAmpsSharedParameterIsVisible));
            }
        }
        bool busAmpsextIsVisible { get; set; }
        public bool BusAmpsTextIsVisible { get => busAmpsextIsVisible; set 
            {
                busAmpsextIsVisible = value;
                RaisePropertyChanged(nameof(BusAmpsTextIsVisible));
            } 
        }

        /// <summary>
        /// Current bus-amps shared-parameter selection. BusAmpsItemSource builds it and the picker
        /// dialog replaces it; BusAmpsSharedParameterSave reads its SaveString. The display text is
        /// empty while it is null.
        /// </summary>
        DMSharedParameterClass busAmpsSharedParameterClassObject { get; set; }
        public string BusAmpsSharedParameterText
        {
            get
            {
                if (busAmpsSharedParameterClassObject == null) return "";
                return busAmpsSharedParameterClassObject.DialogDisplay;
            }
        }

        public bool BusAmpsSharedParameterIsEnabled
        {
            get => SharedParameterButtonIsEnabled;
        }

        public ICommand BusAmpsSharedParameter_Click { get; set; }

        /// <summary>
        /// Opens the shared-parameter picker seeded with the current parameter's name. It
        /// dereferences busAmpsSharedParameterClassObject, so it relies on BusAmpsItemSource having
        /// built it. Nothing changes unless the dialog returns true.
        /// </summary>
        public void BusAmpsSharedParameter(object obj)
        {
            var m = new SelectSharedParamModel(model.doc, busAmpsSharedParameterClassObject.Name);
            var vm = new SelectSharedParamViewModel(m);
            var v = new SelectSharedParamView(vm);

            if (v.ShowDialog() == true)
            {
                busAmpsSharedParameterClassObject = m.SelectedParameter;
                RaisePropertyChanged("BusAmpsSharedParameterText");
                // The name passed to SaveField is not what gets stored: BusAmpsSharedParameterSave
                // ignores its value argument and writes the object's SaveString for each type.
                SaveField(BusAmpsSharedParameterSave, busAmpsSharedParameterClassObject.Name);
            }
        }

        void BusAmpsSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sPanel_BusAmps_SharedParameter, busAmpsSharedParameterClassObject.SaveString);

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        #endregion

        #region Disconnect Type

        /// <summary>
        /// The disconnect-type text box is never shown; only the combo box and the shared-parameter
        /// button are used.
        /// </summary>
        public bool DisconnectTypeTextIsVisible
        {
            get => false;
        }

        public bool DisconnectTypeIsVisible
        {
            get => isPanel;
        }

        public bool DisconnectTypeComboBoxIsEnabled
        {
            get => true;
        }

        /// <summary>
        /// Checks the shared-parameter flag first. Otherwise it maps the stored code: 2 is Main
        /// Breaker, 3 is Main Fuse, and any other code is Main MLO, including 1, which
        /// DisconnectTypeSave writes for MLO and for shared parameter.
        /// </summary>
        string GetDisconnectTypePulldownItemFromInfo(PanelListItem pli)
        {
            // Shared parameter
            if (infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else // not shared parameter
            {
                string val = DistributionEquipment.sMainMLO;

                int i = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType);
                if (i== 3)
                {
                    val = DistributionEquipment.sMainFuse;
                }
                if (i == 2)
                {
                    val = DistributionEquipment.sMainBreaker;
                }
                return val;
            }
        }

        List<string> disconnectTypeItemSource { get; set; }
        /// <summary>
        /// Builds the disconnect-type choices: MLO, Breaker, Fuse and shared parameter, with Varies
        /// added at the top when the selected types disagree. It stores them in the cache. With no
        /// first selected item, selectedItem stays empty and is still compared against every
        /// selected type.
        /// </summary>
        void GetDisconnectTypeItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) disconnectTypeItemSource = new List<string>();

            IgnoreSave_UpdatingField = true;

            List<string> list = new List<string>
            {
                DistributionEquipment.sMainMLO,
                DistributionEquipment.sMainBreaker,
                DistributionEquipment.sMainFuse,
                FamilyOptions.sSharedParameter_UseParameter
            };

            string selectedItem = "";
            if (FirstSelectedPanelListItem != null)
            {
                selectedItem = GetDisconnectTypePulldownItemFromInfo(FirstSelectedPanelListItem);
            }

            bool hasVaried = !SelectedFamilyTypes.All(x => GetDisconnectTypePulldownItemFromInfo(x) == selectedItem);

            if (hasVaried)
            {
                selectedItem = EditMultiUtil.Varies;
                list.Insert(0, EditMultiUtil.Varies);
            }

            // Assigned through the public setter, so the choice goes to SaveField. Because
            // IgnoreSave_UpdatingField is true, the trip and frame list notifications are held
            // back.
            DisconnectTypeSelectedItem = selectedItem;

            DisconnectTypeSharedParameterIsVisible = false;
            if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
            {
                DisconnectTypeSharedParameterIsVisible = true;

                // As for bus amps: a matching saved string across all selected types builds a real
                // parameter object, while a mismatch builds a Varies placeholder.
                string disconnectType_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter);
                bool hasVaried_SharedParameter = !SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter) == disconnectType_SharedParameter);
                if (!hasVaried_SharedParameter)
                {
                    DMSharedParameterClass.ParameterClass p = new DMSharedParameterClass.ParameterClass();
                    var typeList = SelectedFamilyTypes.Select(x => x.type).ToList();
                    p.doc = model.doc;
                    p.savedSharedParameterString = disconnectType_SharedParameter;
                    p.typeList = typeList;
                    disconnectTypeSharedParameterClassObject = new DMSharedParameterClass(p);
                    disconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.sMainMLO;

                    // The extra display text follows the parameter's own value codes: "1" shows
                    // Main Breaker, "2" Main Fuse, Varies shows nothing, and anything else keeps
                    // Main MLO. These codes differ from the 1/2/3 codes stored in
                    // iPanel_DisconnectType.
                    if (disconnectTypeSharedParameterClassObject.Value == "1") disconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.sMainBreaker;
                    if (disconnectTypeSharedParameterClassObject.Value == "2") disconnectTypeSharedParameterClassObject.ExtraDisplayText = DistributionEquipment.sMainFuse;
                    if (disconnectTypeSharedParameterClassObject.Value == EditMultiUtil.Varies) disconnectTypeSharedParameterClassObject.ExtraDisplayText = "";

                    RaisePropertyChanged("DisconnectTypeSharedParameterText");
                }
                else
                {
                    disconnectTypeSharedParameterClassObject = new DMSharedParameterClass { Name = EditMultiUtil.Varies };
                    disconnectTypeSharedParameterClassObject.SetValueToVaries();
                    RaisePropertyChanged("DisconnectTypeSharedParameterText");
                }
            }

                IgnoreSave_UpdatingField = false;

            // The cache is filled last. DisconnectTypeItemSource calls the builder only while the
            // cache is null, so later reads reuse the list without repeating the side effects
            // above.
            disconnectTypeItemSource = list;
        }

        public List<string> DisconnectTypeItemSource
        {
            get
            {
                if (disconnectTypeItemSource == null)
                {
                    GetDisconnectTypeItemSource();
                }

                return disconnectTypeItemSource;
            }
        }

        string disconnectTypeSelectedItem { get; set; }

        public string DisconnectTypeSelectedItem
        {
            get
            {
                return disconnectTypeSelectedItem;
            }
            set
            {
                // Saves the choice and shows the shared-parameter button only for the
                // shared-parameter option.
                disconnectTypeSelectedItem = value;
                SaveField(DisconnectTypeSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    DisconnectTypeSharedParameterIsVisible = true;
                }
                else
                {
                    DisconnectTypeSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("DisconnectTypeSelectedItem");

                // Trip and frame choices depend on the disconnect type, so a user change raises
                // their lists for refresh. During builder runs the flag is set and these events
                // are skipped.
                if (!IgnoreSave_UpdatingField)
                {
                    RaisePropertyChanged("DisconnectTripItemSource");
                    RaisePropertyChanged("DisconnectFrameItemSource");
                }
            }
        }

        /// <summary>
        /// Registers each type's decoded disconnect choice with DisconnectTypeSave as its starting
        /// value.
        /// </summary>
        void DisconnectTypeInitValue(PanelListItem pli)
        {
            string item = GetDisconnectTypePulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, DisconnectTypeSave, item);
        }

        /// <summary>
        /// Maps the choice to a stored code: MLO is 1, Breaker is 2, and any other non-null text is
        /// 3. Shared parameter sets its flag and code 1, while every other choice sets standard
        /// input. Example: picking Main Fuse writes 3, which GetDisconnectTypePulldownItemFromInfo
        /// reads back as Main Fuse.
        /// </summary>
        void DisconnectTypeSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType, 1);
            }
            else if (value == DistributionEquipment.sMainMLO)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType, 1);
            }
            else if (value == DistributionEquipment.sMainBreaker)
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType, 2);
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType, 3);
            }

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        bool disconnectTypeSharedParameterIsVisible { get; set; }
        public bool DisconnectTypeSharedParameterIsVisible { get => disconnectTypeSharedParameterIsVisible; set
            {
                disconnectTypeSharedParameterIsVisible = value;
                RaisePropertyChanged(nameof(DisconnectTypeSharedParameterIsVisible));
            }
        }

        /// <summary>
        /// Holds the disconnect-type shared-parameter selection built by
        /// GetDisconnectTypeItemSource. The display text is empty while it is null.
        /// </summary>
        DMSharedParameterClass disconnectTypeSharedParameterClassObject { get; set; }
        public string DisconnectTypeSharedParameterText
        {
            get
            {
                if (disconnectTypeSharedParameterClassObject == null) return "";
                return disconnectTypeSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// Follows the same SharedParameterButtonIsEnabled value as the bus-amps shared-parameter
        /// button.
        /// </summary>
        public bool DisconnectTypeSharedParameterIsEnabled
        {
            get => SharedParameterButtonIsEnabled;
        }


        public ICommand DisconnectTypeSharedParameter_Click { get; set; }

        #endregion
    }
}
