/*
 * Backs the family editor's Isolated Ground, Show On One Line, OCP group, graphic and type
 * controls, and the Feeder ID group control, for one or more selected family types. It reads each
 * value from per-type family info and writes changes back by handing SaveField a save delegate for
 * that field. The isolated ground, one-line, OCP graphic and OCP type lists compare every selected
 * type with the first one, add EditMultiUtil.Varies when they differ, and select the result while
 * IgnoreSave_UpdatingField is raised. The OCP controls form a chain: building the graphic list
 * also fills the group list and its selection, a group change picks a graphic, and a graphic
 * change resets or sets the type. A null item-source cache marks a list to be rebuilt on the next
 * binding read. Groups come from lazily built FeederGroupSet objects that wrap model lookups, and
 * graphic labels map to family names through the model's two OCP dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        #region Isolated Ground properties
        /// <summary>
        /// Each read rebuilds the dropdown and, as side effects, sets the selected value, the
        /// visibility of the shared-parameter row and the shared-parameter object. Every read
        /// therefore re-derives UI state from the stored info. Returns null when no type is
        /// selected. Example: two types reading "Yes" and "No" give [EditMultiUtil.Varies, "Yes",
        /// "No", use-parameter option], with Varies selected.
        /// </summary>
        public List<string> IsolatedGroundItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0) return null;

                // The flag is raised before IsolatedGroundSelectedItem is assigned below, and that
                // setter calls SaveField. The flag is lowered only just before returning.
                IgnoreSave_UpdatingField = true;
                List<string> r = new List<string>() { "Yes", "No", FamilyOptions.sSharedParameter_UseParameter };
                var selection = GetIsolatedGroundFromInfo(FirstSelectedPanelListItem);
                // Every selected type, the first one included, is compared with the first type's
                // value. One mismatch switches the selection to EditMultiUtil.Varies and inserts
                // it as the first list entry.
                if (!SelectedFamilyTypes.All(x => (GetIsolatedGroundFromInfo(x) == selection)))
                {
                    selection = EditMultiUtil.Varies;
                    r.Insert(0, EditMultiUtil.Varies);
                }


                IsolatedGroundSelectedItem = selection;

                // The shared-parameter object is rebuilt only when the use-parameter option is the
                // common selection. With Varies, "Yes" or "No", the row is hidden and the previous
                // object stays in place.
                if (selection == FamilyOptions.sSharedParameter_UseParameter)
                {
                    IsolatedGroundSharedParameterIsVisible = true;
                    string ig_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.device_sIG_SharedParameter);
                    // A real DMSharedParameterClass is built only when all types store the
                    // identical saved parameter string. It is built from model.doc, that string
                    // and the FamilyType objects of every selected type. Otherwise a placeholder
                    // named Varies is used.
                    if (SelectedFamilyTypes.All(x => (x.InfoFamilyClassObject.GetString(x.ixFamilyType, ElementInfo.FamilyFields.device_sIG_SharedParameter) == ig_SharedParameter)))
                    {
                        DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> tlist = SelectedFamilyTypes.Select(x => x.type).ToList();
                        pc.doc = model.doc;
                        pc.savedSharedParameterString = ig_SharedParameter;
                        pc.typeList = tlist;
                        isolatedGroundSharedParameterClassObject = new DMSharedParameterClass(pc);
                        RaisePropertyChanged("IsolatedGroundSharedParameterText");
                    }
                    else
                    {
                        // Placeholder for types that point at different parameters. Its Name is
                        // what the picker dialog is later seeded with.
                        DMSharedParameterClass x = new DMSharedParameterClass();
                        x.Name = EditMultiUtil.Varies;
                        x.SetValueToVaries();
                        isolatedGroundSharedParameterClassObject = x;
                        RaisePropertyChanged("IsolatedGroundSharedParameterText");
                    }
                }
                else
                {
                    IsolatedGroundSharedParameterIsVisible = false;
                }
                IgnoreSave_UpdatingField = false;
                return r;
            }
        }

        public string IsolatedGroundSelectedItem
        {
            get { return isolatedGroundSelectedItem; }
            // Stores the value, saves it through IsolatedGroundSave by way of SaveField, and
            // toggles the shared-parameter row. Choosing the use-parameter option therefore shows
            // the picker row at once.
            set
            {
                isolatedGroundSelectedItem = value;
                SaveField(IsolatedGroundSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    IsolatedGroundSharedParameterIsVisible = true;
                }
                else
                {
                    IsolatedGroundSharedParameterIsVisible = false;
                }

                RaisePropertyChanged("IsolatedGroundSelectedItem");
            }
        }

        /// <summary>
        /// Registers the type's current stored value with InitFamilyTypeState_Add, paired with the
        /// save delegate for this field.
        /// </summary>
        private void IsoLatedGroundInitValue(PanelListItem pli)
        {
            string value = GetIsolatedGroundFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, IsolatedGroundSave, value);
        }

        /// <summary>
        /// Maps dropdown text to the stored integer. "No" gives 2, the use-parameter option gives
        /// FamilyOptions.iIG_SharedParameter, and "Yes" or any other non-null text gives 1. A null
        /// value returns before anything is written.
        /// </summary>
        private void IsolatedGroundSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            // Fetches the family info from the owner family of model.doc directly, rather than
            // through the infoFamily member the other save delegates write to.
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(model.doc.OwnerFamily);
            int ig = 1;
            if (value == "No")
            {
                ig = 2;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                ig = FamilyOptions.iIG_SharedParameter;
            }
            infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.device_iIG, ig);
            infoFamily.SaveDuringTransaction();
            // The member is cleared after saving even though this method wrote through a local
            // instance.
            this.infoFamily = null;
        }

        bool isolatedGroundSharedParameterIsVisible { get; set; }
        public bool IsolatedGroundSharedParameterIsVisible
        {
            get
            {
                // Non-branch-circuit devices never show this row, whatever the backing value
                // holds. The setter still stores the value and notifies.
                if (!isBrachCircuitDevice) return false;

                return isolatedGroundSharedParameterIsVisible;
            }
            set
            {
                isolatedGroundSharedParameterIsVisible = value;
                RaisePropertyChanged("IsolatedGroundSharedParameterIsVisible");
            }
        }

        DMSharedParameterClass isolatedGroundSharedParameterClassObject { get; set; }
        public string IsolatedGroundSharedParameterText
        {
            get
            {
                // Empty text until an item-source read or the picker has assigned an object.
                if (isolatedGroundSharedParameterClassObject == null) return "";
                return isolatedGroundSharedParameterClassObject.DialogDisplay;
            }
        }


        public bool IsolatedGroundSharedParameterIsEnabled
        {
            get { return SharedParameterButtonIsEnabled; }
        }
        public ICommand IsolatedGroundSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker seeded with the current object's Name. A false or null
        /// dialog result leaves everything unchanged. On acceptance the chosen parameter replaces
        /// the object before SaveField runs. That order matters because the save delegate reads the
        /// object, not its value argument.
        /// </summary>
        public void IsolatedGroundSharedParameter(object obj)
        {
            SelectSharedParamModel pm = new SelectSharedParamModel(model.doc, isolatedGroundSharedParameterClassObject.Name);
            SelectSharedParamViewModel vm = new SelectSharedParamViewModel(pm);
            SelectSharedParamView v = new SelectSharedParamView(vm);
            if (v.ShowDialog() ?? false)
            {
                isolatedGroundSharedParameterClassObject = pm.SelectedParameter;
                RaisePropertyChanged("IsolatedGroundSharedParameterText");
                SaveField(IsolatedGroundSharedParameterSave, isolatedGroundSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Ignores value and writes the SaveString of isolatedGroundSharedParameterClassObject. The
        /// object must therefore be assigned before SaveField invokes this delegate.
        /// </summary>
        private void IsolatedGroundSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.device_sIG_SharedParameter, isolatedGroundSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }
        #endregion
        #region ShowOnOneLine
        /// <summary>
        /// Label of the first one-line entry. ShowOnSingleLineSave stores it as 0, and it is
        /// returned for any stored integer other than 1, 2 or the shared-parameter code.
        /// </summary>
        string ShowOnOneLineDefault
        {
            get { return "Default (Device = No, Distribution Equipment = Yes)"; }
        }
        /// <summary>
        /// Decodes iShowOnOneLine through the infoFamily member. The shared-parameter code is
        /// checked first, then 1 reads as "Yes" and 2 as "No". Anything else, 0 included, reads as
        /// the default label.
        /// </summary>
        string GetShowOnSingleLineFromInfo(PanelListItem pli)
        {
            int iShowOnOneLine = infoFamily.GetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iShowOnOneLine);
            if (iShowOnOneLine == FamilyOptions.iShowOnOneLine_SharedParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (iShowOnOneLine == 1)
            {
                return "Yes";
            }
            else if (iShowOnOneLine == 2)
            {
                return "No";
            }
            return ShowOnOneLineDefault;
        }

        /// <summary>
        /// Same pattern as IsolatedGroundItemSource, with the default label always listed ahead of
        /// "Yes". Example: one type storing 0 and another storing 1 give five entries, led by
        /// EditMultiUtil.Varies, with Varies selected.
        /// </summary>
        public List<string> ShowOnSingleLineItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0) return null;

                IgnoreSave_UpdatingField = true;
                List<string> r = new List<string>() { ShowOnOneLineDefault, "Yes", "No", FamilyOptions.sSharedParameter_UseParameter };
                string selection = GetShowOnSingleLineFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => (GetShowOnSingleLineFromInfo(x) == selection)))
                {
                    selection = EditMultiUtil.Varies;
                    r.Insert(0, EditMultiUtil.Varies);
                }
                ShowOnSingleLineSelectedItem = selection;
                if (selection == FamilyOptions.sSharedParameter_UseParameter)
                {
                    ShowOnSingleLineSharedParameterIsVisible = true;
                    // The one-line shared parameter is held in its own field,
                    // sShowOnOneLine_SharedParameter, separate from the isolated ground one.
                    string showOnOneLine_SharedParameter = FirstSelectedPanelListItem.InfoFamilyClassObject.GetString(FirstSelectedPanelListItem.ixFamilyType, ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter);
                    if (SelectedFamilyTypes.All(x => (x.InfoFamilyClassObject.GetString(x.ixFamilyType, ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter) == showOnOneLine_SharedParameter)))
                    {
                        DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass();
                        List<FamilyType> tlist = SelectedFamilyTypes.Select(x => x.type).ToList();
                        pc.doc = model.doc;
                        pc.savedSharedParameterString = showOnOneLine_SharedParameter;
                        pc.typeList = tlist;
                        showOnSingleLineSharedParameterClassObject = new DMSharedParameterClass(pc);
                        RaisePropertyChanged("ShowOnSingleLineSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass x = new DMSharedParameterClass();
                        x.Name = EditMultiUtil.Varies;
                        x.SetValueToVaries();
                        showOnSingleLineSharedParameterClassObject = x;
                        RaisePropertyChanged("ShowOnSingleLineSharedParameterText");
                    }
                }
                else
                {
                    ShowOnSingleLineSharedParameterIsVisible = false;
                }
                IgnoreSave_UpdatingField = false;
                return r;
            }
        }

        public string ShowOnSingleLineSelectedItem
        {
            get { return showOnSingleLineSelectedItem; }
            set
            {
                showOnSingleLineSelectedItem = value;
                // Every assignment, including the one made during a list rebuild, goes through
                // SaveField with ShowOnSingleLineSave.
                SaveField(ShowOnSingleLineSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    ShowOnSingleLineSharedParameterIsVisible = true;
                }
                else
                {
                    ShowOnSingleLineSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("ShowOnSingleLineSelectedItem");
            }
        }

        private void ShowOnSingleLineInitValue(PanelListItem pli)
        {
            string value = GetShowOnSingleLineFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, ShowOnSingleLineSave, value);
        }

        /// <summary>
        /// Inverse of GetShowOnSingleLineFromInfo. "Yes" gives 1, "No" gives 2 and the
        /// use-parameter option gives its code. The default label, or any other non-null text,
        /// gives 0, which reads back as the default.
        /// </summary>
        private void ShowOnSingleLineSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            int i = 0;
            if (value == "Yes")
            {
                i = 1;
            }
            else if (value == "No")
            {
                i = 2;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                i = FamilyOptions.iShowOnOneLine_SharedParameter;
            }
            infoFamily.SetInt(pli.ixFamilyType, ElementInfo.FamilyFields.iShowOnOneLine, i);
            infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }

        bool showOnSingleLineSharedParameterIsVisible { get; set; }
        public bool ShowOnSingleLineSharedParameterIsVisible
        {
            get
            {
                // Unlike IsolatedGroundSharedParameterIsVisible, this has no device-kind check.
                return showOnSingleLineSharedParameterIsVisible;
            }
            set
            {
                showOnSingleLineSharedParameterIsVisible = value;
                RaisePropertyChanged("ShowOnSingleLineSharedParameterIsVisible");
            }
        }

        DMSharedParameterClass showOnSingleLineSharedParameterClassObject { get; set; }
        public string ShowOnSingleLineSharedParameterText
        {
            get
            {
                if (showOnSingleLineSharedParameterClassObject == null) return "";
                return showOnSingleLineSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool ShowOnSingleLineSharedParameterIsEnabled
        {
            get { return SharedParameterButtonIsEnabled; }
        }
        public ICommand ShowOnSingleLineSharedParameter_Click { get; set; }
        /// <summary>
        /// Same flow as the isolated ground picker. The selected object is replaced before
        /// SaveField, because ShowOnSingleLineSharedParameterSave writes that object's SaveString.
        /// </summary>
        public void ShowOnSingleLineSharedParameter(object obj)
        {
            SelectSharedParamModel pm = new SelectSharedParamModel(model.doc, showOnSingleLineSharedParameterClassObject.Name);
            SelectSharedParamViewModel vm = new SelectSharedParamViewModel(pm);
            SelectSharedParamView v = new SelectSharedParamView(vm);
            if (v.ShowDialog() ?? false)
            {
                showOnSingleLineSharedParameterClassObject = pm.SelectedParameter;
                RaisePropertyChanged("ShowOnSingleLineSharedParameterText");
                SaveField(ShowOnSingleLineSharedParameterSave, showOnSingleLineSharedParameterClassObject.Name);
            }
        }
        private void ShowOnSingleLineSharedParameterSave(PanelListItem pli, string value)
        {
            // The value argument is unused; the saved text comes from
            // showOnSingleLineSharedParameterClassObject.
            infoFamily.SetString(pli.ixFamilyType, ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter, showOnSingleLineSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }
        #endregion

        #region OcpIdGraphic

        /// <summary>
        /// Built on first access and reused on later reads. It is made from the model's OCP group
        /// names, family-to-group lookup, group-to-graphics lookup and label-to-family map.
        /// </summary>
        private FeederGroupSet OcpGroupSet
        {
            get
            {
                if (_ocpGroupSet == null)
                {
                    _ocpGroupSet = new FeederGroupSet
                    {
                        GroupNames = model.OcpGroupNameList,
                        GroupNameForFamily = model.OcpGroupNameForFamily,
                        GraphicsInGroup = model.OcpGraphicsInGroup,
                        LabelToFamily = model.ocpFamilyLabelToFamily
                    };
                }
                return _ocpGroupSet;
            }
        }

        /// <summary>
        /// Feeder ID counterpart of OcpGroupSet, filled from the model's feeder ID lookups.
        /// </summary>
        private FeederGroupSet FeederIdGroupSet
        {
            get
            {
                if (_feederIdGroupSet == null)
                {
                    _feederIdGroupSet = new FeederGroupSet
                    {
                        GroupNames = model.FeederIdGroupNameList,
                        GroupNameForFamily = model.FeederIdGroupNameForFamily,
                        GraphicsInGroup = model.FeederIdGraphicsInGroup,
                        LabelToFamily = model.feederIdFamilyLabelToFamily
                    };
                }
                return _feederIdGroupSet;
            }
        }

        // Builds a feeder ID or OCP group list: Varies (if present), default label, (None), groups.
        // orphanGroup, if given and not yet listed, goes at the end. Returns the list.
        private List<string> BuildFeederGroupItemSource(FeederGroupSet groupSet, string defaultEntry, bool varies, string orphanGroup)
        {
            // Example: varies true, groups ["A", "B"] and orphanGroup sCustomFeederGroup give
            // [Varies, defaultEntry, None, "A", "B", custom]. The Contains check keeps the orphan
            // from appearing twice when it matches a listed entry.
            List<string> r = new List<string>();
            if (varies)
            {
                r.Add(EditMultiUtil.Varies);
            }
            r.Add(defaultEntry);
            r.Add(OneLineDiagram.FeederGraphics.NoneName);
            r.AddRange(groupSet.GroupNames);
            if (orphanGroup != null && !r.Contains(orphanGroup))
            {
                r.Add(orphanGroup);
            }
            return r;
        }

        // Which group a selected graph belongs to.
        private string GetFeederGroupForLabel(FeederGroupSet groupSet, string selectedLabel, string defaultEntry, bool varies)
        {
            // The checks run in order, so Varies, the default entry and None never reach the
            // dictionary. Example: a label mapped to family F, where GroupNameForFamily(F) returns
            // "G", yields "G". A label missing from LabelToFamily, or whose family gets null,
            // yields sCustomFeederGroup. A label whose family is NoneFile yields the None entry.
            if (varies || IsVaries(selectedLabel)) return EditMultiUtil.Varies;
            if (selectedLabel == defaultEntry) return defaultEntry;
            if (selectedLabel == OneLineDiagram.FeederGraphics.NoneName) return OneLineDiagram.FeederGraphics.NoneName;

            string fam;
            if (!groupSet.LabelToFamily.TryGetValue(selectedLabel, out fam)) return sCustomFeederGroup;
            if (fam == OneLineDiagram.FeederGraphics.NoneFile) return OneLineDiagram.FeederGraphics.NoneName;
            return groupSet.GroupNameForFamily(fam) ?? sCustomFeederGroup;
        }

        private bool IsFixedFeederGroup(FeederGroupSet groupSet, string groupName)
        {
            // The custom group and the listed group names are not fixed. Any other name is fixed,
            // including the default entry, None and Varies, and for those the graphic combo offers
            // just the one label.
            if (groupName == sCustomFeederGroup) return false;
            return !groupSet.GroupNames.Contains(groupName);
        }

        private List<string> FeederGroupGraphicLabels(FeederGroupSet groupSet, string groupName, string keepLabel)
        {
            // The custom group has no graphics of its own, so only the current label is offered,
            // which keeps an ungrouped family selectable.
            if (groupName == sCustomFeederGroup)
            {
                return new List<string> { keepLabel };
            }
            return groupSet.GraphicsInGroup(groupName).Select(x => x.Name).ToList();
        }

        // Switch between OCP Group and Upstream OCP Group depending on device type.
        public string OcpGroupLabel
        {
            get
            {
                return isBrachCircuitDevice ? "OCP Group:" : "Upstream OCP Group:";
            }
        }

        bool ocpGroupIsEnabled { get; set; }
        public bool OcpGroupIsEnabled
        {
            get { return ocpGroupIsEnabled; }
            set
            {
                ocpGroupIsEnabled = value;
                RaisePropertyChanged("OcpGroupIsEnabled");
            }
        }

        bool ocpGraphicIsEnabled { get; set; }
        public bool OcpGraphicIsEnabled
        {
            get { return ocpGraphicIsEnabled; }
            set
            {
                ocpGraphicIsEnabled = value;
                RaisePropertyChanged("OcpGraphicIsEnabled");
            }
        }

        List<string> ocpGroupItemSource { get; set; }
        public List<string> OcpGroupItemSource
        {
            get
            {
                // Triggers OcpGraphicItemSource which populates both dropdowns
                // if they have not been loaded yet.
                if (ocpGroupItemSource == null)
                {
                    // The discarded read runs GetOcpGraphicItemSource when the graphic cache is
                    // empty, and that call assigns ocpGroupItemSource. If the graphic cache is
                    // already filled, nothing is recomputed and null may be returned.
                    var _ = OcpGraphicItemSource;
                    RaisePropertyChanged("OcpGraphicItemSource");
                }
                return ocpGroupItemSource;
            }
        }

        public string OcpGroupSelectedItem
        {
            get { return ocpGroupSelectedItem; }
            // Routed through SetOcpGroupSelectedItem so that a group change cascades into the
            // graphic and type combos.
            set { SetOcpGroupSelectedItem(value); }
        }

        private void SetOcpGroupSelectedItem(string value)
        {
            // OCP Group combo changed.
            // Check if the graph is the same already.
            if (string.IsNullOrEmpty(value)) return;
            // Stops a rebind that sets the same group from cascading again and overwriting the
            // chosen graphic.
            if (ocpGroupSelectedItem == value) return;

            ocpGroupSelectedItem = value;
            RaisePropertyChanged("OcpGroupSelectedItem");

            if (!IsVaries(value))
            {
                // group is fixed, then ocp graph must show this group, set ocp graph to be group.
                if (IsFixedFeederGroup(OcpGroupSet, value))
                {
                    // For a fixed group the group text itself is the graphic. Choosing the default
                    // entry selects sUseUpstreamOCP, and choosing None selects the None label,
                    // each saved by the graphic setter.
                    OcpGraphicSelectedItem = value;
                }
                else
                {
                    // Otherwise pick the first graph in this group.
                    var first = model.OcpGraphicsInGroup(value).FirstOrDefault();
                    // An empty group leaves the graphic selection and its saved value unchanged.
                    if (first != null) OcpGraphicSelectedItem = first.Name;
                }
            }

            // Reset Graph ComboBox lists
            ocpGraphicItemSource = null;
            // Nulling the cache makes the next read of OcpGraphicItemSource rebuild the list
            // through GetOcpGraphicItemSource. That rebuild also re-derives the group list and
            // selection from stored info.
            RaisePropertyChanged("OcpGraphicItemSource");
            RaisePropertyChanged("OcpGraphicSelectedItem");

            // Reset Type Combo
            ocpTypeItemSource = null;
            // The same for the type list, which is rebuilt through GetOcpTypeItemSource on its
            // next read.
            RaisePropertyChanged("OcpTypeItemSource");
            RaisePropertyChanged("OcpTypeSelectedItem");
        }

        private bool IsUseUpstreamOCP(string value)
        {
            // sUseUpstreamOCP serves both as the default group entry and as the graphic label of
            // types that store OCPFieldValue.iDefault.
            return value == sUseUpstreamOCP;
        }

        private bool IsNoneOCP(string value)
        {
            return value == OneLineDiagram.FeederGraphics.NoneName;
        }

        public string OcpGraphicLabel
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "OCP Graphic:";
                }
                else
                {
                    return "Upstream OCP Graphic:";
                }
            }
        }

        /// <summary>
        /// A stored iFamily equal to OCPFieldValue.iDefault means upstream. Otherwise the family
        /// name in sFamily is translated to a label through model.ocpFamilyToLabel.
        /// </summary>
        string GetOcpGraphicFromInfo(PanelListItem pli)
        {
            int i = infoFamily.GetInt(pli.ixFamilyType, OneLineDiagram.OCPFieldName.iFamily);
            if (i == OneLineDiagram.OCPFieldValue.iDefault)
            {
                return sUseUpstreamOCP;
            }
            var sFamily = infoFamily.GetString(pli.ixFamilyType, OneLineDiagram.OCPFieldName.sFamily);
            string value;
            // if sFamily not found, then it must be custom.
            if (model.ocpFamilyToLabel.TryGetValue(sFamily, out value))
            {
                return value;
            }

            // family has no label yet, use the family name as its label.
            model.ocpFamilyToLabel.Add(sFamily, sFamily);
            model.ocpFamilyLabelToFamily.Add(sFamily, sFamily);
            return sFamily;
        }

        List<string> ocpGraphicItemSource { get; set; }
        public List<string> OcpGraphicItemSource
        {
            get
            {
                // A null cache means rebuild. The group and graphic setters null it to force that.
                if (ocpGraphicItemSource == null)
                {
                    ocpGraphicItemSource = GetOcpGraphicItemSource();
                }

                return ocpGraphicItemSource;
            }
        }
        private List<string> GetOcpGraphicItemSource()
        {
            // Empty input check
            if (SelectedFamilyTypes.Count == 0) return null;

            // Start to process graphic combo lists
            IgnoreSave_UpdatingField = true;

            var selection = GetOcpGraphicFromInfo(FirstSelectedPanelListItem);

            // attributeVaries is passed on, so the group also becomes Varies and the group list
            // gains a Varies entry.
            bool attributeVaries = !SelectedFamilyTypes.All(x => (GetOcpGraphicFromInfo(x) == selection));
            if (attributeVaries)
            {
                selection = EditMultiUtil.Varies;
            }

            // Populate OC Group combo - varies when this group of selected families spans
            // several groups.
            string selectionGroupName = GetFeederGroupForLabel(OcpGroupSet, selection, sUseUpstreamOCP, attributeVaries);

            // sCustomFeederGroup is appended only when the selection resolves to it, so the custom
            // entry appears only for types using an ungrouped family.
            ocpGroupItemSource = BuildFeederGroupItemSource(OcpGroupSet, sUseUpstreamOCP, attributeVaries,
                selectionGroupName == sCustomFeederGroup ? sCustomFeederGroup : null);

            RaisePropertyChanged("OcpGroupItemSource");

            // The backing field is set directly, bypassing SetOcpGroupSelectedItem, so loading the
            // lists does not start the group-change cascade.
            ocpGroupSelectedItem = selectionGroupName;
            RaisePropertyChanged("OcpGroupSelectedItem");
            OcpGroupIsEnabled = true;

            // populate graphic combobox
            List<string> graphicList;
            // Trace: sUseUpstreamOCP resolves to the default entry, which IsFixedFeederGroup
            // reports as fixed. The list is then [sUseUpstreamOCP] and the graphic combo is
            // disabled. Varies and None go the same way.
            if (IsFixedFeederGroup(OcpGroupSet, selectionGroupName))
            {
                // fixed group, only show the resolved graph.
                graphicList = new List<string> { selection };
                OcpGraphicIsEnabled = false;
            }
            else
            {
                // Group not fixed, show graphics that are in this group, and enable the selection.
                graphicList = FeederGroupGraphicLabels(OcpGroupSet, selectionGroupName, selection);
                // An empty group keeps the current label. If the stored label is not in the group,
                // the first graphic is shown instead. That replacement is not saved here, because
                // the selection below is written to the backing field.
                if (graphicList.Count == 0)
                {
                    graphicList.Add(selection);
                }
                if (!graphicList.Contains(selection))
                {
                    selection = graphicList.First();
                }
                OcpGraphicIsEnabled = true;
            }

            // Set graphic combo, selection.
            ocpGraphicItemSource = graphicList;
            // A direct assignment skips SaveField and the type setup done in
            // SetOcpGraphicSelectedItem.
            ocpGraphicSelectedItem = selection;
            RaisePropertyChanged("OcpGraphicSelectedItem");

            // The Type combo box is trigger via SelectedItem and ItemsSource.
            ocpTypeItemSource = null;

            // The type cache is emptied so the type combo re-reads against the newly resolved
            // graphic.
            RaisePropertyChanged("OcpTypeItemSource");

            IgnoreSave_UpdatingField = false;
            return graphicList;
        }

        public string OcpGraphicSelectedItem
        {
            get { return ocpGraphicSelectedItem; }
            set
            {
                SetOcpGraphicSelectedItem(value);
            }
        }

        /// <summary>
        /// Every assignment saves through OcpGraphicSave and then sets up the type combo. For
        /// upstream, Varies or None, the type list is that single label. It is selected through the
        /// backing field, so no type save happens, and the combo is disabled.
        /// </summary>
        private void SetOcpGraphicSelectedItem(string value)
        {
            // Set graph and save it to model.
            ocpGraphicSelectedItem = value;
            SaveField(OcpGraphicSave, value);
            RaisePropertyChanged("OcpGraphicSelectedItem");

            if (IsUseUpstreamOCP(value) || IsVaries(value) || IsNoneOCP(value))
            {
                ocpTypeItemSource = new List<string> { value };
                RaisePropertyChanged("OcpTypeItemSource");
                ocpTypeSelectedItem = value;
                RaisePropertyChanged("OcpTypeSelectedItem");
                OcpTypeIsEnabled = false;
            }
            else
            {
                ocpTypeItemSource = null;
                RaisePropertyChanged("OcpTypeItemSource");
                string fam;
                // For a label with a mapped family, the family's default type is selected through
                // the OcpTypeSelectedItem setter, which saves it. CheckFamilyExists is then called
                // for that family. An unmapped label leaves the type selection as it was.
                // OcpTypeIsEnabled is not touched here; GetOcpTypeItemSource enables it when the
                // list is rebuilt.
                if (model.ocpFamilyLabelToFamily.TryGetValue(value, out fam))
                {
                    OcpTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(fam, model.doc);
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(model.doc, fam, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }

        private void OcpGraphicInitValue(PanelListItem pli)
        {
            // Registers the resolved label, not the raw stored family name, as the initial value.
            string value = GetOcpGraphicFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, OcpGraphicSave, value);
        }
        private void OcpGraphicSave(PanelListItem pli, string value)
        {
            // Upstream is stored as iDefault with an empty family string. Any other label is
            // stored as iCustom plus the family found in ocpFamilyLabelToFamily, or the label
            // itself when it is unmapped. Example: a family registered by GetOcpGraphicFromInfo
            // maps to its own name, so the same name is written back.
            if (value == sUseUpstreamOCP)
            {
                infoFamily.SetInt(pli.ixFamilyType, OneLineDiagram.OCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iDefault);
                infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.OCPFieldName.sFamily, "");
                infoFamily.SaveDuringTransaction();
                this.infoFamily = null;
            }
            else
            {
                string fam;
                if (!model.ocpFamilyLabelToFamily.TryGetValue(value, out fam))
                {
                    fam = value;
                }
                infoFamily.SetInt(pli.ixFamilyType, OneLineDiagram.OCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iCustom);
                infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.OCPFieldName.sFamily, fam);
                infoFamily.SaveDuringTransaction();
                this.infoFamily = null;
            }
        }
        #endregion

        #region OCP Type
        // OCP Type property switch based on device types.
        public string OcpTypeLabel
        {
            get
            {
                if (isBrachCircuitDevice)
                {
                    return "OCP Type:";
                }
                else
                {
                    return "Upstream OCP Type:";
                }
            }
        }
        string GetOcpTypeFromInfo(PanelListItem pli)
        {
            // Returns the raw stored type name; unlike graphics, types have no label translation.
            return infoFamily.GetString(pli.ixFamilyType, OneLineDiagram.OCPFieldName.sType);
        }

        List<string> ocpTypeItemSource { get; set; }
        public List<string> OcpTypeItemSource
        {
            get
            {
                // A null cache means rebuild; the group and graphic setters null it.
                if (ocpTypeItemSource == null)
                {
                    ocpTypeItemSource = GetOcpTypeItemSource();
                }

                return ocpTypeItemSource;
            }
        }

        List<string> GetOcpTypeItemSource()
        {
            // Populate type combo.
            if (ocpGraphicItemSource == null)
            {
                // OCP Graph ComboBox list not loaded yet.
                RaisePropertyChanged("OcpGraphicItemSource");
            }

            // Empty input check
            if (SelectedFamilyTypes.Count == 0) return null;

            // Raised after the empty check on every type rebuild, so the graphic binding is asked
            // to re-read each time.
            RaisePropertyChanged("OcpGraphicItemSource");

            IgnoreSave_UpdatingField = true;


            List<string> rList = new List<string>();

            // When the graphic is a single-value label (Varies, upstream or None), the type
            // mirrors it. The type is set through the setter, so that label is passed to
            // SaveField, and the combo is locked.
            if (IsVaries(ocpGraphicSelectedItem) || IsUseUpstreamOCP(ocpGraphicSelectedItem) || IsNoneOCP(ocpGraphicSelectedItem))
            {
                // This is the only item we will show
                rList.Add(ocpGraphicSelectedItem);
                OcpTypeSelectedItem = ocpGraphicSelectedItem;
                OcpTypeIsEnabled = false;
                // The flag is also lowered on this early return.
                IgnoreSave_UpdatingField = false;
                return rList;
            }

            OcpTypeIsEnabled = true;

            string fam;

            // Without a mapped family the list starts empty and is filled from the stored
            // selection below.
            if (ocpGraphicSelectedItem != null && model.ocpFamilyLabelToFamily.TryGetValue(ocpGraphicSelectedItem, out fam))
            {
                rList.AddRange(OneLineDiagram.FeederGraphics.TypeList(fam, model.doc).ToArray());
            }

            var selection = GetOcpTypeFromInfo(FirstSelectedPanelListItem);
            // Example: family types [T1, T2] with stored types "T1" and "T2" give [Varies, T1,
            // T2], with Varies selected. If all types store "T3", the list is [T1, T2] and T1 is
            // selected, since T3 is not listed.
            if (!SelectedFamilyTypes.All(x => (GetOcpTypeFromInfo(x) == selection)))
            {
                selection = EditMultiUtil.Varies;
                rList.Insert(0, EditMultiUtil.Varies);
            }

            if (rList.Count == 0)
            {
                rList.Add(selection);
            }

            // sync to-model-info and view comboBox.
            if (!rList.Contains(selection))
            {
                selection = rList.First();
            }

            // Set through the setter, so the resolved type goes to SaveField while
            // IgnoreSave_UpdatingField is still raised.
            OcpTypeSelectedItem = selection;

            IgnoreSave_UpdatingField = false;
            return rList;
        }

        public string OcpTypeSelectedItem
        {
            get
            {
                return ocpTypeSelectedItem;
            }
            set
            {
                // Every assignment saves through OcpTypeSave, including those made during
                // rebuilds.
                ocpTypeSelectedItem = value;
                SaveField(OcpTypeSave, value);
                RaisePropertyChanged("OcpTypeSelectedItem");
            }
        }

        bool ocpTypeIsEnabled { get; set; }
        public bool OcpTypeIsEnabled
        {
            get
            {
                return ocpTypeIsEnabled;
            }
            set
            {
                ocpTypeIsEnabled = value;
                RaisePropertyChanged("OcpTypeIsEnabled");
            }
        }

        private void OcpTypeInitValue(PanelListItem pli)
        {
            string value = GetOcpTypeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, OcpTypeSave, value);
        }
        private void OcpTypeSave(PanelListItem pli, string value)
        {
            // Writes the value unchanged into sType.
            infoFamily.SetString(pli.ixFamilyType, OneLineDiagram.OCPFieldName.sType, value);
            infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }
        #endregion

        #region Feeder Id Graphic
        
        private bool feederIdGroupIsEnabled { get; set; }
        /// <summary>
        /// Enabled flags for the feeder ID combos, following the OCP pattern.
        /// </summary>
        public bool FeederIdGroupIsEnabled
        {
            get { return feederIdGroupIsEnabled; }
            set
            {
                feederIdGroupIsEnabled = value;
                RaisePropertyChanged("FeederIdGroupIsEnabled");
            }
        }

        bool feederIdGraphicIsEnabled { get; set; }
        public bool FeederIdGraphicIsEnabled
        {
            get { return feederIdGraphicIsEnabled; }
            set
            {
                feederIdGraphicIsEnabled = value;
                RaisePropertyChanged("FeederIdGraphicIsEnabled");
            }
        }

        List<string> feederIdGroupItemSource { get; set; }
        public List<string> FeederIdGroupItemSource
        {
            get
            {
                // See OcpGroupItemSource
                if (feederIdGroupItemSource == null)
                {
                    // The discarded read of FeederIdGraphicItemSource is the only step here that
                    // could fill the backing list; otherwise null is returned.
                    var _ = FeederIdGraphicItemSource;
                    RaisePropertyChanged("FeederIdGraphicItemSource");
                }
                return feederIdGroupItemSource;
            }
        }

        public string FeederIdGroupSelectedItem
        {
            get { return feederIdGroupSelectedItem; }
            // Routed through SetFeederIdGroupSelectedItem so a group change cascades into the
            // feeder ID graphic and type combos.
            set { SetFeederIdGroupSelectedItem(value); }
        }

        /// <summary>
        /// Same cascade as SetOcpGroupSelectedItem, using FeederIdGroupSet and
        /// model.FeederIdGraphicsInGroup.
        /// </summary>
        private void SetFeederIdGroupSelectedItem(string value)
        {
            // Feeder ID Group combo changed.
            // Check if the graph is the same already.
            if (string.IsNullOrEmpty(value)) return;
            // Stops a rebind that sets the same group from resetting the chosen graphic.
            if (feederIdGroupSelectedItem == value) return;

            feederIdGroupSelectedItem = value;
            RaisePropertyChanged("FeederIdGroupSelectedItem");

            if (!IsVaries(value))
            {
                // group is fixed, then graph must show this group, set graph to be group.
                if (IsFixedFeederGroup(FeederIdGroupSet, value))
                {
                    // For a fixed group, such as the default entry, None or Varies, the group text
                    // becomes the graphic.
                    FeederIdGraphicSelectedItem = value;
                }
                else
                {
                    // Otherwise pick the first graph in this group.
                    var first = model.FeederIdGraphicsInGroup(value).FirstOrDefault();
                    // An empty group leaves the graphic selection unchanged.
                    if (first != null) FeederIdGraphicSelectedItem = first.Name;
                }
            }

            // Reset Graph ComboBox lists
            feederIdGraphicItemSource = null;
            // Clearing the cache makes the graphic combo rebuild from stored info on its next
            // read.
            RaisePropertyChanged("FeederIdGraphicItemSource");
            RaisePropertyChanged("FeederIdGraphicSelectedItem");

            // Reset Type Combo
            feederIdTypeItemSource = null;
            // The type list is cleared too, so it follows the new graphic.
            RaisePropertyChanged("FeederIdTypeItemSource");
            RaisePropertyChanged("FeederIdTypeSelectedItem");
        }
        #endregion
    }
}
