/*
 * Tests CoachReport end to end: Load -> Score -> Build -> Notes -> Html on fills and trades logs
 * and a history import written to a temporary folder, with a copier trade that stays out of the
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// Every fact starts from LoadAndScore, so all three see the same thirteen scored trades and
    /// differ only in the range and accounts passed to Build.
    /// </summary>
    public class ReportTests
    {
        // entry/exit as "MM-dd HH:mm:ss" in 2025.
        static string T(string entry, string exit, string acct, string source, double pnl, int adds = 0, string align = "WITH", int qty = 1)
        {
            // Builds a trades-log row in TestData.TradesHeader column order: a blank trading_day,
            // side LONG, prices 20000 to 20001, pnl_pts 0.5, then adds_to_loser, max_qty,
            // pnl_gross, alignment, a blank entry_dist_atr, mae 1, mfe 2 and regime LONGS_OK. The
            // pnl uses the invariant culture so a comma-decimal culture cannot split the field.
            return string.Join(",", "2025-" + entry, "2025-" + exit, "", acct, "LONG", source, "MNQ 03-25", "20000", "20001", "0.5",
                adds, qty, pnl.ToString(System.Globalization.CultureInfo.InvariantCulture), align, "", "1", "2", "LONGS_OK", "", "");
        }

        static string F(string time, string acct, string dist, string on, string pass)
        {
            // Builds a fills-log row for a one-lot LONG manual entry at 20000. The tests vary only
            // the time, the account, entry_dist_atr, filters_on and filters_pass.
            return string.Join(",", "2025-" + time, acct, "MNQ 03-25", "entry", "LONG", "1", "20000", "1", "manual", dist, "LONGS_OK", on, pass);
        }

        /// <summary>
        /// Writes two trades logs, a fills log and a history import, then loads and scores them
        /// with default settings. Score runs before the using block ends, so the folder is still
        /// there while the files are read. An expected count of 13 from 16 rows means the seeded
        /// row, the "03-03 bad" row and the history row two seconds after the logged A 09:30 trade
        /// are left out without adding to problems.
        /// </summary>
        static List<ReportTrade> LoadAndScore(List<string> problems)
        {
            using (var tmp = new TempDir())
            {
                // The fills carry the entry distance and filters for the A trades at 09:30, 09:33
                // and 09:40. The 09:30 fill is 400 ms after that trade's entry. In the asserted
                // accounts, the A!Sim rows come out as account A.
                tmp.Write("logs/fills_20250303.csv",
                    "time_et,account,instrument,kind,side,qty,price,position_after,source,entry_dist_atr,regime,filters_on,filters_pass",
                    F("03-03 09:30:00.400", "A!Sim", "0.1", "ADX", "VROC+|ADX-"),
                    F("03-03 09:33:00", "A", "0.9", "", "VROC+|ADX+"),
                    F("03-03 09:40:00", "A", "0.5", "VROC|ADX", "VROC+|ADX+"),
                    "2025-03-03 09:41:00,A,MNQ 03-25,exit,SHORT,1,20001,0,manual,,LONGS_OK,,");
                tmp.Write("logs/trades_20250303.csv", TestData.TradesHeader,
                    T("03-03 09:30:00", "03-03 09:32:00", "A!Sim", "manual", -100, 1, "WITH", 2),
                    T("03-03 09:33:00", "03-03 09:36:00", "A", "manual", 50, 0, "AGAINST"),
                    T("03-03 09:40:00", "03-03 09:44:00", "A", "manual", 60),
                    T("03-03 09:45:00", "03-03 09:47:00", "A", "copier", 200),
                    T("03-03 09:50:00", "03-03 09:55:00", "A", "manual", 30),
                    T("03-03 10:00:00", "03-03 10:05:00", "B", "manual", -350),
                    T("03-03 10:20:00", "03-03 10:25:00", "B", "external", -20),
                    T("03-03 10:30:00", "03-03 10:35:00", "B", "seeded", -999),
                    T("03-03 bad", "03-03 10:35:00", "B", "manual", -999));
                // The last row is dated Mar 5 although the file is for Mar 4, and ByDay later
                // reports it under 2025-03-05, so the day comes from the row.
                tmp.Write("logs/trades_20250304.csv", TestData.TradesHeader,
                    T("03-04 09:30:00", "03-04 09:40:00", "A", "manual", 500),
                    T("03-04 09:50:00", "03-04 09:55:00", "A", "manual", 10),
                    T("03-05 10:00:00", "03-05 10:05:00", "B", "manual", 40));
                // The copier column marks B's Feb 28 row, so it counts as a copier trade.
                tmp.Write("history_import.csv",
                    "entry_time_et,exit_time_et,account,instrument,side,pnl,max_qty,adds_to_loser,alignment,dist_atr,copier",
                    "2025-02-28 10:00:00,2025-02-28 10:05:00,A,MNQ 03-25,long,80,1,0,WITH,0.2,",
                    "2025-03-03 09:30:02,2025-03-03 09:32:00,A,MNQ 03-25,long,-100,1,0,WITH,,",
                    "2025-02-28 11:00:00,2025-02-28 11:05:00,B,MNQ 03-25,long,15,1,0,WITH,,TRUE",
                    "2025-02-27 10:00:00,2025-02-27 10:05:00,C,MNQ 03-25,short,-40,1,0,WITH,,");
                var trades = CoachReport.Load(tmp.Dir, problems);
                CoachReport.Score(trades, new ReportSettings());
                return trades;
            }
        }

        [Fact]
        public void Load_JoinsFillsToTrades_AddsHistory_AndScoresEachRule()
        {
            var problems = new List<string>();
            var t = LoadAndScore(problems);
            Assert.Empty(problems);
            Assert.Equal(13, t.Count);
            Assert.Equal(new[] { "C", "A", "B", "A", "A", "A", "A", "A", "B", "B", "A", "A", "B" }, t.Select(x => x.Account));
            Assert.Equal(new[] { "history", "history", "history" }, t.Take(3).Select(x => x.Source));
            Assert.Equal(new[] { false, false, true }, t.Take(3).Select(x => x.Copier));

            var first = t[3];   // A 09:30: the fill 400 ms later still matches
            // The instrument keeps only the root, "MNQ" from "MNQ 03-25". The 09:30 fill gives
            // Dist 0.1, and its filters_pass "VROC+|ADX-" gives VROC passed and ADX failed.
            Assert.Equal(new object[] { "MNQ", "LONG", 2, (double?)0.1, "zone / at EMA9", "Confluence not met", true, false },
                new object[] { first.Instrument, first.Side, first.MaxQty, first.Dist, first.Location, first.Confluence, first.FilterPassed("VROC"), first.FilterPassed("ADX") });
            Assert.Equal("Added to a loser", CoachReport.RulesText(first));
            // A 09:33 has a fill distance of 0.9 ATR, is logged AGAINST, and enters one minute
            // after the -100 loss that exited at 09:32.
            Assert.Equal("Chased (>0.75 ATR); Against the 5m regime; Broke SIT OUT (after a loss); Broke the cool-down", CoachReport.RulesText(t[4]));
            // A 09:50 follows three wins (50, 60, copier 200). B 10:20 comes after B's -350. A's
            // Mar 4 09:50 trade comes after +500 that day. That gives the day-before sum here:
            // -100 + 50 + 60 + 200 = 210.
            Assert.Equal(new[] { "none", "none", "After a win streak", "none", "Past half the daily loss", "none", "Past banking", "none" },
                t.Skip(5).Select(CoachReport.RulesText));
            // Filters off comes from the blank filters_on on the 09:33 fill. The copier trade at
            // 09:45 has no fill, so it is Not recorded.
            Assert.Equal(new[] { "Filters off", "Confluence met", "Not recorded" }, t.Skip(4).Take(3).Select(x => x.Confluence));
            Assert.Equal(210, t[7].DayPnlBefore);   // the copier's +200 counts toward the day
        }

        [Fact]
        public void Build_Notes_AndHtml_OverTheRange()
        {
            // The start carries a 12:00 time, yet the Mar 3 morning trades are counted, so the
            // range is taken by day.
            var r = CoachReport.Build(LoadAndScore(new List<string>()), new DateTime(2025, 3, 3, 12, 0, 0), new DateTime(2025, 3, 5));
            // Nine trades in range without the copier: Mar 3 gives -100+50+60+30-350-20 = -330,
            // and Mar 4 and Mar 5 give 510+40, for 220. Six of nine won, so 67%. The four no-rule
            // trades are 60, -350, 500 and 40, which sum to 250.
            Assert.Equal(new object[] { 9, 220.0, 67, 4, 250.0, 1, 200.0 },
                new object[] { r.All.N, r.All.Pnl, r.All.WinPct, r.Clean.N, r.Clean.Pnl, r.Copier.N, r.Copier.Pnl });
            Assert.Equal(new[] { "Added to a loser", "Past half the daily loss", "Past banking", "After a win streak", "Chased (>0.75 ATR)",
                "Against the 5m regime", "Broke SIT OUT (after a loss)", "Broke the cool-down", "Followed every rule" }, r.ByRule.Select(g => g.Name));
            Assert.Equal(new[] { 1, 1, 1 }, r.ByLocation.Select(g => g.N));
            // The three trades with fills get one confluence label each, and the six without fills
            // share Not recorded.
            Assert.Equal(new[] { 1, 1, 1, 6 }, r.ByConfluence.Select(g => g.N));
            Assert.Equal(new[] { 10.0, 0, 110, -100 }, r.ByFilter.Select(g => g.Pnl));
            Assert.Equal(new[] { "2025-03-03:-330", "2025-03-04:510", "2025-03-05:40" }, r.ByDay.Select(g => g.Name + ":" + g.Pnl));
            // B's -330 comes before A's +550.
            Assert.Equal(new[] { "B", "A" }, r.ByAccount.Select(g => g.Name));
            Assert.Equal(new[] { -350.0, -100, -20 }, r.Worst.Select(x => x.Pnl));
            // 320 is the 220 total minus the single add-to-loser trade's -100.
            Assert.Equal("Adding to losers cost -$100 over 1 trades. Every other trade together made +$320.", CoachReport.Headline(r));

            // 63 is 250/4 = 62.5 rounded. A makes -100+50+60+30+500+10 = 550 over 6 trades, so
            // 91.7 rounds to 92. B makes -350-20+40 = -330.
            Assert.Equal(new[] {
                "Added to a loser cost the most: 1 trade, -$100, against +$63 a trade for the 4 trades that broke no rule.",
                "Without the trades that added to a loser, this range would be +$320 instead of +$220.",
                "Mar 3 accounts for -$330. The other 2 days together made +$550.",
                "A did best: +$550 over 6 trades (+$92 a trade). B did worst: -$330 over 3.",
                "The trade copier is not in these totals: 1 trades, +$200." }, CoachReport.Notes(r));

            string html = CoachReport.Html(r, "2025-03-06 08:00");
            // The range in the title is joined by an en dash.
            Assert.Contains("<title>Coach report Mar 3, 2025 – Mar 5, 2025</title>", html);
            Assert.Contains("Accounts: all (3)", html);
            Assert.Contains("<b class=\"ok\">+$220</b>", html);
            Assert.Contains("<h2>Confluence at entry</h2>", html);
            Assert.Contains("<tr><td>2025-03-03 10:00</td><td>B</td><td class=\"n\">1</td><td class=\"n bad\">-$350</td><td>none</td></tr>", html);
            Assert.Contains("Trade-copier trades are left out above: 1 trades, +$200.", html);
            Assert.EndsWith("Not trading advice.</p></body></html>", html);
        }

        [Fact]
        public void Build_SelectsAccountsAndDays()
        {
            var scored = LoadAndScore(new List<string>());
            // B on Mar 3 has two trades in range, -350 and the external -20, which gives -370.
            var b = CoachReport.Build(scored, new DateTime(2025, 3, 3), new DateTime(2025, 3, 3), new[] { "B" });
            Assert.Equal("No adds to losers in this range. Net -$370 over 2 trades.", CoachReport.Headline(b));
            Assert.Contains("Accounts: B</p>", CoachReport.Html(b, ""));
            // Dropping the -20 trade flagged past half the daily loss leaves -350.
            Assert.Equal("Without the trades that were flagged \"past half the daily loss\", this range would be -$350 instead of -$370.", CoachReport.Notes(b)[1]);

            var hist = CoachReport.Build(scored, new DateTime(2025, 2, 27), new DateTime(2025, 2, 28));
            // The Feb 27 to 28 range gives C's -40 and A's +80, so two trades and 40. B's +15
            // copier row is kept apart.
            Assert.Equal(new object[] { 2, 40.0, 1, 15.0 }, new object[] { hist.All.N, hist.All.Pnl, hist.Copier.N, hist.Copier.Pnl });

            // A range with no trades yields no notes and an HTML body that ends in the empty-range
            // sentence.
            var none = CoachReport.Build(scored, new DateTime(2025, 4, 1), new DateTime(2025, 4, 2));
            Assert.Empty(CoachReport.Notes(none));
            Assert.EndsWith("No manual trades in this date range.</p></body></html>", CoachReport.Html(none, ""));
        }
    }
}
