/*
 * Window that lists elements from the view model's rows. It has a button that highlights the
 * selected elements and a link handler that opens URIs through the shell. Highlight closes this
 * window, highlights the elements, then opens a new modal window on the same view model, so the
 * row selection carries over.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class NotModifiableReportView : Window
    {
        private NotModifiableReportViewModel vm { get; set; } = null;

        public NotModifiableReportView(NotModifiableReportViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            // Hands the grid to the view model, which scrolls it to the first selected row.
            vm.SetDataGrid(element_list);
            this.DataContext = vm;
            this.SetRevitAsOwner();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.SavePlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.LoadPlacement();
        }

        private void Highlight_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            List<FamilyInstance> fis = [];
            List<IndependentTag> its = [];
            List<Element> others = [];
            // Rows with no element are skipped, and the rest are sorted into family instances,
            // tags and others.
            foreach (var item in vm.SelectedItems)
            {
                if (item.e == null) continue;

                if (item.e is FamilyInstance)
                    fis.Add(item.e as FamilyInstance);
                else if (item.e is IndependentTag)
                    its.Add(item.e as IndependentTag);
                else
                    others.Add(item.e);
            }
            HighlightClass hlc;
            // Only one category is highlighted, chosen in the order instances, tags, others. For
            // example, two instances and one tag highlight just the two instances.
            if (fis.Count > 0)
            {
                hlc = new HighlightClass(fis);
            }
            else if (its.Count > 0)
            {
                hlc = new HighlightClass(its);
            }
            else
            {
                hlc = new HighlightClass(others);
            }

            hlc.isForNotModifiableReport = true;
            hlc.Highlight();

            NotModifiableReportView nmrv = new NotModifiableReportView(vm);
            nmrv.ShowDialog();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute makes the system open the URI with its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
