// Stand-in for com.softwarekey.Client.Licensing.AuthorEncryptionKey: it holds nothing.
namespace com.softwarekey.Client.Licensing
{
    public class AuthorEncryptionKey
    {
        public AuthorEncryptionKey(string sKey, string sEnvelope)
        {
        }
    }
}
