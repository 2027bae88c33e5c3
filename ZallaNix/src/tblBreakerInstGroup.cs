/*
 * Wraps one row of tblBreakerInstGroup, keyed by ixBreakerInstGroup, with the same load-and-write
 * scheme as tblBreakerInst but only two columns and no First, Next or IsEOF. Seek loads a row
 * through TransferData; assigning ixBreakerInstGroup or iGroup flags it, and AddNew or Edit send
 * only flagged columns as name/value pairs, then reload the returned record. Loading a record
 * clears the flags, so assignments must come after Seek.
 */
namespace ZallaNix
{
  using System;

  internal class tblBreakerInstGroup
  {
    private Jet64Lib.DBConnection database;
  
    private int m_ixBreakerInstGroup;
    private int m_iGroup;
    /// <summary>
    /// True when the stored iGroup is DBNull; it starts false, and the getter returns 0 while it is
    /// set.
    /// </summary>
    private bool m_iGroupNil;
  
    // helper fields used during update
    private bool m_bAddNew;
    private bool m_bEdit;
    /// <summary>
    /// Key captured by Edit for the row to replace; reset to 0 together with the Set flags.
    /// </summary>
    private int m_ixBreakerInstGroupToEdit;
    private bool m_ixBreakerInstGroupSet;
    private bool m_iGroupSet;

    public tblBreakerInstGroup(Jet64Lib.DBConnection _db)
    {
      database = _db;
    
      m_bAddNew = false;
      m_bEdit = false;
      m_ixBreakerInstGroupToEdit = 0;
    
      m_ixBreakerInstGroup = 0;
      m_iGroup = 0;
    
      clearAllFields();
    }
    
    // methods of the new class
    public bool Seek(int index)
    {
  
      bool bSuccess = false;
      if (database != null) {
        database.Table("tblBreakerInstGroup", "ixBreakerInstGroup");
        object passedRecord;
        object objectKey;
        objectKey = index;
        // On a miss the fields keep their old values and false is returned.
        if (database.Seek(ref objectKey, out passedRecord)) {
          TransferData(ref passedRecord);
          bSuccess = true;
        }
      }
      return bSuccess;
    }

    public void Close()
    {
  
      if (database != null) {
        database.CloseTable("tblBreakerInstGroup");
      }
    }
  
    /// <summary>
    /// Seek, Delete and AddNew reselect ixBreakerInstGroup, so this index applies only until one of
    /// them runs.
    /// </summary>
    public void SetCurrentIndex(string sIndex)
    {
  
      if (database != null) {
        database.Table("tblBreakerInstGroup", sIndex);
      }
    }
  
    public void AddNew()
    {
  
      m_bAddNew = true;
      m_bEdit = false;
      Update();
    }
  
    public void Edit()
    {
  
      m_bAddNew = false;
      m_bEdit = true;
      // Edit targets the row whose key is currently in m_ixBreakerInstGroup, including a key
      // assigned just before the call.
      m_ixBreakerInstGroupToEdit = m_ixBreakerInstGroup;
      Update();
    }
  
    public void Delete()
    {
  
      if (database != null) {
        database.Table("tblBreakerInstGroup", "ixBreakerInstGroup");
  
        // Seek reloads the row and drops pending assignments before the delete.
        if (Seek(m_ixBreakerInstGroup)) {
          database.Delete();
        }
      }
    }
  
    private void Update()
    {
  
      if (database == null) return;
  
      System.Collections.Generic.IList<object> list = new System.Collections.Generic.List<object>();
      if (m_ixBreakerInstGroupSet) {
        list.Add("ixBreakerInstGroup");
        list.Add(m_ixBreakerInstGroup);
      }
  
      if (m_iGroupSet) {
        list.Add("iGroup");
        // An empty iGroup is sent as null next to its name; for example, iGroup_SetNil() alone
        // yields {"iGroup", null}.
        if (m_iGroupNil) {
          list.Add(null);
        } else {
          list.Add(m_iGroup);
        }
      }
  
      int count;
      count = list.Count;
      bool useParameterList;
      useParameterList = true;
      if (count == 0) {
        useParameterList = false;
      }
      // Nothing assigned means nothing is written.
      if (!useParameterList) return;
  
      object[] args = new object[count];
      int i = 0;
      foreach (object a in list) {
        args[i] = a;
        i++;
      }
      object parameterList;
      parameterList = args;
  
      if (m_bAddNew) {
        if (database.Table("tblBreakerInstGroup", "ixBreakerInstGroup")) {
  
          object passedRecord;
          database.Append(ref parameterList, false, out passedRecord);
          TransferData(ref passedRecord);
        }
      } else if (m_bEdit) {
        // The list is built before Seek reloads the fields and clears the flags, so the
        // assignments survive into Replace.
        if (Seek(m_ixBreakerInstGroupToEdit)) {
  
          object passedRecord;
          database.Replace(ref parameterList, out passedRecord);
          TransferData(ref passedRecord);
        }
      }
  
      m_bAddNew = false;
      m_bEdit = false;
      clearAllFields();
    }
  
    private void clearAllFields()
    {
  
      m_ixBreakerInstGroupSet = false;
      m_iGroupSet = false;
      m_ixBreakerInstGroupToEdit = 0;
    }
  
    private void TransferData(ref object passedRecord)
    {
  
      if (!(passedRecord is object[])) return;
      object[] record = passedRecord as object[];
  
      // Walks the record two slots at a time, name then value; DBNull makes iGroup empty and zero,
      // and values of other types are ignored.
      for (int i=0; i<record.Length; i = i + 2) {
        if (!(record[i] is string)) {
          continue;
        }
        string strColumn = record[i] as string;
  
        if (strColumn == "ixBreakerInstGroup") {
          if (record[i+1] is int) {
            m_ixBreakerInstGroup = (int) record[i+1];
          }
        } else if (strColumn == "iGroup") {
          if (record[i+1] == System.DBNull.Value) {
            m_iGroupNil = true;
            m_iGroup = 0;
          } else if (record[i+1] is int) {
            m_iGroupNil = false;
            m_iGroup = (int) record[i+1];
          }
        }
      }
  
      clearAllFields();
    }
    
    // properties of the new class
    public int ixBreakerInstGroup {
      get {
        return m_ixBreakerInstGroup;
      }
      set {
        m_ixBreakerInstGroup = value;
        m_ixBreakerInstGroupSet = true;
      }
    }
    
    public int iGroup {
      get {
        if (!m_iGroupNil) {
          return m_iGroup;
        } else {
          return 0;
        }
      }
      // Setting a value clears m_iGroupNil, so the value is written even if the column was empty.
      set {
        m_iGroup = value;
        m_iGroupNil = false;
        m_iGroupSet = true;
      }
    }
    
    /// <summary>
    /// Flags iGroup for writing as null without changing m_iGroup; a later assignment to iGroup
    /// undoes it.
    /// </summary>
    public void iGroup_SetNil()
    {
      m_iGroupSet = true;
      m_iGroupNil = true;
    }
    
    public bool iGroup_IsNil()
    {
      return m_iGroupNil;
    }
  
  }

}
