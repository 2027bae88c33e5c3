using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Linq;

using ZallaNix.UIForm.Custom;


namespace ZallaNix {
    namespace UIForm {
        /// <summary>
        /// Interaction logic for SelectFromListWithFilter.xaml
        /// </summary>
        public partial class SelectFromListWithFilter : Window {
            /// <summary>
            /// Key under which the window's size and position are saved on close and restored on
            /// open.
            /// </summary>
            string RegistryName { get; set; }

            public SelectFromListWithFilter(string WindowLabel, string ListLabel, string _registryName, SelectFromListWithFilterViewModel vm) {
                InitializeComponent();

                WPFUtil.SetRevitAsOwner(this);

                // set labels
                this.Title = WindowLabel;
                this.lbList.Label = ListLabel;

                // set the data context (the ViewModel)
                this.DataContext = vm;

                RegistryName = _registryName;

                WPFUtil.SetRevitAsOwner(this);
            }

            private void Window_Closing(object sender, CancelEventArgs e) {
                WPFUtil.SavePlacement(this, RegistryName);
            }

            /// <summary>
            /// SourceInitialized is raised before the window is first shown, so the saved placement
            /// applies without a visible jump. Focus goes to the list so typing reaches it at once.
            /// </summary>
            private void Window_SourceInitialized(object sender, EventArgs e) {
                WPFUtil.LoadPlacement(this, RegistryName, true);
                this.lbList.Focus();
            }

            private void BtnOk_Click(object sender, RoutedEventArgs e) {
                this.DialogResult = true;
                this.Close();
            }

            /// <summary>
            /// DialogResult is left unset here, so ShowDialog returns false.
            /// </summary>
            private void BtnCancel_Click(object sender, RoutedEventArgs e) {
                this.Close();
            }

            /// <summary>
            /// Double-clicking a row accepts the current ActiveItem the same way OK does.
            /// </summary>
            private void lbList_MouseDoubleClickList(object sender, MouseButtonEventArgs e) {
                this.DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// The ViewModel for the SelectFromListWithFilter dialog.
        /// 
        /// Here is an example, that takes a SelectFromListModel (which is application specific),
        ///   but exposes all the properties that WPF needs, as well as extra ones for this "filter"
        ///   functionality.
        /// </summary>
        public class SelectFromListWithFilterViewModel : ViewModelBase {
            /// <summary>
            /// Stays null until TheList is first assigned. The setter relies on that null to know
            /// it is the first fill.
            /// </summary>
            private List<object> _theList;
            private string _filterText = "";

            public SelectFromListModel _model;

            public SelectFromListWithFilterViewModel(SelectFromListModel m) {
                _theList = null;
                _model = m;
            }

            /// <summary>
            /// When FilterText is updated (via data binding), raise notifications for both
            ///   FilterText and FilteredList.
            /// </summary>
            public string FilterText {
                get {
                    // Never returns null, so FilteredList can call string methods on it without a
                    // check.
                    return _filterText ?? "";
                }
                set {
                    _filterText = value;
                    RaisePropertyChanged("FilterText");
                    // FilteredList has no field of its own and is rebuilt from FilterText, so a
                    // text change must also announce it.
                    RaisePropertyChanged("FilteredList");
                }
            }

            /// <summary>
            /// This is the "raw" unfiltered list. When the list is updated, raise a notification.
            /// 
            /// If _theList was null before, the list is first populated. We initialize it to
            ///   the first item in the list. 
            /// 
            /// </summary>
            public List<object> TheList {
                get {
                    return _theList;
                }
                set {
                    // Only the first assignment seeds the model with the first element. Later
                    // assignments keep whatever the user picked. An empty first list leaves Item
                    // untouched.
                    bool wasListNull = (_theList == null);
                    _theList = value;
                    if (wasListNull) {
                        if (_theList.Count > 0) {
                            _model.Item = _theList[0];
                        }
                    }
                    RaisePropertyChanged("TheList");
                    RaisePropertyChanged("FilteredList");
                }
            }

            /// <summary>
            /// This is the list that is filtered (based on FilterText). A notification is raised
            ///   when FilterText or TheList changes.
            /// </summary>
            public List<object> FilteredList {
                get {
                    if (_theList == null) return null;
                    if (string.IsNullOrEmpty(FilterText)) return _theList;
                    // This is a case-insensitive substring match on ToString(). For example, "pan"
                    // keeps "Panel A". An empty filter returns the same list instance; otherwise a
                    // new list is built on every read.
                    return _theList.Where(x => x.ToString().ToUpperInvariant().Contains(FilterText.ToUpperInvariant())).ToList();
                }
            }

            /// <summary>
            /// The "currently selected item", which will be one of the objects in TheList.
            /// </summary>
            public object ActiveItem {
                get {
                    // The choice is kept on the model, so the caller reads it from there after the
                    // dialog closes.
                    return _model.Item;
                }
                set {
                    _model.Item = value;
                    RaisePropertyChanged("ActiveItem");
                }
            }
        }
    }
}
