/*
 * Classifies selected one-line diagram items by the model element each one resolves to, and edits
 * one kind of them. Edit_CheckListForDifferentTypeClass does all its work in its constructor. It
 * sorts device, feeder and branch-circuit diagram instances into kinds and asks the user to choose
 * when more than one kind is present. It then runs one Build method, which pushes data into the
 * model inside transaction groups and fills id lists and Use flags for the caller.
 * FamilyTypeErrorSingleton holds one shared cache of substituted family types and a deduplicated
 * log of missing graphics, read back through IssueList or ReportChanges and emptied by
 * ClearFamilyTypeCache. The remaining classes are plain data holders for feeders, circuits, panel
 * connections and segments to move.
 */
using System;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZallaNix.Utilities.Extensions;
using System.IO;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Sorts the selected diagram items by the kind of model item they are linked to, and lets the user pick one kind to edit.
        /// </summary>
        private partial class Edit_CheckListForDifferentTypeClass
        {
            /// <summary>
            /// Filled by BuildPanelList with model panel ids and by BuildFeederList with fed panel
            /// ids, stored as integers through DmExtensions.GetIntValue; entries are appended
            /// without a duplicate check.
            /// </summary>
            public List<int> panelEditIdList { get; private set; } = new List<int>();
            /// <summary>
            /// Filled only by BuildBranchCircuitDeviceList, which adds each model instance id at
            /// most once.
            /// </summary>
            public List<ElementId> instanceEditIdList { get; private set; } = new List<ElementId>();
            /// <summary>
            /// Filled by BuildBranchCircuitList or BuildFeederCircuitList with the circuits that
            /// were updated.
            /// </summary>
            public List<ElectricalSystem> esCircuitList { get; private set; } = new List<ElectricalSystem>();

            /// <summary>
            /// The input lists are kept in fields because the Build method chosen at the end of the
            /// constructor walks them a second time.
            /// </summary>
            private List<FamilyInstance> deviceList = new List<FamilyInstance>();
            private List<FamilyInstance> _feederList = new List<FamilyInstance>();
            private List<FamilyInstance> branchCircuitList = new List<FamilyInstance>();

            /// <summary>
            /// The caller reads these flags after construction. Each Build method sets its flag
            /// first, so a flag can be true even when its loop added nothing. BuildFeederList also
            /// sets UseEditPanel, because feeders are edited through the panel they feed.
            /// </summary>
            public bool UseEditPanel = false;
            public bool UseEditInstance = false;
            public bool UseEditCircuit = false;
            /// <summary>
            /// Starts true and is cleared by the first item that resolves to a valid model element,
            /// or by an unresolved device whose element info has bEOL set.
            /// </summary>
            public bool NotLinked = true;

            /// <summary>
            /// All work happens here: classify, pick a kind (directly or by dialog), then run the
            /// matching Build method. Results are read from the public lists and flags afterwards.
            /// </summary>
            public Edit_CheckListForDifferentTypeClass(Document doc, List<FamilyInstance> deviceList, List<FamilyInstance> feederList, List<FamilyInstance> branchCircuitList)
            {
                // These fields are assigned before anything else because the Build methods invoked
                // at the end read them, and they also read doc.
                this.deviceList = deviceList;
                _feederList = feederList;
                this.branchCircuitList = branchCircuitList;
                this.doc = doc;

                bool hasPanel = false;
                bool hasBranchDevice = false;
                bool hasFeeder = false;
                bool hasBranchCircuit = false;
                bool hasFeederCircuit = false;

                foreach (FamilyInstance fiDiagram in deviceList)
                {
                    FamilyInstance fiModel = DeviceModelFromOneLine(fiDiagram);
                    // A device with no valid model element counts only when its read-only element
                    // info has bEOL set. It is then treated as a branch circuit, so
                    // BuildBranchCircuitList's second pass can reach the circuits listed on it.
                    if (fiModel == null || !fiModel.IsValidObject)
                    {
                        DMElementInfo info = ElementInfo.GetElementInfoReadOnly(fiDiagram);
                        if (info.GetBool("bEOL"))
                        {
                            NotLinked = false;
                            hasBranchCircuit = true;
                        }
                    }
                    else
                    {
                        NotLinked = false;
                        // A linked device is either distribution equipment (a panel) or a branch
                        // circuit device. Each linked device sets exactly one of these two flags.
                        if (DistributionEquipment.IsPanel(fiModel))
                        {
                            hasPanel = true;
                        }
                        else
                        {
                            hasBranchDevice = true;
                        }
                    }
                }

                // Feeder diagram items are classified by the circuit they resolve to, not by the
                // list they came from, so a non-feeder circuit found here sets hasBranchCircuit.
                foreach (FamilyInstance fiFeeder in feederList)
                {
                    ElectricalSystem es = CircuitModelFromOneLine(fiFeeder);
                    if (es == null || !es.IsValidObject)
                    {
                        continue;
                    }
                    NotLinked = false;
                    if (Circuit.IsFeeder(es))
                    {
                        hasFeeder = true;
                    }
                    else
                    {
                        hasBranchCircuit = true;
                    }
                }

                // Branch-circuit diagram items follow the same rule; a feeder circuit found here
                // sets hasFeeder.
                foreach (FamilyInstance fiBranchCircuit in branchCircuitList)
                {
                    ElectricalSystem es = CircuitModelFromOneLine(fiBranchCircuit);
                    if (es == null || !es.IsValidObject)
                    {
                        continue;
                    }
                    NotLinked = false;
                    if (Circuit.IsFeeder(es))
                    {
                        hasFeeder = true;
                    }
                    else
                    {
                        hasBranchCircuit = true;
                    }
                }

                // When nothing resolved, no Build method runs: all Use flags stay false and every
                // result list stays empty.
                if (NotLinked)
                {
                    DMUtil.MessageBox("Selected item is not linked to anything in the model.");
                    return;
                }

                // typeCount counts the true flags. For example, if only hasFeeder is true, the
                // count is 1 and BuildFeederList runs with no dialog. Every path that clears
                // NotLinked also sets a flag, so at this point the count is at least 1.
                List<bool> typeFlags = new List<bool>() { hasPanel, hasBranchDevice, hasFeeder, hasBranchCircuit, hasFeederCircuit };
                int typeCount = typeFlags.Count(x => x);
                if (typeCount == 1)
                {
                    if (hasPanel)
                    {
                        BuildPanelList();
                    }
                    else if (hasBranchDevice)
                    {
                        BuildBranchCircuitDeviceList();
                    }
                    else if (hasFeeder)
                    {
                        BuildFeederList();
                    }
                    else if (hasFeederCircuit)
                    {
                        BuildFeederCircuitList();
                    }
                    else if (hasBranchCircuit)
                    {
                        BuildBranchCircuitList();
                    }
                }
                else
                {
                    // Reaching this branch means at least two kinds were found.
                    string panelLabel = "Distribution Equipment";
                    string branchDeviceLabel = "Branch Circuit Device";
                    string feederLabel = "Feeder";
                    string branchCircuitLabel = "Branch Circuit";

                    // The fixed order of these tuples decides the dialog numbering, because only
                    // the true entries are numbered, in sequence.
                    List<Tuple<bool, string, Action>> choices = new List<Tuple<bool, string, Action>>()
                    {
                        Tuple.Create<bool, string, Action>(hasPanel, panelLabel, BuildPanelList),
                        Tuple.Create<bool, string, Action>(hasBranchDevice, branchDeviceLabel, BuildBranchCircuitDeviceList),
                        Tuple.Create<bool, string, Action>(hasFeeder, feederLabel, BuildFeederList),
                        Tuple.Create<bool, string, Action>(hasFeederCircuit, feederLabel, BuildFeederCircuitList),
                        Tuple.Create<bool, string, Action>(hasBranchCircuit, branchCircuitLabel, BuildBranchCircuitList)
                    };

                    // Dialog options are numbered 1 to 4; unused options stay empty
                    Dictionary<int, Tuple<string, Action>> dialogOptions = new Dictionary<int, Tuple<string, Action>>();
                    // Blank labels with a do-nothing action fill any option slot that no true
                    // choice claims.
                    Tuple<string, Action> emptyOption = Tuple.Create<string, Action>("", () => { });
                    dialogOptions[1] = emptyOption;
                    dialogOptions[2] = emptyOption;
                    dialogOptions[3] = emptyOption;
                    dialogOptions[4] = emptyOption;

                    // Each true choice takes the next number. For example, with hasPanel and
                    // hasBranchCircuit true, option 1 is Distribution Equipment running
                    // BuildPanelList, option 2 is Branch Circuit running BuildBranchCircuitList,
                    // and options 3 and 4 stay blank.
                    int optionNumber = 1;
                    foreach (Tuple<bool, string, Action> choice in choices)
                    {
                        if (choice.Item1)
                        {
                            dialogOptions[optionNumber] = Tuple.Create<string, Action>(choice.Item2, choice.Item3);
                            optionNumber++;
                        }
                    }

                    // The number returned by the dialog indexes dialogOptions, and only that
                    // entry's action runs. The other kinds are left untouched.
                    int selectedOption = DMUtil.DoTaskDialog("Multiple item types selected", "Select one type of item to edit.", dialogOptions[1].Item1, dialogOptions[2].Item1, dialogOptions[3].Item1, dialogOptions[4].Item1, 1, false);
                    dialogOptions[selectedOption].Item2.Invoke();
                }
            }

            /// <summary>
            /// For each device that resolves to a valid panel, copies data between the model panel
            /// and its diagram item with TransferData, then records the panel id.
            /// </summary>
            private void BuildPanelList()
            {
                UseEditPanel = true;
                foreach (FamilyInstance fiDiagram in deviceList)
                {
                    FamilyInstance fiModel = DeviceModelFromOneLine(fiDiagram);
                    if (fiModel == null || !fiModel.IsValidObject)
                    {
                        continue;
                    }
                    if (!DistributionEquipment.IsPanel(fiModel))
                    {
                        continue;
                    }
                    // Revit allows changes only inside a started transaction. Assimilate merges
                    // the inner transaction into the group, so each panel becomes a single "Edit"
                    // entry in the undo history.
                    using (TransactionGroup transactionGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transactionGroup.Start();
                        using (Transaction transaction = new Transaction(doc, "Edit"))
                        {
                            transaction.Start();
                            TransferData(fiModel, fiDiagram, true);
                            transaction.Commit();
                        }
                        transactionGroup.Assimilate();
                    }
                    panelEditIdList.Add(DmExtensions.GetIntValue(fiModel.Id));
                }
            }

            /// <summary>
            /// Resolves each feeder diagram item to its circuit, updates that circuit, and records
            /// the id of the panel it feeds. This routes feeder editing through the panel edit
            /// path.
            /// </summary>
            private void BuildFeederList()
            {
                UseEditPanel = true;
                foreach (FamilyInstance fiFeeder in _feederList)
                {
                    ElectricalSystem es = CircuitModelFromOneLine(fiFeeder);
                    if (es == null || !es.IsValidObject)
                    {
                        continue;
                    }
                    FamilyInstance fiFedPanel;
                    // Circuits that are not feeders are skipped. fiFedPanel is used only when
                    // IsFeeder returns true.
                    if (!Circuit.IsFeeder(es, out fiFedPanel))
                    {
                        continue;
                    }
                    using (TransactionGroup transactionGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transactionGroup.Start();
                        // UpdateCircuit runs inside the group, so whatever transactions it commits
                        // are assimilated into one undo entry.
                        UpdateCircuit(es);
                        transactionGroup.Assimilate();
                    }
                    panelEditIdList.Add(DmExtensions.GetIntValue(fiFedPanel.Id));
                }
            }

            /// <summary>
            /// Mirrors BuildPanelList for devices that are not panels, and collects their model ids
            /// for instance editing.
            /// </summary>
            private void BuildBranchCircuitDeviceList()
            {
                UseEditInstance = true;
                foreach (FamilyInstance fiDiagram in deviceList)
                {
                    FamilyInstance fiModel = DeviceModelFromOneLine(fiDiagram);
                    if (fiModel == null || !fiModel.IsValidObject)
                    {
                        continue;
                    }
                    if (DistributionEquipment.IsPanel(fiModel))
                    {
                        continue;
                    }
                    using (TransactionGroup transactionGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transactionGroup.Start();
                        using (Transaction transaction = new Transaction(doc, "Edit"))
                        {
                            transaction.Start();
                            TransferData(fiModel, fiDiagram, true);
                            transaction.Commit();
                        }
                        transactionGroup.Assimilate();
                    }
                    // TransferData has already run for this item, even when its model instance was
                    // reached through an earlier diagram item. Only the id list is kept free of
                    // repeats.
                    if (instanceEditIdList.Contains(fiModel.Id))
                    {
                        continue;
                    }
                    instanceEditIdList.Add(fiModel.Id);
                }
            }

            /// <summary>
            /// Runs two passes. The first updates non-feeder circuits behind the branch-circuit
            /// diagram items. The second adds circuits listed on end-of-line devices that the first
            /// pass did not already add.
            /// </summary>
            private void BuildBranchCircuitList()
            {
                UseEditCircuit = true;
                foreach (FamilyInstance fiBranchCircuit in branchCircuitList)
                {
                    ElectricalSystem es = CircuitModelFromOneLine(fiBranchCircuit);
                    // Circuits without base equipment are skipped, along with unresolved or
                    // invalid ones.
                    if (es == null || es.BaseEquipment == null || !es.IsValidObject)
                    {
                        continue;
                    }
                    FamilyInstance fiFedPanel;
                    // Feeders are excluded here; the out value is not used in this method.
                    if (Circuit.IsFeeder(es, out fiFedPanel))
                    {
                        continue;
                    }
                    using (TransactionGroup transactionGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transactionGroup.Start();
                        UpdateCircuit(es);
                        transactionGroup.Assimilate();
                    }
                    esCircuitList.Add(es);
                }

                // End-of-line devices bring along the circuits they are on
                foreach (FamilyInstance fiDevice in deviceList)
                {
                    // Only devices flagged bEOL contribute. Their circuit ids come from the
                    // "Circuit" id list in their element info.
                    DMElementInfo info = ElementInfo.GetElementInfoReadOnly(fiDevice);
                    if (!info.GetBool("bEOL"))
                    {
                        continue;
                    }
                    foreach (ElementId idCircuit in info.GetIdList("Circuit"))
                    {
                        // The as cast yields null for any id that is not an electrical system, and
                        // such ids are skipped.
                        ElectricalSystem es = doc.GetElement(idCircuit) as ElectricalSystem;
                        if (es == null || es.BaseEquipment == null || !es.IsValidObject)
                        {
                            continue;
                        }
                        // This check stops a circuit from being updated and listed twice when the
                        // first pass, or an earlier device, already handled it.
                        if (esCircuitList.Contains(es))
                        {
                            continue;
                        }
                        using (TransactionGroup transactionGroup = new TransactionGroup(doc, "Edit"))
                        {
                            transactionGroup.Start();
                            UpdateCircuit(es);
                            transactionGroup.Assimilate();
                        }
                        esCircuitList.Add(es);
                    }
                }
            }

            /// <summary>
            /// Updates every feeder-list circuit that has base equipment, with no feeder or branch
            /// test, and lists each one for circuit editing.
            /// </summary>
            private void BuildFeederCircuitList()
            {
                UseEditCircuit = true;
                foreach (FamilyInstance fiFeeder in _feederList)
                {
                    ElectricalSystem es = CircuitModelFromOneLine(fiFeeder);
                    if (es == null || es.BaseEquipment == null || !es.IsValidObject)
                    {
                        continue;
                    }
                    using (TransactionGroup transactionGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transactionGroup.Start();
                        UpdateCircuit(es);
                        transactionGroup.Assimilate();
                    }
                    esCircuitList.Add(es);
                }
            }
        }

        /// <summary>
        /// One shared instance holds two records: a cache mapping a family and a requested type
        /// name to the substitute type used, and a log of missing-graphic issues. Both are reported
        /// together and cleared together.
        /// </summary>
        public sealed class FamilyTypeErrorSingleton
        {
            #region Code for Singleton

            /// <summary>
            /// The static readonly field is created once, on first use of the class. Every caller
            /// of Instance gets this same object, so the cache and log persist until
            /// ClearFamilyTypeCache is called.
            /// </summary>
            static readonly FamilyTypeErrorSingleton instance = new FamilyTypeErrorSingleton();
            #endregion

            /// <summary>
            /// A stored value may be null; IssueList and ReportChanges both handle a null
            /// substitute.
            /// </summary>
            private Dictionary<Tuple<Family, string>, FamilySymbol> _familyTypeCache = new Dictionary<Tuple<Family, string>, FamilySymbol>();

            /// <summary>
            /// Because logging starts off, AddGraphicIssue records nothing until a caller sets
            /// FixTypeAndLogError to true.
            /// </summary>
            private FamilyTypeErrorSingleton() {
                FixTypeAndLogError = false;
            }

            public static FamilyTypeErrorSingleton Instance
            {
                get
                {
                    return instance;
                }
            }

            /// <summary>
            /// Gates only the missing-graphic log. Adding to and reading the type cache work either
            /// way.
            /// </summary>
            public bool FixTypeAndLogError { get; set; }

            /// <summary>
            /// Returns true and sets a found family type in the second parameter. Returns false if not found and also sets found family type to null.
            /// </summary>
            /// <param name="f">Family for which family type applies</param>
            /// <param name="fs_name">Name of family type to look up</param>
            /// <param name="fs_out">Outputted family type</param>
            /// <returns></returns>
            public bool FamilyTypeCache(Family f, string fs_name, out FamilySymbol fs_out)
            {
                // On a miss, TryGetValue already sets fs_out to null for a reference type; the
                // else branch sets it explicitly.
                if(_familyTypeCache.TryGetValue(new Tuple<Family, string>(f, fs_name), out fs_out))
                {
                    return true;
                }
                else
                {
                    fs_out = null;
                    return false;
                }
            }

            /// <summary>
            /// Adds a new family type to the cache.
            /// </summary>
            /// <param name="f">Family for which the family type belongs</param>
            /// <param name="fs_name">Name of family type</param>
            /// <param name="fs">Found family type to replace if original graphic family type is missing.</param>
            public void AddFamilyTypeToCache(Family f, string fs_name, FamilySymbol fs)
            {
                // Dictionary.Add throws ArgumentException if the same family and name pair is
                // already present. Callers need to check FamilyTypeCache before adding.
                _familyTypeCache.Add(new Tuple<Family, string>(f, fs_name), fs);
            }

            /// <summary>
            /// Returns all missing graphic families/types reports, both so that devices were not inserted due to missing graphics
            /// and substituted graphic types.
            /// </summary>
            public List<IssueReport> IssueList()
            {
                // Substitution reports come first, in dictionary enumeration order, followed by
                // graphic issues in the order they were recorded.
                List<IssueReport> lstIssueReports = new List<IssueReport>();
                foreach (KeyValuePair<Tuple<Family, string>, FamilySymbol> item in _familyTypeCache)
                {
                    IssueReport issueReport = new IssueReport();
                    issueReport.Issue = "TypeSubstituted";
                    // An invalid family gives an empty family name, and a null or invalid
                    // substitute gives an empty SubstitutedType. ElementName is left null for
                    // these entries.
                    issueReport.GraphicFamily = (item.Key.Item1.IsValidObject == true) ? item.Key.Item1.Name : "";
                    issueReport.GraphicType = item.Key.Item2;
                    issueReport.SubstitutedType = (item.Value != null && item.Value.IsValidObject == true) ? item.Value.Name : "";
                    lstIssueReports.Add(issueReport);
                }
                // ---------------------------------------------------------------
                // Add missing graphic issues
                // ---------------------------------------------------------------
                foreach (GraphicIssue gi in _graphicIssues)
                {
                    IssueReport issueReport = new IssueReport();
                    // Issue holds the enum member name, such as "FeederPlainSegment".
                    // SubstitutedType stays null for these entries.
                    issueReport.Issue = gi.IssueType.ToString();
                    issueReport.ElementName = gi.ElementName;
                    issueReport.GraphicFamily = gi.GraphicFamily;
                    issueReport.GraphicType = gi.GraphicType;
                    lstIssueReports.Add(issueReport);
                }
                return lstIssueReports;
            }

            /// <summary>
            /// A flat record handed to callers of IssueList. Fields a given issue kind does not use
            /// remain null.
            /// </summary>
            public class IssueReport
            {
                public string Issue;
                public string ElementName;
                public string GraphicFamily;
                public string GraphicType;
                public string SubstitutedType;
            }

            /// <summary>
            /// Removes the cache and the missing graphics log.
            /// </summary>
            public void ClearFamilyTypeCache()
            {
                // The key set is cleared together with the issue list. Otherwise, a cleared issue
                // could never be recorded again, because its key would still block it.
                _familyTypeCache.Clear();
                _graphicIssues.Clear();
                _graphicIssueKeys.Clear();
            }

            /// <summary>
            /// Reports substituted graphic types and/or missing graphic failures in a message box.
            /// </summary>
            public void ReportChanges()
            {
                // With nothing cached and nothing logged, no message box is shown.
                if(_familyTypeCache.Count == 0 && _graphicIssues.Count == 0)
                {
                    return;
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("The " + ViewLabelName + " diagram was generated, but some graphics could not be found. The items below were not inserted as intended:");

                // ---------------------------------------------------------------
                // Report substituted types
                // ---------------------------------------------------------------
                if(_familyTypeCache.Count > 0)
                {
                    // One cached entry gives "type", and two or more give "types".
                    string plural = (_familyTypeCache.Count > 1) ? "s" : "";
                    sb.AppendLine("\n\nThe following graphic family type" + plural + " could not be found. Devices and feeders using the missing type" + plural + " were bypassed or replaced as noted below:");
                    foreach (KeyValuePair<Tuple<Family, string>, FamilySymbol> item in _familyTypeCache)
                    {
                        // Unlike IssueList, this reads item.Value.Name without a validity
                        // check.
                        sb.AppendLine("\n   " + item.Key.Item1.Name + ": " + item.Key.Item2 + " --> " + (item.Value != null ? item.Value.Name : ""));
                    }
                }

                // ---------------------------------------------------------------
                // Report devices that were skipped entirely
                // ---------------------------------------------------------------
                List<GraphicIssue> deviceSkipped = _graphicIssues.FindAll(
                    (GraphicIssue i) => i.IssueType == GraphicIssueType.DeviceSkipped);
                // Each issue kind gets its own section, filtered from the log and shown in enum
                // order. A kind with no entries adds no section.
                if (deviceSkipped.Count > 0)
                {
                    sb.AppendLine("\n\nThe following devices were NOT inserted because their graphic could not be found:");
                    foreach (GraphicIssue i in deviceSkipped)
                    {
                        sb.AppendLine("\n   " + i.ElementName + ": Graphic \"" + i.GraphicFamily + "\", Type \"" + i.GraphicType + "\"");
                    }
                }

                // ---------------------------------------------------------------
                // Report feeders with no OCP graphic (plain segments inserted)
                // ---------------------------------------------------------------
                List<GraphicIssue> feederPlain = _graphicIssues.FindAll(
                    (GraphicIssue i) => i.IssueType == GraphicIssueType.FeederPlainSegment);
                // Same layout as the skipped-device section, for feeders drawn without their OCP
                // graphic.
                if (feederPlain.Count > 0)
                {
                    sb.AppendLine("\n\nThe following feeders were drawn as plain segments because their OCP graphic could not be found:");
                    foreach (GraphicIssue i in feederPlain)
                    {
                        sb.AppendLine("\n   " + i.ElementName + ": Graphic \"" + i.GraphicFamily + "\", Type \"" + i.GraphicType + "\"");
                    }
                }

                // ---------------------------------------------------------------
                // Report feeders without feeder ID graphic
                // ---------------------------------------------------------------
                List<GraphicIssue> feederIdMissing = _graphicIssues.FindAll(
                    (GraphicIssue i) => i.IssueType == GraphicIssueType.FeederIdMissing);
                // Same layout again, for feeders whose feeder ID graphic was missing.
                if (feederIdMissing.Count > 0)
                {
                    sb.AppendLine("\n\nThe following feeders had no feeder ID inserted because the feeder ID graphic could not be found:");
                    foreach (GraphicIssue i in feederIdMissing)
                    {
                        sb.AppendLine("\n   " + i.ElementName + ": Graphic \"" + i.GraphicFamily + "\", Type \"" + i.GraphicType + "\"");
                    }
                }

                // This closing advice is appended whenever the method got past the early return,
                // and the whole text goes out in one message box.
                sb.AppendLine("\n\nReview your " + ViewLabelName + " diagram graphic families, device settings, and project settings.");
                DMUtil.MessageBox(sb.ToString());
            }

            // ===================================================================
            // Missing graphic issue listing
            // ===================================================================

            /// <summary>
            /// Types of missing graphic problems, in order of severity (most severe first).
            /// </summary>
            private enum GraphicIssueType
            {
                /// <summary>
                /// The underlying values 0, 1 and 2 become the first field of the dedupe key in
                /// AddGraphicIssue.
                /// </summary>
                DeviceSkipped,       // Device cannot be inserted at all - highest severity
                FeederPlainSegment,  // Feeder OCP missing - feeder drawn as plain line
                FeederIdMissing,     // Feeder OCP found but feeder ID graphic missing
            }

            /// <summary>
            /// Records one missing graphic problem to be reported to the user at diagram generation completion.
            /// </summary>
            private class GraphicIssue
            {
                /// <summary>
                /// ElementName and GraphicType already carry their placeholders when stored, so the
                /// report code prints them directly.
                /// </summary>
                public GraphicIssueType IssueType;
                public string ElementName;
                public string GraphicFamily;
                public string GraphicType;
            }

            /// <summary>
            /// Kept in step: a key enters _graphicIssueKeys only when its issue is added to
            /// _graphicIssues.
            /// </summary>
            private readonly List<GraphicIssue> _graphicIssues = new List<GraphicIssue>();
            private readonly HashSet<string> _graphicIssueKeys = new HashSet<string>();

            /// <summary>
            /// Adds a missing graphic problem if it has not already been recorded.
            /// </summary>
            private void AddGraphicIssue(GraphicIssueType issueType, string elementName,
                string graphicFamily, string graphicType)
            {
                // When logging is off or the family name is null or empty, nothing is recorded and
                // no key is stored. A later call with logging on can still record the same issue.
                if (!FixTypeAndLogError || string.IsNullOrEmpty(graphicFamily))
                {
                    return;
                }

                // Only record the first occurrence of each issue per element and family/type
                string key = string.Format("{0}|{1}|{2}|{3}", (int)issueType, elementName, graphicFamily, graphicType);
                // HashSet.Add returns false for a key already present. For example, DeviceSkipped
                // for element "LP-1" with family "Breaker" and type "225A" gives
                // "0|LP-1|Breaker|225A", so a second identical call is dropped. A null and an
                // empty element name produce the same key.
                if (!_graphicIssueKeys.Add(key))
                {
                    return;
                }

                // Placeholders are applied after the key is built, so "(unnamed)" and "(not set)"
                // appear only in the stored issue.
                _graphicIssues.Add(new GraphicIssue
                {
                    IssueType = issueType,
                    ElementName = string.IsNullOrEmpty(elementName) ? "(unnamed)" : elementName,
                    GraphicFamily = graphicFamily,
                    GraphicType = string.IsNullOrEmpty(graphicType) ? "(not set)" : graphicType,
                });
            }

            /// <summary>
            /// Records a device that was skipped because its graphic family type was not found.
            /// </summary>
            public void AddSkippedDevice(FamilyInstance device, string graphicFamily, string graphicType)
            {
                // Resolves the device name before logging, so a null or invalid device is still
                // recorded, as "(unknown device)".
                AddGraphicIssue(GraphicIssueType.DeviceSkipped, DeviceName(device), graphicFamily, graphicType);
            }

            /// <summary>
            /// Records a feeder drawn as plain segments because its OCP graphic family type was not found.
            /// </summary>
            public void AddFeederPlainSegment(ElectricalSystem circuit, string graphicFamily, string graphicType)
            {
                // The circuit is named through CircuitName, so its panel appears in the listing.
                AddGraphicIssue(GraphicIssueType.FeederPlainSegment, CircuitName(circuit), graphicFamily, graphicType);
            }

            /// <summary>
            /// Records a feeder that had no feeder ID inserted because the feeder ID graphic family type was not found.
            /// </summary>
            public void AddMissingFeederId(ElectricalSystem circuit, string graphicFamily, string graphicType)
            {
                // Logged under the feeder-ID kind, which is listed last in the report.
                AddGraphicIssue(GraphicIssueType.FeederIdMissing, CircuitName(circuit), graphicFamily, graphicType);
            }

            /// <summary>
            /// Gets a readable name for a device for issue listing purposes.
            /// </summary>
            private static string DeviceName(FamilyInstance device)
            {
                // Any exception thrown while reading Name also falls back to "(unknown device)",
                // so building a report does not stop on one bad element.
                if (device == null || !device.IsValidObject)
                {
                    return "(unknown device)";
                }
                try
                {
                    return device.Name;
                }
                catch
                {
                    return "(unknown device)";
                }
            }

            /// <summary>
            /// Gets a readable name for a circuit for issue listing purposes.
            /// </summary>
            private static string CircuitName(ElectricalSystem circuit)
            {
                if (circuit == null || !circuit.IsValidObject)
                {
                    return "(unknown circuit)";
                }
                try
                {
                    // With valid base equipment, the panel name is prefixed. For example, panel
                    // "LP-1" and circuit "12" give "LP-1-12"; without base equipment, the result
                    // is just "12".
                    if (circuit.BaseEquipment != null && circuit.BaseEquipment.IsValidObject)
                    {
                        return circuit.BaseEquipment.Name + "-" + circuit.Name;
                    }
                    return circuit.Name;
                }
                catch
                {
                    return "(unknown circuit)";
                }
            }
        }

        #region Helper

        /// <summary>
        /// This type can be ordered by Row or Column.
        /// </summary>
        public class CircuitFeederOrderInfo
        {
            /// <summary>
            /// Plain holder tying a circuit id to its feeder segment, its first device and their
            /// points, plus one sort key.
            /// </summary>
            public ElementId idCircuit;
            public FamilyInstance fiFeederSegment;
            public FamilyInstance fiFirstDevice;
            public XYZ pFeederStart;
            public XYZ pFeederEnd;
            public XYZ pFirstDevice;

            /// <summary>
            /// This double can hold row or column.
            /// </summary>
            public double sortPosition;

            public CircuitFeederOrderInfo(ElementId idCircuit, FamilyInstance fiFeederSegment, FamilyInstance fiFirstDevice, XYZ pFeederStart, XYZ pFeederEnd, XYZ pFirstDevice, double sortPosition)
            {
                this.idCircuit = idCircuit;
                this.fiFeederSegment = fiFeederSegment;
                this.fiFirstDevice = fiFirstDevice;
                this.pFeederStart = pFeederStart;
                this.pFeederEnd = pFeederEnd;
                this.pFirstDevice = pFirstDevice;
                this.sortPosition = sortPosition;
            }
        }


        /// <summary>
        /// All three fields start null, so a caller has to check segments, ocpLabel and fsLine
        /// before using them.
        /// </summary>
        public class InsertFeederReturn
        {
            public List<FamilyInstance> segments;
            public IndependentTag ocpLabel;
            public FamilySymbol fsLine;

            public InsertFeederReturn()
            {
                this.segments = null;
                this.ocpLabel = null;
                this.fsLine = null;
            }
        }

        /// <summary>
        /// segments starts as an empty list and row starts at -1. path is left null until assigned.
        /// </summary>
        public class BranchCircuitSegmentReturn
        {
            public List<FamilyInstance> segments;
            public int row;
            public bool toFromAbove;
            public bool toFromBelow;
            public List<XYZ> path;

            public BranchCircuitSegmentReturn()
            {
                segments = new List<FamilyInstance>();
                row = -1;
                toFromAbove = false;
                toFromBelow = false;
            }
        }

        /// <summary>
        /// Groups an OCP segment with the segment after it and its label tag.
        /// </summary>
        public class FeederOCPSegmentInfo
        {
            public FamilyInstance ocpSegment;
            public FamilyInstance nextSegment;
            public IndependentTag ocpLabel;

            public FeederOCPSegmentInfo(FamilyInstance ocpSegment, FamilyInstance nextSegment, IndependentTag ocpLabel)
            {
                this.ocpSegment = ocpSegment;
                this.nextSegment = nextSegment;
                this.ocpLabel = ocpLabel;
            }
        }

        /// <summary>
        /// Carries everything needed to place a feeder ID on a feeder: its segments, circuit,
        /// family type, file name, group number and OCP length.
        /// </summary>
        public class InsertFeederIdSegmentInfo
        {
            public List<FamilyInstance> feedersSegments;
            public ElectricalSystem circuit;
            public FamilySymbol fsFeederId;
            public string sFeederIdFile;
            public int iFeederIdGroup;
            public double dOCPLength;

            public InsertFeederIdSegmentInfo(List<FamilyInstance> _segments, ElectricalSystem _circuit, FamilySymbol _fsFeederId, string _sFeederIdFile, int _iFeederIdGroup, double _dOCPLength)
            {
                this.feedersSegments = _segments;
                this.circuit = _circuit;
                this.fsFeederId = _fsFeederId;
                this.sFeederIdFile = _sFeederIdFile;
                this.iFeederIdGroup = _iFeederIdGroup;
                this.dOCPLength = _dOCPLength;
            }
        }

        public partial class DevicesInWay
        {
            BoundingBoxXYZ Overlap;
            BoundingBoxXYZ OverlapAll;
            BoundingBoxXYZ OverlapStart;
            BoundingBoxXYZ OverlapEnd;
            BoundingBoxXYZ ContainsStart;
            BoundingBoxXYZ ContainsEnd;

            public DevicesInWay()
            {
                this.Overlap = null;
                this.OverlapAll = null;
                this.OverlapStart = null;
                this.OverlapEnd = null;
                this.ContainsStart = null;
                this.ContainsEnd = null;
            }
        }

        #endregion

        #region New Reorder Panels (Data Management)
        /// <summary>
        /// Information about how a panel and its downstream (and if applicable, its upstream)
        /// Electrical systems connect.
        /// </summary>
        public class PanelConnectionInfo
        {
            /// <summary>
            /// ID and pInsertion identify the panel instance and its insertion point. The four bars
            /// describe bus pieces on each side.
            /// </summary>
            public ElementId ID;
            public XYZ pInsertion;
            /// <summary>
            /// Keyed by downstream connection number.
            /// </summary>
            public Dictionary<int, DownstreamConnectionInfo> DownstreamConnections;
            public List<UpstreamConnectionInfo> UpstreamConnections;
            public BarConnection ToAbove;
            public BarConnection ToBelow;
            public BarConnection ToLeft;
            public BarConnection ToRight;
            public List<XYZ> BranchCircuitConnections;

            /// <summary>
            /// The collections start empty and every bar starts null, so HasBus returns false until
            /// a bar is assigned.
            /// </summary>
            public PanelConnectionInfo()
            {
                this.DownstreamConnections = new Dictionary<int, DownstreamConnectionInfo>();
                this.UpstreamConnections = new List<UpstreamConnectionInfo>();
                ToAbove = null;
                ToBelow = null;
                ToLeft = null;
                ToRight = null;
                BranchCircuitConnections = new List<XYZ>();
            }

            /// <summary>
            /// Returns true when any one of the four bars is set. For example, only ToRight set
            /// gives true; all four null gives false.
            /// </summary>
            public bool HasBus()
            {
                return !(ToAbove == null && ToBelow == null && ToLeft == null) || ToRight != null;
            }
        }

        /// <summary>
        /// Information about a downstream OCP segment
        /// </summary>
        public class DownstreamConnectionInfo
        {
            /// <summary>
            /// End point of a downstream OCP segment and the name of the downstream connection it
            /// feeds.
            /// </summary>
            public XYZ pEnd;
            public string sDownstreamInName;
        }

        /// <summary>
        /// Information about an upstream OCP segment
        /// </summary>
        public class UpstreamConnectionInfo
        {
            /// <summary>
            /// Location and name of the upstream out connection that feeds the panel.
            /// </summary>
            public XYZ pUpstreamOutLocation;
            public string sUpstreamOutName;
        }

        /// <summary>
        /// Continuous piece of BigBus. BigBus seemed to be composed of multiple pieces,
        /// each containing two points indicating their endpoints.
        /// </summary>
        public class BarConnection
        {
            /// <summary>
            /// The two end points of one bus piece.
            /// </summary>
            public XYZ p1;
            public XYZ p2;
        }

        public class PanelConnectionFamilyExtract
        {
            /// <summary>
            /// pOrigin stays null until set, while all collections start empty, so a caller can add
            /// to them without null checks.
            /// </summary>
            public XYZ pOrigin;
            public Dictionary<int, NamedPoint> downstreamConnectionsByNumber;
            public List<NamedPoint> regularComponents;
            public List<NamedPoint> topLugsComponents;
            public List<NamedPoint> bottomLugsComponents;
            public List<XYZ> branchCircuitPositions;

            public PanelConnectionFamilyExtract()
            {
                pOrigin = null;
                downstreamConnectionsByNumber = new Dictionary<int, NamedPoint>();
                regularComponents = new List<NamedPoint>();
                topLugsComponents = new List<NamedPoint>();
                bottomLugsComponents = new List<NamedPoint>();
                branchCircuitPositions = new List<XYZ>();
            }

        }

        /// <summary>
        /// Pairs a point with a name, used for the connection points listed in
        /// PanelConnectionFamilyExtract.
        /// </summary>
        public class NamedPoint
        {
            public string Name;
            public XYZ Point;

            public NamedPoint(string name, XYZ point)
            {
                Name = name;
                Point = point;
            }
        }


        #endregion

        /// <summary>
        /// Groups the feeder segments to move with their starting segment, and marks whether the
        /// feeder is upstream.
        /// </summary>
        public class FeederToMoveInfo
        {
            public FamilyInstance startingFeederSegment;
            public List<FamilyInstance> feederSegments;
            public Boolean isUpstreamFeeder;

            public FeederToMoveInfo(FamilyInstance _startingFeederSegment, List<FamilyInstance> _feederSegments, Boolean _isUpstreamFeeder)
            {
                this.startingFeederSegment = _startingFeederSegment;
                this.feederSegments = _feederSegments;
                this.isUpstreamFeeder = _isUpstreamFeeder;
            }

            /// <summary>
            /// The parameterless form starts with no starting segment, an empty segment list, and
            /// isUpstreamFeeder set to true.
            /// </summary>
            public FeederToMoveInfo()
            {
                this.startingFeederSegment = null;
                this.feederSegments = new List<FamilyInstance>();
                this.isUpstreamFeeder = true;
            }
        }
    }
}
