/*
 * Shows a modal breaker-curve picker bound to a view model that the caller supplies, and reports
 * the outcome to analytics as it closes. The view model closes the window through CloseAction,
 * which defaults to OnOkay and so sets DialogResult to true. The closing handler then reads that
 * result, records the chosen group, type and leaf index, resets a static tree selection callback
 * and saves window placement.
 */
using System;
using System.Windows;

namespace ZallaNix.UIForm;

public partial class SelectBreakerCurve : Window
{
    const string ActionName = "select_breaker_curve";
    static class Prop
    {
        public const String breaker_group = "breaker_group";
        public const String breaker_type = "breaker_type";
        public const String breaker_leaf_index = "breaker_leaf_index";
    }
    public SelectBreakerCurve(SelectBreakerCurveViewModel _vm)
    {
        InitializeComponent();
        WPFUtil.SetRevitAsOwner(this);
        vm = _vm;
        // With no view model the window closes at once, and DataContext is never set.
        if (vm == null) { this.Close(); return; }
        this.DataContext = vm;
        // A CloseAction already set by the caller is kept; only an empty one gets the default.
        if (vm.CloseAction == null)
        {
            vm.CloseAction = new Action(() => OnOkay());
        }
    }

    SelectBreakerCurveViewModel vm { get; set; }

    private void OnOkay()
    {
        DialogResult = true;
        Close();
    }

    private void TrackSelection()
    {
        // Capture which curve the user picked before the window closes.
        try
        {
            var props = new Segment.Model.Properties();
            // Only an explicit true counts as confirmed, so any other way of closing records
            // cancelled and leaves out the selection details.
            bool ok = DialogResult == true;
            props["result"] = ok ? "ok" : "cancelled";

            if (ok && vm != null && vm.SelectedBreakerLeaf != null)
            {
                if (vm.SelectedBreakerGroup1 != null)
                    props[Prop.breaker_group] = CatalogValue(vm.SelectedBreakerGroup1.sName);
                props[Prop.breaker_type] = CatalogValue(vm.SelectedBreakerLeaf.sDisplayName);
                props[Prop.breaker_leaf_index] = vm.SelectedBreakerLeaf.ixBreakerLeaf;
            }

            // Any exception while building or sending the event falls into the empty catch, so
            // tracking never stops the window from closing.
            DMAnalytics.TrackAction(ActionName, props);
        }
        catch
        {
        }
    }

    // Breaker catalog values contain display line breaks (e.g. "MCB-20\nDHC125");
    // normalize to readable single-line text before shipping.
    private static string CatalogValue(string catalogName)
    {
        if (string.IsNullOrEmpty(catalogName)) return "";
        // This replaces the two-character text backslash-n, not a real newline, so a value stored
        // as "MCB-20\nDHC125" becomes "MCB-20 DHC125" before snake casing.
        return DMAnalytics.ToSnakeCase(catalogName.Replace("\\n", " "));
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Tracking runs first, while DialogResult still holds the value that OnOkay set.
        TrackSelection();
        // The callback is static, so it outlives this window; it is cleared on every close.
        SelectBreakerCurveViewModelTreeItem.BreakerGroup2TreeSelectionChanged = null;
        WPFUtil.SavePlacement(this, "");
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        WPFUtil.LoadPlacement(this, "", true);
        //For keyboard use, I want to set the focus priority on the manufacturer listbox and not the breaker list
        //I can seperately navigate with the tab key
        this.lb_manufacturer.Focus();
    }

    private void DoubleClickSave(object sender, EventArgs e)
    {
        vm.DoubleClickSaveandClose();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
        e.Handled = true;
    }
}
