// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentCreatingEventArgs : EventArgs
    {
        internal DocumentCreatingEventArgs(DocumentType documentType)
        {
            DocumentType = documentType;
        }

        public DocumentType DocumentType { get; }
    }
}
