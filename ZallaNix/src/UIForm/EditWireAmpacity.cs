/*
 * Backs a wire-ampacity editor in Revit. A model reads lookup lists and sizing options from
 * extensible-storage entities on the document's data-storage element, and two row classes wrap
 * sizing options and wire-ampacity records for grid binding. The model builds its conduit-type,
 * wire-size and ground-size lists once, in the constructor, so they show storage as it was at that
 * moment. Row setters normalize the typed text, update their backing fields, and then either save
 * through an owner helper or hand the value to an owner commit method. Reset and Set methods let
 * the owner revert or sync a row without starting another commit.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;


namespace ZallaNix.UIForm
{
    /// <summary>
    /// Pairs a key from the sizing-option name map with its name, as returned by GetSizingOptions,
    /// so a row can write back under the same key.
    /// </summary>
    public class SizingOptionRecord
    {
        public int Ix { get; set; }
        public string Name { get; set; }
    } // class SizingOptionRecord

    /// <summary>
    /// Reads the editor's lookup lists and its sizing options from entities on the document's
    /// data-storage element.
    /// </summary>
    public class EditWireAmpacityModel
    {
        public Document doc { get; private set; }

        public EditWireAmpacityModel(Document _doc)
        {
            // doc is set before the two Build calls because both read through GetEntity, which
            // uses doc.
            doc = _doc;
            BuildConduitTypes();
            BuildWireSizes();
        }

        // conduit-type values shown to the user as strings
        public List<string> ConduitTypeNames { get; private set; }

        // wire-size (and temperature-rating) options shown to the user
        public List<string> TempRatingNames { get; private set; } = new List<string>() { "60", "75", "90" };
        /// <summary>
        /// Sizes are grouped by wire-size group, in the group map's enumeration order, and ordered
        /// within each group as set in BuildWireSizes.
        /// </summary>
        public List<string> WireSizeNames { get; private set; }

        // WireSizeNames with a "None" option prepended, for the service-ground and
        // equipment-ground columns
        public List<string> GroundWireSizeNames { get; private set; }


        /// <summary>
        /// Keeps only the names from the key-to-name map and drops the keys, so conduit type is
        /// chosen and stored by name; a name stored under two keys appears twice.
        /// </summary>
        void BuildConduitTypes()
        {
            var schema = ElectricalSchemas.GetConduitSizeGroupSchema();
            var entity = GetEntity(schema);
            var mapNames = entity.Get<IDictionary<int, string>>(schema.GetField("sName"));

            var list = new List<string>();
            foreach (var pair in mapNames)
            {
                list.Add(pair.Value);
            }
            list.Sort(); // alphabetical

            ConduitTypeNames = list;
        } // BuildConduitTypes()


        /// <summary>
        /// For each group name, collects the sizes whose sxWireSizeGroup text equals that name,
        /// sorts them and appends their names. Sizes are matched by group name, not group key, so a
        /// size naming no existing group never appears in the list.
        /// </summary>
        void BuildWireSizes()
        {
            // wire-size groups, keyed by their own row index
            var schemaGroup = ElectricalSchemas.GetWireSizeGroupSchema();
            var entityGroup = GetEntity(schemaGroup);
            var mapGroupNames = entityGroup.Get<IDictionary<int, string>>(schemaGroup.GetField("sName"));

            // individual wire sizes
            var schemaSize = ElectricalSchemas.GetWireSizeSchema();
            var entitySize = GetEntity(schemaSize);
            var mapSizeNames = entitySize.Get<IDictionary<int, string>>(schemaSize.GetField("sName"));
            var mapSizeGroups = entitySize.Get<IDictionary<int, string>>(
                schemaSize.GetField("sxWireSizeGroup"));
            // Areas are read in square inches and are used here only to order sizes within a
            // group.
            var mapSizeAreas = entitySize.Get<IDictionary<int, double>>(
                schemaSize.GetField("dArea"), UnitTypeId.SquareInches);

            var listWireSizes = new List<string>();

            foreach (var pairGroup in mapGroupNames)
            {
                var sGroupName = pairGroup.Value;

                var sizesInGroup = new List<WireSize>();
                foreach (var pairSize in mapSizeGroups)
                {
                    if (pairSize.Value != sGroupName)
                        continue;
                    // A size missing either a name or an area is skipped, so the two indexers
                    // below cannot throw KeyNotFoundException.
                    if (!mapSizeNames.ContainsKey(pairSize.Key) || !mapSizeAreas.ContainsKey(pairSize.Key))
                        continue;

                    // The WireSize object serves only as a sort record here; just its sName
                    // reaches the output list.
                    var wireSize = new WireSize();
                    wireSize.ixWireSize = pairSize.Key;
                    wireSize.sxWireSizeGroup = sGroupName;
                    wireSize.sName = mapSizeNames[pairSize.Key];
                    wireSize.dArea = mapSizeAreas[pairSize.Key];
                    sizesInGroup.Add(wireSize);
                }

                // smallest to largest within the group
                sizesInGroup.Sort(WireSize.CompareArea);
                foreach (var wireSize in sizesInGroup)
                {
                    listWireSizes.Add(wireSize.sName);
                }
            }

            WireSizeNames = listWireSizes;

            // The ground list is the size list with this one label in front, e.g. sizes [A, B]
            // give [None, A, B]; WireSizeNames itself has no None entry.
            const string sGroundWireSizeNoneLabel = "None";
            var listGroundWireSizes = new List<string>();
            listGroundWireSizes.Add(sGroundWireSizeNoneLabel);
            listGroundWireSizes.AddRange(listWireSizes);
            GroundWireSizeNames = listGroundWireSizes;
        } // BuildWireSizes()


        /// <summary>
        /// Reads storage again on every call, unlike the lists built in the constructor, and keeps
        /// each key alongside its name.
        /// </summary>
        public List<SizingOptionRecord> GetSizingOptions()
        {
            var schema = ElectricalSchemas.GetSizingOptionSchema();
            var entity = GetEntity(schema);
            var mapNames = entity.Get<IDictionary<int, string>>(schema.GetField("sName"));

            var list = new List<SizingOptionRecord>();
            foreach (var pair in mapNames)
            {
                list.Add(new SizingOptionRecord { Ix = pair.Key, Name = pair.Value });
            }
            list.Sort((left, right) => left.Name.CompareTo(right.Name)); // alphabetical

            return list;
        } // GetSizingOptions()


        /// <summary>
        /// Returns the stored active key, which is compared against SizingOptionRecord.Ix; this
        /// method does not check that an option with that key exists.
        /// </summary>
        public int GetActiveSizingOptionIndex()
        {
            var schema = ElectricalSchemas.GetSizingOptionSchema();
            var entity = GetEntity(schema);

            return entity.Get<int>(schema.GetField("ixSizingOptionActive"));
        } // GetActiveSizingOptionIndex()


        public List<WireAmpacity> GetWireAmpacities()
        {
            return WireAmpacity.GetList(doc);
        } // GetWireAmpacities()


        /// <summary>
        /// When the storage element has no valid entity for the schema, a new entity of that schema
        /// is returned so callers can read fields without a separate check; that fallback is not
        /// attached to the document here.
        /// </summary>
        private Entity GetEntity(Schema schema)
        {
            var entity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
            if (!entity.IsValid())
                entity = new Entity(schema);

            return entity;
        } // GetEntity()
    } // class EditWireAmpacityModel


    /// <summary>
    /// Grid row for one sizing option. A rename is written to storage at once, while activation is
    /// handed to the owner view model.
    /// </summary>
    public class SizingOptionRow : ViewModelBase
    {
        public SizingOptionRow(SizingOptionRecord record, EditWireAmpacityViewModel owner, bool bActive)
        {
            Ix = record.Ix;
            _name = record.Name;
            // Assigning the backing fields directly keeps construction from saving or raising
            // notifications.
            _isActive = bActive;

            this.owner = owner;
        }
        private EditWireAmpacityViewModel owner { get; set; }
        private Document doc { get { return owner.doc; } }

        public int Ix { get; private set; }

        private string _name { get; set; }
        public string Name
        {
            get { return _name; }
            set
            {
                // Setting the same text again does nothing, so ending an edit without a change
                // causes no save and no transaction.
                if (_name == value)
                    return;

                string sNameOld = _name;
                _name = value;
                if (SaveName(sNameOld, value))
                {
                    RaisePropertyChanged("Name");
                }
                else
                {
                    // On rejection the old name is restored, and the refresh is queued so the cell
                    // shows it again once the edit has finished.
                    _name = sNameOld;
                    RefreshCell("Name");
                } // if new name is OK
            }
        }
        /// <summary>
        /// Returns false only for a duplicate name. Otherwise it rewrites the whole name map into
        /// the entity and stores that entity in one transaction.
        /// </summary>
        private bool SaveName(string sNameOld, string sNameNew)
        {
            if (owner.IsDuplicateSizingOptionName(sNameNew, this))
            {
                DMUtil.MessageBox("Wire sizing option with that name already exists.");
                return false;
            }

            var schema = ElectricalSchemas.GetSizingOptionSchema();
            var entity = owner.GetEntity(schema);
            var mapNames = entity.Get<IDictionary<int, string>>(schema.GetField("sName"));

            // Dictionary Add throws on an existing key, so the old entry for this Ix is removed
            // first.
            mapNames.Remove(Ix);
            mapNames.Add(Ix, sNameNew);

            entity.Set<IDictionary<int, string>>(schema.GetField("sName"), mapNames);
            // Revit allows document changes only inside a started transaction, so SetEntity runs
            // between Start and Commit; the transaction name carries the new option name.
            using (var tx = new Transaction(doc, $"Renamed \"{sNameNew}\" wire sizing option"))
            {
                tx.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(entity);
                tx.Commit();
            }

            return true;
        } // SaveName()


        private bool _isActive { get; set; }
        /// <summary>
        /// The row's own state and notification change before the owner commit, so the owner
        /// already sees this row updated when it adjusts the other rows.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                if (_isActive == value)
                    return;

                _isActive = value;
                RaisePropertyChanged("IsActive");
                owner.CommitActiveSizingOption(this, value);
            }
        }
        /// <summary>
        /// Changes the checkbox without calling CommitActiveSizingOption, so the owner can switch
        /// other rows off without re-entering its own commit.
        /// </summary>
        internal void SetIsActive(bool bActive)
        {
            if (_isActive == bActive)
                return;

            _isActive = bActive;
            RaisePropertyChanged("IsActive");
        }


        /// <summary>
        /// Queues the notification at Background priority on the current dispatcher instead of
        /// raising it at once, so the grid rereads the value after the current binding update has
        /// finished.
        /// </summary>
        private void RefreshCell(string propertyName)
        {
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            dispatcher.BeginInvoke(new System.Action(() => RaisePropertyChanged(propertyName)),
                System.Windows.Threading.DispatcherPriority.Background);
        } // RefreshCell()
    } // class SizingOptionRow


    /// <summary>
    /// Grid row wrapping one WireAmpacity record, with numbers kept as strings for editing. Most
    /// setters write the record field and save through SaveWireAmpacityField, but Ampacity,
    /// Description and the standard flags go through owner commit methods.
    /// </summary>
    public class WireAmpacityRow : ViewModelBase
    {
        public WireAmpacityRow(WireAmpacity wire, EditWireAmpacityViewModel owner)
        {
            this.wire = wire;
            this.owner = owner;

            // Display strings are copied straight from the record, so no setter runs and nothing
            // is saved during construction.
            this._ampacity = wire.iAmpacity.ToString();
            this._wireAmpacityValue = wire.iWireAmpacity.ToString();
            this._tempRating = wire.iTempRating.ToString();
            this._description = wire.sDescription;
            this._wireSize = wire.sxWireSize;
            this._svcGround = wire.sxWireSizeSvcGround;
            this._equGround = wire.sxWireSizeEquGround;
            this._parallelRuns = wire.iParallelRuns.ToString();
            this._x = wire.dX.ToString();
            this._r = wire.dR.ToString();
            this._conduitType = wire.sxConduitSizeGroup;
            this._isStandardBranchCircuit = wire.bStandardBranch;
            this._isStandardEquipment = wire.bStandardEquipment;
            this._isStandardFeeder = wire.bStandardFeeder;

            _rowBackground = System.Windows.Media.Brushes.White;
        }
        private EditWireAmpacityViewModel owner { get; set; }
        public WireAmpacity wire { get; private set; }
        /// <summary>
        /// Recomputed from the record on every read, with a null description treated as empty; the
        /// grid learns of a change only when RefreshSxWireAmpacity is called.
        /// </summary>
        public string SxWireAmpacity { get { return WireAmpacity.sxWireAmpacity(wire.iAmpacity, (wire.sDescription ?? "").Trim()); } }
        internal string RowLabel { get { return $"\"{SxWireAmpacity}\" wire ampacity"; } }

        private System.Windows.Media.Brush _rowBackground { get; set; }
        public System.Windows.Media.Brush RowBackground { get { return _rowBackground; } }
        /// <summary>
        /// The brush is compared by reference, so setting the same brush again raises no
        /// notification.
        /// </summary>
        internal void SetRowBackground(System.Windows.Media.Brush brush)
        {
            if (_rowBackground == brush)
                return;

            _rowBackground = brush;
            RaisePropertyChanged("RowBackground");
        }

        private string _ampacity { get; set; }
        public string Ampacity
        {
            get { return _ampacity; }
            set
            {
                if (_ampacity == value)
                    return;

                // Math.Abs keeps the stored number non-negative whatever the two helpers return,
                // and the cell is later redrawn with this normalized text rather than the typed
                // text.
                var iAmpacity = System.Math.Abs(DMUtil.atoi(DMUtil.StripNegativeSign(value)));
                _ampacity = iAmpacity.ToString();

                // The record itself is not changed here. The commit is queued before the refresh
                // at the same priority, so CommitAmpacity runs first and can call
                // ResetAmpacityDisplay before the cell is redrawn.
                var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                dispatcher.BeginInvoke(new System.Action(() => owner.CommitAmpacity(this, iAmpacity)),
                    System.Windows.Threading.DispatcherPriority.Background);
                RefreshCell("Ampacity");
            }
        }
        /// <summary>
        /// Undoes the shown text of a rejected ampacity edit; the record is not touched.
        /// </summary>
        internal void ResetAmpacityDisplay(int iAmpacityOld)
        {
            _ampacity = iAmpacityOld.ToString();
            RefreshCell("Ampacity");
        }

        private string _wireAmpacityValue { get; set; }
        public string WireAmpacityValue
        {
            get { return _wireAmpacityValue; }
            set
            {
                if (_wireAmpacityValue == value)
                    return;

                var iWireAmpacity = System.Math.Abs(DMUtil.atoi(DMUtil.StripNegativeSign(value)));
                _wireAmpacityValue = iWireAmpacity.ToString();

                // The record is updated before the save. The lambda sets this one field on the row
                // keyed by ixWireAmpacity in the table the owner passes in.
                wire.iWireAmpacity = iWireAmpacity;
                owner.SaveWireAmpacityField("Changed wire ampacity of " + RowLabel,
                    tbl => tbl.SetField("iWireAmpacity", wire.ixWireAmpacity, iWireAmpacity));
                RefreshCell("WireAmpacityValue");
            }
        }

        private string _tempRating { get; set; }
        public string TempRating
        {
            get { return _tempRating; }
            set
            {
                // Null or empty input is ignored. Unlike the other numeric cells, the text is kept
                // as typed with no sign handling, and the notification is raised at once rather
                // than queued.
                if (_tempRating == value || string.IsNullOrEmpty(value))
                    return;

                _tempRating = value;
                var iTempRating = DMUtil.atoi(value);
                wire.iTempRating = iTempRating;
                owner.SaveWireAmpacityField("Changed temperature rating of " + RowLabel,
                    tbl => tbl.SetField("iTempRating", wire.ixWireAmpacity, iTempRating));
                RaisePropertyChanged("TempRating");
            }
        }

        private string _description { get; set; }
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description == value)
                    return;

                // The text is trimmed before the commit, so a null value becomes empty; the owner
                // can bring back the previous text through ResetDescriptionDisplay.
                _description = (value ?? "").Trim();
                owner.CommitDescription(this, _description);
                RefreshCell("Description");
            }
        }
        internal void ResetDescriptionDisplay(string sDescriptionOld)
        {
            _description = sDescriptionOld;
            RefreshCell("Description");
        }

        private string _wireSize { get; set; }
        public string WireSize
        {
            get { return _wireSize; }
            set
            {
                // allow empty; don't allow null (sorting raises empty NewItemPlaceholder events, I guess)
                if (_wireSize == value || value == null)
                    return;

                _wireSize = value;
                // The record and the stored table are both updated with the chosen size name, and
                // the cell is notified right away.
                wire.sxWireSize = value;
                owner.SaveWireAmpacityField("Changed wire size of " + RowLabel,
                    tbl => tbl.SetField("sxWireSize", wire.ixWireAmpacity, value));
                RaisePropertyChanged("WireSize");
            }
        }

        private string _svcGround { get; set; }
        public string SvcGround
        {
            get { return _svcGround; }
            set
            {
                // allow empty; don't allow null (sorting raises empty NewItemPlaceholder events, I guess)
                if (_svcGround == value || value == null)
                    return;

                _svcGround = value;
                // Follows the same path as WireSize, for the service-ground column.
                wire.sxWireSizeSvcGround = value;
                owner.SaveWireAmpacityField("Changed service ground wire size of " + RowLabel,
                    tbl => tbl.SetField("sxWireSizeSvcGround", wire.ixWireAmpacity, value));
                RaisePropertyChanged("SvcGround");
            }
        }

        private string _equGround { get; set; }
        public string EquGround
        {
            get { return _equGround; }
            set
            {
                // allow empty; don't allow null (sorting raises empty NewItemPlaceholder events, I guess)
                if (_equGround == value || value == null)
                    return;

                _equGround = value;
                // Follows the same path as WireSize, for the equipment-ground column.
                wire.sxWireSizeEquGround = value;
                owner.SaveWireAmpacityField("Changed equipment ground wire size of " + RowLabel,
                    tbl => tbl.SetField("sxWireSizeEquGround", wire.ixWireAmpacity, value));
                RaisePropertyChanged("EquGround");
            }
        }

        private string _parallelRuns { get; set; }
        public string ParallelRuns
        {
            get { return _parallelRuns; }
            set
            {
                if (_parallelRuns == value)
                    return;

                // Uses the same normalization as Ampacity, but the record is saved immediately
                // rather than through an owner commit.
                var iParallelRuns = System.Math.Abs(DMUtil.atoi(DMUtil.StripNegativeSign(value)));
                _parallelRuns = iParallelRuns.ToString();

                wire.iParallelRuns = iParallelRuns;
                owner.SaveWireAmpacityField("Changed parallel runs of " + RowLabel,
                    tbl => tbl.SetField("iParallelRuns", wire.ixWireAmpacity, iParallelRuns));
                RefreshCell("ParallelRuns");
            }
        }

        private string _x { get; set; }
        public string X
        {
            get { return _x; }
            set
            {
                if (_x == value)
                    return;

                // Parsed as a double; the shown text comes from double.ToString, so its format
                // follows the current culture.
                var dX = System.Math.Abs(DMUtil.atof(DMUtil.StripNegativeSign(value)));
                _x = dX.ToString();

                wire.dX = dX;
                owner.SaveWireAmpacityField("Changed X of " + RowLabel,
                    tbl => tbl.SetField("dX", wire.ixWireAmpacity, dX));
                RefreshCell("X");
            }
        }

        private string _r { get; set; }
        public string R
        {
            get { return _r; }
            set
            {
                if (_r == value)
                    return;

                // Normalized and saved the same way as X.
                var dR = System.Math.Abs(DMUtil.atof(DMUtil.StripNegativeSign(value)));
                _r = dR.ToString();

                wire.dR = dR;
                owner.SaveWireAmpacityField("Changed R of " + RowLabel,
                    tbl => tbl.SetField("dR", wire.ixWireAmpacity, dR));
                RefreshCell("R");
            }
        }

        private string _conduitType { get; set; }
        public string ConduitType
        {
            get { return _conduitType; }
            set
            {
                // allow empty; don't allow null (sorting raises empty NewItemPlaceholder events, I guess)
                if (_conduitType == value || value == null)
                    return;

                _conduitType = value;
                // The conduit type is stored by name, matching the name-only ConduitTypeNames
                // list.
                wire.sxConduitSizeGroup = value;
                owner.SaveWireAmpacityField("Changed conduit type of " + RowLabel,
                    tbl => tbl.SetField("sxConduitSizeGroup", wire.ixWireAmpacity, value));
                RaisePropertyChanged("ConduitType");
            }
        }

        private bool _isStandardBranchCircuit { get; set; }
        /// <summary>
        /// The flag changes and is announced before the owner commit, so CommitStandard sees this
        /// row already set.
        /// </summary>
        public bool IsStandardBranchCircuit
        {
            get { return _isStandardBranchCircuit; }
            set
            {
                if (_isStandardBranchCircuit == value)
                    return;

                _isStandardBranchCircuit = value;
                RaisePropertyChanged("IsStandardBranchCircuit");
                owner.CommitStandard(this, WireAmpacityStandard.BranchCircuit, value);
            }
        }

        private bool _isStandardEquipment { get; set; }
        public bool IsStandardEquipment
        {
            get { return _isStandardEquipment; }
            set
            {
                if (_isStandardEquipment == value)
                    return;

                _isStandardEquipment = value;
                RaisePropertyChanged("IsStandardEquipment");
                owner.CommitStandard(this, WireAmpacityStandard.Equipment, value);
            }
        }

        private bool _isStandardFeeder { get; set; }
        public bool IsStandardFeeder
        {
            get { return _isStandardFeeder; }
            set
            {
                if (_isStandardFeeder == value)
                    return;

                _isStandardFeeder = value;
                RaisePropertyChanged("IsStandardFeeder");
                owner.CommitStandard(this, WireAmpacityStandard.Feeder, value);
            }
        }

        /// <summary>
        /// Syncs the three flags for the owner without calling CommitStandard, and raises a
        /// notification only for a flag whose value actually changes.
        /// </summary>
        internal void SetStandardFlags(bool bBranchCircuit, bool bEquipment, bool bFeeder)
        {
            if (_isStandardBranchCircuit != bBranchCircuit)
            {
                _isStandardBranchCircuit = bBranchCircuit;
                RaisePropertyChanged("IsStandardBranchCircuit");
            }
            if (_isStandardEquipment != bEquipment)
            {
                _isStandardEquipment = bEquipment;
                RaisePropertyChanged("IsStandardEquipment");
            }
            if (_isStandardFeeder != bFeeder)
            {
                _isStandardFeeder = bFeeder;
                RaisePropertyChanged("IsStandardFeeder");
            }
        } // SetStandardFlags()

        /// <summary>
        /// Clears one flag and keeps the other two; any value other than BranchCircuit or Equipment
        /// clears Feeder.
        /// </summary>
        internal void ClearStandard(WireAmpacityStandard which)
        {
            if (which == WireAmpacityStandard.BranchCircuit)
                SetStandardFlags(false, _isStandardEquipment, _isStandardFeeder);
            else if (which == WireAmpacityStandard.Equipment)
                SetStandardFlags(_isStandardBranchCircuit, false, _isStandardFeeder);
            else
                SetStandardFlags(_isStandardBranchCircuit, _isStandardEquipment, false);
        } // ClearStandard()

        /// <summary>
        /// SxWireAmpacity is computed and has no setter, so the owner calls this after a change to
        /// the ampacity or description.
        /// </summary>
        internal void RefreshSxWireAmpacity()
        {
            RaisePropertyChanged("SxWireAmpacity");
        }

        /// <summary>
        /// Same deferred notification as SizingOptionRow.RefreshCell.
        /// </summary>
        private void RefreshCell(string propertyName)
        {
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            dispatcher.BeginInvoke(new System.Action(() => RaisePropertyChanged(propertyName)),
                System.Windows.Threading.DispatcherPriority.Background);
        } // RefreshCell()
    } // class WireAmpacityRow
} // namespace ZallaNix.UIForm
