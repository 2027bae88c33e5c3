/*
 * Appends timestamped lines to a text file on the user's desktop and builds two diagnostic dumps
 * of selected Revit drafting-view items: a character-grid map and a parseable key=value report.
 * Every output path goes through Log, which opens the file, writes one line and closes it. Log
 * prefixes each line with the shared static indent that LogPlus and LogMinus adjust. StartTimer
 * and DeltaTime share one static start time. Both layout dumps gather the selection the same way,
 * sort items into panels, devices and feeder segments, track coordinate bounds, and then write
 * their sections in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// All members are static, so the indent and the timer start are shared by every caller in the
    /// process.
    /// </summary>
    public class DesktopLog
    {
        /// <summary>
        /// The file is reopened in append mode on every Log call and is never truncated, so output
        /// from separate runs builds up in one file.
        /// </summary>
        static String log_file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "dorlera-log.txt");
        /// <summary>
        /// Two spaces are added per nesting level, and Log writes this prefix after the timestamp
        /// and before the message text.
        /// </summary>
        static String indent = "";
        /// <summary>
        /// Holds DateTime's default value until StartTimer runs, so DeltaTime called earlier
        /// measures from that default.
        /// </summary>
        private static DateTime startTime;

        /// <summary>
        /// Shows a modal Windows Forms box, which blocks the calling thread until the user
        /// dismisses it.
        /// </summary>
        public static void MessageBox(string message)
        {
            System.Windows.Forms.MessageBox.Show(message);
        }

        /// <summary>
        /// The numbered variants add fixed tabs that come after the shared indent, so "[10:00:00]
        /// \tmsg" is the result of Log2 at one indent level.
        /// </summary>
        public static void Log1(String logMessage) { Log(logMessage); }
        public static void Log2(String logMessage) { Log("\t" + logMessage); }
        public static void Log3(String logMessage) { Log("\t\t" + logMessage); }
        public static void Log4(String logMessage) { Log("\t\t\t" + logMessage); }

        /// <summary>
        /// Writes at the current level and only then deepens the indent, so the lines that follow
        /// nest under this one.
        /// </summary>
        public static void LogPlus(String logMessage)
        {
            Log(logMessage);
            indent += "  ";
        }
        /// <summary>
        /// Shrinks the indent before writing so the closing line aligns with its matching LogPlus
        /// line. The length check keeps Substring(2) from throwing once the indent is empty.
        /// </summary>
        public static void LogMinus(String logMessage)
        {
            if (indent.Length > 1)
            {
                indent = indent.Substring(2);
            }
            Log(logMessage);
        }
        /// <summary>
        /// Opens and disposes the writer on every call, so each line reaches the file immediately.
        /// Any IO exception, such as a locked file, goes to the caller. Output looks like
        /// "[14:03:07] " followed by the indent and the message.
        /// </summary>
        public static void Log(String logMessage)
        {
            {
                using (StreamWriter w = File.AppendText(log_file))
                {
                    w.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + indent + logMessage);
                }
            }
        }
        /// <summary>
        /// Frame 0 is this method itself, so the loop starts at 1. With iFrameCount=3 it logs
        /// frames 1, 2 and 3 with 0, 1 and 2 leading tabs, and it stops early when the stack is
        /// shallower.
        /// </summary>
        public static void LogStackTrace(int iFrameCount = 1)
        {
            // Requesting file info lets the frames carry source details, although only the method
            // is written out.
            var st = new StackTrace(fNeedFileInfo: true);

            for (int i = 1; i < st.FrameCount && i < iFrameCount + 1; i++)
            {
                // Note that high up the call stack, there is only
                // one stack frame.
                var sf = st.GetFrame(i);

                Log(string.Format("{0}Method:\t{1}", new string('\t', i - 1), sf.GetMethod()));
            }
        }

        /// <summary>
        /// Logs current time with H:M:S:MS
        /// </summary>
        /// <param name="sPrefix">Default is "Current Time" but can be changed with this param</param>
        public static void LogTime(string sPrefix = "Current Time")
        {
            // The fields are not zero-padded, so 09:05:03.007 prints as "9:5:3:7".
            DateTime d = DateTime.Now;

            string sSTime = string.Format("{0} (H:M:S:MS) is {1}:{2}:{3}:{4}",
                sPrefix,
                d.Hour,
                d.Minute,
                d.Second,
                d.Millisecond);

            Log(sSTime);
        }

        public static void StartTimer()
        {
            // Only resets the shared start; DeltaTime reads the elapsed time without stopping
            // anything.
            startTime = DateTime.Now;
        }

        public static TimeSpan DeltaTime()
        {
            // Wall-clock difference, so a change to the system clock between the two calls shifts
            // the result.
            return DateTime.Now - startTime;
        }

        // ------------------------------------------------------------------
        // ASCII riser layout snapshot — safety net for chasing geometry bugs
        // ------------------------------------------------------------------

        struct AsciiGridState
        {
            /// <summary>
            /// Bounds of every plotted point in model feet. The caller seeds them inverted so that
            /// the first tracked point sets both the minimum and the maximum.
            /// </summary>
            public double minX, maxX, minY, maxY;
            /// <summary>
            /// Ranges used as divisors by AsciiCol and AsciiRow. The caller replaces near-zero
            /// ranges with 1.
            /// </summary>
            public double spanX, spanY;
            /// <summary>
            /// Grid size in cells. Each cell prints as three characters.
            /// </summary>
            public int gridCols, gridRows;
            /// <summary>
            /// Panel and device labels per cell. This is kept apart from the line glyph grid so
            /// that markers win when rows are printed.
            /// </summary>
            public string[,] markerCell;
            /// <summary>
            /// Human-readable lines describing cells where two markers landed.
            /// </summary>
            public List<string> collisions;
        }

        /// <summary>
        /// The struct is passed by ref, so the updates land in the caller's variable; without ref
        /// they would change a copy and be lost.
        /// </summary>
        static void TrackBounds(double x, double y, ref AsciiGridState a)
        {
            if (x < a.minX) a.minX = x;
            if (x > a.maxX) a.maxX = x;
            if (y < a.minY) a.minY = y;
            if (y > a.maxY) a.maxY = y;
        }

        /// <summary>
        /// Linear map from X to a column. With minX=0, spanX=10 and 60 columns, x=5 gives
        /// 5/10*59=29.5, which Math.Round rounds to even, 30. The clamp keeps stray values inside
        /// the grid.
        /// </summary>
        static int AsciiCol(double x, ref AsciiGridState a)
        {
            int c = (int)Math.Round((x - a.minX) / a.spanX * (a.gridCols - 1));
            if (c < 0) c = 0; else if (c >= a.gridCols) c = a.gridCols - 1;
            return c;
        }

        // Y is inverted so Revit "up" (higher Y) is printed as higher on the page.
        static int AsciiRow(double y, ref AsciiGridState a)
        {
            // With maxY=20, spanY=20 and 25 rows, y=20 gives row 0 (the top) and y=0 gives row 24
            // (the bottom).
            int r = (int)Math.Round((a.maxY - y) / a.spanY * (a.gridRows - 1));
            if (r < 0) r = 0; else if (r >= a.gridRows) r = a.gridRows - 1;
            return r;
        }

        /// <summary>
        /// The first label placed in a cell keeps it. A later one turns the cell into " * " and
        /// records both labels trimmed. A third label in the same cell records "*" as the existing
        /// label.
        /// </summary>
        static void AsciiPlaceMarker(int row, int col, string label, int kindA, int indexA, ref AsciiGridState a)
        {
            // Out-of-range coordinates are ignored instead of throwing on the array access.
            if (row < 0 || row >= a.gridRows || col < 0 || col >= a.gridCols) return;
            string existing = a.markerCell[row, col];
            if (existing == null)
            {
                a.markerCell[row, col] = label;
            }
            else
            {
                a.markerCell[row, col] = " * ";
                a.collisions.Add(string.Format("  row {0:00} col {1:00} -> marker clash ({2} + {3})", row, col, existing.Trim(), label.Trim()));
            }
        }

        /// <summary>
        /// Labels are one-based and zero-padded, so index 0 gives P01 and index 11 gives P12.
        /// Indices of 99 or more give wider labels, such as P100.
        /// </summary>
        internal static string AsciiPanelLabel(int i) => string.Format("P{0:00}", i + 1);
        internal static string AsciiDeviceLabel(int i) => string.Format("D{0:00}", i + 1);
        /// <summary>
        /// Segment labels pad to three digits, so index 0 gives S001.
        /// </summary>
        internal static string AsciiSegmentLabel(int i) => string.Format("S{0:000}", i + 1);

        /// <summary>
        /// Prints an ASCII map of the selected panels, devices and feeder segments
        /// in the active drafting view.
        /// Intended as a debug safety check after moving panels: cross-check feeder
        /// endpoints against panel/device X/Y pairs to spot a stale line.
        /// </summary>
        public static void LogSelectedLayoutAscii(Autodesk.Revit.UI.UIDocument uidoc, int gridCols = 60, int gridRows = 25)
        {
            // Only drafting views are mapped; for any other view a line is logged and nothing else
            // is written.
            Document doc = uidoc.Document;
            if (doc.ActiveView.ViewType != ViewType.DraftingView)
            {
                Log(string.Format("LogSelectedLayoutAscii: active view '{0}' is not a drafting view ({1}).",
                    doc.ActiveView.Name, doc.ActiveView.ViewType));
                return;
            }

            // Only family instances with a point location are kept. Other selected elements are
            // silently skipped.
            var selectedIds = uidoc.Selection.GetElementIds();
            var selected = new List<FamilyInstance>();
            foreach (var id in selectedIds)
            {
                var fi = doc.GetElement(id) as FamilyInstance;
                if (fi != null && fi.Location is LocationPoint) selected.Add(fi);
            }

            // Nothing preselected: prompt the user to pick a batch.
            if (selected.Count == 0)
            {
                // When nothing usable was preselected, the user picks elements interactively.
                // Cancelling the pick returns without logging anything.
                try
                {
                    var refs = uidoc.Selection.PickObjects(
                        ObjectType.Element,
                        "Select riser items to map (Finish when done):");
                    foreach (var r in refs)
                    {
                        var fi = doc.GetElement(r.ElementId) as FamilyInstance;
                        if (fi != null && fi.Location is LocationPoint) selected.Add(fi);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return;
                }
            }

            // This is reached when the user picked elements but none of them had a point location.
            if (selected.Count == 0)
            {
                Log("LogSelectedLayoutAscii: no selected items had a point location.");
                return;
            }

            // Classify.
            var panels = new List<(FamilyInstance fi, double x, double y)>();
            // Devices are every kept item that is neither a plotted feeder segment nor a panel, in
            // selection order.
            var devices = new List<(FamilyInstance fi, double x, double y)>();
            // Segments keep both endpoints plus the circuit id and first-segment flag read from
            // the element's info.
            var segments = new List<(FamilyInstance fi, double x1, double y1, double x2, double y2,
                                     ElementId idCircuit, bool isFirst)>();

            // Bounds start inverted (min at MaxValue, max at MinValue) so that any real coordinate
            // replaces them.
            var states = new AsciiGridState
            {
                minX = double.MaxValue, maxX = double.MinValue,
                minY = double.MaxValue, maxY = double.MinValue,
            };

            foreach (FamilyInstance fi in selected)
            {
                var lp = (LocationPoint)fi.Location;
                double x = lp.Point.X, y = lp.Point.Y;

                // Feeder segments are plotted by their two endpoints, not their location point.
                // When GetFeederPoints returns false, the element falls through and is treated as
                // a panel or device.
                if (OneLineDiagram.IsFeederSegment(fi))
                {
                    if (OneLineDiagram.GetFeederPoints(fi, out XYZ p1, out XYZ p2))
                    {
                        // The circuit id and the upstream flag come from keyed lookups on the info
                        // object returned for the instance.
                        var seg_inst = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                        ElementId seg_circuit = seg_inst.GetId("idCircuit");
                        bool seg_first = seg_inst.GetBool("IsFirstSegmentFromUpstream");
                        segments.Add((fi, p1.X, p1.Y, p2.X, p2.Y, seg_circuit, seg_first));
                        TrackBounds(p1.X, p1.Y, ref states);
                        TrackBounds(p2.X, p2.Y, ref states);
                        // Skips the panel and device classification below, so each item is placed
                        // in exactly one list.
                        continue;
                    }
                }

                if (DistributionEquipment.IsPanel(fi)) panels.Add((fi, x, y));
                else devices.Add((fi, x, y));
                TrackBounds(x, y, ref states);
            }

            // Grid dims (guard against degenerate spans).
            states.spanX = states.maxX - states.minX;
            // A single point, or points that share one X, gives a zero range. Setting the range to
            // 1 avoids dividing by zero and maps all those points to column 0.
            if (states.spanX < 1e-6) states.spanX = 1;
            states.spanY = states.maxY - states.minY;
            if (states.spanY < 1e-6) states.spanY = 1;

            // Minimum sizes keep gridCols-1 and gridRows-1 non-zero in the cell mapping and the
            // scale line.
            if (gridCols < 4) gridCols = 4;
            if (gridRows < 2) gridRows = 2;
            states.gridCols = gridCols;
            states.gridRows = gridRows;

            // Line glyphs go in grid and labels in markerCell. Both are row by column, and null
            // means an empty cell.
            var grid = new string[gridRows, gridCols];
            states.markerCell = new string[gridRows, gridCols];
            states.collisions = new List<string>();

            // Pass 1: segments as drawn lines, with direction-chosen glyphs.
            foreach (var seg in segments)
            {
                // Both endpoints are snapped to cells before a direction is chosen, so the glyph
                // reflects the cell offsets, not the exact slope.
                int c1 = AsciiCol(seg.x1, ref states);
                int r1 = AsciiRow(seg.y1, ref states);
                int c2 = AsciiCol(seg.x2, ref states);
                int r2 = AsciiRow(seg.y2, ref states);

                int dc = c2 - c1;
                int dr = r2 - r1;
                // A segment whose ends fall in the same cell is not drawn at all.
                if (dc == 0 && dr == 0) continue;

                string glyph;
                int absDc = Math.Abs(dc);
                int absDr = Math.Abs(dr);
                // Glyph choice by cell offsets: dc=7 and dr=2 counts as mostly horizontal (7 > 6)
                // and gives "---". dc=3 and dr=2 have the same sign and give a backslash. dc=3 and
                // dr=-2 give a slash.
                if (absDr == 0)
                {
                    glyph = "---";
                }
                else if (absDc == 0)
                {
                    glyph = " | ";
                }
                else if (absDc > absDr * 3)
                {
                    // Mostly-horizontal with a slight drop: single dash reads better than a slash.
                    glyph = "---";
                }
                else if (absDr > absDc * 3)
                {
                    glyph = " | ";
                }
                else if ((dc > 0 && dr > 0) || (dc < 0 && dr < 0))
                {
                    // Row index grows down the page, so same-sign steps run down-right / up-left.
                    glyph = " \\ ";
                }
                else
                {
                    glyph = " / ";
                }

                // Sampling twice per cell along the longer axis keeps the line free of gaps. With
                // dc=4 and dr=1 there are 8 steps, and t advances by 0.125.
                int steps = Math.Max(absDc, absDr) * 2;
                if (steps == 0) steps = 1;
                for (int k = 0; k <= steps; k++)
                {
                    double t = (double)k / steps;
                    // Each sample is rounded to the nearest cell, so consecutive samples can hit
                    // the same cell; those repeats keep the same glyph.
                    int rr = (int)Math.Round(r1 + dr * t);
                    int cc = (int)Math.Round(c1 + dc * t);
                    if (rr < 0 || rr >= gridRows || cc < 0 || cc >= gridCols) continue;
                    string cur = grid[rr, cc];
                    // An empty cell takes this segment's glyph. A cell that already holds the same
                    // glyph is left alone. Any other glyph there becomes a crossing.
                    if (cur == null) { grid[rr, cc] = glyph; continue; }
                    // Touching other segments with a different glyph gets '+'.
                    if (cur == glyph) continue;
                    grid[rr, cc] = " + ";
                }
            }

            // Pass 2: markers for panels and devices (prevents panel/device markers from being
            // overwritten by segments drawn after their markers). A label collision becomes a
            // '*' in that cell and is listed in the collisions section below the grid.
            for (int i = 0; i < panels.Count; i++)
            {
                // Panel markers are numbered by their order in the selection, so P01 here is the
                // first line in the Panels list below.
                int c = AsciiCol(panels[i].x, ref states);
                int r = AsciiRow(panels[i].y, ref states);
                AsciiPlaceMarker(r, c, string.Format("P{0:00}", i + 1), 0, i, ref states);
            }
            for (int i = 0; i < devices.Count; i++)
            {
                int c = AsciiCol(devices[i].x, ref states);
                int r = AsciiRow(devices[i].y, ref states);
                AsciiPlaceMarker(r, c, string.Format("D{0:00}", i + 1), 1, i, ref states);
            }

            // Null circuit ids are counted together as one extra value (-1). Each other id counts
            // once by its integer value.
            int circuitCount = segments
                .Select(e => e.idCircuit == null ? -1 : e.idCircuit.GetIntValue())
                .Distinct().Count();

            // Feet per column and per row. For example, spanX=59 over 60 columns gives 1 ft per
            // column.
            double spanXFt = states.spanX / (states.gridCols - 1);
            double spanYFt = states.spanY / (states.gridRows - 1);
            // Aspect above 1 means a column covers more feet than a row. The guard returns 1 when
            // the row size is zero.
            double cellAspect = (states.gridRows > 1 && spanYFt > 0) ? (spanXFt / spanYFt) : 1.0;

            Log("===== Riser layout (ASCII) =====");
            Log(string.Format("View: {0}   Selected: {1}   Panels={2}  Devices={3}  FeederSegments={4}  Circuits={5}",
                doc.ActiveView.Name,
                selected.Count,
                panels.Count,
                devices.Count,
                segments.Count,
                circuitCount));
            Log(string.Format("Bounds (ft): X[{0:0.00} .. {1:0.00}]   Y[{2:0.00} .. {3:0.00}]   (top of grid = high Y)",
                states.minX, states.maxX, states.minY, states.maxY));
            Log(string.Format("Scale:  1 col = {0:0.0000} ft    1 row = {1:0.0000} ft    cell X/Y aspect = {2:0.000}  (values >1 = X stretched, <1 = Y stretched)",
                spanXFt, spanYFt, cellAspect));
            Log("Legend chars: --- | / \\ + are feeder line segments; P## panel; D## device; * marker collision.");
            // The border is three characters per cell wide, which matches the row content between
            // the two bars.
            string border = "+" + new string('-', states.gridCols * 3) + "+";
            Log(border);
            for (int r = 0; r < states.gridRows; r++)
            {
                var line = new System.Text.StringBuilder(states.gridCols * 3 + 2);
                line.Append('|');
                for (int c = 0; c < states.gridCols; c++)
                {
                    // A marker hides any line glyph in the same cell, and a blank cell prints
                    // three spaces.
                    string m = states.markerCell[r, c];
                    string s = grid[r, c];
                    if (m != null) line.Append(m);
                    else if (s != null) line.Append(s);
                    else line.Append("   ");
                }
                line.Append('|');
                Log(line.ToString());
            }
            Log(border);

            if (panels.Count > 0)
            {
                Log("Panels:");
                for (int i = 0; i < panels.Count; i++)
                {
                    var (fi, x, y) = panels[i];
                    // Missing symbol or family data prints "?" so that the column layout stays
                    // intact.
                    string fam = fi.Symbol?.Family?.Name ?? "?";
                    string typ = (fi.Symbol as FamilySymbol)?.Name ?? "?";
                    string nm = fi.Name ?? "";
                    Log(string.Format("  P{0:00}  id={1}  X={2:0.00}ft  Y={3:0.00}ft  [{4} : {5}]  \"{6}\"",
                        i + 1, fi.Id.GetIntValue(), x, y, fam, typ, nm));
                }
            }
            if (devices.Count > 0)
            {
                Log("Devices:");
                for (int i = 0; i < devices.Count; i++)
                {
                    var (fi, x, y) = devices[i];
                    string fam = fi.Symbol?.Family?.Name ?? "?";
                    string typ = (fi.Symbol as FamilySymbol)?.Name ?? "?";
                    Log(string.Format("  D{0:00}  id={1}  X={2:0.00}ft  Y={3:0.00}ft  [{4} : {5}]",
                        i + 1, fi.Id.GetIntValue(), x, y, fam, typ));
                }
            }
            if (segments.Count > 0)
            {
                // Segments are grouped by circuit integer id, with null mapped to -1 and shown as
                // "(unassigned)". The groups are sorted by key.
                var groups = segments
                    .Select((e, idx) => new { seg = e, idx })
                    .GroupBy(e => e.seg.idCircuit == null ? -1 : e.seg.idCircuit.GetIntValue())
                    .OrderBy(g => g.Key)
                    .ToList();

                Log("Circuits (segments grouped by idCircuit):");

                foreach (var g in groups)
                {
                    string gkey = (g.Key == -1) ? "(unassigned)" : string.Format("idCircuit={0}", g.Key);
                    string gname = "";
                    // The name comes from the first segment in the group with a usable id. The
                    // loop stops there even if that element isn't an ElectricalSystem.
                    foreach (var s in g)
                    {
                        if (s.seg.idCircuit != null && s.seg.idCircuit != ElementId.InvalidElementId)
                        {
                            var cs = doc.GetElement(s.seg.idCircuit) as ElectricalSystem;
                            if (cs != null) gname = "  \"" + cs.Name + "\"";
                            break;
                        }
                    }
                    Log(string.Format("  Circuit {0}{1}  ({2} segments)", gkey, gname, g.Count()));

                    // True sorts before false under OrderByDescending, so flagged first segments
                    // lead. The others keep selection order because the sort is stable. The S
                    // numbers here restart in each circuit.
                    var ordered = g.OrderByDescending(e => e.seg.isFirst).ToList();
                    int i = 1;
                    foreach (var o in ordered)
                    {
                        var s = o.seg;
                        double dx = s.x2 - s.x1;
                        double dy = s.y2 - s.y1;
                        // Length and angle are computed from the stored endpoints: dx=3 and dy=4
                        // give len 5.00 and an angle of 53.1°. Atan2 keeps the angle in the range
                        // -180 to 180.
                        double len = Math.Sqrt(dx * dx + dy * dy);
                        double ang = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                        string firstMark = s.isFirst ? "  *first" : "";
                        Log(string.Format("    S{0:00}  id={1}  p1=({2:0.00},{3:0.00})  p2=({4:0.00},{5:0.00})  len={6:0.00}ft  ang={7,6:0.0}°{8}",
                            i, s.fi.Id.GetIntValue(), s.x1, s.y1, s.x2, s.y2, len, ang, firstMark));
                        i++;
                    }
                }
            }
            if (states.collisions.Count > 0)
            {
                Log("Marker collisions (same cell collapsed to '*'):");
                // Each collision line names the row, the column and both clashing labels.
                foreach (var c in states.collisions) Log(c);
            }
            Log("================================");
        }

        // ------------------------------------------------------------------
        // Structured, parseable layout dump for context + topology.
        // Emits a "## DMLAYOUT v1 ##" header followed by "<KIND> key=value ..." lines.
        // Includes panel/device/segment IDs and a per-circuit segment chain
        // walk built from actual geometry (stitching endpoints of segments
        // whose idCircuit parameter points at the same ElectricalSystem).
        // ------------------------------------------------------------------
        sealed class LayoutState2
        {
            /// <summary>
            /// Bounds of all tracked points, seeded inverted by the caller.
            /// </summary>
            public double minX, maxX, minY, maxY;
            /// <summary>
            /// Maps an element's integer id to its P##, D## or S### label so that link lists can
            /// name items that are in the selection.
            /// </summary>
            public Dictionary<int, string> idToLabel;
            /// <summary>
            /// Matching tolerance in feet, used both for bucket keys and for pairwise point
            /// comparison.
            /// </summary>
            public double eps;
            /// <summary>
            /// Groups locations by their rounded grid key so that coincident points can be found
            /// without comparing every pair.
            /// </summary>
            public Dictionary<(long, long), List<(string Label, double X, double Y, int KindRank, int CircuitKey)>> buckets;
            /// <summary>
            /// These lists are the same objects the caller fills, so TouchingRefAt sees every panel
            /// and device added after construction.
            /// </summary>
            public List<(FamilyInstance fi, double x, double y, List<ElementId> linkDown)> panels;
            public List<(FamilyInstance fi, double x, double y, List<ElementId> linkUp,
                         List<ElementId> linkDown)> devices;

            /// <summary>
            /// This type is a class, so updates need no ref, unlike the struct version.
            /// </summary>
            internal void TrackBounds(double x, double y)
            {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            internal string ResolveRef(ElementId id)
            {
                // Produces "invalid" for a null or invalid id, "P01:12345" for a selected item,
                // and "ext:12345" for anything outside the selection.
                if (id == null || id == ElementId.InvalidElementId) return "invalid";
                int i = id.GetIntValue();
                if (idToLabel.TryGetValue(i, out string lbl)) return string.Format("{0}:{1}", lbl, i);
                return string.Format("ext:{0}", i);
            }

            internal string FormatRefs(List<ElementId> ids)
            {
                // An empty or null list prints as "[]", so the key=value lines always carry a
                // value.
                if (ids == null || ids.Count == 0) return "[]";
                return "[" + string.Join(",", ids.Select(ResolveRef)) + "]";
            }

            /// <summary>
            /// Rounds each coordinate to a multiple of eps. With eps=0.001, x=1.2344 gives key 1234
            /// and x=1.2346 gives 1235.
            /// </summary>
            internal (long, long) KeyOf(double x, double y)
            {
                return ((long)Math.Round(x / eps), (long)Math.Round(y / eps));
            }

            /// <summary>
            /// Creates the bucket list on first use of a key and then appends the entry.
            /// </summary>
            internal void Bucket(string label, double x, double y, int kindRank, int circuitKey)
            {
                (long, long) key = KeyOf(x, y);
                List<(string Label, double X, double Y, int KindRank, int CircuitKey)> list;
                if (!buckets.TryGetValue(key, out list))
                {
                    list = new List<(string, double, double, int, int)>();
                    buckets[key] = list;
                }
                list.Add((label, x, y, kindRank, circuitKey));
            }

            /// <summary>
            /// The comparison is strict, so values exactly eps apart do not match.
            /// </summary>
            internal bool NearSame(double a, double b) => Math.Abs(a - b) < eps;

            internal bool PointsMatch(double ax, double ay, double bx, double by)
                => NearSame(ax, bx) && NearSame(ay, by);

            /// <summary>
            /// Scans every panel and device and collects the labels whose location is within eps on
            /// both axes. With no match it returns "[]".
            /// </summary>
            internal string TouchingRefAt(double x, double y)
            {
                var refs = new List<string>();
                for (int i = 0; i < panels.Count; i++)
                    if (PointsMatch(panels[i].x, panels[i].y, x, y)) refs.Add(AsciiPanelLabel(i));
                for (int i = 0; i < devices.Count; i++)
                    if (PointsMatch(devices[i].x, devices[i].y, x, y)) refs.Add(AsciiDeviceLabel(i));
                return "[" + string.Join(",", refs) + "]";
            }
        }

        /// <summary>
        /// Structured layout dump of the selected drafting-view items: entities,
        /// coincident endpoints and a per-circuit chain walk of feeder segments.
        /// </summary>
        public static void LogSelectedLayoutStructured(Autodesk.Revit.UI.UIDocument uidoc, double coincidenceEpsilonFt = 0.001)
        {
            // The error is written on the header line itself, so a parser sees the block marker
            // even when nothing else follows.
            Document doc = uidoc.Document;
            if (doc.ActiveView.ViewType != ViewType.DraftingView)
            {
                Log(string.Format("## DMLAYOUT v1 ## error=not_drafting_view view=\"{0}\" viewType={1}",
                    doc.ActiveView.Name, doc.ActiveView.ViewType));
                return;
            }

            var selected = new List<FamilyInstance>();
            foreach (var id in uidoc.Selection.GetElementIds())
            {
                var fi = doc.GetElement(id) as FamilyInstance;
                if (fi != null && fi.Location is LocationPoint) selected.Add(fi);
            }
            // Same fallback to interactive picking as the grid map; cancelling writes nothing.
            if (selected.Count == 0)
            {
                try
                {
                    var refs = uidoc.Selection.PickObjects(
                        ObjectType.Element,
                        "Select items to map (Finish when done):");
                    foreach (var r in refs)
                    {
                        var fi = doc.GetElement(r.ElementId) as FamilyInstance;
                        if (fi != null && fi.Location is LocationPoint) selected.Add(fi);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return;
                }
            }

            if (selected.Count == 0)
            {
                // Reached when no picked element had a point location.
                Log("## DMLAYOUT v1 ## error=no_items_selected");
                return;
            }

            // Panels carry only downstream links; devices carry both upstream and downstream
            // links.
            var panels = new List<(FamilyInstance fi, double x, double y, List<ElementId> linkDown)>();
            var devices = new List<(FamilyInstance fi, double x, double y, List<ElementId> linkUp,
                                    List<ElementId> linkDown)>();
            // seg layout: fi, x1,y1, x2,y2, idCircuit, isFirst, (isOCP, isDefault, iConn, Link_Feeders)
            var segments = new List<(FamilyInstance fi, double x1, double y1, double x2, double y2,
                                     ElementId idCircuit, bool isFirst,
                                     (bool isOCP, bool isDefault, int iConn, List<ElementId> linkFeeders) ext)>();

            var unknown = new List<FamilyInstance>();
            // The state takes references to the panel and device lists while they are still empty;
            // later additions are visible through it.
            var state = new LayoutState2
            {
                minX = double.MaxValue, maxX = double.MinValue,
                minY = double.MaxValue, maxY = double.MinValue,
                panels = panels,
                devices = devices
            };
            // Notes are collected during classification and the chain walk, then written together
            // as NOTE lines just before the end marker.
            var notes = new List<string>();

            foreach (FamilyInstance fi in selected)
            {
                var lp = (LocationPoint)fi.Location;
                double x = lp.Point.X, y = lp.Point.Y;

                if (OneLineDiagram.IsFeederSegment(fi))
                {
                    if (OneLineDiagram.GetFeederPoints(fi, out var p1, out var p2))
                    {
                        // Besides the circuit and the first flag, the structured dump also reads
                        // the OCP and default flags, the connection number and the linked feeder
                        // ids.
                        DMElementInfo seg_inst = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                        ElementId seg_circuit = seg_inst.GetId("idCircuit");
                        bool seg_first = seg_inst.GetBool("IsFirstSegmentFromUpstream");
                        bool seg_ocp = seg_inst.GetBool("IsOCPSegment");
                        bool seg_def = seg_inst.GetBool("IsDefaultSegment");
                        int seg_iconn = seg_inst.GetInt("iConnectionNumber");
                        List<ElementId> seg_link_feeders = seg_inst.GetIdList("Link_Feeder");

                        segments.Add((fi, p1.X, p1.Y, p2.X, p2.Y, seg_circuit, seg_first,
                            (seg_ocp, seg_def, seg_iconn, seg_link_feeders)));
                        state.TrackBounds(p1.X, p1.Y);
                        state.TrackBounds(p2.X, p2.Y);
                        continue;
                    }
                    // A segment whose endpoints can't be read is noted and then falls through to
                    // be classified as a panel or device.
                    notes.Add(string.Format("segment_id={0} note=GetFeederPoints_failed",
                        fi.Id.GetIntValue()));
                }

                // Each panel or device gets its own info lookup for its link lists. The item's
                // location point feeds the bounds.
                if (DistributionEquipment.IsPanel(fi))
                {
                    var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                    var linkDown = info.GetIdList("Link_FeederDownstream");
                    panels.Add((fi, x, y, linkDown));
                }
                else
                {
                    var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                    var linkUp = info.GetIdList("Link_FeederUpstream");
                    var linkDown = info.GetIdList("Link_FeederDownstream");
                    devices.Add((fi, x, y, linkUp, linkDown));
                }
                state.TrackBounds(x, y);
            }

            // Labels are built after classification, so each label matches the item's index in its
            // list and in the entity lines.
            state.idToLabel = new Dictionary<int, string>();
            for (int i = 0; i < panels.Count; i++) state.idToLabel[panels[i].fi.Id.GetIntValue()] = AsciiPanelLabel(i);
            for (int i = 0; i < devices.Count; i++) state.idToLabel[devices[i].fi.Id.GetIntValue()] = AsciiDeviceLabel(i);
            for (int i = 0; i < segments.Count; i++) state.idToLabel[segments[i].fi.Id.GetIntValue()] = AsciiSegmentLabel(i);

            Log("## DMLAYOUT v1 ##");
            Log(string.Format("VIEW name=\"{0}\" id={1} type={2}",
                doc.ActiveView.Name,
                doc.ActiveView.Id.GetIntValue(),
                doc.ActiveView.ViewType));
            Log(string.Format("SELECTION total={0} panels={1} devices={2} segments={3} unknown={4}",
                selected.Count,
                panels.Count,
                devices.Count,
                segments.Count,
                unknown.Count));
            // The bounds are written only when at least one point was tracked; otherwise they
            // would still hold the inverted seed values.
            if (panels.Count + devices.Count + segments.Count > 0)
            {
                Log(string.Format("BOUNDS xMin={0:0.0000} xMax={1:0.0000} yMin={2:0.0000} yMax={3:0.0000}",
                    state.minX, state.maxX, state.minY, state.maxY));
            }
            // Logs the argument as given. The tolerance used for matching is set further down,
            // where non-positive values are replaced by 1e-3.
            Log(string.Format("EPSILON coincidence={0:0.0000}", coincidenceEpsilonFt));

            // Entities
            for (int i = 0; i < panels.Count; i++)
            {
                var p = panels[i];
                string fam = p.fi.Symbol?.Family?.Name ?? "";
                string typ = (p.fi.Symbol as FamilySymbol)?.Name ?? "";
                string nm = p.fi.Name ?? "";
                Log(string.Format("PANEL {0} id={1} x={2:0.0000} y={3:0.0000} name=\"{4}\" family=\"{5}\" type=\"{6}\" linkDown={7}",
                    AsciiPanelLabel(i),
                    p.fi.Id.GetIntValue(), p.x, p.y, nm, fam, typ,
                    state.FormatRefs(p.linkDown)));
            }
            for (int i = 0; i < devices.Count; i++)
            {
                var d = devices[i];
                string fam = d.fi.Symbol?.Family?.Name ?? "";
                string typ = (d.fi.Symbol as FamilySymbol)?.Name ?? "";
                string nm = d.fi.Name ?? "";
                Log(string.Format("DEVICE {0} id={1} x={2:0.0000} y={3:0.0000} name=\"{4}\" family=\"{5}\" type=\"{6}\" linkUp={7} linkDown={8}",
                    AsciiDeviceLabel(i),
                    d.fi.Id.GetIntValue(), d.x, d.y, nm, fam, typ,
                    state.FormatRefs(d.linkUp), state.FormatRefs(d.linkDown)));
            }
            for (int i = 0; i < segments.Count; i++)
            {
                var s = segments[i];
                double dx = s.x2 - s.x1;
                double dy = s.y2 - s.y1;
                double len = Math.Sqrt(dx * dx + dy * dy);
                double ang = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                // A null or invalid circuit prints as "invalid", and the name lookup is skipped in
                // that case.
                string cact = s.idCircuit == null || s.idCircuit == ElementId.InvalidElementId
                    ? "invalid" : s.idCircuit.GetIntValue().ToString();
                string cact_name = "";
                if (s.idCircuit != null && s.idCircuit != ElementId.InvalidElementId)
                {
                    var cs = doc.GetElement(s.idCircuit) as ElectricalSystem;
                    if (cs != null) cact_name = cs.Name ?? "";
                }
                // Link lists are shown through ResolveRef, so each id appears as a label with its
                // id or as ext: with its id.
                Log(string.Format("SEGMENT {0} id={1} circuit={2} circuitName=\"{3}\" first={4} ocp={5} defaultSeg={6} iConn={7} p1=({8:0.0000},{9:0.0000}) p2=({10:0.0000},{11:0.0000}) len={12:0.0000} angDeg={13:0.00} linkFeeder={14}",
                    AsciiSegmentLabel(i),
                    s.fi.Id.GetIntValue(),
                    cact, cact_name,
                    s.isFirst,
                    s.ext.isOCP, s.ext.isDefault, s.ext.iConn,
                    s.x1, s.y1, s.x2, s.y2, len, ang,
                    state.FormatRefs(s.ext.linkFeeders)));
            }

            // Coincidences + chain-joint/cross-circuit detection across every entity location.
            state.eps = (coincidenceEpsilonFt > 0) ? coincidenceEpsilonFt : 1e-3;
            // The buckets are rebuilt on every call, after eps is set, because KeyOf depends on
            // eps.
            state.buckets = new Dictionary<(long, long), List<(string Label, double X, double Y, int KindRank, int CircuitKey)>>();

            // Kind ranks are 0 for a panel, 1 for a device and 2 for a segment endpoint.
            // Non-segments use circuit key -1, and segments without a circuit use -2, so those
            // count as one separate circuit.
            for (int i = 0; i < panels.Count; i++)
                state.Bucket(AsciiPanelLabel(i), panels[i].x, panels[i].y, 0, -1);
            for (int i = 0; i < devices.Count; i++)
                state.Bucket(AsciiDeviceLabel(i), devices[i].x, devices[i].y, 1, -1);
            for (int i = 0; i < segments.Count; i++)
            {
                var s = segments[i];
                int ck = (s.idCircuit == null || s.idCircuit == ElementId.InvalidElementId)
                    ? -2 : s.idCircuit.GetIntValue();
                // Each segment adds both of its endpoints, tagged .p1 and .p2, so joints between
                // segments show up as shared buckets.
                state.Bucket(AsciiSegmentLabel(i) + ".p1", s.x1, s.y1, 2, ck);
                state.Bucket(AsciiSegmentLabel(i) + ".p2", s.x2, s.y2, 2, ck);
            }

            // Sorting by key makes the COINCIDENCE lines appear in a repeatable X-then-Y order.
            foreach (var kv in state.buckets.OrderBy(b => b.Key.Item1).ThenBy(b => b.Key.Item2))
            {
                var entries = kv.Value;
                // A lone segment endpoint is reported as isolated. A lone panel or device is not
                // reported at all.
                if (entries.Count < 2)
                {
                    if (entries.Count == 1 && entries[0].KindRank == 2)
                    {
                        Log(string.Format("COINCIDENCE k=isolated p=({0:0.0000},{1:0.0000}) entities=[{2}]",
                            entries[0].X, entries[0].Y, entries[0].Label));
                    }
                    continue;
                }

                // Any panel or device in the bucket makes it a terminus. Otherwise two or more
                // circuit keys make it cross-circuit, and a single key makes it a chain-joint. For
                // example, S001.p2 with S002.p1 on one circuit is a chain-joint.
                bool hasEntity = entries.Any(e => e.KindRank <= 1);
                var distinctCircuits = entries
                    .Where(e => e.KindRank == 2)
                    .Select(e => e.CircuitKey).Distinct().ToList();
                string kind;
                if (hasEntity) kind = "terminus";
                else if (distinctCircuits.Count >= 2) kind = "cross-circuit";
                else kind = "chain-joint";

                // The reported position is that of the first entry in the bucket; the others lie
                // in the same rounded cell.
                double px = entries[0].X, py = entries[0].Y;
                string labels = string.Join(",", entries.Select(e => e.Label));
                Log(string.Format("COINCIDENCE k={0} p=({1:0.0000},{2:0.0000}) entities=[{3}]",
                    kind, px, py, labels));
            }

            // Per-circuit chain walk: follow matching endpoints from the first segment.
            var segsByCircuit = segments
                .Select((s, idx) => (seg: s, idx))
                .Where(t => t.seg.idCircuit != null && t.seg.idCircuit != ElementId.InvalidElementId)
                .OrderBy(t => t.seg.idCircuit.GetIntValue())
                .GroupBy(t => t.seg.idCircuit.GetIntValue())
                .ToList();

            // Segments with a usable circuit are grouped by its integer id. Each tuple keeps its
            // index in the full segment list, so the S### labels match the entity lines.
            foreach (var grp in segsByCircuit)
            {
                // visited holds indices into this group's list, not into the full segment list.
                var visited = new HashSet<int>();
                var ordered = grp.ToList();
                int startIdx = -1;
                // The first flagged segment in selection order starts the walk, even when several
                // are flagged.
                for (int i = 0; i < ordered.Count; i++)
                {
                    if (ordered[i].seg.isFirst) { startIdx = i; break; }
                }
                // Without a flag, the start is the first segment whose p1 lies on a panel
                // location, and a note records the substitution.
                if (startIdx == -1)
                {
                    // Fallback: pick segment whose first endpoint is on a panel.
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        var pi = ordered[i].seg;
                        bool onPanel = panels.Any(p => state.PointsMatch(p.x, p.y, pi.x1, pi.y1));
                        if (onPanel) { startIdx = i; notes.Add(string.Format(
                            "circuit={0} note=no_IsFirstSegmentFromUpstream_flag fallback_first={1}",
                            grp.Key, AsciiSegmentLabel(ordered[i].idx))); break; }
                    }
                }

                string cname = "";
                // The circuit name is looked up by rebuilding an ElementId from the group key. A
                // non-ElectricalSystem result leaves the name empty.
                var circ = doc.GetElement(new ElementId(grp.Key)) as ElectricalSystem;
                if (circ != null) cname = circ.Name ?? "";

                // With no start segment, a CIRCUIT line with an empty chain is still written so
                // that every circuit appears once.
                if (startIdx == -1)
                {
                    Log(string.Format("CIRCUIT id={0} name=\"{1}\" segCount={2} chain=[] chainBreak=true startPt=none endPt=none path=[]",
                        grp.Key, cname, ordered.Count));
                    notes.Add(string.Format("circuit={0} note=no_start_segment_found", grp.Key));
                    continue;
                }

                var chain_labels = new List<string>();
                var path_points = new List<(double x, double y)>();

                // The walk tracks the current segment's far end (curX2, curY2). The path begins
                // with both endpoints of the start segment.
                int curr = startIdx;
                double curX1 = ordered[curr].seg.x1, curY1 = ordered[curr].seg.y1;
                double curX2 = ordered[curr].seg.x2, curY2 = ordered[curr].seg.y2;
                visited.Add(curr);
                chain_labels.Add(AsciiSegmentLabel(ordered[curr].idx));
                path_points.Add((curX1, curY1));
                path_points.Add((curX2, curY2));

                bool breakDetected = false;
                while (true)
                {
                    int next = -1;
                    bool nextIsReversed = false;
                    int forks = 0;
                    // Each pass scans every unvisited segment for one touching the current far
                    // end. A match on its p1 means it runs forward; a match on its p2 means it is
                    // stored reversed.
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        if (visited.Contains(i)) continue;
                        var s = ordered[i].seg;
                        if (state.PointsMatch(s.x1, s.y1, curX2, curY2))
                        {
                            if (next == -1) { next = i; nextIsReversed = false; }
                            forks++;
                        }
                        else if (state.PointsMatch(s.x2, s.y2, curX2, curY2))
                        {
                            if (next == -1) { next = i; nextIsReversed = true; }
                            forks++;
                        }
                    }
                    // At a fork the walk follows the first match only. The other branches remain
                    // unvisited and are later reported as orphans.
                    if (forks > 1)
                    {
                        notes.Add(string.Format(
                            "circuit={0} note=chain_fork at=({1:0.0000},{2:0.0000}) fork_count={3}",
                            grp.Key, curX2, curY2, forks));
                    }
                    // The walk ends when no unvisited segment touches the current end. Marking
                    // segments visited also keeps a closed loop from cycling forever.
                    if (next == -1) break;

                    visited.Add(next);
                    chain_labels.Add(AsciiSegmentLabel(ordered[next].idx));
                    var s2 = ordered[next].seg;
                    // For a forward segment, its p2 becomes the new far end and is appended to the
                    // path.
                    if (!nextIsReversed)
                    {
                        curX1 = s2.x1; curY1 = s2.y1; curX2 = s2.x2; curY2 = s2.y2;
                        path_points.Add((curX2, curY2));
                    }
                    else
                    {
                        // Segment is stored end-to-start relative to the walk direction.
                        curX1 = s2.x2; curY1 = s2.y2; curX2 = s2.x1; curY2 = s2.y1;
                        path_points.Add((curX2, curY2));
                        notes.Add(string.Format("circuit={0} note=segment_stored_reversed seg={1}",
                            grp.Key, AsciiSegmentLabel(ordered[next].idx)));
                    }
                }

                // The break flag depends only on unreached segments; a fork alone does not set it.
                if (visited.Count < ordered.Count)
                {
                    breakDetected = true;
                    var missing = ordered.Where((t, idx) => !visited.Contains(idx))
                        .Select(t => AsciiSegmentLabel(t.idx)).ToList();
                    notes.Add(string.Format("circuit={0} note=orphan_segments segs=[{1}]",
                        grp.Key, string.Join(",", missing)));
                }

                // The path holds at least the two start points by now; the zero defaults only
                // guard an empty list.
                double firstX = path_points.Count > 0 ? path_points[0].x : 0;
                double firstY = path_points.Count > 0 ? path_points[0].y : 0;
                double lastX = path_points.Count > 0 ? path_points[path_points.Count - 1].x : 0;
                double lastY = path_points.Count > 0 ? path_points[path_points.Count - 1].y : 0;
                // Reports which panels or devices sit at each end of the walked path, for example
                // "[P01]" at the start and "[D03]" at the end.
                string startRefs = state.TouchingRefAt(firstX, firstY);
                string endRefs = state.TouchingRefAt(lastX, lastY);
                string pathText = string.Join(",", path_points.Select(p => string.Format("({0:0.0000},{1:0.0000})", p.x, p.y)));

                Log(string.Format("CIRCUIT id={0} name=\"{1}\" segCount={2} chain=[{3}] chainBreak={4} startPt=({5:0.0000},{6:0.0000}) endPt=({7:0.0000},{8:0.0000}) startTouches={9} endTouches={10} path=[{11}]",
                    grp.Key, cname, ordered.Count,
                    string.Join(",", chain_labels), breakDetected,
                    firstX, firstY, lastX, lastY, startRefs, endRefs, pathText));
            }

            // Segments that did not get an idCircuit, can't form a chain.
            var unassigned = segments
                .Select((s, i) => (seg: s, idx: i))
                .Where(t => t.seg.idCircuit == null || t.seg.idCircuit == ElementId.InvalidElementId)
                .ToList();
            // Segments without a circuit are excluded from the chain walk and are all listed in
            // one note.
            if (unassigned.Count > 0)
                notes.Add("note=segments_without_idCircuit segs=[" + string.Join(",",
                    unassigned.Select(t => AsciiSegmentLabel(t.idx))) + "]");

            // Notes come out in the order they were added: unreadable segments first, then
            // per-circuit notes, then unassigned segments.
            foreach (var note in notes)
                Log("NOTE " + note);
            // The end marker closes the block that the header line opened.
            Log("## END DMLAYOUT ##");
        }
    }
}
