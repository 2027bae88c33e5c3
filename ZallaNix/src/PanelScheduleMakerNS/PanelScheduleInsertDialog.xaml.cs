/*
 * A modal WPF window for choosing panels and a schedule template to insert. All of its state lives
 * in a PanelScheduleInsertViewModel built from the Revit document and bound as DataContext. After
 * the window closes with DialogResult true, the caller reads the results through the read-only
 * properties. OK and double-click close the window only when the view model's OK_isEnabled allows
 * it. The placement of the window and of treePanelList is restored while the window's source
 * initializes and saved while it closes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities;
using System;
using System.Collections.Generic;

namespace ZallaNix.PanelScheduleMakerNS
{
    public partial class PanelScheduleInsertDialog : System.Windows.Window
    {
        private readonly PanelScheduleInsertViewModel _vm;

        public PanelScheduleInsertDialog(Document doc)
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            _vm = new PanelScheduleInsertViewModel(doc);
            // The view model must exist before it becomes DataContext so that bindings resolve
            // against a filled object.
            this.DataContext = _vm;
        }

        public bool HasPanels => _vm.HasPanels;
        /// <summary>
        /// The panels come back in the chosen insert order, either alphabetical or distribution
        /// order, not in the order they were clicked.
        /// </summary>
        public List<FamilyInstance> SelectedPanels => _vm.SelectedPanelsInInsertOrder;
        public ScheduleSource SelectedScheduleSource => _vm.SelectedScheduleSource;
        public int InsertOrder => _vm.InsertOrder;

        private void Tree_Changed()
        {
            _vm.TreeList_Changed();
        }

        private void List_Changed()
        {
            _vm.ListBoxList_Changed();
        }

        private void TreeList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click while OK is disabled does nothing, so the dialog cannot confirm
            // without a valid choice.
            if (_vm.OK_isEnabled) DialogResult = true;
        }

        private void BtnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_vm.OK_isEnabled) return;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Placement is restored here, before the window is first shown, using the same empty
            // key that Window_Closing saves under.
            WPFUtil.LoadPlacement(this, "", true);
            treePanelList.LoadPlacement();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
            treePanelList.SavePlacement();
        }
    }
}
