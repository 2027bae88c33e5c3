/*
 * An iterator step whose Execute leaves the document untouched and whose SaveIfNotModified always
 * returns true.
 */
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.ProjectIterator
{
    public class DoNothing_UpgradeVersion : IProjectIteratorExecutable
    {
        public bool SaveIfNotModified()
        {
            return true;
        }

        public void Execute(Document doc)
        {
        }
    }
}
