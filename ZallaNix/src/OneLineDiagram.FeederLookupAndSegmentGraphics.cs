/*
 * Finds the one-line feeder segments tied to a device, circuit or segment, swaps the graphic
 * family on a feeder segment, and moves one-line items. The lookup methods all read stored id
 * lists from ElementInfo records, resolve each id in the document, and keep only those that pass a
 * circuit, connection, upstream link or owner-view test. InsertSegmentGraphic asks the user which
 * graphic to use through SelectFeederGraphic or the OCP and feeder ID variants. It updates the
 * segment's FeederGraphicSegment state, loads the chosen family through LoadFeederSegmentGraphic
 * and its cache, and swaps the instance's symbol. All of this runs inside one transaction group,
 * which is merged on success or rolled back when no symbol could be loaded. The move commands pick
 * an element or point and hand off to equipment or segment move helpers.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using System.Windows;
using System.IO;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Utilities.Extensions;
#endregion




namespace ZallaNix
{
    //---------------------------------------------------------------------------------------------------
    //
    //
    //  One-Line commands and support functions
    //
    //
    //---------------------------------------------------------------------------------------------------



    public static partial class OneLineDiagram
    {
        //---------------------------------------------------------------------------------------------------
        // 
        //  DownstreamDevice stuff
        //
        //  Find feeder(s) connected from a one-line or model component
        //
        //---------------------------------------------------------------------------------------------------

        public static List<FamilyInstance> FeederFromDeviceOneLine(FamilyInstance fiDownstreamOneLine, ElementId idCircuit)
        {
            // The owning document is needed to turn the stored link ids back into elements.
            Document doc = fiDownstreamOneLine.Document;
            List<FamilyInstance> feederOneLine = new List<FamilyInstance>();

            // The device's info record holds the ids of every feeder segment linked upstream of
            // it; each overload of this method filters the same list by a different key.
            var oneLineDeviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamOneLine);
            foreach (ElementId id in oneLineDeviceInfo.GetIdList("Link_FeederUpstream"))
            {
                // An id whose element is gone or is not a family instance resolves to null and is
                // skipped, so stale links never reach the result.
                FamilyInstance fiFeederUpstreamOneLine = doc.GetElement(id) as FamilyInstance;
                if (fiFeederUpstreamOneLine != null)
                {
                    //  check circuit
                    var feederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederUpstreamOneLine);
                    // Only segments whose stored circuit id equals the requested circuit are kept,
                    // so a device fed by several circuits yields just that circuit's segments.
                    if (feederInfo.GetId("idCircuit") == idCircuit)
                    {
                        feederOneLine.Add(fiFeederUpstreamOneLine);
                    }
                }
            }
            // The list is empty when the device has no upstream links or none match; it is never
            // null.
            return feederOneLine;
        }

        public static List<FamilyInstance> FeederFromDeviceOneLine(FamilyInstance fiDownstreamOneLine, int iConnectionNumber)
        {
            Document doc = fiDownstreamOneLine.Document;
            List<FamilyInstance> feederOneLine = new List<FamilyInstance>();

            // Same upstream link list as the circuit overload, filtered here by the stored
            // connection number.
            var oneLineDeviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamOneLine);
            foreach (ElementId id in oneLineDeviceInfo.GetIdList("Link_FeederUpstream"))
            {
                FamilyInstance fiFeederUpstreamOneLine = doc.GetElement(id) as FamilyInstance;
                if (fiFeederUpstreamOneLine != null)
                {
                    //  check Connection
                    var feederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederUpstreamOneLine);
                    // A segment is kept only when its recorded connection number equals the one
                    // asked for, which separates feeders that land on different connectors of one
                    // device.
                    if (feederInfo.GetInt("iConnectionNumber") == iConnectionNumber)
                    {
                        feederOneLine.Add(fiFeederUpstreamOneLine);
                    }
                }
            }
            return feederOneLine;
        }

        public static List<FamilyInstance> FeederFromDeviceOneLine(FamilyInstance fiDownstreamOneLine, FamilyInstance fiUpstreamOneLine)
        {
            Document doc = fiDownstreamOneLine.Document;
            List<FamilyInstance> feederOneLine = new List<FamilyInstance>();

            // Same upstream link list again, filtered by which upstream device each segment is
            // linked to.
            var oneLineDeviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamOneLine);
            foreach (ElementId id in oneLineDeviceInfo.GetIdList("Link_FeederUpstream"))
            {
                FamilyInstance fiFeederUpstreamOneLine = doc.GetElement(id) as FamilyInstance;
                if (fiFeederUpstreamOneLine != null)
                {
                    //  check connection
                    var feederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederUpstreamOneLine);
                    // Each segment's Link_Upstream id is compared with the given upstream
                    // instance's id, giving the segments that run between those two devices.
                    if (feederInfo.GetId("Link_Upstream") == fiUpstreamOneLine.Id)
                    {
                        feederOneLine.Add(fiFeederUpstreamOneLine);
                    }
                }
            }
            return feederOneLine;
        }

        public static List<FamilyInstance> FeederFromDeviceModel(Document doc, ElementId idDownstreamModel, int iConnectionNumber, ElementId idViewToCheckOn)
        {
            // An id that resolves to nothing or to a non-family element gives null, which the
            // overload below turns into an empty list.
            FamilyInstance fi = doc.GetElement(idDownstreamModel) as FamilyInstance;
            return FeederFromDeviceModel(fi, iConnectionNumber, idViewToCheckOn);
        }

        public static List<FamilyInstance> FeederFromDeviceModel(FamilyInstance fiDownstreamModel, int iConnectionNumber, ElementId idViewToCheckOn)
        {
            List<FamilyInstance> feederModels = new List<FamilyInstance>();

            if (fiDownstreamModel != null)
            {
                Document doc = fiDownstreamModel.Document;
                // Starts from the model element's info record rather than a one-line instance,
                // reading its OL_Feeder list of one-line feeder segments.
                var deviceInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDownstreamModel);
                foreach (ElementId id in deviceInfo.GetIdList("OL_Feeder"))
                {
                    FamilyInstance fiFeederModel = doc.GetElement(id) as FamilyInstance;
                    // Only segments drawn in the given view are kept, so one model device drawn on
                    // several one-line views gives just that view's segments.
                    if (fiFeederModel != null && fiFeederModel.OwnerViewId != null  && fiFeederModel.OwnerViewId == idViewToCheckOn)
                    {
                        //  check Connection
                        var feederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederModel);
                        // The connection number then narrows the result to one connector of the
                        // model device.
                        if (feederInfo.GetInt("iConnectionNumber") == iConnectionNumber)
                        {
                            feederModels.Add(fiFeederModel);
                        }
                    }
                }
            }

            return feederModels;
        }

        /// <summary>
        /// Passing no view id returns the circuit's feeder segments from every view; passing one
        /// limits them to that view.
        /// </summary>
        public static List<FamilyInstance> FeederFromCircuit(ElectricalSystem esCircuit, ElementId idViewToCheckOn = null)
        {
            List<FamilyInstance> feederModels = new List<FamilyInstance>();

            if (esCircuit != null)
            {
                Document doc = esCircuit.Document;
                // The circuit's info record supplies the OL_Feeder ids, the same key the
                // model-device lookup uses.
                var circuitInfo = ElementInfo.GetCircuitInfo(esCircuit);
                foreach (ElementId id in circuitInfo.GetIdList("OL_Feeder"))
                {
                    FamilyInstance fiFeederModel = doc.GetElement(id) as FamilyInstance;
                    // The null check on idViewToCheckOn comes first, so the owner-view comparison
                    // runs only when a view was given.
                    if (fiFeederModel != null && (idViewToCheckOn == null || fiFeederModel.OwnerViewId == idViewToCheckOn))
                    {
                        feederModels.Add(fiFeederModel);
                    }
                }
            }

            return feederModels;
        }


        //---------------------------------------------------------------------------------------------------
        // 
        //  feeder segment stuff
        //
        //  Find feeder(s) connected from a one-line or model component
        //
        //---------------------------------------------------------------------------------------------------

        public static List<FamilyInstance> FeederFromFeederSegment(FamilyInstance fiFeederSegment)
        {
            Document doc = fiFeederSegment.Document;
            List<FamilyInstance> feederModels = new List<FamilyInstance>();

            // The given segment is always first in the list, so callers get at least one entry
            // even when it has no linked feeders.
            feederModels.Add(fiFeederSegment);

            // The segment's Link_Feeder ids name the other segments that belong with it; they are
            // added in stored order after the segment itself.
            var segmentInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederSegment);
            foreach (ElementId id in segmentInfo.GetIdList("Link_Feeder"))
            {
                FamilyInstance fiFeederModel = doc.GetElement(id) as FamilyInstance;
                if (fiFeederModel != null)
                {
                    feederModels.Add(fiFeederModel);
                }
            }
            return feederModels;
        }

        //---------------------------------------------------------------------------------------------------
        // 
        //  Feeder Graphic stuff
        //
        //---------------------------------------------------------------------------------------------------

        public static bool SelectFeederGraphic(Document doc, FamilyInstance fiSegment, out string sFamily, out string sType, out int iGroupId)
        {
            // Everything in the method runs inside the Caches scope, which is disposed on every
            // return.
            using (new Caches())
            {
                // The outputs are reset first, so every false return leaves an empty family, an
                // empty type and a group id of 0.
                sFamily = "";
                sType = "";
                iGroupId = 0;

                // The model is primed with the segment's current family; if Load reports failure,
                // no dialog is shown.
                var model = new UIForm.FeederChangeFamilyModel(doc);
                model.SetFamily(fiSegment);
                if (!model.Load())
                {
                    return false;
                }

                var viewModel = new UIForm.ChangeFamilyViewModel(model);
                var form = new UIForm.OLD_ChangeFamily(viewModel);
                // A dialog closed without a true result counts as cancel; a null result is treated
                // as false by GetValueOrDefault.
                if (!form.ShowDialog().GetValueOrDefault())
                {
                    return false;
                }

                // Even after the user confirms, a model with no selected graphic returns false and
                // leaves the outputs at their reset values.
                if (model.SelectedGraphic != null)
                {
                    // The family comes from the graphic's File value, the type from the model's
                    // selected type and the group id from the graphic, all taken from one
                    // selection.
                    sFamily = model.SelectedGraphic.File;
                    sType = model.SelectedType;
                    iGroupId = model.SelectedGraphic.GroupId;
                    return true;
                }
                return false;
            }
        }

        //---------------------------------------------------------------------------------------------------
        //
        //
        // Insert Segment Graphics command support functions
        //
        //
        //---------------------------------------------------------------------------------------------------

        public static void InsertSegmentGraphic(FamilyInstance fiGraphic, string commandName)
        {
            var doc = fiGraphic.Document;
            var view = doc.ActiveView;
            FamilySymbol fs;
            FamilySymbol fsOCP;

            string sFamily = fiGraphic.Symbol.FamilyName;
            string sType = fiGraphic.Symbol.Name;

            // The wrapper reads the segment's default, OCP and feeder ID flags that pick the
            // branch below, and its Change and Update calls write the user's choice back.
            var segmentGraphic = new FeederGraphicSegment(fiGraphic);

            // Set true only on the "add an additional graphic" path; it later triggers the segment
            // split and the flip, and it forces the symbol to be centred.
            bool bWasDefaultSegment = false;

            string S;
            string sOCPType;
            // Stays -1 until a selection dialog fills it; -1 later counts as no group and leads to
            // centering.
            int iGroupId = -1;

            using (var transGroup = new TransactionGroup(doc, commandName))
            {
                // Every change below, including those the helper calls make, is gathered in this
                // group so the command ends up as one undo step or is rolled back as a whole.
                transGroup.Start();



                //----------------------------------
                // Determine what families to use

                if (segmentGraphic.IsDefaultSegment && !segmentGraphic.IsOCPSegment && !segmentGraphic.IsFeederIdSegment)
                {
                    // A plain default segment with neither OCP nor feeder ID role needs no
                    // question and goes straight to the graphic dialog; cancel leaves the command.
                    if (!SelectFeederGraphic(doc, fiGraphic, out S, out sOCPType, out iGroupId))
                    {
                        return;
                    }
                    segmentGraphic.ChangeFeederIdFromNone(S, sOCPType, iGroupId);

                    // If the OCP change fails the command stops before any family is loaded.
                    if (!segmentGraphic.ChangeOCPFromNone(S, sOCPType, iGroupId))
                    {
                        return;
                    }
                    segmentGraphic.IsDefaultSegment = false;
                    segmentGraphic.UpdateIsDefaultSegment(S, iGroupId);

                }

                else
                {

                    // Each branch below overwrites this value with the user's answer; 1 means
                    // replace, 2 means add, and any other value ends the command.
                    int iResult = 2;
                    if (segmentGraphic.IsOCPSegment)
                    {
                        // The dialog text names the segment's current family and type so the user
                        // sees what would be replaced.
                        iResult = DMUtil.DoTaskDialog("Selected segment already has an OCP graphic.", fiGraphic.Symbol.FamilyName + " : " + fiGraphic.Symbol.Name,
                             "Replace existing OCP graphic", "Add an additional graphic", defaultIndex: 1, bDefaultIndexIsFirst: true);

                    }
                    else if (segmentGraphic.IsFeederIdSegment)
                    {
                        iResult = DMUtil.DoTaskDialog("Selected segment already has a feeder ID graphic.", fiGraphic.Symbol.FamilyName + " : " + fiGraphic.Symbol.Name,
                             "Replace existing feeder ID graphic", "Add an additional graphic", defaultIndex: 1, bDefaultIndexIsFirst: true);

                    }
                    else
                    {
                        iResult = DMUtil.DoTaskDialog("Selected segment already has a graphic.", fiGraphic.Symbol.FamilyName + " : " + fiGraphic.Symbol.Name,
                             "Replace existing graphic", "Add an additional graphic", defaultIndex: 1, bDefaultIndexIsFirst: true);

                    }

                    // Adding a graphic follows the same selection steps as a default segment but
                    // flags the segment so it is split and flipped afterwards.
                    if (iResult == 2)
                    {
                        bWasDefaultSegment = true;
                        if (!SelectFeederGraphic(doc, fiGraphic, out S, out sOCPType, out iGroupId))
                        {
                            return;
                        }
                        segmentGraphic.ChangeFeederIdFromNone(S, sOCPType, iGroupId);

                        if (!segmentGraphic.ChangeOCPFromNone(S, sOCPType, iGroupId))
                        {
                            return;
                        }
                        segmentGraphic.IsDefaultSegment = false;
                        segmentGraphic.UpdateIsDefaultSegment(S, iGroupId);

                    }
                    else if (iResult == 1)
                    {

                        // Replacing on a feeder ID segment uses the feeder ID dialog and updates
                        // the model and the feeder ID record together.
                        if (segmentGraphic.IsFeederIdSegment)
                        {
                            if (!SelectFeederIdGraphic(doc, fiGraphic, false, out S, out sOCPType, out iGroupId))
                            {
                                return;
                            }
                            segmentGraphic.ChangeFeederIdFromNone(S, sOCPType, iGroupId);
                            segmentGraphic.UpdateModelandFeederId(S, sOCPType, iGroupId);
                        }
                        else
                        {
                            string ST;
                            string sTOCPType;
                            // The call reports whether the segment's circuit has an OCP and
                            // returns its family and type name for the None test below.
                            if (segmentGraphic.GetOCPFamilyAndType(out ST, out sTOCPType))
                            {
                                //  OCP exists
                                if (sTOCPType == FeederGraphics.NoneName)
                                {
                                    //  OCP is none, ask if they want to replace the feeder graphic
                                    var newResult = DMUtil.DoTaskDialog("What kind of graphic are you inserting?", "", "Insert as OCP", "Insert as Feeder Graphic", defaultIndex: 2, bDefaultIndexIsFirst: true);
                                    // The question has three outcomes: 0 aborts, 1 inserts the
                                    // choice as OCP, and anything else inserts it as a feeder
                                    // graphic.
                                    if (newResult == 0)
                                    {
                                        //  abort
                                        return;
                                    }
                                    bool bOCP = newResult == 1;
                                    if (bOCP)
                                    {
                                        // Only the OCP path uses the OCP dialog; the segment is
                                        // then marked as an OCP segment and the model's OCP is
                                        // updated.
                                        if (!SelectOCPGraphic(doc, fiGraphic, false, out S, out sOCPType, out iGroupId))
                                        {
                                            return;
                                        }
                                        if (!segmentGraphic.ChangeOCPFromNone(S, sOCPType, iGroupId))
                                        {
                                            return;
                                        }
                                        segmentGraphic.IsOCPSegment = true;
                                        segmentGraphic.IsDefaultSegment = false;
                                        segmentGraphic.UpdateModelandFeederOCP(S, sOCPType, iGroupId);
                                    }
                                    else
                                    {
                                        // The feeder graphic path clears the OCP flag and writes
                                        // it back, since the segment will no longer show the OCP.
                                        if (!SelectFeederGraphic(doc, fiGraphic, out S, out sOCPType, out iGroupId))
                                        {
                                            return;
                                        }
                                        segmentGraphic.ChangeFeederIdFromNone(S, sOCPType, iGroupId);
                                        segmentGraphic.IsDefaultSegment = false;
                                        segmentGraphic.UpdateIsDefaultSegment(S, iGroupId);
                                        segmentGraphic.IsOCPSegment = false;
                                        segmentGraphic.UpdateIsOCPSegment();
                                    }
                                }
                                else
                                {
                                    //  OCP isn't none
                                    if (segmentGraphic.IsOCPSegment)
                                    {
                                        //if the segment is OCP segment
                                        if (!SelectOCPGraphic(doc, fiGraphic, false, out S, out sOCPType, out iGroupId))
                                        {
                                            return;
                                        }
                                        segmentGraphic.IsOCPSegment = true;
                                        segmentGraphic.IsDefaultSegment = false;
                                        segmentGraphic.UpdateModelandFeederOCP(S, sOCPType, iGroupId);
                                    }
                                    else
                                    {
                                        //if the segment is feeder segment
                                        if (!SelectFeederGraphic(doc, fiGraphic, out S, out sOCPType, out iGroupId))
                                        {
                                            return;
                                        }
                                        segmentGraphic.IsDefaultSegment = false;
                                        segmentGraphic.UpdateIsDefaultSegment(S, iGroupId);
                                    }
                                }
                            }
                            else
                            {
                                //  no OCP
                                if (!SelectFeederGraphic(doc, fiGraphic, out S, out sOCPType, out iGroupId))
                                {
                                    return;
                                }

                                segmentGraphic.ChangeFeederIdFromNone(S, sOCPType, iGroupId);
                                if (!segmentGraphic.ChangeOCPFromNone(S, sOCPType, iGroupId))
                                {
                                    return;
                                }
                                segmentGraphic.IsDefaultSegment = false;
                                segmentGraphic.UpdateIsDefaultSegment(S, iGroupId);
                            }
                        }
                    }
                    else
                    {
                        // Any answer other than 1 or 2 ends the command.
                        return;
                    }

                }


                //-----------------------------------------------
                //  Got new families, now handle length of graphic

                if (bWasDefaultSegment)
                {
                    // The split may return a second instance; when it does, the rest of the method
                    // works on that new piece instead of the original.
                    XYZ OCPDir = null;
                    FamilyInstance fiGraphic2;
                    if (SplitSegment(fiGraphic, view, ref OCPDir, out fiGraphic2))
                    {
                        if (fiGraphic2 != null)
                        {
                            fiGraphic = fiGraphic2;
                        }
                    }
                }



                // Only LoadFeederSegmentGraphic fills fs; on the None path it stays null and
                // InsertBreakerLabel receives null.
                fs = null;


                // compute feeder graphic length

                double LengthOfGraphic = 1;
                // The current length is read before the symbol swap so it can be written back
                // afterwards; a missing parameter gives a length of 1.
                Parameter p = fiGraphic.LookupParameter(SegmentLength);
                if (p != null)
                {
                    LengthOfGraphic = p.AsDouble();
                }

      
                // point of attachment, measured from right or bottom

                double OldPoA = 0;
                // A stored point of attachment of 0 counts as none and sends the code to the
                // centering rule below.
                Parameter p1 = fiGraphic.LookupParameter(SymbolLocation);
                if (p1 != null)
                {
                    OldPoA = p1.AsDouble();
                }


                // load new graphics

                // create new symbols and load families into project
      
                bool bWasNone = false;
                // Choosing the None graphic loads the default segment family instead of a file,
                // and its type is matched to the instance later.
                if (S == FeederGraphics.NoneFile)
                {
                    fsOCP = LoadDefaultFeederSegmentGraphic(doc, true);
                    bWasNone = true;
                }
                else
                {


                    // The OCP symbol and the label symbol come back together, from the cache when
                    // this graphic and type were loaded before.
                    LoadFeederSegmentGraphic(S, sOCPType, doc, out fsOCP, out fs, true);
                }



               
                // A null OCP symbol rolls the whole group back, undoing any transactions already
                // committed in it, so the segment is left as it was.
                if (fsOCP != null)
                {
                    using (Transaction trans1 = new Transaction(doc))
                    {
                        trans1.Start("Grouped");

                        // transfer the length 
                        DMUtil.SetParam(fiGraphic, SegmentLength, LengthOfGraphic);

                        // The default family loaded for None is matched to the existing instance's
                        // type before it is assigned.
                        if (bWasNone)
                        {
                            fsOCP = MatchFamilySymbolType(fsOCP, fiGraphic);
                        }

                        //  set graphic before setting point of attachment 
                        fiGraphic.Symbol = fsOCP;

                        // restore the length
                        DMUtil.SetParam(fiGraphic, SegmentLength, LengthOfGraphic);


                        // InitSymbolLocation moves the symbol only when the value is nonzero and
                        // larger than the current one, so restoring a smaller stored point does
                        // nothing.
                        if (OldPoA != 0)
                        {
                            //  restore the point of attachment if it was stored
                            fiGraphic.InitSymbolLocation(OldPoA, trans1);
                        }
                        else
                        {
                            // The count check keeps iGroupId inside GroupList. A -1 id, an added
                            // graphic or a non-SEGMENT group all lead to centering. For example, a
                            // length of 4 puts the symbol at 2.
                            bool bIsNormalGroup = !bWasDefaultSegment
                                && iGroupId != -1
                                && FeederGraphics.GroupList.Count >= iGroupId + 1
                                && FeederGraphics.GroupList[iGroupId].Type == FeederGraphics.Group.GroupType.SEGMENT;

                            if (!bIsNormalGroup)
                            {
                                fiGraphic.InitSymbolLocation(LengthOfGraphic * 0.5, trans1);
                            }
                        }



                        // flip graphic if old graphic was flipped

                        if (bWasDefaultSegment)
                        {
                            // Only the split path flips the new graphic, matching it to the
                            // segment it was split from.
                            OCPFlipSymbol(ref fiGraphic);
                        }


                        // fix vertical

                        SetVertical(fiGraphic, trans1);

                       

                        // delete breaker label
                        ElementClassFilter fliterTag = new ElementClassFilter(typeof(IndependentTag));

                        // Tags on the segment marked as OCP labels are removed before a new label
                        // is inserted; a tag whose Delete throws ArgumentException is left and the
                        // loop goes on.
                        foreach (ElementId id in fiGraphic.GetDependentElements(fliterTag))
                        {
                            IndependentTag tag = doc.GetElement(id) as IndependentTag;
                            if (tag != null)
                            {
                                DMElementInfo tagInfo = ElementInfo.GetOneLineLabelInfo(tag);

                                if (tagInfo.GetBool("bOCPLabel"))
                                {
                                    try
                                    {
                                        doc.Delete(id);
                                    }
                                    catch (System.ArgumentException)
                                    {
                                    }
                                }
                            }
                        }

                        // The default-segment state is stored from the None flag, the chosen file
                        // and the group id before the transaction commits.
                        SetIsDefaultSegment(fiGraphic, bWasNone, S, iGroupId);


                        trans1.Commit();


                        // The label is inserted after trans1 has committed, so it is not part of
                        // that transaction but still inside the group.
                        InsertBreakerLabel(fiGraphic, fs, view.Id);

                        // An OCP segment's change is copied to the same circuit's OCP segments on
                        // other views; the circuit id comes from the segment's own info record.
                        if (segmentGraphic.IsOCPSegment)
                        {
                            DMElementInfo segmentInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiGraphic);
                            ElectricalSystem circuit = doc.GetElement(segmentInfo.GetId("idCircuit")) as ElectricalSystem;
                            if (circuit != null)
                            {
                                UpdateAllOCPSegmentsOnAllViews(circuit, fiGraphic.OwnerViewId);
                            }
                        }
                        // Feeder ID segments get the same spread across views through their own
                        // update call.
                        if (segmentGraphic.IsFeederIdSegment)
                        {
                            DMElementInfo segmentInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiGraphic);
                            ElectricalSystem circuit = doc.GetElement(segmentInfo.GetId("idCircuit")) as ElectricalSystem;
                            if (circuit != null)
                            {
                                UpdateAllFeederIdSegmentsOnAllViews(circuit, fiGraphic.OwnerViewId);
                            }
                        }
                    }
                    // Assimilate merges every transaction in the group into one undo entry named
                    // after the command.
                    transGroup.Assimilate();
                }
                else
                {
                    transGroup.RollBack();
                }
            }

        }


        public static void LoadFeederSegmentGraphic(string sGraphic, string sOCPType, Document doc, out FamilySymbol fsOCP, out FamilySymbol fsLabel, bool bDisplayWarning)
        {
            // Both outputs start null, so an early return or a failed load hands back nulls.
            fsOCP = null;
            fsLabel = null;
            // An empty graphic name loads nothing and leaves both symbols null.
            if (sGraphic == "")
            {
                return;
            }

            Tuple<FamilySymbol, FamilySymbol> fsFeederCached;
            // The cache is optional; with no cache every call opens the graphic file. The key
            // joins graphic and type, so "A" with type "B" is stored as "A:B".
            if (FeederSegmentGraphicCache != null && 
                FeederSegmentGraphicCache.TryGetValue(sGraphic + ":" + sOCPType, out fsFeederCached)
                )
            {
                fsOCP = fsFeederCached.Item1;
                fsLabel = fsFeederCached.Item2;
            }
            else
            {
                // open group in separate document




                Document docGraphic = OpenProjectFile(sGraphic, doc);
                // The try makes sure the opened graphic document is closed even if loading or
                // collecting throws.
                try
                {
                    

                    // The OCP symbol is loaded from the opened file into the target document;
                    // LoadGraphic receives the document even when opening it gave null.
                    fsOCP = LoadGraphic(docGraphic, sGraphic, doc, sOCPType, bDisplayWarning);

                    if (docGraphic != null)
                    {
                        // The first electrical circuit tag in the graphic file decides the label
                        // family, so a file with several such tags uses whichever the collector
                        // returns first.
                        FilteredElementCollector filteredElementCollector = new FilteredElementCollector(docGraphic);
                        filteredElementCollector.OfCategory(BuiltInCategory.OST_ElectricalCircuitTags);
                        filteredElementCollector.OfClass(typeof(IndependentTag));

                        if (filteredElementCollector.Count() != 0)
                        {
                            Element elementIndependentTag = filteredElementCollector.First();

                            IndependentTag independentTag = elementIndependentTag as IndependentTag;

                            if (independentTag != null)
                            {
                                // The tag's type is read through its symbol parameter, then the
                                // family of that type is loaded by name into the target document.
                                FamilySymbol familySymbol = docGraphic.GetElement(independentTag.GetParamId(BuiltInParameter.SYMBOL_ID_PARAM)) as FamilySymbol;
                                if (familySymbol != null)
                                {
                                    fsLabel = LoadFamily(doc, familySymbol.Family.Name, familySymbol.Name, "", false, true);
                                }
                            }
                        }

                        // The document is closed here on the normal path; the finally block closes
                        // it again only if it is still valid, which covers an exception before
                        // this line.
                        docGraphic.Close(false);
                    }


                        if (FeederSegmentGraphicCache != null)
                    {
                        // The result is stored even when one or both symbols are null, so later
                        // calls with the same key reuse it without reopening the file.
                        FeederSegmentGraphicCache.Add(sGraphic + ":" + sOCPType, 
                            new Tuple<FamilySymbol, FamilySymbol>(fsOCP, fsLabel));
                    }
                }
                finally
                {
                    if (docGraphic != null && docGraphic.IsValidObject)
                    {
                        // A failure while closing in cleanup is swallowed so it cannot hide an
                        // exception from the try block.
                        try
                        {
                            docGraphic.Close(false);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }



        public static void InitSymbolLocation(this FamilyInstance fiFeederSegment, double dSymbolLocation, Transaction trans)
        {
            // The symbol is moved only forward: with a current location of 1.5, a request of 2
            // sets it, while a request of 1 or 0 leaves it unchanged.
            if (dSymbolLocation != 0 && dSymbolLocation > fiFeederSegment.GetParamDouble(OneLineDiagram.SymbolLocation))
            {
                SetSymbolLocation(fiFeederSegment, dSymbolLocation, trans);
            }
        }


        //---------------------------------------------------------------------------------------------------
        //
        //
        // Catalog stuff
        //
        //
        //---------------------------------------------------------------------------------------------------

        public static List<Tuple<FamilyInstance, FamilyInstance>> GetDevicesOnCircuitInOneLine(ElectricalSystem es, ElementId idView)
        {
            // An empty list is returned, not null, when the circuit is missing or no longer valid.
            List<Tuple<FamilyInstance, FamilyInstance>> devices = new List<Tuple<FamilyInstance, FamilyInstance>>();
            if (es == null || !es.IsValidObject)
            {
                return devices;
            }
            Document doc = es.Document;

            // Each element on the circuit is paired with every one-line device of it drawn in the
            // given view, so one model device can appear in several tuples.
            foreach (Element e in Circuit.ElectricalSystem_Elements(es))
            {
                FamilyInstance fiModelDevice = e as FamilyInstance;
                if (fiModelDevice != null)
                {
                    DMElementInfo deviceInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(fiModelDevice);

                    // The OL_Device ids are the one-line instances drawn for that model element;
                    // stale ids resolve to null and are skipped.
                    foreach (ElementId id in deviceInfo.GetIdList("OL_Device"))
                    {
                        FamilyInstance oneLineDevice = doc.GetElement(id) as FamilyInstance;
                        if (oneLineDevice != null && oneLineDevice.OwnerViewId == idView)
                        {
                            {
                                devices.Add(new Tuple<FamilyInstance, FamilyInstance>(fiModelDevice, oneLineDevice));
                            }
                        }
                    }
                }
            }
            return devices;
        }
    

        // Redraw feeder commands


        public static void RedrawFeederFree(UIDocument uidoc, string commandName)
        {
            RedrawFeederFreeImpl(uidoc, commandName);
        }

        public static bool RedrawFeeder_GetFamilyTypeFromFeeder(FamilyInstance fiFeeder, out string sFamily, out string sType)
        {
            // Both outputs start empty so each false return hands back empty strings.
            sFamily = "";
            sType = "";


            if (fiFeeder == null || !fiFeeder.IsValidObject)
            {
                return false;
            }


            var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
            // The feeder's circuit comes from the circuit id stored in its one-line info record.
            ElectricalSystem es = fiFeeder.Document.GetElement(info.GetId("idCircuit")) as ElectricalSystem;
            if (es == null || !es.IsValidObject)
            {
                return false;
            }

            // A circuit that Circuit.IsFeeder accepts returns false with empty outputs, as the
            // existing comment notes.
            if (Circuit.IsFeeder(es))
            {
                //  no connected OCP, so return false

                return false;
            }

            // True is returned after this call whatever it writes into the outputs.
            GetOCPFamilyAndType(es, out sFamily, out sType);

            return true;
        }


        public static void RedrawFeederAutomatic(UIDocument uidoc, string commandName)
        {
            RedrawFeederAutomaticImpl(uidoc, commandName);
        }




        // Determine bounding box of each equipment detail item
        // Be aware some one-line graphics don't have as many connectors as they could (mostly because the connectors might not line up)

        public static List<BoundingBoxXYZ> FindEquipmentDetailItems(View viewOneLine)
        {
            // One box is added per qualifying item, then the list is sorted by BoundingBoxComparer
            // before it is returned.
            List<BoundingBoxXYZ> bbInfo = new List<BoundingBoxXYZ>();

            // Gather all of the equipment detail items within the diagram

            FilteredElementCollector fcItems = new FilteredElementCollector(viewOneLine.Document, viewOneLine.Id);
            fcItems.OfCategory(BuiltInCategory.OST_DetailComponents);
            fcItems.OfClass(typeof(FamilyInstance));
            fcItems.OwnedByView(viewOneLine.Id);

            foreach (var itemDetail in fcItems)
            {
                var fi = itemDetail as FamilyInstance;
                if (fi != null)
                {
                    var info = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                    // Items marked as one-line feeders are skipped, leaving only equipment
                    // graphics.
                    if (!info.GetBool("bOneLineFeeder"))
                    {
                        // Each box is built with BoundingBoxWithLabels for the view, so the item's
                        // labels count toward its extent.
                        bbInfo.Add(itemDetail.BoundingBoxWithLabels(viewOneLine, true));
                    }
                }
            }

            bbInfo.Sort(new BoundingBoxComparer());

            return bbInfo;
        }




        public static void SingleLineMove(UIDocument uidoc, string commandName)
        {
            FamilyInstance fiDevice;
            FamilyInstance fiFeederSegment;

            // The pick yields either a device or a feeder segment; a cancelled or failed pick ends
            // the command.
            if (!SelectOneLineElement("Select " + OneLineDiagram.ViewLabelName + " diagram item to move:", uidoc, out fiDevice, out fiFeederSegment))
            {
                return;
            }
            // A device is checked first, so when both outputs are set the equipment move runs and
            // the segment is ignored.
            if (fiDevice != null)
            {
                SingleLineEquipmentMove(uidoc, commandName, fiDevice);
            }
            else if (fiFeederSegment != null)
            {
                FeederSegmentMove(uidoc, commandName, fiFeederSegment);
            }
        
        }

        public static void EquipmentMoveCommand(UIDocument uidoc, string commandName)
        {
            EquipmentMoveCommandImpl(uidoc, commandName);
        }
        public static void SegmentMoveCommand(UIDocument uidoc, string commandName)
        {
            SegmentMoveCommandImpl(uidoc, commandName);
        }


        // move a feeder segment
        public static void FeederSegmentMove(UIDocument uidoc, string commandName, FamilyInstance fiSegment)
        {
            var doc = uidoc.Document;
            View view = doc.ActiveView;

            // A null or deleted segment ends the command before any point is picked.
            if (fiSegment == null || !fiSegment.IsValidObject)
            {
                return;
            }

            XYZ P1, P2;

            // The segment's two end points set the line it is offset from; if they cannot be read
            // nothing happens.
            if (GetFeederPoints(fiSegment, out P1, out P2))
            {
                XYZ newP;
                try
                {
                    // Cancelling the point pick ends the command quietly.
                    newP = uidoc.Selection.PickPoint("Specify new location for feeder segment:");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return;
                }

                XYZ P3;
                // P3 is where the segment's line meets a line through the picked point, turned a
                // quarter turn from the segment. For a segment from (0,0) to (10,0) and a pick at
                // (4,3), if the lines meet at (4,0), the offset is (0,3).
                if (DMUtil.Inters(P1, P2, newP, DMUtil.Polar(newP, DMUtil.Angle(P1, P2) + Math.PI / 2, 12), out P3))
                {
                    using (TransactionGroup transGroup = new TransactionGroup(doc, commandName))
                    {
                        using (Transaction t1 = new Transaction(doc, "trans"))
                        {
                            // The group starts before the transaction inside it, so the offset
                            // becomes one undo entry named after the command.
                            transGroup.Start();

                            t1.Start();
                            // Only the perpendicular part of the move is applied, so the segment
                            // slides sideways and keeps its direction.
                            FeederOffset(fiSegment, P1, P2, newP - P3, view, false, t1);
                            t1.Commit();

                            transGroup.Assimilate();
                        }
                    }
                }
            }
        }





    }
}
