/*
 * Backs the riser 0 and riser 1 one-line pickers of the family editor. Each picker has a lazily
 * built item list, a selected item, and enabled, visible and label properties for binding. The
 * lists cascade from group to graphic to type. Each Get*ItemSource first builds the list above it
 * when that list is null. It then derives its entries and selection from the values stored on
 * every selected family type, and shows EditMultiUtil.Varies when those values disagree. While a
 * list is rebuilt, IgnoreSave_UpdatingField is raised and selections are written to backing fields
 * directly, so only the public setters pass values to SaveField. Each save callback writes fields
 * on infoFamily for the item's ixFamilyType, commits with SaveDuringTransaction and clears
 * infoFamily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using static ZallaNix.OneLineDiagram;
using System.IO;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        #region " Control Properties "

        /// <summary>
        /// Assigns the riser 0 graphic, saves it and notifies first. Unless a list rebuild is in
        /// progress, it then resets the type 0 picker. For a graphic found in group 0, it sets the
        /// type through the RiserType0SelectedItem setter to the family file's default type, which
        /// saves that type as well.
        /// </summary>
        private void SetRiserGraphic0SelectedItem(string value)
        {
            this.riserGraphic0SelectedItem = value;
            this.SaveField((pli, val) => RiserGraphic0Save(pli, val), value);
            this.RaisePropertyChanged("RiserGraphic0SelectedItem");

            if (!IgnoreSave_UpdatingField)
            {
                // Clears the type 0 list and selection and enables the picker, so no type from the
                // previous graphic stays shown.
                this.SetRiserType0State(null, "", true, true);
                // The Any check guards the First call below, which would throw when no one-line in
                // group 0 carries this name.
                if (IsUserSelectedGraphic(this.riserGraphic0SelectedItem) && GetOneLines(riserGroup0SelectedItem).Any(x => x.Name == value))
                {
                    EquipmentGraphics.OneLine sl = GetOneLines(riserGroup0SelectedItem).First(x => x.Name == value);
                    this.RiserType0SelectedItem = GetDefaultTypeFromFamily(sl.File, model.doc);
                    CheckFamilyExistsClass.CheckFamilyExists(model.doc, sl.File, CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }

        /// <summary>
        /// Reads the stored graphic 0 of one family type from its integer and string fields and
        /// registers that value, together with its save callback, under the item's type.
        /// </summary>
        private void RiserGraphic0InitValue(PanelListItem pli)
        {
            string iClo = OneLineFieldName.iRiserFamily0;
            string sClo = OneLineFieldName.sRiserFamily0;

            var value = GetOneLineGraphicFromInfo(pli, iClo, sClo);
            InitFamilyTypeState_Add(pli.type, (piValue, piSave) => RiserGraphic0Save(piValue, piSave), value);
        }

        /// <summary>
        /// Writes the graphic 0 choice for one family type. The project-default option is stored as
        /// iDefault with an empty family name. Any other graphic name is resolved through
        /// GetOneLineFamily and stored as iCustom with that family. infoFamily is used without a
        /// null check and cleared afterwards, so it must be set again before every call.
        /// </summary>
        private void RiserGraphic0Save(PanelListItem pli, string value)
        {
            if (value == sUseProjectOneLineGraphic)
            {
                infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iRiserFamily0, OneLineFieldValue.iDefault);
                infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sRiserFamily0, "");

                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
            else
            {
                string sFamily = GetOneLineFamily(value);
                infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iRiserFamily0, OneLineFieldValue.iCustom);
                infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sRiserFamily0, sFamily);

                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
        }

        /// <summary>
        /// Backing flag; the public setter raises change notification on every assignment,
        /// including when the value is unchanged.
        /// </summary>
        bool riserType0IsVisible { get; set; }
        public bool RiserType0IsVisible
        {
            get
            {
                return riserType0IsVisible;
            }
            set
            {
                this.riserType0IsVisible = value;
                this.RaisePropertyChanged("RiserType0IsVisible");
            }
        }

        /// <summary>
        /// A branch-circuit device is tested before a transformer, so it gets the short label even
        /// when both flags are set.
        /// </summary>
        public string RiserType0Label
        {
            get
            {
                if (this.isBrachCircuitDevice)
                {
                    return "Riser Type:";
                }
                else if (isTransformer)
                {
                    return "Riser Type (0 or 1 subpanels):";
                }
                else
                    return "Riser Type (0 subpanels):";
            }
        }

        List<string> riserType0ItemSource { get; set; }
        /// <summary>
        /// Built on the first read and cached until the backing field is set back to null. With no
        /// selected family types the builder returns null, so a later read tries again.
        /// </summary>
        public List<string> RiserType0ItemSource
        {
            get
            {
                if (this.riserType0ItemSource == null)
                {
                    this.riserType0ItemSource = GetRiserType0ItemSource();
                }
                return this.riserType0ItemSource;
            }
        }

        /// <summary>
        /// Builds the type 0 choices and also sets the type 0 state and selection. Graphic 0's list
        /// is built first when missing, because every branch below depends on the graphic 0
        /// selection.
        /// </summary>
        private List<string> GetRiserType0ItemSource()
        {
            if (SelectedFamilyTypes.Count == 0)
            {
                return null;
            }

            if (this.riserGraphic0ItemSource == null)
            {
                this.riserGraphic0ItemSource = GetRiserGraphic0ItemSource();
                this.RaisePropertyChanged("RiserGraphic0ItemSource");
            }

            this.IgnoreSave_UpdatingField = true; /// Do not save contents to Revit when changing update item source and selected item.
            List<string> ret = new List<string>();

            // A Varies or project-default graphic has no types of its own, so the list is that
            // single entry and the picker is disabled.
            if (IsVaries(this.riserGraphic0SelectedItem) || IsUseProjectOption(this.riserGraphic0SelectedItem))
            {
                this.SetRiserType0State(new List<string>() { this.riserGraphic0SelectedItem }, this.riserGraphic0SelectedItem, false, true);
                this.IgnoreSave_UpdatingField = false;
                return new List<string>() { this.riserGraphic0SelectedItem };
            }
            else
            {
                // In the custom group, the choices are the distinct type names already stored on
                // the selected family types. In a named group, they are the types in the family
                // file of the one-line whose name matches the graphic, or nothing when no name
                // matches.
                if (this.riserGroup0SelectedItem == sCustomGraphicGroup)
                {
                    foreach (var pli in SelectedFamilyTypes)
                    {
                        var val = GetOneLineTypeFromInfo(pli, OneLineFieldName.sRiserType0);
                        if (ret.Contains(val) == false)
                        {
                            ret.Add(val);
                        }
                    }
                }
                else
                {
                    if (GetOneLines(this.riserGroup0SelectedItem).Any(x => x.Name == this.riserGraphic0SelectedItem))
                    {
                        var sl = GetOneLines(this.riserGroup0SelectedItem).First(x => x.Name == this.riserGraphic0SelectedItem);
                        ret.AddRange(EquipmentGraphics.TypeList(sl.File, this.model.doc).ToArray());
                    }
                }

                string selectedItem = GetOneLineTypeFromInfo(this.FirstSelectedPanelListItem, OneLineFieldName.sRiserType0);

                // The first item's stored type is compared with every selected type. For example,
                // two types storing "A" and "B" make Varies the selection and put it at the front
                // of the list; if both store "A", "A" stays selected.
                if (SelectedFamilyTypes.All(x => GetOneLineTypeFromInfo(x, OneLineFieldName.sRiserType0) == selectedItem) == false)
                {
                    /// If there is a varied you need to add this also.
                    selectedItem = EditMultiUtil.Varies;
                    ret.Insert(0, EditMultiUtil.Varies);
                }

                // A stored type missing from a non-empty list falls back to the first entry; for
                // example, list ["A","B"] with stored "C" selects "A". When Varies was inserted it
                // is always found, so this branch is skipped.
                if (ret.Contains(selectedItem) == false && ret.Count > 0)
                {
                    selectedItem = ret.First();
                }

                // With nothing to list, the stored value becomes the only entry so the picker can
                // still show it.
                if (selectedItem != EditMultiUtil.Varies && ret.Count == 0)
                {
                    ret.Add(selectedItem);
                }

                this.SetRiserType0State(ret, selectedItem, true, true);
                this.IgnoreSave_UpdatingField = false;
                return ret;
            }
        }

        public string RiserType0SelectedItem
        {
            get
            {
                return this.riserType0SelectedItem;
            }
            set
            {
                this.SetRiserType0SelectedItem(value);
            }
        }

        /// <summary>
        /// Public setter path: stores the value, hands RiserType0Save to SaveField and notifies.
        /// Unlike the graphic setter, it resets no other picker.
        /// </summary>
        private void SetRiserType0SelectedItem(string value)
        {
            this.riserType0SelectedItem = value;
            this.SaveField((pli, val) => RiserType0Save(pli, val), value);
            this.RaisePropertyChanged("RiserType0SelectedItem");
        }

        bool riserType0IsEnabled { get; set; }
        public bool RiserType0IsEnabled
        {
            get
            {
                return riserType0IsEnabled;
            }
            set
            {
                this.riserType0IsEnabled = value;
                this.RaisePropertyChanged("RiserType0IsEnabled");
            }
        }

        /// <summary>
        /// Registers the stored type 0 of one family type with its save callback, as the graphic
        /// init does.
        /// </summary>
        private void RiserType0InitValue(PanelListItem pli)
        {
            var value = GetOneLineTypeFromInfo(pli, OneLineFieldName.sRiserType0);
            InitFamilyTypeState_Add(pli.type, (piValue, piSave) => RiserType0Save(piValue, piSave), value);
        }

        /// <summary>
        /// Stores the type name as given, with no default/custom flag, then commits and clears
        /// infoFamily like the graphic save.
        /// </summary>
        private void RiserType0Save(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sRiserType0, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Group 1 is hidden for branch-circuit devices and transformers; graphic 1 and type 1
        /// visibility apply the same rule regardless of their stored flags.
        /// </summary>
        public bool RiserGroup1IsVisible
        {
            get
            {
                if (this.isBrachCircuitDevice || isTransformer)
                {
                    return false;
                }

                return true;
            }
        }

        List<string> riserGroup1ItemSource { get; set; }
        /// <summary>
        /// Lazily built and cached until the backing field is set back to null.
        /// </summary>
        public List<string> RiserGroup1ItemSource
        {
            get
            {
                if (this.riserGroup1ItemSource == null)
                {
                    this.riserGroup1ItemSource = GetRiserGroup1ItemSource();
                }
                return this.riserGroup1ItemSource;
            }
        }

        /// <summary>
        /// Builds the group 1 choices. As side effects it sets riserGroup1SelectedItem and, for
        /// Varies or the project default, locks graphic 1 and type 1. The list is the one-line
        /// group names with the project-default option placed first.
        /// </summary>
        private List<string> GetRiserGroup1ItemSource()
        {
            this.IgnoreSave_UpdatingField = true; /// Do not save contents to Revit when changing update item source and selected item.

            var slGroupList = GetSingleLineGroupList();
            var list = slGroupList.Select(x => x.Name).ToList();

            list.Insert(0, sUseProjectOneLineGraphic);

            string clo, sFam;
            clo = OneLineFieldName.iRiserFamily1;
            sFam = OneLineFieldName.sRiserFamily1;

            // The group stored on the first selected item is compared with every selected family
            // type to detect a mixed selection.
            string val = GetOneLineGroupFromInstance(FirstSelectedPanelListItem, clo, sFam);
            if (this.SelectedFamilyTypes.All(x => GetOneLineGroupFromInstance(x, clo, sFam) == val) == false)
            {
                // Mixed groups: Varies is inserted ahead of the project option, giving [Varies,
                // project option, groups…], and graphic 1 and type 1 are disabled showing only
                // Varies.
                this.riserGroup1SelectedItem = EditMultiUtil.Varies;
                this.RaisePropertyChanged("RiserGroup1SelectedItem");

                this.SetRiserGraphic1State(new List<string>() { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                this.SetRiserType1State(new List<string>() { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                this.IgnoreSave_UpdatingField = false;
                list.Insert(0, EditMultiUtil.Varies);
                return list;
            }
            else if (val == sUseProjectOneLineGraphic)
            {
                // Every selected type uses the project default, so graphic 1 and type 1 show only
                // that option, disabled.
                this.riserGroup1SelectedItem = sUseProjectOneLineGraphic;
                this.RaisePropertyChanged("RiserGroup1SelectedItem");
                this.SetRiserGraphic1State(new List<string>() { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                this.SetRiserType1State(new List<string>() { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                this.IgnoreSave_UpdatingField = false;
                return list;
            }
            else
            {

                // A stored group that is absent from the group list is still offered, inserted at
                // index 1 right after the project option, so the current value can be displayed.
                if (list.Contains(val) == false)
                {
                    list.Insert(1, val);
                }
                // Assigned to the field rather than the property, so a value read from storage is
                // not saved back.
                this.riserGroup1SelectedItem = val;
                this.RaisePropertyChanged("RiserGroup1SelectedItem");

                this.IgnoreSave_UpdatingField = false;
                return list;
            }
        }

        /// <summary>
        /// Enabled and visible go through their properties, which raise their own notifications.
        /// The list and selection go to backing fields, so no save runs. A null itemSource makes
        /// the next read of RiserGraphic1ItemSource rebuild the list.
        /// </summary>
        private void SetRiserGraphic1State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            this.RiserGraphic1IsEnabled = isEnabled;
            this.RiserGraphic1IsVisible = isVisible;
            this.riserGraphic1ItemSource = itemSource;
            this.riserGraphic1SelectedItem = selectedItem;
            this.RaisePropertyChanged("RiserGraphic1SelectedItem");
            this.RaisePropertyChanged("RiserGraphic1ItemSource");
        }
        /// <summary>
        /// Same pattern as SetRiserGraphic1State for the type 1 picker; a null itemSource makes the
        /// next read of RiserType1ItemSource rebuild it.
        /// </summary>
        private void SetRiserType1State(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            this.RiserType1IsEnabled = isEnabled;
            this.RiserType1IsVisible = isVisible;
            this.riserType1ItemSource = itemSource;
            this.riserType1SelectedItem = selectedItem;
            this.RaisePropertyChanged("RiserType1SelectedItem");
            this.RaisePropertyChanged("RiserType1ItemSource");
        }

        string riserGroup1SelectedItem { get; set; }
        public string RiserGroup1SelectedItem
        {
            get
            {
                return this.riserGroup1SelectedItem;
            }
            set
            {
                this.SetRiserGroup1SelectedItem(value);
            }
        }

        /// <summary>
        /// User change of group 1. Varies and the project option are passed to RiserGraphic1Save as
        /// the graphic value, and graphic 1 and type 1 are locked to that entry. Any other group
        /// saves its first one-line as the graphic and, when that family file lists types, its
        /// first type as the type.
        /// </summary>
        private void SetRiserGroup1SelectedItem(string value)
        {
            this.riserGroup1SelectedItem = value;
            this.RaisePropertyChanged("RiserGroup1SelectedItem");

            if (value == EditMultiUtil.Varies)
            {
                this.SaveField((pli, val) => RiserGraphic1Save(pli, val), value);
                this.SetRiserGraphic1State(new List<string>() { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                this.SetRiserType1State(new List<string>() { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
            }
            else if (value == sUseProjectOneLineGraphic)
            {
                this.SaveField((pli, val) => RiserGraphic1Save(pli, val), value);
                this.SetRiserGraphic1State(new List<string>() { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                this.SetRiserType1State(new List<string>() { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
            }
            else
            {
                var sl = GetOneLines(this.riserGroup1SelectedItem).FirstOrDefault();
                if (sl != null)
                {
                    this.SaveField((pli, val) => RiserGraphic1Save(pli, val), sl.Name);
                    var tp = EquipmentGraphics.TypeList(sl.File, model.doc);
                    if (tp.Count > 0)
                    {
                        this.SaveField((pli, val) => RiserType1Save(pli, val), tp.First());
                    }
                }
                // Both pickers get a null list and an empty selection, so the next reads rebuild
                // them against the new group.
                this.SetRiserGraphic1State(null, "", true, true);
                this.SetRiserType1State(null, "", true, true);
                // Reading RiserGraphic1ItemSource here runs GetRiserGraphic1ItemSource for the new
                // group. Assigning its first entry through the property saves it and sets up type
                // 1 via SetRiserGraphic1SelectedItem. The null test covers the null list returned
                // when nothing is selected.
                this.RiserGraphic1SelectedItem = this.RiserGraphic1ItemSource == null ? "" : this.RiserGraphic1ItemSource.FirstOrDefault();
            }
        }

        bool riserGraphic1IsEnabled { get; set; }
        public bool RiserGraphic1IsEnabled
        {
            get
            {
                return riserGraphic1IsEnabled;
            }
            set
            {
                this.riserGraphic1IsEnabled = value;
                this.RaisePropertyChanged("RiserGraphic1IsEnabled");
            }
        }


        bool riserGraphic1IsVisible { get; set; }
        public bool RiserGraphic1IsVisible
        {
            get
            {
                // Hidden for branch-circuit devices and transformers whatever the stored flag
                // says.
                if (this.isBrachCircuitDevice || isTransformer)
                {
                    return false;
                }

                return riserGraphic1IsVisible;
            }
            set
            {
                this.riserGraphic1IsVisible = value;
                this.RaisePropertyChanged("RiserGraphic1IsVisible");
            }
        }

        /// <summary>
        /// A branch-circuit device is tested before a transformer, matching the other labels in
        /// this class.
        /// </summary>
        public string RiserGraphic1Label
        {
            get
            {
                if (this.isBrachCircuitDevice)
                {
                    return "One-Line Graphic:";
                }
                else if (isTransformer)
                {
                    return "One-Line Graphic (0 or 1 subpanels):";
                }
                else
                    return "One-Line Graphic (0 subpanels):";
            }
        }

        List<string> riserGraphic1ItemSource { get; set; }
        /// <summary>
        /// Lazily built and cached until a state setter passes a null list.
        /// </summary>
        public List<string> RiserGraphic1ItemSource
        {
            get
            {
                if (this.riserGraphic1ItemSource == null)
                {
                    this.riserGraphic1ItemSource = GetRiserGraphic1ItemSource();
                }
                return this.riserGraphic1ItemSource;
            }
        }

        /// <summary>
        /// Builds the graphic 1 choices. Group 1 is built first when missing, because that rebuild
        /// sets riserGroup1SelectedItem, which picks the branch below. This happens even when
        /// nothing is selected, since the null return comes afterwards.
        /// </summary>
        private List<string> GetRiserGraphic1ItemSource()
        {
            if (this.riserGroup1ItemSource == null)
            {
                this.riserGroup1ItemSource = GetRiserGroup1ItemSource();
                this.RaisePropertyChanged("RiserGroup1ItemSource");
            }

            if (SelectedFamilyTypes.Count == 0)
            {
                return null;
            }

            this.IgnoreSave_UpdatingField = true; /// Do not save contents to Revit when changing update item source and selected item.

            if (this.riserGroup1SelectedItem == EditMultiUtil.Varies)
            {
                this.SetRiserGraphic1State(new List<string>() { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                this.SetRiserType1State(new List<string>() { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                this.IgnoreSave_UpdatingField = false;
                return new List<string>() { EditMultiUtil.Varies };
            }
            else if (this.riserGroup1SelectedItem == sUseProjectOneLineGraphic)
            {
                this.SetRiserGraphic1State(new List<string>() { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                this.SetRiserType1State(new List<string>() { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                this.IgnoreSave_UpdatingField = false;
                return new List<string>() { sUseProjectOneLineGraphic };
            }
            else
            {
                List<string> grTemp;

                var iFamilyAtt = OneLineFieldName.iRiserFamily1;
                var sFamilyAtt = OneLineFieldName.sRiserFamily1;

                string selectedItem = GetOneLineGraphicFromInfo(this.FirstSelectedPanelListItem, iFamilyAtt, sFamilyAtt);

                // Custom group: one entry per selected family type, holding its stored graphic.
                // Named group: the names of that group's one-lines.
                if (this.riserGroup1SelectedItem == sCustomGraphicGroup)
                {
                    grTemp = new List<string>();
                    foreach (var pli in SelectedFamilyTypes)
                    {
                        grTemp.Add(GetOneLineGraphicFromInfo(pli, iFamilyAtt, sFamilyAtt));
                    }
                }
                else
                {
                    grTemp = this.GetOneLines(this.riserGroup1SelectedItem).Select(x => x.Name).ToList();
                }

                // A disagreement between any selected type and the first one makes Varies the
                // selection and the first list entry.
                if (SelectedFamilyTypes.All(x => GetOneLineGraphicFromInfo(x, iFamilyAtt, sFamilyAtt) == selectedItem) == false)
                {
                    selectedItem = EditMultiUtil.Varies;
                    grTemp.Insert(0, EditMultiUtil.Varies);
                }

                // With an empty list, the stored graphic becomes the only entry so the picker can
                // still show it.
                if (selectedItem != EditMultiUtil.Varies && grTemp.Count == 0 && grTemp.Contains(selectedItem) == false)
                {
                    grTemp.Add(selectedItem);
                }

                // A stored graphic missing from a non-empty list is replaced by the
                // project-default option, not by the first entry as in the type lists. For
                // example, stored "X" against group names ["P","Q"] selects
                // sUseProjectOneLineGraphic.
                if (selectedItem != EditMultiUtil.Varies && grTemp.Count > 0 && grTemp.Contains(selectedItem) == false)
                {
                    selectedItem = sUseProjectOneLineGraphic;
                }

                this.SetRiserGraphic1State(grTemp, selectedItem, true, true);
                // Type 1 is cleared so its list is rebuilt for the graphic settled on here.
                this.SetRiserType1State(null, "", true, true);

                this.IgnoreSave_UpdatingField = false;
                return grTemp;
            }
        }

        public string RiserGraphic1SelectedItem
        {
            get
            {
                return this.riserGraphic1SelectedItem;
            }
            set
            {
                this.SetRiserGraphic1SelectedItem(value);
            }
        }

        /// <summary>
        /// Saves the graphic and updates type 1. Varies or the project option lock type 1 to that
        /// single value. Otherwise type 1 is cleared for rebuilding, and a graphic found in group 1
        /// sets RiserType1SelectedItem to its family's default type, which saves that type too.
        /// Unlike graphic 0, this runs whether or not IgnoreSave_UpdatingField is set.
        /// </summary>
        private void SetRiserGraphic1SelectedItem(string value)
        {
            this.riserGraphic1SelectedItem = value;
            this.SaveField((pli, val) => RiserGraphic1Save(pli, val), value);
            this.RaisePropertyChanged("RiserGraphic1SelectedItem");
            if (IsVaries(value) || IsUseProjectOption(value))
            {
                this.SetRiserType1State(new List<string>() { value }, value, false, true);
            }
            else
            {
                this.SetRiserType1State(null, "", true, true);
                if (this.riserGraphic1SelectedItem != sUseProjectOneLineGraphic &&
                    GetOneLines(this.riserGroup1SelectedItem).Any(x => x.Name == value))
                {
                    var datSingleLine = GetOneLines(this.riserGroup1SelectedItem).First(x => x.Name == value);
                    this.RiserType1SelectedItem = GetDefaultTypeFromFamily(datSingleLine.File, model.doc);
                    CheckFamilyExistsClass.CheckFamilyExists(model.doc, datSingleLine.File, CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }

        /// <summary>
        /// Registers the stored graphic 1 of one family type with its save callback, reading the
        /// riser 1 integer and string fields.
        /// </summary>
        private void RiserGraphic1InitValue(PanelListItem pli)
        {
            string iClo, sClo;
            iClo = OneLineFieldName.iRiserFamily1;
            sClo = OneLineFieldName.sRiserFamily1;
            var value = GetOneLineGraphicFromInfo(pli, iClo, sClo);
            InitFamilyTypeState_Add(pli.type, (piValue, piSave) => RiserGraphic1Save(piValue, piSave), value);
        }

        /// <summary>
        /// Same layout as RiserGraphic0Save but on the riser 1 fields: iDefault with an empty name
        /// for the project option, otherwise iCustom with the family resolved by GetOneLineFamily.
        /// </summary>
        private void RiserGraphic1Save(PanelListItem pli, string value)
        {
            if (value == sUseProjectOneLineGraphic)
            {
                infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iRiserFamily1, OneLineFieldValue.iDefault);
                infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sRiserFamily1, "");

                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
            else
            {
                string sFamily = GetOneLineFamily(value);
                infoFamily.SetInt(pli.ixFamilyType, OneLineFieldName.iRiserFamily1, OneLineFieldValue.iCustom);
                infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sRiserFamily1, sFamily);

                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
        }

        bool riserType1IsVisible { get; set; }
        public bool RiserType1IsVisible
        {
            get
            {
                // Hidden for branch-circuit devices and transformers whatever the stored flag
                // says.
                if (this.isBrachCircuitDevice || isTransformer)
                {
                    return false;
                }

                return riserType1IsVisible;
            }
            set
            {
                this.riserType1IsVisible = value;
                this.RaisePropertyChanged("RiserType1IsVisible");
            }
        }

        public string RiserType1Label
        {
            get
            {
                if (this.isBrachCircuitDevice)
                {
                    return "One-Line Type:";
                }
                else if (isTransformer)
                {
                    return "One-Line Type (0 or 1 subpanels):";
                }
                else
                    return "One-Line Type (0 subpanels):";
            }
        }

        List<string> riserType1ItemSource { get; set; }
        /// <summary>
        /// Lazily built and cached until a state setter passes a null list.
        /// </summary>
        public List<string> RiserType1ItemSource
        {
            get
            {
                if (this.riserType1ItemSource == null)
                {
                    this.riserType1ItemSource = GetRiserType1ItemSource();
                }
                return this.riserType1ItemSource;
            }
        }

        /// <summary>
        /// Follows the type 0 builder on the riser 1 fields. The graphic is compared against exact
        /// values, project default before Varies, rather than through the helper tests.
        /// </summary>
        private List<string> GetRiserType1ItemSource()
        {
            if (SelectedFamilyTypes.Count == 0)
            {
                return null;
            }

            if (this.riserGraphic1ItemSource == null)
            {
                this.riserGraphic1ItemSource = GetRiserGraphic1ItemSource();
                this.RaisePropertyChanged("RiserGraphic1ItemSource");
            }

            this.IgnoreSave_UpdatingField = true; /// Do not save contents to Revit when changing update item source and selected item.
            List<string> ret = new List<string>();

            if (this.riserGraphic1SelectedItem == sUseProjectOneLineGraphic)
            {
                this.SetRiserType1State(new List<string>() { sUseProjectOneLineGraphic }, sUseProjectOneLineGraphic, false, true);
                this.IgnoreSave_UpdatingField = false;
                return new List<string>() { sUseProjectOneLineGraphic };
            }
            else if (this.riserGraphic1SelectedItem == EditMultiUtil.Varies)
            {
                this.SetRiserType1State(new List<string>() { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                ret.Add(EditMultiUtil.Varies);
                this.IgnoreSave_UpdatingField = false;
                return new List<string>() { EditMultiUtil.Varies };
            }
            else
            {
                if (this.riserGroup1SelectedItem == sCustomGraphicGroup)
                {
                    foreach (var pli in SelectedFamilyTypes)
                    {
                        var val = GetOneLineTypeFromInfo(pli, OneLineFieldName.sRiserType1);
                        if (ret.Contains(val) == false)
                        {
                            ret.Add(val);
                        }
                    }
                }
                else
                {
                    if (GetOneLines(this.riserGroup1SelectedItem).Any(x => x.Name == this.riserGraphic1SelectedItem))
                    {
                        var sl = GetOneLines(this.riserGroup1SelectedItem).First(x => x.Name == this.riserGraphic1SelectedItem);
                        ret.AddRange(EquipmentGraphics.TypeList(sl.File, this.model.doc).ToArray());
                    }
                }

                string selectedItem = GetOneLineTypeFromInfo(this.FirstSelectedPanelListItem, OneLineFieldName.sRiserType1);

                if (SelectedFamilyTypes.All(x => GetOneLineTypeFromInfo(x, OneLineFieldName.sRiserType1) == selectedItem) == false)
                {
                    /// If there is a varied you need to add this also.
                    selectedItem = EditMultiUtil.Varies;
                    ret.Insert(0, EditMultiUtil.Varies);
                }

                if (ret.Count == 0)
                {
                    // This is here becuase sometimes the Custom group doesn't pick up type that got seeded in the graphiss to be used in the family.
                    ret.Add(selectedItem);
                }

                // After the empty-list fallback above, the list holds at least one entry, so First
                // cannot throw. For example, list ["A","B"] with stored "C" selects "A".
                if (ret.Contains(selectedItem) == false)
                {
                    selectedItem = ret.First();
                }

                this.SetRiserType1State(ret, selectedItem, true, true);

                this.IgnoreSave_UpdatingField = false;
                return ret;

            }
        }


        public string RiserType1SelectedItem
        {
            get
            {
                return this.riserType1SelectedItem;
            }
            set
            {
                this.SetRiserType1SelectedItem(value);
            }
        }

        /// <summary>
        /// Stores the value, hands RiserType1Save to SaveField and notifies; no other picker is
        /// reset by a type change.
        /// </summary>
        private void SetRiserType1SelectedItem(string value)
        {
            this.riserType1SelectedItem = value;
            this.SaveField((pli, val) => RiserType1Save(pli, val), value);
            this.RaisePropertyChanged("RiserType1SelectedItem");
        }

        bool riserType1IsEnabled { get; set; }
        public bool RiserType1IsEnabled
        {
            get
            {
                return riserType1IsEnabled;
            }
            set
            {
                this.riserType1IsEnabled = value;
                this.RaisePropertyChanged("RiserType1IsEnabled");
            }
        }

        /// <summary>
        /// Registers the stored type 1 of one family type with its save callback.
        /// </summary>
        private void RiserType1InitValue(PanelListItem pli)
        {
            var value = GetOneLineTypeFromInfo(pli, OneLineFieldName.sRiserType1);
            InitFamilyTypeState_Add(pli.type, (piValue, piSave) => RiserType1Save(piValue, piSave), value);
        }

        /// <summary>
        /// Stores the type name as given, then commits and clears infoFamily like the other save
        /// callbacks.
        /// </summary>
        private void RiserType1Save(PanelListItem pli, string value)
        {

            infoFamily.SetString(pli.ixFamilyType, OneLineFieldName.sRiserType1, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Group 2 is hidden only for branch-circuit devices; unlike group 1, it stays visible for
        /// transformers.
        /// </summary>
        public bool RiserGroup2IsVisible
        {
            get
            {
                if (this.isBrachCircuitDevice)
                {
                    return false;
                }

                return true;
            }
        }

        List<string> riserGroup2ItemSource { get; set; }
        /// <summary>
        /// Lazily built on the first read and cached until the backing field is set back to null.
        /// </summary>
        public List<string> RiserGroup2ItemSource
        {
            get
            {
                if (this.riserGroup2ItemSource == null)
                {
                    this.riserGroup2ItemSource = GetRiserGroup2ItemSource();
                }
                return this.riserGroup2ItemSource;
            }
        }

        #endregion
    }
}
