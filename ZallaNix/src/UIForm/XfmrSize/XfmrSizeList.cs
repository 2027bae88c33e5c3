/*
 * Loads, edits and saves transformer size groups and sizes, which are kept as two tables in the
 * document's data storage. XfmrSizeList wraps each table in a lazily built DMTable addressed by
 * the field names in XfmrSizeField and XfmrSizeGroupField. Setting Doc clears both cached tables
 * and reloads the Groups and Sizes lists from them. The Add, Save and Remove methods write table
 * fields and then save, in their own transaction or through the table. Static helpers build size
 * keys and round kVA-derived current up to a common overcurrent rating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm.XfmrSize
{
  /// <summary>
  /// A size row stores its group's key under the same field name that the group table uses for its
  /// own key.
  /// </summary>
  public static class XfmrSizeField
  {
    public static string fieldSx = "sxXfmrSize";
    public static string fieldSxGroup = XfmrSizeGroupField.fieldSx;
    public static string fieldkVA = "dkVA";
    public static string fieldOcpOne = "iOcpOne";
    public static string fieldOcpThree = "iOcpThree";
  }
  public static class XfmrSizeGroupField
  {
    public static string fieldSx = "sxXfmrSizeGroup";
    public static string fieldVoltage = "sVoltage";
  }
  public class XfmrSizeList
  {
    /// <summary>
    /// Creates a XfmrSizeGroup and a list of XfmrSizes that are 
    /// contained in a Revit Document
    /// </summary>
    public XfmrSizeList(Document doc)
    {
      // Going through the Doc setter rather than _doc triggers the first load.
      Doc = doc;
    }

    #region Properties
    private Document _doc = null;
    public Document Doc
    {
      get { return _doc; }
      // Nulling the cached tables makes the next access rebuild them against the new document
      // before LoadDoc reads them.
      set
      {
        _doc = value;
        _tblXfmrSizeGroup = null;
        _tblXfmrSize = null;
        LoadDoc();
      }
    }
    /// <summary>
    /// InitLists replaces these with new empty lists on every LoadDoc; the editing methods below
    /// change only the tables, not these lists.
    /// </summary>
    public List<XfmrSizeGroupModel> Groups { get; set; }
    public List<XfmrSizeModel> Sizes { get; set; }
    /// <summary>
    /// Shows up to four decimals without trailing zeros, e.g. 37.5 as "37.5" and 75 as "75".
    /// </summary>
    public string DkVAFormat
    {
      get { return "0.####"; }
    }

    private DMTable _tblXfmrSizeGroup = null;
    /// <summary>
    /// Built on first access and cached; stays null while Doc is null.
    /// </summary>
    private DMTable TblXfmrSizeGroup
    {
      get
      {
        if(_tblXfmrSizeGroup == null && Doc != null)
          _tblXfmrSizeGroup = new DMTable(ElectricalSchemas.GetXfmrSizeGroupSchema(), ElementInfo.GetDocumentDataStorage(Doc));

        return _tblXfmrSizeGroup;
      }
      set
      {
        _tblXfmrSizeGroup = value;
      }
    }

    private DMTable _tblXfmrSize = null;
    private DMTable TblXfmrSize
    {
      get
      {
        if(_tblXfmrSize == null && Doc != null)
          _tblXfmrSize = new DMTable(ElectricalSchemas.GetXfmrSizeSchema(), ElementInfo.GetDocumentDataStorage(Doc));

        return _tblXfmrSize;
      }
      set
      {
        _tblXfmrSize = value;
      }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Returns true only when at least one group loads. Sizes with a negative index, an empty key,
    /// or a group key that matches no loaded group are skipped. The lists are reset first, so a
    /// false result leaves Groups empty.
    /// </summary>
    public bool LoadDoc()
    {
      InitLists();

      if(Doc != null)
      {
        IDictionary<string, int> mapGroups = TblXfmrSizeGroup.GetMapIndex(XfmrSizeGroupField.fieldSx);
        // Get and populate XfmrSizeGroup list
        foreach(KeyValuePair<string, int> grp in mapGroups)
        {
          if(grp.Value < 0)
            continue;

          string sxXfmrSizeGroup = grp.Key;
          int ixXfmrSizeGroup = grp.Value;
          XfmrSizeGroupModel groupModel = new XfmrSizeGroupModel()
          {
            SxXfmrSizeGroup = sxXfmrSizeGroup,
            IxXfmrSizeGroup = ixXfmrSizeGroup,
            Voltage = TblXfmrSizeGroup.GetFieldString(XfmrSizeGroupField.fieldVoltage, ixXfmrSizeGroup),
          };
          Groups.Add(groupModel);
        }
        if(Groups.Count > 0)
        {
          // Get and populate XfmrSize list
          mapGroups.Clear();
          mapGroups = TblXfmrSize.GetMapIndex(XfmrSizeField.fieldSx);
          foreach(KeyValuePair<string, int> size in mapGroups)
          {
            string sxXfmrSize = size.Key;
            int ixXfmrSize = size.Value;
            if(ixXfmrSize >= 0 && !string.IsNullOrEmpty(sxXfmrSize))
            {
              string sxXfmrSizeGroup = TblXfmrSize.GetFieldString(XfmrSizeField.fieldSxGroup, ixXfmrSize);
              // A size is attached by matching its stored group key against the loaded groups'
              // keys.
              XfmrSizeGroupModel groupModel = Groups.Where(g => g.SxXfmrSizeGroup == sxXfmrSizeGroup).FirstOrDefault();
              if(groupModel != null)
              {
                XfmrSizeModel size2 = new XfmrSizeModel()
                {
                  IxXfmrSize = ixXfmrSize,
                  SxXfmrSize = sxXfmrSize,
                  XfmrSizeGroup = groupModel,
                  DkVA = TblXfmrSize.GetFieldDouble(XfmrSizeField.fieldkVA, ixXfmrSize),
                  IOcpOne = TblXfmrSize.GetFieldInt(XfmrSizeField.fieldOcpOne, ixXfmrSize),
                  IOcpThree = TblXfmrSize.GetFieldInt(XfmrSizeField.fieldOcpThree, ixXfmrSize),
                };
                Sizes.Add(size2);
              }
            }
          }
          //Sort the lists once we've completed populating them
          Groups.Sort();
          Sizes.Sort();

          return true;
        }
      }
      return false;
    }
    public void InitLists()
    {
      Groups = new List<XfmrSizeGroupModel>();
      Sizes = new List<XfmrSizeModel>();
    }
    /// <summary>
    /// A null or empty argument returns false without a transaction. Groups with an index of 0 or
    /// more have their key and voltage rewritten. Groups with index -1 are added as new groups
    /// keyed by their voltage. The result is true only if the transaction commits.
    /// </summary>
    public bool SaveGroups(IEnumerable<XfmrSizeGroupModel> saveGroups = null)
    {
      bool result = false;
      if(Doc != null)
      {
        if(saveGroups != null && saveGroups.Count() > 0)
        {
          using(var transaction = new Transaction(Doc))
          {
            if(transaction.Start("Saving XfmrSizeGroups.") == TransactionStatus.Started)
            {
              foreach(var g in saveGroups.Where(a => a.IxXfmrSizeGroup >= 0).ToArray())
              {
                TblXfmrSizeGroup.SetField(XfmrSizeGroupField.fieldSx, g.SxXfmrSizeGroup, g.IxXfmrSizeGroup);
                TblXfmrSizeGroup.SetField(XfmrSizeGroupField.fieldVoltage, g.IxXfmrSizeGroup, g.Voltage);
              }
              TblXfmrSizeGroup.TrySaveTransaction(Doc, "Updating XfmrSizeGroups.");

              foreach(var g in saveGroups.Where(a => a.IxXfmrSizeGroup == -1))
              {
                AddGroup(g.Voltage, true);
              }

              result = TransactionStatus.Committed == transaction.Commit();
            }
          }
          TblXfmrSizeGroup.RefreshTable();
        }
      }
      return result;
    }
    public bool SaveGroup(XfmrSizeGroupModel group)
    {
      return SaveGroups(new List<XfmrSizeGroupModel>() { group });
    }
    /// <summary>
    /// Inside an already open transaction (Doc.IsModifiable) the groups are added and saved without
    /// a new transaction, and the method then returns false; true means its own transaction
    /// committed. A null Doc makes the table null and returns false.
    /// </summary>
    public bool AddGroups(IEnumerable<string> voltages)
    {
      bool result = false;
      if(TblXfmrSizeGroup != null && voltages != null && voltages.Count() > 0)
      {
        //We use a transaction if none exist. It's possible we are 
        //receiving transactions from the caller function
        if(!Doc.IsModifiable)
        {
          using(var transaction = new Transaction(Doc))
          {
            if(transaction.Start("Adding XfmrSizeGroups.") == TransactionStatus.Started)
            {
              foreach(var voltage in voltages)
              {
                AddGroup(voltage, false);
              }
              //Save Doc at the end of our transaction
              TblXfmrSizeGroup.SaveDuringTransaction();

              result = TransactionStatus.Committed == transaction.Commit();
            }
          }
        }
        else
        {
          foreach(var voltage in voltages)
          {
            AddGroup(voltage, false);
          }
          TblXfmrSizeGroup.TrySaveTransaction(Doc, "Adding XfmrSizeGroups");
        }
      }
      return result;
    }
    /// <summary>
    /// A new group uses the voltage as both its key and its voltage. An existing key, an empty
    /// voltage, or a negative next index returns false with no change. With doSave false, saving is
    /// left to the caller.
    /// </summary>
    public bool AddGroup(string sVoltage, bool doSave = true)
    {
      if(TblXfmrSizeGroup != null && (!string.IsNullOrEmpty(sVoltage)))
      {
        int ixGroup = -1;
        if(!TblXfmrSizeGroup.KeyStrExists(XfmrSizeGroupField.fieldSx, sVoltage, out ixGroup))
        {
          int ixXfmrSizeGroup = TblXfmrSizeGroup.GetNextIndexSx(XfmrSizeGroupField.fieldSx);
          if(ixXfmrSizeGroup >= 0)
          {
            TblXfmrSizeGroup.SetField(XfmrSizeGroupField.fieldSx, sVoltage, ixXfmrSizeGroup);
            TblXfmrSizeGroup.SetField(XfmrSizeGroupField.fieldVoltage, ixXfmrSizeGroup, sVoltage);
            if(doSave)
            {
              TblXfmrSizeGroup.TrySaveTransaction(Doc, "Adding XfmrSizeGroup '" + sVoltage + "'");
            }
            return true;
          }
        }
      }
      return false;
    }
    /// <summary>
    /// Follows the same two paths as AddGroups, for the size table, with the same return value
    /// rule.
    /// </summary>
    public bool AddSizes(IEnumerable<XfmrSizeModel> sizes)
    {
      bool result = false;
      if(TblXfmrSizeGroup != null && sizes != null && sizes.Count() > 0)
      {
        if(!Doc.IsModifiable)
        {
          using(var transaction = new Transaction(Doc))
          {
            if(transaction.Start("Adding XfmrSizes.") == TransactionStatus.Started)
            {
              foreach(var s in sizes)
              {
                AddSize(s, false);
              }

              TblXfmrSize.SaveDuringTransaction();

              result = TransactionStatus.Committed == transaction.Commit();
            }
          }
        }
        else
        {
          foreach(var s in sizes)
          {
            AddSize(s, false);
          }
          TblXfmrSize.TrySaveTransaction(Doc, "Adding XfmrSizes");
        }
      }
      return result;
    }
    public bool AddSize(XfmrSizeModel size, bool doSave = true)
    {
      if(TblXfmrSize != null && size != null)
      {
        // The key is rebuilt from the group key and kVA, overwriting any key the caller set; group
        // "480" with 75 kVA gives "480:75".
        size.SxXfmrSize = size.GetIndexKey();

        int ixSize;
        int ixXfmrSize = TblXfmrSize.GetNextIndexSx(XfmrSizeField.fieldSx);
        // A size whose key already exists is not added, and the method returns false.
        if(!TblXfmrSize.KeyStrExists(XfmrSizeField.fieldSx, size.SxXfmrSize, out ixSize) && ixXfmrSize >= 0)
        {
          TblXfmrSize.SetField(XfmrSizeField.fieldSx, size.SxXfmrSize, ixXfmrSize);
          TblXfmrSize.SetField(XfmrSizeField.fieldSxGroup, ixXfmrSize, size.XfmrSizeGroup.SxXfmrSizeGroup);
          TblXfmrSize.SetField(XfmrSizeField.fieldkVA, ixXfmrSize, size.DkVA);
          TblXfmrSize.SetField(XfmrSizeField.fieldOcpOne, ixXfmrSize, size.IOcpOne);
          TblXfmrSize.SetField(XfmrSizeField.fieldOcpThree, ixXfmrSize, size.IOcpThree);

          if(doSave)
          {
            TblXfmrSize.TrySaveTransaction(Doc, "Adding XfmrSize '" + size.SxXfmrSize + "'");
          }
          return true;
        }
      }
      return false;
    }
    public bool AddSize(string sxGroup, double kVA, int onePhase, int threePhase, bool doSave = true)
    {
      XfmrSizeModel size = new XfmrSizeModel();
      // The default group instance receives only the key; its Voltage stays null.
      size.XfmrSizeGroup.SxXfmrSizeGroup = sxGroup;
      size.DkVA = kVA;
      size.IOcpOne = onePhase;
      size.IOcpThree = threePhase;

      return AddSize(size, doSave);
    }

    /// <summary>
    /// Looks up the group by key, but picks the sizes to remove by matching Voltage in the loaded
    /// Sizes list; the two are the same for groups created by AddGroup. The in-memory lists are not
    /// changed.
    /// </summary>
    public bool RemoveGroup(string voltage, bool removeSizes = true)
    {
      if(TblXfmrSizeGroup != null && !string.IsNullOrEmpty(voltage))
      {
        int ixGroup = -1;
        if(TblXfmrSizeGroup.KeyStrExists(XfmrSizeGroupField.fieldSx, voltage, out ixGroup))
        {
          if(removeSizes && TblXfmrSize != null)
          {
            RemoveSizes(Sizes.Where(a => a.XfmrSizeGroup.Voltage == voltage).ToList());
          }

          TblXfmrSizeGroup.RemoveFieldSx(XfmrSizeGroupField.fieldSx, voltage);
          TblXfmrSizeGroup.RemoveFieldString(XfmrSizeGroupField.fieldVoltage, ixGroup);
          TblXfmrSizeGroup.TrySaveTransaction(Doc, "Removing XfmrSizeGroup '" + voltage + "'");
          return true;
        }
      }
      return false;
    }
    public void RemoveSize(XfmrSizeModel removeSize)
    {
      RemoveSizes(new List<XfmrSizeModel> { removeSize });
    }
    /// <summary>
    /// Sizes whose key is not in the table are skipped. The table is saved once after the loop,
    /// whether or not anything was removed.
    /// </summary>
    public void RemoveSizes(IEnumerable<XfmrSizeModel> removeSizes)
    {
      if(TblXfmrSize != null && removeSizes != null)
      {
        foreach(var size in removeSizes)
        {
          int ixSize;
          if(TblXfmrSize.KeyStrExists(XfmrSizeField.fieldSx, size.SxXfmrSize, out ixSize))
          {
            TblXfmrSize.RemoveFieldSx(XfmrSizeField.fieldSx, size.SxXfmrSize);
            TblXfmrSize.RemoveFieldString(XfmrSizeField.fieldSxGroup, ixSize);
            TblXfmrSize.RemoveFieldDouble(XfmrSizeField.fieldkVA, ixSize);
            TblXfmrSize.RemoveFieldInt(XfmrSizeField.fieldOcpOne, ixSize);
            TblXfmrSize.RemoveFieldInt(XfmrSizeField.fieldOcpThree, ixSize);
          }
        }
        TblXfmrSize.TrySaveTransaction(Doc, "Removing XmfrSizes.");
      }
    }

    /// <summary>
    /// Example: SizeKey("480", 37.5) gives "480:37.5"; kva uses the current culture's number
    /// format.
    /// </summary>
    public static string SizeKey(string voltage, double kva)
    {
      return voltage + ":" + kva.ToString();
    }
    /// <summary>
    /// Returns one more than the largest value across all sequences, ignoring null sequences. The
    /// floor is 0, so no input or only negative values gives 1; {3, 7} and {5} give 8.
    /// </summary>
    public static int NextSizeIndex(params IEnumerable<int>[] usedIndexes)
    {
      int ix = 0;
      foreach(var idx in usedIndexes)
      {
        if(idx == null) continue;
        foreach(var u in idx) { if(u > ix) ix = u; }
      }
      return ix + 1;
    }
    public static readonly List<double> CommonKva = new List<double>()
    {
      3.0,  5.0,  7.5,  10.0, 15.0,   25.0,   30.0,   37.5,
      45.0,   50.0,   75.0,   100.0,  112.5,  150.0,  225.0,
      300.0,  500.0,  750.0,  1000.0, 1500.0, 2000.0, 2500.0,
      3000.0, 5000.0,
    };
    /// <summary>
    /// Each rating is the kVA-derived current times 1.25, rounded up to the next value in
    /// CommonAmps, once for single phase and once for three phase.
    /// </summary>
    public static void GetOcpFromKva(int voltage, double kva, out int ocpOne, out int ocpThree)
    {
      double amps125_1Phase = DMUtil.kvaToAmps(kva, voltage, 0.0, false) * 1.25;
      double amps125_3Phase = DMUtil.kvaToAmps(kva, voltage, 0.0, true) * 1.25;

      ocpOne = RoundUpToCommonAmps(amps125_1Phase);
      ocpThree = RoundUpToCommonAmps(amps125_3Phase);
    }
    /// <summary>
    /// Must stay in ascending order, because RoundUpToCommonAmps takes the first entry that is
    /// large enough.
    /// </summary>
    public static readonly List<int> CommonAmps = new List<int>()
    {
      15, 20, 25, 30, 35, 40, 45,
      50, 60, 70, 80, 90, 100, 110,
      125, 150, 175, 200, 225, 250,
      300, 350, 400, 450, 500, 600,
      700, 800, 1000, 1200, 1600,
      2000, 2500, 3000, 4000, 5000, 6000,
    };
    /// <summary>
    /// The 0.00001 tolerance lets a value a rounding error above a rating map to it, so 100.000005
    /// gives 100. When nothing is large enough, Find returns 0 and the largest rating is used, so
    /// 6500 gives 6000.
    /// </summary>
    private static int RoundUpToCommonAmps(double amps125)
    {
      int retAmps = CommonAmps.Find((int x) => { return (x + 0.00001) >= amps125; });
      return (retAmps > 0) ? retAmps : CommonAmps[CommonAmps.Count - 1];
    }
    #endregion

    /// <summary>
    /// Phase 3 selects sizes with a three-phase rating above zero; any other phase uses the
    /// single-phase rating. The query is lazy over the list Sizes held at the call, so later
    /// additions to that list appear when it is enumerated.
    /// </summary>
    public IEnumerable<string> GetStrkVAList(string voltage, int phase)
    {
      if(Sizes != null)
      {
        if(phase == 3)
        { return Sizes.Where(size => (size.XfmrSizeGroup.Voltage == voltage && size.IOcpThree > 0)).Select(size => size.DkVA.ToString(DkVAFormat)); }
        else
        { return Sizes.Where(size => (size.XfmrSizeGroup.Voltage == voltage && size.IOcpOne > 0)).Select(size => size.DkVA.ToString(DkVAFormat)); }
      }
      else
        return null;
    }
  }
  /// <summary>
  /// Equality, hashing and ordering use Voltage only, so Voltage must be non-null on the compared
  /// objects. Instances of a derived type never equal this type.
  /// </summary>
  public class XfmrSizeGroupModel : IComparable<XfmrSizeGroupModel>
  {
    public XfmrSizeGroupModel()
    {
    }
    public XfmrSizeGroupModel(string sx, int ix, string voltage)
    {
      SxXfmrSizeGroup = sx;
      IxXfmrSizeGroup = ix;
      Voltage = voltage;
    }

    public string SxXfmrSizeGroup { get; set; }
    public int IxXfmrSizeGroup { get; set; }
    public string Voltage { get; set; }

    #region Equality/Comparable overrides
    public override string ToString()
    {
      return Voltage;
    }
    public override bool Equals(object obj)
    {
      if(obj == null || (!this.GetType().Equals(obj.GetType())))
        return false;

      XfmrSizeGroupModel other = (XfmrSizeGroupModel)obj;
      return other.Voltage.Equals(Voltage);
    }
    public override int GetHashCode()
    {
      return Voltage.GetHashCode();
    }
    /// <summary>
    /// A null other sorts first. Voltages compare as culture-aware text, so "1200" sorts before
    /// "208".
    /// </summary>
    public int CompareTo(XfmrSizeGroupModel other)
    {
      if(other == null)
        return 1;

      return Voltage.CompareTo(other.Voltage);
    }
    #endregion
  }
  /// <summary>
  /// There is no Equals override, so instances compare by reference; RemoveSizes finds rows by key
  /// instead.
  /// </summary>
  public class XfmrSizeModel : IComparable<XfmrSizeModel>
  {
    public XfmrSizeModel()
    {
    }
    public XfmrSizeModel(int ixSize, double dkVA, int iOcpOne, int iOcpThree, XfmrSizeGroupModel group)
    {
      IxXfmrSize = ixSize;
      DkVA = dkVA;
      IOcpOne = iOcpOne;
      IOcpThree = iOcpThree;
      XfmrSizeGroup = group;
    }

    public XfmrSizeGroupModel XfmrSizeGroup { get; set; } = new XfmrSizeGroupModel();
    public string SxXfmrSize { get; set; }
    public int IxXfmrSize { get; set; }
    public double DkVA { get; set; }
    public int IOcpOne { get; set; }
    public int IOcpThree { get; set; }

    /// <summary>
    /// Always shows at least one decimal: 75 gives "75.0" and 37.5 gives "37.5".
    /// </summary>
    public string GetkVA()
    {
      return DkVA.ToString(".0###########");
    }
    /// <summary>
    /// Built from the group's key, not its Voltage.
    /// </summary>
    public string GetIndexKey()
    {
      return XfmrSizeList.SizeKey(XfmrSizeGroup.SxXfmrSizeGroup, DkVA);
    }
    #region Equality/Comparable overrides
    public override string ToString()
    {
      return GetIndexKey();
    }
    public int CompareTo(XfmrSizeModel other)
    {
      if(other == null)
        return 1;

      return DkVA.CompareTo(other.DkVA);
    }
    #endregion
  }
}
