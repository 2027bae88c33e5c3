/*
 * Wraps one row of the tblBreakerInst table behind typed properties and moves it to and from a
 * Jet64Lib.DBConnection. Seek, First and Next select the table with its ixBreakerInst index, fetch
 * a record as a flat array of column-name/value pairs and copy it into the private fields through
 * TransferData. Property setters record which columns changed, and AddNew or Edit then hand only
 * those columns to Update, which appends or replaces the row and reloads the fields from the
 * record the connection returns. Loading a record clears the pending-change flags, so values must
 * be assigned after navigating and before calling AddNew or Edit. Nullable columns carry a
 * separate Nil flag that maps to DBNull on read and to null on write.
 */
namespace ZallaNix
{
  using System;

  public class tblBreakerInst
  {
    /// <summary>
    /// Connection used by every operation; when it is null, navigation returns false, IsEOF returns
    /// true and writes do nothing.
    /// </summary>
    private Jet64Lib.DBConnection database;
  
    /// <summary>
    /// Backing fields for the current row, filled by TransferData and by the property setters.
    /// </summary>
    private int m_ixBreakerInst;
    private int m_ixBreakerInstGroup;
    private string m_sName;
    private string m_sDisplayName;
    private int m_ixBreakerThermalCurve;
    /// <summary>
    /// Nil flags are true when the stored column was DBNull; they start false, so a fresh object
    /// reports every nullable column as non-empty until a record is loaded or a _SetNil method
    /// runs.
    /// </summary>
    private bool m_ixBreakerThermalCurveNil;
    private double m_dMinInstCurrent;
    private bool m_dMinInstCurrentNil;
    private double m_dMaxInstCurrent;
    private bool m_dMaxInstCurrentNil;
    private double m_dMaxInstTime;
    private bool m_dMaxInstTimeNil;
    private double m_dFilletCurrent1;
    private bool m_dFilletCurrent1Nil;
    private double m_dFilletTime1;
    private bool m_dFilletTime1Nil;
    private double m_dFilletCurrent2;
    private bool m_dFilletCurrent2Nil;
    private double m_dFilletTime2;
    private bool m_dFilletTime2Nil;
    private double m_dFilletCurrent3;
    private bool m_dFilletCurrent3Nil;
    private double m_dFilletTime3;
    private bool m_dFilletTime3Nil;
    private double m_dFilletCurrent4;
    private bool m_dFilletCurrent4Nil;
    private double m_dFilletTime4;
    private bool m_dFilletTime4Nil;
    private double m_dEndCurrent;
    private bool m_dEndCurrentNil;
    private double m_dEndTime;
    private bool m_dEndTimeNil;
  
    // helper fields used during update
    private bool m_bAddNew;
    /// <summary>
    /// Mode flags read by Update: AddNew and Edit set exactly one of them, and Update resets both
    /// once it has a non-empty change list.
    /// </summary>
    private bool m_bEdit;
    /// <summary>
    /// Key of the row Edit will replace, captured from m_ixBreakerInst at the moment Edit is
    /// called; clearAllFields resets it to 0.
    /// </summary>
    private int m_ixBreakerInstToEdit;
    /// <summary>
    /// Set flags mark which columns were assigned through a property or _SetNil since the last load
    /// or write; only flagged columns go into the list Update sends.
    /// </summary>
    private bool m_ixBreakerInstSet;
    private bool m_ixBreakerInstGroupSet;
    private bool m_sNameSet;
    private bool m_sDisplayNameSet;
    private bool m_ixBreakerThermalCurveSet;
    private bool m_dMinInstCurrentSet;
    private bool m_dMaxInstCurrentSet;
    private bool m_dMaxInstTimeSet;
    private bool m_dFilletCurrent1Set;
    private bool m_dFilletTime1Set;
    private bool m_dFilletCurrent2Set;
    private bool m_dFilletTime2Set;
    private bool m_dFilletCurrent3Set;
    private bool m_dFilletTime3Set;
    private bool m_dFilletCurrent4Set;
    private bool m_dFilletTime4Set;
    private bool m_dEndCurrentSet;
    private bool m_dEndTimeSet;
    
