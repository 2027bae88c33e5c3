/*
 * Reads and writes three boolean project flags (electric, fire, data) held in the shared document
 * settings. Every method first gets those settings from ElementInfoShared.GetSharedDocumentInfo,
 * which may return a cached instance. Each setter writes one flag and saves it at once through
 * SaveDuringTransaction. Each getter just reads the flag back.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Document = Autodesk.Revit.DB.Document;

namespace ZallaNix
{
    public static class DMSettings
    {
        /// <summary>
        /// These strings are the keys in the settings' bools map, so renaming one makes the getters
        /// miss values already stored under the old key. ElementInfoShared.InitSettings sets all
        /// three to false when settings are first created.
        /// </summary>
        public static class Keys
        {
            //Keys to Settings properties
            public const string IsElecProject = "bIsElecProject"; //Electric
            public const string IsFireProject = "bIsFireProject"; //Fire
            public const string IsDataProject = "bIsDataProject"; //Data

        }


        public static void SetIsFireProject(Document doc, bool isFireProject)
        {
            DMElementInfo infoSettings = ElementInfoShared.GetSharedDocumentInfo(doc);
            infoSettings.SetBool(Keys.IsFireProject, isFireProject);
            infoSettings.SaveDuringTransaction();
        }

        public static bool IsFireProject(Document doc)
        {
            DMElementInfo infoSettings = ElementInfoShared.GetSharedDocumentInfo(doc);
            return infoSettings.GetBool(Keys.IsFireProject);
        }

        public static void SetIsElecProject(Document doc, bool isElecProject)
        {
            DMElementInfo infoSettings = ElementInfoShared.GetSharedDocumentInfo(doc);
            infoSettings.SetBool(Keys.IsElecProject, isElecProject);
            infoSettings.SaveDuringTransaction();
        }

        /// <summary>
        /// Reads the value that SetIsElecProject writes under Keys.IsElecProject.
        /// </summary>
        public static bool IsElecProjec(Document doc)
        {
            DMElementInfo infoSettings = ElementInfoShared.GetSharedDocumentInfo(doc);
            return infoSettings.GetBool(Keys.IsElecProject);
        }

        public static void SetIsDataProject(Document doc, bool isDataProject)
        {
            DMElementInfo infoSettings = ElementInfoShared.GetSharedDocumentInfo(doc);
            infoSettings.SetBool(Keys.IsDataProject, isDataProject);
            infoSettings.SaveDuringTransaction();
        }

        /// <summary>
        /// Reads the value that SetIsDataProject writes under Keys.IsDataProject.
        /// </summary>
        public static bool IsDataBIM(Document doc)
        {
            DMElementInfo infoSettings = ElementInfoShared.GetSharedDocumentInfo(doc);
            return infoSettings.GetBool(Keys.IsDataProject);
        }
    }
}
