// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A straight conduit run; its trade size is its nominal diameter parameter.</summary>
    public class Conduit : MEPCurve
    {
        private Conduit(Document document, ElementId typeId, ElementId levelId) : base(document, typeId, levelId, BuiltInCategory.OST_Conduit, Domain.DomainCableTrayConduit)
        {
        }

        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            new Conduit(document, conduitType, levelId) { Location = new LocationCurve { Curve = Line.CreateBound(startPoint, endPoint) } };

        public override double Diameter => MepParameters.Double(this, BuiltInParameter.RBS_CONDUIT_NOMINAL_DIAM_PARAM);

        public override double Width => throw new NotSupportedException("Conduit.Width (a round run)");

        public override double Height => throw new NotSupportedException("Conduit.Height (a round run)");

        internal override ConnectorProfileType ConnectorShape => ConnectorProfileType.Round;
    }
}
