// Stand-in for com.softwarekey.Client.Compatibility.ProtectionPLUS4.GetLicenseStatus: a web form call, never sent here.
using com.softwarekey.Client.WebService;

namespace com.softwarekey.Client.Compatibility.ProtectionPLUS4
{
    public class GetLicenseStatus : WebFormCall
    {
        public GetLicenseStatus(string sUrl)
        {
        }
    }
}
