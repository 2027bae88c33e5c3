/*
 * Empty class whose only constructor does nothing.
 */
namespace ZallaNix.UIForm
{
    public class NewGroupModel
    {
        public NewGroupModel()
        { }
    }
}
