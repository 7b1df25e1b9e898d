/*
 * Turns a stream of bar closes into a per-bar market state. RegimeEngine.AddBar updates running
 * EMA9 and EMA21, a Wilder-style ADX, ATR, RSI and a volume rate of change. It then publishes a
 * RegimeSnapshot in Last and updates the trend-memory fields. Bars must arrive in ascending close
 * time, and Reset clears every running value for a new series. IsGap is a separate static check of
 * whether two closes are continuous, and RsiCalc is a standalone RSI fed the same way with its own
 * staleness check.
 */
using System;
using System.Collections.Generic;

namespace TelteRio.Core
{
    public class RegimeSnapshot
    {
        public RegimeState State;
        public DateTime BarCloseEt;
        /// <summary>
        /// Only Rsi starts at 50; the other readings start at 0 until a bar fills them.
        /// </summary>
        public double Ema9, Ema21, Adx, Atr, Close, Vroc, Rsi = 50;
        public bool HasVolume;
        public int Bars;
        /// <summary>
        /// A snapshot with no bars is always stale; otherwise it goes stale once more than 15
        /// minutes pass after its bar close, e.g. a 10:00 close is stale at 10:16.
        /// </summary>
        public bool IsStale(DateTime nowEt) { return Bars == 0 || (nowEt - BarCloseEt) > TimeSpan.FromMinutes(15); }
        public string Label(DateTime nowEt)
        {
            string s = State == RegimeState.LongsOk ? "LONGS_OK" :
                       State == RegimeState.ShortsOk ? "SHORTS_OK" :
                       State == RegimeState.Flat ? "FLAT" : "WARMUP";
            return IsStale(nowEt) ? s + "_STALE" : s;
        }
    }

    /// <summary>
    /// Wilder RSI(n). Value is 50 until n+1 closes have been seen; Ready means a real
    /// reading exists (not the placeholder). No smoothing: TV's raw RSI line.
    /// </summary>
    public class RsiCalc
    {
        private readonly int n;
        private double avgUp, avgDn, prev;
        private int count;
        public DateTime LastCloseEt = DateTime.MinValue;
        public RsiCalc(int period = 14) { n = period; }
        public double Value = 50;
        public bool Ready { get { return count > n; } }

        public bool Add(DateTime closeEt, double close)
        {
            // Equal or earlier close times are rejected, so a repeated bar never moves the
            // averages twice.
            if (closeEt <= LastCloseEt) { return false; }
            LastCloseEt = closeEt;
            if (count > 0)
            {
                double c = close - prev;
                double u = Math.Max(c, 0), d = Math.Max(-c, 0);
                // Changes 1..n are each added as u/n, so after n+1 closes avgUp and avgDn are the
                // simple means of the first n changes; later changes use Wilder smoothing.
                if (count <= n) { avgUp += u / n; avgDn += d / n; }
                else
                {
                    avgUp = (avgUp * (n - 1) + u) / n;
                    avgDn = (avgDn * (n - 1) + d) / n;
                }
            }
            prev = close;
            count++;
            // With avgDn at 0 the ratio would divide by zero, so a run with no down moves reads
            // 100.
            Value = count <= n ? 50 : (avgDn == 0 ? 100 : 100 - 100 / (1 + avgUp / avgDn));
            return true;
        }

        /// <summary>
        /// The 3-minute window is much shorter than the snapshot's 15 minutes, and an RSI that is
        /// not Ready always counts as stale.
        /// </summary>
        public bool IsStale(DateTime nowEt) { return !Ready || (nowEt - LastCloseEt) > TimeSpan.FromMinutes(3); }
    }

    /// <summary>
    /// Continuous regime. Never trades. Warmup = fewer than 4 bars.
    /// </summary>
    public class RegimeEngine
    {
        private const int AdxN = 14, AtrN = 14;
        /// <summary>
        /// EMA weights 2/(N+1): 0.2 for EMA9 and 2/22 for EMA21.
        /// </summary>
        private readonly double k9 = 2.0 / 10, k21 = 2.0 / 22;
        private double e9, e21, adx, atr, sumTr, sumDmp, sumDmm;
        private double prevH, prevL, prevC;
        private int count;
        private double avgUp, avgDn;
        /// <summary>
        /// adxHist and e9Hist are trimmed together to 8 entries, so index idx-3 always points to
        /// the same bar in both.
        /// </summary>
        private readonly List<double> adxHist = new List<double>();
        private readonly List<double> e9Hist = new List<double>();
        private readonly List<double> volHist = new List<double>();
        private readonly List<double> vrocRaw = new List<double>();
        public RegimeSnapshot Last = new RegimeSnapshot { State = RegimeState.Warmup };
        public RegimeState LastTrend;              // most recent LONGS_OK/SHORTS_OK
        public DateTime TrendEndedEt = DateTime.MinValue;   // when it left that trend
        public string CameFromSide = "";           // last side the close stretched beyond ZoneAtr from EMA9: "LONG"/"SHORT"
        public double ZoneAtr = 0.25;              // distance from EMA, in ATRs, that counts as "extended in the trend"

