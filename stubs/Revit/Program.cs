// Stand-in for the Revit program: the host's part for the add-ins of one folder, and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace Revit
{
    /// <summary>
    /// Starts each Application add-in the .addin manifests of the folder name (Revit 2026), prints
    /// what OnStartup returned and the ribbon built, runs the idle loop that executes raised
    /// external events until standard input closes, then calls OnShutdown.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Revit <folder with .addin manifests>");
                return 2;
            }
            var application = new Application("2026");
            var uiControlled = new UIControlledApplication(new ControlledApplication(application));
            var uiApplication = new UIApplication(application);
            var started = new List<IExternalApplication>();

            foreach (string manifest in Directory.GetFiles(args[0], "*.addin"))
            {
                // Only entries of type Application are started here; Revit also registers entries
                // of type Command from the same manifests, which this stub skips.
                foreach (XElement addIn in XDocument.Load(manifest).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
                {
                    // Assembly paths are relative to the manifest, with Windows separators.
                    string path = Path.Combine(Path.GetDirectoryName(manifest), ((string)addIn.Element("Assembly")).Replace('\\', Path.DirectorySeparatorChar));
                    string className = (string)addIn.Element("FullClassName");
                    try
                    {
                        var external = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(path).GetType(className, true));
                        started.Add(external);
                        uiControlled.ActiveAddInId = new Autodesk.Revit.DB.AddInId(Guid.Parse((string)addIn.Element("AddInId")));
                        Console.WriteLine(className + ".OnStartup: " + external.OnStartup(uiControlled));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(className + " (" + path + ") could not be started: " + ex);
                    }
                }
            }

            Console.WriteLine("Ribbon: " + uiControlled.RibbonTabs.Count + " tab(s), " + uiControlled.RibbonPanels.Count + " panel(s)");
            foreach (string tab in uiControlled.RibbonTabs)
                Console.WriteLine("  tab " + tab);
            foreach (RibbonPanel panel in uiControlled.RibbonPanels)
            {
                Console.WriteLine("  panel " + (panel.TabName ?? "Add-Ins") + " / " + panel.Name);
                foreach (RibbonItem item in panel.GetItems())
                {
                    Console.WriteLine("    " + Describe(item));
                    foreach (PushButton button in (item as PulldownButton)?.GetItems() ?? new PushButton[0])
                        Console.WriteLine("      " + Describe(button));
                }
            }

            Console.WriteLine("Idle: external events run until standard input closes.");
            Task input = Task.Run(() => { while (Console.ReadLine() != null) { } });
            // Idling and pending external events are polled every 50 ms until standard input
            // closes, whereas Revit raises them from its user-interface loop.
            while (!input.Wait(50))
            {
                try
                {
                    uiControlled.RaiseIdling(uiApplication);
                    ExternalEvent.RunPending(uiApplication);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An add-in failed while idle: " + ex);
                }
                // Posted commands are only printed and dropped; Revit runs a posted command after
                // the current API call returns.
                while (uiApplication.PostedCommands.Count > 0)
                    Console.WriteLine("Posted command (not run here): " + uiApplication.PostedCommands.Dequeue().Command);
            }

            foreach (IExternalApplication external in started)
                Console.WriteLine(external.GetType().FullName + ".OnShutdown: " + external.OnShutdown(uiControlled));
            return 0;
        }

        private static string Describe(RibbonItem item) =>
            item.ItemText + (item is PushButton button ? " (" + button.ClassName + ")" : "");
    }
}
