/*
 * Wraps one element that cannot be modified as a selectable grid row, giving a device label, owner
 * and last-modified text taken from the source object. Rows compare equal when their elements
 * share an Id, so lookups and the equality operators match rows by element identity rather than by
 * reference.
 */
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;

namespace ZallaNix.UIForm
{
    public class ElementRow : ViewModelBase, IEquatable<ElementRow>
    {
        /// <summary>
        /// When the name is null or empty, the Device label falls back to "Revit DataStorage" for
        /// DataStorage elements, or else to the element's runtime type name.
        /// </summary>
        public ElementRow(NotModifiableElement classObj = null)
        {
            e = classObj.eNotModifiable;
            Device = classObj.Name;
            if(classObj.Name == null || classObj.Name == "")
            {
                if (classObj.eNotModifiable is DataStorage)
                {
                    Device = "Revit DataStorage";
                }
                else
                {
                    Device = classObj.eNotModifiable.GetType().Name;
                }
            }
            LastModifiedDate= classObj.LastModifedDate;
            User = classObj.Owner;
        }

        public static ElementRow Create(NotModifiableElement classObj)
        {
            return new ElementRow(classObj);
        }

        #region SetProperty
        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone refers to the same Revit element as
        /// the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        public Element e { get; private set; }
        public string Device { get; private set; }
        public string User { get; private set; }
        public string LastModifiedDate { get; private set; }
        private bool isSelected { get; set; }
        public bool IsSelected
        {
            get { return isSelected; }
            // Assigning false first sets the flag to true and notifies, then sets false and
            // notifies again, so bound views always see a change to false even when the flag was
            // already false.
            set
            {
                if(value == false)
                {
                    isSelected = true;
                    RaisePropertyChanged(nameof(IsSelected));
                }
                isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }
        public string RowBackgroundColor { get { return "white"; } }
        public string RowForegroundColor { get { return "black"; } }

        #endregion

        #region IEquatable
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            ElementRow objAsPart = obj as ElementRow;
            if (objAsPart == null) return false;
            return Equals(objAsPart);
        }
        /// <summary>
        /// Identity is the element Id alone, so two rows wrapping the same element are equal even
        /// if their labels differ.
        /// </summary>
        public bool Equals(ElementRow other)
        {
            if (other == null) return false;
            if (e.Id == other.e.Id) return true;
            return false;
        }
        /// <summary>
        /// Null operands are cast to object so the check does not recurse into this operator; two
        /// nulls compare equal and one null compares unequal.
        /// </summary>
        public static bool operator ==(ElementRow info1, ElementRow info2)
        {
            if (((object)info1) == null || ((object)info2) == null)
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }
        public static bool operator !=(ElementRow info1, ElementRow info2)
        {
            if (((object)info1) == null || ((object)info2) == null)
                return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }
        #endregion
    }
}