        public void Reset()
        {
            e9 = e21 = adx = atr = sumTr = sumDmp = sumDmm = prevH = prevL = prevC = 0;
            count = 0; avgUp = avgDn = 0;
            adxHist.Clear(); e9Hist.Clear(); volHist.Clear(); vrocRaw.Clear();
            Last = new RegimeSnapshot { State = RegimeState.Warmup };
            LastTrend = RegimeState.Warmup; TrendEndedEt = DateTime.MinValue; CameFromSide = "";
            // LastBarCloseEt must be cleared too; otherwise AddBar would reject every bar of a new
            // series that closes before the old last bar.
            LastBarCloseEt = DateTime.MinValue;
        }

        public DateTime LastBarCloseEt = DateTime.MinValue;

        /// <summary>A bar close not continuous with the last one: more than a bar (5 min) late.</summary>
        public static bool IsGap(DateTime prevCloseEt, DateTime nextCloseEt, int barMinutes = 5)
        {
            if (prevCloseEt == DateTime.MinValue) { return false; }
            TimeSpan gap = nextCloseEt - prevCloseEt;
            // Example with 5-minute bars: 10:00 then 10:10 is 10 minutes, more than 5.5, so it
            // goes on to the session checks; 10:00 then 10:05 is never a gap.
            if (!(gap.TotalMinutes > barMinutes + 0.5)) { return false; }
            // The daily break and the first bars of the session after it are not gaps.
            DateTime pd = prevCloseEt.AddHours(6).Date, nd = nextCloseEt.AddHours(6).Date;
            if (pd != nd)
            {
                // Across that boundary, the pair is a gap unless the next close lands in (18:00,
                // 18:10]; e.g. 16:55 then 18:05 is not a gap.
                return !(nextCloseEt.TimeOfDay > new TimeSpan(18, 0, 0) && nextCloseEt.TimeOfDay <= new TimeSpan(18, 10, 0));
            }
            // barMinutes only sets the lateness threshold; these clock windows are fixed.
            return !(prevCloseEt.TimeOfDay <= new TimeSpan(17, 0, 0) && nextCloseEt.TimeOfDay > new TimeSpan(17, 0, 0)
                && nextCloseEt.TimeOfDay <= new TimeSpan(18, 5, 0));
        }

