/*
 * Draws a chart overlay from a secondary 5-minute series: an EMA9 line coloured by regime, plus
 * zone-edge, chase and ATR-band lines set at ATR multiples from it. OnStateChange adds that series
 * and builds EMA9, EMA21, ATR and ADX on it. OnBarUpdate, driven only by the primary series, first
 * works out its own regime and distances. On live bars it replaces them with the coach's view when
 * that view is fresh and for the same instrument. DrawPlan then builds the status box and plan
 * lines and redraws only when their content changes; without a present, licensed
 * DragonTradeCoach.Instance nothing is plotted.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.NinjaScript.DrawingTools;

// Dragon Zones: chart overlay that mirrors DragonTradeCoach. Same 5m EMA9/21, ADX slope test and ATR zone edges. Live bars
// draw the running coach's own numbers; history, and any bar while the coach is offline, use this indicator's own calculation.
namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Plot slots are fixed by AddPlot order (0 EMA9, 1 and 2 zone edges, 3 and 4 chase lines, 5
    /// and 6 ATR band), and OnBarUpdate writes them by that index.
    /// </summary>
    public class TelteRioZones : Indicator
    {
        private EMA     ema9;
        private EMA     ema21;
        private ATR     atr;
        private ADX     adx;
        /// <summary>
        /// Time of the last coach query, used by Ask to throttle; MinValue makes the first call
        /// always query.
        /// </summary>
        private DateTime lastAsk    = DateTime.MinValue;
        /// <summary>
        /// Cached result of the last coach query; null when no coach instance existed at that
        /// query.
        /// </summary>
        private ZonesView view;
        /// <summary>
        /// Content key of the status box and plan lines last drawn; the unlicensed path clears it
        /// so the next licensed update redraws.
        /// </summary>
        private string  drawnKey    = "";
        private SimpleFont boxFont;
        /// <summary>
        /// Set once the unlicensed message is shown, so the clearing and message run once per
        /// unlicensed stretch, not on every price change.
        /// </summary>
        private bool    unlicensedShown;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name                        = "TelteRioZones";
                Description                 = "Dragon Trade Coach zones: 5m EMA9 by regime, pullback-zone edges, don't-chase lines, and the coach's live plan.";
                // OnBarUpdate runs on every price change of the primary series, which is why
                // DrawPlan compares a content key before redrawing.
                Calculate                   = Calculate.OnPriceChange;
                IsOverlay                   = true;
                DrawOnPricePanel            = true;
                DisplayInDataBox            = true;
                PaintPriceMarkers           = true;
                IsSuspendedWhileInactive    = true;

                StatusPosition  = TextPosition.BottomLeft;
                ShowStatusBox   = true;

                ZoneAtr         = 0.25;     // must match extendedAtr in config.json
                ChaseAtr        = 0.75;     // must match chaseAtr in config.json
                ShowChaseLines  = true;
                HideOffSide     = true;     // SHORTS_OK hides the long lines; LONGS_OK hides the short lines
                ShowAtrBand     = true;
                AtrBand         = 1.0;
                TradingHoursName = "CME US Index Futures ETH";  // must match config.json tradingHours, or the chart and the coach use different 5m bars

                // Coach-driven (mirror the coach live, fall back to its own maths when the coach is offline)
                UseCoach        = true;
                ShowPlan        = true;
                RiskDollars     = 0;        // 0 = coach's bracket.riskUsd; > 0 overrides for this chart
                StopAtr         = 0.40;     // offline fallback; live it is the coach's prompts.stopAtr
                TargetR         = 1.0;      // offline fallback; live it is the coach's bracket.targetR
                MaxContracts    = 10;       // cap when sizing is ours (0 = no cap)

                // This order fixes the Values indexes used in OnBarUpdate; adding or reordering
                // plots shifts them.
                AddPlot(new Stroke(Brushes.Gray,        2), PlotStyle.Line, "EMA9 5m");
                AddPlot(new Stroke(Brushes.LimeGreen,   DashStyleHelper.Dash, 1), PlotStyle.Line, "Long zone edge");
                AddPlot(new Stroke(Brushes.Tomato,      DashStyleHelper.Dash, 1), PlotStyle.Line, "Short zone edge");
                AddPlot(new Stroke(Brushes.Orange,      DashStyleHelper.Dot,  1), PlotStyle.Line, "Chase above");
                AddPlot(new Stroke(Brushes.Orange,      DashStyleHelper.Dot,  1), PlotStyle.Line, "Chase below");
                AddPlot(new Stroke(Brushes.SlateGray,   DashStyleHelper.Solid, 1), PlotStyle.Line, "ATR band above");
                AddPlot(new Stroke(Brushes.SlateGray,   DashStyleHelper.Solid, 1), PlotStyle.Line, "ATR band below");
            }
            else if (State == State.Configure)
            {
                // Becomes BarsArray[1]; the indicators built in DataLoaded read this 5-minute
                // series, and the session template decides how its bars are cut.
                AddDataSeries(Instrument.FullName, new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 5 }, TradingHoursName);
            }
            else if (State == State.DataLoaded)
            {
                // Built only once the 5-minute series is loaded; OnBarUpdate reads them by
                // bars-ago index into that series.
                ema9  = EMA(BarsArray[1], 9);
                ema21 = EMA(BarsArray[1], 21);
                atr   = ATR(BarsArray[1], 14);
                adx   = ADX(BarsArray[1], 14);
                boxFont = new SimpleFont("Consolas", 12);
            }
        }

        // The coach's live view of this chart, refreshed at most every 250ms.
        private ZonesView Ask()
        {
            // A query less than 250ms after the last one returns the cached view, so bursts of
            // price-change updates reach the coach at most about four times a second.
            var now = DateTime.UtcNow;
            if ((now - lastAsk).TotalMilliseconds < 250) return view;
            lastAsk = now;
            var c = DragonTradeCoach.Instance;
            // An absent coach caches null, which OnBarUpdate treats as offline until a later query
            // finds one.
            view = c == null ? null : c.Zones();
            return view;
        }

        protected override void OnBarUpdate()
        {
            // Only the chart's own series drives drawing; the 5-minute indicators update from the
            // secondary series themselves.
            if (BarsInProgress != 0) return;

            // Without a connected, licensed coach this indicator draws nothing - the zones, lines and plan are all the
            // coach's output.
            var lic = DragonTradeCoach.Instance;
            // On history an unlicensed coach simply returns, so no plot values are written for
            // those bars; live, the block below runs once to blank everything.
            if (lic == null || !lic.Licensed)
            {
                if (State == State.Realtime && !unlicensedShown)
                {
                    unlicensedShown = true;
                    drawnKey = "";
                    // Resets the current bar's value in all seven plots so nothing from the
                    // licensed state stays on the live bar.
                    for (int li = 0; li < Values.Length; li++) Values[li].Reset();
                    RemoveDrawObject("DCZ_entry");
                    RemoveDrawObject("DCZ_target");
                    RemoveDrawObject("DCZ_stop");
                    RemoveDrawObject("DCZ_cut");
                    Draw.TextFixed(this, "DCZ_status",
                        "Dragon Zones needs a licensed Dragon Trade Coach.\n" +
                        "Activate your key in the coach window, then press F5 on this chart.",
                        StatusPosition, Brushes.White, boxFont, Brushes.Transparent, Brushes.Black, 70);
                }
                return;
            }
            // Re-arms the message so it appears again if the license later drops.
            unlicensedShown = false;
            // History reads index 0; live, index 1 skips the 5-minute bar still forming.
            int idx  = State == State.Realtime ? 1 : 0;   // live, read the last closed 5m bar
            int need = 25 + idx;
            // The lookbacks read adx and ema9 three bars back from idx; live, need is 26, so at
            // least 27 secondary bars must exist before anything is plotted.
            if (CurrentBars[1] < need) return;

            // Own calculation - also the fallback when the coach is offline.
            double ema9Value = ema9[idx], ema21Value = ema21[idx];
            double a     = atr[idx];
            // Regime rule: ADX above its value three bars earlier, EMA9 moving the same way over
            // those bars, and EMA9 on that side of EMA21; when ADX is not rising both flags are
            // false, the flat case.
            bool adxRising = adx[idx] > adx[idx + 3];
            bool longOk  = adxRising && ema9[idx] > ema9[idx + 3] && ema9Value > ema21Value;
            bool shortOk = adxRising && ema9[idx] < ema9[idx + 3] && ema9Value < ema21Value;

            // The coach is the source of truth live, so the chart can never disagree with it: same 5m bars (template set to
            // match tradingHours), same regime, same EMA9, same zone width. History always uses this indicator's own copy.
            double zAtr   = ZoneAtr;
            double cAtr   = ChaseAtr;
            string side   = "";
            Brush edgeClr = longOk ? Brushes.LimeGreen : shortOk ? Brushes.Red : Brushes.Gray;
            ZonesView coachView = State == State.Realtime && UseCoach ? Ask() : null;
            // Mirroring needs a non-null view that is Ok, not Stale, for this chart's instrument
            // and with a positive ATR; if any test fails the own calculation stands, and DrawPlan
            // explains why.
            bool mirror = coachView != null && coachView.Ok && !coachView.Stale && SameInstrument(coachView.Instrument) && coachView.Atr > 0;
            if (mirror)
            {
                ema9Value     = coachView.Ema9;
                a         = coachView.Atr;
                zAtr      = coachView.ZoneAtr;
                cAtr      = coachView.ChaseAtr;
                longOk    = coachView.Regime == TelteRio.Core.RegimeState.LongsOk;
                shortOk   = coachView.Regime == TelteRio.Core.RegimeState.ShortsOk;
                // Orange for a turning regime takes precedence over the side colours.
                edgeClr   = coachView.Turning ? Brushes.Orange : longOk ? Brushes.LimeGreen : shortOk ? Brushes.Red : Brushes.Gray;
                // side is set only when the coach is flat yet holds a plan, so the hide rule can
                // keep that plan's side.
                if (!longOk && !shortOk && coachView.HasPlan) side = coachView.Side;
            }
            double edge   = zAtr * a;
            double chase  = cAtr * a;

            // Off-side lines are hidden outright (blank plot values), and the ATR band is redundant beside them.
            // FLAT: live, only the side the coach is holding (the plan tells us); history, both sides for awareness.
            bool wantLong  = !HideOffSide || (side.Length > 0 ? side == "LONG" : !shortOk);
            // With HideOffSide, SHORTS_OK with no side keeps only the short lines, a flat coach
            // with a LONG plan keeps only the long lines, and flat with no plan keeps both; with
            // HideOffSide off both always show.
            bool wantShort = !HideOffSide || (side.Length > 0 ? side == "SHORT" : !longOk);

            Values[0][0] = ema9Value;
            PlotBrushes[0][0] = edgeClr;
            // Slots 1 to 6 are blanked first because the same bar is recalculated on every price
            // change, and a side hidden now must lose the value it was given earlier.
            for (int i = 1; i < Values.Length; i++) Values[i].Reset();
            if (wantLong)  Values[1][0] = ema9Value + edge;
            if (wantShort) Values[2][0] = ema9Value - edge;

            // Beyond-zone lines match the coach's: long chase reads above EMA9, short chase below.
            if (ShowChaseLines && wantLong)  Values[3][0] = ema9Value + chase;
            if (ShowChaseLines && wantShort) Values[4][0] = ema9Value - chase;

            // ATR band - redundant with the coach, keep off unless you want a second reference.
            if (ShowAtrBand && wantLong)  Values[5][0] = ema9Value + AtrBand * a;
            if (ShowAtrBand && wantShort) Values[6][0] = ema9Value - AtrBand * a;

            // z is the mirrored view or null, raw is the coach view even when it failed the mirror
            // tests, and the stop multiple is the coach's only while mirroring.
            if (State == State.Realtime)
                DrawPlan(mirror ? coachView : null, coachView, a, mirror ? coachView.StopAtr : StopAtr);
        }

        // True when the chart's instrument is the coach's: the same full name, or the same master instrument and
        // expiry month ("MES 06-26").
        private bool SameInstrument(string coachName)
        {
            // An empty coach name or a missing chart instrument never matches.
            if (string.IsNullOrEmpty(coachName) || Instrument == null) return false;
            if (string.Equals(coachName, Instrument.FullName, StringComparison.OrdinalIgnoreCase)) return true;
            // Only the coach's name is trimmed; the expiry is formatted as two-digit month and
            // year.
            return string.Equals(coachName.Trim(),
                Instrument.MasterInstrument.Name + " " + Instrument.Expiry.ToString("MM-yy"),
                StringComparison.OrdinalIgnoreCase);
        }

        // The coach's plan for the chart: who may trade, where, and the full size (coach-driven, same maths as the coach).
        // raw is the coach's view regardless of gates - used to say WHY nothing is drawn.
        private void DrawPlan(ZonesView z, ZonesView raw, double atrNow, double stopAtr)
        {
            // Plan lines need a mirrored view, ShowPlan, a coach plan and no open position.
            bool showPlan = ShowPlan && z != null && z.HasPlan && !z.InPosition;

            // With a mirrored view the headline is the coach's, plus the order line when the plan
            // shows; with UseCoach off it is empty; otherwise raw supplies a reason, tested as
            // offline, other instrument, then stale.
            string head;
            if (z != null)
                head = "COACH: " + z.Headline + (showPlan
                    ? string.Format("\n{0} {1} {2:0.00}{3}", z.Side == "LONG" ? "BUY" : "SELL", z.OrderType, z.Entry, z.FiltersPass ? "" : "   (filters not met)")
                    : "");
            else if (!UseCoach) head = "";
            else if (raw == null || !raw.Ok) head = "Coach offline - own calculation. Coach window open? Press F5 on this chart (Reload NinjaScript).";
            else if (!SameInstrument(raw.Instrument)) head = "Coach is on " + raw.Instrument + " - own calculation";
            else head = "Coach regime stale - own calculation";

            // Size: the override if set, else the coach's riskUsd. Spelled out (risk, ATR, stop multiple) because this is
            // the one box that tells you what to type in - and the box updates live off the same ATR as the zones.
            double risk = RiskDollars > 0 ? RiskDollars : (z != null ? z.RiskUsd : 0);
            // With no override and no mirrored view, risk is 0 and the whole sizing block is
            // skipped.
            bool canSize = risk > 0 && atrNow > 0;
            TelteRio.Core.PromptEngine.Sizing sz = default(TelteRio.Core.PromptEngine.Sizing);
            // The coach's own size is used only when mirroring with no override and an ATR
            // bracket; otherwise PromptEngine.Size runs here, with the coach's TargetR when
            // mirroring, else this chart's TargetR, and this chart's MaxContracts either way.
            if (canSize)
            {
                // Only a LIVE coach size is this chart's to show; override / offline maths stay our own calculation.
                sz = z != null && RiskDollars <= 0 && z.AtrBracket ? z.Size : TelteRio.Core.PromptEngine.Size(risk, atrNow, stopAtr,
                    z != null ? z.TargetR : TargetR, Instrument.MasterInstrument.PointValue, TickSize, MaxContracts);
                string csym = Instrument.MasterInstrument.Name;
                // Zero contracts means one contract's risk exceeds the budget, so that is shown
                // instead of a size; "(capped)" appears when the raw count exceeded the capped
                // count.
                head += (head.Length > 0 ? "\n" : "") + "-----------------------------------\n" + string.Format(
                    "RISK ${0:0}   5m ATR {1:0.00}   stop {2:0.##} ATR = {3:0.00} pts\n", risk, atrNow, stopAtr, sz.AtrStopPts) +
                    (sz.Contracts > 0
                        ? string.Format(">> SIZE {0} {1}{2}\nStop ${3:0} = {4} ticks ({5:0.00} pts)\nTarget ${6:0} = {7} ticks ({8:0.00} pts)",
                            sz.Contracts, csym, sz.Raw > sz.Contracts ? "  (capped)" : "",
                            sz.Risk, sz.StopTicks, sz.StopPts, sz.Reward, sz.TargetTicks, sz.TargetPts)
                        : string.Format(">> NO SIZE: 1 {0} risks ${1:0} > ${2:0}", csym, sz.RiskPerCt, risk));
                // Shown when the coach has an ATM bracket that is not ATR-based.
                if (z != null && z.HasAtm && !z.AtrBracket)
                    head += "\nCoach bracket is fixed ticks - set bracket.mode \"atr\" in config.json";
            }

            // The key adds the plan prices and stop points, so a price change that alters no text
            // and moves no line skips every redraw below.
            string key = head + (showPlan ? string.Format("|{0}|{1}|{2}|{3}|{4}", z.Entry, z.AtmTarget, z.AtmStop, z.Cut, sz.StopPts) : "");
            if (key == drawnKey) return;
            drawnKey = key;

            // The text turns tomato only when sizing ran and produced no contracts.
            if (head.Length > 0 && ShowStatusBox)
                Draw.TextFixed(this, "DCZ_status", head, StatusPosition,
                    canSize && sz.Contracts == 0 ? Brushes.Tomato : Brushes.White, boxFont, Brushes.Transparent, Brushes.Black, 70);
            else
                RemoveDrawObject("DCZ_status");

            // Without a plan, lines left from an earlier plan are removed.
            if (!showPlan)
            {
                RemoveDrawObject("DCZ_entry");
                RemoveDrawObject("DCZ_target");
                RemoveDrawObject("DCZ_stop");
                RemoveDrawObject("DCZ_cut");
                return;
            }

            // sign gives the direction of the target and stop offsets: plus for LONG, minus
            // otherwise.
            int sign = z.Side == "LONG" ? 1 : -1;
            Brush c = !z.FiltersPass ? Brushes.DimGray : sign > 0 ? Brushes.LimeGreen : Brushes.Tomato;
            Draw.HorizontalLine(this, "DCZ_entry", z.Entry, c, z.OrderType == "STOP" ? DashStyleHelper.Dash : DashStyleHelper.Solid, 2);
            // When sizing ran, target and stop are measured from the entry by the sized distances;
            // otherwise the coach's ATM prices are drawn if it has them, else both lines are
            // removed.
            if (canSize || z.HasAtm)
            {
                // Example: a LONG entry at 5000.00 with 4.00 target and 2.00 stop points draws
                // 5004.00 and 4998.00; a SHORT flips both.
                double tgt = canSize ? z.Entry + sign * sz.TargetPts : z.AtmTarget;
                double stp = canSize ? z.Entry - sign * sz.StopPts : z.AtmStop;
                Draw.HorizontalLine(this, "DCZ_target", tgt, Brushes.DodgerBlue, DashStyleHelper.Dash, 1);
                Draw.HorizontalLine(this, "DCZ_stop", stp, Brushes.Red, DashStyleHelper.Dash, 1);
            }
            else
            {
                RemoveDrawObject("DCZ_target");
                RemoveDrawObject("DCZ_stop");
            }
            // The cut line is drawn only for a positive price; zero or less removes it.
            if (z.Cut > 0)
                Draw.HorizontalLine(this, "DCZ_cut", z.Cut, Brushes.Orange, DashStyleHelper.Dot, 1);
            else
                RemoveDrawObject("DCZ_cut");
        }

        public override string DisplayName { get { return "Dragon Zones"; } }

        #region Properties

        [Display(Name = "Status box", Description = "Show the coach status / sizing box on the chart.", Order = 1, GroupName = "Display")]
        public bool ShowStatusBox { get; set; }

        [Display(Name = "Status box position", Description = "Corner for the status / sizing box.", Order = 2, GroupName = "Display")]
        public TextPosition StatusPosition { get; set; }

        /// <summary>
        /// NinjaScriptProperty makes this and the other marked settings part of the indicator's
        /// parameters, and Range bounds the values accepted.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.05, 5)]
        [Display(Name = "Zone (ATR)", Description = "Pullback-zone edge distance from EMA9, in 5m ATR. Used for history / when the coach is offline; live bars use the coach's config.", Order = 1, GroupName = "Parameters")]
        public double ZoneAtr { get; set; }

        [NinjaScriptProperty]
        [Range(0.1, 10)]
        [Display(Name = "Chase (ATR)", Description = "Don't-chase line distance from EMA9, in 5m ATR. Used for history / when the coach is offline; live bars use the coach's config.", Order = 2, GroupName = "Parameters")]
        public double ChaseAtr { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show chase lines", Order = 3, GroupName = "Parameters")]
        public bool ShowChaseLines { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Hide off-side lines", Description = "SHORTS_OK hides the long lines; LONGS_OK hides the short lines. FLAT: live, only the side the coach is holding; history, both.", Order = 4, GroupName = "Parameters")]
        public bool HideOffSide { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show ATR band", Description = "Lines at EMA9 +/- 'ATR band' x 5m ATR.", Order = 5, GroupName = "Parameters")]
        public bool ShowAtrBand { get; set; }

        [NinjaScriptProperty]
        [Range(0.1, 10)]
        [Display(Name = "ATR band (ATR)", Description = "Distance of the ATR band from EMA9, in 5m ATR. 1.0 = one full ATR.", Order = 6, GroupName = "Parameters")]
        public double AtrBand { get; set; }

        /// <summary>
        /// Read only in Configure when the 5-minute series is added.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Session template", Description = "Must match the coach so the chart and the coach use identical 5m bars.", Order = 7, GroupName = "Parameters")]
        public string TradingHoursName { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Use coach (live)", Description = "Live bars draw the running coach's own numbers. Off = always this indicator's own calculation.", Order = 8, GroupName = "Coach")]
        public bool UseCoach { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show plan lines", Description = "The coach's current plan: entry (solid = limit, dashed = stop; grey = filters not met), ATM target (blue), ATM stop (red), cut (orange dots). Hidden while in a position.", Order = 9, GroupName = "Coach")]
        public bool ShowPlan { get; set; }

        /// <summary>
        /// Zero sends DrawPlan to the coach's RiskUsd; with the coach offline it leaves the box
        /// without sizing.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1000000)]
        [Display(Name = "Risk per trade ($)", Description = "0 = use the coach's bracket.riskUsd (recommended: one setting for chart and coach). > 0 overrides on this chart only. Contracts are rounded DOWN.", Order = 1, GroupName = "Sizing")]
        public double RiskDollars { get; set; }

        [NinjaScriptProperty]
        [Range(0.05, 5)]
        [Display(Name = "Stop (ATR)", Description = "Stop distance in 5m ATR when the coach is offline. Live, the coach's prompts.stopAtr is used.", Order = 2, GroupName = "Sizing")]
        public double StopAtr { get; set; }

        [NinjaScriptProperty]
        [Range(0.25, 10)]
        [Display(Name = "Target (R)", Description = "Coach offline only: target as a multiple of the stop. Live, the coach's bracket.targetR is used.", Order = 3, GroupName = "Sizing")]
        public double TargetR { get; set; }

        /// <summary>
        /// Passed to PromptEngine.Size only when this chart sizes on its own.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1000)]
        [Display(Name = "Max contracts", Description = "Cap when this chart sizes on its own (override or coach offline). Otherwise the coach's bracket.maxContracts. 0 = no cap.", Order = 4, GroupName = "Sizing")]
        public int MaxContracts { get; set; }

        #endregion
    }
}
