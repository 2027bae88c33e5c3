/*
 * Backs a Revit dialog for editing conduit sizes grouped by name. The state lives in
 * extensible-storage entities on the document's DataStorage element, which are reached through the
 * model and doc. The shared helpers here gate each edit: CanEditProjectData checks worksharing
 * access before a change, CommitOrReport commits a started transaction, and both call
 * ReportNotSaved to show a message naming the user who holds the settings when that can be found.
 * TrySave turns an exception from a save delegate into a false result. The header properties build
 * column captions from the project's display units.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Units;

#region Namespaces
#endregion

namespace ZallaNix.UIForm
{
    public partial class EditConduitSizeViewModel : ViewModelBase
    {
        #region Variables

        const string _newSizeName = "New Conduit Size";
        /// <summary>
        /// Half an inch in feet (0.5 / 12 ≈ 0.0416667); NewConduitSize adds it to the largest trade
        /// size in a group to seed a new size.
        /// </summary>
        const double HALF_INCH_IN_FEET = 0.0416667;

        /// <summary>
        /// Null until the dialog sets a result, so a bound view can tell "not closed yet" from true
        /// or false.
        /// </summary>
        private bool? _dialogResult = null;

        #endregion //Variables


        #region Constructor and Properties

        public EditConduitSizeViewModel(EditConduitSizeModel _model)
        {
            // The model must be assigned first, because LoadConduitSizes below reads it.
            model = _model;

            // Sets the backing field rather than GroupSelectedItem, so the rows are loaded once by
            // the explicit call below instead of through the setter; an empty group list leaves it
            // null and no rows load.
            _groupSelectedItem = model.GroupNames.FirstOrDefault();
            LoadConduitSizes();

            CmdNewGroup = new RelayCommand((p) => NewGroup());
            CmdDeleteGroup = new RelayCommand((p) => DeleteGroup());
            CmdRenameGroup = new RelayCommand((p) => RenameGroup());
            CmdNewConduitSize = new RelayCommand((p) => NewConduitSize());
            CmdDeleteConduitSize = new RelayCommand((p) => DeleteConduitSize());
        }
        EditConduitSizeModel model { get; set; }
        public Document doc { get { return model.doc; } }

        #endregion //Constructor and Properties


        #region Events

        public event Action<ConduitSizeRow> EditRowRequested;

        #endregion //Events


        #region Public Properties

        public string AreaHeader
        {
            get
            {
                return $"Area ({AreaAbbreviation})";
            }
        }
        string AreaAbbreviation
        {
            get
            {
                // The caption follows the project's area units: "Area (mm²)" for metric projects,
                // otherwise "Area (in²)".
                if (DmUnitUtils.AreAreaProjectUnitsMetric(doc))
                {
                    return "mm²";
                }
                else
                {
                    return "in²";
                }
            }
        }
        public string TradeSizeHeader
        {
            get
            {
                // The abbreviation comes from the display unit type that ConduitSize reports for
                // the document, so the caption follows the project's trade-size units.
                string abbreviation = DmUnitUtils.GetAbbreviation(ConduitSize.GetRevitDisplayType(doc));
                return $"Revit Trade Size ({abbreviation})";
            }
        }
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        #endregion //Public Properties


        #region Private Methods

        internal bool CanEditProjectData()
        {
            DataStorage doc_data_storage = ElementInfo.GetDocumentDataStorage(doc);
            // CanCheckoutElement(false) is only consulted in workshared projects, thanks to the
            // short-circuit.
            if (doc.IsWorkshared == false || doc_data_storage.CanCheckoutElement(false))
            {
                // The project is not workshared, or the DataStorage is checked out by you, or the DataStorage is not checked out by anyone.
                return true;
            }
            // Reports before returning false, so callers can simply stop without showing their own
            // message.
            ReportNotSaved();
            return false;
        }
        internal bool CommitOrReport(Transaction t)
        {
            // A status other than Committed leaves the caller's using block to dispose the
            // transaction without saving anything.
            TransactionStatus status = t.Commit();
            if (status == TransactionStatus.Committed)
            {
                // The sc was saved.
                return true;
            }
            else
            {
                ReportNotSaved();
                return false;
            }
        }
        void ReportNotSaved()
        {
            string owner = "";
            // Only workshared documents have a checkout owner; otherwise owner stays empty and the
            // generic message is shown.
            if (doc.IsWorkshared && ElementInfo.GetDocumentDataStorage(doc) is DataStorage esSettings)
            {
                WorksharingUtils.GetCheckoutStatus(doc, esSettings.Id, out owner);
            }
            // An empty owner, or the current user as owner, gives no one else to blame, so only
            // the short message appears.
            if (string.IsNullOrEmpty(owner) || owner == doc.Application.Username)
            {
                DMUtil.MessageBoxError("The conduit size change could not be saved.");
            }
            else
                DMUtil.MessageBoxError("The conduit size change could not be saved.\n\n"
                    + owner + " is modifying the project settings.\n\n"
                    + "That user needs to \"Synchronize with Central\", then you need to \"Synchronize with Central\".");
        }
        /// <summary>
        /// Try to save the ConduitSizes, and return whether or not they were saved.
        /// </summary>
        internal bool TrySave(Func<bool> save)
        {
            try
            {
                return save();
            }
            catch (Exception ex)
            {
                // Any exception from the delegate is handed to the command's handler under the
                // conduit-sizes command name and counts as not saved.
                DMCommand.HandleException(cmd_X_04_Custom_ConduitSizes.name, ex);
                return false;
            }
        }

        #endregion //Private Methods
    }
}
