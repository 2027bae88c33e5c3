/*
 * Writes some one-line detail parameters specially during a parameter transfer. For the panel
 * total area parameter, the voltage system name is written to the distribution system parameter.
 * For total connected current, the secondary voltage system name is written to the secondary
 * distribution system parameter. It returns true for these two cases and false for any other
 * parameter.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public static bool TransferDataImpl_Equipment(FamilyInstance fiModel, Element oneLineDetail, InternalDefinition internalD,
            ref Parameter pOneLine)
        {
            // The built-in id of the source parameter chooses which detail parameter is written.
            switch (internalD.BuiltInParameter)
            {
                case BuiltInParameter.RBS_ELEC_PANEL_TOTALAREA_PARAM:
                    if (fiModel != null)
                    {
                        DistributionSysType dst = DistributionEquipment.GetVoltageSystem(fiModel);
                        if (dst != null)
                        {
                            pOneLine = oneLineDetail.get_Parameter(DMP.DMER_Distribution_System);
                            if (pOneLine != null && !pOneLine.IsReadOnly)
                            {
                                // The system name is passed through DMLicense.DemoValue before
                                // being set.
                                pOneLine.Set(DMLicense.DemoValue(DMP.DMER_Distribution_System, dst.Name));
                                // After a successful write pOneLine is set to null. If the
                                // parameter is missing or read-only, pOneLine keeps the looked-up
                                // value.
                                pOneLine = null;
                            }
                        }
                    }
                    break;

                case BuiltInParameter.RBS_ELEC_PANEL_TOTALCONNECTEDCURRENT_PARAM:
                    if (fiModel != null)
                    {
                        DistributionSysType dst = DistributionEquipment.GetSecondaryVoltageSystem(fiModel);
                        if (dst != null)
                        {
                            pOneLine = oneLineDetail.get_Parameter(DMP.DMER_Secondary_Distribution_System);
                            if (pOneLine != null && !pOneLine.IsReadOnly)
                            {
                                pOneLine.Set(DMLicense.DemoValue(DMP.DMER_Secondary_Distribution_System, dst.Name));
                                pOneLine = null;
                            }
                        }
                    }
                    break;

                default:
                    // false means this parameter gets no special handling here.
                    return false;
            }

            // true is returned for both handled cases, even when fiModel is null or no system was
            // found and nothing was written.
            return true;
        }
    }
}
