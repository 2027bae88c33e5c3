/*
 * Mirrors one row of tblLTDelayGroup through the Jet64Lib connection. Seek, and the record
 * returned by Append or Replace, fill the fields from an Object[] of alternating names and values.
 * Property setters and _SetNil calls mark columns, and AddNew or Edit send only the marked ones.
 * Apart from the key, every column has a paired empty flag: a flagged column is written as null
 * and reads back as 0 through its getter. Each read that returns an Object[] clears the marks, so
 * assign values after the last Seek and right before AddNew or Edit.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    class tblLTDelayGroup
    {
        /// <summary>
        /// When null, Seek returns false and Close, SetCurrentIndex, Delete, AddNew and Edit touch
        /// no table; AddNew and Edit still leave their mode flag set.
        /// </summary>
        Jet64Lib.DBConnection database;

        /// <summary>
        /// The key column has no empty flag, so when marked it is always written as a number.
        /// </summary>
        int m_ixLTDelayGroup;
        /// <summary>
        /// Each nullable column pairs a cached value with an empty flag. _SetNil raises the flag
        /// without zeroing the value, so the number stays in the field even though the getter
        /// reports 0.
        /// </summary>
        int m_iLTDelayType;
        Boolean m_iLTDelayTypeNil;
        double m_dLTDelaySlope;
        Boolean m_dLTDelaySlopeNil;
        double m_dLTDelayMin;
        Boolean m_dLTDelayMinNil;
        double m_dLTDelayMax;
        Boolean m_dLTDelayMaxNil;
        double m_dLTDelayIncrement;
        Boolean m_dLTDelayIncrementNil;
        double m_dLTDelayWidth1;
        Boolean m_dLTDelayWidth1Nil;
        double m_dLTDelayWidth2;
        Boolean m_dLTDelayWidth2Nil;
        double m_dLTDelayCurrent;
        Boolean m_dLTDelayCurrentNil;

        /// <summary>
        /// Mode for the next Update, chosen by AddNew or Edit; it is reset after a write attempt,
        /// but not when no column was marked.
        /// </summary>
        Boolean m_bAddNew;
        Boolean m_bEdit;
        /// <summary>
        /// Key taken by Edit for the row to replace; clearAllFields puts it back to 0.
        /// </summary>
        int m_ixLTDelayGroupToEdit;

        /// <summary>
        /// Marks for which columns the next AddNew or Edit sends. The setters and the _SetNil
        /// methods set them, and clearAllFields clears them.
        /// </summary>
        Boolean m_ixLTDelayGroupSet;
        Boolean m_iLTDelayTypeSet;
        Boolean m_dLTDelaySlopeSet;
        Boolean m_dLTDelayMinSet;
        Boolean m_dLTDelayMaxSet;
        Boolean m_dLTDelayIncrementSet;
        Boolean m_dLTDelayWidth1Set;
        Boolean m_dLTDelayWidth2Set;
        Boolean m_dLTDelayCurrentSet;

        /// <summary>
        /// The empty flags keep their default of false here, so a new object reports each column as
        /// a stored 0 rather than empty. With nothing marked, an immediate AddNew writes nothing.
        /// </summary>
        public tblLTDelayGroup(Jet64Lib.DBConnection _db)
        {
            database = _db;
            m_bAddNew = false;
            m_bEdit = false;
            m_ixLTDelayGroupToEdit = 0;
            m_ixLTDelayGroup = 0;
            m_iLTDelayType = 0;
            m_dLTDelaySlope = 0;
            m_dLTDelayMin = 0;
            m_dLTDelayMax = 0;
            m_dLTDelayIncrement = 0;
            m_dLTDelayWidth1 = 0;
            m_dLTDelayWidth2 = 0;
            m_dLTDelayCurrent = 0;
            clearAllFields();
        }

        /// <summary>
        /// Finds the row whose ixLTDelayGroup equals index, passing ixLTDelayGroup as the index
        /// name on every call. A hit loads the row into the fields and drops pending marks; a miss
        /// returns false and leaves the fields untouched.
        /// </summary>
        public Boolean Seek(int index)
        {
            if (database != null)
            {
                database.Table("tblLTDelayGroup", "ixLTDelayGroup");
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
                database.CloseTable("tblLTDelayGroup");
            }
        }

        /// <summary>
        /// Passes another index name for this table; Seek, Delete and the AddNew path each pass
        /// ixLTDelayGroup again.
        /// </summary>
        public void SetCurrentIndex(string sIndex)
        {
            if (database != null)
            {
                database.Table("tblLTDelayGroup", sIndex);
            }
        }


        /// <summary>
        /// Example: setting dLTDelayMin to 1.5, then calling dLTDelayMax_SetNil() and AddNew, sends
        /// ["dLTDelayMin", 1.5, "dLTDelayMax", null], which is four slots. The key goes in only if
        /// ixLTDelayGroup was assigned.
        /// </summary>
        public void AddNew()
        {
            m_bAddNew = true;
            m_bEdit = false;
            Update();
        }

        /// <summary>
        /// Replaces the stored row with the marked columns; columns that are not marked are left
        /// out of the record.
        /// </summary>
        public void Edit()
        {
            m_bAddNew = false;
            m_bEdit = true;
            // Uses the current key; assigning ixLTDelayGroup before Edit moves the target to the
            // row with the new key.
            m_ixLTDelayGroupToEdit = m_ixLTDelayGroup;
            Update();
        }

        /// <summary>
        /// Deletes the row keyed by the cached ixLTDelayGroup. Its Seek reloads that row first and
        /// so drops pending marks; if no such row exists, nothing is deleted.
        /// </summary>
        public void Delete()
        {
            if (database != null)
            {
                database.Table("tblLTDelayGroup", "ixLTDelayGroup");
                if (Seek(m_ixLTDelayGroup) == true)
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
            if (m_ixLTDelayGroupSet == true)
            {
                record.Add("ixLTDelayGroup");
                record.Add(m_ixLTDelayGroup);
            }
            if (m_iLTDelayTypeSet == true)
            {
                record.Add("iLTDelayType");
                if (m_iLTDelayTypeNil == true)
                {
                    // A column flagged empty is sent as null and its cached number is not sent;
                    // reads, by contrast, test for DBNull.Value.
                    record.Add(null);
                }
                else
                {
                    record.Add(m_iLTDelayType);
                }
            }
            if (m_dLTDelaySlopeSet == true)
            {
                record.Add("dLTDelaySlope");
                if (m_dLTDelaySlopeNil == true)
                {
                    record.Add(null);
                }
                else
                {
                    record.Add(m_dLTDelaySlope);
                }
            }
            if (m_dLTDelayMinSet == true)
            {
                record.Add("dLTDelayMin");
                if (m_dLTDelayMinNil == true)
                {
                    record.Add(null);
                }
                else
                {
                    record.Add(m_dLTDelayMin);
                }
            }
            if (m_dLTDelayMaxSet == true)
            {
                record.Add("dLTDelayMax");
                if (m_dLTDelayMaxNil == true)
                {
                    record.Add(null);
                }
                else
                {
                    record.Add(m_dLTDelayMax);
                }
            }
            if (m_dLTDelayIncrementSet == true)
            {
                record.Add("dLTDelayIncrement");
                if (m_dLTDelayIncrementNil == true)
                {
                    record.Add(null);
                }
                else
                {
                    record.Add(m_dLTDelayIncrement);
                }
            }
            if (m_dLTDelayWidth1Set == true)
            {
                record.Add("dLTDelayWidth1");
                if (m_dLTDelayWidth1Nil == true)
                {
                    record.Add(null);
                }
                else
                {
                    record.Add(m_dLTDelayWidth1);
                }
            }
            if (m_dLTDelayWidth2Set == true)
            {
                record.Add("dLTDelayWidth2");
                if (m_dLTDelayWidth2Nil == true)
                {
                    record.Add(null);
                }
                else
                {
                    record.Add(m_dLTDelayWidth2);
                }
            }
            if (m_dLTDelayCurrentSet == true)
            {
                record.Add("dLTDelayCurrent");
                if (m_dLTDelayCurrentNil == true)
                {
                    record.Add(null);
                }
                else
                {
                    record.Add(m_dLTDelayCurrent);
                }
            }

            int iRecordSize = record.Count;
            Boolean bUpdateRecord = true;
            // With no column marked, Update returns here, before resetting the mode flags and the
            // edit key.
            if (iRecordSize == 0) { bUpdateRecord = false; }

            if (bUpdateRecord == true)
            {
                // The list is copied into an Object[] of the same length, the alternating
                // name/value shape that TransferData also reads.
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
                    if (database.Table("tblLTDelayGroup", "ixLTDelayGroup") == true)
                    {
                        Object returnedRecord;
                        database.Append(ref writeRecord, false, out returnedRecord);
                        TransferData(ref returnedRecord);
                    }
                }
                else if (m_bEdit == true)
                {
                    // The record was already built above, and that order matters. This Seek loads
                    // the stored row and clears every mark, so building the record afterwards
                    // would send an empty one. If no row has the edit key, there is no Replace,
                    // and the marks are dropped anyway.
                    if (Seek(m_ixLTDelayGroupToEdit) == true)
                    {
                        Object returnedRecord;
                        database.Replace(ref writeRecord, out returnedRecord);
                        // The returned record refreshes the fields; if it is not an Object[], they
                        // keep the stored values this Seek loaded.
                        TransferData(ref returnedRecord);
                    }
                }
            }
            else
            {
                return;
            }
            // Reached after either write attempt, whether or not it succeeded.
            m_bAddNew = false;
            m_bEdit = false;
            clearAllFields();
        }

        /// <summary>
        /// Resets the marks and the edit key only. Cached values and empty flags stay, so an empty
        /// flag survives a write whose returned record omits that column.
        /// </summary>
        void clearAllFields()
        {
            m_ixLTDelayGroupSet = false;
            m_iLTDelayTypeSet = false;
            m_dLTDelaySlopeSet = false;
            m_dLTDelayMinSet = false;
            m_dLTDelayMaxSet = false;
            m_dLTDelayIncrementSet = false;
            m_dLTDelayWidth1Set = false;
            m_dLTDelayWidth2Set = false;
            m_dLTDelayCurrentSet = false;
            m_ixLTDelayGroupToEdit = 0;
        }

        /// <summary>
        /// Copies a returned row into the fields, reading two slots at a time, a column name then
        /// its value. Unknown names are skipped, and a value of the wrong type leaves its field as
        /// it was. Example: ["dLTDelaySlope", DBNull.Value, "iLTDelayType", 2.0] empties
        /// dLTDelaySlope, but iLTDelayType is unchanged because 2.0 is a double, not an int.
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
                        // The key has no DBNull branch; any non-int value, DBNull included, leaves
                        // m_ixLTDelayGroup as it was.
                        if (fieldName == "ixLTDelayGroup")
                        {
                            if (row[index + 1] is int)
                            {
                                m_ixLTDelayGroup = (int)row[index + 1];
                            }
                        }
                        else if (fieldName == "iLTDelayType")
                        {
                            // For each nullable column, DBNull sets the empty flag and zeroes the
                            // value, and a typed value clears the flag. Assigning a value through
                            // the setter also clears it.
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_iLTDelayTypeNil = true;
                                m_iLTDelayType = 0;
                                
                            }
                            else if (row[index + 1] is int)
                            {
                                m_iLTDelayTypeNil = false;
                                m_iLTDelayType = (int)row[index + 1];
                            }
                        }
                        else if (fieldName == "dLTDelaySlope")
                        {
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_dLTDelaySlopeNil = true;
                                m_dLTDelaySlope = 0;
                                
                            }
                            else if (row[index + 1] is double)
                            {
                                m_dLTDelaySlopeNil = false;
                                m_dLTDelaySlope = (double)row[index + 1];
                            }
                        }
                        else if (fieldName == "dLTDelayMin")
                        {
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_dLTDelayMinNil = true;
                                m_dLTDelayMin = 0;
                                
                            }
                            else if (row[index + 1] is double)
                            {
                                m_dLTDelayMinNil = false;
                                m_dLTDelayMin = (double)row[index + 1];
                            }
                        }
                        else if (fieldName == "dLTDelayMax")
                        {
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_dLTDelayMaxNil = true;
                                m_dLTDelayMax = 0;
                                
                            }
                            else if (row[index + 1] is double)
                            {
                                m_dLTDelayMaxNil = false;
                                m_dLTDelayMax = (double)row[index + 1];
                            }
                        }
                        else if (fieldName == "dLTDelayIncrement")
                        {
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_dLTDelayIncrementNil = true;
                                m_dLTDelayIncrement = 0;
                                
                            }
                            else if (row[index + 1] is double)
                            {
                                m_dLTDelayIncrementNil = false;
                                m_dLTDelayIncrement = (double)row[index + 1];
                            }
                        }
                        else if (fieldName == "dLTDelayWidth1")
                        {
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_dLTDelayWidth1Nil = true;
                                m_dLTDelayWidth1 = 0;
                                
                            }
                            else if (row[index + 1] is double)
                            {
                                m_dLTDelayWidth1Nil = false;
                                m_dLTDelayWidth1 = (double)row[index + 1];
                            }
                        }
                        else if (fieldName == "dLTDelayWidth2")
                        {
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_dLTDelayWidth2Nil = true;
                                m_dLTDelayWidth2 = 0;
                                
                            }
                            else if (row[index + 1] is double)
                            {
                                m_dLTDelayWidth2Nil = false;
                                m_dLTDelayWidth2 = (double)row[index + 1];
                            }
                        }
                        else if (fieldName == "dLTDelayCurrent")
                        {
                            if (row[index + 1] == System.DBNull.Value)
                            {
                                m_dLTDelayCurrentNil = true;
                                m_dLTDelayCurrent = 0;
                                
                            }
                            else if (row[index + 1] is double)
                            {
                                m_dLTDelayCurrentNil = false;
                                m_dLTDelayCurrent = (double)row[index + 1];
                            }
                        }
                    }
                }
                // Because marks are cleared here, every read that returns an Object[] discards
                // pending marks, including the Seek inside Edit and Delete.
                clearAllFields();
            }
        }

        /// <summary>
        /// Assigning the key marks it, so AddNew sends it. Left unassigned, it is filled only if
        /// the appended record returns it as an int.
        /// </summary>
        public int ixLTDelayGroup
        {
            get { return m_ixLTDelayGroup; }
            set { m_ixLTDelayGroup = value; m_ixLTDelayGroupSet = true; }
        }

        /// <summary>
        /// Reads 0 while the column is empty, so a stored 0 and an empty column look alike here;
        /// iLTDelayType_IsNil tells them apart.
        /// </summary>
        public int iLTDelayType
        {
            get { if (m_iLTDelayTypeNil == false) { return m_iLTDelayType; } else { return 0; } }
            set { m_iLTDelayType = value; m_iLTDelayTypeNil = false; m_iLTDelayTypeSet = true; }
        }

        /// <summary>
        /// The double getters from here on follow the same rule and return 0 while their column is
        /// flagged empty.
        /// </summary>
        public double dLTDelaySlope
        {
            get { if (m_dLTDelaySlopeNil == false) { return m_dLTDelaySlope; } else { return 0; } }
            set { m_dLTDelaySlope = value; m_dLTDelaySlopeNil = false; m_dLTDelaySlopeSet = true; }
        }

        public double dLTDelayMin
        {
            get { if (m_dLTDelayMinNil == false) { return m_dLTDelayMin; } else { return 0; } }
            set { m_dLTDelayMin = value; m_dLTDelayMinNil = false; m_dLTDelayMinSet = true; }
        }

        public double dLTDelayMax
        {
            get { if (m_dLTDelayMaxNil == false) { return m_dLTDelayMax; } else { return 0; } }
            set { m_dLTDelayMax = value; m_dLTDelayMaxNil = false; m_dLTDelayMaxSet = true; }
        }

        public double dLTDelayIncrement
        {
            get { if (m_dLTDelayIncrementNil == false) { return m_dLTDelayIncrement; } else { return 0; } }
            set { m_dLTDelayIncrement = value; m_dLTDelayIncrementNil = false; m_dLTDelayIncrementSet = true; }
        }

        public double dLTDelayWidth1
        {
            get { if (m_dLTDelayWidth1Nil == false) { return m_dLTDelayWidth1; } else { return 0; } }
            set { m_dLTDelayWidth1 = value; m_dLTDelayWidth1Nil = false; m_dLTDelayWidth1Set = true; }
        }

        public double dLTDelayWidth2
        {
            get { if (m_dLTDelayWidth2Nil == false) { return m_dLTDelayWidth2; } else { return 0; } }
            set { m_dLTDelayWidth2 = value; m_dLTDelayWidth2Nil = false; m_dLTDelayWidth2Set = true; }
        }

        public double dLTDelayCurrent
        {
            get { if (m_dLTDelayCurrentNil == false) { return m_dLTDelayCurrent; } else { return 0; } }
            set { m_dLTDelayCurrent = value; m_dLTDelayCurrentNil = false; m_dLTDelayCurrentSet = true; }
        }

        /// <summary>
        /// Marks the column to be written as null. An assignment made afterwards but before the
        /// write clears the flag, so the number is sent; the reverse order sends null.
        /// </summary>
        public void iLTDelayType_SetNil()
        {
            m_iLTDelayTypeSet = true;
            m_iLTDelayTypeNil = true;
        }

        public void dLTDelaySlope_SetNil()
        {
            m_dLTDelaySlopeSet = true;
            m_dLTDelaySlopeNil = true;
        }

        public void dLTDelayMin_SetNil()
        {
            m_dLTDelayMinSet = true;
            m_dLTDelayMinNil = true;
        }

        public void dLTDelayMax_SetNil()
        {
            m_dLTDelayMaxSet = true;
            m_dLTDelayMaxNil = true;
        }

        public void dLTDelayIncrement_SetNil()
        {
            m_dLTDelayIncrementSet = true;
            m_dLTDelayIncrementNil = true;
        }

        public void dLTDelayWidth1_SetNil()
        {
            m_dLTDelayWidth1Set = true;
            m_dLTDelayWidth1Nil = true;
        }

        public void dLTDelayWidth2_SetNil()
        {
            m_dLTDelayWidth2Set = true;
            m_dLTDelayWidth2Nil = true;
        }

        /// <summary>
        /// As with the other _SetNil methods, nothing is written until AddNew or Edit. A Seek
        /// before then drops the mark, and the empty flag then follows whatever the row read holds
        /// for this column.
        /// </summary>
        public void dLTDelayCurrent_SetNil()
        {
            m_dLTDelayCurrentSet = true;
            m_dLTDelayCurrentNil = true;
        }

        /// <summary>
        /// Each _IsNil method reports the empty state last read from the table, requested through
        /// _SetNil or cleared by assigning a value, whichever came later.
        /// </summary>
        public Boolean iLTDelayType_IsNil()
        {
            return m_iLTDelayTypeNil;
        }

        public Boolean dLTDelaySlope_IsNil()
        {
            return m_dLTDelaySlopeNil;
        }

        public Boolean dLTDelayMin_IsNil()
        {
            return m_dLTDelayMinNil;
        }

        public Boolean dLTDelayMax_IsNil()
        {
            return m_dLTDelayMaxNil;
        }

        public Boolean dLTDelayIncrement_IsNil()
        {
            return m_dLTDelayIncrementNil;
        }

        public Boolean dLTDelayWidth1_IsNil()
        {
            return m_dLTDelayWidth1Nil;
        }

        public Boolean dLTDelayWidth2_IsNil()
        {
            return m_dLTDelayWidth2Nil;
        }

        public Boolean dLTDelayCurrent_IsNil()
        {
            return m_dLTDelayCurrentNil;
        }
    }
}
