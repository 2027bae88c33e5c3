// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>A connector of a family. It is placed on a face of the family's geometry, which only Revit computes.</summary>
    public class ConnectorElement : Element
    {
        private ConnectorElement(Document document) : base(document)
        {
        }

        /// <summary>
        /// Each member below throws NotSupportedException naming that member, unlike Revit, where
        /// the Create methods add a connector element on the given face of a family document and
        /// the properties return that connector's values.
        /// </summary>
        private static NotSupportedException Geometry(string member) => new NotSupportedException("ConnectorElement." + member);

        public static ConnectorElement CreatePipeConnector(Document document, PipeSystemType pipeSystemType, Reference planarFace) => throw Geometry("CreatePipeConnector");

        public static ConnectorElement CreatePipeConnector(Document document, PipeSystemType pipeSystemType, Reference planarFace, Edge edge) => throw Geometry("CreatePipeConnector");

        public static ConnectorElement CreateDuctConnector(Document document, DuctSystemType ductSystemType, ConnectorProfileType profileType, Reference planarFace) =>
            throw Geometry("CreateDuctConnector");

        public static ConnectorElement CreateDuctConnector(Document document, DuctSystemType ductSystemType, ConnectorProfileType profileType, Reference planarFace, Edge edge) =>
            throw Geometry("CreateDuctConnector");

        public static ConnectorElement CreateElectricalConnector(Document document, ElectricalSystemType electricalSystemType, Reference planarFace) =>
            throw Geometry("CreateElectricalConnector");

        public static ConnectorElement CreateConduitConnector(Document document, Reference planarFace) => throw Geometry("CreateConduitConnector");

        public static ConnectorElement CreateCableTrayConnector(Document document, Reference planarFace) => throw Geometry("CreateCableTrayConnector");

        public Domain Domain => throw Geometry("Domain");

        public ConnectorProfileType Shape => throw Geometry("Shape");

        public double Radius => throw Geometry("Radius");

        public double Width => throw Geometry("Width");

        public double Height => throw Geometry("Height");

        public XYZ Origin => throw Geometry("Origin");

        public Transform CoordinateSystem => throw Geometry("CoordinateSystem");

        public bool IsPrimary => throw Geometry("IsPrimary");

        public MEPSystemClassification SystemClassification { get => throw Geometry("SystemClassification"); set => throw Geometry("SystemClassification"); }

        public bool IsSystemClassificationValid(MEPSystemClassification systemClassification) => throw Geometry("IsSystemClassificationValid");

        public void AssignAsPrimary() => throw Geometry("AssignAsPrimary");

        public void FlipDirection() => throw Geometry("FlipDirection");

        public ConnectorElement GetLinkedConnectorElement() => throw Geometry("GetLinkedConnectorElement");

        public void SetLinkedConnectorElement(ConnectorElement otherConnector) => throw Geometry("SetLinkedConnectorElement");
    }
}