    /// <summary>
    /// Starts with zero numbers, empty strings and no pending changes; no table is selected until a
    /// navigation or write method runs.
    /// </summary>
    public tblBreakerInst(Jet64Lib.DBConnection _db)
    {
      database = _db;
    
      m_bAddNew = false;
      m_bEdit = false;
      m_ixBreakerInstToEdit = 0;
    
      m_ixBreakerInst = 0;
      m_ixBreakerInstGroup = 0;
      m_sName = "";
      m_sDisplayName = "";
      m_ixBreakerThermalCurve = 0;
      m_dMinInstCurrent = 0;
      m_dMaxInstCurrent = 0;
      m_dMaxInstTime = 0;
      m_dFilletCurrent1 = 0;
      m_dFilletTime1 = 0;
      m_dFilletCurrent2 = 0;
      m_dFilletTime2 = 0;
      m_dFilletCurrent3 = 0;
      m_dFilletTime3 = 0;
      m_dFilletCurrent4 = 0;
      m_dFilletTime4 = 0;
      m_dEndCurrent = 0;
      m_dEndTime = 0;
    
      clearAllFields();
    }
    
    // methods of the new class
    public bool Seek(int index)
    {
  
      // Returns true only when the connection finds a row whose ixBreakerInst equals index; on a
      // miss the fields keep their previous values.
      bool bSuccess = false;
      if (database != null) {
        // Reselects the key index on every call, so an index chosen through SetCurrentIndex does
        // not apply here.
        database.Table("tblBreakerInst", "ixBreakerInst");
        object passedRecord;
        object objectKey;
        // The key is boxed into an object because the connection takes it by reference as object.
        objectKey = index;
        if (database.Seek(ref objectKey, out passedRecord)) {
          // Loading also discards any pending property assignments.
          TransferData(ref passedRecord);
          bSuccess = true;
        }
      }
      return bSuccess;
    }
  
    /// <summary>
    /// Selects the ixBreakerInst index, moves to the top record and loads it; returns false when
    /// Top yields nothing or there is no connection.
    /// </summary>
    public bool First()
    {
  
      bool bSuccess = false;
      if (database != null) {
        database.Table("tblBreakerInst", "ixBreakerInst");
        object passedRecord;
        if (database.Top(out passedRecord)) {
          TransferData(ref passedRecord);
          bSuccess = true;
        }
      }
      return bSuccess;
    }
  
    /// <summary>
    /// Checks IsEOF before skipping, so calling Next once the end is reached returns false without
    /// moving.
    /// </summary>
    public bool Next()
    {
  
      bool bSuccess = false;
      if ((database != null) && (!IsEOF())) {
        database.Table("tblBreakerInst", "ixBreakerInst");
        int nRecordsToSkip;
        object passedRecord;
        // Skips exactly one record forward; a typical loop calls First, reads the properties, then
        // calls Next until it returns false.
        nRecordsToSkip = 1;
        if (database.Skip(nRecordsToSkip, out passedRecord)) {
          TransferData(ref passedRecord);
          bSuccess = true;
        }
      }
      return bSuccess;
    }
  
    /// <summary>
    /// A missing connection counts as end of data, so loops driven by IsEOF stop at once.
    /// </summary>
    public bool IsEOF()
    {
  
      if (database != null) {
        return database.IsEOF();
      }
      return true;
    }
  
    /// <summary>
    /// Closes the tblBreakerInst table by name and keeps the connection reference.
    /// </summary>
    public void Close()
    {
  
      if (database != null) {
        database.CloseTable("tblBreakerInst");
      }
    }
  
    /// <summary>
    /// Seek, First, Next, Delete and AddNew each reselect ixBreakerInst, so the index chosen here
    /// lasts only until one of them runs.
    /// </summary>
    public void SetCurrentIndex(string sIndex)
    {
  
      if (database != null) {
        database.Table("tblBreakerInst", sIndex);
      }
    }
  
    /// <summary>
    /// Writes the assigned columns as a new row and loads the record returned by Append back into
    /// the fields; with nothing assigned, no row is written.
    /// </summary>
    public void AddNew()
    {
  
      m_bAddNew = true;
      m_bEdit = false;
      Update();
    }
  
