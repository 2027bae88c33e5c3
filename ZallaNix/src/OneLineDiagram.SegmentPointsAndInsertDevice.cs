/*
 * Keeps feeder-segment family instances in a one-line diagram in step with new endpoints, and
 * places one-line graphics for model devices into a drafting view. SetSegmentPoints works out
 * which end changes and hands off to SetSegmentStart or SetSegmentEnd. Those two read the current
 * endpoints through GetFeederPoints, then translate or rotate the instance and its tags, write the
 * new length through SetSegmentLength and re-place the symbol through SetSymbolLocation. All of
 * these take the caller's already started transaction and commit and restart it part-way, so the
 * edit is saved in several pieces. InsertDevice runs inside one TransactionGroup: it picks the
 * device, the drafting view and the graphic, inserts the family and links it, then erases and
 * redraws the feeders.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Routines, related to stuffing FamilyInstance with custom graphic and connect to either distribution equipment or
    /// wall, or transformer.
    /// </summary>
    public static partial class OneLineDiagram
    {
        #region Segments/ Feeders
        /// <summary>
        /// Sets new length of the feeder segment.
        /// </summary>
        /// <param name="fiFeederSegment">The feeder segment.</param>
        /// <param name="dLength">New length for the segment.</param>
        /// <trans>A started transaction - since we need to commit it and start again for the DistributionEquipment.
        /// </trans>
        public static void SetSegmentLength(FamilyInstance fiFeederSegment, double dLength, Transaction trans)
        {
            // A segment that is not editable is left alone, and the caller's transaction is
            // neither committed nor restarted.
            if (!fiFeederSegment.IsEditable()) return;
            // The tags are gathered before the length parameter changes, so each tag's head
            // position is the one the user last saw.
            Document doc = fiFeederSegment.Document;
            //Collect Tags
            var l = new List<Tuple<IndependentTag, XYZ>>();
            // Only the IndependentTag elements that depend on this segment are collected; other
            // dependents are left untouched.
            foreach (ElementId id in fiFeederSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
            {
                var tag = doc.GetElement(id) as IndependentTag;
                if (tag != null)
                {
                    // Each tag is stored with a copy of its head position, so the position can be
                    // written back after the commit.
                    l.Add(new Tuple<IndependentTag, XYZ>(tag, tag.TagHeadPosition));
                }
            }
            //Change the length
            DMUtil.SetParam(fiFeederSegment, SegmentLength, dLength);
            // The caller must pass a started transaction. Committing here makes the new length
            // take effect, and restarting the same Transaction object lets the tag positions and
            // any later steps run in a fresh transaction for the same caller.
            trans.Commit();
            trans.Start();
            //Set Tags
            foreach (var t in l)
            {
                // Each tag head is put back at the point recorded before the length change.
                t.Item1.TagHeadPosition = t.Item2;
            }
        }

        /// <summary>
        /// Sets points of the feeder segment.
        /// </summary>
        /// <param name="fiFeederSegment">The feeder segment.</param>
        /// <param name="p1New">New start point.</param>
        /// <param name="p2New">New end point.</param>
        /// <trans>A started transaction - since we need to commit it and start again for the DistributionEquipment.
        /// </trans>
        public static void SetSegmentPoints(FamilyInstance fiFeederSegment, XYZ p1New, XYZ p2New, Transaction trans)
        {
            // A segment that is not editable is skipped here, before any endpoint matching.
            if (!fiFeederSegment.IsEditable()) return;

            XYZ a, b;
            // If the current endpoints cannot be read, nothing is moved.
            if (GetFeederPoints(fiFeederSegment, out a, out b))
            {
                // When one existing endpoint already equals one of the new points, only the other
                // end has to change. For example, with a=(0,0), b=(10,0), p1New=(0,0) and
                // p2New=(10,5), a matches p1New, so only the end moves, to (10,5).
                if (a.Eq(p1New))
                {
                    // The start stays at a, and the end takes the other new point.
                    SetSegmentEnd(fiFeederSegment, p2New, trans);
                }
                else if (a.Eq(p2New))
                {
                    // Here a matches p2New, so the start stays at a and the end takes p1New. The
                    // segment keeps its original start and does not swap direction.
                    SetSegmentEnd(fiFeederSegment, p1New, trans);
                }
                else if (b.Eq(p1New))
                {
                    // The end point b is shared, so it stays where it is and the start is moved to
                    // the other new point.
                    SetSegmentStart(fiFeederSegment, p2New, trans);
                }
                else if (b.Eq(p2New))
                {
                    // The end point b matches p1New, so the start goes to p2New and b stays as the
                    // end.
                    SetSegmentStart(fiFeederSegment, p1New, trans);
                }
                else
                {
                    // No endpoint is shared. The whole segment is first translated so that its
                    // start lands on p1New, which moves the end by the same offset. SetSegmentEnd
                    // then reads the points again and pulls the end to p2New.
                    fiFeederSegment.Move(a, p1New, false);   //Move to new start location, disregarding tag rotation.
                    SetSegmentEnd(fiFeederSegment, p2New, trans);
                }
            }
        }


        /// <summary>
        /// Sets the start point of the feeder segment.
        /// </summary>
        /// <param name="fiFeederSegment">The feeder segment.</param>
        /// <param name="p1New">New start point.</param>
        /// <trans>A started transaction - since we need to commit it and start again for the DistributionEquipment.
        /// </trans>
        public static void SetSegmentStart(FamilyInstance fiFeederSegment, XYZ p1New, Transaction trans)
        {
            // A segment that is not editable is skipped here, before any endpoint is read or
            // changed.
            if (!fiFeederSegment.IsEditable()) return;

            XYZ p1, p2;
            // p1 and p2 are the current start and end. They are needed both for the translation
            // and for the old direction.
            if (GetFeederPoints(fiFeederSegment, out p1, out p2))
            {
                // An unchanged start returns before the caller's transaction is committed.
                if (p1.Eq(p1New)) return;   //no change
                // Moving the start onto the end would give a zero-length segment, so the instance
                // is deleted instead, and nothing else runs.
                if (p1New.Eq(p2))
                {
                    //It is null
                    fiFeederSegment.Document.Delete(fiFeederSegment.Id);
                }
                else
                {
                    //Getting the symbol location
                    double dSymbolLocation = 0;
                    // The old symbol location is read before the move. It stays 0 when the family
                    // has no such parameter, and in that case the symbol branch below is skipped.
                    Parameter parSymbolLocation = fiFeederSegment.LookupParameter(SymbolLocation);
                    if (parSymbolLocation != null)
                    {
                        dSymbolLocation = parSymbolLocation.AsDouble();
                    }
                    //Move
                    fiFeederSegment.Move(p1, p1New, false);   //Move to new start location, disregarding tag rotation.

                    //Update Length
                    SetSegmentLength(fiFeederSegment, p1New.DistanceTo(p2), trans);

                    // After the translation the instance still points along its old direction. The
                    // angle from the new start to the fixed end, minus the old angle, is the
                    // rotation needed about the new start.
                    double dAngleOld = DMUtil.Angle(p1, p2);
                    double dAngle = DMUtil.Angle(p1New, p2);
                    XYZ symbolLocationPoint = DMUtil.Polar(p1New, dAngleOld, p1New.DistanceTo(p2));

                    // Direction changes smaller than 0.01, in DMUtil.Angle's units, count as no
                    // rotation. For example, moving the start of (0,0)->(10,0) to (3,0) keeps the
                    // angle, so only the symbol location is adjusted.
                    if (!dAngleOld.Eq(dAngle, 0.01))
                    {
                        //Rotate device
                        List<Tuple<IndependentTag, XYZ>> l = new List<Tuple<IndependentTag, XYZ>>();

                        // Each dependent tag is first shifted by the same offset as the start,
                        // without rotation. Its head position is then recorded, so the tag can be
                        // put back after the segment is rotated.
                        foreach (ElementId id in fiFeederSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                        {
                            var tag = fiFeederSegment.Document.GetElement(id) as IndependentTag;
                            if (tag != null)
                            {
                                DMUtil.Move(tag, p1, p1New, false); //Move without rotation
                                l.Add(new Tuple<IndependentTag, XYZ>(tag, tag.TagHeadPosition));    //Store tag head position after rotation.
                            }
                        }

                        //rotate 
                        ElementTransformUtils.RotateElement(fiFeederSegment.Document, fiFeederSegment.Id,
                            Line.CreateBound(p1New, new XYZ(p1New.X, p1New.Y, 10)),
                            dAngle - dAngleOld);

                        //move tags
                        foreach (var t in l)
                        {
                            // After the segment is rotated, each tag is moved back to its recorded
                            // head point. It is then rotated by the same angle about the same
                            // vertical axis through the new start, so tag and segment keep their
                            // relative angle.
                            IndependentTag tag = t.Item1;
                            XYZ taghh = t.Item2;

                            //Move back to where it belongs.
                            DMUtil.Move(tag, taghh - tag.TagHeadPosition, false);

                            //now the angle between is the same
                            ElementTransformUtils.RotateElement(fiFeederSegment.Document, tag.Id,
                                Line.CreateBound(p1New, new XYZ(p1New.X, p1New.Y, 10)), dAngle - dAngleOld);
                        }

                        // SetVertical gets the caller's transaction in this path, whereas
                        // SetSegmentEnd passes null.
                        SetVertical(fiFeederSegment, trans);
                    }
                    else if (parSymbolLocation != null)
                    {
                        // The old symbol point lies dSymbolLocation along the old direction from
                        // the old start. Committing here means SetSymbolLocation finds no started
                        // transaction, so it will not commit or restart the caller's transaction
                        // itself; the transaction is restarted after the call.
                        var p1Symbol = DMUtil.Polar(p1, dAngleOld, dSymbolLocation);
                        trans.Commit();
                        // If the old symbol point still lies ahead of the new start, its distance
                        // from the new start becomes the location. Example: p1=(0,0), p2=(10,0),
                        // symbol at 4 gives the point (4,0). A new start at (2,0) gives a location
                        // of 2.
                        if (DMUtil.Angle(p1New, p1Symbol).Eq(dAngleOld, 0.01))
                        {
                            SetSymbolLocation(fiFeederSegment, p1New.DistanceTo(p1Symbol), trans);
                        }
                        else
                        {
                            // The symbol would now fall behind the new start, so it is reset to
                            // the midpoint. Example: a new start at (6,0) with the end at (10,0)
                            // gives 4 × 0.5 = 2.
                            SetSymbolLocation(fiFeederSegment, p1New.DistanceTo(p2) * 0.5, trans);
                        }
                        // Restarts the caller's transaction, so it is started again when this
                        // method returns, as it was on entry.
                        trans.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Sets the symbol-location parameter in its own transaction. Any started caller
        /// transaction is committed first and restarted at the end under the name "trans". If the
        /// commit comes back rolled back, the value is retried as half the segment length. A null
        /// or unstarted trans is never started here.
        /// </summary>
        public static void SetSymbolLocation(this FamilyInstance segment, double locationValue, Transaction trans)
        {
            // transResume records whether this call committed the caller's transaction, so that
            // only that case is restarted.
            bool transResume = false;
            if (trans != null)
            {
                if (trans.HasStarted())
                {
                    transResume = true;
                    trans.Commit(); //will be restarted at the end, if needed.
                }
            }
            // If the family has no symbol-location parameter, only the commit and restart of the
            // caller's transaction take place.
            var par = segment.LookupParameter(OneLineDiagram.SymbolLocation);
            if (par != null)
            {
                // A nested transaction is used so that a failure can roll back just this parameter
                // change without affecting the caller's committed work.
                using (var transaction = new Transaction(segment.Document, "trans"))
                {
                    FailureHandlingOptions failOpt = transaction.GetFailureHandlingOptions();

                    // The RollbackOnWarning preprocessor is attached to the commit's failure
                    // handling, and the result is read from the commit status.
                    RollbackOnWarning rw = new RollbackOnWarning();
                    failOpt.SetFailuresPreprocessor(rw);

                    // Clearing after rollback discards the failures of a rolled-back commit, so
                    // the fallback below can start a clean transaction.
                    failOpt.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(failOpt);

                    transaction.Start();
                    par.Set(locationValue);
                    // A Committed status keeps the requested value. Only RolledBack triggers the
                    // fallback.
                    var status = transaction.Commit();
                    if (status == TransactionStatus.RolledBack) //It was wrong failure auto-moving 
                    {
                        // Fallback to the midpoint of the current segment. For example, endpoints
                        // 8 apart give 4. If the endpoints cannot be read, the parameter keeps its
                        // previous value.
                        if (GetFeederPoints(segment, out var start, out var end))
                        {
                            transaction.Start();
                            // The same failure options are applied again to the restarted
                            // transaction. The status of this second commit is not checked.
                            transaction.SetFailureHandlingOptions(failOpt);
                            par.Set(start.DistanceTo(end) * 0.5);
                            transaction.Commit();
                        }
                    }
                }
            }
            // The caller's transaction is restarted only if it was committed above, so callers get
            // back a started transaction whenever they passed one in.
            if (trans != null && transResume)
            {
                trans.Start("trans");
            }
        }


        /// <summary>
        /// Sets the end point of the feeder segment.
        /// </summary>
        /// <param name="fiFeederSegment">The feeder segment.</param>
        /// <param name="p2New">New end point.</param>
        /// <trans>A started transaction - since we need to commit it and start again for the DistributionEquipment.
        /// </trans>
        public static void SetSegmentEnd(FamilyInstance fiFeederSegment, XYZ p2New, Transaction trans)
        {
            // A segment that is not editable is skipped here, before any endpoint is read or
            // changed.
            if (!fiFeederSegment.IsEditable()) return;

            XYZ p1, p2;
            // The start p1 stays fixed here, so no translation is needed, only a length change and
            // possibly a rotation about p1.
            if (GetFeederPoints(fiFeederSegment, out p1, out p2))
            {
                // An unchanged end returns before the caller's transaction is committed.
                if (p2.Eq(p2New)) return;   //no change
                // A new end equal to the start would give a zero-length segment, so the instance
                // is deleted.
                if (p1.Eq(p2New))
                {
                    //It is null
                    fiFeederSegment.Document.Delete(fiFeederSegment.Id);
                }
                else
                {
                    //Getting the symbol location
                    double dSymbolLocation = 0;
                    // The symbol location is captured before SetSegmentLength commits, so the old
                    // value can be compared with the new length.
                    Parameter parSymbolLocation = fiFeederSegment.LookupParameter(SymbolLocation);
                    if (parSymbolLocation != null)
                    {
                        dSymbolLocation = parSymbolLocation.AsDouble();
                    }
                    //Update Length
                    SetSegmentLength(fiFeederSegment, p1.DistanceTo(p2New), trans);

                    // The angle difference between p1->p2 and p1->p2New is the rotation applied
                    // about the vertical axis through p1. For example, (0,0)->(10,0) with a new
                    // end at (0,10) turns the segment by a quarter turn.
                    double dAngleOld = DMUtil.Angle(p1, p2);
                    double dAngle = DMUtil.Angle(p1, p2New);

                    // A direction change below 0.01 means only the length and symbol location
                    // change.
                    if (!dAngleOld.Eq(dAngle, 0.01))
                    {
                        //rotate 
                        ElementTransformUtils.RotateElement(fiFeederSegment.Document, fiFeederSegment.Id,
                            Line.CreateBound(p1, new XYZ(p1.X, p1.Y, 10)), dAngle - dAngleOld);

                        //move tags
                        foreach (ElementId id in fiFeederSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                        {
                            // Tags are rotated about the same axis and by the same angle as the
                            // segment. They are not translated first, because the start point did
                            // not move.
                            var tag = fiFeederSegment.Document.GetElement(id) as IndependentTag;
                            //Rotate tags
                            if (tag != null)
                            {
                                ElementTransformUtils.RotateElement(fiFeederSegment.Document, tag.Id,
                                    Line.CreateBound(p1, new XYZ(p1.X, p1.Y, 10)), dAngle - dAngleOld);
                            }
                        }
                        // SetVertical is passed null here, unlike in SetSegmentStart.
                        SetVertical(fiFeederSegment, null);
                    }
                    if (parSymbolLocation != null)
                    {
                        // A symbol that would lie past the new end is reset to the midpoint.
                        // Example: an old location of 6 with a new length of 5 gives 2.5.
                        // Otherwise the old value is written again through SetSymbolLocation,
                        // which applies its own rollback fallback.
                        if (dSymbolLocation > p1.DistanceTo(p2New))
                        {
                            SetSymbolLocation(fiFeederSegment, p1.DistanceTo(p2New) * 0.5, trans);
                        }
                        else
                        {
                            SetSymbolLocation(fiFeederSegment, dSymbolLocation, trans);
                        }
                    }
                }
            }
        }
        #endregion

        #region Importing graphic in to FamilyInstance of EquipmentDetailItem
        /// <summary>
        /// Imports 2D graphic for distribution equipment to the 'equipmentDetailItem'. Links equipmentDetailItem to distribution equipment.
        /// </summary>
        /// <param name="fiModel">The distribution equipment model instance.</param>
        /// <param name="fiOneLineDiagram">The one line diagram device instance.</param>
        /// <param name="GroupId">The database Id of the 2D graphic SOURCE.</param>
        /// <param name="File">The path to the 2D graphic SOURCE.</param>
        public static void LinkNewGraphicToDistributionEquipment(FamilyInstance fiModel, FamilyInstance fiOneLineDiagram, int GroupId, string File)
        {
            // All three linking steps run in one transaction, so they are committed together. If
            // any step throws, the transaction is disposed without a commit and Revit rolls it
            // back.
            Document doc = fiModel.Document;
            using (Transaction trans = new Transaction(doc, "LinkNewGraphicToDistributionEquipment"))
            {
                trans.Start();
                // LinkNewGraphicToDistributionEquipmentImpl runs first, before InitOneLineInstance
                // and TransferData.
                LinkNewGraphicToDistributionEquipmentImpl(fiModel);
                InitOneLineInstance(fiOneLineDiagram, fiModel, GroupId, File, false);
                TransferData(fiModel, fiOneLineDiagram, true);
                trans.Commit();
            }
        }
        #endregion

        #region Erasing obsolete electrical circuits and feeders
        /// <summary>
        /// Erases electrical circuits and feeders in one line diagram view, which were inserted previously to model
        /// (Should be called before InsertCircuitsAndFeeders)
        /// </summary>
        /// <param name="fiModel">The distribution equipment model instance.</param>
        /// <param name="view">The drafting view in which to erase electrical circuits and feeders.</param>
        public static void EraseCircuitsAndFeeders(FamilyInstance fiModel, View view)
        {
            // For each feeder circuit of the equipment, the one-line feeders found for it in the
            // view are deleted, with one transaction per circuit that has any. A feeder whose
            // recorded downstream device is a different element is kept.
            Document doc = fiModel.Document;
            foreach (ElectricalSystem circuit in DistributionEquipment.FindFeeders(fiModel))
            {
                List<FamilyInstance> feeders = FeederFromCircuit(circuit, view.Id);
                if (feeders.Count > 0)
                {
                    using (Transaction trans = new Transaction(doc, "Erasing existing feeder"))
                    {
                        trans.Start();
                        foreach (FamilyInstance feeder in feeders)
                        {
                            // The downstream device id stored with the feeder decides whether the
                            // feeder belongs to this equipment.
                            DMElementInfo eiFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feeder);
                            ElementId IdPanel;
                            // Example: a feeder recorded with fiModel as its downstream device is
                            // deleted. One recorded with another panel is kept. One with no
                            // recorded id is deleted.
                            if (eiFeeder.TryGetId("idDeviceDownstream", out IdPanel))
                            {
                                if (IdPanel == fiModel.Id)
                                {
                                    doc.Delete(feeder.Id);
                                }
                            }
                            else
                            {
                                doc.Delete(feeder.Id);
                            }
                        }
                        trans.Commit();
                    }
                }
            }
        }
        #endregion

        #region Inserting electrical circuits and feeders, which is connected to fiModel
        /// <summary>
        /// Inserts the circuits and feeders for the specifies distribution equipment, which is connected to fiModel. The drafting view does not have to
        /// be equal to fiModel.OwnerView.
        /// (Should be called after EraseCircuitsAndFeeders)
        /// </summary>
        /// <param name="fiModel">The distribution equipment model instance.</param>
        /// <param name="fiOneLineDiagram">The one line diagram distribution equipment instance.</param>
        /// <param name="view">The drafting view in which to insert electrical circuits and feeders.</param>
        public static void InsertCircuitsAndFeeders(FamilyInstance fiModel, FamilyInstance fiOneLineDiagram, View view)
        {
            // The existing equipment detail item bounds are collected once and handed to every
            // InsertFeeder call below.
            Document doc = fiModel.Document;

            List<BoundingBoxXYZ> bounds = FindEquipmentDetailItems(view);

            // Panels get three passes: the feeder from upstream, feeders to panels fed from this
            // one, and circuits to other devices drawn in the view. Other equipment only draws
            // circuits from their base equipment.
            if (fiModel.IsPanel())
            {
                //Upstream - connection to the fiModel's panel
                foreach (ElectricalSystem feederCircuit in fiModel.FindFeeders())
                {
                    // BaseEquipment of the panel's own feeder circuit is the equipment feeding it.
                    // A feeder is drawn only if that equipment already has a one-line device in
                    // this view, with the upstream device passed first.
                    FamilyInstance fiUpstreamPanel = feederCircuit.BaseEquipment;
                    if (fiUpstreamPanel != null)
                    {
                        FamilyInstance oneLineEquipment = fiUpstreamPanel.DeviceFromModel(view.Id);
                        if (oneLineEquipment != null)
                        {
                            InsertFeeder(oneLineEquipment, fiOneLineDiagram, false, feederCircuit, false, false, false, view, bounds);
                        }
                    }
                }

                //Downstream - connections to downstream panels, which are fed from fiModel
                foreach (FamilyInstance panelDownstream in DistributionEquipment.FindDownstreamPanels(fiModel))
                {
                    foreach (ElectricalSystem feederCircuit in panelDownstream.FindFeeders())
                    {
                        // For each downstream panel, only the first circuit based on fiModel is
                        // handled. The break happens even when that panel has no one-line device
                        // in the view.
                        if (feederCircuit.BaseEquipment != null && feederCircuit.BaseEquipment.Id == fiModel.Id)
                        {
                            FamilyInstance oneLineEquipmentDownstream = panelDownstream.DeviceFromModel(view.Id);
                            if (oneLineEquipmentDownstream != null)
                            {
                                InsertFeeder(fiOneLineDiagram, oneLineEquipmentDownstream, false, feederCircuit, false, false, false, view, bounds);
                            }
                            break;
                        }
                    }
                }
                //Downstream - devices connected to the panel
                var flt = new FilteredElementCollector(doc, view.Id);
                // Every detail-component family instance in the view is checked. Those linked to a
                // non-panel model device on a circuit based on fiModel get a feeder drawn from
                // fiOneLineDiagram, one for each such circuit.
                flt.OfCategory(BuiltInCategory.OST_DetailComponents);
                flt.OfClass(typeof(FamilyInstance));
                foreach (FamilyInstance deviceOL in flt.ToElements())
                {
                    // A detail component with no linked model device gives null and is skipped.
                    FamilyInstance deviceModel = DeviceModelFromOneLine(deviceOL);
                    if (deviceModel != null)
                    {
                        if (!deviceModel.IsPanel())
                        {
                            MEPModel mepModel = deviceModel.MEPModel;
                            if (mepModel != null)
                            {
                                foreach (ElectricalSystem feederCircuit in mepModel.GetElectricalSystems())
                                {
                                    // Only circuits of type Circuit are drawn.
                                    if (feederCircuit.CircuitType == CircuitType.Circuit)
                                    {
                                        if (feederCircuit.BaseEquipment != null)
                                        {
                                            if (feederCircuit.BaseEquipment.Id == fiModel.Id)
                                            {
                                                InsertFeeder(fiOneLineDiagram, deviceOL, false, feederCircuit, false, false, false, view, bounds);
                                            }
                                            
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
            else
            {
                #region Downstream circuits for the transformer or maybe other type
                // Each Circuit-type system with base equipment is updated in its own short
                // transaction before its feeder is drawn, so InsertFeeder sees the refreshed
                // electrical values.
                MEPModel mep = fiModel.MEPModel;
                if (mep != null)
                {
                    foreach (var c in mep.GetElectricalSystems())
                    {
                        if (c.CircuitType == CircuitType.Circuit)
                        {
                            if (c.BaseEquipment != null)
                            {
                                using (Transaction ts = new Transaction(doc, "Trans"))
                                {
                                    ts.Start();
                                    DistributionEquipment.UpdateCircuit(c); //Enables updating of electric parameters based upon voltage etc.
                                    ts.Commit();
                                }
                                // A feeder is drawn only if the base equipment already has a
                                // one-line device in this view. That device is passed first and
                                // this equipment's graphic second.
                                FamilyInstance deviceOL = DeviceFromModel(c.BaseEquipment, view.Id);
                                if (deviceOL != null)
                                {
                                    InsertFeeder(deviceOL, fiOneLineDiagram, false, c, false, false, false, view, bounds);
                                }
                            }
                        }
                    }
                }
                #endregion
                #region Variables Transfer
                //Transfer changed variable values
                using (Transaction t = new Transaction(doc, "trans"))
                {
                    t.Start();
                    // The model values are copied to the one-line instance once more, after all
                    // feeders are drawn.
                    TransferData(fiModel, fiOneLineDiagram, true);
                    t.Commit();
                }
                #endregion
            }
        }
        #endregion

        #region Selecting a drafting view - for importing one line diagram graphic into it
        /// <summary>
        /// Gets a list of drafting views from the model, which may be chose for importing one line diagram graphic.
        /// Shows all views without checking whether a graphic insertable in it.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <returns></returns>
        public static List<string> DraftingViewsWithPrompt(Document doc)
        {
            // The list always begins with "None", even when no drafting views exist.
            List<string> strings = new List<string>();
            strings.Add("None");
            List<object> ol = new List<object>();

            // Unlike the view choice in InsertDevice, template drafting views are included here.
            FilteredElementCollector elements = new FilteredElementCollector(doc);
            elements.OfClass(typeof(ViewDrafting));
            foreach (Element e in elements)
            {
                ViewDrafting v = e as ViewDrafting;
                if (v != null)
                {
                    ol.Add(new ViewWrapper(v));
                }
            }

            if (ol.Count > 0)
            {
                // Views are sorted with a natural comparer on the wrappers. The returned strings
                // are the wrappers' ToString values in that order.
                using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
                {
                    ol.Sort(comparer);
                }
                foreach (object o in ol)
                {
                    strings.Add(o.ToString());
                }
            }
            return strings;
        }
        #endregion

        #region Inserting one line "generic model" into the model
        /// <summary>
        /// Method prompts for selection of device from the document. Then prompts for the type of one line graphic to insert.
        /// If 'Select from model' option is selected new device is placed into model using 'selected' device parameters.
        /// If premade family is selected the selected device is associated with the premade family.
        /// If new graphic is selected the new device is inserted into selected one line graphic view in the model.
        /// </summary>
        /// <param name="commandData">The Revit command data.</param>
        /// <param name="commandName">Name of the command - is used to combine several transactions into the group.</param>
        public static void InsertDevice(ExternalCommandData commandData, string commandName)
        {
            // Runs on the active UI document with no preselected panel.
            InsertDevice(commandData.Application.ActiveUIDocument, commandName);
        }

        /// <summary>
        /// Inserts one line diagram graphic a new or existing distribution equipment.
        /// </summary>
        /// <param name="uidoc">The document.</param>
        /// <param name="commandName">Name of the command - is used to combine several transactions into the group.</param>
        public static void InsertDevice(UIDocument uidoc, string commandName, ElementId preSelectedPanelId = null)
        {
            // The active view at entry decides whether the user picks a device in the model or
            // goes straight to the list dialog.
            Document doc = uidoc.Document;
            View view = uidoc.ActiveView;
            // The flag is true when the scale was already checked on entry, so the check later on
            // is not repeated.
            bool need_to_check_the_scale = false;
            if (view.ViewType == ViewType.DraftingView)
            {
                // A failed scale check on a drafting view returns before the transaction group is
                // created.
                if (!CheckScale(doc))
                {
                    return;
                }
                need_to_check_the_scale = true;
            }

            FamilyInstance fiModel = null;
            string File = "";
            string Name = "";
            int nGroupId = 0;
            string sFile = "";
            // bPromptForDevice turns false only when the list dialog supplied the graphic. In that
            // case the graphic dialog later on is skipped.
            bool bPromptForDevice = true;
            // Every early exit either rolls back or assimilates this group. Assimilate merges its
            // inner transactions into one undo step named commandName.
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();
                if (view.ViewType != ViewType.DraftingView)
                {
                    #region // Select the model
                    // In a model view the user may pick the device directly. ESC or an invalid
                    // operation leaves fiModel null, which opens the list dialog.
                    try
                    {
                        //
                        //Selecting model option.
                        //
                        Reference pickObject = uidoc.Selection.PickObject(ObjectType.Element, "Select device in model to insert in riser diagram or press ESC to select from a list:");
                        ElementId idFromUser = pickObject.ElementId;
                        Element e = doc.GetElement(idFromUser);
                        if (e != null)
                        {
                            fiModel = e as FamilyInstance;
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                    }
                    #endregion
                }
                //
                //Option for existing device in the model.
                //
                if (fiModel == null || !fiModel.IsValidObject)
                {
                    // The caches wrap only the model and dialog construction. The dialog itself is
                    // shown after they are disposed.
                    using (var cache = new OneLineDiagram.Caches())
                    {
                        UIForm.InsertDistributionEquipmentModel model = null;
                        UIForm.InsertDistributionEquipmentViewModel viewmodel = null;
                        UIForm.InsertDistributionEquipment dlg = null;
                        using (new DistributionEquipment.Caches(true))
                        {
                            using (new ElementInfo.FamilyInfoCache())
                            {
                                model = new ZallaNix.UIForm.InsertDistributionEquipmentModel(doc);
                                // A preselected panel, unless it is the invalid id, is written
                                // into the dialog model before the view model is built.
                                if (preSelectedPanelId != null && preSelectedPanelId != ElementId.InvalidElementId)
                                {
                                    model.ID = preSelectedPanelId;
                                }
                                // If the view model cannot be built, the group is rolled back and
                                // the command ends without a message.
                                try
                                {
                                    viewmodel = new UIForm.InsertDistributionEquipmentViewModel(model, doc);
                                }
                                catch (Exception)
                                {
                                    tg.RollBack();
                                    return;
                                }
                                dlg = new UIForm.InsertDistributionEquipment(viewmodel);
                            }
                        }
                        // Cancelling the dialog, or closing it with no device id, rolls back the
                        // group.
                        if (dlg == null || !dlg.ShowDialog().GetValueOrDefault() || model.ID == null)
                        {
                            tg.RollBack();
                            return;
                        }
                        // With SelectFromModel the user picks the device, and no graphic is taken
                        // from this dialog. bPromptForDevice stays true, so the graphic dialog
                        // further down asks for it.
                        if (dlg.SelectFromModel)
                        {
                            try
                            {
                                Reference pickObject = uidoc.Selection.PickObject(ObjectType.Element, "Select device in model to insert in riser diagram:");
                                ElementId idFromUser = pickObject.ElementId;
                                Element e = doc.GetElement(idFromUser);
                                if (e != null)
                                {
                                    fiModel = e as FamilyInstance;
                                }

                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                tg.RollBack();
                                return;
                            }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                            {
                                tg.RollBack();
                                return;
                            }

                        }
                        else
                        {
                            // The dialog supplied both the device and its graphic. File is used to
                            // insert the family and sFile is passed on when linking, and both hold
                            // the same value.
                            File = model.OneLineGraphic.File;
                            Name = model.OneLineType;
                            nGroupId = model.OneLineGraphic.GroupId;
                            sFile = model.OneLineGraphic.File;
                            fiModel = doc.GetElement(model.ID) as FamilyInstance;
                            bPromptForDevice = false;
                        }
                        // A pick that is not a valid FamilyInstance ends the command, after the
                        // original view is restored.
                        if (fiModel == null || !fiModel.IsValidObject)
                        {
                            uidoc.ActiveView = view;
                            DMUtil.MessageBox("Wrong type of element selected.");
                            tg.RollBack();
                            return;
                        }
                    }
                }

                #region Setting of the Drafting View

                //Setting the drafting view.
                if (doc.ActiveView.ViewType != ViewType.DraftingView)
                {
                    //Trying to set to the by-default OLD drafting view.
                    DMElementInfo eiDocument = ElementInfo.GetDocumentInfo(doc);
                    // The default drafting view is stored on the document as a view label. "None"
                    // means none is set.
                    string OldDraftingView = eiDocument.GetString("OLD_drafting_view");
                    if (OldDraftingView != "None")
                    {
                        List<object> viewList = new List<object>();
                        FilteredElementCollector elements = new FilteredElementCollector(doc);
                        elements.OfClass(typeof(ViewDrafting));
                        foreach (Element e in elements)
                        {
                            ViewDrafting v = e as ViewDrafting;
                            ViewWrapper wrap = new ViewWrapper(v);
                            // The first non-template drafting view whose wrapper label equals the
                            // stored label becomes active.
                            if (v != null && wrap.ToString() == OldDraftingView && !(v as View).IsTemplate)
                            {
                                uidoc.ActiveView = v as View;
                                break;
                            }
                        }
                    }
                }

                // Set only when the user ends up in a drafting view through the pick below. That
                // view is then saved as the default, and later early exits assimilate instead of
                // rolling back, so the saved default is kept.
                bool bDraftingViewChosed = false;
                if (doc.ActiveView.ViewType != ViewType.DraftingView)
                {
                    // The command started in a drafting view, so that view is made active again.
                    if (view.ViewType == ViewType.DraftingView)
                    {
                        //It means that in the specified view there is no one line graphic of the selected device.
                        //Neither we found 'old' drafting view.
                        //Setting it to "current" drafting view.
                        uidoc.ActiveView = view;
                    }
                    else
                    {
                        // The pick's result is ignored. What matters is whether the active view is
                        // a drafting view afterwards, and any exception, including a cancel, is
                        // swallowed.
                        try
                        {
                            //Selecting diagram drafting view
                            uidoc.Selection.PickObject(ObjectType.Element, "Select element in riser diagram drafting view or press ESC to select view from a list:");
                        }
                        catch (Exception)
                        {
                            //ignore cancel
                        }

                        // Still not in a drafting view, so the user chooses one from a naturally
                        // sorted list of non-template drafting views.
                        if (doc.ActiveView.ViewType != ViewType.DraftingView)
                        {
                            List<object> viewList = new List<object>();
                            FilteredElementCollector elements = new FilteredElementCollector(doc);
                            elements.OfClass(typeof(ViewDrafting));
                            foreach (Element e in elements)
                            {
                                ViewDrafting v = e as ViewDrafting;
                                if (v != null && !v.IsTemplate)
                                {
                                    viewList.Add(new ViewWrapper(v));
                                }
                            }
                            // With no drafting views at all, nothing can be inserted, so the group
                            // is rolled back.
                            if (viewList.Count == 0)
                            {
                                DMUtil.MessageBox("No drafting views exist in this model.");
                                tg.RollBack();
                                return;
                            }
                            using (DMUtil.NaturalComparer Comparer = new DMUtil.NaturalComparer())
                            {
                                viewList.Sort(Comparer);
                            }
                            var selviewmodel = new UIForm.SelectDraftingViewModel();
                            var selviewviewmodel = new UIForm.SelectDraftingViewViewModel(selviewmodel, viewList, doc, "Set as default " + ViewLabelName + " view");
                            var dlgdv = new UIForm.SelectDraftingView(selviewviewmodel, doc);

                            // A cancelled dialog, no selection, or a selection that is not a
                            // ViewWrapper rolls back the group.
                            if (!dlgdv.ShowDialog().GetValueOrDefault() || selviewmodel.Item == null)
                            {
                                tg.RollBack();
                                return;
                            }
                            ViewWrapper wrapper = selviewmodel.Item as ViewWrapper;
                            if (wrapper == null)
                            {
                                tg.RollBack();
                                return;
                            }
                            // A view chosen from the list is not stored as the default here, and
                            // bDraftingViewChosed stays false.
                            uidoc.ActiveView = wrapper.v;
                        }
                        else
                        {
                            bDraftingViewChosed = true;
                            SetAsDefaultDraftingView(doc, uidoc.ActiveView as ViewDrafting);
                        }
                    }
                }
                // When the command started outside a drafting view, the scale is checked now, with
                // a drafting view active.
                if (!need_to_check_the_scale)
                {
                    if (!CheckScale(doc))
                    {
                        tg.RollBack();
                        return;
                    }
                }
                #endregion

                // From here on, view means the drafting view that receives the graphic.
                view = doc.ActiveView;// The drafting view.

                #region Device Detection In Diagram
                // A device that already has a one-line instance in this view is only highlighted.
                // The group is kept only when a new default view was set.
                FamilyInstance fiOneLine = DeviceFromModel(fiModel, view.Id);
                if (fiOneLine != null)
                {
                    if (bDraftingViewChosed)
                    {
                        tg.Assimilate();
                    }
                    else
                    {
                        tg.RollBack();
                    }

                    DMUtil.HighlightDevice(uidoc, fiOneLine.Id, fiModel.Name + " is already inserted in this drafting view. It cannot be inserted again.");
                    return;
                }
                #endregion

                #region 2d graphic
                //
                //Importing the placed model '2D graphic' options
                //
                if (bPromptForDevice)
                {
                    // The graphic dialog is offered only for a device picked in the model. Its
                    // group type is derived from the device.
                    EquipmentGraphics.Group.GroupType type = EquipmentGraphics.Group.GetGroupType(fiModel);
                    using (var cache = new OneLineDiagram.Caches())
                    {
                        UIForm.InsertDistributionEquipmentGraphicOnlyModel model = new UIForm.InsertDistributionEquipmentGraphicOnlyModel(doc, type);
                        model.SetFamily(fiModel);
                        UIForm.InsertDistributionEquipmentGraphicOnlyViewModel viewmodel = new UIForm.InsertDistributionEquipmentGraphicOnlyViewModel();
                        // If the dialog cannot be set up, or is cancelled, the command ends.
                        if (!viewmodel.Init(model, doc))
                        {
                            if (bDraftingViewChosed)
                            {
                                tg.Assimilate();
                            }
                            else
                            {
                                tg.RollBack();
                            }
                            return;
                        }
                        UIForm.InsertDistributionEquipmentGraphicOnly dlg = new UIForm.InsertDistributionEquipmentGraphicOnly(viewmodel);
                        if (!dlg.ShowDialog().GetValueOrDefault())
                        {
                            if (bDraftingViewChosed)
                            {
                                tg.Assimilate();
                            }
                            else
                            {
                                tg.RollBack();
                            }
                            return;
                        }
                        File = model.OneLineGraphic.File;
                        Name = model.OneLineType;
                        nGroupId = model.OneLineGraphic.GroupId;
                        sFile = model.OneLineGraphic.File;
                    }
                }
                #endregion

                // An empty File means no graphic was chosen, so nothing is inserted.
                if (File == "")
                {
                    //No graphic to insert
                    if (bDraftingViewChosed)
                    {
                        tg.Assimilate();
                    }
                    else
                    {
                        tg.RollBack();
                    }
                    return;
                }

                //
                //InsertGraphicFamilyPrompt prompts Insert or Reload depending if fmailies are already loaded.
                //
                fiOneLine = InsertGraphicFamilyPrompt(File, Name, uidoc.Application);
                // If no valid instance comes back, the family could not be placed, and the command
                // ends.
                if (fiOneLine == null || !fiOneLine.IsValidObject)
                {
                    //Failed to load
                    if (bDraftingViewChosed)
                    {
                        tg.Assimilate();
                    }
                    else
                    {
                        tg.RollBack();
                    }
                    return;
                }

                // Linking runs in its own transaction first, so the new instance carries the model
                // values before the feeders are drawn.
                LinkNewGraphicToDistributionEquipment(fiModel, fiOneLine, nGroupId, sFile);  //Transfer of values occurs here

                // Existing feeders for this device are erased before new ones are drawn. Reversing
                // the order would delete the feeders just inserted.
                EraseCircuitsAndFeeders(fiModel, view);
                InsertCircuitsAndFeeders(fiModel, fiOneLine, view);

                // All the inner transactions are merged into one undo step.
                tg.Assimilate();
            }
        }
        #endregion

        #region One Line Device from model
        /// <summary>
        /// Returns the model device linked with the specified one line device.
        /// </summary>
        /// <param name="deviceOneLine">OneLine Diagram device on drafting view.</param>
        /// <returns>Model device.</returns>
        public static FamilyInstance DeviceModelFromOneLine(FamilyInstance deviceOneLine)
        {
            // A null or invalid instance gives null, without touching its stored info.
            if (deviceOneLine == null || !deviceOneLine.IsValidObject) return null;

            DMElementInfo eiOneLineDevice = ElementInfo.GetOneLineInstanceDeviceInfo(deviceOneLine);
            // The stored flag must mark the instance as a one-line device. Otherwise null is
            // returned.
            bool bOneLineDevice = eiOneLineDevice.GetBool("bOneLineDevice");

            if (!bOneLineDevice) return null;

            // The model element is found through the id stored with the one-line instance.
            // Anything that is not a FamilyInstance comes back as null.
            Element model = deviceOneLine.Document.GetElement(eiOneLineDevice.GetId("idOneLineDevice"));
            return model as FamilyInstance;
        }
        #endregion
    }
}
