// Stand-in for com.softwarekey.Client.Licensing.LicenseError: an error number and its cause.
using System;

namespace com.softwarekey.Client.Licensing
{
    public class LicenseError
    {
        public LicenseError(int errorNumber) : this(errorNumber, null)
        {
        }

        public LicenseError(int errorNumber, Exception ex)
        {
            ErrorNumber = errorNumber;
            ErrorException = ex;
        }

        public int ErrorNumber { get; }
        /// <summary>
        /// A licensing service's own code; 0, since no service ever answers here.
        /// </summary>
        public int ExtendedErrorNumber => 0;
        public Exception ErrorException { get; }

        public static string GetWebServiceErrorMessage(int extendedErrorNumber)
        {
            return "";
        }

        /// <summary>
        /// Error 9101, which the add-in reads as a service that could not be reached: the
        /// stand-in makes no network call.
        /// </summary>
        internal static LicenseError Unreachable(string sMember)
        {
            return new LicenseError(9101, new NotSupportedException(sMember + ": the licensing stand-in reaches no service."));
        }

        public override string ToString()
        {
            return "Error " + ErrorNumber + (ErrorException == null ? "" : ": " + ErrorException.Message);
        }
    }
}
