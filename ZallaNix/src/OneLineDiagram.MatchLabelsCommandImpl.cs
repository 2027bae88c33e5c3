/*
 * Copies labels from one one-line element to others the user picks. The user first picks a source,
 * which is either a device or a feeder. Then the user picks targets in a loop until a pick returns
 * null. Each target must be the same kind as the source, as shown by the bOneLineDevice or
 * bOneLineFeeder flag in its stored info, before MatchLabels is called. All changes happen inside
 * one TransactionGroup named after the command.
 */
using Autodesk.Revit.UI.Events;
using Point = System.Drawing.Point;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public static void MatchLabelsCommandImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View activeView = doc.ActiveView;

            // If the source pick fails, the method returns before any transaction group is
            // started.
            if (!SelectOneLineElement("Select riser diagram device to copy labels from:", uidoc,
                                           out FamilyInstance fiDevice, out FamilyInstance fiFeeder))
                return;

            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();

                bool bContinue = true;
                string strMessage = "Select " + ViewLabelName + " diagram equipment to copy labels to:";
                // The prompt asks for a feeder whenever a source feeder was returned; otherwise it
                // asks for equipment.
                if (fiFeeder != null)
                    strMessage = "Select " + ViewLabelName + " diagram feeder to copy labels to:";

                // The loop ends only when SelectElement returns null. A pick that is not a
                // one-line element shows a message and loops again.
                while (bContinue)
                {
                    Element e = DMUtil.SelectElement(strMessage, uidoc);

                    if (e != null)
                    {
                        FamilyInstance fiD = DMUtil.GetFamilyInstanceFromElement(e);
                        if (fiD == null || !fiD.IsValidObject)
                        {
                            DMUtil.MessageBox("Selected element is not a " + ViewLabelName + " diagram element.");
                            continue;
                        }

                        DMElementInfo eFi = ElementInfo.GetOneLineInstanceDeviceInfo(fiD);
                        // fiDevice is tested before fiFeeder, so if both came back set, equipment
                        // matching is used.
                        if (fiDevice != null)
                        {
                            if (eFi.GetBool("bOneLineDevice"))
                                MatchLabels(fiDevice, fiD);
                            else
                                DMUtil.MessageBox("Selected item in not a piece of equipment.");
                        }
                        else if (fiFeeder != null)
                        {
                            if (eFi.GetBool("bOneLineFeeder"))
                                MatchLabels(fiFeeder, fiD);
                            else
                                DMUtil.MessageBox("Selected item in not a feeder.");
                        }
                    }
                    else
                        bContinue = false;
                }

                // Assimilate merges every change made by MatchLabels during the loop into one undo
                // entry named commandName.
                tg.Assimilate();
            }
        }
    }
}
