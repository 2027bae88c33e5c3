/*
 * Reads and edits feeder tag group records in a table kept on the document's data storage under
 * the feeder tag group schema. A record lives at an integer index: the key map ties the group name
 * to that index, and the name, ID graphic and ID type are stored under it. Every operation first
 * replaces Model with an empty one and fills it only on success, so after a failed call Model
 * holds defaults. Writes finish with TrySaveTransaction on the document.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix
{
  /// <summary>
  /// Access to individual Feeder Callout Group data from the DorleRa document table.
  /// </summary>
  public class FeederTagGroupDoc
  {
    #region Data Table Definitions
    //Abstract static variables with the standard names/fields in the DorleRa table
    public static string fieldSx = FeederTagGroupField.fieldSx;
    /// <summary>
    /// These aliases hold the same strings as FeederTagGroupField.
    /// </summary>
    public static string fieldName = FeederTagGroupField.fieldName;
    public static string fieldfeederIdGraphic = FeederTagGroupField.fieldFeederIdGraphic;
    public static string fieldfeederIdType = FeederTagGroupField.fieldFeederIdType;
    #endregion

    /// <summary>
    /// The table is either injected by the constructor or built lazily by TblFeederTagGroup.
    /// </summary>
    DMTable _tblFeederTagGroup;
    FeederTagGroupModel _groupModel;
    //Default constructor
    public FeederTagGroupDoc(Document doc, DMTable tblFeederTagGroup = null)
    {
      Doc = doc;
      // A null table here leaves it to be built from the document on first use.
      TblFeederTagGroup = tblFeederTagGroup;
    }

    // document items
    private Document Doc { get; set; }

    private DMTable TblFeederTagGroup
    {
      get
      {
        // The table is built only when a document is present. With neither a document nor an
        // injected table, every operation returns false or 0.
        if (Doc != null && _tblFeederTagGroup == null)
        {
          _tblFeederTagGroup = new DMTable(ElectricalSchemas.GetFeederTagGroupSchema(), ElementInfo.GetDocumentDataStorage(Doc));
        }
        return _tblFeederTagGroup;
      }
      set { _tblFeederTagGroup = value; }
    }

    public FeederTagGroupModel Model
    {
      get
      {
        if (_groupModel == null)
        {
          _groupModel = new FeederTagGroupModel();
        }
        return _groupModel;
      }
      set { _groupModel = value; }
    }

    /// <summary>
    /// Default graphic and type come from SetDefaultFamily on a fresh model for the document
    /// argument, which is not necessarily this object's document.
    /// </summary>
    public bool Add(string sName, Document doc)
    {
      FeederTagGroupModel f = new FeederTagGroupModel();
      f.SetDefaultFamily(doc);
      return Add(sName, f.FeederIdGraphic, f.FeederIdType);
    }

    public bool Add(string sName, string sFeederIdGraphic,string sFeederIdType)
    {
      Model = new FeederTagGroupModel();
      if (TblFeederTagGroup != null && !string.IsNullOrEmpty(sName))
      {
        // GetNextIndexSx
        int ixFeederTagGroup = TblFeederTagGroup.GetNextIndexSx(fieldSx);

        // A non-positive index aborts before anything is written.
        if (ixFeederTagGroup > 0)
        {
          // save group
          TblFeederTagGroup.SetField(fieldSx, sName, ixFeederTagGroup);
          // The name is stored twice, once as the key in the key map and once as a column under
          // the index, so Rename has to update both.
          TblFeederTagGroup.SetField(fieldName, ixFeederTagGroup, sName);
          TblFeederTagGroup.SetField(fieldfeederIdGraphic, ixFeederTagGroup, sFeederIdGraphic);
          TblFeederTagGroup.SetField(fieldfeederIdType, ixFeederTagGroup, sFeederIdType);

          // try to save transaction
          TblFeederTagGroup.TrySaveTransaction(Doc, "Adding feeder tag group '" + sName + "'");

          // set remaining model
          Model.Name = sName;
          // The group key is the stored key string, as Load sets it.
          Model.SxFeederTagGroup = sName;
          Model.IxFeederTagGroup = ixFeederTagGroup;

          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The model's own index and key are not used; a new index is allocated for the group.
    /// </summary>
    public bool Add(FeederTagGroupModel groupToAdd)
    {
      return Add(groupToAdd.Name, groupToAdd.FeederIdGraphic, groupToAdd.FeederIdType);
    }

    /// <summary>
    /// Renaming keeps the index, so the graphic, the type and any tag records whose
    /// ixFeederTagGroup points at this index stay attached.
    /// </summary>
    public bool Rename(string sNameOld, string sNameNew)
    {
      Model = new FeederTagGroupModel();
      // rename

      if (TblFeederTagGroup != null && !string.IsNullOrEmpty(sNameOld) && !string.IsNullOrEmpty(sNameNew))
      {
        if (TblFeederTagGroup.KeyStrExists(fieldSx, sNameOld, out int ix))
        {
          // SetSxField moves the key entry from the old name to the new one at the same index.
          TblFeederTagGroup.SetSxField(fieldSx, sNameOld, sNameNew, ix);
          TblFeederTagGroup.SetField(fieldName, ix, sNameNew);

          // write model
          TblFeederTagGroup.TrySaveTransaction(Doc, "Renaming tag group '" + sNameOld + "'");
          // Model gets only the new name and index; SxFeederTagGroup, graphic and type stay empty.
          Model.Name = sNameNew;
          Model.IxFeederTagGroup = ix;

          return true;
        }
      }
      return false;
    }


    public bool Remove(string sName)
    {
      Model = new FeederTagGroupModel();
      // remove
      if (TblFeederTagGroup != null && !string.IsNullOrEmpty(sName))
      {
        if (TblFeederTagGroup.KeyStrExists(fieldSx, sName, out int ixFeederTagGroup))
        {
          // Like the index overload, this removes the key by its key string.
          TblFeederTagGroup.RemoveFieldSx(fieldSx, sName);
          // The columns are removed under the index found from the key, so all four stored pieces
          // of the record go.
          TblFeederTagGroup.RemoveFieldString(fieldName, ixFeederTagGroup);
          TblFeederTagGroup.RemoveFieldString(fieldfeederIdGraphic, ixFeederTagGroup);
          TblFeederTagGroup.RemoveFieldString(fieldfeederIdType, ixFeederTagGroup);

          // write model
          TblFeederTagGroup.TrySaveTransaction(Doc, "Removing feeder tag group '" + sName + "'");

          // Model stays empty after a removal.
          return true;
        }
      }

      return false;
    }


    public bool Remove(int ixFeederTagGroup)
    {
      Model = new FeederTagGroupModel();
      // does exist
      if (TblFeederTagGroup != null && ixFeederTagGroup > 0)
      {
        // The index overload first looks up the key string stored for the index, then removes the
        // same four pieces as the name overload.
        if (TblFeederTagGroup.ValueIntExists(fieldSx, ixFeederTagGroup, out string sName))
        {
          TblFeederTagGroup.RemoveFieldSx(fieldSx, sName);
          TblFeederTagGroup.RemoveFieldString(fieldName, ixFeederTagGroup);
          TblFeederTagGroup.RemoveFieldString(fieldfeederIdGraphic, ixFeederTagGroup);
          TblFeederTagGroup.RemoveFieldString(fieldfeederIdType, ixFeederTagGroup);

          TblFeederTagGroup.TrySaveTransaction(Doc, "Removing feeder tag group '" + sName + "'");
          return true;
        }
      }

      return false;
    }

    //Loads the values for specific feeder tag group information
    public bool Load(string sxFeederTagGroup)
    {
      // Load by key text; the index comes from the key map.
      Model = new FeederTagGroupModel();
      if (TblFeederTagGroup != null && !string.IsNullOrEmpty(sxFeederTagGroup))
      {
        if (TblFeederTagGroup.KeyStrExists(fieldSx, sxFeederTagGroup, out int ixFeederTagGroup))
        {
          // determine the model parameters
          Model.IxFeederTagGroup = ixFeederTagGroup;
          Model.SxFeederTagGroup = sxFeederTagGroup;
          Model.Name = TblFeederTagGroup.GetFieldString(fieldName, ixFeederTagGroup);
          Model.FeederIdGraphic = TblFeederTagGroup.GetFieldString(fieldfeederIdGraphic, ixFeederTagGroup);
          Model.FeederIdType = TblFeederTagGroup.GetFieldString(fieldfeederIdType, ixFeederTagGroup);

          return true;
        }
      }

      return false;
    }


    public bool Load(int ixFeederTagGroup)
    {
      // Load by index; the key text comes back from KeyIntExists.
      Model = new FeederTagGroupModel();

      if (TblFeederTagGroup != null && ixFeederTagGroup > 0)
      {
        if (TblFeederTagGroup.KeyIntExists(fieldSx, ixFeederTagGroup, out string sxFeederTagGroup))
        {
          // determine the model parameters
          Model.IxFeederTagGroup = ixFeederTagGroup;
          Model.SxFeederTagGroup = sxFeederTagGroup;
          Model.Name = TblFeederTagGroup.GetFieldString(fieldName, ixFeederTagGroup);
          Model.FeederIdGraphic = TblFeederTagGroup.GetFieldString(fieldfeederIdGraphic, ixFeederTagGroup);
          Model.FeederIdType = TblFeederTagGroup.GetFieldString(fieldfeederIdType, ixFeederTagGroup);

          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// First the TagGroup record in the feeder tag group database.  Loads the model variables with the
    /// TagGroup information.  Returns true if the first method succeeds.  <br></br>
    /// Returns false if the first method fails to find the first record or loads any values.
    /// </summary>
    /// <returns>Returns true when successfully called, returns false if method fails.</returns>
    public bool First()
    {
      Model = new FeederTagGroupModel();
      if (TblFeederTagGroup != null)
      {
        // Takes the first entry of the key map, which supplies both the key text and the index; an
        // empty table returns false.
        if (TblFeederTagGroup.First(fieldSx, out string sxFeederTagGroup, out int ix))
        {
          // determine the model parameters
          Model.IxFeederTagGroup = ix;
          Model.SxFeederTagGroup = sxFeederTagGroup;
          // These are the FeederTagGroupField names directly, the same strings as the class
          // aliases.
          Model.Name = TblFeederTagGroup.GetFieldString(FeederTagGroupField.fieldName, ix);
          Model.FeederIdGraphic = TblFeederTagGroup.GetFieldString(FeederTagGroupField.fieldFeederIdGraphic, ix);
          Model.FeederIdType = TblFeederTagGroup.GetFieldString(FeederTagGroupField.fieldFeederIdType, ix);
          return true;
        }
      }

      return false;
    }

    public int Count()
    {
      if (TblFeederTagGroup != null)
      {
        // Counts entries in the key map, which is one per group record.
        return TblFeederTagGroup.GetCount(fieldSx);
      }
      return 0;
    }
  } // end of FeederTagGroup Doc Class
}
