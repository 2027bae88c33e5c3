using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.Reflection;
using System.Runtime.Loader;

namespace SysaLin
{
    public class Main : IExternalApplication
    {
        // Entry point type inside the version-specific ElectroBIM add-in assembly
        private const string EntryPointTypeName =
            "ZallaNix.LoaderEntryPoint";

        /// <summary>
        /// Every failure path shows a dialog and returns Failed. Success is returned only after the
        /// add-in's Startup has run without throwing.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // Path of the add-in assembly, filled in once it is known. It stays as the
            // placeholder below so the diagnostics can still say what was being loaded
            // when the failure happened before the path could be resolved.
            string pluginPath = "(not determined)";
            try
            {
                var loaderDir = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);

                // GetDirectoryName returns null for a root path and gives nothing usable when
                // Location is empty, which is the case for an assembly loaded from bytes.
                if (loaderDir == null)
                {
                    ShowError(
                        "Failed to determine the plugin directory path.",
                        "The loader assembly reported no location on disk. If it was " +
                        "loaded from memory or from a network path Revit cannot " +
                        "resolve, reinstall to a local folder.");
                    return Result.Failed;
                }

                var xpath = loaderDir;
                var basename = "ElectroBIM";
                var versionNumber = application.ControlledApplication.VersionNumber;
                // Normalised rather than raw concatenation, so no "..\" segment remains
                // in the path shown to the user.
                pluginPath = Path.GetFullPath(
                    Path.Combine(xpath, "..", basename + versionNumber + ".dll"));

                // Check what was actually deployed before loading anything, so a missing
                // add-in assembly produces one plain message.
                var problem = CheckDeployment(pluginPath, loaderDir);
                // Only the add-in assembly itself is checked here. Missing dependencies are
                // reported by BuildDiagnostics if loading later fails.
                if (problem != null)
                {
                    ShowError(
                        $"The {basename} add-in files are missing or incomplete.",
                        problem);
                    return Result.Failed;
                }

                // The context is created with isCollectible false, so the add-in cannot be
                // unloaded and stays in memory for the whole Revit session. Its resolver reads the
                // .deps.json that sits next to pluginPath.
                PluginContext.LoadContext = new PluginLoadContext(pluginPath);

                PluginContext.PluginAssembly =
                    PluginContext.LoadContext.LoadFromAssemblyPath(pluginPath);

                PluginContext.PluginType =
                    PluginContext.PluginAssembly.GetType(EntryPointTypeName);

                if (PluginContext.PluginType == null)
                {
                    ShowError(
                        $"Failed to load entry point type: {EntryPointTypeName}",
                        $"Loaded assembly:\n{pluginPath}\n\n" +
                        "The assembly loaded but does not contain the expected entry " +
                        "point. It is probably from a different or much older build " +
                        "than this loader.");
                    return Result.Failed;
                }

                var startupMethod = PluginContext.PluginType.GetMethod(
                    "Startup",
                    BindingFlags.Static | BindingFlags.Public);

                if (startupMethod == null)
                {
                    ShowError(
                        $"Failed to find {EntryPointTypeName}.Startup().",
                        $"Loaded assembly:\n{pluginPath}\n\n" +
                        "The entry point type exists but has no public static Startup " +
                        "method. The loader and the add-in are from mismatched builds.");
                    return Result.Failed;
                }

                // Startup receives Revit's application object. Anything it throws arrives wrapped
                // in TargetInvocationException and is handled by the catch below.
                startupMethod.Invoke(null, new object[] { application });

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // This also catches failures from the load context and from GetType, for example a
                // bad image format or a missing dependency.
                ShowError(
                    "Failed to load plugin.",
                    BuildDiagnostics(ex, pluginPath));
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                // PluginType is null when startup failed before the type was found. In that case
                // nothing is invoked and shutdown is a no-op.
                var shutdownMethod = PluginContext.PluginType?.GetMethod(
                    "Shutdown",
                    BindingFlags.Static | BindingFlags.Public);

                shutdownMethod?.Invoke(null, new object[] { application });
            }
            catch (Exception ex)
            {
                ShowError(
                    "Plugin shutdown failed.",
                    BuildDiagnostics(ex, PluginContext.PluginAssembly?.Location ?? "(unknown)"));
            }

