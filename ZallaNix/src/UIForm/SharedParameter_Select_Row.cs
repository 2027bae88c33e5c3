/*
 * A selectable grid row that wraps one DMSharedParameterClass. It exposes the parameter's name,
 * value type, instance or type label, and value for binding. Two rows count as equal when their
 * parameter names match, and the hash code is built from the name as well, so collections treat
 * rows with the same name as one.
 */
using System;
using System.ComponentModel;

using ZallaNix;
using ZallaNix.Utilities.Extensions;

using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public class SharedParameter_Select_Row : INotifyPropertyChanged, IEquatable<SharedParameter_Select_Row>
    {
        public SharedParameter_Select_Row(DMSharedParameterClass _dmSharedParameter)
        {
            dmSharedParameter = _dmSharedParameter;
            // New rows start unselected.
            IsSelected = false;
        }

        public DMSharedParameterClass dmSharedParameter { get; private set; }
        public bool IsSelected { get; set; }

        public string ParameterName
        {
            get { return dmSharedParameter.Name; }
        }
        public string ValueType
        {
            get { return dmSharedParameter.ValueType; }
        }

        public string InstanceOrType
        {
            // Any IsInstance value other than true, including the default false, shows as "Type".
            get { return dmSharedParameter.IsInstance == true ? "Instance" : "Type"; }
        }

        public string Value
        {
            get
            {
                // With no wrapped parameter, the value shows as an empty string.
                if (dmSharedParameter == null)
                {
                    return "";
                }
                return dmSharedParameter.Value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool HasPropertyChanged = false;

        public void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                // The flag is set only when a subscriber exists at the moment of raising, so
                // raises with no listener leave it false.
                HasPropertyChanged = true;
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        /// <summary>
        /// The as-cast yields null for other types, and Equals then returns false.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as SharedParameter_Select_Row);
        /// <summary>
        /// The hash uses the same name as Equals, so two shared parameters with the same name but
        /// different GUIDs still count as equal rows.
        /// </summary>
        public override int GetHashCode() => ParameterName.GetHashCode();
        public bool Equals(SharedParameter_Select_Row other)
        {
            if (other == null) return false;
            return ParameterName == other.ParameterName;
        }
    }
}
