/*
 * Places ElectroBIM's ribbon panels and later switches them on and off. CreateTab must run before
 * CreatePanel for the same tab: it records the request order and whether Revit accepted the tab.
 * CreatePanel uses that record to build the panel on the tab, or hands it to FallbackPanel, which
 * places it on the Add-Ins tab. MarkHelp and MarkFamily tag buttons by name once they are added.
 * ApplyVisibility then reads all these static lists to show only the panels and items for the
 * current light or dark suffix and document type.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Groups ElectroBIM ribbon buttons onto its own tab.
    /// </summary>
    /// <remarks>
    /// When no tab can be created, every panel falls back to the Add-Ins tab.
    /// </remarks>
    public static class DMRibbon
    {
        /// <summary>
        /// Tabs that Revit actually created; CreatePanel and ApplyVisibility both branch on
        /// membership here.
        /// </summary>
        private static readonly HashSet<string> _createdTabs = new HashSet<string>();
        /// <summary>
        /// Every panel from CreatePanel, fallback ones included, with the tab and panel name that
        /// were requested.
        /// </summary>
        private static readonly List<PanelRef> _panels = new List<PanelRef>();
        /// <summary>
        /// Only fallback panels, in creation order; FallbackPanel scans this list to reuse a shared
        /// panel.
        /// </summary>
        private static readonly List<FallbackRef> _fallback = new List<FallbackRef>();

        // The order tabs were requested in.
        private static readonly List<string> _tabOrder = new List<string>();

        // The items marked as family or help buttons, by Name, so they can be told apart
        // once they land on a shared panel.
        private static readonly HashSet<string> _familyItems = new HashSet<string>();
        private static readonly HashSet<string> _helpItems = new HashSet<string>();

        /// <summary>
        /// ApplyVisibility matches panels on these requested names, which a fallback panel's own
        /// title does not carry.
        /// </summary>
        public class PanelRef
        {
            public string sTab;
            public string sPanel;
            public RibbonPanel panel;
        }

        /// <summary>
        /// bKeep is true for a shared ElectroBIM panel and false for a panel made for a single
        /// request.
        /// </summary>
        private class FallbackRef
        {
            public string sSuffix;
            public bool bKeep;
            public RibbonPanel panel;
        }

        public static void CreateTab(UIControlledApplication application, string sTab)
        {
            // The tab is recorded before the attempt, so a tab Revit refuses still counts as
            // requested and can be the last tab FallbackPanel compares against.
            if (!_tabOrder.Contains(sTab)) _tabOrder.Add(sTab);

            try
            {
                application.CreateRibbonTab(sTab);
                _createdTabs.Add(sTab);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException oException)
            {
                // Only InvalidOperationException is caught. It is tracked as handled under
                // RibbonTabLimit, and the tab stays out of _createdTabs, so its panels go to the
                // fallback. Any other exception reaches the caller.
                DMAnalytics.TrackError(true, "Startup", oException, "RibbonTabLimit");
            }
        }

        public static RibbonPanel CreatePanel(UIControlledApplication application, string sTab, string sPanel)
        {
            RibbonPanel panel = _createdTabs.Contains(sTab)
                ? application.CreateRibbonPanel(sTab, sPanel)
                : FallbackPanel(application, sTab, sPanel);

            // Recorded whether the panel is on the tab or a fallback.
            _panels.Add(new PanelRef { sTab = sTab, sPanel = sPanel, panel = panel });
            return panel;
        }

        // Flags the help drop-down so ApplyVisibility keeps it visible on the shared
        // fallback panel.
        public static PulldownButton MarkHelp(PulldownButton button)
        {
            if (button != null) _helpItems.Add(button.Name);
            return button;
        }

        /// <summary>
        /// A null button is ignored and the button is returned unchanged, so the call can wrap
        /// button creation inline. A name tagged as both family and help is treated as family by
        /// ApplyVisibility.
        /// </summary>
        public static PushButton MarkFamily(PushButton button)
        {
            if (button != null) _familyItems.Add(button.Name);
            return button;
        }

        /// <summary>
        /// A fallback panel is shared by whatever landed on it: the Light
        /// set goes to one, the Dark set to another. ApplyVisibility then switches
        /// whole panels on or off with the theme.
        /// </summary>
        private static RibbonPanel FallbackPanel(UIControlledApplication application, string sTab, string sPanel)
        {
            // Any name not ending in -dark is treated as light.
            string sSuffix = sPanel.EndsWith("-dark") ? "-dark" : "-light";

            bool bBeside = sPanel.StartsWith("Pulldown") || sPanel.StartsWith("Family") || sPanel.StartsWith("Help") || sPanel.StartsWith("AI")
                || sPanel.StartsWith("Customization");

            // Help and Customization panels share only when their tab is the last one requested.
            // With tabs A then B, Help-light on A gets its own panel titled "A Help-light", while
            // on B it joins ElectroBIM-light. If no tab has been requested, they never share.
            bool bZapping = bBeside && (sPanel.StartsWith("Help") || sPanel.StartsWith("Customization"))
                && (_tabOrder.Count == 0 || _tabOrder[_tabOrder.Count - 1] != sTab);
            if (bZapping)
            {
                bBeside = false;
            }

            if (bBeside)
            {
                // The first shared panel with the same suffix is reused, so there is at most one
                // shared panel per suffix.
                foreach (FallbackRef self in _fallback)
                {
                    if (self.bKeep && self.sSuffix == sSuffix) return self.panel;
                }
            }

            RibbonPanel panel = bBeside
                ? application.CreateRibbonPanel("ElectroBIM" + sSuffix)
                : application.CreateRibbonPanel(sTab + " " + sPanel);

            _fallback.Add(new FallbackRef { sSuffix = sSuffix, bKeep = bBeside, panel = panel });
            return panel;
        }

        /// <summary>
        /// When sTab was not created, every fallback panel is handled, whatever tab it was
        /// requested for; otherwise only panels requested on sTab change.
        /// </summary>
        public static void ApplyVisibility(string sTab, string sSuffix, bool bIsFamilyDocument)
        {
            if (!_createdTabs.Contains(sTab))
            {
                foreach (FallbackRef self in _fallback)
                {
                    if (self.panel == null) continue;

                    // Hides every single-use fallback panel and the shared panel of the other
                    // suffix.
                    self.panel.Visible = self.bKeep && self.sSuffix == sSuffix;
                    if (!self.bKeep) continue;

                    // The title is reset on both shared panels, including the one just hidden.
                    self.panel.Title = "ElectroBIM";
                    foreach (RibbonItem item in self.panel.GetItems())
                    {
                        if (item == null) continue;

                        // Family items show only in family documents, help items always, and
                        // everything else only in project documents.
                        if (_familyItems.Contains(item.Name)) item.Visible = bIsFamilyDocument;
                        else if (_helpItems.Contains(item.Name)) item.Visible = true;
                        else item.Visible = !bIsFamilyDocument;
                    }
                }
                return;
            }

            foreach (PanelRef self in _panels)
            {
                if (self.sTab != sTab || self.panel == null) continue;

                // Family and Help panels must equal the name plus the suffix, while other panels
                // only need to contain the suffix. With -dark in a project document, Family-dark
                // is hidden, Help-dark and Tools-dark are shown, and Tools-light is hidden.
                if (self.sPanel.Contains("Family")) self.panel.Visible = (self.sPanel == "Family" + sSuffix) && bIsFamilyDocument;
                else if (self.sPanel.Contains("Help")) self.panel.Visible = self.sPanel == "Help" + sSuffix;
                else self.panel.Visible = self.sPanel.Contains(sSuffix) && !bIsFamilyDocument;
            }
        }
    }

    /// <summary>
    /// Revit asks this class whether to enable a command; returning true enables it in every
    /// context.
    /// </summary>
    public class AlwaysAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication application, Autodesk.Revit.DB.CategorySet categories)
        {
            return true;
        }
    }

    /// <summary>
    /// Wraps Revit's main window handle so Windows Forms dialogs can use it as their owner. The
    /// handle is read once at construction, and a null application gives IntPtr.Zero.
    /// </summary>
    public class RevitWindowHandle : System.Windows.Forms.IWin32Window
    {
        private System.IntPtr _hwnd;

        public RevitWindowHandle(UIApplication application)
        {
            _hwnd = application == null ? System.IntPtr.Zero : application.MainWindowHandle;
        }

        public System.IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
