/*
 * OnStartup is run for a year whose ElectroBIM dll is not in the folder above the loader, and the
 * test checks that it fails and writes the full expected path to the console.
 */
using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Xunit;

namespace SysaLin.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void OnStartup_without_the_add_in_beside_it_fails_and_names_the_expected_file()
        {
            var loaderDir = Path.GetDirectoryName(typeof(Main).Assembly.Location);
            // The expected path is resolved against the loader's parent folder and named by the
            // year, here 2031.
            var expected = Path.GetFullPath(Path.Combine(loaderDir, "..", "ElectroBIM2031.dll"));
            var app = new UIControlledApplication(new ControlledApplication("2031"));

            var console = new StringWriter();
            var old = Console.Out;
            // Console.Out is swapped for a writer and restored in finally, so later tests do not
            // write into it.
            Console.SetOut(console);
            Result result;
            try
            {
                result = new Main().OnStartup(app);
            }
            finally
            {
                Console.SetOut(old);
            }

            Assert.Equal(Result.Failed, result);
            Assert.Contains("Could not find:\n" + expected, console.ToString());
        }
    }
}
