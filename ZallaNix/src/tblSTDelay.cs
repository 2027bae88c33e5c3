/*
 * Wraps the tblSTDelay table of a Jet64Lib connection one row at a time. Each column is held in a
 * private field with a changed flag, and the nullable columns also have a null flag. Seek, AddNew,
 * Edit and Delete move the table cursor. AddNew and Edit both run Update, which sends only the
 * changed columns as a flat name/value array and reads the record handed back into the fields
 * through TransferData. Each read through TransferData and each finished Update clears the changed
 * flags, so a write carries only what was assigned since the last read or write.
 */
using Jet64Lib;

namespace ZallaNix
{
    public class tblSTDelay
    {

        //Fields for this table
        public int ixSTDelay
        {
            get
            {
                return this.m_ixSTDelay;
            }

            // Marks the key as changed as well; an Edit after this setter seeks the record under
            // the new key, as Delete does.
            set
            {
                m_ixSTDelay = value;
                m_ixSTDelaySet = true;
            }

        }
        public int ixSTDelayGroup
        {
            get
            {
                return this.m_ixSTDelayGroup;
            }

            set
            {
                m_ixSTDelayGroup = value;
                m_ixSTDelayGroupSet = true;
            }

        }
        /// <summary>
        /// The getter hides the stored text while the null flag is set and returns an empty string.
        /// Assigning here clears that flag, so assigning null stores null with the flag off, and
        /// the getter then returns null.
        /// </summary>
        public string sName
        {
            get
            {
                if (!m_sNameNil)
                    return this.m_sName;
                return "";
            }

            set
            {
                m_sName = value;
                m_sNameNil = false;
                m_sNameSet = true;
            }

        }
        /// <summary>
        /// This column has no null flag. A DBNull read for it matches no branch in TransferData, so
        /// the previous value stays, and Update always sends the number itself.
        /// </summary>
        public double dTimeMin
        {
            get
            {
                return this.m_dTimeMin;
            }

            set
            {
                m_dTimeMin = value;
                m_dTimeMinSet = true;
            }

        }
        /// <summary>
        /// The getter returns 0 while the null flag is set, so 0 from here cannot tell a stored
        /// zero from a null; dTimeMax_IsNil can. Setting a value clears the flag and marks the
        /// column for the next write.
        /// </summary>
        public double dTimeMax
        {
            get
            {
                if (!m_dTimeMaxNil)
                    return this.m_dTimeMax;
                return (double)0;
            }

            set
            {
                m_dTimeMax = value;
                m_dTimeMaxNil = false;
                m_dTimeMaxSet = true;
            }

        }
        public double dCurrentMin
        {
            get
            {
                if (!m_dCurrentMinNil)
                    return this.m_dCurrentMin;
                return (double)0;
            }

            set
            {
                m_dCurrentMin = value;
                m_dCurrentMinNil = false;
                m_dCurrentMinSet = true;
            }

        }
        public double dCurrentMax
        {
            get
            {
                if (!m_dCurrentMaxNil)
                    return this.m_dCurrentMax;
                return (double)0;
            }

            set
            {
                m_dCurrentMax = value;
                m_dCurrentMaxNil = false;
                m_dCurrentMaxSet = true;
            }

        }
        public double dSlopeMin
        {
            get
            {
                if (!m_dSlopeMinNil)
                    return this.m_dSlopeMin;
                return (double)0;
            }

            set
            {
                m_dSlopeMin = value;
                m_dSlopeMinNil = false;
                m_dSlopeMinSet = true;
            }

        }
        public double dSlopeMax
        {
            get
            {
                if (!m_dSlopeMaxNil)
                    return this.m_dSlopeMax;
                return (double)0;
            }

            set
            {
                m_dSlopeMax = value;
                m_dSlopeMaxNil = false;
                m_dSlopeMaxSet = true;
            }

        }

