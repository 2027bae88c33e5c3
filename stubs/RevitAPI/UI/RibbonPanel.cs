// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    /// <summary>A recorded panel: the tab it sits on (null for the Add-Ins tab) and its items.</summary>
    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string tabName, string name)
        {
            TabName = tabName;
            Name = name;
            Title = name;
        }

        public string TabName { get; }

        public string Name { get; }

        public string Title { get; set; }

        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = RibbonItem.Create(itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(params RibbonItemData[] itemData)
        {
            return itemData.Select(AddItem).ToList();
        }

        public IList<RibbonItem> GetItems() => _items.AsReadOnly();
    }
}
