/*
 * Runs the one-line and riser generation command, and works out which graphic family and type to
 * draw for overcurrent-protection (OCP) and feeder-id symbols on a circuit. Generate shows a
 * starting-equipment dialog and then takes one of three paths: it opens the panel editor, uses the
 * equipment chosen in the dialog, or has the user pick equipment in the model. The diagram is
 * built by GenerateSingleLine.Generate inside one transaction group, which is assimilated on
 * success or rolled back. The getters each try a chain of sources in a set order: custom values on
 * a device instance, on a panel, or on a family type, then defaults. Feeders take their own
 * branch, chosen by whether the base equipment is the second entry of FindUpstreamPanels. The
 * setters write custom values onto the circuit's device instances, each in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm;

namespace ZallaNix
{
  public static partial class OneLineDiagram
  {
    #region Automatic Generation of One Line

    /// <summary>
    /// commandName names the outer transaction group and the logged error. generateOneLine sets the
    /// dialog title and is passed on to GenerateSingleLine.Generate, so the same flow produces
    /// either a one-line or a riser.
    /// </summary>
    public static void Generate(ExternalCommandData commandData, string commandName, bool generateOneLine)
    {
      UIDocument uidoc = commandData.Application.ActiveUIDocument;
      Document doc = uidoc.Document;
      View view = doc.ActiveView;

      // The diagram is drawn into the active view, so any other view type ends the command before
      // a dialog or transaction is opened.
      if (view.ViewType != ViewType.DraftingView)
      {
        DMUtil.MessageBox("This command must be run in a drafting view.\n\nCurrent View Name: " + view.Name + "\nCurrent View Type: " + view.ViewType.ToString());
        return;
      }

      GenerateOneLineStartingEquipmentModel model = new GenerateOneLineStartingEquipmentModel();
      GenerateOneLineStartingEquipmentView view1;

      // The caches only live for the dialog. They are disposed before any model change below, so
      // the generation step does not see them.
      using (new Caches())
      {
        using (var cache3 = new DistributionEquipment.Caches(cachePanelInfo: true))
        using (var cache4 = new ElementInfo.FamilyInfoCache())
        {
          GenerateOneLineStartingEquipmentViewModel vm = new GenerateOneLineStartingEquipmentViewModel(model, doc);
          if (generateOneLine) { vm.DialogTitle = "Generate One-Line"; }
          else { vm.DialogTitle = "Generate Riser"; }
          view1 = new GenerateOneLineStartingEquipmentView(vm);
          view1.ShowDialog();
        }
      }

      // model.Reason tells the three outcomes apart: PanelEdit opens the panel editor, Okay uses
      // model.ID as the start, and any other reason asks the user to pick equipment.
      if (view1.DialogResult == true && view1.DialogResult.Value)
      {
        FamilyInstance starting = null;
        if (model.ID != null)
        {
          starting = doc.GetElement(model.ID) as FamilyInstance;
        }

        // The panel editor runs inside a transaction group, so the transactions it commits can be
        // merged into one undo entry by Assimilate.
        if (model.Reason == GenerateOneLineStartingEquipmentModel.CloseReason.PanelEdit)
        {
          if (starting == null || !starting.IsValidObject)
          {
            DMUtil.MessageBox("No panel selected.");
            return;
          }

          PanelEditModel panelModel = new PanelEditModel(uidoc);
          PanelEditView panelView = null;
          // The editor takes a list of element ids as integers; here the list holds just the one
          // selected panel.
          PanelEditViewModel panelVM = new PanelEditViewModel(panelModel, new List<int>() { starting.Id.GetIntValue() });
          panelView = new PanelEditView(panelVM);
          using (TransactionGroup group = new TransactionGroup(doc, "Edit Panel"))
          {
            group.Start();
            if (group.GetStatus() != TransactionStatus.Started)
            {
              DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
              return;
            }

            panelView.ShowDialog();

            // If the editor left the group in any state other than Started, the group cannot be
            // assimilated, so the user is warned and nothing more is done.
            if (group.GetStatus() != TransactionStatus.Started)
            {
              DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved.\n\nTransaction Status: " + group.GetStatus().ToString());
              return;
            }

            group.Assimilate();
          }
          return;
        }

        // With Okay, the dialog has already given a valid equipment id. The else branch covers the
        // remaining reasons by asking the user to pick an element.
        if (model.Reason == GenerateOneLineStartingEquipmentModel.CloseReason.Okay)
        {
          if (starting == null || !starting.IsValidObject)
          {
            // shouldn't get here in this case
            return;
          }
        }
        else
        {
          Reference pickedDevice;
          try
          {
            // Pressing Escape (OperationCanceledException) or a selection that Revit rejects
            // (InvalidOperationException) ends the command with no message.
            pickedDevice = uidoc.Selection.PickObject(ObjectType.Element, "Select distribution equipment to start at:");
          }
          catch (Autodesk.Revit.Exceptions.OperationCanceledException)
          {
            return;
          }
          catch (Autodesk.Revit.Exceptions.InvalidOperationException)
          {
            return;
          }
          ElementId id = pickedDevice.ElementId;

          // Makes the original drafting view active again, so the point pick and the drawing below
          // happen in it.
          uidoc.ActiveView = view;
          Element e = uidoc.Document.GetElement(id);
          FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(e);

          if (fi == null || !fi.IsValidObject)
          {
            return;
          }

          // A null or invalid result here is reported to the user as not being distribution
          // equipment.
          starting = DeviceModelFromOneLine(fi);

          if (starting == null || !starting.IsValidObject)
          {
            DMUtil.MessageBox("Selected instance is not a piece of distribution equipment.");
            return;
          }
        }

        // When DeviceFromModel returns an instance for this view, the new diagram is anchored at
        // the upper-left corner of its bounding box including labels (min X, max Y, z = 0).
        // Otherwise the user picks the insertion point.
        FamilyInstance start = DeviceFromModel(starting, view.Id);

        XYZ insertionPoint;
        if (start != null)
        {
          BoundingBoxXYZ bbox = DMUtil.BoundingBoxWithLabels(start, view, false);
          insertionPoint = new XYZ(bbox.Min.X, bbox.Max.Y, 0);
        }
        else
        {
          try
          {
            // Only cancellation is caught here; any other exception from PickPoint leaves the
            // method.
            insertionPoint = uidoc.Selection.PickPoint("Specify insertion point:");
          }
          catch (Autodesk.Revit.Exceptions.OperationCanceledException)
          {
            return;
          }
        }

        // Every transaction made during generation is nested in this group, so one failure can
        // roll back the whole diagram.
        using (TransactionGroup group = new TransactionGroup(uidoc.Document, commandName))
        {
          group.Start();

          // Clears the family-type cache, then turns on fix-and-log mode for this run only; the
          // flag is set back to false after the generation attempt.
          OneLineDiagram.FamilyTypeErrorSingleton.Instance.ClearFamilyTypeCache();
          OneLineDiagram.FamilyTypeErrorSingleton.Instance.FixTypeAndLogError = true;
          // A true result means the diagram was finished and its changes should be kept.
          if (GenerateSingleLine.Generate(view, starting, insertionPoint, generateOneLine))   // actually make the changes
          {
            if (group.GetStatus() != TransactionStatus.Started)
            {
              DMUtil.MessageBox("Error in Revit saving changes.\n\nTry running the command again.\n\nTransaction Status: " + group.GetStatus().ToString());
              return;
            }

            // Assimilate merges the nested transactions into one undo step. ReportChanges then
            // shows the family-type fixes logged during the run.
            group.Assimilate();
            OneLineDiagram.FamilyTypeErrorSingleton.Instance.ReportChanges();
          }
          else
          {
            // If the group is still Started, nothing was committed, so rolling back throws away
            // any partial changes.
            if (group.GetStatus() == TransactionStatus.Started)
            {
              // transaction not committed, and the view wasn't updated, so either changes
              // were made to the model, or nothing happened.
              group.RollBack();
            }
            else
            {
              // an unhandled exception occured, since the group wasn't committed, and the changes
              // weren't rolled back yet
              Segment.Model.Properties props = new Segment.Model.Properties();
              // The group's status is logged as a property under an error name built from
              // commandName plus a fixed suffix.
              props["status"] = group.GetStatus().ToString();
              DMCommand.LogHandledError(DMCommand.OneLineErrorName(commandName) + ":TransactionGroupNotStarted", props);
            }
          }
          OneLineDiagram.FamilyTypeErrorSingleton.Instance.FixTypeAndLogError = false;
        }   // group
      }
    }   // gen oneline

    /// <summary>
    /// Returns true only when the dialog is confirmed and a graphic is selected. The out values are
    /// set to empty strings and 0 before any early return, so callers always get defined values.
    /// </summary>
    public static bool SelectOCPGraphic(Document doc, FamilyInstance fiSegment,
      bool bIncludeNone, out string sFamily, out string sType, out int iGroupId)
    {
      bool bResult = false;

      using (new Caches())
      {
        OcpChangeFamilyModel model = new OcpChangeFamilyModel(doc, bIncludeNone);

        // initialize.
        sFamily = "";
        sType = "";
        iGroupId = 0;

        // set select family and finish
        model.SetFamily(fiSegment);

        // prompt user.
        if (!model.Load())
        {
          return false;
        }

        ChangeFamilyViewModel viewModel = new ChangeFamilyViewModel(model);
        OLD_ChangeFamily view = new OLD_ChangeFamily(viewModel);

        bool? bOk;
        bOk = view.ShowDialog();
        // A null dialog result (window closed) counts the same as Cancel.
        if (!bOk.GetValueOrDefault())
        {
          return false;
        }

        // set current to user-selected tree item (if any, otherwise leave as is)
        if (model.SelectedGraphic != null)
        {
          sFamily = model.SelectedGraphic.File;
          sType = model.SelectedType;
          iGroupId = model.SelectedGraphic.GroupId;
          return true;
        }
      }

      return bResult;
    }   // SelectOCPGraphic()

    /// <summary>
    /// Works the same way as SelectOCPGraphic, but the dialog lists feeder-id graphics through
    /// IdChangeFamilyModel.
    /// </summary>
    public static bool SelectFeederIdGraphic(Document doc, FamilyInstance fiSegment,
      bool bIncludeNone, out string sFamily, out string sType, out int iGroupId)
    {
      bool bResult = false;

      using (new Caches())
      {
        IdChangeFamilyModel model = new IdChangeFamilyModel(doc, bIncludeNone);

        // initialize.
        sFamily = "";
        sType = "";
        iGroupId = 0;

        // set select family and finish
        model.SetFamily(fiSegment);

        // prompt user.
        if (!model.Load())
        {
          return false;
        }

        ChangeFamilyViewModel viewModel = new ChangeFamilyViewModel(model);
        OLD_ChangeFamily view = new OLD_ChangeFamily(viewModel);

        bool? bOk;
        bOk = view.ShowDialog();
        if (!bOk.GetValueOrDefault())
        {
          return false;
        }

        // set current to user-selected tree item (if any, otherwise leave as is)
        if (model.SelectedGraphic != null)
        {
          sFamily = model.SelectedGraphic.File;
          sType = model.SelectedType;
          iGroupId = model.SelectedGraphic.GroupId;
          return true;
        }
      }

      return bResult;
    }   // SelectFeederIdGraphic()

    /// <summary>
    /// Resolves the feeder-id family and type for a circuit. It starts from the circuit's feeder
    /// tag group row; any custom panel or family-type value found later replaces that row's values.
    /// If the result ends up with an empty family or type, document defaults are used, unless the
    /// type is "None".
    /// </summary>
    public static void GetFeederIdFamilyAndType(this ElectricalSystem esCircuit, out string sFamily, out string sType)
    {
      sFamily = "";
      sType = "";

      bool bUseDefault = true;  // start with true to return default family (if any), then use logic below to determine if none or a custom family should be returned

      DMElementInfo docInfo = ElementInfo.GetDocumentInfo(esCircuit.Document);
      // When the document turns feeder ids off, both outputs stay empty and no defaults are
      // applied.
      if (!docInfo.GetBool("FeederId_IncludeId"))
      {
        return;
      }

      FamilyInstance fiStartingEquipment = esCircuit.BaseEquipment;
      DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(esCircuit);
      {
        // An index of 0 or less means the circuit has no tag group row, so the table is not read.
        int ixFeederTagGroup = circuitInfo.GetInt("ixFeederTagGroup");
        if (ixFeederTagGroup > 0)
        {
          DMTable FeederTagGroupTable = new DMTable(ElectricalSchemas.GetFeederTagGroupSchema(), ElementInfo.GetDocumentDataStorage(esCircuit));
          sFamily = FeederTagGroupTable.GetFieldString("sFeederIdGraphic", ixFeederTagGroup);
          sType = FeederTagGroupTable.GetFieldString("sFeederIdType", ixFeederTagGroup);
        }
      }

      FamilyInstance fiUpstreamModel;
      // For a feeder, fiUpstreamModel is the instance that IsFeeder returns; its panel info and
      // family info are read below.
      if (esCircuit.IsFeeder(out fiUpstreamModel))
      {
        DMElementInfo panelInfo = ElementInfo.GetPanelInfo(fiUpstreamModel);

        System.Collections.Generic.List<FamilyInstance> upstreamPanels = DistributionEquipment.FindUpstreamPanels(fiUpstreamModel);
        // Suppose FindUpstreamPanels returns [A, B] and the circuit's base equipment is B. Then
        // the second field set (iFamily2, sFamily2, sType2) is used. With fewer than two entries
        // or no base equipment, the first field set is used.
        if (upstreamPanels.Count > 1 && esCircuit.BaseEquipment != null &&
                        upstreamPanels[1].Id == esCircuit.BaseEquipment.Id)
        {
          if (panelInfo.GetInt(FeederIdFieldName.iFamily2) == FeederIdFieldValue.iCustom)
          {
            sFamily = panelInfo.GetString(FeederIdFieldName.sFamily2);
            sType = panelInfo.GetString(FeederIdFieldName.sType2);
            bUseDefault = false;  // phase 2 found, don't use default
          }
        }
        else
        {
          // if none, get panel reference
          if (panelInfo.GetInt(FeederIdFieldName.iFamily) == FeederIdFieldValue.iCustom)
          {
            sFamily = panelInfo.GetString(FeederIdFieldName.sFamily);
            sType = panelInfo.GetString(FeederIdFieldName.sType);
            bUseDefault = false;  // phase 1 found, don't use default
          }
        }

        // get family reference
        if (bUseDefault)
        {
          // The family-type index comes from the symbol's type name. Family-level values are read
          // at that index and only apply when their iFamily field is marked custom.
          DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(fiUpstreamModel);
          int ixFamilyType = familyInfo.GetInt(DMFamily.TypeName(fiUpstreamModel.Symbol.Name));
          int iCustomRef = familyInfo.GetInt(ixFamilyType, FeederIdFieldName.iFamily);
          if (iCustomRef == FeederIdFieldValue.iCustom)
          {
            sFamily = familyInfo.GetString(ixFamilyType, FeederIdFieldName.sFamily);
            sType = familyInfo.GetString(ixFamilyType, FeederIdFieldName.sType);
          }
        }
      }   // if feeder, check for panel and/or family value for 3phase feeder
      else
      {
        // attempt to find a family instance in the circuit that has custom OCP reference
        FamilyInstance foundOne = null;
        // Only the first element whose iDeviceType has bit 0 or bit 1 set is used; later matches
        // are ignored.
        foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(esCircuit))
        {
          DMElementInfo famInfo = ElementInfo.GetFamilyInfo(fi);
          int iDeviceType = famInfo.GetInt("iDeviceType");
          if ((iDeviceType & 3) != 0)
          {
            foundOne = fi;
            break;
          }
        }

        if (foundOne != null)
        {
          DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(foundOne);
          DMElementInfo instanceInfo = ElementInfo.GetFamilyInstanceInfo(foundOne);

          int iCustomRef = instanceInfo.GetInt(FeederIdFieldName.iFamily);
          int ixFamilyType = familyInfo.GetInt(DMFamily.TypeName(foundOne.Symbol.Name));
          int iFamRef = familyInfo.GetInt(ixFamilyType, FeederIdFieldName.iFamily);
          // A custom value on the instance wins over a custom value on its family type.
          if (iCustomRef == FeederIdFieldValue.iCustom)
          {
            sFamily = instanceInfo.GetString(FeederIdFieldName.sFamily);
            sType = instanceInfo.GetString(FeederIdFieldName.sType);
          }
          else if (iFamRef == FeederIdFieldValue.iCustom)
          {
            sFamily = familyInfo.GetString(ixFamilyType, FeederIdFieldName.sFamily);
            sType = familyInfo.GetString(ixFamilyType, FeederIdFieldName.sType);
          }
        }
      }

      // A type of "None" means no graphic, so both outputs are cleared and defaults are skipped.
      // Any other case where the family or the type is empty replaces both with the
      // FeederTagGroupModel defaults for the document.
      if (sType == "None")
      {
        // get none reference
        sFamily = "";
        sType = "";
      }
      else if (sFamily == "" || sType == "")
      {
        // get default
        FeederTagGroupModel model = new FeederTagGroupModel();
        model.SetDefaultFamily(esCircuit.Document);
        sFamily = model.FeederIdGraphic;
        sType = model.FeederIdType;
      }
    }

    /// <summary>
    /// Returns true when the OCP type that applies to the circuit resolves to an empty string. The
    /// sources are checked in an order close to the one GetOCPFamilyAndType uses.
    /// </summary>
    public static bool IsOCPNone(this ElectricalSystem esCircuit, FamilyInstance fiUpstreamModel)
    {
      DMElementInfo panelInfo = ElementInfo.GetPanelInfo(fiUpstreamModel);
      DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(fiUpstreamModel);

      FamilyInstance fiSelectedPanel;
      if (esCircuit.IsFeeder(out fiSelectedPanel))
      {
        System.Collections.Generic.List<FamilyInstance> upstreamPanels = DistributionEquipment.FindUpstreamPanels(fiSelectedPanel);
        string sUpstreamModelValuePrefix = "";
        // For example, if fiUpstreamModel is the second upstream panel, prefix "2" turns
        // "iSizeOCP" into "iSizeOCP2", so the second feeder's fields are checked.
        if (upstreamPanels.Count > 1 && upstreamPanels[1].Id == fiUpstreamModel.Id)
        {
          sUpstreamModelValuePrefix = "2";
        }

        DMElementInfo panelInfo2 = ElementInfo.GetPanelInfo(fiSelectedPanel);
        DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(fiSelectedPanel);
        int ixFamilyType = familyInfo.GetInt(DMFamily.TypeName(fiSelectedPanel.Symbol.Name));
        int iFamilyGraphic = familyInfo.GetInt(ixFamilyType, OCPFieldName.iFamily);
        // For feeders, the checks run in this order: the fed panel's custom upstream OCP, then its
        // family-type OCP, then the upstream equipment's custom OCP, then the size rule and the
        // document default. The first source that is set decides the result.
        if (panelInfo2.GetBool("bCustomUpstreamOCPFamily" + sUpstreamModelValuePrefix))
        {
          if (panelInfo2.GetString("sCustomUpstreamOCPType" + sUpstreamModelValuePrefix) == "")
            return true;
        }
        else if (iFamilyGraphic == OCPFieldValue.iCustom)
        {
          if (familyInfo.GetString(ixFamilyType, OCPFieldName.sType) == "")
            return true;
        }
        else if (panelInfo.GetBool("bCustomOCPFamily"))
        {
          if (panelInfo.GetString("sCustomOCPType") == "")
            return true;
        }
        else
        {
          int iConnectionType = DistributionEquipment.GetFeederConnectionType(esCircuit);
          // This returns true when the upstream equipment passes IsXFMR or the connection type is
          // 2 or 3, and the prefixed iSizeOCP value is 0 or 3.
          if ((DistributionEquipment.IsXFMR(fiUpstreamModel) || iConnectionType == 2 || iConnectionType == 3) &&
                          (panelInfo2.GetInt("iSizeOCP" + sUpstreamModelValuePrefix) == 0 || panelInfo2.GetInt("iSizeOCP" + sUpstreamModelValuePrefix) == 3))
          {
            return true;
          }
          // With no custom source set, an empty document default type also means no OCP is drawn.
          if (documentInfo.GetString("OLD_opcType_default") == "")
            return true;
        }

        return false;
      }
      else
      {
        // attempt to find a family instance in the circuit that has custom OCP reference
        FamilyInstance foundOne = null;
        // This is the same first-matching-device search used by the other getters; it uses the low
        // two bits of iDeviceType.
        foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(esCircuit))
        {
          DMElementInfo famInfo = ElementInfo.GetFamilyInfo(fi);
          int iDeviceType = famInfo.GetInt("iDeviceType");
          if ((iDeviceType & 3) != 0)
          {
            foundOne = fi;
            break;
          }
        }

        if (foundOne != null)
        {
          DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(foundOne);
          DMElementInfo instanceInfo = ElementInfo.GetFamilyInstanceInfo(foundOne);

          int iCustomRef = instanceInfo.GetInt(OCPFieldName.iFamily);
          int ixFamilyType = familyInfo.GetInt(DMFamily.TypeName(foundOne.Symbol.Name));
          int iFamRef = familyInfo.GetInt(ixFamilyType, OCPFieldName.iFamily);
          if (iCustomRef == OCPFieldValue.iCustom)
          {
            if (instanceInfo.GetString(OCPFieldName.sType) == "")
              return true;
          }
          else if (iFamRef == OCPFieldValue.iCustom)
          {
            if (familyInfo.GetString(ixFamilyType, OCPFieldName.sType) == "")
              return true;
          }
          else if (panelInfo.GetBool("bCustomOCPFamily"))
          {
            if (panelInfo.GetString("sCustomOCPType") == "")
              return true;
          }
          else
          {
            // no custom OCP for this selected equipment, so check the upstream distribution equipment.
            DMElementInfo upstreamFamilyInfo = ElementInfo.GetFamilyInfo(fiUpstreamModel);
            int ixFamilyType2 = upstreamFamilyInfo.GetInt(DMFamily.TypeName(fiUpstreamModel.Symbol.Name));
            int iFamRef22 = upstreamFamilyInfo.GetInt(ixFamilyType2, DownstreamOCPFieldName.iFamily);
            if (iFamRef22 == DownstreamOCPFieldValue.iCustom)
            {
              if (upstreamFamilyInfo.GetString(ixFamilyType2, DownstreamOCPFieldName.sType) == "")
                return true;
            }
            else if (DistributionEquipment.IsXFMR(fiUpstreamModel))
            {
              return true;
            }
            else if (documentInfo.GetString("OLD_opcType_default") == "")
              return true;
          }

          return false;
        }   // if found one, check if custom values there
        else
          return false;    // nothing to check (it's probably an xfmr or panel on secondary side...

      } // else view is radial/load, check connected equipment to see if any of them have custom OCP and no override, so return circuit's OCP info
    }

    /// <summary>
    /// Resolves the OCP family and type for a circuit. A null circuit gives two empty strings.
    /// Base-equipment values are read first: panel custom, then family-type downstream custom, then
    /// document defaults. For feeders, those values are then fully replaced by the panel's upstream
    /// settings.
    /// </summary>
    public static void GetOCPFamilyAndType(this ElectricalSystem esCircuit, out string sOCPFamily, out string sOCPType)
    {
      sOCPFamily = "";
      sOCPType = "";

      if (esCircuit == null)
        return;

      Document doc = esCircuit.Document;

      FamilyInstance fiStartingEquipment = esCircuit.BaseEquipment;

      sOCPFamily = GetOCPFamily(fiStartingEquipment, doc);
      sOCPType = GetOCPType(fiStartingEquipment, doc);

      FamilyInstance fiSelectedPanel;
      if (esCircuit.IsFeeder(out fiSelectedPanel))
      {
        System.Collections.Generic.List<FamilyInstance> upstreamPanels = DistributionEquipment.FindUpstreamPanels(fiSelectedPanel);
        // iCircuitNumber becomes 2 only when the base equipment is the second upstream panel of
        // the fed panel; in every other case it is 1.
        int iCircuitNumber = 1;
        if (upstreamPanels.Count > 1 && fiStartingEquipment != null && upstreamPanels[1].Id == fiStartingEquipment.Id)
        {
          iCircuitNumber = 2;
        }

        PanelUpstreamOCPFamilyAndType(fiSelectedPanel, iCircuitNumber, out sOCPFamily, out sOCPType);
      }
      else
      {
        DMElementInfo elecSysInstanceInfo = ElementInfo.GetCircuitInfo(esCircuit);
        // An iSizeBreaker value of 1 on the circuit gives an empty family and type, whatever the
        // devices hold.
        if (elecSysInstanceInfo.GetInt("iSizeBreaker") == 1)
        {
          sOCPFamily = "";
          sOCPType = "";
        }
        else
        {
          // attempt to find a family instance in the circuit that has custom OCP reference
          FamilyInstance foundOne = null;
          foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(esCircuit))
          {
            DMElementInfo famInfo = ElementInfo.GetFamilyInfo(fi);
            int iDeviceType = famInfo.GetInt("iDeviceType");
            if ((iDeviceType & 3) != 0)
            {
              foundOne = fi;
              break;
            }
          }

          if (foundOne != null)
          {
            DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(foundOne);
            DMElementInfo instanceInfo = ElementInfo.GetFamilyInstanceInfo(foundOne);

            int iCustomRef = instanceInfo.GetInt(OCPFieldName.iFamily);
            int ixFamilyType = familyInfo.GetInt(DMFamily.TypeName(foundOne.Symbol.Name));
            int iFamRef = familyInfo.GetInt(ixFamilyType, OCPFieldName.iFamily);
            // A custom OCP on the device instance is checked before the IsXFMR test, so it is used
            // even when the base equipment passes that test.
            if (iCustomRef == OCPFieldValue.iCustom)
            {
              sOCPFamily = instanceInfo.GetString(OCPFieldName.sFamily);
              sOCPType = instanceInfo.GetString(OCPFieldName.sType);
            }
            else if (DistributionEquipment.IsXFMR(fiStartingEquipment))   // if upstream equipment is overcurrent protection, don't allow custom setting (XFMR cases only handled, since we can't get to panelboards)
            {
              sOCPFamily = "";    // use OCP family on upstream equipment (if any)
              sOCPType = "";
            }
            else if (iFamRef == OCPFieldValue.iCustom)
            {
              sOCPFamily = familyInfo.GetString(ixFamilyType, OCPFieldName.sFamily);
              sOCPType = familyInfo.GetString(ixFamilyType, OCPFieldName.sType);
            }
          }   // if found one, check if custom values there
        }

        return;
      } // else view is radial/load, check connected equipment to see if any of them have custom OCP and no override, so return circuit's OCP info
    }

    /// <summary>
    /// Clears a circuit's custom OCP marker, but only when no one-line instance of its base
    /// equipment still points to the circuit. It opens its own Transaction, so callers must not
    /// already have one open.
    /// </summary>
    public static void UpdateElectricalSystemOCPValues(ElectricalSystem es)
    {
      DMElementInfo circuitInstanceInfo = ElementInfo.GetCircuitInfo(es);
      if (circuitInstanceInfo.GetInt(OCPFieldName.iFamily) == OCPFieldValue.iCustom)
      {
        ElementId circuitId = es.Id;

        FamilyInstance fi_equip = es.BaseEquipment;
        Document doc = es.Document;
        DMElementInfo elementInstanceInfo = ElementInfo.GetPanelOrFamilyInstanceInfo(fi_equip);
        // The OL_Circuit and OL_Feeder id lists stored on the base equipment are both searched.
        // Any instance whose idCircuit equals this circuit's id makes the method return with
        // nothing changed.
        System.Collections.Generic.List<ElementId> OL_Circuit = elementInstanceInfo.GetIdList("OL_Circuit");
        foreach (ElementId id in OL_Circuit)
        {
          FamilyInstance instance = doc.GetElement(id) as FamilyInstance;
          DMElementInfo IDs = ElementInfo.GetOneLineInstanceElectricalSystemInfo(instance);
          ElementId circId = IDs.GetId("idCircuit");
          if (circId == circuitId)
            return;
        }
        System.Collections.Generic.List<ElementId> OL_Feeder = elementInstanceInfo.GetIdList("OL_Feeder");
        foreach (ElementId id in OL_Feeder)
        {
          FamilyInstance instance = doc.GetElement(id) as FamilyInstance;
          DMElementInfo IDs = ElementInfo.GetOneLineInstanceElectricalSystemInfo(instance);
          ElementId circId = IDs.GetId("idCircuit");
          if (circId == circuitId)
            return;
        }

        using (Transaction trans = new Transaction(doc, "Updating OCP Single-Line Data"))
        {
          trans.Start();
          // reset the associated circuit element to default
          circuitInstanceInfo.SetInt(OCPFieldName.iFamily, OCPFieldValue.iDefault);
          circuitInstanceInfo.SaveDuringTransaction();
          trans.Commit();
        }
      }
    }

    /// <summary>
    /// Each call resolves both values and discards the one it does not return.
    /// </summary>
    public static string GetOCPType(this ElectricalSystem es)
    {
      string sFamilyName;
      string sTypeName;
      GetOCPFamilyAndType(es, out sFamilyName, out sTypeName);
      return sTypeName;
    }

    public static string GetOCPFamily(this ElectricalSystem es)
    {
      string sFamilyName;
      string sTypeName;
      GetOCPFamilyAndType(es, out sFamilyName, out sTypeName);
      return sFamilyName;
    }

    /// <summary>
    /// Writes the custom marker, family and type onto every device in the circuit that passes the
    /// bit test, with one committed transaction per device. The getters, by contrast, read only the
    /// first such device. No transaction may already be open.
    /// </summary>
    public static void SetOCPFamilyAndType(this ElectricalSystem esCircuit, string sOCPFamily, string sOCPType)
    {
      foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(esCircuit))
      {
        DMElementInfo famInstInfo = ElementInfo.GetFamilyInstanceInfo(fi);
        DMElementInfo famInfo = ElementInfo.GetFamilyInfo(fi);
        int iDeviceType = famInfo.GetInt("iDeviceType");
        if ((iDeviceType & 3) != 0)
        {
          using (Transaction trans = new Transaction(esCircuit.Document, "SetOCPFamilyAndType"))
          {
            trans.Start();
            famInstInfo.SetInt(OCPFieldName.iFamily, OCPFieldValue.iCustom);
            famInstInfo.SetString(OCPFieldName.sFamily, sOCPFamily);
            famInstInfo.SetString(OCPFieldName.sType, sOCPType);
            famInstInfo.SaveDuringTransaction();
            trans.Commit();
          }
        }
      }
    }

    /// <summary>
    /// This is the feeder-id counterpart of SetOCPFamilyAndType, using the iFeederIdFamily,
    /// sFeederIdFamily and sFeederIdType keys.
    /// </summary>
    public static void SetFeederIdFamilyAndType(this ElectricalSystem esCircuit, string sFeederIdFamily, string sFeederIdType)
    {
      foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(esCircuit))
      {
        DMElementInfo famInstInfo = ElementInfo.GetFamilyInstanceInfo(fi);
        DMElementInfo famInfo = ElementInfo.GetFamilyInfo(fi);
        int iDeviceType = famInfo.GetInt("iDeviceType");
        if ((iDeviceType & 3) != 0)
        {
          using (Transaction trans = new Transaction(esCircuit.Document, "SetFeederIdFamilyAndType"))
          {
            trans.Start();
            famInstInfo.SetInt("iFeederIdFamily", FeederIdFieldValue.iCustom);
            famInstInfo.SetString("sFeederIdFamily", sFeederIdFamily);
            famInstInfo.SetString("sFeederIdType", sFeederIdType);
            famInstInfo.SaveDuringTransaction();
            trans.Commit();
          }
        }
      }
    }

    #region PrivateHelperFunctions

    /// <summary>
    /// The order is: the panel's custom OCP family, then the family type's downstream custom
    /// family, then the document default. A null panel goes straight to the document default.
    /// </summary>
    public static string GetOCPFamily(FamilyInstance panel, Document doc)
    {
      if (panel != null)
      {
        DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
        if (panelInfo.GetBool("bCustomOCPFamily"))
        {
          return panelInfo.GetString("sCustomOCPFamily");
        }

        DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(panel);
        int ixFamType0 = familyInfo.GetInt(DMFamily.TypeName(panel.Symbol.Name));
        int iFamRef = familyInfo.GetInt(ixFamType0, DownstreamOCPFieldName.iFamily);
        if (iFamRef == DownstreamOCPFieldValue.iCustom)
        {
          return familyInfo.GetString(ixFamType0, DownstreamOCPFieldName.sFamily);
        }
      }

      DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(doc);
      return documentInfo.GetString("OLD_opc_default");
    }

    /// <summary>
    /// Uses the same order as GetOCPFamily but returns the type fields, so the two calls give a
    /// matching pair.
    /// </summary>
    public static string GetOCPType(FamilyInstance panel, Document doc)
    {
      if (panel != null)
      {
        DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
        if (panelInfo.GetBool("bCustomOCPFamily"))
        {
          return panelInfo.GetString("sCustomOCPType");
        }

        DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(panel);
        int ixFamType0 = familyInfo.GetInt(DMFamily.TypeName(panel.Symbol.Name));
        int iFamRef = familyInfo.GetInt(ixFamType0, DownstreamOCPFieldName.iFamily);
        if (iFamRef == DownstreamOCPFieldValue.iCustom)
        {
          return familyInfo.GetString(ixFamType0, DownstreamOCPFieldName.sType);
        }
      }

      DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(doc);
      return documentInfo.GetString("OLD_opcType_default");
    }

    /// <summary>
    /// iFeederNum is 1 or 2, as worked out in GetOCPFamilyAndType; the type from the shared call is
    /// discarded.
    /// </summary>
    private static string PanelUpstreamOCPFamily(FamilyInstance panel, int iFeederNum)
    {
      string sFamily, sType;
      PanelUpstreamOCPFamilyAndType(panel, iFeederNum, out sFamily, out sType);
      return sFamily;
    }

    /// <summary>
    /// Discards the family from the shared call and returns only the type for the given feeder
    /// number.
    /// </summary>
    public static string PanelUpstreamOCPType(FamilyInstance panel, int iFeederNum)
    {
      string sFamily, sType;
      PanelUpstreamOCPFamilyAndType(panel, iFeederNum, out sFamily, out sType);
      return sType;
    }

    #endregion     // private helper functions
    #endregion

  }
}
