/*
 * Stand-in for the NinjaTrader 8 host: NinjaTrader.Data bars, bar periods, trading hours and
 * BarsRequest, with only the members this project calls. There is no data feed: the host (a test
 * or the example) loads 1-minute bars into HostFeed, stamped at their close in the options' time
 * zone. A request serves them, aggregated to its period; HostFeed.Play appends a bar, sets the
 * instrument's last price and the host clock, and raises Update on every open request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
	public enum BarsPeriodType { Tick, Volume, Range, Second, Minute, Day, Week, Month, Year }

	public class BarsPeriod
	{
		public BarsPeriodType BarsPeriodType { get; set; }
		public int Value { get; set; }
	}

	public class TradingHours
	{
		public string Name { get; private set; }
		// Every name is known here; sessions are whatever bars the host loaded.
		public static TradingHours Get(string name) { return new TradingHours { Name = name }; }
	}

	public class Bars : NinjaTrader.NinjaScript.ISeries<double>
	{
		internal readonly List<DateTime> Times = new List<DateTime>();
		internal readonly List<double[]> Values = new List<double[]>();   // open, high, low, close, volume

		public int Count { get { return Times.Count; } }
		// As a series, bars are their closes.
		public double this[int barsAgo] { get { return GetClose(Count - 1 - barsAgo); } }
		public double GetValueAt(int barIndex) { return GetClose(barIndex); }
		public DateTime GetTime(int index) { return Times[index]; }
		public double GetOpen(int index) { return Values[index][0]; }
		public double GetHigh(int index) { return Values[index][1]; }
		public double GetLow(int index) { return Values[index][2]; }
		public double GetClose(int index) { return Values[index][3]; }
		public long GetVolume(int index) { return (long)Values[index][4]; }

		// Adds a 1-minute bar to a series of the given minutes, into the bar that closes at the
		// next multiple of those minutes.
		internal void Merge(DateTime close1m, double o, double h, double l, double c, double v, int minutes)
		{
			DateTime day = close1m.Date;
			double m = Math.Ceiling((close1m - day).TotalMinutes / minutes) * minutes;
			DateTime close = day.AddMinutes(m);
			int n = Count - 1;
			if (n >= 0 && Times[n] == close)
			{
				double[] b = Values[n];
				b[1] = Math.Max(b[1], h); b[2] = Math.Min(b[2], l); b[3] = c; b[4] += v;
			}
			else { Times.Add(close); Values.Add(new[] { o, h, l, c, v }); }
		}
	}

	public class BarsUpdateEventArgs : EventArgs
	{
		public int MinIndex { get; internal set; }
		public int MaxIndex { get; internal set; }
	}

	public class BarsRequest : IDisposable
	{
		private readonly int barsBack;
		private readonly DateTime from, to;

		public Instrument Instrument { get; private set; }
		public Bars Bars { get; private set; }
		public BarsPeriod BarsPeriod { get; set; }
		public TradingHours TradingHours { get; set; }
		public event EventHandler<BarsUpdateEventArgs> Update;

		public BarsRequest(Instrument instrument, int barsBack)
		{
			Instrument = instrument; this.barsBack = barsBack; from = DateTime.MinValue; to = DateTime.MaxValue;
		}

		public BarsRequest(Instrument instrument, DateTime fromLocal, DateTime toLocal)
		{
			Instrument = instrument; from = fromLocal; to = toLocal;
		}

		private int Minutes
		{
			get { return BarsPeriod == null ? 1 : BarsPeriod.BarsPeriodType == BarsPeriodType.Day ? 1440 : Math.Max(1, BarsPeriod.Value); }
		}

		// Serves the loaded bars at once, then keeps the request open for played bars.
		public void Request(Action<BarsRequest, ErrorCode, string> callback)
		{
			var bars = new Bars();
			foreach (var b in HostFeed.BarsOf(Instrument).Where(x => x.Key > from && x.Key <= to))
				bars.Merge(b.Key, b.Value[0], b.Value[1], b.Value[2], b.Value[3], b.Value[4], Minutes);
			if (barsBack > 0 && bars.Count > barsBack)
			{
				bars.Times.RemoveRange(0, bars.Count - barsBack);
				bars.Values.RemoveRange(0, bars.Values.Count - barsBack);
			}
			Bars = bars;
			lock (HostFeed.Open) HostFeed.Open.Add(this);
			callback(this, ErrorCode.NoError, "");
		}

		internal void Played(DateTime close1m, double[] v)
		{
			if (Bars == null || close1m <= from || close1m > to) return;
			Bars.Merge(close1m, v[0], v[1], v[2], v[3], v[4], Minutes);
			var h = Update;
			if (h != null) h(this, new BarsUpdateEventArgs { MinIndex = Bars.Count - 1, MaxIndex = Bars.Count - 1 });
		}

		public void Dispose()
		{
			lock (HostFeed.Open) HostFeed.Open.Remove(this);
			Update = null;
		}
	}

	/// <summary>Stand-in only: the 1-minute bars the host loads and plays, per instrument.</summary>
	public static class HostFeed
	{
		private static readonly Dictionary<Instrument, SortedList<DateTime, double[]>> store = new Dictionary<Instrument, SortedList<DateTime, double[]>>();
		internal static readonly List<BarsRequest> Open = new List<BarsRequest>();

		internal static List<KeyValuePair<DateTime, double[]>> BarsOf(Instrument i)
		{
			lock (store) { SortedList<DateTime, double[]> s; return store.TryGetValue(i, out s) ? s.ToList() : new List<KeyValuePair<DateTime, double[]>>(); }
		}

		// History: a bar that is there before any request is made.
		public static void Load(Instrument i, DateTime closeTime, double open, double high, double low, double close, double volume)
		{
			lock (store)
			{
				SortedList<DateTime, double[]> s;
				if (!store.TryGetValue(i, out s)) store[i] = s = new SortedList<DateTime, double[]>();
				s[closeTime] = new[] { open, high, low, close, volume };
			}
			i.LastPrice = close;
		}

		// Live: the bar arrives now.
		public static void Play(Instrument i, DateTime closeTime, double open, double high, double low, double close, double volume)
		{
			Load(i, closeTime, open, high, low, close, volume);
			Core.Globals.Now = closeTime;
			List<BarsRequest> live;
			lock (Open) live = Open.Where(r => r.Instrument == i).ToList();
			foreach (BarsRequest r in live) r.Played(closeTime, new[] { open, high, low, close, volume });
		}

		// Forgets every bar and open request, so a test starts clean.
		public static void Clear()
		{
			lock (store) store.Clear();
			lock (Open) Open.Clear();
		}
	}
}
