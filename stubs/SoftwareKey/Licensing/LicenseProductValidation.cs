// Stand-in for com.softwarekey.Client.Licensing.LicenseProductValidation: it always refuses.
namespace com.softwarekey.Client.Licensing
{
    public class LicenseProductValidation
    {
        public LicenseProductValidation(License license, int productId)
        {
        }

        public LicenseError LastError { get; }

        /// <summary>
        /// LastError stays null here, whereas the library sets it when validation fails.
        /// </summary>
        public bool Validate()
        {
            return false;
        }
    }
}
