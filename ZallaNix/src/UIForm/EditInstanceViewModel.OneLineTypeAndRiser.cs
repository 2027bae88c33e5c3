using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix;
using System;
using System.Collections.Generic;
using System.Linq;
using static ZallaNix.OneLineDiagram.CheckFamilyExistsClass;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
namespace ZallaNix.UIForm
{
    public partial class EditInstanceViewModel : ViewModelBase
    {
        #region Public Properties - One-line

        /// <summary>
        /// Initializes the property values to what they were before editing.
        /// </summary>
        /// <param name="pli"></param>
        private void OneLineGraphicsInitValue(PanelListItem pli)
        {
            // The placeholder text only needs to be recognised as a default by
            // DMFamily.IsFamilyDefault when saved back, which makes its wording irrelevant.
            string value = DMFamily.FamilyDefault("Does not matter");
            if (pli.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily0) == OneLineDiagram.OneLineFieldValue.iCustom)
            {
                string familyFile = pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OneLineFieldName.sOneLineFamily0);
                value = familyFile;
                // The stored value is a family file, but the box shows display names, so the file
                // is mapped back to its name. When no entry in the current group matches, the raw
                // file name is kept.
                OneLine oneLine = GetOneLineFromFile(oneLineGroupSelectedItem, familyFile);
                if (oneLine != null)
                {
                    value = oneLine.Name;
                }
            }
            // The captured value goes through OneLineGraphicsSave, so it must be in the same
            // display form that the save method accepts.
            InitPanelState_Add(pli.fi, OneLineGraphicsSave, value);
        }

        /// <summary>
        /// Saves the One-line Graphics value to the element
        /// </summary>
        /// <param name="pli"></param>
        /// <param name="value"></param>
        private void OneLineGraphicsSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
            int familyValue = OneLineDiagram.OneLineFieldValue.iCustom;
            string familyFile = "";
            // Three forms of default are accepted: a DMFamily default wrapper, the "Project
            // default (...)" text built for the riser default, and the bare project options text.
            // All of them store iDefault with an empty file.
            if (DMFamily.IsFamilyDefault(value) || value.StartsWith("Project default (", StringComparison.Ordinal) || value == sUseProjectOptions)
            {
                familyValue = OneLineDiagram.OneLineFieldValue.iDefault;
            }
            else
            {
                familyFile = value;
                // A display name is converted back to its family file. When the name is not found
                // in the current group it is assumed to already be a file name and is stored as
                // is.
                OneLine oneLine = GetOneLineFromName(oneLineGroupSelectedItem, value);
                if (oneLine != null)
                {
                    familyFile = oneLine.File;
                }
            }
            pli.InfoFamilyInstanceClassObject.SetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily0, familyValue);
            pli.InfoFamilyInstanceClassObject.SetString(OneLineDiagram.OneLineFieldName.sOneLineFamily0, familyFile);
            // The flag and the file are both set before a single save, so the element never holds
            // one changed without the other.
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Gets the One-line Type with (Project default) prepended.
        /// </summary>
        /// <param name="pli"></param>
        /// <returns></returns>
        private string GetOneLineTypeDefault(PanelListItem pli)
        {
            DMElementInfo infoFamily = ElementInfo.GetElementInfoReadOnly(pli.fi.Symbol.Family);
            // Families without version info have no per-type settings, so the project options are
            // used directly.
            if (infoFamily.GetInt("iVersion") <= 0)
            {
                return sUseProjectOptions;
            }

            // The family info stores an index per type name, and the one-line fields are then read
            // at that index.
            int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int familyValue = infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily0);
            // A custom family is only reported as the default when its file is one of the known
            // graphics; otherwise the project options apply.
            if (familyValue == OneLineDiagram.OneLineFieldValue.iCustom
                && OneLineListOther.Any(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily0)))
            {
                return DMFamily.FamilyDefault(infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType0));
            }
            return DMFamily.FamilyDefault(sUseProjectOptions);
        }

        /// <summary>
        /// Gets the One-line Type that has already been inserted.
        /// </summary>
        /// <param name="pli"></param>
        /// <returns></returns>
        private string GetOneLineTypeAlreadyInserted(PanelListItem pli)
        {
            // Only the first id that still resolves to a family instance is used. Deleted or
            // non-instance elements are skipped, and the fallback text is returned when none
            // remain.
            foreach (ElementId id in pli.InfoFamilyInstanceClassObject.Info.GetIdList("OL_Device"))
            {
                if (Doc.GetElement(id) is FamilyInstance device)
                {
                    return device.Symbol.Name;
                }
            }
            return "Inserted on one-line";
        }

        private bool oneLineTypeIsEnabled { get; set; }

        /// <summary>
        /// Gets and sets the OneLineTypeIsEnabled property, which is a control for the ComboBox.
        /// </summary>
        public bool OneLineTypeIsEnabled
        {
            get => oneLineTypeIsEnabled;
            set
            {
                oneLineTypeIsEnabled = value;
                RaisePropertyChanged("OneLineTypeIsEnabled");
            }
        }

        private List<string> oneLineTypeItemSource { get; set; }

        /// <summary>
        /// Gets the item source for the One-line Type ComboBox.
        /// </summary>
        public List<string> OneLineTypeItemSource
        {
            // The cached list is set only when all devices agree. Otherwise each read rebuilds the
            // list and resets the box state.
            get => oneLineTypeItemSource ?? GetOneLineTypeItemSource();
        }

        /// <summary>
        /// Gets the item source for the One-line Type ComboBox.
        /// </summary>
        /// <returns></returns>
        private List<string> GetOneLineTypeItemSource()
        {
            // The type list depends on the selected graphic, so the graphics list is built first
            // to set that selection.
            if (oneLineGraphicsItemSource == null)
            {
                oneLineGraphicsItemSource = GetOneLineGraphicsItemSource();
                RaisePropertyChanged("OneLineGraphicsItemSource");
            }

            // Devices split between drawn and not drawn cannot share an editable type, so the box
            // is locked to Varies.
            if (AnyOnOneLineDiagram && !AllOnOneLineDiagram)
            {
                SetOneLineTypeState(new List<string>() { EditMultiUtil.Varies });
                return new List<string>() { EditMultiUtil.Varies };
            }

            if (AllOnOneLineDiagram)
            {
                // Drawn devices show the type of their placed symbol, or "Varies (Already
                // inserted)" when those types differ.
                string alreadyInsertedString = GetOneLineTypeAlreadyInserted(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetOneLineTypeAlreadyInserted(x) == alreadyInsertedString))
                {
                    alreadyInsertedString = EditMultiUtil.Varies + " (Already inserted)";
                }
                SetOneLineTypeState(new List<string>() { alreadyInsertedString });
                return new List<string>() { alreadyInsertedString };
            }

            // No single graphic means no single type list, so the type box is locked to Varies.
            if (oneLineGraphicsSelectedItem == EditMultiUtil.Varies)
            {
                SetOneLineTypeState(new List<string>() { EditMultiUtil.Varies });
                return new List<string>() { EditMultiUtil.Varies };
            }

            string graphicsFile = oneLineGraphicsSelectedItem;
            OneLine oneLine = GetOneLineFromName(oneLineGroupSelectedItem, graphicsFile);
            if (oneLine != null)
            {
                graphicsFile = oneLine.File;
            }
            List<string> itemSource = OneLineDiagram.FeederGraphics.TypeList(graphicsFile, Doc).ToList();
            string sOneLineType = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OneLineFieldName.sOneLineType0);
            // Differing stored types give Varies at the top of the list with the box enabled.
            // Nothing is cached, so the list is rebuilt on the next read.
            if (!SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OneLineFieldName.sOneLineType0) == sOneLineType))
            {
                itemSource.Insert(0, EditMultiUtil.Varies);
                SetOneLineTypeState(itemSource, EditMultiUtil.Varies, true);
                return itemSource;
            }

            oneLineTypeItemSource = itemSource;
            oneLineTypeSelectedItem = sOneLineType;
            RaisePropertyChanged("OneLineTypeSelectedItem");
            OneLineTypeIsEnabled = true;
            return itemSource;
        }

        /// <summary>
        /// The OneLineTypeSelectedItem is the property bound to the One-line Type ComboBox and contains the selected item.
        /// </summary>
        public string OneLineTypeSelectedItem
        {
            get => oneLineTypeSelectedItem;
            set => SetOneLineTypeSelectedItem(value);
        }

        /// <summary>
        /// Provides function to set the OneLineTypeSelectedItem.  Saves the value.  This will trigger a one-line diagram update.
        /// </summary>
        /// <param name="value"></param>
        private void SetOneLineTypeSelectedItem(string value)
        {
            // Ignores the null or empty value WPF can push when the list is replaced, so the
            // stored type is not cleared.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            oneLineTypeSelectedItem = value;
            // Every selected device is saved before the change is raised and the diagram is
            // redrawn.
            SaveField(OneLineTypeSave, value);
            RaisePropertyChanged("OneLineTypeSelectedItem");
            UpdateOneLine();
        }

        /// <summary>
        /// Initializes the property values to what they were before editing.
        /// </summary>
        /// <param name="pli"></param>
        private void OneLineTypeInitValue(PanelListItem pli)
        {
            // The raw stored type is captured so it can be restored later through OneLineTypeSave.
            InitPanelState_Add(pli.fi, OneLineTypeSave, pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OneLineFieldName.sOneLineType0));
        }

        /// <summary>
        /// Saves the One-line Type value to the element
        /// </summary>
        /// <param name="pli"></param>
        /// <param name="value"></param>
        private void OneLineTypeSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetString(OneLineDiagram.OneLineFieldName.sOneLineType0, value);
            info.SaveDuringTransaction();
        }

        #endregion Public Properties - One-line

        #region - Public Properties - Riser

        /// <summary>
        /// Gets and sets the RiserGroupIsEnabled control.
        /// </summary>
        private bool riserGroupIsEnabled { get; set; }

        /// <summary>
        /// Gets and sets the RiserGroupIsEnabled binding.
        /// </summary>
        public bool RiserGroupIsEnabled
        {
            get => riserGroupIsEnabled;
            set
            {
                riserGroupIsEnabled = value;
                RaisePropertyChanged("RiserGroupIsEnabled");
            }
        }

        /// <summary>
        /// Gets the item source, or list of items, for the Riser Group box.  The Riser Group
        /// box is the top one in the right-side two boxies for Riser.
        /// </summary>
        public List<string> RiserGroupItemSource
        {
            get
            {
                // Built once and cached; clear riserGroupItemSource to force a rebuild.
                if (riserGroupItemSource == null)
                {
                    riserGroupItemSource = GetRiserGroupItemSource();
                }
                return riserGroupItemSource;
            }
        }

        /// <summary>
        /// This function provides the item source for the Riser Group.
        /// </summary>
        /// <returns></returns>
        private List<string> GetRiserGroupItemSource()
        {
            List<string> itemSource = model.oneLineGroups.Select(x => x.Name).ToList();
            string familyDefault = GetRiserGraphicsDefault(FirstSelectedPanelListItem);
            // The family-level default differs between the selected devices' families, so the
            // first entry becomes a default-wrapped Varies. That entry still counts as a default
            // for IsDefault-style checks.
            if (!SelectedDevices.All(x => GetRiserGraphicsDefault(x) == familyDefault))
            {
                familyDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
            }
            itemSource.Insert(0, familyDefault);

            // Some but not all devices are already drawn on the diagram, so no single group can be
            // edited for all of them and every riser box is locked to Varies.
            if (AnyOnOneLineDiagram && !AllOnOneLineDiagram)
            {
                riserGroupSelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("RiserGroupSelectedItem");
                RiserGroupIsEnabled = false;
                SetRiserGraphicAndTypeState(new List<string>() { EditMultiUtil.Varies });
                return new List<string>() { EditMultiUtil.Varies };
            }

            // When every device is already drawn, the group comes from the placed symbols rather
            // than from stored settings. It reads "Varies (Already inserted)" when those symbols
            // differ, and all three riser boxes are locked to it.
            if (AllOnOneLineDiagram)
            {
                string alreadyInsertedString = GetRiserGraphicsAlreadyInserted(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetRiserGraphicsAlreadyInserted(x) == alreadyInsertedString))
                {
                    alreadyInsertedString = EditMultiUtil.Varies + " (Already inserted)";
                }
                riserGroupSelectedItem = alreadyInsertedString;
                RaisePropertyChanged("RiserGroupSelectedItem");
                RiserGroupIsEnabled = false;
                riserGroupItemSource = new List<string>() { alreadyInsertedString };
                SetRiserGraphicAndTypeState(new List<string>() { alreadyInsertedString });
                return new List<string>() { alreadyInsertedString };
            }

            RiserGroupIsEnabled = true;
            // familyDefault is passed in so a device with no custom riser family reports the same
            // default text used as the first list entry, which lets the comparison below and the
            // check at the selectedItem == familyDefault step match.
            string selectedItem = GetOneLineGroupFromInstance(FirstSelectedPanelListItem, familyDefault, OneLineDiagram.OneLineFieldName.iRiserFamily0, OneLineDiagram.OneLineFieldName.sRiserFamily0);
            // Selected devices disagree on their riser group. Varies is put at the top of the
            // returned list while the cached list holds only Varies, and both lower boxes are
            // locked.
            if (!SelectedDevices.All(x => GetOneLineGroupFromInstance(x, familyDefault, OneLineDiagram.OneLineFieldName.iRiserFamily0, OneLineDiagram.OneLineFieldName.sRiserFamily0) == selectedItem))
            {
                riserGroupSelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("RiserGroupSelectedItem");
                RiserGroupIsEnabled = true;
                riserGroupItemSource = new List<string>() { EditMultiUtil.Varies };
                SetRiserGraphicAndTypeState(new List<string>() { EditMultiUtil.Varies });
                itemSource.Insert(0, EditMultiUtil.Varies);
                return itemSource;
            }

            // The stored group may not be one of the model's groups. It is inserted at index 1,
            // just after the default entry at index 0, so the saved value can still be shown as
            // selected.
            if (!itemSource.Contains(selectedItem))
            {
                itemSource.Insert(1, selectedItem);
            }

            // A default selection needs no graphics or type choice, so the lower boxes are locked
            // to the default text instead of being rebuilt.
            if (selectedItem == familyDefault)
            {
                riserGroupItemSource = itemSource;
                riserGroupSelectedItem = selectedItem;
                RaisePropertyChanged("RiserGroupSelectedItem");
                SetRiserGraphicAndTypeState(new List<string>() { selectedItem });
                return itemSource;
            }

            riserGroupItemSource = itemSource;
            RaisePropertyChanged("RiserGroupItemSource");
            riserGroupSelectedItem = selectedItem;
            RaisePropertyChanged("RiserGroupSelectedItem");
            // A concrete group is selected, so both lower boxes are unlocked and build their own
            // lists lazily.
            SetRiserGraphicAndTypeState(null);
            return itemSource;
        }

        /// <summary>
        /// This function sets the item source and enabled status for the
        /// boxes below the Riser Group, or Riser Graphics and Riser Type.
        /// </summary>
        /// <param name="itemSource"></param>
        private void SetRiserGraphicAndTypeState(List<string> itemSource)
        {
            SetRiserGraphicState(itemSource);
            SetRiserTypeState(itemSource);
        }

        /// <summary>
        /// This function sets the item source and enabled status for the
        /// box below the Riser Group, or Riser Graphics.
        /// </summary>
        /// <param name="itemSource"></param>
        private void SetRiserGraphicState(List<string> itemSource)
        {
            riserGraphicsItemSource = itemSource;
            RaisePropertyChanged("RiserGraphicsItemSource");
            // A null list means "unlocked": the box is enabled with an empty selection and its
            // getter rebuilds the real list on next read. Any non-null list locks the box to its
            // first entry, so the list must not be empty or First() throws.
            string selectedItem = itemSource == null ? "" : itemSource.First();
            bool isEnabled = itemSource == null;
            riserGraphicsSelectedItem = selectedItem;
            RaisePropertyChanged("RiserGraphicsSelectedItem");
            RiserGraphicsIsEnabled = isEnabled;
        }

        /// <summary>
        /// This function sets the item source and enabled status for the
        /// box below the Riser Graphics, or Riser Type.
        /// </summary>
        /// <param name="itemSource"></param>
        private void SetRiserTypeState(List<string> itemSource)
        {
            riserTypeItemSource = itemSource;
            RaisePropertyChanged("RiserTypeItemSource");
            // Same convention as the Riser Graphics box: null enables the box with an empty
            // selection, and a non-null list locks it to its first entry, which must exist.
            string selectedItem = itemSource == null ? "" : itemSource.First();
            bool isEnabled = itemSource == null;
            riserTypeSelectedItem = selectedItem;
            RaisePropertyChanged("RiserTypeSelectedItem");
            RiserTypeIsEnabled = isEnabled;
        }

        /// <summary>
        /// This function sets the item source and enabled status for the
        /// box below the Riser Group, or Riser Graphics.
        /// </summary>
        /// <param name="itemSource"></param>
        private void SetRiserGraphicState(List<string> itemSource, string selectedItem, bool isEnabled)
        {
            riserGraphicsItemSource = itemSource;
            RaisePropertyChanged("RiserGraphicsItemSource");
            riserGraphicsSelectedItem = selectedItem;
            RaisePropertyChanged("RiserGraphicsSelectedItem");
            RiserGraphicsIsEnabled = isEnabled;
        }

        /// <summary>
        /// This function sets the item source and enabled status for the
        /// box below the Riser Graphics, or Riser Type.
        /// </summary>
        /// <param name="itemSource"></param>
        private void SetRiserTypeState(List<string> itemSource, string selectedItem, bool isEnabled)
        {
            riserTypeItemSource = itemSource;
            RaisePropertyChanged("RiserTypeItemSource");
            riserTypeSelectedItem = selectedItem;
            RaisePropertyChanged("RiserTypeSelectedItem");
            RiserTypeIsEnabled = isEnabled;
        }

        /// <summary>
        /// Item selected for the Riser Group, or the first box in the Riser column
        /// </summary>
        private string riserGroupSelectedItem { get; set; }

        /// <summary>
        /// Gets and sets the RiserGroupSelectedItem.  This is what we want to use
        /// to set the selection for the box.  GetRiserGroupItemSource is employed to
        /// set the set.
        /// </summary>
        public string RiserGroupSelectedItem
        {
            get => riserGroupSelectedItem;
            set => SetRiserGroupSelectedItem(value);
        }

        /// <summary>
        /// Sets the RiserGroupSelectedItem
        /// </summary>
        /// <param name="value"></param>
        private void SetRiserGroupSelectedItem(string value)
        {
            riserGroupSelectedItem = value;
            RaisePropertyChanged("RiserGroupSelectedItem");
            // Varies and default entries carry no graphics list of their own, so both lower boxes
            // show just that one entry and stay disabled.
            if (IsVaries(value) || IsDefault(value))
            {
                SaveField(RiserGraphicsSave, value);
                SetRiserGraphicAndTypeState(new List<string>() { value });
                // Varies means the devices keep their own differing values, so the diagram is
                // refreshed only when a concrete default was chosen.
                if (value != EditMultiUtil.Varies)
                {
                    UpdateOneLine();
                }
            }
            else
            {
                // A real group was picked, so every selected device is given the group's first
                // graphic and that graphic's first type before the boxes are rebuilt. This keeps
                // the saved fields consistent with the new group even if the user never touches
                // the lower boxes. An empty group saves nothing here.
                OneLine firstOneLine = GetOneLines(riserGroupSelectedItem).FirstOrDefault();
                if (firstOneLine != null)
                {
                    SaveField(RiserGraphicsSave, firstOneLine.Name);
                    List<string> typeList = OneLineDiagram.EquipmentGraphics.TypeList(firstOneLine.File, model.Doc);
                    if (typeList.Count > 0)
                    {
                        SaveField(RiserTypeSave, typeList.First());
                    }
                }
                SetRiserGraphicAndTypeState(null);
                // SetRiserGraphicAndTypeState(null) makes the Riser Graphics getter rebuild its
                // list for the newly chosen group, so the current graphic may not be in it; when
                // it is missing the first graphic of the group is selected through the public
                // setter, which also saves it and updates the Riser Type box.
                if (!RiserGraphicsItemSource.Contains(riserGraphicsSelectedItem))
                {
                    RiserGraphicsSelectedItem = RiserGraphicsItemSource.FirstOrDefault();
                    UpdateOneLine();
                }
            }
        }

        /// <summary>
        /// Gets the default Riser Graphics for the current PanelListItem
        /// </summary>
        /// <param name="pli"></param>
        /// <returns></returns>
        private string GetRiserGraphicsDefault(PanelListItem pli)
        {
            // Families without version info carry no per-type riser settings.
            DMElementInfo infoFamily = ElementInfo.GetElementInfoReadOnly(pli.fi.Symbol.Family);
            if (infoFamily.GetInt("iVersion") <= 0)
            {
                return sUseProjectOptions;
            }

            int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int familyValue = infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily0);
            if (familyValue == OneLineDiagram.OneLineFieldValue.iCustom
                && OneLineListOther.Any(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0)))
            {
                OneLine oneLine = OneLineListOther.First(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0));
                return DMFamily.FamilyDefault(oneLine.Name);
            }
            // This wording is matched by the StartsWith checks in both save methods, so it must
            // stay in step with them.
            return "Project default (" + sUseProjectOptions + ")";
        }

        /// <summary>
        /// Gets the Riser Graphic that has already been inserted.
        /// </summary>
        /// <param name="pli"></param>
        /// <returns></returns>
        private string GetRiserGraphicsAlreadyInserted(PanelListItem pli)
        {
            // The placed symbol's family file is shown by its graphic name when a known graphic
            // matches, and the "(Already inserted)" suffix marks it for comparison across devices.
            foreach (ElementId id in pli.InfoFamilyInstanceClassObject.Info.GetIdList("OL_Device"))
            {
                if (Doc.GetElement(id) is FamilyInstance device)
                {
                    string graphicName = device.Symbol.FamilyName;
                    foreach (OneLine oneLine in OneLineListOther)
                    {
                        if (oneLine.File == device.Symbol.FamilyName)
                        {
                            graphicName = oneLine.Name;
                        }
                    }
                    return graphicName + " (Already inserted)";
                }
            }
            return "Inserted on one-line";
        }

        /// <summary>
        /// Controls whether the Riser Graphics box is enabled.
        /// </summary>
        private bool riserGraphicsIsEnabled { get; set; }

        /// <summary>
        /// Gets and sets the Riser Graphics enabled property for the ComboBox binding.
        /// </summary>
        public bool RiserGraphicsIsEnabled
        {
            get => riserGraphicsIsEnabled;
            set
            {
                riserGraphicsIsEnabled = value;
                RaisePropertyChanged("RiserGraphicsIsEnabled");
            }
        }

        /// <summary>
        /// Provides backing item source for the Riser Graphics ComboBox.
        /// </summary>
        private List<string> riserGraphicsItemSource { get; set; }

        /// <summary>
        /// Gets the ItemSource for the Riser Graphics drop-down.
        /// </summary>
        public List<string> RiserGraphicsItemSource
        {
            // A null backing list means the box is unlocked and should be rebuilt from the current
            // group.
            get => riserGraphicsItemSource ?? GetRiserGraphicsItemSource();
        }

        private List<string> GetRiserGraphicsItemSource()
        {
            // The group box must be resolved first, because its selection decides what this list
            // contains. Building it can also lock or unlock this box as a side effect.
            if (riserGroupItemSource == null)
            {
                riserGroupItemSource = GetRiserGroupItemSource();
                RaisePropertyChanged("RiserGroupItemSource");
            }

            // With nothing selected, FirstSelectedPanelListItem below cannot be used, so an empty
            // list is returned and no state is changed.
            if (SelectedDevices.Count == 0)
            {
                return new List<string>();
            }

            if (IsVaries(riserGroupSelectedItem) || IsDefault(riserGroupSelectedItem))
            {
                SetRiserGraphicAndTypeState(new List<string>() { riserGroupSelectedItem });
                return new List<string>() { riserGroupSelectedItem };
            }

            riserGraphicsItemSource = new List<string>();
            List<string> itemSource;
            // The custom group lists each selected device's own stored riser graphic, one entry
            // per device, so duplicates can appear when devices share a graphic.
            if (riserGroupSelectedItem == sCustomGraphicGroup)
            {
                itemSource = new List<string>();
                foreach (PanelListItem pli in selectedDevices)
                {
                    itemSource.Add(GetOneLineGraphicFromInfo(pli, OneLineDiagram.OneLineFieldName.sRiserFamily0));
                }
            }
            else
            {
                itemSource = GetOneLines(riserGroupSelectedItem).Select(x => x.Name).ToList();
            }

            string selectedItem = GetOneLineGraphicFromInfo(FirstSelectedPanelListItem, OneLineDiagram.OneLineFieldName.sRiserFamily0);
            // When devices disagree on the graphic, the box offers Varies plus the choices and
            // stays enabled, while Riser Type is locked to Varies until one graphic is chosen.
            if (!SelectedDevices.All(x => GetOneLineGraphicFromInfo(x, OneLineDiagram.OneLineFieldName.sRiserFamily0) == selectedItem))
            {
                riserGraphicsSelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("RiserGraphicsSelectedItem");
                itemSource.Insert(0, EditMultiUtil.Varies);
                SetRiserGraphicState(itemSource, EditMultiUtil.Varies, true);
                SetRiserTypeState(new List<string>() { EditMultiUtil.Varies });
                return itemSource;
            }

            riserGraphicsItemSource = itemSource;
            riserGraphicsSelectedItem = selectedItem;
            RiserGraphicsIsEnabled = true;
            RaisePropertyChanged("RiserGraphicsSelectedItem");
            return itemSource;
        }

        /// <summary>
        /// Gets and sets the Riser Graphic that is selected.  Sets the item source
        /// and list selection.  Performs the necessary checks.
        /// </summary>
        public string RiserGraphicsSelectedItem
        {
            get => riserGraphicsSelectedItem;
            set => SetRiserGraphicsSelectedItem(value);
        }

        /// <summary>
        /// Sets the Riser Graphic combobox selected item.  Includes logic to determine
        /// if Varies is selected, updates the one-line diagram, and
        /// save to element.
        /// </summary>
        /// <param name="value"></param>
        private void SetRiserGraphicsSelectedItem(string value)
        {
            riserGraphicsSelectedItem = value;
            // Saved before the type box is rebuilt, so that rebuild reads the new graphic from the
            // devices.
            SaveField(RiserGraphicsSave, value);
            RaisePropertyChanged("RiserGraphicsSelectedItem");
            if (IsVaries(value))
            {
                SetRiserTypeState(new List<string>() { value });
            }
            else
            {
                SetRiserTypeState(null);
                // Unlocking the type box forces its list to rebuild for the new graphic. A
                // previous type that is not valid for it is replaced by the first available type,
                // saved through the public setter.
                if (!RiserTypeItemSource.Contains(riserTypeSelectedItem))
                {
                    RiserTypeSelectedItem = RiserTypeItemSource.FirstOrDefault();
                }
                UpdateOneLine();
                // The graphic's family file is looked up so its family can be checked and loaded
                // into the document for the diagram; names without a matching entry skip that
                // check.
                OneLine oneLine = GetOneLineFromName(riserGroupSelectedItem, value);
                if (oneLine != null)
                {
                    CheckFamilyExists(Doc, oneLine.File, CallFromEnum.GENERAL);
                }
            }
        }

        /// <summary>
        /// Initializes the property values to what they were before editing.
        /// </summary>
        /// <param name="pli"></param>
        private void RiserGraphicsInitValue(PanelListItem pli)
        {
            // The placeholder text only needs to be recognised as a default by
            // DMFamily.IsFamilyDefault when restored; its wording does not matter.
            string value = DMFamily.FamilyDefault("Does not matter");
            if (pli.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0) == OneLineDiagram.OneLineFieldValue.iCustom)
            {
                string familyFile = pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0);
                value = familyFile;
                // The stored riser family file is mapped to its display name in the currently
                // selected riser group, keeping the raw file when no match exists.
                OneLine oneLine = GetOneLineFromFile(riserGroupSelectedItem, familyFile);
                if (oneLine != null)
                {
                    value = oneLine.Name;
                }
            }
            InitPanelState_Add(pli.fi, RiserGraphicsSave, value);
        }

        /// <summary>
        /// Saves the Riser Graphics value to the element
        /// </summary>
        /// <param name="pli"></param>
        /// <param name="value"></param>
        private void RiserGraphicsSave(PanelListItem pli, string value)
        {
            DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
            int familyValue = OneLineDiagram.OneLineFieldValue.iCustom;
            string familyFile = "";
            // Riser saves accept the same three default forms as the one-line save. Any of them
            // stores iDefault with an empty family file.
            if (DMFamily.IsFamilyDefault(value) || value.StartsWith("Project default (", StringComparison.Ordinal) || value == sUseProjectOptions)
            {
                familyValue = OneLineDiagram.OneLineFieldValue.iDefault;
            }
            else
            {
                familyFile = value;
                // Name lookup uses the riser group that is currently selected. A name not found
                // there is saved as though it were already a family file.
                OneLine oneLine = GetOneLineFromName(riserGroupSelectedItem, value);
                if (oneLine != null)
                {
                    familyFile = oneLine.File;
                }
            }
            pli.InfoFamilyInstanceClassObject.SetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0, familyValue);
            pli.InfoFamilyInstanceClassObject.SetString(OneLineDiagram.OneLineFieldName.sRiserFamily0, familyFile);
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Gets the default Riser Type for the current PanelListItem
        /// </summary>
        /// <param name="pli"></param>
        /// <returns></returns>
        private string GetRiserTypeDefault(PanelListItem pli)
        {
            // Families without version info carry no per-type riser settings, so the project
            // options are returned.
            DMElementInfo infoFamily = ElementInfo.GetElementInfoReadOnly(pli.fi.Symbol.Family);
            if (infoFamily.GetInt("iVersion") <= 0)
            {
                return sUseProjectOptions;
            }

            int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int familyValue = infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily0);
            if (familyValue == OneLineDiagram.OneLineFieldValue.iCustom
                && OneLineListOther.Any(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0)))
            {
                return DMFamily.FamilyDefault(infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType0));
            }
            return DMFamily.FamilyDefault(sUseProjectOptions);
        }

        /// <summary>
        /// Gets the Riser Type that has already been inserted.
        /// </summary>
        /// <param name="pli"></param>
        /// <returns></returns>
        private string GetRiserTypeAlreadyInserted(PanelListItem pli)
        {
            // Only the first id that still resolves to a family instance is used, and the symbol
            // name is its type.
            foreach (ElementId id in pli.InfoFamilyInstanceClassObject.Info.GetIdList("OL_Device"))
            {
                if (Doc.GetElement(id) is FamilyInstance device)
                {
                    return device.Symbol.Name;
                }
            }
            return "Inserted on one-line";
        }

        private bool riserTypeIsEnabled { get; set; }

        /// <summary>
        /// Gets and sets the RiserTypeIsEnabled property, which is a control for the ComboBox.
        /// </summary>
        public bool RiserTypeIsEnabled
        {
            get => riserTypeIsEnabled;
            set
            {
                riserTypeIsEnabled = value;
                RaisePropertyChanged("RiserTypeIsEnabled");
            }
        }

        private List<string> riserTypeItemSource { get; set; }

        /// <summary>
        /// Gets the item source for the Riser Type ComboBox.
        /// </summary>
        public List<string> RiserTypeItemSource
        {
            get => riserTypeItemSource ?? GetRiserTypeItemSource();
        }

        #endregion - Public Properties - Riser
    }
}
