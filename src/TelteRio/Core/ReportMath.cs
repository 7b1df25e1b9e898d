/*
 * Holds closed trades with their rule flags and filter results, and rolls them up into groups for
 * discipline reports. ReportTrade decodes its filter strings into per-filter and overall
 * confluence outcomes. ReportGroup.Of reduces any set of trades to count, P&L, win rate and P&L
 * from adding to losers. ReportResult is the container for the full set of groupings, and
 * ReportSettings holds the limits those rules use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelteRio.Core
{
    /// <summary>One closed trade.</summary>
    public class ReportTrade
    {
        public string Account = "", Instrument = "", Side = "", Align = "", Source = "";
        public DateTime Entry, Exit, Day;
        public double Pnl;
        public int MaxQty, AddsToLoser;
        public double? Dist;
        public bool Copier;
        /// <summary>
        /// FiltersOn starts null, meaning not recorded, while FiltersPass starts empty.
        /// </summary>
        public string FiltersOn, FiltersPass = "";
        public double DayPnlBefore;
        public string Location = "unknown";

        // Rule flags.
        public bool AddedToLoser, Chased, AgainstRegime, SitOutBreak,
            CooldownBreak, PastLossLimit, PastBanking, AfterStreak;

        /// <summary>Filter outcome at entry: null when not recorded or not found.</summary>
        public bool? FilterPassed(string name)
        {
            if (FiltersOn == null) { return null; }
            // FiltersPass tokens are a filter name followed by one outcome character; with
            // "Trend+|Vol-", Trend gives true and Vol gives false.
            foreach (string token in FiltersPass.Split('|'))
            {
                // One-character tokens are skipped, since they carry an outcome but no name.
                if (token.Length > 1 && token.Substring(0, token.Length - 1) == name)
                {
                    return token[token.Length - 1] == '+';
                }
            }
            return null;
        }

        public string Confluence
        {
            get
            {
                if (FiltersOn == null) { return "Not recorded"; }
                if (FiltersOn == "") { return "Filters off"; }
                foreach (string f in FiltersOn.Split('|'))
                {
                    if (f.Length == 0) { continue; }
                    // A filter with no recorded outcome counts the same as a failed one.
                    if (FilterPassed(f) != true) { return "Confluence not met"; }
                }
                // A list made only of empty entries also ends here as met.
                return "Confluence met";
            }
        }
        public bool BrokeRule
        {
            get
            {
                return AddedToLoser || Chased || AgainstRegime || SitOutBreak ||
                       CooldownBreak || PastLossLimit || PastBanking || AfterStreak;
            }
        }
    }

    public class ReportSettings
    {
        /// <summary>
        /// Both limits default to the same value for every account name.
        /// </summary>
        public Func<string, double> DailyLossFor = a => 600;
        public Func<string, double> BankingFor = a => 400;
        public double CooldownMinutes = 5;
        public double SitOutSeconds = 120;
        public double ZoneAtr = 0.25, ChaseAtr = 0.75;
        public int StepBackStreak = 2;
    }

    public class ReportGroup
    {
        public string Name = "";
        public int N;
        public double Pnl;
        public int WinPct;
        public double AddsPnl;
        public double Avg { get { return N == 0 ? 0 : Math.Round(Pnl / N, 2); } }

        public static ReportGroup Of(string name, IEnumerable<ReportTrade> g)
        {
            // The input is enumerated once into a list so the counts and sums below do not re-run
            // it.
            List<ReportTrade> t = g.ToList();
            return new ReportGroup
            {
                Name = name,
                N = t.Count,
                Pnl = Math.Round(t.Sum(x => x.Pnl), 2),
                WinPct = t.Count == 0 ? 0 : (int)Math.Round(100.0 * t.Count(x => x.Pnl > 0) / t.Count, MidpointRounding.AwayFromZero),
                AddsPnl = Math.Round(t.Where(x => x.AddedToLoser).Sum(x => x.Pnl), 2)
            };
        }
    }

    public class ReportResult
    {
        public DateTime From, To, FirstDay, LastDay;
        public int Trades, AccountsTotal;
        public ReportGroup All, Adds, Rest, Clean, Copier;
        public Dictionary<string, ReportGroup> Without = new Dictionary<string, ReportGroup>();
        public List<ReportGroup> ByRule = new List<ReportGroup>();
        public List<ReportGroup> ByLocation = new List<ReportGroup>();
        public List<ReportGroup> ByDay = new List<ReportGroup>();
        public List<ReportGroup> ByConfluence = new List<ReportGroup>();
        public List<ReportGroup> ByFilter = new List<ReportGroup>();
        public List<ReportGroup> ByAccount = new List<ReportGroup>();
        public List<ReportTrade> Worst = new List<ReportTrade>();
        public List<string> Accounts = new List<string>();
        public bool HasData;
    }
}
