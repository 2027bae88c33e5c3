/*
 * Tests the edit_views tool through its six ops. Each test opens its own RevitSession, builds the
 * starting views inside one committed Fill transaction, and sends a request through the server's
 * request path. It then checks both the JSON answer and the Revit elements the edit changed. The
 * elements are read back after the await returns, because the tool's work runs on the session's
 * idle loop.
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
    /// <summary>edit_views: its ops edit, graphics, filters, hide_isolate, create and duplicate.</summary>
    [Collection("Revit")]
    public class DocsEditViewTests
    {
        /// <summary>
        /// Edit writes "op" into the caller's object before serializing it, so each call needs a
        /// fresh JObject. It goes through Ok, which fails the test on an error answer, so refusals
        /// call Fail directly instead.
        /// </summary>
        private static Task<JToken> Edit(string op, JObject args)
        {
            args["op"] = op;
            return Ok("edit_views", args.ToString());
        }

        [Fact]
        public async Task EditChangesTheSettingsAndSkipsOnlyASettingTheViewCannotTake()
        {
            using var revit = new RevitSession();
            var plan = revit.Fill(doc => Plan(doc, "Power"));

            // The request asks for three settings on a floor plan. The call as a whole still
            // succeeds, and the answer splits per view into "applied" (scale, then detailLevel, in
            // request order) and "failed" (only sectionBoxActive).
            var edited = await Edit("edit", new JObject { ["viewIds"] = new JArray(plan.Id.Value), ["scale"] = 48, ["detailLevel"] = "fine", ["sectionBoxActive"] = true });
            Assert.Equal((48, ViewDetailLevel.Fine), (plan.Scale, plan.DetailLevel));
            var view = edited["views"].Single();
            Assert.Equal(new[] { "scale", "detailLevel" }, view["applied"].Select(a => (string)a));
            Assert.Equal("sectionBoxActive", (string)view["failed"].Single()["setting"]);
        }

        [Fact]
        public async Task GraphicsHidesCategoriesAndElements()
        {
            using var revit = new RevitSession();
            var plan = revit.Fill(doc => Plan(doc, "Power"));

            // Categories are named by their BuiltInCategory names as strings. The element hidden
            // here is the plan's own level, which is then checked as hidden in that same plan.
            await Edit("graphics", new JObject { ["viewIds"] = new JArray(plan.Id.Value), ["hideCategories"] = new JArray("OST_GenericModel"), ["hideElementIds"] = new JArray(plan.GenLevel.Id.Value) });
            Assert.True(plan.GetCategoryHidden(new ElementId(BuiltInCategory.OST_GenericModel)));
            Assert.True(plan.GenLevel.IsHidden(plan));
        }

        [Fact]
        public async Task FiltersCreatesASelectionFilterAndRefusesRulesOnIt()
        {
            using var revit = new RevitSession();
            var plan = revit.Fill(doc => Plan(doc, "Power"));

            var made = await Edit("filters", JObject.Parse("{\"filters\":[{\"name\":\"Demo\",\"elementIds\":[" + plan.GenLevel.Id.Value + "]}]}"));
            var filter = (SelectionFilterElement)revit.Document.GetElement(Id(made["filters"].Single()["filterId"]));
            Assert.Equal("Demo", filter.Name);
            Assert.Equal(new[] { plan.GenLevel.Id }, filter.GetElementIds());

            // "Demo" now exists as a selection filter, so a request giving it category rules is
            // refused with kind WrongFilterKind rather than turning it into a rule filter.
            var refused = await Fail("edit_views", """{"op":"filters","filters":[{"name":"Demo","categories":["OST_Conduit"]}]}""");
            Assert.Equal("WrongFilterKind", Kind(refused));
        }

        [Fact]
        public async Task HideIsolateHidesTemporarilyThenAppliesItPermanently()
        {
            using var revit = new RevitSession();
            var plan = revit.Fill(doc => Plan(doc, "Power"));
            // The hide_isolate requests name no view, so the plan is made active first. The
            // assertions on this plan only hold if the tool acts on the active view.
            revit.UIApplication.ActiveUIDocument.ActiveView = plan;
            var level = plan.GenLevel;

            var hidden = await Edit("hide_isolate", new JObject { ["mode"] = "hideElements", ["elementIds"] = new JArray(level.Id.Value) });
            Assert.True((bool)hidden["temporaryHideIsolateActive"]);
            // A temporary hide leaves IsHidden false. Only applyPermanently, below, makes it true
            // and ends the temporary mode.
            Assert.False(level.IsHidden(plan));

            var applied = await Edit("hide_isolate", new JObject { ["mode"] = "applyPermanently" });
            Assert.False((bool)applied["temporaryHideIsolateActive"]);
            Assert.True(level.IsHidden(plan));
        }

        [Fact]
        public async Task CreateMakesAPlanPerLevelNamedByTheLevelToken()
        {
            using var revit = new RevitSession();
            var levels = revit.Fill(doc =>
            {
                // The create op needs a FloorPlan ViewFamilyType in the document. Plan is not used
                // here, so the type is made by hand.
                new ViewFamilyType(doc, ViewFamily.FloorPlan);
                var ground = Level.Create(doc, 0); ground.Name = "Ground";
                var roof = Level.Create(doc, 30); roof.Name = "Roof";
                return new[] { ground, roof };
            });

            // "{level}" is replaced per level, so Ground gives "Ground Power" and Roof gives "Roof
            // Power". The answer's views follow the order of levelIds, and scale 96 applies to
            // each view.
            var made = await Edit("create", new JObject { ["kind"] = "floorPlan", ["levelIds"] = new JArray(levels.Select(l => l.Id.Value)), ["name"] = "{level} Power", ["scale"] = 96 });
            var plans = made["views"].Select(v => (ViewPlan)revit.Document.GetElement(Id(v["id"]))).ToList();
            Assert.Equal(new[] { ("Ground Power", "Ground", 96), ("Roof Power", "Roof", 96) }, plans.Select(p => (p.Name, p.GenLevel.Name, p.Scale)));
        }

        [Fact]
        public async Task CreateOfKindDraftingMakesADraftingView()
        {
            using var revit = new RevitSession();
            revit.Fill(doc => new ViewFamilyType(doc, ViewFamily.Drafting));

            // A drafting view has no level, so the answer carries a single "id" instead of a
            // "views" array.
            var made = await Edit("create", new JObject { ["kind"] = "drafting", ["name"] = "Riser Diagram", ["scale"] = 1 });
            var view = (ViewDrafting)revit.Document.GetElement(Id(made["id"]));
            Assert.Equal("Riser Diagram", view.Name);
        }

        [Fact]
        public async Task DuplicateMakesNamedDependentViews()
        {
            using var revit = new RevitSession();
            var plan = revit.Fill(doc => Plan(doc, "Power"));

            // There is one entry in "names" for each id in "viewIds". GetPrimaryViewId then ties
            // the dependent copy back to the plan.
            var made = await Edit("duplicate", new JObject { ["viewIds"] = new JArray(plan.Id.Value), ["mode"] = "asDependent", ["names"] = new JArray("Power - North") });
            var copy = (View)revit.Document.GetElement(Id(made["views"].Single()["id"]));
            Assert.Equal("Power - North", copy.Name);
            Assert.Equal(plan.Id, copy.GetPrimaryViewId());
        }

        [Fact]
        public async Task CreateNamesAPlanAfterALevelWhoseNameHoldsTheToken()
        {
            using var revit = new RevitSession();
            // The level is renamed from "Level 0" to a name that itself contains "{Level}". The
            // request uses the singular levelId.
            var level = revit.Fill(doc => { var l = Plan(doc, "Power").GenLevel; l.Name = "{Level} 2"; return l; });

            // "E-{level}" becomes "E-{Level} 2". The token is replaced once, and the braces in the
            // level's own name are left as they are.
            var made = await Edit("create", new JObject { ["kind"] = "floorPlan", ["levelId"] = level.Id.Value, ["name"] = "E-{level}" });
            Assert.Equal("E-{Level} 2", (string)made["views"].Single()["name"]);
        }
    }
}
