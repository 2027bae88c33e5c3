/*
 * Pushes data from electrical equipment onto the one-line diagram symbols linked to it, and
 * provides three interactive commands that align, trim or extend, and offset feeder segment
 * symbols. TransferDataFromEquipmentImpl reads element-id lists from the equipment's info record.
 * It filters each list down to editable FamilyInstances and copies data onto them inside
 * transactions. It then redraws OCP and feeder-ID graphics, using an upstream helper and a
 * downstream helper whose UpdateMissing runs only after their loops have added every feeder. The
 * geometry commands keep asking for segments until a selection comes back empty or invalid. They
 * derive segment ends from insertion point, rotation and SegmentLength, and wrap each edit in a
 * TransactionGroup that is assimilated into a single undo step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Runs in three stages. Device symbols get equipment data in one shared transaction.
        /// Feeder symbols above the equipment and circuit symbols below it then get circuit data
        /// and refreshed OCP and feeder-ID graphics, with a short transaction opened around each
        /// TransferData call.
        /// </summary>
        public static void TransferDataFromEquipmentImpl(FamilyInstance fiModel)
        {
            Document document = fiModel.Document;
            DMElementInfo panelOrFamilyInstanceInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(fiModel);

            #region Device Circuit Parameters

            using Transaction transaction1 = new Transaction(document, "UpdateOneLine");
            transaction1.Start();
            // Every loop in this method skips the same three cases: ids that do not resolve to a
            // FamilyInstance, instances that SpecialCheck flags, and instances that are not
            // editable.
            foreach (var element in panelOrFamilyInstanceInfo.GetIdList("OL_Device"))
            {
                if (document.GetElement(element) is not FamilyInstance familyInstance)
                    continue;
                if (NotModifiableSingleton.Instance.SpecialCheck(familyInstance))
                    continue;
                if (!familyInstance.IsEditable())
                    continue;
                TransferData(fiModel, familyInstance, true);
            }
            transaction1.Commit();
            #endregion
            #region Feeders to Set OCP and FeederIDs
            // The helper is built before the loop and collects feeders through AddFeeder. Its
            // UpdateMissing must run after the loop, once every qualifying feeder has been added.
            UpdateUpstreamOCPAndFeederIdClass upstreamOcpAndFeederClass = new UpdateUpstreamOCPAndFeederIdClass(fiModel);
            List<ElementId> tmpIdFeederList = panelOrFamilyInstanceInfo.GetIdList("OL_Feeder");
            // Fallback for equipment that is not a panel and lists no feeders of its own: the
            // feeder list is taken from a supplying circuit, meaning one of type Circuit that has
            // a BaseEquipment. Each match overwrites the list, so when several systems qualify,
            // the last one enumerated wins.
            if (!DistributionEquipment.IsPanel(fiModel) && tmpIdFeederList.Count() == 0)
            {
                MEPModel tmpMepModel = fiModel.MEPModel;
                if (tmpMepModel != null)
                {
                    foreach (ElectricalSystem tmpElectricalSystem in tmpMepModel.GetElectricalSystems())
                    {
                        if (tmpElectricalSystem.CircuitType == CircuitType.Circuit && tmpElectricalSystem.BaseEquipment != null)
                        {
                            DMElementInfo tmpCircuitInfo = ElementInfo.GetCircuitInfo(tmpElectricalSystem);
                            tmpIdFeederList = tmpCircuitInfo.GetIdList("OL_Feeder");
                        }
                    }
                }
            }
            foreach (var element in tmpIdFeederList)
            {
                if (document.GetElement(element) is not FamilyInstance familyInstance)
                    continue;
                if (NotModifiableSingleton.Instance.SpecialCheck(familyInstance))
                    continue;
                if (!familyInstance.IsEditable())
                    continue;
                DMElementInfo oneLineInstanceDeviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(familyInstance);
                // Only symbols flagged as one-line feeders that also carry a circuit id are
                // processed. Any other symbol is never handed to the helper, and its graphics are
                // left unchanged.
                if (oneLineInstanceDeviceInfo.GetBool("bOneLineFeeder") && oneLineInstanceDeviceInfo.TryGetId("idCircuit", out ElementId tmpIdCircuit))
                {
                    upstreamOcpAndFeederClass.AddFeeder(familyInstance);
                    Element tmpElementCircuit = document.GetElement(tmpIdCircuit);
                    if (tmpElementCircuit is ElectricalSystem es)
                    {
                        using Transaction trans = new Transaction(document, "UpdatingOneLine");
                        trans.Start();
                        // Circuit data is copied here with the flag false, whereas the device loop
                        // above passes the equipment and true.
                        TransferData(es, familyInstance, false);
                        trans.Commit();
                    }

                    if (fiModel != null)
                    {
                        // The upstream panel is passed as the second argument and this equipment
                        // as the third. The circuit section below swaps this, putting the
                        // equipment second and the downstream device third.
                        FamilyInstance ocp = document.GetElement(oneLineInstanceDeviceInfo.GetId("idPanelUpstream")) as FamilyInstance;
                        UpdateOCPFeederGraphic(ref familyInstance, ocp, fiModel);
                        UpdateFeederIdFeederGraphic(ref familyInstance, false);
                    }
                }
            }
            upstreamOcpAndFeederClass.UpdateMissing();
            #endregion
            #region Circuits to Set OCP and FeederIDs
            // Mirrors the feeder section for circuits leaving this equipment. Here the equipment
            // is the upstream end, and the far end comes from each symbol's idDeviceDownstream.
            UpdateDownstreamOCPAndFeederIdClass downstreamOcpAndFeederClass = new UpdateDownstreamOCPAndFeederIdClass(fiModel);
            foreach (var element in panelOrFamilyInstanceInfo.GetIdList("OL_Circuit"))
            {
                if (document.GetElement(element) is not FamilyInstance familyInstance)
                    continue;
                if (NotModifiableSingleton.Instance.SpecialCheck(familyInstance))
                    continue;
                if (!familyInstance.IsEditable())
                    continue;
                DMElementInfo oneLineInstanceDeviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(familyInstance);
                if (oneLineInstanceDeviceInfo.GetBool("bOneLineFeeder") && oneLineInstanceDeviceInfo.TryGetId("idCircuit", out ElementId tmpIdCircuit))
                {
                    downstreamOcpAndFeederClass.AddFeeder(familyInstance);
                    Element tmpElementCircuit = document.GetElement(tmpIdCircuit);
                    if (tmpElementCircuit is ElectricalSystem es)
                    {
                        using Transaction trans = new Transaction(document, "UpdatingOneLine");
                        trans.Start();
                        TransferData(es, familyInstance, false);
                        trans.Commit();
                    }

                    FamilyInstance tmpFamilyInstanceDownStream = document.GetElement(oneLineInstanceDeviceInfo.GetId("idDeviceDownstream")) as FamilyInstance;
                    UpdateOCPFeederGraphic(ref familyInstance, fiModel, tmpFamilyInstanceDownStream);
                    UpdateFeederIdFeederGraphic(ref familyInstance, false);
                }
            }
            downstreamOcpAndFeederClass.UpdateMissing();
            #endregion
        }

        /// <summary>
        /// Moves other feeder segments sideways onto the line of a reference segment. Each later
        /// pick must be parallel to it, and the loop ends when a selection returns nothing. The
        /// move is the vector from the segment's start p3 to the foot of its perpendicular on the
        /// reference line. For example, with a reference from (0,0) to (10,0) and p3 at (2,3), the
        /// foot is (2,0), so the segment moves by (0,-3).
        /// </summary>
        public static void FeederSegmentAlignImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View docActiveView = doc.ActiveView;

            FamilyInstance feeder = SelectOneLineFeeder("Select feeder segment in correct location:", uidoc);
            if (feeder == null || !feeder.IsValidObject) return;

            XYZ p1, p2;
            if (!GetFeederPoints(feeder, out p1, out p2)) return;

            for (;;)
            {
                FamilyInstance feeder2 =
                    SelectOneLineFeeder("Select feeder segment to align with first segment:", uidoc);
                if (feeder2 == null || !feeder2.IsValidObject) return;

                XYZ p3, p4;
                if (!GetFeederPoints(feeder2, out p3, out p4)) continue;

                if (!DMUtil.LinesParallel(p1, p2, p3, p4))
                {
                    DMUtil.MessageBox("Feeder segments are not parallel.");
                    continue;
                }
                XYZ pInts;
                // The second point is 12 units along the perpendicular through p3. It only fixes
                // the direction of that line, so the length does not matter as long as it is
                // nonzero.
                bool hasIntersection = DMUtil.Inters(p1, p2, p3, DMUtil.Polar(p3, DMUtil.Angle(p1, p2) + Math.PI / 2, 12), out pInts);
                if (hasIntersection)
                {
                    using TransactionGroup tg2 = new TransactionGroup(doc);
                    using Transaction transaction = new Transaction(doc, "trans");
                    // Starting the group with commandName and assimilating it afterwards puts each
                    // aligned segment into the undo list as one entry under the command's name,
                    // rather than under the inner transaction's name "trans".
                    tg2.Start(commandName);
                    transaction.Start();

                    FeederOffset(feeder2, p3, p4, pInts - p3, docActiveView, true, transaction);

                    transaction.Commit();
                    tg2.Assimilate();
                }
            }
        }

        /// <summary>
        /// Trims or extends two feeder segments so they meet at the intersection of their lines,
        /// much like a zero-radius fillet. Each segment's far end is ip + SegmentLength along its
        /// rotation. Its symbol position is a distance measured from ip, so that distance is
        /// recomputed whenever ip moves. If a pick is invalid or the segments do not meet, the loop
        /// starts over at the first pick.
        /// </summary>
        public static void FilletFeederImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            for (;;)
            {
                FamilyInstance feeder =
                    SelectOneLineFeeder("Select the first feeder segment to trim or extend:", uidoc);
                if (feeder == null || !feeder.IsValidObject) return;

                XYZ ip = DMUtil.InsertionPoint(feeder);

                Parameter param = feeder.LookupParameter(SegmentLength);
                if (param == null)
                {
                    DMUtil.MessageBox("Error reading length of the first selected feeder from the Revit model.");
                    continue;
                }
                double len = param.AsDouble();

                double radians = DMUtil.GetRotation(feeder);

                // For example, an insertion point of (0,0), a rotation of 0 and a length of 10
                // give an end at (10,0).
                XYZ end = DMUtil.Polar(ip, radians, len);

                Parameter symbolLocationParam = feeder.LookupParameter(SymbolLocation);
                XYZ symbolLocation = null;
                // The symbol is turned into an absolute point. Later edits can then convert it
                // back into a distance from whichever end becomes the new start. It stays null
                // when the family has no SymbolLocation parameter, and every symbol update checks
                // for that.
                if (symbolLocationParam != null) symbolLocation = DMUtil.Polar(ip, radians, symbolLocationParam.AsDouble());

                List<Tuple<IndependentTag, XYZ>> tagsOrigPos = new List<Tuple<IndependentTag, XYZ>>();

                // Tag head positions are recorded before any edit. Revit shifts dependent tags
                // when the feeder changes, and these saved points are what the restore loops put
                // back.
                foreach (var elemId in feeder.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                {
                    IndependentTag itag = doc.GetElement(elemId) as IndependentTag;
                    if (itag != null)
                        tagsOrigPos.Add(new Tuple<IndependentTag, XYZ>(itag, itag.TagHeadPosition));
                }

                uidoc.Selection.SetElementIds(new List<ElementId>()); // clears the selection.

                FamilyInstance feeder2 = SelectOneLineFeeder(
                    "Select the second feeder segment to trim or extend:", uidoc);
                if (feeder2 == null || !feeder2.IsValidObject) return;

                XYZ ip2 = DMUtil.InsertionPoint(feeder2);

                Parameter param2 = feeder2.LookupParameter(SegmentLength);
                if (param2 == null)
                {
                    DMUtil.MessageBox("Error reading length of the second selected feeder from the Revit model.");
                    continue;
                }
                double len2 = param2.AsDouble();

                double radians2 = DMUtil.GetRotation(feeder2);
                XYZ end2 = DMUtil.Polar(ip2, radians2, len2);

                Parameter symbolLocationParam2 = feeder2.LookupParameter(SymbolLocation);
                XYZ symbolLocation2 = null;
                if (symbolLocationParam2 != null) symbolLocation2 = DMUtil.Polar(ip2, radians2, symbolLocationParam2.AsDouble());

                List<Tuple<IndependentTag, XYZ>> tagsOrigPos2 = new List<Tuple<IndependentTag, XYZ>>();

                foreach (var elemId in feeder2.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                {
                    var itag = doc.GetElement(elemId) as IndependentTag;
                    if (itag != null)
                        tagsOrigPos2.Add(new Tuple<IndependentTag, XYZ>(itag, itag.TagHeadPosition));
                }

                XYZ pInt;
                // A failed intersection, for example from parallel segments, abandons this pair
                // after both picks and restarts from the first selection.
                if (!DMUtil.Inters(ip, end, ip2, end2, out pInt))
                {
                    DMUtil.MessageBox("Selected feeder segments do not intersect.");
                    continue;
                }

                using TransactionGroup tg2 = new TransactionGroup(doc);
                tg2.Start(commandName);
                // Revit API appears to automatically move dependent tags when an element is changed.
                // This means we need to break our modifiactions into stages.
                using (Transaction transaction = new Transaction(doc, commandName))
                {
                    transaction.Start();

                    bool specialCase1 = false;
                    bool specialCase2 = false;

                    // pInt lies beyond the segment, so the segment is extended toward it. If pInt
                    // is nearer the start, the start is moved onto it. Example: ip (0,0), end
                    // (10,0), pInt (-4,0) gives a move of (-4,0) and a length of 14, and a symbol
                    // at (3,0) becomes distance 7. If pInt is nearer the end, only the length
                    // changes: pInt (15,0) gives a length of 15.
                    if (!DMUtil.OnLine(ip, end, pInt))
                    {
                        if (ip.DistanceTo(pInt) < end.DistanceTo(pInt))
                        {
                            ElementTransformUtils.MoveElement(doc, feeder.Id, pInt - ip);
                            DMUtil.SetParam(feeder, SegmentLength, end.DistanceTo(pInt));

                            if (symbolLocationParam != null && symbolLocation != null) SetSymbolLocation(feeder, pInt.DistanceTo(symbolLocation), transaction);
                        }
                        else
                        {
                            DMUtil.SetParam(feeder, SegmentLength, ip.DistanceTo(pInt));
                        }

                        // The edit is committed and a new transaction started before the tags are
                        // restored. This makes the saved positions land after Revit's automatic
                        // tag moves instead of being overridden by them.
                        transaction.Commit();
                        transaction.Start(commandName);

                        // restore tag positions
                        foreach (Tuple<IndependentTag, XYZ> t in tagsOrigPos)
                            t.Item1.TagHeadPosition = t.Item2;
                    }
                    else
                    {
                        // pInt lies inside the segment but not at either end, so which part to
                        // keep is ambiguous and the user is asked later. When pInt already equals
                        // an endpoint, the segment is left alone.
                        if (!DMUtil.Eq(ip, pInt) && !DMUtil.Eq(end, pInt))
                            specialCase1 = true;
                    }

                    if (!DMUtil.OnLine(ip2, end2, pInt))
                    {
                        if (ip2.DistanceTo(pInt) < end2.DistanceTo(pInt))
                        {
                            ElementTransformUtils.MoveElement(doc, feeder2.Id, pInt - ip2);
                            DMUtil.SetParam(feeder2, SegmentLength, end2.DistanceTo(pInt));

                            if (symbolLocationParam2 != null && symbolLocation2 != null) SetSymbolLocation(feeder2, pInt.DistanceTo(symbolLocation2), transaction);
                        }
                        else
                        {
                            DMUtil.SetParam(feeder2, SegmentLength, ip2.DistanceTo(pInt));
                        }

                        transaction.Commit();
                        transaction.Start(commandName);

                        // restore tag positions
                        foreach (Tuple<IndependentTag, XYZ> t2 in tagsOrigPos2)
                            t2.Item1.TagHeadPosition = t2.Item2;
                    }
                    else
                    {
                        if (!DMUtil.Eq(ip2, pInt) && !DMUtil.Eq(end2, pInt))
                            specialCase2 = true;
                    }

                    // All edits so far are committed before the point pick, and the later
                    // adjustments open fresh transactions.
                    transaction.Commit();

                    if (specialCase1 | specialCase2)
                    {
                        XYZ pick;
                        try
                        {
                            pick = uidoc.Selection.PickPoint("Specify point on inside of corner made by feeder segments:");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            // Cancelling the pick rolls back the whole group, which also undoes
                            // any extension already applied to the other segment.
                            tg2.RollBack();
                            return;
                        }

                        transaction.Start(commandName);

                        if (specialCase1)
                        {
                            // A positive dot product means the pick lies on the ip side of pInt,
                            // so the part from ip to pInt is kept. Example: ip (0,0), end (10,0),
                            // pInt (4,0), pick (1,1) gives (-3,1)·(-4,0) = 12 > 0, and the new
                            // length is 4.
                            if ((pick - pInt).DotProduct(ip - pInt) > 0)
                            {
                                DMUtil.SetParam(feeder, SegmentLength, ip.DistanceTo(pInt));

                                if (symbolLocationParam != null && symbolLocation != null)
                                {
                                    // A symbol already on the kept side keeps its distance from
                                    // ip, so nothing changes. A symbol on the removed side is
                                    // pulled back by the cut length. For example, a symbol at
                                    // (7,0) with a cut of 6 lands at (1,0), distance 1. If the
                                    // shifted point falls off the segment, the symbol goes to the
                                    // kept part's midpoint instead.
                                    if (((symbolLocation - pInt).DotProduct(ip - pInt) > 0))
                                    {
                                    }
                                    else
                                    {
                                        XYZ xSymbolLocation = DMUtil.Polar(symbolLocation, radians + Math.PI, end.DistanceTo(pInt));
                                        if (DMUtil.OnLine(ip, end, xSymbolLocation))
                                            SetSymbolLocation(feeder, ip.DistanceTo(xSymbolLocation), transaction);
                                        else
                                        {
                                            SetSymbolLocation(feeder, ip.DistanceTo(pInt) * 0.5,
                                                transaction); // plop symbol at midpoint of skewed feeder!!
                                        }
                                    }
                                }

                                transaction.Commit();
                                transaction.Start(commandName);

                                // reset tags
                                foreach (Tuple<IndependentTag, XYZ> t in tagsOrigPos)
                                {
                                    // Tags on the kept side return to their saved spots. Tags on
                                    // the removed side are pulled back toward ip by the cut
                                    // length, matching the symbol rule.
                                    if ((t.Item2 - pInt).DotProduct(ip - pInt) > 0)
                                    {
                                        t.Item1.TagHeadPosition = t.Item2;
                                    }
                                    else
                                    {
                                        t.Item1.TagHeadPosition = DMUtil.Polar(t.Item2, radians + Math.PI, end.DistanceTo(pInt));
                                    }
                                }
                            }
                            else
                            {
                                // The pick is on the end side, so the start moves to pInt and the
                                // part from pInt to end is kept. Example: ip (0,0), end (10,0),
                                // pInt (4,0) gives a length of 6. A symbol at (2,0) on the removed
                                // side is pushed forward by 4 to (6,0), distance 2. A symbol at
                                // (7,0) keeps its place, at distance 3.
                                ElementTransformUtils.MoveElement(doc, feeder.Id, pInt - ip);
                                DMUtil.SetParam(feeder, SegmentLength, end.DistanceTo(pInt));

                                if (symbolLocationParam != null && symbolLocation != null)
                                {
                                    if (((symbolLocation - pInt).DotProduct(ip - pInt) > 0))
                                    {
                                        XYZ xSymbolLocation = DMUtil.Polar(symbolLocation, radians,
                                            ip.DistanceTo(pInt));
                                        if (DMUtil.OnLine(ip, end, xSymbolLocation))
                                            SetSymbolLocation(feeder, pInt.DistanceTo(xSymbolLocation), transaction);
                                        else
                                        {
                                            SetSymbolLocation(feeder, end.DistanceTo(pInt) * 0.5,
                                                transaction); // plop symbol at midpoint of skewed feeder!
                                        }
                                    }
                                    else
                                    {
                                        SetSymbolLocation(feeder, pInt.DistanceTo(symbolLocation), transaction);
                                    }
                                }

                                transaction.Commit();
                                transaction.Start(commandName);

                                // reset tags
                                foreach (Tuple<IndependentTag, XYZ> t in tagsOrigPos)
                                {
                                    // Tags on the removed ip side are pushed forward by the
                                    // distance from ip to pInt. Tags on the kept side go back to
                                    // their saved positions.
                                    if ((t.Item2 - pInt).DotProduct(ip - pInt) > 0)
                                        t.Item1.TagHeadPosition = DMUtil.Polar(t.Item2, radians, ip.DistanceTo(pInt));
                                    else
                                        t.Item1.TagHeadPosition = t.Item2;
                                }
                            }
                        }

                        // Applies the same keep-side rules to the second segment and its own tags,
                        // using the same pick point, so a single pick settles both segments when
                        // both are ambiguous.
                        if (specialCase2)
                        {
                            if ((pick - pInt).DotProduct(ip2 - pInt) > 0)
                            {
                                DMUtil.SetParam(feeder2, SegmentLength, ip2.DistanceTo(pInt));

                                if (symbolLocationParam2 != null && symbolLocation2 != null)
                                {
                                    if (((symbolLocation2 - pInt).DotProduct(ip2 - pInt) > 0))
                                    {
                                    }
                                    else
                                    {
                                        XYZ xSymbolLocation2 = DMUtil.Polar(symbolLocation2, radians2 + Math.PI,
                                            end2.DistanceTo(pInt));
                                        if (DMUtil.OnLine(ip2, end2, xSymbolLocation2))
                                            SetSymbolLocation(feeder2, ip2.DistanceTo(xSymbolLocation2), transaction);
                                        else
                                        {
                                            SetSymbolLocation(feeder2, ip2.DistanceTo(pInt) * 0.5,
                                                transaction); // plop symbol at midpoint of skewed feeder!
                                        }
                                    }
                                }

                                transaction.Commit();
                                transaction.Start(commandName);

                                // reset tags
                                foreach (Tuple<IndependentTag, XYZ> t in tagsOrigPos2)
                                {
                                    if ((t.Item2 - pInt).DotProduct(ip2 - pInt) > 0)
                                    {
                                        t.Item1.TagHeadPosition = t.Item2;
                                    }
                                    else
                                    {
                                        t.Item1.TagHeadPosition = DMUtil.Polar(t.Item2, radians2 + Math.PI, end2.DistanceTo(pInt));
                                    }
                                }
                            }
                            else
                            {
                                ElementTransformUtils.MoveElement(doc, feeder2.Id, pInt - ip2);
                                DMUtil.SetParam(feeder2, SegmentLength, end2.DistanceTo(pInt));

                                if (symbolLocationParam2 != null && symbolLocation2 != null)
                                {
                                    if (((symbolLocation2 - pInt).DotProduct(ip2 - pInt) > 0))
                                    {
                                        // symbol considerations
                                        XYZ xSymbolLocation2 = DMUtil.Polar(symbolLocation2, radians2,
                                            ip2.DistanceTo(pInt));
                                        if (DMUtil.OnLine(ip2, end2, xSymbolLocation2))
                                            SetSymbolLocation(feeder2, pInt.DistanceTo(xSymbolLocation2), transaction);
                                        else
                                        {
                                            SetSymbolLocation(feeder2, end2.DistanceTo(pInt) * 0.5,
                                                transaction); // plop symbol at midpoint of skewed feeder!
                                        }
                                    }
                                    else
                                    {
                                        SetSymbolLocation(feeder2, pInt.DistanceTo(symbolLocation2), transaction);
                                    }
                                }

                                transaction.Commit();
                                transaction.Start(commandName);

                                // reset tags
                                foreach (Tuple<IndependentTag, XYZ> t in tagsOrigPos2)
                                {
                                    if ((t.Item2 - pInt).DotProduct(ip2 - pInt) > 0)
                                        t.Item1.TagHeadPosition = DMUtil.Polar(t.Item2, radians2, ip2.DistanceTo(pInt));
                                    else
                                        t.Item1.TagHeadPosition = t.Item2;
                                }
                            }
                        }

                        transaction.Commit();
                    }
                }

                // One completed fillet becomes a single undo step, and the loop then returns to
                // asking for a new first segment.
                tg2.Assimilate();
            }
        }

        /// <summary>
        /// Stacks further feeder segments parallel to a reference segment at growing perpendicular
        /// distances. The step is the document's stored feeder offset scaled for the active view,
        /// and a stored value of zero falls back to 0.3 scaled. The side is chosen once, by a point
        /// pick on the first pass. Only a completed move advances offset, so the nth moved segment
        /// sits n steps from the reference.
        /// </summary>
        public static void FeederSegmentOffsetImpl(UIDocument uidoc, String commandName)
        {
            Document doc = uidoc.Document;
            View docActiveView = doc.ActiveView;

            FamilyInstance feeder = SelectOneLineFeeder("Select feeder segment in correct location:", uidoc);
            if (feeder == null || !feeder.IsValidObject) return;

            XYZ p1, p2;
            if (!GetFeederPoints(feeder, out p1, out p2)) return;

            DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(doc);
            double fileOffset = DMUtil.Dimscale(docActiveView, documentInfo.GetDouble("OLD_feeder_offset"));
            if (fileOffset == 0d)
                fileOffset = DMUtil.Dimscale(docActiveView, 0.3);
            double offset = fileOffset;
            double angle = DMUtil.Angle(p1, p2) + Math.PI / 2;
            bool wayFlipped = false;
            XYZ dir = new XYZ();
            for (;;)
            {
                FamilyInstance feeder2 =
                    SelectOneLineFeeder("Select feeder segment to offset from first segment:", uidoc);
                if (feeder2 == null || !feeder2.IsValidObject) return;

                // The side pick happens only on the first pass. After it the flag stays true, and
                // angle and dir keep the chosen side for every later segment.
                if (!wayFlipped)
                {
                    XYZ pick;
                    try
                    {
                        pick = uidoc.Selection.PickPoint("Specify point on side of first segment to offset:");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return;
                    }

                    // If the pick lies opposite the perpendicular at angle, where the dot product
                    // is below zero, the direction is turned by π so offsets go toward the picked
                    // side. The length of 12 only fixes a direction.
                    if ((pick - p1).DotProduct(DMUtil.Polar(p1, angle, 12) - p1) < 0) angle -= Math.PI;

                    wayFlipped = true;
                    // Taking a point one unit along the chosen perpendicular gives dir, the
                    // direction used to project every later move.
                    dir = DMUtil.Polar(p1, angle, 1) - p1;
                }

                XYZ p3, p4;
                if (!GetFeederPoints(feeder2, out p3, out p4)) continue;

                if (!DMUtil.LinesParallel(p1, p2, p3, p4))
                {
                    DMUtil.MessageBox("Feeder segments are not parallel.");
                    continue;
                }

                // Only the part of the move along dir is kept, so the segment shifts sideways
                // without sliding along its own length. Example: a reference along x from (0,0)
                // with dir (0,1), offset 0.5 and p3 (3,2): (0,0.5) - (3,2) = (-3,-1.5), whose dot
                // with dir is -1.5, so p3 moves to (3,0.5).
                XYZ offVec = dir * (DMUtil.Polar(p1, angle, offset) - p3).DotProduct(dir);
                using (TransactionGroup tg2 = new TransactionGroup(doc))
                {
                    using (Transaction transaction = new Transaction(doc, "trans"))
                    {
                        tg2.Start(commandName);
                        transaction.Start();

                        FeederOffset(feeder2, p3, p4, offVec, docActiveView, true, transaction);

                        transaction.Commit();

                        tg2.Assimilate();
                    }
                }
                // The offset grows only after a successful move. Skipped picks, such as
                // non-parallel segments or unreadable points, leave the next target distance
                // unchanged.
                offset += fileOffset;
            }
        }
    }
}
