/*
 * Gathers the entry checks and error reporting that the command classes share.
 * CheckProjectDocument gates a command before it runs. Every HandleException overload ends in
 * HandleExceptionMessage, which records the error result in analytics, builds a report from the
 * exception chain and stack trace, and shows a dialog. TryClassifyEnvironmentalFailure, tried
 * before the missing .NET check, decides whether a failure is logged as handled with a sub-code
 * and explained to the user, or logged as unhandled with a generic message. TrackException makes
 * that same decision but shows no dialog.
 */
using System;
using Autodesk.Revit.UI;
using Segment.Model;

namespace ZallaNix
{
    public class DMCommand
    {
        /// <summary>
        /// The &amp;&amp; chain short-circuits left to right. A family document is rejected before
        /// the license is checked, and the document is configured and checked only after the
        /// license passes. The first false result ends the chain, and the caller then skips its
        /// command.
        /// </summary>
        public static bool CheckProjectDocument(ExternalCommandData commandData)
        {
            return !commandData.Application.ActiveUIDocument.Document.IsFamilyDocument && DMLicense.CheckLicense(commandData.Application.ActiveUIDocument, Main.releaseDate) && Main.ConfigureDocumentDuringCommand(commandData.Application.ActiveUIDocument) && DMLicense.CheckDoc(commandData.Application.ActiveUIDocument.Document);
        }

        /// <summary>
        /// Both Revit application overloads start the version text with a newline, so it lands on
        /// its own line right after Version.Build in the report.
        /// </summary>
        public static void HandleException(string commandName, Autodesk.Revit.ApplicationServices.ControlledApplication app, Exception ex)
        {
            HandleException(commandName, "\nRevit Version: " + app.VersionNumber.ToString(), ex);
        }

        /// <summary>
        /// Same as the ControlledApplication overload; the commands use this one and pass
        /// commandData.Application.Application.
        /// </summary>
        public static void HandleException(string commandName, Autodesk.Revit.ApplicationServices.Application app, Exception ex)
        {
            HandleException(commandName, "\nRevit Version: " + app.VersionNumber.ToString(), ex);
        }

        /// <summary>
        /// Without an application the report simply has no Revit version line.
        /// </summary>
        public static void HandleException(string commandName, Exception ex)
        {
            HandleException(commandName, "", ex);
        }

        /// <summary>
        /// The raw commandName goes to analytics as the tracking message, while the dialog text and
        /// report heading use a copy with line breaks removed, so "Feeder\nPhase" is tracked
        /// unchanged but shown on one line.
        /// </summary>
        public static void HandleException(string commandName, string sRevitVersion, Exception ex, Properties props = null)
        {
            HandleExceptionMessage(
                "An error occurred during the \"" + DMUtil.RemoveLinebreaks(commandName) + "\" command.",
                "Command: " + DMUtil.RemoveLinebreaks(commandName),
                sRevitVersion,
                commandName,
                ex,
                props);
        }

        public static void HandleExceptionMessage(string message, string emailFirstLine, Autodesk.Revit.ApplicationServices.Application app, string trackingMessage, Exception ex, Properties props = null)
        {
            HandleExceptionMessage(message, emailFirstLine, "\nRevit Version: " + app.VersionNumber.ToString(), trackingMessage, ex, props);
        }

        public static void HandleExceptionMessage(string message, string emailFirstLine, string trackingMessage, Exception ex, Properties props = null)
        {
            HandleExceptionMessage(message, emailFirstLine, "", trackingMessage, ex, props);
        }

