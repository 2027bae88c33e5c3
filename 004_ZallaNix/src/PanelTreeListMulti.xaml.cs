using System; // PropertyChangedEventHandler, EventArgs, IDisposable
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls; // Grid
using System.Windows.Input;
using Diag = System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Colors;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm;
using ZallaNix.Utilities;
using ZallaNix.DistributionPanels;
using Autodesk.Revit.UI;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace ZallaNix
{
    // Interaction logic for PanelTreeListMulti.xaml
    public partial class PanelTreeListMulti : UserControl
    {
        #region Constructor
        public PanelTreeListMulti()
        {
            InitializeComponent();
                }

        /// <summary>
        /// if you need to set the focus on the tree for some reason
        /// </summary>
        /// <returns></returns>
        public bool Focus()
        {
            return tree.Focus();
        }
        #endregion

        #region Events

        /// <summary>
        /// if you want to do anything on double click, 
        /// for instance, transitioning to the panel schedule.
        /// </summary>
        public event MouseButtonEventHandler MouseDoubleClickTree;
        private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (MouseDoubleClickTree != null)
            {
                MouseDoubleClickTree(this, e);
            }
        }

        /// <summary>
        /// if you want to do anything on double click, 
        /// for instance, transitioning to the panel schedule.
        /// </summary>
        public event MouseButtonEventHandler MouseDoubleClickList;
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (MouseDoubleClickList != null)
            {
                MouseDoubleClickList(this, e);
            }
        }

        /// <summary>
        /// if you want to do anything after selection has changed but 
        /// don't want to implement through the view model, libe second-guessing it.
        /// </summary>
        public event Action List_SelectedItemsChanged;
        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (List_SelectedItemsChanged != null)
            {
                List_SelectedItemsChanged();
            }
        }

        /// <summary>
        /// if you want to do anything after selection has changed but 
        /// don't want to implement through the view model, libe second-guessing it.
        /// </summary>
        public event Action Tree_SelectedItemsChanged;
        private void Tree_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Tree_SelectedItemsChanged != null)
            {
                Tree_SelectedItemsChanged();
            }
        }

        public void SavePlacement()
        {
            WPFUtil.SavePlacement(treeList, "");
        }

        /// <summary>
        /// load window location from settings variable - useful for keeping the list in the same place if the user closes the dockable panel
        /// </summary>
        public void LoadPlacement()
        {
            WPFUtil.LoadPlacement(treeList, "");
        }
        #endregion
    }

    /// <summary>
    /// Used for PanelTreeListMulti - combining 
    /// </summary>
    public static class MutliPanelListExtensions
    {
        public static void ClearSelected(this System.Collections.ObjectModel.ObservableCollection<PanelListItem> list)
        {
            foreach (var pli in list)
                pli.IsSelected = false;
        }
        public static List<PanelListItem> GetSelected(this System.Collections.ObjectModel.ObservableCollection<PanelListItem> list)
        {
            List<PanelListItem> returnVal = new List<PanelListItem>();
            foreach (var pli in list)
            {
                if (pli.IsSelected)
                {
                    returnVal.Add(pli);
                }
            }
            return returnVal;
        }
        public static void SetSelected(this System.Collections.ObjectModel.ObservableCollection<PanelListItem> to_List, List<PanelListItem> from_list)
        {
            to_List.ClearSelected();

            foreach (var pli in to_List)
            {
                if (from_list.Any(x => x.PanelId == pli.PanelId))
                    pli.IsSelected = true;
            }
        }
    }

    /// <summary>
    /// Holds two independent collections of PanelListItem for the same panels, a feed tree and a
    /// flat list, and keeps their IsSelected flags matched by PanelId. Each constructor picks a
    /// load mode and always leaves at least the first tree item selected when anything loaded.
    /// </summary>
    public abstract class PanelTreeListMultiViewModelBase : ViewModelBase
    {
        #region Fields

        ObservableCollection<PanelListItem> treePanelList;
        ObservableCollection<PanelListItem> listBoxPanelList;
        protected Document doc;

        /// <summary>
        /// When true, panels for which DistributionEquipment.IsUnusedTopLevelPanel
        /// returns true are flagged as unused in both the tree and the list, and
        /// unused root panels are placed after the others.
        /// </summary>
        protected virtual bool MarkUnusedPanels => false;

        /// <summary>
        /// Per-instance memo of IsUnusedPanel for every FamilyInstance the
        /// view-model touches; cleared at the start of every load.
        /// </summary>
        Dictionary<ElementId, bool> unusedPanelCache = new Dictionary<ElementId, bool>();

        #endregion

        #region Constructors

        public PanelTreeListMultiViewModelBase(Document _doc, ElementId idSinglePanel = null)
        {
            doc = _doc;
            // An id of -1 is treated like null, meaning "no single panel", and loads the whole
            // tree.
            if ((idSinglePanel == null) || (idSinglePanel.GetIntValue() == -1))
            {
                LoadPanels();
                if (treePanelList.Count > 0)
                    treePanelList.First().IsSelected = true;
            }
            else
            {
                LoadSinglePanel(idSinglePanel);
                if (treePanelList.Count > 0)
                    treePanelList.First().IsSelected = true;
            }
        }

        public PanelTreeListMultiViewModelBase(Document _doc, List<int> idPanelList)
        {
            doc = _doc;
            if ((idPanelList == null)|| (idPanelList.Count == 0))
            {
                LoadPanels();
                if (treePanelList.Count > 0)
                    treePanelList.First().IsSelected = true;
            }
            else
            {
                // Duplicate ids are removed before loading. If none of the ids match a panel, this
                // falls back to loading every panel so the control is never left empty when panels
                // exist.
                LoadPanelsFromList(idPanelList.Select(x => x).Distinct().Select(x => new ElementId(x)).ToList());
                if (treePanelList.Count > 0)
                    treePanelList.All(x => x.IsSelected = true);
                else
                {
                    LoadPanels();
                    if (treePanelList.Count > 0)
                        treePanelList.First().IsSelected = true;

                }
            }
        }

        #endregion

        #region Properties

        public ObservableCollection<PanelListItem> TreePanelList
        {
            get
            {
                return treePanelList;
            }
        }

        public ObservableCollection<PanelListItem> ListBoxPanelList
        {
            get
            {
                return listBoxPanelList;
            }
        }

        /// <summary>
        /// Selection is read from the flat list only, so it reflects the tree only after
        /// TreeList_Changed has synced it.
        /// </summary>
        public List<PanelListItem> SelectedPanels
        {
            get => ListBoxPanelList.GetSelected();
        }

        /// <summary>
        /// Guards against re-entry: setting IsSelected on one list raises that list's
        /// SelectionChanged through the two-way binding, which would call the opposite _Changed
        /// method and bounce back. It is cleared before RaisePropertyChanged_all so that call is
        /// not suppressed.
        /// </summary>
        bool IgnoreChange { get; set; } = false;
        public void TreeList_Changed()
        {
            if (IgnoreChange) return;
            IgnoreChange = true;

            // SetSelected clears the target first, so the target ends up holding exactly the
            // source's selection, matched by PanelId rather than by reference, since the two lists
            // hold separate item objects.
            ListBoxPanelList.SetSelected(TreePanelList.GetSelected());

            IgnoreChange = false;

            RaisePropertyChanged_all();
        }

        public void ListBoxList_Changed()
        {
            if (IgnoreChange) return;
            IgnoreChange = true;
            TreePanelList.SetSelected(ListBoxPanelList.GetSelected());
            IgnoreChange = false;
            RaisePropertyChanged_all();
        }

        /// <summary>
        /// Hook for derived view-models to refresh dependent bindings after a selection sync; the
        /// base does nothing.
        /// </summary>
        public virtual void RaisePropertyChanged_all()
        {

        }
        #endregion

        #region Methods

        /// <summary>
        /// Memoized wrapper over DistributionEquipment.IsUnusedTopLevelPanel;
        /// always false unless MarkUnusedPanels is set.
        /// </summary>
        bool IsUnusedPanel(FamilyInstance panel)
        {
            // Keyed by element id, so a panel visited both in the tree walk and in the list build
            // is only evaluated once per load.
            if (!MarkUnusedPanels || panel == null) return false;
            bool memoized;
            if (!unusedPanelCache.TryGetValue(panel.Id, out memoized))
            {
                memoized = DistributionEquipment.IsUnusedTopLevelPanel(panel);
                unusedPanelCache[panel.Id] = memoized;
            }
            return memoized;
        }

        /// <summary>
        /// Adds the panel at the given depth, then recurses into downstream panels with level + 1.
        /// The item is always added, but children are expanded only when the first feeder's base
        /// equipment is the upstream panel given. This way a panel fed from several places shows
        /// its subtree once, under its first feeder.
        /// </summary>
        void addPanelToTreeList(FamilyInstance panel, FamilyInstance upstreamPanel, int level)
        {
            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);

            PanelListItem pli = new PanelListItem(panel, level);
            pli.IsUnusedPanel = IsUnusedPanel(panel);
            pli.Name = DistributionEquipment.PanelNameForTree(panel, upstreamPanel, ref feeders, true);
            pli.IsOnOneLine = OneLineDiagram.IsDeviceOnOneLine(panel);
                        
            treePanelList.Add(pli);

            if (feeders.Count > 0) // we should start from the 'root'.
            {
                // For a root call upstreamPanel is null, so a root that has feeders would throw
                // here.
                if (feeders.First().BaseEquipment.Id != upstreamPanel.Id) return;
            }

            var downstreamPanels = DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, false);
            foreach (var downstreamPanel in downstreamPanels)
            {
                addPanelToTreeList(downstreamPanel, panel, level + 1);
            }
        }
        /// <summary>
        /// Selects the list box panels whose ids are in the given list
        /// </summary>
        /// <param name="idList">ElementIds of the panels to select</param>
        public void SelectPanels(List<ElementId> idList)
        {
            // Only the flat list is changed; the tree is not resynced here, and the
            // property-changed notices just refresh the bindings.
            listBoxPanelList.ClearSelected();

            foreach (var panel in listBoxPanelList)
            {
                if (idList.Contains(panel.PanelId))
                {
                    panel.IsSelected = true;
                }
            }

            RaisePropertyChanged("ListBoxPanelList");
            RaisePropertyChanged("TreePanelList");
        }

        protected void LoadSinglePanel(ElementId idSinglePanel)
        {
            // Both lists start empty, so a missing id leaves them empty rather than null.
            treePanelList = new ObservableCollection<PanelListItem>();
            listBoxPanelList = new ObservableCollection<PanelListItem>();
            // Reset the memo per Load so no stale answer leaks from one load into the next.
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
                    // The first upstream panel names the item when the panel has feeders.
                    pli.Name = DistributionEquipment.PanelNameForTree(panel, DistributionEquipment.FindUpstreamPanels(panel).First(), ref feeders, true);
                }
                pli.IsOnOneLine = OneLineDiagram.IsDeviceOnOneLine(panel);
                treePanelList.Add(pli);
                // The list gets its own PanelListItem instead of sharing the tree's, so the two
                // ListBoxes can select independently. The unused flag is copied across.
                listBoxPanelList = new ObservableCollection<PanelListItem>() { new PanelListItem(panel, 0) { IsUnusedPanel = pli.IsUnusedPanel } };

            }

        }

        protected void LoadPanelsFromList(List<ElementId> idPanelList)
        {
            treePanelList = new ObservableCollection<PanelListItem>();
            listBoxPanelList = new ObservableCollection<PanelListItem>();
            // See LoadSinglePanel - same per-Load memo reset.
            unusedPanelCache.Clear();

            // Keeps the order of FindAllPanels and not the order of idPanelList; ids that match no
            // panel are simply dropped.
            var panelList = DistributionEquipment.FindAllPanels(doc, true, true, false).Select(x => (idPanelList.Contains(x.Id)) ? x : null).ToList();

            foreach (var panel in panelList)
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
        protected void LoadPanels()
        {
            treePanelList = new ObservableCollection<PanelListItem>();
            // The caches are scoped to this using block so that all lookups in the tree walk and
            // the list build share them and are released at the end.
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                unusedPanelCache.Clear();
                List<FamilyInstance> deferred = new List<FamilyInstance>();
                foreach (var panel in DistributionEquipment.FindRootPanels(doc, true, true))
                {
                    // Unused roots are held back so their subtrees land after all used roots.
                    if (IsUnusedPanel(panel)) { deferred.Add(panel); continue; }
                    addPanelToTreeList(panel, null, 0);
                }

                // Order the flat list box so unused panels sit at the bottom.
                listBoxPanelList = new ObservableCollection<PanelListItem>(DistributionEquipment.FindAllPanels(doc, true, true, false)
                    .OrderBy(x => IsUnusedPanel(x))  // false first, true last
                    .Select(x => new PanelListItem(x, 0) { IsUnusedPanel = IsUnusedPanel(x) }));

                // Despite its name, this set holds only the deferred root ids. They are skipped
                // here because they are added with their subtrees below. Every other panel the
                // tree walk did not reach is appended as a flat level-0 item, so the tree contains
                // every listed panel.
                var treeItemIds = new HashSet<ElementId>(deferred.Select(x => x.Id));
                foreach (var pli in listBoxPanelList)
                {
                    if (!treeItemIds.Contains(pli.PanelId)
                        && !treePanelList.Any(x => x.PanelId == pli.PanelId))
                    {
                        treePanelList.Add(new PanelListItem(pli.fi, 0) { IsUnusedPanel = pli.IsUnusedPanel });
                    }
                }

                // unused root panels go at the end of the tree
                foreach (var panel in deferred)
                {
                    addPanelToTreeList(panel, null, 0);
                }
            }
        }
        #endregion
    }
}
