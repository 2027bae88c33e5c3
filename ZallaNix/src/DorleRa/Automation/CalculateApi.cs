using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;

namespace DorleRa.Automation
{
    /// <summary>
    /// Scriptable entry point for the panel calculation, for use from scripts or add-ins
    /// without the ribbon.
    /// </summary>
    /// <remarks>
    /// Must run on Revit's API thread: from an External Command, an ExternalEvent handler
    /// or a pyRevit script. Refuses to run while the document has an open transaction:
    /// commit or roll back your own transaction first, then call.
    /// </remarks>
    public static class CalculateApi
    {
        /// <summary>Revision of this API.</summary>
        public const int ApiVersion = 1;

        /// <summary>Calculation results and error messages name the product this way.</summary>
        public static string Product => "ElectroBIM";

        /// <summary>
        /// Recalculates one panel, like the ribbon command "Calc a Part".
        /// The panel has to be in a project document, not a family document.
        /// </summary>
        /// <param name="doc">The project the panel is in.</param>
        /// <param name="panelId">The panel to calculate.</param>
        /// <param name="suppressDialogs">Suppress confirmation dialogs.</param>
        public static CalculateResult CalculatePart(Document doc, ElementId panelId, bool suppressDialogs)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            return Run(doc, "part", panelId, suppressDialogs);
        }

