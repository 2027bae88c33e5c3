// Stand-in for com.softwarekey.Client.Licensing.HardDiskVolumeSerialIdentifierAlgorithm: a kind of computer identifier.
namespace com.softwarekey.Client.Licensing
{
    public class HardDiskVolumeSerialIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
    }
}
