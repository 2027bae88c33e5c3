/*
 * Window listing elements that cannot be modified, bound to a view model that reads row selection.
 * The view model gets the grid before DataContext is set so it can scroll the first selected row
 * into view. Highlighting closes this window, passes the selected elements to HighlightClass, then
 * opens a new window on the same view model, so the row selection carries over.
 */
using ZallaNix.Utilities.Extensions;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for NotModifiableReport.xaml
    /// </summary>
    public partial class NotModifiableReportView : Window
    {
        private NotModifiableReportViewModel vm { get; set; } = null;

        public NotModifiableReportView(NotModifiableReportViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            vm.SetDataGrid(element_list);
            DataContext = vm;
            this.SetRevitAsOwner();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            this.SavePlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.LoadPlacement();
        }

        /// <summary>
        /// Selected elements are sorted into family instances, independent tags and all others, but
        /// only one group is highlighted: family instances if any exist, else tags, else the rest.
        /// For example, two instances and one tag selected highlight only the two instances. Rows
        /// with no element are skipped.
        /// </summary>
        private void Highlight_Click(object sender, RoutedEventArgs e)
        {
            Close();
            List<Autodesk.Revit.DB.FamilyInstance> fis = new List<Autodesk.Revit.DB.FamilyInstance>();
            List<Autodesk.Revit.DB.IndependentTag> its = new List<Autodesk.Revit.DB.IndependentTag>();
            List<Autodesk.Revit.DB.Element> els = new List<Autodesk.Revit.DB.Element>();
            foreach (var item in vm.SelectedItems)
            {
                if (item.e == null) continue;
                
                if (item.e is Autodesk.Revit.DB.FamilyInstance)
                    fis.Add(item.e as Autodesk.Revit.DB.FamilyInstance);
                else if (item.e is Autodesk.Revit.DB.IndependentTag)
                    its.Add(item.e as Autodesk.Revit.DB.IndependentTag);
                else
                    els.Add(item.e as Autodesk.Revit.DB.Element);
            }

            HighlightClass hc;
            if (fis.Count > 0)
            {
                hc = new HighlightClass(fis);
            }
            else if (its.Count > 0)
            {
                hc = new HighlightClass(its);
            }
            else
            {
                hc = new HighlightClass(els);
            }
            hc.isForNotModifiableReport = true;
            hc.Highlight();
            // Reusing the same view model keeps the rows and their IsSelected flags, so the
            // reopened list shows the same selection.
            var new_rv = new NotModifiableReportView(vm);
            new_rv.ShowDialog();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the operating system open the link in its default handler.
            Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
