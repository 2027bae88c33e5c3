/*
 * Backs a dialog that assigns one feeder tag to a tag group and shows its callout, ampacity and
 * generated ID. The constructor unpacks the options object, and Load then fills the group list,
 * picks a starting group and computes the tag's FeederId. Choosing a group through
 * SelectedTagGroup writes that group's index into the tag. OK is enabled only while the tag has no
 * errors. Accepting stores the auto-create checkbox on the document when one is given, copies the
 * checkbox state and group index back into the options, and sets DialogResult for the view.
 */
using Autodesk.Revit.DB;
using ZallaNix.UIForm.Custom;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm.FeederId
{
    public class CreateOneFeederIdViewModel : ViewModelBase
    {
        private FeederTagModel _feederTag;
        private ObservableCollection<FeederTagGroupModel> _feederTagGroups;
        private FeederTagGroupModel _selectedTagGroup;
        private Boolean? _dialogResult;
        private CheckBoxModel _autoCreate;
        private FeederTagList _tagList;
        private Document _doc;
        private FeederTagOptions _tagOptions;

        #region Constructors

        public CreateOneFeederIdViewModel(FeederTagOptions tagOptions)
        {
            TagOptions = tagOptions;
            _tagList = tagOptions.TagList;
            FeederTag = tagOptions.Tag;
            // The tag is given the list's tags before Load, which replaces them with a copy once a
            // group is found.
            if (FeederTag != null && _tagList != null) FeederTag.TagList = _tagList.Tags;
            _doc = tagOptions.Doc;
            // The checkbox always starts unchecked, whatever value an earlier run saved on the
            // document.
            AutoCreate = new CheckBoxModel("Automatically create feeder IDs in the future", false) { IsChecked = false };
            // Load needs _tagList and FeederTag, so it must run after they are assigned.
            Load();
        }
        #endregion

        #region Public Parameters
        public string CalloutLabel => "Callout: " + FeederTag.FeederDescription;

        public string AmpacityLabel => "Ampacity: " + FeederTag.AmpacityStr;

        public FeederTagModel FeederTag
        {
            get => _feederTag;
            set
            {
                _feederTag = value;
                RaisePropertyChanged("FeederTag");
            }
        }

        public ObservableCollection<FeederTagGroupModel> FeederTagGroups
        {
            get => _feederTagGroups;
            set
            {
                _feederTagGroups = value;
                RaisePropertyChanged("FeederTagGroups");
            }
        }

        public FeederTagGroupModel SelectedTagGroup
        {
            get => _selectedTagGroup;
            set
            {
                // Stops a repeat of the same group from raising change events again; a null group
                // clears the selection but leaves the tag's index as it was.
                if (_selectedTagGroup == value) return;
                _selectedTagGroup = value;
                if (_selectedTagGroup != null)
                {
                    FeederTag.IxFeederTagGroup = _selectedTagGroup.IxFeederTagGroup;
                }
                RaisePropertyChanged("SelectedTagGroup");
                // FeederTag is raised too because its group index may have just changed.
                RaisePropertyChanged("FeederTag");
            }
        }
        public Boolean? DialogResult
        {
            get => _dialogResult;
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }
        /// <summary>
        /// With no tag there is nothing to accept, so this counts as an error and disables OK.
        /// </summary>
        public bool HasErrors => FeederTag == null || FeederTag.HasErrors;

        public CheckBoxModel AutoCreate
        {
            get => _autoCreate;
            set
            {
                _autoCreate = value;
                RaisePropertyChanged("AutoCreate");
            }
        }

        public FeederTagOptions TagOptions
        {
            get => _tagOptions;
            set => _tagOptions = value;
        }

        #endregion

        #region Commands

        private ICommand _okCommand;

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    // Built on first access and then reused, so the view always binds to the same
                    // command instance.
                    _okCommand = new RelayCommand(a => DoOkCommand(), a => CanOkCommand());
                }
                return _okCommand;
            }
        }
        #endregion

        #region Command Events
        private void DoOkCommand()
        {
            // The choice is written to the document only when a document was supplied; the options
            // object is updated in either case.
            if (_doc != null)
            {
                DMElementInfo info = ElementInfo.GetDocumentInfo(_doc);
                info.SetBool("FeederId_autoCreate", AutoCreate.IsChecked);
                info.SaveDuringTransaction();
            }

            TagOptions.ForceAutoCreate = AutoCreate.IsChecked;
            TagOptions.IxFeederTagGroup = FeederTag.IxFeederTagGroup;
            // Setting this to true tells the bound view that the dialog was accepted.
            DialogResult = true;
        }

        private bool CanOkCommand()
        {
            return !HasErrors;
        }

        #endregion

        #region Private Functions
        private void Load()
        {
            // With no tag, list or groups, the group collection stays null and no ID is made.
            if (FeederTag == null || _tagList == null || _tagList.TagGroups == null) return;
            FeederTagGroups = new ObservableCollection<FeederTagGroupModel>(_tagList.TagGroups.ToList());
            FeederTagGroupModel firstGroup = null;
            int ixGroup = FeederTag.IxFeederTagGroup;
            // An index of zero or less means no group is assigned yet, so the first group is used.
            // For example, index 0 picks the first group, while index 3 is looked up with
            // FindGroup.
            if (ixGroup <= 0)
            {
                firstGroup = _tagList.TagGroups.FirstOrDefault();
            }
            else
            {
                _tagList.FindGroup(ixGroup, out firstGroup);
            }

            // If no group matches, the tag keeps its ID and nothing is selected.
            if (firstGroup == null) return;
            FeederTag.TagList = _tagList.Tags.ToList();
            FeederTag.IxFeederTagGroup = firstGroup.IxFeederTagGroup;
            FeederTag.FeederId = _tagList.MakeId(FeederTag, "");
            // Set last, after the ID exists, so the bound view sees a tag that is already
            // complete.
            SelectedTagGroup = firstGroup;
        }

        #endregion
    }
}
