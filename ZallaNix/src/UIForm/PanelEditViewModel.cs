/*
 * Drives a Revit dialog for editing one or more electrical panels. The static entry points build a
 * PanelEditModel, this view model and a PanelEditView, then show the view modally inside a
 * TransactionGroup named "Edit Panel", which is assimilated only if it is still started when the
 * dialog closes. The constructor binds each button command to its handler, creates empty
 * family-name caches and reads document and registry flags. The calculate, swap and load handlers
 * write through the document and then rebuild the panel list. Afterwards they restore the previous
 * selection by element id, because reloading replaces the list items. Label properties show
 * EditMultiUtil.Varies when the selected panels disagree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Runtime.CompilerServices;

using ZallaNix.UIForm;
using ZallaNix.Utilities;
using ZallaNix.Electrical;
using static ZallaNix.Calculate;
using ZallaNix.Utilities.Extensions;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using System.Windows.Forms;
using WinInterop = System.Windows.Interop;       //winforms vs wpf

using DistributionEquipment = ZallaNix.DistributionEquipment;


namespace ZallaNix.UIForm
{
	public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
	{
		/// <summary>
		/// Opens the editor for one panel id. Unlike the list overload, it does not wrap the dialog
		/// in DistributionEquipment.Caches or ElementInfo.FamilyInfoCache.
		/// </summary>
		public static void PanelEditCommandFromOther(UIDocument uidoc, int panelId)
		{
			PanelEditModel model = new PanelEditModel(uidoc);

			PanelEditView PanelEditView = null;

			PanelEditViewModel PanelEditViewModel = new PanelEditViewModel(model, new List<int> { panelId });
			PanelEditView = new PanelEditView(PanelEditViewModel);


			// The group collects every transaction committed while the dialog is open, so
			// Assimilate can merge them into one undo entry named "Edit Panel".
			using (TransactionGroup tg = new TransactionGroup(uidoc.Document, "Edit Panel"))
			{
				tg.Start();

				// Stops before the dialog is shown, so no edits are made outside a started group.
				if (tg.GetStatus() != TransactionStatus.Started)
				{
					DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
					return;
				}

				// ShowDialog blocks until the window closes, and every command the user runs
				// executes during this call, inside the group.
				PanelEditView.ShowDialog();

				// The status is checked again because work done during the dialog can end the
				// group. Assimilate is only reached while the group is still started.
				if (tg.GetStatus() != TransactionStatus.Started)
				{
					DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved." +
						"\n\nTransaction Status: " + tg.GetStatus().ToString());
					return;
				}

				// Merges the committed transactions into a single entry instead of leaving them as
				// separate ones.
				tg.Assimilate();
			}
		}
		/// <summary>
		/// List overload, used for several panels.
		/// </summary>
		public static void PanelEditCommandFromOther(UIDocument uidoc, List<int> idList)
		{
			// Both caches stay open for the whole dialog and the transaction group. They are
			// disposed in reverse order once the group's using block ends.
			using (new DistributionEquipment.Caches(true))
			using (new ElementInfo.FamilyInfoCache())
			{
				PanelEditModel model = new PanelEditModel(uidoc);

				PanelEditView PanelEditView = null;

				PanelEditViewModel PanelEditViewModel = new PanelEditViewModel(model, idList);
				PanelEditView = new PanelEditView(PanelEditViewModel);


				using (TransactionGroup tg = new TransactionGroup(uidoc.Document, "Edit Panel"))
				{
					tg.Start();

					if (tg.GetStatus() != TransactionStatus.Started)
					{
						DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
						return;
					}

					PanelEditView.ShowDialog();

					if (tg.GetStatus() != TransactionStatus.Started)
					{
						DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved." +
							"\n\nTransaction Status: " + tg.GetStatus().ToString());
						return;
					}

					tg.Assimilate();
				}
			}
		}

		#region fields
		private bool bDisplayError = false;
		private bool displaySpecialReport = true;
		/// <summary>
		/// Set in the constructor from VoltageDrop.CanUpsizeFeederCircuit for the document info.
		/// </summary>
		private bool CanDoUpsizing = false;
		/// <summary>
		/// Read from the registry in the constructor, with true passed as the fallback argument.
		/// </summary>
		private bool CalcDE = false;
		private bool CalcBC = false;
		/// <summary>
		/// True only when the document's iDMCircuitDescriptions value equals
		/// Options.iCircuitDescription_DM.
		/// </summary>
		private bool bDMCircuitDescriptions = false;
		private string sCustomGraphicGroup = "Custom Graphic";
		private const string sCustomOcpGroup = "Custom Graphic";
		private List<string> oneLineGroupItemSource = null;
		#endregion

		#region properties

		public PanelEditModel Model { get; set; }

		private DmBreakerOps BreakerOps { get; set; }

		public bool isAfterWPFLoaded { get; set; } = false;

		/// <summary>
		/// Both constructors hand the document and the initial selection to the base class, then
		/// share the same setup.
		/// </summary>
		public PanelEditViewModel(PanelEditModel _model, ElementId panel_to_select_id) : base(_model.Doc, panel_to_select_id)
		{
			PanelEditViewModelCommonConstructor(_model);
		}
		public PanelEditViewModel(PanelEditModel _model, List<int> idPanelList) : base(_model.Doc, idPanelList)
		{
			PanelEditViewModelCommonConstructor(_model);
		}
		/// <summary>
		/// Order matters here. Model, doc and InfoDoc are assigned first because
		/// SetUpstreamDescVisibility, the upsizing check and the circuit-description flag at the
		/// end all read from them.
		/// </summary>
		private void PanelEditViewModelCommonConstructor(PanelEditModel _model)
		{
			Model = _model;
			this.doc = Model.Doc;
			this.InfoDoc = ElementInfo.GetDocumentInfo(doc);
			SetUpstreamDescVisibility();
			BreakerOps = new Electrical.DmBreakerOps();
			CustomFeederTextFocused = false;
			CustomFeeder2TextFocused = false;
			// The cast picks the LoadPanels(object) overload, which restores the selection, rather
			// than the parameterless LoadPanels.
			LoadPanels_Click = new RelayCommand((Action<object>)LoadPanels);
			CalculateWholeProject_Click = new RelayCommand(CalculateWholeProject);
			SwapFeeders_Click = new RelayCommand(SwapFeeders);
			CalculatePartProject_Click = new RelayCommand(CalculatePartProject);
			MainDisconnectAmpsTripBreakerCurve_Click = new RelayCommand(MainDisconnectAmpsTripBreakerCurve);
			OCPTripBreakerCurve_Click = new RelayCommand(OCPTripBreakerCurve);
			OCPTrip2BreakerCurve_Click = new RelayCommand(OCPTrip2BreakerCurve);
			OnelineGraphics_Click = new RelayCommand(OnelineGraphics);
			OCPTripSharedParameter_Click = new RelayCommand(OCPTripSharedParameter);
			OCPTrip2SharedParameter_Click = new RelayCommand(OCPTrip2SharedParameter);
			OCPFrameSharedParameter_Click = new RelayCommand(OCPFrameSharedParameter);
			OCPFrame2SharedParameter_Click = new RelayCommand(OCPFrame2SharedParameter);
			XFMRImpedanceSharedParameter_Click = new RelayCommand(XFMRImpedanceSharedParameter);
			XFMRXRRatioSharedParameter_Click = new RelayCommand(XFMRXRRatioSharedParameter);
			XFMRkVASharedParameter_Click = new RelayCommand(XFMRkVASharedParameter);
			UpstreamDescSharedParameter_Click = new RelayCommand(UpstreamDescSharedParameter);
			BusAmpsSharedParameter_Click = new RelayCommand(BusAmpsSharedParameter);
			XFMRkFactorSharedParameter_Click = new RelayCommand(XFMRkFactorSharedParameter);
			MainDisconnectTypeSharedParameter_Click = new RelayCommand(MainDisconnectTypeSharedParameter);
			MainDisconnectTripSharedParameter_Click = new RelayCommand(MainDisconnectTripSharedParameter);
			MainDisconnectFrameSharedParameter_Click = new RelayCommand(MainDisconnectFrameSharedParameter);
			DisplayOneLineSharedParameter_Click = new RelayCommand(DisplayOneLineSharedParameter);
			IGSharedParameter_Click = new RelayCommand(IGSharedParameter);
			IG2SharedParameter_Click = new RelayCommand(IG2SharedParameter);
			PanelScheduleHeaderNote_Click = new RelayCommand(PanelScheduleHeaderNote);
			PanelScheduleFooterNote_Click = new RelayCommand(PanelScheduleFooterNote);
			// Each instance gets its own empty ElementId-to-name caches for the one-line, upstream
			// OCP, OCP and feeder graphics.
			_oneLineGraphicFamilyCache = new Dictionary<ElementId, string>();
			_oneLineTypeFamilyCache = new Dictionary<ElementId, string>();
			_upstreamOcpGraphicFamilyCache = new Dictionary<ElementId, string>();
			_upstreamOcpTypeFamilyCache = new Dictionary<ElementId, string>();
			_upstreamOcpGraphicFamilyCache2 = new Dictionary<ElementId, string>();
			_upstreamOcpTypeFamilyCache2 = new Dictionary<ElementId, string>();
			_ocpGraphicFamilyCache = new Dictionary<ElementId, string>();
			_ocpTypeFamilyCache = new Dictionary<ElementId, string>();
			_feederIdGraphicFamilyCache = new Dictionary<ElementId, string>();
			_feederIdTypeFamilyCache = new Dictionary<ElementId, string>();
			_transferDataCache = new List<ElementId>();
			CanDoUpsizing = VoltageDrop.CanUpsizeFeederCircuit(InfoDoc);
			// Both flags default to true when the registry call falls back to its second argument.
			CalcDE = DMUtil.RegGetBool(Calculate.DoDistributionEquipment, true);
			CalcBC = DMUtil.RegGetBool(Calculate.DoBranchCircuits, true);
			bDMCircuitDescriptions = InfoDoc.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_DM;
		}

		//load
		public void LoadPanels(object obj)
		{
			// Ids are captured before reloading because LoadPanels rebuilds the list items.
			// SelectPanels then reselects by id.
			List<ElementId> selectedIds = new List<ElementId>(SelectedPanels.Select(x => x.fi.Id));
			LoadPanels();
			SelectPanels(selectedIds);
		}

		//calculate
		public void CalculateWholeProject(object obj)
		{
			List<ElementId> selectedIds = new List<ElementId>(SelectedPanels.Select(x => x.fi.Id));

			// The not-modifiable cache is cleared and the report filter set before calculating, so
			// the Report call afterwards covers what this run collects.
			NotModifiableSingleton.Instance.ClearCache();
			NotModifiableSingleton.Instance.reportFilter = Calculate.NotModifiableReportFilter;

			// Calculates the whole document. It is followed by UpdateTCCGraphsAfterCalculate,
			// while the partial path uses UpdateTCCGraphs.
			DistributionEquipment.Calculate(doc);

			UpdateTCCGraphsAfterCalculate();
			NotModifiableSingleton.Instance.Report();

			LoadPanels();
			SelectPanels(selectedIds);
		}
		public void CalculatePartProject(object obj)
		{
			List<ElementId> selectedIds = new List<ElementId>(SelectedPanels.Select(x => x.fi.Id));

			NotModifiableSingleton.Instance.ClearCache();
			NotModifiableSingleton.Instance.reportFilter = Calculate.NotModifiableReportFilter;
			// CalculatePart runs once per selected panel, in selection order, before the graphs
			// and report are refreshed a single time.
			foreach (PanelListItem item in SelectedPanels)
			{
				DistributionEquipment.CalculatePart(item.fi);
			}
			UpdateTCCGraphs();
			NotModifiableSingleton.Instance.Report();

			LoadPanels();

			SelectPanels(selectedIds);
		}

		/// <summary>
		/// True only when exactly one panel is selected and the selection has a connected second
		/// feeder.
		/// </summary>
		public bool SwapFeedersIsEnabled
		{
			get
			{
				if (!SinglePanel)
					return false;

				if (!SelectedPanelsAllHaveConnectedSecondFeeder)
					return false;

				return true;
			}
		}
		/// <summary>
		/// Swaps feeder 1 and feeder 2 of the single selected panel in one transaction. It
		/// renumbers the two circuits, exchanges each paired panel field K with K+"2", and flips
		/// the connection number of the linked one-line instances.
		/// </summary>
		public void SwapFeeders(object obj)
		{
			List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(FirstSelectedFamilyInstance);
			// With fewer than two feeders nothing changes. With more, only the first two found are
			// swapped.
			if (feeders.Count < 2) return;

			ElectricalSystem f1 = feeders[0];
			ElectricalSystem f2 = feeders[1];
			DMElementInfo info1 = ElementInfo.GetCircuitInfo(f1);
			DMElementInfo info2 = ElementInfo.GetCircuitInfo(f2);

			// Editability is checked before any transaction opens, so a non-editable panel leaves
			// the document untouched.
			if (!FirstSelectedFamilyInstance.IsEditable())
				return;

			using (Transaction tran = new Transaction(doc, "Panel Edit: " + FirstSelectedFamilyInstance.Name))
			{
				tran.Start();

				// The circuit found first becomes feeder 2 and the second becomes feeder 1.
				info1.SetInt("iFeederNumber", 2);
				info1.SaveDuringTransaction();
				info2.SetInt("iFeederNumber", 1);
				info2.SaveDuringTransaction();

				DMElementInfo info = FirstSelectedPanelListItem.InfoPanelClassObject.Info;
				PanelListItem.InfoClass infoc = FirstSelectedPanelListItem.InfoPanelClassObject;
				// Each pair is exchanged through a temporary. For example, K=true and K2=false
				// become K=false and K2=true.
				foreach (Tuple<string, bool> iIn in ElementInfo.PanelInfoFeederBools)
				{
					bool b = infoc.GetBool(iIn.Item1);
					infoc.SetBool(iIn.Item1, infoc.GetBool(iIn.Item1 + "2"));
					infoc.SetBool(iIn.Item1 + "2", b);
				}
				foreach (Tuple<string, string> iIn in ElementInfo.PanelInfoFeederStrings)
				{
					string s = infoc.GetString(iIn.Item1);
					infoc.SetString(iIn.Item1, infoc.GetString(iIn.Item1 + "2"));
					infoc.SetString(iIn.Item1 + "2", s);
				}
				foreach (Tuple<string, double> iIn in ElementInfo.PanelInfoFeederDoubles)
				{
					double d = infoc.GetDouble(iIn.Item1);
					infoc.SetDouble(iIn.Item1, infoc.GetDouble(iIn.Item1 + "2"));
					infoc.SetDouble(iIn.Item1 + "2", d);
				}
				foreach (Tuple<string, int> iIn in ElementInfo.PanelInfoFeederInts)
				{
					int i = info.GetInt(iIn.Item1);
					infoc.SetInt(iIn.Item1, infoc.GetInt(iIn.Item1 + "2"));
					infoc.SetInt(iIn.Item1 + "2", i);
				}
				// The panel info is saved once, after all four pair loops have run.
				info.SaveDuringTransaction();

				// For each one-line instance in OL_Feeder, a connection number of 1 becomes 2 and
				// any other value becomes 1. For example, 2 becomes 1, and so does 0.
				List<ElementId> idList = info.GetIdList("OL_Feeder");
				foreach (var item in idList)
				{
					var eltOL = doc.GetElement(item);
					FamilyInstance fi = eltOL as FamilyInstance;
					// Ids that do not resolve to a FamilyInstance are skipped.
					if (fi != null)
					{
						DMElementInfo infoOL = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
						if (infoOL.GetInt("iConnectionNumber") == 1)
						{
							infoOL.SetInt("iConnectionNumber", 2);
						}
						else
						{
							infoOL.SetInt("iConnectionNumber", 1);
						}
						infoOL.SaveDuringTransaction();
					}
				}

				// The commit comes before the one-line and TCC refreshes, so those see the swapped
				// values.
				tran.Commit();

				UpdateOneLine();
				UpdateTCCGraphs();
			}

			// Drops this panel's entry from the static feeder cache, keyed by integer id, so later
			// lookups do not reuse the entry stored before the swap.
			if (DistributionEquipment.feederCache != null &&
				DistributionEquipment.feederCache.ContainsKey(FirstSelectedFamilyInstance.Id.GetIntValue()))
			{
				DistributionEquipment.feederCache.Remove(FirstSelectedFamilyInstance.Id.GetIntValue());
			}

			// Goes through the command handler so the selection is captured and restored around
			// the reload.
			LoadPanels(null);
		}

		/// <summary>
		/// These three properties are enabled whenever at least one panel is selected.
		/// </summary>
		public bool EditCircuitEnabled => SelectedPanels.Count > 0;
		public bool InsertScheduleIsEnabled => SelectedPanels.Count > 0;
		public bool HighlightPanelEnabled => SelectedPanels.Count > 0;

		#region buttons commands
		public ICommand LoadPanels_Click { get; set; }
		public ICommand CalculateWholeProject_Click { get; set; }
		public ICommand CalculatePartProject_Click { get; set; }
		public ICommand SwapFeeders_Click { get; set; }
		#endregion


		#region Tab Panel info

		private DMElementInfo InfoDoc { get; set; }
		#endregion

		#region dialog property
		#region DorleRaStandAloneRT
		/// <summary>
		/// Created lazily on the first get once InfoDoc is set. While InfoDoc is null it returns
		/// null, and the next get tries again.
		/// </summary>
		public GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings OneLineSettings
		{
			get
			{
				if (_oneLineSettings == null
					&& InfoDoc != null)
				{
					_oneLineSettings = new GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings(InfoDoc, true);
				}
				return _oneLineSettings;
			}
		}
		private GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings _oneLineSettings;
		protected override bool MarkUnusedPanels { get => true; }
		#endregion

		private bool? _dialogResult = null;
		/// <summary>
		/// BtnOK sets this to true and BtnCancel sets it to false. Each set raises a change
		/// notification.
		/// </summary>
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
		private bool IsRaiseAllPropertiesFlag { get; set; }

		//OK Command
		private ICommand _cmdOK = null;
		/// <summary>
		/// The command is created on first access and the same instance is returned after that.
		/// </summary>
		public ICommand CmdOK
		{
			get
			{
				if (_cmdOK == null)
				{
					_cmdOK = new RelayCommand(p => this.BtnOK());
				}
				return _cmdOK;
			}
		}
		private void BtnOK()
		{
			this.DialogResult = true;
		}

		//Cancel Command
		private ICommand _cmdCancel = null;
		public ICommand CmdCancel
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
			this.DialogResult = false;
		}
		#endregion

		#region whole window properties

		public bool WholeInfoVisible => SelectedPanels.Count > 0;

		public bool IsOneLineDialog { get; set; }

		/// <summary>
		/// All returns true for an empty selection.
		/// </summary>
		public bool AllFieldsIsEnabled => SelectedPanels.All(x => x.fi.IsEditable());

		#region label
		/// <summary>
		/// False when there is no first instance or when any selected panel's name parameter is
		/// read-only.
		/// </summary>
		public bool DeviceNameLabelIsEnabled
		{
			get
			{
				if (FirstSelectedFamilyInstance == null)
					return false;

				if (SelectedPanels.Any(x => isDeviceNameReadOnly(x.fi)))
				{
					return false;
				}
				return true;
			}
		}
		/// <summary>
		/// A null panel counts as read-only. A panel without the RBS_ELEC_PANEL_NAME parameter
		/// counts as editable.
		/// </summary>
		private bool isDeviceNameReadOnly(FamilyInstance panel)
		{
			if (panel == null)
				return true;
			Parameter param = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
			if (param == null)
				return false;
			if (param.IsReadOnly)
				return true;
			return false;
		}
		public bool _deviceNameLabelFocused { get; set; }
		/// <summary>
		/// Assigning the current value first flips the field and raises a notification, then sets
		/// the value and raises again. This way a binding sees a change even when the same value is
		/// assigned twice.
		/// </summary>
		public bool DeviceNameLabelFocused
		{
			get => _deviceNameLabelFocused;
			set
			{
				if (_deviceNameLabelFocused == value)
				{
					_deviceNameLabelFocused = !value;
					RaisePropertyChanged("DeviceNameLabelFocused");
				}
				_deviceNameLabelFocused = value;
				RaisePropertyChanged("DeviceNameLabelFocused");
			}
		}
		/// <summary>
		/// Example: two panels both named LP-1 give "LP-1", while LP-1 and LP-2 give Varies. The
		/// Revit-properties note is appended when the name cannot be edited here. An empty
		/// selection gives "".
		/// </summary>
		public string DeviceNameLabel
		{
			get
			{
				if (SelectedPanels.Count() > 0)
				{
					string panelname = FirstSelectedPanelListItem.ToString();
					string s = SelectedPanels.All(x => x.ToString() == panelname) ? panelname : EditMultiUtil.Varies;
					if (!DeviceNameLabelIsEnabled)
					{
						s += " (Set in Revit properties)";
					}
					return s;
				}
				else
				{
					return "";
				}
			}
			// Saves the new name to every selected panel through SaveField and reloads the list.
			// It then marks the items whose ids were selected before, and raises the list
			// notifications itself before refreshing the one-line and TCC graphs.
			set
			{
				List<ElementId> selectedIds = new List<ElementId>();
				foreach (PanelListItem item in SelectedPanels)
				{
					selectedIds.Add(item.PanelId);
				}

				SaveField((i, s) => DeviceNameSave(i, s), value);

				LoadPanels();
				ListBoxPanelList.ClearSelected();
				foreach (PanelListItem item in ListBoxPanelList)
				{
					if (selectedIds.Any(x => x == item.PanelId))
					{
						item.IsSelected = true;
					}
				}
				RaisePropertyChanged("ListBoxPanelList");
				RaisePropertyChanged("TreePanelList");

				UpdateOneLine();
				UpdateTCCGraphs();
			}
		}
		/// <summary>
		/// Registers the panel's current name as its initial state, with the same save delegate
		/// used by the setter.
		/// </summary>
		private void DeviceNameInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, (i, s) => DeviceNameSave(i, s), pli.ToString());
		}
		/// <summary>
		/// Does nothing when the name is unchanged. Otherwise it sets the parameter and Name,
		/// updates the tree label and renames the panel's schedule if one is found.
		/// </summary>
		private void DeviceNameSave(PanelListItem item, string panelName)
		{
			FamilyInstance panel = item.fi;
			if (panel.Name != panelName)
			{
				DMUtil.SetParam(panel, BuiltInParameter.RBS_ELEC_PANEL_NAME, panelName);
				panel.Name = panelName;
				DistributionEquipment.UpdatePanelTreeLabel(panel);
				var pnlschd = DistributionEquipmentShared.FindPanelSchedule(panel);
				if (pnlschd != null)
				{
					try
					{
						pnlschd.Name = panel.Name;
					}
					catch (Autodesk.Revit.Exceptions.ArgumentException e)
					{
						if (e.ParamName == "name")
						{
						}
						else
						{
							throw e;
						}
					}
				}
			}
		}
		#endregion

		#region Family Label

		/// <summary>
		/// Returns "" with no selection or a null family name, and Varies when the selected panels
		/// belong to different families.
		/// </summary>
		public string FamilyLabel
		{
			get
			{
				if (FirstSelectedFamilyInstance == null)
					return "";

				string familyName = FirstSelectedFamilyInstance.Symbol.FamilyName;
				if (familyName == null)
					return "";

				return SelectedPanels.All(x => x.fi.Symbol.FamilyName == familyName) ? familyName : EditMultiUtil.Varies;
			}
		}

		#endregion

		#region family type
		private string _familyTypeSelectedItem;

		/// <summary>
		/// Returns null with no selection. When several panels from different families are
		/// selected, it disables the type choice and offers only Varies. Otherwise it lists the
		/// type names from every selected panel's family, with duplicate ids removed.
		/// </summary>
		public List<string> FamilyTypeItemSource
		{
			get
			{
				if (SelectedPanels.Count() < 1)
					return null;


				if (!SinglePanel)
				{
					if (!SelectedPanels.All(x => x.fi.Symbol.Family == FirstSelectedFamilyInstance.Symbol.Family))
					{
						FamilyTypeSelectedItem = EditMultiUtil.Varies;
						FamilyTypeIsEnabled = false;
						return new List<string> { EditMultiUtil.Varies };
					}
				}
				FamilyTypeIsEnabled = true;

				// The selected item is assigned while saving is suppressed, so filling the list
				// does not write a type change back. The returned flag restores the previous state
				// afterwards.
				bool b = TurnOn_IgnoreSave_UpdatingField();

				List<ElementId> idlist = new List<ElementId>();
				foreach (PanelListItem item in SelectedPanels)
				{
					foreach (ElementId id in item.fi.Symbol.Family.GetFamilySymbolIds())
					{
						if (!idlist.Contains(id))
						{
							idlist.Add(id);
						}
					}
				}

				List<string> retList = new List<string>();
				foreach (ElementId id in idlist)
				{
					var fs = doc.GetElement(id) as FamilySymbol;
					retList.Add(fs.Name);
				}

				string familyType = FirstSelectedFamilyInstance.Symbol.Name;
				if (SelectedPanels.All(x => x.fi.Symbol.Name == familyType))
				{
					FamilyTypeSelectedItem = familyType;
				}
				else
				{
					// Varies is inserted first, but the natural sort below decides its final
					// position along with the type names.
					retList.Insert(0, EditMultiUtil.Varies);
					FamilyTypeSelectedItem = EditMultiUtil.Varies;
				}

				TurnOff_IgnoreSave_UpdatingField(b);

				// The natural comparer orders embedded numbers by value, so "Type 2" sorts before
				// "Type 10".
				using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
				{
					retList.Sort(comparer);
				}

				return retList;
			}
		}
		#region FamilyTypeIsEnabled
		private bool _familyTypeIsEnabled { get; set; }
		/// <summary>
		/// The setter raises a notification even when the value is unchanged.
		/// </summary>
		public bool FamilyTypeIsEnabled
		{
			get { return _familyTypeIsEnabled; }
			set
			{
				_familyTypeIsEnabled = value;
				RaisePropertyChanged("FamilyTypeIsEnabled");
			}
		}
		#endregion
		#endregion

		#region Main Disconnect Info
		private string _mainDisconnectTypeSelectedItem;
		private string _mainDisconnectAmpsTripSelectedItem;
		private string _mainDisconnectAmpsFrameSelectedItem;
		private string _XFMRkFactorSelectedItem;
		private string _DisplayVDSelectedItem;
		private string _DisplayFaultSelectedItem;
		private string _OCPTripSelectedItem;
		private string _OCPFrameSelectedItem;
		private string _OCPTrip2SelectedItem;
		private string _OCPFrame2SelectedItem;
		#endregion

		#region WireDescriptionLabel, Feeder, Sizing and Conduit
		private string _conductorAmpsSelectedItem;
		private bool _CustomFeederTextFocused;
		private string _customConduitSizeSelectedItem;
		private string _SizeNeutralSelectedItem;
		private string _SizeGroundSelectedItem;
		private string _IGSelectedItem;
		private string _SizeConduitSelectedItem;
		private bool _resolvingFeederLength;
		private string _feederDistanceMethodSelectedItem;
		private string _circuitDistanceMethodSelectedItem;
		private string _circuitMakeupEachDeviceSelectedItem;
		#endregion

		#region Arc Flash
		private string _arcCalcFaultSelectedItem;
		private bool _resolvingArcCalcFault;
		private string _arcElectrodeConfigurationSelectedItem;
		private bool _resolvingArcElectrodeConfiguration;
		private string _arcEnclosureSizeSelectedItem;
		private bool _resolvingArcEnclosureSize;
		private string _arcCalcManuallySelectedItem;
		#endregion

		#region One Line Info
		private string _displayOneLineSelectedItem;

		private GraphicGroupSet _ocpGroupSet;
		private GraphicGroupSet _feederIdGroupSet;
		/// <summary>
		/// These caches are created empty in the constructor.
		/// </summary>
		private Dictionary<ElementId, string> _oneLineGraphicFamilyCache = null;
		private Dictionary<ElementId, string> _oneLineTypeFamilyCache = null;
		private string oneLineFamilySelectedItem;
		private string oneLineTypeSelectedItem;
		#endregion

		#region upstream OCP, i.e. in "Upstream" Tab *panel's graphic for upstream device
		private string upstreamOcpGroupSelectedItem;

		private Dictionary<ElementId, string> _upstreamOcpGraphicFamilyCache = null;
		private Dictionary<ElementId, string> _upstreamOcpTypeFamilyCache = null;
		private string upstreamOcpFamilySelectedItem;
		private string upstreamOcpTypeSelectedItem;
		#endregion

		#region upstream OCP2 i.e. in "Upstream" Tab *panel's graphic for upstream device 2nd SELECT
		private Dictionary<ElementId, string> _upstreamOcpGraphicFamilyCache2 = null;
		private Dictionary<ElementId, string> _upstreamOcpTypeFamilyCache2 = null;
		private string upstreamOcpGroupSelectedItem2;
		private string upstreamOcpFamilySelectedItem2;
		private string upstreamOcpTypeSelectedItem2;
		#endregion

		#region OCP, i.e. in "Distribution" Tab *panel's own graphic
		private string ocpGroupSelectedItem;

		private Dictionary<ElementId, string> _ocpGraphicFamilyCache = null;
		private Dictionary<ElementId, string> _ocpTypeFamilyCache = null;
		private string ocpFamilySelectedItem;
		private string ocpTypeSelectedItem;
		#endregion

		#region Feeder graphic, i.e. in "Distribution" Tab *panel's feeder connection graphic
		private string feederIdGroupSelectedItem;

		private Dictionary<ElementId, string> _feederIdGraphicFamilyCache = null;
		private Dictionary<ElementId, string> _feederIdTypeFamilyCache = null;
		private string feederIdFamilySelectedItem;
		private string feederIdTypeSelectedItem;
		#endregion

		#region Feeder2 graphic, i.e. in "Distribution" Tab *panel's feeder connection graphic 2nd SELECT
		private string feederIdGroupSelectedItem2;
		private string feederIdFamilySelectedItem2;
		private string feederIdTypeSelectedItem2;
		#endregion

		#region Feeder2 Info
		private string _conductorAmps2SelectedItem;
		private bool _CustomFeeder2TextFocused;
		private string _customConduitSize2SelectedItem;
		private string _sizeNeutral2SelectedItem;
		private string _sizeGround2SelectedItem;
		private string _iG2SelectedItem;
		private string _sizeConduit2SelectedItem;
		private bool _resolvingFeederLength2;
		#endregion

		#region for Legacy
		/// <summary>
		/// Only this list is created in the constructor. The dictionaries and flags below are left
		/// at their defaults there.
		/// </summary>
		private List<ElementId> _transferDataCache = null;
		private Dictionary<ElementId, string> _dictFeederCallout1;
		private Dictionary<ElementId, string> _dictConduitFill1;
		private Dictionary<ElementId, string> _dictFeederCallout2;
		private Dictionary<ElementId, string> _dictConduitFill2;
		private bool bClearFeederCache;
		private bool bClearFeederCache2;
		#endregion
		#endregion
		#endregion
	}
}
