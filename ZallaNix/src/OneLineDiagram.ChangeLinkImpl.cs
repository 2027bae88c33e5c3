/*
 * Re-points a single-line diagram symbol at a different model element, or removes its link, from
 * an external command. The user picks a symbol: a feeder symbol that already ends at equipment is
 * refused, an equipment symbol runs the first branch, and any other feeder symbol runs the second.
 * In both branches a dialog offers three choices: remove the link, pick an element in the model,
 * or take the element chosen in the dialog. The stored id lists on symbols, model elements and
 * circuits are then rewritten so each side names the other. Writes happen inside a transaction
 * group that is assimilated, and the inner transaction is committed and restarted around graphic
 * updates and feeder insertion. The three functions at the end return fixed values.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.UIForm;
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// commandName labels each transaction group and the main transactions, so the changes
        /// appear in undo under it, and it is quoted in the feeder warning. The method returns
        /// early without changes whenever a pick or dialog is cancelled or a looked-up element is
        /// missing.
        /// </summary>
        public static void ChangeLinkImpl( ExternalCommandData commandData, 
                                string commandName )
        {
            UIDocument uiApp = commandData.Application.ActiveUIDocument;
            Document dbApp = uiApp.Document;

            // Kept so the view can be restored after each model pick. Its Id limits every
            // DeviceFromModel and feeder search to this drafting view.
            View currentView = dbApp.ActiveView;
            
            // get single-line diagram device
            FamilyInstance fi;
            FamilyInstance oneLineDevice;
            // Either out value may come back null. A false result ends the command.
            if (!OneLineDiagram.SelectOneLineElement(
                "Select single-line diagram device to link to different device in model:",
                uiApp, out fi, out oneLineDevice))
                return;

            // check if feeder
            if (oneLineDevice != null)
            {
                // For a feeder symbol, Link_Downstream names the equipment symbol at its lower
                // end. fi is overwritten with that lookup, so when the feeder has no downstream
                // symbol fi becomes null. The equipment branch is then skipped, and only the
                // feeder branch at the end runs.
                DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineDevice);
                fi = dbApp.GetElement(info.GetId("Link_Downstream")) as FamilyInstance;
                if (fi != null)
                {
                    // The feeder cannot be relinked while it is attached to equipment. The user is
                    // pointed at the equipment symbol instead, and nothing changes.
                    DMUtil.HighlightDevice(uiApp, fi, "Feeder is connected to a piece of equipment.\n\nRun the \"" + DMUtil.RemoveLinebreaks(commandName) + "\" command again and select the equipment instead of the feeder.");
                    return;
                }
            }
            if (fi != null)
            {
                // info is the equipment symbol's stored record. Its idOneLineDevice is the model
                // element currently linked, and Link_FeederUpstream and Link_FeederDownstream list
                // the feeder symbols drawn above and below it.
                DMElementInfo info = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

                FamilyInstance eqSel = null;
                Autodesk.Revit.DB.ElementId idSel = null;
                // The dialog model starts with the current link's id. When the user neither
                // removes the link nor picks in the model, idSel becomes whatever the dialog left
                // in eqLinkData.ID, which starts as the current element.
                CopyLinkModel eqLinkData = new CopyLinkModel(dbApp);
                FamilyInstance FIModel = dbApp.GetElement(info.GetId("idOneLineDevice")) as FamilyInstance;
                if (FIModel != null)
                    eqLinkData.ID = FIModel.Id;
                CopyLinkViewModel eqLink = null;
                CopyLink copyLink = null;
                // Both caches are disposed when this using block ends. They cover the dialog, the
                // remove-link transaction and the model pick, but not the relinking work that
                // follows the block.
                using (new DistributionEquipment.Caches(true))
                using (new ElementInfo.FamilyInfoCache())
                {
                    eqLink = new CopyLinkViewModel(eqLinkData, dbApp);
                    eqLink.IsRemoveLinkVisible = true;
                    copyLink = new CopyLink(eqLink);
                    // Any result other than true, including a closed dialog, ends the command with
                    // no change.
                    if (copyLink!=null && copyLink.ShowDialog() == true)
                    {
                        if (copyLink.RemoveLink)
                        {
                            // Remove-link path: clears both directions of every link this symbol
                            // holds, then returns without deleting any symbol.
                            using (TransactionGroup tg = new TransactionGroup(dbApp, commandName))
                            {
                                tg.Start();
                                using (Transaction t = new Transaction(dbApp, "RemovingOneLineLinks"))
                                {
                                    t.Start();
                                    // Re-read inside the transaction, so the record reflects the
                                    // document after the dialog closed rather than the copy read
                                    // before it.
                                    info = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                                    // Upstream feeders point at this symbol through
                                    // Link_Downstream, and downstream feeders point at it through
                                    // Link_Upstream. Each pointer is cleared so no feeder names a
                                    // symbol that has lost its model link. Missing or deleted
                                    // feeders are skipped.
                                    foreach (ElementId upFeederId in info.GetIdList("Link_FeederUpstream"))
                                    {
                                        FamilyInstance oneLineFeeder = dbApp.GetElement(upFeederId) as FamilyInstance;
                                        if (oneLineFeeder == null || !oneLineFeeder.IsValidObject)
                                            continue;
                                        DMElementInfo oneLineFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineFeeder);
                                        oneLineFeederInfo.RemoveId("Link_Downstream");
                                        oneLineFeederInfo.SaveDuringTransaction();
                                    }
                                    foreach (ElementId feederId in info.GetIdList("Link_FeederDownstream"))
                                    {
                                        FamilyInstance oneLineFeeder = dbApp.GetElement(feederId) as FamilyInstance;
                                        if (oneLineFeeder == null || !oneLineFeeder.IsValidObject)
                                            continue;
                                        DMElementInfo oneLineFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineFeeder);
                                        oneLineFeederInfo.RemoveId("Link_Upstream");
                                        oneLineFeederInfo.SaveDuringTransaction();
                                    }
                                    // Resolved before idOneLineDevice is cleared below. fi's id is
                                    // then taken out of that element's OL_Device list, so the
                                    // model element no longer lists this symbol.
                                    FamilyInstance fiDevice = OneLineDiagram.DeviceModelFromOneLine(fi);
                                    if (fiDevice != null)
                                    {
                                        DMElementInfo fiDeviceInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDevice);
                                        fiDeviceInfo.RemoveIdList("OL_Device", fi.Id);
                                        fiDeviceInfo.SaveDuringTransaction();
                                    }
                                    // A false bOneLineDevice marks the symbol as unlinked. The
                                    // model-pick path in the feeder branch reads this same flag on
                                    // picked elements.
                                    info.RemoveId("idOneLineDevice");
                                    info.SetBool("bOneLineDevice", false);
                                    info.SaveDuringTransaction();
                                    t.Commit();
                                }
                                // Assimilate merges the group's transactions into one undo entry
                                // named commandName.
                                tg.Assimilate();
                            }
                            return;
                        }
                        if (copyLink.SelectFromModel)
                        {
                            try
                            {
                                // Pressing Escape raises OperationCanceledException, and a pick
                                // that cannot run raises InvalidOperationException. Both end the
                                // command without changes.
                                Reference eqRef = uiApp.Selection.PickObject(ObjectType.Element, "Select instance in model to link to single-line diagram:");
                                idSel = eqRef.ElementId;
                                // Restores the drafting view that was active before the pick.
                                uiApp.ActiveView = currentView;
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                return;
                            }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                            {
                                return;
                            }
                        }
                        else
                        {
                            // Dialog-choice path: idSel is the element the dialog left in
                            // eqLinkData.ID. It may still be the original FIModel id, or null when
                            // there was no prior link.
                            idSel = eqLinkData.ID;
                        }
                    }
                    else
                        return;
                }
                // Nothing chosen ends the command. So does a choice that is not a family instance
                // or is no longer valid.
                if (idSel == null)
                    return;
                eqSel = dbApp.GetElement(idSel) as FamilyInstance;
                if (eqSel == null || !eqSel.IsValidObject)
                    return;

                // A model element may be drawn only once per drafting view. If a symbol for idSel
                // already exists here, the user is shown it and nothing changes.
                FamilyInstance originalDeviceSel = OneLineDiagram.DeviceFromModel(dbApp, idSel, currentView.Id);

                if (originalDeviceSel != null)
                {
                    DMUtil.HighlightDevice(uiApp, originalDeviceSel, eqSel.Name + " is already inserted in this drafting view. It cannot be inserted again.");
                    return;
                }

                // esSel0/esSel1 and fiSel0/fiSel1 describe the upstream side of FIModel, the
                // element fi was linked to until now. The esOld/fiOld variables below describe
                // eqSel, the newly chosen element. Index 0 is the first upstream circuit and index
                // 1 the second; either may be null.
                ElectricalSystem esSel0, esSel1;
                OneLineDiagram.FindUpstreamCircuits(FIModel, out esSel0, out esSel1);
                FamilyInstance fiSel0 = null, originalFiSel0 = null;
                if (esSel0 != null)
                {
                    // BaseEquipment is the panel feeding the circuit. originalFiSel0 is that
                    // panel's symbol in this view, and stays null when the panel is not drawn
                    // here.
                    fiSel0 = esSel0.BaseEquipment;
                    if (fiSel0 != null)
                        originalFiSel0 = OneLineDiagram.DeviceFromModel(fiSel0, currentView.Id);
                }
                FamilyInstance fiSel1 = null, originalFiSel1 = null;
                if (esSel1 != null)
                {
                    fiSel1 = esSel1.BaseEquipment;
                    if (fiSel1 != null)
                        originalFiSel1 = OneLineDiagram.DeviceFromModel(fiSel1, currentView.Id);
                }

                ElectricalSystem esOld0, esOld1;
                // These describe the upstream side of the new element. Their info records are read
                // once here, changed through ref parameters while feeders are relinked, and saved
                // together near the end of the transaction. Re-reading them in between would lose
                // those changes.
                OneLineDiagram.FindUpstreamCircuits(eqSel, out esOld0, out esOld1);
                FamilyInstance fiOld0 = null, originalFiOld0 = null;
                DMElementInfo fiOld0Info = null, feederUpstreamEqOld0Info = null, circuitOld0Info = null;
                if (esOld0 != null)
                {
                    fiOld0 = esOld0.BaseEquipment;
                    circuitOld0Info = ElementInfo.GetCircuitInfo(esOld0);
                    if (fiOld0 != null)
                    {
                        // originalFiOld0 is only set when fiOld0 is non-null. Later code that
                        // tests originalFiOld0 can therefore use fiOld0.Id without its own null
                        // check.
                        originalFiOld0 = OneLineDiagram.DeviceFromModel(fiOld0, currentView.Id);
                        fiOld0Info = ElementInfo.GetPanelOrFamilyInstanceInfo(fiOld0);
                        // feederUpstreamEqOld0Info exists only when the new upstream panel already
                        // has a symbol in this view. Otherwise it stays null, and
                        // FixUpstreamFeederLink receives null.
                        if (originalFiOld0 != null)
                            feederUpstreamEqOld0Info = ElementInfo.GetOneLineInstanceDeviceInfo(originalFiOld0);
                    }
                }
                FamilyInstance fiOld1 = null, originalFiOld1 = null;
                DMElementInfo fiOld1Info = null, feederUpstreamEqOld1Info = null, circuitOld1Info = null;
                if (esOld1 != null)
                {
                    fiOld1 = esOld1.BaseEquipment;
                    circuitOld1Info = ElementInfo.GetCircuitInfo(esOld1);
                    if (fiOld1 != null)
                    {
                        originalFiOld1 = OneLineDiagram.DeviceFromModel(fiOld1, currentView.Id);
                        fiOld1Info = ElementInfo.GetPanelOrFamilyInstanceInfo(fiOld1);
                        if (originalFiOld1 != null)
                            feederUpstreamEqOld1Info = ElementInfo.GetOneLineInstanceDeviceInfo(originalFiOld1);
                    }
                }

                // Relinking group: everything from here on undoes as a single step. The inner
                // transaction is committed and restarted around graphic updates and feeder
                // insertion, so those calls run with no transaction open but still inside the
                // group.
                using (TransactionGroup tg = new TransactionGroup(dbApp, commandName))
                {
                    tg.Start();
                    using (Transaction t = new Transaction(dbApp, commandName))
                    {
                        t.Start();

                        // Update single-line install device
                        if (FIModel != null)
                        {
                            // Moves fi from the old model element's OL_Device list to the new
                            // one's, and points idOneLineDevice at the new element, so both
                            // directions agree.
                            DMElementInfo fiDeviceOldInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(FIModel);
                            fiDeviceOldInfo.RemoveIdList("OL_Device", fi.Id);
                            fiDeviceOldInfo.SaveDuringTransaction();
                        }
                        info.SetId("idOneLineDevice", idSel);

                        DMElementInfo fiDeviceNewInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(eqSel);
                        fiDeviceNewInfo.SetIdList("OL_Device", fi.Id);

                        // Update existing feeder upstream connection
                        bool bTrySetFirstUpstream = false;
                        bool bTrySetSecondUpstream = false;
                        // Each feeder drawn into this symbol is detached from the circuits it was
                        // registered on and reattached to the matching upstream circuit of eqSel.
                        // The two flags record whether a first or second upstream feeder existed,
                        // which later decides which dialogs appear.
                        foreach (ElementId upFeederId in info.GetIdList("Link_FeederUpstream"))
                        {
                            FamilyInstance oneLineFeeder = dbApp.GetElement(upFeederId) as FamilyInstance;
                            if (oneLineFeeder == null)
                                continue;

                            DMElementInfo oneLineFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineFeeder);

                            // Pairs a key on the feeder record with the list name on the circuit
                            // that refers back to the feeder. Only ids that resolve to an
                            // ElectricalSystem are cleaned; other element types fail the as-cast
                            // and are skipped.
                            List<Tuple<string, string>> idMapping =
                                new List<Tuple<string, string>>
                                {
                                    new Tuple<string, string>("idCircuit", "OL_Feeder"),
                                    new Tuple<string, string>("idPanelUpstream", "OL_Circuit"),
                                    new Tuple<string, string>("idDeviceDownstream", "OL_Feeder")
                                };

                            foreach (Tuple<string, string> id in idMapping)
                            {
                                ElectricalSystem updateCircuit =
                                    dbApp.GetElement(oneLineFeederInfo.GetId(id.Item1)) as ElectricalSystem;

                                if (updateCircuit != null)
                                {
                                    DMElementInfo updateRecord = ElementInfo.GetCircuitInfo(updateCircuit);
                                    updateRecord.RemoveIdList(id.Item2, oneLineFeeder.Id);
                                    updateRecord.SaveDuringTransaction();
                                }
                            }

                            // An iConnectionNumber of 1 routes the feeder to eqSel's first
                            // upstream circuit; any other value routes it to the second. For
                            // example, a feeder with 2 is linked using fiOld1, esOld1 and their
                            // records, all of which may be null when eqSel has only one upstream
                            // circuit.
                            if (oneLineFeederInfo.GetInt("iConnectionNumber") == 1)
                            {
                                bTrySetFirstUpstream = true;
                                OneLineDiagram.LinkCircuitUpstream(
                                    fiOld0, oneLineFeeder, esOld0, ref oneLineFeederInfo, ref fiOld0Info, ref circuitOld0Info);
                            }
                            else
                            {
                                bTrySetSecondUpstream = true;
                                OneLineDiagram.LinkCircuitUpstream(
                                    fiOld1, oneLineFeeder, esOld1, ref oneLineFeederInfo, ref fiOld1Info, ref circuitOld1Info);
                            }
                            // The feeder now ends at eqSel, and eqSel's OL_Feeder list gains the
                            // feeder so the model element names it back.
                            oneLineFeederInfo.SetId("idDeviceDownstream", eqSel.Id);
                            fiDeviceNewInfo.SetIdList("OL_Feeder", upFeederId);

                            // Link_Upstream is read after LinkCircuitUpstream has run. The old
                            // upstream symbol, the new panel's symbol and that symbol's record are
                            // then handed to FixUpstreamFeederLink, which may update both records
                            // through ref.
                            FamilyInstance oneLineFeederUpstreamOld = dbApp.GetElement(oneLineFeederInfo.GetId("Link_Upstream")) as FamilyInstance;
                            FamilyInstance oneLineFeederUpstreamEqOld = null;

                            if (oneLineFeederInfo.GetInt("iConnectionNumber") == 1)
                            {
                                OneLineDiagram.FixUpstreamFeederLink(oneLineFeederUpstreamOld, originalFiOld0, ref feederUpstreamEqOld0Info, ref oneLineFeederInfo, upFeederId);
                                // fiOld0 is the new upstream panel in the model. It is passed as
                                // the upstream end when the feeder's graphics are redrawn.
                                oneLineFeederUpstreamEqOld = fiOld0;
                            }
                            else
                            {
                                OneLineDiagram.FixUpstreamFeederLink(oneLineFeederUpstreamOld, originalFiOld1, ref feederUpstreamEqOld1Info, ref oneLineFeederInfo, upFeederId);
                                oneLineFeederUpstreamEqOld = fiOld1;
                            }

                            // Saved and committed before the graphic updates, so those calls see
                            // the new links. The transaction is restarted for the next feeder and
                            // for the work after the loop.
                            oneLineFeederInfo.SaveDuringTransaction();
                            t.Commit();
                            OneLineDiagram.UpdateOCPFeederGraphic(ref oneLineFeeder, oneLineFeederUpstreamEqOld, eqSel, true);
                            OneLineDiagram.UpdateFeederIdFeederGraphic(ref oneLineFeeder, true);
                            t.Start();
                        }

                        // Downstream feeders hang from the old element, and one dialog covers all
                        // of them.
                        bool bOldDownstreamsExist = false;
                        if (info.GetIdList("Link_FeederDownstream").Count > 0)
                            bOldDownstreamsExist = true;

                        if (bOldDownstreamsExist)
                        {
                            // Result 1 keeps each downstream feeder but clears its Link_Upstream;
                            // any other result deletes it. Missing feeders are skipped either way.
                            int iDialogResult = DMUtil.DoTaskDialog("Downstream circuits from the selected equipment exist on the single-line diagram.",
                                "",
                                "Leave downstream circuits on single-line diagram",
                                "Erase downstream circuits from single-line diagram");

                            foreach (ElementId downstreamFeederId in info.GetIdList("Link_FeederDownstream"))
                            {
                                FamilyInstance oneLineFeeder = dbApp.GetElement(downstreamFeederId) as FamilyInstance;
                                if (oneLineFeeder != null)
                                {
                                    if (iDialogResult == 1)
                                    {
                                        DMElementInfo oneLineFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineFeeder);
                                        oneLineFeederInfo.RemoveId("Link_Upstream");
                                        oneLineFeederInfo.SaveDuringTransaction();
                                    }
                                    else
                                        dbApp.Delete(downstreamFeederId);
                                }
                            }
                        }
                        // Cleared in every case, so the list holds only the feeders found under
                        // eqSel below.
                        info.ClearIdList("Link_FeederDownstream");

                        //update downstream references
                        if (DistributionEquipment.IsPanel(eqSel))
                        {
                            MEPModel m = eqSel.MEPModel;
                            if (m != null)
                            {
                                foreach (ElectricalSystem es in m.GetAssignedElectricalSystems())
                                {
                                    DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(es);
                                    foreach (ElementId feederId in circuitInfo.GetIdList("OL_Feeder"))
                                    {
                                        FamilyInstance oneLineFeeder = dbApp.GetElement(feederId) as FamilyInstance;
                                        if (oneLineFeeder != null && oneLineFeeder.OwnerViewId == currentView.Id)
                                        {
                                            DMElementInfo oneLineFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineFeeder);
                                            oneLineFeederInfo.SetId("Link_Upstream", fi.Id);
                                            oneLineFeederInfo.SaveDuringTransaction();
                                            info.SetIdList("Link_FeederDownstream", oneLineFeeder.Id);
                                            OneLineDiagram.TransferData(es, oneLineFeeder, false);
                                        }
                                    }
                                }
                            }
                        }

                        // Saves the records filled in during the upstream loop. Each one is null
                        // when the related panel, symbol or circuit did not exist.
                        if (feederUpstreamEqOld0Info != null)
                            feederUpstreamEqOld0Info.SaveDuringTransaction();
                        if (fiOld0Info != null)
                            fiOld0Info.SaveDuringTransaction();
                        if (feederUpstreamEqOld1Info != null)
                            feederUpstreamEqOld1Info.SaveDuringTransaction();
                        if (fiOld1Info != null)
                            fiOld1Info.SaveDuringTransaction();

                        if (circuitOld0Info != null)
                            circuitOld0Info.SaveDuringTransaction();
                        if (circuitOld1Info != null)
                            circuitOld1Info.SaveDuringTransaction();

                        // info and the new element's record are saved last, after both the
                        // upstream loop and the downstream rebuild have written to them.
                        info.SaveDuringTransaction();
                        fiDeviceNewInfo.SaveDuringTransaction();

                        // Copies data from the newly linked model element onto the symbol once all
                        // links are stored.
                        OneLineDiagram.TransferData(eqSel, fi, true);

                        // fiSelAll holds the feeders into the old element and eqSelAll those into
                        // the new one. Their sizes decide which questions are asked about the
                        // upstream feeders already drawn.
                        List<ElectricalSystem> fiSelAll = DistributionEquipment.FindFeeders(FIModel);
                        List<ElectricalSystem> eqSelAll = DistributionEquipment.FindFeeders(eqSel);
                        bool bInsertOriginalSel0Feeders = false;
                        bool bInsertOriginalSel1Feeders = false;
                        // The new element has no feeder but the old one had, so the drawn upstream
                        // feeders lead nowhere. Result 2 deletes every feeder still listed in
                        // Link_FeederUpstream; otherwise they stay. When both counts are zero, the
                        // else branch runs instead.
                        if (eqSelAll.Count == 0 && fiSelAll.Count > 0)
                        {
                            if (bTrySetFirstUpstream == true)
                            {
                                int iTaskResult = DMUtil.DoTaskDialog("Feeder exists on the single-line diagram to the selected equipment.",
                                    "The new equipment is not connected to anything.",
                                    "Leave feeder on single-line diagram",
                                    "Erase feeder from single-line diagram");

                                if (iTaskResult == 2)
                                {
                                    foreach (ElementId upFeederId in info.GetIdList("Link_FeederUpstream"))
                                    {
                                        FamilyInstance oneLineFeeder = dbApp.GetElement(upFeederId) as FamilyInstance;
                                        if (oneLineFeeder != null)
                                        {
                                            dbApp.Delete(upFeederId);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (bTrySetFirstUpstream == true)
                            {
                                // First upstream feeder. Example: the symbol had a feeder from
                                // panel A (fiSel0), and eqSel is fed from panel B (fiOld0), which
                                // is drawn here. A differs from B, so choosing Redraw flags the
                                // feeder for replacement from B's symbol. If A and B are the same
                                // element, nothing is asked and the feeder stays.
                                if (originalFiOld0 != null)
                                {
                                    // Determine if old feeder link was the same upstream

                                    if (fiSel0 != null && fiSel0.Id != fiOld0.Id)
                                    {
                                        int iTaskResult = DMUtil.DoTaskDialog("Feeder to the selected equipment exists on the single-line diagram.",
                                            "The new equipment is connected to a different piece of equipment than the old equipment.",
                                            "Leave feeder in current location",
                                            "Redraw feeder");

                                        if (iTaskResult == 2)
                                        {
                                            bInsertOriginalSel0Feeders = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // The new upstream panel has no symbol in this view. Erase
                                    // sets the same flag, but because originalFiOld0 is null the
                                    // feeder is only deleted, never redrawn.
                                    int iTaskResult = DMUtil.DoTaskDialog("Feeder to the selected equipment exists on the single-line diagram.",
                                        "The upstream equipment for the new equipment does not exist on the single-line diagram.",
                                        "Leave feeder in current location",
                                        "Erase feeder");

                                    if (iTaskResult == 2)
                                    {
                                        bInsertOriginalSel0Feeders = true;
                                    }
                                }
                            }
                            else
                            {
                                // No first upstream feeder was drawn, but eqSel has upstream
                                // equipment. The flag is set without asking, so a feeder is drawn
                                // when that equipment has a symbol in this view.
                                if (fiOld0 != null)
                                {
                                    bInsertOriginalSel0Feeders = true;
                                }
                            }

                            // The same rules apply to the second upstream feeder, but only when
                            // eqSel has exactly two feeder circuits.
                            if (eqSelAll.Count == 2)
                            {
                                if (bTrySetSecondUpstream == true)
                                {
                                    if (originalFiOld1 != null)
                                    {
                                        if (fiSel1 != null && fiSel1.Id != fiOld1.Id)
                                        {
                                            int iTaskResult = DMUtil.DoTaskDialog("Feeder to the selected equipment exists on the single-line diagram.",
                                                "The new equipment is connected to a different piece of equipment than the old equipment on feeder 2.",
                                                "Leave feeder 2 in current location",
                                                "Redraw feeder 2");

                                            if (iTaskResult == 2)
                                            {
                                                bInsertOriginalSel1Feeders = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        int iTaskResult = DMUtil.DoTaskDialog("Feeder to the selected equipment exists on the single-line diagram.",
                                            "The upstream equipment on feeder 2 for the new equipment does not exist on the single-line diagram.",
                                            "Leave feeder 2 in current location",
                                            "Erase feeder 2");

                                        if (iTaskResult == 2)
                                        {
                                            bInsertOriginalSel1Feeders = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // No second feeder was drawn, but eqSel has a second upstream
                                    // panel, so one is flagged for drawing without asking.
                                    if (fiOld1 != null)
                                    {
                                        bInsertOriginalSel1Feeders = true;
                                    }
                                }
                            }
                            else
                            {
                                if (bTrySetSecondUpstream == true)
                                {
                                    // eqSel has fewer than two feeders, yet a second feeder was
                                    // drawn. Result 2 deletes only the feeders whose
                                    // iConnectionNumber is 2.
                                    int iTaskResult = DMUtil.DoTaskDialog("Feeder 2 exists on the single-line diagram to the equipment.\nThe new equipment does not have a second upstream connection.",
                                        "",
                                        "Leave feeder 2 on single-line diagram",
                                        "Erase feeder 2 from single-line diagram");

                                    if (iTaskResult == 2)
                                    {
                                        foreach (ElementId upFeederId in info.GetIdList("Link_FeederUpstream"))
                                        {
                                            FamilyInstance oneLineFeeder = dbApp.GetElement(upFeederId) as FamilyInstance;
                                            if (oneLineFeeder != null)
                                            {
                                                DMElementInfo oneLineFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineFeeder);
                                                if (oneLineFeederInfo.GetInt("iConnectionNumber") == 2)
                                                    dbApp.Delete(upFeederId);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Replaces the first feeder. Every listed feeder with iConnectionNumber 1
                        // is deleted. Then, when the new upstream panel has a symbol here and
                        // eqSel has a feeder circuit, a new feeder from that symbol to fi is
                        // inserted for eqSelAll[0].
                        if (bInsertOriginalSel0Feeders)
                        {
                            foreach (ElementId upFeederId in info.GetIdList("Link_FeederUpstream"))
                            {
                                FamilyInstance oneLineFeeder = dbApp.GetElement(upFeederId) as FamilyInstance;
                                if (oneLineFeeder != null)
                                {
                                    DMElementInfo oneLineFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineFeeder);
                                    if (oneLineFeederInfo.GetInt("iConnectionNumber") == 1)
                                        dbApp.Delete(upFeederId);
                                }
                            }
                            if (originalFiOld0 != null)
                            {
                                if (eqSelAll.Count > 0)
                                {
                                    // Committed first and restarted after, so InsertFeeder runs
                                    // outside the transaction but inside the group.
                                    t.Commit();
                                    OneLineDiagram.InsertFeeder(
                                        originalFiOld0, fi, false, eqSelAll[0], false, false, false, currentView);
                                    t.Start();
                                }
                            }
                        }

                        // Same steps for the second feeder, using eqSelAll[1], which exists only
                        // when the count is above one.
                        if (bInsertOriginalSel1Feeders)
                        {
                            foreach (ElementId upFeederId in info.GetIdList("Link_FeederUpstream"))
                            {
                                FamilyInstance oneLineFeeder = dbApp.GetElement(upFeederId) as FamilyInstance;
                                if (oneLineFeeder != null)
                                {
                                    DMElementInfo oneLineFeederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineFeeder);
                                    if (oneLineFeederInfo.GetInt("iConnectionNumber") == 2)
                                        dbApp.Delete(upFeederId);
                                }
                            }
                            if (originalFiOld1 != null)
                            {
                                if (eqSelAll.Count > 1)
                                {
                                    t.Commit();
                                    OneLineDiagram.InsertFeeder(
                                        originalFiOld1, fi, false, eqSelAll[1], false, false, false, currentView);
                                    t.Start();
                                }
                            }
                        }

                        // Final commit; Assimilate then turns the whole group into one undo entry.
                        t.Commit();
                    }
                    tg.Assimilate();
                }
            }
            if (oneLineDevice != null)
            {
                // Feeder branch: info is the feeder symbol's record. Its idPanelUpstream and
                // idCircuit seed the dialog with the panel and circuit the feeder is currently
                // linked to.
                DMElementInfo info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineDevice);

                // dm and cm are handed to the view model and read again after the dialog closes.
                // dm.ID supplies the panel when no model pick is made, and cm.Circuit supplies the
                // circuit to link.
                CopyLinkModel dm = new CopyLinkModel(dbApp);
                ElementId eid = info.GetId("idPanelUpstream");
                FamilyInstance fipanel = dbApp.GetElement(eid) as FamilyInstance;

                InsertCircuitModel cm = new InsertCircuitModel(fipanel);
                ElementId esid = info.GetId("idCircuit");

                ElectricalSystem sys = dbApp.GetElement(esid) as ElectricalSystem;
                cm.Circuit = sys;
                ChangeFeederLinkViewModel changeLink = null;
                ChangeFeederLink changeLinkDialog = null;
                // The caches are disposed before ShowDialog. Unlike the equipment branch, they
                // cover only building the view model and window.
                using (new DistributionEquipment.Caches(true))
                using (new ElementInfo.FamilyInfoCache())
                {
                    changeLink = new ChangeFeederLinkViewModel(dbApp);
                    changeLink.Init(dm, cm);
                    changeLink.IsRemoveLinkVisible = true;
                    changeLinkDialog = new ChangeFeederLink(changeLink);
                }
                if (changeLinkDialog == null)
                    return;
                if (changeLinkDialog.ShowDialog() == true)
                {
                    // RemoveFeederLinks handles the remove case on its own, and the command ends.
                    if (changeLinkDialog.RemoveLink)
                    {
                        RemoveFeederLinks(oneLineDevice);
                        return;
                    }
                    FamilyInstance panel = null;
                    FamilyInstance device = null;
                    DMElementInfo panelInfo = null;
                    DMElementInfo deviceInfo = null;
                    if (changeLinkDialog.SelectFromModel)
                    {
                        try
                        {
                            Reference feederPanelRef = uiApp.Selection.PickObject(ObjectType.Element, "Select distribution equipment with circuit to link to:");
                            ElementId id = feederPanelRef.ElementId;
                            uiApp.ActiveView = currentView;
                            Element E2 = uiApp.Document.GetElement(id);
                            // The picked element is converted to a family instance first. A pick
                            // with no valid family instance ends the command.
                            FamilyInstance f2 = DMUtil.GetFamilyInstanceFromElement(E2);
                            if (f2 == null || !f2.IsValidObject)
                                return;
                            DMElementInfo info2 = ElementInfo.GetElementInfoReadOnly(f2);
                            // A picked symbol carrying bOneLineDevice is resolved to its linked
                            // model element, which must be a panel. That panel becomes the new
                            // upstream end, and the picked symbol becomes its diagram device. A
                            // picked model panel is used directly, with its symbol in this view,
                            // if any, as the device. Anything else ends the command.
                            if (info2.GetBool("bOneLineDevice"))
                            {
                                FamilyInstance f1 = dbApp.GetElement(info2.GetId("idOneLineDevice")) as FamilyInstance;
                                if (f1 == null || !f1.IsValidObject)
                                    return;
                                if (!DistributionEquipment.IsPanel(f1))
                                    return;
                                panel = f1;
                                device = f2;
                            }
                            else
                            {
                                if (DistributionEquipment.IsPanel(f2))
                                {
                                    panel = f2;
                                    device = OneLineDiagram.DeviceFromModel(f2, currentView.Id);
                                }
                                else
                                    return;
                            }
                            if (panel == null || !panel.IsValidObject)
                                return;
                            panelInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(panel);
                            if (device != null)
                                deviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(device);

                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            return;
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                        {
                            return;
                        }
                    }
                    // Dialog-choice path: the panel comes from dm.ID, and its symbol in this view,
                    // which may be null, becomes the device.
                    if (!changeLinkDialog.SelectFromModel)
                    {
                        panel = dbApp.GetElement(dm.ID) as FamilyInstance;
                        if (panel == null || !panel.IsValidObject)
                            return;
                        device = OneLineDiagram.DeviceFromModel(panel, currentView.Id);
                    }

                    if (panel == null || !panel.IsValidObject)
                        return;

                    if (cm.Circuit == null || !cm.Circuit.IsValidObject)
                        return;

                    // Records are read again here for either path, replacing the model-pick path's
                    // earlier reads.
                    panelInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(panel);
                    if (device != null)
                        deviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(device);

                    ElectricalSystem feedesr = cm.Circuit;
                    DMElementInfo circuitinfo = ElementInfo.GetCircuitInfo(feedesr);

                    // A circuit may have only one feeder symbol per drafting view. Existing ones
                    // are highlighted and nothing changes.
                    List<FamilyInstance> existingfeeders = OneLineDiagram.FeederFromCircuit(feedesr, currentView.Id);

                    if (existingfeeders.Count > 0)
                    {
                        DMUtil.HighlightDevice(uiApp, existingfeeders, "Selected circuit is already inserted in this drafting view. It cannot be inserted again.");
                        return;
                    }

                    using (TransactionGroup tg = new TransactionGroup(dbApp, commandName))
                    {
                        tg.Start();
                        FamilyInstance elem;
                        // elem is the downstream end of the circuit. For a feeder circuit,
                        // IsFeeder supplies it and the panel's parameters are refreshed. Otherwise
                        // the first non-panel family instance among the circuit's elements is
                        // used, or elem keeps what IsFeeder returned, and the circuit is
                        // refreshed. Each refresh commits its own transaction inside the group.
                        if (Circuit.IsFeeder(feedesr, out elem))
                        {
                            using (Transaction t = new Transaction(dbApp, "trans"))
                            {
                                t.Start();
                                DistributionEquipment.UpdatePanelParameters(elem);
                                t.Commit();
                            }
                        }
                        else
                        {
                            foreach (Element E in Circuit.ElectricalSystem_Elements(feedesr))
                            {
                                FamilyInstance f1 = E as FamilyInstance;
                                if (f1 != null)
                                {
                                    if (!DistributionEquipment.IsPanel(f1))
                                    {
                                        elem = f1;
                                        break;
                                    }
                                }
                            }
                            using (Transaction t = new Transaction(dbApp, "trans"))
                            {
                                t.Start();
                                DistributionEquipment.UpdateCircuit(feedesr);
                                t.Commit();
                            }
                        }
                        using (Transaction t = new Transaction(dbApp, commandName))
                        {
                            t.Start();

                            // Link_Feeder lists other feeder symbols tied to this one, and the
                            // selected feeder is appended so the same relinking runs on all of
                            // them. oneLineDevice and info are reassigned on each pass, so after
                            // the loop they refer to the last feeder handled.
                            List<ElementId> LinkFeeders = info.GetIdList("Link_Feeder");

                            LinkFeeders.Add(oneLineDevice.Id);

                            foreach (ElementId linkFeederId in LinkFeeders)
                            {
                                oneLineDevice = dbApp.GetElement(linkFeederId) as FamilyInstance;
                                if (oneLineDevice != null)
                                {
                                    info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(oneLineDevice);

                                    // Unregisters this feeder from each circuit its record names,
                                    // using the same key-to-list pairs as the equipment branch.
                                    List<Tuple<string, string>> idMapping =
                                        new List<Tuple<string, string>>
                                        {
                                            new Tuple<string, string>("idCircuit", "OL_Feeder"),
                                            new Tuple<string, string>("idPanelUpstream", "OL_Circuit"),
                                            new Tuple<string, string>("idDeviceDownstream", "OL_Feeder")
                                        };

                                    foreach (Tuple<string, string> id in idMapping)
                                    {
                                        ElectricalSystem updateCircuit =
                                            dbApp.GetElement(info.GetId(id.Item1)) as ElectricalSystem;

                                        if (updateCircuit != null)
                                        {
                                            DMElementInfo updateRecord = ElementInfo.GetCircuitInfo(updateCircuit);
                                            updateRecord.RemoveIdList(id.Item2, oneLineDevice.Id);
                                            updateRecord.SaveDuringTransaction();
                                        }
                                    }

                                    // Links the feeder to the chosen panel and circuit, updating
                                    // the feeder, panel and circuit records through ref. panelInfo
                                    // and circuitinfo are shared across passes and saved once
                                    // after the loop.
                                    OneLineDiagram.LinkCircuitUpstream(panel, oneLineDevice, feedesr, ref info, ref panelInfo, ref circuitinfo);

                                    // idDeviceDownstream is only overwritten when a downstream
                                    // instance was found.
                                    if (elem != null)
                                        info.SetId("idDeviceDownstream", elem.Id);

                                    FamilyInstance oneLineFeederUpstreamOld = dbApp.GetElement(info.GetId("Link_Upstream")) as FamilyInstance;

                                    // Reconciles the old upstream symbol with device, the chosen
                                    // panel's symbol. Its record, deviceInfo, is null when the
                                    // panel is not drawn here.
                                    OneLineDiagram.FixUpstreamFeederLink(oneLineFeederUpstreamOld, device, ref deviceInfo, ref info, linkFeederId);

                                    info.SaveDuringTransaction();
                                    // Committed before the graphic updates, which take the feeder
                                    // by ref and run with no transaction open. The transaction
                                    // restarts for the next feeder and for the saves after the
                                    // loop.
                                    t.Commit();
                                    OneLineDiagram.UpdateOCPFeederGraphic(ref oneLineDevice, panel, elem, true);
                                    OneLineDiagram.UpdateFeederIdFeederGraphic(ref oneLineDevice, true);

                                    t.Start();
                                }
                            }
                            // The shared records are saved once after every feeder is relinked.
                            // deviceInfo is null when the chosen panel has no symbol in this view.
                            if (deviceInfo != null)
                                deviceInfo.SaveDuringTransaction();
                            circuitinfo.SaveDuringTransaction();
                            panelInfo.SaveDuringTransaction();
                            t.Commit();
                        }
                        tg.Assimilate();
                    }
                }
            }
        }

        #region Dummy or unused or third-party functions
        /// <summary>
        /// Returns null and reports "not inserted" for any input. bDisplayError keeps whatever
        /// value the caller passed in.
        /// </summary>
        public static FamilyInstance InsertEndOfLineGraphicImpl(ElectricalSystem circuit, XYZ pInsertion, View viewOneLine, out bool alreadyInserted, ref bool bDisplayError)
        {
            alreadyInserted = false;
            return null;
        }
        /// <summary>
        /// Both out strings are assigned empty values for any circuit.
        /// </summary>
        public static void GetEndOfLineGraphicType(ElectricalSystem es,
            out string sResistorGraphic, out string sResistorType)
        {
            sResistorGraphic = "";
            sResistorType = "";
        }

        /// <summary>
        /// Returns true for any instance, including null.
        /// </summary>
        public static bool DisplayDeviceOnRiserImpl(FamilyInstance fi)
        {
            return true;
        }
        #endregion
    }
}
