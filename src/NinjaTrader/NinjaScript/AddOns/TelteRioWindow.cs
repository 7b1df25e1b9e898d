/*
 * Runs the coach's live WPF window: a stack of top bars for the active account, sizing bracket,
 * day limits with enforce options, filter levels and licence, above a scrolling body of cards. A
 * one-second DispatcherTimer calls OnRefresh, which takes a snapshot from
 * DragonTradeCoach.Instance and shows or hides the licensed-only bars. It then rebuilds the
 * banner, market, plan and accounts cards from scratch on every tick. The edit boxes are filled
 * from a snapshot only once, guarded by the *Loaded flags, so typing is never overwritten by the
 * timer. Each Apply handler parses the text, hands numbers to the coach, shows the returned error
 * or a green confirmation, and then refreshes at once. The syncingBox flag and the dropdown/focus
 * checks keep the window's own combo changes from being sent to the coach as the trader's picks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The coaching screen. Polls the coach once a second.
    /// Type is Segoe UI with monospace only on the numbers.
    /// </summary>
    public class TelteRioWindow : NTWindow
    {
        // Dark ramps: page #1c1c1c, cards #2a2a2a, lines #3a3a3a,
        // text #ededed, dim #9a9a9a, accent #ff7a1a, state green/red/amber/blue/gray.
        internal static readonly Brush Bg      = B(0x1C, 0x1C, 0x1C);
        internal static readonly Brush Card    = B(0x2A, 0x2A, 0x2A);
        internal static readonly Brush CardEdge= B(0x3A, 0x3A, 0x3A);
        internal static readonly Brush Txt     = B(0xED, 0xED, 0xED);
        internal static readonly Brush Dim     = B(0x9A, 0x9A, 0x9A);
        internal static readonly Brush Green   = B(0x34, 0xC7, 0x59);
        internal static readonly Brush Amber   = B(0xFF, 0xB0, 0x20);
        internal static readonly Brush Red     = B(0xFF, 0x4D, 0x4D);
        internal static readonly Brush Gray    = B(0x6E, 0x6E, 0x6E);
        internal static readonly Brush Blue    = B(0x2D, 0x6C, 0xDF);
        internal static readonly Brush Accent  = B(0xFF, 0x7A, 0x1A);
        internal static readonly Brush Black   = B(0x10, 0x10, 0x10);
        internal static readonly Brush ActiveRow = B(0x33, 0x2A, 0x20);
        /// <summary>
        /// Labels use the proportional face; the monospace face below is used for prices and
        /// amounts so their digits line up from one refresh to the next.
        /// </summary>
        internal static readonly FontFamily Ui   = new FontFamily("Segoe UI");
        internal static readonly FontFamily Mono = new FontFamily("Consolas");

        /// <summary>
        /// Freezing makes each brush read-only, and a frozen Freezable may be read from any thread,
        /// so the shared static brushes can be handed to every window's elements.
        /// </summary>
        internal static Brush B(byte r, byte g, byte b)
        {
            var s = new SolidColorBrush(Color.FromRgb(r, g, b));
            s.Freeze();
            return s;
        }

        // All open coach windows.
        internal static readonly List<TelteRioWindow> OpenWindows =
            new List<TelteRioWindow>();

        // Last window position, "L,T,W,H".
        internal volatile string Bounds;

        /// <summary>
        /// The top combo is wired to OnAccountPicked, which sends real picks to the coach as the
        /// active account.
        /// </summary>
        private readonly ComboBox accountBox;   // top bar: active account
        private readonly ComboBox rrBox;         // editable: 1, 1.5, 2, 2.5, 3, ...
        /// <summary>
        /// Free text boxes; nothing reaches the coach until ApplyBracket parses all three and calls
        /// SetBracket.
        /// </summary>
        private readonly TextBox riskBox, maxBox;
        private readonly TextBlock bracketMsg;
        private bool bracketLoaded;              // fill the boxes once with config's values
        /// <summary>
        /// Sentinel item appended last to the day-limits dropdown. ApplyLimits and ResetLocksClick
        /// turn it into a null account name, which the coach's setters take as every account.
        /// </summary>
        private const string AllAccounts = "All accounts";

        // Day limits card
        private readonly ComboBox limitAcct;
        /// <summary>
        /// Show the selected account's Limit and Banking values. LoadLimits overwrites them
        /// whenever the card switches accounts, dropping anything typed but not applied.
        /// </summary>
        private readonly TextBox lossBox, targetBox;
        private readonly TextBox vrocBox, adxBox;   // confluence filter levels
        private readonly TextBlock limitsMsg, filtMsg;
        /// <summary>
        /// One-shot flags: the first usable snapshot fills the limit and filter boxes, and later
        /// ticks leave them alone. Restart clears them so the reloaded config is shown.
        /// </summary>
        private bool limitsLoaded, filtLoaded;
        // Set the first time the trader picks an account in this card. Until
        // then the card follows the active account.
        private bool limitAcctUserPicked;
        /// <summary>
        /// Starts disabled. FollowActiveAccount re-enables it on each refresh only when the
        /// selected row is a practice account.
        /// </summary>
        private Button resetLocks;
        /// <summary>
        /// Most recent snapshot, kept so LoadLimits and ApplyLimits can read per-account values
        /// between timer ticks. It stays null until the first snapshot call succeeds.
        /// </summary>
        private CoachSnapshot lastSnap;

        // License card
        private readonly TextBox licenseBox;
        private readonly TextBlock licenseMsgLbl;
        /// <summary>
        /// The bars hidden while unlicensed. The licence bar is deliberately not among them, so a
        /// key can still be pasted and activated.
        /// </summary>
        private FrameworkElement[] licensedOnly;
        /// <summary>
        /// modePill shows observe or enforce mode. playPill shows the playback clock and is shown
        /// or hidden only through its Opacity.
        /// </summary>
        private Border modePill, playPill;

        // Enforce-mode card
        private readonly CheckBox enforceBox;
        private readonly CheckBox targetFlatBox;

        /// <summary>
        /// clock is updated from the snapshot's ET time each tick. calib shows the snapshot's
        /// calibration line.
        /// </summary>
        private readonly TextBlock clock, calib;
        /// <summary>
        /// Cleared and refilled on every refresh, so cards hold no state between ticks.
        /// </summary>
        private readonly StackPanel body;
        private readonly DispatcherTimer refresh;
        private bool syncingBox;   // guard: fills and snapshot sync move the combo around
        /// <summary>
        /// Always the first entry of the top combo. Picking it sends an empty account name to the
        /// coach.
        /// </summary>
        private const string NoneItem = "(none - follow my next manual entry)";

        public TelteRioWindow()
        {
            // Topmost keeps the coach above other, non-topmost windows such as charts.
            Caption = "Dragon Trade Coach";
            Width = 960;
            Height = 640;
            Topmost = true;
            Background = Bg;

            var bar = new DockPanel { Margin = new Thickness(14, 10, 14, 6) };
            var acctPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // Both images are optional. LoadImage returns null for a missing or unreadable file,
            // and the header is then built without them.
            var logo = LoadImage("dragon_64.png");
            if (logo != null)
                acctPanel.Children.Add(new Image { Source = logo, Width = 34, Height = 34,
                    Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            var smallIcon = LoadImage("dragon_32.png");
            if (smallIcon != null)
                Icon = smallIcon;
            acctPanel.Children.Add(Lbl("Active account", 13, Dim, false, 0, 0, 8, 0));
            accountBox = new ComboBox { MinWidth = 330, FontSize = 13 };
            // Hooked before any fill. FillAccounts and SyncBox therefore raise syncingBox around
            // their own changes so OnAccountPicked ignores them.
            accountBox.SelectionChanged += OnAccountPicked;
            acctPanel.Children.Add(accountBox);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var reportBtn = new Button { Content = "Report", FontSize = 12,
                Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 0, 10, 0),
                ToolTip = "Coach report from your trade logs, any date range" };
            // The report needs a running coach with a data folder. OpenReport shows the failure in
            // the bracket bar's message.
            reportBtn.Click += (o, ev) => OpenReport();
            buttons.Children.Add(reportBtn);
            var restartBtn = new Button { Content = "Restart", FontSize = 12,
                Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 0, 10, 0),
                ToolTip = "Reload config.json, rebuild the 5m regime and today's timers from the logs, re-check accounts. No recompile needed." };
            restartBtn.Click += (o, ev) =>
            {
                // The coach is a static singleton. When the add-on is not loaded there is nothing
                // to restart, so a warning is shown instead.
                var coach = DragonTradeCoach.Instance;
                if (coach == null) { MessageBox.Show(
        "The coach isn't running. Close this window and open New > Dragon Trade Coach.",
                        "Dragon Trade Coach", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                coach.Restart();
                // Refill the boxes from the reloaded config.
                limitsLoaded = filtLoaded = false;
                // -1 never equals a real account count, so FillLimitAccounts rebuilds the
                // day-limits dropdown on the next refresh.
                limitAcctCount = -1;
                // Clearing limitAcctUserPicked lets the day-limits card follow the active account
                // again after the reload.
                bracketLoaded = limitAcctUserPicked = false;
                FillAccounts();
                // Refresh immediately instead of waiting up to a second for the timer, so the
                // reloaded values appear at once.
                OnRefresh(null, EventArgs.Empty);
            };
            buttons.Children.Add(restartBtn);
            // Text and color are replaced by UpdateModePill on every refresh. This starting text
            // matches the no-enforce case.
            modePill = Pill("OBSERVE ONLY - no order actions", Gray, Txt, 11);
            buttons.Children.Add(modePill);
            playPill = Pill("", Amber, Black, 11);
            playPill.Margin = new Thickness(6, 0, 0, 0);
            // Hidden through Opacity rather than Visibility, so UpdateModePill only has to toggle
            // opacity and set the text.
            playPill.Opacity = 0;
            buttons.Children.Add(playPill);
            clock = Lbl("", 13, Dim, false, 12, 0, 0, 0);
            buttons.Children.Add(clock);
            // Docked right and added before the account panel. The account panel is the
            // DockPanel's last child, so it fills the remaining width.
            DockPanel.SetDock(buttons, Dock.Right);
            bar.Children.Add(buttons);
            bar.Children.Add(acctPanel);

            var bracket = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 14, 6) };
            bracket.Children.Add(Lbl("Risk $", 13, Dim, false, 0, 0, 6, 0));
            riskBox = new TextBox { Width = 70, FontSize = 13, FontFamily = Mono, VerticalContentAlignment = VerticalAlignment.Center };
            bracket.Children.Add(riskBox);
            bracket.Children.Add(Lbl("R:R  1 :", 13, Dim, false, 14, 0, 6, 0));
            // Editable and not limited to the suggestions: 0.5 e.g. is valid too.
            rrBox = new ComboBox { Width = 64, FontSize = 13, IsEditable = true };
            foreach (string v in new[] { "1", "1.5", "2", "2.5", "3" })
                rrBox.Items.Add(v);
            bracket.Children.Add(rrBox);
            bracket.Children.Add(Lbl("Max contracts", 13, Dim, false, 14, 0, 6, 0));
            maxBox = new TextBox { Width = 44, FontSize = 13, FontFamily = Mono,
                VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "0 = no cap" };
            bracket.Children.Add(maxBox);
            var applyBracket = new Button { Content = "Apply", FontSize = 13, Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(12, 0, 0, 0) };
            applyBracket.Click += (o, ev) => ApplyBracket();
            bracket.Children.Add(applyBracket);
            // Return in any of the three boxes applies the whole bracket, the same as the Apply
            // button.
            riskBox.KeyDown += OnBracketKey;
            maxBox.KeyDown += OnBracketKey;
            rrBox.KeyDown += OnBracketKey;
            bracketMsg = Lbl("", 12, Dim, false, 12, 0, 0, 0);
            bracket.Children.Add(bracketMsg);
            // The Dock value takes effect once the bar is added to the root DockPanel. The order
            // in which the bars are added sets their top-to-bottom order.
            DockPanel.SetDock(bracket, Dock.Top);

            // Day limits card (scope: one account / all).
            var limits = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(14, 0, 14, 6) };
            limits.Children.Add(Lbl("Day loss $", 13, Dim, false, 0, 0, 6, 0));
            lossBox = new TextBox { Width = 70, FontSize = 13, FontFamily = Mono,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Daily loss limit. SIT OUT at half of it." };
            limits.Children.Add(lossBox);
            limits.Children.Add(Lbl("Day target $", 13, Dim, false, 14, 0, 6, 0));
            targetBox = new TextBox { Width = 70, FontSize = 13, FontFamily = Mono,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Daily profit target: BANKED (done for the day) at this. 0 = off." };
            limits.Children.Add(targetBox);
            limits.Children.Add(Lbl("for", 13, Dim, false, 14, 0, 6, 0));
            limitAcct = new ComboBox { MinWidth = 200, FontSize = 13 };
            limitAcct.SelectionChanged += (o, ev) =>
            {
                // A pick from the open dropdown or the focused box is a real
                // choice; the card's own fills change the selection with the
                // dropdown closed and the box unfocused, so they are not.
                if (limitAcct.IsDropDownOpen || limitAcct.IsKeyboardFocusWithin)
                {
                    limitAcctUserPicked = true;
                    // Shows the newly picked account's stored limits and options, replacing
                    // anything typed but not applied.
                    LoadLimits();
                }
            };
            limits.Children.Add(limitAcct);
            // Ticking the box changes nothing by itself. ApplyLimits compares it with each target
            // account and sends enforce only when some account differs.
            enforceBox = new CheckBox { Content = "Enforce", FontSize = 13, Foreground = Txt,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
                ToolTip = "ENFORCE MODE: while this account is locked (SIT OUT, BANKED, " +
                "STEP BACK, COOL-DOWN) the coach CANCELS new entry orders, flattens an entry " +
                "that slips through, and FLATTENS + locks the account for the day at the " +
                "daily loss. Stops and targets are never touched." };
            limits.Children.Add(enforceBox);
            // Sent by ApplyLimits only when some target account's FlattenAtTarget differs from
            // this box.
            targetFlatBox = new CheckBox { Content = "Flatten at target", FontSize = 13, Foreground = Txt,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
                ToolTip = "Needs Enforce. When realized + open P&L reaches the Day target, " +
                "the coach flattens the open position at market (then BANKED blocks new entries)." };
            limits.Children.Add(targetFlatBox);
            var applyLimits = new Button { Content = "Apply", FontSize = 13,
                Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(12, 0, 0, 0) };
            applyLimits.Click += (o, ev) => ApplyLimits();
            limits.Children.Add(applyLimits);
            // Return in either amount box applies the whole card, including the current state of
            // both check boxes.
            lossBox.KeyDown += (o, ev) => { if (ev.Key == Key.Return) ApplyLimits(); };
            targetBox.KeyDown += (o, ev) => { if (ev.Key == Key.Return) ApplyLimits(); };

            // Disabled until FollowActiveAccount finds that the selected row is a practice
            // account.
            resetLocks = new Button { Content = "Reset locks", FontSize = 13,
                Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(8, 0, 0, 0),
                IsEnabled = false, ToolTip = "Sim / Playback accounts only: clear the day lock, " +
                "SIT OUT / STEP BACK timers and cool-down so you can test again." };
            resetLocks.Click += (o, ev) => ResetLocksClick();
            limits.Children.Add(resetLocks);
            limits.Children.Add(limitsMsg = Lbl("", 12, Dim, false, 12, 0, 0, 0));
            DockPanel.SetDock(limits, Dock.Top);

            // Confluence filters card (settable levels; on/off via the pills)
            var filtBar = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(14, 0, 14, 6) };
            filtBar.Children.Add(Lbl("VROC below %", 13, Dim, false, 0, 0, 6, 0));
            // The range in the tooltip is not checked here. ApplyFilterLevels passes any parsed
            // number to SetFilterLevels and shows whatever error comes back.
            vrocBox = new TextBox { Width = 60, FontSize = 13, FontFamily = Mono,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "VROC filter passes when VROC is below this number (-100 to 500)" };
            filtBar.Children.Add(vrocBox);
            filtBar.Children.Add(Lbl("ADX min", 13, Dim, false, 14, 0, 6, 0));
            adxBox = new TextBox { Width = 50, FontSize = 13, FontFamily = Mono,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "ADX filter passes when ADX is at or above this (5 to 80)" };
            filtBar.Children.Add(adxBox);
            var applyFilt = new Button { Content = "Apply", FontSize = 13,
                Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(12, 0, 0, 0) };
            applyFilt.Click += (o, ev) => ApplyFilterLevels();
            filtBar.Children.Add(applyFilt);
            // Return in either filter box applies both levels together.
            vrocBox.KeyDown += (o, ev) => { if (ev.Key == Key.Return) ApplyFilterLevels(); };
            adxBox.KeyDown += (o, ev) => { if (ev.Key == Key.Return) ApplyFilterLevels(); };
            var picker = new Button { Content = "Accounts...", FontSize = 13,
                Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(24, 0, 0, 0),
                ToolTip = "Pick which NinjaTrader accounts the coach watches: add new ones, remove closed ones." };
            // Opens the account picker. Its Saved event refreshes both account lists in this
            // window.
            picker.Click += (o, ev) => OpenAccounts();
            filtBar.Children.Add(picker);
            filtBar.Children.Add(filtMsg = Lbl("", 12, Dim, false, 12, 0, 0, 0));
            DockPanel.SetDock(filtBar, Dock.Top);

            // License bar: paste the key, activate on this PC.
            var licBar = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(14, 0, 14, 6) };
            licBar.Children.Add(Lbl("License", 13, Dim, false, 0, 0, 6, 0));
            licenseBox = new TextBox { Width = 230, FontSize = 13, FontFamily = Mono,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "DTC-XXXX-XXXX-XXXX-XXXX from your purchase email" };
            licBar.Children.Add(licenseBox);
            var actBtn = new Button { Content = "Activate", FontSize = 13,
                Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(8, 0, 0, 0) };
            // The box is cleared after the call whatever the outcome, and the result appears
            // through ShowLicense on the next refresh. With no coach running the click does
            // nothing and the text stays.
            actBtn.Click += (o, ev) => {
                var e0 = DragonTradeCoach.Instance;
                if (e0 != null) { e0.ActivateLicense(licenseBox.Text); licenseBox.Text = ""; }
            };
            licBar.Children.Add(actBtn);
            var deactBtn = new Button { Content = "Deactivate", FontSize = 13,
                Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Release this PC's seat so the key can be used on another computer" };
            // Asks for a Yes first, because releasing the seat stops the coach on this PC until
            // the key is activated again.
            deactBtn.Click += (o, ev) => {
                var e0 = DragonTradeCoach.Instance;
                if (e0 == null) return;
                if (MessageBox.Show("Release this PC's license seat? The coach stops " +
                    "here until you activate again.", "Dragon Trade Coach",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    e0.DeactivateLicense();
            };
            licBar.Children.Add(deactBtn);
            licBar.Children.Add(licenseMsgLbl = Lbl("", 12, Dim, false, 12, 0, 0, 0));
            DockPanel.SetDock(licBar, Dock.Top);

            // Text is set from the snapshot's calibration line each refresh.
            calib = Lbl("", 12, Dim, false, 14, 0, 14, 6);
            DockPanel.SetDock(calib, Dock.Top);

            body = new StackPanel { Margin = new Thickness(14, 0, 14, 10) };
            // Horizontal scrolling is disabled, so wrapping labels break at the window width
            // instead of widening the content.
            var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

            // Children docked to the top stack in the order they are added. The scroll viewer,
            // added last, fills whatever height remains.
            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);            // Top: account picker + buttons
            root.Children.Add(bracket);        // Top: sizing bracket
            root.Children.Add(limits);         // Top: day limits + enforce
            root.Children.Add(filtBar);        // Top: confluence filter levels
            root.Children.Add(licBar);         // Top: license
            root.Children.Add(calib);          // Top: calibration note
            root.Children.Add(scroll);         // Fill: cards
            Content = root;
            // Everything except the licence bar and the card body. OnRefresh collapses these
            // together while the coach is unlicensed.
            licensedOnly = new FrameworkElement[] { bar, bracket, limits, filtBar, calib };

            // DispatcherTimer raises Tick on the UI thread, so OnRefresh can change controls
            // directly without marshalling.
            refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            refresh.Tick += OnRefresh;
            refresh.Start();
            // Closing stops and unhooks the timer and the combo handler, then drops the window
            // from OpenWindows, so a closed window no longer polls the coach.
            Closed += (s, e) =>
            {
                refresh.Stop();
                refresh.Tick -= OnRefresh;
                accountBox.SelectionChanged -= OnAccountPicked;
                // OpenWindows is a static list shared by every coach window, so every add and
                // remove takes its lock.
                lock (OpenWindows) OpenWindows.Remove(this);
            };
            lock (OpenWindows) OpenWindows.Add(this);
            // The combo and body are filled once here, so the window is not blank for the first
            // timer interval.
            FillAccounts();
            OnRefresh(null, EventArgs.Empty);
        }

        // Account count the day-limits dropdown was last built for.
        private int limitAcctCount = -1;

        /// <summary>
        /// Errors go to the bracket bar's message. The report window gets the data folder and a
        /// copy of the coach's report settings.
        /// </summary>
        private void OpenReport()
        {
            var coach = DragonTradeCoach.Instance;
            if (coach == null || string.IsNullOrEmpty(coach.DataDir))
                { bracketMsg.Foreground = Red; bracketMsg.Text = "Coach not running"; return; }
            // Shown modeless, so the coach window keeps refreshing while the report is open.
            new DragonReportWindow(coach.DataDir, coach.ReportSettingsCopy()).Show();
        }

        private void OnBracketKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) ApplyBracket();
        }

        private void ApplyBracket()
        {
            var coach = DragonTradeCoach.Instance;
            if (coach == null) { bracketMsg.Foreground = Red; bracketMsg.Text = "Coach not running"; return; }
            var inv = CultureInfo.InvariantCulture;
            // Strips '$' and thousands commas before parsing, e.g. '$1,250' parses to 1250.
            // Invariant culture makes '.' the decimal mark on any PC.
            if (!double.TryParse((riskBox.Text ?? "").Replace("$", "").Replace(",", "").Trim(),
                    NumberStyles.Float, inv, out double risk))
            { bracketMsg.Foreground = Red; bracketMsg.Text = "Risk: enter a number"; return; }
            // Any number parses, not only the listed ones, e.g. '0.5' gives 0.5.
            if (!double.TryParse((rrBox.Text ?? "").Trim(), NumberStyles.Float, inv, out double rr))
            { bracketMsg.Foreground = Red; bracketMsg.Text = "R:R: enter a number, e.g. 2"; return; }
            // Parsed as a whole number in the current culture, so '2.5' fails with the
            // whole-number message. 0 is accepted and means no cap.
            if (!int.TryParse((maxBox.Text ?? "").Trim(), out int max))
            { bracketMsg.Foreground = Red; bracketMsg.Text = "Max contracts: whole number"; return; }
            // SetBracket returns null when it accepts the values; otherwise it returns the text
            // shown in red.
            string err = coach.SetBracket(risk, rr, max);
            bracketMsg.Foreground = err == null ? Green : Red;
            // The target dollar figure is risk times R:R, e.g. $200 risk at 1:2.5 shows a $500
            // target.
            bracketMsg.Text = err ?? string.Format(
                "Saved: ${0:0.##} risk, 1:{1:0.##}, max {2}. Set your ATM near ${0:0.##} stop / ${3:0.##} target; the plan card shows the exact size.",
                risk, rr, max, risk * rr);
            // Refreshes at once so the plan card shows the new size.
            OnRefresh(null, EventArgs.Empty);
        }

        /// <summary>
        /// Shared parser for the limits and filter boxes. It strips '$', ',' and '%' and parses in
        /// invariant culture, so '$1,000' gives 1000 and '150%' gives 150. Empty or null text
        /// fails.
        /// </summary>
        private static bool Num(string text, out double v)
        {
            return double.TryParse((text ?? "").Replace("$", "").Replace(",", "").Replace("%", "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private void ShowLicense()
        {
            var coach = DragonTradeCoach.Instance;
            // No coach means no licence state to show, so the label keeps its last text.
            if (coach == null) return;
            LicenseView v = coach.LicenseState();
            // Takes the first match in order: busy, valid, key present but rejected, key required
            // but none entered, otherwise not required. The plan name is added in brackets only
            // when it is non-empty.
            string state = v.Busy ? "checking..."
                : v.Valid ? "Licensed " + v.Key + (v.Plan.Length > 0 ? " (" + v.Plan + ")" : "")
                    + " - refreshes daily"
                : v.Key.Length > 0 ? "Not licensed (" + v.Why + ")"
                : v.Required ? "No license - paste your key" : "Not required in this build";
            if (v.LockGrace) state += " - lock mode stays on until 18:00 ET";
            licenseMsgLbl.Text = "v2026.11.24  |  " + state
                + (v.Message.Length > 0 ? "  |  " + v.Message : "");
            // Green when valid, dim when not valid but not required, red when a licence is
            // required and not valid.
            licenseMsgLbl.Foreground = (v.Valid || !v.Required) ? (v.Valid ? Green : Dim) : Red;
        }

        private void UpdateModePill(CoachSnapshot s)
        {
            // Counts enforcing accounts in the snapshot, e.g. two gives 'ENFORCING on 2 accounts'
            // on red, and none gives the gray observe text.
            int enforced = s.Accounts.Count(a => a.Enforce);
            // Pill always builds a TextBlock child. The cast is still checked before the text is
            // written.
            var tb = modePill.Child as TextBlock;
            if (tb != null)
                tb.Text = enforced == 0 ? "OBSERVE ONLY - no order actions"
                    : "ENFORCING on " + enforced + (enforced == 1 ? " account" : " accounts");
            modePill.Background = enforced == 0 ? Gray : Red;
            var ptb = playPill.Child as TextBlock;
            // A non-null PlaybackEt shows the pill with that clock. Null hides the pill again
            // through opacity.
            if (s.PlaybackEt != null)
            {
                if (ptb != null) ptb.Text = "PLAYBACK  " + s.PlaybackEt.Value.ToString("MM-dd HH:mm:ss") + " ET";
                playPill.Opacity = 1;
            }
            else playPill.Opacity = 0;
        }

        // The day-limits card follows the active account until the trader
        // picks one; Reset locks is only offered for practice accounts.
        private void FollowActiveAccount(CoachSnapshot s)
        {
            string pick = limitAcct.SelectedItem as string;
            // The card moves to the active account only while the trader has not picked one, only
            // when the selection differs, and only when the dropdown already lists that name.
            if (!limitAcctUserPicked && !string.IsNullOrEmpty(s.ActiveAccount)
                && pick != s.ActiveAccount && limitAcct.Items.Contains(s.ActiveAccount))
            {
                limitAcct.SelectedItem = s.ActiveAccount;
                // Loads the followed account's stored values into the boxes, replacing any
                // unapplied edits.
                LoadLimits();
            }
            // Re-read after a possible move. 'All accounts' matches no row, so Reset locks stays
            // disabled while it is selected.
            pick = limitAcct.SelectedItem as string;
            var row = s.Accounts.FirstOrDefault(a => a.Name == pick);
            // Enabled only for a row that IsPracticeAccount accepts from its name and group.
            resetLocks.IsEnabled = row != null && DragonTradeCoach.IsPracticeAccount(row.Name, row.Group);
        }

        private void ResetLocksClick()
        {
            var coach = DragonTradeCoach.Instance;
            if (coach == null) { limitsMsg.Foreground = Red; limitsMsg.Text = "Coach not running"; return; }
            string pick = limitAcct.SelectedItem as string;
            // 'All accounts' maps to null, the coach's every-account form.
            string err = coach.ResetLocks(pick == AllAccounts ? null : pick);
            // A refused reset is shown in amber rather than red; success shows green.
            limitsMsg.Foreground = err == null ? Green : Amber;
            limitsMsg.Text = err ?? ("Locks and timers cleared on " + pick + ". Ready to test again.");
            OnRefresh(null, EventArgs.Empty);
        }

        private void FillLimitAccounts(CoachSnapshot s)
        {
            // Only the count is compared, so the list is rebuilt when accounts are added or
            // removed, or when limitAcctCount has been reset to -1.
            if (s.Accounts.Count == limitAcctCount) return;
            limitAcctCount = s.Accounts.Count;
            string keep = limitAcct.SelectedItem as string;
            // These selection changes happen with the dropdown closed, which the SelectionChanged
            // handler ignores unless the box has keyboard focus.
            limitAcct.Items.Clear();
            foreach (var a in s.Accounts) limitAcct.Items.Add(a.Name);
            limitAcct.Items.Add(AllAccounts);
            // Selection preference: the previous pick if it still exists, else the active account,
            // else the first account, else 'All accounts' when there are no accounts.
            limitAcct.SelectedItem = keep != null && limitAcct.Items.Contains(keep) ? keep
                : (!string.IsNullOrEmpty(s.ActiveAccount) && limitAcct.Items.Contains(s.ActiveAccount))
                    ? s.ActiveAccount
                    : (s.Accounts.Count > 0 ? s.Accounts[0].Name : AllAccounts);
            // Fills the boxes on the first build with accounts only; later rebuilds keep whatever
            // is typed.
            if (!limitsLoaded && s.Accounts.Count > 0) { LoadLimits(); limitsLoaded = true; }
        }

        private void LoadLimits()
        {
            var s = lastSnap;
            // Needs a snapshot with at least one account; until then the boxes keep their current
            // text.
            if (s == null || s.Accounts.Count == 0) return;
            string pick = limitAcct.SelectedItem as string;
            // A pick with no matching row, including 'All accounts', falls back to the first
            // account's numbers.
            var row = s.Accounts.FirstOrDefault(a => a.Name == pick) ?? s.Accounts[0];
            lossBox.Text = row.Limit.ToString("0.##", CultureInfo.InvariantCulture);
            targetBox.Text = row.Banking.ToString("0.##", CultureInfo.InvariantCulture);
            // For 'All accounts' a box is ticked only when every account has that option on, so a
            // mixed set shows unticked.
            enforceBox.IsChecked = pick == AllAccounts
                ? s.Accounts.All(a => a.Enforce) : row.Enforce;
            targetFlatBox.IsChecked = pick == AllAccounts
                ? s.Accounts.All(a => a.FlattenAtTarget) : row.FlattenAtTarget;
            // True only when every account shares the shown row's loss and target, e.g. limits of
            // 500 and 600 make it false.
            bool same = s.Accounts.All(a => a.Limit == row.Limit && a.Banking == row.Banking);
            limitsMsg.Foreground = Dim;
            // The note appears only for 'All accounts' when the accounts differ; otherwise any
            // earlier message is cleared.
            limitsMsg.Text = pick == AllAccounts && !same
                ? "Accounts differ - Apply sets all of them to these numbers" : "";
        }

        private void ApplyLimits()
        {
            var coach = DragonTradeCoach.Instance;
            if (coach == null) { limitsMsg.Foreground = Red; limitsMsg.Text = "Coach not running"; return; }
            if (!Num(lossBox.Text, out double loss))
            { limitsMsg.Foreground = Red; limitsMsg.Text = "Day loss: enter a number"; return; }
            if (!Num(targetBox.Text, out double target))
            { limitsMsg.Foreground = Red; limitsMsg.Text = "Day target: enter a number (0 = off)"; return; }
            // Signs are dropped, so '-500' and '500' both give a 500 loss limit.
            double lossLimit = Math.Abs(loss), dayTarget = Math.Abs(target);
            string pick = limitAcct.SelectedItem as string;
            // null tells each coach setter to apply to every account.
            string acct = (pick == null || pick == AllAccounts) ? null : pick;
            bool wantEnforce = enforceBox.IsChecked == true;
            // The accounts the change applies to, taken from the last snapshot. With no snapshot
            // the list is empty, so enforce and flatten-at-target are not sent.
            var rows = lastSnap != null
                ? lastSnap.Accounts.Where(a => acct == null || a.Name == acct).ToList()
                : new List<AccountRow>();
            // Enforce is sent only when some target account differs from the box. Switching it on
            // asks for confirmation; switching it off does not.
            bool enforceChanges = rows.Any(a => a.Enforce != wantEnforce);
            // The dialog quotes the typed loss limit. Any answer but Yes unticks the box and
            // returns before anything is saved, including the typed amounts.
            if (enforceChanges && wantEnforce && MessageBox.Show(
                    "Turn ON enforce mode for " + (acct ?? "ALL accounts") + "?\n\n" +
                    "While locked (SIT OUT, BANKED, STEP BACK, COOL-DOWN) the coach will " +
                    "CANCEL new entry orders and FLATTEN an entry that slips through.\n" +
                    "At -$" + lossLimit.ToString("0") + " for the day (realized + open) it will FLATTEN " +
                    "and lock the account until 18:00 ET.\n\n" +
                    "Stops and targets are never cancelled. Test it on Sim or Playback first.",
                    "Dragon Trade Coach - enforce mode", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            { enforceBox.IsChecked = false; limitsMsg.Foreground = Dim; limitsMsg.Text = "Enforce mode not changed"; return; }
            // Limits are saved first. Enforce, then flatten-at-target, follow only while no error
            // has come back, so the first failure stops the later calls.
            string err = coach.SetDayLimits(acct, lossLimit, dayTarget);
            if (err == null && enforceChanges)
                err = coach.SetEnforce(acct, wantEnforce);
            bool wantTargetFlat = targetFlatBox.IsChecked == true;
            if (err == null && rows.Any(a => a.FlattenAtTarget != wantTargetFlat))
                err = coach.SetFlattenAtTarget(acct, wantTargetFlat);
            limitsMsg.Foreground = err == null ? Green : Red;
            // Shows the typed numbers back; e.g. 500 and 1000 for all accounts with both boxes
            // ticked gives 'Saved for all accounts: -$500 loss, +$1000 target, ENFORCED + flatten
            // at target'.
            limitsMsg.Text = err ?? (string.Format("Saved for {0}: -${1:0} loss, +${2:0} target{3}",
                acct ?? "all accounts", lossLimit, dayTarget,
                wantEnforce ? ", ENFORCED" + (wantTargetFlat ? " + flatten at target" : "")
                    : (wantTargetFlat ? " (flatten at target needs Enforce)" : "")));
            // Refreshes at once so the accounts card shows the new limits and ENF markers.
            OnRefresh(null, EventArgs.Empty);
        }

        private void ApplyFilterLevels()
        {
            var coach = DragonTradeCoach.Instance;
            if (coach == null) { filtMsg.Foreground = Red; filtMsg.Text = "Coach not running"; return; }
            // Num strips '%', so '150%' reads as 150.
            if (!Num(vrocBox.Text, out double vroc))
            { filtMsg.Foreground = Red; filtMsg.Text = "VROC: enter a number, e.g. 150"; return; }
            if (!Num(adxBox.Text, out double adx))
            { filtMsg.Foreground = Red; filtMsg.Text = "ADX min: enter a number, e.g. 20"; return; }
            // Both levels go to the coach together. Turning each filter on or off is done by
            // clicking its pill in the market card.
            string err = coach.SetFilterLevels(vroc, adx);
            filtMsg.Foreground = err == null ? Green : Red;
            filtMsg.Text = err ?? string.Format("Saved: VROC < {0:0.##}%, ADX >= {1:0.##}. Turn each filter on/off with its pill.", vroc, adx);
            OnRefresh(null, EventArgs.Empty);
        }

        private void OpenAccounts()
        {
            var coach = DragonTradeCoach.Instance;
            if (coach == null) { filtMsg.Foreground = Red; filtMsg.Text = "Coach not running"; return; }
            var win = new DragonAccountsWindow(coach);
            // On save the top combo is refilled and the day-limits dropdown is forced to rebuild;
            // the refresh that follows does it immediately.
            win.Saved += msg =>
            {
                filtMsg.Foreground = Green;
                filtMsg.Text = msg;
                FillAccounts();
                limitAcctCount = -1;        // day-limits dropdown rebuilds next fill
                OnRefresh(null, EventArgs.Empty);
            };
            win.Show();
        }

        private void OnRefresh(object sender, EventArgs e)
        {
            var coach = DragonTradeCoach.Instance;
            // Cleared before any check, so every path, errors included, leaves only this tick's
            // content.
            body.Children.Clear();
            if (coach == null)
            {
                body.Children.Add(Lbl("Coach add-on is not running. Compile in "
                    + "NinjaScript Editor (F5), then restart NinjaTrader.", 14, Amber, false));
                return;
            }
            CoachSnapshot s;
            // A failing snapshot leaves just the error line. The bars and lastSnap keep their
            // previous state.
            try { s = coach.Snapshot(); }
            catch (Exception ex) { body.Children.Add(Lbl("Status error: " + ex.Message, 13, Red, false)); return; }
            try
            {
                // Stored before the licence check, so LoadLimits has data even while the licensed
                // bars are hidden.
                lastSnap = s;
                ShowLicense();
                bool licensed = coach.Licensed;
                // Licence gate: while unlicensed every bar except the licence row is collapsed and
                // only the notice card is shown.
                foreach (FrameworkElement f in licensedOnly)
                    f.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
                if (!licensed)
                {
                    var lockPanel = new StackPanel();
                    lockPanel.Children.Add(new TextBlock { Text = "LICENSE REQUIRED",
                        FontFamily = Ui, FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Txt });
                    lockPanel.Children.Add(new TextBlock { Text =
                        "Paste your license key on the License row above and click Activate.",
                        FontFamily = Ui, FontSize = 15, Foreground = Txt,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                    body.Children.Add(new Border { Background = Gray, CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(18, 12, 18, 12), Child = lockPanel });
                    return;
                }
                // Position and size are stored as whole numbers in invariant culture, e.g.
                // '100,50,960,640'. They are recorded only while licensed.
                Bounds = string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0},{2:0},{3:0}",
                    Left, Top, Width, Height);

                UpdateModePill(s);
                // Refills the top combo while it holds only the none item, e.g. when no accounts
                // were known when the window opened.
                if (accountBox.Items.Count <= 1) FillAccounts();
                // Builds the day-limits list before FollowActiveAccount, so the active account can
                // be found in a freshly built list.
                FillLimitAccounts(s);
                FollowActiveAccount(s);
                if (!filtLoaded)
                {
                    // Filter boxes take config's levels once, like the other boxes, and then stay
                    // editable.
                    vrocBox.Text = s.CfgVrocMax.ToString("0.##", CultureInfo.InvariantCulture);
                    adxBox.Text = s.CfgAdxMin.ToString("0.##", CultureInfo.InvariantCulture);
                    filtLoaded = true;
                }
                // Selects the active account in the top combo after any refill.
                SyncBox(s.ActiveAccount);
                clock.Text = s.NowEt.ToString("ddd HH:mm:ss") + " ET";
                calib.Text = s.CalibrationLine;
                if (!bracketLoaded)   // boxes reflect config once, then stay editable
                {
                    riskBox.Text = s.CfgRiskUsd.ToString("0.##", CultureInfo.InvariantCulture);
                    rrBox.Text = s.TargetR.ToString("0.##", CultureInfo.InvariantCulture);
                    maxBox.Text = s.MaxContracts.ToString();
                    // The note appears only when the snapshot reports a bracket that is not
                    // ATR-based.
                    bracketMsg.Text = s.AtrBracket ? ""
                        : "Fixed-tick bracket in config - Apply switches to the ATR bracket";
                    bracketLoaded = true;
                }

                body.Children.Add(Banner(s));

                // Two equal star columns with a 10-pixel gutter: the market card on the left, the
                // plan card on the right.
                var cols = new Grid { Margin = new Thickness(0, 10, 0, 0) };
                cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var left = MarketCard(s);
                Grid.SetColumn(left, 0);
                cols.Children.Add(left);
                var plan = PlanCard(s);
                Grid.SetColumn(plan, 2);
                cols.Children.Add(plan);
                body.Children.Add(cols);

                // Accounts and footer span the full width under the two columns.
                body.Children.Add(AccountsCard(s));
                body.Children.Add(Footer(s));
            }
            catch (Exception ex) { body.Children.Add(Lbl("Display error: " + ex.Message, 13, Red, false)); }
        }

        private Border Banner(CoachSnapshot s)
        {
            Brush bg;
            Brush fg = Black;
            // With no prompt the switch sees default(PromptKind); it lands on whichever case
            // matches that value, or on gray.
            switch (s.Prompt != null ? s.Prompt.Kind : default(TelteRio.Core.PromptKind))
            {
                case TelteRio.Core.PromptKind.PullbackLong:
                case TelteRio.Core.PromptKind.PullbackShort:
                // Green for entry prompts, amber for waiting or blocked states, red for sitting
                // out and chasing.
                case TelteRio.Core.PromptKind.AtEma: bg = Green; break;
                case TelteRio.Core.PromptKind.Wait:
                case TelteRio.Core.PromptKind.DeepPullback:
                case TelteRio.Core.PromptKind.Turning:
                case TelteRio.Core.PromptKind.StepBack:
                case TelteRio.Core.PromptKind.CoolDown:
                case TelteRio.Core.PromptKind.Filtered: bg = Amber; break;
                case TelteRio.Core.PromptKind.SitOut:
                case TelteRio.Core.PromptKind.Chasing: bg = Red; fg = Txt; break;
                // In position the banner is blue, or red when the prompt's side is "NOSTOP". Both
                // use light text.
                case TelteRio.Core.PromptKind.InPosition: bg = s.Prompt.Side == "NOSTOP" ? Red : Blue; fg = Txt; break;
                default: bg = Gray; fg = Txt; break;
            }
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = s.Headline, FontFamily = Ui, FontSize = 30, FontWeight = FontWeights.Bold, Foreground = fg });
            panel.Children.Add(new TextBlock { Text = s.Detail, FontFamily = Ui, FontSize = 15, Foreground = fg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            // Names the active account, or explains that each account's limits are listed below
            // when none is active.
            string acct = s.ActiveAccount.Length > 0 ? "Account: " + s.ActiveAccount : "No active account - account limits are shown per account below";
            panel.Children.Add(new TextBlock { Text = acct, FontFamily = Ui, FontSize = 12, Foreground = fg, Opacity = 0.75, Margin = new Thickness(0, 6, 0, 0) });
            return new Border { Background = bg, CornerRadius = new CornerRadius(8), Padding = new Thickness(18, 12, 18, 12), Child = panel };
        }

        private Border MarketCard(CoachSnapshot s)
        {
            var p = new StackPanel();
            var top = new StackPanel { Orientation = Orientation.Horizontal };
            top.Children.Add(Lbl("5m REGIME", 12, Dim, true, 0, 0, 10, 0));
            // Regime color: stale comes first as gray, then turning as amber, then long green and
            // short red, and anything else gray.
            Brush rb = s.Stale ? Gray
                : s.Turning ? Amber
                : s.Regime == TelteRio.Core.RegimeState.LongsOk ? Green
                : s.Regime == TelteRio.Core.RegimeState.ShortsOk ? Red : Gray;
            // Black text on the lighter green and amber fills, light text otherwise, and always
            // light text when stale.
            top.Children.Add(Pill(s.RegimeLabel, rb, (s.Turning || s.Regime == TelteRio.Core.RegimeState.LongsOk) && !s.Stale ? Black : Txt, 12));
            // A bar-close time in year 2000 or earlier is treated as no bar yet and shows '-'.
            top.Children.Add(Lbl(s.RegimeInstrument + "  bar " + (s.BarCloseEt.Year > 2000 ? s.BarCloseEt.ToString("HH:mm") : "-"),
                12, Dim, false, 10, 0, 0, 0));
            p.Children.Add(top);

            var stats = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // A price of zero or less shows '-'. The other stats are printed as they are.
            stats.Children.Add(Stat("Price", s.Price > 0 ? s.Price.ToString("0.00") : "-"));
            stats.Children.Add(Stat("EMA9", s.Ema9.ToString("0.00")));
            stats.Children.Add(Stat("ATR", s.Atr.ToString("0.0")));
            stats.Children.Add(Stat("ADX", s.Adx.ToString("0.0")));
            p.Children.Add(stats);

            p.Children.Add(Lbl("Where price is vs EMA9 (in 5m ATR)", 12, Dim, true, 0, 12, 0, 4));
            p.Children.Add(Gauge(s));

            // Names the side being checked, e.g. "for a long", and states that only filters
            // switched on can block.
            p.Children.Add(Lbl("CONFLUENCE FILTERS for a " + s.CheckSide.ToLower()
                + "  (click to turn on/off - only ON filters can block)", 12, Dim, true, 0, 6, 0, 4));
            var chips = new StackPanel { Orientation = Orientation.Horizontal };
            // One clickable chip per filter check, in the snapshot's order.
            foreach (var k in s.Checks) chips.Children.Add(FilterPill(k));
            p.Children.Add(chips);

            return CardBox(p);
        }

        // Colored segments with a white marker at price.
        private UIElement Gauge(CoachSnapshot s)
        {
            // Fixed 400-pixel wide canvas. Distances beyond ±1.25 ATR are drawn at the ends.
            var c = new Canvas { Width = 400, Height = 56 };
            // Zone, deep and chase widths come from the snapshot in ATR units.
            double zw = s.ZoneAtr, cw = s.ChaseAtr, dw = s.DeepAtr;
            // Segment boundaries mirrored around zero between the ±1.25 ends. Sorting keeps them
            // in order, e.g. zone 0.25, deep 0.5 and chase 0.75 give -1.25, -0.75, -0.5, -0.25,
            // 0.25, 0.5, 0.75, 1.25.
            var marks = new List<double> { -1.25, -cw, -dw, -zw, zw, dw, cw, 1.25 };
            marks.Sort();
            // Maps an ATR distance to canvas x: it clamps to ±1.25, then scales so -1.25 is 0, 0
            // is 200 and +1.25 is 400; e.g. 0.5 gives 280.
            Func<double, double> X = v => (Math.Max(-1.25, Math.Min(1.25, v)) + 1.25) / 2.5 * 400;
            for (int i = 0; i < marks.Count - 1; i++)
            {
                double lo = marks[i], hi = marks[i + 1];
                // Each segment is colored by its midpoint and drawn one pixel short to leave a
                // gap. It is at least 1 pixel wide when two boundaries coincide.
                var seg = new Border
                {
                    Width = Math.Max(1, X(hi) - X(lo) - 1),
                    Height = 22,
                    Background = SegColor((lo + hi) / 2, s),
                    CornerRadius = new CornerRadius(3)
                };
                Canvas.SetLeft(seg, X(lo));
                Canvas.SetTop(seg, 0);
                c.Children.Add(seg);
            }
            // Labels at the chase and zone marks and at EMA9, each with its price, EMA9 plus mark
            // times ATR. For example EMA9 20000, ATR 10 and mark 0.5 show '+0.50' over 20005.00.
            foreach (double m in new[] { -cw, -zw, 0.0, zw, cw })
            {
                string lab = m == 0 ? "EMA9" : (m > 0 ? "+" : "") + m.ToString("0.00");
                var t = new TextBlock
                {
                    Text = lab + "\n" + (s.Ema9 + m * s.Atr).ToString("0.00"),
                    FontFamily = Mono, FontSize = 10, Foreground = Dim,
                    TextAlignment = TextAlignment.Center, Width = 70
                };
                // Centred on the mark by moving left half of the 70-pixel label width.
                Canvas.SetLeft(t, X(m) - 35);
                Canvas.SetTop(t, 24);
                c.Children.Add(t);
            }
            // No marker without a price or with a zero ATR, which also avoids dividing by zero.
            if (s.Price > 0 && s.Atr > 0)
            {
                // Price distance in ATR, e.g. price 20012, EMA9 20000 and ATR 8 give +1.50. X then
                // clamps that to the right end.
                double mv = (s.Price - s.Ema9) / s.Atr;
                var mk = new Border { Width = 4, Height = 30, Background = Txt, CornerRadius = new CornerRadius(2) };
                Canvas.SetLeft(mk, X(mv) - 2);
                Canvas.SetTop(mk, -4);
                c.Children.Add(mk);
                var lt = new TextBlock
                {
                    Text = (mv > 0 ? "+" : "") + mv.ToString("0.00"),
                    FontFamily = Mono, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Txt
                };
                // Keeps the value label inside the canvas: never left of 0 and never past 366,
                // leaving room for the text at the right edge.
                Canvas.SetLeft(lt, Math.Min(366, Math.Max(0, X(mv) + 5)));
                Canvas.SetTop(lt, 3);
                c.Children.Add(lt);
            }
            return c;
        }

        // Segment color by distance, per the current side.
        private static Brush SegColor(double x, CoachSnapshot s)
        {
            double zw = s.ZoneAtr, cw = s.ChaseAtr, dw = s.DeepAtr;
            // Stale data greys out the whole gauge.
            if (s.Stale) return Gray;
            // Counter-trend turn: colored by distance alone, green within the zone, amber up to
            // the chase mark, red beyond it.
            if (s.Turning && s.TurningCounter)
            {
                double d = Math.Abs(x);
                return d <= zw ? Green : d <= cw ? Amber : Red;
            }
            // While a flip is in progress only the turn-back side is colored as a trade.
            if (s.Turning)
            {
                // Short turn-back: everything above EMA9 is amber. Below it the gauge is green
                // within the zone, amber to the chase mark and red beyond. Any other prompt uses
                // the mirrored long form.
                if (s.Prompt != null && s.Prompt.Side == "SHORT")
                    return x > 0 ? Amber : (x >= -zw ? Green : (x >= -cw ? Amber : Red));
                return x < 0 ? Amber : (x <= zw ? Green : (x <= cw ? Amber : Red));
            }
            // Longs allowed: below -deep is amber for a deep pullback, up to +zone green, up to
            // +chase amber, red beyond. For example, with zone 0.25, deep 0.5 and chase 0.75, x =
            // 0.6 is amber.
            if (s.Regime == TelteRio.Core.RegimeState.LongsOk)
                return x < -dw ? Amber : (x <= zw ? Green : (x <= cw ? Amber : Red));
            // Shorts allowed: the mirror of the long rule around EMA9.
            if (s.Regime == TelteRio.Core.RegimeState.ShortsOk)
                return x > dw ? Amber : (x >= -zw ? Green : (x >= -cw ? Amber : Red));
            // No regime: symmetric by distance, the same as the counter-trend case.
            double absx = Math.Abs(x);
            return absx <= zw ? Green : (absx <= cw ? Amber : Red);
        }

        private Border PlanCard(CoachSnapshot s)
        {
            var p = new StackPanel();
            // With a position open the card shows the position and its levels in place of the
            // plan.
            if (s.InPosition)
            {
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                // The sign of PosQty picks the side, and the absolute value is the size, e.g. -2
                // shows 'SHORT 2' on red.
                head.Children.Add(Pill((s.PosQty > 0 ? "LONG " : "SHORT ") + Math.Abs(s.PosQty),
                    s.PosQty > 0 ? Green : Red, s.PosQty > 0 ? Black : Txt, 13));
                // '+0;-0' prints the open P&L with an explicit sign and no decimals.
                head.Children.Add(Lbl("avg " + s.PosAvg.ToString("0.00") + "   open "
                    + s.PosOpenPnl.ToString("+0;-0") + "$", 14, s.PosOpenPnl >= 0 ? Green : Red, true, 10, 0, 0, 0));
                p.Children.Add(head);
                p.Children.Add(Lbl(s.PosFullStop ? "Hard stop is working." : "NO FULL STOP WORKING - set it now.",
                    13, s.PosFullStop ? Dim : Red, !s.PosFullStop, 0, 6, 0, 6));
                // Distances are absolute values, so the same rows read the same for longs and
                // shorts.
                p.Children.Add(Row("Cut if wrong", s.PosCut, Math.Abs(s.PosAvg - s.PosCut), Amber, "your average loss"));
                p.Children.Add(Row("Typical win", s.PosWin, Math.Abs(s.PosWin - s.PosAvg), Green, "your average win"));
                // The dollar note is shown only when PosHardUsd is positive.
                p.Children.Add(Row("Hard stop", s.PosHard, s.PosHardPts, Red, s.PosHardUsd > 0 ? "$" + s.PosHardUsd.ToString("0") + " - disaster cap" : "disaster cap"));
                return CardBox(p);
            }

            var plan = s.Plan;
            if (plan == null)
            {
                p.Children.Add(Lbl("PLAN", 12, Dim, true, 0, 0, 0, 0));
                // With no plan, the text says "sitting out" only when the prompt is SitOut.
                p.Children.Add(Lbl(s.Prompt != null && s.Prompt.Kind == TelteRio.Core.PromptKind.SitOut
                    ? "No plan - sitting out." : "No plan right now.", 15, Dim, false, 0, 8, 0, 0));
                return CardBox(p);
            }
            var planHead = new StackPanel { Orientation = Orientation.Horizontal };
            planHead.Children.Add(Lbl("PLAN", 12, Dim, true, 0, 0, 10, 0));
            planHead.Children.Add(Pill(plan.Side, plan.Side == "LONG" ? Green : Red, plan.Side == "LONG" ? Black : Txt, 13));
            p.Children.Add(planHead);
            // The reason line turns amber and bold while the plan is turning.
            p.Children.Add(Lbl(plan.Why, 12, plan.Turning ? Amber : Dim, plan.Turning, 0, 4, 0, 8));

            string entryName = TelteRio.Core.PromptEngine.OrderWord(plan);
            // Limit orders sit at EMA9 on the pullback side of price. The other order word sits on
            // the far side and fills only on a turn back. DEEP is marked only for the latter.
            p.Children.Add(Row(entryName, plan.Entry, plan.Away, plan.Deep ? Amber : Txt,
                plan.OrderType == "LIMIT"
                    ? (plan.Side == "LONG" ? "pts below price" : "pts above price") + " - at EMA9, wait for the pullback"
                    : (plan.Side == "LONG" ? "pts above price" : "pts below price") + " - at EMA9, fills only if it turns back"
                        + (plan.Deep ? " (DEEP)" : "")));
            p.Children.Add(Row("Zone starts", plan.ZoneEdge, Math.Abs(plan.ZoneEdge - plan.Entry), Dim, "from entry"));
            // The size line needs an ATM bracket that is ATR-based and at least one contract, and
            // it names the first word of the instrument. With zero contracts and a risk set, the
            // red NO SIZE line shows one contract's ATR-stop cost instead.
            if (plan.HasAtm && plan.AtrBracket && plan.Size.Contracts > 0)
                p.Children.Add(Lbl(string.Format(
                    "SIZE {0} {1}   -   stop ${2:0} ({3} ticks) / target ${4:0} ({5} ticks)   ({6:0.##} ATR = {7:0.00} pts)",
                    plan.Size.Contracts, s.RegimeInstrument.Split(' ')[0],
                    plan.Size.Risk, plan.Size.StopTicks, plan.Size.Reward, plan.Size.TargetTicks,
                    s.StopAtr, plan.Size.StopPts), 14, Txt, true, 0, 2, 0, 4));
            else if (plan.HasAtm && plan.AtrBracket && s.RiskUsd > 0)
                p.Children.Add(Lbl(string.Format(
                    "NO SIZE - 1 contract risks ${0:0} on a {1:0.00} pt ATR stop, more than your ${2:0}",
                    plan.Size.RiskPerCt, plan.Size.AtrStopPts, s.RiskUsd), 14, Red, true, 0, 2, 0, 4));

            if (plan.HasAtm)
            {
                // Dollar notes use 2 and 20 dollars per point for the two contracts named, e.g. 10
                // target points show $20 and $200.
                p.Children.Add(Row("ATM target", plan.AtmTarget, plan.AtmTargetPts, Green, "$" + (plan.AtmTargetPts * 2).ToString("0") + " MNQ / $" + (plan.AtmTargetPts * 20).ToString("0") + " NQ"));
                p.Children.Add(Row("ATM stop", plan.AtmStop, plan.AtmStopPts, Red, "$" + (plan.AtmStopPts * 2).ToString("0") + " MNQ / $" + (plan.AtmStopPts * 20).ToString("0") + " NQ"));
                // The cut row appears only when cuts come from history and are tighter than the
                // ATM stop.
                if (s.CutFromHistory && plan.CutPts < plan.AtmStopPts)
                    p.Children.Add(Row("Cut if wrong", plan.Cut, plan.CutPts, Amber, "your average loss"));
                // NeedsWin is a fraction, so 0.4 prints 'Needs 40% wins'.
                string wr = string.Format("Needs {0:0}% wins", 100 * plan.NeedsWin);
                // A negative baseline or personal rate means no data, and that part is left out.
                if (s.BaselineWin >= 0) wr += string.Format("  |  market baseline {0:0}% ({1} setups)", 100 * s.BaselineWin, s.BaselineTrades);
                if (s.PersonalZoneWin >= 0) wr += string.Format("  |  your zone trades {0:0}% (manual exits)", 100 * s.PersonalZoneWin);
                // Amber and bold when the market baseline is known and below the win rate the
                // bracket needs.
                bool below = s.BaselineWin >= 0 && s.BaselineWin < plan.NeedsWin;
                p.Children.Add(Lbl(wr, 12, below ? Amber : Dim, below, 0, 4, 0, 0));
            }
            else
            {
                // Without an ATM bracket the card falls back to cut, win and hard-stop rows. Their
                // notes say whether the numbers come from history or defaults.
                p.Children.Add(Row("Cut if wrong", plan.Cut, plan.CutPts, Amber, s.CutFromHistory ? "your average loss" : "default"));
                p.Children.Add(Row("Typical win", plan.Win, plan.WinPts, Green, s.CutFromHistory ? "your average win" : "default"));
                p.Children.Add(Row("Hard stop", plan.Stop, plan.StopPts, Red, "$" + (plan.StopPts * 2).ToString("0") + " MNQ / $" + (plan.StopPts * 20).ToString("0") + " NQ"));
                p.Children.Add(Lbl("Set your ATM bracket (config: bracket.stopTicks / targetTicks) to see target, stop and the win rate it needs.", 11, Dim, false, 0, 4, 0, 0));
            }

            var reach = new List<string>();
            // Pairs each past reach price with ReachHit at the same index.
            for (int i = 0; i < plan.ReachPx.Length; i++)
                reach.Add(plan.ReachPx[i].ToString("0.00") + " (" + plan.ReachHit[i] + ")");
            // A failing filter set adds a red warning but still shows the plan.
            if (!plan.FiltersPass)
                p.Children.Add(Lbl("Confluence filters not met - wait for them before using this plan.",
                    12, Red, true, 0, 4, 0, 0));
            if (plan.Turning)
                p.Children.Add(Lbl(s.TurningCounter
                        ? "Counter-trend: against the old 5m trend - smaller size, take the quick win."
                        : "Two-way: no entry on the counter side until the 5m regime confirms it.",
                    12, Amber, false, 0, 4, 0, 0));
            p.Children.Add(Lbl("Your past reach: " + string.Join("   ", reach), 12, Dim, false, 0, 6, 0, 0));
            return CardBox(p);
        }

        // Clickable confluence chip: flips WHETHER the filter can block the
        // alert/plan. Pass status is always shown.
        private UIElement FilterPill(TelteRio.Core.FilterCheck k)
        {
            // Filters switched off use card colors. Filters switched on are green when passing and
            // red when failing.
            Brush bg = !k.On ? Card : (k.Pass ? Green : Red);
            Brush fg = !k.On ? Dim : (k.Pass ? Black : Txt);
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = (k.On ? "ON  " : "off  ") + k.Name + "  " + k.Value + (k.Pass ? "  ✓" : "  ✗"),
                FontFamily = Mono, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = fg });
            body.Children.Add(new TextBlock { Text = "needs " + k.Rule, FontFamily = Ui, FontSize = 11, Foreground = fg, Opacity = 0.8 });
            var pill = new Border { Child = body, Background = bg,
                BorderBrush = k.On ? bg : CardEdge, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = k.Note };
            // The name and the flipped state are captured now, so a click sends the opposite of
            // what this tick showed and then refreshes.
            string name = k.Name;
            bool next = !k.On;
            pill.MouseLeftButtonUp += (o, ev) =>
            {
                var coach = DragonTradeCoach.Instance;
                if (coach != null) coach.SetFilter(name, next);
                OnRefresh(null, EventArgs.Empty);
            };
            return pill;
        }

        /// <summary>
        /// Four columns: label, price in the row's color, distance in points, and a wrapping note.
        /// '0.##' drops trailing zeros, e.g. 12.50 shows '12.5 pts'.
        /// </summary>
        private UIElement Row(string name, double price, double pts, Brush color, string note)
        {
            var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var n = new TextBlock { Text = name, FontFamily = Ui, FontSize = 13, Foreground = Dim, VerticalAlignment = VerticalAlignment.Center };
            var v = new TextBlock { Text = price.ToString("0.00"), FontFamily = Mono, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = color, VerticalAlignment = VerticalAlignment.Center };
            var d = new TextBlock { Text = pts.ToString("0.##") + " pts", FontFamily = Mono, FontSize = 13, Foreground = color, VerticalAlignment = VerticalAlignment.Center };
            var t = new TextBlock { Text = note, FontFamily = Ui, FontSize = 12, Foreground = Dim, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(n, 0);
            Grid.SetColumn(v, 1);
            Grid.SetColumn(d, 2);
            Grid.SetColumn(t, 3);
            g.Children.Add(n);
            g.Children.Add(v);
            g.Children.Add(d);
            g.Children.Add(t);
            return g;
        }

        private Border AccountsCard(CoachSnapshot s)
        {
            var p = new StackPanel();
            p.Children.Add(Lbl("ACCOUNTS  (click a row to make it active)", 12, Dim, true, 0, 0, 0, 6));
            foreach (var a in s.Accounts)
            {
                var rowp = new StackPanel { Orientation = Orientation.Horizontal };
                // The arrow and the highlighted background mark the active account.
                rowp.Children.Add(new TextBlock { Text = a.Active ? "▶" : "", Width = 18, Foreground = Accent, FontSize = 12 });
                rowp.Children.Add(new TextBlock { Text = a.Name, Width = 210, FontFamily = Mono, FontSize = 13, Foreground = Txt });
                rowp.Children.Add(new TextBlock { Text = a.Group, Width = 75, FontFamily = Ui, FontSize = 13, Foreground = Dim });
                rowp.Children.Add(new TextBlock { Text = a.Enforce ? "ENF" : "", Width = 34, FontFamily = Mono,
                    FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Red,
                    ToolTip = a.Enforce ? "Enforce mode on: locked entries are cancelled, daily loss flattens" : null });
                // The custom format adds a sign and thousands separators and prints zero as
                // '0.00', e.g. -1234.5 shows '-1,234.50'.
                rowp.Children.Add(new TextBlock { Text = a.DayPnl.ToString("+#,##0.00;-#,##0.00;0.00"), Width = 100, FontFamily = Mono, FontSize = 13, Foreground = a.DayPnl > 0 ? Green : (a.DayPnl < 0 ? Red : Txt), TextAlignment = TextAlignment.Right });
                rowp.Children.Add(new TextBlock { Text = "  / -" + a.Limit.ToString("0"), Width = 70, FontFamily = Mono, FontSize = 12, Foreground = Dim });
                // Tag colors: OK green, NOT CONNECTED gray, BANKED and STEP BACK amber, everything
                // else red. The LOCK forms of banked, step back and cool-down are then switched to
                // amber.
                Brush tagBrush = a.Tag == "OK" ? Green : (a.Tag == "NOT CONNECTED" ? Gray
                    : (a.Tag == "BANKED" || a.Tag == "STEP BACK" ? Amber : Red));
                if (a.Tag == "LOCK: BANKED" || a.Tag == "LOCK: STEP BACK" || a.Tag == "LOCK: COOL-DOWN") tagBrush = Amber;
                var tagPill = Pill(a.Tag, tagBrush, a.Tag == "OK" || a.Tag == "BANKED" || a.Tag == "STEP BACK" ? Black : Txt, 11);
                tagPill.Width = 140;
                // Amber fills always get black text, overriding the light text picked for the LOCK
                // tags.
                if (tagBrush == Amber) ((TextBlock)tagPill.Child).Foreground = Black;
                rowp.Children.Add(tagPill);
                rowp.Children.Add(new TextBlock { Text = a.Stats, Width = 230, FontFamily = Mono, FontSize = 12, Foreground = Dim, Margin = new Thickness(10, 0, 0, 0) });
                rowp.Children.Add(new TextBlock { Text = a.Position, FontFamily = Mono, FontSize = 12, Foreground = Txt, Margin = new Thickness(6, 0, 0, 0) });
                var rowb = new Border { Child = rowp, Padding = new Thickness(6, 4, 6, 4),
                    CornerRadius = new CornerRadius(4), Cursor = System.Windows.Input.Cursors.Hand,
                    Background = a.Active ? ActiveRow : Card, ToolTip = "Make " + a.Name + " the active account" };
                // Copied per iteration, so each row's click sets its own account before the
                // refresh.
                string name = a.Name;
                rowb.MouseLeftButtonUp += (o, ev) =>
                {
                    var coach = DragonTradeCoach.Instance;
                    if (coach != null) coach.SetActiveAccount(name);
                    OnRefresh(null, EventArgs.Empty);
                };
                p.Children.Add(rowb);
            }
            var card = CardBox(p);
            card.Margin = new Thickness(0, 10, 0, 0);
            return card;
        }

        private UIElement Footer(CoachSnapshot s)
        {
            var p = new StackPanel { Margin = new Thickness(2, 8, 0, 0) };
            // The last alert is shown amber when there is one, '-' otherwise.
            p.Children.Add(Lbl("Last shadow alert: " + (s.LastAlert.Length > 0 ? s.LastAlert : "-"), 12, s.LastAlert.Length > 0 ? Amber : Dim, false));
            if (!string.IsNullOrEmpty(s.LogProblem))
                p.Children.Add(Lbl("LOG PROBLEM: " + s.LogProblem, 12, Red, true));
            p.Children.Add(Lbl("Logs: " + s.LogsDir, 11, Dim, false));
            return p;
        }

        /// <summary>
        /// Shared label factory, internal so other windows can use it. Margins default to zero and
        /// text always wraps.
        /// </summary>
        internal static TextBlock Lbl(string text, double size, Brush color, bool bold,
            double l = 0, double t = 0, double r = 0, double b = 0)
        {
            return new TextBlock { Text = text, FontFamily = Ui, FontSize = size, Foreground = color,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(l, t, r, b), TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Rounded chip with a single TextBlock child, which UpdateModePill and AccountsCard reach
        /// through Child.
        /// </summary>
        internal static Border Pill(string text, Brush bg, Brush fg, double size)
        {
            return new Border
            {
                Background = bg, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 2, 9, 2), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontFamily = Ui, FontSize = size, FontWeight = FontWeights.Bold,
                    Foreground = fg, TextAlignment = TextAlignment.Center }
            };
        }

        /// <summary>
        /// Small name above a large monospace value, used for the market stats row.
        /// </summary>
        private static UIElement Stat(string name, string value)
        {
            return new StackPanel
            {
                Margin = new Thickness(0, 0, 22, 0),
                Children =
                {
                    new TextBlock { Text = name, FontFamily = Ui, FontSize = 11, Foreground = Dim },
                    new TextBlock { Text = value, FontFamily = Mono, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Txt }
                }
            };
        }

        /// <summary>
        /// Common card frame for the market, plan and accounts cards.
        /// </summary>
        private static Border CardBox(UIElement child)
        {
            return new Border
            {
                Background = Card, BorderBrush = CardEdge, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 12), Child = child
            };
        }

        // Images come from the TelteRio folder under the user data folder.
        private static System.Windows.Media.ImageSource LoadImage(string file)
        {
            try
            {
                string path = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "TelteRio", file);
                // A missing file returns null. Any load error is swallowed the same way by the
                // catch.
                if (!System.IO.File.Exists(path)) return null;
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze
                // then makes the image read-only.
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch { return null; }
        }

        // ---- Account combo (top bar) -------------------------------------
        // The combobox sets the add-on's ACTIVE ACCOUNT. The first item is
        // the "stop following" entry.

        private void FillAccounts()
        {
            var coach = DragonTradeCoach.Instance;
            // Raised through the whole refill, so the selection changes from Clear and Add never
            // reach OnAccountPicked as a pick.
            syncingBox = true;
            accountBox.Items.Clear();
            accountBox.Items.Add(NoneItem);
            if (coach != null)
                foreach (var name in coach.AccountNames)
                    accountBox.Items.Add(name);
            syncingBox = false;
        }

        private void SyncBox(string active)
        {
            if (accountBox.IsDropDownOpen) return;   // don't yank the list under the user
            // An empty active account selects the none item.
            string want = string.IsNullOrEmpty(active) ? NoneItem : active;
            // Skips work when the wanted item is already selected, so the combo is not touched
            // every second.
            if (object.Equals(accountBox.SelectedItem, want)) return;
            syncingBox = true;
            if (!accountBox.Items.Contains(want))    // show a pick that isn't in the list yet
                accountBox.Items.Add(want);
            accountBox.SelectedItem = want;
            syncingBox = false;
        }

        private void OnAccountPicked(object sender, SelectionChangedEventArgs e)
        {
            if (syncingBox) return;                  // programmatic fill/sync, not a user pick
            var coach = DragonTradeCoach.Instance;
            string pick = accountBox.SelectedItem as string;
            if (coach == null || pick == null) return;
            // The none item becomes an empty name, which clears the coach's active account.
            coach.SetActiveAccount(pick == NoneItem ? "" : pick);
        }
    }
}
