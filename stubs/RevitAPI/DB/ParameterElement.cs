// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The element a parameter added to a document stands as; the definition's Id is this element's id.</summary>
    public class ParameterElement : Element
    {
        private readonly InternalDefinition definition;

        internal ParameterElement(Document document, InternalDefinition definition) : base(document)
        {
            this.definition = definition;
            definition.ParameterElementId = Id;
            Name = definition.Name;
        }

        public InternalDefinition GetDefinition() => definition;
    }
}
