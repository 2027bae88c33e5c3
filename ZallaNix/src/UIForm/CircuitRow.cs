/*
 * Holds one display row of a circuit list that is either a panel header row or a circuit row
 * backed by a Revit ElectricalSystem. Several shown values are computed from flags instead of
 * stored: Circuit, OCP, IsSpace and the row colors all check IsHeaderRow or the system's
 * CircuitType first. IsSelected, OCP and Description raise change notifications through
 * ViewModelBase, and Description also forwards each new value to an optional callback. Equality is
 * chosen by row kind in a fixed order: spare rows by circuit number and panel id, header rows by
 * hash code, and all other rows by their electrical system's ElementId.
 */
#region Namespaces
using System;

using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
#endregion

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Derives from ViewModelBase for RaisePropertyChanged and implements IEquatable so rows can be
    /// matched by the rules in Equals(CircuitRow) and not by reference.
    /// </summary>
    public class CircuitRow : ViewModelBase, IEquatable<CircuitRow>
    {
        //----------------------------------------------------------------------
        #region Constants

        public const string sSpaceOCP = "--";

        #endregion
        //----------------------------------------------------------------------
        #region Properties

        public ElectricalSystem electricalSystem { get; set; }
        /// <summary>
        /// The constructor sets this to true, so a new row takes the spare path in Equals until a
        /// caller clears the flag.
        /// </summary>
        public bool IsSpare { get; set; }
        /// <summary>
        /// Header rows and rows with no electrical system are never spaces; for any other row the
        /// answer comes from the system's CircuitType, so it can change when that system changes.
        /// </summary>
        public bool IsSpace
        {
            get
            {
                if (IsHeaderRow)
                    return false;

                if (electricalSystem == null)
                    return false;

                return electricalSystem.CircuitType == CircuitType.Space;
            }
        }

        /// <summary>
        /// Header rows show their panel name here. A CircuitNumber of -1, the constructor default,
        /// gives an empty cell, and any other value is printed as it is, so 12 becomes "12".
        /// </summary>
        public string Circuit
        {
            get
            {
                if (IsHeaderRow)
                {
                    return PanelName;
                }
                else if(CircuitNumber == -1)
                {
                    return "";
                }

                return CircuitNumber.ToString();
            }
        }

        public string PanelName { get; set; }
        public int PanelElementId { get; set; }

        /// <summary>
        /// Backing store for IsSelected; the constructor writes it directly, so that first
        /// assignment raises no notification.
        /// </summary>
        private bool isSelected { get; set; }
        /// <summary>
        /// Every assignment raises the change notification, even when the value is unchanged.
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }
        public int CircuitNumber { get; set; }

        private string ocp { get; set; }
        /// <summary>
        /// For space rows the getter returns "--" whatever was stored, while the setter still
        /// stores the value and raises the notification.
        /// </summary>
        public string OCP
        {
            get
            {
                if (IsSpace)
                    return sSpaceOCP;

                return ocp;
            }
            set
            {
                ocp = value;
                RaisePropertyChanged("OCP");
            }
        }
        /// <summary>
        /// Load gives the same text as LoadAmps; neither property raises a change notification when
        /// LoadAmps is assigned.
        /// </summary>
        public string Load
        {
            get => LoadAmps;
        }

        public string LoadAmps { get; set; }
        public string LoadkVA { get; set; }
        /// <summary>
        /// Optional hook that the Description setter calls with each new value.
        /// </summary>
        public Action<string> UpdateDescription { get; set; }

        public string description { get; set; }
        /// <summary>
        /// The setter stores the value, raises the notification, and only then invokes
        /// UpdateDescription, so bindings see the new text before the callback runs.
        /// </summary>
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
                RaisePropertyChanged("Description");

                if (UpdateDescription != null)
                {
                    UpdateDescription(value);
                }
            }
        }
        public string VoltageDrop { get; set; }

        public bool IsHeaderRow { get; set; }
        
        public int index { get; set; }

        /// <summary>
        /// The background and foreground colors below are inverses: header rows are black with
        /// white text and all other rows are white with black text.
        /// </summary>
        public string RowBackgroundColor
        {
            get
            {
                if (IsHeaderRow)
                    return "black";

                return "white";
            }
        }

        public string RowForegroundColor
        {
            get
            {
                if (IsHeaderRow)
                    return "white";

                return "black";
            }
        }

        #endregion
        //----------------------------------------------------------------------
        #region Constructor

        public CircuitRow(ElectricalSystem es = null)
        {
            // -1 marks a row with no circuit number, and Circuit turns it into an empty cell.
            // PanelElementId also starts at -1, so two new spare rows compare equal.
            CircuitNumber = -1;            
            LoadAmps = "";
            IsHeaderRow = false;
            electricalSystem = es;
            isSelected = false;
            index = 0;
            IsSpare = true;
            PanelElementId = -1;
        }

        #endregion
        //----------------------------------------------------------------------
        #region Functions

        public object Clone()
        {
            // MemberwiseClone makes a shallow copy, so the clone shares the same ElectricalSystem
            // object and UpdateDescription delegate as this row.
            return this.MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // The explicit null cast makes the comparison use the overloaded == operator, which
            // handles nulls without calling back into Equals.
            CircuitRow circuitRow = obj as CircuitRow;
            if (circuitRow == (CircuitRow)null)
                return false;
            else
                return Equals(circuitRow);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match decides. Spare rows with equal
        /// CircuitNumber and PanelElementId match. Spare rows that differ in either value fall
        /// through to the header and system checks. After that, only rows whose electrical systems
        /// have the same ElementId match.
        /// </summary>
        public bool Equals(CircuitRow other)
        {
            // If parameter is null, return false.
            if (other == (CircuitRow)null)
                return false;

            // This is spare and the other is not spare.
            if (IsSpare && !other.IsSpare)
                return false;

            // Compare spare rows by their CircuitNumber and panel id.
            if(IsSpare && other.IsSpare &&
                CircuitNumber == other.CircuitNumber &&
                PanelElementId == other.PanelElementId)
                    return true;

            // This is a header and the other is not a header.
            if (IsHeaderRow && !other.IsHeaderRow)
                return false;

            // Compare header rows by their HashCodes.
            if(IsHeaderRow && other.IsHeaderRow &&
                GetHashCode() == other.GetHashCode())
                return true;

            // Handle null cases
            if (electricalSystem != null && other.electricalSystem == null)
                return false;

            // Reached when both systems are null or only this one is, so two rows without a system
            // are equal only through the spare or header checks above.
            if (electricalSystem == null || other.electricalSystem == null)
                return false;
            
            // Compare by ElementId.
            if (electricalSystem.Id == other.electricalSystem.Id)
                return true;

            return false;
        }

        /// <summary>
        /// Casting to object before the null test keeps the test from calling this operator again.
        /// Object.Equals then gives true only when both sides are null.
        /// </summary>
        public static bool operator ==(CircuitRow info1, CircuitRow info2)
        {
            if ((object)info1 == null || (object)info2 == null)
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        /// <summary>
        /// Mirrors operator ==, so != always gives the opposite result for the same pair, including
        /// the null cases.
        /// </summary>
        public static bool operator !=(CircuitRow info1, CircuitRow info2)
        {
            if ((object)info1 == null || (object)info2 == null)
                return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }

        #endregion
        //----------------------------------------------------------------------
    }
}
