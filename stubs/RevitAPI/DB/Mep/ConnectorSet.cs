// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> items = new List<Connector>();

        public ConnectorSet()
        {
        }

        internal ConnectorSet(IEnumerable<Connector> connectors)
        {
            items.AddRange(connectors);
        }

        public int Size => items.Count;

        public bool Insert(Connector item)
        {
            if (items.Contains(item)) return false;
            items.Add(item);
            return true;
        }

        public IEnumerator<Connector> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
