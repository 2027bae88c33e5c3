/*
 * Static WPF helpers for windows hosted in Revit. They save window placement and grid column and
 * row sizes as strings and numbers through DMUtil calls, and restore them later. Windows can be
 * cloaked with DWM while they are moved and rendered, then uncloaked on idle, on a timeout or on
 * close. Other helpers close a dialog through an attached DialogResult property, make Revit's main
 * window the owner, search tree views by data item and escape underscores in labels.
 */
using Autodesk.Revit.UI;
using Autodesk.Windows;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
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
        #region Placement

        /// <summary>
        /// These are the ShowWindow command values stored in WINDOWPLACEMENT.showCmd.
        /// </summary>
        const Int32 SW_SHOWNORMAL = 1;
        const Int32 SW_SHOWMINIMIZED = 2;
        const int DWMWA_CLOAK = 13;
        private static Encoding encoding = new UTF8Encoding();
        /// <summary>
        /// A single serializer is shared by GetPlacement and SetPlacement, so the saved string and
        /// the parsed string always use the same XML shape.
        /// </summary>
        private static XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

        //
        // P/Invoke declarations
        //
        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// This returns an HRESULT, where 0 means success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd,
                                                       int attr, ref int attrValue, int attrSize);

        //
        // Method for setting a window's placement, based on the output of GetPlacement.
        //
        public static void SetPlacement(IntPtr windowHandle, string placementXml)
        {
            // With nothing saved, the window keeps the size and position set in its XAML.
            if (string.IsNullOrEmpty(placementXml))
            {
                return;
            }

            WINDOWPLACEMENT placement;
            byte[] xmlBytes = encoding.GetBytes(placementXml);

            // Malformed XML makes Deserialize throw InvalidOperationException, which is swallowed,
            // so the window is left where it is.
            try
            {
                using (MemoryStream memoryStream = new MemoryStream(xmlBytes))
                {
                    placement = (WINDOWPLACEMENT)serializer.Deserialize(memoryStream);
                }

                // SetWindowPlacement reads length as the structure size, so length is reset here
                // rather than trusting the saved value. The flags are also cleared.
                placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement.flags = 0;
                // A window saved while minimized reopens as a normal window instead of minimized.
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
                SetWindowPlacement(windowHandle, ref placement);
            }
            catch (InvalidOperationException)
            {
            }
        }


        //
        // Method for getting window placement as a string.
        //
        public static string GetPlacement(IntPtr windowHandle)
        {
            // The structure is serialized whether or not GetWindowPlacement succeeds.
            WINDOWPLACEMENT placement;
            placement = new WINDOWPLACEMENT { };
            GetWindowPlacement(windowHandle, out placement);

            using (MemoryStream memoryStream = new MemoryStream())
            using (XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8))
            {
                serializer.Serialize(xmlTextWriter, placement);
                byte[] xmlBytes = memoryStream.ToArray();
                return encoding.GetString(xmlBytes);
            }
        }

        /// <summary>
        /// Cloaks the window until its content has rendered or a fallback timeout elapses.
        /// </summary>
        /// <param name="window"></param>
        private static void CloakUntilSettled(Window window)
        {
            // Get the window handle
            IntPtr hwnd = new WindowInteropHelper(window).Handle;


            // Apply the cloak immediately before the window is shown
            if (!SetCloak(hwnd, true))
            {
                // If cloaking fails, nothing is hidden, so no timer or handlers are set up.
                return;
            }

            // Create a timer that waits for 2 seconds before uncloaking
            DispatcherTimer fallback = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher);
            // The two-second timer uncloaks the window if ContentRendered never fires or the idle
            // callback is delayed.
            fallback.Interval = TimeSpan.FromSeconds(2);

            // Define event handlers
            EventHandler onContentRendered = null;
            EventHandler onClosed = null;
            // Three paths can call uncloak: the idle callback, the timer tick and Closed. This
            // flag makes only the first call take effect.
            bool bCloaked = true;

            // Uncloaking function
            Action uncloak = () =>
            {
                if (!bCloaked) // no-op if already uncloaked
                    return;

                bCloaked = false;
                // Stopping the timer and removing both handlers releases the window's hold on them
                // once the window is visible.
                fallback.Stop();

                window.ContentRendered -= onContentRendered;
                window.Closed -= onClosed;

                SetCloak(hwnd, false);
            };

            // Event handler for when the content is rendered
            onContentRendered = (sender, e) =>
            {
                // After the first render, the timer restarts and gives the idle uncloak another
                // two seconds before the fallback fires.
                window.ContentRendered -= onContentRendered;  // Unsubscribe to prevent multiple reschedules

                // Restart the fallback timer
                fallback.Stop();
                fallback.Start();

                // Uncloak once the dispatcher is idle
                window.Dispatcher.BeginInvoke(uncloak, DispatcherPriority.ApplicationIdle);
            };

            // Event handler for when the window is closed
            onClosed = (sender, e) => uncloak();

            // Attach event handlers
            fallback.Tick += (sender, e) => uncloak();
            // Closed is handled so that a window closed before it renders still has its timer
            // stopped.
            window.ContentRendered += onContentRendered;
            window.Closed += onClosed;

            // Start the fallback timer
            fallback.Start();
        }

        /// <summary>
        /// Hides or shows window with DWM transition animation disabled.
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="bCloak"></param>
        /// <returns></returns>
        private static bool SetCloak(IntPtr hwnd, bool bCloak)
        {
            try
            {
                // The DWM cloak attribute takes an int where 1 hides the window and 0 shows it.
                // Any exception from the call, such as the library failing to load, is reported as
                // false.
                int iCloak = bCloak ? 1 : 0;
                return DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref iCloak, sizeof(int)) == 0;
            }
            catch (Exception)
            {
                return false; // no-op
            }
        }

        //
        // Method for loading a window with the last placement (before it was closed).
        //
        public static void LoadPlacement(this Window window, string sExtraName = "", bool bCloak = true, bool forceVisible = false)
        {
            // Cloaking first hides the jump while the saved size and position are applied.
            if (bCloak)
            {
                CloakUntilSettled(window);
            }

            // The designed width is captured before the saved placement is applied, so a window
            // that sizes only its height to content keeps that width.
            double width = window.Width;
            // The key is the window's type name plus sExtraName, such as
            // "WindowPlacement:EditWireAmpacityView". Passing a different sExtraName lets one
            // window class keep separate placements.
            string registryValue = DMUtil.RegGetStr("WindowPlacement:" + window.GetType().Name + sExtraName);
            SetPlacement(new WindowInteropHelper(window).Handle, registryValue);
            // forceVisible brings back a window last left on a display that is no longer there.
            if (forceVisible && !new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight).Contains(window.Left, window.Top))
            {
                window.Left = SystemParameters.WorkArea.Left;
                window.Top = SystemParameters.WorkArea.Top;
            }

            if (window.SizeToContent == SizeToContent.Height)
            {
                window.Width = width;
            }
        }


        //
        // Method for saving a window's placement (as a string).
        // 
        public static void SavePlacement(this Window window, string sExtraName = "")
        {
            // The placement is read from the native handle, so it captures the restored bounds and
            // the maximized state, not just Left and Top.
            string placementAsString = GetPlacement(new WindowInteropHelper(window).Handle);
            DMUtil.RegPut("WindowPlacement:" + window.GetType().Name + sExtraName, placementAsString);
        }


        /// <summary>
        /// The grid needs a visual parent, because the type name of its topmost ancestor is part of
        /// every key. Keys look like "GridPlacement:&lt;window type&gt;&lt;extra&gt;:&lt;grid
        /// name&gt;:Width.Value:0", one for each column or row index.
        /// </summary>
        public static void SavePlacement(this Grid grid, string sExtraName = "")
        {
            // Get the top-level parent of the grid
            object window = GetTopLevelControl(grid);

            // Save column widths
            int i = 0;
            foreach (var column in grid.ColumnDefinitions)
            {
                // The "R" format with the invariant culture writes the double so it parses back
                // exactly, whatever the user's locale.
                DMUtil.RegPut("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Width.Value:" + i.ToString(), (column.Width.Value).ToString("R",
                System.Globalization.CultureInfo.InvariantCulture));
                int num = 0;
                // The unit type is stored as 0 for Auto, 1 for Pixel and 2 for Star. LoadPlacement
                // reads back the same codes.
                if (column.Width.GridUnitType == GridUnitType.Auto)
                {
                    num = 0;
                }
                else if (column.Width.GridUnitType == GridUnitType.Pixel)
                {
                    num = 1;
                }
                else if (column.Width.GridUnitType == GridUnitType.Star)
                {
                    num = 2;
                }

                DMUtil.RegPut("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Width.GridUnitType:" + i.ToString(), num);
                i++;
            }

            // Save row heights
            i = 0;
            foreach (var row in grid.RowDefinitions)
            {
                DMUtil.RegPut("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Height.Value:" + i.ToString(), (row.Height.Value).ToString("R",
                System.Globalization.CultureInfo.InvariantCulture));
                int num = 0;
                if (row.Height.GridUnitType == GridUnitType.Auto)
                {
                    num = 0;
                }
                else if (row.Height.GridUnitType == GridUnitType.Pixel)
                {
                    num = 1;
                }
                else if (row.Height.GridUnitType == GridUnitType.Star)
                {
                    num = 2;
                }

                DMUtil.RegPut("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Height.GridUnitType:" + i.ToString(), num);
                i++;
            }

            // The Saved2 marker is written after all values. It tells LoadPlacement that both
            // columns and rows are present.
            DMUtil.RegPut("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Saved2", true);
        }

        public static void LoadPlacement(this Grid grid, string sExtraName = "")
        {
            // Get the top-level parent of the grid
            object window = GetTopLevelControl(grid);

            // Columns are restored under either marker, but rows are restored only under Saved2. A
            // store marked only with Saved gets its columns restored and not its rows.
            if (DMUtil.RegGetBool("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Saved2") ||
                DMUtil.RegGetBool("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Saved"))
            {
                // Load column widths
                for (int i = 0; i < grid.ColumnDefinitions.Count; i++)
                {
                    long longGridUnitType = DMUtil.RegGetLong("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Width.GridUnitType:" + i.ToString());
                    // An unknown stored code falls back to Auto.
                    GridUnitType enumGridUnitType = GridUnitType.Auto;
                    if (longGridUnitType == 0)
                    {
                        enumGridUnitType = GridUnitType.Auto;
                    }
                    else if (longGridUnitType == 1)
                    {
                        enumGridUnitType = GridUnitType.Pixel;
                    }
                    else if (longGridUnitType == 2)
                    {
                        enumGridUnitType = GridUnitType.Star;
                    }

                    // Restoring goes by index, so it matches saved values to columns only while
                    // the grid keeps the same column order.
                    grid.ColumnDefinitions[i].Width = new GridLength(
                        DMUtil.RegGetDouble("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Width.Value:" + i.ToString()),
                        enumGridUnitType
                    );
                }
            }

            if (DMUtil.RegGetBool("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Saved2"))
            {
                // Load row heights
                for (int i = 0; i < grid.RowDefinitions.Count; i++)
                {
                    long longGridUnitType = DMUtil.RegGetLong("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Height.GridUnitType:" + i.ToString());
                    GridUnitType enumGridUnitType = GridUnitType.Auto;
                    if (longGridUnitType == 0)
                    {
                        enumGridUnitType = GridUnitType.Auto;
                    }
                    else if (longGridUnitType == 1)
                    {
                        enumGridUnitType = GridUnitType.Pixel;
                    }
                    else if (longGridUnitType == 2)
                    {
                        enumGridUnitType = GridUnitType.Star;
                    }

                    grid.RowDefinitions[i].Height = new GridLength(
                        DMUtil.RegGetDouble("GridPlacement:" + window.GetType().Name + sExtraName + ":" + grid.Name + ":Height.Value:" + i.ToString()),
                        enumGridUnitType
                    );
                }
            }
        }

        #endregion

        #region TopControls
        /// <summary>
        /// This climbs the visual tree to its root, which for an element in a window is the Window.
        /// A control with no visual parent returns null, not the control itself.
        /// </summary>
        public static DependencyObject GetTopLevelControl(DependencyObject control)
        {
            DependencyObject tmp = control;
            DependencyObject parent = null;
            while ((tmp = VisualTreeHelper.GetParent(tmp)) != null)
            {
                parent = tmp;
            }
            return parent;
        }
        #endregion

        #region DialogOwner
        /// <summary>
        /// Bound to a view model's DialogResult, closes the dialog with that result once it is set.
        /// </summary>
        public static readonly DependencyProperty DialogResultProperty = DependencyProperty.RegisterAttached("DialogResult", typeof(bool?), typeof(WPFUtil),
            new PropertyMetadata(null, (d, e) => { if (d is Window window && e.NewValue != null) window.DialogResult = (bool?)e.NewValue; }));
        /// <summary>
        /// Setting null leaves the window open, since the attached property's callback ignores
        /// null. Any non-null value sets Window.DialogResult and closes the window, which WPF
        /// allows only for a window opened with ShowDialog.
        /// </summary>
        public static void SetDialogResult(Window window, bool? value) => window.SetValue(DialogResultProperty, value);
        public static bool? GetDialogResult(Window window) => (bool?)window.GetValue(DialogResultProperty);

        public static void SetRevitAsOwner(this Window window)
        {
            WindowInteropHelper helper = new WindowInteropHelper(window);
            // Revit's main window is not a WPF Window, so its native handle becomes the owner
            // through WindowInteropHelper. This keeps the dialog in front of Revit and lets
            // CenterOwner center the dialog over it.
            helper.Owner = ComponentManager.ApplicationWindow;

            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        #endregion
        #region Misc

        /// <summary>
        /// This returns true only while the Escape key is not held down.
        /// </summary>
        public static bool IsCancelButtonPress()
        {
            return !Keyboard.IsKeyDown(Key.Escape);
        }

        /// <summary>
        /// The answer is Yes to discard and No to go back. No is the default, so pressing Enter
        /// keeps the user in the dialog.
        /// </summary>
        public static bool ConfirmDiscardChanges(string dialogName)
        {
            TaskDialog confirmDialog = new TaskDialog("ElectroBIM");
            confirmDialog.TitleAutoPrefix = false;
            confirmDialog.MainInstruction = "Discard changes to " + dialogName + "?";
            confirmDialog.MainContent =
                "Your changes have not been saved.\n\nTo save your changes, select No to close this message, then press OK to save and exit.";

            confirmDialog.CommonButtons = TaskDialogCommonButtons.No | TaskDialogCommonButtons.Yes;
            confirmDialog.DefaultButton = TaskDialogResult.No;
            confirmDialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;

            return (confirmDialog.Show() == TaskDialogResult.Yes);
        }

        /// <summary>
        /// This is a depth-first search by data item. Containers that have not been generated, such
        /// as those under collapsed or virtualized nodes, come back null, so their branches are not
        /// searched.
        /// </summary>
        public static TreeViewItem FindTreeItem(ItemsControl ic, object o)
        {
            if (ic == null) return null;
            TreeViewItem f = ic.ItemContainerGenerator.ContainerFromItem(o) as TreeViewItem;
            if (f != null) return f;
            foreach (object i in ic.Items)
            {
                TreeViewItem containerForItem = ic.ItemContainerGenerator.ContainerFromItem(i) as TreeViewItem;
                f = FindTreeItem(containerForItem, o);
                if (f != null) return f;
            }
            return null;
        }
        public static bool SetTreeItem(TreeView tv, object o)
        {
            if (o != null)
            {
                // UpdateLayout generates pending item containers before the search, since
                // FindTreeItem can only find items that have containers.
                tv.UpdateLayout();
                TreeViewItem f = FindTreeItem(tv, o);
                if (f != null)
                {
                    f.IsSelected = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This returns the selected data item, not its TreeViewItem. It checks each level in index
        /// order before descending, and ungenerated containers are skipped.
        /// </summary>
        public static object FindTreeSelected(ItemsControl ic)
        {
            if (ic == null) return null;
            for (int i = 0; i < ic.Items.Count; i++)
            {
                TreeViewItem i2 = ic.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (i2 == null) continue;
                if (i2.IsSelected) return ic.Items[i];
                object f = FindTreeSelected(i2);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// WPF reads an underscore in a label as an access-key marker, so doubling it shows a
        /// literal underscore. For example, "A_B" becomes "A__B".
        /// </summary>
        public static string ToWPFLabel(this string s)
        {
            return s.Replace("_", "__");
        }

        #endregion
    }
}