            // Succeeded is returned even after a shutdown error. The dialog is the only report of
            // it.
            return Result.Succeeded;
        }

        /// <summary>
        /// Checks the deployment folder for the add-in assembly.
        ///
        /// Returns null when the add-in assembly is present, or a short message
        /// naming what is missing.
        /// </summary>
        private static string CheckDeployment(string pluginPath, string loaderDir)
        {
            string pluginFileName = Path.GetFileName(pluginPath);

            if (!File.Exists(pluginPath))
            {
                return
                    $"Could not find:\n{pluginPath}\n\n" +
                    $"The loader running from\n{loaderDir}\n" +
                    $"expects {pluginFileName} in the folder one level up. Either this " +
                    $"Revit version is not deployed or the deployment folder is " +
                    $"incomplete. Build/copy the add-in into that folder.";
            }

            return null;
        }

        /// <summary>
        /// Reads an add-in's .deps.json and lists every runtime file it names that is not
        /// in pluginDir.
        ///
        /// Instead of leaving a missing dependency to surface as a bare
        /// FileNotFoundException, the folder is checked against the file list recorded
        /// at build time, and anything missing is named.
        ///
        /// Any problem reading the file yields an empty list rather than an exception,
        /// because this only runs while building a diagnostic message.
        /// </summary>
        private static List<string> MissingDependencies(string depsPath, string pluginDir)
        {
            var missing = new List<string>();
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllBytes(depsPath));

                if (!doc.RootElement.TryGetProperty("targets", out var targets))
                    return missing;

                // Each property under "targets" is one target framework or runtime. Non-object
                // entries are skipped rather than treated as errors.
                foreach (var target in targets.EnumerateObject())
                {
                    if (target.Value.ValueKind != JsonValueKind.Object)
                        continue;

                    foreach (var library in target.Value.EnumerateObject())
                    {
                        if (library.Value.ValueKind != JsonValueKind.Object)
                            continue;

                        if (!library.Value.TryGetProperty("runtime", out var runtime) ||
                            runtime.ValueKind != JsonValueKind.Object)
                            continue;

                        foreach (var asset in runtime.EnumerateObject())
                        {
                            // Asset names in .deps.json use forward slashes, for example
                            // "lib/net8.0/Foo.dll". Converting them first lets GetFileName return
                            // "Foo.dll" on Windows.
                            string fileName = Path.GetFileName(
                                asset.Name.Replace('/', '\\'));

                            if (fileName.Length == 0 ||
                                !fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // The same library can appear under several targets, so each file name
                            // is checked and listed once.
                            if (missing.Contains(fileName))
                                continue;

                            if (!File.Exists(Path.Combine(pluginDir, fileName)))
                                missing.Add(fileName);
                        }
                    }
                }
            }
            catch
            {
                // A parse failure part-way through discards what was collected, so the caller
                // never reports a half-built list as if it were complete.
                missing.Clear();
            }

            return missing;
        }

        /// <summary>
        /// Walks the whole inner-exception chain so that neither an exception wrapping
        /// another nor a TypeLoadException hides what was actually at fault.
        ///
        /// MethodInfo.Invoke rethrows a method's exception wrapped in
        /// TargetInvocationException. Unwrapping it here is what makes a Startup
        /// failure actionable.
        /// </summary>
        private static string BuildDiagnostics(Exception ex, string pluginPath)
        {
            var detail = new StringBuilder();

            // Peel off reflection wrappers so the real failure is reported first.
            Exception root = ex;
            // Only TargetInvocationException layers are peeled. Any other wrapper stays as root,
            // and its inner exceptions are listed further down as "Caused by".
            while (root is TargetInvocationException && root.InnerException != null)
                root = root.InnerException;

            detail.AppendLine($"{root.GetType().Name}: {root.Message}");

            string pluginDir = Path.GetDirectoryName(pluginPath) ?? "(unknown)";

            // FileName is set whenever a dependency could not be loaded.
            string missingAssembly =
                (root as FileNotFoundException)?.FileName ??
                (root as FileLoadException)?.FileName;

            if (missingAssembly != null)
            {
                detail.AppendLine();
                detail.AppendLine("Assembly that could not be loaded:");
                detail.AppendLine("  " + missingAssembly);
                detail.AppendLine();
                detail.AppendLine(
                    "It must be present in:\n  " + pluginDir);
            }

            // For example, ElectroBIM2025.dll maps to ElectroBIM2025.deps.json in the same folder.
            string depsFile = Path.ChangeExtension(pluginPath, ".deps.json");
            if (!File.Exists(depsFile))
            {
                detail.AppendLine();
                detail.AppendLine(
                    $"There is no {Path.GetFileName(depsFile)}, so the add-in's dependencies are resolved by");
                detail.AppendLine(
                    "probing its own folder. Every DLL the add-in needs must sit in that folder.");
            }
            else
            {
                // Prefer the build's own file list over reasoning from first principles.
                var missing = MissingDependencies(depsFile, pluginDir);
                if (missing.Count > 0)
                {
                    detail.AppendLine();
                    detail.AppendLine(
                        $"{missing.Count} file(s) listed in {Path.GetFileName(depsFile)} are not in the add-in folder:");
                    // At most 15 names are printed. With 20 missing files, 15 are listed and the
                    // next line reads "... and 5 more".
                    foreach (var name in missing.GetRange(0, Math.Min(missing.Count, 15)))
                        detail.AppendLine("  " + name);
                    if (missing.Count > 15)
                        detail.AppendLine($"  ... and {missing.Count - 15} more");

                    detail.AppendLine(
                        "Rebuild the add-in so its full output is written to the deployment folder.");
                }
            }

            // Type load failures carry the individual errors separately, and usually
            // name the exact type or assembly that is missing.
            if (root is System.Reflection.ReflectionTypeLoadException typeLoadException &&
                typeLoadException.LoaderExceptions != null)
            {
                detail.AppendLine();
                detail.AppendLine("Type load errors:");
                int shown = 0;
                foreach (Exception loaderException in typeLoadException.LoaderExceptions)
                {
                    if (loaderException == null) continue;
                    detail.AppendLine("  " + loaderException.Message);
                    // At most 10 loader errors are shown. Null entries are skipped and do not
                    // count toward the limit.
                    if (++shown == 10) break;
                }
            }

            // The rest of the chain, for cases that do not fit the branches above.
            var inner = root.InnerException;
            int depth = 0;
            // The depth limit stops after 10 inner exceptions, so a very long or self-referencing
            // chain cannot grow the message without bound.
            while (inner != null && depth < 10)
            {
                detail.AppendLine();
                detail.AppendLine($"Caused by {inner.GetType().Name}: {inner.Message}");
                inner = inner.InnerException;
                depth++;
            }

            detail.AppendLine();
            detail.AppendLine("Add-in assembly:");
            detail.AppendLine("  " + pluginPath);
            detail.AppendLine("Loader assembly:");
            detail.AppendLine("  " + Assembly.GetExecutingAssembly().Location);

            detail.AppendLine();
            detail.AppendLine("Stack trace:");
            detail.Append(root.StackTrace ?? "(none)");

            return detail.ToString();
        }

        /// <summary>
        /// Stack traces, inner exceptions and CLR type names are programmer detail, so
        /// they sit behind "Show details" (ExpandedContent) rather than in the main
        /// text where they read as garbage. The first instruction says what to do.
        /// </summary>
        private static void ShowError(string instruction, string details)
        {
            try
            {
                var dialog = new TaskDialog("DorleRa Loader Error")
                {
                    MainInstruction = instruction,
                    MainContent =
                        "The add-in could not start. Details below.",
                    ExpandedContent = details,
                    CommonButtons = TaskDialogCommonButtons.Close,
                    DefaultButton = TaskDialogResult.Close
                };

                dialog.Show();
            }
            catch
            {
                // If the rich dialog cannot be built or shown, the same text is shown in the
                // simple form, so the message is not lost.
                TaskDialog.Show(
                    "DorleRa Loader Error",
                    instruction + "\n\n" + details);
            }
        }
    }

    /// <summary>
    /// Revit command classes in the loader call this to forward to the command type of the same
    /// name inside the add-in assembly loaded into its own context.
    /// </summary>
    public static class PluginCommandInvoker
    {
        public static Result Run(
            string typeName,
            ExternalCommandData data,
            ref string message,
            ElementSet elements)
        {
            // PluginAssembly is null when OnStartup did not get as far as loading the add-in, and
            // then every command fails here with a message.
            var type = PluginContext.PluginAssembly?.GetType(typeName);

            if (type == null)
            {
                if (PluginContext.PluginAssembly == null)
                {
                    message =
                        "DorleRa Load Error: Could not find command type " +
                        "because PluginAssembly is null.";
                }
                else
                {
                    message =
                        $"DorleRa Load Error: Could not find command type " +
                        $"{typeName} in PluginAssembly.";
                }

                return Result.Failed;
            }

            // This needs a public parameterless constructor. If it throws, the exception is not
            // caught in this method.
            object command = Activator.CreateInstance(type);

            if (command is not IExternalCommand externalCommand)
            {
                message =
                    $"DorleRa Load Error: {typeName} does not implement IExternalCommand";

                return Result.Failed;
            }

            // Revit's message and element set are passed straight through, so the command can set
            // the failure text Revit shows.
            return externalCommand.Execute(
                data,
                ref message,
                elements);
        }
    }

    /// <summary>
    /// Shared state filled in by OnStartup and read by OnShutdown and PluginCommandInvoker. It
    /// stays null until each loading step has succeeded.
    /// </summary>
    public static class PluginContext
    {
        public static PluginLoadContext LoadContext { get; set; }

        public static Assembly PluginAssembly { get; set; }

        public static Type PluginType { get; set; }
    }

    /// <summary>
    /// Gives the add-in its own copies of its dependencies, resolved from its .deps.json, so they
    /// do not clash with assemblies that Revit or other add-ins have already loaded.
    /// </summary>
    public class PluginLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        public PluginLoadContext(string pluginPath) : base(false)
        {
            _resolver = new AssemblyDependencyResolver(pluginPath);
        }

        /// <summary>
        /// Called only for assemblies this context is asked to load. A path is found only for files
        /// the add-in's .deps.json (or its folder) provides. Everything else, such as the Revit API
        /// assemblies, falls through to the default context, so both sides share the same Revit
        /// types.
        /// </summary>
        protected override Assembly Load(AssemblyName assemblyName)
        {
            var path = _resolver.ResolveAssemblyToPath(assemblyName);

            if (path == null)
            {
                // Returning null lets the default context resolve the dependency.
                return null;
            }

            return LoadFromAssemblyPath(path);
        }
    }
}
