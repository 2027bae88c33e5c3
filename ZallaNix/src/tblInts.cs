/*
 * Holds one key/value row of tblInts in memory and keeps it in step with the table through a
 * Jet64Lib.DBConnection. A row can be found by its ixInts key or by its sKey name; both Seek
 * overloads copy the returned name/value pairs into the fields through TransferData. Property
 * setters mark fields as assigned, and AddNew or Edit pass those fields, and no others, to Update.
 * Update appends or replaces the row and reloads the result. The assigned marks are cleared after
 * each reload and again at the end of Update, so the next write starts from an empty set.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
        internal class tblInts
        {
                /// <summary>
                /// With a null connection, both Seek overloads return false and the other table
                /// methods do nothing.
                /// </summary>
                private Jet64Lib.DBConnection database;
                /// <summary>
                /// Row key loaded by either Seek overload; Edit and Delete use its value to locate
                /// the row.
                /// </summary>
                int m_ixInts;
                string m_sKey;
                int m_iValue;
                bool m_bAddNew;
                bool m_bEdit;
                /// <summary>
                /// Key saved by Edit for the lookup inside Update. clearAllFields sets it back to
                /// 0, so it is valid only during that Update call.
                /// </summary>
                int m_ixIntsToEdit;
                /// <summary>
                /// Per-field Set flags; a field goes into the next write only while its flag is
                /// raised.
                /// </summary>
                bool m_ixIntsSet;
                bool m_sKeySet;
                bool m_iValueSet;
                /// <summary>
                /// Starts with zeroed values and lowered flags, so a write before any assignment
                /// sends nothing.
                /// </summary>
                public tblInts(Jet64Lib.DBConnection _db)
                {
                        // Constructor
                        database = _db;
                        m_bAddNew = false;
                        m_bEdit = false;
                        m_ixIntsToEdit = 0;
                        m_ixInts = 0;
                        m_sKey = "";
                        m_iValue = 0;
                        clearAllFields();
                }

                /// <summary>
                /// Always switches to the ixInts index before looking up, whatever index was
                /// current. On a match, the fields the record carries are replaced and the Set
                /// flags cleared, which discards pending assignments; on no match the fields are
                /// left as they were.
                /// </summary>
                public bool Seek(int index)
                {
                        if (database != null)
                        {
                                database.Table("tblInts", "ixInts");

                                object result = index;
                                object passedResult;

                                if (database.Seek(ref result, out passedResult) == true)
                                {
                                        TransferData(ref passedResult);
                                        return true;
                                }
                        }

                        return false;

                }

                /// <summary>
                /// Looks up by name through the sKey index and loads the row the same way as the
                /// numeric Seek. It leaves sKey as the current index. Delete, AddNew and the
                /// numeric Seek each switch back to ixInts themselves, so they are unaffected.
                /// </summary>
                public bool Seek(string index)
                {
                        if (database != null)
                        {
                                database.Table("tblInts", "sKey");

                                object result = index;
                                object passedResult;

                                if (database.Seek(ref result, out passedResult) == true)
                                {
                                        TransferData(ref passedResult);
                                        return true;
                                }
                        }

                        return false;

                }

                public void Close()
                {
                        if (database != null)
                        {
                                database.CloseTable("tblInts");
                        }
                }

                /// <summary>
                /// Any index chosen here is replaced by the next Seek, Delete or AddNew, since each
                /// selects its own index.
                /// </summary>
                public void SetCurrentIndex(string sIndex)
                {
                        if (database != null)
                        {
                                database.Table("tblInts", sIndex);
                        }
                }

                /// <summary>
                /// Appends a row built from the assigned fields only. Example: sKey = "Limit" and
                /// iValue = 5, then AddNew, sends {"sKey", "Limit", "iValue", 5}, and the record
                /// Append returns is loaded back into the fields.
                /// </summary>
                public void AddNew()
                {
                        m_bAddNew = true;
                        m_bEdit = false;
                        Update();
                }
                /// <summary>
                /// The row to change is chosen by ixInts, not by name. For example, Seek("Limit"),
                /// then iValue = 9, then Edit, replaces the row whose ixInts that Seek loaded,
                /// sending only {"iValue", 9}.
                /// </summary>
                public void Edit()
                {
                        m_bAddNew = false;
                        m_bEdit = true;
                        m_ixIntsToEdit = m_ixInts;
                        Update();

                }

                /// <summary>
                /// Re-finds the row by its ixInts through the numeric Seek, which also refreshes
                /// the fields, and deletes it only on a match. The fields keep the deleted row's
                /// values afterwards.
                /// </summary>
                public void Delete()
                {
                        if (database != null)
                        {
                                database.Table("tblInts", "ixInts");

                                if (Seek(m_ixInts) == true)
                                {
                                        database.Delete();
                                }

                        }
                }

                /// <summary>
                /// Gathers the flagged fields into a flat list in the fixed order ixInts, sKey,
                /// iValue. It then appends or replaces, depending on the mode flag AddNew or Edit
                /// raised.
                /// </summary>
                private void Update()
                {
                        if (database != null)
                        {
                                IList<object> addOrEdit = new List<object>();
                                if (this.m_ixIntsSet == true)
                                {
                                        addOrEdit.Add("ixInts");
                                        addOrEdit.Add(this.m_ixInts);

                                }
                                if (this.m_sKeySet == true)
                                {
                                        addOrEdit.Add("sKey");
                                        addOrEdit.Add(this.m_sKey);

                                }
                                if (this.m_iValueSet == true)
                                {
                                        addOrEdit.Add("iValue");
                                        addOrEdit.Add(this.m_iValue);

                                }

                                // Entry count, two per flagged field: sKey and iValue flagged give
                                // 4.
                                int numPairs = addOrEdit.Count;
                                bool updateNecessary = true;
                                if (numPairs == 0)
                                {
                                        updateNecessary = false;
                                }
                                if (updateNecessary == true)
                                {
                                        // The list is copied into an array and boxed, because the
                                        // connection takes the record by ref as object.
                                        object[] tempAddOrEdit = new object[numPairs];
                                        int kk2 = 0;

                                        foreach (object o in addOrEdit)
                                        {
                                                tempAddOrEdit[kk2] = o;
                                                kk2++;
                                        }
                                        object addOrEditAll;
                                        addOrEditAll = tempAddOrEdit;

                                        if (this.m_bAddNew == true)

                                        {
                                                // Append runs only if the table can be selected on
                                                // ixInts; otherwise nothing is written.
                                                if (database.Table("tblInts", "ixInts") == true)
                                                {
                                                        object passedResult;

                                                        database.Append(ref addOrEditAll, false, out passedResult);
                                                        TransferData(ref passedResult);
                                                }

                                        }
                                        else

                                        if (this.m_bEdit == true)

                                        {
                                                // The array was built before this Seek. The Seek
                                                // overwrites the fields with the stored row and
                                                // clears the Set flags, but the values already
                                                // captured in the array are unaffected. The saved
                                                // key is evaluated as the argument before
                                                // clearAllFields resets it.
                                                if (this.Seek(this.m_ixIntsToEdit) == true)
                                                {
                                                        object passedResult;

                                                        database.Replace(ref addOrEditAll, out passedResult);
                                                        TransferData(ref passedResult);

                                                }
                                        }
                                }
                                // Reached whether or not anything was written, so the pending
                                // assignments do not survive a failed write.
                                this.m_bAddNew = false;
                                this.m_bEdit = false;
                                clearAllFields();
                        }
                }
                /// <summary>
                /// Clears only the Set flags and the saved edit key; the stored values remain
                /// readable.
                /// </summary>
                private void clearAllFields()
                {
                        m_ixIntsSet = false;
                        m_sKeySet = false;
                        m_iValueSet = false;
                        m_ixIntsToEdit = 0;
                }

                /// <summary>
                /// Reads the record as alternating name and value entries. Names it does not know
                /// are skipped. A value is copied only when its runtime type matches the field
                /// exactly; otherwise the field keeps its old value. A record that is not an object
                /// array leaves everything, Set flags included, unchanged.
                /// </summary>
                private void TransferData(ref object passedRecord)
                {
                        if (passedRecord is object[])
                        {
                                object[] passedPairs = passedRecord as object[];
                                int numPairs = passedPairs.Length;
                                for (int kk = 0; kk < numPairs; kk += 2)
                                {
                                        if (passedPairs[kk] is string)
                                        {
                                                string sActiveFieldName = passedPairs[kk] as string;
                                                if (sActiveFieldName == "ixInts")
                                                {
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_ixInts = (int)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "sKey")
                                                {
                                                        // Only a string is accepted, so a DBNull or any
                                                        // other type for sKey leaves the previous name in
                                                        // place.
                                                        if (passedPairs[kk + 1] is string)
                                                        {
                                                                this.m_sKey = (string)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "iValue")
                                                {
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_iValue = (int)passedPairs[kk + 1];
                                                        }
                                                }


                                        }
                                }
                                clearAllFields();
                        }
                }
                ///<summary>
                ///Unique Index
                ///</summary>
                public int ixInts
                {
                        get
                        {
                                return this.m_ixInts;
                        }
                        set
                        {
                                this.m_ixInts = value;
                                this.m_ixIntsSet = true;
                        }
                }
                ///<summary>
                ///Key Name
                ///</summary>
                public string sKey
                {
                        get
                        {
                                return this.m_sKey;
                        }
                        // Raises the Set flag as well, so the name is written by the next AddNew
                        // or Edit.
                        set
                        {
                                this.m_sKey = value;
                                this.m_sKeySet = true;
                        }
                }
                ///<summary>
                ///Field Contents
                ///</summary>
                public int iValue
                {
                        get
                        {
                                return this.m_iValue;
                        }
                        set
                        {
                                this.m_iValue = value;
                                this.m_iValueSet = true;
                        }
                }
        }
}
