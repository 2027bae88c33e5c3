/*
 * Copies an item on a single-line diagram drafting view. Copy asks the user to pick a diagram
 * item. A device graphic is copied as a new graphic in the active view and linked to model
 * equipment. That equipment is an instance the user chooses (Link), a new instance of the source's
 * type (Place), or a new device created on the source's level (Create). For Link and Create, the
 * source's upstream feeder graphics are then copied or a feeder is inserted. A feeder graphic is
 * instead copied by an offset the user picks, and when it carries a circuit the copy is attached
 * to a circuit chosen from a selected panel; FindDownstreamDeviceOnCircuit resolves that circuit's
 * far end and connection number, and LoadDefaultFeederSegmentGraphicImpl loads the default feeder
 * segment family named in the document's settings.
 */
namespace ZallaNix
{
  using System;
  using System.Collections.Generic;
  using Autodesk.Revit.Attributes;
  using Autodesk.Revit.DB;
  using Autodesk.Revit.DB.Electrical;
  using Autodesk.Revit.UI;
  using Autodesk.Revit.UI.Selection;

  public static partial class OneLineDiagram
  {
    /// <summary>
    /// Copy, Link, or Create a new equipment or circuit.
    /// </summary>
    public static void Copy(CopyType ct, UIApplication uiapp, string commandName)
    {
      var uiDoc = uiapp.ActiveUIDocument;
      var doc = uiDoc.Document;
      // vw is the drafting view the command started in; it is restored after picks and view
      // switches, and graphic lookups and new tags are scoped to its Id.
      var vw = doc.ActiveView;
      FamilyInstance fiDevice, fiFeeder;
      // If fiDevice is set, the device branch runs; otherwise a set fiFeeder runs the feeder
      // branch. A false result ends the command with nothing changed.
      if (!SelectOneLineElement("Select single-line diagram item to copy:", uiDoc, out fiDevice, out fiFeeder)) {
        return;
      }

      if (fiDevice != null) {
        FamilyInstance fiModelInstanceForLinking = null;
        if (ct == CopyType.Link) {
          // To facilitate linking, show a form showing a list of transformers.
          var cmInitialSelection = new UIForm.CopyLinkModel(doc);
          // The dialog's initial selection is the model equipment the source graphic is already
          // linked to, if it has one.
          var fiOneLine = DeviceModelFromOneLine(fiDevice);
          if (fiOneLine != null) cmInitialSelection.ID = fiOneLine.Id;
          UIForm.CopyLinkViewModel vmLinking = null;
          UIForm.CopyLink fmLinking = null;
          // The caches are active only while the view model and dialog are being constructed.
          using (new DistributionEquipment.Caches(true)) {
            using (new ElementInfo.FamilyInfoCache()) {
              vmLinking = new UIForm.CopyLinkViewModel(cmInitialSelection, doc);
              fmLinking = new UIForm.CopyLink(vmLinking);
            }
          }
          // A null form, or a dialog closed without OK (ShowDialog returning false or null), ends
          // the command before any transaction starts.
          if (fmLinking == null || (!fmLinking.ShowDialog().GetValueOrDefault()))
            return;
          ElementId idInitialSelection;
          // SelectFromModel means the user chose to pick the instance in the model instead of
          // taking the choice from the dialog's list.
          if (fmLinking.SelectFromModel) {
            try {
              var r = uiDoc.Selection.PickObject(ObjectType.Element, "Select instance in model to link to single-line diagram:");

              idInitialSelection = r.ElementId;

              // The pick operation causes the view to change to 3D. Change it back
              // to "vw" so that the transaction below will succeed.
              uiDoc.ActiveView = vw;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) {
              // PickObject throws InvalidOperationException when picking is not possible in the
              // current view.
              DMUtil.MessageBox("You cannot run this command in the current view.");
              return;
            }
          } else {
            idInitialSelection = cmInitialSelection.ID;
          }

          // An element that is not a FamilyInstance leaves fiModelInstanceForLinking null, and the
          // check below then ends the command.
          Element e = doc.GetElement(idInitialSelection);
          if (e != null) {
            fiModelInstanceForLinking = e as FamilyInstance;

            if (fiModelInstanceForLinking != null) {
              // If the element selected has already been inserted in this view, do not insert it again.
              var ebDupeCheck = DeviceFromModel(fiModelInstanceForLinking, vw.Id);
              if (ebDupeCheck != null) {
                DMUtil.HighlightDevice(uiDoc, ebDupeCheck, fiModelInstanceForLinking.Name + " is already inserted in this drafting view. It cannot be inserted again.");
                return;
              }
            }
          }

          if (fiModelInstanceForLinking == null || fiModelInstanceForLinking.IsValidObject == false)
            return;
        }

        // Every edit in this branch belongs to this group. Assimilate at the end merges the edits
        // into one undo entry named commandName. An early return disposes the started group, and
        // Revit rolls it back.
        using (var tg = new TransactionGroup(doc, commandName)) {
          tg.Start();

          // fiNew is the model equipment behind the source graphic and is the source for Place and
          // Create. A source graphic not linked to the model stops the command here.
          var fiNew = DeviceModelFromOneLine(fiDevice);
          if (fiNew == null || fiNew.IsValidObject == false) {
            return;
          }

          // fiOld is the new diagram graphic, a fresh instance of the source graphic's type; the
          // steps below copy everything onto it.
          var fiOld = DMUtil.InsertSingleFamilyInstance(fiDevice.Symbol, uiapp);
          if (fiOld == null || fiOld.IsValidObject == false) {
            return;
          }
          uiDoc.RefreshActiveView();

          // For Place, the view that shows fiNew is made active so the new model instance is
          // inserted there; vw is then restored for the transactions below.
          if (ct == CopyType.Place) {
            var collectorView = new FilteredElementCollector(doc);
            collectorView.OfClass(typeof(View));
            // Views are scanned in collector order, and the first one in which fiNew is visible is
            // used. If none matches, insertion happens in whatever view is active.
            foreach (var e in collectorView) {
              var dvo = e as View;
              if (dvo != null) {
                if (DMUtil.IsElementVisibleInView(dvo, fiNew)) {
                  uiDoc.ActiveView = dvo;
                  uiDoc.RefreshActiveView();
                  break;
                }
              }
            }

            // A null or invalid result here is caught by the farEquip check below, which rolls
            // back the whole group.
            fiModelInstanceForLinking = DMUtil.InsertSingleFamilyInstance(fiNew.Symbol, uiapp);

            uiDoc.ActiveView = vw;
          }

          using (var t = new Transaction(doc, "Copied single-line diagram device")) {
            t.Start();
            DMUtil.CopySharedAndFamilyParameters(fiOld, fiDevice);
            // diff is the offset from the source graphic to the new one. For example, a source at
            // (10,5,0) and a new graphic at (30,5,0) give (20,0,0). Tags and copied feeders are
            // moved by diff so they keep their place relative to the device.
            var diff = DMUtil.InsertionPoint(fiOld).Subtract(
                                    DMUtil.InsertionPoint(fiDevice));

            var farEquip = fiModelInstanceForLinking;
            // Each tag that depends on the source graphic is recreated on the new graphic, with
            // the same tag type and its head position shifted by diff.
            foreach (var id in fiDevice.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)))) {
              var dt = doc.GetElement(id) as IndependentTag;
              if (dt != null) {
                CreateTag(doc, vw.Id, fiOld, dt.GetTypeId(), dt.TagHeadPosition.Add(diff), dt);
              }
            }

            // OneLine Devices will be linked to an existing device.
            // Place OneLine Devices will copy an existing device.
            // Create OneLine Devices will create a new device.
            if (ct == CopyType.Create) {
              // Find the location of the device we're coping.
              var eFind = fiNew as Element;
              // Walks outward from fiNew: the element itself if it is a Level, else the element at
              // its LevelId, else its Host. This repeats until a valid Level is found or an
              // element has no host, in which case level stays null.
              Level level = null;
              while (level == null && eFind != null) {
                level = eFind as Level;
                if (level == null || level.IsValidObject == false) {
                  level = doc.GetElement(eFind.LevelId) as Level;
                  if (level == null || level.IsValidObject == false) {
                    var fi = eFind as FamilyInstance;
                    if (fi != null) {
                      eFind = fi.Host;
                    }
                    else {
                      eFind = null;
                    }
                  }
                }
              }

              // Create a device on the same level.
              farEquip = CreateModelDevice(fiNew.Symbol, doc, level);

              // Copy paramters from source device to new device
              CopyData(fiNew, farEquip);
            }

            // farEquip is the created device for Create, the chosen instance for Link, or the
            // inserted instance for Place. If it is missing or invalid, both the transaction and
            // the group are rolled back.
            if (farEquip == null || farEquip.IsValidObject == false) {
              t.RollBack();
              tg.RollBack();
              return;
            }

            var fi2 = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
            // Links the new graphic to farEquip, using the graphic group id and graphic file
            // stored on the source graphic.
            InitOneLineInstance(fiOld, farEquip, fi2.GetInt("Graphic_GroupId"), fi2.GetString("Graphic_File"), false);
            // For a panel, the parameter update is committed and the same transaction object is
            // restarted, so TransferData runs after that update is in the document.
            if (DistributionEquipment.IsPanel(farEquip)) {
              DistributionEquipment.UpdatePanelParameters(farEquip);

              // Needed to update parameters on this panel.
              t.Commit();
              t.Start();
            }
            TransferData(farEquip, fiOld, true);

            t.Commit();

            // insert feeders
            ElectricalSystem es1 = null, es2 = null;
            // Feeders are resolved only for Create and Link. Place leaves es1 and es2 null, so no
            // feeder graphics are copied for it.
            if (ct == CopyType.Create) {
              ConnectAfterCreation(farEquip, uiDoc, vw, out es1, out es2);
            }
            else if (ct == CopyType.Link) {
              // This is the feeder that will be linked to.
              var esOriginalFeeders = DistributionEquipment.FindFeeders(farEquip);
              // Link takes the first two feeders of the linked equipment, in the order FindFeeders
              // returns them, as connections 1 and 2. Any further feeders are ignored.
              if (esOriginalFeeders.Count > 0) {
                es1 = esOriginalFeeders[0];
                if (esOriginalFeeders.Count > 1) {
                  es2 = esOriginalFeeders[1];
                }
              }

              // Transaction t was committed above, so it is restarted for these circuit updates;
              // panels skip this step.
              if (DistributionEquipment.IsPanel(farEquip) == false) {
                t.Start();
                if (es1 != null) DistributionEquipment.UpdateCircuit(es1);
                if (es2 != null) DistributionEquipment.UpdateCircuit(es2);
                t.Commit();
              }
            }

            // farEquipUp is the graphic in vw of the equipment feeding es1. It is null when es1
            // has no base equipment or that equipment has no graphic in this view.
            if (es1 != null) {
              var farEquipUp = (FamilyInstance)null;
              if (es1.BaseEquipment != null) {
                farEquipUp = DeviceFromModel(es1.BaseEquipment, vw.Id);
              }

              var bInsertedFeeder = false;
              var lstLines = new List<FamilyInstance>();

              // Of the source graphic's upstream feeder segments, only those recorded with
              // connection number 1 are copied for es1; the es2 block does the same for number 2.
              foreach (var id in fi2.GetIdList("Link_FeederUpstream")) {
                var f = doc.GetElement(id) as FamilyInstance;
                if (f != null) {
                  var fi3 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(f);
                  if (fi3.GetInt("iConnectionNumber") == 1) {
                    bInsertedFeeder = true;
                    t.Start("Copied feeder");

                    // CopyElement duplicates the segment shifted by diff. Each new family instance
                    // receives the source segment's tags, with their label info copied, and is
                    // then connected.
                    foreach (var eid in ElementTransformUtils.CopyElement(doc, f.Id, diff)) {
                      var ne = doc.GetElement(eid);
                      if (ne != null) {
                        var nf = ne as FamilyInstance;
                        if (nf != null) {
                          lstLines.Add(nf);
                          foreach (var id2 in f.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)))) {
                            var dt = doc.GetElement(id2) as IndependentTag;
                            if (dt != null) {
                              var newTag = CreateTag(doc, vw.Id, nf, dt.GetTypeId(), dt.TagHeadPosition.Add(diff), dt);
                              if (newTag != null) {
                                var fi4 = ElementInfo.GetOneLineLabelInfo(dt);
                                var fi5 = ElementInfo.GetOneLineLabelInfo(newTag);
                                fi5.Copy(fi4);
                                fi5.SaveDuringTransaction();
                              }
                            }
                          }

                          // Make connection
                          InitializeLine(nf, fiOld, farEquipUp, es1, farEquip.Id, 1, vw);

                          // InitializeLine has joined the copy between farEquipUp and the new
                          // graphic on es1 as connection 1. The transaction is committed so the
                          // graphic updates run with none open, and a new one is started for the
                          // commit that closes this element.
                          t.Commit();

                          UpdateOCPFeederGraphic(ref nf, es1.BaseEquipment, farEquip, true);
                          UpdateFeederIdFeederGraphic(ref nf, true);

                          t.Start();
                        }
                      }
                      t.Commit();
                    }
                  }
                }
              }
              AddFeederLinkIds(lstLines, true);

