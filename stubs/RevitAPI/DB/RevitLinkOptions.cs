// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class RevitLinkOptions
    {
        public RevitLinkOptions(bool relative)
        {
        }
    }
}
