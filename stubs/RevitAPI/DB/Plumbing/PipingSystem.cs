// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystem : MEPSystem
    {
        private PipingSystem(Document document) : base(document)
        {
        }

        public ElementSet PipingNetwork => throw new NotSupportedException("PipingSystem.PipingNetwork");
    }
}
