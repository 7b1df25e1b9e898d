/*
 * Turns one snapshot of market and account state (PromptInput) plus settings (PromptConfig) into a
 * single coaching Prompt, a two-line breakdown of it and an order plan. Evaluate with a previous
 * prompt calls the two-argument Evaluate, which calls EvaluateRaw. EvaluateRaw applies the account
 * gates first, then AfterGates picks an in-position, two-way, trend or flat-band prompt from
 * price's distance to EMA9 measured in ATRs. The plan path (PlanSide, PlanData, PlanCore, Plan)
 * repeats the same side choice and adds entry, stop, brackets, contract sizing and reach levels.
 * Nothing is stored between calls; the only carried state is the previous Prompt the caller hands
 * back for hysteresis.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelteRio.Core
{
    /// <summary>
    /// Every member is static and works only from its arguments, so calls in any order give the
    /// same result for the same input.
    /// </summary>
    public static class PromptEngine
    {
        // Two-way states: the prior trend turned on the 5m and price has stretched beyond it.
        public static string TurningSide(PromptInput i, PromptConfig c)
        {
            // Without a positive ATR the distance below cannot be computed, so there is no two-way
            // read.
            if (i.Atr <= 0 || i.Price <= 0) return null;
            // Positive means price is above EMA9; for example Price 100, Ema9 90 and Atr 5 give up
            // = 2.
            double up = (i.Price - i.Ema9) / i.Atr;
            // raw case: turned to a bear/bull trend while price is already deep on the wrong side
            if (i.Regime == RegimeState.ShortsOk && up > c.DeepAtr) return "SHORT";
            if (i.Regime == RegimeState.LongsOk && -up > c.DeepAtr) return "LONG";
            // lag case: FLAT but the fresh cross is still inside the window
            if (i.Regime == RegimeState.Flat && i.MinutesSinceTrendEnded >= 0
                && i.MinutesSinceTrendEnded <= c.TurningMinutes)
            {
                // In the lag case the weaker ExtendedAtr threshold is used instead of DeepAtr. A
                // negative MinutesSinceTrendEnded never qualifies.
                if (i.PrevTrend == RegimeState.ShortsOk && up > c.ExtendedAtr) return "SHORT";
                if (i.PrevTrend == RegimeState.LongsOk && -up > c.ExtendedAtr) return "LONG";
            }
            return null;
        }

        /// <summary>
        /// Location prompts depend only on where price sits against EMA9. Only these may be held by
        /// the hysteresis in Evaluate; gates, Turning and Filtered always pass through at once.
        /// </summary>
        static bool IsLocation(PromptKind k)
        {
            return k == PromptKind.Chasing || k == PromptKind.Wait || k == PromptKind.PullbackLong
                || k == PromptKind.PullbackShort || k == PromptKind.AtEma || k == PromptKind.DeepPullback;
        }

        // Location edges flap under a 1-minute tick: hold the last location prompt
        // until price clears the edge by HysteresisAtr.
        public static Prompt Evaluate(PromptInput i, PromptConfig c, Prompt prev)
        {
            // The unheld result is computed first, so gates and filter results still take effect
            // immediately.
            var now = Evaluate(i, c);
            // A prompt is held only when both the old and the new prompt are location prompts and
            // their keys differ; a zero or negative HysteresisAtr turns holding off.
            if (prev == null || now.Key == prev.Key || !IsLocation(now.Kind) || !IsLocation(prev.Kind)
                || c.HysteresisAtr <= 0)
                return now;
            // Any of the six edges counts, not only the one crossed. Example: ExtendedAtr 0.5,
            // HysteresisAtr 0.1, prev Wait, now PullbackLong at DistAtr 0.48; |0.48 - 0.5| = 0.02
            // < 0.1, so Wait is kept.
            foreach (double e in new[] { c.ExtendedAtr, -c.ExtendedAtr, c.ChaseAtr, -c.ChaseAtr, c.DeepAtr, -c.DeepAtr })
                if (Math.Abs(now.DistAtr - e) < c.HysteresisAtr)
                    // the held prompt is rendered at the current position
                    return new Prompt { Kind = prev.Kind, Side = prev.Side, DistAtr = now.DistAtr,
                        Text = TextFor(prev.Kind, prev.Side, i, c)
                    };
            // Once price is at least HysteresisAtr from every edge, the new location prompt
            // replaces the held one.
            return now;
        }

        // Filtered: location is right but the confluence checks fail
        public static Prompt Evaluate(PromptInput i, PromptConfig c)
        {
            // The filter overlay below runs only on prompts that invite an entry; gates, Chasing,
            // Wait and DeepPullback are returned unchanged.
            var p = EvaluateRaw(i, c);
            if (p.Kind == PromptKind.PullbackLong || p.Kind == PromptKind.PullbackShort
                || p.Kind == PromptKind.AtEma || p.Kind == PromptKind.Turning)
            {
                // PlanCore ignores gates, but EvaluateRaw has already returned any gate prompt
                // before one of these kinds can appear.
                var pl = PlanCore(i, c);
                if (pl != null && !pl.FiltersPass)
                {
                    // Only checks that are switched on count, so a failing check that is off never
                    // blocks the prompt.
                    var why = new List<string>();
                    foreach (var ch in pl.Checks)
                        if (ch.On && !ch.Pass) why.Add(ch.Name + " " + ch.Value + " (needs " + ch.Rule + ")");
                    // The Filtered prompt takes the plan's side, which for Turning can be the
                    // opposite of the raw prompt's side.
                    return new Prompt { Kind = PromptKind.Filtered, Side = pl.Side, DistAtr = p.DistAtr,
                        Text = "NO CONFLUENCE - location is right but " + string.Join(", ", why) + ". Wait." };
                }
            }
            return p;
        }

        static Prompt EvaluateRaw(PromptInput i, PromptConfig c)
        {
            var p = new Prompt();
            // Any missing input lands here: stale data, unknown regime, or a non-positive price or
            // ATR.
            if (i.Stale || i.Regime == RegimeState.Warmup || i.Price <= 0 || i.Atr <= 0)
            {
                // Gate needs none of the market fields, so a loss or daily-limit sit-out still
                // shows while the data is stale; DistAtr then stays 0.
                var gateA = Gate(i, c);  // a real guardrail beats the stale label
                if (gateA != null) return gateA;
                p.Kind = PromptKind.NoData;
                p.Text = "NO DATA - regime stale or no live price; no prompt";
                return p;
            }
            double up = (i.Price - i.Ema9) / i.Atr;
            p.DistAtr = up;
            string where = string.Format("[{0:+0.00;-0.00} ATR from EMA9 {1:0.00}]", up, i.Ema9);

            // The order sets priority: account gates first, then step-back, then cool-down, then
            // the market read.
            var gate = Gate(i, c);
            if (gate != null) { gate.DistAtr = up; return gate; }
            // step-back and cool-down are exempt while in position
            var step = StepBackGate(i, c);
            // An open position skips both timing gates so the trade can still be managed through
            // the InPosition prompt.
            if (step != null && i.PositionQty == 0) { step.DistAtr = up; return step; }
            var cd = CoolDownGate(i);
            if (cd != null && i.PositionQty == 0) { cd.DistAtr = up; return cd; }

            return AfterGates(i, c, p, up, where);
        }

        // Cool-down: keeps one account from firing two scalps back-to-back.
        public static Prompt CoolDownGate(PromptInput i)
        {
            if (i.CooldownMinutes <= 0 || i.SecondsSinceLastEntry == null) return null;
            // Example: CooldownMinutes 5 and SecondsSinceLastEntry 170 give left = 130, shown as
            // "2:10 left" with the next scalp at NowEt plus 130 seconds.
            double left = i.CooldownMinutes * 60 - i.SecondsSinceLastEntry.Value;
            // With no recorded entry or a zero cool-down, the method returned null above; once the
            // time is used up it returns null here.
            if (left <= 0) return null;
            var until = i.NowEt.AddSeconds(left);
            return new Prompt { Kind = PromptKind.CoolDown,
                Text = string.Format("COOL-DOWN - one scalp per {0:0} min. Next scalp at {1:HH:mm:ss} ({2}:{3:00} left). On {4}.",
                    i.CooldownMinutes, until, (int)(left / 60), (int)left % 60, i.LastEntryAccount) };
        }

        public static Prompt StepBackGate(PromptInput i, PromptConfig c)
        {
            // A zero or negative StepBackStreak disables the gate, and a streak below it never
            // triggers.
            if (c.StepBackStreak <= 0 || i.WinStreak < c.StepBackStreak) return null;
            // The gate lasts only StepBackMinutes after the last exit; with no exit time recorded
            // it does not apply.
            if (i.MinutesSinceExit == null || i.MinutesSinceExit > c.StepBackMinutes) return null;
            // Example: StepBackMinutes 15 and MinutesSinceExit 6.2 leave 8.8, shown as 9 min by
            // the Math.Ceiling below.
            double left = Math.Max(0, c.StepBackMinutes - (double)i.MinutesSinceExit);
            return new Prompt { Kind = PromptKind.StepBack,
                Text = string.Format("STEP BACK - {0} wins in a row on {1}. {2}. Fresh look in {3:0} min, or size down.",
                    i.WinStreak, i.ActiveAccount, c.StreakNote, Math.Ceiling(left)) };
        }

        public static Prompt Gate(PromptInput i, PromptConfig c)
        {
            // All three gates use the SitOut kind; Describe tells BANKED apart by the text prefix,
            // so that prefix must stay.
            var p = new Prompt();
            // After a loss on the active account, sit out before re-entry: don't dive back in.
            if (i.SecsSinceLoss != null && i.SecsSinceLoss <= c.SitOutAfterLossSec)
            {
                p.Kind = PromptKind.SitOut;
                p.Text = string.Format("SIT OUT - loss {0:0}s ago on {1}. Let {2:0}s pass.",
                    (double)i.SecsSinceLoss, i.ActiveAccount, c.SitOutAfterLossSec - (double)i.SecsSinceLoss);
                return p;
            }
            // Account protection.
            if (i.DailyLoss > 0 && i.DayPnl <= -c.SitOutDayLossPct * i.DailyLoss)
            {
                p.Kind = PromptKind.SitOut;
                p.Text = string.Format("SIT OUT - {0} day {1:0} (limit -{2:0}). Recovery trades are how accounts blow.",
                    i.ActiveAccount, i.DayPnl, i.DailyLoss);
                return p;
            }
            // A profit target: at or above Banking for the day, the account is done; zero disables
            // it.
            if (i.Banking > 0 && i.DayPnl >= i.Banking)
            {
                p.Kind = PromptKind.SitOut;
                p.Text = string.Format("BANKED - {0} day +{1:0} >= +{2:0}. Protect it; done for the day.",
                    i.ActiveAccount, i.DayPnl, i.Banking);
                return p;
            }
            // Null means no gate applies; callers then go on to the next gate or the market read.
            return null;
        }

        static Prompt AfterGates(PromptInput i, PromptConfig c, Prompt p, double up, string where)
        {
            // An open position wins over every market prompt, so turning and zone reads are never
            // shown while in a trade.
            if (i.PositionQty != 0)
            {
                p.Kind = PromptKind.InPosition;
                // Side holds STOP or NOSTOP here instead of a trade side; Describe reads it to
                // pick its wording.
                p.Side = i.PositionFullStop ? "STOP" : "NOSTOP";  // the card's only glance signal
                var pos = string.Format("{0} {1} open {2:+0;-0}", i.PositionQty > 0 ? "LONG" : "SHORT", Math.Abs(i.PositionQty), i.PositionOpenPnl);
                p.Text = (i.PositionFullStop
                    ? "IN POSITION (" + pos + ") - stop set. Manage it; no add to a loser."
                    : "IN POSITION, NO FULL STOP (" + pos + ") - set the stop. No add without it.")
                    + StopLevel(i, c) + Targets(i, c);
                return p;
            }

            // Two-way state first.
            string turning = TurningSide(i, c);
            if (turning != null)
            {
                p.Kind = PromptKind.Turning;
                p.Side = turning;
                p.Text = TextFor(p.Kind, turning, i, c);
                return p;
            }

            if (i.Regime == RegimeState.LongsOk)
                return Directional(p, up, "LONG", c, where, i);
            if (i.Regime == RegimeState.ShortsOk)
                return Directional(p, -up, "SHORT", c, where, i);

            // Regime flat: symmetric band.
            double mag = Math.Abs(up);
            // In a flat regime the side is the one price is on, so price above EMA9 is shown
            // against a long zone below it.
            string near = up > 0 ? "LONG" : "SHORT";
            // Example: ExtendedAtr 0.5 and ChaseAtr 1.5 give AtEma for |up| up to 0.5, Wait above
            // that up to 1.5, and Chasing beyond 1.5; up = -0.9 gives Wait on the SHORT side.
            if (mag <= c.ExtendedAtr) { p.Kind = PromptKind.AtEma; p.Text = TextFor(PromptKind.AtEma, "", i, c); return p; }
            p.Side = near;
            string zone = ZoneText(near, i, c);
            if (mag > c.ChaseAtr) { p.Kind = PromptKind.Chasing; p.Text = "DON'T CHASE " + near + " - " + zone + ". " + where + "  " + c.ChaseNote; return p; }
            p.Kind = PromptKind.Wait;
            p.Text = "WAIT - " + zone + ". " + where + "  " + c.StretchNote;
            return p;
        }

        /// <summary>
        /// Rounds to the nearest quarter point with .NET's default midpoint rounding; for example
        /// 12.37 becomes 12.25.
        /// </summary>
        static double Tick(double x) { return Math.Round(x * 4) / 4.0; }  // 0.25 NQ tick

        // Symmetric trade + size: ATR-based stop, target at TargetR, risk-sized.
        // AtrStopPts is the theoretical stop from the ATR.
        public struct Sizing
        {
            /// <summary>
            /// Point distances are whole multiples of the tick; RiskPerCt is the dollars one
            /// contract loses at the stop.
            /// </summary>
            public double AtrStopPts, StopPts, TargetPts, RiskPerCt, Risk, Reward;
            /// <summary>
            /// Raw is the contract count before the MaxContracts cap; Contracts is after it.
            /// </summary>
            public int Contracts, Raw, StopTicks, TargetTicks;
        }

        public static Sizing Size(double riskUsd, double atr, double stopAtr, double targetR, double pointValue, double tick, int maxContracts)
        {
            var s = new Sizing();
            // A zero or negative tick falls back to a quarter point so the divisions below stay
            // defined.
            if (tick <= 0) tick = 0.25;
            // The stop is at least one tick even when ATR or stopAtr is zero.
            s.AtrStopPts = Math.Max(tick, Math.Round(stopAtr * atr / tick) * tick);
            s.StopPts = s.AtrStopPts;
            // Example: riskUsd 400, atr 20, stopAtr 0.6, targetR 2, pointValue 20, tick 0.25 give
            // a 12-point stop (48 ticks) and a 24-point target (96 ticks).
            s.TargetPts = Math.Max(tick, Math.Round(s.StopPts * targetR / tick) * tick);
            s.StopTicks = (int)Math.Round(s.StopPts / tick);
            s.TargetTicks = (int)Math.Round(s.TargetPts / tick);
            s.RiskPerCt = s.StopPts * pointValue;
            // Continuing: 400 / 240 = 1.67 rounds to 2. Any positive risk gives at least one
            // contract, so Risk can exceed riskUsd; zero riskUsd gives 0.
            s.Raw = riskUsd > 0 && s.RiskPerCt > 0 ? Math.Max(1, (int)Math.Round(riskUsd / s.RiskPerCt, MidpointRounding.AwayFromZero)) : 0;
            // With maxContracts 3 the 2 stands, so Risk = 480 and Reward = 960; a zero or negative
            // cap means no cap.
            s.Contracts = maxContracts > 0 ? Math.Min(s.Raw, maxContracts) : s.Raw;
            s.Risk = s.Contracts * s.RiskPerCt;
            s.Reward = s.Contracts * s.TargetPts * pointValue;
            return s;
        }

        // The side the plan is on - same rules as the Plan card, without the money.
        // null = no read.
        public static string PlanSide(PromptInput i, PromptConfig c)
        {
            // Same no-data test as EvaluateRaw; null here means no side is offered.
            if (i.Stale || i.Regime == RegimeState.Warmup || i.Price <= 0 || i.Atr <= 0) return null;
            string turning = TurningSide(i, c);
            if (turning != null)
                return c.TurningPlan != "resume" ? (turning == "SHORT" ? "LONG" : "SHORT") : turning;
            if (i.Regime == RegimeState.LongsOk) return "LONG";
            if (i.Regime == RegimeState.ShortsOk) return "SHORT";
            double up = (i.Price - i.Ema9) / i.Atr;
            // A non-empty PrevPlanSide takes priority over CameFromSide, so a side once chosen
            // carries over into a flat regime.
            string cameFrom = i.PrevPlanSide.Length > 0 ? i.PrevPlanSide : i.CameFromSide;
            // Example with ExtendedAtr 0.5: a carried LONG stays while up is -0.3, but at -0.7 it
            // wears off and the price-versus-EMA9 test below gives SHORT.
            if (cameFrom == "LONG" && up >= -c.ExtendedAtr) return "LONG";
            if (cameFrom == "SHORT" && up <= c.ExtendedAtr) return "SHORT";
            return i.Price >= i.Ema9 ? "LONG" : "SHORT";
        }

        // The live entry checks for a side, with values.
        public static List<FilterCheck> Checks(PromptInput i, PromptConfig c, string side)
        {
            // Defaults to a limit-entry check set.
            return Checks(i, c, side, false);
        }

        public static List<FilterCheck> Checks(PromptInput i, PromptConfig c, string side, bool stopEntry)
        {
            var f = c.Filters;
            var checks = new List<FilterCheck>();
            // With no volume data the VROC check passes, so it can never block on missing volume.
            checks.Add(new FilterCheck { Name = "VROC", On = f.VrocOn,
                Value = i.HasVolume? string.Format("{0:+0;-0}%", i.Vroc) : "n/a",
                Pass = !i.HasVolume || i.Vroc < f.VrocMax,
                Rule = "< " + f.VrocMax.ToString("0") + "% (volume fading)",
                Note = "replay: +1.74 vs +0.50 pts/trade at 10/20" });
            // ADX passes at or above AdxMin; each check's On flag, taken from the filter config,
            // decides whether a failure counts.
            checks.Add(new FilterCheck { Name = "ADX", On = f.AdxOn,
                Value = i.Adx.ToString("0.0"), Pass = i.Adx >= f.AdxMin,
                Rule = ">= " + f.AdxMin.ToString("0"),
                Note = "replay: no clear help" });
            return checks;
        }

        // True when an ON filter fails. Side null returns false.
        static bool FiltersBlock(PromptInput i, PromptConfig c, string side, out string why)
        {
            why = "";
            // A null side means no read, so nothing is blocked and why stays empty.
            if (side == null) return false;
            var fails = new List<string>();
            // The reason list uses the same wording as the Filtered prompt in Evaluate.
            foreach (var ch in Checks(i, c, side)) if (ch.On && !ch.Pass) fails.Add(ch.Name + " " + ch.Value + " (needs " + ch.Rule + ")");
            why = string.Join(", ", fails);
            return fails.Count > 0;
        }

        // Public plan data for the Plan card renderer (open only: side, order type, prices,
        // filter checks). Same math as PlanCore without the formatting.
        public static PlanInfo PlanData(PromptInput i, PromptConfig c)
        {
            // No plan while in a position or without live data, so Plan then prints nothing.
            if (i.PositionQty != 0 || i.Stale || i.Regime == RegimeState.Warmup || i.Price <= 0 || i.Atr <= 0) return null;
            // Respect hard gates: a plan must not contradict the live COOLDOWN / STEP BACK / daily-loss gate.
            if (Gate(i, c) != null || StepBackGate(i, c) != null || CoolDownGate(i) != null) return null;
            return PlanCore(i, c);
        }

        static PlanInfo PlanCore(PromptInput i, PromptConfig c)
        {
            // PlanCore repeats the data test because Evaluate calls it directly without PlanData.
            if (i.Stale || i.Regime == RegimeState.Warmup || i.Price <= 0 || i.Atr <= 0) return null;
            bool flat = i.Regime == RegimeState.Flat;
            string turning = TurningSide(i, c);
            bool follow = c.TurningPlan != "resume";
            bool isLong;
            if (turning != null)
                isLong = follow ? turning == "SHORT" : turning == "LONG";
            else if (!flat)
                isLong = i.Regime == RegimeState.LongsOk;
            else
            {
                double upAtr = (i.Price - i.Ema9) / i.Atr;
                string cameFrom = i.PrevPlanSide.Length > 0 ? i.PrevPlanSide : i.CameFromSide;
                // The same carried-side rule as PlanSide: a carried side holds until price is more
                // than ExtendedAtr ATRs past EMA9 against it.
                if (cameFrom == "LONG" && upAtr >= -c.ExtendedAtr) isLong = true;
                else if (cameFrom == "SHORT" && upAtr <= c.ExtendedAtr) isLong = false;
                else isLong = i.Price >= i.Ema9; // carried side wore off: price vs EMA9
            }
            // sd is +1 for longs and -1 for shorts; every price below is EMA9 or Entry plus sd
            // times a distance.
            int sd = isLong ? 1 : -1;
            var plan = new PlanInfo();
            plan.Turning = turning != null;
            plan.Side = isLong ? "LONG" : "SHORT";
            // In a flat regime the text says whether price is on the plan's side of EMA9 or has
            // just broken through it.
            plan.Why = flat
                ? (isLong ? (i.Price >= i.Ema9 ? "Regime FLAT - price above EMA9, buy the dip back to it"
                                           : "Regime FLAT - EMA9 support just broke; long again only if price reclaims it")
                      : (i.Price <= i.Ema9 ? "Regime FLAT - price below EMA9, sell the rally back to it"
                                           : "Regime FLAT - EMA9 resistance just broke; short again only if price loses it"))
                : ("Regime " + plan.Side + "S_OK - trade with the 5m trend");
            // A turning read replaces the regime text with the two-way reason.
            if (plan.Turning)
            {
                string was = turning.ToLower();
                string stop = turning == "SHORT" ? "SELL STOP" : "BUY STOP";
                plan.Why = follow
                    ? string.Format("Counter-trend {0}: the 5m {1} trend is breaking. Alternative: {1} resumes on a {2} at EMA9.", plan.Side.ToLower(), was, stop)
                    : string.Format("5m {0} trend is breaking - resume trigger only. {1} only after the 5m turns {1}S_OK.",
                            was, turning == "SHORT" ? "LONG" : "SHORT");
            }
            // Example: long, EMA9 20000, EntryAtr 0.2, Atr 10 give Entry 20002, and with
            // ExtendedAtr 0.5 the zone edge is 20005.
            plan.Entry = Tick(i.Ema9 + sd * c.EntryAtr * i.Atr);
            plan.ZoneEdge = Tick(i.Ema9 + sd * c.ExtendedAtr * i.Atr);
            // Continuing: price 20008 gives away = 6, a limit 6 points below; price 19995 gives
            // -7, so the long needs a buy stop 7 points above price.
            double away = isLong ? i.Price - plan.Entry : plan.Entry - i.Price;   // signed: + = limit, - = stop
            if (away < 0) plan.OrderType = "STOP";
            plan.Away = Math.Abs(away);
            // Deep is true when price sits more than DeepAtr ATRs beyond EMA9 against the plan's
            // side.
            plan.Deep = (isLong ? i.Ema9 - i.Price : i.Price - i.Ema9) / i.Atr > c.DeepAtr;
            plan.Checks = Checks(i, c, plan.Side, plan.OrderType == "STOP");
            // FiltersPass starts true, and any failing check that is switched on clears it;
            // Evaluate reads it to turn a prompt into Filtered.
            foreach (var ch in plan.Checks) if (ch.On && !ch.Pass) plan.FiltersPass = false;
            plan.StopPts = Tick(c.StopAtr * i.Atr);
            plan.Stop = plan.Entry - sd * plan.StopPts;
            // The cut-if-wrong distance never exceeds the hard stop distance.
            plan.CutPts = Math.Min(c.CutPts, plan.StopPts);
            plan.Cut = plan.Entry - sd * plan.CutPts;
            plan.WinPts = c.TypicalWinPts;
            plan.Win = plan.Entry + sd * plan.WinPts;

            // BracketMode "atr" with StopAtr > 0 sizes from ATR; otherwise the fixed StopTicks and
            // TargetTicks bracket applies.
            if (c.BracketMode == "atr" && c.StopAtr > 0)
            {
                plan.HasAtm = true;
                plan.AtrBracket = true;
                plan.Size = Size(c.RiskUsd, i.Atr, c.StopAtr, c.TargetR, c.PointValue, c.TickSize, c.MaxContracts);
                plan.AtmStopPts = plan.Size.StopPts;
                plan.AtmTargetPts = plan.Size.TargetPts;
                plan.AtmStop = plan.Entry - sd * plan.AtmStopPts;
                plan.AtmTarget = plan.Entry + sd * plan.AtmTargetPts;
                // The break-even win rate: a 12-point stop and 24-point target need 12 / 36 = 33%
                // wins.
                plan.NeedsWin = plan.AtmStopPts / (plan.AtmStopPts + plan.AtmTargetPts);
            }
            else if (c.StopTicks > 0 && c.TargetTicks > 0)
            {
                plan.HasAtm = true;
                plan.AtmStopPts = c.StopTicks * c.TickSize;
                plan.AtmTargetPts = c.TargetTicks * c.TickSize;
                plan.AtmStop = plan.Entry - sd * plan.AtmStopPts;
                plan.AtmTarget = plan.Entry + sd * plan.AtmTargetPts;
                plan.NeedsWin = plan.AtmStopPts / (plan.AtmStopPts + plan.AtmTargetPts);
            }
            // One reach level per configured target distance; no targets leave both arrays empty.
            int reach = c.TargetPts != null ? c.TargetPts.Length : 0;
            plan.ReachPx = new double[reach];
            plan.ReachHit = new string[reach];
            for (int r = 0; r < reach; r++)
            {
                plan.ReachPx[r] = plan.Entry + sd * c.TargetPts[r];
                // When TargetHit is shorter than TargetPts, the missing labels show as "?".
                plan.ReachHit[r] = r < c.TargetHit.Length ? c.TargetHit[r] : "?";
            }
            return plan;
        }

        static string Cap(string x)
        {
            // Upper-cases the first character only; null or empty gives an empty string.
            return string.IsNullOrEmpty(x) ? "" : char.ToUpper(x[0]) + x.Substring(1);
        }

        // The 2-line plain-English breakdown for the expanded card
        public static string[] Describe(Prompt p, PromptInput i, PromptConfig c)
        {
            // Falls back to 0 with no ATR so the NoData and gate cases can still be described.
            double up = i.Atr > 0 ? (i.Price - i.Ema9) / i.Atr : 0;
            string side = p.Side;
            // With no side, as for AtEma, the edge is EMA9 itself.
            double edge = side == "LONG" ? i.Ema9 + c.ExtendedAtr * i.Atr
                : side == "SHORT" ? i.Ema9 - c.ExtendedAtr * i.Atr : i.Ema9;
            double toEdge = side == "LONG" ? i.Price - edge : edge - i.Price;
            double dist = Math.Abs(i.Price - i.Ema9);
            string dir = side == "LONG" ? "down" : "up";
            // Drops everything up to the first " - ", so "SIT OUT - loss 40s ago on X" shows as
            // "loss 40s ago on X".
            string basic = p.Text.Contains(" - ")
                ? p.Text.Substring(p.Text.IndexOf(" - ", StringComparison.Ordinal) + 3) : p.Text;
            switch (p.Kind)
            {
                case PromptKind.NoData:
                    return new[] { "NO DATA", "Waiting for live 5-minute data. No read until it's fresh." };
                case PromptKind.SitOut:
                    return new[] {
                        p.Text.StartsWith("BANKED") ? "BANKED" : "SIT OUT",
                        basic };
                case PromptKind.Filtered:
                    return new[] { "WAIT - NO CONFLUENCE", basic };
                case PromptKind.CoolDown:
                    // Recomputed from the input, floored at zero, and a null entry time is counted
                    // as 0 seconds.
                    double cdLeft = Math.Max(0, i.CooldownMinutes * 60 - (i.SecondsSinceLastEntry ?? 0));
                    return new[] {
                        string.Format("COOL-DOWN - NEXT SCALP {0:HH:mm:ss}", i.NowEt.AddSeconds(cdLeft)),
                        string.Format("Your rule: one scalp per {0:0} minutes on each account. {1}:{2:00} to go. Use it to read the next setup, not to chase this one.",
                            i.CooldownMinutes, (int)cdLeft / 60, (int)cdLeft % 60) };
                case PromptKind.StepBack:
                    return new[] {
                        string.Format("STEP BACK - {0} WINS IN A ROW", i.WinStreak),
                        string.Format("Protect the run. {0}. Fresh look in {1:0} min, or size down.",
                            char.ToUpper(c.StreakNote[0]) + c.StreakNote.Substring(1),
                            Math.Ceiling(Math.Max(0, c.StepBackMinutes - (i.MinutesSinceExit ?? 0)))) };
                case PromptKind.InPosition:
                    // Relies on AfterGates storing STOP or NOSTOP in Side.
                    return new[] {
                        p.Side == "NOSTOP" ? "IN TRADE - NO STOP" : "IN TRADE",
                        p.Side == "NOSTOP"
                            ? "Set the hard stop now. No add without a full stop."
                            : "Stop is set. Manage it: cut if wrong, no add to a loser." };
                case PromptKind.Chasing:
                    return new[] {
                        "DON'T CHASE " + side,
                        string.Format("Price ran {0:0.00} ATR past EMA9. Wait {1:0} pts {2} for the zone. {3}.",
                            Math.Abs(up), Math.Max(0, toEdge), dir, Cap(c.ChaseNote)) };
                case PromptKind.Wait:
                    return new[] {
                        "WAIT FOR PULLBACK",
                        string.Format("{0} zone starts {1:0} pts {2} (EMA9 {3:0} pts {2}). {4}.",
                            side == "LONG" ? "Long" : "Short", Math.Max(0, toEdge), dir, dist, Cap(c.StretchNote)) };
                case PromptKind.PullbackLong:
                case PromptKind.PullbackShort:
                    return new[] {
                        side + " ZONE",
                        string.Format("Price is in the {0} zone ({1:+0.00;-0.00} ATR from EMA9). {2}.",
                            side.ToLower(), up, Cap(c.ZoneNote)) };
                case PromptKind.Turning:
                    // The side here is the turning side from TurningSide, so the plan text names
                    // the other side as the counter-trend trade.
                    string other = side == "LONG" ? "SHORT" : "LONG";
                    return new[] {
                        "REGIME TURNING - TWO-WAY",
                        c.TurningPlan != "resume"
                            ? string.Format("The 5m {0} trend is breaking (price {1:+0.00;-0.00} ATR vs EMA9). Plan: counter-trend {2} on the {4} back to EMA9 {3:0.00} - against the old trend, keep it small and quick. Two-way: the {0} trend resumed 67% of the time, flipped 37%.",
                                side.ToLower(), up, other.ToLower(), i.Ema9, other == "LONG" ? "dip" : "rally")
                            : string.Format("The 5m {0} trend is breaking (price {1:+0.00;-0.00} ATR vs EMA9). {2} resumes only if price goes back through EMA9 {3:0.00} (67% within an hour). {4} only after the 5m turns {4}S_OK (37%). Nothing in between.",
                                side.ToLower(), up,
                                side == "LONG" ? "Long" : "Short", i.Ema9, other) };
                case PromptKind.DeepPullback:
                    return new[] {
                        "DEEP PULLBACK - CAUTION",
                        string.Format("Price is {0:0.00} ATR past EMA9 against the {1} trend - it may be turning. Only enter if it turns back through EMA9. {2}.",
                            Math.Abs(up), side.ToLower(), Cap(c.DeepNote)) };
                case PromptKind.AtEma:
                    return new[] {
                        "AT EMA9 - EITHER SIDE",
                        string.Format("Regime FLAT and price at the average ({0:+0.00;-0.00} ATR). No trend edge; take the side price is coming from.", up) };
                default:
                    return new[] { p.Kind.ToString(), basic };
            }
        }

        public static string EntryName(PromptConfig c)
        {
            // A zero or negative EntryAtr puts the entry on EMA9 itself.
            if (c.EntryAtr <= 0) return "at EMA9";
            // The tiny tolerance lets an EntryAtr equal to ExtendedAtr count as the zone edge
            // despite floating-point noise; 0.25 below it gives "at EMA9 +0.25 ATR".
            return c.EntryAtr >= c.ExtendedAtr - 1e-9 ? "at zone edge"
                : string.Format("at EMA9 {0:+0.##;-0.##} ATR", c.EntryAtr);
        }

        public static string OrderWord(PlanInfo p)
        {
            // Gives BUY LIMIT, BUY STOP, SELL LIMIT or SELL STOP.
            return (p.Side == "LONG" ? "BUY " : "SELL ") + p.OrderType;
        }

        public static string Plan(PromptInput i, PromptConfig c)
        {
            var p = PlanData(i, c);
            // An empty string means no plan line at all, matching the null rules in PlanData.
            if (p == null) return "";
            var reach = new List<string>();
            for (int r = 0; r < p.ReachPx.Length; r++)
                reach.Add(string.Format("{0:0.00} ({1})", p.ReachPx[r], p.ReachHit[r]));
            // A limit waits for price to come back to the entry; a stop entry fills only once
            // price turns back through EMA9.
            string fillRule = p.OrderType == "LIMIT"
                ? string.Format("{0:0.##} pts {1}; zone starts {2:0.00}",
                    p.Away, p.Side == "LONG" ? "below price" : "above price", p.ZoneEdge)
                : string.Format("{0:0.##} pts {1}; fills only if price turns back through EMA9{2}",
                    p.Away, p.Side == "LONG" ? "above price" : "below price",
                    p.Deep ? ", DEEP: caution" : "");
            string atm = p.HasAtm
                ? string.Format(" | ATM target {0:0.00} ({1:0.##}) / stop {2:0.00} ({3:0.##}), needs {4:0}% wins",
                    p.AtmTarget, p.AtmTargetPts, p.AtmStop, p.AtmStopPts, 100 * p.NeedsWin)
                : "";
            // Placeholder 14 holds the ATM bracket and sits right after the fill rule; the two
            // dollar amounts multiply the stop points by 20 and by 2 for the NQ and MNQ labels.
            return string.Format("PLAN {0} ({1}): {2} {3:0.00} " + EntryName(c) + " ({4}){14} | cut if wrong {5:0.00} ({6:0.##}) | typical win {7:0.00} ({8:0.##}) | hard stop {9:0.00} ({10:0.##} pts = ${11:0} NQ / ${12:0} MNQ) | reach {13}",
                p.Side, p.Why, OrderWord(p), p.Entry, fillRule,
                p.Cut, p.CutPts, p.Win, p.WinPts,
                p.Stop, p.StopPts, p.StopPts * 20, p.StopPts * 2, string.Join(" / ", reach), atm);
        }

        // Stop exact price for the card header AND management. StopAtr 0 = wick rule: no level.
        public static string StopLevel(PromptInput i, PromptConfig c)
        {
            // Needs an open position with a known average price and a positive StopAtr; otherwise
            // the header gets no stop level.
            if (i.PositionQty == 0 || i.PositionAvg <= 0 || i.Atr <= 0 || c.StopAtr <= 0) return "";
            // Example: StopAtr 0.6 and Atr 20 give 12 points, so a long averaged at 20000 shows a
            // hard stop at 19988.
            double sp = Math.Round(c.StopAtr * i.Atr * 4) / 4.0;
            int sign = i.PositionQty > 0 ? 1 : -1;
            double stop = i.PositionAvg - sign * sp;
            // A position point value of zero or less makes risk 0, and the dollar part is then
            // left out of the text.
            double risk = sp * Math.Abs(i.PositionQty) * (i.PositionPointValue > 0 ? i.PositionPointValue : 0);
            int sd = i.PositionQty > 0 ? 1 : -1;
            double cutPts = Math.Min(c.CutPts, sp);
            return string.Format("  | cut {0:0.00} ({1:0.##}) | win {2:0.00} ({3:0.##}) | hard stop {4:0.00} ({5:0.##} pts{6})",
                i.PositionAvg - sd * cutPts, cutPts,
                i.PositionAvg + sd * c.TypicalWinPts, c.TypicalWinPts,
                stop, sp, risk > 0 ? string.Format(", ${0:0}", risk) : "");
        }

        // Stop size for the pre-alert card: points + $ for 1 NQ and 1 MNQ, so the click size is on the card.
        public static string StopSizing(PromptInput i, PromptConfig c)
        {
            if (i.Atr <= 0 || c.StopAtr <= 0) return "";
            // The same quarter-point rounding as StopLevel, so both cards show the same stop size.
            double sp = Math.Round(c.StopAtr * i.Atr * 4) / 4.0;
            string s = string.Format(" | stop {0:0.##} pts: ${1:0} NQ / ${2:0} MNQ", sp, sp * 20, sp * 2);
            // When 1 NQ stop takes 80% or more of today's remaining room, point to MNQ.
            double room = i.DailyLoss > 0 ? i.DailyLoss + Math.Min(0, i.DayPnl) : 0;
            // Continuing: a 25-point stop is $500, which is at least 80% of 600, so the card adds
            // an 83% warning pointing to MNQ.
            if (room > 0 && sp * 20 >= 0.8 * room)
                s += string.Format(" - 1 NQ risks {0:0}% of today's room: use MNQ", 100 * sp * 20 / room);
            return s;
        }

        public static string Targets(PromptInput i, PromptConfig c)
        {
            // Reach levels are measured from the position's average price, unlike the plan's,
            // which are measured from its entry.
            if (i.PositionQty == 0 || i.PositionAvg <= 0 || c.TargetPts == null || c.TargetPts.Length == 0) return "";
            int sd = i.PositionQty > 0 ? 1 : -1;
            var seg = new List<string>();
            for (int r = 0; r < c.TargetPts.Length; r++)
                seg.Add(string.Format("{0:0.00} ({1})", i.PositionAvg + sd * c.TargetPts[r],
                    r < c.TargetHit.Length ? c.TargetHit[r] : "?"));
            return "  | reach " + string.Join(" / ", seg);
        }

        public static string TextFor(PromptKind k, string side, PromptInput i, PromptConfig c)
        {
            // Only location and turning kinds reach this method, and EvaluateRaw produces those
            // only after confirming a positive ATR.
            double up = (i.Price - i.Ema9) / i.Atr;
            string where = string.Format("[{0:+0.00;-0.00} ATR from EMA9 {1:0.00}]", up, i.Ema9);
            string zone = side.Length > 0 ? ZoneText(side, i, c) : "";
            switch (k)
            {
                case PromptKind.Chasing:
                    return "DON'T CHASE " + side + " - " + zone + ". " + where + "  " + c.ChaseNote;
                case PromptKind.Wait:
                    // The flat regime gets the plain WAIT label; a trending regime says what it
                    // waits for.
                    return (i.Regime == RegimeState.Flat ? "WAIT - " : "WAIT FOR PULLBACK - ") + zone + ". " + where + "  " + c.StretchNote;
                case PromptKind.PullbackLong:
                case PromptKind.PullbackShort:
                    return "PULLBACK ZONE - " + side + " side, regime " + side + "S_OK. " + where + StopSizing(i, c) + "  " + c.ZoneNote;
                case PromptKind.AtEma:
                    return "AT EMA9 - regime FLAT, either side. " + where + StopSizing(i, c) + "  " + c.ZoneNote;
                case PromptKind.Turning:
                    return string.Format("REGIME TURNING - TWO-WAY: 5m {0} trend is breaking ({1:+0.00;-0.00} ATR vs EMA9). {0} resumes only back through EMA9 {2:0.00}; {3} only after the 5m turns {3}S_OK. {4}",
                        side, up, i.Ema9, side == "LONG" ? "SHORT" : "LONG", c.TurningNote);
                case PromptKind.DeepPullback:
                    return "DEEP PULLBACK - " + side + " side, but price is " + string.Format("{0:0.00}", Math.Abs(up)) +
                           " ATR past EMA9 against the trend; regime may be turning. Wait for it to turn back through EMA9. " + where + "  " + c.DeepNote;
                default:
                    // Kinds without a market text, such as gates, get an empty string.
                    return "";
            }
        }

        static string ZoneText(string side, PromptInput i, PromptConfig c)
        {
            // The long zone runs from EMA9 up to the edge ExtendedAtr ATRs above it; the short
            // zone mirrors it below.
            double edge = side == "LONG" ? i.Ema9 + c.ExtendedAtr * i.Atr : i.Ema9 - c.ExtendedAtr * i.Atr;
            double toEdge = side == "LONG" ? i.Price - edge : edge - i.Price;
            // Example: EMA9 20000, ExtendedAtr 0.5, Atr 20 and price 20030 give "long zone
            // 20000.00-20010.00 (edge 20 pts down, EMA9 30 pts down)".
            return string.Format("{0} zone {1:0.00}-{2:0.00} (edge {3:0} pts {4}, EMA9 {5:0} pts {4})",
                side.ToLower(),
                side == "LONG" ? i.Ema9 : edge, side == "LONG" ? edge : i.Ema9,
                Math.Abs(toEdge), side == "LONG" ? "down" : "up", Math.Abs(i.Price - i.Ema9));
        }

        /// <summary>
        /// d is the distance in ATRs signed toward the side, so positive means stretched with the
        /// trend and negative means pulled back past EMA9.
        /// </summary>
        static Prompt Directional(Prompt p, double d, string side, PromptConfig c, string where, PromptInput i)
        {
            p.Side = side;
            string zone = ZoneText(side, i, c);
            // The tests run from the farthest stretch inward, so a distance beyond ChaseAtr is
            // never reported as Wait.
            if (d > c.ChaseAtr) { p.Kind = PromptKind.Chasing; p.Text = "DON'T CHASE " + side + " - " + zone + ". " + where + "  " + c.ChaseNote; return p; }
            if (d > c.ExtendedAtr) { p.Kind = PromptKind.Wait; p.Text = "WAIT FOR PULLBACK - " + zone + ". " + where + "  " + c.StretchNote; return p; }
            // Example with ExtendedAtr 0.5 and DeepAtr 1.0: d = -1.2 gives DeepPullback, while d =
            // -0.8 or 0.3 stays a pullback, so the zone reaches past EMA9 up to DeepAtr.
            if (d < -c.DeepAtr) { p.Kind = PromptKind.DeepPullback; p.Text = TextFor(p.Kind, side, i, c); return p; }
            p.Kind = (side == "LONG") ? PromptKind.PullbackLong : PromptKind.PullbackShort;
            p.Text = TextFor(p.Kind, side, i, c); return p;
        }

        public class PlanInfo
        {
            /// <summary>
            /// OrderType starts as LIMIT and PlanCore changes it only to STOP.
            /// </summary>
            public string Side = "", Why = "", OrderType = "LIMIT";
            public double Entry, ZoneEdge, Away, Cut, CutPts, Win, WinPts, Stop, StopPts;
            /// <summary>
            /// FiltersPass starts true so a plan without failing checks passes.
            /// </summary>
            public bool Deep, Turning, FiltersPass = true, HasAtm;
            public double AtmStop, AtmTarget, AtmStopPts, AtmTargetPts, NeedsWin;
            public bool AtrBracket;
            public PromptEngine.Sizing Size;
            public List<FilterCheck> Checks = new List<FilterCheck>();
            /// <summary>
            /// Empty arrays instead of null let renderers loop over the reach levels without a null
            /// check.
            /// </summary>
            public double[] ReachPx = new double[0];
            public string[] ReachHit = new string[0];
        }
    }
}