        //Constructor
        public tblSTDelay(DBConnection _db)
        {

            // The connection may be null. Each method that touches the database checks it and then
            // does nothing, and Seek returns false.
            database = _db;

            m_bAddNew = false;
            m_bEdit = false;
            m_ixSTDelayToEdit = 0;
            m_ixSTDelay = 0;
            m_ixSTDelayGroup = 0;
            m_sName = "";
            m_dTimeMin = 0;
            m_dTimeMax = 0;
            m_dCurrentMin = 0;
            m_dCurrentMax = 0;
            m_dSlopeMin = 0;
            m_dSlopeMax = 0;

            // The values are zeroed above and the null flags keep the bool default of false. This
            // call resets the changed flags, so a new object reports no column as null, and an
            // AddNew made at once writes nothing.
            clearAllFields();

        }

        //Functions to move the table cursor
        public bool Seek(int index)
        {
            if ((database != null))
            {
                // Selects the table on its ixSTDelay index on every call, which replaces any index
                // chosen through SetCurrentIndex before the key lookup.
                database.Table("tblSTDelay", "ixSTDelay");
                object objindex = index;
                object passedRecord;
                // On a match the found record is copied into the fields, which also drops any
                // pending assignments. On no match the fields stay as they were and the method
                // returns false.
                if (database.Seek(ref objindex, out passedRecord))
                {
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
                database.CloseTable("tblSTDelay");
                return;
            }

        }

        /// <summary>
        /// The chosen index holds only until the next Seek, Edit, Delete or AddNew, because each of
        /// them selects the ixSTDelay index again.
        /// </summary>
        public void SetCurrentIndex(string sIndex)
        {
            if ((database != null))
            {
                database.Table("tblSTDelay", sIndex);
                return;
            }

        }

        /// <summary>
        /// Writes the assigned columns as a new row. If nothing has been assigned since the last
        /// read or write, Update returns before touching the table.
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
            // Uses the current key; assigning ixSTDelay before Edit moves the target to the row
            // with the new key.
            m_ixSTDelayToEdit = m_ixSTDelay;
            Update();

        }

        public void Delete()
        {
            if ((database != null))
            {
                database.Table("tblSTDelay", "ixSTDelay");
                // Seek first reloads the row into the fields, which clears pending assignments. If
                // no row has this key, the method returns without deleting anything.
                if (Seek(m_ixSTDelay))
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

            // The list holds alternating names and values in column order. For example,
            // ixSTDelayGroup = 3 followed by dTimeMax_SetNil() gives {"ixSTDelayGroup", 3,
            // "dTimeMax", null}, which is four entries.
            System.Collections.Generic.IList<object> passedList = new System.Collections.Generic.List<object>();

            // The key is added only when it was assigned, so an Edit made without assigning the
            // key leaves it out of the array passed to Replace.
            if (m_ixSTDelaySet)
            {
                passedList.Add("ixSTDelay");
                passedList.Add(m_ixSTDelay);
            }

            if (m_ixSTDelayGroupSet)
            {
                passedList.Add("ixSTDelayGroup");
                passedList.Add(m_ixSTDelayGroup);
            }

            if (m_sNameSet)
            {
                passedList.Add("sName");
                // A nulled column is sent as a plain null, not as DBNull, while TransferData looks
                // for DBNull when reading.
                if (m_sNameNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_sName);
                }

            }

            if (m_dTimeMinSet)
            {
                passedList.Add("dTimeMin");
                passedList.Add(m_dTimeMin);
            }

            if (m_dTimeMaxSet)
            {
                passedList.Add("dTimeMax");
                if (m_dTimeMaxNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dTimeMax);
                }

            }

            if (m_dCurrentMinSet)
            {
                passedList.Add("dCurrentMin");
                if (m_dCurrentMinNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dCurrentMin);
                }

            }

