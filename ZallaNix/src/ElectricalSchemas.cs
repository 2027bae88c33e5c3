/*
 * Registers, caches and reads the extensible-storage schemas that hold the electrical tables on
 * the project's data storage and on families, and defines the field names shared by the feeder tag
 * tables. Every schema getter goes through Get, which returns a cached schema, else one already
 * registered under its GUID, else builds one. The other helpers work on top of those schemas. They
 * mark a project or family with a version entity, and move data lists stored under an older schema
 * GUID onto the current schema inside one transaction. They also seed the customization tables
 * once per document and show stored data lists in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix;
using ZallaNix.Utilities.Extensions;
namespace ZallaNix
{
  /// <summary>
  /// These strings are the storage field names of the feeder tag schema, so changing one changes
  /// the stored format. fieldIxGroup reuses the group table's index field name so that a tag record
  /// refers to its group by index.
  /// </summary>
  public static class FeederTagField
  {
    public static string fieldSx = "sxFeederTag";
    public static string fieldIxGroup = FeederTagGroupField.fieldIx;
    public static string fieldFeederDescription = "sFeederDescription";
    public static string fieldFeederId = "sFeederId";
    public static string fieldAmpacity = "iAmpacity";
    public static string fieldServiceGround = "bServiceGround";
    public static string fieldSequentialSorted = "bSequentialSorted";

    /// <summary>
    /// Holds the same seven names, in the same order, that GetFeederTagSchema declares.
    /// </summary>
    public static List<string> all =  new List<string> {
      fieldSx,
      fieldIxGroup,
      fieldFeederDescription,
      fieldFeederId,
      fieldAmpacity,
      fieldServiceGround,
      fieldSequentialSorted
    };
  }

  /// <summary>
  /// Holds the field names of the feeder tag group table. fieldIx is not a field of the group
  /// schema itself; the tag table reads it through FeederTagField.fieldIxGroup.
  /// </summary>
  public static class FeederTagGroupField
  {
    public static string fieldSx = "sxFeederTagGroup";
    public static string fieldIx = "ixFeederTagGroup";
    public static string fieldName = "sName";
    public static string fieldFeederIdGraphic = "sFeederIdGraphic";
    public static string fieldFeederIdType = "sFeederIdType";

    public static List<string>  all = new List<string> {
      fieldSx,
      fieldIx,
      fieldName,
      fieldFeederIdGraphic,
      fieldFeederIdType
    };
  }

  /// <summary>
  /// The extensible-storage schemas of the electrical data: each is looked up first (a GUID can be
  /// registered once per session) and built only if missing, then cached. Field names and value
  /// types are part of the stored format.
  /// </summary>
  public static class ElectricalSchemas
  {
    /// <summary>
    /// Get stamps this application GUID on every schema it builds.
    /// </summary>
    public static Guid ApplicationID = new Guid("6D3C9B0E-4F2A-4C8E-9A51-2E7B3F0C1D84");
    /// <summary>Data lists registered under an earlier application ID; converted on open.</summary>
    public static Guid schemaDataListsGuid1 = new Guid("0E5A7C21-93B4-4D0F-8C6E-5F1A2B3C4D90");
    /// <summary>
    /// SetVersion writes this value into the version entity and rewrites any stored version that is
    /// lower.
    /// </summary>
    public const int iSchemaVersion = 1;
    public const string TransformerOcpComparisonName = "ELECTROBIM TRANSFORMER OCP COMPARISON";
    /// <summary>
    /// CheckDocumentSchemas keeps a per-document flag here. The dictionary is static, so a flag
    /// lasts for the session, and nothing in this class removes entries.
    /// </summary>
    public static Dictionary<Document, bool> hashSchemasChecked = new Dictionary<Document, bool>();
    /// <summary>
    /// The cache is keyed by schema GUID and shared by every open document, because schemas belong
    /// to the session, not to one document.
    /// </summary>
    static readonly Dictionary<Guid, Schema> cache = new Dictionary<Guid, Schema>();

    /// <summary>
    /// These are short type names for the field tuples below; Get also compares value types against
    /// D to choose a spec.
    /// </summary>
    static readonly Type S = typeof(string), I = typeof(int), D = typeof(double), B = typeof(bool);

    /// <summary>Looks up or builds a schema; each field is (name, key type or null for a simple
    /// field, value type). Doubles are unitless except dArea, stored as an area.</summary>
    static Schema Get(string sGuid, string sName, params (string name, Type key, Type value)[] fields)
    {
      Guid guid = new Guid(sGuid);
      // The session cache is checked first, so Lookup and building run at most once per GUID while
      // the cache holds it.
      if (cache.TryGetValue(guid, out Schema schema)) return schema;
      // A schema already registered in this session is reused as is, and its fields are taken from
      // the registered definition rather than from the fields argument.
      schema = Schema.Lookup(guid);
      if (schema == null)
      {
        SchemaBuilder sb = new SchemaBuilder(guid);
        sb.SetReadAccessLevel(AccessLevel.Public);
        sb.SetWriteAccessLevel(AccessLevel.Public);
        sb.SetVendorId("DorleRa");
        sb.SetSchemaName(sName);
        sb.SetApplicationGUID(ApplicationID);
        foreach (var f in fields)
        {
          // A null key type gives a simple field; otherwise a map field from the key type to the
          // value type. For example, ("ids", S, typeof(ElementId)) becomes a string-to-ElementId
          // map.
          FieldBuilder fb = f.key == null ? sb.AddSimpleField(f.name, f.value) : sb.AddMapField(f.name, f.key, f.value);
          // Only double fields need a spec. dArea is stored as an area, and every other double,
          // such as dX or dAreaConductor, is stored as a custom unitless value.
          if (f.value == D) fb.SetSpec(f.name == "dArea" ? SpecTypeId.Area : SpecTypeId.Custom);
        }
        schema = sb.Finish();
      }
      // The cache is filled whether the schema was found or built.
      cache[guid] = schema;
      return schema;
    }

    /// <summary>
    /// The data lists hold four maps, each keyed by a value name, one per value type.
    /// </summary>
    public static Schema GetDataListsSchema() => Get("A41E6C5D-2B7F-4E93-8D10-3C6B9F2E7A15", "DMERT_DataLists",
      ("strings", S, S), ("ints", S, I), ("doubles", S, D), ("bools", S, B));
    public static Schema GetDataIdListsSchema() => Get("C7D2E813-5A6B-4F90-B1C4-8E3D7A2F6B09", "DMERT_DataIdLists", ("ids", S, typeof(ElementId)));
    /// <summary>
    /// The version schema has a single simple int field, iVersion.
    /// </summary>
    public static Schema GetVersionSchema() => Get("2F8B4A6D-7C1E-4B35-9E02-D5A1C8F3B6E7", "DMERT_Version", ("iVersion", null, I));
    /// <summary>
    /// Each table schema pairs a string-keyed map named sx… that leads from a record's key text to
    /// its integer index with int-keyed maps that hold that record's columns. A record at index 3
    /// therefore has its key mapped to 3 and its columns stored under key 3.
    /// </summary>
    public static Schema GetWireSizeGroupSchema() => Get("8B1F3D5A-6E2C-4A79-B0D8-1F4E7C9A2D36", "DMERT_WireSizeGroup",
      ("sName", I, S), ("sxWireSizeGroup", S, I));
    public static Schema GetWireSizeSchema() => Get("5E9A2C7B-1D4F-4B86-A3E0-7C2B5D8F1A94", "DMERT_WireSize3",
      ("sName", I, S), ("sxWireSize", S, I), ("sxWireSizeGroup", I, S), ("dArea", I, D), ("dAreaConductor", I, D));
    public static Schema GetConduitSizeGroupSchema() => Get("D3A6F9C2-8B5E-4D17-9F40-2A7E1C6B3D58", "DMERT_ConduitSizeGroup",
      ("sName", I, S), ("sxConduitSizeGroup", S, I));
    public static Schema GetConduitSizeSchema() => Get("71C4E8A3-9F2D-4E6B-8A15-B3D6F0C9E247", "DMERT_ConduitSize",
      ("sName", I, S), ("sxConduitSize", S, I), ("sxConduitSizeGroup", I, S), ("dArea", I, D), ("dRevitTradeSize", I, D), ("bStandard", I, B));
    /// <summary>
    /// Wire ampacity rows point to wire sizes and to conduit size groups by their key strings,
    /// which are stored as index-keyed string columns.
    /// </summary>
    public static Schema GetWireAmpacitySchema() => Get("E6B9D2F4-3A8C-4F51-9D27-6C0A4E8B1F73", "DMERT_WireAmpacity3",
      ("sxWireAmpacity", S, I), ("iAmpacity", I, I), ("iWireAmpacity", I, I), ("iTempRating", I, I), ("iSortOrder", I, I),
      ("sxWireSize", I, S), ("sxWireSizeSvcGround", I, S), ("sxWireSizeEquGround", I, S), ("iParallelRuns", I, I),
      ("sxConduitSizeGroup", I, S), ("sDescription", I, S), ("dX", I, D), ("dR", I, D));
    /// <summary>
    /// ixSizingOptionActive is a simple int outside the maps, so a document has one active option.
    /// </summary>
    public static Schema GetSizingOptionSchema() => Get("3A7D1B9E-6C4F-4A28-B5E3-9F2C8D0A6E41", "DMERT_SizingOption",
      ("sName", I, S), ("sxSizingOption", S, I), ("ixSizingOptionActive", null, I));
    public static Schema GetSizingOptionStandardSchema() => Get("9C2E5F8A-4B1D-4E73-A6F9-0D8B3C7E2A56", "DMERT_SizingOptionStandard",
      ("ixWireSizingOption", I, I), ("sxWireAmpacity", I, S), ("bStandardBranchCircuit", I, B), ("bStandardFeeder", I, B), ("bStandardEquipment", I, B));
    public static Schema GetXfmrSizeGroupSchema() => Get("B5F8A1D3-2E7C-4B94-8D6A-C1E9F4B27A30", "DMERT_XfmrSizeGroup",
      ("sVoltage", I, S), ("sxXfmrSizeGroup", S, I));
    public static Schema GetXfmrSizeSchema() => Get("F1D4B7E9-8A3C-4D62-9B05-E7A2C6D9F318", "DMERT_XfmrSize",
      ("sxXfmrSize", S, I), ("sxXfmrSizeGroup", I, S), ("dkVA", I, D), ("iOcpOne", I, I), ("iOcpThree", I, I));
    /// <summary>
    /// The feeder tag schema's field names come from FeederTagField. The ixFeederTagGroup column
    /// stores the index of the group that a tag belongs to.
    /// </summary>
    public static Schema GetFeederTagSchema() => Get("4D8A2F6C-1B9E-4C37-A5D0-8E3F7B1C9A62", "DMERT_FeederTag",
      (FeederTagField.fieldSx, S, I), (FeederTagField.fieldIxGroup, I, I), (FeederTagField.fieldFeederDescription, I, S),
      (FeederTagField.fieldFeederId, I, S), (FeederTagField.fieldAmpacity, I, I), (FeederTagField.fieldServiceGround, I, B),
      (FeederTagField.fieldSequentialSorted, I, B));
    public static Schema GetFeederTagGroupSchema() => Get("A9E3C6F1-7D2B-4E85-B4A8-3C1F9D6E0B27", "DMERT_FeederTagGroup",
      (FeederTagGroupField.fieldSx, S, I), (FeederTagGroupField.fieldName, I, S),
      (FeederTagGroupField.fieldFeederIdGraphic, I, S), (FeederTagGroupField.fieldFeederIdType, I, S));

    /// <summary>The element's entity of the schema, or a fresh detached one the caller must set.</summary>
    static Entity GetEntity(Schema schema, Element e)
    {
      // A null or deleted element falls through to a new detached entity instead of being read.
      if (e != null && e.IsValidObject)
      {
        Entity entity = e.GetEntity(schema);
        if (entity.IsValid()) return entity;
      }
      // The fresh entity is not attached to anything; the caller must call SetEntity for it to be
      // stored.
      return new Entity(schema);
    }
    public static Entity GetDataLists(Element e) => GetEntity(GetDataListsSchema(), e);
    public static Entity GetDataIdLists(Element e) => GetEntity(GetDataIdListsSchema(), e);

    /// <summary>A project is marked by a version entity on its project data storage.</summary>
    public static bool CheckIfIsDMERTProject(Document doc)
    {
      Schema schema = GetVersionSchema();
      // Any data storage element that carries a valid version entity is enough to mark the
      // project.
      return new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Any(ds => ds.GetEntity(schema).IsValid());
    }
    /// <summary>A family is marked by a version entity on its owner family.</summary>
    public static bool CheckIfIsDMERTFamily(Document doc) =>
      doc.IsFamilyDocument && doc.OwnerFamily != null && doc.OwnerFamily.GetEntity(GetVersionSchema()).IsValid();

    /// <summary>
    /// The project marker lives on the document data storage element returned by ElementInfo.
    /// </summary>
    public static bool SetIsDMERTProject(Document doc, bool bIs) => SetVersion(doc, () => ElementInfo.GetDocumentDataStorage(doc), bIs);
    public static bool SetIsDMERTFamily(Document doc, bool bIs) => SetVersion(doc, () => doc.OwnerFamily, bIs);

    static bool SetVersion(Document doc, Func<Element> getElement, bool bIs)
    {
      using (Transaction trans = new Transaction(doc, "Marked ElectroBIM document"))
      {
        // started records whether this call opened the transaction; the rollback and commit below
        // act only in that case.
        bool started = trans.StartIfModifiable(doc);
        Element e = getElement();
        // When there is no element to mark, the method undoes its own transaction and reports
        // false.
        if (e == null) { if (started) trans.RollBack(); return false; }
        Schema schema = GetVersionSchema();
        // Clearing the mark deletes the whole version entity.
        if (!bIs) e.DeleteEntity(schema);
        else if (!e.GetEntity(schema).IsValid() || e.GetEntity(schema).Get<int>("iVersion") < iSchemaVersion)
        {
          // Writes only when the entity is missing or older; for example, a stored iVersion of 0
          // is below 1 and is replaced, while a stored 1 is left alone.
          Entity entity = new Entity(schema);
          entity.Set("iVersion", iSchemaVersion);
          e.SetEntity(entity);
        }
        trans.CommitIfStarted(doc, started);
      }
      return true;
    }

    /// <summary>Moves the data of an entity of the wrong schema onto the right one, then drops it.</summary>
    public static bool ConvertSchemaWithBadAppID(Schema schemaWrong, Schema schemaRight, Element e)
    {
      try
      {
        // Builds the target info on a new entity of the right schema, then copies the data across
        // from the old entity on the same element.
        DMElementInfo infoRight = new DMElementInfo(schemaRight, e, new Entity(schemaRight));
        infoRight.TransferData(new DMElementInfo(schemaWrong, e, e.GetEntity(schemaWrong)));
        e.SetEntity(infoRight.table);
        // The old entity is removed only after the new one is set, so a failure before this point
        // leaves the old data in place.
        e.DeleteEntity(schemaWrong);
        return true;
      }
      catch (Exception)
      {
        // Any exception becomes false; ConvertElements then rolls back its transaction, which
        // undoes conversions already made.
        return false;
      }
    }

    /// <summary>Converts every element of the document that still holds old data lists; false if one fails.</summary>
    static bool ConvertElements(Document doc, IEnumerable<Element> elements, bool bShowMessage)
    {
      // If the old GUID is not registered in this session, no element can hold that data, so there
      // is nothing to convert.
      Schema schemaWrong = Schema.Lookup(schemaDataListsGuid1);
      if (schemaWrong == null) return true;
      // Only elements that really carry an entity of the old schema are converted. An empty list
      // returns true before any transaction opens.
      List<Element> list = elements.Where(e => e.GetEntity(schemaWrong).IsValid()).ToList();
      if (list.Count == 0) return true;
      using (Transaction trans = new Transaction(doc, "Converted ElectroBIM data"))
      {
        bool started = trans.StartIfModifiable(doc);
        foreach (Element e in list)
        {
          if (!ConvertSchemaWithBadAppID(schemaWrong, GetDataListsSchema(), e))
          {
            // The first failure stops the loop, and the rollback undoes every element converted
            // before it.
            if (started) trans.RollBack();
            if (bShowMessage) DMUtil.MessageBox("Error converting " + e.Name + ".\n\nManually open it and convert it.");
            return false;
          }
        }
        trans.CommitIfStarted(doc, started);
      }
      return true;
    }

    static IEnumerable<Element> OldData(Document doc) =>
      new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(schemaDataListsGuid1)).ToElements();

    /// <summary>
    /// Short-circuits to true when the old schema is unknown; otherwise it collects old-data
    /// elements with an extensible-storage filter.
    /// </summary>
    public static bool ConvertProjectSchemasWithBadAppID(Document doc) =>
      Schema.Lookup(schemaDataListsGuid1) == null || ConvertElements(doc, OldData(doc), true);
    /// <summary>
    /// A document without an owner family, such as a project, counts as converted.
    /// </summary>
    public static bool ConvertFamilySchemasWithBadAppID(Document doc, bool bShowMessage) =>
      doc.OwnerFamily == null || ConvertElements(doc, new Element[] { doc.OwnerFamily }, bShowMessage);
    /// <summary>
    /// The success flag is not passed to the caller; failures are reported only through the message
    /// box.
    /// </summary>
    public static void ConvertFamilies(Document doc) =>
      ConvertElements(doc, new FilteredElementCollector(doc).OfClass(typeof(Family)).ToElements(), true);

    /// <summary>Lists the loaded families that still hold data lists of the old schema.</summary>
    public static void CheckFamilies(Document doc)
    {
      Schema schemaWrong = Schema.Lookup(schemaDataListsGuid1);
      // Produces an empty list when the old schema is unknown, which leads to the "No family needs
      // converting." message.
      var names = schemaWrong == null ? new List<string>() : new FilteredElementCollector(doc).OfClass(typeof(Family))
        .Where(f => f.GetEntity(schemaWrong).IsValid()).Select(f => f.Name).ToList();
      DMUtil.MessageBox(names.Count == 0 ? "No family needs converting." : "Families to convert:\n\n" + string.Join("\n", names));
    }

    /// <summary>Seeds the project's customization tables once per session and document.</summary>
    public static bool CheckDocumentSchemas(UIDocument uidoc)
    {
      Document doc = uidoc.Document;
      // A document already seeded this session returns at once, so InitProject runs at most once
      // per document while the flag stands.
      if (hashSchemasChecked.ContainsKey(doc)) return true;
      using (Transaction trans = new Transaction(doc, "Initialized ElectroBIM tables"))
      {
        bool started = trans.StartIfModifiable(doc);
        WireSizeCustomization.InitProject(doc);
        trans.CommitIfStarted(doc, started);
      }
      // The flag is set after the commit, and the method returns true on every path.
      hashSchemasChecked[doc] = true;
      return true;
    }

    /// <summary>Gives the family its data lists; returns an error message, or "" on success.</summary>
    public static string CheckFamilySchemas(Document doc)
    {
      Family f = doc.OwnerFamily;
      if (f == null) return "This family document has no family.";
      // A family that already has data lists is left untouched.
      if (f.GetEntity(GetDataListsSchema()).IsValid()) return "";
      using (Transaction trans = new Transaction(doc, "Initialized ElectroBIM family data"))
      {
        bool started = trans.StartIfModifiable(doc);
        // The family has no data-list entity here, so GetDataLists returns a fresh empty one, and
        // setting it attaches an empty data-list entity to the family.
        f.SetEntity(GetDataLists(f));
        trans.CommitIfStarted(doc, started);
      }
      return "";
    }

    /// <summary>Shows the stored data lists of an element.</summary>
    static void ShowDataLists(string sTitle, DMElementInfo info)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        // The fourth argument leaves the memory stream open after the writer is disposed.
        // Disposing the writer flushes the text so that ToArray sees all of it.
        using (StreamWriter sw = new StreamWriter(ms, System.Text.Encoding.UTF8, 1024, true)) info.ExportData(sw);
        DMUtil.MessageBox(sTitle, System.Text.Encoding.UTF8.GetString(ms.ToArray()));
      }
    }
    public static void ViewDataLists(UIDocument uidoc) => ShowDataLists("Project data lists", ElementInfo.GetDocumentInfo(uidoc.Document));
    public static void ViewFamilyDataLists(UIDocument uidoc) => ShowDataLists("Family data lists", ElementInfo.GetFamilyInfo(uidoc.Document.OwnerFamily));
    /// <summary>Shows the data lists of the model device behind each selected one-line device.</summary>
    public static void ViewModelDataLists(UIDocument uidoc)
    {
      foreach (ElementId id in uidoc.Selection.GetElementIds())
      {
        FamilyInstance fi = uidoc.Document.GetElement(id) as FamilyInstance;
        // Selected elements that are not family instances, or that have no model device behind
        // them, are skipped without a message.
        FamilyInstance fiModel = fi == null ? null : OneLineDiagram.DeviceModelFromOneLine(fi);
        if (fiModel != null) ShowDataLists(fiModel.Name, ElementInfo.GetElementInfoReadOnly(fiModel));
      }
    }

    /// <summary>
    /// Maps AWG and aught sizes to their standard conductor areas in circular mils, for example
    /// "#12" to 6530 and "4/0" to 211600.
    /// </summary>
    static readonly Dictionary<string, double> awgCircularMils = new Dictionary<string, double> {
      { "#12", 6530 }, { "#10", 10380 }, { "#8", 16510 }, { "#6", 26240 }, { "#4", 41740 }, { "#3", 52620 },
      { "#2", 66360 }, { "#1", 83690 }, { "1/0", 105600 }, { "2/0", 133100 }, { "3/0", 167800 }, { "4/0", 211600 } };

    /// <summary>Conductor area in circular mils from a wire size name ("#12", "1/0 AL", "250kcmil");
    /// 0 for a name that gives none. Files of version 1 carried no conductor area.</summary>
    public static double UpdateSchema21_getWireAreaConductor(string sName, double dArea)
    {
      // Only the first word of the name is looked up, so "1/0 AL" becomes "1/0" and returns
      // 105600. A null name becomes an empty string and returns 0.
      string s = (sName ?? "").Trim().Split(' ')[0];
      if (awgCircularMils.TryGetValue(s, out double d)) return d;
      // A size with the kcmil suffix is parsed and scaled, so "250kcmil" gives 250 × 1000 =
      // 250000. A name such as "#14" that is in neither form returns 0.
      if (s.EndsWith("kcmil", StringComparison.OrdinalIgnoreCase) && double.TryParse(s.Substring(0, s.Length - 5), out d)) return d * 1000;
      return 0;
    }

    /// <summary>
    /// Returns the first schedule whose name matches exactly, or null when there is none.
    /// </summary>
    public static ViewSchedule FindTransformerOcpComparisonSchedule(Document doc) =>
      new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().FirstOrDefault(v => v.Name == TransformerOcpComparisonName);
  }
}
