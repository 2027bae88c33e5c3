// Stand-in for com.softwarekey.Client.Compatibility.ProtectionPLUS4.GetRegData: a web form call, never sent here.
using com.softwarekey.Client.WebService;

namespace com.softwarekey.Client.Compatibility.ProtectionPLUS4
{
    public class GetRegData : WebFormCall
    {
        public GetRegData(string sUrl)
        {
        }
    }
}
