/*
 * A Windows Forms base form that remembers its desktop bounds per form name under a current-user
 * registry key and also tracks which form is current in DMThread.currentForm. The constructor
 * reads the saved bounds, Restore applies or centers them, move and resize events keep the bounds
 * up to date, and closing writes them back. Restore has to run before any tracking happens,
 * because moves and resizes are ignored until it finishes.
 */
using Autodesk.Revit.UI;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Interop;

namespace ZallaNix
{
	public class DMForm : Form
	{
		private string sFormName;
		private Rectangle WindowPosition;
		bool windowInitialized;
		Form formPrevious;
		
		public DMForm(string _sFormName)
		{
			// The previous current form is kept so that closing can put it back, which means
			// nested forms unwind in reverse order.
			formPrevious = DMThread.currentForm;
			DMThread.currentForm = this;
			sFormName = _sFormName;
			windowInitialized = false;
			var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\DorleRa Software\\Forms\\" + sFormName);
			if (regKey != null)
			{
				object x = regKey.GetValue("x");
				object y = regKey.GetValue("y");
				object width = regKey.GetValue("width");
				object height = regKey.GetValue("height");
				// All four values must be present. Otherwise the bounds stay an empty rectangle,
				// which Restore treats as having no saved position.
				if (x != null && y != null && width != null && height != null)
				{
					WindowPosition = new Rectangle(
						DMUtil.atoi(x.ToString()),
						DMUtil.atoi(y.ToString()),
						DMUtil.atoi(width.ToString()),
						DMUtil.atoi(height.ToString()));
				}
				else
				{
					WindowPosition = new Rectangle();
				}
			}
			else
			{
				WindowPosition = new Rectangle();
			}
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
			SaveWindow();
			DMThread.currentForm = formPrevious;
		}

		public void TrackWindow()
		{
			// This is false during construction and while Restore sets the bounds, so only changes
			// made after Restore finishes are recorded.
			if (!windowInitialized)
			{
				return;
			}

			WindowPosition = this.DesktopBounds;
		}

		public virtual void SaveWindow()
		{
			try
			{
				// CreateSubKey opens the key or creates it. Values are stored as strings and
				// parsed back with DMUtil.atoi.
				var regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\DorleRa Software\\Forms\\" + sFormName);
				if (regKey != null)
				{
					regKey.SetValue("x", WindowPosition.Left.ToString());
					regKey.SetValue("y", WindowPosition.Top.ToString());
					regKey.SetValue("width", WindowPosition.Width.ToString());
					regKey.SetValue("height", WindowPosition.Height.ToString());
				}
			}
			catch (Exception ex)
			{
				// Failures are reported instead of thrown, so closing goes ahead.
				DMCommand.HandleExceptionMessage(
					"Error saving registry value.",
					"SaveRegistryValue",
					"SaveWindow",
					ex,
					null
				);
			}
		}

		/// <summary>
		/// This returns true even if the rectangle only partly overlaps some screen's working area.
		/// </summary>
		private bool IsVisibleOnAnyScreen(Rectangle rect)
		{
			foreach (Screen screen in Screen.AllScreens)
			{
				if (screen.WorkingArea.IntersectsWith(rect))
				{
					return true;
				}
			}
			return false;
		}

		internal void Restore(Rectangle rectMainWindow)
		{
			windowInitialized = false;
			// The saved size is raised to at least PreferredSize. For an empty saved rectangle
			// this gives (0,0,preferred width,preferred height), which is no longer Empty, so the
			// else branch applies that size and then centers it.
			if (WindowPosition.Width < PreferredSize.Width)
			{
				WindowPosition.Width = PreferredSize.Width;
			}

			if (WindowPosition.Height < PreferredSize.Height)
			{
				WindowPosition.Height = PreferredSize.Height;
			}

			// The saved location is used only if it overlaps a screen and both X and Y are
			// positive.
			if (WindowPosition != Rectangle.Empty && IsVisibleOnAnyScreen(WindowPosition) && WindowPosition.X > 0 && WindowPosition.Y > 0)
			{
				StartPosition = FormStartPosition.Manual;
				DesktopBounds = WindowPosition;
			}
			else
			{
				if (WindowPosition != Rectangle.Empty)
				{
					Size = WindowPosition.Size;
				}

				if (rectMainWindow != Rectangle.Empty)
				{
					StartPosition = FormStartPosition.Manual;
					// This centers the form on the main window. For example, a main window at
					// (100,50) sized 800x600 and a form sized 400x300 give (300,200).
					Location = new Point(rectMainWindow.Left + (rectMainWindow.Width / 2) - (Size.Width / 2), rectMainWindow.Top + (rectMainWindow.Height / 2) - (Size.Height / 2));
				}
			}
			windowInitialized = true;
		}
	}
}
