/*
 * Holds the licensing web service addresses as static fields and creates the library's form-call
 * objects bound to them. The licence class reads the activation address directly, and a helper
 * instance builds connection information for that same address when it is constructed. Each Create
 * method gives a fresh call object, so no call state is shared between callers.
 */
using System.IO.Compression;
using com.softwarekey.Client.Utils;
using com.softwarekey.Client.Compatibility.ProtectionPLUS4;

namespace ZallaNix
{
  internal class WebServiceHelper
  {
    public static string m_ManualRequestUrl = "https://licensing.example/solo/customers/ManualRequest.aspx";

    /// <summary>
    /// Read by ProtectionPLUSLicense.ActivateOnline and by Initialize for the connection
    /// information.
    /// </summary>
    public static string m_XmlActivationServiceUrl = "https://licensing.example/solo/webservices/XmlActivationService.asmx";
    public static string m_XmlLicenseFileServiceUrl = "https://licensing.example/solo/webservices/XmlLicenseFileService.asmx";
    public static string m_XmlLicenseServiceUrl = "https://licensing.example/solo/webservices/XmlLicenseService.asmx";
    public static string m_XmlNetworkFloatingServiceUrl = "https://licensing.example/solo/webservices/XmlNetworkFloatingService.asmx";
    public static string m_PostEvalDataUrl = "https://licensing.example/solo/products/trialsignup.asp";
    public static string m_GetLicenseStatusUrl = "https://licensing.example/solo/customers/getlicensestatus.asp";
    public static string m_GetRegDataUrl = "https://licensing.example/solo/customers/getregdata.asp";
    public static string m_GetTcDataUrl = "https://licensing.example/solo/unlock/getcode.asp";
    public static string m_PostRegDataUrl = "https://licensing.example/solo/postings/postregdata.asp";

    /// <summary>
    /// Built in Initialize for the activation service address, so it describes reachability of that
    /// endpoint.
    /// </summary>
    private InternetConnectionInformation m_ConnectionInformation = null;
    /// <summary>
    /// Starts as error number 0; nothing in this class assigns it later.
    /// </summary>
    private com.softwarekey.Client.Licensing.LicenseError m_LastError = new com.softwarekey.Client.Licensing.LicenseError(0);

    /// <summary>
    /// Building the connection information here means it exists for each instance before any caller
    /// reads it.
    /// </summary>
    public WebServiceHelper()
    {
      Initialize();
    }

    private void Initialize()
    {
      m_ConnectionInformation = new InternetConnectionInformation(m_XmlActivationServiceUrl);
    }

    public InternetConnectionInformation ConnectionInformation
    {
      get { return m_ConnectionInformation; }
    }

    public com.softwarekey.Client.Licensing.LicenseError LastError
    {
      get { return m_LastError; }
    }

    /// <summary>
    /// Each Create method builds a new call bound to its static URL and casts it back to its
    /// concrete type for the caller.
    /// </summary>
    public GetLicenseStatus CreateGetLicenseStatusObject()
    {
      com.softwarekey.Client.WebService.WebFormCall call = new com.softwarekey.Client.Compatibility.ProtectionPLUS4.GetLicenseStatus(m_GetLicenseStatusUrl);
      return (GetLicenseStatus)call;
    }

    public GetRegData CreateGetRegDataObject()
    {
      com.softwarekey.Client.WebService.WebFormCall call = new GetRegData(m_GetRegDataUrl);
      return (GetRegData)call;
    }

    public GetTcData CreateGetTcDataObject()
    {
      com.softwarekey.Client.WebService.WebFormCall call = new GetTcData(m_GetTcDataUrl);
      return (GetTcData)call;
    }

    public PostEvalData CreatePostEvalDataObject()
    {
      com.softwarekey.Client.WebService.WebFormCall call = new PostEvalData(m_PostEvalDataUrl);
      return (PostEvalData)call;
    }

    public PostRegData CreatePostRegDataObject()
    {
      com.softwarekey.Client.WebService.WebFormCall call = new PostRegData(m_PostRegDataUrl);
      return (PostRegData)call;
    }
  }
}
