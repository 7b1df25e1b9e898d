/*
 * Tests the Calibrator on outcome rows (ParseImport, FillStreaks, Compute, Apply) below and above
 * 30 trades, and MarketBaseline (To5m, Run, Summary) on generated 1m bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// ParseImport, FillStreaks, Compute and Apply are called in that order, since each step reads
    /// what the one before filled in.
    /// </summary>
    public class CalibrationTests
    {
        [Fact]
        public void BelowThirtyTrades_ParsesRowsButKeepsTheDefaults()
        {
            // Six valid rows, then three the parser drops: one with no fields, one with an
            // unparsable time, one with a non-numeric pnl. The 18:30 row and the row with an empty
            // dist_atr are kept.
            var rows = Calibrator.ParseImport(new[] {
                "entry_time,account,side,pnl_pts,mae_pts,mfe_pts,dist_atr",
                "2025-03-03 09:31:00,A,LONG,5,-2,6,0.1",
                "2025-03-03 09:40:00,A,LONG,4,1,8,",
                "2025-03-03 09:50:00,A,SHORT,0,1,2,0.5",
                "2025-03-03 10:00:00,A,LONG,-6,7,1,1.2",
                "2025-03-03 10:10:00,B,LONG,3,1,12,-0.8",
                "2025-03-03 18:30:00,A,LONG,2,0,3,0",
                "junk", "bad-time,A,LONG,1,1,1", "2025-03-03 10:20:00,A,LONG,x,1,1" });
            Assert.Equal(6, rows.Count);
            // mae_pts of -2 reads back as 2.0, so the sign is dropped; an empty dist_atr gives a
            // null DistAtr, not zero.
            Assert.Equal(new object[] { 2.0, 6.0, (double?)0.1 }, new object[] { rows[0].MaePts, rows[0].MfePts, rows[0].DistAtr });
            Assert.Null(rows[1].DistAtr);

            Calibrator.FillStreaks(rows);
            // Pnl runs 5, 4, 0, -6, 3, 2. The 0 trade leaves the streak at 2 instead of resetting
            // it, and the loss resets it. Row 5 (account A, 18:30) shows 0 although row 4 was a
            // win, so row 4's account B trade does not carry into it.
            Assert.Equal(new[] { 0, 1, 2, 2, 0, 0 }, rows.Select(r => r.WinStreakBefore));

            var c = new PromptConfig();
            var s = Calibrator.Compute(rows, c);
            // Wins of 5, 4, 3 and 2 average 3.5, and the single loss of 6 comes out as a positive
            // 6.0. The five rows with a distance split 2/1/1/1 across the buckets; AfterStreak
            // holds the two rows with a streak of 2 before them.
            Assert.Equal(new object[] { 6, false, 3.5, 6.0, 2, 1, 1, 1, 2 },
                new object[] { s.N, s.Ready, s.AvgWinPts, s.AvgLossPts, s.Zone.N, s.Stretch.N, s.Chase.N, s.Deep.N, s.AfterStreak.N });
            // MFE runs 6, 8, 2, 1, 12, 3 over all six rows: three reach the first level (6, 8,
            // 12), two the second, and only the 12 the third.
            Assert.Equal(new[] { 0.5, 2.0 / 6, 1.0 / 6 }, s.ReachRate);

            // Below 30 trades Apply still writes notes, but it keeps the default cut of 6 and the
            // '?' hit rates.
            Assert.Equal("Calibrating: 6 of 30 trades. Using defaults.", Calibrator.Apply(s, null, "20/10", c));
            Assert.Equal("your entries at/behind EMA9: only 2 trades so far", c.ZoneNote);
            Assert.Equal("protect the run - your own streak stats need more trades", c.StreakNote);
            Assert.Equal(new[] { "?", "?", "?" }, c.TargetHit);
            Assert.Equal(6, c.CutPts);

            Calibrator.Apply(Calibrator.Compute(new List<TradeSample>(), c), null, "20/10", c);
            Assert.Equal("chasing: no personal history yet", c.ChaseNote);
        }

        [Fact]
        public void AboveThirtyTrades_CalibratesNotesSizesAndReach()
        {
            double[] dist = { 0.1, 0.5, 1.0, -0.8, 0.0 };
            // Ten rows a day over four days. k % 4 gives win, win, win, loss (4, 4, 4, -8) and MFE
            // 0, 4, 8, 12, and dist cycles through its five values, eight rows each.
            var lines = Enumerable.Range(0, 40).Select(k => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss},A,LONG,{1},0,{2},{3}", TestData.Mon.Date.AddDays(k / 10).AddHours(9).AddMinutes(5 * (k % 10)),
                k % 4 == 3 ? -8 : 4, 4 * (k % 4), dist[k % 5]));
            var rows = Calibrator.ParseImport(lines);
            Calibrator.FillStreaks(rows);
            var c = new PromptConfig();
            var s = Calibrator.Compute(rows, c);
            Assert.True(s.Ready);
            // Streaks restart each day. With ten rows a day the W W W L cycle shifts by two, so
            // each day has four rows with 2+ wins before them: 16 in all, not the 20 an unbroken
            // cycle would give.
            Assert.Equal(new[] { 16, 8, 16, 24 }, new[] { s.Zone.N, s.Chase.N, s.AfterStreak.N, s.BeforeStreak.N });

            var baseline = new BaselineResult { Trades = 25, Wins = 15, Days = 5, TotalPts = 50, BreakevenWin = 0.5 };
            // 15 wins of 25 is 60%, 50 points over 25 trades is +2.00, and BreakevenWin 0.5 is the
            // 50% needed.
            Assert.Equal("Calibrated on 40 of your trades (Mar 3-Mar 6). market baseline (5d, ATR 1R): 60% win vs 50% needed, +2.00 pts/trade over 25 setups",
                Calibrator.Apply(s, baseline, "ATR 1R", c));
            Assert.Equal("your entries at/behind EMA9: 75% win, +1.0 pts avg (16 trades)", c.ZoneNote);
            Assert.Equal("your chased entries: 75% win, +1.0 pts avg (8 trades)", c.ChaseNote);
            // The after-streak rows split evenly into wins of 4 and losses of 8, so -2.0. The
            // other 24 rows hold 22 wins and 2 losses: (88 - 16) / 24 = +3.0.
            Assert.Equal("after 2+ wins in a row your next trades: -2.0 pts avg (16 trades) vs +3.0 otherwise", c.StreakNote);
            Assert.Equal(new object[] { 8.0, 4.0 }, new object[] { c.CutPts, c.TypicalWinPts });
            Assert.Equal(new[] { "50%", "50%", "25%" }, c.TargetHit);
        }

        [Fact]
        public void To5m_FoldsMinuteBarsOntoFiveMinuteMarks()
        {
            // Minute bars closing at :01 to :10 fold into two 5m bars stamped by their close time.
            // The first opens at the first bar's 100 and closes at the fifth bar's 104.
            var five = MarketBaseline.To5m(TestData.Bars(TestData.Mon.AddMinutes(1), 10, 1, i => 100 + i));
            Assert.Equal(2, five.Count);
            var b = five[0];
            Assert.Equal(new object[] { TestData.Mon.AddMinutes(5), 100.0, 104.5, 99.5, 104.0, 5100.0 },
                new object[] { b.CloseEt, b.O, b.H, b.L, b.C, b.V });
            Assert.Equal(TestData.Mon.AddMinutes(10), five[1].CloseEt);
        }

        // Four days of 06:00-16:00 1m bars: a trend (up, down, up, down) with a sine wave on it.
        static List<OhlcvBar> Days(double slope, double amp, int period)
        {
            var b1 = new List<OhlcvBar>();
            for (int d = 0; d < 4; d++)
                b1.AddRange(TestData.Bars(TestData.Mon.Date.AddDays(d).AddHours(6).AddMinutes(1), 600, 1,
                    i => 20000 + (d % 2 == 0 ? 1 : -1) * slope * i + amp * Math.Sin(2 * Math.PI * i / period)));
            return b1;
        }

        /// <summary>
        /// The fixed-bracket totals check as wins × 10 − losses × 20. In the first case that is 9 ×
        /// 10 − 24 × 20 = −390, and the 1.5 ATR stop turns the same market into −100.25.
        /// </summary>
        [Theory]
        [InlineData(0.3, 10, 60, 0, false, 33, 9, 33, -390, 4)]
        [InlineData(0.3, 10, 60, 0, true, 7, 7, 7, 70, 3)]
        [InlineData(0.25, 6, 30, 0, false, 66, 64, 2, 600, 4)]
        [InlineData(0.3, 10, 60, 1.5, false, 33, 7, 33, -100.25, 4)]
        public void Run_ReplaysThePullbackRule(double slope, double amp, int period, double stopAtr, bool rsi,
            int trades, int wins, int limits, double total, int days)
        {
            var b1 = Days(slope, amp, period);
            var s = new BaselineSettings { StopAtr = stopAtr, TargetR = 1, RsiOnLimits = rsi };
            var r = MarketBaseline.Run(b1, s);
            Assert.Equal(new object[] { trades, wins, limits, trades - limits, days }, new object[] { r.Trades, r.Wins, r.LimitTrades, r.StopTrades, r.Days });
            Assert.Equal(total, r.TotalPts, 6);
            Assert.Equal(total, r.LimitPts + r.StopPts, 6);
            // A fixed 20-point stop against a 10-point target needs 20 / 30 wins to break even; an
            // ATR stop with TargetR 1 needs half.
            Assert.Equal(stopAtr > 0 ? 0.5 : 20.0 / 30, r.BreakevenWin, 9);
            if (stopAtr == 0)   // fixed 20/10 bracket: every exit here is a full stop or target
                Assert.Equal(wins * 10 - (trades - wins) * 20, total);
        }

        [Fact]
        public void Run_NeedsFiveHundredBars()
        {
            // 499 bars, one short of 500, give no trades. The breakeven still comes from the
            // default 20/10 bracket.
            var r = MarketBaseline.Run(Days(0.3, 10, 60).Take(499).ToList(), new BaselineSettings());
            Assert.Equal(0, r.Trades);
            Assert.Equal(20.0 / 30, r.BreakevenWin, 9);
            Assert.Equal("market baseline: not enough recent data yet", r.Summary("20/10"));
        }
    }
}
