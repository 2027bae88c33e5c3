/*
 * Decides whether the add-in may run and in which mode, using a CryptoLicensing key (cl) and a
 * second license object (pp). It covers floating network sessions, online refresh, grace periods
 * after expiry, a built-in "safety" cl key and an evaluation mode. CheckJustLicense is the main
 * entry: it resets the shared static state, tries cl and pp in turn, shows Revit task dialogs, and
 * may recurse after the user enters a license through LicenseActivateView, whose button calls
 * btnActivate_Click. Results live in static fields such as bLicensed, IsDemo and session, so
 * TryVerifyLicenseSilently can answer later without dialogs. Other members mark output text in
 * evaluation mode and track which Revit documents were marked configured this session.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using LogicNP.CryptoLicensing;
using System.IO;
using System.Windows;

namespace ZallaNix
{
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    internal static class DMLicense
    {
        /// <summary>
        /// Created once by CreateLicense, which sets registry storage; UseFallbackLicense,
        /// SetFallbackLicense and Remove read it without a null check, so CreateLicense or Load
        /// must have run first.
        /// </summary>
        internal static CryptoLicense cl = null; //crypto license

        /// <summary>
        /// Created by CreateLicense, replaced by a new instance after a successful online
        /// activation and in CreateExpiredLicense, and set to null by Remove, so code that runs
        /// after Remove must go through CreateLicense or Load before using it.
        /// </summary>
        internal static ProtectionPLUSLicense pp = null; //Software Key license

        /// <summary>
        /// Set to true only by DemoLicenseMessage and cleared by CheckJustLicense and
        /// RefreshTrialState; while true, DemoValue and DemoLines append the trial marker to output
        /// text.
        /// </summary>
        public static bool IsDemo = false;
        /// <summary>
        /// Set by NoteTrialLicense when the cl key counts usage days and the safety key is not in
        /// use; IsTrial combines it with IsDemo for analytics.
        /// </summary>
        public static bool IsTrialLicense = false;
        public static int TrialLicenseDaysRemaining = 0;
        /// <summary>
        /// The grace fields are written by NoteGracePeriod and NoteLapsedLicense and reset at the
        /// start of each full CheckJustLicense run.
        /// </summary>
        public static bool IsInGracePeriod = false;
        public static int GraceDaysRemaining = 0;
        public static DateTime GraceExpiredOn = DateTime.MinValue;
        /// <summary>
        /// Set together with GraceExpiredOn once an expiry is iExpirationLongGracePeriod days or
        /// more in the past, just before the check switches to evaluation mode.
        /// </summary>
        public static bool IsLapsedLicense = false;

        /// <summary>
        /// Floating-license session shared by TryVerifyLicenseSilently, CheckJustLicense and
        /// CloseNetworkSession; null means no session is held in memory.
        /// </summary>
        internal static com.softwarekey.Client.Licensing.Network.NetworkSession session = null;
        /// <summary>
        /// These two fields let ValidateNetworkSession forgive a run of failed validations after
        /// one success; that method shows the count.
        /// </summary>
        internal static bool NetworkSessionValidated = false;
        internal static int NetworkSessionFails = 0;

        /// <summary>
        /// Set by UseFallbackLicense when it accepts a valid cl key as the safety license, together
        /// with the message that caused it; NoteTrialLicense does nothing while this is set.
        /// </summary>
        internal static bool bUsingSafety = false;
        internal static string sSafetyLicenseReason = "";

        /// <summary>
        /// Result of the last full check; TryVerifyLicenseSilently returns false while it is false,
        /// and activation sets it back to false so the next check runs in full and reads the new
        /// license.
        /// </summary>
        private static bool bLicensed = false;

        /// <summary>
        /// True only while the license is served by a floating session; it makes
        /// TryVerifyLicenseSilently poll the server again and lets CloseNetworkSession report close
        /// errors.
        /// </summary>
        private static bool bFloating = false;
        /// <summary>
        /// Time of the last over-limit floating start; TryVerifyLicenseSilently skips polling for
        /// 300 seconds after it.
        /// </summary>
        private static DateTime dtRecheckFloating = DateTime.UtcNow;

        /// <summary>
        /// Days after the pp signature date after which CheckJustLicense asks for an online
        /// refresh; a signature 8 days old gives 8 &gt; 7 and triggers RefreshLicense.
        /// </summary>
        private static int iRefreshFrequency = 7;
        private static int iRefreshRequired = 14;

        /// <summary>
        /// Grace bounds in days after expiry, used through NoteGracePeriod: fewer than 7 days late
        /// is accepted silently, 7 to 14 days shows a warning with the days remaining, and 15 or
        /// more switches to evaluation mode.
        /// </summary>
        private static int iExpirationShortGracePeriod = 7;
        private static int iExpirationLongGracePeriod = 15;

        /// <summary>
        /// Marker added to output values in evaluation mode; RealValue strips it again, and
        /// DemoLines puts it, trimmed, on a line of its own.
        /// </summary>
        public static string DemoSuffix = " (ElectroBIM Trial)";

        /// <summary>
        /// Parameter GUIDs whose values DemoValue(Guid, string) marks in evaluation mode; values of
        /// any other parameter pass through unchanged.
        /// </summary>
        private static readonly HashSet<Guid> setDemoParameters = new HashSet<Guid>
        {
            // Standard wire callout.
            DMP.DMET_Feeder_WireCallout,

            // Compact wire callout.
            DMP.DMET_Feeder_WireCalloutCompact,

            DMP.DMET_Feeder_ConductorWireSize,

            // ElectroBIM - Feeder Size Only
            DMP.DMET_Feeder_ConductorWireSizeOnly,

            // Fault Contribution With Warning At Device
            DMP.DMET_Fault_FaultAtDevice,

            // Fault Contribution No Warning
            DMP.DMET_Fault_FaultAtDevice_NoWarnings,

            // Fault Contribution Utility Node
            DMP.DMET_Fault_FaultUtility,

            // Feeder Voltage Drop
            DMP.DMET_VoltageDrop_Feeder,

            // Feeder Voltage Drop No-Warn
            DMP.DMET_VoltageDrop_Feeder_NoWarnings,

            // ElectroBIM - Panel Name Only
            DMP.DMER_Panel_Name
        };

        /// <summary>
        /// Documents marked configured in this session, each paired with the local time written to
        /// its storage; IsDocConfigured keeps recently used entries at the front and drops entries
        /// for closed documents.
        /// </summary>
        private static List<Tuple<Document, DateTime>> listDocConfigure = new List<Tuple<Document, DateTime>>();

        /// <summary>
        /// True in evaluation mode or with a usage-day limited cl key; passed to
        /// DMAnalytics.SetLicenseState whenever the mode changes.
        /// </summary>
        public static bool IsTrial
        {
            get
            {
                return IsDemo || IsTrialLicense;
            }
        }
        /// <summary>
        /// Marks realValue only when the parameter is in setDemoParameters; the other overload then
        /// applies the IsDemo test.
        /// </summary>
        public static string DemoValue(Guid guidParameter, string realValue)
        {
            if (!setDemoParameters.Contains(guidParameter))
            {
                return realValue;
            }
            return DemoValue(realValue);
        }
        /// <summary>
        /// Appends DemoSuffix in evaluation mode; null, empty and already marked values come back
        /// as they are, so two calls add the marker once. For example "400A" becomes "400A" +
        /// DemoSuffix, and a second call returns that result unchanged.
        /// </summary>
        public static string DemoValue(string realValue)
        {
            if (!IsDemo)
            {
                return realValue;
            }

            if (string.IsNullOrEmpty(realValue))
            {
                return realValue;
            }

            if (realValue.EndsWith(DemoSuffix, StringComparison.Ordinal))
            {
                return realValue;
            }

            return realValue + DemoSuffix;
        }
        /// <summary>
        /// Removes one trailing DemoSuffix regardless of IsDemo, so it also cleans values marked
        /// while evaluation mode was on; unmarked, null or empty strings come back as they are. As
        /// an extension method it can be called as value.RealValue().
        /// </summary>
        public static string RealValue(this string markedValue)
        {
            if (string.IsNullOrEmpty(markedValue))
            {
                return markedValue;
            }

            if (!markedValue.EndsWith(DemoSuffix, StringComparison.Ordinal))
            {
                return markedValue;
            }

            return markedValue.Substring(0, markedValue.Length - DemoSuffix.Length);
        }
        /// <summary>
        /// Multi-line form of DemoValue: the trimmed marker goes on a new line instead of the end
        /// of the text, and text already ending in that trimmed marker is left alone.
        /// </summary>
        public static string DemoLines(string realValue)
        {
            if (!IsDemo)
            {
                return realValue;
            }

            if (string.IsNullOrEmpty(realValue))
            {
                return realValue;
            }

            var lineMark = DemoSuffix.Trim();

            if (realValue.EndsWith(lineMark, StringComparison.Ordinal))
            {
                return realValue;
            }

            return realValue + "\n" + lineMark;
        }
        /// <summary>
        /// Records a usage-day limited cl key as a trial and reports the new state. It does nothing
        /// while the safety key is in use, when cl does not exist, or when cl has no usage-day
        /// limit, so callers clear IsTrialLicense beforehand to avoid a stale value.
        /// </summary>
        private static void NoteTrialLicense()
        {
            if (bUsingSafety || null == cl || !cl.HasMaxUsageDays)
            {
                return;
            }

            IsTrialLicense = true;
            TrialLicenseDaysRemaining = cl.RemainingUsageDays;
            DMAnalytics.SetLicenseState(IsTrial);
        }
        /// <summary>
        /// Records the grace state and returns whether a warning should be shown.
        /// GraceDaysRemaining counts down from iExpirationLongGracePeriod: 10 days past expiry
        /// gives 15 - 10 = 5 remaining and returns true (10 &gt;= 7), while 3 days gives 12
        /// remaining and returns false, so the caller accepts the license without a dialog.
        /// </summary>
        private static bool NoteGracePeriod(DateTime expiredOn, TimeSpan expirationLength)
        {
            IsInGracePeriod = true;
            GraceExpiredOn = expiredOn;
            GraceDaysRemaining = iExpirationLongGracePeriod - expirationLength.Days;
            return (expirationLength.Days >= iExpirationShortGracePeriod);
        }
        /// <summary>
        /// Records an expiry that is past the grace period, just before the caller switches to
        /// evaluation mode; on these paths the lapse test runs first, so IsInGracePeriod stays
        /// false.
        /// </summary>
        private static void NoteLapsedLicense(DateTime expiredOn)
        {
            IsLapsedLicense = true;
            GraceExpiredOn = expiredOn;
        }
        /// <summary>
        /// Updates the trial flags without dialogs or network sessions. If pp.Load succeeds, or cl
        /// loads as valid, the trial, grace and lapse flags are cleared, and in the cl case the
        /// usage-day trial is then recorded again. If neither holds the flags keep their earlier
        /// values, and any exception is swallowed so the caller sees no failure.
        /// </summary>
        public static void RefreshTrialState()
        {
            try
            {
                // Needed because pp and cl may not exist yet, for example after Remove.
                CreateLicense();
                if (pp.Load())
                {
                    IsDemo = false;
                    IsTrialLicense = false;
                    TrialLicenseDaysRemaining = 0;
                    IsInGracePeriod = false;
                    IsLapsedLicense = false;
                    return;
                }
                // cl is only consulted when pp does not load, giving pp the same priority it has
                // in CheckJustLicense.
                cl.Load();
                if (cl.Status == LicenseStatus.Valid)
                {
                    IsDemo = false;
                    IsTrialLicense = false;
                    TrialLicenseDaysRemaining = 0;
                    IsInGracePeriod = false;
                    IsLapsedLicense = false;
                    NoteTrialLicense();
                    return;
                }
            }
            catch
            {
            }
        }
        public const string sMarkDocConfiguredTransaction = "MarkDocConfigured";
        /// <summary>
        /// Writes the current local time, split into integer fields, to the document's user data
        /// storage and records the same time in listDocConfigure. The stored millisecond is one
        /// higher because the in-memory DateTime also keeps sub-millisecond ticks that the integer
        /// fields lose: 12:00:00.4567 stores 457, which reads back as later than the recorded
        /// value, so the &gt;= test in IsDocConfigured passes. If no storage is returned, nothing
        /// is recorded and the document counts as not configured.
        /// </summary>
        public static void MarkDocConfigured(Document doc)
        {
            // Starts its own Revit transaction, so the caller must not already have one open on
            // doc.
            using (var tx = new Autodesk.Revit.DB.Transaction(doc, sMarkDocConfiguredTransaction))
            {
                tx.Start();
                var storage = ElementInfo.GetDocumentUserDataStorage(doc, true);
                if (null != storage)
                {
                    var info = ElementInfo.GetDocumentUserInfo(storage);
                    var now = DateTime.Now;
                    info.SetInt("ConfigTimeYear", now.Year);
                    info.SetInt("ConfigTimeMonth", now.Month);
                    info.SetInt("ConfigTimeDay", now.Day);
                    info.SetInt("ConfigTimeHour", now.Hour);
                    info.SetInt("ConfigTimeMinute", now.Minute);
                    info.SetInt("ConfigTimeSecond", now.Second);
                    info.SetInt("ConfigTimeMillisecond", now.Millisecond + 1);
                    info.SaveDuringTransaction();
                    // Each call adds a new entry, so one document can appear more than once;
                    // lookups act on the first match.
                    var valueToAdd = new Tuple<Document, DateTime>(doc, now);
                    listDocConfigure.Add(valueToAdd);
                }
                tx.Commit();
            }
        }
        /// <summary>
        /// Answers from cached state without dialogs. It returns false if the last full check did
        /// not license and true for a non-floating license. For a floating license it returns true
        /// while the certificate was polled within 300 seconds or an over-limit start happened
        /// within 300 seconds; otherwise it polls and validates the session. If that fails it
        /// closes the session and returns false so the caller runs a full check, and with no
        /// session it also returns false.
        /// </summary>
        public static bool TryVerifyLicenseSilently()
        {
            if (!bLicensed)
            {
                return false;
            }

            if (!bFloating)
            {
                return true;
            }

            if (null != session)
            {
                if ((null != session.Certificate) &&
                    (DateTime.UtcNow.Subtract(session.Certificate.LastPollDate).TotalSeconds < 300))
                {
                    return true;
                }

                if (DateTime.UtcNow.Subtract(dtRecheckFloating).TotalSeconds < 300)
                {
                    return true;
                }

                // A new service client is built for each poll and pointed at the configured
                // floating-service URL.
                com.softwarekey.Client.WebService.XmlNetworkFloatingService.XmlNetworkFloatingService xmlNFS = new com.softwarekey.Client.WebService.XmlNetworkFloatingService.XmlNetworkFloatingService();
                xmlNFS.Url = WebServiceHelper.m_XmlNetworkFloatingServiceUrl;

                if (session.PollSession(xmlNFS) && ValidateNetworkSession())
                {
                    return true;
                }
                // Closing sets session to null, so the next full check starts by reading the saved
                // certificate or by opening a new session.
                CloseNetworkSession(false);
            }

            return false;
        }
        /// <summary>
        /// Full license check. Unless a dialog is requested it first tries
        /// TryVerifyLicenseSilently, then resets all public state and checks, in order: an expired
        /// cl key with feature 1, then pp (refresh, validation, floating session), then cl's own
        /// status. At the end, bDoDialog shows LicenseActivateView and repeats the check, a set
        /// swkLoadError makes bUseFallbackLicense the result, and otherwise cl.Status decides.
        /// Several branches recurse after the user enters a new license, and each path that
        /// licenses sets bLicensed.
        /// </summary>
        public static bool CheckJustLicense
            (
            bool bDoDialog, 
            UIDocument uidoc,
            DateTime dtReleaseDate)
        {
            var doc = uidoc.Document;
            Version.Check(false, doc.Application);
            if (!bDoDialog)
            {
                if (TryVerifyLicenseSilently())
                {
                    return true;
                }
            }
            // From here on this is a full check, so the shared mode flags are reset and reported
            // before the licenses are read; a branch that returns early leaves them at these
            // defaults unless it set them itself.
            CreateLicense();
            // bUseFallbackLicense holds the result whenever swkLoadError is set at the end;
            // swkLoadError becomes true once pp has loaded or reported a load error, and false
            // again when a later pp load fails without an error.
            var bUseFallbackLicense = false;
            var swkLoadError = false;
            // cryptoKeyActive marks an expired feature-1 cl key whose expiry is on or before
            // dtReleaseDate; the later expiry branches then show the expired-permanent message
            // instead of granting a grace period.
            var cryptoKeyActive = false;
            IsDemo = false;
            IsTrialLicense = false;
            TrialLicenseDaysRemaining = 0;
            IsInGracePeriod = false;
            GraceDaysRemaining = 0;
            GraceExpiredOn = DateTime.MinValue;
            IsLapsedLicense = false;
            bUsingSafety = false;
            sSafetyLicenseReason = "";
            DMAnalytics.SetLicenseState(IsTrial);
            // An expired cl key with feature 1 is the case the messages below call a permanent
            // license: it licenses any build released before its expiry. An expiry later than
            // dtReleaseDate returns true at once, while an expiry on or before it falls through
            // with cryptoKeyActive set.
            if (cl.Load() &&
                cl.Status == LicenseStatus.Expired &&
                cl.IsFeaturePresentEx(1))
            {
                // The cl code goes to the registry before the release-date test, so it is recorded
                // even when the key is too old for this build.
                DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
                if (cl.DateExpires > dtReleaseDate)
                {
                    bLicensed = true;
                    return true;
                }
                cryptoKeyActive = true;
            }
            // pp takes priority over cl: once it loads, the pp branches below set swkLoadError and
            // the result comes from bUseFallbackLicense.
            if (pp.Load())
            {
                RecordSoftwareKeyIdentity();
                swkLoadError = true;
                // Days since the pp signature; more than iRefreshFrequency (7), or a passed
                // EffectiveEndDate, triggers an online refresh, so 7.5 days refreshes while 6.9
                // does not.
                var ts = DateTime.UtcNow.Subtract(pp.SignatureDate).TotalDays;
                var bValidate = true;
                if (ts > iRefreshFrequency ||
                    DateTime.Today > pp.EffectiveEndDate)
                {
                    var sLicenceContent = "";
                    // After a successful refresh the new content is saved; a failed save only
                    // produces a diagnostic dialog and the check goes on.
                    if (pp.RefreshLicense(WebServiceHelper.m_XmlLicenseFileServiceUrl, ref sLicenceContent))
                    {
                        bValidate = true;
                        if (!pp.Save(sLicenceContent))
                        {
                            DMUtil.EmailDiagnosticTaskDialog(
                                "Error Saving License File",
                                "Error saving license file.\n\nThe software will continue to work, but this error could cause problems in the future." + pp.GetError(),
                                "ElectroBIM: Saving PP License File",
                                "There was an error saving my PP license file." + pp.GetError());
                        }
                        // If the refreshed license still ends before today, pp is loaded again. A
                        // failed reload uses the safety license when pp reports an error;
                        // otherwise cl decides, giving evaluation mode when cl has no code and the
                        // activation dialog for any other cl load failure.
                        if (DateTime.Today > pp.EffectiveEndDate)
                        {
                            if (!pp.Load())
                            {
                                bValidate = false;
                                if (null != pp.LastError)
                                {
                                    swkLoadError = true;
                                    bUseFallbackLicense = UseFallbackLicense(dtReleaseDate, uidoc, "Error loading license." + pp.GetError(), "Loading Error" + pp.GetError());
                                }
                                else
                                {
                                    swkLoadError = false;
                                    if (!cl.Load())
                                    {
                                        if (null == cl.LicenseCode)
                                        {
                                            return DemoLicenseMessage(bDoDialog,uidoc,dtReleaseDate);
                                        }
                                        bDoDialog = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed refresh does not stop the check: bValidate stays true, so
                        // validation below still runs and may replace this result.
                        bUseFallbackLicense = UseFallbackLicense(dtReleaseDate, uidoc, "Error refreshing your license." + pp.GetError(), "Refresh Error" + pp.GetError());
                        bDoDialog = false;
                    }
                }
                if (bValidate)
                {
                    if (pp.Validate())
                    {
                        // A floating license needs a live network session: the saved certificate
                        // is reused if there is one, otherwise a new session is opened, and then
                        // the session is polled and validated.
                        if (pp.IsFloating())
                        {
                            com.softwarekey.Client.WebService.XmlNetworkFloatingService.XmlNetworkFloatingService xmlNFS = new com.softwarekey.Client.WebService.XmlNetworkFloatingService.XmlNetworkFloatingService();
                            xmlNFS.Url = WebServiceHelper.m_XmlNetworkFloatingServiceUrl;
                            var sPollError = "";
                            // An existing certificate file is turned into a session and polled; if
                            // polling fails, session is set to null and sPollError is kept, which
                            // later decides how an all-licenses-in-use error is handled.
                            if (File.Exists(pp.sAppDataFloatingLicense))
                            {
                                com.softwarekey.Client.Licensing.Network.NetworkSessionCertificate cert = new com.softwarekey.Client.Licensing.Network.NetworkSessionCertificate(ProtectionPLUSLicense.key, pp.sAppDataFloatingLicense, true, true);
                                session = new com.softwarekey.Client.Licensing.Network.NetworkSession(ProtectionPLUSLicense.key, true, true, new List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm>(new com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm[] { new com.softwarekey.Client.Licensing.NicIdentifierAlgorithm(), new com.softwarekey.Client.Licensing.ComputerNameIdentifierAlgorithm(), new com.softwarekey.Client.Licensing.HardDiskVolumeSerialIdentifierAlgorithm() }), pp.sAppDataFloatingLicense, true);

                                if (!session.PollSession(xmlNFS))
                                {
                                    // Only error 9102 with extended error 5000 is retried, once,
                                    // after a 5 second wait; any other poll error is final.
                                    if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5000)
                                    {
                                        System.Threading.Thread.Sleep(5000);
                                        if (!session.PollSession(xmlNFS))
                                        {
                                            sPollError = pp.GetError(session.LastError);
                                            session = null;
                                        }
                                    }
                                    else
                                    {
                                        sPollError = pp.GetError(session.LastError);
                                        session = null;
                                    }
                                }
                            }
                            else
                            {
                                // Without a certificate file, any session still held in memory is
                                // closed before a new one is opened.
                                CloseNetworkSession(false);
                            }
                            bool bOpened = true;
                            if (null == session)
                            {
                                // A new session, built with false as its last argument unlike the
                                // certificate-based one, is opened with the license ID, activation
                                // password and a "user, machine" label; the same 9102/5000 case is
                                // retried once after 5 seconds.
                                session = new com.softwarekey.Client.Licensing.Network.NetworkSession(ProtectionPLUSLicense.key, true, true, new List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm>(new com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm[] { new com.softwarekey.Client.Licensing.NicIdentifierAlgorithm(), new com.softwarekey.Client.Licensing.ComputerNameIdentifierAlgorithm(), new com.softwarekey.Client.Licensing.HardDiskVolumeSerialIdentifierAlgorithm() }), pp.sAppDataFloatingLicense, false);
                                if (!session.OpenSession(pp.LicenseID, pp.ActivationPassword, Environment.UserName + ", " + System.Environment.MachineName, xmlNFS))
                                {
                                    bOpened = false;
                                    if (session.LastError.ErrorNumber == 9102)
                                    {
                                        if (session.LastError.ExtendedErrorNumber == 5000)
                                        {
                                            System.Threading.Thread.Sleep(5000);
                                            bOpened = session.OpenSession(pp.LicenseID, pp.ActivationPassword, Environment.UserName + ", " + System.Environment.MachineName, xmlNFS);
                                        }
                                    }
                                }
                            }
                            // Polling and validation only run on an opened session; bPolled and
                            // bValidated also feed the diagnostic text if a step fails.
                            bool bPolled = false;
                            bool bValidated = false;
                            var sValidateError = "";
                            if ((null != session) && (bOpened))
                            {
                                bPolled = session.PollSession(xmlNFS);
                                if (bPolled)
                                {
                                    bValidated = ValidateNetworkSession(out sValidateError);
                                }
                                else
                                {
                                    if (session.LastError.ErrorNumber == 9102)
                                    {
                                        if (session.LastError.ExtendedErrorNumber == 5000)
                                        {
                                            System.Threading.Thread.Sleep(5000);
                                            bPolled = session.PollSession(xmlNFS);
                                            if (bPolled)
                                            {
                                                bValidated = ValidateNetworkSession(out sValidateError);
                                            }
                                        }
                                    }
                                }
                            }
                            // All four steps succeeded: the certificate is saved for the next
                            // start, SetFallbackLicense installs the safety cl key unless a
                            // feature-1 key exists, and the check returns true through
                            // bUseFallbackLicense.
                            if ((null != session) && (bOpened) && (bPolled) && (bValidated))
                            {
                                pp.SaveCertificate(session);
                                SetFallbackLicense();
                                bFloating = true;
                                bUseFallbackLicense = true;
                                swkLoadError = true;
                            }
                            else
                            {
                                // Failure handling depends on the session's last error; most paths
                                // either decide the result here or pass it to UseFallbackLicense,
                                // and clear bDoDialog so the activation dialog does not follow.
                                if (null == session)
                                {
                                    bFloating = false;
                                    bUseFallbackLicense = UseFallbackLicense(dtReleaseDate, uidoc, "Error getting floating license session.", "Floating License Session Error");
                                    bDoDialog = false;
                                }
                                else if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5019)
                                {
                                    if (!cryptoKeyActive)
                                    {
                                        // ts2 counts whole days since EffectiveEndDate; 9 days
                                        // late fails the >= 15 test and NoteGracePeriod returns
                                        // true, so the warning shows 15 - 9 = 6 days remaining.
                                        var ts2 = DateTime.Today - pp.EffectiveEndDate;
                                        if (ts2.Days >= iExpirationLongGracePeriod)
                                        {
                                            NoteLapsedLicense(pp.EffectiveEndDate);
                                            return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);
                                        }
                                        else if (NoteGracePeriod(pp.EffectiveEndDate, ts2))
                                        {
                                            var dialog = new TaskDialog("ElectroBIM");
                                            dialog.TitleAutoPrefix = false;
                                            dialog.MainInstruction = "Temporary License State, " + GraceDaysRemaining.ToString() + " Days Remaining";
                                            dialog.MainContent = "Our license server is reporting that your license expired on " +
    pp.EffectiveEndDate.ToShortDateString() +
    ".\n\nIt is possible you are seeing this message in error.\n\nContact us and we can help you resolve the problem.\n\nYou can continue to work while your license is in this temporary state.\n\nLicense ID: " +
    pp.LicenseID.ToString() + " (Error 1)\n\nPhone number: 800-555-0100 x2";
                                            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send email to ask for help");
                                            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                                            dialog.CommonButtons = TaskDialogCommonButtons.Close;
                                            dialog.DefaultButton = TaskDialogResult.Close;
                                            TaskDialogResult tdResult = dialog.Show();
                                            if (tdResult == TaskDialogResult.CommandLink1)
                                            {
                                                DMUtil.EmailTaskDialog(
                                                    "License has expired.", "",
                                                    "ElectroBIM: Expired License",
                                                    "My ElectroBIM license is marked expired. Can you update the license if I have paid or provide me billing details so I can pay?" +
                                                    "\n\nLicense ID: " +
    pp.LicenseID.ToString() + "\n\nExpiration Error Code 1\nExpiration Date: " +
    pp.EffectiveEndDate.ToString("d") +
    pp.GetError());
                                            }
                                        }
                                        // Within the grace period the license counts as valid
                                        // whether or not the dialog appeared or help was
                                        // requested.
                                        bLicensed = true;
                                        return true;
                                    }
                                    else
                                    {
                                        return ExpiredPermanentLicenseMessage(bDoDialog, uidoc, dtReleaseDate, "CheckJustLicense 1");
                                    }
                                }
                                else if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5028)
                                {
                                    if (sPollError != "")
                                    {
                                        var dialog = new TaskDialog("ElectroBIM");
                                        dialog.TitleAutoPrefix = false;
                                        dialog.MainInstruction = "No Floating Licenses Remaining";
                                        dialog.MainContent = "All your floating licenses are in use.";
                                        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Use the software anyway. A note will be made that you need more licenses.");
                                        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Do not use the software.");
                                        dialog.CommonButtons = TaskDialogCommonButtons.Close;
                                        dialog.DefaultButton = TaskDialogResult.Close;
                                        TaskDialogResult tdResult = dialog.Show();
                                        // Running anyway reopens the session, accepts the license
                                        // even if reopening fails, and starts the 300 second quiet
                                        // period of TryVerifyLicenseSilently. Declining denies the
                                        // license. Closing the dialog changes neither flag, so the
                                        // result stays as set earlier and bDoDialog may still show
                                        // the activation dialog.
                                        if (tdResult == TaskDialogResult.CommandLink1)
                                        {
                                            DMAnalytics.Track("License Limit Overridden");
                                            if (session.OpenSession(pp.LicenseID, pp.ActivationPassword, Environment.UserName + ", " + System.Environment.MachineName, xmlNFS))
                                            {
                                                ValidateNetworkSession();
                                            }
                                            bFloating = true;
                                            bUseFallbackLicense = true;
                                            bDoDialog = false;
                                            dtRecheckFloating = DateTime.UtcNow;
                                        }
                                        if (tdResult == TaskDialogResult.CommandLink2)
                                        {
                                            bUseFallbackLicense = false;
                                            bDoDialog = false;
                                        }
                                    }
                                    else
                                    {
                                        // Without an earlier poll error, diagnostics with the
                                        // open, poll and validate results are sent and the user
                                        // may then work, as on the override path.
                                        var sBodyText =
                                            "\n\nOpened: ";
                                        var sPolled =
                                            "\nPolled: ";
                                        var sValidated =
                                            "\nValidated: ";
                                        if (bOpened)
                                        {
                                            sBodyText += "Success";
                                        }
                                        else
                                        {
                                            sBodyText += "Failed";
                                        }
                                        if (bPolled)
                                        {
                                            sPolled += "Success";
                                        }
                                        else
                                        {
                                            sPolled += "Failed";
                                        }
                                        if (bValidated)
                                        {
                                            sValidated += "Success";
                                        }
                                        else
                                        {
                                            sValidated += "Failed";
                                        }
                                        DMUtil.EmailDiagnosticTaskDialog(
                                            "No Floating Licenses Remaining",
                                            "The server is reporting that all your floating licenses are in use, though it appears it might be confused about that.",
                                            "ElectroBIM: Floating License Error",
                                            "The server reported that all floating licenses are in use.\n\nPollSession failed when reading in existing certificate file.\n\nIt is possible the PollSession error is causing the license count to be reported incorrectly." + 
                                            pp.GetError(session.LastError) +
sBodyText +
sPolled +
sValidated);
                                        if (session.OpenSession(pp.LicenseID, pp.ActivationPassword, Environment.UserName + ", " + System.Environment.MachineName, xmlNFS))
                                        {
                                            ValidateNetworkSession();
                                        }
                                        bFloating = true;
                                        bUseFallbackLicense = true;
                                        bDoDialog = false;
                                        dtRecheckFloating = DateTime.UtcNow;
                                    }
                                }
                                else if (session.LastError.ErrorNumber == 9101 && session.LastError.ToString().Contains("licensing.vendor.example"))
                                {
                                    var sValidateErrorLol = pp.GetError(session.LastError);
                                    CloseNetworkSession(false);
                                    bFloating = false;
                                    bUseFallbackLicense = UseFallbackLicense(dtReleaseDate, uidoc, "Error connecting to floating license server.", "Remote Connection Error" + sValidateErrorLol);
                                    session = null;
                                    bDoDialog = false;
                                }
                                else
                                {
                                    // Any other error: the diagnostic text gathers the validation
                                    // message, the session error, the encryption key ID when the
                                    // extended error is 5000, and the open, poll and validate
                                    // results; then the session is closed and the safety license
                                    // decides.
                                    var sBodyText =
                                        "\n\nOpened: ";
                                    var sPolled =
                                        "\nPolled: ";
                                    var sValidated =
                                        "\nValidated: ";
                                    if (bOpened)
                                    {
                                        sBodyText += "Success";
                                    }
                                    else
                                    {
                                        sBodyText += "Failed";
                                    }
                                    if (bPolled)
                                    {
                                        sPolled += "Success";
                                    }
                                    else
                                    {
                                        sPolled += "Failed";
                                    }
                                    if (bValidated)
                                    {
                                        sValidated += "Success";
                                    }
                                    else
                                    {
                                        sValidated += "Failed";
                                    }
                                    var sValidateError2 = "";
                                    var sValidateError3 = "";
                                    if (null != session)
                                    {
                                        if (null != session.LastError)
                                        {
                                            sValidateError2 = pp.GetError(session.LastError);
                                            if (session.LastError.ExtendedErrorNumber == 5000)
                                            {
                                                if (pp != null)
                                                {
                                                    sValidateError3 = sValidateError3 + "\n\nEncryption Key ID: " + pp.EncryptionKeyID;
                                                }
                                            }
                                        }
                                    }
                                    CloseNetworkSession(false);
                                    bFloating = false;
                                    // sValidateError comes from ValidateNetworkSession and stays
                                    // empty unless validation ran and failed.
                                    if (!bValidated)
                                    {
                                        if (sValidateError2 != "")
                                        {
                                            sValidateError2 = "\n\nValidation Error:\n" + sValidateError + sValidateError2;
                                        }
                                        else
                                        {
                                            sValidateError2 = "\n\nValidation Error:\n" + sValidateError;
                                        }
                                    }
                                    bUseFallbackLicense = UseFallbackLicense(dtReleaseDate, uidoc, "Error opening floating license session.", "Opening Floating License Session Error" + sValidateError2 + sValidateError3 + sBodyText + sPolled + sValidated);
                                    bDoDialog = false;
                                }
                            }
                        }
                        else
                        {
                            // A non-floating pp license that validated: the safety cl key is
                            // installed if needed and the check succeeds.
                            SetFallbackLicense();
                            bFloating = false;
                            bUseFallbackLicense = true;
                            swkLoadError = true;
                        }
                    }
                    else
                    {
                        // Validation failed: an active older feature-1 cl key takes precedence
                        // over the pp error codes and shows the expired-permanent message.
                        if (cryptoKeyActive)
                        {
                            return ExpiredPermanentLicenseMessage(bDoDialog, uidoc, dtReleaseDate, "CheckJustLicense 2");
                        }
                        else if (pp.LastError.ErrorNumber == 9203)
                        {
                            var ts2 = DateTime.Today - pp.EffectiveEndDate;
                            if (ts2.Days >= iExpirationLongGracePeriod)
                            {
                                NoteLapsedLicense(pp.EffectiveEndDate);
                                return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);
                            }
                            if (NoteGracePeriod(pp.EffectiveEndDate, ts2))
                            {
                                var dialog = new TaskDialog("ElectroBIM");
                                dialog.TitleAutoPrefix = false;
                                dialog.MainInstruction = "Temporary License State, " + GraceDaysRemaining.ToString() + " Days Remaining";
                                dialog.MainContent = "Our license server is reporting that your license expired on " +
    pp.EffectiveEndDate.ToShortDateString() +
    ".\n\nIt is possible you are seeing this message in error.\n\nContact us and we can help you resolve the problem.\n\nYou can continue to work while your license is in this temporary state.\n\nLicense ID: " +
    pp.LicenseID.ToString() + " (Error 2)\n\nPhone number: 800-555-0100 x2";
                                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send email to ask for help");
                                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                                dialog.CommonButtons = TaskDialogCommonButtons.Close;
                                dialog.DefaultButton = TaskDialogResult.Close;
                                TaskDialogResult tdResult = dialog.Show();
                                if (tdResult == TaskDialogResult.CommandLink1)
                                {
                                    DMUtil.EmailTaskDialog(
                                        "License has expired.", "",
                                        "ElectroBIM: Expired License",
                                        "My ElectroBIM license is marked expired. Can you update the license if I have paid or provide me billing details so I can pay?" +
                                        "\n\nLicense ID: " +
    pp.LicenseID.ToString() + "\n\nExpiration Error Code 2\nExpiration Date: " +
    pp.EffectiveEndDate.ToString("d") +
    pp.GetError());
                                }
                            }
                            bLicensed = true;
                            return true;
                        }
                        else if (pp.LastError.ErrorNumber == 9400)
                        {
                            var dialog = new TaskDialog("ElectroBIM");
                            dialog.TitleAutoPrefix = false;
                            dialog.MainInstruction = "License Error";
                            dialog.MainContent = "Your system configuration has changed. You need to license this computer again.";
                            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Enter license ID");
                            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Fast license request");
                            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Slow license request");
                            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Ignore and continue working");
                            dialog.DefaultButton = TaskDialogResult.CommandLink3;
                            TaskDialogResult tdResult = dialog.Show();
                            if (tdResult == TaskDialogResult.CommandLink1)
                            {
                                Activate(uidoc.Application);
                                return CheckJustLicense(bDoDialog, uidoc, dtReleaseDate);
                            }
                            else if (tdResult == TaskDialogResult.CommandLink2)
                            {
                                DMUtil.Browse(licenseRequestURL);
                                // A result of 1 activates and repeats the check, 2 is handled as
                                // the slow-request choice below, and anything else ends in the
                                // safety license.
                                int iResult = DMUtil.DoTaskDialog("Fast License Request", "A web page has been opened in your browser.\n\nFollow the instructions on that page to request your license.\n\nYour license information will be emailed to you.", "Enter license ID", "License key request did not work", 1, true);
                                if (iResult == 1)
                                {
                                    Activate(uidoc.Application);
                                    return CheckJustLicense(bDoDialog, uidoc, dtReleaseDate);
                                }
                                else if (iResult == 2)
                                {
                                    tdResult = TaskDialogResult.CommandLink3;
                                }
                            }
                            if (tdResult == TaskDialogResult.CommandLink3)
                            {
                                DMUtil.EmailTaskDialog(
                                    "System Configuration has Changed", "",
                                    "ElectroBIM: System Configuration has Changed",
                                    "My system configuration has changed. I need my license ID and password sent to me." +
                                    "\n\nLicense ID: " +
    pp.LicenseID.ToString() + pp.GetError());
                                bDoDialog = false;
                            }
                            else
                            {
                                bUseFallbackLicense = UseFallbackLicense(dtReleaseDate, uidoc, "Error validating license.", "Validation Error" + pp.GetError());
                                bDoDialog = false;
                            }
                        }
                        else
                        {
                            bUseFallbackLicense = UseFallbackLicense(dtReleaseDate, uidoc, "Error validating license." + pp.GetError(), "Validation Error" + pp.GetError());
                            bDoDialog = false;
                        }
                    }
                }
            }
            else
            {
                // pp did not load: a reported error goes to the safety license; otherwise cl is
                // tried, where a missing cl code means evaluation mode and any other cl load
                // failure asks for activation.
                if (null != pp.LastError)
                {
                    swkLoadError = true;
                    bUseFallbackLicense = UseFallbackLicense(dtReleaseDate, uidoc, "Error loading license." + pp.GetError(), "Loading Error" + pp.GetError());
                }
                else
                {
                    swkLoadError = false;
                    if (!cl.Load())
                    {
                        if (null == cl.LicenseCode)
                        {
                            return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);
                        }
                        bDoDialog = true;
                    }
                }
            }
            // The activation dialog ends this run: cancelling returns false, and after a confirmed
            // dialog the whole check runs again without the dialog so the new license is read.
            if (bDoDialog)
            {
                var lad = new ZallaNix.UIForm.LicenseActivateView(uidoc.Document);
                var dialogResult = lad.ShowDialog();
                if (!dialogResult.GetValueOrDefault())
                {
                    return false;
                }
                return CheckJustLicense(false, uidoc, dtReleaseDate);
            }
            // A pp path above already decided the result.
            if (swkLoadError)
            {
                bLicensed = bUseFallbackLicense;
                return bUseFallbackLicense;
            }
            // Only cl remains: a valid key licenses (recording a trial if it has usage days),
            // exceeded usage days switch to evaluation mode, an expired key goes through the grace
            // rules, and any other status asks for a new license ID.
            if (cl.Status == LicenseStatus.Valid)
            {
                DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
                NoteTrialLicense();
                bLicensed = true;
                return true;
            }
            else if (cl.Status == LicenseStatus.UsageDaysExceeded)
            {
                return DemoLicenseMessage(bDoDialog,uidoc,dtReleaseDate);
            }
            else if (cl.Status == LicenseStatus.Expired)
            {
                if (!cryptoKeyActive)
                {
                    // The same grace rules on cl.DateExpires: 20 days late is at least 15, so the
                    // license lapses into evaluation mode.
                    var ts = DateTime.Today - cl.DateExpires;
                    if (ts.Days >= iExpirationLongGracePeriod)
                    {
                        NoteLapsedLicense(cl.DateExpires);
                        return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);
                    }
                    else if (NoteGracePeriod(cl.DateExpires, ts))
                    {
                        var dialog = new TaskDialog("ElectroBIM");
                        dialog.TitleAutoPrefix = false;
                        dialog.MainInstruction = "Temporary License State, " + GraceDaysRemaining.ToString() + " Days Remaining";
                        // The message includes the pp ID and end date only when they look set,
                        // judged by a non-zero ID and a year after 2000.
                        var sError8 = "";
                        if (pp.LicenseID != 0)
                        {
                            sError8 = "\n\nPP License ID: " +
    pp.LicenseID.ToString();
                        };
                        if (pp.EffectiveEndDate.Year > 2000)
                        {
                            sError8 = sError8 + " (" +
    pp.EffectiveEndDate.ToString("d") + ")";
                        };
                        var sError9 = "";
                        if (cl.DateExpires.Year > 2000)
                        {
                            sError9 = " (" +
    cl.DateExpires.ToString("d") + ")";
                        };
                        dialog.MainContent = "Our license server is reporting that your license expired on " +
    cl.DateExpires.ToShortDateString() +
    ".\n\nIt is possible you are seeing this message in error.\n\nContact us and we can help you resolve the problem.\n\nYou can continue to work while your license is in this temporary state." +
    sError8 +
    "\n\nCL License ID: " +
    cl.LicenseCode +
    sError9 + "\n\nPhone number: 800-555-0100 x2";
                        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send email to ask for help");
                        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                        dialog.CommonButtons = TaskDialogCommonButtons.Close;
                        dialog.DefaultButton = TaskDialogResult.Close;
                        TaskDialogResult tdResult = dialog.Show();
                        if (tdResult == TaskDialogResult.CommandLink1)
                        {
                            DMUtil.EmailTaskDialog(
                                "License has expired.","",
                                "ElectroBIM: Expired License",
                                "My ElectroBIM license is marked expired. Can you update the license if I have paid or provide me billing details so I can pay?" +
                                "\n\nPP License ID: " +
    pp.LicenseID.ToString() +
                                "\nPP Expiration Date: " +
    pp.EffectiveEndDate.ToString("d") +
                                "\n\nCL License ID: " +
    cl.LicenseCode +
                                "\nCL Expiration Date: "
    + cl.DateExpires.ToString("d"));
                        }
                    }
                    bLicensed = true;
                    return true;
                }
                else
                {
                    return ExpiredPermanentLicenseMessage(bDoDialog, uidoc, dtReleaseDate, "CheckJustLicense 3");
                }
            }
            else if (cl.Status != LicenseStatus.Valid)
            {
                // Any other status asks for a new license ID, with its own wording for
                // InvalidSignature; after the activation dialog the check repeats recursively with
                // the same bDoDialog, and cancelling returns false.
                var sMainInstruction = "Your license ID needs to be updated";
                var sMainContent = "License Error: " + cl.Status.ToString();
                if (cl.Status == LicenseStatus.InvalidSignature)
                {
                    sMainInstruction = "Your license ID is not valid.";
                    sMainContent = "";
                }
                var dialog = new TaskDialog("ElectroBIM");
                dialog.TitleAutoPrefix = false;
                dialog.MainInstruction = sMainInstruction;
                dialog.MainContent = sMainContent;
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Enter new license ID");
                dialog.DefaultButton = TaskDialogResult.CommandLink1;
                dialog.CommonButtons = TaskDialogCommonButtons.Cancel;
                TaskDialogResult tdResult = dialog.Show();
                if (tdResult == TaskDialogResult.CommandLink1)
                {
                    var lad = new ZallaNix.UIForm.LicenseActivateView(uidoc.Document);
                    lad.ShowDialog();
                    return CheckJustLicense(bDoDialog, uidoc, dtReleaseDate);
                }
                bLicensed = false; return false;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Switches to evaluation mode and returns true. When the registry has no email, the user
        /// must give one first; cancelling or an empty address returns false with IsDemo left
        /// unset, so the add-in is not licensed at all.
        /// </summary>
        private static bool DemoLicenseMessage(bool bDoDialog, UIDocument uidoc, DateTime dtReleaseDate)
        {
            if (DMUtil.RegGetStr("email") == "")
            {
                string sEmail;
                if (!DMUtil.GetEmailFromUserDialog(out sEmail))
                {
                    return false;
                }
                if (sEmail == "")
                {
                    return false;
                }
                DMUtil.RegPut("email", sEmail);
                DMAnalytics.ReIdentify();

                DMUtil.MessageBox("Thank you.\n\nElectroBIM is running in evaluation mode.");
            }
            bLicensed = true;
            IsDemo = true;
            LogDemo();
            return true;
        }
        /// <summary>
        /// Reports the evaluation state and a trial-activated event to analytics; it runs each time
        /// evaluation mode is entered, not only the first time.
        /// </summary>
        private static void LogDemo()
        {
            DMAnalytics.SetLicenseState(IsTrial);
            DMAnalytics.TrackTrialActivated();
        }
        /// <summary>
        /// Offers a new license ID, the purchase page or a help email; only the first choice can
        /// license, by running Activate and repeating the full check. sBodyText names the caller in
        /// the help email, such as "CheckJustLicense 1".
        /// </summary>
        private static bool ExpiredPermanentLicenseMessage(bool bDoDialog, UIDocument uidoc, DateTime dtReleaseDate, string sBodyText)
        {
            var iResult = DMUtil.DoTaskDialog("Expired Permanent License", "You are not licensed to use this version of ElectroBIM.\n\nReinstall an older version of ElectroBIM, or contact DorleRa Software to obtain a new license.\n\n1-800-555-0100 x2\nsupport@vendor.example", "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", 3, true);
            if (iResult == 1)
            {
                Activate(uidoc.Application);
                return CheckJustLicense(bDoDialog, uidoc, dtReleaseDate);
            }
            else if (iResult == 2)
            {
                DMUtil.Browse(purchaseURL);
            }
            else if (iResult == 3)
            {
                DMUtil.EmailTaskDialog("Expired Permanent License", "Contact us and we can help you get this error resolved.", "ElectroBIM: Expired Permanent License",
                    "Expired permanent license.\nLicense ID: " + cl.LicenseCode + "\nLicense Expiration Date: " + cl.DateExpires.ToShortDateString() + "\nSoftware Release Date: " + dtReleaseDate.ToShortDateString() + "\n" + Version.Name + "\n" + Version.Build + "\n" + sBodyText);
            }
            return false;
        }
        /// <summary>
        /// Deletes both stored licenses and forgets the license state; pp is left null, so the next
        /// caller that needs it must go through CreateLicense.
        /// </summary>
        public static void Remove()
        {
            cl.ResetEvaluationInfo();
            cl.Remove();
            cl.ResetEvaluationInfo();
            cl.Remove();
            pp.Clear();
            pp = null;
            bLicensed = false;
        }

        /// <summary>
        /// Close the network session.
        /// </summary>
        /// <param name="bDisplayError">Show message box if error occurs to report the problem.</param>
        public static void CloseNetworkSession(bool bDisplayError)
        {
            // With no session in memory, the licenses are loaded and a session is rebuilt from the
            // saved certificate file, so a session left by an earlier run can still be closed.
            if (null == session)
            {
                Load();
                if (File.Exists(pp.sAppDataFloatingLicense))
                {
                    com.softwarekey.Client.Licensing.Network.NetworkSessionCertificate cert = new com.softwarekey.Client.Licensing.Network.NetworkSessionCertificate(ProtectionPLUSLicense.key, pp.sAppDataFloatingLicense, true, true);
                    session = new com.softwarekey.Client.Licensing.Network.NetworkSession(ProtectionPLUSLicense.key, true, true, new List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm>(new com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm[] { new com.softwarekey.Client.Licensing.NicIdentifierAlgorithm(), new com.softwarekey.Client.Licensing.ComputerNameIdentifierAlgorithm(), new com.softwarekey.Client.Licensing.HardDiskVolumeSerialIdentifierAlgorithm() }), pp.sAppDataFloatingLicense, true);

                }
            }
            if (null != session)
            {
                com.softwarekey.Client.WebService.XmlNetworkFloatingService.XmlNetworkFloatingService xmlNFS = new com.softwarekey.Client.WebService.XmlNetworkFloatingService.XmlNetworkFloatingService();
                xmlNFS.Url = WebServiceHelper.m_XmlNetworkFloatingServiceUrl;
                // A failed server close shows a message only when bDisplayError is set and the
                // session was floating; the session is cleared and dropped either way, so session
                // is null after this method.
                if (!session.CloseSession(xmlNFS))
                {
                    if (bDisplayError && bFloating)
                    {
                        DMUtil.MessageBox("Error closing session.\n\n" + session.LastError.ToString());
                    }
                }
                session.ClearSession();
                session = null;
            }
        }
        /// <summary>
        /// Convenience overload that discards the error text.
        /// </summary>
        private static bool ValidateNetworkSession()
        {
            var sError = "";
            return ValidateNetworkSession(out sError);
        }
        /// <summary>
        /// Validates the current session, which must not be null, and fills sError on failure.
        /// After one success, failures are forgiven: with NetworkSessionFails at 0 to 3 a failure
        /// counts up and returns true, so the fifth failure in a row resets both fields and returns
        /// false. The error text lists the codes, the session ID, dates for 9301, the pp end date
        /// for 9203, and up to three levels of exception messages.
        /// </summary>
        private static bool ValidateNetworkSession(out string sError)
        {
            sError = "";
            com.softwarekey.Client.Licensing.Network.NetworkSessionValidation xmlNSV = new com.softwarekey.Client.Licensing.Network.NetworkSessionValidation(session, null);

            if (xmlNSV.Validate())
            {
                NetworkSessionValidated = true;
                NetworkSessionFails = 0;
                return true;
            }
            else
            {
                if (NetworkSessionValidated)
                {
                    if (NetworkSessionFails < 4)
                    {
                        NetworkSessionFails++;
                        return true;
                    }
                    else
                    {
                        NetworkSessionFails = 0;
                        NetworkSessionValidated = false;
                    }
                }
                // A null LastError gives a generic text, and a zero error number leaves sError
                // empty even though validation failed.
                if (null == xmlNSV.LastError)
                {
                    sError = "Unknown error.";
                }
                else if (xmlNSV.LastError.ErrorNumber != 0)
                {
                    sError = "Error Code " + xmlNSV.LastError.ErrorNumber.ToString();
                    sError += "\n" + xmlNSV.LastError.ToString();
                    sError += "\nSession ID: " + session.Certificate.SessionID;

                    if (xmlNSV.LastError.ErrorNumber == 9301)
                    {
                        sError += "\nCurrent System Date: " + DateTime.UtcNow.ToString();
                        sError += "\nAllocated Date: " + session.Certificate.AllocatedDate.ToString();
                        sError += "\nAllocated Until Date: " + session.Certificate.AllocatedUntilDate.ToString();
                        sError += "\nLast Poll Date: " + session.Certificate.LastPollDate.ToString();
                    }
                    else if (xmlNSV.LastError.ErrorNumber == 9203)
                    {
                        sError += "\nYour license expired on " + pp.EffectiveEndDate.ToShortDateString() + ".";
                    }

                    sError += "\n\nExtended Error Code " + xmlNSV.LastError.ExtendedErrorNumber.ToString();

                    if (xmlNSV.LastError.ErrorException != null)
                    {
                        sError += "\n\nException: " + xmlNSV.LastError.ErrorException.Message.ToString();
                        if (xmlNSV.LastError.ErrorException.InnerException != null)
                        {
                            sError += "\n\nInner Exception: " + xmlNSV.LastError.ErrorException.InnerException.Message.ToString();
                            if (xmlNSV.LastError.ErrorException.InnerException.InnerException != null)
                            {
                                sError += "\n\nInner Inner Exception: " + xmlNSV.LastError.ErrorException.InnerException.InnerException.Message.ToString();
                            }
                            else
                            {
                                sError += "\n\nInner Inner Exception: NULL";
                            }
                        }
                        else
                        {
                            sError += "\n\nInner Exception: NULL";
                        }
                    }
                    else
                    {
                        sError += "\n\nException: NULL";
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Forgets a document: its schema-check entry and the first listDocConfigure entry for it.
        /// An InvalidObjectException from the schema dictionary is ignored so the list is still
        /// cleaned; entries for documents that are no longer valid are skipped here and removed by
        /// IsDocConfigured.
        /// </summary>
        public static void RemoveDocument(Document docToRemove)
        {
            try
            {
                ElectricalSchemas.hashSchemasChecked.Remove(docToRemove);
            }
            catch (Autodesk.Revit.Exceptions.InvalidObjectException)
            {
            }
            for (var i = 0; i < listDocConfigure.Count; i++)
            {
                var myDocAndTime = listDocConfigure[i];
                var doc2 = myDocAndTime.Item1;
                if (doc2 != null && doc2.IsValidObject)
                {
                    if (doc2.Equals(docToRemove))
                    {
                        listDocConfigure.RemoveAt(i);
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Returns true only when the document has an entry in listDocConfigure and its stored
        /// configuration time is at or after the recorded one. Out-of-range stored parts are reset
        /// to their minimum, so month 13 becomes 1 and day 31 in a 30-day month becomes 1, keeping
        /// the DateTime constructor from throwing. A match moves to the front of the list; a failed
        /// match drops the entry and the document's cached schema and per-document data, so the
        /// document has to be marked again.
        /// </summary>
        public static bool IsDocConfigured(Document docToCheck)
        {
            for (var i = 0; i < listDocConfigure.Count; i++)
            {
                var myDocAndTime = listDocConfigure[i];
                var doc2 = myDocAndTime.Item1;
                if (doc2 != null && doc2.IsValidObject)
                {
                    if (doc2.Equals(docToCheck))
                    {
                        var storage = ElementInfo.GetDocumentUserDataStorage(doc2, true);
                        if (null != storage)
                        {
                            var info = ElementInfo.GetDocumentUserInfo(storage);
                            var iYear = info.GetInt("ConfigTimeYear");
                            var iMonth = info.GetInt("ConfigTimeMonth");
                            var iDay = info.GetInt("ConfigTimeDay");
                            var iHour = info.GetInt("ConfigTimeHour");
                            var iMinute = info.GetInt("ConfigTimeMinute");
                            var iSecond = info.GetInt("ConfigTimeSecond");
                            var iMillisecond = info.GetInt("ConfigTimeMillisecond");
                            // A year outside 2 to 9998 skips the date and the document counts as
                            // not configured.
                            if (iYear > 1 && iYear < 9999)
                            {
                                if (iMonth < 1 || iMonth > 12)
                                {
                                    iMonth = 1;
                                }
                                // The day is checked after the month is corrected because
                                // DaysInMonth needs a valid month.
                                if (iDay < 1 || iDay > DateTime.DaysInMonth(iYear, iMonth))
                                {
                                    iDay = 1;
                                }
                                if (iHour < 0 || iHour > 23)
                                {
                                    iHour = 0;
                                }
                                if (iMinute < 0 || iMinute > 59)
                                {
                                    iMinute = 0;
                                }
                                if (iSecond < 0 || iSecond > 59)
                                {
                                    iSecond = 0;
                                }
                                if (iMillisecond < 0 || iMillisecond > 999)
                                {
                                    iMillisecond = 0;
                                }
                                var val = new DateTime(iYear, iMonth, iDay, iHour, iMinute, iSecond, iMillisecond);
                                if (val >= myDocAndTime.Item2)
                                {
                                    if (i > 0)
                                    {
                                        listDocConfigure.RemoveAt(i);
                                        listDocConfigure.Insert(0, myDocAndTime);
                                    }
                                    return true;
                                }
                            }
                        }

                        // Reached when storage is missing, the year is out of range or the stored
                        // time is older than the recorded one.
                        listDocConfigure.RemoveAt(i);
                        if (ElectricalSchemas.hashSchemasChecked.ContainsKey(doc2))
                        {
                            ElectricalSchemas.hashSchemasChecked.Remove(doc2);
                        }
                        PerDocumentData.RemoveDocument(doc2);
                        return false;
                    }
                }
                else
                {
                    // Entries for null or closed documents are dropped as they are met; the index
                    // steps back so the next entry is not skipped.
                    listDocConfigure.RemoveAt(i);
                    i--;
                }
            }
            return false;
        }
        /// <summary>
        /// Non-interactive check: the activation dialog only appears when a branch inside
        /// CheckJustLicense asks for it.
        /// </summary>
        public static bool CheckLicense(UIDocument uidoc, DateTime dtReleaseDate)
        {
            var doc = uidoc.Document;
            return CheckJustLicense(false, uidoc, dtReleaseDate);
        }
        /// <summary>
        /// Only checks the mark written by MarkDocConfigured and shows an error when it is missing;
        /// it does not mark the document itself.
        /// </summary>
        public static bool CheckDoc(Document doc)
        {
            if (IsDocConfigured(doc))
            {
                return true;
            }
            DMUtil.MessageBoxError(
                "Project Configuration Error",
                "Error configuring the project.\nCheck your permissions.");
            return false;
        }
        /// <summary>
        /// Stores pp's license ID, the customer ID and company name when a customer is known, and a
        /// floating or node seat type in the registry. Exceptions after the first write are
        /// swallowed, so a failure can leave only some of the values updated.
        /// </summary>
        private static void RecordSoftwareKeyIdentity()
        {
            DMUtil.RegPut("LicenseIdPP", pp.LicenseID.ToString());

            try
            {
                if (null != pp.Customer && pp.Customer.CustomerID != 0)
                {
                    DMUtil.RegPut("CustomerId", pp.Customer.CustomerID.ToString());
                    DMUtil.RegPut("CompanyName", pp.Customer.CompanyName ?? "");
                }

                DMUtil.RegPut("SeatType", pp.IsFloating() ? "floating" : "node");
            }
            catch
            {
            }
        }
        /// <summary>
        /// Resets the pp identity in the registry after a cl license replaces pp, using "0" for the
        /// ID and empty strings for the rest.
        /// </summary>
        private static void ClearSoftwareKeyIdentity()
        {
            DMUtil.RegPut("LicenseIdPP", "0");
            DMUtil.RegPut("CustomerId", "");
            DMUtil.RegPut("CompanyName", "");
            DMUtil.RegPut("SeatType", "");
        }
        /// <summary>
        /// Installs the built-in safety cl key unless a feature-1 key is already present, so a
        /// feature-1 key is not overwritten; the old key is removed and the evaluation info reset
        /// before saving.
        /// </summary>
        public static void SetFallbackLicense()
        {
            cl.Load();
            if (cl.IsFeaturePresentEx(1))
            {
                return;
            }
            cl.Remove();
            cl.LicenseCode = "<FALLBACK_LICENSE_CODE>";
            cl.ResetEvaluationInfo();
            cl.Save();
        }
        /// <summary>
        /// Decides whether work may go on when the pp path failed, using the stored cl key. An
        /// expired feature-1 key licenses builds released before its expiry. A valid key is the
        /// safety license: with a unique-usage-day limit it is silent while 8 or more days remain,
        /// and with 3 days left it warns "3 more days" yet still returns true; with an expiry date
        /// it always warns; with neither it refuses.
        /// </summary>
        public static bool UseFallbackLicense(DateTime dtReleaseDate, UIDocument uidoc, string sDisplayError, string sEmailError)
        {
            cl.Load();
            if (cl.Status == LicenseStatus.Expired &&
                cl.IsFeaturePresentEx(1))
            {
                if (cl.DateExpires > dtReleaseDate)
                {
                    bLicensed = true;
                    return true;
                }
                ExpiredPermanentLicenseMessage(true, uidoc, dtReleaseDate, "UseFallbackLicense");
                return false;
            }
            else if (cl.Status == LicenseStatus.Valid)
            {
                // The safety flags are set before any dialog, also on the refusing branch below,
                // so NoteTrialLicense ignores the safety key.
                bUsingSafety = true;
                sSafetyLicenseReason = sDisplayError;
                if (cl.HasMaxUniqueUsageDays)
                {
                    if (cl.RemainingUniqueUsageDays >= 8)
                    {
                        return true;
                    }
                    var dialog0 = new TaskDialog("ElectroBIM");
                    dialog0.TitleAutoPrefix = false;
                    dialog0.MainInstruction = "License Error";
                    dialog0.MainContent = sDisplayError + "\n\nSafety license in use.\n\nIt will work for " + cl.RemainingUniqueUsageDays.ToString() + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + ".\n\nPress the \"Ask for help\" button before the number of days reaches 0.";
                    dialog0.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Ask for help");
                    dialog0.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                    dialog0.CommonButtons = TaskDialogCommonButtons.Close;
                    dialog0.DefaultButton = TaskDialogResult.Close;
                    TaskDialogResult tdResult = dialog0.Show();
                    if (tdResult == TaskDialogResult.CommandLink1)
                    {
                        DMUtil.EmailTaskDialog("Safety license is in use.", "", "ElectroBIM: License Error", "Safety license in use.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n" + sEmailError);
                    }
                }
                else if (cl.HasDateExpires)
                {
                    var dialog = new TaskDialog("ElectroBIM");
                    dialog.TitleAutoPrefix = false;
                    dialog.MainInstruction = "License Error";
                    dialog.MainContent = sDisplayError + "\nSafety license in use.\n\nIt expires on " + cl.DateExpires.ToShortDateString() + ".\n\nPress the \"Ask for help\" button before it expires.";
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Ask for help");
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                    dialog.CommonButtons = TaskDialogCommonButtons.Close;
                    dialog.DefaultButton = TaskDialogResult.Close;
                    TaskDialogResult tdResult = dialog.Show();
                    if (tdResult == TaskDialogResult.CommandLink1)
                    {
                        DMUtil.EmailTaskDialog("Safety license is in use.", "", "ElectroBIM: License Error", "Safety license in use.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n" + sEmailError);
                    }
                }
                else
                {
                    var dialog = new TaskDialog("ElectroBIM");
                    dialog.TitleAutoPrefix = false;
                    dialog.MainInstruction = "License Error";
                    dialog.MainContent = sDisplayError + "\nYour safety license is not properly configured.\n\nPress the \"Ask for help\" button for assistance with this error.";
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Ask for help");
                    dialog.CommonButtons = TaskDialogCommonButtons.Close;
                    dialog.DefaultButton = TaskDialogResult.Close;
                    TaskDialogResult tdResult = dialog.Show();
                    if (tdResult == TaskDialogResult.CommandLink1)
                    {
                        DMUtil.EmailTaskDialog("Safety license error.", "", "ElectroBIM: License Error", "Safety license not configured properly.\n\n" + sEmailError);
                    }
                    return false;
                }
                return true;
            }
            else
            {
                // Any other cl status refuses after the diagnostic dialog, whose text treats it as
                // an expired safety license.
                DMUtil.EmailDiagnosticTaskDialog("Safety License Has Expired", "Your safety license has expired.\n\nPress the \"Ask for help\" button for assistance with this error.\n\nWe are available M-F, 9am to 5pm Eastern time.\n\n1-800-555-0100 x2\nsupport@vendor.example", "ElectroBIM: Safety License Has Expired", "Expired safety license.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n" + sEmailError);
                return false;
            }
        }
        /// <summary>
        /// Creates cl and pp on first use and keeps the existing objects afterwards; cl stores its
        /// key in the registry, and pp uses computer-name and user-name identifiers, unlike the
        /// network sessions, which use network card, computer name and disk volume identifiers.
        /// </summary>
        private static void CreateLicense()
        {
            if (null == cl)
            {
                cl = new CryptoLicense();
                cl.ValidationKey = "<VALIDATION_KEY>";
                cl.StorageMode = LicenseStorageMode.ToRegistry;
            }
            if (null == pp)
            {
                pp = new ProtectionPLUSLicense(new List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm>(new com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm[] { new com.softwarekey.Client.Licensing.ComputerNameIdentifierAlgorithm(), new com.softwarekey.Client.Licensing.UserNameIdentifierAlgorithm() }));
            }
        }
        /// <summary>
        /// Creates the license objects if needed and loads both, ignoring the results; callers read
        /// the loaded state afterwards.
        /// </summary>
        public static void Load()
        {
            CreateLicense();
            cl.Load();
            pp.Load();
        }
        /// <summary>
        /// Uses the Revit main window as the dialog owner when uiapp is given.
        /// </summary>
        public static void Activate(Autodesk.Revit.UI.UIApplication uiapp)
        {
            Activate(uiapp, uiapp == null ? IntPtr.Zero : uiapp.MainWindowHandle);
        }
        /// <summary>
        /// Loads both licenses, then shows LicenseActivateView modally with the active document if
        /// there is one, centered on hwndOwner when that is not zero.
        /// </summary>
        public static void Activate(Autodesk.Revit.UI.UIApplication uiapp, IntPtr hwndOwner)
        {
            CreateLicense();
            cl.Load();
            pp.Load();
            Document doc = null;
            if ((null != uiapp) && (null != uiapp.ActiveUIDocument))
            {
                doc = uiapp.ActiveUIDocument.Document;
            }
            var lad = new ZallaNix.UIForm.LicenseActivateView(doc);
            if (hwndOwner != IntPtr.Zero)
            {
                new WindowInteropHelper(lad).Owner = hwndOwner;
                lad.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            lad.ShowDialog();
        }
        /// <summary>
        /// Handles the activation button. A given email is saved first. Spaces and tabs are
        /// stripped from the license ID; an ID starting with a digit is activated online through
        /// pp, needs a password and may carry a cl code after a colon, as in "12345:code". Any
        /// other ID, or the cl part after a failed pp activation, is saved as the cl key. Each
        /// successful path closes the dialog and sets bLicensed to false so the next
        /// CheckJustLicense reads the new license.
        /// </summary>
        public static void btnActivate_Click(UIForm.ILicenseActivateDialog dialog)
        {
            if (dialog.EmailText != "")
            {
                DMUtil.RegPut("email", dialog.EmailText);
                DMAnalytics.ReIdentify();
            }

            if (dialog.LicenseCodeText == "")
            {
                DMUtil.MessageBox("Copy your license ID from the email we sent to you to this dialog box.");
                dialog.FocusAndSelectLicenseCode();
                return;
            }

            var sLicenseNumber = dialog.LicenseCodeText;
            sLicenseNumber = sLicenseNumber.Replace(" ", "");
            sLicenseNumber = sLicenseNumber.Replace("\t", "");
            // An ID made only of spaces and tabs ends up empty, skips the pp branch and is saved
            // as an empty cl code below.
            if (sLicenseNumber.Length > 0)
            {
                if (Char.IsDigit(sLicenseNumber[0]))
                {
                    if (dialog.PasswordText == "")
                    {
                        var iresult = DMUtil.DoTaskDialog("Activation Password Needed", "This license ID requires an activation password.", "Request activation password", "Enter activation password", 2, false);
                        if (iresult == 1)
                        {
                            DMUtil.Browse(licenseRequestURL);
                        }
                        dialog.FocusAndSelectPassword();
                        return;
                    }
                    string sInstallationName = "";
                    if (dialog.EmailText != "")
                    {
                        // The installation name is "email, user, machine", or "user, machine" when
                        // no email is given.
                        sInstallationName = sInstallationName + dialog.EmailText + ", ";
                    }
                    sInstallationName = sInstallationName + Environment.UserName + ", " + Environment.MachineName;
                    pp.InstallationName = sInstallationName;
                    // The part before the first colon is converted with DMUtil.atoi as the pp
                    // license ID; a second part, if present, is a cl code.
                    var sLicenseIDs = sLicenseNumber.Split(new char[] { ':' });
                    var sActivationPassword = dialog.PasswordText;
                    sActivationPassword = sActivationPassword.Replace(" ", "");
                    sActivationPassword = sActivationPassword.Replace("\t", "");
                    var bActivateResult = pp.ActivateOnline(DMUtil.atoi(sLicenseIDs[0]), sActivationPassword);
                    var bLoadPPResult = false;
                    var sload = "";
                    if (bActivateResult)
                    {
                        // After a successful activation pp is replaced by a new instance and
                        // loaded, so the values read below come from the newly stored license.
                        pp = new ProtectionPLUSLicense(new List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm>(new com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm[] { new com.softwarekey.Client.Licensing.ComputerNameIdentifierAlgorithm(), new com.softwarekey.Client.Licensing.UserNameIdentifierAlgorithm() }));
                        bLoadPPResult = pp.Load(out sload);
                    }
                    if (bActivateResult && bLoadPPResult)
                    {
                        RecordSoftwareKeyIdentity();
                        DMAnalytics.ReIdentify();
                        DMAnalytics.TrackPaidLicenseActivated();

                        var sAppend = "\n\n" + pp.Customer.CompanyName;
                        sAppend = sAppend + "\n" + pp.QuantityOrdered.ToString() + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");

                        // Without a cl part the safety cl key is installed; with one the cl code
                        // is saved, and only a failed save puts the safety key in its place. The
                        // message then shows either a plain end date or a permanent license with
                        // the end of support and upgrades.
                        if (sLicenseIDs.Length < 2)
                        {
                            SetFallbackLicense();
                            if (pp.EffectiveEndDate != DateTime.MinValue)
                            {
                                sAppend = sAppend + "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
                            }
                        }
                        else
                        {
                            cl.LicenseCode = sLicenseIDs[1];
                            if (cl.Save())
                            {
                                if (pp.EffectiveEndDate != DateTime.MinValue)
                                {
                                    sAppend = sAppend + "\nPermanent license\nSupport and upgrades expire on " + pp.EffectiveEndDate.ToShortDateString();
                                }
                            }
                            else
                            {
                                SetFallbackLicense();
                                if (pp.EffectiveEndDate != DateTime.MinValue)
                                {
                                    sAppend = sAppend + "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
                                }
                            }
                        }

                        DMUtil.MessageBox("License installed." + sAppend);

                        dialog.CloseDialog();
                        bLicensed = false;
                        return;
                    }
                    else
                    {
                        var sBodyText =
                            "\n\nActivated: ";
                        var sLoaded =
                            "\nLoaded: ";
                        if (bActivateResult)
                        {
                            sBodyText += "Success";
                        }
                        else
                        {
                            sBodyText += "Failed";
                        }
                        if (bLoadPPResult)
                        {
                            sLoaded += "Success";
                        }
                        else
                        {
                            sLoaded += "Failed";
                            if (sload != "")
                            {
                                sLoaded = sLoaded + "\n" + sload;
                            }
                        }
                        // When activation or loading failed but a cl part was given, that part
                        // becomes sLicenseNumber and the code falls through to the cl path below
                        // instead of showing pp errors.
                        if (sLicenseIDs.Length > 1)
                        {
                            sLicenseNumber = sLicenseIDs[1];
                        }
                        else
                        {
                            // Without a cl part the pp error decides the message: extended 5013
                            // and 5019 get their own dialogs, any other a generic email dialog,
                            // and 5008 also moves focus back to the license ID box; each of these
                            // returns with the activation dialog still open.
                            if (null == pp.LastError)
                            {
                                DMUtil.EmailTaskDialog(
                                    "Activation Failed", "Error activating license.",
                                    "ElectroBIM: Activation Failed",
                                    "My license activation failed.\n\nLicense ID: " + sLicenseNumber +
                                    "\nPassword: " + sActivationPassword + "\n\npp.LastError is null." +
                                    sBodyText + sLoaded,
                                    "Try activating again");
                                return;
                            }
                            else if (pp.LastError.ExtendedErrorNumber == 5013)
                            {
                                var dialog2 = new TaskDialog("ElectroBIM");
                                dialog2.TitleAutoPrefix = false;
                                dialog2.MainInstruction = "You have reached the maximum number of activations for your license.";
                                dialog2.MainContent = "Contact us and we will increase your activation limit.\n\nPhone number: 800-555-0100 x2";
                                dialog2.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send an email to support@vendor.example");
                                dialog2.CommonButtons = TaskDialogCommonButtons.Close;
                                dialog2.DefaultButton = TaskDialogResult.Close;

                                TaskDialogResult tdResult2 = dialog2.Show();
                                if (tdResult2 == TaskDialogResult.CommandLink1)
                                {

                                    DMUtil.EmailTaskDialog(
                                        "Error activating license.", "",
                                        "ElectroBIM: Activation Limit Reached",
                                        "I have reached the maximum number of activations on my license. Can you please increase my activation limit for me?" +
                                        "\n\nLicense ID: " +
    sLicenseNumber);
                                }

                                bLicensed = false;
                                return;
                            }
                            else if (pp.LastError.ExtendedErrorNumber == 5019)
                            {
                                var dialog2 = new TaskDialog("ElectroBIM");
                                dialog2.TitleAutoPrefix = false;
                                dialog2.MainInstruction = "Your license has expired.";
                                dialog2.MainContent = "Contact us to renew your subscription.\n\nPhone number: 800-555-0100 x2";
                                dialog2.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send an email to support@vendor.example");
                                dialog2.CommonButtons = TaskDialogCommonButtons.Close;
                                dialog2.DefaultButton = TaskDialogResult.Close;

                                TaskDialogResult tdResult2 = dialog2.Show();
                                if (tdResult2 == TaskDialogResult.CommandLink1)
                                {

                                    DMUtil.EmailTaskDialog(
                                        "License has expired.", "",
                                        "ElectroBIM: License Expired",
                                        "My license has expired. Can you please help me renew it?" +
                                        "\n\nLicense ID: " +
    pp.LicenseID.ToString() + "\n\nExpiration Error Code 3\nExpiration Date: " +
    pp.EffectiveEndDate.ToString("d") +
    pp.GetError());
                                }

                                bLicensed = false;
                                return;
                            }
                            else
                            {
                                DMUtil.EmailTaskDialog("Activation Failed", "Error activating license." + pp.GetError(), "ElectroBIM: Activation Failed", "My license activation failed.\n\nLicense ID: " + sLicenseNumber + "\nPassword: " + sActivationPassword + pp.GetError() + sBodyText + sLoaded, "Try activating again");
                                if (pp.LastError.ExtendedErrorNumber == 5008)
                                {
                                    dialog.FocusAndSelectLicenseCode();
                                }
                                return;
                            }
                        }
                    }
                }
            }
            // The previous cl code is kept so it can be restored if the new one is not accepted.
            var sLicenseCodeTemp = cl.LicenseCode;
            cl.LicenseCode = sLicenseNumber;
            if (!cl.Save())
            {
                DMUtil.EmailTaskDialog("Error Saving License", "Error saving license.\n\nError Code: " + cl.Status.ToString(), "ElectroBIM: Error Saving CL License", "There was an error saving my CL license file.\n\nCL Error Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sLicenseNumber);
            }

            // A valid cl key replaces pp: pp and its registry identity are cleared, the trial
            // state is recorded, and the message states the limit as an expiry date, remaining
            // unique-usage days, or usage days turned into a date, so 30 remaining days shows the
            // current UTC date plus 30.
            if (cl.Status == LicenseStatus.Valid)
            {
                DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
                pp.Clear();
                ClearSoftwareKeyIdentity();
                NoteTrialLicense();
                DMAnalytics.ReIdentify();
                if (IsTrialLicense)
                {
                    DMAnalytics.TrackTrialLicenseActivated();
                }
                else
                {
                    DMAnalytics.TrackPaidLicenseActivated();
                }

                string sDisplayRemaining = "";

                if (cl.HasDateExpires)
                {
                    sDisplayRemaining = "\n\nLicense expires on " + cl.DateExpires.ToShortDateString() + ".";
                }
                else if (cl.HasMaxUniqueUsageDays)
                {
                    if (cl.RemainingUniqueUsageDays == 0)
                    {
                        sDisplayRemaining = "\n\nLicense has expired.";
                    }
                    else
                    {
                        sDisplayRemaining = "\n\nLicense expires after " + cl.RemainingUniqueUsageDays.ToString() + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use.";
                    }
                }
                else if (cl.HasMaxUsageDays)
                {
                    if (cl.RemainingUsageDays == 0)
                    {
                        sDisplayRemaining = "\n\nLicense has expired.";
                    }
                    else
                    {
                        sDisplayRemaining = "\n\nLicense expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
                    }
                }
                DMUtil.MessageBox("License installed." + sDisplayRemaining);
                dialog.CloseDialog();
                bLicensed = false;
            }
            else if (cl.Status == LicenseStatus.Expired && cl.IsFeaturePresentEx(1))
            {
                pp.Clear();
                DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
                ClearSoftwareKeyIdentity();
                DMAnalytics.ReIdentify();
                DMAnalytics.TrackPaidLicenseActivated();

                DMUtil.MessageBox("Permanent license installed.\n\nSupport and upgrades expired on " + cl.DateExpires.ToShortDateString() + ".");
                dialog.CloseDialog();
                bLicensed = false;
            }
            else
            {
                // Any other status restores and saves the previous cl code, so a mistyped ID does
                // not remove a working key.
                if (cl.Status == LicenseStatus.InvalidSignature)
                {
                    DMUtil.EmailTaskDialog("Invalid License ID", "The license ID that was entered is not valid.", "ElectroBIM: Invalid License ID", "My license ID is invalid.\n\nLicense ID: " + sLicenseNumber);
                    dialog.FocusAndSelectLicenseCode();
                }
                else
                {
                    DMUtil.EmailTaskDialog("License Error", "There was an error with the license ID that was entered.\n\nError Code: " + cl.Status.ToString(), "ElectroBIM: License Error", "My license ID is invalid.\n\nError Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sLicenseNumber);
                }
                cl.LicenseCode = sLicenseCodeTemp;
                cl.Save();
            }
            // cl is reloaded on every path so its state matches what is now stored.
            if (!cl.Load())
            {
                DMUtil.EmailTaskDialog("License Loading Error", "There was an error loading the license.\n\nError Code: " + cl.Status.ToString(), "ElectroBIM: License Loading Error", "There was an error loading my license.\n\nError Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sLicenseNumber);
            }
        }
        /// <summary>
        /// Clears pp, starts a new pp instance, deactivates cl and saves it; cl and pp must already
        /// exist, so CreateLicense has to have run.
        /// </summary>
        public static void CreateExpiredLicense()
        {
            pp.Clear();
            pp = new ProtectionPLUSLicense(new List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm>(new com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm[] { new com.softwarekey.Client.Licensing.ComputerNameIdentifierAlgorithm(), new com.softwarekey.Client.Licensing.UserNameIdentifierAlgorithm() }));
            cl.Deactivate();
            cl.Save();
        }
        /// <summary>
        /// Text for the current expiry. A pp that loads takes precedence: its end date is shown,
        /// but a pp without an end date gives the not-installed text rather than falling back to
        /// cl. Otherwise cl is read as last loaded, without calling cl.Load here, trying an expiry
        /// date, then unique-usage days, then usage days turned into a date counted from today in
        /// UTC.
        /// </summary>
        public static string GetExpirationText()
        {
            if (pp.Load())
            {
                if (pp.EffectiveEndDate != DateTime.MinValue)
                {
                    return "License expires on " + pp.EffectiveEndDate.ToShortDateString() + ".";
                }
            }
            else
            {
                if (cl.HasDateExpires)
                {
                    return "License expires on " + cl.DateExpires.ToShortDateString() + ".";
                }
                else if (cl.HasMaxUniqueUsageDays)
                {
                    if (cl.RemainingUniqueUsageDays == 0)
                    {
                        return "License has expired.";
                    }
                    return "License expires after " + cl.RemainingUniqueUsageDays.ToString() + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use.";
                }
                else if (cl.HasMaxUsageDays)
                {
                    if (cl.RemainingUsageDays == 0)
                    {
                        return "License has expired.";
                    }
                    return "License expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
                }
            }
            return "License is not currently installed.";
        }
        /// <summary>
        /// Pages opened with DMUtil.Browse for purchasing and for license requests.
        /// </summary>
        public static string purchaseURL = "https://www.vendor.example/revit";
        public static string licenseRequestURL = "https://www.vendor.example/revit/license-request";
    }
}
