/*
 * Holds the shared names, caches and lookups for the one-line diagram code: fixed file, family and
 * connection-type strings, equipment graphic label and file lists, a loader that builds the
 * type-name list for a graphic, feeder-segment linking, and selection helpers that turn picked
 * one-line elements into electrical circuits. The caches are static dictionaries that start null.
 * LoadFamilySymbolList reads and fills its two caches only after a caller has created them, and
 * whether OpenedGraphicProjectCache exists decides if it closes the graphic document it opened.
 * Feeder linking writes each segment's stored info, either in its own transaction or in one the
 * caller already has open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System.Collections.ObjectModel;
using ZallaNix.Utilities.Extensions;
using System.Security.Policy;
using System.Windows.Media.Animation;

namespace ZallaNix {
	public static partial class OneLineDiagram {
        public static string EquipmentFileName { get; } = "dme-equipment.txt";
        public static string FeedersFileName { get; } = "dme-feeders.txt";
        public static string ViewLabelName { get; } = "single-line";
        public static string ViewLabelNameSentenceCase { get; } = "Single-line";
        public static string ViewLabelNameTitle { get; } = "Single-Line";

        private static string SymbolLocation = "DME_SymbolLocation", SymbolWidth= "DME_SymbolWidth";

        public static string ConnectionFamily = "DME-Connection";
        public static string ConnectionFamilyBranchCircuit = "EBIM-Connection-BranchCircuit";
        public static string CheckFamilyExists_Warning = "\nCheck the spelling of the graphic file name in the Single-Line Diagram Device Graphics or Single-Line Diagram Feeder Graphics command, and confirm that the file exists in your customization folder.";

        public static string ConnectionFamilyTopLugs = "DME-Connection-TopLugs";
        public static string ConnectionFamilyBottomLugs = "DME-Connection-BottomLugs";

        /// <summary>
        /// Each connection-type string pairs a side (Downstream or Upstream) with a direction, and
        /// for downstream ones an offset or the word Segment; the text itself is the value, so
        /// editing it changes the string every user of these fields sees.
        /// </summary>
        public static string Connection_ToAboveCentered = "Downstream, To Above, Offset Centered";

        public static string Connection_ToAboveLeft = "Downstream, To Above, Offset Left";

        public static string Connection_ToAboveRight = "Downstream, To Above, Offset Right";

        public static string Connection_ToBelowCentered = "Downstream, To Below, Offset Centered";

        public static string Connection_ToBelowLeft = "Downstream, To Below, Offset Left";

        public static string Connection_ToBelowRight = "Downstream, To Below, Offset Right";

        public static string Connection_ToLeftCentered = "Downstream, To Left, Offset Centered";

        public static string Connection_ToLeftDown = "Downstream, To Left, Offset Down";

        public static string Connection_ToLeftUp = "Downstream, To Left, Offset Up";

        public static string Connection_ToRightCentered = "Downstream, To Right, Offset Centered";

        public static string Connection_ToRightDown = "Downstream, To Right, Offset Down";

        public static string Connection_ToRightUp = "Downstream, To Right, Offset Up";

        public static string Connection_ToAboveFromSegment = "Downstream, To Above, Segment";

        public static string Connection_ToBelowFromSegment = "Downstream, To Below, Segment";

        public static string Connection_ToLeftFromSegment = "Downstream, To Left, Segment";
        
        public static string Connection_ToRightFromSegment = "Downstream, To Right, Segment";

        /// <summary>
        /// The upstream names cover the four directions, a Not Found case, and a second set
        /// suffixed with 2 that differs from the first only by that suffix.
        /// </summary>
        public static string Connection_FromAbove = "Upstream, From Above";

        public static string Connection_FromBelow = "Upstream, From Below";

        public static string Connection_FromLeft = "Upstream, From Left";

        public static string Connection_FromRight = "Upstream, From Right";

        public static string Connection_FromNotFound = "Upstream, Not Found";
        
        public static string Connection_FromAbove2 = "Upstream, From Above 2";

        public static string Connection_FromBelow2 = "Upstream, From Below 2";

        public static string Connection_FromLeft2 = "Upstream, From Left 2";

        public static string Connection_FromRight2 = "Upstream, From Right 2";

        public partial class EquipmentGraphics 
        {
            /// <summary>
            /// Projects the Name of each entry in the transformer or other list, chosen by group
            /// type; any other group type yields an empty list, and a new list is built on every
            /// call, so callers may change it freely.
            /// </summary>
            public static List<string> OneLineList_labelImpl(Group.GroupType type)
            {
                if (type == Group.GroupType.TRANSFORMER)
                    return new List<string>(OneLineListTransformer.Select(x => x.Name));
                if (type == Group.GroupType.OTHER)
                    return new List<string>(OneLineListOther.Select(x => x.Name));
                return new List<string>();
            }
            /// <summary>
            /// Same selection as the label method, but projects each entry's File, so for one group
            /// type the two results line up index by index.
            /// </summary>
            public static List<string> OneLineList_familyImpl(Group.GroupType type)
            {
                if (type == Group.GroupType.TRANSFORMER)
                    return new List<string>(OneLineListTransformer.Select(x => x.File));
                if (type == Group.GroupType.OTHER)
                    return new List<string>(OneLineListOther.Select(x => x.File));
                return new List<string>();
            }
        }
        /// <summary>
        /// Returns the sorted type names available for a graphic, trying the cache first, then a
        /// family of that name already loaded in the given document, then the family file on disk,
        /// and finally a one-entry fallback list.
        /// </summary>
        public static ObservableCollection<string> LoadFamilySymbolList(string sGraphic, Document doc)
        {
            // A cached hit returns the same ObservableCollection instance stored earlier, so every
            // caller that asks for this graphic shares one collection and sees changes made to it.
            if (cache_FamilySymbolList != null && cache_FamilySymbolList.ContainsKey(sGraphic))
            {
                return cache_FamilySymbolList[sGraphic];
            }
            else
            {
                // Find the family and current symbol used in the graphic project file.
                bool bAlreadyOpen = false;
                string sCurrentSymbol = "";
                // The flag depends only on whether the cache dictionary exists, not on whether
                // this graphic is in it; when the dictionary exists, the opened graphic document
                // is left open below instead of being closed.
                if (null != OneLineDiagram.OpenedGraphicProjectCache) bAlreadyOpen = true;
                Document docGraphic = OpenProjectFileCached(sGraphic, doc);
                // Until the graphic project gives a better answer, the graphic name itself is used
                // as the family name to search for.
                string sFamilyName = sGraphic;
                if (docGraphic != null && docGraphic.IsValidObject)
                {
                    try
                    {
                        FilteredElementCollector collector = new FilteredElementCollector(docGraphic);
                        collector.OfCategory(BuiltInCategory.OST_DetailComponents);
                        collector.OfClass(typeof(FamilyInstance));
                        // Only the first detail-component instance in the graphic project is read;
                        // its type name becomes the current symbol and its family name replaces
                        // the graphic name. If there is none, both defaults stay as they are.
                        if (collector.Count() != 0)
                        {
                            Element elem = collector.First();
                            FamilyInstance inst = elem as FamilyInstance;
                            if (inst != null)
                            {
                                sCurrentSymbol = inst.Symbol.Name;
                                sFamilyName = inst.Symbol.Family.Name;
                            }
                        }
                    }
                    finally
                    {
                        // The close is wrapped in a catch-all so that a failure to close never
                        // hides the result or an exception from the lookup above.
                        if (!bAlreadyOpen)
                        {
                            try { docGraphic.Close(false); } catch { }
                        }
                    }
                }

                // See if the family is already loaded in this project. (not very fast, but faster
                // than opening the family file)
                bool bFoundFamily = false;
                var listTypeNames = new List<string>();
                // Searches the host document's loaded families by exact name, which avoids opening
                // a family file when the family is already present.
                FilteredElementCollector elementCollector = new FilteredElementCollector(doc);
                elementCollector.OfClass(typeof(Family));
                foreach (Element elem in elementCollector.ToElements())
                {
                    Family family = elem as Family;
                    if (family != null)
                    {

                        // A family qualifies if its category id, read as an integer, is the
                        // detail-components category or the second raw category value written
                        // here; families in other categories are passed over even when the name
                        // matches.
                        if (family.FamilyCategoryId.GetIntValue() == (int)BuiltInCategory.OST_DetailComponents ||
                            family.FamilyCategoryId.GetIntValue() == -2005028)
                        {
                            // The first family whose name matches supplies every FamilySymbol type
                            // name, and the loop stops there, so later families with the same name
                            // are never read.
                            if (family.Name == sFamilyName)
                            {
                                foreach (ElementId symbolId in family.GetFamilySymbolIds())
                                {
                                    Element symbol = doc.GetElement(symbolId);
                                    FamilySymbol typeSymbol = symbol as FamilySymbol;
                                    if (typeSymbol != null) listTypeNames.Add(typeSymbol.Name);
                                }
                                bFoundFamily = true;
                                break;
                            }
                        }
                    }
                }

                if (bFoundFamily == false)
                {
                    // Otherwise open the family file. (slow)
                    var famFile = OpenFamilyFile(sFamilyName, doc, false);
                    if (famFile != null)
                    {
                        try
                        {
                            foreach (FamilyType familyType in famFile.FamilyManager.Types)
                            {
                                if (familyType.Name != " ")
                                {
                                    listTypeNames.Add(familyType.Name);
                                }
                            }
                            // Success is flagged only after every type has been read; the finally
                            // block then closes the family document without saving, even if
                            // reading threw.
                            bFoundFamily = true;
                        }
                        finally
                        {
                            try { famFile.Close(false); } catch { }
                        }
                    }
                }

                // If this is a symbol in an existing device that was removed from the
                // family file (can happen for device types that are not commonly used),
                //  the symbol will not appear in the family. To be safe, delete the 
                // list of symbols and just use the existing symbol instead.
                if (bFoundFamily == false) listTypeNames.Clear();

                // The list is never returned empty: with no type names found, an empty graphic
                // name gives the single entry None, and any other name is used as its own entry,
                // so a graphic named Switch with no family found yields just Switch.
                if (listTypeNames.Count == 0)
                {
                    if (sGraphic == "") 
                        listTypeNames.Add("None");
                    else
                        listTypeNames.Add(sGraphic);
                }

                // The comparer is created in a using block, so it is disposed right after the
                // sort.
                using (var compare = new DMUtil.NaturalComparer())
                {
                    listTypeNames.Sort(compare);

                }

                var listSymbols = new ObservableCollection<string>(listTypeNames);
                // The early return for cached keys keeps this Add from meeting a duplicate key;
                // with a null cache the list is built and returned but not stored.
                if (cache_FamilySymbolList != null) cache_FamilySymbolList.Add(sGraphic, listSymbols);
                // The default symbol is stored only when the graphic project supplied a current
                // type name, and the first value stored for a graphic is kept on later calls.
                if (cache_DefaultSymbolList != null && sCurrentSymbol != ""
                    && !cache_DefaultSymbolList.ContainsKey(sGraphic))
                    cache_DefaultSymbolList.Add(sGraphic, sCurrentSymbol); // cache the current symbol (Graphic File field) for this line
                return listSymbols;
            }
        }
        public static Dictionary<string, FamilySymbol> FeederIDGraphicCache = null;
        public static Dictionary<string, Tuple<FamilySymbol, FamilySymbol>> FeederSegmentGraphicCache = null;
        public static Dictionary<int, Tuple<double, double>> IDWidthCache = null;
        
        /// <summary>
        /// Links every segment of the feeder that contains the given segment: the feeder's segments
        /// are gathered, this segment is added, and all are linked in one transaction. An invalid
        /// or null segment is ignored.
        /// </summary>
        public static void AddFeederLinkId(FamilyInstance feederSegment) {
            if (feederSegment == null || !feederSegment.IsValidObject) return;
            DMElementInfo elemInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feederSegment);
            List<FamilyInstance> feeder = FeederFromFeederSegment(feederSegment);
            feeder.Add(feederSegment);
            AddFeederLinkIds(feeder);
        }
        /// <summary>
        /// Leading invalid elements are dropped so that the first element can supply the document
        /// for the transaction; invalid elements further on are skipped inside the loops.
        /// </summary>
        public static void AddFeederLinkIds(List<FamilyInstance> feederSegmentInstances, bool doTransaction = true)
        {
            // add Link Feeder ID for each segment in feeder

            while (feederSegmentInstances.Count > 0 && !feederSegmentInstances[0].IsValidObject)
            {
                feederSegmentInstances.RemoveAt(0);
            }
            if (feederSegmentInstances.Count > 0)
            {
                using (Transaction trans = new Transaction(feederSegmentInstances[0].Document))
                {
                    // With doTransaction false the transaction is created but never started or
                    // committed, so the writes below land in whatever transaction the caller
                    // already has open.
                    if (doTransaction) trans.Start("Linked feeder");
                    foreach (var doc_elem_ in feederSegmentInstances)
                    {
                        if (!doc_elem_.IsValidObject) continue;
                        DMElementInfo elemInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(doc_elem_);
                        // Every valid segment gets SetIdList called once for each other valid
                        // segment, skipping itself by id; with segments A, B and C, A is given B
                        // and C, B is given A and C, and C is given A and B, so the number of
                        // calls grows with the square of the count.
                        foreach (var d_ in feederSegmentInstances)
                        {
                            if (!d_.IsValidObject) continue;
                            if (doc_elem_.Id != d_.Id)
                            {
                                elemInfo.SetIdList("Link_Feeder", d_.Id);
                            }
                        }
                        elemInfo.SaveDuringTransaction();
                    }
                    if (doTransaction) trans.Commit();
                }
            }
        }
        private static int iCacheCount = 0;

        /// <summary>
        /// Asks the user to pick one one-line element and resolves it to a single circuit. It
        /// returns false on cancel, on a panel, or when nothing is found, and true only with es
        /// set.
        /// </summary>
        public static bool GetCircuitFromOneLine(UIDocument uidoc, out ElectricalSystem es) {
            es = null;
            FamilyInstance inst = null, arrow0 = null, arrow1 = null;
            OneLineDiagram.SelectOneLineElement("Select circuit or device on a circuit:", uidoc, out inst, out arrow0, out arrow1);
            if (inst == null && arrow0 == null && arrow1 == null) {
                return false;
            } else if (inst != null) {
                // A device with no model element is read from its stored one-line info, whose
                // PrimaryCircuit id gives the circuit; if that id does not lead to an
                // ElectricalSystem, control falls through to the final false.
                FamilyInstance mep = OneLineDiagram.DeviceModelFromOneLine(inst);
                if (mep == null) {
                    DMElementInfo elem = ElementInfo.GetOneLineInstanceDeviceInfo(inst);
                    ElementId id = elem.GetId("PrimaryCircuit");
                    Element elem2 = uidoc.Document.GetElement(id);
                    es = elem2 as ElectricalSystem;
                    if (es != null) return true;
                } else if (DistributionEquipment.IsPanel(mep)) {
                    DMUtil.MessageBox("A panel was selected.\n\nSelect a device or branch circuit.");
                    return false;
                } else {
                    MEPModel model = mep.MEPModel;
                    var es_list = model.GetElectricalSystems().ToList();
                    if (es_list.Count == 1) {
                        es = es_list[0];
                    } else if (es_list.Count > 1)  {
                        // At most four circuits are offered, since the dialog takes four choice
                        // strings; a device on six circuits shows only the first four.
                        int count = Math.Min(es_list.Count, 4);
                        string[] choices = new string[4];
                        // up to 4 choices
                        var es_dict = new Dictionary<string, ElectricalSystem>();
                        // Each label is the base equipment name, a dash and the circuit number,
                        // such as P1-12, and the dictionary maps the label back to its circuit.
                        for (int c = 0; c < count; c++) {
                            choices[c] = ((MEPSystem)es_list[c]).BaseEquipment.Name + "-" + es_list[c].CircuitNumber;
                            es_dict[choices[c]] = es_list[c];
                        }
                        for (int c = count; c < 4; c++) choices[c] = "";
                        using (var compare = new DMUtil.NaturalComparer()) {
                            Array.Sort(choices, compare);
                        }
                        // Sorting can put the blank padding strings first, so blanks are moved to
                        // the end; the dialog's choices then start with the real labels, and
                        // choice n (1-based) maps to choices[n-1].
                        choices = choices.Where(s => s != "").Concat(choices.Where(s => s == "")).ToArray();
                        int choice = DMUtil.DoTaskDialog(
                                   "Multiple Circuits on Device", "Select which circuit to use.",
                                   choices[0], choices[1], choices[2], choices[3],
                                   1, true);
                        // A zero result from the dialog is treated as cancel.
                        if (choice == 0) {
                            return false;
                        }
                        if (es_dict.ContainsKey(choices[choice - 1])) {
                            es = es_dict[choices[choice - 1]];
                        }
                    }
                    if (es != null) {
                        return true;
                    }
                }
            } else {
                // When both arrow elements are set, the circuit from the second one replaces the
                // first.
                if (arrow0 != null) es = OneLineDiagram.BranchCircuitModelFromOneLine(arrow0);
                if (arrow1 != null) es = OneLineDiagram.BranchCircuitModelFromOneLine(arrow1);
                if (es == null) {
                    DMUtil.MessageBox("Could not find a circuit for the selected element.");
                    return false;
                } return true;
            } return false;
        }
        /// <summary>
        /// Multi-select form of the single-circuit lookup: it gathers every distinct circuit from
        /// the picked devices and arrows, using integer element ids to drop duplicates.
        /// </summary>
        public static bool GetMultiCircuitFromOneLine(UIDocument uidoc, out List<ElectricalSystem> es_list) {
            // selects list of circuit and device one line instances and returns model list of electrical systems
            es_list = null;
            List<int> es_ints = new List<int>();
            List<FamilyInstance> inst_list = null, arrow0_list = null, arrow1_list = null;
            if (!OneLineDiagram.SelectOneLineElements("Select circuit or device on a circuit:", uidoc, out inst_list, out arrow0_list, out arrow1_list)) return false;
            if (inst_list == null && arrow0_list == null && arrow1_list == null) {
                return false;
            } else {
                es_list = new List<ElectricalSystem>();
                bool panelSelected = false;
                if (inst_list != null) {
                    foreach (var inst in inst_list) {
                        FamilyInstance mep = OneLineDiagram.DeviceModelFromOneLine(inst);
                        if (mep == null) {
                            DMElementInfo elem = ElementInfo.GetElementInfoReadOnly(inst);
                            // Among devices with no model element, only those whose stored info
                            // has bEOL set contribute their PrimaryCircuit; the others add
                            // nothing.
                            if (elem.GetBool("bEOL")) {
                                ElementId id = elem.GetId("PrimaryCircuit");
                                Element elem2 = uidoc.Document.GetElement(id);
                                if (elem2 == null) continue;
                                ElectricalSystem es = elem2 as ElectricalSystem;
                                if (es == null) continue;
                                if (!es_ints.Contains(es.Id.GetIntValue())) {
                                    es_list.Add(es);
                                    es_ints.Add(es.Id.GetIntValue());
                                }
                            }
                        } else if (DistributionEquipment.IsPanel(mep)) {
                            // Panels add no circuits here; the flag only picks which message to
                            // show when nothing at all was found.
                            panelSelected = true;
                        } else {
                            MEPModel model = mep.MEPModel;
                            // A model device adds all of its electrical systems, with no choice
                            // dialog, unlike the single-select version.
                            foreach (var m in model.GetElectricalSystems()) {
                                if(!es_ints.Contains(m.Id.GetIntValue())) {
                                    es_list.Add(m);
                                    es_ints.Add(m.Id.GetIntValue());
                                }
                            }
                        }
                    }
                }
                if (arrow0_list != null) foreach (var elem in arrow0_list) {
                    ElectricalSystem es = OneLineDiagram.BranchCircuitModelFromOneLine(elem);
                    if (es == null) continue;
                    if(!es_ints.Contains(es.Id.GetIntValue())) {
                        es_list.Add(es);
                        es_ints.Add(es.Id.GetIntValue());
                    }
                }
                if (arrow1_list != null) foreach (var elem in arrow1_list) {
                    ElectricalSystem es = OneLineDiagram.BranchCircuitModelFromOneLine(elem);
                    if (es == null) continue;
                    if(!es_ints.Contains(es.Id.GetIntValue())) {
                        es_list.Add(es);
                        es_ints.Add(es.Id.GetIntValue());
                    }
                }
                // Returning true always means at least one circuit was found; selecting a panel
                // alongside a device with circuits still succeeds quietly.
                if (es_list == null || es_list.Count == 0) {
                    if (panelSelected) {
                        DMUtil.MessageBox("A panel was selected.\n\nSelect a device or branch circuit.");
                        return false;
                    } else {
                        DMUtil.MessageBox("Could not find a circuit for the selected element.");
                        return false;
                    }
                } else return true;
            }
        }

        public static Dictionary<int, Tuple<PanelConnectionInfo, PanelConnectionInfo, PanelConnectionInfo>> PanelConnectionCache = null;
        
        public static Dictionary<int, PanelConnectionFamilyExtract> PanelConnectionFamilyExtractCache = null;

        /// <summary>
        /// Maps a graphic name to its sorted type-name collection; filled only by
        /// LoadFamilySymbolList and only while non-null.
        /// </summary>
        public static Dictionary<string, ObservableCollection<string>> cache_FamilySymbolList = null;
        /// <summary>
        /// Maps a graphic name to the type name of the first detail instance in its graphic
        /// project, when there is one.
        /// </summary>
        public static Dictionary<string, string> cache_DefaultSymbolList = null;
        /// <summary>
        /// While this is non-null, LoadFamilySymbolList leaves the graphic project documents it
        /// opens unclosed.
        /// </summary>
        public static Dictionary<string, Document> OpenedGraphicProjectCache = null;
        public static Dictionary<string, List<TagInfoCacheEntry>> GraphicFileTagsCache = null;
        public static Dictionary<int, double> SegmentBoxWidthCache = null;
    }
}
