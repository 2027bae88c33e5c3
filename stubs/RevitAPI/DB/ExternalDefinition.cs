// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A shared parameter as its shared-parameter file holds it.</summary>
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(ExternalDefinitionCreationOptions options, DefinitionGroup group)
            : base(options.Name, options.Type, null)
        {
            SharedGuid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            OwnerGroup = group;
            Description = options.Description ?? "";
            Visible = options.Visible;
            UserModifiable = options.UserModifiable;
            HideWhenNoValue = options.HideWhenNoValue;
        }

        public Guid GUID => SharedGuid.Value;

        public DefinitionGroup OwnerGroup { get; }

        public string Description { get; }

        public bool Visible { get; }

        public bool UserModifiable { get; }

        public bool HideWhenNoValue { get; }
    }
}
