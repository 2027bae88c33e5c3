// Stand-in for com.softwarekey.Client.Licensing.Network.NetworkSessionValidation: it always refuses.
namespace com.softwarekey.Client.Licensing.Network
{
    public class NetworkSessionValidation
    {
        public NetworkSessionValidation(NetworkSession session, object options)
        {
        }

        public LicenseError LastError { get; }

        /// <summary>
        /// LastError stays null here, whereas the library sets it on refusal.
        /// </summary>
        public bool Validate()
        {
            return false;
        }
    }
}
