/*
 * Drives the one-line diagram tools of the MCP server and the family editor model, using drafting
 * views, family documents and catalog files written into the customization folder. Diagram sets up
 * a project with a drafting view. WithFeeders and the equipment test write a feeders or equipment
 * catalog and restore whatever file was there before. PanelFamily opens an equipment family whose
 * Standard type is numbered 1 and which has OCP-Breaker loaded. The tool tests check the groups,
 * graphics and types listed from these inputs, and the error kinds returned for elements, views or
 * graphics of the wrong kind or with nothing to act on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.Customization;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.MepKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>
    /// The one-line tools as far as they run here: most reach DistributionEquipment, whose static
    /// state names a WindowsBase type that does not exist at run time on this platform. The
    /// single-line graphic reads of a family document do not.
    /// </summary>
    [Collection("Revit")]
    public class MepOneLineTests
    {
        /// <summary>A set-up project with a 1:12 drafting view.</summary>
        private static ViewDrafting Diagram(RevitSession s) => s.Fill(doc =>
        {
            ElectricalSchemas.SetIsDMERTProject(doc, true);
            var view = ViewDrafting.Create(doc, new ViewFamilyType(doc, ViewFamily.Drafting).Id);
            view.Name = "One-Line";
            view.Scale = 12;
            return view;
        });

        /// <summary>Runs <paramref name="body"/> with a feeder catalog of two groups in the customization folder, then puts back what was there.</summary>
        private static async Task WithFeeders(Func<Task> body, string moreLines = "")
        {
            string path = Path.Combine(UserOptions.CustomizationPath(), OneLineDiagram.FeedersFileName);
            // Any existing catalog is kept as bytes so it can be put back exactly, and if there
            // was none the written file is deleted afterwards.
            byte[] kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // The catalog is tab-separated. Each TYPE line gives a number, a group name and a
            // kind, and each GRAPHIC line gives a name, a family file and the number of its TYPE.
            // moreLines is appended after these.
            File.WriteAllText(path, "*META\tfeeders\nVERSION\t1\nTYPE\t1\tBreakers\tOCP\nGRAPHIC\tBreaker\tOCP-Breaker\t1\n"
                + "TYPE\t2\tTags\tID\nGRAPHIC\tHex Tag\tID-Hex\t2\n" + moreLines);
            try
            {
                await body();
            }
            finally
            {
                if (kept == null) File.Delete(path);
                else File.WriteAllBytes(path, kept);
            }
        }

        /// <summary>An open equipment family whose type Standard the product has numbered, with the detail family OCP-Breaker loaded in it.</summary>
        private static void PanelFamily(RevitSession s)
        {
            var fam = new Document(s.Document.Application, "Panelboard", true);
            using var t = new Transaction(fam, "family");
            t.Start();
            fam.OwnerFamily.FamilyCategory = fam.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalEquipment);
            fam.FamilyManager.NewType("Standard");
            // The family info maps the type name Standard to 1 and is saved inside the
            // transaction, before the commit.
            var info = ElementInfo.GetFamilyInfo(fam.OwnerFamily);
            info.SetInt(DMFamily.TypeName("Standard"), 1);
            info.SaveDuringTransaction();
            // Symbol loads OCP-Breaker into the family as a detail component, so the ocp slot has
            // a family to list.
            Symbol(fam, "OCP-Breaker", BuiltInCategory.OST_DetailComponents);
            t.Commit();
        }

        [Fact]
        public async Task ListFeederGraphicsReadsTheCatalogInTheCustomizationFolder()
        {
            using var s = new RevitSession("Mep feeder catalog");
            Diagram(s);
            await WithFeeders(async () =>
            {
                // The graphic is requested in lower case as "hex tag" and still finds Hex Tag with
                // file ID-Hex.
                var list = await Ok("list_feeder_graphics", "{\"graphic\":\"hex tag\"}");
                // The catalog kinds OCP and ID are reported as ocp and feederId, in file order.
                Assert.Equal(new[] { "ocp", "feederId" }, list["groups"].Select(g => (string)g["kind"]));
                Assert.Equal("OCP-Breaker", (string)list["groups"][0]["graphics"].Single()["file"]);
                Assert.Equal("ID-Hex", (string)list["graphic"]["file"]);
                // Fuse has no GRAPHIC line, so the lookup fails.
                Assert.Equal("GraphicNotFound", Kind(await Fail("list_feeder_graphics", "{\"graphic\":\"Fuse\"}")));
            });
        }

        [Fact]
        public async Task ListSingleLineGraphicsListsAFamilySlotsGraphicsAfterNone()
        {
            using var s = new RevitSession("Mep family graphics");
            PanelFamily(s);
            await WithFeeders(async () =>
            {
                var graphics = (await Ok("list_single_line_graphics", "{\"slot\":\"ocp\"}"))["graphics"];
                // None is listed first, then the one ocp graphic from the catalog with its group
                // and family file.
                Assert.Equal(new[] { "None", "Breaker" }, graphics.Select(g => (string)g["graphic"]));
                Assert.Equal(("Breakers", "OCP-Breaker"), ((string)graphics[1]["group"], (string)graphics[1]["file"]));
            });
        }

        [Fact]
        public void TheFamilyEditorModelLeavesTheLoadedPanelGraphicsAlone()
        {
            string path = Path.Combine(UserOptions.CustomizationPath(), OneLineDiagram.EquipmentFileName);
            byte[] kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // Three types in the order Panels, Transformers, Motors, with kinds PANEL, TRANSFORMER
            // and OTHER.
            File.WriteAllText(path, "*META\tequipment\nVERSION\t1\nTYPE\t1\tPanels\tPANEL\nONE-LINE\tPanel\tSLD-Panel\t1\n"
                + "TYPE\t2\tTransformers\tTRANSFORMER\nONE-LINE\tTransformer\tSLD-Xfmr\t2\nTYPE\t3\tMotors\tOTHER\nONE-LINE\tMotor\tSLD-Motor\t3\n");
            try
            {
                var model = new UIForm.EditFamilyModel(new Document(new Autodesk.Revit.ApplicationServices.Application("2026"), "Panelboard", true));
                // The model lists the panel, then the OTHER motor, then the transformer, which is
                // not the catalog order.
                Assert.Equal(new[] { "SLD-Panel", "SLD-Motor", "SLD-Xfmr" }, model.oneLineOneLines.Select(g => g.File));
                // Building the model must leave the shared panel list holding just the panel
                // graphic.
                Assert.Equal("SLD-Panel", OneLineDiagram.EquipmentGraphics.OneLineListPanel.Single().File);
            }
            finally
            {
                if (kept == null) File.Delete(path);
                else File.WriteAllBytes(path, kept);
            }
        }

        [Fact]
        public void UpdatingTheFamilysGraphicsReachesTheLaterTemplatesOfATypeWhoseFirstIsShared()
        {
            var fam = new Document(new Autodesk.Revit.ApplicationServices.Application("2026"), "Panelboard", true);
            using (var t = new Transaction(fam, "family"))
            {
                t.Start();
                var info = ElementInfo.GetFamilyInfo(fam.OwnerFamily);
                // Types A and B both use SLD-Panel as their first one-line family and differ only
                // in their OCP family.
                foreach (var (ix, type, ocp) in new[] { (1, "A", "OCP-Fuse"), (2, "B", "OCP-Breaker") })
                {
                    fam.FamilyManager.NewType(type);
                    info.SetInt(DMFamily.TypeName(type), ix);
                    info.SetBool(ix, ElementInfo.FamilyFields.bIsTypeConfigured, true);
                    info.SetInt(ix, OneLineDiagram.OneLineFieldName.iOneLineFamily0, OneLineDiagram.OneLineFieldValue.iCustom);
                    info.SetString(ix, OneLineDiagram.OneLineFieldName.sOneLineFamily0, "SLD-Panel");
                    info.SetInt(ix, OneLineDiagram.OCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iCustom);
                    info.SetString(ix, OneLineDiagram.OCPFieldName.sFamily, ocp);
                }
                info.SaveDuringTransaction();
                t.Commit();
            }
            // cache_FamilySymbolList is read inside the Caches scope that the update runs in.
            using (new OneLineDiagram.Caches())
            {
                UIForm.EditFamilyModel.UpdateSLDFamilies(fam);
                // OCP-Breaker belongs only to B, whose first family was already met through A, so
                // its presence shows that later templates are still collected. Ordinal sorting
                // makes the comparison independent of dictionary order.
                Assert.Equal(new[] { "OCP-Breaker", "OCP-Fuse", "SLD-Panel" }, OneLineDiagram.cache_FamilySymbolList.Keys.OrderBy(k => k, StringComparer.Ordinal));
            }
        }

        [Fact]
        public async Task ListSingleLineTypesListsTheTypesOfTheGraphicsFamily()
        {
            using var s = new RevitSession("Mep family graphic types");
            PanelFamily(s);
            await WithFeeders(async () =>
            {
                var types = await Ok("list_single_line_types", "{\"slot\":\"ocp\",\"graphic\":\"Breaker\"}");
                Assert.Equal("OCP-Breaker", (string)types["file"]);
                Assert.Equal("Standard", (string)types["types"].Single());
            });
        }

        [Fact]
        public async Task EditFeederGraphicsRefusesToEditTheGraphicOfAPlainLine()
        {
            using var s = new RevitSession("Mep feeder segment");
            var view = Diagram(s);
            var segment = s.Fill(doc =>
            {
                // A Feeder Line instance in the view, with its segment length parameter set to 2
                // and flagged bOneLineFeeder, forms a plain feeder line with no graphic on it.
                var fi = doc.Create.NewFamilyInstance(XYZ.Zero, Symbol(doc, "Feeder Line", BuiltInCategory.OST_DetailComponents, OneLineDiagram.SegmentLength), view);
                fi.LookupParameter(OneLineDiagram.SegmentLength).Set(2.0);
                var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                info.SetBool("bOneLineFeeder", true);
                info.SaveDuringTransaction();
                return fi;
            });

            // Each op string carries its own closing quote, and move adds its distance field, so
            // the concatenation yields valid JSON. Every op must be refused, and the segment must
            // still exist afterwards.
            foreach (string op in new[] { "remove\"", "flip\"", "move\",\"distance\":1" })
                Assert.Equal("NoGraphic", Kind(await Fail("edit_feeder_graphics", "{\"op\":\"" + op + ",\"segmentId\":" + segment.Id.Value + "}")));
            Assert.True(segment.IsValidObject);
        }

        [Fact]
        public async Task EditOneLineRefusesAFeederScheduleForAViewWithoutFeederIds()
        {
            using var s = new RevitSession("Mep feeder schedule");
            var view = Diagram(s);

            // The new view has no feeder IDs placed on it, so inserting a feeder schedule is
            // refused.
            var refused = await Fail("edit_one_line", "{\"op\":\"insert_feeder_schedule\",\"viewId\":" + view.Id.Value + ",\"location\":{\"x\":0,\"y\":0}}");
            Assert.Equal("NoFeederIds", Kind(refused));
        }

        [Fact]
        public async Task DiagramToolsRefuseElementsOfTheWrongKind()
        {
            using var s = new RevitSession("Mep wrong kinds");
            var view = Diagram(s);
            // A level is none of the kinds these tools accept, and it is used both as a panel and
            // as a view.
            var level = s.Fill(doc => Level.Create(doc, 0));

            Assert.Equal("NotAPanel", Kind(await Fail("generate_one_line", "{\"panelId\":" + level.Id.Value + ",\"viewId\":" + view.Id.Value + "}")));
            Assert.Equal("NotADraftingView", Kind(await Fail("describe_one_line_view", "{\"viewId\":" + level.Id.Value + "}")));
            // The drafting view is the wrong kind where a graph is expected.
            Assert.Equal("NotAGraph", Kind(await Fail("edit_coordination_graphs", "{\"op\":\"delete\",\"graphId\":" + view.Id.Value + "}")));
        }

        [Fact]
        public async Task ListFeederGraphicsKeepsTheFirstGroupOfARepeatedTypeId()
        {
            using var s = new RevitSession("Mep feeder catalog repeated id");
            Diagram(s);
            // moreLines adds a second TYPE numbered 2, and the repeated number adds no third
            // group, so only the ocp and feederId kinds remain.
            await WithFeeders(async () =>
                Assert.Equal(new[] { "ocp", "feederId" }, (await Ok("list_feeder_graphics", "{}"))["groups"].Select(g => (string)g["kind"])),
                "TYPE\t2\tMore tags\tID\n");
        }
    }
}
