using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix
{
    /// <summary>
    /// Plan geometry (X and Y; Z is carried along) for the diagrams and graphs: angles, polar
    /// points, intersections, and boxes of drawn elements.
    /// </summary>
    public static partial class DMUtil
    {
        /// <summary>Points closer than this (feet) count as the same point.</summary>
        private const double Tolerance = 0.001;

        private const double TwoPi = 2 * Math.PI;

        private static double Cross(XYZ a, XYZ b) => a.X * b.Y - a.Y * b.X;

        private static double Length2D(XYZ v) => Math.Sqrt(v.X * v.X + v.Y * v.Y);

        private static double Normalize(double angle)
        {
            angle %= TwoPi;
            return angle < 0 ? angle + TwoPi : angle;
        }

        public static bool Eq(this XYZ a, XYZ b) => a.DistanceTo(b) < Tolerance;

        public static bool EqualX(this XYZ a, XYZ b) => Math.Abs(a.X - b.X) < Tolerance;

        public static bool EqualX(this XYZ a, double x) => Math.Abs(a.X - x) < Tolerance;

        public static bool EqualY(this XYZ a, XYZ b) => Math.Abs(a.Y - b.Y) < Tolerance;

        public static bool EqualY(this XYZ a, double y) => Math.Abs(a.Y - y) < Tolerance;

        /// <summary>Direction from a to b in radians, from 0 up to 2π, counterclockwise from +X.</summary>
        public static double Angle(this XYZ a, XYZ b) => Normalize(Math.Atan2(b.Y - a.Y, b.X - a.X));

        /// <summary>The point at distance from p in the direction angle (radians).</summary>
        public static XYZ Polar(this XYZ p, double angle, double distance)
        {
            return new XYZ(p.X + distance * Math.Cos(angle), p.Y + distance * Math.Sin(angle), p.Z);
        }

        /// <summary>The perpendicular to a line at angle that points down the page (right for a vertical line).</summary>
        public static double RotateBelow(double angle)
        {
            double below = angle - Math.PI / 2;
            if (Math.Sin(below) > 1e-9 || Math.Sin(below) > -1e-9 && Math.Cos(below) < 0) below += Math.PI;
            return Normalize(below);
        }

        public static bool VectorParallel(XYZ v1, XYZ v2)
        {
            double len = Length2D(v1) * Length2D(v2);
            return len > 0 && Math.Abs(Cross(v1, v2)) / len < 1e-4;
        }

        public static bool LinesParallel(XYZ p1, XYZ p2, XYZ p3, XYZ p4) => VectorParallel(p2 - p1, p4 - p3);

        /// <summary>
        /// Where the endless lines p1-p2 and p3-p4 cross; false (and the origin) when they are
        /// parallel.
        /// </summary>
        public static bool Inters(XYZ p1, XYZ p2, XYZ p3, XYZ p4, out XYZ pInters)
        {
            XYZ d1 = p2 - p1, d2 = p4 - p3;
            if (!VectorParallel(d1, d2) && Length2D(d1) > 0 && Length2D(d2) > 0)
            {
                double t = Cross(p3 - p1, d2) / Cross(d1, d2);
                pInters = new XYZ(p1.X + t * d1.X, p1.Y + t * d1.Y, p1.Z);
                return true;
            }
            pInters = XYZ.Zero;
            return false;
        }

        /// <summary>Where two bound curves cross, taken as the segments between their end points.</summary>
        public static bool Inters(this Curve c1, Curve c2, out XYZ pInters)
        {
            return SegmentInters(c1.GetEndPoint(0), c1.GetEndPoint(1), c2.GetEndPoint(0), c2.GetEndPoint(1), out pInters);
        }

        /// <summary>Where the segments p1-p2 and p3-p4 cross, ends included.</summary>
        public static bool SegmentInters(XYZ p1, XYZ p2, XYZ p3, XYZ p4, out XYZ pInters)
        {
            return Inters(p1, p2, p3, p4, out pInters) && OnLine(p1, p2, pInters) && OnLine(p3, p4, pInters);
        }

        /// <summary>Where the segment s1-s2 meets the endless line l1-l2.</summary>
        public static bool SegmentLineInters(XYZ s1, XYZ s2, XYZ l1, XYZ l2, out XYZ pInters)
        {
            return Inters(s1, s2, l1, l2, out pInters) && OnLine(s1, s2, pInters);
        }

        /// <summary>Distance from p to the endless line through p1 and p2.</summary>
        public static double DistanceFromLine(XYZ p1, XYZ p2, XYZ p)
        {
            double len = Length2D(p2 - p1);
            return len == 0 ? Length2D(p - p1) : Math.Abs(Cross(p2 - p1, p - p1)) / len;
        }

        /// <summary>True when p lies on the segment p1-p2, ends included.</summary>
        public static bool OnLine(XYZ p1, XYZ p2, XYZ p)
        {
            XYZ d = p2 - p1;
            double len = Length2D(d);
            if (len == 0) return Length2D(p - p1) < Tolerance;
            double along = ((p.X - p1.X) * d.X + (p.Y - p1.Y) * d.Y) / len;
            return DistanceFromLine(p1, p2, p) < Tolerance && along > -Tolerance && along < len + Tolerance;
        }

        /// <summary>True when the segments lie on one line and share more than a point.</summary>
        public static bool SegmentOverlap(XYZ a1, XYZ a2, XYZ b1, XYZ b2)
        {
            if (!LinesParallel(a1, a2, b1, b2) || DistanceFromLine(a1, a2, b1) >= Tolerance) return false;
            XYZ d = a2 - a1;
            double len = Length2D(d);
            double s1 = ((b1.X - a1.X) * d.X + (b1.Y - a1.Y) * d.Y) / len;
            double s2 = ((b2.X - a1.X) * d.X + (b2.Y - a1.Y) * d.Y) / len;
            return Math.Min(len, Math.Max(s1, s2)) - Math.Max(0, Math.Min(s1, s2)) > Tolerance;
        }

        /// <summary>
        /// Run length of a vector along the building grid turned by angleDegrees: the sum of the
        /// two parts along the grid axes.
        /// </summary>
        public static double VectorDistanceWithAngle(System.Windows.Vector v, double angleDegrees)
        {
            double a = angleDegrees * Math.PI / 180;
            return Math.Abs(v.X * Math.Cos(a) + v.Y * Math.Sin(a)) + Math.Abs(v.Y * Math.Cos(a) - v.X * Math.Sin(a));
        }

        /// <summary>A length set for the diagrams' 1:12 scale, scaled to the view.</summary>
        public static double Dimscale(this View view, double length) => length * view.Scale / 12.0;

        /// <summary>Where the instance is placed: its point, or the start of its line.</summary>
        public static XYZ InsertionPoint(this FamilyInstance fi)
        {
            return (fi.Location as LocationPoint)?.Point ?? (fi.Location as LocationCurve)?.Curve.GetEndPoint(0);
        }

        /// <summary>The instance's rotation in radians, from 0 up to 2π.</summary>
        public static double GetRotation(this FamilyInstance fi)
        {
            if (fi.Location is LocationPoint lp) return Normalize(lp.Rotation);
            return fi.Location is LocationCurve lc ? Angle(lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1)) : 0;
        }

        /// <summary>
        /// Moves the element by offset. Revit places it exactly there; nothing is snapped, so
        /// bNoSnap changes nothing.
        /// </summary>
        public static void Move(this Element e, XYZ offset, bool bNoSnap)
        {
            if (!offset.IsZeroLength()) ElementTransformUtils.MoveElement(e.Document, e.Id, offset);
        }

        /// <summary>Moves the element by the step from one point to another, without turning it.</summary>
        public static void Move(this Element e, XYZ from, XYZ to, bool bRotate = false) => Move(e, to - from, bRotate);

        /// <summary>The element's box in the view (else in the model); a box at its location when it has none.</summary>
        public static BoundingBoxXYZ BoundingBoxNotNull(this Element e, View view)
        {
            BoundingBoxXYZ bb = e.get_BoundingBox(view) ?? e.get_BoundingBox(null);
            if (bb != null) return bb;
            XYZ p = (e.Location as LocationPoint)?.Point ?? XYZ.Zero;
            return new BoundingBoxXYZ { Min = p, Max = p };
        }

        /// <summary>
        /// The element's box joined with the boxes of its tags in the view. bRegenerate first
        /// brings moved tags up to date, where the document is open for changes.
        /// </summary>
        public static BoundingBoxXYZ BoundingBoxWithLabels(this Element e, View view, bool bRegenerate = true)
        {
            if (bRegenerate && e.Document.IsModifiable) e.Document.Regenerate();
            BoundingBoxXYZ bb = Copy(BoundingBoxNotNull(e, view));
            foreach (ElementId id in e.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
            {
                BoundingBoxXYZ tag = e.Document.GetElement(id)?.get_BoundingBox(view);
                if (tag != null) Union(bb, tag);
            }
            return bb;
        }

        public static XYZ CenterPoint(this Element e) => Center(BoundingBoxNotNull(e, e.Document.GetElement(e.OwnerViewId) as View));

        public static double Width(this BoundingBoxXYZ box) => box.Max.X - box.Min.X;

        public static double Height(this BoundingBoxXYZ box) => box.Max.Y - box.Min.Y;

        public static XYZ Center(this BoundingBoxXYZ box) => (box.Min + box.Max) / 2;

        /// <summary>True when p lies inside the box in plan, edges included.</summary>
        public static bool Contains(this BoundingBoxXYZ box, XYZ p)
        {
            return p.X >= box.Min.X && p.X <= box.Max.X && p.Y >= box.Min.Y && p.Y <= box.Max.Y;
        }

        public static BoundingBoxXYZ Copy(this BoundingBoxXYZ box) => box == null ? null : new BoundingBoxXYZ { Min = box.Min, Max = box.Max };

        /// <summary>Grows box to take in other.</summary>
        public static void Union(BoundingBoxXYZ box, BoundingBoxXYZ other)
        {
            box.Min = new XYZ(Math.Min(box.Min.X, other.Min.X), Math.Min(box.Min.Y, other.Min.Y), Math.Min(box.Min.Z, other.Min.Z));
            box.Max = new XYZ(Math.Max(box.Max.X, other.Max.X), Math.Max(box.Max.Y, other.Max.Y), Math.Max(box.Max.Z, other.Max.Z));
        }

        /// <summary>
        /// Orders the curves so each one starts where the one before ends, reversing curves as
        /// needed. False when the curves do not join up.
        /// </summary>
        public static bool SortCurvesContiguous(IList<Curve> curves, Document doc, View view)
        {
            for (int i = 0; i < curves.Count - 1; i++)
            {
                XYZ end = curves[i].GetEndPoint(1);
                int next = Enumerable.Range(i + 1, curves.Count - i - 1).FirstOrDefault(j => curves[j].GetEndPoint(0).Eq(end) || curves[j].GetEndPoint(1).Eq(end), -1);
                if (next < 0) return false;
                Curve c = curves[next];
                curves.RemoveAt(next);
                curves.Insert(i + 1, c.GetEndPoint(0).Eq(end) ? c : c.CreateReversed());
            }
            return true;
        }
    }
}
