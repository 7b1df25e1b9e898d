/*
 * Does NinjaTrader's part for one run of the coach, and no more: takes a data folder, a CSV of
 * 1-minute bars (time_et,open,high,low,close,volume, stamped at the bar's close) and a CSV of
 * orders (time_et,account,name,action,type,qty,price). Bars before the first order are history;
 * the coach is created and moved through SetDefaults, Configure and Active as NinjaTrader does;
 * the remaining bars are played in order and each order is submitted at its time through its
 * account, before the first bar that closes after it; then the add-on is terminated. What it shows
 * is what the coach prints and the files it writes under the data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

namespace TelteRio.Host
{
    public static class Program
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Host <data folder> <bars.csv> <orders.csv> [instrument, default MNQ 12-26]");
                return 2;
            }
            NinjaTrader.Core.Globals.UserDataDir = Path.GetFullPath(args[0]);
            Instrument instrument = Instrument.GetInstrument(args.Length > 3 ? args[3] : "MNQ 12-26");
            List<string[]> bars = Rows(args[1]), orders = Rows(args[2]);
            DateTime firstOrder = orders.Count > 0 ? Time(orders[0][0]) : DateTime.MaxValue;

            foreach (string name in orders.Select(o => o[1]).Concat(new[] { "Sim101" }).Distinct())
                Account.All.Add(new Account { Name = name });

            int next = 0;
            for (; next < bars.Count && Time(bars[next][0]) < firstOrder; next++)
                Load(instrument, bars[next], false);

            var coach = new DragonTradeCoach();
            coach.SetState(State.SetDefaults);
            coach.SetState(State.Configure);
            coach.SetState(State.Active);

            // Each order goes in before the first bar that closes after its time, so it fills at the
            // last price before it.
            int o = 0;
            for (; next <= bars.Count; next++)
            {
                DateTime close = next < bars.Count ? Time(bars[next][0]) : DateTime.MaxValue;
                for (; o < orders.Count && Time(orders[o][0]) < close; o++)
                    Submit(instrument, orders[o]);
                if (next < bars.Count) Load(instrument, bars[next], true);
            }
            coach.SetState(State.Terminated);
            Console.WriteLine("Files under " + coach.DataDir + ":");
            foreach (string f in Directory.GetFiles(coach.DataDir, "*", SearchOption.AllDirectories).OrderBy(x => x))
                Console.WriteLine("  " + Path.GetRelativePath(coach.DataDir, f));
            return 0;
        }

        static List<string[]> Rows(string path)
        {
            return File.ReadAllLines(path).Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')).ToList();
        }

        static DateTime Time(string s) { return DateTime.ParseExact(s.Trim(), "yyyy-MM-dd HH:mm:ss", Inv); }

        static void Load(Instrument i, string[] b, bool live)
        {
            double[] v = b.Skip(1).Select(x => double.Parse(x, Inv)).ToArray();
            if (live) HostFeed.Play(i, Time(b[0]), v[0], v[1], v[2], v[3], v[4]);
            else
            {
                HostFeed.Load(i, Time(b[0]), v[0], v[1], v[2], v[3], v[4]);
                NinjaTrader.Core.Globals.Now = Time(b[0]);
            }
        }

        static void Submit(Instrument i, string[] r)
        {
            NinjaTrader.Core.Globals.Now = Time(r[0]);
            Account a = Account.All.First(x => x.Name == r[1]);
            var type = (OrderType)Enum.Parse(typeof(OrderType), r[4]);
            double price = double.Parse(r[6], Inv);
            Order order = a.CreateOrder(i, (OrderAction)Enum.Parse(typeof(OrderAction), r[3]), type, OrderEntry.Manual, TimeInForce.Day,
                int.Parse(r[5], Inv), type == OrderType.Limit ? price : 0, type == OrderType.StopMarket ? price : 0, "", r[2], DateTime.MaxValue, null);
            a.Submit(new[] { order });
        }
    }
}
