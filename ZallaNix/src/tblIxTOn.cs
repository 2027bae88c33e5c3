/*
 * Caches one row of tblIxTOn and moves it to and from the table through a Jet64Lib.DBConnection.
 * The row holds an ixIxTGroup value, a name and a thermal curve key that may be null. Seek loads a
 * row by ixIxTOn into the fields via TransferData. Setters mark fields as assigned, and AddNew or
 * Edit send only those fields to Update, which appends or replaces the row and reloads it. The
 * thermal curve column has a Nil flag: DBNull.Value on read raises it, its setter lowers it,
 * ixBreakerThermalCurve_SetNil raises it, a write sends null while it is up, and the getter then
 * returns 0.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    ///<summary>
    ///List of IxTOn Values
    ///</summary>
    public class tblIxTOn
        {
                /// <summary>
                /// With a null connection, Seek returns false and the remaining table methods do
                /// nothing.
                /// </summary>
                private Jet64Lib.DBConnection database;
                /// <summary>
                /// Row key; Edit and Delete act on the row whose key equals this value when they
                /// are called.
                /// </summary>
                int m_ixIxTOn;
                int m_ixIxTGroup;
                string m_sName;
                int m_ixBreakerThermalCurve;
                /// <summary>
                /// Starts false and is not reset by clearAllFields, so it keeps describing the last
                /// read or assignment across write batches.
                /// </summary>
                bool m_ixBreakerThermalCurveNil;
                /// <summary>
                /// Mode flags consulted by Update: AddNew raises the first, Edit the second, and
                /// Update lowers both.
                /// </summary>
                bool m_bAddNew;
                bool m_bEdit;
                /// <summary>
                /// Key saved by Edit for Update's Seek; clearAllFields resets it to 0, so it is
                /// valid only within that Update.
                /// </summary>
                int m_ixIxTOnToEdit;
                /// <summary>
                /// Set flags; only fields whose flag is raised are included in the next write.
                /// </summary>
                bool m_ixIxTOnSet;
                bool m_ixIxTGroupSet;
                bool m_sNameSet;
                bool m_ixBreakerThermalCurveSet;
                /// <summary>
                /// All values start at 0 or an empty string with the Nil flag false, so the thermal
                /// curve reads as a real 0 until a row is loaded.
                /// </summary>
                public tblIxTOn(Jet64Lib.DBConnection _db)
                {
                        // Constructor
                        database = _db;
                        m_bAddNew = false;
                        m_bEdit = false;
                        m_ixIxTOnToEdit = 0;
                        m_ixIxTOn = 0;
                        m_ixIxTGroup = 0;
                        m_sName = "";
                        m_ixBreakerThermalCurve = 0;
                        clearAllFields();
                }

                /// <summary>
                /// Selects the ixIxTOn index before every lookup. On a match, the fields the record
                /// carries are overwritten, the Nil flag follows any DBNull value, and all Set
                /// flags are cleared, dropping pending assignments. On no match, nothing changes.
                /// </summary>
                public bool Seek(int index)
                {
                        if (database != null)
                        {
                                database.Table("tblIxTOn", "ixIxTOn");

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
                                database.CloseTable("tblIxTOn");
                        }
                }

                /// <summary>
                /// The index chosen here is replaced by the next Seek, Delete or AddNew, each of
                /// which selects ixIxTOn.
                /// </summary>
                public void SetCurrentIndex(string sIndex)
                {
                        if (database != null)
                        {
                                database.Table("tblIxTOn", sIndex);
                        }
                }

                /// <summary>
                /// Appends a row from the assigned fields. Example: ixIxTGroup = 4, sName = "A",
                /// then ixBreakerThermalCurve_SetNil(), then AddNew, sends {"ixIxTGroup", 4,
                /// "sName", "A", "ixBreakerThermalCurve", null}.
                /// </summary>
                public void AddNew()
                {
                        m_bAddNew = true;
                        m_bEdit = false;
                        Update();
                }
                /// <summary>
                /// Replaces the row found by the current ixIxTOn, so load it with Seek before
                /// assigning. A changed ixIxTOn would redirect the lookup and be sent as well.
                /// </summary>
                public void Edit()
                {
                        m_bAddNew = false;
                        m_bEdit = true;
                        m_ixIxTOnToEdit = m_ixIxTOn;
                        Update();

                }

                /// <summary>
                /// Finds the row again through Seek, which refreshes the fields, and deletes it
                /// only when found; the fields keep the deleted row's values.
                /// </summary>
                public void Delete()
                {
                        if (database != null)
                        {
                                database.Table("tblIxTOn", "ixIxTOn");

                                if (Seek(m_ixIxTOn) == true)
                                {
                                        database.Delete();
                                }

                        }
                }

                /// <summary>
                /// Builds the flat name/value list from the flagged fields in a fixed order and
                /// writes it. A nil thermal curve becomes a null entry.
                /// </summary>
                private void Update()
                {
                        if (database != null)
                        {
                                IList<object> addOrEdit = new List<object>();
                                if (this.m_ixIxTOnSet == true)
                                {
                                        addOrEdit.Add("ixIxTOn");
                                        addOrEdit.Add(this.m_ixIxTOn);

                                }
                                if (this.m_ixIxTGroupSet == true)
                                {
                                        addOrEdit.Add("ixIxTGroup");
                                        addOrEdit.Add(this.m_ixIxTGroup);

                                }
                                if (this.m_sNameSet == true)
                                {
                                        addOrEdit.Add("sName");
                                        addOrEdit.Add(this.m_sName);

                                }
                                if (this.m_ixBreakerThermalCurveSet == true)
                                {
                                        addOrEdit.Add("ixBreakerThermalCurve");
                                        // A nil column is written as a plain null; on reading,
                                        // only DBNull.Value is recognised as nil.
                                        if (this.m_ixBreakerThermalCurveNil == true)
                                        {
                                                addOrEdit.Add(null);
                                        }
                                        else
                                        {
                                                addOrEdit.Add(this.m_ixBreakerThermalCurve);
                                        }
                                }

                                // Entry count, two per flagged field: four flagged fields give 8,
                                // and zero skips the write.
                                int numPairs = addOrEdit.Count;
                                bool updateNecessary = true;
                                if (numPairs == 0)
                                {
                                        updateNecessary = false;
                                }
                                if (updateNecessary == true)
                                {
                                        // Copied into an object array and boxed, because Append
                                        // and Replace take the record by ref as object.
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
                                                // If the table cannot be selected on ixIxTOn,
                                                // nothing is appended, though the flags are still
                                                // cleared afterwards.
                                                if (database.Table("tblIxTOn", "ixIxTOn") == true)
                                                {
                                                        object passedResult;

                                                        database.Append(ref addOrEditAll, false, out passedResult);
                                                        TransferData(ref passedResult);
                                                }

                                        }
                                        else

                                        if (this.m_bEdit == true)

                                        {
                                                // The array is complete before this Seek overwrites
                                                // the fields and clears the Set flags, so the
                                                // pending values still reach Replace. The saved key
                                                // is read as the argument before it is zeroed.
                                                if (this.Seek(this.m_ixIxTOnToEdit) == true)
                                                {
                                                        object passedResult;

                                                        database.Replace(ref addOrEditAll, out passedResult);
                                                        TransferData(ref passedResult);

                                                }
                                        }
                                }
                                // Runs whether or not a write happened. The Nil flag is changed
                                // only by TransferData, SetNil or the ixBreakerThermalCurve setter.
                                this.m_bAddNew = false;
                                this.m_bEdit = false;
                                clearAllFields();
                        }
                }
                private void clearAllFields()
                {
                        m_ixIxTOnSet = false;
                        m_ixIxTGroupSet = false;
                        m_sNameSet = false;
                        m_ixBreakerThermalCurveSet = false;
                        m_ixIxTOnToEdit = 0;
                }

                /// <summary>
                /// Reads alternating name and value entries and skips unknown names. A value is
                /// stored only if its type matches the field, so a DBNull or another type for
                /// ixIxTGroup or sName leaves the old value. A record that is not an object array
                /// changes nothing.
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
                                                if (sActiveFieldName == "ixIxTOn")
                                                {
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_ixIxTOn = (int)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "ixIxTGroup")
                                                {
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_ixIxTGroup = (int)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "sName")
                                                {
                                                        // A DBNull name from the table is not a string, so
                                                        // the previous sName is kept.
                                                        if (passedPairs[kk + 1] is string)
                                                        {
                                                                this.m_sName = (string)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "ixBreakerThermalCurve")
                                                {
                                                        // A DBNull both raises the flag and zeroes the
                                                        // value, so nothing from an earlier row remains
                                                        // behind the flag.
                                                        if (passedPairs[kk + 1] == System.DBNull.Value)
                                                        {
                                                                this.m_ixBreakerThermalCurveNil = true;
                                                                this.m_ixBreakerThermalCurve = 0;
                                                        }
                                                        else
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_ixBreakerThermalCurveNil = false;
                                                                this.m_ixBreakerThermalCurve = (int)passedPairs[kk + 1];
                                                        }
                                                }


                                        }
                                }
                                // Set flags are cleared after loading, so the values just read are
                                // not treated as pending changes.
                                clearAllFields();
                        }
                }
                ///<summary>
                ///Unique Identifier
                ///</summary>
                public int ixIxTOn
                {
                        get
                        {
                                return this.m_ixIxTOn;
                        }
                        set
                        {
                                this.m_ixIxTOn = value;
                                this.m_ixIxTOnSet = true;
                        }
                }
                ///<summary>
                ///Foreign Key to IxTGroup
                ///</summary>
                public int ixIxTGroup
                {
                        get
                        {
                                return this.m_ixIxTGroup;
                        }
                        set
                        {
                                this.m_ixIxTGroup = value;
                                this.m_ixIxTGroupSet = true;
                        }
                }
                ///<summary>
                ///Name
                ///</summary>
                public string sName
                {
                        get
                        {
                                return this.m_sName;
                        }
                        set
                        {
                                this.m_sName = value;
                                this.m_sNameSet = true;
                        }
                }
                ///<summary>
                ///Thermal Curve
                ///</summary>
                public int ixBreakerThermalCurve
                {
                        // Returns 0 while nil; use ixBreakerThermalCurve_IsNil to tell a stored 0
                        // from null.
                        get
                        {
                                if (this.m_ixBreakerThermalCurveNil != true)
                                {
                                        return this.m_ixBreakerThermalCurve;
                                }
                                else
                                {
                                        return 0;
                                }
                        }
                        // Any assignment, 0 included, lowers the Nil flag, so the next write sends
                        // the number instead of null.
                        set
                        {
                                this.m_ixBreakerThermalCurve = value;
                                this.m_ixBreakerThermalCurveNil = false;
                                this.m_ixBreakerThermalCurveSet = true;
                        }
                }

                /// <summary>
                /// Raises the flag and marks the column without changing the stored number; the
                /// next AddNew or Edit sends null, and the getter returns 0 until a value is
                /// assigned or read.
                /// </summary>
                public void ixBreakerThermalCurve_SetNil()
                {
                        this.m_ixBreakerThermalCurveSet = true;
                        this.m_ixBreakerThermalCurveNil = true;
                }

                /// <summary>
                /// Reflects the last row read, the last SetNil or the last assignment, whichever came later.
                /// </summary>
                public bool ixBreakerThermalCurve_IsNil()
                {
                        return this.m_ixBreakerThermalCurveNil;
                }


        }
}
