/*
 * The add-on itself. NinjaTrader creates it and walks it through SetDefaults, Configure, Active and
 * Terminated. At Active it becomes Instance and starts: config.json through CoachConfig.Load, the
 * watched accounts attached, the 5-minute regime bars and the 1-minute baseline bars requested,
 * today's day state rebuilt from the trade log, calibration run and the stored licence checked. A
 * one-second timer runs the time-based checks, and every bar or account event runs them too.
 * Executions become positions per account and instrument, fills and trade logs, shadow-rule alerts
 * and day state; enforce mode acts on locked accounts only while licensed or in lock grace. The
 * windows and the chart read Snapshot and Zones. One lock guards all state, since NinjaTrader
 * raises bar and account events on other threads and the windows read on the UI thread.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

using TelteRio.Core;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Every public setter locks sync, changes the live config and writes config.json through Save;
	/// it returns null on success or a message the window can show. Internal methods that take an
	/// account name lock too, then call the private overload that takes a Watched.
	/// </summary>
	public class DragonTradeCoach : AddOnBase
	{
		/// <summary>
		/// Set at Active and cleared at Terminated only while it still points here. RunChecks
		/// returns at once when Instance is another object, so a leftover timer tick from an older
		/// coach does nothing.
		/// </summary>
		public static DragonTradeCoach Instance;

		/// <summary>
		/// The Windows id for US Eastern time; converting through TimeZoneInfo applies daylight
		/// saving, so every ET time here is local Eastern clock time.
		/// </summary>
		private static readonly TimeZoneInfo Et = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		/// <summary>
		/// The column order must match the row LogFill builds, field for field.
		/// </summary>
		private const string FillsHeader = "time_et,account,instrument,kind,side,qty,price,position_after,source,entry_dist_atr,regime,filters_on,filters_pass";
		/// <summary>
		/// RebuildDays reads these columns by position: index 3 is the account and index 19 the
		/// notes. Moving a column breaks the daily-loss lock restore after a restart.
		/// </summary>
		private const string TradesHeader = "entry_time_et,exit_time_et,trading_day,account,side,source,instrument,entry_price,exit_price,pnl_pts,adds_to_loser,max_qty,pnl_gross,alignment,entry_dist_atr,mae_pts,mfe_pts,regime,rules,notes";
		/// <summary>
		/// Flatten writes this into a trade's notes when EnforceDay closes it. RebuildDays matches
		/// the exact text in today's trade log to bring the lock back, so both sides must use this
		/// constant.
		/// </summary>
		private const string DailyLossNote = "flattened: daily loss";
		/// <summary>
		/// CloseTrade writes the rows and Calibrate reads them back through Calibrator.ParseImport.
		/// </summary>
		private const string OutcomesHeader = "entry_time,account,side,pnl_pts,mae_pts,mfe_pts,dist_atr";

		/// <summary>
		/// Guards every field below. Monitor locks are re-entrant, so Restart calling Start, or
		/// Zones calling Snapshot, can take it again on the same thread without deadlocking.
		/// </summary>
		private readonly object sync = new object();
		/// <summary>
		/// Start replaces it from config.json. StartMarketData, RunBaseline and Calibrate then
		/// write derived values onto its Prompts, which is why Save reloads the file rather than
		/// writing this object whole.
		/// </summary>
		private CoachConfig config = CoachConfig.Defaults();
		/// <summary>
		/// One entry per distinct configured account, in config order; only AttachAccounts rebuilds
		/// it.
		/// </summary>
		private readonly List<Watched> watched = new List<Watched>();
		/// <summary>
		/// StartMarketData replaces it, so a restart warms the regime up from scratch.
		/// </summary>
		private RegimeEngine regime = new RegimeEngine();
		private Instrument regimeInstrument;
		private BarsRequest regimeBars, baselineBars;
		/// <summary>
		/// Number of bars of regimeBars already handed to the engine, so each bar goes in once
		/// however many updates arrive.
		/// </summary>
		private int regimeFed;
		/// <summary>
		/// Close of the newest 5m bar, which may still be forming. It stays 0 until bars arrive,
		/// and LastPriceFor and OpenPnl treat 0 as no price, which gives zero open P&amp;L.
		/// </summary>
		private double lastPrice;
		/// <summary>
		/// Null until the 1m baseline request answers; Snapshot and SetBracket check for null.
		/// </summary>
		private BaselineResult baseline;
		/// <summary>
		/// The prompt from the previous Snapshot, handed back to PromptEngine.Evaluate on the next
		/// one.
		/// </summary>
		private Prompt lastPrompt;
		/// <summary>
		/// An empty activeAccount means none is chosen. logProblem keeps the latest file error for
		/// the window; nothing clears it.
		/// </summary>
		private string lastPlanSide = "", activeAccount = "", lastEntryAccount = "", lastAlert = "", logProblem;
		/// <summary>
		/// activeFromUi is true when the trader picked the active account and false when the first
		/// manual fill picked it.
		/// </summary>
		private bool activeFromUi, cutFromHistory;
		/// <summary>
		/// -1 means there are too few personal samples in the zone bucket to show a rate.
		/// </summary>
		private double personalZoneWin = -1;
		private string calibrationLine = "";
		/// <summary>
		/// A System.Threading.Timer; its ticks run on pool threads, so RunChecks takes the lock
		/// itself.
		/// </summary>
		private Timer timer;
		private NTMenuItem coachMenuItem, newMenu;
		/// <summary>
		/// True once the menu has opened the window, so Terminated saves its bounds only then.
		/// </summary>
		private bool windowOpened;
		/// <summary>
		/// CheckLicense fills Valid, Why, Plan, Message and DaysLeft from the server answer.
		/// </summary>
		private readonly LicenseView license = new LicenseView { Required = true };
		/// <summary>
		/// MinValue makes the first check in RunChecks due at once. licenseValidDay is the trading
		/// day the licence last came back valid, which LockGrace compares with today.
		/// </summary>
		private DateTime licenseCheckedEt = DateTime.MinValue, licenseValidDay = DateTime.MinValue;

		// One watched account: its settings, NinjaTrader's account, day state, open positions and
		// lock timers.
		private class Watched
		{
			/// <summary>
			/// Replaced with the current entry on each AttachAccounts, so edits to limits reach the
			/// live account.
			/// </summary>
			public AccountConfig Config;
			/// <summary>
			/// Null when the platform has no account by that name; every acting path checks for
			/// this.
			/// </summary>
			public Account Account;
			public DayState Day = new DayState();
			/// <summary>
			/// Keyed by Instrument.FullName, so each account holds at most one tracked position per
			/// contract.
			/// </summary>
			public readonly Dictionary<string, OpenTrade> Positions = new Dictionary<string, OpenTrade>();
			/// <summary>
			/// Set on entries and reversals but not adds; R-rule timers measure from it.
			/// </summary>
			public DateTime? LastEntryEt;
			/// <summary>
			/// Set by the daily-loss lock. RunChecks clears it once the clock passes it, and
			/// ResetLocks clears it on practice accounts.
			/// </summary>
			public DateTime? LockedUntilEt;
		}

		// One position on one instrument, from its opening fill to flat.
		private class OpenTrade
		{
			/// <summary>
			/// Compared by reference with regimeInstrument to decide which positions follow the 5m
			/// price.
			/// </summary>
			public Instrument Instrument;
			/// <summary>
			/// A non-empty Notes also means a flatten was already sent; see Flatten.
			/// </summary>
			public string Source = "", Alignment = "", Regime = "", Notes = "";
			public readonly List<string> Rules = new List<string>();
			/// <summary>
			/// Qty is signed: positive long, negative short. EnteredQty and ExitedQty are totals,
			/// so the average entry and exit prices can be worked out at close.
			/// </summary>
			public int Qty, MaxQty, AddsToLoser, EnteredQty, ExitedQty;
			/// <summary>
			/// Avg is the average price of the quantity still open. Realized is in currency; Mae
			/// and Mfe are the worst and best moves in points, both never below 0.
			/// </summary>
			public double Avg, EntryValue, ExitValue, Realized, PointValue, Mae, Mfe;
			/// <summary>
			/// Null when no live regime applied at the opening fill.
			/// </summary>
			public double? DistAtr;
			public DateTime EntryEt;
			/// <summary>
			/// The side of the opening fill; after a reversal the new trade carries the new side.
			/// </summary>
			public bool Long;
		}

		/// <summary>
		/// Configure needs nothing here; Host and NinjaTrader still pass through it before Active.
		/// </summary>
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Name = "Dragon Trade Coach";
				Description = "Live 5m regime coach, account rules and day limits";
			}
			else if (State == State.Active)
			{
				Instance = this;
				Start();
				// Starts only after Start has loaded everything. The first tick comes one second
				// later and then every second.
				timer = new Timer(o => RunChecks(), null, 1000, 1000);
			}
			else if (State == State.Terminated)
			{
				// The timer goes first so no new ticks begin. A tick that still runs after
				// Instance is cleared returns at the Instance check in RunChecks.
				if (timer != null) timer.Dispose();
				timer = null;
				// Stop walks watched and disposes the bar requests whose callbacks check the same
				// fields under this lock.
				lock (sync) Stop();
				// Saves the last known window position only if this coach ever opened the window.
				if (windowOpened) SaveWindowBounds();
				// Only cleared while it is still this coach, so a newer instance that has already
				// taken over is left alone.
				if (Instance == this) Instance = null;
			}
		}

		// ---------- Control Center menu and the window ----------

		protected override void OnWindowCreated(Window window)
		{
			// Only the Control Center gets a menu entry; every other window is ignored.
			ControlCenter cc = window as ControlCenter;
			if (cc == null) return;
			// The New menu is found by its automation name; if it is missing, no menu entry is
			// added.
			newMenu = cc.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
			if (newMenu == null) return;
			// TryFindResource gives null when the style is absent, and the item then keeps the
			// default style.
			coachMenuItem = new NTMenuItem { Header = "Dragon Trade Coach", Style = Application.Current.TryFindResource("MainMenuItem") as Style };
			coachMenuItem.Click += OnMenuItemClick;
			newMenu.Items.Add(coachMenuItem);
		}

		protected override void OnWindowDestroyed(Window window)
		{
			// Only acts when the Control Center closes and an item was added, so the next Control
			// Center gets a fresh item with one click handler.
			if (coachMenuItem == null || !(window is ControlCenter)) return;
			if (newMenu != null && newMenu.Items.Contains(coachMenuItem)) newMenu.Items.Remove(coachMenuItem);
			coachMenuItem.Click -= OnMenuItemClick;
			coachMenuItem = null;
		}

		private void OnMenuItemClick(object sender, RoutedEventArgs e)
		{
			// Marks that bounds must be saved at Terminated.
			windowOpened = true;
			var w = new TelteRioWindow();
			// The saved position is "L,T,W,H"; a missing or broken file keeps the window's own size.
			try
			{
				// Example: "100,50,900,700" gives Left 100, Top 50, Width 900 and Height 700. If a
				// later value fails to parse, the fields already set keep their new values.
				string[] b = File.ReadAllText(Path.Combine(DataDir, "window.txt")).Trim().Split(',');
				if (b.Length == 4)
				{
					w.Left = double.Parse(b[0], Inv); w.Top = double.Parse(b[1], Inv);
					w.Width = double.Parse(b[2], Inv); w.Height = double.Parse(b[3], Inv);
				}
			}
			catch (Exception) { }
			// On close the window's own Bounds string is written; WriteBounds skips an empty one.
			w.Closed += (o, ev) => WriteBounds(w.Bounds);
			w.Show();
		}

		/// <summary>
		/// At Terminated, takes the Bounds of the last open window in OpenWindows order that has
		/// any, and writes nothing when none does.
		/// </summary>
		private void SaveWindowBounds()
		{
			string bounds = null;
			// OpenWindows is shared with the UI thread, so it is locked while it is read.
			lock (TelteRioWindow.OpenWindows)
				foreach (TelteRioWindow w in TelteRioWindow.OpenWindows)
					if (!string.IsNullOrEmpty(w.Bounds)) bounds = w.Bounds;
			WriteBounds(bounds);
		}

		private void WriteBounds(string bounds)
		{
			// An empty or null value would overwrite a good file, so it is skipped.
			if (string.IsNullOrEmpty(bounds)) return;
			try { File.WriteAllText(Path.Combine(DataDir, "window.txt"), bounds); }
			catch (Exception e) { Print("Dragon Trade Coach: window position not saved: " + e.Message); }
		}

		// ---------- Start, stop, restart ----------

		public string DataDir { get { return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "TelteRio"); } }
		private string LogsDir { get { return Path.Combine(DataDir, "logs"); } }

		/// <summary>
		/// A copied list, so callers can enumerate it without holding the lock.
		/// </summary>
		public IEnumerable<string> AccountNames
		{
			get { lock (sync) return config.Accounts.Select(a => a.Name).ToList(); }
		}

		/// <summary>
		/// Prefix test, ignoring case, on both name and group. Example: name "Sim101" or group
		/// "Playback Accounts" gives true; a null or empty name and group give false.
		/// </summary>
		public static bool IsPracticeAccount(string name, string group)
		{
			Func<string, bool> practice = s => !string.IsNullOrEmpty(s) &&
				(s.StartsWith("Sim", StringComparison.OrdinalIgnoreCase) || s.StartsWith("Playback", StringComparison.OrdinalIgnoreCase));
			return practice(name) || practice(group);
		}

		// Open positions stay: they are in no log.
		public void Restart()
		{
			// Start reloads config.json and reattaches accounts, which keeps the Watched objects
			// of staying accounts. RebuildDays then resets every account's day state from today's
			// log.
			lock (sync)
			{
				StopMarketData();
				Start();
				// The active account is dropped when the new config no longer watches it.
				if (WatchedFor(activeAccount) == null) { activeAccount = ""; activeFromUi = false; }
			}
		}

		/// <summary>
		/// Order matters. Config first, then accounts, because RebuildDays walks watched. Market
		/// data before Calibrate, since StartMarketData clears the baseline that Calibrate reads;
		/// RunBaseline calibrates again once the 1m bars arrive.
		/// </summary>
		private void Start()
		{
			lock (sync)
			{
				var warnings = new List<string>();
				config = CoachConfig.Load(Path.Combine(DataDir, "config.json"), warnings);
				// Load gathers its warnings in the list and this prints each one.
				foreach (string w in warnings) Print("Dragon Trade Coach config: " + w);
				AttachAccounts();
				RebuildDays(watched);
				StartMarketData();
				Calibrate();
				license.Key = LoadKey();
				// A server check runs only when a key is stored; without one the licence stays not
				// valid.
				if (license.Key.Length > 0) CheckLicense("check", license.Key);
				Print(string.Format("Dragon Trade Coach started: {0} on {1}, watching {2}", config.RegimeInstrument,
					config.TradingHours, string.Join(", ", config.Accounts.Select(a => a.Name))));
			}
		}

		private void Stop()
		{
			// Unhooks every account event before the list is dropped, so no handler stays attached
			// to a platform account.
			foreach (Watched w in watched) Detach(w);
			watched.Clear();
			StopMarketData();
		}

		private void StopMarketData()
		{
			// Update is unhooked before Dispose. Nulling the fields makes the Request callbacks
			// drop late answers through their r == field checks.
			if (regimeBars != null) { regimeBars.Update -= OnRegimeUpdate; regimeBars.Dispose(); regimeBars = null; }
			if (baselineBars != null) { baselineBars.Dispose(); baselineBars = null; }
		}

		// An account that stays watched keeps its positions, day state and locks.
		private void AttachAccounts()
		{
			// Existing Watched objects are kept aside so a staying account keeps its positions,
			// day state and locks.
			List<Watched> before = watched.ToList();
			// Every account is unhooked first, so a reattached account is never subscribed twice.
			foreach (Watched w in watched) Detach(w);
			watched.Clear();
			foreach (AccountConfig a in config.Accounts)
			{
				// The new entry is already in watched, so it is skipped; the first listing wins.
				if (WatchedFor(a.Name) != null) continue;   // the same account listed twice
				// Matched on the normalized name, ignoring case. A fresh Watched starts with an
				// empty day and no positions.
				var w = before.FirstOrDefault(o => string.Equals(CoachConfig.Norm(o.Config.Name), CoachConfig.Norm(a.Name), StringComparison.OrdinalIgnoreCase)) ?? new Watched();
				w.Config = a;
				// Account.All is a shared platform collection, so it is locked while it is
				// searched.
				lock (Account.All)
					w.Account = Account.All.FirstOrDefault(x => string.Equals(CoachConfig.Norm(x.Name), CoachConfig.Norm(a.Name), StringComparison.OrdinalIgnoreCase));
				if (w.Account != null)
				{
					w.Account.ExecutionUpdate += OnExecutionUpdate;
					w.Account.OrderUpdate += OnOrderUpdate;
				}
				else Print("Dragon Trade Coach: account " + a.Name + " not found; shown as NOT CONNECTED");
				watched.Add(w);
			}
		}

		private void Detach(Watched w)
		{
			if (w.Account == null) return;
			w.Account.ExecutionUpdate -= OnExecutionUpdate;
			w.Account.OrderUpdate -= OnOrderUpdate;
		}

		// Today's counters from today's trade log; positions open now start again from the next fill.
		private void RebuildDays(IEnumerable<Watched> which)
		{
			// Trading day of the host clock; the log is trades_ followed by that day as yyyyMMdd.
			DateTime day = DayState.TradingDayOf(NowEt());
			string path = Path.Combine(LogsDir, "trades_" + day.ToString("yyyyMMdd", Inv) + ".csv");
			Dictionary<string, DayState> days = new Dictionary<string, DayState>();
			string[] lines = new string[0];
			// A missing or unreadable log leaves days empty and lines empty, so every account
			// starts with a new DayState and no lock.
			try { if (File.Exists(path)) days = DayState.Rebuild(lines = File.ReadAllLines(path), day); }
			catch (Exception e) { logProblem = "trade log not read: " + e.Message; }
			foreach (Watched w in which)
			{
				DayState d;
				// Looked up by the exact configured name, the key Rebuild builds from the log's
				// account column.
				w.Day = days.TryGetValue(w.Config.Name, out d) ? d : new DayState();
				w.Day.RollIfNeeded(NowEt());
				// A daily-loss lock holds until 18:00 ET through a restart.
				if (lines.Select(l => l.Split(',')).Any(f => f.Length > 19 && f[3] == w.Config.Name && f[19] == DailyLossNote))
					w.LockedUntilEt = day.AddHours(18);
			}
		}

		// ---------- Market data ----------

		private static DateTime ToEt(DateTime t)
		{
			// The value's Kind is cleared so ConvertTime uses the platform's display time zone
			// from GeneralOptions as the source, whatever Kind it carried.
			return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(t, DateTimeKind.Unspecified), NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo, Et);
		}

		/// <summary>
		/// Every "now" in the coach passes through here, so whoever sets Globals.Now, such as Host,
		/// drives all time checks.
		/// </summary>
		private static DateTime NowEt() { return ToEt(NinjaTrader.Core.Globals.Now); }

		private void StartMarketData()
		{
			// Fresh engine each start, so a restart warms up from zero.
			regime = new RegimeEngine { ZoneAtr = config.Prompts.ExtendedAtr };
			regimeFed = 0;
			baseline = null;
			// Baseline values are blanked until RunBaseline supplies new ones; -1 means no win
			// rate.
			config.Prompts.BaselineLine = "";
			config.Prompts.BaselineWinRate = -1;
			regimeInstrument = Instrument.GetInstrument(config.RegimeInstrument);
			// With an unknown instrument there are no bars, no baseline and no regime, and the
			// rest of the coach runs without market data.
			if (regimeInstrument == null) { Print("Dragon Trade Coach: unknown instrument " + config.RegimeInstrument); return; }
			config.Prompts.PointValue = regimeInstrument.MasterInstrument.PointValue;
			TradingHours hours = TradingHours.Get(config.TradingHours);
			// WarmupBars counts 5m bars back from now.
			regimeBars = new BarsRequest(regimeInstrument, config.WarmupBars)
				{ BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 5 }, TradingHours = hours };
			regimeBars.Update += OnRegimeUpdate;
			regimeBars.Request((r, error, message) =>
			{
				if (error != ErrorCode.NoError) { Print("Dragon Trade Coach: 5m bars failed: " + message); return; }
				// An answer for a request that Restart has since replaced is ignored.
				lock (sync) if (r == regimeBars) FeedRegime(r);
			});
			// BaselineDays of 0 or less turns the baseline off; baseline stays null.
			if (config.BaselineDays <= 0) return;
			DateTime now = NinjaTrader.Core.Globals.Now;
			// 1m bars from BaselineDays before now up to now, in platform time.
			baselineBars = new BarsRequest(regimeInstrument, now.AddDays(-config.BaselineDays), now)
				{ BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 }, TradingHours = hours };
			baselineBars.Request((r, error, message) =>
			{
				if (error != ErrorCode.NoError) { Print("Dragon Trade Coach: 1m baseline bars failed: " + message); return; }
				lock (sync) if (r == baselineBars) RunBaseline(r.Bars);
			});
		}

		private void OnRegimeUpdate(object sender, BarsUpdateEventArgs e)
		{
			lock (sync)
			{
				BarsRequest r = sender as BarsRequest;
				// Ignores updates from a request other than the current one.
				if (r == null || r != regimeBars) return;
				FeedRegime(r);
				// Each bar update also runs the time checks, not just the one-second timer.
				RunChecks();
			}
		}

		// Every bar that has closed goes to the engine once; a gap starts the warm-up again.
		private void FeedRegime(BarsRequest r)
		{
			// Each call also moves excursions, using the newest close even when that bar is still
			// forming.
			Bars b = r.Bars;
			if (b == null || b.Count == 0) return;
			lastPrice = b.GetClose(b.Count - 1);
			foreach (Watched w in watched)
				foreach (OpenTrade t in w.Positions.Values)
					if (t.Instrument == regimeInstrument) Excursion(t, lastPrice);
			DateTime now = NinjaTrader.Core.Globals.Now;
			// Every bar before the last is closed and always fed. The last bar is fed only once
			// its stamp is at or before now; bars are stamped at their close. Example: Count 10
			// and regimeFed 8 feeds bar 8, and bar 9 only if its time has passed.
			while (regimeFed < b.Count && (regimeFed < b.Count - 1 || b.GetTime(regimeFed) <= now))
			{
				int i = regimeFed++;
				DateTime closeEt = ToEt(b.GetTime(i));
				// IsGap decides whether the space between the engine's last close and this one
				// breaks the series; when it does, the engine restarts before this bar.
				if (RegimeEngine.IsGap(regime.LastBarCloseEt, closeEt))
				{
					Print(string.Format(Inv, "Dragon Trade Coach: gap in 5m bars ({0:MM-dd HH:mm} to {1:MM-dd HH:mm}); warming up again", regime.LastBarCloseEt, closeEt));
					regime.Reset();
				}
				regime.AddBar(closeEt, b.GetOpen(i), b.GetHigh(i), b.GetLow(i), b.GetClose(i), b.GetVolume(i));
			}
		}

		// The baseline's bracket from the config: the ATR bracket, else the fixed ticks, else the
		// baseline's own fixed points.
		private BaselineSettings Baseline()
		{
			// StopAtr is used only in "atr" mode. Fixed ticks, when both are above 0, set the
			// points. Example: StopTicks 40, TargetTicks 80 and TickSize 0.25 give 10 and 20
			// points.
			PromptConfig p = config.Prompts;
			var s = new BaselineSettings
			{
				StopAtr = p.BracketMode == "atr" ? p.StopAtr : 0, TargetR = p.TargetR, Tick = p.TickSize,
				ZoneAtr = p.ExtendedAtr, ChaseAtr = p.ChaseAtr, EntryAtr = p.EntryAtr,
				WindowStartMin = config.Rules.WindowStartMin, WindowEndMin = config.Rules.WindowEndMin
			};
			if (p.StopTicks > 0 && p.TargetTicks > 0) { s.StopPts = p.StopTicks * p.TickSize; s.TargetPts = p.TargetTicks * p.TickSize; }
			return s;
		}

		private string BracketLabel()
		{
			BaselineSettings s = Baseline();
			// Example: StopAtr 1.5 and TargetR 2 give "stop 1.5 ATR, 2R"; otherwise StopPts 10 and
			// TargetPts 20 give "10/20 pts".
			return s.StopAtr > 0
				? string.Format(Inv, "stop {0:0.##} ATR, {1:0.##}R", s.StopAtr, s.TargetR)
				: string.Format(Inv, "{0:0.##}/{1:0.##} pts", s.StopPts, s.TargetPts);
		}

		/// <summary>
		/// Null bars give an empty list, which still runs and replaces the previous result.
		/// </summary>
		private void RunBaseline(Bars b)
		{
			var bars = new List<OhlcvBar>();
			for (int i = 0; b != null && i < b.Count; i++)
				bars.Add(new OhlcvBar { CloseEt = ToEt(b.GetTime(i)), O = b.GetOpen(i), H = b.GetHigh(i), L = b.GetLow(i), C = b.GetClose(i), V = b.GetVolume(i) });
			PromptConfig p = config.Prompts;
			BaselineSettings s = Baseline();
			baseline = MarketBaseline.Run(bars, s);
			p.BaselineLine = baseline.Summary(BracketLabel());
			// Fewer than 20 baseline trades give -1, so a thin sample is never used as a rate.
			p.BaselineWinRate = baseline.Trades >= 20 ? baseline.WinRate : -1;
			Print("Dragon Trade Coach: " + p.BaselineLine);
			// Calibrator.Apply takes the baseline, so the personal line is redone with it.
			Calibrate();
		}

		// Personal stats from the outcomes file, written back onto the prompt settings.
		private void Calibrate()
		{
			// With personal stats off, the prompt settings keep their configured values and
			// nothing is read.
			if (!config.UsePersonalStats)
			{
				cutFromHistory = false;
				personalZoneWin = -1;
				calibrationLine = "Personal stats off: using the default cut, win and notes.";
				return;
			}
			var lines = new List<string>();
			string path = Path.Combine(LogsDir, "outcomes.csv");
			// A missing file gives no lines and a read error is recorded; both give Calibrator an
			// empty sample.
			try { if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path)); }
			catch (Exception e) { logProblem = "outcomes not read: " + e.Message; }
			List<TradeSample> samples = Calibrator.ParseImport(lines);
			Calibrator.FillStreaks(samples);
			CalibratedStats stats = Calibrator.Compute(samples, config.Prompts);
			calibrationLine = Calibrator.Apply(stats, baseline, BracketLabel(), config.Prompts);
			cutFromHistory = stats.Ready;
			// A zone win rate is shown only when the stats are ready and the zone bucket has at
			// least MinBucket trades.
			personalZoneWin = stats.Ready && stats.Zone.N >= Calibrator.MinBucket ? stats.Zone.WinRate : -1;
		}

		// ---------- Accounts and trades ----------

		private Watched WatchedFor(Account a)
		{
			// Matched by reference to the platform Account that raised the event.
			return a == null ? null : watched.FirstOrDefault(w => w.Account == a);
		}

		private Watched WatchedFor(string name)
		{
			// Matched on the normalized name, ignoring case, so window and log spellings map to
			// the configured account.
			return watched.FirstOrDefault(w => string.Equals(CoachConfig.Norm(w.Config.Name), CoachConfig.Norm(name), StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Example: flat opens on either side; long 2 with a buy opens (an add); long 2 with a sell
		/// does not; short 1 with a sell opens.
		/// </summary>
		private static bool Opens(int position, bool buy) { return position == 0 || (position > 0) == buy; }

		private void OnOrderUpdate(object sender, OrderEventArgs e)
		{
			lock (sync)
			{
				Watched w = WatchedFor(sender as Account);
				// Only the Submitted state is acted on, so each order is judged once, as it is
				// sent.
				if (w == null || e.Order == null || e.OrderState != OrderState.Submitted) return;
				if (EnforceActs(w)) EnforceOrder(w, e.Order);
			}
		}

		// Enforce mode is licensed: the one gate in front of the acting code below. It acts on an
		// enforced account only while the licence is valid or in lock grace.
		private bool EnforceActs(Watched w)
		{
			// Enforce must be on for the account; licence validity or lock grace is the second
			// condition.
			return w.Config.Enforce && (license.Valid || LockGrace());
		}

		// Cancels a new entry or add while locked, or an add to a loser past the allowed count.
		// Orders that only reduce the position are never touched.
		internal bool EnforceOrder(string account, Order order)
		{
			// For callers outside the event handlers; an unknown account gives false.
			lock (sync) { Watched w = WatchedFor(account); return w != null && EnforceOrder(w, order); }
		}

		private bool EnforceOrder(Watched w, Order order)
		{
			// Copier orders are never cancelled, and there is nothing to cancel through without a
			// platform account.
			if (w.Account == null || config.ClassifyOrderName(order.Name) == "copier") return false;
			OpenTrade t;
			// t stays null when the coach tracks no position there; the add-to-loser test then
			// cannot fire.
			w.Positions.TryGetValue(order.Instrument.FullName, out t);
			// Whether the order opens is read from NinjaTrader's own position, which also holds a
			// position opened before the coach started.
			Position real;
			lock (w.Account.Positions) real = w.Account.Positions.FirstOrDefault(p => p.Instrument == order.Instrument);
			// Signed like OpenTrade.Qty: short quantities are negative.
			int pos = real == null ? 0 : real.MarketPosition == MarketPosition.Short ? -real.Quantity : real.Quantity;
			// Reducing or closing orders return here untouched.
			if (!Opens(pos, order.IsLong)) return false;
			string tag = Tag(w, NowEt());
			string why = null;
			// A lock wins first. An add is blocked only when the tracked position shows a loss at
			// the last price and this add would pass the limit. Example: MaxAddsToLoser 1 and
			// AddsToLoser 1 give 2 > 1, so it is cancelled; AddsToLoser 0 passes. With no price,
			// open P&L is 0 and nothing is blocked.
			if (tag.StartsWith("LOCK:") && config.Enforce.CancelEntries) why = tag;
			else if (t != null && config.Enforce.BlockAddToLoser && OpenPnl(t, LastPriceFor(t.Instrument)) < 0
				&& t.AddsToLoser + 1 > config.Rules.MaxAddsToLoser)
				why = "add to a loser past " + config.Rules.MaxAddsToLoser;
			if (why == null) return false;
			Print(string.Format("Dragon Trade Coach ENFORCE: cancelled {0} {1} {2} on {3} ({4})", order.OrderAction, order.Quantity, order.Instrument.FullName, w.Config.Name, why));
			// The cancel goes through the same account the order was submitted on.
			w.Account.Cancel(new[] { order });
			return true;
		}

		// The regime's last price serves the instruments it applies to (NQ and MNQ move together).
		private double LastPriceFor(Instrument i) { return AppliesTo(i) && lastPrice > 0 ? lastPrice : 0; }

		private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
		{
			lock (sync)
			{
				Watched w = WatchedFor(sender as Account);
				if (w == null || e.Execution == null) return;
				// Read before the fill changes state, so the lock in force when the order filled
				// decides.
				bool lockedBefore = Tag(w, NowEt()).StartsWith("LOCK:");
				bool opened = OnFill(w, e.Execution);
				// Only an opening fill on an account locked beforehand is flattened; closing fills
				// and copier fills return false from OnFill.
				if (opened && lockedBefore && EnforceActs(w)) EnforceLockedFill(w, e.Execution.Instrument);
				// Every fill also reruns the time checks, so a daily-loss breach is caught on the
				// fill itself.
				RunChecks();
			}
		}

		// An entry that filled while the account was locked is flattened at once.
		internal void EnforceLockedFill(string account, Instrument instrument)
		{
			// An unknown account does nothing.
			lock (sync) { Watched w = WatchedFor(account); if (w != null) EnforceLockedFill(w, instrument); }
		}

		private void EnforceLockedFill(Watched w, Instrument instrument)
		{
			// With FlattenLockedFills off, the fill is kept and only shadow rules see it.
			if (!config.Enforce.FlattenLockedFills) return;
			Print("Dragon Trade Coach ENFORCE: entry filled while " + w.Config.Name + " is locked; flattening " + instrument.FullName);
			Flatten(w, instrument, "ENFORCED");
		}

		// Closes the position; the trade's notes say why.
		private void Flatten(Watched w, Instrument instrument, string notes)
		{
			OpenTrade t;
			// A tracked position gets the note once. With no tracked position, the flatten is
			// still sent but carries no note.
			if (w.Positions.TryGetValue(instrument.FullName, out t))
			{
				// Already sent: the closing fill is on its way.
				if (t.Notes.Length > 0) return;
				t.Notes = notes;
			}
			// Flattens the whole instrument on the account, through NinjaTrader.
			w.Account.Flatten(new[] { instrument });
		}

		// Follows the position through one fill; true when the fill opened or added.
		private bool OnFill(Watched w, Execution x)
		{
			// Execution time converted to ET; the day rolls on the fill's own time before any
			// counting.
			DateTime et = ToEt(x.Time);
			w.Day.RollIfNeeded(et);
			string key = x.Instrument.FullName;
			// A long market position on the execution marks a buy, so q is +qty for buys and -qty
			// for sells.
			int q = x.MarketPosition == MarketPosition.Long ? x.Quantity : -x.Quantity;
			OpenTrade t;
			w.Positions.TryGetValue(key, out t);
			int before = t == null ? 0 : t.Qty;
			bool reversed = false;
			// An opposite fill closes first. Example: long 3 at avg 100 and point value 2, sell 5
			// at 102: closing 3 adds (102-100)*1*3*2 = 12 realized, the trade closes and is
			// logged, and the 2 left open a new short as a "reverse".
			if (before != 0 && Math.Sign(q) != Math.Sign(before))
			{
				int closing = Math.Min(Math.Abs(q), Math.Abs(before));
				t.Realized += (x.Price - t.Avg) * Math.Sign(before) * closing * t.PointValue;
				t.ExitValue += x.Price * closing;
				t.ExitedQty += closing;
				Excursion(t, x.Price);
				t.Qty += Math.Sign(q) * closing;
				LogFill(w, t, et, "exit", q > 0, closing, x.Price, null);
				// A trade reaching flat is removed before CloseTrade, so DayPnl no longer counts
				// it as open.
				if (t.Qty == 0) { w.Positions.Remove(key); CloseTrade(w, t, et); }
				q -= Math.Sign(q) * closing;
				// The leftover opens a new trade below with before 0.
				if (q != 0) { t = null; before = 0; reversed = true; }
			}
			// A pure reduction or exact close ends here and reports no opening.
			if (q == 0) return false;
			string kind = reversed ? "reverse" : before == 0 ? "entry" : "add";
			bool addToLoser = false;
			if (before == 0)
			{
				// Source comes from the order's name when the execution carries its order, else
				// from the execution's own name.
				t = new OpenTrade { Instrument = x.Instrument, EntryEt = et, Long = q > 0, PointValue = x.Instrument.MasterInstrument.PointValue,
					Source = config.ClassifyOrderName(x.Order != null ? x.Order.Name : x.Name) };
				RegimeSnapshot r = regime.Last;
				bool applies = AppliesTo(x.Instrument);
				bool stale = r.IsStale(et);
				// Regime label and alignment are recorded only for instruments the regime applies
				// to; staleness is judged at the fill time.
				t.Regime = applies ? r.Label(et) : "";
				t.Alignment = applies ? ShadowRules.Alignment(q > 0, r.State, stale) : "";
				t.DistAtr = DistAtr(x.Instrument, x.Price, q > 0, et);
				w.Positions[key] = t;
			}
			else
			{
				// An add is to a loser when its price is worse than the average in the trade's
				// direction. Example: long at avg 100, adding at 99 gives (99-100)*1 < 0.
				addToLoser = (x.Price - t.Avg) * Math.Sign(before) < 0;
				if (addToLoser) t.AddsToLoser++;
			}
			// Day P&L before this fill, for the opening rules; a reversal's closing part has
			// already been added by CloseTrade.
			double dayBefore = w.Day.OwnRealized;
			// Weighted average. Example: long 2 at 100 plus a buy of 1 at 97 gives (200 + 97) / 3
			// = 99. A new trade has Qty 0, so the average is the fill price.
			t.Avg = (t.Avg * Math.Abs(t.Qty) + x.Price * Math.Abs(q)) / (Math.Abs(t.Qty) + Math.Abs(q));
			t.Qty += q;
			t.EnteredQty += Math.Abs(q);
			t.EntryValue += x.Price * Math.Abs(q);
			t.MaxQty = Math.Max(t.MaxQty, Math.Abs(t.Qty));
			Excursion(t, x.Price);
			// A reversal is logged as an "entry"; only adds are logged as "add".
			LogFill(w, t, et, kind == "add" ? "add" : "entry", q > 0, Math.Abs(q), x.Price, DistAtr(x.Instrument, x.Price, q > 0, et));
			// Copier trades are logged but take no part in rules, locks or prompts.
			if (t.Source == "copier") return false;
			// Entries and reversals set the last entry account; adds do not.
			if (kind != "add") { lastEntryAccount = w.Config.Name; }
			// The first manual fill picks the active account when none is set, and marks it as not
			// chosen in the window.
			if (string.IsNullOrEmpty(activeAccount) && t.Source == "manual") { activeAccount = w.Config.Name; activeFromUi = false; }
			RegimeSnapshot rs = regime.Last;
			var ctx = new OpenContext
			{
				Kind = kind, IsLong = t.Qty > 0, AddToLoser = addToLoser, AddsToLoserNow = t.AddsToLoser,
				Regime = rs.State, RegimeStale = rs.IsStale(et), RegimeApplies = AppliesTo(x.Instrument),
				DayPnlBefore = dayBefore, DailyLoss = w.Config.DailyLoss, Banking = w.Config.Banking, TimeEt = et,
				DollarsPerPointAfter = Math.Abs(t.Qty) * t.PointValue,
				SecondsSinceLastEntry = w.LastEntryEt.HasValue ? (et - w.LastEntryEt.Value).TotalSeconds : (double?)null,
				Day = w.Day
			};
			Verdict v = ShadowRules.EvaluateOpening(ctx, config.Rules);
			// Updated after the rules run, so they see the gap to the previous entry rather than
			// zero.
			if (kind != "add") w.LastEntryEt = et;
			if (v.Rules.Count > 0)
			{
				// Rule names are added without repeats across the trade's fills.
				t.Rules.AddRange(v.Rules.Except(t.Rules));
				lastAlert = string.Format(Inv, "{0:HH:mm:ss} {1}: {2}", et, w.Config.Name, v.ActionsText);
				Print("Dragon Trade Coach shadow alert: " + lastAlert);
			}
			// The key holds instrument, entry time and the add count, so each add to a loser
			// alerts at most once a day.
			if (addToLoser && ShadowRules.R1StopCheckFails(t.AddsToLoser, config.Rules.MaxAddsToLoser, config.Rules.AddRequiresStop, t.Qty, Covered(w, t)))
				Say(w, "R1STOP|" + key + "|" + t.EntryEt.ToString("HHmmss", Inv) + "|" + t.AddsToLoser,
					string.Format(Inv, "{0:HH:mm:ss} {1}: R1 stop check - add to a loser without a full stop", et, w.Config.Name));
			return true;
		}

		private bool AppliesTo(Instrument i)
		{
			// Compared on the master instrument's name, so every expiry of a listed root counts.
			return config.RegimeAppliesTo.Any(n => string.Equals(n, i.MasterInstrument.Name, StringComparison.OrdinalIgnoreCase));
		}

		// Distance from EMA9 in ATRs, signed toward the trade's side; null without a live regime.
		private double? DistAtr(Instrument i, double price, bool isLong, DateTime et)
		{
			RegimeSnapshot r = regime.Last;
			// Null for other instruments, a stale regime or no ATR yet.
			if (!AppliesTo(i) || r.IsStale(et) || r.Atr <= 0) return null;
			// Example: price 105, EMA9 100 and ATR 10 give 0.5 for a long and -0.5 for a short.
			return (price - r.Ema9) / r.Atr * (isLong ? 1 : -1);
		}

		private static void Excursion(OpenTrade t, double price)
		{
			// Flat trades and missing prices are skipped.
			if (t.Qty == 0 || price <= 0) return;
			// Example: long at avg 100 with price 97 gives a move of -3, so Mae becomes at least 3
			// and Mfe stays.
			double move = (price - t.Avg) * Math.Sign(t.Qty);
			t.Mfe = Math.Max(t.Mfe, move);
			t.Mae = Math.Max(t.Mae, -move);
		}

		private static double OpenPnl(OpenTrade t, double price)
		{
			// Qty is signed, so a short gains as price falls; no price gives 0.
			return t == null || t.Qty == 0 || price <= 0 ? 0 : (price - t.Avg) * t.Qty * t.PointValue;
		}

		private void CloseTrade(Watched w, OpenTrade t, DateTime exitEt)
		{
			// Points per exited contract. Example: Realized 12, point value 2 and 3 contracts
			// exited give 2 points.
			double pts = t.ExitedQty > 0 ? t.Realized / t.PointValue / t.ExitedQty : 0;
			string side = t.Long ? "LONG" : "SHORT";
			string dist = t.DistAtr.HasValue ? t.DistAtr.Value.ToString("0.###", Inv) : "";
			// The file and the trading_day column come from the exit time, so a trade is logged on
			// the day it closes.
			AppendLog("trades_" + DayState.TradingDayOf(exitEt).ToString("yyyyMMdd", Inv) + ".csv", TradesHeader, string.Join(",",
				T(t.EntryEt), T(exitEt), DayState.TradingDayOf(exitEt).ToString("yyyy-MM-dd", Inv), w.Config.Name, side, t.Source,
				t.Instrument.FullName, N(t.EntryValue / t.EnteredQty), N(t.ExitValue / t.ExitedQty), N(pts), t.AddsToLoser.ToString(Inv),
				t.MaxQty.ToString(Inv), N(t.Realized), t.Alignment, dist, N(t.Mae), N(t.Mfe), t.Regime, string.Join(";", t.Rules), t.Notes));
			// Only manual and external trades feed the outcomes file that Calibrate reads.
			bool own = t.Source == "manual" || t.Source == "external";
			if (own)
				AppendLog("outcomes.csv", OutcomesHeader, string.Join(",", T(t.EntryEt), w.Config.Name, side, N(pts), N(t.Mae), N(t.Mfe), dist));
			Print(string.Format(Inv, "Dragon Trade Coach: {0} {1} {2} closed {3:+0.00;-0.00}$ ({4})", w.Config.Name, side, t.Instrument.FullName, t.Realized, t.Source));
			// Only the trader's own trades count for the day, as DayState.Rebuild counts them: an entry
			// flattened because it filled while locked does not.
			if (!own || t.Notes.Contains("ENFORCED")) return;
			// Added before OnTradeClosed, so day P&L already includes this trade.
			w.Day.OwnRealized += t.Realized;
			w.Day.OnTradeClosed(new ClosedTrade { Realized = t.Realized, ExitEt = exitEt }, t.MaxQty * t.PointValue);
			// Each counted close refreshes the personal stats from the file just appended.
			Calibrate();
		}

		private void LogFill(Watched w, OpenTrade t, DateTime et, string kind, bool buy, int qty, double price, double? dist)
		{
			// Checks are taken for the side of the position after the fill; a flat position is
			// logged as LONG.
			var checks = PromptEngine.Checks(Input(w, et), config.Prompts, t.Qty >= 0 ? "LONG" : "SHORT");
			// on lists the filters switched on; pass lists every check as its name with + or -,
			// joined by |.
			string on = string.Join("|", checks.Where(c => c.On).Select(c => c.Name));
			string pass = string.Join("|", checks.Select(c => c.Name + (c.Pass ? "+" : "-")));
			AppendLog("fills_" + DayState.TradingDayOf(et).ToString("yyyyMMdd", Inv) + ".csv", FillsHeader, string.Join(",",
				T(et), w.Config.Name, t.Instrument.FullName, kind, buy ? "BUY" : "SELL", qty.ToString(Inv), N(price), t.Qty.ToString(Inv),
				t.Source, dist.HasValue ? dist.Value.ToString("0.###", Inv) : "", AppliesTo(t.Instrument) ? regime.Last.Label(et) : "", on, pass));
		}

		private static string T(DateTime et) { return et.ToString("yyyy-MM-dd HH:mm:ss", Inv); }
		/// <summary>
		/// Up to two decimals with trailing zeros dropped: 12.5 gives "12.5" and 3.0 gives "3".
		/// </summary>
		private static string N(double v) { return v.ToString("0.##", Inv); }

		private void AppendLog(string file, string header, string row)
		{
			try
			{
				Directory.CreateDirectory(LogsDir);
				string path = Path.Combine(LogsDir, file);
				// The header goes in only when the file is new, so appending after a restart never
				// repeats it.
				File.AppendAllText(path, (File.Exists(path) ? "" : header + Environment.NewLine) + row + Environment.NewLine);
			}
			catch (Exception e) { logProblem = file + ": " + e.Message; Print("Dragon Trade Coach LOG PROBLEM: " + logProblem); }
		}

		// Contracts of the position that the account's working stop orders cover.
		private int Covered(Watched w, OpenTrade t)
		{
			double worst;
			return Covered(w, t, out worst);
		}

		private int Covered(Watched w, OpenTrade t, out double worstStop)
		{
			// 0 with no account or no trade; worstStop stays 0 when nothing covers it.
			worstStop = 0;
			if (w.Account == null || t == null) return 0;
			List<StopOrderInfo> stops;
			lock (w.Account.Orders)
				stops = w.Account.Orders.Where(o => o.Instrument == t.Instrument && !Order.IsTerminalState(o.OrderState)
						&& (o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit))
					.Select(o => new StopOrderInfo { IsBuy = o.IsLong, RemainingQty = o.Quantity - o.Filled, StopPrice = o.StopPrice }).ToList();
			return StopCoverage.Covered(stops, t.Qty, t.Avg, out worstStop);
		}

		// Says a day event once: the last alert and the output.
		private void Say(Watched w, string key, string text)
		{
			// DayEvents.Add is false for a key already seen, so each key alerts once per DayState.
			if (!w.Day.DayEvents.Add(key)) return;
			lastAlert = text;
			Print("Dragon Trade Coach shadow alert: " + text);
		}

		// ---------- Checks that run on the clock and on every event ----------

		private void RunChecks()
		{
			lock (sync)
			{
				// A timer tick for a coach that is no longer Instance does nothing.
				if (Instance != this) return;
				DateTime now = NowEt();
				foreach (Watched w in watched)
				{
					w.Day.RollIfNeeded(now);
					// An expired daily-loss lock is cleared here, once the clock passes it.
					if (w.LockedUntilEt.HasValue && now >= w.LockedUntilEt.Value) w.LockedUntilEt = null;
					// Iterates a copy of the positions.
					foreach (OpenTrade t in w.Positions.Values.ToList())
					{
						// Copier positions get no stop alerts.
						if (t.Source == "copier") continue;
						// R2Check gets the seconds since entry, the position size, the contracts
						// covered by stops and the configured limit. The key holds the level,
						// instrument and entry time, so each level alerts once per trade.
						string r2 = ShadowRules.R2Check((now - t.EntryEt).TotalSeconds, t.Qty, Covered(w, t), config.Rules.NoStopSeconds);
						if (r2 != null)
							Say(w, r2 + "|" + t.Instrument.FullName + "|" + t.EntryEt.ToString("HHmmss", Inv),
								string.Format(Inv, "{0:HH:mm:ss} {1}: {2}:{3} - no full stop on {4}", now, w.Config.Name, r2, config.Rules.Level(r2), t.Instrument.FullName));
					}
					// Day enforcement runs only where enforce may act.
					if (EnforceActs(w)) EnforceDay(w, now);
				}
				// Once a day by the host clock; a Playback clock set back a day counts too.
				if (license.Key.Length > 0 && !license.Busy && Math.Abs((now - licenseCheckedEt).TotalHours) >= 24) CheckLicense("check", license.Key);
			}
		}

		// At -DailyLoss, realized plus open, flatten and lock until 18:00 ET; with FlattenAtTarget,
		// flatten once the day reaches Banking.
		internal void EnforceDay(string account)
		{
			// An unknown account does nothing.
			lock (sync) { Watched w = WatchedFor(account); if (w != null) EnforceDay(w, NowEt()); }
		}

		private void EnforceDay(Watched w, DateTime now)
		{
			if (w.Account == null) return;
			double day = DayPnl(w);
			var open = w.Positions.Values.Where(t => t.Source != "copier").ToList();
			// Example: DailyLoss 500 and a day of -520 (realized plus open) breaches it. The check
			// is skipped while a lock already holds, so the flatten is sent once.
			if (config.Enforce.FlattenAtDailyLoss && day <= -w.Config.DailyLoss && !w.LockedUntilEt.HasValue)
			{
				// Before 18:00 the lock runs to 18:00 today; from 18:00 on, 42 hours after
				// midnight, which is 18:00 the next day.
				w.LockedUntilEt = now.Date.AddHours(now.Hour >= 18 ? 42 : 18);
				Print(string.Format(Inv, "Dragon Trade Coach ENFORCE: {0} day {1:0} at the daily loss -{2:0}; flattened and locked until 18:00 ET", w.Config.Name, day, w.Config.DailyLoss));
				foreach (OpenTrade t in open) Flatten(w, t.Instrument, DailyLossNote);
			}
			else if (w.Config.FlattenAtTarget && w.Config.Banking > 0 && day >= w.Config.Banking && open.Count > 0)
			{
				Print(string.Format(Inv, "Dragon Trade Coach ENFORCE: {0} day +{1:0} reached the target +{2:0}; flattened", w.Config.Name, day, w.Config.Banking));
				foreach (OpenTrade t in open) Flatten(w, t.Instrument, "flattened: target");
			}
		}

		private double DayPnl(Watched w)
		{
			// Realized plus open P&L of manual and external positions only; copier trades never
			// count.
			return w.Day.OwnRealized + w.Positions.Values.Where(t => t.Source == "manual" || t.Source == "external").Sum(t => OpenPnl(t, LastPriceFor(t.Instrument)));
		}

		private bool Connected(Watched w)
		{
			return w.Account != null && w.Account.Connection != null && w.Account.Connection.Status == ConnectionStatus.Connected;
		}

		// The account's own prompt input: market, day figures, timers and its open position.
		private PromptInput Input(Watched w, DateTime now)
		{
			// Market fields only; the account fields below stay at their defaults when w is null.
			RegimeSnapshot r = regime.Last;
			var i = new PromptInput
			{
				Regime = r.State, Stale = r.IsStale(now), Price = lastPrice, Ema9 = r.Ema9, Atr = r.Atr, NowEt = now,
				Vroc = r.Vroc, Rsi = r.Rsi, Adx = r.Adx, HasVolume = r.HasVolume, PrevTrend = regime.LastTrend,
				MinutesSinceTrendEnded = regime.TrendEndedEt == DateTime.MinValue ? -1 : (now - regime.TrendEndedEt).TotalMinutes,
				CameFromSide = regime.CameFromSide ?? "", PrevPlanSide = lastPlanSide, LastEntryAccount = lastEntryAccount,
				CooldownMinutes = config.Rules.ScalpCooldownMinutes
			};
			if (w == null) return i;
			i.ActiveAccount = w.Config.Name;
			i.DayPnl = DayPnl(w);
			i.DailyLoss = w.Config.DailyLoss;
			i.Banking = w.Config.Banking;
			i.WinStreak = w.Day.WinStreak; i.Wins = w.Day.Wins; i.Losses = w.Day.Losses; i.TradesToday = w.Day.Trades;
			// Timers stay at their defaults when the event has not happened today.
			if (w.Day.LastLossExitEt.HasValue) i.SecsSinceLoss = (now - w.Day.LastLossExitEt.Value).TotalSeconds;
			if (w.Day.LastExitEt.HasValue) i.MinutesSinceExit = (now - w.Day.LastExitEt.Value).TotalMinutes;
			if (w.LastEntryEt.HasValue) i.SecondsSinceLastEntry = (now - w.LastEntryEt.Value).TotalSeconds;
			OpenTrade t = ShownPosition(w);
			if (t != null)
			{
				i.PositionQty = t.Qty;
				i.PositionAvg = t.Avg;
				i.PositionOpenPnl = OpenPnl(t, LastPriceFor(t.Instrument));
				// A full stop means stop orders cover at least the whole open quantity.
				i.PositionFullStop = Covered(w, t) >= Math.Abs(t.Qty);
				i.PositionPointValue = t.PointValue;
			}
			return i;
		}

		// The position the coach shows: the regime instrument's first, else any own position.
		private OpenTrade ShownPosition(Watched w)
		{
			var own = w.Positions.Values.Where(t => t.Source != "copier").ToList();
			// Copier positions are never shown. Without a regime-instrument position, the first
			// other own position is shown.
			return own.FirstOrDefault(t => t.Instrument == regimeInstrument) ?? own.FirstOrDefault();
		}

		private string Tag(Watched w, DateTime now)
		{
			// The daily-loss lock always reads as LOCK, whether or not enforce is on.
			if (w.LockedUntilEt.HasValue && now < w.LockedUntilEt.Value) return "LOCK: DAILY LOSS";
			if (!Connected(w)) return "NOT CONNECTED";
			PromptInput i = Input(w, now);
			PromptConfig c = config.Prompts;
			string tag = "OK";
			bool on = false;
			Prompt g = PromptEngine.Gate(i, c);
			// The gate's text sets the tag: text starting "BANKED" gives BANKED; any other gate
			// gives SIT OUT.
			if (g != null) { bool banked = g.Text.StartsWith("BANKED"); tag = banked ? "BANKED" : "SIT OUT"; on = banked ? config.Enforce.LockBanked : config.Enforce.LockSitOut; }
			else if (i.PositionQty == 0 && PromptEngine.StepBackGate(i, c) != null) { tag = "STEP BACK"; on = config.Enforce.LockStepBack; }
			else if (i.PositionQty == 0 && PromptEngine.CoolDownGate(i) != null) { tag = "COOL-DOWN"; on = config.Enforce.LockCooldown; }
			// The "LOCK: " prefix is added only when the config locks on that tag and the account
			// enforces. EnforceOrder, OnExecutionUpdate and LockGrace all test for this prefix.
			return on && w.Config.Enforce ? "LOCK: " + tag : tag;
		}

		// ---------- What the windows and the chart read ----------

		public CoachSnapshot Snapshot()
		{
			// Each call also advances lastPrompt and lastPlanSide, so Zones, which calls this too,
			// moves prompt state forward as well.
			lock (sync)
			{
				DateTime now = NowEt();
				var s = new CoachSnapshot { NowEt = now, LogsDir = LogsDir, LogProblem = logProblem, LastAlert = lastAlert };
				Connection pb = Connection.PlaybackConnection;
				// PlaybackEt is set only while the Playback connection is connected.
				if (pb != null && pb.Status == ConnectionStatus.Connected) s.PlaybackEt = now;
				RegimeSnapshot r = regime.Last;
				PromptConfig c = config.Prompts;
				s.Regime = r.State; s.BarCloseEt = r.BarCloseEt; s.Ema9 = r.Ema9; s.Ema21 = r.Ema21; s.Adx = r.Adx; s.Atr = r.Atr;
				s.Price = lastPrice; s.Stale = r.IsStale(now); s.RegimeLabel = r.Label(now); s.RegimeInstrument = config.RegimeInstrument;

				// Null when no account is active; the prompt then uses market inputs only.
				Watched active = string.IsNullOrEmpty(activeAccount) ? null : WatchedFor(activeAccount);
				PromptInput input = Input(active, now);
				s.Prompt = PromptEngine.Evaluate(input, c, lastPrompt);
				lastPrompt = s.Prompt;
				string[] d = PromptEngine.Describe(s.Prompt, input, c);
				// Describe's first line is the headline, falling back to the prompt text when it
				// gives nothing.
				s.Headline = d.Length > 0 ? d[0] : s.Prompt.Text;
				s.Detail = d.Length > 1 ? d[1] : "";
				s.Plan = PromptEngine.PlanData(input, c);
				// The plan's side is kept for the next prompt input.
				if (s.Plan != null) lastPlanSide = s.Plan.Side;
				s.CheckSide = PromptEngine.PlanSide(input, c) ?? "";
				s.Checks = PromptEngine.Checks(input, c, s.CheckSide);
				s.Turning = PromptEngine.TurningSide(input, c) != null;
				// Counter-turning is any turning plan other than "resume".
				s.TurningCounter = s.Turning && c.TurningPlan != "resume";

				s.ZoneAtr = c.ExtendedAtr; s.ChaseAtr = c.ChaseAtr; s.DeepAtr = c.DeepAtr; s.StopAtr = c.StopAtr;
				// RiskUsd starts equal to the configured value.
				s.CfgRiskUsd = s.RiskUsd = c.RiskUsd; s.TargetR = c.TargetR; s.MaxContracts = c.MaxContracts;
				s.AtrBracket = c.BracketMode == "atr"; s.CfgVrocMax = c.Filters.VrocMax; s.CfgAdxMin = c.Filters.AdxMin;

				// One row per watched account, in config order.
				foreach (Watched w in watched)
				{
					OpenTrade t = ShownPosition(w);
					s.Accounts.Add(new AccountRow
					{
						Name = w.Config.Name, Group = w.Config.Group, DayPnl = DayPnl(w), Limit = w.Config.DailyLoss, Banking = w.Config.Banking,
						Tag = Tag(w, now), Connected = Connected(w), Active = w == active, Enforce = w.Config.Enforce, FlattenAtTarget = w.Config.FlattenAtTarget,
						Position = t == null ? "flat" : string.Format(Inv, "{0} {1} {2} @ {3:0.00}", t.Qty > 0 ? "LONG" : "SHORT", Math.Abs(t.Qty), t.Instrument.FullName, t.Avg),
						Stats = string.Format(Inv, "{0} trades  {1}W/{2}L  streak {3}", w.Day.Trades, w.Day.Wins, w.Day.Losses, w.Day.WinStreak)
					});
				}
				s.ActiveAccount = active != null ? active.Config.Name : "";
				s.ActiveFromUi = activeFromUi;

				OpenTrade p = active != null ? ShownPosition(active) : null;
				if (p != null)
				{
					// sd is +1 for long and -1 for short, so the levels below fall on the right
					// side.
					int sd = Math.Sign(p.Qty);
					double worst;
					s.InPosition = true; s.PosQty = p.Qty; s.PosAvg = p.Avg; s.PosOpenPnl = input.PositionOpenPnl;
					s.PosFullStop = Covered(active, p, out worst) >= Math.Abs(p.Qty);
					s.PosWin = p.Avg + sd * c.TypicalWinPts;
					// The hard stop is the furthest working stop when one exists, else StopAtr
					// times ATR rounded to quarter points. Example: 1.5 x 8.3 = 12.45, x4 = 49.8,
					// rounded to 50, /4 = 12.5.
					s.PosHardPts = worst > 0 ? Math.Abs(p.Avg - worst) : Math.Round(c.StopAtr * r.Atr * 4) / 4;
					// As the Core's: the cut never exceeds the hard stop distance.
					s.PosCut = p.Avg - sd * (s.PosHardPts > 0 ? Math.Min(c.CutPts, s.PosHardPts) : c.CutPts);
					s.PosHard = worst > 0 ? worst : p.Avg - sd * s.PosHardPts;
					// With a real stop, risk comes from StopCoverage; otherwise it is hard points
					// times contracts times point value.
					s.PosHardUsd = worst > 0 ? StopCoverage.RiskToStop(p.Qty, p.Avg, worst, p.PointValue) : s.PosHardPts * Math.Abs(p.Qty) * p.PointValue;
				}
				s.CalibrationLine = calibrationLine; s.CutFromHistory = cutFromHistory; s.PersonalZoneWin = personalZoneWin;
				// Same rule as RunBaseline: under 20 trades, no rate.
				s.BaselineWin = baseline != null && baseline.Trades >= 20 ? baseline.WinRate : -1;
				s.BaselineTrades = baseline != null ? baseline.Trades : 0;
				return s;
			}
		}

		public ZonesView Zones()
		{
			CoachSnapshot s;
			bool ok;
			// Held around both reads so the snapshot and the bar count come from the same state;
			// Ok stays false until the engine has a bar.
			lock (sync) { s = Snapshot(); ok = regime.Last.Bars > 0; }
			var z = new ZonesView
			{
				Ok = ok, NowEt = s.NowEt, BarCloseEt = s.BarCloseEt, Regime = s.Regime, Stale = s.Stale, Turning = s.Turning,
				InPosition = s.InPosition, Ema9 = s.Ema9, Atr = s.Atr, ZoneAtr = s.ZoneAtr, ChaseAtr = s.ChaseAtr, StopAtr = s.StopAtr,
				RiskUsd = s.RiskUsd, TargetR = s.TargetR, Instrument = s.RegimeInstrument, Headline = s.Headline
			};
			// Plan fields are copied only when a plan exists; otherwise HasPlan stays false.
			if (s.Plan != null)
			{
				z.HasPlan = true; z.HasAtm = s.Plan.HasAtm; z.FiltersPass = s.Plan.FiltersPass; z.Entry = s.Plan.Entry;
				z.AtmTarget = s.Plan.AtmTarget; z.AtmStop = s.Plan.AtmStop; z.AtmStopPts = s.Plan.AtmStopPts; z.Cut = s.Plan.Cut;
				z.Size = s.Plan.Size; z.AtrBracket = s.Plan.AtrBracket; z.Side = s.Plan.Side; z.OrderType = s.Plan.OrderType;
			}
			return z;
		}

		/// <summary>
		/// The returned delegates look up dictionaries built here, so they can be called later
		/// without the lock.
		/// </summary>
		public ReportSettings ReportSettingsCopy()
		{
			lock (sync)
			{
				var loss = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
				var bank = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
				// Built from the reversed list, so for names that normalize alike the first listed
				// account's values are written last and win.
				foreach (AccountConfig a in Enumerable.Reverse(config.Accounts)) { loss[CoachConfig.Norm(a.Name)] = a.DailyLoss; bank[CoachConfig.Norm(a.Name)] = a.Banking; }
				// Names not configured get a new AccountConfig's default limits.
				double defaultLoss = new AccountConfig().DailyLoss, defaultBanking = new AccountConfig().Banking;
				return new ReportSettings
				{
					DailyLossFor = a => { double v; return loss.TryGetValue(CoachConfig.Norm(a), out v) ? v : defaultLoss; },
					BankingFor = a => { double v; return bank.TryGetValue(CoachConfig.Norm(a), out v) ? v : defaultBanking; },
					CooldownMinutes = config.Rules.ScalpCooldownMinutes, SitOutSeconds = config.Prompts.SitOutAfterLossSec,
					ZoneAtr = config.Prompts.ExtendedAtr, ChaseAtr = config.Prompts.ChaseAtr, StepBackStreak = config.Prompts.StepBackStreak
				};
			}
		}

		// ---------- Settings from the window ----------

		// Writes what the window sets onto config.json as it stands, so the calibrated notes and
		// levels on the live prompt settings never replace the trader's own.
		private void Save()
		{
			// Reloads the file and copies over only what the window sets: the accounts and the
			// bracket and filter settings. Everything else stays as the file has it; load warnings
			// are dropped.
			string path = Path.Combine(DataDir, "config.json");
			try
			{
				CoachConfig file = CoachConfig.Load(path, new List<string>());
				PromptConfig p = config.Prompts, f = file.Prompts;
				file.Accounts = config.Accounts;
				f.Filters = p.Filters;
				f.BracketMode = p.BracketMode; f.RiskUsd = p.RiskUsd; f.TargetR = p.TargetR; f.MaxContracts = p.MaxContracts;
				File.WriteAllText(path, file.ToJson(), System.Text.Encoding.UTF8);
			}
			catch (Exception e) { logProblem = "config.json: " + e.Message; }
		}

		private static string Range(string name, double v, double lo, double hi)
		{
			// Inclusive bounds, and NaN is refused. Example: Range("Target R", 0.2, 0.25, 10)
			// gives "Target R must be 0.25 to 10".
			return double.IsNaN(v) || v < lo || v > hi ? string.Format(Inv, "{0} must be {1:0.##} to {2:0.##}", name, lo, hi) : null;
		}

		// The accounts a setting goes to: null means every watched account; an unknown name none.
		private List<AccountConfig> Targets(string account, out string error)
		{
			error = null;
			// A null account means every configured account.
			if (account == null) return config.Accounts.ToList();
			AccountConfig a = config.Find(account);
			if (a == null) { error = "Unknown account " + account; return null; }
			return new List<AccountConfig> { a };
		}

		public string SetBracket(double riskUsd, double targetR, int maxContracts)
		{
			lock (sync)
			{
				// The checks run in order and the first failing message is returned.
				string err = Range("Risk $", riskUsd, 0, 1000000) ?? Range("Target R", targetR, 0.25, 10) ?? Range("Max contracts", maxContracts, 0, 1000);
				if (err != null) return err;
				PromptConfig p = config.Prompts;
				// Setting the bracket switches it to ATR mode.
				p.RiskUsd = riskUsd; p.TargetR = targetR; p.MaxContracts = maxContracts; p.BracketMode = "atr";
				Save();
				// The baseline is rerun on the bars already held only when one has been computed.
				if (baseline != null && baselineBars != null) RunBaseline(baselineBars.Bars);
				return null;
			}
		}

		public string SetDayLimits(string account, double dailyLoss, double banking)
		{
			lock (sync)
			{
				// The daily loss must be 50 to 100000; a target of 0 is allowed and turns
				// flatten-at-target off in EnforceDay.
				string err = Range("Daily loss", dailyLoss, 50, 100000) ?? Range("Day target", banking, 0, 100000);
				if (err != null) return err;
				List<AccountConfig> to = Targets(account, out err);
				if (err != null) return err;
				// Only the config changes. A live daily-loss lock stays until it expires.
				foreach (AccountConfig a in to) { a.DailyLoss = dailyLoss; a.Banking = banking; }
				Save();
				return null;
			}
		}

		public string SetEnforce(string account, bool on)
		{
			lock (sync)
			{
				string err;
				List<AccountConfig> to = Targets(account, out err);
				if (err != null) return err;
				foreach (AccountConfig a in to) a.Enforce = on;
				Save();
				return null;
			}
		}

		public string SetFlattenAtTarget(string account, bool on)
		{
			lock (sync)
			{
				string err;
				List<AccountConfig> to = Targets(account, out err);
				if (err != null) return err;
				foreach (AccountConfig a in to) a.FlattenAtTarget = on;
				Save();
				return null;
			}
		}

		public string SetFilterLevels(double vrocMax, double adxMin)
		{
			lock (sync)
			{
				string err = Range("VROC", vrocMax, -100, 500) ?? Range("ADX", adxMin, 5, 80);
				if (err != null) return err;
				config.Prompts.Filters.VrocMax = vrocMax;
				config.Prompts.Filters.AdxMin = adxMin;
				Save();
				return null;
			}
		}

		public void SetFilter(string name, bool on)
		{
			lock (sync)
			{
				if (string.Equals(name, "VROC", StringComparison.OrdinalIgnoreCase)) config.Prompts.Filters.VrocOn = on;
				else if (string.Equals(name, "ADX", StringComparison.OrdinalIgnoreCase)) config.Prompts.Filters.AdxOn = on;
				else return;
				Save();
			}
		}

		public void SetActiveAccount(string name)
		{
			lock (sync)
			{
				// An empty or unknown name clears the choice, so the next manual fill can pick
				// one.
				Watched w = string.IsNullOrEmpty(name) ? null : WatchedFor(name);
				activeAccount = w != null ? w.Config.Name : "";
				activeFromUi = w != null;
			}
		}

		public string ResetLocks(string account)
		{
			lock (sync)
			{
				List<Watched> to;
				// A null account means every watched Sim or Playback account; live accounts are
				// never reset.
				if (account == null) to = watched.Where(w => IsPracticeAccount(w.Config.Name, w.Config.Group)).ToList();
				else
				{
					Watched w = WatchedFor(account);
					if (w == null) return "Unknown account " + account;
					if (!IsPracticeAccount(w.Config.Name, w.Config.Group)) return "Locks reset only on Sim or Playback accounts; " + account + " is live.";
					to = new List<Watched> { w };
				}
				if (to.Count == 0) return "No Sim or Playback account to reset";
				// Clears the lock, day counters and entry timer; open positions stay tracked.
				foreach (Watched w in to)
				{
					w.LockedUntilEt = null;
					w.Day = new DayState();
					w.Day.RollIfNeeded(NowEt());
					w.LastEntryEt = null;
				}
				return null;
			}
		}

		public List<AccountChoice> AccountChoices()
		{
			lock (sync)
			{
				var recent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				try
				{
					// Fills logs from the seven days before today's trading day onward mark an
					// account as recently traded.
					DateTime since = DayState.TradingDayOf(NowEt()).AddDays(-7);
					if (Directory.Exists(LogsDir))
						foreach (string p in Directory.GetFiles(LogsDir, "fills_*.csv"))
						{
							DateTime day;
							// Skipping the six-character "fills_" prefix leaves the date; names
							// that do not parse as yyyyMMdd are skipped.
							if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(p).Substring(6), "yyyyMMdd", Inv, DateTimeStyles.None, out day) && day >= since)
								foreach (string line in File.ReadLines(p).Skip(1)) { string[] f = line.Split(','); if (f.Length > 1) recent.Add(f[1]); }
						}
				}
				catch (Exception e) { logProblem = "fills log not read: " + e.Message; }
				var list = new List<AccountChoice>();
				List<Account> all;
				// A copy taken under the platform's lock, so the list can be walked without
				// holding it.
				lock (Account.All) all = Account.All.ToList();
				foreach (Account a in all)
				{
					AccountConfig c = config.Find(a.Name);
					list.Add(new AccountChoice { Name = a.Name, Group = c != null ? c.Group : "", InCoach = c != null,
						Connected = a.Connection != null && a.Connection.Status == ConnectionStatus.Connected, TradedRecently = recent.Contains(CoachConfig.Norm(a.Name)) });
				}
				// Configured accounts the platform does not know are still listed, ticked and
				// shown as not connected.
				foreach (AccountConfig c in config.Accounts)
					if (!list.Any(x => string.Equals(CoachConfig.Norm(x.Name), CoachConfig.Norm(c.Name), StringComparison.OrdinalIgnoreCase)))
						list.Add(new AccountChoice { Name = c.Name, Group = c.Group, InCoach = true, TradedRecently = recent.Contains(c.Name) });
				return list;
			}
		}

		public string SetWatchedAccounts(IEnumerable<string> names)
		{
			lock (sync)
			{
				var keep = new List<AccountConfig>();
				// Null and blank names are dropped; later names that normalize like an earlier one
				// are skipped.
				foreach (string n in (names ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)))
				{
					if (keep.Any(a => string.Equals(CoachConfig.Norm(a.Name), CoachConfig.Norm(n), StringComparison.OrdinalIgnoreCase))) continue;
					// A staying account keeps its configured limits; a new one gets defaults under
					// its normalized name.
					keep.Add(config.Find(n) ?? new AccountConfig { Name = CoachConfig.Norm(n) });
				}
				// Refused before anything changes, so the coach never ends up watching nothing.
				if (keep.Count == 0) return "Pick at least one account to watch";
				config.Accounts = keep;
				Save();
				List<Watched> before = watched.ToList();
				AttachAccounts();
				// Only new Watched objects are rebuilt from today's log; reused ones keep their
				// day state and locks.
				RebuildDays(watched.Except(before).ToList());
				if (WatchedFor(activeAccount) == null) { activeAccount = ""; activeFromUi = false; }
				return "Watching " + string.Join(", ", keep.Select(a => a.Name));
			}
		}

		// ---------- Licence ----------

		public bool Licensed { get { lock (sync) return license.Valid; } }

		/// <summary>
		/// A copy, so the window reads it without holding the lock.
		/// </summary>
		public LicenseView LicenseState()
		{
			lock (sync)
				return new LicenseView { Required = license.Required, Valid = license.Valid, Busy = license.Busy, LockGrace = LockGrace(),
					DaysLeft = license.DaysLeft, Key = license.Key, Why = license.Why, Plan = license.Plan, Message = license.Message };
		}

		// A licence valid earlier this trading day keeps enforce mode acting on a locked enforced
		// account until 18:00 ET.
		private bool LockGrace()
		{
			// No grace while the licence is valid, since EnforceActs already passes, nor unless it
			// was valid earlier this trading day.
			if (license.Valid || licenseValidDay != DayState.TradingDayOf(NowEt())) return false;
			// Grace holds while any enforced watched account reads as locked.
			return watched.Any(w => w.Config.Enforce && Tag(w, NowEt()).StartsWith("LOCK:"));
		}

		public void ActivateLicense(string key)
		{
			lock (sync)
			{
				key = (key ?? "").Trim();
				// An empty key only sets a message; no request is made.
				if (key.Length == 0) { license.Message = "Paste your license key first."; return; }
				license.Key = key;
				// Saved so Start can read it back; a save failure still goes on to check the key.
				try { Directory.CreateDirectory(DataDir); File.WriteAllText(Path.Combine(DataDir, "license.json"), "{\"key\": " + MiniJson.Quote(key) + "}"); }
				catch (Exception e) { license.Message = "Key not saved: " + e.Message; }
				CheckLicense("activate", key);
			}
		}

		public void DeactivateLicense()
		{
			lock (sync)
			{
				string key = license.Key;
				// The release runs on a worker thread, and a failure is only printed.
				if (key.Length > 0)
					ThreadPool.QueueUserWorkItem(o => { try { Post("deactivate", key); } catch (Exception e) { Print("Dragon Trade Coach licence: release failed: " + e.Message); } });
				try { File.Delete(Path.Combine(DataDir, "license.json")); } catch (Exception) { }
				// Clearing Key makes any answer still on its way for the old key get dropped in
				// CheckLicense.
				license.Key = ""; license.Valid = false; license.Busy = false; license.Plan = ""; license.DaysLeft = 0;
				license.Why = "deactivated"; license.Message = "License released on this machine.";
			}
		}

		private string LoadKey()
		{
			try
			{
				string path = Path.Combine(DataDir, "license.json");
				var d = File.Exists(path) ? MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object> : null;
				object k;
				// A missing file, bad JSON or a non-string key all give an empty key.
				return d != null && d.TryGetValue("key", out k) && k is string ? (string)k : "";
			}
			catch (Exception) { return ""; }
		}

		// Asks the licence server on a worker thread; Busy until the answer is in.
		private void CheckLicense(string verb, string key)
		{
			// Busy and the check time are set before the work is queued, so RunChecks does not
			// start a second check meanwhile.
			license.Busy = true;
			licenseCheckedEt = NowEt();
			ThreadPool.QueueUserWorkItem(o =>
			{
				Dictionary<string, object> answer = null;
				string failure = null;
				try { answer = Post(verb, key); }
				catch (Exception e) { failure = e.Message; }
				lock (sync)
				{
					// An answer for a key that has since changed or been released is dropped, and
					// Busy stays as the newer check set it.
					if (license.Key != key) return;
					license.Busy = false;
					object v;
					// Valid only when the answer has a boolean true under "valid"; a failure
					// leaves it false with the exception message in Why.
					license.Valid = answer != null && answer.TryGetValue("valid", out v) && v is bool && (bool)v;
					license.Why = answer == null ? failure : Text(answer, "why");
					license.Plan = answer == null ? "" : Text(answer, "plan");
					license.Message = answer == null ? "" : Text(answer, "message");
					// Read only when daysLeft is a number parsed as double; anything else gives 0.
					license.DaysLeft = answer != null && answer.TryGetValue("daysLeft", out v) && v is double ? (double)v : 0;
					// Marks today's trading day as licensed, for LockGrace.
					if (license.Valid) licenseValidDay = DayState.TradingDayOf(NowEt());
					Print("Dragon Trade Coach licence: " + (license.Valid ? "valid" : "not valid (" + license.Why + ")"));
				}
			});
		}

		private static string Text(Dictionary<string, object> d, string k)
		{
			object v;
			// Missing or non-string values give an empty string.
			return d.TryGetValue(k, out v) && v is string ? (string)v : "";
		}

		// JSON over HTTP POST to the server named by TELTERIO_LICENSE_SERVER.
		private static Dictionary<string, object> Post(string verb, string key)
		{
			string server = Environment.GetEnvironmentVariable("TELTERIO_LICENSE_SERVER");
			// With no server set, this throws; CheckLicense then records the message as the
			// reason.
			if (string.IsNullOrWhiteSpace(server)) throw new InvalidOperationException("no licence server set");
			using (var web = new System.Net.WebClient())
			{
				web.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
				string body = "{\"key\": " + MiniJson.Quote(key) + ", \"machine\": " + MiniJson.Quote(Environment.MachineName) + "}";
				// The URL is the server without trailing slashes, a slash, then the verb:
				// "activate", "check" or "deactivate".
				string reply = web.UploadString(server.TrimEnd('/') + "/" + verb, "POST", body);
				var d = MiniJson.Parse(reply) as Dictionary<string, object>;
				// An answer that is not a JSON object counts as a failure.
				if (d == null) throw new FormatException("licence server answer is not an object");
				return d;
			}
		}
	}
}
