/*
 * Wraps the tblSTDelayGroup table of a Jet64Lib connection one row at a time. Each column has a
 * private value, a changed flag and, except for the ixSTDelayGroup key, a null flag. Seek reads a
 * row by key. AddNew and Edit go through Update, which collects the changed columns into a
 * name/value array and passes it to Append or Replace. The record returned by those calls and by
 * Seek is read back by TransferData, which refreshes the values and clears the changed flags, so
 * assignments made before a Seek never reach a later write.
 */
using Jet64Lib;

namespace ZallaNix
{
    /// <summary>
    /// Has no access modifier, so the class is internal to its assembly.
    /// </summary>
    class tblSTDelayGroup
    {

        //Fields for this table
        public int ixSTDelayGroup
        {
            get
            {
                return this.m_ixSTDelayGroup;
            }

            // Setting the key marks it for writing. An Edit after a key change seeks the record
            // under the new key, as Delete does.
            set
            {
                m_ixSTDelayGroup = value;
                m_ixSTDelayGroupSet = true;
            }

        }
        /// <summary>
        /// The getter returns 0 while the column is nulled, so a stored type of 0 and a null look
        /// the same here; iSTDelayType_IsNil tells them apart.
        /// </summary>
        public int iSTDelayType
        {
            get
            {
                if (!m_iSTDelayTypeNil)
                    return this.m_iSTDelayType;
                return 0;
            }

            // The cleared flag is reset here, so a value set after iSTDelayType_SetNil is written.
            set
            {
                m_iSTDelayType = value;
                m_iSTDelayTypeNil = false;
                m_iSTDelayTypeSet = true;
            }

        }
        /// <summary>
        /// Each double column below follows the same pattern. The getter returns 0 while nulled,
        /// and the setter stores the value, clears the null flag and marks the column for the next
        /// AddNew or Edit.
        /// </summary>
        public double dSTDelayMin
        {
            get
            {
                if (!m_dSTDelayMinNil)
                    return this.m_dSTDelayMin;
                return (double)0;
            }

            set
            {
                m_dSTDelayMin = value;
                m_dSTDelayMinNil = false;
                m_dSTDelayMinSet = true;
            }

        }
        public double dSTDelayMax
        {
            get
            {
                if (!m_dSTDelayMaxNil)
                    return this.m_dSTDelayMax;
                return (double)0;
            }

            set
            {
                m_dSTDelayMax = value;
                m_dSTDelayMaxNil = false;
                m_dSTDelayMaxSet = true;
            }

        }
        /// <summary>
        /// Assigning 0 differs from nulling. Assigning 0 sends the number 0, while
        /// dSTDelayIncrement_SetNil sends null, yet the getter returns 0 in both cases.
        /// </summary>
        public double dSTDelayIncrement
        {
            get
            {
                if (!m_dSTDelayIncrementNil)
                    return this.m_dSTDelayIncrement;
                return (double)0;
            }

            set
            {
                m_dSTDelayIncrement = value;
                m_dSTDelayIncrementNil = false;
                m_dSTDelayIncrementSet = true;
            }

        }
        public double dSTDelayWidth
        {
            get
            {
                if (!m_dSTDelayWidthNil)
                    return this.m_dSTDelayWidth;
                return (double)0;
            }

            set
            {
                m_dSTDelayWidth = value;
                m_dSTDelayWidthNil = false;
                m_dSTDelayWidthSet = true;
            }

        }
        /// <summary>
        /// Like every other column, this one reaches the table only through AddNew or Edit;
        /// assigning it alone writes nothing.
        /// </summary>
        public double dSTDelayWidthNeg
        {
            get
            {
                if (!m_dSTDelayWidthNegNil)
                    return this.m_dSTDelayWidthNeg;
                return (double)0;
            }

            set
            {
                m_dSTDelayWidthNeg = value;
                m_dSTDelayWidthNegNil = false;
                m_dSTDelayWidthNegSet = true;
            }

        }
        public double dSTDelayWidthNegMin
        {
            get
            {
                if (!m_dSTDelayWidthNegMinNil)
                    return this.m_dSTDelayWidthNegMin;
                return (double)0;
            }

            set
            {
                m_dSTDelayWidthNegMin = value;
                m_dSTDelayWidthNegMinNil = false;
                m_dSTDelayWidthNegMinSet = true;
            }

        }
        public double dSTDelayWidthPos
        {
            get
            {
                if (!m_dSTDelayWidthPosNil)
                    return this.m_dSTDelayWidthPos;
                return (double)0;
            }

            set
            {
                m_dSTDelayWidthPos = value;
                m_dSTDelayWidthPosNil = false;
                m_dSTDelayWidthPosSet = true;
            }

        }
        public double dSTDelayWidthPosMin
        {
            get
            {
                if (!m_dSTDelayWidthPosMinNil)
                    return this.m_dSTDelayWidthPosMin;
                return (double)0;
            }

            set
            {
                m_dSTDelayWidthPosMin = value;
                m_dSTDelayWidthPosMinNil = false;
                m_dSTDelayWidthPosMinSet = true;
            }

        }
        public double dSTDelayTime
        {
            get
            {
                if (!m_dSTDelayTimeNil)
                    return this.m_dSTDelayTime;
                return (double)0;
            }

            set
            {
                m_dSTDelayTime = value;
                m_dSTDelayTimeNil = false;
                m_dSTDelayTimeSet = true;
            }

        }

