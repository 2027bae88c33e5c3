// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A straight cable tray run; its size is its width and height parameters.</summary>
    public class CableTray : MEPCurve
    {
        private CableTray(Document document, ElementId typeId, ElementId levelId) : base(document, typeId, levelId, BuiltInCategory.OST_CableTray, Domain.DomainCableTrayConduit)
        {
        }

        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            new CableTray(document, cableTrayType, levelId) { Location = new LocationCurve { Curve = Line.CreateBound(startPoint, endPoint) } };

        public override double Diameter => throw new NotSupportedException("CableTray.Diameter (a rectangular run)");

        public override double Width => MepParameters.Double(this, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);

        public override double Height => MepParameters.Double(this, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);

        internal override ConnectorProfileType ConnectorShape => ConnectorProfileType.Rectangular;
    }
}
