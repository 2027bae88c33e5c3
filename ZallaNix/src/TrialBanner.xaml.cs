/*
 * Shows a colored banner that describes the current license state and offers buy and install
 * actions. On load, and whenever Refresh is called, Apply checks the DMLicense flags in a fixed
 * order: grace period, then trial key, then demo. The first match paints the colors, sets the
 * message and records the state in bannerState; if none matches, the banner is hidden. The
 * recorded state is attached to analytics when the buy button is clicked, and installing a license
 * re-runs Refresh so the banner follows the new state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace ZallaNix
{
    public partial class TrialBanner : UserControl
    {
        /// <summary>
        /// Action name sent to analytics by the buy button.
        /// </summary>
        private const string ActionBuyNow = "trial_banner_buy_now";

        // One of: "grace" | "trial_key" | "lapsed" | "demo". Null when the
        // banner is hidden.
        private string bannerState;

        /// <summary>
        /// The trial palette serves trial-key and non-lapsed demo states; the expired palette below
        /// serves grace and lapsed states.
        /// </summary>
        private static readonly Brush TrialBackground = MakeBrush(0xFF, 0xF4, 0xE5);
        private static readonly Brush TrialBorder = MakeBrush(0xE0, 0xA8, 0x00);
        private static readonly Brush TrialForeground = MakeBrush(0x5C, 0x44, 0x00);

        private static readonly Brush ExpiredBackground = MakeBrush(0xFD, 0xEC, 0xEA);
        private static readonly Brush ExpiredBorder = MakeBrush(0xD9, 0x30, 0x25);
        private static readonly Brush ExpiredForeground = MakeBrush(0x7A, 0x1F, 0x16);

        public TrialBanner()
        {
            InitializeComponent();
        }

        private static Brush MakeBrush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the shared static brush immutable, so every banner instance can use
            // it and WPF can skip change tracking on it.
            brush.Freeze();
            return brush;
        }

        // Refresh() is public so a caller can re-check us, e.g. straight
        // after a license install.
        private void Banner_Loaded(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        public void Refresh()
        {
            // A throw that comes after Paint has already made the banner visible still ends with
            // the banner collapsed, so a half-updated message never stays on screen.
            try
            {
                Apply();
            }
            catch
            {
                // Banner is decoration, not a form requirement - an
                // unexpected DMLicense throw must never block the form.
                Root.Visibility = Visibility.Collapsed;
            }
        }

        private void Apply()
        {
            // Order matters: the grace period is checked before trial and demo, so when several
            // flags are true, the first match wins and the later branches never run.
            if (DMLicense.IsInGracePeriod)
            {
                bannerState = "grace";
                Paint(ExpiredBackground, ExpiredBorder, ExpiredForeground);
                // Passes the remaining day count, with singular and plural words, to
                // DMUtil.MakePlural so the unit agrees with the number.
                MessageText.Text = "Your ElectroBIM license expired on " + DMLicense.GraceExpiredOn.ToShortDateString()
                    + ". It will keep working for " + DMLicense.GraceDaysRemaining + " more "
                    + DMUtil.MakePlural(DMLicense.GraceDaysRemaining, "day", "days") + ". Contact us at 555-555-0100 x2 if this is not right.";
                return;
            }

            if (DMLicense.IsTrialLicense)
            {
                bannerState = "trial_key";
                Paint(TrialBackground, TrialBorder, TrialForeground);
                MessageText.Text = "ElectroBIM trial license. Nothing is added to your text values. "
                    + DMLicense.TrialLicenseDaysRemaining + " "
                    + DMUtil.MakePlural(DMLicense.TrialLicenseDaysRemaining, "day", "days") + " remaining.";
                return;
            }

            if (DMLicense.IsDemo)
            {
                // Splits on IsLapsedLicense. A lapsed license gets the expired palette and a lead
                // naming the expiry date; otherwise it gets the trial palette and an evaluation
                // lead. Both end with the same watermark sentence.
                bool lapsed = DMLicense.IsLapsedLicense;
                bannerState = lapsed ? "lapsed" : "demo";
                Paint(lapsed ? ExpiredBackground : TrialBackground,
                      lapsed ? ExpiredBorder : TrialBorder,
                      lapsed ? ExpiredForeground : TrialForeground);
                string lead = lapsed
                    ? "Your ElectroBIM license expired on " + DMLicense.GraceExpiredOn.ToShortDateString() + " and is no longer valid. "
                    : "ElectroBIM is running in evaluation mode. ";
                // Trim removes whitespace around DemoSuffix, so the quotes hold only the visible
                // suffix.
                MessageText.Text = lead + "Some calculated values have \"" + DMLicense.DemoSuffix.Trim()
                    + "\" added to them. Install a license to remove the watermarks.";
                return;
            }

            // Clearing bannerState here means a later Track call sends no banner_state property.
            bannerState = null;
            Root.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only Paint makes the banner visible, so each branch of Apply that shows a message goes
        /// through it.
        /// </summary>
        private void Paint(Brush background, Brush border, Brush foreground)
        {
            Root.Background = background;
            Root.BorderBrush = border;
            MessageText.Foreground = foreground;
            Root.Visibility = Visibility.Visible;
        }

        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Track(ActionBuyNow);
                // Tracking runs before the browser opens, and because Track swallows its own
                // errors, only a failure in Browse or in reading the URL reaches HandleException.
                DMUtil.Browse(DMLicense.purchaseURL);
            }
            catch (System.Exception ex)
            {
                DMCommand.HandleException("Buy Now", ex);
            }
        }

        // Wrapped so an analytics failure never breaks the click.
        private void Track(string action)
        {
            try
            {
                Segment.Model.Properties properties = new Segment.Model.Properties();
                // banner_state is added only when the last Apply matched a state.
                if (bannerState != null)
                {
                    properties["banner_state"] = bannerState;
                }
                DMAnalytics.TrackAction(action, properties);
            }
            catch
            {
            }
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passes the window handle from OwnerHandle, or IntPtr.Zero when the banner has no
                // hosting window.
                DMLicense.Activate(null, OwnerHandle());
                // Trial state is refreshed before Refresh reads the flags, so the banner reflects
                // the license just installed.
                DMLicense.RefreshTrialState();
                Refresh();
            }
            catch (System.Exception ex)
            {
                DMCommand.HandleException("Install License", ex);
            }
        }

        private IntPtr OwnerHandle()
        {
            // FromVisual yields null when the control is not connected to a presentation source,
            // e.g. before it is shown, which is why a zero handle is returned.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            return source == null ? IntPtr.Zero : source.Handle;
        }
    }
}
