/*
 * Holds one breaker leaf for a WPF view model: its index keys, names, manufacturer, size-validity
 * flag and amp, voltage and pole limits. Most setters store the value and raise a change
 * notification under the property's own name, so bound controls refresh. Description has no
 * setter; it is built from GroupDescription and DisplayName on first read and then kept.
 */
namespace ZallaNix.UIForm
{
    /// <summary>
    /// Skapar modellklass för BrakerLeaf ViewModel
    /// </summary>
    public class BreakerLeafModel : ViewModelBase
    {

        int _ixBreakerLeaf;
        int _ixBreakerGroup; 
        int _ixBreakerBase;
        string _name;
        string _displayName;
        string _manufacturer;
        string _description;
        bool _isValidSize;
        int _ixBreakerGroupManufacturer;
        /// <summary>
        /// Plain auto-property with no change notification, but Description reads it the first time
        /// Description is built.
        /// </summary>
        public string GroupDescription { get; set; }
        public int IxBreakerGroupManufacturer
        {
            get { return _ixBreakerGroupManufacturer; }
            set
            {
                _ixBreakerGroupManufacturer = value;
                RaisePropertyChanged("IxBreakerGroupManufacturer");
            }
        }
        public int IxBreakerLeaf
        {
            get { return _ixBreakerLeaf; }
            set
            {
                _ixBreakerLeaf = value;
                RaisePropertyChanged("IxBreakerLeaf");
            }
        }
        public int IxBreakerGroup
        {
            get { return _ixBreakerGroup; }
            set
            {
                _ixBreakerGroup = value;
                RaisePropertyChanged("IxBreakerGroup");
            }
        }
        public int IxBreakerBase
        {
            get { return _ixBreakerBase; }
            set
            {
                _ixBreakerBase = value;
                RaisePropertyChanged("IxBreakerBase");
            }
        }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }
        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                RaisePropertyChanged("DisplayName");
            }
        }
        public string Manufacturer
        {
            get { return _manufacturer; }
            set
            {
                _manufacturer = value;
                RaisePropertyChanged("Manufacturer");
            }
        }
        /// <summary>
        /// Read-only and computed on demand: a non-empty cached value is returned as is, so later
        /// edits to GroupDescription or DisplayName do not change it. For example, GroupDescription
        /// "Main" and DisplayName "B16" give "Main | B16".
        /// </summary>
        public string Description 
        {
            get
            {
                if (!string.IsNullOrEmpty(_description))
                {
                    return _description;
                }
                else
                {
                    if (!string.IsNullOrEmpty(GroupDescription))
                    {
                        _description = GroupDescription + " | " + DisplayName;
                    }
                    else
                    {
                        // With no group text the description is DisplayName alone; if that is null
                        // or empty too, nothing usable is cached and the next read builds it
                        // again.
                        _description = DisplayName;
                    }
                    return _description;
                }
            }
        }
        public bool IsValidSize
        {
            get { return _isValidSize; }
            set
            {
                _isValidSize = value;
                RaisePropertyChanged("IsValidSize");
            }
        }
        /// <summary>
        /// These limits and PolesBits are plain auto-properties, so changing them does not notify
        /// bound controls.
        /// </summary>
        public int MinAmps { get; set; }
        public int MaxAmps { get; set; }
        public int MinVoltage { get; set; }
        public int MaxVoltage { get; set; }
        public int PolesBits { get; set; }

        /// <summary>
        /// Returns DisplayName, so anything that renders the object as text shows the same name the
        /// user sees.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
