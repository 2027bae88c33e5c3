/*
 * Backs the editor for the one-line equipment graphics file. It reads a tab-separated text file of
 * groups and graphics into GroupList and GroupGraphicsDictionary, lets the user add, delete,
 * reorder and rename entries through relay commands, and writes the whole file back when OK is
 * pressed. Each group Id maps to one ObservableCollection of graphics, and selecting a group makes
 * that same collection the GraphicsList, so edits in the graphics grid change the dictionary
 * directly. The constructor must read the file before selecting the first group, and both must
 * happen before it takes the text snapshot that HasChanges compares against. Name uniqueness is
 * checked through callbacks handed to each model.
 */
using ZallaNix.Customization;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.OneLineDiagram;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Group = ZallaNix.OneLineDiagram.EquipmentGraphics.Group;

namespace ZallaNix.UIForm
{
    public class FileOneLineGraphicsViewModel : ViewModelBase
    {
        /// <summary>
        /// Resolved once at construction and used as the write target; ReadEquipmentTextFile builds
        /// the same path again on its own.
        /// </summary>
        public string FilePath { get; private set; } = Path.Combine(UserOptions.CustomizationPath(), "dme-equipment.txt");
        /// <summary>
        /// Keyed by group Id, including Ids taken from graphic lines whose group is not in
        /// GroupList; the values are the very collections shown as GraphicsList.
        /// </summary>
        public Dictionary<int, ObservableCollection<OneLineGraphicsModel>> GroupGraphicsDictionary { get; private set; } = new Dictionary<int, ObservableCollection<OneLineGraphicsModel>>();
        /// <summary>
        /// Serialized text of the model right after loading, the baseline for HasChanges.
        /// </summary>
        private readonly string _loadedText;
        /// <summary>
        /// True only when the file exists but reading it threw; while set, CanOkClick keeps OK
        /// disabled, so an unreadable existing file is never overwritten from here.
        /// </summary>
        private readonly bool _loadFailed;

        public FileOneLineGraphicsViewModel(Autodesk.Revit.DB.Document doc)
        {
            Doc = doc;
            // ReadEquipmentTextFile also returns false for a missing file, so the File.Exists
            // check separates having nothing to load from a load that failed.
            _loadFailed = !ReadEquipmentTextFile() && File.Exists(FilePath);
            // Selects the first group, if any, which also points GraphicsList at that group's
            // collection.
            SetSelectedGroup();
            // Taken last, so the snapshot matches exactly what WriteEquipmentTextFile would write
            // for the loaded data.
            _loadedText = FileText();
        }

