  /*
   * Backs a Revit dialog that edits two linked sets of records kept in extensible storage on the
   * document's data storage element: sizing options, and wire ampacity rows with their per-option
   * "standard" flags. The constructor builds the sizing option rows, picks the active option (or
   * else the first one), and loads the ampacity rows; LoadStandards then lays the selected
   * option's flags over those rows. Grid rows call the internal Commit methods when the user edits
   * a cell. Each of these opens a fresh DMTable on the data storage, writes fields, saves inside a
   * Revit Transaction, and then updates the in-memory rows. The ampacityToSizingOption dictionary
   * is state shared by most edits: it maps each ampacity key string to its standard record for the
   * selected option only, and LoadStandards rebuilds it whenever the selection changes. Ampacity
   * rows are kept grouped by ampacity, and iSortOrder orders the rows within a group.
   */
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Autodesk.Revit.DB;
  using Autodesk.Revit.DB.ExtensibleStorage;
  using Autodesk.Revit.DB.Electrical;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Collections.ObjectModel;

  namespace ZallaNix.UIForm
  {
    /// <summary>
    /// Row collections, selections and commands are bound by the view, while rows push user edits
    /// back through the internal methods below, which persist them and keep sibling rows
    /// consistent.
    /// </summary>
    public class EditWireAmpacityViewModel : ViewModelBase
    {
      #region Private Fields

      /// <summary>
      /// Nullable, so the view can tell the unset state apart from an explicit true or false.
      /// </summary>
      private bool? _dialogResult;
      /// <summary>
      /// Created lazily by SizingOptionItemsSource, so it is never seen as null from outside.
      /// </summary>
      private ObservableCollection<SizingOptionRow> _sizingOptionItemsSource;
      /// <summary>
      /// Created lazily by WireAmpacityItemsSource, so LoadWireAmpacities can call Clear on first
      /// use.
      /// </summary>
      private ObservableCollection<WireAmpacityRow> _wireAmpacityItemsSource;

      // Ampacity string maps to sizing-option standard record index
      private IDictionary<string, int> ampacityToSizingOption = new Dictionary<string, int>();

      #endregion // Private Fields

      /// <summary>
      /// The order matters: sizing option rows and their selection must exist before
      /// LoadWireAmpacities runs, because the LoadStandards call inside it reads
      /// SizingOptionSelectedItem to choose which option's flags to show.
      /// </summary>
      public EditWireAmpacityViewModel(EditWireAmpacityModel _model)
      {
        // Stored first because doc and every item-source list are read through the model.
        model = _model;

        // If no record carries this index, rowSelected stays null and the first row is used
        // instead.
        int ixActive = model.GetActiveSizingOptionIndex();
        SizingOptionRow rowSelected = null;

        foreach (SizingOptionRecord sizingOption in model.GetSizingOptions())
        {
          // The third argument marks only the row whose index equals the stored active index, so
          // at most one row starts active.
          var row = new SizingOptionRow(sizingOption, this, sizingOption.Ix == ixActive);
          SizingOptionItemsSource.Add(row);

          if (sizingOption.Ix == ixActive)
          {
            rowSelected = row;
          }
        }

        // Writes the backing property rather than the public setter, so no PropertyChanged is
        // raised and LoadStandards does not run before any wire rows exist; this is null when
        // there are no sizing options.
        _sizingOptionSelectedItem = rowSelected ?? SizingOptionItemsSource.FirstOrDefault();
        // Fills the wire rows and then calls LoadStandards, which now sees the selection made
        // above.
        LoadWireAmpacities();

        // Sizing option commands.
        CmdNewSizingOption    = new RelayCommand(p => NewSizingOption());
        // Every command lambda ignores its parameter and acts on the currently selected row
        // instead.
        CmdCopySizingOption   = new RelayCommand(p => CopySizingOption());
        CmdDeleteSizingOption = new RelayCommand(p => DeleteSizingOption());

        // Wire ampacity commands.
        CmdNewWireAmpacity = new RelayCommand(p => NewWireAmpacity());
        CmdDeleteWireAmpacity = new RelayCommand(p => DeleteWireAmpacity());
        // true swaps the selected row with the row above it, false with the row below; MoveRow
        // allows the swap only within one ampacity group.
        CmdMoveUp    = new RelayCommand(p => MoveRow(true));
        CmdMoveDown  = new RelayCommand(p => MoveRow(false));
      }

      /// <summary>
      /// Assigned once in the constructor and read by every method through doc and the name lists.
      /// </summary>
      private EditWireAmpacityModel model { get; set; }
      /// <summary>
      /// Every DMTable, element lookup and Transaction in this class goes through this document.
      /// </summary>
      internal Document doc => model.doc;

      #region Edit Row Request

      /// <summary>
      /// Event raised when a wire ampacity row is added or changed - at which point the dialog should open
      /// in edit mode for that specific row.
      /// </summary>
      public event Action<WireAmpacityRow> EditRowRequested;

      /// <summary>
      /// Event raised when a sizing option row requires a view refresh.
      /// </summary>
      public event Action<SizingOptionRow> SizingOptionRowRequested;

      #endregion // Edit Row Request

      #region Wires and Conduit Options

      /// <summary>
      /// The name lists are forwarded from the model for the view to bind to; nothing here modifies
      /// them.
      /// </summary>
      public List<string> TempRatingItemsSource => model.TempRatingNames;

      public List<string> WireSizeItemsSource => model.WireSizeNames;

      public List<string> GroundWireSizeItemsSource => model.GroundWireSizeNames;

      public List<string> ConduitTypeItemsSource => model.ConduitTypeNames;

      #endregion // Wires and Conduit Options

      /// <summary>
      /// The setter raises PropertyChanged, so a view bound to this property is notified on each
      /// assignment.
      /// </summary>
      public bool? DialogResult
      {
        get { return _dialogResult; }
        set { _dialogResult = value; RaisePropertyChanged("DialogResult"); }
      }

      #region Commands

      /// <summary>
      /// Assigned in the constructor; the public setters allow replacement, but nothing here does
      /// so.
      /// </summary>
      public ICommand CmdNewSizingOption    { get; set; }
      public ICommand CmdCopySizingOption   { get; set; }
      public ICommand CmdDeleteSizingOption { get; set; }

      public ICommand CmdNewWireAmpacity    { get; set; }
      public ICommand CmdDeleteWireAmpacity { get; set; }
      public ICommand CmdMoveUp             { get; set; }
      public ICommand CmdMoveDown           { get; set; }

      #endregion // Commands

      #region Sizing Options

      /// <summary>
      /// Collection of rows corresponding to sizing option records (DST_SIZING_OPTION).
      /// </summary>
      public ObservableCollection<SizingOptionRow> SizingOptionItemsSource
      {
        // Created on first access, so the constructor can Add rows without any separate
        // initialisation.
        get
        {
          if (_sizingOptionItemsSource == null)
          {
            _sizingOptionItemsSource = new ObservableCollection<SizingOptionRow>();
          }

          return _sizingOptionItemsSource;
        }
      }

      /// <summary>
      /// Backing store; the constructor writes it directly to skip the side effects of the public
      /// setter.
      /// </summary>
      SizingOptionRow _sizingOptionSelectedItem { get; set; }

      /// <summary>
      /// Each assignment reloads the standard flags and ampacityToSizingOption for the new option;
      /// assigning null makes LoadStandards return early, leaving the previous option's flags and
      /// map in place.
      /// </summary>
      public SizingOptionRow SizingOptionSelectedItem
      {
        get { return _sizingOptionSelectedItem; }
        set
        {
          _sizingOptionSelectedItem = value;
          RaisePropertyChanged("SizingOptionSelectedItem");
          LoadStandards();
        }
      }

      /// <summary>
      /// Used while a row is being renamed: passing that row as ignore keeps it from matching its
      /// own name. The comparison is exact and case-sensitive; a null ignore checks every row.
      /// </summary>
      internal bool IsDuplicateSizingOptionName(string sName, SizingOptionRow ignore)
      {
        foreach (SizingOptionRow row in SizingOptionItemsSource)
        {
          if (row != ignore && row.Name == sName)
          {
            return true;
          }
        }

        return false;
      }

      /// <summary>
      /// Keeps at least one row active. Activating a row clears every other row and stores its
      /// index; deactivating looks for another row that is still active, and the last one found
      /// wins. If none is found, ix stays -1, nothing is written, and the row is set active again.
      /// Example: with A active and B inactive, unchecking A finds no other active row, so A is
      /// re-checked.
      /// </summary>
      internal void CommitActiveSizingOption(SizingOptionRow row, bool bActive)
      {
        int ix = -1;
        if (bActive)
        {
          ix = row.Ix;
          foreach (SizingOptionRow option in SizingOptionItemsSource)
          {
            if (option != row) option.SetIsActive(false);
          }
        }
        else
        {
          foreach (var option in SizingOptionItemsSource)
          {
            if (option != row && option.IsActive) ix = option.Ix;
          }
        }

        if (ix >= 0)
        {
          // GetEntity starts from the stored entity when one exists, so only ixSizingOptionActive
          // changes and the other fields of the record are kept when SetEntity writes it back.
          Schema schemaOption = ElectricalSchemas.GetSizingOptionSchema();
          Entity entityOption = GetEntity(schemaOption);
          entityOption.Set(schemaOption.GetField("ixSizingOptionActive"), ix);
          // SetEntity modifies the document, so it must run inside a started Transaction.
          using (Transaction t = new Transaction(doc, "Changed current wire sizing option"))
          {
            t.Start();
            ElementInfo.GetDocumentDataStorage(doc).SetEntity(entityOption);
            t.Commit();
          }
        }
        else
        {
          // Re-checks the row the user tried to uncheck, because an option must stay active.
          row.SetIsActive(true);
        }
      }

      /// <summary>
      /// Creates an option record with a unique name and one standard record for each wire ampacity
      /// row. The first row of each run of equal ampacities is marked standard for all three kinds.
      /// Both tables are saved in one transaction before the row is added to the UI.
      /// </summary>
      void NewSizingOption()
      {
        DMTable tableOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(doc));
        DMTable tableStandard = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));

        // Existing option names, passed to EnsureUniqueName so the new name does not repeat one of
        // them.
        IDictionary<int, string> mapName = tableOption.GetMapString("sName");
        string sName = DMUtil.EnsureUniqueName("New Sizing Option", mapName.Values.ToList(), 1);
        int ixSizingOption = tableOption.GetNextIndexStr("sName");
        tableOption.SetField("sName", ixSizingOption, sName);
        // Unlike sName, this field is keyed by the name and holds the index, giving a lookup from
        // name to index.
        tableOption.SetField("sxSizingOption", sName, ixSizingOption);

        // Seeded to one less than the first row's ampacity, so the first row always starts a new
        // group. Example: with rows 15, 15, 20 the seed is 14, so the first 15 and the 20 are
        // flagged standard and the second 15 is not; an empty list makes the loop do nothing.
        int iAmpacity = 0;
        if (WireAmpacityItemsSource.Count > 0)
        {
          iAmpacity = WireAmpacityItemsSource[0].wire.iAmpacity - 1;
        }

        // Adds also new sizing option standard records to support new wire ampacities.
        foreach (WireAmpacityRow wire in WireAmpacityItemsSource)
        {
          string sxWireAmpacity = wire.SxWireAmpacity;
          bool lIsStandard = false;

          int iAmpacityCurrent = wire.wire.iAmpacity;
          if (iAmpacityCurrent != iAmpacity)
          {
            iAmpacity = iAmpacityCurrent;
            lIsStandard = true;
          }

          // Each wire row gets its own standard record, pointing back to the new option through
          // ixWireSizingOption.
          int ix = tableStandard.GetNextIndexInt("ixWireSizingOption");
          tableStandard.SetField("ixWireSizingOption", ix, ixSizingOption);
          tableStandard.SetField("sxWireAmpacity", ix, sxWireAmpacity);
          tableStandard.SetField("bStandardBranchCircuit", ix, lIsStandard);
          tableStandard.SetField("bStandardEquipment", ix, lIsStandard);
          tableStandard.SetField("bStandardFeeder", ix, lIsStandard);
        }

        // Both tables are saved in one transaction, so the option and its standard records are
        // committed together.
        using (Transaction t = new Transaction(doc, "Created new sizing option"))
        {
          t.Start();
          tableOption.SaveDuringTransaction();
          tableStandard.SaveDuringTransaction();
          t.Commit();
        }

        // Runs after the commit because selecting the new row calls LoadStandards, which reads the
        // saved records from data storage.
        AddSizingOptionRow(ixSizingOption, sName);
      }

      /// <summary>
      /// The new row starts inactive. Setting SizingOptionSelectedItem reloads the standard flags
      /// for it, and the event then asks the view to refresh that row.
      /// </summary>
      private void AddSizingOptionRow(int ixSizingOption, string sName)
      {
        SizingOptionRow row = new SizingOptionRow(new SizingOptionRecord { Ix = ixSizingOption, Name = sName }, this, false);
        SizingOptionItemsSource.Add(row);
        SizingOptionSelectedItem = row;

        if (SizingOptionRowRequested != null)
        {
          SizingOptionRowRequested(row);
        }
      }

      /// <summary>
      /// Copies the flags shown in the wire rows, which LoadStandards filled from the selected
      /// option, rather than re-reading the source option's records. Rows that had no record for
      /// the source keep whatever flags they last showed.
      /// </summary>
      void CopySizingOption()
      {
        SizingOptionRow source = SizingOptionSelectedItem;
        if (source == null) return;

        DMTable tableOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(doc));
        DMTable tableStandard = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));

        int ixOptionSource = source.Ix;
        int ixOptionNew = tableOption.GetNextIndexStr("sName");
        // The new name is the source name, a space, and the new index; for example, source
        // "Default" with new index 3 gives "Default 3".
        string sName = tableOption.GetFieldString("sName", ixOptionSource) + " " + ixOptionNew;
        tableOption.SetField("sName", ixOptionNew, sName);
        tableOption.SetField("sxSizingOption", sName, ixOptionNew);

        foreach (WireAmpacityRow row in WireAmpacityItemsSource)
        {
          int ixStandard = tableStandard.GetNextIndexInt("ixWireSizingOption");

          tableStandard.SetField("ixWireSizingOption", ixStandard, ixOptionNew);
          tableStandard.SetField("sxWireAmpacity", ixStandard, row.SxWireAmpacity);
          tableStandard.SetField("bStandardBranchCircuit", ixStandard, row.IsStandardBranchCircuit);
          tableStandard.SetField("bStandardEquipment", ixStandard, row.IsStandardEquipment);
          tableStandard.SetField("bStandardFeeder", ixStandard, row.IsStandardFeeder);
        }

        using (Transaction t = new Transaction(doc, "Created new sizing option"))
        {
          t.Start();
          tableOption.SaveDuringTransaction();
          tableStandard.SaveDuringTransaction();
          t.Commit();
        }

        AddSizingOptionRow(ixOptionNew, sName);
      }

      /// <summary>
      /// Refuses to remove the last option or one that is still in use. Panels are checked first
      /// (both conductor-option fields), and circuits only if no panel matched, so the message
      /// lists uses of one kind only. Otherwise the option, its name lookup and all its standard
      /// records are removed, the UI selection moves, and the active option is reassigned if
      /// needed; everything is saved in one transaction.
      /// </summary>
      void DeleteSizingOption()
      {
        if (SizingOptionItemsSource.Count == 1)
        {
          DMUtil.MessageBox("Cannot delete the last sizing option.");
          return;
        }

        SizingOptionRow row = SizingOptionSelectedItem;
        if (row == null) return;

        int ixOption = row.Ix;

        // Cannot delete if this wire sizing option is used somewhere.
        List<string> in_use = new List<string>();
        foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
        {
          DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
          if (panelInfo.GetInt("iSizeConductorOption") == ixOption || panelInfo.GetInt("iSizeConductorOption2") == ixOption)
          {
            // Keeps each panel name in the message only once, even when both fields match.
            if (!in_use.Contains(panel.Name))
            {
              in_use.Add(panel.Name);
            }
          }
        }

        // print list of panels
        if (PrintOptionInUse(in_use))
        {
          // Stops here, so circuits are not scanned when any panel uses the option.
          return;
        }

        foreach (var element in Circuit.FindAllCircuits(doc))
        {
          ElectricalSystem circuit = element as ElectricalSystem;

          DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
          if (circuitInfo.GetInt("iSizeConductorOption") == ixOption)
          {
            // Circuits are listed as panel name plus circuit number in parentheses, for example
            // "LP1(3)".
            string sName = circuit.PanelName + "(" + circuit.CircuitNumber + ")";
            if (!in_use.Contains(sName))
            {
              in_use.Add(sName);
            }
          }
        }

        // print list of circuits
        if (PrintOptionInUse(in_use)) return;

        // Delete the wire sizing option.
        var tableOption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(doc));
        var tableStandard = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));

        // The name is read before the removal: it is needed to remove the name-keyed
        // sxSizingOption entry and to name the transaction.
        string sNameOption = tableOption.GetFieldString("sName", ixOption);
        tableOption.RemoveFieldString("sName", ixOption);
        tableOption.RemoveFieldSx("sxSizingOption", sNameOption);

        // Remove all associated rows from standard wire ampacity domain table (DST_WIRE_SIZING_OPTION).
        var mapStandard = tableStandard.GetMapInt("ixWireSizingOption");
        // Every standard record that belongs to this option is removed across all five of its
        // fields.
        foreach (var p in mapStandard)
        {
          if (p.Value == ixOption)
          {
            tableStandard.RemoveFieldInt("ixWireSizingOption", p.Key);
            tableStandard.RemoveFieldString("sxWireAmpacity", p.Key);
            tableStandard.RemoveFieldBool("bStandardBranchCircuit", p.Key);
            tableStandard.RemoveFieldBool("bStandardEquipment", p.Key);
            tableStandard.RemoveFieldBool("bStandardFeeder", p.Key);
          }
        }

        // Remove wire sizing option row from the UI.
        int ixSelect = SizingOptionItemsSource.IndexOf(row);
        SizingOptionItemsSource.Remove(row);
        if (ixSelect >= SizingOptionItemsSource.Count) ixSelect = SizingOptionItemsSource.Count - 1;
        SizingOptionSelectedItem = ixSelect >= 0 ? SizingOptionItemsSource[ixSelect] : null;

        // Asks the view to refresh the newly selected row; this is skipped when nothing is
        // selected.
        if (SizingOptionRowRequested != null && SizingOptionSelectedItem != null)
        {
          SizingOptionRowRequested(SizingOptionSelectedItem);
        }

        // Use a new sizing option if activate was removed.  Use first row as default.
        int ixSizingOptionActive = tableOption.GetFieldInt("ixSizingOptionActive");
        // If the removed option was the active one, the first row in the list becomes active,
        // which is not necessarily the row just selected. The row and the table field are updated
        // together, and the field is saved in the transaction below.
        if (ixOption == ixSizingOptionActive && SizingOptionItemsSource.Count > 0)
        {
          SizingOptionRow activeRow = SizingOptionItemsSource[0];
          tableOption.SetField("ixSizingOptionActive", activeRow.Ix);
          activeRow.SetIsActive(true);
        }

        // The removals and the active-option change are committed as one transaction, named after
        // the removed option.
        using (Transaction t = new Transaction(doc, "Removed sizing option \"" + sNameOption + "\""))
        {
          t.Start();
          tableOption.SaveDuringTransaction();
          tableStandard.SaveDuringTransaction();
          t.Commit();
        }
      }

      /// <summary>
      /// Returns true and shows every collected name, separated by commas, when the list is
      /// non-empty; returns false for null or empty. The caller aborts the deletion on true.
      /// </summary>
      private static bool PrintOptionInUse(List<string> in_use)
      {
        if (in_use != null && in_use.Count > 0)
        {
          DMUtil.MessageBox("Cannot delete. Wire option in use by:" + Environment.NewLine + Environment.NewLine + string.Join(", ", in_use));
          return true;
        }
        else return false;
      }

      #endregion // Sizing Options
      #region Wire Ampacities

      /// <summary>
      /// Created on first access; LoadWireAmpacities clears and refills the same instance.
      /// </summary>
      public ObservableCollection<WireAmpacityRow> WireAmpacityItemsSource
      {
        get
        {
          if (_wireAmpacityItemsSource == null)
          {
            _wireAmpacityItemsSource = new ObservableCollection<WireAmpacityRow>();
          }

          return _wireAmpacityItemsSource;
        }
      }

      /// <summary>
      /// Backing store for WireAmpacitySelectedItem.
      /// </summary>
      WireAmpacityRow _wireAmpacitySelectedItem { get; set; }

      /// <summary>
      /// Unlike the sizing option selection, changing this only raises PropertyChanged; no data is
      /// reloaded.
      /// </summary>
      public WireAmpacityRow WireAmpacitySelectedItem
      {
        get { return _wireAmpacitySelectedItem; }
        set { _wireAmpacitySelectedItem = value; RaisePropertyChanged("WireAmpacitySelectedItem"); }
      }

      /// <summary>
      /// Rebuilds the rows from the model, lays the selected option's standard flags over them,
      /// recolours the groups, and selects the first row (null when there are no rows).
      /// LoadStandards must run before ApplyRowColors and the selection, so the rows show the
      /// option's flags.
      /// </summary>
      void LoadWireAmpacities()
      {
        WireAmpacityItemsSource.Clear();

        foreach (WireAmpacity ampacity in model.GetWireAmpacities())
        {
          WireAmpacityItemsSource.Add(new WireAmpacityRow(ampacity, this));
        }

        RaisePropertyChanged("WireAmpacityItemsSource");
        LoadStandards();
        ApplyRowColors();
        WireAmpacitySelectedItem = WireAmpacityItemsSource.FirstOrDefault();
      }

      /// <summary>
      /// Reads the five standard-record maps, which are keyed by record index, from the stored
      /// entity. It then rebuilds ampacityToSizingOption from the records whose option index equals
      /// the selected option's index. Finally, each wire row that has a record for this option gets
      /// that record's flags. Rows with no record are left unchanged, so they keep the flags from
      /// the last option they were loaded with.
      /// </summary>
      void LoadStandards()
      {
        SizingOptionRow sizingOptionRow = SizingOptionSelectedItem;
        if (sizingOptionRow == null) return;

        int ixSizingOption = sizingOptionRow.Ix;

        Schema schema = ElectricalSchemas.GetSizingOptionStandardSchema();
        Entity entity = GetEntity(schema);

        IDictionary<int, int> mapOption = entity.Get<IDictionary<int, int>>(schema.GetField("ixWireSizingOption"));
        IDictionary<int, string> mapAmpacity = entity.Get<IDictionary<int, string>>(schema.GetField("sxWireAmpacity"));
        IDictionary<int, bool> mapBranchCircuit = entity.Get<IDictionary<int, bool>>(schema.GetField("bStandardBranchCircuit"));
        IDictionary<int, bool> mapEquipment = entity.Get<IDictionary<int, bool>>(schema.GetField("bStandardEquipment"));
        IDictionary<int, bool> mapFeeder = entity.Get<IDictionary<int, bool>>(schema.GetField("bStandardFeeder"));

        // Replaced on every call, so entries from the previous option never carry over.
        ampacityToSizingOption = new Dictionary<string, int>();
        foreach (var pair in mapOption)
        {
          if (pair.Value != ixSizingOption) continue;

          // Records with no ampacity string, or a null one, cannot be matched to a row and are
          // skipped.
          if (!mapAmpacity.TryGetValue(pair.Key, out string sxAmpacity) || sxAmpacity == null) continue;

          // If two records of the same option carry the same ampacity key, the first one met in
          // map order is kept.
          if (!ampacityToSizingOption.ContainsKey(sxAmpacity))
          {
            ampacityToSizingOption.Add(sxAmpacity, pair.Key);
          }
        }

        foreach (WireAmpacityRow ampacity in WireAmpacityItemsSource)
        {
          if (!ampacityToSizingOption.TryGetValue(ampacity.SxWireAmpacity, out int ix)) continue;

          // A missing flag entry falls back to the row's current value instead of false.
          ampacity.SetStandardFlags(
            GetFlag(mapBranchCircuit, ix, ampacity.IsStandardBranchCircuit),
            GetFlag(mapEquipment, ix, ampacity.IsStandardEquipment),
            GetFlag(mapFeeder, ix, ampacity.IsStandardFeeder));
        }
      }

      /// <summary>
      /// Returns the stored bool for key, or bDefault if the key is absent — 
      /// e.g. when a wire ampacity row was added after this sizing option was saved.
      /// </summary>
      private static bool GetFlag(IDictionary<int, bool> map, int key, bool bDefault)
      {
        // A null map behaves like a map without the key and returns the default.
        if (map != null && map.TryGetValue(key, out bool value))
        {
          return value;
        }
        else return bDefault;
      }

      /// <summary>
      /// Applies alternating row background colors based on wire ampacity grouping.
      /// </summary>
      void ApplyRowColors()
      {
        // The colour flips each time a row's ampacity differs from the row above it. Example:
        // ampacities 15, 15, 20, 25 give white, white, lemon chiffon, white. Only adjacent rows
        // are compared, so this relies on equal ampacities being next to each other.
        bool bWhite = true;
        for (int i = 0; i < WireAmpacityItemsSource.Count; i++)
        {
          if (i > 0 && WireAmpacityItemsSource[i].wire.iAmpacity != WireAmpacityItemsSource[i - 1].wire.iAmpacity)
          {
            bWhite = !bWhite;
          }

          WireAmpacityItemsSource[i].SetRowBackground(bWhite ? Brushes.White : Brushes.LemonChiffon);
        }
      }

      /// <summary>
      /// Returns true if <paramref name="sxWireAmpacityNew"/> already exists in WireAmpacityItemsSource
      /// at a row other than <paramref name="rowIgnore"/>.
      /// </summary>
      private bool IsDuplicateAmpacityDescription(string sxWireAmpacityNew, WireAmpacityRow rowIgnore)
      {
        // Compares case-insensitively with ordinal rules, so keys differing only in letter case
        // count as duplicates.
        foreach (WireAmpacityRow r in WireAmpacityItemsSource)
        {
          if (r == rowIgnore) continue;

          if (string.Compare(sxWireAmpacityNew, r.SxWireAmpacity, StringComparison.OrdinalIgnoreCase) == 0)
          {
            return true;
          }
        }

        return false;
      }

      /// <summary>
      /// Validates a new ampacity for a row and persists it. Zero or a duplicate key is rejected,
      /// and the row's displayed value is reset to the stored one. Otherwise the ampacity and key
      /// are saved. If the value changed, the row moves into its new group, both affected groups
      /// get new sort orders, and standard flags that would now clash are dropped. Dependent keys
      /// are then renamed in a second transaction.
      /// </summary>
      internal void CommitAmpacity(WireAmpacityRow row, int iAmpacity)
      {
        var tableAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));

        int ixWireAmpacity = row.wire.ixWireAmpacity;
        // The old key is built from the stored ampacity and description, not from the row, so it
        // matches the key under which the other tables and elements saved it.
        int iAmpacityOld = tableAmpacity.GetFieldInt("iAmpacity", ixWireAmpacity);
        string sDescription = tableAmpacity.GetFieldString("sDescription", ixWireAmpacity);
        string sxWireAmpacityOld = WireAmpacity.sxWireAmpacity(iAmpacityOld, sDescription);

        if (iAmpacity == 0)
        {
          DMUtil.MessageBox("Invalid ampacity value");
          row.ResetAmpacityDisplay(iAmpacityOld);
        }
        else
        {
          // The row's description is trimmed and null becomes empty, so the new key does not
          // depend on stray whitespace.
          string sxWireAmpacityNew = WireAmpacity.sxWireAmpacity(iAmpacity, (row.wire.sDescription ?? "").Trim());

          if (IsDuplicateAmpacityDescription(sxWireAmpacityNew, row))
          {
            DMUtil.MessageBox("That combination of wire ampacity and description already exists.");
            row.ResetAmpacityDisplay(iAmpacityOld);
          }
          else
          {
            var tableStandard = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));

            using (Transaction t = new Transaction(doc, "Updated wire ampacity"))
            {
              t.Start();

              tableAmpacity.SetField("iAmpacity", ixWireAmpacity, iAmpacity);
              // Receives both the old and the new key so the key field follows the changed
              // ampacity for this record.
              tableAmpacity.SetSxField("sxWireAmpacity", sxWireAmpacityOld, sxWireAmpacityNew, ixWireAmpacity);
              // Must be set before MoveRowToSortedPosition, which places the row by comparing
              // against row.wire.iAmpacity.
              row.wire.iAmpacity = iAmpacity;

              if (iAmpacity != iAmpacityOld)
              {
                // Move the edited row into its new sorted position.
                MoveRowToSortedPosition(row);

                // These record whether another row in the destination group already holds each
                // kind of standard flag for the selected option. If one does, the moved row gives
                // up its flag of that kind, so a group keeps a single standard row per kind.
                bool moveBranchCircuit = false;
                bool moveEquipment = false;
                bool moveFeeder = false;
                // Both groups are renumbered from 0 in collection order. Example: moving a row
                // from 20 to 15 when the 15 group has sort orders 0 and 1 places it last in that
                // group with sort order 2, and the rows left at 20 are renumbered 0, 1 and so on.
                int sortOrderNew = 0;
                int sortOrderOld = 0;
                foreach (WireAmpacityRow ampacity in WireAmpacityItemsSource)
                {
                  if (ampacity.wire.iAmpacity == iAmpacity)
                  {
                    tableAmpacity.SetField("iSortOrder", ampacity.wire.ixWireAmpacity, sortOrderNew);
                    ampacity.wire.iSortOrder = sortOrderNew;
                    sortOrderNew++;

                    if (ampacity != row)
                    {
                      moveBranchCircuit = moveBranchCircuit || ampacity.IsStandardBranchCircuit;
                      moveEquipment = moveEquipment || ampacity.IsStandardEquipment;
                      moveFeeder = moveFeeder || ampacity.IsStandardFeeder;
                    }
                  }
                  else if (ampacity.wire.iAmpacity == iAmpacityOld)
                  {
                    tableAmpacity.SetField("iSortOrder", ampacity.wire.ixWireAmpacity, sortOrderOld);
                    ampacity.wire.iSortOrder = sortOrderOld;
                    sortOrderOld++;
                  }
                }

                if (moveBranchCircuit | moveEquipment | moveFeeder)
                {
                  // Looks up the old key because ampacityToSizingOption is only remapped after
                  // this transaction commits; if the row has no record for the selected option, no
                  // flags are cleared.
                  if (ampacityToSizingOption.TryGetValue(sxWireAmpacityOld, out int ixOption))
                  {
                    if (moveBranchCircuit)
                    {
                      // Each call rewrites all three flags, passing the row's current values
                      // except the one being cleared.
                      row.SetStandardFlags(false, row.IsStandardEquipment, row.IsStandardFeeder);
                      tableStandard.SetField("bStandardBranchCircuit", ixOption, false);
                    }

                    if (moveEquipment)
                    {
                      row.SetStandardFlags(row.IsStandardBranchCircuit, false, row.IsStandardFeeder);
                      tableStandard.SetField("bStandardEquipment", ixOption, false);
                    }

                    if (moveFeeder)
                    {
                      row.SetStandardFlags(row.IsStandardBranchCircuit, row.IsStandardEquipment, false);
                      tableStandard.SetField("bStandardFeeder", ixOption, false);
                    }

                    // The standard table is saved only when a flag was actually cleared.
                    tableStandard.SaveDuringTransaction();
                  }
                }

                // Group boundaries changed, so the alternating colours are recomputed.
                ApplyRowColors();
              }

              // The ampacity table is saved even when only the key string changed and the value is
              // the same.
              tableAmpacity.SaveDuringTransaction();
              t.Commit();
            }

            // Update the ampacity keys and linked fields.
            RemapAmpacityToSizingOption(sxWireAmpacityOld, sxWireAmpacityNew);
            // Runs in its own transaction after the first one has committed, renaming the old key
            // on panels, circuits, devices and standard records of every option.
            UpdateLinkedWireAmpacityKey(sxWireAmpacityOld, sxWireAmpacityNew);

            // Called after all stored and in-memory values are final, so the displayed key matches
            // what was saved.
            row.RefreshSxWireAmpacity();

            // Asks the view to show the row again, which may now sit at a different position.
            if (EditRowRequested != null)
            {
              EditRowRequested(row);
            }
          }
        }
      }

      /// <summary>
      /// Checks a new description for a key clash and persists it. The old key comes from the
      /// stored ampacity and description, and the new key from the row's ampacity and the new text.
      /// A clash resets the display and saves nothing. Because the ampacity does not change, the
      /// row's position, sort order and flags stay as they are; only the key and the records that
      /// point at it are renamed.
      /// </summary>
      internal void CommitDescription(WireAmpacityRow row, string sDescription)
      {
        var tableAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));

        int ixWireAmpacity = row.wire.ixWireAmpacity;
        int iAmpacityOld = tableAmpacity.GetFieldInt("iAmpacity", ixWireAmpacity);
        string sDescriptionOld = tableAmpacity.GetFieldString("sDescription", ixWireAmpacity);
        string sxWireAmpacityOld = WireAmpacity.sxWireAmpacity(iAmpacityOld, sDescriptionOld);
        string sxWireAmpacityNew = WireAmpacity.sxWireAmpacity(row.wire.iAmpacity, sDescription);

        if (IsDuplicateAmpacityDescription(sxWireAmpacityNew, row))
        {
          DMUtil.MessageBox("That combination of wire ampacity and description already exists.");
          row.ResetDescriptionDisplay(sDescriptionOld);
          return;
        }

        // The row is updated before the transaction; if the user-visible label depends on the
        // description, the transaction name below reflects the new text.
        row.wire.sDescription = sDescription;

        using (Transaction t = new Transaction(doc))
        {
          t.SetName("Changed description of " + row.RowLabel);
          t.Start();
          tableAmpacity.SetField("sDescription", ixWireAmpacity, sDescription);
          tableAmpacity.SetSxField("sxWireAmpacity", sxWireAmpacityOld, sxWireAmpacityNew, ixWireAmpacity);
          tableAmpacity.SaveDuringTransaction();
          t.Commit();
        }

        // Same order as in CommitAmpacity: the in-memory lookup is remapped first, then the stored
        // references in a separate transaction.
        RemapAmpacityToSizingOption(sxWireAmpacityOld, sxWireAmpacityNew);
        UpdateLinkedWireAmpacityKey(sxWireAmpacityOld, sxWireAmpacityNew);

        row.RefreshSxWireAmpacity();
      }

      /// <summary>
      /// Removes the row at its current position and re-inserts it so the collection
      /// remains sorted by ampacity ascending after an ampacity edit.
      /// </summary>
      private void MoveRowToSortedPosition(WireAmpacityRow row)
      {
        // Finds the first other row with a larger ampacity and places the moved row just before
        // it, or at the end if there is none. When that row lies after the current one, the target
        // drops by one because the row is removed first. Example: in [10, 15, 15, 12], the first
        // larger value is at index 1, so the row moves to 1; in [18, 15, 15, 20], the match at 3
        // gives target 2.
        int ixCurrent = WireAmpacityItemsSource.IndexOf(row);
        if (ixCurrent < 0) return;

        int ixTarget = WireAmpacityItemsSource.Count - 1;
        for (int i = 0; i < WireAmpacityItemsSource.Count; i++)
        {
          if (i == ixCurrent) continue;

          if (WireAmpacityItemsSource[i].wire.iAmpacity > row.wire.iAmpacity)
          {
            ixTarget = i > ixCurrent ? i - 1 : i;
            break;
          }
        }

        if (ixTarget != ixCurrent)
        {
          WireAmpacityItemsSource.Move(ixCurrent, ixTarget);
        }
      }

      /// <summary>
      /// Keeps ampacityToSizingOption in sync after a sxWireAmpacity rename.
      /// </summary>
      private void RemapAmpacityToSizingOption(string sxWireAmpacityOld, string sxWireAmpacityNew)
      {
        // Does nothing when the key is unchanged or has no entry. An entry already under the new
        // key is overwritten with the old key's record index.
        if (sxWireAmpacityNew != sxWireAmpacityOld &&
            ampacityToSizingOption.ContainsKey(sxWireAmpacityOld))
        {
          if (ampacityToSizingOption.ContainsKey(sxWireAmpacityNew))
          {
            ampacityToSizingOption.Remove(sxWireAmpacityNew);
          }

          ampacityToSizingOption.Add(sxWireAmpacityNew, ampacityToSizingOption[sxWireAmpacityOld]);
          ampacityToSizingOption.Remove(sxWireAmpacityOld);
        }
      }

      /// <summary>
      /// Replaces sxWireAmpacityOld with sxWireAmpacityNew in all app tables and
      /// panel / circuit / device string fields.  Commits its own transaction.
      /// </summary>
      private void UpdateLinkedWireAmpacityKey(string sxWireAmpacityOld, string sxWireAmpacityNew)
      {
        // Every panel, circuit and branch circuit device is visited, and each one's listed key
        // fields are passed the old and new key, so references follow a renamed ampacity. Without
        // this, those elements would keep a key that no longer exists in the ampacity table.
        var tableStandard = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));

        using (Transaction t = new Transaction(doc, "Updated wire ampacity"))
        {
          t.Start();

          // Update potentially affected panels.
          foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
          {
            DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
            panelInfo.UpdateString("sxWireAmpacityMainBreakerTrip",  sxWireAmpacityOld, sxWireAmpacityNew);
            panelInfo.UpdateString("sxWireAmpacityMainBreakerFrame", sxWireAmpacityOld, sxWireAmpacityNew);
            panelInfo.UpdateString("sxWireAmpacityOCP",              sxWireAmpacityOld, sxWireAmpacityNew);
            panelInfo.UpdateString("sxWireAmpacityFrame",            sxWireAmpacityOld, sxWireAmpacityNew);
            panelInfo.UpdateString("sxWireAmpacityConductor",        sxWireAmpacityOld, sxWireAmpacityNew);
            panelInfo.UpdateString("sxWireAmpacityOCP2",             sxWireAmpacityOld, sxWireAmpacityNew);
            panelInfo.UpdateString("sxWireAmpacityFrame2",           sxWireAmpacityOld, sxWireAmpacityNew);
            panelInfo.UpdateString("sxWireAmpacityConductor2",       sxWireAmpacityOld, sxWireAmpacityNew);
            panelInfo.SaveDuringTransaction();
          }

          // Update potentially affected circuits.
          foreach (var element in Circuit.FindAllCircuits(doc))
          {
            ElectricalSystem circuit = element as ElectricalSystem;

            DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
            circuitInfo.UpdateString("sxWireAmpacityBreaker",      sxWireAmpacityOld, sxWireAmpacityNew);
            circuitInfo.UpdateString("sxWireAmpacityConductor",    sxWireAmpacityOld, sxWireAmpacityNew);
            circuitInfo.UpdateString("sxWireAmpacityBreakerFrame", sxWireAmpacityOld, sxWireAmpacityNew);
            circuitInfo.SaveDuringTransaction();
          }

          // Update potentially affected branch circuit devices.
          foreach (FamilyInstance device in BranchCircuitDevice.FindAllDevices(doc))
          {
            DMElementInfo deviceInfo = ElementInfo.GetFamilyInstanceInfo(device);
            deviceInfo.UpdateString(InstanceFields.sxBreakerSize, sxWireAmpacityOld, sxWireAmpacityNew);
            deviceInfo.UpdateString(InstanceFields.sxWireSize,    sxWireAmpacityOld, sxWireAmpacityNew);
            deviceInfo.SaveDuringTransaction();
          }

          // Updates the key in the standard records of every option, not just the selected one, so
          // LoadStandards can still match those records to the row.
          tableStandard.UpdateStringIndex("sxWireAmpacity", sxWireAmpacityOld, sxWireAmpacityNew);
          tableStandard.SaveDuringTransaction();
          t.Commit();
        }
      }

      /// <summary>
      /// Writes one standard flag for the row under the selected option. If the row has no standard
      /// record for that option, it returns without saving and without changing the row. Any value
      /// of which other than BranchCircuit or Equipment is treated as feeder. Setting a flag true
      /// clears the same flag on every other row in the same ampacity group, both in the UI and in
      /// the table; setting it false touches only this row.
      /// </summary>
      internal void CommitStandard(WireAmpacityRow row, WireAmpacityStandard which, bool bStandard)
      {
        if (!ampacityToSizingOption.TryGetValue(row.SxWireAmpacity, out int ixOption)) return;

        string fieldName, transactionName;
        if (which == WireAmpacityStandard.BranchCircuit)
        {
          fieldName = "bStandardBranchCircuit";
          transactionName = "Changed standard branch circuit of " + row.RowLabel;
        }
        else if (which == WireAmpacityStandard.Equipment)
        {
          fieldName = "bStandardEquipment";
          transactionName = "Changed standard equipment circuit of " + row.RowLabel;
        }
        else
        {
          fieldName = "bStandardFeeder";
          transactionName = "Changed standard feeder of " + row.RowLabel;
        }

        var tableStandard = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));
        using (Transaction t = new Transaction(doc, transactionName))
        {
          t.Start();
          tableStandard.SetField(fieldName, ixOption, bStandard);

          if (bStandard)
          {
            // Clear the standard flag from any other row that shares this ampacity.
            int iAmpacity = row.wire.iAmpacity;
            foreach (var r in WireAmpacityItemsSource)
            {
              if (r == row || r.wire.iAmpacity != iAmpacity) continue;

              r.ClearStandard(which);

              // A sibling with no record for the selected option is cleared in the UI only.
              if (ampacityToSizingOption.TryGetValue(r.SxWireAmpacity, out int ixSibling))
              {
                tableStandard.SetField(fieldName, ixSibling, false);
              }
            }
          }

          tableStandard.SaveDuringTransaction();
          t.Commit();
        }
      }

      // Saves a single field on the current wire ampacity record.
      // One place for the DMTable/SaveDuringTransaction/Commit boilerplate.
      internal void SaveWireAmpacityField(string sTransactionName, Action<DMTable> apply)
      {
        // The table is opened when the call is made, so the apply callback sees the currently
        // stored values.
        var table = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));
        using (Transaction t = new Transaction(doc))
        {
          t.SetName(sTransactionName);
          t.Start();
          // The callback runs inside the started transaction and before the save, so any fields it
          // sets are persisted and committed together.
          apply(table);
          table.SaveDuringTransaction();
          t.Commit();
        }
      }

      /// <summary>
      /// Inserts a new wire ampacity row after the last row with the selected row's ampacity,
      /// at the position required to keep the collection sorted by ampacity.
      /// If ampacity is higher than currently existing values, add to the end; otherwise
      /// insert directly after the last associated value.
      /// </summary>
      void NewWireAmpacity()
      {
        // Inserts a new ampacity row after the selected row's group. Its values are copied from
        // the selected row, with a unique description. It gets a standard record for every sizing
        // option, with all flags false, and both tables are saved in one transaction. Nothing
        // happens without a selection.
        WireAmpacityRow row = WireAmpacitySelectedItem;
        if (row == null) return;

        int ixSelected = WireAmpacityItemsSource.IndexOf(row);
        int iAmpacity = row.wire.iAmpacity;

        // The search starts at the selection. Example: with rows 10, 15, 15, 20 and the 15 at
        // index 1 selected, the first larger value is the 20 at index 3, so the new row goes in at
        // 3.
        int ixInsert = WireAmpacityItemsSource.Count;
        // Finds the first row with a larger ampacity after the selection. If there is none,
        // insertion happens at the end.
        for (int i = ixSelected; i < WireAmpacityItemsSource.Count; i++)
        {
          if (WireAmpacityItemsSource[i].wire.iAmpacity > iAmpacity)
          {
            ixInsert = i;
            break;
          }
        }

        DMTable tableAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));
        DMTable tableOption   = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(doc));
        DMTable tableStandard = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));

        // Duplicate the selected row's parameter values.
        int ixParent = row.wire.ixWireAmpacity;
        // Only keys that have a record for the selected option are in the dictionary, so only
        // those descriptions count when choosing a unique name.
        List<string> existing = ampacityToSizingOption.Keys.ToList();
        List<string> descriptions = GetDescriptionsFromSx(existing, iAmpacity);
        string sDescriptionNew = DMUtil.EnsureUniqueName("New Ampacity", descriptions, 1);
        var data = new WireAmpacity();
        data.doc = doc;
        // The next free iSortOrder key is used as the record index. The sort order value itself is
        // one more than the largest sort order in the same ampacity group.
        data.ixWireAmpacity = tableAmpacity.GetNextIndexInt("iSortOrder");
        // Ampacity, wire ampacity and temperature rating come from the row's in-memory wire; the
        // remaining values are read from the stored record of the selected row.
        data.iAmpacity = iAmpacity;
        data.iWireAmpacity = row.wire.iWireAmpacity;
        data.iTempRating = row.wire.iTempRating;
        // The group always contains the selected row, so Max has at least one element. Example:
        // stored sort orders 0 and 1 give 2.
        data.iSortOrder = WireAmpacityItemsSource.Where(r => r.wire.iAmpacity == iAmpacity)
          .Max(r => tableAmpacity.GetFieldInt("iSortOrder", r.wire.ixWireAmpacity)) + 1;
        data.sxWireSize = tableAmpacity.GetFieldString("sxWireSize", ixParent);
        data.sxWireSizeSvcGround = tableAmpacity.GetFieldString("sxWireSizeSvcGround", ixParent);
        data.sxWireSizeEquGround = tableAmpacity.GetFieldString("sxWireSizeEquGround", ixParent);
        data.iParallelRuns = tableAmpacity.GetFieldInt("iParallelRuns", ixParent);
        data.sxConduitSizeGroup = tableAmpacity.GetFieldString("sxConduitSizeGroup", ixParent);
        data.sDescription = sDescriptionNew;
        data.dX = tableAmpacity.GetFieldDouble("dX", ixParent);
        data.dR = tableAmpacity.GetFieldDouble("dR", ixParent);

        // Add the new row to the data table (DMI_WIRE_AMPACITY).
        tableAmpacity.SetField("sxWireAmpacity",   data.sxWireAmpacity(),  data.ixWireAmpacity);
        // Unlike the key field above, which is keyed by the key string and holds the index, these
        // fields are keyed by the new record index.
        tableAmpacity.SetField("iAmpacity",        data.ixWireAmpacity,  data.iAmpacity);
        tableAmpacity.SetField("iWireAmpacity",    data.ixWireAmpacity,  data.iWireAmpacity);
        tableAmpacity.SetField("iTempRating",      data.ixWireAmpacity,  data.iTempRating);
        tableAmpacity.SetField("iSortOrder",       data.ixWireAmpacity,  data.iSortOrder);
        tableAmpacity.SetField("sxWireSize",       data.ixWireAmpacity,  data.sxWireSize);
        tableAmpacity.SetField("sxWireSizeSvcGround", data.ixWireAmpacity,  data.sxWireSizeSvcGround);
        tableAmpacity.SetField("sxWireSizeEquGround", data.ixWireAmpacity,  data.sxWireSizeEquGround);
        tableAmpacity.SetField("iParallelRuns",    data.ixWireAmpacity,  data.iParallelRuns);
        tableAmpacity.SetField("sxConduitSizeGroup", data.ixWireAmpacity,  data.sxConduitSizeGroup);
        tableAmpacity.SetField("sDescription",     data.ixWireAmpacity,  data.sDescription);
        tableAmpacity.SetField("dX",               data.ixWireAmpacity,  data.dX);
        tableAmpacity.SetField("dR",               data.ixWireAmpacity,  data.dR);

        // Add new rows in the sizing option standard domain table (DST_WIRE_SIZING_OPTION).
        int ixStandard = tableStandard.GetNextIndexInt("ixWireSizingOption");
        // The index is incremented locally for each option, giving consecutive record indexes.
        // ixOptionActive remembers which record belongs to the selected option, so the in-memory
        // lookup can be updated after the save.
        int ixOptionActive = -1;
        int ixOptionSelected = SizingOptionSelectedItem != null ? SizingOptionSelectedItem.Ix : -1;

        var mapOptions = tableOption.GetMapString("sName");
        foreach (KeyValuePair<int, string> p in mapOptions)
        {
          tableStandard.SetField("ixWireSizingOption", ixStandard, p.Key);
          tableStandard.SetField("sxWireAmpacity", ixStandard, data.sxWireAmpacity());
          tableStandard.SetField("bStandardBranchCircuit", ixStandard, false);
          tableStandard.SetField("bStandardEquipment", ixStandard, false);
          tableStandard.SetField("bStandardFeeder", ixStandard, false);

          if (p.Key == ixOptionSelected)
          {
            ixOptionActive = ixStandard;
          }
          ixStandard++;
        }

        // Create new row in UI.
        row = new WireAmpacityRow(data, this);
        // The row is constructed first so its RowLabel can name the transaction.
        using (Transaction t = new Transaction(doc, "Created new " + row.RowLabel))
        {
          t.Start();
          tableAmpacity.SaveDuringTransaction();
          tableStandard.SaveDuringTransaction();
          t.Commit();
        }

        // Only the selected option's record goes into the dictionary, matching what LoadStandards
        // would build.
        if (ixOptionActive >= 0)
        {
          ampacityToSizingOption[data.sxWireAmpacity()] = ixOptionActive;
        }

        if (ixInsert > WireAmpacityItemsSource.Count)
        {
          ixInsert = WireAmpacityItemsSource.Count;
        }

        // The colours are recomputed after the insert because the new row joins an existing group.
        WireAmpacityItemsSource.Insert(ixInsert, row);
        ApplyRowColors();

        WireAmpacitySelectedItem = row;

        if (EditRowRequested != null)
        {
          EditRowRequested(row);
        }
      }

      /// <summary>
      /// Keeps only the keys that are exactly the ampacity number or start with it followed by a
      /// space, and returns the text after the first space, or the whole key when there is no
      /// space. Example: for 20, the keys "20", "20 Copper" and "200 A" give "20" and "Copper",
      /// while "200 A" is excluded.
      /// </summary>
      private static List<string> GetDescriptionsFromSx(List<string> sxList, int iAmpacity)
      {
        string ampacityString = iAmpacity.ToString();
        List<string> sxSubset = sxList.Where(s => s == ampacityString || s.StartsWith(ampacityString + " ")).ToList();

        List<string> descriptions = new List<string>();
        foreach (string sx in sxSubset)
        {
          int ix = sx.IndexOf(' ');
          string description = ix == -1 ? sx : sx.Substring(ix + 1);
          if (!descriptions.Contains(description))
            descriptions.Add(description);
        }

        return descriptions;
      }

      /// <summary>
      /// Refuses to delete the last row, or a row whose key is still used by any panel, circuit or
      /// device field; the first match found aborts with a message. Otherwise it removes all of the
      /// record's fields and every standard record carrying its key, across all options, in one
      /// transaction, and then updates the dictionary, the rows, the colours and the selection.
      /// </summary>
      void DeleteWireAmpacity()
      {
        if (WireAmpacityItemsSource.Count == 1)
        {
          DMUtil.MessageBox("Cannot delete the last wire ampacity.");
          return;
        }

        WireAmpacityRow row = WireAmpacitySelectedItem;
        if (row == null) return;

        // The position is captured before removal so the selection can stay close to it.
        int ixSelected = WireAmpacityItemsSource.IndexOf(row);
        int ixWireAmpacity = row.wire.ixWireAmpacity;
        // The key, not the record index, is what other elements and the standard table refer to,
        // so the usage checks and the standard cleanup match on it.
        string sxWireAmpacity = row.SxWireAmpacity;
        int iAmpacity = row.wire.iAmpacity;

        // Cannot delete the wire ampacity if this string is used somewhere in the Revit document.
        foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
        {
          DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
          if (
            panelInfo.GetString("sxWireAmpacityConductor") == sxWireAmpacity ||
            panelInfo.GetString("sxWireAmpacityConductor2") == sxWireAmpacity ||
            panelInfo.GetString("sxWireAmpacityOCP") == sxWireAmpacity ||
            panelInfo.GetString("sxWireAmpacityOCP2") == sxWireAmpacity ||
            panelInfo.GetString("sxWireAmpacityFrame") == sxWireAmpacity ||
            panelInfo.GetString("sxWireAmpacityFrame2") == sxWireAmpacity ||
            panelInfo.GetString("sxWireAmpacityMainBreakerTrip") == sxWireAmpacity ||
            panelInfo.GetString("sxWireAmpacityMainBreakerFrame") == sxWireAmpacity)
          {
            DMUtil.MessageBox("Wire ampacity is currently in use. It cannot be deleted.");
            return;
          }
        }

        foreach (var element in Circuit.FindAllCircuits(doc))
        {
          ElectricalSystem circuit = element as ElectricalSystem;

          DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
          if (
            circuitInfo.GetString("sxWireAmpacityBreaker") == sxWireAmpacity ||
            circuitInfo.GetString("sxWireAmpacityConductor") == sxWireAmpacity ||
            circuitInfo.GetString("sxWireAmpacityBreakerFrame") == sxWireAmpacity)
          {
            DMUtil.MessageBox("Wire ampacity is currently in use. It cannot be deleted.");
            return;
          }
        }

        foreach (FamilyInstance device in BranchCircuitDevice.FindAllDevices(doc))
        {
          DMElementInfo deviceInfo = ElementInfo.GetFamilyInstanceInfo(device);
          if (deviceInfo.GetString(InstanceFields.sxBreakerSize) == sxWireAmpacity ||
              deviceInfo.GetString(InstanceFields.sxWireSize) == sxWireAmpacity)
          {
            DMUtil.MessageBox("Wire ampacity is currently in use. It cannot be deleted.");
            return;
          }
        }

        // Delete the wire ampacity.
        string sLabel = row.RowLabel;
        var tableAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));
        var tableStandard = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));

        // Remove the wire ampacity from DMI_WIRE_AMPACITY table.
        tableAmpacity.RemoveFieldSx("sxWireAmpacity", sxWireAmpacity);
        tableAmpacity.RemoveFieldInt("iAmpacity", ixWireAmpacity);
        tableAmpacity.RemoveFieldInt("iWireAmpacity", ixWireAmpacity);
        tableAmpacity.RemoveFieldInt("iTempRating", ixWireAmpacity);
        tableAmpacity.RemoveFieldInt("iSortOrder", ixWireAmpacity);
        tableAmpacity.RemoveFieldString("sxWireSize", ixWireAmpacity);
        tableAmpacity.RemoveFieldString("sxWireSizeSvcGround", ixWireAmpacity);
        tableAmpacity.RemoveFieldString("sxWireSizeEquGround", ixWireAmpacity);
        tableAmpacity.RemoveFieldInt("iParallelRuns", ixWireAmpacity);
        tableAmpacity.RemoveFieldString("sxConduitSizeGroup", ixWireAmpacity);
        tableAmpacity.RemoveFieldString("sDescription", ixWireAmpacity);
        tableAmpacity.RemoveFieldDouble("dX", ixWireAmpacity);
        tableAmpacity.RemoveFieldDouble("dR", ixWireAmpacity);

        // Remove all associated rows from standard wire ampacity domain table (DST_SIZING_OPTION_STANDARD).
        var mapStandard = tableStandard.GetMapString("sxWireAmpacity");
        // Standard records are matched by key string, which removes this ampacity's record from
        // every sizing option.
        foreach (var p in mapStandard)
        {
          if (p.Value != sxWireAmpacity) continue;

          tableStandard.RemoveFieldInt("ixWireSizingOption", p.Key);
          tableStandard.RemoveFieldString("sxWireAmpacity", p.Key);
          tableStandard.RemoveFieldBool("bStandardBranchCircuit", p.Key);
          tableStandard.RemoveFieldBool("bStandardEquipment", p.Key);
          tableStandard.RemoveFieldBool("bStandardFeeder", p.Key);
        }

        using (Transaction t = new Transaction(doc, "Deleted " + sLabel))
        {
          t.Start();
          tableAmpacity.SaveDuringTransaction();
          tableStandard.SaveDuringTransaction();
          t.Commit();
        }

        // Remove row from UI.
        ampacityToSizingOption.Remove(sxWireAmpacity);
        // The row is removed only after the commit, so the UI shows it until the data is gone.
        WireAmpacityItemsSource.Remove(row);
        ApplyRowColors();

        // Select the next row, if there is one.
        int ixSelect = ixSelected;
        // Keeps the selection at the same index (the next row) unless that is past the end, or
        // unless it belongs to another group while the row before it is still in the deleted row's
        // group. Example: deleting the second 15 from [10, 15, 15, 20] leaves [10, 15, 20], and
        // index 2 holds a 20, so the remaining 15 is selected.
        if (ixSelect >= WireAmpacityItemsSource.Count ||
            (ixSelect > 0 && WireAmpacityItemsSource[ixSelect].wire.iAmpacity != iAmpacity &&
              WireAmpacityItemsSource[ixSelect - 1].wire.iAmpacity == iAmpacity))
        {
          ixSelect--;
        }

        // Stops the decrement above from going below zero.
        if (ixSelect < 0) ixSelect = 0;

        WireAmpacitySelectedItem = WireAmpacityItemsSource.Count > 0 ? WireAmpacityItemsSource[ixSelect] : null;

        if (EditRowRequested != null && WireAmpacitySelectedItem != null)
        {
          EditRowRequested(WireAmpacitySelectedItem);
        }
      }

      /// <summary>
      /// Swaps the selected row with its neighbour only when both rows have the same ampacity, so a
      /// move never crosses a group boundary or the ends of the list. The two rows exchange their
      /// stored sort orders, and both the table and the row objects are updated.
      /// </summary>
      void MoveRow(bool bUp)
      {
        WireAmpacityRow row = WireAmpacitySelectedItem;
        if (row == null) return;

        int ixCurrent = WireAmpacityItemsSource.IndexOf(row);
        if (ixCurrent < 0 ) return;
        int ixOther = bUp ? (ixCurrent - 1) : (ixCurrent + 1);
        if (ixOther < 0 || ixOther >= WireAmpacityItemsSource.Count) return;

        WireAmpacityRow other = WireAmpacityItemsSource[ixOther];
        if (row.wire.iAmpacity != other.wire.iAmpacity) return;

        // The collection is moved before the table is read; the sort orders are read by record
        // index, so the order of these steps does not change the result.
        WireAmpacityItemsSource.Move(ixCurrent, ixOther);

        DMTable tableAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));
        int ixOrderCurrent = tableAmpacity.GetFieldInt("iSortOrder", row.wire.ixWireAmpacity);
        int ixOrderOther   = tableAmpacity.GetFieldInt("iSortOrder",   other.wire.ixWireAmpacity);

        // Swap their sort order fields and save the table.
        tableAmpacity.SetField("iSortOrder", row.wire.ixWireAmpacity,   ixOrderOther);
        tableAmpacity.SetField("iSortOrder",   other.wire.ixWireAmpacity, ixOrderCurrent);
        row.wire.iSortOrder = ixOrderOther;
        other.wire.iSortOrder = ixOrderCurrent;

        // Saves through the table's own Save with a transaction name rather than an explicit
        // Transaction block, as used elsewhere here.
        tableAmpacity.Save(doc, "Moved " + row.RowLabel);
        // Reassigned so the view sees the same row selected at its new index.
        WireAmpacitySelectedItem = row;

        if (EditRowRequested != null)
        {
          EditRowRequested(row);
        }
      }

      #endregion // Wire Ampacity

      #region Private Helper Methods

      /// <summary>
      /// Returns the stored entity for the schema, or a new empty entity when none is stored, so
      /// LoadStandards and CommitActiveSizingOption can read and write without a separate existence
      /// check.
      /// </summary>
      internal Entity GetEntity(Schema schema)
      {
        Entity entity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
        if (!entity.IsValid())
        {
          entity = new Entity(schema);
        }

        return entity;
      }

      #endregion // Helper Methods
    }
  }
