/*
 * Describes one entry to plot on a selective coordination graph. The entry is a Revit panel, a
 * piece of equipment, or a custom curve loaded from a file. AddPanel reads the chosen element and
 * fills Name and FamilyName. For a panel it picks which overcurrent device to plot by setting the
 * connection type on the shared TCCInfo, asking the user through a task dialog when more than one
 * device is available. Family instances that are not panels are handed on to AddEquipment.
 * Equality, hashing and the operators let two entries for the same device and connection, or for
 * the same custom file, compare as equal.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.Exceptions;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Implementing IEquatable makes list methods such as Contains and IndexOf on a
    /// List&lt;SCGInfo&gt; use the typed Equals below.
    /// </summary>
    public class SCGInfo : IEquatable<SCGInfo>
    {
        //Constructor
        public SCGInfo()
        {
            // The TCCInfo is created here because every method below writes eType or cType on it
            // without checking for null. Id starts null, which makes GetHashCode fall back to
            // FilePath.
            TimeCurrentCurveInfo = new TCCInfo();
            Id = null;
            Name = "New Curve";
            FamilyName = "";
            FilePath = "";
        }
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string FamilyName { get; set; }

        public TCCInfo TimeCurrentCurveInfo { get; set; }

        public string FilePath { get; set; }

        /// <summary>
        /// This overload never prompts. With bAskForcType false, a panel returns true after Name
        /// and FamilyName are set, and its cType stays whatever TimeCurrentCurveInfo already held.
        /// </summary>
        public bool AddPanel(ElementId _id, Document doc)
        {
            return AddPanel(_id, doc, false, null);
        }

        /// <summary>
        /// Id is stored before the null check, so a null id also clears any earlier Id. Returns
        /// false for a null id, an element that is not a family instance, an unplottable
        /// transformer feed, or a dialog answer outside the offered buttons.
        /// </summary>
        public bool AddPanel(ElementId _id, Document doc, bool bAskForcType , Window owner)
        {
            Id = _id;
            if (Id == null)
            {
                return false;
            }
            Element element = doc.GetElement(Id);
            FamilyInstance familyinstacePanel = element as FamilyInstance;
            if (familyinstacePanel != null)
            {
                // This is set before the panel test. Non-panel instances briefly carry Panel until
                // AddEquipment overwrites it.
                TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Panel;
                Name = familyinstacePanel.Name;
                FamilyName = familyinstacePanel.Symbol.Family.Name;
                if (!DistributionEquipment.IsPanel(familyinstacePanel))
                {
                    // AddEquipment recomputes Name from the device description and may set Panel
                    // again from the family's device type.
                    return AddEquipment(_id, doc);
                }
                else if (bAskForcType)
                {
                    // A transformer skips every prompt and is always plotted on its first OCP.
                    if (DistributionEquipment.IsXFMR(familyinstacePanel))
                    {
                        TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                        return true;
                    }

                    List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(familyinstacePanel);

                    int feederCount = feeders.Count;
                    // Only two or more feeders count here. For example, a feederCount of 1 leaves
                    // hasFeeders false, so a one-feeder panel without a main falls into the first
                    // branch below.
                    bool hasFeeders = feederCount > 1;


                    DMElementInfo einfoPanel = ElementInfo.GetPanelInfo(familyinstacePanel);
                    int mainDisconnectType = DistributionEquipment.GetMainDisconnectType(einfoPanel, familyinstacePanel);
                    // Only main-disconnect types 5 and 6 count as a main; every other returned
                    // value is treated as no main.
                    bool hasMain = mainDisconnectType == 5 ||
                                    mainDisconnectType == 6;



                    if (!hasFeeders && !hasMain)
                    {
                        // Our selected equipment has no OCPs and no breaker to display on the times-current curve...

                        if (feeders.Count == 1 && feeders[0].BaseEquipment != null && DistributionEquipment.IsXFMR(feeders[0].BaseEquipment))
                        {
                            // ...It is a panelboard or something fed by a transformer, and since the 
                            // transformer does _not_ have an OCP, an upstream breaker does not exist.
                            DMUtil.MessageBox("This equipment is connected to a transformer. It does not have an upstream OCP. There is nothing to include on the graph.");
                            // False tells the caller nothing was added; the user has already seen
                            // the reason.
                            return false;
                        }
                        else
                        {
                            // Every other case here, including no feeders at all or one feeder not
                            // fed from a transformer, plots the first OCP without asking.
                            TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                            return true;
                        }
                        
                    }
                    else if (hasFeeders && hasMain)
                    {
                        // Button 1 maps to OCP1, 2 to OCP2 and 3 to Main. Any other return value
                        // leaves cType unchanged and yields false.
                        int iBreaker = DMUtil.DoTaskDialog(Name + " (" + FamilyName + ")", "Which OCP device do you want to display on the graph?", "Feeder 1", "Feeder 2", "Main Disconnect", 1, true);
                        if (iBreaker == 1)
                        {
                            TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                            return true;
                        }
                        else  if (iBreaker == 2)
                        {
                            TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP2;
                            return true;
                        }
                        else if (iBreaker == 3)
                        {
                            TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.Main;
                            return true;
                        }
                        else return false;


                    }
                    else if (hasFeeders)
                    {
                        // Button 1 maps to OCP1 and button 2 to OCP2.
                        int iBreaker = DMUtil.DoTaskDialog(Name + " (" + FamilyName + ")", "Which OCP device do you want to display on the graph?", "Feeder 1", "Feeder 2", 1, true);
                        if (iBreaker == 1)
                        {
                            TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                            return true;
                        }
                        else if (iBreaker == 2)
                        {
                            TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP2;
                            return true;
                        }
                        else return false;
                    }
                    else if (hasMain)
                    {
                        // Here button 2 means the main disconnect, so the same index maps to Main
                        // instead of OCP2.
                        int iBreaker = DMUtil.DoTaskDialog(Name + " (" + FamilyName + ")", "Which OCP device do you want to display on the graph?", "Feeder", "Main Disconnect", 1, true);
                        if (iBreaker == 1)
                        {
                            TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                            return true;
                        }
                        else if (iBreaker == 2)
                        {
                            TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.Main;
                            return true;
                        }
                        else return false;

                    }
                    else return false;

                }

                else
                {
                    // When not prompting, a panel keeps its existing cType.
                    return true;
                }


            }
            return false;
        }

        /// <summary>
        /// Marks the entry as Equipment, then switches it back to Panel when the family's
        /// iDeviceType equals the panel device type. It returns true in every case; when the
        /// element is not a family instance, only Id and eType change.
        /// </summary>
        public bool AddEquipment(ElementId _id, Document doc)
        {
            TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Equipment;
            Id = _id;
            Element element = doc.GetElement(Id);
            FamilyInstance familyinstanceEquip = element as FamilyInstance;
            if (familyinstanceEquip != null)
            {
                DMElementInfo einfoEquipment = ElementInfo.GetFamilyInfo(familyinstanceEquip);
                // Equipment is named from its device description, while panels take the instance
                // name.
                Name = Circuit.GetDeviceDescription(familyinstanceEquip, null);
                FamilyName = familyinstanceEquip.Symbol.Family.Name;
                int iDeviceType = einfoEquipment.GetInt("iDeviceType");
                if (iDeviceType == DMDeviceType.iPanel)
                {
                    TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Panel;
                }
            }
            return true;
        }
        /// <summary>
        /// Id is not touched here, so a fresh custom entry keeps the null Id set by the constructor
        /// and GetHashCode hashes its FilePath.
        /// </summary>
        public void AddCustom(string _filePath,  string _description)
        {
            TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Custom;
            Name = _description;
            FilePath = _filePath;
        }
        /// <summary>
        /// Delegates to the typed overload; null and objects that are not SCGInfo never compare
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            SCGInfo objAsPart = obj as SCGInfo;
            if (objAsPart == null) return false;
            else return Equals(objAsPart);
        }

        /// <summary>
        /// Custom entries match on file path alone. Other entries need the same Id, equipment type
        /// and connection type. For example, one panel added once as Feeder 1 and once as Main
        /// gives two unequal entries.
        /// </summary>
        public bool Equals(SCGInfo other)
        {
            if (other == null) return false;
            else if (TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Custom && TimeCurrentCurveInfo.eType == other.TimeCurrentCurveInfo.eType && FilePath == other.FilePath)
            { 
                return true;
            }
            else if (TimeCurrentCurveInfo.eType != TCCInfo.EquipmentType.Custom && Id == other.Id && TimeCurrentCurveInfo.eType == other.TimeCurrentCurveInfo.eType && TimeCurrentCurveInfo.cType == other.TimeCurrentCurveInfo.cType)
            {
                return true;
            }
            else return false;

        }

        /// <summary>
        /// Uses Id when it is set and FilePath otherwise. The connection type is left out, so
        /// entries that differ only in cType share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            if (Id == null) return FilePath.GetHashCode();
            else return Id.GetHashCode();
        }

        /// <summary>
        /// Casting to object avoids re-entering this operator. With a null side, object.Equals
        /// makes two nulls equal and null against non-null unequal.
        /// </summary>
        public static bool operator ==(SCGInfo info1, SCGInfo info2)
        {
            if (((object)info1 == null) || ((object)info2 == null))
                return System.Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        /// <summary>
        /// This mirrors operator == with the result negated.
        /// </summary>
        public static bool operator !=(SCGInfo info1, SCGInfo info2)
        {
            if (((object)info1 == null) || ((object)info2 == null))
                return !System.Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }
        /// <summary>
        /// A cType other than Main, OCP1 or OCP2 gives an empty label. The label is placed before
        /// the family name: Name "LP-1", FamilyName "Panelboard" and OCP2 give "LP-1, Feeder 2
        /// (Panelboard)".
        /// </summary>
        public override string ToString()
        {
            string conn = "";
            if (TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.Main)  conn = "Main Disconnect";
            if (TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP1) conn = "Feeder"; //feeder
            if (TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP2) conn = "Feeder 2"; //feeder 2
            return string.Format("{0}, {2} ({1})", Name, FamilyName, conn);
        }
    }

}
