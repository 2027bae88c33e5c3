using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.UIForm.Custom;

namespace ZallaNix
{
  /// <summary>
  /// Access to individual Feeder Callouts data from the DorleRa document table.
  /// </summary>
  public class FeederTagDoc
  {
    private static string fieldSx = FeederTagField.fieldSx;
    private static string fieldIxGroup = FeederTagField.fieldIxGroup;
    private static string fieldFeederDescription = FeederTagField.fieldFeederDescription;
    private static string fieldFeederId = FeederTagField.fieldFeederId;
    private static string fieldAmpacity = FeederTagField.fieldAmpacity;
    private static string fieldServiceGround = FeederTagField.fieldServiceGround;
    private static string fieldSequentialSorted = FeederTagField.fieldSequentialSorted;

    //Default constructor
    public FeederTagDoc(Autodesk.Revit.DB.Document doc, DMTable tblFeederTag = null)
    {
      Doc = doc;
      TblFeederTag = tblFeederTag;
    }

    // document items
    private Document Doc { get; set; }

    /// <summary>
    /// Cached after the first non-empty read; a blank setting falls back to "T".
    /// </summary>
    string _serviceGroundLetter;
    public string ServiceGroundLetter
    {
      get
      {
        if (string.IsNullOrEmpty(_serviceGroundLetter))
        {
          // Read from the document info, so each document can choose its own service ground
          // letter.
          _serviceGroundLetter = TblDoc.GetString("FeederId_serviceGroundLetter", "T");
        }
        return _serviceGroundLetter;
      }
    }


    DMElementInfo _tblDoc;
    public DMElementInfo TblDoc
    {
      get
      {
        if (_tblDoc == null)
        {
          // Loaded on first use from the document given to the constructor.
          _tblDoc = ElementInfo.GetDocumentInfo(Doc);
        }
        return _tblDoc;
      }
      set { _tblDoc = value; }
    }

    DMTable _tblFeederTag;
    private DMTable TblFeederTag
    {
      get
      {
        // Built on first use from the document's data storage; stays null when no document was
        // given, and every table method checks for that.
        if (Doc != null && _tblFeederTag == null)
        {
          _tblFeederTag = new DMTable(ElectricalSchemas.GetFeederTagSchema(), ElementInfo.GetDocumentDataStorage(Doc));
        }
        return _tblFeederTag;
      }
      set { _tblFeederTag = value; }
    }

    FeederTagModel _tagModel;
    public FeederTagModel Model
    {
      get
      {
        if (_tagModel == null)
        {
          _tagModel = new FeederTagModel();
        }
        return _tagModel;
      }
      set { _tagModel = value; }
    }

    FeederTagCreator _creator;
    public FeederTagCreator Creator
    {
      get
      {
        if (_creator == null)
        {
          // The creator keeps a reference to the current Model, so a later Clear or Model
          // assignment leaves this creator still pointing at the old model.
          _creator = new FeederTagCreator(Model, ServiceGroundLetter);
        }
        return _creator;
      }
      set { _creator = value; }
    }

    private string BuildSxFeederTag(int iAmpacity, string sFeederDesc, bool bServiceGround)
    {
      return FeederTagModel.GetSx(iAmpacity, sFeederDesc, bServiceGround);
    }

    private string BuildSxFeederTag()
    {
      return BuildSxFeederTag(Model.Ampacity, Model.FeederDescription, Model.ServiceGround);
    }


    // Document Level Access
    /// <summary>
    /// Reset <see cref="FeederTagDoc"/> properties.
    /// </summary>
    public void Clear()
    {
      // Swaps in a new model rather than resetting fields, so anything still holding the old model
      // keeps its values.
      Model = new FeederTagModel();
    }

    /// <summary>
    /// Loads the values for a specific feeder tag from the TblFeederTag table.
    /// </summary>
    /// <param name="sxFeederTag">Key (<see cref="FeederTagField.fieldSx"/>) used to query the table.</param>
    /// <returns>Returns a boolean argument dependent on if the feeder tag is loaded.</returns>
    public bool Find(string sxFeederTag)
    {
      // Clearing first means a failed lookup leaves an empty model and IsLoaded returns false.
      Clear();
      if (TblFeederTag != null && !string.IsNullOrEmpty(sxFeederTag))
      {
        // Resolves the key string to its row index, then loads through the index overload.
        if (TblFeederTag.KeyStrExists(fieldSx, sxFeederTag, out int ix))
        {
          Find(ix);
        }
      }

      return IsLoaded();
    }

    /// <summary>
    /// Finds a Feeder Tag in the TblFeederTag table, by defining the values used to build the Key. 
    /// </summary>
    /// <param name="iAmpacity"></param>
    /// <param name="sFeederDescription"></param>
    /// <param name="bServiceGround"></param>
    /// <returns>Returns a boolean argument dependent on if the feeder tag is loaded.</returns>
    public bool Find(int iAmpacity, string sFeederDescription, bool bServiceGround)
    {
      // The key is built the same way the model builds it, so values that differ only in spaces in
      // the description find the same record.
      return Find(FeederTagModel.GetSx(iAmpacity, sFeederDescription, bServiceGround));
    }

