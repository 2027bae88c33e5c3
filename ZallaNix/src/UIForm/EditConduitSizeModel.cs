/*
 * Reads conduit-size groups and sizes from the document's extensible storage. The constructor
 * builds a list of group names sorted with DMUtil.NaturalComparer. GetConduitSizes turns the size
 * table's index-keyed maps into ConduitSize objects for one group, sorted by area.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;

namespace ZallaNix.UIForm
{
  public class EditConduitSizeModel
  {
    public EditConduitSizeModel(Document _doc)
    {
      doc = _doc;
      BuildGroups();
    }
    public Document doc { get; private set; }

    public List<string> GroupNames { get; private set; }

    /// <summary>
    /// Group names are the values of the group entity's sName map; if storage has no entity yet, a
    /// new empty one is read instead. The comparer is disposed once the sort finishes.
    /// </summary>
    public void BuildGroups()
    {
      Schema schemaGroup = ElectricalSchemas.GetConduitSizeGroupSchema();
      Entity entityGroup = ElementInfo.GetDocumentDataStorage(doc)
        .GetEntity(schemaGroup);
      if (!entityGroup.IsValid()) entityGroup = new Entity(schemaGroup);
      IDictionary<int, string> mapName = entityGroup.Get<IDictionary<int, string>>
        (schemaGroup.GetField("sName"));
      List<string> groupNames = new List<string>();
      foreach (KeyValuePair<int, string> kv in mapName)
      {
        groupNames.Add(kv.Value);
      }
      using (var nc = new DMUtil.NaturalComparer())
        groupNames.Sort(nc);

      GroupNames = groupNames;
    }

    /// <summary>
    /// A null or empty group gives an empty list. An index in the group is skipped unless its name,
    /// area and standard flag are all stored. A missing trade size reads as 0 and is then
    /// estimated; e.g. an index with name and area but no dRevitTradeSize entry gets
    /// EstimateTradeSize's result.
    /// </summary>
    public List<ConduitSize> GetConduitSizes(string sxConduitSizeGroup)
    {
      List<ConduitSize> retval = new List<ConduitSize>();
      if (string.IsNullOrEmpty(sxConduitSizeGroup))
        return retval;
      DMTable tbl = new DMTable(ElectricalSchemas.GetConduitSizeSchema(), ElementInfo.GetDocumentDataStorage(doc));
      IDictionary<int, string> mapName = tbl.GetMapString("sName");
      IDictionary<int, string> mapGroup = tbl.GetMapString("sxConduitSizeGroup");
      IDictionary<int, double> mapArea = tbl.GetMapArea("dArea");
      IDictionary<int, bool> mapIsStandard = tbl.GetMapBool("bStandard");
      IDictionary<int, double> mapRevitTradeSize = tbl.GetMapDouble("dRevitTradeSize");

      foreach (KeyValuePair<int, string> kv in mapGroup)
      {
        if (kv.Value != sxConduitSizeGroup) continue;
        int ixConduitSize = kv.Key;
        bool exists = KeyExists(ixConduitSize, mapName)
          && KeyExists(ixConduitSize, mapArea)
          && KeyExists(ixConduitSize, mapIsStandard);
        if (!exists) continue;
        var cs = new ConduitSize
        {
          IxConduitSize = ixConduitSize,
          SxConduitSizeGroup = sxConduitSizeGroup,
          Name = mapName.GetValueOrDefault(ixConduitSize, null),
          Area = mapArea.GetValueOrDefault(ixConduitSize, 0),
          IsStandard = mapIsStandard.GetValueOrDefault(ixConduitSize, false),
          RevitTradeSize = mapRevitTradeSize.GetValueOrDefault(ixConduitSize, 0),
        };
        if (cs.RevitTradeSize == 0) // not in table
        {
          cs.RevitTradeSize = ConduitSize.EstimateTradeSize(cs.Name, cs.Area);
        }
        retval.Add(cs);
      }

      retval.Sort(ConduitSize.CompareArea);
      return retval;
    }

    /// <summary>
    /// A null map counts as not containing the key.
    /// </summary>
    private static bool KeyExists<T>(int key, IDictionary<int, T> dictionary)
    {
      return (dictionary != null)
        && (dictionary.ContainsKey(key));
    }
  }
}
