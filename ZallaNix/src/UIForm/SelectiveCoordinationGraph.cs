/*
 * Lets the user pick a selective coordination graph, finds the family instance it was drawn for,
 * and opens the breaker curve dialog for that device's trip size. The view model's constructor
 * arguments depend on the graph's equipment type and, for panels, on its connection type. The work
 * runs inside one transaction group that is assimilated, so the dialog's edits and the graph
 * redraw undo as a single step.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm;

public class SelectiveCoordinationGraph
{
    public static void updateSelectiveCoordinationCurve(UIDocument uidoc, String commandName)
    {
        Document doc = uidoc.Document;
        //Select Selective Coordination Graph
        Element e = TimeCurrentCurve.SelectCoordinationCurve("Select selective coordination graph", uidoc);
        // The view is captured before the dialog opens, so the redraw targets the view that was
        // active when the graph was selected.
        View v = doc.ActiveView;

        if (e != null)
        {
            //Get Information from Selective Coordination Graph
            SCGInfo info = TimeCurrentCurve.GetCurveInfo(e);
            Element elem = info != null ? doc.GetElement(info.Id) : null;
            FamilyInstance et = elem as FamilyInstance;

            // Both the curve info and a FamilyInstance for its Id are needed; otherwise no group
            // is started and no dialog opens.
            if (info != null && et != null)
            {
                using var tg = new TransactionGroup(doc, commandName);
                tg.Start();
                using (TimeCurrentCurve tcc = new TimeCurrentCurve())
                {
                    bool isSuccessful = true;
                    SelectBreakerCurveViewModel viewModel = null;
                    if (info.TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Equipment)
                    {
                        // Plain equipment passes false for the integrated breaker flag and index
                        // 1, and takes its size from the breaker size.
                        viewModel = new SelectBreakerCurveViewModel(doc, et, tcc,
                            Device.GetBreakerSize(et, ref isSuccessful), false, 1);
                    }
                    else if (info.TimeCurrentCurveInfo.eType == TCCInfo.EquipmentType.Panel)
                    {
                        bool showIntegratedBreaker = true;
                        int i = 1;
                        int iSize = 0;
                        // Main keeps index 1 and hides the integrated breaker, while OCP1 and OCP2
                        // select feeder 1 or 2. Any other connection type leaves size 0, index 1
                        // and the integrated breaker shown.
                        if (info.TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.Main)
                        {
                            showIntegratedBreaker = false;
                            iSize = DistributionEquipment.GetMainDisconnectTrip(et, ref isSuccessful);
                        }
                        else if (info.TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP1)
                        {
                            i = 1;
                            iSize = DistributionEquipment.GetFeederOCPTrip(et, 1, ref isSuccessful);
                        }
                        else if (info.TimeCurrentCurveInfo.cType == TCCInfo.ConnectionType.OCP2)
                        {
                            i = 2;
                            iSize = DistributionEquipment.GetFeederOCPTrip(et, 2, ref isSuccessful);
                        }

                        viewModel = new SelectBreakerCurveViewModel(doc, et, tcc,
                            iSize, showIntegratedBreaker, i);
                    }

                    // If the curve model is not ready, no dialog is shown, but the group is still
                    // assimilated.
                    if (viewModel.CurveModel.IsReady)
                    {
                        SelectBreakerCurve win = new SelectBreakerCurve(viewModel);
                        win.ShowDialog();
                        // The graph is redrawn after the dialog closes, whether it was confirmed
                        // or cancelled.
                        TimeCurrentCurve.UpdateGraph(v, e, true);
                    }
                }

                // This runs after tcc is disposed and merges every transaction committed inside
                // the group into one undo entry.
                tg.Assimilate();
            }
        }
    }
}
