/*
 * Drives the project and session tools of the MCP server within a RevitSession whose active
 * project is titled Tower, checking the JSON each tool returns and the state it leaves behind.
 * Annex opens a second project in the same application, and RvtFile makes an empty file so a path
 * exists on disk. The async job tests work on the static AsyncJob state directly and reset it in
 * finally blocks, because every test shares it. Posted commands are checked through the session's
 * UIApplication.PostedCommands.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.MCP;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.DocsKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>The session and its projects: list_documents, get_running_revit_instances, async_status, open/create/save/close_project, close_revit, undo.</summary>
    [Collection("Revit")]
    public class DocsProjectTests
    {
        /// <summary>A second project open beside Tower, saved at <paramref name="path"/> when given.</summary>
        private static Document Annex(RevitSession revit, string path = null)
        {
            // Creating a Document on the session's application adds it beside Tower without making
            // it active.
            var annex = new Document(revit.UIApplication.Application, "Annex");
            // A PathName makes the annex look like a project saved at that path, which is what
            // open_project matches against.
            if (path != null) Set(annex, "PathName", path);
            return annex;
        }

        private static string RvtFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "docs-" + Guid.NewGuid().ToString("N") + ".rvt");
            // The empty file exists on disk, which is what create_project refuses to overwrite.
            File.WriteAllText(path, "");
            return path;
        }

        [Fact]
        public async Task ListDocumentsMarksTheActiveProject()
        {
            using var revit = new RevitSession();
            Annex(revit);
            var documents = (await Ok("list_documents"))["documents"];
            // Tower is listed first and active, and Annex second and inactive.
            Assert.Equal(new[] { ("Tower", true), ("Annex", false) },
                documents.Select(d => ((string)d["title"], (bool)d["isActive"])));
        }

        [Fact]
        public async Task RunningInstancesIsThisProcessWithItsActiveProject()
        {
            using var revit = new RevitSession();
            var instance = (await Ok("get_running_revit_instances")).Single();
            // The single instance is this test process, reporting Tower as its active document.
            Assert.Equal(Environment.ProcessId, (int)instance["processId"]);
            Assert.Equal("Tower", (string)instance["activeDocument"]["title"]);
        }

        [Fact]
        public async Task AsyncStatusReportsTheRunningJobAndResetClearsIt()
        {
            AsyncJob.Start("recalculate", new JObject { ["panel"] = "LP-1" });
            try
            {
                var running = await Ok("async_status");
                Assert.Equal(("running", "recalculate", "LP-1"), ((string)running["state"], (string)running["operation"], (string)running["panel"]));
                // Passing reset:true answers idle and also clears AsyncJob.IsRunning.
                Assert.Equal("idle", (string)(await Ok("async_status", """{"reset":true}"""))["state"]);
                Assert.False(AsyncJob.IsRunning);
            }
            finally
            {
                // The job state is static, so it is forced back to idle even when an assertion
                // fails.
                AsyncJob.ForceReset();
            }
        }

        [Fact]
        public void AResetJobsLateCompletionLeavesTheNextJobRunning()
        {
            // Start returns the job's number, which Complete takes to match a result to its job.
            long stuck = AsyncJob.Start("recalculate");
            AsyncJob.ForceReset();
            long next = AsyncJob.Start("generate_one_line");
            try
            {
                // The reset job finishing late with its old number must not complete or replace
                // the running job.
                AsyncJob.Complete(new JObject { ["success"] = true, ["scope"] = "whole" }, stuck);
                var status = AsyncJob.Status();
                Assert.Equal(("running", "generate_one_line"), ((string)status["state"], (string)status["operation"]));

                AsyncJob.Complete(new JObject { ["success"] = true, ["panelId"] = 7 }, next);
                // Completing with the current number stores the result as lastResult.
                Assert.Equal(7, (int)AsyncJob.Status()["lastResult"]["panelId"]);
            }
            finally
            {
                AsyncJob.ForceReset();
            }
        }

        [Fact]
        public async Task OpenProjectBringsAnAlreadyOpenProjectToTheFront()
        {
            using var revit = new RevitSession();
            string path = RvtFile();
            var annex = Annex(revit, path);
            using (var t = new Transaction(annex, "view"))
            {
                t.Start();
                // A drafting view named Notes gives the annex an active view to check once it
                // comes to the front.
                ViewDrafting.Create(annex, new ViewFamilyType(annex, ViewFamily.Drafting).Id).Name = "Notes";
                t.Commit();
            }

            var opened = await Ok("open_project", new JObject { ["filePath"] = path }.ToString());
            Assert.True((bool)opened["alreadyOpen"] && (bool)opened["activated"]);
            Assert.Same(annex, revit.UIApplication.ActiveUIDocument.Document);
            Assert.Equal("Notes", revit.UIApplication.ActiveUIDocument.ActiveView.Name);
            // There are still two documents, so the file was not opened a second time.
            Assert.Equal(2, revit.UIApplication.Application.Documents.Count());
        }

        [Fact]
        public async Task CreateProjectNeverOverwritesAFile()
        {
            using var revit = new RevitSession();
            var refused = await Fail("create_project", new JObject { ["savePath"] = RvtFile(), ["template"] = "Electrical.rte" }.ToString());
            Assert.Equal("FileExists", Kind(refused));
            // The refused call leaves Tower as the only open document.
            Assert.Single(revit.UIApplication.Application.Documents);
        }

        [Fact]
        public async Task SaveProjectSavesInPlaceOnlyAndNeedsAPath()
        {
            using var revit = new RevitSession();
            // Tower starts with no path, so saving in place is refused.
            Assert.Equal("ProjectHasNoPath", Kind(await Fail("save_project", "{}")));

            Set(revit.Document, "PathName", RvtFile());
            var unchanged = await Ok("save_project", "{}");
            // With a path but no changes nothing is written, and unchanged is reported.
            Assert.True(!(bool)unchanged["saved"] && (bool)unchanged["unchanged"]);

            var saveAs = await Fail("save_project", """{"saveAsPath":"/tmp/Other.rvt"}""");
            // Any saveAsPath is refused with this error code and kind.
            Assert.Equal((-32012, "SaveAsDisabled"), ((int)saveAs["code"], Kind(saveAs)));
        }

        [Fact]
        public async Task CloseProjectClosesABackgroundProjectButNotTheActiveOne()
        {
            using var revit = new RevitSession();
            Annex(revit);
            var closed = await Ok("close_project", """{"document":"Annex"}""");
            // A background project closes without saving, leaving only Tower.
            Assert.True((bool)closed["closed"] && !(bool)closed["saved"]);
            Assert.Equal(new[] { "Tower" }, revit.UIApplication.Application.Documents.Cast<Document>().Select(d => d.Title));

            Assert.Equal("DocumentIsActive", Kind(await Fail("close_project", """{"document":"Tower"}""")));
        }

        [Fact]
        public async Task CloseRevitIsGatedAndOtherwisePostsExit()
        {
            using var revit = new RevitSession();
            // Through the normal call path the tool is refused and nothing is posted.
            Assert.Equal("DangerousToolsDisabled", Kind(await Fail("close_revit", "{}")));
            Assert.Empty(revit.UIApplication.PostedCommands);

            // Calling the registered handler directly skips that refusal and posts ExitRevit.
            var exiting = await McpServerHost.Handlers["close_revit"](new JObject());
            Assert.True((bool)exiting["exiting"]);
            Assert.Equal(PostableCommand.ExitRevit, revit.UIApplication.PostedCommands.Single().Command);
        }

        [Fact]
        public async Task UndoPostsRevitsUndoForTheActiveDocument()
        {
            using var revit = new RevitSession();
            // The reply names the document that the undo is posted for.
            var posted = await Ok("undo");
            Assert.Equal("Tower", (string)posted["activeDocument"]);
            Assert.Equal(PostableCommand.Undo, revit.UIApplication.PostedCommands.Single().Command);
        }
    }
}