    /// <summary>
    /// Replaces the row whose key is the current m_ixBreakerInst. Example: after Seek(7) and
    /// dEndTime = 2.5, Edit seeks row 7 and sends the pair dEndTime, 2.5. Assigning ixBreakerInst
    /// before Edit changes which row is searched for as well as the value sent.
    /// </summary>
    public void Edit()
    {
  
      m_bAddNew = false;
      m_bEdit = true;
      m_ixBreakerInstToEdit = m_ixBreakerInst;
      Update();
    }
  
    /// <summary>
    /// Seeks the current m_ixBreakerInst first, which reloads the fields from that row and drops
    /// pending assignments; if no row has that key, nothing is deleted.
    /// </summary>
    public void Delete()
    {
  
      if (database != null) {
        database.Table("tblBreakerInst", "ixBreakerInst");
  
        if (Seek(m_ixBreakerInst)) {
          database.Delete();
        }
      }
    }
  
    /// <summary>
    /// Shared by AddNew and Edit: builds a flat array alternating column name and value, then
    /// appends or replaces and reloads the result. Example: with only sName = "A" and
    /// dMinInstCurrent_SetNil() since the last load, the array is {"sName", "A", "dMinInstCurrent",
    /// null}.
    /// </summary>
    private void Update()
    {
  
      if (database == null) return;
  
      // Column order in the list follows the checks below, not the order in which properties were
      // assigned.
      System.Collections.Generic.IList<object> list = new System.Collections.Generic.List<object>();
  
      // The key column is included only when ixBreakerInst itself was assigned.
      if (m_ixBreakerInstSet) {
        list.Add("ixBreakerInst");
        list.Add(m_ixBreakerInst);
      }
  
      if (m_ixBreakerInstGroupSet) {
        list.Add("ixBreakerInstGroup");
        list.Add(m_ixBreakerInstGroup);
      }
  
      // String columns have no Nil flag; whatever string was assigned, null included, is sent as
      // is.
      if (m_sNameSet) {
        list.Add("sName");
        list.Add(m_sName);
      }
  
      if (m_sDisplayNameSet) {
        list.Add("sDisplayName");
        list.Add(m_sDisplayName);
      }
  
      if (m_ixBreakerThermalCurveSet) {
        list.Add("ixBreakerThermalCurve");
        // An empty column is sent as a null value next to its name, so the list stays in
        // name/value pairs.
        if (m_ixBreakerThermalCurveNil) {
          list.Add(null);
        } else {
          list.Add(m_ixBreakerThermalCurve);
        }
      }
  
      if (m_dMinInstCurrentSet) {
        list.Add("dMinInstCurrent");
        if (m_dMinInstCurrentNil) {
          list.Add(null);
        } else {
          list.Add(m_dMinInstCurrent);
        }
      }
  
      if (m_dMaxInstCurrentSet) {
        list.Add("dMaxInstCurrent");
        if (m_dMaxInstCurrentNil) {
          list.Add(null);
        } else {
          list.Add(m_dMaxInstCurrent);
        }
      }
  
      if (m_dMaxInstTimeSet) {
        list.Add("dMaxInstTime");
        if (m_dMaxInstTimeNil) {
          list.Add(null);
        } else {
          list.Add(m_dMaxInstTime);
        }
      }
  
      if (m_dFilletCurrent1Set) {
        list.Add("dFilletCurrent1");
        if (m_dFilletCurrent1Nil) {
          list.Add(null);
        } else {
          list.Add(m_dFilletCurrent1);
        }
      }
  
      if (m_dFilletTime1Set) {
        list.Add("dFilletTime1");
        if (m_dFilletTime1Nil) {
          list.Add(null);
        } else {
          list.Add(m_dFilletTime1);
        }
      }
  
      if (m_dFilletCurrent2Set) {
        list.Add("dFilletCurrent2");
        if (m_dFilletCurrent2Nil) {
          list.Add(null);
        } else {
          list.Add(m_dFilletCurrent2);
        }
      }
  
      if (m_dFilletTime2Set) {
        list.Add("dFilletTime2");
        if (m_dFilletTime2Nil) {
          list.Add(null);
        } else {
          list.Add(m_dFilletTime2);
        }
      }
  
      if (m_dFilletCurrent3Set) {
        list.Add("dFilletCurrent3");
        if (m_dFilletCurrent3Nil) {
          list.Add(null);
        } else {
          list.Add(m_dFilletCurrent3);
        }
      }
  
      if (m_dFilletTime3Set) {
        list.Add("dFilletTime3");
        if (m_dFilletTime3Nil) {
          list.Add(null);
        } else {
          list.Add(m_dFilletTime3);
        }
      }
  
      if (m_dFilletCurrent4Set) {
        list.Add("dFilletCurrent4");
        if (m_dFilletCurrent4Nil) {
          list.Add(null);
        } else {
          list.Add(m_dFilletCurrent4);
        }
      }
  
      if (m_dFilletTime4Set) {
        list.Add("dFilletTime4");
        if (m_dFilletTime4Nil) {
          list.Add(null);
        } else {
          list.Add(m_dFilletTime4);
        }
      }
  
      if (m_dEndCurrentSet) {
        list.Add("dEndCurrent");
        if (m_dEndCurrentNil) {
          list.Add(null);
        } else {
          list.Add(m_dEndCurrent);
        }
      }
  
      if (m_dEndTimeSet) {
        list.Add("dEndTime");
        if (m_dEndTimeNil) {
          list.Add(null);
        } else {
          list.Add(m_dEndTime);
        }
      }
  
      int count;
      count = list.Count;
      bool useParameterList;
      useParameterList = true;
      // With no assigned columns nothing is written and the method returns before resetting the
      // mode flags; AddNew and Edit set them again on their next call.
      if (count == 0) {
        useParameterList = false;
      }
      if (!useParameterList) return;
  
      // The list is copied into an object[] because the connection takes the parameter list by
      // reference as object.
      object[] args = new object[count];
      int i = 0;
      foreach (object a in list) {
        args[i] = a;
        i++;
      }
      object parameterList;
      parameterList = args;
  
      if (m_bAddNew) {
        // Append runs only if selecting the table with its key index succeeds.
        if (database.Table("tblBreakerInst", "ixBreakerInst")) {
  
          object passedRecord;
          database.Append(ref parameterList, false, out passedRecord);
          // Reloading from the appended record replaces the local values with what the connection
          // returned.
          TransferData(ref passedRecord);
        }
      } else if (m_bEdit) {
        // The change list is already built, so Seek may reload the fields and clear the Set flags
        // without losing the assignments; if the row is gone, nothing is replaced.
        if (Seek(m_ixBreakerInstToEdit)) {
  
          object passedRecord;
          // Replace acts on the row Seek has just positioned to.
          database.Replace(ref parameterList, out passedRecord);
          TransferData(ref passedRecord);
        }
      }
  
      // Reached whether or not the table call or seek succeeded, so a failed write also discards
      // the assignments.
      m_bAddNew = false;
      m_bEdit = false;
      clearAllFields();
    }
  
