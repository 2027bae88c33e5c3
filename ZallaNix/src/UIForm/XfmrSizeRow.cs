using ZallaNix.UIForm.Custom;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// A single kVA row wrapping an XfmrSizeRecord.
    /// Kva / OcpOne / OcpThree are the editable values shown for the row.
    /// </summary>
    public class XfmrSizeRow : ViewModelBase
    {
        public XfmrSizeRow(XfmrSizeRecord record, EditXfmrSizeViewModel owner)
        {
            this.record = record;
            this.owner = owner;
            // Values are copied from the record once here; later record changes appear only
            // through RefreshDisplay.
            _kva      = record.GetkVA();
            _ocpOne   = OcpDisplay(record.IOcpOne);
            _ocpThree = OcpDisplay(record.IOcpThree);
        }

        private EditXfmrSizeViewModel owner { get; set; }
        public XfmrSizeRecord record { get; private set; }

        /// <summary>0 → empty cell (not applicable), otherwise the amps as text.</summary>
        private static string OcpDisplay(int ocp) => ocp == 0 ? "" : ocp.ToString();

        private string _kva { get; set; }
        public string Kva
        {
            get { return _kva; }
            set
            {
                // The comparison uses the raw input, so the field may keep the stripped text while
                // the cell shows what was typed until RefreshDisplay runs.
                if (_kva == value) return;
                _kva = DMUtil.StripNegativeSign(value);
                // Only a kVA edit asks the owner to reload the grid; OCP edits commit the same row
                // with bReloadGrid false.
                owner.CommitRow(this, bReloadGrid: true);
            }
        }

        private string _ocpOne { get; set; }
        public string OcpOne
        {
            get { return _ocpOne; }
            set
            {
                if (_ocpOne == value) return;
                _ocpOne = NormalizeOcp(value);
                owner.CommitRow(this, bReloadGrid: false);
            }
        }

        /// <summary>
        /// These flags read the record, not the edited text, so they change only after
        /// RefreshDisplay re-reads the record.
        /// </summary>
        public bool IsOcpOneNotApplicable => record.IOcpOne <= 0;

        private string _ocpThree { get; set; }
        public string OcpThree
        {
            get { return _ocpThree; }
            set
            {
                if (_ocpThree == value) return;
                _ocpThree = NormalizeOcp(value);
                owner.CommitRow(this, bReloadGrid: false);
            }
        }

        public bool IsOcpThreeNotApplicable => record.IOcpThree <= 0;

        /// <summary>Parse the user's text as a non-negative number and return its display text.</summary>
        private static string NormalizeOcp(string value)
        {
            int ocp;
            // A negative entry is stored as its absolute value, and text that does not parse
            // becomes 0, which displays as an empty cell meaning not applicable.
            if (!int.TryParse(DMUtil.StripNegativeSign(value), out ocp)) ocp = 0;
            // The sign is already stripped, so this only matters if StripNegativeSign leaves a
            // parsable negative value.
            ocp = Math.Abs(ocp);
            return OcpDisplay(ocp);
        }

        /// <summary>
        /// Re-read the wrapped XfmrSizeRecord and notify the bound
        /// properties of the new values.
        /// </summary>
        internal void RefreshDisplay()
        {
            _kva      = record.GetkVA();
            _ocpOne   = OcpDisplay(record.IOcpOne);
            _ocpThree = OcpDisplay(record.IOcpThree);
            // Notifications are queued at Background priority so they fire after the current edit
            // and commit finish rather than during the setter call chain.
            var disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            disp.BeginInvoke(new Action(() =>
            {
                RaisePropertyChanged("Kva");
                RaisePropertyChanged("OcpOne");
                RaisePropertyChanged("OcpThree");
                RaisePropertyChanged("IsOcpOneNotApplicable");
                RaisePropertyChanged("IsOcpThreeNotApplicable");
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
