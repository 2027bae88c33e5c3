/*
 * Builds and shows the About dialog. The dialog text starts with the version, build and contact
 * lines and then adds up to three license sections. When DMLicense.pp.Load succeeds, company,
 * quantity and end date come from pp; otherwise they are read from DMLicense.cl user data fields
 * and expiry flags. A command link on the dialog opens the privacy page in the default browser.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_10_Help_About : IExternalCommand
  {
    public static string name = "About";

    public Result Execute(ExternalCommandData commandData,
                          ref string message,
                          ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        try
        {
          DMThread.currentForm = null;

          DMLicense.Load();
          DMAnalytics.ArmCommand(name);

          // Each string stays empty or begins with a line break, so they can be appended in order
          // without extra separators.
          string extraLinebreak = "";
          string licenseCompany = "";
          string licenseQuantity = "";
          string licenseExpiration = "";

          // A successful pp.Load gives company, license ID, quantity and end date from pp.
          // Otherwise the else branch rebuilds the same sections from cl.
          if (DMLicense.pp.Load())
          {
            licenseCompany = "\nLicensed to " + DMLicense.pp.Customer.CompanyName + "\nLicense ID " + DMLicense.pp.LicenseID;
            if (DMLicense.pp.IsFloating())
            {
              // The floating and fixed forms differ only by the word Floating after the count. The
              // count is also passed to MakePlural along with both suffixes.
              licenseQuantity = "\n" + DMLicense.pp.QuantityOrdered + " Floating" + DMUtil.MakePlural(DMLicense.pp.QuantityOrdered, " License", " Licenses");
            }
            else
            {
              licenseQuantity = "\n" + DMLicense.pp.QuantityOrdered + DMUtil.MakePlural(DMLicense.pp.QuantityOrdered, " License", " Licenses");
            }

            // DateTime.MinValue marks a missing end date, which leaves licenseExpiration empty at
            // this point.
            if (DMLicense.pp.EffectiveEndDate != DateTime.MinValue)
            {
              // With IsFeaturePresentEx(1) true, the end date is shown as the end of support and
              // upgrades on a permanent license, and comparing it with local DateTime.Now chooses
              // between "expired" and "expire". Otherwise the date is shown as the license expiry.
              if (DMLicense.cl.IsFeaturePresentEx(1))
              {
                if (DMLicense.pp.EffectiveEndDate < DateTime.Now)
                {
                  licenseExpiration = "\nPermanent license\nSupport and upgrades expired on " + DMLicense.pp.EffectiveEndDate.ToShortDateString();
                }
                else
                {
                  licenseExpiration = "\nPermanent license\nSupport and upgrades expire on " + DMLicense.pp.EffectiveEndDate.ToShortDateString();
                }
              }
              else
              {
                licenseExpiration = "\nLicense expires on " + DMLicense.pp.EffectiveEndDate.ToShortDateString();
              }
            }

            // When bUsingSafety is set, a blank line and a status line are always appended, so
            // licenseExpiration is non-empty even if no end-date line was built.
            if (DMLicense.bUsingSafety)
            {
              licenseExpiration += "\n\n";
              // An empty reason is replaced by the default configured message.
              if (DMLicense.sSafetyLicenseReason != "")
              {
                licenseExpiration += DMLicense.sSafetyLicenseReason + "\n";
              }
              else
              {
                licenseExpiration += "License is properly configured.\n";
              }

              // HasDateExpires takes precedence over HasMaxUniqueUsageDays. If neither is set, the
              // section ends after the status line with no expiry text.
              if (DMLicense.cl.HasDateExpires)
              {
                licenseExpiration += "Safety license expires on " + DMLicense.cl.DateExpires.ToShortDateString();
              }
              else if (DMLicense.cl.HasMaxUniqueUsageDays)
              {
                licenseExpiration += "Safety license expires in " + DMLicense.cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(DMLicense.cl.RemainingUniqueUsageDays, "day", "days") + " of use";
              }
            }
          }
          else
          {
            // Null and empty both become an empty string, so a missing company adds nothing and
            // does not count toward the extra line break.
            licenseCompany = DMLicense.cl.GetUserDataFieldValue("Company", "#");
            if (licenseCompany == null || licenseCompany == "")
            {
              licenseCompany = "";
            }
            else
            {
              licenseCompany = "\nLicensed to " + licenseCompany;
            }

            licenseQuantity = DMLicense.cl.GetUserDataFieldValue("Licenses", "#");
            // Null, empty and "0" all suppress the quantity line. Otherwise the text is kept as
            // given, and DMUtil.atoi converts it only to choose the suffix.
            if ((licenseQuantity != null && licenseQuantity != "0") && (licenseQuantity != ""))
            {
              licenseQuantity = "\n" + licenseQuantity + DMUtil.MakePlural(DMUtil.atoi(licenseQuantity), " License", " Licenses");
            }
            else
            {
              licenseQuantity = "";
            }

            licenseExpiration = "";
            // Only the first true flag among HasDateExpires, HasMaxUniqueUsageDays and
            // HasMaxUsageDays produces text. With none set, licenseExpiration stays empty.
            if (DMLicense.cl.HasDateExpires)
            {
              if (DMLicense.cl.IsFeaturePresentEx(1))
              {
                if (DMLicense.cl.DateExpires < DateTime.Now)
                {
                  licenseExpiration = "\nPermanent license\nSupport and upgrades expired on " + DMLicense.cl.DateExpires.ToShortDateString();
                }
                else
                {
                  licenseExpiration = "\nPermanent license\nSupport and upgrades expire on " + DMLicense.cl.DateExpires.ToShortDateString();
                }
              }
              else
              {
                licenseExpiration = "\nLicense expires on " + DMLicense.cl.DateExpires.ToShortDateString();
              }
            }
            else if (DMLicense.cl.HasMaxUniqueUsageDays)
            {
              // A count of 0 reports expiry; any other count is shown as days of use left.
              if (DMLicense.cl.RemainingUniqueUsageDays == 0)
              {
                licenseExpiration = "\nLicense has expired";
              }
              else
              {
                licenseExpiration = "\nLicense expires after " + DMLicense.cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(DMLicense.cl.RemainingUniqueUsageDays, "day", "days") + " of use";
              }
            }
            else if (DMLicense.cl.HasMaxUsageDays)
            {
              if (DMLicense.cl.RemainingUsageDays == 0)
              {
                licenseExpiration = "\nLicense has expired";
              }
              else
              {
                // The date is projected from the current UTC date. For example, 10 remaining usage
                // days prints the date 10 days after it.
                licenseExpiration = "\nLicense expires on " + DateTime.UtcNow.AddDays(DMLicense.cl.RemainingUsageDays).ToShortDateString();
              }
            }
          }

          // If any license text exists, one extra line break is added. Combined with each part's
          // own leading break, this leaves a blank line between the contact lines and the license
          // lines.
          if (licenseCompany != "" || licenseQuantity != "" || licenseExpiration != "")
          {
            extraLinebreak = "\n";
          }

          TaskDialog dialog = new TaskDialog("About ElectroBIM");
          // Turning off TitleAutoPrefix stops Revit from prefixing the add-in name to the dialog
          // title.
          dialog.TitleAutoPrefix = false;
          dialog.MainInstruction = "ElectroBIM";
          dialog.MainContent = Version.Name + "\n" + Version.Build + "\n\nCopyright 2012-" + Main.releaseDate.Year.ToString() + "\n\nContact Information:\nsupport@vendor.example\n1-800-555-0100 x2" + extraLinebreak + licenseCompany + licenseQuantity + licenseExpiration;
          dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "View Privacy Policy");
          dialog.CommonButtons = TaskDialogCommonButtons.Ok;
          dialog.DefaultButton = TaskDialogResult.Ok;
          TaskDialogResult result = dialog.Show();
          // Only the command link result opens the privacy page. Choosing OK or closing the dialog
          // just ends the command.
          if (result == TaskDialogResult.CommandLink1)
          {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor.example/privacy") { UseShellExecute = true });
          }
        }
        catch (Exception ex)
        {
          DMCommand.HandleException(name, commandData.Application.Application, ex);
          return Result.Failed;
        }

        return Result.Succeeded;
      }
    }
  }
}
