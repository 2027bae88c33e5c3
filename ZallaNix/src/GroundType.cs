/*
 * Lists the two ground sizing types by label; GetTypes returns the shared array itself, not a
 * copy.
 */
namespace ZallaNix
{
  public static class GroundType
  {
    public static string Equipment = "NEC 250.122 Equipment";
    public static string Service = "NEC 250.102 Service";
    private static readonly string[] AllTypes = { Equipment, Service };

    public static string[] GetTypes()
    {
      return AllTypes;
    }
  }
}
