/*
 * Places and links single-line (one-line) diagram graphics for electrical distribution equipment
 * in drafting views, and opens the project and family files those graphics come from. Device and
 * circuit elements from the model are tied to their diagram instances by IDs stored in element
 * info on both sides. InitializeLine writes these links, IsFeederSegment and the connection tests
 * read them back, and ConnectAfterCreation links a new device to upstream equipment and then draws
 * its feeder. InsertLine and InsertLines build segment instances from points, and SetVertical sets
 * where their symbol sits. Opened documents can be kept in OpenedGraphicProjectCache, which
 * OpenProjectFileCached fills.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.ApplicationServices;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using Segment.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    /// <summary>
    /// Insert 1 or more distribution devices in one line diagram
    /// </summary>

    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Update Feeder ID header graphic segment
        /// This graphic will be part of the feeder on single-line diagram
        /// Feeder ID is the same as Feeder Number
        /// Feeder Id (Feeder Number) field in panel model instance is user editable and changes to it will automatically be reflected
        /// </summary>
        /// <param name="fiSegment"></param>
        /// <param name="info"></param>
        public static void FeederPhaseUpdateSegmentImpl(FamilyInstance fiSegment, DMElementInfo info, Transaction transSub)
        {
            // The OCP flag is tested first, so a segment flagged both ways gets only the OCP
            // update. With neither flag set, nothing runs and transSub is left as it is.
            if (info.GetBool("IsOCPSegment"))
            {
                // The segment wrapper is built while transSub is still open, before the commit
                // below.
                var segment = new FeederGraphicSegment(fiSegment);

                // When either flag is set, transSub must already be started on entry. The update
                // then runs with the sub-transaction closed.
                transSub.Commit();

                segment.UpdateOCP(fiSegment.Symbol.FamilyName, fiSegment.Symbol.Name);

                // Restarting hands transSub back to the caller in the same open state it arrived
                // in.
                transSub.Start();
            }
            else if (info.GetBool("IsFeederIdSegment"))
            {
                // Same commit, update and restart sequence as the OCP branch, but it refreshes the
                // feeder ID graphic.
                var segment = new FeederGraphicSegment(fiSegment);

                transSub.Commit();

                segment.UpdateFeederId(fiSegment.Symbol.FamilyName, fiSegment.Symbol.Name);

                transSub.Start();
            }
        }

        /// <summary>
        /// Returns if this feeder segment one line instance is a feeder segment based on reading stored OneLine info
        /// </summary>
        /// <param name="fi">Family model instance to check</param>
        /// <returns>True if the family instance is from a feeder</returns>
        public static bool IsFeederSegment(FamilyInstance fi)
        {
            // Reads the device info stored on the diagram instance. InitializeLine sets
            // bOneLineFeeder to true on every segment it initializes.
            var info = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

            if (info.GetBool("bOneLineFeeder"))
            {
                return true;
            }

            return false;
        }

        public static bool IsDownstreamConnection(FamilyInstance fi, string conFamily)
        {
            // Downstream connection symbols must belong to the given family and have a type name
            // starting with "Down".
            return fi.Symbol.Family.Name == conFamily && fi.Symbol.Name.Substring(0, 4) == "Down";
        }

        public static bool IsUpstreamConnection(FamilyInstance fi, int iConnectionNumber)
        {
            // Connection 1 matches "Up" types whose name does not end in "2", and connection 2
            // matches only names ending in "2". For example "Up2" is true for 2 and false for 1,
            // and "Up" is true for 1. Any other connection number gives false.
            return fi.Symbol.Family.Name == ConnectionFamily && fi.Symbol.Name.Substring(0, 2) == "Up" &&
                ((iConnectionNumber == 1 && !fi.Symbol.Name.EndsWith("2")) || (iConnectionNumber == 2 && fi.Symbol.Name.EndsWith("2")));
        }

        public static bool IsBranchCircuitConnection(FamilyInstance fi)
        {
            // Matches on family name alone, so every type in the branch circuit connection family
            // counts.
            return fi.Symbol.Family.Name == ConnectionFamilyBranchCircuit;
        }

        /// <summary>
        /// Opens file if exists and returns Document
        /// Keeps track of opened files and return cached file if it exists
        /// Only used when we are sure file will be open for the life of the command
        /// </summary>
        /// <param name="sProjectFileName"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static Document OpenProjectFileCached(string sProjectFileName, Document doc)
        {
            // With no cache dictionary there is no caching, and every call opens the file again.
            if (OpenedGraphicProjectCache == null)
            {
                return OpenProjectFile(sProjectFileName, doc);
            }

            if (OpenedGraphicProjectCache.TryGetValue(sProjectFileName, out var docCached))
            {
                // A stored null from an earlier failed open is returned as it is, so that open is
                // not tried again. A document that is no longer valid (for example, closed) is
                // dropped and opened anew below.
                if (docCached == null || docCached.IsValidObject)
                {
                    return docCached;
                }
                OpenedGraphicProjectCache.Remove(sProjectFileName);
            }

            // The key is the name as passed in, not the resolved path that OpenProjectFile builds.
            var docNew = OpenProjectFile(sProjectFileName, doc);
            OpenedGraphicProjectCache[sProjectFileName] = docNew;

            return docNew;
        }

        /// <summary>
        /// The label is read each time the property is read, so it follows ViewLabelName.
        /// </summary>
        public static string InsertedOnDiagramPlaceholder => "Inserted on " + ViewLabelName;

        /// <summary>
        /// Opens file if exists and returns Document
        /// </summary>
        /// <param name="sProjectFileName"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static Document OpenProjectFile(string sProjectFileName, Document doc)
        {
            // The bare name is turned into a full path with the ".rvt" extension. An empty result
            // or a missing file gives null with no message.
            sProjectFileName = FileVersioning.AppDataFilePath(doc, sProjectFileName, ".rvt", true);
            if (sProjectFileName == "" || !System.IO.File.Exists(sProjectFileName))
            {
                return null;
            }

            Document docToReturn;
            try
            {
                // If the document is already open, the application's OpenDocumentFile returns it
                // instead of opening a second copy.
                docToReturn = doc.Application.OpenDocumentFile(sProjectFileName);
            }
            // user hit cancel
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A user cancel is treated as a silent null result.
                return null;
            }
            catch (System.Exception e)
            {
                // Any other failure is reported with the resolved file name attached as a
                // property, and the caller receives null.
                var props = new Properties();
                props["file_name"] = sProjectFileName;
                DMCommand.HandleExceptionMessage(
                    "Error opening " + ViewLabelName + " diagram project file.\n\n" +
                    "File Name: " + sProjectFileName, "Open Project File\nError opening " + sProjectFileName, doc.Application, "OpenProjectFile",
                    e, props);
                return null;
            }

            return docToReturn;
        }

        /// <summary>
        /// Opens file if exists and returns Document
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static Document OpenFamilyFile(string sFamilyFileName, Document doc, bool bErrorIfNotFound)
        {
            // Same resolution as OpenProjectFile but with ".rfa". bErrorIfNotFound controls only
            // whether a missing file shows a message.
            sFamilyFileName = FileVersioning.AppDataFilePath(doc, sFamilyFileName, ".rfa", true);
            if (sFamilyFileName == "" || !System.IO.File.Exists(sFamilyFileName))
            {
                if (bErrorIfNotFound)
                {
                    DMUtil.MessageBox(ViewLabelName.CapitalizeFirstLetter() + " diagram family file does not exist.\n" + sFamilyFileName);
                }
                return null;
            }

            Document docToReturn;
            try
            {
                docToReturn = doc.Application.OpenDocumentFile(sFamilyFileName);
            }
            // user hit cancel
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
            catch (System.Exception e)
            {
                var props = new Properties();
                props["file_name"] = sFamilyFileName;
                // The error report carries the full resolved path in both the text and the
                // properties.
                DMCommand.HandleExceptionMessage(
                    "Error opening " + ViewLabelName + " diagram family file.\n\n" +
                    "File Name: " + sFamilyFileName, "Open Family File", doc.Application, "OpenFamilyFile",
                    e, props);
                return null;
            }

            return docToReturn;
        }

        /// <summary>
        /// Opens file if exists and returns Document
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static Document OpenFamilyFileCustomPath(string sFamilyFileName, Document doc, bool bErrorIfNotFound)
        {
            // The path is used exactly as given, with no app-data resolution or extension added.
            // An empty path simply fails the existence check.
            if (!System.IO.File.Exists(sFamilyFileName))
            {
                if (bErrorIfNotFound)
                {
                    DMUtil.MessageBox(ViewLabelNameSentenceCase + " diagram family file does not exist.\n" + sFamilyFileName);
                }
                return null;
            }

            Document docToReturn;
            try
            {
                docToReturn = doc.Application.OpenDocumentFile(sFamilyFileName);
            }
            // user hit cancel
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
            catch (System.Exception e)
            {
                // Only the file name without its extension is shown here, and no properties are
                // passed.
                DMCommand.HandleExceptionMessage(
                    "Error opening " + ViewLabelName + " diagram family file.\n\n" +
                    "File Name: " + System.IO.Path.GetFileNameWithoutExtension(sFamilyFileName), "Open Family File Custom Path", doc.Application, "OpenFamilyFileCustomPath",
                    e, null);
                return null;
            }

            return docToReturn;
        }

        /// <summary>
        /// Loads the default feeder segment family and symbol to match dictated by the project options
        /// Returns the family symbol
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="bDisplayWarning"></param>
        /// <returns></returns>
        public static FamilySymbol LoadDefaultFeederSegmentGraphic(ElectricalSystem es, bool bDisplayWarning)
        {
            // The circuit overload passes its work straight to the Impl method.
            return LoadDefaultFeederSegmentGraphicImpl(es, bDisplayWarning);
        }
        public static FamilySymbol LoadDefaultFeederSegmentGraphic(Document doc, bool bDisplayWarning)
        {
            // load feeder segments
            var info = ElementInfo.GetDocumentInfo(doc);
            // The default family and type names come from document-level info that the Project
            // Options command sets. In the six-argument LoadFamily, the type name takes the
            // symbol-name slot, and the trailing true is the customization-path flag.
            return LoadFamily(doc,
                info.GetString("OLD_feeder_default"), info.GetString("OLD_feederType_default"),
                "\n\nTrying to load the default feeder segment.\n\n" +
                "Run the \"Project Options\" command.\n" +
                "Check the \"Default feeder segment graphic\" option.\n" +
                "Check the \"Default feeder segment type\" option.", bDisplayWarning, true
                );
        }
        /// <summary>
        /// Returns only the family name, without loading anything, so callers can compare against
        /// it.
        /// </summary>
        public static string DefaultFeederSegmentFamily(Document doc)
        {
            var info = ElementInfo.GetDocumentInfo(doc);
            return info.GetString("OLD_feeder_default");
        }

        /// <summary>
        /// Load the OneLine graphic symbol
        /// It assumes it has been checked if it should be loaded or not already
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="sGraphicName"></param>
        /// <param name="fiMaster"></param>
        /// <param name="bDisplayWarning"></param>
        /// <returns></returns>
        public static FamilySymbol LoadGraphic(Document docGraphic, string sGraphicName, Document doc, string sSymbolName, bool bDisplayWarning)
        {
            // The placed instance returned by the fuller overload is discarded, and only the
            // symbol is returned.
            return LoadGraphic(docGraphic, sGraphicName, doc, sSymbolName, bDisplayWarning, out var instanceUnusuedHere);
        }

        /// <summary>
        /// Groups selection for mass edits
        /// </summary>
        public static void Edit(ExternalCommandData commandData, string commandName)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            var view = doc.ActiveView;
            // Outside a drafting view no single-line graphics are expected, so the general
            // instance edit command handles the selection.
            if (view.ViewType != ViewType.DraftingView)
            {
                EditInstance.InstanceEditCommand(commandData, commandName);
                return;
            }

            List<FamilyInstance> equipList = new List<FamilyInstance>();
            List<FamilyInstance> segmentList = new List<FamilyInstance>();
            List<FamilyInstance> otherInstanceList = new List<FamilyInstance>();
            // The selection is split into equipment, feeder segments and other instances. A false
            // result (for example, nothing picked) ends the command.
            if (!SelectOneLineElements("Select " + ViewLabelName + " diagram item to edit:", uidoc, out equipList, out segmentList, out otherInstanceList))
            {
                return;
            }
            // The check list turns the three lists into model-side IDs and circuits, and decides
            // which of the three editors apply.
            var checkList = new Edit_CheckListForDifferentTypeClass(uidoc.Document, equipList, segmentList, otherInstanceList);
            // NotLinked stops the command before any editor opens.
            if (checkList.NotLinked)
            {
                return;
            }

            /// Display forms
            if (checkList.UseEditPanel)
            {
                // Wrapping the panel editor in a transaction group and assimilating it merges its
                // transactions into one undo step named after the command.
                using (TransactionGroup trgp = new TransactionGroup(uidoc.Document, commandName))
                {
                    trgp.Start();
                    PanelEditImpl(uidoc, checkList.panelEditIdList);
                    trgp.Assimilate();
                }
            }
            // devices
            if (checkList.UseEditInstance)
            {
                // These three blocks do not exclude each other: a mixed selection can open the
                // panel, device and circuit editors one after another.
                EditInstance.InstanceEditCommandWithDeviceIdList(uidoc.Document, checkList.instanceEditIdList);
            }
            // circuits
            if (checkList.UseEditCircuit)
            {
                EditCircuits.EditCircuitCommandWithCircuitList(uidoc, "Circuit\nEdit", checkList.esCircuitList);
            }
        }

        private static bool ConnectAfterCreation(FamilyInstance fiDeviceModel, FamilyInstance fiDeviceOneLine, UIDocument uidoc, View viewOneLine)
        {
            // The circuits created are discarded, and only whether a connection was made is
            // returned.
            return ConnectAfterCreation(fiDeviceModel, fiDeviceOneLine, uidoc, viewOneLine, out var es1, out var es2);
        }
        private static bool ConnectAfterCreation(FamilyInstance fiDeviceModel, UIDocument uidoc, View viewOneLine, out ElectricalSystem es1, out ElectricalSystem es2)
        {
            // With no diagram device given, no feeder is drawn and the second-feeder prompt is
            // never reached.
            return ConnectAfterCreation(fiDeviceModel, null, uidoc, viewOneLine, out es1, out es2);
        }
        private static bool ConnectAfterCreation(FamilyInstance fiDeviceModel, FamilyInstance fiDeviceOneLine, UIDocument uidoc, View viewOneLine, out ElectricalSystem es1, out ElectricalSystem es2)
        {
            // Both circuits start as null, so every early return leaves them unset unless a
            // connection was made.
            es1 = null;
            es2 = null;
            ElementId idDistEquipSelected = null;
            try
            {
                // The picked element can be a diagram device or a circuit graphic. It is mapped
                // back to the model below.
                var r = uidoc.Selection.PickObject(ObjectType.Element, "Select upstream distribution equipment or circuit to connect to or press ESC for no connection:");
                idDistEquipSelected = r.ElementId;
            }
            // user hit ESC - means there is no connection
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }

            // With no pick, the method returns false and connects nothing.
            if (idDistEquipSelected != null)
            {
                var eqSelected = uidoc.Document.GetElement(idDistEquipSelected);
                var fiEquipSelected = DMUtil.GetFamilyInstanceFromElement(eqSelected);

                // The diagram element is tried both as a device and as a circuit, and the device
                // mapping wins when both resolve.
                var fiEquipSelectedModel = DeviceModelFromOneLine(fiEquipSelected);
                var esSelectedModel = CircuitModelFromOneLine(fiEquipSelected);

                bool bPhaseFive = false;

                if (fiEquipSelectedModel != null)
                {
                    // An unconnectable pick prompts again through recursion. This repeats until a
                    // valid pick or ESC.
                    if (!DistributionEquipment.CanConnect(fiEquipSelectedModel, fiDeviceModel))
                    {
                        // if we cannot connect then make user pick a different piece of equipment
                        return ConnectAfterCreation(fiDeviceModel, fiDeviceOneLine, uidoc, viewOneLine, out es1, out es2);
                    }

                    // Connect also reports through bPhaseFive whether the device needs a second
                    // feeder from another source.
                    es1 = DistributionEquipment.Connect(fiEquipSelectedModel, fiDeviceModel, out bPhaseFive);
                }
                else if (esSelectedModel != null)
                {
                    // When a circuit was picked, the upstream equipment is taken from the new
                    // circuit's BaseEquipment. Its diagram instance in this view then becomes the
                    // feeder's start. If there is no base equipment, the picked element stays as
                    // the start.
                    es1 = DistributionEquipment.Connect(esSelectedModel, fiDeviceModel, out bPhaseFive);
                    if (es1 != null)
                    {
                        fiEquipSelectedModel = es1.BaseEquipment;
                        if (fiEquipSelectedModel != null)
                        {
                            fiEquipSelected = DeviceFromModel(fiEquipSelectedModel, viewOneLine.Id);
                        }
                    }
                }

                if (es1 != null)
                {
                    // The parameter refresh needs its own transaction. Panels refresh panel and
                    // feeder parameters, and other devices refresh only the circuit.
                    using (Transaction t = new Transaction(fiDeviceModel.Document, "Connect single-line"))
                    {
                        t.Start();
                        if (DistributionEquipment.IsPanel(fiDeviceModel))
                        {
                            bool bUpdated = false;
                            DistributionEquipment.UpdatePanelAndFeederParameters(fiDeviceModel, ref bUpdated);
                        }
                        else
                        {
                            DistributionEquipment.UpdateCircuit(es1);
                        }

                        t.Commit();
                    }

                    // now connect the feeder on that view - One Line view
                    if (fiDeviceOneLine != null && es1 != null)
                    {
                        // The feeder graphic is drawn from the upstream diagram instance to the
                        // new device in the given view.
                        InsertFeeder(fiEquipSelected, fiDeviceOneLine, false, es1, false, false, false, viewOneLine, null, null);
                        if (bPhaseFive)
                        {
                            // need to create a second connection to a second piece of distribution equipment
                            idDistEquipSelected = null;
                            // The second prompt runs only when Connect set bPhaseFive and a
                            // diagram device was given.
                            try
                            {
                                var r = uidoc.Selection.PickObject(ObjectType.Element, "Select upstream distribution equipment to connect second feeder to or press ESC for no connection:");
                                idDistEquipSelected = r.ElementId;
                            }
                            // user hit ESC - means there is no connection
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                            if (idDistEquipSelected != null)
                            {
                                eqSelected = uidoc.Document.GetElement(idDistEquipSelected);
                                fiEquipSelected = DMUtil.GetFamilyInstanceFromElement(eqSelected);

                                fiEquipSelectedModel = DeviceModelFromOneLine(fiEquipSelected);
                                esSelectedModel = CircuitModelFromOneLine(fiEquipSelected);

                                if (fiEquipSelectedModel != null)
                                {
                                    // Unlike the first pick, an unconnectable second pick does not
                                    // prompt again. It returns true with es2 still null.
                                    if (!DistributionEquipment.CanConnect(fiEquipSelectedModel, fiDeviceModel))
                                    {
                                        return true;
                                    }
                                    // This overload of Connect does not report bPhaseFive, so
                                    // there is never a third prompt.
                                    es2 = DistributionEquipment.Connect(fiEquipSelectedModel, fiDeviceModel);
                                }
                                else if (esSelectedModel != null)
                                {
                                    es2 = DistributionEquipment.Connect(esSelectedModel, fiDeviceModel);
                                    if (es2 != null)
                                    {
                                        fiEquipSelectedModel = es2.BaseEquipment;
                                        if (fiEquipSelectedModel != null)
                                        {
                                            fiEquipSelected = DeviceFromModel(fiEquipSelectedModel, viewOneLine.Id);
                                        }
                                    }
                                }

                                if (es2 != null)
                                {
                                    using (Transaction t = new Transaction(fiDeviceModel.Document, "Connect single-line"))
                                    {
                                        t.Start();
                                        if (DistributionEquipment.IsPanel(fiDeviceModel))
                                        {
                                            bool bUpdated = false;
                                            DistributionEquipment.UpdatePanelAndFeederParameters(fiDeviceModel, ref bUpdated);
                                        }
                                        else
                                        {
                                            DistributionEquipment.UpdateCircuit(es2);
                                        }

                                        t.Commit();
                                    }

                                    // now connect the feeder on that view - One Line view
                                    if (fiDeviceOneLine != null && es2 != null)
                                    {
                                        // The second feeder is drawn the same way as the first,
                                        // from the second upstream instance.
                                        InsertFeeder(fiEquipSelected, fiDeviceOneLine, false, es2, false, false, false, viewOneLine, null, null);
                                    }
                                }
                            }
                        }
                    }

                    // True means the first connection was made, whether or not a second one was.
                    return true;
                }
            }

            // Reached when nothing was picked, the pick maps to neither a device nor a circuit, or
            // Connect gave no circuit.
            return false;
        }

        /// <summary>
        /// Load the OneLine graphic symbol
        /// Default is from Families\BlocksAndSymbols folder in Content Utilities path (using Customization path) - bUseCustomizationPath = true
        /// Alternate is from Families folder in AppData/{Application.SubVersionNumber} using bUseCustomizationPath = false
        /// It assumes it has been checked if it should be loaded or not already
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="sFamilyName"></param>
        /// <param name="bDisplayWarning"></param>
        /// <param name="bUseCustomizationPath"></param>
        /// <returns></returns>
        public static FamilySymbol LoadFamily(Document doc, string sFamilyName, string sWarning = "", bool bDisplayWarning = false)
        {
            // Defaults to the customization path.
            return LoadFamily(doc, sFamilyName, sWarning, bDisplayWarning, true);
        }
        public static FamilySymbol LoadFamily(Document doc, string sFamilyName, string sWarning, bool bDisplayWarning, bool bUseCustomizationPath)
        {
            // An empty symbol name is passed to the six-argument overload, leaving the type choice
            // to it.
            return LoadFamily(doc, sFamilyName, "", sWarning, bDisplayWarning, bUseCustomizationPath);
        }

        /// <summary>
        /// Insert lines for many points
        /// </summary>
        /// <param name="viewToCreateOn"></param>
        /// <param name="pts"></param>
        /// <param name="fsLine"></param>
        /// <returns></returns>
        public static List<FamilyInstance> InsertLines(View viewToCreateOn, List<XYZ> pts, FamilySymbol fsLine, Transaction trans)
        {
            var fiList = new List<FamilyInstance>();
            // Fewer than two points give an empty list.
            if (pts.Count > 1)
            {
                var ptPrev = pts[0];
                // The first point is removed from the caller's own list, so pts is one shorter
                // after the call.
                pts.RemoveAt(0);
                foreach (var p in pts)
                {
                    // Equal consecutive points are skipped, so zero-length segments are never
                    // placed. For example, [A, B, B, C] gives two lines, A to B and B to C.
                    if (DMUtil.Eq(ptPrev, p))
                    {
                        continue;
                    }

                    fiList.Add(InsertLine(viewToCreateOn, ptPrev, p, fsLine, trans));
                    ptPrev = p;
                }
            }

            return fiList;
        }

        /// <summary>
        /// Insert a line from between two points using the input family symbol
        /// </summary>
        /// <param name="viewToCreateOn"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="fsLine"></param>
        /// <returns></returns>
        public static FamilyInstance InsertLine(View viewToCreateOn, XYZ p1, XYZ p2, FamilySymbol fsLine, Transaction trans)
        {
            return InsertLine(viewToCreateOn, p1, p2, fsLine, false, trans);
        }
        public static FamilyInstance InsertLine(View viewToCreateOn, XYZ p1, XYZ p2, FamilySymbol fsLine, bool bCanFlip, Transaction trans)
        {
            // An inactive symbol must be activated before the Revit API can place instances of it.
            if (!fsLine.IsActive)
            {
                fsLine.Activate();
            }

            // The instance is placed at p1 unrotated. Its length parameter and rotation then
            // stretch and turn it to reach p2.
            var fi = viewToCreateOn.Document.Create.NewFamilyInstance(p1, fsLine, viewToCreateOn);
            DMUtil.MarkEditable(fi);
            DMUtil.SetParam(fi, SegmentLength, p1.DistanceTo(p2));

            // The rotation axis is a line from p1 straight up in Z, so turning about it keeps the
            // segment in the view plane and pivots it on its start point.
            var rot = DMUtil.Angle(p1, p2);
            ElementTransformUtils.RotateElement(viewToCreateOn.Document, fi.Id, Line.CreateBound(p1, new XYZ(p1.X, p1.Y, 10)), rot);

            // An optional flip is applied after rotation so it acts on the final direction.
            if (bCanFlip)
            {
                OneLineDiagram.OCPFlipSymbol(ref fi);
            }

            // text on the right side of the segment if it is vertical
            SetVertical(fi, trans);
            return fi;
        }

        public static bool SetVertical(FamilyInstance fi, Transaction trans)
        {
            // Only horizontal segments get their symbol position changed. Vertical ones just have
            // the flag recorded.
            bool bVertical = IsSegmentVertical(fi);
            if (!bVertical)
            {
                double dOCPWidth = DMUtil.GetParamDouble(fi, "DME_IDWidth");
                if (dOCPWidth > 0)
                {
                    // The symbol is moved only when it is set to a positive location that is less
                    // than half the ID width.
                    double dThreeQuarter = DMUtil.GetParamDouble(fi, SymbolLocation);
                    if (dThreeQuarter > 0)
                    {
                        if (dThreeQuarter < dOCPWidth * 0.5)
                        {
                            double dSegmentLength = DMUtil.GetParamDouble(fi, SegmentLength);
                            if (dSegmentLength > 0)
                            {
                                // The symbol moves to the larger of half the segment length and
                                // half the ID width. For example, width 2, location 0.5 and length
                                // 6 give max(3, 1) = 3.
                                OneLineDiagram.SetSymbolLocation(fi, Math.Max(dSegmentLength * 0.5, dOCPWidth * 0.5), trans);
                            }
                            else
                            {
                                // With no positive length stored, half the ID width is used.
                                OneLineDiagram.SetSymbolLocation(fi, dOCPWidth * 0.5, trans);
                            }
                        }
                    }
                }
            }
            // The flag is written for every segment, vertical or not.
            DMUtil.SetParam(fi, SegmentVertical, bVertical);
            return bVertical;
        }
        public static bool IsSegmentVertical(FamilyInstance fi)
        {
            var angle = DMUtil.GetRotation(fi);

            // Horizontal means an angle in [0, π/4), in (3π/4, 5π/4), or above 7π/4. Everything
            // else counts as vertical. For example, π/2 is vertical and π is horizontal. The
            // boundary values π/4, 3π/4, 5π/4 and 7π/4 are vertical, and so is a negative angle,
            // which falls in none of the horizontal ranges.
            return !(angle >= 0 && angle < Math.PI * 0.25 ||
                angle > Math.PI * 0.75 && angle < Math.PI * 1.25 ||
                angle > Math.PI * 1.75)
                ;
        }

        /// <summary>
        /// New feeder segment inherits a lot of data from last feeder segment inserted into the one line diagram
        /// 
        /// </summary>
        /// <param name="fiFeederSegmentOneLine"></param>
        /// <param name="fiFeederSegmentToMatch"></param>
        /// <param name="viewOneLine"></param>
        public static void InitializeLineToMatch(FamilyInstance fiFeederSegmentOneLine, FamilyInstance fiFeederSegmentToMatch, View viewOneLine)
        {
            // Wraps one segment in a list so that single and batch inserts share one path.
            InitializeLinesToMatch(new List<FamilyInstance>() { fiFeederSegmentOneLine }, fiFeederSegmentToMatch, viewOneLine);
        }
        public static void InitializeLinesToMatch(List<FamilyInstance> fiFeederSegmentOneLineList, FamilyInstance fiFeederSegmentToMatch, View viewOneLine)
        {
            var doc = fiFeederSegmentToMatch.Document;
            // The links and circuit data are read once from the segment being matched, and every
            // new segment inherits the same ones.
            var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederSegmentToMatch);

            FamilyInstance fiDownstreamDeviceOneLine = null;
            // An invalid ID leaves the linked element null. The initializers then skip that link.
            var link_Downstream = info.GetId("Link_Downstream");
            if (link_Downstream != ElementId.InvalidElementId)
            {
                fiDownstreamDeviceOneLine = doc.GetElement(link_Downstream) as FamilyInstance;
            }

            FamilyInstance fiUpstreamDeviceOneLine = null;
            var link_Upstream = info.GetId("Link_Upstream");
            if (link_Upstream != ElementId.InvalidElementId)
            {
                fiUpstreamDeviceOneLine = doc.GetElement(link_Upstream) as FamilyInstance;
            }

            ElectricalSystem feederCircuitModel = null;
            var link_Circuit = info.GetId("Link_Circuit");
            if (link_Circuit != ElementId.InvalidElementId)
            {
                feederCircuitModel = doc.GetElement(link_Circuit) as ElectricalSystem;
            }

            var idPanelDownstream = info.GetId("idDeviceDownstream");
            var iConnectionNumber = info.GetInt("iConnectionNumber");
            var bOneLineBranchCircuit = info.GetBool("bOneLineBranchCircuit");

            // Starts from the feeder that the matched segment already belongs to, so the new
            // segments join that same feeder.
            var inheritedFeederSegmentOneLineList = FeederFromFeederSegment(fiFeederSegmentToMatch);
            foreach (var fiFeederSegmentOneLine in fiFeederSegmentOneLineList)
            {
                if (bOneLineBranchCircuit)
                {
                    // The branch-circuit initializer takes upstream before downstream, the reverse
                    // of InitializeLine's order.
                    InitializeBranchCircuitLine(fiFeederSegmentOneLine, fiUpstreamDeviceOneLine, fiDownstreamDeviceOneLine, feederCircuitModel, viewOneLine);
                }
                else
                {
                    InitializeLine(fiFeederSegmentOneLine, fiDownstreamDeviceOneLine, fiUpstreamDeviceOneLine, feederCircuitModel, idPanelDownstream, iConnectionNumber, viewOneLine);
                }

                inheritedFeederSegmentOneLineList.Add(fiFeederSegmentOneLine);
            }

            // Link IDs are written across the whole combined list, so old and new segments of the
            // feeder reference one another.
            AddFeederLinkIds(inheritedFeederSegmentOneLineList, false);
        }

        public static void InitializeLine(FamilyInstance fiFeederSegmentOneLine, FamilyInstance fiDownstreamDeviceOneLine, FamilyInstance fiUpstreamDeviceOneLine,
            ElectricalSystem feederCircuitModel, ElementId idPanelDownstreamModel, int iConnectionNumber, View viewOneLine)
        {
            if (viewOneLine != null)
            {
                // Sending the segment to the back of the view's draw order keeps device graphics
                // drawn over it. This step and the saves below change the document, so the caller
                // must have a transaction open.
                DetailElementOrderUtils.SendToBack(fiFeederSegmentOneLine.Document, viewOneLine, fiFeederSegmentOneLine.Id);
            }

            var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederSegmentOneLine);
            // This is the flag IsFeederSegment reads.
            info.SetBool("bOneLineFeeder", true);
            if (feederCircuitModel != null)
            {
                info.SetId("idCircuit", feederCircuitModel.Id);
                if (feederCircuitModel.BaseEquipment != null)
                {
                    // The upstream panel is recorded, and the segment is added to that panel's
                    // OL_Circuit list. The list is updated only if the panel resolves to a family
                    // instance in the segment's own document.
                    info.SetId("idPanelUpstream", feederCircuitModel.BaseEquipment.Id);
                    // feeder instance on one line may not exist, e.g., in use with single line diagram page level schedules
                    var fi = fiFeederSegmentOneLine.Document.GetElement(feederCircuitModel.BaseEquipment.Id) as FamilyInstance;
                    if (fi != null)
                    {
                        var infoPanel = ElementInfo.GetPanelOrFamilyInstanceInfo(fi);
                        infoPanel.SetIdList("OL_Circuit", fiFeederSegmentOneLine.Id);
                        infoPanel.SaveDuringTransaction();
                    }
                }
                else
                {
                    // A circuit with no base equipment clears any upstream panel ID left from
                    // before.
                    info.SetId("idPanelUpstream", null);
                }

                // The downstream device and connection number are stored only when a circuit is
                // given. Without one, earlier values stay as they were.
                info.SetId("idDeviceDownstream", idPanelDownstreamModel);
                info.SetInt("iConnectionNumber", iConnectionNumber);
            }

            // link one line instances
            if (fiDownstreamDeviceOneLine != null)
            {
                // Each link is written on both sides. The segment points to the device, and the
                // device lists the segment as its upstream feeder.
                info.SetId("Link_Downstream", fiDownstreamDeviceOneLine.Id);

                var iInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamDeviceOneLine);
                iInfo.SetIdList("Link_FeederUpstream", fiFeederSegmentOneLine.Id);
                iInfo.SaveDuringTransaction();
            }

            if (fiUpstreamDeviceOneLine != null)
            {
                // On the upstream device the segment goes into the downstream feeder list, the
                // mirror of the block above.
                info.SetId("Link_Upstream", fiUpstreamDeviceOneLine.Id);

                var iInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiUpstreamDeviceOneLine);
                iInfo.SetIdList("Link_FeederDownstream", fiFeederSegmentOneLine.Id);
                iInfo.SaveDuringTransaction();
            }

            if (feederCircuitModel != null)
            {
                info.SetId("Link_Circuit", feederCircuitModel.Id);

                // Circuit data is copied onto the segment graphic, and the circuit lists the
                // segment in OL_Feeder so later updates can find it.
                TransferData(feederCircuitModel, fiFeederSegmentOneLine, false);

                {
                    var iInfo = ElementInfo.GetCircuitInfo(feederCircuitModel);
                    iInfo.SetIdList("OL_Feeder", fiFeederSegmentOneLine.Id);
                    iInfo.SaveDuringTransaction();
                }
            }
            // The segment's info is saved once, after all its fields are set.
            info.SaveDuringTransaction();

            // save on panel downstream one line
            if (idPanelDownstreamModel != null)
            {
                // GetElement returns null for an ID that is not in the document, so the panel's
                // feeder list is updated only when the ID resolves to a family instance.
                var fi = fiFeederSegmentOneLine.Document.GetElement(idPanelDownstreamModel) as FamilyInstance;
                if (fi != null)
                {
                    var infoPanel = ElementInfo.GetPanelOrFamilyInstanceInfo(fi);
                    infoPanel.SetIdList("OL_Feeder", fiFeederSegmentOneLine.Id);
                    infoPanel.SaveDuringTransaction();
                }
            }
        }

        /// <summary>
        /// Initialize branch circuit feeder with return
        /// </summary>
        /// <param name="feederSegmentInstances"></param>
        /// <param name="fiUpstreamDeviceOneLine"></param>
        /// <param name="fiDownstreamDeviceOneLine"></param>
        /// <param name="branchCircuitModel"></param>
        /// <param name="viewOneLine"></param>
        public static void InitializeBranchCircuitLine(List<FamilyInstance> feederSegmentInstances,
            FamilyInstance fiUpstreamDeviceOneLine, FamilyInstance fiDownstreamDeviceOneLine,
            ElectricalSystem branchCircuitModel, View viewOneLine)
        {
            // Each segment is initialized on its own with the same devices, circuit and view, so
            // an empty list does nothing.
            foreach (var feederSegmentInstance in feederSegmentInstances)
            {
                InitializeBranchCircuitLine(feederSegmentInstance, fiUpstreamDeviceOneLine, fiDownstreamDeviceOneLine, branchCircuitModel, viewOneLine);
            }
        }
    }
}
