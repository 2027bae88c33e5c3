// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class SharedParameterElement : ParameterElement
    {
        internal SharedParameterElement(Document document, InternalDefinition definition) : base(document, definition)
        {
        }

        public Guid GuidValue => GetDefinition().SharedGuid.Value;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);

        /// <summary>The document's element for a shared definition, made the first time the definition is used there.</summary>
        internal static SharedParameterElement For(Document document, Definition definition)
        {
            var guid = definition.SharedGuid.Value;
            return Lookup(document, guid) ?? new SharedParameterElement(document,
                new InternalDefinition(definition.Name, definition.GetDataType(), definition.GetGroupTypeId()) { SharedGuid = guid });
        }
    }
}
