/*
 * Keeps a list of validation messages per property name and raises the two binding events,
 * PropertyChanged and ErrorsChanged. AddError creates a property's list when it first gets a
 * message and ignores repeated messages. ClearErrors drops a property's whole list, and the public
 * overload drops every list. ErrorsChanged is raised only when a list really gains a message or is
 * removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ZallaNix.UIForm.Custom
{
    /// <summary>Property-change and per-property validation errors for bound models.</summary>
    public abstract class NotifyDataErrorInfoBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// True when any property has at least one stored message.
        /// </summary>
        public bool HasErrors => errors.Values.Any(e => e.Count > 0);

        /// <summary>
        /// A null or unknown name gives an empty sequence, never null; otherwise the stored list
        /// itself is returned, so later additions show through it.
        /// </summary>
        public IEnumerable GetErrors(string propertyName) =>
            propertyName != null && errors.TryGetValue(propertyName, out var list) ? list : Enumerable.Empty<string>();

        protected void RaisePropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void AddError(string propertyName, string error)
        {
            if (!errors.TryGetValue(propertyName, out var list)) errors[propertyName] = list = new List<string>();
            // A repeated message returns here, so no ErrorsChanged is raised for it.
            if (list.Contains(error)) return;
            list.Add(error);
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        protected void ClearErrors(string propertyName)
        {
            // Remove returns false for a property with no list, so clearing it raises no event.
            if (errors.Remove(propertyName))
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        public void ClearErrors()
        {
            // The keys are copied first because ClearErrors(string) removes entries, and changing
            // the dictionary while enumerating Keys would throw.
            foreach (string propertyName in errors.Keys.ToList()) ClearErrors(propertyName);
        }
    }
}
