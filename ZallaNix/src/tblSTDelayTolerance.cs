/*
 * Maps one tblSTDelayTolerance record onto typed fields and writes back only the columns a caller
 * has assigned. Records travel as flat object arrays of alternating column names and values. Seek
 * and both write paths pass the array the connection returns to TransferData, which fills the
 * fields and clears the per-column assignment flags. Setters raise those flags, and AddNew or Edit
 * hand off to Update, which packs only the flagged columns and then appends or replaces. Edit
 * needs the record's key in ixSTDelayTolerance, normally from a prior Seek.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix
{
	internal class tblSTDelayTolerance
	{
		private Jet64Lib.DBConnection database;
		private int m_ixSTDelayTolerance;
		private int m_ixSTDelayGroup;
		/// <summary>
		/// True when the last load found DBNull in ixSTDelayGroup or ixSTDelayGroup_SetNil was
		/// called; Update then sends null if the column is flagged.
		/// </summary>
		private bool m_ixSTDelayGroupNil;
		private double m_dMinTime;
		private double m_dMaxTime;
		private double m_dTolerancePositive;
		private double m_dToleranceNegative;
		private bool m_bAddNew;
		private bool m_bEdit;
		private int m_ixSTDelayToleranceToEdit;
        /// <summary>
        /// Pending-write flags, raised by setters and SetNil and cleared by every load and write;
        /// only flagged columns reach the database, so an unassigned column keeps its stored value
        /// on Edit.
        /// </summary>
        private bool m_ixSTDelayToleranceSet;
        private bool m_ixSTDelayGroupSet;
        private bool m_dMinTimeSet;
        private bool m_dMaxTimeSet;
        private bool m_dTolerancePositiveSet;
        private bool m_dToleranceNegativeSet;
		public tblSTDelayTolerance(Jet64Lib.DBConnection _db)
		{
			this.database = _db;
			this.m_bAddNew = false;
			this.m_bEdit = false;
			this.m_ixSTDelayToleranceToEdit = 0;
			this.m_ixSTDelayTolerance = 0;
			this.m_ixSTDelayGroup = 0;
			this.m_dMinTime = 0.0;
			this.m_dMaxTime = 0.0;
			this.m_dTolerancePositive = 0.0;
			this.m_dToleranceNegative = 0.0;
			this.clearAllFields();
		}
		/// <summary>
		/// Always switches back to the ixSTDelayTolerance index, so an index chosen with
		/// SetCurrentIndex does not survive a Seek. On a hit the fields are reloaded and pending
		/// assignments dropped; on a miss the fields are left untouched.
		/// </summary>
		public bool Seek(int index)
		{
			bool result = false;
			if (this.database != null)
			{
				this.database.Table("tblSTDelayTolerance", "ixSTDelayTolerance");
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
				this.database.CloseTable("tblSTDelayTolerance");
			}
		}
		/// <summary>
		/// The chosen index lasts only until a Seek, a Delete, or a write that has something to
		/// send, each of which selects the key index again.
		/// </summary>
		public void SetCurrentIndex(string sIndex)
		{
			if (this.database != null)
			{
				this.database.Table("tblSTDelayTolerance", sIndex);
			}
		}
		/// <summary>
		/// Example: after dMinTime = 1.5 and ixSTDelayGroup_SetNil(), Update sends
		/// {"ixSTDelayGroup", null, "dMinTime", 1.5}, ordered by the checks in Update rather than
		/// by assignment order.
		/// </summary>
		public void AddNew()
		{
			this.m_bAddNew = true;
			this.m_bEdit = false;
			this.Update();
		}
		/// <summary>
		/// The record replaced is the one whose key is held now, including a key assigned since the
		/// last load, which is also sent as a column. Example: Seek(7), dMaxTime = 2.0, Edit
		/// replaces record 7 with only that pair.
		/// </summary>
		public void Edit()
		{
			this.m_bAddNew = false;
			this.m_bEdit = true;
			this.m_ixSTDelayToleranceToEdit = this.m_ixSTDelayTolerance;
			this.Update();
		}
		/// <summary>
		/// The inner Seek reloads every field and clears pending assignments before Delete runs;
		/// when no record has the key, nothing is deleted.
		/// </summary>
		public void Delete()
		{
			if (this.database != null)
			{
				this.database.Table("tblSTDelayTolerance", "ixSTDelayTolerance");
				bool flag = this.Seek(this.m_ixSTDelayTolerance);
				if (flag)
				{
					this.database.Delete();
				}
			}
		}
		private void Update()
		{
			bool flag = this.database != null;
			if (flag)
			{
				IList<object> list = new List<object>();
				bool ixSTDelayToleranceSet = this.m_ixSTDelayToleranceSet;
				if (ixSTDelayToleranceSet)
				{
					list.Add("ixSTDelayTolerance");
					list.Add(this.m_ixSTDelayTolerance);
				}
				bool ixSTDelayGroupSet = this.m_ixSTDelayGroupSet;
				if (ixSTDelayGroupSet)
				{
					list.Add("ixSTDelayGroup");
					bool ixSTDelayGroupNil = this.m_ixSTDelayGroupNil;
					if (ixSTDelayGroupNil)
					{
						list.Add(null);
					}
					else
					{
						list.Add(this.m_ixSTDelayGroup);
					}
				}
				bool dMinTimeSet = this.m_dMinTimeSet;
				if (dMinTimeSet)
				{
					list.Add("dMinTime");
					list.Add(this.m_dMinTime);
				}
				bool dMaxTimeSet = this.m_dMaxTimeSet;
				if (dMaxTimeSet)
				{
					list.Add("dMaxTime");
					list.Add(this.m_dMaxTime);
				}
				bool dTolerancePositiveSet = this.m_dTolerancePositiveSet;
				if (dTolerancePositiveSet)
				{
					list.Add("dTolerancePositive");
					list.Add(this.m_dTolerancePositive);
				}
				bool dToleranceNegativeSet = this.m_dToleranceNegativeSet;
				if (dToleranceNegativeSet)
				{
					list.Add("dToleranceNegative");
					list.Add(this.m_dToleranceNegative);
				}
				// With no flagged column nothing is sent and nothing is reset, so the mode flag
				// set by AddNew or Edit stays as it is.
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
					// The pairs are fixed in newRecord before the Edit branch seeks, because that
					// Seek reloads the fields and clears the set flags; built afterwards, the
					// array would be empty.
					object newRecord = array;
					bool bAddNew = this.m_bAddNew;
					if (bAddNew)
					{
						flag5 = this.database.Table("tblSTDelayTolerance", "ixSTDelayTolerance");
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
							// If no record holds the captured key, Replace is skipped, yet the
							// reset below still runs and the assignments are discarded.
							flag5 = this.Seek(this.m_ixSTDelayToleranceToEdit);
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
		/// Forgets pending assignments only; loaded values and nil flags stay, so getters still
		/// report the last record.
		/// </summary>
		private void clearAllFields()
		{
			this.m_ixSTDelayToleranceSet = false;
			this.m_ixSTDelayGroupSet = false;
			this.m_dMinTimeSet = false;
			this.m_dMaxTimeSet = false;
			this.m_dTolerancePositiveSet = false;
			this.m_dToleranceNegativeSet = false;
			this.m_ixSTDelayToleranceToEdit = 0;
		}
		/// <summary>
		/// Anything that is not an object array is ignored whole, and then the set flags are left
		/// as they were.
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
						bool flag3 = text == "ixSTDelayTolerance";
						if (flag3)
						{
							bool flag4 = array[i + 1] is int;
							if (flag4)
							{
								this.m_ixSTDelayTolerance = (int)array[i + 1];
							}
						}
						else
						{
							bool flag5 = text == "ixSTDelayGroup";
							if (flag5)
							{
								bool flag6 = array[i + 1] == DBNull.Value;
								if (flag6)
								{
									this.m_ixSTDelayGroupNil = true;
									this.m_ixSTDelayGroup = 0;
								}
								else
								{
									// A value of any other type leaves both the field and its nil
									// flag as they were before this load.
									bool flag7 = array[i + 1] is int;
									if (flag7)
									{
										this.m_ixSTDelayGroupNil = false;
										this.m_ixSTDelayGroup = (int)array[i + 1];
									}
								}
							}
							else
							{
								bool flag8 = text == "dMinTime";
								if (flag8)
								{
									bool flag9 = array[i + 1] is double;
									if (flag9)
									{
										this.m_dMinTime = (double)array[i + 1];
									}
								}
								else
								{
									bool flag10 = text == "dMaxTime";
									if (flag10)
									{
										bool flag11 = array[i + 1] is double;
										if (flag11)
										{
											this.m_dMaxTime = (double)array[i + 1];
										}
									}
									else
									{
										bool flag12 = text == "dTolerancePositive";
										if (flag12)
										{
											bool flag13 = array[i + 1] is double;
											if (flag13)
											{
												this.m_dTolerancePositive = (double)array[i + 1];
											}
										}
										else
										{
											bool flag14 = text == "dToleranceNegative";
											if (flag14)
											{
												bool flag15 = array[i + 1] is double;
												if (flag15)
												{
													this.m_dToleranceNegative = (double)array[i + 1];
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
				// Clearing here means freshly read values are never mistaken for assignments to
				// write back.
				this.clearAllFields();
			}
		}
        public int ixSTDelayTolerance
		{
			get
			{
                return this.m_ixSTDelayTolerance;
			}
			set
			{
                this.m_ixSTDelayTolerance = value;
                this.m_ixSTDelayToleranceSet = true;
			}
		}
        public int ixSTDelayGroup
		{
			get
			{
                bool ixSTDelayGroupNil = this.m_ixSTDelayGroupNil;
				int result;
				if (ixSTDelayGroupNil)
				{
					result = 0;
				}
				else
				{
                    result = this.m_ixSTDelayGroup;
				}
				return result;
			}
			// The nil flag is cleared here, so a value set after a load of a null, or after
			// SetNil, is written.
			set
			{
                this.m_ixSTDelayGroup = value;
                this.m_ixSTDelayGroupNil = false;
                this.m_ixSTDelayGroupSet = true;
			}
		}
		/// <summary>
		/// Columns without nil tracking, like this one, ignore a stored null on load, so the field
		/// keeps its previous value.
		/// </summary>
		public double dMinTime
		{
			get
			{
				return this.m_dMinTime;
			}
			set
			{
				this.m_dMinTime = value;
                this.m_dMinTimeSet = true;
			}
		}
        public double dMaxTime
        {
            get
            {
                return this.m_dMaxTime;
            }
            set
            {
                this.m_dMaxTime = value;
                this.m_dMaxTimeSet = true;
            }
        }
        public double dTolerancePositive
        {
            get
            {
                return this.m_dTolerancePositive;
            }
            set
            {
                this.m_dTolerancePositive = value;
                this.m_dTolerancePositiveSet = true;
            }
        }
        public double dToleranceNegative
        {
            get
            {
                return this.m_dToleranceNegative;
            }
            set
            {
                this.m_dToleranceNegative = value;
                this.m_dToleranceNegativeSet = true;
            }
        }
		/// <summary>
		/// m_ixSTDelayGroup keeps its old number after this call, but the getter hides it by
		/// returning 0 until a value is assigned.
		/// </summary>
		public void ixSTDelayGroup_SetNil()
		{
			this.m_ixSTDelayGroupSet = true;
			this.m_ixSTDelayGroupNil = true;
		}
		public bool ixSTDelayGroup_IsNil()
		{
			return this.m_ixSTDelayGroupNil;
		}
	}
}
