// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentSynchronizedWithCentralEventArgs : EventArgs
    {
        internal DocumentSynchronizedWithCentralEventArgs(Document document, RevitAPIEventStatus status)
        {
            Document = document;
            Status = status;
        }

        public Document Document { get; }

        public RevitAPIEventStatus Status { get; }
    }
}
