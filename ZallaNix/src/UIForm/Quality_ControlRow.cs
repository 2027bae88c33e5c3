/*
 * Wraps one IQuality_ControlRow as a bindable grid row. The display properties read through to the
 * wrapped row on every access. Editing the comment writes it back in its own Revit transaction.
 * Export_List gives the six cell values used by the CSV and Excel exports.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Windows.Controls;
using System;
using System.Windows.Media.Animation;
using static ZallaNix.UIForm.Quality_Control_Fields.Panel_Fields;
using ZallaNix.UIForm.Quality_Control_Fields;

namespace ZallaNix.UIForm
{
    public class Quality_ControlRow : INotifyPropertyChanged
    {
        private Document Doc { get; set; }
        public Quality_ControlRow(IQuality_ControlRow qc_row, Document doc) 
        {
            _qc_row = qc_row;
            Doc = doc; 
        }
        private IQuality_ControlRow _qc_row { get; set; }
        public string DeviceType { get { return _qc_row.GetDeviceType(); } }
        public string Device { get { return _qc_row.GetDevice(); } }
        public string Property { get { return _qc_row.GetProperty(); } }
        public string Value { get { return _qc_row.GetValue(); } }
        /// <summary>
        /// Id is the ElementId as text for display and export. eId is the same id, used by the
        /// window to fetch the element for highlighting.
        /// </summary>
        public string Id { get {  return _qc_row.GetId().ToString();} }
        public ElementId eId { get { return _qc_row.GetId();}}
        public bool Is_WorkShare_Status_Ok { get { return _qc_row.Is_Workshare_Status_Ok(); } }
        public void DoEdit() 
        {
            _qc_row.DoEdit();
        }
        public string Comment 
        { 
            get 
            { 
                return _qc_row.GetComment();
            }
            set
            {
                // When workshare status is not OK, the grid is told to re-read Comment so the edit
                // shown can be refreshed from the stored value, and nothing is written.
                if (!_qc_row.Is_Workshare_Status_Ok())
                {
                    this.RaisePropertyChanged("Comment");
                    return;
                }
                // Each accepted comment edit is committed as a separate transaction named
                // "Updating Comment".
                using (Transaction t = new Transaction(Doc, "Updating Comment"))
                {
                    t.Start();
                    _qc_row.SetComment(value);
                    t.Commit();
                }
            }
        }
        public List<string> Export_List()
        {
            // Embedded double quotes are doubled, as CSV escaping requires; for example, 12" Panel
            // becomes 12"" Panel. The order (Id, DeviceType, Device, Property, Value, Comment)
            // matches both export headers.
            List<string> output = new List<string>()
            {
                this.Id.Replace("\"", "\"\""),
                this.DeviceType.Replace("\"", "\"\""),
                this.Device.Replace("\"", "\"\""),
                this.Property.Replace("\"", "\"\""),
                this.Value.Replace("\"", "\"\""),
                this.Comment.Replace("\"", "\"\"")
            };
            return output;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public bool HasPropertyChanged = false;
        /// <summary>
        /// Raises a property changed event
        /// </summary>
        /// <param name="property">The name of the property that updated</param>
        public void RaisePropertyChanged(string property)
        {
            // HasPropertyChanged is set only when a listener is attached, so it stays false for a
            // row that no view has bound.
            if (this.PropertyChanged != null)
            {
                HasPropertyChanged = true;
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
