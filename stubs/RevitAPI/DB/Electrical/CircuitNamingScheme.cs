// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A circuit naming scheme: the parts its names are combined from.</summary>
    public class CircuitNamingScheme : Element
    {
        private IList<TableCellCombinedParameterData> parts = new List<TableCellCombinedParameterData>();

        private CircuitNamingScheme(Document document) : base(document)
        {
        }

        public static CircuitNamingScheme Create(Document document, string name, IList<TableCellCombinedParameterData> dataArray)
        {
            var s = new CircuitNamingScheme(document) { Name = name };
            s.SetCombinedParameters(dataArray);
            return s;
        }

        /// <summary>Which parameters may name a circuit is Revit's rule.</summary>
        public static bool IsValidCombinedParameters(Document document, IList<TableCellCombinedParameterData> dataArray) =>
            throw new NotSupportedException("CircuitNamingScheme.IsValidCombinedParameters");

        public IList<TableCellCombinedParameterData> GetCombinedParameters() => new List<TableCellCombinedParameterData>(parts);

        public void SetCombinedParameters(IList<TableCellCombinedParameterData> dataArray)
        {
            Document.CheckModifiable("CircuitNamingScheme.SetCombinedParameters");
            var old = parts;
            Document.Record(() => parts = old);
            parts = new List<TableCellCombinedParameterData>(dataArray);
        }
    }
}
