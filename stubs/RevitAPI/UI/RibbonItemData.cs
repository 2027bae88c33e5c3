// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.UI
{
    /// <summary>What a ribbon item is made from; the panel copies it into the item it adds.</summary>
    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }

        public string Text { get; set; }

        public string ToolTip { get; set; }

        public void SetContextualHelp(ContextualHelp contextualHelp)
        {
        }
    }
}
