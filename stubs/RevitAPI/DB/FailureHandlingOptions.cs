// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Stored with the transaction; the stand-in posts no failures, so the preprocessor is never asked.</summary>
    public class FailureHandlingOptions
    {
        internal FailureHandlingOptions()
        {
        }

        internal bool ClearAfterRollback { get; private set; }

        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback)
        {
            ClearAfterRollback = clearAfterRollback;
            return this;
        }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }
    }
}
