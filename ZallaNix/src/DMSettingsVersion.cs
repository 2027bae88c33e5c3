using ZallaNix.Utilities;

namespace ZallaNix
{
    /// <summary>
    /// Version marker for the project settings data. UpdateNumber is the value stored as iVersion
    /// and compared on read.
    /// </summary>
    public class DMSettingsVersion : VersionObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DMSettingsVersion"/> class.
        /// </summary>
        /// <param name="major">The major version.</param>
        /// <param name="minor">The minor version.</param>
        /// <param name="patch">The patch number.</param>
        /// <param name="codeName">Release version label.</param>
        /// <param name="updateNumber">The update number, which avoids codeName alphabetical sorting.</param>
        public DMSettingsVersion(
            int major,
            int minor,
            int patch,
            string codeName,
            int updateNumber)
            : base(major, minor, patch, codeName, updateNumber)
        {

        }

        /// <summary>
        /// Raise this when a new settings version is added, and add its step to the upgrade chain
        /// in GetSharedDocumentInfo.
        /// </summary>
        public static DMSettingsVersion Latest
        {
            get
            {
                // This is the only version that should require updating on release
                return V1_0;
            }
        }

        /// <summary>
        /// Update number 1 is what stored settings compare against. Zero is reserved to mean
        /// uninitialized.
        /// </summary>
        public static readonly DMSettingsVersion V1_0 = new DMSettingsVersion(1, 1, 1, "v1.0", 1);
    }
}
