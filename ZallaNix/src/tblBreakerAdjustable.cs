/*
 * Keeps an in-memory copy of one tblBreakerAdjustable row and moves it to and from the table
 * through a Jet64Lib.DBConnection. Seek and Seek_ixBreakerBase look a row up by one of two indexes
 * and load the returned name/value array into the fields through TransferData. Property setters
 * and the _SetNil methods mark fields as changed. AddNew or Edit then runs Update, which packs
 * only the marked fields into a name/value array and either appends it or replaces the row found
 * by key. Reading and writing both end in clearAllFields, so a successful seek, including the one
 * inside Delete, discards any unsaved assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace ZallaNix
{
    /// <summary>
    /// Summary description for tblBreakerAdjustable
    /// </summary>
    internal class tblBreakerAdjustable
    {
        #region Variables

        /// <summary>
        /// Connection used by every method. When it is null, Seek and Seek_ixBreakerBase return
        /// false, and Close, SetCurrentIndex, Delete and Update do nothing.
        /// </summary>
        Jet64Lib.DBConnection       database;

        /// <summary>
        /// Cached key of the current row. Edit copies it into m_ixBreakerAdjustableToEdit, and
        /// Delete seeks by it.
        /// </summary>
        private int m_ixBreakerAdjustable;
        private int m_ixBreakerBase;
        private int m_ixLTPickupGroup;
        /// <summary>
        /// Each *Nil flag marks its paired nullable field as database null. The getter then returns
        /// 0, and Update writes null for that field.
        /// </summary>
        private bool m_ixLTPickupGroupNil;
        private int m_ixLTDelayGroup;
        private bool m_ixLTDelayGroupNil;
        private int m_ixSTPickupGroup;
        private bool m_ixSTPickupGroupNil;
        private int m_ixIxTGroup;
        private bool m_ixIxTGroupNil;
        private int m_ixSTDelayGroup;
        private bool m_ixSTDelayGroupNil;
        /// <summary>
        /// Tells Update which action to take. AddNew and Edit each set exactly one of these before
        /// calling it, and Update clears both only when it had fields to write.
        /// </summary>
        private bool m_bAddNew;
        private bool m_bEdit;

        /// <summary>
        /// Key Update uses to find the row to replace. It is captured in Edit from the current key,
        /// so a key assigned since the last read decides which row is replaced; clearAllFields
        /// resets it to 0.
        /// </summary>
        private int m_ixBreakerAdjustableToEdit;
        /// <summary>
        /// Each *Set flag records that a field was assigned or set nil since the last read or
        /// write. Update sends only flagged fields.
        /// </summary>
        private bool m_ixBreakerAdjustableSet;
        private bool m_ixBreakerBaseSet;
        private bool m_ixLTPickupGroupSet;
        private bool m_ixLTDelayGroupSet;
        private bool m_ixSTPickupGroupSet;
        private bool m_ixIxTGroupSet;
        private bool m_ixSTDelayGroupSet;



        #endregion

        #region Methods

        #region Constructors
        /// <summary>
        /// Constructor for class - Needs a database object passing.
        /// </summary>
        public tblBreakerAdjustable(Jet64Lib.DBConnection _db)
        {
            database = _db;

            m_bAddNew = false;
            m_bEdit = false;

            // Nil flags are not set here, so a fresh object reports every nullable field as not
            // nil, with value 0.
            m_ixBreakerAdjustableToEdit = 0;
            m_ixBreakerAdjustable = 0;
            m_ixBreakerBase = 0;
            m_ixLTPickupGroup = 0;
            m_ixLTDelayGroup = 0;
            m_ixSTPickupGroup = 0;
            m_ixIxTGroup = 0;
            m_ixSTDelayGroup = 0;

            // Starts with no field flagged, so an AddNew or Edit called straight away writes
            // nothing.
            this.clearAllFields();
        }
        #endregion

        #region Seek
        /// <summary>
        /// Seek for a record based on index passed
        /// </summary>
        public bool Seek(int index)
        {
            if (database != null)
            {
                // Selects the ixBreakerAdjustable index on each call before seeking, regardless of
                // any index chosen earlier through SetCurrentIndex.
                database.Table("tblBreakerAdjustable", "ixBreakerAdjustable");

                object O1 = index;
                object O2;
                // On a match, O2 holds the record; TransferData copies it into the fields and
                // clears pending Set flags. On no match, fields and flags are left as they were.
                if (database.Seek(ref O1, out O2))
                {
                    TransferData(ref O2);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Seek for a record based on index passed using the ixBreakerBase index
        /// </summary>
        public bool Seek_ixBreakerBase(int index)
        {
            if (database != null)
            {
                // Same lookup as Seek but on the ixBreakerBase index, so the argument is a breaker
                // base id. For example, Seek_ixBreakerBase(12) loads a row whose ixBreakerBase is
                // 12.
                database.Table("tblBreakerAdjustable", "ixBreakerBase");

                object O1 = index;
                object O2;
                if (database.Seek(ref O1, out O2))
                {
                    TransferData(ref O2);
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Close
        /// <summary>
        /// close database table
        /// </summary>
        public void Close()
        {
            if (database != null)
            {
                database.CloseTable("tblBreakerAdjustable");
            }
        }
        #endregion

        #region SetCurrentIndex
        /// <summary>
        /// sets the current index table
        /// </summary>
        public void SetCurrentIndex(string sIndex)
        {
            if (database != null)
            {
                // Only changes the index for later calls on the connection. Each method here that
                // reads or writes selects its own index again.
                database.Table("tblBreakerAdjustable", sIndex);
            }
        }
        #endregion

        #region Add / Edit
        /// <summary>
        /// add a record
        /// </summary>
        public void AddNew()
        {
            m_bAddNew = true;
            m_bEdit = false;
            // Fields must be assigned before this call. Whatever record the connection hands back
            // from the append is then read into the fields.
            this.Update();
        }
        /// <summary>
        /// edit a record
        /// </summary>
        public void Edit()
        {
            m_bAddNew = false;
            m_bEdit = true;
            // Update seeks by this copy rather than the live field, because its Seek reloads the
            // fields and clearAllFields then resets this copy.
            m_ixBreakerAdjustableToEdit = m_ixBreakerAdjustable;
            this.Update();
        }
        #endregion

        #region Delete
        /// <summary>
        /// delete a record
        /// </summary>
        public void Delete()
        {
            if (database != null)
            {
                // Store the Primary Index name
                database.Table("tblBreakerAdjustable", "ixBreakerAdjustable");

                // Seek reloads the row and clears pending Set flags, so unsaved assignments are
                // lost. If no row has the current key, nothing is deleted.
                if (this.Seek(m_ixBreakerAdjustable) == true)
                {
                    database.Delete();
                }
            }
        }
        #endregion

        #region private methods
        //******************************************************************************
        //  Update
        //******************************************************************************
        /// <summary>
        /// Updates the database
        /// </summary>
        private void Update()
        {
            // With no connection, the call returns before the AddNew and Edit flags are reset.
            if (database == null) return;
            object[] data;
            int pos;
            object O;

            // Built as alternating field-name and value entries, the layout TransferData reads.
            // After ixBreakerBase = 7 and ixLTPickupGroup_SetNil(), the list is ixBreakerBase, 7,
            // ixLTPickupGroup, null.
            System.Collections.Generic.IList<object> lstUpdated = new System.Collections.Generic.List<object>();

            if (m_ixBreakerAdjustableSet == true)
            {
                lstUpdated.Add("ixBreakerAdjustable");
                lstUpdated.Add(m_ixBreakerAdjustable);
            }
            if (m_ixBreakerBaseSet == true)
            {
                lstUpdated.Add("ixBreakerBase");
                lstUpdated.Add(m_ixBreakerBase);
            }
            if (m_ixLTPickupGroupSet == true)
            {
                lstUpdated.Add("ixLTPickupGroup");
                // A nil field is sent as null, while on reading back only DBNull.Value marks a
                // field nil.
                if (m_ixLTPickupGroupNil == true)
                {
                    lstUpdated.Add(null);
                }
                else
                {
                    lstUpdated.Add(m_ixLTPickupGroup);
                }
            }
            if (m_ixLTDelayGroupSet == true)
            {
                lstUpdated.Add("ixLTDelayGroup");
                if (m_ixLTDelayGroupNil == true)
                {
                    lstUpdated.Add(null);
                }
                else
                {
                    lstUpdated.Add(m_ixLTDelayGroup);
                }
            }
            if (m_ixSTPickupGroupSet == true)
            {
                lstUpdated.Add("ixSTPickupGroup");
                if (m_ixSTPickupGroupNil == true)
                {
                    lstUpdated.Add(null);
                }
                else
                {
                    lstUpdated.Add(m_ixSTPickupGroup);
                }
            }
            if (m_ixIxTGroupSet == true)
            {
                lstUpdated.Add("ixIxTGroup");
                if (m_ixIxTGroupNil == true)
                {
                    lstUpdated.Add(null);
                }
                else
                {
                    lstUpdated.Add(m_ixIxTGroup);
                }
            }
            if (m_ixSTDelayGroupSet == true)
            {
                lstUpdated.Add("ixSTDelayGroup");
                if (m_ixSTDelayGroupNil == true)
                {
                    lstUpdated.Add(null);
                }
                else
                {
                    lstUpdated.Add(m_ixSTDelayGroup);
                }
            }



            int m_iArraySize = lstUpdated.Count;

            // error checking
            bool bUpdateRecord = true;
            // Nothing flagged means no database call at all. The AddNew and Edit flags then stay
            // set until the next AddNew or Edit overwrites them.
            if (m_iArraySize == 0)
            {
                bUpdateRecord = false;
            }

            if (bUpdateRecord == true)
            {
                // now size the array and fill it
                data = new object[m_iArraySize];

                pos = 0;
                // The array always has an even length, two entries per flagged field; four in the
                // example above.
                foreach (object o in lstUpdated)
                {
                    data[pos] = o;
                    pos++;
                }

                O = data;

                // Work out what to do
                if (m_bAddNew == true)
                {
                    // Append runs only if selecting the table and index reports success. The
                    // record returned through missingData is loaded like a seek result, so any
                    // field values in it replace the cached ones.
                    if (database.Table("tblBreakerAdjustable", "ixBreakerAdjustable"))
                    {
                        object missingData;
                        database.Append(ref O, false, out missingData);
                        TransferData(ref missingData);
                    }
                }
                else if (m_bEdit == true)
                {
                    // The array was packed before this Seek, which matters because the Seek
                    // reloads the cached fields and clears the Set flags. The row it finds is then
                    // replaced with the packed values.
                    if (this.Seek(m_ixBreakerAdjustableToEdit) == true)
                    {
                        object missingData;
                        database.Replace(ref O, out missingData);
                        TransferData(ref missingData);
                    }
                }

                // after updating reset the AddNew and Edit flags
                m_bAddNew = false;
                m_bEdit = false;
                // Runs whether or not the append or replace happened, so a failed table selection
                // or seek still drops the pending changes.
                this.clearAllFields();
            }
        }

        /// <summary>
        /// Resets only change tracking and the edit key; field values and Nil flags are left
        /// untouched.
        /// </summary>
        private void clearAllFields()
        {
            m_ixBreakerAdjustableSet = false;
            m_ixBreakerBaseSet = false;
            m_ixLTPickupGroupSet = false;
            m_ixLTDelayGroupSet = false;
            m_ixSTPickupGroupSet = false;
            m_ixIxTGroupSet = false;
            m_ixSTDelayGroupSet = false;


            m_ixBreakerAdjustableToEdit = 0;
        }
        /// <summary>
        /// Reads an array of alternating names and values. Anything that is not an object[] is
        /// ignored, and the Set flags are then not cleared.
        /// </summary>
        private void TransferData(ref object passedRecord)
        {
            // Get passed result into array and then
            // transfer this in to local variables
            object[] data;
            string sFieldName;

            if (passedRecord is object[] == false)
            {
                return;
            }

            data = passedRecord as object[];

            for (int index = 0; index < data.Length; index += 2)
            {
                // An even-position entry that is not a string is skipped together with its value,
                // as is any unrecognised name.
                if (!(data[index] is string))
                    continue;

                sFieldName = data[index] as string;

                if (sFieldName == "ixBreakerAdjustable")
                {
                    // Key columns accept only an int; DBNull or any other type leaves the cached
                    // value unchanged.
                    if (data[index + 1] is int)
                    {
                        m_ixBreakerAdjustable = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "ixBreakerBase")
                {
                    if (data[index + 1] is int)
                    {
                        m_ixBreakerBase = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "ixLTPickupGroup")
                {
                    // DBNull sets the nil flag and zeroes the value, an int clears the flag, and
                    // any other type changes neither.
                    if (data[index + 1] == System.DBNull.Value)
                    {
                        m_ixLTPickupGroupNil = true;
                        m_ixLTPickupGroup = 0;
                    }
                    else if (data[index + 1] is int)
                    {
                        m_ixLTPickupGroupNil = false;
                        m_ixLTPickupGroup = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "ixLTDelayGroup")
                {
                    if (data[index + 1] == System.DBNull.Value)
                    {
                        m_ixLTDelayGroupNil = true;
                        m_ixLTDelayGroup = 0;
                    }
                    else if (data[index + 1] is int)
                    {
                        m_ixLTDelayGroupNil = false;
                        m_ixLTDelayGroup = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "ixSTPickupGroup")
                {
                    if (data[index + 1] == System.DBNull.Value)
                    {
                        m_ixSTPickupGroupNil = true;
                        m_ixSTPickupGroup = 0;
                    }
                    else if (data[index + 1] is int)
                    {
                        m_ixSTPickupGroupNil = false;
                        m_ixSTPickupGroup = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "ixIxTGroup")
                {
                    if (data[index + 1] == System.DBNull.Value)
                    {
                        m_ixIxTGroupNil = true;
                        m_ixIxTGroup = 0;
                    }
                    else if (data[index + 1] is int)
                    {
                        m_ixIxTGroupNil = false;
                        m_ixIxTGroup = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "ixSTDelayGroup")
                {
                    if (data[index + 1] == System.DBNull.Value)
                    {
                        m_ixSTDelayGroupNil = true;
                        m_ixSTDelayGroup = 0;
                    }
                    else if (data[index + 1] is int)
                    {
                        m_ixSTDelayGroupNil = false;
                        m_ixSTDelayGroup = (int)data[index + 1];
                    }
                }
            }

            // The fields now match a record from the connection, so earlier assignments no longer
            // count as pending.
            this.clearAllFields();
        }
        #endregion

        #region Setters and Getters

        public int ixBreakerAdjustable
        {
            get
            {
                return m_ixBreakerAdjustable;
            }
            set
            {
                // Assigning a value to a nullable field clears its nil flag, so Update sends the
                // assigned value.
                m_ixBreakerAdjustable = value;
                m_ixBreakerAdjustableSet = true;
            }
        }

        public int ixBreakerBase
        {
            get
            {
                return m_ixBreakerBase;
            }
            set
            {
                // Flagging the field makes the next AddNew or Edit write it.
                m_ixBreakerBase = value;
                m_ixBreakerBaseSet = true;
            }
        }

        public int ixLTPickupGroup
        {
            get
            {
                // A nil field reads as 0 even if SetNil left an older value stored. Use
                // ixLTPickupGroup_IsNil to tell nil from a real 0.
                if (m_ixLTPickupGroupNil == false)
                {
                    return m_ixLTPickupGroup;
                }
                
                return 0;
            }
            set
            {
                // Clears the nil flag, so both Update and the getter use this value.
                m_ixLTPickupGroup = value;
                m_ixLTPickupGroupNil = false;
                m_ixLTPickupGroupSet = true;
            }
        }

        public int ixLTDelayGroup
        {
            get
            {
                if (m_ixLTDelayGroupNil == false)
                {
                    return m_ixLTDelayGroup;
                }

                return 0;
            }
            set
            {
                m_ixLTDelayGroup = value;
                m_ixLTDelayGroupNil = false;
                m_ixLTDelayGroupSet = true;
            }
        }

        public int ixSTPickupGroup
        {
            get
            {
                if (m_ixSTPickupGroupNil == false)
                {
                    return m_ixSTPickupGroup;
                }

                return 0;
            }
            set
            {
                m_ixSTPickupGroup = value;
                m_ixSTPickupGroupNil = false;
                m_ixSTPickupGroupSet = true;
            }
        }

        public int ixIxTGroup
        {
            get
            {
                if (m_ixIxTGroupNil == false)
                {
                    return m_ixIxTGroup;
                }

                return 0;
            }
            set
            {
                m_ixIxTGroup = value;
                m_ixIxTGroupNil = false;
                m_ixIxTGroupSet = true;
            }
        }

        public int ixSTDelayGroup
        {
            get
            {
                if (m_ixSTDelayGroupNil == false)
                {
                    return m_ixSTDelayGroup;
                }

                return 0;
            }
            set
            {
                m_ixSTDelayGroup = value;
                m_ixSTDelayGroupNil = false;
                m_ixSTDelayGroupSet = true;
            }
        }







        /// <summary>
        /// Set field data to nil
        /// </summary>
        public void ixLTPickupGroup_SetNil()
        {
            // Does not zero the stored value: the getter hides it, and Update sends null. A later
            // setter call clears the nil flag again.
            m_ixLTPickupGroupSet = true;
            m_ixLTPickupGroupNil = true;
        }
        /// <summary>
        /// Set field data to nil
        /// </summary>
        public void ixLTDelayGroup_SetNil()
        {
            m_ixLTDelayGroupSet = true;
            m_ixLTDelayGroupNil = true;
        }
        /// <summary>
        /// Set field data to nil
        /// </summary>
        public void ixSTPickupGroup_SetNil()
        {
            m_ixSTPickupGroupSet = true;
            m_ixSTPickupGroupNil = true;
        }
        /// <summary>
        /// Set field data to nil
        /// </summary>
        public void ixIxTGroup_SetNil()
        {
            m_ixIxTGroupSet = true;
            m_ixIxTGroupNil = true;
        }
        /// <summary>
        /// Set field data to nil
        /// </summary>
        public void ixSTDelayGroup_SetNil()
        {
            m_ixSTDelayGroupSet = true;
            m_ixSTDelayGroupNil = true;
        }





        /// <summary>
        /// Is this field nil?
        /// </summary>
        public bool ixLTPickupGroup_IsNil()
        {
            // True after a SetNil call or after reading DBNull; false after a setter call or after
            // reading an int.
            return m_ixLTPickupGroupNil;
        }
        /// <summary>
        /// Is this field nil?
        /// </summary>
        public bool ixLTDelayGroup_IsNil()
        {
            return m_ixLTDelayGroupNil;
        }
        /// <summary>
        /// Is this field nil?
        /// </summary>
        public bool ixSTPickupGroup_IsNil()
        {
            return m_ixSTPickupGroupNil;
        }
        /// <summary>
        /// Is this field nil?
        /// </summary>
        public bool ixIxTGroup_IsNil()
        {
            return m_ixIxTGroupNil;
        }
        /// <summary>
        /// Is this field nil?
        /// </summary>
        public bool ixSTDelayGroup_IsNil()
        {
            return m_ixSTDelayGroupNil;
        }
        #endregion

        #endregion
    }
}
