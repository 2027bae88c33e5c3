using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Reads and writes the family tools share: which family parameters an element is tied to,
    /// the detail levels a line is shown at, a curve's geometry and an element's type name.
    /// </summary>
    internal static class FamilyGraphicsShared
    {
        // The visibility flags on a line's Parameters (BuiltInParameter.GEOM_VISIBILITY_PARAM):
        // bits 13 coarse, 14 medium, 15 fine; 57406 = every level shown, the default.
        private const int CoarseBit = 8192, MediumBit = 16384, FineBit = 32768, DefaultVisibility = 57406;

        /// <summary>
        /// A point whose Z is within 1e-9 of zero is written as 2D, so sketches drawn on the XY
        /// plane give shorter rows.
        /// </summary>
        public static JObject P(XYZ p) => Math.Abs(p.Z) < 1e-9 ? McpGeom.Point2D(p) : McpGeom.Point(p);

        /// <summary>
        /// The parameter controlling the element's whole visibility is "visibleWhen" (its
        /// Visible_Param association); every other associated parameter is listed under "associations".
        /// </summary>
        public static void AddAssociations(Document doc, Element e, JObject row)
        {
            if (!doc.IsFamilyDocument) return;
            FamilyManager mgr = doc.FamilyManager;
            Parameter visibleParam = null;
            try { visibleParam = e.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM); } catch { }
            JArray associations = new JArray();
            foreach (Parameter p in e.Parameters)
            {
                FamilyParameter fp = null;
                // A failed lookup is treated like a parameter with no association, and that
                // parameter is skipped.
                try { fp = mgr.GetAssociatedFamilyParameter(p); } catch { }
                if (fp == null) continue;
                string fpName = FamilyManagerCommon.DefName(fp);
                // Parameters are matched by Id, so the Visible parameter is found among
                // e.Parameters whatever its display name.
                bool isVisible = visibleParam != null && p.Id == visibleParam.Id;
                if (isVisible)
                {
                    JObject vw = new JObject { ["parameter"] = fpName };
                    string formula = FamilyManagerCommon.FormulaOf(fp);
                    if (formula != null) vw["formula"] = formula;
                    try
                    {
                        FamilyType ft = mgr.CurrentType;
                        // The value is read only when the current type holds one; 1 counts as
                        // visible, any other integer as hidden.
                        if (ft != null && ft.HasValue(fp)) vw["inCurrentType"] = ft.AsInteger(fp) == 1;
                    }
                    catch { }
                    row["visibleWhen"] = vw;
                }
                else
                {
                    string defName;
                    try { defName = p.Definition?.Name; } catch { defName = null; }
                    // The element parameter's name can be null when its definition cannot be read;
                    // the row is still added.
                    associations.Add(new JObject { ["parameter"] = defName, ["familyParameter"] = fpName });
                }
            }
            // With no parameter tied to its visibility, a Visible that is switched off is reported
            // as visible:false.
            if (row["visibleWhen"] == null && visibleParam != null)
            {
                // The Visible parameter stores an integer, and 0 is the switched-off state.
                try { if (visibleParam.AsInteger() == 0) row["visible"] = false; } catch { }
            }
            if (associations.Count > 0) row["associations"] = associations;
        }

        /// <summary>
        /// The detail levels a line is shown at, coarse, medium and/or fine. Absent when all three
        /// (the default) or when they cannot be read, so a row is short.
        /// </summary>
        public static void AddDetailLevels(CurveElement ce, JObject row)
        {
            List<string> levels = DetailLevels(ce);
            // Three entries means coarse, medium and fine are all shown, the default, so nothing
            // is written.
            if (levels == null || levels.Count == 3) return;
            row["detailLevels"] = new JArray(levels.ToArray());
        }

        public static List<string> DetailLevels(CurveElement ce)
        {
            bool coarse, medium, fine;
            try
            {
                // A model or symbolic line is read through its visibility object; any other curve,
                // or one with no visibility, falls back to the bit flags.
                FamilyElementVisibility v = (ce as ModelCurve)?.GetVisibility()
                    ?? (ce as SymbolicCurve)?.GetVisibility();
                if (v != null)
                {
                    coarse = v.IsShownInCoarse; medium = v.IsShownInMedium; fine = v.IsShownInFine;
                }
                else
                {
                    Parameter par = ce.get_Parameter(BuiltInParameter.GEOM_VISIBILITY_PARAM);
                    // Null means "could not be read", which callers keep apart from an empty list
                    // where no level is shown.
                    if (par == null || par.StorageType != StorageType.Integer) return null;
                    int bits = par.AsInteger();
                    coarse = (bits & CoarseBit) != 0; medium = (bits & MediumBit) != 0; fine = (bits & FineBit) != 0;
                }
            }
            catch { return null; }
            // The list can be empty when no level flag is set; AddDetailLevels still writes it,
            // since only a count of 3 is skipped.
            List<string> r = new List<string>();
            if (coarse) r.Add("coarse");
            if (medium) r.Add("medium");
            if (fine) r.Add("fine");
            return r;
        }

        /// <summary>
        /// Which detail levels a line is shown at. Refused outside a family - a project line is a
        /// model element whose visibility follows the view's detail level, not its own.
        /// </summary>
        public static void SetDetailLevels(Document doc, CurveElement ce, bool coarse, bool medium, bool fine)
        {
            if (!doc.IsFamilyDocument)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "detailLevels applies only in a family document (a project line follows the view's detail level as a whole).",
                    new JObject { ["kind"] = "ArgumentNotApplicable" });
            if (ce is ModelCurve || ce is SymbolicCurve)
            {
                // Model and symbolic lines carry their levels in a FamilyElementVisibility object;
                // every other curve element goes through the integer parameter below.
                FamilyElementVisibility v = ce is ModelCurve mc ? mc.GetVisibility() : ((SymbolicCurve)ce).GetVisibility();
                if (v == null)
                {
                    // A visibility the element does not carry yet is created, then set to the levels named.
                    v = new FamilyElementVisibility(ce is ModelCurve
                        ? FamilyElementVisibilityType.Model : FamilyElementVisibilityType.ViewSpecific);
                }
                v.IsShownInCoarse = coarse; v.IsShownInMedium = medium; v.IsShownInFine = fine;
                // The visibility is written back with SetVisibility so the changed flags reach the
                // element.
                if (ce is ModelCurve m) m.SetVisibility(v); else ((SymbolicCurve)ce).SetVisibility(v);
            }
            else
            {
                Parameter par = ce.get_Parameter(BuiltInParameter.GEOM_VISIBILITY_PARAM);
                if (par == null || par.IsReadOnly || par.StorageType != StorageType.Integer)
                    throw new McpException(McpErrorCodes.StateConflict,
                        $"Line {ce.Id.GetIdValue()} has no editable detail-level visibility.",
                        new JObject { ["kind"] = "NoDetailLevelVisibility" });
                int bits = par.AsInteger();
                // A negative stored value is replaced by the all-levels default before masking, so
                // any bits outside the three level flags come from 57406 rather than from the
                // negative number.
                if (bits < 0) bits = DefaultVisibility;
                // Only the coarse, medium and fine bits are cleared and rebuilt; every other bit
                // of the stored value is kept as it was.
                bits &= ~(CoarseBit | MediumBit | FineBit);
                if (coarse) bits |= CoarseBit;
                if (medium) bits |= MediumBit;
                if (fine) bits |= FineBit;
                par.Set(bits);
            }
        }

        public static JObject Curve(Curve c)
        {
            JObject g = new JObject();
            if (c is Line ln)
            {
                g["shape"] = "line";
                g["start"] = P(ln.GetEndPoint(0));
                g["end"] = P(ln.GetEndPoint(1));
                g["length"] = McpGeom.Len(ln.Length);
            }
            else if (c is Arc arc)
            {
                // An unbound arc is a full circle, which has no start, end or through point.
                g["shape"] = arc.IsBound ? "arc" : "circle";
                g["center"] = P(arc.Center);
                g["radius"] = McpGeom.Len(arc.Radius);
                // The point at normalized parameter 0.5 lies midway along the arc, so start,
                // through and end are enough to rebuild it as a three-point arc.
                if (arc.IsBound) { g["start"] = P(arc.GetEndPoint(0)); g["end"] = P(arc.GetEndPoint(1)); g["through"] = P(arc.Evaluate(0.5, true)); }
            }
            else
            {
                // Other curves are named by their lowercased class name; for example NurbSpline
                // gives "nurbspline".
                g["shape"] = c.GetType().Name.ToLowerInvariant();
                if (c.IsBound) { g["start"] = P(c.GetEndPoint(0)); g["end"] = P(c.GetEndPoint(1)); }
            }
            return g;
        }

        /// <summary>
        /// The name of an element's type (for a detail line, its line style); null when none is
        /// assigned or it cannot be read.
        /// </summary>
        public static string TypeName(Document doc, Element e)
        {
            try { return doc.GetElement(e.GetTypeId())?.Name; } catch { return null; }
        }

        /// <summary>
        /// Whether a <see cref="FamilyParameter"/> carries a given spec; false when its data type
        /// cannot be read.
        /// </summary>
        public static bool IsSpec(FamilyParameter fp, ForgeTypeId want)
        {
            ForgeTypeId st = null;
            try { st = fp.Definition.GetDataType(); } catch { }
            // A data type that cannot be read never matches a spec.
            return st != null && McpTypeIds.Same(st, want);
        }
    }
}
