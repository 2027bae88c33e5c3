/*
 * Checks the panel schedule tools: reading where schedules are drawn, summarising and renaming
 * branch templates, and refusing bad arguments. Schedule and template state is written straight
 * into the document inside revit.Fill, some of it through the records
 * ElementInfo.GetPanelScheduleInfo returns, and the tools are then asked to read it back. Template
 * builds the branch templates used by the template tests. The schedule test makes its own template
 * with PanelScheduleTemplate.Create.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Panel schedules the product draws on drafting views, and the tool arguments refused before Revit is asked.</summary>
    [Collection("Revit")]
    public class ElectricalScheduleTests
    {
        private static Task<JObject> Ask(string method, string args) => RevitSession.Ask(method, args);

        /// <summary>A branch template with its circuit table set (a new one's is Revit's to supply).</summary>
        private static PanelScheduleTemplate Template(Document doc, string name, PanelConfiguration configuration)
        {
            // The circuit table is changed on the table data and then written back with
            // SetTableData. Its 42 is the slot count that describe_panel_schedule_templates later
            // reports.
            var t = PanelScheduleTemplate.Create(doc, PanelScheduleType.Branch, configuration, name);
            var data = t.GetTableData();
            data.UpdateCircuitTableForTemplate(default, 42, false);
            t.SetTableData(data);
            return t;
        }

        [Fact]
        public async Task ListPanelSchedulesReadsTheSchedulesDrawnOnViews()
        {
            using var revit = new RevitSession("Schedules " + Guid.NewGuid());
            var m = ElectricalModel.Build(revit);
            var (view, template) = revit.Fill(doc =>
            {
                var drafting = ViewDrafting.Create(doc, new ViewFamilyType(doc, ViewFamily.Drafting).Id);
                drafting.Name = "Schedules";
                // This template is made without Template's table update; the test reads only its
                // id and name.
                var tpl = PanelScheduleTemplate.Create(doc, PanelScheduleType.Branch, PanelConfiguration.TwoColumnsCircuitsAcross, "Branch A");
                // As the schedule maker records a drawing: its first element is the anchor, listed on the panel.
                var anchor = doc.Create.NewDetailCurve(drafting, Line.CreateBound(new XYZ(2, 3, 0), new XYZ(4, 3, 0)));
                // The anchor's record carries the drawing's origin (2, 3) and its template id,
                // which list_panel_schedules reports as origin and templateId.
                var info = ElementInfo.GetPanelScheduleInfo(anchor);
                info.SetDouble("dScheduleMakerX", 2);
                info.SetDouble("dScheduleMakerY", 3);
                info.SetId("idScheduleMakerTemplate", tpl.Id);
                info.SaveDuringTransaction();
                // The panel's own record lists the anchor, and that is what ties the drawing to
                // panel LP-1.
                var panelInfo = ElementInfo.GetPanelScheduleInfo(doc.GetElement(new ElementId(m.Panel)));
                panelInfo.SetIdList("ScheduleMakerAnchor", anchor.Id);
                panelInfo.SaveDuringTransaction();
                // Only the ids are returned, as longs, to compare with the JSON.
                return (drafting.Id.Value, tpl.Id.Value);
            });

            // One schedule: its panel, drafting view and name, template and origin all come from
            // the records written above.
            var s = (await Ask("list_panel_schedules", "{}"))["result"]["schedules"].Single();
            Assert.Equal((m.Panel, view, "Schedules"), ((long)s["panelId"], (long)s["viewId"], (string)s["viewName"]));
            Assert.Equal((template, "Branch A"), ((long)s["templateId"], (string)s["templateName"]));
            Assert.Equal((2d, 3d), ((double)s["origin"]["x"], (double)s["origin"]["y"]));
            // Filtered to the floor plan, which holds no anchor, the list is empty.
            Assert.Empty((await Ask("list_panel_schedules", $$"""{"viewId":{{m.Plan}}}"""))["result"]["schedules"]);
        }

        [Fact]
        public async Task DescribePanelScheduleTemplatesSummarisesEachTemplate()
        {
            using var revit = new RevitSession("Templates " + Guid.NewGuid());
            var tpl = revit.Fill(doc => Template(doc, "Branch A", PanelConfiguration.TwoColumnsCircuitsAcross).Id.Value);

            var t = (await Ask("describe_panel_schedule_templates", "{}"))["result"]["templates"].Single();
            // A template made here is not the default; its PanelConfiguration comes back in camel
            // case, and its slot count is the 42 set by Template.
            Assert.Equal((tpl, "Branch A", false), ((long)t["templateId"], (string)t["name"], (bool)t["isDefault"]));
            Assert.Equal(("twoColumnsCircuitsAcross", 42), ((string)t["configuration"], (int)t["slots"]));
        }

        [Fact]
        public async Task EditPanelScheduleTemplateRenamesAndRefusesATakenName()
        {
            using var revit = new RevitSession("Template edit " + Guid.NewGuid());
            // Both templates use OneColumn, so only their names differ; a.Name is read from the
            // element after each call.
            var (a, _) = revit.Fill(doc => (Template(doc, "Branch A", PanelConfiguration.OneColumn), Template(doc, "Branch B", PanelConfiguration.OneColumn)));

            var renamed = (await Ask("edit_panel_schedule_template", $$"""{"templateId":{{a.Id.Value}},"operations":[{"op":"rename","name":"Lighting"}]}"""))["result"];
            // The rename shows both on the element and in the result's name.
            Assert.Equal(("Lighting", "Lighting"), (a.Name, (string)renamed["name"]));
            // "branch b" clashes with "Branch B" although the case differs, so names are matched
            // ignoring case; after the refusal the name is still Lighting.
            var taken = (await Ask("edit_panel_schedule_template", $$"""{"templateId":{{a.Id.Value}},"operations":[{"op":"rename","name":"branch b"}]}"""))["error"];
            Assert.Equal(("DuplicateName", "Lighting"), ((string)taken["data"]["kind"], a.Name));
        }

        [Fact]
        public async Task ArgumentsAreRefusedBeforeRevitIsAsked()
        {
            // No model is built and the ids 1 and 2 name nothing, so each error below comes from
            // checking the arguments.
            using var revit = new RevitSession("Refusals " + Guid.NewGuid());
            var both = (await Ask("describe_electrical_panel", """{"panelId":1,"panelIds":[2]}"""))["error"];
            Assert.Equal("ConflictingSelectors", (string)both["data"]["kind"]);
            // get_connected_panels needs a direction as well as the panel.
            var direction = (await Ask("get_connected_panels", """{"panelId":1}"""))["error"];
            Assert.Equal("DirectionRequired", (string)direction["data"]["kind"]);
            // "part" is not an accepted scope, and zero maximum single-pole breakers is out of
            // range; both get -32602.
            var part = (await Ask("recalculate", """{"scope":"part"}"""))["error"];
            Assert.Equal(-32602, (int)part["code"]);
            var poles = (await Ask("create_panel", """{"symbolId":1,"levelId":2,"maxSinglePoleBreakers":0}"""))["error"];
            Assert.Equal(-32602, (int)poles["code"]);
        }
    }
}
