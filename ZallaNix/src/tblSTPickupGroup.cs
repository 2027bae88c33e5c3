/*
 * Maps one tblSTPickupGroup record onto typed fields, giving the type column and the four double
 * columns their own null tracking, and writes back only the columns a caller has assigned. Data
 * moves between the connection and the fields as flat object arrays of alternating column names
 * and values. TransferData reads such an array into the fields and clears the pending flags.
 * Update builds one from the flagged fields and appends it for AddNew, or seeks the captured key
 * and replaces it for Edit. Getters report 0 for nil columns, so callers use the _IsNil methods to
 * tell a stored zero from a null.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
	internal class tblSTPickupGroup
	{
		private Jet64Lib.DBConnection database;
		private int m_ixSTPickupGroup;
		private int m_iSTPickupType;
		/// <summary>
		/// Each nil flag is set by loading DBNull or by the matching SetNil, and cleared by the
		/// matching setter or by loading a value of the expected type; loading any other type
		/// leaves it as it was.
		/// </summary>
		private bool m_iSTPickupTypeNil;
		private double m_dSTPickupMin;
		private bool m_dSTPickupMinNil;
		private double m_dSTPickupMax;
		private bool m_dSTPickupMaxNil;
		private double m_dSTPickupIncrement;
		private bool m_dSTPickupIncrementNil;
		private double m_dSTPickupWidth;
		private bool m_dSTPickupWidthNil;
		private bool m_bAddNew;
		private bool m_bEdit;
		private int m_ixSTPickupGroupToEdit;
        /// <summary>
        /// Raised by setters and SetNil, cleared by every load and write; Update sends only columns
        /// whose flag is raised.
        /// </summary>
        private bool m_ixSTPickupGroupSet;
        private bool m_iSTPickupTypeSet;
        private bool m_dSTPickupMinSet;
        private bool m_dSTPickupMaxSet;
        private bool m_dSTPickupIncrementSet;
        private bool m_dSTPickupWidthSet;
		public tblSTPickupGroup(Jet64Lib.DBConnection _db)
		{
			this.database = _db;
			this.m_bAddNew = false;
			this.m_bEdit = false;
			this.m_ixSTPickupGroupToEdit = 0;
			this.m_ixSTPickupGroup = 0;
			this.m_iSTPickupType = 0;
			this.m_dSTPickupMin = 0.0;
			this.m_dSTPickupMax = 0.0;
			this.m_dSTPickupIncrement = 0.0;
			this.m_dSTPickupWidth = 0.0;
			// No column is flagged at first, so an AddNew with nothing assigned sends nothing.
			this.clearAllFields();
		}
		/// <summary>
		/// Always selects the ixSTPickupGroup index, overriding SetCurrentIndex. On a hit all
		/// fields are reloaded and pending assignments dropped; on a miss the fields stay as they
		/// were and false is returned.
		/// </summary>
		public bool Seek(int index)
		{
			bool result = false;
			if (this.database != null)
			{
				this.database.Table("tblSTPickupGroup", "ixSTPickupGroup");
				object seekData = index;
				object obj;
				bool flag = this.database.Seek(ref seekData, out obj);
				if (flag)
				{
					this.TransferData(ref obj);
					result = true;
				}
			}
			return result;
		}
		public void Close()
		{
			if (this.database != null)
			{
				this.database.CloseTable("tblSTPickupGroup");
			}
		}
		public void SetCurrentIndex(string sIndex)
		{
			if (this.database != null)
			{
				this.database.Table("tblSTPickupGroup", sIndex);
			}
		}
		/// <summary>
		/// Example: after iSTPickupType = 2, dSTPickupMax_SetNil() and dSTPickupWidth = 0.25, the
		/// array sent is {"iSTPickupType", 2, "dSTPickupMax", null, "dSTPickupWidth", 0.25},
		/// ordered by the checks in Update, not by assignment order.
		/// </summary>
		public void AddNew()
		{
			this.m_bAddNew = true;
			this.m_bEdit = false;
			this.Update();
		}
		/// <summary>
		/// Replaces the record whose key ixSTPickupGroup holds right now; if the key itself was
		/// assigned, Edit targets that key and also sends it as a column.
		/// </summary>
		public void Edit()
		{
			this.m_bAddNew = false;
			this.m_bEdit = true;
			this.m_ixSTPickupGroupToEdit = this.m_ixSTPickupGroup;
			this.Update();
		}
		/// <summary>
		/// The Seek inside reloads every field and clears pending assignments before the row is
		/// deleted; no record with the key means no delete.
		/// </summary>
		public void Delete()
		{
			if (this.database != null)
			{
				this.database.Table("tblSTPickupGroup", "ixSTPickupGroup");
				bool flag = this.Seek(this.m_ixSTPickupGroup);
				if (flag)
				{
					this.database.Delete();
				}
			}
		}
		/// <summary>
		/// Write path shared by AddNew and Edit; when the connection is null nothing happens and
		/// the mode flags stay set.
		/// </summary>
		private void Update()
		{
			bool flag = this.database != null;
			if (flag)
			{
				IList<object> list = new List<object>();
				bool ixSTPickupGroupSet = this.m_ixSTPickupGroupSet;
				if (ixSTPickupGroupSet)
				{
					list.Add("ixSTPickupGroup");
					list.Add(this.m_ixSTPickupGroup);
				}
				bool iSTPickupTypeSet = this.m_iSTPickupTypeSet;
				if (iSTPickupTypeSet)
				{
					list.Add("iSTPickupType");
					bool iSTPickupTypeNil = this.m_iSTPickupTypeNil;
					// A nil flag from a load or from SetNil, with no value assigned since, writes
					// the column as null.
					if (iSTPickupTypeNil)
					{
						list.Add(null);
					}
					else
					{
						list.Add(this.m_iSTPickupType);
					}
				}
				bool dSTPickupMinSet = this.m_dSTPickupMinSet;
				if (dSTPickupMinSet)
				{
					list.Add("dSTPickupMin");
					bool dSTPickupMinNil = this.m_dSTPickupMinNil;
					if (dSTPickupMinNil)
					{
						list.Add(null);
					}
					else
					{
						list.Add(this.m_dSTPickupMin);
					}
				}
				bool dSTPickupMaxSet = this.m_dSTPickupMaxSet;
				if (dSTPickupMaxSet)
				{
					list.Add("dSTPickupMax");
					bool dSTPickupMaxNil = this.m_dSTPickupMaxNil;
					if (dSTPickupMaxNil)
					{
						list.Add(null);
					}
					else
					{
						list.Add(this.m_dSTPickupMax);
					}
				}
				bool dSTPickupIncrementSet = this.m_dSTPickupIncrementSet;
				if (dSTPickupIncrementSet)
				{
					list.Add("dSTPickupIncrement");
					bool dSTPickupIncrementNil = this.m_dSTPickupIncrementNil;
					if (dSTPickupIncrementNil)
					{
						list.Add(null);
					}
					else
					{
						list.Add(this.m_dSTPickupIncrement);
					}
				}
				bool dSTPickupWidthSet = this.m_dSTPickupWidthSet;
				if (dSTPickupWidthSet)
				{
					list.Add("dSTPickupWidth");
					bool dSTPickupWidthNil = this.m_dSTPickupWidthNil;
					if (dSTPickupWidthNil)
					{
						list.Add(null);
					}
					else
					{
						list.Add(this.m_dSTPickupWidth);
					}
				}
				// No flagged column means no write and no reset of any flag.
				int count = list.Count;
				bool flag2 = true;
				bool flag3 = count == 0;
				if (flag3)
				{
					flag2 = false;
				}
				bool flag4 = !flag2;
				if (!flag4)
				{
					object[] array = new object[count];
					int num = 0;
					bool flag5;
					foreach (object current in list)
					{
						array[num] = current;
						num++;
					}
					// Frozen before the Edit branch seeks, because that Seek overwrites the fields
					// and clears the flags this array came from.
					object newRecord = array;
					bool bAddNew = this.m_bAddNew;
					if (bAddNew)
					{
						flag5 = this.database.Table("tblSTPickupGroup", "ixSTPickupGroup");
						bool flag6 = flag5;
						if (flag6)
						{
							object passedRecord;
							this.database.Append(ref newRecord, false, out passedRecord);
							this.TransferData(ref passedRecord);
						}
					}
					else
					{
						bool bEdit = this.m_bEdit;
						if (bEdit)
						{
							// A failed seek skips Replace, but the reset below still runs, so the
							// assignments are lost.
							flag5 = this.Seek(this.m_ixSTPickupGroupToEdit);
							bool flag7 = flag5;
							if (flag7)
							{
								object passedRecord2;
								this.database.Replace(ref newRecord, out passedRecord2);
								this.TransferData(ref passedRecord2);
							}
						}
					}
					// Runs after either branch, whether or not anything was written.
					this.m_bAddNew = false;
					this.m_bEdit = false;
					this.clearAllFields();
				}
			}
		}
		/// <summary>
		/// Resets pending state only; values and nil flags from the last load remain readable.
		/// </summary>
		private void clearAllFields()
		{
            this.m_ixSTPickupGroupSet = false;
            this.m_iSTPickupTypeSet = false;
            this.m_dSTPickupMinSet = false;
            this.m_dSTPickupMaxSet = false;
            this.m_dSTPickupIncrementSet = false;
            this.m_dSTPickupWidthSet = false;
			this.m_ixSTPickupGroupToEdit = 0;
		}
		/// <summary>
		/// Walks name, value pairs two slots at a time; a record that is not an object array is
		/// ignored, and the set flags then stay raised.
		/// </summary>
		private void TransferData(ref object passedRecord)
		{
			bool flag = !(passedRecord is object[]);
			if (!flag)
			{
				object[] array = passedRecord as object[];
				int i = 0;
				while (i < array.Length)
				{
					bool flag2 = !(array[i] is string);
					if (!flag2)
					{
						string text = array[i] as string;
						bool flag3 = text == "ixSTPickupGroup";
						if (flag3)
						{
							bool flag4 = array[i + 1] is int;
							if (flag4)
							{
								this.m_ixSTPickupGroup = (int)array[i + 1];
							}
						}
						else
						{
							bool flag5 = text == "iSTPickupType";
							if (flag5)
							{
								// A stored null sets the nil flag and zeroes the field, so field
								// and getter agree until the next change.
								bool flag6 = array[i + 1] == DBNull.Value;
								if (flag6)
								{
									this.m_iSTPickupTypeNil = true;
									this.m_iSTPickupType = 0;
								}
								else
								{
									// Any other non-null type leaves the field and its nil flag
									// untouched.
									bool flag7 = array[i + 1] is int;
									if (flag7)
									{
										this.m_iSTPickupTypeNil = false;
										this.m_iSTPickupType = (int)array[i + 1];
									}
								}
							}
							else
							{
								bool flag8 = text == "dSTPickupMin";
								if (flag8)
								{
									// The four double columns follow the same rule: DBNull sets
									// nil and 0.0, a double clears nil and stores the value.
									bool flag9 = array[i + 1] == DBNull.Value;
									if (flag9)
									{
										this.m_dSTPickupMinNil = true;
										this.m_dSTPickupMin = 0.0;
									}
									else
									{
										bool flag10 = array[i + 1] is double;
										if (flag10)
										{
											this.m_dSTPickupMinNil = false;
											this.m_dSTPickupMin = (double)array[i + 1];
										}
									}
								}
								else
								{
									bool flag11 = text == "dSTPickupMax";
									if (flag11)
									{
										bool flag12 = array[i + 1] == DBNull.Value;
										if (flag12)
										{
											this.m_dSTPickupMaxNil = true;
											this.m_dSTPickupMax = 0.0;
										}
										else
										{
											bool flag13 = array[i + 1] is double;
											if (flag13)
											{
												this.m_dSTPickupMaxNil = false;
												this.m_dSTPickupMax = (double)array[i + 1];
											}
										}
									}
									else
									{
										bool flag14 = text == "dSTPickupIncrement";
										if (flag14)
										{
											bool flag15 = array[i + 1] == DBNull.Value;
											if (flag15)
											{
												this.m_dSTPickupIncrementNil = true;
												this.m_dSTPickupIncrement = 0.0;
											}
											else
											{
												bool flag16 = array[i + 1] is double;
												if (flag16)
												{
													this.m_dSTPickupIncrementNil = false;
													this.m_dSTPickupIncrement = (double)array[i + 1];
												}
											}
										}
										else
										{
											bool flag17 = text == "dSTPickupWidth";
											if (flag17)
											{
												bool flag18 = array[i + 1] == DBNull.Value;
												if (flag18)
												{
													this.m_dSTPickupWidthNil = true;
													this.m_dSTPickupWidth = 0.0;
												}
												else
												{
													bool flag19 = array[i + 1] is double;
													if (flag19)
													{
														this.m_dSTPickupWidthNil = false;
														this.m_dSTPickupWidth = (double)array[i + 1];
													}
												}
											}
										}
									}
								}
							}
						}
					}
					// Advances even past non-string slots and unknown names, keeping names on even
					// positions.
					i += 2;
				}
				// Without this, values just loaded would count as assignments and be written back
				// by the next AddNew or Edit.
				this.clearAllFields();
			}
		}
        /// <summary>
        /// Assigning the key flags it for writing and also changes which record Edit and Delete
        /// look up.
        /// </summary>
        public int ixSTPickupGroup
		{
			get
			{
                return this.m_ixSTPickupGroup;
			}
			set
			{
				this.m_ixSTPickupGroup = value;
                this.m_ixSTPickupGroupSet = true;
			}
		}
		/// <summary>
		/// Returns 0 while nil. Use iSTPickupType_IsNil to distinguish this from a stored 0. The
		/// setter clears the nil flag.
		/// </summary>
		public int iSTPickupType
		{
			get
			{
				bool iSTPickupTypeNil = this.m_iSTPickupTypeNil;
				int result;
				if (iSTPickupTypeNil)
				{
					result = 0;
				}
				else
				{
					result = this.m_iSTPickupType;
				}
				return result;
			}
			set
			{
				this.m_iSTPickupType = value;
                this.m_iSTPickupTypeNil = false;
                this.m_iSTPickupTypeSet = true;
			}
		}
		public double dSTPickupMin
		{
			get
			{
				// Because a null load also zeroes the field, this getter differs from
				// m_dSTPickupMin only after dSTPickupMin_SetNil, which keeps the old number.
				bool dSTPickupMinNil = this.m_dSTPickupMinNil;
				double result;
				if (dSTPickupMinNil)
				{
					result = 0.0;
				}
				else
				{
					result = this.m_dSTPickupMin;
				}
				return result;
			}
			set
			{
				this.m_dSTPickupMin = value;
                this.m_dSTPickupMinNil = false;
                this.m_dSTPickupMinSet = true;
			}
		}
		public double dSTPickupMax
		{
			get
			{
				bool dSTPickupMaxNil = this.m_dSTPickupMaxNil;
				double result;
				if (dSTPickupMaxNil)
				{
					result = 0.0;
				}
				else
				{
					result = this.m_dSTPickupMax;
				}
				return result;
			}
			set
			{
				this.m_dSTPickupMax = value;
                this.m_dSTPickupMaxNil = false;
                this.m_dSTPickupMaxSet = true;
			}
		}
		public double dSTPickupIncrement
		{
			get
			{
				bool dSTPickupIncrementNil = this.m_dSTPickupIncrementNil;
				double result;
				if (dSTPickupIncrementNil)
				{
					result = 0.0;
				}
				else
				{
					result = this.m_dSTPickupIncrement;
				}
				return result;
			}
			set
			{
				this.m_dSTPickupIncrement = value;
                this.m_dSTPickupIncrementNil = false;
                this.m_dSTPickupIncrementSet = true;
			}
		}
		public double dSTPickupWidth
		{
			get
			{
				bool dSTPickupWidthNil = this.m_dSTPickupWidthNil;
				double result;
				if (dSTPickupWidthNil)
				{
					result = 0.0;
				}
				else
				{
					result = this.m_dSTPickupWidth;
				}
				return result;
			}
			set
			{
				this.m_dSTPickupWidth = value;
                this.m_dSTPickupWidthNil = false;
                this.m_dSTPickupWidthSet = true;
			}
		}
		/// <summary>
		/// Each SetNil flags its column so the next AddNew or Edit writes null, leaving the stored
		/// number in the field; the getter hides it until a value is assigned.
		/// </summary>
		public void iSTPickupType_SetNil()
		{
            this.m_iSTPickupTypeSet = true;
            this.m_iSTPickupTypeNil = true;
		}
		public void dSTPickupMin_SetNil()
		{
            this.m_dSTPickupMinSet = true;
            this.m_dSTPickupMinNil = true;
		}
		public void dSTPickupMax_SetNil()
		{
            this.m_dSTPickupMaxSet = true;
            this.m_dSTPickupMaxNil = true;
		}
		public void dSTPickupIncrement_SetNil()
		{
            this.m_dSTPickupIncrementSet = true;
            this.m_dSTPickupIncrementNil = true;
		}
		public void dSTPickupWidth_SetNil()
		{
            this.m_dSTPickupWidthSet = true;
            this.m_dSTPickupWidthNil = true;
		}
		/// <summary>
		/// True for a null that was loaded or set, and false after any setter call, even one that
		/// assigns 0.
		/// </summary>
		public bool iSTPickupType_IsNil()
		{
			return this.m_iSTPickupTypeNil;
		}
		public bool dSTPickupMin_IsNil()
		{
			return this.m_dSTPickupMinNil;
		}
		public bool dSTPickupMax_IsNil()
		{
			return this.m_dSTPickupMaxNil;
		}
		public bool dSTPickupIncrement_IsNil()
		{
			return this.m_dSTPickupIncrementNil;
		}
		public bool dSTPickupWidth_IsNil()
		{
			return this.m_dSTPickupWidthNil;
		}
	}
}
