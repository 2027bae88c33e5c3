/*
 * Builds and shows a review grid of quality-control rows for a Revit document. The model's
 * constructor runs a progress dialog whose work callback builds the panel, branch circuit and
 * instance lists in turn, then copies whichever lists exist into one observable collection. The
 * view model exposes that collection, the selected row, and the highlight and export commands. The
 * window supplies the highlight action and blocks grid edits on rows that fail their workshare
 * check. Edits run directly after closing when modal, or are passed as a QCRequest to an external
 * event handler when modeless.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Linq;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm.Custom;
using ZallaNix.UIForm.Quality_Control_Fields;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix.UIForm
{
	public partial class Quality_Control : Window
	{
		/// <summary>
		/// Fires when a cell enters edit mode; a selected row that fails its workshare check has
		/// the edit cancelled and its element passed to ForceRevitError.
		/// </summary>
		private void datagrid_OnBeginEdit(object sender, DataGridBeginningEditEventArgs e)
		{
			if(ViewModel.Selected_Row != null && !ViewModel.Selected_Row.Is_WorkShare_Status_Ok)
			{
				Element ele = Doc.GetElement(ViewModel.Selected_Row.eId);
				
				// Cancel is set before the call, so the grid stays out of edit mode whatever
				// ForceRevitError does.
				e.Cancel = true;
				ele.ForceRevitError();
			}
		}


		public Quality_Control(UIDocument uidoc, string commandName, bool IsModeless = false)
		{
			InitializeComponent();
			// The model shows its progress dialog during construction; on cancel this returns
			// early, leaving ViewModel, Uidoc, Doc and DataContext unset, so IsCanceled is the
			// only member meant for use afterwards.
			model = new Quality_ControlModel(uidoc, commandName);
			if (model.IsCanceled) return;
			ViewModel = new Quality_ControlViewModel(model, uidoc);
			Uidoc = uidoc;
			Doc = uidoc.Document;
			this.IsModeless = IsModeless;
			this.DataContext = ViewModel;

			if (ViewModel.HighlightAction == null)
			{
				// The view model's Highlight_Click command invokes this action, so highlighting
				// runs here, where the window can close itself first.
				ViewModel.HighlightAction = () => HighlightDevice();
				
			}
			if(IsModeless)
			{
				// ExEvent is set only in modeless mode, and Edit_Click reads it only in that
				// branch.
				ExEvent = DMExternalEventHandlerSingleton.Instance();
			}
			WPFUtil.SetRevitAsOwner(this);
		}

		private Quality_ControlModel model { get; set; }
		public bool IsCanceled
		{
			get
			{
				return model.IsCanceled;
			}
		}
		bool  IsModeless { get; set; }
		private UIDocument Uidoc { get; set; }
		DMExternalEventHandlerSingleton ExEvent { get; set; }
		private Document Doc { get; set; }

		private Quality_ControlViewModel ViewModel { get; set; }

		/// <summary>
		/// Closes the window before highlighting, so the highlight runs with the dialog already
		/// gone and, when modal, DialogResult true.
		/// </summary>
		private void HighlightDevice()
		{
			if (ViewModel.Selected_Row == null)
			{
				DMUtil.MessageBox("Nothing selected to highlight.");
				
			}
			else if (ViewModel.Selected_Row.eId != null)
			{
				// Branch circuit rows resolve to an ElectricalSystem and all others to a
				// FamilyInstance; the as casts give null when the element is some other type.
				if (ViewModel.Selected_Row.DeviceType == Branch_Circuit_Fields.CircuitDeviceType)
				{
					ElectricalSystem ele = Doc.GetElement(ViewModel.Selected_Row.eId) as ElectricalSystem;
					// WPF throws when DialogResult is set on a window not shown with ShowDialog,
					// hence the modeless guard.
					if (!IsModeless) DialogResult = true;
					this.Close();
					HighlightClass hc = new HighlightClass(ele);
					hc.Highlight();
				}
				else
				{
					FamilyInstance fi = Doc.GetElement(ViewModel.Selected_Row.eId) as FamilyInstance;
					if (!IsModeless) DialogResult = true;
					this.Close();
					HighlightClass hc = new HighlightClass(fi);
					hc.Highlight();
					
				}
				
			}
		}
		/// <summary>
		/// A null selection only shows a message; otherwise the edit either goes through the
		/// handler singleton or runs after this dialog has closed.
		/// </summary>
		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel.Selected_Row == null)
			{
				DMUtil.MessageBox("Nothing selected to edit.");
				
			}
			else
			{
				if (IsModeless)
				{
					// The request carries the selected row, and its Execute later calls DoEdit on
					// it.
					ExEvent.Make(new QCRequest() {RequestID = QCRequest.QCRequestId.EditPanel, Uidoc = Uidoc, SelectedRow = ViewModel.Selected_Row });
				}
				else
				{
					this.DialogResult = true;
					this.Close();
					// DoEdit runs after the window has closed, so any editing UI it opens is not
					// covered by this dialog.
					ViewModel.Selected_Row.DoEdit();
				}
				
			}
			
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Placement is saved and loaded under an empty key, which pairs these two handlers.
			WPFUtil.SavePlacement(this, "");
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			WPFUtil.LoadPlacement(this, "", true);
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
	/// <summary>
	/// Carries the work for one external event call: a request id, the document and the row to act
	/// on.
	/// </summary>
	public class QCRequest : IDMRequest
	{
		#region Enumerations

		//------------------------------------------------------------
		// Request ID's
		//------------------------------------------------------------
		public enum QCRequestId
		{
			None,
			EditPanel,
			HighlightPanel,
		};

		#endregion

		/// <summary>
		/// Zero is None, so a request whose id is never set does nothing in Execute.
		/// </summary>
		private QCRequestId _requestId = 0;

		public QCRequestId RequestID
		{
			get
			{
				return _requestId;
			}
			set
			{
				_requestId = value;
			}
		}

		public Quality_ControlRow SelectedRow { get; set; } = null;

		public UIDocument Uidoc { get; set; } = null;

		public void Execute()
		{
			try
			{
				switch (RequestID)
				{
					case QCRequestId.None:
						{
							break;
						}
					case QCRequestId.EditPanel:
						{
							// A null SelectedRow throws here, and the exception passes up through
							// the finally block.
							SelectedRow.DoEdit();
							
							break;
						}
				}
			}
			finally
			{
				
			}
		}
	}
	/// <summary>
	/// Binds the grid: rows and selection come from the model, and the commands are wired in the
	/// constructor.
	/// </summary>
	public class Quality_ControlViewModel : ViewModelBase
	{
		private Quality_ControlRow _selectedRow;
		private bool? _dialogResult = null;
		private System.Windows.Input.ICommand _cmdOK = null;
		private System.Windows.Input.ICommand _cmdCancel = null;
		public Quality_ControlViewModel(Quality_ControlModel _model, UIDocument uidoc)
		{
			Model = _model;
			Uidoc = uidoc;
			// The first row is preselected so highlight and edit work at once; an empty list
			// leaves it null, which gives the "Nothing selected" messages.
			if (Model.qc_rows.Count > 0)
			{
				Selected_Row = Model.qc_rows.First();
			}

			Highlight_Click = new RelayCommand(Highlight_Device);
			Export_To_Excel_Click = new RelayCommand(Export_To_File);
		}

		public System.Windows.Input.ICommand Export_To_Excel_Click { get; set; }
		public Action HighlightAction { get; set; } 
		UIDocument Uidoc { get; set; }
		private Quality_ControlModel Model { get; set; }
		#region Export Settings
		/// <summary>
		/// Document-info keys that remember where the last export was saved.
		/// </summary>
		private string InProjectFolderAtt
		{
			get { return "Is QC Export File In Project Folder"; }
		}
		private string ExportFullFilePathAtt
		{
			get { return "QC Export Full File Path"; }
		}
		#endregion
		/// <summary>
		/// Proposes the project folder and name by default. With a stored path, its name is used,
		/// and its folder only when the last export was outside the project folder. Any error while
		/// reading the settings is swallowed, so the dialog still opens. For example, a stored path
		/// in an Out folder with the flag false opens in Out; with the flag true it opens in the
		/// project folder.
		/// </summary>
		public void Export_To_File(Object obj)
		{
			System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			
			try
			{
				DMElementInfo docInfo = ElementInfo.GetDocumentInfo(Uidoc.Document);
				string projectDir = Uidoc.Document.PathName;
				string fullFilePath = docInfo.GetString(ExportFullFilePathAtt);
				
				saveFileDialog1.InitialDirectory = System.IO.Path.GetDirectoryName(projectDir);
				saveFileDialog1.FileName = System.IO.Path.GetFileNameWithoutExtension(projectDir);
				
				if (fullFilePath != "")
				{
					if (!docInfo.GetBool(InProjectFolderAtt))
					{
						saveFileDialog1.InitialDirectory = System.IO.Path.GetDirectoryName(fullFilePath);
					}
					saveFileDialog1.FileName = System.IO.Path.GetFileNameWithoutExtension(fullFilePath);
					
				}
			}
			catch (Exception)
			{
				
			}
			saveFileDialog1.Filter = "Excel Spreedsheet|*.xlsx|Comma Delimited|*.csv";
			saveFileDialog1.RestoreDirectory = true;
			System.Windows.Forms.DialogResult result = saveFileDialog1.ShowDialog(new RevitWindowHandle(Uidoc.Application));
			if (result == System.Windows.Forms.DialogResult.OK)
			{
				bool isModelPath = false;
				
				// True only when the chosen folder equals the project file's folder.
				isModelPath = System.IO.Path.GetDirectoryName(saveFileDialog1.FileName) ==
				System.IO.Path.GetDirectoryName(Uidoc.Document.PathName);
				
				
				// Settings are stored in the document, which needs a transaction. They are
				// committed before the file is written, so they persist even if the write fails.
				using (Transaction t = new Transaction(Uidoc.Document, "Saving file Loation"))
				{
					t.Start();
					DMElementInfo docInfo = ElementInfo.GetDocumentInfo(Uidoc.Document);
					docInfo.SetBool(InProjectFolderAtt, isModelPath);
					docInfo.SetString(ExportFullFilePathAtt, saveFileDialog1.FileName);
					docInfo.SaveDuringTransaction();
					t.Commit();
				}

				// Only the exact lowercase extension ".csv" gives CSV; anything else, such as
				// ".CSV", is written as an xlsx workbook.
				if (System.IO.Path.GetExtension(saveFileDialog1.FileName) == ".csv")
				{
					Export_To_File_CSV(saveFileDialog1.FileName);
				}
				else
				{
					Export_To_File_Excel(saveFileDialog1.FileName);
                }
			}
		}
		/// <summary>
		/// Writes a header and one line per row. Export_List has already doubled the quotes, and
		/// Device, Value and Comment are wrapped in quotes so embedded commas survive. Write errors
		/// are shown in a message box.
		/// </summary>
		private void Export_To_File_CSV(string filename)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			string first_line = $"{"Object Id"},{"DeviceType"},{"Device"}," +
	$"{"Property"},{"Value"},{"Comment"}";
			sb.AppendLine(first_line);
			foreach (Quality_ControlRow qcr in Model.qc_rows)
			{
				List<string> s = qcr.Export_List();
				// Example: a Value of 12" box becomes "12"" box" on the line.
				string s1 = $"{s[0]},{s[1]},\"{s[2]}\",{s[3]},\"{s[4]}\",\"{s[5]}\"";
				sb.AppendLine(s1);
			}
			try
			{
				System.IO.File.WriteAllText(filename, sb.ToString());
				
			}
			catch (Exception ex)
			{
				DMUtil.MessageBox("Unable to write the export file: " + ex.Message);
			}

		}
		/// <summary>
		/// Header goes on row 0 and each QC row on the next row, its six strings written left to
		/// right from column 0; errors from the file stream are not caught here.
		/// </summary>
		private void Export_To_File_Excel(string filename)
		{
			//Create a new Excel workbook
			NPOI.SS.UserModel.IWorkbook workbook = new NPOI.XSSF.UserModel.XSSFWorkbook();

			// Create a sheet
			NPOI.SS.UserModel.ISheet sheet = workbook.CreateSheet("2");

			int sheetRowId = 0;
			int sheetCellId = 0;
			// Add some data to the sheet
			NPOI.SS.UserModel.IRow row = sheet.CreateRow(sheetRowId);

			// Add column headers and data


			// For the header row, set the column titles.
			row.CreateCell(0).SetCellValue("Object Id");
			row.CreateCell(1).SetCellValue("DeviceType");
			row.CreateCell(2).SetCellValue("Device");
			row.CreateCell(3).SetCellValue("Property");
			row.CreateCell(4).SetCellValue("Value");
			row.CreateCell(5).SetCellValue("Comment");


			// For the next rows, start setting the cell values.
			foreach (Quality_ControlRow qcr in Model.qc_rows)
			{
				sheetRowId++;
				row = sheet.CreateRow(sheetRowId);
				// Starting at -1 makes the first increment land on column 0.
				sheetCellId = -1;
				foreach (string s in qcr.Export_List())
				{
					sheetCellId++;
					row.CreateCell(sheetCellId).SetCellValue(s);
				}
				
			}
			using (System.IO.FileStream file = new System.IO.FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
			{
				workbook.Write(file, false);
				file.Close();
			}
		}

		public System.Windows.Input.ICommand Highlight_Click { get; set; }
		/// <summary>
		/// Throws if HighlightAction was never set; the window sets it in its constructor.
		/// </summary>
		public void Highlight_Device(Object obj)
		{
			HighlightAction();
		}
		public System.Windows.Input.ICommand Edit_Click { get; set; }
		public ParentObservableCollection<Quality_ControlRow> QC_Rows
		{
			get
			{
				

				return Model.qc_rows;
			}
			set
			{
				// Replacing the collection notifies the grid, which then rebinds to the new
				// instance.
				Model.qc_rows = value;
				RaisePropertyChanged("QC_Rows");
			}
		}

		public Quality_ControlRow Selected_Row
		{
			get
			{
				return _selectedRow;
			}
			set
			{
				_selectedRow = value;
				RaisePropertyChanged("Selected_Row");
			}
		}
		public bool? DialogResult
		{
			get { return _dialogResult; }
			set
			{
				_dialogResult = value;
				RaisePropertyChanged("DialogResult");
			}
		}

		public System.Windows.Input.ICommand CmdOK
		{
			get
			{
				if (_cmdOK == null)
				{
					// Created on first access and reused after that; each one only sets
					// DialogResult, which the bound view observes.
					_cmdOK = new RelayCommand(p => this.BtnOK());
				}
				return _cmdOK;
			}
		}

		private void BtnOK()
		{
			DialogResult = true;
		}

		public System.Windows.Input.ICommand CmdCancel
		{
			get
			{
				if (_cmdCancel == null)
				{
					_cmdCancel = new RelayCommand(p => this.BtnCancel());
				}
				return _cmdCancel;
			}
		}

		private void BtnCancel()
		{
			DialogResult = false;
		}
	}
	/// <summary>
	/// The progress dialog is shown modally and runs DoWork; when it is cancelled, qc_rows stays
	/// null. The rows come from three static Fields_List collections, added in panel, branch
	/// circuit, then instance order, which is the grid order.
	/// </summary>
	public class Quality_ControlModel
	{
		public Quality_ControlModel(UIDocument uidoc, string commandName)
		{
			Project = new QC_Project(uidoc, commandName);
			progressBar = new DMProgressBar("Building Override List for Review",
				DoWork, Project);
			progressBar.ShowDialog();
			if(IsCanceled) return;
			qc_rows = new ParentObservableCollection<Quality_ControlRow>();
			if (Panel_Fields.QC_Panel.Fields_List != null)
				Panel_Fields.QC_Panel.Fields_List.ForEach(u => qc_rows.Add(u));
			if (Branch_Circuit_Fields.QC_Branch_Circuit.Fields_List != null)
				Branch_Circuit_Fields.QC_Branch_Circuit.Fields_List.ForEach(u => qc_rows.Add(u));
			if (Instance_Fields.QC_Instance.Fields_List != null)
				Instance_Fields.QC_Instance.Fields_List.ForEach(u => qc_rows.Add(u));

		}
		private void DoWork(DMProgressBar asyncBar, object obj)
		{
			QC_Project projObj = obj as QC_Project;
			// Cancel is checked before each stage, so cancelling stops all stages after the
			// current one.
			if (asyncBar.Cancel) return;
			Panel_Fields.QC_Panel.BuildList(asyncBar, projObj);
			if (asyncBar.Cancel) return;
			Branch_Circuit_Fields.QC_Branch_Circuit.BuildList(asyncBar, projObj);
			if (asyncBar.Cancel) return;
			Instance_Fields.QC_Instance.BuildList(asyncBar, projObj);
		}

		
		private DMProgressBar progressBar { get; set; }
		public bool IsCanceled
		{
			get
			{
				return progressBar.Cancel;
			}
		}

		private QC_Project Project { get; set; }
		public ParentObservableCollection<Quality_ControlRow> qc_rows { get; set; }
	}
	/// <summary>
	/// Wraps an IQuality_ControlRow; each getter asks the wrapped row again, so values reflect its
	/// current state.
	/// </summary>
	public class Quality_ControlRow : INotifyPropertyChanged
	{
		public Quality_ControlRow(IQuality_ControlRow qc_row, Document doc)
		{
			_qc_row = qc_row;
			Doc = doc;
		}
		public bool HasPropertyChanged = false;
		private Document Doc { get; set; }

		private IQuality_ControlRow _qc_row { get; set; }
		public string DeviceType
		{
			get
			{
				return _qc_row.GetDeviceType();
			}
		}
		public string Device
		{
			get
			{
				return _qc_row.GetDevice();
			}
		}
		public string Property
		{
			get
			{
				return _qc_row.GetProperty();
			}
		}
		public string Value
		{
			get
			{
				return _qc_row.GetValue();
			}
		}
		public string Id
		{
			get
			{
				return _qc_row.GetId().ToString();
			}
		}
		public ElementId eId
		{
			get
			{
				return _qc_row.GetId();
			}
		}
		public bool Is_WorkShare_Status_Ok
		{
			get
			{
				return _qc_row.Is_Workshare_Status_Ok();
			}
		}
		public void DoEdit()
		{
			_qc_row.DoEdit();
		}

		public string Comment
		{
			get
			{
				return _qc_row.GetComment();
				
			}
			set
			{
				if (!_qc_row.Is_Workshare_Status_Ok())
				{
					RaisePropertyChanged("Comment");
				}
				// The setter opens its own transaction, so it fails if the caller already has one
				// open.
				using(Transaction t = new Transaction(Doc, "Updating Comment"))
				{
					t.Start();
					_qc_row.SetComment(value);
					t.Commit();
				}
				
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public void RaisePropertyChanged(string property)
		{
			if (PropertyChanged != null)
			{
				// The flag is set only when a listener is attached, since notifications with no
				// listener return early.
				HasPropertyChanged = true;
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
			
		}

		/// <summary>
		/// Returns six strings in export column order with each double quote doubled; a null from
		/// the wrapped row would throw here.
		/// </summary>
		public List<string> Export_List()
		{
			List<string> s = new List<string>
			{
				Id.Replace("\"", "\"\""),
				DeviceType.Replace("\"", "\"\""),
				Device.Replace("\"", "\"\""),
				Property.Replace("\"", "\"\""),
				Value.Replace("\"", "\"\""),
				Comment.Replace("\"", "\"\"")
			};
			return s;
		}

	}
	/// <summary>
	/// Loads shared document data for the field builders: wire ampacity table, conductor options,
	/// feeder graphics and document info. It flags project objects only while the document's
	/// eligibility bool is false.
	/// </summary>
	public sealed class QC_Project
	{
		public QC_Project(UIDocument uidoc, string commandName)
		{
			Uidoc = uidoc;
			Doc = uidoc.Document;

			tblWireAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(Doc));
			Conductor_Options = new ConductorOptions(Doc, true);
			OneLineDiagram.FeederGraphics.Load(Doc);
			InfoDoc = ElementInfo.GetDocumentInfo(Doc);
			if(!InfoDoc.GetBool(Instance_Fields.QC_Instance.EligibilityString))
			{
					UpdateProjectObjects(commandName);
			}

			
		}
		private void UpdateProjectObjects(string commandName)
		{
			// Assimilate merges both transactions into one undo entry named after the command.
			using (TransactionGroup tg = new TransactionGroup(Doc, commandName))
			{
				
				tg.Start();
				using (Transaction t = new Transaction(Doc, "trans"))
				{
					t.Start();
					foreach (FamilyInstance fi in Instance_Fields.QC_Instance.GetProjectFamilyInstances(Doc, false))
					{
						// Instances for which IsEditable returns false are skipped and stay
						// unflagged.
						if (!fi.IsEditable()) continue;
						DMElementInfo DMEI_file = ElementInfo.GetFamilyInstanceInfo(fi);
						DMEI_file.SetBool(Instance_Fields.QC_Instance.EligibilityString, true);
						DMEI_file.SaveDuringTransaction();

					}
					t.Commit();
				}
				using (Transaction t = new Transaction(Doc, "trans"))
				{
					t.Start();
					DMElementInfo DMEI_file = ElementInfo.GetDocumentInfo(Doc);
					// The document flag is set after the instances, so later runs skip this pass.
					DMEI_file.SetBool(Instance_Fields.QC_Instance.EligibilityString, true);
					DMEI_file.SaveDuringTransaction();
					t.Commit();
				}
				tg.Assimilate();
			}
		}

		public DMElementInfo InfoDoc { get; set; }
		public UIDocument Uidoc { get; set; }
		public Document Doc { get; set; }
		public DMTable tblWireAmpacity { get; set; }
		public ConductorOptions Conductor_Options { get; set; }

	}
}
