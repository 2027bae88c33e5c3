/*
 * Caches one row of tblIxTGroup and moves it to and from the table through a
 * Jet64Lib.DBConnection, with null support for the type, the three double values and the thermal
 * curve key. Each of those five columns has a Nil flag beside its value. TransferData raises the
 * flag when the table returns DBNull.Value, the setters lower it, and the _SetNil methods raise it
 * and mark the column for writing. Getters return 0 while a flag is raised. AddNew and Edit pass
 * only the assigned columns to Update, which writes null for nil ones and then reloads the stored
 * row; the assigned marks are cleared after each reload and at the end of Update.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    ///<summary>
    ///List of IxTGroups
    ///</summary>
    public class tblIxTGroup
        {
                /// <summary>
                /// With a null connection, Seek returns false and the other table methods do
                /// nothing; the properties still work as plain storage.
                /// </summary>
                private Jet64Lib.DBConnection database;
                /// <summary>
                /// Row key; Edit and Delete use its value at call time to pick the row.
                /// </summary>
                int m_ixIxTGroup;
                int m_iIxTType;
                /// <summary>
                /// Nil flags start false, the field default, and clearAllFields never resets them.
                /// They therefore describe the last value read, assigned or set nil, not the
                /// current write batch.
                /// </summary>
                bool m_iIxTTypeNil;
                string m_sIxTOnLabel;
                string m_sIxTOffLabel;
                /// <summary>
                /// The raw value is kept even while its Nil flag is raised; the getter returns 0
                /// instead of it.
                /// </summary>
                double m_dIxTValue1;
                bool m_dIxTValue1Nil;
                double m_dIxTValue2;
                bool m_dIxTValue2Nil;
                double m_dIxTValue3;
                bool m_dIxTValue3Nil;
                int m_ixBreakerThermalCurve;
                bool m_ixBreakerThermalCurveNil;
                /// <summary>
                /// Mode flags read by Update; AddNew and Edit each raise one, and Update lowers
                /// both.
                /// </summary>
                bool m_bAddNew;
                bool m_bEdit;
                /// <summary>
                /// Key saved by Edit for Update's lookup; clearAllFields zeroes it, so it is only
                /// meaningful inside that Update.
                /// </summary>
                int m_ixIxTGroupToEdit;
                /// <summary>
                /// Set flags: a column goes into the next write only while its flag is raised,
                /// whether it was raised by a setter or by a _SetNil method.
                /// </summary>
                bool m_ixIxTGroupSet;
                bool m_iIxTTypeSet;
                bool m_sIxTOnLabelSet;
                bool m_sIxTOffLabelSet;
                bool m_dIxTValue1Set;
                bool m_dIxTValue2Set;
                bool m_dIxTValue3Set;
                bool m_ixBreakerThermalCurveSet;
                /// <summary>
                /// Values start at 0 or an empty string and the Nil flags start false, so a new
                /// object reads as a non-null row of zeros until a Seek loads real data.
                /// </summary>
                public tblIxTGroup(Jet64Lib.DBConnection _db)
                {
                        // Constructor
                        database = _db;
                        m_bAddNew = false;
                        m_bEdit = false;
                        m_ixIxTGroupToEdit = 0;
                        m_ixIxTGroup = 0;
                        m_iIxTType = 0;
                        m_sIxTOnLabel = "";
                        m_sIxTOffLabel = "";
                        m_dIxTValue1 = 0;
                        m_dIxTValue2 = 0;
                        m_dIxTValue3 = 0;
                        m_ixBreakerThermalCurve = 0;
                        clearAllFields();
                }

                /// <summary>
                /// Always switches to the ixIxTGroup index before searching. On a match, the
                /// record's columns overwrite the fields, with Nil flags following any DBNull
                /// values, and all Set flags are cleared, dropping pending assignments. On no
                /// match, nothing in the object changes.
                /// </summary>
                public bool Seek(int index)
                {
                        if (database != null)
                        {
                                database.Table("tblIxTGroup", "ixIxTGroup");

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
                                database.CloseTable("tblIxTGroup");
                        }
                }

                /// <summary>
                /// The index set here lasts only until the next Seek, Delete or AddNew, which each
                /// select ixIxTGroup again.
                /// </summary>
                public void SetCurrentIndex(string sIndex)
                {
                        if (database != null)
                        {
                                database.Table("tblIxTGroup", sIndex);
                        }
                }

                /// <summary>
                /// Appends a row from the assigned columns. Example: dIxTValue1 = 1.5, then
                /// dIxTValue2_SetNil(), then AddNew, sends {"dIxTValue1", 1.5, "dIxTValue2", null}.
                /// The returned record is then loaded back, so the Nil flags reflect what the table
                /// reports.
                /// </summary>
                public void AddNew()
                {
                        m_bAddNew = true;
                        m_bEdit = false;
                        Update();
                }
                /// <summary>
                /// Replaces the row whose key equals ixIxTGroup at call time; load that row with
                /// Seek first. If ixIxTGroup is assigned before Edit, that new value is both the
                /// row looked up and a column sent.
                /// </summary>
                public void Edit()
                {
                        m_bAddNew = false;
                        m_bEdit = true;
                        m_ixIxTGroupToEdit = m_ixIxTGroup;
                        Update();

                }

                /// <summary>
                /// Re-finds the row with Seek on the current key, which reloads the fields, and
                /// deletes it only if found. The deleted row's values stay in the fields.
                /// </summary>
                public void Delete()
                {
                        if (database != null)
                        {
                                database.Table("tblIxTGroup", "ixIxTGroup");

                                if (Seek(m_ixIxTGroup) == true)
                                {
                                        database.Delete();
                                }

                        }
                }

                /// <summary>
                /// Collects the flagged columns in a fixed order into a flat name/value list. It
                /// then appends or replaces, and finally lowers the mode and Set flags.
                /// </summary>
                private void Update()
                {
                        if (database != null)
                        {
                                IList<object> addOrEdit = new List<object>();
                                if (this.m_ixIxTGroupSet == true)
                                {
                                        addOrEdit.Add("ixIxTGroup");
                                        addOrEdit.Add(this.m_ixIxTGroup);

                                }
                                if (this.m_iIxTTypeSet == true)
                                {
                                        addOrEdit.Add("iIxTType");
                                        // A nil column is sent as a plain null, while TransferData
                                        // treats only DBNull.Value as nil when reading.
                                        if (this.m_iIxTTypeNil == true)
                                        {
                                                addOrEdit.Add(null);
                                        }
                                        else
                                        {
                                                addOrEdit.Add(this.m_iIxTType);
                                        }
                                }
                                // The labels have no Nil flag. They are sent as whatever the field
                                // holds, including null if the caller assigned null.
                                if (this.m_sIxTOnLabelSet == true)
                                {
                                        addOrEdit.Add("sIxTOnLabel");
                                        addOrEdit.Add(this.m_sIxTOnLabel);

                                }
                                if (this.m_sIxTOffLabelSet == true)
                                {
                                        addOrEdit.Add("sIxTOffLabel");
                                        addOrEdit.Add(this.m_sIxTOffLabel);

                                }
                                if (this.m_dIxTValue1Set == true)
                                {
                                        addOrEdit.Add("dIxTValue1");
                                        if (this.m_dIxTValue1Nil == true)
                                        {
                                                addOrEdit.Add(null);
                                        }
                                        else
                                        {
                                                addOrEdit.Add(this.m_dIxTValue1);
                                        }
                                }
                                if (this.m_dIxTValue2Set == true)
                                {
                                        addOrEdit.Add("dIxTValue2");
                                        if (this.m_dIxTValue2Nil == true)
                                        {
                                                addOrEdit.Add(null);
                                        }
                                        else
                                        {
                                                addOrEdit.Add(this.m_dIxTValue2);
                                        }
                                }
                                if (this.m_dIxTValue3Set == true)
                                {
                                        addOrEdit.Add("dIxTValue3");
                                        if (this.m_dIxTValue3Nil == true)
                                        {
                                                addOrEdit.Add(null);
                                        }
                                        else
                                        {
                                                addOrEdit.Add(this.m_dIxTValue3);
                                        }
                                }
                                if (this.m_ixBreakerThermalCurveSet == true)
                                {
                                        addOrEdit.Add("ixBreakerThermalCurve");
                                        if (this.m_ixBreakerThermalCurveNil == true)
                                        {
                                                addOrEdit.Add(null);
                                        }
                                        else
                                        {
                                                addOrEdit.Add(this.m_ixBreakerThermalCurve);
                                        }
                                }

                                // Entry count, two per flagged column: all eight flagged give 16,
                                // and none flagged gives 0, which skips the write entirely.
                                int numPairs = addOrEdit.Count;
                                bool updateNecessary = true;
                                if (numPairs == 0)
                                {
                                        updateNecessary = false;
                                }
                                if (updateNecessary == true)
                                {
                                        // The list is copied into an object array and boxed,
                                        // because Append and Replace take the record by ref as
                                        // object.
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
                                                // If the table cannot be selected on its key index,
                                                // nothing is appended, but the mode and Set flags
                                                // are still cleared below.
                                                if (database.Table("tblIxTGroup", "ixIxTGroup") == true)
                                                {
                                                        object passedResult;

                                                        // The row Append returns goes through TransferData,
                                                        // so the key and the Nil flags afterwards come from
                                                        // what the table reports, not from what was sent.
                                                        database.Append(ref addOrEditAll, false, out passedResult);
                                                        TransferData(ref passedResult);
                                                }

                                        }
                                        else

                                        if (this.m_bEdit == true)

                                        {
                                                // The array was already built, so this Seek's reload
                                                // of the fields and clearing of the Set flags does
                                                // not alter what Replace sends. The saved key is
                                                // read as the argument before clearAllFields zeroes
                                                // it.
                                                if (this.Seek(this.m_ixIxTGroupToEdit) == true)
                                                {
                                                        object passedResult;

                                                        database.Replace(ref addOrEditAll, out passedResult);
                                                        TransferData(ref passedResult);

                                                }
                                        }
                                }
                                // Runs whether or not a write happened. The Nil flags are left
                                // alone here and change only through TransferData, SetNil or
                                // assignment.
                                this.m_bAddNew = false;
                                this.m_bEdit = false;
                                clearAllFields();
                        }
                }
                /// <summary>
                /// Nil flags are not touched here, so a nil read or a SetNil carries over into the
                /// next batch of assignments until a setter or a later read changes it.
                /// </summary>
                private void clearAllFields()
                {
                        m_ixIxTGroupSet = false;
                        m_iIxTTypeSet = false;
                        m_sIxTOnLabelSet = false;
                        m_sIxTOffLabelSet = false;
                        m_dIxTValue1Set = false;
                        m_dIxTValue2Set = false;
                        m_dIxTValue3Set = false;
                        m_ixBreakerThermalCurveSet = false;
                        m_ixIxTGroupToEdit = 0;
                }

                /// <summary>
                /// Reads alternating name and value entries, skipping names it does not know. For a
                /// nullable column, DBNull.Value raises the Nil flag and zeroes the value; a value
                /// of the column's type lowers the flag and is stored; any other type leaves both
                /// the flag and the value as they were. A record that is not an object array
                /// changes nothing, including the Set flags.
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
                                                if (sActiveFieldName == "ixIxTGroup")
                                                {
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_ixIxTGroup = (int)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "iIxTType")
                                                {
                                                        // The value is zeroed as well as flagged, so a later
                                                        // SetNil followed by a setter cannot expose a stale
                                                        // number from an earlier row.
                                                        if (passedPairs[kk + 1] == System.DBNull.Value)
                                                        {
                                                                this.m_iIxTTypeNil = true;
                                                                this.m_iIxTType = 0;
                                                        }
                                                        else
                                                        if (passedPairs[kk + 1] is int)
                                                        {
                                                                this.m_iIxTTypeNil = false;
                                                                this.m_iIxTType = (int)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "sIxTOnLabel")
                                                {
                                                        // Only a string is taken, so a DBNull label from the
                                                        // table leaves the previous label in place.
                                                        if (passedPairs[kk + 1] is string)
                                                        {
                                                                this.m_sIxTOnLabel = (string)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "sIxTOffLabel")
                                                {
                                                        if (passedPairs[kk + 1] is string)
                                                        {
                                                                this.m_sIxTOffLabel = (string)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "dIxTValue1")
                                                {
                                                        // Only a boxed double is accepted; a float or
                                                        // decimal from the connection would leave the old
                                                        // value and Nil flag unchanged.
                                                        if (passedPairs[kk + 1] == System.DBNull.Value)
                                                        {
                                                                this.m_dIxTValue1Nil = true;
                                                                this.m_dIxTValue1 = 0;
                                                        }
                                                        else
                                                        if (passedPairs[kk + 1] is double)
                                                        {
                                                                this.m_dIxTValue1Nil = false;
                                                                this.m_dIxTValue1 = (double)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "dIxTValue2")
                                                {
                                                        if (passedPairs[kk + 1] == System.DBNull.Value)
                                                        {
                                                                this.m_dIxTValue2Nil = true;
                                                                this.m_dIxTValue2 = 0;
                                                        }
                                                        else
                                                        if (passedPairs[kk + 1] is double)
                                                        {
                                                                this.m_dIxTValue2Nil = false;
                                                                this.m_dIxTValue2 = (double)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "dIxTValue3")
                                                {
                                                        if (passedPairs[kk + 1] == System.DBNull.Value)
                                                        {
                                                                this.m_dIxTValue3Nil = true;
                                                                this.m_dIxTValue3 = 0;
                                                        }
                                                        else
                                                        if (passedPairs[kk + 1] is double)
                                                        {
                                                                this.m_dIxTValue3Nil = false;
                                                                this.m_dIxTValue3 = (double)passedPairs[kk + 1];
                                                        }
                                                }
                                                else
                                                if (sActiveFieldName == "ixBreakerThermalCurve")
                                                {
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
                                // Clears the Set flags only after every pair is read, so values
                                // just loaded are not marked for writing.
                                clearAllFields();
                        }
                }
                ///<summary>
                ///Unique Identifier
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
                ///Type Of interruptor
                ///</summary>
                public int iIxTType
                {
                        // Returns 0 while the column is nil, so a caller that must tell a stored 0
                        // from null has to check iIxTType_IsNil.
                        get
                        {
                                if (this.m_iIxTTypeNil != true)
                                {
                                        return this.m_iIxTType;
                                }
                                else
                                {
                                        return 0;
                                }
                        }
                        // Assigning any value, 0 included, lowers the Nil flag and marks the
                        // column, so the next write sends the number instead of null.
                        set
                        {
                                this.m_iIxTType = value;
                                this.m_iIxTTypeNil = false;
                                this.m_iIxTTypeSet = true;
                        }
                }
                ///<summary>
                ///Displayed String On
                ///</summary>
                public string sIxTOnLabel
                {
                        get
                        {
                                return this.m_sIxTOnLabel;
                        }
                        set
                        {
                                this.m_sIxTOnLabel = value;
                                this.m_sIxTOnLabelSet = true;
                        }
                }
                ///<summary>
                ///Displayed String Off
                ///</summary>
                public string sIxTOffLabel
                {
                        get
                        {
                                return this.m_sIxTOffLabel;
                        }
                        set
                        {
                                this.m_sIxTOffLabel = value;
                                this.m_sIxTOffLabelSet = true;
                        }
                }
                ///<summary>
                ///Data Value 1
                ///</summary>
                public double dIxTValue1
                {
                        // Example: after dIxTValue1 = 2.5 and then dIxTValue1_SetNil(), this
                        // returns 0 although 2.5 is still stored; assigning a value again lowers
                        // the flag.
                        get
                        {
                                if (this.m_dIxTValue1Nil != true)
                                {
                                        return this.m_dIxTValue1;
                                }
                                else
                                {
                                        return 0;
                                }
                        }
                        set
                        {
                                this.m_dIxTValue1 = value;
                                this.m_dIxTValue1Nil = false;
                                this.m_dIxTValue1Set = true;
                        }
                }
                ///<summary>
                ///Data Value 2
                ///</summary>
                public double dIxTValue2
                {
                        get
                        {
                                if (this.m_dIxTValue2Nil != true)
                                {
                                        return this.m_dIxTValue2;
                                }
                                else
                                {
                                        return 0;
                                }
                        }
                        set
                        {
                                this.m_dIxTValue2 = value;
                                this.m_dIxTValue2Nil = false;
                                this.m_dIxTValue2Set = true;
                        }
                }
                ///<summary>
                ///Data Value 3
                ///</summary>
                public double dIxTValue3
                {
                        get
                        {
                                if (this.m_dIxTValue3Nil != true)
                                {
                                        return this.m_dIxTValue3;
                                }
                                else
                                {
                                        return 0;
                                }
                        }
                        set
                        {
                                this.m_dIxTValue3 = value;
                                this.m_dIxTValue3Nil = false;
                                this.m_dIxTValue3Set = true;
                        }
                }
                ///<summary>
                ///Thermal Curve
                ///</summary>
                public int ixBreakerThermalCurve
                {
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
                        set
                        {
                                this.m_ixBreakerThermalCurve = value;
                                this.m_ixBreakerThermalCurveNil = false;
                                this.m_ixBreakerThermalCurveSet = true;
                        }
                }

                 /// <summary>
                 /// Raises the flag and marks the column for the next AddNew or Edit without
                 /// changing the stored value, so that write sends null; the getter returns 0 from
                 /// now on.
                 /// </summary>
                 public void iIxTType_SetNil()
                {
                        this.m_iIxTTypeSet = true;
                        this.m_iIxTTypeNil = true;
                }

                public void dIxTValue1_SetNil()
                {
                        this.m_dIxTValue1Set = true;
                        this.m_dIxTValue1Nil = true;
                }
                public void dIxTValue2_SetNil()
                {
                        this.m_dIxTValue2Set = true;
                        this.m_dIxTValue2Nil = true;
                }
                public void dIxTValue3_SetNil()
                {
                        this.m_dIxTValue3Set = true;
                        this.m_dIxTValue3Nil = true;
                }
                public void ixBreakerThermalCurve_SetNil()
                {
                        this.m_ixBreakerThermalCurveSet = true;
                        this.m_ixBreakerThermalCurveNil = true;
                }

                /// <summary>
                /// Reflects the last row read, SetNil or assignment, whichever came later.
                /// </summary>
                public bool iIxTType_IsNil()
                {
                        return this.m_iIxTTypeNil;
                }

                /// <summary>
                /// Same rule for each remaining column: true after a DBNull read or a SetNil, false
                /// after an assignment or after reading a value of the column's type.
                /// </summary>
                public bool dIxTValue1_IsNil()
                {
                        return this.m_dIxTValue1Nil;
                }
                public bool dIxTValue2_IsNil()
                {
                        return this.m_dIxTValue2Nil;
                }
                public bool dIxTValue3_IsNil()
                {
                        return this.m_dIxTValue3Nil;
                }
                public bool ixBreakerThermalCurve_IsNil()
                {
                        return this.m_ixBreakerThermalCurveNil;
                }


        }
}
