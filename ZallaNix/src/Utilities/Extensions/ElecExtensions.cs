/*
 * Connects an electrical system to an upstream panel through Revit's SelectPanel. When Revit
 * throws an InvalidOperationException, the failure is classified by substrings of its message and
 * shown to the user as a readable explanation. The method returns true only when the selection
 * succeeded.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using ZallaNix;

namespace ZallaNix.Utilities.Extensions
{
    public static class ElecExtensions
    {
        /// <summary>
        /// Returns false without any message for a null panel. Exceptions other than
        /// InvalidOperationException reach the caller.
        /// </summary>
        public static bool SetPanel(this ElectricalSystem es, FamilyInstance upstreamPanel, FamilyInstance downstreamDevice)
        {
            if (upstreamPanel is null) { return false; }

            try
            {
                es.SelectPanel(upstreamPanel);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
            {
                if (e.Message.Contains("circular"))
                {
                    DMUtil.MessageBox($"Cannot connect to this panel." +
                        $"\n\nThe connection would create a loop in your distribution equipment.");
                }
                else if (e.Message.Contains("enough slots"))
                {
                    DMUtil.MessageBox($"Cannot connect to this panel." +
                        $"\n\nThere are no free circuits to connect to.");
                }
                else if (e.Message.Contains("panel and circuit do not match"))
                {
                    if (es.Voltage == 0)
                    {
                        //There is a known bug in Revit where the voltage on downstream devices appears to be 0.
                        //This is purely an internal issue to Revit, an the underlying value is actually correct despite what the API reports.
                        DMUtil.MessageBoxError($"Cannot connect to to this panel."
                            , $"There is a bug in Revit that causes the voltage on {downstreamDevice.Name} to appear to be 0."
                            + $"\n\nSOLUTION:"
                            + $"\nConnect the device manually using standard Revit commands."
                            + $"\nDraw the feeder using the \"Redraw Feeder\" command."
                            + $"\n\nThis bug has been fixed by Autodesk in Revit 2024.");
                        return false;
                    }
                    else if (DistributionEquipment.GetVoltageSystem(upstreamPanel) is null)
                    {
                        DMUtil.MessageBox($"The distribution system on {upstreamPanel.Name} has not been set."
                            + $"\n\nRevit requires a distribution system in order to make a connection."
                            + $"\n\nSet the distribution system, then try again.");
                        return false;
                    }
                    else
                    {
                        string sDebug = "";
                        // The panel's secondary system is shown in preference to its primary one,
                        // next to the device voltage converted to volts and formatted without
                        // decimals.
                        DistributionSysType dst = DistributionEquipment.GetSecondaryVoltageSystem(upstreamPanel);
                        if (dst is null) dst = DistributionEquipment.GetVoltageSystem(upstreamPanel);
                        if (dst != null)
                        {
                            sDebug = $"\n\n{upstreamPanel.Name} Distribution System: {dst.Name}";
                        }
                        else
                        {
                            sDebug = $"\n\n{upstreamPanel.Name} Distribution System: None";
                        }
                        sDebug += $"\n{downstreamDevice.Name} Voltage: {DMUtil.RevitGetVoltsConversion(es.Voltage).ToString("N0")}V";
                        DMUtil.MessageBox($"Cannot connect to this panel."
                            + $"\n\nVoltages do not match."
                            + sDebug);
                        return false;
                    }
                }
                else
                {
                    DMUtil.MessageBox($"Cannot connect to this panel. Revit reported the following error:"
                        + $"\n\n{e.Message}");
                    return false;
                }
                // The loop and no-free-slot cases reach this return after showing their message.
                return false;
            }
            return true;
        }
    }
}
