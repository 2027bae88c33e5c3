/*
 * Wraps an XfmrSizeRecord as an editable grid row that caches its kVA and two OCP values as
 * display strings. Each setter normalizes the typed text and calls the owning view model's
 * CommitRow: true for a kVA change, false for either OCP change. An OCP of 0 is shown as empty
 * text. RefreshDisplay reloads the strings from the record and queues the change notifications.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
namespace ZallaNix.UIForm
{
    public class XfmrSizeRow : ViewModelBase
    {
        public XfmrSizeRow(XfmrSizeRecord record, EditXfmrSizeViewModel owner)
        {
            _record = record;
            _owner = owner;
            _kva = record.GetkVA();
            _ocpOne = OcpDisplay(record.IOcpOne);
            _ocpThree = OcpDisplay(record.IOcpThree);
        }

        public XfmrSizeRecord @record => _record;

        public string Kva
        {
            get => _kva;
            set
            {
                // Compares the raw input, so text that differs only by a stripped sign still
                // triggers a commit.
                if (_kva == value) return;
                _kva = DMUtil.StripNegativeSign(value);
                _owner.CommitRow(this, true);
            }
        }

        public string OcpOne
        {
            get => _ocpOne;
            set
            {
                if (_ocpOne == value) return;
                _ocpOne = NormalizeOcp(value);
                _owner.CommitRow(this, false);
            }
        }

        /// <summary>
        /// True when the record's stored value is zero or negative, whatever the cached text says.
        /// </summary>
        public bool IsOcpOneNotApplicable => _record.IOcpOne <= 0;

        public string OcpThree
        {
            get => _ocpThree;
            set
            {
                if (_ocpThree == value) return;
                _ocpThree = NormalizeOcp(value);
                _owner.CommitRow(this, false);
            }
        }

        public bool IsOcpThreeNotApplicable => _record.IOcpThree <= 0;
        /// <summary>
        /// For example, 0 gives "" and 15 gives "15".
        /// </summary>
        private static string OcpDisplay(int ocp) => ocp == 0 ? "" : ocp.ToString();
        private static string NormalizeOcp(string value)
        {
            // Unparsable or empty text becomes 0, so "abc" ends up displayed as "".
            if (!int.TryParse(DMUtil.StripNegativeSign(value), out int n)) n = 0;
            n = Math.Abs(n);
            return OcpDisplay(n);
        }

        internal void RefreshDisplay()
        {
            _kva = _record.GetkVA();
            _ocpOne = OcpDisplay(_record.IOcpOne);
            _ocpThree = OcpDisplay(_record.IOcpThree);
            // CurrentDispatcher is the dispatcher of the calling thread.
            var dispatcher = Dispatcher.CurrentDispatcher;
            dispatcher.BeginInvoke((Action)(() =>
            {
                RaisePropertyChanged(nameof(Kva));
                RaisePropertyChanged(nameof(OcpOne));
                RaisePropertyChanged(nameof(OcpThree));
                RaisePropertyChanged(nameof(IsOcpOneNotApplicable));
                RaisePropertyChanged(nameof(IsOcpThreeNotApplicable));
            }), DispatcherPriority.Background);
        }

        private EditXfmrSizeViewModel _owner;
        private XfmrSizeRecord _record;
        private string _kva;
        private string _ocpOne;
        private string _ocpThree;
    }


}
