// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The failures of a transaction being ended.</summary>
    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages;

        internal FailuresAccessor(IEnumerable<FailureMessageAccessor> messages)
        {
            this.messages = messages.ToList();
        }

        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();

        public void DeleteWarning(FailureMessageAccessor failure) => messages.Remove(failure);

        public void ResolveFailure(FailureMessageAccessor failure) => messages.Remove(failure);
    }
}
