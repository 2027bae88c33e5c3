// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>The definition of a built-in parameter, or of one added to a document or family.</summary>
    public class InternalDefinition : Definition
    {
        internal InternalDefinition(BuiltInParameter parameter) : base(parameter.ToString(), null, null)
        {
            BuiltInParameter = parameter;
        }

        internal InternalDefinition(string name, ForgeTypeId dataType, ForgeTypeId groupTypeId) : base(name, dataType, groupTypeId)
        {
        }

        public BuiltInParameter BuiltInParameter { get; } = BuiltInParameter.INVALID;

        public ElementId Id => ElementIdOf;

        internal override ElementId ElementIdOf => BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(BuiltInParameter) : ParameterElementId;

        public void SetGroupTypeId(ForgeTypeId groupTypeId) => SetGroup(groupTypeId);
    }
}
