/*
 * Builds the data behind a panel-schedule insert dialog. At construction it indexes the
 * PanelScheduleViews that target a panel and are not templates, and wraps every
 * PanelScheduleTemplate in a TemplateInfo sorted by name. When RaisePropertyChanged_all sees that
 * the first selected panel has changed, RefreshScheduleSources derives that panel's schedule type
 * and configuration from its family. It keeps only the templates matching both, flags those used
 * by the panel's existing schedules, and preselects the one DefaultTemplate picks.
 * PanelTemplateGrouping holds the matching and naming rules, and property change notifications
 * tell the dialog which choosers, hints and warnings apply.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PanelScheduleMakerNS
{

    /// <summary>
    /// An entry in the template chooser. It is built either from an existing view (View set,
    /// Template null) or from a template (Template set, View null), and IsTemplate tells the two
    /// apart. The private constructor limits creation to the two factories.
    /// </summary>
    public class ScheduleSource
    {
        private ScheduleSource(PanelScheduleView view, PanelScheduleTemplate template, string name, bool hasExistingSchedule)
        {
            View = view;
            Template = template;
            Name = name;
            HasExistingSchedule = hasExistingSchedule;
        }

        public static ScheduleSource FromView(PanelScheduleView view)
        {
            // A source built from a view always counts as having an existing schedule.
            return new ScheduleSource(view, null, view.Name, true);
        }

        public static ScheduleSource FromTemplate(TemplateInfo info, bool hasExistingSchedule)
        {
            // The display name gains suffixes in a fixed order: a default template named Std that
            // a schedule already uses is shown as "Std  (Default)  — schedule exists".
            var name = info.Name;
            if (info.IsDefault) name += "  (Default)";
            if (hasExistingSchedule) name += "  — schedule exists";
            return new ScheduleSource(null, info.Template, name, hasExistingSchedule);
        }

        public PanelScheduleView View { get; }
        public PanelScheduleTemplate Template { get; }
        public string Name { get; }

        public bool IsTemplate => View == null;

        /// <summary>True when the panel already has a Revit schedule that uses this source.</summary>
        public bool HasExistingSchedule { get; }
    }

    /// <summary>
    /// Reads a template's values once and caches them. Each read is wrapped in try so that a
    /// template whose API call throws is still listed. Type falls back to the cast -1, which
    /// TypeForPanel never returns, so such a template never matches a panel. Configuration falls
    /// back to 0 and IsDefault falls back to false.
    /// </summary>
    public class TemplateInfo
    {
        public TemplateInfo(PanelScheduleTemplate template)
        {
            Template = template;
            Name = template.Name;

            PanelScheduleType type = (PanelScheduleType)(-1);
            try { type = template.GetPanelScheduleType(); } catch { }
            Type = type;

            PanelConfiguration configuration = 0;
            try { configuration = template.GetTableData().PanelConfiguration; } catch { }
            Configuration = configuration;

            bool isDefault = false;
            try { isDefault = template.IsDefault; } catch { }
            IsDefault = isDefault;
        }

        public PanelScheduleTemplate Template { get; }
        public string Name { get; }
        public PanelScheduleType Type { get; }
        public PanelConfiguration Configuration { get; }
        public bool IsDefault { get; }

        /// <summary>
        /// This is the template's integer id, the same form that is stored in _templatesInUse.
        /// </summary>
        public int Key => Template.Id.GetIntValue();
    }

    public static class PanelTemplateGrouping
    {
        /// <summary>
        /// Maps the family's part type to a schedule type: switchboard, transformer and equipment
        /// switch map to Switchboard, and OtherPanel maps to Data. Anything else maps to Branch,
        /// including a null panel or a missing parameter, which reads as -1.
        /// </summary>
        public static PanelScheduleType TypeForPanel(FamilyInstance panel)
        {
            var param = panel?.Symbol?.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
            var value = param == null ? -1 : param.AsInteger();

            if (value == (int)PartType.SwitchBoard) return PanelScheduleType.Switchboard;
            if (value == (int)PartType.Transformer) return PanelScheduleType.Switchboard;
            if (value == (int)PartType.EquipmentSwitch) return PanelScheduleType.Switchboard;
            if (value == (int)PartType.OtherPanel) return PanelScheduleType.Data;

            return PanelScheduleType.Branch;
        }

        public static PanelConfiguration ConfigurationForPanel(FamilyInstance panel, PanelScheduleType type)
        {
            // Only branch panels vary in layout; switchboards and data panels have a single one.
            if (type != PanelScheduleType.Branch) return PanelConfiguration.OneColumn;

            // A family without a circuit table layout parameter is treated as one column.
            var param = panel?.Symbol?.Family?.get_Parameter(BuiltInParameter.FAMILY_CIRCUIT_TABLE_LAYOUT);
            if (param == null) return PanelConfiguration.OneColumn;

            // An integer outside the enum's defined members also falls back to OneColumn, so
            // callers always get a named configuration.
            var value = (PanelConfiguration)param.AsInteger();
            return Enum.IsDefined(typeof(PanelConfiguration), value) ? value : PanelConfiguration.OneColumn;
        }

        /// <summary>Templates whose schedule type and configuration match the panel's family.</summary>
        public static List<TemplateInfo> Matching(
            IEnumerable<TemplateInfo> templates,
            PanelScheduleType type,
            PanelConfiguration configuration)
        {
            // Both type and configuration must be equal. The result keeps the input order and may
            // be empty.
            return templates
                .Where(t => t.Type == type && t.Configuration == configuration)
                .ToList();
        }

        /// <summary>The template a panel would be drawn with if you simply clicked Draw. A Revit
        /// schedule on it always wins; only when the panel has none do we look at its family, and
        /// then prefer the template flagged as the default.</summary>
        public static TemplateInfo DefaultTemplate(
            FamilyInstance panel,
            IEnumerable<TemplateInfo> templates)
        {
            // A null panel yields null, so callers end up with no preselection.
            if (panel == null) return null;

            var type = TypeForPanel(panel);
            var compatible = Matching(templates, type, ConfigurationForPanel(panel, type));

            // onView stays null when no schedule is found for the panel or reading its template
            // throws.
            ElementId onView = null;
            var view = DistributionEquipmentShared.FindPanelSchedule(panel);
            if (view != null) { try { onView = view.GetTemplate(); } catch { } }

            // The view's template is honoured only if it is among the compatible templates. A
            // schedule whose template has another type or configuration falls through to the
            // default.
            var usedByView = onView == null
                ? null
                : compatible.FirstOrDefault(t => t.Template.Id == onView);

            // The order of choice: compatible [A, B(default)] with a view using A gives A; without
            // a view it gives B; and with no default flagged it gives A, the first in input order,
            // which is name order when the input comes from _templates.
            return usedByView ?? compatible.FirstOrDefault(t => t.IsDefault) ?? compatible.FirstOrDefault();
        }

        public static string TypeName(PanelScheduleType type)
        {
            if (type == PanelScheduleType.Branch) return "Branch Panel";
            if (type == PanelScheduleType.Switchboard) return "Switchboard";
            if (type == PanelScheduleType.Data) return "Data Panel";
            return "Other";
        }

        public static string ConfigurationName(PanelConfiguration configuration)
        {
            if (configuration == PanelConfiguration.OneColumn) return "One Column";
            if (configuration == PanelConfiguration.TwoColumnsCircuitsAcross) return "Two Columns, Circuits Across";
            if (configuration == PanelConfiguration.TwoColumnsCircuitsDown) return "Two Columns, Circuits Down";
            // Configurations not named above show the enum's own text.
            return configuration.ToString();
        }

        /// <summary>The warning shown when a panel has no usable template.</summary>
        public static string NoTemplateWarning(
            bool documentHasTemplates,
            PanelScheduleType type,
            PanelConfiguration configuration)
        {
            // An empty document and a document with no matching template get different messages,
            // and only the second names the required type and configuration.
            if (!documentHasTemplates)
            {
                return "This document has no panel schedule templates, so there is no layout to use.";
            }

            return "This document has no " + TypeName(type) + " template with a "
                + ConfigurationName(configuration) + " configuration, which is what this panel's "
                + "family requires.";
        }
    }

    /// <summary>
    /// Order values 0 and 1 are the ones OrderOptions defines and that SelectedPanelsInInsertOrder
    /// tests for.
    /// </summary>
    public class InsertOrderOption
    {
        public InsertOrderOption(int order, string name)
        {
            Order = order;
            Name = name;
        }

        public int Order { get; }
        public string Name { get; }
    }

    public class PanelScheduleInsertViewModel : PanelTreeListMultiViewModelBase
    {
        protected override bool MarkUnusedPanels => true;

        public PanelScheduleInsertViewModel(Document doc)
            : base(doc)
        {
            // Views and templates are loaded before TreeList_Changed runs, so anything it triggers
            // finds them filled.
            LoadScheduleViews(doc);
            LoadTemplates(doc);

            // A saved value that matches no option, such as when nothing was stored, falls back to
            // the first option, Alphabetical.
            var savedOrder = ElementInfo.GetDocumentInfo(doc).GetInt("panel_schedule_order");
            _selectedInsertOrder = OrderOptions.FirstOrDefault(o => o.Order == savedOrder) ?? OrderOptions[0];

            TreeList_Changed();
        }

        /// <summary>
        /// Keyed by the integer id of the targeted panel. One panel can have several schedule
        /// views.
        /// </summary>
        private readonly Dictionary<int, List<PanelScheduleView>> _viewsByPanel
            = new Dictionary<int, List<PanelScheduleView>>();

        private readonly List<TemplateInfo> _templates = new List<TemplateInfo>();
        /// <summary>
        /// Holds the integer ids of the templates used by the active panel's schedule views,
        /// rebuilt each time the active panel changes.
        /// </summary>
        private readonly HashSet<int> _templatesInUse = new HashSet<int>();

        /// <summary>
        /// -1 means no active panel. The -1 panel type likewise means no type has been derived yet.
        /// </summary>
        private int _activePanel = -1;
        private PanelScheduleType _panelType = (PanelScheduleType)(-1);
        private PanelConfiguration _panelConfiguration = PanelConfiguration.OneColumn;

        /// <summary>The sheet orderings offered when more than one panel is selected.</summary>
        private static readonly List<InsertOrderOption> OrderOptions = new List<InsertOrderOption>
        {
            new InsertOrderOption(0, "Alphabetical"),
            new InsertOrderOption(1, "Distribution order"),
        };

        public bool HasPanels => TreePanelList != null && TreePanelList.Count > 0;

        public override void RaisePropertyChanged_all()
        {
            // The active panel is the first selected one, or -1 when nothing is selected.
            var selected = SelectedPanels;
            var panelId = selected.Count > 0 ? selected[0].PanelId.GetIntValue() : -1;

            // The rebuild happens only when the active panel changes. RefreshScheduleSources
            // resets SelectedScheduleSource, so rebuilding on every notification would discard the
            // user's template choice.
            if (_activePanel != panelId)
            {
                _activePanel = panelId;
                RaisePropertyChanged("ActivePanel");
                RefreshScheduleSources();
            }

            RaisePropertyChanged("ShowTemplateChoices");
            RaisePropertyChanged("ShowInsertOrder");
            RaisePropertyChanged("ShowSourceHint");
            RaisePropertyChanged("ShowNoScheduleWarning");
            RaisePropertyChanged("OK_isEnabled");
        }

        public int ActivePanel => _activePanel;

        public List<InsertOrderOption> InsertOrders => OrderOptions;

        public InsertOrderOption SelectedInsertOrder
        {
            get => _selectedInsertOrder;
            set
            {
                // A null from the binding is ignored, so the last chosen order is kept.
                if (value == null) return;
                SetProperty(ref _selectedInsertOrder, value);
            }
        }

        /// <summary>
        /// With no option chosen the order is 0, meaning alphabetical.
        /// </summary>
        public int InsertOrder => _selectedInsertOrder?.Order ?? 0;

        /// <summary>The chosen panels in the order they are inserted into the sheet. Distribution
        /// order follows their position in the panel tree; otherwise they are sorted by name.</summary>
        public List<FamilyInstance> SelectedPanelsInInsertOrder
        {
            get
            {
                var selected = SelectedPanels;
                if (selected.Count == 0) return new List<FamilyInstance>();

                // Distribution order walks TreePanelList in its own order and keeps the items
                // whose panel is selected. seen drops any panel that appears more than once in the
                // tree.
                if (InsertOrder == 1)
                {
                    var result = new List<FamilyInstance>();
                    var seen = new HashSet<int>();
                    foreach (PanelListItem item in TreePanelList)
                    {
                        if (item?.fi == null) continue;
                        if (!selected.Any(p => p.PanelId == item.PanelId)) continue;
                        if (!seen.Add(item.PanelId.GetIntValue())) continue;
                        result.Add(item.fi);
                    }

                    return result;
                }

                // Alphabetical order copies the selection, sorts it with ComparePanelNames, and
                // only then drops items without a FamilyInstance.
                var alphabetical = selected.ToList();
                alphabetical.Sort(DistributionEquipment.ComparePanelNames);
                return alphabetical
                    .Where(p => p?.fi != null)
                    .Select(p => p.fi)
                    .ToList();
            }
        }

        /// <summary>
        /// The two flags are complementary: zero or one selected panel shows the template chooser,
        /// and more than one shows the order chooser.
        /// </summary>
        public bool ShowTemplateChoices => SelectedPanels.Count <= 1;
        public bool ShowInsertOrder => SelectedPanels.Count > 1;

        public string MultiPanelHint => "Each panel uses the template its Revit schedule already uses, or the default template for its type and configuration if it has no Revit schedule.";
        /// <summary>
        /// This stays empty until a panel is active, so the labels do not show the -1 type.
        /// </summary>
        public string TemplateTypeName => _activePanel == -1 ? string.Empty : PanelTemplateGrouping.TypeName(_panelType);

        public string PanelConfigurationName => _activePanel == -1
            ? string.Empty
            : PanelTemplateGrouping.ConfigurationName(_panelConfiguration);

        public List<ScheduleSource> ScheduleSources
        {
            get => _scheduleSources;
            private set => SetProperty(ref _scheduleSources, value);
        }

        public ScheduleSource SelectedScheduleSource
        {
            get => _selectedScheduleSource;
            set
            {
                // The dependent flags are raised only when SetProperty reports an actual change.
                if (SetProperty(ref _selectedScheduleSource, value))
                {
                    RaisePropertyChanged("OK_isEnabled");
                    RaisePropertyChanged("ShowSourceHint");
                }
            }
        }

        // Only meaningful when the chosen template differs from the one the Revit schedule uses.
        public bool ShowSourceHint => ShowTemplateChoices
            && _templatesInUse.Count > 0
            && SelectedScheduleSource != null
            && !SelectedScheduleSource.HasExistingSchedule;

        // Names the panel's actual type and configuration.
        public string NoScheduleWarning => PanelTemplateGrouping.NoTemplateWarning(
            _templates.Count > 0, _panelType, _panelConfiguration);

        /// <summary>
        /// Covers both the empty document and the missing match, since either leaves the active
        /// panel with no sources.
        /// </summary>
        public bool ShowNoScheduleWarning => ShowTemplateChoices && _activePanel != -1 && _scheduleSources.Count == 0;
        public string SourceHint => "This panel's Revit schedule uses a different template, so the drawn schedule will not match it.";

        /// <summary>
        /// With several panels only the document-wide template count is checked, not whether each
        /// panel has a match.
        /// </summary>
        public bool OK_isEnabled => SelectedPanels.Count > 0
            && _templates.Count > 0
            // With one panel a template must be chosen explicitly; with many each panel resolves
            // its own at draw time, so the chooser is not consulted.
            && (SelectedPanels.Count > 1 || SelectedScheduleSource != null);

        private List<ScheduleSource> _scheduleSources = new List<ScheduleSource>();
        private ScheduleSource _selectedScheduleSource;
        private InsertOrderOption _selectedInsertOrder;

        public FamilyInstance SelectedPanel
        {
            get
            {
                // Returns null without a document, without an active panel, or when the id does
                // not resolve to a FamilyInstance.
                if (doc == null || _activePanel == -1) return null;
                return doc.GetElement(new ElementId(_activePanel)) as FamilyInstance;
            }
        }

        private void LoadScheduleViews(Document doc)
        {
            if (doc == null) return;

            foreach (var obj in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)))
            {
                // Views without a valid target, view templates and panel schedule templates are
                // skipped. If IsPanelScheduleTemplate throws, the view is kept as a schedule.
                if (!(obj is PanelScheduleView view)) continue;

                var target = view.TargetId;
                if (target == null || target == ElementId.InvalidElementId) continue;

                if (view.IsTemplate) continue;

                bool isTemplate = false;
                try { isTemplate = view.IsPanelScheduleTemplate(); } catch { }
                if (isTemplate) continue;

                var id = target.GetIntValue();
                if (!_viewsByPanel.TryGetValue(id, out var list))
                {
                    list = new List<PanelScheduleView>();
                    _viewsByPanel[id] = list;
                }

                list.Add(view);
            }
        }

        private void LoadTemplates(Document doc)
        {
            if (doc == null) return;

            // The templates are sorted case-insensitively in the current culture. Matching
            // preserves this order, so the chooser and DefaultTemplate's first-item fallback
            // follow it.
            _templates.AddRange(new FilteredElementCollector(doc)
                .OfClass(typeof(PanelScheduleTemplate))
                .Cast<PanelScheduleTemplate>()
                .Select(t => new TemplateInfo(t)));

            _templates.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>Recollects the templates used by the panel's existing Revit schedule, then
        /// rebuilds the template list against that panel's schedule type and configuration.</summary>
        private void RefreshScheduleSources()
        {
            // This must run before the sources are built, because FromTemplate reads
            // _templatesInUse to flag templates that already have a schedule.
            RefreshTemplatesInUse();

            var panel = SelectedPanel;
            _panelType = PanelTemplateGrouping.TypeForPanel(panel);
            _panelConfiguration = PanelTemplateGrouping.ConfigurationForPanel(panel, _panelType);

            // With no panel the compatible list is empty, DefaultTemplate returns null, and the
            // selection is cleared.
            var compatible = panel == null
                ? new List<TemplateInfo>()
                : PanelTemplateGrouping.Matching(_templates, _panelType, _panelConfiguration);

            // The template a panel would be drawn with if you simply clicked OK — its existing
            // schedule's template if it has one, otherwise the default. Pre-selecting it saves the
            // user from hunting for it, and makes the hint below reflect the actual default rather
            // than whichever template happens to be listed first.
            var preselect = PanelTemplateGrouping.DefaultTemplate(panel, compatible);

            var sources = compatible
                .Select(t => ScheduleSource.FromTemplate(t, _templatesInUse.Contains(t.Key)))
                .ToList();

            ScheduleSources = sources;
            // The preselection is looked up by template id because the ScheduleSource objects are
            // newly created on each refresh.
            SelectedScheduleSource = preselect == null
                ? null
                : sources.FirstOrDefault(s => s.Template.Id == preselect.Template.Id);

            // These properties depend on the type, configuration and sources that were just
            // replaced, so they are raised after all of them are set.
            RaisePropertyChanged("TemplateTypeName");
            RaisePropertyChanged("PanelConfigurationName");
            RaisePropertyChanged("ShowNoScheduleWarning");
            RaisePropertyChanged("NoScheduleWarning");
            RaisePropertyChanged("OK_isEnabled");
            RaisePropertyChanged("ShowSourceHint");
        }

        private void RefreshTemplatesInUse()
        {
            _templatesInUse.Clear();

            // A panel with no schedule views leaves the set empty, which keeps ShowSourceHint
            // false.
            if (!_viewsByPanel.TryGetValue(_activePanel, out var views) || views == null) return;

            foreach (var view in views)
            {
                ElementId templateId = null;
                try { templateId = view.GetTemplate(); } catch { }

                // An invalid id means the view has no template, so nothing is added.
                if (templateId != null && templateId != ElementId.InvalidElementId)
                {
                    _templatesInUse.Add(templateId.GetIntValue());
                }
            }
        }
    }
}
