using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.Tests.Tools;

namespace ZallaNix.Tests.Engine
{
    /// <summary>
    /// Configuring a project marks it and binds the shared parameters of the file laid beside the add-in; it also loads
    /// the single-line customization files, seeded into the user's customization folder (process-wide, hence the collection).
    /// </summary>
    [Collection("Revit")]
    public class ConfigureProjectTests
    {
        [Fact]
        public void ConfiguringAProjectBindsTheSharedParametersToItsCategories()
        {
            var doc = new Document(new Application("2026"), "Tower");
            doc.Application.SharedParametersFilename = "user.txt";
            FamilyInstance panel, device;
            using (var t = new Transaction(doc, "setup"))
            {
                t.Start();
                var level = Level.Create(doc, 0);
                panel = ElectricalModel.Place(doc, ElectricalModel.Symbol(doc, "Panelboard", BuiltInCategory.OST_ElectricalEquipment), level, XYZ.Zero);
                device = ElectricalModel.Place(doc, ElectricalModel.Symbol(doc, "Receptacle", BuiltInCategory.OST_ElectricalFixtures), level, XYZ.Zero);
                t.Commit();
            }

            Assert.True(Main.ConfigureDocument(doc));

            Assert.True(ElectricalSchemas.CheckIfIsDMERTProject(doc));

            Assert.Equal("user.txt", doc.Application.SharedParametersFilename);
            Assert.Equal(StorageType.String, panel.get_Parameter(DMP.DMET_Fault_Display).StorageType);
            Assert.Equal(SpecTypeId.ApparentPower, panel.get_Parameter(DMP.DMEN_Transformer_VA).Definition.GetDataType());
            Assert.NotNull(device.get_Parameter(DMP.DMET_OCP_Setting_Description));
            Assert.Null(device.get_Parameter(DMP.DMET_Fault_Display));
        }
    }
}
