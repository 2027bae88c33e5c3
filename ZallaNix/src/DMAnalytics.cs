using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;
using Segment;
using Segment.Model;

namespace ZallaNix
{
    /// <summary>
    /// Usage analytics, sent through the Segment client. Commands open a scope with BeginCommand;
    /// a scope that was armed is reported as one "Command" event when it closes. Analytics never
    /// interrupts the work it reports on: a failure to send is dropped.
    /// </summary>
    public static class DMAnalytics
    {
        private static string sRevitVersion = "";
        private static string sLicenseState = "";
        private static CommandScope current;

        private sealed class CommandScope : IDisposable
        {
            private readonly CommandScope outer = current;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            public string Name;
            public bool Armed, Deferred;
            public string Result;
            public readonly Properties Props = new Properties();

            public CommandScope() => current = this;

            public void Dispose()
            {
                if (current == this) current = outer;
                if (!Armed || Deferred) return;
                Props["result"] = Result ?? "ok";
                Props["duration_ms"] = clock.ElapsedMilliseconds;
                TrackCommand(Name, Props);
            }
        }

        public static void Init(ControlledApplication app)
        {
            sRevitVersion = app.VersionNumber;
            // The client is made without a write key: none is part of this source.
            Analytics.Initialize("", new Config());
            ReIdentify();
        }

        public static void Flush() => Send(() => Analytics.Client?.Flush());

        /// <summary>Sends who the user is: the email and licence details the licence code stored.</summary>
        public static void ReIdentify()
        {
            var traits = new Traits
            {
                ["email"] = DMUtil.RegGetStr("email"),
                ["company_name"] = DMUtil.RegGetStr("CompanyName"),
                ["customer_id"] = DMUtil.RegGetStr("CustomerId"),
                ["seat_type"] = DMUtil.RegGetStr("SeatType"),
                ["license_id_pp"] = DMUtil.RegGetStr("LicenseIdPP"),
                ["license_id_crypto"] = DMUtil.RegGetStr("LicenseIdCrypto"),
                ["license_state"] = sLicenseState,
            };
            Send(() => Analytics.Client?.Identify(DMUtil.RegGetStr("email"), traits));
        }

        public static void SetLicenseState(bool isTrial) => sLicenseState = isTrial ? "trial" : "paid";

        public static IDisposable BeginCommand() => new CommandScope();

        /// <summary>The open command passed its checks: it is reported when its scope closes.</summary>
        public static void ArmCommand(string name)
        {
            if (current == null) return;
            current.Name = name;
            current.Armed = true;
        }

        /// <summary>The open command is reported later by the code that finishes it (TrackCommand).</summary>
        public static void DeferCommand(string name)
        {
            if (current == null) return;
            current.Name = name;
            current.Deferred = true;
        }

        public static void NoteCommandResult(string result)
        {
            if (current != null) current.Result = result;
        }

        public static void NoteCommandProperty(string key, object value)
        {
            if (current != null) current.Props[key] = value;
        }

        public static void TrackCommand(string name, Properties props) => Track("Command", props, "command", DMUtil.RemoveLinebreaks(name));

        public static void TrackAction(string action, Properties props) => Track("Action", props, "action", action);

        public static void TrackNotice(string notice, Properties props) => Track("Notice", props, "notice", notice);

        public static void TrackAsyncJob(string operation, Properties props) => Track("Async Job", props, "operation", operation);

        public static void TrackContentConverted(string fileName, string reason, long durationMs, string result)
        {
            Track("Content Converted", new Properties { ["file_name"] = fileName, ["reason"] = reason, ["duration_ms"] = durationMs, ["result"] = result });
        }

        /// <summary>handled is false for an error no code path expected; subCode names a known cause.</summary>
        public static void TrackError(bool handled, string message, Exception ex, string subCode = null, Properties props = null)
        {
            props ??= new Properties();
            props["handled"] = handled;
            props["message"] = DMUtil.RemoveLinebreaks(message);
            if (subCode != null) props["sub_code"] = subCode;
            if (current?.Name != null) props["command"] = DMUtil.RemoveLinebreaks(current.Name);
            if (ex != null)
            {
                props["exception_type"] = ex.GetType().FullName;
                props["exception_message"] = ex.Message;
                props["stack"] = DMUtil.StackFrames(DMUtil.CleanExceptionStackTrace(ex.StackTrace), 10);
            }
            Track("Error", props);
        }

        public static void TrackTrialActivated() => Track("Trial Activated");

        public static void TrackTrialLicenseActivated() => Track("Trial License Activated");

        public static void TrackPaidLicenseActivated() => Track("Paid License Activated");

        public static void Track(string eventName) => Track(eventName, new Properties());

        private static void Track(string eventName, Properties props, string key, string value)
        {
            props ??= new Properties();
            props[key] = value;
            Track(eventName, props);
        }

        private static void Track(string eventName, Properties props)
        {
            props["revit_version"] = sRevitVersion;
            props["license_state"] = sLicenseState;
            Send(() => Analytics.Client?.Track(DMUtil.RegGetStr("email"), eventName, props));
        }

        private static void Send(Action send)
        {
            try { send(); }
            catch (Exception) { }
        }

        /// <summary>"Claude Desktop" and "ClaudeDesktop" both give "claude_desktop".</summary>
        public static string ToSnakeCase(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            s = Regex.Replace(s, "([a-z0-9])([A-Z])", "$1_$2");
            return Regex.Replace(s, "[^A-Za-z0-9]+", "_").Trim('_').ToLowerInvariant();
        }
    }
}
