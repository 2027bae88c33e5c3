// Stand-in for com.softwarekey.Client.Licensing.Network.NetworkSession, a floating-licence seat:
// it always refuses.
using System.Collections.Generic;
using com.softwarekey.Client.WebService.XmlNetworkFloatingService;

namespace com.softwarekey.Client.Licensing.Network
{
    /// <summary>
    /// No seat is ever held, so there is no certificate. Opening, polling and closing reach no
    /// service and fail with error 9101.
    /// </summary>
    public class NetworkSession
    {
        public NetworkSession(AuthorEncryptionKey key, bool bOption1, bool bOption2, List<SystemIdentifierAlgorithm> identifierAlgorithms, string sCertificatePath, bool bOption3)
        {
        }

        public NetworkSessionCertificate Certificate => null;
        public LicenseError LastError { get; private set; }

        public bool OpenSession(int licenseId, string sPassword, string sSessionName, XmlNetworkFloatingService service)
        {
            LastError = LicenseError.Unreachable("NetworkSession.OpenSession");
            return false;
        }

        public bool PollSession(XmlNetworkFloatingService service)
        {
            LastError = LicenseError.Unreachable("NetworkSession.PollSession");
            return false;
        }

        public bool CloseSession(XmlNetworkFloatingService service)
        {
            LastError = LicenseError.Unreachable("NetworkSession.CloseSession");
            return false;
        }

        public void ClearSession()
        {
        }
    }
}
