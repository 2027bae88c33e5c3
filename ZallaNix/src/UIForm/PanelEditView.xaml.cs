/*
 * Shows the panel edit window and routes its buttons to Revit commands. The view model gets the
 * note text boxes, and window placement is restored on load and saved on closing. Until
 * Window_Loaded runs, List_Changed ignores list events; once the dispatcher is idle, the view
 * model is flagged as loaded and raises all its properties. PanelEditCommandFromOther shows the
 * window modally inside a transaction group and assimilates the group afterwards only if it is
 * still started.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PanelScheduleMakerNS;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for PanelEdit.xaml
    /// </summary>
    public partial class PanelEditView : Window
    {
        PanelEditViewModel _vm;
        bool _isLoading = true;

        public PanelEditView(PanelEditViewModel vm)
        {
            InitializeComponent();

            _vm = vm;

            // The view model is handed the header and footer note text boxes themselves, not bound
            // values.
            vm.panelScheduleHeaderNoteControl = header_note_tb;
            vm.panelScheduleFooterNoteControl = footer_note_tb;

            this.DataContext = vm;

            ConductorAmps.cb.FontFamily = new System.Windows.Media.FontFamily("Courier New");
            ConductorAmps2.cb.FontFamily = new System.Windows.Media.FontFamily("Courier New");

            WPFUtil.SetRevitAsOwner(this);

            Loaded += Window_Loaded;
        }


        public void Tree_Changed()
        {
            _vm.TreeList_Changed();
        }
        public void List_Changed()
        {
            // Skipped while _isLoading is set, so selection events fired as the list fills during
            // load do not reach the view model.
            if (_isLoading) return;
            _vm.ListBoxList_Changed();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            WPFUtil.SavePlacement(mainGrid);
            panelList.SavePlacement();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(mainGrid);

            panelList.LoadPlacement();

            //UI loaded now.
            _isLoading = false;


            Loaded -= Window_Loaded;

            // ApplicationIdle priority defers the loaded flag and the full property refresh until
            // pending layout and rendering work has finished.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                _vm.isAfterWPFLoaded = true;
                _vm.RaisePropertyChanged_all();
            }), DispatcherPriority.ApplicationIdle);

        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            panelList.Focus();
        }

        private void CircuitEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPanels.Count < 1) return;

            Close();
            // Closes the window first, then passes the selected panels' element ids as integers to
            // the circuit editor.
            List<int> integers = _vm.SelectedPanels.Select(x=>x.fi.Id.GetIntValue()).ToList();
            EditCircuits.EditCircuitCommandWithPanelList(_vm.Model.Uidoc, integers);
        }

        private void InsertSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPanels.Count < 1) return;
            Close();

            PanelScheduleMakerOperations.Insert(_vm.Model.Uidoc, 
                _vm.SelectedPanels.Select(a=>a.fi).ToList());
        }

        /// <summary>
        /// Panel select(highlight) panel in revit
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPanels.Count < 1) return;
            Close();

            // Only the first selected panel is highlighted, even when several are selected.
            HighlightClass highlightClass = new HighlightClass(_vm.SelectedPanels.First().fi);
            highlightClass.Highlight();
        }

        private void ContentControl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A click on the content while fields are disabled shows the workshare warning instead
            // of doing nothing.
            if (_vm.AllFieldsIsEnabled == false)
            {
                _vm.ShowWorkshareWarning();
            }
        }

        /// <summary>
        /// Common code hosting PanelEdit for all other commands
        /// </summary>
        public static void PanelEditCommandFromOther(UIDocument uidoc, List<int> panel_id_list)
        {
            PanelEditModel model = new PanelEditModel(uidoc);

            PanelEditView win = null;

            PanelEditViewModel vm = new PanelEditViewModel(model, panel_id_list);
            win = new PanelEditView(vm);

            using (TransactionGroup t = new TransactionGroup(uidoc.Document, "Edit Panel"))
            {
                t.Start();
                if (t.GetStatus() != TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                    return;
                }

                win.ShowDialog();
                // Checked again after the dialog closes: if the group is no longer started, the
                // user is told changes may not have been saved and Assimilate is skipped.
                if (t.GetStatus() != TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved.\n\nTransaction Status: " + t.GetStatus().ToString());
                    return;
                }
                // Assimilate merges the transactions committed while the window was open into one
                // undo entry named Edit Panel.
                t.Assimilate();
            }
        }
    }

}
