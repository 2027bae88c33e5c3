/*
 * Drives the view-annotation tools against the active plan view. Each test sets up lines, types,
 * revisions or placed families with the session helpers, calls a tool with a raw JSON string, and
 * checks the created or edited elements in the document. Several tests send a batch whose later
 * entry fails and then confirm that the earlier entry's change is gone, showing the batch is
 * undone as a whole. Failures are told apart by their kind or by the index of the offending entry
 * in the answer's data.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.ModelKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Drawing in views: create_detail_lines, edit_lines, create_filled_region, add_text_note, edit_text_notes, tag_elements, draw_order, create_revision_clouds.</summary>
    [Collection("Revit")]
    public class ModelAnnotationTests
    {
        /// <summary>
        /// Creates a subcategory under the Lines category, which is how a named line style exists
        /// in the document, and returns it so tests can compare category ids.
        /// </summary>
        private static Category LineStyle(RevitSession revit, string name) =>
            revit.Fill(doc => doc.Settings.Categories.NewSubcategory(doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines), name));

        [Fact]
        public async Task CreateDetailLinesDrawsPolylinesInTheActiveViewWithTheNamedStyle()
        {
            using var revit = new RevitSession();
            var plan = ActivePlan(revit);
            var hidden = LineStyle(revit, "Hidden");

            // Three points with closed set give three segments, the last running back to the
            // origin; the style is asked for as "<hidden>" yet must resolve to the Hidden
            // subcategory, so the lookup ignores case and the angle brackets.
            var shape = (await Ok("create_detail_lines", """{"shapes":[{"points":[{"x":0,"y":0},{"x":4,"y":0},{"x":4,"y":3}],"closed":true,"lineStyle":"<hidden>"}]}"""))["shapes"].Single();
            var lines = shape["ids"].Select(id => revit.Get<DetailCurve>(id)).ToList();
            Assert.Equal(3, lines.Count);
            // Every segment must land in the active plan and carry the style's category.
            Assert.All(lines, l => Assert.Equal((plan.Id, hidden.Id), (l.OwnerViewId, l.Category.Id)));
            Assert.True(lines[2].GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(XYZ.Zero));

            // Two equal points make a zero-length segment, which is refused and pinned to
            // shapesIndex 0.
            var refused = await Fail("create_detail_lines", """{"shapes":[{"points":[{"x":0,"y":0},{"x":0,"y":0}]}]}""");
            Assert.Equal(0, (int)refused["data"]["shapesIndex"]);
        }

        [Fact]
        public async Task EditLinesReshapesALineAndUndoesEveryEditWhenOneFails()
        {
            using var revit = new RevitSession();
            var plan = ActivePlan(revit);
            var line = revit.Fill(doc => doc.Create.NewDetailCurve(plan, Line.CreateBound(XYZ.Zero, new XYZ(5, 0, 0))));

            // Only the end point is given, so the start stays at the origin while the end moves
            // from (5,0) to (5,5).
            await Ok("edit_lines", $$"""{"edits":[{"lineId":{{line.Id.Value}},"end":{"x":5,"y":5} }]}""");
            Assert.True(line.GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(5, 5, 0)));

            // The first edit is valid, but the second names the plan view rather than a line;
            // after the NotALine refusal the line's start is still at the origin, so the first
            // edit was rolled back.
            var refused = await Fail("edit_lines", $$"""{"edits":[{"lineId":{{line.Id.Value}},"start":{"x":1,"y":1} },{"lineId":{{plan.Id.Value}},"end":{"x":2,"y":2} }]}""");
            Assert.Equal("NotALine", refused.Kind());
            Assert.True(line.GeometryCurve.GetEndPoint(0).IsAlmostEqualTo(XYZ.Zero));
        }

        [Fact]
        public async Task CreateFilledRegionClosesTheLoopWithTheNamedFillType()
        {
            using var revit = new RevitSession();
            var plan = ActivePlan(revit);
            // Two fill types exist so the name lookup has to choose; "solid black" in lower case
            // must still pick Solid Black.
            var solid = revit.Fill(doc => { new FilledRegionType(doc).Name = "Diagonal"; var t = new FilledRegionType(doc); t.Name = "Solid Black"; return t; });

            var made = await Ok("create_filled_region", """{"loops":[{"points":[{"x":0,"y":0},{"x":2,"y":0},{"x":2,"y":2},{"x":0,"y":2}]}],"fillType":"solid black"}""");
            var region = revit.Get<FilledRegion>(made["id"]);
            Assert.Equal((solid.Id, plan.Id), (region.GetTypeId(), region.OwnerViewId));
            // The four corner points form one closed loop of four boundary curves.
            Assert.Equal(4, region.GetBoundaries().Single().Count());

            // A circle loop with an unknown fill type fails on the type name.
            Assert.Equal("FillTypeNotFound", (await Fail("create_filled_region", """{"loops":[{"center":{"x":0,"y":0},"radius":1}],"fillType":"Brick"}""")).Kind());
        }

        [Fact]
        public async Task AddTextNoteUsesTheDefaultTypeOrRefusesWhenThereIsNone()
        {
            using var revit = new RevitSession();
            var plan = ActivePlan(revit);
            // With no default text note type set, the tool refuses rather than picking a type of
            // its own.
            Assert.Equal("NoDefaultType", (await Fail("add_text_note", """{"text":"Panel A","point":{"x":1,"y":2}}""")).Kind());

            // Registering a new type as the document default lets the same request succeed with
            // that type.
            var type = revit.Fill(doc => { var t = new TextNoteType(doc); doc.SetDefaultElementTypeId(ElementTypeGroup.TextNoteType, t.Id); return t; });
            var note = revit.Get<TextNote>((await Ok("add_text_note", """{"text":"Panel A","point":{"x":1,"y":2}}"""))["textNoteId"]);
            Assert.Equal(("Panel A", type.Id, plan.Id), (note.Text, note.GetTypeId(), note.OwnerViewId));
            Assert.True(note.Coord.IsAlmostEqualTo(new XYZ(1, 2, 0)));
        }

        /// <summary>
        /// Puts a note at the origin of the given view, using a fresh text note type.
        /// </summary>
        private static TextNote Note(RevitSession revit, View view, string text) => revit.Fill(doc =>
            TextNote.Create(doc, view.Id, XYZ.Zero, text, new TextNoteType(doc).Id));

        [Fact]
        public async Task EditTextNotesReplacesEveryMatchAndUndoesEveryEditWhenOneFails()
        {
            using var revit = new RevitSession();
            var plan = ActivePlan(revit);
            var note = Note(revit, plan, "LP-1 feeds LP-1A");

            // "LP-1" occurs twice, once inside "LP-1A", so replacing it counts two replacements
            // and gives "LP-2 feeds LP-2A"; the location moves the note to (3,3).
            var edited = (await Ok("edit_text_notes", $$"""{"edits":[{"textNoteId":{{note.Id.Value}},"find":"LP-1","replace":"LP-2","location":{"x":3,"y":3} }]}"""))["textNotes"].Single();
            Assert.Equal((2, "LP-2 feeds LP-2A"), ((int)edited["replacements"], note.Text));
            Assert.True(note.Coord.IsAlmostEqualTo(new XYZ(3, 3, 0)));

            // The first edit rewrites the whole text, and the second looks for text that is
            // absent; the note keeps its earlier text, so the whole batch was undone.
            var refused = await Fail("edit_text_notes", $$"""{"edits":[{"textNoteId":{{note.Id.Value}},"text":"gone"},{"textNoteId":{{note.Id.Value}},"find":"zzz","replace":"y"}]}""");
            Assert.Equal("TextNotFound", refused.Kind());
            Assert.Equal("LP-2 feeds LP-2A", note.Text);
        }

        [Fact]
        public async Task TagElementsTagsWhatTheViewShowsAndSkipsWhatIsAlreadyTagged()
        {
            using var revit = new RevitSession();
            var plan = ActivePlan(revit);
            var symbol = Family(revit, "Box", BuiltInCategory.OST_GenericModel, "A")[0];
            var shown = Place(revit, symbol, new XYZ(2, 3, 0));
            var hidden = Place(revit, symbol, new XYZ(9, 9, 0));
            // Hiding the second instance in the plan leaves only the first one visible to tag.
            revit.Fill(doc => { plan.HideElements(new[] { hidden.Id }); return 0; });

            // Only the visible instance gets a tag, with its head at the instance's location,
            // while the hidden one comes back in notVisibleElementIds.
            var answer = await Ok("tag_elements", $$"""{"elementIds":[{{shown.Id.Value}},{{hidden.Id.Value}}]}""");
            var tag = revit.Get<IndependentTag>(answer["tags"].Single()["tagId"]);
            Assert.Equal((shown.Id, plan.Id), (tag.GetTaggedLocalElementIds().Single(), tag.OwnerViewId));
            Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(new XYZ(2, 3, 0)));
            Assert.Equal(hidden.Id.Value, (long)answer["notVisibleElementIds"].Single());

            // Tagging the whole category again finds the visible instance already tagged and tags
            // nothing; the hidden one is counted in neither total.
            var again = await Ok("tag_elements", """{"categories":["OST_GenericModel"]}""");
            Assert.Equal((0, 1), ((int)again["taggedCount"], (int)again["alreadyTaggedCount"]));
        }

        [Fact]
        public async Task DrawOrderGroupsTheElementsByViewAndRefusesModelElements()
        {
            using var revit = new RevitSession();
            var plan = ActivePlan(revit);
            var line = revit.Fill(doc => doc.Create.NewDetailCurve(plan, Line.CreateBound(XYZ.Zero, XYZ.BasisX)));
            var box = Place(revit, Family(revit, "Box", BuiltInCategory.OST_GenericModel, "A")[0], XYZ.Zero);

            // Sending the detail line to the back reports one group, for the plan view that holds
            // the line.
            var view = (await Ok("draw_order", $$"""{"ids":[{{line.Id.Value}}],"order":"back"}"""))["views"].Single();
            Assert.Equal((plan.Id.Value, line.Id.Value), ((long)view["viewId"], (long)view["ids"].Single()));
            // A placed family instance is a model element, so draw order refuses it.
            Assert.Equal("NotADetailElement", (await Fail("draw_order", $$"""{"ids":[{{box.Id.Value}}],"order":"front"}""")).Kind());
        }

        [Fact]
        public async Task CreateRevisionCloudsGoOnTheLatestOpenRevisionAndRefuseAnIssuedOne()
        {
            using var revit = new RevitSession();
            var plan = ActivePlan(revit);
            // Revision 1 is issued and revision 2 is open, so a cloud that names no revision must
            // go on revision 2.
            var (issued, open) = revit.Fill(doc => (new Revision(doc) { SequenceNumber = 1, Issued = true }, new Revision(doc) { SequenceNumber = 2 }));

            // A rectangular region from (0,0) to (4,2) is drawn as four segments.
            var made = (await Ok("create_revision_clouds", """{"clouds":[{"region":{"minXYZ":{"x":0,"y":0},"maxXYZ":{"x":4,"y":2}}}]}"""))["clouds"].Single();
            var cloud = revit.Get<RevisionCloud>(made["cloudId"]);
            Assert.Equal((open.Id, plan.Id, 4), (cloud.RevisionId, cloud.OwnerViewId, (int)made["segmentCount"]));

            // Naming the issued revision directly is refused as RevisionIssued.
            var refused = await Fail("create_revision_clouds", $$"""{"clouds":[{"revisionId":{{issued.Id.Value}},"points":[{"x":0,"y":0},{"x":1,"y":0},{"x":0,"y":1}]}]}""");
            Assert.Equal("RevisionIssued", refused.Kind());
        }

        [Fact]
        public async Task EditLinesMovesTheEndOfAnArcInAVerticalPlane()
        {
            using var revit = new RevitSession();
            var plan = ActivePlan(revit);
            // A semicircle of radius 5 in the vertical XZ plane, running from (5,0,0) over (0,0,5)
            // to (-5,0,0).
            var arc = revit.Fill(doc => doc.Create.NewDetailCurve(plan, Arc.Create(XYZ.Zero, 5, 0, System.Math.PI, XYZ.BasisX, XYZ.BasisZ)));

            // Moving the end to (-10,0,0) with the start fixed at (5,0,0) should keep the arc in
            // its plane: a semicircle centred at (-2.5,0,0) with radius 7.5 has its midpoint at
            // (-2.5,0,7.5), which the next line checks.
            await Ok("edit_lines", $$"""{"edits":[{"lineId":{{arc.Id.Value}},"end":{"x":-10,"y":0,"z":0} }]}""");
            Assert.True(arc.GeometryCurve.Evaluate(0.5, true).IsAlmostEqualTo(new XYZ(-2.5, 0, 7.5)));
        }
    }
}
