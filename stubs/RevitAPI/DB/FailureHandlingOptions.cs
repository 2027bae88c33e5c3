// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The stand-in posts no failures, so the options change nothing and the preprocessor is never asked.</summary>
    public class FailureHandlingOptions
    {
        internal FailureHandlingOptions()
        {
        }

        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback)
        {
            return this;
        }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            return this;
        }
    }
}