    /// <summary>
    /// Forgets pending assignments without touching the stored values or the Nil flags.
    /// </summary>
    private void clearAllFields()
    {
  
      m_ixBreakerInstSet = false;
      m_ixBreakerInstGroupSet = false;
      m_sNameSet = false;
      m_sDisplayNameSet = false;
      m_ixBreakerThermalCurveSet = false;
      m_dMinInstCurrentSet = false;
      m_dMaxInstCurrentSet = false;
      m_dMaxInstTimeSet = false;
      m_dFilletCurrent1Set = false;
      m_dFilletTime1Set = false;
      m_dFilletCurrent2Set = false;
      m_dFilletTime2Set = false;
      m_dFilletCurrent3Set = false;
      m_dFilletTime3Set = false;
      m_dFilletCurrent4Set = false;
      m_dFilletTime4Set = false;
      m_dEndCurrentSet = false;
      m_dEndTimeSet = false;
      m_ixBreakerInstToEdit = 0;
    }
  
    /// <summary>
    /// Copies a record into the fields: the array alternates column name and value, so i steps by
    /// two and record[i + 1] is the value. Example: {"sName", "P1", "dEndTime", DBNull.Value} sets
    /// m_sName to "P1", m_dEndTimeNil to true and m_dEndTime to 0.
    /// </summary>
    private void TransferData(ref object passedRecord)
    {
  
      // Anything other than an object array is ignored, and in that case the Set flags are not
      // cleared.
      if (!(passedRecord is object[])) return;
      object[] record = passedRecord as object[];
  
      for (int i=0; i<record.Length; i = i + 2) {
        // A non-string name slot skips its pair; unknown column names fall through every branch
        // and are skipped as well.
        if (!(record[i] is string)) {
          continue;
        }
        string strColumn = record[i] as string;
  
        if (strColumn == "ixBreakerInst") {
          // For columns without a Nil flag, a value of any other type, DBNull included, leaves the
          // field unchanged.
          if (record[i+1] is int) {
            m_ixBreakerInst = (int) record[i+1];
          }
        } else if (strColumn == "ixBreakerInstGroup") {
          if (record[i+1] is int) {
            m_ixBreakerInstGroup = (int) record[i+1];
          }
        } else if (strColumn == "sName") {
          if (record[i+1] is string) {
            m_sName = (string) record[i+1];
          }
        } else if (strColumn == "sDisplayName") {
          if (record[i+1] is string) {
            m_sDisplayName = (string) record[i+1];
          }
        } else if (strColumn == "ixBreakerThermalCurve") {
          // DBNull sets the Nil flag and zeroes the value; an int clears the flag; any other type
          // leaves both as they were.
          if (record[i+1] == System.DBNull.Value) {
            m_ixBreakerThermalCurveNil = true;
            m_ixBreakerThermalCurve = 0;
          } else if (record[i+1] is int) {
            m_ixBreakerThermalCurveNil = false;
            m_ixBreakerThermalCurve = (int) record[i+1];
          }
        } else if (strColumn == "dMinInstCurrent") {
          if (record[i+1] == System.DBNull.Value) {
            m_dMinInstCurrentNil = true;
            m_dMinInstCurrent = 0;
          } else if (record[i+1] is double) {
            m_dMinInstCurrentNil = false;
            m_dMinInstCurrent = (double) record[i+1];
          }
        } else if (strColumn == "dMaxInstCurrent") {
          if (record[i+1] == System.DBNull.Value) {
            m_dMaxInstCurrentNil = true;
            m_dMaxInstCurrent = 0;
          } else if (record[i+1] is double) {
            m_dMaxInstCurrentNil = false;
            m_dMaxInstCurrent = (double) record[i+1];
          }
        } else if (strColumn == "dMaxInstTime") {
          if (record[i+1] == System.DBNull.Value) {
            m_dMaxInstTimeNil = true;
            m_dMaxInstTime = 0;
          } else if (record[i+1] is double) {
            m_dMaxInstTimeNil = false;
            m_dMaxInstTime = (double) record[i+1];
          }
        } else if (strColumn == "dFilletCurrent1") {
          if (record[i+1] == System.DBNull.Value) {
            m_dFilletCurrent1Nil = true;
            m_dFilletCurrent1 = 0;
          } else if (record[i+1] is double) {
            m_dFilletCurrent1Nil = false;
            m_dFilletCurrent1 = (double) record[i+1];
          }
        } else if (strColumn == "dFilletTime1") {
          if (record[i+1] == System.DBNull.Value) {
            m_dFilletTime1Nil = true;
            m_dFilletTime1 = 0;
          } else if (record[i+1] is double) {
            m_dFilletTime1Nil = false;
            m_dFilletTime1 = (double) record[i+1];
          }
        } else if (strColumn == "dFilletCurrent2") {
          if (record[i+1] == System.DBNull.Value) {
            m_dFilletCurrent2Nil = true;
            m_dFilletCurrent2 = 0;
          } else if (record[i+1] is double) {
            m_dFilletCurrent2Nil = false;
            m_dFilletCurrent2 = (double) record[i+1];
          }
        } else if (strColumn == "dFilletTime2") {
          if (record[i+1] == System.DBNull.Value) {
            m_dFilletTime2Nil = true;
            m_dFilletTime2 = 0;
          } else if (record[i+1] is double) {
            m_dFilletTime2Nil = false;
            m_dFilletTime2 = (double) record[i+1];
          }
        } else if (strColumn == "dFilletCurrent3") {
          if (record[i+1] == System.DBNull.Value) {
            m_dFilletCurrent3Nil = true;
            m_dFilletCurrent3 = 0;
          } else if (record[i+1] is double) {
            m_dFilletCurrent3Nil = false;
            m_dFilletCurrent3 = (double) record[i+1];
          }
        } else if (strColumn == "dFilletTime3") {
          if (record[i+1] == System.DBNull.Value) {
            m_dFilletTime3Nil = true;
            m_dFilletTime3 = 0;
          } else if (record[i+1] is double) {
            m_dFilletTime3Nil = false;
            m_dFilletTime3 = (double) record[i+1];
          }
        } else if (strColumn == "dFilletCurrent4") {
          if (record[i+1] == System.DBNull.Value) {
            m_dFilletCurrent4Nil = true;
            m_dFilletCurrent4 = 0;
          } else if (record[i+1] is double) {
            m_dFilletCurrent4Nil = false;
            m_dFilletCurrent4 = (double) record[i+1];
          }
        } else if (strColumn == "dFilletTime4") {
          if (record[i+1] == System.DBNull.Value) {
            m_dFilletTime4Nil = true;
            m_dFilletTime4 = 0;
          } else if (record[i+1] is double) {
            m_dFilletTime4Nil = false;
            m_dFilletTime4 = (double) record[i+1];
          }
        } else if (strColumn == "dEndCurrent") {
          if (record[i+1] == System.DBNull.Value) {
            m_dEndCurrentNil = true;
            m_dEndCurrent = 0;
          } else if (record[i+1] is double) {
            m_dEndCurrentNil = false;
            m_dEndCurrent = (double) record[i+1];
          }
        } else if (strColumn == "dEndTime") {
          if (record[i+1] == System.DBNull.Value) {
            m_dEndTimeNil = true;
            m_dEndTime = 0;
          } else if (record[i+1] is double) {
            m_dEndTimeNil = false;
            m_dEndTime = (double) record[i+1];
          }
        }
      }
  
      // Loading ends any pending edit, so properties assigned before a Seek, First or Next are not
      // written by a later AddNew or Edit.
      clearAllFields();
    }
    
