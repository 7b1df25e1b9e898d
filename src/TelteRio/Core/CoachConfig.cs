/*
 * Holds the coach's settings and moves them to and from a JSON file. Load is the entry point: if
 * the file is missing it writes and returns Defaults, otherwise it hands the text to FromJson, and
 * it turns any exception into a warning plus Defaults, so callers always get a usable object.
 * FromJson starts from a freshly constructed CoachConfig and overwrites only keys whose JSON type
 * matches, clamping numbers and collecting messages in the shared warnings list. ToJson builds the
 * same key names by hand, so the two must be edited together. Find, Norm and ClassifyOrderName are
 * the lookups used once settings are loaded.
 */
using System;

namespace TelteRio.Core
{
    /// <summary>
    /// Field initializers are the per-field defaults. FromJson reads each key with the current
    /// field value as its fallback, so changing an initializer changes what a config file that
    /// omits that key means.
    /// </summary>
    public class CoachConfig
    {
        public string RegimeInstrument = "MNQ 12-26";
        public string TradingHours = "CME US Index Futures ETH";
        /// <summary>
        /// Only loading from JSON enforces the 100 to 5000 range; assigning in code is unchecked.
        /// </summary>
        public int WarmupBars = 600;
        public System.Collections.Generic.List<string> RegimeAppliesTo = new System.Collections.Generic.List<string> { "NQ", "MNQ" };
        /// <summary>
        /// Empty on a bare instance. Defaults and FromJson both make sure at least one account
        /// (Sim101) is present.
        /// </summary>
        public System.Collections.Generic.List<AccountConfig> Accounts = new System.Collections.Generic.List<AccountConfig>();
        /// <summary>
        /// The empty string entry makes orders with no name, or a null name, classify as manual.
        /// </summary>
        public System.Collections.Generic.List<string> ManualOrderNames = new System.Collections.Generic.List<string>
            { "", "Entry", "LmtBtnBuy", "LmtBtnSell", "MktBtnBuy", "MktBtnSell", "Buy", "Sell", "Close",
              "Stop1", "Target1", "Stop loss", "Profit target" };
        /// <summary>
        /// ClassifyOrderName checks this list before the external and manual lists, so a name
        /// listed in several places counts as copier.
        /// </summary>
        public System.Collections.Generic.List<string> CopierOrderNames = new System.Collections.Generic.List<string> { "AI" };
        public System.Collections.Generic.List<string> ExternalOrderNames = new System.Collections.Generic.List<string> { "External" };
        /// <summary>
        /// Rules, Enforce and Prompts are only partly overwritten on load: FromJson edits these
        /// existing instances key by key.
        /// </summary>
        public RuleConfig Rules = new RuleConfig();
        public EnforceConfig Enforce = new EnforceConfig();
        public PromptConfig Prompts = new PromptConfig();
        public bool UsePersonalStats = true;
        /// <summary>
        /// Loading keeps this within 0 to 60.
        /// </summary>
        public int BaselineDays = 28;

