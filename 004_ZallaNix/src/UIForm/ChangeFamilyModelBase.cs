/*
 * Supplies the state behind the graphic-selection dialog: labels, group lists, the graphics in a
 * group, the types of a graphic, and the chosen graphic and type. ChangeFamilyModelBase holds the
 * shared selection state and the type defaults. EquipmentChangeFamilyModel reads
 * OneLineDiagram.EquipmentGraphics and picks one of three group lists from the placement it is
 * seeded with. FeederGraphicsModelBase and its feeder, OCP and ID subclasses read
 * OneLineDiagram.FeederGraphics and differ in group source, labels and IncludeNone. A model is
 * seeded through SetFamily or SelectByFile before the view model is built, because the view model
 * reads SelectedGraphic and SelectedType once, when it picks its first group, graphic and type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Shared;
using DocumentOld = Autodesk.Revit.DB.Document;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Base state for the Modify Graphic / Select Graphic dialog. The flow is the same for every
    /// kind of graphic; only the source group list, whether "None" is offered, and the labels
    /// differ, so subclasses override just those bits.
    /// </summary>
    public abstract class ChangeFamilyModelBase : IChangeFamilyModel
    {
        /// <summary>
        /// Used for the symbol-list and default-type lookups and for each Load; the equipment model
        /// also passes it to the family-existence check.
        /// </summary>
        protected readonly DocumentOld doc;

        protected ChangeFamilyModelBase(DocumentOld document)
        {
            doc = document;
        }

        public abstract string Title { get; }
        public abstract string GroupLabel { get; }
        public abstract string GraphicLabel { get; }
        public abstract string TypeLabel { get; }
        public abstract string PlacementKey { get; }

        public abstract bool Load();

        public abstract IReadOnlyList<GraphicGroupVM> Groups { get; }
        public abstract IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group);

        /// <summary>
        /// Written by seeding (ApplyMatch, SelectByFile) and by the view model whenever its active
        /// graphic changes; null means nothing is chosen.
        /// </summary>
        public GraphicChoiceVM SelectedGraphic { get; set; }
        /// <summary>
        /// Current family and type stay empty and hidden unless the equipment model's SetFamily
        /// finds a device model for the placement.
        /// </summary>
        public string CurrentFamily { get; protected set; } = "";
        public string CurrentType { get; protected set; } = "";
        public bool ShowCurrentFamilyType { get; protected set; }
        /// <summary>
        /// Starts empty; an empty value makes the view model's DefaultType fall through to
        /// DefaultTypeFor instead of keeping it.
        /// </summary>
        public string SelectedType { get; set; } = "";

        // Default behaviour: whatever the selected graphic's family symbol list offers.
        public virtual IReadOnlyList<string> TypesFor(GraphicChoiceVM graphic)
        {
            // A null graphic yields null rather than an empty list, and the callers here treat
            // null and empty alike.
            return graphic == null ? null : OneLineDiagram.LoadFamilySymbolList(graphic.File, doc);
        }

        // Defaults to the family's template type when it is offered, otherwise the first type.
        public virtual string DefaultTypeFor(GraphicChoiceVM graphic)
        {
            // Example: types [A, B] with template B gives B, and with template C gives A; with no
            // types at all the current SelectedType comes back unchanged, so an earlier choice
            // survives.
            var types = TypesFor(graphic);
            if (types == null || types.Count == 0)
            {
                return SelectedType;
            }
            var template = OneLineDiagram.GetDefaultTypeFromFamily(graphic.File, doc);
            return types.Contains(template) ? template : types[0];
        }

        public virtual void OnLoaded() { }
        public virtual void OnGraphicSelected(GraphicChoiceVM graphic) { }

        /// <summary>
        /// Highlights the graphic that corresponds to an existing placement and takes over its
        /// type name. Shared by the equipment and the feeder based models.
        /// </summary>
        protected void ApplyMatch(FamilyInstance fi, Func<int, IReadOnlyList<GraphicChoiceVM>> graphicsForGroupId,
            IReadOnlyList<GraphicChoiceVM> scanCandidates)
        {
            // Both the group-id lookup and the scan list go to ChangeFamilyMatch.Match; without a
            // match the previous graphic and type are left as they are.
            var match = ChangeFamilyMatch.Match(fi, graphicsForGroupId, scanCandidates);
            if (match != null)
            {
                SelectedGraphic = match;
                // The type comes from the placement's own symbol, not from the graphic's type
                // list, so the list may not offer it; the view model keeps it only when the list
                // contains it.
                SelectedType = fi.Symbol.Name;
            }
        }

        protected bool SelectByFile(string file, string type, IReadOnlyList<GraphicChoiceVM> scanCandidates)
        {
            // Exact, case-sensitive comparison; when several candidates share a file, the first in
            // scan order wins.
            var match = scanCandidates.FirstOrDefault(o => o.File == file);
            if (match != null)
            {
                SelectedGraphic = match;
                SelectedType = type;
                return true;
            }
            return false;
        }
    }

    /// <summary>Equipment / riser diagram graphic selection.</summary>
    public sealed class EquipmentChangeFamilyModel : ChangeFamilyModelBase
    {
        /// <summary>
        /// Decides only the labels; the graphic lists themselves do not depend on it.
        /// </summary>
        private readonly DMProduct _dmType;
        /// <summary>
        /// Stays at the enum's default until SetFamily runs, which resets it to OTHER before
        /// anything else.
        /// </summary>
        private OneLineDiagram.EquipmentGraphics.Group.GroupType _groupType;

        public EquipmentChangeFamilyModel(DocumentOld document, DMProduct dmType = DMProduct.Elec) : base(document)
        {
            _dmType = dmType;
        }

        public override string Title => "Modify Graphic";
        /// <summary>
        /// Any product other than Elec gets the riser wording.
        /// </summary>
        public override string GroupLabel => _dmType == DMProduct.Elec ? "Equipment Type:" : "Riser Group:";
        public override string GraphicLabel => _dmType == DMProduct.Elec ? "Single-Line Diagram Graphic" : "Riser Diagram Graphic";
        public override string TypeLabel => _dmType == DMProduct.Elec ? "Single-Line Diagram Type" : "Riser Diagram Type";
        public override string PlacementKey => "Equipment";

        public override bool Load()
        {
            return OneLineDiagram.EquipmentGraphics.Load(doc);
        }

        public override IReadOnlyList<GraphicGroupVM> Groups
        {
            get
            {
                // PANEL and TRANSFORMER pick their own lists; every other group type, OTHER
                // included, falls through to GroupListOther. A new list is built on each read.
                var src = _groupType == OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL ? OneLineDiagram.EquipmentGraphics.GroupListPanel
                    : _groupType == OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER ? OneLineDiagram.EquipmentGraphics.GroupListTransformer
                    : OneLineDiagram.EquipmentGraphics.GroupListOther;
                return src.Select(ToGroup).ToList();
            }
        }

        public override IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group)
        {
            // A null group, or an id missing from OneLineList, gives an empty list rather than
            // null, so the view model can bind it directly.
            return group != null && OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out var list)
                ? list.Select(ToChoice).ToList()
                : (IReadOnlyList<GraphicChoiceVM>)Array.Empty<GraphicChoiceVM>();
        }

        public override void OnLoaded()
        {
            // With nothing selected there is no file to check.
            if (SelectedGraphic != null)
            {
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, SelectedGraphic.File,
                    OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }

        public override void OnGraphicSelected(GraphicChoiceVM graphic)
        {
            if (graphic != null)
            {
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, graphic.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }

        /// <summary>Seeds the initial selection from an existing placement.</summary>
        public void SetFamily(FamilyInstance fi)
        {
            // Reset before the null check, so a reused model never keeps the previous placement's
            // group type.
            _groupType = OneLineDiagram.EquipmentGraphics.Group.GroupType.OTHER;
            if (fi == null)
            {
                return;
            }

            // When no device model is found, the current family/type panel is cleared and hidden,
            // and the group type stays OTHER.
            var equ = OneLineDiagram.DeviceModelFromOneLine(fi);
            if (equ != null)
            {
                CurrentFamily = equ.Symbol.Family.Name;
                CurrentType = equ.Symbol.Name;
                ShowCurrentFamilyType = true;
            }
            else
            {
                CurrentFamily = "";
                CurrentType = "";
                ShowCurrentFamilyType = false;
            }

            // The transformer test is applied only to equipment that passes the panel test, so
            // equipment that is not a panel lands in OTHER even if it is a transformer.
            if (equ != null && DistributionEquipment.IsPanel(equ))
            {
                _groupType = DistributionEquipment.IsXFMR(equ)
                    ? OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER
                    : OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL;
            }

            // The graphics are loaded from the placement's own document rather than from doc;
            // _groupType is already set because ScanCandidates reads Groups, which picks its list
            // from it.
            OneLineDiagram.EquipmentGraphics.Load(fi.Document);
            ApplyMatch(fi, GraphicsForGroupId, ScanCandidates());
        }

        /// <summary>
        /// Looks up any group id in the full OneLineList, unlike ScanCandidates, which covers only
        /// the groups the current group type offers.
        /// </summary>
        private IReadOnlyList<GraphicChoiceVM> GraphicsForGroupId(int groupId) =>
            OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(groupId, out var list)
                ? list.Select(ToChoice).ToList()
                : (IReadOnlyList<GraphicChoiceVM>)Array.Empty<GraphicChoiceVM>();

        /// <summary>
        /// Flattens every graphic of every offered group into one list, in group order, for
        /// ApplyMatch.
        /// </summary>
        private IReadOnlyList<GraphicChoiceVM> ScanCandidates() =>
            Groups.SelectMany(GraphicsFor).ToList();

        /// <summary>
        /// Each call builds new view-model objects, so two reads of the same group give distinct
        /// instances.
        /// </summary>
        private static GraphicGroupVM ToGroup(OneLineDiagram.EquipmentGraphics.Group g) => new GraphicGroupVM {Id = g.Id, Name = g.Name};
        private static GraphicChoiceVM ToChoice(OneLineDiagram.EquipmentGraphics.OneLine o) =>
            new GraphicChoiceVM {Name = o.Name, File = o.File, GroupId = o.GroupId};
    }

    /// <summary>
    /// Base for the feeder, OCP and ID graphic selections. They differ only in the source group
    /// list, whether "None" is offered, and what it is called.
    /// </summary>
    public abstract class FeederGraphicsModelBase : ChangeFamilyModelBase
    {
        /// <summary>When set, graphics come from the list that also holds a "None" choice.</summary>
        protected bool IncludeNone;

        protected FeederGraphicsModelBase(DocumentOld document) : base(document)
        {
        }

        /// <summary>
        /// Each subclass picks the FeederGraphics group collection that feeds both Groups and
        /// ScanCandidates.
        /// </summary>
        protected abstract ObservableCollection<OneLineDiagram.FeederGraphics.Group> GroupSource { get; }

        public override bool Load()
        {
            return OneLineDiagram.FeederGraphics.Load(doc);
        }

        /// <summary>
        /// Converted afresh from GroupSource on every read.
        /// </summary>
        public override IReadOnlyList<GraphicGroupVM> Groups =>
            GroupSource.Select(ToGroup).ToList();

        /// <summary>Seeds the initial selection from an existing placement.</summary>
        public void SetFamily(FamilyInstance fi)
        {
            if (fi == null)
            {
                return;
            }

            // Load runs on doc before ScanCandidates reads the lists; a null placement skips both
            // and leaves the selection untouched.
            Load();
            ApplyMatch(fi, GraphicsForGroupId, ScanCandidates());
        }

        public bool SelectByFile(string file, string type)
        {
            // Scans every graphic of every source group; returns false and changes nothing when no
            // graphic has that file.
            return SelectByFile(file, type, ScanCandidates());
        }

        public override IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group)
        {
            if (group == null)
            {
                return Array.Empty<GraphicChoiceVM>();
            }
            // IncludeNone only switches which dictionary the dialog's graphic list is drawn from.
            var dict = IncludeNone ? OneLineDiagram.FeederGraphics.GraphicListWithNone : OneLineDiagram.FeederGraphics.GraphicList;
            return dict.TryGetValue(group.Id, out var list) ? list.Select(ToChoice).ToList()
                : (IReadOnlyList<GraphicChoiceVM>)Array.Empty<GraphicChoiceVM>();
        }

        /// <summary>
        /// Always reads GraphicList whatever IncludeNone is, so matching and SelectByFile scan the
        /// same list the dialog shows when IncludeNone is false.
        /// </summary>
        private IReadOnlyList<GraphicChoiceVM> GraphicsForGroupId(int groupId) =>
            OneLineDiagram.FeederGraphics.GraphicList.TryGetValue(groupId, out var list)
                ? list.Select(ToChoice).ToList()
                : (IReadOnlyList<GraphicChoiceVM>)Array.Empty<GraphicChoiceVM>();

        private IReadOnlyList<GraphicChoiceVM> ScanCandidates() =>
            GroupSource.SelectMany(g => GraphicsForGroupId(g.Id)).ToList();

        private static GraphicGroupVM ToGroup(OneLineDiagram.FeederGraphics.Group g) => new GraphicGroupVM {Id = g.Id, Name = g.Name};
        private static GraphicChoiceVM ToChoice(OneLineDiagram.FeederGraphics.OneLine o) =>
            new GraphicChoiceVM {Name = o.Name, File = o.File, GroupId = o.GroupId};
    }

    public sealed class FeederChangeFamilyModel : FeederGraphicsModelBase
    {
        public FeederChangeFamilyModel(DocumentOld document) : base(document)
        {
            // The feeder dialog always lists graphics from GraphicList.
            IncludeNone = false;
        }

        protected override ObservableCollection<OneLineDiagram.FeederGraphics.Group> GroupSource => OneLineDiagram.FeederGraphics.GroupList;

        public override string Title => "Select Feeder Graphic";
        public override string GroupLabel => "Group:";
        public override string GraphicLabel => "Feeder Graphic";
        public override string TypeLabel => "Feeder Type";
        public override string PlacementKey => "Feeder";
    }

    public sealed class OcpChangeFamilyModel : FeederGraphicsModelBase
    {
        public OcpChangeFamilyModel(DocumentOld document, bool includeNone) : base(document)
        {
            // The caller decides whether the OCP list is drawn from GraphicListWithNone.
            IncludeNone = includeNone;
        }

        protected override ObservableCollection<OneLineDiagram.FeederGraphics.Group> GroupSource => OneLineDiagram.FeederGraphics.OCPGroupList;

        public override string Title => "Select OCP Graphic";
        public override string GroupLabel => "Group:";
        public override string GraphicLabel => "OCP Graphic";
        public override string TypeLabel => "OCP Type";
        public override string PlacementKey => "OCP";

        /// <summary>
        /// Skips the base's template lookup: the first offered type is the default, or the current
        /// SelectedType when none are offered. Example: [X, Y] gives X.
        /// </summary>
        public override string DefaultTypeFor(GraphicChoiceVM graphic)
        {
            var types = TypesFor(graphic);
            return types != null && types.Count > 0 ? types[0] : SelectedType;
        }
    }

    public sealed class IdChangeFamilyModel : FeederGraphicsModelBase
    {
        public IdChangeFamilyModel(DocumentOld document, bool includeNone) : base(document)
        {
            IncludeNone = includeNone;
        }

        protected override ObservableCollection<OneLineDiagram.FeederGraphics.Group> GroupSource => OneLineDiagram.FeederGraphics.FeederIdGroupList;

        public override string Title => "Select ID Graphic";
        public override string GroupLabel => "Group:";
        public override string GraphicLabel => "ID Graphic";
        public override string TypeLabel => "ID Type";
        public override string PlacementKey => "ID";

        /// <summary>
        /// Same first-type rule as the OCP model.
        /// </summary>
        public override string DefaultTypeFor(GraphicChoiceVM graphic)
        {
            var types = TypesFor(graphic);
            return types != null && types.Count > 0 ? types[0] : SelectedType;
        }
    }
}
