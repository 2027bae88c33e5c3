/*
 * Models that feed a change-family dialog with titles, labels, graphic groups, graphic choices and
 * type names for equipment, feeder, OCP and ID graphics in a Revit document. The base class holds
 * the document and the current and selected state, and provides the shared default-type and
 * matching logic. Each subclass chooses which static OneLineDiagram lists supply its groups and
 * graphics. SetFamily seeds a model from an existing instance: it loads the graphics and then lets
 * ApplyMatch set SelectedGraphic and SelectedType. This has to happen before a
 * ChangeFamilyViewModel is built over the model, because that view model reads the seeded
 * selection once in its constructor and afterwards writes the user's choices back into
 * SelectedGraphic and SelectedType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.UIForm
{
    public abstract class ChangeFamilyModelBase : IChangeFamilyModel
    {
        /// <summary>
        /// Document used for type lookups, graphics loading and family checks; it is fixed at
        /// construction.
        /// </summary>
        protected readonly Document doc;

        protected ChangeFamilyModelBase(Document document)
        {
            doc = document;
        }

        public abstract string Title { get; }
        public abstract string GroupLabel { get; }
        public abstract string GraphicLabel { get; }
        public abstract string TypeLabel { get; }
        public abstract string PlacementKey { get; }

        /// <summary>
        /// Empty unless a subclass sets them; in this code only
        /// EquipmentChangeFamilyModel.SetFamily does.
        /// </summary>
        public string CurrentFamily { get; protected set; } = "";
        public string CurrentType { get; protected set; } = "";

        /// <summary>
        /// The type name the dialog settles on. ApplyMatch, SelectByFile and the view model write
        /// it, and DefaultTypeFor falls back to it when a graphic offers no types.
        /// </summary>
        public string SelectedType { get; set; } = "";

        /// <summary>
        /// True only after EquipmentChangeFamilyModel.SetFamily finds a display instance; it stays
        /// false in the feeder-based models.
        /// </summary>
        public bool ShowCurrentFamilyType { get; protected set; }

        public abstract System.Collections.Generic.IReadOnlyList<GraphicGroupVM> Groups { get; }

        public abstract System.Collections.Generic.IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group);

        /// <summary>
        /// Returns null for a null graphic rather than an empty list, so callers must test for
        /// both.
        /// </summary>
        public virtual System.Collections.Generic.IReadOnlyList<string> TypesFor(GraphicChoiceVM graphic)
        {
            return graphic == null ? null : OneLineDiagram.LoadFamilySymbolList(graphic.File, doc);
        }

        /// <summary>
        /// Prefers the family's default type if the type list contains it, otherwise the first
        /// entry. For example, with types A and B, a default of B gives B and a default of C gives
        /// A. A null or empty list keeps the current SelectedType.
        /// </summary>
        public virtual string DefaultTypeFor(GraphicChoiceVM graphic)
        {
            var types = TypesFor(graphic);
            if (types == null || types.Count == 0)
                return SelectedType;
            var cfType = OneLineDiagram.GetDefaultTypeFromFamily(graphic.File, doc);
            return types.Contains(cfType) ? cfType : types[0];
        }

        public abstract bool Load();

        public virtual void OnLoaded()
        {
        }

        public virtual void OnGraphicSelected(GraphicChoiceVM graphic)
        {
        }

        /// <summary>
        /// Null means no graphic is chosen; the matching helpers and the view model's
        /// ActiveOneLineGraphic setter write it.
        /// </summary>
        public GraphicChoiceVM SelectedGraphic { get; set; }

        /// <summary>
        /// When no match is found, the earlier selection is left untouched. On a match, the type
        /// comes from the instance's own symbol name, not from DefaultTypeFor.
        /// </summary>
        protected void ApplyMatch(FamilyInstance fi,
            Func<int, IReadOnlyList<GraphicChoiceVM>> graphicsForGroupId,
            IReadOnlyList<GraphicChoiceVM> scanCandidates)
        {
            var match = ChangeFamilyMatch.Match(fi, graphicsForGroupId, scanCandidates);
            if (match == null)
                return;
            SelectedGraphic = match;
            SelectedType = fi.Symbol.Name;
        }

        /// <summary>
        /// Matches on exact File equality, and the first candidate wins when several share a file.
        /// Returning false leaves SelectedGraphic and SelectedType unchanged.
        /// </summary>
        protected bool SelectByFile(string file, string type, IReadOnlyList<GraphicChoiceVM> scanCandidates)
        {
            var match = scanCandidates.FirstOrDefault(o => o.File == file);
            if (match == null)
                return false;
            SelectedGraphic = match;
            SelectedType = type;
            return true;
        }
    }

    /// <summary>
    /// Equipment graphics: the labels switch on the product, and the group list follows the
    /// equipment kind that SetFamily detects.
    /// </summary>
    public sealed class EquipmentChangeFamilyModel : ChangeFamilyModelBase
    {
        private readonly DMProduct _dmType;
        /// <summary>
        /// Chooses which group list Groups exposes; only SetFamily assigns it.
        /// </summary>
        private OneLineDiagram.EquipmentGraphics.Group.GroupType _groupType;

        public EquipmentChangeFamilyModel(Document document,
            DMProduct dmType = DMProduct.Elec) : base(document)
        {
            _dmType = dmType;
        }

        public override string Title => "Modify Graphic";
        public override string GroupLabel => _dmType == DMProduct.Elec ? "Equipment Type:" : "Riser Group:";
        public override string GraphicLabel =>
            _dmType == DMProduct.Elec ? "Single-Line Diagram Graphic" : "Riser Diagram Graphic";
        public override string TypeLabel =>
            _dmType == DMProduct.Elec ? "Single-Line Diagram Type" : "Riser Diagram Type";
        public override string PlacementKey => "Equipment";

        public override bool Load()
        {
            return OneLineDiagram.EquipmentGraphics.Load(doc);
        }

        public override System.Collections.Generic.IReadOnlyList<GraphicGroupVM> Groups
        {
            get
            {
                // PANEL maps to the panel list and TRANSFORMER to the transformer list; every
                // other value falls through to the general list.
                var source = _groupType == OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL
                    ? OneLineDiagram.EquipmentGraphics.GroupListPanel
                    : _groupType == OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER
                        ? OneLineDiagram.EquipmentGraphics.GroupListTransformer
                        : OneLineDiagram.EquipmentGraphics.GroupListOther;
                // Rebuilt on each read, so every access yields new GraphicGroupVM objects.
                return source.Select(ToGroup).ToList();
            }
        }

        public override System.Collections.Generic.IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group)
        {
            // A null group or an Id missing from OneLineList gives an empty array, never null.
            if (group != null && OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(group.Id, out var list))
                return list.Select(ToChoice).ToList();
            return System.Array.Empty<GraphicChoiceVM>();
        }

        /// <summary>
        /// Hands the seeded graphic's file to CheckFamilyExists with the GENERAL caller flag;
        /// OnGraphicSelected does the same for each later choice.
        /// </summary>
        public override void OnLoaded()
        {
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
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, graphic.File, 
                    OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }

        /// <summary>
        /// Resets the group kind to OTHER first so a kind from an earlier call does not carry over;
        /// a null instance stops after that reset.
        /// </summary>
        public void SetFamily(FamilyInstance fi)
        {
            _groupType = OneLineDiagram.EquipmentGraphics.Group.GroupType.OTHER;
            if (fi == null)
                return;

            // When a display instance is found, its family and type become the values shown as
            // current; otherwise they are cleared and hidden.
            var display = OneLineDiagram.DeviceModelFromOneLine(fi);
            if (display != null)
            {
                CurrentFamily = display.Symbol.Family.Name;
                CurrentType = display.Symbol.Name;
                ShowCurrentFamilyType = true;
            }
            else
            {
                CurrentFamily = "";
                CurrentType = "";
                ShowCurrentFamilyType = false;
            }

            var modelInstance = display;
            // The transformer test runs only for instances that pass IsPanel. A panel that also
            // passes IsXFMR becomes TRANSFORMER; a missing or non-panel display stays OTHER.
            if (modelInstance != null && DistributionEquipment.IsPanel(modelInstance))
            {
                _groupType = DistributionEquipment.IsXFMR(modelInstance)
                    ? OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER
                    : OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL;
            }

            // Graphics must be loaded before matching, because GraphicsForGroupId and
            // ScanCandidates read the static lists.
            OneLineDiagram.EquipmentGraphics.Load(fi.Document);
            // ScanCandidates goes through Groups, so it depends on the _groupType chosen just
            // above and scans only that kind's groups.
            ApplyMatch(fi, GraphicsForGroupId, ScanCandidates());
        }

        private IReadOnlyList<GraphicChoiceVM> GraphicsForGroupId(int groupId)
        {
            if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(groupId, out var list))
                return list.Select(ToChoice).ToList();
            return System.Array.Empty<GraphicChoiceVM>();
        }

        /// <summary>
        /// Flattens the graphics of every group in the current Groups into one list.
        /// </summary>
        private IReadOnlyList<GraphicChoiceVM> ScanCandidates()
        {
            return Groups.SelectMany(GraphicsFor).ToList();
        }

        private static GraphicGroupVM ToGroup(OneLineDiagram.EquipmentGraphics.Group g) => 
            new GraphicGroupVM { Id = g.Id, Name = g.Name };

        private static GraphicChoiceVM ToChoice(OneLineDiagram.EquipmentGraphics.OneLine o) => new GraphicChoiceVM
        {
            Name = o.Name, File = o.File, GroupId = o.GroupId
        };
    }

    /// <summary>
    /// Shared base for the feeder, OCP and ID models. Subclasses pick the group collection and set
    /// IncludeNone in their constructors.
    /// </summary>
    public abstract class FeederGraphicsModelBase : ChangeFamilyModelBase
    {
        /// <summary>
        /// When true, GraphicsFor reads GraphicListWithNone. Matching and SelectByFile always go
        /// through GraphicList.
        /// </summary>
        protected bool IncludeNone;

        protected FeederGraphicsModelBase(Document document) : base(document)
        {
        }

        protected abstract System.Collections.ObjectModel.ObservableCollection<OneLineDiagram.FeederGraphics.Group> GroupSource
        {
            get;
        }

        public override bool Load()
        {
            return OneLineDiagram.FeederGraphics.Load(doc);
        }

        public override System.Collections.Generic.IReadOnlyList<GraphicGroupVM> Groups =>
            GroupSource.Select(ToGroup).ToList();

        public override System.Collections.Generic.IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group)
        {
            if (group == null)
                return System.Array.Empty<GraphicChoiceVM>();
            // The group Id indexes whichever dictionary IncludeNone selects; a missing Id yields
            // an empty array.
            Dictionary<int, System.Collections.Generic.List<OneLineDiagram.FeederGraphics.OneLine>> graphicSource =
                IncludeNone ? OneLineDiagram.FeederGraphics.GraphicListWithNone : OneLineDiagram.FeederGraphics.GraphicList;
            return graphicSource.TryGetValue(group.Id, out var list)
                ? list.Select(ToChoice).ToList()
                : System.Array.Empty<GraphicChoiceVM>();
        }

        /// <summary>
        /// Reads GraphicList whatever IncludeNone is set to; ApplyMatch and ScanCandidates use it.
        /// </summary>
        private IReadOnlyList<GraphicChoiceVM> GraphicsForGroupId(int groupId)
        {
            if (OneLineDiagram.FeederGraphics.GraphicList.TryGetValue(groupId, out var list))
                return list.Select(ToChoice).ToList();
            return System.Array.Empty<GraphicChoiceVM>();
        }

        /// <summary>
        /// Candidates come from every group in GroupSource, looked up in GraphicList.
        /// </summary>
        private IReadOnlyList<GraphicChoiceVM> ScanCandidates()
        {
            return GroupSource.SelectMany(g => GraphicsForGroupId(g.Id)).ToList();
        }

        /// <summary>
        /// Reloads the static feeder graphics and then matches. Unlike the equipment version, it
        /// leaves CurrentFamily, CurrentType and ShowCurrentFamilyType unset.
        /// </summary>
        public void SetFamily(FamilyInstance fi)
        {
            if (fi == null)
                return;
            Load();
            ApplyMatch(fi, GraphicsForGroupId, ScanCandidates());
        }

        /// <summary>
        /// Seeds the selection from a file path and type when there is no instance to match;
        /// returns false if no graphic in GraphicList has that file.
        /// </summary>
        public bool SelectByFile(string file, string type)
        {
            return SelectByFile(file, type, ScanCandidates());
        }

        private static GraphicGroupVM ToGroup(OneLineDiagram.FeederGraphics.Group g) => 
            new GraphicGroupVM { Id = g.Id, Name = g.Name };

        private static GraphicChoiceVM ToChoice(OneLineDiagram.FeederGraphics.OneLine o) => new GraphicChoiceVM
        {
            Name = o.Name, File = o.File, GroupId = o.GroupId
        };
    }

    public sealed class FeederChangeFamilyModel : FeederGraphicsModelBase
    {
        public FeederChangeFamilyModel(Document document) : base(document)
        {
            // The feeder model never offers the with-none list.
            IncludeNone = false;
        }

        protected override System.Collections.ObjectModel.ObservableCollection<OneLineDiagram.FeederGraphics.Group> GroupSource =>
            OneLineDiagram.FeederGraphics.GroupList;

        public override string Title => "Select Feeder Graphic";
        public override string GroupLabel => "Group:";
        public override string GraphicLabel => "Feeder Graphic";
        public override string TypeLabel => "Feeder Type";
        public override string PlacementKey => "Feeder";
    }

    public sealed class OcpChangeFamilyModel : FeederGraphicsModelBase
    {
        public OcpChangeFamilyModel(Document document, bool includeNone) : base(document)
        {
            // The caller decides whether GraphicsFor offers the with-none list.
            IncludeNone = includeNone;
        }

        protected override System.Collections.ObjectModel.ObservableCollection<OneLineDiagram.FeederGraphics.Group> GroupSource =>
            OneLineDiagram.FeederGraphics.OCPGroupList;

        public override string Title => "Select OCP Graphic";
        public override string GroupLabel => "Group:";
        public override string GraphicLabel => "OCP Graphic";
        public override string TypeLabel => "OCP Type";
        public override string PlacementKey => "OCP";

        /// <summary>
        /// Takes the first listed type without consulting the family's default; a null or empty
        /// list keeps SelectedType.
        /// </summary>
        public override string DefaultTypeFor(GraphicChoiceVM graphic)
        {
            var types = TypesFor(graphic);
            return types != null && types.Count > 0 ? types[0] : SelectedType;
        }
    }

    public sealed class IdChangeFamilyModel : FeederGraphicsModelBase
    {
        public IdChangeFamilyModel(Document document, bool includeNone) : base(document)
        {
            // The caller decides whether GraphicsFor offers the with-none list.
            IncludeNone = includeNone;
        }

        protected override System.Collections.ObjectModel.ObservableCollection<OneLineDiagram.FeederGraphics.Group> GroupSource =>
            OneLineDiagram.FeederGraphics.FeederIdGroupList;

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
