/*
 * Seeds a Revit document's extensible storage with default electrical sizing tables: wire size
 * groups, wire sizes, conduit size groups, conduit sizes, a wire ampacity table, sizing options
 * and the standard-size flags for each option, and then calls InitXFMRSize. Each table is built
 * the same way: an inline list of object rows is copied into parallel int-keyed dictionaries, with
 * a running counter c as the shared key, so entry c in every dictionary of one table describes the
 * same row. Each finished table is written as its own Entity on the element returned by
 * ElementInfo.GetDocumentDataStorage. Later tables refer to earlier ones by name strings rather
 * than numeric keys. The whole routine is gated on the absence of the wire-size-group entity, so
 * once that entity exists, none of the other tables or the transformer step are written by this
 * method.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    partial class WireSizeCustomization
    {
        /// <summary>
        /// Must run inside an open Revit transaction, because each SetEntity call changes the
        /// document. When the document already holds a wire-size-group entity, the method returns
        /// without writing anything. The sections run in a fixed order because later rows copy
        /// group names out of aWireSizeGroups and aConduitSizeGroups, which must already be filled.
        /// </summary>
        public static void InitProject(Document doc)
        {

            //I. Wire Sizing Groups
            //User selects wire sizing group for each size code group in Wire Sizing Options
            bool bInit = false;
            // Only the wire-size-group schema is probed. Its entity serves as the single marker
            // that the full set of defaults has already been written to this document.
            Entity oEntityTest = ElementInfo.GetDocumentDataStorage(doc).GetEntity(ElectricalSchemas.GetWireSizeGroupSchema());
            // A missing entity and an entity that reports no schema are treated the same way: both
            // mean the document still needs its defaults.
            if (oEntityTest == null || oEntityTest.Schema == null)
            {
                // Setting the flag here, rather than returning early, keeps all of the seeding
                // inside the single branch below.
                bInit = true;
            }

            // Everything below, including the transformer step, runs only in this branch. A
            // document that already has the marker keeps whatever tables it holds, because none of
            // the other schemas are checked.
            if (bInit)
            {
                // c is the row key shared by the parallel dictionaries of each table. It is reset
                // to zero at the start of each table that is built from a row list.
                int c = 0;

                //Create default wire sizing groups
                IDictionary<int, string> aWireSizeGroups = new Dictionary<int, string>();
                // The keys 0 and 1 are fixed here and reused below: every wire-size row takes its
                // group name from aWireSizeGroups[0] or aWireSizeGroups[1]. Changing a key or a
                // name here therefore changes the group string those rows carry.
                aWireSizeGroups.Add(0, "Copper THHN, THWN, THWN-2");
                aWireSizeGroups.Add(1, "Aluminum XHHW");
                
                // The group names go into sName keyed by index. sxWireSizeGroup receives the
                // string-to-int map that DMUtil.CreateIndexMap builds from that same dictionary,
                // so both fields come from one source.
                Entity oWireSizeGroupEntity = new Entity(ElectricalSchemas.GetWireSizeGroupSchema());
                oWireSizeGroupEntity.Set<IDictionary<int, string>>("sName", aWireSizeGroups);
                oWireSizeGroupEntity.Set<IDictionary<string, int>>("sxWireSizeGroup", DMUtil.CreateIndexMap(aWireSizeGroups));
                // This is the entity whose presence the check at the top looks for. It is written
                // before any other table.
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(oWireSizeGroupEntity);


                //II. Wire Sizes - wire code, wire size group, area, circular mils

                IDictionary<int, string> aWireSizes = new Dictionary<int, string>();
                // Holds the group name string for each wire-size row, for example "Aluminum XHHW"
                // for "#12 AL", rather than a numeric group key.
                IDictionary<int, string> aWireSizeGroupIndexes = new Dictionary<int, string>();
                // Receives the third column of each row (0.0133 for "#12"), which is later written
                // to the dArea field.
                IDictionary<int, double> aWireSizeCircularMills = new Dictionary<int, double>();
                // Receives the fourth column of each row (6530.0 for "#12"), which is later
                // written to the dAreaConductor field.
                IDictionary<int, double> aWireSizeAreaConductor = new Dictionary<int, double>();

                // Restarts the row key so the wire size table is keyed from 0.
                c = 0;
                // Each row is {size name, group name, dArea value, dAreaConductor value}. Rows are
                // copied in list order, so the 23 copper sizes get keys 0 to 22 and the 22
                // aluminum sizes get keys 23 to 44; for example, "#12 AL" becomes key 23. All 45
                // size names are distinct. Numeric entries must stay double literals written with
                // a decimal point, because the loop unboxes them with (double); an int literal
                // such as 6530 would throw InvalidCastException.
                List<List<object>> aWireSizesList = new List<List<object>>()
                {
                    new List<object>() { "#12", aWireSizeGroups[0], 0.0133, 6530.0 },
                    new List<object>() { "#10", aWireSizeGroups[0], 0.0211, 10380.0 },
                    new List<object>() { "#8", aWireSizeGroups[0], 0.0366, 16510.0 },
                    new List<object>() { "#6", aWireSizeGroups[0], 0.0507, 26240.0 },
                    new List<object>() { "#4", aWireSizeGroups[0], 0.0824, 41740.0 },
                    new List<object>() { "#3", aWireSizeGroups[0], 0.0973, 52620.0 },
                    new List<object>() { "#2", aWireSizeGroups[0], 0.1158, 66360.0 },
                    new List<object>() { "#1", aWireSizeGroups[0], 0.1562, 83690.0 },
                    new List<object>() { "1/0", aWireSizeGroups[0], 0.1855, 105600.0 },
                    new List<object>() { "2/0", aWireSizeGroups[0], 0.2223, 133100.0 },
                    new List<object>() { "3/0", aWireSizeGroups[0], 0.2679, 167800.0 },
                    new List<object>() { "4/0", aWireSizeGroups[0], 0.3237, 211600.0 },
                    new List<object>() { "250kcmil", aWireSizeGroups[0], 0.397, 250000.0 },
                    new List<object>() { "300kcmil", aWireSizeGroups[0], 0.4608, 300000.0 },
                    new List<object>() { "350kcmil", aWireSizeGroups[0], 0.5242, 350000.0 },
                    new List<object>() { "400kcmil", aWireSizeGroups[0], 0.5863, 400000.0 },
                    new List<object>() { "500kcmil", aWireSizeGroups[0], 0.7073, 500000.0 },
                    new List<object>() { "600kcmil", aWireSizeGroups[0], 0.8676, 600000.0 },
                    new List<object>() { "700kcmil", aWireSizeGroups[0], 0.9887, 700000.0 },
                    new List<object>() { "750kcmil", aWireSizeGroups[0], 1.0496, 750000.0 },
                    new List<object>() { "800kcmil", aWireSizeGroups[0], 1.1085, 800000.0 },
                    new List<object>() { "900kcmil", aWireSizeGroups[0], 1.2311, 900000.0 },
                    new List<object>() { "1000kcmil", aWireSizeGroups[0], 1.3478, 1000000.0},

                    new List<object>() { "#12 AL", aWireSizeGroups[1], 0.0181, 6530.0 },
                    new List<object>() { "#10 AL", aWireSizeGroups[1], 0.0243, 10380.0 },
                    new List<object>() { "#8 AL", aWireSizeGroups[1], 0.0394, 16510.0 },
                    new List<object>() { "#6 AL", aWireSizeGroups[1], 0.0530, 26240.0 },
                    new List<object>() { "#4 AL", aWireSizeGroups[1], 0.0730, 41740.0 },
                    new List<object>() { "#3 AL", aWireSizeGroups[1], 0.0870, 52620.0 },
                    new List<object>() { "#2 AL", aWireSizeGroups[1], 0.1017, 66360.0 },
                    new List<object>() { "#1 AL", aWireSizeGroups[1], 0.1352, 83690.0 },
                    new List<object>() { "1/0 AL", aWireSizeGroups[1], 0.1590, 105600.0 },
                    new List<object>() { "2/0 AL", aWireSizeGroups[1], 0.1885, 133100.0 },
                    new List<object>() { "3/0 AL", aWireSizeGroups[1], 0.2290, 167800.0 },
                    new List<object>() { "4/0 AL", aWireSizeGroups[1], 0.2733, 211600.0 },
                    new List<object>() { "250kcmil AL", aWireSizeGroups[1], 0.3421, 250000.0 },
                    new List<object>() { "300kcmil AL", aWireSizeGroups[1], 0.4015, 300000.0 },
                    new List<object>() { "350kcmil AL", aWireSizeGroups[1], 0.4536, 350000.0 },
                    new List<object>() { "400kcmil AL", aWireSizeGroups[1], 0.5026, 400000.0 },
                    new List<object>() { "500kcmil AL", aWireSizeGroups[1], 0.6082, 500000.0 },
                    new List<object>() { "600kcmil AL", aWireSizeGroups[1], 0.7542, 600000.0 },
                    new List<object>() { "700kcmil AL", aWireSizeGroups[1], 0.8659, 700000.0 },
                    new List<object>() { "750kcmil AL", aWireSizeGroups[1], 0.9331, 750000.0 },
                    new List<object>() { "900kcmil AL", aWireSizeGroups[1], 1.0733, 900000.0 },
                    new List<object>() { "1000kcmil AL", aWireSizeGroups[1], 1.1882, 1000000.0 }
                };


                // Copies each row into the four parallel dictionaries under the same key, then
                // advances the key.
                foreach (List<object> lis in aWireSizesList)
                {
                    // The key is the row's position in aWireSizesList, so the sName field of the
                    // wire size table lists the sizes in exactly this order.
                    aWireSizes.Add(c, lis[0].ToString());
                    // ToString on a string column returns the group name unchanged. Nothing here
                    // checks that the name is one of the groups written above.
                    aWireSizeGroupIndexes.Add(c, lis[1].ToString());
                    // Third column, for example 0.0181 for "#12 AL".
                    aWireSizeCircularMills.Add(c, (double)lis[2]);
                    // Fourth column, for example 6530.0 for "#12 AL". This is the same value as
                    // "#12", because copper and aluminum rows of a given size share this column.
                    aWireSizeAreaConductor.Add(c, (double)lis[3]);
                    // Incrementing after every row keeps the keys dense, running from 0 to 44.
                    c += 1;
                }
                
                // The wire size entity is built from the dictionaries just filled and written in
                // one SetEntity call.
                Entity oWireSizeEntity = new Entity(ElectricalSchemas.GetWireSizeSchema());
                oWireSizeEntity.Set<IDictionary<int, string>>("sName", aWireSizes);
                // Maps each size name back to its key. It is derived from the same dictionary as
                // sName, so the two stay consistent.
                oWireSizeEntity.Set<IDictionary<string, int>>("sxWireSize", DMUtil.CreateIndexMap(aWireSizes));
                // Stores a group name per size key. Key 0 ("#12") maps to "Copper THHN, THWN,
                // THWN-2", which links the wire size table to the group table by text.
                oWireSizeEntity.Set<IDictionary<int, string>>("sxWireSizeGroup", aWireSizeGroupIndexes);
                // The dArea field is written with UnitTypeId.SquareInches, so the third-column
                // values are supplied in square inches.
                oWireSizeEntity.Set<IDictionary<int, double>>("dArea", aWireSizeCircularMills, UnitTypeId.SquareInches);
                // The fourth-column values, ranging from 6530.0 to 1000000.0, are written under
                // UnitTypeId.Custom rather than a physical unit.
                oWireSizeEntity.Set<IDictionary<int, double>>("dAreaConductor", aWireSizeAreaConductor, UnitTypeId.Custom);
                // Stores the wire size table before the conduit tables are built.
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(oWireSizeEntity);

                //III. Conduit Sizing Groups

                //User selects conduit sizing group for each size code group in Sizing Options
                IDictionary<int, string> aConduitSizeGroups = new Dictionary<int, string>();
                // Key 0 is the group used by the first block of conduit rows and by every row of
                // the wire ampacity table.
                aConduitSizeGroups.Add(0, "EMT <= 2\", PVC >= 2-1/2\"");
                // No conduit row in the list below uses key 1, so this group has no sizes in the
                // default data.
                aConduitSizeGroups.Add(1, "None");
                // Key 2 is the group of the EMT block of conduit rows.
                aConduitSizeGroups.Add(2, "EMT");
                // Key 3 is the group of the PVC block of conduit rows.
                aConduitSizeGroups.Add(3, "PVC");

                // Same pattern as the wire size groups: names keyed by index, plus a reverse map
                // built from the same dictionary.
                Entity oConduitSizeGroupEntity = new Entity(ElectricalSchemas.GetConduitSizeGroupSchema());
                oConduitSizeGroupEntity.Set<IDictionary<int, string>>("sName", aConduitSizeGroups);
                oConduitSizeGroupEntity.Set<IDictionary<string, int>>("sxConduitSizeGroup", DMUtil.CreateIndexMap(aConduitSizeGroups));
                // Stores the conduit size groups before the conduit sizes, which copy their names.
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(oConduitSizeGroupEntity);

                //IV. Conduit Sizes- size code, conduit group, area, estimated revit trade size, standard size flag

                //get any custom wire rule conduit size rules created
                ConduitGroupsAndSizes oConduitGroupsAndSizes = new ConduitGroupsAndSizes(doc, true);

                // The keys of these dictionaries are conduit row positions: 0 to 11 for group 0,
                // 12 to 21 for EMT, and 22 to 33 for PVC.
                IDictionary<int, string> aWireRuleGroups = new Dictionary<int, string>();
                // Holds the conduit group name for each row, linking sizes to groups by text in
                // the same way as the wire size table.
                IDictionary<int, string> aConduitWireRuleGroup = new Dictionary<int, string>();
                // Receives the third column of each conduit row, the area that is written as
                // dArea.
                IDictionary<int, double> aTradeSizesFromAreas = new Dictionary<int, double>();
                // Every default conduit row carries true in its fourth column, so this dictionary
                // holds only true values.
                IDictionary<int, bool> aIsStandard = new Dictionary<int, bool>();
                // Holds the trade size estimated for each row, adjusted so that no two rows of the
                // same group share a value.
                IDictionary<int, double> aEstRevitTradeSize = new Dictionary<int, double>();

                // Restarts the row key so the conduit size table is keyed from 0.
                c = 0;

                // sPrevGroup and aTradeSizes track the group currently being filled and the
                // estimates already used in it. This works only because the list keeps each
                // group's rows contiguous.
                string sPrevGroup = "";
                // Holds the estimates already taken within the current group. It is cleared
                // whenever a new group starts.
                List<double> aTradeSizes = new List<double>();

                // Each row is {size name, group name, area in square inches, standard flag}. Group
                // 0 reuses the EMT areas from 1/2" through 1-1/2" and the PVC areas from 2" up,
                // yet each group gets its own estimates because the used-estimate list is cleared
                // between groups. As with the wire sizes, areas must be double literals and flags
                // must be bools, or the unboxing casts in the loop throw.
                List<List<object>> aConduitSizesList = new List<List<object>>()
                {
                    new List<object>() { "1/2\"C", aConduitSizeGroups[0], 0.304, true },
                    new List<object>() { "3/4\"C", aConduitSizeGroups[0], 0.533, true },
                    new List<object>() { "1\"C", aConduitSizeGroups[0], 0.864, true },
                    new List<object>() { "1-1/4\"C", aConduitSizeGroups[0], 1.496, true },
                    new List<object>() { "1-1/2\"C", aConduitSizeGroups[0], 2.036, true },
                    new List<object>() { "2\"C", aConduitSizeGroups[0], 3.291, true },
                    new List<object>() { "2-1/2\"C", aConduitSizeGroups[0], 4.695, true },
                    new List<object>() { "3\"C", aConduitSizeGroups[0], 7.268, true },
                    new List<object>() { "3-1/2\"C", aConduitSizeGroups[0], 9.737, true },
                    new List<object>() { "4\"C", aConduitSizeGroups[0], 12.554, true },
                    new List<object>() { "5\"C", aConduitSizeGroups[0], 19.761, true },
                    new List<object>() { "6\"C", aConduitSizeGroups[0], 28.567, true },

                    new List<object>() { "1/2\"EMT", aConduitSizeGroups[2], 0.304, true },
                    new List<object>() { "3/4\"EMT", aConduitSizeGroups[2], 0.533, true },
                    new List<object>() { "1\"EMT", aConduitSizeGroups[2], 0.864, true },
                    new List<object>() { "1-1/4\"EMT", aConduitSizeGroups[2], 1.496, true },
                    new List<object>() { "1-1/2\"EMT", aConduitSizeGroups[2], 2.036, true },
                    new List<object>() { "2\"EMT", aConduitSizeGroups[2], 3.356, true },
                    new List<object>() { "2-1/2\"EMT", aConduitSizeGroups[2], 5.858, true },
                    new List<object>() { "3\"EMT", aConduitSizeGroups[2], 8.846, true },
                    new List<object>() { "3-1/2\"EMT", aConduitSizeGroups[2], 11.545, true },
                    new List<object>() { "4\"EMT", aConduitSizeGroups[2], 14.753, true },

                    new List<object>() { "1/2\"PVC", aConduitSizeGroups[3], 0.285, true },
                    new List<object>() { "3/4\"PVC", aConduitSizeGroups[3], 0.508, true },
                    new List<object>() { "1\"PVC", aConduitSizeGroups[3], 0.832, true },
                    new List<object>() { "1-1/4\"PVC", aConduitSizeGroups[3], 1.453, true },
                    new List<object>() { "1-1/2\"PVC", aConduitSizeGroups[3], 1.986, true },
                    new List<object>() { "2\"PVC", aConduitSizeGroups[3], 3.291, true },
                    new List<object>() { "2-1/2\"PVC", aConduitSizeGroups[3], 4.695, true },
                    new List<object>() { "3\"PVC", aConduitSizeGroups[3], 7.268, true },
                    new List<object>() { "3-1/2\"PVC", aConduitSizeGroups[3], 9.737, true },
                    new List<object>() { "4\"PVC", aConduitSizeGroups[3], 12.554, true },
                    new List<object>() { "5\"PVC", aConduitSizeGroups[3], 19.761, true },
                    new List<object>() { "6\"PVC", aConduitSizeGroups[3], 28.567, true }
                };

                // For each row, the loop detects a group change, stores the row's columns,
                // estimates a trade size, and steps the estimate past any value already used in
                // the same group.
                foreach (List<object> lis in aConduitSizesList)
                {
                    // A new group name starts a fresh set of used estimates. If a group's rows
                    // were split by another group's rows, the second run would start empty and
                    // could reuse an estimate from the first run.
                    if (!sPrevGroup.Equals(lis[1].ToString()))
                    {
                        // Remembers the group now being filled, so the following rows of that
                        // group skip the reset.
                        sPrevGroup = lis[1].ToString();
                        // Clears the previous group's estimates, so values are only kept unique
                        // within a group, not across groups.
                        aTradeSizes.Clear();
                    }

                    // Holds the size name of each conduit row. It becomes sName and the source of
                    // the sxConduitSize map.
                    aWireRuleGroups.Add(c, lis[0].ToString());
                    aConduitWireRuleGroup.Add(c, lis[1].ToString());
                    aTradeSizesFromAreas.Add(c, (double)lis[2]);
                    // Unboxes the standard flag, which must be a real bool in the row.
                    aIsStandard.Add(c, (bool)lis[3]);

                    // ConduitSize.EstimateTradeSize receives both the size name and the area. Its
                    // result is then checked only against the estimates already taken in the
                    // current group.
                    double dEstRevitTradeSize = ConduitSize.EstimateTradeSize(lis[0].ToString(), (double)lis[2]);
                    // Steps the estimate by 0.1 until it is unused in the current group. For
                    // example, if two rows of one group both estimate 1.0, the second is stored as
                    // 1.0 + 0.1, and a third would become 1.0 + 0.1 + 0.1. Contains uses exact
                    // double equality, so values that differ only by rounding count as distinct.
                    while (aTradeSizes.Contains(dEstRevitTradeSize))
                    {
                        dEstRevitTradeSize += 0.1;
                    }
                    // The adjusted value, not the raw estimate, is stored for the row.
                    aEstRevitTradeSize.Add(c, dEstRevitTradeSize);

                    // Recording the adjusted value here makes later rows in the same group step
                    // past it.
                    aTradeSizes.Add(dEstRevitTradeSize);
         
                    // Advances the key so the three blocks occupy consecutive ranges from 0 to 33.
                    c += 1;
                }

                // The conduit size entity is assembled from the six dictionaries filled above.
                Entity oConduitSizeEntity = new Entity(ElectricalSchemas.GetConduitSizeSchema());
                oConduitSizeEntity.Set<IDictionary<int, string>>("sName", aWireRuleGroups);
                oConduitSizeEntity.Set<IDictionary<string, int>>("sxConduitSize", DMUtil.CreateIndexMap(aWireRuleGroups));
                // Stores the group name for each conduit row, for example "EMT" for key 12.
                oConduitSizeEntity.Set<IDictionary<int, string>>("sxConduitSizeGroup", aConduitWireRuleGroup);
                // Areas are written with UnitTypeId.SquareInches, matching the square-inch values
                // in the rows.
                oConduitSizeEntity.Set<IDictionary<int, double>>("dArea", aTradeSizesFromAreas, UnitTypeId.SquareInches);
                // The adjusted, unique-per-group estimates go to dRevitTradeSize under
                // UnitTypeId.Custom.
                oConduitSizeEntity.Set<IDictionary<int, double>>("dRevitTradeSize", aEstRevitTradeSize, UnitTypeId.Custom);
                // The per-row standard flags, all true in the default data.
                oConduitSizeEntity.Set<IDictionary<int, bool>>("bStandard", aIsStandard);
                // Stores the conduit size table before the ampacity table is built.
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(oConduitSizeEntity);

                // Maps a key built from each ampacity row's first and tenth columns to the row
                // position. Dictionary.Add throws ArgumentException if two rows produce the same
                // key.
                IDictionary<string, int> sxWireRule = new Dictionary<string, int>();

                // Each of the following dictionaries receives one column of aWireRuleList under
                // the row position. The Set calls further down show the schema field that each one
                // ends up in.
                IDictionary<int, int> iWireRuleGroup = new Dictionary<int, int>();
                IDictionary<int, int> iWireSizeGroup = new Dictionary<int, int>();
                IDictionary<int, int> iConduitSizeGroup = new Dictionary<int, int>();
                IDictionary<int, int> iConduitSize = new Dictionary<int, int>();
                // Receives the eleventh column, which is written as dX.
                IDictionary<int, double> dConduitSizeArea = new Dictionary<int, double>();
                // Receives the twelfth column, which is written as dR.
                IDictionary<int, double> dEstRevitTradeSizesFromArea = new Dictionary<int, double>();

                IDictionary<int, string> sWireRuleGroup = new Dictionary<int, string>();
                IDictionary<int, string> sWireSize = new Dictionary<int, string>();
                IDictionary<int, string> sConduitSizeGroup = new Dictionary<int, string>();
                // Receives the eighth column, the run count that is written as iParallelRuns.
                IDictionary<int, int> iParallelRuns = new Dictionary<int, int>();
                IDictionary<int, string> sConduitSize = new Dictionary<int, string>();
                // Receives the tenth column: "AL" on aluminum rows, and the copper rows' own
                // description string otherwise.
                IDictionary<int, string> sDescription = new Dictionary<int, string>();

                // Restarts the row key so the 74 ampacity rows take keys 0 to 73.
                c = 0;

                // Each row is {iAmpacity, iWireAmpacity, iTempRating, iSortOrder, sxWireSize,
                // sxWireSizeSvcGround, sxWireSizeEquGround, iParallelRuns, sxConduitSizeGroup,
                // sDescription, dX, dR}, named by the fields the values are finally written to.
                // The rows cover 37 ampacities in ascending order, with a copper row followed by
                // an aluminum row for each. In every row, iWireAmpacity times iParallelRuns is at
                // least iAmpacity; for example, the 450 A copper row uses 4/0 at 230 with 2 runs,
                // which gives 460.
                List<List<object>> aWireRuleList = new List<List<object>>()
                {
                    new List<object>() { 15, 20, 60, (int)0, "#12", "#8", "#12", (int)1, aConduitSizeGroups[0], "", 0.054, 2.0 },
                    new List<object>() { 15, 15, 60, (int)1, "#12 AL", "#8", "#12", (int)1, aConduitSizeGroups[0], "AL", 0.054, 3.2 },
                    new List<object>() { 20, 20, 60, (int)0, "#12", "#8", "#12", (int)1, aConduitSizeGroups[0], "", 0.054, 2.0 },
                    new List<object>() { 20, 25, 60, (int)1, "#10 AL", "#8", "#12", (int)1, aConduitSizeGroups[0], "AL", 0.05, 2.0 },
                    new List<object>() { 25, 30, 60, (int)0, "#10", "#8", "#10", (int)1, aConduitSizeGroups[0], "", 0.05, 1.2 },
                    new List<object>() { 25, 25, 60, (int)1, "#10 AL", "#8", "#10", (int)1, aConduitSizeGroups[0], "AL", 0.05, 2.0 },
                    new List<object>() { 30, 30, 60, (int)0, "#10", "#8", "#10", (int)1, aConduitSizeGroups[0], "", 0.05, 1.2 },
                    new List<object>() { 30, 35, 60, (int)1, "#8 AL", "#8", "#10", (int)1, aConduitSizeGroups[0], "AL", 0.052, 1.3 },
                    new List<object>() { 35, 40, 60, (int)0, "#8", "#8", "#10", (int)1, aConduitSizeGroups[0], "", 0.052, 0.78 },
                    new List<object>() { 35, 40, 60, (int)1, "#6 AL", "#8", "#10", (int)1, aConduitSizeGroups[0], "AL", 0.051, 0.81 },
                    new List<object>() { 40, 40, 60, (int)0, "#8", "#8", "#10", (int)1, aConduitSizeGroups[0], "", 0.052, 0.78 },
                    new List<object>() { 40, 40, 60, (int)1, "#6 AL", "#8", "#10", (int)1, aConduitSizeGroups[0], "AL", 0.051, 0.81 },
                    new List<object>() { 45, 55, 60, (int)0, "#6", "#8", "#10", (int)1, aConduitSizeGroups[0], "", 0.051, 0.49 },
                    new List<object>() { 45, 55, 60, (int)1, "#4 AL", "#8", "#10", (int)1, aConduitSizeGroups[0], "AL", 0.048, 0.51 },
                    new List<object>() { 50, 55, 60, (int)0, "#6", "#8", "#10", (int)1, aConduitSizeGroups[0], "", 0.051, 0.49 },
                    new List<object>() { 50, 55, 60, (int)1, "#4 AL", "#8", "#10", (int)1, aConduitSizeGroups[0], "AL", 0.048, 0.51 },
                    new List<object>() { 60, 70, 60, (int)0, "#4", "#8", "#10", (int)1, aConduitSizeGroups[0], "", 0.048, 0.31 },
                    new List<object>() { 60, 75, 60, (int)1, "#2 AL", "#8", "#10", (int)1, aConduitSizeGroups[0], "AL", 0.045, 0.32 },
                    new List<object>() { 70, 70, 60, (int)0, "#4", "#8", "#8", (int)1, aConduitSizeGroups[0], "", 0.048, 0.31 },
                    new List<object>() { 70, 75, 60, (int)1, "#2 AL", "#8", "#8", (int)1, aConduitSizeGroups[0], "AL", 0.045, 0.32 },
                    new List<object>() { 80, 95, 60, (int)0, "#2", "#8", "#8", (int)1, aConduitSizeGroups[0], "", 0.045, 0.19 },
                    new List<object>() { 80, 85, 60, (int)1, "#1 AL", "#8", "#8", (int)1, aConduitSizeGroups[0], "AL", 0.046, 0.25 },
                    new List<object>() { 90, 95, 60, (int)0, "#2", "#8", "#8", (int)1, aConduitSizeGroups[0], "", 0.045, 0.19 },

                    //75C,  1/0 and above
                    new List<object>() { 90, 120, 75, (int)1, "1/0 AL", "#8", "#8", (int)1, aConduitSizeGroups[0], "AL", 0.044, 0.2 },
                    
                    //60C, < 1/0
                    new List<object>() { 100, 110, 60, (int)0, "#1", "#6", "#8", (int)1, aConduitSizeGroups[0], "", 0.046, 0.15 },

                    //75C, 1/0 and above
                    new List<object>() { 100, 120, 75, (int)1, "1/0 AL", "#8", "#8", (int)1, aConduitSizeGroups[0], "AL", 0.044, 0.2},

                    //60C, < 1/0 
                    new List<object>() { 110, 110, 60, (int)0, "#1", "#6", "#6", (int)1, aConduitSizeGroups[0], "", 0.046, 0.15 },
                        
                    //75C, 1/0 and above
                    new List<object>() { 110, 120, 75, (int)1, "1/0 AL", "#6", "#6", (int)1, aConduitSizeGroups[0], "AL", 0.044, 0.2 },
                    
                    new List<object>() { 125, 150, 75, (int)0, "1/0", "#6", "#6", (int)1, aConduitSizeGroups[0], "", 0.044, 0.12 },

                    //75C, 1/0 and above
                    new List<object>() { 125, 135, 75, (int)1, "2/0 AL", "#6", "#6", (int)1, aConduitSizeGroups[0], "AL", 0.043, 0.16 },

                    new List<object>() { 150, 150, 75, (int)0, "1/0", "#6", "#6", (int)1, aConduitSizeGroups[0], "", 0.044, 0.12 },

                    //75C, 1/0 and above
                    new List<object>() { 150, 155, 75, (int)1, "3/0 AL", "#6", "#6", (int)1, aConduitSizeGroups[0], "AL", 0.042, 0.13 },
                    
                    new List<object>() { 175, 175, 75, (int)0, "2/0", "#4", "#6", (int)1, aConduitSizeGroups[0], "", 0.043, 0.1 },

                    //75C, 1/0 and above
                    new List<object>() { 175, 180, 75, (int)1, "4/0 AL", "#4", "#6", (int)1, aConduitSizeGroups[0], "AL", 0.041, 0.1 },

                    new List<object>() { 200, 200, 75, (int)0, "3/0", "#4", "#6", (int)1, aConduitSizeGroups[0], "", 0.042, 0.077 },

                    //75C, 3/0 and above
                    new List<object>() { 200, 205, 75, (int)1, "250kcmil AL", "#4", "#6", (int)1, aConduitSizeGroups[0], "AL", 0.041, 0.085 },

                    new List<object>() { 225, 230, 75, (int)0, "4/0", "#2", "#4", (int)1, aConduitSizeGroups[0], "", 0.041, 0.062 },

                    //75C, 4/0 and above
                    new List<object>() { 225, 230, 75, (int)1, "300kcmil AL", "#2", "#4", (int)1, aConduitSizeGroups[0], "AL", 0.041, 0.071 },

                    new List<object>() { 250, 255, 75, (int)0, "250kcmil", "#2", "#4", (int)1, aConduitSizeGroups[0], "", 0.041, 0.052 },

                    //75C, 250kcmil and above
                    new List<object>() { 250, 250, 75, (int)1, "350kcmil AL", "#2", "#4", (int)1, aConduitSizeGroups[0], "AL", 0.040, 0.061 },

                    new List<object>() { 300, 310, 75, (int)0, "350kcmil", "#2", "#4", (int)1, aConduitSizeGroups[0], "", 0.040, 0.038 },
                    
                    //75C, 350kcmil and above
                    new List<object>() { 300, 310, 75, (int)1, "500kcmil AL", "#2", "#4", (int)1, aConduitSizeGroups[0], "AL", 0.039, 0.043 },

                    new List<object>() { 350, 380, 75, (int)0, "500kcmil", "1/0", "#2", (int)1, aConduitSizeGroups[0], "", 0.039, 0.027 },

                    new List<object>() { 350, 180, 75, (int)1, "4/0 AL", "#4", "#2", (int)2, aConduitSizeGroups[0], "AL", 0.041, 0.1 },

                    new List<object>() { 400, 420, 75, (int)0, "600kcmil", "1/0", "#2", (int)1, aConduitSizeGroups[0], "", 0.039, 0.023 },

                    new List<object>() { 400, 205, 75, (int)1, "250kcmil AL", "#4", "#2", (int)2, aConduitSizeGroups[0], "AL", 0.041, 0.085 },

                    new List<object>() { 450, 230, 75, (int)0, "4/0", "#2", "#2", (int)2, aConduitSizeGroups[0], "", 0.041, 0.062 },
                    
                    new List<object>() { 450, 230, 75, (int)1, "300kcmil AL", "#2", "#2", (int)2, aConduitSizeGroups[0], "AL", 0.041, 0.071 },

                    new List<object>() { 500, 255, 75, (int)0, "250kcmil", "#2", "#2", (int)2, aConduitSizeGroups[0], "", 0.041, 0.052 },

                    new List<object>() { 500, 250, 75, (int)1, "350kcmil AL", "#2", "#2", (int)2, aConduitSizeGroups[0], "AL", 0.040, 0.061 },

                    new List<object>() { 600, 310, 75, (int)0, "350kcmil", "#2", "#1", (int)2, aConduitSizeGroups[0], "", 0.040, 0.038 },

                    new List<object>() { 600, 310, 75, (int)1, "500kcmil AL", "#2", "#1", (int)2, aConduitSizeGroups[0], "AL", 0.039, 0.043 },

                    new List<object>() { 700, 380, 75, (int)0, "500kcmil", "1/0", "1/0", (int)2, aConduitSizeGroups[0], "", 0.039, 0.027 },

                    new List<object>() { 700, 250, 75, (int)1, "350kcmil AL", "#2", "1/0", (int)3, aConduitSizeGroups[0], "AL", 0.040, 0.061 },

                    new List<object>() { 800, 285, 75, (int)0, "300kcmil", "#2", "1/0", (int)3, aConduitSizeGroups[0], "", 0.041, 0.044 },

                    new List<object>() { 800, 270, 75, (int)1, "400kcmil AL", "#2", "1/0", (int)3, aConduitSizeGroups[0], "AL", 0.040, 0.054 },

                    new List<object>() { 1000, 335, 75, (int)0, "400kcmil", "1/0", "2/0", (int)3, aConduitSizeGroups[0], "", 0.040, 0.033 },

                    new List<object>() { 1000, 250, 75, (int)1, "350kcmil AL", "#2", "2/0", (int)4, aConduitSizeGroups[0], "AL", 0.040, 0.061 },

                    new List<object>() { 1200, 420, 75, (int)0, "600kcmil", "1/0", "3/0", (int)3, aConduitSizeGroups[0], "", 0.039, 0.023 },

                    new List<object>() { 1200, 310, 75, (int)1, "500kcmil AL", "#2", "3/0", (int)4, aConduitSizeGroups[0], "AL", 0.039, 0.043 },

                    new List<object>() { 1600, 420, 75, (int)0, "600kcmil", "1/0", "4/0", (int)4, aConduitSizeGroups[0], "", 0.039, 0.023 },

                    new List<object>() { 1600, 340, 75, (int)1, "600kcmil AL", "1/0", "4/0", (int)5, aConduitSizeGroups[0], "AL", 0.039, 0.036 },

                    new List<object>() { 2000, 420, 75, (int)0, "600kcmil", "1/0", "250kcmil", (int)5, aConduitSizeGroups[0], "", 0.039, 0.023 },

                    new List<object>() { 2000, 340, 75, (int)1, "600kcmil AL", "1/0", "250kcmil", (int)6, aConduitSizeGroups[0], "AL", 0.039, 0.036 },

                    new List<object>() { 2500, 420, 75, (int)0, "600kcmil", "1/0", "350kcmil", (int)6, aConduitSizeGroups[0], "", 0.039, 0.023 },

                    new List<object>() { 2500, 340, 75, (int)1, "600kcmil AL", "1/0", "350kcmil", (int)8, aConduitSizeGroups[0], "AL", 0.039, 0.036 },

                    new List<object>() { 3000, 380, 75, (int)0, "500kcmil", "1/0", "400kcmil", (int)8, aConduitSizeGroups[0], "", 0.039, 0.027 },

                    new List<object>() { 3000, 310, 75, (int)1, "500kcmil AL", "#2", "400kcmil", (int)10, aConduitSizeGroups[0], "AL", 0.039, 0.043 },

                    new List<object>() { 4000, 420, 75, (int)0, "600kcmil", "1/0", "500kcmil", (int)10, aConduitSizeGroups[0], "", 0.039, 0.023 },

                    new List<object>() { 4000, 340, 75, (int)1, "600kcmil AL", "1/0", "500kcmil", (int)12, aConduitSizeGroups[0], "AL", 0.039, 0.036 },

                    new List<object>() { 5000, 420, 75, (int)0, "600kcmil", "1/0", "500kcmil", (int)12, aConduitSizeGroups[0], "", 0.039, 0.023 },

                    new List<object>() { 5000, 340, 75, (int)1, "600kcmil AL", "1/0", "500kcmil", (int)15, aConduitSizeGroups[0], "AL", 0.039, 0.036 },

                    new List<object>() { 6000, 420, 75, (int)0, "600kcmil", "1/0", "500kcmil", (int)15, aConduitSizeGroups[0], "", 0.039, 0.023 },

                    new List<object>() { 6000, 340, 75, (int)1, "600kcmil AL", "1/0", "500kcmil", (int)18, aConduitSizeGroups[0], "AL", 0.039, 0.036 }
                };
                // For each row, the loop adds the combined key, then copies the twelve columns
                // into the parallel dictionaries under the same position.
                foreach (List<Object> lis in aWireRuleList)
                {
                    // Each (ampacity, description) pair appears exactly once in the list, so the
                    // 74 rows yield 74 distinct keys as long as WireAmpacity.sxWireAmpacity keeps
                    // those pairs apart.
                    sxWireRule.Add(WireAmpacity.sxWireAmpacity((int)lis[0], lis[9].ToString()), c);

                    // The first column is the ampacity the row is listed under, for example 15 for
                    // the first two rows.
                    iWireRuleGroup.Add(c, (int)lis[0]);
                    // The second column is the ampacity of the conductor chosen for that row, for
                    // example 20 for "#12" in the 15 A copper row.
                    iWireSizeGroup.Add(c, (int)lis[1]);
                    // The third column is 60 or 75 and is stored as iTempRating.
                    iConduitSizeGroup.Add(c, (int)lis[2]);
                    // The fourth column is 0 on every copper row and 1 on every aluminum row, and
                    // is stored as iSortOrder.
                    iConduitSize.Add(c, (int)lis[3]);

                    // The fifth column is the conductor size name. Every size name in this column
                    // and the next two appears in aWireSizesList, so the names resolve against the
                    // wire size table by text.
                    sWireRuleGroup.Add(c, lis[4].ToString());
                    sWireSize.Add(c, lis[5].ToString());
                    sConduitSizeGroup.Add(c, lis[6].ToString());
                    // The eighth column is 1 for every row up to 300 A and for the 350 A and 400 A
                    // copper rows. The remaining rows use between 2 and 18 runs.
                    iParallelRuns.Add(c, (int)lis[7]);
                    // The ninth column is the group-0 conduit group name in every row.
                    sConduitSize.Add(c, lis[8].ToString());
                    sDescription.Add(c, lis[9].ToString());

                    // All dX and dR values are written with a decimal point, so the (double)
                    // unboxing succeeds for every row.
                    dConduitSizeArea.Add(c, (double)lis[10]);
                    dEstRevitTradeSizesFromArea.Add(c, (double)lis[11]); 

                    // Advances the row key, so keys run from 0 to 73.
                    c += 1;
                }

                oConduitSizeEntity.Set<IDictionary<string, int>>("sxConduitSize", DMUtil.CreateIndexMap(aWireRuleGroups));

                //V. Wire Ampacity Rating
                Entity oWireAmpacityEntity = new Entity(ElectricalSchemas.GetWireAmpacitySchema());
                // The combined ampacity/description keys, each pointing at its row position.
                oWireAmpacityEntity.Set<IDictionary<string, int>>("sxWireAmpacity", sxWireRule);
                oWireAmpacityEntity.Set<IDictionary<int, int>>("iAmpacity", iWireRuleGroup);
                oWireAmpacityEntity.Set<IDictionary<int, int>>("iWireAmpacity", iWireSizeGroup);
                // The third column, holding the 60 or 75 value of each row.
                oWireAmpacityEntity.Set<IDictionary<int, int>>("iTempRating", iConduitSizeGroup);
                oWireAmpacityEntity.Set<IDictionary<int, int>>("iSortOrder", iConduitSize);
                // The conductor size name per row, for example "#12 AL" for key 1.
                oWireAmpacityEntity.Set<IDictionary<int, string>>("sxWireSize", sWireRuleGroup);
                // The fifth-column values (the sixth field of each row) go to sxWireSizeSvcGround.
                oWireAmpacityEntity.Set<IDictionary<int, string>>("sxWireSizeSvcGround", sWireSize);
                // The sixth-column values (the seventh field of each row) go to
                // sxWireSizeEquGround.
                oWireAmpacityEntity.Set<IDictionary<int, string>>("sxWireSizeEquGround", sConduitSizeGroup);
                oWireAmpacityEntity.Set<IDictionary<int, int>>("iParallelRuns", iParallelRuns);
                // Every value written here is the group-0 conduit group name.
                oWireAmpacityEntity.Set<IDictionary<int, string>>("sxConduitSizeGroup", sConduitSize);
                oWireAmpacityEntity.Set<IDictionary<int, string>>("sDescription", sDescription);
                // dX and dR are both written under UnitTypeId.Custom.
                oWireAmpacityEntity.Set<IDictionary<int, double>>("dX", dConduitSizeArea, UnitTypeId.Custom);
                oWireAmpacityEntity.Set<IDictionary<int, double>>("dR", dEstRevitTradeSizesFromArea, UnitTypeId.Custom);
                // Stores the ampacity table before the sizing options, whose labels use the same
                // 37 ampacities.
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(oWireAmpacityEntity);

                //VI. Sizing Options
                //Create Schema Entity for sizing options for conductors
                Schema oSizingOptionSchema = ElectricalSchemas.GetSizingOptionSchema();

                // The keys 0, 1 and 2 are the values written into ixWireSizingOption for the three
                // blocks of standard flags built below.
                IDictionary<int, string> aSizingOptions = new Dictionary<int, string>();
                aSizingOptions.Add(0, "Copper, 60C #12 through #1, 75C 1/0 and above");
                aSizingOptions.Add(1, "Aluminum, 60C #12 through #1, 75C 1/0 and above");
                aSizingOptions.Add(2, "Copper & Aluminum, Copper 60C #12 through #1, Aluminum 75C 1/0 and above");

                Entity oSizingOptionEntity = new Entity(ElectricalSchemas.GetSizingOptionSchema());
                oSizingOptionEntity.Set<IDictionary<int, string>>("sName", aSizingOptions);
                // The reverse name-to-key map is built from the same dictionary as sName.
                oSizingOptionEntity.Set<IDictionary<string, int>>("sxSizingOption", DMUtil.CreateIndexMap(aSizingOptions));
                // Option 0 starts as the active option.
                oSizingOptionEntity.Set("ixSizingOptionActive", 0);
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(oSizingOptionEntity);

                //Sizing Options - Wire and Conduit Standard Size Flags Arrays

                IDictionary<int, int> aIndexSizingOption = new Dictionary<int, int>();
                // Together these dictionaries form one flat table across all three options. Each
                // row carries its option number in aIndexSizingOption, and c keeps counting across
                // the three lists instead of restarting.
                IDictionary<int, string> aWireSize = new Dictionary<int, string>();
                IDictionary<int, bool> aStdBranch = new Dictionary<int, bool>();
                IDictionary<int, bool> aStdFeeder = new Dictionary<int, bool>();
                IDictionary<int, bool> aStdEquipment = new Dictionary<int, bool>();

                // Reset once, not between the three lists, so option 0 rows take keys 0 to 73,
                // option 1 rows take 74 to 147, and option 2 rows take 148 to 221.
                c = 0;

                // Each row is {ampacity label, branch flag, feeder flag, equipment flag}. The
                // labels are the 37 ampacities of the ampacity table, listed first plain and then
                // with " AL". In option 0, only the plain labels are flagged; 15, 25, 35 and 45
                // are marked for equipment only, and every " AL" label is false.
                List<List<object>> aSizingOptionsCopperList = new List<List<object>>()
                {
                    new List<object>() { "15", false, false, true },
                    new List<object>() { "20", true, true, true },
                    new List<object>() { "25", false, false, true },
                    new List<object>() { "30", true, true, true },
                    new List<object>() { "35", false, false, true },
                    new List<object>() { "40", true, true, true },
                    new List<object>() { "45", false, false, true },
                    new List<object>() { "50", true, true, true },
                    new List<object>() { "60", true, true, true },
                    new List<object>() { "70", true, true, true },
                    new List<object>() { "80", true, true, true },
                    new List<object>() { "90", true, true, true },
                    new List<object>() { "100", true, true, true },
                    new List<object>() { "110", true, true, true },
                    new List<object>() { "125", true, true, true },
                    new List<object>() { "150", true, true, true },
                    new List<object>() { "175", true, true, true },
                    new List<object>() { "200", true, true, true },
                    new List<object>() { "225", true, true, true },
                    new List<object>() { "250", true, true, true },
                    new List<object>() { "300", true, true, true },
                    new List<object>() { "350", true, true, true },
                    new List<object>() { "400", true, true, true },
                    new List<object>() { "450", true, true, true },
                    new List<object>() { "500", true, true, true },
                    new List<object>() { "600", true, true, true },
                    new List<object>() { "700", true, true, true },
                    new List<object>() { "800", true, true, true },
                    new List<object>() { "1000", true, true, true },
                    new List<object>() { "1200", true, true, true },
                    new List<object>() { "1600", true, true, true },
                    new List<object>() { "2000", true, true, true },
                    new List<object>() { "2500", true, true, true },
                    new List<object>() { "3000", true, true, true },
                    new List<object>() { "4000", true, true, true },
                    new List<object>() { "5000", true, true, true },
                    new List<object>() { "6000", true, true, true },
                    new List<object>() { "15 AL", false, false, false },
                    new List<object>() { "20 AL", false, false, false },
                    new List<object>() { "25 AL", false, false, false },
                    new List<object>() { "30 AL", false, false, false },
                    new List<object>() { "35 AL", false, false, false },
                    new List<object>() { "40 AL", false, false, false },
                    new List<object>() { "45 AL", false, false, false },
                    new List<object>() { "50 AL", false, false, false },
                    new List<object>() { "60 AL", false, false, false },
                    new List<object>() { "70 AL", false, false, false },
                    new List<object>() { "80 AL", false, false, false },
                    new List<object>() { "90 AL", false, false, false },
                    new List<object>() { "100 AL", false, false, false },
                    new List<object>() { "110 AL", false, false, false },
                    new List<object>() { "125 AL", false, false, false },
                    new List<object>() { "150 AL", false, false, false },
                    new List<object>() { "175 AL", false, false, false },
                    new List<object>() { "200 AL", false, false, false },
                    new List<object>() { "225 AL", false, false, false },
                    new List<object>() { "250 AL", false, false, false },
                    new List<object>() { "300 AL", false, false, false },
                    new List<object>() { "350 AL", false, false, false },
                    new List<object>() { "400 AL", false, false, false },
                    new List<object>() { "450 AL", false, false, false },
                    new List<object>() { "500 AL", false, false, false },
                    new List<object>() { "600 AL", false, false, false },
                    new List<object>() { "700 AL", false, false, false },
                    new List<object>() { "800 AL", false, false, false },
                    new List<object>() { "1000 AL", false, false, false },
                    new List<object>() { "1200 AL", false, false, false },
                    new List<object>() { "1600 AL", false, false, false },
                    new List<object>() { "2000 AL", false, false, false },
                    new List<object>() { "2500 AL", false, false, false },
                    new List<object>() { "3000 AL", false, false, false },
                    new List<object>() { "4000 AL", false, false, false },
                    new List<object>() { "5000 AL", false, false, false },
                    new List<object>() { "6000 AL", false, false, false }
                };
 
                // Adds option 0's 74 rows at keys 0 to 73.
                foreach (List<Object> lis in aSizingOptionsCopperList)
                {
                    // Tags every row of this list with sizing option 0.
                    aIndexSizingOption.Add(c, 0);
                    // The label is stored as text under sxWireAmpacity, for example "15" for key
                    // 0.
                    aWireSize.Add(c, lis[0].ToString());
                    // The flags are unboxed, so each must be a bool literal in the row.
                    aStdBranch.Add(c, (bool)lis[1]);
                    aStdFeeder.Add(c, (bool)lis[2]);
                    aStdEquipment.Add(c, (bool)lis[3]);
                    c += 1;
                }

                // Mirror of the first list: every plain label is false, and the " AL" labels
                // follow the same pattern, with 15, 25, 35 and 45 AL marked for equipment only.
                List<List<object>> aSizingOptionsAluminumList = new List<List<object>>()
                {
                    new List<object>() { "15", false, false, false },
                    new List<object>() { "20", false, false, false },
                    new List<object>() { "25", false, false, false },
                    new List<object>() { "30", false, false, false },
                    new List<object>() { "35", false, false, false },
                    new List<object>() { "40", false, false, false },
                    new List<object>() { "45", false, false, false },
                    new List<object>() { "50", false, false, false },
                    new List<object>() { "60", false, false, false },
                    new List<object>() { "70", false, false, false },
                    new List<object>() { "80", false, false, false },
                    new List<object>() { "90", false, false, false },
                    new List<object>() { "100", false, false, false },
                    new List<object>() { "110", false, false, false },
                    new List<object>() { "125", false, false, false },
                    new List<object>() { "150", false, false, false },
                    new List<object>() { "175", false, false, false },
                    new List<object>() { "200", false, false, false },
                    new List<object>() { "225", false, false, false },
                    new List<object>() { "250", false, false, false },
                    new List<object>() { "300", false, false, false },
                    new List<object>() { "350", false, false, false },
                    new List<object>() { "400", false, false, false },
                    new List<object>() { "450", false, false, false },
                    new List<object>() { "500", false, false, false },
                    new List<object>() { "600", false, false, false },
                    new List<object>() { "700", false, false, false },
                    new List<object>() { "800", false, false, false },
                    new List<object>() { "1000", false, false, false },
                    new List<object>() { "1200", false, false, false },
                    new List<object>() { "1600", false, false, false },
                    new List<object>() { "2000", false, false, false },
                    new List<object>() { "2500", false, false, false },
                    new List<object>() { "3000", false, false, false },
                    new List<object>() { "4000", false, false, false },
                    new List<object>() { "5000", false, false, false },
                    new List<object>() { "6000", false, false, false },
                    new List<object>() { "15 AL", false, false, true },
                    new List<object>() { "20 AL", true, true, true },
                    new List<object>() { "25 AL", false, false, true },
                    new List<object>() { "30 AL", true, true, true },
                    new List<object>() { "35 AL", false, false, true },
                    new List<object>() { "40 AL", true, true, true },
                    new List<object>() { "45 AL", false, false, true },
                    new List<object>() { "50 AL", true, true, true },
                    new List<object>() { "60 AL", true, true, true },
                    new List<object>() { "70 AL", true, true, true },
                    new List<object>() { "80 AL", true, true, true },
                    new List<object>() { "90 AL", true, true, true },
                    new List<object>() { "100 AL", true, true, true },
                    new List<object>() { "110 AL", true, true, true },
                    new List<object>() { "125 AL", true, true, true },
                    new List<object>() { "150 AL", true, true, true },
                    new List<object>() { "175 AL", true, true, true },
                    new List<object>() { "200 AL", true, true, true },
                    new List<object>() { "225 AL", true, true, true },
                    new List<object>() { "250 AL", true, true, true },
                    new List<object>() { "300 AL", true, true, true },
                    new List<object>() { "350 AL", true, true, true },
                    new List<object>() { "400 AL", true, true, true },
                    new List<object>() { "450 AL", true, true, true },
                    new List<object>() { "500 AL", true, true, true },
                    new List<object>() { "600 AL", true, true, true },
                    new List<object>() { "700 AL", true, true, true },
                    new List<object>() { "800 AL", true, true, true },
                    new List<object>() { "1000 AL", true, true, true },
                    new List<object>() { "1200 AL", true, true, true },
                    new List<object>() { "1600 AL", true, true, true },
                    new List<object>() { "2000 AL", true, true, true },
                    new List<object>() { "2500 AL", true, true, true },
                    new List<object>() { "3000 AL", true, true, true },
                    new List<object>() { "4000 AL", true, true, true },
                    new List<object>() { "5000 AL", true, true, true },
                    new List<object>() { "6000 AL", true, true, true }
                };

                // Adds option 1's rows, continuing at key 74 because c was not reset.
                foreach (List<Object> lis in aSizingOptionsAluminumList)
                {
                    // Tags every row of this list with sizing option 1.
                    aIndexSizingOption.Add(c, 1);
                    aWireSize.Add(c, lis[0].ToString());
                    aStdBranch.Add(c, (bool)lis[1]);
                    aStdFeeder.Add(c, (bool)lis[2]);
                    aStdEquipment.Add(c, (bool)lis[3]);
                    // After this loop, c is 148, which is where option 2's rows begin.
                    c += 1;
                }

                // Splits by size: plain labels 15 through 80 keep option 0's flags, plain labels
                // from 90 up are all false, " AL" labels from 90 AL up are all true, and the lower
                // " AL" labels are false.
                List<List<object>> aSizingOptionsCopperAluminumList = new List<List<object>>()
                {
                    new List<object>() { "15", false, false, true },
                    new List<object>() { "20", true, true, true },
                    new List<object>() { "25", false, false, true },
                    new List<object>() { "30", true, true, true },
                    new List<object>() { "35", false, false, true },
                    new List<object>() { "40", true, true, true },
                    new List<object>() { "45", false, false, true },
                    new List<object>() { "50", true, true, true },
                    new List<object>() { "60", true, true, true },
                    new List<object>() { "70", true, true, true },
                    new List<object>() { "80", true, true, true },
                    new List<object>() { "90", false, false, false },
                    new List<object>() { "100", false, false, false },
                    new List<object>() { "110", false, false, false },
                    new List<object>() { "125", false, false, false },
                    new List<object>() { "150", false, false, false },
                    new List<object>() { "175", false, false, false },
                    new List<object>() { "200", false, false, false },
                    new List<object>() { "225", false, false, false },
                    new List<object>() { "250", false, false, false },
                    new List<object>() { "300", false, false, false },
                    new List<object>() { "350", false, false, false },
                    new List<object>() { "400", false, false, false },
                    new List<object>() { "450", false, false, false },
                    new List<object>() { "500", false, false, false },
                    new List<object>() { "600", false, false, false },
                    new List<object>() { "700", false, false, false },
                    new List<object>() { "800", false, false, false },
                    new List<object>() { "1000", false, false, false },
                    new List<object>() { "1200", false, false, false },
                    new List<object>() { "1600", false, false, false },
                    new List<object>() { "2000", false, false, false },
                    new List<object>() { "2500", false, false, false },
                    new List<object>() { "3000", false, false, false },
                    new List<object>() { "4000", false, false, false },
                    new List<object>() { "5000", false, false, false },
                    new List<object>() { "6000", false, false, false },
                    new List<object>() { "15 AL", false, false, false },
                    new List<object>() { "20 AL", false, false, false },
                    new List<object>() { "25 AL", false, false, false },
                    new List<object>() { "30 AL", false, false, false },
                    new List<object>() { "35 AL", false, false, false },
                    new List<object>() { "40 AL", false, false, false },
                    new List<object>() { "45 AL", false, false, false },
                    new List<object>() { "50 AL", false, false, false },
                    new List<object>() { "60 AL", false, false, false },
                    new List<object>() { "70 AL", false, false, false },
                    new List<object>() { "80 AL", false, false, false },
                    new List<object>() { "90 AL", true, true, true },
                    new List<object>() { "100 AL", true, true, true },
                    new List<object>() { "110 AL", true, true, true },
                    new List<object>() { "125 AL", true, true, true },
                    new List<object>() { "150 AL", true, true, true },
                    new List<object>() { "175 AL", true, true, true },
                    new List<object>() { "200 AL", true, true, true },
                    new List<object>() { "225 AL", true, true, true },
                    new List<object>() { "250 AL", true, true, true },
                    new List<object>() { "300 AL", true, true, true },
                    new List<object>() { "350 AL", true, true, true },
                    new List<object>() { "400 AL", true, true, true },
                    new List<object>() { "450 AL", true, true, true },
                    new List<object>() { "500 AL", true, true, true },
                    new List<object>() { "600 AL", true, true, true },
                    new List<object>() { "700 AL", true, true, true },
                    new List<object>() { "800 AL", true, true, true },
                    new List<object>() { "1000 AL", true, true, true },
                    new List<object>() { "1200 AL", true, true, true },
                    new List<object>() { "1600 AL", true, true, true },
                    new List<object>() { "2000 AL", true, true, true },
                    new List<object>() { "2500 AL", true, true, true },
                    new List<object>() { "3000 AL", true, true, true },
                    new List<object>() { "4000 AL", true, true, true },
                    new List<object>() { "5000 AL", true, true, true },
                    new List<object>() { "6000 AL", true, true, true }
                };

                // Adds option 2's rows at keys 148 to 221.
                foreach (List<Object> lis in aSizingOptionsCopperAluminumList)
                {
                    // Tags every row of this list with sizing option 2.
                    aIndexSizingOption.Add(c, 2);
                    aWireSize.Add(c, lis[0].ToString());
                    aStdBranch.Add(c, (bool)lis[1]);
                    aStdFeeder.Add(c, (bool)lis[2]);
                    aStdEquipment.Add(c, (bool)lis[3]);

                    // Ends at 222, the total number of standard-flag rows across the three
                    // options.
                    c += 1;
                }

                // The flat table of standard flags for all three options is stored as a single
                // entity.
                Entity oSizingOptionsEntity = new Entity(ElectricalSchemas.GetSizingOptionStandardSchema());
                // The option number of each row, which links the row to an entry of the sizing
                // option entity written above.
                oSizingOptionsEntity.Set<IDictionary<int, int>>("ixWireSizingOption", aIndexSizingOption);
                // The ampacity label of each row, for example "20 AL" for key 75.
                oSizingOptionsEntity.Set<IDictionary<int, string>>("sxWireAmpacity", aWireSize);
                oSizingOptionsEntity.Set<IDictionary<int, bool>>("bStandardBranchCircuit", aStdBranch);
                oSizingOptionsEntity.Set<IDictionary<int, bool>>("bStandardFeeder", aStdFeeder);
                oSizingOptionsEntity.Set<IDictionary<int, bool>>("bStandardEquipment", aStdEquipment);
                // Stores the last sizing table; the transformer defaults are added after it.
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(oSizingOptionsEntity);


                //now transformers
                InitXFMRSize(doc);
            }
        }
    }
}
