// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A reference to a whole element; references to an element's faces and edges need Revit's geometry engine.</summary>
    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = element.Id;
        }

        public ElementId ElementId { get; }

        /// <summary>The element inside a linked model; a reference into the host model names none.</summary>
        public ElementId LinkedElementId => ElementId.InvalidElementId;

        public Reference CreateLinkReference(RevitLinkInstance revitLinkInstance) => throw new NotSupportedException("Reference.CreateLinkReference");

        public Reference CreateReferenceInLink() => throw new NotSupportedException("Reference.CreateReferenceInLink");

        public string ConvertToStableRepresentation(Document document) =>
            throw new NotSupportedException("Reference.ConvertToStableRepresentation");

        public static Reference ParseFromStableRepresentation(Document document, string representation) =>
            throw new NotSupportedException("Reference.ParseFromStableRepresentation");
    }
}
