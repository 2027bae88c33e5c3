using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm.Custom
{
    /// <summary>The grid the dialogs use: a DataGrid that can center a row in its view.</summary>
    public class DataGridDM : DataGrid
    {
        /// <summary>A copy of the selected rows, for a view model that takes several.</summary>
        public static readonly DependencyProperty SelectedItemsListProperty = DependencyProperty.Register("SelectedItemsList", typeof(IList), typeof(DataGridDM),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public IList SelectedItemsList
        {
            get { return (IList)GetValue(SelectedItemsListProperty); }
            set { SetValue(SelectedItemsListProperty, value); }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectedItemsList = SelectedItems.Cast<object>().ToList();
        }

        public void ScrollToCenterOfView(object item)
        {
            ScrollIntoView(item);
            // Row virtualization scrolls by items, so the offset is a row index.
            if (GetTemplateChild("DG_ScrollViewer") is ScrollViewer viewer && viewer.CanContentScroll)
                viewer.ScrollToVerticalOffset(Math.Max(0, Items.IndexOf(item) - viewer.ViewportHeight / 2));
        }
    }
}
