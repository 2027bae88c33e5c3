/*
 * Gives forms a remembered size and position, kept per user in a registry key named after the
 * form. The constructor loads the saved values, move and resize events keep them current, and
 * closing writes them back. Tracking only starts once Restore has run, so callers must call
 * Restore before showing the form. Creating a form also makes it DMThread.currentForm, and a close
 * that isn't cancelled puts the previous form back.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZallaNix
{
    public class DMForm : Form
    {
        private string sFormName;
        private Rectangle WindowPosition;
        private bool windowInitialized;
        /// <summary>
        /// The form that was current before this one; handing it back on close lets nested forms
        /// unwind in order.
        /// </summary>
        private Form formPrevious;

        public DMForm(string _sFormName)
        {
            formPrevious = DMThread.currentForm;
            DMThread.currentForm = this;

            sFormName = _sFormName;
            windowInitialized = false;

            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\DorleRa Software\Forms\" + sFormName);
            if (key != null)
            {
                object x = key.GetValue("x");
                object y = key.GetValue("y");
                object nWidth = key.GetValue("width");
                object nHeight = key.GetValue("height");
                // All four values must be present; if any is missing, the rectangle stays empty
                // and Restore falls back to centring.
                if ((x != null) && (y != null) && (nWidth != null) && (nHeight != null))
                {
                    // SaveWindow stores the values as strings, so they are parsed back here.
                    WindowPosition = new Rectangle(DMUtil.atoi(x.ToString()), DMUtil.atoi(y.ToString()), DMUtil.atoi(nWidth.ToString()), DMUtil.atoi(nHeight.ToString()));
                }
                else
                    WindowPosition = new Rectangle();
            }
            else
                WindowPosition = new Rectangle();
        }

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);

            TrackWindow();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            TrackWindow();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Saving happens before the Cancel check, so the bounds are written even when a
            // handler keeps the form open.
            SaveWindow();

            if (!e.Cancel)
                DMThread.currentForm = formPrevious;
        }

        public void TrackWindow()
        {
            // This stops events raised while Restore sets Size or DesktopBounds, or raised before
            // Restore is called, from overwriting the loaded rectangle.
            if (!windowInitialized) return;

            WindowPosition = DesktopBounds;
        }

        public virtual void SaveWindow()
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\DorleRa Software\Forms\" + sFormName);
                if (key != null)
                {
                    key.SetValue("x", WindowPosition.Left.ToString());
                    key.SetValue("y", WindowPosition.Top.ToString());
                    key.SetValue("width", WindowPosition.Width.ToString());
                    key.SetValue("height", WindowPosition.Height.ToString());
                }
            }
            catch (Exception ex)
            {
                DMCommand.HandleExceptionMessage("Error saving registry value.", "SaveRegistryValue", "SaveWindow", ex);
            }
        }

        private bool IsVisibleOnAnyScreen(Rectangle rect)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                // Any partial overlap with a screen's working area counts as visible.
                if (screen.WorkingArea.IntersectsWith(rect))
                {
                    return true;
                }
            }
            return false;
        }

        internal void Restore(System.Drawing.Rectangle rectMainWindow)
        {
            // needed because the registry could have overwritten the initial control positions                  
            windowInitialized = false;

            // Growing to PreferredSize makes an empty rectangle non-empty whenever the preferred
            // size is non-zero. The X > 0 test below then fails, so the else branch applies that
            // size and centres the form.
            if (WindowPosition.Width < this.PreferredSize.Width)
            {
                WindowPosition.Width = this.PreferredSize.Width;
            }
            if (WindowPosition.Height < this.PreferredSize.Height)
            {
                WindowPosition.Height = this.PreferredSize.Height;
            }


            // X and Y must be strictly positive, so a window saved at the screen's top or left
            // edge is centred instead.
            if ((WindowPosition != Rectangle.Empty) &&
                IsVisibleOnAnyScreen(WindowPosition) && (WindowPosition.X > 0) && (WindowPosition.Y > 0))
            {
                StartPosition =
                    FormStartPosition.Manual;
                DesktopBounds =
                    WindowPosition;
            }
            else
            {
                if (WindowPosition != Rectangle.Empty)
                {
                    this.Size = WindowPosition.Size;
                }

                if (rectMainWindow != Rectangle.Empty)
                {
                    this.StartPosition = FormStartPosition.Manual;
                    // Centres the form on the main window. For example, a main window at (100,100)
                    // sized 800x600 and a 400x300 form give (100+400-200, 100+300-150) =
                    // (300,250).
                    this.Location = new Point(rectMainWindow.Left + rectMainWindow.Width / 2 - Size.Width / 2, rectMainWindow.Top + rectMainWindow.Height / 2 - Size.Height / 2);
                }
            }

            windowInitialized = true;
        }
    }
}
