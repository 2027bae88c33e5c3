/*
 * Slides a bounding box along the X axis past every listed box it overlaps, so it ends in free
 * space; the break on Min.X relies on OverlapBoxes being ordered by ascending Min.X.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.UIForm;
using ElementId = Autodesk.Revit.DB.ElementId;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public static class GenerateUtil
    {
        //Find the empty space
        public static bool FindEmptySpace(ref BoundingBoxXYZ box, out bool boxMoved,
            double offset, DMProgressBar progressBar, List<BoundingBoxXYZ> OverlapBoxes)
        {
            boxMoved = false;
            // Width is captured before any move so the shifted box keeps its original size.
            double width = DMUtil.Width(box);
            foreach (BoundingBoxXYZ bbox in OverlapBoxes)
            {
                //Cancel process
                if (progressBar != null && progressBar.Cancel)
                    return false;
                //bbox not in the space
                if (bbox.Min.X > box.Max.X) break;
                if (bbox.Max.X < box.Min.X) continue;
                //whether space 1 intersects space 2
                if (bbox.Overlaps(box))
                {
                    boxMoved = true;
                    // For example, a box spanning 0 to 4 that overlaps a box ending at 5, with
                    // offset 1, becomes 6 to 10, and later boxes are tested against this new
                    // position.
                    box.Min = new XYZ(bbox.Max.X + offset, box.Min.Y, box.Min.Z);
                    box.Max = new XYZ(box.Min.X + width, box.Max.Y, box.Max.Z);
                }
            }
            // False means only that the user cancelled; boxMoved reports whether the box changed.
            return true;
        }
    }
}
