/*
 * Drives a change-family dialog as three cascading selections: group, graphic and type. Setting
 * ActiveGroup clears the graphic cache and picks a default graphic. That graphic is written to the
 * model, which clears the type cache and picks a default type into the model's SelectedType. The
 * constructor runs this cascade through SelectInitial before _initialized is set, so the seeded
 * selection does not raise GraphicSelected, and it records the starting file for
 * HasGraphicChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public sealed class ChangeFamilyViewModel : ViewModelBase
    {
        private readonly IChangeFamilyModel _model;
        /// <summary>
        /// Lazily filled lists; setting a field to null forces the next read to query the model
        /// again.
        /// </summary>
        private IReadOnlyList<GraphicChoiceVM> _graphicsCache;
        private IReadOnlyList<string> _typesCache;
        /// <summary>
        /// File of the graphic chosen at the end of construction; HasGraphicChanged compares
        /// against it.
        /// </summary>
        private string _initialFile;
        private bool _initialized;

        // Raised when a graphic is chosen after construction has finished.
        public event Action<GraphicChoiceVM> GraphicSelected;
        private GraphicGroupVM _activeGroup;
        private GraphicChoiceVM _activeGraphic;

        public ChangeFamilyViewModel(IChangeFamilyModel model)
        {
            _model = model;
            // OK only invokes CloseAction. The chosen values are already in the model because the
            // setters write through.
            OkayButton = new RelayCommand(SaveAndClose);
            SelectInitial();
            _initialized = true;
        }

        public IChangeFamilyModel Model => _model;

        public Action CloseAction { get; set; }
        public ICommand OkayButton { get; set; }

        private void SaveAndClose(object obj)
        {
            CloseAction?.Invoke();
        }

        public string Title => _model.Title;
        public string GroupLabel => _model.GroupLabel;
        public string GraphicLabel => _model.GraphicLabel;
        public string TypeLabel => _model.TypeLabel;
        public bool ShowCurrentFamilyType => _model.ShowCurrentFamilyType;
        public string CurrentFamily => _model.CurrentFamily;
        public string CurrentType => _model.CurrentType;
        public IReadOnlyList<GraphicGroupVM> Groups => _model.Groups;

        public GraphicGroupVM ActiveGroup
        {
            get => _activeGroup;
            set
            {
                // Skips the reset and cascade when the same group is set again.
                if (Equals(_activeGroup, value))
                    return;
                _activeGroup = value;
                _graphicsCache = null;
                RaisePropertyChanged(nameof(ActiveGroup));
                RaisePropertyChanged(nameof(OneLineGraphics));
                // Cascades: DefaultGraphic keeps the model's current graphic if the new list
                // contains it, otherwise takes the first entry, or null for an empty list.
                ActiveOneLineGraphic = DefaultGraphic();
            }
        }

        public IReadOnlyList<GraphicChoiceVM> OneLineGraphics =>
            _graphicsCache ?? (_graphicsCache = _activeGroup == null
                ? Array.Empty<GraphicChoiceVM>()
                : _model.GraphicsFor(_activeGroup));

        public GraphicChoiceVM ActiveOneLineGraphic
        {
            get => _activeGraphic;
            set
            {
                if (Equals(_activeGraphic, value))
                    return;
                _activeGraphic = value;
                // Written before DefaultType runs, so the model and the type list refer to the
                // same graphic.
                _model.SelectedGraphic = value;
                _typesCache = null;
                RaisePropertyChanged(nameof(ActiveOneLineGraphic));
                RaisePropertyChanged(nameof(OneLineTypes));
                // If the graphic offers no types, DefaultType returns the current SelectedType and
                // the setter ignores it, so the previous type survives.
                ActiveOneLineType = DefaultType();

                // Not raised during construction (initial/seeded selection).
                if (_initialized && value != null)
                {
                    GraphicSelected?.Invoke(value);
                }
            }
        }

        public IReadOnlyList<string> OneLineTypes =>
            _typesCache ?? (_typesCache = _activeGraphic == null ? null : _model.TypesFor(_activeGraphic));

        public string ActiveOneLineType
        {
            get => _model.SelectedType;
            set
            {
                // Null is ignored, so a graphic with no types cannot clear the model's type.
                if (value == null || value == _model.SelectedType)
                    return;
                _model.SelectedType = value;
                RaisePropertyChanged(nameof(ActiveOneLineType));
            }
        }

        /// <summary>
        /// Compares file paths with null treated as empty. For example, an initial file X and a
        /// selection of X gives false; clearing the selection gives true unless X was empty.
        /// </summary>
        public bool HasGraphicChanged => (_model.SelectedGraphic?.File ?? "") != (_initialFile ?? "");

        private void SelectInitial()
        {
            var groups = Groups;
            var seeded = _model.SelectedGraphic;
            // Finds the seeded graphic's group by GroupId; if none is found, the first group is
            // used, or null when there are no groups.
            var group = seeded == null ? null : groups.FirstOrDefault(g => g.Id == seeded.GroupId);
            ActiveGroup = group ?? groups.FirstOrDefault();

            // Read after the cascade. If the seed was not in its group's list, the cascade picked
            // another graphic, and that graphic's file becomes the baseline.
            _initialFile = _model.SelectedGraphic?.File ?? "";
        }

        private GraphicChoiceVM DefaultGraphic()
        {
            var graphics = OneLineGraphics;
            var seed = _model.SelectedGraphic;
            return seed != null && graphics.Contains(seed) ? seed : graphics.FirstOrDefault();
        }

        private string DefaultType()
        {
            var types = OneLineTypes;
            if (types == null || types.Count == 0)
                return _model.SelectedType;
            // The current type is kept when the new graphic offers it; otherwise the model's
            // DefaultTypeFor decides.
            if (!string.IsNullOrEmpty(_model.SelectedType) && types.Contains(_model.SelectedType))
                return _model.SelectedType;

            return _model.DefaultTypeFor(_activeGraphic);
        }
    }
}
