/*
 * Extension and helper methods for WPF windows hosted in Revit: persisting window and grid sizes
 * through DMUtil registry calls, cloaking a window while it first lays out, setting Revit as
 * owner, a discard-changes prompt, and tree view lookups. Window placement travels as a Win32
 * WINDOWPLACEMENT serialized to XML by one shared XmlSerializer, and SavePlacement writes under
 * the same key LoadPlacement reads. LoadPlacement needs the window's handle to exist, as it does
 * after SourceInitialized. Grid sizes are stored as one value per column and row, plus a marker
 * key that LoadPlacement checks before reading any of them.
 */
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace ZallaNix.UIForm
{
    public static class WPFUtil
    {
        /// <summary>
        /// Shared by SetPlacement and GetPlacement to turn the XML string into bytes and back.
        /// </summary>
        static Encoding encoding = new UTF8Encoding();
        /// <summary>
        /// Built once for WINDOWPLACEMENT and reused in both directions of placement persistence.
        /// </summary>
        static XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

        /// <summary>
        /// Win32 show-command values, used to map a saved minimized state back to normal.
        /// </summary>
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        /// <summary>
        /// DWM attribute id for cloaking, passed to DwmSetWindowAttribute by SetCloak.
        /// </summary>
        private const int DWMWA_CLOAK = 13;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd,
            [System.Runtime.InteropServices.In] ref WINDOWPLACEMENT lpwndpl);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public static void SetPlacement(IntPtr windowHandle, string placementXml)
        {
            // Null or empty means nothing was saved, so the window keeps its current placement.
            if (string.IsNullOrEmpty(placementXml)) return;
            WINDOWPLACEMENT placement;

            byte[] xmlBytes = encoding.GetBytes(placementXml);

            try
            {
                using (MemoryStream memoryStream = new MemoryStream(xmlBytes))
                {
                    // Malformed XML makes Deserialize throw InvalidOperationException, which is
                    // caught below so a bad saved value is ignored.
                    placement = (WINDOWPLACEMENT)serializer.Deserialize(memoryStream);
                }

                // Win32 requires length to equal the structure size before SetWindowPlacement
                // accepts it, so it is set here instead of being taken from the saved XML.
                placement.length = System.Runtime.InteropServices.Marshal.SizeOf(
                    typeof(WINDOWPLACEMENT));
                // Clears any flags that were saved along with the placement.
                placement.flags = 0;
                // never restore to minimized
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
                SetWindowPlacement(windowHandle, ref placement);
            }
            catch (InvalidOperationException)
            {
                // Parsing placement XML failed. Fail silently.
            }
        }

        public static string GetPlacement(IntPtr windowHandle)
        {
            WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
            GetWindowPlacement(windowHandle, out placement);

            using (MemoryStream memoryStream = new MemoryStream())
            using (XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8))
            {
                // Serializes through an XmlTextWriter into memory; the bytes are then decoded into
                // the string that SavePlacement stores.
                serializer.Serialize(xmlTextWriter, placement);
                byte[] xmlBytes = memoryStream.ToArray();
                return encoding.GetString(xmlBytes);
            }
        }

        /// <summary>
        /// Cloak the window (DWMWA_CLOAK) until the window has finished laying out, then uncloak it.
        /// This suppresses the brief resize ghost that otherwise appears on screen while layout
        /// converges. A fallback timer guarantees the window becomes visible even if
        /// ContentRendered never fires.
        /// </summary>
        private static void CloakUntilSettled(Window window)
        {
            // The handle is zero when the window has no HWND yet.
            IntPtr hwnd = new WindowInteropHelper(window).Handle;

            // no HWND yet or cloaking unsupported -- show normally
            if (!SetCloak(hwnd, true))
                return;

            // bCloaked lets uncloak do its work once, whichever of the timer, ContentRendered or
            // Closed triggers it first.
            bool bCloaked = true;
            DispatcherTimer fallback = new DispatcherTimer(
                DispatcherPriority.Background, window.Dispatcher);
            // After two seconds from start, or from the first render, the tick uncloaks without
            // waiting for idle.
            fallback.Interval = TimeSpan.FromSeconds(2);

            EventHandler onContentRendered = null;
            EventHandler onClosed = null;
            // Stops the timer and detaches both window handlers so nothing fires again, then
            // clears the cloak.
            Action uncloak = delegate
            {
                if (!bCloaked)
                    return;
                bCloaked = false;
                fallback.Stop();
                window.ContentRendered -= onContentRendered;
                window.Closed -= onClosed;
                SetCloak(hwnd, false);
            };

            onContentRendered = delegate (object sender, EventArgs e)
            {
                // Detaches itself so later renders do not restart the timer.
                window.ContentRendered -= onContentRendered;
                // first render pass done -- restart the fallback timer
                fallback.Stop();
                fallback.Start();
                // uncloak once the dispatcher is idle
                window.Dispatcher.BeginInvoke(uncloak, DispatcherPriority.ApplicationIdle);
            };

            // Closing while still cloaked still stops the timer and removes the handlers.
            onClosed = delegate { uncloak(); };

            fallback.Tick += delegate { uncloak(); };
            window.ContentRendered += onContentRendered;
            window.Closed += onClosed;
            // Started at once, so the window uncloaks after two seconds even if ContentRendered
            // never fires.
            fallback.Start();
        }

        /// <summary>
        /// Set or clear the DWMWA_CLOAK attribute; returns false if the DWM attribute is not available.
        /// </summary>
        private static bool SetCloak(IntPtr hwnd, bool bCloak)
        {
            try
            {
                int attrValue = bCloak ? 1 : 0;
                // DwmSetWindowAttribute returns an HRESULT, and only 0 (S_OK) counts as success,
                // so a zero handle or an unsupported attribute gives false and the caller shows
                // the window normally.
                return DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref attrValue, sizeof(int)) == 0;
            }
            catch (Exception)
            {
                // DWM not available -- show the window
                return false;
            }
        }

        public static void LoadPlacement(this Window window, string sExtraName = "", bool bCloak = true)
        {
            // Cloaking first hides the jump from the default size to the saved placement.
            if (bCloak) CloakUntilSettled(window);

            // Read before the saved placement is applied, since SetPlacement can change it.
            double dWidthExisting = window.Width;
            // The key is the window's runtime type name plus sExtraName; EditWireAmpacityView with
            // "" reads "WindowPlacement:EditWireAmpacityView", the same key SavePlacement writes.
            String value = DMUtil.RegGetStr("WindowPlacement:" + window.GetType().Name + sExtraName);
            SetPlacement(new WindowInteropHelper(window).Handle, value);

            // For a window that sizes its height to its content, keep the width it had
            // before the saved placement was applied
            if (window.SizeToContent == SizeToContent.Height) window.Width = dWidthExisting;
        }

        public static void SavePlacement(this Window window, string sExtraName = "")
        {
            // Captures the window's current Win32 placement as an XML string.
            String value = GetPlacement(new WindowInteropHelper(window).Handle);
            DMUtil.RegPut("WindowPlacement:" + window.GetType().Name + sExtraName, value);
        }

        // This method saves the widths of the grid columns and the heights of the grid rows
        public static void SavePlacement(this Grid grid, string sExtraName = "")
        {
            // Keys use the type of the root of the grid's visual tree, so the grid must already
            // sit in a visual tree; a grid with no visual parent gets null here.
            var vTopLevel = GetTopLevelControl(grid);

            int i = 0;
            foreach (var column in grid.ColumnDefinitions)
            {
                // Each column is written as two values indexed by position; for example, column 0
                // of gridAmpacities in EditWireAmpacityView with width 2* and sExtraName "" gives
                // "GridPlacement:EditWireAmpacityView:gridAmpacities:Width.Value:0" = "2" and
                // "...:Width.GridUnitType:0" = 2. "R" with invariant culture keeps the double
                // round-trippable and independent of the decimal separator.
                DMUtil.RegPut("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Width.Value:" + i.ToString(), column.Width.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

                // convert from GridUnitType to an Int
                int GridUnitType__ = 0;
                // Unit codes are Auto 0, Pixel 1 and Star 2; LoadPlacement maps them back the same
                // way.
                if (column.Width.GridUnitType == System.Windows.GridUnitType.Auto) GridUnitType__ = 0;
                else if (column.Width.GridUnitType == System.Windows.GridUnitType.Pixel) GridUnitType__ = 1;
                else if (column.Width.GridUnitType == System.Windows.GridUnitType.Star) GridUnitType__ = 2;

                DMUtil.RegPut("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Width.GridUnitType:" + i.ToString(), GridUnitType__);
                i++;
            }

            // Rows follow the same scheme, using Height keys.
            i = 0;
            foreach (var row in grid.RowDefinitions)
            {
                DMUtil.RegPut("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Height.Value:" + i.ToString(), row.Height.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

                // convert from GridUnitType to an Int
                int GridUnitType__ = 0;
                if (row.Height.GridUnitType == System.Windows.GridUnitType.Auto) GridUnitType__ = 0;
                else if (row.Height.GridUnitType == System.Windows.GridUnitType.Pixel) GridUnitType__ = 1;
                else if (row.Height.GridUnitType == System.Windows.GridUnitType.Star) GridUnitType__ = 2;

                DMUtil.RegPut("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Height.GridUnitType:" + i.ToString(), GridUnitType__);

                i++;
            }

            // set the saved property last; this tells any listeners that the sizes have actually been saved
            DMUtil.RegPut("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Saved2", true);
        }

        // Warning: Invalid data in registry can cause the grid to not even appear to be visible
        public static void LoadPlacement(this Grid grid, string sExtraName = "")
        {
            // Must build keys from the same root type, sExtraName and grid name that SavePlacement
            // used, or nothing matches.
            var vTopLevel = GetTopLevelControl(grid);

            // maintain backward compatibility with sizes saved in an older way
            if (DMUtil.RegGetBool("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Saved2") ||
                DMUtil.RegGetBool("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Saved"))
            {
                // Columns are read when either the Saved2 or the Saved marker exists; rows below
                // need Saved2.
                for (int i = 0; i < grid.ColumnDefinitions.Count; i++)
                {
                    // Indices follow the grid's current definitions, so extra saved entries are
                    // ignored, and a grid with more columns than were saved reads keys
                    // SavePlacement never wrote for the extra ones.
                    long GridUnitType__ = DMUtil.RegGetLong("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Width.GridUnitType:" + i.ToString());
                    System.Windows.GridUnitType GridUnitType_ = System.Windows.GridUnitType.Auto;
                    // Any code other than 1 or 2 yields Auto.
                    if (GridUnitType__ == 0) GridUnitType_ = System.Windows.GridUnitType.Auto;
                    else if (GridUnitType__ == 1) GridUnitType_ = System.Windows.GridUnitType.Pixel;
                    else if (GridUnitType__ == 2) GridUnitType_ = System.Windows.GridUnitType.Star;

                    // The saved number is applied with its unit; for example, "2" with code 2
                    // restores a 2* column.
                    grid.ColumnDefinitions[i].Width =
                        new System.Windows.GridLength(DMUtil.RegGetDouble("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Width.Value:" + i.ToString()), GridUnitType_);
                }
            }
            // maintain backward compatibility with sizes saved in an older way
            if (DMUtil.RegGetBool("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Saved2"))
            {
                // Row heights are restored only under the Saved2 marker, using the Height keys.
                for (int i = 0; i < grid.RowDefinitions.Count; i++)
                {
                    long GridUnitType__ = DMUtil.RegGetLong("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Height.GridUnitType:" + i.ToString());
                    System.Windows.GridUnitType GridUnitType_ = System.Windows.GridUnitType.Auto;
                    if (GridUnitType__ == 0) GridUnitType_ = System.Windows.GridUnitType.Auto;
                    else if (GridUnitType__ == 1) GridUnitType_ = System.Windows.GridUnitType.Pixel;
                    else if (GridUnitType__ == 2) GridUnitType_ = System.Windows.GridUnitType.Star;

                    grid.RowDefinitions[i].Height =
                        new System.Windows.GridLength(DMUtil.RegGetDouble("GridPlacement:" + vTopLevel.GetType().Name + sExtraName + ":" + grid.Name + ":Height.Value:" + i.ToString()), GridUnitType_);
                }
            }
        }

        public static DependencyObject GetTopLevelControl(DependencyObject control)
        {
            DependencyObject tmp = control;
            DependencyObject parent = null;
            // Climbs VisualTreeHelper parents until none remain and returns the last one found,
            // the visual root; a control with no parent returns null, not itself.
            while ((tmp = VisualTreeHelper.GetParent(tmp)) != null)
            {
                parent = tmp;
            }
            return parent;
        }

        public static void SetRevitAsOwner(this Window window)
        {
            WindowInteropHelper helper = new WindowInteropHelper(window);
            // ComponentManager.ApplicationWindow supplies the Revit main window handle, so the
            // dialog is owned by Revit and stays above it.
            helper.Owner = Autodesk.Windows.ComponentManager.ApplicationWindow;
            // If we don't do the following, the dialog will be
            // positioned with respect to the upper left corner of 
            // the desktop.
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }

        public static bool IsCancelButtonPress()
        {
            bool bIsCancel = false;
            if (!System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.Escape))
            {
                bIsCancel = true;
            }
            return bIsCancel;
        }

        public static bool ConfirmDiscardChanges(string dialogName)
        {
            TaskDialog messageBox = new TaskDialog("BrasaNia");
            messageBox.TitleAutoPrefix = false;
            messageBox.MainInstruction = "Discard changes to " + dialogName + "?";
            messageBox.MainContent = "Your changes have not been saved.\n\nTo save your changes, select No to close this message, then press OK to save and exit.";
            messageBox.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            // No is the default button, so pressing Enter keeps the changes; the method returns
            // true only for Yes.
            messageBox.DefaultButton = TaskDialogResult.No;
            messageBox.MainIcon = TaskDialogIcon.TaskDialogIconWarning;

            if (messageBox.Show() == TaskDialogResult.Yes) return true;
            else return false;
        }

        public static TreeViewItem? FindTreeItem(ItemsControl ic, object o)
        {
            if (ic == null) return null;

            // Checks this level's containers first; ContainerFromItem returns null for items whose
            // containers are not generated, such as items inside collapsed nodes.
            TreeViewItem ti = ic.ItemContainerGenerator.ContainerFromItem(o) as TreeViewItem;
            if(ti != null)
                return ti;

            // Otherwise descends depth-first into each child container; a missing container makes
            // the recursive call return null at once.
            foreach (object o2 in ic.Items)
            {
                TreeViewItem ti2 = ic.ItemContainerGenerator.ContainerFromItem(o2) as TreeViewItem;
                ti = FindTreeItem(ti2, o);
                if (ti != null)
                    return ti;
            }

            return null;
        }

        public static bool SetTreeItem(TreeView tv,  object o)
        {
            if (o != null)
            {
                // UpdateLayout forces pending containers to be generated so that FindTreeItem can
                // see them.
                tv.UpdateLayout();

                TreeViewItem tv1 = FindTreeItem(tv, o);

                if (tv1 != null)
                {
                    tv1.IsSelected = true;
                    return true;
                }
            }
            // Reached when o is null or no generated container holds it.
            return false;
        }

        public static object? FindTreeSelected(ItemsControl? ic)
        {
            if (ic == null) return null;

            // Walks by index and returns the data item, not the container, of the first selected
            // container found depth-first; an ungenerated container is null and ends that branch.
            for (int i = 0; i < ic.Items.Count; i++)
            {
                TreeViewItem tvi = ic.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (tvi != null && tvi.IsSelected)
                    return ic.Items[i];

                object o = FindTreeSelected(tvi);
                if (o != null)
                    return o;
            }
            return null;
        }

        public static string ToWPFLabel(this string s)
        {
            // WPF treats a single underscore in a label as an access-key marker, and doubling it
            // shows it literally; for example, "A_B" becomes "A__B", which displays as A_B.
            return s.Replace("_", "__");
        }
    }
}