              // if none of the upstream feeders are linked to the previous feeder, insert the previous feeder.
              if (bInsertedFeeder == false && es1.BaseEquipment != null) {
                // When no segment was copied for connection 1, one feeder is inserted from the
                // upstream equipment's graphic in vw to the new graphic, provided that graphic
                // exists.
                var farEquipIns = DeviceFromModel(es1.BaseEquipment, vw.Id);
                if (farEquipIns != null) {
                  InsertFeeder(farEquipIns, fiOld, false, es1, false, false, false, vw, null, null);
                }
              }
            }

            // Same steps as for es1, using connection number 2.
            if (es2 != null) {
              var farEquipUp = (FamilyInstance)null;
              if (es2.BaseEquipment != null) {
                farEquipUp = DeviceFromModel(es2.BaseEquipment, vw.Id);
              }

              var bInsertedFeeder = false;
              var lstLines = new List<FamilyInstance>();

              foreach (var id in fi2.GetIdList("Link_FeederUpstream")) {
                var f = doc.GetElement(id) as FamilyInstance;
                if (f != null) {
                  var fi3 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(f);
                  if (fi3.GetInt("iConnectionNumber") == 2) {
                    bInsertedFeeder = true;
                    t.Start("Copied feeder");

                    foreach (var eid in ElementTransformUtils.CopyElement(doc, f.Id, diff)) {
                      var ne = doc.GetElement(eid);
                      if (ne != null) {
                        var nf = ne as FamilyInstance;
                        if (nf != null) {
                          lstLines.Add(nf);

                          foreach (var id2 in f.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)))) {
                            var dt = doc.GetElement(id2) as IndependentTag;
                            if (dt != null) {
                              var newTag = CreateTag(doc, vw.Id, nf, dt.GetTypeId(), dt.TagHeadPosition.Add(diff), dt);
                              if (newTag != null) {
                                var fi4 = ElementInfo.GetOneLineLabelInfo(dt);
                                var fi5 = ElementInfo.GetOneLineLabelInfo(newTag);
                                fi5.Copy(fi4);
                                fi5.SaveDuringTransaction();
                              }
                            }
                          }

                          // Make connection
                          InitializeLine(nf, fiOld, farEquipUp, es2, farEquip.Id, 2, vw);

                          t.Commit();

                          UpdateOCPFeederGraphic(ref nf, es2.BaseEquipment, farEquip, true);
                          UpdateFeederIdFeederGraphic(ref nf, true);

                          t.Start();
                        }
                      }
                      t.Commit();
                    }
                  }
                }
              }
              AddFeederLinkIds(lstLines, true);

              // if none of the upstream feeders are linked to the previous feeder, insert the previous feeder.
              if (bInsertedFeeder == false && es2.BaseEquipment != null) {
                var farEquipIns = DeviceFromModel(es2.BaseEquipment, vw.Id);
                if (farEquipIns != null) {
                  InsertFeeder(farEquipIns, fiOld, false, es2, false, false, false, vw, null, null);
                }
              }
            }
          }

          tg.Assimilate();
        }
      }
      else if (fiFeeder != null) {
        // The segment's stored info names its circuit. If the circuit is missing or invalid, only
        // the segments reached from this segment are copied and no circuit is attached, because
        // esDeviceCircuit stays null.
        var eiInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
        var idCircuit = eiInfo.GetId("idCircuit");
        var esCircuit = doc.GetElement(idCircuit) as ElectricalSystem;

        var lstFeeders = new List<FamilyInstance>();
        ElectricalSystem esDeviceCircuit = null;

        if (esCircuit == null || esCircuit.IsValidObject == false) {
          lstFeeders = FeederFromFeederSegment(fiFeeder);
        }
        else {
          // With a valid circuit, every feeder graphic of that circuit in vw is copied, and the
          // user picks the equipment whose circuit the copy will represent.
          lstFeeders = FeederFromCircuit(esCircuit, vw.Id);

          // if feeder or switch, get building, and load
          FamilyInstance fiOLPanel1, fiOLPanel2;
          // The return value is ignored. If nothing is picked, fiPanel stays null and the command
          // ends.
          SelectOneLineElement("Select distribution equipment to link copied circuit to:", uiDoc, out fiOLPanel1, out fiOLPanel2);

          FamilyInstance fiPanel = null;
          // A picked feeder graphic gives its circuit's base equipment. A picked device graphic
          // gives its model equipment and wins when both are set.
          if (fiOLPanel2 != null) {
            var esOLDevice = CircuitModelFromOneLine(fiOLPanel2);
            if (esOLDevice != null) {
              fiPanel = esOLDevice.BaseEquipment;
            }
          }
          if (fiOLPanel1 != null) {
            fiPanel = DeviceModelFromOneLine(fiOLPanel1);
          }

          if (fiPanel == null || fiPanel.IsValidObject == false) {
            return;
          }

          if (DistributionEquipment.IsPanel(fiPanel) == false) {
            DMUtil.MessageBox(
                "Selected device does not have circuits.");
            return;
          }

          // The Copy Circuit dialog works on fiPanel; after OK, the chosen circuit is read back
          // from cm.Circuit.
          var cm = new UIForm.InsertCircuitModel(fiPanel);
          var vm = new UIForm.InsertCircuitViewModel();
          vm.Init(cm, uiDoc.Document);
          var dialog = new UIForm.InsertCircuit(vm);
          dialog.Title = "Copy Circuit";
          if (dialog.ShowDialog().GetValueOrDefault() == false) {
            return;
          }
          esDeviceCircuit = cm.Circuit;
          var lstFeeders2 = FeederFromCircuit(esDeviceCircuit, vw.Id);
          // A circuit may have feeder graphics only once per view, so if the chosen circuit
          // already has any in vw they are highlighted and the command stops.
          if (lstFeeders2.Count > 0) {
            // If the element selected has already been inserted in this view, do not insert it again.
            DMUtil.HighlightDevice(uiDoc, lstFeeders2, "Selected circuit is already inserted in this drafting view. It cannot be inserted again.");
            return;
          }
        }

        XYZ originFeeder;
        try {
          // The two points give the copy offset. For example, a base of (0,0,0) and a second point
          // of (15,-4,0) give a diff of (15,-4,0). Cancelling either pick stops the command before
          // any change.
          originFeeder = uiDoc.Selection.PickPoint("Specify base point of copy:");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }

        XYZ ptInsert;
        if (DMUtil.GetSecondPoint(uiDoc, originFeeder, out ptInsert, "Specify second point of copy:", false, true) == false)
          return;
        var diff = ptInsert.Subtract(originFeeder);

        using (var tg = new TransactionGroup(doc, "Copy")) {
          tg.Start();

          using (var t10 = new Transaction(doc, "Copied feeder")) {
            var farEquipUp = (FamilyInstance)null;
            // Without a target circuit, farEquipUp, farEquip and idNewFeeder stay null and the
            // connection number stays 1.
            if (esDeviceCircuit?.BaseEquipment != null) {
              farEquipUp = DeviceFromModel(esDeviceCircuit.BaseEquipment, vw.Id);
            }
            FamilyInstance farEquip = null;
            ElementId idNewFeeder = null;
            int iConnectionNumber = 1;
            // FindDownstreamDeviceOnCircuit runs its own transactions, so it is called before t10
            // is started.
            if (esDeviceCircuit != null)
              FindDownstreamDeviceOnCircuit(esDeviceCircuit, out iConnectionNumber, out farEquip, out idNewFeeder);

            var lstNewFeeders = new List<FamilyInstance>();

            // Each source segment gets its own start and commit. Copies are shifted by diff,
            // receive the source tags and label info, and are connected with null in place of a
            // device graphic, using the target circuit's downstream id and connection number.
            foreach (var f in lstFeeders) {
              t10.Start();
              foreach (var eid in ElementTransformUtils.CopyElement(doc, f.Id, diff)) {
                var ne = doc.GetElement(eid);
                if (ne != null) {
                  var nf = ne as FamilyInstance;
                  if (nf != null) {
                    foreach (var id2 in f.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)))) {
                      var dt = doc.GetElement(id2) as IndependentTag;
                      if (dt != null) {
                        var newTag = CreateTag(doc, vw.Id, nf, dt.GetTypeId(), dt.TagHeadPosition.Add(diff), dt);
                        if (newTag != null) {
                          var fi4 = ElementInfo.GetOneLineLabelInfo(dt);
                          var fi5 = ElementInfo.GetOneLineLabelInfo(newTag);
                          fi5.Copy(fi4);
                          fi5.SaveDuringTransaction();
                        }
                      }
                    }

                    lstNewFeeders.Add(nf);

                    // Make connection
                    InitializeLine(nf, null, farEquipUp, esDeviceCircuit,
                        idNewFeeder, iConnectionNumber, vw);

                    // Committed so the graphic updates run with no transaction open; t10 is then
                    // started again for the closing commit.
                    t10.Commit();

                    UpdateOCPFeederGraphic(ref nf, esDeviceCircuit?.BaseEquipment, farEquip, true);
                    UpdateFeederIdFeederGraphic(ref nf, true);

                    t10.Start();
                  }
                }
              }
              t10.Commit();
            }
            AddFeederLinkIds(lstNewFeeders, true);
          }

          tg.Assimilate();
        }
      }
    }

    /// <summary>
    /// Look at a circuit and determine if it is to another device or a panel.
    /// </summary>
    /// <param name="esCircuit">Circuit to test.</param>
    /// <param name="iConnectionNumber">The 1-based position of the circuit
    /// among the feeders of the downstream device.</param>
    /// <param name="fiDownstreamDevice">Family instance of
    /// downstream device.</param>
    /// <param name="idDownstreamDevice">Id of down stream device.</param>
    public static void FindDownstreamDeviceOnCircuit(ElectricalSystem esCircuit, out int iConnectionNumber,
    out FamilyInstance fiDownstreamDevice, out ElementId idDownstreamDevice)
    {
      // The full overload requires these OCP strings, but they are discarded here.
      string sOCPGraphic;
      string sOCPType;

      FindDownstreamDeviceOnCircuit(esCircuit, out iConnectionNumber,
          out fiDownstreamDevice, out idDownstreamDevice, out sOCPGraphic, out sOCPType);
    }

    /// <summary>
    /// Look at a circuit and determine if it is to another device or a panel.
    /// </summary>
    /// <param name="esCircuit">Circuit to test.</param>
    /// <param name="iConnectionNumber">The 1-based position of the circuit
    /// among the feeders of the downstream device.</param>
    /// <param name="fiDownstreamDevice">Family instance of
    /// downstream device.</param>
    /// <param name="idDownstreamDevice">Id of down stream device.</param>
    /// <param name="sOCPGraphic">Full name of OCP with family and type names
    /// seperated by a carriage return.</param>
    /// <param name="sOCPType">Type name of OCP.</param>
    public static void FindDownstreamDeviceOnCircuit(ElectricalSystem
        esCircuit, out int iConnectionNumber,
        out FamilyInstance fiDownstreamDevice, out ElementId idDownstreamDevice,
        out string sOCPGraphic, out string sOCPType)
    {
      // These are the results when no downstream device is found: connection 1, with a null device
      // and a null id.
      iConnectionNumber = 1;
      fiDownstreamDevice = null;
      idDownstreamDevice = null;

      {
        // For a feeder circuit, IsFeeder returns the distribution equipment at the circuit's far
        // end.
        if (Circuit.IsFeeder(esCircuit, out fiDownstreamDevice))
        {
          idDownstreamDevice = fiDownstreamDevice.Id;

          // Find the position of this feeder.
          var i = 1;
          // The connection number is the circuit's 1-based position among the downstream device's
          // feeders. For example, feeders [A, B] with esCircuit equal to B give 2; a circuit not
          // in the list leaves 1.
          foreach (var es in DistributionEquipment.FindFeeders(fiDownstreamDevice))
          {
            if (es.Id == esCircuit.Id)
              iConnectionNumber = i;
            ++i;
          }

          sOCPGraphic = "";
          sOCPType = "";
          // The OCP names are looked up on the downstream device at that connection number.
          PanelUpstreamOCPFamilyAndType(fiDownstreamDevice,
              iConnectionNumber, out sOCPGraphic, out sOCPType);

          // Each branch opens its own transaction. Revit allows only one open transaction per
          // document, so callers must not have one started.
          using (var t10 = new Transaction(esCircuit.Document, "trans"))
          {
            t10.Start();
            DistributionEquipment.UpdatePanelParameters(fiDownstreamDevice);
            t10.Commit();
          }
        }
        else
        {
          // Otherwise, the first family instance on the circuit that is not a panel becomes the
          // downstream device. If there is none, both outputs stay null.
          foreach (var e in Circuit.ElectricalSystem_Elements(esCircuit))
          {
            var fi = e as FamilyInstance;
            if (fi != null)
            {
              if (DistributionEquipment.IsPanel(fi) == false)
              {
                fiDownstreamDevice = fi;
                idDownstreamDevice = fiDownstreamDevice.Id;
                break;
              }
            }
          }

          sOCPGraphic = "";
          sOCPType = "";
          // In this branch, the OCP names are taken from the circuit itself.
          GetOCPFamilyAndType(esCircuit, out sOCPGraphic, out sOCPType);

          # region Update Circuit

          using (var t10 = new Transaction(esCircuit.Document, "trans"))
          {
            t10.Start();
            DistributionEquipment.UpdateCircuit(esCircuit);
            t10.Commit();
          }

          #endregion
        }
      }
    }

    /// <summary>
    /// Load feeder segment graphic based on System's document's default
    /// values.
    /// </summary>
    /// <param name="es">The ElectricalSystem from which the document
    /// will be extracted.</param>
    /// <param name="bDisplayWarning">True if warning should display
    /// when loading fails. False if no warning should be displayed.</param>
    public static FamilySymbol LoadDefaultFeederSegmentGraphicImpl(
        ElectricalSystem es, bool bDisplayWarning)
    {
      // The family and type names are read from the document-level settings; the appended message
      // points the user to the option that sets them.
      var doc = es.Document;
      var ei = ElementInfo.GetDocumentInfo(doc);
      return LoadFamily(doc,
          ei.GetString("OLD_feeder_default"),
          ei.GetString("OLD_feederType_default"),

          "\n\nTrying to load the default feeder segment.\n\n" +
          "Run the \"Project Options\" command.\n" +
          "Check the \"Default feeder segment graphic\" option.\n" +
          "Check the \"Default feeder segment type\" option.",

          bDisplayWarning, true);
    }
  }
}
