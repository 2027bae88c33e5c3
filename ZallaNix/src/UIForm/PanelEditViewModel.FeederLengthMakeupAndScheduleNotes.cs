/*
 * Lets the panel edit form show and change feeder settings for one or more selected panels: how
 * feeder length is worked out (basis), a fixed length, building angle, wire make-up, conduit run
 * id, and the panel schedule header and footer notes. Each getter reads the first selected panel's
 * stored value and compares it with every selected panel; if they differ, it shows
 * EditMultiUtil.Varies. Each setter passes a per-panel Save method to SaveField, and each
 * InitValue method registers a panel's starting value through InitPanelState_Add.
 * TurnOn_IgnoreSave_UpdatingField and TurnOff_IgnoreSave_UpdatingField surround programmatic
 * refreshes, and the focus setters return early while that flag is on.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using MessageBox = System.Windows.MessageBox;

using System.Windows.Controls;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Utilities.Units;

namespace ZallaNix.UIForm
{
	public partial class PanelEditViewModel : PanelTreeListMultiViewModelBase
	{
		/// <summary>
		/// Builds the feeder length combo list and, as a side effect, sets FeederLengthSelectedItem
		/// and FeederLengthCustomText to match the selection. With no selected panels the list is
		/// empty and nothing else is touched.
		/// </summary>
		void SetFeederLengthItemSource()
		{
			if (SelectedPanels.Count == 0) _feederLengthItemSource = new List<string>();
			else
			{
				// b keeps the flag's prior state so that TurnOff_IgnoreSave_UpdatingField(b) can
				// restore it; both exits below pass b back.
				bool b = TurnOn_IgnoreSave_UpdatingField();

				List<string> ra = new List<string>() { "Straight line", "Right angles", "Revit calculated length", Display_Strings.FIXEDSTR};

				// The upstream method starts as the document-level iFeederDistanceMethod. If the
				// panel has an upstream panel, that panel's value is used instead, and -1 falls
				// back to the document value. Example: document 1 and upstream -1 gives 1, shown
				// as "Right angles".
				DMElementInfo eiDoc = ElementInfo.GetDocumentInfo(FirstSelectedFamilyInstance);
				int iFeederDistanceMethodUpstream_Document = eiDoc.GetInt("iFeederDistanceMethod");
				int iFeederDistanceMethodUpstream = iFeederDistanceMethodUpstream_Document;
				List<FamilyInstance> l = DistributionEquipment.FindUpstreamPanels( FirstSelectedFamilyInstance);
				if (l.Count > 0)
				{
					iFeederDistanceMethodUpstream = ElementInfo.GetPanelInfo(l.FirstOrDefault()).GetInt("iFeederDistanceMethod");
					if (iFeederDistanceMethodUpstream == -1) iFeederDistanceMethodUpstream = iFeederDistanceMethodUpstream_Document;
				}

				string sUpstreamWirePath = EditMultiUtil.Varies;
				// The default entry names a method only for a single panel, or when every selected
				// panel passes the upstream check. Values other than 1, 0 and -3 leave the label
				// as Varies.
				if (SinglePanel || SelectedPanels.All(x => FeederLengthItemSource_CheckUpstream(x.fi, iFeederDistanceMethodUpstream, iFeederDistanceMethodUpstream_Document)))
				{
					if (iFeederDistanceMethodUpstream == 1) sUpstreamWirePath = "Right angles";
					if (iFeederDistanceMethodUpstream == 0) sUpstreamWirePath = "Straight line";
					if (iFeederDistanceMethodUpstream == -3) sUpstreamWirePath = "Revit calculated length";
				}

				// The default entry is inserted at index 0, so ra.First() below picks it for any
				// unlisted basis code such as -1.
				ra.Insert(0, Display_Strings.DefaultWithValue(sUpstreamWirePath));

				// State

				if (FirstSelectedPanelListItem == null)
				{
					// This early return leaves _feederLengthItemSource unassigned, so a null cache
					// stays null and is rebuilt on the next read.
					TurnOff_IgnoreSave_UpdatingField(b);
					return;
				}

				int iFeederLengthBasis = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iFeederLengthBasis");
				// Assigning FeederLengthSelectedItem runs its full setter (save, notifications,
				// voltage drop), here with the ignore flag on.
				if (SinglePanel || SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iFeederLengthBasis") == iFeederLengthBasis))
				{
					switch (iFeederLengthBasis)
					{
						case -2: FeederLengthSelectedItem = Display_Strings.FIXEDSTR; break;
						case 1: FeederLengthSelectedItem = "Right angles"; break;
						case 0: FeederLengthSelectedItem = "Straight line"; break;
						case -3: FeederLengthSelectedItem = "Revit calculated length"; break;
						default: FeederLengthSelectedItem = ra.First(); break;
					}
				}
				else
				{
					// With mixed bases the list becomes Varies, Default, then the four fixed
					// choices.
					ra.Insert(0, EditMultiUtil.Varies);
					FeederLengthSelectedItem = EditMultiUtil.Varies;
					FeederLengthCustomText = EditMultiUtil.Varies;
				}

				// The first feeder's computed length, or "" when the panel has no upstream panel.
				// It shows Varies if any selected panel's text differs.
				string sLength = GetFeederLength(FirstSelectedPanelListItem, 1);
				if (!SinglePanel && !SelectedPanels.All(x => GetFeederLength(x, 1) == sLength)) sLength = EditMultiUtil.Varies;
				FeederLengthCustomText = sLength;

				TurnOff_IgnoreSave_UpdatingField(b);

				// The list is cached only at the end, after the selection fields have been set.
				_feederLengthItemSource = ra;
			}
		}

		/// <summary>
		/// Null means the list has not been built yet; FeederLengthItemSource builds it lazily on
		/// first read.
		/// </summary>
		List<string> _feederLengthItemSource { get; set; }

		public List<string> FeederLengthItemSource
		{
			get
			{
				if (_feederLengthItemSource == null)
				{
					SetFeederLengthItemSource();
				}
				return _feederLengthItemSource;
			}
		}

		/// <summary>
		/// iFeeder is 1-based. The panel needs at least iFeeder upstream panels, and the feeder
		/// list is indexed at iFeeder - 1. Example: iFeeder 1 needs one upstream panel and uses
		/// les[0]. The result is formatted in the document's length units.
		/// </summary>
		string GetFeederLength(PanelListItem pli, int iFeeder) // iFeeder == 1 for the first (or only) feeder
		{
			if (DistributionEquipment.FindUpstreamPanels(pli.fi).Count > iFeeder - 1)
			{
				List<ElectricalSystem> les = DistributionEquipment.FindFeeders(pli.fi);
				double dLength = DistributionEquipment.GetFeederLength( pli.fi, pli.InfoPanelClassObject.Info, les[iFeeder - 1], iFeeder);
				return ConduitSize.GetLengthAsRevitString(doc, dLength);
			}
			else return "";
		}

		string _FeederLengthCustomText { get; set; }

		public string FeederLengthCustomText
		{
			get
			{
				return _FeederLengthCustomText;
			}
			set
			{
				// The incoming text is normalised by DMUtil.StripNegativeSign before it is
				// compared with the stored text.
				value = DMUtil.StripNegativeSign(value);
				if (value == _FeederLengthCustomText)
                {
					// An unchanged value still raises the notification so the bound box re-reads
					// the normalised text, but saving and UpsizePanels are skipped.
					RaisePropertyChanged(nameof(FeederLengthCustomText));
					return;
                }

				_FeederLengthCustomText = value;

				// The order is: store, save to each selected panel through FeederLengthCustomSave,
				// notify, then UpsizePanels(true).
				SaveField(FeederLengthCustomSave, value);

				RaisePropertyChanged(nameof(FeederLengthCustomText));
				UpsizePanels(true);
			}
		}

		bool _FeederLengthCustomEnabled { get; set; }

		public bool FeederLengthCustomEnabled
		{
			get => _FeederLengthCustomEnabled;
			set
			{
				_FeederLengthCustomEnabled = value; 	RaisePropertyChanged(nameof(FeederLengthCustomEnabled)); 
			}
		}

		bool _feederLengthCustomIsFocused { get; set; }
		public bool FeederLengthCustomIsFocused
		{
			get
			{
				return _feederLengthCustomIsFocused;
			}
			set
			{
				// Focus requests made during a programmatic refresh are dropped.
				if (IgnoreSave_UpdatingField) return;

				// This code is strange, but it seems to be necessary for TextBox controls that are disabled, otherwise when enabled the first time and focus is set to them, the cursor is not visible because focus is set but the cursor position is not set.  Not clear why this is occurring.  This works around the problem.
				if (value == _feederLengthCustomIsFocused)
				{
					// When the requested value equals the current one, it is flipped first so that
					// two change notifications are raised, the second carrying the requested
					// value.
					_feederLengthCustomIsFocused = !_feederLengthCustomIsFocused;
					RaisePropertyChanged(nameof(FeederLengthCustomIsFocused));
				}

				_feederLengthCustomIsFocused = value;
				RaisePropertyChanged(nameof(FeederLengthCustomIsFocused));
			}
		}

		string _FeederLengthSelectedItem { get; set; }
		public string FeederLengthSelectedItem
		{
			get
			{
				// Reading the item source sets _FeederLengthSelectedItem as a side effect.
				// _resolvingFeederLength stops the getter from starting again while that build is
				// running. Exceptions are swallowed, so the getter can still return null.
				if (_FeederLengthSelectedItem == null && !_resolvingFeederLength)
				{
					_resolvingFeederLength = true;
					try { _ = FeederLengthItemSource; } catch { } finally { _resolvingFeederLength = false; }
				}
				return _FeederLengthSelectedItem;
			}
			set
			{
				// The field is set before anything else, because FeederLengthCustomSave (reached
				// through FeederLengthCustomText below) reads FeederLengthSelectedItem to decide
				// whether to clear or write the length parameters.
				_FeederLengthSelectedItem = value;
				SaveField(FeederLengthSave, value);

				if (value == Display_Strings.FIXEDSTR)
				{
					// Fixed: the custom box is enabled and focused so the user can type the
					// length.
					FeederLengthCustomEnabled = true;
					FeederLengthCustomIsFocused = true;
				}
				else
				{
					// For any computed basis, the text shows the length from geometry (Varies if
					// it differs across panels). Through FeederLengthCustomSave this clears the
					// stored fixed-length parameters.
					string sLength = GetFeederLength(FirstSelectedPanelListItem, 1);
					if (!SinglePanel && !SelectedPanels.All(x => GetFeederLength(x, 1) == sLength)) sLength = EditMultiUtil.Varies;
					FeederLengthCustomText = sLength;

					FeederLengthCustomEnabled = false;
				}

				// Make-up visibility, building angle state and the make-up list all depend on the
				// selected basis, so they are re-read here.
				RaisePropertyChanged(nameof(FeederMakeupCustomIsVisible));
				RaisePropertyChanged(nameof(FeederLengthSelectedItem));
				RaisePropertyChanged(nameof(BuildingAngleIsEnabled));
				RaisePropertyChanged(nameof(FeederMakeupItemSource));
				RaisePropertyChanged(nameof(BuildingAngleIsVisible));

				UpdateVoltageDrop();
				UpdateElectricalSystemFeeder();
			}
		}

		// iFeederLengthBasis, -2 fixed, 1 right angle, 0 straight line. -3 Revit calculated length 
		void FeederLengthInitValue(PanelListItem pli)
		{
			// Codes other than -2, 1, 0 and -3 keep the placeholder text, which FeederLengthSave
			// maps back to -1.
			int iFeederLengthBasis = pli.InfoPanelClassObject.GetInt("iFeederLengthBasis");

			string s = "This will be Default";

			switch (iFeederLengthBasis)
			{
				case -2: s = Display_Strings.FIXEDSTR; break;
				case 1: s = "Right angles"; break;
				case 0: s = "Straight line"; break;
				case -3: s = "Revit calculated length"; break;
			}

			InitPanelState_Add( pli.fi, FeederLengthSave, s);
		}

		/// <summary>
		/// Turns a combo label into an iFeederLengthBasis code and saves it. Default, Varies and
		/// any unknown text become -1.
		/// </summary>
		void FeederLengthSave(PanelListItem pli, string value)
		{
			int iFeederLengthBasis = -1;

			if (value == Display_Strings.FIXEDSTR)
			{
				// Choosing Fixed also stores the panel's current computed length in dFeederLength,
				// so the fixed value starts from the calculated one. The text is parsed in
				// document units first, with DMUtil.atof as a fallback.
				iFeederLengthBasis = -2;
				double d;
				if (!ConduitSize.TryParseLength(doc, GetFeederLength( pli, 1), out d)) d = DMUtil.atof(GetFeederLength( pli, 1));
				pli.InfoPanelClassObject.SetDouble("dFeederLength", Convert.ToDouble(d));
			}
			else if (value == "Right angles") iFeederLengthBasis = 1;
			else if (value == "Straight line") iFeederLengthBasis = 0;
			else if (value == "Revit calculated length") iFeederLengthBasis = -3;

			DMElementInfo ei = pli.InfoPanelClassObject.Info;
			pli.InfoPanelClassObject.SetInt("iFeederLengthBasis", iFeederLengthBasis);
			ei.SaveDuringTransaction();
		}


		void FeederLengthCustomInitValue(PanelListItem pli)
		{
			double d = pli.InfoPanelClassObject.GetDouble("dFeederLength");
			InitPanelState_Add( pli.fi, FeederLengthCustomSave, d.ToString());
		}

		/// <summary>
		/// Depends on shared view-model state (FeederLengthSelectedItem), not on the panel's stored
		/// basis.
		/// </summary>
		void FeederLengthCustomSave(PanelListItem pli, string value) // when the model is disabled, make sure the old value is cleared, otherwise issues appear due to firing updating when this value is changed.
		{
			FamilyInstance fi = pli.fi;

			// Not fixed: the ft and m text parameters, both feeder and feeder 1, plus the old
			// parameters are emptied, and the numeric length is set to 0.
			if (FeederLengthSelectedItem != Display_Strings.FIXEDSTR)
			{
				// clear old parameter values
				DMUtil.SetParam(fi, DMP.DMET_Feeder_Length_ft, "", true);
				DMUtil.SetParam(fi, DMP.DMET_Feeder_Length_m, "", true);
				DMUtil.SetParam(fi, DMP.DMET_Feeder1_Length_ft, "", true);
				DMUtil.SetParam(fi, DMP.DMET_Feeder1_Length_m, "", true);
				DMUtil.SetOldParam(fi, DMP.old_DMET_Feeder_Length_ft, "");
				DMUtil.SetOldParam(fi, DMP.old_DMET_Feeder_Length_m, "");
				DMUtil.SetParam(fi, DMP.DMEN_Feeder_Length, 0);
			}
			else
			{
				value = DMUtil.StripNegativeSign(value);

				double d;
				// The text is parsed in the document's length units; if that fails, DMUtil.atof
				// reads it as a plain number.
				if (!ConduitSize.TryParseLength(doc, value, out d))
				{
					d = DMUtil.atof(value);
				}
				
				DMElementInfo ei = pli.InfoPanelClassObject.Info;
				pli.InfoPanelClassObject.SetDouble("dFeederLength", d);
				ei.SaveDuringTransaction();

				// The parameter texts come from the raw value through feetToString and
				// feetToMeterString, each passed through Options.filter. The numeric parameter
				// uses DMUtil.atof(value), not the parsed d.
				string sFeederLengthSnap = DMUtil.feetToString(value);
				string sFeederLengthSnapMeter = DMUtil.feetToMeterString(value);

				DMUtil.SetParam(fi, DMP.DMET_Feeder_Length_ft, Options.filter(fi, sFeederLengthSnap), true);
				DMUtil.SetParam(fi, DMP.DMET_Feeder_Length_m, Options.filter(fi, sFeederLengthSnapMeter), true);
				DMUtil.SetParam(fi, DMP.DMET_Feeder1_Length_ft, Options.filter(fi, sFeederLengthSnap), true);
				DMUtil.SetParam(fi, DMP.DMET_Feeder1_Length_m, Options.filter(fi, sFeederLengthSnapMeter), true);
				DMUtil.SetOldParam(fi, DMP.old_DMET_Feeder_Length_ft, Options.filter(fi, sFeederLengthSnap));
				DMUtil.SetOldParam(fi, DMP.old_DMET_Feeder_Length_m, Options.filter(fi, sFeederLengthSnapMeter));
				DMUtil.SetParam(fi, DMP.DMEN_Feeder_Length, DMUtil.atof(value));
			}
		}

		public bool BuildingAngleIsEnabled
		{
			// The angle is editable only for the "Right angles" basis.
			get => FeederLengthSelectedItem == "Right angles";
		}

		public bool BuildingAngleIsVisible
		{
			// Hidden when the length is fixed. Both properties are re-notified by the
			// FeederLengthSelectedItem setter.
			get => FeederLengthSelectedItem != Display_Strings.FIXEDSTR;
		}

		public string BuildingAngleText
		{
			get
			{
				if (SelectedPanels.Count < 1) return ""; // In case all panels are deleted in the panel tree list. 

				// This extra check is needed so when FeederLengthSelectedItem can access this variable via PropertyChange even when this particular edit window section is not shown. This control the using this variable is hidden when BuildingAngleIsVisible() is false.  FeederLengthItemSource does not otherwise get instantiated
				if (FeederLengthItemSource == null)
				{
					SetFeederLengthItemSource();
					RaisePropertyChanged(nameof(FeederLengthItemSource));
				}

				// Mixed bases show Varies without looking at angles.
				if (FeederLengthSelectedItem == EditMultiUtil.Varies) return EditMultiUtil.Varies;

				// For bases other than right angles, or with no first item, the document-level
				// dBuildingAngle is shown rather than a per-panel value.
				if (FeederLengthSelectedItem != "Right angles" || FirstSelectedPanelListItem == null)
				{
					DMElementInfo eiDoc = ElementInfo.GetDocumentInfo(doc);
					return eiDoc.GetDouble("dBuildingAngle").ToString();
				}

				// Right angles: the per-panel angles are compared as their ToString text, and any
				// difference gives Varies.
				string sBuildingAngle = FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dBuildingAngle").ToString();
				if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetDouble("dBuildingAngle").ToString() == sBuildingAngle)) return EditMultiUtil.Varies;

				return sBuildingAngle;
			}

			set
			{
				// The angle is saved to each panel first. For a single panel, the length text is
				// then recomputed from GetFeederLength so it reflects the saved angle; with
				// several panels the text is left as it is.
				SaveField(BuildingAngleSave, value);
				RaisePropertyChanged(nameof(BuildingAngleText));

				if (SinglePanel)
				{
					FeederLengthCustomText = GetFeederLength(FirstSelectedPanelListItem, 1);
				}
				UpdateElectricalSystemFeeder();
			}
		}

		void BuildingAngleInitValue(PanelListItem pli)
		{
			string sBuildingAngle = pli.InfoPanelClassObject.GetDouble("dBuildingAngle").ToString();
			InitPanelState_Add( pli.fi, BuildingAngleSave, sBuildingAngle);
		}

		void BuildingAngleSave(PanelListItem pli, string value)
		{
			DMElementInfo ei = pli.InfoPanelClassObject.Info;
			// Text that double.TryParse cannot read (current culture) is ignored, and nothing is
			// saved for that panel.
			if (!double.TryParse(value, out double dBuildingAngle)) return;
			pli.InfoPanelClassObject.SetDouble("dBuildingAngle", dBuildingAngle);

			ei.SaveDuringTransaction();
		}

		public string FeederMakeupLabel
		{
			get
			{
				// The label's unit abbreviation follows the document's length format units.
				FormatOptions fo = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
				DMUnitType dmUnitType =
					ZallaNix.Utilities.Units.DmUnitUtils.ForgeTypeIdToDmUnitType(
						fo.GetUnitTypeId());
				string sAbbreviation =
					ZallaNix.Utilities.Units.DmUnitUtils.GetAbbreviation(dmUnitType);

				return "Wire Make-Up  (" + sAbbreviation + "):";
			}
		}

		public List<string> FeederMakeupItemSource
		{
			get
			{
				// This getter also sets the make-up selection, the custom text and the enabled
				// flags. The caller's flag state is kept in b and restored on every return.
				if (SelectedPanels.Count == 0) return new List<string>();

				bool b = TurnOn_IgnoreSave_UpdatingField();

				// If any panel in a multi-selection has a fixed length (-2), make-up is disabled
				// and the list holds only Varies.
				if (!SinglePanel && SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt("iFeederLengthBasis") == -2))
				{
					FeederMakeupComboBoxIsEnabled = false;
					FeederMakeupSelectedItem = EditMultiUtil.Varies;
					TurnOff_IgnoreSave_UpdatingField(b);
					return new List<string>() { EditMultiUtil.Varies };
				}

				List<string> ra = new List<string>();
				FeederMakeupComboBoxIsEnabled = true;
				DMElementInfo eiDoc = ElementInfo.GetDocumentInfo(doc);
				// The document make-up length, with 10 passed as GetDouble's second argument,
				// appears in the Default entry and in the custom text when Default is chosen.
				double d2 = eiDoc.GetDouble("dFeederMakeupLength", 10);

				ra.Add(Display_Strings.DefaultWithValue(ConduitSize.GetLengthAsRevitString(doc, d2)));
				ra.Add(Display_Strings.Custom);

				if (FirstSelectedPanelListItem == null)
				{
					TurnOff_IgnoreSave_UpdatingField(b);
					return ra;
				}

				int iFeederMakeup = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt("iFeederMakeup");

				// Mixed iFeederMakeup values give the list Varies, Default, Custom, with the
				// custom box disabled.
				if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetInt("iFeederMakeup") == iFeederMakeup))
				{
					ra.Insert(0, EditMultiUtil.Varies);

					FeederMakeupSelectedItem = EditMultiUtil.Varies;
					FeederMakeupCustomText = EditMultiUtil.Varies;
					FeederMakeupCustomEnabled = false;
				}
				else
				{
					// Code 1 selects Default and shows the document length read-only. Any other
					// code is treated as Custom.
					if (iFeederMakeup == 1) // default
					{
						FeederMakeupSelectedItem = ra.First();
						FeederMakeupCustomText = ConduitSize.GetLengthAsRevitString(doc, d2);
						FeederMakeupCustomEnabled = false;
					}
					else // custom
					{
						FeederMakeupSelectedItem = Display_Strings.Custom;
						string sFeederMakeup = ConduitSize.GetLengthAsRevitString(doc, FirstSelectedPanelListItem.InfoPanelClassObject.GetDouble("dFeederMakeup"));

						// Custom lengths are compared as formatted strings, so values that format
						// to the same text count as equal.
						if (!SinglePanel && !SelectedPanels.All(x => ConduitSize.GetLengthAsRevitString(doc, x.InfoPanelClassObject.GetDouble("dFeederMakeup")) == sFeederMakeup)) sFeederMakeup = EditMultiUtil.Varies;
						FeederMakeupCustomText = sFeederMakeup;
						FeederMakeupCustomEnabled = true;
					}
				}

				TurnOff_IgnoreSave_UpdatingField(b);
				return ra;
			}
		}

		string _FeederMakeupCustomText { get; set; }

		public string FeederMakeupCustomText
		{
			get
			{
				return _FeederMakeupCustomText;
			}
			set
			{
				// The value is stripped of its negative sign, then stored, notified, saved to
				// every panel and followed by UpsizePanels(true), even when it is unchanged.
				value = DMUtil.StripNegativeSign(value);

				// This is necessary, in case this value is the same as what it already is, to avoid restoring "FeederMakeupSelectedItem" (so it doesn't revert back to its default which sets this)
				_FeederMakeupCustomText = value;
				RaisePropertyChanged(nameof(FeederMakeupCustomText));

				SaveField(FeederMakeupCustomSave, value);
				UpsizePanels(true);
			}
		}

		public bool FeederMakeupCustomIsVisible
		{
			get
			{
				return FeederLengthSelectedItem != Display_Strings.FIXEDSTR;
			}
		}

		/// <summary>
		/// A plain auto-property with no notification of its own; FeederMakeupSelectedItem raises
		/// its change explicitly.
		/// </summary>
		public bool FeederMakeupCustomEnabled { get; set; }

		bool _feederMakeupComboBoxIsEnabled { get; set; }
		public bool FeederMakeupComboBoxIsEnabled
		{
			get
			{
				return _feederMakeupComboBoxIsEnabled;
			}
			set
			{
				_feederMakeupComboBoxIsEnabled = value;	RaisePropertyChanged(nameof(FeederMakeupComboBoxIsEnabled));
			}
		}

		bool _feederMakeupCustomIsFocused { get; set; }
		public bool FeederMakeupCustomIsFocused
		{
			get
			{
				return _feederMakeupCustomIsFocused;
			}
			set
			{
				if (IgnoreSave_UpdatingField) return;

				// This code is strange, but it seems to be necessary for TextBox controls that are disabled, otherwise when enabled the first time and focus is set to them, the cursor is not visible because focus is set but the cursor position is not set.  Not clear why this is occurring.  This works around the problem.
				if (value == _feederMakeupCustomIsFocused)
				{
					_feederMakeupCustomIsFocused = !_feederMakeupCustomIsFocused;
					RaisePropertyChanged(nameof(FeederMakeupCustomIsFocused));
				}

				_feederMakeupCustomIsFocused = value;
				RaisePropertyChanged(nameof(FeederMakeupCustomIsFocused));
			}
		}

		string _FeederMakeupSelectedItem { get; set; }
		public string FeederMakeupSelectedItem
		{
			get
			{
				return _FeederMakeupSelectedItem;
			}
			set
			{
				// The choice is saved before the branch. Custom enables and focuses the text box.
				_FeederMakeupSelectedItem = value;  SaveField(FeederMakeupSave, value);

				if (value == Display_Strings.Custom)
				{
					FeederMakeupCustomEnabled = true;
					FeederMakeupCustomIsFocused = true;
				}
				else
				{
					// Default: the document make-up length is written into the custom text with
					// the ignore flag on, and the flag is restored from b afterwards.
					bool b = TurnOn_IgnoreSave_UpdatingField();

					DMElementInfo eiDoc = ElementInfo.GetDocumentInfo(doc);
					double d2 = eiDoc.GetDouble("dFeederMakeupLength", 10);
					FeederMakeupCustomText = ConduitSize.GetLengthAsRevitString(doc, d2);

					FeederMakeupCustomEnabled = false;
					TurnOff_IgnoreSave_UpdatingField(b);
				}

				RaisePropertyChanged(nameof(FeederMakeupSelectedItem));
				RaisePropertyChanged(nameof(FeederMakeupCustomEnabled));
				RaisePropertyChanged(nameof(BuildingAngleIsEnabled));

				UpdateElectricalSystemFeeder();
			}
		}

		void FeederMakeupInitValue(PanelListItem pli)
		{
			int iFeederMakeup = pli.InfoPanelClassObject.GetInt("iFeederMakeup");
			string s = "This will be Default";
			// Only code 2 counts as Custom here. Anything else registers the placeholder, which
			// FeederMakeupSave maps to 1.
			if (iFeederMakeup == 2) s = Display_Strings.Custom;

			InitPanelState_Add( pli.fi, FeederMakeupSave, s);
		}

		void FeederMakeupSave(PanelListItem pli, string value)
		{
			int iFeederMakeup = 1;
			// Any label other than Custom, including Default and Varies, saves 1.
			if (value == Display_Strings.Custom) iFeederMakeup = 2;
			DMElementInfo ei = pli.InfoPanelClassObject.Info;
			pli.InfoPanelClassObject.SetInt("iFeederMakeup", iFeederMakeup);

			ei.SaveDuringTransaction();
		}

		void FeederMakeupCustomInitValue(PanelListItem pli)
		{
			double d = pli.InfoPanelClassObject.GetDouble("dFeederMakeup");
			InitPanelState_Add( pli.fi, FeederMakeupCustomSave, ConduitSize.GetLengthAsRevitString(doc, d));
		}

		void FeederMakeupCustomSave(PanelListItem pli, string value)
		{
			double d;
			// The text is parsed in document length units with an atof fallback. The absolute
			// value is stored, so a negative entry is saved as positive.
			if (!ConduitSize.TryParseLength(doc, value, out d))
			{
				d = DMUtil.atof(value);
			}

			DMElementInfo ei = pli.InfoPanelClassObject.Info;
			pli.InfoPanelClassObject.SetDouble("dFeederMakeup", Math.Abs(d));

			ei.SaveDuringTransaction();
		}

		public string ConduitRunIdText
		{
			get
			{
				if (FirstSelectedPanelListItem == null) return "";

				string sConduitRunId = FirstSelectedPanelListItem.InfoPanelClassObject.GetString("sConduitRunId");
				// Any differing sConduitRunId among the selected panels shows Varies.
				if (!SinglePanel && !SelectedPanels.All(x => x.InfoPanelClassObject.GetString("sConduitRunId") == sConduitRunId)) return EditMultiUtil.Varies;

				return sConduitRunId;
			}
			set
			{
				// Saved to each panel, then UpdateElectricalSystemFeeder runs.
				SaveField(ConduitRunIdTextSave, value);
				RaisePropertyChanged(nameof(ConduitRunIdText));
				UpdateElectricalSystemFeeder();
			}
		}

		void ConduitRunIdTextInitValue(PanelListItem pli)
		{
			InitPanelState_Add( pli.fi, ConduitRunIdTextSave, pli.InfoPanelClassObject.GetString("sConduitRunId"));
		}

		void ConduitRunIdTextSave(PanelListItem pli, string sConduitRunId)
		{
			DMElementInfo ei = pli.InfoPanelClassObject.Info;
			pli.InfoPanelClassObject.SetString("sConduitRunId", sConduitRunId);

			ei.SaveDuringTransaction();
		}

		public EditBoxWithButton panelScheduleHeaderNoteControl { get; set; }

		string panelScheduleHeaderNoteText { get; set; }

		public string PanelScheduleHeaderNoteText
		{
			get
			{
				if (FirstSelectedPanelListItem == null) return "";

				// The note is read from the built-in parameter cast from -1140149, the same id
				// used by the InitValue and Save methods below. Every selected panel is compared,
				// even when one is selected.
				string sPanelScheduleHeaderNote = DMUtil.GetParamString(FirstSelectedPanelListItem.fi, (BuiltInParameter)(-1140149));
				if (!SelectedPanels.All(x => DMUtil.GetParamString(x.fi, (BuiltInParameter)(-1140149)) == sPanelScheduleHeaderNote))
				{
					// With mixed notes, the hidden full text becomes Varies and the box stays
					// editable.
					PanelScheduleHeaderTextIsEnabled = true;
					panelScheduleHeaderNoteText = EditMultiUtil.Varies;
					return EditMultiUtil.Varies;
				}

				// The width is measured with WinForms TextRenderer and a null font. The box width
				// falls back to 400 when the control, its inner boxes or its ActualWidth is
				// missing or zero.
				var size = System.Windows.Forms.TextRenderer.MeasureText(sPanelScheduleHeaderNote, null);

				panelScheduleHeaderNoteText = sPanelScheduleHeaderNote;

				double dSizeOfTextBox = panelScheduleHeaderNoteControl?.tb?.tb?.ActualWidth ?? 400;
				if (dSizeOfTextBox == 0) dSizeOfTextBox = 400;

				// Text that is too wide or has several lines is shown shortened and the box is
				// disabled. The full text stays in panelScheduleHeaderNoteText for the edit
				// dialog.
				if (size.Width > dSizeOfTextBox || sPanelScheduleHeaderNote.Contains(Environment.NewLine))
				{
					sPanelScheduleHeaderNote = panelScheduleNoteFormattted(sPanelScheduleHeaderNote, dSizeOfTextBox);
					PanelScheduleHeaderTextIsEnabled = false;
				}
				else
				{
					PanelScheduleHeaderTextIsEnabled = true;
				}
				return sPanelScheduleHeaderNote;
			}

			set
			{
				SaveField(PanelScheduleHeaderNoteTextSave, value);
				RaisePropertyChanged(nameof(PanelScheduleHeaderNoteText));
			}
		}

		bool panelScheduleHeaderTextIsEnabled { get; set; }
		public bool PanelScheduleHeaderTextIsEnabled
		{
			get
			{
				return panelScheduleHeaderTextIsEnabled;
			}
			set
			{
				panelScheduleHeaderTextIsEnabled = value;
				RaisePropertyChanged(nameof(PanelScheduleHeaderTextIsEnabled));
			}
		}


		/// <summary>
		/// Shortens a note for display. Text that fits (reached only for multi-line notes) keeps
		/// its first line plus "...". Example: "Panel A" + NewLine + "Spare" gives "Panel A...".
		/// </summary>
		string panelScheduleNoteFormattted(string text, double sizeOfTextBox)
		{
			var size = System.Windows.Forms.TextRenderer.MeasureText(text, null);
			if (size.Width <= sizeOfTextBox) return text.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0] + "...";

			// Width per character is an average. Example: 800 wide over 100 chars gives 8,
			// and a 400 box keeps 400/8-3 = 47 chars plus "...".
			double averageWidthOfChar = (double)size.Width / text.Length;

			int iNumChars = (int)(sizeOfTextBox / averageWidthOfChar) - 3;
			return text.Substring(0, iNumChars) + "...";
		}

		void PanelScheduleHeaderNoteTextInitValue(PanelListItem pli)
		{
			InitPanelState_Add(pli.fi, PanelScheduleHeaderNoteTextSave, DMUtil.GetParamString(pli.fi, (BuiltInParameter)(-1140149)));
		}

		void PanelScheduleHeaderNoteTextSave(PanelListItem pli, string sNote)
		{
			// Written straight to the element parameter; no element info save is involved.
			DMUtil.SetParam(pli.fi, (BuiltInParameter)(-1140149), sNote);
		}

		public ICommand PanelScheduleHeaderNote_Click { get; set; }

		/// <summary>
		/// Opens the note dialog on the full hidden text, which is Varies for mixed notes. On OK,
		/// the result goes through PanelScheduleHeaderNoteText so it is saved to every selected
		/// panel.
		/// </summary>
		public void PanelScheduleHeaderNote(object obj)
		{
			if (FirstSelectedPanelListItem == null) return;

			EditNoteModel eNoteModel = new EditNoteModel();
			eNoteModel.Note = panelScheduleHeaderNoteText;
			EditNoteViewModel viewModel = new EditNoteViewModel(eNoteModel);
			EditNoteView window = new EditNoteView(viewModel);

			if (window.ShowDialog() == true)
			{
				PanelScheduleHeaderNoteText = viewModel.Note;
			}
		}

		public EditBoxWithButton panelScheduleFooterNoteControl { get; set; }
		string panelScheduleFooterNoteText { get; set; }
		public string PanelScheduleFooterNoteText
		{
			get
			{
				if (FirstSelectedPanelListItem == null) return "";

				// The footer mirrors the header logic, using the built-in parameter cast from
				// -1140150 and the footer control's width.
				string sPanelScheduleFooterNote = DMUtil.GetParamString(FirstSelectedPanelListItem.fi, (BuiltInParameter)(-1140150));
				if (!SelectedPanels.All(x => DMUtil.GetParamString(x.fi, (BuiltInParameter)(-1140150)) == sPanelScheduleFooterNote))
				{
					PanelScheduleFooterTextIsEnabled = true;
					panelScheduleFooterNoteText = EditMultiUtil.Varies;
					return EditMultiUtil.Varies;
				}
				var size = System.Windows.Forms.TextRenderer.MeasureText(sPanelScheduleFooterNote, null);

				panelScheduleFooterNoteText = sPanelScheduleFooterNote;

				double dSizeOfTextBox = panelScheduleFooterNoteControl?.tb?.tb?.ActualWidth ?? 400;
				if (dSizeOfTextBox == 0) dSizeOfTextBox = 400;

				// As with the header, text that is too long or has several lines is shortened for
				// display and disabled; panelScheduleFooterNoteText keeps the full text.
				if (size.Width > dSizeOfTextBox || sPanelScheduleFooterNote.Contains(Environment.NewLine))
				{
					sPanelScheduleFooterNote = panelScheduleNoteFormattted(sPanelScheduleFooterNote, dSizeOfTextBox);
					PanelScheduleFooterTextIsEnabled = false;
				}
				else
				{
					PanelScheduleFooterTextIsEnabled = true;
				}
				return sPanelScheduleFooterNote;
			}

			set
			{
				// Writes the footer note parameter on each selected panel through
				// PanelScheduleFooterNoteTextSave, then refreshes the display.
				SaveField(PanelScheduleFooterNoteTextSave, value);
				RaisePropertyChanged(nameof(PanelScheduleFooterNoteText));
			}
		}

		bool panelScheduleFooterTextIsEnabled { get; set; }
	}

}
