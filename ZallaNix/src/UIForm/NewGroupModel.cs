/*
 * Empty model class with no state, only a parameterless constructor.
 */
namespace ZallaNix.UIForm
{
    public class NewGroupModel
    {
        public NewGroupModel()
        {
        }
    }
}
