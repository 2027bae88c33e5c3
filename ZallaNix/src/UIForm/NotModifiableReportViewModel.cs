/*
 * Builds the rows for the non-modifiable element report and tracks which rows are selected. Rows
 * are created once from the supplied elements, with rows whose element Id appears in the optional
 * list marked as selected. The selection is not stored separately; it is read from each row's
 * IsSelected flag when needed, and the first selected row is scrolled into view once the grid is
 * attached.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    public class NotModifiableReportViewModel : ViewModelBase
    {
        private NotModifiableReportModel m_model;

        private List<ElementRow> elementItemsSource = new List<ElementRow>();

        private bool? _dialogResult;

        public NotModifiableReportViewModel(List<NotModifiableElement> elementList, List<ElementId> selectedItemsList = null)
        {
            m_model = new NotModifiableReportModel();
            ElementItemsSource = new List<ElementRow>();
            foreach (var item in elementList)
            {
                ElementRow elementRow = ElementRow.Create(item);
                // Preselection matches by element Id; a null list leaves every row unselected.
                if (selectedItemsList != null && selectedItemsList.Contains(item.eNotModifiable.Id)) elementRow.IsSelected = true;
                ElementItemsSource.Add(elementRow);
            }
        }

        #region DataGrid
        private DataGridDM dataGrid { get; set; }
        public void SetDataGrid(DataGridDM dataGrid)
        {
            this.dataGrid = dataGrid;
            // Scrolling uses the first selected row in list order, and the null-conditional call
            // lets a null grid be passed without error.
            if (SelectedItems.Count > 0) dataGrid?.ScrollIntoView(SelectedItems[0]);
        }
        #endregion


        #region Properties
        public List<ElementRow> ElementItemsSource
        {
            get { return elementItemsSource; }
            set
            {
                elementItemsSource = value;
                RaisePropertyChanged(nameof(ElementItemsSource));
            }
        }

        /// <summary>
        /// A new list is built on each read, in ElementItemsSource order, so changes to it do not
        /// affect the rows' selection.
        /// </summary>
        public List<ElementRow> SelectedItems
        {
            get
            {
                List<ElementRow> ls = new List<ElementRow>();

                foreach (var item in ElementItemsSource)
                {
                    if (item.IsSelected == true) ls.Add(item);
                }

                return ls;
            }
        }
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged(nameof(DialogResult));
            }
        }
        
        /// <summary>
        /// These flags are constant: IsElec is always true, and IsFire and IsData are always false.
        /// </summary>
        public bool IsElec { get => true; }
        public bool IsFire { get=> false; }
        public bool IsData { get=> false; }

        #endregion
    }
}
