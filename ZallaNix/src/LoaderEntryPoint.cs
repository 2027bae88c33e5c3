/*
 * Startup and Shutdown each build a fresh Main and pass the Revit application to its OnStartup or
 * OnShutdown, so the two calls share no Main instance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System.Windows;
using Architecture = Autodesk.Revit.DB.Architecture;
namespace ZallaNix
{
    public static class LoaderEntryPoint
    {
        public static void Startup(UIControlledApplication application)
        {
            Main main = new Main();
            main.OnStartup(application);
        }

        public static void Shutdown(UIControlledApplication application)
        {
            Main main = new Main();
            main.OnShutdown(application);
        }
    }
}
