// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.UI
{
    /// <summary>A recorded ribbon item. The images are kept as given (the host draws no ribbon).</summary>
    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
        }

        public string Name { get; }

        public string ItemText { get; set; }

        public bool Visible { get; set; } = true;

        public object LargeImage { get; set; }

        public object Image { get; set; }

        internal static RibbonItem Create(RibbonItemData data)
        {
            if (data is SplitButtonData split) return new SplitButton(split);
            if (data is PulldownButtonData pulldown) return new PulldownButton(pulldown);
            return new PushButton((PushButtonData)data);
        }
    }
}
