namespace ZallaNix {
	/// <summary>
	/// Provides an interface for accessing the "tblBreakerTrip" table.
	/// </summary>
	public class tblBreakerTrip
	{
		/// <summary>
		/// Field access works as in tblBreakerLeaf; in addition, SeekLeafInst finds the trip
		/// setting for a breaker leaf together with an instantaneous setting.
		/// </summary>
		Jet64Lib.DBConnection database;

		int m_ixBreakerTrip;
		int m_ixBreakerBase;
		int m_ixBreakerInstGroup;
		int m_iMinAmps;
		int m_iMaxAmps;
		bool m_bChoices;
		/// <summary>
		/// Each nullable column has a Nil flag. A Null read stores 0 and sets the flag, and the
		/// getter returns 0 while the flag is set.
		/// </summary>
		int m_iVoltageMin; bool m_iVoltageMinNil;
		int m_iVoltageMax; bool m_iVoltageMaxNil;
		int m_iInstType; bool m_iInstTypeNil;
		double m_dInstMin;  bool m_dInstMinNil;
        double m_dInstMax;  bool m_dInstMaxNil;
        double m_dInstIncrement;  bool m_dInstIncrementNil;
        double m_dInstWidth;  bool m_dInstWidthNil;

		bool m_bAddNew;
		bool m_bEdit;
		int m_ixBreakerTripToEdit;

		bool m_ixBreakerTripSet;
		bool m_ixBreakerBaseSet;
		bool m_ixBreakerInstGroupSet;
		bool m_iMinAmpsSet;
		bool m_iMaxAmpsSet;
		bool m_bChoicesSet;
		bool m_iVoltageMinSet;
		bool m_iVoltageMaxSet;
		bool m_iInstTypeSet;
		bool m_dInstMinSet;
		bool m_dInstMaxSet;
		bool m_dInstIncrementSet;
		bool m_dInstWidthSet;


        /// <summary>
        /// Initializes the instance of the class by specifying the database access class.
        /// </summary>
        /// <param name="_db">A reference to the shared DBConnection.</param>
        public tblBreakerTrip(Jet64Lib.DBConnection _db)
		{
			database = _db;

			m_bAddNew = false;
			m_bEdit = false;
			m_ixBreakerTripToEdit = 0;

			m_ixBreakerTrip = 0;
			m_ixBreakerBase = 0;
			m_ixBreakerInstGroup = 0;
			m_iMinAmps = 0;
			m_iMaxAmps = 0;
			m_bChoices = false;
			m_iVoltageMin = 0;
			m_iVoltageMax = 0;
			m_iInstType = 0;
			m_dInstMin = 0;
			m_dInstMax = 0;
			m_dInstIncrement = 0;
			m_dInstWidth = 0;

			clearAllFields();
		}


