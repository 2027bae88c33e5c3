// Stand-in for com.softwarekey.Client.Licensing.ComputerNameIdentifierAlgorithm: a kind of computer identifier.
namespace com.softwarekey.Client.Licensing
{
    public class ComputerNameIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
    }
}
