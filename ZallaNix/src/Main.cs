/*
 * Registers the add-in with Revit, builds its two ribbon tabs of command buttons and configures
 * project and family documents for its use. OnStartup takes the installer mutex, builds the
 * ribbon, attaches view, document, change and idling handlers, sets up the rename updaters and
 * only then sets bStartupComplete. Two static fields are shared by the document handlers.
 * dtBeingCreated is recorded by the Creating and Opening events and read by the Created and Opened
 * events. bDisabledDocumentChanged is raised while a handler edits a document, so DocumentChanged
 * ignores those edits. All configuration paths (creation, opening, view activation and command
 * use) end in ConfigureDocument or ConfigureFamily, which run in one TransactionGroup that is
 * rolled back on failure and assimilated on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Attributes;
using System.Reflection;
using System.IO;
using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Extensions;
using RevitApplication = Autodesk.Revit.UI.UIControlledApplication;

namespace ZallaNix
{
	/// <summary>
	/// Manual transaction mode: Revit opens no transaction for this code, so the configuration
	/// methods below open their own Transaction and TransactionGroup objects.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
    public class Main : IExternalApplication
	{
		public static DateTime releaseDate = new DateTime(2026, 11, 16);

		// Mutex - to prevent running the installer
		// while Revit is running
		private static Mutex installerMutex = null;

		// Boolean - to prevent execution of the 
		// "handler_DocumentChanged" event handler
		//  before completion of the startup routine
		public static bool bStartupComplete = false;

    // URL to Help file.  Moved here to avoid duplicating strings
    public static string sDocBase = "https://www.vendor-docs.example/help/electrobim/command-reference";

    /// <summary>
    /// Every help link in this class is built by appending a relative path to this value, so it
    /// ends with the separator. For example, appending "ribbon-command-reference/ai" gives sDocBase
    /// followed by "/ribbon-command-reference/ai".
    /// </summary>
    private static string sUrlBase = sDocBase + "/";

    // Boolean - to suppress the DocumentChanged event handler
    // while other document routines are running
    public static bool bDisabledDocumentChanged = false;

    /// <summary>
    /// The order of steps matters. The mutex is taken before anything else, and the ribbon exists
    /// before any handler that changes ribbon visibility can fire. bStartupComplete is set only
    /// after every handler and updater is in place. Only a failure in the MCP server start is
    /// absorbed; any other exception makes Revit see the application as failed.
    /// </summary>
    public Result OnStartup(RevitApplication application)
		{
			// An exception at any step skips every later registration. Handlers attached before
			// that point stay attached, and the method returns Result.Failed.
			try
			{
				// Mutex - prevent Revit opening while installer is running
				// For speed, this test should be performed first
				installerMutex = new System.Threading.Mutex(true, "ZallaNix");

				// Analytics stuff
				DMAnalytics.Init(application.ControlledApplication);

				// Install the DM COM object cleanup filter (must happen before Revit
				// starts loading extensions, so it catches Job-ID attachments fired
				// during InitializeExtensions).
				ComObjectCleanup.Install();

				// Thread - to handle exceptions from DM forms
				System.Windows.Forms.Application.ThreadException +=
					new ThreadExceptionEventHandler(DMThread.Exception);

				// Create the ribbon
				CreateRibbon(application);

				// Event handler - activate document
				application.ViewActivated +=
					new EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs>(
						application_ViewActivated);

				// Rename updaters, registered per family document as it opens
				ConnectorRenameUpdater.Initialize(application.ActiveAddInId);
				// Both updaters receive the add-in id here. They are registered per document in
				// DocumentOpened (family documents only) and unregistered in DocumentClosing, so
				// Initialize must run before any document opens.
				FamilyTypeRenameUpdater.Initialize(application.ActiveAddInId);

				// Event handlers - manage documents
				application.ControlledApplication.DocumentCreating +=
					new EventHandler<Autodesk.Revit.DB.Events.DocumentCreatingEventArgs>(DocumentCreating);
				// DocumentCreating and DocumentCreated form a pair. The first records the document
				// type in dtBeingCreated, and the second reads that type to choose project or
				// family configuration.
				application.ControlledApplication.DocumentCreated +=
					new EventHandler<Autodesk.Revit.DB.Events.DocumentCreatedEventArgs>(DocumentCreated);
				// DocumentOpening and DocumentOpened share dtBeingCreated in the same way as the
				// creation pair.
				application.ControlledApplication.DocumentOpening +=
					new EventHandler<Autodesk.Revit.DB.Events.DocumentOpeningEventArgs>(DocumentOpening);
				application.ControlledApplication.DocumentOpened +=
					new EventHandler<Autodesk.Revit.DB.Events.DocumentOpenedEventArgs>(DocumentOpened);
				// Both saving handlers refresh the family types of a family document before it is
				// written, so the saved file carries current type data.
				application.ControlledApplication.DocumentSavingAs +=
					new EventHandler<Autodesk.Revit.DB.Events.DocumentSavingAsEventArgs>(DocumentSavingAs);
				application.ControlledApplication.DocumentSaving +=
					new EventHandler<Autodesk.Revit.DB.Events.DocumentSavingEventArgs>(DocumentSaving);
				// Closing runs while the document is still valid, which is why the per-document
				// caches are released there rather than in DocumentClosed.
				application.ControlledApplication.DocumentClosing +=
					new EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs>(DocumentClosing);
				application.ControlledApplication.DocumentClosed +=
					new EventHandler<Autodesk.Revit.DB.Events.DocumentClosedEventArgs>(DocumentClosed);

				// Event handler - for editing dimensions, parameters, and types on families
				application.ControlledApplication.DocumentChanged +=
					new EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs>(DocumentChanged);

				// Event handler - for automatic updating of data in families
				// This event should only be created for this DLL
				// (It will not fire for any other DMERT DLLs)
				application.Idling +=
					new EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>(OnIdling);

				// Instantiate the ExternalEvent Singleton
				Utilities.DMExternalEventHandlerSingleton.Instance();

				// Set global variable to
				// bypass the DocumentChanged event handler
				bStartupComplete = true;

				// Start the local MCP server. Failures here don't fail DMERT.
				try
				{
					// The MCP server start has its own try block, so a failure is reported through
					// HandleException and startup still returns Succeeded.
					ZallaNix.MCP.McpServerHost.Start();
				}
				catch (Exception exMcp)
				{
					// The first argument labels the failure in the report; the controlled
					// application is passed instead of a Document because no document is involved
					// at startup.
					DMCommand.HandleException(
						"MCP server startup", application.ControlledApplication, exMcp);
				}

				// Everything OK if we get to this point
				return Result.Succeeded;
			}
			catch (Exception e)
			{
        // Exception - error message and get out
        DMCommand.HandleException("Startup", application.ControlledApplication, e);

				// Exception - with error
				return Result.Failed;
			}
		}
		/// <summary>
		/// Fires on every view switch, including a switch between open documents. This is where an
		/// unconfigured family of this add-in is configured and where ribbon panels are shown or
		/// hidden for the document type.
		/// </summary>
		private void application_ViewActivated(object sender,
			Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
		{
			// Events that did not succeed are ignored, so neither configuration nor ribbon updates
			// run for a failed activation.
			if (e.Status != Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded)
				return;

			// Family configuration runs before the ribbon update. Both take their document from
			// different sources: this call uses e.Document, the ribbon update reads the active UI
			// document.
			ConfigureFamilyOnActivate(e.Document);
			UpdateRibbonVisibility(sender);
		}

		/// <summary>
		/// A chain of guards that each return early. Only an editable family document that is not
		/// yet configured, that passes schema conversion and that is identified as a family of this
		/// add-in reaches ConfigureFamily. For example, once a family is configured, every later
		/// activation stops at IsDocConfigured, so repeated view switches cost one lookup.
		/// </summary>
		private void ConfigureFamilyOnActivate(Document doc)
		{
			try
			{
				// A read-only or invalid document, or a project document, is never configured
				// here; projects are configured through the command path instead.
				if (doc == null || !doc.IsValidObject || doc.IsReadOnly || !doc.IsFamilyDocument)
					return;

				if (DMLicense.IsDocConfigured(doc))
					return;

				// The conversion step can veto configuration: a false result ends the chain before
				// the family check runs.
				if (!ElectricalSchemas.ConvertFamilySchemasWithBadAppID(doc, true))
					return;

				if (!ElectricalSchemas.CheckIfIsDMERTFamily(doc))
					return;

				ConfigureFamily(doc);
			}
			catch (Exception ex)
			{
				// doc?.Application is used because the exception may follow a null doc, in which
				// case a null application is passed to the handler.
				DMCommand.HandleException("Configure Family On Activate", doc?.Application, ex);
			}
		}

		/// <summary>
		/// Shows or hides the panels of both tabs for the active document type. The sender is the
		/// UIApplication when Revit raises ViewActivated; any other sender type leaves the ribbon
		/// unchanged.
		/// </summary>
		private void UpdateRibbonVisibility(object sender)
		{
			UIApplication uiApp = sender as UIApplication;
			if (uiApp == null)
				return;

			// The flag comes from the active UI document, not from the event's document, and it is
			// passed unchanged to DMRibbon.ApplyVisibility for each tab.
			bool isFamilyDoc = uiApp.ActiveUIDocument.Document.IsFamilyDocument;
			// Must equal the suffix appended to the internal panel names in CreateRibbon, which
			// still carry "-light" because the suffix is cleared only after the panels are
			// created.
			string suffix = "-light";

			// Tab names must match the strings passed to DMRibbon.CreateTab exactly, or the
			// visibility call addresses a different tab.
			DMRibbon.ApplyVisibility("ElectroBIM Design", suffix, isFamilyDoc);
			DMRibbon.ApplyVisibility("ElectroBIM Single-Line", suffix, isFamilyDoc);
		}

    /// <summary>
    /// Leaves bAvailable false, so no AvailabilityClassName is set and Revit's default availability
    /// rules decide when the button is enabled.
    /// </summary>
    private PushButtonData CreatePushButton(
      string sInternalName, string sLabel, string sCommand,
      string sTooltip, string sHelpUrl)
    {
      return CreatePushButton(
        sInternalName, sLabel, sCommand, sTooltip, sHelpUrl, false);
    }

    /// <summary>
    /// The command class is looked up as "ZallaNix." plus sCommand in this assembly, so sCommand
    /// has to match a class name exactly. When bAvailable is true, AlwaysAvailable controls whether
    /// the button is enabled.
    /// </summary>
    private PushButtonData CreatePushButton(
      string sInternalName, string sLabel, string sCommand,
      string sTooltip, string sHelpUrl, bool bAvailable)
		{
			// The command class is this assembly's file path plus a qualified class name. For
			// example, "cmd_1_3_Project_PanelEdit" becomes "ZallaNix.cmd_1_3_Project_PanelEdit".
			PushButtonData pbd = new PushButtonData(
        sInternalName, sLabel, Assembly.GetExecutingAssembly().Location,
        "ZallaNix." + sCommand );
			// Sets the hover text; the help link attached below opens through Revit's contextual
			// help (F1) for this button.
			pbd.ToolTip = sTooltip;
			pbd.SetContextualHelp(new ContextualHelp(
				ContextualHelpType.Url, sHelpUrl));
      // The help, license, update and agent-setup entries pass true, which makes those buttons use
      // the AlwaysAvailable class.
      if (bAvailable) { pbd.AvailabilityClassName = "ZallaNix.AlwaysAvailable"; }

			return pbd;
		}
		/// <summary>
		/// Creates two separate PushButtons that run the same command. The first goes on the panel,
		/// with sRibbonName as both its internal name and its label. The second goes in the
		/// combined pulldown, with sPulldownName as both. Only the panel button is returned, which
		/// is what DMRibbon.MarkFamily receives.
		/// </summary>
		private PushButton CreateButtons(
			RibbonPanel panel, PulldownButton pulldown,
			string sRibbonName, string sPulldownName, string sCommand,
			string sTooltip, string sHelpUrl,
			string sLargeImage, string sSmallImage)
		{
			// AddItem returns a RibbonItem, so it is cast to PushButton to reach the image
			// properties.
			var button = panel.AddItem(
				CreatePushButton(sRibbonName, sRibbonName, sCommand, sTooltip, sHelpUrl))
				as PushButton;
			// Passed by ref only to match the AddImages signature; the method sets properties on
			// the button and does not replace it.
			AddImages(ref button, sLargeImage, sSmallImage);

			if (pulldown != null)
			{
				// A null pulldown skips this step. The Family panels and the Export panel pass
				// null, so those commands appear only on their panels.
				var button2 = pulldown.AddPushButton(
				  CreatePushButton(sPulldownName, sPulldownName, sCommand, sTooltip, sHelpUrl));
				AddImages(ref button2, sLargeImage, sSmallImage);
			}

			return button;
		}

		/// <summary>
		/// The large and small images load in separate try blocks, so a missing 32-pixel file does
		/// not stop the 16-pixel image from loading. Only missing file and missing directory errors
		/// are caught and logged. Any other exception leaves this method and reaches OnStartup's
		/// catch, which fails the whole startup. An empty file name skips that image.
		/// </summary>
		private void AddImages(ref PushButton button, string sLargeImage, string sSmallImage)
		{
			try
			{
				if (sLargeImage != "")
				{
					// DMUtil.InstallFilePath resolves the name under the install location, and a
					// file Uri is built from the result for the WPF BitmapImage.
					button.LargeImage = new System.Windows.Media.Imaging.BitmapImage(
						new System.Uri(DMUtil.InstallFilePath("Images\\" + sLargeImage)));
				}
			}
			catch (FileNotFoundException ex)
			{
				DMCommand.LogHandledException("AddImages FileNotFound", ex);
			}
			catch (DirectoryNotFoundException ex)
			{
				DMCommand.LogHandledException("AddImages DirectoryNotFound", ex);
			}

			try
			{
				if (sSmallImage != "")
				{
					// The 16-pixel image goes to Image, which Revit shows in small and stacked
					// layouts and in pulldown menus.
					button.Image = new System.Windows.Media.Imaging.BitmapImage(
						new System.Uri(DMUtil.InstallFilePath("\\Images\\" + sSmallImage)));
				}
			}
			catch (FileNotFoundException ex)
			{
				DMCommand.LogHandledException("AddImages FileNotFound", ex);
			}
			catch (DirectoryNotFoundException ex)
			{
				DMCommand.LogHandledException("AddImages DirectoryNotFound", ex);
			}
		}

		/// <summary>
		/// The same two-step image loading for a PulldownButton, which uses separate large and
		/// small images in the same way.
		/// </summary>
		private void AddImages(ref PulldownButton button, string sLargeImage, string sSmallImage)
		{
			try
			{
				if (sLargeImage != "")
				{
					button.LargeImage = new System.Windows.Media.Imaging.BitmapImage(
						new System.Uri(DMUtil.InstallFilePath("Images\\" + sLargeImage)));
				}
			}
			catch (FileNotFoundException ex)
			{
				DMCommand.LogHandledException("AddImages FileNotFound", ex);
			}
			catch (DirectoryNotFoundException ex)
			{
				DMCommand.LogHandledException("AddImages DirectoryNotFound", ex);
			}

			try
			{
				if (sSmallImage != "")
				{
					// As with push buttons, this step runs even when the large image failed to
					// load.
					button.Image = new System.Windows.Media.Imaging.BitmapImage(
						new System.Uri(DMUtil.InstallFilePath("Images\\" + sSmallImage)));
				}
			}
			catch (FileNotFoundException ex)
			{
				DMCommand.LogHandledException("AddImages FileNotFound", ex);
			}
			catch (DirectoryNotFoundException ex)
			{
				DMCommand.LogHandledException("AddImages DirectoryNotFound", ex);
			}
		}

		/// <summary>
		/// Stacks two buttons vertically in one slot of the panel. No images or pulldown copies are
		/// created, and the stacked items are not returned.
		/// </summary>
		private void CreateButtons(
			RibbonPanel panel,
			string sInternalName1, string sLabel1, string sCommand1,
				string sTooltip1, string sHelpUrl1,
			string sInternalName2, string sLabel2, string sCommand2,
				string sTooltip2, string sHelpUrl2)
		{
			// Both buttons use the five-argument CreatePushButton, so neither sets an availability
			// class.
			panel.AddStackedItems(
				CreatePushButton(sInternalName1, sLabel1, sCommand1, sTooltip1, sHelpUrl1),
				CreatePushButton(sInternalName2, sLabel2, sCommand2, sTooltip2, sHelpUrl2));
		}

		/// <summary>
		/// The three-button form of the stacked layout, with the same rules as the two-button form.
		/// </summary>
		private void CreateButtons(
			RibbonPanel panel,
			string sInternalName1, string sLabel1, string sCommand1,
				string sTooltip1, string sHelpUrl1,
			string sInternalName2, string sLabel2, string sCommand2,
				string sTooltip2, string sHelpUrl2,
			string sInternalName3, string sLabel3, string sCommand3,
				string sTooltip3, string sHelpUrl3)
		{
			panel.AddStackedItems(
				CreatePushButton(sInternalName1, sLabel1, sCommand1, sTooltip1, sHelpUrl1),
				CreatePushButton(sInternalName2, sLabel2, sCommand2, sTooltip2, sHelpUrl2),
				CreatePushButton(sInternalName3, sLabel3, sCommand3, sTooltip3, sHelpUrl3));
		}

    /// <summary>
    /// Stacks two push buttons and an empty pulldown in one column. Unlike the other stack
    /// builders, each push button takes its own availability flag. The pulldown is returned so
    /// callers can fill it with AddPulldownButton.
    /// </summary>
    private PulldownButton CreateButtonsAndPulldown(
			RibbonPanel panel,
			string sInternalName1, string sLabel1, string sCommand1,
				string sTooltip1, string sHelpUrl1, bool bAvailable1,
			string sInternalName2, string sLabel2, string sCommand2,
				string sTooltip2, string sHelpUrl2, bool bAvailable2,
			string sInternalNamePulldown, string sLabelPulldown,
				string sTooltipPulldown, string sHelpUrlPulldown)
		{
			PulldownButtonData pbd = new PulldownButtonData(sInternalNamePulldown, sLabelPulldown);
			pbd.ToolTip = sTooltipPulldown;
			pbd.SetContextualHelp(new ContextualHelp(
				ContextualHelpType.Url, sHelpUrlPulldown));

			// The item data are passed in display order, and the returned list keeps that order,
			// so the pulldown is the third element.
			var tt = panel.AddStackedItems(
				CreatePushButton(sInternalName1, sLabel1, sCommand1, sTooltip1, sHelpUrl1, bAvailable1),
				CreatePushButton(sInternalName2, sLabel2, sCommand2, sTooltip2, sHelpUrl2, bAvailable2),
        pbd);
			// Index 2 is the PulldownButtonData given last; the cast gives null if that item is
			// not a PulldownButton.
			return tt[2] as PulldownButton;
		}

		/// <summary>
		/// Adds a full-size pulldown with images and help and returns it. It is used both for panel
		/// pulldowns and for the combined quick-access pulldowns that collect copies of many
		/// commands.
		/// </summary>
		private PulldownButton CreatePulldown(
			RibbonPanel panel,
			string sInternalNamePulldown, string sLabelPulldown,
				string sTooltipPulldown, string sHelpUrlPulldown,
      string sLargeImage, string sSmallImage)
    {
			PulldownButtonData pbd = new PulldownButtonData(sInternalNamePulldown, sLabelPulldown);
			pbd.ToolTip = sTooltipPulldown;
			pbd.SetContextualHelp(new ContextualHelp(
				ContextualHelpType.Url, sHelpUrlPulldown));

      // A pulldown has no command of its own. It only becomes useful once AddPulldownButton or
      // AddPushButton fills it.
      var pulldown = panel.AddItem(pbd) as PulldownButton;
			AddImages(ref pulldown, sLargeImage, sSmallImage);

			return pulldown;
		}

		/// <summary>
		/// Adds one command to a panel pulldown and a copy to the combined pulldown. No images are
		/// set, so these entries show text only. The panel entry uses sRibbonName and the copy uses
		/// sPulldownName as internal name and label.
		/// </summary>
		private void AddPulldownButton(
			PulldownButton ribbonPulldown, PulldownButton pulldown,
			string sRibbonName, string sPulldownName, string sCommand,
			string sTooltip, string sHelpUrl)
		{
			// The returned button is not stored, because nothing else is set on the panel-pulldown
			// entry.
			ribbonPulldown.AddPushButton(
				CreatePushButton(sRibbonName, sRibbonName, sCommand, sTooltip, sHelpUrl));

			// A null pulldown skips the copy, as it does in CreateButtons.
			if (pulldown != null)
			{
				PushButton button = pulldown.AddPushButton(
				CreatePushButton(sPulldownName, sPulldownName, sCommand, sTooltip, sHelpUrl));
			}
		}

		/// <summary>
		/// Creates an empty split button. It has no command until AddSplitButton adds members to
		/// it.
		/// </summary>
		private SplitButton CreateSplitButton(
			RibbonPanel panel,
			string sInternalNameSplit, string sLabelSplit,
			string sTooltipSplit, string sHelpUrlSplit)
		{
			// The data variable is named pbd here too, but it holds SplitButtonData, which takes
			// only an internal name and a label.
			SplitButtonData pbd = new SplitButtonData(sInternalNameSplit, sLabelSplit);
			pbd.ToolTip = sTooltipSplit;
			pbd.SetContextualHelp(new ContextualHelp(
				ContextualHelpType.Url, sHelpUrlSplit));

			return panel.AddItem(pbd) as SplitButton;
		}

		/// <summary>
		/// Adds a member with images to a split button and, when a pulldown is given, an
		/// image-bearing copy of it to that pulldown. Both share the command class and the help
		/// link.
		/// </summary>
		private void AddSplitButton(
			SplitButton split, PulldownButton pulldown,
			string sRibbonName, string sPulldownName, string sCommand,
				string sTooltip, string sHelpUrl,
			string sLargeImage, string sSmallImage)
		{
			// Members appear in the split's drop-down in the order they are added.
			PushButton button = split.AddPushButton(
				CreatePushButton(sRibbonName, sRibbonName, sCommand, sTooltip, sHelpUrl));
			AddImages(ref button, sLargeImage, sSmallImage);

			if (pulldown != null)
			{
				// The button variable is reused for the copy, so it holds the pulldown entry after
				// this line.
				button = pulldown.AddPushButton(
				  CreatePushButton(sPulldownName, sPulldownName, sCommand, sTooltip, sHelpUrl));
				AddImages(ref button, sLargeImage, sSmallImage);
			}
		}

		/// <summary>
		/// Builds both tabs. Each panel is created under an internal name carrying the suffix, and
		/// then its Title is set to the visible caption. Every command is added to its panel and
		/// usually copied into one of the combined pulldowns: pulldownDesign, pulldownSLD or
		/// pulldownSLDFeeders. Separators in those pulldowns mark where one panel's commands end
		/// and the next begin.
		/// </summary>
		private void CreateRibbon(RevitApplication application)
		{
			// Tabs must exist before DMRibbon.CreatePanel can place panels on them, and these
			// exact strings are reused for every panel and in UpdateRibbonVisibility.
			DMRibbon.CreateTab(application, "ElectroBIM Design");
			DMRibbon.CreateTab(application, "ElectroBIM Single-Line");

			// Each bool in this list yields one full set of panels and buttons. With the single
			// false entry, the loop body runs once and builds only the "-light" set.
			List<bool> panels = new List<bool>() { false };

			foreach (var panel in panels)
			{
				string sLight = "-light";
				// A true entry would switch the suffix to "-dark" for both the panel names and the
				// image file names.
				if (panel)
					sLight = "-dark";

				// Default-DM-ERT
				RibbonPanel panelPulldown = DMRibbon.CreatePanel(application, "ElectroBIM Design", "Pulldown" + sLight);
				RibbonPanel panelProject = DMRibbon.CreatePanel(application, "ElectroBIM Design", "Project" + sLight);
				RibbonPanel panelSelCoord = DMRibbon.CreatePanel(application, "ElectroBIM Design", "Selective Coordination" + sLight);
				RibbonPanel panelFamily = DMRibbon.CreatePanel(application, "ElectroBIM Design", "Family" + sLight);
        RibbonPanel panelSchedules = DMRibbon.CreatePanel(application, "ElectroBIM Design", "Schedules" + sLight);
        RibbonPanel panelAI = DMRibbon.CreatePanel(application, "ElectroBIM Design", "AI" + sLight);
        RibbonPanel panelTransfer = DMRibbon.CreatePanel(application, "ElectroBIM Design", "Transfer" + sLight);
				RibbonPanel panelCustomization = DMRibbon.CreatePanel(application, "ElectroBIM Design", "Customization" + sLight);
				RibbonPanel panelHelp = DMRibbon.CreatePanel(application, "ElectroBIM Design", "Help" + sLight);

				// Title is what the user sees, so the suffix in the internal name never appears on
				// screen.
				panelPulldown.Title = "Pulldown";
				panelProject.Title = "Project";
				panelSelCoord.Title = "Selective Coordination";
				panelFamily.Title = "Family";
        panelSchedules.Title = "Schedules";
        panelAI.Title = "AI";
        panelTransfer.Title = "Transfer";
				panelCustomization.Title = "Customization";
				panelHelp.Title = "Help";

				// DM-SLD-ERT
				RibbonPanel panelPulldownSld = DMRibbon.CreatePanel(application, "ElectroBIM Single-Line", "Pulldown" + sLight);
				RibbonPanel panelProjectSld = DMRibbon.CreatePanel(application, "ElectroBIM Single-Line", "Project" + sLight);
				RibbonPanel panelEquipment = DMRibbon.CreatePanel(application, "ElectroBIM Single-Line", "Equipment" + sLight);
				RibbonPanel panelFeeders = DMRibbon.CreatePanel(application, "ElectroBIM Single-Line", "Feeders" + sLight);
				RibbonPanel panelUtility = DMRibbon.CreatePanel(application, "ElectroBIM Single-Line", "Utility" + sLight);
				RibbonPanel panelExport = DMRibbon.CreatePanel(application, "ElectroBIM Single-Line", "Export" + sLight);
				RibbonPanel panelCustomizationSld = DMRibbon.CreatePanel(application, "ElectroBIM Single-Line", "Customization" + sLight);
				RibbonPanel panelFamilySld = DMRibbon.CreatePanel(application, "ElectroBIM Single-Line", "Family" + sLight);
				RibbonPanel panelHelpSld = DMRibbon.CreatePanel(application, "ElectroBIM Single-Line", "Help" + sLight);

				panelPulldownSld.Title = "Pulldown";
				panelProjectSld.Title = "Project";
				panelEquipment.Title = "Equipment";
				panelFeeders.Title = "Feeders";
				panelUtility.Title = "Utility";
				panelExport.Title = "Export";
				panelCustomizationSld.Title = "Customization";
				panelFamilySld.Title = "Family";
				panelHelpSld.Title = "Help";

				// Clearing the suffix after the panels exist affects only image file names from
				// here on. For example, "dmert-red-e-32" + sLight + ".png" becomes
				// "dmert-red-e-32.png". Moving this line above the panel creation would also strip
				// "-light" from the panel names that UpdateRibbonVisibility looks for.
				if (sLight == "-light") { sLight = ""; } // User wants no suffixes

				/***** Default-DM-ERT *****/
				// Design ribbon - default pulldown
				PulldownButton pulldownDesign = CreatePulldown(
					panelPulldown,
					"ElectroBIM\nDesign", "ElectroBIM\nDesign",
					"Provides many of the commands on the ElectroBIM Design tab in a single menu.\n\nIntended for use on the Quick Access Toolbar.",
					sUrlBase + "ribbon-command-reference/design-pulldown",
					"dmert-red-e-32" + sLight + ".png", "dmert-red-e-16" + sLight + ".png");

				// Design ribbon - Project
				SplitButton splitCalcPart = CreateSplitButton(
					panelProject,
					"Calculate", "Calculate",
					"Calculates ElectroBIM values and updates shared parameters and single-line diagram graphics.",
					sUrlBase + "ribbon-command-reference/project/calculate");
				// The two calculation commands become members of the Calculate split and are also
				// copied into the Design pulldown. For each, the name field serves as both the
				// panel label and the pulldown label.
				AddSplitButton(
					splitCalcPart, pulldownDesign,
					cmd_1_1_Project_CalcWholeProj.name, cmd_1_1_Project_CalcWholeProj.name,
						"cmd_1_1_Project_CalcWholeProj",
						"Recalculates and updates all of the ElectroBIM settings and values in the entire project.",
						sUrlBase + "ribbon-command-reference/project/calculate", "dmert-calculate-32" + sLight + ".png", "dmert-calculate-16" + sLight + ".png");
				AddSplitButton(
					splitCalcPart, pulldownDesign,
					cmd_1_2_Project_CalcPartOfProj.name, cmd_1_2_Project_CalcPartOfProj.name,
						"cmd_1_2_Project_CalcPartOfProj",
						"Recalculates and updates ElectroBIM settings and values for everything downstream of the specified distribution equipment.",
						sUrlBase + "ribbon-command-reference/project/calculate-part", "dmert-calculate-part-32" + sLight + ".png", "dmert-calculate-part-16" + sLight + ".png");

        // Closes the calculation group in the Design pulldown before the editing commands.
        pulldownDesign.AddSeparator();

				// Each CreateButtons call puts a large button on the Project panel and an
				// image-bearing copy in the Design pulldown.
				CreateButtons(
					panelProject, pulldownDesign,
					cmd_1_3_Project_PanelEdit.name, cmd_1_3_Project_PanelEdit.name, "cmd_1_3_Project_PanelEdit",
						"Edits the settings on panels and other distribution equipment.",
						sUrlBase + "ribbon-command-reference/project/panel-edit", "dmert-red-p-32"+sLight+".png", "dmert-red-p-16"+sLight+".png");
				CreateButtons(
					panelProject, pulldownDesign,
					cmd_1_4_Project_CircuitEdit.name, cmd_1_4_Project_CircuitEdit.name, "cmd_1_4_Project_CircuitEdit",
						"Edits the settings on circuits.",
						sUrlBase + "ribbon-command-reference/project/circuit-edit", "dmert-red-c-32"+sLight+".png", "dmert-red-c-16"+sLight+".png");
				CreateButtons(
					panelProject, pulldownDesign,
					cmd_1_5_Project_InstanceEdit.name, cmd_1_5_Project_InstanceEdit.name, "cmd_1_5_Project_InstanceEdit",
						"Edits the settings on multiple specified family instances.",
						sUrlBase + "ribbon-command-reference/project/instance-edit", "dmert-red-i-32"+sLight+".png", "dmert-red-i-16"+sLight+".png");
				// The panel button keeps the name as it is, while the pulldown copy passes it
				// through DMUtil.RemoveLinebreaks, so the menu entry shows on a single line.
				CreateButtons(
					panelProject, pulldownDesign,
        cmd_1_8_Project_FamilyEdit.name, DMUtil.RemoveLinebreaks(cmd_1_8_Project_FamilyEdit.name), "cmd_1_8_Project_FamilyEdit",
						"Edits the settings on the family of a selected instance, without opening the family.",
						sUrlBase + "ribbon-command-reference/project/family-edit-in-project", "dmert-red-f-32"+sLight+".png", "dmert-red-f-16"+sLight+".png");
				CreateButtons(
					panelProject, pulldownDesign,
					cmd_1_6_Project_OverrideReview.name, cmd_1_6_Project_OverrideReview.name, "cmd_1_6_Project_OverrideReview",
						"Review settings on devices that have been manually changed from the default values on devices in the project.",
						sUrlBase + "ribbon-command-reference/project/override-review", "dmert-red-o-32"+sLight+".png", "dmert-red-o-16"+sLight+".png");

				// Closes the Project group in the Design pulldown.
				pulldownDesign.AddSeparator();

				// Design ribbon - Selective Coordination
				CreateButtons(
					panelSelCoord, pulldownDesign,
					cmd_2_1_SC_GraphInsert.name, cmd_2_1_SC_GraphInsert.namePulldown, "cmd_2_1_SC_GraphInsert",
						"Creates and inserts a selective coordination graph.",
						sUrlBase + "ribbon-command-reference/selective-coordination/graph-insert", "dmert-blue-i-32"+sLight+".png", "dmert-blue-i-16"+sLight+".png");
				// The selective coordination commands use a separate namePulldown field for the
				// pulldown copy, so the menu text can differ from the panel label.
				CreateButtons(
					panelSelCoord, pulldownDesign,
					cmd_2_2_SC_GraphUpdate.name, cmd_2_2_SC_GraphUpdate.namePulldown, "cmd_2_2_SC_GraphUpdate",
						"Updates an existing selective coordination graph.",
						sUrlBase + "ribbon-command-reference/selective-coordination/graph-update", "dmert-blue-u-32"+sLight+".png", "dmert-blue-u-16"+sLight+".png");
				CreateButtons(
					panelSelCoord, pulldownDesign,
					cmd_2_3_SC_GraphEdit.name, cmd_2_3_SC_GraphEdit.namePulldown, "cmd_2_3_SC_GraphEdit",
						"Edits an existing selective coordination graph.",
						sUrlBase + "ribbon-command-reference/selective-coordination/graph-edit", "dmert-blue-g-32"+sLight+".png", "dmert-blue-g-16"+sLight+".png");
				CreateButtons(
					panelSelCoord, pulldownDesign,
					cmd_2_4_SC_CurveEdit.name, cmd_2_4_SC_CurveEdit.namePulldown, "cmd_2_4_SC_CurveEdit",
						"Edits a specific curve on an existing selective coordination graph.",
						sUrlBase + "ribbon-command-reference/selective-coordination/curve-edit", "dmert-blue-c-32"+sLight+".png", "dmert-blue-c-16"+sLight+".png");

        // Closes the selective coordination group; the Family panel adds nothing to the pulldown,
        // so the next group in it is Schedules.
        pulldownDesign.AddSeparator();

				// Design ribbon - Family
				// (HotfixRT-005) This pushbutton will ALWAYS be available
				var btnTemp = DMRibbon.MarkFamily(CreateButtons(panelFamily, null,
					cmd_1_7_Family_FamilyEdit.name, cmd_1_7_Family_FamilyEdit.name, "cmd_1_7_Family_FamilyEdit",
						"Edits the settings on the family.",
						sUrlBase + "ribbon-command-reference/family/family-edit", "dmert-red-f-32"+sLight+".png", "dmert-red-f-16"+sLight+".png"));

        // Design ribbon - Schedules
        PulldownButton pulldownSchedules = CreatePulldown(
					panelSchedules, "Calculation\nSchedules", "Calculation\nSchedules",
					"Commands for creating and viewing schedules that display calculated electrical values.",
					sUrlBase + "ribbon-command-reference/schedules/", "dmert-green-s-32"+sLight+".png", "dmert-green-s-16"+sLight+".png");

				// The schedule commands go into a text-only panel pulldown, whose own image stands
				// for the group, and are also copied into the Design pulldown.
				AddPulldownButton(
					pulldownSchedules, pulldownDesign,
					cmd_3_1_Sch_Fault.name, cmd_3_1_Sch_Fault.namePulldown, "cmd_3_1_Sch_Fault",
						"Creates the fault current schedule, or sets the fault current schedule to the active view.",
						sUrlBase + "ribbon-command-reference/schedules/fault");
				AddPulldownButton(
					pulldownSchedules, pulldownDesign,
					cmd_3_2_Sch_VoltageDrop.name, cmd_3_2_Sch_VoltageDrop.namePulldown, "cmd_3_2_Sch_VoltageDrop",
						"Creates the voltage drop schedule, or sets the voltage drop schedule to the active view.",
						sUrlBase + "ribbon-command-reference/schedules/voltage-drop");
				AddPulldownButton(
					pulldownSchedules, pulldownDesign,
					cmd_3_3_Sch_VoltageDropReview.name, cmd_3_3_Sch_VoltageDropReview.namePulldown, "cmd_3_3_Sch_VoltageDropReview",
						"Creates the voltage drop upsize review schedule, or sets the voltage drop upsize review schedule to the active view.",
						sUrlBase + "ribbon-command-reference/schedules/voltage-drop-review");
				AddPulldownButton(
					pulldownSchedules, pulldownDesign,
					cmd_3_4_Sch_ArcFlash.name, cmd_3_4_Sch_ArcFlash.namePulldown, "cmd_3_4_Sch_ArcFlash",
						"Creates the arc-flash schedule, or sets the arc-flash schedule to the active view.",
						sUrlBase + "ribbon-command-reference/schedules/arc-flash");
				// This entry passes name for both labels, while the other schedule commands use
				// namePulldown for the copy.
				AddPulldownButton(
					pulldownSchedules, pulldownDesign,
					cmd_3_5_Sch_ArcFlashStickers.name, cmd_3_5_Sch_ArcFlashStickers.name, "cmd_3_5_Sch_ArcFlashStickers",
						"Prints arc-flash warning labels for panels and other distribution equipment.",
						sUrlBase + "ribbon-command-reference/schedules/arc-flash-stickers");

				// A second pulldown on the same Schedules panel. Its commands also go into
				// pulldownDesign, with no separator between the two schedule groups there.
				PulldownButton pulldownPanelSchedules = CreatePulldown(
					panelSchedules, "Panel\nSchedules", "Panel\nSchedules",
					"Commands for inserting and updating ElectroBIM panel schedules.",
					sUrlBase + "ribbon-command-reference/schedules/", "dmert-green-p-32"+sLight+".png", "dmert-green-p-16"+sLight+".png");
				AddPulldownButton(
					pulldownPanelSchedules, pulldownDesign,
					cmd_3_6_Sch_PanelScheduleInsert.name, cmd_3_6_Sch_PanelScheduleInsert.namePulldown, "cmd_3_6_Sch_PanelScheduleInsert",
						"Inserts a panel schedule on the active drafting view, using the panel schedule template layout for the specified distribution equipment.",
						sUrlBase + "ribbon-command-reference/schedules/panel-schedule-insert");
				AddPulldownButton(
					pulldownPanelSchedules, pulldownDesign,
					cmd_3_7_Sch_PanelScheduleUpdate.name, cmd_3_7_Sch_PanelScheduleUpdate.namePulldown, "cmd_3_7_Sch_PanelScheduleUpdate",
						"Updates an ElectroBIM panel schedule to reflect the latest calculated values and template layout.",
						sUrlBase + "ribbon-command-reference/schedules/panel-schedule-update");
				AddPulldownButton(
					pulldownPanelSchedules, pulldownDesign,
					cmd_3_8_Sch_PanelScheduleChangeTemplate.name, cmd_3_8_Sch_PanelScheduleChangeTemplate.namePulldown, "cmd_3_8_Sch_PanelScheduleChangeTemplate",
						"Redraws an ElectroBIM panel schedule using a different panel schedule template.",
						sUrlBase + "ribbon-command-reference/schedules/panel-schedule-change-template");

        // Closes the Schedules group in the Design pulldown before the transfer commands.
        pulldownDesign.AddSeparator();

        // Design ribbon - Transfer
        PulldownButton pulldownTransfer = CreatePulldown(
          panelTransfer, "EVOLVE", "EVOLVE",
          "Commands for exchanging data with EVOLVE.",
          sUrlBase + "ribbon-command-reference/transfer",
          "dmert-evolve-32.png", "dmert-evolve-16.png");
        // The Transfer pulldown's image names are fixed strings without sLight, so they do not
        // follow the suffix. Its two commands are also copied into pulldownDesign.
        AddPulldownButton(
          pulldownTransfer, pulldownDesign,
          cmd_4_1_Transfer_EvolveExport.name, cmd_4_1_Transfer_EvolveExport.namePulldown, "cmd_4_1_Transfer_EvolveExport",
            "Exports a conduit run schedule to EVOLVE.",
            sUrlBase + "ribbon-command-reference/transfer/evolve-export");
        AddPulldownButton(
          pulldownTransfer, pulldownDesign,
          cmd_4_2_Transfer_EvolveImport.name, cmd_4_2_Transfer_EvolveImport.namePulldown, "cmd_4_2_Transfer_EvolveImport",
            "Imports conduit lengths from EVOLVE.",
            sUrlBase + "ribbon-command-reference/transfer/evolve-import");

        // Design ribbon - AI
        CreateAIPulldown(panelAI, sLight);

        // Design ribbon - Customization
        CreateCustomizationPulldown(panelCustomization, sLight);

        // Design ribbon - Help
        CreateHelpPulldown(panelHelp, sLight);

        // Separates the Help entry, added directly below, from the transfer commands. The AI,
        // Customization and Help panels contribute nothing else to pulldownDesign.
        pulldownDesign.AddSeparator();

        // This Help button is built directly into the Design pulldown with availability set to
        // true, because there is no panel counterpart to copy from.
        PushButton pushPDFManual = pulldownDesign.AddPushButton(
					CreatePushButton(cmd_Z_01_Help_Help.name, cmd_Z_01_Help_Help.name, "cmd_Z_01_Help_Help",
						"Opens the ElectroBIM documentation in a web browser.",
						sUrlBase + "ribbon-command-reference/help-ribbon/help", true));
        // The images are set after creation, because AddPushButton on a pulldown takes only button
        // data.
        AddImages(ref pushPDFManual, "dmert-grey-h-32"+sLight+".png", "dmert-grey-h-16"+sLight+".png");

				/***** Default-DM-SLD *****/
				// Title Block ribbon - default pulldown
				PulldownButton pulldownSLD = CreatePulldown(
					panelPulldownSld,
					"ElectroBIM\nSingle-Line", "ElectroBIM\nSingle-Line",
					"Provides many of the commands on the ElectroBIM Single-Line tab in a single pulldown.\n\nIntended for use on the Quick Access Toolbar.",
					sUrlBase + "single-line-diagram/single-line-pulldown",
					"dmert-red-1-32" + sLight + ".png", "dmert-red-1-16" + sLight + ".png");

				// A second quick-access pulldown on the same panel that holds only the Feeders
				// panel commands. This keeps the long feeder list out of pulldownSLD.
				PulldownButton pulldownSLDFeeders = CreatePulldown(
					panelPulldownSld,
					"ElectroBIM\nFeeders", "ElectroBIM\nFeeders",
					"Provides commands on the Feeders panel of the ElectroBIM Single-Line tab in a single pulldown.\n\nIntended for use on the Quick Access Toolbar.",
					sUrlBase + "single-line-diagram/feeders-pulldown",
					"dmert-red-f-32" + sLight + ".png", "dmert-red-f-16" + sLight + ".png");

        // Title Block ribbon - Project
        SplitButton splitCalcPartSld = CreateSplitButton(
					panelProjectSld,
					"Calculate", "Calculate",
					"Calculates ElectroBIM values and updates shared parameters and single-line diagram graphics.",
					sUrlBase + "ribbon-command-reference/project/calculate");
				// The Single-Line tab gets its own Calculate split that runs the same command
				// classes as the Design tab. Its members are copied into pulldownSLD instead of
				// pulldownDesign.
				AddSplitButton(
					splitCalcPartSld, pulldownSLD,
					cmd_1_1_Project_CalcWholeProj.name, cmd_1_1_Project_CalcWholeProj.name,
						"cmd_1_1_Project_CalcWholeProj",
						"Recalculates and updates all of the ElectroBIM settings and values in the entire project.",
						sUrlBase + "ribbon-command-reference/project/calculate", "dmert-calculate-32" + sLight + ".png", "dmert-calculate-16" + sLight + ".png");
				AddSplitButton(
					splitCalcPartSld, pulldownSLD,
					cmd_1_2_Project_CalcPartOfProj.name, cmd_1_2_Project_CalcPartOfProj.name,
						"cmd_1_2_Project_CalcPartOfProj",
						"Recalculates and updates ElectroBIM settings and values for everything downstream of the specified distribution equipment.",
						sUrlBase + "ribbon-command-reference/project/calculate-part", "dmert-calculate-part-32" + sLight + ".png", "dmert-calculate-part-16" + sLight + ".png");

        // The generate commands sit in a panel pulldown and are also copied into pulldownSLD,
        // without images in either place.
        PulldownButton pulldownSLDGenerate = CreatePulldown(
					panelProjectSld, "Generate", "Generate",
					"Automatically generate a single-line diagram.",
					sUrlBase + "single-line-diagram/sld-project",
					"dmert-red-g-32" + sLight + ".png", "dmert-red-g-16" + sLight + ".png");
				AddPulldownButton(
					pulldownSLDGenerate, pulldownSLD,
					cmd_OLD_1_1_GenerateOneLine.name, cmd_OLD_1_1_GenerateOneLine.name, "cmd_OLD_1_1_GenerateOneLine",
					"Automatically generate a one-line diagram.",
					sUrlBase + "single-line-diagram/sld-project/generate-one-line");
				AddPulldownButton(
					pulldownSLDGenerate, pulldownSLD,
					cmd_OLD_1_2_GenerateRiser.name, cmd_OLD_1_2_GenerateRiser.name, "cmd_OLD_1_2_GenerateRiser",
					"Automatically generate a riser diagram.",
					sUrlBase + "single-line-diagram/sld-project/generate-riser");

        // Edit goes directly on the Project panel of the Single-Line tab, with a copy in
        // pulldownSLD.
        CreateButtons(
					panelProjectSld, pulldownSLD,
					cmd_OLD_1_3_Edit.name, cmd_OLD_1_3_Edit.name, "cmd_OLD_1_3_Edit",
						"Edits the settings of one or more items on the single-line diagram.",
						sUrlBase + "single-line-diagram/sld-project/sld-edit", "dmert-red-e-32" + sLight + ".png", "dmert-red-e-16" + sLight + ".png");

        // Closes the Single-Line Project group in pulldownSLD.
        pulldownSLD.AddSeparator();

        // Title Block ribbon - Equipment
        CreateButtons(
					panelEquipment, pulldownSLD,
					cmd_OLD_2_1_InsertCreate.name, cmd_OLD_2_1_InsertCreate.namePulldown, "cmd_OLD_2_1_InsertCreate",
						"Inserts a device on the single-line diagram and creates a new device in the model.",
						sUrlBase + "single-line-diagram/sld-equipment/insert-create", "dmert-red-i-32" + sLight + ".png", "dmert-red-i-16" + sLight + ".png");
				CreateButtons(
					panelEquipment, pulldownSLD,
					cmd_OLD_2_2_CopyCreate.name, cmd_OLD_2_2_CopyCreate.namePulldown, "cmd_OLD_2_2_CopyCreate",
						"Copies a device on the single-line diagram and creates a new device in the model.",
						sUrlBase + "single-line-diagram/sld-equipment/copy-create", "dmert-red-c-32" + sLight + ".png", "dmert-red-c-16" + sLight + ".png");
				CreateButtons(
					panelEquipment, pulldownSLD,
					cmd_OLD_2_3_InsertLink.name, cmd_OLD_2_3_InsertLink.namePulldown, "cmd_OLD_2_3_InsertLink",
						"Inserts a device on the single-line diagram and links it to an existing device in the model.",
						sUrlBase + "single-line-diagram/sld-equipment/insert-link", "dmert-orange-i-32" + sLight + ".png", "dmert-orange-i-16" + sLight + ".png");
				CreateButtons(
					panelEquipment, pulldownSLD,
					cmd_OLD_2_4_CopyLink.name, cmd_OLD_2_4_CopyLink.namePulldown, "cmd_OLD_2_4_CopyLink",
						"Copies a device on the single-line diagram and links it to an existing device in the model.",
						sUrlBase + "single-line-diagram/sld-equipment/copy-link", "dmert-orange-c-32" + sLight + ".png", "dmert-orange-c-16" + sLight + ".png");
        // Power and Equipment Move use name for both labels, while the four insert and copy
        // commands above use namePulldown for the pulldown copy.
        CreateButtons(
					panelEquipment, pulldownSLD,
					cmd_OLD_2_5_Power.name, cmd_OLD_2_5_Power.name, "cmd_OLD_2_5_Power",
						"Circuits existing devices together on the single-line diagram and in the model.",
						sUrlBase + "single-line-diagram/sld-equipment/sld-power", "dmert-red-p-32" + sLight + ".png", "dmert-red-p-16" + sLight + ".png");
        CreateButtons(
					panelEquipment, pulldownSLD,
          cmd_OLD_2_6_EquipmentMove.name, cmd_OLD_2_6_EquipmentMove.name, "cmd_OLD_2_6_EquipmentMove",
						"Moves a piece of distribution equipment and redraws connected feeders to the new location.",
						sUrlBase + "single-line-diagram/sld-equipment/equipment-move", "dmert-red-m-32" + sLight + ".png", "dmert-red-m-16" + sLight + ".png");

        // Closes the Equipment group in pulldownSLD. The feeder commands that follow go to
        // pulldownSLDFeeders, not pulldownSLD.
        pulldownSLD.AddSeparator();

				// Title Block ribbon - Feeders
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_01_CircuitInsert.name, cmd_OLD_3_01_CircuitInsert.name, "cmd_OLD_3_01_CircuitInsert",
						"Inserts a feeder for informational purposes on the single-line diagram.",
						sUrlBase + "single-line-diagram/sld-feeders/circuit-insert", "dmert-blue-i-32" + sLight + ".png", "dmert-blue-i-16" + sLight + ".png");
				// Every Feeders panel command is copied into pulldownSLDFeeders in panel order:
				// feeder commands, then segment, graphic and schedule commands.
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_02_FeederAutoDraw.name, cmd_OLD_3_02_FeederAutoDraw.name, "cmd_OLD_3_02_FeederAutoDraw",
						"Automatically redraws an existing feeder with its default path and graphics.",
						sUrlBase + "single-line-diagram/sld-feeders/feeder-auto-draw", "dmert-blue-a-32" + sLight + ".png", "dmert-blue-a-16" + sLight + ".png");
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_03_FeederManualDraw.name, cmd_OLD_3_03_FeederManualDraw.name, "cmd_OLD_3_03_FeederManualDraw",
						"Redraws an existing feeder.",
						sUrlBase + "single-line-diagram/sld-feeders/feeder-manual-draw", "dmert-blue-m-32" + sLight + ".png", "dmert-blue-m-16" + sLight + ".png");
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_04_FeederPhase.name, cmd_OLD_3_04_FeederPhase.name, "cmd_OLD_3_04_FeederPhase",
						"Changes the graphic type for each segment of an existing feeder.",
						sUrlBase + "single-line-diagram/sld-feeders/feeder-phase", "dmert-blue-p-32" + sLight + ".png", "dmert-blue-p-16" + sLight + ".png");
        CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_05_FeederSwap.name, cmd_OLD_3_05_FeederSwap.name, "cmd_OLD_3_05_FeederSwap",
						"Transposes two parallel feeder segments. Connected segments may be moved to maintain the feeders.",
						sUrlBase + "single-line-diagram/sld-feeders/feeder-swap", "dmert-blue-s-32" + sLight + ".png", "dmert-blue-s-16" + sLight + ".png");

				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_06_SegmentMove.name, cmd_OLD_3_06_SegmentMove.name, "cmd_OLD_3_06_SegmentMove",
						"Moves a feeder segment and redraws connected feeders to the new location.",
						sUrlBase + "single-line-diagram/sld-feeders/segment-move", "dmert-light-blue-m-32" + sLight + ".png", "dmert-light-blue-m-16" + sLight + ".png");
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_07_SegmentInsert.name, cmd_OLD_3_07_SegmentInsert.name, "cmd_OLD_3_07_SegmentInsert",
						"Adds segments to an existing feeder.",
						sUrlBase + "single-line-diagram/sld-feeders/segment-insert", "dmert-light-blue-i-32" + sLight + ".png", "dmert-light-blue-i-16" + sLight + ".png");
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_08_SegmentBreak.name, cmd_OLD_3_08_SegmentBreak.name, "cmd_OLD_3_08_SegmentBreak",
						"Adds a break to a feeder segment. Can be used to add bends to a feeder.",
						sUrlBase + "single-line-diagram/sld-feeders/segment-break", "dmert-light-blue-b-32" + sLight + ".png", "dmert-light-blue-b-16" + sLight + ".png");
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_09_SegmentOffset.name, cmd_OLD_3_09_SegmentOffset.name, "cmd_OLD_3_09_SegmentOffset",
						"Sets the offset distance between and ordering of two or more parallel feeder segments.",
						sUrlBase + "single-line-diagram/sld-feeders/segment-offset", "dmert-light-blue-o-32" + sLight + ".png", "dmert-light-blue-o-16" + sLight + ".png");
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_10_SegmentAlign.name, cmd_OLD_3_10_SegmentAlign.name, "cmd_OLD_3_10_SegmentAlign",
						"Aligns two or more parallel feeder segments.",
						sUrlBase + "single-line-diagram/sld-feeders/segment-align", "dmert-light-blue-a-32" + sLight + ".png", "dmert-light-blue-a-16" + sLight + ".png");
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_11_SegmentTrimExtend.name, cmd_OLD_3_11_SegmentTrimExtend.name, "cmd_OLD_3_11_SegmentTrimExtend",
						"Trims or extends two existing feeder segments to form a corner.",
						sUrlBase + "single-line-diagram/sld-feeders/segment-trim-extend", "dmert-light-blue-t-32" + sLight + ".png", "dmert-light-blue-t-16" + sLight + ".png");
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_12_SegmentDelete.name, cmd_OLD_3_12_SegmentDelete.name, "cmd_OLD_3_12_SegmentDelete",
						"Removes a feeder segment and, when possible, joins the remaining segments.",
						sUrlBase + "single-line-diagram/sld-feeders/segment-delete", "dmert-light-blue-d-32" + sLight + ".png", "dmert-light-blue-d-16" + sLight + ".png");

        // The graphic commands start a new group on the panel, but no separator is added to the
        // feeders pulldown between groups.
        CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_13_GraphicMove.name, cmd_OLD_3_13_GraphicMove.name, "cmd_OLD_3_13_GraphicMove",
						"Moves a graphic on a feeder from one segment to another.",
						sUrlBase + "single-line-diagram/sld-feeders/graphic-move", "dmert-tan-m-32" + sLight + ".png", "dmert-tan-m-16" + sLight + ".png");
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_14_GraphicFlip.name, cmd_OLD_3_14_GraphicFlip.name, "cmd_OLD_3_14_GraphicFlip",
						"Flips a graphic on a feeder segment to the other side of the segment.",
						sUrlBase + "single-line-diagram/sld-feeders/graphic-flip", "dmert-tan-f-32" + sLight + ".png", "dmert-tan-f-16" + sLight + ".png");
				CreateButtons(
          panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_15_GraphicRemove.name, cmd_OLD_3_15_GraphicRemove.name, "cmd_OLD_3_15_GraphicRemove",
						"Removes a graphic from a feeder segment.",
						sUrlBase + "single-line-diagram/sld-feeders/graphic-remove", "dmert-tan-r-32" + sLight + ".png", "dmert-tan-r-16" + sLight + ".png");

				// The feeder schedule command is the last entry in both the Feeders panel and
				// pulldownSLDFeeders.
				CreateButtons(
					panelFeeders, pulldownSLDFeeders,
					cmd_OLD_3_16_ScheduleInsert.name, cmd_OLD_3_16_ScheduleInsert.name, "cmd_OLD_3_16_ScheduleInsert",
						"Inserts or updates the feeder schedule on the single-line diagram.",
						sUrlBase + "single-line-diagram/sld-feeders/schedule-insert", "dmert-green-s-32" + sLight + ".png", "dmert-green-s-16" + sLight + ".png");

        // Title Block ribbon - Utility
        CreateButtons(
					panelUtility, pulldownSLD,
					cmd_OLD_4_1_AddModifyGraphic.name, cmd_OLD_4_1_AddModifyGraphic.name, "cmd_OLD_4_1_AddModifyGraphic",
						"Changes the family and type of an existing device graphic or feeder graphic.",
						sUrlBase + "single-line-diagram/sld-utility/add-modify-graphic", "dmert-purple-g-32" + sLight + ".png", "dmert-purple-g-16" + sLight + ".png");
				// The utility commands go back to pulldownSLD, directly after the Equipment group
				// separator.
				CreateButtons(
					panelUtility, pulldownSLD,
					cmd_OLD_4_2_MatchLabels.name, cmd_OLD_4_2_MatchLabels.name, "cmd_OLD_4_2_MatchLabels",
						"Copies the label format of an existing device graphic or feeder graphic, then pastes that label format to one or more other graphics.",
						sUrlBase + "single-line-diagram/sld-utility/match-labels", "dmert-purple-m-32" + sLight + ".png", "dmert-purple-m-16" + sLight + ".png");
				CreateButtons(
					panelUtility, pulldownSLD,
					cmd_OLD_4_3_ChangeLink.name, cmd_OLD_4_3_ChangeLink.name, "cmd_OLD_4_3_ChangeLink",
						"Changes the link between an existing device on the single-line diagram and a device in the model.",
						sUrlBase + "single-line-diagram/sld-utility/change-link", "dmert-purple-l-32" + sLight + ".png", "dmert-purple-l-16" + sLight + ".png");
				CreateButtons(
					panelUtility, pulldownSLD,
					cmd_OLD_4_4_DeleteFromModel.name, cmd_OLD_4_4_DeleteFromModel.name, "cmd_OLD_4_4_DeleteFromModel",
						"Deletes a device or power connection from the single-line diagram and the model.",
						sUrlBase + "single-line-diagram/sld-utility/delete-from-model", "dmert-purple-d-32" + sLight + ".png", "dmert-purple-d-16" + sLight + ".png");
        CreateButtons(
					panelUtility, pulldownSLD,
					cmd_OLD_4_5_HighlightDevice.name, cmd_OLD_4_5_HighlightDevice.name, "cmd_OLD_4_5_HighlightDevice",
						"Highlights a device on the single-line diagram or in the model.",
						sUrlBase + "single-line-diagram/sld-utility/highlight-device", "dmert-purple-h-32" + sLight + ".png", "dmert-purple-h-16" + sLight + ".png");

        // Title Block ribbon - Export
        CreateButtons(
					panelExport, null, // No pulldown macro
					cmd_OLD_5_1_ExportToAutoCAD.name, cmd_OLD_5_1_ExportToAutoCAD.name, "cmd_OLD_5_1_ExportToAutoCAD",
						"Exports one-line diagram information to AutoCAD.",
						sUrlBase + "single-line-diagram/sld-export/export-to-autocad", "dmert-grey-x-32" + sLight + ".png", "dmert-grey-x-16" + sLight + ".png");

        // Title Block ribbon - Family
        var btnTemp2 = DMRibbon.MarkFamily(CreateButtons(
					panelFamilySld, null, // No pulldown macro
					cmd_5_1_Family_InsertConPt.name, cmd_5_1_Family_InsertConPt.name, "cmd_5_1_Family_InsertConPt",
						"Inserts a point on the single-line diagram graphic family to which feeders will connect.",
						sUrlBase + "single-line-diagram/sld-family/insert-connection-point", "dmert-red-i-32" + sLight + ".png", "dmert-red-i-16" + sLight + ".png"));
        // The Single-Line Family panel is built and then hidden at creation. Its visibility is
        // left to DMRibbon.ApplyVisibility, which UpdateRibbonVisibility calls for this tab on
        // each view activation.
        panelFamilySld.Visible = false; // Never to be seen!

        // SLD Customization ribbon - pulldown
        CreateCustomizationPulldown(panelCustomizationSld, sLight);

				// SLD Help ribbon - pulldown
				CreateHelpPulldown(panelHelpSld, sLight);

        // Separates the Help entry below from the utility commands in pulldownSLD.
        pulldownSLD.AddSeparator();

        // Same command as the Design tab's Help entry, with its own tooltip, added directly to
        // pulldownSLD.
        PushButton pushPDFManualSLD = pulldownSLD.AddPushButton(
					CreatePushButton(cmd_Z_01_Help_Help.name, cmd_Z_01_Help_Help.name, "cmd_Z_01_Help_Help",
						"Opens the ElectroBIM command reference in a web browser.",
						sUrlBase + "ribbon-command-reference/help-ribbon/help", true));
        // The images are applied after the button is created, as for the Design pulldown's Help
        // entry.
        AddImages(ref pushPDFManualSLD, "dmert-grey-h-32" + sLight + ".png", "dmert-grey-h-16" + sLight + ".png");
      }
		}


		/// <summary>
		/// Called once for each tab, so each Customization panel gets its own pulldown with the
		/// same entries and internal names. The entries are text-only. None passes an availability
		/// flag, so they follow Revit's default enabling.
		/// </summary>
		private void CreateCustomizationPulldown(
			RibbonPanel panelCustomization, string suffix)
		{
			// The "Customization" Pulldown button
			PulldownButton pulldownCustomization = CreatePulldown(
				panelCustomization, "Customization", "Customization",
				"Commands for customizing the settings used by ElectroBIM.",
				sUrlBase + "ribbon-command-reference/customization/",
				"dmert-grey-c-32" + suffix + ".png", "dmert-grey-c-16" + suffix + ".png");

			// Customization - user options
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_01_Custom_UserOptions.name, cmd_X_01_Custom_UserOptions.name, "cmd_X_01_Custom_UserOptions",
					"Sets user-specific options such as the customization path.",
					sUrlBase + "ribbon-command-reference/customization/user-options"));
			// The separators group the entries: user options; project settings; master feeder IDs
			// for future projects; diagram graphics; and customization export and import.
			pulldownCustomization.AddSeparator();

			// Customization - project options
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_02_Custom_ProjectOptions.name, cmd_X_02_Custom_ProjectOptions.name, "cmd_X_02_Custom_ProjectOptions",
					"Sets options for the current project.",
					sUrlBase + "ribbon-command-reference/customization/options"));
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_03_Custom_WireSizes.name, cmd_X_03_Custom_WireSizes.name, "cmd_X_03_Custom_WireSizes",
					"Defines wire sizes and wire size groups.",
					sUrlBase + "ribbon-command-reference/customization/wire-sizes"));
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_04_Custom_ConduitSizes.name, cmd_X_04_Custom_ConduitSizes.name, "cmd_X_04_Custom_ConduitSizes",
					"Defines conduit sizes and conduit groups.",
					sUrlBase + "ribbon-command-reference/customization/conduit-sizes"));
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_05_Custom_WireAmpacities.name, cmd_X_05_Custom_WireAmpacities.name, "cmd_X_05_Custom_WireAmpacities",
					"Defines the ampacities for sizing breakers, conductors, and grounds.",
					sUrlBase + "ribbon-command-reference/customization/wire-ampacities"));
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_06_Custom_XFMROCPSizes.name, cmd_X_06_Custom_XFMROCPSizes.name, "cmd_X_06_Custom_XFMROCPSizes",
					"Defines OCP sizing criteria for transformers.",
					sUrlBase + "ribbon-command-reference/customization/transformer-ocp-size"));
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_07_Custom_FeederIds.name, cmd_X_07_Custom_FeederIds.name, "cmd_X_07_Custom_FeederIds",
					"Defines feeder IDs for the current project.",
					sUrlBase + "ribbon-command-reference/customization/project-feeder-id-schedule"));
			// The master feeder ID entry is isolated because it edits data for future projects
			// rather than the current one.
			pulldownCustomization.AddSeparator();
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_08_Custom_FeederIds_Master.name, cmd_X_08_Custom_FeederIds_Master.name, "cmd_X_08_Custom_FeederIds_Master",
					"Defines feeder IDs for future projects.",
					sUrlBase + "ribbon-command-reference/customization/master-feeder-id-schedule"));
			pulldownCustomization.AddSeparator();
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_09_CustomOLD_DeviceGraphics.name, cmd_X_09_CustomOLD_DeviceGraphics.name, "cmd_X_09_CustomOLD_DeviceGraphics",
					"Defines single-line diagram graphics for devices.",
					sUrlBase + "ribbon-command-reference/customization/sld-device-graphics"));
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_10_CustomOLD_FeederGraphics.name, cmd_X_10_CustomOLD_FeederGraphics.name, "cmd_X_10_CustomOLD_FeederGraphics",
					"Defines single-line diagram graphics for feeders.",
					sUrlBase + "ribbon-command-reference/customization/sld-feeder-graphics"));
			// Export and import form the last group; import reads a file created by the export
			// entry.
			pulldownCustomization.AddSeparator();
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_11_Custom_Export.name, cmd_X_11_Custom_Export.name, "cmd_X_11_Custom_Export",
					"Saves customization settings for the project as a DMC file.",
					sUrlBase + "ribbon-command-reference/customization/export-customization"));
			pulldownCustomization.AddPushButton(
				CreatePushButton(cmd_X_12_Custom_Import.name, cmd_X_12_Custom_Import.name, "cmd_X_12_Custom_Import",
					"Loads customization settings from a DMC file created with the Export command.",
					sUrlBase + "ribbon-command-reference/customization/import-customization"));
		}

		/// <summary>
		/// Builds the AI pulldown. Only the agent-setup entry passes true, so the export and prompt
		/// entries follow default availability.
		/// </summary>
		private void CreateAIPulldown(RibbonPanel panelAI, string suffix)
		{
			PulldownButton pulldownAI = CreatePulldown(
				panelAI, "AI", "AI",
				"AI-powered tools for exporting your electrical design and connecting AI agents.",
				sUrlBase + "ribbon-command-reference/ai",
				"dmert-purple-ai-32" + suffix + ".png", "dmert-purple-ai-16" + suffix + ".png");

			// The first three entries relate to exporting the model as text and to the two prompts
			// included in that export.
			pulldownAI.AddPushButton(
				CreatePushButton(cmd_AI_ExportToFile.name, cmd_AI_ExportToFile.name, "cmd_AI_ExportToFile",
					"Exports your electrical model data to a text file for use with AI tools.",
					sUrlBase + "ribbon-command-reference/ai/export-model-as-text"));
			pulldownAI.AddPushButton(
				CreatePushButton(cmd_AI_CompanyPrompt.name, cmd_AI_CompanyPrompt.name, "cmd_AI_CompanyPrompt",
					"Edits the company-wide prompt included when exporting the model as text.",
					sUrlBase + "ribbon-command-reference/ai/company-prompt"));
			pulldownAI.AddPushButton(
				CreatePushButton(cmd_AI_ProjectPrompt.name, cmd_AI_ProjectPrompt.name, "cmd_AI_ProjectPrompt",
					"Edits the project-specific prompt included when exporting the model as text.",
					sUrlBase + "ribbon-command-reference/ai/project-prompt"));
			pulldownAI.AddSeparator();
			pulldownAI.AddPushButton(
				CreatePushButton(cmd_AI_ConfigureAgent.name, cmd_AI_ConfigureAgent.name, "cmd_AI_ConfigureAgent",
					"Sets up Claude Desktop, Claude Code, or Codex to work with ElectroBIM.",
					sUrlBase + "ribbon-command-reference/ai/configure-ai", true));
		}

		/// <summary>
		/// Builds the Help pulldown, which is passed through DMRibbon.MarkHelp. Every entry except
		/// parameter removal passes true for the AlwaysAvailable class. Called once per tab, like
		/// the Customization pulldown.
		/// </summary>
		private void CreateHelpPulldown(RibbonPanel panelHelp, string suffix)
		{
			// The "Help" Pulldown button
			PulldownButton pulldownHelp = DMRibbon.MarkHelp(CreatePulldown(
				panelHelp, "Help", "Help",
				"Commands for obtaining help and managing your ElectroBIM installation.",
				sUrlBase + "ribbon-command-reference/help-ribbon/",
				"dmert-grey-h-32" + suffix + ".png", "dmert-grey-h-16" + suffix + ".png"));

			// Help - Help
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_01_Help_Help.name, cmd_Z_01_Help_Help.name, "cmd_Z_01_Help_Help",
				  "Opens the ElectroBIM user manual in a web browser.",
				  sUrlBase + "ribbon-command-reference/help-ribbon/help", true));

			// Help - remote support
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_02_Help_RemoteSupport.name, cmd_Z_02_Help_RemoteSupport.name, "cmd_Z_02_Help_RemoteSupport",
					"Opens a TeamViewer instance that allows DorleRa support to remotely access your machine.",
					sUrlBase + "ribbon-command-reference/help-ribbon/remote-support", true));

			// Help - email support
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_03_Help_EmailSupport.name, cmd_Z_03_Help_EmailSupport.name, "cmd_Z_03_Help_EmailSupport",
					"Drafts an email addressed to support@vendor-docs.example.",
					sUrlBase + "ribbon-command-reference/help-ribbon/send-email-to-support", true));

			// Help - send project
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_04_Help_SendProject.name, cmd_Z_04_Help_SendProject.name, "cmd_Z_04_Help_SendProject",
					"Opens a webpage you can use to send project files to DorleRa support.",
					sUrlBase + "ribbon-command-reference/help-ribbon/send-project", true));
			// Separates the support entries from the license entries.
			pulldownHelp.AddSeparator();

			// Help - update license
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_05_Help_UL.name, cmd_Z_05_Help_UL.name, "cmd_Z_05_Help_UL",
					"Activates or updates your ElectroBIM license.",
					sUrlBase + "ribbon-command-reference/help-ribbon/update-license", true));

			// Help - check in floating license
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_06_Help_CheckInLicense.name, cmd_Z_06_Help_CheckInLicense.name, "cmd_Z_06_Help_CheckInLicense",
					"Checks in your floating license immediately so another user can check it out.",
					sUrlBase + "ribbon-command-reference/help-ribbon/check-in-floating-license", true));
			// Separates the license entries from the update check.
			pulldownHelp.AddSeparator();

			// Help - check for updates
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_07_Help_CheckForUpdates.name, cmd_Z_07_Help_CheckForUpdates.name, "cmd_Z_07_Help_CheckForUpdates",
					"Checks for a newer version of ElectroBIM.",
					sUrlBase + "ribbon-command-reference/help-ribbon/check-for-updates", true));
			// Separates the update check from the breaker database update.
			pulldownHelp.AddSeparator();

			// Help - update breaker database
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_08_Help_UpdateBreakerDatabase.name, cmd_Z_08_Help_UpdateBreakerDatabase.name, "cmd_Z_08_Help_UpdateBreakerDatabase",
					"Updates the breaker database used for selective coordination.",
					sUrlBase + "ribbon-command-reference/help-ribbon/update-breaker-database", true));
			// Parameter removal sits in its own group and is the only Help entry without the
			// AlwaysAvailable flag.
			pulldownHelp.AddSeparator();

			// Help - remove parameters
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_09_Help_RemoveParameters.name, cmd_Z_09_Help_RemoveParameters.name, "cmd_Z_09_Help_RemoveParameters",
					"Removes all ElectroBIM shared parameters from the project.",
					sUrlBase + "ribbon-command-reference/help-ribbon/remove-parameters"));
			// About is kept last, below its own separator.
			pulldownHelp.AddSeparator();

			// Help - about
			pulldownHelp.AddPushButton(
				CreatePushButton(cmd_Z_10_Help_About.name, cmd_Z_10_Help_About.name, "cmd_Z_10_Help_About",
					"Displays version and license information for ElectroBIM.",
					sUrlBase + "ribbon-command-reference/help-ribbon/about", true));
		}

		/// <summary>
		/// Stops the MCP server and flushes analytics. The empty catch means a failed stop cannot
		/// prevent the flush or the Succeeded result.
		/// </summary>
		public Result OnShutdown(RevitApplication application)
		{
			// Stop the MCP server
			try
			{
				// Runs first, so the analytics flush happens even if stopping the server throws.
				ZallaNix.MCP.McpServerHost.Stop();
			}
			catch { /* swallow — don't block Revit shutdown */ }

			// Flush all backgrounded analytics
			DMAnalytics.Flush();

			// Always reports success, whatever happened during the stop.
			return Result.Succeeded;
		}

    // Event handler fires before document created
    private static DocumentType dtBeingCreated;

    /// <summary>
    /// Runs before the document exists. It records only the type, which DocumentCreated reads once
    /// the document is available.
    /// </summary>
    public void DocumentCreating(object sender, DocumentCreatingEventArgs args)
    {
      // Static, so a single value is shared by all handlers and by the static
      // Configure...DuringCreation methods.
      dtBeingCreated = args.DocumentType;
    }

    // Occurs only when a new document is started
    public void DocumentCreated(object sender, DocumentCreatedEventArgs args)
		{
			// A new document without a path or title causes an early return, before either shared
			// flag is changed.
			if (args.Document.PathName == "" || args.Document.Title == "")
				return;

      // Make sure event handlers don't fire
      // during any other routine
      bDisabledDocumentChanged = true;

			// A project or template is configured through ConfigureDocumentDuringCreation. A
			// family uses ConfigureFamilyDuringCreation, whose own guard accepts only the Family
			// type.
			try
			{
        // Project or template
        if (dtBeingCreated == DocumentType.Project ||
            dtBeingCreated == DocumentType.Template)
          Main.ConfigureDocumentDuringCreation(
            args.Document);

        // Family (should never occur)
        else if (dtBeingCreated == DocumentType.Family)
          Main.ConfigureFamilyDuringCreation(
						args.Document);
      }
      catch (Exception e)
			{
        // Exception - error message
        DMCommand.HandleException("Document Created", args.Document.Application, e);
			}

      // Re-allow execution of event handlers
      // that are aware of document types
      Main.dtBeingCreated = DocumentType.Other;
			// Both flags are reset after the try block, so even a failed configuration leaves
			// DocumentChanged enabled and the type set to Other. With Other, the creation-time
			// configure methods return at once if they are called outside this window.
			Main.bDisabledDocumentChanged = false;
		}

		// Event handler fires before document created
		public void DocumentOpening(object sender, DocumentOpeningEventArgs args)
		{
			// Same role as DocumentCreating: the type recorded here is read in DocumentOpened.
			dtBeingCreated = args.DocumentType;
		}

		/// <summary>
		/// Only family documents get work on open. Projects and templates are left as they are and
		/// are configured later through ConfigureDocumentDuringCommand, the first time a command
		/// needs them.
		/// </summary>
		public void DocumentOpened(object sender, DocumentOpenedEventArgs args)
		{
      // Make sure event handlers don't fire
      // during any other routine
      bDisabledDocumentChanged = true;

      try
			{
				// A failed open skips all work, but the flags below are still reset.
				if (args.Status == RevitAPIEventStatus.Succeeded)
				{
					// Project document (not activated)
					if (dtBeingCreated == DocumentType.Project ||
              dtBeingCreated == DocumentType.Template)
					{
             // Nothing to do
					}

					// Family document (activated)
					else if (dtBeingCreated == DocumentType.Family)
					{
						// Configuration runs before the updaters are registered. The updaters are
						// registered for every opened family, even when configuration returns
						// early because the family is not one of this add-in's.
						Main.ConfigureFamilyDuringCreation(args.Document);
						ConnectorRenameUpdater.Register(args.Document);
						FamilyTypeRenameUpdater.Register(args.Document);
					}
				}
			}
      catch (Exception e)
			{
        // Exception - error message
        DMCommand.HandleException("Document Opened", args.Document.Application, e);
      }

			// Re-allow execution of event handlers
      // that are aware of document types
      bDisabledDocumentChanged = false;
			// Resetting to Other ends the window in which ConfigureFamilyDuringCreation accepts
			// calls.
			dtBeingCreated = DocumentType.Other;
		}

		/// <summary>
		/// Refreshes family types before Save As, so the new file carries up-to-date type data.
		/// DocumentChanged is suppressed so that the update does not trigger FamilyChanged.
		/// </summary>
		public void DocumentSavingAs(object sender, DocumentSavingAsEventArgs args)
		{
      // Make sure event handlers don't fire
      // during any other routine
      bDisabledDocumentChanged = true;

      try
			{
				if (args.Document.IsFamilyDocument)
				{
					// Project and template documents need nothing here.
					EditFamilyShared.UpdateFamilyTypes(args.Document);
				}
			}
      catch (Exception e)
			{
        // Exception - error message
        DMCommand.HandleException("Document Saving As", args.Document.Application, e);
			}

      // Re-allow execution of event handlers
      // that are aware of document types
      bDisabledDocumentChanged = false;
		}

    /// <summary>
    /// Same work as DocumentSavingAs, for a plain save.
    /// </summary>
    public void DocumentSaving(object sender, DocumentSavingEventArgs args)
		{
			// Make sure event handlers don't fire
			// during any other routine
			bDisabledDocumentChanged = true;

			try
			{
				// Family type names should always be up-to-date
				if (args.Document.IsFamilyDocument)
				{
					EditFamilyShared.UpdateFamilyTypes(args.Document);
				}

				// Nothing to do for a project or template document
			}
			catch (Exception e)
			{
				DMCommand.HandleException("Document Saving", args.Document.Application, e);
			}

			// Re-allow execution of event handlers
			// that are aware of document types
			bDisabledDocumentChanged = false;
		}

    // Fires before closing the document, so it's still available!
    public void DocumentClosing(object sender, DocumentClosingEventArgs args)
    {
      // Make sure event handlers don't fire
      // during any other routine
      bDisabledDocumentChanged = true;

			// Each of these holds state for a document. They are cleared here while the document
			// is still valid, so nothing refers to a closed document afterwards.
			try
			{
				// remove document data from the settings file holder
				PerDocumentData.RemoveDocument(args.Document);

				// remove document data from the licensing holder
				DMLicense.RemoveDocument(args.Document);

				// Remove schemas checked list
				ElectricalSchemas.hashSchemasChecked.Remove(args.Document);

				// Unregistration mirrors the registration in DocumentOpened. It is called for
				// project documents too, which were never registered.
				ConnectorRenameUpdater.Unregister(args.Document);
				FamilyTypeRenameUpdater.Unregister(args.Document);
			}
			catch (Exception e)
			{
        // Exception - error message
        DMCommand.HandleException("Document Closing", args.Document.Application, e);
			}

			// Re-allow execution of event handlers
      // that are aware of document types
      bDisabledDocumentChanged = false;
    }

		/// <summary>
		/// No work is done after a document closes; all cleanup happens in DocumentClosing.
		/// </summary>
		public void DocumentClosed(object sender, DocumentClosedEventArgs args)
		{
		}

		/// <summary>
		/// Runs on every Idling event. It does work only when the active family document has
		/// bFamilyTypesChanged set, and then refreshes the family types outside any other handler.
		/// The suppression flag is saved and restored rather than cleared, so an outer routine that
		/// had suppressed DocumentChanged keeps it suppressed.
		/// </summary>
		private void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
		{
			// Update family types of the active family document
			// when they have been flagged as changed
			UIApplication uiapp = sender as UIApplication;
			// ActiveUIDocument may be null when no document is open, hence the conditional access.
			Document doc = uiapp != null ? uiapp.ActiveUIDocument?.Document : null;

			if (doc == null || !doc.IsFamilyDocument)
				return;

			// Reads the per-document record that DocumentClosing removes.
			PerDocumentData docData = PerDocumentData.GetData(doc);
			if (!docData.bFamilyTypesChanged)
				return;

			// Make sure event handlers don't fire
			// during the update
			bool bPrevDisabled = bDisabledDocumentChanged;
			// The type update modifies the document, and without this flag DocumentChanged would
			// react to those edits.
			bDisabledDocumentChanged = true;

			try
			{
				try
				{
					EditFamilyShared.UpdateFamilyTypes(doc);
					// The flag is cleared only after the update succeeds. On an exception it stays
					// set, and the update is tried again on a later Idling event.
					docData.bFamilyTypesChanged = false;
					// Saves the record so the cleared flag persists.
					docData.SaveData();
				}
				catch (Exception ex)
				{
					DMCommand.HandleException("Idling Family Type Update", doc.Application, ex);
				}
			}
			finally
			{
				// Restoring in finally keeps DocumentChanged from staying disabled even if an
				// exception escapes the inner catch.
				bDisabledDocumentChanged = bPrevDisabled;
			}
		}

		/// <summary>
		/// Revit raises this after each committed transaction in any document. The method returns
		/// at once while a handler has suppressed it and ignores project documents and families not
		/// configured for the add-in. Otherwise, each modified Family element is passed to
		/// EditFamilyShared.FamilyChanged.
		/// </summary>
		public void DocumentChanged(object sender, DocumentChangedEventArgs args)
		{
			// Make sure event handlers don't fire
			// during any other routine
			if (bDisabledDocumentChanged)
				return;

			// Handle the modified families of the event document
			Document doc = args.GetDocument();

			// Project documents are ignored even when configured; only family documents are
			// processed.
			if (!doc.IsFamilyDocument)
			{
				return; // Not for a project document
			}

			// An unconfigured family produces no FamilyChanged calls, even when Family elements
			// change.
			if (!DMLicense.IsDocConfigured(doc))
			{
				return; // Not a DMERT document
			}

			// Add an event filter
			ElementClassFilter filter = new ElementClassFilter(typeof(Family));

			// The class filter limits the modified ids to Family elements; other modified elements
			// are not returned.
			var modifiedElements = args.GetModifiedElementIds(filter);

			foreach (var elementId in modifiedElements)
			{
				// The element is looked up in the event's document, because a change can come from
				// a document that is not active.
				var modifiedElement = doc.GetElement(elementId);
				// The pattern match also skips an id that no longer resolves to a Family.
				if (modifiedElement is Family f)
				{
					Utilities.Shared.EditFamilyShared.FamilyChanged(f);
				}
			}
		}

    /// <summary>
    /// Works only inside the DocumentCreated window, because the guard requires dtBeingCreated to
    /// be Project or Template. It does nothing for invalid, read-only or already configured
    /// documents, or when schema conversion or the project check fails.
    /// </summary>
    public static void ConfigureDocumentDuringCreation(Document doc)
    {
      if (doc == null || !doc.IsValidObject ||
				(dtBeingCreated != DocumentType.Project && dtBeingCreated != DocumentType.Template) ||
				doc.IsReadOnly ||
			  DMLicense.IsDocConfigured(doc))
			{
				return; // Nothing to do
			}

      // Initial checks
      // for document configuration
			if (!ElectricalSchemas.ConvertProjectSchemasWithBadAppID(doc))
        return;

			// A project not identified as one of this add-in's is left unconfigured; commands may
			// still configure it later through ConfigureDocumentDuringCommand.
			if (!ElectricalSchemas.CheckIfIsDMERTProject(doc))
				return; // Not a DMERT project. Nothing to do

			// Configure the document
			ConfigureDocument(doc);
    }

    // Occurs when any command is used that requires a configured document
    // Returns true if doc properly configured
    public static bool ConfigureDocumentDuringCommand(UIDocument uidoc)
    {
      // Prompts are allowed by default.
      return ConfigureDocumentDuringCommand(uidoc, true);
    }

    // Configures the document with the opportunity to suppress any prompts
    // required to complete the configuration. This is useful for situations
    // where prompting the user would be of a distraction or potentially undesirable.
    // Returns true if doc properly configured
    public static bool ConfigureDocumentDuringCommand(UIDocument uidoc, bool bAllowPrompt)
    {
      // uidoc must not be null; only the Document taken from it is checked.
      Document doc = uidoc.Document;

      // Family documents return false here; commands in a family go through
      // ConfigureFamilyDuringCommand instead.
      if (doc == null || !doc.IsValidObject || doc.IsReadOnly ||
          doc.IsFamilyDocument)
				return false;

      // Document is already configured
      if (DMLicense.IsDocConfigured(doc))
        return true;

			// bAllowPrompt reaches only this first Resolve call. ConfigureDocument then calls
			// Resolve again with prompting allowed, because uidoc is non-null there.
			if (!ProjectDataStorage.Resolve(doc, bAllowPrompt))
			{
				return false;
			}

			// Initial checks for document configuration
			if (!ElectricalSchemas.ConvertProjectSchemasWithBadAppID(doc))
        return false;

			// Clear the cached Job ID BEFORE configuring, but ONLY after the
			// schema-conversion guard has confirmed the document is a configured
			// DMERT document (so we're not firing on legacy unconfigured files).
			//
			// This is the critical safety net for users who copied a template RFA
			// or RVT: the source document's Job ID may still be cached here and
			// leaked into the new project if ConvertProjectSchemasWithBadAppID
			// accepted the file without finding the legacy BadAppId marker.
			// Clearing now guarantees the first command in a fresh copy never
			// reuses a cached ID from the source - each new project gets a
			// brand-new GUID on its first DMERT use.
			ElementInfo.ClearDocumentDataStorage(doc);
			// The UIDocument is passed on, so ConfigureDocument also runs CheckDocumentSchemas and
			// marks the document configured.
			return ConfigureDocument(uidoc, doc);
    }

    // Occurs when the DM software initially loads
    // or when switching between the font and back layouts in a title block
    // or when a project is created from a plain title block, so the new project
    // can keep its default job parameters
    public static bool ConfigureDocument(Document doc)
    {
      // With a null uidoc, ConfigureDocument resolves without prompts, skips CheckDocumentSchemas
      // and does not call MarkDocConfigured.
      return ConfigureDocument(null, doc);
    }

    // Configures a project or template document, using the
    // provided UIDocument for selection/activation behavior.
    public static bool ConfigureDocument(UIDocument uidoc, Document doc)
    {
			// A false result returns before any transaction group is opened, so nothing in the
			// document changes.
			if (!ProjectDataStorage.Resolve(doc, uidoc != null))
			{
				return false;
			}

      // This code makes sure DMCalcEngine can function
      using (new DMUtil.WorkeshareCaches())
      using (TransactionGroup tg = new TransactionGroup(doc, "Initializing ElectroBIM"))
      {
        // All transactions below are grouped. On failure, RollbackIfStarted undoes them together;
        // on success, Assimilate merges them into one undo entry named "Initializing ElectroBIM".
        tg.Start();

        try
        {
          // Mark duplicate project data as superseded
          using (Transaction trans = new Transaction(doc, "Resolved duplicate ElectroBIM project data"))
          {
            // MarkSuperseded writes to the document, so it needs an open transaction inside the
            // group.
            trans.Start();
            // Duplicate project data is marked before the project flag is set, so a later rollback
            // undoes both.
            ProjectDataStorage.MarkSuperseded(doc);
            // Committing only closes this inner transaction; the change can still be undone by
            // rolling back the group.
            trans.Commit();
          }

          // Mark document as using DMERT
          if (ElectricalSchemas.SetIsDMERTProject(doc, true))
          {
            // Create shared parameters and schedules
            string s = DMParameters.AddProjectSharedParameters(doc);
            // A non-empty string is an error message. It is shown, and the whole group is rolled
            // back, which undoes MarkSuperseded and SetIsDMERTProject as well.
            if (s != "")
            {
              DMUtil.MessageBox(s);
              DmExtensions.RollbackIfStarted(tg);
              return false;
            }

            // Create DMERT project schemas
            if (uidoc != null && !ElectricalSchemas.CheckDocumentSchemas(uidoc))
            {
              // Schema creation runs only when a UIDocument is present, so the creation-time path
              // configures without it.
              DmExtensions.RollbackIfStarted(tg);
              return false;
            }
          }
          else
          {
            // When the project flag cannot be set, the group is rolled back and nothing is marked
            // configured.
            DmExtensions.RollbackIfStarted(tg);
            return false;
          }
        }
        catch (Exception e)
        {
          // Exception - error message
          DMCommand.HandleException("Configure Document", doc.Application, e);
          // Any exception is reported, the group is rolled back, and false is returned, so a
          // partly initialized document is never left behind.
          DmExtensions.RollbackIfStarted(tg);
          return false;
        }

        // Finish
        if (uidoc != null && !DMLicense.IsDocConfigured(doc))
          DMLicense.MarkDocConfigured(doc);

        // Initialize data holder for settings
        using (Transaction trans = new Transaction(doc))
        {
          // Runs in its own transaction inside the group, so whatever GetDocumentInfo writes joins
          // the single undo entry created by Assimilate.
          trans.Start("trans");
          DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
          trans.Commit();
        }

        // This code makes sure DMCalcEngine can function
        tg.Assimilate();
      } // Transaction

      // Reached only after the group has been assimilated.
      return true;
    }

    /// <summary>
    /// Works only inside the DocumentOpened window, because the guard requires dtBeingCreated to be
    /// Family. It follows the same order of checks as ConfigureFamilyOnActivate.
    /// </summary>
    public static void ConfigureFamilyDuringCreation(Document doc)
    {
      if (doc == null || !doc.IsValidObject || dtBeingCreated != DocumentType.Family ||
          doc.IsReadOnly || DMLicense.IsDocConfigured(doc))
        return;

      // Initial checks
      // for document configuration
			if (!ElectricalSchemas.ConvertFamilySchemasWithBadAppID(doc, true))
				return;

			// A family not identified as one of this add-in's stays unconfigured here; activating
			// it later repeats these checks.
			if (!ElectricalSchemas.CheckIfIsDMERTFamily(doc))
				return; // Not a DMERT family. Nothing to do

			// Configure the document
			ConfigureFamily(doc);
    }

    // Occurs when any command is used that requires a configured document
    // Returns true if doc properly configured
    public static bool ConfigureFamilyDuringCommand(Document doc)
    {
      // Project documents return false here; they go through ConfigureDocumentDuringCommand.
      if (doc == null || !doc.IsValidObject || doc.IsReadOnly ||
          !doc.IsFamilyDocument)
        return false;

      // Document is already configured
      if (DMLicense.IsDocConfigured(doc))
        return true;

      // Initial checks for document configuration
			if (!ElectricalSchemas.ConvertFamilySchemasWithBadAppID(doc, true))
        return false;

			// Clear the cached Job ID BEFORE configuring, but ONLY after the
			// schema-conversion guard has confirmed the document is a configured
			// DMERT document (so we're not firing on legacy unconfigured families).
			//
			// This is the critical safety net for users who copied a template RFA
			// or RVT: the source document's Job ID may still be cached here.
			// Clearing now guarantees the first command in a fresh copy never
			// reuses a cached ID from the source - each new project gets a 
			// brand-new GUID on its first DMERT use.
			ElementInfo.ClearDocumentDataStorage(doc);
			// Returns ConfigureFamily's result, so a caller sees false on any failed configuration
			// step.
			return ConfigureFamily(doc);
    }

    // Occurs when the DM software initially loads
    // or when switching between the font and back layouts in a title block
    public static bool ConfigureFamily(Document doc)
    {
      // This code makes sure DMCalcEngine can function
      using (TransactionGroup tg = new TransactionGroup(doc, "Initializing ElectroBIM"))
      {
        // Three steps follow. Each returns an error string, which is empty when the step succeeds.
        // The first non-empty string is shown, the whole group is rolled back, and false is
        // returned. For example, a message from CheckFamilySchemas also undoes the shared
        // parameters added just before it.
        tg.Start();

				try
        {
				  // Set family schema as DMERT family
				  ElectricalSchemas.SetIsDMERTFamily(doc, true);

          // Create shared parameters and schedules
          string s = DMParameters.AddFamilySharedParameters(doc);

          // Shared parameters must exist before the schema check and before the family types are
          // initialized.
          if (s != "")
          {
            DMUtil.MessageBox(s);
            DmExtensions.RollbackIfStarted(tg);
            return false;
          }

          // Create DMERT family schemas
					s = ElectricalSchemas.CheckFamilySchemas(doc);

					// A schema error rolls back the family flag and the parameters added above.
					if (s != "")
          {
            DMUtil.MessageBox(s);
            DmExtensions.RollbackIfStarted(tg);
            return false;
          }

          // Force-update instance types
          // when safe to do so
          s = EditFamilyShared.InitFamilyTypes(doc);

          // Failure at this last step still undoes all earlier work in the group.
          if (s != "")
          {
            DMUtil.MessageBox(s);
            DmExtensions.RollbackIfStarted(tg);
            return false;
          }
        }
        catch (Exception e)
        {
          // Exception - error message
          DMCommand.HandleException("Configure Family", doc.Application, e);
          // An exception at any step rolls back the group and returns false, so the document is
          // left unchanged and not marked configured.
          DmExtensions.RollbackIfStarted(tg);
          return false;
        }

        // Finished
        if (!DMLicense.IsDocConfigured(doc))
          DMLicense.MarkDocConfigured(doc);

        // Unlike ConfigureDocument, this path marks the document configured without needing a
        // UIDocument, and then merges everything into one undo entry.
        tg.Assimilate();
      }

			// Reached only after MarkDocConfigured and Assimilate, so a true result means the
			// family is configured.
			return true;
		}
	}
}
