// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A dimension between references; what it measures comes from their geometry, which is Revit's to find.</summary>
    public class Dimension : Element
    {
        private protected Dimension(Document document) : base(document)
        {
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Dimensions);
        }

        internal Dimension(Document document, View view, Line line, ReferenceArray references) : this(document)
        {
            Curve = line;
            References = references;
            OwnerViewId = view.Id;
        }

        public Curve Curve { get; }
        public ReferenceArray References { get; }
        public int NumberOfSegments => References.Size - 1;
        public DimensionSegmentArray Segments => throw new NotSupportedException("Dimension.Segments");
        public DimensionShape DimensionShape { get; internal set; }
        public bool IsLocked { get; set; }
        public bool AreSegmentsEqual { get; set; }
        public FamilyParameter FamilyLabel { get; set; }
        public double? Value => throw new NotSupportedException("Dimension.Value");
        public string ValueString => throw new NotSupportedException("Dimension.ValueString");
    }
}
