/*
 * Defines helper types for the one-line diagram code. DevicesInWay merges a core overlap box with
 * optional start and end boxes into four variants, and GetOverlap picks one of them by two flags.
 * LevelOutline searches a level for an empty 100 by 100 square spanning up to the next level. It
 * runs that search behind a progress dialog and stores the found corners in the level's info. Also
 * defined are a comparer that orders bounding boxes, a failure preprocessor that records
 * transaction failure messages, and small constant and enum types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI.Events;

using ZallaNix;
using ZallaNix.UIForm;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {

        public partial class DevicesInWay
        {
            /// <summary>
            /// Chooses among the boxes prepared by SetOverlaps: both flags give OverlapAll, one
            /// flag gives OverlapStart or OverlapEnd, and neither gives the bare Overlap. It
            /// returns whatever those properties currently hold, including null if SetOverlaps left
            /// them unset.
            /// </summary>
            public BoundingBoxXYZ GetOverlap(bool checkOverlapStart, bool checkOverlapEnd)
            {
                if(checkOverlapStart && checkOverlapEnd)
                {
                    return OverlapAll;
                }
                else if(checkOverlapStart)
                {
                    return OverlapStart;
                }
                else if(checkOverlapEnd)
                {
                    return OverlapEnd;
                }

                return Overlap;
            }

            /// <summary>
            /// Builds the combined boxes with DMUtil.Union: OverlapAll covers overlap, start and
            /// end; OverlapStart covers overlap and start; OverlapEnd covers overlap and end. Null
            /// inputs are skipped. If all three are null, OverlapAll is not assigned here and keeps
            /// any earlier value.
            /// </summary>
            public void SetOverlaps(BoundingBoxXYZ overlap, BoundingBoxXYZ start, BoundingBoxXYZ end)
            {
                Overlap = DMUtil.Copy(overlap);
                ContainsStart = DMUtil.Copy(start);
                ContainsEnd = DMUtil.Copy(end);

                // Each combined box starts from the core overlap and is then grown by whichever
                // end boxes exist.
                if(overlap != null)
                {
                    OverlapAll = DMUtil.Copy(overlap);
                    OverlapStart = DMUtil.Copy(overlap);
                    OverlapEnd = DMUtil.Copy(overlap);

                    if(start != null)
                    {
                        DMUtil.Union(OverlapAll, start);
                        DMUtil.Union(OverlapStart, start);
                    }

                    if(end != null)
                    {
                        DMUtil.Union(OverlapAll, end);
                        DMUtil.Union(OverlapEnd, end);
                    }
                }
                else
                {
                    // With no core overlap, the start and end variants come from their own box
                    // alone, and OverlapAll comes from whichever end boxes are present.
                    OverlapStart = DMUtil.Copy(start);
                    OverlapEnd = DMUtil.Copy(end);

                    if(start != null)
                    {
                        if(end != null)
                        {
                            OverlapAll = DMUtil.Copy(start);
                            DMUtil.Union(OverlapAll, end);
                        }
                        else
                        {
                            OverlapAll = DMUtil.Copy(start);
                        }
                    }
                    else if(end != null)
                    {
                        OverlapAll = DMUtil.Copy(end);
                    }
                }
            }
        }

        /// <summary>
        /// Holds one level and the empty search region found on it. FindOutline drives DoWork
        /// through the progress dialog, and DoWork fills outline.
        /// </summary>
        private class LevelOutline
        {
            public LevelOutline(Level l)
            {
                level = l;
                outline = null;
                WarningMessage = "Searching for empty space on " + level.Name + " to insert equipment. Please wait." +
                    "\n\nSearch time depends on project size. Search will only occur once per level.";
                progressBar = null;
            }
            private string WarningMessage { get; set; }
            private Level level { get; set; }
            public Outline outline { get; set; }

            private DMProgressBar progressBar { get; set; }

            /// <summary>
            /// DoWork runs inside the progress dialog. If it was cancelled, outline stays null and
            /// nothing is written to the level info. Otherwise the corners are stored as X1..Z2
            /// with the DoesOutlineExist flag and saved.
            /// </summary>
            public void FindOutline()
            {
                progressBar = new DMProgressBar(WarningMessage, new DMProgressBar.DoWorkDelegate(DoWork));
                progressBar.ShowDialog();

                if(outline != null)
                {
                    DMElementInfo info = ElementInfo.GetLevelInfo(level);
                    XYZ minPoint = outline.MinimumPoint;
                    XYZ maxPoint = outline.MaximumPoint;
                    info.SetDouble("X1", minPoint.X);
                    info.SetDouble("Y1", minPoint.Y);
                    info.SetDouble("Z1", minPoint.Z);
                    info.SetDouble("X2", maxPoint.X);
                    info.SetDouble("Y2", maxPoint.Y);
                    info.SetDouble("Z2", maxPoint.Z);
                    info.SetBool("DoesOutlineExist", true);
                    info.SaveDuringTransaction();
                }
            }

            /// <summary>
            /// Searches for a square region of 100 units in X and Y, from this level's elevation up
            /// to the next level's, that no element of any checked category intersects. Cancelling
            /// at any check returns with outline still null.
            /// </summary>
            private void DoWork(DMProgressBar progressbar)
            {
                Document document = level.Document;

                double zMin = level.Elevation;
                double zMax = level.Elevation;

                FilteredElementCollector collector = new FilteredElementCollector(document);
                collector.OfClass(typeof(Level));
                // Takes the lowest level above this one. If no level is higher, zMax stays equal
                // to zMin and is set 100 above below.
                foreach(Element element in collector.ToElements())
                {
                    Level l = (Level)element;
                    // zMax == zMin means no higher level has been found yet. For example, from a
                    // level at 0 with other levels at 24 and 12, zMax becomes 24 and then 12,
                    // because 12 is below the current candidate.
                    if(l.Elevation > zMin && (zMax == zMin || l.Elevation < zMax))
                    {
                        zMax = l.Elevation;
                    }

                    if(progressBar.Cancel)
                    {
                        return;
                    }
                }

                if(zMax == zMin) zMax = level.Elevation + 100;

                // Categories left out of the emptiness test; for these OfCategory is never applied
                // and the collector goes unused.
                List<BuiltInCategory> skipBuiltInCategory = new List<BuiltInCategory>() {
                                                           
                                                            BuiltInCategory.OST_StickSymbols_Obsolete_IdInWrongRange,
                                                            BuiltInCategory.OST_WallRefPlanes_Obsolete_IdInWrongRange,
                                                            BuiltInCategory.OST_Mass_Obsolete_IdInWrongRange,
                                                            BuiltInCategory.OST_MassFloor_Obsolete_IdInWrongRange,
                                                            BuiltInCategory.OST_MassSurface_Obsolete_IdInWrongRange,
                                                            BuiltInCategory.OST_MassTags_Obsolete_IdInWrongRange, 
                                                            BuiltInCategory.INVALID,
                                                            };

                DMElementInfo info = ElementInfo.GetLevelInfo(level);
                // x stays 0 and y starts at -100, so the first square tested is (0,0)-(100,100),
                // then (0,100)-(100,200), and so on along +Y. The loop ends only when an empty
                // square is found or the search is cancelled.
                int x = 0;
                int y = -100;
                while(outline == null) 
                {
                    y += 100;
                    XYZ corner1 = new XYZ(x, y, zMin);
                    XYZ corner2 = new XYZ(x + 100, y + 100, zMax);
                    Outline o = new Outline(corner1, corner2);
                    BoundingBoxIntersectsFilter f = new BoundingBoxIntersectsFilter(o);

                    bool b_isEmpty = true;
                    // Each category gets its own collector. The first category with any element
                    // intersecting the square marks it occupied and skips the remaining
                    // categories.
                    foreach(BuiltInCategory category in Enum.GetValues(typeof(BuiltInCategory)))
                    {
                        var Collector = new FilteredElementCollector(document);

                        if(!skipBuiltInCategory.Contains(category))
                        {
                            Collector.OfCategory(category);

                            if(Collector.WherePasses(f).ToElements().Count() > 0)
                            {
                                b_isEmpty = false;
                                break;
                            }
                        }

                        if(progressBar.Cancel)
                        {
                            return;
                        }
                    }

                    if(b_isEmpty)
                    {
                        outline = o;
                    }
                }
            }
        }

        /// <summary>
        /// Fixed integer codes exposed as static read-only properties: 0, 1 and 2.
        /// </summary>
        public class OneLineFieldValue
        {
            static public int iDefault { get { return 0; } }
            static public int iCustom { get { return 1; } }
            static public int iProject { get { return 2; } }
        }

        /// <summary>
        /// Returns the comparison of the top left corner of two BoudingBoxXYZs. 
        /// The top left corner is relative to the starting point of the camera which is the lower left corner. 
        /// Using the top left corner of the bounding boxes is more likely to provide a reasonable comparison result than treating 
        /// the bounding boxes as a whole.
        /// Ties are broken by the bottom right corner.
        /// -1 if the left bounding box top left corner is "less than" the right bounding box top left corner.
        ///  1 if the left bounding box top left corner is "greater than" the right bounding box top left corner.
        ///  0 if both corners of the bounding boxes are "equal".
        /// </summary>
        public class BoundingBoxComparer : IComparer<BoundingBoxXYZ>
        {
            public int Compare(BoundingBoxXYZ left, BoundingBoxXYZ right)
            {
                return OverlapCompare(left, right);
            }
            /// <summary>
            /// Orders boxes by Min.X ascending, then Max.Y descending, then Min.Y descending, then
            /// Max.X ascending. For example, with equal Min.X, a box with Max.Y 10 sorts before one
            /// with Max.Y 8. Coordinates are compared exactly, with no tolerance.
            /// </summary>
            static public int OverlapCompare(BoundingBoxXYZ left, BoundingBoxXYZ right)
            {
                if(left.Min.X < right.Min.X)
                {
                    return -1;
                }
                else if(left.Min.X > right.Min.X)
                {
                    return 1;
                }

                if(left.Max.Y > right.Max.Y)
                {
                    return -1;
                }
                else if(left.Max.Y < right.Max.Y)
                {
                    return 1;
                }

                if(left.Min.Y != right.Min.Y)
                {
                    return left.Min.Y > right.Min.Y ? -1 : 1;
                }

                if(left.Max.X != right.Max.X)
                {
                    return left.Max.X < right.Max.X ? -1 : 1;
                }

                return 0;
            }
        }

        /// <summary>
        /// Records each failure raised during a transaction as "severity: description". It returns
        /// Continue without resolving or deleting anything, so Revit handles the failures in its
        /// usual way.
        /// </summary>
        internal sealed class FailureObserver : IFailuresPreprocessor
        {
            public readonly List<string> Messages = new List<string>();
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach(FailureMessageAccessor fma in fa.GetFailureMessages())
                {
                    string message;
                    // Falls back to a placeholder if reading the description throws, so one bad
                    // message does not stop the rest from being recorded.
                    try { message = fma.GetDescriptionText(); }
                    catch { message = "(no description)"; }
                    Messages.Add(fma.GetSeverity().ToString() + ": " + message);
                }

                return FailureProcessingResult.Continue;
            }

            /// <summary>
            /// Registers this observer on the transaction by writing the modified options back.
            /// This must happen before the transaction commits for its failures to be seen.
            /// </summary>
            public void Attach(Transaction t)
            {
                FailureHandlingOptions options = t.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(this);

                t.SetFailureHandlingOptions(options);
            }
        }


        /// <summary>
        /// Create is the first member, so it is the value of an uninitialised CopyType.
        /// </summary>
        public enum CopyType
        {
            Create,
            Place,
            Link
        }

        /// <summary>
        /// None is the first member, so it is the value of an uninitialised EndSecondaryDirection.
        /// </summary>
        public enum EndSecondaryDirection
        {
            None,
            Up,
            Down,
            Left,
            Right
        }

    }

}
