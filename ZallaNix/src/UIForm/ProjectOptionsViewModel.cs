/*
 * Builds the editable option rows of a project options dialog for a Revit document and writes them
 * back to the document's stored element info on OK. The constructor loads every option from
 * Options.OptionsRow.GetAllOptions and turns each into an OptionsRowModel whose row type decides
 * how the stored value is read and, later, which Save method converts the edited text back.
 * Graphic group, graphic and type rows are linked in triples through GraphicGroupPair. A group
 * change narrows the graphic list, and a graphic change reloads the type list, while
 * _suppressCommits blocks CommitRowChange during those rebuilds. OkClick validates schedule
 * titles, saves each row, updates per-document data and then sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    // Holds the editing state and the commit logic for the Project Options form.
    //
    // Each Options.OptionsRow item is converted into an OptionsRowModel on load. The value in
    // each row is stored in a DmStellarData.DMElementInfo attached to the document (see
    // LoadOptions / OkClick). Every row keeps its initial value so that ShouldClose and
    // HasChanges can be derived at any time.
    //
    // OkClick signals the window through DialogResult.
    public class ProjectOptionsViewModel : ViewModelBase
    {
        /// <summary>
        /// The Revit document whose options are read and written. When it is null, InfoDoc resolves
        /// to null and OkClick returns without saving anything.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _doc;

        // loaded once per dialog.
        private DMElementInfo _infoDoc;
        /// <summary>
        /// Fetched on the first read and cached from then on. A null result is not cached, so later
        /// reads call GetDocumentInfo again while _doc is set. With a null _doc, null is returned
        /// without any call.
        /// </summary>
        public DMElementInfo InfoDoc => _infoDoc
            ?? (_infoDoc = _doc != null ? ElementInfo.GetDocumentInfo(_doc) : null);

	 	/// <summary>
	 	/// Stays null until OkClick sets it to true. Nothing in this class assigns false.
	 	/// </summary>
	 	private bool? _dialogResult = null;

        // applying a change by setting its text would re-enter the commit
        private bool _suppressCommits = false;

        // value each saved row carried when LoadOptions finished, used by HasChanges.
        private Dictionary<OptionsRowModel, string> _loadedValues = null;

        /// <summary>
        /// All loading happens here, before the window binds. Rows, pair links, the feeder ID hook
        /// and the loaded-value snapshot all exist once construction returns, so ShouldClose can be
        /// read at once.
        /// </summary>
        public ProjectOptionsViewModel(Autodesk.Revit.DB.Document doc)
        {
            _doc = doc;
            LoadOptions();
        }

        // nothing to edit, so the window should close.
        public bool ShouldClose => OptionRows == null || OptionRows.Count == 0;

        // true when any row was changed since the dialog opened.
        public bool HasChanges => _loadedValues != null
            && _loadedValues.Any(kv => kv.Key.ValueText != kv.Value);

        // true once OK was accepted. The window binds to this and assigns it to DialogResult.
        public bool? DialogResult
        {
            get { return _dialogResult; }
            // Change notification is raised on every assignment, even when the value is the same.
            set { _dialogResult = value; RaisePropertyChanged(nameof(DialogResult)); }
        }

        // the rows shown in the form, loaded in LoadOptions.
        private System.Collections.ObjectModel.ObservableCollection<OptionsRowModel> _optionRows;
        public System.Collections.ObjectModel.ObservableCollection<OptionsRowModel> OptionRows
        {
            get => _optionRows;
            set => SetProperty(ref _optionRows, value);
        }

        // bound to the row list so the window knows which field is being edited.
        private OptionsRowModel _selectedOptionRow;
        public OptionsRowModel SelectedOptionRow
        {
            get => _selectedOptionRow;
            // SelectStartingRow sets this during load. OkClick reads its Key afterwards to
            // remember the row for the next opening.
            set => SetProperty(ref _selectedOptionRow, value);
        }

        // the OK button binds its command here.
        private ICommand _cmdOK;
        /// <summary>
        /// Created on first read and reused. The command parameter is ignored.
        /// </summary>
        public ICommand CmdOK => _cmdOK ?? (_cmdOK = new RelayCommand(p => OkClick()));

        #region GraphicGroup

        // group shown for a stored graphic that matches no catalog entry.
        private const string sCustomGraphicGroup = "Custom Graphic";

        /// <summary>
        /// One catalog graphic. File is the value stored in the options, Name is what the graphic
        /// ComboBox shows, and GroupId links the graphic to a name in GroupNamesById.
        /// </summary>
        private class GraphicEntry
        {
            public string Name;
            public string File;
            public int GroupId;
        }

        // One group ComboBox paired with one graphic ComboBox.
        private class GraphicGroupPair
        {
            /// <summary>
            /// Options keys of the three rows. LoadOptions compares every created row's key with
            /// these keys to fill RowGroup, RowGraphic and RowType.
            /// </summary>
            public string GroupKey, GraphicKey, TypeKey;
            public bool IsFeeder;
            public bool IncludeNone;     // the equipment graphic lists carry no "N/A" entry
            public OptionsRowModel RowGroup;
            public OptionsRowModel RowGraphic;
            public OptionsRowModel RowType;
            public bool TypeListLoaded;  // the type list is loaded only once

            // graphics are stored by file name while the graphic ComboBox displays names, so the
            // pair keeps the file table too.
            public Dictionary<int, string> GroupNamesById = new Dictionary<int, string>();
            public List<GraphicEntry> Graphics = new List<GraphicEntry>();

            /// <summary>
            /// Takes the first graphic whose file matches and maps its group id to a name. It
            /// returns null when the file is not in the catalog or when its id has no name, and
            /// InitGraphicGroupRows turns that null into N/A or Custom Graphic.
            /// </summary>
            public string GroupNameForFile(string sFile)
            {
                var g = Graphics.FirstOrDefault(x => x.File == sFile);
                return g != null && GroupNamesById.TryGetValue(g.GroupId, out var sName) ? sName : null;
            }

            /// <summary>
            /// Groups are matched by name, not by id, so ids sharing a name are merged into one
            /// list. For example, ids 3 and 7 both named "X" yield the graphics of both groups.
            /// </summary>
            public List<GraphicEntry> GraphicsInGroup(string sGroupName)
            {
                var ids = GroupNamesById.Where(kv => kv.Value == sGroupName).Select(kv => kv.Key).ToList();
                return Graphics.Where(x => ids.Contains(x.GroupId)).ToList();
            }
        }

        /// <summary>
        /// Built on the first call and reused for the life of the dialog. LoadOptions stores row
        /// references inside these instances, so every later lookup has to go through the same
        /// list.
        /// </summary>
        private List<GraphicGroupPair> m_graphicGroupPairs;

        private List<GraphicGroupPair> GraphicGroupPairs()
        {
            if (m_graphicGroupPairs != null) return m_graphicGroupPairs;

            var PANEL = OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL;
            var TRANSFORMER = OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER;
            var OTHER = OneLineDiagram.EquipmentGraphics.Group.GroupType.OTHER;

            // Two feeder pairs come first, followed by six OLD and six Riser equipment pairs,
            // fourteen in all. Only the OCP feeder pair passes includeNone as true.
            m_graphicGroupPairs = new List<GraphicGroupPair>
            {
                FeederPair("OLD_feederSegment_group_display", "OLD_feeder_default", "OLD_feederType_default",
                    OneLineDiagram.FeederGraphics.Group.GroupType.SEGMENT, false),
                FeederPair("OLD_panel_ocpGroup_display", "OLD_opc_default", "OLD_opcType_default",
                    OneLineDiagram.FeederGraphics.Group.GroupType.OCP, true),

                EquipmentPair("Generate_OLD_defaultPanel0Group_display", "Generate_OLD_defaultPanel0Graphic", "Generate_OLD_defaultPanel0Type", PANEL),
                EquipmentPair("Generate_OLD_defaultPanel1Group_display", "Generate_OLD_defaultPanel1Graphic", "Generate_OLD_defaultPanel1Type", PANEL),
                EquipmentPair("Generate_OLD_defaultPanel2Group_display", "Generate_OLD_defaultPanel2Graphic", "Generate_OLD_defaultPanel2Type", PANEL),
                EquipmentPair("Generate_OLD_defaultTransformer0Group_display", "Generate_OLD_defaultTransformer0Graphic", "Generate_OLD_defaultTransformer0Type", TRANSFORMER),
                EquipmentPair("Generate_OLD_defaultTransformer2Group_display", "Generate_OLD_defaultTransformer2Graphic", "Generate_OLD_defaultTransformer2Type", TRANSFORMER),
                EquipmentPair("Generate_OLD_defaultBranchCircuitGroup_display", "Generate_OLD_defaultBranchCircuitGraphic", "Generate_OLD_defaultBranchCircuitType", OTHER),

                EquipmentPair("Generate_Riser_defaultPanel0Group_display", "Generate_Riser_defaultPanel0Graphic", "Generate_Riser_defaultPanel0Type", PANEL),
                EquipmentPair("Generate_Riser_defaultPanel1Group_display", "Generate_Riser_defaultPanel1Graphic", "Generate_Riser_defaultPanel1Type", PANEL),
                EquipmentPair("Generate_Riser_defaultPanel2Group_display", "Generate_Riser_defaultPanel2Graphic", "Generate_Riser_defaultPanel2Type", PANEL),
                EquipmentPair("Generate_Riser_defaultTransformer0Group_display", "Generate_Riser_defaultTransformer0Graphic", "Generate_Riser_defaultTransformer0Type", TRANSFORMER),
                EquipmentPair("Generate_Riser_defaultTransformer2Group_display", "Generate_Riser_defaultTransformer2Graphic", "Generate_Riser_defaultTransformer2Type", TRANSFORMER),
                EquipmentPair("Generate_Riser_defaultBranchCircuitGroup_display", "Generate_Riser_defaultBranchCircuitGraphic", "Generate_Riser_defaultBranchCircuitType", OTHER),
            };
            return m_graphicGroupPairs;
        }

        /// <summary>
        /// Panel and transformer pairs use their own graphic lists, and every other type uses
        /// OneLineListOther. Only groups of the requested type are named.
        /// </summary>
        private static GraphicGroupPair EquipmentPair(string groupKey, string graphicKey, string typeKey,
            OneLineDiagram.EquipmentGraphics.Group.GroupType type)
        {
            var pair = new GraphicGroupPair { GroupKey = groupKey, GraphicKey = graphicKey, TypeKey = typeKey, IsFeeder = false, IncludeNone = false };

            List<OneLineDiagram.EquipmentGraphics.OneLine> graphics;
            if (type == OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL)
                graphics = OneLineDiagram.EquipmentGraphics.OneLineListPanel;
            else if (type == OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER)
                graphics = OneLineDiagram.EquipmentGraphics.OneLineListTransformer;
            else
                graphics = OneLineDiagram.EquipmentGraphics.OneLineListOther;

            // If a later group repeats an Id, it overwrites the earlier name.
            foreach (var g in OneLineDiagram.EquipmentGraphics.GroupList.Where(x => x.Type == type))
                pair.GroupNamesById[g.Id] = g.Name;

            foreach (var oneLine in graphics)
                pair.Graphics.Add(new GraphicEntry { Name = oneLine.Name, File = oneLine.File, GroupId = oneLine.GroupId });

            return pair;
        }

        /// <summary>
        /// Groups and graphics come from the lists of the requested type. Any type other than OCP
        /// or ID falls through to the segment lists. All graphics of the chosen list are added
        /// without filtering.
        /// </summary>
        private static GraphicGroupPair FeederPair(string groupKey, string graphicKey, string typeKey,
            OneLineDiagram.FeederGraphics.Group.GroupType type, bool includeNone)
        {
            var pair = new GraphicGroupPair { GroupKey = groupKey, GraphicKey = graphicKey, TypeKey = typeKey, IsFeeder = true, IncludeNone = includeNone };

            IEnumerable<OneLineDiagram.FeederGraphics.Group> groups;
            IEnumerable<OneLineDiagram.FeederGraphics.OneLine> graphics;
            if (type == OneLineDiagram.FeederGraphics.Group.GroupType.OCP)
            {
                groups = OneLineDiagram.FeederGraphics.OCPGroupList;
                graphics = OneLineDiagram.FeederGraphics.OCPGraphicList;
            }
            else if (type == OneLineDiagram.FeederGraphics.Group.GroupType.ID)
            {
                groups = OneLineDiagram.FeederGraphics.FeederIdGroupList;
                graphics = OneLineDiagram.FeederGraphics.FeederIdGraphicList;
            }
            else
            {
                groups = OneLineDiagram.FeederGraphics.SegmentGroupList;
                graphics = OneLineDiagram.FeederGraphics.SegmentGraphicList;
            }

            foreach (var g in groups)
                pair.GroupNamesById[g.Id] = g.Name;

            foreach (var oneLine in graphics)
                pair.Graphics.Add(new GraphicEntry { Name = oneLine.Name, File = oneLine.File, GroupId = oneLine.GroupId });

            return pair;
        }

        // Resolves a graphic label (the name the ComboBox displays) to its file name.
        private static string GraphicFileForLabel(OptionsRowModel rowGraphic, string sLabel)
        {
            // With no row or no label, the lookup is skipped and the label comes back, or "" when
            // it is null.
            if (rowGraphic == null || sLabel == null) return sLabel ?? "";
            var kv = rowGraphic.KeyValuePairs.FirstOrDefault(p => p.Value == sLabel);
            // When no displayed value matches, FirstOrDefault yields a default pair with a null
            // key, so the label itself is returned as the file. For example, label "A" with pair
            // ("A.rfa", "A") gives "A.rfa", and an unlisted "old.rfa" gives "old.rfa".
            return kv.Key as string ?? sLabel;
        }

        // Runs once, after LoadOptions. Selects the group of the currently stored graphic and
        // narrows each graphic list to that group.
        private void InitGraphicGroupRows()
        {
            // Set before any SetList call, because a list rebuild can reach CommitRowChange. The
            // finally block clears the flag even if a step throws.
            _suppressCommits = true;
            try
            {
                foreach (var pair in GraphicGroupPairs())
                {
                    // Pairs whose keys produced no row are skipped, and their existing rows keep
                    // their loaded lists.
                    if (pair.RowGroup == null || pair.RowGraphic == null) continue;

                    // The graphic row holds a display label, so it is converted to its file name
                    // before the catalog lookup.
                    var sGraphicLabel = pair.RowGraphic.ValueText;
                    var sGraphicFile = GraphicFileForLabel(pair.RowGraphic, sGraphicLabel);

                    // Custom Graphic is the group for any stored file that matches no
                    // catalog entry.
                    var sGroup = pair.GroupNameForFile(sGraphicFile)
                        ?? (pair.IncludeNone && sGraphicFile == OneLineDiagram.FeederGraphics.NoneFile
                            ? OneLineDiagram.FeederGraphics.NoneName
                            : sCustomGraphicGroup);

                    // add the group when the group list does not hold it yet
                    var rows = pair.RowGroup.KeyValuePairs.Select(kv => kv).ToList();
                    // The existing pairs are copied so the catalog groups stay in place. A missing
                    // group such as Custom Graphic or N/A is appended at the end, and only when it
                    // is not already listed.
                    if (!rows.Any(kv => kv.Value == sGroup))
                        rows.Add(new KeyValuePair<object, string>(sGroup, sGroup));

                    // Selecting the group first and then narrowing the graphic list keeps the two
                    // ComboBoxes consistent. The stored graphic label stays selected when the
                    // group's list still holds it.
                    pair.RowGroup.SetList(rows, sGroup);

                    // The type row is not touched here. Its list is loaded later by
                    // EnsureTypeListLoaded or CascadeGraphicToType.
                    NarrowGraphicRowToGroup(pair, sGroup, sGraphicLabel);
                }
            }
            finally
            {
                _suppressCommits = false;
            }
        }

        // Fills one group's graphic list with the graphics in that group and selects a graphic.
        // sKeepLabel is the graphic to keep selected when it is still in the new list; when it is
        // not, the first graphic in the list is selected instead. Returns the label selected.
        // The caller must hold _suppressCommits = true.
        private string NarrowGraphicRowToGroup(GraphicGroupPair pair, string sGroup, string sKeepLabel)
        {
            var rowGraphic = pair.RowGraphic;
            // With no graphic row, nothing changes and the label passed in is returned.
            if (rowGraphic == null) return sKeepLabel;

            var sGraphicFile = GraphicFileForLabel(rowGraphic, sKeepLabel);

            var rows = new List<KeyValuePair<object, string>>();
            if (sGroup == OneLineDiagram.FeederGraphics.NoneName)
            {
                // the only N/A entry
                rows.Add(new KeyValuePair<object, string>(OneLineDiagram.FeederGraphics.NoneFile, OneLineDiagram.FeederGraphics.NoneName));
            }
            else if (sGroup == sCustomGraphicGroup)
            {
                // Custom Graphic only holds the stored graphic
                rows.Add(new KeyValuePair<object, string>(sGraphicFile, sKeepLabel));
            }
            else
            {
                // Catalog group: one pair per graphic, keyed by file and shown by name, in catalog
                // order.
                foreach (var g in pair.GraphicsInGroup(sGroup))
                    rows.Add(new KeyValuePair<object, string>(g.File, g.Name));
            }

            // a group with no graphics still keeps the stored graphic
            if (rows.Count == 0)
                rows.Add(new KeyValuePair<object, string>(sGraphicFile, sKeepLabel));

            // Selection is by label, and rows is never empty at this point. For example, keeping
            // "B" in [A, B] selects B, while moving to a group holding [C, D] selects C.
            var sSelect = rows.Any(kv => kv.Value == sKeepLabel) ? sKeepLabel : rows[0].Value;
            rowGraphic.SetList(rows, sSelect);
            return sSelect;
        }

        // The group ComboBox changed: narrow the graphic list and change the graphic.
        private void OnGroupChanged(GraphicGroupPair pair)
        {
            var sGroup = pair.RowGroup?.ValueText ?? "";
            // An empty or null group text returns before any list is rebuilt.
            if (string.IsNullOrEmpty(sGroup)) return;

            // The suppression covers only the narrowing. It is released before
            // CascadeGraphicToType, which sets the flag again around its own SetList.
            _suppressCommits = true;
            string sGraphicLabel;
            try
            {
                sGraphicLabel = NarrowGraphicRowToGroup(pair, sGroup, pair.RowGraphic?.ValueText ?? "");
            }
            finally
            {
                _suppressCommits = false;
            }

            // the selected graphic may have changed, so its type list follows
            CascadeGraphicToType(pair, sGraphicLabel);
        }

        // Fills the pair's type list with the types of the given graphic's family and selects
        // the family's default type.
        private void CascadeGraphicToType(GraphicGroupPair pair, string sGraphicLabel)
        {
            // Without a type row, nothing is loaded and TypeListLoaded stays false.
            if (pair.RowType == null) return;

            var sGraphicFile = GraphicFileForLabel(pair.RowGraphic, sGraphicLabel);
            List<string> typeList;
            string sDefaultType;
            // The Caches object is disposed when this block ends, so it spans only the type and
            // default lookups.
            using (new OneLineDiagram.Caches())
            {
                typeList = pair.IsFeeder
                    ? OneLineDiagram.FeederGraphics.TypeList(sGraphicFile, _doc)
                    : OneLineDiagram.EquipmentGraphics.TypeList(sGraphicFile, _doc);
                sDefaultType = OneLineDiagram.GetDefaultTypeFromFamily(sGraphicFile, _doc);
            }
            // Marked as loaded so that a later EnsureTypeListLoaded does not rebuild over this
            // list.
            pair.TypeListLoaded = true;

            // If the family gives no default, the first type is used. An empty type list leaves
            // null here, and "" is then selected. The previously stored type is not kept, so a
            // graphic change always resets the type.
            if (string.IsNullOrEmpty(sDefaultType))
                sDefaultType = typeList.FirstOrDefault();

            _suppressCommits = true;
            try
            {
                pair.RowType.SetList(SelfKeyedPairs(typeList), sDefaultType ?? "");
            }
            finally
            {
                _suppressCommits = false;
            }

            // the family check runs once the dispatcher is idle
            var sCheckFile = sGraphicFile;
            // Queued at ApplicationIdle on the current thread's dispatcher. The family check
            // therefore runs after this method and the current change have finished, not before
            // this method returns.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                (Action)(() =>
                {
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(_doc, sCheckFile,
                        OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // Fills a type list on first use, and only once per pair.
        public void EnsureTypeListLoaded(OptionsRowModel row)
        {
            // The pair is found by row reference. Rows that are not a pair's type row return at
            // once, as do pairs already loaded here or by CascadeGraphicToType.
            var pair = GraphicGroupPairs().FirstOrDefault(p => p.RowType == row);
            if (pair == null || pair.TypeListLoaded) return;

            // The type list follows whatever graphic the graphic row shows now, converted from
            // label to file.
            var sGraphicFile = GraphicFileForLabel(pair.RowGraphic, pair.RowGraphic?.ValueText ?? "");
            List<string> typeList;
            using (new OneLineDiagram.Caches())
            {
                typeList = pair.IsFeeder
                    ? OneLineDiagram.FeederGraphics.TypeList(sGraphicFile, _doc)
                    : OneLineDiagram.EquipmentGraphics.TypeList(sGraphicFile, _doc);
            }
            pair.TypeListLoaded = true;

            // a stored type the file no longer lists must not be dropped by the reload
            var sStored = row.ValueText;
            // For example, stored "T3" with file types [T1, T2] becomes [T3, T1, T2], and T3 stays
            // selected.
            if (!string.IsNullOrEmpty(sStored) && !typeList.Contains(sStored))
                typeList.Insert(0, sStored);

            _suppressCommits = true;
            try
            {
                // The stored type is selected when one exists. Otherwise the first type is
                // selected, or "" when the list is empty.
                row.SetList(SelfKeyedPairs(typeList),
                    !string.IsNullOrEmpty(sStored) ? sStored : typeList.FirstOrDefault() ?? "");
            }
            finally
            {
                _suppressCommits = false;
            }
        }

        #endregion GraphicGroup

        #region CommitChange

        // A change of a graphic group row or a graphic row updates the rows that depend on it.
        // The other rows commit on OK.
        public void CommitRowChange(OptionsRowModel row)
        {
            // Ignored while this class is rebuilding lists, and for a null row.
            if (_suppressCommits || row == null) return;

            var graphicPair = GraphicGroupPairs().FirstOrDefault(p => p.RowGroup == row);
            if (graphicPair != null)
            {
                // Both branches go on only when row.TakeChanged() returns true, and a row matched
                // as a group row is never tested as a graphic row.
                if (!row.TakeChanged()) return;
                OnGroupChanged(graphicPair);
                return;
            }

            var typePair = GraphicGroupPairs().FirstOrDefault(p => p.RowGraphic == row);
            if (typePair != null)
            {
                if (!row.TakeChanged()) return;
                // Rows that are neither a group row nor a graphic row of any pair fall through
                // here with no effect.
                CascadeGraphicToType(typePair, row.ValueText);
                return;
            }
        }

        #endregion CommitChange

        // Commits the options to the document and closes the dialog.
        private void OkClick()
        {
            // With no element info or no rows, nothing is saved and DialogResult is left
            // unchanged, so the dialog stays open.
            if (!(InfoDoc is object) || OptionRows == null || OptionRows.Count == 0)
                return;

            // Validation runs before any save, so an invalid schedule title leaves every stored
            // value untouched and keeps the dialog open.
            if (!ValidateScheduleTitles()) return;

            foreach (var option in OptionRows)
            {
                // ComboString and String rows both store the text. Header, SubHeader and
                // DisplayCombo rows reach the default branch and are not saved.
                switch (option.RowType)
                {
                    case OptionsRowType.Bool:
                        SaveBoolValue(option);
                        break;
                    case OptionsRowType.ComboInt:
                        SaveComboIntValue(option);
                        break;
                    case OptionsRowType.ComboStringKey:
                        SaveComboStringKeyValue(option);
                        break;
                    case OptionsRowType.ComboString:
                        SaveStringValue(option);
                        break;
                    case OptionsRowType.String:
                        SaveStringValue(option);
                        break;
                    case OptionsRowType.Percentage:
                        SavePercentageValue(option);
                        break;
                    case OptionsRowType.Double:
                        SaveDoubleValue(option);
                        break;
                    case OptionsRowType.Int:
                        SaveIntValue(option);
                        break;
                    default:
                        break;
                }
            }

            // Fetched only after all rows have been written to the element info.
            PerDocumentData data = PerDocumentData.GetData(_doc);

            var idFormat = FindOptionRow("FeederId_format");
            string sFormat = idFormat?.ValueText ?? "";
            // True only when the format changed during this dialog and the new format is
            // Sequential. Opening on Sequential and leaving it gives false, and switching to
            // Sequential gives true. With no format row, "" equals the initial "", so the result
            // is false.
            data.bUpdateSequential = sFormat != _sInitFeederIdFormat
                && sFormat.Equals(FeederTagFormat.Sequential.ToString());

            // The per-document data is saved first, then the element info is saved under the
            // command name with its line breaks removed.
            data.SaveData();
            InfoDoc.Save(DMUtil.RemoveLinebreaks(cmd_X_02_Custom_ProjectOptions.name));

            // remember where the user was, for the next time they open this form
            if (SelectedOptionRow is object && !string.IsNullOrEmpty(SelectedOptionRow.Key))
                DMUtil.RegPut("Last Project Option Field Selected", SelectedOptionRow.Key);

            // Set last, after every save, so the window closes only after the full commit has run.
            DialogResult = true;
        }

        // Returns true when every schedule title row holds a valid schedule name.
        // A schedule name cannot contain any of \ : { } [ ] | ; < > ? ` ~.
        private bool ValidateScheduleTitles()
        {
            // Every offending row is collected, so one warning lists them all, one per line, as
            // the label (or the key when there is no label) followed by the rejected name.
            var invalid = new List<string>();
            foreach (var option in OptionRows)
            {
                var sKey = option.Key ?? "";
                // Only rows whose key appears as Item1 in TitleOptions are checked.
                if (!Options.Schedules.TitleOptions.Any(a => a.Item1 == sKey)) continue;

                var sName = option.ValueText ?? "";
                // Validity is decided by IsValidScheduleName alone. The character list in the
                // message is only text shown to the user.
                if (Options.Schedules.IsValidScheduleName(sName)) continue;

                invalid.Add((string.IsNullOrEmpty(option.Label) ? sKey : option.Label) + " " + sName);
            }

            if (invalid.Count == 0) return true;

            DMUtil.MessageBoxWarning(
                "Invalid schedule name",
                "A schedule name cannot contain any of these characters:" + Environment.NewLine
                + "\\ : { } [ ] | ; < > ? ` ~" + Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine, invalid));
            return false;
        }

        private void SaveStringValue(OptionsRowModel option)
        {
            // Saving an empty Key and/or empty value is allowable.
            InfoDoc.SetString(option.Key, option.ValueText);
        }

        private void SaveIntValue(OptionsRowModel option)
        {
            // The sign is dropped, so "-5" is stored as 5.
            InfoDoc.SetInt(option.Key, Math.Abs(DMUtil.atoi(option.ValueText)));
        }

        private void SavePercentageValue(OptionsRowModel option)
        {
            // The form shows a percentage and the store holds a fraction, so "5" and "-5" both
            // save as 0.05.
            double dPercent = DMUtil.atof(option.ValueText);
            dPercent = Math.Abs(dPercent);
            if (dPercent <= 0.0)
            {
                // A value that is zero after Abs is saved as 0.03. CreateRow uses the same 0.03 as
                // its default when reading the value back.
                dPercent = 0.03;
            }
            else
            {
                dPercent = dPercent / 100.0;
            }

            InfoDoc.SetDouble(option.Key, dPercent);
        }

        private void SaveDoubleValue(OptionsRowModel option)
        {
            // The text is parsed as a plain number first. For length rows, a successful
            // TryParseLength replaces that result, and a failed parse keeps the atof value.
            double dValue = DMUtil.atof(option.ValueText);

            if (option.DoLengthConvertion)
            {
                // saving a length value: parse it in the document's units
                if (ConduitSize.TryParseLength(_doc, option.ValueText, out double dTempLength))
                {
                    dValue = dTempLength;
                }
            }

            // building angle and ambient temperature can both be negative
            if (option.Key != "dBuildingAngle" && option.Key != "dAmbientTemperature")
            {
                // Every other double key loses its sign before it is stored.
                dValue = Math.Abs(dValue);
            }

            // feeder and branch have the same lower limit
            if (option.Key == "dVoltageDropUpsizeBranchMultiplier"
                || option.Key == "dVoltageDropUpsizeFeederMultiplier")
            {
                // This is applied after Abs. For example, 0.8 becomes 1.0, and -2 becomes 2 and is
                // kept.
                if (dValue < 1.0)
                {
                    dValue = 1.0;
                }
            }

            InfoDoc.SetDouble(option.Key, dValue);
        }

        private void SaveBoolValue(OptionsRowModel option)
        {
            // Only the exact text "Yes" stores true, and any other text stores false.
            InfoDoc.SetBool(option.Key, option.ValueText == "Yes");
        }

        private void SaveComboIntValue(OptionsRowModel option)
        {
            var key = option.GetSelectedKey();
            // With no selected key, nothing is written and the stored value stays as it was.
            if (key == null) return;
            InfoDoc.SetInt(option.Key, Convert.ToInt32(key));
        }

        private void SaveComboStringKeyValue(OptionsRowModel option)
        {
            // save the key of the selected pair, or the displayed text when the key is not a string
            var key = option.GetSelectedKey();
            var s = key as string ?? option.ValueText;
            // A null key also falls back to the displayed text.
            InfoDoc.SetString(option.Key, s);
        }

        #region LoadOptions

        private void LoadOptions()
        {
            // A new collection is assigned through the property, so the view sees the replacement.
            OptionRows = new System.Collections.ObjectModel.ObservableCollection<OptionsRowModel>();

            // The rows appear in the order GetAllOptions returns them.
            var options = Options.OptionsRow.GetAllOptions(_doc);
            var infoDoc = InfoDoc;

            foreach (var option in options)
            {
                // Options that CreateRow cannot map to a row kind return null and are left out of
                // the form.
                OptionsRowModel row = CreateRow(option, infoDoc);
                if (row == null) continue;

                OptionRows.Add(row);

                // remember graphic group pair items for initializing in InitGraphicGroupRows
                foreach (var p in GraphicGroupPairs())
                {
                    if (option.Key == p.GroupKey) p.RowGroup = row;
                    if (option.Key == p.GraphicKey) p.RowGraphic = row;
                    if (option.Key == p.TypeKey) p.RowType = row;
                }
            }

            // The pairs are initialised only after every row exists, because a pair's three rows
            // may appear anywhere in the list.
            InitGraphicGroupRows();

            // AddFeederIdEvents can overwrite locked rows' values, and the snapshot below is taken
            // afterwards, so those forced values count as loaded values rather than changes.
            AddFeederIdEvents();

            SelectStartingRow();

            // capture the loaded values for HasChanges
            _loadedValues = OptionRows.Where(r => r.IsSavedRow)
                                      .ToDictionary(r => r, r => r.ValueText);
        }

        /// <summary>
        /// The flags are tested in a fixed order and the first match wins. Null is returned when no
        /// flag matches.
        /// </summary>
        private OptionsRowModel CreateRow(Options.OptionsRow row, DMElementInfo infoDoc)
        {
            if (row.IsHeader)
            {
                return new OptionsRowModel { Label = row.Label, RowType = OptionsRowType.Header };
            }

            if (row.IsSubheader)
            {
                return new OptionsRowModel { Label = row.Label, RowType = OptionsRowType.SubHeader };
            }

            if (row.IsDouble)
            {
                // Length rows are shown in the document's units through GetLengthAsRevitString,
                // and other doubles use plain ToString.
                double d = infoDoc.GetDouble(row.Key);
                return new OptionsRowModel
                {
                    Key = row.Key,
                    Label = row.Label,
                    RowType = OptionsRowType.Double,
                    DoLengthConvertion = row.DoLengthConvertion,
                    IsEnabled = row.CanEditValue,
                    Value = row.DoLengthConvertion
                        ? ConduitSize.GetLengthAsRevitString(_doc, d)
                        : d.ToString(),
                };
            }

            if (row.IsInt)
            {
                return new OptionsRowModel
                {
                    Key = row.Key,
                    Label = row.Label,
                    RowType = OptionsRowType.Int,
                    IsEnabled = row.CanEditValue,
                    Value = infoDoc.GetInt(row.Key).ToString(),
                };
            }

            // The stored fraction is shown times 100, so 0.05 appears as 5. A missing value reads
            // as 0.03, which matches the fallback in SavePercentageValue.
            if (row.IsPercentage)
            {
                return new OptionsRowModel
                {
                    Key = row.Key,
                    Label = row.Label,
                    RowType = OptionsRowType.Percentage,
                    IsEnabled = row.CanEditValue,
                    Value = (infoDoc.GetDouble(row.Key, 0.03) * 100.0).ToString(),
                };
            }

            if (row.IsString)
            {
                return new OptionsRowModel
                {
                    Key = row.Key,
                    Label = row.Label,
                    RowType = OptionsRowType.String,
                    IsEnabled = row.CanEditValue,
                    Value = infoDoc.GetString(row.Key),
                };
            }

            if (row.IsBool)
            {
                var model = new OptionsRowModel
                {
                    Key = row.Key,
                    Label = row.Label,
                    RowType = OptionsRowType.Bool,
                };

                // The Yes and No labels match the "Yes" test in SaveBoolValue. A missing stored
                // value falls back to row.IsDefault.
                model.SetList(
                    new List<KeyValuePair<object, string>>
                    {
                        new KeyValuePair<object, string>("Yes", "Yes"),
                        new KeyValuePair<object, string>("No", "No"),
                    },
                    infoDoc.GetBool(row.Key, row.IsDefault) ? "Yes" : "No");
                return model;
            }

            // Fixed pulldowns with int keys become ComboInt rows, and all others become
            // ComboStringKey rows.
            if (row.IsFixedPulldown)
            {
                if (row.IsIntKeys)
                {
                    return CreateComboIntRow(row, infoDoc);
                }

                return CreateComboStringKeyRow(row, infoDoc);
            }

            if (row.IsPulldown)
            {
                // Self-keyed pulldown.
                string sKeptValue = infoDoc.GetString(row.Key);

                // check whether the saved value is one of the list values
                string sLabel;
                // A stored value missing from the list, or null, shows the first entry instead, so
                // OK then saves that entry. For example, list [A, B] with stored "C" shows "A".
                if (row.ValuesList != null && Array.IndexOf(row.ValuesList, sKeptValue) > -1)
                {
                    sLabel = sKeptValue;
                }
                else
                {
                    sLabel = row.ValuesList?.FirstOrDefault() ?? "";
                }

                var model = new OptionsRowModel
                {
                    Key = row.Key,
                    Label = row.Label,
                    RowType = OptionsRowType.ComboString,
                };

                model.SetList(SelfKeyedPairs(row.ValuesList), sLabel);
                return model;
            }

            if (row.IsDisplayPulldown)
            {
                // display-only pulldown, showing the first value of its list
                var model = new OptionsRowModel
                {
                    Key = row.Key,
                    Label = row.Label,
                    RowType = OptionsRowType.DisplayCombo,
                };

                // DisplayCombo rows hit the default branch in OkClick, so whatever is selected
                // here is never written back.
                model.SetList(SelfKeyedPairs(row.ValuesList), row.ValuesList?.FirstOrDefault() ?? "");
                return model;
            }

            if (row.IsLazyPulldown)
            {
                // the list starts with the stored value only
                string sText = infoDoc.GetString(row.Key) ?? "";

                var model = new OptionsRowModel
                {
                    Key = row.Key,
                    Label = row.Label,
                    RowType = OptionsRowType.ComboString,
                };

                // A null stored value becomes a single "" entry.
                model.SetList(SelfKeyedPairs(new[] { sText }), sText);
                return model;
            }

            return null;
        }

        private OptionsRowModel CreateComboIntRow(Options.OptionsRow row, DMElementInfo infoDoc)
        {
            var keyValues = new List<KeyValuePair<object, string>>();
            // Pairs stop at the shorter array, so three keys and two values give two pairs.
            int n = Math.Min(row.IntKeysList.Length, row.ValuesList.Length);
            for (int i = 0; i < n; i++)
            {
                keyValues.Add(new KeyValuePair<object, string>(row.IntKeysList[i], row.ValuesList[i]));
            }
            // When no value is stored, the first int key is the default, or 0 when there are no
            // keys.
            int iValue = infoDoc.GetInt(row.Key,
                row.IntKeysList.Length != 0 ? row.IntKeysList[0] : 0);
            // The stored int is compared with each key by Equals. When none matches, the first
            // label is used (so OK saves the first key), or "" when the list is empty.
            string sLabel = keyValues.FirstOrDefault(p => Equals(p.Key, iValue)).Value
                            ?? keyValues.FirstOrDefault().Value ?? "";

            var model = new OptionsRowModel
            {
                Key = row.Key,
                Label = row.Label,
                RowType = OptionsRowType.ComboInt,
            };
            model.SetList(keyValues, sLabel);
            return model;
        }

        private OptionsRowModel CreateComboStringKeyRow(Options.OptionsRow row, DMElementInfo infoDoc)
        {
            var keyValues = new List<KeyValuePair<object, string>>();
            int n = Math.Min(row.StringKeysList.Length, row.ValuesList.Length);
            for (int i = 0; i < n; i++)
            {
                keyValues.Add(new KeyValuePair<object, string>(row.StringKeysList[i], row.ValuesList[i]));
            }

            string sStored = infoDoc.GetString(row.Key);
            string sLabel;
            // An empty stored key selects the first label, or "" when there are no pairs.
            if (string.IsNullOrEmpty(sStored))
            {
                sLabel = keyValues.FirstOrDefault().Value ?? "";
            }
            else
            {
                var match = keyValues.FirstOrDefault(p => Equals(p.Key, sStored));
                if (match.Value != null)
                {
                    sLabel = match.Value;
                }
                else
                {
                    // A stored key missing from the list is inserted at the front as a self-keyed
                    // pair. It stays selected and is saved back unchanged on OK.
                    keyValues.Insert(0, new KeyValuePair<object, string>(sStored, sStored));
                    sLabel = sStored;
                }
            }

            var model = new OptionsRowModel
            {
                Key = row.Key,
                Label = row.Label,
                RowType = OptionsRowType.ComboStringKey,
            };
            model.SetList(keyValues, sLabel);
            return model;
        }

        // Self-keyed pair list: every value is also its own key.
        private static List<KeyValuePair<object, string>> SelfKeyedPairs(IEnumerable<string> values)
        {
            var list = new List<KeyValuePair<object, string>>();
            // A null sequence gives an empty list, and null entries become "".
            if (values == null) return list;
            foreach (var s in values)
            {
                list.Add(new KeyValuePair<object, string>(s ?? "", s ?? ""));
            }
            return list;
        }

        private void SelectStartingRow()
        {
            // Read from the same registry name that OkClick writes.
            string sLast = DMUtil.RegGetStr("Last Project Option Field Selected");

            OptionsRowModel row = null;
            if (!string.IsNullOrEmpty(sLast))
            {
                // Only saved rows can be chosen. When the remembered key is missing or not found,
                // the first saved row is used, and with none the selection is null.
                row = OptionRows.FirstOrDefault(x => x.Key == sLast && x.IsSavedRow);
            }

            if (row == null)
            {
                row = OptionRows.FirstOrDefault(x => x.IsSavedRow);
            }

            SelectedOptionRow = row;
            if (row != null)
            {
                // DoFocus is set only on the chosen row.
                row.DoFocus = true;
            }
        }

        // Looks a row up by its Options key.
        public OptionsRowModel FindOptionRow(string key)
        {
            // Returns null when there are no rows, when the key is empty or when nothing matches.
            // With duplicate keys, the first row wins.
            if (OptionRows == null || string.IsNullOrEmpty(key)) return null;
            return OptionRows.FirstOrDefault(x => x.Key == key);
        }

        // Checks that the families of the stored single line graphics are loaded in the document.
        public void CheckIfSingleLineGraphicExists()
        {
            // The same fourteen keys that the pairs use as GraphicKey. Values are read from the
            // stored info, not from the form, so unsaved edits are not included in the check.
            var cellNames = new List<string>
            {
                "OLD_feeder_default", "OLD_opc_default",
                "Generate_OLD_defaultPanel0Graphic", "Generate_OLD_defaultPanel1Graphic", "Generate_OLD_defaultPanel2Graphic",
                "Generate_OLD_defaultTransformer0Graphic", "Generate_OLD_defaultTransformer2Graphic",
                "Generate_OLD_defaultBranchCircuitGraphic",
                "Generate_Riser_defaultPanel0Graphic", "Generate_Riser_defaultPanel1Graphic", "Generate_Riser_defaultPanel2Graphic",
                "Generate_Riser_defaultTransformer0Graphic", "Generate_Riser_defaultTransformer2Graphic",
                "Generate_Riser_defaultBranchCircuitGraphic"
            };

            var names = new List<string>();
            foreach (var sCellName in cellNames)
                names.Add(InfoDoc.GetString(sCellName));

            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(
                _doc, names, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }


        // The feeder ID format is the one row whose edit changes other rows.
        private void AddFeederIdEvents()
        {
            var format = FindOptionRow("FeederId_format");
            // Without a format row, the method returns at once and _sInitFeederIdFormat keeps its
            // initial "".
            if (format == null) return;

            // Recorded before any toggle, so OkClick compares against the format the dialog opened
            // with.
            _sInitFeederIdFormat = format.ValueText;
            // The callback re-runs ToggleSequential with the row's new text whenever it is
            // invoked.
            format.OnValueChanged = row => ToggleSequential(row.ValueText);
            // Applied once now, so the form opens with the locked state that matches the stored
            // format.
            ToggleSequential(format.ValueText);
        }

        // Forces fixed values and locks their rows while sequential is selected.
        private void ToggleSequential(string sIdFormat)
        {
            // The text is compared with the enum member's ToString name.
            bool bSequential = sIdFormat == FeederTagFormat.Sequential.ToString();

            var locked = new Dictionary<string, string>
            {
                { "FeederId_autoCreate",   "Yes" },
                { "FeederId_copyToMaster", "No" },
                { "FeederId_copyFromMaster", "No" },
            };

            // Switching to Sequential sets autoCreate to Yes, sets both copy rows to No and
            // disables all three. Switching away re-enables them and leaves their values as they
            // were.
            foreach (var kv in locked)
            {
                var row = FindOptionRow(kv.Key);
                if (row == null) continue;

                if (bSequential)
                {
                    // assignment alone, without rebuilding the list
                    row.Value = kv.Value;
                }

                row.IsEnabled = !bSequential;
            }
        }

        // the feeder ID format when the dialog opened
        private string _sInitFeederIdFormat = "";

        #endregion LoadOptions
    }
}
