/*
 * Tests the coach's calibration as NinjaTrader starts it: the market baseline from several days of
 * 1-minute history (checked against MarketBaseline.Run on the same bars) for the configured days,
 * and the personal stats from DataDir/logs/outcomes.csv below 30 trades, after closed manual and
 * external trades, at 30 (the plan's cut from the average loss), after Restart, and switched off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    [Collection("Coach")]
    public class CoachCalibrationTests : CoachFixture
    {
        private const string Bracket = "\"bracket\": {\"stopTicks\": 16, \"targetTicks\": 16}";

        private static double Wave(int i) { return 20000 + 0.3 * i + 6 * Math.Sin(i / 4.0) + 3 * Math.Sin(i / 2.3); }

        // 09:31-10:00 rising: six 5m bars, LONGS_OK, ATR near 10, so a 1-ATR stop is wider than any cut.
        private void Rise()
        {
            History(Day.AddHours(9).AddMinutes(31), 30, i => 20000 + 2 * i);
        }

        // n outcome rows at EMA9 (dist 0.1 ATR): every third a loss of 3.3 points, the others wins of 5.
        private void Outcomes(int n)
        {
            var rows = new List<string> { "entry_time,account,side,pnl_pts,mae_pts,mfe_pts,dist_atr" };
            for (int i = 0; i < n; i++)
                rows.Add(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss},Sim101,LONG,{1},2,6,0.1",
                    Day.AddDays(-2).AddHours(10).AddMinutes(10 * i), i % 3 == 0 ? -3.3 : 5));
            Directory.CreateDirectory(Path.Combine(DataDir, "logs"));
            File.WriteAllLines(Path.Combine(DataDir, "logs", "outcomes.csv"), rows);
        }

        [Fact]
        public void SeveralDaysOfHistory_GiveTheBaselineOfTheConfiguredDays()
        {
            var days = new List<List<OhlcvBar>>();
            for (int d = 3; d >= 1; d--)
            {
                DateTime first = Day.AddDays(-d).AddHours(9).AddMinutes(31);
                History(first, 300, Wave);
                days.Add(TestData.Bars(first, 300, 1, Wave));
            }
            // The config's bracket: 16 ticks (4 points) each way; entries at EMA9 (entryAtr 0).
            var set = new BaselineSettings { StopPts = 4, TargetPts = 4, EntryAtr = 0 };
            BaselineResult three = MarketBaseline.Run(days.SelectMany(b => b).ToList(), set);
            BaselineResult two = MarketBaseline.Run(days.Skip(1).SelectMany(b => b).ToList(), set);

            Start("{\"baselineDays\": 3, " + Bracket + "}");
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal(new object[] { three.Trades, three.WinRate, "Calibrating: 0 of 30 trades. Using defaults; " + three.Summary("4/4 pts") },
                new object[] { s.BaselineTrades, s.BaselineWin, s.CalibrationLine });

            // Two days hold fewer than 20 setups: no win rate is quoted.
            File.WriteAllText(Path.Combine(DataDir, "config.json"), "{\"baselineDays\": 2, " + Bracket + "}");
            Coach.Restart();
            s = Coach.Snapshot();
            Assert.Equal(new object[] { two.Trades, -1.0, "Calibrating: 0 of 30 trades. Using defaults." },
                new object[] { s.BaselineTrades, s.BaselineWin, s.CalibrationLine });

            File.WriteAllText(Path.Combine(DataDir, "config.json"), "{\"baselineDays\": 0}");
            Coach.Restart();
            Assert.Equal(new object[] { 0, -1.0 }, new object[] { Coach.Snapshot().BaselineTrades, Coach.Snapshot().BaselineWin });
        }

        [Fact]
        public void ClosedTrades_RecalibrateAndTheThirtiethSetsTheCutFromTheAverageLoss()
        {
            Rise();
            Outcomes(28);
            Start("{\"prompts\": {\"stopAtr\": 1}}");
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal(new object[] { "Calibrating: 28 of 30 trades. Using defaults.", false, -1.0, 6.0, 10.0 },
                new object[] { s.CalibrationLine, s.CutFromHistory, s.PersonalZoneWin, s.Plan.CutPts, s.Plan.WinPts });

            // Round trips at one price: 0 points, out of both averages; entered 2.5 ATR above
            // EMA9, out of the zone (18 wins of 28 there). A manual one, then an external one.
            Submit(Sim, OrderAction.Buy, 1);
            Submit(Sim, OrderAction.Sell, 1);
            Assert.Equal("Calibrating: 29 of 30 trades. Using defaults.", Coach.Snapshot().CalibrationLine);
            Submit(Sim, OrderAction.Buy, 1, "External");
            Submit(Sim, OrderAction.Sell, 1, "External");
            Globals.Now = Globals.Now.AddMinutes(5);   // past the cool-down, so the plan is back
            s = Coach.Snapshot();
            Assert.StartsWith("Calibrated on 30 of your trades (Dec 13-Dec 15).", s.CalibrationLine);
            Assert.Equal(new object[] { true, 18.0 / 28, 3.25, s.Plan.Entry - 3.25, 5.0 },
                new object[] { s.CutFromHistory, s.PersonalZoneWin, s.Plan.CutPts, s.Plan.Cut, s.Plan.WinPts });

            // Restart reloads the default cut and calibrates it again.
            Coach.Restart();
            Assert.Equal(3.25, Coach.Snapshot().Plan.CutPts);
        }

        [Fact]
        public void PersonalStatsOff_KeepsTheDefaultsWithThirtyOutcomes()
        {
            Rise();
            Outcomes(30);
            Start("{\"usePersonalStats\": false, \"prompts\": {\"stopAtr\": 1}}");
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal(new object[] { "Personal stats off: using the default cut, win and notes.", false, -1.0, 6.0, 10.0 },
                new object[] { s.CalibrationLine, s.CutFromHistory, s.PersonalZoneWin, s.Plan.CutPts, s.Plan.WinPts });
        }
    }
}
