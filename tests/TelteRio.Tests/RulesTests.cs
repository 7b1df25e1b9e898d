/*
 * Tests the shadow rules (R1, R3, the R4 levels, R5, R7, R8, R10, a level set Off), the stop
 * checks R1StopCheckFails and R2Check, Alignment, StopCoverage, and DayState: the roll at 18:00 ET
 * and Rebuild from trade-log lines.
 */
using System;
using System.Collections.Generic;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// The rule tests pass only fixed values, so each expected verdict follows from its InlineData
    /// row.
    /// </summary>
    public class RulesTests
    {
        [Theory]
        [InlineData("plain", "")]
        [InlineData("second add to loser", "R1:Block")]
        [InlineData("first add to loser", "")]
        [InlineData("short in longs", "R3:Notify")]
        [InlineData("short in longs, stale", "")]
        [InlineData("day -500", "R4_50:Notify")]
        [InlineData("day -800", "R4_75:Notify")]
        [InlineData("day -1000", "R4_100:Block")]
        [InlineData("loss 90s ago", "R5:Confirm")]
        [InlineData("bigger after a loss", "R5:Confirm")]
        [InlineData("day +400", "R7:Confirm")]
        [InlineData("at 16:00", "R8:Notify")]
        [InlineData("at 05:59", "R8:Notify")]
        [InlineData("entry 100s after the last", "R10:Block")]
        [InlineData("entry 100s after the last, R10 off", "")]
        [InlineData("at 16:30, entry 100s after the last", "R10:Block;R8:Notify")]
        public void EvaluateOpening_FiresEachBreachedRule(string setup, string actions)
        {
            // The baseline is a long entry at Monday 09:30 in a LongsOk regime, with a daily loss
            // limit of 1000, banking at 400 and 20 dollars a point. The plain case fires nothing,
            // so each setup string changes only what its rule looks at.
            var cfg = new RuleConfig();
            var day = new DayState();
            var c = new OpenContext { Kind = "entry", IsLong = true, Regime = RegimeState.LongsOk, RegimeApplies = true,
                DailyLoss = 1000, Banking = 400, TimeEt = TestData.Mon, DollarsPerPointAfter = 20, Day = day };
            if (setup.Contains("add to loser")) { c.Kind = "add"; c.AddToLoser = true; c.AddsToLoserNow = setup.StartsWith("second") ? 2 : 1; }
            if (setup.StartsWith("short")) c.IsLong = false;
            c.RegimeStale = setup.EndsWith("stale");
            // Substring(4) takes the number after "day ", so "day -800" gives -800. That is 80% of
            // the 1000 limit and fires R4_75. -1000 reaches the full limit and blocks.
            if (setup.StartsWith("day")) c.DayPnlBefore = double.Parse(setup.Substring(4), System.Globalization.CultureInfo.InvariantCulture);
            if (setup == "loss 90s ago") day.LastLossExitEt = TestData.Mon.AddSeconds(-90);
            if (setup == "bigger after a loss")
            {
                day.LastLossExitEt = TestData.Mon.AddMinutes(-5);
                // The last trade lost at 2 dollars a point and this entry is at 20, so R5 asks for
                // confirmation even five minutes after the loss.
                day.LastTradeResult = -50; day.LastTradeDollarsPerPoint = 2;
            }
            // Substring(3, 5) takes "HH:mm", so "at 16:30, entry..." gives 16:30. The 16:00 and
            // 05:59 rows both fire R8.
            if (setup.StartsWith("at ")) c.TimeEt = TestData.Mon.Date.Add(TimeSpan.Parse(setup.Substring(3, 5)));
            if (setup.Contains("100s after")) c.SecondsSinceLastEntry = 100;
            if (setup.EndsWith("R10 off")) cfg.Levels["R10"] = "Off";

            var v = ShadowRules.EvaluateOpening(c, cfg);
            Assert.Equal(actions, v.ActionsText);
            // RulesText is expected to be ActionsText without the level suffixes, in the same
            // order.
            Assert.Equal(actions.Replace(":Block", "").Replace(":Notify", "").Replace(":Confirm", ""), v.RulesText);
        }

        [Theory]
        [InlineData(1, 1, true, 2, 1, true)]
        [InlineData(1, 1, true, -3, 2, true)]
        [InlineData(1, 1, true, 2, 2, false)]
        [InlineData(2, 1, true, 2, 0, false)]   // past the approved count: R1's job
        [InlineData(0, 1, true, 2, 0, false)]
        [InlineData(1, 1, false, 2, 0, false)]
        [InlineData(1, 1, true, 0, 0, false)]
        public void R1StopCheckFails_OnlyForAnApprovedAddWithoutFullStops(int adds, int max, bool require, int qty, int covered, bool fails)
        {
            // A failure needs an add within the approved count (1 to max), the require flag, an
            // open position and fewer covering stops than its size. For example, -3 with 2 covered
            // fails.
            Assert.Equal(fails, ShadowRules.R1StopCheckFails(adds, max, require, qty, covered));
        }

        [Theory]
        [InlineData(130, 2, 1, "R2_2N")]
        [InlineData(75, -2, 1, "R2")]
        [InlineData(30, 2, 0, null)]
        [InlineData(500, 2, 2, null)]
        [InlineData(500, 0, 0, null)]
        public void R2Check_EscalatesAtTwiceN(double secs, int qty, int covered, string rule)
        {
            // With N = 60, a position uncovered for 130 s, which is past twice N, gives R2_2N, and
            // 75 s gives R2. Under N, full cover or a flat position gives null.
            Assert.Equal(rule, ShadowRules.R2Check(secs, qty, covered, 60));
        }

        [Theory]
        [InlineData(true, RegimeState.LongsOk, false, "WITH")]
        [InlineData(false, RegimeState.ShortsOk, false, "WITH")]
        [InlineData(true, RegimeState.ShortsOk, false, "AGAINST")]
        [InlineData(false, RegimeState.LongsOk, false, "AGAINST")]
        [InlineData(true, RegimeState.Flat, false, "FLAT")]
        [InlineData(true, RegimeState.Warmup, false, "UNKNOWN")]
        [InlineData(true, RegimeState.LongsOk, true, "UNKNOWN")]
        public void Alignment_OfAnOpening(bool isLong, RegimeState r, bool stale, string label)
        {
            // A stale regime gives UNKNOWN even when the side agrees with it.
            Assert.Equal(label, ShadowRules.Alignment(isLong, r, stale));
        }

        [Fact]
        public void StopCoverage_CountsClosingStopsUpToThePosition()
        {
            double worst;
            var stops = new List<StopOrderInfo> {
                new StopOrderInfo { IsBuy = false, RemainingQty = 2, StopPrice = 19990 },
                new StopOrderInfo { IsBuy = false, RemainingQty = 2, StopPrice = 19980 },
                new StopOrderInfo { IsBuy = true, RemainingQty = 5, StopPrice = 20050 },
                new StopOrderInfo { IsBuy = false, RemainingQty = 0, StopPrice = 19900 } };
            // A long 3 counts only sell stops with remaining quantity: 2 + 2 capped at 3. Worst is
            // the farthest of these, 19980. The empty 19900 stop is not used.
            Assert.Equal(3, StopCoverage.Covered(stops, 3, 20000, out worst));
            Assert.Equal(19980, worst);
            // A short 6 counts only the buy stop, 5 of 6.
            Assert.Equal(5, StopCoverage.Covered(stops, -6, 20000, out worst));
            Assert.Equal(20050, worst);
            Assert.Equal(0, StopCoverage.Covered(stops, 0, 20000, out worst));

            // RiskToStop multiplies the size, the points to the stop and the dollars a point: 3 ×
            // 20 points × 2 = 120. A short with its stop 30 below gives -60. A stop price of 0
            // gives 0.
            Assert.Equal(120, StopCoverage.RiskToStop(3, 20000, 19980, 2));
            Assert.Equal(-60, StopCoverage.RiskToStop(-1, 20000, 19970, 2));   // a short's stop below: locked-in gain
            Assert.Equal(0, StopCoverage.RiskToStop(3, 20000, 0, 2));
        }

        [Fact]
        public void DayState_RollsAt18Et()
        {
            var d = new DayState();
            DateTime t = new DateTime(2025, 3, 3, 17, 59, 0);
            d.RollIfNeeded(t);
            Assert.Equal(t.Date, d.TradingDay);
            // The second argument is kept as LastTradeDollarsPerPoint.
            d.OnTradeClosed(new ClosedTrade { Realized = -50, ExitEt = t }, 20);
            d.DayEvents.Add("R2");
            // 17:59:59 is still before 18:00, so the loss counts survive.
            d.RollIfNeeded(t.AddSeconds(59));
            Assert.Equal(new object[] { 1, 1, (double?)-50, 20.0 }, new object[] { d.Trades, d.Losses, d.LastTradeResult, d.LastTradeDollarsPerPoint });

            // At 18:00 the trading day moves to the next date and the trades, losses, last loss,
            // last result and day events are cleared.
            d.RollIfNeeded(t.AddMinutes(1));
            Assert.Equal(t.Date.AddDays(1), d.TradingDay);
            Assert.Equal(new object[] { 0, 0, null, null, 0 }, new object[] { d.Trades, d.Losses, d.LastLossExitEt, d.LastTradeResult, d.DayEvents.Count });
            // Friday 18:00 rolls to the next calendar date.
            Assert.Equal(new DateTime(2025, 3, 1), DayState.TradingDayOf(new DateTime(2025, 2, 28, 18, 0, 0)));
        }

        static string Row(string entry, string exit, string acct, string source, string inst, int qty, double pnl, string notes = "")
        {
            // Every row carries trading_day 2025-03-03, so Rebuild must pick the day from the exit
            // time: the Mar 2 17:55 row is left out.
            return string.Join(",", entry, exit, "2025-03-03", acct, "LONG", source, inst, "20000", "20001", "1", "0",
                qty.ToString(), pnl.ToString(System.Globalization.CultureInfo.InvariantCulture), "WITH", "0.1", "1", "2", "LONGS_OK", "", notes);
        }

        [Fact]
        public void Rebuild_ReplaysTodaysOwnTradesPerAccountInExitOrder()
        {
            var lines = new[] {
                TestData.TradesHeader,
                Row("2025-03-03 11:00:00", "2025-03-03 11:05:00", "A", "manual", "MNQ 03-25", 2, -30),
                Row("2025-03-03 10:00:00", "2025-03-03 10:05:00", "A", "external", "NQ 03-25", 1, 100),
                Row("2025-03-03 09:40:00", "2025-03-03 09:45:00", "A", "manual", "MNQ 03-25", 1, 40),
                Row("2025-03-03 10:30:00", "2025-03-03 10:35:00", "A", "copier", "MNQ 03-25", 1, 500),
                Row("2025-03-03 10:40:00", "2025-03-03 10:45:00", "A", "manual", "MNQ 03-25", 1, -900, "ENFORCED"),
                Row("2025-03-02 17:50:00", "2025-03-02 17:55:00", "A", "manual", "MNQ 03-25", 1, 70),
                Row("2025-03-03 12:00:00", "2025-03-03 12:01:00", "B", "seeded", "ES 03-25", 3, 0),
                "2025-03-03 12:00:00,2025-03-03 12:30:00,short,row" };

            // For A, the counts keep only +40, +100 and -30, which total 110. The copier +500 and
            // the ENFORCED -900 are left out. In exit order the last trade is -30, at 2 MNQ lots:
            // 4 dollars a point, with no win streak. B's seeded three ES lots give 150 a point and
            // no win or loss at 0. The short final row is skipped.
            var days = DayState.Rebuild(lines, new DateTime(2025, 3, 3));
            Assert.Equal(new[] { "A", "B" }, new List<string>(days.Keys));
            var a = days["A"];
            Assert.Equal(new object[] { 3, 2, 1, 0, 110.0, -30.0, 4.0 },
                new object[] { a.Trades, a.Wins, a.Losses, a.WinStreak, a.OwnRealized, a.LastTradeResult, a.LastTradeDollarsPerPoint });
            Assert.Equal(new DateTime(2025, 3, 3, 11, 5, 0), a.LastLossExitEt);
            Assert.Equal(new DateTime(2025, 3, 3), a.TradingDay);
            var b = days["B"];
            Assert.Equal(new object[] { 1, 0, 0, 150.0 }, new object[] { b.Trades, b.Wins, b.Losses, b.LastTradeDollarsPerPoint });
        }
    }
}
