// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class FillPattern
    {
        public FillPattern(string name, FillPatternTarget target, bool isSolidFill)
        {
            Name = name;
            Target = target;
            IsSolidFill = isSolidFill;
        }

        public string Name { get; set; }
        public FillPatternTarget Target { get; set; }
        public bool IsSolidFill { get; }
    }
}
