// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FamilyTypeSet : IEnumerable<FamilyType>
    {
        private readonly List<FamilyType> types;

        internal FamilyTypeSet(IEnumerable<FamilyType> types)
        {
            this.types = new List<FamilyType>(types);
        }

        public IEnumerator<FamilyType> GetEnumerator() => types.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
