/*
 * An empty model class with only a parameterless constructor and no state.
 */
namespace ZallaNix.UIForm {
  public class BaseDialogModel {
    public BaseDialogModel() {
    }
  }
}
