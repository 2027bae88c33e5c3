/*
 * Draws one-line diagram circuits as chains of line segments in a Revit view, and replaces
 * overcurrent-protection symbols with mirrored copies. InsertCircuit runs everything in one
 * transaction group. It resolves a source device from the user's pick, then lets a dialog choose
 * either a panel circuit or free OCP and feeder ID graphics. It loads the needed family symbols
 * (LoadFeederIdGraphic, with the OCP measured by GetOCPLength) and draws segments point by point.
 * When its graphic loaded, the first segment carries the OCP graphic and is flipped; OCPFlipSymbol
 * flips by copying link data, line setup and tags onto a mirrored copy and deleting the original.
 * Feeder ID symbols are kept in FeederIDGraphicCache under a file-and-type key, and
 * OCPFeedersFromCircuit and IDFeedersFromCircuit read back the segments a circuit has recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Architecture;
using System.IO;
using ZallaNix.UIForm;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.Exceptions;
using ZallaNix;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using System.Windows;
using NPOI.HSSF.UserModel;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Replaces fi with a mirrored copy when bForce is set or its rotation lies strictly
        /// between 0.45π and 1.45π radians; for example, π/2 mirrors while 0 or 1.5π does not. On
        /// success the copy inherits parameters, link data, line setup and tags, the original is
        /// deleted, fi is reassigned through ref and true is returned. If fi is pinned or the
        /// mirror produces nothing, the method returns false and fi still refers to the original.
        /// </summary>
        public static bool OCPFlipSymbol(ref FamilyInstance fi, bool bForce)
        {
            double rotation = DMUtil.GetRotation(fi);
            bool bMirrorVertical = (bForce || (rotation > Math.PI * 0.45 && rotation < Math.PI * 1.45));

            if (bMirrorVertical)
            {
                Document doc = fi.Document;
                View view = doc.GetElement(fi.OwnerViewId) as View;

                XYZ XYZInsert = DMUtil.InsertionPoint(fi);
                XYZ xyzFlip = DMUtil.Polar( XYZInsert, rotation, 12);
                XYZ AxisP2 = new XYZ(XYZInsert.X, XYZInsert.Y, XYZInsert.Z + 12);
                List<ElementId> Ids = new List<ElementId>();
                Ids.Add(fi.Id);

                List<ElementId> mirrorCopyIds = new List<ElementId>();
                FamilyInstance fiMirrored;

                // Only unpinned elements are moved and mirrored; for a pinned one mirrorCopyIds
                // stays empty and the method returns false below.
                if (!fi.Pinned)
                {
                    // The mirror plane below passes through the origin, so the element is first
                    // shifted by minus its insertion point. Mirroring about a plane through its
                    // own insertion point keeps the copy in place once it is moved back.
                    ElementTransformUtils.MoveElement(doc, fi.Id, -XYZInsert); // move to zero placement

                    // The plane is spanned by the origin, the point DMUtil.Polar gives at the
                    // element's rotation and distance 12, and a point 12 up the Z axis. That makes
                    // it a vertical plane along the element's direction, so the mirror flips the
                    // symbol across that direction.
                    xyzFlip = DMUtil.Polar(new XYZ(0, 0, 0), rotation, 12);
                    AxisP2 = new XYZ(0, 0, 12);
                    if (Autodesk.Revit.DB.XYZ.IsWithinLengthLimits(xyzFlip) && Autodesk.Revit.DB.XYZ.IsWithinLengthLimits(AxisP2))
                    {
                        // The final true asks MirrorElements for a mirrored copy, so the original
                        // stays in the document until it is deleted at the end.
                        mirrorCopyIds.AddRange(ElementTransformUtils.MirrorElements(doc, Ids, Plane.CreateByThreePoints(new XYZ(0, 0, 0), xyzFlip, AxisP2), true));
                        if (mirrorCopyIds.Count > 0)
                        {
                            // Only the first copy id is moved back, by the same vector that took
                            // the original to the origin.
                            ElementTransformUtils.MoveElement(doc, mirrorCopyIds[0], XYZInsert); // move to original insertion point
                            // Unpinned tags that depend on the original are shifted by the
                            // insertion offset; pinned ones are skipped.
                            ICollection<ElementId> ids = fi.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)));
                            foreach (ElementId id in ids)
                            {
                                IndependentTag tag = doc.GetElement(id) as IndependentTag;
                                if (tag != null && !(tag.Pinned))
                                {
                                    ElementTransformUtils.MoveElement(doc, tag.Id, XYZInsert);
                                }
                            }
                        }
                    }
                }
                // The list is empty here when the element is pinned, the length check fails or
                // MirrorElements returned nothing.
                if (mirrorCopyIds.Count == 0) return false;
                fiMirrored = doc.GetElement(mirrorCopyIds.First()) as FamilyInstance;
                if (fiMirrored == null || !fiMirrored.IsValidObject) return false;
                // Shared and family parameters are carried across between the original and the
                // copy before the stored electrical link data is moved.
                DMUtil.CopySharedAndFamilyParameters(fiMirrored, fi);
                DMElementInfo eiOldDevice = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                // Each feeder that lists the old device under Link_Feeder is given the copy's id
                // through SetIdList and saved, so the link follows the copy rather than the
                // element deleted below.
                foreach (ElementId idFeeder in eiOldDevice.GetIdList("Link_Feeder"))
                {
                    FamilyInstance fiFeeder = doc.GetElement(idFeeder) as FamilyInstance;
                    if (fiFeeder != null)
                    {
                        DMElementInfo eiFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
                        eiFeeder.SetIdList("Link_Feeder", fiMirrored.Id);
                        eiFeeder.SaveDuringTransaction();
                    }
                }
                // The copy takes over all of the old device's stored info. Its line is then
                // initialised from the old device's downstream and upstream devices, circuit,
                // downstream pairing id and connection number, all read before fi is deleted.
                DMElementInfo eiNewDevice = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiMirrored);
                eiNewDevice.Copy(eiOldDevice);
                eiNewDevice.SaveDuringTransaction();
                FamilyInstance downstreamDevice = doc.GetElement(eiOldDevice.GetId("Link_Downstream")) as FamilyInstance;
                FamilyInstance upstreamDevice = doc.GetElement(eiOldDevice.GetId("Link_Upstream")) as FamilyInstance;

                ElementId circuitId = eiOldDevice.GetId("idCircuit");
                ElectricalSystem circuit = doc.GetElement(circuitId) as ElectricalSystem;
                InitializeLine(fiMirrored, downstreamDevice, upstreamDevice, circuit, eiOldDevice.GetId("idDeviceDownstream"), eiOldDevice.GetInt("iConnectionNumber"), view);

                {
                    // Every tag on the original, pinned or not, is recreated on the copy in the
                    // owner view with the same tag type and head position.
                    ICollection<ElementId> ids = fi.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)));
                    foreach (ElementId id in ids)
                    {
                        IndependentTag tag = doc.GetElement(id) as IndependentTag;
                        if (tag != null)
                        {
                            CreateTag(doc, fi.OwnerViewId, fiMirrored, tag.GetTypeId(), tag.TagHeadPosition, tag);
                        }
                    }
                }
                // The original is deleted only after its links, parameters and tags have been
                // read; the caller's reference is then pointed at the copy.
                doc.Delete(fi.Id);
                fi = fiMirrored;
                return true;
            }
            return false;
        }

        // One line
        public static List<FamilyInstance> OCPFeedersFromCircuit(ElectricalSystem esCircuit)
        {
            // Walks the circuit's stored OL_Feeder ids and keeps only family instances that still
            // exist, are valid and are flagged as OCP segments. A null circuit yields an empty
            // list.
            List<FamilyInstance> lfiOneLine = new List<FamilyInstance>();
            if (esCircuit != null)
            {
                Document doc = esCircuit.Document;
                DMElementInfo eiCircuit = ElementInfo.GetCircuitInfo(esCircuit);
                foreach (ElementId idOL_Feeder in eiCircuit.GetIdList("OL_Feeder"))
                {
                    FamilyInstance fiFeeder = doc.GetElement(idOL_Feeder) as FamilyInstance;
                    if (fiFeeder == null || !fiFeeder.IsValidObject) continue;
                    if (GetIsOCPSegment(fiFeeder))
                    {
                        lfiOneLine.Add(fiFeeder);
                    }
                }
            }
            return lfiOneLine;
        }
        /// <summary>
        /// Same walk over OL_Feeder as OCPFeedersFromCircuit, but keeps the segments flagged as
        /// feeder ID segments instead.
        /// </summary>
        public static List<FamilyInstance> IDFeedersFromCircuit(ElectricalSystem esCircuit)
        {
            List<FamilyInstance> lfiOneLine = new List<FamilyInstance>();
            if (esCircuit != null)
            {
                Document doc = esCircuit.Document;
                DMElementInfo eiCircuit = ElementInfo.GetCircuitInfo(esCircuit);
                foreach (ElementId idOL_Feeder in eiCircuit.GetIdList("OL_Feeder"))
                {
                    FamilyInstance fiFeeder = doc.GetElement(idOL_Feeder) as FamilyInstance;
                    if (fiFeeder == null || !fiFeeder.IsValidObject) continue;
                    if (GetIsFeederIdSegment(fiFeeder))
                    {
                        lfiOneLine.Add(fiFeeder);
                    }
                }
            }
            return lfiOneLine;
        }

        /// <summary>
        /// Measures an OCP symbol by placing a temporary instance at the view's origin, reading its
        /// SegmentLength parameter and rolling the transaction back, so neither the instance nor
        /// the activation persists. Returns 0 when either argument is null or the parameter is
        /// absent. It starts its own transaction, so it must be called while no other transaction
        /// is open.
        /// </summary>
        internal static double GetOCPLength(FamilySymbol fsCircuitBreaker, View viewOneLine)
        {
            double result = 0;
            if (fsCircuitBreaker != null && viewOneLine != null)
            {
                Document doc = fsCircuitBreaker.Document;
                using (Transaction tTemp = new Transaction(doc, "tTemp"))
                {
                    tTemp.Start();
                    // NewFamilyInstance needs an active symbol; the rollback undoes this
                    // activation as well.
                    if (!fsCircuitBreaker.IsActive)
                    {
                        fsCircuitBreaker.Activate();
                    }
                    FamilyInstance fiOCP = doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), fsCircuitBreaker, viewOneLine);
                    Parameter paraSegmentLength = fiOCP.LookupParameter(SegmentLength);
                    if (paraSegmentLength != null)
                    {
                        result = paraSegmentLength.AsDouble();
                    }
                    tTemp.RollBack();
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves the feeder ID symbol for a circuit. An invalid circuit yields an empty file and
        /// a null symbol, and an empty family file or type is reported to FamilyTypeErrorSingleton.
        /// Otherwise the symbol comes from FeederIDGraphicCache or is loaded from the family's
        /// project file.
        /// </summary>
        public static void LoadFeederIdGraphic(ElectricalSystem es, Document doc, out string sFeederIdFile, out FamilySymbol fsFeederId)
        {
            if (es == null || !es.IsValidObject)
            {
                sFeederIdFile = "";
                fsFeederId = null;
            }
            else
            {
                string sType;
                GetFeederIdFamilyAndType(es, out sFeederIdFile, out sType);
                if (sFeederIdFile == "" || sType == "")
                {
                    FamilyTypeErrorSingleton.Instance.AddMissingFeederId(es, sFeederIdFile, sType);
                    fsFeederId = null;
                }
                else
                {
                    // A cache hit skips opening the file; with no cache the file is opened on
                    // every call.
                    if (FeederIDGraphicCache == null || !FeederIDGraphicCache.TryGetValue(GetFeederIdGraphicCacheStr(sFeederIdFile, sType), out fsFeederId))
                    {
                        Document docGraphic = OpenProjectFile(sFeederIdFile, doc);
                        try
                        {
                            fsFeederId = LoadGraphic(docGraphic, sFeederIdFile, doc, sType, false);
                            if (docGraphic != null)
                            {
                                docGraphic.Close(false);
                            }

                            // Add to cache
                            if (FeederIDGraphicCache != null)
                            {
                                // The result is cached even when LoadGraphic returned null. A
                                // later call with the same file and type then gets null from the
                                // cache and reports it missing without reopening the file.
                                FeederIDGraphicCache.Add(GetFeederIdGraphicCacheStr(sFeederIdFile, sType), fsFeederId);
                            }
                        }
                        finally
                        {
                            // Close temporary document if it's still open (e.g., if exception occurred in LoadGraphic)
                            if (docGraphic != null && docGraphic.IsValidObject)
                            {
                                try
                                {
                                    docGraphic.Close(false);
                                }
                                catch
                                {
                                    // Ignore errors when closing temporary document
                                }
                            }
                        }
                    }
                    // Reports a missing symbol whether it came from a fresh load or a cached null.
                    if (fsFeederId == null)
                    {
                        FamilyTypeErrorSingleton.Instance.AddMissingFeederId(es, sFeederIdFile, sType);
                    }
                }
            }
        }
        /// <summary>
        /// Cache key joining file and type; for example, file A.rfa and type 100A give A.rfa::100A.
        /// </summary>
        private static string GetFeederIdGraphicCacheStr(string sFile, string sType)
        {
            return sFile + "::" + sType;
        }


        /// <summary>
        /// Draws a circuit as a chain of line segments in the active view inside one transaction
        /// group. Any cancel rolls everything back, and a completed run collapses into a single
        /// undo entry named commandName.
        /// </summary>
        public static void InsertCircuit(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View v = doc.ActiveView;

            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();

                // The default feeder segment symbol is required: it is the fallback for the OCP
                // segment and the symbol used for every later segment.
                FamilySymbol fsOCP = LoadDefaultFeederSegmentGraphic(doc, true);
                if (fsOCP == null || !fsOCP.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }

                FamilyInstance fiLoad;
                FamilyInstance fi;
                SelectOneLineElement("Select distribution equipment to insert circuit from or press ESC to draft a circuit not connected to the model:", uidoc, out fiLoad, out fi);

                FamilyInstance fiDevice = null;
                // A picked one-line element resolves to its circuit's base equipment; a picked
                // load device is checked second and takes precedence.
                if (fi != null)
                {
                    ElectricalSystem circuit = CircuitModelFromOneLine(fi);
                    if (circuit != null)
                    {
                        fiDevice = circuit.BaseEquipment;
                    }
                }
                if (fiLoad != null)
                {
                    fiDevice = DeviceModelFromOneLine(fiLoad);
                }


                ElectricalSystem esCircuit = null;
                FamilyInstance fiDownstream = null;
                FamilyInstance fiUpstream = null;
                ElementId pairId = null;

                string ocpfile = "";
                string ocptype = "";
                int ocpposition = 0;

                string feederIdFile = "";
                string feederIdType = "";
                int feederIdPosition = 0;

                // Defaults used when no panel circuit is chosen; ocpposition and feederIdPosition
                // stay 0 on every path here.
                int connectionNumber = 1;
                FamilySymbol fsFeederId = null;


                // With a source device, the user picks one of its circuits and the graphics come
                // from that circuit. Without one, the user picks OCP and feeder ID graphics
                // directly and the drawn lines get a null circuit.
                if (fiDevice != null)
                {
                    // Have a digital twin to associate base feeder to
                    // Select a base device from project to associate base feeder to
                    // Get list of circuits which are fed by device
                    if (!DistributionEquipment.IsPanel(fiDevice))
                    {
                        DMUtil.MessageBox("Selected device does not have circuits.");
                        tg.RollBack();
                        return;
                    }

                    InsertCircuitModel model = new InsertCircuitModel(fiDevice);
                    InsertCircuitViewModel viewModel = new InsertCircuitViewModel();
                    viewModel.Init(model, doc);
                    InsertCircuit dg = new InsertCircuit(viewModel);

                    if (dg.ShowDialog().GetValueOrDefault())
                    {
                        esCircuit = model.Circuit;
                        // A circuit may appear only once per drafting view; if any feeder segment
                        // for it already exists here, those segments are highlighted and the whole
                        // command is undone.
                        List<FamilyInstance> lfi = FeederFromCircuit(esCircuit,v.Id);
                        if (lfi.Count > 0)
                        {
                            DMUtil.HighlightDevice(uidoc, lfi, "Selected circuit is already inserted in this drafting view. It cannot be inserted again.");
                            tg.RollBack();
                            return;
                        }

                        UpdateElectricalSystemOCPValues(esCircuit);
                        // Supplies the connection number, downstream device, pairing id and the
                        // OCP family file and type used below. feederIdType is not filled on this
                        // path because LoadFeederIdGraphic resolves the symbol itself.
                        FindDownstreamDeviceOnCircuit(esCircuit, out connectionNumber, out fiDownstream, out pairId, out ocpfile, out ocptype);

                        LoadFeederIdGraphic(esCircuit, doc, out feederIdFile, out fsFeederId);
                    }
                    else
                    {
                        tg.RollBack();
                        return;
                    }
                }
                else
                {
                    // On the dialog path, both an OCP graphic and a feeder ID graphic must be
                    // chosen, otherwise the group is rolled back.
                    using (var csCache = new Caches())
                    {
                        // No digital twin to associate base feeder to.
                        // Select an unassociated base feeder
                        OCP_ID_ChangeFamilyModel model = new OCP_ID_ChangeFamilyModel(doc);
                        OCP_ID_ChangeFamilyViewModel viewModel = new OCP_ID_ChangeFamilyViewModel();
                        if (viewModel.Init(model,doc))
                        {
                            OCP_ID_ChangeFamily dg = new OCP_ID_ChangeFamily(viewModel);
                            if (dg.ShowDialog().GetValueOrDefault())
                            {
                                if(model.OCPGraphic == null)
                                {
                                    tg.RollBack();
                                    return;
                                }
                                ocpfile = model.OCPGraphic.File;
                                ocptype = model.OCPType;
                                if (model.FeederIdGraphic == null)
                                {
                                    tg.RollBack();
                                    return;
                                }
                                feederIdFile = model.FeederIdGraphic.File;
                                feederIdType = model.FeederIdType;
                                // Unlike LoadFeederIdGraphic, this loads the symbol without
                                // consulting FeederIDGraphicCache.
                                Document docOCP = OpenProjectFile(feederIdFile, doc);
                                try
                                {
                                    fsFeederId = LoadGraphic(docOCP, feederIdFile, doc, feederIdType, false);
                                    if (docOCP != null)
                                    {
                                        docOCP.Close(false);
                                    }
                                }
                                finally
                                {
                                    // Close temporary document if it's still open (e.g., if exception occurred in LoadGraphic)
                                    if (docOCP != null && docOCP.IsValidObject)
                                    {
                                        try
                                        {
                                            docOCP.Close(false);
                                        }
                                        catch
                                        {
                                            // Ignore errors when closing temporary document
                                        }
                                    }
                                }
                            }
                            else
                            {
                                tg.RollBack();
                                return;
                            }
                        }
                        else
                        {
                            tg.RollBack();
                            return;
                        }
                    }
                }

                // The upstream device is sought only when a circuit with base equipment was
                // chosen; otherwise the lines have no upstream link.
                if(esCircuit != null && esCircuit.BaseEquipment != null)
                {
                    fiUpstream = DeviceFromModel(esCircuit.BaseEquipment, v.Id);
                }

                FamilySymbol fsOCPGraphicDefault;
                FamilySymbol fsOCPGraphic;
                LoadFeederSegmentGraphic(ocpfile, ocptype, doc, out fsOCPGraphic, out fsOCPGraphicDefault, true);

                // The length is measured before the fallback below, so it is 0 when the OCP symbol
                // did not load.
                double ocpLength = GetOCPLength(fsOCPGraphic, v);
                bool bFlip = true;
                // Without an OCP symbol, the first segment is drawn with the default segment, is
                // not flipped and gets no breaker label.
                if (fsOCPGraphic == null || !fsOCPGraphic.IsValidObject)
                {
                    fsOCPGraphic = fsOCP;
                    fsOCPGraphicDefault = null;
                    bFlip = false;
                }

                // fsOCP, used for every segment after the first, is matched first against the OCP
                // symbol and then against the feeder ID symbol.
                fsOCP = MatchFamilySymbolType(fsOCP, fsOCPGraphic);
                fsOCP = MatchFamilySymbolType(fsOCP, fsFeederId);

                XYZ p1;
                // The first point is picked before any transaction starts; cancelling it raises
                // OperationCanceledException, which undoes the group.
                try
                {
                    p1 = uidoc.Selection.PickPoint("Specify starting point of circuit:");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // User canceled the selection
                    tg.RollBack();
                    return;
                }
                XYZ p2;
                List<FamilyInstance> lfiLines = new List<FamilyInstance>();
                using (Transaction trans = new Transaction(doc, "Inserted feeder"))
                {
                    trans.Start();
                    // Cancelling the second point discards both the open transaction and the
                    // group, so nothing is kept unless at least one segment is drawn.
                    if (!DMUtil.GetSecondPoint(uidoc, p1, out p2, "Specify next point of circuit:", true, true))
                    {
                        trans.RollBack();
                        tg.RollBack();
                        return;
                    } // segment

                    // The first segment uses the OCP graphic and is initialised with no downstream
                    // device.
                    FamilyInstance fiLine = InsertLine(v,p1, p2, fsOCPGraphic, trans);
                    InitializeLine(fiLine, null, fiUpstream, esCircuit, pairId, connectionNumber, v);

                    if (bFlip)
                    {
                        // The flip may replace fiLine with a mirrored copy. The line is therefore
                        // initialised again on whichever instance fiLine now refers to, before it
                        // is marked vertical, non-default and OCP.
                        OCPFlipSymbol(ref fiLine);
                        InitializeLine(fiLine, null, fiUpstream, esCircuit, pairId, connectionNumber, v);
                        SetVertical(fiLine, trans);
                        SetIsDefaultSegment(fiLine, false, ocpfile, ocpposition);
                        SetIsOCPSegment(fiLine, true);
                        // The transaction is committed before InsertBreakerLabel and restarted
                        // after it, so the remaining segments are added in a new transaction
                        // within the same group.
                        trans.Commit();
                        InsertBreakerLabel(fiLine, fsOCPGraphicDefault, v.Id);
                        trans.Start();
                    }
                    lfiLines.Add(fiLine);

                    // Each further pick starts at the previous end point and adds a plain segment;
                    // cancelling ends drawing but keeps what was drawn.
                    while (true)
                    {
                        p1 = p2;
                        if (!DMUtil.GetSecondPoint(uidoc, p1, out p2, "Specify next point of circuit:", true, true)) // segment
                        {
                            break;
                        }
                        fiLine = InsertLine(v,p1, p2, fsOCP, trans);
                        InitializeLine(fiLine, null, fiUpstream, esCircuit, pairId, connectionNumber, v);
                        lfiLines.Add(fiLine);
                    }
                    trans.Commit();
                }

                // Feeder ID segments and link ids are added after the drawing transaction commits,
                // using the OCP length measured earlier and the full list of segments in drawing
                // order.
                AddFeederIdSegment(lfiLines, fsFeederId, feederIdFile, feederIdPosition, ocpLength);
                AddFeederLinkIds(lfiLines, true);

                // Assimilate merges every transaction run in the group into one undo entry.
                tg.Assimilate();
            }
        }

    }
}
