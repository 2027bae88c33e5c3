// Stand-in for com.softwarekey.Client.Licensing.SystemIdentifier: one identifier of a computer.
namespace com.softwarekey.Client.Licensing
{
    public class SystemIdentifier
    {
        public string Type { get; }
    }
}
