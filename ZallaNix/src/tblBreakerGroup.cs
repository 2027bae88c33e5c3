/*
 * Caches one tblBreakerGroup row in fields and moves it to and from the table through a
 * Jet64Lib.DBConnection by the ixBreakerGroup key. Seek loads a row's name/value record through
 * TransferData, and setters mark fields as changed. AddNew or Edit then runs Update, which sends
 * only the marked fields, appending a row or replacing the row whose key was current when Edit was
 * called. Both paths end by clearing the change marks, so a successful seek discards unsaved
 * assignments. Only ixBreakerGroupAbove can be nil.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace ZallaNix
{
    /// <summary>
    /// Summary description for tblBreakerGroup
    /// </summary>
    public class tblBreakerGroup
    {
        #region Variables

        /// <summary>
        /// When null, Seek returns false and every other database method does nothing.
        /// </summary>
        Jet64Lib.DBConnection       database;

        private int m_ixBreakerGroup;
        /// <summary>
        /// Has no nil flag: assigning null sends null, and a DBNull read leaves the old name.
        /// </summary>
        private string m_sName;
        private int m_ixBreakerGroupAbove;
        /// <summary>
        /// When set, the getter returns 0 and Update sends null for ixBreakerGroupAbove.
        /// </summary>
        private bool m_ixBreakerGroupAboveNil;
        /// <summary>
        /// Exactly one is set by AddNew or Edit before Update runs; both are cleared only when
        /// something was written.
        /// </summary>
        private bool m_bAddNew;
        private bool m_bEdit;

        /// <summary>
        /// Key Update seeks by when replacing, captured in Edit and reset to 0 by clearAllFields.
        /// </summary>
        private int m_ixBreakerGroupToEdit;
        /// <summary>
        /// Set flags pick which fields Update includes.
        /// </summary>
        private bool m_ixBreakerGroupSet;
        private bool m_sNameSet;
        private bool m_ixBreakerGroupAboveSet;



        #endregion

        #region Methods

        #region Constructors
        /// <summary>
        /// Constructor for class - Needs a database object passing.
        /// </summary>
        public tblBreakerGroup(Jet64Lib.DBConnection _db)
        {
            database = _db;

            m_bAddNew = false;
            m_bEdit = false;

            m_ixBreakerGroupToEdit = 0;
            m_ixBreakerGroup = 0;
            // Name starts empty; nothing is flagged, so it is not written until assigned.
            m_sName = "";
            m_ixBreakerGroupAbove = 0;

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
                // Selects the key index on each call before seeking.
                database.Table("tblBreakerGroup", "ixBreakerGroup");

                object O1 = index;
                object O2;
                // A match loads the record and clears pending Set flags; a miss changes nothing.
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
                database.CloseTable("tblBreakerGroup");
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
                // Later Seek, Delete and Update calls select their own index again.
                database.Table("tblBreakerGroup", sIndex);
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
            // Only fields assigned since the last read or write are sent.
            this.Update();
        }
        /// <summary>
        /// edit a record
        /// </summary>
        public void Edit()
        {
            m_bAddNew = false;
            m_bEdit = true;
            // Update's Seek reloads m_ixBreakerGroup, so the key is copied first.
            m_ixBreakerGroupToEdit = m_ixBreakerGroup;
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
                database.Table("tblBreakerGroup", "ixBreakerGroup");

                // The seek reloads the row and discards pending assignments before it is deleted.
                if (this.Seek(m_ixBreakerGroup) == true)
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
            // Without a connection, the AddNew and Edit flags are left set.
            if (database == null) return;
            object[] data;
            int pos;
            object O;

            // Alternating name and value entries. After sName = "Main" and
            // ixBreakerGroupAbove_SetNil(), the list is sName, "Main", ixBreakerGroupAbove, null.
            System.Collections.Generic.IList<object> lstUpdated = new System.Collections.Generic.List<object>();

            if (m_ixBreakerGroupSet == true)
            {
                lstUpdated.Add("ixBreakerGroup");
                lstUpdated.Add(m_ixBreakerGroup);
            }
            if (m_sNameSet == true)
            {
                lstUpdated.Add("sName");
                lstUpdated.Add(m_sName);
            }
            if (m_ixBreakerGroupAboveSet == true)
            {
                lstUpdated.Add("ixBreakerGroupAbove");
                if (m_ixBreakerGroupAboveNil == true)
                {
                    lstUpdated.Add(null);
                }
                else
                {
                    lstUpdated.Add(m_ixBreakerGroupAbove);
                }
            }



            int m_iArraySize = lstUpdated.Count;

            // error checking
            bool bUpdateRecord = true;
            // No flagged fields means no database call, and the AddNew and Edit flags stay set.
            if (m_iArraySize == 0)
            {
                bUpdateRecord = false;
            }

            if (bUpdateRecord == true)
            {
                // now size the array and fill it
                data = new object[m_iArraySize];

                pos = 0;
                foreach (object o in lstUpdated)
                {
                    data[pos] = o;
                    pos++;
                }

                O = data;

                // Work out what to do
                if (m_bAddNew == true)
                {
                    // Appends only if the table and index are selected. The record handed back is
                    // read into the fields.
                    if (database.Table("tblBreakerGroup", "ixBreakerGroup"))
                    {
                        object missingData;
                        database.Append(ref O, false, out missingData);
                        TransferData(ref missingData);
                    }
                }
                else if (m_bEdit == true)
                {
                    // The array is packed before this Seek reloads the fields and clears the
                    // flags. No matching row means no replace.
                    if (this.Seek(m_ixBreakerGroupToEdit) == true)
                    {
                        object missingData;
                        database.Replace(ref O, out missingData);
                        TransferData(ref missingData);
                    }
                }

                // after updating reset the AddNew and Edit flags
                m_bAddNew = false;
                m_bEdit = false;
                // Drops pending changes even when nothing was written.
                this.clearAllFields();
            }
        }

        /// <summary>
        /// Leaves values and the nil flag alone; only change tracking and the edit key reset.
        /// </summary>
        private void clearAllFields()
        {
            m_ixBreakerGroupSet = false;
            m_sNameSet = false;
            m_ixBreakerGroupAboveSet = false;


            m_ixBreakerGroupToEdit = 0;
        }
        /// <summary>
        /// Reads alternating names and values; a record that is not an object[] is ignored.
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
                // Skips a non-string name slot and its value.
                if (!(data[index] is string))
                    continue;

                sFieldName = data[index] as string;

                if (sFieldName == "ixBreakerGroup")
                {
                    if (data[index + 1] is int)
                    {
                        m_ixBreakerGroup = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "sName")
                {
                    // Only a string is stored; DBNull leaves the cached name unchanged.
                    if (data[index + 1] is string)
                    {
                        m_sName = (string)data[index + 1];
                    }
                }

                else if (sFieldName == "ixBreakerGroupAbove")
                {
                    // DBNull sets the nil flag and zeroes the value, an int clears the flag, and
                    // any other type changes neither.
                    if (data[index + 1] == System.DBNull.Value)
                    {
                        m_ixBreakerGroupAboveNil = true;
                        m_ixBreakerGroupAbove = 0;
                    }
                    else if (data[index + 1] is int)
                    {
                        m_ixBreakerGroupAboveNil = false;
                        m_ixBreakerGroupAbove = (int)data[index + 1];
                    }
                }
            }

            // Loaded data supersedes earlier assignments, so nothing stays flagged.
            this.clearAllFields();
        }
        #endregion

        #region Setters and Getters

        public int ixBreakerGroup
        {
            get
            {
                return m_ixBreakerGroup;
            }
            set
            {
                m_ixBreakerGroup = value;
                m_ixBreakerGroupSet = true;
            }
        }

        public string sName
        {
            get
            {
                return m_sName;
            }
            set
            {
                // Assigning null is sent as null, since sName has no nil handling.
                m_sName = value;
                m_sNameSet = true;
            }
        }

        public int ixBreakerGroupAbove
        {
            get
            {
                // Nil reads as 0; ixBreakerGroupAbove_IsNil tells it apart from a stored 0.
                if (m_ixBreakerGroupAboveNil == false)
                {
                    return m_ixBreakerGroupAbove;
                }

                return 0;
            }
            set
            {
                // Clears the nil flag, so the new value is written and read back.
                m_ixBreakerGroupAbove = value;
                m_ixBreakerGroupAboveNil = false;
                m_ixBreakerGroupAboveSet = true;
            }
        }





        /// <summary>
        /// Set field data to nil
        /// </summary>
        public void ixBreakerGroupAbove_SetNil()
        {
            // Keeps the old value stored; the getter masks it, and a later setter call clears the
            // nil flag.
            m_ixBreakerGroupAboveSet = true;
            m_ixBreakerGroupAboveNil = true;
        }



        /// <summary>
        /// Is this field nil?
        /// </summary>
        public bool ixBreakerGroupAbove_IsNil()
        {
            // True after SetNil or a DBNull read; false after a setter call or an int read.
            return m_ixBreakerGroupAboveNil;
        }
        #endregion

        #endregion
    }
}
