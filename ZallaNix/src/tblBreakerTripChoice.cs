/*
 * Keeps one row of the tblBreakerTripChoice table in private fields and moves it to and from the
 * table through a Jet64Lib.DBConnection. Reading goes through Seek, which positions on the
 * ixBreakerTripChoice index and copies the returned name/value pairs into the fields via
 * TransferData. Writing starts with the public setters, which raise a per-field Set flag. AddNew
 * or Edit then choose a mode and call Update, which sends only the flagged fields as a flat
 * name/value array and loads the returned row back. TransferData clears the Set flags after
 * copying a record array, and Update clears them again when it ends, so each batch of assignments
 * is sent at most once.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
        internal class tblBreakerTripChoice
        {
                /// <summary>
                /// When this connection is null, Seek returns false and every other table operation
                /// does nothing, while the properties still hold and return values.
                /// </summary>
                private Jet64Lib.DBConnection database;
                /// <summary>
                /// Key of the row in memory; Edit and Delete both use its value at call time to
                /// find the row they act on.
                /// </summary>
                int m_ixBreakerTripChoice;
                int m_ixBreakerTrip;
                int m_iAmps;
                /// <summary>
                /// Mode flags read by Update: AddNew raises the first, Edit the second, and Update
                /// lowers both before it returns.
                /// </summary>
                bool m_bAddNew;
                bool m_bEdit;
                /// <summary>
                /// Key saved by Edit for the Seek inside Update. clearAllFields resets it to 0, so
                /// it means something only during that one Update call.
                /// </summary>
                int m_ixBreakerTripChoiceToEdit;
                /// <summary>
                /// Set flags record which fields a setter has assigned since the last read or
                /// write; only flagged fields go into the array Update sends.
                /// </summary>
                bool m_ixBreakerTripChoiceSet;
                bool m_ixBreakerTripSet;
                bool m_iAmpsSet;
                /// <summary>
                /// A null connection is accepted; the object then works as a plain value holder.
                /// </summary>
                public tblBreakerTripChoice(Jet64Lib.DBConnection _db)
                {
                        // Constructor
                        database = _db;
                        m_bAddNew = false;
                        m_bEdit = false;
                        m_ixBreakerTripChoiceToEdit = 0;
                        m_ixBreakerTripChoice = 0;
                        m_ixBreakerTrip = 0;
                        m_iAmps = 0;
                        clearAllFields();
                }

                /// <summary>
                /// Selects the ixBreakerTripChoice index every time, so an index chosen with
                /// SetCurrentIndex does not carry into a Seek. On a match, the fields the record
                /// carries are overwritten and all Set flags cleared, so unsaved assignments are
                /// lost; on no match the fields keep their previous values.
                /// </summary>
                public bool Seek(int index)
                {
                        if (database != null)
                        {
                                database.Table("tblBreakerTripChoice", "ixBreakerTripChoice");

                                // The key is boxed into an object because the connection's Seek
                                // takes it by ref as object.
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
                                database.CloseTable("tblBreakerTripChoice");
                        }
                }

                /// <summary>
                /// The chosen index lasts only until the next Seek, Delete or AddNew, each of which
                /// selects ixBreakerTripChoice again.
                /// </summary>
                public void SetCurrentIndex(string sIndex)
                {
                        if (database != null)
                        {
                                database.Table("tblBreakerTripChoice", sIndex);
                        }
                }

                /// <summary>
                /// Writes a new row from the fields assigned since the last read or write; with
                /// nothing assigned, nothing is written. Example: setting ixBreakerTrip = 3 and
                /// iAmps = 20 and then calling AddNew sends {"ixBreakerTrip", 3, "iAmps", 20}.
                /// </summary>
                public void AddNew()
                {
                        m_bAddNew = true;
                        m_bEdit = false;
                        Update();
                }
                /// <summary>
                /// Targets the row whose key equals ixBreakerTripChoice at call time, so load the
                /// row with Seek first. Assigning ixBreakerTripChoice before Edit both redirects
                /// the lookup and sends the new key among the changed fields.
                /// </summary>
                public void Edit()
                {
                        m_bAddNew = false;
                        m_bEdit = true;
                        m_ixBreakerTripChoiceToEdit = m_ixBreakerTripChoice;
                        Update();

                }

                /// <summary>
                /// Finds the row by a Seek on the current key, which also reloads the fields, and
                /// then deletes it. Afterwards the fields still hold the deleted row's values. If
                /// no row matches, nothing is deleted.
                /// </summary>
                public void Delete()
                {
                        if (database != null)
                        {
                                database.Table("tblBreakerTripChoice", "ixBreakerTripChoice");

                                if (Seek(m_ixBreakerTripChoice) == true)
                                {
                                        database.Delete();
                                }

                        }
                }

                /// <summary>
                /// Builds the name/value list from the flagged fields in a fixed order, then
                /// appends or replaces. The array is complete before the edit path's Seek runs.
                /// This ordering matters because that Seek reloads the fields from the stored row
                /// and clears the Set flags.
                /// </summary>
                private void Update()
                {
                        if (database != null)
                        {
                                IList<object> addOrEdit = new List<object>();
                                if (this.m_ixBreakerTripChoiceSet == true)
                                {
                                        addOrEdit.Add("ixBreakerTripChoice");
                                        addOrEdit.Add(this.m_ixBreakerTripChoice);

                                }
                                if (this.m_ixBreakerTripSet == true)
                                {
                                        addOrEdit.Add("ixBreakerTrip");
                                        addOrEdit.Add(this.m_ixBreakerTrip);

                                }
                                if (this.m_iAmpsSet == true)
                                {
                                        addOrEdit.Add("iAmps");
                                        addOrEdit.Add(this.m_iAmps);

                                }

                                // Counts list entries, two per flagged field, so three flagged
                                // fields give 6.
                                int numPairs = addOrEdit.Count;
                                bool updateNecessary = true;
                                if (numPairs == 0)
                                {
                                        updateNecessary = false;
                                }
                                if (updateNecessary == true)
                                {
                                        // Copied into a plain array and boxed as object, because
                                        // Append and Replace take the record by ref as object.
                                        object[] tempAddOrEdit = new object[numPairs];
                                        int kk2 = 0;

                                        foreach (object o in addOrEdit)
                                        {
                                                tempAddOrEdit[kk2] = o;
                                                kk2++;
                                        }
                                        object addOrEditAll;
                                        addOrEditAll = tempAddOrEdit;

                                        // If the table cannot be selected on its key index,
                                        // nothing is appended, but the flags below are still
                                        // cleared.
                                        if (this.m_bAddNew == true)

                                        {
                                                if (database.Table("tblBreakerTripChoice", "ixBreakerTripChoice") == true)
                                                {
                                                        object passedResult;

                                                        // Only the flagged fields are sent. The record
                                                        // Append returns is then loaded back, so the fields
                                                        // take whatever values that record carries.
                                                        database.Append(ref addOrEditAll, false, out passedResult);
                                                        TransferData(ref passedResult);
                                                }

                                        }
                                        else

                                        if (this.m_bEdit == true)

                                        {
                                                // The saved key is read as the argument before Seek
                                                // runs. Because of this, clearAllFields zeroing it
                                                // inside Seek does not change which row Replace acts
                                                // on.
                                                if (this.Seek(this.m_ixBreakerTripChoiceToEdit) == true)
                                                {
                                                        object passedResult;

                                                        database.Replace(ref addOrEditAll, out passedResult);
                                                        TransferData(ref passedResult);

                                                }
                                        }
                                }
                                // Reached whether or not a write happened, so pending assignments
                                // are dropped and must be made again before a retry.
                                this.m_bAddNew = false;
                                this.m_bEdit = false;
                                clearAllFields();
                        }
                }
                /// <summary>
                /// Resets only the Set flags and the saved edit key; field values stay as they are.
                /// </summary>
                private void clearAllFields()
                {
                        m_ixBreakerTripChoiceSet = false;
                        m_ixBreakerTripSet = false;
                        m_iAmpsSet = false;
                        m_ixBreakerTripChoiceToEdit = 0;
                }

                /// <summary>
                /// Walks the record two entries at a time as name then value. Unknown names, and
                /// values of another type, are skipped and the old value kept; for example
                /// {"iAmps", 20L} leaves m_iAmps unchanged because a boxed long is not an int. A
                /// record that is not an object array changes nothing, not even the Set flags.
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
                                                if (sActiveFieldName == "ixBreakerTripChoice")
                                                {
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_ixBreakerTripChoice = (int)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "ixBreakerTrip")
                                                {
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_ixBreakerTrip = (int)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "iAmps")
                                                {
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_iAmps = (int)passedPairs[kk + 1];
                                                        }
                                                }


                                        }
                                }
                                clearAllFields();
                        }
                }
                ///<summary>
                ///Unique Identifier
                ///</summary>
                public int ixBreakerTripChoice
                {
                        get
                        {
                                return this.m_ixBreakerTripChoice;
                        }
                        // Each setter also flags its field, so the value is included in the next
                        // AddNew or Edit.
                        set
                        {
                                this.m_ixBreakerTripChoice = value;
                                this.m_ixBreakerTripChoiceSet = true;
                        }
                }
                ///<summary>
                ///Foreign Key to BreakerTrips
                ///</summary>
                public int ixBreakerTrip
                {
                        get
                        {
                                return this.m_ixBreakerTrip;
                        }
                        set
                        {
                                this.m_ixBreakerTrip = value;
                                this.m_ixBreakerTripSet = true;
                        }
                }
                ///<summary>
                ///Amps
                ///</summary>
                public int iAmps
                {
                        get
                        {
                                return this.m_iAmps;
                        }
                        set
                        {
                                this.m_iAmps = value;
                                this.m_iAmpsSet = true;
                        }
                }
        }
}
