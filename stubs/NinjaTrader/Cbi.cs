/*
 * Stand-in for the NinjaTrader 8 host: NinjaTrader.Cbi accounts, orders, executions, positions,
 * instruments and connections, with only the members this project calls. Events are raised on the
 * caller's thread. A market order fills at once at the last price the stand-in holds for its
 * instrument; limit and stop orders stay working until cancelled; Flatten cancels the
 * instrument's working orders and closes its position with a market order named "Close".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace NinjaTrader.Cbi
{
	public enum ConnectionStatus { Connected, Connecting, ConnectionLost, Disconnected, Disconnecting }
	public enum ErrorCode { NoError }
	public enum MarketPosition { Flat, Long, Short }
	public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
	public enum OrderEntry { Automated, Manual }
	public enum OrderState { Initialized, Submitted, Accepted, TriggerPending, Working, ChangePending, ChangeSubmitted, CancelPending, CancelSubmitted, Cancelled, Rejected, PartFilled, Filled, Unknown }
	public enum OrderType { Limit, Market, MIT, StopLimit, StopMarket }
	public enum TimeInForce { Day }

	public class Connection
	{
		public ConnectionStatus Status { get; set; } = ConnectionStatus.Connected;
		// The Playback connection while it is on; null otherwise.
		public static Connection PlaybackConnection { get; set; }
	}

	public class MasterInstrument
	{
		public string Name { get; set; }
		public double PointValue { get; set; }
		public double TickSize { get; set; }
	}

	public class Instrument
	{
		private static readonly Dictionary<string, Instrument> known = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);
		// Point values of the instrument masters this project trades; any other master gets 1.
		private static readonly Dictionary<string, double> pointValues = new Dictionary<string, double> { { "MNQ", 2 }, { "NQ", 20 }, { "MES", 5 }, { "ES", 50 } };

		public string FullName { get; set; }
		public MasterInstrument MasterInstrument { get; set; }
		public DateTime Expiry { get; set; }
		// The last traded price the stand-in holds (set by played bars).
		internal double LastPrice;

		// "MNQ 12-26" gives master MNQ expiring December 2026.
		public static Instrument GetInstrument(string name)
		{
			// Any non-blank name gives an instrument in this stub, created on first use with tick
			// size 0.25 and a point value from the table or 1, unlike NinjaTrader, which returns
			// null for a name it does not know.
			if (string.IsNullOrWhiteSpace(name)) return null;
			lock (known)
			{
				Instrument i;
				if (known.TryGetValue(name.Trim(), out i)) return i;
				string[] parts = name.Trim().Split(' ');
				double pv;
				i = new Instrument
				{
					FullName = name.Trim(),
					MasterInstrument = new MasterInstrument { Name = parts[0], TickSize = 0.25, PointValue = pointValues.TryGetValue(parts[0], out pv) ? pv : 1 }
				};
				DateTime exp;
				if (parts.Length > 1 && DateTime.TryParseExact(parts[1], "MM-yy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out exp))
					i.Expiry = exp;
				known[i.FullName] = i;
				return i;
			}
		}
	}

	public class CustomOrder { }

	public class Order
	{
		public Account Account { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public string Name { get; internal set; }
		public OrderAction OrderAction { get; internal set; }
		public OrderType OrderType { get; internal set; }
		public OrderState OrderState { get; internal set; }
		public int Quantity { get; internal set; }
		public int Filled { get; internal set; }
		public double LimitPrice { get; internal set; }
		public double StopPrice { get; internal set; }
		public bool IsLong { get { return OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover; } }

		public static bool IsTerminalState(OrderState s)
		{
			return s == OrderState.Cancelled || s == OrderState.Filled || s == OrderState.Rejected || s == OrderState.Unknown;
		}
	}

	public class Execution
	{
		public Account Account { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public Order Order { get; internal set; }
		public string Name { get; internal set; }
		public MarketPosition MarketPosition { get; internal set; }
		public double Price { get; internal set; }
		public int Quantity { get; internal set; }
		public DateTime Time { get; internal set; }
	}

	public class Position
	{
		public Account Account { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public MarketPosition MarketPosition { get; internal set; }
		public int Quantity { get; internal set; }
		public double AveragePrice { get; internal set; }
	}

	public class ExecutionEventArgs : EventArgs
	{
		public Execution Execution { get; internal set; }
	}

	public class OrderEventArgs : EventArgs
	{
		public Order Order { get; internal set; }
		public OrderState OrderState { get; internal set; }
	}

	public class PositionEventArgs : EventArgs
	{
		public Position Position { get; internal set; }
	}

	public class Account
	{
		public static readonly Collection<Account> All = new Collection<Account>();

		public string Name { get; set; }
		public Connection Connection { get; set; } = new Connection();
		public Collection<Order> Orders { get; } = new Collection<Order>();
		public Collection<Position> Positions { get; } = new Collection<Position>();

		public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
		public event EventHandler<OrderEventArgs> OrderUpdate;
		public event EventHandler<PositionEventArgs> PositionUpdate;

		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry,
			TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name,
			DateTime gtd, CustomOrder customOrder)
		{
			return new Order { Account = this, Instrument = instrument, OrderAction = action, OrderType = orderType,
				Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice, Name = name ?? "",
				OrderState = OrderState.Initialized };
		}

		public void Submit(IEnumerable<Order> orders)
		{
			foreach (Order o in orders.ToList())
			{
				lock (Orders) Orders.Add(o);
				Raise(o, OrderState.Submitted);
				// A handler may cancel the order before it works or fills.
				if (Order.IsTerminalState(o.OrderState)) continue;
				Raise(o, OrderState.Accepted);
				if (Order.IsTerminalState(o.OrderState)) continue;
				// In this stub a market order fills in full at once, on the caller's thread, at
				// the instrument's last loaded price, with no partial fills, unlike NinjaTrader,
				// where fills arrive later as separate updates from the connection.
				if (o.OrderType == OrderType.Market) Fill(o, o.Instrument.LastPrice);
				else Raise(o, OrderState.Working);
			}
		}

		public void Cancel(IEnumerable<Order> orders)
		{
			foreach (Order o in orders.ToList())
				if (!Order.IsTerminalState(o.OrderState)) Raise(o, OrderState.Cancelled);
		}

		public void Flatten(ICollection<Instrument> instruments)
		{
			foreach (Instrument i in instruments.ToList())
			{
				List<Order> working;
				lock (Orders) working = Orders.Where(o => o.Instrument == i && !Order.IsTerminalState(o.OrderState)).ToList();
				Cancel(working);
				Position p = PositionOf(i);
				if (p.Quantity == 0) continue;
				Submit(new[] { CreateOrder(i, p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover,
					OrderType.Market, OrderEntry.Manual, TimeInForce.Day, p.Quantity, 0, 0, "", "Close", DateTime.MaxValue, null) });
			}
		}

		private Position PositionOf(Instrument i)
		{
			lock (Positions)
			{
				Position p = Positions.FirstOrDefault(x => x.Instrument == i);
				if (p == null) Positions.Add(p = new Position { Account = this, Instrument = i });
				return p;
			}
		}

		private void Raise(Order o, OrderState state)
		{
			o.OrderState = state;
			var h = OrderUpdate;
			if (h != null) h(this, new OrderEventArgs { Order = o, OrderState = state });
		}

		private void Fill(Order o, double price)
		{
			o.Filled = o.Quantity;
			Raise(o, OrderState.Filled);
			// Signed position arithmetic: adding keeps a volume-weighted average, crossing zero
			// starts again at the fill price.
			Position p = PositionOf(o.Instrument);
			int before = p.MarketPosition == MarketPosition.Short ? -p.Quantity : p.Quantity;
			int fill = o.IsLong ? o.Quantity : -o.Quantity, after = before + fill;
			double avg = p.AveragePrice;
			if (before == 0 || Math.Sign(before) == Math.Sign(fill)) avg = (avg * Math.Abs(before) + price * Math.Abs(fill)) / Math.Abs(after);
			else if (Math.Sign(after) != Math.Sign(before)) avg = after == 0 ? 0 : price;
			p.Quantity = Math.Abs(after);
			p.AveragePrice = after == 0 ? 0 : avg;
			p.MarketPosition = after > 0 ? MarketPosition.Long : after < 0 ? MarketPosition.Short : MarketPosition.Flat;
			var x = new Execution { Account = this, Instrument = o.Instrument, Order = o, Name = o.Name, Price = price, Quantity = o.Quantity,
				MarketPosition = o.IsLong ? MarketPosition.Long : MarketPosition.Short, Time = Core.Globals.Now };
			var xh = ExecutionUpdate;
			if (xh != null) xh(this, new ExecutionEventArgs { Execution = x });
			var ph = PositionUpdate;
			if (ph != null) ph(this, new PositionEventArgs { Position = p });
		}
	}
}
