using System.Collections.Generic;

namespace ZallaNix {
	/// <summary>
	/// Provides an interface for accessing the "tblBreakerLeaf" table.
	/// </summary>
	public class tblBreakerLeaf
	{
		/// <summary>
		/// All reads and writes go through this shared connection; when it is null every operation
		/// is skipped, Seek returns false and AddNew and Edit change nothing.
		/// </summary>
		Jet64Lib.DBConnection database;

		int m_ixBreakerLeaf;
		int m_ixBreakerGroup;
		int m_ixBreakerBase;
		string m_sName;
		/// <summary>
		/// The Nil flag is kept apart from the string so that a database Null can be told from an
		/// empty display name.
		/// </summary>
		string m_sDisplayName; bool m_sDisplayNameNil;

		/// <summary>
		/// At most one of m_bAddNew and m_bEdit is true, and only for the length of one Update
		/// call.
		/// </summary>
		bool m_bAddNew;
		bool m_bEdit;
		int m_ixBreakerLeafToEdit;

		/// <summary>
		/// Each Set flag records whether its property was assigned since the last transfer; only
		/// flagged fields are written, so fields left unassigned keep their stored values on Edit.
		/// </summary>
		bool m_ixBreakerLeafSet;
		bool m_ixBreakerGroupSet;
		bool m_ixBreakerBaseSet;
		bool m_sNameSet;
		bool m_sDisplayNameSet;


        /// <summary>
        /// Initializes the instance of the class by specifying the database access class.
        /// </summary>
        /// <param name="_db">A reference to the shared DBConnection.</param>
        public tblBreakerLeaf(Jet64Lib.DBConnection _db)
		{
			database = _db;

			m_bAddNew = false;
			m_bEdit = false;
			m_ixBreakerLeafToEdit = 0;

			m_ixBreakerLeaf = 0;
			m_ixBreakerGroup = 0;
			m_ixBreakerBase = 0;
			m_sName = "";
			m_sDisplayName = "";

			// Starts with no field marked for writing, so an AddNew or Edit right after
			// construction writes nothing.
			clearAllFields();
		}


        /// <summary>
        /// Will retrieve the record with the specified index value. Returns TRUE if successful, FALSE if the record could not be retrieved.
        /// </summary>
        /// <param name="index">The index value to be used when retrieving the record.</param>
        public bool Seek(int index)
		{
			if (database != null) {
				// The table is opened on its ixBreakerLeaf index, so the key passed to Seek is
				// always matched against that index and never against one chosen by
				// SetCurrentIndex.
				database.Table("tblBreakerLeaf", "ixBreakerLeaf");
				object indexKey = index;
				object passedRecord;
				if (database.Seek(ref indexKey, out passedRecord)) {
					// A successful Seek overwrites the cached fields and clears every Set flag, so
					// values assigned before a Seek are not written by a later Edit.
					TransferData(ref passedRecord);
					return true;
				}
			}
			return false;
		}


        /// <summary>
        /// Closes the tblBreakerLeaf table.
        /// </summary>
        public void Close()
        {
            if (database != null)
            {
                database.CloseTable("tblBreakerLeaf");
            }
        }


        /// <summary>
        /// Will set the current index used when performing Seek-based operations.
        /// </summary>
        /// <param name="sIndex">The index to be activated. The index must already exist in the table.</param>
        public void SetCurrentIndex(string sIndex)
		{
			if (database != null) {
				database.Table("tblBreakerLeaf", sIndex);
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
			// The current key is captured before Update, so Edit targets the record last loaded or
			// last assigned to ixBreakerLeaf.
			m_ixBreakerLeafToEdit = m_ixBreakerLeaf;
			Update();
		}


        /// <summary>
        /// Will delete the record with the specified ixBreakerLeaf value.
        /// </summary>
        public void Delete()
		{
			if (database != null) {
				database.Table("tblBreakerLeaf", "ixBreakerLeaf");
				// Seek reloads the fields, so after Delete this object still holds the values of
				// the deleted record.
				if (Seek(m_ixBreakerLeaf)) {
					database.Delete();
				}
			}
		}


		/// <summary>
		/// Builds a flat array of alternating column names and values from the fields marked as
		/// set, then appends or replaces the record.
		/// </summary>
		private void Update()
		{
			if (database != null) {
				IList<object> list = new List<object>();

				if (m_ixBreakerLeafSet) {
					list.Add("ixBreakerLeaf"); list.Add(m_ixBreakerLeaf);
				}
				if (m_ixBreakerGroupSet) {
					list.Add("ixBreakerGroup"); list.Add(m_ixBreakerGroup);
				}
				if (m_ixBreakerBaseSet) {
					list.Add("ixBreakerBase"); list.Add(m_ixBreakerBase);
				}
				if (m_sNameSet) {
					list.Add("sName"); list.Add(m_sName);
				}
				if (m_sDisplayNameSet) {
					list.Add("sDisplayName"); 
					if (m_sDisplayNameNil) {
						// A null value is written so that the column is stored as Null; the read
						// side sees it as DBNull.
						list.Add(null);
					} else {
						list.Add(m_sDisplayName);
					}
				}

				int count = list.Count;
				bool operationIsValid = true;
				// With no field marked as set nothing is written, and the add or edit mode flags
				// stay set until the next AddNew or Edit.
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
						if (database.Table("tblBreakerLeaf", "ixBreakerLeaf")) {
							object indexKey;
							database.Append(ref passedRecord, false, out indexKey);
							// The object returned by Append is passed through TransferData; if it
							// is not an object array the fields are left unchanged and the Set
							// flags are not cleared.
							TransferData(ref indexKey);
						}
					} else if (m_bEdit) {
						// Seek makes this record current before Replace, and it also loads the
						// stored values into the cached fields, although the array to write was
						// already built above.
						if (Seek(m_ixBreakerLeafToEdit)) {
							object record;
							database.Replace(ref passedRecord, out record);
							TransferData(ref record);
						}
					}

					m_bAddNew = false;
					m_bEdit = false;
					// After a successful write the Set flags are cleared, so the next Edit writes
					// only fields assigned after this point.
					clearAllFields();
				}
			}
		}


