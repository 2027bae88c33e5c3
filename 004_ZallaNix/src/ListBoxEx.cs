/*
 * Extends ListBox so its selection can be bound as a collection of strings. Every selection change
 * rebuilds the bound collection from the base selection before the normal SelectionChanged event
 * is raised.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix
{
    // https://stackoverflow.com/questions/9874815/how-to-bind-selecteditems-in-a-listbox
    class ListBoxEx : ListBox
    {
        /// <summary>
        /// Hides the base SelectedItems with a string collection kept in a dependency property; it
        /// stays null until a caller or binding supplies one.
        /// </summary>
        public ObservableCollection<string> SelectedItems
        {
            get { return (ObservableCollection<string>)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        /// <summary>
        /// The base handler is called, so the SelectionChanged event is raised for this
        /// control.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (SelectedItems != null)
            {
                // Cleared and refilled on every change; Cast<string> throws InvalidCastException
                // if any selected item is not a string.
                SelectedItems.Clear();
                base.SelectedItems.Cast<string>().ToList().ForEach(new System.Action<string>(SelectedItems.Add));
            }
            base.OnSelectionChanged(e);
        }

        private static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof(ObservableCollection<string>), typeof(ListBoxEx));
    }
}
