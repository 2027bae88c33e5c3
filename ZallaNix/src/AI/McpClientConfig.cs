/*
 * Writes MCP server registrations for three agent hosts and reports whether each host already has
 * one. McpClientConfig first finds the shim executable, looking at two registry values and then a
 * folder beside the assembly. Configure then dispatches by McpHost: ClaudeDesktop gets both its
 * own JSON file and the user-scope .claude.json, ClaudeCode goes through the claude CLI with a
 * direct file write as fallback, and Codex gets a TOML section. Each direct file write merges
 * through McpConfigMerge, which throws on unparseable JSON before the target is touched, and
 * copies an existing file to a timestamped .dmbak before overwriting it. GetStatus uses the same
 * path helpers and McpConfigMerge's read-only checks, so status and configure agree on which file
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace ZallaNix.AI
{
    /// <summary>
    /// The agents DM MCP can talk to: Claude Desktop, Anthropic's Claude Code, and Codex.
    ///
    /// Every configure path below is wrapped in try/catch, reports failure through
    /// McpConfigureResult, and backs its file up before rewriting it.
    /// </summary>
    public static class McpClientConfig
    {
        /// <summary>
        /// Registry value name that holds the shim's path.
        /// </summary>
        public const string ShimPathRegKey = "sMcpShimPath";

        /// <summary>
        /// The getter reads Product on every access rather than caching it. The same value is the
        /// mcpServers key in both JSON files, the TOML table suffix and the name passed to the
        /// claude CLI, so all three hosts register under one name.
        /// </summary>
        public static string ServerName
        {
            get { return ZallaNix.MCP.McpServerHost.Product; }
        }

        /// <summary>
        /// Location of the "What You Can Ask" page where the capability footnote's link points.
        /// </summary>
        public const string WhatYouCanAskUrl = "https://help.vendor.example/help/ai-agent/what-you-can-ask";

        /// <summary>
        /// Whether the link to the page above is shown.
        /// </summary>
        public const bool ShowWhatYouCanAskLink = false;

        /// <summary>
        /// Shared by the classic path under the roaming folder and the packaged path under
        /// LocalCache\Roaming, so both forms look for the same file name.
        /// </summary>
        private const string ClaudeDesktopConfigFileName = "claude_desktop_config.json";

        private static string ShimFileName
        {
            // The file NormalizeShimPath looks for when a search stop names a folder: the Product
            // value followed by McpShim.exe.
            get { return ZallaNix.MCP.McpServerHost.Product + "McpShim.exe"; }
        }

        /// <summary>
        /// cmd.exe's exit code for a command it could not find.
        /// </summary>
        private const int CommandNotFound = 9009;

        /// <summary>
        /// Where the shim is. Agent configs embed a full path.
        ///
        /// Precedence: the machine-wide key, then the per-user one, then the "MCPBridge"
        /// folder beside this assembly.
        /// </summary>
        /// <param name="source">Where the answer came from.</param>
        public static string ResolveShimPath(out string source)
        {
            // Stops at the first stop that normalises to a real file. ShimSearchOrder has already
            // read all three values, so both registry hives are queried even when the machine-wide
            // value wins.
            foreach (string[] c in ShimSearchOrder())
            {
                string resolved = NormalizeShimPath(c[1]);
                if (resolved != "")
                {
                    // source is the label column of the row, such as the HKLM key path text or
                    // "addin folder", not the value that was read.
                    source = c[0];
                    return resolved;
                }
            }
            // Both outputs are empty when no stop resolved, and RequireShim turns that into a
            // failure that lists every stop.
            source = "";
            return "";
        }

        /// <summary>
        /// The lookup order, including where each place lives, so a failure names the right
        /// registry hive.
        /// </summary>
        private static List<string[]> ShimSearchOrder()
        {
            // keyPath is only label text for messages. The reads below go through SafeRegRead with
            // the ShimPathRegKey name.
            string keyPath = "Software\\ZentaVo\\" + ZallaNix.MCP.McpServerHost.Product + "\\sMcpShimPath";
            List<string[]> order = new List<string[]>();
            // Each row is {label, raw value}. The order of the Add calls is the search precedence,
            // so reordering them changes which install wins.
            order.Add(new string[] { "HKLM\\" + keyPath, SafeRegRead(true) });
            order.Add(new string[] { "HKCU\\" + keyPath, SafeRegRead(false) });
            // This row holds a folder, not a file, and relies on NormalizeShimPath appending
            // ShimFileName.
            order.Add(new string[] { "addin folder", AssemblyRelativeShimFolder() });
            return order;
        }

        /// <summary>
        /// Accepts the file itself OR the folder that should contain it. A value that points
        /// at neither normalises to "", so a broken value falls through to the next search stop
        /// instead of producing an unusable path.
        /// </summary>
        private static string NormalizeShimPath(string value)
        {
            // Null and empty both map to "", the same value a failed lookup gives, so callers only
            // test for "".
            if (string.IsNullOrEmpty(value)) return "";
            try
            {
                // Strips surrounding whitespace and double quotes, so a registry value stored with
                // quotes around a folder is read as the bare folder.
                string candidate = value.Trim().Trim(new char[] { '"' });
                if (candidate == "") return "";
                // A direct hit on a file wins before the folder interpretation is tried, so a
                // value naming the executable itself comes back as its full path.
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                string asFolder = Path.Combine(candidate, ShimFileName);
                // Folder form: C:\Tools\MCPBridge becomes C:\Tools\MCPBridge plus ShimFileName,
                // and it is accepted only if that file exists.
                if (File.Exists(asFolder)) return Path.GetFullPath(asFolder);
            }
            catch { }
            // Reached for a missing file, or for a path string that Path or File rejected with an
            // exception.
            return "";
        }

        /// <summary>
        /// true reads the machine-wide value and false the per-user one. Any exception becomes "",
        /// so one unreadable hive does not stop the search.
        /// </summary>
        private static string SafeRegRead(bool machine)
        {
            try { return machine ? DMUtil.RegGetLMStr(ShimPathRegKey) : DMUtil.RegGetStr(ShimPathRegKey); }
            catch { return ""; }
        }

        /// <summary>
        /// The "MCPBridge" folder beside this assembly, whether or not the shim is there -
        /// NormalizeShimPath rejects paths with no shim file behind them.
        /// </summary>
        private static string AssemblyRelativeShimFolder()
        {
            try
            {
                // Assembly.Location can be empty for an assembly not loaded from disk. That case
                // and any exception both yield "", which NormalizeShimPath treats as unset.
                string addInFolder = Path.GetDirectoryName(typeof(McpClientConfig).Assembly.Location);
                if (string.IsNullOrEmpty(addInFolder)) return "";
                return Path.Combine(addInFolder, "MCPBridge");
            }
            catch { return ""; }
        }

        // ----- Configuring one host -----
        public static string HostName(McpHost host)
        {
            // Display names used in result headlines. An unlisted enum value falls back to its
            // identifier.
            switch (host)
            {
                case McpHost.ClaudeDesktop: return "Claude Desktop";
                case McpHost.ClaudeCode: return "Claude Code";
                case McpHost.Codex: return "Codex";
                default: return host.ToString();
            }
        }

        /// <summary>
        /// Plain-language restart hint for the configure dialog.
        /// </summary>
        public static string RestartHint(McpHost host)
        {
            // An unlisted host gets "", so a headline built from it simply ends after "configured.
            // ".
            switch (host)
            {
                case McpHost.ClaudeDesktop: return "Restart Claude Desktop to connect.";
                case McpHost.ClaudeCode: return "Start a new session to connect.";
                case McpHost.Codex: return "Restart Codex to connect.";
                default: return "";
            }
        }

        public static McpConfigureResult Configure(McpHost host)
        {
            // The only dispatch from McpHost to a writer. An unlisted value returns a failure
            // rather than throwing.
            switch (host)
            {
                case McpHost.ClaudeDesktop: return ConfigureClaudeDesktop();
                case McpHost.ClaudeCode: return ConfigureClaudeCode();
                case McpHost.Codex: return ConfigureCodex();
                default: return McpConfigureResult.Fail("Unknown AI agent.", host.ToString());
            }
        }

        public static McpHostStatus GetStatus(McpHost host)
        {
            // Host is set before the try, so a failed probe still reports which host it was for.
            McpHostStatus status = new McpHostStatus();
            status.Host = host;
            try
            {
                switch (host)
                {
                    case McpHost.ClaudeDesktop:
                        // Provisional detail; both branches below overwrite it.
                        status.Detail = ClaudeDesktopSourceConfigPath();
                        if (!ClaudeDesktopIsInstalled())
                        {
                            SetState(status, McpHostState.NotInstalled);
                            status.Detail = "Not found at " + Path.GetDirectoryName(ClaudeDesktopClassicConfigPath());
                        }
                        else
                        {
                            // Desktop's two tabs read different files: the Desktop config (Chat)
                            // and ~/.claude.json (Code). The entry must be present in both.
                            status.Detail = ClaudeDesktopSourceConfigPath() + "\r\n"
                                + ClaudeCodeConfigPath();
                            // Configured needs both files to hold the entry. If only one file has
                            // it, the status is NotConfigured, and ConfigureClaudeDesktop then
                            // writes both files.
                            SetState(status, (JsonFileHasServer(ClaudeDesktopSourceConfigPath())
                                && JsonFileHasServer(ClaudeCodeConfigPath()))
                                ? McpHostState.Configured : McpHostState.NotConfigured);
                        }
                        break;

                    case McpHost.ClaudeCode:
                        status.Detail = ClaudeCodeConfigPath();
                        if (!ClaudeCodeIsInstalled())
                        {
                            SetState(status, McpHostState.NotInstalled);
                            status.Detail = "Neither the 'claude' command nor " + ClaudeCodeConfigPath() + " was found.";
                        }
                        else
                        {
                            // A file that exists but cannot be parsed counts as NotConfigured,
                            // because JsonHasServer returns false on a parse failure.
                            SetState(status, JsonFileHasServer(ClaudeCodeConfigPath())
                                ? McpHostState.Configured : McpHostState.NotConfigured);
                        }
                        break;

                    case McpHost.Codex:
                        status.Detail = CodexConfigPath();
                        if (!CodexIsInstalled())
                        {
                            SetState(status, McpHostState.NotInstalled);
                            status.Detail = "Not found at " + Path.GetDirectoryName(CodexConfigPath());
                        }
                        else
                        {
                            // Matches on the exact table header line, so a comment that mentions
                            // the server name does not count.
                            SetState(status, CodexFileHasServer(CodexConfigPath())
                                ? McpHostState.Configured : McpHostState.NotConfigured);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception from any probe, such as an unreadable file, is shown as
                // NotConfigured with the exception message as the detail instead of propagating.
                SetState(status, McpHostState.NotConfigured);
                status.Detail = ex.Message;
            }
            return status;
        }

        /// <summary>
        /// Keeps State and Label in step. Every state change in GetStatus goes through here, so the
        /// label always matches the enum.
        /// </summary>
        private static void SetState(McpHostStatus status, McpHostState state)
        {
            status.State = state;
            switch (state)
            {
                case McpHostState.NotInstalled: status.Label = "Not installed"; break;
                case McpHostState.NotConfigured: status.Label = "Not configured"; break;
                case McpHostState.Configured: status.Label = "Configured"; break;
            }
        }

        /// <summary>
        /// A missing file reads as not configured without any parsing. Read errors propagate to
        /// GetStatus's catch.
        /// </summary>
        private static bool JsonFileHasServer(string configPath)
        {
            if (!File.Exists(configPath)) return false;
            return McpConfigMerge.JsonHasServer(File.ReadAllText(configPath), ServerName);
        }

        /// <summary>
        /// Reads the file line by line because CodexHasServer compares whole trimmed lines.
        /// </summary>
        private static bool CodexFileHasServer(string configPath)
        {
            if (!File.Exists(configPath)) return false;
            return McpConfigMerge.CodexHasServer(File.ReadAllLines(configPath), ServerName);
        }

        // ----- Detection -----

        /// <summary>
        /// True when <paramref name="commandName"/> with .exe, .cmd or .bat is found in a PATH
        /// folder, or one of the given absolute candidates exists. Read straight off the
        /// environment variable_ nothing is started.
        /// </summary>
        private static bool CommandExists(string commandName, string[] extraCandidates)
        {
            // Explicit candidates are checked before PATH, which covers installs whose folder is
            // not on this process's PATH.
            try
            {
                if (extraCandidates != null)
                {
                    foreach (string candidate in extraCandidates)
                    {
                        if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate)) return true;
                    }
                }
                // Reads this process's own environment block. PATH changes made by other processes
                // after it started are not seen.
                string path = Environment.GetEnvironmentVariable("PATH");
                if (string.IsNullOrEmpty(path)) return false;
                string[] extensions = new string[] { ".exe", ".cmd", ".bat" };
                // Empty segments, as from ";;" or a trailing ";", are skipped. Surrounding quotes
                // and spaces are stripped, so a quoted folder is tested as the bare folder.
                foreach (string dir in path.Split(';'))
                {
                    if (string.IsNullOrEmpty(dir)) continue;
                    foreach (string ext in extensions)
                    {
                        // The per-entry try means a PATH segment with characters Path.Combine
                        // rejects is skipped instead of ending the whole scan.
                        try
                        {
                            if (File.Exists(Path.Combine(dir.Trim().Trim(new char[] { '"' }), commandName + ext))) return true;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return false;
        }

        private static string UserProfileDir()
        {
            // Base for the default .claude.json location and for the .local\bin candidate of the
            // CLI probe.
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        /// <summary>
        /// True when Claude Desktop is installed — the MSIX package, or a classic
        /// Squirrel install — going by the locations it uses, by the uninstall
        /// registry entry, and, last, by whether the classic config folder already exists.
        /// </summary>
        public static bool ClaudeDesktopIsInstalled()
        {
            try
            {
                // Checked first. A package container alone counts as installed, without looking
                // for an executable inside it.
                if (ClaudeDesktopPackageContainer() != "") return true;
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string[] candidates = new string[]
                {
                    Path.Combine(local, "AnthropicClaude\\claude.exe"),
                    Path.Combine(local, "Programs\\Claude\\Claude.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Claude\\Claude.exe")
                };
                // Fixed executable locations for per-user and machine-wide installs. The first one
                // that exists ends the check.
                foreach (string candidate in candidates)
                {
                    if (File.Exists(candidate)) return true;
                }

                // Squirrel: the versioned app folder the updater keeps beside Update.exe.
                string squirrel = Path.Combine(local, "AnthropicClaude");
                if (Directory.Exists(squirrel))
                {
                    // Any app-* subfolder that holds claude.exe counts, whatever suffix its name
                    // carries.
                    foreach (string appDir in Directory.GetDirectories(squirrel, "app-*"))
                    {
                        if (File.Exists(Path.Combine(appDir, "claude.exe"))) return true;
                    }
                }

                // Either uninstall hive, by display name.
                if (IsInUninstallRegistry("Claude")) return true;

                // Last resort: the classic config folder exists.
                return Directory.Exists(Path.GetDirectoryName(ClaudeDesktopClassicConfigPath()));
            }
            catch
            {
                // Any exception from the file-system probes counts as not installed, so GetStatus
                // reports NotInstalled.
                return false;
            }
        }

        /// <summary>
        /// True when either Uninstall hive carries a product whose display name begins with
        /// <paramref name="displayNamePrefix"/>.
        /// </summary>
        private static bool IsInUninstallRegistry(string displayNamePrefix)
        {
            string[] roots = new string[]
            {
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
            };
            // Machine-wide first, then per-user. For each, the native view is checked and then the
            // WOW6432Node view, four roots in all.
            foreach (bool machineWide in new bool[] { true, false })
            {
                foreach (string rootPath in roots)
                {
                    try
                    {
                        using (RegistryKey root = machineWide
                            ? Registry.LocalMachine.OpenSubKey(rootPath)
                            : Registry.CurrentUser.OpenSubKey(rootPath))
                        {
                            // A missing root is skipped rather than treated as an error.
                            if (root == null) continue;
                            foreach (string keyName in root.GetSubKeyNames())
                            {
                                // The per-entry try stops one subkey that cannot be opened from
                                // ending the scan of its siblings.
                                try
                                {
                                    using (RegistryKey entry = root.OpenSubKey(keyName))
                                    {
                                        if (entry == null) continue;
                                        string displayName = entry.GetValue("DisplayName") as string;
                                        // A case-insensitive prefix match, so any display name
                                        // that starts with the prefix counts, longer names
                                        // included.
                                        if (!string.IsNullOrEmpty(displayName)
                                            && displayName.StartsWith(displayNamePrefix, StringComparison.OrdinalIgnoreCase))
                                        {
                                            return true;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Installed when a ~/.claude.json already exists or the CLI is found_ nothing is
        /// started to find out.
        /// </summary>
        public static bool ClaudeCodeIsInstalled()
        {
            try
            {
                // An existing config file counts as installed before the CLI is looked for.
                if (File.Exists(ClaudeCodeConfigPath())) return true;
            }
            catch { }
            // Only reached when the file is absent or its probe threw.
            return ClaudeCodeCommandExists();
        }

        /// <summary>
        /// Installed when the agent's folder exists, or `codex` is on PATH. A .codex folder
        /// with no section for the server is still judged Not configured by the TOML check.
        /// </summary>
        public static bool CodexIsInstalled()
        {
            try
            {
                // The .codex folder alone is enough; GetStatus then decides Configured from the
                // TOML contents.
                if (Directory.Exists(Path.GetDirectoryName(CodexConfigPath()))) return true;
            }
            catch { }
            return CommandExists("codex", null);
        }

        /// <summary>
        /// A standard-format mcpServers document for the resolved shim, or "" with a failure
        /// result (naming the places searched) when the shim cannot be found.
        /// </summary>
        public static string PortableConfigJson(out McpConfigureResult failure)
        {
            string shimPath;
            // RequireShim returns null on success, so a non-null value here is the failure handed
            // back to the caller.
            failure = RequireShim(out shimPath);
            if (failure != null) return "";
            // The returned text is a standalone document and is not merged with any file on disk.
            return McpConfigMerge.BuildPortableJson(ServerName, shimPath);
        }

        // ----- Claude Desktop -----

        /// <summary>
        /// Classic (non-packaged) install stores its data under Roaming.
        /// </summary>
        private static string ClaudeDesktopClassicConfigPath()
        {
            // The config file name inside the Claude folder under %APPDATA%. GetStatus also uses
            // its folder to say where the app was looked for when it is not installed.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), // %APPDATA%
                "Claude", ClaudeDesktopConfigFileName);
        }

        /// <summary>
        /// MSIX package - its writes are redirected into the package's own data folder.
        /// </summary>
        private static string ClaudeDesktopPackageConfigPath()
        {
            string package = ClaudeDesktopPackageContainer();
            // With no container there is no packaged path, and ClaudeDesktopConfigPath falls back
            // to the classic one.
            if (package == "") return "";
            return Path.Combine(package, "LocalCache", "Roaming", "Claude", ClaudeDesktopConfigFileName);
        }

        /// <summary>
        /// The live package container, or "" if there is none. There is normally exactly one
        /// Claude_<publisher-hash> folder; the one whose copy of the file already exists wins
        /// when there are several.
        /// </summary>
        private static string ClaudeDesktopPackageContainer()
        {
            try
            {
                string packages = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Packages");
                if (!Directory.Exists(packages)) return "";
                // The pattern matches any Packages folder whose name starts with Claude_.
                string[] found = Directory.GetDirectories(packages, "Claude_*");
                if (found.Length == 0) return "";
                foreach (string dir in found)
                {
                    // Prefers a container that already holds a config, so existing settings are
                    // not split across two containers.
                    if (File.Exists(Path.Combine(dir, "LocalCache", "Roaming", "Claude", ClaudeDesktopConfigFileName)))
                    {
                        return dir;
                    }
                }
                // When none holds a config yet, the first folder as returned by
                // Directory.GetDirectories is used.
                return found[0];
            }
            catch
            {
                // Any failure reads as no package, which steers every caller to the classic path.
                return "";
            }
        }

        /// <summary>
        /// Where the config lives on this machine.
        /// </summary>
        public static string ClaudeDesktopConfigPath()
        {
            string packaged = ClaudeDesktopPackageConfigPath();
            // With a container present, the packaged path is returned even if only the classic
            // file exists. ClaudeDesktopSourceConfigPath handles that case for reads.
            return packaged != "" ? packaged : ClaudeDesktopClassicConfigPath();
        }

        /// <summary>
        /// Where existing settings are READ from. An existing file at the config path wins
        /// outright_ otherwise an existing classic file, otherwise the config path.
        /// </summary>
        private static string ClaudeDesktopSourceConfigPath()
        {
            string packaged = ClaudeDesktopConfigPath();
            // The read and write paths differ only when the packaged file is absent but a classic
            // file exists. That is how classic settings get copied into the package.
            if (File.Exists(packaged)) return packaged;
            string classic = ClaudeDesktopClassicConfigPath();
            // When neither file exists, the write path is returned, and the caller finds no file
            // and starts from an empty document.
            return File.Exists(classic) ? classic : packaged;
        }

        public static McpConfigureResult ConfigureClaudeDesktop()
        {
            string shimPath;
            // With no shim, nothing is touched, and the failure lists every place searched.
            McpConfigureResult shimProblem = RequireShim(out shimPath);
            if (shimProblem != null) return shimProblem;

            // Two stores: the Chat tab reads claude_desktop_config.json, the Code tab reads
            // Claude Code's config. Both are written by every configure.
            string path = ClaudeDesktopConfigPath();
            // Both paths are computed before the try, so the catch can still name the target file.
            string sourcePath = ClaudeDesktopSourceConfigPath();
            try
            {
                // Captured before the directory is created below. Creating the classic config
                // folder would itself make the last-resort installed check succeed.
                bool appearedInstalled = ClaudeDesktopIsInstalled();

                string directory = Path.GetDirectoryName(path);
                // The packaged LocalCache\Roaming\Claude chain or the roaming Claude folder may
                // not exist yet. CreateDirectory builds every missing level.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Copy-then-merge_ existing settings are read from the source path, and
                // writes always go to the config path.
                bool importedFromClassic = sourcePath != path;
                // A missing source is treated as an empty document, which MergeMcpServersJson
                // turns into a fresh root.
                string existing = File.Exists(sourcePath) ? File.ReadAllText(sourcePath) : "";
                // A backup is taken only when the write target already has a file. Settings
                // imported from a classic file are not backed up, because that file itself is left
                // unchanged.
                bool backedUp = File.Exists(path);

                bool replaced;
                string merged;
                try
                {
                    // Merging before any backup or write means an unparseable file aborts the run
                    // with the target untouched.
                    merged = McpConfigMerge.MergeMcpServersJson(existing, ServerName, shimPath, out replaced);
                }
                catch (McpConfigMerge.UnreadableConfigException ex)
                {
                    return McpConfigureResult.Fail(
                        "Claude Desktop's settings file could not be read.",
                        sourcePath + "\r\n\r\nIt was left alone rather than overwritten:\r\n" + ex.Message
                        + "\r\n\r\nFix or delete the file, then try again.");
                }

                string backupNote = "";
                if (backedUp)
                {
                    // Taken after a successful merge and before the overwrite. A failed copy
                    // leaves backupNote empty but does not stop the write.
                    backupNote = BackupFile(path);
                }
                // A direct overwrite of the target; the .claude.json writer below goes through a
                // temporary file instead.
                File.WriteAllText(path, merged);

                StringBuilder detail = new StringBuilder();
                detail.AppendLine("Chat tab:");
                detail.AppendLine("Wrote: " + path);
                if (importedFromClassic)
                {
                    detail.AppendLine("Copied existing settings from: " + sourcePath);
                }
                detail.AppendLine("Server name: " + ServerName
                    + (replaced ? " (updated existing entry)" : " (new entry)"));
                detail.Append("Command: " + shimPath);
                if (backupNote != "")
                {
                    detail.AppendLine();
                    detail.Append(backupNote);
                }
                if (!appearedInstalled)
                {
                    detail.AppendLine();
                    detail.AppendLine();
                    detail.AppendLine("Claude Desktop was not detected on this computer, so the settings were");
                    detail.AppendLine("written for it to pick up later. If it is already installed, this just");
                    detail.Append("means we could not tell where it lives. The settings are still correct.");
                }
                detail.AppendLine();
                detail.AppendLine();
                detail.AppendLine("Code tab:");
                // The Code tab write happens only after the Chat tab file is written. If it fails,
                // the Chat tab stays configured and the result says which half failed.
                McpConfigureResult codeWrite = WriteClaudeCodeConfigFile(shimPath);
                detail.Append(codeWrite.Detail);
                if (!codeWrite.Success)
                {
                    return McpConfigureResult.Fail(
                        "Claude Desktop's Chat tab was configured, but its Code tab was not.",
                        detail.ToString());
                }
                return McpConfigureResult.Ok(
                    HostName(McpHost.ClaudeDesktop) + " configured. " + RestartHint(McpHost.ClaudeDesktop),
                    detail.ToString());
            }
            catch (Exception ex)
            {
                // Reached for directory creation, read or write errors. The headline is fixed and
                // the detail names the write target.
                return McpConfigureResult.Fail("Claude Desktop could not be configured.", path + "\r\n\r\n" + ex.Message);
            }
        }

        // ----- Claude Code -----

        /// <summary>
        /// Claude Code's user-scope config, honouring CLAUDE_CONFIG_DIR.
        /// </summary>
        public static string ClaudeCodeConfigPath()
        {
            string overridden = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            // CLAUDE_CONFIG_DIR=D:\cfg gives D:\cfg\.claude.json; unset or empty gives
            // .claude.json in the user profile.
            string dir = string.IsNullOrEmpty(overridden) ? UserProfileDir() : overridden;
            return Path.Combine(dir, ".claude.json");
        }

        /// <summary>
        /// The file writer. Writes .dmtmp then File.Replace, so a reader never sees a
        /// half-written config_ the temp file is removed on any failure.
        /// </summary>
        private static McpConfigureResult WriteClaudeCodeConfigFile(string shimPath)
        {
            string path = ClaudeCodeConfigPath();
            // The temporary file sits beside the target, so File.Replace and File.Move stay on the
            // same volume.
            string tempPath = path + ".dmtmp";
            try
            {
                bool existed = File.Exists(path);
                // Here the backup is taken before reading and merging, so an unparseable file is
                // still copied before the failure is returned.
                string backupNote = existed ? BackupFile(path) : "";

                string existing = existed ? File.ReadAllText(path) : "";
                bool replaced;
                string merged;
                try
                {
                    merged = McpConfigMerge.MergeMcpServersJson(existing, ServerName, shimPath, out replaced);
                }
                catch (McpConfigMerge.UnreadableConfigException ex)
                {
                    // The headline is empty because both callers supply their own and use only
                    // this detail.
                    return McpConfigureResult.Fail("", path + "\r\n\r\nIt was left alone rather than overwritten:\r\n" + ex.Message);
                }

                // The merged text goes to the temporary file first, and the target is only swapped
                // in once that write has succeeded.
                File.WriteAllText(tempPath, merged);
                if (existed)
                {
                    // Null is passed as the backup name, so the .dmbak copy above is the only
                    // backup. Move is used when there is no target to replace.
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }

                StringBuilder detail = new StringBuilder();
                detail.AppendLine("Wrote: " + path);
                detail.Append("Server name: " + ServerName + (replaced ? " (updated existing entry)" : " (new entry)"));
                if (backupNote != "")
                {
                    detail.AppendLine();
                    detail.Append(backupNote);
                }
                return McpConfigureResult.Ok("", detail.ToString());
            }
            catch (Exception ex)
            {
                // Cleanup is best-effort. Its own failure is swallowed, so the original
                // exception's message is the one reported.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return McpConfigureResult.Fail("", path + "\r\n\r\n" + ex.Message);
            }
        }

        public static McpConfigureResult ConfigureClaudeCode()
        {
            string shimPath;
            McpConfigureResult shimProblem = RequireShim(out shimPath);
            // The same guard as the other hosts: without a shim, no command is run.
            if (shimProblem != null) return shimProblem;

            // Without the CLI, write the config file directly.
            if (!ClaudeCodeCommandExists())
            {
                return ConfigureClaudeCodeByFile(shimPath);
            }

            string ignored;
            // Removes any user-scope entry of the same name first. Its exit code and output are
            // discarded, so a missing entry does not block the add that follows.
            RunShellCommand("claude mcp remove " + Quote(ServerName) + " -s user", out ignored);

            string output;
            // Everything after -- is the server's command line, here the quoted shim path.
            int exitCode = RunShellCommand("claude mcp add -s user " + Quote(ServerName) + " -- " + Quote(shimPath), out output);

            // Falls back to the file writer when cmd itself could not find claude, signalled by
            // exit code 9009 or by its not-recognised wording in the output.
            if (exitCode != 0 && (exitCode == CommandNotFound || LooksLikeMissingCommand(output)))
            {
                return ConfigureClaudeCodeByFile(shimPath);
            }
            // Any other non-zero code is a real CLI failure, and its output is shown with spaces
            // collapsed.
            if (exitCode != 0)
            {
                return McpConfigureResult.Fail("Claude Code could not be configured.",
                    "claude mcp add returned exit code " + exitCode + ":\r\n\r\n" + CollapseSpaces(output));
            }
            StringBuilder detail = new StringBuilder();
            detail.AppendLine("Registered at user scope, so it works from any folder.");
            detail.AppendLine("Server name: " + ServerName);
            detail.Append("Command: " + shimPath);
            // Any CLI output on success is appended after the summary.
            string cliOutput = CollapseSpaces(output);
            if (cliOutput != "")
            {
                detail.AppendLine();
                detail.AppendLine();
                detail.Append(cliOutput);
            }
            return McpConfigureResult.Ok(HostName(McpHost.ClaudeCode) + " configured. " + RestartHint(McpHost.ClaudeCode), detail.ToString());
        }

        /// <summary>
        /// Wraps WriteClaudeCodeConfigFile with the ClaudeCode headline, because the writer returns
        /// empty headlines.
        /// </summary>
        private static McpConfigureResult ConfigureClaudeCodeByFile(string shimPath)
        {
            McpConfigureResult fileResult = WriteClaudeCodeConfigFile(shimPath);
            if (!fileResult.Success)
            {
                return McpConfigureResult.Fail("Claude Code could not be configured.", fileResult.Detail);
            }
            return McpConfigureResult.Ok(HostName(McpHost.ClaudeCode) + " configured. " + RestartHint(McpHost.ClaudeCode),
                fileResult.Detail + "\r\nCommand: " + shimPath);
        }

        /// <summary>
        /// Besides PATH, checks two fixed locations: .local\bin\claude.exe under the profile and
        /// npm\claude.cmd under roaming app data.
        /// </summary>
        private static bool ClaudeCodeCommandExists()
        {
            return CommandExists("claude", new string[]
            {
                Path.Combine(UserProfileDir(), ".local\\bin\\claude.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm\\claude.cmd")
            });
        }

        // ----- Codex -----

        public static string CodexConfigPath()
        {
            // Fixed under the user profile; unlike .claude.json, no environment override is read.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "config.toml");
        }

        public static McpConfigureResult ConfigureCodex()
        {
            string shimPath;
            McpConfigureResult shimProblem = RequireShim(out shimPath);
            if (shimProblem != null) return shimProblem;

            string path = CodexConfigPath();
            // Only used for the result text. The merge builds the same header through
            // CodexSectionHeader.
            string section = "[mcp_servers." + ServerName + "]";
            try
            {
                string directory = Path.GetDirectoryName(path);
                // Remembered so the result can say the folder was created. After this run
                // CodexIsInstalled returns true, because the folder now exists.
                bool directoryExisted = Directory.Exists(directory);
                if (!directoryExisted)
                {
                    Directory.CreateDirectory(directory);
                }

                bool existed = File.Exists(path);
                // null rather than an empty array for a new file; MergeCodexToml treats both as no
                // lines.
                string[] existing = existed ? File.ReadAllLines(path) : null;
                bool replaced;
                // The TOML is merged as plain text with no parsing, so there is no unreadable-file
                // failure here as there is for JSON.
                string[] merged = McpConfigMerge.MergeCodexToml(existing, ServerName, shimPath, out replaced);

                string backupNote = "";
                if (existed)
                {
                    backupNote = BackupFile(path);
                }

                // WriteAllLines rewrites the whole file and ends every line with a newline.
                File.WriteAllLines(path, merged);

                StringBuilder detail = new StringBuilder();
                detail.AppendLine("Wrote: " + path);
                detail.AppendLine("Section: " + section + (replaced ? " (updated existing entry)" : " (new entry)"));
                detail.Append("Command: " + shimPath);
                if (backupNote != "")
                {
                    detail.AppendLine();
                    detail.Append(backupNote);
                }
                if (!directoryExisted)
                {
                    detail.AppendLine();
                    detail.AppendLine();
                    detail.AppendLine("Codex does not appear to be installed yet. Its settings folder did not");
                    detail.AppendLine("exist and was created. The setting will be used as soon as Codex is");
                    detail.Append("installed. Get it from https://developers.openai.com/codex");
                }
                return McpConfigureResult.Ok(HostName(McpHost.Codex) + " configured. " + RestartHint(McpHost.Codex), detail.ToString());
            }
            catch (Exception ex)
            {
                return McpConfigureResult.Fail("Codex could not be configured.", path + "\r\n\r\n" + ex.Message);
            }
        }

        // ----- Shared helpers -----

        private static McpConfigureResult RequireShim(out string shimPath)
        {
            string source;
            shimPath = ResolveShimPath(out source);
            // null means success; callers test the result against null, not Success.
            if (shimPath != "") return null;
            StringBuilder searched = new StringBuilder();
            // Lists the raw values before normalisation, so the message shows exactly what each
            // location held.
            foreach (string[] searchRow in ShimSearchOrder())
            {
                searched.AppendLine();
                searched.Append("  " + searchRow[0] + ": ");
                searched.Append(string.IsNullOrEmpty(searchRow[1]) ? "(not set)" : searchRow[1]);
            }
            return McpConfigureResult.Fail(
                "The " + ZallaNix.MCP.McpServerHost.Product + " MCP server was not found.",
                ShimFileName
                + " could not be located, so there is nothing to point the AI agent at."
                + "\r\n\r\nLooked at:" + searched.ToString()
                + "\r\n\r\nReinstall " + ZallaNix.MCP.McpServerHost.Product + ", or email support@vendor.example.");
        }

        /// <summary>
        /// A second backup of the same second simply overwrites the first, which is
        /// acceptable for a rolling safety copy that sits next to the real file.
        /// </summary>
        private static string BackupFile(string path)
        {
            try
            {
                // The suffix is a local timestamp to the second followed by .dmbak, so backups of
                // one file sort by name in time order.
                string backupPath = path + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".dmbak";
                File.Copy(path, backupPath, true);
                return "Backup: " + backupPath;
            }
            catch
            {
                // A failed copy yields "", which callers read as no backup note; the write that
                // follows still goes ahead.
                return "";
            }
        }

        private static bool LooksLikeMissingCommand(string output)
        {
            if (string.IsNullOrEmpty(output)) return false;
            // Both phrases are cmd.exe wording, matched case-insensitively anywhere in the
            // captured output.
            return output.IndexOf("is not recognized", StringComparison.OrdinalIgnoreCase) >= 0
                || output.IndexOf("cannot find the path", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Wraps the value in double quotes so a path with spaces stays one argument.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Folds each run of spaces to one, strips trailing whitespace on each line and outer
        /// whitespace overall. For example, "a    b  \r\n c" becomes "a b\r\n c".
        /// </summary>
        private static string CollapseSpaces(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Repeated because one Replace pass only halves a run: four spaces become two,
                // then one.
                while (line.IndexOf("  ") >= 0)
                {
                    line = line.Replace("  ", " ");
                }
                if (i > 0) sb.Append("\r\n");
                // An empty char array makes TrimEnd strip all trailing whitespace.
                sb.Append(line.TrimEnd(new char[0]));
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Runs one command line through the command interpreter and returns its exit code with
        /// combined stdout and stderr. -1 means it could not start, timed out or threw, and output
        /// says which.
        /// </summary>
        private static int RunShellCommand(string commandLine, out string output)
        {
            output = "";
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Environment.GetEnvironmentVariable("COMSPEC");
                if (string.IsNullOrEmpty(startInfo.FileName)) startInfo.FileName = "cmd.exe";
                // /d skips AutoRun commands, and /s with /c strips only the outermost pair of
                // quotes, so the quoted arguments inside commandLine reach cmd unchanged.
                startInfo.Arguments = "/d /s /c \"" + commandLine + "\"";
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                // Runs from the user profile rather than whatever folder the host process has as
                // current.
                startInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    StringBuilder captured = new StringBuilder();
                    // Output and error events arrive on separate threads, so both appends and the
                    // final read share this lock.
                    object captureLock = new object();
                    DataReceivedEventHandler sink = delegate(object sender, DataReceivedEventArgs e)
                    {
                        // A null line marks the end of that stream and is not recorded.
                        if (e.Data == null) return;
                        lock (captureLock)
                        {
                            captured.AppendLine(e.Data);
                        }
                    };
                    process.OutputDataReceived += sink;
                    process.ErrorDataReceived += sink;

                    if (!process.Start())
                    {
                        output = "Could not start " + startInfo.FileName + ".";
                        return -1;
                    }
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // 60000 ms. On timeout the process is killed, and its partial output is
                    // replaced by a fixed message.
                    if (!process.WaitForExit(60000))
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                        }
                        output = "The command did not finish within 60 seconds and was stopped.";
                        return -1;
                    }

                    lock (captureLock)
                    {
                        output = captured.ToString().Trim();
                    }
                    // The exit code of cmd, which is 9009 when the command name was not found.
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                output = ex.Message;
                return -1;
            }
        }
    }

    /// <summary>
    /// Pure string and JSON transformation, split out so it can be exercised without a Windows
    /// process in sight.
    /// </summary>
    public static class McpConfigMerge
    {
        /// <summary>
        /// The top-level key shared by the desktop config, .claude.json and the portable document.
        /// </summary>
        public const string ServersKey = "mcpServers";

        /// <summary>
        /// The per-server object: command plus an args array, written even when it is empty.
        /// </summary>
        public static JObject BuildServerEntry(string command)
        {
            // A command of C:\x\s.exe serialises as {"command": "C:\\x\\s.exe", "args": []}. The
            // entry has only these two keys, so replacing an entry drops any others it had.
            JObject entry = new JObject();
            entry["command"] = command;
            entry["args"] = new JArray();
            return entry;
        }

        /// <summary>
        /// A complete, standard-format mcpServers document for the portable option. Pure
        /// JSON, with no comments, so strict JSON parsers accept it.
        /// </summary>
        public static string BuildPortableJson(string serverName, string command)
        {
            JObject servers = new JObject();
            // The result is an indented object whose only key is mcpServers. That key holds
            // serverName, with its command and an empty args array.
            servers[serverName] = BuildServerEntry(command);

            JObject root = new JObject();
            root[ServersKey] = servers;

            return JsonConvert.SerializeObject(root, Formatting.Indented);
        }

        /// <summary>
        /// True only when <paramref name="existingJson"/> parses AND already holds
        /// mcpServers.serverName.
        /// </summary>
        public static bool JsonHasServer(string existingJson, string serverName)
        {
            // Blank text counts as no server, with no parse attempt.
            if (string.IsNullOrEmpty(existingJson) || existingJson.Trim() == "") return false;
            try
            {
                JObject root = JObject.Parse(existingJson);
                // An mcpServers value that is not an object, such as an array, reads as no server.
                JObject servers = root[ServersKey] as JObject;
                return servers != null && servers[serverName] != null;
            }
            catch
            {
                // Unparseable text or a non-object root also returns false, so status checks do
                // not throw on a broken file.
                return false;
            }
        }

        /// <summary>
        /// Merges the entry into an existing config document, keeping every key and every other
        /// server. An unparseable document throws so the caller can leave it alone.
        /// </summary>
        public static string MergeMcpServersJson(string existingJson, string serverName, string command, out bool replaced)
        {
            JObject root;
            // Null, empty or whitespace-only input starts from an empty root, as for a new file.
            if (string.IsNullOrEmpty(existingJson) || existingJson.Trim() == "")
            {
                root = new JObject();
            }
            else
            {
                try
                {
                    root = JObject.Parse(existingJson);
                }
                catch (Exception ex)
                {
                    // Wrapped so callers can tell an unreadable file from an I/O failure and
                    // report it without overwriting.
                    throw new UnreadableConfigException("The file is not valid JSON: " + ex.Message, ex);
                }
            }

            JObject servers = root[ServersKey] as JObject;
            // A missing key, or one whose value is not an object, gets a new empty object, and any
            // previous non-object value is dropped.
            if (servers == null)
            {
                servers = new JObject();
                root[ServersKey] = servers;
            }

            // Checked before the assignment. The whole entry for serverName is then replaced,
            // while other servers and top-level keys stay as parsed.
            replaced = servers[serverName] != null;
            servers[serverName] = BuildServerEntry(command);

            // The whole document is re-serialised with indentation, so the file's original
            // formatting is not kept.
            return JsonConvert.SerializeObject(root, Formatting.Indented);
        }

        /// <summary>
        /// Adds or updates [mcp_servers.NAME], leaving the rest of the file - comments and all
        /// - untouched. Only the section itself is rewritten.
        /// </summary>
        public static string[] MergeCodexToml(IEnumerable<string> existingLines, string serverName, string command, out bool replaced)
        {
            List<string> lines = new List<string>();
            // null and an empty sequence both start an empty list, giving a file that holds only
            // the new section.
            if (existingLines != null) lines.AddRange(existingLines);

            string header = CodexSectionHeader(serverName);

            List<string> sectionBody = new List<string>();
            sectionBody.Add(header);
            // A command without a single quote goes into a TOML literal string, where backslashes
            // need no escaping, as in command = 'C:\x\s.exe'. Otherwise it becomes a basic string
            // with backslashes and double quotes escaped. A null command gives command = ''.
            sectionBody.Add(command == null || command.IndexOf('\'') < 0
                ? "command = '" + command + "'"
                : "command = \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            sectionBody.Add("args = []");

            // Only the first matching header is found and replaced.
            int sectionIndex = IndexOfSection(lines, header);
            replaced = sectionIndex >= 0;

            if (replaced)
            {
                int end = sectionIndex + 1;
                // The section runs to the next line that starts with [ after trimming, or to the
                // end of the file. For lines a=1, [mcp_servers.X], command='old', args=[], a blank
                // line and [other], the index is 1 and end is 5. The four lines including the
                // blank one are replaced by the three new ones.
                while (end < lines.Count && !IsTableHeader(lines[end]))
                {
                    end++;
                }
                lines.RemoveRange(sectionIndex, end - sectionIndex);
                lines.InsertRange(sectionIndex, sectionBody);
            }
            else
            {
                // Appending adds one blank separator line, unless the file is empty or already
                // ends in a blank line.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "")
                {
                    lines.Add("");
                }
                lines.AddRange(sectionBody);
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Used by both the merge and the check, so the header written and the header searched for
        /// stay the same.
        /// </summary>
        public static string CodexSectionHeader(string serverName)
        {
            return "[mcp_servers." + serverName + "]";
        }

        /// <summary>
        /// An exact-header match rather than "any line that mentions the server name"_ a
        /// comment or a sibling section may contain the name too, but Codex reads the table,
        /// so the table is what counts.
        /// </summary>
        public static bool CodexHasServer(IEnumerable<string> existingLines, string serverName)
        {
            if (existingLines == null) return false;
            string header = CodexSectionHeader(serverName);
            foreach (string line in existingLines)
            {
                // The line is trimmed, so leading or trailing spaces do not matter, but the rest
                // must match the header exactly.
                if (line != null && line.Trim() == header) return true;
            }
            return false;
        }

        private static int IndexOfSection(List<string> lines, string sectionHeader)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                // The same trimmed exact match as CodexHasServer, which lets status and merge
                // agree on where the section is.
                if (lines[i].Trim() == sectionHeader) return i;
            }
            return -1;
        }

        private static bool IsTableHeader(string line)
        {
            // Any bracketed line counts, including [[array]] headers and dotted subtable headers.
            return line.Trim().StartsWith("[");
        }

        /// <summary>
        /// Thrown only by MergeMcpServersJson, for text that fails to parse as a JSON object.
        /// Callers catch it separately from other exceptions.
        /// </summary>
        public class UnreadableConfigException : Exception
        {
            public UnreadableConfigException(string message, Exception inner) : base(message, inner)
            {
            }
        }
    }
}
