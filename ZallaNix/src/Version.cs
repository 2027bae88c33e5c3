/*
 * Checks a downloaded text file for a newer build than the one compiled in and, if one exists,
 * shows an update prompt whose reminder and ignore choices are kept in the registry. The file's
 * first line is the build number and its third line the version name. Automatic checks run once
 * per session. A requested check with bDisplayError always runs, bypasses the reminder and ignore
 * settings, and also confirms when no newer build exists.
 */
using System;
using System.Windows.Forms;

using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using ZallaNix;

namespace ZallaNix
{
	public class Version
	{
		/// <summary>
		/// Must equal the number in Build; a downloaded build greater than this one counts as
		/// newer.
		/// </summary>
		private static int iCurrentVersion = 33416;
		/// <summary>
		/// Set by the first check, so later silent checks in the same session return at once.
		/// </summary>
		private static bool bChecked = false;
		// Methods

		public static void Check(Boolean bDisplayError, Autodesk.Revit.ApplicationServices.Application app)
		{
			if (bChecked && !bDisplayError) return;
			bChecked = true;
			String sFile = DMUtil.DownloadFile("http://files.vendor.example/electrobim.txt", "");
			// An empty path means the download failed, and the check ends without a message.
			if (sFile == "")
			{
				return;
			}
			else
			{
				System.IO.StreamReader sr = System.IO.File.OpenText(sFile);
				String s = sr.ReadLine();
				
				if (DMUtil.atoi(s) > iCurrentVersion)
				{
					long iNextUpdateCheck = DMUtil.RegGetLong("iNextUpdateCheckDate");
					String sBuildToIgnore = DMUtil.RegGetStr("sBuildToIgnore");
					// A silent check prompts only after the stored reminder time has passed and
					// only if this build is not the ignored one. Example: choosing a week on day D
					// stores D+7 in UTC ticks, so the prompt returns on D+8, the first day the
					// stored value is strictly below today's.
					if (bDisplayError || (iNextUpdateCheck < System.DateTime.Today.ToUniversalTime().Ticks && sBuildToIgnore != s))
					{
						// The file's second line is skipped; the third holds the new version name.
						sr.ReadLine();
						String sName = sr.ReadLine();

						Autodesk.Revit.UI.TaskDialog showTab = new Autodesk.Revit.UI.TaskDialog("ElectroBIM");
						showTab.TitleAutoPrefix = false;
						showTab.MainInstruction = "A newer version of ElectroBIM is available.";
						showTab.MainContent = "Current Version: " + Name + " (Build " + Build +
											"" + ")\n\nNew Version: " + sName + " (Build " + s + ")";
						showTab.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Visit the update page on our website");
						showTab.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Remind me tomorrow");
						showTab.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Remind me in a week");
						showTab.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Don't remind me again");
						showTab.CommonButtons = TaskDialogCommonButtons.Close;
						showTab.DefaultButton = TaskDialogResult.Close;

						TaskDialogResult tResult = showTab.Show();

						if (tResult == TaskDialogResult.CommandLink1)
							DMUtil.Browse("https://www.vendor.example/help/electrobim/installation/update/");
						else if (tResult == TaskDialogResult.CommandLink2)
							DMUtil.RegPut("iNextUpdateCheckDate", System.DateTime.Today.AddDays(1).ToUniversalTime().Ticks);
						else if (tResult == TaskDialogResult.CommandLink3)
							DMUtil.RegPut("iNextUpdateCheckDate", System.DateTime.Today.AddDays(7).ToUniversalTime().Ticks);
						else if (tResult == TaskDialogResult.CommandLink4)
						{
							// Ignoring also sets the reminder date. The stored build makes silent
							// checks skip this build until a higher one appears.
							DMUtil.RegPut("iNextUpdateCheckDate", System.DateTime.Today.AddDays(1).ToUniversalTime().Ticks);
							DMUtil.RegPut("sBuildToIgnore", s);
						}
					}
				}
				else
				{
					if (bDisplayError)
					{
						DMUtil.MessageBox("You are running the latest version of ElectroBIM.\n\n" + Name +
										  "\n" + Build + 
										  "\nRevit Version: " + app.VersionNumber + "\n\nWebsite Build: " + s);
					}
				}
				sr.Close();
			}


		}

		public static String Name
		{
			get { return ("Version: 2.10.1"); }
		}

		public static String NameOnly
		{
			// Strips the nine-character "Version: " prefix, leaving only the version number.
			get { return (Name.Substring(9)); }
		}

		public static String Build
		{
			get { return ("Build: 33416"); }
		}
	}
}
