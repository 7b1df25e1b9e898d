/*
 * Defines ZonesView, a mutable snapshot of coach state that the zone display reads as plain public
 * fields with no behaviour of its own. Whoever fills it sets each field directly, and any field
 * left unset keeps its default value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.NinjaScript.DrawingTools;
using TelteRio.Core;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Plain data holder with a snapshot of coach state for the zones display.
    /// </summary>
    public class ZonesView
    {
        /// <summary>
        /// Ok starts false, so a freshly constructed snapshot reads as not ok until assigned.
        /// </summary>
        public bool Ok;
        public DateTime NowEt;         // ET now
        public DateTime BarCloseEt;    // active bar's ET close
        /// <summary>
        /// Left unset, Regime is Warmup, the first member of the enum.
        /// </summary>
        public RegimeState Regime;  // regime 4-state
        public bool Stale;             public bool Turning;        public bool InPosition;
        public bool HasPlan;           public bool HasAtm;         public bool FiltersPass;
        public double Ema9;            public double Atr;          public double ZoneAtr;
        public double ChaseAtr;        public double StopAtr;
        public double Entry;           public double AtmTarget;    public double AtmStop;
        public double AtmStopPts;
        public double Cut;             public bool AtrBracket;
        public double RiskUsd;         public double TargetR;
        public PromptEngine.Sizing Size;
        /// <summary>
        /// The string fields start empty, so a new snapshot never holds null in them unless null is
        /// assigned.
        /// </summary>
        public string Instrument = "";
        public string Side = "";       public string OrderType = ""; public string Headline = "";
    }
}
