/*
 * Manages the licence file on disk through the licensing library's License base class. It builds
 * per-user file paths, loads the newest licence format that exists, and validates the loaded
 * licence against the clock, the product, the expiry date and the machine identifiers. It also
 * writes freshly activated licences and turns LicenseError values into user-facing text. Load must
 * run before Validate, because Load sets the version field that chooses which identifier rule
 * Validate applies. ActivateOnline hands its downloaded content to Save, which writes only the
 * newest-format path, so the next Load finds that file first; every step reports failure through
 * LastError for GetError to format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Licensing.Network;
using Newtonsoft.Json;

namespace ZallaNix
{
  public class ProtectionPLUSLicense : License
  {
    /// <summary>
    /// Paths suffixed _loadOnly are only checked, loaded and deleted here; Save never writes to
    /// them.
    /// </summary>
    private string sCommonAppDataCompany_loadOnly;
    private string sCommonAppDataProduct_loadOnly;
    private string sCommonAppDataLicenseV1_loadOnly;

    /// <summary>
    /// Folders that Save and SaveCertificate create on demand before writing into them.
    /// </summary>
    private string sAppDataCompany;
    private string sAppDataProduct;
    private string sAppDataLicenseV2_loadOnly;

    private string sAppDataLicenseV3_loadOnly;

    /// <summary>
    /// The only licence path Save writes, so it is the file Load tries first.
    /// </summary>
    private string sAppDataLicenseV4;

    /// <summary>
    /// Destination for the floating session certificate; Clear does not delete it.
    /// </summary>
    public string sAppDataFloatingLicense;

    /// <summary>
    /// Product ID passed to the base constructor, which ties the loaded licence to this product for
    /// LicenseProductValidation.
    /// </summary>
    private static int SoftwareKeyProductID = 0;
    /// <summary>
    /// IsFloating compares the licence's product option against this ID.
    /// </summary>
    private static int SoftwareKeyFloatingOptionID = 28626;	// Floating
    public static AuthorEncryptionKey key = new AuthorEncryptionKey("YOUR_AUTHOR_ENCRYPTION_KEY", "YOUR_AUTHOR_ENVELOPE");

    /// <summary>
    /// Set by Load from whichever file it found: 4 for the V4 file, 2 for V3, 1 for V2, and left
    /// unchanged for V1; Validate picks its identifier rule from it.
    /// </summary>
    int version = 0;

    /// <summary>
    /// Default identifiers are user name, computer name, NIC and hard disk volume serial, matching
    /// the identifier types that Validate counts.
    /// </summary>
    public ProtectionPLUSLicense() :
      base(key, true, true, SoftwareKeyProductID, "1.2.1.0", new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] {
        new UserNameIdentifierAlgorithm(),
        new ComputerNameIdentifierAlgorithm(),
        new NicIdentifierAlgorithm(),
        new HardDiskVolumeSerialIdentifierAlgorithm()}))
    {
      InitPaths();
    }

    /// <summary>
    /// Lets a caller supply its own identifier algorithms; paths are built the same way.
    /// </summary>
    public ProtectionPLUSLicense(List<SystemIdentifierAlgorithm> identifierAlgorithms) :
      base(key, true, true, SoftwareKeyProductID, "1.2.1.0", identifierAlgorithms)
    {
      InitPaths();
    }

    /// <summary>
    /// Paths are built once per instance, from the user and machine at construction time.
    /// </summary>
    private void InitPaths()
    {
      // Common AppData
      sCommonAppDataCompany_loadOnly = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brightline Works");
      sCommonAppDataProduct_loadOnly = System.IO.Path.Combine(sCommonAppDataCompany_loadOnly, "Electrical RT");
      sCommonAppDataLicenseV1_loadOnly = System.IO.Path.Combine(sCommonAppDataProduct_loadOnly, "l.lfx");

      // User AppData
      sAppDataCompany = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brightline Works");
      sAppDataProduct = System.IO.Path.Combine(sAppDataCompany, "Electrical RT");
      sAppDataLicenseV2_loadOnly = System.IO.Path.Combine(sAppDataProduct, "l.lfx");
      // For example, user USER1 gives a file named USER1v3.lfx.
      sAppDataLicenseV3_loadOnly = System.IO.Path.Combine(sAppDataProduct, Environment.UserName + "v3.lfx");
      // For example, machine PC1 and user USER1 give PC1-USER1.lfx, so the same profile on two
      // machines keeps separate licences.
      sAppDataLicenseV4 = System.IO.Path.Combine(sAppDataProduct, Environment.MachineName + "-" + Environment.UserName + ".lfx");

      // Floating License
      sAppDataFloatingLicense = System.IO.Path.Combine(sAppDataProduct, "session.xml");
    }

    /// <summary>
    /// Returns what LoadFile returns; a throw becomes false, with error 9200 set, the failure
    /// logged, and the tag and exception type appended to sError.
    /// </summary>
    private bool TryLoadFile(string sPath, string sTag, ref string sError)
    {
      try
      {
        return (LoadFile(sPath));
      }
      catch (Exception ex)
      {
        // A missing .NET component is rethrown rather than reported as a corrupt licence.
        if (DMUtil.IsMissingDotNetComponent(ex, out string missingAssembly))
          throw;
        sError = sError + ", " + sTag + " load threw " + ex.GetType().Name;
        LastError = new LicenseError(9200, ex);
        DMCommand.LogHandledException("License:LoadFile:" + sTag, ex, null);
        return false;
      }
    }

    /// <summary>
    /// Same as Load(out), with the diagnostic text discarded.
    /// </summary>
    public bool Load()
    {
      string sError = "";
      return Load(out sError);
    }

    /// <summary>
    /// Tries V4, V3, V2 and V1 in that order and stops at the first file that loads. sError
    /// collects a trail for every step and is reset to empty on success. For example, if only the
    /// V2 file exists and loads, the trail goes through "does not exist V4" and "does not exist V3"
    /// before being cleared.
    /// </summary>
    public bool Load(out string sError)
    {
      // Stays true only if none of the four files exists, which decides whether LastError is
      // cleared at the end.
      bool bNoLicenseFiles = true;
      sError = "Load Error";

      // Try V4 license (highest priority)
      if (File.Exists(sAppDataLicenseV4))
      {
        // Set before loading, so a V4 file that fails to load still leaves 4 unless a later file
        // overwrites it.
        version = 4;
        sError = sError + ", AppData license exists V4";
        bNoLicenseFiles = false;

        if (TryLoadFile(sAppDataLicenseV4, "V4", ref sError))
        {
          sError = "";
          return (true);
        }

        sError = sError + ", AppData license load failed V4";
      }
      else
      {
        sError = sError + ", AppData license does not exist V4";
      }

      // Try V3 license (username only)
      if (File.Exists(sAppDataLicenseV3_loadOnly))
      {
        // The V3 file maps to version 2, the value Validate tests for the user-plus-device rule.
        version = 2;
        sError = sError + ", AppData license exists V3";
        bNoLicenseFiles = false;

        if (TryLoadFile(sAppDataLicenseV3_loadOnly, "V3", ref sError))
        {
          sError = "";
          return (true);
        }

        sError = sError + ", AppData license load failed V3";
      }
      else
      {
        sError = sError + ", AppData license does not exist V3";
      }

      // Try V2 license (ApplicationData folder)
      if (File.Exists(sAppDataLicenseV2_loadOnly))
      {
        version = 1;
        sError = sError + ", AppData license exists V2";
        bNoLicenseFiles = false;

        if (TryLoadFile(sAppDataLicenseV2_loadOnly, "V2", ref sError))
        {
          sError = "";
          return (true);
        }

        sError = sError + ", AppData license load failed V2";
      }
      else
      {
        sError = sError + ", AppData license does not exist V2";
      }

      // Try V1 license (CommonApplicationData folder)
      if (File.Exists(sCommonAppDataLicenseV1_loadOnly))
      {
        // The V1 file does not change version, so Validate falls through to its three-identifier
        // rule unless an earlier file set a value.
        sError = sError + ", CommonAppData license exists V1";
        bNoLicenseFiles = false;

        if (TryLoadFile(sCommonAppDataLicenseV1_loadOnly, "V1", ref sError))
        {
          sError = "";
          return (true);
        }

        sError = sError + ", CommonAppData license load failed V1";
      }
      else
      {
        sError = sError + ", CommonAppData license does not exist V1";
      }

      // Exit Load method here
      if (bNoLicenseFiles)
        LastError = null; // As if no license was ever looked for, no need to report an error.
      // Returning false with LastError null means no licence was installed, as opposed to one that
      // failed to load.
      return (false);
    }

    /// <summary>
    /// Deletes every licence file path Load reads, each in its own try block, so one locked file
    /// does not stop the others from being removed.
    /// </summary>
    public void Clear()
    {
      try
      {
        if (File.Exists(sAppDataLicenseV4))
        {
          File.Delete(sAppDataLicenseV4);
        }
      }
      catch (System.Exception)
      {
        // Ignore.
      }

      try
      {
        if (File.Exists(sAppDataLicenseV3_loadOnly))
        {
          File.Delete(sAppDataLicenseV3_loadOnly);
        }
      }
      catch (System.Exception)
      {
        // Ignore.
      }

      try
      {
        if (File.Exists(sAppDataLicenseV2_loadOnly))
        {
          File.Delete(sAppDataLicenseV2_loadOnly);
        }
      }
      catch (System.Exception)
      {
        // Ignore.
      }

      try
      {
        if (File.Exists(sCommonAppDataLicenseV1_loadOnly))
        {
          File.Delete(sCommonAppDataLicenseV1_loadOnly);
        }
      }
      catch (System.Exception)
      {
        // Ignore.
      }
    }

    /// <summary>
    /// Checks in order the system clock, the product match and the expiry date, then the identifier
    /// rule chosen by version; the first failure sets LastError and returns false.
    /// </summary>
    public bool Validate()
    {
      SystemClockValidation clockValidation = new SystemClockValidation();
      if (!clockValidation.Validate())
      {
        LastError = clockValidation.LastError;
        return (false);
      }

      LicenseProductValidation productValidation = new LicenseProductValidation(this, ThisProductID);
      if (!productValidation.Validate())
      {
        LastError = productValidation.LastError;
        return (false);
      }

      // A licence whose end date is today still passes; only earlier dates give 9203.
      if (EffectiveEndDate < DateTime.Today)
      {
        LastError = new LicenseError(9203);
        return (false);
      }

      if (version == 4)
      {
        // V4 files delegate identifier matching to the library's SystemIdentifierValidation.
        SystemIdentifierValidation idValidationV4 = new SystemIdentifierValidation(AuthorizedIdentifiers, CurrentIdentifiers, -1);
        if (!idValidationV4.Validate())
        {
          LastError = idValidationV4.LastError;
          return false;
        }

        return true;
      }

      // V3
      if (version == 2)
      {
        // Passes once one authorized device identifier and one authorized user name identifier
        // both appear among the current identifiers. For example, a matching NIC plus a matching
        // user name succeeds even if the computer name differs.
        bool bAuthorizedUserName = false;
        bool bAuthorizedDevice = false;
        foreach (SystemIdentifier authorized in AuthorizedIdentifiers)
        {
          // All systems must exist on the current PC
          bool bFound = false;
          foreach (SystemIdentifier current in CurrentIdentifiers)
          {
            if (current == authorized)
            {
              bFound = true;
              break;
            }
          }

          if (bFound)
          {
            // Any of these four types counts as the device match; other types are ignored.
            if ((authorized.Type == "BiosUuidIdentifier")
              || (authorized.Type == "ComputerNameIdentifier")
              || (authorized.Type == "HardDiskVolumeSerialIdentifier")
              || (authorized.Type == "NicIdentifier"))
            {
              bAuthorizedDevice = true;
            }
            else if (authorized.Type == "UserNameIdentifier")
            {
              bAuthorizedUserName = true;
            }

            // Shortcut out of the loop is if all are true
            if ((bAuthorizedUserName) && (bAuthorizedDevice))
              return (true);
          }
        }

        // Reached when the loop ends without both kinds matching, including when no identifiers
        // are authorized.
        LastError = new LicenseError(9400);
        return (false);
      }

      // The remaining path, taken for version 1 and any version other than 4 or 2, requires at
      // least one matching hard disk serial, NIC and computer name; a user name match is not
      // needed.
      int iHardDiskVolumeSerialIdentifierFoundCount = 0;
      int iNicIdentifierFoundCount = 0;
      int iComputerNameIdentifierFoundCount = 0;

      foreach (SystemIdentifier authorized in AuthorizedIdentifiers)
      {
        SystemIdentifier foundIdentifier = null;
        foreach (SystemIdentifier current in CurrentIdentifiers)
        {
          if (current == authorized)
          {
            foundIdentifier = current;
            break;
          }
        }
        // Unmatched identifiers and other types fall through without counting.
        switch (authorized.Type)
        {
          case "HardDiskVolumeSerialIdentifier":
            {
              if (foundIdentifier != null)
                ++iHardDiskVolumeSerialIdentifierFoundCount;
              break;
            }
          case "NicIdentifier":
            {
              if (foundIdentifier != null)
                ++iNicIdentifierFoundCount;
              break;
            }
          case "ComputerNameIdentifier":
            {
              if (foundIdentifier != null)
                ++iComputerNameIdentifierFoundCount;
              break;
            }
        }
      }

      // For example, matching disk and NIC but a renamed computer gives a computer name count of
      // 0, so validation fails with 9400.
      if (iHardDiskVolumeSerialIdentifierFoundCount < 1
        || iNicIdentifierFoundCount < 1
        || iComputerNameIdentifierFoundCount < 1)
      {
        LastError = new LicenseError(9400);
        return false;
      }

      return (true);
    }

    public bool IsFloating()
    {
      return (ProductOption.ProdOptionID == SoftwareKeyFloatingOptionID);
    }

    /// <summary>
    /// The activation service fills lfContent with the licence text, which Save then stores at the
    /// V4 path; a failed activation skips saving and returns false.
    /// </summary>
    public bool ActivateOnline(int licenseId, string password)
    {
      string lfContent = "";
      com.softwarekey.Client.WebService.XmlActivationService.XmlActivationService activationService = new com.softwarekey.Client.WebService.XmlActivationService.XmlActivationService();
      activationService.Url = WebServiceHelper.m_XmlActivationServiceUrl;
      if (!ActivateInstallationLicenseFile(licenseId, password, activationService, ref lfContent))
        return (false);

      return Save(lfContent);
    }

    /// <summary>
    /// Creates the product folders if needed and returns the certificate's own save result;
    /// exceptions from these calls reach the caller.
    /// </summary>
    public bool SaveCertificate(NetworkSession session)
    {
      if (!System.IO.Directory.Exists(sAppDataCompany))
      {
        System.IO.Directory.CreateDirectory(sAppDataCompany);
      }

      if (!System.IO.Directory.Exists(sAppDataProduct))
      {
        System.IO.Directory.CreateDirectory(sAppDataProduct);
      }

      return (session.Certificate.Save(sAppDataFloatingLicense));
    }

    /// <summary>
    /// Parent folders are created first; a folder failure sets 9216 and a write failure sets 9201.
    /// Any existing V4 file is deleted before the new content is written.
    /// </summary>
    internal bool Save(string lfContent)
    {
      try
      {
        if (!Directory.Exists(sAppDataCompany))
        {
          Directory.CreateDirectory(sAppDataCompany);
        }
      }
      catch (Exception ex)
      {
        LastError = new LicenseError(9216, ex);
        return false;
      }

      try
      {
        if (!Directory.Exists(sAppDataProduct))
        {
          Directory.CreateDirectory(sAppDataProduct);
        }
      }
      catch (Exception ex)
      {
        LastError = new LicenseError(9216, ex);
        return false;
      }

      try
      {
        string sPath = sAppDataLicenseV4;
        if (File.Exists(sPath))
          File.Delete(sPath);
        File.WriteAllText(sPath, lfContent);
      }
      catch (Exception ex)
      {
        LastError = new LicenseError(9201, ex);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Formats the most recent error recorded on this licence.
    /// </summary>
    public string GetError()
    {
      return GetError(LastError);
    }

    /// <summary>
    /// Every message starts with two newlines so it can be appended after a caller's own text.
    /// Specific codes add advice, and others fall back to the code and the error's own text.
    /// </summary>
    public string GetError(LicenseError error)
    {
      if (error == null)
      {
        return "\n\nUnknown error.";
      }

      if (error.ErrorNumber == 0)
      {
        return "\n\nError number 0.";
      }

      // Start with generic error code
      string sErrors = "\n\nError Code " + error.ErrorNumber.ToString();

      if (error.ErrorNumber == 5008)
      {
        return (sErrors + "\nInvalid license ID or activation password.");
      }
      else if (error.ErrorNumber == 9200)
      {
        return (sErrors + "\nThe license file is corrupt.\n\nTo fix this error:\n    1. Run the \"Update License\" command.\n    2. Enter your license ID and activation password again.");
      }
      else if (error.ErrorNumber == 9201)
      {
        return (sErrors + error.ToString() + "\n\nIf a specific file is listed, manually deleting that file might fix this error.");
      }
      else if (error.ErrorNumber == 9102)
      {
        // For 9102 the prefix is rebuilt around the web service's extended code rather than the
        // outer number.
        sErrors = "\n\nError 9102\n" + "\n" + "Web Service Error Code " + error.ExtendedErrorNumber.ToString();
        switch (error.ExtendedErrorNumber)
        {
          case 5015:
            {
              // The licence ID shown here is read from DMLicense.pp, not from this instance.
              return (sErrors + "\nLicense ID " + DMLicense.pp.LicenseID.ToString() + " is invalid.");
            }
          case 5016:
            {
              return (sErrors + "\nInstallation is deactivated.\nInstallation ID: " + InstallationID + "\nName: " + InstallationName);
            }
          case 5010:
            {
              return (sErrors + "\nThis license ID is not registered for ElectroBIM.");
            }
          case 5008:
            {
              return (sErrors + "\nThe license ID or activation password was not entered correctly.");
            }
          default:
            {
              // Unlisted web service codes add the library's message for that code plus the
              // exception chain, up to three levels deep, with NULL shown where a level is absent.
              sErrors = sErrors + "\n" + "Web Service Error Message: " + LicenseError.GetWebServiceErrorMessage(error.ExtendedErrorNumber) + "\n" + error.ToString();
              if (error.ErrorException != null)
              {
                sErrors = sErrors + "\n\nException: " + error.ErrorException.Message.ToString();
                if (error.ErrorException.InnerException != null)
                {
                  sErrors = sErrors + "\n\nInner Exception: " + error.ErrorException.InnerException.Message.ToString();
                  if (error.ErrorException.InnerException.InnerException != null)
                  {
                    sErrors = sErrors + "\n\nInner Inner Exception: " + error.ErrorException.InnerException.InnerException.Message.ToString();
                    // The socket advice is added only when a third-level exception exists and the
                    // first inner exception's message contains "socket".
                    if (error.ErrorException.InnerException.Message.ToString().Contains("socket"))
                    {
                      sErrors = sErrors + "\n\nPossible solutions:\n" +
                          "    Turn off antivirus\n" +
                          "    Adjust Windows Firewall settings\n" +
                          "    Disable Internet Connection Sharing\n" +
                          "    Disconnect from VPN";
                    }
                  }
                  else
                  {
                    sErrors = sErrors + "\n\nInner Inner Exception: NULL";
                  }
                }
                else
                {
                  sErrors = sErrors + "\n\nInner Exception: NULL";
                }
              }
              else
              {
                sErrors = sErrors + "\n\nException: NULL";
              }
              return (sErrors);
            }
        }
      }
      else if (error.ErrorNumber == 9101)
      {
        // Adds the exception and one inner level, with NULL shown where either is absent.
        sErrors = sErrors + "\n" + error.ToString();
        if (error.ErrorException != null)
        {
          sErrors = sErrors + "\n\nException: " + error.ErrorException.Message.ToString();
          if (error.ErrorException.InnerException != null)
          {
            sErrors = sErrors + "\n\nInner Exception: " + error.ErrorException.InnerException.Message.ToString();
          }
          else
          {
            sErrors = sErrors + "\n\nInner Exception: NULL";
          }
        }
        else
        {
          sErrors = sErrors + "\n\nException: NULL";
        }
        return (sErrors);
      }

      else if (error.ErrorNumber == 9400)
      {
        sErrors = sErrors + "\n" + error.ToString() + "\n\nThe usual solution for this error is to install your license again. Contact us if you are not able to locate your license ID and password.";
        return (sErrors);
      }

      else if (error.ErrorNumber == 9203)
      {
        // The date shown is the licence's current end date, the value Validate compared against
        // today.
        sErrors = sErrors + "\n" + error.ToString() + "\nYour license expired on " + EffectiveEndDate.ToShortDateString() + ".";
        return (sErrors);
      }

      // Codes not handled above get the generic prefix followed by the error's own text.
      return sErrors + "\n" + error.ToString();
    }
  }
}
