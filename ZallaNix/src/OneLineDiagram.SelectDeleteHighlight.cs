/*
 * Links, selects, deletes and highlights the family instances that make up a single-line diagram
 * in a drafting view, and ties each of them to a model element through info records read and
 * written with ElementInfo. Connecting a branch-circuit segment writes ids in both directions. The
 * segment records its circuit, its upstream and downstream diagram devices and their model
 * counterparts, and each of those records appends the segment id to a list. The selection helpers
 * share one loop: prompt for a pick, classify it by the flags stored on it, and allow one more
 * pick when the picker reports that the last pick can be undone. Delete and Highlight call those
 * helpers, then follow the stored id lists to reach the linked diagram and model elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using ZallaNix.Utilities.Shared;

namespace ZallaNix
{
    /// <summary>
    /// The 1-Line Diagram is a CAD-style representation of elements in the model that resides in its own view.
    /// </summary>
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Connects branch circuit elements in the 1-Line Diagram when they are created or modified. Updates the connected devices and the circuit model that the branch circuit is based on.
        /// </summary>
        /// <param name="fiBranchCircuitSegmentOneLine">The branch circuit element in the 1-Line Diagram.</param>
        /// <param name="fiUpstreamDeviceOneLine">The input device where the branch circuit begins; can be null if this is left blank.</param>
        /// <param name="fiDownstreamDeviceOneLine">The output device where the branch circuit ends.</param>
        /// <param name="branchCircuitModel">The circuit model that the branch circuit is based on.</param>
        /// <param name="viewOneLine">The 1-Line Diagram view.</param>
        public static void InitializeBranchCircuitLine(FamilyInstance fiBranchCircuitSegmentOneLine, FamilyInstance fiUpstreamDeviceOneLine, FamilyInstance fiDownstreamDeviceOneLine, ElectricalSystem branchCircuitModel, View viewOneLine)
        {
            // Only when a view is supplied is the segment moved to the back of that view's draw
            // order, so other detail elements in the view draw over it.
            if (viewOneLine != null)
                DetailElementOrderUtils.SendToBack(fiBranchCircuitSegmentOneLine.Document, viewOneLine, fiBranchCircuitSegmentOneLine.Id);

            // The segment's own record gathers every link set below and is saved once at the end;
            // the branch-circuit flag is what the selection helpers test to classify the element
            // as a branch circuit.
            DMElementInfo dmInstanceInfoBranchCircuit = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiBranchCircuitSegmentOneLine);
            dmInstanceInfoBranchCircuit.SetBool("bOneLineBranchCircuit", true);

            if (branchCircuitModel != null)
            {
                // With a circuit, the segment stores the circuit id and treats the circuit's base
                // equipment as its upstream panel.
                dmInstanceInfoBranchCircuit.SetId("idCircuit", branchCircuitModel.Id);
                if (branchCircuitModel.BaseEquipment != null)
                {
                    dmInstanceInfoBranchCircuit.SetId("idPanelUpstream", branchCircuitModel.BaseEquipment.Id);

                    // The panel's record gets the segment id added to its "OL_BranchCircuit" list,
                    // so the panel can find the segments drawn for it; that record is saved here
                    // because it is separate from the segment's own.
                    DMElementInfo dmElementInfo3 = ElementInfo.GetPanelOrFamilyInstanceInfo(branchCircuitModel.BaseEquipment);
                    dmElementInfo3.SetIdList("OL_BranchCircuit", fiBranchCircuitSegmentOneLine.Id);
                    dmElementInfo3.SaveDuringTransaction();
                }
                else
                {
                    // With no base equipment the upstream panel id is set to null, so a panel id
                    // left from an earlier connection of this segment does not remain.
                    dmInstanceInfoBranchCircuit.SetId("idPanelUpstream", null);
                }
            }
            if (fiDownstreamDeviceOneLine != null)
            {
                // The downstream link is two-way: the segment names the diagram device under
                // "Link_Downstream", and the device lists the segment under
                // "Link_BranchCircuitUpstream", since for that device the segment arrives from
                // upstream.
                dmInstanceInfoBranchCircuit.SetId("Link_Downstream", fiDownstreamDeviceOneLine.Id);

                DMElementInfo dmInstanceInfoDeviceOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamDeviceOneLine);
                dmInstanceInfoDeviceOneLine.SetIdList("Link_BranchCircuitUpstream", fiBranchCircuitSegmentOneLine.Id);
                dmInstanceInfoDeviceOneLine.SaveDuringTransaction();

                // When the diagram device maps to a model element, the segment also stores that
                // model id and the model element lists the segment; a device with no model
                // counterpart keeps only the diagram-level links.
                FamilyInstance fiDownstreamModel = DeviceModelFromOneLine(fiDownstreamDeviceOneLine);
                if (fiDownstreamModel != null)
                {
                    dmInstanceInfoBranchCircuit.SetId("idDeviceDownstream", fiDownstreamModel.Id);

                    DMElementInfo dmElementInfo3 = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDownstreamModel);

                    dmElementInfo3.SetIdList("OL_BranchCircuit", fiBranchCircuitSegmentOneLine.Id);
                    dmElementInfo3.SaveDuringTransaction();
                }
            }
            if (fiUpstreamDeviceOneLine != null)
            {
                // Mirror of the downstream block: the upstream device lists the segment under
                // "Link_BranchCircuitDownstream", because the segment leaves that device going
                // downstream.
                dmInstanceInfoBranchCircuit.SetId("Link_Upstream", fiUpstreamDeviceOneLine.Id);

                DMElementInfo dmDeviceElementInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiUpstreamDeviceOneLine);
                dmDeviceElementInfo.SetIdList("Link_BranchCircuitDownstream", fiBranchCircuitSegmentOneLine.Id);
                dmDeviceElementInfo.SaveDuringTransaction();

                FamilyInstance fiUpstreamModel = DeviceModelFromOneLine(fiUpstreamDeviceOneLine);
                if (fiUpstreamModel != null)
                {
                    dmInstanceInfoBranchCircuit.SetId("idDeviceUpstream", fiUpstreamModel.Id);

                    DMElementInfo dmElementInfo3 = ElementInfo.GetPanelOrFamilyInstanceInfo(fiUpstreamModel);
                    dmElementInfo3.SetIdList("OL_BranchCircuit", fiBranchCircuitSegmentOneLine.Id);
                    dmElementInfo3.SaveDuringTransaction();
                }
            }
            if (branchCircuitModel != null)
            {
                // The circuit id is stored a second time under "Link_Circuit", next to "idCircuit"
                // set earlier, and TransferData is given the circuit and the segment.
                dmInstanceInfoBranchCircuit.SetId("Link_Circuit", branchCircuitModel.Id);
                TransferData(branchCircuitModel, fiBranchCircuitSegmentOneLine, false);

                // Listing the segment in the circuit's "OL_BranchCircuit" list is what lets Delete
                // find and remove every segment of a circuit when that circuit is deleted.
                DMElementInfo dmCircuitInfo = ElementInfo.GetCircuitInfo(branchCircuitModel);
                dmCircuitInfo.SetIdList("OL_BranchCircuit", fiBranchCircuitSegmentOneLine.Id);
                dmCircuitInfo.SaveDuringTransaction();
            }
            // Saved last so the segment record holds every id set above; the other records already
            // saved in this method refer to this segment by id.
            dmInstanceInfoBranchCircuit.SaveDuringTransaction();
        }

        /// <summary>
        /// Removes the circuit connection data between the 1-Line Diagram element and any elements connected to it.
        /// </summary>
        /// <param name="fi">The element in the 1-Line Diagram.</param>
        public static void DisconnectLine(FamilyInstance fi)
        {
            // Reads the ids stored on the diagram element and takes its id out of lists on the
            // circuit, on the circuit's base equipment and on the downstream model device; only
            // those model-side lists change, and the element's own record is left as it is.
            DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);

            // When the stored id does not resolve to an ElectricalSystem, the as-cast gives null
            // and the whole circuit part is skipped.
            ElectricalSystem conduitRun = fi.Document.GetElement(dmInstanceInfo.GetId("idCircuit")) as ElectricalSystem;
            if (conduitRun != null)
            {
                if (conduitRun.BaseEquipment != null)
                {
                    // The base equipment is fetched again by id as a FamilyInstance so it can be
                    // passed to GetPanelOrFamilyInstanceInfo; the id is removed from its
                    // "OL_Circuit" list.
                    FamilyInstance fiUpstreamModel = fi.Document.GetElement(conduitRun.BaseEquipment.Id) as FamilyInstance;
                    if (fiUpstreamModel != null)
                    {
                        DMElementInfo dmElementInfo3 = ElementInfo.GetPanelOrFamilyInstanceInfo(fiUpstreamModel);

                        dmElementInfo3.RemoveIdList("OL_Circuit", fi.Id);
                        dmElementInfo3.SaveDuringTransaction();
                    }
                }

                DMElementInfo dmCircuitInfo = ElementInfo.GetCircuitInfo(conduitRun);
                // On the circuit record the element id is removed from the "OL_Feeder" list.
                dmCircuitInfo.RemoveIdList("OL_Feeder", fi.Id);
                dmCircuitInfo.SaveDuringTransaction();
            }

            // The downstream model device is handled apart from the circuit, so an element with no
            // resolvable circuit is still removed from its device's "OL_Feeder" list.
            FamilyInstance fiDownstreamModel = fi.Document.GetElement(dmInstanceInfo.GetId("idDeviceDownstream")) as FamilyInstance;
            if (fiDownstreamModel != null)
            {
                DMElementInfo dmElementInfo3 = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDownstreamModel);

                dmElementInfo3.RemoveIdList("OL_Feeder", fi.Id);
                dmElementInfo3.SaveDuringTransaction();
            }
        }

        /// <summary>
        /// Allows a user to select (multiple) devices and/or circuit elements in the 1-Line Diagram.
        /// </summary>
        /// <param name="sPrompt">The text that is displayed during selection.</param>
        /// <param name="uidoc">The current Revit document.</param>
        /// <param name="fiDeviceList">The output list of device instances that were selected.</param>
        /// <param name="fiFeederList">The output list of feeder instances that were selected.</param>
        /// <param name="fiBranchCircuitList">The output list of branch circuit instances that were selected.</param>
        /// <returns>True if any device or circuit is selected, otherwise false.</returns>
        public static bool SelectOneLineElements(string sPrompt, UIDocument uidoc, out List<FamilyInstance> fiDeviceList, out List<FamilyInstance> fiFeederList, out List<FamilyInstance> fiBranchCircuitList)
        {
            Document dc = uidoc.Document;

            // All three output lists are created before any early return, so a caller receives
            // empty lists rather than null when the method returns false.
            fiDeviceList = new List<FamilyInstance>();
            fiFeederList = new List<FamilyInstance>();
            fiBranchCircuitList = new List<FamilyInstance>();

            // Outside what DMUtil.IsDraftingView accepts, nothing is prompted and the method
            // returns false with the empty lists.
            if (!DMUtil.IsDraftingView(dc)) return false;

            // first is true on the first prompt; if nothing picked is a diagram element and the
            // picker reports that the last pick can be undone, the loop prompts once more with
            // first false, so at most two prompts are shown before the error message.
            bool first = true;
            while (true)
            {
                List<FamilyInstance> fiDevices = DMUtil.SelectFamilyInstances(sPrompt, uidoc, first, out bool bCanUnselectLast);
                // A cancelled or empty pick, or any instance that is no longer valid, ends with
                // false and no message.
                if (fiDevices == null || fiDevices.Count == 0 || !fiDevices.All(x => x.IsValidObject)) return false;

                // One element can carry more than one flag and then lands in more than one list;
                // elements with no flag are dropped without notice as long as another picked
                // element was classified, e.g. picking a diagram device plus an unrelated detail
                // returns true with one device.
                foreach (FamilyInstance fi in fiDevices)
                {
                    DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                    if (dmInstanceInfo.GetBool("bOneLineDevice")) fiDeviceList.Add(fi);
                    if (dmInstanceInfo.GetBool("bOneLineFeeder")) fiFeederList.Add(fi);
                    if (dmInstanceInfo.GetBool("bOneLineBranchCircuit")) fiBranchCircuitList.Add(fi);
                }
                if (fiDeviceList.Count > 0 || fiFeederList.Count > 0 || fiBranchCircuitList.Count > 0) return true;
                else if (bCanUnselectLast && first)
                {
                    first = false;
                    continue;
                }
                else break;
            }
            // Reached when no picked element was classified and either the retry was not offered
            // or the second pick also failed.
            DMUtil.MessageBox("Selected element is not a " + ViewLabelName + " diagram element.");
            return false;
        }

        /// <summary>
        /// Allows a user to select a device or circuit element in the 1-Line Diagram.
        /// </summary>
        /// <param name="sPrompt">The text that is displayed during selection.</param>
        /// <param name="uidoc">The current Revit document.</param>
        /// <param name="fiDevice">The output device instance that is selected.</param>
        /// <param name="fiFeeder">The output feeder instance that is selected.</param>
        /// <returns>True if a device or circuit is selected, otherwise false.</returns>
        public static bool SelectOneLineElement(string sPrompt, UIDocument uidoc, out FamilyInstance fiDevice, out FamilyInstance fiFeeder)
        {
            FamilyInstance fiBranchCircuit;
            // Delegates to the five-output overload; since that overload sets at most one output,
            // a picked branch circuit leaves fiDevice and fiFeeder null and this overload returns
            // false without any message.
            bool b = SelectOneLineElement(sPrompt, uidoc, out fiDevice, out fiFeeder, out fiBranchCircuit);
            if (fiBranchCircuit != null) return false;
            return b;
        }

        /// <summary>
        /// Allows a user to select a device or circuit element in the 1-Line Diagram.
        /// </summary>
        /// <param name="sPrompt">The text that is displayed during selection.</param>
        /// <param name="uidoc">The current Revit document.</param>
        /// <param name="fiDevice">The output device instance that is selected.</param>
        /// <param name="fiFeeder">The output feeder instance that is selected.</param>
        /// <param name="fiBranchcircuit">The output branch circuit instance that is selected.</param>
        /// <returns>True if a device or circuit is selected, otherwise false.</returns>
        public static bool SelectOneLineElement(string sPrompt, UIDocument uidoc, out FamilyInstance fiDevice, out FamilyInstance fiFeeder, out FamilyInstance fiBranchcircuit)
        {
            Document dc = uidoc.Document;

            // All outputs are nulled first so each return path leaves only the matched output
            // non-null.
            fiDevice = null;
            fiFeeder = null;          
            fiBranchcircuit = null;

            if (!DMUtil.IsDraftingView(dc)) return false;

            bool first = true;
            while (true)
            {
                // Same two-prompt retry loop as SelectOneLineElements, but for a single pick.
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, first, out bool bCanUnselectLast);
                // A cancelled pick or an invalid instance ends with false and no message.
                if (fi == null || !fi.IsValidObject) return false;

                DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                // Flags are tested in the order device, feeder, branch circuit and the first one
                // set wins, so an element flagged both as device and feeder is reported only as a
                // device.
                if (dmInstanceInfo.GetBool("bOneLineDevice"))
                {
                    fiDevice = fi;
                    return true;
                }
                dmInstanceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                if (dmInstanceInfo.GetBool("bOneLineFeeder"))
                {
                    fiFeeder = fi;
                    return true;
                }
                if (dmInstanceInfo.GetBool("bOneLineBranchCircuit"))
                {
                    fiBranchcircuit = fi;
                    return true;
                }
                else if (bCanUnselectLast && first)
                {
                    first = false;
                    continue;
                }
                else break;
            }
            DMUtil.MessageBox("Selected element is not a " + ViewLabelName + " diagram element.");
            return false;
        }

        /// <summary>
        /// Allows a user to select a device element in the 1-Line Diagram.
        /// </summary>
        /// <param name="sPrompt">The text that is displayed during selection.</param>
        /// <param name="uidoc">The current Revit document.</param>
        /// <param name="fiDevice">The output device instance that is selected.</param>
        /// <param name="customError">Optional custom error message.</param>
        /// <returns>True if a device is selected, otherwise false.</returns>
        public static bool SelectOneLineDevice(string sPrompt, UIDocument uidoc, out FamilyInstance fiDevice, string customError = null)
        {
            Document dc = uidoc.Document;

            fiDevice = null;

            if (!DMUtil.IsDraftingView(dc)) return false;

            bool first = true;
            while (true)
            {
                // Only the device flag is accepted here; feeders and branch circuits count as
                // wrong picks and lead to the retry or the message.
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, first, out bool bCanUnselectLast);
                if (fi == null || !fi.IsValidObject) return false;
                DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                if (dmInstanceInfo.GetBool("bOneLineDevice"))
                {
                    fiDevice = fi;
                    return true;
                }
                else if (bCanUnselectLast && first)
                {
                    first = false;
                    continue;
                }
                else break;
            }
            // The null-coalescing operator binds looser than string concatenation, so the message
            // is either customError as given or the whole default sentence built with
            // ViewLabelName.
            DMUtil.MessageBox(customError ?? "Selected element is not a " + ViewLabelName + " diagram device.");
            return false;
        }

        /// <summary>
        /// Allows a user to select a panel in the 1-Line Diagram.
        /// </summary>
        /// <param name="sPrompt">The text that is displayed during selection.</param>
        /// <param name="uidoc">The current Revit document.</param>
        /// <param name="fiDevice">The output panel instance that is selected.</param>
        /// <param name="customError">Optional custom error message.</param>
        /// <returns>True if a panel is selected, otherwise false.</returns>
        public static bool SelectOneLinePanel(string sPrompt, UIDocument uidoc, out FamilyInstance fiDevice, string customError = null)
        {
            Document dc = uidoc.Document;

            fiDevice = null;

            if (!DMUtil.IsDraftingView(dc)) return false;

            bool first = true;
            while (true)
            {
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, first, out bool bCanUnselectLast);
                if (fi == null || !fi.IsValidObject) return false;
                DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                // A device whose model counterpart is not a panel ends the method at once with the
                // panel message and no retry; a device with no model counterpart falls through to
                // the retry path like any non-device pick.
                if (dmInstanceInfo.GetBool("bOneLineDevice"))
                {
                    FamilyInstance fiModel = DeviceModelFromOneLine(fi);
                    if (fiModel != null)
                    {
                        if (DistributionEquipment.IsPanel(fiModel))
                        {
                            fiDevice = fi;
                            return true;
                        }
                        else
                        {
                            // The same customError, when given, replaces both the panel message
                            // here and the final message below.
                            DMUtil.MessageBox(customError ?? "Selected element is not a panel.");
                            return false;
                        }
                    }
                }
                if (bCanUnselectLast && first)
                {
                    first = false;
                    continue;
                }
                else break;
            }
            DMUtil.MessageBox(customError ?? "Selected element is not a " + ViewLabelName + " diagram device.");
            return false;
        }

        /// <summary>
        /// Allows a user to select a feeder in the 1-Line Diagram.
        /// </summary>
        /// <param name="sPrompt">The text that is displayed during selection.</param>
        /// <param name="uidoc">The current Revit document.</param>
        /// <returns>The feeder instance that is selected.</returns>
        public static FamilyInstance SelectOneLineFeeder(string sPrompt, UIDocument uidoc)
        {
            Document dc = uidoc.Document;

            // Returns null both when the view check fails and when the pick is cancelled, so a
            // caller cannot tell these cases apart from a rejected pick, except that only a
            // rejected pick shows a message.
            if (!DMUtil.IsDraftingView(dc)) return null;
            bool first = true;
            while (true)
            {
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, first, out bool bCanUnselectLast);
                if (fi == null || !fi.IsValidObject) return null;
                DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                // Only the feeder flag is accepted; branch-circuit segments are rejected here,
                // unlike in SelectOneLineBranchCircuit.
                if (dmInstanceInfo.GetBool("bOneLineFeeder"))
                {
                    return fi;
                }
                else if (bCanUnselectLast && first)
                {
                    first = false;
                    continue;
                }
                else break;
            }
            DMUtil.MessageBox("Selected element is not a circuit.");
            return null;
        }

        /// <summary>
        /// Allows a user to select a branch circuit in the 1-Line Diagram.
        /// </summary>
        /// <param name="sPrompt">The text that is displayed during selection.</param>
        /// <param name="uidoc">The current Revit document.</param>
        /// <returns>The branch circuit instance that is selected.</returns>
        public static FamilyInstance SelectOneLineBranchCircuit(string sPrompt, UIDocument uidoc, string elementDesc = "feeder")
        {
            Document dc = uidoc.Document;

            if (!DMUtil.IsDraftingView(dc)) return null;
            bool first = true;
            while (true)
            {
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, first, out bool bCanUnselectLast);
                if (fi == null || !fi.IsValidObject) return null;
                DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                // Accepts either a feeder or a branch-circuit segment; elementDesc only fills the
                // rejection message, which reads "Selected element is not a feeder." with the
                // default.
                if (dmInstanceInfo.GetBool("bOneLineFeeder") || dmInstanceInfo.GetBool("bOneLineBranchCircuit"))
                {
                    return fi;
                }
                else if (bCanUnselectLast && first)
                {
                    first = false;
                    continue;
                }
                else break;
            }
            DMUtil.MessageBox("Selected element is not a " + elementDesc + ".");
            return null;
        }

        /// <summary>
        /// Deletes an element from the 1-Line Diagram (when selected with the user interface).
        /// </summary>
        /// <param name="uidoc">The current Revit document.</param>
        /// <param name="commandName">The name of the command that this method is running.</param>
        public static void Delete(UIDocument uidoc, string commandName, DMProduct dmType = DMProduct.Elec)
        {
            // Selection happens before the transaction group starts, so a cancelled or rejected
            // pick returns before anything is opened.
            if (!SelectOneLineElement("Select " + ViewLabelName + " diagram element to delete:", uidoc, out FamilyInstance fiDevice, out FamilyInstance fiFeeder, out FamilyInstance fiBranchcircuit)) return;

            Document dcOneLine = uidoc.Document;

            View viewOneLine = dcOneLine.ActiveView;

            // The group wraps the inner transaction and Assimilate merges it into one undo entry
            // named after the group.
            using (TransactionGroup tg1 = new TransactionGroup(dcOneLine, commandName + " (Grouped)"))
            {
                tg1.Start();
                if (fiDevice != null)
                {
                    DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
                    // A diagram device must carry an "idOneLineDevice" entry to be deleted;
                    // without it the method shows the message and returns.
                    if (!dmInstanceInfo.TryGetId("idOneLineDevice", out ElementId idOneLineDevice))
                    {
                        DMUtil.MessageBox("Selected element is not a " + ViewLabelName + " diagram element.");
                        return;
                    }
                    ElementId idCircuit = dmInstanceInfo.GetId("PrimaryCircuit");

                    ElectricalSystem circuit = dcOneLine.GetElement(idCircuit) as ElectricalSystem;
                    FamilyInstance fiDeviceModel = DeviceModelFromOneLine(fiDevice);
                    // Deletability of the model element is checked before the inner transaction
                    // starts, so the diagram device is not removed when its model element cannot
                    // be.
                    if (fiDeviceModel != null && !DocumentValidation.CanDeleteElement(dcOneLine, fiDeviceModel.Id))
                    {
                        DMUtil.MessageBox("The model element for this device cannot be deleted. It may be nested in another family or part of a group.\n\nUngroup or delete it in the model, then run the command again.");
                        return;
                    }
                    using (Transaction t2 = new Transaction(dcOneLine, commandName))
                    {
                        t2.Start();
                        // The id lists are read from dmInstanceInfo, which was loaded before the
                        // device itself is deleted here.
                        dcOneLine.Delete(fiDevice.Id);
                        // Every feeder linked above or below the device in the diagram is deleted
                        // with it.
                        dcOneLine.Delete(dmInstanceInfo.GetIdList("Link_FeederUpstream"));
                        dcOneLine.Delete(dmInstanceInfo.GetIdList("Link_FeederDownstream"));
                        if (fiDeviceModel != null)
                        {
                            DMElementInfo dmElementInfo3 = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDeviceModel);
                            // Each model-side list is filtered to ids that still resolve, so ids
                            // of diagram elements already deleted, for example a feeder removed
                            // through the Link_Feeder lists above, are not passed to Delete again.
                            dcOneLine.Delete(dmElementInfo3.GetIdList("OL_Circuit").Where(id => dcOneLine.GetElement(id) != null).ToList());
                            dcOneLine.Delete(dmElementInfo3.GetIdList("OL_Device").Where(id => dcOneLine.GetElement(id) != null).ToList());
                            dcOneLine.Delete(dmElementInfo3.GetIdList("OL_Feeder").Where(id => dcOneLine.GetElement(id) != null).ToList());
                            // The model element goes last, after the diagram elements recorded on
                            // it.
                            dcOneLine.Delete(fiDeviceModel.Id);
                        }
                        t2.Commit();
                    }
                    tg1.Assimilate();
                }
                else if (fiFeeder != null || fiBranchcircuit != null)
                {
                    // SelectOneLineElement sets at most one output, so this simply takes whichever
                    // kind of line was picked.
                    FamilyInstance fi = (fiFeeder != null) ? fiFeeder : fiBranchcircuit;

                    DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);

                    // Deleting a line deletes its whole circuit in the model together with every
                    // diagram segment recorded on that circuit; the lists are not limited to the
                    // active view.
                    ElectricalSystem fiCircuit = CircuitModelFromOneLine(fi);
                    DMElementInfo dmCircuitInfo = ElementInfo.GetCircuitInfo(fiCircuit);
                    using (Transaction t2 = new Transaction(dcOneLine, "Deleted circuit segements"))
                    {
                        t2.Start();
                        // When no circuit resolves, the transaction commits with no changes; the
                        // picked line itself is removed only when its id appears in one of the
                        // circuit's lists.
                        if (fiCircuit != null)
                        {
                            dcOneLine.Delete(dmCircuitInfo.GetIdList("OL_Feeder"));
                            dcOneLine.Delete(dmCircuitInfo.GetIdList("OL_BranchCircuit").Where(id => dcOneLine.GetElement(id) != null).ToList());
                            dcOneLine.Delete(fiCircuit.Id);
                        }
                        t2.Commit();
                    }
                    tg1.Assimilate();
                }
                else {
                    // Reached only when SelectOneLineElement reports success with no output set;
                    // the empty group is still closed before returning.
                    tg1.Assimilate();
                    return;
                }
            }
        }
        
        /// <summary>
        /// Highlights linked elements in the 1-Line Diagram, or model elements in the 1-Line Diagram.
        /// </summary>
        /// <param name="uidoc">The current Revit document.</param>
        /// <param name="commandName">The name of the command that this method is running.</param>
        public static void Highlight(UIDocument uidoc, string commandName)
        {
            Document dc = uidoc.Document;

            // The active view's type picks the direction: in a drafting view a diagram element is
            // traced to the model, in any other view a model element is traced to the diagram.
            if (dc.ActiveView.ViewType == ViewType.DraftingView)
                
            {
                if (!SelectOneLineElement("Select single-line element to highlight in model:", uidoc, out FamilyInstance fiDevice, out FamilyInstance fiFeeder, out FamilyInstance fiBranchcircuit)) return;

                if (fiDevice != null)
                {
                    DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
                    if (!dmInstanceInfo.TryGetId("idOneLineDevice", out ElementId idOneLineDevice))
                    {
                        DMUtil.MessageBox("Selected element is not a " + ViewLabelName + " diagram element.");
                        return;
                    }
                    FamilyInstance fiDeviceModel = DeviceModelFromOneLine(fiDevice);
                    // A device whose model link no longer resolves, or resolves to a deleted
                    // element, gets a message instead of a highlight.
                    if (fiDeviceModel == null || !fiDeviceModel.IsValidObject)
                    {
                        DMUtil.MessageBox("Selected element is not linked to anything in the model.");
                        return;
                    }
                    DMUtil.HighlightDevice(uidoc, fiDeviceModel.Id, fiDeviceModel.Name + " is highlighted in the model.");
                }
                else if (fiFeeder != null || fiBranchcircuit != null)
                {
                    FamilyInstance fi = (fiFeeder != null) ? fiFeeder : fiBranchcircuit;
                    DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);

                    // When the stored circuit id does not resolve to a valid ElectricalSystem,
                    // nothing is highlighted and no message is shown.
                    if ((dc.GetElement(dmInstanceInfo.GetId("idCircuit")) is ElectricalSystem circuit && circuit.IsValidObject))
                    {
                        // A feeder circuit highlights the single model instance that
                        // Circuit.IsFeeder returns; any other circuit highlights all of its
                        // elements, labelled with the base equipment name and a hyphen before the
                        // circuit name, e.g. base equipment "LP1" and circuit "3" give "LP1-3 is
                        // highlighted in the model.".
                        if (Circuit.IsFeeder(circuit, out FamilyInstance fiFeederModel))
                            DMUtil.HighlightDevice(uidoc, fiFeederModel.Id, fiFeederModel.Name + " is highlighted in the model.");
                        else
                        {
                            List<FamilyInstance> elements = new List<FamilyInstance>();
                            foreach (FamilyInstance f in Circuit.ElectricalSystem_Elements(circuit))
                                elements.Add(f);
                            DMUtil.HighlightDevice(uidoc, elements, (circuit.BaseEquipment != null ? circuit.BaseEquipment.Name + "-" : "") + circuit.Name + " is highlighted in the model.");
                        }
                    }
                }
            }
            else
            {
                ElementId idModelElement;
                try
                {
                    // Pressing Escape raises OperationCanceledException and ends quietly; a view
                    // that does not allow picking raises InvalidOperationException and shows a
                    // message.
                    Reference r1 = uidoc.Selection.PickObject(ObjectType.Element, "Select model element to highlight in " + ViewLabelName + " diagram:");
                    idModelElement = r1.ElementId;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    DMUtil.MessageBox("You cannot run this command in the current view.");
                    return;
                }

                Element e2 = uidoc.Document.GetElement(idModelElement);
                // Picks that yield no FamilyInstance end without any message.
                FamilyInstance fiDevice = DMUtil.GetFamilyInstanceFromElement(e2);
                if (fiDevice != null)
                {
                    DMElementInfo dmInfo = ElementInfo.GetElementInfoReadOnly(e2);
                    // "OL_Device" lists the diagram device ids recorded for this model element,
                    // which can sit in several diagram views.
                    List<ElementId> idEntities = dmInfo.GetIdList("OL_Device");
                    // No entries gives a message, one entry is highlighted directly, and two or
                    // more entries lead to a choice of view.
                    if (idEntities.Count == 0)
                    {
                        DMUtil.MessageBox("Selected element is not linked to anything on the " + ViewLabelName + " diagram.");
                        return;
                    }
                    else if (idEntities.Count == 1)
                    {
                        DMUtil.HighlightDevice(uidoc, idEntities[0], fiDevice.Name + " is highlighted on the " + ViewLabelName + " diagram.");
                    }
                    else
                    {
                        // Maps each view name to the first listed diagram element in that view;
                        // later ids in the same view, and ids whose element or owner view no
                        // longer resolves, are skipped, so every name appears once.
                        List<string> viewNames = new List<string>();
                        Dictionary<string, ElementId> views = new Dictionary<string, ElementId>();
                        foreach (ElementId id in idEntities)
                        {                            
                            Element e4 = dc.GetElement(id);
                            if (e4 != null)
                            {
                                View view = dc.GetElement(e4.OwnerViewId) as View;
                                if (view != null && !views.ContainsKey(view.Name))
                                {
                                    viewNames.Add(view.Name);
                                    views.Add(view.Name, id);
                                }
                            }
                        }
                        // A natural comparer orders names such as "Diagram 2" before "Diagram 10";
                        // it is disposed by the using block once the sort finishes.
                        using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer()) { viewNames.Sort(nc); }
                        ElementId highlightViewId = null;
                        // Pages through the names: one to three names get a dialog with that many
                        // choices, and four or more show the first three plus "Show more views",
                        // which removes those three and loops; e.g. five views A to E show A, B, C
                        // and then D, E. Any other dialog result returns; if every id was skipped,
                        // the loop never runs and nothing is highlighted.
                        while (viewNames.Count > 0)
                        {
                            if (viewNames.Count == 1)
                            {
                                int taskResult = DMUtil.DoTaskDialog("Device is on multiple " + ViewLabelName + " diagrams.", "Select the " + ViewLabelName + " diagram view to make active.", "Highlight on " + viewNames[0], true);
                                if (taskResult == 1 && views.ContainsKey(viewNames[0]))
                                {
                                    highlightViewId = views[viewNames[0]];
                                    break;
                                }
                                else return;
                            }
                            else if (viewNames.Count == 2)
                            {
                                int taskResult = DMUtil.DoTaskDialog("Device is on multiple " + ViewLabelName + " diagrams.", "Select the " + ViewLabelName + " diagram view to make active.", "Highlight on " + viewNames[0], "Highlight on " + viewNames[1], 1, true);
                                if (taskResult == 1 && views.ContainsKey(viewNames[0]))
                                {
                                    highlightViewId = views[viewNames[0]];
                                    break;
                                }
                                else if (taskResult == 2 && views.ContainsKey(viewNames[1]))
                                {
                                    highlightViewId = views[viewNames[1]];
                                    break;
                                }
                                else return;
                            }
                            else if (viewNames.Count == 3)
                            {
                                int taskResult = DMUtil.DoTaskDialog("Device is on multiple " + ViewLabelName + " diagrams.", "Select the " + ViewLabelName + " diagram view to make active.", "Highlight on " + viewNames[0], "Highlight on " + viewNames[1], "Highlight on " + viewNames[2], 1, true);
                                if (taskResult == 1 && views.ContainsKey(viewNames[0]))
                                {
                                    highlightViewId = views[viewNames[0]];
                                    break;
                                }
                                else if (taskResult == 2 && views.ContainsKey(viewNames[1]))
                                {
                                    highlightViewId = views[viewNames[1]];
                                    break;
                                }
                                else if (taskResult == 3 && views.ContainsKey(viewNames[2]))
                                {
                                    highlightViewId = views[viewNames[2]];
                                    break;
                                }
                                else return;
                            }
                            else
                            {
                                int taskResult = DMUtil.DoTaskDialog("Device is on multiple " + ViewLabelName + " diagrams.", "Select the " + ViewLabelName + " diagram view to make active.", viewNames[0], viewNames[1], viewNames[2], "Show more views", 1, true);
                                if (taskResult == 1 && views.ContainsKey(viewNames[0]))
                                {
                                    highlightViewId = views[viewNames[0]];
                                    break;
                                }
                                else if (taskResult == 2 && views.ContainsKey(viewNames[1]))
                                {
                                    highlightViewId = views[viewNames[1]];
                                    break;
                                }
                                else if (taskResult == 3 && views.ContainsKey(viewNames[2]))
                                {
                                    highlightViewId = views[viewNames[2]];
                                    break;
                                }
                                else if (taskResult == 4)
                                {
                                    viewNames.RemoveAt(0);
                                    viewNames.RemoveAt(0);
                                    viewNames.RemoveAt(0);
                                }
                                else return;
                            }
                        }
                        // highlightViewId holds the chosen diagram element's id taken from the
                        // dictionary, not the view's id; the highlight targets that element.
                        if (highlightViewId != null)
                            DMUtil.HighlightDevice(uidoc, highlightViewId, fiDevice.Name + " is highlighted on the " + ViewLabelName + " diagram.");
                    }
                }
            }
        }

        /// <summary>
        /// Gets the downstream device in the model based on a feeder in the 1-Line Diagram.
        /// </summary>
        /// <param name="fiFeeder">The feeder in the 1-Line Diagram.</param>
        /// <returns>The device in the model.</returns>
        public static FamilyInstance DownStreamDeviceModelFromFeeder(FamilyInstance fiFeeder)
        {
            // Returns null for a missing or deleted instance and for any element not flagged as a
            // feeder, including branch-circuit segments that also store "idDeviceDownstream".
            if (fiFeeder == null || !fiFeeder.IsValidObject) return null;
            DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
            if (!dmInstanceInfo.GetBool("bOneLineFeeder")) return null;
            Element e = fiFeeder.Document.GetElement(dmInstanceInfo.GetId("idDeviceDownstream"));
            return e as FamilyInstance;
        }

        /// <summary>
        /// Gets the upstream device in the model based on a feeder in the 1-Line Diagram.
        /// </summary>
        /// <param name="fiFeeder">The feeder in the 1-Line Diagram.</param>
        /// <returns>The device in the model.</returns>
        public static FamilyInstance UpStreamDeviceModelFromFeeder(FamilyInstance fiFeeder)
        {
            if (fiFeeder == null || !fiFeeder.IsValidObject) return null;
            DMElementInfo dmInstanceInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
            if (!dmInstanceInfo.GetBool("bOneLineFeeder")) return null;
            // Reads "idPanelUpstream", the id of the circuit's base equipment, rather than
            // "idDeviceUpstream", so the result is the circuit's panel and not the model
            // counterpart of the upstream diagram device.
            Element e = fiFeeder.Document.GetElement(dmInstanceInfo.GetId("idPanelUpstream"));
            return e as FamilyInstance;
        }

        /// <summary>
        /// Deletes the feeders in the 1-Line Diagram that lead to a device.
        /// </summary>
        /// <param name="fiDownstreamOneLine">The device in the 1-Line Diagram.</param>
        /// <param name="fiDownstreamModel">The device in the model.</param>
        /// <param name="idViewOneLine">The active 1-Line Diagram view.</param>
        /// <param name="iConnectionNumber">The number of the connection.</param>
        /// <param name="circuit">The circuit connected to the device.</param>
        public static void DeleteFeeder(FamilyInstance fiDownstreamOneLine, FamilyInstance fiDownstreamModel, ElementId idViewOneLine, int iConnectionNumber, ElectricalSystem circuit)
        {
            // Works in two passes: the diagram side uses the device's "Link_FeederUpstream" list,
            // and the model side uses the model device's "OL_Feeder" list; either pass is skipped
            // when its instance is null.
            if (fiDownstreamOneLine != null)
            {
                Document dcOneLine = fiDownstreamOneLine.Document;

                DMElementInfo dmDeviceOneLineInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamOneLine);
                foreach (ElementId idFeeder in dmDeviceOneLineInfo.GetIdList("Link_FeederUpstream"))
                {
                    FamilyInstance fiFeeder = dcOneLine.GetElement(idFeeder) as FamilyInstance;
                    if (fiFeeder != null)
                    {
                        DMElementInfo dmFeederOneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
                        // A feeder matches when its connection number equals iConnectionNumber
                        // and, if a circuit is given, its stored circuit id equals that circuit's
                        // id; with circuit null, e.g. iConnectionNumber 2, every listed feeder on
                        // connection 2 is deleted.
                        if (dmFeederOneLineInfo.GetInt("iConnectionNumber") == iConnectionNumber && (circuit == null || dmFeederOneLineInfo.GetId("idCircuit") == circuit.Id))
                        {
                            dcOneLine.Delete(idFeeder);
                        }
                    }
                }
            }
            if (fiDownstreamModel != null)
            {
                Document dcModel = fiDownstreamModel.Document;

                DMElementInfo dmDevice3Info = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDownstreamModel);
                foreach (ElementId idFeeder in dmDevice3Info.GetIdList("OL_Feeder"))
                {
                    FamilyInstance fiFeeder = dcModel.GetElement(idFeeder) as FamilyInstance;
                    // Only feeders owned by the given diagram view are considered here, while the
                    // first pass has no view check; a feeder already deleted in the first pass is
                    // no longer found by GetElement and is skipped.
                    if (fiFeeder != null && fiFeeder.OwnerViewId != null && fiFeeder.OwnerViewId == idViewOneLine)
                    {
                        DMElementInfo dmFeederOneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
                        if (dmFeederOneLineInfo.GetInt("iConnectionNumber") == iConnectionNumber && (circuit == null || dmFeederOneLineInfo.GetId("idCircuit") == circuit.Id))
                        {
                            dcModel.Delete(idFeeder);
                        }
                    }
                }
            }
        }
    }
}
