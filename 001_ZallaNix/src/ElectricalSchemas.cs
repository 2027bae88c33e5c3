using System.Collections.Generic;
using ZallaNix;
namespace ZallaNix
{
  /// <summary>
  /// Field names for feeder tag records; each string is a key in the document's data schema, so
  /// renaming one orphans data already stored under the old name.
  /// </summary>
  public static class FeederTagField
  {
    public static string fieldSx = "sxFeederTag";
    /// <summary>
    /// Shares the group index field name, so a tag's group column matches the key column of the
    /// group table.
    /// </summary>
    public static string fieldIxGroup = FeederTagGroupField.fieldIx;
    public static string fieldFeederDescription = "sFeederDescription";
    public static string fieldFeederId = "sFeederId";
    public static string fieldAmpacity = "iAmpacity";
    public static string fieldServiceGround = "bServiceGround";
    public static string fieldSequentialSorted = "bSequentialSorted";

    /// <summary>
    /// Lists every tag field in one place for code that walks the whole schema.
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
  /// Field names for feeder tag group records, stored under the same rules as the tag fields.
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
}
