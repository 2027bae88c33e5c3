// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A placed linked model.</summary>
    public class RevitLinkInstance : Instance
    {
        internal RevitLinkInstance(Document document) : base(document)
        {
        }

        public Document GetLinkDocument() => (Document.GetElement(GetTypeId()) as RevitLinkType)?.LinkDocument;

        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId, ImportPlacement placement) =>
            throw new NotSupportedException("RevitLinkInstance.Create");
    }
}