        /// <summary>
        /// Compares normalized names case-insensitively on both sides, so "sim101!Sim" finds a
        /// configured "Sim101". The first match in list order wins, and null comes back when
        /// nothing matches.
        /// </summary>
        public AccountConfig Find(string account)
        {
            string key = Norm(account);
            foreach (var a in Accounts)
                if (string.Equals(Norm(a.Name), key, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        // Strips a "!" suffix from grouped account names (e.g. "Sim101!Sim") and trims,
        // so the plain configured name matches.
        public static string Norm(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var bang = name.IndexOf('!');
            // The cut happens only when the bang comes after the first character, so "!Sim" keeps
            // its bang; null and empty both give "".
            return (bang > 0 ? name.Substring(0, bang) : name).Trim();
        }

        // "copier" | "manual" | "external" | "other" — exact name match only.
        public string ClassifyOrderName(string name)
        {
            // Lookups use List.Contains, which is case-sensitive, so "entry" is "other" even
            // though "Entry" is manual.
            name = name ?? "";
            // The order of these checks sets precedence: copier, then external, then manual.
            if (CopierOrderNames.Contains(name)) return "copier";
            if (ExternalOrderNames.Contains(name)) return "external";
            if (ManualOrderNames.Contains(name)) return "manual";
            return "other";
        }

        // Built-in defaults.
        public static CoachConfig Defaults()
        {
            // Only the account list differs from a bare instance; every other setting keeps its
            // initializer.
            var c = new CoachConfig();
            c.Accounts.Add(new AccountConfig { Name = "Sim101", Group = "Sim" });
            return c;
        }

        /// <summary>
        /// The missing-file and failure paths always add a message, so warnings must be a non-null
        /// list.
        /// </summary>
        public static CoachConfig Load(string path, System.Collections.Generic.List<string> warnings)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    var d = Defaults();
                    // Creates the parent folder first so WriteAllText does not fail on a first run
                    // in a new location. Any IO error here falls to the catch, and the defaults
                    // are still returned.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    System.IO.File.WriteAllText(path, d.ToJson(), System.Text.Encoding.UTF8);
                    warnings.Add("No config found; wrote defaults (Sim101 only) to " + path);
                    return d;
                }
                // A root that is not an object throws FormatException inside FromJson and ends up
                // in the catch below.
                return FromJson(System.IO.File.ReadAllText(path), warnings);
            }
            catch (Exception e)
            {
                // The message includes the exception text. Whatever FromJson had already appended
                // stays in the list alongside it.
                warnings.Add("Config load failed (" + e.Message + "); using safe defaults (Sim101 only).");
                return Defaults();
            }
        }

