using System;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>The project content Revit makes that the stand-in gives no public way to make.</summary>
    internal static class DocsKit
    {
        /// <summary>An element Revit itself makes (a phase, a link...): built through its non-public constructor.</summary>
        public static T Made<T>(params object[] args) =>
            (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, args, null);

        public static void Set(object target, string property, object value) =>
            target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.SetValue(target, value);

        public static void SetTypeId(Element e, ElementId typeId) =>
            typeof(Element).GetMethod("SetTypeId", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(e, new object[] { typeId });

        public static ElementId Id(JToken id) => new ElementId((long)id);

        /// <summary>A floor plan on a new level.</summary>
        public static ViewPlan Plan(Document doc, string name, double elevation = 0)
        {
            var level = Level.Create(doc, elevation);
            level.Name = "Level " + elevation;
            var plan = ViewPlan.Create(doc, new ViewFamilyType(doc, ViewFamily.FloorPlan).Id, level.Id);
            plan.Name = name;
            return plan;
        }
    }
}
