// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor accessor;

        internal FailuresProcessingEventArgs(FailuresAccessor accessor)
        {
            this.accessor = accessor;
        }

        public FailuresAccessor GetFailuresAccessor() => accessor;

        public void SetProcessingResult(FailureProcessingResult result) { }
    }
}
