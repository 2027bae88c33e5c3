/*
 * Defines the field names used as keys into element info for one-line, riser, OCP, downstream OCP
 * and feeder ID settings, plus the numbers stored in the mode fields. It also holds the part of
 * FeederGraphicSegment that decides whether an inserted graphic becomes a feeder's OCP or feeder
 * ID. ChangeOCPFromNone and ChangeFeederIdFromNone act only for graphics whose group Id is in the
 * lists FeederGraphics.Load fills, and only when the feeder has no OCP or feeder ID yet. On the
 * user's choice they set the segment flag, write the family and type through UpdateOCP or
 * UpdateFeederId, and then store the flag. Each update works on the downstream panel when there is
 * one, otherwise on the circuit.
 */
using System.Linq;
using System.Text;
using System.Data;

using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Names of the one-line and riser family fields, in three sets with the suffixes 0 to 2;
        /// each property returns its own name as the key text.
        /// </summary>
        public class OneLineFieldName
        {
            public static string iOneLineFamily0 { get { return "iOneLineFamily0"; } }
            public static string sOneLineFamily0 { get { return "sOneLineFamily0"; } }
            public static string sOneLineType0 { get { return "sOneLineType0"; } }

            public static string iOneLineFamily1 { get { return "iOneLineFamily1"; } }
            public static string sOneLineFamily1 { get { return "sOneLineFamily1"; } }
            public static string sOneLineType1 { get { return "sOneLineType1"; } }

            public static string iOneLineFamily2 { get { return "iOneLineFamily2"; } }
            public static string sOneLineFamily2 { get { return "sOneLineFamily2"; } }
            public static string sOneLineType2 { get { return "sOneLineType2"; } }

            public static string iRiserFamily0 { get { return "iRiserFamily0"; } }
            public static string sRiserFamily0 { get { return "sRiserFamily0"; } }
            public static string sRiserType0 { get { return "sRiserType0"; } }

            public static string iRiserFamily1 { get { return "iRiserFamily1"; } }
            public static string sRiserFamily1 { get { return "sRiserFamily1"; } }
            public static string sRiserType1 { get { return "sRiserType1"; } }

            public static string iRiserFamily2 { get { return "iRiserFamily2"; } }
            public static string sRiserFamily2 { get { return "sRiserFamily2"; } }
            public static string sRiserType2 { get { return "sRiserType2"; } }
        }

        /// <summary>
        /// Keys for the OCP mode field and its family and type.
        /// </summary>
        public class OCPFieldName
        {
            public static string iFamily { get { return "iOCPFamily"; } }
            public static string sFamily { get { return "sOCPFamily"; } }
            public static string sType { get { return "sOCPType"; } }
        }
        /// <summary>
        /// Values for the OCP mode field; ChangeOCPFromNone treats iCustom together with the None
        /// family as a device that has no OCP.
        /// </summary>
        public class OCPFieldValue
        {
            public static int iDefault { get { return 0; } }
            public static int iUseUpstreamOCP { get { return 11; } }
            public static int iCustom { get { return 12; } }
        }

        /// <summary>
        /// Keys for the downstream OCP, in the same three-part pattern as the OCP keys.
        /// </summary>
        public class DownstreamOCPFieldName
        {
            public static string iFamily { get { return "iDownstreamOCPFamily"; } }
            public static string sFamily { get { return "sDownstreamOCPFamily"; } }
            public static string sType { get { return "sDownstreamOCPType"; } }
        }
        public class DownstreamOCPFieldValue
        {
            public static int iDefault { get { return 0; } }
            public static int iUseProjectOCP { get { return 11; } }
            public static int iCustom { get { return 12; } }
        }

        /// <summary>
        /// Keys for the feeder ID mode, family and type; the fields ending in 2 form a second set.
        /// </summary>
        public class FeederIdFieldName
        {
            public static string iFamily { get { return "iFeederIdFamily"; } }
            public static string sFamily { get { return "sFeederIdFamily"; } }
            public static string sType { get { return "sFeederIdType"; } }

            // only for panels
            public static string iFamily2 { get { return "iFeederIdFamily2"; } }
            public static string sFamily2 { get { return "sFeederIdFamily2"; } }
            public static string sType2 { get { return "sFeederIdType2"; } }
        }
        public class FeederIdFieldValue
        {
            public static int iDefault { get { return 0; } }
            public static int iFeederGroup { get { return 11; } }
            public static int iCustom { get { return 12; } }
        }

        //**************************************************************
        //**************************************************************

        public partial class FeederGraphicSegment
        {
            /// <summary>
            /// Loads both segment flags from infoSegment using literal key strings rather than
            /// properties of the field name classes above.
            /// </summary>
            public void FeederGraphicSegmentImpl(DMElementInfo infoSegment) {
                // for Default Feeder Segment:
                IsOCPSegment = infoSegment.GetBool("IsOCPSegment");
                IsFeederIdSegment = infoSegment.GetBool("IsFeederIdSegment");
            }

            public bool IsOCPSegment { get; set; }
            public bool IsFeederIdSegment { get; set; }

            // TRUE means continue with insertion; FALSE means cancel.
            public bool ChangeOCPFromNone(string sFamily, string sType, int iGroup) {
                // Returns false only when the user picks reply 0 in one of the dialogs. It returns
                // true when es is null, when iGroup is not an OCP group, when the feeder already
                // has an OCP family, or when no dialog is shown.
                if (es != null) {
                    // OCPGroupList is filled by FeederGraphics.Load, so before a Load no group
                    // matches and nothing happens.
                    if (OneLineDiagram.FeederGraphics.OCPGroupList.Any(x => x.Id == iGroup)) {
                        string sOCPFamily = "";
                        string sOCPType = "";
                        OneLineDiagram.GetOCPFamilyAndType(es, out sOCPFamily, out sOCPType);
                        FamilyInstance equipment = ModelCircuit.BaseEquipment;

                        // The rest runs only when the current OCP family equals
                        // FeederGraphics.NoneFile.
                        if (sOCPFamily == OneLineDiagram.FeederGraphics.NoneFile) {
                            // Ask if user wants to set OCP.
                            int iTask = -1;
                            if (ModelDownstreamPanel != null) {
                                DMElementInfo panel = ElementInfo.GetPanelInfo(ModelDownstreamPanel);
                                string sConn = "";
                                // Connection 2 reads the field with a 2 suffix, iSizeOCP2; any
                                // other connection number reads iSizeOCP.
                                if (iConnectionNumber == 2) sConn = "2";
                                int iOCPSize = panel.GetInt("iSizeOCP" + sConn);

                                // When iOCPSize is 1, the reply is acted on only by the shared
                                // check after the panel and circuit branches.
                                if (iOCPSize == 1) {
                                    // The user can always add an OCP.
                                    iTask = DMUtil.DoTaskDialog(
                                        "The OCP  for this feeder is currently set to \"None\".",
                                                "",
                                                "Add an OCP to this feeder",
                                                "Insert this graphic as a regular graphic",
                                                2, true);
                                }
                                else {
                                    int iTypeConn = DistributionEquipment.GetFeederConnectionType(es);
                                    // With iOCPSize 0 or 3, a dialog appears only when the
                                    // equipment is a transformer or the connection type is 2 or 3,
                                    // and its text names the first of these that holds. For any
                                    // other case no dialog appears, iTask stays -1 and insertion
                                    // goes on.
                                    if ((iOCPSize == 0 || iOCPSize == 3) &&
                                        (DistributionEquipment.IsXFMR(equipment) || iTypeConn == 2 || iTypeConn == 3)
                                    ) {
                                        if (DistributionEquipment.IsXFMR(equipment)) {
                                            iTask = DMUtil.DoTaskDialog(
                                                "This equipment is fed from a transformer.\n\n" +
                                                "The default setting is for it to not have an OCP.",
                                                "",
                                                "Add an OCP to this feeder",
                                                "Insert this graphic as a regular graphic",
                                                2, true);
                                        }
                                        else if (iTypeConn == 2) {
                                            iTask = DMUtil.DoTaskDialog(
                                                "This equipment is fed from the top lugs of the upstream panel.\n\n" +
                                                "The default setting is for it to not have an OCP.",
                                                "",
                                                "Add an OCP to this feeder",
                                                "Insert this graphic as a regular graphic",
                                                2, true);
                                        }
                                        else {
                                            iTask = DMUtil.DoTaskDialog(
                                                "This equipment is fed from the feedthrough lugs of the upstream.\n\n" +
                                                "The default setting is for it to not have an OCP.",
                                                "",
                                                "Add an OCP to this feeder",
                                                "Insert this graphic as a regular graphic",
                                                2, true);
                                        }

                                    }

                                    // Reply 0 cancels. Reply 1 writes 4 into the same iSizeOCP
                                    // field and saves the panel, and the shared check below then
                                    // also makes this segment the OCP.
                                    if (iTask == 0) {
                                        return false;
                                    }
                                    else if (iTask == 1) {
                                        panel.SetInt("iSizeOCP" + sConn, 4);
                                        panel.Save();
                                    }
                                }
                            }
                            else if (ModelCircuit != null) {
                                // Stays true only if every non-panel family instance on the
                                // circuit, other than the base equipment, has its OCP mode set to
                                // iCustom with the None family. One device with any other OCP
                                // setting clears it.
                                bool bFedFromXFMRandAllDownstreamDontHaveOCP = true;
                                foreach (Autodesk.Revit.DB.Element element in Circuit.ElectricalSystem_Elements(ModelCircuit)) {
                                    Autodesk.Revit.DB.FamilyInstance test = element as Autodesk.Revit.DB.FamilyInstance;
                                    if (test != null && !DistributionEquipment.IsPanel(test) &&
                                        (equipment == null || test.Id != equipment.Id)
                                    ) {
                                        DMElementInfo infoOneLine = ElementInfo.GetFamilyInstanceInfo(test);
                                        if (infoOneLine.GetInt(OneLineDiagram.OCPFieldName.iFamily) != OneLineDiagram.OCPFieldValue.iCustom || 
                                            infoOneLine.GetString(OneLineDiagram.OCPFieldName.sFamily) != OneLineDiagram.FeederGraphics.NoneFile) {

                                            bFedFromXFMRandAllDownstreamDontHaveOCP = false;
                                        }
                                    }
                                }

                                // Example: a transformer-fed circuit with two devices, one set to
                                // custom with None and one at iDefault, clears the flag, so the
                                // transformer message is shown. Any circuit whose equipment is not
                                // a transformer gets the first message.
                                if (bFedFromXFMRandAllDownstreamDontHaveOCP || !DistributionEquipment.IsXFMR(equipment)) {
                                    iTask = DMUtil.DoTaskDialog(
                                    "The OCP family for this branch circuit is currently set to \"None\".",
                                            "",
                                            "Use this graphic as the OCP ",
                                            "Insert this graphic as a regular graphic",
                                            2, true);
                                }
                                else {
                                    iTask = DMUtil.DoTaskDialog(
                                        "This circuit connects a device to a transformer.\n\n" +
                                        "The default setting is for it to not have an OCP.",
                                        "",
                                        "Use this graphic as the OCP",
                                        "Insert this graphic as a regular graphic",
                                        2, true);
                                }
                            }

                            // Reply 0 cancels insertion. Reply 1 writes this graphic as the OCP
                            // family and type and then stores the segment flag in its own
                            // transaction. A result of -1 or any other reply changes nothing.
                            if (iTask == 0) {
                                return false;
                            }
                            else if (iTask == 1) {
                                this.IsOCPSegment = true;
                                this.UpdateOCP(sFamily, sType);
                                this.UpdateIsOCPSegment();
                            }
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Works like ChangeOCPFromNone but offers no way to cancel. It asks only when the
            /// current feeder ID family or type is empty, and only reply 1 makes this segment the
            /// feeder ID.
            /// </summary>
            public void ChangeFeederIdFromNone(string sFamily, string sType, int iGroup) {
                if (es != null) {
                    if (OneLineDiagram.FeederGraphics.FeederIdGroupList.Any(x => x.Id == iGroup)) {
                        string sFeederIdFamily = "";
                        string sFeederIdType = "";
                        OneLineDiagram.GetFeederIdFamilyAndType(es, out sFeederIdFamily, out sFeederIdType);

                        if (sFeederIdFamily == "" || sFeederIdType == "") {
                            // Ask if user wants to set this as the feeder ID segment.
                            int iTask = DMUtil.DoTaskDialog(
                            "The feeder ID for this feeder is currently set to \"None\".",
                            "",
                            "Use this graphic as the feeder ID",
                            "Insert this graphic as a regular graphic",
                            2, false);

                            if (iTask == 1) {
                                this.IsFeederIdSegment = true;
                                this.UpdateFeederId(sFamily, sType);
                                this.UpdateIsFeederIdSegment();
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Writes the value held in IsOCPSegment to Feeder inside its own transaction, so the
            /// property must be set before the call, as ChangeOCPFromNone does.
            /// </summary>
            public void UpdateIsOCPSegment() {
                using (Transaction transaction = new Transaction(Feeder.Document, "UpdateIsOCPSegment")) {
                    transaction.Start();
                    OneLineDiagram.SetIsOCPSegment(Feeder, IsOCPSegment);
                    transaction.Commit();
                }
            }

            /// <summary>
            /// Same pattern for the feeder ID flag.
            /// </summary>
            public void UpdateIsFeederIdSegment() {
                using (Transaction transaction = new Transaction(Feeder.Document, "UpdateIsFeederIdSegment")) {
                    transaction.Start();
                    OneLineDiagram.SetIsFeederIdSegment(Feeder, IsFeederIdSegment);
                    transaction.Commit();
                }
            }

            /// <summary>
            /// A panel takes precedence over a circuit, and for a panel the OCP is read for the
            /// current connection number. With neither, both outputs are empty and the result is
            /// false.
            /// </summary>
            public bool GetOCPFamilyAndType(out string sFamily, out string sType) {
                if (ModelDownstreamPanel != null) {
                    OneLineDiagram.PanelUpstreamOCPFamilyAndType(ModelDownstreamPanel, iConnectionNumber, out sFamily, out sType);
                    return true;
                }
                else if (ModelCircuit != null) {
                    OneLineDiagram.GetOCPFamilyAndType(ModelCircuit, out sFamily, out sType);
                    return true;
                }

                sFamily = "";
                sType = "";
                return false;
            }

            /// <summary>
            /// Writes nothing when the segment has neither a downstream panel nor a circuit.
            /// </summary>
            public void UpdateOCP(string sFamily, string sType) {
                if (ModelDownstreamPanel != null) {
                    UpdatePanelOCP(sFamily, sType);
                }
                else if (ModelCircuit != null) {
                    UpdateCircuitOCP(sFamily, sType);
                }
            }

            /// <summary>
            /// Returns without change if the panel is null or no longer a valid Revit object.
            /// Otherwise it marks the upstream OCP as custom and stores the family and type in one
            /// transaction, saving with SaveDuringTransaction while it is open. For connection 2
            /// the keys end in 2, as in sCustomUpstreamOCPFamily2.
            /// </summary>
            public void UpdatePanelOCP(string sFamily, string sType) {
                if (ModelDownstreamPanel == null || !ModelDownstreamPanel.IsValidObject) {
                    return;
                }

                DMElementInfo panel = ElementInfo.GetPanelInfo(ModelDownstreamPanel);

                string sConn = "";
                if (iConnectionNumber == 2) sConn = "2";

                using (Transaction transaction = new Transaction(Feeder.Document, "UpdatePanelOCP")) {
                    transaction.Start();

                    panel.SetBool("bCustomUpstreamOCPFamily" + sConn, true);
                    panel.SetString("sCustomUpstreamOCPFamily" + sConn, sFamily);
                    panel.SetString   ("sCustomUpstreamOCPType" + sConn, sType);

                    panel.SaveDuringTransaction();
                    transaction.Commit();
                }
            }

            /// <summary>
            /// Same dispatch as UpdateOCP: the panel first, then the circuit, otherwise nothing.
            /// </summary>
            public void UpdateFeederId(string sFamily, string sType) {
                if (ModelDownstreamPanel != null) {
                    UpdatePanelFeederId(sFamily, sType);
                }
                else if (ModelCircuit != null) {
                    UpdateCircuitFeederId(sFamily, sType);
                }
            }
        }
    }
}
