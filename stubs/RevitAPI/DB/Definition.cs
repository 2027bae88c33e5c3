// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A parameter's name, spec and group.</summary>
    public abstract class Definition
    {
        private readonly ForgeTypeId dataType;
        private ForgeTypeId groupTypeId;

        internal Definition(string name, ForgeTypeId dataType, ForgeTypeId groupTypeId)
        {
            Name = name;
            this.dataType = dataType ?? new ForgeTypeId();
            this.groupTypeId = groupTypeId ?? new ForgeTypeId();
        }

        public string Name { get; internal set; }

        public BuiltInParameterGroup ParameterGroup { get; internal set; } = BuiltInParameterGroup.INVALID;

        /// <summary>The element that stands for the parameter in a document it is bound to or added in.</summary>
        internal ElementId ParameterElementId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Set for a shared parameter's definition.</summary>
        internal Guid? SharedGuid { get; set; }

        internal virtual ElementId ElementIdOf => ParameterElementId;

        public ForgeTypeId GetDataType() => dataType;

        public ForgeTypeId GetGroupTypeId() => groupTypeId;

        internal void SetGroup(ForgeTypeId group) => groupTypeId = group;

        internal StorageType StorageType
        {
            get
            {
                if (dataType.Empty()) return StorageType.None;
                if (dataType.TypeId.StartsWith("category:")) return StorageType.ElementId;
                if (dataType == SpecTypeId.String.Text || dataType == SpecTypeId.String.MultilineText) return StorageType.String;
                if (dataType == SpecTypeId.Int.Integer || dataType == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
                return StorageType.Double;
            }
        }
    }
}
