// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpeningEventArgs : EventArgs
    {
        internal DocumentOpeningEventArgs(DocumentType documentType)
        {
            DocumentType = documentType;
        }

        public DocumentType DocumentType { get; }
    }
}
