/*
 * Extension helpers for a Revit add-in, grouped by what they act on: transaction and
 * transaction-group guards that only start, commit or roll back what the caller itself opened,
 * unit conversion and number parsing, dictionary and enum conveniences, and element checks that
 * decide whether an element may be modified. The modification checks share two outside pieces of
 * state: DMUtil.cache_elementCheckedout, which remembers checkout results per element id, and
 * NotModifiableSingleton, which collects elements that fail a check. A typical edit calls
 * StartModifiableScope, makes changes, then calls CommitModifiableScope before the returned object
 * is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix.Utilities.Extensions;

public static class DmExtensions
{
	/// <summary>
	/// Returns true only when this call started the group, so the caller knows it owns the group
	/// and should later assimilate or roll it back; a group already started elsewhere is left
	/// alone.
	/// </summary>
	public static bool StartIfNotStarted(this TransactionGroup group)
	{
		var status = group.GetStatus();
		var started = group.GetStatus() == TransactionStatus.Started;
		if (!started)
		{
			group.Start();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Merges the group's transactions into one undo entry when it is running; a group that is not
	/// started yields TransactionStatus.Proceed, so callers can treat that case as success.
	/// </summary>
	public static TransactionStatus AssimilateIfStarted(this TransactionGroup group)
	{
		if (group.GetStatus() == TransactionStatus.Started)
		{
			return group.Assimilate();
		}

		return TransactionStatus.Proceed;
	}

	public static void RollbackIfStarted(this TransactionGroup group)
	{
		if (group.GetStatus() == TransactionStatus.Started)
		{
			group.RollBack();
		}
	}

	/// <summary>
	/// Starts the group only when the document is not already modifiable, that is when no
	/// transaction is open, and returns true when it did start so the caller can pair it with a
	/// matching close.
	/// </summary>
	public static bool StartIfModifiable(this TransactionGroup group, Document doc)
	{
		var modifiable = !doc.IsModifiable;
		if (modifiable)
		{
			group.Start();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Same rule for a Transaction: Revit refuses to start a second transaction while one is open,
	/// so inside an outer transaction this returns false and starts nothing.
	/// </summary>
	public static bool StartIfModifiable(this Transaction trans, Document doc)
	{
		var modifiable = !doc.IsModifiable;
		if (modifiable)
		{
			trans.Start();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Pass the result of StartIfModifiable as started: with false the method returns at once, so a
	/// transaction owned by an outer scope is never committed from here.
	/// </summary>
	public static void CommitIfStarted(this Transaction trans, Document doc, bool started = true)
	{
		if (!started) return;
		if (trans.GetStatus() == TransactionStatus.Started)
		{
			trans.Commit();
		}
	}

	/// <summary>
	/// Picks the kind of scope the current state allows: a named Transaction when none is open,
	/// otherwise a SubTransaction inside the open one. The returned object is already started, and
	/// disposing it without CommitModifiableScope makes Revit roll its changes back.
	/// </summary>
	public static IDisposable StartModifiableScope(this Document doc, string transactionName)
	{
		if (!doc.IsModifiable)
		{
			var trans = new
				Transaction(doc, transactionName);
			return StartNewTrans(trans);
		}

		var subTrans = new SubTransaction(doc);
		return StartNewSub(subTrans);
	}

	/// <summary>
	/// Commits either kind of scope returned by StartModifiableScope if it is still running; any
	/// other IDisposable matches neither case and is ignored.
	/// </summary>
	public static void CommitModifiableScope(this IDisposable transactionOrSubTransaction)
	{
		switch (transactionOrSubTransaction)
		{
			case Transaction trans:
				if (trans.GetStatus() == TransactionStatus.Started)
				{
					trans.Commit();
				}

				break;
			case SubTransaction subTrans:
			{
				if (subTrans.GetStatus() == TransactionStatus.Started)
				{
					subTrans.Commit();
				}
				break;
			}
		}
	}

	private static Transaction StartNewTrans(this Transaction transaction)
	{
		transaction.Start();
		return transaction;
	}

	private static SubTransaction StartNewSub(this SubTransaction subTransaction)
	{
		subTransaction.Start();
		return subTransaction;
	}

	/// <summary>
	/// dValue is in Revit internal units; the document's unit settings decide the display format,
	/// and the final true asks for the editing form of the text.
	/// </summary>
	public static string GetRevitString(this double dValue, Document doc, ForgeTypeId unitType)
	{
		return UnitFormatUtils.Format(doc.GetUnits(), unitType, dValue, true);
	}

	/// <summary>
	/// Continued-fraction expansion: each pass takes the integer part of q, advances numerator n
	/// and denominator d from their two previous values (b and b1), then inverts the remainder,
	/// stopping once n/d is within a relative error of 1e-6. Example 0.5: floor 0 gives 0/1 and q
	/// becomes 2; floor 2 then gives 1/2, an exact match, so "1/2" is returned.
	/// </summary>
	public static string ToFraction(this double value)
	{
		var maxError = 0.000001;
		var n = 1.0;
		var d = 0.0;
		var b = 0.0;
		var b1 = 1.0;

		var q = value;
		do
		{
			var b2 = Math.Floor(q);
			var bTemp = n;
			n = b2 * n + b;
			b = bTemp;
			bTemp = d;
			d = b2 * d + b1;
			b1 = bTemp;
			q = 1 / (q - b2);
		} while (Math.Abs(value - n / d) > value * maxError);

		return n + "/" + d;
	}

	/// <summary>
	/// Absolute tolerance, not relative: with the default 0.01, 1.005 and 1.0 are equal but 1.0 and
	/// 1.02 are not.
	/// </summary>
	public static bool Eq(this double a, double b, double precision = 0.01)
	{
		return Math.Abs(a - b) < precision;
	}

	/// <summary>
	/// Less than, or within the default 0.01 of b, so 1.009.EqLess(1.0) is true.
	/// </summary>
	public static bool EqLess(this double a, double b)
	{
		return a < b || Eq(a, b);
	}

	public static bool EqGreater(this double a, double b)
	{
		return a > b || Eq(a, b);
	}

	/// <summary>
	/// Plain factor of 12: 6 inches gives 0.5 feet.
	/// </summary>
	public static double InchesToFeet(this double inches)
	{
		return inches / 12;
	}

	public static double FeetToInches(this double feet)
	{
		return feet * 12;
	}

	/// <summary>
	/// These three convert into Revit internal units, which for length are decimal feet.
	/// </summary>
	public static double MmToInternal(this double value)
	{
		return UnitUtils.ConvertToInternalUnits(value, UnitTypeId.Millimeters);
	}

	public static double InchesToInternal(this double value)
	{
		return UnitUtils.ConvertToInternalUnits(value, UnitTypeId.Inches);
	}

	public static double FeetToInternal(this double value)
	{
		return UnitUtils.ConvertToInternalUnits(value, UnitTypeId.Feet);
	}

	/// <summary>
	/// A decimals value of -1 (the default) or lower skips rounding; 1.0 internal foot gives 304.8
	/// mm.
	/// </summary>
	public static double InternalToMm(this double value, int decimals = -1)
	{
		var result = UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters);
		if (decimals > -1)
		{
			result = Math.Round(result, decimals);
		}

		return result;
	}

	public static double InternalToInches(this double value, int decimals = -1)
	{
		var result = UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Inches);
		if (decimals > -1)
		{
			result = Math.Round(result, decimals);
		}

		return result;
	}

	/// <summary>
	/// False for NaN and for either infinity, so only finite numbers count as having a value.
	/// </summary>
	public static bool HasValue(this double d)
	{
		return !(double.IsNaN(d) || double.IsInfinity(d));
	}

	/// <summary>
	/// Hyphens become spaces so "1-1/2" reads as "1 1/2", and the regex keeps the first run that
	/// starts with a digit. A plain decimal parses directly; otherwise the text is split on spaces
	/// and slashes. Example "1-1/2\"": match "1 1/2", parts 1, 1 and 2, result 1 + 1/2 = 1.5.
	/// </summary>
	public static bool TryParseFraction(this string sFraction, out double result)
	{
		result = 0;
		sFraction = sFraction.Replace("-", " ");
		var m = Regex.Match(sFraction, @"(\d+[\/\d. ]*|\d)");
		if (m.Success)
		{
			sFraction = m.Value.Trim();
			if (double.TryParse(sFraction, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
				return true;
			//then try component parsing like "1/4" or "1 2/3"
			var split = sFraction.Split(' ', '/');
			// Two parts are numerator and denominator; three are whole, numerator and denominator.
			// Any other count fails, for example "1  1/2" with two spaces, which splits into four
			// parts.
			if (split.Length is 2 or 3)
			{
				if (int.TryParse(split[0], out var i1) && int.TryParse(split[1], out var i2))
				{
					if (split.Length == 2)
					{
						//just a basic fraction e.g. 1/4
						result = (double)i1 / i2;
						return true;
					}

					if (int.TryParse(split[2], out var i3))
					{
						//a integer and a fraction e.g. 1 1/3
						result = i1 + (double)i2 / i3;
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Takes the first unsigned decimal number anywhere in the text, so surrounding words and units
	/// are ignored: "Length 12.5 in" gives 12.5, and because the pattern has no sign, "-3" gives 3.
	/// </summary>
	public static bool TryParseDouble(this string sToParse, out double result)
	{
		result = 0;
		try
		{
			if (!string.IsNullOrEmpty(sToParse))
			{
				var m = Regex.Match(sToParse, @"(\d+(\.\d+)?)|(\.\d+)");
				if (m.Success)
				{
					result = Convert.ToDouble(m.Value, System.Globalization.CultureInfo.InvariantCulture);
					return true;
				}
			}
		}
		catch (Exception e)
		{
		}

		return false;
	}

	public static bool IsNullOrEmpty(this string str)
	{
		return string.IsNullOrEmpty(str);
	}

	/// <summary>
	/// Only the first character changes: "hELLO" becomes "HELLO".
	/// </summary>
	public static string CapitalizeFirstLetter(this string input)
	{
		if (string.IsNullOrEmpty(input)) return input;
		return char.ToUpper(input[0]) + input.Substring(1);
	}

	/// <summary>
	/// A null collection counts as empty.
	/// </summary>
	public static bool IsNullOrEmpty<T>(this ICollection<T> source)
	{
		return source == null || source.Count == 0;
	}

	/// <summary>
	/// Adds only when the key is absent and never overwrites; a null dictionary returns false
	/// instead of throwing.
	/// </summary>
	public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
	{
		if (dictionary == null)
		{
			return false;
		}

		if (dictionary.ContainsKey(key) == false)
		{
			dictionary.Add(key, value);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Leaves the dictionary holding value under key whether or not the key was already present; a
	/// null dictionary is ignored.
	/// </summary>
	public static void Replace<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
	{
		if (dictionary == null)
		{
			return;
		}

		if (dictionary.ContainsKey(key))
		{
			dictionary.Remove(key);
		}

		dictionary.Add(key, value);
	}

	/// <summary>
	/// A null dictionary and a missing key both give defaultValue.
	/// </summary>
	public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
	{
		if (dictionary == null)
		{
			return defaultValue;
		}

		return dictionary.TryGetValue(key, out var result) ? result : defaultValue;
	}

	/// <summary>
	/// The key is boxed, so the lookup is by key equality rather than by position; a stored value
	/// of a different type makes the cast throw.
	/// </summary>
	public static bool TryGetValue<TKey, TValue>(this OrderedDictionary dict, TKey key, out TValue value)
	{
		value = default;
		if (dict?.Contains(key) ?? false)
		{
			value = (TValue)dict[key];
			return true;
		}

		return false;
	}

	/// <summary>
	/// Keeps the entry at its original position: the old key's index is found by walking Keys, then
	/// the entry is removed and reinserted under newKey at that index. Example: keys A, B, C with B
	/// renamed to X end as A, X, C.
	/// </summary>
	public static void RenameKey(this OrderedDictionary dict, string oldKey, string newKey)
	{
		if (dict?.Contains(oldKey) ?? false)
		{
			var index = 0;
			foreach (var key in dict.Keys)
			{
				if (key.Equals(oldKey))
				{
					break;
				}

				index++;
			}

			var value = dict[oldKey];
			dict.Remove(oldKey); //remove does not wrap key index in this class
			dict.Insert(index, newKey, value); //insert method is 'clever' so will update the key
		}
	}

	public static void SetValue<Tkey, TValue>(this OrderedDictionary dict, Tkey key, TValue value)
	{
		dict[key] = value;
	}

	public static bool ContainsKey(this OrderedDictionary dict, string key)
	{
		return dict.Contains(key);
	}

	/// <summary>
	/// Reads by position 0, the earliest-inserted entry; an empty dictionary gives default.
	/// </summary>
	public static TValue GetFirstValue<TValue>(this OrderedDictionary dict)
	{
		if (dict.Count <= 0) return default;
		return (TValue)dict[0];
	}

	/// <summary>
	/// Returns the text of the first DescriptionAttribute on the member, or the member name when
	/// there is none. A value that is not one named member, such as a combination of flags, has no
	/// matching field and comes back as its ToString text.
	/// </summary>
	public static string GetDescription(this Enum enumValue)
	{
		var type = enumValue.GetType();
		var value = enumValue.ToString();

		var field = type.GetField(value);
		if (field != null)
		{
			var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
			if (attributes.Length > 0)
			{
				//we're only getting the first description we find
				//others will be ignored
				return attributes[0].Description;
			}
		}

		return value;
	}

	public static string ToStringDesc(this Enum enumValue)
	{
		return enumValue.GetDescription();
	}

	public static int ToInt(this Enum enumValue)
	{
		return Convert.ToInt32(enumValue);
	}

	/// <summary>
	/// Accepts any int, including values that no member defines.
	/// </summary>
	public static TEnum ToEnum<TEnum>(this int value)
	{
		return (TEnum)Enum.ToObject(typeof(TEnum), value);
	}

	/// <summary>
	/// Case-insensitive parse; null, blank or unparsable text gives defaultValue.
	/// </summary>
	public static TEnum ToEnum<TEnum>(this string value, TEnum defaultValue = default) where TEnum : struct, Enum
	{
		if (string.IsNullOrWhiteSpace(value)) return defaultValue;
		if (Enum.TryParse<TEnum>(value, ignoreCase: true, out var parsed))
			return parsed;
		return defaultValue;
	}

	/// <summary>
	/// Returns the enum member corresponding to the integer value.
	/// If not matched, returns fallback or the first enum value.
	/// </summary>
	public static TEnum ToEnum<TEnum>(this int value, TEnum? fallback = default) where TEnum : struct, Enum
	{
		if (Enum.IsDefined(typeof(TEnum), value))
		{
			return (TEnum)(object)value;
		}

		// A null fallback, the default, means none was supplied.
		if (fallback != null)
		{
			return fallback.Value;
		}

		// Without a fallback, the first member in Enum.GetValues order (sorted by underlying
		// value) is used; default is returned only for an enum with no members.
		var values = (TEnum[])Enum.GetValues(typeof(TEnum));
		return values.Length > 0 ? values[0] : default;
	}

	public static bool IsValidEnumValue<TEnum>(this TEnum value)
	{
		return Enum.IsDefined(typeof(TEnum), value);
	}

	/// <summary>
	/// Both lists follow Enum.GetValues order, so descriptions and GetIntValues line up index for
	/// index.
	/// </summary>
	public static List<string> GetDescriptions<TEnum>() where TEnum : Enum
	{
		return Enum.GetValues(typeof(TEnum))
			.Cast<Enum>()
			.Select(e => e.GetDescription())
			.ToList();
	}

	public static List<int> GetIntValues<TEnum>() where TEnum : Enum
	{
		return Enum.GetValues(typeof(TEnum))
			.Cast<Enum>()
			.Select(e => e.ToInt())
			.ToList();
	}

	/// <summary>
	/// GetEntity returns an entity with no schema when nothing is stored, and a fresh Entity is
	/// made in that case; it lives only in memory until the caller passes it to SetEntity.
	/// </summary>
	public static Entity GetAddEntity(this DataStorage ds, Schema sch)
	{
		var entity = ds.GetEntity(sch);
		if (entity.Schema == null)
		{
			entity = new Entity(sch);
		}

		return entity;
	}

	/// <summary>
	/// Exact comparison with no tolerance, on the raw stored value (AsDouble is in internal units);
	/// string and ElementId parameters give false.
	/// </summary>
	public static bool NumberEqual(this Parameter p, int iValue)
	{
		if (p.StorageType == StorageType.Integer)
		{
			return iValue == p.AsInteger();
		}

		if (p.StorageType == StorageType.Double)
		{
			return iValue == p.AsDouble();
		}

		return false;
	}

	public static bool NumberEqual(this Parameter p, double dValue)
	{
		if (p.StorageType == StorageType.Double)
		{
			return dValue == p.AsDouble();
		}

		if (p.StorageType == StorageType.Integer)
		{
			return dValue == p.AsInteger();
		}

		return false;
	}

	/// <summary>
	/// Grouped elements fail first, and in a non-workshared document everything else passes. In a
	/// workshared document the answer comes from CanCheckoutElement, which may check the element
	/// out and, with its default argument, reports a failure to NotModifiableSingleton.
	/// </summary>
	public static bool IsEditable(this Element e)
	{
		if (e.IsInGroup())
			return false;

		if (!e.Document.IsWorkshared)
			return true;

		if (!e.CanCheckoutElement())
			return false;

		return true;
	}

	/// <summary>
	/// This function will add the element to a list of elements that will be reported to the user at the end of the command
	/// Returns true if the element can be modified, false if the element cannot be modified
	/// </summary>
	public static bool CanModifyOrReport(this Element e)
	{
		if (e == null || !e.IsValidObject) return false;
		// SpecialCheck rejects the element without adding it to the list here; elements that fail
		// IsEditable are added before returning false.
		if (NotModifiableSingleton.Instance.SpecialCheck(e))
			return false;
		if (!e.IsEditable())
		{
			NotModifiableSingleton.Instance.AddElement(e);
			return false;
		}

		return true;
	}

	/// <summary>
	/// An ungrouped element carries InvalidElementId as its GroupId.
	/// </summary>
	public static bool IsInGroup(this Element e)
	{
		if (e.GroupId.Equals(ElementId.InvalidElementId))
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// When DMUtil.cache_elementCheckedout exists, results are cached per 32-bit element id, both
	/// success and failure, so an element is sent to CheckoutElements at most once while the cache
	/// lives. A cached or fresh failure is reported to NotModifiableSingleton unless
	/// addElementToList is false.
	/// </summary>
	public static bool CanCheckoutElement(this Element e, bool addElementToList = true)
	{
		if (e == null) return false;
		if (DMUtil.cache_elementCheckedout != null)
		{
			var br = false;
			if (DMUtil.cache_elementCheckedout.TryGetValue(e.Id.GetIntValue(), out br))
			{
				if (addElementToList && !br)
				{
					NotModifiableSingleton.Instance.AddElement(e);
				}

				return br;
			}
		}

		var ids = new List<ElementId> { e.Id };
		// CheckoutElements tries to take ownership in the worksharing model and returns the ids it
		// actually obtained; the element counts as editable only if its id is among them.
		var checkedOut = WorksharingUtils.CheckoutElements(e.Document, ids);
		var wasCheckedOut = checkedOut.Contains(e.Id);
		if (DMUtil.cache_elementCheckedout != null)
		{
			DMUtil.cache_elementCheckedout.Replace(e.Id.GetIntValue(), wasCheckedOut);
		}

		if (addElementToList && !wasCheckedOut)
		{
			NotModifiableSingleton.Instance.AddElement(e);
		}

		return wasCheckedOut;
	}

	/// <summary>
	/// Elements deleted or changed in the central model since the last reload fail and, by default,
	/// are reported; every other status passes.
	/// </summary>
	public static bool IsModelUpdatesStatusOk(this Element e, bool addElementToList = true)
	{
		var modelUpdatesStatus = WorksharingUtils.GetModelUpdatesStatus(e.Document, e.Id);
		if (modelUpdatesStatus == ModelUpdatesStatus.DeletedInCentral)
		{
			if (addElementToList)
			{
				NotModifiableSingleton.Instance.AddElement(e);
			}

			return false;
		}

		if (modelUpdatesStatus == ModelUpdatesStatus.UpdatedInCentral)
		{
			if (addElementToList)
			{
				NotModifiableSingleton.Instance.AddElement(e);
			}

			return false;
		}

		return true;
	}

	/// <summary>
	/// Only ownership by another user fails; any other checkout status passes.
	/// </summary>
	public static bool IsCheckoutStatusOk(this Element e, bool addElementToList = true)
	{
		var checkoutStatus = WorksharingUtils.GetCheckoutStatus(e.Document, e.Id);
		if (checkoutStatus == CheckoutStatus.OwnedByOtherUser)
		{
			if (addElementToList)
			{
				NotModifiableSingleton.Instance.AddElement(e);
			}

			return false;
		}

		return true;
	}

	/// <summary>
	/// Grouped elements only get a message. Otherwise the document's version-schema entity is
	/// written onto the element in a committed transaction, so Revit applies its own checks to the
	/// change and shows any failure; the group is then rolled back so nothing stays in the model.
	/// </summary>
	public static void ForceRevitError(this Element e)
	{
		if (e.IsInGroup())
		{
			var message = "This device is part of a group and cannot be modified by ElectroBIM.\n\nUngroup the device to make changes to it.";
			DMUtil.MessageBox(message);
			return;
		}

		using (var tg = new TransactionGroup(e.Document, "Forcing Revit Error"))
		{
			using (var t = new Transaction(e.Document, "Forcing Revit Error"))
			{
				tg.Start();
				t.Start();

				var vSchema = ElectricalSchemas.GetVersionSchema();
				var dataStorage = ElementInfo.GetDocumentDataStorage(e.Document);
				var vEntity = dataStorage.GetEntity(vSchema);
				e.SetEntity(vEntity);

				t.Commit();
				tg.RollBack();
			}
		}
	}

	/// <summary>
	/// Tests overlap in plan only: Z and any box Transform are ignored, and the strict comparisons
	/// mean boxes that only touch do not overlap, so X ranges 0–2 and 2–3 give false.
	/// </summary>
	public static bool Overlaps(this BoundingBoxXYZ box1, BoundingBoxXYZ box2)
	{
		if (box1.Max.X > box2.Min.X && box2.Max.X > box1.Min.X)
		{
			if (box1.Max.Y > box2.Min.Y && box2.Max.Y > box1.Min.Y)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// LookupParameter matches by name and returns the first match; a missing parameter and a null
	/// string both give "".
	/// </summary>
	public static string GetParamString(this FamilyInstance e, string sParam)
	{
		var param = e.LookupParameter(sParam);
		if (param is null)
		{
			return "";
		}

		var value = param.AsString();
		if (value is null)
		{
			return "";
		}

		return value;
	}

	public static int GetParamInt(this FamilyInstance e, string sParam)
	{
		var param = e.LookupParameter(sParam);
		if (param is null)
		{
			return 0;
		}

		return param.AsInteger();
	}

	public static double GetParamDouble(this FamilyInstance e, string sParam)
	{
		var param = e.LookupParameter(sParam);
		if (param is null)
		{
			return 0;
		}

		return param.AsDouble();
	}

	/// <summary>
	/// Yes/No parameters store 1 for yes, so any other integer, or a missing parameter, is false.
	/// </summary>
	public static bool GetParamBool(this FamilyInstance e, string sParam)
	{
		var param = e.LookupParameter(sParam);
		if (param is null)
		{
			return false;
		}

		return param.AsInteger() == 1;
	}

	/// <summary>
	/// Unlike the other getters this returns null, not InvalidElementId, when the parameter is
	/// missing.
	/// </summary>
	public static ElementId GetParamId(this FamilyInstance e, string sParam)
	{
		var param = e.LookupParameter(sParam);
		if (param is null)
		{
			return null;
		}

		return param.AsElementId();
	}

	/// <summary>Returns the 32-bit integer value for legacy API calls.</summary>
	public static int GetIntValue(this ElementId id)
	{
		return id.IntegerValue;
	}

	/// <summary>Returns the ElementId value as a 64-bit integer.</summary>
	public static long GetIdValue(this ElementId id)
	{
		// Reads the same 32-bit IntegerValue as GetIntValue and widens it to long.
		return id.IntegerValue;
	}

	/// <summary>Constructs an ElementId from a 64-bit value.
	/// Throws MCP -32602 if the value doesn't fit in 32 bits.</summary>
	public static ElementId MakeElementId(this long v)
	{
		// Values outside the int range, such as 2147483648, are rejected with an InvalidParams
		// McpException instead of being cut short by the cast.
		if (v < int.MinValue || v > int.MaxValue)
			throw new ZallaNix.MCP.McpException(ZallaNix.MCP.McpException.InvalidParams, $"ElementId value {v} is out of range for a 32-bit Revit ElementId.");
		return new ElementId((int)v);
	}

	/// <summary>Converts a Revit Category to its BuiltInCategory enum.</summary>
	public static BuiltInCategory GetBuiltInCategory(this Category cat)
	{
		// Casts the category id directly, which matches a named BuiltInCategory member only for
		// built-in categories.
		return (BuiltInCategory)cat.Id.IntegerValue;
	}
}
