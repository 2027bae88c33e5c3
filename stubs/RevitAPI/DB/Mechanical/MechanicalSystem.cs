// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystem : MEPSystem
    {
        private MechanicalSystem(Document document) : base(document)
        {
        }

        public ElementSet DuctNetwork => throw new NotSupportedException("MechanicalSystem.DuctNetwork");
    }
}
