using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities;

namespace ZallaNix
{
    /// <summary>
    /// Version marker for per-family data. Its UpdateNumber is compared against the family's stored
    /// iVersion.
    /// </summary>
    public class DMSharedFamilyVersion : VersionObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DMSharedFamilyVersion"/> class.
        /// </summary>
        /// <param name="major">The major version.</param>
        /// <param name="minor">The minor version.</param>
        /// <param name="patch">The patch number.</param>
        /// <param name="codeName">Release version label.</param>
        /// <param name="updateNumber">The update number, which avoids codeName alphabetical sorting.</param>
        public DMSharedFamilyVersion(
            int major,
            int minor,
            int patch,
            string codeName,
            int updateNumber)
            : base(major, minor, patch, codeName, updateNumber)
        {

        }

        /// <summary>
        /// Raising this sends families at older versions through the upgrade branch in
        /// GetSharedFamilyInfo.
        /// </summary>
        public static DMSharedFamilyVersion Latest
        {
            get
            {
                // This is the only version that should require updating on release
                return V1_0;
            }
        }

        /// <summary>
        /// This update number is written as iVersion by SharedFamilyUpdateV1_0. It must stay above
        /// zero, because zero marks a family with no data.
        /// </summary>
        public static readonly DMSharedFamilyVersion V1_0 = new DMSharedFamilyVersion(1, 1, 1, "v1.0", 1);
    }

    /// <summary>
    /// The version of the connector data schema.
    /// </summary>
    public class DMConnectorVersion : VersionObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DMConnectorVersion"/> class.
        /// </summary>
        /// <param name="major">The major version.</param>
        /// <param name="minor">The minor version.</param>
        /// <param name="patch">The patch number.</param>
        /// <param name="codeName">Release version label.</param>
        /// <param name="updateNumber">The update number, which avoids codeName alphabetical sorting.</param>
        public DMConnectorVersion(
            int major,
            int minor,
            int patch,
            string codeName,
            int updateNumber)
            : base(major, minor, patch, codeName, updateNumber)
        {

        }

        /// <summary>
        /// Connectors below this update number are saved again on read, and connectors with no data
        /// are stamped with it.
        /// </summary>
        public static DMConnectorVersion Latest
        {
            get
            {
                // This is the only version that should require updating on release
                return V1_0;
            }
        }

        /// <summary>
        /// The update number must stay above zero, because an iVersion of 0 marks a connector that
        /// has no data.
        /// </summary>
        public static readonly DMConnectorVersion V1_0 = new DMConnectorVersion(1, 1, 1, "v1.0", 1);
    }
}
