/*
 * Edits the feeder graphics definition file in the customization folder. The file is tab-separated
 * text with a META row, TYPE rows for groups, and GRAPHIC rows that tie a graphic name and file to
 * a group id. The constructor reads the file into GroupList and into GroupGraphicsDictionary,
 * which holds one collection of graphics per group id. It then snapshots the regenerated text so
 * HasChanges can compare against it. Selecting a group points GraphicsList at that group's
 * collection in the dictionary, so the graphic commands edit the dictionary directly. The OK
 * command rewrites the whole file from these collections, using the same three section writers
 * that build the snapshot.
 */
using static ZallaNix.OneLineDiagram.FeederGraphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Group = ZallaNix.OneLineDiagram.FeederGraphics.Group;
using static ZallaNix.OneLineDiagram.FeederGraphics.Group;
using System.IO;
using Autodesk.Revit.DB;
using System.Collections.ObjectModel;
using ZallaNix.Customization;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Backs the feeder graphics dialog: a grid of groups, a grid of the selected group's graphics,
    /// add, delete, move and browse commands, and OK, which saves. Each command's can-execute only
    /// checks that something is selected; index limits are checked inside the actions themselves.
    /// </summary>
    public class FileOneLineFeederViewModel : ViewModelBase
    {
        #region Fields Properties

        /// <summary>
        /// The private setter is never called in this class, so reading and writing always use this
        /// one path.
        /// </summary>
        public string FilePath { get; private set; } = Path.Combine(UserOptions.CustomizationPath(), "dme-feeders.txt");

        /// <summary>
        /// Holds the text built from the collections right after loading; HasChanges compares the
        /// current text against it.
        /// </summary>
        private readonly string _loadedText;

        /// <summary>
        /// True when the file exists but could not be read. It keeps OK disabled, so a failed read
        /// is never followed by overwriting the file with the empty collections. A missing file is
        /// not a failure and simply starts an empty editor.
        /// </summary>
        private readonly bool _loadFailed;

        #endregion

        #region Dictionaries
        /// <summary>
        /// Maps each group id to the graphic rows that name it. Keys can exist for ids that have no
        /// TYPE row, because graphics are stored under their own GroupId. The writer emits every
        /// entry, so such rows survive a save.
        /// </summary>
        public Dictionary<int, ObservableCollection<OneLineFeederGraphicsModel>> GroupGraphicsDictionary { get; private set; } = new Dictionary<int, ObservableCollection<OneLineFeederGraphicsModel>>();
        #endregion

        #region Constructor
        /// <summary>
        /// Order matters here. Reading must come first because it creates GroupList, which
        /// SetSelectedGroup and FileText use. Selecting the first group then replaces whatever
        /// GraphicsList the reader left behind with that group's collection.
        /// </summary>
        public FileOneLineFeederViewModel(Document doc)
        {
            Doc = doc;
            // ReadFeederTextFile returns false both for a missing file and for an exception, so
            // the File.Exists check tells the two cases apart.
            _loadFailed = !ReadFeederTextFile() && File.Exists(FilePath);
            SetSelectedGroup();
            _loadedText = FileText();
        }

        /// <summary>
        /// Builds the file contents in memory with the same writers WriteFeederTextFile uses, so
        /// the snapshot and the saved file share one format.
        /// </summary>
        private string FileText()
        {
            using (var str = new StringWriter())
            {
                WriteMetaSection(str);
                WriteGroupSection(str);
                WriteGraphicSection(str);

                return str.ToString();
            }
        }

        /// <summary>
        /// Regenerates the full text on each read. Any change to names, ids, types, file names or
        /// order shows up, while a change that was undone reports no change.
        /// </summary>
        public bool HasChanges => FileText() != _loadedText;
        #endregion

        #region Event Handlers for focus management
        /// <summary>
        /// Raised after button commands and on group selection, so the view can move keyboard focus
        /// back to the matching grid; nothing happens when no handler is attached.
        /// </summary>
        public event Action RequestFocusOnGroupGrid;
        public event Action RequestFocusOnGraphicGrid;
        #endregion

        #region Public Properties
        private bool? _dialogResult = null;

        private OneLineFeederGraphicsGroupModel _selectedGroup = null;

        private OneLineFeederGraphicsModel _selectedGraphic = null;

        private ObservableCollection<OneLineFeederGraphicsGroupModel> _groupList = null;

        private ObservableCollection<OneLineFeederGraphicsModel> _graphicsList = null;

        private ObservableCollection<string> _groupTypeNames = null;

        public Document Doc { get; set; }
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged(nameof(DialogResult));
            }
        }

        public OneLineFeederGraphicsModel SelectedGraphic
        {
            get { return _selectedGraphic; }
            set 
            {
                _selectedGraphic = value;
                RaisePropertyChanged(nameof(SelectedGraphic));
                
            }
        }

        public ObservableCollection<OneLineFeederGraphicsModel> GraphicsList
        {
            get { return _graphicsList; }
            set
            {
                _graphicsList = value;
                RaisePropertyChanged(nameof(GraphicsList));
            }
        }

        /// <summary>
        /// Built once, on first read, from the description of every GroupType value in declaration
        /// order. These are the same strings ParseGroupType matches and GroupName writes.
        /// </summary>
        public ObservableCollection<string> GroupTypeNames
        {
            get
            {
                if (_groupTypeNames == null)
                {
                    _groupTypeNames = new ObservableCollection<string>();
                    var levels = Enum.GetValues(typeof(GroupType));
                    foreach (GroupType level in levels)
                    {
                        _groupTypeNames.Add(level.GetDescription());
                    }
                }
                return _groupTypeNames;
            }
        }

        /// <summary>
        /// Setting a group swaps GraphicsList to that group's collection before the change is
        /// announced, so bindings see the new graphics together with the new group. Null clears
        /// GraphicsList to a fresh empty collection.
        /// </summary>
        public OneLineFeederGraphicsGroupModel SelectedGroup
        {
            get { return _selectedGroup; }
            set
            {
                _selectedGroup = value;
                SetGraphicsFromGroup(_selectedGroup);
                RaisePropertyChanged(nameof(SelectedGroup));
                RequestFocusOnGroupGrid?.Invoke();
            }
        }

        public ObservableCollection<OneLineFeederGraphicsGroupModel> GroupList
        {
            get { return _groupList; }
            set
            {
                _groupList = value;
                RaisePropertyChanged(nameof(GroupList));
            }
        }

        /// <summary>
        /// Checks every group but only the graphics of the selected group; graphics in other
        /// groups' collections are not included. A null list counts as having no errors.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return (GroupList?.Any(a => a.HasErrors) ?? false)
                    || (GraphicsList?.Any(a => a.HasErrors) ?? false);
            }
        }

        #endregion

        #region OK Command
        private ICommand _cmdOK;
        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(
                        p => OkClick(),
                        f => CanOKClick());
                }
                return _cmdOK;
            }
        }

        /// <summary>
        /// OK stays disabled while any checked row has a validation error or while the existing
        /// file failed to load.
        /// </summary>
        private bool CanOKClick()
        {
            return !HasErrors && !_loadFailed;
        }

        private void OkClick()
        {
            // DialogResult is set only when the write succeeds.
            if (WriteFeederTextFile())
            {
                DialogResult = true;
            }
        }
        #endregion

        #region Graph Command
        /// <summary>
        /// Runs the action, then asks the view to refocus the graphics grid, so focus returns there
        /// after a button command.
        /// </summary>
        private void GraphicsGridButtonCommand(Action commandAction)
        {
            commandAction.Invoke();
            RequestFocusOnGraphicGrid?.Invoke();
        }

        /// <summary>
        /// Same pattern as GraphicsGridButtonCommand, but refocuses the group grid.
        /// </summary>
        private void GroupsGridButtonCommand(Action commandAction)
        {
            commandAction.Invoke();
            RequestFocusOnGroupGrid?.Invoke();
        }

        private ICommand _addGroupCommand;

        private ICommand _deleteGroupCommand;

        private ICommand _moveUpGroupCommand;

        private ICommand _moveDownGroupCommand;

        private ICommand _addGraphicCommand;
        private ICommand _deleteGraphicCommand;
        private ICommand _moveUpGraphicCommand;
        private ICommand _moveDownGraphicCommand;

        #region Groups Command
        public ICommand AddGroupCommand
        {
            get
            {
                if (_addGroupCommand == null)
                {
                    _addGroupCommand = new RelayCommand(
                        p => GroupsGridButtonCommand(AddGroup));
                }
                return _addGroupCommand;
            }
        }

        /// <summary>
        /// A new group takes an id one past every id in use, a name made unique among groups, and
        /// the OCP type. An empty collection is registered in the dictionary at once, so selecting
        /// the group finds its entry and later graphics land in that same collection. In the
        /// initializer Name is set before FuncIsNameUnique, so its first validation checks only for
        /// an empty name.
        /// </summary>
        private void AddGroup()
        {
            var group = new OneLineFeederGraphicsGroupModel()
            {
                Id = GetNextGroupId(),
                Name = GetUniqueGroupName("New Group"),
                Group = GroupType.OCP,
                FuncIsNameUnique = this.IsGroupNameUnique
            };
            GroupList.Add(group);
            GroupGraphicsDictionary.Add(group.Id, new ObservableCollection<OneLineFeederGraphicsModel>());
            
            // Selecting the new group also points GraphicsList at its empty collection.
            SelectedGroup = group;
        }

        public ICommand DeleteGroupCommand
        {
            get
            {
                if (_deleteGroupCommand == null)
                {
                    _deleteGroupCommand = new RelayCommand(
                        p => GroupsGridButtonCommand(DeleteGroup),
                        f => CanDeleteGroup());
                }
                return _deleteGroupCommand;
            }
        }

        private bool CanDeleteGroup()
        {
            return SelectedGroup != null;
        }

        /// <summary>
        /// After removal the previous row is selected. Deleting index 3 selects index 2; deleting
        /// index 0 turns the index into 1, so the new first row, index 0, is selected. The group's
        /// graphics are dropped from the dictionary with it, so they are not written on save.
        /// </summary>
        private void DeleteGroup()
        {
            if (SelectedGroup != null)
            {
                int deletedIndex = GroupList.IndexOf(SelectedGroup);
                GroupGraphicsDictionary.Remove(SelectedGroup.Id);
                GroupList.Remove(SelectedGroup);
                if (GroupList.Count > 0)
                {
                    deletedIndex = deletedIndex > 0 ? deletedIndex : 1;
                    SelectedGroup = GroupList[deletedIndex - 1];
                }
                else
                {
                    SelectedGroup = null;
                }
            }
        }

        public ICommand MoveUpGroupCommand
        {
            get
            {
                if (_moveUpGroupCommand == null)
                {
                    _moveUpGroupCommand = new RelayCommand(
                        p => GroupsGridButtonCommand(MoveUpGroup),
                        f => CanMoveUpGroup());
                }
                return _moveUpGroupCommand;
            }
        }

        /// <summary>
        /// Only checks for a selection; moving the top row is turned into a no-op inside
        /// MoveUpGroup.
        /// </summary>
        private bool CanMoveUpGroup()
        {
            return SelectedGroup != null;
        }

        /// <summary>
        /// The order of GroupList is the order of the TYPE rows in the saved file.
        /// </summary>
        private void MoveUpGroup()
        {
            if (SelectedGroup != null)
            {
                int currentIndex = GroupList.IndexOf(SelectedGroup);
                if (currentIndex > 0)
                {
                    GroupList.Move(currentIndex, currentIndex - 1);
                    RaisePropertyChanged(nameof(SelectedGraphic));
                }
            }
        }

        public ICommand MoveDownGroupCommand
        {
            get
            {
                if (_moveDownGroupCommand == null)
                {
                    _moveDownGroupCommand = new RelayCommand(
                        p => GroupsGridButtonCommand(MoveDownGroup),
                        f => CanMoveDownGroup());
                }
                return _moveDownGroupCommand;
            }
        }

        /// <summary>
        /// Only checks for a selection; moving the last row is turned into a no-op inside
        /// MoveDownGroup.
        /// </summary>
        private bool CanMoveDownGroup()
        {
            return SelectedGroup != null;
        }

        private void MoveDownGroup()
        {
            if (SelectedGroup != null)
            {
                int currentIndex = GroupList.IndexOf(SelectedGroup);
                if (currentIndex < GroupList.Count - 1)
                {
                    GroupList.Move(currentIndex, currentIndex + 1);
                    RaisePropertyChanged(nameof(SelectedGroup));
                 }
            }
        }
        #endregion

        #region Graphics Command
        public ICommand AddGraphicCommand
        {
            get
            {
                if (_addGraphicCommand == null)
                {
                    _addGraphicCommand = new RelayCommand(
                        p => GraphicsGridButtonCommand(AddGraphic));
                }
                return _addGraphicCommand;
            }
        }


        /// <summary>
        /// Does nothing without a selected group. With a graphic selected, the new graphic copies
        /// its file and takes a numbered variant of its name: copying "Breaker" gives "Breaker (1)"
        /// when that name is free. Otherwise the new graphic is "New Graphic" with an empty file.
        /// Names are made unique only against GraphicsList, which holds the selected group's
        /// graphics.
        /// </summary>
        public void AddGraphic()
        {
            if (SelectedGroup != null)
            {
                OneLineFeederGraphicsModel newGraphic = null;

                if(SelectedGraphic != null)
                {
                    newGraphic = new OneLineFeederGraphicsModel()
                    {
                        Name = GetUniqueGraphicName(SelectedGraphic.Name),
                        GroupId = SelectedGroup.Id,
                        FileName = SelectedGraphic.FileName,
                        FuncIsNameUnique = this.IsGraphicNameUnique
                    };
                }
                else
                {
                    newGraphic = new OneLineFeederGraphicsModel()
                    {
                        Name = GetUniqueGraphicName("New Graphic"),
                        GroupId = SelectedGroup.Id,
                        FileName = "",
                        FuncIsNameUnique = this.IsGraphicNameUnique
                    };
                }

                // Adds into the group's collection in the dictionary. When the group had no entry,
                // as with a group read from a file with no GRAPHIC rows, it creates the entry and
                // repoints GraphicsList to it.
                AddToDictionaryAndList(newGraphic);
                SelectedGraphic = newGraphic;
                RaisePropertyChanged(nameof(GraphicsList));
            }
        }

        public ICommand DeleteGraphicCommand
        {
            get
            {
                if (_deleteGraphicCommand == null)
                {
                    _deleteGraphicCommand = new RelayCommand(
                        p => GraphicsGridButtonCommand(DeleteGraphic),
                        f => CanDeleteGraphic());
                }
                return _deleteGraphicCommand;
            }
        }

        private bool CanDeleteGraphic()
        {
            return SelectedGraphic != null;
        }

        /// <summary>
        /// Removes the graphic from its group's collection in the dictionary and from GraphicsList;
        /// when GraphicsList is that same collection, the second removal finds nothing. Selection
        /// then moves to the previous row, the same way DeleteGroup does it.
        /// </summary>
        public void DeleteGraphic()
        {
            if (SelectedGraphic != null)
            {
                int deletedIndex = GraphicsList.IndexOf(SelectedGraphic);
                GroupGraphicsDictionary[SelectedGraphic.GroupId].Remove(SelectedGraphic);
                GraphicsList.Remove(SelectedGraphic);
                if (GraphicsList.Count > 0)
                {
                    deletedIndex = deletedIndex > 0 ? deletedIndex : 1;
                    SelectedGraphic = GraphicsList[deletedIndex - 1];
                }
                else
                {
                    SelectedGraphic = null;
                }
            }
        }

        public ICommand MoveUpGraphicCommand
        {
            get
            {
                if (_moveUpGraphicCommand == null)
                {
                    _moveUpGraphicCommand = new RelayCommand(
                        p => GraphicsGridButtonCommand(MoveUpGraphic),
                        f => CanMoveUpGraphic());
                }
                return _moveUpGraphicCommand;
            }
        }

        private bool CanMoveUpGraphic()
        {
            return SelectedGraphic != null;
        }

        /// <summary>
        /// The order within a group's collection is the order of its GRAPHIC rows when written.
        /// </summary>
        private void MoveUpGraphic()
        {
            if (SelectedGraphic != null)
            {
                int currentIndex = GraphicsList.IndexOf(SelectedGraphic);
                if (currentIndex > 0)
                {
                    GraphicsList.Move(currentIndex, currentIndex - 1);
                    RaisePropertyChanged(nameof(SelectedGraphic));
                }
            }
        }

        public ICommand MoveDownGraphicCommand
        {
            get
            {
                if (_moveDownGraphicCommand == null)
                {
                    _moveDownGraphicCommand = new RelayCommand(
                        p => GraphicsGridButtonCommand(MoveDownGraphic),
                        f => CanMoveDownGraphic());
                }
                return _moveDownGraphicCommand;
            }
        }

        private bool CanMoveDownGraphic()
        {
            return SelectedGraphic != null;
        }

        private void MoveDownGraphic()
        {
            if (SelectedGraphic != null)
            {
                int currentIndex = GraphicsList.IndexOf(SelectedGraphic);
                if (currentIndex < GraphicsList.Count - 1)
                {
                    GraphicsList.Move(currentIndex, currentIndex + 1);
                    RaisePropertyChanged(nameof(SelectedGraphic));
                }
            }
        }

        private ICommand _browseGraphicCommand;

        public ICommand BrowseGraphicCommand
        {
            get
            {
                if (_browseGraphicCommand == null)
                {
                    _browseGraphicCommand = new RelayCommand(
                        p => BrowseGraphic(),
                        f => CanBrowseGraphic());
                }
                return _browseGraphicCommand;
            }
        }

        private bool CanBrowseGraphic()
        {
            return SelectedGraphic != null;
        }

        /// <summary>
        /// The folder and extension are dropped, so FileName keeps only the bare file name. Name is
        /// overwritten with a name derived from it, which runs name validation again.
        /// </summary>
        private void BrowseGraphic()
        {
            if (SelectedGraphic != null)
            {
                if (DMUtil.SelectGraphicFile(out string filePath))
                {
                    filePath = Path.GetFileNameWithoutExtension(filePath);
                    SelectedGraphic.FileName = filePath;
                    SelectedGraphic.Name = GenerateNameFromFileName(filePath);
                    RequestFocusOnGraphicGrid?.Invoke();
                }
            }
        }
        #endregion
        #endregion

        #region Validation
        /// <summary>
        /// Compares trimmed names across all groups, so "Main" and "Main " count as the same name.
        /// The model being validated is normally already in GroupList, so one match is allowed and
        /// two or more mean a duplicate.
        /// </summary>
        public bool IsGroupNameUnique(string name)
        {
            string trimmedName = name.Trim();
            return GroupList.Count(a => a.Name.Trim() == trimmedName) <= 1;
        }

        /// <summary>
        /// Same rule as IsGroupNameUnique, but only within GraphicsList, so equal names in
        /// different groups are accepted.
        /// </summary>
        public bool IsGraphicNameUnique(string name)
        {
            string trimmedName = name.Trim();
            return GraphicsList.Count(a => a.Name.Trim() == trimmedName) <= 1;
        }

        /// <summary>
        /// Example: "Fuse_Block-ANSI" becomes "Fuse Block ANSI", the all-capitals word is removed,
        /// and the result is "Fuse Block". Single capital letters are whole words too and are
        /// removed. A name made only of capital words ends up empty, which the Name setter reports
        /// as an error.
        /// </summary>
        private string GenerateNameFromFileName(string fileName)
        {
            // Handle null or empty file names
            if (string.IsNullOrEmpty(fileName))
                return "";

            // Replace underscores, hyphens and periods with spaces
            string name = fileName.Replace("_", " ").Replace("-", " ").Replace(".", " ");

            // Remove whole words written entirely in capitals (e.g., "NEC", "UL")
            name = Regex.Replace(name, @"\b[A-Z]+\b", "");

            // Collapse repeated spaces left by the removals
            name = Regex.Replace(name, @"\s+", " ").Trim();

            return name;
        }

        /// <summary>
        /// Returns the name unchanged when no graphic in GraphicsList has exactly that name;
        /// otherwise it returns a numbered variant. Example: for "Breaker (2)" while "Breaker (2)"
        /// and "Breaker (4)" exist, the base "Breaker" is found, the highest number among names
        /// starting with it is 4, and the result is "Breaker (5)".
        /// </summary>
        private string GetUniqueGraphicName(string name)
        {
            if (GraphicsList == null || GraphicsList.Count == 0)
            {
                return name; // No existing names, return the original
            }

            // Only change the name when it is already taken
            if (GraphicsList.Any(g => g.Name == name))
            {
                int maxNumber = 0;
                var regex = new Regex(@"\((\d+)\)$");

                // Check and increment the number in parentheses if present
                var match = regex.Match(name);
                if (match.Success)
                {
                    name = name.Substring(0, match.Index).Trim();
                    foreach (var graphic in GraphicsList)
                    {
                        // StartsWith also matches longer names such as "Breakers (9)", whose
                        // number then counts toward the maximum; the loop below still ensures the
                        // returned name is free.
                        if (graphic.Name.StartsWith(name))
                        {
                            Match graphicMatch = regex.Match(graphic.Name);
                            if (graphicMatch.Success)
                            {
                                int number = int.Parse(graphicMatch.Groups[1].Value);
                                if (number > maxNumber)
                                {
                                    maxNumber = number;
                                }
                            }
                        }
                    }
                }
                // Without a trailing number maxNumber is still 0 here, so the search starts at 1.
                // With "Breaker" and "Breaker (1)" both taken, the result is "Breaker (2)".
                maxNumber++;

                // Find the next available number
                while (GraphicsList.Where(g => g.Name == $"{name} ({maxNumber})").Any())
                {
                    maxNumber++;
                }

                // Append the incremented number in parentheses
                return $"{name} ({maxNumber})";
            }
            else
            {
                return name; // Return the original name if no conflicts
            }
        }

        /// <summary>
        /// Unlike the graphic version, it ignores any number already in the name and tries " (1)",
        /// " (2)" and so on until one is free. With "New Group" and "New Group (1)" present, the
        /// result is "New Group (2)".
        /// </summary>
        private string GetUniqueGroupName(string name)
        {
            if (GroupList == null || GroupList.Count == 0)
            {
                return name; // No existing names, return the original
            }

            // Only change the name when it is already taken
            if (GroupList.Any(g => g.Name == name))
            {
                int i = 1;
                while (GroupList.Where(g => g.Name == $"{name} ({i})").Any())
                {
                    i++;
                }
                return $"{name} ({i})";
            }
            else
            {
                return name; // Return the original name if no conflicts
            }
        }

        /// <summary>
        /// Example: groups with ids 1 and 2, plus graphics keyed to 1 and 5, give 6. With nothing
        /// loaded the result is 1.
        /// </summary>
        private int GetNextGroupId()
        {
            // Graphics whose group id has no TYPE row keep their id in the dictionary, so it is
            // counted too.
            int maxId = GroupGraphicsDictionary.Count == 0 ? 0 : GroupGraphicsDictionary.Keys.Max();
            if(GroupList == null || GroupList.Count == 0)
            {
                return maxId + 1;
            }
            return Math.Max(GroupList.Max(g => g.Id), maxId) + 1;
        }

        /// <summary>
        /// Without an argument it selects the first group. With no groups it leaves the selection
        /// and GraphicsList as they are.
        /// </summary>
        private void SetSelectedGroup(OneLineFeederGraphicsGroupModel groupModel = null)
        {
            if (GroupList != null && GroupList.Count > 0)
            {
                if(groupModel == null)
                {
                    SelectedGroup = GroupList[0];
                }
                else
                {
                    SelectedGroup = groupModel;
                }
                
            }
            
        }

        /// <summary>
        /// GraphicsList becomes the very collection stored in the dictionary, so adds, removes and
        /// moves made through it change what gets saved. A group with no entry gets a detached
        /// empty collection until AddToDictionaryAndList registers one.
        /// </summary>
        private void SetGraphicsFromGroup(OneLineFeederGraphicsGroupModel groupModel)
        {
            GraphicsList = new ObservableCollection<OneLineFeederGraphicsModel>();
            if (groupModel != null && GroupGraphicsDictionary != null)
            {
                if(GroupGraphicsDictionary.TryGetValue(groupModel.Id, out var graphics))
                {
                    GraphicsList = graphics;
                }
            }
        }

        /// <summary>
        /// While reading, a GRAPHIC row whose name already exists exactly in its group is dropped,
        /// and the first row is kept. The first graphic for a new group id creates that entry and
        /// also becomes the shown GraphicsList. The constructor's SetSelectedGroup afterwards is
        /// what leaves GraphicsList matching the selected group.
        /// </summary>
        private void AddToDictionaryAndList(OneLineFeederGraphicsModel graphicModel)
        {
            if (graphicModel == null) 
                return;
            if(GroupGraphicsDictionary.TryGetValue(graphicModel.GroupId, out var graphics))
            {
                // check if all the graphics do not have the same name
                if (graphics.Where(g => g.GroupId == graphicModel.GroupId).All(g => g.Name != graphicModel.Name))
                {
                    graphics.Add(graphicModel);
                }
            }
            else
            {
                graphics = new ObservableCollection<OneLineFeederGraphicsModel> { graphicModel} ;
                GroupGraphicsDictionary.Add(graphicModel.GroupId, graphics);
                GraphicsList = graphics;
            }
        }
        #endregion

        #region Reading/Writing File

        /// <summary>
        /// Header rows begin with '*', and the reader ignores them, as it does the META row; only
        /// TYPE and GRAPHIC rows are read back.
        /// </summary>
        private void WriteMetaSection(TextWriter sw) 
        {
            sw.WriteLine("*META\tVERSION");
            sw.WriteLine("META\t1");
        }

        /// <summary>
        /// Writes groups in GroupList order. The PARTTYPE column is GroupName, the GroupType
        /// description, which ParseGroupType turns back into the enum. Group names are written
        /// untrimmed, unlike graphic names.
        /// </summary>
        private void WriteGroupSection(TextWriter sw)
        {
            sw.WriteLine("*TYPE\tID\tNAME\tPARTTYPE");
            foreach (var group in GroupList)
            {
                sw.WriteLine($"TYPE\t{group.Id}\t{group.Name}\t{group.GroupName}");
            }
        }

        /// <summary>
        /// Writes every dictionary entry, including those for ids with no TYPE row. Graphics
        /// therefore come out grouped by id in the dictionary's enumeration order, not in GroupList
        /// order.
        /// </summary>
        private void WriteGraphicSection(TextWriter sw)
        {
            sw.WriteLine("*GRAPHIC\tNAME\tFILE\tTYPE");
            foreach (var kvp in GroupGraphicsDictionary)
            {
                foreach (var graphic in kvp.Value)
                {
                    sw.WriteLine($"GRAPHIC\t{graphic.Name.Trim()}\t{graphic.FileName.Trim()}\t{graphic.GroupId}");
                }
            }
        }

        /// <summary>
        /// The StreamWriter replaces the file's contents. Any exception while opening or writing is
        /// caught and reported only as false.
        /// </summary>
        private bool WriteFeederTextFile()
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(FilePath))
                {
                    WriteMetaSection(sw);
                    WriteGroupSection(sw);
                    WriteGraphicSection(sw);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The collections are replaced before the existence check, so a missing file leaves an
        /// empty list and dictionary. Rows are handled in file order. A TYPE row whose id is
        /// already in GroupList is skipped, and a row that fails parsing is ignored rather than
        /// failing the whole read.
        /// </summary>
        private bool ReadFeederTextFile()
        {
            GroupList = new ObservableCollection<OneLineFeederGraphicsGroupModel>();
            GraphicsList = new ObservableCollection<OneLineFeederGraphicsModel>();
            GroupGraphicsDictionary = new Dictionary<int, ObservableCollection<OneLineFeederGraphicsModel>>();

            if (!File.Exists(FilePath))
            {
                return false;
            }
            try
            {
                // An exception from the read or from building models returns false, and whatever
                // was added before it stays in the collections.
                string[] lines = File.ReadAllLines(FilePath);
                foreach (string line in lines)
                {
                    // The prefix tests only route the row; the parsers then require the first
                    // field to equal the keyword exactly, so a first field such as TYPEX is
                    // rejected there.
                    if (line.StartsWith("TYPE"))
                    {
                        OneLineFeederGraphicsGroupModel groupModel = null;
                        if (ParseGroupModel(line, out groupModel))
                        {
                            if (GroupList.All(g => g.Id != groupModel.Id))
                            {
                                GroupList.Add(groupModel);
                            }
                        }
                    }
                    else if (line.StartsWith("GRAPHIC"))
                    {
                        OneLineFeederGraphicsModel graphicModel = null;
                        if (ParseGraphicModel(line, out graphicModel))
                        {
                            AddToDictionaryAndList(graphicModel);
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Needs exactly four tab-separated fields, each passed through
        /// OneLineDiagram.RemoveQuotes. The name must be non-empty and the group id must parse as
        /// an integer; the file field may be empty. Example: the fields GRAPHIC, Breaker, brk1 and
        /// 3 yield a graphic named Breaker in group 3.
        /// </summary>
        private bool ParseGraphicModel(string line, out OneLineFeederGraphicsModel parsedModel)
        {
            parsedModel = null;

            if (string.IsNullOrEmpty(line))
                return false;

            string[] segs = line.Split('\t').Select(s => OneLineDiagram.RemoveQuotes(s)).ToArray();
            if (segs != null && segs.Length == 4)
            {
                if (segs[0] == "GRAPHIC")
                {
                    string name = segs[1];
                    if (String.IsNullOrEmpty(name))
                    {
                        return false;
                    }
                    string file = segs[2];
                    int groupId;
                    if (int.TryParse(segs[3], out groupId))
                    {
                        parsedModel = new OneLineFeederGraphicsModel()
                        {
                            Name = name,
                            FileName = file,
                            GroupId = groupId,
                            FuncIsNameUnique = this.IsGraphicNameUnique
                        };
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same four-field layout as GRAPHIC rows: TYPE, an integer id, a non-empty name
        /// and a type description. An unknown description does not reject the row, because
        /// ParseGroupType falls back to OTHER.
        /// </summary>
        private bool ParseGroupModel(string line, out OneLineFeederGraphicsGroupModel parsedModel)
        {
            parsedModel = null;

            if (string.IsNullOrEmpty(line))
                return false;

            string[] segs = line.Split('\t').Select(s => OneLineDiagram.RemoveQuotes(s)).ToArray();
            if (segs != null && segs.Length == 4)
            {
                if (segs[0] == "TYPE")
                {
                    int id;
                    if (!int.TryParse(segs[1], out id))
                    {
                        return false;
                    }

                    string name = segs[2];
                    if (String.IsNullOrEmpty(name))
                    {
                        return false;
                    }

                    GroupType type = ParseGroupType(segs[3]);
                    parsedModel = new OneLineFeederGraphicsGroupModel()
                    {
                        Id = id,
                        Name = name,
                        Group = type,
                        FuncIsNameUnique = this.IsGroupNameUnique
                    };
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the text against each GroupType description exactly, case included; empty or
        /// unmatched text gives OTHER.
        /// </summary>
        private GroupType ParseGroupType(string groupTypeString)
        {
            if (!string.IsNullOrEmpty(groupTypeString))
            {
                var levels = Enum.GetValues(typeof(GroupType));
                foreach (GroupType level in levels)
                {
                    if (level.GetDescription() == groupTypeString)
                    {
                        return level;
                    }
                }
            }
            return GroupType.OTHER;
        }

        #endregion
    }



    /// <summary>
    /// Represents one GRAPHIC row: a display name, a file name and the id of the group it belongs
    /// to. Name is validated on every assignment. FuncIsNameUnique is supplied by the view model;
    /// both constructors here leave it null, in which case only emptiness is checked.
    /// </summary>
    public class OneLineFeederGraphicsModel : NotifyDataErrorInfoBase
    {
        public OneLineFeederGraphicsModel() { }
        /// <summary>
        /// Copies the name, group id and file from the given OneLine without setting
        /// FuncIsNameUnique.
        /// </summary>
        public OneLineFeederGraphicsModel(OneLine graphic)
        {
            Name = graphic.Name;
            GroupId = graphic.GroupId;
            FileName = graphic.File;
        }

        private string _name;
        public Func<string, bool> FuncIsNameUnique { get; set; }
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged(nameof(Name));
                ValidateName();
            }
        }

        private int _groupId;
        public int GroupId
        {
            get => _groupId;
            set
            {
                _groupId = value;
                RaisePropertyChanged(nameof(GroupId));
            }
        }

        private string _fileName;
        public string FileName
        {
            get => _fileName;
            set
            {
                _fileName = value;
                RaisePropertyChanged(nameof(FileName));
            }
        }

        public override string ToString()
        {
            return Name; 
        }

        /// <summary>
        /// Errors are recomputed only for this item, when its own Name is set; other items with the
        /// same name keep their earlier state. Uniqueness is tested with the trimmed text. The view
        /// model's initializers set Name before FuncIsNameUnique, so the first check at creation
        /// covers emptiness only.
        /// </summary>
        private void ValidateName()
        {
            ClearErrors(nameof(Name));

            string text = Name.Trim();

            if (string.IsNullOrEmpty(text))
            {
                AddError(nameof(Name), $"Name cannot be empty");
            }
            else if (FuncIsNameUnique != null && !FuncIsNameUnique(text))
            {
                AddError(nameof(Name), "Name must be unique");
            }
        }
    }

    /// <summary>
    /// Represents one TYPE row: an id, a name and a GroupType, with GroupName holding the type's
    /// description for display and for writing.
    /// </summary>
    public class OneLineFeederGraphicsGroupModel : NotifyDataErrorInfoBase
    {
        public OneLineFeederGraphicsGroupModel() { }
        public OneLineFeederGraphicsGroupModel(Group group)
        {
            Name = group.Name;
            Id = group.Id;
            // Setting Group also fills GroupName.
            Group = group.Type;
        }

        public Func<string, bool> FuncIsNameUnique { get; set; }
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged(nameof(Name));
                ValidateName();
            }
        }

        private int _id;
        public int Id
        {
            get => _id;
            set
            {
                _id = value;
                RaisePropertyChanged(nameof(Id));
            }
        }

        private GroupType _group;
        public GroupType Group
        {
            get => _group;
            set
            {
                _group = value;
                // GroupName follows each change of Group, so the PARTTYPE column written
                // afterwards matches the enum. Setting GroupName directly does not change Group.
                GroupName = _group.GetDescription();
                RaisePropertyChanged(nameof(Group));
            }
        }

        private string _groupName;
        public string GroupName
        {
            get => _groupName;
            set
            {
                _groupName = value;
                RaisePropertyChanged(nameof(GroupName));
            }
        }

        /// <summary>
        /// Same rules as the graphic model: the trimmed name must be non-empty and, when
        /// FuncIsNameUnique is set, unique among groups.
        /// </summary>
        private void ValidateName()
        {
            ClearErrors(nameof(Name));

            string text = Name.Trim();
                        
            if (string.IsNullOrEmpty(text))
            {
                AddError(nameof(Name), $"Name cannot be empty");
            }
            else if (FuncIsNameUnique != null && !FuncIsNameUnique(text))
            {
                AddError(nameof(Name), "Name must be unique");
            }
        }
    }
}
