/*
 * Supplies a view model and model for choosing one circuit on a panel. Init gives the view model
 * an InsertCircuitModel and the document, and clears the cache. Circuits builds CircuitRecord rows
 * from the panel's assigned electrical systems, sorted, with breaker, load and description text,
 * and caches them against the panel. ActiveCircuit translates between the selected row and
 * Model.Circuit by matching the ElectricalSystem reference. OkCommand sets DialogResult to true
 * once a circuit is chosen. InsertCircuitModel holds the panel and circuit and raises change
 * notifications for both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix.UIForm
{
	public class InsertCircuitViewModel : ViewModelBase
	{
		public InsertCircuitModel Model;

		/// <summary>
		/// The document is read only for document-level settings that pick how circuit descriptions
		/// are built.
		/// </summary>
		private Document doc;

		// Saved electrical circuits from panel.  They shouldn't change
		// very often during single instance of this form, so save them
		// in a cache.  To check for change, just compare panel to cached
		// version.
		private FamilyInstance cachedPanel;
		/// <summary>
		/// Null here means either that nothing has been built yet or that the panel had no
		/// circuits. It is always read together with cachedPanel.
		/// </summary>
		private ObservableCollection<CircuitRecord> cachedCircuits;

		public InsertCircuitViewModel()
		{
		}

		/// <summary>
		/// Gets the title name of the panel to be displayed on the dialog box.
		/// </summary>
		public string PanelName
		{
			get
			{
				if (Model != null && Model.Panel != null)
				{
					return Model.Panel.Name;
				}
				else
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Holds whether the user accepted or closed the dialog box.
		/// </summary>
		private bool? _dialogResult;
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

		private ICommand _okCommand;
		public ICommand OkCommand
		{
			get
			{
				if (_okCommand == null)
				{
					_okCommand = new RelayCommand(a => DoOkCommand(), a => CanOkCommand());
				}
				return _okCommand;
			}
		}

		private void DoOkCommand()
		{
			DialogResult = true;
		}

		private bool CanOkCommand()
		{
			// Can only click if there is at least one circuit and if one is selected.
			return (Circuits != null && Circuits.Count > 0
				&& Model?.Circuit != null);
		}

		/// <summary>
		/// Reading this property has a side effect. Each rebuild sets Model.Circuit to the first
		/// record, which replaces any earlier choice.
		/// </summary>
		public ObservableCollection<CircuitRecord> Circuits
		{
			get
			{
				if (Model == null)
				{
					return null;
				}

				// If cached and model panel has not changed, then return cached.
				if (cachedPanel == Model.Panel)
				{
					return cachedCircuits;
				}

				// Get electrical systems for panel
				if (Model.Panel != null
					&& Model.Panel.MEPModel != null
					&& Model.Panel.MEPModel.GetAssignedElectricalSystems().Count > 0)
				{
					List<Autodesk.Revit.DB.Electrical.ElectricalSystem> entries = new List<ElectricalSystem>();
					foreach (ElectricalSystem es in Model.Panel.MEPModel.GetAssignedElectricalSystems())
					{
						entries.Add(es);
					}

					// Panels with taps use the switchboard ordering, and all others use the panel
					// ordering.
					if (DistributionEquipment.HasTaps(Model.Panel))
					{
						entries.Sort(Circuit.CompareSwitchboard);
					}
					else
					{
						entries.Sort(Circuit.ComparePanel);
					}

					ObservableCollection<CircuitRecord> records = new ObservableCollection<CircuitRecord>();
					double dLtoN = DistributionEquipment.GetVoltageLineToNeutral(Model.Panel);
					double dLtoL = DistributionEquipment.GetVoltageLineToLine(Model.Panel);
					DMElementInfo sch_info = ElementInfo.GetDocumentInfo(doc);

					foreach (ElectricalSystem es in entries)
					{
						CircuitRecord rec = new CircuitRecord();
						rec.es = es;
						rec.Number = es.CircuitNumber;
						if (Circuit.IsPower(es))
						{
							rec.Breaker = es.Rating.ToString() + "/" + es.PolesNumber.ToString();
							double dKVA = 0.0;
							// Three-pole circuits pass line-to-line voltage with the final flag
							// true. Two-pole circuits pass line-to-line voltage with false. Any
							// other pole count passes line-to-neutral voltage in both voltage
							// arguments.
							if (es.PolesNumber == 3)
							{
								dKVA = DMUtil.ampsToKVA(es.ApparentCurrent, dLtoL, dLtoN, true);
							}
							else if (es.PolesNumber == 2)
							{
								dKVA = DMUtil.ampsToKVA(es.ApparentCurrent, dLtoL, dLtoN, false);
							}
							else
							{
								dKVA = DMUtil.ampsToKVA(es.ApparentCurrent, dLtoN, dLtoN, false);
							}
							// "N2" gives two decimals with group separators; for example, 12.5
							// becomes "12.50 A".
							rec.LoadAmps = es.ApparentCurrent.ToString("N2") + " A";
							rec.LoadKVA = DMUtil.kvaToString(dKVA);
							FamilyInstance fiSwitchboard;
							// Feeders always show the load name. The switchboard returned through
							// out is not used here.
							if (Circuit.IsFeeder(es, out fiSwitchboard))
							{
								rec.Description = es.LoadName;
							}
							else
							{
								// Other power circuits use the detailed description only when the
								// document's description setting matches
								// Options.iCircuitDescription_DM. The document's
								// bRoomNameInCircuit setting decides whether the room name is
								// included.
								if (sch_info.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_DM)
								{
									DMElementInfo circuit_info = ElementInfo.GetCircuitInfo(es);
									rec.Description = Circuit.GetDescription(es, circuit_info, sch_info.GetBool("bRoomNameInCircuit"), false);
								}
								else
								{
									rec.Description = es.LoadName;
								}
							}
						}
						else
						{
							// Circuits that are not power circuits get blank breaker and load
							// columns.
							rec.Breaker = "";
							rec.LoadAmps = "";
							rec.LoadKVA = "";
							rec.Description = es.LoadName;
						}
						records.Add(rec);
					}

					// Save to cache
					cachedCircuits = records;
					cachedPanel = Model.Panel;

					if (records.Count > 0)
					{
						Model.Circuit = records[0].es;
					}

					return records;
				}
				else
				{
					// Save null to cache
					cachedCircuits = null;
					cachedPanel = null;

					return null;
				}
			}
		}

		public CircuitRecord ActiveCircuit
		{
			get
			{
				if (Model == null)
				{
					return null;
				}

				// Return item based on ElectricalSystem
				if (Model.Circuit != null)
				{
					// A row is found by reference equality with the model's ElectricalSystem. If
					// no row matches, the getter falls through to the first row.
					foreach (CircuitRecord r in cachedCircuits)
					{
						if (r.es == Model.Circuit)
						{
							return r;
						}
					}
				}

				// Otherwise, return first item in list, or else null
				if (cachedCircuits != null && cachedCircuits.Count > 0)
				{
					return cachedCircuits[0];
				}
				else
					return null;
			}
			set
			{
				// The setter forwards the selection to Model.Circuit, so Model must already be set
				// through Init.
				RaisePropertyChanged("ActiveCircuit");
				if (value != null)
				{
					Model.Circuit = value.es;
				}
				else
				{
					Model.Circuit = null;
				}
			}
		}

		/// <summary>
		/// Call this before the view reads any property. Clearing the cache forces the next
		/// Circuits read to rebuild for the model's panel.
		/// </summary>
		public void Init(InsertCircuitModel m, Autodesk.Revit.DB.Document _doc)
		{
			Model = m;
			doc = _doc;
			cachedPanel = null;
			cachedCircuits = null;
		}
	}

	public class CircuitRecord
	{
		public string Number { get; set; }
		public string Breaker { get; set; }
		public string LoadKVA { get; set; }
		public string LoadAmps { get; set; }
		public string Description { get; set; }

		public ElectricalSystem es { get; set; }
		/// <summary>
		/// Returns null when no electrical system is attached.
		/// </summary>
		public ElementId esId
		{
			get
			{
				if (es == null)
				{
					return null;
				}
				else
				{
					return es.Id;
				}
			}
		}

		/// <summary>
		/// Returning Description makes default text rendering of a record show its description.
		/// </summary>
		public override string ToString()
		{
			return Description;
		}
	}

	public class InsertCircuitModel : System.ComponentModel.INotifyPropertyChanged
	{
		private FamilyInstance _panel;
		private ElectricalSystem _circuit;

		public InsertCircuitModel(FamilyInstance p)
		{
			_panel = p;
			_circuit = null;
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		private void RaisePropertyChanged(string property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property));
		}

		public FamilyInstance Panel
		{
			get
			{
				return _panel;
			}
			set
			{
				_panel = value;
				RaisePropertyChanged("Panel");
			}
		}

		public ElectricalSystem Circuit
		{
			get
			{
				return _circuit;
			}
			set
			{
				_circuit = value;
				RaisePropertyChanged("Circuit");
			}
		}
	}

}
