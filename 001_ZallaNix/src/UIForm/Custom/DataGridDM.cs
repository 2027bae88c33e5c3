using System;
using System.Windows.Controls;

namespace ZallaNix.UIForm.Custom
{
    /// <summary>The grid the dialogs use: a DataGrid that can center a row in its view.</summary>
    public class DataGridDM : DataGrid
    {
        public void ScrollToCenterOfView(object item)
        {
            ScrollIntoView(item);
            // Row virtualization scrolls by items, so the offset is a row index.
            if (GetTemplateChild("DG_ScrollViewer") is ScrollViewer viewer && viewer.CanContentScroll)
                viewer.ScrollToVerticalOffset(Math.Max(0, Items.IndexOf(item) - viewer.ViewportHeight / 2));
        }
    }
}
