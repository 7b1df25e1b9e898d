/*
 * Tests RegimeEngine on generated 5m bars (warm-up, LONGS_OK on a steady rise, SHORTS_OK on a
 * fall, the turn to FLAT, the stale label), RegimeEngine.IsGap across the daily break, and RsiCalc.
 */
using System;
using System.Globalization;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// These tests feed bars through TestData.Regime, which can keep feeding an existing engine.
    /// Each state is therefore checked after exactly the bars shown.
    /// </summary>
    public class RegimeTests
    {
        [Fact]
        public void SteadyRise_WarmsUpForThreeBarsThenLongsOk()
        {
            // Fifteen 5-minute bars whose closes rise by 1 from 100.
            var bars = TestData.Bars(TestData.Mon, 15, 5, i => 100 + i);
            var e = TestData.Regime(bars.GetRange(0, 2));
            // An EMA9 weight of 2/(9+1) = 0.2 gives 100 + 0.2 * (101 - 100) = 100.2 after two
            // closes.
            Assert.Equal(100.2, e.Last.Ema9, 9);
            Assert.Equal(1.5, e.Last.Atr, 9);
            Assert.Equal(750.0 / 14, e.Last.Adx, 9);
            TestData.Regime(bars.GetRange(2, 1), e);
            // The third bar is still in warm-up; the fourth gives the first trend read.
            Assert.Equal(RegimeState.Warmup, e.Last.State);
            Assert.Equal("WARMUP", e.Last.Label(bars[2].CloseEt));

            TestData.Regime(bars.GetRange(3, 1), e);
            Assert.Equal("LONGS_OK", e.Last.Label(bars[3].CloseEt));
            Assert.Equal(RegimeState.LongsOk, e.LastTrend);
            Assert.Equal("LONG", e.CameFromSide);

            // RSI reads from the 15th bar, volume once 14 volumes are held.
            TestData.Regime(bars.GetRange(4, 9), e);
            // After 13 bars, RSI shows 50 and no volume is reported.
            Assert.Equal(new object[] { 50.0, false }, new object[] { e.Last.Rsi, e.Last.HasVolume });
            TestData.Regime(bars.GetRange(13, 2), e);
            // Fifteen closes that only rise give an RSI of 100.
            Assert.Equal(new object[] { 100.0, true, 15 }, new object[] { e.Last.Rsi, e.Last.HasVolume, e.Last.Bars });
        }

        [Fact]
        public void SteadyFall_GivesShortsOk()
        {
            var e = TestData.Regime(TestData.Bars(TestData.Mon, 6, 5, i => 200 - i));
            Assert.Equal(RegimeState.ShortsOk, e.Last.State);
            Assert.Equal("SHORT", e.CameFromSide);
        }

        [Fact]
        public void TurnAfterRise_GoesFlatAndRemembersTheTrend()
        {
            // Closes rise to 119 at bar 19, then fall by 2 per bar: 117, 115, 113.
            var bars = TestData.Bars(TestData.Mon, 23, 5, i => i < 20 ? 100 + i : 119 - 2 * (i - 19));
            var e = TestData.Regime(bars.GetRange(0, 21));
            // One lower close (117) does not yet end the trend.
            Assert.Equal(RegimeState.LongsOk, e.Last.State);
            TestData.Regime(bars.GetRange(21, 1), e);
            Assert.Equal(RegimeState.Flat, e.Last.State);
            Assert.Equal(RegimeState.LongsOk, e.LastTrend);
            // The trend ends at bar 21's close. CameFromSide still says LONG until bar 22, and
            // TrendEndedEt keeps the close of bar 21.
            Assert.Equal(bars[21].CloseEt, e.TrendEndedEt);
            Assert.Equal("LONG", e.CameFromSide);
            TestData.Regime(bars.GetRange(22, 1), e);
            Assert.Equal("SHORT", e.CameFromSide);
            Assert.Equal(bars[21].CloseEt, e.TrendEndedEt);
        }

        [Fact]
        public void Label_TurnsStaleAfter15Minutes_AndOldBarsAreRefusedUntilReset()
        {
            var bars = TestData.Bars(TestData.Mon, 4, 5, i => 100 + i);
            var e = TestData.Regime(bars);
            DateTime close = bars[3].CloseEt;
            // A label exactly 15 minutes after the close is fresh; one minute later it is stale.
            Assert.Equal("LONGS_OK", e.Last.Label(close.AddMinutes(15)));
            Assert.Equal("LONGS_OK_STALE", e.Last.Label(close.AddMinutes(16)));
            Assert.Equal("WARMUP_STALE", new RegimeSnapshot().Label(close));

            // A bar whose close equals the last close is refused. After Reset, even the earliest
            // bar time is accepted again.
            Assert.False(e.AddBar(close, 1, 2, 0, 1));
            e.Reset();
            Assert.Equal(0, e.Last.Bars);
            Assert.True(e.AddBar(bars[0].CloseEt, 1, 2, 0, 1));
        }

        /// <summary>
        /// Two 5-minute closes 5 minutes apart are not a gap, but 10 minutes apart is. Across the
        /// daily break, the weekend and the session close, only the lengths in these rows count as
        /// no gap. A default previous time never counts as a gap.
        /// </summary>
        [Theory]
        [InlineData("0001-01-01 00:00", "2025-03-03 10:00", false)]
        [InlineData("2025-03-03 10:00", "2025-03-03 10:05", false)]
        [InlineData("2025-03-03 10:00", "2025-03-03 10:10", true)]
        [InlineData("2025-03-03 16:55", "2025-03-03 18:05", false)]  // daily break
        [InlineData("2025-03-03 16:55", "2025-03-03 18:15", true)]
        [InlineData("2025-02-28 16:55", "2025-03-02 18:05", false)]  // weekend
        [InlineData("2025-03-03 16:00", "2025-03-03 17:05", false)]  // close of the session
        [InlineData("2025-03-03 16:00", "2025-03-03 18:00", true)]
        public void IsGap_AcrossTheDailyBreak(string prev, string next, bool gap)
        {
            Func<string, DateTime> t = s => DateTime.ParseExact(s, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            Assert.Equal(gap, RegimeEngine.IsGap(t(prev), t(next)));
        }

        [Fact]
        public void RsiCalc_SimpleMeanThenWilder()
        {
            // Period 2: the first two closes give a single change, so Value stays at 50 and Ready
            // is false.
            var r = new RsiCalc(2);
            var t = TestData.Mon;
            Assert.True(r.Add(t, 10));
            Assert.True(r.Add(t.AddMinutes(1), 12));
            Assert.Equal(new object[] { 50.0, false, true }, new object[] { r.Value, r.Ready, r.IsStale(t) });
            // The average gain is 1 and the average loss 0.5, so RS = 2 and RSI = 100 - 100/3 =
            // 200/3.
            r.Add(t.AddMinutes(2), 11);                    // changes +2, -1: 1 / 0.5
            Assert.Equal(200.0 / 3, r.Value, 9);
            Assert.False(r.Add(t.AddMinutes(2), 50));      // same close time: refused
            // The gain is (1 + 2) / 2 = 1.5 and the loss (0.5 + 0) / 2 = 0.25, so RS = 6 and RSI =
            // 100 - 100/7 = 600/7.
            r.Add(t.AddMinutes(3), 13);                    // Wilder: 1.5 / 0.25
            Assert.Equal(600.0 / 7, r.Value, 9);
            // The last close is at t+3. The value stays fresh through t+6 and is stale one second
            // later.
            Assert.False(r.IsStale(t.AddMinutes(6)));
            Assert.True(r.IsStale(t.AddMinutes(6).AddSeconds(1)));

            var up = new RsiCalc();
            for (int i = 0; i < 15; i++) up.Add(t.AddMinutes(i), 100 + i);
            Assert.Equal(100, up.Value);
        }
    }
}