        /// <summary>
        /// Apart from ex and props, each input only shapes text: message is the dialog body,
        /// emailFirstLine heads the report, sRevitVersion follows the build, and trackingMessage
        /// labels the analytics error.
        /// </summary>
        public static void HandleExceptionMessage(string message, string emailFirstLine, string sRevitVersion, string trackingMessage, Exception ex, Properties props)
        {
            // Only the outermost exception's stack trace is used; inner exceptions add their type
            // and message but not their traces.
            string sStackTrace = DMUtil.CleanExceptionStackTrace(ex.StackTrace);
            // ex is reassigned while walking the inner chain, so the outermost exception is kept
            // here for classification, tracking and the dialog.
            Exception oOriginalException = ex;
            // The command result is marked as an error before any dialog, whichever branch
            // follows.
            DMAnalytics.NoteCommandResult("error");

            string sExceptions = "\n\nException Type: " + ex.GetType()?.ToString() + "\n\n" + ex.Message;
            int iExceptionTraceCount = 0;
            // Walks at most 10 inner exceptions and stops if an exception is its own inner
            // exception, so the report holds at most 11 entries. For A wrapping B wrapping C, the
            // loop appends B then C and ends with the count at 2.
            while (ex.InnerException != null && !ReferenceEquals(ex.InnerException, ex) && iExceptionTraceCount < 10)
            {
                ex = ex.InnerException;
                sExceptions += "\n\nInner Exception Type: " + ex.GetType()?.ToString() + "\n\n" + ex.Message;
                iExceptionTraceCount++;
            }

            // Only the outermost exception is classified, so an environmental exception wrapped
            // inside another one falls through to the later branches.
            if (TryClassifyEnvironmentalFailure(oOriginalException, out string sSubCode, out string sDetail))
            {
                DMAnalytics.TrackError(true, trackingMessage, oOriginalException, sSubCode, props);
                // The user sees the explanation first, then the exception's own message, then the
                // caller's message. The report body is the same text in every branch.
                DMUtil.EmailTaskDialog(
                    "ElectroBIM Error",
                    sDetail + "\n\n" + oOriginalException.Message + "\n\n" + message,
                    "ElectroBIM Error",
                    emailFirstLine + "\n" + Version.Name + "\n" + Version.Build + sRevitVersion + sExceptions + "\n\n" + sStackTrace,
                    "Report error by sending an email to support@vendor.example",
                    "Ignore error");
            }
            else if (DMUtil.IsMissingDotNetComponent(oOriginalException, out string sMissingAssembly))
            {
                // Tracked as handled under the fixed sub-code MissingDotNet. The missing assembly
                // name goes to a dedicated dialog instead of the email dialog.
                DMAnalytics.TrackError(true, trackingMessage, oOriginalException, "MissingDotNet", props);
                DMUtil.ShowMissingDotNetComponentDialog(
                    sMissingAssembly,
                    emailFirstLine + "\n" + Version.Name + "\n" + Version.Build + sRevitVersion + sExceptions + "\n\n" + sStackTrace);
            }
            else
            {
                // Anything not recognised is tracked as unhandled with no sub-code, and the dialog
                // shows only the caller's message.
                DMAnalytics.TrackError(false, trackingMessage, oOriginalException, null, props);
                string sTargetApp = "ElectroBIM";
                DMUtil.EmailTaskDialog(
                    sTargetApp + " Error",
                    message,
                    sTargetApp + " Error",
                    emailFirstLine + "\n" + Version.Name + "\n" + Version.Build + sRevitVersion + sExceptions + "\n\n" + sStackTrace,
                    "Report error by sending an email to support@vendor.example",
                    "Ignore error");
            }
        }

        // Analytics only — it never shows a dialog.
        internal static void TrackException(string trackingMessage, Exception ex, Properties props = null)
        {
            // The checks run in the same order as in HandleExceptionMessage, so an exception gets
            // the same handled flag and sub-code whether or not a dialog is shown.
            DMAnalytics.NoteCommandResult("error");

            if (TryClassifyEnvironmentalFailure(ex, out string sSubCode, out string sUnused))
                DMAnalytics.TrackError(true, trackingMessage, ex, sSubCode, props);
            else if (DMUtil.IsMissingDotNetComponent(ex, out string sMissingAssembly))
                DMAnalytics.TrackError(true, trackingMessage, ex, "MissingDotNet", props);
            else
                DMAnalytics.TrackError(false, trackingMessage, ex, null, props);
        }

