// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> query;

        public FilteredWorksetCollector(Document document)
        {
            query = document.GetWorksetTable().Worksets;
        }

        public FilteredWorksetCollector OfKind(WorksetKind kind)
        {
            var before = query;
            query = before.Where(w => w.Kind == kind);
            return this;
        }

        public IList<Workset> ToWorksets() => query.ToList();

        public IEnumerator<Workset> GetEnumerator() => query.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
