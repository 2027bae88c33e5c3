// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A room, area or space: its number (a parameter) and point are stored; its boundary and area are Revit's geometry work.</summary>
    public abstract class SpatialElement : Element
    {
        protected SpatialElement(Document document) : base(document)
        {
        }

        /// <summary>The value of its Number parameter.</summary>
        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString() ?? "";
            set => get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(value ?? "");
        }

        public double Area => throw new NotSupportedException("SpatialElement.Area");

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            throw new NotSupportedException("SpatialElement.GetBoundarySegments");
    }
}
