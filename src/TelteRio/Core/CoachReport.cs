/*
 * Loads manual trades from the fills and trades logs under a base directory, plus older rows from
 * a history import, then scores each trade against the eight rules and groups the results into an
 * HTML report. Load joins each trade to its entry fill by entry second and account, and returns
 * the list sorted by entry time. Score must run on that sorted list, because it carries running
 * per-day and per-account state from one trade to the next. Build filters by date and account and
 * forms the groups. Notes and Html then only read the built ReportResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TelteRio.Core
{
    // ============================================================
    // The habit report. It answers one question: do the trades that
    // break your rules cost you money?
    //
    // Every CSV is read defensively: a bad value is skipped and a
    // file that fails to read is listed in the problems.
    //
    // Everything here is in US Eastern time, which is what the
    // fills logs already are.
    // ============================================================
    public static class CoachReport
    {
        // The eight habit rules, in the same order the detail shows them.
        public static readonly string[] RuleNames = new string[]
        {
            "Added to a loser",
            "Chased (>0.75 ATR)",
            "Against the 5m regime",
            "Broke SIT OUT (after a loss)",
            "Broke the cool-down",
            "Past half the daily loss",
            "Past banking",
            "After a win streak",
        };

        /// <summary>
        /// Every parse and format uses the invariant culture, so a machine set to a comma decimal
        /// separator still reads "1.5" as one and a half.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The flag for rule i, in the order of RuleNames.
        public static bool Rule(ReportTrade t, int i)
        {
            // Any index other than 0 to 6 falls to the last rule, so the index must stay inside
            // RuleNames for the flag to match its name.
            switch (i)
            {
                case 0: return t.AddedToLoser;
                case 1: return t.Chased;
                case 2: return t.AgainstRegime;
                case 3: return t.SitOutBreak;
                case 4: return t.CooldownBreak;
                case 5: return t.PastLossLimit;
                case 6: return t.PastBanking;
                default: return t.AfterStreak;
            }
        }

        /// <summary>
        /// Lists the names of the rules the trade broke, in RuleNames order and joined with "; ". A
        /// trade that broke none gives "none".
        /// </summary>
        public static string RulesText(ReportTrade t)
        {
            List<string> hit = new List<string>();
            for (int i = 0; i < RuleNames.Length; i++)
            {
                if (Rule(t, i)) hit.Add(RuleNames[i]);
            }
            return hit.Count == 0 ? "none" : string.Join("; ", hit);
        }

        // The trading day rolls at 18:00 ET.
        public static DateTime TradingDay(DateTime et)
        {
            // Six hours moves 18:00 onto the next midnight. A 19:30 entry becomes 01:30 and counts
            // on the next date, while a 17:59 entry stays on its own date.
            return et.AddHours(6).Date;
        }

        static string Acct(string a)
        {
            // Drops everything from the first '!' onward, then trims. A null account becomes an
            // empty string, so accounts can always be used as dictionary keys.
            int i = (a ?? "").IndexOf('!');
            return (i < 0 ? (a ?? "") : a.Substring(0, i)).Trim();
        }

        static double D(string s)
        {
            double v;
            // An unparsable or missing value reads as 0. P&L, quantity and add counts therefore
            // default to zero instead of skipping the row.
            return double.TryParse(s, NumberStyles.Float, Inv, out v) ? v : 0;
        }

        static double? DN(string s)
        {
            double v;
            // Unlike D, a bad value gives null. A missing distance then stays distinct from a real
            // distance of zero.
            return double.TryParse(s, NumberStyles.Float, Inv, out v) ? (double?)v : null;
        }

        static bool TryTime(string s, out DateTime t)
        {
            // Accepts times with milliseconds, with whole seconds, or with minutes only. Anything
            // else fails, and callers skip that row.
            return DateTime.TryParseExact((s ?? "").Trim(),
                new string[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" },
                Inv, DateTimeStyles.None, out t);
        }

        // Entries are matched across the two logs by this key.
        static string Key(DateTime t, string acct)
        {
            // Milliseconds are dropped, so a fill stamped a fraction into a second still matches
            // the trade row's entry time for that same second.
            return t.ToString("yyyy-MM-dd HH:mm:ss", Inv) + "|" + acct;
        }

        // ---------- CSV ----------

        // Header names are trimmed, so a column written with a stray
        // space is still found.
        public static List<Dictionary<string, string>> ReadCsv(string path)
        {
            // Returns one case-insensitive dictionary per data row, keyed by the trimmed header
            // names.
            var rows = new List<Dictionary<string, string>>();
            string text;
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
                text = sr.ReadToEnd();
            List<List<string>> grid = ParseCsv(text);
            if (grid.Count == 0) return rows;
            List<string> header = grid[0];
            for (int r = 1; r < grid.Count; r++)
            {
                List<string> vals = grid[r];
                // A blank line parses as one empty field, so it is skipped instead of becoming a
                // row of empty values.
                if (vals.Count == 1 && vals[0] == "") continue;
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Short rows get "" for missing columns, and values beyond the header are ignored.
                // If two headers trim to the same name, the later column wins.
                for (int c = 0; c < header.Count; c++)
                    d[header[c].Trim()] = c < vals.Count ? vals[c] : "";
                rows.Add(d);
            }
            return rows;
        }

        /// <summary>
        /// Splits text into rows of fields. A double quote toggles quoted mode, and inside quotes
        /// commas and line breaks are kept as data.
        /// </summary>
        public static List<List<string>> ParseCsv(string text)
        {
            var grid = new List<List<string>>();
            var row = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote is a literal quote character. A single
                        // quote ends quoted mode.
                        if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                        else quoted = false;
                    }
                    else sb.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(sb.ToString()); sb.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    // A CR LF pair is taken as one line break, so Windows files don't produce an
                    // empty row between lines. A lone CR or LF also ends a row.
                    if (c == '\r' && i + 1 < text.Length && text[i+1] == '\n') i++;
                    row.Add(sb.ToString()); sb.Clear();
                    grid.Add(row); row = new List<string>();
                }
                else sb.Append(c);
            }
            // Keeps a last line that has no trailing newline. A file ending in a newline adds no
            // extra empty row.
            if (sb.Length > 0 || row.Count > 0) { row.Add(sb.ToString()); grid.Add(row); }
            return grid;
        }

        static string G(Dictionary<string, string> d, string k)
        {
            string v;
            // A missing column reads as "", so the string checks that follow never see null.
            return d.TryGetValue(k, out v) ? v : "";
        }

        // ---------- Load ----------

        // history_import.csv holds an earlier broker export. Its rows are
        // added only for entries before an account's first logged trade and
        // not already present, so they never double count.
        public static List<ReportTrade> Load(string baseDir, List<string> problems)
        {
            // dist and filters are filled from the fills logs first, keyed by Key. The trades pass
            // then looks up each trade's entry distance and filter state by the same key.
            var trades = new List<ReportTrade>();
            string logs = Path.Combine(baseDir, "logs");
            var dist = new Dictionary<string, double>();
            var filters = new Dictionary<string, string[]>();

            if (Directory.Exists(logs))
            {
                // Files are read in ordinal name order. When two entry fills share a key, the
                // later file's value overwrites the earlier one.
                foreach (string p in Directory.GetFiles(logs, "fills_*.csv").OrderBy(x => x, StringComparer.Ordinal))
                {
                    try {
                    foreach (Dictionary<string, string> r in ReadCsv(p))
                    {
                        // Only fill rows whose kind starts with "entry" carry the entry distance
                        // and filter state. Other fill kinds are ignored.
                        if (!G(r, "kind").StartsWith("entry", StringComparison.Ordinal)) continue;
                        DateTime t;
                        if (!TryTime(G(r, "time_et"), out t)) continue;
                        string k = Key(t, Acct(G(r, "account")));
                        double? d = DN(G(r, "entry_dist_atr"));
                        if (d.HasValue) dist[k] = d.Value;
                        // Filter state is stored only when the file has a filters_on column.
                        // Without it, the trade later gets a null FiltersOn.
                        if (r.ContainsKey("filters_on"))
                            filters[k] = new string[] { G(r, "filters_on"), G(r, "filters_pass") };
                    }
                    } catch (Exception e) { problems.Add(Path.GetFileName(p) + ": " + e.Message); }
                }
                foreach (string p in Directory.GetFiles(logs, "trades_*.csv").OrderBy(x => x, StringComparer.Ordinal))
                {
                    try {
                    foreach (Dictionary<string, string> r in ReadCsv(p))
                    {
                        // Rows marked as seeded, either by the seeded flag or by source, are left
                        // out of the report.
                        if (G(r, "seeded") == "1" || G(r, "source") == "seeded") continue;
                        DateTime entry, exit;
                        // Both entry and exit times must parse, or the row is skipped.
                        if (!(TryTime(G(r, "entry_time_et"), out entry) && TryTime(G(r, "exit_time_et"), out exit))) continue;
                        string acct = Acct(G(r, "account"));
                        var t = new ReportTrade();
                        t.Entry = entry; t.Exit = exit; t.Account = acct;
                        // Only the first space-separated token of the instrument is kept.
                        t.Instrument = G(r, "instrument").Split(new char[] { ' ' })[0];
                        t.Side = G(r, "side").ToUpperInvariant();
                        t.Pnl = D(G(r, "pnl_gross"));
                        t.MaxQty = (int)D(G(r, "max_qty"));
                        t.AddsToLoser = (int)D(G(r, "adds_to_loser"));
                        t.Align = G(r, "alignment");
                        string k = Key(entry, acct);
                        double d;
                        // Dist stays null when no entry fill matched this entry second and
                        // account.
                        t.Dist = dist.TryGetValue(k, out d) ? (double?)d : null;
                        t.Copier = G(r, "source") == "copier";
                        t.Source = "log";
                        string[] f;
                        // FiltersOn is null when no fill matched, while FiltersPass falls back to
                        // "". Trades with no recorded filters can therefore be told apart from
                        // trades whose filters were off.
                        t.FiltersOn = filters.TryGetValue(k, out f) ? f[0] : null;
                        t.FiltersPass = filters.TryGetValue(k, out f) ? f[1] : "";
                        trades.Add(t);
                    }
                    } catch (Exception e) { problems.Add(Path.GetFileName(p) + ": " + e.Message); }
                }
            }

            // Each account's earliest logged entry marks where the logs begin for that account.
            // History rows from that point on are dropped.
            var covered = trades
                .GroupBy(t => t.Account, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Min(t => t.Entry), StringComparer.OrdinalIgnoreCase);
            // This snapshot is taken before any history row is added, so each history row is
            // checked only against logged trades.
            var inLogs = trades.ToList();
            string hist = Path.Combine(baseDir, "history_import.csv");
            if (File.Exists(hist))
            {
                try {
                    foreach (Dictionary<string, string> r in ReadCsv(hist))
                    {
                        DateTime e, x;
                        if (!(TryTime(G(r, "entry_time_et"), out e) && TryTime(G(r, "exit_time_et"), out x))) continue;
                        string acct = Acct(G(r, "account"));
                        DateTime firstLogged;
                        // A history row at or after the account's first logged entry is skipped,
                        // because the logs already cover that period.
                        if (covered.TryGetValue(acct, out firstLogged) && e >= firstLogged) continue;
                        // A history row within 3 seconds of a logged entry on the same account is
                        // taken to be that trade, and is skipped.
                        if (inLogs.Any(o => string.Equals(o.Account, acct, StringComparison.OrdinalIgnoreCase)
                                            && Math.Abs((o.Entry - e).TotalSeconds) <= 3.0)) continue;
                        string cop = G(r, "copier");
                        var t = new ReportTrade();
                        t.Entry = e; t.Exit = x;
                        t.Account = Acct(G(r, "account"));
                        t.Instrument = G(r, "instrument").Split(new char[] { ' ' })[0];
                        t.Side = G(r, "side").ToUpperInvariant();
                        // History rows use different column names from the logs: pnl and dist_atr.
                        // Their copier flag accepts "1" or "true" in any case.
                        t.Pnl = D(G(r, "pnl"));
                        t.MaxQty = (int)D(G(r, "max_qty"));
                        t.AddsToLoser = (int)D(G(r, "adds_to_loser"));
                        t.Align = G(r, "alignment");
                        t.Dist = DN(G(r, "dist_atr"));
                        t.Copier = cop == "1" || cop.Equals("true", StringComparison.OrdinalIgnoreCase);
                        t.Source = "history";
                        trades.Add(t);
                    }
                } catch (Exception e) { problems.Add("history_import.csv: " + e.Message); }
            }

            // The list is returned in entry order. Score relies on this to carry its running state
            // forward correctly.
            trades.Sort((p, q) => p.Entry.CompareTo(q.Entry));
            return trades;
        }

        // ---------- Scoring ----------

        // Trade-copier trades are not scored, so they break no rule.
        public static void Score(List<ReportTrade> trades, ReportSettings s)
        {
            // dayPnl, lastLoss and streak are keyed by trading day and account, so they restart
            // each day. lastEntry is keyed by account alone and carries across days.
            var dayPnl = new Dictionary<string, double>();
            var lastLoss = new Dictionary<string, DateTime>();
            var streak = new Dictionary<string, int>();
            var lastEntry = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (ReportTrade t in trades)
            {
                // Day and DayPnlBefore are set for every trade, copier trades included.
                t.Day = TradingDay(t.Entry);
                string dk = t.Day.ToString("yyyyMMdd", Inv) + "|" + t.Account;
                double before; dayPnl.TryGetValue(dk, out before);
                // Copier trades add to dayPnl and to lastLoss too. The loss-limit, banking and SIT
                // OUT checks on manual trades therefore see copier results.
                t.DayPnlBefore = before;

                if (!t.Copier)
                {
                    // Location is based on the distance from EMA9 in ATR. With ZoneAtr 0.25 and
                    // ChaseAtr 0.75, a distance of 0.5 gives "stretched" and 0.9 gives "chased".
                    t.Location = !t.Dist.HasValue ? "unknown" :
                        (t.Dist.Value <= s.ZoneAtr ? "zone / at EMA9" :
                        (t.Dist.Value <= s.ChaseAtr ? "stretched" : "chased"));
                    t.AddedToLoser = t.AddsToLoser > 0;
                    t.Chased = t.Dist.HasValue && t.Dist.Value > s.ChaseAtr;
                    t.AgainstRegime = t.Align == "AGAINST";
                    DateTime ll; bool hadLoss = lastLoss.TryGetValue(dk, out ll);
                    // lastLoss holds the exit time of the day's latest losing trade. An entry 60
                    // seconds after that exit breaks SIT OUT when SitOutSeconds is above 60.
                    t.SitOutBreak = hadLoss && (t.Entry - ll).TotalSeconds < s.SitOutSeconds;
                    DateTime le; bool hadLast = lastEntry.TryGetValue(t.Account, out le);
                    double sinceLast = hadLast ? (t.Entry - le).TotalSeconds : double.MaxValue;
                    // A CooldownMinutes of 0 turns the rule off. With 2 minutes, entries 90
                    // seconds apart break it, since 90 is less than 120.
                    t.CooldownBreak = s.CooldownMinutes > 0 && hadLast && sinceLast < s.CooldownMinutes * 60;
                    // Only manual entries update lastEntry, so copier trades never start a
                    // cool-down.
                    lastEntry[t.Account] = t.Entry;
                    // This uses the day's P&L before this trade. With a daily loss of 1000, a day
                    // already at -500 flags the trade.
                    t.PastLossLimit = before <= -0.5 * s.DailyLossFor(t.Account);
                    double bank = s.BankingFor(t.Account);
                    // Banking counts only when the account's value is above zero. With 400, a
                    // trade entered once the day is at +400 or more is flagged.
                    t.PastBanking = bank > 0 && before >= bank;
                    int sk; streak.TryGetValue(dk, out sk);
                    // sk is the count of consecutive winning manual trades so far today. With
                    // StepBackStreak 3, the fourth trade after three straight wins is flagged.
                    t.AfterStreak = s.StepBackStreak > 0 && sk >= s.StepBackStreak;
                    // A loss or a break-even trade resets the streak to zero.
                    streak[dk] = t.Pnl > 0 ? sk + 1 : 0;
                }
                dayPnl[dk] = before + t.Pnl;
                if (t.Pnl < 0) lastLoss[dk] = t.Exit;
            }
        }

        // ---------- Build ----------

        public static ReportResult Build(List<ReportTrade> scored, DateTime from, DateTime to,
            ICollection<string> accounts = null, int worstCount = 10)
        {
            // From and To keep only the date part, so the range includes all of both end days.
            var r = new ReportResult { From = from.Date, To = to.Date };
            if (scored.Count > 0)
            {
                // FirstDay and LastDay span every scored trade, whatever the selected range.
                r.FirstDay = scored.Min(t => t.Day);
                r.LastDay = scored.Max(t => t.Day);
            }
            // The account list comes from the whole log, not only the range.
            r.Accounts = scored.Select(t => t.Account).Distinct().OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList();
            // AccountsTotal is counted before the selection is applied. Html shows "all" when the
            // selection kept every account.
            r.AccountsTotal = r.Accounts.Count;
            // Matching against the selection uses that collection's own Contains, so case handling
            // depends on the collection passed in.
            if (accounts != null) r.Accounts = r.Accounts.Where(accounts.Contains).ToList();
            // A null accounts argument means every account. inRange still holds copier trades,
            // which go only into r.Copier.
            List<ReportTrade> inRange = scored.Where(t => t.Day >= r.From && t.Day <= r.To
                && (accounts == null || accounts.Contains(t.Account))).ToList();
            List<ReportTrade> mine = inRange.Where(t => !t.Copier).ToList();
            r.HasData = mine.Count > 0;

            r.Trades = mine.Count;
            r.All = ReportGroup.Of("All", mine);
            r.Adds = ReportGroup.Of("Added to a loser", mine.Where(t => t.AddedToLoser));
            r.Rest = ReportGroup.Of("Everything else", mine.Where(t => !t.AddedToLoser));
            r.Clean = ReportGroup.Of("Followed every rule", mine.Where(t => !t.BrokeRule));
            r.Copier = ReportGroup.Of("Trade copier", inRange.Where(t => t.Copier));

            for (int i = 0; i < RuleNames.Length; i++)
            {
                // Each lambda gets its own index copy, because the for variable is shared across
                // iterations.
                int idx = i;
                r.ByRule.Add(ReportGroup.Of(RuleNames[i], mine.Where(t => Rule(t, idx))));
                r.Without[RuleNames[i]] = ReportGroup.Of("without", mine.Where(t => !Rule(t, idx)));
            }
            // Empty groups go last. The rest run from the lowest average per trade up, so the
            // costliest rule by average comes first.
            r.ByRule = r.ByRule.OrderBy(g => g.N == 0 ? 1 : 0).ThenBy(g => g.Avg).ToList();
            // The baseline a rule's average is measured against sits at the
            // foot of its table.
            r.ByRule.Add(r.Clean);

            foreach (string loc in new string[] { "zone / at EMA9", "stretched", "chased" })
                r.ByLocation.Add(ReportGroup.Of(loc, mine.Where(t => t.Location == loc)));
            // This order is relied on elsewhere. Notes reads index 0 as met and index 1 as not
            // met, and Html checks the first three.
            foreach (string c in new string[] { "Confluence met", "Confluence not met", "Filters off", "Not recorded" })
                r.ByConfluence.Add(ReportGroup.Of(c, mine.Where(t => t.Confluence == c)));
            foreach (string f in new string[] { "VROC", "ADX" })
            {
                string ff = f;
                // Comparing to true and to false leaves out trades whose FilterPassed gives
                // neither, so they appear in neither row.
                r.ByFilter.Add(ReportGroup.Of(f + " check passed", mine.Where(t => t.FilterPassed(ff) == true)));
                r.ByFilter.Add(ReportGroup.Of(f + " check failed", mine.Where(t => t.FilterPassed(ff) == false)));
            }

            foreach (var g in mine.GroupBy(t => t.Day).OrderBy(g => g.Key))
                r.ByDay.Add(ReportGroup.Of(g.Key.ToString("yyyy-MM-dd", Inv), g));
            foreach (var g in mine.GroupBy(t => t.Account))
                r.ByAccount.Add(ReportGroup.Of(g.Key, g));
            // Sorted from lowest to highest P&L. Notes takes the first as the worst account and
            // the last as the best.
            r.ByAccount.Sort((p, q) => p.Pnl.CompareTo(q.Pnl));
            // Only losing trades qualify, largest loss first, up to worstCount.
            r.Worst = mine.Where(t => t.Pnl < 0).OrderBy(t => t.Pnl).Take(worstCount).ToList();
            return r;
        }

        // ---------- Text ----------

        public static string Money(double v)
        {
            // Rounds to whole dollars with thousands separators and puts the minus sign before the
            // dollar sign. -1234.6 gives "-$1,235".
            return (v < 0 ? "-" : "") + "$" + Math.Abs(v).ToString("#,0", Inv);
        }

        public static string Signed(double v)
        {
            // Only positive values get "+". Zero shows as "$0".
            return (v > 0 ? "+" : "") + Money(v);
        }

        public static string Headline(ReportResult r)
        {
            // Three cases: no manual trades, no adds to losers, or the cost of adding to losers
            // set against the total of every other trade.
            if (!r.HasData) return "No manual trades in this date range.";
            if (r.Adds.N == 0)
                return string.Format("No adds to losers in this range. Net {0} over {1} trades.", Signed(r.All.Pnl), r.All.N);
            return string.Format("Adding to losers cost {0} over {1} trades. Every other trade together made {2}.",
                Money(r.Adds.Pnl), r.Adds.N, Signed(r.Rest.Pnl));
        }

        static string DayName(string yyyyMMdd)
        {
            // Turns a day group name into a short month-and-day label. It throws on any name not
            // in yyyy-MM-dd form.
            return DateTime.ParseExact(yyyyMMdd, "yyyy-MM-dd", Inv).ToString("MMM d", Inv);
        }

        static string Lower1(string s)
        {
            return string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        // Read-only facts from the built report. Every sentence is about
        // the numbers, not what to do.
        public static List<string> Notes(ReportResult r, int max = 6)
        {
            var lines = new List<string>();
            if (!r.HasData) return lines;

            // Leaves out the baseline row that Build appended and any rule group with no trades.
            var rules = r.ByRule.Where(g => g.Name != r.Clean.Name && g.N > 0).ToList();
            string cleanTail = r.Clean.N > 0
                ? string.Format(Inv, ", against {0} a trade for the {1} {2} that broke no rule",
                    Signed(r.Clean.Avg), r.Clean.N, r.Clean.N == 1 ? "trade" : "trades")
                : "";

            // Picks the rule group with the most negative total, not the worst average.
            ReportGroup worst = rules.Where(g => g.Pnl < 0).OrderBy(g => g.Pnl).FirstOrDefault();
            if (worst != null)
            {
                lines.Add(worst.N == 1
                    ? string.Format(Inv, "{0} cost the most: 1 trade, {1}{2}.", worst.Name, Money(worst.Pnl), cleanTail)
                    : string.Format(Inv, "{0} cost the most: {1} trades, {2} in total, about {3} a trade{4}.",
                        worst.Name, worst.N, Money(worst.Pnl), Signed(worst.Avg), cleanTail));
                ReportGroup w;
                // Adds a counterfactual line only if dropping that rule's trades would raise the
                // range total.
                if (r.Without.TryGetValue(worst.Name, out w) && w.N > 0 && w.Pnl > r.All.Pnl)
                    lines.Add(string.Format(Inv, "Without the trades that {0}, this range would be {1} instead of {2}.",
                        worst.Name == "Added to a loser" ? "added to a loser" : "were flagged \"" + Lower1(worst.Name) + "\"",
                        Signed(w.Pnl), Signed(r.All.Pnl)));
            }
            else if (r.All.Pnl >= 0)
                lines.Add(string.Format(Inv, "No rule break lost money in this range. Net {0} over {1} trades.",
                    Signed(r.All.Pnl), r.All.N));

            // Most trades won, yet the group still lost money.
            ReportGroup grind = rules
                .Where(g => g.N >= 3 && g.WinPct >= 50 && g.Pnl < 0 && (worst == null || g.Name != worst.Name))
                .OrderBy(g => g.Pnl).FirstOrDefault();
            if (grind != null)
                lines.Add(string.Format(Inv, "{0}: these trades won {1}% of the time but still lost {2}. The wins were small and the losses large.",
                    grind.Name, grind.WinPct, Money(Math.Abs(grind.Pnl))));

            // Entry location against the 5m EMA9.
            ReportGroup zone = r.ByLocation.FirstOrDefault(g => g.Name.StartsWith("zone", StringComparison.Ordinal));
            ReportGroup ch = r.ByLocation.FirstOrDefault(g => g.Name == "chased");
            // Compares averages only when the zone has at least 3 trades, chased has at least 1,
            // and chased did worse.
            if (zone != null && ch != null && zone.N >= 3 && ch.N >= 1 && ch.Avg < zone.Avg)
                lines.Add(string.Format(Inv, "Entries in the zone averaged {0} a trade over {1} trades; chased entries averaged {2} over {3}.",
                    Signed(zone.Avg), zone.N, Signed(ch.Avg), ch.N));

            ReportGroup met = r.ByConfluence[0], not = r.ByConfluence[1];
            // Both confluence groups need at least 3 trades before they are compared.
            if (met.N >= 3 && not.N >= 3)
                lines.Add(string.Format(Inv, "With confluence met, entries averaged {0} a trade over {1} trades; with it not met, {2} over {3}.",
                    Signed(met.Avg), met.N, Signed(not.Avg), not.N));

            if (r.ByDay.Count >= 3)
            {
                List<ReportGroup> losers = r.ByDay.Where(g => g.Pnl < 0).OrderBy(g => g.Pnl).Take(2).ToList();
                double lostPnl = losers.Sum(g => g.Pnl);
                // Rounded to cents to absorb float error. With a total of +300 and losing days of
                // -200 and -100, the other days made +600.
                double restPnl = Math.Round(r.All.Pnl - lostPnl, 2);
                if (losers.Count > 0 && restPnl > 0)
                    lines.Add(string.Format(Inv, "{0} {1} for {2}. The other {3} days together made {4}.",
                        string.Join(" and ", losers.Select(g => DayName(g.Name))), losers.Count == 1 ? "accounts" : "account",
                        Money(lostPnl), r.ByDay.Count - losers.Count, Signed(restPnl)));
                else if (losers.Count > 0)
                    lines.Add(string.Format(Inv, "Your worst day was {0}: {1} over {2} trades.", DayName(losers[0].Name), Money(losers[0].Pnl), losers[0].N));
            }

            // The account line appears only when the worst account lost and the best one made
            // money.
            if (r.ByAccount.Count >= 2)
            {
                ReportGroup worstAcct = r.ByAccount.First(), bestAcct = r.ByAccount.Last();
                if (worstAcct.Pnl < 0 && bestAcct.Pnl > 0)
                    lines.Add(string.Format(Inv, "{0} did best: {1} over {2} trades ({3} a trade). {4} did worst: {5} over {6}.",
                        bestAcct.Name, Signed(bestAcct.Pnl), bestAcct.N, Signed(bestAcct.Avg),
                        worstAcct.Name, Money(worstAcct.Pnl), worstAcct.N));
            }

            // The copier line is added only if there is room. Take(max) then trims any excess.
            if (r.Copier.N > 0 && lines.Count < max)
                lines.Add(string.Format(Inv, "The trade copier is not in these totals: {0} trades, {1}.", r.Copier.N, Signed(r.Copier.Pnl)));
            return lines.Take(max).ToList();
        }

        // ---------- HTML ----------

        static string H(string s)
        {
            // The ampersand is replaced first, so the entities added by the later replacements are
            // not escaped a second time.
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&#39;");
        }

        public static string Html(ReportResult r, string generatedEt)
        {
            var sb = new StringBuilder();
            string range = r.From.ToString("MMM d, yyyy", Inv) + " – " + r.To.ToString("MMM d, yyyy", Inv);
            sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">")
              .Append("<title>Coach report ").Append(H(range)).Append("</title><style>")
              .Append("body{font-family:Segoe UI,Arial,sans-serif;background:#0b0f14;color:#e6edf3;margin:0;padding:32px;max-width:980px}")
              .Append("h1{font-weight:500;margin:0}h2{font-size:18px;font-weight:600;margin:32px 0 10px}.mut{color:#9aa4b2}.bad{color:#f85149}.ok{color:#3fb950}")
              .Append(".tiles{display:flex;flex-wrap:wrap;gap:12px;margin-top:20px}.tile{background:#11161d;border:1px solid #222a33;border-radius:8px;padding:14px 18px;min-width:150px}")
              .Append(".tile b{display:block;font-size:26px;font-weight:500;margin-top:4px}table{border-collapse:collapse;width:100%;font-size:14px}")
              .Append("td,th{padding:7px 10px;border-bottom:1px solid #222a33;text-align:left}th{color:#9aa4b2;font-weight:500}td.n{text-align:right;font-variant-numeric:tabular-nums}")
              .Append(".bar{height:14px;border-radius:3px;display:inline-block;vertical-align:middle}.note{font-size:13px;color:#9aa4b2}")
              .Append("</style></head><body>");

            sb.Append("<h1>Coach report</h1><p class=\"mut\">").Append(H(range))
              .Append(" · manual trades, gross P&amp;L before commission · generated ").Append(H(generatedEt)).Append("</p>");
            // Lists the selected accounts by name only when the selection left some out.
            sb.Append("<p class=\"mut\">Accounts: ").Append(r.Accounts.Count == r.AccountsTotal
                ? "all (" + r.AccountsTotal + ")" : H(string.Join(", ", r.Accounts))).Append("</p>");
            sb.Append("<p style=\"font-size:17px\">").Append(H(Headline(r))).Append("</p>");

            // With no manual trades, the page stops after the headline.
            if (!r.HasData) { sb.Append("</body></html>"); return sb.ToString(); }
            List<string> notes = Notes(r);
            if (notes.Count > 0)
            {
                sb.Append("<h2>Coach's notes</h2><ul style=\"font-size:15px;line-height:1.5\">");
                foreach (string n in notes) sb.Append("<li>").Append(H(n)).Append("</li>");
                sb.Append("</ul>");
            }

            sb.Append("<div class=\"tiles\">");
            // The sign argument colours the tile. Only the net P&L tile passes a real value, and
            // the rest pass 0 so they stay uncoloured.
            Tile(sb, "Net P&L", Signed(r.All.Pnl), r.All.Pnl);
            Tile(sb, "Trades", r.All.N.ToString(Inv), 0);
            Tile(sb, "Win rate", r.All.WinPct + "%", 0);
            Tile(sb, "Followed every rule", r.Clean.N.ToString(Inv), 0);
            sb.Append("</div>");

            Bars(sb, "What each rule break cost", r.ByRule, "Worst average per trade first. A trade can break more than one rule, so rows overlap and don't add up. \"Followed every rule\" is the baseline to compare with.");
            Bars(sb, "Where you entered, against the 5m EMA9", r.ByLocation, "Zone = within 0.25 ATR of EMA9. Stretched = 0.25–0.75 ATR past it. Chased = more than 0.75 ATR past it.");
            // The confluence and filter sections appear only when some trade falls in a group
            // other than "Not recorded".
            if (r.ByConfluence.Take(3).Any(g => g.N > 0))
            {
                Bars(sb, "Confluence at entry", r.ByConfluence, "Met = every filter that was ON passed. Recorded at each entry fill since Nov 17; older and imported trades show as not recorded.");
                Bars(sb, "Each filter's check, on or off", r.ByFilter, "Whether the check passed at entry, even when that filter was switched off: shows what a filter would have done.");
            }
            Bars(sb, "P&L by day", r.ByDay, null);

            sb.Append("<h2>By account</h2><table><tr><th>Account</th><th>Trades</th><th>Win %</th><th>P&amp;L</th><th>Avg/trade</th><th>Adds to losers</th></tr>");
            foreach (ReportGroup g in r.ByAccount)
                sb.Append("<tr><td>").Append(H(g.Name)).Append("</td><td class=\"n\">").Append(g.N).Append("</td>")
                  .Append("<td class=\"n\">").Append(g.WinPct).Append("%</td><td class=\"n ").Append(g.Pnl < 0 ? "bad" : "ok").Append("\">")
                  .Append(H(Signed(g.Pnl))).Append("</td><td class=\"n\">").Append(H(Signed(g.Avg))).Append("</td>")
                  .Append("<td class=\"n\">").Append(g.AddsPnl != 0 ? H(Signed(g.AddsPnl)) : "—").Append("</td></tr>");
            sb.Append("</table>");

            sb.Append("<h2>Biggest losses</h2><table><tr><th>Entry (ET)</th><th>Account</th><th>Max qty</th><th>P&amp;L</th><th>Rules broken</th></tr>");
            foreach (ReportTrade t in r.Worst)
                sb.Append("<tr><td>").Append(t.Entry.ToString("yyyy-MM-dd HH:mm", Inv)).Append("</td><td>").Append(H(t.Account))
                  .Append("</td><td class=\"n\">").Append(t.MaxQty).Append("</td><td class=\"n bad\">").Append(H(Signed(t.Pnl))).Append("</td><td>").Append(H(RulesText(t))).Append("</td></tr>");
            sb.Append("</table>");

            if (r.Copier.N > 0)
                sb.Append("<p class=\"note\">Trade-copier trades are left out above: ").Append(r.Copier.N).Append(" trades, ").Append(H(Signed(r.Copier.Pnl))).Append(".</p>");
            sb.Append("<p class=\"note\">Rules: added to a loser = added contracts while losing; chased = entry more than 0.75 ATR past the 5m EMA9; ")
              .Append("against regime = long in SHORTS_OK or short in LONGS_OK; ")
              .Append("SIT OUT = entry soon after a loss on the same account; cool-down = new entry too soon after the last one on the same account; ")
              .Append("past half the daily loss / past banking use each account's limits; win streak = the STEP BACK rule. Trading days roll at 18:00 ET. Not trading advice.</p></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// A negative sign gives the "bad" class, a positive one "ok", and zero no class.
        /// </summary>
        static void Tile(StringBuilder sb, string label, string value, double sign)
        {
            sb.Append("<div class=\"tile\"><span class=\"mut\">").Append(H(label))
              .Append("</span><b class=\"").Append(sign < 0 ? "bad" : sign > 0 ? "ok" : "").Append("\">").Append(H(value))
              .Append("</b></div>");
        }

        static void Bars(StringBuilder sb, string title, List<ReportGroup> rows, string note)
        {
            sb.Append("<h2>").Append(H(title)).Append("</h2><table>");
            // The scale is the largest absolute P&L over all rows. The floor of 1 prevents a
            // divide by zero when every row is empty or flat.
            double max = rows.Count == 0 ? 1 : Math.Max(1, rows.Max(g => Math.Abs(g.Pnl)));
            foreach (ReportGroup g in rows.Where(g => g.N > 0))
            {
                // Bars are at least 0.5 so tiny groups stay visible, then scaled by 0.6. With rows
                // of -400 and +100, the widths are 60% and 15%.
                double w = Math.Max(0.5, 100.0 * Math.Abs(g.Pnl) / max);
                sb.Append("<tr><td style=\"width:38%\">").Append(H(g.Name)).Append("</td>")
                  .Append("<td><span class=\"bar\" style=\"width:").Append((w * 0.6).ToString("0.#", Inv)).Append("%;background:").Append(g.Pnl < 0 ? "#f85149" : "#3fb950").Append("\"></span> ")
                  .Append("<span class=\"").Append(g.Pnl < 0 ? "bad" : "ok").Append("\">").Append(H(Signed(g.Pnl))).Append("</span> ")
                  .Append("<span class=\"mut\">· avg ").Append(H(Signed(g.Avg))).Append("/trade · ").Append(g.N).Append(g.N == 1 ? " trade · " : " trades · ").Append(g.WinPct).Append("% won</span></td></tr>");
            }
            sb.Append("</table>");
            // A null note adds no paragraph.
            if (note != null) sb.Append("<p class=\"note\">").Append(H(note)).Append("</p>");
        }
    }
}
