/*
 * Sets up the one-line graphic linked to a piece of distribution equipment. The first method only
 * refreshes panel and feeder parameters, and only for panels. The second method can first
 * recalculate fault, arc flash and voltage drop for a panel, then update its parameters. It then
 * compares the instance's graphic file with the standard graphic for the equipment's count of
 * downstream panels. If they match, it clears the stored Graphic_File value.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static ZallaNix.GenerateSingleLine.GenerateSettings;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public static void LinkNewGraphicToDistributionEquipmentImpl(FamilyInstance fiModel)
        {
            // Equipment that is not a panel is left untouched.
            if (DistributionEquipment.IsPanel(fiModel))
                DistributionEquipment.UpdatePanelAndFeederParameters(fiModel);
        }

        public static void InitOneLineInstanceImpl(FamilyInstance fiOneLine, FamilyInstance fiModel, int Graphic_GroupId, string Graphic_File, bool bCalculate)
        {
            if (bCalculate)
            {
                // Both upstream-panel caches are cleared before any calculation runs, so that
                // results cached by an earlier run are not reused.
                VoltageDrop.CalculateUpstreamPanelFactoryClearCache();
                Fault.CalculateUpstreamPanelFactoryClearCache();

                // dummy is only passed by reference to the calculations; its value is never read
                // here.
                bool dummy = false;
                if (DistributionEquipment.IsPanel(fiModel))
                {
                    // Arc flash is calculated only when the fault calculation returns true, and
                    // the TimeCurrentCurve is disposed straight afterwards.
                    if (Fault.Calculate(fiModel, true, ref dummy))
                    {
                        using (TimeCurrentCurve tcc = new TimeCurrentCurve())
                        {
                            ArcFlash.Calculate(fiModel, tcc, ref dummy);
                        }
                    }

                    // Voltage drop runs whatever the fault result was, and UpdatePanelParameters
                    // is called after all the calculations.
                    VoltageDrop.Calculate(fiModel, ref dummy);

                    DistributionEquipment.UpdatePanelParameters(fiModel);
                }
            }

            // Reset to "default" if using the standard graphic
            DMElementInfo eD = ElementInfo.GetDocumentInfo(fiModel);
            // bUseNew is true when the document's OLD_default_graphics value equals
            // Options.iOLD_default_graphics_OneLine; it is passed on to the settings constructor.
            bool bUseNew = eD.GetInt("OLD_default_graphics") == Options.iOLD_default_graphics_OneLine;
            GenerateOneLineFamilySettings ss = new GenerateOneLineFamilySettings(eD, bUseNew);
            List<FamilyInstance> panels = DistributionEquipment.FindDownstreamPanels(fiModel, DistributionEquipment.SortOrder.equipmentName, true);
            // The standard name depends on the downstream panel count: 0 uses Panel0Graphic, 1
            // uses Panel1Graphic, and 2 or more use Panel2Graphic. For example, with three
            // downstream panels Graphic_File is compared with Panel2Graphic.
            bool isCustomFileName = Graphic_File != ss.Panel0Graphic;
            if (panels.Count == 1)
                isCustomFileName = Graphic_File != ss.Panel1Graphic;
            else if (panels.Count >= 2)
                isCustomFileName = Graphic_File != ss.Panel2Graphic;

            // When the file equals the standard name, the stored value is set to an empty string
            // and saved, so the instance no longer holds an explicit file name.
            if (!isCustomFileName)
            {
                DMElementInfo iOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiOneLine);
                iOneLine.SetString("Graphic_File", "");
                iOneLine.SaveDuringTransaction();
            }
        }
    }
}
