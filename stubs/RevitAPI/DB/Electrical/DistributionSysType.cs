// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A distribution system; its voltages are its voltage parameters.</summary>
    public class DistributionSysType : ElementType
    {
        internal DistributionSysType(Document document) : base(document)
        {
        }

        public ElectricalPhase ElectricalPhase { get => StoredValues.Get<ElectricalPhase>(this); set => StoredValues.Set(Document, this, value); }

        public ElectricalPhaseConfiguration ElectricalPhaseConfiguration { get => StoredValues.Get<ElectricalPhaseConfiguration>(this); set => StoredValues.Set(Document, this, value); }

        public int NumWires { get => StoredValues.Get<int>(this); set => StoredValues.Set(Document, this, value); }

        public VoltageType VoltageLineToLine
        {
            get => Voltage(BuiltInParameter.RBS_DISTRIBUTIONSYS_VLL_PARAM);
            set => get_Parameter(BuiltInParameter.RBS_DISTRIBUTIONSYS_VLL_PARAM).Set(value?.Id ?? ElementId.InvalidElementId);
        }

        public VoltageType VoltageLineToGround
        {
            get => Voltage(BuiltInParameter.RBS_DISTRIBUTIONSYS_VLG_PARAM);
            set => get_Parameter(BuiltInParameter.RBS_DISTRIBUTIONSYS_VLG_PARAM).Set(value?.Id ?? ElementId.InvalidElementId);
        }

        private VoltageType Voltage(BuiltInParameter b) => Document.GetElement(get_Parameter(b).AsElementId()) as VoltageType;

        /// <summary>True when another element's parameter refers to this system.</summary>
        public bool IsInUse => MepParameters.IsReferenced(this);
    }
}
