/*
 * Replays a fixed EMA9 pullback rule over stored one-minute bars and scores each setup as if a
 * bracket order were placed, giving a cost-free reference to set against the trader's own results.
 * Run first folds the 1m bars into 5m bars with To5m. It feeds those through RegimeEngine to get
 * one snapshot per 5m bar, and from each snapshot it picks a direction and an entry level. It then
 * walks the following 1m bars to find a fill and then a stop, a target or a horizon exit.
 * Everything is accumulated into a BaselineResult, whose Summary renders the coach's one-line
 * verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelteRio.Core
{
    /// Answers "how good is my trend-pullback play?" the way calibration answers "how good am I?".
    /// The mechanical reference: a fixed pullback rule and bracket applied to stored bars (no costs, no discipline filter).
    /// Comparing the two is the honest scorecard.
    public class BaselineSettings
    {
        /// <summary>&gt; 0 = stop StopAtr*ATR, target = targetR*stop (ATR bracket, rounded to tick); 0 = fixed StopPts/TargetPts.</summary>
        public double StopAtr = 0;
        public double StopPts = 20, TargetPts = 10;  // fixed bracket
        public double Tick = 0.25;
        public double ZoneAtr = 0.25;
        public double ChaseAtr = 0.75;
        public double EntryAtr = 0.25;
        public int WindowStartMin = 360, WindowEndMin = 960; // ET minutes: 06:00-16:00
        public int CooldownBars = 5; // minimum 1m bars between entries
        public int HorizonBars = 120;
        public double TargetR = 1.0;
        /// <summary>Optional filter on limit entries: longs only when RSI(14) is below 50, shorts only when above.</summary>
        public bool RsiOnLimits = false;
    }

    public class BaselineResult
    {
        public int Trades, Wins, LimitTrades, StopTrades, Days;
        public double TotalPts, LimitPts, StopPts;
        public double FirstHalfAvg, SecondHalfAvg; // walk-forward stability
        public DateTime From, To;
        /// <summary>
        /// The win rate the bracket needs to break even; with the fixed 20/10 bracket that is
        /// 20/30, about 67%.
        /// </summary>
        public double BreakevenWin; // stop/(stop+target)
        public double WinRate { get { return Trades > 0 ? (double)Wins / Trades : 0; } }
        public double AvgPts { get { return Trades > 0 ? TotalPts / Trades : 0; } }

        public string Summary(string bracketLabel)
        {
            // Below 20 setups the sample is too small to quote numbers.
            if (Trades < 20) return "market baseline: not enough recent data yet";
            return string.Format(
                "market baseline ({0}d, {1}): {2:0}% win vs {3:0}% needed, {4:+0.00;-0.00} pts/trade over {5} setups",
                Days, bracketLabel, 100 * WinRate, 100 * BreakevenWin, AvgPts, Trades);
        }
    }

    public static class MarketBaseline
    {
        /// <summary>1m -> 5m by RTH close alignment (09:30/09:35/... ET): 5m bars then close on trader-familiar marks. OHLCV aggregation.</summary>
        public static List<OhlcvBar> To5m(IList<OhlcvBar> b1)
        {
            var outb = new List<OhlcvBar>();
            foreach (var b in b1)
            {
                // Each 1m bar is stamped with the 5m mark at or after its close: a 09:31 close
                // gives 571 % 5 = 1, so 4 minutes are added to reach 09:35, and a 09:35:00 close
                // stays 09:35.
                var c = b.CloseEt; int min = c.Hour * 60 + c.Minute; int off = min % 5;
                var mark = new DateTime(c.Year, c.Month, c.Day, c.Hour, c.Minute, 0).AddMinutes(off == 0 && c.Second == 0 ? 0 : (5 - off) % 5);
                // Only the most recent 5m bar is compared, so input must be in time order; the
                // same mark reappearing after a different one starts a new bar.
                if (outb.Count > 0 && outb[outb.Count - 1].CloseEt == mark)
                {
                    var last = outb[outb.Count - 1];
                    if (b.H > last.H) last.H = b.H;
                    if (b.L < last.L) last.L = b.L;
                    // The modified copy is written back so the update persists if OhlcvBar is a value
                    // type; the open stays from the first 1m bar and the close comes from the
                    // latest.
                    last.C = b.C; last.V += b.V; outb[outb.Count - 1] = last;
                }
                else outb.Add(new OhlcvBar { CloseEt = mark, O = b.O, H = b.H, L = b.L, C = b.C, V = b.V });
            }
            return outb;
        }

        public static BaselineResult Run(IList<OhlcvBar> b1, BaselineSettings s)
        {
            bool atrBracket = s.StopAtr > 0;
            // Set before the early return so even an empty result carries the break-even rate; in
            // ATR mode it depends only on TargetR, and 1.0 gives 50%.
            var res = new BaselineResult { BreakevenWin = atrBracket ? 1.0 / (1 + s.TargetR) : s.StopPts / (s.StopPts + s.TargetPts) };
            // Fewer than 500 1m bars returns zero counts; 500 or more also guarantees that b5 is
            // non-empty for the split below.
            if (b1 == null || b1.Count < 500) return res;

            // RSI(14) on the 1m series (Wilder), aligned to bar index
            var rsi = new double[b1.Count]; double ag = 0, al = 0;
            rsi[0] = 50.0;
            for (int i = 1; i < b1.Count; i++)
            {
                double d = b1[i].C - b1[i - 1].C, g = Math.Max(d, 0), l = Math.Max(-d, 0);
                // The first 14 changes are averaged as a simple mean to seed Wilder smoothing;
                // after that each new change gets a weight of 1/14.
                if (i <= 14) { ag += g / 14.0; al += l / 14.0; }
                else { ag = (ag * 13 + g) / 14.0; al = (al * 13 + l) / 14.0; }
                // Bars before the seed is complete report a neutral 50; a window with no losses
                // reports 100.
                rsi[i] = (i < 14) ? 50.0 : (al == 0 ? 100 : 100 - 100 / (1 + ag / al));
            }

            // regime context from 5m closes
            var b5 = To5m(b1);
            var eng = new RegimeEngine();
            var snaps = new List<RegimeSnapshot>(b5.Count);
            foreach (var x in b5) { eng.AddBar(x.CloseEt, x.O, x.H, x.L, x.C, -1); snaps.Add(eng.Last); }
            // Trades whose signal bar closes before the middle 5m bar count toward the first half
            // and the rest toward the second, for the walk-forward comparison.
            var splitEt = b5[b5.Count / 2].CloseEt;

            var days = new HashSet<DateTime>();
            double h1 = 0, h2 = 0; int n1 = 0, n2 = 0;
            // Remembers the last direction in which the close left the EMA zone; it is consulted
            // only when the regime is Flat.
            string side = ""; // sticky, never resets to ""
            int nextIdx = -1;
            // Far enough below zero that the first cooldown test passes without the subtraction
            // overflowing.
            int lastEntryIdx = int.MinValue / 2;
            // Cursor into the 1m bars; it only moves forward because the 5m signal times increase.
            int j = 0;
            // The first 30 5m bars are skipped as warm-up, and the last one is left out so that 1m
            // bars can follow a signal.
            for (int m = 30; m < b5.Count - 1; m++)
            {
                var snap = snaps[m];
                var t = snap.BarCloseEt;
                double ema = snap.Ema9, atrv = snap.Atr, cl = snap.Close;
                if (atrv <= 0) continue;
                // Distance of the close from EMA9 in ATR units: close 5010, EMA 5000 and ATR 8
                // give 1.25, which with the default ChaseAtr of 0.75 rejects a long as chased.
                double dist = (cl - ema) / atrv;
                if (dist > s.ZoneAtr) side = "LONG"; else if (dist < -s.ZoneAtr) side = "SHORT";
                int hm = t.Hour * 60 + t.Minute;
                if (hm < s.WindowStartMin || hm >= s.WindowEndMin) continue;
                // Regimes other than LongsOk, ShortsOk and Flat yield no trade; in Flat the sticky
                // side decides, or, if no side has been set yet, the side of EMA9 the close is on.
                string want = snap.State == RegimeState.LongsOk ? "LONG"
                    : snap.State == RegimeState.ShortsOk ? "SHORT"
                    : snap.State == RegimeState.Flat ? (side.Length > 0 ? side : (cl >= ema ? "LONG" : "SHORT")) : null;
                if (want == null) continue;
                bool isLong = want == "LONG";
                if ((isLong ? dist : -dist) > s.ChaseAtr) continue; // chased
                // The entry level sits EntryAtr beyond EMA9 in the trade direction: a long with
                // EMA 5000, ATR 8 and the default 0.25 gives 5002.
                double limit = isLong ? ema + s.EntryAtr * atrv : ema - s.EntryAtr * atrv;
                // close already beyond the entry level: rest a limit there; otherwise the entry is a stop through it
                bool isLimitOrder = isLong ? cl > limit : cl < limit;

                double stopPts = s.StopPts, tgtPts = s.TargetPts;
                // The ATR bracket is rounded to whole ticks and never falls below one tick:
                // StopAtr 1.5 with ATR 8 gives a 12-point stop, and TargetR 1.0 a 12-point target.
                if (atrBracket) { stopPts = Math.Max(s.Tick, Math.Round(s.StopAtr * atrv / s.Tick) * s.Tick); tgtPts = Math.Max(s.Tick, Math.Round(stopPts * s.TargetR / s.Tick) * s.Tick); }

                // no evaluation until after the 5m bar has closed
                while (j < b1.Count && b1[j].CloseEt <= t) j++;
                // A signal is live only for the five 1m bars after its 5m close, that is, one 5m
                // period.
                for (int i = j; i < Math.Min(j + 5, b1.Count); i++)
                {
                    // No new entry while the previous simulated trade is still open, and none
                    // within CooldownBars of the previous entry.
                    if (i <= nextIdx) continue;
                    if (i - lastEntryIdx < s.CooldownBars) continue;
                    // The RSI of the previous, already closed 1m bar is used, so the filter never
                    // sees the entry bar.
                    if (isLimitOrder && s.RsiOnLimits && i > 0 && !(isLong ? rsi[i - 1] < 50 : rsi[i - 1] > 50)) continue;
                    var bar = b1[i];
                    // A resting limit must trade one tick through the level to count as filled; a
                    // stop entry only needs the level touched.
                    bool touch = isLimitOrder ? (isLong ? bar.L <= limit - s.Tick : bar.H >= limit + s.Tick)
                                              : (isLong ? bar.H >= limit : bar.L <= limit);
                    if (!touch) continue;
                    // Limit fills take the better of open and limit when the bar gaps through;
                    // stop fills take the worse and pay one tick, so a long stop at 5002 with an
                    // open of 5003 fills at 5003.25.
                    double fill = isLimitOrder ? (isLong ? Math.Min(bar.O, limit) : Math.Max(bar.O, limit))
                                               : (isLong ? Math.Max(bar.O, limit) + s.Tick : Math.Min(bar.O, limit) - s.Tick);
                    double pnl = double.NaN; int exitI = i;
                    // Exits are scanned from the bar after entry, so the entry bar's own range
                    // never decides the outcome.
                    for (int k = i + 1; k < Math.Min(i + s.HorizonBars + 1, b1.Count); k++)
                    {
                        var x = b1[k];
                        // stop checked first within a bar (conservative on ambiguous bars)
                        double adverse = isLong ? fill - x.L : x.H - fill, favor = isLong ? x.H - fill : fill - x.L;
                        if (adverse >= stopPts) { pnl = -stopPts; exitI = k; break; }
                        if (favor >= tgtPts) { pnl = tgtPts; exitI = k; break; }
                    }
                    if (double.IsNaN(pnl))
                    {
                        // When neither side is hit within HorizonBars, or before the data ends,
                        // the trade is marked out at that bar's close.
                        exitI = Math.Min(i + s.HorizonBars, b1.Count - 1);
                        pnl = (b1[exitI].C - fill) * (isLong ? 1 : -1); // horizon fallback
                    }
                    // Only exits reaching the full target count as wins; a horizon exit in profit
                    // but short of target does not.
                    res.Trades++; res.TotalPts += pnl; if (pnl >= tgtPts) res.Wins++;
                    if (isLimitOrder) { res.LimitTrades++; res.LimitPts += pnl; } else { res.StopTrades++; res.StopPts += pnl; }
                    if (t < splitEt) { h1 += pnl; n1++; } else { h2 += pnl; n2++; }
                    days.Add(t.Date);
                    // Blocks re-entry until the exit bar and starts the cooldown; the break allows
                    // at most one trade per 5m signal.
                    nextIdx = exitI; lastEntryIdx = i;
                    break;
                }
            }
            res.Days = days.Count;
            res.FirstHalfAvg = n1 > 0 ? h1 / n1 : 0;
            res.SecondHalfAvg = n2 > 0 ? h2 / n2 : 0;
            res.From = b1[0].CloseEt; res.To = b1[b1.Count - 1].CloseEt;
            return res;
        }
    }
}
