// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The documents open in an application.</summary>
    public class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> documents = new List<Document>();

        public bool Insert(Document document)
        {
            if (documents.Contains(document)) return false;
            documents.Add(document);
            return true;
        }

        public void Erase(Document document) => documents.Remove(document);

        public IEnumerator<Document> GetEnumerator() => documents.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
