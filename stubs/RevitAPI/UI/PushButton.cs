// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.UI
{
    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data)
            : base(data)
        {
            ClassName = data.ClassName;
        }

        public string ClassName { get; }
    }
}
