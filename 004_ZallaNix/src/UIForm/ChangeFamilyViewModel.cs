/*
 * Binds the graphic-selection window to an IChangeFamilyModel through a chain of setters. Choosing
 * a group drops the cached graphic list and picks a default graphic; choosing a graphic writes it
 * into the model, drops the cached type list and picks a default type. The constructor runs this
 * chain once from the model's seeded selection before _initialized is set, so GraphicSelected
 * fires only for later changes. It also records the starting file, which HasGraphicChanged
 * compares against. The selected type is held only in the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Single-window MVVM for the Modify Graphic / Select Graphic dialog. The same window and
    /// bindings serve every kind of graphic; what varies is behind
    /// <see cref="IChangeFamilyModel"/>.
    /// </summary>
    public sealed class ChangeFamilyViewModel : ViewModelBase
    {
        private readonly IChangeFamilyModel _model;
        /// <summary>
        /// Built lazily from the active group and dropped whenever the group changes; the type
        /// cache works the same way for the active graphic.
        /// </summary>
        private IReadOnlyList<GraphicChoiceVM> _graphicsCache;
        private IReadOnlyList<string> _typesCache;
        /// <summary>
        /// File of the graphic in place once the constructor's chain settles; empty when there is
        /// none.
        /// </summary>
        private string _initialFile;
        private bool _initialized;
        private GraphicGroupVM _activeGroup;
        private GraphicChoiceVM _activeGraphic;

        /// <summary>Raised when the graphic changes after the initial selection.</summary>
        public event Action<GraphicChoiceVM> GraphicSelected;

        public ChangeFamilyViewModel(IChangeFamilyModel model)
        {
            _model = model;
            OkayButton = new RelayCommand(SaveAndClose);
            // Runs before _initialized is set, so choosing the initial graphic does not raise
            // GraphicSelected.
            SelectInitial();
            _initialized = true;
        }

        public IChangeFamilyModel Model => _model;

        /// <summary>Invoked by the OK command to close the owning window.</summary>
        public Action CloseAction { get; set; }
        public ICommand OkayButton { get; set; }
        private void SaveAndClose(object obj) => CloseAction?.Invoke();

        // --- labels, passed through ---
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
                // The Equals guard keeps a binding that writes back the same group from resetting
                // the graphic and type.
                if (Equals(_activeGroup, value))
                {
                    return;
                }
                _activeGroup = value;
                _graphicsCache = null;
                RaisePropertyChanged(nameof(ActiveGroup));
                RaisePropertyChanged(nameof(OneLineGraphics));
                // Setting the graphic here carries on into the model and then to the type.
                ActiveOneLineGraphic = DefaultGraphic();
            }
        }

        public IReadOnlyList<GraphicChoiceVM> OneLineGraphics
        {
            // An empty list, never null, when no group is active; the model's GraphicsFor is
            // called at most once per active group.
            get { return _graphicsCache ?? (_graphicsCache = _activeGroup == null ? Array.Empty<GraphicChoiceVM>() : _model.GraphicsFor(_activeGroup)); }
        }

        public GraphicChoiceVM ActiveOneLineGraphic
        {
            get => _activeGraphic;
            set
            {
                if (Equals(_activeGraphic, value))
                {
                    return;
                }
                _activeGraphic = value;
                // A null graphic clears the model's selection as well.
                _model.SelectedGraphic = value;
                _typesCache = null;
                RaisePropertyChanged(nameof(ActiveOneLineGraphic));
                RaisePropertyChanged(nameof(OneLineTypes));
                // ActiveOneLineType ignores null, so when DefaultType yields null the model's type
                // is left as it was.
                ActiveOneLineType = DefaultType();

                if (_initialized && value != null)
                {
                    GraphicSelected?.Invoke(value);
                }
            }
        }

        public IReadOnlyList<string> OneLineTypes
        {
            // Null when no graphic is active or the model reports no types.
            get { return _typesCache ?? (_typesCache = _activeGraphic == null ? null : _model.TypesFor(_activeGraphic)); }
        }

        public string ActiveOneLineType
        {
            get => _model.SelectedType;
            set
            {
                // Null and unchanged values are ignored, so a binding that writes null cannot wipe
                // the model's type.
                if (value == null || value == _model.SelectedType)
                {
                    return;
                }
                _model.SelectedType = value;
                RaisePropertyChanged(nameof(ActiveOneLineType));
            }
        }

        /// <summary>
        /// Null files count as empty on both sides, so having no graphic before and after reads as
        /// unchanged.
        /// </summary>
        public bool HasGraphicChanged => (_model.SelectedGraphic?.File ?? "") != (_initialFile ?? "");

        private void SelectInitial()
        {
            var groups = Groups;
            var seeded = _model.SelectedGraphic;
            // A seeded graphic picks its own group; without a seed, or when its group id is not
            // offered, the first group is used.
            var group = seeded == null ? null : groups.FirstOrDefault(g => g.Id == seeded.GroupId);
            ActiveGroup = group ?? groups.FirstOrDefault();
            // Read after the chain has run, so it is the file of the graphic actually chosen,
            // which may be the group's first graphic when the seed was not in the list.
            _initialFile = _model.SelectedGraphic?.File ?? "";
        }

        private GraphicChoiceVM DefaultGraphic()
        {
            var graphics = OneLineGraphics;
            var seeded = _model.SelectedGraphic;
            // Contains depends on GraphicChoiceVM's equality, since GraphicsFor builds new
            // instances; when the seed is not found, the first graphic is used, or null for an
            // empty group.
            return seeded != null && graphics.Contains(seeded) ? seeded : graphics.FirstOrDefault();
        }

        private string DefaultType()
        {
            var types = OneLineTypes;
            if (types == null || types.Count == 0)
            {
                return _model.SelectedType;
            }
            // Keep a seeded type when the graphic offers it.
            if (!string.IsNullOrEmpty(_model.SelectedType) && types.Contains(_model.SelectedType))
            {
                return _model.SelectedType;
            }
            return _model.DefaultTypeFor(_activeGraphic);
        }
    }
}
