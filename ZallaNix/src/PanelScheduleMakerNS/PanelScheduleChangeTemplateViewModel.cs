using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PanelScheduleMakerNS
{
    /// <summary>
    /// View model for the panel-schedule template picker. Lists the project's panel
    /// schedule templates matching the panel's type and configuration, notes the
    /// templates used by the panel's existing schedules, and exposes the user's pick.
    /// </summary>
    public class PanelScheduleChangeTemplateViewModel : ViewModelBase
    {
        // Bound source; stays null when there are no templates.
        private ScheduleSource _selectedScheduleSource;

        private readonly PanelScheduleType _panelType;
        private readonly PanelConfiguration _panelConfiguration;

        // Every panel schedule template in the project, sorted by name.
        private readonly List<TemplateInfo> _templates = new List<TemplateInfo>();

        // Keys of templates used by the panel's existing schedules.
        private readonly HashSet<int> _templatesInUse = new HashSet<int>();
        private List<ScheduleSource> _scheduleSources = new List<ScheduleSource>();

        public PanelScheduleChangeTemplateViewModel(Document doc, FamilyInstance panel, ElementId currentTemplateId)
        {
            bool panelValid = panel != null && panel.IsValidObject;
            // The name is read only from a live element; a deleted or null panel shows an empty
            // name.
            PanelName = panelValid ? panel.Name : string.Empty;

            LoadTemplates(doc);
            LoadTemplatesInUse(doc, panel);

            // Set the panel type and configuration for the filter
            _panelType = PanelTemplateGrouping.TypeForPanel(panelValid ? panel : null);
            // The configuration depends on the panel type, so the type has to be resolved first.
            _panelConfiguration = PanelTemplateGrouping.ConfigurationForPanel(panelValid ? panel : null, _panelType);

            // The panel's current template, for the name display and fallback pick.
            TemplateInfo current = _templates.FirstOrDefault(t => currentTemplateId != null && t.Template.Id == currentTemplateId);
            CurrentTemplateName = current?.Name ?? "(unknown)";

            // Filter to templates for the panel type and configuration
            List<TemplateInfo> matching = PanelTemplateGrouping.Matching(_templates, _panelType, _panelConfiguration);
            // Each source is flagged when one of the panel's existing schedules already uses that
            // template.
            _scheduleSources = matching
                .Select(t => ScheduleSource.FromTemplate(t, _templatesInUse.Contains(t.Key)))
                .ToList();

            // Default pick: the panel's current template if it's in the filtered list,
            // otherwise the flagged default for this type/configuration, otherwise the
            // first filtered template.
            TemplateInfo pick = matching.FirstOrDefault(t => current != null && t.Template.Id == current.Template.Id)
                               ?? matching.FirstOrDefault(t => t.IsDefault)
                               ?? matching.FirstOrDefault();
            // Resolves the pick back to its ScheduleSource by id so the bound SelectedItem is an
            // instance in ItemsSource.
            _selectedScheduleSource = pick == null
                ? null
                : _scheduleSources.FirstOrDefault(s => s.Template.Id == pick.Template.Id);
        }

        public string PanelName { get; }
        public string CurrentTemplateName { get; }
        public string TemplateTypeName => PanelTemplateGrouping.TypeName(_panelType);
        public string PanelConfigurationName => PanelTemplateGrouping.ConfigurationName(_panelConfiguration);

        /// <summary>False when the project has no panel schedule templates.</summary>
        public bool HasTemplates => _templates.Count > 0;

        public List<ScheduleSource> ScheduleSources
        {
            get
            {
                return _scheduleSources;
            }
            private set
            {
                SetProperty(ref _scheduleSources, value);
            }
        }

        /// <summary>The picked template — the source for the drawn schedule.</summary>
        public ScheduleSource SelectedScheduleSource
        {
            get
            {
                return _selectedScheduleSource;
            }
            set
            {
                // Dependent flags are raised only on a real change, so re-selecting the same item
                // does not refit the dialog.
                if (SetProperty(ref _selectedScheduleSource, value))
                {
                    RaisePropertyChanged(nameof(OK_isEnabled));
                    RaisePropertyChanged(nameof(ShowSourceHint));
                }
            }
        }

        /// <summary>Shown while the panel has existing schedules and the pick isn't one of their templates.</summary>
        public bool ShowSourceHint
        {
            get
            {
                // With no existing schedules on the panel there is nothing to mismatch, so the
                // hint stays hidden.
                return _templatesInUse.Count > 0 && SelectedScheduleSource != null
                    && !SelectedScheduleSource.HasExistingSchedule;
            }
        }

        public string SourceHint => "This panel's Revit schedule uses a different template, so the drawn schedule will not match it.";

        /// <summary>Warning shown when no templates match.</summary>
        public bool ShowNoScheduleWarning => _scheduleSources.Count == 0;

        public string NoScheduleWarning
        {
            get
            {
                // The text differs when the project has no templates at all versus none for this
                // type and configuration.
                return PanelTemplateGrouping.NoTemplateWarning(HasTemplates, _panelType, _panelConfiguration);
            }
        }

        /// <summary>OK needs a pick.</summary>
        public bool OK_isEnabled
        {
            get
            {
                return SelectedScheduleSource != null;
            }
        }

        /// <summary>Collect the project's panel schedule templates, by name.</summary>
        private void LoadTemplates(Document doc)
        {
            // With no document the template list stays empty, HasTemplates is false and the
            // warning shows.
            if (doc == null) return;
            _templates.AddRange(new FilteredElementCollector(doc)
                .OfClass(typeof(PanelScheduleTemplate))
                .Cast<PanelScheduleTemplate>()
                .Select(t => new TemplateInfo(t)));

            // Order by name so the combobox reads sensibly
            _templates.Sort((x, y) => string.Compare(x.Name, y.Name, System.StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Record the template keys used by the existing panel schedules of the given
        /// panel, so the picker can annotate them.
        /// </summary>
        private void LoadTemplatesInUse(Document doc, FamilyInstance panel)
        {
            if (doc == null || panel == null || !panel.IsValidObject) return;

            foreach (PanelScheduleView schedule in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>())
            {
                ElementId targetId = schedule.TargetId;
                // Only schedules whose target is this panel count as in use.
                if (targetId == null || targetId != panel.Id) continue;     // another panel's schedule — skip

                if (schedule.IsTemplate) continue;

                bool isPanelTemplate = false;
                // The call can throw on some views; a failure is treated as not a template.
                try { isPanelTemplate = schedule.IsPanelScheduleTemplate(); } catch { }
                if (isPanelTemplate) continue;   // template, not an in-use schedule

                ElementId templateId = null;
                // A failure leaves the id null, so that schedule adds no key.
                try { templateId = schedule.GetTemplate(); } catch { }
                if (templateId != null && templateId != ElementId.InvalidElementId)
                {
                    _templatesInUse.Add(templateId.GetIntValue());
                }
            }
        }
    }
}
