/*
 * Reads the closed-trade logs on a worker thread through CoachReport.Load and CoachReport.Score,
 * then passes the list back through volatile fields that a 200 ms DispatcherTimer checks on the UI
 * thread. When a load arrives, the window refills the date boxes and account checkboxes and
 * renders. Every later filter change calls Render, which rebuilds the report with
 * CoachReport.Build for the chosen day range and accounts, then redraws the body panel from
 * scratch. Export writes the last built result as HTML on a worker thread and reports back through
 * the same poll. The busy and settingDates flags stop loads from overlapping and stop renders from
 * running while the date boxes are being refilled.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;

using TelteRio.Core;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	public class DragonReportWindow : NTWindow
	{
		private readonly string baseDir;
		private readonly ReportSettings settings;
		private readonly ComboBox fromBox, toBox;
		private readonly WrapPanel acctPanel;
		private readonly TextBlock status;
		private readonly TextBox savedPath;
		private readonly StackPanel body;
		private readonly DispatcherTimer poll;

		/// <summary>
		/// Written only by the worker and read only by OnPoll, which sets it back to null; a
		/// non-null value means a finished load is waiting to be shown.
		/// </summary>
		private volatile List<ReportTrade> loaded;
		/// <summary>
		/// exportResult holds the saved file path on success, or "!" followed by the error message
		/// on failure.
		/// </summary>
		private volatile string loadError, exportResult;
		/// <summary>
		/// Null until the first load arrives, and the filter handlers do nothing while it is null.
		/// </summary>
		private List<ReportTrade> scored;
		/// <summary>
		/// Distinct trading days in ascending order; combo box index i in either date box always
		/// stands for days[i].
		/// </summary>
		private List<DateTime> days = new List<DateTime>();
		/// <summary>
		/// Accounts the user unchecked, compared case-insensitively; it is never cleared by a
		/// reload, so the choices carry over to new data.
		/// </summary>
		private readonly HashSet<string> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Last result from Build; Export uses it, and OnPoll treats null as the first load.
		/// </summary>
		private ReportResult current;
		private bool busy, settingDates;

		public DragonReportWindow(string baseDir, ReportSettings settings)
		{
			this.baseDir = baseDir;
			this.settings = settings;
			Caption = "Dragon Trade Coach - Report";
			Width = 920; Height = 760;
			Background = TelteRioWindow.Bg;

			StackPanel top = new StackPanel { Orientation = Orientation.Horizontal,
				Margin = new Thickness(14, 12, 14, 6) };
			top.Children.Add(TelteRioWindow.Lbl("From", 13, TelteRioWindow.Dim, false, 0, 0, 6, 0));
			fromBox = DateBox(); top.Children.Add(fromBox);
			top.Children.Add(TelteRioWindow.Lbl("To", 13, TelteRioWindow.Dim, false, 12, 0, 6, 0));
			toBox = DateBox(); top.Children.Add(toBox);
			fromBox.SelectionChanged += delegate { OnDates(); };
			toBox.SelectionChanged += delegate { OnDates(); };
			top.Children.Add(Btn("Last 7 days", delegate { SetRange(7); }));
			top.Children.Add(Btn("All dates", delegate { SetRange(0); }));
			top.Children.Add(Btn("Reload logs", delegate { Reload(); }));
			top.Children.Add(Btn("Export HTML", delegate { Export(); }));

			acctPanel = new WrapPanel { Orientation = Orientation.Horizontal,
				Margin = new Thickness(14, 0, 14, 6) };

			status = TelteRioWindow.Lbl("", 12, TelteRioWindow.Dim, false, 14, 0, 14, 4);
			savedPath = new TextBox { IsReadOnly = true, FontSize = 12,
				Margin = new Thickness(14, 0, 14, 6), Visibility = Visibility.Collapsed };
			body = new StackPanel { Margin = new Thickness(14, 4, 14, 20) };

			ScrollViewer scroll = new ScrollViewer { Content = body,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

			DockPanel root = new DockPanel();
			DockPanel.SetDock(top, Dock.Top);
			DockPanel.SetDock(acctPanel, Dock.Top);
			DockPanel.SetDock(status, Dock.Top);
			DockPanel.SetDock(savedPath, Dock.Top);
			root.Children.Add(top);
			root.Children.Add(acctPanel);
			root.Children.Add(status);
			root.Children.Add(savedPath);
			root.Children.Add(scroll);
			Content = root;

			// WPF controls may only be touched on the UI thread, so worker results are picked up
			// here rather than pushed from the thread pool; the timer stops when the window
			// closes.
			poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
			poll.Tick += OnPoll;
			Closed += delegate { poll.Stop(); };
			poll.Start();

			Reload();
		}

		private static ComboBox DateBox()
		{
			return new ComboBox { MinWidth = 150, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
		}

		private Button Btn(string text, Action a)
		{
			Button b = new Button { Content = text, FontSize = 13,
				Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(10, 0, 0, 0) };
			b.Click += delegate { a(); };
			return b;
		}

		private void Reload()
		{
			// Drops a second Reload while one is still running; OnPoll clears busy once the result
			// has been taken.
			if (busy) return;
			busy = true;
			status.Text = "Reading your trade logs...";
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					List<string> problems = new List<string>();
					List<ReportTrade> trades = CoachReport.Load(baseDir, problems);
					CoachReport.Score(trades, settings);
					// loadError is written before loaded, so when OnPoll sees the new list it also
					// sees the matching error text.
					loadError = problems.Count > 0 ? "Some files could not be read: " + string.Join("; ", problems) : null;
					loaded = trades;
				}
				catch (Exception ex) { loadError = "Could not read the logs: " + ex.Message; loaded = new List<ReportTrade>(); }
			});
		}

		private void OnPoll(object sender, EventArgs e)
		{
			List<ReportTrade> got = loaded;
			if (got != null)
			{
				// Taking the list and clearing the field means each load is handled once;
				// resetting busy lets Reload run again.
				loaded = null; busy = false;
				scored = got;
				bool first = current == null;
				// With no trades the body is cleared and the method returns before the date boxes
				// and account boxes are rebuilt.
				if (scored.Count == 0)
				{
					status.Text = loadError ?? "No trades in the logs yet. Closed trades appear here once the coach has logged them.";
					body.Children.Clear();
					return;
				}
				DateTime? keepFrom = Pick(fromBox), keepTo = Pick(toBox);
				// followed is true when To sat on the latest day or nothing was picked. For
				// example, if To showed the last of five days and the reload adds a sixth, To
				// moves to the sixth; if To showed the third day, it stays there.
				bool followed = !keepTo.HasValue || (days.Count > 0 && keepTo.Value == days[days.Count - 1]);
				days = scored.Select(t => t.Day).Distinct().OrderBy(d => d).ToList();
				// Clearing and refilling the boxes fires SelectionChanged; settingDates makes
				// OnDates ignore those events, so Render runs once at the end with both boxes set.
				settingDates = true;
				foreach (ComboBox box in new[] { fromBox, toBox })
				{
					box.Items.Clear();
					foreach (DateTime d in days) box.Items.Add(d.ToString("ddd MMM d, yyyy", CultureInfo.InvariantCulture));
				}
				// From keeps the first day on or after its old value; when no such day exists,
				// FindIndex returns -1 and Math.Max turns it into 0.
				fromBox.SelectedIndex = first || !keepFrom.HasValue ? 0 : Math.Max(0, days.FindIndex(d => d >= keepFrom.Value));
				int to = first || followed ? days.Count - 1 : days.FindLastIndex(d => d <= keepTo.Value);
				// -1 means no day is on or before the old To, so the box falls back to the latest
				// day.
				toBox.SelectedIndex = to < 0 ? days.Count - 1 : to;
				settingDates = false;
				BuildAccountBoxes();
				Render();
			}
			string export = exportResult;
			if (export != null)
			{
				exportResult = null;
				if (export.StartsWith("!", StringComparison.Ordinal)) { status.Text = "Export failed: " + export.Substring(1); savedPath.Visibility = Visibility.Collapsed; }
				else { status.Text = "Saved. Open this file in any browser, or send it:"; savedPath.Text = export; savedPath.Visibility = Visibility.Visible; }
			}
		}

		// -------------------------------- filters --------------------------------

		private void BuildAccountBoxes()
		{
			acctPanel.Children.Clear();
			acctPanel.Children.Add(TelteRioWindow.Lbl("Accounts", 13, TelteRioWindow.Dim, false, 0, 0, 10, 0));
			// One checkbox per distinct account in the logs, sorted case-insensitively; its
			// checked state comes from excluded.
			foreach (string name in scored.Select(t => t.Account).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
			{
				string captured = name;
				CheckBox box = new CheckBox { Content = name, IsChecked = !excluded.Contains(name),
					Foreground = TelteRioWindow.Txt, FontSize = 13,
					Margin = new Thickness(0, 2, 16, 2), VerticalAlignment = VerticalAlignment.Center };
				// Each toggle edits excluded and re-renders at once.
				box.Checked += delegate { excluded.Remove(captured); Render(); };
				box.Unchecked += delegate { excluded.Add(captured); Render(); };
				acctPanel.Children.Add(box);
			}
			acctPanel.Children.Add(Btn("All", delegate { SetAccounts(true); }));
			acctPanel.Children.Add(Btn("None", delegate { SetAccounts(false); }));
		}

		private void SetAccounts(bool on)
		{
			if (scored == null) return;
			excluded.Clear();
			// "None" excludes every account in the logs, so Build gets an empty account set. The
			// boxes are rebuilt afterwards because their checked state is read from excluded.
			if (!on) foreach (string n in scored.Select(t => t.Account).Distinct()) excluded.Add(n);
			BuildAccountBoxes();
			Render();
		}

		/// <summary>
		/// The parameter days shadows the field, so the list is reached as this.days. 0 means all
		/// dates; otherwise From becomes the earliest logged day within the last N calendar days of
		/// the latest day.
		/// </summary>
		private void SetRange(int days)
		{
			if (scored == null || scored.Count == 0) return;
			DateTime hi = this.days[this.days.Count - 1];
			settingDates = true;
			toBox.SelectedIndex = this.days.Count - 1;
			// With days = 7, the bound is the latest day minus 6, and From becomes the first
			// logged day on or after that bound.
			int i = days > 0 ? this.days.FindIndex(d => d >= hi.AddDays(-(days - 1))) : 0;
			fromBox.SelectedIndex = i < 0 ? 0 : i;
			settingDates = false;
			Render();
		}

		/// <summary>
		/// Skips the events raised while the code itself sets the boxes, and any event before the
		/// first load.
		/// </summary>
		private void OnDates() { if (!settingDates && scored != null) Render(); }

		private DateTime? Pick(ComboBox box)
		{
			int i = box.SelectedIndex;
			// Returns null when nothing is selected or the index is past the day list, for example
			// while the boxes are being refilled.
			return i < 0 || i >= days.Count ? (DateTime?)null : days[i];
		}

		private void Render()
		{
			DateTime? a = Pick(fromBox), b = Pick(toBox);
			if (scored == null || !a.HasValue || !b.HasValue) return;
			DateTime from = a.Value, to = b.Value;
			// Swaps the ends, so picking a From after the To still gives a valid range.
			if (from > to) { DateTime t = from; from = to; to = t; }
			// The include set is built from the accounts present in the logs minus the excluded
			// ones, not from the checkboxes.
			HashSet<string> use = new HashSet<string>(scored.Select(t => t.Account).Where(n => !excluded.Contains(n)), StringComparer.OrdinalIgnoreCase);
			current = CoachReport.Build(scored, from, to, use, 10);
			ReportResult r = current;
			// loadError is put in front of the summary, so partial read problems stay visible
			// after filtering.
			status.Text = (loadError != null ? loadError + "   " : "") +
				string.Format(CultureInfo.InvariantCulture,
					"Showing {0:ddd MMM d} to {1:ddd MMM d}, " + (r.Accounts.Count == r.AccountsTotal ? "all accounts" : r.Accounts.Count + " of " + r.AccountsTotal + " accounts") + ": {2} manual trades.   Logs hold {3} trades, {4:MMM d} to {5:MMM d}. Gross P&L before commission; trading days roll at 18:00 ET.",
				from, to, r.Trades, scored.Count, r.FirstDay, r.LastDay);
			// The saved path refers to an earlier export, so it is hidden whenever the view
			// changes.
			savedPath.Visibility = Visibility.Collapsed;

			body.Children.Clear();
			body.Children.Add(TelteRioWindow.Lbl(CoachReport.Headline(r), 18, TelteRioWindow.Txt, true, 0, 4, 0, 12));
			// Without data only the headline is shown.
			if (!r.HasData) return;

			StackPanel tiles = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
			tiles.Children.Add(Tile("Net P&L, manual", CoachReport.Signed(r.All.Pnl), r.All.Pnl < 0 ? TelteRioWindow.Red : TelteRioWindow.Green));
			tiles.Children.Add(Tile("Trades", r.All.N.ToString(CultureInfo.InvariantCulture), TelteRioWindow.Txt));
			tiles.Children.Add(Tile("Win rate", r.All.WinPct + "%", TelteRioWindow.Txt));
			tiles.Children.Add(Tile("Followed every rule", r.Clean.N.ToString(CultureInfo.InvariantCulture), TelteRioWindow.Txt));
			body.Children.Add(tiles);

			List<string> notes = CoachReport.Notes(r, 6);
			if (notes.Count > 0)
			{
				Section("Coach's notes", null);
				foreach (string n in notes)
					body.Children.Add(TelteRioWindow.Lbl("•  " + n, 13, TelteRioWindow.Txt, false, 4, 2, 0, 2));
			}
			Section("What each rule break cost", "Worst average per trade first. A trade can break more than one rule, so rows overlap and don't add up. \"Followed every rule\" is the baseline to compare with.");
			Bars(r.ByRule);
			Section("Where you entered, against the 5m EMA9", "Zone = within 0.25 ATR of EMA9. Stretched = 0.25-0.75 ATR past it. Chased = more than 0.75 ATR past it.");
			Bars(r.ByLocation);
			// The confluence and filter sections appear only when one of the first three
			// confluence groups has trades.
			if (r.ByConfluence.Take(3).Any(g => g.N > 0))
			{
				Section("Confluence at entry", "Met = every filter that was ON passed. Recorded at each entry fill since Nov 17; older and imported trades show as not recorded.");
				Bars(r.ByConfluence);
				Section("Each filter's check, on or off", "Whether the check passed at entry, even when that filter was switched off: shows what a filter would have done.");
				Bars(r.ByFilter);
			}
			Section("P&L by day", null);
			// Day group names must be in yyyy-MM-dd form; ParseExact throws on anything else. They
			// are then relabelled as a short weekday and date.
			Bars(r.ByDay.Select(g => new ReportGroup { Name = DateTime.ParseExact(g.Name, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("ddd MMM d", CultureInfo.InvariantCulture), N = g.N, Pnl = g.Pnl, WinPct = g.WinPct }).ToList());
			Section("By account", null);
			// Column 3 is P&L and is coloured by sign. A zero AddsPnl shows as "-".
			Table(new[] { "Account", "Trades", "Win %", "P&L", "Avg/trade", "Adds to losers" },
				new[] { 3.0, 1, 1, 1.4, 1.2, 1.4 },
				r.ByAccount.Select(g => new[] { g.Name, g.N.ToString(CultureInfo.InvariantCulture), g.WinPct + "%", CoachReport.Signed(g.Pnl), CoachReport.Signed(g.Avg), g.AddsPnl != 0 ? CoachReport.Signed(g.AddsPnl) : "-" }),
				3);
			Section("Biggest losses", null);
			Table(new[] { "Entry (ET)", "Account", "Max qty", "P&L", "Rules broken" },
				new[] { 1.6, 2, 0.8, 1, 4.0 },
				r.Worst.Select(t => new[] { t.Entry.ToString("MMM d HH:mm", CultureInfo.InvariantCulture), t.Account, t.MaxQty.ToString(CultureInfo.InvariantCulture), CoachReport.Signed(t.Pnl), CoachReport.RulesText(t) }),
				3);
			// Copier trades are summed apart, so this line reports what the sections above leave
			// out.
			if (r.Copier.N > 0)
				body.Children.Add(TelteRioWindow.Lbl(string.Format("Trade-copier trades are left out above: {0} trades, {1}.", r.Copier.N, CoachReport.Signed(r.Copier.Pnl)), 12, TelteRioWindow.Dim, false, 0, 14, 0, 0));
		}

		// -------------------------------- drawing --------------------------------

		private UIElement Tile(string label, string value, Brush color)
		{
			StackPanel p = new StackPanel();
			p.Children.Add(TelteRioWindow.Lbl(label, 12, TelteRioWindow.Dim, false, 0, 0, 0, 0));
			p.Children.Add(new TextBlock { Text = value, FontFamily = TelteRioWindow.Mono, FontSize = 24, Foreground = color, Margin = new Thickness(0, 4, 0, 0) });
			return new Border { Background = TelteRioWindow.Card, BorderBrush = TelteRioWindow.CardEdge,
				BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
				Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 10, 0), Width = 190, Child = p };
		}

		private void Section(string title, string note)
		{
			body.Children.Add(TelteRioWindow.Lbl(title, 15, TelteRioWindow.Txt, true, 0, 18, 0, 4));
			if (note != null) body.Children.Add(TelteRioWindow.Lbl(note, 12, TelteRioWindow.Dim, false, 0, 0, 0, 6));
		}

		// One row per group, bar length from its P&L.
		private void Bars(List<ReportGroup> rows)
		{
			// Groups with no trades are dropped. Bar lengths scale against the largest absolute
			// P&L, with a floor of 1 to avoid dividing by zero when every P&L is 0.
			List<ReportGroup> shown = rows.Where(g => g.N > 0).ToList();
			double max = shown.Count == 0 ? 1 : Math.Max(1, shown.Max(g => Math.Abs(g.Pnl)));
			foreach (ReportGroup g in shown)
			{
				Grid row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				TextBlock label = TelteRioWindow.Lbl(g.Name, 13, TelteRioWindow.Txt, false, 0, 0, 0, 0);
				Grid.SetColumn(label, 0); row.Children.Add(label);
				StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal };
				bool bad = g.Pnl < 0;
				// For P&L values of -500 and +250, max is 500, so the bars are 330 and 165 wide;
				// the 2-pixel minimum keeps zero rows visible.
				bar.Children.Add(new Border { Width = Math.Max(2, 330.0 * Math.Abs(g.Pnl) / max), Height = 14, CornerRadius = new CornerRadius(3),
					Background = bad ? TelteRioWindow.Red : TelteRioWindow.Green, VerticalAlignment = VerticalAlignment.Center });
				bar.Children.Add(new TextBlock { Text = CoachReport.Signed(g.Pnl), FontFamily = TelteRioWindow.Mono, FontSize = 12,
					Foreground = bad ? TelteRioWindow.Red : TelteRioWindow.Green, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
				bar.Children.Add(new TextBlock { Text = "  avg " + CoachReport.Signed(g.Avg) + "/trade", FontFamily = TelteRioWindow.Mono, FontSize = 12,
					Foreground = TelteRioWindow.Txt, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
				bar.Children.Add(TelteRioWindow.Lbl("   " + g.N + " " + (g.N == 1 ? "trade" : "trades") + ", " + g.WinPct + "% won", 12, TelteRioWindow.Dim, false, 0, 0, 0, 0));
				Grid.SetColumn(bar, 1); row.Children.Add(bar);
				body.Children.Add(row);
			}
		}

		private void Table(string[] head, double[] widths, IEnumerable<string[]> rows, int pnlCol)
		{
			// The header row gets pnlCol -1, so none of its cells is coloured as P&L.
			body.Children.Add(TableRow(head, widths, true, -1));
			foreach (string[] cells in rows) body.Children.Add(TableRow(cells, widths, false, pnlCol));
		}

		private UIElement TableRow(string[] cells, double[] widths, bool header, int pnlCol)
		{
			Grid g = new Grid();
			for (int i = 0; i < cells.Length; i++)
			{
				// Columns are star-sized from widths, which needs at least as many entries as
				// there are cells.
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i], GridUnitType.Star) });
				// A P&L cell is red when its formatted text starts with "-" and green otherwise,
				// so colour follows the text made by CoachReport.Signed.
				Brush b = header ? TelteRioWindow.Dim : (i == pnlCol ? (cells[i].StartsWith("-", StringComparison.Ordinal) ? TelteRioWindow.Red : TelteRioWindow.Green) : TelteRioWindow.Txt);
				TextBlock t = TelteRioWindow.Lbl(cells[i], 12, b, header, 0, 4, 8, 4);
				Grid.SetColumn(t, i); g.Children.Add(t);
			}
			return new Border { BorderBrush = TelteRioWindow.CardEdge, BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
		}

		/// <summary>
		/// The HTML is built on the UI thread from current; only the file write runs on the pool.
		/// The file name comes from the range, so exporting the same range again overwrites the
		/// earlier file.
		/// </summary>
		private void Export()
		{
			ReportResult r = current;
			if (r == null) return;
			string html = CoachReport.Html(r, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
			string dir = Path.Combine(baseDir, "reports");
			string file = Path.Combine(dir, string.Format(CultureInfo.InvariantCulture, "coach_report_{0:yyyyMMdd}_{1:yyyyMMdd}.html", r.From, r.To));
			status.Text = "Saving...";
			ThreadPool.QueueUserWorkItem(delegate
			{
				// Written as UTF-8 without a byte-order mark; the result goes back through
				// exportResult for OnPoll to show.
				try { Directory.CreateDirectory(dir); File.WriteAllText(file, html, new UTF8Encoding(false)); exportResult = file; }
				catch (Exception ex) { exportResult = "!" + ex.Message; }
			});
		}
	}
}