            if (m_dCurrentMaxSet)
            {
                passedList.Add("dCurrentMax");
                if (m_dCurrentMaxNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dCurrentMax);
                }

            }

            if (m_dSlopeMinSet)
            {
                passedList.Add("dSlopeMin");
                if (m_dSlopeMinNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSlopeMin);
                }

            }

            if (m_dSlopeMaxSet)
            {
                passedList.Add("dSlopeMax");
                if (m_dSlopeMaxNil)
                {
                    passedList.Add(null);
                }
                else
                {
                    passedList.Add(m_dSlopeMax);
                }

            }

            int lCount = passedList.Count;
            bool bReturn = true;
            // With nothing to send, the method returns at once and leaves the mode flags as they
            // were. The next AddNew or Edit sets both of them again anyway.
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
            // Copies the list into an object array and boxes it as an object, which is the form
            // Append and Replace take by reference.
            foreach (object o in passedList)
            {
                saNames[i] = o;
                i++;
            }

            objName = saNames;

            if (m_bAddNew)
            {
                // Append runs only when the table can be selected on its ixSTDelay index. The
                // record it hands back is read into the fields, so the getters then show what that
                // record holds.
                if (database.Table("tblSTDelay", "ixSTDelay"))
                {
                    object passedRecord;
                    database.Append(ref objName, false, out passedRecord);
                    TransferData(ref passedRecord);
                }

            }
            else if (m_bEdit)
            {
                // The array must be built before this seek. Seek reads the current row into the
                // same fields and clears the changed flags, so building the array afterwards would
                // lose the new values. The record from Replace then overwrites those fields again.
                if (Seek(m_ixSTDelayToEdit))
                {
                    object newRecord;
                    database.Replace(ref objName, out newRecord);
                    TransferData(ref newRecord);
                }

            }

            // Runs whether or not a write happened, so a failed seek also drops the pending
            // assignments.
            m_bAddNew = false;
            m_bEdit = false;
            clearAllFields();

        }

        //Clears all fields
        private void clearAllFields()
        {
            // Resets only the changed flags and the edit target. The values and null flags stay,
            // so the getters keep returning the last data read or assigned.
            m_ixSTDelaySet = false;
            m_ixSTDelayGroupSet = false;
            m_sNameSet = false;
            m_dTimeMinSet = false;
            m_dTimeMaxSet = false;
            m_dCurrentMinSet = false;
            m_dCurrentMaxSet = false;
            m_dSlopeMinSet = false;
            m_dSlopeMaxSet = false;
            m_ixSTDelayToEdit = 0;

        }

        //Transfers data from database passedRecord
        private void TransferData(ref object passedRecord)
        {
            // Anything other than an object array leaves every field and changed flag untouched.
            if ((passedRecord is object[]))
            {
                object[] returnRecord = passedRecord as object[];
                // Reads the record as name/value pairs, two entries at a time. For example,
                // {"sName", "A", "dTimeMin", 2.5} sets m_sName at i = 0 and m_dTimeMin at i = 2.
                // The array is expected to have an even length.
                for (int i = 0; (i
                    < returnRecord.Length); i = (i + 2))
                {
                    // A non-string entry where a name belongs skips that pair, and names that
                    // match no column fall through the chain below unused.
                    if (!(returnRecord[i] is string))
                    {
                        continue;
                    }

                    string sFieldName = returnRecord[i] as string;
                    if ((sFieldName == "ixSTDelay"))
                    {
                        // The type check is exact, so a boxed value of any other numeric type
                        // leaves the field as it was.
                        if ((returnRecord[i + 1] is int))
                        {
                            m_ixSTDelay = ((int)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "ixSTDelayGroup"))
                    {
                        if ((returnRecord[i + 1] is int))
                        {
                            m_ixSTDelayGroup = ((int)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "sName"))
                    {
                        // DBNull marks the column null and blanks the value. Any other non-string
                        // value matches neither branch and changes nothing.
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_sNameNil = true;
                            m_sName = "";
                        }
                        else if ((returnRecord[i + 1] is string))
                        {
                            m_sNameNil = false;
                            m_sName = ((string)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dTimeMin"))
                    {
                        if ((returnRecord[i + 1] is double))
                        {
                            m_dTimeMin = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dTimeMax"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dTimeMaxNil = true;
                            m_dTimeMax = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dTimeMaxNil = false;
                            m_dTimeMax = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dCurrentMin"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dCurrentMinNil = true;
                            m_dCurrentMin = (double)0;
                        }
                        else if((returnRecord[i + 1] is double))
                        {
                            m_dCurrentMinNil = false;
                            m_dCurrentMin = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dCurrentMax"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dCurrentMaxNil = true;
                            m_dCurrentMax = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dCurrentMaxNil = false;
                            m_dCurrentMax = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSlopeMin"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSlopeMinNil = true;
                            m_dSlopeMin = (double)0;
                        }
                        else if ((returnRecord[i + 1] is double))
                        {
                            m_dSlopeMinNil = false;
                            m_dSlopeMin = ((double)(returnRecord[i + 1]));
                        }

                    }
                    else if ((sFieldName == "dSlopeMax"))
                    {
                        if ((returnRecord[i + 1] == System.DBNull.Value))
                        {
                            m_dSlopeMaxNil = true;
                            m_dSlopeMax = (double)0;
                        }
                        else if((returnRecord[i + 1] is double))
                        {
                            m_dSlopeMaxNil = false;
                            m_dSlopeMax = ((double)(returnRecord[i + 1]));
                        }

                    }

                }

                // Sits after the loop, so every successful read ends with no pending assignments,
                // including the reads done inside Seek and Update.
                clearAllFields();

            }

        }

        /// <summary>
        /// Marks the name to be written as null on the next AddNew or Edit, and until a name is
        /// assigned the getter returns an empty string.
        /// </summary>
        public void sName_SetNil()
        {
            m_sNameSet = true;
            m_sNameNil = true;
        }

        /// <summary>
        /// Sets only the two flags. The stored number stays, but the getter returns 0 until a value
        /// is assigned or a non-null value is read.
        /// </summary>
        public void dTimeMax_SetNil()
        {
            m_dTimeMaxSet = true;
            m_dTimeMaxNil = true;
        }

        public void dCurrentMin_SetNil()
        {
            m_dCurrentMinSet = true;
            m_dCurrentMinNil = true;
        }

        public void dCurrentMax_SetNil()
        {
            m_dCurrentMaxSet = true;
            m_dCurrentMaxNil = true;
        }

        public void dSlopeMin_SetNil()
        {
            m_dSlopeMinSet = true;
            m_dSlopeMinNil = true;
        }

        public void dSlopeMax_SetNil()
        {
            m_dSlopeMaxSet = true;
            m_dSlopeMaxNil = true;
        }

        /// <summary>
        /// Reports the null flag as left by the last assignment, SetNil call or read, which may
        /// differ from what the table holds now.
        /// </summary>
        public bool sName_IsNil()
        {
            return m_sNameNil;
        }

        public bool dTimeMax_IsNil()
        {
            return m_dTimeMaxNil;
        }

        public bool dCurrentMin_IsNil()
        {
            return m_dCurrentMinNil;
        }

        public bool dCurrentMax_IsNil()
        {
            return m_dCurrentMaxNil;
        }

        public bool dSlopeMin_IsNil()
        {
            return m_dSlopeMinNil;
        }

        public bool dSlopeMax_IsNil()
        {
            return m_dSlopeMaxNil;
        }

        //Private variables for table fields
        private Jet64Lib.DBConnection database;
        private int m_ixSTDelay;
        private int m_ixSTDelayGroup;
        private string m_sName;
        /// <summary>
        /// Only the nullable columns have null flags; ixSTDelay, ixSTDelayGroup and dTimeMin have
        /// none.
        /// </summary>
        private bool m_sNameNil;
        private double m_dTimeMin;
        private double m_dTimeMax;
        private bool m_dTimeMaxNil;
        private double m_dCurrentMin;
        private bool m_dCurrentMinNil;
        private double m_dCurrentMax;
        private bool m_dCurrentMaxNil;
        private double m_dSlopeMin;
        private bool m_dSlopeMinNil;
        private double m_dSlopeMax;
        private bool m_dSlopeMaxNil;

        //Variables to store state
        private bool m_bAddNew;
        /// <summary>
        /// AddNew and Edit each set one mode flag and clear the other before calling Update, which
        /// clears both after any non-empty write attempt.
        /// </summary>
        private bool m_bEdit;
        /// <summary>
        /// Holds the key that Edit captures for Update to seek. clearAllFields resets it to 0.
        /// </summary>
        private int m_ixSTDelayToEdit;
        /// <summary>
        /// Changed flags are set by the setters and SetNil calls and read by Update to choose which
        /// columns to send. They are cleared after each read or write.
        /// </summary>
        private bool m_ixSTDelaySet;
        private bool m_ixSTDelayGroupSet;
        private bool m_sNameSet;
        private bool m_dTimeMinSet;
        private bool m_dTimeMaxSet;
        private bool m_dCurrentMinSet;
        private bool m_dCurrentMaxSet;
        private bool m_dSlopeMinSet;
        private bool m_dSlopeMaxSet;

    }

}
