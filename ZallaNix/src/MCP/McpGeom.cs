/*
 * Turns Revit geometry, which is held in feet, into JSON numbers in the document's length unit
 * through McpUnits. Every builder returns null for a null input rather than throwing.
 */
using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Geometry as JSON, in the document's length unit (see <see cref="McpUnits"/>).</summary>
    internal static class McpGeom
    {
        public static double Len(double ft) => McpUnits.Len(ft);

        public static string LenText(double ft) => McpUnits.LenText(ft);

        /// <summary>
        /// Area converts square feet with the current unit set's area rule, not by squaring the
        /// length conversion.
        /// </summary>
        public static double Area(double squareFeet) => McpUnits.Current.Area.ToReport(squareFeet);

        /// <summary>A unit-vector component, rounded; -0 becomes 0.</summary>
        public static double Vec(double v) => Math.Round(v, 6) + 0.0;

        /// <summary>
        /// Each coordinate goes through Len, so a point at (1, 2, 0) ft comes out in whatever
        /// length unit McpUnits currently reports.
        /// </summary>
        public static JObject Point(XYZ p) => p == null ? null : new JObject { ["x"] = Len(p.X), ["y"] = Len(p.Y), ["z"] = Len(p.Z) };

        /// <summary>
        /// Same as Point but drops Z, for plan positions.
        /// </summary>
        public static JObject Point2D(XYZ p) => p == null ? null : new JObject { ["x"] = Len(p.X), ["y"] = Len(p.Y) };

        /// <summary>
        /// Directions stay unitless; only rounding is applied, so they are not scaled like points.
        /// </summary>
        public static JObject Direction(XYZ v) => v == null ? null : new JObject { ["x"] = Vec(v.X), ["y"] = Vec(v.Y), ["z"] = Vec(v.Z) };

        /// <summary>
        /// Min and max are converted independently through Point.
        /// </summary>
        public static JObject Bbox(BoundingBoxXYZ box) => box == null ? null : new JObject { ["min"] = Point(box.Min), ["max"] = Point(box.Max) };
    }
}
