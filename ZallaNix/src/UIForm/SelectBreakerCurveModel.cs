/*
 * Loads, from the breaker database held by a TimeCurrentCurve, the breaker choices that fit a
 * given voltage, trip rating and pole count, and exposes them as lists for a selection form. The
 * constructor runs three loaders in a fixed order: trip rows and their bases first, then leaves
 * whose base survived, then the groups those leaves belong to together with their parent groups,
 * so each step filters on the list the step before it built. For adjustable bases it also collects
 * the delay, pickup and IxT setting groups, while the public ...ListFromGroup methods query the
 * settings of one group when called. Query results arrive as a flat object array that the parsers
 * walk record by record, and all item types share BaseClass, whose equality by Index drives the
 * duplicate checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZallaNix;
using ZallaNix.Electrical;
using NaturalComparer = ZallaNix.DMUtil.NaturalComparer;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Holds the filter values and every list built from them. The lists are assigned only when the
    /// constructor's database connection succeeds, so otherwise every list property stays null.
    /// </summary>
    public class SelectBreakerCurveModel
    {
        public static int VariesIndex = -999;

        /// <summary>
        /// Voltage, Trip and Poles are read only by popBreakerTripListAndBreakerBaseList during
        /// construction; changing them afterwards does not rebuild any list.
        /// </summary>
        public int Voltage { get; set; }
        public int Trip { get; set; }
        public int Poles { get; set; }


        /// <summary>
        /// Shared curve object whose dbBreakers connection is used by every query in this class,
        /// including the ...ListFromGroup methods called after construction.
        /// </summary>
        public TimeCurrentCurve tcc = null;

        /// <summary>
        /// The ref parameter is only read: the reference is copied into tcc and the caller's
        /// variable is never reassigned. If ConnectToBreakerDatabase returns false, no table
        /// wrapper or list is created.
        /// </summary>
        public SelectBreakerCurveModel(int voltage, int trip, int poles, ref TimeCurrentCurve _tcc)
        {
            Voltage = voltage;
            Trip = trip;
            Poles = poles;

            tcc = _tcc;

            if (tcc.ConnectToBreakerDatabase())
            {
                // The loaders call Seek on these wrappers with a key and then read the matched row
                // through the wrapper's properties.
                infoBreakerTrip = new tblBreakerTrip(tcc.dbBreakers);
                BreakerTripList = new List<BreakerTrip>();

                infoBreakerLeaf = new tblBreakerLeaf(tcc.dbBreakers);
                BreakerLeafList = new List<BreakerLeaf>();

                infoBreakerBase = new tblBreakerBase(tcc.dbBreakers);
                BreakerBaseList = new List<BreakerBase>();

                infoBreakerGroup = new tblBreakerGroup(tcc.dbBreakers);
                BreakerGroup1List = new List<BreakerGroup>();
                BreakerGroup2List = new List<BreakerGroup>();

                infoBreakerAdjustable = new tblBreakerAdjustable(tcc.dbBreakers);
                BreakerAdjustableList = new List<BreakerAdjustable>();

                infoIxTGroup = new tblIxTGroup(tcc.dbBreakers);
                IxTGroupList = new List<IxTGroup>();

                infoLTDelayGroup = new tblLTDelayGroup(tcc.dbBreakers);
                LTDelayGroupList = new List<LTDelayGroup>();

                infoLTPickupGroup = new tblLTPickupGroup(tcc.dbBreakers);
                LTPickupGroupList = new List<LTPickupGroup>();

                infoSTDelayGroup = new tblSTDelayGroup(tcc.dbBreakers);
                STDelayGroupList = new List<STDelayGroup>();

                infoSTPickupGroup = new tblSTPickupGroup(tcc.dbBreakers);
                STPickupGroupList = new List<STPickupGroup>();


                // Order matters: popBreakerLeafList keeps only leaves whose base is already in
                // BreakerBaseList, and popBreakerGroupLists keeps only groups that BreakerLeafList
                // references, so running them in another order would leave the later lists empty.
                popBreakerTripListAndBreakerBaseList();

                popBreakerLeafList();

                popBreakerGroupLists();

            }




        }

        /// <summary>
        /// Each private info* wrapper below is used only by the loaders during construction; each
        /// public list is filled from its matching table.
        /// </summary>
        tblBreakerAdjustable infoBreakerAdjustable { get; set; }
        public List<BreakerAdjustable> BreakerAdjustableList { get; set; }

        tblIxTGroup infoIxTGroup { get; set; }
        public List<IxTGroup> IxTGroupList { get; set; }

        tblLTDelayGroup infoLTDelayGroup { get; set; }
        public List<LTDelayGroup> LTDelayGroupList { get; set; }

        tblLTPickupGroup infoLTPickupGroup { get; set; }
        public List<LTPickupGroup> LTPickupGroupList { get; set; }

        tblSTDelayGroup infoSTDelayGroup { get; set; }
        public List<STDelayGroup> STDelayGroupList { get; set; }

        tblSTPickupGroup infoSTPickupGroup { get; set; }
        public List<STPickupGroup> STPickupGroupList { get; set; }

        /// <summary>
        /// True whenever the curve holds a breaker connection object; it does not check whether the
        /// lists were built, which depends on ConnectToBreakerDatabase having returned true.
        /// </summary>
        public bool IsReady
        {
            get
            {
                if (tcc.dbBreakers != null)
                    return true;
                else
                    return false;
            }
        }


        tblBreakerTrip infoBreakerTrip { get; set; }
        public List<BreakerTrip> BreakerTripList { get; set; }

        tblBreakerLeaf infoBreakerLeaf { get; set; }
        public List<BreakerLeaf> BreakerLeafList { get; set; }
    
        tblBreakerBase infoBreakerBase { get; set; }
        public List<BreakerBase> BreakerBaseList { get; set; }

        tblBreakerGroup infoBreakerGroup { get; set; }
        /// <summary>
        /// BreakerGroup1List holds groups with no parent; BreakerGroup2List holds groups that have
        /// one, each carrying its parent id in ixBreakerGroupAbove.
        /// </summary>
        public List<BreakerGroup> BreakerGroup1List { get; set; }
        public List<BreakerGroup> BreakerGroup2List { get; set; }


        /// <summary>
        /// Returns the instantaneous settings of one group, ordered by the absolute value of
        /// dMinInstCurrent. An empty list comes back when the query fails or yields null.
        /// </summary>
        public List<BreakerInst> BreakerInstListFromGroup(int ixBreakerInstGroup)
        {
            List<BreakerInst> lstReturn = new List<BreakerInst>();



            string sqlString = "select ixBreakerInst, sName from tblBreakerInst";
            sqlString += " where ixBreakerInstGroup = " + ixBreakerInstGroup.ToString();
            sqlString += " order by abs(dMinInstCurrent)";


            object recs;

            // The result is a flat array in which each row starts with a "*NewRecord*" marker
            // followed by column name and value pairs, so for this two-column select the id sits
            // at offset 2 and the name at offset 4 from the marker. IxTListFromGroup reads the
            // same layout by column name.
            if (tcc.dbBreakers.SQL(sqlString, out recs) && recs != null)
            {
                object[] arobject = recs as object[];
                int stop = arobject.Count();
                int idx;
                for (int i = 0; i < stop; i++)
                {
                    if (arobject[i].ToString() == "*NewRecord*")
                    {
                        BreakerInst info = new BreakerInst();

                        idx = i + 2;
                        info.ixBreakerInst = Convert.ToInt32(arobject[idx]);

                        idx = i + 4;
                        info.sName = Convert.ToString(arobject[idx]);

                        lstReturn.Add(info);

                    }
                }

            }
            return lstReturn;

        }

        /// <summary>
        /// Same layout and parsing as BreakerInstListFromGroup, for short-time delay choices
        /// ordered by dTimeMin and then dTimeMax. ixSTDelayGroup on the returned items is left at
        /// 0.
        /// </summary>
        public List<STDelay> STDelayListFromGroup(int ixSTDelayGroup)
        {
            List<STDelay> lstReturn = new List<STDelay>();


            string sqlString = "select ixSTDelay, sName from tblSTDelay where ixSTDelayGroup = " + ixSTDelayGroup.ToString() + " order by dTimeMin, dTimeMax";


            object recs;

            if (tcc.dbBreakers.SQL(sqlString, out recs) && recs != null)
            {
                object[] arobject = recs as object[];
                int stop = arobject.Count();
                int idx;
                for (int i = 0; i < stop; i++)
                {
                    if (arobject[i].ToString() == "*NewRecord*")
                    {
                        STDelay info = new STDelay();

                        idx = i + 2;
                        info.ixSTDelay = Convert.ToInt32(arobject[idx]);

                        idx = i + 4;
                        info.sName = Convert.ToString(arobject[idx]);

                        lstReturn.Add(info);

                    }
                }

            }
            return lstReturn;

        }

        /// <summary>
        /// Same parsing as BreakerInstListFromGroup, ordered by the absolute minimum current and
        /// then the absolute maximum current. ixSTPickupGroup on the returned items is left at 0.
        /// </summary>
        public List<STPickup> STPickupListFromGroup(int ixSTPickupGroup)
        {
            List<STPickup> lstReturn = new List<STPickup>();


            string sqlString = "select ixSTPickup, sName from tblSTPickup where ixSTPickupGroup = " + ixSTPickupGroup.ToString() + "  order by abs(dCurrentMin), abs(dCurrentMax)";


            object recs;

            if (tcc.dbBreakers.SQL(sqlString, out recs) && recs != null)
            {
                object[] arobject = recs as object[];
                int stop = arobject.Count();
                int idx;
                for (int i = 0; i < stop; i++)
                {
                    if (arobject[i].ToString() == "*NewRecord*")
                    {
                        STPickup info = new STPickup();

                        idx = i + 2;
                        info.ixSTPickup = Convert.ToInt32(arobject[idx]);

                        idx = i + 4;
                        info.sName = Convert.ToString(arobject[idx]);

                        lstReturn.Add(info);

                    }
                }

            }
            return lstReturn;

        }

        /// <summary>
        /// Same parsing as BreakerInstListFromGroup, for long-time delay choices ordered by
        /// dSecondsMin.
        /// </summary>
        public List<LTDelay> LTDelayListFromGroup(int ixLTDelayGroup)
        {
            List<LTDelay> lstReturn = new List<LTDelay>();


            string sqlString = "select ixLTDelay, sName from tblLTDelay where ixLTDelayGroup = " + ixLTDelayGroup.ToString() + " order by dSecondsMin";


            object recs;

            if (tcc.dbBreakers.SQL(sqlString, out recs) && recs != null)
            {
                object[] arobject = recs as object[];
                int stop = arobject.Count();
                int idx;
                for (int i = 0; i < stop; i++)
                {
                    if (arobject[i].ToString() == "*NewRecord*")
                    {
                        LTDelay info = new LTDelay();

                        idx = i + 2;
                        info.ixLTDelay = Convert.ToInt32(arobject[idx]);

                        idx = i + 4;
                        info.sName = Convert.ToString(arobject[idx]);

                        lstReturn.Add(info);

                    }
                }

            }
            return lstReturn;

        }

        /// <summary>
        /// Static helper that needs only the curve's connection. It returns the first element of
        /// the raw result array when that element is a boxed int, and 0 when the query fails, the
        /// result is null or empty, or the first element is anything else.
        /// </summary>
        public static int InstRangeRowIndex(TimeCurrentCurve tcc, int ixBreakerInstGroup)
        {
            object recs;
            string sqlString = "select ixBreakerInst from tblBreakerInst where ixBreakerInstGroup = " + ixBreakerInstGroup.ToString();

            if (tcc.dbBreakers.SQL(sqlString, out recs))
            {
                object[] arobject = recs as object[];
                if (arobject != null && arobject.Length != 0)
                {
                    int? index = arobject[0] as int?;
                    if (index.HasValue)
                        return index.Value;
                }
            }
            return 0;
        }

        #region IxT

        /// <summary>
        /// Plain choice item built by IxTListFromGroup: Index 0 marks the off choice, -1 the single
        /// on label, and any other value is an ixIxTOn id from tblIxTOn.
        /// </summary>
        public class IxT : BaseClass
        {

        }
        /// <summary>
        /// Builds the IxT choices for one group and returns an empty list for a null group. Types
        /// accepted by IxTHasOnList get an optional off entry followed by the tblIxTOn rows sorted
        /// naturally by name; other types get fixed entries made from the on and off labels.
        /// </summary>
        public List<IxT> IxTListFromGroup(IxTGroup group)
        {
            List<IxT> lstReturn = new List<IxT>();

            if (group == null)
            {
                return lstReturn;
            }

            if (BreakerSettingTypes.IxTHasOnList(group.iIxTType))
            {

                // Only a label other than the empty string adds the off entry with Index 0; a null
                // label is not equal to "" and so still adds an entry.
                if(group.sIxTOffLabel != "")
                    lstReturn.Add(new IxT() { Index = 0, DisplayValue = group.sIxTOffLabel });

                object recs;
                string sqlString = "select ixIxTOn, sName from tblIxTOn where ixIxTGroup = " + group.ixIxTGroup.ToString();

                if (tcc.dbBreakers.SQL(sqlString, out recs))
                {
                    object[] arobject = recs as object[];

                    if (arobject != null)
                    {
                        var stop = arobject.Length;
                        List<string> lstDisplayValue = new List<string>();
                        Dictionary<string, int> dctIndex = new Dictionary<string, int>();

                        for (int i = 0; i < stop; i++)
                        {
                            if (arobject[i].ToString() == "*NewRecord*")
                            {
                                string displayValue = "";
                                int index = 0;

                                // Scans this record's name and value pairs by column name, so
                                // column order does not matter. On reaching the next marker it
                                // sets i to the element before it, so the outer loop's i++ lands
                                // on that marker: a marker at 0 and the next at 5 gives j = 5, i =
                                // 4, then i++ makes 5.
                                for (int j = 1; (i + j) < arobject.Length; j++)
                                {
                                    if (arobject[i+j].ToString() == "*NewRecord*")
                                    {
                                        i = i + (j - 1);
                                        break;
                                    }
                                    else if (arobject[i + j].ToString() == "ixIxTOn")
                                    {
                                        // A value that is not an Int32 leaves index at 0, which
                                        // drops the record in the check below.
                                        if (arobject[i + j + 1] is Int32)
                                        {
                                            index = (Int32)arobject[i + j + 1];
                                        }
                                    }
                                    else if (arobject[i + j].ToString() == "sName")
                                    {
                                        displayValue = arobject[i + j + 1].ToString();
                                    }
                                }

                                // Rows with an empty name or with id 0 are skipped, since 0 is the
                                // Index of the off entry. dctIndex.Add throws ArgumentException
                                // when two rows share a name.
                                if (displayValue != "" && index != 0)
                                {
                                    lstDisplayValue.Add(displayValue);
                                    dctIndex.Add(displayValue, index);
                                }
                            }
                        }

                        // The query has no order by clause, so the order comes only from this
                        // natural sort of the names, which are then mapped back to their ids
                        // through dctIndex.
                        using (NaturalComparer comparer = new NaturalComparer())
                        {
                            lstDisplayValue.Sort(comparer);
                        }

                        foreach (string displayValue in lstDisplayValue)
                        {
                            int index;
                            if (dctIndex.TryGetValue(displayValue, out index))
                                lstReturn.Add(new IxT() { Index = index, DisplayValue = displayValue });
                        }

                    }
                }

            }
            else if (group.iIxTType == 0)
            {
                // Type 0 gives a single off entry, whatever the labels hold.
                lstReturn.Add(new IxT() { Index = 0, DisplayValue = group.sIxTOffLabel });
            }
            else if (group.sIxTOnLabel == "")
            {
                // No on label: only the off entry is offered.
                lstReturn.Add(new IxT() { Index = 0, DisplayValue = group.sIxTOffLabel });
            }
            else if (group.sIxTOffLabel == "")
            {
                // No off label: only the on entry is offered, with Index -1.
                lstReturn.Add(new IxT() { Index = -1, DisplayValue = group.sIxTOnLabel });

            }
            else
            {
                // Both labels set: the on entry with -1 comes first, then the off entry with 0.
                lstReturn.Add(new IxT() { Index = -1, DisplayValue = group.sIxTOnLabel });
                lstReturn.Add(new IxT() { Index = 0, DisplayValue = group.sIxTOffLabel });
            }
            return lstReturn;

        }

        #endregion IxT
        #region BreakerGroup

        /// <summary>
        /// ixBreakerInst and sName alias Index and DisplayValue, so equality follows the id and
        /// ToString returns the name. The other item classes below use the same aliasing.
        /// </summary>
        public class BreakerInst : BaseClass
        {
            public int ixBreakerInst
            {
                get { return Index; }
                set { Index = value; }
            }
            public string sName
            {
                get { return DisplayValue; }
                set { DisplayValue = value; }
            }
        }

 

        /// <summary>
        /// Equality uses only ixBreakerGroup; ixBreakerGroupAbove takes no part, so Contains finds
        /// a group whatever parent value it carries.
        /// </summary>
        public class BreakerGroup : BaseClass
        {
            public int ixBreakerGroup
            {
                get { return Index; }
                set { Index = value; }
            }
            public string sName
            {
                get { return DisplayValue; }
                set { DisplayValue = value; }
            }
            public int ixBreakerGroupAbove { get; set; }
        }

        /// <summary>
        /// Runs after popBreakerLeafList. Walks the group-id query result and, for each id that at
        /// least one kept leaf points to, adds that group and its chain of parents, so a group
        /// without leaves appears only as the parent of one that has them.
        /// </summary>
        private void popBreakerGroupLists()
        {

            string sqlString = "select ixBreakerGroup from tblBreakerGroup";


            object recs;

            if (tcc.dbBreakers.SQL(sqlString, out recs) && recs != null)
            {
                object[] arobject = recs as object[];
                int stop = arobject.Count();
                for (int i = 0; i < stop; i++)
                {
                    int ixBreakerGroup = Convert.ToInt32(arobject[i]);
                    if (BreakerLeafList.Exists(x => x.ixBreakerGroup == ixBreakerGroup) == true)
                    {
                        addBreakerGroupAndAbove(ixBreakerGroup);
                    }
                }

            }

        }

        /// <summary>
        /// Recursive: a group with a parent goes to BreakerGroup2List and the walk continues with
        /// the parent, while a top-level group ends the walk in BreakerGroup1List. Example: group 7
        /// with parent 3, and 3 at top level, puts 7 in Group2List and 3 in Group1List. An id that
        /// Seek cannot find ends the walk without adding anything.
        /// </summary>
        private void addBreakerGroupAndAbove(int ixBreakerGroup)
        {
            if (infoBreakerGroup.Seek(ixBreakerGroup) == true)
            {
                BreakerGroup BreakerGroupInfo = new BreakerGroup();

                BreakerGroupInfo.ixBreakerGroup = ixBreakerGroup;
                BreakerGroupInfo.sName = infoBreakerGroup.sName;

                if (infoBreakerGroup.ixBreakerGroupAbove_IsNil() == false)
                {

                    int ixBreakerGroupAbove  = infoBreakerGroup.ixBreakerGroupAbove;

                    BreakerGroupInfo.ixBreakerGroupAbove = ixBreakerGroupAbove;

                    // The Contains check by id prevents duplicates when several leaves share
                    // ancestors and also stops the recursion once a group has been visited, so a
                    // parent loop in the data ends instead of recursing without end.
                    if (BreakerGroup2List.Contains(BreakerGroupInfo) == false)
                    {
                        BreakerGroup2List.Add(BreakerGroupInfo);
                        addBreakerGroupAndAbove(ixBreakerGroupAbove);
                    }
                }
                else
                {
                    if (BreakerGroup1List.Contains(BreakerGroupInfo) == false)
                    {
                        BreakerGroup1List.Add(BreakerGroupInfo);
                    }
                }

            }

        }

        /// <summary>
        /// ixBreakerBase and ixBreakerGroup link a leaf to its base and its group. sDisplayName is
        /// copied from the table, but ToString returns sName.
        /// </summary>
        public class BreakerLeaf : BaseClass
        {
            public int ixBreakerLeaf  
            {
                get { return Index; }
                set { Index = value; }
            }
            
            public int ixBreakerBase { get; set; }
            public int ixBreakerGroup { get; set; }

            public string sName
            {
                get { return DisplayValue; }
                set { DisplayValue = value; }
            }
            
            public string sDisplayName { get; set; }

            public override string ToString()
            {
                return sName;
            }

        }

        /// <summary>
        /// Needs BreakerBaseList filled first. Reads every leaf id with its base id, keeps a leaf
        /// only when its base passed the trip, voltage and pole filters, and then reads the
        /// remaining columns from the wrapper after a successful Seek.
        /// </summary>
        private void popBreakerLeafList()
        {

            string sqlString = "select ixBreakerLeaf, ixBreakerBase from tblBreakerLeaf order by sName";
            object recs;

            if (tcc.dbBreakers.SQL(sqlString, out recs) && recs != null)
            {
                object[] arobject = recs as object[];
                int stop = arobject.Count();
                for (int i = 0; i < stop; i++)
                {
                    if (arobject[i].ToString() == "*NewRecord*")
                    {
                        int ixBreakerLeaf = Convert.ToInt32(arobject[i + 2]);
                        int ixBreakerBase = Convert.ToInt32(arobject[i + 4]);

                        // The probe object carries only the base id, which is enough because
                        // BaseClass equality compares Index alone.
                        if (this.BreakerBaseList.Contains(new BreakerBase() { ixBreakerBase = ixBreakerBase }) == true)
                        {
                            if (infoBreakerLeaf.Seek(ixBreakerLeaf) == true)
                            {
                                BreakerLeaf BreakerLeafInfo = new BreakerLeaf();

                                BreakerLeafInfo.ixBreakerLeaf = ixBreakerLeaf;
                                BreakerLeafInfo.ixBreakerBase = ixBreakerBase;
                                BreakerLeafInfo.sName = infoBreakerLeaf.sName;
                                BreakerLeafInfo.sDisplayName = infoBreakerLeaf.sDisplayName;
                                BreakerLeafInfo.ixBreakerGroup = infoBreakerLeaf.ixBreakerGroup;
                                BreakerLeafList.Add(BreakerLeafInfo);
                            }

                        }
                    }
                }

                // This natural sort of the leaf items replaces the order by sName from the query.
                using (NaturalComparer comparer = new NaturalComparer())
                {
                    BreakerLeafList.Sort(comparer);
                }

            }

        }


        #endregion BreakerGroup

        #region BreakerBase


        /// <summary>
        /// iPolesBits is a bit mask tested against 2 to the power Poles in
        /// popBreakerTripListAndBreakerBaseList; bAdjustable decides whether adjustable setting
        /// groups are loaded for the base.
        /// </summary>
        public class BreakerBase : BaseClass
        {
            public int ixBreakerBase
            {
                get { return Index; }
                set { Index = value; }
            }
            public int iPolesBits { get; set; }
            public bool bAdjustable { get; set; }

        }

        /// <summary>
        /// First loader in the constructor. Selects trip rows whose amp range contains Trip and
        /// whose voltage limits are both NULL or contain Voltage, ordered by iMinAmps. Example:
        /// Trip 100 and Voltage 480 match a row with iMinAmps 15, iMaxAmps 225 and no voltage
        /// limits, but not a row limited to 120 to 240 volts.
        /// </summary>
        private void popBreakerTripListAndBreakerBaseList()
        {
            string sqlString = "select ixBreakerTrip, ixBreakerBase, iMinAmps, iMaxAmps,";
            sqlString += " bChoices, iInstType, ixBreakerInstGroup, dInstMin, dInstMax, dInstIncrement, iVoltageMin, iVoltageMax from tblBreakerTrip ";
            sqlString += " where iMinAmps <= " + this.Trip.ToString();
            sqlString += " and iMaxAmps >= " + this.Trip.ToString();
            sqlString += " and ((iVoltageMin is NULL and iVoltageMax is NULL)";
            sqlString += " or (iVoltageMin <= " + this.Voltage.ToString() + " and iVoltageMax >= " + this.Voltage.ToString() + ")) ";
            sqlString += " order by iMinAmps";

            object recs;

            if (tcc.dbBreakers.SQL(sqlString, out recs) && recs != null)
            {
                object[] arobject = recs as object[];
                int stop = arobject.Count();
                for (int i = 0; i < stop; i++)
                {
                    if (arobject[i].ToString() == "*NewRecord*")
                    {
                        // Values sit at every second offset after the marker, in select order:
                        // ixBreakerTrip at 2, ixBreakerBase at 4, on up to dInstIncrement at 20;
                        // the voltage columns at 22 and 24 are not read.
                        int ixBreakerTrip = Convert.ToInt32(arobject[i + 2]);
                        int ixBreakerBase = Convert.ToInt32(arobject[i + 4]);
                        int iMinAmps = Convert.ToInt32(arobject[i + 6]);
                        int iMaxAmps = Convert.ToInt32(arobject[i + 8]);
                        // A stored -1 is read as true; any other value is read as false.
                        bool bChoices = Convert.ToInt32(arobject[i + 10]) == -1;
                        int iInstType = Convert.ToInt32(arobject[i + 12]);
                        int ixBreakerInstGroup = Convert.ToInt32(arobject[i + 14]);


                        double dInstMin = 0;
                        double dInstMax = 0;
                        double dInstIncrement = 0;

                        // Instantaneous limits are read only for iInstType 2 or 3; other types
                        // keep 0 for all three values.
                        if (iInstType == 2 || iInstType == 3)

                        {
                            dInstMin = Convert.ToDouble(arobject[i + 16]);
                            dInstMax = Convert.ToDouble(arobject[i + 18]);
                            dInstIncrement = Convert.ToDouble(arobject[i + 20]);
                        }

                        // A fixed rating (min equals max), or a row without choices, is always
                        // kept. A ranged row with choices is kept only if this trip row has a
                        // choice row for exactly Trip amps.
                        if (!(iMinAmps != iMaxAmps && bChoices != false)
                            || checkSQLReturn("select ixBreakerTripChoice from tblBreakerTripChoice where iAmps = " + this.Trip.ToString() + " and ixBreakerTrip = " + ixBreakerTrip.ToString()))
                        { //doesn't matter what value it returns, we just want to know if there is a value
                        
                         

                            // The trip row is added whenever Seek finds it, even if its base is
                            // later rejected by the pole filter. iMinAmps, iMaxAmps and the
                            // voltage fields of BreakerTrip are not filled and stay 0.
                            if (infoBreakerTrip.Seek(ixBreakerTrip)==true)
                            {
                                BreakerTrip BreakerTripInfo = new BreakerTrip();
                                BreakerTripInfo.ixBreakerTrip = ixBreakerTrip;
                                BreakerTripInfo.ixBreakerBase = ixBreakerBase;
                                BreakerTripInfo.iInstType = iInstType;
                                BreakerTripInfo.ixBreakerInstGroup = ixBreakerInstGroup;

                                BreakerTripInfo.dInstMin = dInstMin;
                                BreakerTripInfo.dInstMax = dInstMax;
                                BreakerTripInfo.dInstIncrement = dInstIncrement;
                                BreakerTripList.Add(BreakerTripInfo);
                            }

                            if (infoBreakerBase.Seek(ixBreakerBase) == true)
                            {
                                BreakerBase info = new BreakerBase();

                                info.ixBreakerBase = ixBreakerBase;

                                info.iPolesBits = infoBreakerBase.iPolesBits;
                                info.bAdjustable = infoBreakerBase.bAdjustable;

                                // Pole mask to test: 2 to the power Poles, or 30 when Poles is 0
                                // or less; 30 is 2+4+8+16, the masks for 1 to 4 poles. Example:
                                // Poles 3 gives 8, so a base with iPolesBits 12 passes (8 & 12 =
                                // 8) and one with 6 fails (8 & 6 = 0).
                                int iPolesBits = 30;
                                if (this.Poles > 0)
                                {
                                    iPolesBits = Convert.ToInt32(Math.Pow(2, this.Poles));
                                }

                                // A base reached through several trip rows is added only once, and
                                // its adjustable groups are loaded only once, because Contains
                                // compares ids.
                                if (BreakerBaseList.Contains(info) == false && (iPolesBits & infoBreakerBase.iPolesBits) != 0)
                                {
                                    BreakerBaseList.Add(info);

                                    if (info.bAdjustable == true)
                                    {
                                        // The adjustable row is looked up by base id; a base
                                        // marked adjustable without such a row is still kept, but
                                        // without setting groups.
                                        if (infoBreakerAdjustable.Seek_ixBreakerBase(info.ixBreakerBase) == true)
                                        {
                                            BreakerAdjustable BreakerAdjustableInfo = new BreakerAdjustable();

                                            BreakerAdjustableInfo.ixBreakerAdjustable = infoBreakerAdjustable.ixBreakerAdjustable;
                                            BreakerAdjustableInfo.ixBreakerBase = infoBreakerAdjustable.ixBreakerBase;

                                            BreakerAdjustableInfo.ixIxTGroup = infoBreakerAdjustable.ixIxTGroup;
                                            // Each group id is passed to its AddTo... method.
                                            // These methods do not check for an existing entry, so
                                            // a group shared by two adjustable bases appears twice
                                            // in its list.
                                            AddToIxTGroupList(BreakerAdjustableInfo.ixIxTGroup);

                                            BreakerAdjustableInfo.ixLTDelayGroup = infoBreakerAdjustable.ixLTDelayGroup;
                                            AddToLTDelayGroupList(infoBreakerAdjustable.ixLTDelayGroup);

                                            BreakerAdjustableInfo.ixLTPickupGroup = infoBreakerAdjustable.ixLTPickupGroup;
                                            AddToLTPickupGroupList(infoBreakerAdjustable.ixLTPickupGroup);
                                            
                                            BreakerAdjustableInfo.ixSTDelayGroup = infoBreakerAdjustable.ixSTDelayGroup;
                                            AddToSTDelayGroupList(BreakerAdjustableInfo.ixSTDelayGroup);
                                            
                                            BreakerAdjustableInfo.ixSTPickupGroup = infoBreakerAdjustable.ixSTPickupGroup;
                                            AddToSTPickupGroupList(BreakerAdjustableInfo.ixSTPickupGroup);
                                            

                                            BreakerAdjustableList.Add(BreakerAdjustableInfo);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }

        }
        /// <summary>
        /// True when the query succeeds and returns a non-null result; the content is not
        /// inspected, so whether a query with no matching rows counts depends on what SQL returns
        /// for no rows.
        /// </summary>
        private bool checkSQLReturn(string sqlString)
        {
            object recs;
            if (tcc.dbBreakers.SQL(sqlString, out recs) && recs != null)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Copies the group row found by Seek into a new list item; an id that Seek cannot find
        /// adds nothing. The other AddTo... methods below work the same way for their own tables.
        /// </summary>
        private void AddToIxTGroupList(int ixIxTgroup)
        {
            if (infoIxTGroup.Seek(ixIxTgroup) == true)
            {
                IxTGroup info = new IxTGroup();

                info.ixIxTGroup = infoIxTGroup.ixIxTGroup;
                info.iIxTType = infoIxTGroup.iIxTType;
                info.sIxTOffLabel = infoIxTGroup.sIxTOffLabel;
                info.sIxTOnLabel = infoIxTGroup.sIxTOnLabel;
                IxTGroupList.Add(info);
            }
        }
        private void AddToSTDelayGroupList(int ixSTDelayGroup)
        {
            if (infoSTDelayGroup.Seek(ixSTDelayGroup) == true)
            {
                STDelayGroup info = new STDelayGroup();

                info.ixSTDelayGroup = ixSTDelayGroup;
                info.iSTDelayType = infoSTDelayGroup.iSTDelayType;
                info.dSTDelayMin = infoSTDelayGroup.dSTDelayMin;
                info.dSTDelayMax = infoSTDelayGroup.dSTDelayMax;
                info.dSTDelayIncrement = infoSTDelayGroup.dSTDelayIncrement;
                info.dSTDelayWidth = infoSTDelayGroup.dSTDelayWidth;

                STDelayGroupList.Add(info);
            }
        }
        private void AddToSTPickupGroupList(int ixSTPickupGroup)
        {
            if (infoSTPickupGroup.Seek(ixSTPickupGroup) == true)
            {
                STPickupGroup info = new STPickupGroup();

                info.ixSTPickupGroup = ixSTPickupGroup;
                info.iSTPickupType = infoSTPickupGroup.iSTPickupType;
                info.dSTPickupMin = infoSTPickupGroup.dSTPickupMin;
                info.dSTPickupMax = infoSTPickupGroup.dSTPickupMax;
                info.dSTPickupIncrement = infoSTPickupGroup.dSTPickupIncrement;
                info.dSTPickupWidth = infoSTPickupGroup.dSTPickupWidth;
                STPickupGroupList.Add(info);

            }

        }

        private void AddToLTPickupGroupList(int ixLTPickupGroup)
        {
            if (infoLTPickupGroup.Seek(ixLTPickupGroup) == true)
            {
                LTPickupGroup info = new LTPickupGroup();

                info.ixLTPickupGroup = infoLTPickupGroup.ixLTPickupGroup;
                info.iLTPickupAlignment = infoLTPickupGroup.iLTPickupAlignment;
                info.dLTPickupMultiplier = infoLTPickupGroup.dLTPickupMultiplier;
                info.dLTPickupWidth = infoLTPickupGroup.dLTPickupWidth;

                LTPickupGroupList.Add(info);
            }
        }

        private void AddToLTDelayGroupList(int ixLTDelayGroup)
        {
            if (infoLTDelayGroup.Seek(ixLTDelayGroup) == true)
            {
                LTDelayGroup info = new LTDelayGroup();

                info.ixLTDelayGroup = infoLTDelayGroup.ixLTDelayGroup;
                info.iLTDelayType = infoLTDelayGroup.iLTDelayType;
                info.dLTDelayMin = infoLTDelayGroup.dLTDelayMin;
                info.dLTDelayMax = infoLTDelayGroup.dLTDelayMax;
                info.dLTDelayIncrement = infoLTDelayGroup.dLTDelayIncrement;

                LTDelayGroupList.Add(info);
            }
        }
        #endregion BreakerBase

        #region tblBreakerTrip
        /// <summary>
        /// Only the fields set in popBreakerTripListAndBreakerBaseList carry data; dInstMin,
        /// dInstMax and dInstIncrement are 0 unless iInstType is 2 or 3.
        /// </summary>
        public class BreakerTrip : BaseClass
        {
            public int ixBreakerTrip
            {
                get { return Index; }
                set { Index = value; }
            }
            public int ixBreakerBase { get; set; }
            public int iInstType { get; set; }
            public int ixBreakerInstGroup { get; set; }
            public double dInstMin { get; set; }
            public double dInstMax { get; set; }
            public double dInstIncrement { get; set; }
            public int iMinAmps { get; set; }
            public int iMaxAmps { get; set; }
            public int iVoltageMin { get; set; }
            public int iVoltageMax { get; set; }


        }

        #endregion tblBreakerTrip
        #region tblBreakerAdjustable
        /// <summary>
        /// Links one adjustable base to the ids of its five setting groups; these are the ids
        /// passed to the AddTo... methods and accepted by the ...ListFromGroup queries.
        /// </summary>
        public class BreakerAdjustable : BaseClass
        {
            public int ixBreakerAdjustable 
            {
                get { return Index; }
                set { Index = value; }
            }
            public int ixBreakerBase { get; set; }
            public int ixLTPickupGroup { get; set; }
            public int ixLTDelayGroup { get; set; }
            public int ixSTPickupGroup { get; set; }
            public int ixIxTGroup { get; set; }
            public int ixSTDelayGroup { get; set; }

        }

        #endregion tblBreakerAdjustable
        #region STDelay

        public class STDelay : BaseClass
        {
            public int ixSTDelay 
            {
                get { return Index; }
                set { Index = value; }
            }

            public int ixSTDelayGroup { get; set; }
            public string sName
            {
                get { return DisplayValue; }
                set { DisplayValue = value; }
            }


        }
        #endregion STDelay
        #region STDelayGroup
        /// <summary>
        /// Range and step values copied from tblSTDelayGroup. DisplayValue is never set for group
        /// items, so ToString returns null for them.
        /// </summary>
        public class STDelayGroup : BaseClass
        {
            public int ixSTDelayGroup 
            {
                get { return Index; }
                set { Index = value; }
            }
            public int iSTDelayType { get; set; }
            public double dSTDelayMin { get; set; }
            public double dSTDelayMax { get; set; }
            public double dSTDelayIncrement { get; set; }
            public double dSTDelayWidth { get; set; }
        }

        #endregion STDelayGroup
        #region IxTGroup
        /// <summary>
        /// iIxTType selects how IxTListFromGroup builds the choices: types accepted by
        /// BreakerSettingTypes.IxTHasOnList read tblIxTOn, type 0 gives only the off label, and
        /// other types use the two labels.
        /// </summary>
        public class IxTGroup : BaseClass
        {
            public int ixIxTGroup 
            {   get {  return Index; } 
                set { Index = value; }
            
            }
            public int iIxTType { get; set; }
            public string sIxTOnLabel { get; set; }
            public string sIxTOffLabel { get; set; }

        }
        #endregion IxTGroup
        #region LTDelay
        /// <summary>
        /// Unlike STDelay and STPickup, this item carries no group id field.
        /// </summary>
        public class LTDelay : BaseClass
        {
            public int ixLTDelay 
            {
                get {  return Index; }
                set { Index = value;}
            }
            public string sName
            {
                get { return DisplayValue; }
                set { DisplayValue = value; }
            }

        }
        #endregion LTDelay
        #region LTDelayGroup
        public class LTDelayGroup : BaseClass
        {
            public int ixLTDelayGroup
            {
                get { return Index; }
                set { Index = value; }
            }
            public int iLTDelayType { get; set; }
            public double dLTDelayMin { get; set; }
            public double dLTDelayMax { get; set; }
            public double dLTDelayIncrement { get; set; }
 
        }
        #endregion LTDelayGroup
        #region STPickup
        public class STPickup : BaseClass
        {
            public int ixSTPickup
            {
                get { return Index; }
                set { Index = value; }
            }
            public int ixSTPickupGroup { get; set; }
            public string sName
            {
                get { return DisplayValue; }
                set { DisplayValue = value; }
            }
        }

        #endregion STPickup
        #region STPickupGroup
        public class STPickupGroup : BaseClass
        {
            public int ixSTPickupGroup
            {
                get { return Index; }
                set { Index = value; }
            }
            public int iSTPickupType { get; set; }
            public double dSTPickupMin { get; set; }
            public double dSTPickupMax { get; set; }
            public double dSTPickupIncrement { get; set; }
            public double dSTPickupWidth { get; set; }
 
        }
        #endregion STPickupGroup
        #region LTPickupGroup
        /// <summary>
        /// Values copied from tblLTPickupGroup; like the other group items it has no name, so
        /// ToString returns null.
        /// </summary>
        public class LTPickupGroup : BaseClass
        {
            public int ixLTPickupGroup
            {
                get { return Index; }
                set { Index = value; }
            }
            public double dLTPickupMultiplier { get; set; }

            public int iLTPickupAlignment { get; set; }
            public double dLTPickupWidth { get; set; }
        }
        #endregion LTPickupGroup
        //basic type in case we want to add things that common to all
        public class BaseClass : IEquatable <BaseClass>
        {
            /// <summary>
            /// Equality, hashing and the == and != operators all use Index alone. Because
            /// Equals(object) accepts any BaseClass, two items with the same id are equal even when
            /// they are of different subclasses; List.Contains relies on this throughout the
            /// loaders.
            /// </summary>
            public int Index { get; set; }
            public string DisplayValue { get; set; }

            /// <summary>
            /// Returns DisplayValue, which is null for items whose name is never set, such as the
            /// group records.
            /// </summary>
            public override string ToString()
            {
                return DisplayValue;
            }

            public override bool Equals(System.Object obj)
            {
                // If parameter is null return false.
                if (obj == null)
                {
                    return false;
                }

                // If parameter cannot be cast to BaseClass return false.
                BaseClass p = obj as BaseClass;
                if ((object) p == null)
                {
                    return false;
                }

                // Return true if the fields match:
                return Equals(p);
            }

            /// <summary>
            /// DisplayValue is ignored, so two items with the same id and different names are
            /// equal.
            /// </summary>
            public bool Equals(BaseClass other)
            {
                // If parameter is null return false:
                if (other == null)
                {
                    return false;
                }

                // Return true if the fields match:
                if (this.Index == other.Index)
                    return true;
                else
                    return false;

            }

            /// <summary>
            /// Hashes by Index to match Equals, so hashed collections treat items with the same id
            /// as one key.
            /// </summary>
            public override int GetHashCode()
            {
                return Index.GetHashCode();
            }

            /// <summary>
            /// Two null references compare equal, while one null and one object compare unequal;
            /// the casts to object keep these null tests from calling this operator again.
            /// </summary>
            public static bool operator ==(BaseClass info1, BaseClass info2)
            {
                if (((object)info1 == null) || ((object)info2 == null))
                    return System.Object.Equals(info1, info2);

                return info1.Equals(info2);
            }

            /// <summary>
            /// Mirror of ==, negated in each branch.
            /// </summary>
            public static bool operator !=(BaseClass info1, BaseClass info2)
            {
                if (((object)info1 == null) || ((object)info2 == null))
                    return !System.Object.Equals(info1, info2);

               return  ! (info1.Equals(info2));
            }
        }

    }
}
