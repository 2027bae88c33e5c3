/*
 * Holds the editable settings of one circuit type for data binding. Name errors are kept through
 * the NotifyDataErrorInfoBase error methods, and most setters raise property-change notifications.
 * Identity comes from a Guid made in the constructor, so equality and hashing ignore every
 * editable value. When the model is built with a uniqueness callback, a rename is checked against
 * it and a clashing name is rolled back. The static OnNameChanged and OnNameReverted hooks tell
 * listeners which of the two outcomes happened. SavedValues flattens the stored settings into one
 * delimited string.
 */
using System;
using System.Linq;
using ZallaNix.UIForm.Custom;

namespace ZallaNix {
  public class CircuitTypeModel : NotifyDataErrorInfoBase, IEquatable<CircuitTypeModel> {
    private int _ix;
    private string _name;
    private string _label;
    private string _addressPrefix;
    private string _addressSuffix;
    private string _segmentFamily;
    private string _segmentType;

    private string _cableTypePrefix;
    private string _cableTypeSuffix;

    private string _defaultCableGroup;
    private string _defaultCableSize;
    private bool _upsizeForVd;
    private bool _canCalcVd;

    private int _iEolGraphicClassA;
    private string _sEolGraphicClassA;
    private string _sEolTypeClassA;

    private int _iEolGraphicClassB;
    private string _sEolGraphicClassB;
    private string _sEolTypeClassB;
    private string _sEolDeviceLabel;


    /// <summary>
    /// Static, so every subscriber hears renames from every instance. It fires after any accepted
    /// rename, including a rename to an empty name.
    /// </summary>
    public static Action OnNameChanged;
    /// <summary>
    /// Static like OnNameChanged, and fired only after the Name setter has rolled back a clashing
    /// name.
    /// </summary>
    public static Action OnNameReverted;

    public enum EolGraphicValues { Default, Custom, None }

    /// <summary>
    /// Each instance gets a new Id, so two models made separately never compare equal, even with
    /// identical settings.
    /// </summary>
    public CircuitTypeModel() {
      Id = Guid.NewGuid();
    }

    // For using with NameEditView
    public CircuitTypeModel(Func<CircuitTypeModel, string, bool> isNameUniqueFunc)
    : this() {
      // Without this callback, as with the parameterless constructor, the Name setter never checks
      // uniqueness.
      _isNameUniqueFunc = isNameUniqueFunc;
    }

    public Guid Id { get; }

    /// <summary>
    /// Errors are cleared before being re-added, so at most one error is recorded for Name. Null
    /// and empty both count as missing.
    /// </summary>
    private void ValidateName() {
      ClearErrors(nameof(Name));
      if (string.IsNullOrEmpty(Name)) {
        AddError(nameof(Name), "Name cannot be empty");
      }
    }

    public int Ix {
      get => _ix;
      set => _ix = value;
    }

    public string Name {
      get => _name;
      set {
        // The previous value is kept so that a clashing name can be restored.
        var prev = _name;
        _name = value;
        ValidateName();

        // The check is skipped while prev is null, so the first assignment is never tested. It is
        // also skipped for empty values, which only get the validation error. The callback
        // receives this instance together with the candidate name.
        if (prev != null &&
            !string.IsNullOrEmpty(value) &&
            _isNameUniqueFunc != null &&
            !_isNameUniqueFunc(this, value)) {
          DMUtil.MessageBox("Circuit type with that name already exists.");
          // The old name is restored and revalidated, and PropertyChanged is still raised so bound
          // controls drop the rejected text. Example: renaming "Lighting" to an existing "Power"
          // leaves Name as "Lighting", and only OnNameReverted fires.
          _name = prev;
          ValidateName();
          RaisePropertyChanged(nameof(Name));
          OnNameReverted?.Invoke();
        } else {
          RaisePropertyChanged(nameof(Name));
          // This isn't really optimal for NameEditView, but it seems wasteful
          // to create another property for a single use case, and we don't know
          // of any others where renaming won't reveal other issues.
          OnNameChanged?.Invoke();
        }
      }
    }

    public string Label {
      get => _label;
      set {
        _label = value;
        RaisePropertyChanged(nameof(Label));
      }
    }

    public string AddressPrefix {
      get => _addressPrefix;
      set {
        _addressPrefix = value;
        RaisePropertyChanged(nameof(AddressPrefix));
      }
    }

    public string AddressSuffix {
      get => _addressSuffix;
      set {
        _addressSuffix = value;
        RaisePropertyChanged(nameof(AddressSuffix));
      }
    }

    public string DefaultCableGroup {
      get => _defaultCableGroup;
      set {
        _defaultCableGroup = value;
        RaisePropertyChanged(nameof(DefaultCableGroup));
      }
    }

