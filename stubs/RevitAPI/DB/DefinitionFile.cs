// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A shared-parameter file as Application.OpenSharedParameterFile opened it; groups and definitions are kept in memory.</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups();
        }

        public string Filename { get; }

        public DefinitionGroups Groups { get; }

        public bool IsReadOnly => false;
    }
}
