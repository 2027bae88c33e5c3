/*
 * Wraps one row of the tblBreakerThermalCurve table through a shared DBConnection. Property
 * setters stage values and mark them as set; AddNew and Edit then call Update, which sends only
 * the staged columns through Append or Replace. TransferData copies any record returned by Seek,
 * Append or Replace back into the fields. It also queries tblCurvePoint for the current curve
 * index and rebuilds minList and maxList as (time, current) pairs. Set flags are cleared after
 * each write and each transfer, so values must be assigned again before every AddNew or Edit.
 */
using System.Collections.Generic;

namespace ZallaNix {
	/// <summary>
	/// Provides an interface for accessing the "tblBreakerThermalCurve" table.
	/// </summary>
	class tblBreakerThermalCurve
	{
		/// <summary>
		/// Every public operation checks this for null and does nothing, or returns false, when it
		/// is null.
		/// </summary>
		Jet64Lib.DBConnection database;

		int m_ixBreakerThermalCurve;
		string m_sName;
        /// <summary>
        /// Both lists stay null until the first TransferData of an object array. Each later
        /// transfer replaces them with new lists, so a reference kept by a caller still holds the
        /// old points. Update never writes them back.
        /// </summary>
        public IList<KeyValuePair<double, double>> minList;
        public IList<KeyValuePair<double, double>> maxList;

        /// <summary>
        /// These flags pick the Append or Replace branch in Update; m_ixBreakerThermalCurveToEdit
        /// holds the key that Edit captures for the Replace seek.
        /// </summary>
        bool m_bAddNew;
		bool m_bEdit;
		int m_ixBreakerThermalCurveToEdit;

		/// <summary>
		/// Only columns whose flag is true are placed in the record handed to Append or Replace.
		/// </summary>
		bool m_ixBreakerThermalCurveSet;
		bool m_sNameSet;


        /// <summary>
        /// Initializes the instance of the class by specifying the database access class.
        /// </summary>
        /// <param name="_db">A reference to the shared DBConnection.</param>
        public tblBreakerThermalCurve(Jet64Lib.DBConnection _db)
		{
			database = _db;

			m_bAddNew = false;
			m_bEdit = false;
			m_ixBreakerThermalCurveToEdit = 0;

			m_ixBreakerThermalCurve = 0;
			m_sName = "";
            minList = null;
            maxList = null;

			clearAllFields();
		}


        /// <summary>
        /// Will retrieve the record with the specified index value. Returns TRUE if successful, FALSE if the record could not be retrieved.
        /// </summary>
        /// <param name="index">The index value to be used when retrieving the record.</param>
        public bool Seek(int index)
		{
			if (database != null) {
				// Seek always reselects the primary index, so it ignores any index chosen through
				// SetCurrentIndex and treats the argument as an ixBreakerThermalCurve value.
				database.Table("tblBreakerThermalCurve", "ixBreakerThermalCurve");
				object indexKey = index;
				object passedRecord;
				if (database.Seek(ref indexKey, out passedRecord)) {
					TransferData(ref passedRecord);
					return true;
				}
			}
			return false;
		}


        /// <summary>
        /// Closes the tblBreakerThermalCurve table.
        /// </summary>
        public void Close()
        {
            if (database != null)
            {
                database.CloseTable("tblBreakerThermalCurve");
            }
        }


        /// <summary>
        /// Will set the current index used when performing Seek-based operations.
        /// </summary>
        /// <param name="sIndex">The index to be activated. The index must already exist in the table.</param>
        public void SetCurrentIndex(string sIndex)
		{
			if (database != null) {
				database.Table("tblBreakerThermalCurve", sIndex);
			}
		}


        /// <summary>
        /// Will add a new record with the specified field values.
        /// </summary>
        public void AddNew()
		{
			m_bAddNew = true;
			m_bEdit = false;
			Update();
		}


