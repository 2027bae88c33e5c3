// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class Plane
    {
        private Plane(XYZ origin, XYZ normal, XYZ xVec, XYZ yVec)
        {
            Origin = origin;
            Normal = normal;
            XVec = xVec;
            YVec = yVec;
        }

        public XYZ Origin { get; }
        public XYZ Normal { get; }

        /// <summary>The in-plane axes; null for a plane made from a normal alone, which names none.</summary>
        internal XYZ XVec { get; }
        internal XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(origin, normal.Normalize(), null, null);

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane(origin, basisX.CrossProduct(basisY).Normalize(), basisX.Normalize(), basisY.Normalize());

        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            XYZ x = (point2 - point1).Normalize(), n = x.CrossProduct(point3 - point1).Normalize();
            return new Plane(point1, n, x, n.CrossProduct(x));
        }
    }
}
