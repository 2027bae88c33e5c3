/*
 * Backs the transformer size editor: a voltage picklist drives a grid of size rows loaded from the
 * model, and commands add, rename or delete voltages and sizes through the model. Changing the
 * selected voltage first saves all model data to the document, except while ReloadVoltages sets a
 * suppression flag during its own reselection. Grid edits reach the model through CommitRow, and
 * reloads after a row commit are posted to the dispatcher rather than run at once. Each voltage
 * command and each size add or delete ends by rebuilding the rows from the model with LoadSizes,
 * which then restores or picks a selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using ZallaNix.UIForm.XfmrSize;

namespace ZallaNix.UIForm
{
	public class EditXfmrSizeViewModel : ViewModelBase
	{
		public EditXfmrSizeViewModel( EditXfmrSizeModel _model )
		{
			model = _model;
			// Sets the backing field rather than the property, so construction does not call
			// SaveAll; an empty voltage list leaves it null and LoadSizes shows no rows.
			_voltageSelectedItem = model.Voltages.FirstOrDefault();
			LoadSizes();
			
			CmdNewVoltage = new RelayCommand( (p) => NewVoltage() );
			CmdDeleteVoltage = new RelayCommand( (p) => DeleteVoltage() );
			CmdRenameVoltage = new RelayCommand( (p) => RenameVoltage() );
			
			CmdNewXfmrSize = new RelayCommand( (p) => NewXfmrSize() );
			CmdDeleteXfmrSize = new RelayCommand( (p) => DeleteXfmrSize() );
		}
		
		private EditXfmrSizeModel model { get; set; }
		public Autodesk.Revit.DB.Document doc { get { return model.doc; } }
		
		#region Standard properties
		/// <summary>
		/// Raised at the end of NewXfmrSize with the selected row, which can be null if the add
		/// failed and the voltage has no rows.
		/// </summary>
		public event Action<XfmrSizeRow> EditRowRequested;

		private bool? _dialogResult;
		
		/// <summary>
		/// Gets or sets the dialog result value
		/// </summary>
		public bool? DialogResult
		{
			get { return _dialogResult; }
			set
			{
				_dialogResult = value;
				RaisePropertyChanged("DialogResult");
			}
		}
		#endregion

		#region Commands
		public ICommand CmdNewVoltage		{ get; set; }
		public ICommand CmdDeleteVoltage	{ get; set; }
		public ICommand CmdRenameVoltage	{ get; set; }

		public ICommand CmdNewXfmrSize		{ get; set; }
		public ICommand CmdDeleteXfmrSize	{ get; set; }
		#endregion

		#region Voltage
		public List<string> VoltageItemsSource { get { return model.Voltages; } }

		private string _voltageSelectedItem { get; set; }

		public string VoltageSelectedItem
		{
			get { return _voltageSelectedItem; }
			set
			{
				_voltageSelectedItem = value;
				RaisePropertyChanged("VoltageSelectedItem");
				// A user switch of voltage writes the model to the document before the new
				// voltage's rows load; the SaveAll result is ignored here.
				if ( !_suppressVoltageChangeSave )
				{
					model.SaveAll();
				}
				LoadSizes();
			}
		}

		/// <summary>
		/// True only while ReloadVoltages assigns the selection, so reselecting after an add,
		/// rename or delete does not trigger a save.
		/// </summary>
		private bool _suppressVoltageChangeSave;

		private void ReloadVoltages(string sSelectedVoltage)
		{
			// The previous value is kept and restored in finally, so the flag is reset even if
			// reselection throws.
			bool bSuppressOld = _suppressVoltageChangeSave;
			_suppressVoltageChangeSave = true;
			try
			{
				// The sorted list is rebuilt first so Contains sees a newly added or renamed name;
				// after a failed rename the caller passes the old name, which stays selected.
				model.BuildVoltages();
				RaisePropertyChanged("VoltageItemsSource");

				if ( !string.IsNullOrEmpty( sSelectedVoltage ) && model.Voltages.Contains( sSelectedVoltage ) )
				{
					VoltageSelectedItem = sSelectedVoltage;
				}
				else
				{
					VoltageSelectedItem = model.Voltages.FirstOrDefault();
				}
			}
			finally
			{
				_suppressVoltageChangeSave = bSuppressOld;
			}
		}

		/// <summary>
		/// Gets the current value from the Voltage picklist control.
		/// </summary>
		private bool GetSelectedVoltage(out string _voltage, out int _ivoltage)
		{
			_ivoltage = -1;

			_voltage = "";
			// Returns true only when the selection parses as an int, e.g. "480" gives 480, while
			// "480V" returns false with _voltage still set.
			if ( _voltageSelectedItem != null && _voltageSelectedItem.Length > 0 )
			{
				_voltage = _voltageSelectedItem;
				if ( int.TryParse( _voltage, out _ivoltage ) ) return true;
			}

			return false;
		}

		private void NewVoltage()
		{
			string sName="";
			if ( DoNamingForm( out sName ) )
			{
				model.AddVoltage( sName );
				ReloadVoltages(sName);
				// The selection has already moved to the new voltage with no rows; common sizes
				// are added only if the name parses as a positive int, so this second LoadSizes is
				// needed to show them.
				model.AddAllSizes(sName);
				LoadSizes();
			}
		}

		private void RenameVoltage()
		{
			string sName="";
			int iid=-1;
			// Renames only a selection that parses as an int and is a known voltage; the model
			// returns the old name when its rename fails, so the picklist reselects whichever name
			// remains.
			if ( GetSelectedVoltage( out sName, out iid ) && ( model.VoltageExists( sName ) ) )
			{
				string sNewName="";
				if ( DoNamingForm( out sNewName, true ) )
				{
					string sResult = model.RenameVoltage( sName, sNewName );
					// Selected grid will reload!
					ReloadVoltages(sResult);
				}
			}
		}

		private void DeleteVoltage()
		{
			string sName="";
			int iid=-1;
			if ( GetSelectedVoltage( out sName, out iid ) )
			{
				if ( ConfirmDeleteVoltage( sName ) )
				{
					// Remove the voltage and its sizes.
					model.RemoveVoltage( sName );
					// Selection will be the first voltage.
					ReloadVoltages(null);
					LoadSizes();
				}
			}
		}

		private bool DoNamingForm( out string _name, bool _bRename = false )
		{
			_name = "";
			
			string sOriginal = "";
			int iTemp;
			if ( _bRename ) GetSelectedVoltage( out sOriginal, out iTemp );

			Func<string, bool> checkFunc = NewVoltageNameCheck;
			string caption = "New Transformer Voltage";
			if ( _bRename )
			{
				checkFunc = RenameVoltageNameCheck;
				caption = "Rename Transformer Voltage";
			}

			NewGroup dlg = new NewGroup( caption, checkFunc, sOriginal, "Voltage:" );
			if ( dlg.ShowDialog() == true )
			{
				// Only the first run of digits in the typed text is kept, e.g. "480V 3PH" becomes
				// "480", so names saved through this form are digit strings.
				_name = Regex.Match( dlg.GroupName, @"\d+" ).Value;
				return true;
			}

			return false;
		}

		private bool NewVoltageNameCheck( string newVoltage )
		{
			return VoltageNameCheck( newVoltage, true );
		}
		private bool RenameVoltageNameCheck( string newVoltage )
		{
			return VoltageNameCheck( newVoltage, false );
		}

		private bool VoltageNameCheck( string newVoltage, bool bNew )
		{
			if ( string.IsNullOrEmpty( newVoltage ) )
			{
				DMUtil.MessageBox( "Voltage cannot be blank." );
				return false;
			}

			// A name must contain at least one digit, because DoNamingForm keeps only the first
			// digit run.
			string sVoltNum = Regex.Match( newVoltage, @"\d+" ).Value;
			if ( sVoltNum == "" )
			{
				DMUtil.MessageBox( "Voltage must contain valid number." );
				return false;
			}

			// Compares the full typed text, ignoring case, against the existing names.
			if ( model.Voltages.Any( x => x.Equals( newVoltage, StringComparison.OrdinalIgnoreCase ) ) )
			{
				DMUtil.MessageBox( "Voltage with that name already exists." );
				return false;
			}

			return true;
		}

		private bool ConfirmDeleteVoltage( string _voltage )
		{
			string sMessage = "Are you sure you want to delete \"" + _voltage + "\"?";
			sMessage += "\n\nThis will remove all of the sizes.";

			int iReturn = DMUtil.DoTaskDialog( "Confirm Delete", sMessage, "Yes, delete voltage", "No, do not delete voltage", 2, false );
			return iReturn == 1;
		}

		#endregion

		#region Size
		
		public ObservableCollection<XfmrSizeRow> XfmrSizeItemsSource
		{
			get
			{
				if ( _xfmrSizeItemsSource == null )
				{
					_xfmrSizeItemsSource = new ObservableCollection<XfmrSizeRow>();
				}
				return _xfmrSizeItemsSource;
			}
		}
		private ObservableCollection<XfmrSizeRow> _xfmrSizeItemsSource;

		private XfmrSizeRow _xfmrSizeSelectedItem { get; set; }

		public XfmrSizeRow XfmrSizeSelectedItem
		{
			get
			{
				return _xfmrSizeSelectedItem;
			}
			set
			{
				_xfmrSizeSelectedItem = value;
				RaisePropertyChanged("XfmrSizeSelectedItem");
			}
		}

		public Visibility NoSizesVisibility
		{
			get
			{
				// Shown only when the grid has no rows; LoadSizes raises a change for it after
				// every rebuild.
				return ( XfmrSizeItemsSource.Count > 0 ? Visibility.Collapsed : Visibility.Visible );
			}
		}

		/// <summary>
		/// Loads the Sizes grid everytime voltage changes or is changed.
		/// </summary>
		private void LoadSizes( int ixSelect = -1 )
		{
			// Rows are recreated from model records on every load, so previously held XfmrSizeRow
			// objects are no longer in the grid.
			XfmrSizeItemsSource.Clear();

			if ( !string.IsNullOrEmpty( _voltageSelectedItem ) )
			{
				List<XfmrSizeRecord> list = model.GetSizes( _voltageSelectedItem );
				foreach ( XfmrSizeRecord size in list )
				{
					XfmrSizeItemsSource.Add( new XfmrSizeRow( size, this ) );
				}
			}

			RaisePropertyChanged( "XfmrSizeItemsSource" );
			RaisePropertyChanged( "NoSizesVisibility" );

			// Reselect the last saved item.
			if ( ixSelect >= 0 )
			{
				// ixSelect is a model record Index, not a grid position; e.g. NewXfmrSize passes
				// the new record's Index so that row is found after the kVA sort, while -1 falls
				// through to the first row.
				XfmrSizeSelectedItem = this.XfmrSizeItemsSource.FirstOrDefault( a => a.record.Index == ixSelect );
				if ( XfmrSizeSelectedItem != null ) return;
			}

			// Select the first item if no index or no match.
			XfmrSizeSelectedItem = this.XfmrSizeItemsSource.FirstOrDefault();
		}

		/// <summary>
		/// Per-row commits call this to reload sizes outside the DataGrid row-edit transaction.
		/// Reloading synchronously inside commit can trigger WPF InvalidOperationException
		/// (editing/items collection sync). Defer until the dispatcher is idle.
		/// </summary>
		internal void ReloadSizesDeferred( int ixSelect )
		{
			// Uses the calling thread's dispatcher; Background priority runs the reload after the
			// pending grid edit work has finished.
			Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
			dispatcher.BeginInvoke(
				new Action( () => LoadSizes( ixSelect ) ),
				DispatcherPriority.Background );
		}

		/// <summary>
		/// Saves a single size row edited in the grid.
		/// </summary>
		internal void CommitRow( XfmrSizeRow row, bool bReloadGrid )
		{
			if ( row == null ) return;

			string sVoltage;
			int iVoltage;
			// Rows are saved under the selected voltage; if it does not parse as an int, the edit
			// is dropped with no reload.
			if ( !GetSelectedVoltage( out sVoltage, out iVoltage ) ) return;

			// Negative input is made positive; a kVA of zero fails UpdateSize through IsKvaUnique,
			// which leads to a reload showing the stored values.
			double dkva = Math.Abs( DMUtil.atof( row.Kva ) );
			int ocpOne = ParseOcp( row.OcpOne );
			int ocpThree = ParseOcp( row.OcpThree );

			// bReloadGrid lets the caller choose between a deferred full reload, which re-sorts
			// rows by kVA, and refreshing only this row.
			if ( model.UpdateSize( row.record, sVoltage, dkva, ocpOne, ocpThree ) )
			{
				if ( bReloadGrid )
				{
					ReloadSizesDeferred( row.record.Index );
				}
				else
				{
					row.RefreshDisplay();
				}
			}
			else
			{
				// Validation failure (e.g. duplicate kVA): reload the grid deferred.
				ReloadSizesDeferred( row.record.Index );
			}
		}

		private static int ParseOcp( string value )
		{
			int result;
			// Text that fails to parse yields 0, and Abs keeps the result non-negative.
			if ( !int.TryParse( DMUtil.StripNegativeSign( value ), out result ) ) result = 0;
			return Math.Abs( result );
		}

		private void NewXfmrSize()
		{
			string sVoltage;
			int iVoltage;
			if ( GetSelectedVoltage( out sVoltage, out iVoltage ) )
			{
				// GetNextKva takes the next common kVA above the largest existing one for this
				// voltage, then steps it upward until it is unique.
				double dkva = model.GetNextKva( sVoltage );
				int index = model.AddNewSize( sVoltage, iVoltage, dkva );
				LoadSizes( index );

				if ( EditRowRequested != null )
				{
					EditRowRequested( this.XfmrSizeSelectedItem );
				}
			}
		}

		private void DeleteXfmrSize()
		{
			XfmrSizeRow selectedItem = XfmrSizeSelectedItem;
			if ( selectedItem == null ) return;

			// Keeps the grid position rather than the record Index, so e.g. deleting position 2 of
			// 3 rows selects the new last row at position 1.
			int ixSelect = XfmrSizeItemsSource.IndexOf( selectedItem );
			model.RemoveSize( selectedItem.record );
			LoadSizes();
			// Reselect based on previously selected index.
			if ( XfmrSizeItemsSource.Count > 0 )
			{
				if ( ixSelect >= XfmrSizeItemsSource.Count || ixSelect < 0 )
				{
					ixSelect = XfmrSizeItemsSource.Count - 1;
				}
				XfmrSizeSelectedItem = XfmrSizeItemsSource[ixSelect];
			}
		}

		#endregion

		/// <summary>
		/// Returns false if either the group save or the size save fails.
		/// </summary>
		public bool SaveAll() { return model.SaveAll(); }
	}
}
