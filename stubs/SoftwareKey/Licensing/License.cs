// Stand-in for com.softwarekey.Client.Licensing.License, the file-based licence: it always refuses.
using System;
using System.Collections.Generic;
using com.softwarekey.Client.WebService.XmlActivationService;

namespace com.softwarekey.Client.Licensing
{
    /// <summary>
    /// No licence file is ever loaded, so the licence has no ID, dates, customer or identifiers.
    /// Activation and refresh reach no service and fail with error 9101.
    /// </summary>
    public class License
    {
        /// <summary>
        /// Only productId is kept; the key, flags, version and identifier algorithms are ignored,
        /// where the library uses them to read and check licences.
        /// </summary>
        public License(AuthorEncryptionKey key, bool bOption1, bool bOption2, int productId, string sVersion, List<SystemIdentifierAlgorithm> identifierAlgorithms)
        {
            ThisProductID = productId;
        }

        public LicenseError LastError { get; protected set; }
        public int ThisProductID { get; }
        public int LicenseID => 0;
        public string ActivationPassword => null;
        public string EncryptionKeyID => null;
        public string InstallationID => null;
        public string InstallationName { get; set; }
        public DateTime EffectiveEndDate => DateTime.MinValue;
        public DateTime SignatureDate => DateTime.MinValue;
        public Customer Customer => null;
        public int QuantityOrdered => 0;
        public ProductOption ProductOption => null;
        public IEnumerable<SystemIdentifier> AuthorizedIdentifiers => Array.Empty<SystemIdentifier>();
        public IEnumerable<SystemIdentifier> CurrentIdentifiers => Array.Empty<SystemIdentifier>();

        /// <summary>
        /// The path is never read; the library loads the file and returns true when it succeeds.
        /// </summary>
        public bool LoadFile(string sPath)
        {
            return false;
        }

        public bool ActivateInstallationLicenseFile(int licenseId, string sPassword, XmlActivationService service, ref string sLicenseContent)
        {
            LastError = LicenseError.Unreachable("License.ActivateInstallationLicenseFile");
            return false;
        }

        public bool RefreshLicense(string sUrl, ref string sLicenseContent)
        {
            LastError = LicenseError.Unreachable("License.RefreshLicense");
            return false;
        }
    }
}
