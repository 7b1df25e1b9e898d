/*
 * Evaluates each opening order against the rule set and returns recommendation labels without
 * changing any state. The caller fills an OpenContext, including the pre-trade DayState, and
 * EvaluateOpening gathers every breached rule into a Verdict. A rule whose configured level is
 * "Off" is left out of the Verdict. The remaining helpers handle checks outside the opening
 * moment: stop coverage after an add, how long a position has gone without a stop, and regime
 * alignment labels.
 */
using System;
using System.Collections.Generic;

namespace TelteRio.Core
{
    public class OpenContext
    {
        /// <summary>
        /// Only "entry" and "reverse" count as openings for R5, R7, R8, R9 and R10. "add" is what
        /// R1 checks.
        /// </summary>
        public string Kind;              // entry | add | reverse
        public bool IsLong;
        public bool AddToLoser;
        /// <summary>
        /// For example, with MaxAddsToLoser = 1, the first add gives 1, which passes, and the
        /// second gives 2, which fires R1.
        /// </summary>
        public int AddsToLoserNow;       // sequence number incl. this one
        public RegimeState Regime;
        public bool RegimeStale;
        public bool RegimeApplies;
        /// <summary>
        /// Realized day P&amp;L before this order. It drives both the R4 levels and R7.
        /// </summary>
        public double DayPnlBefore;
        public double DailyLoss;         // <= 0 disables the R4 levels
        public double Banking;           // 0 disables R7
        public DateTime TimeEt;
        public double DollarsPerPointAfter;
        public double? SecondsSinceLastEntry;
        public DayState Day;             // today's state for this object, pre-trade
    }

    public class Verdict
    {
        /// <summary>
        /// Rules and Actions grow in step, one entry each per Add, in the order the rules are
        /// evaluated.
        /// </summary>
        public readonly List<string> Rules = new List<string>();
        public readonly List<string> Actions = new List<string>();

        public void Add(string rule, string level)
        {
            // A rule set to "Off" is dropped from both lists, not recorded with an Off level.
            if (level == "Off") return;
            Rules.Add(rule);
            Actions.Add(rule + ":" + level);
        }

        public string RulesText { get { return string.Join(";", Rules); } }
        public string ActionsText { get { return string.Join(";", Actions); } }
    }

