// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A system holds its member elements; a member joined through a connector is linked to a connector of the system.</summary>
    public class MEPSystem : Element
    {
        private readonly List<Element> members = new List<Element>();
        private FamilyInstance baseEquipment;

        internal MEPSystem(Document document) : base(document)
        {
            ConnectorManager = new ConnectorManager(this);
        }

        public ConnectorManager ConnectorManager { get; }

        public FamilyInstance BaseEquipment => baseEquipment != null && baseEquipment.IsValidObject ? baseEquipment : null;

        internal void SetBaseEquipment(FamilyInstance equipment)
        {
            var old = baseEquipment;
            Document.Record(() => baseEquipment = old);
            baseEquipment = equipment;
        }

        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (var e in members) if (e.IsValidObject) set.Insert(e);
                return set;
            }
        }

        internal IEnumerable<Element> Members => members.FindAll(e => e.IsValidObject);

        public void Add(ConnectorSet connectors)
        {
            Document.CheckModifiable("MEPSystem.Add");
            foreach (Connector c in connectors) Join(c.Owner, c);
        }

        public void Remove(ConnectorSet connectors)
        {
            Document.CheckModifiable("MEPSystem.Remove");
            foreach (Connector c in connectors) Leave(c.Owner, c);
        }

        /// <summary>Makes <paramref name="e"/> a member, joined through <paramref name="c"/> when it has one.</summary>
        internal void Join(Element e, Connector c)
        {
            if (!members.Contains(e))
            {
                members.Add(e);
                Document.Record(() => members.Remove(e));
            }
            if (c == null || c.MEPSystem == this) return;
            var mine = ConnectorManager.Add(c.Domain, ConnectorType.End, null);
            Document.Record(() => ConnectorManager.Remove(mine));
            Connector.Link(mine, c);
        }

        /// <summary>Unlinks <paramref name="c"/> (or every connector of <paramref name="e"/>) and drops the member once nothing of it is linked.</summary>
        internal void Leave(Element e, Connector c)
        {
            foreach (Connector mine in ConnectorManager.Connectors)
                foreach (Connector r in mine.AllRefs)
                    if (r == c || (c == null && r.Owner == e))
                    {
                        Connector.Unlink(mine, r);
                        ConnectorManager.Remove(mine);
                        Document.Record(() => ConnectorManager.Restore(mine));
                    }
            foreach (Connector mine in ConnectorManager.Connectors)
                foreach (Connector r in mine.AllRefs)
                    if (r.Owner == e) return;
            if (members.Remove(e)) Document.Record(() => members.Add(e));
        }
    }
}
