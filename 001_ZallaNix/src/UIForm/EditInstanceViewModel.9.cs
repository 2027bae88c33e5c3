namespace ZallaNix.UIForm
{
    public partial class EditInstanceViewModel
    {
    }
}
