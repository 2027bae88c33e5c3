/*
 * Collects the chain of panels connected to a starting panel, either upstream or downstream,
 * records each panel's feeder voltage drop and conductor ampacity, and raises one feeder conductor
 * by one size per call. A constructor given a panel calls Load. Load runs LoadDoc to read the
 * document settings, then LoadBranch, which walks the panels through BuildAllPanelsBranch and
 * passes each to AddPanel. AddPanel builds a VoltageDropUpsizeInfo through CreateInfo and
 * UpdateInfo, and UpdateLists stores it in both the dictionary and the sorted list, which hold the
 * same objects and must be changed together. DoNextUpsize picks the highest-drop panel that can
 * still be upsized, writes the larger conductor inside a transaction, then calls UpdateAll to
 * recalculate and re-sort the branch before the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    ///     This class loads all panel and feeder parameters info so we can
    ///     check to see if feeders are upsizeable or not without passing/re-reading
    ///     Parameters from 2021BimDoc Class or load feeder info.
    /// </summary>
    public class PanelUpsizeManager
    {
        /// <summary>
        /// Keyed by panel element and holding the same info objects as _sortedPanels; RemovePanel
        /// and UpdateLists use this lookup to find the object to remove from the list.
        /// </summary>
        private Dictionary<FamilyInstance, VoltageDropUpsizeInfo> _panelInfoDict;
        /// <summary>
        /// Kept in CompareTo order, highest maximum feeder voltage drop first, after each load or
        /// update.
        /// </summary>
        private List<VoltageDropUpsizeInfo>                       _sortedPanels;
        /// <summary>
        /// When null, IsFiltered lets every panel through; otherwise only panels whose Id appears
        /// here are added.
        /// </summary>
        private List<FamilyInstance>                                _filterPanels;
        /// <summary>
        /// Multiplies a feeder's automatic ampacity to give its upsize cap; for example 100 A auto
        /// with 1.5 gives a 150 A cap. LoadDoc replaces the constructor's 2 with the document
        /// value.
        /// </summary>
        private double                                              _sizeMultiplier = 1;
        /// <summary>
        /// Wire ampacity table set in LoadDoc; UpdateInfo reads conductor ampacities from it, so
        /// LoadDoc must have run before any panel info is built.
        /// </summary>
        private DMTable                                             _tblWireAmpacity;
        private DMElementInfo                                     _infoDoc;
        /// <summary>
        /// Starting panel of the branch; CanUpsize and StartingPanelVoltageDropFeeder look it up,
        /// and GetHighestUpsizablePanel returns null while it is unset.
        /// </summary>
        private FamilyInstance                                      _initPanel;
        private ConductorOptions                                  _conOps;
        /// <summary>
        /// Starts at 0.03 from the constructor and is replaced by the document value in LoadDoc;
        /// compared with the starting panel's feeder drop in CanUpsize.
        /// </summary>
        private double                                              _voltageDropLimit;
        /// <summary>
        /// Transformer handling mode, compared with the Options reset, ignore and include constants
        /// while walking the branch and building info.
        /// </summary>
        private int                                                 _iXFMRVoltageDrop;
        private bool                                              _lookUpStream;
        /// <summary>
        /// When true, CanEdit defers to the element's editability, and panels that can't be edited
        /// are neither recalculated nor written.
        /// </summary>
        private bool skipNonModifiablePanels = false;

        public double VoltageDropLimitDoc
        {
            get { return _voltageDropLimit; }
        }

        public List<VoltageDropUpsizeInfo> SortedPanels
        {
            get { return _sortedPanels; }
            set { _sortedPanels = value; }
        }

        public Dictionary<FamilyInstance, VoltageDropUpsizeInfo> PanelInfoDict
        {
            get { return _panelInfoDict; }
            set { _panelInfoDict = value; }
        }

        public List<FamilyInstance> AllPanelsBranch { get; set; }

        public int Count
        {
            // Counts only panels that loaded into the sorted list, not every panel in
            // AllPanelsBranch.
            get { return _sortedPanels.Count; }
        }

        public bool IsDocLoaded { get; set; }

        /// <summary>
        /// True only when the starting panel's feeder drop is above the limit and at least one
        /// listed panel still has ampacity headroom; for example a drop of 0.035 against a 0.02
        /// limit passes the first test.
        /// </summary>
        public bool CanUpsize
        {
            get
            {
                var val = false;
                if (PanelInfoDict.Count > 0 && PanelInfoDict.TryGetValue(_initPanel, out var info))
                {
                    val = info.VoltageDropFeeder > VoltageDropLimitDoc;
                }

                return val && SortedPanels.Count > 0 && SortedPanels.Any(a => a.CanUpsize);
            }
        }

        /// <summary>
        /// Returns 0 when the starting panel has no loaded entry, for example when the filter
        /// excluded it or its info failed to load.
        /// </summary>
        public double StartingPanelVoltageDropFeeder
        {
            get
            {
                if (PanelInfoDict.Count > 0 && PanelInfoDict.TryGetValue(_initPanel, out var info))
                {
                    return info.VoltageDropFeeder;
                }

                return 0;
            }
        }

        public double MaxTotalVoltageDrop { get; set; }

        /// <summary>
        /// Sets defaults only; nothing is loaded, so Load or LoadDoc must run before panel info can
        /// be built.
        /// </summary>
        public PanelUpsizeManager()
        {
            _panelInfoDict = new Dictionary<FamilyInstance, VoltageDropUpsizeInfo>();
            _sortedPanels = new List<VoltageDropUpsizeInfo>();
            AllPanelsBranch = new List<FamilyInstance>();
            _sizeMultiplier = 2;
            _voltageDropLimit = 0.03;
            IsDocLoaded = false;
            _lookUpStream = true;
        }

        /// <summary>
        /// Does not load a branch; the caller must call Load afterwards. If conOps is null, LoadDoc
        /// creates conductor options from the document.
        /// </summary>
        public PanelUpsizeManager(ConductorOptions conOps, bool skipNonModifiablePanels, List<FamilyInstance> filterList = null) : this()
        {
            _filterPanels = filterList;
            _conOps = conOps;
            this.skipNonModifiablePanels = skipNonModifiablePanels;
        }

        /// <summary>
        /// The fields must be set before Load runs, because the branch walk reads the filter,
        /// direction and edit-skip flag.
        /// </summary>
        public PanelUpsizeManager(FamilyInstance panel, ConductorOptions conOps, bool skipNonModifiablePanels, List<FamilyInstance> filterList = null, bool lookUpStream = true) : this()
        {
            _filterPanels = filterList;
            _initPanel = panel;
            _conOps = conOps;
            _lookUpStream = lookUpStream;
            this.skipNonModifiablePanels = skipNonModifiablePanels;
            // Branch direction comes from the _lookUpStream field set above.
            Load(_initPanel);
        }

        /// <summary>
        /// Helper for skipping noneditable panels
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private bool CanEdit(Element e) {
            // With skipping turned off, every element counts as editable.
            if(!this.skipNonModifiablePanels) return true;
            return e.IsEditable();
        }

        /// <summary>
        /// Applies at most one one-size conductor step, on the panel chosen by
        /// GetHighestUpsizablePanel, and returns that panel's Id, or null when no step was applied.
        /// </summary>
        public ElementId DoNextUpsize()
        {
            ElementId idReturn = null;
            var info = GetHighestUpsizablePanel();
            if (info != null)
            {
                if (info.IsLoaded)
                {
                    // Works on the feeder with the larger voltage drop; feeder 2 is chosen only
                    // when its positive drop is larger than feeder 1's.
                    var feederNum = info.MaxFeederNumber;
                    // The suffix selects the second feeder's parameters, such as "iSizeConductor2"
                    // instead of "iSizeConductor".
                    var paramNameNumber = feederNum == 2 ? "2" : "";

                    double upsizeAmpMax;
                    int option;
                    int sizeConductor;
                    int conductorUp;

                    if (feederNum == 2)
                    {
                        upsizeAmpMax   = info.AmpacityMaxUpsize2;
                        option         = info.SizeConductorOption2;
                        sizeConductor  = info.SizeConductor2;
                        conductorUp    = info.ConductorUpsized2;
                    }
                    else
                    {
                        upsizeAmpMax   = info.AmpacityMaxUpsize;
                        option         = info.SizeConductorOption;
                        sizeConductor  = info.SizeConductor;
                        conductorUp    = info.ConductorUpsized;
                    }

                    var infoPanel   = ElementInfo.GetPanelInfo(info.Panel);

                    // Only automatic sizing (0) or a conductor already upsized in mode 2 (flag 1)
                    // is changed; every other sizing mode is left as it is.
                    var auto        = sizeConductor == 0;
                    if (auto || sizeConductor == 2 && conductorUp == 1)
                    {
                        var upsizeAll = false;
                        // sSet receives the conductor currently set on this feeder and is used
                        // below to find its option.
                        if (DistributionEquipment.GetFeederConductor(infoPanel, info.Panel, feederNum, false, out var sSet,
                                                                     out var sDef, ref upsizeAll))
                        {
                            // The option lookup always uses mode 2, even for a feeder that was
                            // automatically sized.
                            sizeConductor = 2;
                            if (_conOps.FirstOrDefaultOption(out var feederOrig, sizeConductor, option, sSet))
                            {
                                // Stops when the current conductor is already at or above the cap;
                                // for example a 230 A conductor against a 200 A cap is not
                                // changed.
                                if (feederOrig.Wire.iAmpacity <= upsizeAmpMax)
                                {
                                    ConductorOption upsize = null;
                                    // An IDeviceType of 2 takes the next conductor from the
                                    // equipment sequence, and every other value takes it from the
                                    // feeder sequence.
                                    if (info.IDeviceType == 2)
                                    {
                                        upsize = _conOps.FindNextEquipmentConductor(feederOrig, option);
                                    }
                                    else
                                    {
                                        upsize = _conOps.FindNextFeederConductor(feederOrig, option);
                                    }

                                    // The next size must also fit under the cap; with 150 A
                                    // current and a 200 A cap, a 175 A next size is applied but a
                                    // 230 A one is not.
                                    if (upsize != null && upsize.Wire.iAmpacity <= upsizeAmpMax)
                                    {
                                        var panelName = info.Panel.Name;
                                        using (var t = new Transaction(info.Panel.Document, panelName + " - upsizing conductor " + paramNameNumber))
                                        {
                                            // b tells whether this call started the transaction;
                                            // the commit below runs only when it is true.
                                            var b = t.StartIfModifiable(info.Panel.Document);
                                            var feeder = info.Feeder1;
                                            var vd     = info.VoltageDropOriginal1;
                                            var vdf    = info.VoltageDropFeederOriginal;
                                            if (feederNum == 2)
                                            {
                                                feeder = info.Feeder2;
                                                vd = info.VoltageDropOriginal2;
                                                // The in-memory info is updated even when the panel
                                                // parameters are not written. UpdateInfo does not
                                                // reread ampacities once a cap is known, so
                                                // CanUpsize and the next selection depend on these
                                                // values.
                                                info.ConductorUpsized2 = 1;
                                                info.SizeConductor2 = 2;
                                                info.AmpacityActual2 = upsize.Wire.iAmpacity;
                                            }
                                            else
                                            {
                                                info.ConductorUpsized = 1;
                                                info.SizeConductor = 2;
                                                info.AmpacityActual = upsize.Wire.iAmpacity;
                                            }

                                            // Parameters are written only when the panel may be
                                            // edited; the in-memory values above have already
                                            // changed either way.
                                            if (this.CanEdit(info.Panel))
                                            {
                                                infoPanel.SetInt("iConductorUpsized" + paramNameNumber, 1);
                                                infoPanel.SetInt("iSizeConductor" + paramNameNumber, 2);
                                                infoPanel.SetString("sxWireAmpacityConductor" + paramNameNumber, upsize.Wire.ToString());
                                                infoPanel.SaveDuringTransaction();
                                            }

                                            // The Id is returned even when the parameter writes
                                            // were skipped for a non-editable panel.
                                            idReturn = info.Panel.Id;
                                            // Only a feeder that was automatically sized gets the
                                            // voltage-drop-upsized flag; one already upsized in
                                            // mode 2 is left as it is.
                                            if (auto && CanEdit(feeder))
                                            {
                                                DMUtil.SetParam(feeder, DMP.DMET_Circuit_VoltageDrop_Upsized, "Yes", true);
                                                DMUtil.SetParam(feeder, DMP.DMEN_Circuit_VoltageDrop_Upsized, 1);
                                            }

                                            // Runs inside the open transaction and recalculates
                                            // the whole branch, so the next call ranks panels
                                            // using the new conductor's voltage drop.
                                            UpdateAll();
                                            if (b)
                                            {
                                                t.CommitIfStarted(info.Panel.Document, true);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // UpdateInfo clears IsLoaded on the shared info object when a panel stops
                    // yielding feeder data, so such entries are dropped here and a later call
                    // picks another panel.
                    RemovePanel(info.Panel);
                }
            }

            return idReturn;
        }

        public void ResetPanelUpsizing(DMElementInfo infoPanel, int feederNum)
        {
            if (infoPanel != null)
            {
                var paramNameNumber = "";
                if (feederNum == 2)
                {
                    paramNameNumber = "2";
                }

                var upsize = infoPanel.GetInt("iConductorUpsized" + paramNameNumber);
            }
        }

        /// <summary>
        ///     Update all panels in doc -Slow-could take a while to run/update.
        /// </summary>
        public void UpdateAll()
        {
            // Passed by ref to every Calculate call, so any change one call makes carries over to
            // the next panel.
            var skipModifiedValues = false;
            foreach (var panel in AllPanelsBranch)
            {
                if(CanEdit(panel)) VoltageDrop.Calculate(panel, ref skipModifiedValues);
                // Matches by Name rather than Id, so two panels with the same name would both
                // refresh the first match.
                var panelInfo = SortedPanels.FirstOrDefault(a => a.Panel.Name == panel.Name);
                if (panelInfo != null)
                {
                    panelInfo.Panel = panel;
                }
            }

            for (var i = 0; i < SortedPanels.Count; i++)
            {
                var info = SortedPanels[i];
                var updated = UpdateInfo(info.Panel, info);
                // UpdateInfo changes the same object it is given, so an entry that fails keeps its
                // place in the list with IsLoaded false until DoNextUpsize removes it.
                if (updated != null && updated.IsLoaded)
                {
                    SortedPanels[i] = updated;
                    // Only an existing key is replaced; a panel missing from the dictionary is not
                    // added here.
                    if (PanelInfoDict.TryGetValue(updated.Panel, out var value))
                    {
                        PanelInfoDict[updated.Panel] = updated;
                    }
                }
            }

            SortedPanels.Sort();
        }

        /// <summary>
        /// With a null document nothing happens and IsDocLoaded stays false, so Load clears the
        /// lists instead of building a branch.
        /// </summary>
        public void LoadDoc(Document doc = null)
        {
            if (doc != null)
            {
                if (_conOps == null)
                {
                    _conOps = new ConductorOptions(doc, true);

                    // When the document has no conductors, loading stops before IsDocLoaded is
                    // set.
                    if (_conOps.Conductors.Count <= 0)
                    {
                        return;
                    }
                }

                _tblWireAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(doc));
                _infoDoc         = ElementInfo.GetDocumentInfo(doc);
                _iXFMRVoltageDrop = _infoDoc.GetInt("iXFMRVoltageDrop", 1);
                _voltageDropLimit = _infoDoc.GetDouble("dFeederVoltageDropLimit", 0.02);
                _sizeMultiplier  = _infoDoc.GetDouble("dVoltageDropUpsizeFeederMultiplier");
                // Values below 1, including a missing setting that reads as 0, become 1, so the
                // upsize cap is never below the automatic ampacity.
                if (_sizeMultiplier < 1)
                {
                    _sizeMultiplier = 1;
                }

                IsDocLoaded = true;
            }
        }

        /// <summary>
        ///     //Load branch of Upstream panels with a feeder voltage drop calc.
        /// </summary>
        /// <param name="initPanel"></param>
        public void LoadBranch(FamilyInstance initPanel)
        {
            _initPanel = initPanel;
            ClearLists();
            if (_initPanel != null)
            {
                BuildAllPanelsBranch(_initPanel);
                if (AllPanelsBranch != null && AllPanelsBranch.Count > 0)
                {
                    if (_lookUpStream)
                    {
                        AllPanelsBranch.Reverse();
                    }

                    // UpdateInfo sets Level only for values above 0, so the last panel keeps its
                    // default of 0. Level feeds WeightedVoltageDrop, while sorting uses
                    // MaxVoltageDrop.
                    var level = AllPanelsBranch.Count - 1;
                    foreach (var p in AllPanelsBranch)
                    {
                        AddPanel(p, level);
                        level--;
                    }

                    // AddPanel does not sort, so the list is sorted once here after all panels are
                    // in.
                    SortedPanels?.Sort();
                }
            }
        }

        /// <summary>
        ///     Finds all upstream panels and stores data about them, upstream of init panel.
        /// </summary>
        /// <param name="initPanel"></param>
        /// <param name="lookUpstream">
        ///     Search upstream or downstream as well.
        ///     true=upstream, false=downstream
        /// </param>
        public void Load(FamilyInstance initPanel, bool lookUpstream = true, List<FamilyInstance> panelList=null)
        {
            _initPanel = initPanel;
            if (!IsDocLoaded)
            {
                LoadDoc(_initPanel?.Document);
            }

            if (IsDocLoaded)
            {
                LoadBranch(_initPanel);
            }
            else
            {
                ClearLists();
            }
        }

        /// <summary>
        /// With no filter every panel passes; otherwise a panel must match a listed element by Id.
        /// </summary>
        bool IsFiltered(FamilyInstance panel)
        {
            if (_filterPanels != null)
            {
                return _filterPanels.Any(a => a.Id == panel.Id);
            }
            else
                return true;
        }

        /// <summary>
        ///     Recursive method that finds either upstream or downstream panels until no
        ///     more panels are found.
        /// </summary>
        /// <param name="panel"></param>
        private void BuildAllPanelsBranch(FamilyInstance panel)
        {
            if (panel == null 
                || (DistributionEquipment.IsXFMR(panel) && _iXFMRVoltageDrop == Options.iXFMRVoltageDrop_reset))
            {
                return;
            }
            if (!DistributionEquipment.IsXFMR(panel) || _iXFMRVoltageDrop != Options.iXFMRVoltageDrop_ignore)
            {
                if (!AllPanelsBranch.Any(a => a.Id == panel.Id))
                {
                    AllPanelsBranch.Add(panel);
                }
            }

                // Recursion continues from every panel found until a search returns null or an
                // empty list.
                List<FamilyInstance> panels = null;
                if (_lookUpStream)
                {
                    panels = DistributionEquipment.FindUpstreamPanels(panel);
                }
                else
                {
                    panels = DistributionEquipment.FindDownstreamPanels(panel);
                }

                if (panels != null)
                {
                    foreach (var p in panels)
                    {
                        BuildAllPanelsBranch(p);
                    }
                }

        }

        /// <summary>
        ///     Add a single panel to dict and sortable list.
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="level"></param>
        public void AddPanel(FamilyInstance panel, int level)
        {
            if (panel != null && IsFiltered(panel))
            {
                var info = CreateInfo(panel, true, level);
                UpdateLists(panel, info);
            }
        }

        /// <summary>
        ///     Remove a panel if it exists by element
        /// </summary>
        /// <param name="panel"></param>
        public void RemovePanel(FamilyInstance panel)
        {
            if (_panelInfoDict.ContainsKey(panel))
            {
                SortedPanels.Remove(_panelInfoDict[panel]);
                PanelInfoDict.Remove(panel);
            }
        }

        /// <summary>
        ///     This will clear upsizable panels - this should remove upsizing on panels
        ///     that have no more upsizing capacity left.
        /// </summary>
        public void ClearUnusablePanels()
        {
            var list = new List<FamilyInstance>();
            foreach (var panel in _panelInfoDict.Keys)
            {
                var info = _panelInfoDict[panel];
                if (info == null || info.IsLoaded == false || info.CanUpsize == false)
                {
                    list.Add(panel);
                }
            }

            foreach(var panel in list)
            {
                RemovePanel(panel);
            }
        }

        /// <summary>
        ///     Clear out old lists....in the spirit of cleanliness.
        /// </summary>
        public void ClearLists()
        {
            SortedPanels = new List<VoltageDropUpsizeInfo>();
            PanelInfoDict = new Dictionary<FamilyInstance, VoltageDropUpsizeInfo>();
            AllPanelsBranch = new List<FamilyInstance>();
        }

        /// <summary>
        ///     Update info stored in this class for a single panel.
        ///     If info is null go ahead and add a new panel.
        ///     Can be used to add a new panel.
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="updatedInfo">
        ///     If null attempt to find it in dictionaries.
        /// </param>
        public void UpdateLists(FamilyInstance panel, VoltageDropUpsizeInfo updatedInfo, bool sortPanels = false)
        {
            if (panel != null)
            {
                if (_panelInfoDict.ContainsKey(panel))
                {
                    SortedPanels.Remove(_panelInfoDict[panel]);
                    PanelInfoDict.Remove(panel);
                }

                if (updatedInfo != null && updatedInfo.IsLoaded)
                {
                    SortedPanels.Add(updatedInfo);
                    PanelInfoDict[panel] = updatedInfo;
                    if (sortPanels)
                    {
                        SortPanels();
                    }
                }
            }
        }

        /// <summary>
        ///     Calculate info used to upsize panels, this will trigger a voltage drop calc on the panel
        /// </summary>
        /// <param name="panel"></param>
        /// <returns>
        ///     Returns class with info about feeders from panel
        /// </returns>
        public VoltageDropUpsizeInfo CreateInfo(FamilyInstance panel, bool recalc = true, int level = 0)
        {
            if (panel != null)
            {
                var info = UpdateInfo(panel, new VoltageDropUpsizeInfo(panel), recalc, level);
                if (info != null && info.IsLoaded)
                {
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        ///     Create or Update a single panel upsize info.  This method can be used to add a new
        ///     panel to the list and recalculate all panels.
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        public VoltageDropUpsizeInfo UpdateInfo(FamilyInstance panel, VoltageDropUpsizeInfo info = null, bool recalc = true, int level = 0)
        {
            if (panel != null)
            {
                if (info == null)
                {
                    info = GetInfo(panel);
                    if (info == null) return null;
                }

                info.IsLoaded = false;
                if (level > 0)
                {
                    info.Level = level;
                }

                // A transformer is excluded unless transformer drops are set to be included; the
                // info passed in stays unloaded.
                if (DistributionEquipment.IsXFMR(panel) 
                    && _iXFMRVoltageDrop != Options.iXFMRVoltageDrop_include)
                {
                    return null;
                }

                bool skipModifiedValues;

                if (recalc && CanEdit(panel))
                {
                    skipModifiedValues = false;
                    VoltageDrop.Calculate(panel, ref skipModifiedValues);
                }

                // Reset after any recalculation and then shared by reference through the conductor
                // and table lookups below.
                skipModifiedValues = false;
                var infoPanel      = ElementInfo.GetPanelInfo(panel);
                var feeders        = DistributionEquipment.FindFeeders(panel);
                if (feeders == null || feeders.Count <= 0)
                {
                    return null;
                }

                // When the feeder values can't be read, the info is returned with IsLoaded still
                // false rather than null.
                if (VoltageDrop.GetFeederValuesFromPanel(panel, out var vd1, out var vd2, out var vds ))
                {
                    info.VoltageDropFeeder = vds;
                    // Once a cap is known, only the drop is refreshed; the conductor fields and
                    // ampacities are not reread, and DoNextUpsize keeps them current in memory.
                    if (info.AmpacityMaxUpsize > 0)
                    {
                        info.VoltageDrop1 = vd1;
                        info.IsLoaded = true;
                    }
                    else
                    {
                        var sizeConductor = infoPanel.GetInt("iSizeConductor");
                        var conductorUp   = infoPanel.GetInt("iConductorUpsized");
                        // Same eligibility rule as CanUpsize1: automatic sizing, or mode 2 already
                        // upsized.
                        if (sizeConductor == 0 || sizeConductor == 2 && conductorUp == 1)
                        {
                            info.Feeder1             = feeders[0];
                            info.VoltageDrop1        = vd1;
                            info.SizeConductor       = sizeConductor;
                            info.SizeConductorOption = infoPanel.GetInt("iSizeConductorOption");
                            info.ConductorUpsized    = conductorUp;
                            if (DistributionEquipment.GetFeederConductor(infoPanel, info.Panel, 1, false, out var sSet,
                                                                         out var sDef, ref skipModifiedValues))
                            {
                                // The default and set conductor keys are first turned into table
                                // rows, then each row's iAmpacity is read.
                                var iDef = _tblWireAmpacity.GetFieldInt("sxWireAmpacity", sDef, panel.Name, ref skipModifiedValues);
                                var iSet = _tblWireAmpacity.GetFieldInt("sxWireAmpacity", sSet, panel.Name, ref skipModifiedValues);
                                info.AmpacityAuto    = _tblWireAmpacity.GetFieldInt("iAmpacity", iDef);
                                info.AmpacityActual  = _tblWireAmpacity.GetFieldInt("iAmpacity", iSet);
                                // For example, with 100 A auto and a multiplier of 1.25 the cap is
                                // 125, so a 110 A actual conductor can still be upsized.
                                info.AmpacityMaxUpsize = info.AmpacityAuto * _sizeMultiplier;
                                info.IsLoaded        = true;
                            }
                        }
                    }

                    if (info.AmpacityMaxUpsize2 > 0)
                    {
                        info.VoltageDrop2 = vd2;
                        info.IsLoaded = true;
                    }
                    else
                    {
                        var sizeConductor2 = 0;
                        var conductorUp2   = 0;
                        // Feeder 2 is read only when the panel has at least two feeders; IsLoaded
                        // becomes true when either feeder loads.
                        if (feeders.Count > 1)
                        {
                            sizeConductor2 = infoPanel.GetInt("iSizeConductor2");
                            conductorUp2   = infoPanel.GetInt("iConductorUpsized2");
                            if (sizeConductor2 == 0 || sizeConductor2 == 2 && conductorUp2 == 1)
                            {
                                info.Feeder2             = feeders[1];
                                info.VoltageDrop2        = vd2;
                                info.SizeConductor2       = sizeConductor2;
                                info.SizeConductorOption2 = infoPanel.GetInt("iSizeConductorOption2");
                                info.ConductorUpsized2    = conductorUp2;
                                if (DistributionEquipment.GetFeederConductor(infoPanel, info.Panel, 2, false, out var sSet,
                                                                             out var sDef, ref skipModifiedValues))
                                {
                                    var iDef = _tblWireAmpacity.GetFieldInt("sxWireAmpacity", sDef, panel.Name, ref skipModifiedValues);
                                    var iSet = _tblWireAmpacity.GetFieldInt("sxWireAmpacity", sSet, panel.Name, ref skipModifiedValues);
                                    info.AmpacityAuto2    = _tblWireAmpacity.GetFieldInt("iAmpacity", iDef);
                                    info.AmpacityActual2  = _tblWireAmpacity.GetFieldInt("iAmpacity", iSet);
                                    info.AmpacityMaxUpsize2 = info.AmpacityAuto2 * _sizeMultiplier;
                                    info.IsLoaded        = true;
                                }
                            }
                        }
                    }
                }
            }

            return info;
        }

        /// <summary>
        ///     Find the panel in the info dictionary.
        /// </summary>
        /// <param name="panel"></param>
        /// <returns></returns>
        public VoltageDropUpsizeInfo GetInfo(FamilyInstance panel)
        {
            VoltageDropUpsizeInfo dv1 = null;
            if (panel != null)
            {
                if (_panelInfoDict.TryGetValue(panel, out dv1))
                {
                    return dv1;
                }

            }

            return dv1;
        }

        /// <summary>
        /// This method is used when an upsize does occur among panels in the branch to pull the next panel that needs
        /// upsizing.  Because panels can be dependend on upstream panels being upsized first, this method allow the function
        /// to upsize the panels in the correct order.
        /// </summary>
        /// <returns></returns>
        public VoltageDropUpsizeInfo GetHighestUpsizablePanel()
        {
            if (_initPanel == null || SortedPanels == null)
                return null;

            SortedPanels.Sort();
            return SortedPanels.Where(info => info.CanUpsize).FirstOrDefault();
        }

        private void SortPanels()
        {
            SortedPanels.Sort();
        }
    }

    /// <summary>
    ///     Panel upsize info used by the upsize manager.
    /// </summary>
    public class VoltageDropUpsizeInfo : IComparable<VoltageDropUpsizeInfo>
    {
        private int _maxFeederNumber;
        private double _maxVoltageDrop;
        private double _voltageDrop1;
        private double _voltageDrop2;
        private double _voltageDropFeeder;

        public FamilyInstance Panel { get; set; }

        /// <summary>
        /// Non-positive drops count as absent; for example VoltageDrop1 0.025 and VoltageDrop2 0
        /// give 0.025, and if neither is positive the result is 0.
        /// </summary>
        public double MaxVoltageDrop
        {
            get
            {
                if (VoltageDrop1 > 0 && VoltageDrop2 > 0)
                {
                    return Math.Max(VoltageDrop1, VoltageDrop2);
                }
                else if (VoltageDrop1 > 0)
                {
                    return VoltageDrop1;
                }
                else if (VoltageDrop2 > 0)
                {
                    return VoltageDrop2;
                }

                return 0;
            }
        }

        public double VoltageDropOriginal1 { get; set; }
        public double VoltageDropOriginal2 { get; set; }

        /// <summary>
        /// The first value assigned while the original is zero or below becomes the baseline; later
        /// assignments change only the current drop.
        /// </summary>
        public double VoltageDrop1
        {
            get => _voltageDrop1;
            set
            {
                _voltageDrop1 = value;
                if (VoltageDropOriginal1 <= 0)
                {
                    VoltageDropOriginal1 = value;
                }
            }
        }

        public double VoltageDrop2
        {
            get => _voltageDrop2;
            set
            {
                _voltageDrop2 = value;
                if (VoltageDropOriginal2 <= 0)
                {
                    VoltageDropOriginal2 = value;
                }
            }
        }

        public double VoltageDropFeederOriginal { get; set; }

        public double VoltageDropFeeder
        {
            get => _voltageDropFeeder;
            set
            {
                _voltageDropFeeder = value;
                if (VoltageDropFeederOriginal <= 0)
                {
                    VoltageDropFeederOriginal = value;
                }
            }
        }

        /// <summary>
        /// A tie or a missing second drop selects feeder 1; VoltageDrop1 0.02 and VoltageDrop2 0.03
        /// select feeder 2.
        /// </summary>
        public int MaxFeederNumber
        {
            get
            {
                if (VoltageDrop2 <= 0)
                {
                    return 1;
                }

                return MaxVoltageDrop == VoltageDrop1 ? 1 : 2;
            }
        }

        public bool CanUpsize => CanUpsize1 || CanUpsize2;

        /// <summary>
        /// Needs a known positive ampacity, an eligible sizing mode, and an actual ampacity
        /// strictly below the cap; reaching the cap exactly returns false.
        /// </summary>
        public bool CanUpsize1
        {
            get
            {
                if (AmpacityActual <= 0)
                    return false;

                if (SizeConductor == 0 || SizeConductor == 2 && ConductorUpsized == 1)
                {
                    return AmpacityActual < AmpacityMaxUpsize;
                }

                return false;
            }
        }

        public bool CanUpsize2
        {
            get
            {
                if (AmpacityActual2 <= 0)
                    return false;

                if (SizeConductor2 == 0 || SizeConductor2 == 2 && ConductorUpsized2 == 1)
                {
                    return AmpacityActual2 < AmpacityMaxUpsize2;
                }

                return false;
            }
        }

        public int IDeviceType { get; set; }

        public int AmpacityAuto { get; set; }

        public int AmpacityAuto2 { get; set; }

        public double AmpacityMaxUpsize { get; set; }

        public double AmpacityMaxUpsize2 { get; set; }

        public double AmpacityActual { get; set; }

        public double AmpacityActual2 { get; set; }

        public bool IsLoaded { get; set; }

        /// <summary>
        /// Conductors can be upsized manually or automatically, each different as well on panel 2.
        /// </summary>
        public int SizeConductor { get; set; }

        public int SizeConductor2 { get; set; }

        public int ConductorUpsized { get; set; }

        public int ConductorUpsized2 { get; set; }

        public ElectricalSystem Feeder1 { get; set; }
        
        public ElectricalSystem Feeder2 { get; set; }

        public ElectricalSystem MaxFeeder
        {
            get
            {
                if (MaxFeederNumber == 2)
                {
                    return Feeder2;
                }
                else
                    return Feeder1;
            }
        }

        public int Level { get; set; }

        /// <summary>
        /// Scales the drop by 10 / (Level + 1), so 0.03 at level 1 gives 0.15 and at level 4 gives
        /// 0.06; CompareTo does not use it.
        /// </summary>
        public double WeightedVoltageDrop
        {
            get
            {
                double weightedLevel = 10;
                var weightedValue = MaxVoltageDrop * (weightedLevel / (Level + 1));
                return weightedValue;
            }
        }

        /// <summary>
        /// -1 until UpdateInfo reads the option from the panel.
        /// </summary>
        public int SizeConductorOption { get; set; } = -1;
        public int SizeConductorOption2 { get; set; } = -1;
        public bool DoParamUpdate { get; set; } = false;

        /// <summary>
        /// Reads the device type once from the family info; DoNextUpsize uses it to choose the
        /// conductor sequence.
        /// </summary>
        public VoltageDropUpsizeInfo(FamilyInstance panel)
        {
            Panel   = panel;
            var inf = ElementInfo.GetFamilyInfo(panel);
            IDeviceType = inf.GetInt("iDeviceType");
        }


        /// <summary>
        /// The comparison is reversed so sorting puts the highest maximum drop first, for example
        /// 0.04 before 0.03.
        /// </summary>
        public int CompareTo(VoltageDropUpsizeInfo other)
        {
            if (other == null)
                return 1;
            return other.MaxVoltageDrop.CompareTo(MaxVoltageDrop);
        }

        /// <summary>
        /// Shows the panel name when a panel is set.
        /// </summary>
        public override string ToString()
        {
            return Panel != null ? Panel.Name : base.ToString();
        }
    }
}
