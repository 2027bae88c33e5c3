// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document, RevitAPIEventStatus status)
        {
            Document = document;
            Status = status;
        }

        public Document Document { get; }

        public RevitAPIEventStatus Status { get; }
    }
}
