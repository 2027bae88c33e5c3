/*
 * Holds the top-level group index, name and group path that GetManufacturerFromGroup builds.
 */
namespace ZallaNix.UIForm
{
  public class ManufacturerModel
  {
    public int IxBreakerBase { get; set; }
    public string Name { get; set; }
    public string GroupDescription { get; set; }
  }
}
