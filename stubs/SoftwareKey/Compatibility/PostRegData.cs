// Stand-in for com.softwarekey.Client.Compatibility.ProtectionPLUS4.PostRegData: a web form call, never sent here.
using com.softwarekey.Client.WebService;

namespace com.softwarekey.Client.Compatibility.ProtectionPLUS4
{
    public class PostRegData : WebFormCall
    {
        public PostRegData(string sUrl)
        {
        }
    }
}
