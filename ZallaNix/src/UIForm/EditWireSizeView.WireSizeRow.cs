/*
 * Lets a grid row edit one wire size's name, area and conductor area, all kept as dictionaries in
 * an extensible-storage entity on the document's data storage. Each editable property keeps a
 * display string. Its setter passes the edit to a Save method, which writes the entity inside a
 * Revit transaction and then raises the property change. A rename also rewrites every stored
 * reference to the old name in the wire ampacity table, in panels and in circuits. Areas are
 * stored in square inches and circular mils, and are shown in mm² when the project's area units
 * are metric.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

using ZallaNix.Utilities.Units;


namespace ZallaNix.UIForm
{
  public class WireSizeRow : ViewModelBase
  {
    ///<summary>Square millimeters per square inch: (25.4 mm / in)^2.</summary>
    private const double SQUARE_MILLIMETERS_PER_SQUARE_INCH = 645.16;

    ///<summary>Square millimeters per circular mil.</summary>
    private const double SQUARE_MILLIMETERS_PER_CIRCULAR_MIL = 0.000506707479;

    #region Constructors
    /// <summary>
    /// The model and owner are stored before the area strings are formatted, because the display
    /// helpers read doc through owner and would hit a null owner otherwise.
    /// </summary>
    public WireSizeRow(WireSize wireSize, EditWireSizeViewModel owner)
    {
      this.wireSize = wireSize;
      this.owner = owner;

      _name = wireSize.sName;
      _area = GetAreaDisplay(wireSize.dArea);
      _areaConductor = GetAreaConductorDisplay(wireSize.dAreaConductor);
    }
    #endregion Constructors

    #region Properties
    EditWireSizeViewModel owner { get; set; }
    /// <summary>
    /// Each read goes through the owner, so the row uses whatever document the owner currently
    /// holds.
    /// </summary>
    Document doc { get { return owner.doc; } }
    /// <summary>
    /// The model is updated in place after each successful save, and its ixWireSize is the key this
    /// row uses in the index-keyed dictionaries below.
    /// </summary>
    public WireSize wireSize { get; private set; }

    #region Name
    string _name { get; set; }
    public string Name
    {
      get { return _name; }
      set
      {
        // An unchanged value returns before any storage work, so committing a cell without editing
        // it opens no transaction.
        if(_name == value)
          return;

        // The field takes the new value before the save and is put back if the save is refused.
        string nameOld = _name;
        _name = value;

        // Only a successful rename reaches the model and raises the change at once.
        if(SaveName(nameOld, value))
        {
          wireSize.sName = value;
          RaisePropertyChanged("Name");
        }
        else
        {
          _name = nameOld;
          // The notification is deferred so the bound cell is re-read after this setter returns
          // and shows the restored name.
          RefreshCell("Name");
        }
      }
    }
    #endregion Name

    #region SaveName
    /// <summary>
    /// Returns false before anything is written to the data storage when the new name is reserved
    /// or already belongs to a size that has a group entry. Otherwise it moves the row's name in
    /// both maps and renames all stored references in one transaction.
    /// </summary>
    private bool SaveName(string sxWireSizeOld, string sxWireSizeNew)
    {
      if(owner.IsReservedName(sxWireSizeNew))
      {
        DMUtil.MessageBox("Wire size cannot be named \"None\".");
        return false;
      }

      // find and remove existing entries
      Schema schemaWireSize;
      Entity entity = GetWireSizeEntity(out schemaWireSize);
      int ixWireSize = wireSize.ixWireSize;

      IDictionary<string, int> mapSxWireSize = entity.Get<IDictionary<string, int>>(schemaWireSize.GetField("sxWireSize"));
      IDictionary<int, string> mapSName = entity.Get<IDictionary<int, string>>(schemaWireSize.GetField("sName"));
      // Removing the row's own entries first keeps its old name out of the duplicate check below.
      mapSxWireSize.Remove(sxWireSizeOld);
      mapSName.Remove(ixWireSize);

      int ixOld;
      // Example: if the new name already maps to index 7 and index 7 has an sxWireSizeGroup entry,
      // the rename is refused; if index 7 has no group entry, the name is taken over by this row's
      // index.
      if(mapSxWireSize.TryGetValue(sxWireSizeNew, out ixOld))
      {
        IDictionary<int, string> mapSxWireSizeGroup = entity.Get<IDictionary<int, string>>(schemaWireSize.GetField("sxWireSizeGroup"));
        if(mapSxWireSizeGroup.ContainsKey(ixOld))
        {
          DMUtil.MessageBox("Wire size with that name already exists.");
          return false;
        }

        // The new name is known but its index has no group entry, so that key is dropped and
        // reused by this row.
        mapSxWireSize.Remove(sxWireSizeNew);
      }

      // save renamed wire size
      mapSxWireSize.Add(sxWireSizeNew, ixWireSize);
      mapSName.Add(ixWireSize, sxWireSizeNew);

      // The maps are written back to the entity here, but the entity reaches the data storage only
      // at the SetEntity call inside the transaction below.
      entity.Set<IDictionary<string, int>>(schemaWireSize.GetField("sxWireSize"), mapSxWireSize);
      entity.Set<IDictionary<int, string>>(schemaWireSize.GetField("sName"), mapSName);

      // rename all references to wire size in wire ampacity table
      using(var transaction = new Transaction(doc))
      {
        transaction.SetName("Renamed \"" + sxWireSizeNew + "\" wire size");

        // use a separate transaction to avoid overwriting the schema change
        transaction.Start();
        DMTable wa = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));
  
        // The ampacity table holds wire size names in three columns, and all three are updated.
        wa.UpdateStringIndex("sxWireSize", sxWireSizeOld, sxWireSizeNew);
        wa.UpdateStringIndex("sxWireSizeSvcGround", sxWireSizeOld, sxWireSizeNew);
        wa.UpdateStringIndex("sxWireSizeEquGround", sxWireSizeOld, sxWireSizeNew);

        wa.SaveDuringTransaction();

        // rename all references to wire size in panels
        foreach(FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
        {
          DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
          panelInfo.UpdateString("sxWireSizeNeutral", sxWireSizeOld, sxWireSizeNew);
          panelInfo.UpdateString("sxWireSizeGround", sxWireSizeOld, sxWireSizeNew);
          panelInfo.UpdateString("sxWireSizeNeutral2", sxWireSizeOld, sxWireSizeNew);
          panelInfo.UpdateString("sxWireSizeGround2", sxWireSizeOld, sxWireSizeNew);
          panelInfo.SaveDuringTransaction();
        }

        // rename all references to wire size in circuits
        foreach(ElectricalSystem es in Circuit.FindAllCircuits(this.doc))
        {
          DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(es);
          circuitInfo.UpdateString("sxWireSizeNeutral", sxWireSizeOld, sxWireSizeNew);
          circuitInfo.UpdateString("sxWireSizeGround", sxWireSizeOld, sxWireSizeNew);
          circuitInfo.SaveDuringTransaction();
        }

        // The entity is stored last, in the same transaction as the reference updates, so the
        // renamed maps and the renamed references commit together.
        ElementInfo.GetDocumentDataStorage(doc).SetEntity(entity);
        transaction.Commit();
      }

      return true;
    }
    #endregion SaveName

    #region Area
    string _area { get; set; }
    public string Area
    {
      get { return _area; }
      set
      {
        // The raw text is stored first; SaveArea then replaces it with the reformatted value and
        // RefreshCell shows that value in the grid. Example in a metric project: typing -50 stores
        // 50 / 645.16 ≈ 0.0775 in², and the cell shows 50.
        if(_area == value)
          return;

        _area = value;
        SaveArea(value);
        RefreshCell("Area");
      }
    }

    #region GetAreaDisplay
    /// <summary>
    /// Areas are kept in square inches. Metric projects show mm² to four decimals and other
    /// projects show in² to five, so 0.0824 in² shows as 53.1612 or 0.0824.
    /// </summary>
    string GetAreaDisplay(double dAreaSquareInches)
    {
      double dArea = dAreaSquareInches;

      if(DmUnitUtils.AreAreaProjectUnitsMetric(doc))
      {
        dArea *= SQUARE_MILLIMETERS_PER_SQUARE_INCH;
        return dArea.ToString("0.####");
      }
      else
        return dArea.ToString("0.#####");
    }
    #endregion GetAreaDisplay

    #region SaveArea
    /// <summary>
    /// Parses the text, converts it back to square inches, replaces this row's entry in the dArea
    /// map, and refreshes the model and display string in the same transaction.
    /// </summary>
    private void SaveArea(string value)
    {
      // find and update the existing entry
      Schema schemaWireSize;
      Entity entity = GetWireSizeEntity(out schemaWireSize);
      int ixWireSize = wireSize.ixWireSize;

      using(var transaction = new Transaction(doc))
      {
        transaction.SetName("Changed area of \"" + Name + "\" wire size");

        // use a separate transaction to avoid overwriting the schema change
        transaction.Start();
        IDictionary<int, double> mapDArea = entity.Get<IDictionary<int, double>>(schemaWireSize.GetField("dArea"), UnitTypeId.SquareInches);
        mapDArea.Remove(ixWireSize);

        // Math.Abs turns a negative entry into its positive value.
        double dAreaSquareInches = Math.Abs(DMUtil.atof(value));

        // convert mm^2 to in^2 for metric projects        
        if(DmUnitUtils.AreAreaProjectUnitsMetric(doc))
        {
          dAreaSquareInches /= SQUARE_MILLIMETERS_PER_SQUARE_INCH;
        }

        mapDArea.Add(ixWireSize, dAreaSquareInches);

        // Refreshing the model and _area here lets the Area setter's RefreshCell show the
        // normalized value.
        wireSize.dArea = dAreaSquareInches;
        _area = GetAreaDisplay(dAreaSquareInches);

        entity.Set<IDictionary<int, double>>(schemaWireSize.GetField("dArea"), mapDArea, UnitTypeId.SquareInches);
        ElementInfo.GetDocumentDataStorage(doc).SetEntity(entity);
        transaction.Commit();
      }
    }
    #endregion SaveArea
    #endregion Area

    #region AreaConductor
    string _areaConductor { get; set; }
    public string AreaConductor
    {
      get { return _areaConductor; }
      set
      {
        if(_areaConductor == value)
          return;

        _areaConductor = value;
        SaveAreaConductor(value);
        RefreshCell("AreaConductor");
      }
    }

    #region GetAreaConductorDisplay
    /// <summary>
    /// returns the conductor area display string in circular mils for imperial or mm^2 for metric
    /// </summary>
    /// <param name="dAreaConductorCircularMils">Circular mils.</param>
    string GetAreaConductorDisplay(double dAreaConductorCircularMils)
    {
      // Example in a metric project: 211600 circular mils × 0.000506707479 shows as 107.2193 mm²;
      // otherwise it shows 211600.
      double dAreaConductor = dAreaConductorCircularMils;

      if(DmUnitUtils.AreAreaProjectUnitsMetric(doc))
      {
        dAreaConductor *= SQUARE_MILLIMETERS_PER_CIRCULAR_MIL;
        return dAreaConductor.ToString("0.####");
      }
      //imperial
      else
        return dAreaConductor.ToString("0.##");
    }
    #endregion GetAreaConductorDisplay

    #region SaveAreaConductor
    /// <summary>
    /// Follows the same flow as SaveArea, but for the dAreaConductor map. Metric input in mm² is
    /// divided back to circular mils before it is stored, so 107.2193 becomes about 211600.
    /// </summary>
    private void SaveAreaConductor(string value)
    {
      // find and update the existing entry
      Schema schemaWireSize;
      Entity entity = GetWireSizeEntity(out schemaWireSize);
      int ixWireSize = wireSize.ixWireSize;

      using(var transaction = new Transaction(doc))
      {
        transaction.SetName("Changed area of \"" + Name + "\" wire size");

        // use a separate transaction to avoid overwriting the schema change
        transaction.Start();
        IDictionary<int, double> mapDArea = entity.Get<IDictionary<int, double>>(schemaWireSize.GetField("dAreaConductor"), UnitTypeId.Custom);
        mapDArea.Remove(ixWireSize);

        double dAreaConductorCircularMils = Math.Abs(DMUtil.atof(value));

        if(DmUnitUtils.AreAreaProjectUnitsMetric(doc))
        {
          dAreaConductorCircularMils /= SQUARE_MILLIMETERS_PER_CIRCULAR_MIL;
        }

        mapDArea.Add(ixWireSize, dAreaConductorCircularMils);
        wireSize.dAreaConductor = dAreaConductorCircularMils;
        _areaConductor = GetAreaConductorDisplay(dAreaConductorCircularMils);

        entity.Set<IDictionary<int, double>>(schemaWireSize.GetField("dAreaConductor"), mapDArea, UnitTypeId.Custom);
        ElementInfo.GetDocumentDataStorage(doc).SetEntity(entity);
        transaction.Commit();
      }
    }
    #endregion SaveAreaConductor
    #endregion AreaConductor
    #endregion Properties

    #region Support Methods
    /// <summary>
    /// Returns the document's wire size entity, or a new empty entity of that schema when none is
    /// stored. A new entity reaches the document only when a save calls SetEntity. The schema is
    /// handed out so callers can look up its fields.
    /// </summary>
    Entity GetWireSizeEntity(out Schema schemaWireSize)
    {
      schemaWireSize = ElectricalSchemas.GetWireSizeSchema();
      Entity entity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaWireSize);

      // initialize a new wire size entity if the schema hasn't been created yet
      if(!entity.IsValid())
      {
        entity = new Entity(schemaWireSize);
      }

      return entity;
    }

    /// <summary>
    /// Queues the notification on the current thread's dispatcher at Background priority, so it is
    /// raised after the current setter has returned.
    /// </summary>
    void RefreshCell(string propertyName)
    {
      // refresh field
      var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
      dispatcher.BeginInvoke(new Action(() => RaisePropertyChanged(propertyName)), System.Windows.Threading.DispatcherPriority.Background);
    }
    #endregion
  }
}
