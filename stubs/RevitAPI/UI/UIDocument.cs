// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// A document as the user interface shows it: its selection, its active view (the document's)
    /// and its open view windows. Nothing is drawn, so showing and refreshing do nothing.
    /// </summary>
    public class UIDocument
    {
        private readonly List<UIView> _openViews = new List<UIView>();
        private UIApplication _application;

        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        public UIApplication Application
        {
            get => _application ??= new UIApplication(Document.Application) { ActiveUIDocument = this };
            internal set => _application = value;
        }

        public Selection.Selection Selection { get; } = new Selection.Selection();

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                Document.ActiveView = value;
                GetOpenUIViews();
            }
        }

        /// <summary>The windows opened here, the active view's always among them.</summary>
        public IList<UIView> GetOpenUIViews()
        {
            var active = Document.ActiveView;
            if (active != null && !_openViews.Any(v => v.ViewId.Equals(active.Id)))
                _openViews.Add(new UIView(this, active.Id));
            return _openViews.ToList();
        }

        /// <summary>Closing the active view's window makes the last other open window active.</summary>
        internal void CloseView(UIView view)
        {
            _openViews.Remove(view);
            if (view.ViewId.Equals(Document.ActiveView?.Id))
                Document.ActiveView = _openViews.Select(v => Document.GetElement(v.ViewId) as View).LastOrDefault();
        }

        public void RefreshActiveView()
        {
        }

        public void ShowElements(ElementId elementId)
        {
        }

        public void ShowElements(ICollection<ElementId> elementIds)
        {
        }
    }
}