    // properties of the new class
    public int ixBreakerInst {
      get {
        return m_ixBreakerInst;
      }
      // Assigning the key marks it for writing and also changes which row a following Edit or
      // Delete targets.
      set {
        m_ixBreakerInst = value;
        m_ixBreakerInstSet = true;
      }
    }
    
    public int ixBreakerInstGroup {
      get {
        return m_ixBreakerInstGroup;
      }
      set {
        m_ixBreakerInstGroup = value;
        m_ixBreakerInstGroupSet = true;
      }
    }
    
    public string sName {
      get {
        return m_sName;
      }
      // Strings are kept exactly as given, so the getter returns null if null was assigned.
      set {
        m_sName = value;
        m_sNameSet = true;
      }
    }
    
    public string sDisplayName {
      get {
        return m_sDisplayName;
      }
      set {
        m_sDisplayName = value;
        m_sDisplayNameSet = true;
      }
    }
    
    public int ixBreakerThermalCurve {
      get {
        // Returns 0 while Nil is true even after _SetNil, which leaves the old number in the
        // backing field.
        if (!m_ixBreakerThermalCurveNil) {
          return m_ixBreakerThermalCurve;
        } else {
          return 0;
        }
      }
      // Assigning a value clears the Nil flag, so Update writes the assigned value.
      set {
        m_ixBreakerThermalCurve = value;
        m_ixBreakerThermalCurveNil = false;
        m_ixBreakerThermalCurveSet = true;
      }
    }
    
