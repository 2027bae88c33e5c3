// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A voltage definition; its values are its voltage parameters.</summary>
    public class VoltageType : ElementType
    {
        internal VoltageType(Document document) : base(document)
        {
        }

        public double ActualValue => MepParameters.Double(this, BuiltInParameter.RBS_VOLTAGETYPE_VOLTAGE_PARAM);

        public double MinValue => MepParameters.Double(this, BuiltInParameter.RBS_VOLTAGETYPE_MINVOLTAGE_PARAM);

        public double MaxValue => MepParameters.Double(this, BuiltInParameter.RBS_VOLTAGETYPE_MAXVOLTAGE_PARAM);

        public void SetVoltageValue(double actualValue, double minValue, double maxValue)
        {
            MepParameters.Set(this, BuiltInParameter.RBS_VOLTAGETYPE_VOLTAGE_PARAM, actualValue);
            MepParameters.Set(this, BuiltInParameter.RBS_VOLTAGETYPE_MINVOLTAGE_PARAM, minValue);
            MepParameters.Set(this, BuiltInParameter.RBS_VOLTAGETYPE_MAXVOLTAGE_PARAM, maxValue);
        }

        /// <summary>True when another element's parameter refers to this voltage.</summary>
        public bool IsInUse => MepParameters.IsReferenced(this);
    }
}