    public string DefaultCableSize {
      get => _defaultCableSize;
      set {
        _defaultCableSize = value;
        RaisePropertyChanged(nameof(DefaultCableSize));
      }
    }

    public bool UpsizeForVd {
      get => _upsizeForVd;
      set {
        _upsizeForVd = value;
        RaisePropertyChanged(nameof(UpsizeForVd));
      }
    }

    public bool CanCalcVd {
      get => _canCalcVd;
      set {
        _canCalcVd = value;
        RaisePropertyChanged(nameof(CanCalcVd));
      }
    }

    public string SegmentFamily {
      get => _segmentFamily;
      set {
        _segmentFamily = value;
        RaisePropertyChanged(nameof(SegmentFamily));
      }
    }

    /// <summary>
    /// Unlike most properties here, SegmentType and the EOL settings below change without raising
    /// PropertyChanged, so bound views are not told of new values.
    /// </summary>
    public string SegmentType {
      get => _segmentType;
      set => _segmentType = value;
    }

    public int iEolGraphicClassA {
      get => _iEolGraphicClassA;
      set => _iEolGraphicClassA = value;
    }

    public string sEolGraphicClassA {
      get => _sEolGraphicClassA;
      set => _sEolGraphicClassA = value;
    }

    public string sEolTypeClassA {
      get => _sEolTypeClassA;
      set {
        _sEolTypeClassA = value;
        // Null is stored as an empty string, so after this setter runs the getter never returns
        // null. sEolTypeClassB and sEolDeviceLabel follow the same rule.
        if (value == null) _sEolTypeClassA = "";
      }
    }

    public int iEolGraphicClassB {
      get => _iEolGraphicClassB;
      set => _iEolGraphicClassB = value;
    }

    public string sEolGraphicClassB {
      get => _sEolGraphicClassB;
      set => _sEolGraphicClassB = value;
    }

    public string sEolTypeClassB {
      get => _sEolTypeClassB;
      set {
        _sEolTypeClassB = value;
        if (value == null) _sEolTypeClassB = "";
      }
    }

    public string sEolDeviceLabel {
      get => _sEolDeviceLabel;
      set {
        _sEolDeviceLabel = value;
        if (value == null) _sEolDeviceLabel = "";
      }
    }

    /// <summary>
    /// Joins 18 values in the fixed order below, separated by the ASCII unit separator U+001F. Id
    /// is not included. Null strings become empty entries, so the field count stays the same. Bools
    /// render as True or False and ints as decimal text. Example: Ix 2 and Name "Fire" start the
    /// result with "2", U+001F, "Fire".
    /// </summary>
    public string SavedValues() {
      return string.Join("\u001F",
        Ix, 
        Name,
        Label, 
        AddressPrefix, 
        AddressSuffix,
        DefaultCableGroup, 
        DefaultCableSize, 
        UpsizeForVd,
        CanCalcVd,
        SegmentFamily,
        SegmentType,
        iEolGraphicClassA,
        sEolGraphicClassA,
        sEolTypeClassA,
        iEolGraphicClassB,
        sEolGraphicClassB,
        sEolTypeClassB,
        sEolDeviceLabel);
    }

    #region Equality

    /// <summary>
    /// Any object that is not a CircuitTypeModel, including null, compares unequal.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj == null) return false;
      var other = obj as CircuitTypeModel;
      if (other == null) return false;
      return Equals(other);
    }

    /// <summary>
    /// Only Id is compared, and Id is fixed at construction. An instance therefore stays equal to
    /// itself, and keeps the same hash from GetHashCode, after any edit.
    /// </summary>
    public bool Equals(CircuitTypeModel other) {
      if (other == null) return false;
      if (Id == other.Id) return true;
      return false;
    }

    public override int GetHashCode() {
      return Id.GetHashCode();
    }

    public static bool operator ==(CircuitTypeModel info1, CircuitTypeModel info2) {
      // The object casts keep this operator from calling itself. When either side is null, static
      // object.Equals returns true only if both are null.
      if ((object)info1 == null || (object)info2 == null) return Equals(info1, info2);
      return info1.Equals(info2);
    }

    public static bool operator !=(CircuitTypeModel info1, CircuitTypeModel info2) {
      // Mirrors the equality operator, so both operators always give opposite answers for the same
      // pair.
      if ((object)info1 == null || (object)info2 == null) return !Equals(info1, info2);
      return !(info1.Equals(info2));
    }

    #endregion
    #region Delegates
    private Func<CircuitTypeModel, string, bool> _isNameUniqueFunc;

    #endregion


  }
}
