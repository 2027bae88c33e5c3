using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using Autodesk.Revit.UI;
using ZallaNix.Customization;
using ZallaNix.MCP;
using ZallaNix.UIForm;
using Segment.Model;

namespace ZallaNix.AI
{
    /// <summary>
    /// "Configure AI Agent..." — the one place for everything about the agent's access: which
    /// coding agents the plug-in can be added to, and whether the agent may change the model.
    ///
    /// The window does so little because it is meant to be used once and closed: configure what
    /// you have, flip to allow changes, close.
    /// </summary>
    public partial class AIConfigureAgentDialog : Window
    {
        /// <summary>
        /// Builds every control before the server check, so each one already shows the stored
        /// options and each host's current status when the check runs.
        /// </summary>
        public AIConfigureAgentDialog()
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);

            txtIntro.Text = "Your existing settings are kept. Only the " + McpServerHost.Product +
                            " entry is added or updated. The original file is backed up first.";

            pnlWhatYouCanAsk.Visibility = Visibility.Collapsed;

            // Each of these sets control state with its loading flag raised, so the Checked and
            // Unchecked handlers return early instead of writing the stored options straight back.
            ShowAccessMode();
            ShowFeedback();
            RefreshStatuses();

            // Checked last so that everything above still appears even if the check itself fails
            // -- the dialog should never come up missing its own controls.
            ShowServerProblem();
        }

        /// <summary>
        /// Tells the user why the AI connection failed, when that is what happened.
        /// </summary>
        private void ShowServerProblem()
        {
            McpServerHost.McpBridgeStatus bridge;
            // If the status cannot be read, the failure is only logged: no banner, no result line,
            // and no mcp_server_healthy property is noted.
            try
            {
                bridge = McpServerHost.BridgeStatus();
            }
            catch (Exception ex)
            {
                DMCommand.LogHandledException("Configure AI Agent - Server Status", ex);
                return;
            }

            // Noted for healthy and unhealthy alike, whenever the status call itself succeeded.
            DMAnalytics.NoteCommandProperty(Prop.mcp_server_healthy, bridge.Healthy);

            if (bridge.Healthy)
                return;

            // The banner shows only the headline; the detail reaches the results box through
            // AppendResult.
            txtServerProblem.Text = bridge.Headline;

            pnlServerProblem.Visibility = Visibility.Visible;
            AppendResult("AI connection", McpConfigureResult.Fail(bridge.Headline, bridge.Detail));
        }

        // --- Model access ---------------------------------------------------------------------

        private void ShowAccessMode()
        {
            // Setting IsChecked raises Checked synchronously, so the flag must be up before either
            // assignment. The finally lowers it even if reading the option throws.
            _loadingAccessMode = true;
            try
            {
                bool viewOnly = UserOptions.McpReadOnly;
                rdoViewOnly.IsChecked = viewOnly;
                // Both radios are assigned, but only the one that becomes checked raises Checked,
                // and that event is ignored while loading.
                rdoAllowChanges.IsChecked = !viewOnly;
            }
            finally
            {
                _loadingAccessMode = false;
            }
        }

        // Suppressed while ShowAccessMode is loading, so that populating the dialog is not
        // mistaken for the user choosing an option.
        private bool _loadingAccessMode;

        /// <summary>
        /// Wired only to Checked, so it runs once per choice, for the radio being turned on. The
        /// radio turning off raises Unchecked, which has no handler.
        /// </summary>
        private void AccessMode_Checked(object sender, RoutedEventArgs e)
        {
            if (_loadingAccessMode)
                return;

            // IsChecked is bool?, so a null state counts as allow changes.
            bool viewOnly = rdoViewOnly.IsChecked == true;

            try
            {
                UserOptions.McpReadOnly = viewOnly;
            }
            catch (Exception ex)
            {
                DMCommand.LogHandledException("Configure AI Agent - Model Access", ex);
                TrackAction(DialogAction.ModelAccess, new Properties {
                    { Prop.access_mode, viewOnly ? AccessMode.ViewOnly : AccessMode.AllowChanges },
                    { "result", "error" } });
                AppendResult("Model access", McpConfigureResult.Fail(
                    "The model access setting could not be saved.",
                    ex.Message));

                // Put the radio back where it was, so that what the dialog shows is what is
                // actually in effect. A dialog that says "view only" while the agent is still
                // allowed to change the model is worse than one that reports the failure.
                ShowAccessMode();
                return;
            }

            // Reached only when the write succeeded, so the event and the message describe the
            // value actually stored.
            TrackAction(DialogAction.ModelAccess, new Properties {
                { Prop.access_mode, viewOnly ? AccessMode.ViewOnly : AccessMode.AllowChanges },
                { "result", "ok" } });
            AppendResult("Model access", McpConfigureResult.Ok(
                viewOnly
                    ? "Model access set to view only. The agent can look at the model but not change it."
                    : "Model access set to allow changes. The agent can change the model.",
                "This is the same setting that is in the User Options command. It applies to any agent that is already connected. Nothing needs to be restarted."));
        }

        // --- Provide feedback -----------------------------------------------------------------
        //
        // Suppressed while ShowFeedback is loading, for the reason already given on _loadingAccessMode.

        private bool _loadingFeedback;

        private void ShowFeedback()
        {
            _loadingFeedback = true;
            try
            {
                chkProvideFeedback.IsChecked = UserOptions.McpFeedback;
            }
            finally
            {
                _loadingFeedback = false;
            }
        }

        private void ProvideFeedback_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingFeedback)
                return;

            // A null IsChecked counts as off.
            bool enabled = chkProvideFeedback.IsChecked == true;

            try
            {
                UserOptions.McpFeedback = enabled;
            }
            catch (Exception ex)
            {
                DMCommand.LogHandledException("Configure AI Agent - Provide Feedback", ex);
                TrackAction(DialogAction.ProvideFeedback, new Properties {
                    { Prop.feedback_enabled, enabled },
                    { "result", "error" } });
                AppendResult("Feedback", McpConfigureResult.Fail(
                    "The feedback setting could not be saved.",
                    ex.Message));
                // Reloads the stored value so the box shows what is in effect. The loading flag
                // keeps this from re-entering the handler.
                ShowFeedback();
                return;
            }

            TrackAction(DialogAction.ProvideFeedback, new Properties {
                { Prop.feedback_enabled, enabled },
                { "result", "ok" } });
            AppendResult("Feedback", McpConfigureResult.Ok(
                enabled
                    ? "Feedback turned on. The agent will tell you anything about " + McpServerHost.Product +
                      " that was missing or awkward once it finishes what you asked for."
                    : "Feedback turned off. The agent will do what you ask without commenting on " +
                      McpServerHost.Product + " itself.",
                "This applies the next time an agent connects. An agent that is already running keeps the instructions it was given, so start a new session (or restart the agent) to see the change."));
        }
        
        // --- Connect (one row per host) --------------------------------------------------------

        private void RefreshStatuses()
        {
            ApplyStatus(McpHost.ClaudeDesktop, btnClaudeDesktop, txtStatusClaudeDesktop);
            ApplyStatus(McpHost.ClaudeCode,    btnClaudeCode,    txtStatusClaudeCode);
            ApplyStatus(McpHost.Codex,         btnCodex,         txtStatusCodex);
        }

        private void ApplyStatus(McpHost host, System.Windows.Controls.Button button, System.Windows.Controls.TextBlock label)
        {
            McpHostStatus status = McpClientConfig.GetStatus(host);

            label.Text = status.Label;
            label.ToolTip = status.Detail;
            // A host that was not found is dimmed to 0.7 opacity, but its button stays enabled.
            label.Opacity = (status.State == McpHostState.NotInstalled) ? 0.7 : 1.0;

            // Configuring a host that is not installed is still the right thing to press: the
            // settings written now will be waiting for it when it is. So the status explains the
            // situation rather than the button refusing.
            if (status.State == McpHostState.Configured)
                button.ToolTip = "Already configured. Press to write the current server path again.";
            else if (status.State == McpHostState.NotInstalled)
                button.ToolTip = McpClientConfig.HostName(host) + " was not found on this computer. You can still configure it. " +
                                 "The settings will be waiting when it is installed.";
            else
                button.ToolTip = "Adds " + McpServerHost.Product + " to " + McpClientConfig.HostName(host) + ".";
        }

        private void BtnClaudeDesktop_Click(object sender, RoutedEventArgs e) => Run(McpHost.ClaudeDesktop);
        private void BtnClaudeCode_Click(object sender, RoutedEventArgs e)    => Run(McpHost.ClaudeCode);
        private void BtnCodex_Click(object sender, RoutedEventArgs e)         => Run(McpHost.Codex);

        private void BtnCopyConfig_Click(object sender, RoutedEventArgs e)
        {
            McpConfigureResult blocked;
            // blocked is non-null when no configuration could be built, and json is then not used.
            string json = McpClientConfig.PortableConfigJson(out blocked);
            if (blocked != null)
            {
                TrackAction(DialogAction.CopyConfiguration, "error");
                AppendResult("Copy Configuration", blocked);
                return;
            }

            try
            {
                // Passing true keeps the text on the clipboard after the process exits. Another
                // process holding the clipboard open makes this throw.
                System.Windows.Clipboard.SetDataObject(json, true);
            }
            catch (Exception ex)
            {
                DMCommand.LogHandledException("Configure AI Agent - Copy Configuration", ex);
                TrackAction(DialogAction.CopyConfiguration, "error");
                // The json goes into the results box so it can still be copied by hand.
                AppendResult("Copy Configuration", McpConfigureResult.Fail(
                    "The configuration could not be copied to the clipboard.",
                    ex.Message + "\r\n\r\nThe settings are shown below so you can copy them by hand:\r\n\r\n" + json));
                return;
            }

            TrackAction(DialogAction.CopyConfiguration, "ok");
            AppendResult("Copy Configuration", McpConfigureResult.Ok(
                "Configuration copied to the clipboard.",
                "Paste this into the MCP settings of any other agent (Cursor, VS Code, Cline, and\r\n" +
                "others use this same format):\r\n\r\n" + json));
        }

        /// <summary>
        /// Opens the website page that lists the kinds of requests the agent is tuned for.
        /// </summary>
        private void LnkWhatYouCanAsk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On .NET 8, UseShellExecute must be true for a URL to open in the default
                // browser. With the default of false, Process.Start treats the address as a file
                // to run.
                Process.Start(new ProcessStartInfo("https://www.product-help.example/help/ai-agent/what-you-can-ask") { UseShellExecute = true });
                // Tracked as ok only after Process.Start returns without throwing.
                TrackAction(DialogAction.WhatYouCanAsk, "ok");
            }
            catch (Exception ex)
            {
                DMCommand.LogHandledException("Configure AI Agent - See What You Can Ask", ex);

                // Keeps the URL on screen, so the user can still get to the page by hand -- or
                // quote the address to someone with a working browser.
                TrackAction(DialogAction.WhatYouCanAsk, "error");
                AppendResult("See what you can ask", McpConfigureResult.Fail(
                    "The page could not be opened.",
                    "https://www.product-help.example/help/ai-agent/what-you-can-ask\r\n\r\n" + ex.Message));
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is allowed only on a window opened with ShowDialog. IsCancel
            // also routes Esc here.
            DialogResult = false;
            Close();
        }

        // --- Shared ---------------------------------------------------------------------------

        private void Run(McpHost host)
        {
            string hostName = McpClientConfig.HostName(host);

            // Configuring can take a moment, so show a busy cursor
            // rather than leaving the dialog looking frozen.
            System.Windows.Input.Cursor previous = Cursor;
            Cursor = System.Windows.Input.Cursors.Wait;
            // Disabling the window stops a second press while Configure runs on the UI thread. The
            // finally restores both before the result is reported, even if Configure throws.
            IsEnabled = false;

            McpConfigureResult result;
            try
            {
                // result is always assigned before use, either from Configure or as a Fail built
                // from the exception.
                result = McpClientConfig.Configure(host);
            }
            catch (Exception ex)
            {
                DMCommand.LogHandledException("Configure AI Agent - " + hostName, ex);
                result = McpConfigureResult.Fail(hostName + " could not be configured.", ex.Message);
            }
            finally
            {
                IsEnabled = true;
                Cursor = previous;
            }

            // One event per press, with the host name in snake case and ok or error as the result.
            TrackAction(DialogAction.ConfigureHost, new Properties {
                { Prop.host, DMAnalytics.ToSnakeCase(hostName) },
                { "result", result.Success ? "ok" : "error" } });

            AppendResult(hostName, result);
        }

        // Analytics failures are swallowed: a batch that fails
        // to send must not be able to undo the setting the user just changed.
        private static void TrackAction(string action, string result)
        {
            Properties properties = new Properties { { "result", result } };
            TrackAction(action, properties);
        }

        private static void TrackAction(string action, Properties properties)
        {
            try
            {
                // The bare catch swallows every exception from analytics, non-CLS ones included.
                DMAnalytics.TrackAction(action, properties);
            }
            catch { }
        }

        private void AppendResult(string label, McpConfigureResult result)
        {
            StringBuilder sb = new StringBuilder();

            // Entries after the first are set off by a blank line, a dashed rule and another blank
            // line. For example, an ok entry followed by a failed one reads: first headline,
            // blank, rule, blank, FAILED, second headline, blank, second detail.
            if (txtResults.Text != "")
            {
                // Trimming first makes the gap before the rule exactly one blank line, whatever
                // the previous entry ended with.
                sb.Append(txtResults.Text.TrimEnd());
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine("----------------------------------------");
                sb.AppendLine();
            }

            // FAILED goes on its own line above the headline; successes get no marker.
            if (!result.Success)
                sb.AppendLine("FAILED");

            sb.AppendLine(result.Headline);

            if (result.Detail != "")
            {
                sb.AppendLine();
                sb.AppendLine(result.Detail);
            }

            // Trailing line breaks are dropped so the next separator follows the text directly.
            txtResults.Text = sb.ToString().TrimEnd();
            // Scrolls so the newest entry is visible.
            txtResults.ScrollToEnd();

            // Keeps the status next to each button aligned with what just returned.
            RefreshStatuses();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing runs for the Close button, Esc and the title-bar close alike, so the
            // placement is saved on every way out.
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Restore rather than snap-center: the user placed this where it was useful to
            // them. forceVisible keeps a window last left on a display that is no longer
            // connected from coming back unreachable.
            WPFUtil.LoadPlacement(this, forceVisible: true);
            // Focus starts on the first host button.
            btnClaudeDesktop.Focus();
        }

        /// <summary>
        /// These strings are the values analytics receives; renaming one sends later events under a
        /// different value.
        /// </summary>
        private static class AccessMode
        {
            public const string ViewOnly = "view_only";
            public const string AllowChanges = "allow_changes";
        }

        private static class DialogAction
        {
            public const string ConfigureHost = "host";
            public const string ModelAccess = "model_access";
            public const string ProvideFeedback = "provide_feedback";
            public const string CopyConfiguration = "copy_configuration";
            public const string WhatYouCanAsk = "what_you_can_ask";
        }

        private static class Prop
        {
            public const string host = "host";
            public const string access_mode = "access_mode";
            public const string feedback_enabled = "feedback_enabled";
            public const string mcp_server_healthy = "mcp_server_healthy";
        }
    }
}
