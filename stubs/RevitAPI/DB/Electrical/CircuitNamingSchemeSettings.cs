// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>The project's choice of circuit naming scheme.</summary>
    public class CircuitNamingSchemeSettings
    {
        private static readonly ConditionalWeakTable<Document, CircuitNamingSchemeSettings> all = new ConditionalWeakTable<Document, CircuitNamingSchemeSettings>();

        private readonly Document document;

        private CircuitNamingSchemeSettings(Document document)
        {
            this.document = document;
        }

        public static CircuitNamingSchemeSettings GetCircuitNamingSchemeSettings(Document document) =>
            all.GetValue(document, d => new CircuitNamingSchemeSettings(d));

        public static bool IsValidCircuitNamingSchemeId(Document document, ElementId schemeId) => document.GetElement(schemeId) is CircuitNamingScheme;

        public ElementId CircuitNamingSchemeId { get => StoredValues.Get<ElementId>(this); set => StoredValues.Set(document, this, value); }
    }
}
