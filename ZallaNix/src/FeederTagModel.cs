/*
 * Holds one feeder tag record for editing and validation: its index, group index, description,
 * feeder ID, ampacity and service-ground flag, plus the wiring details FeederTagCreator reads to
 * build an ID. Its identity is the key GetSx builds from ampacity, description and service ground;
 * ToString, SxFeederTag, Equals and GetHashCode all rest on that key, compared without case.
 * Setters of stored fields mark the model dirty, rerun validation against the sibling models in
 * TagList and raise change notices. Errors go through the inherited AddError and ClearErrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZallaNix.UIForm.Custom;

namespace ZallaNix
{
  public class FeederTagModel : IDataErrorInfoTsv, IEquatable<FeederTagModel>
  {
    //Validation Error Messages
    private const string AMPACITY_ERROR = "Ampacity must be greater than zero.";
    private const string SX_ERROR = "A feeder with that ampacity and callout already exists.";
    private const string ERROR_FIELD_BLANK = "This field cannot be blank.";
    private const string ERROR_FEEDERID_DUPLICATE = "That ID already exists.";

    public FeederTagModel(TsvRowMap rowMap) : base(rowMap)
    {
    }

    public FeederTagModel()
    {
    }

    /// <summary>
    /// FeederTagCreator treats any value other than 1, including this default, as two neutrals.
    /// </summary>
    public int NeutralWires { get; set; } = -1;

    public bool IsCreated { get; set; } = false;

    public bool IsDirty { get; set; } = false;

    [TsvColumnName("ixFeederTag")]
    public int IxFeederTag { get; set; }

    private int _ixFeederTagGroup;
    [TsvColumnName("ixFeederTagGroup")]
    public int IxFeederTagGroup
    {
      get { return _ixFeederTagGroup; }
      set
      {
        // A change of group revalidates FeederId, because IDs count as duplicates only within the
        // same group.
        if (_ixFeederTagGroup != value)
        {
          _ixFeederTagGroup = value;
          IsDirty = true;
          ValidateFeederId();
          RaisePropertyChanged("IxFeederTagGroup");
          RaisePropertyChanged("FeederId");
        }
      }
    }

    private string _feederDescription;
    [TsvColumnName("sFeederDescription")]
    public string FeederDescription
    {
      get { return _feederDescription; }
      set
      {
        if (_feederDescription == value) return;
        IsDirty = true;
        _feederDescription = value;
        ValidateFeederDescription();
        // The description is part of the key, so the key clash check is rerun. It is skipped while
        // Ampacity is 0, because that state would only report the ampacity error.
        if (Ampacity > 0) ValidateAmpacityStr();
        RaisePropertyChanged("FeederDescription");
        RaisePropertyChanged("AmpacityStr");
      }
    }

    private string _feederId;
    [TsvColumnName("sFeederId")]
    public string FeederId
    {
      get
      {
        // A null ID is replaced by an empty string, so readers never see null.
        if (_feederId == null) _feederId = "";
        return _feederId;
      }
      set
      {
        // The value is trimmed before comparing, so " A1 " and "A1" count as the same ID.
        var val = value.Trim();
        if (_feederId != val)
        {
          IsDirty = true;
          _feederId = val;
          ValidateFeederId();
          RaisePropertyChanged("FeederId");
        }
      }
    }

    private int _ampacity;
    [TsvColumnName("iAmpacity")]
    public int Ampacity
    {
      get { return _ampacity; }
      set
      {
        // This setter does no validation; ampacity errors are raised only through AmpacityStr.
        if (_ampacity != value)
        {
          IsDirty = true;
          _ampacity = value;
          RaisePropertyChanged("Ampacity");
        }
      }
    }

    public string AmpacityStr
    {
      get { return Ampacity.ToString(); }
      set
      {
        var val = 0;
        if (!string.IsNullOrEmpty(value))
        {
          value = value.Trim();

          // The text is parsed as a double and truncated, so "12.7" becomes 12, and unparseable or
          // blank text becomes 0.
          val = double.TryParse(value, out double ampOut) ? (int)ampOut : 0;
        }

        if (Ampacity != val)
        {
          Ampacity = val;
          // The nested set parses "12" again, finds Ampacity already 12 and does nothing, so the
          // recursion stops after one level.
          AmpacityStr = val.ToString();
          ValidateAmpacityStr();
          RaisePropertyChanged("AmpacityStr");
        }
      }
    }

    private bool _serviceGround;
    [TsvColumnName("bServiceGround")]
    public bool ServiceGround
    {
      get { return _serviceGround; }
      set { if (_serviceGround == value) { } else { IsDirty = true; _serviceGround = value; RaisePropertyChanged("ServiceGround"); } }
    }

    [TsvColumnName("bSequentialSorted")]
    public bool SequentialSorted { get; set; }

    public int Phases { get; set; }

    public bool NeutralSeparate { get; set; }

    public bool IsoGround { get; set; }

    public string SxNeutralWireSize { get; set; }

    public string SxGroundWireSize { get; set; }

    public string SxFeederTag
    {
      // SxFeederTag is computed from the key each time, never stored.
      get { return ToString(); }
    }

    public string SxFeederTagGroup { get; set; }

    private IList<FeederTagModel> _tagList;
    public IList<FeederTagModel> TagList
    {
      get
      {
        // When the inherited Parent is a list of feeder tag models, that list replaces the cached
        // one.
        if (Parent != null && Parent is IList<FeederTagModel>)
        {
          _tagList = (IList<FeederTagModel>)Parent;
        }
        return _tagList;
      }
      set { _tagList = value; }
    }

    public FeederTagModel ShallowCopy()
    {
      // The shallow copy shares the same string instances and the same _tagList reference.
      return (FeederTagModel)MemberwiseClone();
    }

    public FeederTagModel DeepCopy()
    {
      // Starts from a memberwise clone, so every field, including IsDirty and _tagList, is carried
      // over before the setters run.
      var copy = (FeederTagModel)MemberwiseClone();
      copy.Ampacity = Ampacity;
      copy.FeederDescription = CopyStr(FeederDescription);
      copy.FeederId = CopyStr(FeederId);
      copy.IsoGround = IsoGround;
      copy.IxFeederTag = IxFeederTag;
      copy.IxFeederTagGroup = IxFeederTagGroup;
      copy.NeutralSeparate = NeutralSeparate;
      copy.NeutralWires = NeutralWires;
      copy.Phases = Phases;
      copy.SequentialSorted = SequentialSorted;
      copy.ServiceGround = ServiceGround;
      copy.SxFeederTagGroup = CopyStr(SxFeederTagGroup);
      copy.SxGroundWireSize = CopyStr(SxGroundWireSize);
      copy.SxNeutralWireSize = CopyStr(SxNeutralWireSize);
      return copy;
    }

    private static string CopyStr(string value)
    {
      return value == null ? null : string.Copy(value);
    }

    public override string ToString()
    {
      return this.GetSx();
    }

    private bool ValidateAmpacityStr()
    {
      ClearErrors("AmpacityStr");
      if (!(Ampacity > 0))
      {
        AddError("AmpacityStr", AMPACITY_ERROR);
        return false;
      }
      else if (!ValidSx())
      {
        AddError("AmpacityStr", SX_ERROR);
        return false;
      }
      return true;
    }

    private bool ValidSx()
    {
      return ValidSx(Ampacity, FeederDescription, ServiceGround);
    }

    private bool ValidSx(int ampacity, string feeder, bool ground)
    {
      // A null or empty key fails validation; GetSx never returns empty, though, since it always
      // contains the separators.
      string sxNew = GetSx(ampacity, feeder, ground);

      if (string.IsNullOrEmpty(sxNew)) return false;

      else if (TagList != null && TagList.Count > 0)
      {
        // The model excludes itself by comparing IxFeederTag, and keys match without case, so
        // "100|PanelA|True" clashes with "100|panela|True".
        return !TagList.Any(a => a.IxFeederTag != IxFeederTag && string.Equals(a.SxFeederTag, sxNew, StringComparison.OrdinalIgnoreCase));
      }

      return true;
    }

    public string GetSx()
    {
      return GetSx(this);
    }

    public static string GetSx(FeederTagModel tag)
    {
      return GetSx(tag.Ampacity, tag.FeederDescription, tag.ServiceGround);
    }

    public static string GetSx(int iAmpacity, string sFeederDescription, bool bServiceGround)
    {
      if (sFeederDescription == null) sFeederDescription = "";
      // The description loses its spaces: 100, "Panel A", true gives "100|PanelA|True", and a null
      // description gives "100||True".
      return string.Format("{0}|{1}|{2}", iAmpacity, sFeederDescription.Replace(" ", string.Empty), bServiceGround);
    }

    private void ValidateFeederDescription()
    {
      ClearErrors("FeederDescription");
      if (string.IsNullOrEmpty(FeederDescription))
      {
        AddError("FeederDescription", ERROR_FIELD_BLANK);
      }
    }

    private void ValidateFeederId()
    {
      ClearErrors("FeederId");
      if (string.IsNullOrEmpty(FeederId))
      {
        AddError("FeederId", ERROR_FIELD_BLANK);
      }
      else
        if (FeederIdExists())
      {
        AddError("FeederId", ERROR_FEEDERID_DUPLICATE);
      }
    }

    private bool FeederIdExists()
    {
      if (TagList != null && TagList.Count > 0)
      {
        foreach (FeederTagModel tag in TagList)
        {
          if (tag.IxFeederTag != IxFeederTag)
          {
            // Only tags in the same group count, so the same ID in two groups is accepted.
            if (tag.IxFeederTagGroup == IxFeederTagGroup)
            {
              if (string.Equals(tag.FeederId, FeederId, StringComparison.OrdinalIgnoreCase))
              {
                return true;
              }
            }
          }
        }
      }

      return false;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as FeederTagModel);
    }

    public override int GetHashCode()
    {
      // The hash ignores case as Equals does, so two keys that differ only in case hash alike.
      return StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
    }

    public bool Equals(FeederTagModel other)
    {
      if (other == null) return false;
      // Equality is case-insensitive on the key alone, ignoring index, ID and wiring fields.
      return string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
    }
  }
}
