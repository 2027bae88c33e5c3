/*
 * Manages conduit size groups: listing, selecting, creating, renaming and deleting them. Group
 * names and their integer indexes are kept in two mirrored maps on the group schema entity,
 * name-by-index and index-by-name. Each change first gets the name from the NewGroup dialog, then
 * checks worksharing access, then writes the entities inside one transaction and calls
 * ReloadGroups. Renaming also rewrites the group name stored in the conduit size and wire ampacity
 * tables. Deleting is refused while a wire ampacity entry names the group or while a panel or
 * circuit uses a size name found in the group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix.UIForm
{
    public partial class EditConduitSizeViewModel : ViewModelBase
    {
        #region Conduit Sizes

        public ICommand CmdNewGroup { get; set; }
        public ICommand CmdDeleteGroup { get; set; }
        public ICommand CmdRenameGroup { get; set; }

        public List<string> GroupItemsSource
        {
            get { return model.GroupNames; }
        }
        /// <summary>
        /// Backing value for GroupSelectedItem; the constructor and LoadConduitSizes read it
        /// directly.
        /// </summary>
        string _groupSelectedItem { get; set; }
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
                // Each selection change rebuilds the conduit size rows for the new group.
                LoadConduitSizes();
            }
        }
        void ReloadGroups(string sSelectedGroup)
        {
            // The model rebuilds its group list from storage, and the view is told to re-read the
            // items source before a selection is made from it.
            model.BuildGroups();
            RaisePropertyChanged("GroupItemsSource");

            // Keeps the requested group selected if it still exists; an empty or missing name
            // falls back to the first group, or null when there are none, which clears the size
            // rows.
            if (!string.IsNullOrEmpty(sSelectedGroup) && model.GroupNames.Contains(sSelectedGroup))
            {
                GroupSelectedItem = sSelectedGroup;
            }
            else
            {
                GroupSelectedItem = model.GroupNames.FirstOrDefault();
            }
        }
        void NewGroup()
        {
            // NewGroupNameCheck is passed to the dialog so a blank or duplicate name is rejected
            // before the dialog can return true.
            NewGroup win = new NewGroup("New Conduit Size Group", NewGroupNameCheck, "", "");

            if (win.ShowDialog() == true)
            {
                // Access is checked only after the user confirms, so a cancelled dialog never
                // shows the worksharing message.
                if (!CanEditProjectData()) { return; }

                // Handle the Schema .................
                Schema sc = ElectricalSchemas.GetConduitSizeGroupSchema();
                Entity ent = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sc);
                // With no stored entity yet, a fresh entity for the schema is used, so the first
                // group can still be created.
                if (!ent.IsValid())
                {
                    ent = new Entity(sc);
                }
                var nms = ent.Get<IDictionary<int, string>>(sc.GetField("sName"));
                var sxs = ent.Get<IDictionary<string, int>>(sc.GetField("sxConduitSizeGroup"));
                // The new index is one past the largest existing key, and never less than 1. For
                // example, keys {1, 2, 5} give 6, and an empty map gives 1.
                int ix = 1;
                foreach (var kvp in nms)
                {
                    if (kvp.Key >= ix)
                    {
                        ix = kvp.Key + 1;
                    }
                }
                // Both maps get the same pair so lookups work in either direction; the dialog's
                // check has already rejected names that are already present.
                nms.Add(ix, win.GroupName);
                sxs.Add(win.GroupName, ix);
                ent.Set("sName", nms);                     // IDictionary<int, string>
                ent.Set("sxConduitSizeGroup", sxs);        // IDictionary<string, int>

                // The entity is set on the DataStorage only inside a started transaction; Revit
                // requires one for document changes.
                using (var t = new Transaction(doc, $"Created conduit size group \"{win.GroupName}\""))
                {
                    t.Start();
                    ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent);
                    // On a failed commit the method returns before reloading, so the list in the
                    // view still shows the stored state.
                    if (!CommitOrReport(t)) { return; }
                }

                // Reloads and selects the new group by name.
                ReloadGroups(win.GroupName);
            }
        }
        void RenameGroup()
        {
            // Nothing is selected, so there is nothing to rename.
            if (string.IsNullOrEmpty(GroupSelectedItem)) { return; }

            string sOldGroupName = GroupSelectedItem;
            // The dialog opens pre-filled with the current name and validates with
            // RenameGroupNameCheck.
            NewGroup win = new NewGroup("Rename Conduit Size Group", RenameGroupNameCheck, sOldGroupName, "");

            if (win.ShowDialog() == true)
            {
                if (!CanEditProjectData()) { return; }
                string sNewGroupName = win.GroupName;

                // The group map, the conduit size table and the wire ampacity table are all
                // changed in this one transaction, so a failed commit leaves none of them renamed.
                using (var t = new Transaction(doc, $"Renamed \"{sNewGroupName}\" conduit size group"))
                {
                    t.Start();

                    // Handle the Schema .................
                    Schema sc = ElectricalSchemas.GetConduitSizeGroupSchema();
                    Entity ent = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sc);
                    if (!ent.IsValid())
                    {
                        ent = new Entity(sc);
                    }
                    var nms = ent.Get<IDictionary<int, string>>(sc.GetField("sName"));
                    var sxs = ent.Get<IDictionary<string, int>>(sc.GetField("sxConduitSizeGroup"));
                    // The old name keeps its index: the old pair is removed from both maps and
                    // re-added under the new name with the same index. The indexer throws if the
                    // old name is not a key.
                    int ix = sxs[sOldGroupName];
                    nms.Remove(ix);
                    sxs.Remove(sOldGroupName);
                    nms.Add(ix, sNewGroupName);
                    sxs.Add(sNewGroupName, ix);
                    ent.Set("sName", nms);                     // IDictionary<int, string>
                    ent.Set("sxConduitSizeGroup", sxs);        // IDictionary<string, int>

                    // Handle the ConduitSizes   .................
                    DMTable dt = new DMTable(ElectricalSchemas.GetConduitSizeSchema(), ElementInfo.GetDocumentDataStorage(doc));
                    // Conduit size rows store their group by name, so every row naming the old
                    // group is rewritten to the new name.
                    dt.UpdateStringIndex("sxConduitSizeGroup", sOldGroupName, sNewGroupName);
                    dt.SaveDuringTransaction();

                    // Handle the WireAmpacities .................
                    DMTable dt2 = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));
                    // Wire ampacity rows also hold the group name and are rewritten the same way.
                    dt2.UpdateStringIndex("sxConduitSizeGroup", sOldGroupName, sNewGroupName);
                    dt2.SaveDuringTransaction();

                    ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent);
                    if (!CommitOrReport(t)) { return; }
                }

                ReloadGroups(sNewGroupName);
            }
        }
        void DeleteGroup()
        {
            // Nothing is selected, so there is nothing to delete.
            if (string.IsNullOrEmpty(GroupSelectedItem)) { return; }
            string sRemoveGroup = GroupSelectedItem;

            // Handle the Wires .................
            Schema sc = ElectricalSchemas.GetWireAmpacitySchema();
            Entity ent = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sc);
            if (!ent.IsValid())
            {
                ent = new Entity(sc);
            }
            // Any wire ampacity entry whose group value equals the name blocks the deletion before
            // any other work is done.
            var ams = ent.Get<IDictionary<int, string>>(sc.GetField("sxConduitSizeGroup"));
            foreach (var kvp in ams)
            {
                if (kvp.Value == sRemoveGroup)
                {
                    DMUtil.MessageBoxError($"Conduit group is currently in use. Group cannot be deleted.");
                    return;
                }
            }

            sc = ElectricalSchemas.GetConduitSizeSchema();
            ent = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sc);
            if (!ent.IsValid())
            {
                ent = new Entity(sc);
            }
            // gxs maps size index to group name and nms maps size index to size name; both are
            // read from the conduit size entity, which is reused below for the removal.
            var gxs = ent.Get<IDictionary<int, string>>(sc.GetField("sxConduitSizeGroup"));
            var nms = ent.Get<IDictionary<int, string>>(sc.GetField("sName"));
            var consUsed = new Dictionary<string, bool>();
            // Builds a map from size name to whether any index with that name belongs to the group
            // being removed. For example, if "1/2" sits at index 3 in the removed group and at
            // index 7 in another group, the OR gives consUsed["1/2"] = true. Indexes with no name
            // are skipped.
            foreach (var kvp in gxs)
            {
                nms.TryGetValue(kvp.Key, out var name);
                if (name == null)
                {
                    continue;
                }
                bool group = kvp.Value == sRemoveGroup;
                if (consUsed.TryGetValue(name, out var used))
                {
                    consUsed[name] = used || group;
                }
                else
                {
                    consUsed.Add(name, group);
                }
            }
            // Panels and circuits store sizes by name only, so a panel or circuit using any name
            // flagged true blocks the deletion, whichever group its size actually came from.
            foreach (var pnl in DistributionEquipment.FindAllPanels(doc, false, false, false))
            {
                var pnlEd = ElementInfo.GetPanelInfo(pnl);
                // Both conduit size fields on a panel are checked.
                if (IsConduitSizeInGroup(consUsed, pnlEd.GetString("sxConduitSize"))
                || IsConduitSizeInGroup(consUsed, pnlEd.GetString("sxConduitSize2")))
                {
                    DMUtil.MessageBoxError($"Conduit size in group is currently in use. Group cannot be deleted.");
                    return;
                }
            }
            foreach (var ckt in Circuit.FindAllCircuits(doc))
            {
                var elSys = (ElectricalSystem)ckt;
                var cktEd = ElementInfo.GetCircuitInfo(elSys);
                if (IsConduitSizeInGroup(consUsed, cktEd.GetString("sxConduitSize")))
                {
                    DMUtil.MessageBoxError($"Conduit size in group is currently in use. Group cannot be deleted.");
                    return;
                }
            }
            // user can't delete the group while it's referenced, so no need to check wires.

            if (!CanEditProjectData()) { return; }

            // We can continue!

            var ixs = new List<int>();
            // The indexes are collected first and removed afterwards, because removing from gxs
            // while enumerating it would break the enumeration.
            foreach (var kvp in gxs)
            {
                if (kvp.Value == sRemoveGroup)
                {
                    ixs.Add(kvp.Key);
                }
            }

            var sxs = ent.Get<IDictionary<string, int>>(sc.GetField("sxConduitSize"));
            var dAreas = ent.Get<IDictionary<int, double>>(sc.GetField("dArea"), UnitTypeId.SquareInches);
            var dTradeSizes = ent.Get<IDictionary<int, double>>(sc.GetField("dRevitTradeSize"), UnitTypeId.Custom);
            var dStandards = ent.Get<IDictionary<int, bool>>(sc.GetField("bStandard"));

            // Every parallel map keyed by index drops the entry, so the fields stay aligned; sxs
            // is keyed by name and is cleared through the looked-up name.
            foreach (var ix in ixs)
            {
                // ixes are sequential, so no need to renumber

                if (nms.TryGetValue(ix, out var name) && name != null)
                {
                    sxs.Remove(name);
                }
                nms.Remove(ix);
                gxs.Remove(ix);
                dAreas.Remove(ix);
                dStandards.Remove(ix);
                dTradeSizes.Remove(ix);
            }

            // The changed maps are only set on the in-memory entity here; nothing is stored until
            // SetEntity runs in the transaction below.
            ent.Set("sxConduitSize", sxs);                   // IDictionary<string, int>
            ent.Set("sName", nms);                           // IDictionary<int, string>
            ent.Set("sxConduitSizeGroup", gxs);              // IDictionary<int, string>
            // Areas and trade sizes are read and written with the same unit type ids, so values
            // pass through unchanged.
            ent.Set("dArea", dAreas, UnitTypeId.SquareInches);      // IDictionary<int, double>
            ent.Set("dRevitTradeSize", dTradeSizes, UnitTypeId.Custom);  // IDictionary<int, double>, different in meter projects
            ent.Set("bStandard", dStandards);                // IDictionary<int, bool>

            Schema sc2 = ElectricalSchemas.GetConduitSizeGroupSchema();
            Entity ent2 = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sc2);
            if (!ent2.IsValid())
            {
                ent2 = new Entity(sc2);
            }
            var nms2 = ent2.Get<IDictionary<int, string>>(sc2.GetField("sName"));
            var sxs2 = ent2.Get<IDictionary<string, int>>(sc2.GetField("sxConduitSizeGroup"));
            // The group's own entry is removed from both group maps; the indexer throws if the
            // name is missing.
            int ix1 = sxs2[sRemoveGroup];
            nms2.Remove(ix1);
            sxs2.Remove(sRemoveGroup);
            ent2.Set("sName", nms2);                     // IDictionary<int, string>
            ent2.Set("sxConduitSizeGroup", sxs2);        // IDictionary<string, int>

            // Both entities are written in one transaction, so the sizes and their group disappear
            // together or not at all.
            using (var t = new Transaction(doc, $"Deleted \"{sRemoveGroup}\" conduit size group"))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent);
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent2);
                if (!CommitOrReport(t)) { return; }
            }

            // An empty name makes ReloadGroups select the first remaining group.
            ReloadGroups("");
        }
        /// <summary>
        /// A size counts as in the group only when its name is non-empty, present in the map and
        /// flagged true; unknown names return false.
        /// </summary>
        static bool IsConduitSizeInGroup(IDictionary<string, bool> usedConduitSizes, string sxConduitSize)
        {
            if (string.IsNullOrEmpty(sxConduitSize)) return false;
            if (!usedConduitSizes.TryGetValue(sxConduitSize, out bool inGroup)) return false;
            return inGroup;
        }
        bool NewGroupNameCheck(string groupName)
        {
            return GroupNameCheck(groupName, true);
        }

        bool RenameGroupNameCheck(string groupName)
        {
            return GroupNameCheck(groupName, false);
        }

        /// <summary>
        /// Shared validator for the new and rename dialogs; returning false shows an error and
        /// keeps the dialog open for another name.
        /// </summary>
        bool GroupNameCheck(string GroupName, bool bNew)
        {
            if (string.IsNullOrEmpty(GroupName))
            {
                DMUtil.MessageBoxError($"Group name cannot be blank.");
                return false;
            }

            // When renaming, a name equal to the current selection ignoring case skips the
            // duplicate scan, so "EMT" can become "emt". A new group named "emt" is still rejected
            // when "EMT" exists, because the scan compares ordinally ignoring case.
            if (bNew || !GroupName.Equals(GroupSelectedItem, System.StringComparison.OrdinalIgnoreCase))
            {
                // Old Group Name is unchanged, or it's a new group name.

                Schema sc = ElectricalSchemas.GetConduitSizeGroupSchema();
                Entity ent = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sc);
                if (!ent.IsValid())
                {
                    ent = new Entity(sc);
                }
                var nms = ent.Get<IDictionary<int, string>>(sc.GetField("sName"));
                foreach (var kvp in nms)
                {
                    if (GroupName.Equals(kvp.Value, System.StringComparison.OrdinalIgnoreCase))
                    {
                        DMUtil.MessageBoxError($"Conduit size group with that name already exists.");
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion //Conduit Sizes
    }
}
