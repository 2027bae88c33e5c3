// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Moves, turns, mirrors and copies elements by changing where they are placed: a location
    /// point or curve, a text position, a tag head, the curves of a region or cloud. A point-placed
    /// element can only be turned about a vertical axis, not mirrored: its placement is a point and an angle.
    /// </summary>
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            MoveElements(document, new[] { elementToMove }, translation);

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation) =>
            Apply(document, elementsToMove, Transform.CreateTranslation(translation));

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            RotateElements(document, new[] { elementToRotate }, axis, angle);

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle) =>
            Apply(document, elementsToRotate, Rotation(axis.Origin, axis.Direction, angle));

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            CopyElements(document, new[] { elementToCopy }, translation);

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation) =>
            Copy(document, elementsToCopy, Transform.CreateTranslation(translation));

        public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
        {
            XYZ n = plane.Normal, o = plane.Origin;
            // p goes to p - 2 ((p - o) . n) n.
            var t = Transform.Identity;
            t.BasisX = XYZ.BasisX - n * (2 * n.X);
            t.BasisY = XYZ.BasisY - n * (2 * n.Y);
            t.BasisZ = XYZ.BasisZ - n * (2 * n.Z);
            t.Origin = n * (2 * o.DotProduct(n));
            if (mirrorCopies) return Copy(document, elementsToMirror, t);
            Apply(document, elementsToMirror, t);
            return new List<ElementId>();
        }

        /// <summary>Turning by angle about the axis through origin (Rodrigues' formula).</summary>
        private static Transform Rotation(XYZ origin, XYZ axis, double angle)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Turn(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = Transform.Identity;
            t.BasisX = Turn(XYZ.BasisX);
            t.BasisY = Turn(XYZ.BasisY);
            t.BasisZ = Turn(XYZ.BasisZ);
            t.Origin = origin - Turn(origin);
            return t;
        }

        private static IList<ElementId> Copy(Document document, ICollection<ElementId> ids, Transform t)
        {
            document.CheckModifiable("ElementTransformUtils (copying)");
            var copies = ids.Select(id => Element(document, id).CopyTo(document).Id).ToList();
            Apply(document, copies, t);
            return copies;
        }

        private static Element Element(Document document, ElementId id) =>
            document.GetElement(id) ?? throw new Exceptions.ArgumentException("The element " + id + " is not in the document.");

        private static void Apply(Document document, ICollection<ElementId> ids, Transform t)
        {
            document.CheckModifiable("ElementTransformUtils");
            foreach (var e in ids.Select(id => Element(document, id)).ToList()) Place(e, t);
        }

        private static void Place(Element e, Transform t)
        {
            switch (e)
            {
                case TextElement text: text.Coord = t.OfPoint(text.Coord); return;
                case IndependentTag tag: tag.Transform(t); return;
                case FilledRegion region: region.SetBoundaries(region.GetBoundaries().Select(l => l.Transformed(t)).ToList()); return;
                case RevisionCloud cloud: cloud.Transform(t); return;
                case Viewport viewport: viewport.SetBoxCenter(t.OfPoint(viewport.GetBoxCenter())); return;
            }
            switch (e.Location)
            {
                case LocationCurve lc:
                    e.Location = new LocationCurve { Curve = lc.Curve.CreateTransformed(t) };
                    return;
                case LocationPoint lp when !t.HasReflection && t.BasisZ.IsAlmostEqualTo(XYZ.BasisZ):
                    e.Location = new LocationPoint { Point = t.OfPoint(lp.Point), Rotation = lp.Rotation + Math.Atan2(t.BasisX.Y, t.BasisX.X) };
                    return;
            }
            // Mirroring a point-placed element ends in this NotSupportedException, unlike Revit,
            // which mirrors family instances. Any element placed neither by a location curve nor
            // by a location point also ends here.
            throw new NotSupportedException("ElementTransformUtils (an element of type " + e.GetType().Name + " placed this way)");
        }
    }
}
