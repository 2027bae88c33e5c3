// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>One trade size of a conduit standard.</summary>
    public class ConduitSize
    {
        public ConduitSize(double nominalDiameter, double innerDiameter, double outerDiameter, double bendRadius, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter;
            InnerDiameter = innerDiameter;
            OuterDiameter = outerDiameter;
            BendRadius = bendRadius;
            UsedInSizeLists = usedInSizeLists;
            UsedInSizing = usedInSizing;
        }

        public double NominalDiameter { get; }

        public double InnerDiameter { get; }

        public double OuterDiameter { get; }

        public double BendRadius { get; }

        public bool UsedInSizeLists { get; }

        public bool UsedInSizing { get; }
    }
}
