// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.UI
{
    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            ClassName = className;
        }

        public string ClassName { get; }

        public string AvailabilityClassName { get; set; }
    }
}
