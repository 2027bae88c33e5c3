/*
 * Lets the user pick an existing selective coordination graph, edit the breaker curve of the
 * device it shows, and redraw the graph. updateSelectiveCoordinationCurve reads the graph's
 * SCGInfo and builds a SelectBreakerCurveViewModel. The trip it passes depends on whether the
 * entry is equipment, a panel main, or a panel feeder. The dialog and the redraw both run inside
 * one transaction group. The SelectBreakerCurve window binds to that view model and closes through
 * the model's CloseAction. On closing it reports the chosen breaker to analytics and saves its
 * placement.
 */
using System;
using System.Drawing.Drawing2D;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.Exceptions;

using System.Windows;
using System.Windows.Interop;

using Forms = System.Windows.Forms;
using ZallaNix.UIForm;
using ZallaNix.UIForm.settings;
using ZallaNix.SegmentModels;


namespace ZallaNix.UIForm
{
    public class SelectiveCoordinationGraph
    {
        /// <summary>
        /// Does nothing when no graph is selected or when the stored Id does not resolve to a
        /// family instance.
        /// </summary>
        public static void updateSelectiveCoordinationCurve(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            Element curve = TimeCurrentCurve.SelectCoordinationCurve("Select selective coordination graph", uidoc);
            View curView = doc.ActiveView;
            if (curve != null)
            {
                SCGInfo info = TimeCurrentCurve.GetCurveInfo(curve);
                Element element = doc.GetElement(info.Id);
                FamilyInstance familyInstance = element as FamilyInstance;
                if (info != null && familyInstance != null)
                {
                    // Assimilating the group merges the transactions made by the dialog and by
                    // UpdateGraph into one undo step named after the command.
                    using (TransactionGroup transGroup = new TransactionGroup(doc, commandName))
                    {
                        transGroup.Start();
                        // The TimeCurrentCurve is kept alive for the view model while the dialog
                        // runs and is disposed before the group is assimilated.
                        using (TimeCurrentCurve tcc = new TimeCurrentCurve())
                        {
                            bool bFolderFound = true;

                            SelectBreakerCurveViewModel selectModel = null;
                            if (info.TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Equipment)
                            {
                                // Equipment passes its breaker size as the trip, with adjhide
                                // false and feeder 1.
                                selectModel = new SelectBreakerCurveViewModel(doc, familyInstance, tcc, Device.GetBreakerSize(familyInstance, ref bFolderFound), false, 1);
                            }
                            else if (info.TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Panel)
                            {
                                // These defaults apply when cType matches none of the branches:
                                // feeder 1, trip 0 and adjhide true. Only the main disconnect sets
                                // adjhide to false.
                                bool adjhide = true;
                                int feeder = 1;
                                int ocpTrip = 0;
                                if (info.TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.Main)
                                {
                                    adjhide = false;
                                    ocpTrip = DistributionEquipment.GetMainDisconnectTrip(familyInstance, ref bFolderFound);
                                }
                                else if (info.TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP1)
                                {
                                    feeder = 1;
                                    ocpTrip = DistributionEquipment.GetFeederOCPTrip(familyInstance, 1, ref bFolderFound);
                                }
                                else if (info.TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP2)
                                {
                                    feeder = 2;
                                    ocpTrip = DistributionEquipment.GetFeederOCPTrip(familyInstance, 2, ref bFolderFound);
                                }
                                selectModel = new SelectBreakerCurveViewModel(doc, familyInstance, tcc, ocpTrip, adjhide, feeder);
                            }

                            // Custom entries leave selectModel null, so the dialog is skipped
                            // for them.
                            if (selectModel != null && selectModel.CurveModel.IsReady)
                            {
                                SelectBreakerCurve selectDialog = new SelectBreakerCurve(selectModel);
                                selectDialog.ShowDialog();
                                // The graph is redrawn once the dialog closes, whatever ShowDialog
                                // returned, because its result is not checked.
                                TimeCurrentCurve.UpdateGraph(curView, curve, true);
                            }
                        }
                        transGroup.Assimilate();
                    }
                }

            }
        }
    }

    public partial class SelectBreakerCurve : Window
    {
        /// <summary>
        /// Action name sent to analytics when the window closes.
        /// </summary>
        const string ActionName = "select_breaker_curve";

        public SelectBreakerCurve(SelectBreakerCurveViewModel _vm)
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);

            vm = _vm;
            if (vm == null) this.Close();

            DataContext = vm;
            // The close callback is installed only when the view model has none, so an action
            // supplied by a caller is kept. The default marks the dialog as confirmed before
            // closing.
            if (vm.CloseAction == null)
            {
                vm.CloseAction = new Action(() => OnOkay());
            }

        }

        SelectBreakerCurveViewModel vm { get; set; }


        void OnOkay()
        {
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Sends the dialog result, plus the group name, leaf name and leaf index when confirmed
        /// with a leaf selected. Any exception is swallowed so analytics cannot stop the window
        /// from closing.
        /// </summary>
        private void TrackSelection()
        {
            try
            {
                var data = new Segment.Model.Properties();
                // DialogResult stays null when the window closes without OnOkay, and that counts
                // as cancelled.
                var ok = DialogResult ?? false;
                data["result"] = ok ? "ok" : "cancelled";
                if (ok && vm != null && vm.SelectedBreakerLeaf != null)
                {
                    if (vm.SelectedBreakerGroup1 != null)
                    {
                        data[Prop.breaker_group] = CatalogValue(vm.SelectedBreakerGroup1.sName);
                    }
                    data[Prop.breaker_type] = CatalogValue(vm.SelectedBreakerLeaf.sDisplayName);
                    data[Prop.breaker_leaf_index] = vm.SelectedBreakerLeaf.ixBreakerLeaf;
                }
                DMAnalytics.TrackAction(ActionName, data);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the literal two-character sequence backslash-n into a space before snake-casing.
        /// Null or empty names become an empty string.
        /// </summary>
        private static string CatalogValue(string catalogName)
        {
            if (string.IsNullOrEmpty(catalogName))
            {
                return "";
            }
            return DMAnalytics.ToSnakeCase(catalogName.Replace("\\n", " "));
        }

        /// <summary>
        /// TrackSelection runs first, while the view model still holds the selection. Clearing the
        /// static handler afterwards drops its link to this dialog's tree items.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TrackSelection();
            SelectBreakerCurveViewModelTreeItem.BreakerGroup2TreeSelectionChanged = null;
            WPFUtil.SavePlacement(this, "");
        }

        /// <summary>
        /// Placement is restored before the window is first shown, then focus goes to the
        /// manufacturer list.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            lb_manufacturer.Focus();
        }



        void DoubleClickSave(object sender, EventArgs e)
        {
            vm.DoubleClickSaveandClose();
        }

        /// <summary>
        /// UseShellExecute has the shell open the link with its default handler. Marking the event
        /// handled stops WPF from navigating on its own.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.ToString())
            {
                UseShellExecute = true
            });
            e.Handled = true;
        }

        /// <summary>
        /// Property keys used in the analytics payload.
        /// </summary>
        private static class Prop
        {
            public const string breaker_group = "breaker_group";
            public const string breaker_type = "breaker_type";
            public const string breaker_leaf_index = "breaker_leaf_index";
        }
    }
}
