/*
 * A WPF dialog lists distribution panels that have arc-flash results and writes stickers for all
 * of them, or for the checked ones, into one HTML file. The window builds the view model and
 * passes in its folder picker as SelectFolder. The view model's constructor walks the panel tree
 * depth-first from the root panels, indents names by level and puts unused top-level panels last.
 * PrintStickers asks for a folder, then optionally recalculates and records the folder inside one
 * transaction group. It then copies the stylesheet and images and writes the stickers four to a
 * page.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Customization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace ZallaNix.UIForm
{
	/// <summary>
	/// Interaction logic for PrintArcFlashStickers.xaml
	/// </summary>
	public partial class PrintArcFlashStickersView : Window
	{
		public PrintArcFlashStickersView(Document doc)
		{
			InitializeComponent();

			// Create model
			PrintArcFlashStickersViewModel m = new PrintArcFlashStickersViewModel(doc);
			// The delegate keeps the Windows Forms folder dialog inside the view. It returns null
			// when the user cancels.
			m.SelectFolder = SelectFolder;
			DataContext = m;

			WPFUtil.SetRevitAsOwner(this);
		}

		private string SelectFolder(string sInitialPath)
		{
			using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
			{
				dlg.SelectedPath = sInitialPath;
				dlg.Description = "Select folder to save arc-flash stickers to.";
				if (dlg.ShowDialog(new WindowHandle(this)) != System.Windows.Forms.DialogResult.OK)
				{
					return null;
				}
				else
				{
					return dlg.SelectedPath;
				}
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			WPFUtil.SavePlacement(this);
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			WPFUtil.LoadPlacement(this, "", true);
		}

		/// <summary>
		/// We generally use the WPFUtil library for saving and loading the form's position
		/// on the screen.  This library only works with WPF Windows.
		/// Forms Common Dialogs need the hwnd of what they're parented to and calling GetHandle() 
		/// on a WPF Window will throw an exception.  Instead we use WindowHandle to convert the WPF
		/// Window's hwnd to a hwnd to pass to forms Common Dialogs.
		/// </summary>
		private class WindowHandle : System.Windows.Forms.IWin32Window
		{
			public WindowHandle(Window window)
			{
				Handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
			}
			public IntPtr Handle { get; private set; }
		}
	}

	public class PrintArcFlashStickersViewModel : ViewModelBase
	{
		public System.Func<string, string> SelectFolder { get; set; }

		private Document doc;
		public ObservableCollection<PrintArcFlashStickersModel> Panels { get; private set; } = new ObservableCollection<PrintArcFlashStickersModel>();
		
		/// <summary>
		/// The value lives only in UserOptions.ArcFlashStickersCalculate; this view model keeps no
		/// field for it.
		/// </summary>
		public bool CalculateBeforePrint
		{
			get
			{
				return UserOptions.ArcFlashStickersCalculate;
			}
			set
			{
				UserOptions.ArcFlashStickersCalculate = value;
				RaisePropertyChanged("CalculateBeforePrint");
			}
		}


		private bool? _dialogResult = null;
		public bool? DialogResult
		{
			get
			{
				return _dialogResult;
			}
			set
			{
				_dialogResult = value;
				RaisePropertyChanged("DialogResult");
			}
		}

		public PrintArcFlashStickersViewModel(Document _doc)
		{
			doc = _doc;

			List<FamilyInstance> unused_top_level_panels = new List<FamilyInstance>();
			// Unused top-level panels are set aside and added after all other trees, so they
			// appear at the bottom of the list.
			foreach (FamilyInstance fi_root in DistributionEquipment.FindRootPanels(doc, true, false))
			{
				if (DistributionEquipment.IsUnusedTopLevelPanel(fi_root))
				{
					unused_top_level_panels.Add(fi_root);
				}
				else
					AddPanelToList(fi_root, "");
			}

			// Add unused panels to bottom of list
			foreach (FamilyInstance p in unused_top_level_panels)
			{
				AddPanelToList(p, "", true);
			}

			m_cmdPrintAll = new RelayCommand(PrintAll);
			m_cmdPrintSelected = new RelayCommand(PrintSelected);
		}

		private RelayCommand m_cmdPrintAll = null;
		public System.Windows.Input.ICommand CmdPrintAll
		{
			get
			{
				return m_cmdPrintAll;
			}
		}

		private RelayCommand m_cmdPrintSelected = null;
		public System.Windows.Input.ICommand CmdPrintSelected
		{
			get
			{
				return m_cmdPrintSelected;
			}
		}

		private void PrintAll(object obj)
		{
			List<FamilyInstance> panels = new List<FamilyInstance>();
			// Printing all ignores the check boxes and takes every listed panel in list order.
			foreach (PrintArcFlashStickersModel m in Panels)
			{
				panels.Add(m.Panel);
			}

			if (PrintStickers(panels))
			{
				this.DialogResult = true;
			}
		}

		private void PrintSelected(object obj)
		{
			List<FamilyInstance> panels = new List<FamilyInstance>();
			foreach (PrintArcFlashStickersModel m in Panels)
			{
				if (m.IsChecked)
				{
					panels.Add(m.Panel);
				}
			}

			if (PrintStickers(panels))
			{
				// DialogResult becomes true only after a successful write. A cancelled folder
				// choice or a caught error leaves the dialog open.
				this.DialogResult = true;
			}
		}

		private void AddPanelToList(FamilyInstance panel, string sIndent, bool bUnusedPanel = false)
		{
			DMElementInfo panel_info = ElementInfo.GetPanelInfo(panel);

			// A panel is listed only when bArcCalcFault is set. Its downstream panels are still
			// walked, so a child can appear without its parent. Each level adds two spaces, so a
			// grandchild of a root gets four.
			if (panel_info.GetBool("bArcCalcFault"))
			{
				Panels.Add(new PrintArcFlashStickersModel(panel, sIndent + panel.Name) { IsUnusedPanel = bUnusedPanel });
			}

			foreach (FamilyInstance fi in DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, false))
			{
				// Descendants take the default false flag, so only the top-level panel itself is
				// marked unused.
				AddPanelToList(fi, sIndent + "  ");
			}
		}

		/// <summary>
		/// Print stickers for the selected panels.
		/// </summary>
		/// <param name="panels">List of DistributionEquipment panels to print</param>
		private bool PrintStickers(List<Autodesk.Revit.DB.FamilyInstance> panels)
		{
			try
			{
				using (TransactionGroup t = new TransactionGroup(doc, DMUtil.RemoveLinebreaks(cmd_3_5_Sch_ArcFlashStickers.name)))
				{
					// Get suggested folder path.
					DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
					string sInitialFolderPath = docInfo.GetString("sArcFlashStickerPath", DMUtil.GetDirectoryPath(doc));

					// Ask user where to save files.
					string folderPath = SelectFolder(sInitialFolderPath);
					if (folderPath == null)
					{
						return false;
					}

					// Assimilate merges the calculation and the saved path into a single undo
					// entry named after the command.
					t.Start();
					if (CalculateBeforePrint)
					{
						DistributionEquipment.Calculate(doc);
					}

					// Save path of arc-flash sticker folder so user doesn't need to pick folder again next time.
					string sSelectedPath = folderPath;
					// The document setting is written only when the chosen folder differs from the
					// stored one.
					if (sSelectedPath != docInfo.GetString("sArcFlashStickerPath"))
					{
						docInfo.SetString("sArcFlashStickerPath", sSelectedPath);
						docInfo.Save("Saved arc-flash stick folder");
					}

					t.Assimilate();

					// Copy arc-flash css file to printing folder.
					List<string> css_files = new List<string>();
					css_files.Add("zallanix-arc-flash.css");
					css_files.Add("zallanix-arc-flash-danger-header.gif");
					css_files.Add("zallanix-arc-flash-warning-header.gif");
					foreach (string css in css_files)
					{
						// Passing true overwrites copies left in the folder by an earlier run.
						System.IO.File.Copy(DMUtil.InstallFilePath(css), folderPath + "\\" + css, true);
					}

					StreamWriter wrtr = ArcFlash.PrintSticker_CreateHTML(folderPath);
					// Each pass writes a two-by-two table and then a zero-size rule that forces a
					// page break. For example, with six panels, i=0 prints panels 0 to 3, and i=4
					// prints panels 4 and 5 and leaves two empty cells. With zero panels, only the
					// file's opening and closing parts are written.
					for (int i = 0; i < panels.Count; i += 4)
					{
						wrtr.WriteLine("<table class=\"page\">");
						wrtr.WriteLine("<tr><td>");
						if (i < panels.Count)
						{
							ArcFlash.PrintSticker(panels[i], folderPath, wrtr);
						}
						wrtr.WriteLine("</td><td>");
						if ((i + 1) < panels.Count)
						{
							ArcFlash.PrintSticker(panels[i + 1], folderPath, wrtr);
						}
						wrtr.WriteLine("</td></tr>");
						wrtr.WriteLine("<tr><td>");
						if ((i + 2) < panels.Count)
						{
							ArcFlash.PrintSticker(panels[i + 2], folderPath, wrtr);
						}
						wrtr.WriteLine("</td><td>");
						if ((i + 3) < panels.Count)
						{
							ArcFlash.PrintSticker(panels[i + 3], folderPath, wrtr);
						}
						wrtr.WriteLine("</td></tr>");

						wrtr.WriteLine("</table>");
						wrtr.WriteLine("<hr style='width:0px;height:0px;page-break-after:always;'>");
					}
					ArcFlash.PrintSticker_CloseandOpenHTML(wrtr, folderPath);
				}
			}
			catch (UnauthorizedAccessException)
			{
				DMUtil.MessageBoxError("You do not have the required permissions to create a file in the selected folder.");
				return false;
			}
			catch (DirectoryNotFoundException)
			{
				DMUtil.MessageBoxError("The selected folder cannot be found.");
				return false;
			}

			return true;
		}
	}

	/// <summary>
	/// This is one row of the panel list. DisplayName already includes the indentation, and
	/// IsChecked decides which rows PrintSelected uses.
	/// </summary>
	public class PrintArcFlashStickersModel : ViewModelBase
	{
		public PrintArcFlashStickersModel(FamilyInstance panel, string sDisplayName)
		{
			Panel = panel;
			DisplayName = sDisplayName;
		}

		public FamilyInstance Panel { get; private set; }
		public string DisplayName { get; private set; }
		/// <summary>
		/// This is set once through the object initializer and raises no change notification.
		/// </summary>
		public bool IsUnusedPanel { get; set; }

		private bool _isChecked;
		public bool IsChecked
		{
			get
			{
				return _isChecked;
			}
			set
			{
				_isChecked = value;
				RaisePropertyChanged("IsChecked");
			}
		}
	}
}
