/*
 * Checks each op of transform_elements by placing elements in a RevitSession, calling the tool,
 * and reading positions back from the same element objects. At reads a LocationPoint, so it serves
 * only point-placed instances. Mirror uses detail curves in an active plan and checks curve
 * endpoints instead. Besides results, the tests cover unknown ids, a refusal that leaves the
 * element in place, rollback of a multi-level copy, and an argument-schema error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.ModelKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>transform_elements: ops move, copy, copy_to_levels, rotate and mirror.</summary>
    [Collection("Revit")]
    public class ModelTransformTests
    {
        /// <summary>
        /// The cast is unchecked, so this works only for elements located by a point.
        /// </summary>
        private static XYZ At(Element e) => ((LocationPoint)e.Location).Point;

        private static Task<JToken> Transform(string args) => Ok("transform_elements", args);

        [Fact]
        public async Task MoveShiftsElementsAndRefusesToPushAFaceHostedOneOffItsFace()
        {
            using var revit = new RevitSession();
            var symbol = Family(revit, "Box", BuiltInCategory.OST_GenericModel, "A")[0];
            var box = Place(revit, symbol, new XYZ(1, 1, 0));
            // The second instance is hosted on a face of the box through a Reference, at (0, 0,
            // 3).
            var hosted = revit.Fill(doc => doc.Create.NewFamilyInstance(new Reference(box), new XYZ(0, 0, 3), XYZ.BasisX, symbol));

            // 77777 is not an element of the document. The move still happens and the id is listed
            // as not found, instead of the call failing.
            var moved = await Transform($$"""{"op":"move","elementIds":[{{box.Id.Value}},77777],"translation":{"x":3,"y":4} }""");
            // (1, 1, 0) plus (3, 4) gives (4, 5, 0), so the missing z counts as zero.
            Assert.True(At(box).IsAlmostEqualTo(new XYZ(4, 5, 0)));
            Assert.Equal(77777L, (long)moved["notFoundElementIds"].Single());

            // The translation (2, 0, 1) leaves the host face, so it is refused. The error data
            // reports the in-plane part, x = 2, and the element stays at (0, 0, 3).
            var refused = await Fail("transform_elements", $$"""{"op":"move","elementIds":[{{hosted.Id.Value}}],"translation":{"x":2,"y":0,"z":1} }""");
            Assert.Equal("OffHostTranslation", refused.Kind());
            Assert.Equal(2d, (double)refused["data"]["elements"][0]["translationInPlane"]["x"]);
            Assert.True(At(hosted).IsAlmostEqualTo(new XYZ(0, 0, 3)));
        }

        [Fact]
        public async Task CopyPairsEachCopyWithItsSource()
        {
            using var revit = new RevitSession();
            var box = Place(revit, Family(revit, "Box", BuiltInCategory.OST_GenericModel, "A")[0], XYZ.Zero);

            // Each entry of copies pairs a new element with the id it was copied from.
            var copy = (await Transform($$"""{"op":"copy","elementIds":[{{box.Id.Value}}],"translation":{"x":0,"y":6} }"""))["copies"].Single();
            Assert.Equal(box.Id.Value, (long)copy["sourceElementId"]);
            Assert.True(At(revit.Get<FamilyInstance>(copy["newElementId"])).IsAlmostEqualTo(new XYZ(0, 6, 0)));
            // A copy leaves the source at the origin.
            Assert.True(At(box).IsAlmostEqualTo(XYZ.Zero));
        }

        [Fact]
        public async Task CopyToLevelsLiftsCopiesByTheLevelGapAndRollsAllBackWhenALevelFails()
        {
            using var revit = new RevitSession();
            var (ground, upper) = revit.Fill(doc => (Level.Create(doc, 0), Level.Create(doc, 14)));
            var box = Place(revit, Family(revit, "Box", BuiltInCategory.OST_GenericModel, "A")[0], new XYZ(2, 2, 1), ground);

            // The box stands at z = 1 on the level at 0. Copying it to the level at 14 lifts it by
            // the 14 between the levels, giving z = 15.
            var row = (await Transform($$"""{"op":"copy_to_levels","elementIds":[{{box.Id.Value}}],"targetLevels":[{{upper.Id.Value}}]}"""))["results"].Single();
            Assert.True(At(revit.Get<FamilyInstance>(row["newElementIds"][0])).IsAlmostEqualTo(new XYZ(2, 2, 15)));

            int before = new FilteredElementCollector(revit.Document).OfClass(typeof(FamilyInstance)).GetElementCount();
            // The second target is the box's id, not a level. The whole call rolls back, which
            // also undoes the copy to the upper level made in the same call, so the instance count
            // is unchanged.
            var failed = await Transform($$"""{"op":"copy_to_levels","elementIds":[{{box.Id.Value}}],"targetLevels":[{{upper.Id.Value}},{{box.Id.Value}}]}""");
            Assert.True((bool)failed["rolledBack"]);
            Assert.Equal(before, new FilteredElementCollector(revit.Document).OfClass(typeof(FamilyInstance)).GetElementCount());
        }

        [Fact]
        public async Task RotateTurnsInPlaceOrSwingsAboutAGivenAxisPoint()
        {
            using var revit = new RevitSession();
            var symbol = Family(revit, "Box", BuiltInCategory.OST_GenericModel, "A")[0];
            var spun = Place(revit, symbol, new XYZ(3, 0, 0));
            var swung = Place(revit, symbol, new XYZ(10, 0, 0));

            // Without axisPoint the element turns about its own location: its point stays put and
            // its rotation becomes 90° = π/2 radians, checked to 9 decimals.
            await Transform($$"""{"op":"rotate","elementIds":[{{spun.Id.Value}}],"angleDegrees":90}""");
            Assert.True(At(spun).IsAlmostEqualTo(new XYZ(3, 0, 0)));
            Assert.Equal(Math.PI / 2, ((LocationPoint)spun.Location).Rotation, 9);

            // About the origin, (10, 0, 0) turned 90° counterclockwise lands at (0, 10, 0).
            await Transform($$"""{"op":"rotate","elementIds":[{{swung.Id.Value}}],"angleDegrees":90,"axisPoint":{"x":0,"y":0} }""");
            Assert.True(At(swung).IsAlmostEqualTo(new XYZ(0, 10, 0)));

            // "angle" in place of "angleDegrees" fails argument validation with the JSON-RPC
            // invalid-params code −32602.
            Assert.Equal(-32602, (int)(await Fail("transform_elements", $$"""{"op":"rotate","elementIds":[{{spun.Id.Value}}],"angle":90}"""))["code"]);
        }

        [Fact]
        public async Task MirrorFlipsInPlaceOrMakesMirroredCopies()
        {
            using var revit = new RevitSession();
            // Detail curves need a view to be drawn in, which the active plan supplies.
            var plan = ActivePlan(revit);
            var (a, b) = revit.Fill(doc => (doc.Create.NewDetailCurve(plan, Line.CreateBound(XYZ.Zero, new XYZ(2, 0, 0))),
                doc.Create.NewDetailCurve(plan, Line.CreateBound(new XYZ(0, 1, 0), new XYZ(2, 1, 0)))));

            // The plane x = 5 mirrors the start point (0, 0, 0) to (10, 0, 0). Without
            // mirrorCopies, the element itself is moved.
            await Transform($$"""{"op":"mirror","elementIds":[{{a.Id.Value}}],"planeOrigin":{"x":5,"y":0},"planeNormal":{"x":1,"y":0} }""");
            Assert.True(a.GeometryCurve.GetEndPoint(0).IsAlmostEqualTo(new XYZ(10, 0, 0)));

            // The plane y = 0 maps the end point (2, 1, 0) to (2, −1, 0). With mirrorCopies true,
            // the result is a new curve and b is left unchanged.
            var copies = await Transform($$"""{"op":"mirror","elementIds":[{{b.Id.Value}}],"planeOrigin":{"x":0,"y":0},"planeNormal":{"x":0,"y":1},"mirrorCopies":true}""");
            var copy = revit.Get<DetailCurve>(copies["newElementIds"].Single());
            Assert.True(copy.GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(2, -1, 0)));
            Assert.True(b.GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(2, 1, 0)));
        }
    }
}
