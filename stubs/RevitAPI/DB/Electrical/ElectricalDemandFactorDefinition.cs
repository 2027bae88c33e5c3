// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A demand factor: its rule, table rows and additional load are stored as set.</summary>
    public class ElectricalDemandFactorDefinition : ElementType
    {
        private ElectricalDemandFactorDefinition(Document document) : base(document)
        {
        }

        public static ElectricalDemandFactorDefinition Create(Document document, string name) =>
            new ElectricalDemandFactorDefinition(document) { Name = name };

        public ElectricalDemandFactorRule RuleType { get => StoredValues.Get<ElectricalDemandFactorRule>(this); set => StoredValues.Set(Document, this, value); }

        public bool IncludeAdditionalLoad { get => StoredValues.Get<bool>(this); set => StoredValues.Set(Document, this, value); }

        public double AdditionalLoad { get => StoredValues.Get<double>(this); set => StoredValues.Set(Document, this, value); }

        public IList<ElectricalDemandFactorValue> GetValues() => new List<ElectricalDemandFactorValue>(StoredValues.Get<IList<ElectricalDemandFactorValue>>(this, "Values"));

        public void SetValues(IList<ElectricalDemandFactorValue> values) =>
            StoredValues.Set(Document, this, new List<ElectricalDemandFactorValue>(values), "Values");
    }
}
