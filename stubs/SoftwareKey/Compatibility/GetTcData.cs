// Stand-in for com.softwarekey.Client.Compatibility.ProtectionPLUS4.GetTcData: a web form call, never sent here.
using com.softwarekey.Client.WebService;

namespace com.softwarekey.Client.Compatibility.ProtectionPLUS4
{
    public class GetTcData : WebFormCall
    {
        public GetTcData(string sUrl)
        {
        }
    }
}
