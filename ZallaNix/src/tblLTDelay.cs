/*
 * Keeps one row of the tblLTDelay table in memory and moves it to and from the database through a
 * Jet64Lib.DBConnection. Reads arrive as an Object[] of alternating column names and values,
 * whether from Seek or from the record handed back after Append or Replace, and TransferData
 * copies them into the private fields. Property setters store a value and mark its column. AddNew
 * or Edit then call Update, which sends only the marked columns as a name/value array. A read that
 * returns an Object[] clears the marks, so assign values after any Seek and just before AddNew or
 * Edit.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    public  class tblLTDelay
    {
        /// <summary>
        /// When null, Seek returns false and Close, SetCurrentIndex, Delete, AddNew and Edit touch
        /// no table.
        /// </summary>
        Jet64Lib.DBConnection  database;

        int m_ixLTDelay;
        int m_ixLTDelayGroup;
        string m_sName;
        double m_dSecondsMin;
        double m_dSecondsMax;
        int m_ixBreakerThermalCurve;
        /// <summary>
        /// True when the last read saw DBNull for ixBreakerThermalCurve or
        /// ixBreakerThermalCurve_SetNil was called. It starts false, so a new object reports a
        /// stored 0 rather than an empty column.
        /// </summary>
        Boolean m_ixBreakerThermalCurveNil;

        /// <summary>
        /// Mode chosen by AddNew or Edit for the next Update; Update resets both after a write
        /// attempt, but not when no column was marked.
        /// </summary>
        Boolean m_bAddNew;
        Boolean m_bEdit;
        /// <summary>
        /// Key of the row Edit will replace, taken when Edit is called; clearAllFields puts it back
        /// to 0.
        /// </summary>
        int m_ixLTDelayToEdit;

        /// <summary>
        /// One mark per column, set by the setters and by _SetNil and read by Update to choose
        /// which columns go into the written record.
        /// </summary>
        Boolean m_ixLTDelaySet;
        Boolean m_ixLTDelayGroupSet;
        Boolean m_sNameSet;
        Boolean m_dSecondsMinSet;
        Boolean m_dSecondsMaxSet;
        Boolean m_ixBreakerThermalCurveSet;

        /// <summary>
        /// Starts with every cached value zeroed or empty and no column marked, so an AddNew
        /// straight after construction writes nothing.
        /// </summary>
        public tblLTDelay(Jet64Lib.DBConnection _db)
        {
            database = _db;
            m_bAddNew = false;
            m_bEdit = false;
            m_ixLTDelayToEdit = 0;
            m_ixLTDelay = 0;
            m_ixLTDelayGroup = 0;
            m_sName = "";
            m_dSecondsMin = 0;
            m_dSecondsMax = 0;
            m_ixBreakerThermalCurve = 0;
            clearAllFields();
        }

        /// <summary>
        /// Finds the row whose ixLTDelay equals index, passing ixLTDelay as the index name on every
        /// call, whatever name SetCurrentIndex passed earlier. A hit loads the row into the fields
        /// and drops pending marks; a miss returns false and leaves the fields as they were.
        /// </summary>
        public Boolean Seek(int index)
        {
            if (database != null)
            {
                database.Table("tblLTDelay", "ixLTDelay");
                Object refRecord = index;
                Object returnedRecord;
                if (database.Seek(ref refRecord, out returnedRecord))
                {
                    TransferData(ref returnedRecord);
                    return true;
                }
            }
            return false;
        }

        public void Close()
        {
            if (database != null)
            {
                database.CloseTable("tblLTDelay");
            }
        }

        /// <summary>
        /// Passes another index name for this table; Seek, Delete and the AddNew path each pass
        /// ixLTDelay again.
        /// </summary>
        public void SetCurrentIndex(string sIndex)
        {
            if (database != null)
            {
                database.Table("tblLTDelay", sIndex);
            }
        }


        /// <summary>
        /// Example: setting sName to "A" and dSecondsMin to 0.5, then calling AddNew, sends
        /// ["sName", "A", "dSecondsMin", 0.5]; unmarked columns are left out.
        /// </summary>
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
            // Uses the current key; assigning ixLTDelay before Edit moves the target to the row
            // with the new key.
            m_ixLTDelayToEdit = m_ixLTDelay;
            Update();
        }

        /// <summary>
        /// Deletes the row keyed by the cached ixLTDelay. The Seek it runs first reloads that row
        /// and drops pending marks; if no row has that key, nothing is deleted.
        /// </summary>
        public void Delete()
        {
            if (database != null)
            {
                database.Table("tblLTDelay", "ixLTDelay");
                if (Seek(m_ixLTDelay) == true)
                {
                    database.Delete();
                }
            }
        }


        /// <summary>
        /// Builds the write record in a fixed column order, one name followed by its value for each
        /// marked column, then hands it to Append or Replace according to the mode.
        /// </summary>
        void Update()
        {
            if (database == null) { return; }
            IList<Object> record = new List<Object>();
            if (m_ixLTDelaySet == true)
            {
                record.Add("ixLTDelay");
                record.Add(m_ixLTDelay);
            }
            if (m_ixLTDelayGroupSet == true)
            {
                record.Add("ixLTDelayGroup");
                record.Add(m_ixLTDelayGroup);
            }
            if (m_sNameSet == true)
            {
                record.Add("sName");
                record.Add(m_sName);
            }
            if (m_dSecondsMinSet == true)
            {
                record.Add("dSecondsMin");
                record.Add(m_dSecondsMin);
            }
            if (m_dSecondsMaxSet == true)
            {
                record.Add("dSecondsMax");
                record.Add(m_dSecondsMax);
            }
            if (m_ixBreakerThermalCurveSet == true)
            {
                record.Add("ixBreakerThermalCurve");
                if (m_ixBreakerThermalCurveNil == true)
                {
                    // An emptied column is sent as null here, while reads test for DBNull.Value.
                    record.Add(null);
                }
                else
                {
                    record.Add(m_ixBreakerThermalCurve);
                }
            }
            int iRecordSize = record.Count;

            Boolean bUpdateRecord = true;
            // With no column marked there is nothing to send, and Update returns before resetting
            // the mode flags or the edit key.
            if (iRecordSize == 0) { bUpdateRecord = false; }

            if (bUpdateRecord == true)
            {
                Object[] newRecord = new Object[iRecordSize];
                int iIndex = 0;
                foreach (Object subRecord in record)
                {
                    newRecord[iIndex] = subRecord;
                    iIndex++;
                }
                Object writeRecord = newRecord;
                if (m_bAddNew == true)
                {
                    // Append runs only when Table returns true. Otherwise nothing is written, yet
                    // the reset below still drops the marks.
                    if (database.Table("tblLTDelay", "ixLTDelay") == true)
                    {
                        Object returnedRecord;
                        database.Append(ref writeRecord, false, out returnedRecord);
                        TransferData(ref returnedRecord);
                    }
                }
                else if (m_bEdit == true)
                {
                    // The record was built above, before this Seek, and the order matters. Seek
                    // loads the stored row and clears every mark, so building the record
                    // afterwards would send an empty one. If no row has the edit key, nothing is
                    // replaced and the marks are dropped anyway.
                    if (Seek(m_ixLTDelayToEdit) == true)
                    {
                        Object returnedRecord;
                        database.Replace(ref writeRecord, out returnedRecord);
                        // If the returned record is not an Object[], the fields keep the stored
                        // values this Seek loaded.
                        TransferData(ref returnedRecord);
                    }
                }
            }
            else
            {
                return;
            }
            m_bAddNew = false;
            m_bEdit = false;
            clearAllFields();
        }

        /// <summary>
        /// Resets the marks and the edit key only; the cached values and the empty flag stay as
        /// they are.
        /// </summary>
        void clearAllFields()
        {
            m_ixLTDelaySet = false;
            m_ixLTDelayGroupSet = false;
            m_sNameSet = false;
            m_dSecondsMinSet = false;
            m_dSecondsMaxSet = false;
            m_ixBreakerThermalCurveSet = false;
            m_ixLTDelayToEdit = 0;
        }

        /// <summary>
        /// Reads two slots at a time, a column name then its value. Unknown names are skipped, and
        /// a value of an unexpected type leaves its field unchanged. Example: ["sName", "X",
        /// "dSecondsMax", 3] changes sName but not dSecondsMax, because 3 is a boxed int, not a
        /// double.
        /// </summary>
        void TransferData(ref Object passedRecord)
        {
            if (passedRecord is Object[])
            {
                Object[] row = passedRecord as Object[];
                for (int index = 0; index < row.Length; index += 2)
                {
                    if (row[index] is String)
                    {
                        String fieldName = row[index] as String;
                        if (fieldName == "ixLTDelay")
                        {
                            if (row[index + 1] is int)
                            {
                                m_ixLTDelay = (int)row[index + 1];
                            }
                        }
                        else if (fieldName == "ixLTDelayGroup")
                        {
                            if (row[index + 1] is int)
                            {
                                m_ixLTDelayGroup = (int)row[index + 1];
                            }
                        }
                        else if (fieldName == "sName")
                        {
                            if (row[index + 1] is String)
                            {
                                m_sName = (String)row[index + 1];
                            }
                        }
                        else if (fieldName == "dSecondsMin")
                        {
                            if (row[index + 1] is double)
                            {
                                m_dSecondsMin = (double)row[index + 1];
                            }
                        }
                        else if (fieldName == "dSecondsMax")
                        {
                            if (row[index + 1] is double)
                            {
                                m_dSecondsMax = (double)row[index + 1];
                            }
                        }
                        else if (fieldName == "ixBreakerThermalCurve")
                        {
                            // Only DBNull.Value counts as empty; a null reference or a non-int
                            // value leaves both the flag and the number unchanged.
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_ixBreakerThermalCurveNil = true;
                                m_ixBreakerThermalCurve = 0;
                                
                            }
                            else if (row[index + 1] is int)
                            {
                                m_ixBreakerThermalCurveNil = false;
                                m_ixBreakerThermalCurve = (int)row[index + 1];
                            }
                        }
                    }
                }
                // Because marks are cleared here, any read discards pending assignments, including
                // the Seek inside Edit and Delete.
                clearAllFields();
            }
        }

        /// <summary>
        /// Assigning the key marks it, so AddNew sends it. Left unassigned, it is filled only if
        /// the appended record returns it as an int.
        /// </summary>
        public int ixLTDelay
        {
            get { return m_ixLTDelay; }
            set { m_ixLTDelay = value; m_ixLTDelaySet = true; }
        }

        public int ixLTDelayGroup
        {
            get { return m_ixLTDelayGroup; }
            set { m_ixLTDelayGroup = value; m_ixLTDelayGroupSet = true; }
        }

        public String sName
        {
            get { return m_sName; }
            set { m_sName = value; m_sNameSet = true; }
        }

        public double dSecondsMin
        {
            get { return m_dSecondsMin; }
            set { m_dSecondsMin = value; m_dSecondsMinSet = true; }
        }

        public double dSecondsMax
        {
            get { return m_dSecondsMax; }
            set { m_dSecondsMax = value; m_dSecondsMaxSet = true; }
        }

        public int ixBreakerThermalCurve
        {
            // Reads 0 while the column is empty, so use ixBreakerThermalCurve_IsNil to tell an
            // empty column from a stored 0.
            get { if (m_ixBreakerThermalCurveNil == false) { return m_ixBreakerThermalCurve; } else { return 0; } }
            set { m_ixBreakerThermalCurve = value; m_ixBreakerThermalCurveNil = false; m_ixBreakerThermalCurveSet = true; }
        }

        /// <summary>
        /// Marks the column to be written as null; the cached number is kept but hidden by the
        /// getter. Assigning a value before the write sends that value instead.
        /// </summary>
        public void ixBreakerThermalCurve_SetNil()
        {
            m_ixBreakerThermalCurveSet = true;
            m_ixBreakerThermalCurveNil = true;
        }

        /// <summary>
        /// Reports the state from the last read, _SetNil call or assignment, whichever came last;
        /// clearAllFields never resets it.
        /// </summary>
        public Boolean ixBreakerThermalCurve_IsNil()
        {
            return m_ixBreakerThermalCurveNil;
        }
    }
}
