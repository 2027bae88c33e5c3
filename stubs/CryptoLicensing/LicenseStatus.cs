// Stand-in for LogicNP.CryptoLicensing.LicenseStatus: the states the add-in tests for.
namespace LogicNP.CryptoLicensing
{
    public enum LicenseStatus
    {
        InvalidSignature,
        Valid,
        Expired,
        UsageDaysExceeded
    }
}
