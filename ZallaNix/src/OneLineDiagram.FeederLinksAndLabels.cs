/*
 * Maintains the cross-references between single-line diagram elements, their model devices and
 * circuits, and their labels. Links are ids and id lists kept in DMElementInfo records and are
 * stored on both ends, so unlinking or relinking has to touch every record that holds the other
 * end. Each changed record is written with SaveDuringTransaction. RemoveFeederLinks and
 * ChangeLinkImpl_DeleteCircuitOneLine tear down links or elements in transactions they start,
 * while LinkCircuitUpstream and FixUpstreamFeederLink only edit the records handed to them. The
 * remaining methods report unlinked items, restore a feeder's circuit and copy labels between
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using NPOI.SS.Formula.Functions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        #region RiserDiagram_AddModifyGraphic

        /// <summary>
        /// Detaches a feeder one-line and every feeder in its Link_Feeder list from the records
        /// pointing to them. These are the OL_Feeder lists of the downstream and upstream model
        /// devices and of the circuit, and the Link_Feeder lists of the downstream and upstream
        /// one-line devices. Each feeder's own record is then cleared. All of this runs in one
        /// transaction started here, so no other transaction may be open on the document.
        /// </summary>
        internal static void RemoveFeederLinks(FamilyInstance fiFeederOneLine)
        {
            Document doc = fiFeederOneLine.Document;
            DMElementInfo infoFeederOneLine = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederOneLine);
            using (Transaction trans = new Transaction(doc, "RemovingFeverLinkData"))
            {
                trans.Start();
                var feederIdList = infoFeederOneLine.GetIdList("Link_Feeder");
                // The feeder itself is added so its own id is removed from the related records,
                // and its record is cleared along with the linked ones.
                feederIdList.Add(fiFeederOneLine.Id);

                // Each of the five related records is resolved once. Any that cannot be found
                // stays null and is skipped by the null-conditional calls below.
                FamilyInstance device = DownStreamDeviceModelFromFeeder(fiFeederOneLine);
                DMElementInfo infoPanel = null;
                if (device != null)
                    infoPanel = ElementInfo.GetPanelOrFamilyInstanceInfo(device);

                ElementId idDeviceOneLine;
                DMElementInfo infoDeviceOneLine = null;

                if (infoFeederOneLine.TryGetId("Link_Downstream", out idDeviceOneLine))
                {
                    if (doc.GetElement(idDeviceOneLine) is FamilyInstance fiDeviceOneLine)
                        infoDeviceOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiDeviceOneLine);
                }

                device = UpStreamDeviceModelFromFeeder(fiFeederOneLine);

                DMElementInfo infoPanelDevice = null;

                if (device != null)
                    infoPanelDevice = ElementInfo.GetPanelOrFamilyInstanceInfo(device);

                ElementId idDeviceOneLineUpstream;
                DMElementInfo infoDeviceOneLineUpstream = null;

                if (infoFeederOneLine.TryGetId("Link_Upstream", out idDeviceOneLineUpstream))
                {
                    if (doc.GetElement(idDeviceOneLineUpstream) is FamilyInstance fiDeviceOneLine)
                        infoDeviceOneLineUpstream = ElementInfo.GetOneLineInstanceDeviceInfo(fiDeviceOneLine);
                }

                var circuit = CircuitModelFromOneLine(fiFeederOneLine);
                DMElementInfo infoCircuit = null;
                if (circuit != null)
                    infoCircuit = ElementInfo.GetCircuitInfo(circuit);

                foreach (ElementId idOneLine in feederIdList)
                {
                    // Ids that no longer resolve to a live instance are skipped without touching
                    // any record.
                    if (doc.GetElement(idOneLine) is not FamilyInstance fiOneLine || !fiOneLine.IsValidObject)
                        continue;
                    infoPanel?.RemoveIdList("OL_Feeder", idOneLine);
                    infoPanel?.SaveDuringTransaction();

                    infoDeviceOneLine?.RemoveIdList("Link_Feeder", idOneLine);
                    infoDeviceOneLine?.SaveDuringTransaction();

                    infoPanelDevice?.RemoveIdList("OL_Feeder", idOneLine);
                    infoPanelDevice?.SaveDuringTransaction();

                    infoDeviceOneLineUpstream?.RemoveIdList("Link_Feeder", idOneLine);
                    infoDeviceOneLineUpstream?.SaveDuringTransaction();

                    infoCircuit?.RemoveIdList("OL_Feeder", idOneLine);
                    infoCircuit?.SaveDuringTransaction();

                    DMElementInfo infoFeederLinks =
                        ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiOneLine);
                    // Clearing the feeder's record drops its links to both ends and to the
                    // circuit.
                    infoFeederLinks.Clear();
                    infoFeederLinks.SaveDuringTransaction();
                }

                trans.Commit();
            }
        }

        #endregion

        #region RiserDiagram_ChangeLink

        public static void ChangeLink(ExternalCommandData commandData, string commandName)
        {
            ChangeLinkImpl(commandData, commandName);
        }

        /// <summary>
        /// Deletes the diagram elements of the circuit this instance refers to through idCircuit,
        /// but only those in the instance's own view, so the circuit drawn in other views stays.
        /// The circuit's OL_Feeder, OL_BranchCircuit and OL_Device lists supply the candidates.
        /// </summary>
        private static void ChangeLinkImpl_DeleteCircuitOneLine(FamilyInstance fiCircuitOneLine)
        {
            Document doc = fiCircuitOneLine.Document;
            var idView = fiCircuitOneLine.OwnerViewId;
            var idCircuit = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiCircuitOneLine).GetId("idCircuit");
            var circuit = doc.GetElement(idCircuit) as ElectricalSystem;
            // Without a resolvable circuit there are no lists to delete from, so nothing is
            // removed.
            if (circuit == null)
                return;

            // get all item IDs
            var infoCircuit = ElementInfo.GetCircuitInfo(circuit);
            var itemsToDelete = infoCircuit.GetIdList("OL_Feeder");
            itemsToDelete.AddRange(infoCircuit.GetIdList("OL_BranchCircuit"));
            itemsToDelete.AddRange(infoCircuit.GetIdList("OL_Device"));

            // Delete all of elements that belong this circuit in this view only
            using (Transaction trans = new Transaction(doc, "Delete circuit from riser diagram"))
            {
                // The transaction is committed only when this call started it.
                var startedNow = trans.StartIfModifiable(doc);

                foreach (var id in itemsToDelete)
                {
                    if (doc.GetElement(id) is not FamilyInstance fi)
                        continue;

                    var idOwnerView = fi.OwnerViewId;
                    if (idOwnerView != idView)
                        continue; // doesn't belong to this view

                    doc.Delete(id);
                }

                if (startedNow)
                {
                    trans.CommitIfStarted(doc, true);
                }
            }
        }

        /// <summary>
        /// Writes the upstream panel and the new circuit into the feeder record and adds the feeder
        /// segment to the panel's OL_Circuit list and the circuit's OL_Feeder list. A null panel or
        /// circuit removes the matching id instead. None of the records is saved here, so the
        /// caller must save them, and each ref record must be non-null whenever its panel or
        /// circuit is given.
        /// </summary>
        public static void LinkCircuitUpstream(FamilyInstance fiPanelUpstreamModel,
            FamilyInstance fiFeederSegmentOneLine, ElectricalSystem circuitNew,
            ref DMElementInfo infoFeederOneLine,
            ref DMElementInfo infoPanelUpstreamModel, ref DMElementInfo infoCircuitModel)
        {
            // panel
            if (fiPanelUpstreamModel != null)
            {
                infoFeederOneLine.SetId("idPanelUpstream", fiPanelUpstreamModel.Id);
                infoPanelUpstreamModel.SetIdList("OL_Circuit", fiFeederSegmentOneLine.Id);
            }
            else
            {
                infoFeederOneLine.RemoveId("idPanelUpstream");
            }

            // circuit
            if (circuitNew != null)
            {
                infoFeederOneLine.SetId("idCircuit", circuitNew.Id);
                infoCircuitModel.SetIdList("OL_Feeder", fiFeederSegmentOneLine.Id);
                TransferData(circuitNew, fiFeederSegmentOneLine, false);
            }
            else
            {
                infoFeederOneLine.RemoveId("idCircuit");
            }
        }

        /// <summary>
        /// A panel yields up to two feeders, in the order FindFeeders returns them. Any other
        /// device yields at most feeder1Old: its first electrical system that is a plain circuit
        /// with a base equipment. Both outputs stay null for a null instance or when nothing
        /// matches.
        /// </summary>
        public static void FindUpstreamCircuits(FamilyInstance fiModelOld, out ElectricalSystem feeder1Old,
            out ElectricalSystem feeder2Old)
        {
            feeder1Old = null;
            feeder2Old = null;
            if (fiModelOld == null)
                return;

            if (DistributionEquipment.IsPanel(fiModelOld))
            {
                var feeders = DistributionEquipment.FindFeeders(fiModelOld);
                if (feeders.Count > 0)
                {
                    feeder1Old = feeders[0];
                    if (feeders.Count > 1)
                    {
                        feeder2Old = feeders[1];
                    }
                }
            }
            else
            {
                MEPModel mepmodel = fiModelOld.MEPModel;
                if (mepmodel is not null)
                {
                    foreach (ElectricalSystem es in mepmodel.GetElectricalSystems())
                    {
                        if (es.CircuitType != CircuitType.Circuit || es.BaseEquipment == null)
                            continue;

                        // upstream feeder
                        feeder1Old = es;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the feeder's upstream link. The feeder id is removed from the old upstream's
        /// Link_FeederDownstream list, which is saved at once, and added to the new upstream's
        /// list, with the feeder's Link_Upstream pointing to it. A null new upstream removes
        /// Link_Upstream. The new upstream and feeder records are left unsaved for the caller.
        /// </summary>
        public static void FixUpstreamFeederLink(FamilyInstance linkUpstreamOld,
            FamilyInstance fiOneLineUpstreamNew, ref DMElementInfo infoOneLineUpstreamNew, ref DMElementInfo infoFeeder,
            ElementId idFeederUpstreamOneLine)
        {
            if (linkUpstreamOld != null)
            {
                var infoOneLineUpstreamOld = ElementInfo.GetOneLineInstanceDeviceInfo(linkUpstreamOld);
                infoOneLineUpstreamOld.RemoveIdList("Link_FeederDownstream", idFeederUpstreamOneLine);
                infoOneLineUpstreamOld.SaveDuringTransaction();
            }

            if (fiOneLineUpstreamNew != null)
            {
                infoOneLineUpstreamNew.SetIdList("Link_FeederDownstream", idFeederUpstreamOneLine);
                infoFeeder.SetId("Link_Upstream", fiOneLineUpstreamNew.Id);
            }
            else
            {
                infoFeeder.RemoveId("Link_Upstream");
            }
        }

        /// <summary>
        /// Offers to delete diagram items that lost their model link, through a dialog that lists
        /// their names. Items with both a panel and a circuit number go into the circuit list as
        /// Panel-Circuit. Other items contribute their Panel_Name and circuit description to the
        /// equipment list. The placeholder marks "? " and " ?" are stripped first. When both lists
        /// stay empty, no dialog is shown and nothing is deleted.
        /// </summary>
        public static void
            DeleteUnlinkedItems(UIDocument uidoc,
                List<FamilyInstance> unlinkedItems) // delete from active view only
        {
            // Delete the items?
            if (unlinkedItems.Count > 0)
            {
                Document doc = uidoc.Document;

                // Get the names of all of the devices for a task dialog
                List<string> strPanels = new List<string>();
                List<string> strCircuits = new List<string>();
                foreach (FamilyInstance fi in unlinkedItems)
                {
                    if ((fi == null) || !fi.IsValidObject)
                        continue;
                    string strPanel = DMUtil.GetParamString(fi, DMP.Panel);
                    string strCircuitNumber = DMUtil.GetParamString(fi, DMP.Circuit_Number);
                    string strInfo;
                    if ((strPanel != "") && (strCircuitNumber != ""))
                    {
                        {
                            strPanel = strPanel.Replace("? ", "");
                            strPanel = strPanel.Replace(" ?", "");
                            strCircuitNumber = strCircuitNumber.Replace("? ", "");
                            strCircuitNumber = strCircuitNumber.Replace(" ?", "");

                            // If stripping leaves no panel, the circuit number alone is listed,
                            // and "<unnamed>" is shown as Unlinked Circuit. For example, panel "?
                            // " with circuit "12" is listed as "12".
                            if (strPanel == "")
                            {
                                if (strCircuitNumber == "<unnamed>")
                                {
                                    strInfo = "Unlinked Circuit";
                                }
                                else
                                {
                                    strInfo = strCircuitNumber;
                                }
                            }
                            else
                            {
                                strInfo = strPanel + "-" + strCircuitNumber;
                            }

                            // Duplicates are dropped, so several items on the same circuit appear
                            // once.
                            if (!strCircuits.Contains(strInfo))
                            {
                                strCircuits.Add(strInfo);
                            }
                        }
                    }
                    else
                    {
                        var panelGuids = new List<Guid>()
                        {
                            DMP.Panel_Name,
                            DMP.DMET_Instance_CircuitDescription
                        };
                        foreach (Guid panelGuid in panelGuids)
                        {
                            strInfo = DMUtil.GetParamString(fi, panelGuid);
                            if (strInfo != "")
                            {
                                strInfo = strInfo.Replace("? ",
                                    ""); // keep these here because we're working with instance properties
                                strInfo = strInfo.Replace(" ?", "");
                                // A value made only of a placeholder mark, such as " ?", becomes
                                // empty and is shown as a single question mark.
                                if (strInfo == "")
                                {
                                    strInfo = "?";
                                }

                                if (!strPanels.Contains(strInfo))
                                {
                                    strPanels.Add(strInfo);
                                }
                            }
                        }
                    }
                }

                using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer())
                {
                    strPanels.Sort(nc);
                    strCircuits.Sort(nc);
                }

                if (strPanels.Count > 0 || strCircuits.Count > 0)
                {
                    string strInfo = "";

                    // The Equipment heading appears only when circuits are also listed.
                    if (strPanels.Count > 0)
                    {
                        if (strCircuits.Count > 0)
                        {
                            strInfo = strInfo + "-----Equipment-----";
                        }

                        // Lists of eight or more are shortened to the first three, an ellipsis and
                        // the last three. Reverse puts the last entries at indexes 0 to 2, which
                        // are read back as 2, 1, 0 to keep ascending order. With ten entries A1 to
                        // A10 this shows A1, A2, A3, . . ., A8, A9, A10.
                        if (strPanels.Count < 8)
                        {
                            foreach (string strPanel in strPanels)
                            {
                                if (strInfo != "")
                                {
                                    strInfo = strInfo + "\n";
                                }

                                strInfo = strInfo + strPanel;
                            }
                        }
                        else
                        {
                            strInfo = strInfo + "\n" + strPanels[0] + "\n" + strPanels[1] + "\n" + strPanels[2] +
                                      "\n  . . .";
                            strPanels.Reverse();
                            strInfo = strInfo + "\n" + strPanels[2] + "\n" + strPanels[1] + "\n" + strPanels[0];
                        }
                    }

                    if (strCircuits.Count > 0)
                    {
                        if (strInfo != "")
                        {
                            strInfo = strInfo + "\n\n-----Circuits-----";
                        }

                        // Circuits use the same shortening rule as equipment, with the same
                        // threshold of eight.
                        if (strCircuits.Count < 8)
                        {
                            foreach (string strCircuit in strCircuits)
                            {
                                if (strInfo != "")
                                {
                                    strInfo = strInfo + "\n";
                                }

                                strInfo = strInfo + strCircuit;
                            }
                        }
                        else
                        {
                            strInfo = strInfo + "\n" + strCircuits[0] + "\n" + strCircuits[1] + "\n" + strCircuits[2] +
                                      "\n  . . .";
                            strCircuits.Reverse();
                            strInfo = strInfo + "\n" + strCircuits[2] + "\n" + strCircuits[1] + "\n" + strCircuits[0];
                        }
                    }

                    int iReturn = DMUtil.HighlightDeviceTaskDialog(uidoc, DMUtil.ListToElementSet(unlinkedItems),
                        "Items exist on " + ViewLabelName + " diagram that are no longer linked to the model.\n\n" +
                        "For items that should not exist, delete them.\n\n" +
                        "For items that should exist, use the \"Change Link\" command to point them to a new device.",
                        strInfo,
                        "Delete from " + ViewLabelNameTitle + " diagram", "Leave on " + ViewLabelNameTitle + " diagram",
                        2);

                    // 1 is the "Delete" button. Every valid item passed in is deleted, including those
                    // skipped above as unnamed.
                    if (iReturn == 1)
                    {
                        using (Transaction trans = new Transaction(doc, "trans"))
                        {
                            trans.Start();
                            // Items that became null or invalid since the list was built are
                            // filtered out before the single Delete call.
                            doc.Delete((from x in unlinkedItems where x != null && x.IsValidObject select x.Id).ToList());
                            trans.Commit();
                        }
                    }
                }
            }
        }

        #endregion

        #region RiserDiagram_ChangeLabelsMatchGraphics

        // Match labels
        public static void MatchLabelsCommand(UIDocument uidoc, string commandName)
        {
            MatchLabelsCommandImpl(uidoc, commandName);
        }

        /// <summary>
        /// Replaces all labels on fiDest with copies of fiSource's labels, shifted by the distance
        /// between the two insertion points. Example: source at (0,0), destination at (10,0) and a
        /// source tag head at (1,2) give a destination head at (11,2). Deletion runs in one
        /// transaction and each new tag gets its own, so a failing tag is logged and rolled back
        /// while the others are still created.
        /// </summary>
        internal static void MatchLabels(FamilyInstance fiSource, FamilyInstance fiDest)
        {
            Document doc = fiSource.Document;
            // delete all labels on destination
            using (Transaction trans = new Transaction(doc, "MatchLabels"))
            {
                trans.Start();
                foreach (ElementId tId in fiDest.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                {
                    Element e = doc.GetElement(tId);
                    if (e is IndependentTag iTag)
                    {
                        try
                        {
                            // An ArgumentException from a delete is ignored so the remaining tags
                            // are still removed.
                            doc.Delete(tId);
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                }

                var offset = DMUtil.InsertionPoint(fiDest) - DMUtil.InsertionPoint(fiSource);

                trans.Commit();

                foreach (ElementId tId in fiSource.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                {
                    // The same Transaction object is restarted for each tag after the previous
                    // commit or rollback.
                    trans.Start();

                    try
                    {
                        if (doc.GetElement(tId) is IndependentTag iTag)
                        {
                            // The tag is created by category at the origin, then given the source
                            // tag's type and moved to the source head plus the offset. Leader and
                            // orientation come from the source tag.
                            IndependentTag iTag2 = IndependentTag.Create(doc, fiDest.OwnerViewId,
                                new Reference(fiDest), iTag.HasLeader, TagMode.TM_ADDBY_CATEGORY,
                                iTag.TagOrientation,
                                new XYZ(0, 0, 0));
                            DMUtil.MarkEditable(iTag2);
                            iTag2.ChangeTypeId(iTag.GetTypeId());
                            iTag2.TagHeadPosition = iTag.TagHeadPosition.Add(offset);
                        }

                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        DMCommand.LogHandledException("MatchLabels", ex);
                        trans.RollBack();
                    }
                }
            }
        }

        #endregion

        #region RiserDiagram_GeneralUtilityFunctions

        /// <summary>
        /// Tries to relink a feeder one-line to a circuit through its downstream device. An
        /// iConnectionNumber of 1 picks the device's first feeder and 2 picks its second, if that
        /// many exist. On success both sides are linked and saved, circuit data is transferred and
        /// the result is false; true means the feeder stays unlinked. No transaction is started
        /// here, so one must already be open for the saves.
        /// </summary>
        public static bool CheckUnlinkedFeeder(FamilyInstance feederOneLine,DMElementInfo infoFeederOneLine)
        {
            Document doc = feederOneLine.Document;
            ElementId idDeviceDownstream =  infoFeederOneLine.GetId("idDeviceDownstream");
            if (doc.GetElement(idDeviceDownstream) is FamilyInstance fiDeviceDownstream)
            {
                var feeders = DistributionEquipment.FindFeeders(fiDeviceDownstream);

                ElectricalSystem circuit = null;
                // Any other connection number, or too few feeders, leaves circuit null. For
                // example, number 2 on a device with one feeder returns true.
                if ((infoFeederOneLine.GetInt("iConnectionNumber") == 1) && (feeders.Count > 0))
                {
                    circuit = feeders[0];
                }
                else if ((infoFeederOneLine.GetInt("iConnectionNumber") == 2) && (feeders.Count > 1))
                {
                    circuit = feeders[1];
                }

                if (circuit != null)
                {
                    // save circuit in feeder one-line
                    infoFeederOneLine.SetId("idCircuit", circuit.Id);
                    infoFeederOneLine.SaveDuringTransaction();

                    // save feeder one-line in circuit
                    DMElementInfo infoCircuitDownstream = ElementInfo.GetCircuitInfo(circuit);
                    infoCircuitDownstream.SetIdList("OL_Feeder", feederOneLine.Id);
                    infoCircuitDownstream.SaveDuringTransaction();
                    TransferData(circuit, feederOneLine, false);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null device is never on the diagram; otherwise its read-only info is checked.
        /// </summary>
        public static bool IsDeviceOnOneLine(FamilyInstance device)
        {
            if (device != null)
                return IsDeviceOnOneLine(ElementInfo.GetElementInfoReadOnly(device));
            return false;
        }

        /// <summary>
        /// True only when the OL_Device list exists and holds at least one id.
        /// </summary>
        public static bool IsDeviceOnOneLine(DMElementInfo infoDevice)
        {
            var feederSegments =
                infoDevice.GetIdList("OL_Device"); // may be one or more feeder segments
            if (feederSegments != null)
                return feederSegments.Count > 0;
            else
                return false;
        }

        /// <summary>
        /// Recreates each label of segmentSource on segmentDestination in the given view, using the
        /// source tag's type and the same head position with no offset, unlike MatchLabels. No
        /// transaction is started here.
        /// </summary>
        public static void CopySegmentLabels(FamilyInstance segmentSource, FamilyInstance segmentDestination,
            ElementId idView)
        {
            Document doc = segmentSource.Document;

            // copy positions
            foreach (var tId in segmentSource.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
            {
                if (doc.GetElement(tId) is IndependentTag iTag)
                {
                    CreateTag(doc, idView, segmentDestination, iTag.GetTypeId(),
                        iTag.TagHeadPosition, iTag);
                }
            }
        }

        #endregion
    }
}
