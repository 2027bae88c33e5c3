// Stand-in for com.softwarekey.Client.Licensing.Network.NetworkSessionCertificate: no seat's
// certificate is ever read or saved.
using System;

namespace com.softwarekey.Client.Licensing.Network
{
    public class NetworkSessionCertificate
    {
        public NetworkSessionCertificate(AuthorEncryptionKey key, string sPath, bool bOption1, bool bOption2)
        {
        }

        public string SessionID { get; }
        public DateTime AllocatedDate { get; }
        public DateTime AllocatedUntilDate { get; }
        public DateTime LastPollDate { get; }

        /// <summary>
        /// Writes no file, whereas the library saves the certificate and returns true when it does.
        /// </summary>
        public bool Save(string sPath)
        {
            return false;
        }
    }
}
