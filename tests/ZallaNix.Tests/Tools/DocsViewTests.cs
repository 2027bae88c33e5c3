/*
 * Tests the tools that read views and the view window: get_active_view, list_open_views,
 * list_views, describe_view, list_view_filters, create_view_template, get_selection, and
 * revit_ui's activate_view, zoom, close_views and set_selection ops. Tests open views by assigning
 * ActiveUIDocument.ActiveView. The window tests expect each assigned view to stay open, in
 * assignment order, with the last one active. Setup goes through Fill, and each test checks both
 * the JSON answer and the UI state afterwards.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.DocsKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Reading views and the view window: get_active_view, list_open_views, list_views, describe_view, list_view_filters, create_view_template, revit_ui, get_selection.</summary>
    [Collection("Revit")]
    public class DocsViewTests
    {
        [Fact]
        public async Task GetActiveViewDescribesTheViewOnScreen()
        {
            using var revit = new RevitSession();
            // DocsKit.Plan names the level "Level " plus the elevation, so an elevation of 12
            // gives "Level 12", as asserted below.
            var plan = revit.Fill(doc => Plan(doc, "Power Plan", 12));
            revit.UIApplication.ActiveUIDocument.ActiveView = plan;

            var view = await Ok("get_active_view");
            Assert.Equal((plan.Id.Value, "Power Plan", "FloorPlan", true), ((long)view["id"], (string)view["name"], (string)view["viewType"], (bool)view["isActive"]));
            Assert.Equal("Level 12", (string)view["levelName"]);
        }

        [Fact]
        public async Task ListOpenViewsListsTheWindowsAndTheActiveOne()
        {
            using var revit = new RevitSession();
            // B is activated last, so the answer lists A then B with only B active. A second
            // elevation of 10 gives B its own level.
            var (a, b) = revit.Fill(doc => (Plan(doc, "A"), Plan(doc, "B", 10)));
            var ui = revit.UIApplication.ActiveUIDocument;
            ui.ActiveView = a;
            ui.ActiveView = b;

            var tower = (await Ok("list_open_views"))["documents"].Single();
            Assert.Equal(new[] { ("A", false), ("B", true) }, tower["views"].Select(v => ((string)v["name"], (bool)v["isActive"])));
            Assert.True((bool)tower["isActiveDocument"]);
        }

        [Fact]
        public async Task ListViewsFiltersByTypeTemplateAndPlacement()
        {
            using var revit = new RevitSession();
            // Four views are listed by default: the placed plan, a second plan, the drafting view
            // "Riser" and the sheet. The template made from the second plan is left out unless
            // includeTemplates is set.
            revit.Fill(doc =>
            {
                var placed = Plan(doc, "Level 1 Power");
                Plan(doc, "Level 2 Power", 10).CreateViewTemplate().Name = "Power Template";
                ViewDrafting.Create(doc, new ViewFamilyType(doc, ViewFamily.Drafting).Id).Name = "Riser";
                var sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
                sheet.SheetNumber = "E-101";
                sheet.Name = "Power Plans";
                Viewport.Create(doc, sheet.Id, placed.Id, XYZ.Zero);
                return sheet;
            });

            var all = await Ok("list_views");
            // The expected order is alphabetical by name, not creation order, since the sheet was
            // created after "Riser" but comes before it.
            Assert.Equal(new[] { "Level 1 Power", "Level 2 Power", "Power Plans", "Riser" }, all["views"].Select(v => (string)v["name"]));
            Assert.Equal("E-101", (string)all["views"][0]["onSheets"].Single());

            // The lowercase "floorplan" is expected to match FloorPlan views. onSheet false drops
            // the plan placed on E-101, leaving only "Level 2 Power".
            var plans = await Ok("list_views", """{"viewType":"floorplan","onSheet":false}""");
            Assert.Equal("Level 2 Power", (string)plans["views"].Single()["name"]);
            Assert.Contains("Power Template", (await Ok("list_views", """{"includeTemplates":true}"""))["views"].Select(v => (string)v["name"]));
        }

        [Fact]
        public async Task DescribeViewReportsTemplateHiddenCategoriesAndFilters()
        {
            using var revit = new RevitSession();
            var plan = revit.Fill(doc =>
            {
                // The plan gets a named template, a hidden Generic Models category and a selection
                // filter turned invisible. describe_view is asked for graphics so that all three
                // are reported.
                var p = Plan(doc, "Lighting");
                var template = p.CreateViewTemplate();
                template.Name = "E-Lighting";
                p.ViewTemplateId = template.Id;
                p.SetCategoryHidden(new ElementId(BuiltInCategory.OST_GenericModel), true);
                var filter = SelectionFilterElement.Create(doc, "Emergency");
                p.AddFilter(filter.Id);
                p.SetFilterVisibility(filter.Id, false);
                return p;
            });

            var view = (await Ok("describe_view", new JObject { ["viewIds"] = new JArray(plan.Id.Value), ["includeGraphics"] = true }.ToString()))["views"].Single();
            Assert.Equal("E-Lighting", (string)view["viewTemplate"]["name"]);
            Assert.Equal("OST_GenericModel", (string)view["hiddenCategories"].Single());
            var filter = view["filters"].Single();
            Assert.Equal(("Emergency", false), ((string)filter["name"], (bool)filter["visible"]));
        }

        [Fact]
        public async Task CreateViewTemplateCopiesTheViewAndCanAssignIt()
        {
            using var revit = new RevitSession();
            // Scale 48 is set on the plan so the template can be shown to copy it. assign true
            // makes the template the plan's ViewTemplateId.
            var plan = revit.Fill(doc => { var p = Plan(doc, "Power"); p.Scale = 48; return p; });

            var made = await Ok("create_view_template", new JObject { ["viewId"] = plan.Id.Value, ["name"] = "E-Power", ["assign"] = true }.ToString());
            var template = (View)revit.Document.GetElement(Id(made["templateId"]));
            Assert.True(template.IsTemplate);
            Assert.Equal(("E-Power", 48), (template.Name, template.Scale));
            Assert.Equal(template.Id, plan.ViewTemplateId);
        }

        [Fact]
        public async Task ListViewFiltersShowsWhereEachFilterIsUsed()
        {
            using var revit = new RevitSession();
            var plan = revit.Fill(doc =>
            {
                var p = Plan(doc, "Fire Alarm");
                // "Existing" is added to the plan and "Unused" to no view. The answer still lists
                // both, and "Unused" has an empty usedIn.
                var filter = SelectionFilterElement.Create(doc, "Existing");
                filter.SetElementIds(new[] { p.GenLevel.Id });
                SelectionFilterElement.Create(doc, "Unused");
                p.AddFilter(filter.Id);
                return p;
            });

            var filters = (await Ok("list_view_filters"))["filters"];
            Assert.Equal(new[] { "Existing", "Unused" }, filters.Select(f => (string)f["name"]));
            Assert.Equal("Fire Alarm", (string)filters[0]["usedIn"].Single()["viewName"]);
            Assert.Empty(filters[1]["usedIn"]);
        }

        [Fact]
        public async Task ActivateViewSwitchesTheActiveViewAndRefusesATemplate()
        {
            using var revit = new RevitSession();
            // The template is made from plan A. activate_view must switch to B, compared by
            // reference, and refuse the template with ViewIsTemplate.
            var (a, b, template) = revit.Fill(doc => { var p = Plan(doc, "A"); return (p, Plan(doc, "B", 10), p.CreateViewTemplate()); });
            revit.UIApplication.ActiveUIDocument.ActiveView = a;

            var switched = await Ok("revit_ui", new JObject { ["op"] = "activate_view", ["viewId"] = b.Id.Value }.ToString());
            Assert.True((bool)switched["switched"]);
            Assert.Same(b, revit.UIApplication.ActiveUIDocument.ActiveView);

            var refused = await Fail("revit_ui", new JObject { ["op"] = "activate_view", ["viewId"] = template.Id.Value }.ToString());
            Assert.Equal("ViewIsTemplate", Kind(refused));
        }

        [Fact]
        public async Task ZoomOpensAViewThatIsNotOpenFirst()
        {
            using var revit = new RevitSession();
            // B is never activated before the request, so zoom must open it: "opened" and
            // "isActiveView" are both true.
            var (a, b) = revit.Fill(doc => (Plan(doc, "A"), Plan(doc, "B", 10)));
            revit.UIApplication.ActiveUIDocument.ActiveView = a;

            var zoomed = await Ok("revit_ui", new JObject { ["op"] = "zoom", ["viewId"] = b.Id.Value, ["fit"] = true }.ToString());
            Assert.Equal(("fit", true, true), ((string)zoomed["action"], (bool)zoomed["opened"], (bool)zoomed["isActiveView"]));
            Assert.Same(b, revit.UIApplication.ActiveUIDocument.ActiveView);
        }

        [Fact]
        public async Task CloseViewsClosesAllButTheActiveWindow()
        {
            using var revit = new RevitSession();
            // Opening A, B and C in turn leaves C active. close_views with allButActive closes A
            // and B in that order, and only C's window remains.
            var (a, b, c) = revit.Fill(doc => (Plan(doc, "A"), Plan(doc, "B", 10), Plan(doc, "C", 20)));
            var ui = revit.UIApplication.ActiveUIDocument;
            ui.ActiveView = a;
            ui.ActiveView = b;
            ui.ActiveView = c;

            var closed = await Ok("revit_ui", """{"op":"close_views","allButActive":true}""");
            Assert.Equal(new[] { "A", "B" }, closed["closed"].Select(v => (string)v["viewName"]));
            Assert.Equal(c.Id, ui.GetOpenUIViews().Single().ViewId);
        }

        [Fact]
        public async Task SetSelectionSelectsWhatExistsAndGetSelectionReadsItBack()
        {
            using var revit = new RevitSession();
            var plan = revit.Fill(doc => Plan(doc, "Power"));
            revit.UIApplication.ActiveUIDocument.ActiveView = plan;
            long level = plan.GenLevel.Id.Value;

            // 999999 names no element in this small document. It is reported back in
            // notFoundElementIds, while the level alone is selected.
            var set = await Ok("revit_ui", new JObject { ["op"] = "set_selection", ["elementIds"] = new JArray(level, 999999) }.ToString());
            Assert.Equal((1, 999999L), ((int)set["selectedCount"], (long)set["notFoundElementIds"].Single()));
            Assert.Equal(new[] { plan.GenLevel.Id }, revit.UIApplication.ActiveUIDocument.Selection.GetElementIds());

            // get_selection reads back the selection just set, and reports the level's class as
            // "Level".
            var got = await Ok("get_selection");
            Assert.Equal(level, (long)got["elementIds"].Single());
            Assert.Equal("Level", (string)got["elements"].Single()["class"]);
        }
    }
}
