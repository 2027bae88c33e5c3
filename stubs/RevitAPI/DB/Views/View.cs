// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A view of the in-memory model: its settings, what it hides and the graphic overrides it
    /// applies are stored; drawing it is Revit's work.
    /// </summary>
    public class View : Element
    {
        private HashSet<ElementId> hiddenElements = new HashSet<ElementId>();
        private HashSet<ElementId> hiddenCategories = new HashSet<ElementId>();
        private List<ElementId> filters = new List<ElementId>();
        private Dictionary<ElementId, (bool Visible, bool Enabled, OverrideGraphicSettings Overrides)> filterUse =
            new Dictionary<ElementId, (bool, bool, OverrideGraphicSettings)>();
        private Dictionary<ElementId, OverrideGraphicSettings> categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private Dictionary<ElementId, OverrideGraphicSettings> elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private Dictionary<WorksetId, WorksetVisibility> worksetVisibility = new Dictionary<WorksetId, WorksetVisibility>();
        private List<ElementId> temporaryElements, temporaryCategories;
        private bool temporaryIsolate;
        private ElementId primaryViewId = ElementId.InvalidElementId;

        protected View(Document document, ViewType viewType) : base(document)
        {
            ViewType = viewType;
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; internal set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public int Scale { get; set; } = 1;
        public ViewDetailLevel DetailLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; }
        public ViewDiscipline Discipline { get; set; }
        public Level GenLevel { get; internal set; }
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
        public BoundingBoxXYZ CropBox { get; set; }
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public bool CanBePrinted => !IsTemplate;

        public ElementId GetPrimaryViewId() => primaryViewId;

        public ICollection<ElementId> GetDependentViewIds() =>
            Document.Elements.OfType<View>().Where(v => v.GetPrimaryViewId() == Id).Select(v => v.Id).ToList();

        // ---------- copies ----------

        /// <summary>A dependent view cannot itself have dependents; a template is not duplicated.</summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption) =>
            !IsTemplate && !(duplicateOption == ViewDuplicateOption.AsDependent && primaryViewId != ElementId.InvalidElementId);

        /// <summary>
        /// A copy of the view's settings, named after it with the first free " Copy n"; with
        /// detailing, the elements the view owns are copied into the new view too.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption)) throw new Exceptions.InvalidOperationException("The view cannot be duplicated this way.");
            var copy = Copy(false);
            if (duplicateOption == ViewDuplicateOption.AsDependent) copy.primaryViewId = Id;
            if (duplicateOption == ViewDuplicateOption.WithDetailing)
                foreach (var e in Document.Elements.Where(e => e.OwnerViewId == Id).ToList()) e.CopyTo(Document).OwnerViewId = copy.Id;
            return copy.Id;
        }

        public View CreateViewTemplate() => Copy(true);

        private View Copy(bool template)
        {
            Document.CheckModifiable("View.Duplicate");
            var copy = (View)CopyTo(Document);
            copy.CopyState();
            copy.IsTemplate = template;
            copy.primaryViewId = ElementId.InvalidElementId;
            var names = new HashSet<string>(Document.Elements.OfType<View>().Select(v => v.Name));
            int n = 1;
            while (names.Contains(Name + " Copy " + n)) n++;
            copy.Name = Name + " Copy " + n;
            return copy;
        }

        /// <summary>Gives a fresh copy its own collections, so it no longer shares them with its source.</summary>
        private protected virtual void CopyState()
        {
            hiddenElements = new HashSet<ElementId>(hiddenElements);
            hiddenCategories = new HashSet<ElementId>(hiddenCategories);
            filters = filters.ToList();
            filterUse = new Dictionary<ElementId, (bool, bool, OverrideGraphicSettings)>(filterUse);
            categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>(categoryOverrides);
            elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>(elementOverrides);
            worksetVisibility = new Dictionary<WorksetId, WorksetVisibility>(worksetVisibility);
            temporaryElements = temporaryCategories = null;
        }

        /// <summary>Which view parameters a template covers is Revit's knowledge.</summary>
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() =>
            throw new NotSupportedException("View.GetNonControlledTemplateParameterIds");

        /// <summary>
        /// Only scale, detail level, display style and discipline are copied here; Revit also
        /// applies the template's other controlled settings, such as its visibility, filters and
        /// graphic overrides.
        /// </summary>
        public void ApplyViewTemplateParameters(View viewTemplate)
        {
            Scale = viewTemplate.Scale;
            DetailLevel = viewTemplate.DetailLevel;
            DisplayStyle = viewTemplate.DisplayStyle;
            Discipline = viewTemplate.Discipline;
        }

        // ---------- hiding ----------

        internal bool IsElementHidden(ElementId id) => hiddenElements.Contains(id);

        /// <summary>
        /// This and the other setters of this view do not check for an open transaction, unlike
        /// Revit, which throws when a view is changed outside one.
        /// </summary>
        public void HideElements(ICollection<ElementId> elementIds) => hiddenElements.UnionWith(elementIds);

        public void UnhideElements(ICollection<ElementId> elementIds) => hiddenElements.ExceptWith(elementIds);

        public bool CanCategoryBeHidden(ElementId categoryId) => Document.Settings.Categories.Any(c => c.Id == categoryId);

        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) hiddenCategories.Add(categoryId);
            else hiddenCategories.Remove(categoryId);
        }

        public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visible) => worksetVisibility[worksetId] = visible;

        // ---------- temporary hide/isolate ----------

        public bool CanUseTemporaryVisibilityModes() => !IsTemplate;

        public bool IsTemporaryHideIsolateActive() => temporaryElements != null || temporaryCategories != null;

        public void HideElementsTemporary(ICollection<ElementId> elementIds) => SetTemporary(elementIds.ToList(), null, false);

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => SetTemporary(elementIds.ToList(), null, true);

        public void HideCategoriesTemporary(ICollection<ElementId> categoryIds) => SetTemporary(null, categoryIds.ToList(), false);

        public void IsolateCategoriesTemporary(ICollection<ElementId> categoryIds) => SetTemporary(null, categoryIds.ToList(), true);

        private void SetTemporary(List<ElementId> elementIds, List<ElementId> categoryIds, bool isolate)
        {
            temporaryElements = elementIds;
            temporaryCategories = categoryIds;
            temporaryIsolate = isolate;
        }

        /// <summary>
        /// The mode argument is ignored and any temporary hide or isolate is cleared; with
        /// TemporaryHideIsolate the only value of this enum, the effect is the same as in Revit.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => SetTemporary(null, null, false);

        /// <summary>A temporary hide becomes a permanent one; turning an isolation into hiding needs the view's contents.</summary>
        public void ConvertTemporaryHideIsolateToPermanent()
        {
            if (temporaryIsolate) throw new NotSupportedException("View.ConvertTemporaryHideIsolateToPermanent (an isolation)");
            if (temporaryElements != null) HideElements(temporaryElements);
            foreach (var id in temporaryCategories ?? new List<ElementId>()) SetCategoryHidden(id, true);
            SetTemporary(null, null, false);
        }

        // ---------- filters and overrides ----------

        public bool AreGraphicsOverridesAllowed() => true;

        public bool IsCategoryOverridable(ElementId categoryId) => CanCategoryBeHidden(categoryId);

        public ICollection<ElementId> GetFilters() => filters.ToList();

        public bool IsFilterApplied(ElementId filterElementId) => filters.Contains(filterElementId);

        public void AddFilter(ElementId filterElementId)
        {
            if (filters.Contains(filterElementId)) return;
            filters.Add(filterElementId);
            filterUse[filterElementId] = (true, true, new OverrideGraphicSettings());
        }

        public void RemoveFilter(ElementId filterElementId)
        {
            filters.Remove(filterElementId);
            filterUse.Remove(filterElementId);
        }

        private (bool Visible, bool Enabled, OverrideGraphicSettings Overrides) Use(ElementId filterElementId) =>
            filterUse.TryGetValue(filterElementId, out var use) ? use
                : throw new Exceptions.ArgumentException("The filter is not applied to the view.", nameof(filterElementId));

        public bool GetFilterVisibility(ElementId filterElementId) => Use(filterElementId).Visible;

        public void SetFilterVisibility(ElementId filterElementId, bool visibility) =>
            filterUse[filterElementId] = Use(filterElementId) with { Visible = visibility };

        public bool GetIsFilterEnabled(ElementId filterElementId) => Use(filterElementId).Enabled;

        public void SetIsFilterEnabled(ElementId filterElementId, bool enable) =>
            filterUse[filterElementId] = Use(filterElementId) with { Enabled = enable };

        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings settings) =>
            filterUse[filterElementId] = Use(filterElementId) with { Overrides = settings };

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) =>
            categoryOverrides[categoryId] = overrideGraphicSettings;

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
            elementOverrides[elementId] = overrideGraphicSettings;
    }
}
