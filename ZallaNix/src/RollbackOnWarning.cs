using Autodesk.Revit.DB;

namespace ZallaNix
{
    /// <summary>Rolls the transaction back, without a dialog, when committing it raises any failure.</summary>
    internal sealed class RollbackOnWarning : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa) =>
            fa.GetFailureMessages().Count > 0 ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }
}
