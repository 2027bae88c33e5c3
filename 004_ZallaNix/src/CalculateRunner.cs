using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Segment.Model;

namespace ZallaNix
{
    /// <summary>
    /// Core calculation runners: whole-project or single-panel calculation with
    /// warning/dialog interception.
    ///   1) reset the not-modifiable element cache (and its scan filter)
    ///   2) suppress Revit warnings/dialogs and intercept any warnings that do appear
    ///   3) run the calculation (whole-project or one panel)
    ///   4) collect the NotModifiable elements that ended up flagged
    ///   5) return a small Result object
    /// </summary>
    static class CalculateRunner
    {
        // "whole" / "part"
        public const string ScopeWhole = "whole";
        /// <summary>
        /// Scope strings compared by ordinal equality in Run; anything other than ScopeWhole is
        /// treated as a Part run.
        /// </summary>
        public const string ScopePart = "part";

        /// <summary>
        /// Resolve + validate a panel for a Part calculation. null on success;
        /// otherwise ("NotFound" | "NotAPanel" code, human message).
        /// </summary>
        public static string ValidatePanel(Document doc, long panelId, string product,
                                           out FamilyInstance panel, out string message)
        {
            // Outputs are cleared first so a caller sees a null panel and message on success or
            // any failure path.
            panel = null;
            message = null;
            Element elem = doc.GetElement(panelId.MakeElementId());
            if (elem == null)
            {
                message = $"panelId {panelId} not found.";
                return "NotFound";
            }
            // A missing element and a non-panel element get separate codes, so callers can tell a
            // stale id from a wrong pick.
            FamilyInstance fi = elem as FamilyInstance;
            if (fi == null || !DistributionEquipment.IsPanel(fi))
            {
                message = $"panelId {panelId} ('{elem.Name}') is not a panel / distribution equipment managed by {product}.";
                return "NotAPanel";
            }
            panel = fi;
            return null;
        }

        /// <summary>
        /// Run a Whole/Part calculation: clear the not-modifiable cache, suppress Revit warnings and dialogs
        /// (the switches are passed by the caller), calculate,
        /// and collect what ended up NotModifiable + any intercepted warning text.
        /// suppressDialogs=false lets Revit show its own warning/error dialogs.
        /// </summary>
        public static Result Run(UIApplication uiapp, Document doc, string scope,
                                 FamilyInstance panel, bool suppressDialogs,
                                 string undoName, string surface)
        {
            // PanelId is filled only for a Part run; for a Whole run panel may be null and is
            // never read.
            var result = new Result { Scope = scope, PanelId = scope == ScopePart ? panel.Id.GetIdValue() : (long?)null };
            // UTC start time, so local clock shifts during the run do not distort the duration.
            DateTime started = DateTime.UtcNow;

            // Hooks are declared outside the using blocks so their intercepted messages can still
            // be read after disposal, including after an exception.
            SuppressRevitWarnings warningHook = null;
            SuppressRevitDialogs dialogHook = null;
            try
            {
                // The cache is cleared before the calculation, so only elements flagged by this
                // run are reported.
                NotModifiableSingleton.Instance.ClearCache();
                NotModifiableSingleton.Instance.reportFilter = Calculate.NotModifiableReportFilter;

                using (warningHook = new SuppressRevitWarnings(uiapp?.Application, suppressDialogs))
                {
                    // Dialog interceptor only runs when suppressDialogs=true.
                    using (SuppressRevitDialogs dlgHook = suppressDialogs ? new SuppressRevitDialogs(uiapp, 1) : null)
                    {
                        // Copied to the outer variable, because dlgHook goes out of scope before
                        // warnings are collected; it stays null when dialogs are not suppressed.
                        dialogHook = dlgHook;
                        if (scope == ScopeWhole)
                        {
                            // The group makes the whole-project calculation a single undo step
                            // named undoName.
                            using (TransactionGroup tg = new TransactionGroup(doc, undoName))
                            {
                                tg.Start();
                                Calculate.Everything(doc, undoName, false, true);
                                // Assimilate only if the group is still open; if it was already
                                // closed or rolled back, calling it would throw.
                                if (tg.GetStatus() == TransactionStatus.Started) tg.Assimilate();
                            }
                        }
                        else
                        {
                            // No transaction group is opened here for a Part run.
                            Calculate.Part(doc, panel, undoName, true);
                        }
                    }
                }

                // which elements ended up NotModifiable (i.e. Revit wouldn't let the calc touch them)
                foreach (NotModifiableElement nm in NotModifiableSingleton.Instance.GetFilteredElements())
                {
                    Element e = nm.eNotModifiable;
                    // A flagged element may have been deleted or invalidated by the calculation,
                    // so it is skipped rather than reported.
                    if (e == null || !e.IsValidObject) continue;
                    result.NotModifiable.Add(new NotModifiableInfo { ElementId = e.Id.GetIdValue(), Name = nm.Name ?? "", Owner = nm.Owner ?? "" });
                }

                // note that the model may have changed
                ModelChangeTracker.NoteRecalculated(scope, result.PanelId, DocumentTarget.DocKey(doc));
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Exception = ex;
                // A not-in-API-context failure gets its own code so it can be told apart from a
                // calculation error.
                result.ErrorKind = IsOutsideApiContext(ex) ? "NotInApiContext" : "CalculationFailed";
                DMCommand.TrackException(undoName, ex, new Properties { ["surface"] = surface });
            }
            // Collected after the try/catch, so warnings are returned on failure too; warning-hook
            // text comes before dialog-hook text.
            AddWarnings(result.Warnings, warningHook?.InterceptedMessages);
            AddWarnings(result.Warnings, dialogHook?.InterceptedMessages);
            // Clamped at zero in case the system clock moves backwards during the run.
            result.DurationMs = (long)Math.Max(0, (DateTime.UtcNow - started).TotalMilliseconds);
            result.DurationSeconds = ElapsedSeconds(started);
            return result;
        }

        /// <summary>Elapsed seconds since a UTC start time.</summary>
        public static int ElapsedSeconds(DateTime startedUtc)
            => (int)Math.Max(0, (DateTime.UtcNow - startedUtc).TotalSeconds);

        // "can't call this now" — Revit's not-in-API-context exception: match the type and the message.
        internal static bool IsOutsideApiContext(Exception ex)
            => ex is Autodesk.Revit.Exceptions.InvalidOperationException
               && ex.Message?.IndexOf("API context", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Appends src in order and skips text already present, so a message seen by both hooks is
        /// listed once.
        /// </summary>
        private static void AddWarnings(List<string> into, IReadOnlyList<string> src)
        {
            if (src == null) return;
            foreach (string m in src) if (!into.Contains(m)) into.Add(m);
        }

        
        internal sealed class NotModifiableInfo
        {
            public long ElementId;
            public string Name;
            public string Owner;
        }

        internal sealed class Result
        {
            public bool Success;
            public string ErrorKind;                 // error code when Success == false
            public Exception Exception;
            public string Scope;
            public long? PanelId;
            public long DurationMs;
            public int DurationSeconds;
            public List<string> Warnings = new List<string>();
            public List<NotModifiableInfo> NotModifiable = new List<NotModifiableInfo>();
        }
    }
}