        /// <summary>
        /// Produces the same text WriteEquipmentTextFile writes, section by section in the same
        /// order, but in memory.
        /// </summary>
        private string FileText()
        {
            using (StringWriter sw = new StringWriter())
            {
                WriteMetaSection(sw);
                WriteGroupSection(sw);
                WriteGraphicSection(sw);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Re-serializes the whole model on every read. Any change in order, name, type, file or Id
        /// counts as a change, an edit that is undone compares equal again, and lines dropped while
        /// loading are absent from the baseline too.
        /// </summary>
        public bool HasChanges => FileText() != _loadedText;

        #region ViewModel Properties

        public event Action RequestFocusOnGroupGrid;
        public event Action RequestFocusOnGraphicGrid;

        public Autodesk.Revit.DB.Document Doc { get; set; }
        private bool? _dialogResult = null;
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

        private OneLineGraphicsGroupModel _selectedGroup = null;
        private OneLineGraphicsModel _selectedGraphic = null;
        private ObservableCollection<OneLineGraphicsGroupModel> _groupList = null;
        private ObservableCollection<OneLineGraphicsModel> _graphicsList = null;
        private ObservableCollection<string> _groupTypeNames = null;

        public OneLineGraphicsModel SelectedGraphic
        {
            get
            {
                return _selectedGraphic;
            }
            set
            {
                _selectedGraphic = value;
                RaisePropertyChanged("SelectedGraphic");
            }
        }

        public ObservableCollection<OneLineGraphicsModel> GraphicsList
        {
            get
            {
                return _graphicsList;
            }
            set
            {
                _graphicsList = value;
                RaisePropertyChanged("GraphicsList");
            }
        }

        public ObservableCollection<string> GroupTypeNames
        {
            get
            {
                // Built once from the description of every GroupType value; these are the same
                // strings GroupName holds and ParseGroupType matches when reading.
                if (_groupTypeNames == null)
                {
                    _groupTypeNames = new ObservableCollection<string>();
                    foreach (Group.GroupType item in Enum.GetValues(typeof(Group.GroupType)))
                    {
                        _groupTypeNames.Add(item.GetDescription());
                    }
                }
                return _groupTypeNames;
            }
        }

        public OneLineGraphicsGroupModel SelectedGroup
        {
            get
            {
                return _selectedGroup;
            }
            set
            {
                _selectedGroup = value;
                // GraphicsList is switched to the new group's collection before the change is
                // announced, so bindings read the matching graphics.
                SetGraphicsFromGroup(_selectedGroup);
                RaisePropertyChanged("SelectedGroup");
                RequestFocusOnGroupGrid?.Invoke();
            }
        }

        public ObservableCollection<OneLineGraphicsGroupModel> GroupList
        {
            get
            {
                return _groupList;
            }
            set
            {
                _groupList = value;
                RaisePropertyChanged("GroupList");
            }
        }

        /// <summary>
        /// Checks every group, but only the graphics currently in GraphicsList, which belong to the
        /// selected group.
        /// </summary>
        public bool HasErrors => (GroupList?.Any(a => a.HasErrors) == true) || (GraphicsList?.Any(a => a.HasErrors) == true);

        /// <summary>
        /// Runs the command's action, then raises the focus event so a subscribed view can move
        /// focus back to the graphics grid.
        /// </summary>
        private void GraphicsGridButtonCommand(Action commandAction)
        {
            commandAction.Invoke();
            RequestFocusOnGraphicGrid?.Invoke();
        }

        /// <summary>
        /// Same as GraphicsGridButtonCommand, but raises the group grid's focus event.
        /// </summary>
        private void GroupsGridButtonCommand(Action commandAction)
        {
            commandAction.Invoke();
            RequestFocusOnGroupGrid?.Invoke();
        }

        #endregion

        #region Commands

        private ICommand _cmdOK;
        private ICommand _addGroupCommand;
        private ICommand _deleteGroupCommand;
        private ICommand _moveUpGroupCommand;
        private ICommand _moveDownGroupCommand;
        private ICommand _addGraphicCommand;
        private ICommand _deleteGraphicCommand;
        private ICommand _moveUpGraphicCommand;
        private ICommand _moveDownGraphicCommand;
        private ICommand _browseGraphicCommand;
        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(
                        p => OkClick(),
                        f => CanOkClick());
                }
                return _cmdOK;
            }
        }
        private void OkClick()
        {
            // The result is set only after a successful write, so a failed write leaves the
            // dialog open.
            if (WriteEquipmentTextFile())
            {
                DialogResult = true;
            }
        }
        private bool CanOkClick()
        {
            // OK stays disabled while any checked row has a validation error or while the existing
            // file could not be read.
            return !HasErrors && !_loadFailed;
        }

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
        private void AddGroup()
        {
            // FuncIsNameUnique is assigned after Name in this initializer, so the Name setter
            // checks only for an empty name here; uniqueness comes from GetUniqueGroupName
            // instead.
            var newGroup = new OneLineGraphicsGroupModel
            {
                Id = GetNextGroupId(),
                Name = GetUniqueGroupName("New Group") ,
                Group = Group.GroupType.PANEL,
                FuncIsNameUnique = IsGroupNameUnique
            };
            GroupList.Add(newGroup);
            // The empty collection must exist before the selection below, so that
            // SetGraphicsFromGroup finds it and the new group starts with an empty graphics list.
            GroupGraphicsDictionary.Add(newGroup.Id, new ObservableCollection<OneLineGraphicsModel>());

            SelectedGroup = newGroup;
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

        private void DeleteGroup()
        {
            if (SelectedGroup != null)
            {
                int index = GroupList.IndexOf(SelectedGroup);

                // Dropping the dictionary entry discards the group's graphics, so they are not
                // written to the file either.
                GroupGraphicsDictionary.Remove(SelectedGroup.Id);
                GroupList.Remove(SelectedGroup);

                if (GroupList.Count > 0)
                {
                    // Selects the item just before the removed one, or the new first item when the
                    // first was removed. Removing index 3 selects index 2; removing index 0 sets
                    // index to 1 and selects index 0.
                    index = (index > 0) ? index : 1;
                    SelectedGroup = GroupList[index - 1];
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
        private bool CanMoveUpGroup()
        {
            return SelectedGroup != null;
        }
        private void MoveUpGroup()
        {
            if (SelectedGroup != null)
            {
                int index = GroupList.IndexOf(SelectedGroup);
                // The top item stays where it is.
                if (index > 0)
                {
                    GroupList.Move(index, index - 1);
                    RaisePropertyChanged("SelectedGraphic");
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
        private bool CanMoveDownGroup()
        {
            return SelectedGroup != null;
        }
        private void MoveDownGroup()
        {
            if (SelectedGroup != null)
            {
                int index = GroupList.IndexOf(SelectedGroup);
                // The last item stays where it is.
                if (index < GroupList.Count - 1)
                {
                    GroupList.Move(index, index + 1);
                    RaisePropertyChanged("SelectedGroup");
                }
            }
        }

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
        public void AddGraphic()
        {
            if (SelectedGroup != null)
            {
                OneLineGraphicsModel newGraphic = null;
                // With a graphic selected, the new one copies that graphic's file and takes a
                // numbered variant of its name; otherwise it gets a default name and no file.
                if (SelectedGraphic != null)
                {
                    newGraphic = new OneLineGraphicsModel
                    {
                        Name = GetUniqueGraphicName(SelectedGraphic.Name),
                        GroupId = SelectedGroup.Id,
                        FileName = SelectedGraphic.FileName,
                        FuncIsNameUnique = IsGraphicNameUnique
                    };
                }
                else
                {
                    newGraphic = new OneLineGraphicsModel
                    {
                        Name = GetUniqueGraphicName("New Graphic"),
                        GroupId = SelectedGroup.Id,
                        FileName = "",
                        FuncIsNameUnique = IsGraphicNameUnique
                    };
                }

                // If the group has no collection yet, this creates one and makes it GraphicsList.
                // If it has one, the graphic is added only when no graphic there has the same
                // name, which the unique name above guarantees.
                AddToDictionaryAndList(newGraphic);

                SelectedGraphic = newGraphic;
                RaisePropertyChanged("GraphicsList");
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
        public void DeleteGraphic()
        {
            if (SelectedGraphic != null)
            {
                int index = GraphicsList.IndexOf(SelectedGraphic);

                // The graphic is removed from the collection under its own GroupId; for the
                // selected group that is the same collection as GraphicsList.
                GroupGraphicsDictionary[SelectedGraphic.GroupId].Remove(SelectedGraphic);
                GraphicsList.Remove(SelectedGraphic);

                // Selection moves to the previous graphic, the same way DeleteGroup moves the
                // group selection.
                if (GraphicsList.Count > 0)
                {
                    index = (index > 0) ? index : 1;
                    SelectedGraphic = GraphicsList[index - 1];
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
        private void MoveUpGraphic()
        {
            if (SelectedGraphic != null)
            {
                int index = GraphicsList.IndexOf(SelectedGraphic);
                if (index > 0)
                {
                    GraphicsList.Move(index, index - 1);
                    RaisePropertyChanged("SelectedGraphic");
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
                int index = GraphicsList.IndexOf(SelectedGraphic);
                if (index < GraphicsList.Count - 1)
                {
                    GraphicsList.Move(index, index + 1);
                    RaisePropertyChanged("SelectedGraphic");
                }
            }
        }

        public ICommand BrowseGraphicCommand
        {
            get
            {
                if (_browseGraphicCommand == null)
                {
                    _browseGraphicCommand = new RelayCommand(
                    p => GraphicsGridButtonCommand(BrowseGraphic),
                    f => CanBrowseGraphic());
                }
                return _browseGraphicCommand;
            }
        }
        private bool CanBrowseGraphic()
        {
            return SelectedGraphic != null;
        }
        private void BrowseGraphic()
        {
            if (SelectedGraphic != null)
            {
                // Nothing changes when no file is chosen.
                if (DMUtil.SelectGraphicFile(out string path))
                {
                    // Only the file name without folder or extension is stored, and the graphic's
                    // name is regenerated from it, replacing any name typed before.
                    string fileName = Path.GetFileNameWithoutExtension(path);
                    SelectedGraphic.FileName = fileName;
                    SelectedGraphic.Name = GenerateNameFromFileName(fileName);
                }
            }
        }

        #endregion

        #region IsNameUnique

        public bool IsGroupNameUnique(string name)
        {
            string trimmedName = name.Trim();
            // A single match is allowed because the model being validated is already in GroupList.
            // Both sides are trimmed and the comparison is case-sensitive.
            return GroupList.Where(a => a.Name.Trim() == trimmedName).Count() <= 1;
        }
        public bool IsGraphicNameUnique(string name)
        {
            string trimmedName = name.Trim();
            // Checks only GraphicsList, the selected group's graphics, so the same name may appear
            // under different groups.
            return GraphicsList.Where(a => a.Name.Trim() == trimmedName).Count() <= 1;
        }
        /// <summary>
        /// Turns a file name into a readable name. For 'PANEL_Main-Board', underscores, hyphens and
        /// dots become spaces, giving 'PANEL Main Board'; the all-capital word 'PANEL' is removed;
        /// spaces are then collapsed and trimmed, leaving 'Main Board'. A name made only of capital
        /// words comes out empty, which the model's validation then reports.
        /// </summary>
        private string GenerateNameFromFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";
            string newName = fileName.Replace("_", " ").Replace("-", " ").Replace(".", " ");

            //Remove words that are all capitals
            newName = Regex.Replace(newName, @"\b[A-Z]+\b", "");

            //Trim and remove multiple spaces
            newName = Regex.Replace(newName, @"\s+", " ").Trim();

            return newName;
        }

        /// <summary>
        /// Returns the name unchanged unless GraphicsList already holds that exact name. In that
        /// case, a trailing '(n)' is cut off and the highest n among graphics starting with the
        /// base sets where numbering resumes, skipping taken names. With 'Bus' and 'Bus (2)'
        /// present, 'Bus (2)' gives base 'Bus', highest 2, result 'Bus (3)'; 'Bus' has no suffix,
        /// so counting starts at 1 and gives 'Bus (1)'.
        /// </summary>
        private string GetUniqueGraphicName(string name)
        {
            string newName;
            if (GraphicsList == null || GraphicsList.Count == 0)
            {
                newName = name;
            }
            else if (GraphicsList.Where(g => g.Name == name?.ToString()).Any())
            {
                //Get NameS that are similar except for a digit in parenthesis
                //Get the highest digit in parenthesis
                int maxNumber = 0;

                var regex = new Regex(@"\((\d+)\)$");
                var match = regex.Match(name);
                if (match.Success)
                {
                    // Trimming drops the space before the parenthesis, so the base fits the 'base
                    // (n)' form built below.
                    name = name.Substring(0, match.Index).Trim();

                    foreach (var graphicModel in GraphicsList)
                    {
                        // StartsWith also accepts longer names such as 'Bus Tie (5)' for base
                        // 'Bus', which can raise the starting number; the loop below still ensures
                        // the result is unused.
                        if (graphicModel.Name.StartsWith(name))
                        {
                            var mtch = regex.Match(graphicModel.Name);
                            if (mtch.Success)
                            {
                                int currentNumber = int.Parse(mtch.Groups[1].Value);
                                if (currentNumber > maxNumber)
                                {
                                    maxNumber = currentNumber;
                                }
                            }
                        }
                    }
                }

                maxNumber++;
                while (GraphicsList.Where(g => g.Name == $"{name} ({maxNumber})").Any())
                {
                    maxNumber++;
                }
                newName = $"{name} ({maxNumber})";
            }
            else
            {
                newName = name;
            }
            return newName;
        }
        /// <summary>
        /// Appends the lowest free ' (i)', counting from 1, when the exact name is taken. With 'New
        /// Group' and 'New Group (1)' present, 'New Group' gives 'New Group (2)'.
        /// </summary>
        private string GetUniqueGroupName(string name)
        {
            if (GroupList == null || GroupList.Count == 0)
            {
                return name;
            }
            else if (GroupList.Where(g => g.Name == name?.ToString()).Any())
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
                return name;
            }
        }

        /// <summary>
        /// Takes the highest Id among the groups and the dictionary keys, plus one; with neither
        /// present the first Id is 1. The keys matter because graphics read from the file may
        /// reference an Id that has no group. For example, groups 1 and 4 with graphics under 7
        /// yield 8, so a new group does not pick up those graphics.
        /// </summary>
        private int GetNextGroupId()
        {
            int maxId = (GroupList == null || GroupList.Count == 0) ? 0 : GroupList.Max(g => g.Id);
            if (GroupGraphicsDictionary != null && GroupGraphicsDictionary.Count > 0)
            {
                maxId = Math.Max(maxId, GroupGraphicsDictionary.Keys.Max());
            }
            return maxId + 1;
        }
        #endregion

        #region Model / ViewModel Conversion
        /// <summary>
        /// Selects the given group, or the first one when none is given. With an empty GroupList
        /// nothing is selected and GraphicsList is left as it was.
        /// </summary>
        private void SetSelectedGroup(OneLineGraphicsGroupModel groupModel = null)
        {
            if (GroupList != null && GroupList.Count > 0)
            {
                if (groupModel == null)
                {
                    SelectedGroup = GroupList[0];
                }
                else
                {
                    SelectedGroup = groupModel;
                }
            }
        }

        private void SetGraphicsFromGroup(OneLineGraphicsGroupModel groupModel)
        {
            // Cleared first, so a null group, or a group without a dictionary entry, shows no
            // graphics rather than the previous group's.
            GraphicsList = null;

            if (groupModel != null && GroupGraphicsDictionary != null)
            {
                if (GroupGraphicsDictionary.TryGetValue(groupModel.Id, out var graphicsModelList))
                {
                    GraphicsList = graphicsModelList;
                }
            }
        }

        private void AddToDictionaryAndList(OneLineGraphicsModel graphicModel)
        {
            if (graphicModel == null) return;

            if (GroupGraphicsDictionary == null)
            {
                GroupGraphicsDictionary = new Dictionary<int, ObservableCollection<OneLineGraphicsModel>>();
            }

            // Graphics are filed under their GroupId whether or not such a group exists. A graphic
            // whose exact name is already in its group's collection is dropped without notice, so
            // when reading, the first of two duplicate lines wins.
            if (GroupGraphicsDictionary.TryGetValue(graphicModel.GroupId, out var graphicModelList))
            {
                //Dont add with same name and id
                if (graphicModelList.Where(g => g.GroupId == graphicModel.GroupId).All(g => g.Name != graphicModel.Name))
                {
                    graphicModelList.Add(graphicModel);
                }
            }
            else
            {
                graphicModelList = new ObservableCollection<OneLineGraphicsModel> { graphicModel };
                GroupGraphicsDictionary.Add(graphicModel.GroupId, graphicModelList);
                // Shows the newly created collection, so AddGraphic on a group without an entry
                // displays the graphic it just added. While reading, the constructor's group
                // selection later replaces this when any group exists.
                GraphicsList = graphicModelList;
            }
        #endregion
        }

        #region Write File
        /// <summary>
        /// Each section starts with a header line beginning with '*' that names its columns; all
        /// columns are tab-separated.
        /// </summary>
        private void WriteMetaSection(TextWriter sw)
        {
            sw.WriteLine("*META\tVERSION");
            sw.WriteLine("META\t1");
        }

        private void WriteGroupSection(TextWriter sw)
        {
            sw.WriteLine("*TYPE\tID\tNAME\tPARTTYPE");
            foreach (OneLineGraphicsGroupModel item in GroupList)
            {
                // The type column holds the GroupType description, which ParseGroupType maps back
                // when reading.
                sw.WriteLine($"TYPE\t{item.Id}\t{item.Name}\t{item.GroupName}");
            }
        }

        private void WriteGraphicSection(TextWriter sw)
        {
            sw.WriteLine("*ONE-LINE\tNAME\tFILE\tTYPE");
            // Graphics are written one collection at a time in the dictionary's enumeration order,
            // each group's graphics in grid order, including collections under Ids that have no
            // group.
            foreach (var graphic in GroupGraphicsDictionary)
            {
                foreach (OneLineGraphicsModel item in graphic.Value)
                {
                    sw.WriteLine($"ONE-LINE\t{item.Name}\t{item.FileName}\t{item.GroupId}");
                }
            }
        }


        private bool WriteEquipmentTextFile()
        {
            try
            {
                // StreamWriter replaces any existing file at FilePath; any exception, including
                // one from opening the file, ends in false.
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
        #endregion

        #region Read File
        private bool ReadEquipmentTextFile()
        {

            string path = Path.Combine(UserOptions.CustomizationPath(), "dme-equipment.txt");

            // When the file is missing, GroupList starts empty, so the dialog opens with no groups.
            if (!File.Exists(path))
            {
                GroupList = new ObservableCollection<OneLineGraphicsGroupModel>();
                return false;
            }

            try
            {
                // Fresh collections replace the initial ones, so a failure partway leaves only
                // what was parsed before the exception.
                GroupList = new ObservableCollection<OneLineGraphicsGroupModel>();
                GraphicsList = new ObservableCollection<OneLineGraphicsModel>();
                GroupGraphicsDictionary = new Dictionary<int, ObservableCollection<OneLineGraphicsModel>>();

                // Lines are matched by prefix only; the '*' header lines fail both tests below,
                // and lines with any other start are ignored.
                string[] lines = File.ReadAllLines(path);
                foreach (string line in lines)
                {
                    //Meta section skip

                    if (line.StartsWith("TYPE"))
                    {
                        // A line that fails to parse is skipped without stopping the read.
                        if (ParseGroupModel(line, out OneLineGraphicsGroupModel parsedModel))
                        {
                            //Confirms no duplicate Ids
                            if (GroupList.All(g => g.Id != parsedModel.Id))
                            {
                                GroupList.Add(parsedModel);
                            }
                        }
                    }
                    else if (line.StartsWith("ONE-LINE"))
                    {
                        if (ParseGraphicModel(line, out OneLineGraphicsModel parsedModel))
                        {
                            // Graphic lines need no matching TYPE line, whether before or after
                            // them.
                            AddToDictionaryAndList(parsedModel);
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
        /// Accepts only lines of exactly four tab-separated fields, each passed through
        /// OneLineDiagram.RemoveQuotes, whose first field is 'ONE-LINE'. The name must be non-empty
        /// and the last field an integer group Id, while the file name may be empty.
        /// </summary>
        private bool ParseGraphicModel(string line, out OneLineGraphicsModel parsedModel)
        {
            parsedModel = null;
            if (!string.IsNullOrEmpty(line))
            {
                string[] values = line.Split('\t').Select(s => OneLineDiagram.RemoveQuotes(s)).ToArray();
                //4 Columns
                if (values != null && values.Length == 4 && values[0] == "ONE-LINE")
                {
                    string name = values[1];
                    if (string.IsNullOrEmpty(name)) return false;

                    string fileName = values[2];

                    if (int.TryParse(values[3], out int groupId))
                    {
                        parsedModel = new OneLineGraphicsModel
                        {
                            Name = name,
                            FileName = fileName,
                            GroupId = groupId,
                            FuncIsNameUnique = IsGraphicNameUnique
                        };
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Applies the same four-field, RemoveQuotes-cleaned rule as ParseGraphicModel, with 'TYPE'
        /// as the first field; a line failing the Id or name check yields false and a null model.
        /// </summary>
        private bool ParseGroupModel(string line, out OneLineGraphicsGroupModel parsedModel)
        {
            parsedModel = null;
            if (!string.IsNullOrEmpty(line))
            {
                string[] values = line.Split('\t').Select(s => OneLineDiagram.RemoveQuotes(s)).ToArray();
                //4 Columns
                if (values != null && values.Length == 4 && values[0] == "TYPE")
                {
                    //Cant be empty
                    if(!int.TryParse(values[1], out int id)) return false;

                    string name = values[2];
                    if (string.IsNullOrEmpty(name)) return false;

                    //Could be empty or bad so default 
                    Group.GroupType groupType = ParseGroupType(values[3]);

                    parsedModel = new OneLineGraphicsGroupModel
                    {
                        Id = id,
                        Name = name,
                        Group = groupType,
                        FuncIsNameUnique = IsGroupNameUnique
                    };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the text exactly, case included, against each GroupType description; empty text
        /// or no match gives OTHER.
        /// </summary>
        private Group.GroupType ParseGroupType(string groupTypeString)
        {
            if (!string.IsNullOrEmpty(groupTypeString))
            {
                foreach (Group.GroupType item in Enum.GetValues(typeof(Group.GroupType)))
                {
                    if (item.GetDescription() == groupTypeString)
                    {
                        return item;
                    }
                }
            }
            return Group.GroupType.OTHER;
        }

        #endregion
    }
}
