/*
 * Holds one row of an options form: its label, row kind, optional settings key and value, with
 * change notification for data binding. Setting Value notifies bindings and calls OnValueChanged
 * only when SetProperty reports a change. For list rows, SetList builds a map from key to display
 * text, sets the current value and records it as committed. After that, TakeChanged reports true
 * only once the value's text differs from the committed text. GetSelectedKey maps the current
 * display text back to its key.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    public class OptionsRowModel : ViewModelBase
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public OptionsRowType RowType { get; set; }
        public bool DoLengthConvertion { get; set; }  // for metrics / imperial change in options.

        /// <summary>
        /// A Bool row with Key "X" counts as saved; a Header, SubHeader or DisplayCombo row never
        /// does, nor does any row with a null or empty Key.
        /// </summary>
        public bool IsSavedRow => RowType != OptionsRowType.Header && RowType != OptionsRowType.SubHeader && RowType != OptionsRowType.DisplayCombo && !string.IsNullOrEmpty(Key);


        public System.Action<OptionsRowModel> OnValueChanged { get; set; }


        // IsEnabled -  connected to the XAML setting. If false then the row is read-only.
        private bool _isEnabled = true;
        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        // Want to set DoFocus on row when it is in a popup window rather than on the options page.
        private bool _doFocus = false;
        public bool DoFocus
        {
            get => _doFocus;
            set => SetProperty(ref _doFocus, value);
        }

        private object _value;
        public object Value
        {
            get => _value;
            set
            {
                if (SetProperty(ref _value, value))
                {
                    // Assigning the same value again skips both the notification and this
                    // callback; SetList's own assignment can still trigger it.
                    OnValueChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// A null value reads as an empty string, so TakeChanged and GetSelectedKey compare text
        /// and never see null.
        /// </summary>
        public string ValueText => _value?.ToString() ?? "";


        public Dictionary<object, string> KeyValuePairs { get; private set; } = new();
        /// <summary>
        /// A new list is built on every read, so bindings get a fresh copy after each KeyValuePairs
        /// notification.
        /// </summary>
        public List<string> ValuesList => KeyValuePairs.Values.ToList();


        private string _lastCommittedValue;

        /// <summary>
        /// Committed text "A" with current text "B" returns true and stores "B", so an immediate
        /// second call returns false; empty text returns false and leaves the committed text
        /// unchanged.
        /// </summary>
        public bool TakeChanged()
        {
            string txt = ValueText;
            if (string.IsNullOrEmpty(txt)) return false;
            if (txt == _lastCommittedValue) return false;
            _lastCommittedValue = txt;
            return true;
        }


        /// <summary>
        /// Matches by display text and returns the first key whose text equals ValueText; with no
        /// match or an empty map the result is null.
        /// </summary>
        public object GetSelectedKey()
        {
            if (KeyValuePairs == null || KeyValuePairs.Count == 0)
                return null;

            string selected = ValueText;
            foreach (var kv in KeyValuePairs)
            {
                if (kv.Value == selected)
                    return kv.Key;
            }

            return null;
        }

        /// <summary>
        /// The first pair wins. Null keys are dropped, as are repeated keys and repeated texts,
        /// with null text stored as "". For example, (1,"A"),(2,"A"),(3,null) gives {1:"A", 3:""}.
        /// </summary>
        public void SetList(IEnumerable<KeyValuePair<object, string>> pairs, string newValue)
        {
            var dict = new Dictionary<object, string>();
            var seenValues = new HashSet<string>();

            if (pairs != null)
            {
                foreach (var kv in pairs)
                {
                    if (kv.Key == null)
                        continue;

                    if (dict.ContainsKey(kv.Key))
                        continue;

                    if (!seenValues.Add(kv.Value ?? ""))
                        continue;

                    dict.Add(kv.Key, kv.Value ?? "");
                }
            }

            KeyValuePairs = dict;
            // Raised by hand because the KeyValuePairs setter does not notify and ValuesList is
            // computed from it.
            RaisePropertyChanged("KeyValuePairs");
            RaisePropertyChanged("ValuesList");

            Value = newValue;
            // Raised again because the Value setter stays silent when the value is unchanged, and
            // bindings must re-read it against the new list.
            RaisePropertyChanged("Value");

            // Committing the new value here makes TakeChanged return false until the value's text
            // changes afterwards.
            _lastCommittedValue = ValueText;
        }

    }
}
