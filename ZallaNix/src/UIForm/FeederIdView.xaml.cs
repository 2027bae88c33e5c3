/*
 * Hosts the feeder ID window, which builds its own FeederIdViewModel and passes the master flag
 * through. On closing, unless the dialog result is true or a cancel press was detected, a model
 * with changes asks the user to confirm discarding them, and declining keeps the window open.
 * Otherwise the model is marked closed and the placement is saved.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for FeederIdView.xaml
    /// </summary>
    public partial class FeederIdView : Window
    {
        public FeederIdView(UIDocument _uidoc, bool isMaster = false)
        {
            InitializeComponent();
            this.DataContext = new FeederIdViewModel(_uidoc, isMaster);
            WPFUtil.SetRevitAsOwner(this);
        }

        private bool _cancelPressed;
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The result is read by Window_Closing to skip the discard prompt when the close came
            // from this button.
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            FeederIdViewModel model = (FeederIdViewModel)this.DataContext;
            if (!DialogResult.GetValueOrDefault() && !_cancelPressed)
            {
                if (model.HasChanges)
                {
                    if (!WPFUtil.ConfirmDiscardChanges(model.WindowTitle))
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
            model.IsOpen = false;
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }
    }//end class
}
