/*
 * Loads wire ampacity rows, sizing options and per-option standard flags from Revit
 * extensible-storage entities on the document's data storage element, and turns them into objects
 * or picks an ampacity for a given load. Each stored table is a set of dictionaries keyed by a row
 * index, one dictionary per field, and a row is rebuilt by looking up the same key in each map.
 * Standards rows link a sizing option index to an ampacity display string (amps plus optional
 * description) and to feeder, branch circuit and equipment flags. WireAmpacity matches rows to
 * standards by that string, so the text built by sxWireAmpacity must equal the stored text
 * exactly. Where a negative sizing option index is passed, the active option is read from the
 * sizing option table instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI.Selection;

namespace ZallaNix
{
    /// <summary>
    /// One row of the wire ampacity table, plus per-sizing-option flags saying whether it is a
    /// standard size for feeders, branch circuits or equipment. Equality and hashing use only the
    /// display string from sxWireAmpacity(), so two rows with the same amps and description are
    /// equal even when wire size, runs or temperature differ.
    /// </summary>
    public class WireAmpacity : IEquatable<WireAmpacity>
    {
        // Data Fields
        public Int32 ixWireAmpacity = 0;
        /// <summary>
        /// Ampacity used for sorting, for the display and lookup string, and for matching a load in
        /// GetWireAmpacityFromAmps.
        /// </summary>
        public Int32 iAmpacity;
        public Int32 iWireAmpacity;  // ampacity of wire.  can be larger than iAmpacity when calculating % of limited ampacity by device.
        // for example, a 225 amp circuit breaker might use a 250 amp wire.  But if Load / Specified = 75%, then iAmpacity = 225.
        public const Int32 iTempRating_60 = 60;             // 60
        public const Int32 iTempRating_75 = 75;             // 75
        public const Int32 iTempRating_90 = 90;             // 90
        public const String sTempRating_60 = "60";        // 60
        public const String sTempRating_75 = "75";        // 75
        public const String sTempRating_90 = "90";        // 90
        public Int32 iTempRating;  // temp rating.  defined by constants above
        /// <summary>
        /// Tie-breaker in Compare when two rows share the same iAmpacity; lower values sort first.
        /// </summary>
        public Int32 iSortOrder;
        public String sxWireSize;    // wire size.  example: "2	"
        public String sxWireSizeSvcGround;    // wire size.   example: "2	"
        public String sxWireSizeEquGround;    // wire size.  example: "2	"
        /// <summary>
        /// Number of parallel runs; WireAmpacityToStringWithSize multiplies iWireAmpacity by it to
        /// show the total, and the size text is prefixed with Circuit.ParallelRunsString of it.
        /// </summary>
        public Int32 iParallelRuns;
        public String sxConduitSizeGroup;
        public String sDescription;
        public double dX;
        public double dR;
        /// <summary>
        /// Document the row was read from; the size-formatting methods pass it to
        /// Circuit.ParallelRunsString, so it must be set before calling them.
        /// </summary>
        public Document doc;

        // Option Data Fields.
        private readonly Dictionary<Int32, WireStandards> standardsByOption = new Dictionary<Int32, WireStandards>();

        /// <summary>
        /// Records the three standard flags for one sizing option. Calling it again with the same
        /// index replaces the earlier flags, because the dictionary indexer overwrites rather than
        /// adds.
        /// </summary>
        public void SetOptionStandards(Int32 ixSizingOption, bool bFeeder, bool bBranch, bool bEquipment)
        {
            WireStandards standards = default(WireStandards);
            standards.bFeeder = bFeeder;
            standards.bBranch = bBranch;
            standards.bEquipment = bEquipment;

            standardsByOption[ixSizingOption] = standards;
        }
        /// <summary>
        /// Plain value type, so each dictionary entry holds its own copy and the Is* methods read
        /// copies, not shared state.
        /// </summary>
        private struct WireStandards
        {
            public bool bFeeder;
            public bool bBranch;
            public bool bEquipment;
        }

        /// <summary>
        /// Snapshots of the Is* results for the sizing option that was active when GetList ran.
        /// They are set once there and do not follow later SetOptionStandards calls or a change of
        /// active option.
        /// </summary>
        public bool bStandardFeeder = false;
        public bool bStandardBranch = false;
        public bool bStandardEquipment = false;
        /// <summary>
        /// This and the two methods below return false for a sizing option with no recorded flags,
        /// so an unknown option index reads as not standard rather than throwing.
        /// </summary>
        public bool IsStandardFeeder(Int32 ixSizingOption)
        {
            bool bResult = standardsByOption.TryGetValue(ixSizingOption, out WireStandards standards) && standards.bFeeder;

            return bResult;
        }
        public bool IsStandardBranch(Int32 ixSizingOption)
        {
            bool bResult = standardsByOption.TryGetValue(ixSizingOption, out WireStandards standards) && standards.bBranch;

            return bResult;
        }
        public bool IsStandardEquipment(Int32 ixSizingOption)
        {
            bool bResult = standardsByOption.TryGetValue(ixSizingOption, out WireStandards standards) && standards.bEquipment;

            return bResult;
        }

        /// <summary>
        /// Gives the same text as sxWireAmpacity(), so lists and combo boxes showing these objects
        /// display the lookup string.
        /// </summary>
        public override String ToString()
        {
            return sxWireAmpacity(iAmpacity, sDescription);
        }
        /// <summary>
        /// Pads the ampacity text to 20 columns and appends the parallel-run prefix and wire size,
        /// giving aligned columns in a fixed-width list.
        /// </summary>
        public String ToStringWithSize()
        {
            string sConduitSize = Circuit.ParallelRunsString(doc, iParallelRuns) + sxWireSize;
            return sxWireAmpacity().PadRight(20) + " " + sConduitSize;
        }
        public String WireAmpacityToStringWithSize()
        {
            string sConduitSize = Circuit.ParallelRunsString(doc, iParallelRuns) + sxWireSize;
            // Third column is the total of all runs: iWireAmpacity 250 with iParallelRuns 2 gives
            // "500 A", padded to 10 characters.
            return sxWireAmpacity().PadRight(20) + sConduitSize.PadRight(20) + " " + ((iWireAmpacity * iParallelRuns).ToString() + " A").PadRight(10);

        }


        public String sxWireAmpacity()
        {
            return sxWireAmpacity(iAmpacity, sDescription);
        }
        /// <summary>
        /// Builds the string that identifies an ampacity in every lookup here, in GetList,
        /// GetSxWireAmpacityFromAmpsExactMatch and GetWireAmpacityFromAmps. An empty description
        /// yields just the number, so 100 with "" gives "100"; 100 with "X" gives "100 X".
        /// </summary>
        public static String sxWireAmpacity(Int32 _iAmpacity, String _sDescription)
        {
            if (_sDescription != "")
            {
                return _iAmpacity.ToString() + " " + _sDescription;
            }

            return _iAmpacity.ToString();
        }

        #region Sort
        /// <summary>
        /// Orders ascending by iAmpacity, then by iSortOrder; it is passed to List.Sort in GetList.
        /// Rows equal in both keys compare as 0, so their relative order after sorting is not
        /// fixed.
        /// </summary>
        public static int Compare(WireAmpacity left, WireAmpacity right)
        {
            if (left.iAmpacity < right.iAmpacity)
            {
                return -1;
            }

            if (left.iAmpacity == right.iAmpacity)
            {
                if (left.iSortOrder < right.iSortOrder)
                {
                    return -1;
                }
                else if (left.iSortOrder == right.iSortOrder)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }

            return 1;
        }
        #endregion





        #region get functions
        /// <summary>
        /// Rebuilds every stored ampacity row, attaches its standard flags for each sizing option,
        /// and returns the list sorted by Compare. When the data storage has no valid entity yet, a
        /// fresh entity of the schema is read instead so the method still runs.
        /// </summary>
        public static List<WireAmpacity> GetList(Document doc)
        {
            Schema schema = ElectricalSchemas.GetWireAmpacitySchema();
            Entity entity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
            if (!entity.IsValid())
            {
                entity = new Entity(schema);
            }

            // Each field is its own dictionary keyed by row index; mapiAmpacity drives the loop
            // below and the other maps are read with the same key.
            IDictionary<Int32, Int32> mapiAmpacity = entity.Get<IDictionary<Int32, Int32>>(schema.GetField("iAmpacity"));
            IDictionary<Int32, Int32> mapiWireAmpacity = entity.Get<IDictionary<Int32, Int32>>(schema.GetField("iWireAmpacity"));
            IDictionary<Int32, Int32> mapiTempRating = entity.Get<IDictionary<Int32, Int32>>(schema.GetField("iTempRating"));
            IDictionary<Int32, Int32> mapiSortOrder = entity.Get<IDictionary<Int32, Int32>>(schema.GetField("iSortOrder"));
            IDictionary<Int32, String> mapsxWireSize = entity.Get<IDictionary<Int32, String>>(schema.GetField("sxWireSize"));
            IDictionary<Int32, String> mapsxWireSizeSvcGround = entity.Get<IDictionary<Int32, String>>(schema.GetField("sxWireSizeSvcGround"));
            IDictionary<Int32, String> mapsxWireSizeEquGround = entity.Get<IDictionary<Int32, String>>(schema.GetField("sxWireSizeEquGround"));
            IDictionary<Int32, Int32> mapiParallelRuns = entity.Get<IDictionary<Int32, Int32>>(schema.GetField("iParallelRuns"));
            IDictionary<Int32, String> mapsxConduitSizeGroup = entity.Get<IDictionary<Int32, String>>(schema.GetField("sxConduitSizeGroup"));
            IDictionary<Int32, String> mapsDescription = entity.Get<IDictionary<Int32, String>>(schema.GetField("sDescription"));
            IDictionary<Int32, double> mapdX = entity.Get<IDictionary<Int32, double>>(schema.GetField("dX"), UnitTypeId.Custom);
            IDictionary<Int32, double> mapdR = entity.Get<IDictionary<Int32, double>>(schema.GetField("dR"), UnitTypeId.Custom);

            // Each standards row links a sizing option index (the value in ixWireSizingOption) to
            // an ampacity string and three category flags.
            DMTable tableStandards = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));
            IDictionary<Int32, Int32> mapixWireSizingOption = tableStandards.GetMapInt("ixWireSizingOption");
            IDictionary<Int32, String> mapsxWireAmpacity = tableStandards.GetMapString("sxWireAmpacity");
            IDictionary<Int32, bool> mapbStandardFeeder = tableStandards.GetMapBool("bStandardFeeder");
            IDictionary<Int32, bool> mapbStandardEquipment = tableStandards.GetMapBool("bStandardEquipment");
            IDictionary<Int32, bool> mapbStandardBranchCircuit = tableStandards.GetMapBool("bStandardBranchCircuit");

            DMTable tableActive = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(doc));
            // Active option read once here; it decides the bStandard* snapshot fields set on every
            // row below.
            Int32 ixSizingOptionActive = tableActive.GetFieldInt("ixSizingOptionActive");
            // Index from sizing option to a map from ampacity string to standards row key, so each
            // ampacity row finds its standards row per option by string instead of rescanning all
            // rows.
            Dictionary<Int32, Dictionary<String, Int32>> mapDictionaryOptions = new Dictionary<Int32, Dictionary<String, Int32>>();

            // Example: standards rows 5 (option 1, "100") and 6 (option 2, "100") give {1: {"100":
            // 5}, 2: {"100": 6}}. A row with no ampacity string is skipped.
            foreach (KeyValuePair<Int32, Int32> pair in mapixWireSizingOption)
            {
                if (!mapsxWireAmpacity.TryGetValue(pair.Key, out String sxWireAmpacity))
                {
                    continue;
                }

                if (!mapDictionaryOptions.TryGetValue(pair.Value, out Dictionary<String, Int32> dict))
                {
                    dict = new Dictionary<String, Int32>();
                    mapDictionaryOptions.Add(pair.Value, dict);
                }

                // When one option lists the same string twice, only the first row met in
                // enumeration order is kept.
                if (!dict.ContainsKey(sxWireAmpacity))
                {
                    dict.Add(sxWireAmpacity, pair.Key);
                }
            }

            List<WireAmpacity> lstWireAmpacity = new List<WireAmpacity>();
            foreach (KeyValuePair<Int32, Int32> pair in mapiAmpacity)
            {
                try
                {
                    // Any field map missing this key throws KeyNotFoundException, caught below, so
                    // only that row is dropped and the rest still load.
                    WireAmpacity wireampacity = new WireAmpacity();
                    wireampacity.doc = doc;
                    wireampacity.ixWireAmpacity = pair.Key;
                    wireampacity.iAmpacity = pair.Value;
                    wireampacity.iWireAmpacity = mapiWireAmpacity[pair.Key];
                    wireampacity.iTempRating = mapiTempRating[pair.Key];
                    wireampacity.iSortOrder = mapiSortOrder[pair.Key];
                    wireampacity.sxWireSize = mapsxWireSize[pair.Key];
                    wireampacity.sxWireSizeSvcGround = mapsxWireSizeSvcGround[pair.Key];
                    wireampacity.sxWireSizeEquGround = mapsxWireSizeEquGround[pair.Key];
                    wireampacity.iParallelRuns = mapiParallelRuns[pair.Key];
                    wireampacity.sxConduitSizeGroup = mapsxConduitSizeGroup[pair.Key];
                    wireampacity.sDescription = mapsDescription[pair.Key];
                    wireampacity.dX = mapdX[pair.Key];
                    wireampacity.dR = mapdR[pair.Key];

                    // Computed once per row and used to find this ampacity's standards row in
                    // every sizing option.
                    String wireAmpacityString = wireampacity.sxWireAmpacity();
                    foreach (KeyValuePair<Int32, Dictionary<String, Int32>> pairOption in mapDictionaryOptions)
                    {
                        // Each pairOption is one Sizing Option
                        if (pairOption.Value.TryGetValue(wireAmpacityString, out Int32 ixWireSizingOption))
                        {
                            // A flag absent from the standards row counts as false.
                            wireampacity.SetOptionStandards(pairOption.Key,
                                mapbStandardFeeder.ContainsKey(ixWireSizingOption) ? mapbStandardFeeder[ixWireSizingOption] : false,
                                mapbStandardBranchCircuit.ContainsKey(ixWireSizingOption) ? mapbStandardBranchCircuit[ixWireSizingOption] : false,
                                mapbStandardEquipment.ContainsKey(ixWireSizingOption) ? mapbStandardEquipment[ixWireSizingOption] : false);
                        }
                    }

                    // Must run after the loop above, since the Is* calls read the flags just
                    // recorded.
                    wireampacity.bStandardFeeder = wireampacity.IsStandardFeeder(ixSizingOptionActive);
                    wireampacity.bStandardEquipment = wireampacity.IsStandardEquipment(ixSizingOptionActive);
                    wireampacity.bStandardBranch = wireampacity.IsStandardBranch(ixSizingOptionActive);

                    lstWireAmpacity.Add(wireampacity);
                }
                catch (KeyNotFoundException)
                {
                    //this way if bad entry, doesnt destroy all records.
                }
            }

            // Sorted so callers get ascending ampacities regardless of dictionary enumeration
            // order.
            lstWireAmpacity.Sort(Compare);

            return lstWireAmpacity;
        }

        #endregion

        #region light functions
        /// <summary>
        /// Always rounds up to a standard ampacity and returns its row key: 0 when nothing was
        /// found, -1 when none of the three category flags is set.
        /// </summary>
        public static Int32 GetIxWireAmpacityFromAmps(double dAmps, Document doc, Boolean bSizeFeeder, Boolean bStandardBranchCircuit, Boolean bSizeEquipment, Int32 ixSizingOption, String sErrorOn, ref Boolean bDisplayError)
        {
            WireAmpacity.GetWireAmpacityFromAmps(dAmps, doc, bSizeFeeder, bStandardBranchCircuit, bSizeEquipment, true, ixSizingOption, out string sWireAmpacity, out Int32 ixWireAmpacity, out Int32 amps, sErrorOn, ref bDisplayError);
            return ixWireAmpacity;
        }

        /// <summary>
        /// Same selection as above, returning the display string instead: "" when nothing was
        /// found, "-1" when no category flag is set.
        /// </summary>
        public static String GetSxWireAmpacityFromAmps(double dAmps, Document doc, Boolean bSizeFeeder, Boolean bStandardBranchCircuit, Boolean bSizeEquipment, Int32 ixSizingOption, String sErrorOn, ref Boolean bDisplayError)
        {
            GetWireAmpacityFromAmps(dAmps, doc, bSizeFeeder, bStandardBranchCircuit, bSizeEquipment, true, ixSizingOption, out string sWireAmpacity, out Int32 ixWireAmpacity, out Int32 amps, sErrorOn, ref bDisplayError);
            return sWireAmpacity;
        }

        /// <summary>
        /// Prefers a stored row whose ampacity equals dAmps exactly and that the sizing option
        /// lists as a standard; without one it falls back to rounding up via
        /// GetSxWireAmpacityFromAmps.
        /// </summary>
        public static String GetSxWireAmpacityFromAmpsExactMatch(double dAmps, Document doc, Boolean bSizeFeeder, Boolean bStandardBranchCircuit, Boolean bSizeEquipment, Int32 ixSizingOption, String sErrorOn, ref Boolean bDisplayError)
        {
            DMTable tablesizingoption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(doc));
            // Negative index means use the active sizing option.
            if (ixSizingOption < 0)
            {
                ixSizingOption = tablesizingoption.GetFieldInt("ixSizingOptionActive");
            }

            Schema schema = ElectricalSchemas.GetWireAmpacitySchema();
            Entity entity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
            if (!entity.IsValid())
            {
                entity = new Entity(schema);
            }
            IDictionary<Int32, Int32> mapiAmpacity = entity.Get<IDictionary<Int32, Int32>>(schema.GetField("iAmpacity"));
            IDictionary<Int32, String> mapsDescription = entity.Get<IDictionary<Int32, String>>(schema.GetField("sDescription"));

            DMTable tableStandards = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));
            IDictionary<Int32, Int32> mapixWireSizingOption = tableStandards.GetMapInt("ixWireSizingOption");
            IDictionary<Int32, String> mapsxWireAmpacity = tableStandards.GetMapString("sxWireAmpacity");
            IDictionary<Int32, bool> mapbStandardFeeder = tableStandards.GetMapBool("bStandardFeeder");
            IDictionary<Int32, bool> mapbStandardEquipment = tableStandards.GetMapBool("bStandardEquipment");
            IDictionary<Int32, bool> mapbStandardBranchCircuit = tableStandards.GetMapBool("bStandardBranchCircuit");

            string sxWireAmpacityFeeder = "";
            string sxWireAmpacityEquipment = "";
            string sxWireAmpacityBranchCircuit = "";
            string sxWireAmpacityAny = "";
            // For each row with exactly the requested amps, build its string, then scan the
            // standards rows of this option for the same string.
            foreach (KeyValuePair<Int32, Int32> pair in mapiAmpacity)
            {

                // Compares an int to a double, so a fractional load such as 100.5 matches no row
                // and goes straight to the fallback.
                if (pair.Value == dAmps)
                {
                    String sWireAmpacity;
                    if (mapsDescription.TryGetValue(pair.Key, out string sDescription))
                    {
                        sWireAmpacity = sxWireAmpacity(pair.Value, sDescription);
                    }
                    else
                    {
                        sWireAmpacity = sxWireAmpacity(pair.Value, "");
                    }

                    foreach (KeyValuePair<Int32, Int32> pairSizingOption in mapixWireSizingOption)
                    {
                        if (pairSizingOption.Value == ixSizingOption)
                        {
                            if (mapsxWireAmpacity.TryGetValue(pairSizingOption.Key, out string sxWireAmpacity) && sxWireAmpacity == sWireAmpacity)
                            {
                                // The "any" result keeps the first match, while the per-category
                                // results below keep the last match seen.
                                if (sxWireAmpacityAny == "")
                                {
                                    sxWireAmpacityAny = sWireAmpacity;
                                }
                                if (mapbStandardFeeder.TryGetValue(pairSizingOption.Key, out bool bStandardFeeder) && bStandardFeeder)
                                {
                                    sxWireAmpacityFeeder = sWireAmpacity;
                                }
                                if (mapbStandardEquipment.TryGetValue(pairSizingOption.Key, out bool bStandardEquipment) && bStandardEquipment)
                                {
                                    sxWireAmpacityEquipment = sWireAmpacity;
                                }
                                if (mapbStandardBranchCircuit.TryGetValue(pairSizingOption.Key, out bool bStandardBranch) && bStandardBranch)
                                {
                                    sxWireAmpacityBranchCircuit = sWireAmpacity;
                                }
                            }
                        }

                    }
                }
            }

            // Priority is feeder, then equipment, then branch circuit, then any listed match; this
            // is the same category order GetWireAmpacityFromAmps uses.
            if (bSizeFeeder && sxWireAmpacityFeeder != "")
            {
                return sxWireAmpacityFeeder;
            }
            if (bSizeEquipment && sxWireAmpacityEquipment != "")
            {
                return sxWireAmpacityEquipment;
            }
            if (bStandardBranchCircuit && sxWireAmpacityBranchCircuit != "")
            {
                return sxWireAmpacityBranchCircuit;
            }
            if (sxWireAmpacityAny != "")
            {
                return sxWireAmpacityAny;
            }

            // No exact standard match for the option, so the next standard ampacity at or above
            // the load is chosen instead.
            return GetSxWireAmpacityFromAmps(dAmps, doc, bSizeFeeder, bStandardBranchCircuit, bSizeEquipment, ixSizingOption, sErrorOn, ref bDisplayError);
        }

        /// <summary>
        /// Returns the chosen ampacity in amps; with bRoundUp false it picks the largest standard
        /// ampacity at or below the load, with true the smallest at or above it.
        /// </summary>
        public static Int32 GetBreakerAmps(double dAmps, Document doc, Boolean bSizeFeeder, Boolean bStandardBranchCircuit, Boolean bSizeEquipment, bool bRoundUp, Int32 ixSizingOption, String sErrorOn, ref Boolean bDisplayError)
        {
            WireAmpacity.GetWireAmpacityFromAmps(dAmps, doc, bSizeFeeder, bStandardBranchCircuit, bSizeEquipment, bRoundUp, ixSizingOption, out string sWireAmpacity, out Int32 ixWireAmpacity, out Int32 amps, sErrorOn, ref bDisplayError);
            return amps;
        }

        /// <summary>
        /// Picks an ampacity for a load: truncates the load to an integer, collects the standard
        /// strings for the chosen category and sizing option, then scans the ampacity rows keeping
        /// the closest standard on the allowed side of the load. When none fits, outputs hold a
        /// fallback and one message is shown; bDisplayError is then cleared so repeated calls with
        /// the same flag show it only once.
        /// </summary>
        public static void GetWireAmpacityFromAmps(
            double dAmpsPassed,
            Document doc,
            Boolean bSizeFeeder,
            Boolean bStandardBranchCircuit,
            Boolean bSizeEquipment,
            bool bRoundUp,
            Int32 ixSizingOptionActive,
            out String sxWireAmpacity,
            out Int32 ixWireAmpacity,
            out Int32 iAmps,
            String sErrorOn,
            ref Boolean bDisplayError)
        {
            sxWireAmpacity = "";
            ixWireAmpacity = 0;
            iAmps = 0;

            //first round up or down to an integer for comparison
            Int32 iAmps100 = (Int32)(dAmpsPassed);

            // Round up: 100.3 becomes 101, but 100.000001 stays 100 because of the tolerance.
            // Round down: truncation already floors a positive load, so only values within 0.00001
            // below the next integer, such as 100.999995, move up to 101.
            if (bRoundUp && dAmpsPassed - iAmps100 > 0.00001)
            {
                iAmps100++;
            }
            else if (!bRoundUp && dAmpsPassed - iAmps100 > 0.99999)
            {
                iAmps100++;
            }

            // A zero load is forced to round up so the smallest standard ampacity is chosen
            // instead of searching for one at or below zero.
            if (iAmps100 == 0)
            {
                bRoundUp = true;
            }

            // new for 2022.  
            DMTable tablesizingoption = new DMTable(ElectricalSchemas.GetSizingOptionSchema(), ElementInfo.GetDocumentDataStorage(doc));
            if (ixSizingOptionActive < 0)
            {
                ixSizingOptionActive = tablesizingoption.GetFieldInt("ixSizingOptionActive");
            }

            // new code below for Wire Sizing Option version of table.
            DMTable table = new DMTable(ElectricalSchemas.GetSizingOptionStandardSchema(), ElementInfo.GetDocumentDataStorage(doc));
            IDictionary<Int32, Int32> mapixWireSizingOption = table.GetMapInt("ixWireSizingOption");
            IDictionary<Int32, String> mapsxWireAmpacity = table.GetMapString("sxWireAmpacity");
            Dictionary<String, Boolean> mapisStandardAmpacity = new Dictionary<String, Boolean>();

            // Category is chosen as feeder first, then equipment, then branch circuit; when no
            // flag is set, all outputs become -1 and the method returns without a message.
            IDictionary<Int32, Boolean> mapisStandardBranchCircuit = table.GetMapBool("bStandardFeeder");
            if (bSizeFeeder)
            {
                mapisStandardBranchCircuit = table.GetMapBool("bStandardFeeder");
            }
            else if (bSizeEquipment)
            {
                mapisStandardBranchCircuit = table.GetMapBool("bStandardEquipment");
            }
            else if (bStandardBranchCircuit)
            {
                mapisStandardBranchCircuit = table.GetMapBool("bStandardBranchCircuit");
            }
            else 
            {
                sxWireAmpacity = "-1";
                ixWireAmpacity = -1;
                iAmps = -1;
                return;
            }

            // Get all the wire ampacity standards
            foreach (KeyValuePair<Int32, Int32> pair in mapixWireSizingOption)
            {
                if (pair.Value == ixSizingOptionActive && mapisStandardBranchCircuit[pair.Key])
                {
                    if (!mapisStandardAmpacity.ContainsKey(mapsxWireAmpacity[pair.Key]))
                    {
                        mapisStandardAmpacity.Add(mapsxWireAmpacity[pair.Key], true);
                    }
                }
            }

            // imin is the best standard ampacity found so far (0 means none). imax tracks the
            // largest standard seen when rounding up and imaxSetting the smallest when rounding
            // down, for the error messages. imaxWire is the fallback when no row is standard: it
            // starts at 0 to track the largest when rounding up, and at 1,000,000 to track the
            // smallest when rounding down.
            double imin = 0;
            double imax = 0;
            double imaxSetting = Double.MaxValue;
            double imaxWire = 0;
            if (!bRoundUp)
            {
                imaxWire = 1000000;
            }

            Schema schemaWireAmpacity = ElectricalSchemas.GetWireAmpacitySchema();
            Entity entityWireAmpacity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaWireAmpacity);
            if (!entityWireAmpacity.IsValid())
            {
                entityWireAmpacity = new Entity(schemaWireAmpacity);
            }
            IDictionary<Int32, Int32> mapiAmpacity = entityWireAmpacity.Get<IDictionary<Int32, Int32>>(schemaWireAmpacity.GetField("iAmpacity"));
            IDictionary<Int32, String> mapsDescription = entityWireAmpacity.Get<IDictionary<Int32, String>>(schemaWireAmpacity.GetField("sDescription"));

            foreach (KeyValuePair<Int32, Int32> pair in mapiAmpacity)
            {
                String sDescription = mapsDescription[pair.Key];

                // Accepts a standard ampacity on the allowed side of the load that is closer than
                // the current pick. Trace with standards 100, 125 and 150, load 110, rounding up:
                // 100 falls to the next branch (imax 100, provisional pick 100), 125 sets imin
                // 125, and 150 only raises imax, so the result is 125. The Contains calls check
                // the key with value true by a linear scan.
                if (((bRoundUp && pair.Value >= iAmps100)
                || (!bRoundUp && pair.Value <= iAmps100))
                && (imin == 0 || (bRoundUp && pair.Value < imin)
                || (!bRoundUp && pair.Value > imin))
                && System.Linq.Enumerable.Contains(mapisStandardAmpacity, new KeyValuePair<String, Boolean>(WireAmpacity.sxWireAmpacity(pair.Value, sDescription), true)))
                {
                    ixWireAmpacity = pair.Key;
                    sxWireAmpacity = WireAmpacity.sxWireAmpacity(pair.Value, sDescription);
                    imin = pair.Value;
                    iAmps = pair.Value;
                }
                else if (pair.Value > imax & bRoundUp &&
                    System.Linq.Enumerable.Contains(mapisStandardAmpacity, new KeyValuePair<String, Boolean>(WireAmpacity.sxWireAmpacity(pair.Value, sDescription), true)))
                {
                    imax = pair.Value;  // check for minimum load exceeded
                    if (imin == 0)
                    {
                        ixWireAmpacity = pair.Key;
                        sxWireAmpacity = WireAmpacity.sxWireAmpacity(pair.Value, sDescription);
                        iAmps = pair.Value;
                    }
                }
                else if (pair.Value < imaxSetting && !bRoundUp &&
                    System.Linq.Enumerable.Contains(mapisStandardAmpacity, new KeyValuePair<String, Boolean>(WireAmpacity.sxWireAmpacity(pair.Value, sDescription), true)))
                {
                    imaxSetting = pair.Value;  // check for maximum load exceeded
                    if (imin == 0)
                    {
                        ixWireAmpacity = pair.Key;
                        sxWireAmpacity = WireAmpacity.sxWireAmpacity(pair.Value, sDescription);
                        iAmps = pair.Value;
                    }
                }
                else if (imin == 0 && imax == 0 && imaxSetting == Double.MaxValue)
                {
                    // check for all ampacities are non standard
                    if (bRoundUp)
                    {
                        if (pair.Value > imaxWire)
                        {
                            imaxWire = pair.Value;
                            ixWireAmpacity = pair.Key;
                            sxWireAmpacity = WireAmpacity.sxWireAmpacity(pair.Value, sDescription);
                            iAmps = pair.Value;
                        }
                    }
                    else
                    {
                        if (pair.Value < imaxWire)
                        {
                            imaxWire = pair.Value;
                            ixWireAmpacity = pair.Key;
                            sxWireAmpacity = WireAmpacity.sxWireAmpacity(pair.Value, sDescription);
                            iAmps = pair.Value;
                        }
                    }
                }
            }

            // imin still 0 means no standard ampacity fit the load; the outputs keep whichever
            // fallback was chosen, and the message states which limit was hit.
            if (imin == 0)
            {
                if (bDisplayError)
                {
                    if (sErrorOn != "")
                    {
                        // Optional prefix naming the element being sized, followed by a blank line
                        // before the main text.
                        sErrorOn = "Error on " + sErrorOn + ".\n\n";
                    }

                    if (bRoundUp)
                    {
                        if (imax != 0)
                        {
                            DMUtil.MessageBox(sErrorOn + "Load exceeds maximum ampacity of " + imax.ToString("N0") + ".\n\nUse the ElectroBIM->Customization->Wire Ampacities command to change the maximum ampacity.");
                        }
                        else
                        {
                            DMUtil.MessageBox(sErrorOn + "No standard ampacities set. Using maximum ampacity of " + imaxWire.ToString("N0") + ".\n\nUse the ElectroBIM->Customization->Wire Ampacities command to change the standard ampacities.");

                        }
                    }
                    else
                    {
                        if (imaxSetting != Double.MaxValue)
                        {
                            DMUtil.MessageBox(sErrorOn + "Setting is less than the minimum ampacity of " + imaxSetting.ToString("N0") + ".\n\nUse the ElectroBIM->Customization->Wire Ampacities command to change the minimum ampacity.");
                        }
                        else
                        {
                            DMUtil.MessageBox(sErrorOn + "No standard ampacities set. Using minimum ampacity of " + imaxWire.ToString("N0") + ".\n\nUse the ElectroBIM->Customization->Wire Ampacities command to change the standard ampacities.");
                        }
                    }
                    // Cleared so a caller sizing many circuits with the same flag sees only the
                    // first message.
                    bDisplayError = false;
                }
            }
            return;
        }

        /// <summary>
        /// Returns the iAmpacity of the stored row the table finds for the given string; otherwise
        /// it returns DMUtil.atoi of the string and, if bDisplayError is set, reports the missing
        /// ampacity once and clears the flag.
        /// </summary>
        public static Int32 GetAmpacity(String sxWireAmpacityToLookup, Document doc, String sErrorOn, ref Boolean bDisplayError)
        {
            Schema schema = ElectricalSchemas.GetWireAmpacitySchema();
            DMTable table = new DMTable(schema, ElementInfo.GetDocumentDataStorage(doc));
            if (table.FieldIntExists("sxWireAmpacity", sxWireAmpacityToLookup, out Int32 ixWireAmpacity))
            {
                return table.GetFieldInt("iAmpacity", ixWireAmpacity);
            }

            // sxWireAmpacity not found in the database.
            Int32 iAmps = DMUtil.atoi(sxWireAmpacityToLookup);

            if (bDisplayError)
            {
                DMUtil.MessageBox("Wire ampacity in use that no longer exists in project.\n\nUsed on: " + sErrorOn + "\n\nMissing wire ampacity: \"" + sxWireAmpacityToLookup + "\"\n\nReplacement: \"" + DMUtil.atoi(iAmps).ToString() + "\"");
                bDisplayError = false;
            }
            return iAmps;
        }

        #endregion light functions


        /// <summary>
        /// Equal when the display strings match, so Distinct, HashSet or Contains treat rows with
        /// the same amps and description as one entry.
        /// </summary>
        public Boolean Equals(WireAmpacity other)
        {
            if (other == null) return false;

            if (this.sxWireAmpacity() == other.sxWireAmpacity()) return true;
            else
                return false;
        }

        public override Boolean Equals(Object obj)
        {
            if (obj == null) return false;

            WireAmpacity otherAsset = obj as WireAmpacity;
            if (otherAsset == null) return false;

            return this.Equals(otherAsset);
        }

        #region hashing_for_uniqueness
        // Implement own hashing fxn.
        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, keeping equal objects in the same hash
            // bucket.
            return sxWireAmpacity().GetHashCode();
        }

        public static bool operator ==(WireAmpacity info1, WireAmpacity info2)
        {
            // Casting to Object avoids calling this operator again; two nulls compare equal and
            // one null compares unequal.
            if ((Object)info1 == null || (Object)info2 == null) return Object.Equals(info1, info2);
            return info1.Equals(info2);
        }
        public static bool operator !=(WireAmpacity info1, WireAmpacity info2)
        {
            if ((Object)info1 == null || (Object)info2 == null) return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }
        #endregion
    }


    #region SizingOption
    /// <summary>
    /// A named sizing option. Equality uses sName, and every instance from GetList also carries the
    /// stored active option index.
    /// </summary>
    public class SizingOption : IEquatable<SizingOption>
    {
        public String sxSizingOption { get; set; }
        public String sName { get; set; }
        public Int32 ixSizingOptionActive { get; set; }

        public SizingOption()
        {
            sxSizingOption = "";
            sName = "";
            ixSizingOptionActive = 0;
        }

        /// <summary>
        /// Builds one entry per name in the stored sName map; a missing entity is replaced by a
        /// fresh one of the schema. The row key of each name is not kept on the object, and every
        /// entry gets the same active index.
        /// </summary>
        public static List<SizingOption> GetList(Document doc)
        {
            Schema schema = ElectricalSchemas.GetSizingOptionSchema();
            Entity entity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
            if (!entity.IsValid())
            {
                entity = new Entity(schema);
            }

            IDictionary<String, Int32> mapixSizingOption = entity.Get<IDictionary<String, Int32>>(schema.GetField("sxSizingOption"));
            IDictionary<Int32, String> mapsName = entity.Get<IDictionary<Int32, String>>(schema.GetField("sName"));
            // Read once and copied into every entry below.
            Int32 iActive = entity.Get<Int32>(schema.GetField("ixSizingOptionActive"));

            List<SizingOption> lstSizingOption = new List<SizingOption>();
            foreach (KeyValuePair<Int32, String> pair in mapsName)
            {
                SizingOption sizingoption = new SizingOption();
                sizingoption.sxSizingOption = pair.Value;
                sizingoption.sName = pair.Value;
                sizingoption.ixSizingOptionActive = iActive;
                lstSizingOption.Add(sizingoption);
            }
            return lstSizingOption;
        }

        /// <summary>
        /// Compares by sName; GetHashCode uses sxSizingOption, which GetList sets to the same name.
        /// </summary>
        public Boolean Equals(SizingOption other)
        {
            if (other == null) return false;

            if (sName == other.sName) return true;
            else
                return false;
        }

        public override Boolean Equals(Object obj)
        {
            if (obj == null) return false;

            SizingOption otherAsset = obj as SizingOption;
            if (otherAsset == null) return false;

            return this.Equals(otherAsset);
        }
        public override int GetHashCode()
        {
            return sxSizingOption.GetHashCode();
        }

        public static bool operator ==(SizingOption info1, SizingOption info2)
        {
            if ((Object)info1 == null || (Object)info2 == null) return Object.Equals(info1, info2);
            return info1.Equals(info2);
        }
        public static bool operator !=(SizingOption info1, SizingOption info2)
        {
            if ((Object)info1 == null || (Object)info2 == null) return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }
    }
    #endregion SizingOption

    #region SizingOption
    /// <summary>
    /// One standards row linking a sizing option index to an ampacity string and its category
    /// flags; the constructor uses -1 as the option index and "" as the string.
    /// </summary>
    public class SizingOptionStandard : IEquatable<SizingOptionStandard>
    {
        public int ixWireSizingOption { get; set; }
        public string sxWireAmpacity { get; set; }
        public bool bStandardBranchCircuit { get; set; }
        public bool bStandardFeeder { get; set; }
        public bool bStandardEquipment { get; set; }

        public SizingOptionStandard()
        {
            ixWireSizingOption = -1;
            sxWireAmpacity = "";
            bStandardBranchCircuit = false;
            bStandardFeeder = false;
            bStandardEquipment = false;
        }

        /// <summary>
        /// Builds one entry per key of the sxWireAmpacity map, reading the other field maps with
        /// the same key. A key missing from any of them throws KeyNotFoundException to the caller,
        /// unlike WireAmpacity.GetList, which skips such rows.
        /// </summary>
        public static List<SizingOptionStandard> GetList(Document doc)
        {
            Schema schema = ElectricalSchemas.GetSizingOptionStandardSchema();
            Entity entity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
            if (!entity.IsValid())
            {
                entity = new Entity(schema);
            }

            IDictionary<int, int> mapixWireSizingOption = entity.Get<IDictionary<int, int>>(schema.GetField("ixWireSizingOption"));
            IDictionary<int, string> mapsxWireAmpacity = entity.Get<IDictionary<int, string>>(schema.GetField("sxWireAmpacity"));
            IDictionary<int, bool> mapbStandardBranchCircuit = entity.Get<IDictionary<int, bool>>(schema.GetField("bStandardBranchCircuit"));
            IDictionary<int, bool> mapbStandardFeeder = entity.Get<IDictionary<int, bool>>(schema.GetField("bStandardFeeder"));
            IDictionary<int, bool> mapbStandardEquipment = entity.Get<IDictionary<int, bool>>(schema.GetField("bStandardEquipment"));

            List<SizingOptionStandard> lstSizingOptionStandard = new List<SizingOptionStandard>();
            foreach (KeyValuePair<int, string> pair in mapsxWireAmpacity)
            {
                SizingOptionStandard sizingoptionstandard = new SizingOptionStandard();
                sizingoptionstandard.ixWireSizingOption = mapixWireSizingOption[pair.Key];
                sizingoptionstandard.sxWireAmpacity = pair.Value;
                sizingoptionstandard.bStandardBranchCircuit = mapbStandardBranchCircuit[pair.Key];
                sizingoptionstandard.bStandardFeeder = mapbStandardFeeder[pair.Key];
                sizingoptionstandard.bStandardEquipment = mapbStandardEquipment[pair.Key];
                lstSizingOptionStandard.Add(sizingoptionstandard);
            }
            return lstSizingOptionStandard;
        }


        /// <summary>
        /// Tab-separated text of all five properties, for display or debugging output.
        /// </summary>
        public override string ToString()
        {
            return sxWireAmpacity
                + "\tWire Sizing Option:" + ixWireSizingOption.ToString()
                + "\tBranch Circuit:" + bStandardBranchCircuit.ToString()
                + "\tEquipemnt:" + bStandardEquipment.ToString()
                + "\tFeeder:" + bStandardFeeder.ToString();
        }
        public override Boolean Equals(Object obj)
        {
            if (obj == null) return false;

            SizingOptionStandard otherAsset = obj as SizingOptionStandard;
            if (otherAsset == null) return false;

            return this.Equals(otherAsset);
        }

        /// <summary>
        /// Two rows are equal when both option index and ampacity string match; a HashSet of these
        /// keeps one row per option and string.
        /// </summary>
        public Boolean Equals(SizingOptionStandard other)
        {
            if (other == null) return false;

            if (ixWireSizingOption == other.ixWireSizingOption && sxWireAmpacity == other.sxWireAmpacity) return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            // Uses only the string; this stays consistent with Equals because equal rows always
            // share the string.
            return sxWireAmpacity.GetHashCode();
        }

        public static bool operator ==(SizingOptionStandard info1, SizingOptionStandard info2)
        {
            // Casting to Object avoids recursing into this operator; null handling matches the
            // other two classes.
            if ((Object)info1 == null || (Object)info2 == null) return Object.Equals(info1, info2);
            return info1.Equals(info2);
        }
        public static bool operator !=(SizingOptionStandard info1, SizingOptionStandard info2)
        {
            if ((Object)info1 == null || (Object)info2 == null) return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }
    }


    #endregion SizingOption
}
