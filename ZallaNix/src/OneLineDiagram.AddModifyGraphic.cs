/*
 * Swaps the single-line graphic family behind a selected diagram device, or passes a selected
 * segment to the segment-graphic inserter. For a device, a change-family dialog picks a graphic
 * file and type. That file is opened as a separate document and its symbol is loaded and assigned.
 * Parameters, model data and, if the user agrees, labels are then copied over from it. Each edit
 * runs in its own transaction inside one transaction group named after the command, so early
 * returns roll everything back and success assimilates it into one undo step. For non-Elec
 * products, SaveGraphicsToDevice also records the chosen graphic on the model element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.GenerateSingleLine.GenerateSettings;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Shared;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        #region Add/modify graphic command

        /// <summary>
        /// For Elec, the selection may return either a device or a feeder segment. Other products
        /// accept devices only, and an end-of-line device whose primary circuit resolves opens the
        /// circuit editor instead of the graphic dialog.
        /// </summary>
        public static void AddModifyGraphic(UIApplication app, string CommandName, DMProduct dmType = DMProduct.Elec)
        {
            // Get the options to see if a different graphic has been chosen
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            View viewActive = doc.ActiveView;
            FamilyInstance fiDevice = null;

            // Select device
            FamilyInstance segment = null;
            if (dmType == DMProduct.Elec)
            {
                // When selection returns false nothing has been changed yet, so the command just
                // ends.
                if (!SelectOneLineElement("Select " + ViewLabelName + " diagram item to change graphic of:", uidoc, out fiDevice, out segment))
                    return;
            }
            else
            {
                string message = null;
                if (dmType != DMProduct.Elec)
                {
                    message = "Element is not a valid selection.\n\nSelect a panel or device graphic.";
                }

                if (!SelectOneLineDevice("Select " + ViewLabelName + " diagram item to change graphic of:", uidoc,
                        out fiDevice, message))
                {
                    return;
                }

                // End-of-line devices are redirected: if bEOL is set and PrimaryCircuit resolves
                // to an ElectricalSystem, the circuit editor opens for that single circuit. If the
                // id does not resolve, the normal graphic change continues.
                var info = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
                var bEOL = info.GetBool("bEOL");
                if (bEOL)
                {
                    var circuitId = info.GetId("PrimaryCircuit");
                    var circuit = doc.GetElement(circuitId) as ElectricalSystem;
                    if (circuit != null)
                    {
                        EditCircuits.EditCircuitCommandWithCircuitList(uidoc, "Circuit\nEdit",
                            new List<ElectricalSystem>() { circuit });
                        return;
                    }
                }
            }

            // When the selection produced neither a device nor a segment, nothing happens.
            if (fiDevice != null)
            {
                using TransactionGroup tg = new TransactionGroup(doc, CommandName);
                // Returning anywhere inside the group before Assimilate leaves it started, and
                // disposing a started TransactionGroup rolls back every transaction committed
                // within it.
                tg.Start();

                // Setup the change family manager
                EquipmentChangeFamilyModel manager = new EquipmentChangeFamilyModel(doc, dmType);
                manager.SetFamily(fiDevice);

                // Get a list of graphics and families
                using (new Caches())
                {
                    if (!manager.Load())
                        return; // user clicked cancel

                    // Show custom change families dialog
                    ChangeFamilyViewModel viewModel = new ChangeFamilyViewModel(manager);
                    OLD_ChangeFamily dialog = new OLD_ChangeFamily(viewModel);
                    if (dialog.ShowDialog() != true || !viewModel.HasGraphicChanged)
                        return; // user clicked cancel or didn't change graphic

                    Document graphicDoc = null;

                    try
                    {
                        // The chosen graphic file is opened as its own document and must be closed
                        // before leaving; the finally block below handles any path that leaves it
                        // open.
                        graphicDoc = OpenProjectFile(manager.SelectedGraphic.File, doc);
                        FamilyInstance newDevice;
                        FamilySymbol symbol =
                            LoadGraphic(graphicDoc, manager.SelectedGraphic.File, doc, manager.SelectedType, true,
                                out newDevice);
                        // A missing or deleted symbol aborts the command, and the unassimilated
                        // group undoes the load.
                        if (symbol == null || !symbol.IsValidObject)
                        {
                            graphicDoc?.Close(false);
                            return;
                        }

                        FamilyInstance model;

                        using (Transaction trans = new Transaction(doc, "trans"))
                        {
                            trans.Start();
                            // Swapping the symbol and storing Graphic_GroupId and Graphic_File are
                            // committed together, so the recorded graphic matches the assigned
                            // symbol.
                            fiDevice.Symbol = symbol;
                            var info = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
                            info.SetInt("Graphic_GroupId", manager.SelectedGraphic.GroupId);
                            info.SetString("Graphic_File", manager.SelectedGraphic.File);
                            info.SaveDuringTransaction();
                            trans.Commit();
                        }

                        // The model device is looked up after the swap and may be null. In that
                        // case the data transfer below is skipped and SaveGraphicsToDevice returns
                        // at once.
                        model = DeviceModelFromOneLine(fiDevice);

                        // Copy parameters from the graphic in the loaded file
                        if (graphicDoc != null)
                        {
                            FilteredElementCollector collector1 = new FilteredElementCollector(graphicDoc);
                            collector1.OfCategory(BuiltInCategory.OST_DetailComponents);
                            collector1.OfClass(typeof(FamilyInstance));
                            // newDevice is replaced by the first detail-component instance in the
                            // graphic file. That instance is both the parameter source here and
                            // the reference point for label offsets below. If the file has none,
                            // newDevice keeps the instance LoadGraphic returned.
                            if (collector1.Count() != 0)
                            {
                                Element g = collector1.First();
                                newDevice = g as FamilyInstance;
                                if (newDevice != null)
                                {
                                    using (Transaction trans = new Transaction(doc, "CopyParameters"))
                                    {
                                        trans.Start();
                                        DMUtil.CopySharedAndFamilyParameters(fiDevice, newDevice);
                                        trans.Commit();
                                    }
                                }
                            }

                            using (Transaction trans = new Transaction(doc, "TransferData"))
                            {
                                trans.Start();
                                // Data transfer runs only when a model device was found; the
                                // transaction is committed either way.
                                if (model != null)
                                {
                                    TransferData(model, fiDevice, true);
                                }

                                trans.Commit();
                            }


                            // save config properties if not Elec Core product
                            if (dmType != DMProduct.Elec)
                            {
                                DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
                                GenerateOneLineFamilySettings settings
                                    = new GenerateOneLineFamilySettings(info, true);
                                SaveGraphicsToDevice(doc, settings, model, manager.SelectedGraphic.File,
                                    manager.SelectedType);
                            }

                            // Update the labels
                            if (DMUtil.DoTaskDialog("Do you want to update the labels on the graphic?", "",
                                    "Update labels", "Leave labels as they are") == 1)
                            {
                                // Choice 1 is "Update labels". Existing tags on the device are
                                // deleted first, and an ArgumentException from a delete is ignored
                                // so the remaining tags are still removed.
                                using (Transaction trans = new Transaction(doc, "trans"))
                                {
                                    trans.Start();
                                    foreach (ElementId tId in fiDevice.GetDependentElements(
                                                 new ElementClassFilter(typeof(IndependentTag))))
                                    {
                                        Element e = doc.GetElement(tId);
                                        if (e is IndependentTag iTag && iTag.IsValidObject)
                                        {
                                            try
                                            {
                                                doc.Delete(tId);
                                            }
                                            catch (ArgumentException)
                                            {
                                            }
                                        }
                                    }

                                    trans.Commit();
                                }

                                // Get the family symbols list again to include those loaded in the file
                                FilteredElementCollector collector4 = new FilteredElementCollector(doc);
                                collector4.OfClass(typeof(Family));
                                FilteredElementCollector collector3 = new FilteredElementCollector(graphicDoc);
                                collector3.OfCategory(BuiltInCategory.OST_MultiCategoryTags);
                                collector3.OfClass(typeof(IndependentTag));
                                IndependentTag fiTag = null;
                                // Each tag in the graphic file is recreated on the device. Its
                                // type is loaded into the project by family and type name, and
                                // only a type that loads produces a tag.
                                foreach (Element e in collector3)
                                {
                                    fiTag = e as IndependentTag;
                                    if (fiTag != null)
                                    {
                                        FamilySymbol typeTag =
                                            (FamilySymbol)graphicDoc.GetElement(
                                                DMUtil.GetParamId(fiTag, BuiltInParameter.ELEM_TYPE_PARAM));
                                        FamilySymbol typeTagNew = LoadFamily(doc, typeTag.Family.Name, typeTag.Name, "",
                                            false,
                                            true);
                                        if (typeTagNew != null)
                                        {
                                            using (Transaction trans = new Transaction(doc, "Insert Single-Line Graphic"))
                                            {
                                                trans.Start();
                                                // The tag keeps its offset from the graphic.
                                                // Example: with the file graphic at (10,5), a tag
                                                // head at (12,7) and the device at (100,50), the new
                                                // head lands at (102,52).
                                                CreateTag(doc, viewActive.Id, fiDevice,
                                                    typeTagNew.Id,
                                                    DMUtil.InsertionPoint(fiDevice) +
                                                    (fiTag.TagHeadPosition - DMUtil.InsertionPoint(newDevice)), fiTag);
                                                trans.Commit();
                                            }
                                        }
                                    }
                                }
                            }

                            graphicDoc.Close(false);
                        }
                    }
                    finally
                    {
                        // Runs on every exit path, including returns and exceptions. A document
                        // that is no longer valid is skipped, and any close error is swallowed.
                        if (graphicDoc is { IsValidObject: true })
                        {
                            try
                            {
                                graphicDoc.Close(false);
                            }
                            catch
                            {
                                // closed by the LoadFamily function, no more to do
                            }
                        }
                    }
                }

                // Merges all transactions of the group into one undo entry named by CommandName.
                tg.Assimilate();
            }
            else if (segment != null)
            {
                // Segments only reach here from the Elec selection path.
                InsertSegmentGraphic(segment, CommandName);
            }
        }

        /// <summary>
        /// Records the chosen graphic file and type on the model panel or device, but only when the
        /// file differs from what is already stored. A file equal to the default for that kind
        /// (Panel0Graphic for panels, BranchCircuitGraphic otherwise) is stored as not custom, with
        /// empty file and type. Example: a panel given the Panel0Graphic file gets
        /// bCustomOneLineFamily false and two empty strings.
        /// </summary>
        private static void SaveGraphicsToDevice(Document doc, GenerateOneLineFamilySettings settings,
            FamilyInstance device, string olGraphic, string olType)
        {
            if (doc is null || device is null || string.IsNullOrEmpty(olGraphic))
                return;
            var graphic = olGraphic;
            // A null type is stored as an empty string.
            var type = olType ?? "";

            bool isPanel = DistributionEquipment.IsPanel(device);
            DMElementInfo info;
            if (isPanel)
            {
                info = ElementInfo.GetPanelInfo(device);
            }
            else
            {
                info = ElementInfo.GetFamilyInstanceInfo(device);
            }

            string oldGraphicName = info.GetString("sCustomOneLineFamily");

            // ...and if we're using something new
            if (graphic != oldGraphicName)
            {
                bool custom = false;
                if (isPanel)
                {
                    custom = graphic != settings.Panel0Graphic;
                }
                else
                {
                    custom = graphic != settings.BranchCircuitGraphic;
                }

                if (!custom)
                {
                    // not custom graphics file - wipe it out from the device
                    graphic = "";
                    type = "";
                }

                // save it to the device
                using (Transaction trans = new Transaction(doc, "Set " + device.Name + " one-line graphics"))
                {
                    // StartIfModifiable reports whether this call opened the transaction, and only
                    // then is it committed here, so the method can also run inside a transaction
                    // the caller already holds.
                    var startedNow = trans.StartIfModifiable(doc);
                    info.SetBool("bCustomOneLineFamily", custom);
                    info.SetString("sCustomOneLineFamily", graphic);
                    info.SetString("sCustomOneLineType", type);
                    info.SaveDuringTransaction();
                    if (startedNow)
                    {
                        trans.CommitIfStarted(doc, true);
                    }
                }
            }
        }

        #endregion
    }
}
