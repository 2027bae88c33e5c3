/*
 * Leaves the document unchanged; its only effect is answering true to SaveIfNotModified.
 */
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.ProjectIterator
{
    public class DoNothing_UpgradeVersion : IProjectIteratorExecutable
    {
        public bool SaveIfNotModified() => true;
        public void Execute(Document doc) { }
    }
}
