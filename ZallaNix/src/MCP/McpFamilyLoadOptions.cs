/*
 * Answers Revit's family-load prompts by always letting the load overwrite an existing family. It
 * passes the constructor's flag on as the choice of whether parameter values are overwritten too.
 */
using Autodesk.Revit.DB;

namespace ZallaNix.MCP
{
    internal sealed class McpFamilyLoadOptions : IFamilyLoadOptions
    {
        private readonly bool _overwriteParameterValues;

        public McpFamilyLoadOptions(bool overwriteParameterValues)
        {
            _overwriteParameterValues = overwriteParameterValues;
        }

        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = _overwriteParameterValues;
            return true;
        }

        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse, out FamilySource source,
            out bool overwriteParameterValues)
        {
            // For a shared nested family that already exists, the project's copy is kept rather
            // than the one in the loaded family.
            source = FamilySource.Project;
            overwriteParameterValues = _overwriteParameterValues;
            return true;
        }
    }
}
