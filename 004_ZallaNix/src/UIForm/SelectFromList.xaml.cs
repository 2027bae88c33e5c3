/*
 * Shows a generic list picker whose window title and list label are supplied by the caller, and
 * whose placement is saved and restored under the given registry name. The view model keeps the
 * chosen item in a separate model object, so the selection remains in that model after the window
 * closes. OK and double-click set DialogResult true; cancel just closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for SelectFromList.xaml
    /// </summary>
    public partial class SelectFromList : Window
    {
        private string RegistryName { get; set; }
        public SelectFromList(string WindowLabel, string ListLabel, string _registryName, SelectFromListViewModel vm)
        {
            this.InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            Title = WindowLabel;
            this.lbList.Label = ListLabel;
            DataContext = vm;
            RegistryName = _registryName;
            WPFUtil.SetRevitAsOwner(this);
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, RegistryName);
        }
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, RegistryName, true);
            lbList.Focus();
        }
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void lbList_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
            Close();
        }

    }

    public class SelectFromListViewModel : ViewModelBase
    {
        private List<object> _theList;
        public SelectFromListModel _model;
        public SelectFromListViewModel(SelectFromListModel m)
        {
            _theList = null;
            this._model = m;
        }

        public List<object> TheList
        {
            get
            {
                return _theList;
            }
            set
            {
                // Only the first assignment, made while the list is still null, preselects its
                // first item; later assignments keep the current item. Example: setting [a, b]
                // selects a, then setting [c] leaves a selected even though it is no longer
                // listed.
                bool first = (_theList == null);
                _theList = value;
                if (first)
                {
                    // An empty first list leaves the model's Item as it was.
                    if (_theList.Count > 0)
                    {
                        this._model.Item = _theList[0];
                    }
                }
                // The change notice is raised after the field is assigned, so a bound list reads
                // the new value.
                this.RaisePropertyChanged("TheList");
            }
        }
        /// <summary>
        /// Reads and writes straight through to the model, so a value already set on the model
        /// shows as the active item.
        /// </summary>
        public object ActiveItem
        {
            get
            {
                return _model.Item;
            }
            set
            {
                _model.Item = value;
                this.RaisePropertyChanged("ActiveItem");
            }
        }
    }

    public class SelectFromListModel
    {
        private object _item;
        public SelectFromListModel()
        {
            _item = null;
        }
        public object Item
        {
            get { return _item; }
            set
            {
                _item = value;
            }
        }
    }
}
