/*
 * Lists and edits the conduit sizes of the selected group. Each size is spread over parallel
 * index-keyed maps on the conduit size schema entity (name, group, area, trade size, standard
 * flag), plus a name-to-index map. LoadConduitSizes fills the observable rows from the model for
 * the current group. NewConduitSize and DeleteConduitSize write to storage in a transaction and
 * then update the rows in place, without reloading. A new size raises EditRowRequested so the view
 * can start editing it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

#region Namespaces
#endregion

namespace ZallaNix.UIForm
{
    /// <summary>
    /// This file shows all of the conduit sizes, both standard and user.
    /// </summary>
    public partial class EditConduitSizeViewModel : ViewModelBase
    {
        #region Conduit Sizes

        /// <summary>
        /// Created on first access, and the same instance is then cleared and refilled, so bindings
        /// to it stay valid.
        /// </summary>
        public ObservableCollection<ConduitSizeRow> ConduitSizeItemsSource
        {
            get
            {
                if (_conduitSizeItemsSource == null)
                {
                    _conduitSizeItemsSource = new ObservableCollection<ConduitSizeRow>();
                }
                return _conduitSizeItemsSource;
            }
        }
        ObservableCollection<ConduitSizeRow> _conduitSizeItemsSource;
        /// <summary>
        /// Backing value for the selected row; set through the property so the view is notified.
        /// </summary>
        ConduitSizeRow _conduitSizeSelectedItem { get; set; }
        public ConduitSizeRow ConduitSizeSelectedItem
        {
            get
            {
                return _conduitSizeSelectedItem;
            }
            set
            {
                _conduitSizeSelectedItem = value;
                RaisePropertyChanged("ConduitSizeSelectedItem");
            }
        }
        /// <summary>
        /// Rows are rebuilt from the model for the current group each time; with no group selected
        /// the list stays empty and the selection becomes null.
        /// </summary>
        void LoadConduitSizes()
        {
            ConduitSizeItemsSource.Clear();
            if (!string.IsNullOrEmpty(_groupSelectedItem))
            {
                var rows = model.GetConduitSizes(_groupSelectedItem);
                foreach (var row in rows)
                {
                    ConduitSizeItemsSource.Add(new ConduitSizeRow(row, this));
                }
            }
            RaisePropertyChanged("ConduitSizeItemsSource");
            // The first row is selected after a load, or null when the group has no sizes.
            ConduitSizeSelectedItem = ConduitSizeItemsSource.FirstOrDefault();
        }
        internal bool IsDuplicateTradeSize(double dTradeSize, int ixConduitSize)
        {
            // Only rows in the loaded group are compared, with a tolerance of 0.0001, and the row
            // with the given index is excluded so a size does not clash with itself.
            return ConduitSizeItemsSource.Any(a => a.conduitSize.RevitTradeSize.Eq(dTradeSize, 0.0001) && a.conduitSize.IxConduitSize != ixConduitSize);
        }
        public ICommand CmdNewConduitSize { get; set; }
        void NewConduitSize()
        {
            if (string.IsNullOrEmpty(GroupSelectedItem)) { return; }

            string sGroupName = GroupSelectedItem;
            // The group name is captured before the access check, which may show a message box.
            if (!CanEditProjectData()) { return; }

            Schema sc = ElectricalSchemas.GetConduitSizeSchema();
            Entity ent = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sc);
            if (!ent.IsValid())
            {
                ent = new Entity(sc);
            }
            var nms = ent.Get<IDictionary<int, string>>(sc.GetField("sName"));
            var sxs = ent.Get<IDictionary<string, int>>(sc.GetField("sxConduitSize"));
            var gxs = ent.Get<IDictionary<int, string>>(sc.GetField("sxConduitSizeGroup"));
            var dAreas = ent.Get<IDictionary<int, double>>(sc.GetField("dArea"), UnitTypeId.SquareInches);
            var dTradeSizes = ent.Get<IDictionary<int, double>>(sc.GetField("dRevitTradeSize"), UnitTypeId.Custom);
            var dStandards = ent.Get<IDictionary<int, bool>>(sc.GetField("bStandard"));
            // The new index is one past the largest key in the name map; for example, keys {1, 4}
            // give 5.
            int ixNew = 1;
            foreach (var kvp in nms)
            {
                if (kvp.Key >= ixNew)
                {
                    ixNew = kvp.Key + 1;
                }
            }
            // Collects the indexes of the sizes in the selected group, so the largest trade size
            // is taken from this group only.
            var ixs = new List<int>();
            foreach (var kvp in gxs)
            {
                if (kvp.Value == sGroupName)
                {
                    ixs.Add(kvp.Key);
                }
            }

            // Get the largest tradesize
            double dTradeSize2 = 0;
            foreach (int ix in ixs)
            {
                if (dTradeSizes.TryGetValue(ix, out double dTradeSize))
                {
                    if (dTradeSize2 < dTradeSize)
                    {
                        dTradeSize2 = dTradeSize;
                    }
                }
            }
            // For example, a largest trade size of 0.1667 ft gives 0.2083 ft; an empty group
            // starts from 0 and gets 0.0416667.
            dTradeSize2 += HALF_INCH_IN_FEET;

            // The name starts from "New Conduit Size", and every existing size name is passed so
            // the helper can return a name not already in the list.
            string sName = DMUtil.EnsureUniqueName(_newSizeName, nms.Values.ToList(), 1);

            // The in-memory size mirrors the values written to the maps below; after a commit it
            // becomes the new row without a reload from storage.
            var cs = new ConduitSize()
            {
                IxConduitSize = ixNew,
                SxConduitSizeGroup = sGroupName,
                Name = sName,
                Area = 1,
                IsStandard = true,
                RevitTradeSize = dTradeSize2
            };
            // One entry goes into each parallel map under the same index, so every field of the
            // size can be looked up by ixNew.
            nms.Add(ixNew, sName);
            sxs.Add(sName, ixNew);
            gxs.Add(ixNew, sGroupName);
            dAreas.Add(ixNew, 1);
            dStandards.Add(ixNew, true);
            dTradeSizes.Add(ixNew, dTradeSize2);            // add largest tradesize + 0.5"

            ent.Set("sName", nms);                           // IDictionary<int, string>
            ent.Set("sxConduitSize", sxs);                   // IDictionary<string, int>
            ent.Set("sxConduitSizeGroup", gxs);              // IDictionary<int, string>
            ent.Set("dArea", dAreas, UnitTypeId.SquareInches);      // IDictionary<int, double>
            ent.Set("dRevitTradeSize", dTradeSizes, UnitTypeId.Custom);  // IDictionary<int, double>, different in meter projects
            ent.Set("bStandard", dStandards);                // IDictionary<int, bool>

            // The entity is written inside a started transaction; on a failed commit the method
            // returns before touching the rows.
            using (var t = new Transaction(doc, $"Created new conduit size"))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent);
                if (!CommitOrReport(t)) { return; }
            }

            var csRow = new ConduitSizeRow(cs, this);

            // The row is appended to the end rather than the list being reloaded, and becomes the
            // selection.
            ConduitSizeItemsSource.Add(csRow);
            ConduitSizeSelectedItem = csRow;

            // Listeners such as the view can start editing the new row; with no subscribers
            // nothing happens.
            EditRowRequested?.Invoke(csRow);
        }
        public ICommand CmdDeleteConduitSize { get; set; }
        void DeleteConduitSize()
        {
            // Nothing is selected, so there is nothing to delete.
            var cs = ConduitSizeSelectedItem;
            if (cs is null)
            {
                return;
            }
            int ix = cs.conduitSize.IxConduitSize;
            string sName = cs.conduitSize.Name;

            foreach (var pnl in DistributionEquipment.FindAllPanels(doc, false, false, false))
            {
                var pnlEd = ElementInfo.GetPanelInfo(pnl);
                // Panels and circuits refer to sizes by name, so any panel field or circuit using
                // the same name blocks deletion, even one from another group.
                if (pnlEd.GetString("sxConduitSize") == sName || pnlEd.GetString("sxConduitSize2") == sName)
                {
                    DMUtil.MessageBoxError($"Conduit size is currently in use. It cannot be deleted.");
                    return;
                }
            }
            foreach (var ckt in Circuit.FindAllCircuits(doc))
            {
                var elSys = (ElectricalSystem)ckt;
                var cktEd = ElementInfo.GetCircuitInfo(elSys);
                if (cktEd.GetString("sxConduitSize") == sName)
                {
                    DMUtil.MessageBoxError($"Conduit size is currently in use. It cannot be deleted.");
                    return;
                }
            }

            // The access check runs after the in-use checks, so a refused deletion never asks for
            // worksharing access.
            if (!CanEditProjectData()) { return; }

            // We can delete the ConduitSize from document.

            Schema sc = ElectricalSchemas.GetConduitSizeSchema();
            Entity ent = ElementInfo.GetDocumentDataStorage(doc).GetEntity(sc);
            if (!ent.IsValid())
            {
                ent = new Entity(sc);
            }

            var nms = ent.Get<IDictionary<int, string>>(sc.GetField("sName"));
            var sxs = ent.Get<IDictionary<string, int>>(sc.GetField("sxConduitSize"));
            var gxs = ent.Get<IDictionary<int, string>>(sc.GetField("sxConduitSizeGroup"));
            var dAreas = ent.Get<IDictionary<int, double>>(sc.GetField("dArea"), UnitTypeId.SquareInches);
            var dTradeSizes = ent.Get<IDictionary<int, double>>(sc.GetField("dRevitTradeSize"), UnitTypeId.Custom);
            var dStandards = ent.Get<IDictionary<int, bool>>(sc.GetField("bStandard"));

            // The name-to-index map is keyed by name, so the name is looked up by index before the
            // index entries are removed.
            if (nms.TryGetValue(ix, out string name) && name != null)
            {
                sxs.Remove(name);
            }
            // Every parallel map drops the same index, keeping the fields aligned.
            nms.Remove(ix);
            gxs.Remove(ix);
            dAreas.Remove(ix);
            dStandards.Remove(ix);
            dTradeSizes.Remove(ix);

            ent.Set("sxConduitSize", sxs);                   // IDictionary<string, int>
            ent.Set("sName", nms);                           // IDictionary<int, string>
            ent.Set("sxConduitSizeGroup", gxs);              // IDictionary<int, string>
            ent.Set("dArea", dAreas, UnitTypeId.SquareInches);      // IDictionary<int, double>
            ent.Set("dRevitTradeSize", dTradeSizes, UnitTypeId.Custom);  // IDictionary<int, double>, different in meter projects
            ent.Set("bStandard", dStandards);                // IDictionary<int, bool>

            // All changed maps are saved in a single SetEntity call inside this transaction.
            using (var t = new Transaction(doc, $"Deleted conduit size \"{cs.Name}\""))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent);
                if (!CommitOrReport(t)) { return; }
            }

            // The position is taken before removal, so the row now at that position can be
            // selected next.
            int i = ConduitSizeItemsSource.IndexOf(cs);
            ConduitSizeItemsSource.Remove(cs);
            // Deleting the last row moves the selection back one. For example, with 3 rows and
            // index 2 deleted, the count becomes 2 and the index becomes 1.
            if (i >= ConduitSizeItemsSource.Count)
            {
                i = ConduitSizeItemsSource.Count - 1;
            }
            // With the only row deleted, the index becomes -1 and the selection is cleared to
            // null.
            ConduitSizeSelectedItem = i >= 0 ? ConduitSizeItemsSource[i] : null;
        }

        #endregion //Conduit Sizes
    }
}
