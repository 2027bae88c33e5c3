using Xunit;

namespace ZallaNix.Tests.Libraries
{
    /// <summary>
    /// What the add-in's licence logic decides when both licence libraries refuse, as their
    /// stand-ins always do. CheckLicense itself names the WPF activation window, which cannot load
    /// here, so its decision is followed through the entry points that open no window.
    /// </summary>
    public class LicenceTests
    {
        [Fact]
        public void NoLicenceIsInstalledWhenBothLibrariesRefuse()
        {
            DMLicense.Load();
            DMLicense.RefreshTrialState();

            Assert.False(DMLicense.TryVerifyLicenseSilently());
            Assert.False(DMLicense.IsTrial);
            Assert.Equal("License is not currently installed.", DMLicense.GetExpirationText());
        }

        [Fact]
        public void FailedActivationReportsTheErrorAndSavesNoLicenceFile()
        {
            var license = new ProtectionPLUSLicense();

            Assert.False(license.ActivateOnline(1234, "password"));
            Assert.StartsWith("\n\nError Code 9101", license.GetError());
            Assert.False(license.Load(out string sError));
            Assert.Contains("AppData license does not exist V4", sError);
        }
    }
}
