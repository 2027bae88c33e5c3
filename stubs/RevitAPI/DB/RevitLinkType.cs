// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A linked model's type. Linking reads model files, which needs Revit, so none can be made here.</summary>
    public class RevitLinkType : ElementType
    {
        internal RevitLinkType(Document document) : base(document)
        {
        }

        public AttachmentType AttachmentType { get; internal set; }

        public bool IsNestedLink => false;

        internal Document LinkDocument { get; set; }

        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options) =>
            throw new NotSupportedException("RevitLinkType.Create");

        public static bool IsLoaded(Document document, ElementId typeId) => (document.GetElement(typeId) as RevitLinkType)?.LinkDocument != null;

        public LinkLoadResult LoadFrom(ModelPath path, object worksetConfiguration) => throw new NotSupportedException("RevitLinkType.LoadFrom");

        public LinkLoadResult Reload() => throw new NotSupportedException("RevitLinkType.Reload");

        public void Unload(object saveCoordinatesCallback) => throw new NotSupportedException("RevitLinkType.Unload");
    }
}
