/*
 * Tests the coach's trades through the stand-in's Sim101 account: positions from fills (entry, add
 * to a loser, exit, reversal), the fills, trades and outcomes logs by trading day read back by
 * CoachReport and Calibrator, copier orders kept out of rules and day state, the shadow alerts R8,
 * R10 and R2, stop coverage, the position card, and Restart rebuilding the day from the log.
 */
using System;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// This runs in the shared "Coach" collection because the account, bars and clock are static.
    /// </summary>
    [Collection("Coach")]
    public class CoachTradeTests : CoachFixture
    {
        // Two hours of a slow rise to 20029.75 as history, so the 5m regime is live at 09:00.
        void Go(string config = null)
        {
            // There are 120 bars from 07:01, rising 0.25 a minute, so i = 119 closes at 09:00 at
            // 20029.75.
            History(Day.AddHours(7).AddMinutes(1), 120, i => 20000 + i * 0.25);
            // Single quotes are swapped for double quotes so the config strings in these tests are
            // easier to write.
            Start(config == null ? null : config.Replace('\'', '"'));
        }

        // A bar closing m minutes after 09:00 at price, then a market order that fills there.
        Order At(double m, double price, OrderAction a, int qty = 1, string name = "Entry")
        {
            // Play sets the last price, so the market order submitted next fills at price.
            Play(Day.AddHours(9).AddMinutes(m), price);
            return Submit(Sim, a, qty, name);
        }

        string[][] Log(string file)
        {
            // This skips the header row and splits on plain commas, so field values must not hold
            // commas.
            return File.ReadAllLines(Path.Combine(DataDir, "logs", file)).Skip(1).Select(l => l.Split(',')).ToArray();
        }

        AccountRow Row() { return Coach.Snapshot().Accounts.Single(a => a.Name == "Sim101"); }

        [Fact]
        public void EntryAddToLoserExit_IsOneTradeTheReportFlags()
        {
            Go();
            At(1, 20030, OrderAction.Buy);
            CoachSnapshot s = Coach.Snapshot();
            // This is the entry's distance from EMA9 in ATRs, written with three decimals in
            // invariant culture, the form the logs are expected to use.
            string dist = ((20030 - s.Ema9) / s.Atr).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            At(2, 20020, OrderAction.Buy);
            s = Coach.Snapshot();
            Assert.Equal("Sim101", s.ActiveAccount);
            Assert.Equal(2, s.PosQty);
            // Buying at 20030 and then 20020 gives 2 contracts at an average of 20025.
            Assert.Equal(20025, s.PosAvg);
            // At 20020 that is -5 points × 2 = -10 points, shown as -$20, so one point is $2 per
            // contract.
            Assert.Equal(-20, s.PosOpenPnl);
            // The day P&L already includes the open loss.
            Assert.Equal(-20, s.Accounts[0].DayPnl);
            At(3, 20015, OrderAction.Sell, 2);

            string[][] fills = Log("fills_20261215.csv");
            Assert.Equal(new[] { "entry", "add", "exit" }, fills.Select(f => f[3]));
            // string.Join with start 4 and count 4 takes columns 4 to 7: side, quantity, price and
            // position after.
            Assert.Equal(new[] { "BUY|1|20030|1", "BUY|1|20020|2", "SELL|2|20015|0" }, fills.Select(f => string.Join("|", f, 4, 4)));
            Assert.All(fills, f => Assert.Equal("manual", f[8]));
            Assert.Equal(dist, fills[0][9]);
            string[] t = Log("trades_20261215.csv").Single();
            // The trade row shows entry 20025, exit 20015, -10 points, and -$40 from 10 × 2
            // contracts × $2.
            Assert.Equal("2026-12-15 09:01:00|2026-12-15 09:03:00|2026-12-15|Sim101|LONG|manual|MNQ 12-26|20025|20015|-10|1|2|-40",
                string.Join("|", t, 0, 13));

            var problems = new System.Collections.Generic.List<string>();
            var trades = CoachReport.Load(DataDir, problems);
            // The trades are scored with the coach's own settings before the report is built for
            // the single day.
            CoachReport.Score(trades, Coach.ReportSettingsCopy());
            ReportResult r = CoachReport.Build(trades, Day, Day);
            Assert.Empty(problems);
            Assert.Equal(1, r.Adds.N);
            Assert.Equal(-40, r.Adds.Pnl);
            Assert.Equal(dist, t[14]);
            Assert.Contains("Added to a loser", CoachReport.RulesText(trades[0]).Split(';'));
            Assert.StartsWith("Added to a loser cost the most: 1 trade, -$40", CoachReport.Notes(r)[0]);

            var outcome = Calibrator.ParseImport(File.ReadAllLines(Path.Combine(DataDir, "logs", "outcomes.csv"))).Single();
            // The outcome records the first fill time and -10 points per contract.
            Assert.Equal(("Sim101", Day.AddHours(9).AddMinutes(1), -10.0), (outcome.Account, outcome.EntryEt, outcome.PnlPts));
        }

        [Fact]
        public void Reversal_SplitsIntoTwoTrades_AndTheDayRollsAt1800()
        {
            Go();
            At(1, 20030, OrderAction.Buy);
            // Selling 2 closes the long for +10 points ($20) and opens a short at 20040.
            At(2, 20040, OrderAction.Sell, 2);
            // At 20035 the short is 5 points up, $10 open, so the day P&L is 20 + 10.
            Play(Day.AddHours(9).AddMinutes(3), 20035);
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal((-1, 20040.0, 10.0), (s.PosQty, s.PosAvg, s.PosOpenPnl));
            Assert.Equal(20 + 10, s.Accounts[0].DayPnl);
            Assert.Equal("SHORT 1 MNQ 12-26 @ 20040.00", s.Accounts[0].Position);

            // The short closes after 18:00: the next trading day's logs and day state.
            Play(Day.AddHours(18).AddMinutes(1), 20045);
            Submit(Sim, OrderAction.BuyToCover, 1);
            string[] first = Log("trades_20261215.csv").Single(), second = Log("trades_20261216.csv").Single();
            Assert.Equal("2026-12-15 09:01:00|2026-12-15 09:02:00|LONG|20030|20040|20", string.Join("|", first[0], first[1], first[4], first[7], first[8], first[12]));
            // The short was entered on the 15th but carries trading day 2026-12-16, and loses 5
            // points × $2 = $10.
            Assert.Equal("2026-12-15 09:02:00|2026-12-15 18:01:00|2026-12-16|SHORT|20040|20045|-10",
                string.Join("|", second[0], second[1], second[2], second[4], second[7], second[8], second[12]));
            Assert.Equal("exit", Log("fills_20261216.csv").Single()[3]);
            // The day state has rolled over, so only the short counts: -$10 and one loss.
            Assert.Equal(-10, Row().DayPnl);
            Assert.Equal("1 trades  0W/1L  streak 0", Row().Stats);
        }

        [Fact]
        public void CopierTrades_AreLoggedButCountNowhere()
        {
            Go();
            // Orders named "AI" are treated as copier orders, so the coach shows no position.
            At(1, 20030, OrderAction.Buy, 1, "AI");
            Assert.False(Coach.Snapshot().InPosition);
            At(2, 20020, OrderAction.Sell, 1, "AI");
            At(3, 20020, OrderAction.Buy, 1, "AI");
            At(4, 20000, OrderAction.Sell, 1, "AI");

            Assert.All(Log("fills_20261215.csv"), f => Assert.Equal("copier", f[8]));
            // Copier trades are still logged: -10 points gives -$20 and -20 points gives -$40.
            Assert.Equal(new[] { "copier|-20", "copier|-40" }, Log("trades_20261215.csv").Select(f => f[5] + "|" + f[12]));
            Assert.False(File.Exists(Path.Combine(DataDir, "logs", "outcomes.csv")));
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal("", s.LastAlert);
            Assert.Equal("", s.ActiveAccount);
            // Copier trades leave no alert, no active account, no day P&L and no stats.
            Assert.Equal(("OK", 0.0, "0 trades  0W/0L  streak 0"), (s.Accounts[0].Tag, s.Accounts[0].DayPnl, s.Accounts[0].Stats));
        }

        [Fact]
        public void ShadowRules_R8OutsideTheWindow_R10OnAQuickSecondEntry()
        {
            // The window opens at 09:05, so an entry at 09:01 falls outside it.
            Go("{'rules': {'windowStart': '09:05'}}");
            At(1, 20030, OrderAction.Buy);
            Assert.Equal("09:01:00 Sim101: R8:Notify", Coach.Snapshot().LastAlert);
            At(2, 20030, OrderAction.Sell);
            // This entry comes three minutes after the 09:02 exit and is blocked under R10.
            At(5, 20030, OrderAction.Buy);
            Assert.Equal("09:05:00 Sim101: R10:Block", Coach.Snapshot().LastAlert);
            At(6, 20031, OrderAction.Sell);
            // Column 18 holds the rule codes each trade raised.
            Assert.Equal(new[] { "R8", "R10" }, Log("trades_20261215.csv").Select(f => f[18]));
        }

        [Fact]
        public void NoStop_FiresR2AfterNoStopSeconds_ACoveringStopEndsIt()
        {
            Go("{'rules': {'noStopSeconds': 60}}");
            At(1, 20030, OrderAction.Buy);
            // At 09:01:30 only 30 seconds have passed since the entry, which is under the
            // 60-second limit.
            Play(Day.AddHours(9).AddMinutes(1.5), 20031);
            Assert.Equal("", Coach.Snapshot().LastAlert);
            Play(Day.AddHours(9).AddMinutes(2), 20032);
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal("09:02:00 Sim101: R2:Notify - no full stop on MNQ 12-26", s.LastAlert);
            Assert.False(s.PosFullStop);

            // A sell stop for the full quantity covers the long, and the next bar checks the
            // coverage again.
            Submit(Sim, OrderAction.Sell, 1, "Stop1", OrderType.StopMarket, 20020);
            Play(Day.AddHours(9).AddMinutes(4), 20033);
            s = Coach.Snapshot();
            Assert.True(s.PosFullStop);
            // The hard stop is 10 points below 20030, which is 10 × $2 = $20.
            Assert.Equal((20020.0, 10.0, 20.0), (s.PosHard, s.PosHardPts, s.PosHardUsd));
            // Covering the position ends the alert but does not replace the last one.
            Assert.StartsWith("09:02:00", s.LastAlert);
        }

        [Fact]
        public void Restart_RebuildsTheSameDayFromTheLog()
        {
            Go();
            At(1, 20030, OrderAction.Buy);
            At(2, 20040, OrderAction.Sell);
            At(8, 20040, OrderAction.Buy);
            At(9, 20035, OrderAction.Sell);
            At(10, 20035, OrderAction.Buy, 1, "AI");
            At(11, 20000, OrderAction.Sell, 1, "AI");
            AccountRow before = Row();
            // The closed trades are +10 points ($20) and -5 points (-$10), so the day is +$10. The
            // copier trade adds nothing.
            Assert.Equal((10.0, "2 trades  1W/1L  streak 0", "SIT OUT"), (before.DayPnl, before.Stats, before.Tag));
            // Restart rebuilds the day state from the trades log, and it must match what was there
            // before.
            Coach.Restart();
            AccountRow after = Row();
            Assert.Equal((before.DayPnl, before.Stats, before.Tag), (after.DayPnl, after.Stats, after.Tag));
            // A position open at a restart is no log row: it stays, and closes as one trade.
            At(12, 20010, OrderAction.Buy);
            Coach.Restart();
            At(13, 20020, OrderAction.Sell);
            // Skip(4).Take(5) takes columns 4 to 8, and the Where keeps side, entry and exit.
            Assert.Equal(new[] { "LONG", "20010", "20020" }, Log("trades_20261215.csv").Last().Skip(4).Take(5).Where((f, i) => i == 0 || i > 2).ToArray());
        }

        // An opening order named outside the configured lists ("other") is not the trader's own:
        // it counts for the day neither live nor rebuilt.
        [Fact]
        public void TradesOfUnlistedOrderNames_CountForTheDayNeitherLiveNorAfterRestart()
        {
            Go();
            // "ATM1" is in no configured list of order names, so the trade is logged as "other".
            At(1, 20030, OrderAction.Buy, 1, "ATM1");
            At(2, 20040, OrderAction.Sell);
            Assert.Equal("other", Log("trades_20261215.csv").Single()[5]);
            Assert.Equal((0.0, "0 trades  0W/0L  streak 0"), (Row().DayPnl, Row().Stats));
            Coach.Restart();
            // After Restart, the rebuilt day still leaves the "other" trade out.
            Assert.Equal((0.0, "0 trades  0W/0L  streak 0"), (Row().DayPnl, Row().Stats));
        }
    }
}
