// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The connectors of one element.</summary>
    public class ConnectorManager
    {
        private readonly List<Connector> connectors = new List<Connector>();
        private int nextId;

        internal ConnectorManager(Element owner)
        {
            Owner = owner;
        }

        public Element Owner { get; }

        public ConnectorSet Connectors => new ConnectorSet(connectors);

        internal Connector Add(Domain domain, ConnectorType type, XYZ origin)
        {
            var c = new Connector(this, nextId++, domain, type, origin);
            connectors.Add(c);
            return c;
        }

        internal void Remove(Connector c) => connectors.Remove(c);

        internal void Restore(Connector c) => connectors.Add(c);
    }
}
