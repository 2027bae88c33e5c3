/*
 * Gives a change-family dialog its fixed labels and the current family and type. It offers a
 * drill-down from groups to graphics to type names, a default type for each graphic, and a
 * selected graphic and type it can set. OnLoaded and OnGraphicSelected let the dialog notify the
 * model.
 */
using System.Collections.Generic;

namespace ZallaNix.UIForm
{
    /// <summary>What the change-family dialog reads and sets: labels, groups, graphics and types.</summary>
    public interface IChangeFamilyModel
    {
        string Title { get; }
        string GroupLabel { get; }
        string GraphicLabel { get; }
        string TypeLabel { get; }
        string PlacementKey { get; }
        bool ShowCurrentFamilyType { get; }
        string CurrentFamily { get; }
        string CurrentType { get; }
        IReadOnlyList<GraphicGroupVM> Groups { get; }
        GraphicChoiceVM SelectedGraphic { get; set; }
        string SelectedType { get; set; }
        IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group);
        IReadOnlyList<string> TypesFor(GraphicChoiceVM graphic);
        string DefaultTypeFor(GraphicChoiceVM graphic);
        void OnLoaded();
        void OnGraphicSelected(GraphicChoiceVM graphic);
    }
}
