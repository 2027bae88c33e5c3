/*
 * Runs the manage_parameters, list_shared_parameters and list_project_parameters tools against a
 * RevitSession, then checks both the tool answers and the state they leave in the application and
 * document. Each test opens its own session, and most first call SharedFile, which points the
 * session at a temporary file and creates "Circuit Note" in it. Bind and list tests need that call
 * first, because binding looks the parameter up by name in that file. The path is an instance
 * field, so each test gets a fresh file, and Dispose deletes it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.ModelKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Shared and project parameters: list_shared_parameters, list_project_parameters and manage_parameters (set_shared_file, create_shared, bind, unbind).</summary>
    [Collection("Revit")]
    public class ModelParameterTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives each test instance its own file name. The file does not
        /// exist until set_shared_file runs with create true.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "t-model-" + Guid.NewGuid().ToString("N") + ".txt");

        /// <summary>
        /// File.Delete does not throw when the file is absent, so a test that never created the
        /// file still disposes cleanly.
        /// </summary>
        public void Dispose() => File.Delete(file);

        /// <summary>
        /// Turns the path into a quoted JSON string literal with its backslashes escaped, so it can
        /// be spliced into the raw-string argument templates.
        /// </summary>
        private static string Json(string text) => JsonConvert.ToString(text);

        private static Task<JToken> Manage(string args) => Ok("manage_parameters", args);

        /// <summary>A new shared-parameter file for the session holding the Text parameter "Circuit Note" in group "Electrical".</summary>
        private async Task<Guid> SharedFile()
        {
            // In a $$ raw string only {{...}} interpolates, so the JSON's single braces stay
            // literal.
            await Manage($$"""{"op":"set_shared_file","filePath":{{Json(file)}},"create":true}""");
            var made = await Manage("""{"op":"create_shared","name":"Circuit Note","parameterType":"Text","sharedParameterGroup":"Electrical","createGroup":true}""");
            // The tests compare this GUID with what the application's file and the list tools
            // report.
            return Guid.Parse((string)made["parameter"]["guid"]);
        }

        [Fact]
        public async Task SetSharedFileCreatesTheFileAndMakesItTheSessionsFile()
        {
            using var revit = new RevitSession();
            var answer = await Manage($$"""{"op":"set_shared_file","filePath":{{Json(file)}},"create":true}""");
            Assert.True((bool)answer["created"] && (bool)answer["opened"]);
            Assert.True(File.Exists(file));
            // Checks that the tool changed the application's shared-parameter setting, not just
            // that it wrote a file.
            Assert.Equal(file, revit.UIApplication.Application.SharedParametersFilename);
            // A path that does not exist, given without create, is refused with FileNotFound. The
            // space before the last brace keeps it apart from the }} that closes the
            // interpolation.
            Assert.Equal("FileNotFound", (await Fail("manage_parameters", $$"""{"op":"set_shared_file","filePath":{{Json(file + ".missing")}} }""")).Kind());
        }

        [Fact]
        public async Task CreateSharedAddsADefinitionOnceAndRefusesTheNameWithAnotherType()
        {
            using var revit = new RevitSession();
            var guid = await SharedFile();
            // Reads the file back through the Revit API. Exactly one group holding exactly one
            // definition with the returned GUID shows the tool wrote a single entry.
            var group = revit.UIApplication.Application.OpenSharedParameterFile().Groups.Cast<DefinitionGroup>().Single();
            Assert.Equal(guid, ((ExternalDefinition)group.Definitions.Cast<Definition>().Single()).GUID);

            // "circuit note" with the same type is matched regardless of case, so the tool reports
            // alreadyExists instead of adding a second definition.
            var again = await Manage("""{"op":"create_shared","name":"circuit note","parameterType":"Text","sharedParameterGroup":"Electrical"}""");
            Assert.True((bool)again["alreadyExists"]);
            // The same name with another parameterType is refused, not reported as existing.
            var clash = await Fail("manage_parameters", """{"op":"create_shared","name":"Circuit Note","parameterType":"Length","sharedParameterGroup":"Electrical"}""");
            Assert.Equal("SharedParameterTypeConflict", clash.Kind());
        }

        [Fact]
        public async Task ListSharedParametersListsTheFilesGroupsAndDefinitions()
        {
            using var revit = new RevitSession();
            var guid = await SharedFile();
            // "note" matches "Circuit Note" even though the case differs.
            var answer = await Ok("list_shared_parameters", """{"nameFilter":"note"}""");
            // The group row carries its name and the number of definitions in it. The tuple
            // compares both at once.
            Assert.Equal(("Electrical", 1), ((string)answer["groups"].Single()["name"], (int)answer["groups"].Single()["parameterCount"]));
            Assert.Equal(guid.ToString(), (string)answer["parameters"].Single()["guid"]);
            // A group missing from the file is an error kind, not an empty list.
            Assert.Equal("SharedParameterGroupNotFound", (await Fail("list_shared_parameters", """{"sharedParameterGroup":"Mechanical"}""")).Kind());
        }

        [Fact]
        public async Task BindGivesTheCategorysElementsTheParameterAndRefusesToSwitchItsKind()
        {
            using var revit = new RevitSession();
            await SharedFile();
            // The box is placed before the binding, so the lookup below shows that binding reaches
            // elements that already exist.
            var box = Place(revit, Family(revit, "Box", BuiltInCategory.OST_GenericModel, "A")[0], XYZ.Zero);

            var bound = await Manage("""{"op":"bind","sharedParameterName":"Circuit Note","bindingType":"Instance","categories":["OST_GenericModel"]}""");
            Assert.True((bool)bound["bound"]);
            Assert.NotNull(box.LookupParameter("Circuit Note"));

            // Rebinding the same parameter as Type after it was bound as Instance is refused.
            var switched = await Fail("manage_parameters", """{"op":"bind","sharedParameterName":"Circuit Note","bindingType":"Type","categories":["OST_GenericModel"]}""");
            Assert.Equal("BindingTypeChange", switched.Kind());
        }

        [Fact]
        public async Task ListProjectParametersFiltersByBoundCategory()
        {
            using var revit = new RevitSession();
            var guid = await SharedFile();
            await Manage("""{"op":"bind","sharedParameterName":"Circuit Note","bindingType":"Instance","categories":["OST_GenericModel"]}""");

            // detail "complete" is what adds the categories array read below.
            var listed = (await Ok("list_project_parameters", """{"category":"OST_GenericModel","detail":"complete"}"""))["parameters"].Single();
            Assert.Equal(("Circuit Note", "Instance", guid.ToString()), ((string)listed["name"], (string)listed["bindingType"], (string)listed["guid"]));
            Assert.Equal("OST_GenericModel", (string)listed["categories"].Single()["builtInCategory"]);
            // Filtering by a category with no bound parameter gives an empty list, not an error.
            Assert.Empty((await Ok("list_project_parameters", """{"category":"OST_LightingFixtures"}"""))["parameters"]);
        }

        [Fact]
        public async Task UnbindRemovesTheBindingFromTheDocument()
        {
            using var revit = new RevitSession();
            await SharedFile();
            await Manage("""{"op":"bind","sharedParameterName":"Circuit Note","bindingType":"Instance","categories":["OST_GenericModel"]}""");

            // Unbind also matches the name regardless of case.
            Assert.True((bool)(await Manage("""{"op":"unbind","parameter":"circuit note"}"""))["removed"]);
            // An empty ParameterBindings shows that no binding is left in the document.
            Assert.Empty(revit.Document.ParameterBindings);
            // A second unbind finds nothing to remove and fails.
            Assert.Equal("ProjectParameterNotFound", (await Fail("manage_parameters", """{"op":"unbind","parameter":"Circuit Note"}""")).Kind());
        }
    }
}
