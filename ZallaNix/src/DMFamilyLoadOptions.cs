/*
 * Answers Revit's family-load callbacks so that a family already in the project is always
 * reloaded, while the project's existing parameter values are kept.
 */
using Autodesk.Revit.DB;

namespace ZallaNix
{
    #region DMFamilyLoadOptions
    class DMFamilyLoadOptions : IFamilyLoadOptions
    {
        #region OnFamilyFound
        public bool OnFamilyFound(bool familyInUse,
                                    out bool overwriteParameterValues)
        {
            overwriteParameterValues = false;
            return true;
        }
        #endregion

        #region OnSharedFamilyFound
        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse,
                                        out FamilySource source,
                                        out bool overwriteParameterValues
                                        )
        {
            // For nested shared families, the version inside the family being loaded is used.
            source = FamilySource.Family;
            overwriteParameterValues = false;
            return true;
        }
        #endregion
    }
    #endregion
}