        /// <summary>
        /// Allows the current record to be modified. Will apply the specified values to the current record.
        /// </summary>
        public void Edit()
		{
			m_bAddNew = false;
			m_bEdit = true;
			// The key comes from the in-memory field, so it is whatever value was last loaded or
			// assigned through the setter.
			m_ixBreakerThermalCurveToEdit = m_ixBreakerThermalCurve;
			Update();
		}


        /// <summary>
        /// Will delete the record with the specified ixBreakerThermalCurve value.
        /// </summary>
        public void Delete()
		{
			if (database != null) {
				database.Table("tblBreakerThermalCurve", "ixBreakerThermalCurve");
				// Seek reloads the fields and curve lists for this key before the row is deleted.
				if (Seek(m_ixBreakerThermalCurve)) {
					database.Delete();
				}
			}
		}


		private void Update()
		{
			if (database != null) {
				// The record is a flat array of alternating column names and values. For example,
				// if only sName is staged as "A", the array is ["sName", "A"] and count is 2.
				IList<object> list = new List<object>();

				if (m_ixBreakerThermalCurveSet) {
					list.Add("ixBreakerThermalCurve"); list.Add(m_ixBreakerThermalCurve);
				}
				if (m_sNameSet) {
					list.Add("sName"); list.Add(m_sName);
				}

				int count = list.Count;
				bool operationIsValid = true;
				// With nothing staged, Update returns without touching the database, the mode
				// flags or the set flags.
				if (count == 0) operationIsValid = false;
				if (operationIsValid) {
					object[] array = new object[count];
					int index = 0;
					foreach (object item in list) {
						array[index] = item;
						++index;
					}

					object passedRecord = array;
					if (m_bAddNew) {
						if (database.Table("tblBreakerThermalCurve", "ixBreakerThermalCurve")) {
							object indexKey;
							database.Append(ref passedRecord, false, out indexKey);
							// The Append result is copied back only if it is an object array in
							// name/value form.
							TransferData(ref indexKey);
						}
					} else if (m_bEdit) {
						// Seek also overwrites the in-memory fields with the stored row, but the
						// staged values were already copied into passedRecord, so Replace still
						// writes them.
						if (Seek(m_ixBreakerThermalCurveToEdit)) {
							object record;
							database.Replace(ref passedRecord, out record);
							TransferData(ref record);
						}
					}

					// Both flags and the staging are reset once a write is attempted, even when
					// the table or seek call failed.
					m_bAddNew = false;
					m_bEdit = false;
					clearAllFields();
				}
			}
		}


		private void clearAllFields()
		{
			m_ixBreakerThermalCurveSet = false;
			m_sNameSet = false;

			m_ixBreakerThermalCurveToEdit = 0;
		}


