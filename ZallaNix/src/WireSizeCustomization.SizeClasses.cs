/*
 * Reads electrical size tables (wire sizes, transformer sizes, transformer size groups and conduit
 * sizes) from extensible-storage entities on the document's data storage and turns them into plain
 * objects. Each table is stored as parallel maps: a string-keyed map lists the rows by integer
 * index, and each column is a map from that index to a value, so every GetList walks the index map
 * and looks up each column. ConduitGroupsAndSizes keeps two dictionaries keyed by group name, one
 * built from the stored data and one mirroring the host ConduitSizeSettings. Its methods that
 * change host conduit standards run in transactions and then update the mirror.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZallaNix {
	partial class WireSizeCustomization {

		public WireSizeCustomization() { }

		
	}

	/// <summary>
	/// One row of the stored wire size table. Equals and the operators compare by sName only, while
	/// GetHashCode uses ixWireSize.
	/// </summary>
	public class WireSize : IEquatable<WireSize> {
		public int ixWireSize;
		public string sName;
		public string sxWireSizeGroup;
		public double dArea;
		public double dAreaConductor;

		/// <summary>
		/// If the data storage has no valid entity for the schema, a fresh entity is used, so every
		/// map is empty and an empty list is returned. Unlike the transformer and conduit loaders,
		/// no column is checked with ContainsKey, so a row index missing from any column map throws
		/// KeyNotFoundException.
		/// </summary>
		public static List<WireSize> GetList(Document doc) {
			Schema schema = ElectricalSchemas.GetWireSizeSchema();
			Entity entWireSize = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
			if (!entWireSize.IsValid())
				entWireSize = new Entity(schema);

			IDictionary<string, int> mapIndex = entWireSize.Get<IDictionary<string, int>>(schema.GetField("sxWireSize"));
			IDictionary<int, string> mapName = entWireSize.Get<IDictionary<int, string>>(schema.GetField("sName"));
			IDictionary<int, string> mapWireSizeGroup = entWireSize.Get<IDictionary<int, string>>(schema.GetField("sxWireSizeGroup"));
			// The unit argument makes Entity.Get return dArea converted to square inches;
			// dAreaConductor is read with the unitless Custom type.
			IDictionary<int, double> mapArea = entWireSize.Get<IDictionary<int, double>>(schema.GetField("dArea"), UnitTypeId.SquareInches);
			IDictionary<int, double> mapAreaConductor = entWireSize.Get<IDictionary<int, double>>(schema.GetField("dAreaConductor"), UnitTypeId.Custom);

			var list = new List<WireSize>();
			foreach (KeyValuePair<string, int> kvp in mapIndex) {
				var wiresize = new WireSize();

				wiresize.ixWireSize = kvp.Value;
				wiresize.sName = mapName[kvp.Value];
				wiresize.sxWireSizeGroup = mapWireSizeGroup[kvp.Value];
				wiresize.dArea = mapArea[kvp.Value];
				wiresize.dAreaConductor = mapAreaConductor[kvp.Value];
				list.Add(wiresize);
			}

			return list;
		}

		/// <summary>
		/// Fits Comparison&lt;WireSize&gt;, so it can be passed to List.Sort to order by area. For
		/// example, areas 0.0133 and 0.0211 give -1. If either area is NaN, both tests fail and the
		/// result is 1.
		/// </summary>
		public static int CompareArea(WireSize left, WireSize right) {
			// "left is less than right"			returns value less than zero.
			// "left and right are equal"			returns zero.
			// "left is greater than right"			returns value greater than zero.

			if (left.dArea < right.dArea) {
				return -1;
			} else if (left.dArea == right.dArea) {
				return 0;
			} else {
				// left.dArea > right.dArea
				return 1;
			}
		}

		public override string ToString() {
			return sName;
		}

		/// <summary>
		/// Non-WireSize arguments and null give false; anything else goes to the typed Equals.
		/// </summary>
		public override bool Equals(object obj) {
			if (obj == null)
				return false;

			var wireSize = obj as WireSize;
			if (wireSize == null)
				return false;

			return Equals(wireSize);
		}

		/// <summary>
		/// Names are compared with string ==, which is ordinal and case-sensitive. Index, group and
		/// areas play no part in the result.
		/// </summary>
		public bool Equals(WireSize other) {
			if (other == null)
				return false;

			if (this.sName == other.sName)
				return true;
			else
				return false;
		}

		public override int GetHashCode() {
			return this.ixWireSize.GetHashCode();
		}

		/// <summary>
		/// The casts to object keep the null checks from calling this operator again. Object.Equals
		/// gives true when both sides are null and false when only one is.
		/// </summary>
		public static bool operator ==(WireSize info1, WireSize info2) {
			if (((object)info1 == null) || ((object)info2 == null))
				return Object.Equals(info1, info2);

			return info1.Equals(info2);
		}

		public static bool operator !=(WireSize info1, WireSize info2) {
			if (((object)info1 == null) || ((object)info2 == null))
				return !Object.Equals(info1, info2);

			return !(info1.Equals(info2));
		}


	}

	/// <summary>
	/// One row of the stored transformer size table. Equality and hashing combine the group key
	/// with the kVA value.
	/// </summary>
	class XfmrSize : IEquatable<XfmrSize> {
		public int Index { get; set; }
		public double DkVA { get; set; }
		public int IOcpOne { get; set; }
		public int IOcpThree { get; set; }
		public string Voltage { get; set; }
		public string sxXfmrSize { get; set; }
		public string sxXfmrSizeGroup { get; set; }

		public XfmrSize() { }
		/// <summary>
		/// This constructor leaves sxXfmrSize and sxXfmrSizeGroup null. Equals and GetHashCode
		/// depend on sxXfmrSizeGroup and DkVA, so set the group before putting the object in a hashed collection.
		/// </summary>
		public XfmrSize(int _ixSize, double _dkVA, int _iOcpOne, int _iOcpThree, string _voltage) {
			Index = _ixSize;
			DkVA = _dkVA;
			IOcpOne = _iOcpOne;
			IOcpThree = _iOcpThree;
			Voltage = _voltage;
		}

		/// <summary>
		/// The custom format has no digit before the point and keeps at least one decimal. So 75
		/// becomes "75.0", 112.5 becomes "112.5" and 0.5 becomes ".5".
		/// </summary>
		public string GetkVA() {
			return DkVA.ToString(".0###########");
		}
		/// <summary>
		/// Joins voltage and kVA with a colon, for example Voltage "480" and kVA 75 give "480:75".
		/// The kVA uses the default current-culture ToString.
		/// </summary>
		public string GetIndexKey() {
			return $"{Voltage}:{DkVA.ToString()}";
		}

		public override string ToString() {
			return GetkVA();
		}

		/// <summary>
		/// double.CompareTo orders NaN before every number, so it can be used with List.Sort
		/// without throwing.
		/// </summary>
		public static int CompareKva(XfmrSize x, XfmrSize y) {
			return x.DkVA.CompareTo(y.DkVA);
		}

		/// <summary>
		/// Rows missing any of the kVA, group or OCP values are skipped. The list is read back
		/// without setting Voltage or sxXfmrSize, so GetIndexKey is not usable on
		/// these objects as loaded.
		/// </summary>
		public static List<XfmrSize> GetList(Document doc) {
			var dt = new DMTable(ElectricalSchemas.GetXfmrSizeSchema(), ElementInfo.GetDocumentDataStorage(doc));

			// Each DMTable map is keyed by the row index taken from the sxXfmrSize index map.
			IDictionary<string, int> mapIndex = dt.GetMapIndex("sxXfmrSize");
			IDictionary<int, double> mapDkVA = dt.GetMapDouble("dkVA");
			IDictionary<int, string> mapGroupe = dt.GetMapString("sxXfmrSizeGroup");
			IDictionary<int, int> mapOcpOne = dt.GetMapInt("iOcpOne");
			IDictionary<int, int> mapOcpThree = dt.GetMapInt("iOcpThree");

			var list = new List<XfmrSize>();
			foreach (KeyValuePair<string, int> kvp in mapIndex) {
				var xfmrsize = new XfmrSize();
				int ix = kvp.Value;
				xfmrsize.Index = ix;
				// A row is dropped when any of the four columns lacks its index. For example,
				// index 3 listed in sxXfmrSize but absent from iOcpThree yields no object, even
				// though Index was already set on the discarded instance.
				if (!mapDkVA.ContainsKey(ix) || !mapGroupe.ContainsKey(ix) || !mapOcpOne.ContainsKey(ix) || !mapOcpThree.ContainsKey(ix)) {
					continue;
				}
				xfmrsize.sxXfmrSizeGroup = mapGroupe[ix];
				xfmrsize.DkVA = mapDkVA[ix];
				xfmrsize.IOcpOne = mapOcpOne[ix];
				xfmrsize.IOcpThree = mapOcpThree[ix];
				list.Add(xfmrsize);
			}

			return list;
		}

		public override bool Equals(object obj) {
			if (obj == null)
				return false;

			var xfmr = obj as XfmrSize;
			if (xfmr == null)
				return false;

			return Equals(xfmr);
		}

		public bool Equals(XfmrSize other) {
			if (other == null)
				return false;

			// kVA values are compared with exact double equality, and a null group equals only
			// another null group.
			if ((this.sxXfmrSizeGroup == other.sxXfmrSizeGroup) && (this.DkVA == other.DkVA))
				return true;
			else
				return false;
		}

		public override int GetHashCode() {
			// A null group hashes as an empty string, so objects from the five-argument
			// constructor can still be hashed. XOR with the kVA hash keeps equal objects on equal
			// hashes.
			return (this.sxXfmrSizeGroup ?? string.Empty).GetHashCode() ^ this.DkVA.GetHashCode();
		}

		/// <summary>
		/// Same null handling as the WireSize operators: both null gives true, one null gives
		/// false.
		/// </summary>
		public static bool operator ==(XfmrSize info1, XfmrSize info2) {
			if (((object)info1 == null) || ((object)info2 == null))
				return Object.Equals(info1, info2);

			return info1.Equals(info2);
		}

		public static bool operator !=(XfmrSize info1, XfmrSize info2) {
			if (((object)info1 == null) || ((object)info2 == null))
				return !Object.Equals(info1, info2);

			return !(info1.Equals(info2));
		}
	}

	/// <summary>
	/// One row of the transformer size group table, identified by its group key.
	/// </summary>
	class XfmrSizeGroup : IEquatable<XfmrSizeGroup> {
		public int ixXfmrSizeGroup;
		public string sxXfmrSizeGroup;
		public string sVoltage;

		/// <summary>
		/// Lists and combo boxes show the voltage, not the key.
		/// </summary>
		public override string ToString() {
			return sVoltage;
		}

		/// <summary>
		/// The index, group key and voltage are filled in. Equals and GetHashCode go by the
		/// group key.
		/// </summary>
		public static List<XfmrSizeGroup> GetList(Document doc) {
			DMTable dt = new DMTable(ElectricalSchemas.GetXfmrSizeGroupSchema(), ElementInfo.GetDocumentDataStorage(doc));
			IDictionary<string, int> mapIndex = dt.GetMapIndex("sxXfmrSizeGroup");
			IDictionary<int, string> mapVoltage = dt.GetMapString("sVoltage");

			var list = new List<XfmrSizeGroup>();
			foreach (KeyValuePair<string, int> kvp in mapIndex) {
				var xfmrsize = new XfmrSizeGroup();
				int ix = kvp.Value;
				xfmrsize.ixXfmrSizeGroup = ix;
				// The group key comes from the index map's own key, so it needs no separate
				// column.
				xfmrsize.sxXfmrSizeGroup = kvp.Key;
				// Groups without a voltage entry are left out of the result.
				if (!mapVoltage.ContainsKey(ix)) {
					continue;
				}
				xfmrsize.sVoltage = mapVoltage[ix];
				list.Add(xfmrsize);
			}

			return list;
		}

		public override bool Equals(object obj) {
			if (obj == null)
				return false;

			var xfmr = obj as XfmrSizeGroup;
			if (xfmr == null)
				return false;

			return Equals(xfmr);
		}

		public bool Equals(XfmrSizeGroup other) {
			if (other == null)
				return false;

			if (this.sxXfmrSizeGroup == other.sxXfmrSizeGroup)
				return true;
			else
				return false;
		}

		public override int GetHashCode() {
			// A default-constructed object with no key throws NullReferenceException here. Objects
			// from GetList always carry the index-map key.
			return this.sxXfmrSizeGroup.GetHashCode();
		}

		public static bool operator ==(XfmrSizeGroup info1, XfmrSizeGroup info2) {
			if (((object)info1 == null) || ((object)info2 == null))
				return Object.Equals(info1, info2);

			return info1.Equals(info2);
		}

		public static bool operator !=(XfmrSizeGroup info1, XfmrSizeGroup info2) {
			if (((object)info1 == null) || ((object)info2 == null))
				return !Object.Equals(info1, info2);

			return !(info1.Equals(info2));
		}
	}

	/// <summary>
	/// Holds conduit sizes per group name twice: _dmGroupSizes from stored data and
	/// _revitGroupSizes mirroring the host standards. Lookups by trade size use the Eq comparison
	/// with 0.0001.
	/// </summary>
	class ConduitGroupsAndSizes {
		private Autodesk.Revit.DB.Document _doc;
		private bool _autoLoad;
		private ConduitSizeSettings _revitSizeSettings;
		private ConduitSize _defaultSize;
		private Dictionary<string, List<ConduitSize>> _revitGroupSizes;
		private Dictionary<string, List<ConduitSize>> _dmGroupSizes;

		/// <summary>
		/// _autoLoad is set first because the Doc setter reads it to decide whether to load both
		/// dictionaries.
		/// </summary>
		public ConduitGroupsAndSizes(Document doc, bool autoLoadSizes = true) {
			_autoLoad = autoLoadSizes;
			this.Doc = doc;
		}
		public Document Doc {
			get {
				return _doc;
			}
			set {
				_doc = value;
				// Clearing the cached settings makes RevitSizeSettings fetch them again from the
				// new document on next use.
				_revitSizeSettings = null;

				if (_doc != null && _autoLoad) {
					LoadDmSizes();
					LoadRevitSizes();
				}
			}
		}
		/// <summary>
		/// Built once on first read and returned as the same instance afterwards. Index -1 and
		/// group "-1" mark it as not coming from stored data.
		/// </summary>
		public ConduitSize DefaultSize {
			get {
				if (_defaultSize == null) {
					_defaultSize = new ConduitSize() { IxConduitSize = -1, Name = "1", SxConduitSizeGroup = "-1", Area = 1.0, RevitTradeSize = 1.0, IsStandard = false };
				}
				return _defaultSize;
			}
		}
		/// <summary>
		/// Fetched lazily from the current document and null while Doc is null. The setter allows a
		/// caller to supply settings directly.
		/// </summary>
		public ConduitSizeSettings RevitSizeSettings {
			get {
				if (_revitSizeSettings == null) {
					if (Doc != null) {
						_revitSizeSettings = ConduitSizeSettings.GetConduitSizeSettings(this.Doc);
					}
				}
				return _revitSizeSettings;
			}
			set {
				_revitSizeSettings = value;
			}
		}
		/// <summary>
		/// The first read triggers LoadRevitSizes. That method assigns through the setter, so the
		/// getter is not re-entered.
		/// </summary>
		public Dictionary<string, List<ConduitSize>> RevitGroupSizes {
			get {
				if (_revitGroupSizes == null) {
					LoadRevitSizes();
				}
				return _revitGroupSizes;
			}
			set {
				_revitGroupSizes = value;
			}
		}
		public Dictionary<string, List<ConduitSize>> DmGroupSizes {
			get {
				if (_dmGroupSizes == null) {
					LoadDmSizes();
				}
				return _dmGroupSizes;
			}
			set {
				_dmGroupSizes = value;
			}
		}

		//
		// Methods
		//
		public int LoadDmSizes() {
			DmGroupSizes = new Dictionary<string, List<ConduitSize>>();
			if (Doc != null) {
				Schema schema = ElectricalSchemas.GetConduitSizeSchema();
				Entity entConduitSize = ElementInfo.GetDocumentDataStorage(Doc).GetEntity(schema);
				// A missing entity is replaced by an empty one, so loading yields zero groups
				// instead of failing.
				if (!entConduitSize.IsValid()) {
					entConduitSize = new Entity(schema);
				}

				IDictionary<string, int> mapIndex = entConduitSize.Get<IDictionary<string, int>>(schema.GetField("sxConduitSize"));
				IDictionary<int, string> mapName = entConduitSize.Get<IDictionary<int, string>>(schema.GetField("sName"));
				IDictionary<int, string> mapWireSizeGroup = entConduitSize.Get<IDictionary<int, string>>(schema.GetField("sxConduitSizeGroup"));
				IDictionary<int, double> mapArea = entConduitSize.Get<IDictionary<int, double>>(schema.GetField("dArea"), UnitTypeId.SquareInches);
				IDictionary<int, double> mapRevitTradeSize = entConduitSize.Get<IDictionary<int, double>>(schema.GetField("dRevitTradeSize"), UnitTypeId.Custom);


				IDictionary<int, bool> mapIsStandard = entConduitSize.Get<IDictionary<int, bool>>(schema.GetField("bStandard"));

				foreach (KeyValuePair<string, int> kvp in mapIndex) {
					// if map doesn't have the complete set, skip it
					if (!mapName.ContainsKey(kvp.Value) || !mapWireSizeGroup.ContainsKey(kvp.Value) || !mapArea.ContainsKey(kvp.Value) ||
						 !mapIsStandard.ContainsKey(kvp.Value)) {
						continue;
					}

					int index = kvp.Value;
					string groupName = mapWireSizeGroup[kvp.Value];
					string name = mapName[kvp.Value];
					double area = mapArea[kvp.Value];
					bool isStandard = mapIsStandard[kvp.Value];

					double revitListValue;

					if (!mapRevitTradeSize.ContainsKey(kvp.Value)) {
						// The estimate is bumped by 0.1 until no size already loaded into this
						// group has exactly that value. For example, an estimate of 1.0 with 1.0
						// and 1.1 taken becomes 1.2. Only rows added earlier in this same pass are
						// checked.
						revitListValue = ConduitSize.EstimateTradeSize(name, area);
						while (DoesTradeSizeExistInGroup(groupName, revitListValue)) {
							revitListValue += 0.1;
						}
					} else {
						revitListValue = mapRevitTradeSize[kvp.Value];
					}

					var conduitSize = new ConduitSize {
						IxConduitSize = kvp.Value,
						Name = name,
						SxConduitSizeGroup = groupName,
						Area = area,
						IsStandard = isStandard,
						RevitTradeSize = revitListValue
					};

					// Rows whose group name is empty are dropped here, since AddDmConduitToList
					// ignores them.
					AddDmConduitToList(groupName, conduitSize);
				}
			}
			return DmGroupSizes.Count;
		}

		/// <summary>
		/// Copies every host conduit standard into the mirror and returns the group count. A
		/// standard with no sizes gets no entry, because AddRevitConduitToList creates a group only
		/// on its first size.
		/// </summary>
		public int LoadRevitSizes() {
			RevitGroupSizes = new Dictionary<string, List<ConduitSize>>();
			if (Doc != null) {
				foreach (KeyValuePair<string, ConduitSizes> kvp in RevitSizeSettings) {
					var groupName = kvp.Key;
					ConduitSizes dmConduitSizes = kvp.Value;
					foreach (Autodesk.Revit.DB.Electrical.ConduitSize revitConduitSize in kvp.Value) {
						var dmConduitSize = ConduitSize.ConvertToDm(groupName, revitConduitSize);
						AddRevitConduitToList(groupName, dmConduitSize);
					}
				}
			}
			return RevitGroupSizes.Count;
		}

		/// <summary>
		/// Creates the standard if it is missing. If the trade size is already present in that host
		/// standard, the method returns true and adds nothing. Any exception is swallowed and the
		/// method returns false.
		/// </summary>
		public bool AddSizeToRevit(string groupName, ConduitSize dmSize) {
			var success = false;
			// The || short-circuits, so CreateRevitGroup runs only when the host lacks the
			// standard. If creation fails, nothing is added and false is returned.
			if (RevitGroupExistsDoc(groupName) || CreateRevitGroup(groupName)) {
				// this is to check if the revit size already exists...shouldn't get to this point
				ConduitSize revitTableSize;
				// GetRevitSize searches only the host standard named groupName.
				if (GetRevitSize(groupName, dmSize.RevitTradeSize, out revitTableSize)) {
					return true;
				}

				// add the new size
				try {
					Autodesk.Revit.DB.Electrical.ConduitSize revitNewSize = dmSize.ConvertToRevit();
					// AddSize changes the document, so it must run inside a committed transaction.
					using (Transaction t = new Transaction(Doc, "Add conduit size")) {
						t.Start();
						RevitSizeSettings.AddSize(groupName, revitNewSize);
						t.Commit();
						success = true;
					}

					// add the size to the list
					AddRevitConduitToList(groupName, dmSize);
				} catch (Exception) {
				}
			}
			return success;
		}

		/// <summary>
		/// Adds a whole list in one transaction. Sizes already in the mirror, or already added
		/// earlier in this call, are skipped. For example, trade sizes 0.5, 0.75, 0.5 with 0.75
		/// already mirrored add 0.5 once. Any exception returns false, and the mirror is left
		/// without the new sizes.
		/// </summary>
		public bool AddSizesToRevit(string groupName, List<ConduitSize> dmSizeList) {
			var success = false;
			if (RevitGroupExistsDoc(groupName) || CreateRevitGroup(groupName)) {
				try {
					var addedSizes = new List<ConduitSize>();
					// add the new size
					using (Transaction t = new Transaction(Doc, "Add conduit size")) {
						t.Start();
						foreach (ConduitSize dmSize in dmSizeList) {
							// this is to check if the revit size already exists...shouldn't get to this point
							ConduitSize revitTableSize = GetRevitSizeFromList(groupName, dmSize.RevitTradeSize) ?? addedSizes.FirstOrDefault(a => a.RevitTradeSize.Eq(dmSize.RevitTradeSize, 0.0001));
							if (revitTableSize == null) {
								Autodesk.Revit.DB.Electrical.ConduitSize revitNewSize = dmSize.ConvertToRevit();
								RevitSizeSettings.AddSize(groupName, revitNewSize);
								// keep the size for the Dm List

								addedSizes.Add(dmSize);
							}
						}
						t.Commit();
						success = true;
					}
					// Mirror entries are added only after the commit, so a failed batch leaves the
					// mirror as it was.
					foreach (ConduitSize addedSize in addedSizes) {
						AddRevitConduitToList(groupName, addedSize);
					}
				} catch (Exception) {
				}
			}
			return success;
		}

		/// <summary>
		/// Uses the size's own group as the target standard.
		/// </summary>
		public bool AddSizeToRevit(ConduitSize dmSize) {
			return AddSizeToRevit(dmSize.SxConduitSizeGroup, dmSize);
		}

		/// <summary>
		/// Asks the host document; RevitGroupExistsList asks only the mirror, and the two can
		/// differ until the mirror is reloaded.
		/// </summary>
		public bool RevitGroupExistsDoc(string groupName) {
			if (string.IsNullOrEmpty(groupName))
				return false;

			return RevitSizeSettings.DoesConduitStandardTypeExist(groupName);
		}

		public bool RevitGroupExistsList(string groupName) {
			if (string.IsNullOrEmpty(groupName))
				return false;

			return RevitGroupSizes.ContainsKey(groupName);
		}

		/// <summary>
		/// Creates a new host standard by copying the first existing standard, so it starts with
		/// that standard's sizes. Returns true at once if the standard exists, and false when the
		/// name is empty or the host has no standards.
		/// </summary>
		public bool CreateRevitGroup(string groupName) {
			var success = false;
			if (!string.IsNullOrEmpty(groupName)) {
				if (RevitGroupExistsDoc(groupName))
					return true;
				else {
					int sizeCount = RevitSizeSettings.Count();
					if (sizeCount > 0) {
						try {
							KeyValuePair<string, ConduitSizes> first = RevitSizeSettings.FirstOrDefault();
							if (!first.Equals(new KeyValuePair<string, ConduitSizes>())) {
								using (Transaction t = new Transaction(Doc, $"Creating conduit standard \"{groupName}\"")) {
									t.Start();
									success = RevitSizeSettings.CreateConduitStandardTypeFromExisingStandardType(Doc, groupName, first.Key);
									t.Commit();
								}
							}

							// Add new group to the list
							foreach (KeyValuePair<string, ConduitSizes> sizeGroup in RevitSizeSettings) {
								if (groupName.Equals(sizeGroup.Key)) {
									ConduitSizes revitConduitSizes = sizeGroup.Value;
									foreach (Autodesk.Revit.DB.Electrical.ConduitSize revitSize in revitConduitSizes) {
										AddRevitConduitToList(groupName, ConduitSize.ConvertToDm(groupName, revitSize));
									}
								}
							}
						} catch (Exception) {
							success = false;
						}
					}
				}
			}
			return success;
		}

		public bool GetRevitSize(ConduitSize dmSize, out ConduitSize revitSize) {
			return GetRevitSize(dmSize.SxConduitSizeGroup, dmSize.RevitTradeSize, out revitSize);
		}

		/// <summary>
		/// Matches NominalDiameter within 0.0001 in the host standard named by group. The size found is
		/// tagged with that group.
		/// </summary>
		public bool GetRevitSize(string group, double nominal, out ConduitSize size) {
			size = null;
			if (RevitSizeSettings != null) {
				try {
					foreach (KeyValuePair<string, ConduitSizes> item in RevitSizeSettings) {
						string key = item.Key;
						ConduitSizes value = item.Value;
						// Names are matched with ordinal, case-sensitive string comparison. An
						// exception while enumerating is swallowed and gives false.
						if (key != group) {
							continue;
						}
						foreach (Autodesk.Revit.DB.Electrical.ConduitSize revitsize in value) {
							if (revitsize.NominalDiameter.Eq(nominal, 0.0001)) {
								size = ConduitSize.ConvertToDm(group, revitsize);
								return true;
							}
						}
					}
				} catch (Exception) {

				}
			}
			return false;
		}

		public bool GetRevitSizeFromList(ConduitSize dmSize, out ConduitSize revitSize) {
			return GetRevitSizeFromList(dmSize.SxConduitSizeGroup, dmSize.RevitTradeSize, out revitSize);
		}

		/// <summary>
		/// Searches only the in-memory mirror, so sizes added to the host outside this class are
		/// not found until LoadRevitSizes runs.
		/// </summary>
		public bool GetRevitSizeFromList(string groupName, double nominalValue, out ConduitSize revitSize) {
			revitSize = null;
			if (RevitGroupExistsList(groupName)) {
				revitSize = RevitGroupSizes[groupName].FirstOrDefault(a => a.RevitTradeSize.Eq(nominalValue, 0.0001));
			}

			return revitSize != null;
		}

		/// <summary>
		/// The mirror group is removed only after the host deletion commits. A failure leaves both
		/// unchanged from this method's side and returns false.
		/// </summary>
		public bool RemoveRevitGroup(string groupName) {
			if (!string.IsNullOrEmpty(groupName) && RevitSizeSettings.DoesConduitStandardTypeExist(groupName)) {
				try {
					using (Transaction t = new Transaction(Doc, $"Deleting conduit group '{groupName}'")) {
						t.Start();
						RevitSizeSettings.RemoveConduitStandardType(Doc, groupName);
						t.Commit();
					}
					RemoveRevitGroupFromList(groupName);

					return true;
				} catch (Exception) {

				}
			}
			return false;
		}

		/// <summary>
		/// Changes only the in-memory dictionary, not the stored data. A null name makes
		/// ContainsKey throw ArgumentNullException.
		/// </summary>
		public bool RemoveDmGroupFromList(string groupName) {
			if (DmGroupSizes.ContainsKey(groupName)) {
				return DmGroupSizes.Remove(groupName);
			}
			return false;
		}

		/// <summary>
		/// Empties a host standard, then re-adds the default size if the standard held that trade
		/// size. Afterwards the mirror for the group holds only defaultSize.
		/// </summary>
		private bool ResetRevitGroup(string groupName, ConduitSize defaultSize) {
			if (!string.IsNullOrEmpty(groupName) && RevitSizeSettings.DoesConduitStandardTypeExist(groupName)) {
				try {
					bool hasDefaultSize = false;
					List<ConduitSizes> cslist = RevitSizeSettings.Where(kvp => kvp.Key == groupName).Select(kvp => kvp.Value).ToList();
					var removeSizes = new List<Autodesk.Revit.DB.Electrical.ConduitSize>();
					if (cslist.Count > 0) {
						foreach (ConduitSizes revitConduitSizes in cslist) {
							foreach (Autodesk.Revit.DB.Electrical.ConduitSize revitSize in revitConduitSizes) {
								if (revitSize.NominalDiameter.Eq(defaultSize.RevitTradeSize, 0.0001)) {
									defaultSize = ConduitSize.ConvertToDm(defaultSize.SxConduitSizeGroup, revitSize.NominalDiameter);
									hasDefaultSize = true;
								}
								// Every size is queued, including the one matching the default, so
								// it is removed and added back within the same transaction.
								removeSizes.Add(revitSize);
							}
						}
					}
					using (Transaction t = new Transaction(Doc, $"Resetting conduit group {groupName}")) {
						t.Start();
						foreach (var revitSize in removeSizes) {
							// Host sizes are removed by nominal diameter within this group.
							RevitSizeSettings.RemoveSize(groupName, revitSize.NominalDiameter);
						}
						if (hasDefaultSize) {
							RevitSizeSettings.AddSize(groupName, defaultSize.ConvertToRevit());
						}
						t.Commit();
					}
					RemoveRevitGroupFromList(groupName);
					AddRevitConduitToList(groupName, defaultSize);

					return true;
				} catch (Exception) {

				}
			}
			return false;
		}

		public void CopyDmSizesToRevit() {
			// Reloads stored sizes only when the dictionary is empty, and returns if there are
			// still none.
			if ((DmGroupSizes == null || DmGroupSizes.Count <= 0) && LoadDmSizes() <= 0) {
				return;
			}
			if (RevitGroupSizes == null) {
				LoadRevitSizes();
			}
			foreach (KeyValuePair<string, List<ConduitSize>> kvp in DmGroupSizes) {
				if (!RevitGroupSizes.ContainsKey(kvp.Key)) {
				}
				if (RevitGroupSizes.ContainsKey(kvp.Key)) {
					foreach (ConduitSize dmSize in kvp.Value) {
					}
				}
			}
		}

		/// <summary>
		/// Null-returning form of the mirror lookup, used by AddSizesToRevit inside its
		/// null-coalescing check.
		/// </summary>
		private ConduitSize GetRevitSizeFromList(string groupName, double nominal) {
			ConduitSize size = null;
			if (!string.IsNullOrEmpty(groupName) && RevitGroupSizes.ContainsKey(groupName)) {
				size = RevitGroupSizes[groupName].FirstOrDefault(a => a.RevitTradeSize.Eq(nominal, 0.0001));
			}
			return size;
		}

		/// <summary>
		/// Uses exact double equality and looks only at stored-data sizes already loaded into the
		/// group.
		/// </summary>
		private bool DoesTradeSizeExistInGroup(string groupName, double revitTradeSize) {
			if (!string.IsNullOrEmpty(groupName)) {
				if (DmGroupSizes.ContainsKey(groupName)) {
					return DmGroupSizes[groupName].Any(a => a.RevitTradeSize == revitTradeSize);
				}
			}
			return false;
		}

		/// <summary>
		/// Creates the group list on its first size. Empty group names are ignored.
		/// </summary>
		private void AddRevitConduitToList(string groupName, ConduitSize conduit) {
			if (!string.IsNullOrEmpty(groupName)) {
				if (RevitGroupSizes.ContainsKey(groupName)) {
					RevitGroupSizes[groupName].Add(conduit);
				} else {
					RevitGroupSizes.Add(groupName, new List<ConduitSize>() { conduit });
				}
			}
		}

		/// <summary>
		/// List.Remove drops the first entry that Equals the argument, if any.
		/// </summary>
		private void RemoveRevitConduitFromList(string groupName, ConduitSize conduit) {
			if (!string.IsNullOrEmpty(groupName)) {
				if (RevitGroupSizes.ContainsKey(groupName)) {
					RevitGroupSizes[groupName].Remove(conduit);
				}
			}
		}

		private void RemoveRevitGroupFromList(string groupName) {
			if (!string.IsNullOrEmpty(groupName)) {
				if (RevitGroupSizes.ContainsKey(groupName)) {
					RevitGroupSizes.Remove(groupName);
				}
			}
		}

		/// <summary>
		/// Same rules as AddRevitConduitToList, applied to the stored-data dictionary.
		/// </summary>
		private void AddDmConduitToList(string groupName, ConduitSize conduit) {
			if (!string.IsNullOrEmpty(groupName)) {
				if (DmGroupSizes.ContainsKey(groupName)) {
					DmGroupSizes[groupName].Add(conduit);
				} else {
					DmGroupSizes.Add(groupName, new List<ConduitSize>() { conduit });
				}
			}
		}

		private void RemoveDmConduitFromList(string groupName, ConduitSize conduit) {
			if (!string.IsNullOrEmpty(groupName)) {
				if (DmGroupSizes.ContainsKey(groupName)) {
					DmGroupSizes[groupName].Remove(conduit);
				}
			}
		}

		/// <summary>
		/// Searches the stored-data groups in dictionary order, and the first size whose Name
		/// matches with case-sensitive ordinal Equals wins. The same name in two groups returns
		/// whichever group comes first.
		/// </summary>
		public bool GetSizeByName(string sConduitName, out ConduitSize conduit) {
			conduit = null;
			if (!string.IsNullOrEmpty(sConduitName)) {
				if (DmGroupSizes != null && DmGroupSizes.Count > 0) {
					foreach (KeyValuePair<string, List<ConduitSize>> kvp in DmGroupSizes) {
						conduit = kvp.Value.FirstOrDefault(a => a.Name.Equals(sConduitName));
						if (conduit != null) {
							return true;
						}
					}
				}
			}
			return false;
		}
	}
}
