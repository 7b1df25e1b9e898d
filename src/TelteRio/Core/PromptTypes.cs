/*
 * Plain data carriers for the coaching prompts: filter toggles and thresholds, one filter's
 * displayed check, the user's prompt settings with their defaults, the market, session and
 * position readings a prompt is judged against, and the prompt itself. Nothing here runs logic
 * beyond field defaults and Prompt.Key, so every rule about these values lives with the code that
 * reads them.
 */
using System;
using System.Linq;

namespace TelteRio.Core
{
    public class FilterConfig
    {
        public bool VrocOn;
        public double VrocMax;
        public bool RsiOn;
        public bool AdxOn;
        public double RsiMid = 50; // neutral line for recovery-from-extreme
        public int RsiTimeframe = 1; // 1 -> the Rsi1m reading
        public string RsiMode = "pullback";
        public double AdxMin = 20;
    }

    public class FilterCheck
    {
        public string Name;
        public string Value;       // current reading, dashes when off or stale
        public string Rule;        // what the reading must be
        public string Note;        // why the line is off, blank when on
        public bool On;            // the toggle
        public bool Pass;          // reading vs rule (false when off or stale)
    }

    public class PromptConfig
    {
        public bool Sounds;
        public double EntryAtr;
        public double StopTicks;
        public double TargetTicks;
        public double RiskUsd;
        public int MaxContracts;
        /// <summary>
        /// Created inline, so Filters is non-null on a freshly constructed config without extra
        /// setup.
        /// </summary>
        public FilterConfig Filters = new FilterConfig();
        public double ExtendedAtr = 0.25;
        public double ChaseAtr = 0.75;
        public double DeepAtr = 0.5;
        public int StepBackStreak = 2;
        public double StepBackMinutes = 10;
        public string StreakNote = "after 2+ wins in a row your next trades: 75% win but -$11 avg (24 trades) vs +$38 before";
        public double TurningMinutes = 60;
        public string TurningPlan = "counter";
        public string TurningNote = "after a 0.5 ATR counter-move: trend resumed through EMA9 67%, flipped to the other side 37% (97 cases)";
        public string DeepNote = "your entries 0.5-0.75 ATR past EMA9: 40% win; beyond 0.75: +$31 avg";
        public double SitOutAfterLossSec = 120;
        public double SitOutDayLossPct = 0.5;
        public double HysteresisAtr = 0.05;
        public string ChaseNote = "your chased entries: 50% win, -$229 avg";
        public string StretchNote = "your stretched entries: -$140 avg";
        public string ZoneNote = "your entries at/behind EMA9: 76% win, +$106 avg";
        public double CutPts = 6;
        public double TypicalWinPts = 10;
        public double StopAtr = 0.4;     // STOP from ATR: 0.4 * ATR rounded up to tick
        public double TickSize = 0.25;
        public string BracketMode = "ticks";  // ticks = user StopTicks; atr = derived
        public double TargetR = 1.0;          // T1 = this multiple of the stop
        public double PointValue = 2.0;       // $/point for the current instrument
        // Baseline and personal win rates; -1 = unknown.
        public string BaselineLine = "";
        public double BaselineWinRate = -1;
        public double PersonalWinRate = -1;
        // T1-T3 targets in points above entry and the percent of trades that
        // reached each.
        public double[] TargetPts = new double[] { 5, 8, 12 };
        public string[] TargetHit = new string[] { "61%", "43%", "24%" };
    }

    public class PromptInput
    {
        public RegimeState Regime;
        public bool Stale;
        public double Price, Ema9, Atr;
        /// <summary>
        /// Nullable, so null keeps "no reading" apart from zero elapsed seconds.
        /// </summary>
        public double? SecsSinceLoss;
        public double DayPnl, DailyLoss, Banking;
        public int WinStreak, Wins, Losses, TradesToday;
        /// <summary>
        /// Same null convention as SecsSinceLoss: null is not the same as an exit that happened
        /// zero minutes ago.
        /// </summary>
        public double? MinutesSinceExit;
        public double? SecondsSinceLastEntry;
        public double CooldownMinutes;
        public DateTime NowEt;
        // Filter inputs - 0 = no value computed
        public double Vroc, Rsi = 50, Adx;
        public bool HasVolume, HasRsi1m;
        public double Rsi1m = 50;
        public RegimeState PrevTrend;     // turning counter logic
        // Open-position context for the plan reminder line.
        public int PositionQty;
        public double PositionOpenPnl;
        public bool PositionFullStop;
        public double PositionAvg;
        // $ per point of the attached account's instrument.
        public double PositionPointValue;
        // The attached account name and the account of the most recent
        // submitted entry.
        public string ActiveAccount = "";
        public string LastEntryAccount = "";
        /// <summary>
        /// These start empty rather than null, so comparisons and concatenation on them need no
        /// null check.
        /// </summary>
        public string PrevPlanSide = "";
        public string CameFromSide = "";
        /// <summary>
        /// -1 marks no value here, since elapsed minutes can't be negative.
        /// </summary>
        public double MinutesSinceTrendEnded = -1;
    }

    public class Prompt
    {
        public PromptKind Kind;
        /// <summary>
        /// Side and Text start empty, so Key and any display of Text always get a string.
        /// </summary>
        public string Side = "";
        public string Text = "";
        public double DistAtr;
        /// <summary>
        /// Key joins the enum name and the side; for example Kind AddEntry with the default empty
        /// Side gives "AddEntry|". Two prompts of the same kind on different sides therefore get
        /// different keys, while two of the same kind and side share one.
        /// </summary>
        public string Key { get { return Kind + "|" + Side; } }
    }
}
