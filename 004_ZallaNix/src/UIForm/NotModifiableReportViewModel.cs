/*
 * Turns a list of non-modifiable elements into selectable grid rows and exposes the selected ones.
 * A row starts selected when its element id is in the optional id list given to the constructor.
 * Once the view supplies its grid through SetDataGrid, the grid scrolls to the first selected row.
 * Fixed flags report the electrical discipline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities;
using Newtonsoft.Json;
using System.Windows;

namespace ZallaNix.UIForm
{
    public class NotModifiableReportViewModel : ViewModelBase
    {
        private NotModifiableReportModel m_model;
        private List<ElementRow> elementItemsSource = new List<ElementRow>();
        private Nullable<bool> _dialogResult;

        public NotModifiableReportViewModel(List<NotModifiableElement> elementList, List<ElementId> selectedItemsList = null)
        {
            dataGrid = dataGrid;
            this.m_model = new NotModifiableReportModel();
            this.ElementItemsSource = new List<ElementRow>();

            foreach (var element in elementList)
            {
                var row = ElementRow.Create(element);
                // A row starts unselected unless its element's id appears in selectedItemsList; a
                // null list leaves every row unselected.
                if (selectedItemsList != null && selectedItemsList.Contains(element.eNotModifiable.Id))
                    row.IsSelected = true;
                this.ElementItemsSource.Add(row);
            }

            if (SelectedItems.Count > 0)
                dataGrid?.ScrollIntoView(SelectedItems[0]);
        }

        private DataGridDM dataGrid { get; set; }

        /// <summary>
        /// The grid comes from the view after the rows exist, so scrolling to the first selected
        /// row happens here.
        /// </summary>
        public void SetDataGrid(DataGridDM dataGrid)
        {
            this.dataGrid = dataGrid;
            if (dataGrid != null && SelectedItems.Count > 0)
                dataGrid.ScrollIntoView(SelectedItems[0]);
        }
        public List<ElementRow> ElementItemsSource
        {
            get
            {
                return this.elementItemsSource;
            }

            set
            {
                this.elementItemsSource = value;
                this.RaisePropertyChanged(nameof(ElementItemsSource));
            }
        }


        /// <summary>
        /// Built anew on each read by scanning every row, so it follows the rows' IsSelected flags
        /// in row order and is empty when no row is selected.
        /// </summary>
        public List<ElementRow> SelectedItems
        {
            get
            {
                List<ElementRow> retlist = new List<ElementRow>();
                foreach (ElementRow row in this.ElementItemsSource)
                {
                    if (row.IsSelected)
                        retlist.Add(row);
                }
                return retlist;
            }
        }

        public Nullable<bool> DialogResult
        {
            get
            {
                return this._dialogResult;
            }
            set
            {
                this._dialogResult = value;
                this.RaisePropertyChanged(nameof(this.DialogResult));
            }
        }

        /// <summary>
        /// Constant flags: this report always presents as electrical, never as fire or data.
        /// </summary>
        public bool IsElec => true;
        public bool IsFire => false;
        public bool IsData => false;
    }
}
