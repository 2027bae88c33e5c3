using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace ZallaNix.PanelScheduleMakerNS
{
    /// <summary>
    /// Dialog for changing the panel schedule template of a panel. Lists panel
    /// schedule templates for the panel's type and configuration, and reports (via
    /// <see cref="SelectedScheduleSource"/>) the template the user picked.
    /// </summary>
    public partial class PanelScheduleChangeTemplateDialog : Window
    {
        private readonly PanelScheduleChangeTemplateViewModel _vm;

        public PanelScheduleChangeTemplateDialog(Document doc, FamilyInstance panel, ElementId currentTemplateId)
        {
            InitializeComponent();

            // Owner is set before the view model exists, so placement and centring use the Revit
            // main window.
            WPFUtil.SetRevitAsOwner(this);

            _vm = new PanelScheduleChangeTemplateViewModel(doc, panel, currentTemplateId);
            // A null property name is mapped to empty, so it matches neither watched name and
            // triggers no refit.
            _vm.PropertyChanged += (s, e) => Vm_PropertyChanged(e.PropertyName ?? string.Empty);
            this.DataContext = _vm;
        }

        private void Vm_PropertyChanged(string propertyName)
        {
            // Source hint / "no schedules" warning toggle height to the content; just
            // wait for the next layout.
            if (!this.IsLoaded) return;
            // Only the two visibility flags change the content height; other property changes keep
            // the current size.
            if (propertyName != "ShowSourceHint" && propertyName != "ShowNoScheduleWarning") return;
            // Deferred to Loaded priority so the collapsed or shown text block has been laid out
            // before it is measured.
            this.Dispatcher.BeginInvoke(new Action(FitHeightToContent), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>True when the project holds at least one panel schedule template.</summary>
        public bool HasTemplates => _vm.HasTemplates;

        /// <summary>The schedule source the user picked, or null when there is none.</summary>
        public ScheduleSource SelectedScheduleSource => _vm.SelectedScheduleSource;

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Guards the Enter key path too, since IsDefault can fire Click while the binding is
            // still catching up.
            if (!_vm.OK_isEnabled) return;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FitHeightToContent();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before Loaded the window handle and ActualWidth are not final, so measuring would
            // give a wrong height.
            if (!this.IsLoaded) return;
            // The content re-wraps at the new width; refit the height.
            if (e.WidthChanged) FitHeightToContent();
        }

        /// <summary>
        /// Size the window height to exactly fit the content: measure the content at
        /// its current width and add the chrome above the client area.
        /// </summary>
        private void FitHeightToContent()
        {
            if (!(this.Content is FrameworkElement root)) return;

            // Height outside the client area (title bar + window borders), in DIPs.
            double chromeHeight = ActualHeight - ClientHeight();

            Thickness margin = root.Margin;
            // Measures at the current width plus margins so wrapped text gets its real line count;
            // height is unbounded.
            root.Measure(new Size(root.ActualWidth + margin.Left + margin.Right, double.PositiveInfinity));

            double h = root.DesiredSize.Height + chromeHeight;
            // Pinning both min and max to the same value makes the height fixed while the width
            // stays resizable.
            MinHeight = h;
            MaxHeight = h;
        }

        /// <summary>Client area height of the window (excludes title bar and borders), in DIPs.</summary>
        private double ClientHeight()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            GetClientRect(handle, out RECT rc);
            System.Windows.PresentationSource source = System.Windows.PresentationSource.FromVisual(this);
            // Converts device pixels to DIPs; for example 300 px at 150% scaling gives 300 ×
            // 0.6667 = 200 DIPs.
            double scale = source?.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice.M22 : 1.0;
            return (rc.Bottom - rc.Top) * scale;
        }

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }
    }
}
