using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace ZallaNix.Tests.Engine
{
    /// <summary>A new customization folder gets the shipped single-line files it lacks. (Sets HOME, so it runs in the collection that runs alone.)</summary>
    [Collection("Revit")]
    public class CustomizationFolderTests
    {
        [Fact]
        public void FeederGraphicsLoadFromAFreshCustomizationFolderAndAUsersFileIsKept()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            string temp = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("HOME", temp);
            try
            {
                string mine = Path.Combine(temp, "Documents", "DorleRa Software", "ElectroBIM", "Customization", OneLineDiagram.EquipmentFileName);
                Directory.CreateDirectory(Path.GetDirectoryName(mine));
                File.WriteAllText(mine, "mine");

                Assert.True(OneLineDiagram.FeederGraphics.Load(new Document(new Application("2026"), "Tower")));
                Assert.Empty(OneLineDiagram.FeederGraphics.GroupList);
                Assert.Equal("mine", File.ReadAllText(mine));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
                Directory.Delete(temp, true);
            }
        }
    }
}
