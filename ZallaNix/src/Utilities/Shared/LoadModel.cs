using System;
using System.Collections.Generic;
using ZallaNix.UIForm;

namespace ZallaNix.Utilities.Shared
{
    // ---------------------------------------------------------------
    // LoadModel
    //     binds to xaml form
    // ---------------------------------------------------------------
    public class LoadModel : ViewModelBase
    {
        private string _name;
        private int _indexType;
        private int _indexLoad;
        private double? _standbyLoad;
        private double? _alarmLoad;
        private double? _load;
        private int? _quantity;
        private int _order;
        private bool _isDirty;
        /// <summary>
        /// Incremented by SuppressDirty and decremented when its Suppressor is disposed. Dirty
        /// marking happens only while this is zero, so nested suppress blocks work.
        /// </summary>
        private int _suppress;   // reentrant suppress-dirty counter

        public List<LoadModel> PerTypeLoads { get; set; } = new List<LoadModel>();

        /// <summary>Field names of a stored load, the last part of its key (see DMInstanceLoad).</summary>
        public static class Field
        {
            public const string Standby = "Standby";
            public const string Alarm = "Alarm";
            public const string Load = "Load";
            public const string Quantity = "Quantity";
            public const string Order = "Order";
        }

        /// <summary>
        /// Unit the Standby/Alarm/Load *Display properties read and
        /// write in.
        /// </summary>
        public ZallaNix.Utilities.Units.DMUnitType DisplayUnitType { get; set; }
            = ZallaNix.Utilities.Units.DMUnitType.AMPERES;

