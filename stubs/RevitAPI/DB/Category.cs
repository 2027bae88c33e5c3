// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A built-in category of a document (its id is the BuiltInCategory value and its name the
    /// enum name) or a subcategory made with Categories.NewSubcategory.
    /// </summary>
    public class Category
    {
        private readonly Document document;

        internal Category(Document document, BuiltInCategory builtInCategory)
        {
            this.document = document;
            BuiltInCategory = builtInCategory;
            Id = new ElementId(builtInCategory);
            Name = builtInCategory.ToString();
            // CategoryType here is guessed from the enum name (Tag, Annotation, Dimension or
            // TitleBlock gives Annotation, anything else Model); Revit records each category's own
            // type, including analytical model and internal ones.
            CategoryType = Name.Contains("Tag") || Name.Contains("Annotation") || Name.Contains("Dimension") || Name.Contains("TitleBlock")
                ? CategoryType.Annotation : CategoryType.Model;
        }

        internal Category(Document document, Category parent, string name, ElementId id)
        {
            this.document = document;
            Parent = parent;
            Name = name;
            Id = id;
            BuiltInCategory = BuiltInCategory.INVALID;
            CategoryType = parent.CategoryType;
        }

        public ElementId Id { get; }

        public string Name { get; }

        public BuiltInCategory BuiltInCategory { get; }

        public CategoryType CategoryType { get; }

        public Category Parent { get; }

        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        public bool AllowsBoundParameters => Parent == null && CategoryType == CategoryType.Model;

        public bool CanAddSubcategory => Parent == null;

        /// <summary>
        /// Always false in this stub; Revit reports true for categories whose elements can be cut
        /// in section, such as walls.
        /// </summary>
        public bool IsCuttable => false;

        private readonly System.Collections.Generic.Dictionary<GraphicsStyleType, (int? Weight, ElementId Pattern)> lines =
            new System.Collections.Generic.Dictionary<GraphicsStyleType, (int?, ElementId)>();
        private Color lineColor;
        private Material material;

        private void Change(string what, Action undo)
        {
            document.CheckModifiable("Category." + what);
            document.Record(undo);
        }

        public Color LineColor
        {
            get => lineColor;
            set
            {
                var old = lineColor;
                Change("LineColor", () => lineColor = old);
                lineColor = value;
            }
        }

        public Material Material
        {
            get => material;
            set
            {
                var old = material;
                Change("Material", () => material = old);
                material = value;
            }
        }

        private (int? Weight, ElementId Pattern) Line(GraphicsStyleType type) =>
            lines.TryGetValue(type, out var l) ? l : (null, ElementId.InvalidElementId);

        private void SetLine(GraphicsStyleType type, (int?, ElementId) value)
        {
            var had = lines.TryGetValue(type, out var old);
            Change("SetLine", () => { if (had) lines[type] = old; else lines.Remove(type); });
            lines[type] = value;
        }

        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => Line(graphicsStyleType).Weight;

        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) => SetLine(graphicsStyleType, (lineWeight, Line(graphicsStyleType).Pattern));

        public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) => Line(graphicsStyleType).Pattern;

        public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) => SetLine(graphicsStyleType, (Line(graphicsStyleType).Weight, linePatternId));

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) =>
            document.Elements.OfType<GraphicsStyle>().FirstOrDefault(g => g.GraphicsStyleCategory?.Id == Id && g.GraphicsStyleType == graphicsStyleType);

        internal ForgeTypeId TypeId => new ForgeTypeId("category:" + Name + "-1.0.0");

        public BuiltInCategory GetBuiltInCategory() => BuiltInCategory;

        public static bool IsBuiltInCategory(ForgeTypeId categoryTypeId) =>
            categoryTypeId != null && categoryTypeId.TypeId.StartsWith("category:") && Enum.TryParse(UnitUtils.NameOf(categoryTypeId), out BuiltInCategory _);

        public static BuiltInCategory GetBuiltInCategory(ForgeTypeId categoryTypeId) =>
            IsBuiltInCategory(categoryTypeId) ? Enum.Parse<BuiltInCategory>(UnitUtils.NameOf(categoryTypeId)) : throw new Exceptions.ArgumentException("Not a built-in category.", nameof(categoryTypeId));

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);

        public static Category GetCategory(Document document, ElementId categoryId)
        {
            if (categoryId == null) return null;
            if (categoryId.Value < 0) return Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value) && categoryId.Value != -1 ? GetCategory(document, (BuiltInCategory)categoryId.Value) : null;
            return document.Settings.Categories.SelectMany(c => c.SubCategories).FirstOrDefault(c => c.Id == categoryId);
        }
    }
}
