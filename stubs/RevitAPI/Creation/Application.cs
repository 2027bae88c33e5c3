// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>Makes the value objects the parameter bindings use.</summary>
    public class Application
    {
        internal Application()
        {
        }

        public CategorySet NewCategorySet() => new CategorySet();

        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);

        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }
}
