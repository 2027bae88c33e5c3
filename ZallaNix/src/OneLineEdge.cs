/*
 * Plain data records: an edge from a downstream panel to up to two upstream panels with their
 * feeder circuits and a feeder number, and a parameter paired with its name.
 */
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Electrical;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows;

namespace ZallaNix
{
    class OneLineEdge
    {
        public FamilyInstance downstreamPanel;
        public FamilyInstance upstreamPanel1;
        public FamilyInstance upstreamPanel2;
        public ElectricalSystem feeder1;
        public ElectricalSystem feeder2;
        public int feederNumber;
    }
    class ParamPair
    {
        public string sName;
        public Autodesk.Revit.DB.Parameter param;
        /// <summary>
        /// Orders pairs by name alone through DMUtil.StringCompare, so it can be passed to
        /// List.Sort; the parameter plays no part.
        /// </summary>
        public static int Compare(ParamPair left, ParamPair right)
        {
            return DMUtil.StringCompare(left.sName, right.sName);
        }
    }

}
