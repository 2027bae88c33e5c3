/*
 * Backs the feeder ID schedule dialog, which edits feeder tags sorted into tag groups, either from
 * the master customization or from the project document, as chosen by the isMaster flag. The
 * constructor loads everything through LoadAll and then takes a snapshot of TagList's saved text,
 * which HasChanges later compares against. Choosing a group rebuilds FeederTags from TagList.Tags
 * by group index, and choosing a tag from another group switches the group first. Deleted tags
 * leave TagList and the grid at once, and SaveAll on OK saves the list. Every reload path runs
 * Clear, which also empties the pending RemovedTags and HiddenModdedTags lists.
 */
using Autodesk.Revit.UI;
using ZallaNix.UIForm.Custom;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    internal class FeederIdViewModel : ViewModelBase
    {
        #region Private Variables
        /// <summary>
        /// Fixed at construction. It picks between the master customization and the project schema
        /// when loading, and it turns off import and export in master mode.
        /// </summary>
        private readonly bool _isMaster;
        private ParentObservableCollection<FeederTagModel> _feederTags;
        private ObservableCollection<FeederTagGroupModel> _feederTagGroups;
        private ObservableCollection<string> _groundTypes;
        private FeederTagGroupModel _selectedTagGroup;
        private FeederTagModel _selectedTag;
        /// <summary>
        /// True when the document's FeederId_format setting equals the Sequential enum name, and
        /// any other value counts as false. While it is true, CanCreateTagsCommand keeps tag
        /// creation disabled.
        /// </summary>
        private bool _isSequential;
        private Visibility _masterVisibility;
        private bool _dataGridFocus;
        private FeederTagList _tagList;
        /// <summary>
        /// Set from the view's multi-selection. Move and delete cast each item to FeederTagModel.
        /// </summary>
        private IList<object> _selectedTags;
        private string _createTagsToolTip;
        private string _moveTagsToolTip;
        private string _importToolTip;
        /// <summary>
        /// The result of TagList.SavedText() taken right after the first load. It is null when
        /// TagList could not be created.
        /// </summary>
        private readonly string _loadedText;
        #endregion

        /// <summary>
        /// Set true by the constructor. CanDoImportCommand needs it to be true.
        /// </summary>
        public bool IsOpen { get; set; } = false;
        /// <summary>
        /// True after a customization load or an import, and reset to false by LoadSchema.
        /// </summary>
        public bool IsImported { get; set; } = false;
        private bool? _dialogResult = null;
        /// <summary>
        /// Tags deleted in this session. A non-zero count alone makes HasChanges true, and SaveAll
        /// passes these tags to TagList.DeleteTags before saving.
        /// </summary>
        private List<FeederTagModel> RemovedTags { get; set; } = new List<FeederTagModel>();
        /// <summary>
        /// Tags moved to another group and so dropped from the visible grid. They stay in
        /// TagList.Tags under their new group index.
        /// </summary>
        private List<FeederTagModel> HiddenModdedTags { get; set; } = new List<FeederTagModel>();

        public FeederIdViewModel(UIDocument uidoc, bool isMaster)
        {
            Uidoc = uidoc;
            Doc = uidoc.Document;
            _isMaster = isMaster;
            IsOpen = true;
            FeederTagGroups = new ObservableCollection<FeederTagGroupModel>();
            FeederTags = new ParentObservableCollection<FeederTagModel>();
            GroundTypes = new ObservableCollection<string>(GroundType.GetTypes());
            
            // Compares the stored string with the enum name, so a missing setting leaves the
            // format non-sequential.
            _isSequential = ElementInfo.GetDocumentInfo(Doc).GetString("FeederId_format") == FeederTagFormat.Sequential.ToString();
            if (_isSequential)
            {
                CreateTagsToolTip = "Disabled when format is 'Sequential'.";
            }

            // LoadAll must run before the snapshot so that _loadedText reflects the loaded state
            // rather than an empty list.
            LoadAll();
            _loadedText = TagList?.SavedText();
            DataGridFocus = true;
        }

        #region Properties
        public bool IsMaster
        {
            get { return _isMaster; }
        }

        public Autodesk.Revit.DB.Document Doc { get; set; }
        public UIDocument Uidoc { get; set; }

        public ObservableCollection<string> GroundTypes
        {
            get
            {
                return _groundTypes;
            }
            set
            {
                _groundTypes = value;
                RaisePropertyChanged("GroundTypes");
            }
        }

        public Visibility MasterVisibility
        {
            get
            {
                return _masterVisibility;
            }
            set
            {
                _masterVisibility = value;
                RaisePropertyChanged("MasterVisibility");
            }
        }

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

        public bool DataGridFocus
        {
            get
            {
                return _dataGridFocus;
            }
            set
            {
                _dataGridFocus = value;
                RaisePropertyChanged("DataGridFocus");
            }
        }

        public ParentObservableCollection<FeederTagModel> FeederTags
        {
            get
            {
                return _feederTags;
            }
            set
            {
                _feederTags = value;
                RaisePropertyChanged("FeederTags");
            }
        }

        public ObservableCollection<FeederTagGroupModel> FeederTagGroups
        {
            get
            {
                return _feederTagGroups;
            }
            set
            {
                _feederTagGroups = value;
                RaisePropertyChanged("FeederTagGroups");
            }
        }

        /// <summary>
        /// Created lazily from Doc and IsMaster on first access and then reused. It stays null, and
        /// is retried on the next access, while Doc is null.
        /// </summary>
        public FeederTagList TagList
        {
            get
            {
                if (_tagList == null)
                {
                    if (Doc != null)
                    {
                        _tagList = new FeederTagList(Doc, IsMaster, false, true);
                    }
                }
                return _tagList;
            }
            set
            {
                _tagList = value;
            }
        }

        public string WindowTitle { get; set; }

        public FeederTagGroupModel SelectedTagGroup
        {
            get
            {
                return _selectedTagGroup;
            }
            set
            {
                // A repeated selection of the same group is skipped only while the grid has rows.
                // After Clear has emptied FeederTags, setting the same group still reloads its
                // tags.
                if (_selectedTagGroup == value && FeederTags.Count > 0) return;
                _selectedTagGroup = value;
                // LoadTags runs before the change notification, so listeners see the new group's
                // rows already in place.
                LoadTags();
                RaisePropertyChanged("SelectedTagGroup");
            }
        }

        public FeederTagModel SelectedTag
        {
            get
            {
                return _selectedTag;
            }
            set
            {
                _selectedTag = value;
                if (_selectedTag != null)
                {
                    // A tag from a different group, or a tag chosen with no group selected,
                    // switches the group to the tag's group, and that assignment rebuilds
                    // FeederTags through LoadTags.
                    if (SelectedTagGroup == null || _selectedTag.IxFeederTagGroup != SelectedTagGroup.IxFeederTagGroup)
                    {
                        SelectedTagGroup = FeederTagGroups.Where(a => a.IxFeederTagGroup == _selectedTag.IxFeederTagGroup).FirstOrDefault();
                    }
                }
                RaisePropertyChanged("SelectedTag");
            }
        }

        public IList<object> SelectedTags
        {
            get
            {
                return _selectedTags;
            }
            set
            {
                _selectedTags = value;
                RaisePropertyChanged("SelectedTags");
            }
        }

        /// <summary>
        /// Checks only the tags of the group shown in the grid. Tags in other groups are not
        /// inspected, and the result gates both OK and Create Tags.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                if (FeederTags != null)
                {
                    foreach (var tag in FeederTags)
                    {
                        if (tag.HasErrors)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public string CreateTagsToolTip
        {
            get
            {
                return _createTagsToolTip;
            }
            set
            {
                _createTagsToolTip = value;
                RaisePropertyChanged("CreateTagsToolTip");
            }
        }

        public string MoveTagsToolTip
        {
            get
            {
                return _moveTagsToolTip;
            }
            set
            {
                _moveTagsToolTip = value;
                RaisePropertyChanged("MoveTagsToolTip");
            }
        }

        public string ImportToolTip
        {
            get
            {
                return _importToolTip;
            }
            set
            {
                _importToolTip = value;
                RaisePropertyChanged("ImportToolTip");
            }
        }

        /// <summary>
        /// True when any deletion is pending or when TagList's serialized text differs from the
        /// snapshot. For example, deleting one tag makes RemovedTags.Count 1, which returns true
        /// without any text comparison.
        /// </summary>
        public bool HasChanges => RemovedTags.Count > 0 || TagList?.SavedText() != _loadedText;

        #endregion

        #region Commands
        private ICommand _editGroupsCommand;

        public ICommand EditGroupsCommand
        {
            get
            {
                if (_editGroupsCommand == null)
                {
                    _editGroupsCommand = new RelayCommand(a => DoEditGroupsCommand());
                }
                return _editGroupsCommand;
            }
        }

        /// <summary>
        /// Remembers the selected group's key before opening the group editor. If the editor
        /// returns true, the list is re-sorted and that group is selected again, or the first group
        /// if the key no longer exists.
        /// </summary>
        private void DoEditGroupsCommand()
        {
            string sxGroup = "";
            if (SelectedTagGroup != null)
            {
                sxGroup = SelectedTagGroup.SxFeederTagGroup;
            }

            FeederGroupViewModel vm = new FeederGroupViewModel(TagList, Doc);
            FeederGroupView view = new FeederGroupView(vm);
            if (view.ShowDialog() == true)
            {
                TagList.Sort();
                LoadGroups(sxGroup);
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

        /// <summary>
        /// Saves first so that, in project mode, the map update and the export work from the saved
        /// list. Setting DialogResult to true then reports acceptance.
        /// </summary>
        private void DoOkCommand()
        {
            SaveAll();
            if (!_isMaster)
            {
                DmFeederTags.UpdateMap(Doc, TagList);
                DmFeederTags.ExportNew(Doc, TagList);
            }
            DialogResult = true;
        }

        private bool CanOkCommand()
        {
            return !HasErrors;
        }

        private ICommand _moveCommand;

        public ICommand MoveCommand
        {
            get
            {
                if (_moveCommand == null)
                {
                    _moveCommand = new RelayCommand(a => DoMoveCommand(), a => CanMoveCommand());
                }
                return _moveCommand;
            }
        }
        /// <summary>
        /// Offers every group except the current one, matched by Name. With one candidate a yes/no
        /// task dialog confirms the move, a return of 1 being the yes option; with several,
        /// SelectGroupView lets the user pick one.
        /// </summary>
        private void DoMoveCommand()
        {
            List<string> groupNames = FeederTagGroups.Where(a => a.Name != SelectedTagGroup.Name).Select(a => a.Name).ToList();
            if (groupNames != null && groupNames.Count > 0)
            {
                string newGroupName = "";
                if (groupNames.Count == 1)
                {
                    bool yes = DMUtil.DoTaskDialog("Move Confirmation", "Move selected tags?", "Yes, move selected tags to " + groupNames[0], "No, do not move tags") == 1;
                    if (yes)
                    {
                        newGroupName = groupNames[0];
                    }
                }
                else
                {
                    SelectGroupView view = new SelectGroupView(groupNames);
                    if (view.ShowDialog() == true)
                    {
                        string newName = ((SelectGroupViewModel)view.DataContext).SelectedGroup;
                        if (!string.IsNullOrEmpty(newName))
                        {
                            newGroupName = newName;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(newGroupName))
                {
                    FeederTagGroupModel newGroup = FeederTagGroups.FirstOrDefault(a => a.Name == newGroupName);
                    if (newGroup != null)
                    {
                        List<FeederTagModel> existingIdTags = new List<FeederTagModel>();
                        // The selection is copied with ToArray, because removing rows from
                        // FeederTags can change the bound selection while the loop runs.
                        foreach (FeederTagModel fdrTag in SelectedTags.ToArray())
                        {
                            // A tag moves only if its FeederId is not already used in the target
                            // group, and the others are collected for one message. For example, if
                            // IDs A and B are selected and the target already has B, A moves, B
                            // stays, and the singular message is shown.
                            if (!TagList.IdExists(fdrTag.FeederId, newGroup.IxFeederTagGroup))
                            {
                                FeederTags.Remove(fdrTag);
                                // The tag object stays in TagList.Tags and only its group index
                                // and key change, so it shows up once the target group is loaded.
                                fdrTag.IxFeederTagGroup = newGroup.IxFeederTagGroup;
                                fdrTag.SxFeederTagGroup = newGroup.SxFeederTagGroup;
                                HiddenModdedTags.Add(fdrTag);
                            }
                            else
                            {
                                existingIdTags.Add(fdrTag);
                            }
                        }

                        if (existingIdTags.Count > 0)
                        {
                            string msg = "";
                            if (existingIdTags.Count > 1)
                            {
                                msg = "Some feeder tags cannot be moved because their IDs already exist.";
                            }
                            else
                            {
                                msg = "Feeder tag cannot be moved because a tag with that ID already exists.";
                            }
                            DMUtil.MessageBox(msg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Also refreshes the Move tooltip as a side effect each time the command's state is
        /// requeried. The returned state matches the final else branch.
        /// </summary>
        private bool CanMoveCommand()
        {
            if (SelectedTags == null || SelectedTags.Count <= 0)
            {
                MoveTagsToolTip = "No tags defined.";
            }
            else if (FeederTagGroups.Count <= 1)
            {
                MoveTagsToolTip = "No other groups defined.";
            }
            else
            {
                MoveTagsToolTip = null;
            }
            return SelectedTags != null && SelectedTags.Count > 0 && FeederTagGroups.Count > 1;
        }

        private ICommand _createTagsCommand;

        public ICommand CreateTagsCommand
        {
            get
            {
                if (_createTagsCommand == null)
                {
                    _createTagsCommand = new RelayCommand(a => DoCreateTagsCommand(), a => CanCreateTagsCommand());
                }
                return _createTagsCommand;
            }
        }

        /// <summary>
        /// After the creation dialog returns true, the list is re-sorted and reloaded, keeping the
        /// current group and the current tag by their keys.
        /// </summary>
        private void DoCreateTagsCommand()
        {
            if (SelectedTagGroup != null)
            {
                CreateFeederIdView view = new CreateFeederIdView(Uidoc, SelectedTagGroup, TagList);
                if (view.ShowDialog() == true)
                {
                    TagList.Sort();
                    string sxSelectedTag = "";
                    if (SelectedTag != null)
                    {
                        sxSelectedTag = SelectedTag.SxFeederTag;
                    }

                    Reload(SelectedTagGroup.SxFeederTagGroup, sxSelectedTag);
                }
            }
        }

        private bool CanCreateTagsCommand()
        {
            return !_isSequential && !HasErrors;
        }

        private ICommand _deleteTagsCommand;

        public ICommand DeleteTagsCommand
        {
            get
            {
                if (_deleteTagsCommand == null)
                {
                    _deleteTagsCommand = new RelayCommand(a => DoDeleteTagsCommand());
                }
                return _deleteTagsCommand;
            }
        }

        /// <summary>
        /// Tags are removed from TagList at once; RemovedTags only records them for HasChanges and
        /// for SaveAll.
        /// </summary>
        private void DoDeleteTagsCommand()
        {
            if (SelectedTags != null && SelectedTags.Count > 0)
            {
                List<FeederTagModel> removeTags = new List<FeederTagModel>();
                foreach (FeederTagModel fdrTag in SelectedTags)
                {
                    removeTags.Add(fdrTag);
                }
                TagList.DeleteTags(removeTags);

                // Computed before removal as the row above the first selected tag. For example, if
                // the first selected tag is at index 3, then after removal the tag now at index 2
                // is selected as long as 2 is below the remaining count. An index of 0 or less
                // selects nothing.
                int ixSelectTag = FeederTags.IndexOf(removeTags[0]) - 1;
                foreach (FeederTagModel fdrTag in removeTags)
                {
                    FeederTags.Remove(fdrTag);
                    // Removing before adding keeps each tag in the list only once, even if it is
                    // deleted again.
                    RemovedTags.Remove(fdrTag);
                    RemovedTags.Add(fdrTag);
                }

                if (ixSelectTag > 0 && FeederTags.Count > 0 && ixSelectTag < FeederTags.Count)
                {
                    SetSelectedTag(FeederTags[ixSelectTag].SxFeederTag);
                }
            }
        }

        private ICommand _importCommand;

        public ICommand ImportCommand
        {
            get
            {
                if (_importCommand == null)
                {
                    _importCommand = new RelayCommand(a => DoImportCommand(), b => CanDoImportCommand());
                }
                return _importCommand;
            }
        }

        /// <summary>
        /// After confirmation, the working collections are cleared, a fresh master list is loaded,
        /// and its groups and tags are merged into TagList. The current group and tag are then
        /// selected again by key.
        /// </summary>
        private void DoImportCommand()
        {
            bool yes = DMUtil.DoTaskDialog("", "", "Import feeders IDs from the master schedule", true) == 1;
            if (yes)
            {
                Clear();
                FeederTagList master = new FeederTagList(Doc, true, false, true);
                if (master.IsFileLoaded)
                {
                    TagList.Merge(master.TagGroups.ToArray(), master.Tags.ToArray(), true);
                    string sxGroup = "";
                    string sxTag = "";
                    // Clear empties the collections but leaves the _selectedTagGroup and
                    // _selectedTag fields alone, so their keys can still be used to restore the
                    // selection.
                    if (SelectedTagGroup != null)
                    {
                        sxGroup = SelectedTagGroup.SxFeederTagGroup;
                    }
                    if (SelectedTag != null)
                    {
                        sxTag = SelectedTag.SxFeederTag;
                    }
                    LoadGroups(sxGroup, sxTag);
                    GridSetFocus();
                }
                // Set on confirmation, whether or not the master file loaded.
                IsImported = true;
            }
        }

        /// <summary>
        /// Enabled only in project mode, while the dialog is open, and when the customization file
        /// exists. The tooltip is reset on each query and names the missing file otherwise.
        /// </summary>
        private bool CanDoImportCommand()
        {
            ImportToolTip = null;
            if (IsOpen && !_isMaster)
            {
                if (TagList.CustomizationExists())
                {
                    return true;
                }
                else
                {
                    ImportToolTip = "Customization file '" + TagList.CustomizationFileName + "' cannot be found.";
                    return false;
                }
            }
            return false;
        }

        private ICommand _exportCommand;

        public ICommand ExportCommand
        {
            get
            {
                if (_exportCommand == null)
                {
                    _exportCommand = new RelayCommand(a => DoExportCommand(), b => CanDoExportCommand());
                }
                return _exportCommand;
            }
        }
        /// <summary>
        /// Runs only in project mode with at least one group. It merges the project's groups and
        /// tags into a freshly loaded master list and writes that list back out.
        /// </summary>
        private void DoExportCommand()
        {
            if (TagList.TagGroups != null && TagList.TagGroups.Count > 0)
            {
                if (!IsMaster)
                {
                    bool yes = DMUtil.DoTaskDialog("", "", "Export and overwrite IDs in master schedule", true) == 1;

                    if (yes)
                    {
                        FeederTagList master = new FeederTagList(Doc, true, false, true);
                        master.Merge(TagList.TagGroups, TagList.Tags, true);
                        master.WriteCustomization();
                    }
                }
            }
        }
        private bool CanDoExportCommand()
        {
            return !_isMaster;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Master mode reads the customization file, and project mode reads the list stored in the
        /// document. The window title is set to match the mode.
        /// </summary>
        private void LoadAll()
        {
            if (_isMaster)
            {
                WindowTitle = "Master Feeder ID Schedule";
                LoadCustomization();
            }
            else
            {
                WindowTitle = "Project Feeder ID Schedule";
                LoadSchema(Doc);
            }
        }

        /// <summary>
        /// Hides the master-only controls and marks the data as imported even when loading fails.
        /// Groups are shown only when LoadCustomization returns true.
        /// </summary>
        private void LoadCustomization(string sxGroup = "", string sxTag = "")
        {
            Clear();
            if (TagList.LoadCustomization(true))
            {
                LoadGroups(sxGroup, sxTag);
                GridSetFocus();
            }
            MasterVisibility = Visibility.Hidden;
            IsImported = true;
        }

        /// <summary>
        /// Deletes the pending removals, saves TagList, and then empties both pending lists, so
        /// HasChanges afterwards depends only on the text comparison.
        /// </summary>
        private void SaveAll()
        {
            TagList.DeleteTags(RemovedTags);
            TagList.Save();
            HiddenModdedTags.Clear();
            RemovedTags.Clear();
        }

        /// <summary>
        /// Marks the data as not imported, shows the master-only controls, and fills the grid only
        /// when TagList has at least one group.
        /// </summary>
        private void LoadSchema(Autodesk.Revit.DB.Document doc, string sxGroup = "", string sxTag = "")
        {
            Clear();
            IsImported = false;
            MasterVisibility = Visibility.Visible;
            if (TagList != null && TagList.TagGroups.Count > 0)
            {
                LoadGroups(sxGroup, sxTag);
                GridSetFocus();
            }
        }
        private void Reload(string sxGroup = "", string sxTag = "")
        {
            Clear();
            if (TagList != null)
            {
                LoadGroups(sxGroup, sxTag);
                GridSetFocus();
            }
        }

        /// <summary>
        /// Setting the value to false and then true raises two notifications, so a binding that
        /// reacts to a change still fires when the value was already true.
        /// </summary>
        private void GridSetFocus()
        {
            DataGridFocus = false;
            DataGridFocus = true;
        }

        /// <summary>
        /// Rebuilds FeederTagGroups in TagList's order. Selecting a group through
        /// SetSelectedTagGroup then loads that group's tags through the SelectedTagGroup setter.
        /// </summary>
        private void LoadGroups(string sxGroupSelect = "", string sxTagSelect = "")
        {
            Clear();            
            if (TagList.TagGroups != null)
            {
                foreach (FeederTagGroupModel group in TagList.TagGroups)
                {
                    FeederTagGroups.Add(group);
                }
                SetSelectedTagGroup(sxGroupSelect);
            }
        }

        /// <summary>
        /// Assigns a new collection each time, which raises FeederTags to the view, and fills it
        /// with the tags whose group index matches the selected group.
        /// </summary>
        private void LoadTags(string sxTagSelect = null)
        {
            FeederTags = new ParentObservableCollection<FeederTagModel>();
            if (SelectedTagGroup != null && TagList.Tags != null && TagList.Tags.Count > 0)
            {
                foreach (FeederTagModel tag in TagList.Tags)
                {
                    if (tag.IxFeederTagGroup == SelectedTagGroup.IxFeederTagGroup)
                    {
                        FeederTags.Add(tag);
                    }
                }
                SetSelectedTag(sxTagSelect);
            }
        }

        /// <summary>
        /// Empties only the collections and the pending lists. The selected group and tag fields
        /// keep their values.
        /// </summary>
        private void Clear()
        {
            RemovedTags.Clear();
            FeederTags.Clear();
            FeederTagGroups.Clear();
            HiddenModdedTags.Clear();            
        }

        /// <summary>
        /// An empty key or a key that matches no group falls back to the first group. With no
        /// groups nothing is selected.
        /// </summary>
        private void SetSelectedTagGroup(string sxGroup = "")
        {
            if (FeederTagGroups != null && FeederTagGroups.Count > 0)
            {
                if(string.IsNullOrEmpty(sxGroup))
                {
                    SelectedTagGroup = FeederTagGroups[0];
                }
                else
                {
                    SelectedTagGroup = FeederTagGroups.Where(a => a.SxFeederTagGroup == sxGroup).FirstOrDefault();
                    if(SelectedTagGroup == null)
                    {
                        SelectedTagGroup = FeederTagGroups[0];
                    }
                }
            }
        }

        /// <summary>
        /// An empty key selects the first tag, while a key that matches no tag sets SelectedTag to
        /// null. Focus is requested again in every case, even when the grid is empty.
        /// </summary>
        private void SetSelectedTag(string sxTag = "")
        {
            if (FeederTags != null && FeederTags.Count > 0)
            {
                if(string.IsNullOrEmpty(sxTag))
                {
                    SelectedTag = FeederTags[0];
                }
                else
                {
                    SelectedTag = FeederTags.Where(a => a.SxFeederTag == sxTag).FirstOrDefault();
                }
            }
            GridSetFocus();
        }
        #endregion
    }
}
