/*
 * Loads the laid-out loader into a new AssemblyLoadContext, as the host would, and runs its
 * OnStartup once for Revit 2026; the xUnit class fixture shares that one start across every test
 * in LayoutTests. Because the loader lives in a separate context from the copy the test project
 * compiles against, the tests reach its types by name through reflection and read the static state
 * that startup leaves in PluginContext.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace SysaLin.Tests
{
    /// <summary>
    /// The laid-out loader (LayoutDir/ElectroBIM/Loader), loaded as the host loads it: its own copy,
    /// with RevitAPI from the host's context, started once for Revit 2026.
    /// </summary>
    public sealed class LaidOutLoader
    {
        public LaidOutLoader()
        {
            // The layout folder comes from the test assembly's LayoutDir metadata; Single throws
            // if that attribute is missing or given twice.
            AddInFolder = Path.Combine(typeof(LaidOutLoader).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "LayoutDir").Value, "ElectroBIM");
            // A fresh context per fixture instance, so this copy of SysaLin.dll is separate from
            // the one the test project references.
            Loader = new AssemblyLoadContext("host").LoadFromAssemblyPath(Path.Combine(AddInFolder, "Loader", "SysaLin.dll"));
            // The cast to IExternalApplication only works if the loader's RevitAPI is the same
            // assembly the test uses, which the first test also checks directly.
            var main = (IExternalApplication)Activator.CreateInstance(Loader.GetType("SysaLin.Main"));
            main.OnStartup(new UIControlledApplication(new ControlledApplication("2026")));
        }

        public string AddInFolder { get; }

        public Assembly Loader { get; }

        /// <summary>
        /// Reads a static property, hence the null target; it throws if the property is missing,
        /// and the cast throws if T is wrong.
        /// </summary>
        public T Context<T>(string property) => (T)Loader.GetType("SysaLin.PluginContext").GetProperty(property).GetValue(null);
    }

    public class LayoutTests : IClassFixture<LaidOutLoader>
    {
        private readonly LaidOutLoader _loader;

        public LayoutTests(LaidOutLoader loader)
        {
            _loader = loader;
        }

        [Fact]
        public void Loader_loads_the_laid_out_add_in_into_its_own_context_with_the_hosts_RevitAPI()
        {
            var plugin = _loader.Context<Assembly>("PluginAssembly");
            var context = _loader.Context<AssemblyLoadContext>("LoadContext");

            // The year given at startup, 2026, picks ElectroBIM2026.dll from the add-in folder,
            // one level above Loader.
            Assert.Equal(Path.Combine(_loader.AddInFolder, "ElectroBIM2026.dll"), plugin.Location);
            Assert.Same(context, AssemblyLoadContext.GetLoadContext(plugin));
            Assert.NotSame(AssemblyLoadContext.Default, context);
            // RevitAPI resolved from the plugin's context must be the very assembly the test's
            // UIControlledApplication comes from, not a second copy.
            Assert.Same(typeof(UIControlledApplication).Assembly, context.LoadFromAssemblyName(new AssemblyName("RevitAPI")));
        }

        [Fact]
        public void Run_reports_a_command_type_the_add_in_lacks()
        {
            var run = _loader.Loader.GetType("SysaLin.PluginCommandInvoker").GetMethod("Run");
            // The arguments go in an array so that Run's by-ref message, which starts empty, can
            // be read back from args[2] after Invoke.
            var args = new object[] { "ZallaNix.cmd_Missing", new ExternalCommandData(new UIApplication(new Application("2026"))), "", new ElementSet() };

            Assert.Equal(Result.Failed, run.Invoke(null, args));
            Assert.Equal("DorleRa Load Error: Could not find command type ZallaNix.cmd_Missing in PluginAssembly.", args[2]);
        }
    }
}
