using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// One row of a settings list; RowType decides both its template and whether its value is
    /// saved.
    /// </summary>
    public class OptionsRowModel : ViewModelBase
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public OptionsRowType RowType { get; set; }

        public bool DoLengthConvertion { get; set; }

        // Returns true for rows whose value is a user setting.
        // Returns false for Headers, SubHeaders, and the special display-only combo.
        public bool IsSavedRow => RowType != OptionsRowType.Header
                                  && RowType != OptionsRowType.SubHeader
                                  && RowType != OptionsRowType.DisplayCombo
                                  && !string.IsNullOrEmpty(Key);

        /// <summary>
        /// Keys are unique and never null, and no two keys share a display string, when filled
        /// through SetList.
        /// </summary>
        public Dictionary<object, string> KeyValuePairs { get; private set; } = new Dictionary<object, string>();

        // Optional callback invoked whenever Value changes.
        public System.Action<OptionsRowModel> OnValueChanged { get; set; }

        private object _value;
        public object Value
        {
            get => _value;
            set
            {
                // OnValueChanged fires only when SetProperty reports a real change, so assigning
                // the same value twice raises nothing.
                if (SetProperty(ref _value, value, "Value"))
                {
                    OnValueChanged?.Invoke(this);
                }
            }
        }

        // Text form of Value.
        public string ValueText => _value?.ToString() ?? "";

        private bool _isEnabled = true;
        public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value, "IsEnabled"); }

        private bool _doFocus;
        public bool DoFocus { get => _doFocus; set => SetProperty(ref _doFocus, value, "DoFocus"); }

        /// <summary>
        /// Rebuilt on every read from the dictionary's enumeration order; SetList raises its change
        /// so bound combos refresh.
        /// </summary>
        public List<string> ValuesList => KeyValuePairs.Values.ToList();

        // Baseline for change detection in TakeChanged.
        private string _lastCommittedValue;

        // Returns true if Value differs from what was last committed, and records the new baseline.
        public bool TakeChanged()
        {
            string currentValue = ValueText;
            // An empty or null value is never reported as a change and leaves the baseline
            // untouched.
            if (string.IsNullOrEmpty(currentValue))
                return false;
            if (currentValue == _lastCommittedValue)
                return false;
            // Updating the baseline here means a second call with the same value returns false.
            _lastCommittedValue = currentValue;
            return true;
        }

        // Returns the dictionary key whose display string matches the current Value, or null.
        public object GetSelectedKey()
        {
            if (KeyValuePairs == null || KeyValuePairs.Count == 0)
                return null;

            string currentValue = ValueText;
            // Matching is by display string, which works because SetList keeps display strings
            // unique.
            foreach (KeyValuePair<object, string> kvp in KeyValuePairs)
            {
                if (kvp.Value == currentValue)
                    return kvp.Key;
            }
            return null;
        }

        // Replaces KeyValuePairs, skipping null keys, duplicate keys and duplicate display strings,
        // then sets Value and records it as the committed baseline.
        public void SetList(IEnumerable<KeyValuePair<object, string>> pairs, string newValue)
        {
            Dictionary<object, string> d = new Dictionary<object, string>();
            HashSet<string> displaySeen = new HashSet<string>();
            if (pairs != null)
            {
                foreach (KeyValuePair<object, string> kvp in pairs)
                {
                    if (kvp.Key == null) continue;
                    if (d.ContainsKey(kvp.Key)) continue;
                    // A null display string is stored as empty, so a null and an empty entry count
                    // as duplicates and only the first is kept.
                    if (!displaySeen.Add(kvp.Value ?? "")) continue;
                    d.Add(kvp.Key, kvp.Value ?? "");
                }
            }
            KeyValuePairs = d;
            RaisePropertyChanged("KeyValuePairs");
            RaisePropertyChanged("ValuesList"); 
            // Setting Value may invoke OnValueChanged before the baseline below is recorded.
            this.Value = newValue;
            // Raised again so bindings refresh even when the value equals the old one and
            // SetProperty raised nothing.
            RaisePropertyChanged("Value");
            // Recording the baseline after Value makes the next TakeChanged return false for this
            // initial value.
            _lastCommittedValue = ValueText;
            
        }
    }
}
