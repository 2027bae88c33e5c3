// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>
    /// The document's selected ids. No one is there to pick, so every pick ends the way a
    /// cancelled pick does.
    /// </summary>
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);

        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = new List<ElementId>(elementIds);

        public Reference PickObject(ObjectType objectType, string statusPrompt) => throw Cancelled(statusPrompt);

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => throw Cancelled(statusPrompt);

        public XYZ PickPoint(string statusPrompt) => throw Cancelled(statusPrompt);

        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => throw Cancelled(statusPrompt);

        internal static OperationCanceledException Cancelled(string statusPrompt) =>
            new OperationCanceledException("No one picked: " + statusPrompt);
    }
}
