using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>Reading a Model tool's refusal, and the families and content the Model tests set up.</summary>
    internal static class ModelKit
    {
        public static string Kind(this JToken error) => RevitSession.Kind(error);

        /// <summary>A family of the category, loaded with the given types (active), each instance carrying a length parameter "Mount Height".</summary>
        public static FamilySymbol[] Family(RevitSession revit, string name, BuiltInCategory category, params string[] types)
        {
            var family = new Document(null, name, true);
            using (var t = new Transaction(family, "family"))
            {
                t.Start();
                family.OwnerFamily.FamilyCategory = family.Settings.Categories.get_Item(category);
                family.FamilyManager.AddParameter("Mount Height", GroupTypeId.Geometry, SpecTypeId.Length, true);
                foreach (string type in types) family.FamilyManager.NewType(type);
                t.Commit();
            }
            var loaded = family.LoadFamily(revit.Document, null);
            return revit.Fill(doc => loaded.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id)).OrderBy(s => s.Id.Value)
                .Select(s => { s.Activate(); return s; }).ToArray());
        }

        public static FamilyInstance Place(RevitSession revit, FamilySymbol symbol, XYZ at, Level level = null) =>
            revit.Fill(doc => doc.Create.NewFamilyInstance(at, symbol, level, StructuralType.NonStructural));

        public static T Get<T>(this RevitSession revit, JToken id) where T : Element => (T)revit.Document.GetElement(new ElementId((long)id));

        /// <summary>A floor plan of a new level, made the active view.</summary>
        public static ViewPlan ActivePlan(RevitSession revit)
        {
            var plan = revit.Fill(doc => ViewPlan.Create(doc, new ViewFamilyType(doc, ViewFamily.FloorPlan).Id, Level.Create(doc, 0).Id));
            revit.UIApplication.ActiveUIDocument.ActiveView = plan;
            return plan;
        }
    }
}
