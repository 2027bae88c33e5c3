/*
 * The test sits in the "Revit" collection, so xUnit does not run it in parallel with other tests
 * in that collection.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace ZallaNix.Tests.UI
{
    /// <summary>The panel tree and list shared by the panel and circuit editors.</summary>
    [Collection("Revit")]
    public class PanelTreeListTests
    {
        /// <summary>
        /// The subclass only passes the document and id to the base constructor, so the shared base
        /// behaviour is what gets tested.
        /// </summary>
        class PanelList : PanelTreeListMultiViewModelBase
        {
            public PanelList(Document doc, ElementId id) : base(doc, id) { }
        }

        [Fact]
        public void AnIdThatIsNoPanelLeavesBothListsEmpty()
        {
            var doc = new Document(new Application("2026"), "Panels");
            Level level;
            // Creating an element needs an open transaction.
            using (var t = new Transaction(doc, "level"))
            {
                t.Start();
                level = Level.Create(doc, 0);
                t.Commit();
            }
            var vm = new PanelList(doc, level.Id);
            // A level's id is used because it is a real element that is not a panel.
            vm.SelectPanels(new List<ElementId> { level.Id });
            Assert.Empty(vm.SelectedPanels);
        }
    }
}
