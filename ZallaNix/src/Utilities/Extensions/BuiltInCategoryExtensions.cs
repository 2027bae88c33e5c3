using System;
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Extensions
{
    public static class BuiltInCategoryExtensions
    {
        /// <summary>The category's number, as compared with a Category's ElementId.</summary>
        public static int GetIntValue(this BuiltInCategory category) => (int)category;

        /// <summary>
        /// Records on the element (parameter DMET_LastModified) when the add-in last changed it,
        /// the date the not-modifiable report shows.
        /// </summary>
        public static void SetModifiedTimeStamp(this Element e) => e.SetParam(DMP.DMET_LastModified, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
    }
}
