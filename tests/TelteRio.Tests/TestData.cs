/*
 * Shared test data: generated 5m and 1m bars in ET, a temporary folder that removes itself, and
 * the invariant culture for every test (the prompt texts format numbers in the current culture).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TelteRio.Core;

namespace TelteRio.Tests
{
    static class TestData
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Invariant() { CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture; }

        // The trade log header; Rebuild reads its columns by position.
        public const string TradesHeader = "entry_time_et,exit_time_et,trading_day,account,side,source,instrument,entry_price,exit_price,pnl_pts,"
            + "adds_to_loser,max_qty,pnl_gross,alignment,entry_dist_atr,mae_pts,mfe_pts,regime,rules,notes";

        // Monday 2025-03-03, 09:30 ET.
        public static readonly DateTime Mon = new DateTime(2025, 3, 3, 9, 30, 0);

        // n bars of the given length; bar i closes at close(i) with a 1-point range around it.
        public static List<OhlcvBar> Bars(DateTime first, int n, int minutes, Func<int, double> close)
        {
            var b = new List<OhlcvBar>();
            for (int i = 0; i < n; i++)
            {
                double c = close(i), o = i == 0 ? c : close(i - 1);
                b.Add(new OhlcvBar { CloseEt = first.AddMinutes(i * minutes), O = o, C = c,
                    H = Math.Max(o, c) + 0.5, L = Math.Min(o, c) - 0.5, V = 1000 + 10 * i });
            }
            return b;
        }

        public static RegimeEngine Regime(IEnumerable<OhlcvBar> bars, RegimeEngine e = null)
        {
            e = e ?? new RegimeEngine();
            foreach (var b in bars) e.AddBar(b.CloseEt, b.O, b.H, b.L, b.C, b.V);
            return e;
        }
    }

    sealed class TempDir : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "telterio-" + Guid.NewGuid().ToString("N"));
        public TempDir() { Directory.CreateDirectory(Dir); }
        public void Write(string name, params string[] lines)
        {
            string p = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllLines(p, lines);
        }
        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
