// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>What a family instance's connector takes from its family; the stand-in places no such connectors.</summary>
    public class MEPFamilyConnectorInfo : MEPConnectorInfo
    {
        private MEPFamilyConnectorInfo()
        {
        }

        public ParameterValue GetConnectorParameterValue(ElementId parameterId) =>
            throw new NotSupportedException("MEPFamilyConnectorInfo.GetConnectorParameterValue");

        public ElementId GetAssociateFamilyParameterId(ElementId parameterId) =>
            throw new NotSupportedException("MEPFamilyConnectorInfo.GetAssociateFamilyParameterId");
    }
}
