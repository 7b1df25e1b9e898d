/*
 * Stand-in for the NinjaTrader 8 host: the indicator side of NinjaScript (Calculate, PlotStyle,
 * NinjaScriptPropertyAttribute, ISeries, Series, BrushSeries, IndicatorBase, IndicatorRenderBase
 * and the Indicator class with the factory methods NinjaTrader generates for ADX, ATR and EMA),
 * with only the members this project's files call. Series hold one value per bar and are read by
 * bars ago from the script's current bar. An indicator made through a factory method
 * is computed bar by bar on its input when it is read, up to the bar its owner has reached.
 * Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;

namespace NinjaTrader.NinjaScript
{
	public enum Calculate { OnBarClose, OnEachTick, OnPriceChange }

	public enum PlotStyle { Bar, Dot, Hash, HLine, Line, Square }

	// Marks a property as one of the script's parameters.
	[AttributeUsage(AttributeTargets.Property)]
	public class NinjaScriptPropertyAttribute : Attribute { }

	public interface ISeries<T>
	{
		T this[int barsAgo] { get; }
		int Count { get; }
		T GetValueAt(int barIndex);
	}

	// One value per bar of the owner's primary series; barsAgo counts back from its current bar.
	public class Series<T> : ISeries<T>
	{
		private readonly IndicatorBase owner;
		private readonly List<T> values = new List<T>();

		public Series(NinjaScriptBase ninjascript) { owner = ninjascript as IndicatorBase; }

		private int Index(int barsAgo)
		{
			int i = (owner != null ? owner.PrimaryBar : values.Count - 1) - barsAgo;
			if (barsAgo < 0 || i < 0) throw new ArgumentOutOfRangeException("barsAgo", barsAgo, "no bar that many bars ago");
			return i;
		}

		public T this[int barsAgo]
		{
			get { return GetValueAt(Index(barsAgo)); }
			set
			{
				int i = Index(barsAgo);
				while (values.Count <= i) values.Add(default(T));
				values[i] = value;
			}
		}

		public int Count { get { return owner != null ? owner.PrimaryBar + 1 : values.Count; } }

		public T GetValueAt(int barIndex) { return barIndex >= 0 && barIndex < values.Count ? values[barIndex] : default(T); }

		public void Reset() { Reset(0); }

		public void Reset(int barsAgo)
		{
			int i = Index(barsAgo);
			if (i < values.Count) values[i] = default(T);
		}
	}

	// A brush per bar, e.g. the colour of one plot on each bar.
	public class BrushSeries
	{
		private readonly Series<Brush> brushes;

		internal BrushSeries(NinjaScriptBase ninjascript) { brushes = new Series<Brush>(ninjascript); }

		public Brush this[int barsAgo]
		{
			get { return brushes[barsAgo]; }
			set { brushes[barsAgo] = value; }
		}
	}

	public abstract class IndicatorBase : NinjaScriptBase, ISeries<double>
	{
		private Bars[] barsArray = new Bars[0];
		private int[] currentBars = new int[0];
		private Series<double>[] values = new Series<double>[0];
		private BrushSeries[] plotBrushes = new BrushSeries[0];
		// Series added in Configure; NinjaTrader requests them for the chart.
		private readonly List<BarsRequest> added = new List<BarsRequest>();
		private readonly object sync = new object();
		// For an indicator made through a factory method: its input when that is not a Bars object,
		// how many input bars its owner has reached, how many bars it has computed, and the
		// indicators it made itself.
		private ISeries<double> source;
		private Func<int> reached;
		private int computed;
		private readonly List<KeyValuePair<string, IndicatorBase>> made = new List<KeyValuePair<string, IndicatorBase>>();

		protected IndicatorBase()
		{
			Input = Close = new PriceView(this, 3);
			High = new PriceView(this, 1);
			Low = new PriceView(this, 2);
		}

		public Calculate Calculate { get; set; }
		public bool IsOverlay { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }

		public Instrument Instrument { get; private set; }
		public double TickSize { get { return Instrument != null && Instrument.MasterInstrument != null ? Instrument.MasterInstrument.TickSize : 0; } }

		public Bars[] BarsArray { get { return barsArray; } }
		public int[] CurrentBars { get { return currentBars; } }
		public int BarsInProgress { get; private set; }
		public int CurrentBar { get { return currentBars.Length == 0 ? -1 : currentBars[BarsInProgress]; } }
		internal int PrimaryBar { get { return currentBars.Length == 0 ? -1 : currentBars[0]; } }

		public ISeries<double> Input { get; private set; }
		public ISeries<double> Close { get; private set; }
		public ISeries<double> High { get; private set; }
		public ISeries<double> Low { get; private set; }

		public Series<double>[] Values { get { return values; } }
		public Series<double> Value { get { return values[0]; } }
		public BrushSeries[] PlotBrushes { get { return plotBrushes; } }

		public void AddPlot(Brush brush, string name)
		{
			AddPlot(new Stroke(brush, 1), PlotStyle.Line, name);
		}

		public void AddPlot(Stroke stroke, PlotStyle plotStyle, string name)
		{
			Array.Resize(ref values, values.Length + 1);
			values[values.Length - 1] = new Series<double>(this);
			Array.Resize(ref plotBrushes, plotBrushes.Length + 1);
			plotBrushes[plotBrushes.Length - 1] = new BrushSeries(this);
		}

		public void AddDataSeries(string instrumentName, BarsPeriod barsPeriod, string tradingHoursName)
		{
			added.Add(new BarsRequest(Cbi.Instrument.GetInstrument(instrumentName), 0)
				{ BarsPeriod = barsPeriod, TradingHours = TradingHours.Get(tradingHoursName) });
		}

		protected virtual void OnBarUpdate() { }

		// An indicator is itself a series: its first plot.
		public double this[int barsAgo] { get { Update(); return Value[barsAgo]; } }
		public int Count { get { Update(); return PrimaryBar + 1; } }
		public double GetValueAt(int barIndex) { Update(); return Value.GetValueAt(barIndex); }

		// Brings an indicator made through a factory method up to the bar its owner has reached.
		// The last bar computed before is computed again, since it may have been still forming.
		public void Update()
		{
			if (reached == null) return;
			lock (sync)
			{
				int n = reached();
				for (int i = Math.Max(0, Math.Min(computed, n) - 1); i < n; i++)
				{
					currentBars[0] = i;
					OnBarUpdate();
				}
				computed = n;
			}
		}

		// The factory methods' part: one indicator per type, parameters and input, made on the
		// input (a Bars object gives its prices; any other series stands for all of them).
		internal T Make<T>(ISeries<double> input, string parameters, Action<T> set) where T : IndicatorBase, new()
		{
			string key = typeof(T).Name + "|" + parameters;
			foreach (var m in made)
				if (m.Key == key && ReferenceEquals(m.Value.source ?? (object)m.Value.barsArray[0], input)) return (T)m.Value;
			var ind = new T();
			ind.SetState(State.SetDefaults);
			set(ind);
			ind.Instrument = Instrument;
			Bars bars = input as Bars;
			int k = Array.IndexOf(barsArray, bars);
			if (bars != null) ind.barsArray = new[] { bars };
			else ind.source = input;
			ind.currentBars = new[] { -1 };
			ind.reached = k >= 0 ? () => currentBars[k] + 1 : (Func<int>)(() => input.Count);
			ind.SetState(State.Configure);
			ind.SetState(State.DataLoaded);
			made.Add(new KeyValuePair<string, IndicatorBase>(key, ind));
			return ind;
		}

		// High, low or close of the bars in progress by bars ago, or the input series itself
		// when the script runs on a series that is not a Bars object.
		private sealed class PriceView : ISeries<double>
		{
			private readonly IndicatorBase script;
			private readonly int field;

			public PriceView(IndicatorBase script, int field) { this.script = script; this.field = field; }

			public double this[int barsAgo]
			{
				get
				{
					int i = script.CurrentBar - barsAgo;
					if (barsAgo < 0 || i < 0) throw new ArgumentOutOfRangeException("barsAgo", barsAgo, "no bar that many bars ago");
					return GetValueAt(i);
				}
			}

			public int Count { get { return script.CurrentBar + 1; } }

			public double GetValueAt(int barIndex)
			{
				if (script.source != null) return script.source.GetValueAt(barIndex);
				Bars bars = script.barsArray[script.BarsInProgress];
				return field == 1 ? bars.GetHigh(barIndex) : field == 2 ? bars.GetLow(barIndex) : bars.GetClose(barIndex);
			}
		}
	}
}

namespace NinjaTrader.Gui.NinjaScript
{
	public abstract class IndicatorRenderBase : NinjaTrader.NinjaScript.IndicatorBase { }
}

namespace NinjaTrader.NinjaScript.Indicators
{
	// NinjaTrader generates these factory methods from each indicator's parameters.
	public partial class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase
	{
		public ADX ADX(ISeries<double> input, int period)
		{
			return Make<ADX>(input, period.ToString(), i => i.Period = period);
		}

		public ATR ATR(ISeries<double> input, int period)
		{
			return Make<ATR>(input, period.ToString(), i => i.Period = period);
		}

		public EMA EMA(ISeries<double> input, int period)
		{
			return Make<EMA>(input, period.ToString(), i => i.Period = period);
		}
	}
}
