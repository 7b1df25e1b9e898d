/*
 * Tests PromptEngine: the gates (sit out after a loss, day loss, banked, step back, cool-down),
 * location prompts in each regime, hysteresis, Filtered, the plan (limit vs stop entry, ATR
 * bracket sizing and the cap) and Describe.
 */
using System;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// Each test builds a PromptInput with In and checks Evaluate, Describe or the plan methods
    /// against exact text. A change in wording or rounding therefore fails these tests as surely as
    /// a change in logic.
    /// </summary>
    public class PromptTests
    {
        // EMA9 20000 and ATR 20: one ATR is 20 points.
        static PromptInput In(RegimeState r, double price, int qty = 0)
        {
            // DailyLoss 600 and Banking 400 are the limits quoted in the day-loss and banked
            // texts. PrevTrend LongsOk supplies the side of a turning read, and "A" is the account
            // name that appears in the expected texts.
            return new PromptInput { Regime = r, Price = price, Ema9 = 20000, Atr = 20, DailyLoss = 600, Banking = 400,
                NowEt = TestData.Mon, ActiveAccount = "A", LastEntryAccount = "A", PositionQty = qty, PrevTrend = RegimeState.LongsOk };
        }

        /// <summary>
        /// A gate stops the prompt before price location is read. The step-back row with an open
        /// position shows that being in a trade wins even over a gate.
        /// </summary>
        [Theory]
        [InlineData("loss", PromptKind.SitOut, "SIT OUT - loss 40s ago on A. Let 80s pass.", "SIT OUT")]
        [InlineData("loss, stale", PromptKind.SitOut, "SIT OUT - loss 40s ago on A. Let 80s pass.", "SIT OUT")]
        [InlineData("loss 121s", PromptKind.PullbackLong, "PULLBACK ZONE - LONG side", "LONG ZONE")]
        [InlineData("day loss", PromptKind.SitOut, "SIT OUT - A day -300 (limit -600). Recovery trades are how accounts blow.", "SIT OUT")]
        [InlineData("banked", PromptKind.SitOut, "BANKED - A day +400 >= +400. Protect it; done for the day.", "BANKED")]
        [InlineData("step back", PromptKind.StepBack, "STEP BACK - 2 wins in a row on A. after 2+ wins", "STEP BACK - 2 WINS IN A ROW")]
        [InlineData("step back, in position", PromptKind.InPosition, "IN POSITION, NO FULL STOP (LONG 1 open +0)", "IN TRADE - NO STOP")]
        [InlineData("cool-down", PromptKind.CoolDown, "COOL-DOWN - one scalp per 5 min. Next scalp at 09:32:10 (2:10 left). On A.", "COOL-DOWN - NEXT SCALP 09:32:10")]
        [InlineData("cool-down over", PromptKind.PullbackLong, "PULLBACK ZONE", "LONG ZONE")]
        public void Gates_ComeBeforeTheMarketRead(string setup, PromptKind kind, string text, string head)
        {
            // Each row builds its own input and config, so the rows share no state.
            var c = new PromptConfig();
            // Only the "step back, in position" row opens one contract.
            var i = In(RegimeState.LongsOk, 20002, setup.Contains("position") ? 1 : 0);
            // A loss 40 s ago gives "Let 80s pass", so the sit-out lasts 120 s in total; at 121 s
            // the gate is over and the zone read returns.
            if (setup.StartsWith("loss")) i.SecsSinceLoss = setup == "loss 121s" ? 121 : 40;
            // The stale flag must not lift the sit-out, as the second row shows.
            i.Stale = setup.EndsWith("stale");
            if (setup == "day loss") i.DayPnl = -300;
            if (setup == "banked") i.DayPnl = 400;
            // With 6.2 minutes since the exit, the text expects a fresh look in 4 more minutes.
            if (setup.StartsWith("step back")) { i.WinStreak = 2; i.MinutesSinceExit = 6.2; }
            // A cool-down of 5 minutes is 300 s. With 170 s elapsed, 300 - 170 = 130 s remain,
            // printed as 2:10; at 300 s the gate is over.
            if (setup.StartsWith("cool-down")) { i.CooldownMinutes = 5; i.SecondsSinceLastEntry = setup == "cool-down" ? 170 : 300; }

            var p = PromptEngine.Evaluate(i, c);
            Assert.Equal(kind, p.Kind);
            Assert.StartsWith(text, p.Text);
            // The first element of Describe is the headline.
            Assert.Equal(head, PromptEngine.Describe(p, i, c)[0]);
            if (kind == PromptKind.StepBack)
                Assert.EndsWith("Fresh look in 4 min, or size down.", p.Text);
        }

        /// <summary>
        /// With ATR 20, the distance is (price - 20000) / 20. For LongsOk: +1.0 is Chasing, +0.5 is
        /// Wait, +0.1 and -0.4 are both in the pullback zone, and -0.75 is Turning. ShortsOk
        /// mirrors these readings.
        /// </summary>
        [Theory]
        [InlineData(RegimeState.LongsOk, 20020, -1, PromptKind.Chasing, "LONG")]
        [InlineData(RegimeState.LongsOk, 20010, -1, PromptKind.Wait, "LONG")]
        [InlineData(RegimeState.LongsOk, 20002, -1, PromptKind.PullbackLong, "LONG")]
        [InlineData(RegimeState.LongsOk, 19992, -1, PromptKind.PullbackLong, "LONG")]
        [InlineData(RegimeState.LongsOk, 19985, -1, PromptKind.Turning, "LONG")]
        [InlineData(RegimeState.ShortsOk, 19980, -1, PromptKind.Chasing, "SHORT")]
        [InlineData(RegimeState.ShortsOk, 19990, -1, PromptKind.Wait, "SHORT")]
        [InlineData(RegimeState.ShortsOk, 20004, -1, PromptKind.PullbackShort, "SHORT")]
        [InlineData(RegimeState.ShortsOk, 20015, -1, PromptKind.Turning, "SHORT")]
        [InlineData(RegimeState.Flat, 20002, -1, PromptKind.AtEma, "")]
        [InlineData(RegimeState.Flat, 19990, -1, PromptKind.Wait, "SHORT")]
        [InlineData(RegimeState.Flat, 20020, -1, PromptKind.Chasing, "LONG")]
        [InlineData(RegimeState.Flat, 19990, 10, PromptKind.Turning, "LONG")]
        [InlineData(RegimeState.Flat, 19990, 61, PromptKind.Wait, "SHORT")]
        [InlineData(RegimeState.Warmup, 20002, -1, PromptKind.NoData, "")]
        public void Location_DependsOnRegimeAndDistanceToEma9(RegimeState r, double price, double minsSinceTrend, PromptKind kind, string side)
        {
            var i = In(r, price);
            i.MinutesSinceTrendEnded = minsSinceTrend;
            // Passing null as the previous prompt turns hysteresis off for this comparison.
            var p = PromptEngine.Evaluate(i, new PromptConfig(), null);
            Assert.Equal(kind, p.Kind);
            Assert.Equal(side, p.Side);
            // NoData reports a distance of 0; every other row must match the ATR distance to 9
            // decimal places.
            Assert.Equal(r == RegimeState.Warmup ? 0 : (price - 20000) / 20, p.DistAtr, 9);
        }

        /// <summary>
        /// A positive PositionQty is a long position even in a ShortsOk regime. The cut, win and
        /// reach levels are measured from the average 20000, not from the price.
        /// </summary>
        [Fact]
        public void InPosition_ShowsStopLevelAndReach()
        {
            var i = In(RegimeState.ShortsOk, 20030, 2);
            i.PositionAvg = 20000; i.PositionOpenPnl = 50; i.PositionPointValue = 20;
            var p = PromptEngine.Evaluate(i, new PromptConfig());
            Assert.Equal("NOSTOP", p.Side);
            // The hard stop of 8 points at 20 per point on 2 contracts gives $320. The reach
            // levels at +5, +8 and +12 match the default targetPts of 5, 8 and 12.
            Assert.Equal("IN POSITION, NO FULL STOP (LONG 2 open +50) - set the stop. No add without it.  | cut 19994.00 (6) | win 20010.00 (10)"
                + " | hard stop 19992.00 (8 pts, $320)  | reach 20005.00 (61%) / 20008.00 (43%) / 20012.00 (24%)", p.Text);
            // Once a full stop is set, the no-stop warning gives way to a short management
            // reminder.
            i.PositionFullStop = true;
            Assert.Equal(new[] { "IN TRADE", "Stop is set. Manage it: cut if wrong, no add to a loser." },
                PromptEngine.Describe(PromptEngine.Evaluate(i, new PromptConfig()), i, new PromptConfig()));
        }

        /// <summary>
        /// The previous prompt is Wait at +0.5 ATR. At +0.23 ATR the price is inside the 0.25 edge,
        /// yet the Wait is held because the edge is passed by only 0.02 ATR.
        /// </summary>
        [Fact]
        public void Hysteresis_HoldsALocationPromptNearAnEdge()
        {
            var c = new PromptConfig();
            var prev = PromptEngine.Evaluate(In(RegimeState.LongsOk, 20010), c);
            Assert.Equal(PromptKind.Wait, prev.Kind);

            var near = PromptEngine.Evaluate(In(RegimeState.LongsOk, 20004.6), c, prev);   // +0.23 ATR, edge 0.25
            Assert.Equal("Wait|LONG", near.Key);
            Assert.Equal(0.23, near.DistAtr, 9);
            // The zone edge is 0.25 * 20 = 5 points, which gives 20005. The gaps of 0.4 to the
            // edge and 4.6 to EMA9 print rounded to 0 and 5.
            Assert.StartsWith("WAIT FOR PULLBACK - long zone 20000.00-20005.00 (edge 0 pts down, EMA9 5 pts down). [+0.23 ATR", near.Text);

            // At +0.15 ATR the margin past the edge is large enough to switch to PullbackLong.
            Assert.Equal(PromptKind.PullbackLong, PromptEngine.Evaluate(In(RegimeState.LongsOk, 20003), c, prev).Kind);
            var gated = In(RegimeState.LongsOk, 20004.6);
            gated.SecsSinceLoss = 5;
            // A gate ignores the held prompt: a loss 5 s ago gives SitOut.
            Assert.Equal(PromptKind.SitOut, PromptEngine.Evaluate(gated, c, prev).Kind);
            c.HysteresisAtr = 0;
            // With HysteresisAtr at 0, the same +0.23 ATR switches at once.
            Assert.Equal(PromptKind.PullbackLong, PromptEngine.Evaluate(In(RegimeState.LongsOk, 20004.6), c, prev).Kind);
        }

        /// <summary>
        /// Filters apply only where an entry would be offered. Chasing passes through unfiltered,
        /// while a turning read is filtered on the side of the counter plan.
        /// </summary>
        [Fact]
        public void Filtered_WhenASwitchedOnCheckFailsAtAnEntryLocation()
        {
            var c = new PromptConfig();
            c.Filters.AdxOn = true;
            var i = In(RegimeState.LongsOk, 20002);
            i.Adx = 15;
            var p = PromptEngine.Evaluate(i, c);
            Assert.Equal("Filtered|LONG", p.Key);
            Assert.Equal(new[] { "WAIT - NO CONFLUENCE", "location is right but ADX 15.0 (needs >= 20). Wait." }, PromptEngine.Describe(p, i, c));
            Assert.Equal(PromptKind.Chasing, PromptEngine.Evaluate(In(RegimeState.LongsOk, 20020), c).Kind);
            // A turning read is filtered on the plan's side: counter-trend SHORT.
            Assert.Equal("Filtered|SHORT", PromptEngine.Evaluate(In(RegimeState.LongsOk, 19985), c).Key);

            c.Filters.AdxOn = false; c.Filters.VrocOn = true; c.Filters.VrocMax = 10;
            i.Vroc = 25;
            // The VROC check is skipped while HasVolume is false, so VROC 25 against a maximum of
            // 10 still passes.
            Assert.Equal(PromptKind.PullbackLong, PromptEngine.Evaluate(i, c).Kind);   // no volume: passes
            i.HasVolume = true;
            Assert.EndsWith("but VROC +25% (needs < 10% (volume fading)). Wait.", PromptEngine.Evaluate(i, c).Text);
        }

        /// <summary>
        /// With ATR 10 and EntryAtr 0.2, the entry is 20000 + 2 = 20002. Price 20008 is above it,
        /// so a LIMIT order 6 points away. The zone edge is 20000 + 0.25 * 10 = 20002.5.
        /// </summary>
        [Fact]
        public void Plan_LimitAbovePriceOrStopBelowIt()
        {
            var c = new PromptConfig { EntryAtr = 0.2 };
            var i = In(RegimeState.LongsOk, 20008);
            i.Atr = 10;
            var p = PromptEngine.PlanData(i, c);
            Assert.Equal(new object[] { "LONG", "LIMIT", 20002.0, 20002.5, 6.0, 19998.0, 19998.0, 20012.0, false },
                new object[] { p.Side, p.OrderType, p.Entry, p.ZoneEdge, p.Away, p.Stop, p.Cut, p.Win, p.HasAtm });
            // The cut and hard stop sit 4 points under the entry, which is 80 at 20 per point; the
            // second dollar figure is a tenth of that. The reach levels are the entry plus 5, 8
            // and 12.
            Assert.Equal("PLAN LONG (Regime LONGS_OK - trade with the 5m trend): BUY LIMIT 20002.00 at EMA9 +0.2 ATR (6 pts below price;"
                + " zone starts 20002.50) | cut if wrong 19998.00 (4) | typical win 20012.00 (10) | hard stop 19998.00 (4 pts = $80 NQ / $8 MNQ)"
                + " | reach 20007.00 (61%) / 20010.00 (43%) / 20014.00 (24%)", PromptEngine.Plan(i, c));

            // The price falls below the 20002 entry, so the order becomes a BUY STOP 7 points
            // away.
            i.Price = 19995;
            p = PromptEngine.PlanData(i, c);
            Assert.Equal("BUY STOP", PromptEngine.OrderWord(p));
            Assert.Equal(7, p.Away);
            Assert.Contains("(7 pts above price; fills only if price turns back through EMA9) |", PromptEngine.Plan(i, c));

            // A short entry is 20000 - 2 = 19998. That is 8 points above 19990, so a SELL LIMIT,
            // with the stop 4 points higher at 20002.
            var s = In(RegimeState.ShortsOk, 19990);
            s.Atr = 10;
            p = PromptEngine.PlanData(s, c);
            Assert.Equal(new object[] { "SELL LIMIT", 19998.0, 8.0, 20002.0 }, new object[] { PromptEngine.OrderWord(p), p.Entry, p.Away, p.Stop });

            // Resume plan on a broken long trend: a buy stop from deep below EMA9.
            c.TurningPlan = "resume";
            // This call uses In's ATR of 20, so the entry is 20004, 19 points above 19985.
            Assert.Contains("BUY STOP 20004.00 at EMA9 +0.2 ATR (19 pts above price; fills only if price turns back through EMA9, DEEP: caution) | cut if wrong 19998.00 (6)",
                PromptEngine.Plan(In(RegimeState.LongsOk, 19985), c));
            // The filter checks take the plan's own side on a turning read, resume or counter.
            var t = In(RegimeState.LongsOk, 19985);
            Assert.Equal(new[] { "LONG", "LONG" }, new[] { PromptEngine.PlanSide(t, c), PromptEngine.PlanData(t, c).Side });
            c.TurningPlan = "counter";
            Assert.Equal(new[] { "SHORT", "SHORT" }, new[] { PromptEngine.PlanSide(t, c), PromptEngine.PlanData(t, c).Side });

            // c.TurningPlan is still "counter" here. An open position gives no plan data at all.
            i.PositionQty = 1;
            Assert.Null(PromptEngine.PlanData(i, c));
            // With DayPnl -400, the day-loss gate applies and Plan returns an empty string rather
            // than null.
            s.DayPnl = -400;
            Assert.Equal("", PromptEngine.Plan(s, c));
        }

        /// <summary>
        /// Size takes the risk, the ATR, a stop of 0.6 ATR, a target of 2R, 20 per point, the tick
        /// size and the cap (0 means no cap). The stop is 12 points, so 240 per contract. 400/240 ≈
        /// 1.67 and 360/240 = 1.5 both give raw 2, and 10/240 gives raw 1. The cap only lowers
        /// Contracts.
        /// </summary>
        [Theory]
        [InlineData(400, 20, 3, 2, 2, 12)]
        [InlineData(400, 20, 1, 2, 1, 12)]
        [InlineData(360, 20, 0, 2, 2, 12)]
        [InlineData(10, 20, 0, 1, 1, 12)]
        [InlineData(0, 20, 0, 0, 0, 12)]
        [InlineData(100, 0, 0, 20, 20, 0.25)]
        public void Size_AtrBracketAndTheCap(double risk, double atr, int cap, int raw, int contracts, double stopPts)
        {
            var s = PromptEngine.Size(risk, atr, 0.6, 2, 20, atr == 0 ? 0 : 0.25, cap);
            // Ticks are the stop points times 4. Risk is contracts times the risk per contract,
            // and reward is twice the risk.
            Assert.Equal(new object[] { raw, contracts, stopPts, 2 * stopPts, (int)(stopPts * 4), stopPts * 20, contracts * stopPts * 20, contracts * stopPts * 40 },
                new object[] { s.Raw, s.Contracts, s.StopPts, s.TargetPts, s.StopTicks, s.RiskPerCt, s.Risk, s.Reward });
        }

        /// <summary>
        /// In ATR mode, the stop is 0.6 * 20 = 12 and the target 24, both measured from the 20004
        /// entry. 400/240 gives 2 contracts under the cap of 3, so the risk is 480. The needed win
        /// rate is 1/(1+2) ≈ 33%.
        /// </summary>
        [Fact]
        public void Plan_AtrBracketBeatsFixedTicks()
        {
            var c = new PromptConfig { EntryAtr = 0.2, BracketMode = "atr", StopAtr = 0.6, RiskUsd = 400, TargetR = 2, PointValue = 20,
                MaxContracts = 3, StopTicks = 40, TargetTicks = 80 };
            var i = In(RegimeState.LongsOk, 20010);
            var p = PromptEngine.PlanData(i, c);
            Assert.Equal(new object[] { true, 19992.0, 20028.0, 2, 480.0 }, new object[] { p.AtrBracket, p.AtmStop, p.AtmTarget, p.Size.Contracts, p.Size.Risk });
            Assert.Equal(1.0 / 3, p.NeedsWin, 9);
            Assert.Contains("(6 pts below price; zone starts 20005.00) | ATM target 20028.00 (24) / stop 19992.00 (12), needs 33% wins |", PromptEngine.Plan(i, c));

            // In ticks mode, 40 and 80 ticks give 10 and 20 points, a quarter point per tick; the
            // stop is 20004 - 10.
            c.BracketMode = "ticks";
            p = PromptEngine.PlanData(i, c);
            Assert.Equal(new object[] { true, false, 10.0, 20.0, 19994.0 }, new object[] { p.HasAtm, p.AtrBracket, p.AtmStopPts, p.AtmTargetPts, p.AtmStop });
        }

        /// <summary>
        /// Each row checks the headline exactly and only the start of the detail line, so text
        /// added after it does not fail the test.
        /// </summary>
        [Theory]
        [InlineData(RegimeState.LongsOk, 20020, "DON'T CHASE LONG", "Price ran 1.00 ATR past EMA9. Wait 15 pts down for the zone. Your chased entries: 50% win, -$229 avg.")]
        [InlineData(RegimeState.ShortsOk, 19990, "WAIT FOR PULLBACK", "Short zone starts 5 pts up (EMA9 10 pts up). Your stretched entries: -$140 avg.")]
        [InlineData(RegimeState.LongsOk, 20002, "LONG ZONE", "Price is in the long zone (+0.10 ATR from EMA9). Your entries at/behind EMA9: 76% win, +$106 avg.")]
        [InlineData(RegimeState.Flat, 20002, "AT EMA9 - EITHER SIDE", "Regime FLAT and price at the average (+0.10 ATR). No trend edge; take the side price is coming from.")]
        [InlineData(RegimeState.ShortsOk, 20015, "REGIME TURNING - TWO-WAY", "The 5m short trend is breaking (price +0.75 ATR vs EMA9). Plan: counter-trend long on the dip back to EMA9 20000.00")]
        [InlineData(RegimeState.Warmup, 20002, "NO DATA", "Waiting for live 5-minute data. No read until it's fresh.")]
        public void Describe_GivesTheTwoLineBreakdown(RegimeState r, double price, string head, string detail)
        {
            var c = new PromptConfig();
            var i = In(r, price);
            var d = PromptEngine.Describe(PromptEngine.Evaluate(i, c), i, c);
            Assert.Equal(head, d[0]);
            Assert.StartsWith(detail, d[1]);
        }
    }
}
