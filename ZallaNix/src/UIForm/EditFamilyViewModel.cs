/*
 * Backs a family-editing dialog inside the Revit family editor. The constructor wraps each valid
 * family type in a PanelListItem, sorts them, preselects the first and wires button commands.
 * SetSelectedFamilyType copies the checked items into SelectedFamilyTypes, and InitState_Load,
 * SaveField and the Mcp_ methods all work on that list, so it must be refreshed after the
 * selection changes. SaveField writes one value to every selected type in a single undo step. When
 * the value is EditMultiUtil.Varies, it writes back each type's own original from InitState_dict
 * instead. The Mcp_ methods bind a field to a named shared or family parameter by string key, or
 * read that binding back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using NaturalComparer = ZallaNix.DMUtil.NaturalComparer;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Windows.Documents;
using Autodesk.Revit.Exceptions;
using System.Windows.Input;



namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        /// <summary>
        /// Display labels for the device kinds. The text before the colon groups them into branch
        /// circuit devices and distribution equipment.
        /// </summary>
        private const String sDevice_otherBranchCircuit = "Branch circuit device: Other";
        private const String sDevice_equipment = "Branch circuit device: Equipment connection";
        private const String sDevice_otherDistributionEquipment = "Distribution equipment: Other";
        private const String sDevice_panel = "Distribution equipment: Panel";
        private const String sDevice_xfmr = "Distribution equipment: Transformer";

        /// <summary>
        /// Each of these strings holds the text of the entry currently chosen in one selector of
        /// the dialog.
        /// </summary>
        private string deviceTypeSelectedItem;
        private string isolatedGroundSelectedItem;
        private string showOnSingleLineSelectedItem;
        
        //OCP: Familywide holder: meant to hold all OCp possibilities before filtering.
        private const string sCustomFeederGroup = "Custom Graphic";
        /// <summary>
        /// Both sets start as null and are not filled anywhere in this part of the class.
        /// </summary>
        private FeederGroupSet _ocpGroupSet = null;
        private FeederGroupSet _feederIdGroupSet = null;
        private string ocpGroupSelectedItem;
        private string ocpGraphicSelectedItem;
        private string ocpTypeSelectedItem;
        private string feederIdGroupSelectedItem;
        private string feederIdGraphicSelectedItem;
        private string feederIdTypeSelectedItem;
        private string oneLineGraphic0SelectedItem;
        private string oneLineType0SelectedItem;
        private string oneLineGraphic1SelectedItem;
        private string oneLineType1SelectedItem;
        private string oneLineGraphic2SelectedItem;
        private string oneLineType2SelectedItem;
        private string riserGraphic0SelectedItem;
        private string riserType0SelectedItem;
        private string riserGraphic1SelectedItem;
        private string riserType1SelectedItem;
        private string riserGraphic2SelectedItem;
        private string riserType2SelectedItem;
        private string igConductorSelectedItem;
        private string downstreamOcpGroupSelectedItem;
        private string downstreamOcpGraphicSelectedItem;
        private string downstreamOcpTypeSelectedItem;
        private ICommand _renameTypeCommand;
        /// <summary>
        /// Nullable, so it can also hold no result at all, not just true or false.
        /// </summary>
        private bool? _dialogResult;
        private ICommand _cmdOK;
        private ICommand _cmdCancel;
        /// <summary>
        /// Backing store for infoFamily. Null means the next read of infoFamily will fetch the
        /// family info again.
        /// </summary>
        DMElementInfo cached_infoFamily { get; set; } = null;
        public bool isAfterWPFLoaded { get; set; } = false;

        /// <summary>
        /// sCustomGraphicGroup holds the same text as the constant sCustomFeederGroup, "Custom
        /// Graphic".
        /// </summary>
        String sUseUpstreamOCP = "Use upstream distribution equipment graphic";
        String sCustomGraphicGroup = "Custom Graphic";
        /// <summary>
        /// Builds the type list once, from the family document that model.doc refers to. Selection
        /// and saved values are handled later by SetSelectedFamilyType, InitState_Load and
        /// SaveField.
        /// </summary>
        public EditFamilyViewModel(EditFamilyModel model)
        {
            this.model = model;

            List<PanelListItem> collection = new List<PanelListItem>();

            DMElementInfo tempInfoFamily = null;
            
            // ElementInfo.GetFamilyInfo runs inside a started and committed transaction, so any
            // document change it makes during the read is allowed and recorded as one named step.
            using (Transaction t = new Transaction(model.doc, "Update Family Info"))
            {
                t.Start();
                // The result only goes into this local. cached_infoFamily stays null, so the first
                // read of infoFamily calls GetFamilyInfo again.
                tempInfoFamily = tempInfoFamily = ElementInfo.GetFamilyInfo(model.doc.OwnerFamily);
                t.Commit();
            }

            Family family = model.doc.OwnerFamily;
            
            //19.03.01: filtering happens here
            foreach (FamilyType type in model.doc.FamilyManager.Types)
            {
                // Each FamilyType is wrapped together with its owning family. PanelListItem
                // decides through IsValidType whether the type belongs in the list.
                PanelListItem pli = new PanelListItem(type, family);
                if(!pli.IsValidType)
                {
                    //means its not a type related with branch circuit or panel
                    continue;
                }
                collection.Add(pli);
            }
            // NaturalComparer is disposable, so the using block releases it as soon as the sort
            // finishes.
            using (NaturalComparer nc = new NaturalComparer())
            {
                collection.Sort(nc);
            }
            // Preselecting the first sorted type means the dialog opens with one type checked. An
            // empty list leaves nothing selected, and SelectedFamilyTypes then stays empty.
            if(collection.Count > 0)
            {
                collection[0].IsSelected = true;
            }

            // The sorted list is wrapped in an ObservableCollection so WPF bindings see changes to
            // its contents.
            familyTypeListItemSource = new ObservableCollection<PanelListItem>(collection);

            // Each RelayCommand wraps one handler method of this class. Most of them open a
            // shared-parameter choice for a single field; CopySettings is the exception.
            CircuitDescriptionSharedParameter_Click = new RelayCommand(CircuitDescriptionSharedParameter);
            IsolatedGroundSharedParameter_Click = new RelayCommand(IsolatedGroundSharedParameter);
            IgConductorSharedParameter_Click = new RelayCommand(IgConductorSharedParameter);
            ShowOnSingleLineSharedParameter_Click = new RelayCommand(ShowOnSingleLineSharedParameter);
            FlaSharedParameter_Click = new RelayCommand(FlaSharedParameter);
            McaSharedParameter_Click = new RelayCommand(McaSharedParameter);
            MocpSharedParameter_Click = new RelayCommand(MocpSharedParameter);
            OcpTripSharedParameter_Click = new RelayCommand(OcpTripSharedParameter);
            ConductorSharedParameter_Click = new RelayCommand(ConductorSharedParameter);
            UpstreamDescriptionSharedParameter_Click = new RelayCommand(UpstreamDescriptionSharedParameter);
            BusAmpsSharedParameter_Click = new RelayCommand(BusAmpsSharedParameter);
            UpstreamPrefixSharedParameter_Click = new RelayCommand(UpstreamPrefixSharedParameter);
            UpstreamSuffixSharedParameter_Click = new RelayCommand(UpstreamSuffixSharedParameter);
            DisconnectTypeSharedParameter_Click = new RelayCommand(DisconnectTypeSharedParameter);
            DisconnectTripSharedParameter_Click = new RelayCommand(DisconnectTripSharedParameter);
            DisconnectFrameSharedParameter_Click = new RelayCommand(DisconnectFrameSharedParameter);
            KvaSharedParameter_Click = new RelayCommand(KvaSharedParameter);
            KfactorSharedParameter_Click = new RelayCommand(KfactorSharedParameter);
            ImpedanceSharedParameter_Click = new RelayCommand(ImpedanceSharedParameter);
            XrSharedParameter_Click = new RelayCommand(XrSharedParameter);
            CopySettings_Click = new RelayCommand(CopySettings);

            // Runs last, after familyTypeListItemSource exists, so it can rely on the type list.
            UpdateSingleLineDiagramList();
        }
        /// <summary>
        /// Lazily loaded family info shared by every read in this class. The setter ignores the
        /// assigned value and only clears the cache. For example, writing infoFamily = anything
        /// makes the next get call GetFamilyInfo again.
        /// </summary>
        private DMElementInfo infoFamily
        {
            get
            {
                if (cached_infoFamily == null)
                {
                    cached_infoFamily = ElementInfo.GetFamilyInfo(model.doc.OwnerFamily);
                }
                return cached_infoFamily;
            }
            set
            {
                cached_infoFamily = null;
            }
        }

       
        /// <summary>
        /// Rebuilds the selection from scratch, keeping only items whose IsSelected is true. It
        /// walks FamilyTypeListItemSource in order, so the selection follows the sorted list order.
        /// Call it before InitState_Load or SaveField, because both only iterate
        /// SelectedFamilyTypes.
        /// </summary>
        public void SetSelectedFamilyType()
        {
            selectedFamilyTypes = new List<PanelListItem>();
            foreach (PanelListItem type in FamilyTypeListItemSource)
            {
                if (type.IsSelected)
                {
                    selectedFamilyTypes.Add(type);
                }
            }

        }

        /// <summary>
        /// Null until SetSelectedFamilyType runs or SelectedFamilyTypes is first read.
        /// </summary>
        private List<PanelListItem> selectedFamilyTypes { get; set; }

        /// <summary>
        /// Never returns null: on first read it creates and keeps an empty list, so callers can
        /// iterate it without checks.
        /// </summary>
        public List<PanelListItem> SelectedFamilyTypes
        {
            get
            {
                if (selectedFamilyTypes == null)
                {
                    selectedFamilyTypes = new List<PanelListItem>();
                }
                return selectedFamilyTypes;
            }
        }

        private EditFamilyModel model { get; set; }

        /// <summary>
        /// With several types checked, this is the one earliest in the sorted list. It is null when
        /// nothing is selected.
        /// </summary>
        private PanelListItem FirstSelectedPanelListItem => SelectedFamilyTypes.Count > 0 ? SelectedFamilyTypes.First() : null;

        /// <summary>
        /// While true, SaveField returns at once and writes nothing. Mcp_ClearUpdatingFieldFlag
        /// sets it back to false.
        /// </summary>
        private bool IgnoreSave_UpdatingField { get; set; }
        /// <summary>
        /// Maps each family type to its original values, keyed by the save delegate of each field.
        /// Delegates compare equal when their target and method match. A new delegate made from the
        /// same method group on this instance therefore finds the entry stored earlier.
        /// </summary>
        private IDictionary<FamilyType, IDictionary<Action<PanelListItem, string>, string>> InitState_dict { get; set; }
        
        /// <summary>
        /// For each selected type, loads that type's stored family info and then runs every field's
        /// InitValue method in a fixed order. The calls go device fields first, then one-line
        /// diagram fields, then settings specific to distribution equipment. Types are handled one
        /// after another in selection order.
        /// </summary>
        private void InitState_Load()
        {
            foreach (PanelListItem item in SelectedFamilyTypes)
            {
                // The key list is prefixed with this type's index before loading. With
                // ixFamilyType 3, a key K is looked up as "3::K", so each type reads only its own
                // entries.
                item.GetInfoFamily(UpdateTypeKeyListForixFamilyType(dictFamilyTypeKeyList, item));
                
                /****************** Device ******************/
                DeviceTypeInitValue(item);
                CircuitDescriptionInitValue(item);
                CircuitDescriptionTextInitValue(item);
                IsoLatedGroundInitValue(item);
                ShowOnSingleLineInitValue(item);
                
                /****************** One-Lione Diagram ******************/
                OcpGraphicInitValue(item);
                // Each field has its own InitValue method, so a new field needs both a key in
                // dictFamilyTypeKeyList and a call added here.
                OcpTypeInitValue(item);
                FeederIdGraphicInitValue(item);
                FeederIdTypeInitValue(item);

                FlaInitValue(item);
                FlaTextInitValue(item);
                McaInitValue(item);
                McaTextInitValue(item);
                MocpInitValue(item);
                MocpTextInitValue(item);
                OcpTripInitValue(item);
                OcpTripTextInitValue(item);
                ConductorInitValue(item);
                ConductorTextInitValue(item);
                MotorMultiplierInitValue(item);
                MotorMultiplierTextInitValue(item);
                MotorXRInitValue(item);
                MotorXRTextInitValue(item);

                // These upstream labels come right after the motor values and before the neutral
                // and ground conductor fields.
                UpstreamDescriptionInitValue(item);
                UpstreamDescriptionTextInitValue(item);
                UpstreamPrefixInitValue(item);
                UpstreamPrefixTextInitValue(item);
                UpstreamSuffixInitValue(item);
                UpstreamSuffixTextInitValue(item);

                NeutralInitValue(item);
                NeutralTextInitValue(item);
                GroundInitValue(item);
                GroundTextInitValue(item);
                IgConductorInitValue(item);

                // Three one-line and three riser graphic/type pairs, indexed 0 to 2. The
                // downstream OCP pair follows them.
                OneLineGraphic0InitValue(item);
                OneLineType0InitValue(item);
                OneLineGraphic1InitValue(item);
                OneLineType1InitValue(item);
                OneLineGraphic2InitValue(item);
                OneLineType2InitValue(item);
                RiserGraphic0InitValue(item);
                RiserType0InitValue(item);
                RiserGraphic1InitValue(item);
                RiserType1InitValue(item);
                RiserGraphic2InitValue(item);
                RiserType2InitValue(item);
                DownstreamOcpGraphicInitValue(item);
                DownstreamOcpTypeInitValue(item);

                /****************** Distribution Equipment Specific ******************/
                BusAmpsInitValue(item);
                BusAmpsTextInitValue(item);

                // The disconnect type has a single InitValue call, while trip and frame each also
                // have a Text call.
                DisconnectTypeInitValue(item);
                DisconnectTripInitValue(item);
                DisconnectTripTextInitValue(item);
                DisconnectFrameInitValue(item);
                DisconnectFrameTextInitValue(item);

                // Transformer values (kVA, K-factor, impedance, X/R) close the list for each type.
                KvaInitValue(item);
                KvaTextInitValue(item);
                KfactorInitValue(item);
                KfactorTextInitValue(item);
                ImpedanceInitValue(item);
                ImpedanceTextInitValue(item);
                XrInitValue(item);
                XrTextInitValue(item);

            }
        }
        /// <summary>
        /// Returns a new dictionary and leaves the input unchanged. Each key gets the type index
        /// and "::" in front, with its value type kept. For example, index 0 and key "dFLA" give
        /// "0::dFLA" mapped to typeof(double). All keys get the same prefix, so keys that differ in
        /// the input still differ in the output.
        /// </summary>
        private Dictionary<String, Type> UpdateTypeKeyListForixFamilyType(Dictionary<String, Type> dict, PanelListItem pli)
        {
            Dictionary<String, Type> newDict = new Dictionary<String, Type>();

            foreach (KeyValuePair<String, Type> kvp in dict)
            {
                newDict[pli.ixFamilyType.ToString() + "::" + kvp.Key] = kvp.Value;
            }

            return newDict;
        }
        /// <summary>
        /// Builds a fresh dictionary on every read. The key constants come from
        /// ElementInfo.FamilyFields, OneLineDiagram and DistributionEquipmentField, and each maps
        /// to the CLR type it is stored as. Entries are set with the indexer, so a key listed twice
        /// keeps its last type instead of throwing.
        /// </summary>
        private Dictionary<String, Type> dictFamilyTypeKeyList
        {
            get
            {
                Dictionary<String, Type> dict_keyList = new Dictionary<String, Type>();
                // combine ALL dicts in the list. 

                //------------------------------------- Device ------------------------------
                dict_keyList[ElementInfo.FamilyFields.iCircuitDescription_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sCircuitDescription_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.sCircuitDescription] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.device_iIG] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.device_sIG_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iShowOnOneLine] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter] = typeof(string);

                //------------------------------------- One Line Diagram --------------------
                dict_keyList[OneLineDiagram.OneLineFieldName.iOneLineFamily0] = typeof(int);
                dict_keyList[OneLineDiagram.OneLineFieldName.sOneLineFamily0] = typeof(string);
                dict_keyList[OneLineDiagram.OneLineFieldName.sOneLineType0] = typeof(string);
                dict_keyList[OneLineDiagram.OneLineFieldName.iOneLineFamily2] = typeof(int);
                dict_keyList[OneLineDiagram.OneLineFieldName.sOneLineFamily2] = typeof(string);
                dict_keyList[OneLineDiagram.OneLineFieldName.sOneLineType2] = typeof(string);

                dict_keyList[OneLineDiagram.OCPFieldName.iFamily] = typeof(int);
                dict_keyList[OneLineDiagram.OCPFieldName.sFamily] = typeof(string);
                dict_keyList[OneLineDiagram.OCPFieldName.sType] = typeof(string);
                dict_keyList[OneLineDiagram.DownstreamOCPFieldName.iFamily] = typeof(int);
                dict_keyList[OneLineDiagram.DownstreamOCPFieldName.sFamily] = typeof(string);
                dict_keyList[OneLineDiagram.DownstreamOCPFieldName.sType] = typeof(string);
                dict_keyList[OneLineDiagram.FeederIdFieldName.iFamily] = typeof(int);
                dict_keyList[OneLineDiagram.FeederIdFieldName.sFamily] = typeof(string);
                dict_keyList[OneLineDiagram.FeederIdFieldName.sType] = typeof(string);

                dict_keyList[ElementInfo.FamilyFields.dFLA] = typeof(double);
                dict_keyList[ElementInfo.FamilyFields.iFLA_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sFLA_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.dMCA] = typeof(double);
                dict_keyList[ElementInfo.FamilyFields.iMCA_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sMCA_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.dMOCP] = typeof(double);
                dict_keyList[ElementInfo.FamilyFields.iMOCP_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sMOCP_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iEqu_breakerSize] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.iEqu_breakerSize_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sEqu_breakerSize_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.sxEqu_customBreakerSize] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iEqu_wireSize] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.iEqu_wireSize_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sEqu_wireSize_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.sxEqu_customWireSize] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iEqu_motorMultiplier] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.dEqu_customMotorMultiplier] = typeof(double);
                dict_keyList[ElementInfo.FamilyFields.iEqu_motorXR] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.dEqu_customMotorXR] = typeof(double);
                dict_keyList[ElementInfo.FamilyFields.iDE_upstreamDescription] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sDE_upstreamDescription] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iDE_upstreamDescription_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sDE_upstreamDescription_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.sDE_upstreamPrefix] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iDE_upstreamPrefix_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sDE_upstreamPrefix_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.sDE_upstreamSuffix] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iDE_upstreamSuffix_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sDE_upstreamSuffix_SharedParameter] = typeof(string);
                dict_keyList[DistributionEquipmentField.iNeutral] = typeof(int);
                dict_keyList[DistributionEquipmentField.sNeutralSize] = typeof(string);
                dict_keyList[DistributionEquipmentField.iGround] = typeof(int);
                dict_keyList[DistributionEquipmentField.sGroundSize] = typeof(string);
                dict_keyList[DistributionEquipmentField.iIG] = typeof(int);

                //------------------------- Distribution Equipment Specific --------------------------------
                dict_keyList[ElementInfo.FamilyFields.iPanel_BusAmps] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.iPanel_BusAmpsSettings] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.iPanel_BusAmps_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sPanel_BusAmps_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iPanel_DisconnectType] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iPanel_DisconnectTripSetting] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iPanel_DisconnectFrameSetting] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.iPanel_DisconnectFrameAmpacity] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.dXFMR_kVAValue] = typeof(double);
                dict_keyList[ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sXFMR_kVAValue_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iXFMR_kFactor] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sXFMR_kFactor] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sXFMR_kFactor_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iXFMR_impedance] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.dXFMR_customImpedance] = typeof(double);
                dict_keyList[ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sXFMR_impedance_SharedParameter] = typeof(string);
                dict_keyList[ElementInfo.FamilyFields.iXFMR_xr] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.dXFMR_customXR] = typeof(double);
                dict_keyList[ElementInfo.FamilyFields.iXFMR_xr_SharedParameter] = typeof(int);
                dict_keyList[ElementInfo.FamilyFields.sXFMR_xr_SharedParameter] = typeof(string);
                // Callers get their own copy, so changing the returned dictionary does not affect
                // later reads.
                return dict_keyList;
            }
        }

        /// <summary>
        /// Writes one field's value to every selected type through savefunc. It does nothing while
        /// IgnoreSave_UpdatingField is set. All writes go into one transaction, which sits inside a
        /// group that is then assimilated, so Revit shows the whole multi-type edit as a single
        /// undo entry.
        /// </summary>
        private void SaveField(Action<PanelListItem, string> savefunc, string value)
        {
            if (IgnoreSave_UpdatingField) return;


            using (TransactionGroup tg = new TransactionGroup(model.doc, "Family Edit:" + model.doc.PathName))
            {
                try
                {
                    // If Revit refuses to start the group, for example because the document can't
                    // accept one right now, the edit is dropped without writing anything and
                    // without an error.
                    tg.Start();
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    return;
                }
                using (Transaction t = new Transaction(model.doc, "Family Edit:" + model.doc.PathName))
                {
                    t.Start();
                    // Types are written in selection order, and each savefunc call must be valid
                    // inside the transaction opened just above.
                    foreach (PanelListItem item in SelectedFamilyTypes)
                    {
                        // A concrete value goes to every selected type unchanged. For example,
                        // "20" written with two types selected sets "20" on both.
                        if (value != EditMultiUtil.Varies)
                        {
                            savefunc(item, value);
                        }
                        // memoize this for each type
                        if (value == EditMultiUtil.Varies)
                        {
                            // load in from the InitState_dict, which should save the orginals needed
                            var v = InitFamilyTypeState_Value(item.type, savefunc);
                            // SaveField called savefunc to re-save the values.
                            savefunc(item, v);

                        }
                    }
                    // Committed only after every selected type has been written. The group then
                    // merges it into one undo step.
                    t.Commit();
                }
                // Assimilate folds the group's transaction into one undo entry named after the
                // group.
                tg.Assimilate();
            }
        }

        /// <summary>
        /// Stores a type's original value for one field. It creates the inner dictionary the first
        /// time a type is seen, and overwrites an existing value for the same type and delegate.
        /// </summary>
        private void InitFamilyTypeState_Add(FamilyType type, Action<PanelListItem, string> savefunc, string value)
        {
            // value on its own
            if (!InitState_dict.ContainsKey(type))
            {
                InitState_dict[type] = new Dictionary<Action<PanelListItem, string>, string>();
            }

            InitState_dict[type][savefunc] = value;
        }

        /// <summary>
        /// Returns "" when the type or the field delegate was never recorded. In that case
        /// SaveField in Varies mode writes "" to that type.
        /// </summary>
        private string InitFamilyTypeState_Value(FamilyType type, Action<PanelListItem, string> savefunc)
        {
            if (InitState_dict.ContainsKey(type))
            {
                if (InitState_dict[type].ContainsKey(savefunc))
                {
                    return InitState_dict[type][savefunc];
                }
            }
            return "";
        }

        /// <summary>
        /// Always true; no selection or field state is checked.
        /// </summary>
        private bool SharedParameterButtonIsEnabled 
        { 
            get
            {
                    return true;
                }
        }

        /// <summary>
        /// Turns SaveField back on after it was suppressed.
        /// </summary>
        internal void Mcp_ClearUpdatingFieldFlag() => IgnoreSave_UpdatingField = false;
        // Sets a family/shared parameter on the family for a given fieldKey, and updates the field mode to Shared Parameter.
        // Throws if no parameter by that name exists in the family document. fieldKey is one of the keys used by
        // Mcp_GetSharedParamRaw: circuitDescription, isolatedGround, igConductor, showOnOneLine, fla, mca, mocp, ocpTrip,
        // conductor, upstreamDescription, upstreamPrefix, upstreamSuffix, busAmps, mainDisconnectType, mainDisconnectTrip,
        // mainDisconnectFrame, transformerKva, transformerKFactor, transformerImpedance, transformerXr.
        internal void Mcp_SetSharedParamName(string fieldKey, string name)
        {
            // Clears the suppress flag first, so the SaveField call in the chosen case below is
            // not skipped because of an earlier flag.
            Mcp_ClearUpdatingFieldFlag();
            // Resolves the given name against the family document for every selected type. The
            // resolved object is what the matching field keeps.
            var parameterClassObject = new DMSharedParameterClass.ParameterClass
            {
                doc = model.doc,
                savedSharedParameterString = name,
                typeList = SelectedFamilyTypes.Select(x => x.type).ToList()
            };
            DMSharedParameterClass sharedParameterClassObject = new DMSharedParameterClass(parameterClassObject);
            // An empty resolved name means no parameter with that name was found. The method
            // throws before any selector or saved value changes.
            if (string.IsNullOrEmpty(sharedParameterClassObject.Name)) throw new System.ArgumentException(
                "No shared or family parameter named '" + name + "' exists in this family document. Add the parameter to the family first (Revit: Family Types), then bind the field to it.");

            // Every case runs the same three steps: switch the field's selector to the
            // shared-parameter option, keep the resolved object, then save the name to all
            // selected types. isolatedGround and igConductor are separate cases with separate save
            // methods, even though Mcp_GetSharedParamRaw reads one stored key for both.
            switch (fieldKey)
            {
                case "circuitDescription":
                    CircuitDescriptionSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    circuitDescriptionSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(CircuitDescriptionSharedParameterSave, name);
                    break;
                case "isolatedGround":
                    IsolatedGroundSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    isolatedGroundSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(IsolatedGroundSharedParameterSave, name);
                    break;
                case "igConductor":
                    IgConductorSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    igConductorSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(IgConductorSharedParameterSave, name);
                    break;
                case "showOnOneLine":
                    ShowOnSingleLineSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    showOnSingleLineSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(ShowOnSingleLineSharedParameterSave, name);
                    break;
                case "fla":
                    FlaSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    flaSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(FlaSharedParameterSave, name);
                    break;
                case "mca":
                    McaSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    mcaSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(McaSharedParameterSave, name);
                    break;
                case "mocp":
                    MocpSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    mocpSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(MocpSharedParameterSave, name);
                    break;
                case "ocpTrip":
                    OcpTripSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    ocpTripSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(OcpTripSharedParameterSave, name);
                    break;
                case "conductor":
                    ConductorSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    conductorSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(ConductorSharedParameterSave, name);
                    break;
                case "upstreamDescription":
                    UpstreamDescriptionSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    upstreamDescriptionSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(UpstreamDescriptionSharedParameterSave, name);
                    break;
                case "upstreamPrefix":
                    UpstreamPrefixSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    upstreamPrefixSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(UpstreamPrefixSharedParameterSave, name);
                    break;
                case "upstreamSuffix":
                    UpstreamSuffixSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    upstreamSuffixSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(UpstreamSuffixSharedParameterSave, name);
                    break;
                case "busAmps":
                    BusAmpsSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    busAmpsSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(BusAmpsSharedParameterSave, name);
                    break;
                case "mainDisconnectType":
                    DisconnectTypeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    disconnectTypeSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(DisconnectTypeSharedParameterSave, name);
                    break;
                case "mainDisconnectTrip":
                    DisconnectTripSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    disconnectTripSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(DisconnectTripSharedParameterSave, name);
                    break;
                case "mainDisconnectFrame":
                    DisconnectFrameSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    disconnectFrameSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(DisconnectFrameSharedParameterSave, name);
                    break;
                case "transformerKva":
                    KvaSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    kvaSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(KvaSharedParameterSave, name);
                    break;
                case "transformerKFactor":
                    KfactorSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    kfactorSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(KfactorSharedParameterSave, name);
                    break;
                case "transformerImpedance":
                    ImpedanceSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    impedanceSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(ImpedanceSharedParameterSave, name);
                    break;
                case "transformerXr":
                    XrSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    xrSharedParameterClassObject = sharedParameterClassObject;
                    SaveField(XrSharedParameterSave, name);
                    break;
                // The parameter lookup has already run by this point, but no field state or saved
                // value has been touched.
                default:
                    throw new System.ArgumentException("Unknown shared-parameter field '" + fieldKey + "'.");
            }
        }
        // Returns the currently-assigned shared parameter value for a given fieldKey, or "" if none. fieldKey is one of:
        // circuitDescription, isolatedGround, igConductor, showOnOneLine, fla, mca, mocp, ocpTrip, conductor,
        // upstreamDescription, upstreamPrefix, upstreamSuffix, busAmps, mainDisconnectType, mainDisconnectTrip,
        // mainDisconnectFrame, transformerKva, transformerKFactor, transformerImpedance, transformerXr.
        private string Mcp_GetSharedParamRaw(string fieldKey)
        {
            // Reads only the first selected type. With several types selected, the values of the
            // others are not consulted. With none selected, the result is "".
            var item = FirstSelectedPanelListItem;
            if (item == null) return "";
            int ix = item.ixFamilyType;
            switch (fieldKey)
            {
                case "circuitDescription": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sCircuitDescription_SharedParameter);
                // isolatedGround falls through to igConductor, so both keys return the value
                // stored under device_sIG_SharedParameter.
                case "isolatedGround":
                case "igConductor": return infoFamily.GetString(ix, ElementInfo.FamilyFields.device_sIG_SharedParameter);
                case "showOnOneLine": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter);
                case "fla": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sFLA_SharedParameter);
                case "mca": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sMCA_SharedParameter);
                case "mocp": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sMOCP_SharedParameter);
                case "ocpTrip": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sEqu_breakerSize_SharedParameter);
                case "conductor": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sEqu_wireSize_SharedParameter);
                case "upstreamDescription": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sDE_upstreamDescription_SharedParameter);
                case "upstreamPrefix": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sDE_upstreamPrefix_SharedParameter);
                case "upstreamSuffix": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sDE_upstreamSuffix_SharedParameter);
                case "busAmps": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sPanel_BusAmps_SharedParameter);
                case "mainDisconnectType": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter);
                case "mainDisconnectTrip": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter);
                case "mainDisconnectFrame": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter);
                case "transformerKva": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sXFMR_kVAValue_SharedParameter);
                case "transformerKFactor": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sXFMR_kFactor_SharedParameter);
                case "transformerImpedance": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sXFMR_impedance_SharedParameter);
                case "transformerXr": return infoFamily.GetString(ix, ElementInfo.FamilyFields.sXFMR_xr_SharedParameter);
                // Unknown keys return "" instead of throwing, unlike Mcp_SetSharedParamName.
                default: return "";
            }
        }

        // Same as Mcp_GetSharedParamRaw, but returns the resolved parameter name. Falls back to the raw
        // value when the name can't be resolved. Empty when no shared parameter is assigned to that
        // field. fieldKey is one of: circuitDescription, isolatedGround, igConductor, showOnOneLine, fla, mca, mocp, ocpTrip,
        // conductor, upstreamDescription, upstreamPrefix, upstreamSuffix, busAmps, mainDisconnectType, mainDisconnectTrip,
        // mainDisconnectFrame, transformerKva, transformerKFactor, transformerImpedance, transformerXr.
        internal string Mcp_GetSharedParamName(string fieldKey)
        {
            // An empty stored value means no parameter is bound to the field, so no lookup is
            // attempted.
            var raw = Mcp_GetSharedParamRaw(fieldKey);
            if (string.IsNullOrEmpty(raw)) return "";
            // Any exception during the lookup is swallowed, and the stored raw value is returned
            // in its place.
            try
            {
                var parameterClassObject = new DMSharedParameterClass.ParameterClass
                {
                    doc = model.doc,
                    savedSharedParameterString = raw,
                    typeList = SelectedFamilyTypes.Select(x => x.type).ToList()
                };
                DMSharedParameterClass sharedParameterClassObject = new DMSharedParameterClass(parameterClassObject);
                // If the stored value can't be resolved to a name, the raw stored value is
                // returned. The caller then still sees something non-empty for a field that has a
                // binding.
                return string.IsNullOrEmpty(sharedParameterClassObject.Name) ? raw : sharedParameterClassObject.Name;
            }
            catch
            {
                return raw;
            }
        }

    }
}
