// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A parameter of a family document; each family type holds its own value.</summary>
    public class FamilyParameter
    {
        private readonly Document document;

        internal FamilyParameter(Document document, Definition definition, bool isInstance)
        {
            this.document = document;
            Definition = definition;
            IsInstance = isInstance;
        }

        public Definition Definition { get; }

        public ElementId Id => Definition.ElementIdOf;

        public bool IsInstance { get; internal set; }

        public bool IsShared => Definition.SharedGuid.HasValue;

        public Guid GUID => Definition.SharedGuid ?? throw new Exceptions.InvalidOperationException("The parameter is not a shared parameter.");

        public StorageType StorageType => Definition.StorageType;

        public bool IsReadOnly => false;

        public bool IsReporting => false;

        public bool UserModifiable => true;

        public bool CanAssignFormula => true;

        public string Formula { get; internal set; }

        public bool IsDeterminedByFormula => !string.IsNullOrEmpty(Formula);

        /// <summary>The element parameters this family parameter drives.</summary>
        public ParameterSet AssociatedParameters => new ParameterSet(Associated);

        internal List<Parameter> Associated { get; } = new List<Parameter>();

        public ForgeTypeId GetUnitTypeId() => document.GetUnits().GetFormatOptions(Definition.GetDataType()).GetUnitTypeId();
    }
}
