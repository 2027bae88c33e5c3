/*
 * Caches one tblBreakerBase row in fields and moves it to and from the table through a
 * Jet64Lib.DBConnection, looking rows up only by the ixBreakerBase key. Seek loads the name/value
 * record the connection returns through TransferData, and setters and _SetNil methods flag fields
 * as changed. AddNew or Edit then runs Update, which sends only the flagged fields, appending a
 * row or replacing the row found by the key captured in Edit. Reading and writing both finish by
 * clearing the change flags, so a successful seek discards unsaved assignments. iFrame, iPolesBits
 * and sFileReference can be nil; ixBreakerBase, bFuse and bAdjustable cannot.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace ZallaNix
{
    /// <summary>
    /// Summary description for tblBreakerBase
    /// </summary>
    internal class tblBreakerBase
    {
        #region Variables

        /// <summary>
        /// When null, Seek returns false and every other database method does nothing.
        /// </summary>
        Jet64Lib.DBConnection       database;

        private int m_ixBreakerBase;
        private int m_iFrame;
        /// <summary>
        /// Nil flags for the three nullable fields. While set, the getter returns 0 or an empty
        /// string, and Update sends null.
        /// </summary>
        private bool m_iFrameNil;
        /// <summary>
        /// bFuse and bAdjustable have no nil flag, so a DBNull read leaves them unchanged.
        /// </summary>
        private bool m_bFuse;
        private bool m_bAdjustable;
        private int m_iPolesBits;
        private bool m_iPolesBitsNil;
        private string m_sFileReference;
        private bool m_sFileReferenceNil;
        private bool m_bAddNew;
        private bool m_bEdit;

        /// <summary>
        /// Key of the row Edit replaces, taken from m_ixBreakerBase when Edit is called and reset
        /// to 0 by clearAllFields.
        /// </summary>
        private int m_ixBreakerBaseToEdit;
        /// <summary>
        /// Set flags choose which fields Update sends; they are cleared after every successful read
        /// or attempted write.
        /// </summary>
        private bool m_ixBreakerBaseSet;
        private bool m_iFrameSet;
        private bool m_bFuseSet;
        private bool m_bAdjustableSet;
        private bool m_iPolesBitsSet;
        private bool m_sFileReferenceSet;



        #endregion

        #region Methods

        #region Constructors
        /// <summary>
        /// Constructor for class - Needs a database object passing.
        /// </summary>
        public tblBreakerBase(Jet64Lib.DBConnection _db)
        {
            database = _db;

            m_bAddNew = false;
            m_bEdit = false;

            m_ixBreakerBaseToEdit = 0;
            m_ixBreakerBase = 0;
            m_iFrame = 0;
            m_bFuse = false;
            m_bAdjustable = false;
            m_iPolesBits = 0;
            // Starts as the empty string, the same value the getter returns for a nil reference.
            m_sFileReference = "";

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
                // The key index is selected on each call, so SetCurrentIndex has no lasting effect
                // on lookups here.
                database.Table("tblBreakerBase", "ixBreakerBase");

                object O1 = index;
                object O2;
                // Only a match loads the record and clears pending Set flags; a miss leaves
                // everything unchanged.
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
                database.CloseTable("tblBreakerBase");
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
                database.Table("tblBreakerBase", sIndex);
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
            // Update appends only the flagged fields. With none flagged, nothing is written.
            this.Update();
        }
        /// <summary>
        /// edit a record
        /// </summary>
        public void Edit()
        {
            m_bAddNew = false;
            m_bEdit = true;
            // Captured before Update because Update's Seek reloads m_ixBreakerBase from the row it
            // finds.
            m_ixBreakerBaseToEdit = m_ixBreakerBase;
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
                database.Table("tblBreakerBase", "ixBreakerBase");

                // The seek reloads the row and discards pending assignments before the delete.
                if (this.Seek(m_ixBreakerBase) == true)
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
            // A missing connection leaves the AddNew and Edit flags set.
            if (database == null) return;
            object[] data;
            int pos;
            object O;

            // Alternating name and value entries. After bFuse = true and sFileReference_SetNil(),
            // the list is bFuse, true, sFileReference, null.
            System.Collections.Generic.IList<object> lstUpdated = new System.Collections.Generic.List<object>();

            if (m_ixBreakerBaseSet == true)
            {
                lstUpdated.Add("ixBreakerBase");
                lstUpdated.Add(m_ixBreakerBase);
            }
            if (m_iFrameSet == true)
            {
                lstUpdated.Add("iFrame");
                if (m_iFrameNil == true)
                {
                    lstUpdated.Add(null);
                }
                else
                {
                    lstUpdated.Add(m_iFrame);
                }
            }
            if (m_bFuseSet == true)
            {
                lstUpdated.Add("bFuse");
                // Booleans are always sent as a value, never as null.
                lstUpdated.Add(m_bFuse);
            }
            if (m_bAdjustableSet == true)
            {
                lstUpdated.Add("bAdjustable");
                lstUpdated.Add(m_bAdjustable);
            }
            if (m_iPolesBitsSet == true)
            {
                lstUpdated.Add("iPolesBits");
                if (m_iPolesBitsNil == true)
                {
                    lstUpdated.Add(null);
                }
                else
                {
                    lstUpdated.Add(m_iPolesBits);
                }
            }
            if (m_sFileReferenceSet == true)
            {
                lstUpdated.Add("sFileReference");
                if (m_sFileReferenceNil == true)
                {
                    lstUpdated.Add(null);
                }
                else
                {
                    lstUpdated.Add(m_sFileReference);
                }
            }



            int m_iArraySize = lstUpdated.Count;

            // error checking
            bool bUpdateRecord = true;
            // No flagged field means no append or replace, and the AddNew and Edit flags are not
            // reset.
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
                    // The append happens only if the table and index are selected successfully.
                    // The returned record is loaded back into the fields.
                    if (database.Table("tblBreakerBase", "ixBreakerBase"))
                    {
                        object missingData;
                        database.Append(ref O, false, out missingData);
                        TransferData(ref missingData);
                    }
                }
                else if (m_bEdit == true)
                {
                    // Packing happened before this Seek, which overwrites the cached fields and
                    // clears the flags. If no row matches, nothing is replaced.
                    if (this.Seek(m_ixBreakerBaseToEdit) == true)
                    {
                        object missingData;
                        database.Replace(ref O, out missingData);
                        TransferData(ref missingData);
                    }
                }

                // after updating reset the AddNew and Edit flags
                m_bAddNew = false;
                m_bEdit = false;
                // Pending changes are dropped even when the table selection or seek failed.
                this.clearAllFields();
            }
        }

        /// <summary>
        /// Clears only change tracking and the edit key; values and Nil flags stay.
        /// </summary>
        private void clearAllFields()
        {
            m_ixBreakerBaseSet = false;
            m_iFrameSet = false;
            m_bFuseSet = false;
            m_bAdjustableSet = false;
            m_iPolesBitsSet = false;
            m_sFileReferenceSet = false;


            m_ixBreakerBaseToEdit = 0;
        }
        /// <summary>
        /// Expects alternating name and value entries; a non-array record is ignored.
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
                // Non-string name slots are skipped along with the value after them.
                if (!(data[index] is string))
                    continue;

                sFieldName = data[index] as string;

                if (sFieldName == "ixBreakerBase")
                {
                    if (data[index + 1] is int)
                    {
                        m_ixBreakerBase = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "iFrame")
                {
                    if (data[index + 1] == System.DBNull.Value)
                    {
                        m_iFrameNil = true;
                        m_iFrame = 0;
                    }
                    else if (data[index + 1] is int)
                    {
                        m_iFrameNil = false;
                        m_iFrame = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "bFuse")
                {
                    // Only a bool is accepted, so DBNull leaves the cached flag as it was.
                    if (data[index + 1] is bool)
                    {
                        m_bFuse = (bool)data[index + 1];
                    }
                }

                else if (sFieldName == "bAdjustable")
                {
                    if (data[index + 1] is bool)
                    {
                        m_bAdjustable = (bool)data[index + 1];
                    }
                }

                else if (sFieldName == "iPolesBits")
                {
                    if (data[index + 1] == System.DBNull.Value)
                    {
                        m_iPolesBitsNil = true;
                        m_iPolesBits = 0;
                    }
                    else if (data[index + 1] is int)
                    {
                        m_iPolesBitsNil = false;
                        m_iPolesBits = (int)data[index + 1];
                    }
                }

                else if (sFieldName == "sFileReference")
                {
                    // DBNull empties the cached string and sets the nil flag; a string clears the
                    // flag and is stored.
                    if (data[index + 1] == System.DBNull.Value)
                    {
                        m_sFileReferenceNil = true;
                        m_sFileReference = "";
                    }
                    else if (data[index + 1] is string)
                    {
                        m_sFileReferenceNil = false;
                        m_sFileReference = (string)data[index + 1];
                    }
                }
            }

            // The loaded record replaces pending assignments, so no field stays flagged.
            this.clearAllFields();
        }
        #endregion

        #region Setters and Getters

        public int ixBreakerBase
        {
            get
            {
                return m_ixBreakerBase;
            }
            set
            {
                m_ixBreakerBase = value;
                m_ixBreakerBaseSet = true;
            }
        }

        public int iFrame
        {
            get
            {
                // Nil reads as 0, so iFrame_IsNil is the only way to tell nil from a stored 0.
                if (m_iFrameNil == false)
                {
                    return m_iFrame;
                }
                
                return 0;
            }
            set
            {
                m_iFrame = value;
                m_iFrameNil = false;
                m_iFrameSet = true;
            }
        }

        public bool bFuse
        {
            get
            {
                return m_bFuse;
            }
            set
            {
                // Flags the field for the next AddNew or Edit.
                m_bFuse = value;
                m_bFuseSet = true;
            }
        }

        public bool bAdjustable
        {
            get
            {
                return m_bAdjustable;
            }
            set
            {
                m_bAdjustable = value;
                m_bAdjustableSet = true;
            }
        }

        public int iPolesBits
        {
            get
            {
                if (m_iPolesBitsNil == false)
                {
                    return m_iPolesBits;
                }
                
                return 0;
            }
            set
            {
                // Setting a value clears the nil flag, so the value is written.
                m_iPolesBits = value;
                m_iPolesBitsNil = false;
                m_iPolesBitsSet = true;
            }
        }

        public string sFileReference
        {
            get
            {
                // Nil reads as an empty string; sFileReference_IsNil tells nil from a stored empty
                // string.
                if (m_sFileReferenceNil == false)
                {
                    return m_sFileReference;
                }
                
                return "";
            }
            set
            {
                // Assigning null stores null without setting the nil flag, so the getter returns
                // null and Update sends null.
                m_sFileReference = value;
                m_sFileReferenceNil = false;
                m_sFileReferenceSet = true;
            }
        }








        /// <summary>
        /// Set field data to nil
        /// </summary>
        public void iFrame_SetNil()
        {
            // Leaves the old value stored; the getter masks it with 0, and a later setter call
            // clears the nil flag.
            m_iFrameSet = true;
            m_iFrameNil = true;
        }
        /// <summary>
        /// Set field data to nil
        /// </summary>
        public void iPolesBits_SetNil()
        {
            m_iPolesBitsSet = true;
            m_iPolesBitsNil = true;
        }
        /// <summary>
        /// Set field data to nil
        /// </summary>
        public void sFileReference_SetNil()
        {
            m_sFileReferenceSet = true;
            m_sFileReferenceNil = true;
        }






        /// <summary>
        /// Is this field nil?
        /// </summary>
        public bool iFrame_IsNil()
        {
            // Reflects the last SetNil, setter call or read from the connection, whichever came
            // last.
            return m_iFrameNil;
        }
        /// <summary>
        /// Is this field nil?
        /// </summary>
        public bool iPolesBits_IsNil()
        {
            return m_iPolesBitsNil;
        }
        /// <summary>
        /// Is this field nil?
        /// </summary>
        public bool sFileReference_IsNil()
        {
            return m_sFileReferenceNil;
        }
        #endregion

        #endregion
    }
}
