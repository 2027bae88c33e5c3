// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    /// <summary>The MEP side of a family instance: its connectors and the circuits it sits on or feeds.</summary>
    public class MEPModel
    {
        private readonly FamilyInstance owner;

        /// <summary>A fitting's MEP side is a <see cref="MechanicalFitting"/>.</summary>
        internal static MEPModel For(FamilyInstance owner)
        {
            var c = owner.Category?.BuiltInCategory;
            return c == BuiltInCategory.OST_PipeFitting || c == BuiltInCategory.OST_DuctFitting || c == BuiltInCategory.OST_ConduitFitting
                   || c == BuiltInCategory.OST_CableTrayFitting ? new MechanicalFitting(owner) : new MEPModel(owner);
        }

        internal MEPModel(FamilyInstance owner)
        {
            this.owner = owner;
            ConnectorManager = new ConnectorManager(owner);
        }

        public ConnectorManager ConnectorManager { get; }

        /// <summary>The circuits the element is a member of.</summary>
        public ISet<ElectricalSystem> GetElectricalSystems() =>
            new HashSet<ElectricalSystem>(Circuits().Where(s => s.Members.Contains(owner)));

        /// <summary>The circuits the element feeds as their panel.</summary>
        public ISet<ElectricalSystem> GetAssignedElectricalSystems() =>
            new HashSet<ElectricalSystem>(Circuits().Where(s => s.BaseEquipment == owner));

        private IEnumerable<ElectricalSystem> Circuits() => owner.Document.Elements.OfType<ElectricalSystem>();
    }
}
