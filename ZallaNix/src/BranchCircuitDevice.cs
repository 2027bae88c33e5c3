/*
 * Decides whether a family instance appears on the one-line diagram, and gathers every family
 * instance from five electrical and equipment categories in a document. DisplayOnOneLine checks
 * the instance-level setting first and then the equipment default on the type. FindAllDevices runs
 * one category-filtered collector per category.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZallaNix
{
    #region BranchCircuitDevice
    public class BranchCircuitDevice
    {
        #region DisplayOnOneLine
        public static bool DisplayOnOneLine(FamilyInstance fi)
        {
            DMElementInfo fii = ElementInfo.GetFamilyInstanceInfo(fi);
            DMElementInfo fdi = ElementInfo.GetFamilyInfo(fi);

            // Instance
            bool? b;
            // A null result means the instance and family settings leave the choice open, so the
            // code falls through to the type-level default; any non-null value is returned as is.
            b = Circuit.ResolveShowOnOneLine(fii, fi, fdi);
            if (b != null) return (bool)b;

            // Get the Equipment's default
            if (fdi.GetInt("iDeviceType") == FamilyOptions.iDevice_equipment)
            {
                // Equipment defines its defaults on the symbol, not the family instance
                EquipmentSizingInfo esi = new EquipmentSizingInfo();
                esi.Get(fi.Symbol);
                return esi.bDisplayOnOneLine;
            }

            // A family that is not equipment and has no instance setting is kept off the one-line.
            return false;
        }
        #endregion

        #region FindAllDevices
        public static List<FamilyInstance> FindAllDevices(Document doc)
        {
            List<FamilyInstance> outputList = new List<FamilyInstance>();

            List<BuiltInCategory> categories = new List<BuiltInCategory>();
            categories.Add(BuiltInCategory.OST_ElectricalFixtures);
            categories.Add(BuiltInCategory.OST_LightingDevices);
            categories.Add(BuiltInCategory.OST_LightingFixtures);
            categories.Add(BuiltInCategory.OST_MechanicalEquipment);
            categories.Add(BuiltInCategory.OST_SpecialityEquipment);

            // Each element has a single category, so no instance is added twice, and the list is
            // grouped by category in this order.
            foreach (BuiltInCategory bic in categories)
            {
                FilteredElementCollector fec = new FilteredElementCollector(doc);
                fec.OfCategory(bic);
                fec.OfClass(typeof(FamilyInstance));

                foreach (FamilyInstance fi in fec.ToElements())
                {
                    outputList.Add(fi);
                }
            }

            return outputList;
        }
        #endregion
    }
    #endregion
}
