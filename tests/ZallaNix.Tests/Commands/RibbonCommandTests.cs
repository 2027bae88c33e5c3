using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ZallaNix.Tests.Commands
{
    /// <summary>
    /// Ribbon commands run the way Revit runs them. Most cannot get past their first steps here:
    /// clearing DMThread.currentForm names a WinForms type, and the licence check names the WPF
    /// activation window. What remains is the test of the document kind that comes first.
    /// </summary>
    [Collection("Revit")]
    public class RibbonCommandTests
    {
        private static Result Run(IExternalCommand command, Document doc)
        {
            var uiapp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            string message = "";
            return command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
        }

        [Fact]
        public void ACommandOnTheWrongKindOfDocumentStopsBeforeTheLicenceCheck()
        {
            var app = new Application("2026");
            var family = new Document(app, "Panel", true);
            var project = new Document(app, "Tower");

            // Reaching the licence check would end in Failed: its window cannot load here.
            Assert.Equal(Result.Succeeded, Run(new cmd_OLD_3_02_FeederAutoDraw(), family));
            Assert.Equal(Result.Succeeded, Run(new cmd_5_1_Family_InsertConPt(), project));
            Assert.False(family.IsModified);
            Assert.False(project.IsModified);
        }
    }
}