        // Environmental failures are normal Revit outcomes rather than defects, so they are
        // tracked as handled errors and explained to the user.
        private static bool TryClassifyEnvironmentalFailure(Exception ex, out string subCode, out string detail)
        {
            // Both outputs start null, so every false return leaves them null.
            subCode = null;
            detail = null;
            if (ex == null) return false;

            // The first matching check wins, so the order below decides the sub-code. These four
            // worksharing and server exceptions all share CentralLocked.
            if (ex is Autodesk.Revit.Exceptions.CentralModelContentionException
                || ex is Autodesk.Revit.Exceptions.CentralFileCommunicationException
                || ex is Autodesk.Revit.Exceptions.CentralModelAccessDeniedException
                || ex is Autodesk.Revit.Exceptions.RevitServerInternalException)
            {
                subCode = "CentralLocked";
                detail = "Unable to complete operation due to a Revit worksharing error.\n\n" +
                    "Revit blocked ElectroBIM's attempt to check out the required elements from the central model.\n\n" +
                    "Another user may have those elements checked out. Try again once they have synchronised and relinquished.";
                return true;
            }

            if (ex is Autodesk.Revit.Exceptions.RevitServerCommunicationException)
            {
                subCode = "RevitServerUnreachable";
                detail = "The Revit Server hosting this model could not be reached.\n\n" +
                    "Check your network connection to the server and try again.";
                return true;
            }

            if (ex is Autodesk.Revit.Exceptions.InsufficientResourcesException)
            {
                subCode = "InsufficientResources";
                detail = "Revit ran out of resources for this operation.\n\n" +
                    "This is usually free disk space for Revit's temporary files. " +
                    "Free up space on the drive holding your Windows temp folder and try again.";
                return true;
            }

            // Matches only this exact COM error code; any other COM error moves on to the later
            // checks.
            if (ex is System.Runtime.InteropServices.COMException comEx && comEx.ErrorCode == unchecked((int)0x80263001))
            {
                subCode = "DesktopComposition";
                detail = "Windows desktop composition is disabled, which Revit requires in order to draw.\n\n" +
                    "This usually happens over Remote Desktop. Reconnect with desktop composition enabled, or work on the machine directly.";
                return true;
            }

            // This error code alone is not enough. The stack must also pass through Jet64Lib or
            // ZallaNix.tblBreaker to count as a breaker database fault.
            System.Runtime.InteropServices.COMException oComEx = ex as System.Runtime.InteropServices.COMException;
            // A missing stack trace is treated as empty, so it never counts as passing through
            // either name.
            if (oComEx != null && oComEx.ErrorCode == unchecked((int)0x80010105)
                && ((ex.StackTrace ?? "").IndexOf("Jet64Lib", System.StringComparison.Ordinal) >= 0
                    || (ex.StackTrace ?? "").IndexOf("ZallaNix.tblBreaker", System.StringComparison.Ordinal) >= 0))
            {
                subCode = "BreakerDatabaseFault";
                detail = "The breaker database stopped responding, so breaker curve and trip time information could not be read.\n\n" +
                    "Close and restart Revit, then try again. If this keeps happening, reinstall ElectroBIM, running the installer as an administrator.";
                return true;
            }

            System.IO.IOException oIOEx = ex as System.IO.IOException;
            // Only IOException messages are searched here, and the substring test ignores case.
            if (oIOEx != null && oIOEx.Message.IndexOf("externally altered", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                subCode = "IO";
                detail = "The drive holding this file changed while it was open, so Revit can no longer use it.\n\n" +
                    "This usually means a network drive disconnected or a removable drive was unplugged. " +
                    "Reconnect the drive, reopen the model, and try again.";
                return true;
            }

            // Unlike the checks above, this one accepts any exception type and matches on message
            // text alone.
            if (ex.Message.IndexOf("does not have a resource identified by the URI", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                subCode = "DamagedInstall";
                detail = "A part of ElectroBIM is missing from this computer, so this dialog could not be opened.\n\n" +
                    "The installed files appear to be damaged or only partly updated. " +
                    "Reinstall ElectroBIM, running the installer as an administrator, and try again.";
                return true;
            }

            // A false return sends the caller on to the missing .NET check.
            return false;
        }

        /// <summary>
        /// These three wrappers skip classification and the dialog; the caller chooses the handled
        /// flag directly.
        /// </summary>
        public static void LogHandledException(string trackingMessage, Exception ex, Properties props = null)
        {
            DMAnalytics.TrackError(true, trackingMessage, ex, null, props);
        }

        public static void LogUnhandledException(string trackingMessage, Exception ex, Properties props = null)
        {
            DMAnalytics.TrackError(false, trackingMessage, ex, null, props);
        }

        /// <summary>
        /// Records an error with no exception object, for failures the code detects itself.
        /// </summary>
        public static void LogHandledError(string trackingMessage, Properties props = null)
        {
            DMAnalytics.TrackError(true, trackingMessage, null, null, props);
        }

        /// <summary>
        /// Each name helper puts the area label in front of the command name with its line breaks
        /// removed, giving a one-line label for error reporting.
        /// </summary>
        public static string OneLineErrorName(string commandName)
        {
            return "Single-Line Diagram: " + DMUtil.RemoveLinebreaks(commandName);
        }

        public static string RiserErrorName(string commandName)
        {
            return "Riser Diagram: " + DMUtil.RemoveLinebreaks(commandName);
        }

        public static string SchedulesErrorName(string commandName)
        {
            return "Schedules: " + DMUtil.RemoveLinebreaks(commandName);
        }
    }
}