    /// <summary>R1-R10 + R4_75/R4_50 graded levels. Pure: no NinjaTrader,
    /// no clock, no I/O. Actions are recommended only — this class never
    /// blocks anything.</summary>
    public static class ShadowRules
    {
        /// <summary>
        /// Each rule is tested on its own, so several can fire for one order. The exceptions are
        /// that R4 levels never stack and that R5 fires at most once.
        /// </summary>
        public static Verdict EvaluateOpening(OpenContext c, RuleConfig cfg)
        {
            var v = new Verdict();
            bool isOpening = c.Kind == "entry" || c.Kind == "reverse";

            // R1 — add to a losing position beyond approved count.
            if (c.Kind == "add" && c.AddToLoser && c.AddsToLoserNow > cfg.MaxAddsToLoser)
                v.Add("R1", cfg.Level("R1"));

            // R3 — against morning regime (stale => no R3).
            if (c.RegimeApplies && !c.RegimeStale)
            {
                // && binds tighter than ||, so this reads as (long and ShortsOk) or (short and
                // LongsOk). Flat and Warmup regimes never trigger R3.
                if (c.IsLong && c.Regime == RegimeState.ShortsOk ||
                    !c.IsLong && c.Regime == RegimeState.LongsOk)
                    v.Add("R3", cfg.Level("R3"));
            }

            // R4 / graded R4_50 / R4_75. Never stacked: the deepest breached
            // level wins, alone.
            if (c.DailyLoss > 0)
            {
                // The deepest level is checked first. With DailyLoss = 1000 and DayPnlBefore =
                // −800, the 100% level fails, while −800 ≤ −750 fires only R4_75.
                if (c.DayPnlBefore <= -c.DailyLoss) v.Add("R4_100", cfg.Level("R4_100"));
                else if (c.DayPnlBefore <= -0.75 * c.DailyLoss) v.Add("R4_75", cfg.Level("R4_75"));
                else if (c.DayPnlBefore <= -0.50 * c.DailyLoss) v.Add("R4_50", cfg.Level("R4_50"));
            }

            // R5 — revenge: re-entry within the window after a losing exit;
            // else the last trade lost and this one is larger.
            if (isOpening && c.Day != null)
            {
                // The time since the last losing exit is compared in seconds, for example 90 s
                // against a 120 s RevengeSeconds. The size fallback runs only when the window
                // check does not fire.
                if (c.Day.LastLossExitEt.HasValue &&
                    (c.TimeEt - c.Day.LastLossExitEt.Value).TotalSeconds <= cfg.RevengeSeconds)
                    v.Add("R5", cfg.Level("R5"));
                else if (c.Day.LastTradeResult.HasValue && c.Day.LastTradeResult.Value < 0 &&
                         c.DollarsPerPointAfter > c.Day.LastTradeDollarsPerPoint)
                    v.Add("R5", cfg.Level("R5"));

                // R9 — any opening after a losing exit today.
                if (cfg.R9Enabled && c.Day.LastLossExitEt.HasValue)
                    v.Add("R9", cfg.Level("R9"));
            }

            // R10 — scalp: time since own last opening is below the cooldown.
            if (isOpening && cfg.ScalpCooldownMinutes > 0 &&
                c.SecondsSinceLastEntry.HasValue &&
                c.SecondsSinceLastEntry.Value < cfg.ScalpCooldownMinutes * 60)
                v.Add("R10", cfg.Level("R10"));

            // R7 — give-back breach (banking > 0).
            if (isOpening && c.Banking > 0 && c.DayPnlBefore >= c.Banking)
                v.Add("R7", cfg.Level("R7"));

            // R8 — outside the declared window.
            if (isOpening)
            {
                // Minutes since midnight ET, for example 09:30 gives 570. The window is half-open,
                // so an opening at exactly WindowEndMin fires R8.
                int m = c.TimeEt.Hour * 60 + c.TimeEt.Minute;
                if (m < cfg.WindowStartMin || m >= cfg.WindowEndMin)
                    v.Add("R8", cfg.Level("R8"));
            }

            return v;
        }

        /// <summary>R1 interim stop-check: pure evaluation. Fails when an
        /// approved add-to-loser is not fully covered by stops.</summary>
        public static bool R1StopCheckFails(int addsToLoser, int maxAdds,
                                            bool requireStop, int positionQty,
                                            int coveredQty)
        {
            // Returns false when no stop is required, when no add-to-loser happened, when the
            // count is above the approved maximum, or when the position is flat.
            if (!requireStop || addsToLoser == 0 || addsToLoser > maxAdds ||
                positionQty == 0) return false;
            // Short positions use their absolute size, so qty −3 with 2 covered fails.
            return coveredQty < Math.Abs(positionQty);
        }

        /// <summary>R2 observation: an uncovered position escalates to
        /// R2_2N at 2N. Null when no block applies at this observation or
        /// the stop covers the position.</summary>
        public static string R2Check(double secondsOpen, int positionQty,
                                     int coveredQty, double n)
        {
            // A flat or fully covered position is never flagged, however long it has been open.
            if (positionQty == 0 || coveredQty >= Math.Abs(positionQty)) return null;
            // The 2N check comes first, so it wins over the plain level. With n = 60, 130 s gives
            // R2_2N, 75 s gives R2, and 30 s gives null.
            if (secondsOpen >= 2 * n) return "R2_2N";
            if (secondsOpen >= n) return "R2";
            return null;
        }

        /// <summary>Regime alignment of an opening; UNKNOWN when stale.</summary>
        public static string Alignment(bool isLong, RegimeState r, bool stale)
        {
            // A stale regime yields "UNKNOWN" whatever the state. This mirrors R3, which is also
            // skipped when the regime is stale.
            if (stale || r == RegimeState.Warmup) return "UNKNOWN";
            if (r == RegimeState.Flat) return "FLAT";
            return isLong && r == RegimeState.LongsOk ||
                   !isLong && r == RegimeState.ShortsOk ? "WITH" : "AGAINST";
        }

    }
}
