// Stand-in for the licensing floating-seat web service client: nothing is ever sent.
namespace com.softwarekey.Client.WebService.XmlNetworkFloatingService
{
    public class XmlNetworkFloatingService
    {
        public string Url { get; set; }
    }
}
