// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Elements holding an entity of the schema.</summary>
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid schemaGuid;

        public ExtensibleStorageFilter(Guid schemaGuid) : base(false)
        {
            this.schemaGuid = schemaGuid;
        }

        internal override bool Test(Element element) => element.HasEntity(schemaGuid);
    }
}
