/*
 * Lets the user pick one group name from a list: it wraps the names in a SelectGroupViewModel as
 * the data context, focuses the list on load, and restores and saves window placement.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class SelectGroupView : Window
    {
        public SelectGroupView(IEnumerable<string> groupNames)
        {
            InitializeComponent();
            DataContext = new SelectGroupViewModel(groupNames);
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            listGroups.Focus();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }
    }
}