    /// <summary>
    /// Find a Feeder Tag record in the TblFeederTag table, sets the private parameters
    /// and returns if the feeder tag is loaded.
    /// </summary>
    /// <param name="ixFeederTag"></param>
    /// <returns>Returns a boolean argument dependent on if the feeder tag is loaded.</returns>
    public bool Find(int ixFeederTag)
    {
      Clear();

      // Row indexes start at 1; zero or negative is treated as not found.
      if (TblFeederTag != null && ixFeederTag > 0)
      {
        if (TblFeederTag.KeyIntExists(fieldSx, ixFeederTag, out string sxFeederTag))
        {
          Model.IxFeederTag = ixFeederTag;
          Model.IxFeederTagGroup = TblFeederTag.GetFieldInt(fieldIxGroup, ixFeederTag);
          Model.FeederDescription = TblFeederTag.GetFieldString(fieldFeederDescription, ixFeederTag);
          Model.FeederId = TblFeederTag.GetFieldString(fieldFeederId, ixFeederTag);
          Model.Ampacity = TblFeederTag.GetFieldInt(fieldAmpacity, ixFeederTag);
          Model.ServiceGround = TblFeederTag.GetFieldBool(fieldServiceGround, ixFeederTag);
          Model.SequentialSorted = TblFeederTag.GetFieldBool(fieldSequentialSorted, ixFeederTag);
          // Comes from a document-wide setting, not from the tag row, and defaults to true.
          Model.NeutralSeparate = TblDoc.GetBool("bNeutralSeparate", true);
        }
      }

      return IsLoaded();
    }

    /// <summary>
    /// Determines if this instance of the <see cref="FeederTagDoc"/> is loaded with a valid feeder tag.
    /// </summary>
    /// <returns></returns>
    public bool IsLoaded()
    { 
      // A row with no feeder ID counts as not loaded even when its index is valid.
      return Model.IxFeederTag > 0 && !string.IsNullOrEmpty(Model.FeederId);
    }

    /// <summary>
    /// Saving a feeder tag to the TblFeederTag table is not supported here.
    /// </summary>
    /// <param name="saveModel"></param>
    /// <returns>Always returns false.</returns>
    public bool Save( FeederTagModel saveModel)
    {
      if (TblFeederTag != null && saveModel != null )
      {
      }
      return false;
    }


    /// <summary>
    /// Deletes the record containing <paramref name="sxFeederTag"/> in the table <see cref="DMTable" /> <see cref="TblFeederTag"/>.
    /// </summary>
    /// <param name="sxFeederTag"> Key used as the identifier for deleting the record.</param>
    /// <returns>Returns true if the Feeder Tag record is Removed, returns false if the deletion failed.</returns>
    public bool Delete(string sxFeederTag)
    {
      // Both Delete overloads remove the same seven fields; a field added to the schema must be
      // removed in both.
      if (TblFeederTag != null && !string.IsNullOrEmpty(sxFeederTag))
      {
        if (TblFeederTag.KeyStrExists(fieldSx, sxFeederTag, out int ixFeederTag) && ixFeederTag > 0)
        {
          // The key is removed by string, the other fields by row index.
          TblFeederTag.RemoveFieldSx(fieldSx, sxFeederTag);
          TblFeederTag.RemoveFieldInt(fieldIxGroup, ixFeederTag);
          TblFeederTag.RemoveFieldInt(fieldAmpacity, ixFeederTag);
          TblFeederTag.RemoveFieldString(fieldFeederId, ixFeederTag);
          TblFeederTag.RemoveFieldString(fieldFeederDescription, ixFeederTag);
          TblFeederTag.RemoveFieldBool(fieldSequentialSorted, ixFeederTag);
          TblFeederTag.RemoveFieldBool(fieldServiceGround, ixFeederTag);

          TblFeederTag.TrySaveTransaction(Doc, "Removing feeder tag '" + sxFeederTag + "'");
          // Marks the per-document feeder cache as stale so the next read reloads from the table.
          PerDocumentData.GetData(Doc).bFeedersRead = false;
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Deletes the record containing <paramref name="ixFeederTag"/> in the table <see cref="DMTable" /> <see cref="TblFeederTag"/>.
    /// </summary>
    /// <param name="ixFeederTag">Key used as the identifier for deleting the record.</param>
    /// <returns>Returns true if the Feeder Tag record is Removed, returns false if the deletion failed.</returns>
    public bool Delete(int ixFeederTag)
    {
      if (TblFeederTag != null && ixFeederTag > 0)
      {
        // A row whose key string is empty is left in place and reported as not deleted.
        if (TblFeederTag.KeyIntExists(fieldSx, ixFeederTag, out string sxFeederTag) && !string.IsNullOrEmpty(sxFeederTag) )
        {
          TblFeederTag.RemoveFieldSx(fieldSx, sxFeederTag);
          TblFeederTag.RemoveFieldInt(fieldIxGroup, ixFeederTag);
          TblFeederTag.RemoveFieldInt(fieldAmpacity, ixFeederTag);
          TblFeederTag.RemoveFieldString(fieldFeederId, ixFeederTag);
          TblFeederTag.RemoveFieldString(fieldFeederDescription, ixFeederTag);
          TblFeederTag.RemoveFieldBool(fieldSequentialSorted, ixFeederTag);
          TblFeederTag.RemoveFieldBool(fieldServiceGround, ixFeederTag);

          TblFeederTag.TrySaveTransaction(Doc, "Removing feeder tag '" + sxFeederTag + "'");
          PerDocumentData.GetData(Doc).bFeedersRead = false;
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Deletes the record provided in the parameter.
    /// </summary>
    /// <param name="tag">A record containing feeder tag information.</param>
    /// <returns>Returns true if the FeederTag record is Removed.  Returns false if the record could not be removed.</returns>
    public bool Delete(FeederTagModel tag)
    {
      // Prefers the key string and falls back to the row index only when the key is empty.
      if (tag == null) return false;
      else if (!string.IsNullOrEmpty(tag.SxFeederTag) )
      {
        return Delete(tag.SxFeederTag);
      }
      else if ( tag.IxFeederTag > 0)
      {
        return Delete(tag.IxFeederTag);
      }
      else return false;

    }
  }  // end of class FeederTagDoc
}
