// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>One row of a demand factor table: a range and the factor applied within it.</summary>
    public class ElectricalDemandFactorValue
    {
        public ElectricalDemandFactorValue(double minRange, double maxRange, double factor)
        {
            MinRange = minRange;
            MaxRange = maxRange;
            Factor = factor;
        }

        public double MinRange { get; }

        public double MaxRange { get; private set; }

        public double Factor { get; }

        /// <summary>Makes this the open-ended top band.</summary>
        public void SetMaxRangeToUnlimited() => MaxRange = double.PositiveInfinity;
    }
}
