/*
 * Lets the user add, rename, change the graphic of and delete feeder tag groups. The window binds
 * to FeederGroupViewModel and saves and restores its placement. The view model edits a working
 * collection of groups and records deletions in RemovedGroups. It writes nothing to the tag list
 * until OK, which deletes the removed groups and then adds or updates every remaining one. While
 * any group has validation errors, the OK, New, Delete and Edit commands cannot execute. Grid
 * selection and focus are requested by setting SelectedGroup and DataGridFocus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for FeederGroupView.xaml
    /// </summary>
    public partial class FeederGroupView : Window
    {
        FeederGroupViewModel VM { get; set; }

        public FeederGroupView(FeederGroupViewModel vm)
        {
            InitializeComponent();
            VM = vm;
            // The view model is also kept in VM; all of the dialog's behavior lives there.
            this.DataContext = VM;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        /// <summary>
        /// SourceInitialized is raised before the window is first shown, so the saved placement is
        /// applied before it is displayed.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }
        private void gridGroups_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }
    }

    public class FeederGroupViewModel : UIForm.Custom.NotifyDataErrorInfoBase
    {
        /// <summary>
        /// Used only for a new group's default family and for the family picker in Edit.
        /// </summary>
        private Autodesk.Revit.DB.Document doc = null;
        /// <summary>
        /// This constructor leaves TagList null, so OK only closes the dialog and the tag check
        /// before deletion always finds no tags.
        /// </summary>
        public FeederGroupViewModel(System.Collections.Generic.IList<FeederTagGroupModel> groupList, Autodesk.Revit.DB.Document _doc)
        {
            doc = _doc;
            // The groups from groupList are edited as given, with no DeepCopy step as in the other
            // constructor.
            GroupCollection = new UIForm.Custom.ParentObservableCollection<FeederTagGroupModel>(groupList);
            RemovedGroups = new List<FeederTagGroupModel>();
            // Selects the first group, if there is one, and requests grid focus.
            GridSelectRow(0);
        }
        public FeederGroupViewModel(FeederTagList tagList, Autodesk.Revit.DB.Document _doc)
        {
            doc = _doc;
            TagList = tagList;
            GroupCollection = new UIForm.Custom.ParentObservableCollection<FeederTagGroupModel>();
            foreach (var t in tagList.TagGroups)
            {
                // Edits go to these copies. TagList changes only in DoOkCommand, so Cancel leaves
                // it as it was.
                var copyGroup = t.DeepCopy();
                GroupCollection.Add(copyGroup);
            }            
            RemovedGroups = new List<FeederTagGroupModel>();
            GridSelectRow(0);
        }
        /// <summary>
        /// Set only by the constructor that takes a FeederTagList.
        /// </summary>
        FeederTagList TagList { get; set; }
        /// <summary>
        /// True as soon as one group in GroupCollection reports errors, and false for a null or
        /// empty collection. Groups already removed by Delete are not checked.
        /// </summary>
        public bool GroupErrors
        {
            get
            {
                if (GroupCollection != null)
                {
                    foreach (var group in GroupCollection)
                    {
                        if (group.HasErrors)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        private UIForm.Custom.ParentObservableCollection<FeederTagGroupModel> _groupCollection;
        public UIForm.Custom.ParentObservableCollection<FeederTagGroupModel> GroupCollection
        {
            get { return _groupCollection; }
            set
            {
                _groupCollection = value;
                RaisePropertyChanged("GroupCollection");
            }
        }

        /// <summary>
        /// Groups deleted during this session, each held once. OK hands them to
        /// TagList.DeleteGroups.
        /// </summary>
        private IList<FeederTagGroupModel> RemovedGroups { get; set; }

        private FeederTagGroupModel _selectedGroup;
        public FeederTagGroupModel SelectedGroup
        {
            get { return _selectedGroup; }
            set
            {
                _selectedGroup = value;
                RaisePropertyChanged("SelectedGroup");
            }
        }

        private System.Collections.Generic.IList<object> _selectedGroups;
        /// <summary>
        /// Delete and SelectedHasTags cast every item to FeederTagGroupModel in their loops, so any
        /// other item type throws InvalidCastException. Edit uses only the first item and ignores
        /// it when it is not a group.
        /// </summary>
        public System.Collections.Generic.IList<object> SelectedGroups
        {
            get { return _selectedGroups; }
            set
            {
                _selectedGroups = value;
                RaisePropertyChanged("SelectedGroups");
            }
        }

        private bool _dataGridFocus;
        /// <summary>
        /// The setter raises a change on every assignment. GridSetFocus sets this false and then
        /// true, so each request passes through a change to true.
        /// </summary>
        public bool DataGridFocus
        {
            get { return _dataGridFocus; }
            set
            {
                _dataGridFocus = value;
                RaisePropertyChanged("DataGridFocus");
            }
        }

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

        private System.Windows.Input.ICommand _cancelCommand;
        public System.Windows.Input.ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand((a) =>
                    {
                        DoCancelCommand();
                    });
                }
                return _cancelCommand;
            }
        }
        void DoCancelCommand()
        {
            DialogResult = false;
        }

        private System.Windows.Input.ICommand _okCommand;
        public System.Windows.Input.ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand((a) =>
                    {
                        DoOkCommand();
                    }, (a) => CanOkCommand());
                }
                return _okCommand;
            }
        }
        void DoOkCommand()
        {
            //Remove Deleted groups. Add Or Update groups
            if (TagList != null)
            {
                // Deleting first matters when a new group reuses a removed group's index. With
                // groups 1, 2 and 3, deleting 3 and then clicking New gives 3 again (highest
                // remaining is 2, plus 1). Both lists then hold index 3, and the delete runs
                // before the new group is added.
                TagList.DeleteGroups(RemovedGroups, false);
                foreach (var g in GroupCollection)
                {
                    TagList.AddOrUpdateGroup(g);
                }
            }
            DialogResult = true;
        }
        /// <summary>
        /// This is also the can-execute test for New, Delete and Edit, so errors in any group block
        /// all of them until the errors are cleared.
        /// </summary>
        bool CanOkCommand()
        {
            return !GroupErrors;
        }

        private System.Windows.Input.ICommand _newGroupCommand;
        public System.Windows.Input.ICommand NewGroupCommand
        {
            get
            {
                if (_newGroupCommand == null)
                {
                    _newGroupCommand = new RelayCommand((a) =>
                    {
                        DoNewGroupCommand();
                    }, (a) => CanOkCommand());
                }
                return _newGroupCommand;
            }
        }
        void DoNewGroupCommand()
        {
            // The new group gets the next free index, a name not yet in use and the document's
            // default family. It then becomes the selected row, and grid focus is requested.
            FeederTagGroupModel m = new FeederTagGroupModel();
            m.IxFeederTagGroup = GetNextIndex();
            m.Name = MakeNewName();
            m.SetDefaultFamily(doc);
            GroupCollection.Add(m);
            SelectedGroup = m;
            GridSetFocus();
        }

        /// <summary>
        /// Becomes false after the user confirms deleting groups that have tags, so later deletions
        /// in this dialog skip the prompt. Declining leaves it true.
        /// </summary>
        private bool _askDelete = true;
        private System.Windows.Input.ICommand _deleteGroupsCommand;
        public System.Windows.Input.ICommand DeleteGroupsCommand
        {
            get
            {
                if (_deleteGroupsCommand == null)
                {
                    _deleteGroupsCommand = new RelayCommand((a) =>
                    {
                        DoDeleteGroupsCommand();
                    }, (a) => CanOkCommand());
                }
                return _deleteGroupsCommand;
            }
        }
        void DoDeleteGroupsCommand()
        {
            if (SelectedGroups != null && SelectedGroups.Count > 0)
            {
                bool deleteConfirmed = true;
                // Asks only when a selected group has tags in TagList; otherwise the deletion
                // proceeds without a prompt.
                if (_askDelete && SelectedHasTags())
                {
                    int result = DMUtil.DoTaskDialog("Deleting the group will delete all feeder IDs in the group.", "",
                        "Delete the group and feeder IDs", "Do not delete the group and feeder IDs", 2, false);
                    // Only a result of 1 confirms; any other result leaves the groups in place.
                    deleteConfirmed = (result == 1);
                    _askDelete = !deleteConfirmed;
                }
                if (deleteConfirmed)
                {
                    // Copying the selection first means GroupCollection is not changed while
                    // SelectedGroups is being enumerated. Removing before adding keeps each group
                    // in the copy once.
                    List<FeederTagGroupModel> delGroupList = new List<FeederTagGroupModel>();
                    foreach (FeederTagGroupModel g in SelectedGroups)
                    {
                        delGroupList.Remove(g);
                        delGroupList.Add(g);
                    }
                    foreach (FeederTagGroupModel g in delGroupList)
                    {
                        g.ClearErrors();
                        GroupCollection.Remove(g);
                        // Removing before adding keeps each group in RemovedGroups only once.
                        RemovedGroups.Remove(g);
                        RemovedGroups.Add(g);
                    }
                    // After the removal, selection returns to the first remaining row, if any.
                    GridSelectRow(0);
                }
            }
        }

        private System.Windows.Input.ICommand _editGroupCommand;
        public System.Windows.Input.ICommand EditGroupCommand
        {
            get
            {
                if (_editGroupCommand == null)
                {
                    _editGroupCommand = new RelayCommand((a) =>
                    {
                        DoEditGroupCommand();
                    }, (a) => CanOkCommand());
                }
                return _editGroupCommand;
            }
        }
        /// <summary>
        /// Opens the family picker for the first selected group only. The graphic and type are
        /// written back only if the picker is accepted; a failed Load or a cancel changes nothing.
        /// </summary>
        void DoEditGroupCommand()
        {
            if (SelectedGroups != null && SelectedGroups.Count > 0)
            {
                FeederTagGroupModel first = SelectedGroups.First() as FeederTagGroupModel;
                if (first != null)
                {
                    IdChangeFamilyModel model = new IdChangeFamilyModel(doc, false);
                    // Load runs inside a Caches scope that is disposed before the picker is shown.
                    using (new OneLineDiagram.Caches())
                    {
                        if (!model.Load())
                            return;
                    }
                    // When the stored graphic is not found, the user is told and the model's
                    // default selection is shown instead.
                    if (!model.SelectByFile(first.FeederIdGraphic, first.FeederIdType))
                    {
                        DMUtil.MessageBox("Cannot find " + first.FeederIdGraphic + " in customization.\n\nA default graphic will be selected instead.");
                    }
                    ChangeFamilyViewModel vieww = new ChangeFamilyViewModel(model);
                    OLD_ChangeFamily view = new OLD_ChangeFamily(vieww);
                    if (!view.ShowDialog().GetValueOrDefault())
                    {
                        return;
                    }
                    // A picker with no selected graphic leaves FeederIdGraphic null.
                    first.FeederIdGraphic = model.SelectedGraphic?.File;
                    first.FeederIdType = model.SelectedType;
                }
            }
        }

        /// <summary>
        /// An iRow of -1 selects the last row, and 0 to Count-1 selects that row. Count or more
        /// leaves the selection unchanged, and any other negative value makes ElementAt throw.
        /// Focus is requested in every case, even for an empty collection.
        /// </summary>
        void GridSelectRow(int iRow)
        {
            if (GroupCollection.Count > 0)
            {
                if (iRow == -1)
                {
                    SelectedGroup = GroupCollection[GroupCollection.Count - 1];
                }
                else if (iRow < GroupCollection.Count)
                {
                    SelectedGroup = GroupCollection.ElementAt(iRow);
                }
            }
            GridSetFocus();
        }

        void GridSetFocus()
        {
            DataGridFocus = false;
            DataGridFocus = true;
        }

        /// <summary>
        /// Returns "General" unless that name is taken, and then the first free "General(n)". For
        /// example, with General and General(1) in use the result is General(2). The comparison is
        /// case-sensitive.
        /// </summary>
        string MakeNewName()
        {
            string sName = "General";
            List<string> names = GroupCollection.Select(a => a.Name).ToList();
            if (names != null && names.Count > 0)
            {
                int ixIndex = 1;
                while (names.Contains(sName))
                {
                    sName = "General" + "(" + ixIndex.ToString() + ")";
                    ++ixIndex;
                }
            }
            return sName;
        }

        /// <summary>
        /// Returns one more than the highest index in use, or 1 when there are no groups. For
        /// example, indices 2 and 5 give 6, and gaps are never filled.
        /// </summary>
        int GetNextIndex()
        {
            int iNextIndex = 1;
            foreach (var model in GroupCollection)
            {
                if (model.IxFeederTagGroup >= iNextIndex)
                {
                    iNextIndex = model.IxFeederTagGroup + 1;
                }
            }
            return iNextIndex;
        }

        /// <summary>
        /// Matches tags to the selected groups by IxFeederTagGroup. Returns false when nothing is
        /// selected or TagList holds no tags.
        /// </summary>
        bool SelectedHasTags()
        {
            if (this.SelectedGroups != null && this.SelectedGroups.Count > 0 && TagList != null &&
                TagList.Tags != null && TagList.Tags.Count > 0)
            {
                foreach (FeederTagGroupModel group in SelectedGroups)
                {
                    if (TagList.Tags.Any(a => a.IxFeederTagGroup == group.IxFeederTagGroup))
                        return true;
                }
            }
            return false;
        }
    }//end class
}
