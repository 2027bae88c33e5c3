using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;

using System.Windows.Data;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using Binding = System.Windows.Data.Binding;
using DataGridDM = ZallaNix.UIForm.Custom.DataGridDM;

namespace ZallaNix.UIForm {
    /// <summary>
    /// Interaction logic for SelectSharedParam.xaml
    /// </summary>
    public partial class SelectSharedParamView : Window {
        public SelectSharedParamView(SelectSharedParamViewModel vm) {
            InitializeComponent();

            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
            HasSelectionBeenCentered = false;
        }

        private void Window_Closing(object sender, CancelEventArgs e) {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e) {
            WPFUtil.LoadPlacement(this, "", true);
        }

        /// <summary>
        /// Setting DialogResult on a modal window closes it, and ShowDialog returns true.
        /// </summary>
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            DialogResult = true;
        }

        private void dataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            DialogResult = true;
        }

        /// <summary>
        /// Makes the grid scroll to the selected row only once, for the first selection after
        /// loading. Later clicks and filter changes do not scroll.
        /// </summary>
        private bool HasSelectionBeenCentered { get; set; }

        private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (!HasSelectionBeenCentered) {
                HasSelectionBeenCentered = true;
                var dg = sender as DataGridDM;
                if (dg != null) {
                    if (dg.SelectedItem != null) {
                        dg.ScrollToCenterOfView(dg.SelectedItem);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The ViewModel for the SelectSharedParamView dialog.
    /// 
    /// Here is an example, that takes a SelectSharedParamModel (which is application specific),
    ///   but exposes all the properties that WPF needs
    /// </summary>
    public class SelectSharedParamViewModel : ViewModelBase {
        public SelectSharedParamViewModel(SelectSharedParamModel _model) {
            Model = _model;

            // Initialize to create a list of size based on model
            parameterItemsSource = new UIForm.Custom.ParentObservableCollection<SharedParameter_Select_Row>();
            foreach (var m in Model.ParameterList) {
                parameterItemsSource.Add(new SharedParameter_Select_Row(m));
            }

            // The selected row is a separate wrapper around the model's parameter, not one of the
            // objects in parameterItemsSource.
            parameterSelectedItem = null;
            // With no preset selection, the first parameter is chosen and written back to the
            // model. With an empty list, nothing is selected.
            if (Model.ParameterList.Count > 0 && Model.SelectedParameter == null) {
                Model.SelectedParameter = Model.ParameterList.First();
                parameterSelectedItem = new SharedParameter_Select_Row(Model.SelectedParameter);
                parameterSelectedItem.IsSelected = true;
            } else if (Model.SelectedParameter != null) {
                parameterSelectedItem = new SharedParameter_Select_Row(Model.SelectedParameter);
                parameterSelectedItem.IsSelected = true;
            }

            // Set focus to TextBox on list view and provide user item
            FilterTextIsFocused = true;
            // The second assignment, while the value is already true, pushes false and then true
            // through notifications. A binding that reacts to a change therefore fires again.
            FilterTextIsFocused = true;

            NoteIsVisible = false;
        }

        // Notes
        public bool NoteIsVisible { get; set; }

        public string NoteText { get; set; }

        // Filter Text
        private string filterText { get; set; }

        /// <summary>
        /// The getter turns null into "", so the filter's Contains call always has a string.
        /// </summary>
        public string FilterText {
            get {
                if (filterText == null) {
                    filterText = "";
                }

                return filterText;
            }
            set {
                filterText = value;
                // Only ParameterItemsSource is announced, and that makes the grid re-read a
                // freshly filtered collection.
                RaisePropertyChanged("ParameterItemsSource");
            }
        }

        //This is to capture the keystoke to send to filter box focus
        private bool _filterTextIsFocused { get; set; }

        public bool FilterTextIsFocused {
            get {
                return _filterTextIsFocused;
            }
            // Assigning the current value first raises the opposite value. Every assignment
            // therefore shows up as a change to the binding.
            set {
                if (_filterTextIsFocused == value) {
                    _filterTextIsFocused = !value;
                    RaisePropertyChanged("FilterTextIsFocused");
                }

                _filterTextIsFocused = value;
                RaisePropertyChanged("FilterTextIsFocused");
            }
        }

        // Main Family Parameter List
        private UIForm.Custom.ParentObservableCollection<SharedParameter_Select_Row> parameterItemsSource { get; set; }

        public UIForm.Custom.ParentObservableCollection<SharedParameter_Select_Row> ParameterItemsSource {
            get {
                // A new collection is built on every read. Rows are filtered by
                // dmSharedParameter.Name, case-insensitively, and then ordered by ParameterName.
                // An empty filter keeps every row, because Contains("") is true.
                return new UIForm.Custom.ParentObservableCollection<SharedParameter_Select_Row>(
                    parameterItemsSource
                    .Where(x => x.dmSharedParameter.Name.ToUpperInvariant().Contains(FilterText.ToUpperInvariant()))
                    .ToList()
                    .OrderBy(x => x.ParameterName)
                );
            }
        }

        //Keep track of the selected parameter set
        private SharedParameter_Select_Row parameterSelectedItem;

        public SharedParameter_Select_Row ParameterSelectedItem {
            get {
                return parameterSelectedItem;
            }
            set {
                parameterSelectedItem = value;
                //null items don't "unhighlight" when select a row if we don't do this
                if (parameterSelectedItem != null) {
                    parameterSelectedItem.IsSelected = false;
                    Model.SelectedParameter = parameterSelectedItem.dmSharedParameter;
                }

                RaisePropertyChanged("ParameterSelectedItem");
            }
        }

        // Model holding the parameter list and the selection
        private SelectSharedParamModel Model { get; }

        // Dialog for Result
        private bool? _dialogResult;

        /// <summary>
        /// Null means undecided. OK sets true and Cancel sets false.
        /// </summary>
        public bool? DialogResult {
            get { return _dialogResult; }
            set {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        //OK Button
        #region OKButton

        private System.Windows.Input.ICommand _cmdOK;

        public System.Windows.Input.ICommand CmdOK {
            get {
                // Created on first use, so the same command instance is returned every time.
                if (_cmdOK == null) _cmdOK = new RelayCommand(p => BtnOK());
                return _cmdOK;
            }
        }

        private void BtnOK() {
            DialogResult = true;
        }

        #endregion OKButton

        //Cancel Button
        #region CancelButton

        private ICommand _cmdCancel;

        public ICommand CmdCancel {
            get {
                if (_cmdCancel == null) _cmdCancel = new RelayCommand(p => BtnCancel());
                return _cmdCancel;
            }
        }

        private void BtnCancel() {
            DialogResult = false;
        }

        #endregion CancelButton

        /// <summary>
        /// Specific notes definitions from shared parameters set
        /// </summary>
        public class SpecialNotes {
            public static string MLO {
                get => "Main Disconnect Type: Parameter must be an integer:\n\t0 = Main lugs only\n\t1 = Breaker\n\t2 = Fused switch";
            }
        }
    }

    /// <summary>
    /// The model for the SelectSharedParamView.
    /// 
    /// This model holds the list of valid parameters to choose from and the selected one.
    /// </summary>
    public class SelectSharedParamModel {
        /// <summary>
        /// Constructor
        /// </summary>
        public SelectSharedParamModel(Autodesk.Revit.DB.Document doc, string guidName = null) {
            // Parameters the wrapper marks invalid are dropped. The rest keep the family manager's
            // order and are not sorted here.
            ParameterList = new List<DMSharedParameterClass>();

            //Only save family instance parameters
            foreach (var p in doc.FamilyManager.Parameters) {
                var newParam = new DMSharedParameterClass(doc, (Autodesk.Revit.DB.FamilyParameter)p);
                if (newParam.IsValid) {
                    ParameterList.Add(newParam);
                }
            }

            //Start with no parameter selected
            SelectedParameter = null;

            //if guidString is valid, then turn the selected parameter to the one that matches guidName
            if (ParameterList.Any(x => x.Name == guidName)) { SelectedParameter = ParameterList.First(x => x.Name == guidName); }
        }

        //Appropriate for assigning existing values already on a Revit element
        public SelectSharedParamModel(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.FamilyInstance fi, string guidName = null) {
            ParameterList = new List<DMSharedParameterClass>();

            //Save family parameters and family instance parameters
            foreach (var p in fi.Symbol.GetOrderedParameters()) {
                var newParam = new DMSharedParameterClass(fi, p, false);
                if (newParam.IsValid) {
                    ParameterList.Add(newParam);
                }
            }
            foreach (var p in fi.GetOrderedParameters()) {
                var newParam = new DMSharedParameterClass(fi, p, true);
                if (newParam.IsValid) {
                    ParameterList.Add(newParam);
                }
            }

            //Sort for presentation
            using (var nc = new DMUtil.NaturalComparer()) {
                // Sorting happens before the lookup. The selection is held by reference, so the
                // sort does not change which parameter is chosen.
                this.ParameterList.Sort(nc);
            }

            //Start with no parameter selected
            SelectedParameter = null;

            //if guidString is valid, then turn the selected parameter to the one that matches guidName
            if (ParameterList.Any(x => x.SaveString == guidName)) { SelectedParameter = ParameterList.First(x => x.SaveString == guidName); }
        }

        /// <summary>
        /// DMSharedParameterClass are stored here from the Revit document
        /// </summary>
        public List<DMSharedParameterClass> ParameterList { get; private set; }

        /// <summary>
        /// Keeps track of the nth selected parameter in the list
        /// </summary>
        public DMSharedParameterClass SelectedParameter {
            get;
            set;
        }
    }
}
