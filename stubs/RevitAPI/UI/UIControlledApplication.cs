// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI
{
    /// <summary>What the host hands an add-in at startup and shutdown.</summary>
    public class UIControlledApplication
    {
        public UIControlledApplication(ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication;
        }

        public ControlledApplication ControlledApplication { get; }
    }
}
