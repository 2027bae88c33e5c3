/*
 * Builds many feeder tags at once from a grid of wire choices. The constructor fills four checkbox
 * lists (conductor count, neutral, ground, isolated ground) and loads the document's wire
 * ampacities. BtnCreate runs ClickCreate. ClickCreate calls Circuit.GetWireCallout once for every
 * combination of a selected ampacity string with each checked option, then reports how many tags
 * the shared tag list gained. The tag list and the _tagsCreated flag persist across Create clicks,
 * and BtnExit turns that flag into the dialog result.
 */
using ZallaNix.UIForm.Custom;
using System;
using System.Linq;

namespace ZallaNix.UIForm
{
    public class CreateFeederIdViewModel : ViewModelBase
    {
        /// <summary>
        /// Labels of the isolated ground options. ClickCreate treats an option as isolated ground
        /// only when its Name equals _yes, and it compares against this same field, so the label
        /// and that test stay in step.
        /// </summary>
        private string _yes = "Yes";
        private string _no = "No";
        /// <summary>
        /// ClickCreate passes this group's IxFeederTagGroup to the tag options. When it is null, no
        /// group index is set on the options.
        /// </summary>
        public FeederTagGroupModel GroupModel { get; set; }

        public CreateFeederIdViewModel(Autodesk.Revit.UI.UIDocument _uidoc, FeederTagGroupModel groupModel = null, FeederTagList tagList = null)
        {
            Uidoc = _uidoc;
            Doc = _uidoc.Document;
            GroupModel = groupModel;
            _tagList = tagList;

            // With these defaults, all three conductor counts, neutrals "Same as Phase" and
            // "None", both NEC grounds and isolated ground "No" are checked. Each selected
            // ampacity therefore yields 3 × 2 × 2 × 1 = 12 GetWireCallout calls unless the user
            // changes the checks.
            CheckedConductors = new System.Collections.ObjectModel.ObservableCollection<Custom.CheckBoxModel>();
            // Names must parse as integers, because ClickCreate reads the conductor quantity with
            // int.Parse on each checked Name.
            CheckedConductors.Add(new UIForm.Custom.CheckBoxModel("1", true));
            CheckedConductors.Add(new UIForm.Custom.CheckBoxModel("2", true));
            CheckedConductors.Add(new UIForm.Custom.CheckBoxModel("3", true));

            CheckedNeutrals = new System.Collections.ObjectModel.ObservableCollection<Custom.CheckBoxModel>();
            // These names are passed to SizeNeutral.GetSize to get the neutral size value used in
            // ClickCreate.
            CheckedNeutrals.Add(new UIForm.Custom.CheckBoxModel("Same as Phase", true));
            CheckedNeutrals.Add(new UIForm.Custom.CheckBoxModel("Double Phase", false));
            CheckedNeutrals.Add(new UIForm.Custom.CheckBoxModel("None", true));

            CheckedGrounds = new System.Collections.ObjectModel.ObservableCollection<Custom.CheckBoxModel>();
            // These names are passed to SizeGround.GetSize to get the ground size value used in
            // ClickCreate.
            CheckedGrounds.Add(new UIForm.Custom.CheckBoxModel("NEC 250.122: Equipment Grounding Conductor", true));
            CheckedGrounds.Add(new UIForm.Custom.CheckBoxModel("NEC 250.102: Supply-Side Bonding Jumper (Service)", true));
            CheckedGrounds.Add(new UIForm.Custom.CheckBoxModel("None", false));

            CheckedIGs = new System.Collections.ObjectModel.ObservableCollection<Custom.CheckBoxModel>();
            CheckedIGs.Add(new UIForm.Custom.CheckBoxModel(_yes, false));
            CheckedIGs.Add(new UIForm.Custom.CheckBoxModel(_no, true));

            // Needs Doc set above. It fills CmbWireAmpacities, whose setter also resets the
            // selection list.
            BuildBreakerList();
        }
        public System.Collections.ObjectModel.ObservableCollection<Custom.CheckBoxModel> CheckedConductors { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<Custom.CheckBoxModel> CheckedNeutrals { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<Custom.CheckBoxModel> CheckedGrounds { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<Custom.CheckBoxModel> CheckedIGs { get; set; }
        private bool _autoCreateIsChecked = false;
        public bool AutoCreateIsChecked
        {
            get { return _autoCreateIsChecked; }
            set
            {
                _autoCreateIsChecked = value;
                RaisePropertyChanged("AutoCreateIsChecked");
            }
        }
        private bool _createMasterIsChecked = false;
        public bool CreateMasterIsChecked
        {
            get { return _createMasterIsChecked; }
            set
            {
                _createMasterIsChecked = value;
                RaisePropertyChanged("CreateMasterIsChecked");
            }
        }
        public Autodesk.Revit.DB.Document Doc { get; set; }
        public Autodesk.Revit.UI.UIDocument Uidoc { get; set; }

        /// <summary>
        /// Holds either the list passed to the constructor or one created on the first Create
        /// click. It is kept so repeated clicks add to, and count, the same list.
        /// </summary>
        FeederTagList _tagList;

        private bool? _dialogResult;
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<WireAmpacity> _wireAmpacities;
        /// <summary>
        /// Assigning a non-empty list also gives SelectedAmpacityList a new empty collection and
        /// preselects the first entry. With a null or empty list the selection list is left as it
        /// was, so it stays null when BuildBreakerList supplies an empty list.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<WireAmpacity> CmbWireAmpacities
        {
            get { return _wireAmpacities; }
            set
            {
                _wireAmpacities = value;
                if (_wireAmpacities != null && _wireAmpacities.Count > 0)
                {
                    SelectedAmpacityList = new System.Collections.ObjectModel.ObservableCollection<string>();
                    SelectedAmpacity = _wireAmpacities[0];
                }
                RaisePropertyChanged("CmbWireAmpacities");
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<string> _selectedAmpacityList;
        /// <summary>
        /// Holds the ampacity strings chosen for creation. ClickCreate matches each one against
        /// CmbWireAmpacities by ToString and does nothing while this is null or empty.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> SelectedAmpacityList
        {
            get { return _selectedAmpacityList; }
            set
            {
                _selectedAmpacityList = value;
                RaisePropertyChanged("SelectedAmpacityList");
            }
        }

        private WireAmpacity _selectedAmpacity;
        public WireAmpacity SelectedAmpacity
        {
            get { return _selectedAmpacity; }
            set
            {
                _selectedAmpacity = value;
                RaisePropertyChanged("SelectedAmpacity");
            }
        }

        private System.Windows.Input.ICommand _btnCreate;
        /// <summary>
        /// Created once on first read. It has no can-execute test, so the button is always enabled.
        /// </summary>
        public System.Windows.Input.ICommand BtnCreate
        {
            get
            {
                if (_btnCreate == null)
                {
                    _btnCreate = new RelayCommand((a) =>
                    {
                        ClickCreate();
                    });
                }
                return _btnCreate;
            }
        }
        /// <summary>
        /// Stays true once any Create click has added tags; a later click that adds none does not
        /// reset it.
        /// </summary>
        bool _tagsCreated = false;
        /// <summary>
        /// Creates tags for the whole selection and shows how many are new. Nothing happens, and no
        /// message is shown, when no ampacity is selected.
        /// </summary>
        void ClickCreate()
        {
            if (SelectedAmpacityList != null && SelectedAmpacityList.Count > 0)
            {
                int startTags = 0;
                int endTags = 0;
                if (_tagList == null)
                {
                    _tagList = new FeederTagList(Doc, false, false, true);
                }
                // Counting before and after the loop gives the number created. A null Tags
                // collection counts as zero.
                if (_tagList.Tags != null)
                {
                    startTags = _tagList.Tags.Count;
                }
                // One options object is shared by every call in the loop. It forces auto creation,
                // creates missing tags and does not save the document.
                FeederTagOptions options = new FeederTagOptions(Doc);
                options.TagList = _tagList;
                options.SaveDoc = false;
                options.ForceAutoCreate = true;
                options.CreateMissing = true;

                if (GroupModel != null)
                {
                    options.IxFeederTagGroup = GroupModel.IxFeederTagGroup;
                }
                DMElementInfo dmElement = ElementInfo.GetDocumentInfo(Doc);
                bool madeChanges = false;

                // ToList takes a snapshot before sorting. The order is descending by string, not
                // by number, so "4" comes before "10".
                foreach (var sAmpacity in SelectedAmpacityList.ToList().OrderByDescending((a) => a))
                {
                    // First throws if no entry's ToString equals the selected string, so the
                    // selection must hold text taken from this same list.
                    WireAmpacity wireAmpacity = CmbWireAmpacities.Where(x => x.ToString() == sAmpacity).First();
                    foreach (var cc in CheckedConductors.Where(x => x.IsChecked))
                    {
                        int conductorQty = int.Parse(cc.Name);
                        // Always true for the names "1" to "3" set in the constructor; a name of
                        // "0" or below would be skipped.
                        if (conductorQty > 0)
                        {
                            foreach (var n in CheckedNeutrals.Where(x => x.IsChecked))
                            {
                                int neutralSize = ZallaNix.Electrical.WireSizeInfo.SizeNeutral.GetSize(n.Name, false);
                                foreach (var g in CheckedGrounds.Where(x => x.IsChecked))
                                {
                                    int groundSize = Electrical.WireSizeInfo.SizeGround.GetSize(g.Name, false);
                                    foreach (var ig in CheckedIGs.Where(x => x.IsChecked))
                                    {
                                        // Evaluated per checked option, so checking both Yes and
                                        // No makes each combination run twice, once with each
                                        // value.
                                        bool isIg = ig.Name == _yes;
                                        Circuit.WireAmpacityConvertOptions convertOptions =
                                            new Circuit.WireAmpacityConvertOptions();
                                        convertOptions.iAmbientTemp = Circuit.iAmbientTempDefault;
                                        convertOptions.dAmbientTemp = dmElement.GetDouble("dAmbientTemperature");
                                        convertOptions.bDisplayAmbientTempError = false;
                                        convertOptions.bStandardFeeder = true;
                                        // bDoubleNeutral is set only when GetSize returns 1 or 5
                                        // for the checked neutral.
                                        convertOptions.bDoubleNeutral = (neutralSize == 1 || neutralSize == 5);
                                        convertOptions.bUserSelectedConductor = false;
                                        // None of these out values is read after the call. The
                                        // count this method reports is the change in
                                        // _tagList.Tags, which is the same list as
                                        // options.TagList.
                                        string sOut1, sOut2, sOut3, sOut4, sOut5, sOut6, sOut7, sOut8, sOut9, sOut10;
                                        double dOut1, dOut2, dOut3, dOut4, dOut5;
                                        int iOut1, iOut2, iOut3;
                                        bool bOut1;
                                        string wireSizes = sAmpacity;
                                        // The options object is shared, so Tag is cleared before
                                        // each call; otherwise a Tag left by the previous
                                        // combination would be passed into the next.
                                        options.Tag = null;
                                        Circuit.GetWireCallout(Doc, sAmpacity,
                                               out sOut1, out sOut2, out sOut3,
                                               options,
                                               out iOut1, out sOut4, out dOut1, out sOut5, out sOut6,
                                               out sOut7, out sOut8, out sOut9, out sOut10, out bOut1,
                                               out dOut2, out dOut3, out dOut4, out iOut2, out dOut5, out iOut3,
                                               sAmpacity,
                                               ref wireSizes,
                                               sAmpacity,
                                               neutralSize,
                                               "",
                                               groundSize,
                                               "",
                                               0,
                                               "",
                                               isIg,
                                               conductorQty,
                                               false,
                                               convertOptions,
                                               ref madeChanges);
                                    }
                                }
                            }
                        }
                    }
                }//end main loop of wire sizes
                if (_tagList.Tags != null)
                {
                    endTags = _tagList.Tags.Count;
                }
                // For example, 5 tags before and 17 after shows "12 feeder tags created." and sets
                // the flag.
                _tagsCreated = _tagsCreated || endTags > startTags;
                DMUtil.MessageBox($"{endTags - startTags} feeder tags created.");
            }
        }

        private System.Windows.Input.ICommand _btnExit;
        public System.Windows.Input.ICommand BtnExit
        {
            get
            {
                if (_btnExit == null)
                {
                    _btnExit = new RelayCommand((a) =>
                    {
                        ClickExit();
                    });
                }
                return _btnExit;
            }
        }

        void ClickExit()
        {
            // True only if some Create click added tags, otherwise false, so the caller can tell
            // whether any tags were created.
            DialogResult = _tagsCreated ? true : false;
        }

        private void BuildBreakerList()
        {
            // With a null Doc, CmbWireAmpacities is never set and stays null.
            if (this.Doc != null)
            {
                var list = WireAmpacity.GetList(this.Doc);
                if (list != null)
                {
                    CmbWireAmpacities = new System.Collections.ObjectModel.ObservableCollection<WireAmpacity>(list);
                }
                else
                {
                    CmbWireAmpacities = new System.Collections.ObjectModel.ObservableCollection<WireAmpacity>();
                }
            }
        }
    }
}