        /// <summary>
        /// Recalculates every panel in the project, like the ribbon command
        /// "Calc the Whole Project".
        /// </summary>
        public static CalculateResult CalculateWhole(Document doc, bool suppressDialogs)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            return Run(doc, "whole", null, suppressDialogs);
        }

        /// <summary>
        /// Label of the matching ribbon command, used to name the run and in analytics.
        /// </summary>
        private static string RibbonCommandName(string scope) =>
            scope == "whole"
                ? cmd_1_1_Project_CalcWholeProj.name
                : cmd_1_2_Project_CalcPartOfProj.name;

        /// <remarks>
        /// Failures come back as a <see cref="CalculateResult"/> with
        /// <see cref="CalculateResult.ErrorKind"/> set.
        /// </remarks>
        private static CalculateResult Run(Document doc, string scope, ElementId panelId, bool suppressDialogs)
        {
            // Only a part run reports the panel id it was given; a whole-project run, or a part
            // run with no id, reports -1.
            var panelIdValue = scope == "part" && panelId != null
                ? panelId.GetIdValue()
                : -1L;

            try
            {
                // The checks run from cheapest to most costly, and each one that fails returns its
                // own kind. Licence and configuration are only looked at once the document is
                // known to be open, writable and free of an open transaction.
                if (!doc.IsValidObject)
                    return Fail(scope, panelIdValue, "NotInApiContext", "The document is no longer open.");

                // A caller's open transaction would make the calculation's changes part of the
                // caller's own undo step, so the run stops here instead.
                if (doc.IsModifiable)
                    return Fail(scope, panelIdValue, "NotInApiContext",
                        "The document has an open transaction. Commit or roll back your own " +
                        "Transaction / SubTransaction before calling, so the calculation can run as " +
                        "its own undo step.");

                if (doc.IsReadOnly)
                    return Fail(scope, panelIdValue, "NotInApiContext",
                        "The document is read-only, so it cannot be calculated.");

                // Of all these checks, only this probe shows whether the current thread and
                // context can start a transaction. A modeless window passes every document check
                // above and still fails here.
                if (!CanStartTransaction(doc))
                    return Fail(scope, panelIdValue, "NotInApiContext",
                        Describe(null, "NotInApiContext"));

                var uidoc = new UIDocument(doc);
                var problem = CheckConfigured(uidoc);
                if (problem != null)
                    return Fail(scope, panelIdValue, "NotConfigured", problem);

                if (!DMLicense.CheckLicense(uidoc, Main.releaseDate))
                    return Fail(scope, panelIdValue, "NotLicensed",
                        Product + " is not licensed on this machine. License it in Revit (" + Product +
                        " ribbon > Help > Update License) or start a trial.");

                // Stays null for a whole-project run; for a part run it is filled in by
                // ValidatePanel.
                FamilyInstance selection = null;
                if (scope == "part")
                {
                    // A part run needs a real panel id. The -1 reported with this failure comes
                    // from the null or invalid id.
                    if (panelId == null || panelId == ElementId.InvalidElementId)
                        return Fail(scope, panelIdValue, "NotFound", "panelId is required for CalculatePart.");

                    string kind, msg;
                    // A null kind means the panel passed, and selection then holds it. Any other
                    // kind is handed back to the caller as it stands.
                    kind = CalculateRunner.ValidatePanel(doc, panelIdValue, Product, out selection, out msg);
                    if (kind != null) return Fail(scope, panelIdValue, kind, msg);
                }

                var commandName = RibbonCommandName(scope);
                // The run is named after the ribbon command with line breaks removed and " (API)"
                // added.
                var outcome = CalculateRunner.Run(new UIApplication(doc.Application), doc, scope, selection, suppressDialogs, DMUtil.RemoveLinebreaks(commandName) + " (API)", "api");

                // This block runs whether or not the calculation succeeded, so failed runs are
                // also counted.
                try
                {
                    Segment.Model.Properties props = new Segment.Model.Properties();
                    props["surface"] = "api";
                    Calculate.TrackCalculate(commandName, scope, outcome.Success ? "ok" : "error", outcome.DurationMs, props);
                }
                catch { /* never let analytics block a calculation */ }

                // Error and ErrorKind are set only when the run fails. Warnings and the ids that
                // could not be modified are passed on in both cases.
                return new CalculateResult(
                    outcome.Success,
                    outcome.Success ? null : Describe(outcome.Exception, outcome.ErrorKind),
                    outcome.Success ? null : outcome.ErrorKind,
                    scope,
                    panelIdValue,
                    outcome.DurationSeconds,
                    outcome.Warnings.ToArray(),
                    outcome.NotModifiable.Select(n => n.ElementId).ToArray());
            }
            catch (Exception ex)
            {
                // An exception that comes from being outside the API context is reported under the
                // same kind as the earlier context checks, so callers only have one kind to
                // handle.
                var kind = CalculateRunner.IsOutsideApiContext(ex)
                    ? "NotInApiContext"
                    : "CalculationFailed";
                return Fail(scope, panelIdValue, kind, Describe(ex, kind));
            }
        }

        /// <summary>
        /// Probes whether a transaction can be started in the current context by starting
        /// one and rolling it back.
        /// </summary>
        private static bool CanStartTransaction(Document doc)
        {
            try
            {
                // The probe transaction is always rolled back, so it leaves no change or undo
                // entry behind.
                using (var transaction = new Transaction(doc, "DorleRa API context check"))
                {
                    transaction.Start();
                    transaction.RollBack();
                }
                return true;
            }
            catch (Exception ex) when (CalculateRunner.IsOutsideApiContext(ex))
            {
                return false;
            }
        }

        /// <summary>Null when the document is ready to calculate.</summary>
        private static string CheckConfigured(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // The checks go from cheapest to most costly, and TryEnsureDmConfigured is reached
            // only for a project that has already been set up.
            if (doc.IsFamilyDocument)
                return "'" + doc.Title + "' is a family document; " + Product + " calculates projects.";
            if (!DocumentTarget.IsDmProject(doc))
                return "'" + doc.Title + "' has never been set up for " + Product +
                       ". Run any " + Product + " command on it in Revit once to initialize it, then call again.";
            try
            {
                if (!DocumentTarget.TryEnsureDmConfigured(uidoc))
                    return "'" + doc.Title + "' could not be configured for " + Product +
                           " (a worksharing lock or missing permissions). Try again, or run any " +
                           Product + " command on it in Revit to see the error.";
            }
            catch (McpException ex)
            {
                // The message of a McpException is passed to the caller unchanged.
                return ex.Message;
            }
            return null;
        }

        private static string Describe(Exception ex, string errorKind)
        {
            // NotInApiContext gets guidance on where to call from; every other kind is reported as
            // a failure that was rolled back.
            var main = errorKind == "NotInApiContext"
                     ? "Revit refused to start the calculation: call from a valid Revit API context " +
                       "(an external command, an ExternalEvent handler, a pyRevit script), not from a " +
                       "modeless window or another thread."
                     : "The calculation failed and was rolled back.";
            if (ex == null) return main;
            // The throwing method is shown as "Type.Method", or as the bare method name when it
            // has no declaring type. It is left out when the exception has no TargetSite.
            var site = ex.TargetSite == null
                ? null
                : (ex.TargetSite.DeclaringType == null ? "" : ex.TargetSite.DeclaringType.Name + ".") + ex.TargetSite.Name;
            return main + " " + ex.Message + " (" + ex.GetType().FullName + (site == null ? "" : " at " + site) + ")";
        }

        /// <summary>
        /// Failures that happen before the run report a duration of 0 and empty arrays, never null.
        /// </summary>
        private static CalculateResult Fail(string scope, long panelId, string errorKind, string error) =>
            new CalculateResult(false, error, errorKind, scope, panelId, 0,
                new string[0], new long[0]);
    }
}
