// Stand-in for com.softwarekey.Client.Licensing.NicIdentifierAlgorithm: a kind of computer identifier.
namespace com.softwarekey.Client.Licensing
{
    public class NicIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
    }
}
