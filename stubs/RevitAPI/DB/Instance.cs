// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>An element placed by a point: its transform is its location point turned by its rotation about Z.</summary>
    public abstract class Instance : Element
    {
        protected Instance(Document document) : base(document)
        {
        }

        public Transform GetTransform()
        {
            var lp = Location as LocationPoint;
            double a = lp?.Rotation ?? 0;
            var x = new XYZ(System.Math.Cos(a), System.Math.Sin(a), 0);
            var y = new XYZ(-System.Math.Sin(a), System.Math.Cos(a), 0);
            var t = Transform.CreateTranslation(lp?.Point ?? XYZ.Zero);
            t.BasisX = x;
            t.BasisY = y;
            return t;
        }

        public Transform GetTotalTransform() => GetTransform();
    }
}
