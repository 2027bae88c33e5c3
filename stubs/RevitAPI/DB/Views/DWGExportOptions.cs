// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    public class DWGExportOptions
    {
        public bool MergedViews { get; set; }

        /// <summary>Named export setups live in Revit's own settings.</summary>
        public static DWGExportOptions GetPredefinedOptions(Document document, string setupName) =>
            throw new NotSupportedException("DWGExportOptions.GetPredefinedOptions");
    }
}