        //Constructor
        public tblSTDelayGroup(DBConnection _db)
        {

            // The connection may be null. Seek then returns false, and Close, SetCurrentIndex,
            // Delete and Update return without doing anything.
            database = _db;

            m_bAddNew = false;
            m_bEdit = false;
            m_ixSTDelayGroupToEdit = 0;
            m_ixSTDelayGroup = 0;
            m_iSTDelayType = 0;
            m_dSTDelayMin = 0;
            m_dSTDelayMax = 0;
            m_dSTDelayIncrement = 0;
            m_dSTDelayWidth = 0;
            m_dSTDelayWidthNeg = 0;
            m_dSTDelayWidthNegMin = 0;
            m_dSTDelayWidthPos = 0;
            m_dSTDelayWidthPosMin = 0;
            m_dSTDelayTime = 0;

            // The values are zeroed above, and every null flag keeps the bool default of false.
            // Clearing the changed flags means an immediate AddNew finds nothing to send and
            // returns early.
            clearAllFields();

        }

        //Functions to move the table cursor
        public bool Seek(int index)
        {
            if ((database != null))
            {
                // Reselects the ixSTDelayGroup index on every call, so the lookup always uses the
                // key, whatever SetCurrentIndex chose before.
                database.Table("tblSTDelayGroup", "ixSTDelayGroup");
                object objindex = index;
                object passedRecord;
                // The key is boxed into an object because the lookup takes it by reference. A miss
                // returns false and leaves the fields as they were.
                if (database.Seek(ref objindex, out passedRecord))
                {
                    // Overwrites each column present in the found record and clears the changed
                    // flags, so values assigned before the Seek are lost.
                    TransferData(ref passedRecord);
                    return true;
                }

            }
            return false;

        }

        //Close cursor
        public void Close()
        {
            if ((database != null))
            {
                database.CloseTable("tblSTDelayGroup");
                return;
            }

        }

        /// <summary>
        /// The index name is passed on unchecked. It stays in effect only until Seek, Edit, Delete
        /// or AddNew selects the ixSTDelayGroup index again.
        /// </summary>
        public void SetCurrentIndex(string sIndex)
        {
            if ((database != null))
            {
                database.Table("tblSTDelayGroup", sIndex);
                return;
            }

        }

        /// <summary>
        /// Forces add mode, whatever an earlier call left, and writes at once. Nothing is buffered
        /// between this call and Update.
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
            // Uses the current key; assigning ixSTDelayGroup before Edit moves the target to the
            // row with the new key.
            m_ixSTDelayGroupToEdit = m_ixSTDelayGroup;
            Update();

        }

        public void Delete()
        {
            if ((database != null))
            {
                database.Table("tblSTDelayGroup", "ixSTDelayGroup");
                // Seek loads the row before the delete, which clears pending assignments. If no
                // row has this key, nothing is deleted.
                if (Seek(m_ixSTDelayGroup))
                {
                    database.Delete();
                }

            }

        }

        private void Update()
        {
            if ((database == null))
            {
                return;
            }

            // Entries alternate name then value. For example, dSTDelayMin = 0.5 followed by
            // dSTDelayTime_SetNil() gives {"dSTDelayMin", 0.5, "dSTDelayTime", null}: four
            // entries, or two columns.
            System.Collections.Generic.IList<object> passedList = new System.Collections.Generic.List<object>();

            // The key has no null flag and is sent only after it has been assigned, so a plain
            // Edit leaves it out of the array.
            if (m_ixSTDelayGroupSet)
            {
                passedList.Add("ixSTDelayGroup");
                passedList.Add(m_ixSTDelayGroup);
            }

            if (m_iSTDelayTypeSet)
            {
                passedList.Add("iSTDelayType");
                // Null is sent as a plain null for a nulled column, while reads recognise nulls as
                // DBNull.
                if (m_iSTDelayTypeNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_iSTDelayType);
                }

            }

