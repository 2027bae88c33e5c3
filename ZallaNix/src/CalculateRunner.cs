using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// The Revit-side execution of the calculation engine &#x2014; <c>Calculate.Everything</c> for the whole project or
    /// <c>Calculate.Part</c> for one panel and everything downstream of it.
    /// </summary>
    /// <remarks>
    /// The whole-project path wraps the engine in a <c>TransactionGroup</c> that is assimilated only when it is still started;
    /// the part path calls the engine directly. If the calculation throws, the exception is captured in the result
    /// (not re-thrown) so the caller can report the failure.
    /// </remarks>
    internal static class CalculateRunner
    {
        /// <summary>Scope values for <c>scope</c>.</summary>
        public const string ScopeWhole = "whole";
        public const string ScopePart = "part";

        /// <summary>
        /// Resolves and validates a panel id. Returns null when the element is a panel / distribution equipment;
        /// otherwise an error-kind string ("NotFound" or "NotAPanel") with a message.
        /// </summary>
        public static string ValidatePanel(Document doc, long panelId, string product, out FamilyInstance panel, out string message)
        {
            panel = null;
            message = null;
            Element e = doc.GetElement(panelId.MakeElementId());
            if (e == null) { message = $"panelId {panelId} not found."; return "NotFound"; }
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null || !DistributionEquipment.IsPanel(fi))
            {
                message = $"panelId {panelId} ('{e.Name}') is not a panel / distribution equipment managed by {product}.";
                return "NotAPanel";
            }
            panel = fi;
            return null;
        }

        /// <summary>
        /// Runs the calculation synchronously on Revit's API thread.
        /// </summary>
        /// <param name="uiapp"> The current <see cref="UIApplication"/>. </param>
        /// <param name="doc"> The active document. </param>
        /// <param name="scope"> <see cref="ScopeWhole"/> or <see cref="ScopePart"/>. </param>
        /// <param name="panel"> The root panel for the part path (from <see cref="ValidatePanel"/>); unused for whole. </param>
        /// <param name="suppressDialogs"> True to suppress Revit warnings and dialogs during the calculation. </param>
        /// <param name="undoName"> Transaction name. </param>
        /// <param name="surface"> Tool-surface identifier forwarded to <see cref="DMCommand.TrackException"/> on failure. </param>
        public static Result Run(UIApplication uiapp, Document doc, string scope, FamilyInstance panel,
                                bool suppressDialogs, string undoName, string surface = "")
        {
            // PanelId is read from the panel only on the part path, so a whole-project call may
            // pass a null panel; a part call with a null panel throws here, before the try block,
            // and is never captured in the result.
            Result r = new Result { Scope = scope, PanelId = scope == ScopePart ? panel.Id.GetIdValue() : (long?)null };
            DateTime t0 = DateTime.UtcNow;
            // Declared outside the using blocks so their intercepted-message logs can still be
            // read after the guards are disposed, including when the calculation threw.
            SuppressRevitWarnings rw = null;
            SuppressRevitDialogs rd = null;
            try
            {
                // The not-modifiable cache is cleared before each run so the report below lists
                // only elements refused during this calculation.
                NotModifiableSingleton.Instance.ClearCache();
                NotModifiableSingleton.Instance.reportFilter = Calculate.NotModifiableReportFilter;
                using (rw = new SuppressRevitWarnings(uiapp?.Application, suppressDialogs))
                {
                    using (SuppressRevitDialogs outerRd = suppressDialogs ? new SuppressRevitDialogs(uiapp, 1) : null)
                    {
                        // Copied to an outer variable because a using variable is read-only and
                        // goes out of scope when its block ends.
                        rd = outerRd; // so we can fold its intercepted-message log into Warnings
                        if (scope == ScopeWhole)
                        {
                            using (TransactionGroup tg = new TransactionGroup(doc, undoName))
                            {
                                tg.Start();
                                Calculate.Everything(doc, undoName, false, true);
                                // The engine may already have committed or rolled back the group;
                                // assimilating a group that is no longer started would throw, so
                                // it is only folded into a single undo step while still started.
                                if (tg.GetStatus() == TransactionStatus.Started) tg.Assimilate();
                            }
                        }
                        else
                        {
                            Calculate.Part(doc, panel, undoName, true);
                        }
                    }
                }
                // Collect the elements the engine could not modify.
                foreach (NotModifiableElement nm in NotModifiableSingleton.Instance.GetFilteredElements())
                {
                    Element nmEl = nm.eNotModifiable;
                    // Entries can refer to elements deleted or invalidated during the run;
                    // touching such an element would throw and turn a finished calculation into a
                    // failure.
                    if (nmEl == null || !nmEl.IsValidObject) continue;
                    r.NotModifiable.Add(new NotModifiableInfo { ElementId = nmEl.Id.GetIdValue(), Name = nm.Name ?? "", Owner = nm.Owner ?? "" });
                }
                // Recorded only after the engine returns without throwing, so a failed run is
                // never reported as a recalculation.
                ZallaNix.MCP.Tools.ModelChangeTracker.NoteRecalculated(scope, r.PanelId, ZallaNix.MCP.DocumentTarget.DocKey(doc));
                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Exception = ex;
                // Revit refusals made outside an API context are reported apart from engine
                // failures so the caller can tell the two cases apart.
                r.ErrorKind = IsOutsideApiContext(ex) ? "NotInApiContext" : "CalculationFailed";
                Segment.Model.Properties errorProps = new Segment.Model.Properties();
                errorProps["surface"] = surface;
                DMCommand.TrackException(undoName, ex, errorProps);
            }
            // Fold the guards' intercepted-dialog log into the result.
            AddWarnings(r.Warnings, rw?.InterceptedMessages);
            AddWarnings(r.Warnings, rd?.InterceptedMessages);
            // Clamped at zero because the wall clock can step backwards during a run.
            r.DurationMs = (long)Math.Max(0, (DateTime.UtcNow - t0).TotalMilliseconds);
            r.DurationSeconds = ElapsedSeconds(t0);
            return r;
        }

        /// <summary>Whole elapsed seconds from <paramref name="startedUtc"/> to now, floored to 0.</summary>
        public static int ElapsedSeconds(DateTime startedUtc) => (int)Math.Max(0, (DateTime.UtcNow - startedUtc).TotalSeconds);

        /// <summary>True when a calculation's exception indicates Revit refused the call because it was made outside a Revit API context.</summary>
        internal static bool IsOutsideApiContext(Exception ex) =>
            ex is Autodesk.Revit.Exceptions.InvalidOperationException &&
            ex.Message != null &&
            ex.Message.IndexOf("API context", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Messages already present are skipped, so the same text seen by both guards is listed
        /// only once; order of first appearance is kept.
        /// </summary>
        private static void AddWarnings(System.Collections.Generic.List<string> into, System.Collections.Generic.IReadOnlyList<string> src)
        {
            if (src == null) return;
            foreach (var w in src) if (!into.Contains(w)) into.Add(w);
        }

        /// <summary>One element the engine reported as not modifiable.</summary>
        internal sealed class NotModifiableInfo
        {
            public long ElementId;
            public string Name;
            public string Owner;
        }

        /// <summary>The post-run summary of a calculation.</summary>
        internal sealed class Result
        {
            public bool Success;
            public string ErrorKind; // "NotInApiContext" | "CalculationFailed" | null
            public Exception Exception;
            public string Scope;
            public long? PanelId;
            /// <summary>Wall-clock duration in ms.</summary>
            public long DurationMs;
            /// <summary>Wall-clock duration in whole seconds, floored.</summary>
            public int DurationSeconds;
            /// <summary>Intercepted dialog messages.</summary>
            public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
            /// <summary>Elements the engine reported as not modifiable after the run.</summary>
            public System.Collections.Generic.List<NotModifiableInfo> NotModifiable = new System.Collections.Generic.List<NotModifiableInfo>();
        }
    }
}
