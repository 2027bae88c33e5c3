// Stand-in for com.softwarekey.Client.Licensing.SystemIdentifierValidation: it always refuses.
using System.Collections.Generic;

namespace com.softwarekey.Client.Licensing
{
    public class SystemIdentifierValidation
    {
        /// <summary>
        /// Both identifier lists and the match count are ignored, where the library compares them.
        /// </summary>
        public SystemIdentifierValidation(IEnumerable<SystemIdentifier> authorized, IEnumerable<SystemIdentifier> current, int iMatches)
        {
        }

        public LicenseError LastError { get; }

        public bool Validate()
        {
            return false;
        }
    }
}
