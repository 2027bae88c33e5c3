// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class WorksetTable
    {
        private readonly List<Workset> worksets = new List<Workset>();
        private WorksetId active = WorksetId.InvalidWorksetId;

        internal IEnumerable<Workset> Worksets => worksets;

        public Workset GetWorkset(WorksetId id) => worksets.FirstOrDefault(w => w.Id == id);

        public WorksetId GetActiveWorksetId() => active;

        public void SetActiveWorksetId(WorksetId id)
        {
            if (GetWorkset(id) == null) throw new Exceptions.ArgumentException("No such workset.");
            active = id;
        }
    }
}
