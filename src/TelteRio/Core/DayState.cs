/*
 * Holds one instrument's discipline counters for a single trading day, and rebuilds those counters
 * by replaying trade-log rows. Rebuild filters and sorts the CSV rows, buckets them by the
 * instrument column, and feeds each row to OnTradeClosed in exit order. RollIfNeeded is the only
 * reset path, and it fires whenever the 6pm ET boundary gives a different trading day than the one
 * stored. DayEvents lives beside the counters and is cleared together with them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelteRio.Core
{
    /// <summary>Per-instrument per-day discipline state. Resets at the 6pm ET
    /// trading-day boundary ACROSS A WEEKEND TOO (boundary is literally
    /// "6pm ET wall clock", not "the next time a bar arrives").</summary>
    public class DayState
    {
        /// <summary>
        /// Set only by RollIfNeeded, and compared with TradingDayOf on every roll check.
        /// </summary>
        public DateTime TradingDay;          // date of the 6pm ET start
        public double OwnRealized;           // own-attributed realized only
        public DateTime? LastLossExitEt;     // R5 reference
        public double? LastTradeResult;      // R5 fallback
        public double LastTradeDollarsPerPoint; // R5 fallback size comparison
        public int Trades, Wins, Losses; // win = conventional day "win"
        public int WinStreak;
        public DateTime? LastExitEt;
        public bool BankingEventLogged;

        public static DateTime TradingDayOf(DateTime et)
        {
            // Shifting by six hours moves 18:00 to the next midnight, so 17:59 on the 3rd gives
            // the 3rd, while 18:00 on the 3rd gives the 4th.
            return et.AddHours(6).Date;   // 6pm ET starts the next trading day
        }

        /// <summary>Reset on a new trading day, weekends/holidays included.</summary>
        public void RollIfNeeded(DateTime et)
        {
            DateTime d = TradingDayOf(et);
            // Any change of date resets the state, however many days were skipped. A freshly
            // constructed state holds the default DateTime, so its first call always resets.
            if (d == TradingDay) return;
            TradingDay = d;
            OwnRealized = 0;
            LastLossExitEt = null;
            LastTradeResult = null;
            LastTradeDollarsPerPoint = 0;
            Trades = Wins = Losses = WinStreak = 0;
            LastExitEt = null;
            BankingEventLogged = false;
            // Per-day firing sets reset too.
            DayEvents.Clear();
        }

        /// <summary>Rebuild per-instrument states from trade-log rows for the
        /// given trading day.</summary>
        public static Dictionary<string, DayState> Rebuild(
            IEnumerable<string> lines, DateTime tradingDay)
        {
            // Keyed by the instrument field f[3]. An instrument with no qualifying rows for the
            // day has no entry.
            var byInst = new Dictionary<string, DayState>();
            // file is newest-first; replay chronologically
            var rows = new List<string[]>();
            foreach (var line in lines)
            {
                var f = line.Split(',');
                // Rows with fewer than 13 fields are skipped, so every index read below up to
                // f[12] exists. The header row is also skipped.
                if (f.Length < 13) continue;
                if (f[0] == "entry_time_et") continue;
                if (f.Length > 19 && f[19].Contains("ENFORCED")) continue;   // rows of an enforce-mode flatten
                string src = f[5];
                // Only these three sources count toward the day; any other source value is
                // ignored.
                if (src != "manual" && src != "external" && src != "seeded") continue;
                rows.Add(f);
            }
            // Ordinal comparison of the exit-time text in f[1] sets the replay order.
            // OnTradeClosed keeps only the last exit, so this order decides the final Last*
            // fields.
            rows.Sort((a, b) => string.CompareOrdinal(a[1], b[1]));
            foreach (var f in rows)
            {
                DateTime exit;
                double pnl;
                if (!DateTime.TryParse(f[1], CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out exit)) continue;
                if (!double.TryParse(f[12], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out pnl)) continue;
                int contracts;
                // A contract count that fails to parse stays 0, which gives a dollars-per-point of
                // 0 for that trade.
                int.TryParse(f[11], out contracts);
                // Rows from other trading days are dropped after parsing, so the caller's
                // tradingDay must come from TradingDayOf.
                if (TradingDayOf(exit) != tradingDay) continue;
                DayState d;
                if (!byInst.TryGetValue(f[3], out d))
                {
                    d = new DayState();
                    // Rolling on the first exit sets TradingDay, so a later live RollIfNeeded on
                    // the same day does not wipe the rebuilt counters.
                    d.RollIfNeeded(exit);
                    byInst[f[3]] = d;
                }
                // Picks a per-point value by symbol prefix; any other symbol gets 0. For example,
                // 3 contracts on an MES symbol give 3 × 5 = 15.
                double dpp = f[6].StartsWith("MNQ") ? 2 : f[6].StartsWith("NQ") ? 20 :
                             f[6].StartsWith("MES") ? 5 : f[6].StartsWith("ES") ? 50 : 0;
                d.OwnRealized += pnl;
                d.OnTradeClosed(new ClosedTrade { Realized = pnl, ExitEt = exit }, contracts * dpp);
            }
            return byInst;
        }

        /// <summary>
        /// Shared by Rebuild and live trade closes. It records the last result and size that the R5
        /// fallback compares against.
        /// </summary>
        public void OnTradeClosed(ClosedTrade t, double dollarsPerPoint)
        {
            Trades++;
            LastTradeResult = t.Realized;
            LastTradeDollarsPerPoint = dollarsPerPoint;
            LastExitEt = t.ExitEt;
            // A loss resets the streak and sets the R5 window's reference time. For example,
            // results +50, +20, −10 leave WinStreak at 0 with two wins and one loss.
            if (t.Realized < 0) { LastLossExitEt = t.ExitEt; Losses++; WinStreak = 0; }
            else if (t.Realized > 0) { Wins++; WinStreak++; }
            // Flat-close ($0 rows) is neither a win nor a loss.
        }

        // Dedup keys already emitted this day. In-memory, lost on restart.
        public readonly HashSet<string> DayEvents = new HashSet<string>();
    }
}