    /// <summary>
    /// Marks the column for writing as empty on the next AddNew or Edit. Getters return 0 until a
    /// value is assigned.
    /// </summary>
    public void ixBreakerThermalCurve_SetNil()
    {
      m_ixBreakerThermalCurveSet = true;
      m_ixBreakerThermalCurveNil = true;
    }
    
    /// <summary>
    /// True after loading a DBNull column or calling _SetNil, until a value is assigned or a
    /// non-null value is loaded.
    /// </summary>
    public bool ixBreakerThermalCurve_IsNil()
    {
      return m_ixBreakerThermalCurveNil;
    }
    
    public double dMinInstCurrent {
      get {
        if (!m_dMinInstCurrentNil) {
          return m_dMinInstCurrent;
        } else {
          return 0;
        }
      }
      // No range or ordering check against dMaxInstCurrent is made; any double, NaN included, is
      // stored and sent.
      set {
        m_dMinInstCurrent = value;
        m_dMinInstCurrentNil = false;
        m_dMinInstCurrentSet = true;
      }
    }
    
    /// <summary>
    /// Only flags the column; m_dMinInstCurrent keeps its old number, hidden by the getter while
    /// Nil is true.
    /// </summary>
    public void dMinInstCurrent_SetNil()
    {
      m_dMinInstCurrentSet = true;
      m_dMinInstCurrentNil = true;
    }
    
