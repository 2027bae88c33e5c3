/*
 * A window that edits one or more selected panels through a PanelEditViewModel. The constructor
 * gives the view model the note text boxes, binds to it and registers a one-time Loaded handler.
 * Saved placement is restored in two steps: the window in SourceInitialized, the grid and panel
 * list in Loaded. All three are saved on closing. Until Loaded runs, list-change events are not
 * forwarded. Each action button closes the window, then starts another command on the selected
 * panels. PanelEditCommandFromOther runs the dialog inside a Revit TransactionGroup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    // Edit single panel or multiple panels and apply
    public partial class PanelEditView : Window
    {
        /// <summary>
        /// Stays true until Window_Loaded, so list changes raised while the list is set up and its
        /// placement restored never reach the view model.
        /// </summary>
        private bool _isLoading = true;
        private PanelEditViewModel _vm;
        public PanelEditView(PanelEditViewModel vm)
        {
            InitializeComponent();
            _vm = vm;

            // The view model keeps direct references to the header and footer note text boxes.
            vm.panelScheduleHeaderNoteControl = header_note_tb;
            vm.panelScheduleFooterNoteControl = footer_note_tb;

            DataContext = vm;
            
            ConductorAmps.cb.FontFamily = new System.Windows.Media.FontFamily("Courier New");
            ConductorAmps2.cb.FontFamily = new System.Windows.Media.FontFamily("Courier New");
           

            WPFUtil.SetRevitAsOwner(this);
            Loaded += Window_Loaded;
        }


        public void Tree_Changed()
        {
            // Unlike List_Changed, this is forwarded even while loading.
            _vm.TreeList_Changed();
        }

        public void List_Changed()
        {
            if (!_isLoading)  _vm.ListBoxList_Changed();
        }


      
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Window and grid placement are restored at different times: the window in
            // SourceInitialized, the grid in Loaded.
            WPFUtil.SavePlacement(this, "");
            WPFUtil.SavePlacement(mainGrid, "");

            panelList.SavePlacement();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {          
            WPFUtil.LoadPlacement(mainGrid, "");          
            panelList.LoadPlacement();
            _isLoading = false;

            Loaded -= Window_Loaded;  // just need it once.
            // Queued at ApplicationIdle, so it runs after pending higher-priority dispatcher work,
            // including layout and rendering, has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _vm.isAfterWPFLoaded = true;  // without this, scripts do not run on the first panel selection.
                _vm.RaisePropertyChanged_all();   //  Get conversion based on Environment. Must use dispatcher to do this after WPF is loaded.
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {

            // Runs before Loaded, so the window is placed before it first appears.
            WPFUtil.LoadPlacement(this, "", true);
            panelList.Focus();
        }



        private void CircuitEdit_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no panel is selected; otherwise the window closes before the
            // circuit command starts.
            if (_vm.SelectedPanels.Count < 1)
                return;
            Close();
            // Panel element ids are passed on as integers.
            var panel_elist = _vm.SelectedPanels.Select(x => x.fi.Id.GetIntValue()).ToList();
            EditCircuits.EditCircuitCommandWithPanelList(_vm.Model.Uidoc, panel_elist);
        }

        private void InsertSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPanels.Count < 1)
                return;

            Close();
            PanelScheduleMakerNS.PanelScheduleMakerOperations.Insert(_vm.Model.Uidoc, _vm.SelectedPanels.Select(a => a.fi).ToList());
        }

        private void Button_Click(object sender, RoutedEventArgs e)  // zoom  / highlight
        {
            if (_vm.SelectedPanels.Count < 1)
                return;
            Close();
            // Only the first selected panel is highlighted, even when several are selected.
            HighlightClass hl = new HighlightClass(_vm.SelectedPanels.First().fi);
            hl.Highlight();
        }

        // If isEnabled == false then the fields are disabled and cannot edit when workshared and not checked out.
        // this is a backup
        private void ContentControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Runs on mouse down over the content and shows the warning only when the fields are
            // disabled.
            if (!_vm.AllFieldsIsEnabled)
            {
                _vm.ShowWorkshareWarning();
            }
        }

       
        // Dynamo
        public static void PanelEditCommandFromOther(Autodesk.Revit.UI.UIDocument uidoc, List<int> panel_id_list)
        {
            PanelEditModel pemodel = new PanelEditModel(uidoc);
            PanelEditView pev = null;

            // The given id list goes to the view model along with the model.
            PanelEditViewModel pevm = new PanelEditViewModel(pemodel, panel_id_list);
            pev = new PanelEditView(pevm);

            // Every change made while the dialog is open falls inside this group. Assimilate
            // merges the group's transactions into one named "Edit Panel".
            using (Autodesk.Revit.DB.TransactionGroup tg = new Autodesk.Revit.DB.TransactionGroup(uidoc.Document, "Edit Panel"))
            {
                tg.Start();
                if (tg.GetStatus() != Autodesk.Revit.DB.TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                    return;
                }

                pev.ShowDialog();

                // If the group is no longer started after the dialog closes, a warning is shown
                // and the method returns without calling Assimilate.
                if (tg.GetStatus() != Autodesk.Revit.DB.TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved.\n\nTransaction Status: " + tg.GetStatus().ToString());
                    return;
                }
                tg.Assimilate();
            }
        }
    }
}
