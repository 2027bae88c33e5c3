// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Where an element's external file is (the stand-in's documents have none).</summary>
    public class ExternalFileReference
    {
        private ExternalFileReference()
        {
        }

        public PathType PathType { get; }

        public ModelPath GetPath() => null;

        public ModelPath GetAbsolutePath() => null;

        public LinkedFileStatus GetLinkedFileStatus() => default;
    }
}