		private void clearAllFields()
		{
			m_ixBreakerLeafSet = false;
			m_ixBreakerGroupSet = false;
			m_ixBreakerBaseSet = false;
			m_sNameSet = false;
			m_sDisplayNameSet = false;

			m_ixBreakerLeafToEdit = 0;
		}


		private void TransferData(ref object passedRecord)
		{
			if (passedRecord is object[]) {
				object[] recordArray = passedRecord as object[];
				// The record is read in pairs, name then value; an array of odd length would read
				// past its end on the last name.
				for (int i = 0; i < recordArray.Length; i += 2) {
					if (recordArray[i] is string) {
						string columnName = recordArray[i] as string;
						// A value whose type does not match leaves the cached field as it was,
						// rather than failing.
						if (columnName == "ixBreakerLeaf") {
							if (recordArray[i + 1] is int) {
								m_ixBreakerLeaf = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "ixBreakerGroup") {
							if (recordArray[i + 1] is int) {
								m_ixBreakerGroup = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "ixBreakerBase") {
							if (recordArray[i + 1] is int) {
								m_ixBreakerBase = (int)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "sName") {
							if (recordArray[i + 1] is string) {
								m_sName = (string)recordArray[i + 1];
							}
							continue;
						} else if (columnName == "sDisplayName") {
							// A database Null sets the Nil flag and resets the cached text to an
							// empty string.
							if (recordArray[i + 1] == System.DBNull.Value) {
								m_sDisplayNameNil = true;
								m_sDisplayName = "";
							} else if (recordArray[i + 1] is string) {
								m_sDisplayNameNil = false;
								m_sDisplayName = (string)recordArray[i + 1];
							}
							continue;
						}
					}
				}
				clearAllFields();
			}
		}


		/// <summary>
		/// Retrieves or assigns the value for the field "ixBreakerLeaf", which has the data type Integer.
		/// </summary>
		public int ixBreakerLeaf {
			get {
				return m_ixBreakerLeaf;
			}
			set {
				// Assigning marks the field for writing even when the value is unchanged, and a
				// change of this key also changes which record the next Edit or Delete targets.
				m_ixBreakerLeaf = value;
				m_ixBreakerLeafSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "ixBreakerGroup", which has the data type Integer.
		/// </summary>
		public int ixBreakerGroup {
			get {
				return m_ixBreakerGroup;
			}
			set {
				m_ixBreakerGroup = value;
				m_ixBreakerGroupSet = true;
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
		/// Retrieves or assigns the value for the field "sName", which has the data type Text.
		/// </summary>
		public string sName {
			get {
				return m_sName;
			}
			set {
				m_sName = value;
				m_sNameSet = true;
			}
		}



		/// <summary>
		/// Retrieves or assigns the value for the field "sDisplayName", which has the data type Text.
		/// Retrieve operation will return an empty string if the field contains "Null".
		/// Use the "sDisplayName_SetNil" method to assign the "Null" value, and the "sDisplayName_IsNil" method to verify whether the "Null" value is set.
		/// </summary>
		public string sDisplayName {
			get {
				if (!m_sDisplayNameNil) {
					return m_sDisplayName;
				} else {
					// A stored Null reads as an empty string, so only sDisplayName_IsNil can tell
					// Null from an empty name.
					return "";
				}
			}
			set {
				// Assigning a value clears the Nil flag, so the new text is written and returned
				// by the getter.
				m_sDisplayName = value;
				m_sDisplayNameNil = false;
				m_sDisplayNameSet = true;
			}
		}


		/// <summary>
		/// Assigns the value "Null" to the field "sDisplayName", which has the data type Text.
		/// </summary>
		public void sDisplayName_SetNil()
		{
			m_sDisplayNameSet = true;
			m_sDisplayNameNil = true;
		}


		/// <summary>
		/// Returns whether the field "sDisplayName", which has the data type Text, contains the "Null" value.
		/// </summary>
		public bool sDisplayName_IsNil()
		{
			return m_sDisplayNameNil;
		}



	}

}