    public bool dMinInstCurrent_IsNil()
    {
      return m_dMinInstCurrentNil;
    }
    
    public double dMaxInstCurrent {
      get {
        if (!m_dMaxInstCurrentNil) {
          return m_dMaxInstCurrent;
        } else {
          return 0;
        }
      }
      set {
        m_dMaxInstCurrent = value;
        m_dMaxInstCurrentNil = false;
        m_dMaxInstCurrentSet = true;
      }
    }
    
    public void dMaxInstCurrent_SetNil()
    {
      m_dMaxInstCurrentSet = true;
      m_dMaxInstCurrentNil = true;
    }
    
    public bool dMaxInstCurrent_IsNil()
    {
      return m_dMaxInstCurrentNil;
    }
    
    public double dMaxInstTime {
      get {
        if (!m_dMaxInstTimeNil) {
          return m_dMaxInstTime;
        } else {
          return 0;
        }
      }
      set {
        m_dMaxInstTime = value;
        m_dMaxInstTimeNil = false;
        m_dMaxInstTimeSet = true;
      }
    }
    
    public void dMaxInstTime_SetNil()
    {
      m_dMaxInstTimeSet = true;
      m_dMaxInstTimeNil = true;
    }
    
    public bool dMaxInstTime_IsNil()
    {
      return m_dMaxInstTimeNil;
    }
    
    /// <summary>
    /// Each fillet current and time is its own column; setting one member of a pair does not flag
    /// the other for writing.
    /// </summary>
    public double dFilletCurrent1 {
      get {
        if (!m_dFilletCurrent1Nil) {
          return m_dFilletCurrent1;
        } else {
          return 0;
        }
      }
      set {
        m_dFilletCurrent1 = value;
        m_dFilletCurrent1Nil = false;
        m_dFilletCurrent1Set = true;
      }
    }
    
    public void dFilletCurrent1_SetNil()
    {
      m_dFilletCurrent1Set = true;
      m_dFilletCurrent1Nil = true;
    }
    
    public bool dFilletCurrent1_IsNil()
    {
      return m_dFilletCurrent1Nil;
    }
    
    public double dFilletTime1 {
      get {
        if (!m_dFilletTime1Nil) {
          return m_dFilletTime1;
        } else {
          return 0;
        }
      }
      set {
        m_dFilletTime1 = value;
        m_dFilletTime1Nil = false;
        m_dFilletTime1Set = true;
      }
    }
    
    public void dFilletTime1_SetNil()
    {
      m_dFilletTime1Set = true;
      m_dFilletTime1Nil = true;
    }
    
    public bool dFilletTime1_IsNil()
    {
      return m_dFilletTime1Nil;
    }
    
    public double dFilletCurrent2 {
      get {
        if (!m_dFilletCurrent2Nil) {
          return m_dFilletCurrent2;
        } else {
          return 0;
        }
      }
      set {
        m_dFilletCurrent2 = value;
        m_dFilletCurrent2Nil = false;
        m_dFilletCurrent2Set = true;
      }
    }
    
    public void dFilletCurrent2_SetNil()
    {
      m_dFilletCurrent2Set = true;
      m_dFilletCurrent2Nil = true;
    }
    
    public bool dFilletCurrent2_IsNil()
    {
      return m_dFilletCurrent2Nil;
    }
    
    public double dFilletTime2 {
      get {
        if (!m_dFilletTime2Nil) {
          return m_dFilletTime2;
        } else {
          return 0;
        }
      }
      set {
        m_dFilletTime2 = value;
        m_dFilletTime2Nil = false;
        m_dFilletTime2Set = true;
      }
    }
    
