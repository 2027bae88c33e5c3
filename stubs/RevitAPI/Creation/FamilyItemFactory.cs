// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>Creates elements in a family document.</summary>
    public class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document document) : base(document)
        {
        }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end) =>
            new Extrusion(Owner, isSolid, profile, sketchPlane, end);
    }
}
