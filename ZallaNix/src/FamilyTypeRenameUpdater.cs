using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZallaNix
{
  /// <summary>
  /// Revit IUpdater that detects when a FamilySymbol (Family Type) is renamed.
  /// </summary>
  public class FamilyTypeRenameUpdater : IUpdater
  {
    // A GUID unique to this updater: used to identify it with Revit's UpdaterRegistry.
    // Generate a new GUID whenever creating a new updater class.
    private static readonly Guid _updaterGuid
      = new Guid("4b7c4b33-f7ce-4cce-bde2-2ce4e01286f3");

    // A static AddInId is required by IUpdater to uniquely identify this updater.
    private static AddInId _addInId;

    // A per-document cache of FamilyType names.
    // Keyed by document hash code, value is a set of current type names.
    private static Dictionary<int, HashSet<string>> _typeNameCache
      = new Dictionary<int, HashSet<string>>();

    /// <summary>
    /// Constructor for the updater: called only from the static Initialize() method below.
    /// </summary>
    private FamilyTypeRenameUpdater(AddInId addInId)
    {
      _updaterId = new UpdaterId(addInId, _updaterGuid);
    }

    // The updater ID.
    private UpdaterId _updaterId;

    /// <summary>
    /// Creates the single updater instance.
    /// This method should only be called once in the Revit session.
    /// </summary>
    public static void Initialize(AddInId addInId)
    {
      _addInId = addInId;
      _instance = new FamilyTypeRenameUpdater(addInId);
    }

    private static FamilyTypeRenameUpdater _instance;

    /// <summary>
    /// Registers this updater for the given document.
    /// Call when opening/editing a family document.
    /// </summary>
    public static void Register(Document doc)
    {
      // Does nothing before Initialize has run and ignores project documents, because type names
      // are read through FamilyManager.
      if (_instance == null || doc == null || !doc.IsValidObject)
        return;

      if (!doc.IsFamilyDocument)
        return;

      UpdaterId updaterId = _instance.GetUpdaterId();

      // Keeps a second registration from adding a duplicate trigger.
      if (UpdaterRegistry.IsUpdaterRegistered(updaterId, doc))
        return;

      UpdaterRegistry.RegisterUpdater(_instance, doc);

      // Renaming a type changes the Family element, so any change to a Family triggers Execute.
      ElementClassFilter familyFilter = new ElementClassFilter(typeof(Family));
      UpdaterRegistry.AddTrigger(updaterId,
        doc,
        familyFilter,
        Element.GetChangeTypeAny());

      // Taken after registration so that the first change has names to compare against.
      CacheTypeNames(doc);
    }

    /// <summary>
    /// Unregisters this updater from the given document.
    /// Call when closing a family document.
    /// </summary>
    public static void Unregister(Document doc)
    {
      if (_instance == null || doc == null)
        return;

      if (!doc.IsValidObject)
        return;

      UpdaterId updaterId = _instance.GetUpdaterId();

      if (UpdaterRegistry.IsUpdaterRegistered(updaterId, doc))
      {
        UpdaterRegistry.UnregisterUpdater(updaterId, doc);
      }
      // Drops the cached names so that a later document with the same hash code starts empty.
      _typeNameCache.Remove(doc.GetHashCode());
    }

    /// <summary>
    /// Caches the current family type names for a document.
    /// </summary>
    private static void CacheTypeNames(Document doc)
    {
      // Documents are keyed by hash code, and each entry is replaced by the full set of current
      // names.
      int docHash = doc.GetHashCode();
      HashSet<string> names = new HashSet<string>();
      foreach (FamilyType ft in doc.FamilyManager.Types)
      {
        names.Add(ft.Name);
      }
      _typeNameCache[docHash] = names;
    }

    /// <summary>
    /// Executes the updater - this happens when the Family is modified.
    /// </summary>
    public void Execute(UpdaterData data)
    {
      // Compares the cached names with the current ones. A rename is reported when one name has
      // vanished and another has appeared in the same change.
      Document doc = data.GetDocument();
      int docHash = doc.GetHashCode();

      foreach (ElementId modifiedId in data.GetModifiedElementIds())
      {
        Element modified = doc.GetElement(modifiedId);

        if (modified is Family family)
        {
          // Get the previously cached names
          _typeNameCache.TryGetValue(docHash, out HashSet<string> oldNames);

          // Get the type names from the family document, now that they have been renamed
          HashSet<string> newNames = new HashSet<string>();
          foreach (FamilyType ft in doc.FamilyManager.Types)
          {
            newNames.Add(ft.Name);
          }

          // Find which name disappeared (old name) and which appeared (new name)
          string oldName = null;
          string newName = null;

          // With no cached names nothing is reported, and the cache is only filled from the
          // current state.
          if (oldNames != null)
          {
            foreach (string oldN in oldNames)
            {
              if (!newNames.Contains(oldN))
              {
                oldName = oldN;
                break;
              }
            }

            foreach (string newN in newNames)
            {
              if (!oldNames.Contains(newN))
              {
                newName = newN;
                break;
              }
            }
          }

          if (oldName != null && newName != null)
          {
            // We found a pair where the type was renamed
            OnFamilyTypeRenamed(doc, oldName, newName);
          }
          // Update cache to current state
          _typeNameCache[docHash] = newNames;

          // The names come from the whole document, so one Family is enough.
          break;
        }
      }
    }

    /// <summary>
    /// Called when a family type is renamed.
    /// Moves the ID number stored for the old type name to the new type name.
    /// </summary>
    private void OnFamilyTypeRenamed(Document doc, string oldName, string newName)
    {
      // Returns without changes when the family has no stored info.
      DMElementInfo info = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
      if (info == null) return;

      // Get the ID number of the old name
      int idNumber = info.GetInt(DMFamily.TypeName(oldName), -1);
      // -1 means no ID number is stored under the old name, so there is nothing to move.
      if (idNumber == -1) return;

      // Remove old type name
      info.RemoveInt(DMFamily.TypeName(oldName));

      // Assign ID number to new type name
      info.SetInt(DMFamily.TypeName(newName), idNumber);
      // Execute runs inside the transaction that caused the change, so the info is saved within
      // it.
      info.SaveDuringTransaction();
    }

    /// <summary>
    /// Obligatory method to be supplied for any IUpdater in addition to Execute()
    /// </summary>
    public UpdaterId GetUpdaterId()
    {
      return _updaterId;
    }

    /// <summary>
    /// Obligatory method to be supplied for any IUpdater in addition to Execute()
    /// </summary>
    public ChangePriority GetChangePriority()
    {
      return ChangePriority.Annotations;
    }

    /// <summary>
    /// Obligatory method to be supplied for any IUpdater in addition to Execute()
    /// </summary>
    public string GetUpdaterName()
    {
      return "Family Type Naming";
    }

    /// <summary>
    /// Obligatory method to be supplied for any IUpdater in addition to Execute()
    /// </summary>
    public string GetAdditionalInformation()
    {
      return "Detects when a FamilySymbol (Family Type) is renamed "
           + "and triggers product-specific logic.";
    }
  }
}