        // Per-field validation: bad values are clamped or fall back to the default for that
        // field only, and are recorded in warnings.
        public static CoachConfig FromJson(string json, System.Collections.Generic.List<string> warnings)
        {
            // The type checks below assume MiniJson yields dictionaries for objects, lists for
            // arrays, double for numbers, and bool and string values. Any other root shape is
            // rejected.
            var root = MiniJson.Parse(json) as System.Collections.Generic.Dictionary<string, object>;
            if (root == null) throw new FormatException("root must be an object");
            // Starting from a bare instance rather than Defaults means the account list stays
            // empty until valid entries are read.
            var c = new CoachConfig();

            c.RegimeInstrument = Str(root, "regimeInstrument", c.RegimeInstrument);
            c.TradingHours = Str(root, "tradingHours", c.TradingHours);
            // Example: warmupBars 7000 becomes 5000 with a warning. A missing key keeps 600
            // silently because the fallback is already in range.
            c.WarmupBars = (int)Clamp(Num(root, "warmupBars", c.WarmupBars), 100, 5000, "warmupBars", warnings);
            // A present array replaces the default list entirely rather than adding to it.
            c.RegimeAppliesTo = StrList(root, "regimeAppliesTo", c.RegimeAppliesTo);
            c.ManualOrderNames = StrList(root, "manualOrderNames", c.ManualOrderNames);
            c.CopierOrderNames = StrList(root, "copierOrderNames", c.CopierOrderNames);
            c.ExternalOrderNames = StrList(root, "externalOrderNames", c.ExternalOrderNames);

            object o;
            if (root.TryGetValue("accounts", out o) && o is System.Collections.Generic.List<object>)
            {
                foreach (object item in (System.Collections.Generic.List<object>)o)
                {
                    var d = item as System.Collections.Generic.Dictionary<string, object>;
                    // Non-object entries and entries without a string name are skipped one by one;
                    // the rest of the array is still read.
                    if (d == null) { warnings.Add("Skipped non-object account entry"); continue; }
                    var a = new AccountConfig();
                    a.Name = Str(d, "name", "");
                    if (a.Name.Length == 0) { warnings.Add("Skipped account with no name"); continue; }
                    a.Group = Str(d, "group", "");
                    // The sign is dropped before clamping, so -500 and 500 both give 500, while 20
                    // is raised to 50 with a warning. A missing key falls back to the new
                    // AccountConfig's own starting value, which is then clamped too. Warnings are
                    // prefixed with the account name.
                    a.DailyLoss = Clamp(Math.Abs(Num(d, "dailyLoss", a.DailyLoss)), 50, 100000, a.Name + ".dailyLoss", warnings);
                    a.Banking = Clamp(Math.Abs(Num(d, "banking", a.Banking)), 0, 100000, a.Name + ".banking", warnings);
                    // Unlike dailyLoss and banking, only the sign is removed here; there is no
                    // range check.
                    a.MaxDrawdown = Math.Abs(Num(d, "maxDrawdown", 0));
                    a.DrawdownType = Str(d, "drawdownType", "");
                    a.Enforce = Bool(d, "enforce", false);
                    a.FlattenAtTarget = Bool(d, "flattenAtTarget", false);
                    c.Accounts.Add(a);
                }
            }
            // Also covers an accounts key that is missing, is not an array, or holds only skipped
            // entries.
            if (c.Accounts.Count == 0)
            {
                warnings.Add("No accounts in config; monitoring Sim101 only.");
                c.Accounts.Add(new AccountConfig { Name = "Sim101", Group = "Sim" });
            }

            object r;
            if (root.TryGetValue("rules", out r) && r is System.Collections.Generic.Dictionary<string, object>)
            {
                var d = (System.Collections.Generic.Dictionary<string, object>)r;
                var rules = c.Rules;
                // Fractional values are clamped first and then truncated by the cast, so 2.7
                // becomes 2.
                rules.MaxAddsToLoser = (int)Clamp(Num(d, "maxAddsToLoser", rules.MaxAddsToLoser), 0, 10, "maxAddsToLoser", warnings);
                rules.AddRequiresStop = Bool(d, "addRequiresStop", rules.AddRequiresStop);
                rules.StopGraceSeconds = Clamp(Num(d, "stopGraceSeconds", rules.StopGraceSeconds), 0, 30, "stopGraceSeconds", warnings);
                rules.NoStopSeconds = Clamp(Num(d, "noStopSeconds", rules.NoStopSeconds), 1, 600, "noStopSeconds", warnings);
                rules.RevengeSeconds = Clamp(Num(d, "revengeSeconds", rules.RevengeSeconds), 0, 3600, "revengeSeconds", warnings);
                // When windowStart is absent, the literal "06:00" is parsed, giving 360. The
                // RuleConfig value is used only when the text is present but malformed. windowEnd
                // behaves the same way with "16:00", giving 960.
                rules.WindowStartMin = ParseHhmm(Str(d, "windowStart", "06:00"), rules.WindowStartMin, warnings);
                rules.WindowEndMin = ParseHhmm(Str(d, "windowEnd", "16:00"), rules.WindowEndMin, warnings);
                rules.R9Enabled = Bool(d, "r9Enabled", rules.R9Enabled);
                rules.ScalpCooldownMinutes = Clamp(Num(d, "scalpCooldownMinutes", rules.ScalpCooldownMinutes), 0, 120, "scalpCooldownMinutes", warnings);
                object lv;
                // Levels are merged into the existing dictionary: keys not in the file keep their
                // values, and listed keys overwrite.
                if (d.TryGetValue("levels", out lv) && lv is System.Collections.Generic.Dictionary<string, object>)
                    foreach (var kv in (System.Collections.Generic.Dictionary<string, object>)lv)
                    {
                        string s = kv.Value as string;
                        // Only these four exact, case-sensitive spellings are stored. A non-string
                        // value arrives as null and shows in the warning as an empty level.
                        if (s == "Off" || s == "Notify" || s == "Confirm" || s == "Block")
                            rules.Levels[kv.Key] = s;
                        else warnings.Add("Ignored level '" + s + "' for " + kv.Key);
                    }
            }

            object en;
            if (root.TryGetValue("enforce", out en) && en is System.Collections.Generic.Dictionary<string, object>)
            {
                var d = (System.Collections.Generic.Dictionary<string, object>)en;
                var e = c.Enforce;
                // Each switch keeps its current value unless its key holds a JSON boolean.
                e.CancelEntries = Bool(d, "cancelEntries", e.CancelEntries);
                e.FlattenAtDailyLoss = Bool(d, "flattenAtDailyLoss", e.FlattenAtDailyLoss);
                e.FlattenLockedFills = Bool(d, "flattenLockedFills", e.FlattenLockedFills);
                e.BlockAddToLoser = Bool(d, "blockAddToLoser", e.BlockAddToLoser);
                e.LockSitOut = Bool(d, "lockSitOut", e.LockSitOut);
                e.LockBanked = Bool(d, "lockBanked", e.LockBanked);
                e.LockStepBack = Bool(d, "lockStepBack", e.LockStepBack);
                e.LockCooldown = Bool(d, "lockCooldown", e.LockCooldown);
            }

            object fl;
            if (root.TryGetValue("filters", out fl) && fl is System.Collections.Generic.Dictionary<string, object>)
            {
                var d = (System.Collections.Generic.Dictionary<string, object>)fl;
                var f = c.Prompts.Filters;
                f.VrocOn = Bool(d, "vrocOn", f.VrocOn);
                f.VrocMax = Clamp(Num(d, "vrocMax", f.VrocMax), -100, 500, "vrocMax", warnings);
                f.RsiOn = Bool(d, "rsiOn", f.RsiOn);
                f.RsiMid = Clamp(Num(d, "rsiMid", f.RsiMid), 10, 90, "rsiMid", warnings);
                // The cast truncates, so 5.9 is accepted as 5. Anything else leaves the previous
                // value and warns, including when the key is absent and the current value is
                // itself neither 1 nor 5.
                int tf = (int)Num(d, "rsiTimeframe", f.RsiTimeframe);
                if (tf == 1 || tf == 5) f.RsiTimeframe = tf; else warnings.Add("filters.rsiTimeframe must be 1 or 5");
                // Same pattern as rsiTimeframe: only "pullback" or "trend" replaces the current
                // mode.
                string md = Str(d, "rsiMode", f.RsiMode);
                if (md == "pullback" || md == "trend") f.RsiMode = md; else warnings.Add("filters.rsiMode must be \"pullback\" or \"trend\"");
                f.AdxOn = Bool(d, "adxOn", f.AdxOn);
                f.AdxMin = Clamp(Num(d, "adxMin", f.AdxMin), 5, 80, "adxMin", warnings);
            }

            object br;
            if (root.TryGetValue("bracket", out br) && br is System.Collections.Generic.Dictionary<string, object>)
            {
                var d = (System.Collections.Generic.Dictionary<string, object>)br;
                // Inside a bracket object, missing keys fall back to these literals (0 ticks, 0.25
                // tick size, "ticks", 1R, 0 risk, 0 contracts) rather than to the current
                // PromptConfig values. Without a bracket object, the PromptConfig values stay
                // untouched.
                c.Prompts.StopTicks = Clamp(Num(d, "stopTicks", 0), 0, 4000, "bracket.stopTicks", warnings);
                c.Prompts.TargetTicks = Clamp(Num(d, "targetTicks", 0), 0, 4000, "bracket.targetTicks", warnings);
                // The lower bound keeps tick size positive: 0 becomes 0.0001 with a warning.
                c.Prompts.TickSize = Clamp(Num(d, "tickSize", 0.25), 0.0001, 100, "bracket.tickSize", warnings);
                string brm = Str(d, "mode", "ticks");
                if (brm == "ticks" || brm == "atr") c.Prompts.BracketMode = brm; else warnings.Add("bracket.mode must be \"ticks\" or \"atr\"");
                c.Prompts.TargetR = Clamp(Num(d, "targetR", 1), 0.25, 10, "bracket.targetR", warnings);
                c.Prompts.RiskUsd = Clamp(Num(d, "riskUsd", 0), 0, 1000000, "bracket.riskUsd", warnings);
                c.Prompts.MaxContracts = (int)Clamp(Num(d, "maxContracts", 0), 0, 1000, "bracket.maxContracts", warnings);
            }

            // These two are read from the root object, not from prompts, matching where ToJson
            // writes them.
            c.UsePersonalStats = Bool(root, "usePersonalStats", c.UsePersonalStats);
            c.BaselineDays = (int)Clamp(Num(root, "baselineDays", c.BaselineDays), 0, 60, "baselineDays", warnings);
            object p;
            if (root.TryGetValue("prompts", out p) && p is System.Collections.Generic.Dictionary<string, object>)
            {
                var d = (System.Collections.Generic.Dictionary<string, object>)p;
                var prompts = c.Prompts;
                prompts.ExtendedAtr = Clamp(Num(d, "extendedAtr", prompts.ExtendedAtr), 0.05, 5, "extendedAtr", warnings);
                // Must follow the extendedAtr line, because its lower bound is the value just
                // stored, so chaseAtr is never below extendedAtr. Example: extendedAtr 1.5 and
                // chaseAtr 1.0 give chaseAtr 1.5 with a warning.
                prompts.ChaseAtr = Clamp(Num(d, "chaseAtr", prompts.ChaseAtr), prompts.ExtendedAtr, 10, "chaseAtr", warnings);
                prompts.StepBackStreak = (int)Clamp(Num(d, "stepBackStreak", prompts.StepBackStreak), 0, 20, "stepBackStreak", warnings);
                prompts.StepBackMinutes = Clamp(Num(d, "stepBackMinutes", prompts.StepBackMinutes), 0, 240, "stepBackMinutes", warnings);
                prompts.StreakNote = Str(d, "streakNote", prompts.StreakNote);
                prompts.DeepAtr = Clamp(Num(d, "deepAtr", prompts.DeepAtr), 0.1, 5, "deepAtr", warnings);
                prompts.DeepNote = Str(d, "deepNote", prompts.DeepNote);
                prompts.TurningMinutes = Clamp(Num(d, "turningMinutes", prompts.TurningMinutes), 0, 600, "turningMinutes", warnings);
                prompts.TurningNote = Str(d, "turningNote", prompts.TurningNote);
                string plan = Str(d, "turningPlan", prompts.TurningPlan);
                if (plan == "counter" || plan == "resume") prompts.TurningPlan = plan; else warnings.Add("prompts.turningPlan must be \"counter\" or \"resume\"");
                prompts.SitOutAfterLossSec = Clamp(Num(d, "sitOutAfterLossSec", prompts.SitOutAfterLossSec), 0, 3600, "sitOutAfterLossSec", warnings);
                // Kept between 0.1 and 1.0, so an entry of 50 becomes 1.0 with a warning.
                prompts.SitOutDayLossPct = Clamp(Num(d, "sitOutDayLossPct", prompts.SitOutDayLossPct), 0.1, 1.0, "sitOutDayLossPct", warnings);
                prompts.HysteresisAtr = Clamp(Num(d, "hysteresisAtr", prompts.HysteresisAtr), 0, 0.5, "hysteresisAtr", warnings);
                prompts.CutPts = Clamp(Num(d, "cutPts", prompts.CutPts), 0.25, 200, "cutPts", warnings);
                prompts.TypicalWinPts = Clamp(Num(d, "typicalWinPts", prompts.TypicalWinPts), 0.25, 500, "typicalWinPts", warnings);
                prompts.EntryAtr = Clamp(Num(d, "entryAtr", prompts.EntryAtr), 0, 1, "entryAtr", warnings);
                prompts.StopAtr = Clamp(Num(d, "stopAtr", prompts.StopAtr), 0, 3, "stopAtr", warnings);
                prompts.Sounds = Bool(d, "sounds", prompts.Sounds);
                prompts.ChaseNote = Str(d, "chaseNote", prompts.ChaseNote);
                prompts.StretchNote = Str(d, "stretchNote", prompts.StretchNote);
                prompts.ZoneNote = Str(d, "zoneNote", prompts.ZoneNote);
                object tp, th;
                // targetHit is read only when targetPts is an array; otherwise both arrays keep
                // their current values.
                if (d.TryGetValue("targetPts", out tp) && tp is System.Collections.Generic.List<object>)
                {
                    // Keeps numeric items strictly between 0 and 500, in file order, and at most
                    // five of them. Example: [3, -1, "x", 8, 600, 12, 15, 20, 25] gives [3, 8, 12,
                    // 15, 20].
                    double[] pts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(
                        System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<double>((System.Collections.Generic.List<object>)tp),
                            x => x > 0 && x < 500), 5));
                    // Non-string items are dropped, and a missing or non-array targetHit gives an
                    // empty array.
                    string[] hit = d.TryGetValue("targetHit", out th) && th is System.Collections.Generic.List<object>
                        ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<string>((System.Collections.Generic.List<object>)th))
                        : new string[0];
                    prompts.TargetPts = pts;
                    prompts.TargetHit = hit;
                    // Both arrays are stored even when their lengths differ; this check only
                    // warns.
                    if (hit.Length != pts.Length)
                        warnings.Add("prompts.targetHit should have one entry per targetPts");
                }
            }
            return c;
        }

        /// <summary>
        /// The layout is written by hand rather than serialized. Every key FromJson reads needs an
        /// entry here with the same name and nesting, or that setting falls back to its default on
        /// the next load.
        /// </summary>
        public string ToJson()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"regimeInstrument\": " + MiniJson.Quote(RegimeInstrument) + ",");
            sb.AppendLine("  \"tradingHours\": " + MiniJson.Quote(TradingHours) + ",");
            sb.AppendLine("  \"warmupBars\": " + WarmupBars + ",");
            sb.AppendLine("  \"regimeAppliesTo\": [" + string.Join(", ", System.Linq.Enumerable.Select(RegimeAppliesTo, MiniJson.Quote)) + "],");
            sb.AppendLine("  \"manualOrderNames\": [" + string.Join(", ", System.Linq.Enumerable.Select(ManualOrderNames, MiniJson.Quote)) + "],");
            sb.AppendLine("  \"copierOrderNames\": [" + string.Join(", ", System.Linq.Enumerable.Select(CopierOrderNames, MiniJson.Quote)) + "],");
            sb.AppendLine("  \"externalOrderNames\": [" + string.Join(", ", System.Linq.Enumerable.Select(ExternalOrderNames, MiniJson.Quote)) + "],");
            sb.AppendLine("  \"accounts\": [");
            for (int i = 0; i < Accounts.Count; i++)
            {
                var a = Accounts[i];
                sb.Append("    {\"name\": " + MiniJson.Quote(a.Name) + ", \"group\": " + MiniJson.Quote(a.Group) +
                    ", \"dailyLoss\": " + N(a.DailyLoss) + ", \"banking\": " + N(a.Banking) +
                    ", \"maxDrawdown\": " + N(a.MaxDrawdown) + ", \"drawdownType\": " + MiniJson.Quote(a.DrawdownType) + ", \"enforce\": " + (a.Enforce ? "true" : "false") +
                    ", \"flattenAtTarget\": " + (a.FlattenAtTarget ? "true" : "false") + "}");
                // A comma follows every account except the last, keeping the array valid JSON; an
                // empty list writes an empty array.
                sb.AppendLine(i < Accounts.Count - 1 ? "," : "");
            }
            sb.AppendLine("  ],");
            var R = Rules;
            sb.AppendLine("  \"rules\": {");
            sb.AppendLine("    \"maxAddsToLoser\": " + R.MaxAddsToLoser + ", \"addRequiresStop\": " + (R.AddRequiresStop ? "true" : "false") + ", \"stopGraceSeconds\": " + N(R.StopGraceSeconds) + ",");
            // Minutes go back out as "HH:mm" text so ParseHhmm can read them on the next load.
            sb.AppendLine("    \"noStopSeconds\": " + N(R.NoStopSeconds) + ", \"revengeSeconds\": " + N(R.RevengeSeconds) + ", \"windowStart\": \"" + Hhmm(R.WindowStartMin) + "\", \"windowEnd\": \"" + Hhmm(R.WindowEndMin) + "\", \"r9Enabled\": " + (R.R9Enabled ? "true" : "false") + ", \"scalpCooldownMinutes\": " + N(R.ScalpCooldownMinutes) + ",");
            // Levels are written as a nested object in the dictionary's enumeration order.
            sb.AppendLine("    \"levels\": {" + string.Join(", ", System.Linq.Enumerable.Select(R.Levels, kv => MiniJson.Quote(kv.Key) + ": " + MiniJson.Quote(kv.Value))) + "}");
            sb.AppendLine("  },");
            sb.AppendLine("  \"usePersonalStats\": " + (UsePersonalStats ? "true" : "false") + ", \"baselineDays\": " + BaselineDays + ",");
            // All bracket keys are written, so a reload never hits the literal fallbacks in
            // FromJson.
            sb.AppendLine("  \"bracket\": {\"mode\": " + MiniJson.Quote(Prompts.BracketMode) + ", \"stopTicks\": " + N(Prompts.StopTicks) + ", \"targetTicks\": " + N(Prompts.TargetTicks) + ", \"tickSize\": " + N(Prompts.TickSize) + ", \"targetR\": " + N(Prompts.TargetR) + ", \"riskUsd\": " + N(Prompts.RiskUsd) + ", \"maxContracts\": " + Prompts.MaxContracts + "},");
            var EN = Enforce;
            Func<bool, string> b = v => v ? "true" : "false";
            sb.AppendLine("  \"enforce\": {\"cancelEntries\": " + b(EN.CancelEntries) + ", \"flattenAtDailyLoss\": " + b(EN.FlattenAtDailyLoss) + ", \"flattenLockedFills\": " + b(EN.FlattenLockedFills) + ", \"blockAddToLoser\": " + b(EN.BlockAddToLoser) + ", \"lockSitOut\": " + b(EN.LockSitOut) + ", \"lockBanked\": " + b(EN.LockBanked) + ", \"lockStepBack\": " + b(EN.LockStepBack) + ", \"lockCooldown\": " + b(EN.LockCooldown) + "},");
            var F = Prompts.Filters;
            sb.AppendLine("  \"filters\": {\"vrocOn\": " + (F.VrocOn ? "true" : "false") + ", \"vrocMax\": " + N(F.VrocMax) + ", \"rsiOn\": " + (F.RsiOn ? "true" : "false") + ", \"rsiMid\": " + N(F.RsiMid) + ", \"rsiTimeframe\": " + F.RsiTimeframe + ", \"rsiMode\": " + MiniJson.Quote(F.RsiMode) + ", \"adxOn\": " + (F.AdxOn ? "true" : "false") + ", \"adxMin\": " + N(F.AdxMin) + "},");
            var P = Prompts;
            sb.AppendLine("  \"prompts\": {\"extendedAtr\": " + N(P.ExtendedAtr) + ", \"chaseAtr\": " + N(P.ChaseAtr) + ", \"sitOutAfterLossSec\": " + N(P.SitOutAfterLossSec) + ", \"sitOutDayLossPct\": " + N(P.SitOutDayLossPct) + ", \"hysteresisAtr\": " + N(P.HysteresisAtr) + ", \"sounds\": " + (P.Sounds ? "true" : "false") + ",");
            sb.AppendLine("    \"chaseNote\": " + MiniJson.Quote(P.ChaseNote) + ", \"stretchNote\": " + MiniJson.Quote(P.StretchNote) + ", \"zoneNote\": " + MiniJson.Quote(P.ZoneNote) + ",");
            sb.AppendLine("    \"deepNote\": " + MiniJson.Quote(P.DeepNote) + ", \"turningNote\": " + MiniJson.Quote(P.TurningNote) + ", \"streakNote\": " + MiniJson.Quote(P.StreakNote) + ",");
            sb.AppendLine("    \"stepBackStreak\": " + P.StepBackStreak + ", \"stepBackMinutes\": " + N(P.StepBackMinutes) + ",");
            sb.AppendLine("    \"deepAtr\": " + N(P.DeepAtr) + ", \"turningMinutes\": " + N(P.TurningMinutes) + ", \"turningPlan\": " + MiniJson.Quote(P.TurningPlan) + ",");
            sb.AppendLine("    \"entryAtr\": " + N(P.EntryAtr) + ",");
            sb.AppendLine("    \"cutPts\": " + N(P.CutPts) + ", \"typicalWinPts\": " + N(P.TypicalWinPts) + ", \"stopAtr\": " + N(P.StopAtr) + ",");
            // Each point value goes through N, and hit labels are written as quoted strings in the
            // same order.
            sb.AppendLine("    \"targetPts\": [" + string.Join(", ", System.Linq.Enumerable.Select(P.TargetPts, N)) + "], \"targetHit\": [" + string.Join(", ", System.Linq.Enumerable.Select(P.TargetHit, MiniJson.Quote)) + "]}");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal point under any system locale. The format
        /// drops trailing zeros and rounds past six decimals, so 0.25 is "0.25", 3.0 is "3" and
        /// 0.1234567 is "0.123457".
        /// </summary>
        static string N(double d) { return d.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Example: 360 gives "06:00" and 1439 gives "23:59".
        /// </summary>
        static string Hhmm(int min) { return (min / 60).ToString("00") + ":" + (min % 60).ToString("00"); }

        /// <summary>
        /// A key present with the wrong JSON type falls back to the default without any warning;
        /// the same holds for Num and Bool below.
        /// </summary>
        static string Str(System.Collections.Generic.Dictionary<string, object> d, string k, string def)
        { object o; return (d.TryGetValue(k, out o) && o is string) ? (string)o : def; }
        /// <summary>
        /// Only double values pass, so a number stored as a string, such as "600", is ignored.
        /// </summary>
        static double Num(System.Collections.Generic.Dictionary<string, object> d, string k, double def)
        { object o; return (d.TryGetValue(k, out o) && o is double) ? (double)o : def; }
        static bool Bool(System.Collections.Generic.Dictionary<string, object> d, string k, bool def)
        { object o; return (d.TryGetValue(k, out o) && o is bool) ? (bool)o : def; }
        /// <summary>
        /// Non-string items are dropped without warning. A present but empty array yields an empty
        /// list rather than the default.
        /// </summary>
        static System.Collections.Generic.List<string> StrList(System.Collections.Generic.Dictionary<string, object> d, string k, System.Collections.Generic.List<string> def)
        {
            object o;
            if (!d.TryGetValue(k, out o) || !(o is System.Collections.Generic.List<object>)) return def;
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<string>((System.Collections.Generic.List<object>)o));
        }
        /// <summary>
        /// NaN is treated as out of range and replaced by lo. In-range values pass through
        /// unchanged and add no warning. Example: lo 0, hi 30 and v 45 give 30 and one warning
        /// naming the field.
        /// </summary>
        static double Clamp(double v, double lo, double hi, string name, System.Collections.Generic.List<string> w)
        {
            if (double.IsNaN(v) || v < lo || v > hi)
            {
                w.Add(name + " out of range (" + v + "); clamped to [" + lo + "," + hi + "]");
                return Math.Max(lo, Math.Min(hi, double.IsNaN(v) ? lo : v));
            }
            return v;
        }
        /// <summary>
        /// Accepts exactly one colon with integer hours 0 to 23 and minutes 0 to 59, and returns
        /// minutes since midnight. So "9:05" gives 545, while "24:00" or "06:00:00" fall back to
        /// def with a warning.
        /// </summary>
        static int ParseHhmm(string s, int def, System.Collections.Generic.List<string> w)
        {
            var parts = (s ?? "").Split(':');
            int h, m;
            if (parts.Length == 2 && int.TryParse(parts[0], out h) && int.TryParse(parts[1], out m)
                && h >= 0 && h < 24 && m >= 0 && m < 60) return h * 60 + m;
            w.Add("Bad time '" + s + "'; using default");
            return def;
        }
    }
}