            if (m_dSTDelayMinSet)
            {
                passedList.Add("dSTDelayMin");
                if (m_dSTDelayMinNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSTDelayMin);
                }

            }

            if (m_dSTDelayMaxSet)
            {
                passedList.Add("dSTDelayMax");
                if (m_dSTDelayMaxNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSTDelayMax);
                }

            }

            if (m_dSTDelayIncrementSet)
            {
                passedList.Add("dSTDelayIncrement");
                if (m_dSTDelayIncrementNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSTDelayIncrement);
                }

            }

            if (m_dSTDelayWidthSet)
            {
                passedList.Add("dSTDelayWidth");
                if (m_dSTDelayWidthNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSTDelayWidth);
                }

            }

            if (m_dSTDelayWidthNegSet)
            {
                passedList.Add("dSTDelayWidthNeg");
                if (m_dSTDelayWidthNegNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSTDelayWidthNeg);
                }

            }

            if (m_dSTDelayWidthNegMinSet)
            {
                passedList.Add("dSTDelayWidthNegMin");
                if (m_dSTDelayWidthNegMinNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSTDelayWidthNegMin);
                }

            }

            if (m_dSTDelayWidthPosSet)
            {
                passedList.Add("dSTDelayWidthPos");
                if (m_dSTDelayWidthPosNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSTDelayWidthPos);
                }

            }

            if (m_dSTDelayWidthPosMinSet)
            {
                passedList.Add("dSTDelayWidthPosMin");
                if (m_dSTDelayWidthPosMinNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSTDelayWidthPosMin);
                }

            }

            if (m_dSTDelayTimeSet)
            {
                passedList.Add("dSTDelayTime");
                if (m_dSTDelayTimeNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSTDelayTime);
                }

            }

            int lCount = passedList.Count;
            bool bReturn = true;
            // An empty list means no column was assigned. The method then returns before any
            // database call and without clearing the mode flags, which the next AddNew or Edit
            // sets again.
            if ((lCount == 0))
            {
                bReturn = false;
            }

            if ((bReturn == false))
            {
                return;
            }

            object objName;
            object[] saNames = new object[lCount];
            int i = 0;
            // Copies the entries in order into an object array, then boxes the array into objName
            // for the by-reference calls below.
            foreach (object o in passedList)
            {
                saNames[i] = o;
                i++;
            }

            objName = saNames;

            if (m_bAddNew)
            {
                // The append is attempted only if the table can be selected on the ixSTDelayGroup
                // index. Otherwise nothing is written, but the flags are still cleared below.
                if (database.Table("tblSTDelayGroup", "ixSTDelayGroup"))
                {
                    object passedRecord;
                    database.Append(ref objName, false, out passedRecord);
                    // Reads the appended record back, so the getters show what it holds, and
                    // clears the changed flags.
                    TransferData(ref passedRecord);
                }

            }
            else if (m_bEdit)
            {
                // The array was built before this seek because Seek reads the row into the same
                // fields and clears the changed flags. For example, after Seek(7), dSTDelayWidth =
                // 1.25 and Edit(), the array is {"dSTDelayWidth", 1.25}; Seek(7) then reloads the
                // row, and Replace receives the 1.25.
                if (Seek(m_ixSTDelayGroupToEdit))
                {
                    object newRecord;
                    // The record from Replace is read into the fields, replacing the values just
                    // loaded by the seek.
                    database.Replace(ref objName, out newRecord);
                    TransferData(ref newRecord);
                }

            }

            // Runs even when the seek or the table selection failed, so those pending assignments
            // are dropped as well.
            m_bAddNew = false;
            m_bEdit = false;
            clearAllFields();

        }

        //Clears all fields
        private void clearAllFields()
        {
            // Only the changed flags and the edit target are reset. The values and null flags
            // remain for the getters and IsNil calls.
            m_ixSTDelayGroupSet = false;
            m_iSTDelayTypeSet = false;
            m_dSTDelayMinSet = false;
            m_dSTDelayMaxSet = false;
            m_dSTDelayIncrementSet = false;
            m_dSTDelayWidthSet = false;
            m_dSTDelayWidthNegSet = false;
            m_dSTDelayWidthNegMinSet = false;
            m_dSTDelayWidthPosSet = false;
            m_dSTDelayWidthPosMinSet = false;
            m_dSTDelayTimeSet = false;
            // Edit sets the target again before each Update, so this reset is overwritten before
            // the target is next read.
            m_ixSTDelayGroupToEdit = 0;

        }

        //Transfers data from database passedRecord
        private void TransferData(ref object passedRecord)
        {
            // A record that is not an object array leaves every field and changed flag as it was.
            if ((passedRecord is object[]))
            {
                object[] returnRecord = passedRecord as object[];
                // Steps two entries at a time over name/value pairs. For example,
                // {"ixSTDelayGroup", 4, "iSTDelayType", DBNull} sets the key to 4 at i = 0 and
                // nulls the type at i = 2. The array is expected to have an even length.
                for (int i = 0; (i
                    < returnRecord.Length); i = (i + 2))
                {
                    // A pair whose name entry is not a string is skipped, and a string matching no
                    // column falls through every branch.
                    if (!(returnRecord[i] is string))
                    {
                        continue;
                    }

                    string sFieldName = returnRecord[i] as string;
                    if ((sFieldName == "ixSTDelayGroup"))
                    {
                        // The key has no null branch, so a DBNull or a non-int value leaves the
                        // previous key in place.
                        if ((returnRecord[i + 1] is int))
                        {
                            m_ixSTDelayGroup = ((int)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "iSTDelayType"))
                    {
                        // DBNull sets the null flag and zeroes the value. Only a boxed int is
                        // taken as a value; any other type leaves both unchanged.
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_iSTDelayTypeNil = true;
                            m_iSTDelayType = 0;
                        }
                        else if ((returnRecord[i + 1] is int))
                        {
                            m_iSTDelayTypeNil = false;
                            m_iSTDelayType = ((int)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSTDelayMin"))
                    {
                        // Each double column below reads the same way: DBNull nulls it and zeroes
                        // it, a boxed double sets it and clears the flag, and any other type is
                        // ignored.
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSTDelayMinNil = true;
                            m_dSTDelayMin = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dSTDelayMinNil = false;
                            m_dSTDelayMin = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSTDelayMax"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSTDelayMaxNil = true;
                            m_dSTDelayMax = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dSTDelayMaxNil = false;
                            m_dSTDelayMax = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSTDelayIncrement"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSTDelayIncrementNil = true;
                            m_dSTDelayIncrement = (double)0;
                        }
                        else if((returnRecord[i + 1] is double))
                        {
                            m_dSTDelayIncrementNil = false;
                            m_dSTDelayIncrement = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSTDelayWidth"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSTDelayWidthNil = true;
                            m_dSTDelayWidth = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dSTDelayWidthNil = false;
                            m_dSTDelayWidth = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSTDelayWidthNeg"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSTDelayWidthNegNil = true;
                            m_dSTDelayWidthNeg = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dSTDelayWidthNegNil = false;
                            m_dSTDelayWidthNeg = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSTDelayWidthNegMin"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSTDelayWidthNegMinNil = true;
                            m_dSTDelayWidthNegMin = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dSTDelayWidthNegMinNil = false;
                            m_dSTDelayWidthNegMin = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSTDelayWidthPos"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSTDelayWidthPosNil = true;
                            m_dSTDelayWidthPos = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dSTDelayWidthPosNil = false;
                            m_dSTDelayWidthPos = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSTDelayWidthPosMin"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSTDelayWidthPosMinNil = true;
                            m_dSTDelayWidthPosMin = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dSTDelayWidthPosMinNil = false;
                            m_dSTDelayWidthPosMin = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSTDelayTime"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSTDelayTimeNil = true;
                            m_dSTDelayTime = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dSTDelayTimeNil = false;
                            m_dSTDelayTime = ((double)(returnRecord[i + 1]));
                        }

                    }

                }

                // Runs once after the whole record has been read, so a Seek, Append or Replace
                // always leaves no column marked for writing.
                clearAllFields();

            }

        }

        /// <summary>
        /// Marks the type to be written as null on the next write. Until a value is assigned or a
        /// record is read again, the getter returns zero.
        /// </summary>
        public void iSTDelayType_SetNil()
        {
            m_iSTDelayTypeSet = true;
            m_iSTDelayTypeNil = true;
        }

        /// <summary>
        /// Sets only the flags. The stored number is kept but hidden by the getter until a value is
        /// assigned or a non-null value is read.
        /// </summary>
        public void dSTDelayMin_SetNil()
        {
            m_dSTDelayMinSet = true;
            m_dSTDelayMinNil = true;
        }

        public void dSTDelayMax_SetNil()
        {
            m_dSTDelayMaxSet = true;
            m_dSTDelayMaxNil = true;
        }

        public void dSTDelayIncrement_SetNil()
        {
            m_dSTDelayIncrementSet = true;
            m_dSTDelayIncrementNil = true;
        }

        public void dSTDelayWidth_SetNil()
        {
            m_dSTDelayWidthSet = true;
            m_dSTDelayWidthNil = true;
        }

        public void dSTDelayWidthNeg_SetNil()
        {
            m_dSTDelayWidthNegSet = true;
            m_dSTDelayWidthNegNil = true;
        }

        public void dSTDelayWidthNegMin_SetNil()
        {
            m_dSTDelayWidthNegMinSet = true;
            m_dSTDelayWidthNegMinNil = true;
        }

        public void dSTDelayWidthPos_SetNil()
        {
            m_dSTDelayWidthPosSet = true;
            m_dSTDelayWidthPosNil = true;
        }

        public void dSTDelayWidthPosMin_SetNil()
        {
            m_dSTDelayWidthPosMinSet = true;
            m_dSTDelayWidthPosMinNil = true;
        }

        public void dSTDelayTime_SetNil()
        {
            m_dSTDelayTimeSet = true;
            m_dSTDelayTimeNil = true;
        }

        /// <summary>
        /// Reflects the last assignment, SetNil call or read on this object, which may differ from
        /// the row in the table.
        /// </summary>
        public bool iSTDelayType_IsNil()
        {
            return m_iSTDelayTypeNil;
        }

        public bool dSTDelayMin_IsNil()
        {
            return m_dSTDelayMinNil;
        }

        public bool dSTDelayMax_IsNil()
        {
            return m_dSTDelayMaxNil;
        }

        public bool dSTDelayIncrement_IsNil()
        {
            return m_dSTDelayIncrementNil;
        }

        public bool dSTDelayWidth_IsNil()
        {
            return m_dSTDelayWidthNil;
        }

        public bool dSTDelayWidthNeg_IsNil()
        {
            return m_dSTDelayWidthNegNil;
        }

        public bool dSTDelayWidthNegMin_IsNil()
        {
            return m_dSTDelayWidthNegMinNil;
        }

        public bool dSTDelayWidthPos_IsNil()
        {
            return m_dSTDelayWidthPosNil;
        }

        public bool dSTDelayWidthPosMin_IsNil()
        {
            return m_dSTDelayWidthPosMinNil;
        }

        public bool dSTDelayTime_IsNil()
        {
            return m_dSTDelayTimeNil;
        }

        //Private variables for table fields
        private Jet64Lib.DBConnection database;
        private int m_ixSTDelayGroup;
        private int m_iSTDelayType;
        /// <summary>
        /// Each nullable column pairs its value with a null flag. The getters consult the flag, and
        /// TransferData and the SetNil methods set it.
        /// </summary>
        private bool m_iSTDelayTypeNil;
        private double m_dSTDelayMin;
        private bool m_dSTDelayMinNil;
        private double m_dSTDelayMax;
        private bool m_dSTDelayMaxNil;
        private double m_dSTDelayIncrement;
        private bool m_dSTDelayIncrementNil;
        private double m_dSTDelayWidth;
        private bool m_dSTDelayWidthNil;
        private double m_dSTDelayWidthNeg;
        private bool m_dSTDelayWidthNegNil;
        private double m_dSTDelayWidthNegMin;
        private bool m_dSTDelayWidthNegMinNil;
        private double m_dSTDelayWidthPos;
        private bool m_dSTDelayWidthPosNil;
        private double m_dSTDelayWidthPosMin;
        private bool m_dSTDelayWidthPosMinNil;
        private double m_dSTDelayTime;
        private bool m_dSTDelayTimeNil;

        //Variables to store state
        private bool m_bAddNew;
        /// <summary>
        /// AddNew and Edit set one of the two mode flags before calling Update, and Update clears
        /// both once it passes the empty-list check.
        /// </summary>
        private bool m_bEdit;
        /// <summary>
        /// Holds the key that Edit captures for Update to seek. clearAllFields resets it to 0.
        /// </summary>
        private int m_ixSTDelayGroupToEdit;
        /// <summary>
        /// Changed flags are set by the setters and SetNil methods and read by Update to pick the
        /// columns to send. They are cleared after every read or write.
        /// </summary>
        private bool m_ixSTDelayGroupSet;
        private bool m_iSTDelayTypeSet;
        private bool m_dSTDelayMinSet;
        private bool m_dSTDelayMaxSet;
        private bool m_dSTDelayIncrementSet;
        private bool m_dSTDelayWidthSet;
        private bool m_dSTDelayWidthNegSet;
        private bool m_dSTDelayWidthNegMinSet;
        private bool m_dSTDelayWidthPosSet;
        private bool m_dSTDelayWidthPosMinSet;
        private bool m_dSTDelayTimeSet;

    }

}