        /// <returns>False for a bar already applied.</returns>
        public bool AddBar(DateTime closeEt, double o, double h, double l, double c, double volume = -1)
        {
            // A volume of -1 (the default) or any negative value means no volume was supplied.
            if (closeEt <= LastBarCloseEt) { return false; }
            LastBarCloseEt = closeEt;
            if (count > 0)
            {
                double ch = c - prevC, u = Math.Max(ch, 0), d = Math.Max(-ch, 0);
                if (count <= AdxN) { avgUp += u / AdxN; avgDn += d / AdxN; }
                else { avgUp = (avgUp * (AdxN - 1) + u) / AdxN; avgDn = (avgDn * (AdxN - 1) + d) / AdxN; }
            }
            // This RSI gives a real reading from the 15th bar: 14 changes have been averaged once
            // count reaches 14, before count is incremented below.
            double rsi = count < AdxN ? 50 : (avgDn == 0 ? 100 : 100 - 100 / (1 + avgUp / avgDn));

            bool hasVol = volume >= 0;
            double vroc = 0;
            if (hasVol)
            {
                volHist.Add(volume);
                if (volHist.Count > 14) { volHist.RemoveAt(0); }
                // Each bar's rate of change is measured against the oldest volume still held (up
                // to 14 back), e.g. 1000 then 1500 gives 50; a zero base is treated as 1.
                double prev = volHist[0], roc = 100 * volume / (prev == 0 ? 1 : prev) - 100;
                vrocRaw.Add(roc);
                if (vrocRaw.Count > 3) { vrocRaw.RemoveAt(0); }
                foreach (double v in vrocRaw) { vroc += v; }
                vroc /= vrocRaw.Count;
                // Vroc is still computed while the window fills, but HasVolume stays false until
                // 14 volumes are held.
                hasVol = volHist.Count == 14;
            }

            if (count == 0)
            {
                // The first bar seeds both EMAs with its close, ADX with 50 and ATR with its
                // range.
                e9 = e21 = c; sumTr = h - l; sumDmp = sumDmm = 0; adx = 50; atr = h - l;
            }
            else
            {
                e9 = c * k9 + (1 - k9) * e9;
                e21 = c * k21 + (1 - k21) * e21;
                double tr = Math.Max(Math.Abs(l - prevC), Math.Max(h - l, Math.Abs(h - prevC)));
                // Only the larger of the up-move and down-move counts, and only if it is positive;
                // on a tie both are 0.
                double dmp = (h - prevH) > (prevL - l) ? Math.Max(h - prevH, 0) : 0;
                double dmm = (prevL - l) > (h - prevH) ? Math.Max(prevL - l, 0) : 0;
                if (count < AdxN) { sumTr += tr; sumDmp += dmp; sumDmm += dmm; }
                else
                {
                    sumTr = sumTr - sumTr / AdxN + tr;
                    sumDmp = sumDmp - sumDmp / AdxN + dmp;
                    sumDmm = sumDmm - sumDmm / AdxN + dmm;
                }
                double plusDi = sumTr == 0 ? 0 : 100 * sumDmp / sumTr;
                double minusDi = sumTr == 0 ? 0 : 100 * sumDmm / sumTr;
                double sum = plusDi + minusDi;
                double dx = sum == 0 ? 50 : 100 * Math.Abs(plusDi - minusDi) / sum;
                // When both directional indexes are 0, ADX is set straight back to 50 instead of
                // being smoothed.
                adx = sum == 0 ? 50 : ((AdxN - 1) * adx + dx) / AdxN;
                // ATR is a plain running mean for the first 14 bars, then Wilder smoothing: on the
                // second bar a=2, so atr=(atr+tr)/2.
                int a = count + 1 <= AtrN ? count + 1 : AtrN;
                atr = ((a - 1) * atr + tr) / a;
            }
            prevH = h; prevL = l; prevC = c; count++;

            adxHist.Add(adx); e9Hist.Add(e9);
            if (adxHist.Count > 8) { adxHist.RemoveAt(0); e9Hist.RemoveAt(0); }

            var snap = new RegimeSnapshot
            {
                BarCloseEt = closeEt, Ema9 = e9, Ema21 = e21, Adx = adx, Atr = atr,
                Close = c, Bars = count, Rsi = rsi, Vroc = vroc, HasVolume = hasVol
            };
            int idx = adxHist.Count - 1;
            // Four bars are needed so the history holds an entry three bars back for the
            // comparisons below.
            if (count < 4) { snap.State = RegimeState.Warmup; }
            else
            {
                bool adxRising = adxHist[idx] > adxHist[idx - 3];
                bool e9Falling = e9Hist[idx] < e9Hist[idx - 3];
                bool e9Rising = e9Hist[idx] > e9Hist[idx - 3];
                // A trend needs rising ADX over three bars, EMA9 moving the same way over those
                // bars and EMA9 on that side of EMA21; anything else is Flat.
                if (adxRising && e9Falling && e9 < e21) { snap.State = RegimeState.ShortsOk; }
                else if (adxRising && e9Rising && e9 > e21) { snap.State = RegimeState.LongsOk; }
                else { snap.State = RegimeState.Flat; }
            }

            // Last still holds the previous bar's snapshot here because it is only replaced at the
            // end.
            var prevSnap = Last;
            // Remember the latest trend and when the regime left it.
            bool wasTrend = (prevSnap.State == RegimeState.LongsOk || prevSnap.State == RegimeState.ShortsOk);
            if (snap.State == RegimeState.LongsOk || snap.State == RegimeState.ShortsOk)
            {
                LastTrend = snap.State;
                TrendEndedEt = DateTime.MinValue;
            }
            else if (wasTrend)
            {
                // Only the first non-trend bar after a trend sets this, a Warmup bar included;
                // LastTrend keeps the old side.
                TrendEndedEt = closeEt;
            }
            if (atr > 0)
            {
                // Example: close 100.5, EMA9 100, ATR 1 gives 0.5, beyond 0.25, so LONG; inside
                // the band the previous side is kept.
                double ext = (c - e9) / atr;
                if (ext > ZoneAtr) { CameFromSide = "LONG"; }
                else if (ext < -ZoneAtr) { CameFromSide = "SHORT"; }
            }
            Last = snap;
            return true;
        }
    }
}
