using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.ProjectIterator
{
    /// <summary>One job the project iterator runs on each document (family or project) it opens.</summary>
    public interface IProjectIteratorExecutable
    {
        /// <summary>True when the iterator must save the document even though Execute changed nothing.</summary>
        bool SaveIfNotModified();

        void Execute(Document doc);
    }
}
