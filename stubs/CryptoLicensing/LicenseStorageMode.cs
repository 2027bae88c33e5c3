// Stand-in for LogicNP.CryptoLicensing.LicenseStorageMode: where a licence would be kept.
namespace LogicNP.CryptoLicensing
{
    public enum LicenseStorageMode
    {
        ToRegistry
    }
}