        /// <summary>
        /// Stored loads are in save units. _load starts equal to standby. A negative quantity is
        /// stored as its absolute value, so -3 becomes 3.
        /// </summary>
        public LoadModel(string name, int standby = 0, int alarm = 0, int ixFamilyType = -1, int ixLoad = -1, int quantity = 0, ZallaNix.Utilities.Units.DMUnitType displayUnit = ZallaNix.Utilities.Units.DMUnitType.AMPERES)
        {
            _name = name;
            _standbyLoad = standby;
            _alarmLoad = alarm;
            _load = standby;
            _indexType = ixFamilyType;
            _indexLoad = ixLoad;
            NameChanged = null;
            _quantity = Math.Abs(quantity);
            DisplayUnitType = displayUnit;

            // Any property change except IsDirty itself marks the row dirty. Without that
            // exclusion, setting IsDirty would raise PropertyChanged and set it back to true.
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(IsDirty) && _suppress == 0) IsDirty = true;
            };
        }

        /// <summary>
        /// True when this load's fields (Name, Standby, Alarm, etc.)
        /// have been modified since the last <see cref="AcceptChanges"/>
        /// call or since the load was constructed.
        ///
        /// Setter is intentionally private: the only way to reset
        /// it is via AcceptChanges / SuppressDirty.
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            // SetProperty raises PropertyChanged for IsDirty. The handler in the constructor skips
            // that name, so clearing the flag does not re-dirty the row.
            private set => SetProperty(ref _isDirty, value);
        }

        /// <summary>
        /// Wrap a block of property mutations with auto-dirty marking
        /// suppressed. Use it when loading from a source of truth
        /// where every property gets touched but the resulting state
        /// shouldn't be considered "edited".
        ///
        /// <example>
        /// <code>
        /// using (load.SuppressDirty())
        /// {
        ///     load.Name = parsedName;
        ///     load.Load = parsedLoad;
        /// }
        /// load.AcceptChanges();   // explicit; IsDirty stays false
        /// </code>
        /// </example>
        /// </summary>
        public System.IDisposable SuppressDirty()
        {
            // The counter must go up before the Suppressor is handed out. Every call has to be
            // matched by a Dispose, or dirty tracking stays off for good.
            _suppress++;
            return new Suppressor(this);
        }

        /// <summary>
        /// Reset the dirty flag. Call after a successful save round
        /// (or after any other moment where the in-memory state has
        /// already been persisted, so future edits should be the only
        /// thing that marks dirty).
        /// </summary>
        public void AcceptChanges()
        {
            // Suppression here is belt-and-braces, since the IsDirty name is already ignored by
            // the handler.
            using (SuppressDirty()) { IsDirty = false; }
        }

        /// <summary>
        /// Disposing the same Suppressor value twice, or a copy of it, decrements the counter
        /// twice.
        /// </summary>
        private struct Suppressor : System.IDisposable
        {
            private readonly LoadModel _owner;
            public Suppressor(LoadModel owner) => _owner = owner;
            public void Dispose() => _owner._suppress--;
        }

        public event Action<LoadModel, string> NameChanged;

        /// <summary>
        /// Descriptive index (catalog index).
        /// </summary>
        public int IndexLoad
        {
            get => _indexLoad;
            set
            {
                _indexLoad = value;
                RaisePropertyChanged();
            }
        }


        /// <summary>
        /// Index of panel type used by product to dictate available loads (catalog index).
        /// </summary>
        public int IndexType
        {
            get => _indexType;
            set
            {
                _indexType = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// This is the name of the load description.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                // A null or empty name is ignored silently, so a row always keeps its last
                // non-empty name.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged();
                    // This fires only on a real change, after PropertyChanged has been raised.
                    NameChanged?.Invoke(this, value);
                }
            }
        }


        /// <summary>
        /// Standby Load used to define standby load value in calcs.
        /// </summary>
        public double? StandbyLoad
        {
            get => _standbyLoad;
            set
            {
                _standbyLoad = value;
                RaisePropertyChanged();
            }
        }


        /// <summary>
        /// Display of Standby load in the user's active Amps or Ohms unit type.
        /// </summary>
        public string StandbyLoadDisplay
        {
            get
            {
                if (StandbyLoad == null)
                {
                    return EditMultiUtil.Varies;
                }

                // The getter converts save units to DisplayUnitType and formats to at most six
                // decimals. Trailing zeros are dropped, so 1.5 shows as "1.5".
                return ZallaNix.Utilities.Units.DmUnitUtils.GetAmpsDisplayFromSaveValue(DisplayUnitType, StandbyLoad.Value)
                    .ToString("0.######");
            }
            set
            {
                // "Varies" maps back to null. A negative entry is stored as its absolute value
                // after conversion. Unparseable text becomes 0 rather than being rejected.
                if (value == EditMultiUtil.Varies)
                {
                    StandbyLoad = null;
                }
                else if (double.TryParse(value, out var user))
                {
                    var save = ZallaNix.Utilities.Units.DmUnitUtils.GetAmpsSaveValueFromDisplay(
                        DisplayUnitType, user);
                    StandbyLoad = Math.Abs(save);
                }
                else
                {
                    StandbyLoad = 0;
                }
            }
        }

        public bool IsVariesStandby => StandbyLoad == null;


        /// <summary>
        /// Load a load
        /// </summary>
        public double? Load
        {
            get => _load;
            set
            {
                _load = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Display of Load value in the user's active Amps or Ohms unit type.
        /// </summary>
        public string LoadDisplay
        {
            get
            {
                if (Load == null)
                {
                    return EditMultiUtil.Varies;
                }

                return ZallaNix.Utilities.Units.DmUnitUtils.GetAmpsDisplayFromSaveValue(DisplayUnitType, Load.Value)
                    .ToString("0.######");
            }
            set
            {
                if (value == EditMultiUtil.Varies)
                {
                    Load = null;
                }
                else if (double.TryParse(value, out var user))
                {
                    var save = ZallaNix.Utilities.Units.DmUnitUtils.GetAmpsSaveValueFromDisplay(
                        DisplayUnitType, user);
                    Load = Math.Abs(save);
                }
                else
                {
                    Load = 0;
                }
            }
        }


        /// <summary>
        /// Alarm load to define loads stored under alarm condition.
        /// </summary>
        public double? AlarmLoad
        {
            get => _alarmLoad;
            set
            {
                _alarmLoad = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Display of Alarm Load value in the user's active Amps or Ohms unit type.
        /// </summary>
        public string AlarmLoadDisplay
        {
            get
            {
                if (AlarmLoad == null)
                {
                    return EditMultiUtil.Varies;
                }

                return ZallaNix.Utilities.Units.DmUnitUtils.GetAmpsDisplayFromSaveValue(DisplayUnitType, AlarmLoad.Value)
                    .ToString("0.######");
            }
            set
            {
                if (value == EditMultiUtil.Varies)
                {
                    AlarmLoad = null;
                }
                else if (double.TryParse(value, out var user))
                {
                    var save = ZallaNix.Utilities.Units.DmUnitUtils.GetAmpsSaveValueFromDisplay(
                        DisplayUnitType, user);
                    AlarmLoad = Math.Abs(save);
                }
                else
                {
                    AlarmLoad = 0;
                }
            }
        }

        public bool IsVariesAlarm => AlarmLoad == null;

        /// <summary>
        /// Quantity of Loads associated with grid row.
        /// </summary>
        public int? Quantity
        {
            get => _quantity;
            set
            {
                // Null is kept as null. After setting QuantityDisplay to "Varies",
                // Quantity therefore reads null and the display shows "Varies".
                _quantity = value.HasValue ? Math.Abs(value.Value) : (int?)null;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// String display of Quantity for multi-select "Varies" support.
        /// </summary>
        public string QuantityDisplay
        {
            get
            {
                if (Quantity == null)
                {
                    return EditMultiUtil.Varies;
                }

                return Quantity.ToString();
            }
            set
            {
                if (value == EditMultiUtil.Varies)
                {
                    Quantity = null;
                }
                else if (Int32.TryParse(value, out var result))
                {
                    Quantity = result;
                }
                else
                {
                    Quantity = 0;
                }
            }
        }

        /// <summary>
        /// Row order / index per load (for instance instanciations).
        /// </summary>
        public int Order
        {
            get => _order;
            set
            {
                // The property is raised only on a real change. Setting the same order again
                // leaves IsDirty untouched.
                if (_order != value)
                {
                    _order = value;
                    RaisePropertyChanged();
                }
            }
        }

        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// A null field gives the key without a field segment, built from IndexType and IndexLoad.
        /// </summary>
        public string GetDataFamilyKeyPrefix()
        {
            return DMFamilyLoad.GetKey(DMProduct.Data, IndexType.ToString(), IndexLoad.ToString(), null);
        }

        public string GetDataFamilyKeyPrefix(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return GetDataFamilyKeyPrefix();
            }

            return DMFamilyLoad.GetKey(DMProduct.Data, IndexType.ToString(), IndexLoad.ToString(), field);
        }

        public string GetDataInstanceKeyPrefix(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return GetDataInstanceKeyPrefix();
            }

            // Instance keys use only IndexLoad. IndexType is not part of them.
            return DMInstanceLoad.GetKey(DMProduct.Data, IndexLoad.ToString(), field);
        }

        public string GetDataInstanceKeyPrefix()
        {
            return DMInstanceLoad.GetKey(DMProduct.Data, IndexLoad.ToString());
        }

        public string GetFireFamilyKeyPrefix()
        {
            return DMFamilyLoad.GetKey(DMProduct.Fire, IndexType.ToString(), IndexLoad.ToString(), null);
        }

        public string GetFireFamilyKeyPrefix(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return GetFireFamilyKeyPrefix();
            }

            return DMFamilyLoad.GetKey(DMProduct.Fire, IndexType.ToString(), IndexLoad.ToString(), field);
        }

        public string GetFireInstanceKeyPrefix()
        {
            return DMInstanceLoad.GetKey(DMProduct.Fire, IndexLoad.ToString());
        }

        public string GetFireInstanceKeyPrefix(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return GetFireInstanceKeyPrefix();
            }

            return DMInstanceLoad.GetKey(DMProduct.Fire, IndexLoad.ToString(), field);
        }
    }
}
