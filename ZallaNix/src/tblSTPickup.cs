/*
 * Maps one tblSTPickup record onto typed fields, with null tracking for sName and dCurrentMax, and
 * writes back only the columns a caller has assigned. Reads and writes exchange flat object arrays
 * of alternating column names and values with the connection. TransferData turns such an array
 * into the fields and clears the pending flags, while Update turns the flagged fields into one and
 * calls Append or Replace. Setters raise the flags, SetNil methods mark a column to be written as
 * null, and Edit uses whatever ixSTPickup holds as the record to replace.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
    public class tblSTPickup
	{
		private Jet64Lib.DBConnection database;
        private int m_ixSTPickup;
        private int m_ixSTPickupGroup;
        private string m_sName;
        /// <summary>
        /// Nil flags: true after a load of DBNull or a SetNil call, and cleared by the matching
        /// setter or by loading a value of the expected type.
        /// </summary>
        private bool m_sNameNil;
        private double m_dCurrentMin;
        private double m_dCurrentMax;
        private bool m_dCurrentMaxNil;
		private bool m_bAddNew;
		private bool m_bEdit;
        private int m_ixSTPickupToEdit;
        /// <summary>
        /// True once the matching setter or SetNil has run since the last load or write; Update
        /// sends only these columns.
        /// </summary>
        private bool m_ixSTPickupSet;
        private bool m_ixSTPickupGroupSet;
        private bool m_sNameSet;
        private bool m_dCurrentMinSet;
        private bool m_dCurrentMaxSet;
		public tblSTPickup(Jet64Lib.DBConnection _db)
		{
			this.database = _db;
			this.m_bAddNew = false;
			this.m_bEdit = false;
            this.m_ixSTPickupToEdit = 0;
            this.m_ixSTPickup = 0;
			this.m_ixSTPickupGroup = 0;
            this.m_sName = "";
			this.m_dCurrentMin = 0.0;
			this.m_dCurrentMax = 0.0;
			// m_sName starts as an empty string, the same value the sName getter returns while the
			// column is nil.
			this.clearAllFields();
		}
		/// <summary>
		/// Reselects the ixSTPickup index first, replacing any index from SetCurrentIndex; a hit
		/// reloads the fields and drops pending assignments, a miss changes nothing.
		/// </summary>
		public bool Seek(int index)
		{
			bool result = false;
			if (this.database != null)
			{
                this.database.Table("tblSTPickup", "ixSTPickup");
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
                this.database.CloseTable("tblSTPickup");
			}
		}
		public void SetCurrentIndex(string sIndex)
		{
			if (this.database != null)
			{
                this.database.Table("tblSTPickup", sIndex);
			}
		}
		public void AddNew()
		{
			this.m_bAddNew = true;
			this.m_bEdit = false;
			this.Update();
		}
		public void Edit()
		{
			this.m_bAddNew = false;
			this.m_bEdit = true;
            // The captured key is the value held now; assigning ixSTPickup before Edit therefore
            // selects a different record and also sends that key as a column.
            this.m_ixSTPickupToEdit = this.m_ixSTPickup;
			this.Update();
		}
		/// <summary>
		/// The inner Seek reloads all fields and discards pending assignments before the row is
		/// deleted; Delete runs only when that Seek finds a record.
		/// </summary>
		public void Delete()
		{
			if (this.database != null)
			{
                this.database.Table("tblSTPickup", "ixSTPickup");
                bool flag = this.Seek(this.m_ixSTPickup);
				if (flag)
				{
					this.database.Delete();
				}
			}
		}
		/// <summary>
		/// Example: after sName_SetNil() and dCurrentMin = 0.5, the array sent is {"sName", null,
		/// "dCurrentMin", 0.5}; columns never assigned are absent and keep their stored values on
		/// Edit.
		/// </summary>
		private void Update()
		{
			bool flag = this.database != null;
			if (flag)
			{
				IList<object> list = new List<object>();
                bool ixSTPickupSet = this.m_ixSTPickupSet;
				if (ixSTPickupSet)
				{
                    list.Add("ixSTPickup");
                    list.Add(this.m_ixSTPickup);
				}
                bool ixSTPickupGroupSet = this.m_ixSTPickupGroupSet;
				if (ixSTPickupGroupSet)
				{
					list.Add("ixSTPickupGroup");
					// ixSTPickupGroup has no nil state, so it is always sent as a plain int.
					list.Add(this.m_ixSTPickupGroup);
				}
                bool sNameSet = this.m_sNameSet;
				if (sNameSet)
				{
					list.Add("sName");
                    bool sNameNil = this.m_sNameNil;
					// The nil flag takes precedence over m_sName; assigning a name clears it.
					if (sNameNil)
					{
						list.Add(null);
					}
					else
					{
						list.Add(this.m_sName);
					}
				}
                bool dCurrentMinSet = this.m_dCurrentMinSet;
				if (dCurrentMinSet)
				{
					list.Add("dCurrentMin");
					list.Add(this.m_dCurrentMin);
				}
                bool dCurrentMaxSet = this.m_dCurrentMaxSet;
				if (dCurrentMaxSet)
				{
					list.Add("dCurrentMax");
                    bool dCurrentMaxNil = this.m_dCurrentMaxNil;
					// The same precedence applies here.
					if (dCurrentMaxNil)
					{
						list.Add(null);
					}
					else
					{
						list.Add(this.m_dCurrentMax);
					}
				}
				// An empty list means nothing is written and no flag is reset.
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
					// Built before the Edit branch seeks, since that Seek reloads the fields and
					// clears the set flags that produced this array.
					object newRecord = array;
					bool bAddNew = this.m_bAddNew;
					if (bAddNew)
					{
                        flag5 = this.database.Table("tblSTPickup", "ixSTPickup");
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
                            // When no record has the captured key, nothing is replaced, but the
                            // reset below still discards the assignments.
                            flag5 = this.Seek(this.m_ixSTPickupToEdit);
							bool flag7 = flag5;
							if (flag7)
							{
								object passedRecord2;
								this.database.Replace(ref newRecord, out passedRecord2);
								this.TransferData(ref passedRecord2);
							}
						}
					}
					this.m_bAddNew = false;
					this.m_bEdit = false;
					this.clearAllFields();
				}
			}
		}
		/// <summary>
		/// Touches only pending state; loaded values and nil flags survive.
		/// </summary>
		private void clearAllFields()
		{
            this.m_ixSTPickupSet = false;
            this.m_ixSTPickupGroupSet = false;
            this.m_sNameSet = false;
            this.m_dCurrentMinSet = false;
            this.m_dCurrentMaxSet = false;
			this.m_ixSTPickupToEdit = 0;
		}
		/// <summary>
		/// Expects name, value pairs; a non-array record is ignored entirely, leaving pending flags
		/// in place.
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
                        bool flag3 = text == "ixSTPickup";
						if (flag3)
						{
							bool flag4 = array[i + 1] is int;
							if (flag4)
							{
                                this.m_ixSTPickup = (int)array[i + 1];
							}
						}
						else
						{
							bool flag5 = text == "ixSTPickupGroup";
							if (flag5)
							{
								bool flag6 = array[i + 1] is int;
								if (flag6)
								{
									// This column has no nil flag, so a stored null is skipped and
									// the previous number stays.
									this.m_ixSTPickupGroup = (int)array[i + 1];
								}
							}
							else
							{
                                bool flag7 = text == "sName";
								if (flag7)
								{
                                    bool flag8 = array[i + 1] == DBNull.Value;
									if (flag8)
									{
                                        this.m_sNameNil = true;
                                        this.m_sName = "";
									}
									else
									{
                                        // Any other type leaves both m_sName and m_sNameNil
                                        // unchanged.
                                        bool flag9 = array[i + 1] is string;
										if (flag9)
										{
                                            this.m_sNameNil = false;
                                            this.m_sName = (string)array[i + 1];
										}
									}
								}
								else
								{
                                    bool flag10 = text == "dCurrentMin";
									if (flag10)
									{
                                        bool flag11 = array[i + 1] is double;
										if (flag11)
										{
                                            this.m_dCurrentMin = (double)array[i + 1];
										}
									}
									else
									{
                                        bool flag12 = text == "dCurrentMax";
										if (flag12)
										{
                                            bool flag13 = array[i + 1] == DBNull.Value;
											if (flag13)
											{
                                                this.m_dCurrentMaxNil = true;
                                                this.m_dCurrentMax = 0.0;
											}
											else
											{
                                                bool flag14 = array[i + 1] is double;
												if (flag14)
												{
                                                    this.m_dCurrentMaxNil = false;
                                                    this.m_dCurrentMax = (double)array[i + 1];
												}
											}
										}
									}
								}
							}
						}
					}
					i += 2;
				}
				// After a load, no column counts as assigned.
				this.clearAllFields();
			}
		}
        public int ixSTPickup
		{
			get
			{
                return this.m_ixSTPickup;
			}
			set
			{
                this.m_ixSTPickup = value;
                this.m_ixSTPickupSet = true;
			}
		}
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
        /// Returns the starting value while nil. The setter clears the nil flag.
        /// </summary>
        public string sName
		{
			get
			{
                bool sNameNil = this.m_sNameNil;
				string result;
				if (sNameNil)
				{
					result = "";
				}
				else
				{
                    result = this.m_sName;
				}
				return result;
			}
			// Assigning null sends the same null element as sName_SetNil, but sName_IsNil stays
			// false and the getter returns null rather than an empty string.
			set
			{
                this.m_sName = value;
                this.m_sNameNil = false;
                this.m_sNameSet = true;
			}
		}
        public double dCurrentMin
        {
            get
            {
                return this.m_dCurrentMin;
            }
            set
            {
                this.m_dCurrentMin = value;
                this.m_dCurrentMinSet = true;
            }
        }
		/// <summary>
		/// Returns 0.0 while nil. Assigning a value clears the nil flag, so the value is written.
		/// </summary>
		public double dCurrentMax
		{
			get
			{
                bool dCurrentMaxNil = this.m_dCurrentMaxNil;
				double result;
				if (dCurrentMaxNil)
				{
					result = 0.0;
				}
				else
				{
                    result = this.m_dCurrentMax;
				}
				return result;
			}
			set
			{
				this.m_dCurrentMax = value;
                this.m_dCurrentMaxNil = false;
                this.m_dCurrentMaxSet = true;
			}
		}
        /// <summary>
        /// Marks the column to be written as null on the next AddNew or Edit; m_sName keeps its
        /// text but the getter returns an empty string.
        /// </summary>
        public void sName_SetNil()
		{
            this.m_sNameSet = true;
            this.m_sNameNil = true;
		}
        public void dCurrentMax_SetNil()
		{
            this.m_dCurrentMaxSet = true;
            this.m_dCurrentMaxNil = true;
		}
        public bool sName_IsNil()
		{
            return this.m_sNameNil;
		}
        public bool dCurrentMax_IsNil()
		{
            return this.m_dCurrentMaxNil;
		}
	}
}