		private void TransferData(ref object passedRecord)
		{
			// A result that is not an object array is ignored, and minList and maxList are left as
			// they were.
			if (passedRecord is object[]) {
				object[] recordArray = passedRecord as object[];
				object recordObject;
				// The loop steps through name/value pairs. Unknown column names, and values of an
				// unexpected type, leave the field unchanged.
				for (int i = 0; i < recordArray.Length; i += 2) {
					if (recordArray[i] is string) {
						string columnName = recordArray[i] as string;
						if (columnName == "ixBreakerThermalCurve") {
							if (recordArray[i + 1] is int) {
								m_ixBreakerThermalCurve = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "sName") {
							if (recordArray[i + 1] is string) {
								m_sName = (string)recordArray[i + 1];
							}
							continue;
						}
					}
				}

                minList = new List<KeyValuePair<double, double>>();
                // The integer key is concatenated into the SQL text. The rows are sorted by
                // descending dTime, so the list runs from the longest time to the shortest.
                if (database.SQL("select * from tblCurvePoint where ixBreakerThermalCurve = " + m_ixBreakerThermalCurve + " and bMax = 0 order by dTime desc", out recordObject))
                {
                    // Each row in the result starts with a "*NewRecord*" marker followed by
                    // name/value pairs, for example ["*NewRecord*", "dCurrent", 5.0, "dTime", 0.1,
                    // "*NewRecord*", ...].
                    object[] recordArray2 = recordObject as object[];
                    if (recordArray2 != null)
                    {
                        for (int i = 0; i < recordArray2.Length; i++)
                        {
                            if (recordArray2[i].ToString() == "*NewRecord*")
                            {
                                double minCurr = 0;
                                double minTime = 0;
                                for (int j = 1; i + j< recordArray2.Length; j ++)
                                {
                                    if (recordArray2[i + j].ToString() == "*NewRecord*")
                                    {
                                        // Setting i to i + j - 1 makes the outer i++ land exactly
                                        // on the next marker, so that row is not skipped.
                                        i = i + j - 1;
                                        break;
                                    }
                                    else if (recordArray2[i + j].ToString() == "dCurrent")
                                    {
                                        minCurr = System.Convert.ToDouble(recordArray2[i + j + 1]);
                                    }
                                    else if ((recordArray2[i + j].ToString() == "dTime"))
                                    {
                                        minTime = System.Convert.ToDouble(recordArray2[i + j + 1]);
                                    }
                                }

                                // A row whose current and time are both zero, or that lacks both
                                // columns, is dropped. Note that a pair is stored as (time,
                                // current).
                                if (minCurr != 0 || minTime != 0)
                                {
                                    minList.Add(new KeyValuePair<double, double>(minTime, minCurr));
                                }
                            }
                        }
                    }
                }

                maxList = new List<KeyValuePair<double, double>>();
                // This query and loop repeat the steps above for rows with bMax = -1 and fill
                // maxList.
                if (database.SQL("select * from tblCurvePoint where ixBreakerThermalCurve = " + m_ixBreakerThermalCurve + " and bMax = -1 order by dTime desc", out recordObject))
                {
                    object[] recordArray2 = recordObject as object[];
                    if (recordArray2 != null)
                    {
                        for (int i = 0; i < recordArray2.Length; i++)
                        {
                            if (recordArray2[i].ToString() == "*NewRecord*")
                            {
                                double maxCurr = 0;
                                double maxTime = 0;
                                for (int j = 1; i + j < recordArray2.Length; j++)
                                {
                                    if (recordArray2[i + j].ToString() == "*NewRecord*")
                                    {
                                        i = i + j - 1;
                                        break;
                                    }
                                    else if (recordArray2[i + j].ToString() == "dCurrent")
                                    {
                                        maxCurr = System.Convert.ToDouble(recordArray2[i + j + 1]);
                                    }
                                    else if ((recordArray2[i + j].ToString() == "dTime"))
                                    {
                                        maxTime = System.Convert.ToDouble(recordArray2[i + j + 1]);
                                    }
                                }

                                if (maxCurr != 0 || maxTime != 0)
                                {
                                    maxList.Add(new KeyValuePair<double, double>(maxTime, maxCurr));
                                }
                            }
                        }
                    }
                }

                // Clearing the flags here discards any values staged before the Seek.
                clearAllFields();
			}
		}


        /// <summary>
        /// Retrieves or assigns the value for the field "ixBreakerThermalCurve", which has the data type Integer.
        /// </summary>
        public int ixBreakerThermalCurve
		{
			get {
				return m_ixBreakerThermalCurve;
			}
			// The new key only takes effect after AddNew or Edit. Edit also seeks this new value
			// rather than the previously loaded one.
			set {
				m_ixBreakerThermalCurve = value;
				m_ixBreakerThermalCurveSet = true;
			}
		}



        /// <summary>
        /// Retrieves or assigns the value for the field "sName", which has the data type Text.
        /// </summary>
        public string sName
		{
			get {
				return m_sName;
			}
			set {
				m_sName = value;
				m_sNameSet = true;
			}
		}



	}

}
