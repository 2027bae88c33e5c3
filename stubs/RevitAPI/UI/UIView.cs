// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>An open view window. Nothing is drawn, so zooming does nothing and its corners are unknown.</summary>
    public class UIView
    {
        private readonly Document _document;

        internal UIView(Document document, ElementId viewId)
        {
            _document = document;
            ViewId = viewId;
        }

        public ElementId ViewId { get; }

        public void Close() => UIDocument.CloseView(_document, this);

        public IList<XYZ> GetZoomCorners() => throw new NotSupportedException("UIView.GetZoomCorners");

        public void ZoomToFit()
        {
        }

        public void Zoom(double zoomFactor)
        {
        }

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
        }
    }
}
