/*
 * Tests EditXfmrSizeModel on a new document that has voltage "480" added. NewModel calls
 * ElementInfo.GetDocumentDataStorage inside a transaction before it builds the model, so that
 * storage step runs in a transaction before any size is added. The tests cover adding sizes, the
 * kVA-per-voltage uniqueness rule on edit, and how GetNextKva walks XfmrSizeList.CommonKva.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.UIForm;
using XfmrSizeList = ZallaNix.UIForm.XfmrSize.XfmrSizeList;

namespace ZallaNix.Tests.UI
{
    /// <summary>The transformer size editor: sizes per voltage, unique kVA, and the next size offered.</summary>
    [Collection("Revit")]
    public class SizeEditTests
    {
        static EditXfmrSizeModel NewModel()
        {
            var doc = new Document(new Application("2026"), "Sizes");
            using (var t = new Transaction(doc, "Project data"))
            {
                t.Start();
                // This step runs inside a committed transaction before the model exists.
                ElementInfo.GetDocumentDataStorage(doc);
                t.Commit();
            }
            var model = new EditXfmrSizeModel(doc);
            // AddVoltage returns true for a voltage not yet present. Every test then works under
            // the "480" key.
            Assert.True(model.AddVoltage("480"));
            return model;
        }

        [Fact]
        public void NewSizesAreListedByKvaWithTheirOcp()
        {
            EditXfmrSizeModel model = NewModel();
            // A result of zero or more means the size was added. The sizes are added out of order,
            // 75 before 30.
            Assert.True(model.AddNewSize("480", 480, 75) >= 0);
            Assert.True(model.AddNewSize("480", 480, 30) >= 0);
            // A second argument of 0 is refused with −1 and adds nothing, as the two-entry list
            // below shows.
            Assert.Equal(-1, model.AddNewSize("480", 0, 45));

            var sizes = model.GetSizes("480");
            Assert.Equal(new[] { 30.0, 75.0 }, sizes.ConvertAll(s => s.DkVA));
            // The record's OCP values must equal what XfmrSizeList computes for 75 kVA at 480.
            XfmrSizeList.GetOcpFromKva(480, 75, out int one, out int three);
            Assert.Equal((one, three), (sizes[1].IOcpOne, sizes[1].IOcpThree));
            // A voltage never added gives an empty list, not an error.
            Assert.Empty(model.GetSizes("208"));
        }

        [Fact]
        public void AnEditToAKvaAlreadyUsedInTheVoltageIsRefused()
        {
            EditXfmrSizeModel model = NewModel();
            model.AddNewSize("480", 480, 30);
            model.AddNewSize("480", 480, 75);
            XfmrSizeRecord thirty = model.GetSizes("480")[0];

            // Moving 30 to 75 clashes with the existing 75, and 0 is refused. Neither call changes
            // the list.
            Assert.False(model.UpdateSize(thirty, "480", 75, 0, 0));
            Assert.False(model.UpdateSize(thirty, "480", 0, 0, 0));
            Assert.True(model.UpdateSize(thirty, "480", 45, 100, 60));
            // The edited size keeps the list sorted by kVA: 45, then 75.
            Assert.Equal(new[] { 45.0, 75.0 }, model.GetSizes("480").ConvertAll(s => s.DkVA));
        }

        [Fact]
        public void NextKvaIsTheNextCommonSizeAboveTheLargest()
        {
            EditXfmrSizeModel model = NewModel();
            // With no sizes yet, the next kVA is the first common size.
            double first = model.GetNextKva("480");
            Assert.Equal(XfmrSizeList.CommonKva[0], first);
            model.AddNewSize("480", 480, first);
            // After that size is added, the next one offered is the following common size.
            Assert.Equal(XfmrSizeList.CommonKva[1], model.GetNextKva("480"));
        }
    }
}
