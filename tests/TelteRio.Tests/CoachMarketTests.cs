/*
 * Tests the coach's market data as NinjaTrader starts it: 1-minute bars in the stand-in become the
 * 5-minute regime Snapshot shows (checked against a Core RegimeEngine fed the same 5m bars), the
 * long plan sized by the bracket and Zones() for the chart, the stale label, the warm-up after a
 * gap, live bars, bar times and the clock in ET, and the playback clock.
 */
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// This runs in the shared "Coach" collection because the coach, bars and clock are static.
    /// </summary>
    [Collection("Coach")]
    public class CoachMarketTests : CoachFixture
    {
        /// <summary>
        /// First is 09:31, and minute i closes at First + i, so i = 59 is the 10:30 close.
        /// </summary>
        private static readonly DateTime First = Day.AddHours(9).AddMinutes(31);

        /// <summary>
        /// The price rises 2 points a minute, for example i = 60 gives 20120.
        /// </summary>
        private static double Up(int i) { return 20000 + 2 * i; }

        // 09:31-10:30 rising as history: twelve 5m bars, the last closing at 10:30.
        private List<OhlcvBar> Rise()
        {
            // The host feed gets the history bars, and the same closes are built as Core bars for
            // the reference engine.
            History(First, 60, Up);
            return TestData.Bars(First, 60, 1, Up);
        }

        private static RegimeSnapshot Engine(List<OhlcvBar> oneMinute)
        {
            // To5m groups the 1-minute bars into 5-minute bars before they go to the Core engine.
            // Its last snapshot is what the coach should show.
            return TestData.Regime(MarketBaseline.To5m(oneMinute)).Last;
        }

        private List<OhlcvBar> PlayUp(int from, int to, List<OhlcvBar> into)
        {
            for (int i = from; i < to; i++)
            {
                double p = Up(i);
                Play(First.AddMinutes(i), p);
                // The reference bar mirrors what Play feeds: open and close at p, with high and
                // low 0.5 away.
                into.Add(new OhlcvBar { CloseEt = First.AddMinutes(i), O = p, H = p + 0.5, L = p - 0.5, C = p });
            }
            return into;
        }

        [Fact]
        public void RisingMarket_MatchesTheCoreEngineAndPlansALongSizedByTheBracket()
        {
            RegimeSnapshot r = Engine(Rise());
            // 10:31 dips back near EMA9; its 5m bar is still open.
            double dip = Math.Round((r.Ema9 + 0.1 * r.Atr) * 4) / 4;
            History(First.AddMinutes(60), 1, i => dip);
            Start();
            // SetBracket returns null on success. Here that is risk $30, target 2 R and at most 5
            // contracts.
            Assert.Null(Coach.SetBracket(30, 2, 5));

            CoachSnapshot s = Coach.Snapshot();
            // BarCloseEt is still 10:30 because the 10:31 bar's 5-minute bar hasn't closed, while
            // Price already shows the dip.
            Assert.Equal(new object[] { RegimeState.LongsOk, r.Ema9, r.Atr, r.Adx, First.AddMinutes(59), dip, Globals.Now },
                new object[] { s.Regime, s.Ema9, s.Atr, s.Adx, s.BarCloseEt, s.Price, s.NowEt });
            // The expected size is worked out with the same risk, ATR, stop multiple and contract
            // cap the coach uses.
            Assert.Equal(new object[] { PromptKind.PullbackLong, "LONG", PromptEngine.Size(30, r.Atr, s.StopAtr, 2, 2, 0.25, 5) },
                new object[] { s.Prompt.Kind, s.Plan.Side, s.Plan.Size });

            ZonesView z = Coach.Zones();
            Assert.Equal(new object[] { true, "MNQ 12-26", s.Plan.Entry, "LONG", s.Plan.OrderType, s.Plan.Size, s.Headline, true },
                new object[] { z.Ok, z.Instrument, z.Entry, z.Side, z.OrderType, z.Size, z.Headline, z.AtrBracket });
            // Without a plan the chart sizes on its own.
            Globals.Now = First.AddMinutes(59 + 16);
            Assert.Equal((false, false), (Coach.Zones().HasPlan, Coach.Zones().AtrBracket));
        }

        [Fact]
        public void NoBars_OrNoneForSixteenMinutes_GiveNoDataAndNoPlan()
        {
            Start();
            // With no bars at all, the label is WARMUP_STALE and the chart has nothing to show.
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal(new object[] { false, "WARMUP_STALE", PromptKind.NoData },
                new object[] { Coach.Zones().Ok, s.RegimeLabel, s.Prompt.Kind });

            Rise();
            // The history is loaded after Start, so Restart is what makes the coach read it.
            Coach.Restart();
            // At 15 minutes past the bar close the regime is still live. At 16 minutes it becomes
            // stale, the label gets a _STALE suffix and the plan is dropped.
            Globals.Now = First.AddMinutes(59 + 15);
            Assert.Equal("LONGS_OK", Coach.Snapshot().RegimeLabel);
            Globals.Now = First.AddMinutes(59 + 16);
            s = Coach.Snapshot();
            Assert.Equal(new object[] { true, "LONGS_OK_STALE", PromptKind.NoData, null },
                new object[] { s.Stale, s.RegimeLabel, s.Prompt.Kind, s.Plan });
        }

        [Fact]
        public void LiveBars_AddEachFiveMinuteBarAsItCloses()
        {
            List<OhlcvBar> bars = Rise();
            Start();
            // Minutes 60 to 63 close from 10:31 to 10:34, inside an open 5-minute bar. BarCloseEt
            // therefore stays at 10:30 while Price follows each live bar.
            PlayUp(60, 64, bars);
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal(new object[] { First.AddMinutes(59), Up(63) }, new object[] { s.BarCloseEt, s.Price });

            // Minute 64 closes at 10:35 and completes that 5-minute bar. The coach should now
            // match the engine fed all 65 minutes.
            RegimeSnapshot r = Engine(PlayUp(64, 65, bars));
            s = Coach.Snapshot();
            Assert.Equal(new object[] { First.AddMinutes(64), Up(64), r.State, r.Ema9, r.Atr, r.Adx },
                new object[] { s.BarCloseEt, s.Price, s.Regime, s.Ema9, s.Atr, s.Adx });
        }

        [Fact]
        public void HourWithoutBars_StartsTheWarmUpAgain()
        {
            Rise();
            Start();
            // 11:31-11:35: the first 5m bar after the gap is the engine's first bar again.
            RegimeSnapshot r = Engine(PlayUp(120, 125, new List<OhlcvBar>()));
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal(new object[] { RegimeState.Warmup, First.AddMinutes(124), r.Ema9, r.Atr },
                new object[] { s.Regime, s.BarCloseEt, s.Ema9, s.Atr });
        }

        [Fact]
        public void HostInCentralTime_ShowsBarsAndClockInEt()
        {
            TimeZoneInfo tz = Globals.GeneralOptions.TimeZoneInfo;
            // Central time is one hour behind ET, so history starting an hour earlier in host time
            // lands on the same ET minutes as First.
            Globals.GeneralOptions.TimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
            try
            {
                History(First.AddHours(-1), 60, Up);
                Start();
                CoachSnapshot s = Coach.Snapshot();
                Assert.Equal(new object[] { First.AddMinutes(59), First.AddMinutes(59), "LONGS_OK" },
                    new object[] { s.BarCloseEt, s.NowEt, s.RegimeLabel });
            }
            finally { Globals.GeneralOptions.TimeZoneInfo = tz; }
        }

        [Fact]
        public void PlaybackConnection_SetsPlaybackEtToTheHostClock()
        {
            Start();
            Globals.Now = Day.AddHours(11);
            // Without a playback connection, PlaybackEt is null.
            Assert.Equal(new object[] { Day.AddHours(11), null }, new object[] { Coach.Snapshot().NowEt, Coach.Snapshot().PlaybackEt });
            Connection.PlaybackConnection = new Connection();
            Assert.Equal(Day.AddHours(11), Coach.Snapshot().PlaybackEt);
            // Once the connection is Disconnected, PlaybackEt goes back to null.
            Connection.PlaybackConnection.Status = ConnectionStatus.Disconnected;
            Assert.Null(Coach.Snapshot().PlaybackEt);
        }
    }
}
