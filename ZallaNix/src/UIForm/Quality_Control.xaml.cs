/*
 * Window that lists quality-control rows and lets the user highlight or edit the selected device
 * in the Revit model. The constructor builds the model, which runs the progress-bar scan. If the
 * user cancelled that scan, construction stops early, so callers must check IsCanceled before
 * showing the window. In modal use, edit and highlight close the dialog with a true result before
 * acting on the model. In modeless use, edit is handed to the shared external event handler
 * instead.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.UIForm.Quality_Control_Fields;
using ZallaNix.Utilities;
using System;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class Quality_Control : Window
    {
        public Quality_Control(UIDocument uidoc, string commandName, bool IsModeless = false)
        {
            this.InitializeComponent();
            model = new Quality_ControlModel(uidoc, commandName);
            // A cancelled scan returns here before any field below is assigned, so ViewModel,
            // Uidoc, Doc and ExEvent stay null and no DataContext is set.
            if (model.IsCanceled) { return; }
            ViewModel = new Quality_ControlViewModel(model, uidoc);
            Uidoc = uidoc;
            Doc = uidoc.Document;
            this.IsModeless = IsModeless;
            this.DataContext = ViewModel;
            // The highlight command calls HighlightAction, so it must be wired here before the
            // user can click. An action that is already set is kept.
            if (ViewModel.HighlightAction == null)
            {
                ViewModel.HighlightAction = () => HighlightDevice();
            }
            if (IsModeless)
            {
                ExEvent = DMExternalEventHandlerSingleton.Instance();
            }
            WPFUtil.SetRevitAsOwner(this);
        }

        private Quality_ControlModel model { get; set; }
        public bool IsCanceled { get { return model.IsCanceled; } }
        private bool IsModeless { get; set; }
        private UIDocument Uidoc { get; set; }
        private DMExternalEventHandlerSingleton ExEvent { get; set; }
        private Document Doc { get; set; }
        private Quality_ControlViewModel ViewModel { get; set; }

        private void HighlightDevice()
        {
            if (ViewModel.Selected_Row == null)
            {
                DMUtil.MessageBox("Nothing selected to highlight.");
            }
            else if (ViewModel.Selected_Row.eId != null)
            {
                // Circuit rows hold the id of an ElectricalSystem and all other rows hold a
                // FamilyInstance. The as-casts give null if the element has some other type. The
                // window is closed before the highlight runs.
                if (ViewModel.Selected_Row.DeviceType == Branch_Circuit_Fields.CircuitDeviceType)
                {
                    ElectricalSystem circuit = Doc.GetElement(ViewModel.Selected_Row.eId) as ElectricalSystem;
                    // WPF allows DialogResult only on a window shown as a dialog, hence the
                    // modeless check.
                    if (!IsModeless) { DialogResult = true; }
                    Close();
                    HighlightClass highlight = new HighlightClass(circuit);
                    highlight.Highlight();
                }
                else
                {
                    FamilyInstance instance = Doc.GetElement(ViewModel.Selected_Row.eId) as FamilyInstance;
                    if (!IsModeless) { DialogResult = true; }
                    Close();
                    HighlightClass highlight = new HighlightClass(instance);
                    highlight.Highlight();
                }
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.Selected_Row == null)
            {
                DMUtil.MessageBox("Nothing selected to edit.");
            }
            else if (IsModeless)
            {
                // Modeless: the edit is queued as a request for the external event handler rather
                // than run inside the button event, and the window stays open.
                ExEvent.Make(new QCRequest()
                {
                    RequestID = QCRequest.QCRequestId.EditPanel,
                    Uidoc = Uidoc,
                    SelectedRow = ViewModel.Selected_Row
                });
            }
            else
            {
                // Modal: the dialog closes with a true result first, and then the row's edit runs.
                DialogResult = true;
                Close();
                ViewModel.Selected_Row.DoEdit();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
