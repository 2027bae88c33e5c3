/*
 * Runs the electrical calculation for a Revit model, either for the whole model or starting from
 * one chosen panel, and reports what changed afterwards. Each entry point first shows a
 * confirmation dialog, then does its work inside a transaction group with several cache scopes
 * open, records the outcome and duration to analytics, and finally may open a comparison schedule.
 * The shared state is the document info record: its CircuitsNotLocked and StoreBreakerSizes flags
 * decide which dialog text appears and whether circuit values are snapshotted and compared.
 * Breaker comparison works in two steps: StoreBreakerSizes saves each circuit's rating and load
 * name, and CompareBreakerSizes marks the circuits whose values differ so the comparison schedule
 * lists only those.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ZallaNix.Utilities.Extensions;
using Windows = System.Windows;
using WinForms = System.Windows.Forms;

using Bitmap = System.Drawing.Bitmap;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using TextBox = System.Windows.Forms.TextBox;

namespace ZallaNix
{
    /// <summary>
    /// Static holder for the calculate commands; every member is static, so no instance is ever
    /// needed.
    /// </summary>
    class Calculate
    {
        /// <summary>
        /// Values written to the analytics "scope" property by TrackCalculate, telling whole-model
        /// runs apart from partial ones.
        /// </summary>
        internal const string ScopeWhole = "whole";
        internal const string ScopePart = "part";

        /// <summary>
        /// Registry key names read through DMUtil.RegGetBool. The three calculate keys default to
        /// true wherever they are read, and SyncAndRelinquish defaults to false.
        /// </summary>
        public static string DoDistributionEquipment = "CalculateDistributionEquipment";
        public static string DoBranchCircuits = "CalculateBranchCircuits";
        public static string UpdateOneLine = "UpdateOneLineDiagram";
        public static string SyncAndRelinquish = "SyncAndRelinquish";

        /// <summary>
        /// Displays the warning if the project has never calculated
        /// The SyncWithRelinquishingClass.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="AlwaysPrompt"></param>
        /// <returns></returns>
        public static bool CalculateEverythingWarning(Document doc, bool AlwaysPrompt)
        {
            // Stays 0 when no dialog is shown, and 0 counts as a cancel in the final test.
            int iResult = 0;
            DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(doc);

            // When CircuitsNotLocked is off, the detailed first-run text has already been shown
            // for this model, so a dialog with an empty body appears only if AlwaysPrompt asks for
            // it.
            if (!documentInfo.GetBool("CircuitsNotLocked"))
            {
                if (AlwaysPrompt)
                {
                    //raise warning form
                    if (doc.IsWorkshared)
                    {
                        // Workshared models get a second button that also synchronizes and
                        // relinquishes; the code treats a result of 2 as that choice.
                        iResult = DMUtil.DoTaskDialog(
                            "Calculate Whole Project",
                            "", 
                            "Run Calculation",
                            "Run Calculation, then Synchronize and Relinquish",
                            1,
                            true);
                    }
                    else
                    {
                        iResult = DMUtil.DoTaskDialog(
                            "Calculate Whole Project",
                            "",
                            "Run Calculation",
                            true);
                    }
                }
                else
                {
                    // Returning without a dialog also clears any pending synchronize request, so
                    // an earlier answer cannot carry over into this run.
                    SyncWithRelinquishingClass.SetRunCommand(false);
                    //already did the warning for this drawing so just return
                    return true;
                }
            }
            else
            {
                string sBreakerDes = "";
                // The wording names circuit descriptions only when iDMCircuitDescriptions is
                // exactly 1; any other value mentions breaker sizes alone.
                if (documentInfo.GetInt("iDMCircuitDescriptions") == 1)
                {
                    sBreakerDes = "breaker sizes and circuit descriptions";
                }
                else
                {
                    sBreakerDes = "breaker sizes";
                }

                //raise warning form
                if (doc.IsWorkshared)
                {
                    // On the first run this dialog always appears, whatever AlwaysPrompt says,
                    // because values made before the tool was used may be overwritten.
                    iResult = DMUtil.DoTaskDialog(
                        "Calculate Whole Project",
                        "This command calculates all of the values for the entire model and updates the associated shared parameters and graphics.\n\nIt will update your "+ 
                        sBreakerDes+".\n\nThis command has not been run yet on this project. If work was done on this project before you had ElectroBIM, those values might be changed.\n\nCheck your "+ 
                        sBreakerDes+" after running this command to confirm that the new values are what you expect.",
                        "Update breaker sizes and run calculation",
                        "Update breaker sizes, run calculation, then Synchronize and Relinquish",
                        1,
                        true);
                }
                else
                {
                    iResult = DMUtil.DoTaskDialog(
                        "Calculate Whole Project",
                        "This command calculates all of the values for the entire model and updates the associated shared parameters and graphics.\n\nIt will update your " +
                        sBreakerDes + ".\n\nThis command has not been run yet on this project. If work was done on this project before you had ElectroBIM, those values might be changed.\n\nCheck your " +
                        sBreakerDes + " after running this command to confirm that the new values are what you expect.",
                        "Update breaker sizes and run calculation",
                        true);
                }
            }

            // Only a result of 2 arms the synchronize-and-relinquish step; any other result, a
            // cancel included, disarms it.
            if (iResult == 2)
            {
                SyncWithRelinquishingClass.SetRunCommand(true);
            }
            else
            {
                SyncWithRelinquishingClass.SetRunCommand(false);
            }

            // Both run choices return true, so the caller calculates either way; the synchronize
            // decision has already been stored above.
            return (iResult == 1) || (iResult == 2);
        }

        /// <summary>
        /// Filter for a list of elements that could not be modified. It returns false only when the
        /// element is tied to a single-line device or downstream device that is itself not
        /// editable; every other element is kept and given a readable name. For example, a tag on
        /// an instance of family "Panel", type "A", is named "Panel - A Label".
        /// </summary>
        public static bool NotModifiableReportFilter(ZallaNix.Utilities.NotModifiableElement notModObject)
        {
            FamilyInstance prototype = DMUtil.GetFamilyInstanceFromElement(notModObject.eNotModifiable);
            // A non-null prototype means the element resolves to a family instance; otherwise the
            // element is named from its electrical-system or graph data.
            if (prototype != null)
            {
                DMElementInfo info = ElementInfo.GetElementInfoReadOnly(prototype);
                // Elements that belong to a single-line diagram take their name from the linked
                // device, so the list shows the real equipment and not the diagram symbol.
                if (info.GetBool("bOneLineDevice"))
                {
                    FamilyInstance fiResult = notModObject.eNotModifiable.Document.GetElement(info.GetId("idOneLineDevice")) as FamilyInstance;
                    if (fiResult != null)
                    {
                        //throw away if parent formula says we can't change it
                        if (!fiResult.IsEditable())
                        {
                            return false;
                        }

                        string sName = fiResult.Symbol.FamilyName + " - " + fiResult.Symbol.Name;
                        if (notModObject.eNotModifiable is IndependentTag)
                        {
                            // Tags share their host's name, so the suffix is what keeps a tag
                            // apart from its element in the list.
                            sName += " Label";
                        }
                        notModObject.SetName(sName);
                        notModObject.NameSuffix = "  (Single-Line)";
                    }
                }
                else if (info.GetBool("bOneLineFeeder"))
                {
                    // Feeders are named after the device they feed, for example "Feeder to LP-1".
                    FamilyInstance fiResult = notModObject.eNotModifiable.Document.GetElement(info.GetId("idDeviceDownstream")) as FamilyInstance;
                    if (fiResult != null)
                    {
                        //throw away if parent formula says we can't change it
                        if (!fiResult.IsEditable())
                        {
                            return false;
                        }

                        string sName = "Feeder to " + fiResult.Name;
                        if (notModObject.eNotModifiable is IndependentTag)
                        {
                            sName += " Label";
                        }
                        notModObject.SetName(sName);
                        notModObject.NameSuffix = " (Single-Line)";
                    }
                }
                else
                {
                    string sName = prototype.Symbol.FamilyName + " - " + prototype.Symbol.Name;
                    if (notModObject.eNotModifiable is IndependentTag)
                    {
                        sName += " Label";
                    }
                    notModObject.SetName(sName);
                }
                return true;
            }
            else
            {
                // Circuits are named panel, hyphen, circuit number, for example "LP1-3" for
                // circuit 3 on panel LP1.
                var tempObject = notModObject.eNotModifiable as Autodesk.Revit.DB.Electrical.ElectricalSystem;
                if (tempObject != null)
                {
                    //assign silly name
                    notModObject.SetName(tempObject.PanelName + "-" + tempObject.CircuitNumber);
                    return true;
                }
                else
                {
                    DMElementInfo info = ElementInfo.GetElementInfoReadOnly(notModObject.eNotModifiable);
                    // A positive iSCGraphNum marks a selective coordination graph drawing element.
                    if (info.GetInt("iSCGraphNum") > 0)
                    {
                        notModObject.SetName("Selective Coordination Graph");
                        return true;
                    }

                    string sTypeName = notModObject.eNotModifiable.GetType().Name;
                    // The runtime type name is added as a suffix only when it differs from the
                    // current name, so a name never shows the same word twice.
                    if (sTypeName != notModObject.Name)
                    {
                        notModObject.NameSuffix = " (" + sTypeName + ")";
                    }
                }
                //show it on the list
                return true;
            }
        }

        /// <summary>
        /// Interactive whole-model command: the dialog must return true before anything is
        /// calculated, and the run is tracked to analytics in both outcomes.
        /// </summary>
        public static void EverythingCommand(UIDocument uidoc, string commandName)
        {
            if (CalculateEverythingWarning(uidoc.Document, true))
            {
                // Passing the UI document lets the run remove unlinked diagram items and open the
                // comparison schedules afterwards.
                Everything(uidoc, uidoc.Document, commandName, true);
            }

            else
            {
                TrackCalculate(commandName, ScopeWhole, "cancelled");
            }
        }

        /// <summary>
        /// Overload without a UI document, so unlinked single-line items are not deleted and no
        /// comparison schedule is shown.
        /// </summary>
        public static void Everything(Document doc, string commandName, bool trackCommand = false, bool rethrow = false)
        {
            Everything(null, doc, commandName, trackCommand, rethrow);
        }

        /// <summary>
        /// Full calculation. The using scopes keep the single-line, distribution equipment and
        /// family info caches alive for the whole run. Errors are either rethrown with their
        /// original stack when rethrow is set, or handed to DMCommand.HandleException; in both
        /// cases timing is not recorded and no comparison is shown.
        /// </summary>
        public static void Everything(UIDocument uidoc, Document doc, string commandName, bool trackCommand = false, bool rethrow = false)
        {
            DateTime startLocal = DateTime.Now;
            try
            {
                // Document info is cached before any step reads it, and it is cleared on both the
                // success and the error path so a stale copy does not reach the next command.
                ElementInfo.CacheDocumentInfo(doc);

                // The upstream panel factory caches are cleared so voltage drop and fault values
                // are not built from results of an earlier run.
                VoltageDrop.CalculateUpstreamPanelFactoryClearCache();
                Fault.CalculateUpstreamPanelFactoryClearCache();
                using (TransactionGroup tg = new TransactionGroup(doc, commandName))
                using (new OneLineDiagram.Caches())
                using (new DistributionEquipment.Caches(false))
                using (new ElementInfo.FamilyInfoCache())
                {
                    DMElementInfo info = ElementInfo.GetDocumentInfo(doc);

                    List<FamilyInstance> oneLineElements;
                    using (Transaction transaction = new Transaction(doc, "Calculated DME information"))
                    {
                        transaction.Start();

                        // The feeder id map is refreshed before fixtures and panels are
                        // calculated, since those calculations run in the same transaction right
                        // after it.
                        DistributionEquipment.UpdateFeederIdMap(doc);

                        DistributionEquipment.CalculateFixtures(doc, transaction);
                        DistributionEquipment.Calculate(doc, transaction);

                        //for calculate position AFTER all of the panels were calculated
                        transaction.Commit();
                    }
                    // This runs only after the commit, so it sees every panel's committed result.
                    DistributionEquipment.UpdateAfterCalculateTransaction(doc);

                    // The elements returned here are kept so the deletion of unlinked items
                    // further down has a reference set.
                    oneLineElements = DistributionEquipment.TransferOneLineDiagram(doc);

                    // Feeder tag export has its own transaction, after the single-line transfer.
                    using (Transaction transaction = new Transaction(doc, "Calculated DME information"))
                    {
                        transaction.Start();
                        DmFeederTags.ExportToMaster(doc);
                        transaction.Commit();
                    }

                    TimeCurrentCurve.UpdateAllGraphs(doc);

                    //update one diagram position
                    if (uidoc != null)
                    {
                        OneLineDiagram.DeleteUnlinkedItems(uidoc, oneLineElements);
                    }

                    // Comparison runs last so it checks the final circuit ratings and load names;
                    // it opens its own transaction.
                    CompareBreakerSizes(doc);
                }

                ElementInfo.ClearDocumentInfoCache();
            }
            catch (System.Exception ex)
            {
                ElementInfo.ClearDocumentInfoCache();

                if (trackCommand)
                {
                    TrackCalculate(commandName, ScopeWhole, "error", Elapsed(startLocal));
                }

                if (rethrow)
                {
                    throw;
                }
                DMCommand.HandleException(commandName, doc.Application, ex);
                return;
            }

            // Elapsed covers the calculation, the transfer, and the export.
            // Whether the comparison alert gets shown is the user's business, not the command's duration.
            long durationMs = Elapsed(startLocal);
            // Only successful runs reach this point, because the error path returns or rethrows.
            CalculateTiming.RecordWholeProject(doc, durationMs);

            if (trackCommand)
            {
                TrackCalculate(commandName, ScopeWhole, "ok", durationMs);
            }

            // Passing a null UI document makes this a no-op, which is the path taken by the
            // document-only overload.
            ShowComparisons(uidoc);
        }

        /// <summary>
        /// Whole milliseconds since the command started.
        /// </summary>
        private static long Elapsed(DateTime startLocal)
        {
            // The cast drops the fraction, so 1234.9 ms is stored as 1234.
            return (long)DateTime.Now.Subtract(startLocal).TotalMilliseconds;
        }

        /// <summary>
        /// Records a Calculate run to analytics. The outcome is exactly one of ok, cancelled, error.
        /// </summary>
        internal static void TrackCalculate(string commandName, string scope, string result, long durationMs = 0, Segment.Model.Properties props = null)
        {
            // A caller's property set is filled in place, and scope, result and duration_ms
            // overwrite any keys of the same name already in it.
            if (props == null)
            {
                props = new Segment.Model.Properties();
            }
            props["scope"] = scope;
            props["result"] = result;
            props["duration_ms"] = durationMs;

            DMAnalytics.TrackCommand(commandName, props);
        }

        /// <summary>
        /// Partial calculation from a given panel, without a dialog or analytics tracking. The
        /// group is started and assimilated, so its transactions become one undo entry named after
        /// the command; an exception leaves the group without Assimilate, and disposing a started
        /// group rolls back its changes.
        /// </summary>
        public static void Part(Document doc, FamilyInstance startingPanel, string commandName, bool rethrow = false)
        {
            DateTime startLocal = DateTime.Now;
            try
            {
                using (TransactionGroup tg = new TransactionGroup(doc, commandName))
                using (new OneLineDiagram.Caches())
                using (new DistributionEquipment.Caches(false))
                using (new ElementInfo.FamilyInfoCache())
                {
                    tg.Start();

                    VoltageDrop.CalculateUpstreamPanelFactoryClearCache();
                    Fault.CalculateUpstreamPanelFactoryClearCache();
                    ElementInfo.CacheDocumentInfo(doc);

                    DMElementInfo info = ElementInfo.GetDocumentInfo(doc);

                    // The panel calculation runs when either of the two registry options is on;
                    // both default to on.
                    if (DMUtil.RegGetBool(DoDistributionEquipment, true) || DMUtil.RegGetBool(DoBranchCircuits, true))
                    {
                        using (Transaction trans1 = new Transaction(doc, "trans"))
                        {
                            trans1.Start();
                            DistributionEquipment.CalculatePart(startingPanel, trans1);

                            DmFeederTags.ExportToMaster(doc);

                            trans1.Commit();
                        }
                        // Called after the commit and limited to the starting panel, matching the
                        // whole-model order.
                        DistributionEquipment.UpdateAfterCalculateTransaction(doc, startingPanel);
                    }

                    if (DMUtil.RegGetBool(UpdateOneLine, true))
                    {
                        OneLineDiagram.UpdatePanelAndConnectedDeviceData(startingPanel);
                    }

                    // The cache is cleared before CompareBreakerSizes, so the comparison reads the
                    // document info afresh.
                    ElementInfo.ClearDocumentInfoCache();
                    CompareBreakerSizes(doc);

                    tg.Assimilate();
                }
            }
            catch (System.Exception ex)
            {
                ElementInfo.ClearDocumentInfoCache();

                if (rethrow)
                {
                    throw;
                }

                DMCommand.HandleException(commandName, doc.Application, ex);
            }
        }

        // Displays the warning forms for "calc part of project" if it is not done before.
        // In this case, it is always done, because we don't know where new work is.
        public static bool CalculatePartWarning(Document doc, bool AlwaysPrompt)
        {
            // Stays 0, which is a cancel, unless a dialog is shown and answered with 1.
            int iResult = 0;
            DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(doc);

            // CircuitsNotLocked off means the first-run warning has already been given; with
            // AlwaysPrompt false the partial run goes ahead with no dialog.
            if (!documentInfo.GetBool("CircuitsNotLocked"))
            {
                if (AlwaysPrompt)
                {
                    //raise warning form
                    iResult = DMUtil.DoTaskDialog(
                        "Calculate Part of Project",
                        "",
                        "Run Calculation",
                        true);
                }
                else
                {
                    //already did the warning for this drawing so just return
                    return true;
                }
            }
            else
            {
                string sBreakerDes = "";
                if (documentInfo.GetInt("iDMCircuitDescriptions") == 1)
                {
                    sBreakerDes = "breaker sizes and circuit descriptions";
                }
                else
                {
                    sBreakerDes = "breaker sizes";
                }

                //raise warning form
                iResult = DMUtil.DoTaskDialog(
                    "Calculate Part of Project",
                    "This command calculates values for part of the model and updates the associated shared parameters and graphics.\n\nIt will update your " +
                    sBreakerDes + ".\n\nThis command has not been run yet on this project. If work was done on this project before you had ElectroBIM, those values might be changed.\n\nCheck your " +
                    sBreakerDes + " after running this command to confirm that the new values are what you expect.",
                    "Update breaker sizes and run calculation",
                    true);
            }

            // Only choice 1 proceeds; there is no synchronize button here, so it is not stored.
            return (iResult == 1);
        }

        /// <summary>
        /// Interactive partial command: warns if needed, lets the user pick a starting panel in a
        /// form placed over the Revit window, then calculates from that panel. Only an OK result
        /// with a panel chosen counts as a run; closing the form or a missing panel is tracked as
        /// cancelled.
        /// </summary>
        public static void Part(ExternalCommandData commandData, string commandName)
        {
            if (CalculatePartWarning(commandData.Application.ActiveUIDocument.Document, false))
            {
                using (CalculatePartForm change = new CalculatePartForm(commandData.Application.ActiveUIDocument, DMUtil.RevitToWindowsRectangle(commandData.Application.MainWindowExtents)))
                {
                    if (change.ShowDialog(new RevitWindowHandle(commandData.Application)) == DialogResult.OK && change.returnPanel != null)
                    {
                        if (commandData.Application.ActiveUIDocument.Document.IsWorkshared)
                        {
                            // On workshared models the synchronize-and-relinquish choice comes
                            // from the registry setting, which defaults to off.
                            SyncWithRelinquishingClass.SetRunCommand(DMUtil.RegGetBool(SyncAndRelinquish, false));
                        }

                        Document doc = commandData.Application.ActiveUIDocument.Document;
                        DateTime startLocal = DateTime.Now;
                        // These steps repeat the panel overload of Part, with timing and analytics
                        // added and the exception always handled instead of rethrown.
                        try
                        {
                            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
                            using (new OneLineDiagram.Caches())
                            using (new DistributionEquipment.Caches(false))
                            using (new ElementInfo.FamilyInfoCache())
                            {
                                tg.Start();

                                VoltageDrop.CalculateUpstreamPanelFactoryClearCache();
                                Fault.CalculateUpstreamPanelFactoryClearCache();
                                ElementInfo.CacheDocumentInfo(doc);

                                DMElementInfo info = ElementInfo.GetDocumentInfo(doc);

                                if (DMUtil.RegGetBool(DoDistributionEquipment, true) || DMUtil.RegGetBool(DoBranchCircuits, true))
                                {
                                    using (Transaction trans1 = new Transaction(doc, "trans"))
                                    {
                                        trans1.Start();
                                        DistributionEquipment.CalculatePart(change.returnPanel, trans1);

                                        DmFeederTags.ExportToMaster(doc);

                                        trans1.Commit();
                                    }
                                    DistributionEquipment.UpdateAfterCalculateTransaction(doc, change.returnPanel);
                                }

                                if (DMUtil.RegGetBool(UpdateOneLine, true))
                                {
                                    OneLineDiagram.UpdatePanelAndConnectedDeviceData(change.returnPanel);
                                }

                                ElementInfo.ClearDocumentInfoCache();
                                CompareBreakerSizes(doc);

                                tg.Assimilate();
                            }
                        }
                        catch (System.Exception ex)
                        {
                            ElementInfo.ClearDocumentInfoCache();

                            // Errors are tracked with the three options in force, so failures can
                            // be related to the options that ran.
                            TrackCalculate(commandName, ScopePart, "error", Elapsed(startLocal), PartOptionProps());

                            DMCommand.HandleException(commandName, doc.Application, ex);
                            return;
                        }

                        TrackCalculate(commandName, ScopePart, "ok", Elapsed(startLocal), PartOptionProps());

                        ShowComparisons(commandData.Application.ActiveUIDocument);
                    }
                    else
                    {
                        // A cancelled form records a zero duration but still lists the options.
                        TrackCalculate(commandName, ScopePart, "cancelled", 0, PartOptionProps());
                    }
                }
            }
            else
            {
                // Cancelling at the warning records no options, because the form never opened.
                TrackCalculate(commandName, ScopePart, "cancelled");
            }
        }

        /// <summary>
        /// The three things a partial calculation can be told to do.
        /// </summary>
        private static Segment.Model.Properties PartOptionProps()
        {
            // Reads the same registry keys with the same true defaults as the calculation, so the
            // recorded options match what ran.
            Segment.Model.Properties props = new Segment.Model.Properties();
            props["calculate_distribution_equipment"] = DMUtil.RegGetBool(DoDistributionEquipment, true);
            props["calculate_branch_circuits"] = DMUtil.RegGetBool(DoBranchCircuits, true);
            props["calculate_one_line"] = DMUtil.RegGetBool(UpdateOneLine, true);
            return props;
        }

        /// <summary>
        /// Snapshots every editable power circuit's rating and load name into shared parameters and
        /// creates the schedule that later lists changed circuits. It returns an empty string on
        /// success or skip and an error message only when the shared parameter file cannot be
        /// opened. It edits the model and calls SaveDuringTransaction, so the caller must already
        /// have a transaction open.
        /// </summary>
        public static string StoreBreakerSizes(Document doc)
        {
            DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(doc);
            // Once StoreBreakerSizes is set the snapshot is never retaken, so later runs compare
            // against the first stored values.
            if (documentInfo.GetBool("StoreBreakerSizes"))
            {
                return "";
            }
            
            // With no circuits there is nothing to compare, so both flags are switched off and the
            // snapshot step is skipped.
            if (Circuit.FindAllCircuits(doc).Count == 0)
            {
                documentInfo.SetBool("StoreBreakerSizes", false);
                documentInfo.SetBool("CircuitsNotLocked", false);
                return "";
            }

            //set the shared paramter file to the full path and filename of the specific shared parameter being added

            string oldSET = doc.Application.SharedParametersFilename;

            // The application's shared parameter file is pointed at the file next to the executing
            // assembly for the binding, and restored afterwards on both the error path and the
            // normal path.
            doc.Application.SharedParametersFilename = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + DMParameters.SharedParametersFilename;

            DefinitionFile DMParamFile = doc.Application.OpenSharedParameterFile();
            if (DMParamFile == null)
            {
                doc.Application.SharedParametersFilename = oldSET;
                return "Configuration error.\nUnable to open shared parameters file.";
            }

            DefinitionGroup circuitGroup = DMParamFile.Groups.get_Item("Circuit");
            CategorySet categorySet = doc.Application.Create.NewCategorySet();

            // Add category
            Category revitCategory = doc.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalCircuit);
            categorySet.Insert(revitCategory);
            // One instance binding to the electrical circuit category is shared by all three
            // parameters.
            InstanceBinding instanceBinding = doc.Application.Create.NewInstanceBinding(categorySet);

            string binderrors = "";
            string binderrors2 = "";
            // Three parameters are bound: old rating, old load name, and a filter value that
            // CompareBreakerSizes later rewrites.
            foreach (string occupant in new string[]{
                "DMEX_Circuit_OldRating",
                "DMEX_Circuit_OldLoadName",
                "DMEX_Circuit_OldValue_Filter"})
            {
                Definition definition = circuitGroup.Definitions.get_Item(occupant);
                if (definition == null)
                {
                    DMUtil.MessageBox(occupant +" is null");
                }
                
                DMParameters.BindParameter(
                    doc,
                    occupant,
                    definition,
                    revitCategory,
                    instanceBinding,
                    ref binderrors,
                    ref binderrors2);
            }
            foreach (Element element in Circuit.FindAllPowerCircuits(doc))
            {
                var electricalSystem = element as ElectricalSystem;
                if (electricalSystem != null && electricalSystem.IsEditable() )
                {
                    // Filter value 1 means unchanged, so a new snapshot lists no circuits until a
                    // comparison marks some.
                    DMUtil.SetParam(electricalSystem, DMP.DMEX_Circuit_OldRating, electricalSystem.Rating);
                    DMUtil.SetParam(electricalSystem, DMP.DMEX_Circuit_OldLoadName, electricalSystem.LoadName, false);
                    DMUtil.SetParam(electricalSystem, DMP.DMEX_Circuit_OldValue_Filter, 1);
                }
            }

            // Set the shared parameter file back to its old value
            doc.Application.SharedParametersFilename = oldSET;

            // create schedule of updated values
            string sScheduleName = "ELECTROBIM CIRCUIT VALUE COMPARISON";
            bool gotGoodName = true;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(ViewSchedule));
            foreach (Element element in collector)
            {
                ViewSchedule viewSchedule = (ViewSchedule)element;
                // Either schedule name counts as existing, so a model that already has one does
                // not get a second schedule.
                if (viewSchedule.Name == "DM CIRCUIT VALUE COMPARISON" || viewSchedule.Name == sScheduleName)
                {
                    gotGoodName = false;
                    break;
                }
            }

            if (gotGoodName)
            {
                ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_ElectricalCircuit));
                ScheduleDefinition def = schedule.Definition;
                // Keys 0 to 7 set the column order; a field whose name appears twice is added only
                // once, the first time.
                Hashtable schedulefields = new Hashtable();
                foreach (SchedulableField sf in def.GetSchedulableFields())
                {
                    String name = sf.GetName(doc);
                    if (name == "Panel")
                    {
                        if (!schedulefields.Contains(0)) schedulefields.Add(0, sf);
                    }
                    else if (name == "Circuit Number")
                    {
                        if (!schedulefields.Contains(1)) schedulefields.Add(1, sf);
                    }
                    else if (name == "Rating")
                    {
                        if (!schedulefields.Contains(2)) schedulefields.Add(2, sf);
                    }
                    else if (name == "DMEX_Circuit_OldRating")
                    {
                        if (!schedulefields.Contains(3)) schedulefields.Add(3, sf);
                    }
                    else if (name == "Apparent Current")
                    {
                        if (!schedulefields.Contains(4)) schedulefields.Add(4, sf);
                    }
                    else if (name == "Load Name")
                    {
                        if (!schedulefields.Contains(5)) schedulefields.Add(5, sf);
                    }
                    else if (name == "DMEX_Circuit_OldLoadName")
                    {
                        if (!schedulefields.Contains(6)) schedulefields.Add(6, sf);
                    }
                    else if (name == "DMEX_Circuit_OldValue_Filter")
                    {
                        if (!schedulefields.Contains(7)) schedulefields.Add(7, sf);
                    }
                }
                // Reading a missing key from a Hashtable gives null, so any field not found among
                // the schedulable fields is skipped and the remaining columns keep their order.
                for (int index = 0; index < 8; ++index)
                {
                    SchedulableField field = (SchedulableField)schedulefields[index];
                    if (field != null)
                    {
                        def.AddField(field);
                        string fieldName = field.GetName(doc);
                        // AddField appends, so the field just added is always the last one, at
                        // count minus one.
                        int fieldPlace = def.GetFieldCount() - 1;
                        if (fieldName == "Panel")
                        {
                            def.GetField(fieldPlace).ColumnHeading = "PANEL";
                            // Panel is added as a sort field before circuit number, so rows group
                            // by panel and then by circuit.
                            def.AddSortGroupField(new ScheduleSortGroupField(def.GetField(fieldPlace).FieldId));
                        }
                        else if (fieldName == "Circuit Number")
                        {
                            def.GetField(fieldPlace).ColumnHeading = "CIRCUIT";
                            def.AddSortGroupField(new ScheduleSortGroupField(def.GetField(fieldPlace).FieldId));
                        }
                        else if (fieldName == "Rating")
                        {
                            def.GetField(fieldPlace).ColumnHeading = "NEW RATING";
                        }
                        else if (fieldName == "DMEX_Circuit_OldRating")
                        {
                            def.GetField(fieldPlace).ColumnHeading = "OLD RATING";
                        }
                        else if (fieldName == "Apparent Current")
                        {
                            def.GetField(fieldPlace).ColumnHeading = "LOAD";
                        }
                        else if (fieldName == "Load Name")
                        {
                            def.GetField(fieldPlace).ColumnHeading = "NEW LOAD NAME";
                        }
                        else if (fieldName == "DMEX_Circuit_OldLoadName")
                        {
                            def.GetField(fieldPlace).ColumnHeading = "OLD LOAD NAME";
                        }
                        else if (fieldName == "DMEX_Circuit_OldValue_Filter")
                        {
                            def.GetField(fieldPlace).ColumnHeading = "FILTER";
                            def.GetField(fieldPlace).IsHidden = true;
                            // Only rows whose filter value is not 1 are listed.
                            // CompareBreakerSizes writes 0 for a circuit whose values changed and
                            // 1 otherwise.
                            def.AddFilter(new ScheduleFilter(def.GetField(fieldPlace).FieldId, ScheduleFilterType.NotEqual, 1));
                        }
                    }
                }
                // Naming tries the base name first, then the base name followed by " 2", " 3" and
                // so on, until SetScheduleName returns true.
                gotGoodName = false;
                int index1 = 1;
                while (!gotGoodName)
                {
                    if (index1 == 1)
                        gotGoodName = DMUtil.SetScheduleName(schedule, sScheduleName);
                    else
                        gotGoodName = DMUtil.SetScheduleName(schedule, sScheduleName + " " + index1.ToString());
                    ++index1;
                }
            }

            // Setting the flag here turns on CompareBreakerSizes and ShowBreakerComparison for
            // later runs.
            documentInfo.SetBool("StoreBreakerSizes", true);
            documentInfo.SaveDuringTransaction();
            return "";
        }

        //same function as store breaker sizes but does the compare and displays the schedule
        public static void CompareBreakerSizes(Document doc)
        {
            DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
            if (!info.GetBool("StoreBreakerSizes"))
            {
                return;
            }

            //jump out it the schedule can't be found
            bool noSchedualeExists = false;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(ViewSchedule));
            foreach (Element element in collector)
            {
                ViewSchedule viewSchedule = (ViewSchedule)element;
                if (viewSchedule.Name == "DM CIRCUIT VALUE COMPARISON" || viewSchedule.Name == "ELECTROBIM CIRCUIT VALUE COMPARISON")
                {
                    noSchedualeExists = true;
                    break;
                }
            }
            // Deleting the schedule switches the comparison off for good: the flag is cleared and
            // saved, so later runs skip this step and no comparison message appears.
            if (!noSchedualeExists)
            {
                info.SetBool("StoreBreakerSizes", false);       
                info.Save();
                return;
            }
            
            using (Transaction trans1 = new Transaction(doc, "trans"))
            {
                trans1.Start();

                foreach (Element element in Circuit.FindAllCircuits(doc))
                {
                    var electricalSystem = element as ElectricalSystem;
                    
                    if (electricalSystem != null)
                    {
                        //if on the old settings sheet change the filter value
                        Autodesk.Revit.DB.Parameter pTest = electricalSystem.get_Parameter(DMP.DMEX_Circuit_OldRating);
                        if (pTest == null)
                        {
                            return;
                        }
                        // A filter of 0 marks the circuit as changed. A circuit with no stored
                        // rating keeps 1.
                        double iFilter = 1;

                        // A rating difference alone marks the circuit; the load name is checked
                        // only when the ratings are equal. For example, stored 20 with current 30
                        // gives 0; equal ratings with stored load name "Lights" and current
                        // "Lighting" also give 0.
                        if (pTest.HasValue)
                        {
                            //if rating value and parameter don't match
                            if (electricalSystem.Rating != pTest.AsDouble())
                            {
                                iFilter = 0;
                            }

                            else
                            {
                                Autodesk.Revit.DB.Parameter pTest2 = electricalSystem.get_Parameter(DMP.DMEX_Circuit_OldLoadName);
                                if (pTest2 == null)
                                {
                                    return;
                                }
                                if (pTest2.HasValue)
                                {
                                    //if load name value and parameter don't match
                                    if (pTest2.AsString() != electricalSystem.LoadName)
                                    {
                                        iFilter = 0;
                                    }
                                }
                            }
                        }
                        // The filter is rewritten on every run, so a circuit set back to its
                        // stored values drops out of the schedule again.
                        DMUtil.SetParam(electricalSystem, DMP.DMEX_Circuit_OldValue_Filter, iFilter);
                    }
                }

                trans1.Commit();
            }
        }

        //show the comparison schedules, if any
        public static void ShowComparisons(UIDocument uidoc)
        {
            // Without a UI document no view can be opened, so nothing is shown.
            if (uidoc == null)
            {
                return;
            }

            // When the transformer schedule exists, a note about it is prepared to add to the
            // breaker message.
            string sAlso = ElectricalSchemas.FindTransformerOcpComparisonSchedule(uidoc.Document) == null
                ? null
                : "\n\nThe \"ELECTROBIM TRANSFORMER OCP COMPARISON\"" +
                    " schedule lists the transformers whose upstream OCP changed with how this version of ElectroBIM sizes it. Open it once you have reviewed this one.";

            // At most one schedule is opened per run: the breaker schedule if it exists and the
            // snapshot flag is on, otherwise the transformer schedule.
            if (!ShowBreakerComparison(uidoc, sAlso))
            {
                ShowTransformerOcpComparison(uidoc);
            }
        }

        /// <summary>
        /// Returns true only after it has made a breaker comparison schedule the active view and
        /// shown its message, so the caller knows whether to fall back to the transformer schedule.
        /// </summary>
        public static bool ShowBreakerComparison(UIDocument uidoc, string sAlso = null)
        {
            if (uidoc == null)
            {
                return false;
            }

            DMElementInfo info = ElementInfo.GetDocumentInfo(uidoc.Document);
            if (!info.GetBool("StoreBreakerSizes"))
            {
                return false;
            }

            FilteredElementCollector collector = new FilteredElementCollector(uidoc.Document);
            collector.OfClass(typeof(ViewSchedule));
            foreach (Element element in collector)
            {
                ViewSchedule viewSchedule = (ViewSchedule)element;
                // The first matching schedule in collector order is opened; either of the two
                // names is accepted.
                if (viewSchedule.Name == "DM CIRCUIT VALUE COMPARISON" || viewSchedule.Name == "ELECTROBIM CIRCUIT VALUE COMPARISON")
                {
                    uidoc.ActiveView = viewSchedule;

                    string sBreakerDes = "";
                    if (info.GetInt("iDMCircuitDescriptions") == 1)
                    {
                        sBreakerDes = "breaker sizes and circuit descriptions";
                    }
                    else
                    {
                        sBreakerDes = "breaker sizes";
                    }

                    // A null sAlso adds nothing, because C# string concatenation treats null as an
                    // empty string.
                    DMUtil.MessageBox("ElectroBIM updated your " + sBreakerDes + ".\n\nThis schedule shows you the circuits that were modified. Review the changes and verify that they are correct.\n\nIf the values are not correct, use the ElectroBIM \"Edit\" commands to make changes.\n\nTo stop seeing this warning, delete this schedule from this project." + sAlso);
                    return true;
                }
            }

            return false;
        }

        // the transformer-OCP-size comparison: a what-changed report for the version bump that
        // re-sized a transformer's upstream OCP. Shown after a calculation, removable by
        // deleting the schedule, and silent again once it is gone.
        public static void ShowTransformerOcpComparison(UIDocument uidoc)
        {
            if (uidoc == null)
            {
                return;
            }

            ViewSchedule viewSchedule = ElectricalSchemas.FindTransformerOcpComparisonSchedule(uidoc.Document);
            if (viewSchedule == null)
            {
                return;
            }

            uidoc.ActiveView = viewSchedule;

            // The message is shown after the view is switched, so the schedule is already open
            // when the user reads it.
            DMUtil.MessageBox("ElectroBIM changed how it sizes a transformer's upstream OCP from its kVA.\n\n" +
                "Now: when the transformer's kVA is one of the sizes listed for its voltage in " +
                "Customization > Transformer OCP Sizes, it takes that size's OCP. Otherwise it is sized at " +
                "125% of its full-load current, rounded up to the next standard feeder breaker.\n\n" +
                "Before: a kVA between two sizes took the OCP of the next larger size. When the table gave " +
                "no OCP (no size large enough, no OCP for the transformer's phase count, or a transformer " +
                "of 1000 V or more, which never matched the table), it was sized at 125% of its full-load " +
                "current rounded up to the next whole amp, which was often not a standard breaker size (for " +
                "example 76 A or 118 A).\n\n" +
                "This schedule shows the transformers whose OCP changed. Review the changes and verify that " +
                "they are correct.\n\n" +
                "If the values are not correct, use the ElectroBIM \"Edit\" commands to change the " +
                "transformer's OCP, or Customization > Transformer OCP Sizes to change the table.\n\n" +
                "To stop seeing this warning, delete this schedule from this project.");
        }
    }
}
