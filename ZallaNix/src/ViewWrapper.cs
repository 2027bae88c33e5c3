using Autodesk.Revit.DB;

namespace ZallaNix
{
    /// <summary>A view in a pick list, shown and stored by its name.</summary>
    public class ViewWrapper
    {
        public View v;

        public ViewWrapper(View view)
        {
            v = view;
        }

        public override string ToString() => v.Name;
    }
}
