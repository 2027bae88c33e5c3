using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace ZallaNix
{
    /// <summary>
    /// Optional per-project persistence of the last successful calculation duration.
    ///
    /// Stored on the project DataStorage. Missing keys are treated as
    /// "no prior timing" — callers must remain lenient.
    /// </summary>
    public static class CalculateTiming
    {
        /// <summary>Last whole-project calculation duration, in milliseconds.</summary>
        private const string KeyWholeMs = "iCalculateWholeMs";

        /// <summary>UTC timestamp for KeyWholeMs (ISO 8601, always ends in Z).</summary>
        private const string KeyWholeWhenUtc = "sCalculateWholeWhenUtc";

        /// <summary>Record a completed whole-project calculation.</summary>
        public static void RecordWholeProject(Document doc, long durationMs)
        {
            try
            {
                // Timing is stored only on writable project documents. Family documents have no
                // project settings storage.
                if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument || doc.IsReadOnly)
                    return;

                // Asks for null rather than an exception, so that creating the storage is allowed
                // to fail quietly.
                if (GetTimingStorage(doc) == null)
                    return;

                DMElementInfo infoTiming = ElementInfo.GetDocumentInfo(doc);
                if (infoTiming == null)
                    return;

                // Clamps the value into int range to fit the integer map. For example, -5 becomes
                // 0, and 3,000,000,000 becomes 2,147,483,647.
                int ms = (int)Math.Min(Math.Max(durationMs, 0), int.MaxValue);
                infoTiming.SetInt(KeyWholeMs, ms);
                // Uses invariant culture so the stored text is the same on any locale, for example
                // 2024-01-05T09:30:00Z.
                infoTiming.SetString(KeyWholeWhenUtc, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                infoTiming.Save("Recorded calculation time");
            }
            catch
            {
                // Timing is best-effort; never break Calculate on persistence failure.
            }
        }

        /// <summary>
        /// Try to read a prior whole-project calculation time. Returns false if this project has
        /// never run a full Calculate (or the stored value is unusable).
        /// </summary>
        public static bool TryGetWholeProject(Document doc, out int durationMs, out string measuredUtc)
        {
            durationMs = 0;
            measuredUtc = null;
            try
            {
                DMElementInfo infoTiming = GetTimingInfo(doc);
                if (infoTiming == null)
                    return false;

                durationMs = infoTiming.GetInt(KeyWholeMs, 0);
                // Zero or a negative value counts as no usable prior timing, and that includes a
                // clamped negative duration.
                if (durationMs <= 0)
                    return false;

                // An empty string comes back when the duration exists but the timestamp key is
                // missing.
                measuredUtc = infoTiming.GetString(KeyWholeWhenUtc, "");
                return true;
            }
            catch
            {
                durationMs = 0;
                measuredUtc = null;
                return false;
            }
        }

        /// <summary>Round milliseconds to whole seconds for the calculating popup.</summary>
        public static int ToSeconds(int durationMs)
        {
            // Rounds half away from zero with a floor of 1, so 400 ms gives 1 s, 1500 ms gives 2
            // s, and 2499 ms gives 2 s.
            return Math.Max(1, (int)Math.Round(durationMs / 1000.0, MidpointRounding.AwayFromZero));
        }

        private static DataStorage GetTimingStorage(Document doc)
        {
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
                return null;

            string nullReason;
            // Returns null on failure and shows no message, which keeps the timing calls silent.
            DataStorage dataStorage = ElementInfo.GetDocumentDataStorage(doc, true, false, out nullReason);
            return dataStorage != null && dataStorage.IsValidObject ? dataStorage : null;
        }

        private static DMElementInfo GetTimingInfo(Document doc)
        {
            DataStorage dataStorage = GetTimingStorage(doc);
            // Reads only. Nothing is upgraded or saved when timing is read.
            return dataStorage == null ? null : ElementInfo.GetElementInfoReadOnly(dataStorage);
        }
    }
}
