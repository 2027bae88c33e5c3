// Stand-in for com.softwarekey.Client.Utils.InternetConnectionInformation: how a licensing
// service would be reached; nothing is ever sent.
namespace com.softwarekey.Client.Utils
{
    public class InternetConnectionInformation
    {
        public InternetConnectionInformation(string sUrl)
        {
        }
    }
}
