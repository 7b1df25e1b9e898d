/*
 * Turns the trader's recorded trade outcomes into statistics and plain-text notes for the coach
 * prompt. ParseImport reads outcome CSV rows into TradeSample objects, and FillStreaks stamps each
 * one with the win streak that preceded it. Compute sorts by entry time and fills the per-zone and
 * per-streak buckets plus the target reach rates. Apply writes notes and rounded sizes back onto
 * PromptConfig and returns a status line. FillStreaks has to run before Compute, or every
 * WinStreakBefore stays zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelteRio.Core
{
    /// One recorded trade outcome. DistAtr is null for outcomes without a recorded entry distance.
    public class TradeSample
    {
        public string Account = "";
        public DateTime EntryEt;
        public double PnlPts;       // points per 1 contract, sign = outcome
        public double MaePts;       // worst adverse excursion while open, pts
        public double MfePts;       // best favorable excursion while open, pts
        public double? DistAtr;     // entry distance from EMA9 in ATR multiples
        public int WinStreakBefore; // consecutive wins on this account+trading day before this trade
    }

    public class Bucket
    {
        public int N, Wins;
        public double SumPts;
        public double WinRate { get { return N > 0 ? (double)Wins / N : 0; } }
        public double AvgPts { get { return N > 0 ? SumPts / N : 0; } }
        /// <summary>
        /// A zero-point trade adds to N and SumPts but counts as no win, so it lowers the win rate.
        /// </summary>
        public void Add(double pts) { N++; SumPts += pts; if (pts > 0) Wins++; }
        /// Coach-voice sentence fragment: "your entries at/behind EMA9: 88% win, +12.4 pts avg (24 trades)".
        public string Text(string label) { return string.Format(CultureInfo.InvariantCulture, "{0}: {1:0}% win, {2:+0.0;-0.0} pts avg ({3} trades)", label, 100 * WinRate, AvgPts, N); }
    }

    public class CalibratedStats
    {
        public int N;
        public bool Ready;
        public double AvgWinPts, AvgLossPts;
        public DateTime From, To;
        /// <summary>
        /// The zone buckets receive only samples with a DistAtr, while All receives every sample.
        /// </summary>
        public Bucket All = new Bucket(), Zone = new Bucket(), Stretch = new Bucket(), Chase = new Bucket(), Deep = new Bucket();
        public Bucket AfterStreak = new Bucket(), BeforeStreak = new Bucket();
        /// <summary>
        /// Parallel arrays: ReachRate[i] is the share of trades whose MFE reached ReachPts[i].
        /// </summary>
        public double[] ReachPts = new double[0];
        public double[] ReachRate = new double[0];
    }

    /// Turns recorded trades into the prompt's sizing context. Below MinTrades everything falls back to the
    /// defaults, and every note says so - the coach never speaks with fake confidence about early data.
    /// All buckets share PromptConfig's thresholds, so each entry lands in exactly one zone bucket.
    public static class Calibrator
    {
        public const int MinTrades = 30, MinBucket = 8;

        public static CalibratedStats Compute(IList<TradeSample> samples, PromptConfig c)
        {
            var s = new CalibratedStats();
            // Null or empty input returns an empty, not-ready result with default dates.
            if (samples == null || samples.Count == 0) return s;
            var ordered = samples.OrderBy(x => x.EntryEt).ToList();
            s.From = ordered[0].EntryEt;
            s.To = ordered[ordered.Count - 1].EntryEt;

            double sumWin = 0, sumLoss = 0; int wins = 0, losses = 0;
            foreach (var t in ordered)
            {
                s.All.Add(t.PnlPts);
                // Trades at exactly zero are left out of both averages.
                if (t.PnlPts > 0) { sumWin += t.PnlPts; wins++; }
                else if (t.PnlPts < 0) { sumLoss += -t.PnlPts; losses++; }
                if (t.DistAtr.HasValue)
                {
                    double d = t.DistAtr.Value;
                    // Thresholds are tested from farthest ahead to behind, so each sample lands in
                    // one bucket; with hypothetical ChaseAtr 1.0 and ExtendedAtr 0.5, a distance
                    // of 0.7 is Stretch.
                    if (d > c.ChaseAtr) s.Chase.Add(t.PnlPts);
                    else if (d > c.ExtendedAtr) s.Stretch.Add(t.PnlPts);
                    else if (d < -c.DeepAtr) s.Deep.Add(t.PnlPts);
                    else s.Zone.Add(t.PnlPts);
                }
                // A StepBackStreak of zero or less sends every trade to BeforeStreak.
                if (c.StepBackStreak > 0 && t.WinStreakBefore >= c.StepBackStreak) s.AfterStreak.Add(t.PnlPts);
                else s.BeforeStreak.Add(t.PnlPts);
            }
            s.N = ordered.Count;
            // Ready stays false below MinTrades, and Apply then keeps the defaults.
            s.Ready = s.N >= MinTrades;
            s.AvgWinPts = wins > 0 ? sumWin / wins : 0;
            s.AvgLossPts = losses > 0 ? sumLoss / losses : 0;

            // A null target list yields empty reach arrays.
            var pts = c.TargetPts ?? new double[0];
            s.ReachPts = pts.ToArray();
            s.ReachRate = new double[pts.Length];
            for (int i = 0; i < pts.Length; i++)
                s.ReachRate[i] = (double)ordered.Count(t => t.MfePts >= pts[i]) / ordered.Count;
            return s;
        }

        /// Outcome csv rows: entry_time,account,side,pnl_pts,mae_pts,mfe_pts[,dist_atr]. Header and junk skipped.
        public static List<TradeSample> ParseImport(IEnumerable<string> lines)
        {
            var outp = new List<TradeSample>();
            foreach (var line in lines)
            {
                var f = line.Split(',');
                // Rows with fewer than six fields, and the header row, are skipped.
                if (f.Length < 6 || f[0].StartsWith("entry_time")) continue;
                DateTime et;
                double pnl;
                // Rows with an unparseable time or P/L are dropped; parsing uses the invariant
                // culture, so decimals must use a dot.
                if (!DateTime.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out et)) continue;
                if (!double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out pnl)) continue;
                double mae, mfe;
                // A failed MAE or MFE parse leaves zero, and signs are dropped so both are stored
                // as magnitudes.
                double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out mae);
                double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out mfe);
                var t = new TradeSample { EntryEt = et, Account = f[1], PnlPts = pnl, MaePts = Math.Abs(mae), MfePts = Math.Abs(mfe) };
                double dist;
                // The seventh column is optional; if it is missing or unparseable, DistAtr stays
                // null and the trade stays out of the zone buckets.
                if (f.Length > 6 && double.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out dist)) t.DistAtr = dist;
                outp.Add(t);
            }
            return outp;
        }

        /// Winning streaks for the prompt's step-back rule, counted within each account's trading day.
        public static void FillStreaks(IList<TradeSample> samples)
        {
            // The key joins the account with DayState.TradingDayOf, so streaks never carry across
            // accounts or trading days.
            foreach (var g in samples.GroupBy(x => x.Account + "|" + DayState.TradingDayOf(x.EntryEt).ToString("yyyyMMdd")))
            {
                int streak = 0;
                foreach (var t in g.OrderBy(x => x.EntryEt))
                {
                    // The streak is recorded before this trade's result is applied: wins extend
                    // it, losses reset it and zero leaves it, so +, +, 0, − get 0, 1, 2, 2.
                    t.WinStreakBefore = streak;
                    if (t.PnlPts > 0) streak++;
                    else if (t.PnlPts < 0) streak = 0;
                }
            }
        }

        /// Writes the calibration section's values back onto the prompt config.
        public static string Apply(CalibratedStats s, BaselineResult baseline, string bracketLabel, PromptConfig c)
        {
            // The baseline text appears only with at least 20 baseline setups, the same threshold
            // Summary itself uses.
            string bline = baseline != null && baseline.Trades >= 20 ? baseline.Summary(bracketLabel) : "";
            // Each note has three outcomes: real stats once overall ready with MinBucket trades in
            // the bucket, the fallback with no trades at all, and otherwise a count of trades so
            // far.
            Func<Bucket, string, string, string> note = (b, label, fallback) =>
                s.Ready && b.N >= MinBucket ? b.Text("your " + label)
                : (s.N == 0 ? fallback
                            : string.Format("your {0}: only {1} trades so far", label, b.N));
            c.ZoneNote = note(s.Zone, "entries at/behind EMA9", "no personal history yet");
            c.StretchNote = note(s.Stretch, "stretched entries", "stretched entries: no personal history yet");
            c.ChaseNote = note(s.Chase, "chased entries", "chasing: no personal history yet");
            c.DeepNote = note(s.Deep, "deep counter-trend entries", "deep pullbacks: no personal history yet");
            c.StreakNote = s.Ready && s.AfterStreak.N >= MinBucket
                ? string.Format(CultureInfo.InvariantCulture,
                    "after {0}+ wins in a row your next trades: {1:+0.0;-0.0} pts avg ({2} trades) vs {3:+0.0;-0.0} otherwise",
                    c.StepBackStreak, s.AfterStreak.AvgPts, s.AfterStreak.N, s.BeforeStreak.AvgPts)
                : "protect the run - your own streak stats need more trades";

            if (s.Ready)
            {
                // Rounded to the nearest quarter point: an average loss of 7.37 gives 29.48, which
                // rounds to 29, so 7.25; set only when ready, otherwise the config's values stay.
                if (s.AvgLossPts > 0) c.CutPts = Math.Round(s.AvgLossPts * 4) / 4; // typical losing trade, quarter-point
                if (s.AvgWinPts > 0) c.TypicalWinPts = Math.Round(s.AvgWinPts * 4) / 4;
                // One percentage per target, in the same order as the TargetPts used in Compute.
                c.TargetHit = s.ReachRate.Select(r => (100 * r).ToString("0", CultureInfo.InvariantCulture) + "%").ToArray();
            }
            else c.TargetHit = (c.TargetPts ?? new double[0]).Select(_ => "?").ToArray();

            return s.Ready
                ? string.Format(CultureInfo.InvariantCulture, "Calibrated on {0} of your trades ({1:MMM d}-{2:MMM d}). {3}", s.N, s.From, s.To, bline)
                : string.Format("Calibrating: {0} of {1} trades. Using defaults{2}", s.N, MinTrades, (bline.Length > 0 ? "; " + bline : "."));
        }
    }
}
