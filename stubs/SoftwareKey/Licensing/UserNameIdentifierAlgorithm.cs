// Stand-in for com.softwarekey.Client.Licensing.UserNameIdentifierAlgorithm: a kind of computer identifier.
namespace com.softwarekey.Client.Licensing
{
    public class UserNameIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
    }
}
