// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A workset of a workshared document (the stand-in's documents are not workshared, so none exist).</summary>
    public class Workset
    {
        internal Workset(WorksetId id, string name, WorksetKind kind)
        {
            Id = id;
            Name = name;
            Kind = kind;
        }

        public WorksetId Id { get; }

        public string Name { get; }

        public WorksetKind Kind { get; }

        public bool IsOpen => true;

        public bool IsEditable => true;

        public bool IsDefaultWorkset => false;

        public bool IsVisibleByDefault => true;

        public string Owner => "";
    }
}
