// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// What the host hands an add-in at startup and shutdown. It records the ribbon tabs and
    /// panels the add-in creates (a panel without a tab goes to the Add-Ins tab, TabName null),
    /// and the host raises its events.
    /// </summary>
    public class UIControlledApplication
    {
        public UIControlledApplication(ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication;
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>The add-in being started, as its manifest names it; the host sets it.</summary>
        public Autodesk.Revit.DB.AddInId ActiveAddInId { get; set; }

        public IList<string> RibbonTabs { get; } = new List<string>();

        public IList<RibbonPanel> RibbonPanels { get; } = new List<RibbonPanel>();

        public event EventHandler<IdlingEventArgs> Idling;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        public void CreateRibbonTab(string tabName)
        {
            if (!RibbonTabs.Contains(tabName)) RibbonTabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel(null, panelName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(tabName, panelName);
            RibbonPanels.Add(panel);
            return panel;
        }

        public void RaiseIdling(UIApplication sender) => Idling?.Invoke(sender, new IdlingEventArgs());
    }
}
