/*
 * Tests Quality_ControlRow through FakeRow, an IQuality_ControlRow with fixed values whose
 * SetComment records whether the document was modifiable at the time of the call. The export test
 * checks column order and quote doubling. The comment theory checks that a row with good workshare
 * status saves the comment inside a transaction. A row without it leaves the stored comment
 * unchanged and raises PropertyChanged for Comment.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.UIForm;

namespace ZallaNix.Tests.UI
{
    /// <summary>A row of the override review: its export columns and its comment.</summary>
    [Collection("Revit")]
    public class QualityControlRowTests
    {
        class FakeRow : IQuality_ControlRow
        {
            public bool WorkshareOk = true;
            /// <summary>
            /// The quotes here and in GetDevice test the doubling done by Export_List.
            /// </summary>
            public string Comment = "checked \"twice\"";
            public bool CommentSetInTransaction;
            public Document Doc;

            public bool Is_Manually_Set() => true;
            public bool Is_Workshare_Status_Ok() => WorkshareOk;
            public string GetDevice() => "LP-\"1\"";
            public string GetDeviceType() => "Electrical Equipment";
            public ElementId GetId() => new ElementId(42);
            public string GetProperty() => "OCP Trip";
            public string GetValue() => "225";
            public string GetComment() => Comment;
            /// <summary>
            /// IsModifiable is true only while a transaction is open, which is how the test detects
            /// that the save happened inside one.
            /// </summary>
            public void SetComment(string comment) { Comment = comment; CommentSetInTransaction = Doc.IsModifiable; }
            public void DoEdit() { }
        }

        static Document NewDoc() => new Document(new Application("2026"), "QC");

        [Fact]
        public void ExportListHasTheSixColumnsInHeaderOrderWithQuotesDoubled()
        {
            var row = new Quality_ControlRow(new FakeRow(), NewDoc());
            // The expected order is id, device type, device, property, value, comment, so device
            // type comes before device.
            Assert.Equal(new List<string> { "42", "Electrical Equipment", "LP-\"\"1\"\"", "OCP Trip", "225", "checked \"\"twice\"\"" },
                row.Export_List());
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void CommentIsSavedInATransactionOrOnlyRereadWhenTheElementIsNotEditable(bool workshareOk, bool reread)
        {
            Document doc = NewDoc();
            var fake = new FakeRow { WorkshareOk = workshareOk, Doc = doc };
            var row = new Quality_ControlRow(fake, doc);
            var raised = new List<string>();
            row.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // Setting Comment is what triggers the save, or the reread.
            row.Comment = "new";

            Assert.Equal(workshareOk ? "new" : "checked \"twice\"", fake.Comment);
            Assert.Equal(workshareOk, fake.CommentSetInTransaction);
            // In the editable case (true, false) no Comment notification is expected. In the other
            // case (false, true), the notification tells the view to show the unchanged stored
            // comment again.
            Assert.Equal(reread, raised.Contains("Comment"));
        }
    }
}
