/*
 * Defines version records for documents, families and panels. Each record pairs a displayed
 * major.minor.patch with a code name and an integer update number, and each subclass keeps its own
 * catalogue of named static instances plus a Latest property. A version converts implicitly to its
 * update number, so code can compare or store versions as plain integers; for example,
 * DMDocumentVersion.Latest becomes 26. Update numbers count separately in each subclass, so the
 * same code name can carry different numbers in different catalogues.
 */
using System;

namespace ZallaNix.Utilities
{
    /// <summary>
    /// Version object for DM
    /// </summary>
    public class VersionObject
    {
        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public string CodeName { get; }
        /// <summary>
        /// This is the only value that orders versions as integers. Values rise through each
        /// catalogue but skip some integers; for example, document LUCIO_C is 7 and MONSOON_A is
        /// 10.
        /// </summary>
        public int UpdateNumber { get; }

        public VersionObject(int major, int minor, int patch, string codeName, int updateNumber)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            this.CodeName = codeName;
            this.UpdateNumber = updateNumber;
            
        }
        /// <summary>
        /// Prints only the three numeric parts, so versions that differ only in code name or update
        /// number print the same; for example, V2_2_3 and V2_2_3_BETA2 both give 2.2.3.
        /// </summary>
        public override string ToString()
        {
            return $"{this.Major}.{this.Minor}.{this.Patch}";
        }
        /// <summary>
        /// Lets a version stand wherever an int is expected, yielding UpdateNumber. A null version
        /// makes this throw, because the member access dereferences it.
        /// </summary>
        public static implicit operator int(VersionObject version)
            => version.UpdateNumber;
    }

    public class DMDocumentVersion : VersionObject
    {
        public DMDocumentVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major, minor, patch, codeName, updateNumber) {}

        /// <summary>
        /// A property rather than a field, so it reads V2_8_3 when called. A static field
        /// initialized here would run before the fields below and capture null.
        /// </summary>
        public static DMDocumentVersion Latest => DMDocumentVersion.V2_8_3;
        public static readonly DMDocumentVersion ROCKET_A = new DMDocumentVersion(1, 1, 1, "Rocket A", 2);
        public static readonly DMDocumentVersion ROCKET_B = new DMDocumentVersion(1, 1, 2, "Rocket B", 3);
        public static readonly DMDocumentVersion ROCKET_C = new DMDocumentVersion(1, 1, 3, "Rocket C", 4);
        public static readonly DMDocumentVersion LUCIO_A = new DMDocumentVersion(1, 2, 1, "Lucio A", 5);

        public static readonly DMDocumentVersion LUCIO_B = new DMDocumentVersion(1, 2, 2, "Lucio B", 6);
        public static readonly DMDocumentVersion LUCIO_C = new DMDocumentVersion(1, 2, 3, "Lucio C", 7);
        public static readonly DMDocumentVersion MONSOON_A = new DMDocumentVersion(1, 3, 1, "Monsoon A", 10);
        public static readonly DMDocumentVersion MONSOON_B = new DMDocumentVersion(1, 3, 2, "Monsoon B", 11);
        public static readonly DMDocumentVersion MONSOON_C = new DMDocumentVersion(1, 3, 3, "Monsoon C", 12);
        public static readonly DMDocumentVersion V2_1 = new DMDocumentVersion(2, 1, 0, "v2.1", 15);
        public static readonly DMDocumentVersion V2_1_2 = new DMDocumentVersion(2, 1, 2, "v2.1.2", 16);
        public static readonly DMDocumentVersion V2_1_3 = new DMDocumentVersion(2, 1, 3, "v2.1.3", 17);
        public static readonly DMDocumentVersion V2_2_1 = new DMDocumentVersion(2, 2, 1, "v2.2.1", 20);
        public static readonly DMDocumentVersion V2_2_3 = new DMDocumentVersion(2, 2, 3, "v2.2.3", 21);
        public static readonly DMDocumentVersion V2_2_3_BETA2 = new DMDocumentVersion(2, 2, 3, "v2.2.3 Beta 2", 22);
        public static readonly DMDocumentVersion V2_8_0 = new DMDocumentVersion(2, 2, 3, "v2.8.0", 23);
        public static readonly DMDocumentVersion V2_8_1 = new DMDocumentVersion(2, 2, 3, "v2.8.1", 24);
        public static readonly DMDocumentVersion V2_8_2 = new DMDocumentVersion(2, 2, 3, "v2.8.2", 25);
        public static readonly DMDocumentVersion V2_8_3 = new DMDocumentVersion(2, 2, 3, "v2.8.3", 26);
    }

        public class DMFamilyVersion : VersionObject
    {
        public DMFamilyVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major, minor, patch, codeName, updateNumber) {}
        /// <summary>
        /// As in the document catalogue, Latest names the entry with the highest update number, 14
        /// here, and must be moved when a newer entry is added.
        /// </summary>
        public static DMFamilyVersion Latest => DMFamilyVersion.V2_2_3_BETA2;
        public static readonly DMFamilyVersion ROCKET_A = new DMFamilyVersion(1, 1, 1, "Rocket A", 2);
        public static readonly DMFamilyVersion ROCKET_B = new DMFamilyVersion(1, 1, 2, "Rocket B", 3);
        public static readonly DMFamilyVersion ROCKET_C = new DMFamilyVersion(1, 1, 3, "Rocket C", 4);
        /// <summary>
        /// Family numbering differs from document numbering: Lucio B is 6 in both, but Monsoon A is
        /// 8 here and 10 in DMDocumentVersion.
        /// </summary>
        public static readonly DMFamilyVersion V1_2 = new DMFamilyVersion(1, 2, 0, "Lucio B", 6);
        public static readonly DMFamilyVersion LUCIO = new DMFamilyVersion(1, 2, 3, "Lucio C", 7);
        public static readonly DMFamilyVersion MONSOON = new DMFamilyVersion(1, 3, 1, "Monsoon A", 8);
        public static readonly DMFamilyVersion V2_1_2 = new DMFamilyVersion(2, 1, 2, "v2.1.2", 9);
        public static readonly DMFamilyVersion V2_1_3 = new DMFamilyVersion(2, 1, 3, "v2.1.3", 10);
        /// <summary>
        /// This entry shares its code name and numeric parts with V2_1_3, so only the update number
        /// tells them apart: 11 against 10.
        /// </summary>
        public static readonly DMFamilyVersion V2_1_3_BETA5 = new DMFamilyVersion(2, 1, 3, "v2.1.3", 11);
        public static readonly DMFamilyVersion V2_2_2 = new DMFamilyVersion(2, 2, 2, "v2.2.2", 12);
        public static readonly DMFamilyVersion V2_2_3 = new DMFamilyVersion(2, 2, 3, "v2.2.3", 13);
        public static readonly DMFamilyVersion V2_2_3_BETA2 = new DMFamilyVersion(2, 2, 3, "v2.2.3 Beta 2", 14);            
    }
    public class DMPanelVersion : VersionObject
    {
        public DMPanelVersion(int major, int minor, int patch, string codeName, int updateNumber) : base(major, minor, patch, codeName, updateNumber) {}
        /// <summary>
        /// Latest resolves to update number 12, the highest in this catalogue.
        /// </summary>
        public static DMPanelVersion Latest => DMPanelVersion.V2_2_2;
        public static readonly DMPanelVersion ROCKET = new DMPanelVersion(1, 1, 1, "Rocket", 4);
        public static readonly DMPanelVersion TRACER = new DMPanelVersion(1, 2, 0, "Tracer", 5);
        public static readonly DMPanelVersion LUCIO = new DMPanelVersion(1, 2, 3, "Lucio ", 6);
        public static readonly DMPanelVersion MONSOON_A = new DMPanelVersion(1, 3, 1, "Monsoon A", 7);
        public static readonly DMPanelVersion MONSOON_B = new DMPanelVersion(1, 3, 1, "Monsoon B", 8);
        public static readonly DMPanelVersion V2_1 = new DMPanelVersion(2, 1, 0, "v2.1", 9);
        public static readonly DMPanelVersion V2_1_3 = new DMPanelVersion(2, 1, 3, "v2.1.3", 10);
        public static readonly DMPanelVersion V2_1_3_BETA5 = new DMPanelVersion(2, 1, 3, "v2.1.3", 11);
        public static readonly DMPanelVersion V2_2_2 = new DMPanelVersion(2, 2, 2, "V2.2.2", 12);
    }
}