    public void dFilletTime2_SetNil()
    {
      m_dFilletTime2Set = true;
      m_dFilletTime2Nil = true;
    }
    
    public bool dFilletTime2_IsNil()
    {
      return m_dFilletTime2Nil;
    }
    
    public double dFilletCurrent3 {
      get {
        if (!m_dFilletCurrent3Nil) {
          return m_dFilletCurrent3;
        } else {
          return 0;
        }
      }
      set {
        m_dFilletCurrent3 = value;
        m_dFilletCurrent3Nil = false;
        m_dFilletCurrent3Set = true;
      }
    }
    
    public void dFilletCurrent3_SetNil()
    {
      m_dFilletCurrent3Set = true;
      m_dFilletCurrent3Nil = true;
    }
    
    public bool dFilletCurrent3_IsNil()
    {
      return m_dFilletCurrent3Nil;
    }
    
    public double dFilletTime3 {
      get {
        if (!m_dFilletTime3Nil) {
          return m_dFilletTime3;
        } else {
          return 0;
        }
      }
      set {
        m_dFilletTime3 = value;
        m_dFilletTime3Nil = false;
        m_dFilletTime3Set = true;
      }
    }
    
    public void dFilletTime3_SetNil()
    {
      m_dFilletTime3Set = true;
      m_dFilletTime3Nil = true;
    }
    
    public bool dFilletTime3_IsNil()
    {
      return m_dFilletTime3Nil;
    }
    
    public double dFilletCurrent4 {
      get {
        if (!m_dFilletCurrent4Nil) {
          return m_dFilletCurrent4;
        } else {
          return 0;
        }
      }
      set {
        m_dFilletCurrent4 = value;
        m_dFilletCurrent4Nil = false;
        m_dFilletCurrent4Set = true;
      }
    }
    
    public void dFilletCurrent4_SetNil()
    {
      m_dFilletCurrent4Set = true;
      m_dFilletCurrent4Nil = true;
    }
    
    public bool dFilletCurrent4_IsNil()
    {
      return m_dFilletCurrent4Nil;
    }
    
    public double dFilletTime4 {
      get {
        if (!m_dFilletTime4Nil) {
          return m_dFilletTime4;
        } else {
          return 0;
        }
      }
      set {
        m_dFilletTime4 = value;
        m_dFilletTime4Nil = false;
        m_dFilletTime4Set = true;
      }
    }
    
    public void dFilletTime4_SetNil()
    {
      m_dFilletTime4Set = true;
      m_dFilletTime4Nil = true;
    }
    
    public bool dFilletTime4_IsNil()
    {
      return m_dFilletTime4Nil;
    }
    
    /// <summary>
    /// As with the other double columns, a getter result of 0 can mean a stored zero or an empty
    /// column; dEndCurrent_IsNil tells them apart.
    /// </summary>
    public double dEndCurrent {
      get {
        if (!m_dEndCurrentNil) {
          return m_dEndCurrent;
        } else {
          return 0;
        }
      }
      set {
        m_dEndCurrent = value;
        m_dEndCurrentNil = false;
        m_dEndCurrentSet = true;
      }
    }
    
    public void dEndCurrent_SetNil()
    {
      m_dEndCurrentSet = true;
      m_dEndCurrentNil = true;
    }
    
    public bool dEndCurrent_IsNil()
    {
      return m_dEndCurrentNil;
    }
    
    public double dEndTime {
      get {
        if (!m_dEndTimeNil) {
          return m_dEndTime;
        } else {
          return 0;
        }
      }
      set {
        m_dEndTime = value;
        m_dEndTimeNil = false;
        m_dEndTimeSet = true;
      }
    }
    
    /// <summary>
    /// Calling this and then assigning dEndTime leaves Nil false, so whichever call comes last
    /// decides what is written.
    /// </summary>
    public void dEndTime_SetNil()
    {
      m_dEndTimeSet = true;
      m_dEndTimeNil = true;
    }
    
    public bool dEndTime_IsNil()
    {
      return m_dEndTimeNil;
    }
  
  }

}
