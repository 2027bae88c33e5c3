/*
 * Describes one curve on a selective coordination graph: a panel with a chosen OCP device, another
 * piece of equipment, or a custom curve read from a file. The Add methods fill an instance in
 * place and report whether it is usable. AddPanel may prompt the user to choose between feeder and
 * main disconnect OCPs, and it hands non-panels to AddEquipment. Equality, used by list lookups
 * and duplicate checks, compares custom entries by file path and all other entries by element Id,
 * equipment type and connection type.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    public class SCGInfo
        :
            IEquatable<SCGInfo>
    {
        #region Constructor
        /// <summary>
        /// Starts as an unnamed entry with no element; one of the Add methods then sets its type
        /// and fields.
        /// </summary>
        public SCGInfo()
        {
            TimeCurrentCurveInfo = new TCCInfo();
            Id = null;
            Name = "New Curve";
            FamilyName = "";
            FilePath = "";
        }
        #endregion

        #region Properties
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string FamilyName { get; set; }
        public TCCInfo TimeCurrentCurveInfo { get; set; }
        public string FilePath { get; set; }
        #endregion

        #region Functions
        public bool AddPanel(ElementId _id, Document doc)
        {
            return AddPanel(_id, doc, false, null);
        }

        /// <summary>
        /// Id is stored before any check, so it stays set even when the method returns false. When
        /// prompting is off, a panel returns true with its connection type left unchanged, and
        /// callers such as EditPanel set it themselves.
        /// </summary>
        public bool AddPanel(ElementId _id, Document doc, bool bAskForcType, Window owner)
        {
            Id = _id;

            if (Id == null)
            {
                return false;
            }

            Element panelElement = doc.GetElement(Id);
            FamilyInstance breaker = panelElement as FamilyInstance;
            if (breaker != null)
            {
                TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Panel;
                Name = breaker.Name;
                FamilyName = breaker.Symbol.Family.Name;

                // For non-panels, AddEquipment overwrites the Panel type and the names set just
                // above.
                if (!DistributionEquipment.IsPanel(breaker))
                {
                    // not a panel, so don't ask for panel circuit type as that would be meaningless
                    return AddEquipment (_id, doc);
                }

                if (bAskForcType)
                {
                    // Need to prompt for circuit type
                    if (DistributionEquipment.IsXFMR(breaker))
                    {
                        // transformer. Don't bother showing any UI. Always use primary
                        TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                        return true;
                    }
                    else
                    {
                        List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(breaker);
                        int numFeeders = feeders.Count;
                        // Two or more feeders count as having feeders. With exactly one feeder,
                        // the single-feeder branch below decides instead.
                        bool bHasFeeders = numFeeders > 1;
                        DMElementInfo infoObject = ElementInfo.GetPanelInfo(breaker);
                        int iMainDisco = DistributionEquipment.GetMainDisconnectType(infoObject, breaker);
                        bool bHasMainDisconnect = (iMainDisco == 5 //MainBreaker
                                                   || iMainDisco == 6 //MainFusableSwitch
                            );
                        // Example: one feeder whose base equipment is a transformer, with no main
                        // breaker or fusable switch, gives the message and false. One feeder from
                        // anything else, or no feeder at all, gives OCP1.
                        if (!bHasFeeders && !bHasMainDisconnect)
                        {
                            if (feeders.Count == 1 && feeders[0].BaseEquipment != null && DistributionEquipment.IsXFMR(feeders[0].BaseEquipment))
                            {
                                DMUtil.MessageBox("This equipment is connected to a transformer. It does not have an upstream OCP. There is nothing to include on the graph.");
                                return false;
                            }
                            else
                            {
                                TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                                return true;
                            }
                        }
                        else if (bHasFeeders && bHasMainDisconnect)
                        {
                            // Choices 1, 2 and 3 map to OCP1, OCP2 and Main; any other result adds
                            // nothing.
                            int result = DMUtil.DoTaskDialog(Name + " (" + FamilyName + ")",
                                                        "Which OCP device do you want to display on the graph?",
                                                        "Feeder 1", "Feeder 2", "Main Disconnect", 1, true);
                            if (result == 1)
                            {
                                TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                                return true;
                            }
                            else if (result == 2)
                            {
                                TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP2;
                                return true;
                            }
                            else if (result == 3)
                            {
                                TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.Main;
                                return true;
                            }
                            else return false;
                        }
                        else if (bHasFeeders)
                        {
                            int result = DMUtil.DoTaskDialog(Name + " (" + FamilyName + ")",
                                                        "Which OCP device do you want to display on the graph?",
                                                        "Feeder 1", "Feeder 2", 1, true);
                            if (result == 1)
                            {
                                TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                                return true;
                            }
                            else if (result == 2)
                            {
                                TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP2;
                                return true;
                            }
                            else return false;
                        }
                        else if (bHasMainDisconnect)
                        {
                            int result = DMUtil.DoTaskDialog(Name + " (" + FamilyName + ")",
                                                        "Which OCP device do you want to display on the graph?",
                                                        "Feeder", "Main Disconnect", 1, true);
                            if (result == 1)
                            {
                                TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.OCP1;
                                return true;
                            }
                            else if (result == 2)
                            {
                                TimeCurrentCurveInfo.cType = TCCInfo.ConnectionType.Main;
                                return true;
                            }
                            else return false;
                        }
                        else return false;
                    }
                }
                else return true;
            }       // breaker != null
            // Reached only when the element is missing or is not a family instance.
            return false;
        }

        /// <summary>
        /// Always returns true, even when the element is missing; in that case only the type and Id
        /// change, and Name keeps its previous value.
        /// </summary>
        public bool AddEquipment(ElementId _id, Document doc)
        {
            TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Equipment;
            Id = _id;
            Element elem = doc.GetElement(Id);
            FamilyInstance equipment = elem as FamilyInstance;
            if (equipment != null)
            {
                DMElementInfo info = ElementInfo.GetFamilyInfo(equipment);
                Name = Circuit.GetDeviceDescription(equipment);
                FamilyName = equipment.Symbol.Family.Name;

                // Equipment whose family info marks it as a panel device is retyped as Panel, so
                // editing it follows the panel OCP path.
                int iDeviceType = info.GetInt("iDeviceType");
                if (iDeviceType == DMDeviceType.iPanel)
                {   // When OCP is included, load summary panels always come through here.
                    TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Panel;
                }
            }
            return true;
        }

        /// <summary>
        /// Id stays null, so hashing falls back to the file path.
        /// </summary>
        public void AddCustom(string _filePath, string _description)
        {
            TimeCurrentCurveInfo.eType = TCCInfo.EquipmentType.Custom;
            Name = _description;
            FilePath = _filePath;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            SCGInfo infoObj = obj as SCGInfo;
            if (infoObj == null)
                return false;
            else
                return Equals(infoObj);
        }

        /// <summary>
        /// Example: the same panel as OCP1 and as Main are different entries, while two custom
        /// entries with the same file are equal even when their labels differ. A custom entry and a
        /// non-custom entry are never equal.
        /// </summary>
        public bool Equals(SCGInfo other)
        {
            if (other == null)
                return false;

            if (TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Custom &&
                TimeCurrentCurveInfo.eType == other.TimeCurrentCurveInfo.eType &&
                FilePath == other.FilePath)
            {
                return true;
            }
            else if (TimeCurrentCurveInfo.eType != TCCInfo.EquipmentType.Custom &&
                     Id == other.Id &&
                     TimeCurrentCurveInfo.eType == other.TimeCurrentCurveInfo.eType &&
                     TimeCurrentCurveInfo.cType == other.TimeCurrentCurveInfo.cType)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Hashes by Id when there is one and by FilePath otherwise.
        /// </summary>
        public override int GetHashCode()
        {
            if (Id == null) return FilePath.GetHashCode();
            else return Id.GetHashCode();
        }

        /// <summary>
        /// Casting to object avoids recursing into this operator. When either side is null, the
        /// result is true only when both sides are null.
        /// </summary>
        public static bool operator ==(SCGInfo info1, SCGInfo info2)
        {
            if (((object)info1 == null) || ((object)info2 == null))
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        public static bool operator !=(SCGInfo info1, SCGInfo info2)
        {
            if (((object)info1 == null) || ((object)info2 == null))
                return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }

        /// <summary>
        /// Example: Name LP-1, FamilyName Panelboard and OCP2 give "LP-1, Feeder 2 (Panelboard)".
        /// Format index 2 is the OCP text, so it appears before the family name. A connection type
        /// other than the three shown leaves that text empty.
        /// </summary>
        public override string ToString()
        {
            string text = "";
            if (TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.Main) text = "Main Disconnect";
            if (TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP1) text = "Feeder";
            if (TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP2) text = "Feeder 2";

            return String.Format("{0}, {2} ({1})", Name, FamilyName, text);
        }
        #endregion
    }
}
