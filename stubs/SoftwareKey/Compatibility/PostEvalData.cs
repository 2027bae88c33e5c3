// Stand-in for com.softwarekey.Client.Compatibility.ProtectionPLUS4.PostEvalData: a web form call, never sent here.
using com.softwarekey.Client.WebService;

namespace com.softwarekey.Client.Compatibility.ProtectionPLUS4
{
    public class PostEvalData : WebFormCall
    {
        public PostEvalData(string sUrl)
        {
        }
    }
}
