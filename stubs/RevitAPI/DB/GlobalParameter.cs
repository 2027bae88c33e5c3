// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A document-wide named value that element parameters can follow.</summary>
    public class GlobalParameter : Element
    {
        private readonly InternalDefinition definition;
        private ParameterValue value;
        private string formula = "";

        private GlobalParameter(Document document, string name, ForgeTypeId specTypeId) : base(document)
        {
            definition = new InternalDefinition(name, specTypeId, null) { ParameterElementId = Id };
            base.Name = name;
        }

        public static GlobalParameter Create(Document document, string name, ForgeTypeId specTypeId)
        {
            if (!GlobalParametersManager.IsUniqueName(document, name)) throw new Exceptions.ArgumentException("A global parameter named '" + name + "' already exists.");
            return new GlobalParameter(document, name, specTypeId);
        }

        public override string Name
        {
            get => base.Name;
            set
            {
                base.Name = value;
                definition.Name = value;
            }
        }

        public InternalDefinition GetDefinition() => definition;

        public bool IsReporting { get; set; }

        public bool HasValidTypeForReporting() => definition.StorageType == StorageType.Double;

        /// <summary>A value nobody has set reads as the zero of the parameter's storage type.</summary>
        public ParameterValue GetValue() => value ?? (definition.StorageType switch
        {
            StorageType.Integer => new IntegerParameterValue(0),
            StorageType.String => new StringParameterValue(""),
            StorageType.ElementId => new ElementIdParameterValue(ElementId.InvalidElementId),
            _ => new DoubleParameterValue(0)
        });

        public void SetValue(ParameterValue newValue)
        {
            Document.CheckModifiable("GlobalParameter.SetValue");
            var old = value;
            Document.Record(() => value = old, this);
            value = newValue;
        }

        public string GetFormula() => formula;

        /// <summary>Stores the formula; working out its value is Revit's work.</summary>
        public void SetFormula(string expression)
        {
            Document.CheckModifiable("GlobalParameter.SetFormula");
            var old = formula;
            Document.Record(() => formula = old, this);
            formula = expression ?? "";
        }

        public bool IsValidFormula(string expression) => throw new System.NotSupportedException("GlobalParameter.IsValidFormula");

        public ISet<ElementId> GetAffectedElements() =>
            new HashSet<ElementId>(Document.Elements.Where(e => e.AllParameters.Any(p => p.GetAssociatedGlobalParameter() == Id)).Select(e => e.Id));

        /// <summary>The stand-in's dimensions carry no labels.</summary>
        public ISet<ElementId> GetLabeledDimensions() => new HashSet<ElementId>();
    }
}
