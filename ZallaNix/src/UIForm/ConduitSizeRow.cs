/*
 * Edits one stored conduit size as a grid row, writing each change straight into the document's
 * conduit-size extensible-storage entity. Each setter puts the new value in its backing field and
 * hands a save method to the owner's TrySave. On success the ConduitSize model is updated; on
 * failure the field reverts and the cell is refreshed. Save methods fetch the entity, replace one
 * index-keyed map entry, then call SetEntity and CommitOrReport inside a named Transaction. A
 * rename also rewrites the old name on every linked panel and circuit, and is refused if any of
 * them cannot be edited.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Units;
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace ZallaNix.UIForm
{
  public class ConduitSizeRow : ViewModelBase
  {
    /// <summary>
    /// The display helpers reach the document through owner, so owner has to be assigned before the
    /// area and trade-size strings are built.
    /// </summary>
    public ConduitSizeRow(ConduitSize conduitSize, EditConduitSizeViewModel owner)
    {
      this.conduitSize = conduitSize;
      this.owner = owner;
      _name = conduitSize.Name;
      _isStandard = conduitSize.IsStandard;
      _area = GetAreaDisplay(conduitSize.Area);
      _revitTradeSize = GetTradeSizeDisplay(conduitSize.RevitTradeSize);
    }
    private EditConduitSizeViewModel owner { get; set; }
    private Document doc { get { return owner.doc; } }
    public ConduitSize conduitSize { get; private set; }
    #region Name
    string _name { get; set; }
    public string Name
    {
      get { return _name; }
      set
      {
        if (_name == value) return;
        string sxConduitSizeOld = _name;
        _name = value;
        // The backing field already holds the new name while the save runs. Success copies it to
        // the model and notifies at once; failure restores the old name and refreshes the cell
        // through the dispatcher.
        if (owner.TrySave(() => SaveName(sxConduitSizeOld, value)))
        {
          conduitSize.Name = value;
          RaisePropertyChanged("Name");
        }
        else
        {
          _name = sxConduitSizeOld;
          RefreshCell("Name");
        }
      }
    }
    /// <summary>
    /// The rename is all-or-nothing. Linked elements are checked first, then both name maps are
    /// rewritten, and the linked elements and the entity are saved in one transaction. The
    /// CommitOrReport result decides whether the setter keeps the new name.
    /// </summary>
    private bool SaveName(string sxConduitSizeOld, string sxConduitSizeNew)
    {
      if (!owner.CanEditProjectData()) return false;
      List<DMElementInfo> linkedPanels, linkedCircuits;
      if (!GetLinkedElementsToRename(sxConduitSizeOld,
        out linkedPanels, out linkedCircuits))
        return false;
      Schema schemaConduitSize;
      Entity entityConduitSize = GetConduitSizeEntity(out schemaConduitSize);
      int ixConduitSize = conduitSize.IxConduitSize;
      // Names are stored both ways: sName maps index to name and sxConduitSize maps name to index,
      // so both maps change together.
      IDictionary<int, string> mapSxConduitSize = entityConduitSize.Get<IDictionary<int, string>>
        (schemaConduitSize.GetField("sName"));
      IDictionary<string, int> mapIxConduitSize = entityConduitSize.Get<IDictionary<string, int>>
        (schemaConduitSize.GetField("sxConduitSize"));
      // The size's own old entries are removed before the duplicate check, so they can never count
      // as a clash, and the Add calls below cannot hit an existing key.
      mapIxConduitSize.Remove(sxConduitSizeOld);
      mapSxConduitSize.Remove(ixConduitSize);
      // check for duplicate
      int duplicateIxConduitSize = 0;
      // A name already in the reverse map is a duplicate only when its index still has a group
      // entry. Otherwise that stale mapping is dropped and the name is reused; e.g. if "1 inch"
      // maps to index 7 and index 7 has no group, "1 inch" moves to this size's index.
      if (mapIxConduitSize.TryGetValue(sxConduitSizeNew, out duplicateIxConduitSize))
      {
        IDictionary<int, string> mapGroup = entityConduitSize.Get<IDictionary<int, string>>
          (schemaConduitSize.GetField("sxConduitSizeGroup"));
        if (mapGroup.ContainsKey(duplicateIxConduitSize))
        {
          DMUtil.MessageBox("Conduit size with that name already exists.");
          // The maps were only changed on this entity object, and SetEntity is never reached on
          // this path, so storage keeps the old name.
          return false;
        }
        else
        {
          mapIxConduitSize.Remove(sxConduitSizeNew);
        }
      }
      mapIxConduitSize.Add(sxConduitSizeNew, ixConduitSize);
      mapSxConduitSize.Add(ixConduitSize, sxConduitSizeNew);
      entityConduitSize.Set<IDictionary<string, int>>
        (schemaConduitSize.GetField("sxConduitSize"), mapIxConduitSize);
      entityConduitSize.Set<IDictionary<int, string>>
        (schemaConduitSize.GetField("sName"), mapSxConduitSize);

      using (Transaction t = new Transaction(doc))
      {
        t.SetName("Renamed \"" + sxConduitSizeNew + "\" conduit size");
        t.Start();
        // Panels can match on either sxConduitSize or sxConduitSize2, so both fields are passed to
        // UpdateString; circuits only carry the first.
        foreach (DMElementInfo info in linkedPanels)
        {
          info.UpdateString("sxConduitSize", sxConduitSizeOld, sxConduitSizeNew);
          info.UpdateString("sxConduitSize2", sxConduitSizeOld, sxConduitSizeNew);
          info.SaveDuringTransaction();
        }
        foreach (DMElementInfo info in linkedCircuits)
        {
          info.UpdateString("sxConduitSize", sxConduitSizeOld, sxConduitSizeNew);
          info.SaveDuringTransaction();
        }
        ElementInfo.GetDocumentDataStorage(doc).SetEntity(entityConduitSize);
        return owner.CommitOrReport(t);
      } // transaction
    }
    /// <summary>
    /// Collects info for every panel whose sxConduitSize or sxConduitSize2 equals the name, and
    /// every circuit whose sxConduitSize does. Returns false with an error message when any of them
    /// is in a group or cannot be checked out. Editable elements are still collected, because
    /// SaveName rewrites them all.
    /// </summary>
    private bool GetLinkedElementsToRename(string sxConduitSize,
      out List<DMElementInfo> linkedPanels,
      out List<DMElementInfo> linkedCircuits)
    {
      linkedPanels = new List<DMElementInfo>();
      linkedCircuits = new List<DMElementInfo>();
      List<Element> cannotEditElements = new List<Element>();
      foreach (FamilyInstance fixture in DistributionEquipment.FindAllPanels(doc, false, false, false))
      {
        var info = ElementInfo.GetPanelInfo(fixture);
        if (info.GetString("sxConduitSize") != sxConduitSize
          && info.GetString("sxConduitSize2") != sxConduitSize) continue;
        linkedPanels.Add(info);
        if (!CanEditLinkedElement(fixture)) cannotEditElements.Add(fixture);
      }
      foreach (Element circuit in Circuit.FindAllCircuits(doc))
      {
        var compositeCircuit = (ElectricalSystem)circuit;
        var info = ElementInfo.GetCircuitInfo(compositeCircuit);
        if (info.GetString("sxConduitSize") != sxConduitSize) continue;
        linkedCircuits.Add(info);
        if (!CanEditLinkedElement(circuit)) cannotEditElements.Add(circuit);
      }
      if (cannotEditElements.Count == 0) return true;

      List<string> usersEditingElements = new List<string>();
      // In a workshared model, GetCheckoutStatus gives each blocked element's owner user name.
      // Empty owners, the current user and names already listed are skipped, so each other user is
      // named once.
      if (doc.IsWorkshared)
      {
        foreach (var element in cannotEditElements)
        {
          string uniqueId;
          WorksharingUtils.GetCheckoutStatus(doc, element.Id, out uniqueId);
          if (string.IsNullOrEmpty(uniqueId)) continue; // ok
          if (uniqueId == doc.Application.Username) continue;
          if (usersEditingElements.Contains(uniqueId)) continue;
          usersEditingElements.Add(uniqueId);
        }
      }

      // The count covers every blocked element, including those with no other owner. E.g. two
      // grouped panels plus one circuit held by another user give "3 panel(s) or circuit(s)".
      string message = "Conduit size cannot be renamed. "
        + cannotEditElements.Count + " panel(s) or circuit(s) using it can't be edited, and would keep the old name.";
      if (usersEditingElements.Count > 0)
      {
        message += "\n\nThey are being modified by "
          + string.Join(", ", usersEditingElements)
          + ". That user needs to \"Synchronize with Central\", then you need to \"Synchronize with Central\".";
      }
      DMUtil.MessageBoxError(message);
      return false;
    }
    private bool CanEditLinkedElement(Element e)
    {
      if (e.IsInGroup()) return false;
      if (doc.IsWorkshared && !e.CanCheckoutElement(false)) return false;
      return true;
    }
    #endregion
    #region Area
    string _area { get; set; }
    public string Area
    {
      get { return _area; }
      set
      {
        if (_area == value) return;
        _area = value;
        // On success SaveArea has already put its normalized text in _area; on failure the text is
        // rebuilt from the stored area. The cell is refreshed in both cases, because the shown
        // text can differ from what was typed.
        if (!owner.TrySave(() => SaveArea(value)))
          _area = GetAreaDisplay(conduitSize.Area);
        RefreshCell("Area");
      }
    }
    /// <summary>
    /// Area is kept in square inches and shown in square millimetres when the project's area units
    /// are metric (1 in² = 645.16 mm²), with at most four decimals. E.g. 0.5 shows "0.5", or
    /// "322.58" in a metric project.
    /// </summary>
    private string GetAreaDisplay(double dAreaSquareInches)
    {
      double val = dAreaSquareInches;
      if (DmUnitUtils.AreAreaProjectUnitsMetric(doc)) val *= 645.16;
      return val.ToString("0.####");
    }
    private bool SaveArea(string value)
    {
      if (!owner.CanEditProjectData()) return false;
      Schema schemaConduitSize;
      Entity entityConduitSize = GetConduitSizeEntity(out schemaConduitSize);
      int ixConduitSize = conduitSize.IxConduitSize;
      using (Transaction t = new Transaction(doc))
      {
        t.SetName("Changed area of \"" + Name + "\" conduit size");
        t.Start();
        var mapArea = entityConduitSize.Get<IDictionary<int, double>>
          (schemaConduitSize.GetField("dArea"), UnitTypeId.SquareInches);
        // The entry is removed before Add, because Add on an existing key throws.
        mapArea.Remove(ixConduitSize);
        // Input is read in project units and made non-negative, and the display text is taken
        // before converting to square inches. E.g. "-322.58" in a metric project shows "322.58"
        // and stores 0.5.
        double dAreaSquareInches = (Math.Abs(DMUtil.atof(value)));
        string sAreaSquareInches = dAreaSquareInches.ToString("0.####");
        if (DmUnitUtils.AreAreaProjectUnitsMetric(doc)) dAreaSquareInches /= 645.16;
        mapArea.Add(ixConduitSize, dAreaSquareInches);
        entityConduitSize.Set<IDictionary<int, double>>
          (schemaConduitSize.GetField("dArea"), mapArea, UnitTypeId.SquareInches);
        ElementInfo.GetDocumentDataStorage(doc).SetEntity(entityConduitSize);
        if (!owner.CommitOrReport(t)) return false;
        conduitSize.Area = dAreaSquareInches;
        _area = sAreaSquareInches;
      } // transaction
      return true;
    }
    #endregion
    #region IsStandard
    bool _isStandard { get; set; }
    public bool IsStandard
    {
      get { return _isStandard; }
      set
      {
        if (_isStandard == value) return;
        _isStandard = value;
        if (owner.TrySave(() => SaveIsStandard(value)))
          RaisePropertyChanged("IsStandard");
        else
        {
          _isStandard = conduitSize.IsStandard;
          RefreshCell("IsStandard");
        }
      }
    }
    private bool SaveIsStandard(bool value)
    {
      if (!owner.CanEditProjectData()) return false;
      Schema schemaConduitSize;
      Entity entityConduitSize = GetConduitSizeEntity(out schemaConduitSize);
      int ixConduitSize = conduitSize.IxConduitSize;
      using (Transaction t = new Transaction(doc))
      {
        t.SetName("Changed standard setting of \"" + Name + "\" conduit size");
        t.Start();
        var mapIsStandard = entityConduitSize.Get<IDictionary<int, bool>>
          (schemaConduitSize.GetField("bStandard"));
        mapIsStandard.Remove(ixConduitSize);
        mapIsStandard.Add(ixConduitSize, value);
        entityConduitSize.Set<IDictionary<int, bool>>
          (schemaConduitSize.GetField("bStandard"), mapIsStandard);
        ElementInfo.GetDocumentDataStorage(doc).SetEntity(entityConduitSize);
        if (!owner.CommitOrReport(t)) return false;
        conduitSize.IsStandard = value;
      } // transaction
      return true;
    }
    #endregion
    #region RevitTradeSize
    string _revitTradeSize { get; set; }
    public string RevitTradeSize
    {
      get { return _revitTradeSize; }
      set
      {
        if (_revitTradeSize == value) return;
        _revitTradeSize = value;
        // This follows the same flow as Area: success keeps the text SaveTradeSize formatted from
        // the parsed size, failure rebuilds it from the stored size, and the cell is refreshed in
        // both cases.
        if (!owner.TrySave(() => SaveTradeSize(value)))
          _revitTradeSize = GetTradeSizeDisplay(conduitSize.RevitTradeSize);
        RefreshCell("RevitTradeSize");
      }
    }
    private string GetTradeSizeDisplay(double dTradeSize)
    {
      string revitDisplay = ConduitSize.GetValueAsRevitElectricalSettings(doc, dTradeSize);
      return DmUnitUtils.RemoveAbbreviation(revitDisplay);
    }
    /// <summary>
    /// Parse errors and duplicate sizes are reported before the project-data edit check. Storage
    /// changes only when SetEntity runs inside the transaction, and the model and text update only
    /// after the commit succeeds.
    /// </summary>
    private bool SaveTradeSize(string value)
    {
      Schema schemaConduitSize;
      Entity entityConduitSize = GetConduitSizeEntity(out schemaConduitSize);
      int ixConduitSize = conduitSize.IxConduitSize;
      IDictionary<int, double> mapRevitTradeSize = entityConduitSize.Get<IDictionary<int, double>>
        (schemaConduitSize.GetField("dRevitTradeSize"), UnitTypeId.Custom);
      double dTradeSize;
      string sTradeSize = DMUtil.StripNegativeSign(value);
      if (!ConduitSize.TryParseSize(doc, sTradeSize, out dTradeSize))
      { DMUtil.MessageBox("Unable to read number."); return false; }
      if (owner.IsDuplicateTradeSize(dTradeSize, ixConduitSize))
      { DMUtil.MessageBox("That size already exists."); return false; }
      if (!owner.CanEditProjectData()) return false;
      mapRevitTradeSize.Remove(ixConduitSize);
      mapRevitTradeSize.Add(ixConduitSize, dTradeSize);
      using (Transaction t = new Transaction(doc))
      {
        t.SetName("Changed trade size of \"" + Name + "\" conduit size");
        t.Start();
        entityConduitSize.Set<IDictionary<int, double>>
          (schemaConduitSize.GetField("dRevitTradeSize"), mapRevitTradeSize, UnitTypeId.Custom);
        ElementInfo.GetDocumentDataStorage(doc).SetEntity(entityConduitSize);
        if (!owner.CommitOrReport(t)) return false;
      } // transaction
      conduitSize.RevitTradeSize = dTradeSize;
      _revitTradeSize = GetTradeSizeDisplay(dTradeSize);
      return true;
    }
    #endregion
    /// <summary>
    /// Returns the document's conduit-size entity, or a new entity of the same schema when storage
    /// has none yet. Every save can then read its maps and write the entity back.
    /// </summary>
    private Entity GetConduitSizeEntity(out Schema schemaConduitSize)
    {
      schemaConduitSize = ElectricalSchemas.GetConduitSizeSchema();
      Entity entityConduitSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaConduitSize);
      if (!entityConduitSize.IsValid()) entityConduitSize = new Entity(schemaConduitSize);
      return entityConduitSize;
    }
    /// <summary>
    /// The change notification is queued at Background priority on the current dispatcher. The
    /// bound cell then re-reads the property after the current edit has finished, showing the
    /// restored or normalized value rather than the typed text.
    /// </summary>
    private void RefreshCell(string propertyName)
    {
      Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
      dispatcher.BeginInvoke(new Action(() => { RaisePropertyChanged(propertyName); }),
        DispatcherPriority.Background);
    }
  }
}
