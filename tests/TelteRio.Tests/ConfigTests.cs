/*
 * Tests the config file: CoachConfig.Load, FromJson (clamping, missing keys, bad accounts),
 * the ToJson round trip, and the MiniJson reader and quoter underneath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// Every test passes its own warnings list and checks those warnings as closely as the values,
    /// because FromJson and Load report what they changed through that list rather than by
    /// throwing.
    /// </summary>
    public class ConfigTests
    {
        /// <summary>
        /// Load is called three times on one path: when the file is missing, when it exists, and
        /// when it is corrupt; each call's warnings are checked alone.
        /// </summary>
        [Fact]
        public void Load_WritesDefaultsWhenMissing_ReadsThemBack_AndFallsBackOnABrokenFile()
        {
            // The using block disposes the TempDir even when an assertion throws part way through.
            using (var tmp = new TempDir())
            {
                // The "sub" folder does not exist yet, so the File.Exists check also shows that
                // Load creates the missing folder before it writes the defaults.
                string path = Path.Combine(tmp.Dir, "sub", "config.json");
                var w = new List<string>();
                // The list of warnings is filled by Load; the returned config is the defaults it
                // wrote.
                var first = CoachConfig.Load(path, w);
                Assert.True(File.Exists(path));
                // Assert.Single checks that there is exactly one warning and returns it for the
                // prefix check.
                Assert.StartsWith("No config found; wrote defaults", Assert.Single(w));
                Assert.Equal("Sim101", Assert.Single(first.Accounts).Name);

                // Clearing the list means the second load's warnings are counted on their own;
                // none are expected once the file exists.
                w.Clear();
                var again = CoachConfig.Load(path, w);
                Assert.Empty(w);
                // Comparing the ToJson output compares every serialized setting at once, so the
                // file written on the first call must read back as exactly the defaults.
                Assert.Equal(CoachConfig.Defaults().ToJson(), again.ToJson());

                // "[1, 2]" is valid JSON with an array at the root, so this reaches the "root must
                // be an object" failure and not a parse error.
                File.WriteAllText(path, "[1, 2]");
                var broken = CoachConfig.Load(path, w);
                Assert.Equal("Config load failed (root must be an object); using safe defaults (Sim101 only).", Assert.Single(w));
                Assert.Equal("Sim", Assert.Single(broken.Accounts).Group);
            }
        }

        /// <summary>
        /// One document puts nearly every key out of range. Values are clamped or replaced, never
        /// rejected, and each change adds a warning.
        /// </summary>
        [Fact]
        public void FromJson_ClampsOutOfRangeValuesWithAWarning()
        {
            var w = new List<string>();
            var c = CoachConfig.FromJson(@"{""warmupBars"": 7000, ""baselineDays"": -3,
                ""accounts"": [{""name"": ""A"", ""dailyLoss"": -20, ""banking"": 200000}],
                ""rules"": {""maxAddsToLoser"": 2.7, ""noStopSeconds"": 0, ""windowStart"": ""24:00"", ""windowEnd"": ""9:05"",
                           ""levels"": {""R1"": ""Off"", ""R3"": ""Maybe""}},
                ""filters"": {""vrocMax"": 900, ""rsiTimeframe"": 3, ""rsiMode"": ""x"", ""adxMin"": 1},
                ""bracket"": {""tickSize"": 0, ""mode"": ""atr"", ""targetR"": 20},
                ""prompts"": {""extendedAtr"": 1.5, ""chaseAtr"": 1.0, ""sitOutDayLossPct"": 50, ""turningPlan"": ""x"",
                             ""targetPts"": [3, -1, ""x"", 8, 600, 12, 15, 20, 25], ""targetHit"": [""50%""]}}", w);

            var p = c.Prompts;
            // The expected values are boxed with their own types, so an int setting read back as a
            // double would fail. Traces: 7000 becomes 5000; dailyLoss -20 is reported as 20 and
            // clamped up to 50; 2.7 adds becomes 2; "9:05" becomes 9*60+5 = 545; "24:00" is not
            // accepted and yields 360; R1 takes "Off" while R3 keeps "Notify".
            Assert.Equal(new object[] { 5000, 0, 50.0, 100000.0, 2, 1.0, 360, 545, "Off", "Notify" },
                new object[] { c.WarmupBars, c.BaselineDays, c.Accounts[0].DailyLoss, c.Accounts[0].Banking, c.Rules.MaxAddsToLoser,
                    c.Rules.NoStopSeconds, c.Rules.WindowStartMin, c.Rules.WindowEndMin, c.Rules.Level("R1"), c.Rules.Level("R3") });
            // vrocMax 900 falls to 500, rsiTimeframe 3 becomes 1, adxMin 1 rises to 5, tickSize 0
            // becomes 0.0001, targetR 20 falls to 10, and the unknown strings for rsiMode and
            // turningPlan give "pullback" and "counter".
            Assert.Equal(new object[] { 500.0, 1, "pullback", 5.0, 0.0001, "atr", 10.0, 1.5, 1.0, "counter" },
                new object[] { p.Filters.VrocMax, p.Filters.RsiTimeframe, p.Filters.RsiMode, p.Filters.AdxMin, p.TickSize,
                    p.BracketMode, p.TargetR, p.ChaseAtr, p.SitOutDayLossPct, p.TurningPlan });
            // From [3, -1, "x", 8, 600, 12, 15, 20, 25], five values remain. The negative entry,
            // the string, 600 and 25 are dropped.
            Assert.Equal(new double[] { 3, 8, 12, 15, 20 }, p.TargetPts);
            // A targetHit list whose length differs from targetPts is kept as given; it only
            // produces the warning checked below.
            Assert.Equal(new[] { "50%" }, p.TargetHit);
            Assert.Contains("warmupBars out of range (7000); clamped to [100,5000]", w);
            Assert.Contains("A.dailyLoss out of range (20); clamped to [50,100000]", w);
            Assert.Contains("Ignored level 'Maybe' for R3", w);
            Assert.Contains("chaseAtr out of range (1); clamped to [1.5,10]", w);
            Assert.Contains("prompts.targetHit should have one entry per targetPts", w);
            // The exact count makes the test fail on any extra or missing warning, not only on the
            // five messages checked above.
            Assert.Equal(17, w.Count);
        }

        /// <summary>
        /// An empty object changes nothing except the accounts, which warn and fall back to Sim101.
        /// That fallback must serialize the same as Defaults for the first assertion to hold.
        /// </summary>
        [Fact]
        public void FromJson_KeepsDefaultsForMissingKeys()
        {
            var w = new List<string>();
            Assert.Equal(CoachConfig.Defaults().ToJson(), CoachConfig.FromJson("{}", w).ToJson());
            Assert.Equal("No accounts in config; monitoring Sim101 only.", Assert.Single(w));

            // A partial section keeps every other key of that section.
            var c = CoachConfig.FromJson(@"{""rules"": {""maxAddsToLoser"": 3, ""levels"": {""R10"": ""Notify""}},
                ""prompts"": {""cutPts"": 4}, ""regimeAppliesTo"": []}", w);
            // Only maxAddsToLoser, the R10 level and cutPts come from the JSON. The other values,
            // such as noStopSeconds 10, window end 960, R1 "Block" and chaseAtr 0.75, keep the
            // defaults of their sections.
            Assert.Equal(new object[] { 3, 10.0, 960, "Notify", "Block", 4.0, 0.75 }, new object[] { c.Rules.MaxAddsToLoser, c.Rules.NoStopSeconds,
                c.Rules.WindowEndMin, c.Rules.Level("R10"), c.Rules.Level("R1"), c.Prompts.CutPts, c.Prompts.ChaseAtr });
            Assert.Equal(new double[] { 5, 8, 12 }, c.Prompts.TargetPts);
            // An explicit empty array replaces the default list, so an empty list is a real
            // setting and does not count as a missing key.
            Assert.Empty(c.RegimeAppliesTo);
        }

        /// <summary>
        /// Bad account entries are skipped one by one. A non-object, a missing name and a
        /// non-string name (7) each give one warning, and the valid account after them is still
        /// read.
        /// </summary>
        [Fact]
        public void FromJson_SkipsBadAccountsAndKeepsTheRest()
        {
            var w = new List<string>();
            var c = CoachConfig.FromJson(@"{""accounts"": [5, {""group"": ""Sim""}, {""name"": 7},
                {""name"": ""Apex1"", ""dailyLoss"": -500, ""maxDrawdown"": -2500, ""enforce"": true, ""flattenAtTarget"": ""yes""}]}", w);
            var a = Assert.Single(c.Accounts);
            // Negative dailyLoss and maxDrawdown are read as 500 and 2500. Banking is absent and
            // becomes 400. The string "yes" is not a boolean, so FlattenAtTarget stays false.
            Assert.Equal(new object[] { "Apex1", 500.0, 400.0, 2500.0, true, false },
                new object[] { a.Name, a.DailyLoss, a.Banking, a.MaxDrawdown, a.Enforce, a.FlattenAtTarget });
            Assert.Equal(new[] { "Skipped non-object account entry", "Skipped account with no name", "Skipped account with no name" }, w);
            // The lower-case name with a "!Group" suffix must resolve to the same Apex1 instance,
            // not to a copy.
            Assert.Same(a, c.Find("apex1!Group"));
        }

        /// <summary>
        /// Every setting is moved off its default, including strings that need escaping, an empty
        /// list, a zero and a negative value. A round trip that dropped any of them would show in
        /// the output.
        /// </summary>
        [Fact]
        public void ToJson_ThenFromJson_KeepsEverySetting()
        {
            var c = CoachConfig.Defaults();
            // The quote and backslash in TradingHours exercise MiniJson.Quote's escaping on the
            // way out and Parse's unescaping on the way back.
            c.RegimeInstrument = "NQ 03-27"; c.TradingHours = "CME \"US\"\\Index"; c.WarmupBars = 900;
            c.RegimeAppliesTo = new List<string> { "ES" }; c.ManualOrderNames = new List<string> { "Entry" };
            c.CopierOrderNames = new List<string> { "Copy", "AI" }; c.ExternalOrderNames = new List<string>();
            // Add appends after the default Sim101, so this account is Accounts[1] in the checks
            // below.
            c.Accounts.Add(new AccountConfig { Name = "Apex\t2", Group = "G", DailyLoss = 1250.5, Banking = 0,
                MaxDrawdown = 2500, DrawdownType = "EOD", Enforce = true, FlattenAtTarget = true });
            var r = c.Rules;
            r.MaxAddsToLoser = 0; r.AddRequiresStop = false; r.StopGraceSeconds = 7; r.NoStopSeconds = 45;
            r.RevengeSeconds = 300; r.WindowStartMin = 545; r.WindowEndMin = 1439; r.R9Enabled = true;
            r.ScalpCooldownMinutes = 2.5; r.Levels["R8"] = "Off"; r.Levels["R11"] = "Block";
            var e = c.Enforce;
            // A chained assignment sets all four enforcement flags to false in one statement.
            e.CancelEntries = e.FlattenAtDailyLoss = e.FlattenLockedFills = e.BlockAddToLoser = false;
            e.LockSitOut = e.LockBanked = e.LockStepBack = e.LockCooldown = false;
            var f = c.Prompts.Filters;
            f.VrocOn = f.RsiOn = f.AdxOn = true; f.VrocMax = -20; f.RsiMid = 40; f.RsiTimeframe = 5; f.RsiMode = "trend"; f.AdxMin = 25;
            c.UsePersonalStats = false; c.BaselineDays = 10;
            var p = c.Prompts;
            p.BracketMode = "atr"; p.StopTicks = 40; p.TargetTicks = 80; p.TickSize = 0.1; p.TargetR = 1.5; p.RiskUsd = 350; p.MaxContracts = 4;
            p.ExtendedAtr = 0.3; p.ChaseAtr = 0.9; p.SitOutAfterLossSec = 60; p.SitOutDayLossPct = 0.4; p.HysteresisAtr = 0.1;
            p.Sounds = true; p.ChaseNote = "c"; p.StretchNote = "s"; p.ZoneNote = "z"; p.DeepNote = "d"; p.TurningNote = "t";
            p.StreakNote = "k"; p.StepBackStreak = 3; p.StepBackMinutes = 15; p.DeepAtr = 0.6; p.TurningMinutes = 30;
            p.TurningPlan = "resume"; p.EntryAtr = 0.2; p.CutPts = 5.5; p.TypicalWinPts = 9.25; p.StopAtr = 0.45;
            p.TargetPts = new double[] { 4, 9 }; p.TargetHit = new[] { "60%", "30%" };

            var w = new List<string>();
            string json = c.ToJson();
            var back = CoachConfig.FromJson(json, w);
            // No warnings means every chosen value is inside FromJson's ranges, so nothing was
            // clamped on the way back.
            Assert.Empty(w);
            // Equal JSON alone would also pass if ToJson omitted a setting on both sides, so the
            // line after it checks four values directly, among them the tab in the account name.
            Assert.Equal(json, back.ToJson());
            Assert.Equal(new object[] { "Apex\t2", 1250.5, 545, "Block" },
                new object[] { back.Accounts[1].Name, back.Accounts[1].DailyLoss, back.Rules.WindowStartMin, back.Rules.Level("R11") });
        }

        [Fact]
        public void MiniJson_ReadsNestedValuesAndEscapes()
        {
            var root = (Dictionary<string, object>)MiniJson.Parse(
                " {\"a\": [1, -2.5e1, {\"b\": null}], \"c\": true, \"d\": false, \"e\": {}, \"s\": \"q\\\"\\\\\\/\\n\\t\\u0041\"} ");
            var a = (List<object>)root["a"];
            // Every number comes back as a double: 1 as 1.0, and -2.5e1 as -25.0 through the
            // exponent.
            Assert.Equal(new object[] { 1.0, -25.0 }, a.Take(2));
            // A JSON null is kept as a key whose value is null, not left out of the dictionary.
            Assert.Null(((Dictionary<string, object>)a[2])["b"]);
            Assert.Equal(true, root["c"]);
            Assert.Equal(false, root["d"]);
            Assert.Empty((Dictionary<string, object>)root["e"]);
            Assert.Equal("q\"\\/\n\tA", root["s"]);

            string odd = "x\"y\\z\n\r\t\b\f\u0001é";
            Assert.Equal("\"x\\\"y\\\\z\\n\\r\\t\\b\\f\\u0001é\"", MiniJson.Quote(odd));
            // Parsing the quoted text must give back the exact original string.
            Assert.Equal(odd, MiniJson.Parse(MiniJson.Quote(odd)));
            // A null string is written as an empty JSON string, so Quote never writes the literal
            // null.
            Assert.Equal("\"\"", MiniJson.Quote(null));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("{")]
        [InlineData("{a: 1}")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{\"a\": 1 \"b\": 2}")]
        [InlineData("[1,]")]
        [InlineData("[1 2]")]
        [InlineData("\"open")]
        [InlineData("\"\\x\"")]
        [InlineData("\"\\u12\"")]
        [InlineData("tru")]
        [InlineData("1.2.3")]
        [InlineData("{} x")]
        public void MiniJson_MalformedTextThrowsFormatException(string json)
        {
            // Every failure must surface as a FormatException, including null input, so callers
            // need to catch only that one type.
            Assert.Throws<FormatException>(() => MiniJson.Parse(json));
        }
    }
}
