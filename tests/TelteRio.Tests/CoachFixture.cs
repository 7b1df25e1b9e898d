/*
 * Starts the coach as NinjaTrader does (SetDefaults, Configure, Active) on a temporary user data
 * folder, with the stand-in's Sim101 account and MNQ bars. The coach's Instance, the stand-in's
 * accounts, bars and clock are static, so every coach test runs in the one "Coach" collection.
 */
using System;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace TelteRio.Tests
{
    [CollectionDefinition("Coach", DisableParallelization = true)]
    public class CoachCollection { }

    public abstract class CoachFixture : IDisposable
    {
        protected static readonly DateTime Day = new DateTime(2026, 12, 15);
        protected readonly string Dir;
        protected readonly Instrument Mnq = Instrument.GetInstrument("MNQ 12-26");
        protected readonly Account Sim = new Account { Name = "Sim101" };
        protected DragonTradeCoach Coach;

        protected CoachFixture()
        {
            Dir = Path.Combine(Path.GetTempPath(), "telterio-" + Guid.NewGuid().ToString("N"));
            Globals.UserDataDir = Dir;
            Globals.Now = Day.AddHours(9);
            HostFeed.Clear();
            Account.All.Clear();
            Account.All.Add(Sim);
            Connection.PlaybackConnection = null;
            Environment.SetEnvironmentVariable("TELTERIO_LICENSE_SERVER", null);
        }

        protected string DataDir { get { return Path.Combine(Dir, "TelteRio"); } }

        // Writes config.json first when given, then starts the add-on.
        protected DragonTradeCoach Start(string configJson = null)
        {
            if (configJson != null)
            {
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(Path.Combine(DataDir, "config.json"), configJson);
            }
            Coach = new DragonTradeCoach();
            Coach.SetState(State.SetDefaults);
            Coach.SetState(State.Configure);
            Coach.SetState(State.Active);
            return Coach;
        }

        // 1-minute bars already there before the coach starts, closing one a minute from
        // firstClose; the clock ends at the last close.
        protected void History(DateTime firstClose, int count, Func<int, double> close, double volume = 500)
        {
            for (int i = 0; i < count; i++)
            {
                double c = close(i), o = i == 0 ? c : close(i - 1);
                HostFeed.Load(Mnq, firstClose.AddMinutes(i), o, Math.Max(o, c) + 0.5, Math.Min(o, c) - 0.5, c, volume);
            }
            Globals.Now = firstClose.AddMinutes(count - 1);
        }

        // One live 1-minute bar: sets the last price and the clock, and raises the bars' Update.
        protected void Play(DateTime close, double price, double volume = 500)
        {
            HostFeed.Play(Mnq, close, price, price + 0.5, price - 0.5, price, volume);
        }

        protected Order Submit(Account a, OrderAction action, int qty, string name = "Entry", OrderType type = OrderType.Market, double price = 0)
        {
            Order o = a.CreateOrder(Mnq, action, type, OrderEntry.Manual, TimeInForce.Day, qty,
                type == OrderType.Limit ? price : 0, type == OrderType.StopMarket ? price : 0, "", name, DateTime.MaxValue, null);
            a.Submit(new[] { o });
            return o;
        }

        public void Dispose()
        {
            if (Coach != null) Coach.SetState(State.Terminated);
            HostFeed.Clear();
            Account.All.Clear();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
