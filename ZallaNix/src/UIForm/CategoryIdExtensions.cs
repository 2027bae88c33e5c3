using Autodesk.Revit.DB;

namespace ZallaNix
{
    internal static class CategoryIdExtensions
    {
        /// <summary>The display name of the built-in category a category id stands for.</summary>
        public static string MapToString(this ElementId categoryId) => LabelUtils.GetLabelFor((BuiltInCategory)categoryId.Value);
    }
}
