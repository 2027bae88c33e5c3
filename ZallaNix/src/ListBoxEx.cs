using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    class ListBoxEx : ListBox
    {
        private static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof(ObservableCollection<string>), typeof(ListBoxEx));

        public ObservableCollection<string> SelectedItems
        {
            get { return (ObservableCollection<string>)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        /// <summary>
        /// Mirrors the selection into the string collection. base.OnSelectionChanged is called first,
        /// and items that are not strings make Cast throw.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItems != null)
            {
                SelectedItems.Clear();
                base.SelectedItems.Cast<string>().ToList().ForEach(SelectedItems.Add);
            }
        }
    }
}
