/*
 * Holds one row of tblLTPickupGroup and moves it to and from the database through the Jet64Lib
 * connection. Seek, and the record handed back by Append or Replace, arrive as an Object[] of
 * alternating column names and values that TransferData copies into the fields. Setters and the
 * _SetNil methods mark columns, and AddNew or Edit then send just the marked ones, with an empty
 * column as null. The key is the only column without an empty flag. Each read that returns an
 * Object[] clears the marks, so assign values after any Seek and right before the write.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    class tblLTPickupGroup
    {
        /// <summary>
        /// When null, Seek returns false and Close, SetCurrentIndex, Delete, AddNew and Edit touch
        /// no table.
        /// </summary>
        Jet64Lib.DBConnection database;

        int m_ixLTPickupGroup;
        /// <summary>
        /// dLTPickupMultiplier, iLTPickupAlignment and dLTPickupWidth each pair a cached value with
        /// an empty flag. _SetNil raises the flag but keeps the number, which the getter then hides
        /// behind 0.
        /// </summary>
        double m_dLTPickupMultiplier;
        Boolean m_dLTPickupMultiplierNil;
        int m_iLTPickupAlignment;
        Boolean m_iLTPickupAlignmentNil;
        double m_dLTPickupWidth;
        Boolean m_dLTPickupWidthNil;

        /// <summary>
        /// Mode chosen by AddNew or Edit; Update resets it after any write attempt, but not when
        /// nothing was marked.
        /// </summary>
        Boolean m_bAddNew;
        Boolean m_bEdit;
        int m_ixLTPickupGroupToEdit;

        Boolean m_ixLTPickupGroupSet;
        Boolean m_dLTPickupMultiplierSet;
        Boolean m_iLTPickupAlignmentSet;
        Boolean m_dLTPickupWidthSet;

        /// <summary>
        /// Empty flags default to false, so a new object reports each column as a stored 0 rather
        /// than empty.
        /// </summary>
        public tblLTPickupGroup(Jet64Lib.DBConnection _db)
        {
            database = _db;
            m_bAddNew = false;
            m_bEdit = false;
            m_ixLTPickupGroupToEdit = 0;
            m_ixLTPickupGroup = 0;
            m_dLTPickupMultiplier = 0;
            m_iLTPickupAlignment = 0;
            m_dLTPickupWidth = 0;
            clearAllFields();
        }

        /// <summary>
        /// Finds the row whose ixLTPickupGroup equals index, passing ixLTPickupGroup as the index
        /// name on every call. A hit loads the row and drops pending marks; a miss returns false
        /// and leaves the fields untouched.
        /// </summary>
        public Boolean Seek(int index)
        {
            if (database != null)
            {
                database.Table("tblLTPickupGroup", "ixLTPickupGroup");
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
                database.CloseTable("tblLTPickupGroup");
            }
        }

        public void SetCurrentIndex(string sIndex)
        {
            if (database != null)
            {
                database.Table("tblLTPickupGroup", sIndex);
            }
        }


        /// <summary>
        /// Example: setting dLTPickupWidth to 0.25, then calling iLTPickupAlignment_SetNil() and
        /// AddNew, sends ["iLTPickupAlignment", null, "dLTPickupWidth", 0.25]. The order follows
        /// Update, not the order of assignment.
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
            // Uses the current key; assigning ixLTPickupGroup before Edit moves the target to the
            // row with the new key.
            m_ixLTPickupGroupToEdit = m_ixLTPickupGroup;
            Update();
        }

        /// <summary>
        /// Deletes the row keyed by the cached ixLTPickupGroup. Its Seek reloads that row and drops
        /// pending marks; if no such row exists, nothing is deleted.
        /// </summary>
        public void Delete()
        {
            if (database != null)
            {
                database.Table("tblLTPickupGroup", "ixLTPickupGroup");
                if (Seek(m_ixLTPickupGroup) == true)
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
            if (m_ixLTPickupGroupSet == true)
            {
                record.Add("ixLTPickupGroup");
                record.Add(m_ixLTPickupGroup);
            }
            if (m_dLTPickupMultiplierSet == true)
            {
                record.Add("dLTPickupMultiplier");
                if (m_dLTPickupMultiplierNil == true)
                {
                    // An empty column is sent as null while reads test for DBNull.Value; the
                    // cached number is not sent.
                    record.Add(null);
                }
                else
                {
                    record.Add(m_dLTPickupMultiplier);
                }
            }
            if (m_iLTPickupAlignmentSet == true)
            {
                record.Add("iLTPickupAlignment");
                if (m_iLTPickupAlignmentNil == true)
                {
                    record.Add(null);
                }
                else
                {
                    record.Add(m_iLTPickupAlignment);
                }
            }
            if (m_dLTPickupWidthSet == true)
            {
                record.Add("dLTPickupWidth");
                if (m_dLTPickupWidthNil == true)
                {
                    record.Add(null);
                }
                else
                {
                    record.Add(m_dLTPickupWidth);
                }
            }
            int iRecordSize = record.Count;


            Boolean bUpdateRecord = true;
            // With no column marked, Update returns before resetting the mode flags and the edit
            // key.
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
                    if (database.Table("tblLTPickupGroup", "ixLTPickupGroup") == true)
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
                    if (Seek(m_ixLTPickupGroupToEdit) == true)
                    {
                        Object returnedRecord;
                        database.Replace(ref writeRecord, out returnedRecord);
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
        /// Resets the marks and the edit key only; cached values and empty flags stay as they are.
        /// </summary>
        void clearAllFields()
        {
            m_ixLTPickupGroupSet = false;
            m_dLTPickupMultiplierSet = false;
            m_iLTPickupAlignmentSet = false;
            m_dLTPickupWidthSet = false;
            m_ixLTPickupGroupToEdit = 0;
        }

        /// <summary>
        /// Reads two slots at a time, a name then its value, skipping unknown names and values of
        /// the wrong type. Example: ["iLTPickupAlignment", 2, "dLTPickupWidth", DBNull.Value] sets
        /// iLTPickupAlignment to 2 and marks it not empty, and it empties dLTPickupWidth and zeroes
        /// it.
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
                        if (fieldName == "ixLTPickupGroup")
                        {
                            if (row[index + 1] is int)
                            {
                                m_ixLTPickupGroup = (int)row[index + 1];
                            }
                        }
                        else if (fieldName == "dLTPickupMultiplier")
                        {
                            // DBNull sets the empty flag and zeroes the value, and a typed value
                            // clears the flag. Assigning a value through the setter also clears it.
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_dLTPickupMultiplierNil = true;
                                m_dLTPickupMultiplier = 0;
                                
                            }
                            else if (row[index + 1] is double)
                            {
                                m_dLTPickupMultiplierNil = false;
                                m_dLTPickupMultiplier = (double)row[index + 1];
                            }
                        }
                        else if (fieldName == "iLTPickupAlignment")
                        {
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_iLTPickupAlignmentNil = true;
                                m_iLTPickupAlignment = 0;
                                
                            }
                            else if (row[index + 1] is int)
                            {
                                m_iLTPickupAlignmentNil = false;
                                m_iLTPickupAlignment = (int)row[index + 1];
                            }
                        }
                        else if (fieldName == "dLTPickupWidth")
                        {
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_dLTPickupWidthNil = true;
                                m_dLTPickupWidth = 0;
                                
                            }
                            else if (row[index + 1] is double)
                            {
                                m_dLTPickupWidthNil = false;
                                m_dLTPickupWidth = (double)row[index + 1];
                            }
                        }
                    }
                }
                // Because marks are cleared here, every read, including the Seek inside Edit and
                // Delete, discards pending assignments.
                clearAllFields();
            }
        }

        /// <summary>
        /// Assigning the key marks it, so AddNew sends it. Left unassigned, it is filled only if
        /// the appended record returns it as an int.
        /// </summary>
        public int ixLTPickupGroup
        {
            get { return m_ixLTPickupGroup; }
            set { m_ixLTPickupGroup = value; m_ixLTPickupGroupSet = true; }
        }

        public double dLTPickupMultiplier
        {
            // Reads 0 while the column is empty; use dLTPickupMultiplier_IsNil to tell that apart
            // from a stored 0.
            get { if (m_dLTPickupMultiplierNil == false) { return m_dLTPickupMultiplier; } else { return 0; } }
            set { m_dLTPickupMultiplier = value; m_dLTPickupMultiplierNil = false; m_dLTPickupMultiplierSet = true; }
        }

        public int iLTPickupAlignment
        {
            get { if (m_iLTPickupAlignmentNil == false) { return m_iLTPickupAlignment; } else { return 0; } }
            set { m_iLTPickupAlignment = value; m_iLTPickupAlignmentNil = false; m_iLTPickupAlignmentSet = true; }
        }

        public double dLTPickupWidth
        {
            get { if (m_dLTPickupWidthNil == false) { return m_dLTPickupWidth; } else { return 0; } }
            set { m_dLTPickupWidth = value; m_dLTPickupWidthNil = false; m_dLTPickupWidthSet = true; }
        }

        /// <summary>
        /// Marks the column to be written as null. An assignment made afterwards but before the
        /// write sends the number instead; the reverse order sends null.
        /// </summary>
        public void dLTPickupMultiplier_SetNil()
        {
            m_dLTPickupMultiplierSet = true;
            m_dLTPickupMultiplierNil = true;
        }

        public void iLTPickupAlignment_SetNil()
        {
            m_iLTPickupAlignmentSet = true;
            m_iLTPickupAlignmentNil = true;
        }

        public void dLTPickupWidth_SetNil()
        {
            m_dLTPickupWidthSet = true;
            m_dLTPickupWidthNil = true;
        }

        /// <summary>
        /// Reports the flag from the last read, _SetNil call or assignment, whichever came last;
        /// clearAllFields never resets it.
        /// </summary>
        public Boolean dLTPickupMultiplier_IsNil()
        {
            return m_dLTPickupMultiplierNil;
        }

        public Boolean iLTPickupAlignment_IsNil()
        {
            return m_iLTPickupAlignmentNil;
        }

        public Boolean dLTPickupWidth_IsNil()
        {
            return m_dLTPickupWidthNil;
        }
    }
}
