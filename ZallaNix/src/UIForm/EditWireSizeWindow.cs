/*
 * Backs a WPF dialog for editing wire size groups and the wire sizes inside each group, both
 * stored as Revit extensible storage entities on the document's data storage element.
 * EditWireSizeModel reads the group entity's id-to-name dictionary into a naturally sorted name
 * list, and returns the wire size rows for one group. The view model exposes these as bindable
 * collections. Its commands edit the entity dictionaries in memory and then write the entity back
 * inside a Revit transaction. After any group change, ReloadGroups rebuilds the model's list and
 * reselects a group, and that selection reloads the wire size rows through the GroupSelectedItem
 * setter. Both delete commands first scan the ampacity table, panels and circuits for references
 * by wire size name, and refuse with a message if they find one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using ZallaNix.Utilities.Units;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Owns the model and keeps two selections, a group name and a wire size row. Changes are
    /// announced through RaisePropertyChanged with the property name.
    /// </summary>
    public class EditWireSizeViewModel : ViewModelBase
    {
        /// <summary>
        /// Base name for a newly created wire size. DMUtil.EnsureUniqueName derives the actual name
        /// from it, checked against the existing wire size names.
        /// </summary>
        private const string _newSizeName = "New Wire Size";
        /// <summary>
        /// Compared ordinally in IsReservedName, so only the exact casing "None" matches.
        /// </summary>
        private const string _noneName = "None";

        /// <summary>
        /// The model must be assigned first, because GroupItemsSource reads model.GroupNames. The
        /// backing field is set directly so the setter's LoadWireSizes is not triggered, and rows
        /// are loaded once explicitly instead. With no groups, FirstOrDefault gives null and the
        /// row list stays empty.
        /// </summary>
        public EditWireSizeViewModel(EditWireSizeModel _model)
        {
            model = _model;
            _groupSelectedItem = GroupItemsSource.FirstOrDefault();
            LoadWireSizes();

            CmdNewGroup = new RelayCommand(p => NewGroup());
            CmdDeleteGroup = new RelayCommand(p => DeleteGroup());
            CmdRenameGroup = new RelayCommand(p => RenameGroup());
            CmdNewWireSize = new RelayCommand(p => NewWireSize());
            CmdDeleteWireSize = new RelayCommand(p => DeleteWireSize());
        }

        private EditWireSizeModel model { get; set; }

        /// <summary>
        /// Pass-through to the model's document. Every schema read and transaction here uses it.
        /// </summary>
        public Document doc
        {
            get { return model.doc; }
        }

        /// <summary>
        /// Raised only by NewWireSize, with the row it just appended. The null-conditional call
        /// skips it when nothing is subscribed.
        /// </summary>
        public event Action<WireSizeRow> EditRowRequested;

        /// <summary>
        /// The project unit test is repeated on every get. Metric projects show mm², all others
        /// show in².
        /// </summary>
        public string AreaHeader
        {
            get
            {
                string _AreaUnitsAbbreviation = DmUnitUtils.AreAreaProjectUnitsMetric(doc) ? "mm²" : "in²";
                return "Wire + Insulation Area (" + _AreaUnitsAbbreviation + ")";
            }
        }

        private string WireAndInsulationAbbreviation
        {
            get
            {
                return DmUnitUtils.AreAreaProjectUnitsMetric(doc) ? "mm²" : "in²";
            }
        }

        /// <summary>
        /// The conductor-only area uses circular mils for non-metric projects rather than square
        /// inches, so the two headers can differ in units.
        /// </summary>
        public string AreaConductorHeader
        {
            get
            {
                string _AreaConductorUnitsAbbreviation = DmUnitUtils.AreAreaProjectUnitsMetric(doc) ? "mm²" : "cmil";
                return "Wire Only Area (" + _AreaConductorUnitsAbbreviation + ")";
            }
        }

        /// <summary>
        /// Uses the same metric test as AreaConductorHeader and returns only the abbreviation.
        /// </summary>
        private string WireAreaOnlyAbbreviation
        {
            get
            {
                return DmUnitUtils.AreAreaProjectUnitsMetric(doc) ? "mm²" : "cmil";
            }
        }

        private bool? _dialogResult;
        /// <summary>
        /// Setting the value raises a change notification for DialogResult.
        /// </summary>
        public bool? DialogResult
        {
            get
            {
                return _dialogResult;
            }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        /// <summary>
        /// All five commands are built in the constructor and ignore their parameter.
        /// </summary>
        public ICommand CmdNewGroup { get; set; }
        public ICommand CmdDeleteGroup { get; set; }
        public ICommand CmdRenameGroup { get; set; }
        public ICommand CmdNewWireSize { get; set; }
        public ICommand CmdDeleteWireSize { get; set; }

        /// <summary>
        /// Returns the model's list instance. BuildGroups replaces that instance, so ReloadGroups
        /// raises a change for this property afterwards.
        /// </summary>
        public List<string> GroupItemsSource
        {
            get
            {
                return model.GroupNames;
            }
        }

        private string _groupSelectedItem { get; set; }
        /// <summary>
        /// Every assignment reloads the wire size rows for the new group, even when the value has
        /// not changed, and that also resets the row selection.
        /// </summary>
        public string GroupSelectedItem
        {
            get
            {
                return _groupSelectedItem;
            }
            set
            {
                _groupSelectedItem = value;
                RaisePropertyChanged("GroupSelectedItem");
                LoadWireSizes();
            }
        }

        /// <summary>
        /// Rebuilds group names from storage, then reselects. If the requested name is empty or no
        /// longer stored, the first sorted name is used, or null when there are no groups. For
        /// example, DeleteGroup passes string.Empty, so the first remaining group becomes selected.
        /// </summary>
        private void ReloadGroups(string sSelectedGroup)
        {
            model.BuildGroups();
            RaisePropertyChanged("GroupItemsSource");

            if (!string.IsNullOrEmpty(sSelectedGroup) && model.GroupNames.Contains(sSelectedGroup))
            {
                GroupSelectedItem = sSelectedGroup;
            }
            else
            {
                GroupSelectedItem = model.GroupNames.FirstOrDefault();
            }
        }

        /// <summary>
        /// A cancelled dialog stops everything. Otherwise the new name is added to both group
        /// dictionaries, id-to-name and name-to-id, which are kept in step. The entity is saved in
        /// a transaction and the groups are reloaded with the new one selected. The name has
        /// already been validated by NewGroupNameCheck inside the dialog.
        /// </summary>
        private void NewGroup()
        {
            NewGroup dialog = new NewGroup("New Wire Size Group", NewGroupNameCheck);
            // A dialog closed without a result gives null, which GetValueOrDefault turns into
            // false.
            bool b = dialog.ShowDialog().GetValueOrDefault();
            if (b == false) return;

            Schema sWireSizeGroup = ElectricalSchemas.GetWireSizeGroupSchema();
            Entity eWireSizeGroup = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireSizeGroup);
            // If the document has no group entity yet, an empty one is used, so the first group
            // creates the entity when saved.
            if (!eWireSizeGroup.IsValid())
            {
                eWireSizeGroup = new Entity(sWireSizeGroup);
            }

            IDictionary<int, string> sName = eWireSizeGroup.Get<IDictionary<int, string>>(sWireSizeGroup.GetField("sName"));
            IDictionary<string, int> sxWireSizeGroup = eWireSizeGroup.Get<IDictionary<string, int>>(sWireSizeGroup.GetField("sxWireSizeGroup"));

            // The new id is one above the largest existing key. Keys {1, 4} give 5, and an empty
            // dictionary gives 1.
            int ixWireSizeGroup = 1;
            foreach (KeyValuePair<int, string> kvp in sName)
            {
                if (kvp.Key >= ixWireSizeGroup)
                {
                    ixWireSizeGroup = kvp.Key + 1;
                }
            }
            sName.Add(ixWireSizeGroup, dialog.GroupName);
            sxWireSizeGroup.Add(dialog.GroupName, ixWireSizeGroup);
            // These Set calls only change the in-memory entity. Nothing reaches the document until
            // SetEntity runs inside the transaction below.
            eWireSizeGroup.Set<IDictionary<int, string>>("sName", sName);
            eWireSizeGroup.Set<IDictionary<string, int>>("sxWireSizeGroup", sxWireSizeGroup);

            // The document can only be modified inside a started transaction. The transaction name
            // becomes the undo entry.
            using (Transaction t = new Transaction(doc, "Created wire size group \"" + dialog.GroupName + "\""))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(eWireSizeGroup);
                t.Commit();
            }

            ReloadGroups(dialog.GroupName);
        }

        /// <summary>
        /// Renaming keeps the group's id and swaps only its name in both dictionaries. Wire size
        /// rows refer to their group by name, so their references are rewritten too. An exception
        /// before the transaction starts, such as the old name missing from the name-to-id
        /// dictionary, ends the method with nothing saved and no reload.
        /// </summary>
        private void RenameGroup()
        {
            if (string.IsNullOrEmpty(GroupSelectedItem)) return;

            string sOldName = GroupSelectedItem;
            // The dialog opens with the old name filled in. RenameGroupNameCheck accepts that same
            // name, even with different casing.
            NewGroup dialog = new NewGroup("Rename Wire Size Group", RenameGroupNameCheck, sOldName);
            bool b = dialog.ShowDialog().GetValueOrDefault();
            if (b == false) return;

            Schema sWireSizeGroup = ElectricalSchemas.GetWireSizeGroupSchema();
            Entity eWireSizeGroup = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireSizeGroup);
            if (!eWireSizeGroup.IsValid())
            {
                eWireSizeGroup = new Entity(sWireSizeGroup);
            }

            IDictionary<int, string> sName = eWireSizeGroup.Get<IDictionary<int, string>>(sWireSizeGroup.GetField("sName"));
            IDictionary<string, int> sxWireSizeGroup = eWireSizeGroup.Get<IDictionary<string, int>>(sWireSizeGroup.GetField("sxWireSizeGroup"));

            try
            {
                // The indexer throws if the old name has no entry, which lands in the catch below.
                int ixWireSizeGroup = sxWireSizeGroup[sOldName];
                sName.Remove(ixWireSizeGroup);
                sxWireSizeGroup.Remove(sOldName);
                sName.Add(ixWireSizeGroup, dialog.GroupName);
                sxWireSizeGroup.Add(dialog.GroupName, ixWireSizeGroup);
                eWireSizeGroup.Set<IDictionary<int, string>>("sName", sName);
                eWireSizeGroup.Set<IDictionary<string, int>>("sxWireSizeGroup", sxWireSizeGroup);

                // The wire size table is loaded separately so the group name stored in each row's
                // sxWireSizeGroup field can change from the old name to the new one. Without this,
                // rows would point to a group name that no longer exists.
                DMTable tbl = new DMTable(ElectricalSchemas.GetWireSizeSchema(), ElementInfo.GetDocumentDataStorage(doc));
                tbl.UpdateStringIndex("sxWireSizeGroup", sOldName, dialog.GroupName);

                using (Transaction t = new Transaction(doc, "Renamed \"" + dialog.GroupName + "\" wire size group"))
                {
                    t.Start();
                    ElementInfo.GetDocumentDataStorage(doc).SetEntity(eWireSizeGroup);
                    // The table is saved between Start and Commit, so both entities commit as one
                    // change.
                    tbl.SaveDuringTransaction();
                    t.Commit();
                }

                ReloadGroups(dialog.GroupName);

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a map of wire size names in storage, marking which ones belong to this group. Any
        /// reference to a marked name in the ampacity table, a panel or a circuit aborts the delete
        /// before anything is modified. Otherwise every row of the group is removed from the five
        /// wire size dictionaries, the group is removed from the group entity, and both entities
        /// are saved in one transaction.
        /// </summary>
        private void DeleteGroup()
        {
            if (string.IsNullOrEmpty(GroupSelectedItem)) return;
            string sGroupName = GroupSelectedItem;

            Schema sWireSize = ElectricalSchemas.GetWireSizeSchema();
            Entity eWireSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireSize);
            if (!eWireSize.IsValid())
            {
                eWireSize = new Entity(sWireSize);
            }

            IDictionary<int, string> sxWireSizeGroup = eWireSize.Get<IDictionary<int, string>>(sWireSize.GetField("sxWireSizeGroup"));
            IDictionary<int, string> sName = eWireSize.Get<IDictionary<int, string>>(sWireSize.GetField("sName"));

            // If the same name appears in several rows, the value from the last row enumerated
            // wins.
            IDictionary<string, bool> usedWireSizes = new Dictionary<string, bool>(); // (wire size name, is in this group)
            foreach (KeyValuePair<int, string> kvp in sxWireSizeGroup)
            {
                string sWireSizeName;
                // Rows whose id has no name, or whose name is null, are left out of the map, so
                // IsWireSizeInGroup treats them as not in the group.
                if (!sName.TryGetValue(kvp.Key, out sWireSizeName)) continue;
                if (sWireSizeName == null) continue;
                usedWireSizes[sWireSizeName] = (kvp.Value == sGroupName);
            }

            // is this group currently in use?
            Schema sWireAmpacity = ElectricalSchemas.GetWireAmpacitySchema();
            Entity eWireAmpacity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireAmpacity);
            if (!eWireAmpacity.IsValid())
            {
                eWireAmpacity = new Entity(sWireAmpacity);
            }
            // These three ampacity columns hold wire size names as values, matched against the
            // map's keys.
            IDictionary<int, string> sxWireSize = eWireAmpacity.Get<IDictionary<int, string>>(sWireAmpacity.GetField("sxWireSize"));
            IDictionary<int, string> sxWireSizeSvcGround = eWireAmpacity.Get<IDictionary<int, string>>(sWireAmpacity.GetField("sxWireSizeSvcGround"));
            IDictionary<int, string> sxWireSizeEquGround = eWireAmpacity.Get<IDictionary<int, string>>(sWireAmpacity.GetField("sxWireSizeEquGround"));

            foreach (KeyValuePair<int, string> kvp in sxWireSize)
            {
                if (IsWireSizeInGroup(usedWireSizes, kvp.Value))
                {
                    DMUtil.MessageBox("Wire size in group is currently in use. Group cannot be deleted.");
                    return;
                }
            }

            foreach (KeyValuePair<int, string> kvp in sxWireSizeSvcGround)
            {
                if (IsWireSizeInGroup(usedWireSizes, kvp.Value))
                {
                    DMUtil.MessageBox("Wire size in group is currently in use. Group cannot be deleted.");
                    return;
                }
            }

            foreach (KeyValuePair<int, string> kvp in sxWireSizeEquGround)
            {
                if (IsWireSizeInGroup(usedWireSizes, kvp.Value))
                {
                    DMUtil.MessageBox("Wire size in group is currently in use. Group cannot be deleted.");
                    return;
                }
            }

            // Panels are checked on four name fields: neutral, ground, and the second neutral and
            // ground.
            List<FamilyInstance> panels = DistributionEquipment.FindAllPanels(doc);
            foreach (FamilyInstance panel in panels)
            {
                DMElementInfo info = ElementInfo.GetPanelInfo(panel);
                if (IsWireSizeInGroup(usedWireSizes, info.GetString("sxWireSizeNeutral"))
                    || IsWireSizeInGroup(usedWireSizes, info.GetString("sxWireSizeGround"))
                    || IsWireSizeInGroup(usedWireSizes, info.GetString("sxWireSizeNeutral2"))
                    || IsWireSizeInGroup(usedWireSizes, info.GetString("sxWireSizeGround2")))
                {
                    DMUtil.MessageBox("Wire size in group is currently in use. Group cannot be deleted.");
                    return;
                }
            }

            // Circuits carry only a neutral and a ground wire size name.
            List<Element> circuits = Circuit.FindAllCircuits(doc);
            foreach (Element circuit in circuits)
            {
                ElectricalSystem c = (ElectricalSystem)circuit;
                DMElementInfo info = ElementInfo.GetCircuitInfo(c);
                if (IsWireSizeInGroup(usedWireSizes, info.GetString("sxWireSizeNeutral"))
                    || IsWireSizeInGroup(usedWireSizes, info.GetString("sxWireSizeGround")))
                {
                    DMUtil.MessageBox("Wire size in group is currently in use. Group cannot be deleted.");
                    return;
                }
            }

            // find id numbers of wire sizes in this group
            List<int> todelete = new List<int>();
            // The ids are collected first, because removing entries from a dictionary while
            // enumerating it throws in .NET.
            foreach (KeyValuePair<int, string> kvp in sxWireSizeGroup)
            {
                if (kvp.Value == sGroupName)
                {
                    todelete.Add(kvp.Key);
                }
            }

            // All five wire size dictionaries are cleaned so no orphan entries stay keyed by a
            // removed id or name.
            IDictionary<string, int> sxWireSizeByName = eWireSize.Get<IDictionary<string, int>>(sWireSize.GetField("sxWireSize"));
            // Each area dictionary is read with the same unit argument that is later passed to
            // Set, so the values are written back in the units they were read in.
            IDictionary<int, double> dArea = eWireSize.Get<IDictionary<int, double>>(sWireSize.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> dAreaConductor = eWireSize.Get<IDictionary<int, double>>(sWireSize.GetField("dAreaConductor"), UnitTypeId.Custom);
            foreach (int iWireSizeItem in todelete)
            {
                string name;
                if (sName.TryGetValue(iWireSizeItem, out name) && (name != null))
                {
                    sxWireSizeByName.Remove(name);
                }
                sName.Remove(iWireSizeItem);
                sxWireSizeGroup.Remove(iWireSizeItem);
                dArea.Remove(iWireSizeItem);
                dAreaConductor.Remove(iWireSizeItem);
            }
            eWireSize.Set<IDictionary<string, int>>(sWireSize.GetField("sxWireSize"), sxWireSizeByName);
            eWireSize.Set<IDictionary<int, string>>(sWireSize.GetField("sName"), sName);
            eWireSize.Set<IDictionary<int, string>>(sWireSize.GetField("sxWireSizeGroup"), sxWireSizeGroup);
            eWireSize.Set<IDictionary<int, double>>(sWireSize.GetField("dArea"), dArea, UnitTypeId.SquareInches);
            eWireSize.Set<IDictionary<int, double>>(sWireSize.GetField("dAreaConductor"), dAreaConductor, UnitTypeId.Custom);

            Schema sWireSizeGroup = ElectricalSchemas.GetWireSizeGroupSchema();
            Entity eWireSizeGroup = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireSizeGroup);
            if (!eWireSizeGroup.IsValid())
            {
                eWireSizeGroup = new Entity(sWireSizeGroup);
            }

            // These are the group entity's id-to-name and name-to-id dictionaries, named
            // differently here to avoid clashing with the wire size variables above.
            IDictionary<int, string> sGroupRow = eWireSizeGroup.Get<IDictionary<int, string>>(sWireSizeGroup.GetField("sName"));
            IDictionary<string, int> sxGroupName = eWireSizeGroup.Get<IDictionary<string, int>>(sWireSizeGroup.GetField("sxWireSizeGroup"));

            try
            {
                // If the group name is missing, this throws and the catch skips the transaction.
                // The wire size removals above then stay in memory only and are discarded.
                int ixWireSizeGroup = sxGroupName[sGroupName];
                sGroupRow.Remove(ixWireSizeGroup);
                sxGroupName.Remove(sGroupName);
                eWireSizeGroup.Set<IDictionary<int, string>>("sName", sGroupRow);
                eWireSizeGroup.Set<IDictionary<string, int>>("sxWireSizeGroup", sxGroupName);

                using (Transaction t = new Transaction(doc, "Deleted \"" + sGroupName + "\" wire size group"))
                {
                    t.Start();
                    // Both entities are saved in the same transaction, so rows and group disappear
                    // together.
                    ElementInfo.GetDocumentDataStorage(doc).SetEntity(eWireSize);
                    ElementInfo.GetDocumentDataStorage(doc).SetEntity(eWireSizeGroup);
                    t.Commit();
                }

                ReloadGroups(string.Empty);

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only when the name is in the map and its row belongs to the group being
        /// deleted. For a map {"A": true, "B": false}, "A" gives true, while "B", "C", null and ""
        /// give false.
        /// </summary>
        private static bool IsWireSizeInGroup(IDictionary<string, bool> usedWireSizes, string sxWireSize)
        {
            if (string.IsNullOrEmpty(sxWireSize)) return false;
            bool bInUse;
            if (!usedWireSizes.TryGetValue(sxWireSize, out bInUse)) return false; // not found is not in use
            return bInUse;
        }

        /// <summary>
        /// Passed to the dialog as its validator when creating a group, so duplicates are always
        /// checked.
        /// </summary>
        private bool NewGroupNameCheck(string groupName)
        {
            return GroupNameCheck(groupName, true);
        }

        /// <summary>
        /// Passed to the dialog when renaming, which allows the current name to be kept.
        /// </summary>
        private bool RenameGroupNameCheck(string groupName)
        {
            return GroupNameCheck(groupName, false);
        }

        /// <summary>
        /// Blank names are rejected. Otherwise the name is compared, ignoring case, against the
        /// names stored in the group entity, not against the cached list. While the modal rename
        /// dialog is open, GroupSelectedItem still holds the old name, so "Copper" to "COPPER"
        /// skips the duplicate check and passes.
        /// </summary>
        private bool GroupNameCheck(string GroupName, bool bNew)
        {
            if (string.IsNullOrEmpty(GroupName))
            {
                DMUtil.MessageBox("Group name cannot be blank.");
                return false;
            }

            if (bNew || !GroupName.Equals(GroupSelectedItem, StringComparison.OrdinalIgnoreCase))
            {
                // only check when new or when new name is not same as old name (ignore case)
                Schema sWireSize = ElectricalSchemas.GetWireSizeGroupSchema();
                Entity eWireSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireSize);
                if (!eWireSize.IsValid())
                {
                    eWireSize = new Entity(sWireSize);
                }

                IDictionary<int, string> sGroup = eWireSize.Get<IDictionary<int, string>>(sWireSize.GetField("sName"));

                foreach (KeyValuePair<int, string> kvp in sGroup)
                {
                    if (GroupName.Equals(kvp.Value, StringComparison.OrdinalIgnoreCase)) // ignore case
                    {
                        DMUtil.MessageBox("Wire size group with that name already exists.");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Created on first access and afterwards only cleared and refilled, never replaced, so
        /// bound controls keep the same collection instance.
        /// </summary>
        private ObservableCollection<WireSizeRow> _wireSizeItemsSource;
        public ObservableCollection<WireSizeRow> WireSizeItemsSource
        {
            get
            {
                if (_wireSizeItemsSource == null)
                {
                    _wireSizeItemsSource = new ObservableCollection<WireSizeRow>();
                }
                return _wireSizeItemsSource;
            }
        }

        /// <summary>
        /// Set directly by LoadWireSizes, NewWireSize and DeleteWireSize to keep a valid row
        /// selected after each change.
        /// </summary>
        private WireSizeRow _wireSizeSelectedItem { get; set; }
        public WireSizeRow WireSizeSelectedItem
        {
            get
            {
                return _wireSizeSelectedItem;
            }
            set
            {
                _wireSizeSelectedItem = value;
                RaisePropertyChanged("WireSizeSelectedItem");
            }
        }

        /// <summary>
        /// Reads the selected group's rows from storage in the order GetWireSizes returns them. The
        /// first row is selected, or null when the group is empty or no group is selected.
        /// </summary>
        private void LoadWireSizes()
        {
            WireSizeItemsSource.Clear();
            
            if(!string.IsNullOrEmpty(_groupSelectedItem))
            {
                List<WireSize> wireSizes = model.GetWireSizes(_groupSelectedItem);
                foreach (WireSize ws in wireSizes)
                {
                    WireSizeItemsSource.Add(new WireSizeRow(ws, this));
                }
            }
            RaisePropertyChanged("WireSizeItemsSource");

            WireSizeSelectedItem = WireSizeItemsSource.FirstOrDefault();

        }

        /// <summary>
        /// Needs a selected group. The new row gets the next free id, a unique name, and an area of
        /// 1 in both area dictionaries. It is stored in all five dictionaries and saved. The row is
        /// then appended to the list directly instead of reloading, selected, and handed to
        /// EditRowRequested so the view can open it for editing.
        /// </summary>
        private void NewWireSize()
        {
            if (string.IsNullOrEmpty(GroupSelectedItem)) return;
            string sSelectedGroup = GroupSelectedItem;

            Schema sWireSize = ElectricalSchemas.GetWireSizeSchema();
            Entity eWireSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireSize);
            if (!eWireSize.IsValid())
            {
                eWireSize = new Entity(sWireSize);
            }

            IDictionary<int, string> sWireSizeRow = eWireSize.Get<IDictionary<int, string>>(sWireSize.GetField("sName"));
            IDictionary<string, int> sxWireSize = eWireSize.Get<IDictionary<string, int>>(sWireSize.GetField("sxWireSize"));
            IDictionary<int, string> sxWireSizeGroup = eWireSize.Get<IDictionary<int, string>>(sWireSize.GetField("sxWireSizeGroup"));
            IDictionary<int, double> dArea = eWireSize.Get<IDictionary<int, double>>(sWireSize.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> dAreaConductor = eWireSize.Get<IDictionary<int, double>>(sWireSize.GetField("dAreaConductor"), UnitTypeId.Custom);

            // Same id rule as for groups. Keys {2, 7} give 8, and no rows gives 1.
            int ixWireSize = 1;
            foreach (KeyValuePair<int, string> kvp in sWireSizeRow)
            {
                if (kvp.Key >= ixWireSize)
                {
                    ixWireSize = kvp.Key + 1;
                }
            }
            // ensure unique name
            var names = sWireSizeRow.Values.ToList();

            // Uniqueness is checked against every wire size name in the document, not just the
            // selected group.
            string sName = DMUtil.EnsureUniqueName(_newSizeName, names);

            sWireSizeRow.Add(ixWireSize, sName);
            // Dictionary Add throws on an existing key. This step relies on the sName values and
            // the sxWireSize keys holding the same set of names.
            sxWireSize.Add(sName, ixWireSize);
            sxWireSizeGroup.Add(ixWireSize, sSelectedGroup);
            // Both areas default to 1. dArea is read and written in square inches, dAreaConductor
            // in the Custom unit.
            dArea.Add(ixWireSize, 1);
            dAreaConductor.Add(ixWireSize, 1);
            eWireSize.Set<IDictionary<string, int>>("sxWireSize", sxWireSize);
            eWireSize.Set<IDictionary<int, string>>("sName", sWireSizeRow);
            eWireSize.Set<IDictionary<int, string>>("sxWireSizeGroup", sxWireSizeGroup);
            eWireSize.Set<IDictionary<int, double>>("dArea", dArea, UnitTypeId.SquareInches);
            eWireSize.Set<IDictionary<int, double>>("dAreaConductor", dAreaConductor, UnitTypeId.Custom);
            using (Transaction t = new Transaction(doc, "Created new wire size"))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(eWireSize);
                t.Commit();
            }

            // Mirrors the values just stored, so the list does not need reloading from storage.
            WireSize ws = new WireSize();
            ws.ixWireSize = ixWireSize;
            ws.sName = sName;
            ws.sxWireSizeGroup = sSelectedGroup;
            ws.dArea = 1.0;
            ws.dAreaConductor = 1.0;
            var newRow = new WireSizeRow(ws, this);
            // The new row goes at the end, not at its area-sorted position. The sort applies again
            // at the next LoadWireSizes.
            WireSizeItemsSource.Add(newRow);
            WireSizeSelectedItem = newRow;
            EditRowRequested?.Invoke(newRow);
        }

        /// <summary>
        /// Refuses when the selected row's name appears in the ampacity table, or in any panel or
        /// circuit wire size field, using an exact string match. Otherwise the row is removed by id
        /// and by name from all five dictionaries and saved. The selection then moves to a
        /// neighbouring row.
        /// </summary>
        private void DeleteWireSize()
        {
            WireSizeRow selected = WireSizeSelectedItem;
            if (selected == null) return;
            int ixWireSizeRow = selected.wireSize.ixWireSize;
            string sName = selected.wireSize.sName;

            Schema sWireAmpacity = ElectricalSchemas.GetWireAmpacitySchema();
            Entity eWireAmpacity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireAmpacity);
            if (!eWireAmpacity.IsValid())
            {
                eWireAmpacity = new Entity(sWireAmpacity);
            }
            IDictionary<int, string> sWireSize = eWireAmpacity.Get<IDictionary<int, string>>(sWireAmpacity.GetField("sxWireSize"));
            IDictionary<int, string> sxWireSizeSvcGround = eWireAmpacity.Get<IDictionary<int, string>>(sWireAmpacity.GetField("sxWireSizeSvcGround"));
            IDictionary<int, string> sxWireSizeEquGround = eWireAmpacity.Get<IDictionary<int, string>>(sWireAmpacity.GetField("sxWireSizeEquGround"));

            foreach (KeyValuePair<int, string> kvp in sWireSize)
            {
                if (kvp.Value == sName)
                {
                    // don't allow deleting wire size still in use
                    // removing it from the table here, really has no effect, for existing wires made with this wire size
                    DMUtil.MessageBox("Wire size is currently in use. It cannot be deleted.");
                    return;
                }
            }

            foreach (KeyValuePair<int, string> kvp in sxWireSizeSvcGround)
            {
                if (kvp.Value == sName)
                {
                    DMUtil.MessageBox("Wire size is currently in use. It cannot be deleted.");
                    return;
                }
            }

            foreach (KeyValuePair<int, string> kvp in sxWireSizeEquGround)
            {
                if (kvp.Value == sName)
                {
                    DMUtil.MessageBox("Wire size is currently in use. It cannot be deleted.");
                    return;
                }
            }

            List<FamilyInstance> panels = DistributionEquipment.FindAllPanels(doc);
            foreach (FamilyInstance panel in panels)
            {
                DMElementInfo info = ElementInfo.GetPanelInfo(panel);
                if (info.GetString("sxWireSizeNeutral") == sName
                    || info.GetString("sxWireSizeGround") == sName
                    || info.GetString("sxWireSizeNeutral2") == sName
                    || info.GetString("sxWireSizeGround2") == sName)
                {
                    DMUtil.MessageBox("Wire size is currently in use. It cannot be deleted.");
                    return;
                }
            }

            List<Element> circuits = Circuit.FindAllCircuits(doc);
            foreach (Element circuit in circuits)
            {
                ElectricalSystem c = (ElectricalSystem)circuit;
                DMElementInfo info = ElementInfo.GetCircuitInfo(c);
                if (info.GetString("sxWireSizeNeutral") == sName || info.GetString("sxWireSizeGround") == sName)
                {
                    DMUtil.MessageBox("Wire size is currently in use. It cannot be deleted.");
                    return;
                }
            }

            Schema sWireSizeSchema = ElectricalSchemas.GetWireSizeSchema();
            Entity eWireSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireSizeSchema);
            if (!eWireSize.IsValid())
            {
                eWireSize = new Entity(sWireSizeSchema);
            }

            // The entity is read fresh here, after the usage checks, and edited only in memory
            // until SetEntity runs in the transaction.
            IDictionary<int, string> sWireSizeRow = eWireSize.Get<IDictionary<int, string>>(sWireSizeSchema.GetField("sName"));
            IDictionary<string, int> sxWireSize = eWireSize.Get<IDictionary<string, int>>(sWireSizeSchema.GetField("sxWireSize"));
            IDictionary<int, string> sxWireSizeGroup = eWireSize.Get<IDictionary<int, string>>(sWireSizeSchema.GetField("sxWireSizeGroup"));
            IDictionary<int, double> dArea = eWireSize.Get<IDictionary<int, double>>(sWireSizeSchema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> dAreaConductor = eWireSize.Get<IDictionary<int, double>>(sWireSizeSchema.GetField("dAreaConductor"), UnitTypeId.Custom);

            // Removing a key that is not present returns false rather than throwing, so a partly
            // missing row is still cleaned from the rest.
            sWireSizeRow.Remove(ixWireSizeRow);
            sxWireSize.Remove(sName);
            sxWireSizeGroup.Remove(ixWireSizeRow);
            dArea.Remove(ixWireSizeRow);
            dAreaConductor.Remove(ixWireSizeRow);

            eWireSize.Set<IDictionary<int, string>>(sWireSizeSchema.GetField("sName"), sWireSizeRow);
            eWireSize.Set<IDictionary<string, int>>(sWireSizeSchema.GetField("sxWireSize"), sxWireSize);
            eWireSize.Set<IDictionary<int, string>>(sWireSizeSchema.GetField("sxWireSizeGroup"), sxWireSizeGroup);
            eWireSize.Set<IDictionary<int, double>>(sWireSizeSchema.GetField("dArea"), dArea, UnitTypeId.SquareInches);
            eWireSize.Set<IDictionary<int, double>>(sWireSizeSchema.GetField("dAreaConductor"), dAreaConductor, UnitTypeId.Custom);
            using (Transaction t = new Transaction(doc, "Deleted wire size \"" + selected.Name + "\""))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(eWireSize);
                t.Commit();
            }

            // The row that moves into the removed row's index is selected, or the last row if the
            // removed one was last. With rows [A, B, C], deleting C clamps the index from 2 to 1
            // and selects B. Deleting the only row gives index -1, so the selection becomes null.
            int index = WireSizeItemsSource.IndexOf(selected);
            WireSizeItemsSource.Remove(selected);
            if (index >= WireSizeItemsSource.Count) index = WireSizeItemsSource.Count - 1;
            if (index >= 0)
            {
                WireSizeSelectedItem = WireSizeItemsSource[index];
            }
            else
            {
                WireSizeSelectedItem = null;
            }
        }

        /// <summary>
        /// True only for exact, case-sensitive equality with "None".
        /// </summary>
        internal bool IsReservedName(string sName)
        {
            return _noneName.Equals(sName, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Reads group and wire size data from the document's storage entities. GroupNames is built in
    /// the constructor, so the view model can read it as soon as it is constructed.
    /// </summary>
    public class EditWireSizeModel
    {
        public EditWireSizeModel(Document _doc)
        {
            doc = _doc;
            BuildGroups();
        }

        public Document doc { get; private set; }
        public List<string> GroupNames { get; private set; }

        /// <summary>
        /// Collects every stored group name, sorts them with DMUtil.NaturalComparer, and replaces
        /// GroupNames with the new list. The comparer is disposed after sorting. A document without
        /// a group entity yields an empty list.
        /// </summary>
        public void BuildGroups()
        {
            Schema sWireSizeGroup = ElectricalSchemas.GetWireSizeGroupSchema();
            Entity eWireSizeGroup = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireSizeGroup);
            if (!eWireSizeGroup.IsValid())
            {
                eWireSizeGroup = new Entity(sWireSizeGroup);
            }

            IDictionary<int, string> sName = eWireSizeGroup.Get<IDictionary<int, string>>(sWireSizeGroup.GetField("sName"));
            List<string> names = new List<string>();
            foreach (KeyValuePair<int, string> kvp in sName)
            {
                names.Add(kvp.Value);
            }
            using (var comparer = new DMUtil.NaturalComparer())
            {
                names.Sort(comparer);
            }

            GroupNames = names;
        }

        /// <summary>
        /// An empty or null group name returns an empty list without reading storage. Otherwise
        /// rows are matched by exact group name. A row is included only if its id also has a name
        /// and both areas, so partly stored rows are silently skipped.
        /// </summary>
        public List<WireSize> GetWireSizes(string sxWireSizeGroup)
        {
            List<WireSize> l = new List<WireSize>();

            if (string.IsNullOrEmpty(sxWireSizeGroup)) return l;

            Schema sWireSizeSchema = ElectricalSchemas.GetWireSizeSchema();
            Entity eWireSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sWireSizeSchema);

            if (!eWireSize.IsValid())
            {
                eWireSize = new Entity(sWireSizeSchema);
            }
            IDictionary<int, string> sName = eWireSize.Get<IDictionary<int, string>>(sWireSizeSchema.GetField("sName"));
            IDictionary<int, string> sxSize = eWireSize.Get<IDictionary<int, string>>(sWireSizeSchema.GetField("sxWireSizeGroup"));
            // The unit arguments match the ones NewWireSize and the deletes use when writing, so
            // the areas come back in the same units.
            IDictionary<int, double> dArea = eWireSize.Get<IDictionary<int, double>>(sWireSizeSchema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> dAreaConductor = eWireSize.Get<IDictionary<int, double>>(sWireSizeSchema.GetField("dAreaConductor"), UnitTypeId.Custom);

            foreach (KeyValuePair<int, string> kvp in sxSize)
            {
                if (kvp.Value != sxWireSizeGroup) continue;
                if (!sName.ContainsKey(kvp.Key)) continue;
                if (!dArea.ContainsKey(kvp.Key)) continue;
                if (!dAreaConductor.ContainsKey(kvp.Key)) continue;
                WireSize s = new WireSize();
                s.ixWireSize = kvp.Key;
                s.sxWireSizeGroup = sxWireSizeGroup;
                s.sName = sName[kvp.Key];
                s.dArea = dArea[kvp.Key];
                s.dAreaConductor = dAreaConductor[kvp.Key];
                l.Add(s);
            }
            // Sorted with WireSize.CompareArea, which fixes the order LoadWireSizes shows.
            l.Sort(WireSize.CompareArea);

            return l;
        }
    }
}
