/*
 * Backs the one-line graphic section of the panel edit form as three chained drop-downs: group,
 * family and type. Each item source is built lazily on first read, and each builder first forces
 * the list above it, so reading the type list fills the family list, which in turn fills the group
 * list. The chosen group limits what GetOneLines returns, so every name-to-file lookup in
 * GetOneLineName and GetOneLineFile depends on oneLineGroupSelectedItem already being set. Setters
 * store choices through SaveField with the OneLineFamilySave or OneLineTypeSave callbacks and then
 * call UpdateOneLine. When the selected panels disagree, a list shows the Varies entry instead of
 * a value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using System.Windows.Forms;
using Autodesk.Revit.DB.Electrical;

using DRAWING = System.Drawing;
using System.Linq.Expressions;
using static ZallaNix.OneLineDiagram;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
    {
        // One-Line
        #region One-Line

        public bool OneLineGroupIsEnabled
        {
            get => oneLineGroupIsEnabled;
            // Raises the change notification on every assignment, even when the value is the same.
            set
            {
                oneLineGroupIsEnabled = value;
                this.RaisePropertyChanged("OneLineGroupIsEnabled");
            }
        }

        /// <summary>
        /// Returns the group name shown for one panel. A panel without a custom one-line family
        /// gets familyDefault. A custom panel gets the name of the group that owns its stored
        /// graphic file.
        /// </summary>
        private string GetOneLineGroupFromInstance(PanelListItem pli, string familyDefault)
        {
            if (!pli.InfoPanelClassObject.GetBool("bCustomOneLineFamily"))
            {
                return familyDefault;
            }

            string sCustomOneLineFamily = pli.InfoPanelClassObject.GetString("sCustomOneLineFamily");
            if (Model.oneLineOneLines.Any(x => x.File == sCustomOneLineFamily))
            {
                // Finds the one-line whose File equals the panel's stored custom file; the display
                // name is not used for this match.
                OneLine oneLine = Model.oneLineOneLines.First(x => x.File == sCustomOneLineFamily);
                List<Group> groups = Model.oneLineGroupsPanel;
                // Picks panel or transformer groups from this item's own instance, while
                // OneLineGroups decides from the first selected instance only.
                if (DistributionEquipment.IsXFMR(pli.fi))
                {
                    groups = Model.oneLineGroupsTransformer;
                }
                if (groups.Any(x => x.Id == oneLine.GroupId))
                {
                    return groups.First(x => x.Id == oneLine.GroupId).Name;
                }
            }
            // Reached when the stored file matches no known one-line, or its GroupId is in neither
            // group list.
            return sCustomGraphicGroup;
        }

        public List<string> OneLineGroupItemSource
        {
            get
            {
                // Built once and then cached; the builders below also assign this field directly.
                if (oneLineGroupItemSource == null)
                {
                    oneLineGroupItemSource = GetOneLineGroupItemSource();
                }
                return oneLineGroupItemSource;
            }
        }

        /// <summary>
        /// Chooses the transformer group list or the panel group list. Only the first selected
        /// instance decides, so a mixed selection follows whichever item comes first.
        /// </summary>
        private List<Group> OneLineGroups()
        {
            List<OneLineDiagram.EquipmentGraphics.Group> groups = Model.oneLineGroupsPanel;
            if (DistributionEquipment.IsXFMR(FirstSelectedFamilyInstance))
            {
                groups = Model.oneLineGroupsTransformer;
            }
            return groups;
        }

        /// <summary>
        /// Builds the group drop-down and sets the selected group as a side effect. For groups G1
        /// and G2, a shared default D and a custom group C, the list becomes [D, C, G1, G2]. When
        /// the selected panels disagree on their group, it becomes [Varies, D, G1, G2].
        /// </summary>
        private List<string> GetOneLineGroupItemSource()
        {
            // we need to temporarily set this to false to prepopulate the information correctly
            IgnoreSave_UpdatingField = false;

            // Get a list of groups in the correct for this equipment (transformer vs any other type).
            // This will all come from the 2nd tab named "Groups", unless any manual adjustments have
            // been made.
            List<string> items = OneLineGroups().Select(x => x.Name).ToList();

            // Handle Riser Devices
            if (SelectedPanels.Any(x => OneLineDiagram.IsDeviceOnOneLine(x.fi)))
            {
                // If any selected item is a device placed on the one-line, the group is locked to
                // a single entry. That entry is Varies when only some of the items are such
                // devices.
                string updatedGroupName = Display_Strings.InsertedOnOneLine;
                if (!SelectedPanels.All(x => OneLineDiagram.IsDeviceOnOneLine(x.fi)))
                {
                    updatedGroupName = EditMultiUtil.Varies;
                }
                // Writes the backing field rather than the property, so the setter's SaveField and
                // UpdateOneLine are not triggered while the list is being built.
                oneLineGroupSelectedItem = updatedGroupName;
                RaisePropertyChanged("OneLineGroupSelectedItem");

                // Disables the group drop-down, so a device's group cannot be changed from here.
                OneLineGroupIsEnabled = false;

                SetOneLineFamilyAndTypeState(new List<string>() { updatedGroupName });

                // we need to temporarily set this to false to prepopulate the information correctly
                IgnoreSave_UpdatingField = false;

                return new List<string>() { updatedGroupName };
            }

            // Handle a normal one-line item (not a device)
            string GraphicFamilyDefault;
            string TypeDefault;
            // The first selected item supplies the reference graphic that every other item is
            // compared against.
            GetOneLineGraphicAndTypeFromFamily(FirstSelectedPanelListItem, out GraphicFamilyDefault, out TypeDefault);
            // Once any item differs, the default becomes Varies and stays so, since no later
            // graphic equals Varies. For graphics A, A, B the result is Varies.
            foreach (var item in SelectedPanels)
            {
                string graphicFamily;
                string type;
                GetOneLineGraphicAndTypeFromFamily(item, out graphicFamily, out type);
                if (graphicFamily != GraphicFamilyDefault)
                {
                    GraphicFamilyDefault = EditMultiUtil.Varies;
                }
            }
            // Applied only when every selected item has the bitPanelOrLoad bit set in its device
            // type.
            if (SelectedPanels.All(x => (x.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & (int)DeviceType.bitPanelOrLoad) != 0))
            {
                GraphicFamilyDefault = DMFamily.FamilyDefault(GraphicFamilyDefault);
            }

            // Places the family default at index 0, ahead of all named groups.
            items.Insert(0, GraphicFamilyDefault);

            OneLineGroupIsEnabled = true;

            // For example "Equipment" or "Branch Circuit Panel" or "Group 1"
            string selectedItem = GetOneLineGroupFromInstance(FirstSelectedPanelListItem, GraphicFamilyDefault);

            // If they are not all the same, then set them all Varies and disable the family and type drop-downs
            if (!SelectedPanels.All(x => GetOneLineGroupFromInstance(x, GraphicFamilyDefault) == selectedItem))
            {
                // Mixed groups: Varies becomes the selection, but the drop-down stays enabled so
                // one group can be assigned to all selected items.
                oneLineGroupSelectedItem = EditMultiUtil.Varies;

                RaisePropertyChanged("OneLineGroupSelectedItem");

                OneLineGroupIsEnabled = true;

                SetOneLineFamilyAndTypeState(new List<string>() { EditMultiUtil.Varies });

                // we need to temporarily set this to false to prepopulate the information correctly
                IgnoreSave_UpdatingField = false;

                // we want to insert Varies to avoid the new selected item message
                items.Insert(0, EditMultiUtil.Varies);

                return items;
            }

            // we need to insert in position 1. so that they appear in the correct order in the drop down
            // if any selected items are custom graphics 
            if (!items.Contains(selectedItem))
            {
                // A group missing from the list, such as the custom graphic group, goes at index
                // 1, right after the default entry.
                items.Insert(1, selectedItem);
            }

            // if we have default, then mark the family and type as empty
            // but show the group as populated
            if (selectedItem == GraphicFamilyDefault)
            {
                // Default selected: only the group shows as filled, while the family and type
                // drop-downs are locked to the default entry.
                oneLineGroupItemSource = items;
                oneLineGroupSelectedItem = selectedItem;
                RaisePropertyChanged("OneLineGroupSelectedItem");

                SetOneLineFamilyAndTypeState(new List<string>() { GraphicFamilyDefault });

                // we need to temporarily set this to false to prepopulate the information correctly
                IgnoreSave_UpdatingField = false;

                return items;
            }

            // Update the fields with the actual values
            oneLineGroupItemSource = items;
            // A real group is selected and is written to the backing field, again without
            // triggering a save.
            oneLineGroupSelectedItem = selectedItem;
            RaisePropertyChanged("OneLineGroupSelectedItem");

            // Unlike the other branches, this passes null instead of a one-entry list, because the
            // family and type lists come from the chosen group.
            SetOneLineFamilyAndTypeState(null);

            // we need to temporarily set this to false to prepopulate the information correctly
            IgnoreSave_UpdatingField = false;

            return items;
        }

        /// <summary>
        /// Backing store, written directly by the builders to avoid the save side effects of the
        /// public setter.
        /// </summary>
        private string oneLineGroupSelectedItem { get; set; }
        public string OneLineGroupSelectedItem
        {
            get => oneLineGroupSelectedItem;
            set => SetOneLineGroupSelectedItem(value);
        }
        
        /// <summary>
        /// Handles a group picked in the drop-down: stores it, moves the family choice to the new
        /// group, and redraws.
        /// </summary>
        private void SetOneLineGroupSelectedItem(string value)
        {
            // Must be assigned before GetOneLines is called, because that call reads it to decide
            // which group's one-lines to return.
            oneLineGroupSelectedItem = value;
            this.RaisePropertyChanged("OneLineGroupSelectedItem");
            // Varies, family default and project graphic are stored as-is and lock the family and
            // type drop-downs to that single value.
            if (value == EditMultiUtil.Varies || DMFamily.IsFamilyDefault(value) || value == Display_Strings.sUseProjectOneLineGraphic)
            {
                SaveField(OneLineFamilySave, value);

                SetOneLineFamilyAndTypeState(new List<string>() { value });

                UpdateOneLine();
                return;
            }

            // Uses the first one-line of the newly chosen group as its starting family.
            OneLine tempOne = GetOneLines().FirstOrDefault();
            if (tempOne != null)
            {
                // Saves the display name; OneLineFamilySave turns it back into a file through the
                // group set above.
                SaveField(OneLineFamilySave, tempOne.Name);

                List<string> typeList = OneLineDiagram.EquipmentGraphics.TypeList(tempOne.File, doc);
                // A family with no types leaves the stored type untouched.
                if (typeList.Count > 0)
                {
                    SaveField(OneLineTypeSave, typeList.First());
                }
            }

            SetOneLineFamilyAndTypeState(null);
            // FirstOrDefault gives null on an empty list, and the family setter ignores null, so
            // nothing is saved in that case.
            OneLineFamilySelectedItem = OneLineFamilyItemSource.FirstOrDefault();

            UpdateOneLine();
        }

        /// <summary>
        /// Returns the Group matching the selected group name. With nothing selected it returns the
        /// first group.
        /// </summary>
        private OneLineDiagram.EquipmentGraphics.Group GetSelectedRiserGroup()
        {
            List<OneLineDiagram.EquipmentGraphics.Group> groups = OneLineGroups();
            if (groups == null || groups.Count == 0)
            {
                return null;
            }
            if (oneLineGroupSelectedItem == null)
            {
                return groups.FirstOrDefault();
            }
            // Returns null when the selection is Varies, a default or a name outside this list,
            // such as the custom graphic group.
            return groups.FirstOrDefault(x => x.Name == oneLineGroupSelectedItem);
        }

        /// <summary>
        /// Lists the one-lines belonging to the selected group. It returns an empty list, never
        /// null, when no group matches.
        /// </summary>
        private List<OneLine> GetOneLines()
        {
            Group selectedGroup = GetSelectedRiserGroup();
            if (selectedGroup == null)
            {
                return new List<OneLine>();
            }
            return Model.oneLineOneLines.Where(x => x.GroupId == selectedGroup.Id).ToList();
        }

        public bool OneLineFamilyVisible
        {
            get
            {
                // Hidden when nothing is selected, or when the selection mixes transformers with
                // other equipment.
                if (SelectedPanels.Count == 0)
                    return false;
                bool isXFMR = DistributionEquipment.IsXFMR(FirstSelectedFamilyInstance);
                if (!SelectedPanels.All(x => DistributionEquipment.IsXFMR(x.fi) == isXFMR))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Backing field for OneLineFamilyIsEnabled.
        /// </summary>
        private bool _oneLineFamilyIsEnabled { get; set; }
        public bool OneLineFamilyIsEnabled
        {
            get => _oneLineFamilyIsEnabled;
            set 
            { 
                _oneLineFamilyIsEnabled = value;
                this.RaisePropertyChanged("OneLineFamilyIsEnabled");
            }
        }

        /// <summary>
        /// Derives the graphic and type an item gets from its family type settings. The result is a
        /// single name, or "one-line / riser" when the two differ. Results are cached per PanelId
        /// only when the one-line graphic is custom.
        /// </summary>
        private void GetOneLineGraphicAndTypeFromFamily(PanelListItem pli, out string sOneLineGraphic, out string sOneLineType)
        {
            if (pli == null)
            {
                // Without an item, both outputs fall back to the project one-line graphic.
                sOneLineGraphic = Display_Strings.sUseProjectOneLineGraphic;
                sOneLineType = Display_Strings.sUseProjectOneLineGraphic;
            }

            else if (_oneLineGraphicFamilyCache.ContainsKey(pli.PanelId) && _oneLineTypeFamilyCache.ContainsKey(pli.PanelId))
            {
                // Cache hit. Only the graphic passes through GetOneLineName, which returns it
                // unchanged unless it matches a file in the current group.
                sOneLineGraphic = _oneLineGraphicFamilyCache[pli.PanelId];
                sOneLineType = _oneLineTypeFamilyCache[pli.PanelId];
                sOneLineGraphic = GetOneLineName(sOneLineGraphic);
            }

            else
            {
                FamilySymbol fs = pli.fi.Symbol;
                DMElementInfo einfo = pli.InfoFamilyClassObject.Info;
                // The subtype index is looked up from the symbol's name and selects which stored
                // type row the fields below are read from.
                int subType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(fs.Name));
                List<FamilyInstance> downstreamPanels = DistributionEquipment.FindDownstreamPanels(pli.fi, DistributionEquipment.SortOrder.equipmentName, true);

                sOneLineGraphic = Display_Strings.sUseProjectOneLineGraphic;
                // Both outputs start at the project graphic, so fields not marked iCustom keep
                // that value.
                sOneLineType = Display_Strings.sUseProjectOneLineGraphic;

                // Picks the field set by the number of downstream panels: 0 uses the 0 fields, 1
                // uses the 1 fields, and 2 or more use the 2 fields. Equipment that is not a panel
                // always takes this first branch.
                if (downstreamPanels.Count == 0 || !DistributionEquipment.IsPanel(pli.fi))
                {
                    // The graphic and its type are read only when iOneLineFamily0 equals iCustom;
                    // otherwise both stay the project graphic.
                    string graphic0 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iOneLineFamily0) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sOneLineFamily0) : Display_Strings.sUseProjectOneLineGraphic;
                    string type0 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iOneLineFamily0) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sOneLineType0) : Display_Strings.sUseProjectOneLineGraphic;
                    if (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iOneLineFamily0) == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        _oneLineGraphicFamilyCache[pli.PanelId] = sOneLineGraphic;
                        _oneLineTypeFamilyCache[pli.PanelId] = sOneLineType;
                    }

                    // The riser pair has its own flag, iRiserFamily0, checked separately from the
                    // one-line flag.
                    string graphicRiser0 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iRiserFamily0) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sRiserFamily0) : Display_Strings.sUseProjectOneLineGraphic;
                    string typeRiser0 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iRiserFamily0) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sRiserType0) : Display_Strings.sUseProjectOneLineGraphic;

                    // Turns files into display names before comparing, so one file used for both
                    // views gives a single name.
                    graphic0 = GetOneLineName(graphic0);
                    graphicRiser0 = GetOneLineName(graphicRiser0);
                    // If the one-line graphic is X and the riser is Y, the result is "X / Y". If
                    // both are the project graphic, the result is that single value.
                    if (graphic0 == graphicRiser0)
                    {
                        sOneLineGraphic = graphic0;
                    }
                    else
                    {
                        sOneLineGraphic = graphic0 + " / " + graphicRiser0;
                    }

                    if (type0 == typeRiser0)
                    {
                        sOneLineType = type0;
                    }
                    else
                    {
                        sOneLineType = type0 + " / " + typeRiser0;
                    }
                    // Cached only when the one-line graphic is custom; otherwise the value is
                    // rebuilt on every call.
                    if (graphic0 != Display_Strings.sUseProjectOneLineGraphic)
                    {
                        _oneLineGraphicFamilyCache[pli.PanelId] = sOneLineGraphic;
                        _oneLineTypeFamilyCache[pli.PanelId] = sOneLineType;
                    }
                }

                else if (downstreamPanels.Count == 1 || !DistributionEquipment.IsPanel(pli.fi))
                {
                    // Same steps as above, using the fields with suffix 1, for a panel with
                    // exactly one downstream panel.
                    string graphic1 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iOneLineFamily1) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sOneLineFamily1) : Display_Strings.sUseProjectOneLineGraphic;
                    string type1 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iOneLineFamily1) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sOneLineType1) : Display_Strings.sUseProjectOneLineGraphic;
                    if (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iOneLineFamily1) == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        _oneLineGraphicFamilyCache[pli.PanelId] = sOneLineGraphic;
                        _oneLineTypeFamilyCache[pli.PanelId] = sOneLineType;
                    }

                    string graphicRiser1 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iRiserFamily1) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sRiserFamily1) : Display_Strings.sUseProjectOneLineGraphic;
                    string typeRiser1 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iRiserFamily1) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sRiserType1) : Display_Strings.sUseProjectOneLineGraphic;

                    graphic1 = GetOneLineName(graphic1);
                    graphicRiser1 = GetOneLineName(graphicRiser1);
                    if (graphic1 == graphicRiser1)
                    {
                        sOneLineGraphic = graphic1;
                    }
                    else
                    {
                        sOneLineGraphic = graphic1 + " / " + graphicRiser1;
                    }

                    if (type1 == typeRiser1)
                    {
                        sOneLineType = type1;
                    }
                    else
                    {
                        sOneLineType = type1 + " / " + typeRiser1;
                    }
                    if (graphic1 != Display_Strings.sUseProjectOneLineGraphic)
                    {
                        _oneLineGraphicFamilyCache[pli.PanelId] = sOneLineGraphic;
                        _oneLineTypeFamilyCache[pli.PanelId] = sOneLineType;
                    }
                }

                else
                {
                    // Same steps again, using the fields with suffix 2, for a panel with two or
                    // more downstream panels.
                    string graphic2 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iOneLineFamily2) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sOneLineFamily2) : Display_Strings.sUseProjectOneLineGraphic;
                    string type2 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iOneLineFamily2) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sOneLineType2) : Display_Strings.sUseProjectOneLineGraphic;
                    if (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iOneLineFamily2) == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        _oneLineGraphicFamilyCache[pli.PanelId] = sOneLineGraphic;
                        _oneLineTypeFamilyCache[pli.PanelId] = sOneLineType;
                    }

                    string graphicRiser2 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iRiserFamily2) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sRiserFamily2) : Display_Strings.sUseProjectOneLineGraphic;
                    string typeRiser2 = (einfo.GetInt(subType, OneLineDiagram.OneLineFieldName.iRiserFamily2) == OneLineDiagram.OneLineFieldValue.iCustom) ? einfo.GetString(subType, OneLineDiagram.OneLineFieldName.sRiserType2) : Display_Strings.sUseProjectOneLineGraphic;

                    graphic2 = GetOneLineName(graphic2);
                    graphicRiser2 = GetOneLineName(graphicRiser2);
                    if (graphic2 == graphicRiser2)
                    {
                        sOneLineGraphic = graphic2;
                    }
                    else
                    {
                        sOneLineGraphic = graphic2 + " / " + graphicRiser2;
                    }

                    if (type2 == typeRiser2)
                    {
                        sOneLineType = type2;
                    }
                    else
                    {
                        sOneLineType = type2 + " / " + typeRiser2;
                    }
                    if (graphic2 != Display_Strings.sUseProjectOneLineGraphic)
                    {
                        _oneLineGraphicFamilyCache[pli.PanelId] = sOneLineGraphic;
                        _oneLineTypeFamilyCache[pli.PanelId] = sOneLineType;
                    }
                }
            }
        }
        
        private List<string> oneLineFamilyItemSource { get; set; }
        public List<string> OneLineFamilyItemSource
        {
            get
            {
                // Built once; GetOneLineTypeItemSource may also fill it first.
                if (oneLineFamilyItemSource == null)
                {
                    oneLineFamilyItemSource = GetOneLineFamilyItemSource();
                }
                return oneLineFamilyItemSource;
            }
        }

        /// <summary>
        /// Builds the family drop-down for the selected group and sets the family selection. It
        /// returns null when nothing is selected.
        /// </summary>
        public List<string> GetOneLineFamilyItemSource()
        {
            if (FirstSelectedPanelListItem == null)
                return null;

            // Keeps the previous flag value, which every return below restores through
            // TurnOff_IgnoreSave_UpdatingField.
            bool old_IgnoreSave_UpdatingField = TurnOn_IgnoreSave_UpdatingField();

            // Populate the One-Line Group
            if (oneLineGroupItemSource == null)
            {
                // Ensures the group list exists first, since it sets oneLineGroupSelectedItem,
                // which everything below reads.
                oneLineGroupItemSource = GetOneLineGroupItemSource();
                this.RaisePropertyChanged("OneLineGroupItemSource");
            }


            // A Varies or default group yields a one-entry family list holding that same value.
            if (IsVaries(oneLineGroupSelectedItem) || IsDefault(oneLineGroupSelectedItem))
            {
                SetOneLineFamilyAndTypeState(new List<string>() { oneLineGroupSelectedItem });

                TurnOff_IgnoreSave_UpdatingField(old_IgnoreSave_UpdatingField);
                
                return new List<string>() { oneLineGroupSelectedItem };
            }

            List<string> names;
            // Custom group: one name per selected panel, taken from its stored file. Two panels
            // sharing a file give that name twice.
            if (oneLineGroupSelectedItem == sCustomGraphicGroup)
            {
                names = new List<string>();
                foreach (PanelListItem pli in SelectedPanels)
                {
                    names.Add(GetOneLineName(pli.InfoPanelClassObject.GetString("sCustomOneLineFamily")));
                }
            }
            else
            {
                // Otherwise the list holds the display names of the chosen group's one-lines.
                names = GetOneLines().Select(x => x.Name).ToList();
            }

            string sCustomOneLineFamily = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomOneLineFamily");
            // Compares the stored custom files across the selection. Any mismatch puts Varies
            // first, selects it, and locks the type list to Varies.
            if (!SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sCustomOneLineFamily") == sCustomOneLineFamily))
            {
                names.Insert(0, EditMultiUtil.Varies);
                SetOneLineFamilyState(names, EditMultiUtil.Varies, true);
                SetOneLineTypeState(new List<string>() { EditMultiUtil.Varies });

                // this must be false to properly reset the family item sources
                IgnoreSave_UpdatingField = false;

                TurnOff_IgnoreSave_UpdatingField(old_IgnoreSave_UpdatingField);

                return names;
            }

            // All panels share one file, so its display name becomes the selection.
            SetOneLineFamilyState(names, GetOneLineName(sCustomOneLineFamily), true);
            SetOneLineTypeState(null);

            // this must be false to properly reset the family item sources
            IgnoreSave_UpdatingField = false;

            TurnOff_IgnoreSave_UpdatingField(old_IgnoreSave_UpdatingField);

            return names;
        }

        /// <summary>
        /// Converts a graphic file to its display name within the selected group. If the group has
        /// no one-lines or none match, the input comes back unchanged.
        /// </summary>
        private string GetOneLineName(string sCustomOneLineFamily)
        {
            List<OneLine> oneLines = GetOneLines();
            if (oneLines == null || oneLines.Count == 0)
            {
                return sCustomOneLineFamily;
            }
            OneLine selectedOneLine = oneLines.FirstOrDefault(x => x.File == sCustomOneLineFamily);
            if (selectedOneLine == null)
            {
                // dirty hack until we can properly autopopulate in InitPanelState()
                return sCustomOneLineFamily;
            }
            return selectedOneLine.Name;
        }

        /// <summary>
        /// Finds a one-line by file within the selected group. It returns null when the group is
        /// empty or nothing matches.
        /// </summary>
        private OneLine GetOneLine(string sFile)
        {
            List<OneLine> oneLines = GetOneLines();
            if (oneLines == null || oneLines.Count == 0)
                return null;
            return oneLines.FirstOrDefault(x => x.File == sFile);
        }

        /// <summary>
        /// Reverse of GetOneLineName: name to file. An unmatched name is returned as-is, so an
        /// already-stored file passes through unchanged.
        /// </summary>
        private string GetOneLineFile(string sName)
        {
            List<OneLine> oneLines = GetOneLines();
            if (oneLines == null || oneLines.Count == 0)
            {
                // dirty hack until we can properly autopopulate in InitPanelState()
                return sName;
            }
            OneLine selectedOneLine = oneLines.FirstOrDefault(x => x.Name == sName);
            if (selectedOneLine == null)
            {
                return sName;
            }
            return selectedOneLine.File;
        }

        public string OneLineFamilySelectedItem
        {
            get => oneLineFamilySelectedItem;
            set => SetOneLineFamilySelectedItem(value);
        }
        
        /// <summary>
        /// Handles a family picked in the drop-down: saves it and resets the type list.
        /// </summary>
        private void SetOneLineFamilySelectedItem(string value)
        {
            // Null or empty is ignored, so an empty family list never clears the stored value.
            if (string.IsNullOrEmpty(value))
                return;
            oneLineFamilySelectedItem = value;
            this.RaisePropertyChanged("OneLineFamilySelectedItem");

            // Saves before branching, so Varies and default choices also go through
            // OneLineFamilySave.
            SaveField(OneLineFamilySave, value);
            if (IsVaries(value) || IsDefault(value))
            {
                // Varies or default locks the type drop-down to the same single value, and no
                // redraw takes place.
                SetOneLineTypeState(new List<string>() { value });
            }
            else
            {
                SetOneLineTypeState(null);
                // Assigning through the property also saves the first type through
                // OneLineTypeSave.
                OneLineTypeSelectedItem = OneLineTypeItemSource.FirstOrDefault();

                // update family (pop-up message if not present)
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Model.Doc, GetOneLineFile(value),OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);

                UpdateOneLine();
            }
        }

        /// <summary>
        /// Registers the starting family value for one panel. A custom panel gives its stored file.
        /// Otherwise the value is derived from the family type, wrapped by DMFamily.FamilyDefault
        /// when the device is a panel or load.
        /// </summary>
        private void OneLineFamilyInitValue(PanelListItem pli)
        {
            bool b = pli.InfoPanelClassObject.GetBool("bCustomOneLineFamily");
            string sOneLineGraphic = "";
            if (b)
            {
                sOneLineGraphic = pli.InfoPanelClassObject.GetString("sCustomOneLineFamily");
            }
            else
            {
                string TypeDefault;
                GetOneLineGraphicAndTypeFromFamily(pli, out sOneLineGraphic, out TypeDefault);
                if ((pli.InfoFamilyClassObject.GetInt(ElementInfo.FamilyFields.iDeviceType) & (int)DeviceType.bitPanelOrLoad) != 0)
                {
                    sOneLineGraphic = DMFamily.FamilyDefault(sOneLineGraphic);
                }
            }
            // Pairs the initial value with OneLineFamilySave for this instance.
            this.InitPanelState_Add(pli.fi, OneLineFamilySave, sOneLineGraphic);
        }

        /// <summary>
        /// Writes a family choice to one panel. Default or project values clear the custom flag and
        /// store an empty file. Any other value is stored as its file through GetOneLineFile.
        /// </summary>
        private void OneLineFamilySave(PanelListItem pli, string value)
        {
            DMElementInfo dm = pli.InfoPanelClassObject.Info;
            bool b = false;
            string sCustomGraphicFile = "";
            if (!DMFamily.IsFamilyDefault(value) && value != Display_Strings.sUseProjectOneLineGraphic)
            {
                sCustomGraphicFile = GetOneLineFile(value);
                b = true;
            }
            pli.InfoPanelClassObject.SetBool("bCustomOneLineFamily", b);
            pli.InfoPanelClassObject.SetString("sCustomOneLineFamily", sCustomGraphicFile);
            // Saves the changed panel info inside the current transaction.
            dm.SaveDuringTransaction();
        }
        #endregion

        #region One-Line Type
        public bool OneLineTypeVisible
        {
            get
            {
                // Uses the same visibility rule as the family drop-down.
                if (SelectedPanels.Count == 0)
                    return false;
                bool isXFMR = DistributionEquipment.IsXFMR(FirstSelectedFamilyInstance);
                if (!SelectedPanels.All(x => DistributionEquipment.IsXFMR(x.fi) == isXFMR))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Backing field for OneLineTypeIsEnabled.
        /// </summary>
        private bool _oneLineTypeIsEnabled { get; set; }
        public bool OneLineTypeIsEnabled
        {
            get => _oneLineTypeIsEnabled;
            set
            {
                _oneLineTypeIsEnabled = value;
                this.RaisePropertyChanged("OneLineTypeIsEnabled");
            }
        }

        /// <summary>
        /// Builds the type drop-down for the selected family and sets the type selection.
        /// </summary>
        private List<string> GetOneLineTypeItemSource()
        {
            // Populate One-Line Family Item Source
            if (oneLineFamilyItemSource == null)
            {
                // Ensures the family list exists first, since it sets oneLineFamilySelectedItem.
                oneLineFamilyItemSource = GetOneLineFamilyItemSource();
                this.RaisePropertyChanged("OneLineFamilyItemSource");
            }


            // A Varies or default family yields a one-entry type list holding that value.
            if (IsVaries(oneLineFamilySelectedItem) || IsDefault(oneLineFamilySelectedItem))
            {
                SetOneLineTypeState(new List<string>() { oneLineFamilySelectedItem });
                
                return new List<string>() { oneLineFamilySelectedItem };
            }

            // Goes from name to file to one-line, all within the selected group. A family outside
            // that group finds nothing.
            OneLine symbol = GetOneLine(GetOneLineFile(oneLineFamilySelectedItem));
            if (symbol == null)
            {
                // No matching one-line gives an empty type list.
                SetOneLineTypeState(new List<string>());
                return new List<string>();
            }
            OneLineTypeIsEnabled = true;
            List<string> names = OneLineDiagram.EquipmentGraphics.TypeList(symbol.File, doc);

            string sCustomGraphicType = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sCustomOneLineType");
            // Compares the stored custom types. Any mismatch puts Varies first and selects it.
            if (!SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sCustomOneLineType") == sCustomGraphicType))
            {
                names.Insert(0, EditMultiUtil.Varies);
                SetOneLineTypeState(names, EditMultiUtil.Varies, true);
                return names;
            }

            // Written to the backing field, so nothing is saved here. The family's default type is
            // used, falling back to the first listed type.
            oneLineTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(GetOneLineFile(oneLineFamilySelectedItem), doc);
            if (string.IsNullOrEmpty(oneLineTypeSelectedItem))
            {
                oneLineTypeSelectedItem = names.FirstOrDefault();
            }
            RaisePropertyChanged("OneLineTypeSelectedItem");

            OneLineTypeIsEnabled = true;

            return names;
        }

        private List<string> oneLineTypeItemSource { get; set; }
        public List<string> OneLineTypeItemSource
        {
            get
            {
                // Built once on first read.
                if (oneLineTypeItemSource == null)
                {
                    oneLineTypeItemSource = GetOneLineTypeItemSource();
                }
                return oneLineTypeItemSource;
            }
        }
        
        public string OneLineTypeSelectedItem
        {
            get => oneLineTypeSelectedItem;
            set => SetOneLineTypeSelectedItem(value);
        }

        private void SetOneLineTypeSelectedItem(string value)
        {
            // Null or empty is ignored, keeping the stored type.
            if (string.IsNullOrEmpty(value))
                return;
            oneLineTypeSelectedItem = value;
            // Saves before raising the change, so bound views see a value that is already stored.
            SaveField(OneLineTypeSave, value);

            this.RaisePropertyChanged("OneLineTypeSelectedItem");
        }
        
        /// <summary>
        /// Registers the starting type for one panel. It is the stored custom type only when
        /// bCustomOneLineFamily is set, and an empty string otherwise.
        /// </summary>
        private void OneLineTypeInitValue(PanelListItem pli)
        {
            bool b = pli.InfoPanelClassObject.GetBool("bCustomOneLineFamily");
            string sOneLineType = "";
            if (b)
            {
                sOneLineType = pli.InfoPanelClassObject.GetString("sCustomOneLineType");
            }

            this.InitPanelState_Add(pli.fi, OneLineTypeSave, sOneLineType);
        }
        #endregion
    }
}
