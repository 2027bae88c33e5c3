/*
 * Wraps a tree and a list in one control and re-raises their double-click and selection-changed
 * events as its own public events, so a host form subscribes to the panel instead of reaching into
 * its children. The placement of the element named treeList is saved and restored through WPFUtil
 * with an empty key.
 */
using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZallaNix.UIForm;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for PanelTreeListMulti.xaml
    /// </summary>
    public partial class PanelTreeListMulti : UserControl
    {
        public PanelTreeListMulti()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sends keyboard focus to the tree rather than to the panel itself, and returns whether
        /// the tree took it.
        /// </summary>
        public bool Focus()
        {
            return tree.Focus();
        }

        public event MouseButtonEventHandler MouseDoubleClickTree;
        private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Re-raised with this panel as sender, so handlers see the panel rather than the tree;
            // the null-conditional call does nothing when no handler is subscribed.
            MouseDoubleClickTree?.Invoke(this, e);
        }

        public event MouseButtonEventHandler MouseDoubleClickList;
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MouseDoubleClickList?.Invoke(this, e);
        }

        public event Action List_SelectedItemsChanged;
        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Raised with no arguments, so a subscriber must read the current selection itself.
            List_SelectedItemsChanged?.Invoke();
        }

        public event Action Tree_SelectedItemsChanged;
        private void Tree_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Tree_SelectedItemsChanged?.Invoke();
        }

        public void SavePlacement()
        {
            // Both placement methods hand treeList and an empty key to WPFUtil; the panel keeps no
            // placement state of its own.
            WPFUtil.SavePlacement(treeList, "");
        }

        public void LoadPlacement()
        {
            WPFUtil.LoadPlacement(treeList, "");
        }
    }
}
