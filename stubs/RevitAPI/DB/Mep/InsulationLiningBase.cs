// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Insulation or lining on a run: its host and thickness.</summary>
    public abstract class InsulationLiningBase : Element
    {
        internal InsulationLiningBase(Document document, ElementId hostElementId, double thickness) : base(document)
        {
            HostElementId = hostElementId;
            Thickness = thickness;
        }

        internal ElementId HostElementId { get; }

        public double Thickness { get; }

        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostElementId) =>
            document.Elements.OfType<InsulationLiningBase>().Where(i => i.HostElementId == hostElementId).Select(i => i.Id).ToList();
    }
}
