/*
 * Shows electrical panels in two views, an indented tree and a flat sorted list, and keeps their
 * selection tied to one integer element id. The view model walks the feeder network depth-first
 * from the root panels to build the tree rows, then builds the list from them by dropping repeats
 * and moving unused panels to the end. The SelectedPanel dependency property and the tree and list
 * selection handlers each push a change into the other views while the UpdatingSelectedPanel flag
 * is set, so the events raised by that push return early. PanelListItem is the row model for
 * panels, circuits or family types, and InfoClass holds element info values keyed by name or by
 * family-type index. A small text box control exposes bindable text and selects all of it on
 * focus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for PanelTreeList.xaml
    /// </summary>
    public partial class PanelTreeList : UserControl
    {
        /// <summary>
        /// Guard shared by the property setter, the property-changed callback and the selection
        /// handlers; while it is true, the selection events caused by one of them updating the
        /// others are ignored instead of bouncing back.
        /// </summary>
        bool UpdatingSelectedPanel = false;
        public PanelTreeList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Element id held as a plain int so it can bind two-way; -1 is the registered default.
        /// </summary>
        public int SelectedPanel
        {
            get
            {
                return Convert.ToInt32(GetValue(SelectedPanelProperty));
            }
            set
            {
                // SetValue also fires SelectedItem_PropertyChanged, which sees the flag already
                // set and returns, so the list and tree are synced once, here.
                if (!UpdatingSelectedPanel)
                {
                    var id = new ElementId(value);
                    UpdatingSelectedPanel = true;
                    SetValue(SelectedPanelProperty, value);
                    SetListItem(id);
                    SetTreeItem(id);
                    UpdatingSelectedPanel = false;
                }
            }
        }

        /// <summary>
        /// Binds two-way by default and runs SelectedItem_PropertyChanged on every change,
        /// including values pushed by a binding that never pass through the CLR setter.
        /// </summary>
        public static readonly DependencyProperty SelectedPanelProperty =
            DependencyProperty.Register("SelectedPanel", typeof(int), typeof(PanelTreeList),
                new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SelectedItem_PropertyChanged));

        /// <summary>
        /// Handles changes from any source; when the change came from this control itself the flag
        /// is already set and nothing is redone.
        /// </summary>
        private static void SelectedItem_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var ptl = obj as PanelTreeList;
            if (ptl != null)
            {
                if (!ptl.UpdatingSelectedPanel)
                {
                    var id = new ElementId(Convert.ToInt32(e.NewValue));
                    if (id != null)
                    {
                        ptl.UpdatingSelectedPanel = true;
                        // Writes back the value the property already holds; the list and tree sync
                        // that follows is what this branch is for.
                        ptl.SetValue(PanelTreeList.SelectedPanelProperty, id.GetIntValue());
                        ptl.SetListItem(id);
                        ptl.SetTreeItem(id);
                        ptl.UpdatingSelectedPanel = false;
                    }
                }
            }
        }

        /// <summary>
        /// Declared with new, so only calls made through a PanelTreeList reference move focus to
        /// the inner tree; calls through a UserControl or UIElement reference keep the base
        /// behavior.
        /// </summary>
        public new bool Focus()
        {
            return tree.Focus();
        }

        /// <summary>
        /// Raised with this control as sender, so subscribers see the PanelTreeList rather than the
        /// inner tree.
        /// </summary>
        public event MouseButtonEventHandler MouseDoubleClickTree;
        private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (MouseDoubleClickTree != null)
            {
                MouseDoubleClickTree(this, e);
            }
        }

        public event MouseButtonEventHandler MouseDoubleClickList;
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (MouseDoubleClickList != null)
            {
                MouseDoubleClickList(this, e);
            }
        }

        /// <summary>
        /// The tree already shows the new selection, so only the property and the list are updated;
        /// items that are not PanelTreeViewModelItem are ignored.
        /// </summary>
        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!UpdatingSelectedPanel)
            {
                var item = e.NewValue as PanelTreeViewModelItem;
                if (item != null)
                {
                    UpdatingSelectedPanel = true;
                    SetValue(PanelTreeList.SelectedPanelProperty, item.PanelId.GetIntValue());
                    SetListItem(item.PanelId);
                    UpdatingSelectedPanel = false;
                }
            }
        }

        /// <summary>
        /// Linear scan for the first row whose element id matches; rows without a panel instance
        /// are skipped, and if nothing matches the tree selection stays as it was.
        /// </summary>
        private void SetTreeItem(ElementId idToSelect)
        {
            foreach (PanelListItem item in tree.ItemsSource)
            {
                if (item.fi != null)
                {
                    if (item.fi.Id == idToSelect)
                    {
                        tree.SelectedItem = item;
                        tree.ScrollIntoView(item);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only the first added item is used, so a multi-item selection takes its first entry and a
        /// change that only removes items does nothing. The flag is raised before the check so that
        /// selecting the tree row does not call back into this handler.
        /// </summary>
        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!UpdatingSelectedPanel)
            {
                UpdatingSelectedPanel = true;
                if (e.AddedItems.Count > 0)
                {
                    PanelListItem item = e.AddedItems[0] as PanelListItem;
                    if (item.fi != null)
                    {
                        SetValue(PanelTreeList.SelectedPanelProperty, item.fi.Id.GetIntValue());
                        SetTreeItem(item.fi.Id);
                    }
                }
                UpdatingSelectedPanel = false;
            }
        }

        /// <summary>
        /// Mirror of List_SelectionChanged with the roles swapped: a tree selection updates the
        /// property and the list.
        /// </summary>
        private void Tree_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!UpdatingSelectedPanel)
            {
                UpdatingSelectedPanel = true;
                if (e.AddedItems.Count > 0)
                {
                    PanelListItem item = e.AddedItems[0] as PanelListItem;
                    if (item.fi != null)
                    {
                        SetValue(PanelTreeList.SelectedPanelProperty, item.fi.Id.GetIntValue());
                        SetListItem(item.fi.Id);
                    }
                }
                UpdatingSelectedPanel = false;
            }
        }

        /// <summary>
        /// Same scan as SetTreeItem, applied to the flat list.
        /// </summary>
        private void SetListItem(ElementId idToSelect)
        {
            foreach (PanelListItem item in list.ItemsSource)
            {
                if (item.fi != null)
                {
                    if (item.fi.Id == idToSelect)
                    {
                        list.SelectedItem = item;
                        list.ScrollIntoView(item);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search from _currentPanel: a node whose PanelId matches is marked selected
        /// and its children are not searched; otherwise every downstream panel is searched, so
        /// matches in separate branches are each marked.
        /// </summary>
        private void UpdateTreeFromList(ElementId idSelected, PanelTreeViewModelItem _currentPanel)
        {
            if (_currentPanel.PanelId == idSelected)
            {
                _currentPanel.IsSelected = true;
            }
            else
            {
                foreach (PanelTreeViewModelItem panel in _currentPanel.DownStreamPanels)
                {
                    UpdateTreeFromList(idSelected, panel);
                }
            }
        }

        /// <summary>
        /// Stores the treeList element's placement through WPFUtil under an empty key;
        /// LoadPlacement reads it back with the same key, so the two keys must stay equal.
        /// </summary>
        public void SavePlacement()
        {
            WPFUtil.SavePlacement(treeList, "");
        }

        public void LoadPlacement()
        {
            WPFUtil.LoadPlacement(treeList, "");
        }

    }
    /// <summary>
    /// Builds the panel tree and the flat panel list once, in the constructor; both properties
    /// return the same lists afterwards.
    /// </summary>
    public class PanelTreeListViewModelBase : ViewModelBase
    {
        private List<PanelListItem> panelList;
        private List<PanelListItem> panelTree;
        protected Autodesk.Revit.DB.Document doc;

        // Default = mark unused panels.
        protected virtual bool MarkUnusedPanels => true;

        /// <summary>
        /// MarkUnusedPanels is virtual and read here, during base construction, so an override runs
        /// before the derived constructor body and must not rely on fields that body sets.
        /// </summary>
        public PanelTreeListViewModelBase(Document _doc, bool bSetFirstPanel = true)
        {
            doc = _doc;
            panelTree = new List<PanelListItem>();
            // The caches exist only while the tree and list are built and are disposed in reverse
            // order when the using blocks end.
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                // Unused top-level panels are held back and added after every other root, so their
                // subtrees sit at the bottom of the tree.
                var unused = new List<FamilyInstance>();
                foreach (var panel in DistributionEquipment.FindRootPanels(doc, true, false))
                {
                    if (MarkUnusedPanels && DistributionEquipment.IsUnusedTopLevelPanel(panel))
                        unused.Add(panel);
                    else
                        addPanelToTreeList(panel, null, 0);
                }
                foreach (var panel in unused)
                {
                    int rootIndex = panelTree.Count;
                    addPanelToTreeList(panel, null, 0);
                    // Only the root row of an unused panel is marked; the downstream rows that
                    // addPanelToTreeList adds after it are not, so the row at rootIndex is used.
                    panelTree[rootIndex].IsUnusedPanel = true;
                }
                // Only the first row is preselected; an empty tree leaves nothing selected.
                if (bSetFirstPanel)
                {
                    if (panelTree.Count > 0)
                    {
                        panelTree.First().IsSelected = true;
                    }
                }
                // Must come last: the list copies IsUnusedPanel and IsOnOneLine from the tree
                // rows, so the flags have to be set first.
                BuildPanelListFromTree();
            }
        }

        public List<PanelListItem> PanelTree
        {
            get
            {
                return panelTree;
            }
        }

        public List<PanelListItem> PanelList
        {
            get
            {
                return panelList;
            }
        }

        /// <summary>
        /// Makes one list row per panel, keeps the first of any repeats through Equals (same
        /// element id), sorts by panel name, then uses OrderBy, which is stable, to move unused
        /// panels after used ones while keeping name order. Example: tree rows A, B, A again (fed
        /// from a second place), C unused give the list A, B, C.
        /// </summary>
        void BuildPanelListFromTree()
        {
            panelList = new List<PanelListItem>();
            foreach (var panel in panelTree)
            {
                // A new row rather than the tree row, so selection and highlight state are kept
                // apart between the two views; it has level 0 and the plain element name, not the
                // tree name from PanelNameForTree.
                var p = new PanelListItem(panel.fi);
                p.IsOnOneLine = panel.IsOnOneLine;
                p.IsUnusedPanel = panel.IsUnusedPanel;
                if (!panelList.Contains(p)) // Remove dupes (can happen if panel is fed-forward to multiple places).
                {
                    panelList.Add(p);
                }
            }
            panelList.Sort(DistributionEquipment.ComparePanelNames);
            panelList = panelList.OrderBy(x => x.IsUnusedPanel).ToList();
        }

        /// <summary>
        /// Pre-order walk: adds this panel's row at the given level, then recurses into its
        /// downstream panels, sorted by equipment name, at level + 1. feeders is passed by ref, so
        /// the list tested next may be one PanelNameForTree replaced. A panel whose first feeder
        /// comes from elsewhere still gets a row but is not expanded here, so a panel fed from two
        /// places has its subtree listed only once.
        /// </summary>
        private void addPanelToTreeList(FamilyInstance panel, FamilyInstance upstreamPanel, int level)
        {
            var feeders = DistributionEquipment.FindFeeders(panel);
            panelTree.Add(new PanelListItem(panel, level)
            {
                Name = DistributionEquipment.PanelNameForTree(panel, upstreamPanel, ref feeders, true),
                IsOnOneLine = OneLineDiagram.IsDeviceOnOneLine(panel),
            });
            // Roots pass a null upstream panel, which IsFeeder1From always accepts, so every root
            // is expanded.
            if (!IsFeeder1From(feeders, upstreamPanel))
                return; // No more downstream panels.
            foreach (var downstream in DistributionEquipment.FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, true))
            {
                addPanelToTreeList(downstream, panel, level + 1);
            }
        }

        /// <summary>
        /// Walks up the feeders to find the first equipment, including fed-forward devices which are not
        /// attached to the electrical circuit network, and checks whether it is the given upstream panel.
        /// </summary>
        static private bool IsFeeder1From(List<Autodesk.Revit.DB.Electrical.ElectricalSystem> feeders, FamilyInstance upstreamPanel)
        {
            // Ends the walk with false if the same equipment is reached twice, so a feeder loop
            // cannot spin forever.
            var alreadyVisited = new HashSet<ElementId>();
            while (feeders.Count > 0)
            {
                // Only the first feeder is followed at each step.
                var upstream = feeders[0].BaseEquipment;
                if (upstream == null || upstreamPanel == null || upstream.Id == upstreamPanel.Id)
                    return true; // Reached the top -- feeder 1 confirmed!
                // Equipment for which CanPanelDisplayOnSingleLine is true stops the walk when it
                // is not upstreamPanel; other equipment is stepped over through its own feeders.
                // Example: panel P fed through device D from panel U gives D first, D is stepped
                // over, then U matches and the result is true.
                if (DistributionEquipment.CanPanelDisplayOnSingleLine(upstream) || !alreadyVisited.Add(upstream.Id))
                    return false; // Reached a dead end or loop -- and haven't yet seen feeder 1.
                feeders = DistributionEquipment.FindFeeders(upstream);
            }
            // Also reached when a stepped-over device has no feeders, so such a chain counts as
            // confirmed.
            return true; // No upstream panel.
        }

    }
    /// <summary>
    /// Row model for the tree, the list and other views; each constructor fills a different subset
    /// of fi, es, type and family and leaves the rest null.
    /// </summary>
    public class PanelListItem : ViewModelBase
    {
        /// <summary>
        /// Name given to family types whose name is empty or only whitespace; IsValidType tests for
        /// it.
        /// </summary>
        private const string _notValidType = "Not Valid Type";
        public bool IsEnabled { get; set; } = true;
        
        

        string name;
        /// <summary>
        /// Set only by the panel constructor; Equals and GetHashCode depend on it.
        /// </summary>
        public FamilyInstance fi;
        public Autodesk.Revit.DB.Electrical.ElectricalSystem es;
        public FamilyType type;
        public Family family;

        private static readonly System.Windows.Media.SolidColorBrush UnusedPanelBrush = System.Windows.Media.Brushes.DarkGray;
        private System.Windows.Media.SolidColorBrush _foregroundBrush = System.Windows.Media.Brushes.Black;
        /// <summary>
        /// Index of the family type in the family info, or -1 when the type is null or not found.
        /// </summary>
        public int ixFamilyType = -1;

        /// <summary>
        /// _fi must not be null, since fi.Name is read. This is the only constructor that sets
        /// PanelId; the others leave it null.
        /// </summary>
        public PanelListItem(FamilyInstance _fi, int level = 0)
        {
            fi = _fi;
            IsOnOneLine = OneLineDiagram.IsDeviceOnOneLine(_fi);
            Level = level;
            Name = fi.Name;
            PanelId = _fi.Id;
            _fieldList = new System.Collections.Generic.Dictionary<string, object>();
        }


        /// <summary>
        /// Accepts a null circuit and gives the row an empty name.
        /// </summary>
        public PanelListItem(Autodesk.Revit.DB.Electrical.ElectricalSystem _es, int level = 0)
        {
            es = _es;
            Level = level;
            if (es != null)
            {
                Name = es.Name;
            }
            else
            {
                Name = "";
            }
            _fieldList = new System.Collections.Generic.Dictionary<string, object>();
        }

        /// <summary>
        /// Trailing whitespace is trimmed, and a name that is empty or only whitespace becomes the
        /// Not Valid Type marker. Example: " A1 " becomes " A1", while "  " becomes the marker.
        /// </summary>
        public PanelListItem(FamilyType type, Family family)
        {
            this.type = type;
            Level = 0;
            this.family = family;
            var familyInfo = ElementInfo.GetFamilyInfo(family);
            if (type != null)
            {
                Name = type.Name;
                Name = Name.TrimEnd();
                string tempName = string.Concat(Name.Where(c => !Char.IsWhiteSpace(c)));
                if (tempName == "")
                {
                    Name = _notValidType;
                }
            }
            else
            {
                Name = "";
            }
            // The lookup uses the untrimmed type.Name passed through DMFamily.TypeName; a null
            // type or a failed lookup leaves -1.
            if (type == null || !familyInfo.TryGetInt(DMFamily.TypeName(type.Name), out ixFamilyType))
            {
                ixFamilyType = -1;
            }
            _fieldList = new System.Collections.Generic.Dictionary<string, object>();

        }

        /// <summary>
        /// Case-insensitive, so a type whose real name matches the marker text in any case is also
        /// reported as not valid.
        /// </summary>
        public bool IsValidType => !string.Equals(Name, _notValidType, StringComparison.OrdinalIgnoreCase);

        public object ExtraDataObject { get; set; } = null;
        public ElementId PanelId { get; set; } = null;

        /// <summary>
        /// DisplayName is derived from Name, so both change notifications are raised.
        /// </summary>
        public string Name
        {
            get => name;
            set
            {
                name = value;
                RaisePropertyChanged("Name");
                RaisePropertyChanged("DisplayName");
            }
        }

        /// <summary>
        /// Indents three spaces per level; level 2 gives six leading spaces.
        /// </summary>
        public string DisplayName => new string(' ', Level * 3) + Name;

        /// <summary>
        /// SetLevel changes it without raising a DisplayName change, so a bound view shows the new
        /// indent only after Name is set again.
        /// </summary>
        private int Level { get; set; }
        public void SetLevel(int level)
        {
            Level = level;
        }

        bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Created empty in each constructor.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> _fieldList
        {
            get;
            set;
        }

        public System.Windows.Media.SolidColorBrush ForegroundBrush
        {
            get { return _foregroundBrush; }
            set
            {
                _foregroundBrush = value;
                RaisePropertyChanged("ForegroundBrush");
            }
        }
        bool _isHighlighted;
        /// <summary>
        /// Acts only on a real change. On highlight the system highlight color is used; when
        /// cleared the brush goes back to gray for unused panels or black otherwise.
        /// </summary>
        public bool IsHighlighted
        {
            get { return _isHighlighted; }
            set
            {
                if (!(_isHighlighted == value))
                {
                    _isHighlighted = value;
                    var brush = IsUnusedPanel ? UnusedPanelBrush : System.Windows.Media.Brushes.Black;
                    if (_isHighlighted)
                        brush = DMUtil.SystemColorToSolidColorBrush(System.Drawing.SystemColors.Highlight);
                    ForegroundBrush = brush;
                    RaisePropertyChanged("IsHighlighted");
                }
            }
        }

        bool _isUnusedPanel;
        /// <summary>
        /// The brush is only changed while not highlighted, so a highlighted row keeps its
        /// highlight color and IsHighlighted applies the gray once the highlight is cleared.
        /// </summary>
        public bool IsUnusedPanel
        {
            get => _isUnusedPanel;
            set
            {
                _isUnusedPanel = value;
                if (!_isHighlighted)
                    ForegroundBrush = value ? UnusedPanelBrush : System.Windows.Media.Brushes.Black;
                RaisePropertyChanged("IsUnusedPanel");
            }
        }

        public bool IsOnOneLine { get; set; }

        /// <summary>
        /// Same text as DisplayName, for controls that show items through ToString.
        /// </summary>
        public override string ToString()
        {
            return new string(' ', Level * 3) + Name;
        }

        /// <summary>
        /// Equal only when both rows wrap panel instances with the same element id; rows without a
        /// panel instance compare unequal to everything, themselves included.
        /// BuildPanelListFromTree relies on this to drop repeated panels.
        /// </summary>
        public override bool Equals(object obj)
        {
            var objAsPanelListItem = obj as PanelListItem;
            if (objAsPanelListItem != null)
            {
                if (objAsPanelListItem.fi != null && this.fi != null)
                {
                    return objAsPanelListItem.fi.Id == this.fi.Id;
                }
            }
            return false;
        }

        /// <summary>
        /// Rows without a panel instance all hash to 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (fi != null)
            {
                return fi.GetHashCode();
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Each stays null until its matching Get method runs with the needed element present.
        /// </summary>
        public InfoClass InfoPanelClassObject { get; set; } = null;
        public InfoClass InfoFamilyInstanceClassObject { get; set; } = null;
        public InfoClass InfoFamilyClassObject { get; set; } = null;
        public InfoClass InfoCircuitClassObject { get; set; } = null;

        /// <summary>
        /// Does nothing on rows without a panel instance.
        /// </summary>
        public void GetInfoPanel(Dictionary<string, Type> dictSearchList)
        {
            if (fi != null)
            {
                InfoPanelClassObject = new InfoClass(ElementInfo.GetPanelInfo, fi, dictSearchList);
            }
        }

        public void GetFamilyInstancePanel(Dictionary<string, Type> dictSearchList)
        {
            if (fi != null)
            {
                InfoFamilyInstanceClassObject = new InfoClass(ElementInfo.GetFamilyInstanceInfo, fi, dictSearchList);
            }
        }

        /// <summary>
        /// Uses the panel instance when present and then, when type is set, the family, replacing
        /// any earlier result.
        /// </summary>
        public void GetInfoFamily(Dictionary<string, Type> dictSearchList)
        {
            if (fi != null)
            {
                InfoFamilyClassObject = new InfoClass(ElementInfo.GetFamilyInfo, fi, dictSearchList);
            }
            if (type != null)
            {
                InfoFamilyClassObject = new InfoClass(ElementInfo.GetFamilyInfo, family, dictSearchList);
            }
        }

        /// <summary>
        /// Does nothing on rows without a circuit.
        /// </summary>
        public void GetInfoCircuit(Dictionary<string, Type> dictSearchList)
        {
            if (es != null)
            {
                InfoCircuitClassObject = new InfoClass(ElementInfo.GetCircuitInfo, es, dictSearchList);
            }
        }

        /// <summary>
        /// Holds a DMElementInfo and the values named in dictSearchList as read when built; getters
        /// read those values, setters write them and also the underlying info. When the info
        /// function returns null, _data stays null, every getter returns its default and every
        /// setter does nothing.
        /// </summary>
        public class InfoClass
        {
            public InfoClass(Func<FamilyInstance, DMElementInfo> funcInfo, FamilyInstance fi, System.Collections.Generic.Dictionary<string, Type> dictSearchList)
            {
                Info = funcInfo(fi);
                if (Info != null)
                {
                    _data = Info.GetValuesFromList(dictSearchList);
                }
            }

            public InfoClass(Func<Autodesk.Revit.DB.Electrical.ElectricalSystem, DMElementInfo> funcInfo, Autodesk.Revit.DB.Electrical.ElectricalSystem es, System.Collections.Generic.Dictionary<string, Type> dictSearchList)
            {
                Info = funcInfo(es);
                if (Info != null)
                {
                    _data = Info.GetValuesFromList(dictSearchList);
                }
            }

            public InfoClass(Func<Family, DMElementInfo> funcInfo, Family family, Dictionary<string, Type> dictSearchList)
            {
                Info = funcInfo(family);
                if (Info != null)
                {
                    _data = Info.GetValuesFromList(dictSearchList);
                }

            }
            public DMElementInfo Info { get; set; }
            private System.Collections.Generic.Dictionary<string, object> _data { get; set; }

            /// <summary>
            /// Key for per-type values: index 2 and key "Width" give "2::Width".
            /// </summary>
            private string IndexKey(int ixFamilyType, string sKey)
            {
                return $"{ixFamilyType}::{sKey}";
            }

            /// <summary>
            /// A missing key or a value that is not IConvertible gives 0, so 0 cannot tell a stored
            /// zero from an absent one. Strings are parsed with the current culture, and one that
            /// does not parse throws rather than returning 0.
            /// </summary>
            public double GetDouble(string sKey)
            {
                if (_data == null) return 0;
                if (_data.TryGetValue(sKey, out var raw))
                {
                    if (raw is IConvertible convertible)
                    {
                        return convertible.ToDouble(System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                return 0;
            }
            /// <summary>
            /// Same as GetDouble(string), read under the composite index key.
            /// </summary>
            public double GetDouble(int ixFamilyType, string sKey)
            {
                if (_data == null) return 0;
                if (_data.TryGetValue(IndexKey(ixFamilyType, sKey), out var raw))
                {
                    if (raw is IConvertible convertible)
                    {
                        return convertible.ToDouble(System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                return 0;
            }

            /// <summary>
            /// Updates the stored value first, then forwards it to Info under the same key.
            /// </summary>
            public void SetDouble(string sKey, double dValue)
            {
                if (_data == null) return;
                _data[sKey] = dValue;
                Info?.SetDouble(sKey, dValue);
            }
            /// <summary>
            /// Both the stored values and Info receive the composite "index::key" form.
            /// </summary>
            public void SetDouble(int ixFamilyType, string sKey, double dValue)
            {
                if (_data == null) return;
                _data[IndexKey(ixFamilyType, sKey)] = dValue;
                Info?.SetDouble(IndexKey(ixFamilyType, sKey), dValue);
            }

            /// <summary>
            /// int.MinValue marks a missing key or a value that is not IConvertible; stored doubles
            /// are rounded by the conversion, not truncated.
            /// </summary>
            public int GetInt(string sKey)
            {
                if (_data == null) return int.MinValue;
                if (_data.TryGetValue(sKey, out var raw))
                {
                    if (raw is IConvertible convertible)
                    {
                        return convertible.ToInt32(System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                return int.MinValue;
            }
            /// <summary>
            /// Same as GetInt(string), read under the composite index key.
            /// </summary>
            public int GetInt(int ixFamilyType, string sKey)
            {
                if (_data == null) return int.MinValue;
                if (_data.TryGetValue(IndexKey(ixFamilyType, sKey), out var raw))
                {
                    if (raw is IConvertible convertible)
                    {
                        return convertible.ToInt32(System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                return int.MinValue;
            }

            public void SetInt(string sKey, int iValue)
            {
                if (_data == null) return;
                _data[sKey] = iValue;
                Info?.SetInt(sKey, iValue);
            }
            public void SetInt(int ixFamilyType, string sKey, int iValue)
            {
                if (_data == null) return;
                _data[IndexKey(ixFamilyType, sKey)] = iValue;
                Info?.SetInt(IndexKey(ixFamilyType, sKey), iValue);
            }

            /// <summary>
            /// Follows IConvertible rules: any nonzero number is true, and strings must read as
            /// true or false or the conversion throws.
            /// </summary>
            public bool GetBool(string sKey)
            {
                if (_data == null) return false;
                if (_data.TryGetValue(sKey, out var raw))
                {
                    if (raw is IConvertible convertible)
                    {
                        return convertible.ToBoolean(System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                return false;
            }
            public bool GetBool(int ixFamilyType, string sKey)
            {
                if (_data == null) return false;
                if (_data.TryGetValue(IndexKey(ixFamilyType, sKey), out var raw))
                {
                    if (raw is IConvertible convertible)
                    {
                        return convertible.ToBoolean(System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                return false;
            }

            public void SetBool(string sKey, bool bValue)
            {
                if (_data == null) return;
                _data[sKey] = bValue;
                Info?.SetBool(sKey, bValue);
            }
            public void SetBool(int ixFamilyType, string sKey, bool bValue)
            {
                if (_data == null) return;
                _data[IndexKey(ixFamilyType, sKey)] = bValue;
                Info?.SetBool(IndexKey(ixFamilyType, sKey), bValue);
            }

            /// <summary>
            /// A stored null is not IConvertible, so it also comes back as an empty string.
            /// </summary>
            public string GetString(string sKey)
            {
                if (_data == null) return string.Empty;
                if (_data.TryGetValue(sKey, out var raw))
                {
                    if (raw is IConvertible convertible)
                    {
                        return convertible.ToString(System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                return string.Empty;
            }
            public string GetString(int ixFamilyType, string sKey)
            {
                if (_data == null) return string.Empty;
                if (_data.TryGetValue(IndexKey(ixFamilyType, sKey), out var raw))
                {
                    if (raw is IConvertible convertible)
                    {
                        return convertible.ToString(System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                return string.Empty;
            }

            /// <summary>
            /// Updates the stored value, then forwards it to Info under the same key.
            /// </summary>
            public void SetString(string sKey, string sValue)
            {
                if (_data == null) return;
                _data[sKey] = sValue;
                Info?.SetString(sKey, sValue);
            }
            public void SetString(int ixFamilyType, string sKey, string sValue)
            {
                if (_data == null) return;
                _data[IndexKey(ixFamilyType, sKey)] = sValue;
                Info?.SetString(IndexKey(ixFamilyType, sKey), sValue);
            }
        }
    }
    /// <summary>
    /// Interaction logic for TextBoxDM.xaml
    /// </summary>
    public partial class TextBoxDM : UserControl
    {
        public TextBoxDM()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Binds two-way by default and starts as an empty string.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty TextProperty =
                DependencyProperty.Register("Text", typeof(string), typeof(TextBoxDM), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


        /// <summary>
        /// Hides the inherited IsEnabled with a separate dependency property of the same name that
        /// defaults to true and, unlike Text, is not registered to bind two-way by default.
        /// </summary>
        public bool IsEnabled
        {
            get { return (bool)GetValue(TextBoxEnabledProperty); }
            set { SetValue(TextBoxEnabledProperty, value); }
        }

        public static readonly DependencyProperty TextBoxEnabledProperty =
                DependencyProperty.Register("IsEnabled", typeof(bool), typeof(TextBoxDM), new PropertyMetadata(true));

        /// <summary>
        /// Selects the whole text on focus so typing replaces the value instead of adding to it.
        /// </summary>
        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.SelectAll();
        }

    }

}
