/*
 * Builds two views of the document's electrical panels for a selection screen: a tree where each
 * panel is followed by the panels it feeds, indented by level, and a flat list box of panels. The
 * constructors choose what to load (every panel, one panel or a set of ids) and set a first
 * selection. Tree and list box hold separate PanelListItem objects for the same panel.
 * TreeList_Changed and ListBoxList_Changed therefore copy selection between them by PanelId, then
 * let subclasses refresh bindings through RaisePropertyChanged_all.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZallaNix
{
    public abstract class PanelTreeListMultiViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Subclasses override this to true to have unused panels flagged; while it is false,
        /// IsUnusedPanel reports false for every panel and nothing is cached.
        /// </summary>
        protected virtual bool MarkUnusedPanels => false;

        /// <summary>
        /// Holds the unused check per panel id, so each panel is evaluated once per load; every
        /// Load method clears it so answers from an earlier load are not reused.
        /// </summary>
        private Dictionary<ElementId, bool> unusedPanelCache = new Dictionary<ElementId, bool>();

        public PanelTreeListMultiViewModelBase(Document _doc, ElementId idSinglePanel = null)
        {
            doc = _doc;

            // A missing id, or one whose integer value is -1, means no single panel was given, so
            // every panel is loaded.
            if (idSinglePanel == null || idSinglePanel.GetIntValue() == -1)
            {
                LoadPanels();

                // Select first panely by Default
                if (treePanelList.Count > 0)
                {
                    // Only the first tree item is marked here; the list box selection is not set
                    // by this step.
                    treePanelList.First().IsSelected = true;
                }

            }
            else
            {
                LoadSinglePanel(idSinglePanel);

                // Select first panely by Default
                if (treePanelList.Count > 0)
                {
                    treePanelList.First().IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Loads the given panel ids, or every panel when the list is null or empty.
        /// </summary>
        public PanelTreeListMultiViewModelBase(Document _doc, List<int> idPanelList)
        {
            doc = _doc;

            if (idPanelList == null || idPanelList.Count == 0)
            {
                LoadPanels();

                // Select first panely by Default
                if (treePanelList.Count > 0)
                {
                    treePanelList.First().IsSelected = true;
                }

            }
            else
            {
                // Duplicate ids are dropped before conversion, e.g. [5, 5, 7] becomes element ids
                // 5 and 7; the identity Select changes nothing.
                LoadPanelsFromList(idPanelList.Select(x => x).Distinct().Select(x => new ElementId(x)).ToList());

                // Select Items from List
                if (treePanelList.Count > 0)
                {
                    // Each assignment yields true, so All visits every item and the whole loaded
                    // set ends up selected.
                    treePanelList.All(x => x.IsSelected = true);
                }
                else
                {
                    // None of the ids matched a panel, so the screen falls back to all panels with
                    // the first one selected.
                    LoadPanels();

                    // Select first panely by Default
                    if (treePanelList.Count > 0)
                    {
                        treePanelList.First().IsSelected = true;
                    }
                }

            }
        }


        /// <summary>
        /// Tree rows in display order; each item's level gives its indentation, 0 for roots.
        /// </summary>
        ObservableCollection<PanelListItem> treePanelList;

        public ObservableCollection<PanelListItem> TreePanelList
        {
            get
            {
                return treePanelList;
            }
        }

        /// <summary>
        /// Flat panel list at level 0, built from item objects distinct from the tree's.
        /// </summary>
        ObservableCollection<PanelListItem> listBoxPanelList;

        public ObservableCollection<PanelListItem> ListBoxPanelList
        {
            get
            {
                return listBoxPanelList;
            }
        }

        public List<PanelListItem> SelectedPanels
        {
            get
            {
                return ListBoxPanelList.GetSelected();
            }
        }

        /// <summary>
        /// Set while one list's selection is copied onto the other, so a change handler fired
        /// during that copy returns at once instead of copying back.
        /// </summary>
        bool IgnoreChange { get; set; } = false;
        public void TreeList_Changed()
        {
            if (IgnoreChange) return;
            IgnoreChange = true;

            // sync Listbox to Tree
            ListBoxPanelList.SetSelected(TreePanelList.GetSelected());

            IgnoreChange = false;

            // Runs after the guard is cleared, so subclasses see the finished sync.
            RaisePropertyChanged_all();
        }
        public void ListBoxList_Changed()
        {
            if (IgnoreChange) return;
            IgnoreChange = true;

            // sync Tree to Listbox
            TreePanelList.SetSelected(ListBoxPanelList.GetSelected());

            IgnoreChange = false;
            RaisePropertyChanged_all();
        }

        /// <summary>
        /// Empty hook that subclasses override to announce properties that depend on the selection.
        /// </summary>
        public virtual void RaisePropertyChanged_all() { }


        /// <summary>
        /// Answers false without checking when marking is off or the panel is null; otherwise asks
        /// DistributionEquipment once per panel id and serves later calls from the cache.
        /// </summary>
        private bool IsUnusedPanel(FamilyInstance panel)
        {
            if (!MarkUnusedPanels || panel == null)
                return false;

            // return from cache if present
            if (unusedPanelCache.TryGetValue(panel.Id, out bool val))
                return val;

            val = DistributionEquipment.IsUnusedTopLevelPanel(panel);
            unusedPanelCache[panel.Id] = val;
            return val;
        }

        /// <summary>
        /// Adds the panel at the given depth and then, recursively, each panel it feeds at depth +
        /// 1, so a root with one child and one grandchild gives rows at levels 0, 1 and 2 in that
        /// order.
        /// </summary>
        private void addPanelToTreeList(FamilyInstance panel, FamilyInstance upstreamPanel, int level)
        {
            var feeders = DistributionEquipment.FindFeeders(panel);

            var pli = new PanelListItem(panel, level);
            pli.IsUnusedPanel = IsUnusedPanel(panel);

            // feeders is passed by reference, so the check below sees whatever list
            // PanelNameForTree leaves in it.
            pli.Name = DistributionEquipment.PanelNameForTree(panel, upstreamPanel, ref feeders, true);
            pli.IsOnOneLine = OneLineDiagram.IsDeviceOnOneLine(panel);
            treePanelList.Add(pli);

            // When the first feeder starts at equipment other than the panel this row sits under,
            // the branch stops and the panel's children are not listed beneath this row.
            if (feeders.Count > 0 && feeders[0].BaseEquipment.Id != upstreamPanel.Id)
                return;

            // Children arrive sorted by equipment name, so siblings appear in that order.
            var downstreamPanels = DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, false);
            foreach (var down in downstreamPanels)
            {
                addPanelToTreeList(down, panel, level + 1);
            }
        }

        /// <summary>
        /// Marks list box items whose PanelId is in idList and clears all others; the tree's flags
        /// are not touched, both properties are only announced as changed.
        /// </summary>
        public void SelectPanels(List<ElementId> idList)
        {
            // Select ListBox items
            listBoxPanelList.ClearSelected();
            foreach (var item in listBoxPanelList)
            {
                if (idList.Contains(item.PanelId))
                {
                    item.IsSelected = true;
                }
            }

            RaisePropertyChanged(nameof(ListBoxPanelList));
            RaisePropertyChanged(nameof(TreePanelList));


        }



        /// <summary>
        /// Shows just the given element; if it is not a FamilyInstance both lists stay empty.
        /// </summary>
        protected void LoadSinglePanel(ElementId idSinglePanel)
        {
            treePanelList = new ObservableCollection<PanelListItem>();
            listBoxPanelList = new ObservableCollection<PanelListItem>();

            unusedPanelCache.Clear();

            var panel = doc.GetElement(idSinglePanel) as FamilyInstance;
            if (panel != null)
            {
                var pli = new PanelListItem(panel, 0);
                pli.IsUnusedPanel = IsUnusedPanel(panel);
                List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
                if (feeders.Count == 0)
                {
                    pli.Name = DistributionEquipment.PanelNameForTree(panel, null, ref feeders, true);
                }
                else
                {
                    // A fed panel is named relative to the first panel found upstream of it.
                    pli.Name = DistributionEquipment.PanelNameForTree(panel, DistributionEquipment.FindUpstreamPanels(panel).First(), ref feeders, true);
                }

                pli.IsOnOneLine = OneLineDiagram.IsDeviceOnOneLine(panel);
                treePanelList.Add(pli);

                // The list box gets its own item for the same panel, copying only the unused flag,
                // not the name or one-line state.
                listBoxPanelList = new ObservableCollection<PanelListItem>() { new PanelListItem(panel, 0) { IsUnusedPanel = pli.IsUnusedPanel } };
            }
        }

        /// <summary>
        /// Rows follow the order FindAllPanels returns, not the order of idPanelList.
        /// </summary>
        protected void LoadPanelsFromList(List<ElementId> idPanelList)
        {
            treePanelList = new ObservableCollection<PanelListItem>();
            listBoxPanelList = new ObservableCollection<PanelListItem>();

            unusedPanelCache.Clear();

            // Panels whose id is not in the list become null here and are skipped by the loop
            // below.
            var panels = DistributionEquipment.FindAllPanels(doc, true, true, false)
                                .Select(x => idPanelList.Contains(x.Id) ? x : null).ToList();
            foreach (var panel in panels)
            {
                if (panel != null)
                {
                    var pli = new PanelListItem(panel, 0);
                    pli.IsUnusedPanel = IsUnusedPanel(panel);
                    List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
                    if (feeders.Count == 0)
                    {
                        pli.Name = DistributionEquipment.PanelNameForTree(panel, null, ref feeders, true);
                    }
                    else
                    {
                        pli.Name = DistributionEquipment.PanelNameForTree(panel, DistributionEquipment.FindUpstreamPanels(panel).First(), ref feeders, true);
                    }

                    pli.IsOnOneLine = OneLineDiagram.IsDeviceOnOneLine(panel);
                    treePanelList.Add(pli);

                    listBoxPanelList.Add(new PanelListItem(panel, 0) { IsUnusedPanel = pli.IsUnusedPanel });
                }
            }
        }

        /// <summary>
        /// Fills the tree in three passes: used root panels with their feed trees, then at level 0
        /// any panel the walk did not reach, then unused roots with their trees last. The list box
        /// orders false before true on the unused flag, so unused panels sit at its end.
        /// </summary>
        protected void LoadPanels()
        {
            treePanelList = new ObservableCollection<PanelListItem>();
            // The tree and list box are built inside these scopes, which are disposed as soon as
            // loading ends.
            using (new DistributionEquipment.Caches(true))
            {
                using (new ElementInfo.FamilyInfoCache())
                {

                    unusedPanelCache.Clear();

                    // make unused panel list and exclude from main panel list
                    List<FamilyInstance> unusedList = new List<FamilyInstance>();

                    var rootPanels = DistributionEquipment.FindRootPanels(doc, true, true);

                    // Unused roots are set aside instead of added now, so they end up after all
                    // used panels.
                    foreach (var panel in rootPanels)
                    {
                        if (IsUnusedPanel(panel))
                        {
                            unusedList.Add(panel);

                        }
                        else
                            addPanelToTreeList(panel, null, 0);
                    }

                    // Make list for listbox - include all panels and mark unused
                    listBoxPanelList = new ObservableCollection<PanelListItem>(DistributionEquipment.FindAllPanels(doc, true, true, false)
                                    .OrderBy(x => IsUnusedPanel(x))
                                    .Select(x => new PanelListItem(x, 0) { IsUnusedPanel = IsUnusedPanel(x) }));

                    // A set of ids gives fast membership checks in the loop below.
                    HashSet<ElementId> idUnusedList = new HashSet<ElementId>(unusedList.Select(x => x.Id));

                    // check for devices that did not get added to tree list
                    // these are panels that have a parent, but parent is missing ... 
                    foreach (var pli in listBoxPanelList)
                    {
                        // do not add unused panels
                        if (!idUnusedList.Contains(pli.PanelId))
                        {
                            // do not add panel if it already in the list
                            if (!TreePanelList.Any(x => x.PanelId == pli.PanelId))
                            {
                                // A panel missed by the walk is added flat at level 0, without its
                                // downstream panels.
                                TreePanelList.Add(new PanelListItem(pli.fi, 0) { IsUnusedPanel = pli.IsUnusedPanel });
                            }
                        }
                    }

                    // Add unused panels
                    foreach (var panel in unusedList)
                    {
                        // Unused roots go last, each followed by its feed tree.
                        addPanelToTreeList(panel, null, 0);
                    }

                }
            }
        }


        /// <summary>
        /// Document all loading reads from; each constructor sets it before any load runs.
        /// </summary>
        protected Document doc;
    }

    public static class MutliPanelListExtensions
    {
        /// <summary>
        /// Clears the selection flag of every item.
        /// </summary>
        public static void ClearSelected(this ObservableCollection<PanelListItem> list)
        {
            foreach (var item in list)
                item.IsSelected = false;
        }

        /// <summary>
        /// Returns the selected items in list order, or an empty list when none are selected.
        /// </summary>
        public static List<PanelListItem> GetSelected(this ObservableCollection<PanelListItem> list)
        {
            List<PanelListItem> selectedItems = new List<PanelListItem>();
            foreach (var item in list)
            {
                if (item.IsSelected)
                {
                    selectedItems.Add(item);
                }
            }
            return selectedItems;
        }

        /// <summary>
        /// Clears the target first so only matches stay selected, then marks each target item whose
        /// PanelId appears in from_list. Matching by id rather than by object lets it copy
        /// selection between tree and list box, whose items are different instances. Each check
        /// scans from_list, so the cost grows with the product of both lengths.
        /// </summary>
        public static void SetSelected(this ObservableCollection<PanelListItem> to_List, List<PanelListItem> from_list)
        {
            to_List.ClearSelected();
            foreach (var item in to_List)
            {
                bool isFound = from_list.Any(x => x.PanelId == item.PanelId);

                if (isFound)
                {
                    item.IsSelected = true;
                }
            }
        }


    }
}
