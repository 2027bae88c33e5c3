// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A wire drawn in a view through its vertices; its ends join the connectors it was drawn to.</summary>
    public class Wire : MEPCurve
    {
        private readonly List<XYZ> vertices;

        private Wire(Document document, ElementId typeId, ElementId viewId, WiringType wiringType, IList<XYZ> vertexPoints)
            : base(document, typeId, ElementId.InvalidElementId, BuiltInCategory.OST_Wire, Domain.DomainElectrical)
        {
            OwnerViewId = viewId;
            WiringType = wiringType;
            vertices = new List<XYZ>(vertexPoints);
        }

        public static Wire Create(Document document, ElementId wireTypeId, ElementId viewId, WiringType wiringType,
            IList<XYZ> vertexPoints, Connector startConnectorTo, Connector endConnectorTo)
        {
            var w = new Wire(document, wireTypeId, viewId, wiringType, vertexPoints);
            var ends = w.ConnectorManager.Connectors.GetEnumerator();
            foreach (var to in new[] { startConnectorTo, endConnectorTo })
                if (ends.MoveNext() && to != null) ends.Current.ConnectTo(to);
            return w;
        }

        internal override XYZ EndPoint(int end) => vertices[end == 0 ? 0 : vertices.Count - 1];

        public WiringType WiringType { get; }

        public int NumberOfVertices => vertices.Count;

        public XYZ GetVertex(int index) => vertices[index];
    }
}
