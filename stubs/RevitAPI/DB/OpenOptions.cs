// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class OpenOptions
    {
        public bool Audit { get; set; }

        public DetachFromCentralOption DetachFromCentralOption { get; set; }
    }
}
