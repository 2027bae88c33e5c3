// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// A document as the user interface shows it: its selection, its active view and its open
    /// view windows, all kept per document, so every UIDocument of a document sees the same.
    /// Nothing is drawn, so showing and refreshing do nothing.
    /// </summary>
    public class UIDocument
    {
        private static readonly ConditionalWeakTable<Document, List<UIView>> OpenViews = new ConditionalWeakTable<Document, List<UIView>>();
        private static readonly ConditionalWeakTable<Document, Selection.Selection> Selections = new ConditionalWeakTable<Document, Selection.Selection>();
        private readonly List<UIView> _openViews;
        private UIApplication _application;

        public UIDocument(Document document)
        {
            Document = document;
            _openViews = OpenViews.GetOrCreateValue(document);
            Selection = Selections.GetOrCreateValue(document);
        }

        public Document Document { get; }

        public UIApplication Application
        {
            get => _application ??= new UIApplication(Document.Application);
            internal set => _application = value;
        }

        public Selection.Selection Selection { get; }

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
                _openViews.Add(new UIView(Document, active.Id));
            return _openViews.ToList();
        }

        /// <summary>Closing the active view's window makes the last other open window active.</summary>
        internal static void CloseView(Document document, UIView view)
        {
            var openViews = OpenViews.GetOrCreateValue(document);
            openViews.Remove(view);
            if (view.ViewId.Equals(document.ActiveView?.Id))
                document.ActiveView = openViews.Select(v => document.GetElement(v.ViewId) as View).LastOrDefault();
        }

        /// <summary>No one is there to place it: ends as a cancelled placement does.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol) =>
            throw UI.Selection.Selection.Cancelled("Place " + familySymbol.Name);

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
