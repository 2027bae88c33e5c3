// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class DefinitionGroup
    {
        internal DefinitionGroup(string name)
        {
            Name = name;
            Definitions = new Definitions(this);
        }

        public string Name { get; }

        public Definitions Definitions { get; }
    }
}
