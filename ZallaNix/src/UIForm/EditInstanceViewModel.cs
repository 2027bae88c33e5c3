/*
 * Backs a WPF dialog that edits settings stored on one or more Revit family instances at once,
 * showing one shared value or EditMultiUtil.Varies when the chosen instances disagree. The
 * constructor wraps every passed element in a PanelListItem row, all ticked at first. Once the
 * window has loaded, SelectionChanged rebuilds SelectedDevices from the ticked rows, reloads each
 * device's stored values, resets the per-device state in InitState_dict and raises a blanket
 * property change so every binding re-reads. Each edit goes through SaveField, which writes the
 * value to every selected editable instance inside one transaction group and refreshes their
 * circuits. The internal Mcp_ methods let code in the same assembly set, read and test the
 * shared-parameter mode of the first selected device.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using static ZallaNix.UIForm.Quality_Control_Fields.Instance_Fields;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class EditInstanceViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing value for DialogResult; null until OK or Cancel assigns true or false.
        /// </summary>
        private bool? _dialogResult;

        /// <summary>
        /// Command objects are built on the first read of CmdOK and CmdCancel and then reused, so
        /// every binding sees the same instance.
        /// </summary>
        private ICommand _cmdOK;

        private ICommand _cmdCancel;

        /// <summary>
        /// Assigned by GetFamilyTypeItemSource: either the type name that all selected instances
        /// share or EditMultiUtil.Varies when they differ.
        /// </summary>
        private string familyTypeSelectedItem;

        private string isolatedGroundSelectedItem;

        private string showOnOneLineSelectedItem;

        private string oneLineGraphicsSelectedItem;

        private string oneLineTypeSelectedItem;

        private string riserGraphicsSelectedItem;

        private string riserTypeSelectedItem;

        private const string sCustomFeederGroup = "Custom Graphic";

        private EditInstanceViewModel.FeederGroupSet _ocpGroupSet;

        private EditInstanceViewModel.FeederGroupSet _feederIdGroupSet;

        private string ocpGroupSelectedItem;

        private string ocpGraphicsSelectedItem;

        private string ocpTypeSelectedItem;

        private string feederIdGroupSelectedItem;

        private string feederIdGraphicsSelectedItem;

        private string feederIdTypeSelectedItem;

        /// <summary>
        /// SelectionChanged returns at once while this is false, so SelectedDevices stays empty
        /// until the view sets it after loading.
        /// </summary>
        public bool isAfterWPFLoaded { get; set; } = false;

        /// <summary>
        /// Cache behind FamilyTypeItemSource; null means the next read rebuilds it, which
        /// SelectionChanged forces by nulling it.
        /// </summary>
        private List<string> familyTypeItemSource { get; set; } = null;

        private bool IsInChangeType { get; set; } = false;

        private string sCustomGraphicGroup = "Custom Graphic";

        /// <summary>
        /// SelectionChanged sets these group item sources to null so they are rebuilt for the new
        /// selection.
        /// </summary>
        private List<string> oneLineGroupItemSource = null;

        private List<string> riserGroupItemSource = null;

        /// <summary>
        /// Each id is resolved in the model's document, and its family instance becomes a row named
        /// with the family name, a colon and the instance's element name, ticked by default. The
        /// rows are sorted with the natural comparer before being wrapped in the observable
        /// collection the list binds to. SelectedDevices is not filled here; that happens only when
        /// SelectionChanged runs after load. The last lines bind each shared-parameter,
        /// breaker-curve and graphics button to its handler.
        /// </summary>
        public EditInstanceViewModel(List<ElementId> idList, EditInstanceModel model)
        {
            this.model = model;
            List<PanelListItem> list = new List<PanelListItem>();
            foreach (ElementId elementId in idList)
            {
                Element element = model.Doc.GetElement(elementId);
                PanelListItem panelListItem = new PanelListItem(DMUtil.GetFamilyInstanceFromElement(element), 0);
                panelListItem.Name = panelListItem.fi.Symbol.FamilyName + ": " + ((Element)panelListItem.fi).Name;
                panelListItem.IsSelected = true;
                list.Add(panelListItem);
            }
            // The comparer is disposable, so it is scoped to this one sort.
            using (DMUtil.NaturalComparer naturalComparer = new DMUtil.NaturalComparer())
            {
                list.Sort(naturalComparer);
                this.familyInstanceListItemSource = new ObservableCollection<PanelListItem>(list);
            }
            this.IsCircuitDescriptionControlledByRevit();
            this.CircuitDescriptionSharedParameter_Click = new RelayCommand(new Action<object>(this.CircuitDescriptionSharedParameter));
            this.IsolatedGroundSharedParameter_Click = new RelayCommand(new Action<object>(this.IsolatedGroundSharedParameter));
            this.ShowOnOneLineSharedParameter_Click = new RelayCommand(new Action<object>(this.ShowOnOneLineSharedParameter));
            this.FLASharedParameter_Click = new RelayCommand(new Action<object>(this.FLASharedParameter));
            this.MCASharedParameter_Click = new RelayCommand(new Action<object>(this.MCASharedParameter));
            this.MOCPSharedParameter_Click = new RelayCommand(new Action<object>(this.MOCPSharedParameter));
            this.OCPTripSharedParameter_Click = new RelayCommand(new Action<object>(this.OCPTripSharedParameter));
            this.ConductorSharedParameter_Click = new RelayCommand(new Action<object>(this.ConductorSharedParameter));
            this.OCPTripBreakerCurve_Click = new RelayCommand(new Action<object>(this.OCPTripBreakerCurve));
            this.OnelineGraphics_Click = new RelayCommand(new Action<object>(this.OnelineGraphics));
        }

        /// <summary>
        /// Sets the eligibility flag on every row in the list, ticked or not, and saves each row's
        /// info straight away rather than in one batch.
        /// </summary>
        private void SetEligibilityString()
        {
            foreach (PanelListItem panelListItem in this.familyInstanceListItemSource)
            {
                panelListItem.InfoFamilyInstanceClassObject.Info.SetBool(QC_Instance.EligibilityString, true);
                panelListItem.InfoFamilyInstanceClassObject.Info.Save();
            }
        }

        private EditInstanceModel model { get; set; }

        public Document Doc
        {
            get
            {
                return this.model.Doc;
            }
        }

        public DMElementInfo InfoDoc
        {
            get
            {
                return this.model.InfoDoc;
            }
        }

        /// <summary>
        /// Setting this raises a change notification, so a bound view can react to true from OK or
        /// false from Cancel.
        /// </summary>
        public bool? DialogResult
        {
            get
            {
                return this._dialogResult;
            }
            set
            {
                this._dialogResult = value;
                this.RaisePropertyChanged("DialogResult");
            }
        }

        /// <summary>
        /// Built on first read; the parameter supplied by the binding is ignored and BtnOK runs.
        /// </summary>
        public ICommand CmdOK
        {
            get
            {
                if (this._cmdOK == null)
                {
                    this._cmdOK = new RelayCommand(delegate (object p)
                    {
                        this.BtnOK();
                    });
                }
                return this._cmdOK;
            }
        }

        private void BtnOK()
        {
            this.DialogResult = new bool?(true);
        }

        /// <summary>
        /// Same lazy pattern as CmdOK, running BtnCancel.
        /// </summary>
        public ICommand CmdCancel
        {
            get
            {
                if (this._cmdCancel == null)
                {
                    this._cmdCancel = new RelayCommand(delegate (object p)
                    {
                        this.BtnCancel();
                    });
                }
                return this._cmdCancel;
            }
        }

        private void BtnCancel()
        {
            this.DialogResult = new bool?(false);
        }

        /// <summary>
        /// Replaces the selected list with the ticked rows in list order rather than editing it, so
        /// the first selected device is always the first ticked row in sorted order.
        /// </summary>
        private void SetSelectedDevices()
        {
            this.selectedDevices = new List<PanelListItem>();
            foreach (PanelListItem panelListItem in this.FamilyInstanceListItemSource)
            {
                if (panelListItem.IsSelected)
                {
                    this.selectedDevices.Add(panelListItem);
                }
            }
        }

        private List<PanelListItem> selectedDevices { get; set; }

        /// <summary>
        /// Never returns null: before SelectionChanged has run, it creates and keeps an empty list.
        /// </summary>
        public List<PanelListItem> SelectedDevices
        {
            get
            {
                if (this.selectedDevices == null)
                {
                    this.selectedDevices = new List<PanelListItem>();
                }
                return this.selectedDevices;
            }
        }

        /// <summary>
        /// Null when nothing is ticked; otherwise the first selected instance, which
        /// FamilyNameText, GetFamilyTypeItemSource and the Mcp_ methods use as the reference
        /// device.
        /// </summary>
        private FamilyInstance FirstSelectedFamilyInstance
        {
            get
            {
                if (this.SelectedDevices.Count <= 0)
                {
                    return null;
                }
                return this.SelectedDevices.First<PanelListItem>().fi;
            }
        }

        /// <summary>
        /// Null when nothing is ticked; the Mcp_ read methods rely on this to return their empty
        /// results.
        /// </summary>
        private PanelListItem FirstSelectedPanelListItem
        {
            get
            {
                if (this.SelectedDevices.Count <= 0)
                {
                    return null;
                }
                return this.SelectedDevices.First<PanelListItem>();
            }
        }

        /// <summary>
        /// While true, SaveField returns without writing; Mcp_ClearUpdatingFieldFlag sets it back
        /// to false.
        /// </summary>
        private bool IgnoreSave_UpdatingField { get; set; }

        /// <summary>
        /// Returns a new SaveSuspension holding this view model; each call creates a separate
        /// object.
        /// </summary>
        private EditInstanceViewModel.SaveSuspension SuspendFieldSave()
        {
            return new EditInstanceViewModel.SaveSuspension(this);
        }

        /// <summary>
        /// For each instance id, the value each save delegate writes back when the user picks
        /// Varies. Delegates compare by target and method, so a new delegate made from the same
        /// method group finds the same entry. The dictionary is null until SelectionChanged first
        /// runs, so InitPanelState_Add and InitPanelState_Value need that call to have happened.
        /// </summary>
        private IDictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>> InitState_dict { get; set; }

        /// <summary>
        /// For each selected row, loads the instance-level values named in dictInstanceKeyList and
        /// the family-level values named in dictFamilyKeyList into the row. It then runs either the
        /// general field initialisers or, in the one-line dialog, the graphics and type
        /// initialisers. The dialog mode decides which set runs, and the other set is not loaded at
        /// all. SelectionChanged replaces InitState_dict just before this call.
        /// </summary>
        private void InitState_Load()
        {
            using (List<PanelListItem>.Enumerator enumerator = this.SelectedDevices.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    PanelListItem item = enumerator.Current;
                    item.GetFamilyInstancePanel(this.dictInstanceKeyList);
                    Dictionary<string, Type> dictionary = new Dictionary<string, Type>(this.dictFamilyKeyList);
                    dictionary.Add(DMFamily.TypeName(this.FirstSelectedFamilyInstance.Symbol.Name), typeof(int));
                    item.GetInfoFamily(this.dictFamilyKeyList);
                    if (!this.IsOneLineDialog)
                    {
                        this.CircuitDescriptionInitValue(item);
                        this.CircuitDescriptionTextInitValue(item);
                        this.IsolatedGroundInitValue(item);
                        this.ShowOnOneLineInitValue(item);
                        this.FLAInitValue(item);
                        this.FLATextInitValue(item);
                        this.MCAInitValue(item);
                        this.MCATextInitValue(item);
                        this.MOCPInitValue(item);
                        this.MOCPTextInitValue(item);
                        this.OCPTripInitValue(item);
                        this.ConductorInitValue(item);
                    }
                    else
                    {
                        this.OneLineGraphicsInitValue(item);
                        this.OneLineTypeInitValue(item);
                        this.RiserGraphicsInitValue(item);
                        this.RiserTypeInitValue(item);
                        this.OcpGraphicsInitValue(item);
                        this.OcpTypeInitValue(item);
                        this.FeederIdGraphicsInitValue(item);
                        this.FeederIdTypeInitValue(item);
                    }
                }
            }
        }

        /// <summary>
        /// Built anew on every read, so a caller that adds to the returned dictionary does not
        /// change what later reads return. It maps each family-level stored field name to the type
        /// it is read as.
        /// </summary>
        private Dictionary<string, Type> dictFamilyKeyList
        {
            get
            {
                return new Dictionary<string, Type>
                {
                    ["iDeviceType"] = typeof(int),
                    ["iPanel_DisconnectType"] = typeof(int),
                    [ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter] = typeof(int),
                    [ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter] = typeof(string),
                    [ElementInfo.FamilyFields.iCircuitDescription_SharedParameter] = typeof(int),
                    [ElementInfo.FamilyFields.sCircuitDescription_SharedParameter] = typeof(string),
                    [ElementInfo.FamilyFields.sCircuitDescription] = typeof(string),
                    [ElementInfo.FamilyFields.device_iIG] = typeof(int),
                    [ElementInfo.FamilyFields.device_sIG_SharedParameter] = typeof(string),
                    [ElementInfo.FamilyFields.iShowOnOneLine] = typeof(int),
                    [ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter] = typeof(string)
                };
            }
        }

        /// <summary>
        /// Same pattern for instance-level fields. Most settings appear as a mode or override int
        /// paired with a value or shared-parameter name, and the one-line, riser, OCP and feeder-id
        /// graphics each store a family int plus family and type strings.
        /// </summary>
        private Dictionary<string, Type> dictInstanceKeyList
        {
            get
            {
                return new Dictionary<string, Type>
                {
                    ["bUpstreamDescription"] = typeof(bool),
                    ["sUpstreamDescription"] = typeof(string),
                    [InstanceFields.bInstanceCircuitDescription] = typeof(bool),
                    [InstanceFields.sCircuitDescription] = typeof(string),
                    [InstanceFields.iCircuitDescription_SharedParameter] = typeof(int),
                    [InstanceFields.sCircuitDescription_SharedParameter] = typeof(string),
                    [InstanceFields.device_iIG] = typeof(int),
                    [InstanceFields.device_sIG_SharedParameter] = typeof(string),
                    [InstanceFields.iShowOnOneLine] = typeof(int),
                    [InstanceFields.sShowOnOneLine_SharedParameter] = typeof(string),
                    [OneLineDiagram.OneLineFieldName.iOneLineFamily0] = typeof(int),
                    [OneLineDiagram.OneLineFieldName.sOneLineFamily0] = typeof(string),
                    [OneLineDiagram.OneLineFieldName.sOneLineType0] = typeof(string),
                    [OneLineDiagram.OneLineFieldName.iRiserFamily0] = typeof(int),
                    [OneLineDiagram.OneLineFieldName.sRiserFamily0] = typeof(string),
                    [OneLineDiagram.OneLineFieldName.sRiserType0] = typeof(string),
                    [OneLineDiagram.OCPFieldName.iFamily] = typeof(int),
                    [OneLineDiagram.OCPFieldName.sFamily] = typeof(string),
                    [OneLineDiagram.OCPFieldName.sType] = typeof(string),
                    [OneLineDiagram.FeederIdFieldName.iFamily] = typeof(int),
                    [OneLineDiagram.FeederIdFieldName.sFamily] = typeof(string),
                    [OneLineDiagram.FeederIdFieldName.sType] = typeof(string),
                    [InstanceFields.iFLAOverride] = typeof(int),
                    [InstanceFields.dFLA] = typeof(double),
                    [InstanceFields.iFLA_SharedParameter] = typeof(int),
                    [InstanceFields.sFLA_SharedParameter] = typeof(string),
                    [InstanceFields.iMCAOverride] = typeof(int),
                    [InstanceFields.dMCA] = typeof(double),
                    [InstanceFields.iMCA_SharedParameter] = typeof(int),
                    [InstanceFields.sMCA_SharedParameter] = typeof(string),
                    [InstanceFields.iMOCPOverride] = typeof(int),
                    [InstanceFields.dMOCP] = typeof(double),
                    [InstanceFields.iMOCP_SharedParameter] = typeof(int),
                    [InstanceFields.sMOCP_SharedParameter] = typeof(string),
                    [InstanceFields.iBreakerSizeOverride] = typeof(int),
                    [InstanceFields.sxBreakerSize] = typeof(string),
                    [InstanceFields.iBreakerSize_SharedParameter] = typeof(int),
                    [InstanceFields.sBreakerSize_SharedParameter] = typeof(string),
                    [InstanceFields.iWireSizeOverride] = typeof(int),
                    [InstanceFields.sxWireSize] = typeof(string),
                    [InstanceFields.iWireSize_SharedParameter] = typeof(int),
                    [InstanceFields.sWireSize_SharedParameter] = typeof(string)
                };
            }
        }

        /// <summary>
        /// Writes one edited field to every selected instance that can be edited, as a single
        /// undoable step. savefunc performs the write for one row, and value is either the new
        /// value or EditMultiUtil.Varies. Nothing happens while IgnoreSave_UpdatingField is set.
        /// </summary>
        private void SaveField(Action<PanelListItem, string> savefunc, string value)
        {
            if (this.IgnoreSave_UpdatingField)
            {
                return;
            }
            // Named from FamilyNameText, so a selection that mixes families gives "Instance Edit:"
            // followed by the Varies text.
            using (TransactionGroup transactionGroup = new TransactionGroup(this.Doc, "Instance Edit:" + this.FamilyNameText))
            {
                // If Revit refuses to start the group it throws InvalidOperationException, and the
                // edit is then dropped with no message.
                try
                {
                    transactionGroup.Start();
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    return;
                }
                try
                {
                    using (Transaction transaction = new Transaction(this.Doc, "Instance Edit:" + this.FamilyNameText))
                    {
                        transaction.Start();
                        foreach (PanelListItem panelListItem in this.SelectedDevices)
                        {
                            // Instances that cannot be edited are skipped without notice; with two
                            // devices where only one is editable, only that one is written.
                            if (panelListItem.fi.IsEditable())
                            {
                                // A concrete value is written, then the instance is timestamped
                                // and its fixture info is refreshed. After that, its electrical
                                // systems are walked so circuit data reflects the change.
                                if (value != EditMultiUtil.Varies)
                                {
                                    savefunc(panelListItem, value);
                                    panelListItem.fi.SetModifiedTimeStamp();
                                    DistributionEquipment.SetFixtureInfo(panelListItem.fi);
                                    MEPModel mepmodel = panelListItem.fi.MEPModel;
                                    if (mepmodel != null)
                                    {
                                        foreach (ElectricalSystem electricalSystem in mepmodel.GetElectricalSystems())
                                        {
                                            // Only systems of type Circuit that have a base
                                            // equipment are updated and timestamped; other system
                                            // types and circuits with no base equipment are left
                                            // unchanged.
                                            if (electricalSystem.CircuitType == CircuitType.Circuit && electricalSystem.BaseEquipment != null)
                                            {
                                                DistributionEquipment.UpdateCircuit(electricalSystem);
                                                electricalSystem.SetModifiedTimeStamp();
                                            }
                                        }
                                    }
                                }
                                // Varies means each device keeps its own value: whatever was
                                // recorded for this instance and savefunc is written back, or an
                                // empty string when nothing was recorded. No fixture or circuit
                                // refresh runs on this path.
                                if (value == EditMultiUtil.Varies)
                                {
                                    savefunc(panelListItem, this.InitPanelState_Value(panelListItem.fi, savefunc));
                                    panelListItem.fi.SetModifiedTimeStamp();
                                }
                            }
                        }
                        transaction.Commit();
                    }
                    // Assimilate merges the group into one undo entry.
                    transactionGroup.Assimilate();
                }
                catch (Exception ex)
                {
                    // Any failure in the writes rolls back the whole group, so no device keeps
                    // part of this edit, and the message tells the user that earlier edits in the
                    // command stay in place.
                    transactionGroup.RollbackIfStarted();
                    DMUtil.MessageBox("Could not save the change.\n\nReason:\n\n" + ex.Message + "\n\nOther changes made in this command were not affected.");
                }
            }
        }

        /// <summary>
        /// Records the initial value for one instance and save delegate, creating the inner
        /// dictionary the first time that instance is seen; a second call for the same pair
        /// replaces the earlier value.
        /// </summary>
        private void InitPanelState_Add(FamilyInstance fi, Action<PanelListItem, string> savefunc, string value)
        {
            if (!this.InitState_dict.ContainsKey(fi.Id))
            {
                this.InitState_dict[fi.Id] = new Dictionary<Action<PanelListItem, string>, string>();
            }
            this.InitState_dict[fi.Id][savefunc] = value;
        }

        /// <summary>
        /// Returns the value stored by InitPanelState_Add, or an empty string when the instance or
        /// the delegate has no entry.
        /// </summary>
        private string InitPanelState_Value(FamilyInstance fi, Action<PanelListItem, string> savefunc)
        {
            if (this.InitState_dict.ContainsKey(fi.Id) && this.InitState_dict[fi.Id].ContainsKey(savefunc))
            {
                return this.InitState_dict[fi.Id][savefunc];
            }
            return "";
        }

        /// <summary>
        /// True only while SelectionChanged raises its blanket property change.
        /// </summary>
        private bool IgnoreSave_RefreshingFamilyInstanceList { get; set; }

        /// <summary>
        /// Computed in SelectionChanged: whether all, or any, of the selected devices are shown on
        /// the one-line diagram.
        /// </summary>
        private bool AllOnOneLineDiagram { get; set; }

        private bool AnyOnOneLineDiagram { get; set; }

        /// <summary>
        /// True for a single device, or when all selected devices use the first one's family type.
        /// With nothing selected, All over an empty list is true without calling the lambda, so the
        /// null first instance is never dereferenced.
        /// </summary>
        private bool SharedParameterButtonIsEnabled
        {
            get
            {
                return this.SelectedDevices.Count == 1 || this.SelectedDevices.All((PanelListItem x) => x.fi.Symbol.Id == this.FirstSelectedFamilyInstance.Symbol.Id);
            }
        }

        /// <summary>
        /// Computed in SelectionChanged from each row's family device-type code compared with the
        /// equipment option.
        /// </summary>
        private bool AllDevicesAreEquipment { get; set; }

        private bool AnyDevicesAreEquipment { get; set; }

        /// <summary>
        /// Clears the flag that makes SaveField return early.
        /// </summary>
        internal void Mcp_ClearUpdatingFieldFlag() => this.IgnoreSave_UpdatingField = false;

        /// <summary>
        /// Switches one field to shared-parameter mode with the given parameter name and saves it
        /// to the selected devices. The flag is cleared first so SaveField is not skipped. The
        /// field's selected item is then set to the use-parameter option, its shared-parameter
        /// object is rebuilt from the first selected instance and the name is saved through that
        /// field's save delegate. An unknown key throws ArgumentException; the keys match those of
        /// Mcp_GetSharedParamName and Mcp_IsSharedParamMode.
        /// </summary>
        internal void Mcp_SetSharedParamName(string fieldKey, string name)
        {
            this.Mcp_ClearUpdatingFieldFlag();
            var fi = this.FirstSelectedFamilyInstance;
            switch (fieldKey)
            {
                case "circuitDescription":
                    this.CircuitDescriptionSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.circuitDescriptionSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.CircuitDescriptionSharedParameterSave, name);
                    return;
                case "isolatedGround":
                    this.IsolatedGroundSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.isolatedGroundSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.IsolatedGroundSharedParameterSave, name);
                    return;
                case "showOnOneLine":
                    this.ShowOnOneLineSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.showOnOneLineSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.ShowOnOneLineSharedParameterSave, name);
                    return;
                case "fla":
                    this.FLASelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.flaSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.FLASharedParameterSave, name);
                    return;
                case "mca":
                    this.MCASelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.mcaSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.MCASharedParameterSave, name);
                    return;
                case "mocp":
                    this.MOCPSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.mocpSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.MOCPSharedParameterSave, name);
                    return;
                case "ocpTrip":
                    this.OCPTripSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.ocpTripSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.OCPTripSharedParameterSave, name);
                    return;
                case "conductor":
                    this.ConductorSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.conductorSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.ConductorSharedParameterSave, name);
                    return;
                default:
                    throw new ArgumentException("Unknown shared-parameter field '" + fieldKey + "'.");
            }
        }

        /// <summary>
        /// Reads the stored shared-parameter name from the first selected device only. It returns
        /// an empty string when nothing is selected or the key is unknown. ocpTrip reads the
        /// breaker-size field and conductor reads the wire-size field.
        /// </summary>
        internal string Mcp_GetSharedParamName(string fieldKey)
        {
            var info = this.FirstSelectedPanelListItem?.InfoFamilyInstanceClassObject;
            if (info == null) return "";
            switch (fieldKey)
            {
                case "circuitDescription": return info.GetString(InstanceFields.sCircuitDescription_SharedParameter);
                case "isolatedGround": return info.GetString(InstanceFields.device_sIG_SharedParameter);
                case "showOnOneLine": return info.GetString(InstanceFields.sShowOnOneLine_SharedParameter);
                case "fla": return info.GetString(InstanceFields.sFLA_SharedParameter);
                case "mca": return info.GetString(InstanceFields.sMCA_SharedParameter);
                case "mocp": return info.GetString(InstanceFields.sMOCP_SharedParameter);
                case "ocpTrip": return info.GetString(InstanceFields.sBreakerSize_SharedParameter);
                case "conductor": return info.GetString(InstanceFields.sWireSize_SharedParameter);
            }
            return "";
        }

        /// <summary>
        /// True when the first selected device's mode field holds the shared-parameter option.
        /// Isolated ground and show-on-one-line each compare against their own constant, and the
        /// other keys use the common use-parameter value. It returns false with no selection or an
        /// unknown key.
        /// </summary>
        internal bool Mcp_IsSharedParamMode(string fieldKey)
        {
            var info = this.FirstSelectedPanelListItem?.InfoFamilyInstanceClassObject;
            if (info == null) return false;
            switch (fieldKey)
            {
                case "circuitDescription": return info.GetInt(InstanceFields.iCircuitDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter;
                case "isolatedGround": return info.GetInt(InstanceFields.device_iIG) == FamilyOptions.iIG_SharedParameter;
                case "showOnOneLine": return info.GetInt(InstanceFields.iShowOnOneLine) == FamilyOptions.iShowOnOneLine_SharedParameter;
                case "fla": return info.GetInt(InstanceFields.iFLA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter;
                case "mca": return info.GetInt(InstanceFields.iMCA_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter;
                case "mocp": return info.GetInt(InstanceFields.iMOCP_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter;
                case "ocpTrip": return info.GetInt(InstanceFields.iBreakerSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter;
                case "conductor": return info.GetInt(InstanceFields.iWireSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds all state derived from the ticked rows. The order matters: the selected list
        /// must exist before InitState_Load reads it. InitState_dict is also replaced before
        /// loading, so a value recorded for an earlier selection cannot be written back on Varies.
        /// </summary>
        public void SelectionChanged()
        {
            if (!this.isAfterWPFLoaded) return;
            this.SetSelectedDevices();
            this.InitState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
            this.InitState_Load();
            // Each field's shared-parameter object is reset to an empty one, dropping any
            // parameter chosen under the previous selection.
            this.circuitDescriptionSharedParameterClassObject = new DMSharedParameterClass();
            this.flaSharedParameterClassObject = new DMSharedParameterClass();
            this.mcaSharedParameterClassObject = new DMSharedParameterClass();
            this.mocpSharedParameterClassObject = new DMSharedParameterClass();
            this.ocpTripSharedParameterClassObject = new DMSharedParameterClass();
            this.conductorSharedParameterClassObject = new DMSharedParameterClass();
            this.isolatedGroundSharedParameterClassObject = new DMSharedParameterClass();
            this.showOnOneLineSharedParameterClassObject = new DMSharedParameterClass();
            // The one-line and equipment flags are evaluated over the new selection; for an empty
            // selection All gives true and Any gives false.
            this.AllOnOneLineDiagram = this.SelectedDevices.All((PanelListItem x) => OneLineDiagram.IsDeviceOnOneLine(x.InfoFamilyInstanceClassObject.Info));
            this.AnyOnOneLineDiagram = this.SelectedDevices.Any((PanelListItem x) => OneLineDiagram.IsDeviceOnOneLine(x.InfoFamilyInstanceClassObject.Info));
            this.AllDevicesAreEquipment = this.SelectedDevices.All((PanelListItem x) => x.InfoFamilyClassObject.GetInt("iDeviceType") == FamilyOptions.iDevice_equipment);
            this.AnyDevicesAreEquipment = this.SelectedDevices.Any((PanelListItem x) => x.InfoFamilyClassObject.GetInt("iDeviceType") == FamilyOptions.iDevice_equipment);
            // Nulling the cached item sources makes their getters rebuild them for the new
            // selection when the bindings re-read.
            this.oneLineGroupItemSource = null;
            this.oneLineGraphicsItemSource = null;
            this.oneLineTypeItemSource = null;
            this.riserGroupItemSource = null;
            this.riserGraphicsItemSource = null;
            this.riserTypeItemSource = null;
            this.ocpGraphicsItemSource = null;
            this.ocpTypeItemSource = null;
            this.feederIdGraphicsItemSource = null;
            this.feederIdTypeItemSource = null;
            this.familyTypeItemSource = null;
            // An empty property name tells WPF bindings that every property changed. The flag is
            // raised only around this call, so any code that checks it sees true only during this
            // refresh.
            this.IgnoreSave_RefreshingFamilyInstanceList = true;
            this.RaisePropertyChanged(string.Empty);
            this.IgnoreSave_RefreshingFamilyInstanceList = false;
        }

        /// <summary>
        /// False when nothing is selected.
        /// </summary>
        public bool WholeInfoVisible
        {
            get
            {
                return this.SelectedDevices.Count > 0;
            }
        }

        /// <summary>
        /// False when any selected instance cannot be edited; an empty selection gives true.
        /// </summary>
        public bool AllFieldsIsEnabled
        {
            get
            {
                return this.SelectedDevices.All((PanelListItem x) => x.fi.IsEditable());
            }
        }

        /// <summary>
        /// Calls ForceRevitError on each selected instance that is not editable; when all are
        /// editable, nothing happens.
        /// </summary>
        public void ShowWorkshareWarning()
        {
            if (this.SelectedDevices.Any((PanelListItem x) => !x.fi.IsEditable()))
            {
                foreach (PanelListItem panelListItem in this.SelectedDevices)
                {
                    if (!panelListItem.fi.IsEditable())
                    {
                        panelListItem.fi.ForceRevitError();
                    }
                }
            }
        }

        private ObservableCollection<PanelListItem> familyInstanceListItemSource { get; set; }

        public ObservableCollection<PanelListItem> FamilyInstanceListItemSource
        {
            get
            {
                return this.familyInstanceListItemSource;
            }
        }

        /// <summary>
        /// True if any selected device's family type code is panel, transformer or other
        /// distribution equipment, or if DistributionEquipment.IsPanel reports the instance as a
        /// panel.
        /// </summary>
        public bool SelectedDevicesIncludesDistributionEquipment
        {
            get
            {
                return this.SelectedDevices.Any((PanelListItem x) => x.InfoFamilyClassObject.Info.GetInt("iDeviceType") == FamilyOptions.iDevice_panel || x.InfoFamilyClassObject.Info.GetInt("iDeviceType") == FamilyOptions.iDevice_xfmr || x.InfoFamilyClassObject.Info.GetInt("iDeviceType") == FamilyOptions.iDevice_otherDistributionEquipment || DistributionEquipment.IsPanel(x.fi));
            }
        }

        /// <summary>
        /// Branch-circuit fields show only when no distribution equipment is selected, which also
        /// holds when nothing is selected.
        /// </summary>
        public bool BranchCircuitIsVisible
        {
            get
            {
                return !this.SelectedDevicesIncludesDistributionEquipment;
            }
        }

        /// <summary>
        /// Label of the first device's type code, or Varies if any selected device maps to a
        /// different label; empty when nothing is selected.
        /// </summary>
        public string DeviceTypeText
        {
            get
            {
                if (this.FirstSelectedPanelListItem == null)
                {
                    return "";
                }
                string text = FamilyOptions.GetDeviceType(this.FirstSelectedPanelListItem.InfoFamilyClassObject.GetInt("iDeviceType"));
                if (!this.SelectedDevices.All((PanelListItem x) => FamilyOptions.GetDeviceType(x.InfoFamilyClassObject.GetInt("iDeviceType")) == text))
                {
                    text = EditMultiUtil.Varies;
                }
                return text;
            }
        }

        /// <summary>
        /// Family name shared by all selected instances, Varies when the families differ, or empty
        /// when nothing is selected; SaveField also uses it to name its transactions.
        /// </summary>
        public string FamilyNameText
        {
            get
            {
                if (this.FirstSelectedFamilyInstance == null)
                {
                    return "";
                }
                string text = this.FirstSelectedFamilyInstance.Symbol.FamilyName;
                if (!this.SelectedDevices.All((PanelListItem x) => x.fi.Symbol.FamilyName == text))
                {
                    text = EditMultiUtil.Varies;
                }
                return text;
            }
        }

        /// <summary>
        /// Built on first read and cached; SelectionChanged nulls the cache so the next read
        /// rebuilds it.
        /// </summary>
        public List<string> FamilyTypeItemSource
        {
            get
            {
                if (this.familyTypeItemSource == null)
                {
                    this.familyTypeItemSource = this.GetFamilyTypeItemSource();
                }
                return this.familyTypeItemSource;
            }
        }

        /// <summary>
        /// Returns null when nothing is selected. If the selected instances come from different
        /// families, the type box is disabled and offers only Varies. Otherwise the box is enabled
        /// and lists every type name of the first instance's family, sorted. The selected item
        /// becomes the type name all instances share, or Varies when their types differ, in which
        /// case Varies is also added to the list.
        /// </summary>
        private List<string> GetFamilyTypeItemSource()
        {
            if (!this.SelectedDevices.Any<PanelListItem>())
            {
                return null;
            }
            if (!this.SelectedDevices.All((PanelListItem x) => x.fi.Symbol.Family.Id == this.FirstSelectedFamilyInstance.Symbol.Family.Id))
            {
                this.familyTypeSelectedItem = EditMultiUtil.Varies;
                // Also writes the cache directly; the FamilyTypeItemSource getter then overwrites
                // it with the returned list, which has the same content.
                this.familyTypeItemSource = new List<string> { EditMultiUtil.Varies };
                this.RaisePropertyChanged("FamilyTypeSelectedItem");
                this.FamilyTypeIsEnabled = false;
                return new List<string> { EditMultiUtil.Varies };
            }
            this.FamilyTypeIsEnabled = true;
            List<ElementId> list = this.FirstSelectedFamilyInstance.Symbol.Family.GetFamilySymbolIds().ToList<ElementId>();
            List<string> list2 = new List<string>();
            foreach (ElementId id in list)
            {
                FamilySymbol familySymbol = this.model.Doc.GetElement(id) as FamilySymbol;
                list2.Add(familySymbol.Name);
            }
            string text = this.FirstSelectedFamilyInstance.Symbol.Name;
            if (!this.SelectedDevices.All((PanelListItem x) => x.fi.Symbol.Name == text))
            {
                text = EditMultiUtil.Varies;
                // Varies is inserted at the front, but the sort below then places it among the
                // names by the comparer's order.
                list2.Insert(0, text);
            }
            // Raising the change after assigning the field lets the bound box pick up the
            // selection computed here.
            this.familyTypeSelectedItem = text;
            this.RaisePropertyChanged("FamilyTypeSelectedItem");
            using (DMUtil.NaturalComparer naturalComparer = new DMUtil.NaturalComparer())
            {
                list2.Sort(naturalComparer);
            }
            return list2;
        }

        private bool _familyTypeIsEnabled { get; set; }

        /// <summary>
        /// The setter raises a change so the bound control re-reads its enabled state.
        /// </summary>
        public bool FamilyTypeIsEnabled
        {
            get
            {
                return this._familyTypeIsEnabled;
            }
            set
            {
                this._familyTypeIsEnabled = value;
                this.RaisePropertyChanged("FamilyTypeIsEnabled");
            }
        }

        /// <summary>
        /// Reads the value computed by GetFamilyTypeItemSource; assignments go through
        /// SetFamilyTypeSelectedItem.
        /// </summary>
        public string FamilyTypeSelectedItem
        {
            get => this.familyTypeSelectedItem;
            set => this.SetFamilyTypeSelectedItem(value);
        }
    }
}
