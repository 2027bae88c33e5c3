// Stand-in for com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm: a kind of computer identifier.
namespace com.softwarekey.Client.Licensing
{
    public class SystemIdentifierAlgorithm
    {
    }
}
