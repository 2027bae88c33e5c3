// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FamilyParameterSet : IEnumerable<FamilyParameter>
    {
        private readonly List<FamilyParameter> parameters;

        internal FamilyParameterSet(IEnumerable<FamilyParameter> parameters)
        {
            this.parameters = new List<FamilyParameter>(parameters);
        }

        public IEnumerator<FamilyParameter> GetEnumerator() => parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
