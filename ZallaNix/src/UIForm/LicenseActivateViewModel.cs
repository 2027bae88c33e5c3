/*
 * Backs a license-update dialog with bindable email, license code and password fields and one
 * activate command. When the command runs, it first checks whether the email field holds one of a
 * fixed set of keywords. On a match, it closes the dialog and runs a maintenance action on the
 * Revit document instead of activating. Otherwise it hands the view model itself to
 * DMLicense.btnActivate_Click. The three events let a view move focus or close itself without the
 * view model holding any controls.
 */
using System;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class LicenseActivateViewModel : ViewModelBase, ILicenseActivateDialog
    {
        /// <summary>
        /// Revit document the keyword actions run against. When it is null, keyword handling is
        /// skipped and every press goes to license activation.
        /// </summary>
        Autodesk.Revit.DB.Document doc;

        private string _title;
        private string _expirationText;
        /// <summary>
        /// These start as "" rather than null, so keyword comparisons and the Text properties see
        /// an empty string before anything is typed.
        /// </summary>
        private string _email = "";
        private string _licenseCode = "";
        private string _password = "";
        private ICommand _activateCommand;

        /// <summary>
        /// Raised with empty args by the FocusAndSelect and CloseDialog methods. With no handler
        /// attached, raising one does nothing.
        /// </summary>
        public event EventHandler FocusLicenseCodeRequested;
        public event EventHandler FocusPasswordRequested;
        public event EventHandler CloseRequested;

        public LicenseActivateViewModel(Autodesk.Revit.DB.Document _doc)
        {
            doc = _doc;

            _title = "Update ElectroBIM License";
            _expirationText = DMLicense.GetExpirationText();

            // Prefills the email from the stored "email" value. An empty result leaves the field
            // at its "" default.
            string email = DMUtil.RegGetStr("email");

            if (email != "")
            {
                _email = email;
            }
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value, "Title"); }
        }

        public string ExpirationText
        {
            get { return _expirationText; }
            set { SetProperty(ref _expirationText, value, "ExpirationText"); }
        }

        public string Email
        {
            get { return _email; }
            set { SetProperty(ref _email, value, "Email"); }
        }

        public string LicenseCode
        {
            get { return _licenseCode; }
            set { SetProperty(ref _licenseCode, value, "LicenseCode"); }
        }

        public string Password
        {
            get { return _password; }
            set { SetProperty(ref _password, value, "Password"); }
        }

        /// <summary>
        /// These coalesce a null field to "", since a binding can push null through the setters.
        /// They raise no change notification of their own.
        /// </summary>
        public string EmailText => _email ?? "";
        public string LicenseCodeText => _licenseCode ?? "";
        public string PasswordText => _password ?? "";

        public void FocusAndSelectLicenseCode()
        {
            FocusLicenseCodeRequested?.Invoke(this, EventArgs.Empty);
        }

        public void FocusAndSelectPassword()
        {
            FocusPasswordRequested?.Invoke(this, EventArgs.Empty);
        }

        public void CloseDialog()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        public ICommand ActivateCommand
        {
            get
            {
                // The command is created on first access and cached, so every binding gets the
                // same instance. Its parameter is ignored.
                if (_activateCommand == null)
                {
                    _activateCommand = new RelayCommand(p => ActivateClick());
                }
                return _activateCommand;
            }
        }

        #region Reset and Developer commands

        /// <summary>
        /// A true result means a keyword action already ran and closed the dialog, so licensing
        /// must not run as well.
        /// </summary>
        private void ActivateClick()
        {
            if (HandleDeveloperCommand())
            {
                return;
            }

            DMLicense.btnActivate_Click(this);
        }

        /// <summary>
        /// Matching uses exact, case-sensitive string equality on the whole email text, with no
        /// trimming. For example, "PP" or "pp " matches nothing, returns false and falls through to
        /// activation. Each matching branch closes the dialog before acting, so the dialog is gone
        /// before any further window opens or the document changes.
        /// </summary>
        private bool HandleDeveloperCommand()
        {
            if (doc == null)
            {
                return false;
            }

            if (EmailText == "iterator")
            {
                CloseDialog();
                ZallaNix.Utilities.ProjectIterator.ProjectIteratorViewModel DataContext = new Utilities.ProjectIterator.ProjectIteratorViewModel(doc);
                ZallaNix.Utilities.ProjectIterator.ProjectIteratorView dialog = new Utilities.ProjectIterator.ProjectIteratorView(DataContext);
                // Opened modally, so this call returns only after the iterator window closes.
                dialog.ShowDialog();
                return true;
            }

            if (EmailText == "cleardds")
            {
                CloseDialog();
                // Clears the stored data first and then deletes the storage, in that order.
                ElementInfo.ClearDocumentDataStorage(doc);
                ElementInfo.DeleteDocumentDataStorage(doc);
                return true;
            }

            if (EmailText == "riser layout")
            {
                CloseDialog();
                Autodesk.Revit.UI.UIDocument uidoc = new Autodesk.Revit.UI.UIDocument(doc);
                // The "clurb" keyword below runs this same call with the same argument.
                DesktopLog.LogSelectedLayoutStructured(uidoc, 0.001);
                return true;
            }

            if (EmailText == "clurb")
            {
                CloseDialog();
                Autodesk.Revit.UI.UIDocument uidoc = new Autodesk.Revit.UI.UIDocument(doc);
                DesktopLog.LogSelectedLayoutStructured(uidoc, 0.001);
                return true;
            }

            // Combines three actions: it unlocks circuits, unlocks panels, then unlocks
            // descriptions with the same true flag as "unlock all description". Only the
            // description step runs inside a transaction here.
            if (EmailText == "*ul")
            {
                CloseDialog();
                Circuit.UnlockCircuits(doc);
                Circuit.UnlockPanels(doc);
                // Revit only allows document changes inside a started transaction. If an exception
                // escapes before Commit, disposing the started transaction rolls its changes back.
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, "Unlocked circuit descriptions"))
                {
                    t.Start();
                    Circuit.UnlockCircuitDescriptions(doc, true);
                    t.Commit();
                }
                return true;
            }

            if (EmailText == "select")
            {
                CloseDialog();
                DMParameters.ViewElement(doc);
                return true;
            }

            if (EmailText == "pp")
            {
                CloseDialog();
                DMParameters.PrintParams(doc);
                return true;
            }

            if (EmailText == "unlock description")
            {
                CloseDialog();
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, "Unlocked circuit descriptions"))
                {
                    t.Start();
                    // This differs from "unlock all description" only in the false flag passed
                    // here.
                    Circuit.UnlockCircuitDescriptions(doc, false);
                    t.Commit();
                }
                return true;
            }

            if (EmailText == "unlock all description")
            {
                CloseDialog();
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, "Unlocked circuit descriptions"))
                {
                    t.Start();
                    Circuit.UnlockCircuitDescriptions(doc, true);
                    t.Commit();
                }
                return true;
            }

            if (EmailText == "lock description")
            {
                CloseDialog();
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, "Locked circuit descriptions"))
                {
                    t.Start();
                    Circuit.LockCircuitDescriptions(doc);
                    t.Commit();
                }
                return true;
            }

            if (EmailText == "unlock circuit")
            {
                CloseDialog();
                Circuit.UnlockCircuits(doc);
                return true;
            }

            if (EmailText == "unlock panel")
            {
                CloseDialog();
                Circuit.UnlockPanels(doc);
                return true;
            }

            if (EmailText == "fix mca")
            {
                CloseDialog();
                EquipmentSizingInfo.FixCustom(doc);
                return true;
            }

            if (EmailText == "fixfam")
            {
                CloseDialog();
                ElectricalSchemas.ConvertFamilies(doc);
                return true;
            }

            if (EmailText == "cf")
            {
                CloseDialog();
                ElectricalSchemas.CheckFamilies(doc);
                return true;
            }

            if (EmailText == "LoadPanelOneLineParameters")
            {
                CloseDialog();
                // These four keywords call the same loader with a null first argument and
                // differing flags: false/false/false here, false/true/false for XFMR,
                // true/false/false for the "2" variant, and true/true/true for "All".
                DMParameters.LoadDistributionEquipmentOneLineParameters(null, doc, false, false, false);
                return true;
            }

            if (EmailText == "LoadXFMROneLineParameters")
            {
                CloseDialog();
                DMParameters.LoadDistributionEquipmentOneLineParameters(null, doc, false, true, false);
                return true;
            }

            if (EmailText == "LoadPanelOneLineParameters2")
            {
                CloseDialog();
                DMParameters.LoadDistributionEquipmentOneLineParameters(null, doc, true, false, false);
                return true;
            }

            if (EmailText == "LoadDistributionEquipmentOneLineParametersAll")
            {
                CloseDialog();
                DMParameters.LoadDistributionEquipmentOneLineParameters(null, doc, true, true, true);
                return true;
            }

            if (EmailText == "LoadElectricalSystemOneLineParameters")
            {
                CloseDialog();
                // Its "All" counterpart passes true instead of false.
                DMParameters.LoadElectricalSystemOneLineParameters(null, doc, false);
                return true;
            }

            if (EmailText == "LoadElectricalSystemOneLineParametersAll")
            {
                CloseDialog();
                DMParameters.LoadElectricalSystemOneLineParameters(null, doc, true);
                return true;
            }

            if (EmailText == "LoadParams")
            {
                CloseDialog();
                DMParameters.LoadParams(doc);
                return true;
            }

            if (EmailText == "LoadParamsUtil")
            {
                CloseDialog();
                DMParameters.LoadParamsUtil(doc);
                return true;
            }

            // No keyword matched, so the caller proceeds to license activation.
            return false;
        }

        #endregion Reset and Developer commands
    }
}
