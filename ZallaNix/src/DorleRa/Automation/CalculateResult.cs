namespace DorleRa.Automation
{
    /// <summary>
    /// Outcome of one calculation via <see cref="CalculateApi"/>. Failures are reported
    /// here rather than thrown, so a caller can decide what a busy model, an unlicensed
    /// session or an unconfigured project means without try/catch.
    /// </summary>
    public sealed class CalculateResult
    {
        /// <summary>
        /// Only this assembly creates instances, so a caller cannot build a result that breaks its
        /// rules.
        /// </summary>
        internal CalculateResult(bool success, string error, string errorKind, string scope,
            long panelId, int durationSeconds, string[] warnings, long[] notModifiableIds)
        {
            Success = success;
            Error = error;
            ErrorKind = errorKind;
            Scope = scope;
            PanelId = panelId;
            DurationSeconds = durationSeconds;
            // A null array is stored as an empty one, so callers and ToString can read Length
            // without checking for null.
            Warnings = warnings ?? new string[0];
            NotModifiableIds = notModifiableIds ?? new long[0];
        }

        /// <summary>
        /// When this is true, Error and ErrorKind are null; when it is false, both are set.
        /// </summary>
        public bool Success { get; }

        /// <summary>Null on success; otherwise a description of the failure.</summary>
        public string Error { get; }

        /// <summary>
        /// Null on success; on failure a short kind such as "NotInApiContext", "NotConfigured",
        /// "NotLicensed", "NotFound" or "CalculationFailed".
        /// </summary>
        public string ErrorKind { get; }

        /// <summary>"part" or "whole".</summary>
        public string Scope { get; }

        /// <summary>The panel calculated with <see cref="CalculateApi.CalculatePart"/>; -1 for a whole-project calculation.</summary>
        public long PanelId { get; }

        /// <summary>
        /// A failure that happens before the calculation starts reports 0 here.
        /// </summary>
        public int DurationSeconds { get; }

        /// <summary>The calculation's warnings.</summary>
        public string[] Warnings { get; }

        /// <summary>
        /// Elements that could not be modified by the calculation. Empty when everything
        /// was writable.
        /// </summary>
        public long[] NotModifiableIds { get; }

        /// <summary>
        /// Only a successful result shows scope, duration and counts; a failed one shows its kind
        /// and its message.
        /// </summary>
        public override string ToString() => Success
            ? string.Format("CalculateResult(Success, {0}, {1}s, {2} warnings, {3} not modifiable)", Scope, DurationSeconds, Warnings.Length, NotModifiableIds.Length)
            : "CalculateResult(" + ErrorKind + ": " + Error + ")";
    }
}
