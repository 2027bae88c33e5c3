// Stand-in for com.softwarekey.Client.WebService.WebFormCall: a call to a licensing web form,
// never sent here.
namespace com.softwarekey.Client.WebService
{
    public class WebFormCall
    {
    }
}
