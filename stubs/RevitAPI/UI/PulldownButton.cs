// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public class PulldownButton : RibbonItem
    {
        private readonly List<PushButton> _items = new List<PushButton>();

        internal PulldownButton(PulldownButtonData data)
            : base(data)
        {
        }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            _items.Add(button);
            return button;
        }

        /// <summary>A separator is only drawn; nothing is recorded.</summary>
        public void AddSeparator()
        {
        }

        public IList<PushButton> GetItems() => _items.AsReadOnly();
    }
}