        /// <summary>
        /// Will retrieve the record with the specified index value. Returns TRUE if successful, FALSE if the record could not be retrieved.
        /// </summary>
        /// <param name="index">The index value to be used when retrieving the record.</param>
        public bool Seek(int index)
		{
			if (database != null) {
				database.Table("tblBreakerTrip", "ixBreakerTrip");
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
        /// Resolves leaf to base, and inst to inst group, then loads the first trip row that
        /// matches both. Returns false when any lookup finds no row or no int.
        /// </summary>
        public bool SeekLeafInst(int ixBreakerLeaf, int ixBreakerInst)
        {
            if (database == null)
            {
                return false;
            }

            object ixBaseObject;
            // Only the first element of each result is read, so the lookups assume the result is a
            // plain array of values with no row markers.
            if (!database.SQL("select ixBreakerBase from tblBreakerLeaf where ixBreakerLeaf = " + ixBreakerLeaf.ToString(), out ixBaseObject))
            {
                return false;
            }

            object[] ixArray = ixBaseObject as object[];
            if (ixArray == null || ixArray.Length == 0)
            {
                return false;
            }
            // A value that is not a boxed int, such as DBNull, gives an empty int? and the lookup
            // fails.
            int? ixBase = ixArray[0] as int?;
            if (!ixBase.HasValue)
            {
                return false;
            }

            object ixInstGroupObject;
            // If the inst-group query fails, the else branch falls back to the first trip row for
            // the base alone, ignoring the instantaneous group.
            if (database.SQL("select ixBreakerInstGroup from tblBreakerInst where ixBreakerInst = " + ixBreakerInst.ToString(), out ixInstGroupObject))
            {
                ixArray = ixInstGroupObject as object[];
                if (ixArray == null || ixArray.Length == 0)
                {
                    return false;
                }
                int? ixInstGroup = ixArray[0] as int?;
                if (!ixInstGroup.HasValue)
                {
                    return false;
                }

                object ixTripObject;
                // When several trip rows match, only the first returned is loaded, with no
                // ordering given.
                if (!database.SQL("select ixBreakerTrip from tblBreakerTrip where ixBreakerBase = " + ixBase.ToString() + " and ixBreakerInstGroup = " + ixInstGroup.ToString(), out ixTripObject))
                {
                    return false;
                }

                ixArray = ixTripObject as object[];
                if (ixArray == null || ixArray.Length == 0)
                {
                    return false;
                }
                int? ixTrip = ixArray[0] as int?;
                if (!ixTrip.HasValue)
                {
                    return false;
                }

                // Loads the found trip through Seek, which uses the ixBreakerTrip index and clears
                // the Set flags.
                return Seek(ixTrip.Value);
            }
            else
            {
                object ixTripObject;
                if (!database.SQL("select ixBreakerTrip from tblBreakerTrip where ixBreakerBase = " + ixBase.ToString(), out ixTripObject))
                {
                    return false;
                }

                ixArray = ixTripObject as object[];
                if (ixArray == null || ixArray.Length == 0)
                {
                    return false;
                }
                int? ixTrip = ixArray[0] as int?;
                if (!ixTrip.HasValue)
                {
                    return false;
                }

                return Seek(ixTrip.Value);
            }
        }


        /// <summary>
        /// Closes the tblBreakerTrip table.
        /// </summary>
        public void Close()
        {
            if (database != null)
            {
                database.CloseTable("tblBreakerTrip");
            }
        }


        /// <summary>
        /// Will set the current index used when performing Seek-based operations.
        /// </summary>
        /// <param name="sIndex">The index to be activated. The index must already exist in the table.</param>
        public void SetCurrentIndex(string sIndex)
		{
			if (database != null) {
				database.Table("tblBreakerTrip", sIndex);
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
			m_ixBreakerTripToEdit = m_ixBreakerTrip;
			Update();
		}


        /// <summary>
        /// Will delete the record with the specified ixBreakerTrip value.
        /// </summary>
        public void Delete()
		{
			if (database != null) {
				database.Table("tblBreakerTrip", "ixBreakerTrip");
				if (Seek(m_ixBreakerTrip)) {
					database.Delete();
				}
			}
		}


		private void Update()
		{
			if (database != null) {
				System.Collections.Generic.IList<object> list = new System.Collections.Generic.List<object>();

				if (m_ixBreakerTripSet) {
					list.Add("ixBreakerTrip"); list.Add(m_ixBreakerTrip);
				}
				if (m_ixBreakerBaseSet) {
					list.Add("ixBreakerBase"); list.Add(m_ixBreakerBase);
				}
				if (m_ixBreakerInstGroupSet) {
					list.Add("ixBreakerInstGroup"); list.Add(m_ixBreakerInstGroup);
				}
				if (m_iMinAmpsSet) {
					list.Add("iMinAmps"); list.Add(m_iMinAmps);
				}
				if (m_iMaxAmpsSet) {
					list.Add("iMaxAmps"); list.Add(m_iMaxAmps);
				}
				if (m_bChoicesSet) {
					list.Add("bChoices"); list.Add(m_bChoices);
				}
				if (m_iVoltageMinSet) {
					list.Add("iVoltageMin"); 
					// A null is written so the column is stored as Null; the same applies to every
					// nullable column below.
					if (m_iVoltageMinNil) {
						list.Add(null);
					} else {
						list.Add(m_iVoltageMin);
					}
				}
				if (m_iVoltageMaxSet) {
					list.Add("iVoltageMax"); 
					if (m_iVoltageMaxNil) {
						list.Add(null);
					} else {
						list.Add(m_iVoltageMax);
					}
				}
				if (m_iInstTypeSet) {
					list.Add("iInstType"); 
					if (m_iInstTypeNil) {
						list.Add(null);
					} else {
						list.Add(m_iInstType);
					}
				}
				if (m_dInstMinSet) {
					list.Add("dInstMin"); 
					if (m_dInstMinNil) {
						list.Add(null);
					} else {
						list.Add(m_dInstMin);
					}
				}
				if (m_dInstMaxSet) {
					list.Add("dInstMax"); 
					if (m_dInstMaxNil) {
						list.Add(null);
					} else {
						list.Add(m_dInstMax);
					}
				}
				if (m_dInstIncrementSet) {
					list.Add("dInstIncrement"); 
					if (m_dInstIncrementNil) {
						list.Add(null);
					} else {
						list.Add(m_dInstIncrement);
					}
				}
				if (m_dInstWidthSet) {
					list.Add("dInstWidth"); 
					if (m_dInstWidthNil) {
						list.Add(null);
					} else {
						list.Add(m_dInstWidth);
					}
				}

				int count = list.Count;
				bool operationIsValid = true;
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
						if (database.Table("tblBreakerTrip", "ixBreakerTrip")) {
							object indexKey;
							// The new key is read back from Append's output when that output is an
							// object array.
							database.Append(ref passedRecord, false, out indexKey);
							TransferData(ref indexKey);
						}
					} else if (m_bEdit) {
						if (Seek(m_ixBreakerTripToEdit)) {
							object record;
							database.Replace(ref passedRecord, out record);
							TransferData(ref record);
						}
					}

					m_bAddNew = false;
					m_bEdit = false;
					clearAllFields();
				}
			}
		}


		private void clearAllFields()
		{
			m_ixBreakerTripSet = false;
			m_ixBreakerBaseSet = false;
			m_ixBreakerInstGroupSet = false;
			m_iMinAmpsSet = false;
			m_iMaxAmpsSet = false;
			m_bChoicesSet = false;
			m_iVoltageMinSet = false;
			m_iVoltageMaxSet = false;
			m_iInstTypeSet = false;
			m_dInstMinSet = false;
			m_dInstMaxSet = false;
			m_dInstIncrementSet = false;
			m_dInstWidthSet = false;

			m_ixBreakerTripToEdit = 0;
		}


		private void TransferData(ref object passedRecord)
		{
			if (passedRecord is object[]) {
				object[] recordArray = passedRecord as object[];
				for (int i = 0; i < recordArray.Length; i += 2) {
					if (recordArray[i] is string) {
						string columnName = recordArray[i] as string;
						if (columnName == "ixBreakerTrip") {
							if (recordArray[i + 1] is int) {
								m_ixBreakerTrip = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "ixBreakerBase") {
							if (recordArray[i + 1] is int) {
								m_ixBreakerBase = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "ixBreakerInstGroup") {
							if (recordArray[i + 1] is int) {
								m_ixBreakerInstGroup = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "iMinAmps") {
							if (recordArray[i + 1] is int) {
								m_iMinAmps = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "iMaxAmps") {
							if (recordArray[i + 1] is int) {
								m_iMaxAmps = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "bChoices") {
							// bChoices is read only when it arrives as a bool; any other type
							// leaves the cached value as it was.
							if (recordArray[i + 1] is bool) {
								m_bChoices = (bool)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "iVoltageMin") {
							if (recordArray[i + 1] == System.DBNull.Value) {
								m_iVoltageMinNil = true;
								m_iVoltageMin = 0;
							} else if (recordArray[i + 1] is int) {
								m_iVoltageMinNil = false;
								m_iVoltageMin = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "iVoltageMax") {
							if (recordArray[i + 1] == System.DBNull.Value) {
								m_iVoltageMaxNil = true;
								m_iVoltageMax = 0;
							} else if (recordArray[i + 1] is int) {
								m_iVoltageMaxNil = false;
								m_iVoltageMax = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "iInstType") {
							if (recordArray[i + 1] == System.DBNull.Value) {
								m_iInstTypeNil = true;
								m_iInstType = 0;
							} else if (recordArray[i + 1] is int) {
								m_iInstTypeNil = false;
								m_iInstType = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "dInstMin") {
							// The double columns are read only when they arrive as a boxed double;
							// a value of another numeric type is ignored and the old value kept.
							if (recordArray[i + 1] == System.DBNull.Value) {
								m_dInstMinNil = true;
								m_dInstMin = 0;
							} else if (recordArray[i + 1] is double) {
								m_dInstMinNil = false;
								m_dInstMin = (double)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "dInstMax") {
							if (recordArray[i + 1] == System.DBNull.Value) {
								m_dInstMaxNil = true;
								m_dInstMax = 0;
							} else if (recordArray[i + 1] is double) {
								m_dInstMaxNil = false;
								m_dInstMax = (double)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "dInstIncrement") {
							if (recordArray[i + 1] == System.DBNull.Value) {
								m_dInstIncrementNil = true;
								m_dInstIncrement = 0;
							} else if (recordArray[i + 1] is double) {
								m_dInstIncrementNil = false;
								m_dInstIncrement = (double)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "dInstWidth") {
							if (recordArray[i + 1] == System.DBNull.Value) {
								m_dInstWidthNil = true;
								m_dInstWidth = 0;
							} else if (recordArray[i + 1] is double) {
								m_dInstWidthNil = false;
								m_dInstWidth = (double)recordArray[i + 1];
							}
							continue;
						}
					}
				}
				// Clears the Set flags only after a record array is processed; a non-array result
				// leaves pending assignments in place.
				clearAllFields();
			}
		}


		/// <summary>
		/// Retrieves or assigns the value for the field "ixBreakerTrip", which has the data type Integer.
		/// </summary>
		public int ixBreakerTrip {
			get {
				return m_ixBreakerTrip;
			}
			set {
				m_ixBreakerTrip = value;
				m_ixBreakerTripSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "ixBreakerBase", which has the data type Integer.
		/// </summary>
		public int ixBreakerBase {
			get {
				return m_ixBreakerBase;
			}
			set {
				m_ixBreakerBase = value;
				m_ixBreakerBaseSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "ixBreakerInstGroup", which has the data type Integer.
		/// </summary>
		public int ixBreakerInstGroup {
			get {
				return m_ixBreakerInstGroup;
			}
			set {
				m_ixBreakerInstGroup = value;
				m_ixBreakerInstGroupSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "iMinAmps", which has the data type Integer.
		/// </summary>
		public int iMinAmps {
			get {
				return m_iMinAmps;
			}
			set {
				m_iMinAmps = value;
				m_iMinAmpsSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "iMaxAmps", which has the data type Integer.
		/// </summary>
		public int iMaxAmps {
			get {
				return m_iMaxAmps;
			}
			set {
				m_iMaxAmps = value;
				m_iMaxAmpsSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "bChoices", which has the data type YesNo.
		/// </summary>
		public bool bChoices {
			get {
				return m_bChoices;
			}
			set {
				m_bChoices = value;
				m_bChoicesSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "iVoltageMin", which has the data type Integer.
		/// Retrieve operation will return zero if the field contains "Null".
		/// Use the "iVoltageMin_SetNil" method to assign the "Null" value, and the "iVoltageMin_IsNil" method to verify whether the "Null" value is set.
		/// </summary>
		public int iVoltageMin {
			get {
				if (!m_iVoltageMinNil) {
					return m_iVoltageMin;
				} else {
					return 0;
				}
			}
			set {
				// Assigning a value clears m_iVoltageMinNil, so the value is written and read back.
				// The same holds for every nullable setter below.
				m_iVoltageMin = value;
				m_iVoltageMinNil = false;
				m_iVoltageMinSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "iVoltageMax", which has the data type Integer.
		/// Retrieve operation will return zero if the field contains "Null".
		/// Use the "iVoltageMax_SetNil" method to assign the "Null" value, and the "iVoltageMax_IsNil" method to verify whether the "Null" value is set.
		/// </summary>
		public int iVoltageMax {
			get {
				if (!m_iVoltageMaxNil) {
					return m_iVoltageMax;
				} else {
					return 0;
				}
			}
			set {
				m_iVoltageMax = value;
				m_iVoltageMaxNil = false;
				m_iVoltageMaxSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "iInstType", which has the data type Integer.
		/// Retrieve operation will return zero if the field contains "Null".
		/// Use the "iInstType_SetNil" method to assign the "Null" value, and the "iInstType_IsNil" method to verify whether the "Null" value is set.
		/// </summary>
		public int iInstType {
			get {
				if (!m_iInstTypeNil) {
					return m_iInstType;
				} else {
					return 0;
				}
			}
			set {
				m_iInstType = value;
				m_iInstTypeNil = false;
				m_iInstTypeSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "dInstMin", which has the data type Double.
		/// Retrieve operation will return 0 if the field contains "Null".
		/// Use the "dInstMin_SetNil" method to assign the "Null" value, and the "dInstMin_IsNil" method to verify whether the "Null" value is set.
		/// </summary>
		public double dInstMin {
			get {
				if (!m_dInstMinNil) {
					return m_dInstMin;
				} else {
					return (double)(0);
				}
			}
			set {
				m_dInstMin = value;
				m_dInstMinNil = false;
				m_dInstMinSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "dInstMax", which has the data type Double.
		/// Retrieve operation will return 0 if the field contains "Null".
		/// Use the "dInstMax_SetNil" method to assign the "Null" value, and the "dInstMax_IsNil" method to verify whether the "Null" value is set.
		/// </summary>
		public double dInstMax {
			get {
				if (!m_dInstMaxNil) {
					return m_dInstMax;
				} else {
					return (double)(0);
				}
			}
			set {
				m_dInstMax = value;
				m_dInstMaxNil = false;
				m_dInstMaxSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "dInstIncrement", which has the data type Double.
		/// Retrieve operation will return 0 if the field contains "Null".
		/// Use the "dInstIncrement_SetNil" method to assign the "Null" value, and the "dInstIncrement_IsNil" method to verify whether the "Null" value is set.
		/// </summary>
		public double dInstIncrement {
			get {
				if (!m_dInstIncrementNil) {
					return m_dInstIncrement;
				} else {
					return (double)(0);
				}
			}
			set {
				m_dInstIncrement = value;
				m_dInstIncrementNil = false;
				m_dInstIncrementSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "dInstWidth", which has the data type Double.
		/// Retrieve operation will return 0 if the field contains "Null".
		/// Use the "dInstWidth_SetNil" method to assign the "Null" value, and the "dInstWidth_IsNil" method to verify whether the "Null" value is set.
		/// </summary>
		public double dInstWidth {
			get {
				if (!m_dInstWidthNil) {
					return m_dInstWidth;
				} else {
					return (double)(0);
				}
			}
			set {
				m_dInstWidth = value;
				m_dInstWidthNil = false;
				m_dInstWidthSet = true;
			}
		}



		/// <summary>
		/// Assigns the value "Null" to the field "iVoltageMin", which has the data type Integer.
		/// </summary>
		public void iVoltageMin_SetNil()
		{
			// Marks the column for writing and stores Null without changing the cached number.
			m_iVoltageMinSet = true;
			m_iVoltageMinNil = true;
		}


        /// <summary>
        /// Assigns the value "Null" to the field "iVoltageMax", which has the data type Integer.
        /// </summary>
        public void iVoltageMax_SetNil()
		{
			m_iVoltageMaxSet = true;
			m_iVoltageMaxNil = true;
		}


        /// <summary>
        /// Assigns the value "Null" to the field "iInstType", which has the data type Integer.
        /// </summary>
        public void iInstType_SetNil()
		{
			m_iInstTypeSet = true;
			m_iInstTypeNil = true;
		}


        /// <summary>
        /// Assigns the value "Null" to the field "dInstMin", which has the data type Double.
        /// </summary>
        public void dInstMin_SetNil()
		{
			m_dInstMinSet = true;
			m_dInstMinNil = true;
		}


        /// <summary>
        /// Assigns the value "Null" to the field "dInstMax", which has the data type Double.
        /// </summary>
        public void dInstMax_SetNil()
		{
			m_dInstMaxSet = true;
			m_dInstMaxNil = true;
		}


        /// <summary>
        /// Assigns the value "Null" to the field "dInstIncrement", which has the data type Double.
        /// </summary>
        public void dInstIncrement_SetNil()
		{
			m_dInstIncrementSet = true;
			m_dInstIncrementNil = true;
		}


        /// <summary>
        /// Assigns the value "Null" to the field "dInstWidth", which has the data type Double.
        /// </summary>
        public void dInstWidth_SetNil()
		{
			m_dInstWidthSet = true;
			m_dInstWidthNil = true;
		}


        /// <summary>
        /// Returns whether the field "iVoltageMin", which has the data type Integer, contains the "Null" value.
        /// </summary>
        public bool iVoltageMin_IsNil()
		{
			return m_iVoltageMinNil;
		}


        /// <summary>
        /// Returns whether the field "iVoltageMax", which has the data type Integer, contains the "Null" value.
        /// </summary>
        public bool iVoltageMax_IsNil()
		{
			return m_iVoltageMaxNil;
		}


        /// <summary>
        /// Returns whether the field "iInstType", which has the data type Integer, contains the "Null" value.
        /// </summary>
        public bool iInstType_IsNil()
		{
			return m_iInstTypeNil;
		}


        /// <summary>
        /// Returns whether the field "dInstMin", which has the data type Double, contains the "Null" value.
        /// </summary>
        public bool dInstMin_IsNil()
		{
			return m_dInstMinNil;
		}


        /// <summary>
        /// Returns whether the field "dInstMax", which has the data type Double, contains the "Null" value.
        /// </summary>
        public bool dInstMax_IsNil()
		{
			return m_dInstMaxNil;
		}


        /// <summary>
        /// Returns whether the field "dInstIncrement", which has the data type Double, contains the "Null" value.
        /// </summary>
        public bool dInstIncrement_IsNil()
		{
			return m_dInstIncrementNil;
		}


        /// <summary>
        /// Returns whether the field "dInstWidth", which has the data type Double, contains the "Null" value.
        /// </summary>
        public bool dInstWidth_IsNil()
		{
			return m_dInstWidthNil;
		}

	}

}
