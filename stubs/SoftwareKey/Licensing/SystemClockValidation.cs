// Stand-in for com.softwarekey.Client.Licensing.SystemClockValidation: it always refuses.
namespace com.softwarekey.Client.Licensing
{
    public class SystemClockValidation
    {
        public LicenseError LastError { get; }

        public bool Validate()
        {
            return false;
        }
    }
}
