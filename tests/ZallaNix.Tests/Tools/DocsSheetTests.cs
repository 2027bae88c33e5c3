/*
 * Tests the sheet tools: create_sheets, describe_sheet, and edit_sheets with its edit and place
 * ops. The Sheet and Schedule helpers only run inside a Fill transaction, where they build sheets,
 * schedules, revisions and viewports. Each test then checks the tool's answer and the document's
 * elements after the request.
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
    /// <summary>Sheets: create_sheets, describe_sheet, edit_sheets (edit, place).</summary>
    [Collection("Revit")]
    public class DocsSheetTests
    {
        /// <summary>
        /// InvalidElementId as the title block gives a sheet with no title block. The name defaults
        /// to empty when it is not given.
        /// </summary>
        private static ViewSheet Sheet(Document doc, string number, string name = "")
        {
            var sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
            sheet.SheetNumber = number;
            sheet.Name = name;
            return sheet;
        }

        /// <summary>
        /// The schedule is made for the lighting fixtures category, so it can be placed as a
        /// ScheduleSheetInstance.
        /// </summary>
        private static ViewSchedule Schedule(Document doc, string name)
        {
            var schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_LightingFixtures));
            schedule.Name = name;
            return schedule;
        }

        [Fact]
        public async Task CreateSheetsNumbersAndNamesThemAndRefusesATakenNumber()
        {
            using var revit = new RevitSession();
            // E-001 exists before any request, so the later batch can collide with it.
            revit.Fill(doc => Sheet(doc, "E-001"));

            // Both sheets are created. The answer carries a "note" whose text is not pinned, and
            // the sheets come back in request order.
            var made = await Ok("create_sheets", """{"sheets":[{"number":"E-101","name":"Power Plan"},{"number":"E-102","name":"Lighting Plan"}]}""");
            Assert.Equal(2, (int)made["createdCount"]);
            Assert.NotNull(made["note"]);
            var sheets = made["sheets"].Select(s => (ViewSheet)revit.Document.GetElement(Id(s["sheetId"])));
            Assert.Equal(new[] { ("E-101", "Power Plan"), ("E-102", "Lighting Plan") }, sheets.Select(s => (s.SheetNumber, s.Name)));

            // "e-001" is taken to match the existing "E-001" regardless of letter case. The count
            // of 3 (E-001 plus the two made above) shows that E-201 in the same batch was not
            // created either.
            var taken = await Fail("create_sheets", """{"sheets":[{"number":"E-201"},{"number":"e-001"}]}""");
            Assert.Equal("DuplicateSheetNumber", Kind(taken));
            Assert.Equal(3, new FilteredElementCollector(revit.Document).OfClass(typeof(ViewSheet)).GetElementCount());
        }

        [Fact]
        public async Task DescribeSheetListsPlacedSchedulesAndRevisions()
        {
            using var revit = new RevitSession();
            var (sheet, schedule, revision) = revit.Fill(doc =>
            {
                var s = Sheet(doc, "E-601", "Schedules");
                var lights = Schedule(doc, "Lighting Fixture Schedule");
                // The schedule is placed at the sheet origin, so describe_sheet reports it under
                // "placed" with kind "schedule".
                ScheduleSheetInstance.Create(doc, s.Id, lights.Id, XYZ.Zero);
                var r = new Revision(doc) { SequenceNumber = 1, Description = "Issued for permit" };
                // This is the sheet's only revision, added as an additional one. The answer is
                // expected to show it both as currentRevisionId and in additionalRevisionIds.
                s.SetAdditionalRevisionIds(new[] { r.Id });
                return (s, lights, r);
            });

            var described = (await Ok("describe_sheet", new JObject { ["sheetIds"] = new JArray(sheet.Id.Value) }.ToString()))["sheets"].Single();
            Assert.Equal(("E-601", "Schedules"), ((string)described["sheetNumber"], (string)described["name"]));
            var placed = described["placed"].Single();
            Assert.Equal(("schedule", schedule.Id.Value), ((string)placed["kind"], (long)placed["viewId"]));
            Assert.Equal(revision.Id.Value, (long)described["currentRevisionId"]);
            Assert.Equal(revision.Id.Value, (long)described["additionalRevisionIds"].Single());
        }

        [Fact]
        public async Task EditRenumbersRenamesAndAddsRevisions()
        {
            using var revit = new RevitSession();
            var (sheet, revision) = revit.Fill(doc => (Sheet(doc, "E-1", "Power"), new Revision(doc) { SequenceNumber = 1 }));

            var edited = await Ok("edit_sheets", new JObject
            {
                ["op"] = "edit",
                ["sheets"] = new JArray(new JObject { ["sheetId"] = sheet.Id.Value, ["number"] = "E-101", ["name"] = "Power Plan", ["addRevisionIds"] = new JArray(revision.Id.Value) })
            }.ToString());
            // Each changed setting is named once, in the order number, name, revisions.
            Assert.Equal(new[] { "number", "name", "revisions" }, edited["sheets"].Single()["changed"].Select(c => (string)c));
            Assert.Equal(("E-101", "Power Plan"), (sheet.SheetNumber, sheet.Name));
            Assert.Equal(new[] { revision.Id }, sheet.GetAdditionalRevisionIds());
        }

        [Fact]
        public async Task PlacePutsAScheduleOnTheSheetAndRefusesAViewAlreadyOnAnother()
        {
            using var revit = new RevitSession();
            var (sheet, schedule, plan) = revit.Fill(doc =>
            {
                var s = Sheet(doc, "E-601");
                var p = Plan(doc, "Power");
                // The plan is put on a second sheet, E-101. Placing it later on E-601 is then
                // refused.
                Viewport.Create(doc, Sheet(doc, "E-101").Id, p.Id, XYZ.Zero);
                return (s, Schedule(doc, "Panel Schedule"), p);
            });

            // The schedule's center (1, 1) is expected to become its LocationPoint (1, 1, 0).
            var placed = await Ok("edit_sheets", new JObject
            {
                ["op"] = "place", ["sheetId"] = sheet.Id.Value,
                ["items"] = new JArray(new JObject { ["viewId"] = schedule.Id.Value, ["center"] = new JObject { ["x"] = 1, ["y"] = 1 } })
            }.ToString());
            Assert.Equal(1, (int)placed["placedCount"]);
            var instance = new FilteredElementCollector(revit.Document, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Single();
            Assert.Equal(schedule.Id, instance.ScheduleId);
            Assert.True(new XYZ(1, 1, 0).IsAlmostEqualTo(((LocationPoint)instance.Location).Point));

            // The refusal carries a "problems" list with kind AlreadyOnSheet, instead of a
            // top-level kind. GetAllViewports staying empty shows the plan was not placed on
            // E-601.
            var refused = await Fail("edit_sheets", new JObject { ["op"] = "place", ["sheetId"] = sheet.Id.Value, ["items"] = new JArray(new JObject { ["viewId"] = plan.Id.Value }) }.ToString());
            Assert.Equal("AlreadyOnSheet", (string)refused["data"]["problems"].Single()["kind"]);
            Assert.Empty(sheet.GetAllViewports());
        }
    }
}
