// Stand-in for the licensing activation web service client: nothing is ever sent.
namespace com.softwarekey.Client.WebService.XmlActivationService
{
    public class XmlActivationService
    {
        public string Url { get; set; }
    }
}
