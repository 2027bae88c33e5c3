/*
 * Loads every breaker leaf from the breaker database and filters it by space-separated search
 * terms. It sorts the matches naturally by Description and confirms a selection against the
 * desired trip, voltage and poles. The constructor takes the valid-leaf list and the desired
 * ratings from an optional curve model, loads all leaves, and runs the first search right away.
 * After that, each SearchText change restarts a 500 ms debounce before searching again. OkClick
 * accepts a leaf already marked valid; otherwise it looks up the leaf's amp, voltage and pole
 * limits and either accepts it or reports the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZallaNix.UIForm {
  /// <summary>
  /// Lookup engineering data related to breaker curve 
  /// </summary>
  public class BreakerCurveSearchViewModel : ViewModelBase {
    #region Fields
    public Electrical.DmBreakerDbHelper DmBreakerDb { get; set; }

    public List<BreakerLeafModel> AllBreakerLeafList { get; set; }

    /// <summary>
    /// Raised by ClearSearch; the view subscribes to move keyboard focus back to the search box.
    /// </summary>
    public event Action RequestFocusOnSearchBox;

    /// <summary>
    /// Desired trip, voltage and poles from the curve model. They stay 0 when no curve model is
    /// given, and OkClick compares selected breakers against these values.
    /// </summary>
    private int _trip;
    private int _voltage;
    private int _poles;

    private bool? _dialogResult = null;
    public bool? DialogResult {
      get { return _dialogResult; }
      set {
        _dialogResult = value;
        RaisePropertyChanged("DialogResult");
      }
    }

    private BreakerLeafModel _selectedBreaker = null;
    public BreakerLeafModel SelectedBreaker {
      get { return _selectedBreaker; }
      set {
        _selectedBreaker = value;
        RaisePropertyChanged("SelectedBreaker");
      }
    }

    /// <summary>
    /// Computed, not stored. The SearchText setter raises its change notification, so bindings
    /// update whenever the text changes.
    /// </summary>
    public Visibility SearchBlockVisibility =>
      string.IsNullOrEmpty(SearchText) ?
        Visibility.Visible :
        Visibility.Collapsed;

    private string _searchText = "";
    public string SearchText {
      get { return _searchText; }
      set {
        _searchText = value;
        RaisePropertyChanged("SearchText");
        RaisePropertyChanged("SearchBlockVisibility");
        // The search does not run here. Each change only restarts the debounce timer, so a fast
        // burst of typing leads to one search.
        DebounceSearch();
      }
    }

    /// <summary>
    /// Replaced on every debounce, so only the newest pending delay can still complete.
    /// </summary>
    private CancellationTokenSource _debounceCts = new CancellationTokenSource();

    /// <summary>
    /// Null when no curve model is given. In that case LoadBreakers marks no leaf as IsValidSize,
    /// and every OK goes through the limit lookup.
    /// </summary>
    private List<SelectBreakerCurveModel.BreakerLeaf> _validLeafList; // collection for breakers that matchs the requirements by electrical eng.

    /// <summary>
    /// Keyed by the starting group index passed to GetManufacturerFromGroup. Leaves that share a
    /// group reuse one walk up the hierarchy.
    /// </summary>
    private Dictionary<int, ManufacturerModel> _manufacturerCache = new Dictionary<int, ManufacturerModel>(); // for quicker manufactures lookups

    private ObservableCollection<BreakerLeafModel> _searchResults = new ObservableCollection<BreakerLeafModel>();
    public ObservableCollection<BreakerLeafModel> SearchResults {
      get { return _searchResults; }
      set {
        _searchResults = value;
        RaisePropertyChanged("SearchResults");
      }
    }
    #endregion

    #region Commands
    private ICommand _cmdClear;
    public ICommand CmdClear {
      get {
        if (_cmdClear == null) {
          _cmdClear = new RelayCommand(
            (p) => ClearSearch(),
            (b) => CanClearSearch());
        }
        return _cmdClear;
      }
    }

    private ICommand _cmdOK;
    public ICommand CmdOK {
      get {
        if (_cmdOK == null) {
          _cmdOK = new RelayCommand(
            (p) => OkClick());
        }
        return _cmdOK;
      }
    }
    #endregion

    /// <summary>
    /// The curve fields are copied before LoadBreakers, because LoadBreakers reads _validLeafList
    /// to flag valid sizes. The first search runs directly, not debounced, so results appear at
    /// once; it is skipped when no leaves were loaded.
    /// </summary>
    public BreakerCurveSearchViewModel(Electrical.DmBreakerDbHelper dmBreakerDb, SelectBreakerCurveModel curveModel = null) {
      if (curveModel != null) {
        _validLeafList = curveModel.BreakerLeafList;
        _trip = curveModel.Trip;
        _voltage = curveModel.Voltage;
        _poles = curveModel.Poles;
      }

      DmBreakerDb = dmBreakerDb;
      if (LoadBreakers()) {
        PerformSearch();
      }
    }

    #region Methods
    /// <summary>
    /// Does nothing without a selection. Checks run in order (amp range, then poles, then minimum
    /// voltage, then maximum voltage), and only the first failure is reported. If all four pass,
    /// the leaf is marked valid so the next OK accepts it at once.
    /// </summary>
    public void OkClick() {
      if (SelectedBreaker != null) {
        if (SelectedBreaker.IsValidSize) {
          DialogResult = true;
        } else {
          string message = "The selected breaker is not a valid size for the selected trip and voltage.";
          // If the limit lookup fails, the generic message set above is shown.
          if (LoadMinMaxValues(SelectedBreaker)) {
            if (_trip < SelectedBreaker.MinAmps
              || _trip > SelectedBreaker.MaxAmps) {
              // Equal limits mean a single fixed rating, so only one value is shown, e.g.
              // "Available Rating: 20A" rather than "20A - 20A".
              if (SelectedBreaker.MinAmps == SelectedBreaker.MaxAmps) {
                message = string.Format("Rating does not match.\n\n    Desired Rating: {0}A\n    Available Rating: {1}A",
                  _trip, SelectedBreaker.MinAmps);
              } else {
                message = string.Format("Rating does not match.\n\n    Desired Rating: {0}A\n    Available Rating: {1}A - {2}A",
                  _trip, SelectedBreaker.MinAmps, SelectedBreaker.MaxAmps);
              }
            } else if ((Convert.ToInt32(Math.Pow(2, _poles)) & SelectedBreaker.PolesBits) == 0) {
              // The desired pole count is tested as bit 2^poles of PolesBits. For example, with
              // _poles 2 the mask is 4, and PolesBits 10 (binary 1010) fails the test and lists
              // "1/3". Only bits for 1, 2 and 3 poles are listed.
              string polesString = "";
              if ((Convert.ToInt32(Math.Pow(2, 1)) & SelectedBreaker.PolesBits) != 0) {
                polesString = "1";
              }
              if ((Convert.ToInt32(Math.Pow(2, 2)) & SelectedBreaker.PolesBits) != 0) {
                if (polesString != "") {
                  polesString += "/";
                }
                polesString += "2";
              }
              if ((Convert.ToInt32(Math.Pow(2, 3)) & SelectedBreaker.PolesBits) != 0) {
                if (polesString != "") {
                  polesString += "/";
                }
                polesString += "3";
              }
              message = string.Format("Poles do not match.\n\n    Desired Poles: {0}\n    Available Poles: {1}",
                _poles, polesString);
            } else if (_voltage < SelectedBreaker.MinVoltage) {
              message = string.Format("Voltage does not match.\n\n    Desired Voltage: {0}V\n    Minimum Voltage: {1}V",
                _voltage, SelectedBreaker.MinVoltage);
            } else if (_voltage > SelectedBreaker.MaxVoltage) {
              message = string.Format("Voltage does not match.\n\n    Desired Voltage: {0}V\n    Maximum Voltage: {1}V",
                _voltage, SelectedBreaker.MaxVoltage);
            } else {
              // Marking the leaf valid caches the result, so later OK clicks on it skip the
              // database lookups.
              SelectedBreaker.IsValidSize = true;
              DialogResult = true;
              return;
            }
          }

          // Reached when any check fails or when the limit lookup returns false.
          DMUtil.MessageBox(message);
        }
      }
    }

    /// <summary>
    /// Setting SearchText to empty also starts the debounce, which brings back the full list.
    /// </summary>
    private void ClearSearch() {
      SearchText = "";
      RequestFocusOnSearchBox?.Invoke();
    }

    private bool CanClearSearch() {
      return !string.IsNullOrEmpty(SearchText);
    }

    /// <summary>
    /// Gets a list of breakers. Note that even if breakers has been found, it may
    /// not be a valid breaker for the selected criteria. The valid criteria are determined
    /// by the Electrical Engineer.
    /// </summary>
    /// <returns>false if no breaker was found; true otherwise</returns>
    public bool LoadBreakers() {
      // Every exception is swallowed and reported as false, so a failed load just means no initial
      // search. AllBreakerLeafList is rebuilt from scratch on each call.
      try {
        AllBreakerLeafList = new List<BreakerLeafModel>();
        if (DmBreakerDb == null) {
          // A helper is created only when the caller supplied none; otherwise the given connection
          // is reused.
          DmBreakerDb = new Electrical.DmBreakerDbHelper(true);
        }

        if (DmBreakerDb.IsConnected) {
          object response;
          if (DmBreakerDb.DbBreakers.SQL("select * from tblBreakerLeaf", out response)) {
            var records = response as object[];
            for (int i = 0; i < records.Length; ++i) {
              string aField = records[i].ToString();
              // The response is a flat array where each row starts with a "*NewRecord*" marker
              // followed by alternating entries. The field values read below sit at even offsets 2
              // to 10 from the marker. A marker with fewer than 10 entries after it is skipped, so
              // index i + 10 always exists.
              if (aField == "*NewRecord*" && i + 10 < records.Length) {
                var breakerLeaf = new BreakerLeafModel();

                // These fixed offsets assume the column order returned by "select *"; a change to
                // the table's columns would shift them.
                breakerLeaf.IxBreakerLeaf = Convert.ToInt32(records[i + 2]); // ixBreakerLeaf
                breakerLeaf.IxBreakerGroup = Convert.ToInt32(records[i + 4]); // ixBreakerGroup (manufacturers)
                breakerLeaf.IxBreakerBase = Convert.ToInt32(records[i + 6]); // ixBreakerBase
                breakerLeaf.Name = records[i + 8].ToString(); // sName
                breakerLeaf.DisplayName = records[i + 10].ToString().Replace("\\n", ", "); // sDisplayName

                // A leaf whose group chain cannot be resolved keeps its Manufacturer,
                // IxBreakerGroupManufacturer and GroupDescription unset.
                var manufacturer = GetManufacturerFromGroup(breakerLeaf.IxBreakerGroup);
                if (manufacturer != null) {
                  breakerLeaf.Manufacturer = manufacturer.Name;
                  breakerLeaf.IxBreakerGroupManufacturer = manufacturer.IxBreakerBase;
                  breakerLeaf.GroupDescription = manufacturer.GroupDescription;
                }

                // A leaf counts as a valid size only if its index appears in the curve model's
                // list. All others are checked later by OkClick.
                if (_validLeafList != null) {
                  var validBreaker = _validLeafList.FirstOrDefault(b => b.Index == breakerLeaf.IxBreakerLeaf);
                  if (validBreaker != null) {
                    breakerLeaf.IsValidSize = true;
                  }
                }

                AllBreakerLeafList.Add(breakerLeaf);

                // Skips this row's entries; together with the loop's ++i, scanning resumes just
                // after the display-name value.
                i = i + 10;
              }
            }
          }
        }

        // True only if at least one leaf was parsed, even when the query succeeded.
        return AllBreakerLeafList.Count > 0 ? true : false;
      } catch (Exception) {
        return false;
      }
    }

    private void SortBreakers() {
      if (AllBreakerLeafList == null)
        return;

      using (var comparer = new DMUtil.NaturalComparer()) {
        AllBreakerLeafList.Sort((x, y) =>
          comparer.Compare(x.Description, y.Description));
      }
    }

    private bool LoadMinMaxValues(BreakerLeafModel breakerLeaf) {
      // A positive MaxAmps means the limits were already loaded for this leaf, so the two queries
      // are skipped.
      if (breakerLeaf.MaxAmps > 0) {
        return true;
      }
      // Takes the widest amp and voltage range over all trip rows of the leaf's base, so the
      // checks in OkClick test against that overall range.
      var sql =
        "select min(iMinAmps) as minAmps, max(iMaxAmps) as maxAmps, " +
        "min(iVoltageMin) as minVoltage, max(iVoltageMax) as maxVoltage ";
      sql += "from tblBreakerTrip where ixBreakerBase=" + breakerLeaf.IxBreakerBase.ToString();

      object response;
      if (DmBreakerDb.DbBreakers.SQL(sql, out response)) {
        var record = response as object[];
        // The single result row is read as name/value pairs starting at index 1: index 1 holds a
        // column alias and index 2 its value. Aliases not listed below are ignored.
        for (int i = 1; i < record.Length; i += 2) {
          string field = record[i].ToString();
          var value = record[i + 1];
          switch (field) {
          case "minAmps":
            breakerLeaf.MinAmps = ParseNullableObject(value);
            break;
          case "maxAmps":
            breakerLeaf.MaxAmps = ParseNullableObject(value);
            break;
          case "minVoltage":
            breakerLeaf.MinVoltage = ParseNullableObject(value);
            break;
          case "maxVoltage":
            breakerLeaf.MaxVoltage = ParseNullableObject(value);
            break;
          }
        }

        // Get poles allowed
        breakerLeaf.PolesBits = 30;
        // PolesBits keeps the default of 30 (binary 11110, which passes the 2^poles test for 1 to
        // 4 poles) unless this query returns a record. A null or DBNull value becomes 0, so every
        // pole test fails.
        sql = "select iPolesBits from tblBreakerBase where ixBreakerBase=" + breakerLeaf.IxBreakerBase.ToString();
        if (DmBreakerDb.DbBreakers.SQL(sql, out response)) {
          record = response as object[];
          if (record.Length > 0) {
            breakerLeaf.PolesBits = ParseNullableObject(record[0]);
          }
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Maps null and DBNull to 0. In OkClick a 0 limit means, for example, that any positive
    /// voltage exceeds MaxVoltage.
    /// </summary>
    private int ParseNullableObject(object value) {
      if (value == null || value == DBNull.Value) {
        return 0; // default value
      }
      return System.Convert.ToInt32(value);
    }

    /// <summary>
    /// ObservableCollection has no in-place sort, so the items are copied, sorted naturally (so
    /// "20A" comes before "100A"), and added back. Clearing and re-adding raises a change
    /// notification for each item.
    /// </summary>
    private void SortSearchResults() {
      if (SearchResults == null)
        return;

      // Create a temporary list for sorting
      List<BreakerLeafModel> sorted = SearchResults.ToList();

      using (var comparer = new DMUtil.NaturalComparer()) {
        sorted.Sort((x, y) =>
          comparer.Compare(x.Description, y.Description));
      }

      // Update the ObservableCollection with sorted items
      SearchResults.Clear();
      foreach (var item in sorted) {
        SearchResults.Add(item);
      }
    }

    /// <summary>
    /// Walks up the group hierarchy through ixBreakerGroupAbove until a group has no parent, and
    /// that top group becomes the manufacturer. For example, leaf group 7 "Series" under group 3
    /// "Brand" gives IxBreakerBase 3, Name "Brand" and GroupDescription "Brand-&gt;Series".
    /// </summary>
    private ManufacturerModel GetManufacturerFromGroup(int ixBreakerGroup) {
      if (_manufacturerCache.ContainsKey(ixBreakerGroup)) {
        return _manufacturerCache[ixBreakerGroup];
      }

      var manufacturer = new ManufacturerModel();
      var ixCacheBreakerGroup = ixBreakerGroup;

      // InfoBreakerGroup is read only after a successful SeekBreakerGroup for the current index.
      while (ixBreakerGroup > 0 && DmBreakerDb.SeekBreakerGroup(ixBreakerGroup)) {
        var ixBreakerGroupTemp = ixBreakerGroup;
        ixBreakerGroup = DmBreakerDb.InfoBreakerGroup.ixBreakerGroupAbove;
        var name = DmBreakerDb.InfoBreakerGroup.sName;
        // An index of zero or below means no parent, so the current group is the top one. Only
        // this path stores a result in the cache.
        if (ixBreakerGroup <= 0) {
          manufacturer.IxBreakerBase = ixBreakerGroupTemp;
          manufacturer.Name = name;
          manufacturer.GroupDescription = name + "->" + manufacturer.GroupDescription;
          _manufacturerCache[ixCacheBreakerGroup] = manufacturer;

          return manufacturer;
        }

        // Names are prepended, so the description reads from the top group down to the starting
        // group.
        if (string.IsNullOrEmpty(manufacturer.GroupDescription)) {
          manufacturer.GroupDescription = name;
        } else {
          manufacturer.GroupDescription = name + "->" + manufacturer.GroupDescription;
        }
      }
      // Reached when the starting index is not positive or a seek fails partway. Null results are
      // not cached, so a later call walks the chain again.
      return null;
    }

    private void PerformSearch() {
      SearchResults.Clear();
      if (!string.IsNullOrEmpty(SearchText)) {
        // Multiple spaces yield no empty terms. A leaf matches only if its Description contains
        // every term, ignoring case, in any order, e.g. "20 sq" matches "SQ ... 20A".
        string[] searchTerms = SearchText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        var results = AllBreakerLeafList.Where(b =>
          searchTerms.All(term =>
            b.Description.IndexOf(term, StringComparison.OrdinalIgnoreCase) > -1))
          .ToList();

        foreach (var item in results) {
          SearchResults.Add(item);
        }
      } else {
        // An empty search shows every loaded leaf.
        foreach (var item in AllBreakerLeafList) {
          SearchResults.Add(item);
        }
      }

      SortSearchResults(); // Sort the search results
    }

    private void DebounceSearch() {
      // Cancelling the previous token ends its pending delay, so only the latest text change
      // starts a search.
      _debounceCts.Cancel();
      _debounceCts = new CancellationTokenSource();
      // The continuation runs even after cancellation, hence the IsCanceled check. It is scheduled
      // on the caller's synchronization context (the UI thread when SearchText is set through
      // binding), so SearchResults changes on that thread.
      Task.Delay(500, _debounceCts.Token).ContinueWith(t => {
        if (!t.IsCanceled) {
          PerformSearch();
        }
      }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    #endregion 
  }
}
