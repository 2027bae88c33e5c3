/*
 * Holds one breaker entry as bindable state. The index fields, names, manufacturer and size flag
 * call RaisePropertyChanged from ViewModelBase with their own property name. The amp, voltage and
 * PolesBits values and GroupDescription are plain auto-properties that raise nothing. Description
 * is read-only; it is built from GroupDescription and DisplayName on first read, then cached in
 * _description. ToString returns DisplayName.
 */
namespace ZallaNix.UIForm
{
    public class BreakerLeafModel : ViewModelBase
    {
        private int _ixBreakerLeaf;
        private int _ixBreakerGroup;
        private int _ixBreakerBase;
        private string _name;
        private string _displayName;
        private string _manufacturer;
        private string _description;
        private bool _isValidSize;
        private int _ixBreakerGroupManufacturer;

        /// <summary>
        /// Description reads this only while building its value, so it must be set before
        /// Description is first read; later changes are not picked up.
        /// </summary>
        public string GroupDescription { get; set; }

        public int IxBreakerGroupManufacturer
        {
            get
            {
                return _ixBreakerGroupManufacturer;
            }

            set
            {
                _ixBreakerGroupManufacturer = value;
                RaisePropertyChanged("IxBreakerGroupManufacturer");
            }
        }

        public int IxBreakerLeaf
        {
            get
            {
                return _ixBreakerLeaf;
            }

            set
            {
                _ixBreakerLeaf = value;
                RaisePropertyChanged("IxBreakerLeaf");
            }
        }

        public int IxBreakerGroup
        {
            get
            {
                return _ixBreakerGroup;
            }

            set
            {
                _ixBreakerGroup = value;
                RaisePropertyChanged("IxBreakerGroup");
            }
        }

        public int IxBreakerBase
        {
            get
            {
                return _ixBreakerBase;
            }

            set
            {
                _ixBreakerBase = value;
                RaisePropertyChanged("IxBreakerBase");
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string DisplayName
        {
            get
            {
                return _displayName;
            }

            set
            {
                _displayName = value;
                RaisePropertyChanged("DisplayName");
            }
        }

        public string Manufacturer
        {
            get
            {
                return _manufacturer;
            }

            set
            {
                _manufacturer = value;
                RaisePropertyChanged("Manufacturer");
            }
        }

        public string Description
        {
            get
            {
                // Once _description holds non-empty text it is returned unchanged, so later edits
                // to GroupDescription or DisplayName never reach it, and Description raises no
                // change notification.
                if (!string.IsNullOrEmpty(_description))
                {
                    return _description;
                }
                else
                {
                    // Example: GroupDescription "Panel A" and DisplayName "20A 1P" give "Panel A |
                    // 20A 1P"; with an empty GroupDescription the result is just DisplayName.
                    if (!string.IsNullOrEmpty(this.GroupDescription))
                    {
                        _description = this.GroupDescription + " | " + this.DisplayName;
                    }
                    else
                    {
                        // If DisplayName is null or empty here the cache stays empty, so the next
                        // read builds the value again.
                        _description = this.DisplayName;
                    }
                    return _description;
                }
            }
        }

        public bool IsValidSize
        {
            get
            {
                return _isValidSize;
            }

            set
            {
                _isValidSize = value;
                RaisePropertyChanged("IsValidSize");
            }
        }

        /// <summary>
        /// Unlike the properties above, these limits raise no change notification when set.
        /// </summary>
        public int MinAmps { get; set; }

        public int MaxAmps { get; set; }

        public int MinVoltage { get; set; }

        public int MaxVoltage { get; set; }

        public int PolesBits { get; set; }

        /// <summary>
        /// Returns null while DisplayName has not been set.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
