/*
 * Tests the coach's settings as NinjaTrader starts it: the default config.json and the printed
 * warnings at start, the window's setters (saved, shown in Snapshot, kept over Restart, refused
 * out of range), practice accounts, the accounts window's choices and watched list, and the
 * report window's copy of the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;
using TelteRio.Core;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// This runs in the shared "Coach" collection because the coach and the account list are
    /// static.
    /// </summary>
    [Collection("Coach")]
    public class CoachSettingsTests : CoachFixture
    {
        /// <summary>
        /// APEX-7 has no group and no limits, so it takes the default day limits.
        /// </summary>
        private const string TwoAccounts = @"{""accounts"": [{""name"": ""Sim101"", ""group"": ""Sim""}, {""name"": ""APEX-7""}]}";

        private string Cfg { get { return Path.Combine(DataDir, "config.json"); } }

        /// <summary>
        /// The config is read back from disk, with warnings discarded, to check what was saved
        /// rather than what is held in memory.
        /// </summary>
        private CoachConfig Saved() { return CoachConfig.FromJson(File.ReadAllText(Cfg), new List<string>()); }

        private static string Output(Action act)
        {
            TextWriter old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            // The console writer is restored in the finally even if act throws.
            try { act(); } finally { Console.SetOut(old); }
            return w.ToString();
        }

        private static string[] Rows(CoachSnapshot s)
        {
            // Each watched account becomes one space-joined row, in config order. An empty group
            // leaves two spaces, as in "APEX-7  600".
            return s.Accounts.Select(a => string.Join(" ", a.Name, a.Group, a.Limit, a.Banking, a.Enforce, a.FlattenAtTarget, a.Connected)).ToArray();
        }

        private static object[] Shown(CoachSnapshot s)
        {
            // These are all the window's settings in one array. Each check is written as its name
            // followed by its On flag.
            return new object[] { s.RiskUsd, s.TargetR, s.MaxContracts, s.AtrBracket, s.CfgVrocMax, s.CfgAdxMin,
                string.Join("|", s.Checks.Select(c => c.Name + c.On)), string.Join("|", Rows(s)) };
        }

        [Fact]
        public void Start_WritesDefaultConfig_AndPrintsTheWarning()
        {
            // Start runs inside Output so that the start-up warning is captured.
            string printed = Output(() => Start());
            Assert.Same(Coach, DragonTradeCoach.Instance);
            Assert.Contains("Dragon Trade Coach config: No config found; wrote defaults (Sim101 only)", printed);
            // The file written is exactly the default config serialized, with nothing else.
            Assert.Equal(CoachConfig.Defaults().ToJson(), File.ReadAllText(Cfg));
            // The default row is Sim101 in group Sim, daily loss 600, banking 400, no enforce, no
            // flatten at target, connected.
            Assert.Equal(new[] { "Sim101 Sim 600 400 False False True" }, Rows(Coach.Snapshot()));
        }

        [Fact]
        public void Setters_Save_ShowInSnapshot_AndSurviveRestart()
        {
            Start(TwoAccounts);
            Assert.Null(Coach.SetBracket(250, 2, 3));
            Assert.Null(Coach.SetDayLimits("Sim101", 800, 500));
            Assert.Null(Coach.SetEnforce("Sim101", true));
            Assert.Null(Coach.SetFlattenAtTarget("Sim101", true));
            Assert.Null(Coach.SetFilterLevels(150, 25));
            // Turning VROC on and then off leaves it off, so the last call for a filter wins.
            Coach.SetFilter("VROC", true);
            Coach.SetFilter("ADX", true);
            Coach.SetFilter("VROC", false);
            // APEX-7 shows not connected because only Sim101 is in Account.All.
            var want = new object[] { 250.0, 2.0, 3, true, 150.0, 25.0, "VROCFalse|ADXTrue",
                "Sim101 Sim 800 500 True True True|APEX-7  600 400 False False False" };
            Assert.Equal(want, Shown(Coach.Snapshot()));

            CoachConfig c = Saved();
            PromptConfig p = c.Prompts;
            // The setters change only the account named: APEX-7's enforce stays false. The saved
            // bracket mode "atr" matches AtrBracket true in Snapshot.
            Assert.Equal(new object[] { 250.0, 2.0, 3, "atr", 150.0, 25.0, false, true, 800.0, 500.0, true, true, false },
                new object[] { p.RiskUsd, p.TargetR, p.MaxContracts, p.BracketMode, p.Filters.VrocMax, p.Filters.AdxMin, p.Filters.VrocOn,
                    p.Filters.AdxOn, c.Accounts[0].DailyLoss, c.Accounts[0].Banking, c.Accounts[0].Enforce, c.Accounts[0].FlattenAtTarget, c.Accounts[1].Enforce });
            // Restart reloads config.json, so an unchanged view shows the settings were saved.
            Coach.Restart();
            Assert.Equal(want, Shown(Coach.Snapshot()));

            // Choosing a watched account makes it active and marks the choice as made in the UI.
            Coach.SetActiveAccount("APEX-7");
            CoachSnapshot s = Coach.Snapshot();
            Assert.Equal(new object[] { "APEX-7", true, false, true }, new object[] { s.ActiveAccount, s.ActiveFromUi, s.Accounts[0].Active, s.Accounts[1].Active });
            // An unknown name clears the active account instead of returning an error.
            Coach.SetActiveAccount("Nope");
            s = Coach.Snapshot();
            Assert.Equal(new object[] { "", false }, new object[] { s.ActiveAccount, s.ActiveFromUi });
        }

        [Fact]
        public void NullAccount_SetsEveryWatchedAccount()
        {
            Start(TwoAccounts);
            // A null account name applies the value to every watched account.
            Assert.Null(Coach.SetDayLimits(null, 900, 300));
            Assert.Null(Coach.SetEnforce(null, true));
            Assert.Null(Coach.SetFlattenAtTarget(null, true));
            Assert.Equal(new[] { "Sim101 Sim 900 300 True True True", "APEX-7  900 300 True True False" }, Rows(Coach.Snapshot()));
        }

        [Fact]
        public void Setters_RefuseOutOfRangeValuesAndUnknownAccounts_AndChangeNothing()
        {
            Start(TwoAccounts);
            string before = File.ReadAllText(Cfg);
            object[] shown = Shown(Coach.Snapshot());
            // Each refused call returns its message. NaN is refused just like an out-of-range
            // value.
            Assert.Equal(new[] { "Risk $ must be 0 to 1000000", "Target R must be 0.25 to 10", "Max contracts must be 0 to 1000",
                "Daily loss must be 50 to 100000", "Day target must be 0 to 100000", "VROC must be -100 to 500", "VROC must be -100 to 500",
                "ADX must be 5 to 80", "Unknown account Nope", "Unknown account Nope", "Unknown account Nope" },
                new[] { Coach.SetBracket(-1, 2, 3), Coach.SetBracket(250, 0.2, 3), Coach.SetBracket(250, 2, 1001),
                    Coach.SetDayLimits("Sim101", 49, 400), Coach.SetDayLimits("Sim101", 600, -1), Coach.SetFilterLevels(501, 20),
                    Coach.SetFilterLevels(double.NaN, 20), Coach.SetFilterLevels(0, 4.9), Coach.SetDayLimits("Nope", 800, 500),
                    Coach.SetEnforce("Nope", true), Coach.SetFlattenAtTarget("Nope", true) });
            // Neither the file nor the view changes after the refused calls, so a refused setter
            // saves nothing.
            Assert.Equal(before, File.ReadAllText(Cfg));
            Assert.Equal(shown, Shown(Coach.Snapshot()));
        }

        // Calibration writes its notes onto the running prompt settings; a save must not put them
        // in place of what the user wrote.
        [Fact]
        public void Save_KeepsTheUsersOwnPromptSettings()
        {
            // The user's config sets only a zone note, and every other prompt setting takes its
            // default.
            Start(@"{""prompts"": {""zoneNote"": ""wait for the pullback""}}");
            // SetFilter saves the config, which must keep the user's zone note alongside the new
            // filter flag.
            Coach.SetFilter("VROC", true);
            CoachConfig c = Saved();
            Assert.True(c.Prompts.Filters.VrocOn);
            Assert.Equal("wait for the pullback", c.Prompts.ZoneNote);
        }

        [Fact]
        public void IsPracticeAccount_BySimOrPlaybackNameOrGroup()
        {
            // The lower-case "sim101" counts, so the name match ignores case. A Sim or Playback
            // group also counts, while MySim and group Live do not.
            Assert.Equal(new[] { true, true, true, true, false, false },
                new[] { DragonTradeCoach.IsPracticeAccount("sim101", ""), DragonTradeCoach.IsPracticeAccount("Playback101", null),
                    DragonTradeCoach.IsPracticeAccount("APEX-7", "Sim"), DragonTradeCoach.IsPracticeAccount("APEX-7", "Playback"),
                    DragonTradeCoach.IsPracticeAccount("APEX-7", "Live"), DragonTradeCoach.IsPracticeAccount("MySim", null) });
        }

        [Fact]
        public void AccountChoices_EveryAccountWithInCoachConnectedAndTradedRecently()
        {
            // The platform knows APEX-7, but its connection is Disconnected.
            Account.All.Add(new Account { Name = "APEX-7", Connection = new Connection { Status = ConnectionStatus.Disconnected } });
            Directory.CreateDirectory(Path.Combine(DataDir, "logs"));
            // This fill is ten days before the test day, and APEX-7 is still not marked as traded
            // recently.
            File.WriteAllText(Path.Combine(DataDir, "logs", "fills_20261205.csv"), "time_et,account\n2026-12-05 10:00:00,APEX-7\n");
            // The bar at 09:00 gives the market order a price to fill at.
            History(Day.AddHours(9), 1, i => 21000);
            Start(@"{""accounts"": [{""name"": ""Sim101"", ""group"": ""Sim""}, {""name"": ""Gone1"", ""group"": ""Eval""}]}");
            // Sim101's fill today is what makes it count as traded recently.
            Submit(Sim, OrderAction.Buy, 1);
            // Gone1 is watched but not on the platform, so it shows as not connected.
            Assert.Equal(new[] { "Sim101 Sim True True True", "APEX-7  False False False", "Gone1 Eval True False False" },
                Coach.AccountChoices().Select(c => string.Join(" ", c.Name, c.Group, c.InCoach, c.Connected, c.TradedRecently)));
        }

        [Fact]
        public void SetWatchedAccounts_KeepsStayingSettings_AddsDefaults_RefusesAnEmptySet()
        {
            Account.All.Add(new Account { Name = "APEX-7" });
            Start(@"{""accounts"": [{""name"": ""Sim101"", ""group"": ""Sim"", ""dailyLoss"": 800, ""enforce"": true}, {""name"": ""Old1""}]}");
            string before = File.ReadAllText(Cfg);
            // Only blank names are given, so the call is refused and the file stays as it was.
            Assert.Equal("Pick at least one account to watch", Coach.SetWatchedAccounts(new[] { " ", "" }));
            Assert.Equal(before, File.ReadAllText(Cfg));

            // The second "sim101" is dropped as a duplicate regardless of case, and Old1 is
            // dropped because it isn't listed. The message names the accounts in the order given.
            Assert.Equal("Watching Sim101, APEX-7, Sim202", Coach.SetWatchedAccounts(new[] { "Sim101", "APEX-7", "sim101", "Sim202" }));
            // Sim101 keeps its daily loss of 800 and its enforce setting. New accounts get the
            // default limits, and Sim202 is not connected because the platform doesn't know it.
            var want = new[] { "Sim101 Sim 800 400 True False True", "APEX-7  600 400 False False True", "Sim202  600 400 False False False" };
            Assert.Equal(want, Rows(Coach.Snapshot()));
            Coach.Restart();
            Assert.Equal(want, Rows(Coach.Snapshot()));
        }

        [Fact]
        public void SetWatchedAccounts_KeepsTheOpenPositionOfAnAccountThatStays()
        {
            History(Day.AddHours(9), 1, i => 21000);
            Start();
            Submit(Sim, OrderAction.Buy, 1);
            Assert.Equal("LONG 1 MNQ 12-26 @ 21000.00", Coach.Snapshot().Accounts[0].Position);
            Coach.SetWatchedAccounts(new[] { "Sim101", "APEX-7" });
            // Replacing the watched list keeps the open position of an account that stays on it.
            Assert.Equal("LONG 1 MNQ 12-26 @ 21000.00", Coach.Snapshot().Accounts[0].Position);
        }

        [Fact]
        public void ReportSettingsCopy_CarriesLimitsAndRuleSettings()
        {
            Start(@"{""accounts"": [{""name"": ""Sim101"", ""dailyLoss"": 700, ""banking"": 350}], ""rules"": {""scalpCooldownMinutes"": 9},
                ""prompts"": {""extendedAtr"": 0.4, ""chaseAtr"": 1.1, ""stepBackStreak"": 4, ""sitOutAfterLossSec"": 300}}");
            // The copy is taken before SetDayLimits, so it keeps the daily loss of 700 afterwards.
            ReportSettings r = Coach.ReportSettingsCopy();
            Coach.SetDayLimits("Sim101", 900, 500);
            // APEX-7 isn't configured, so it gets the default 600 and 400. The config's
            // extendedAtr shows up as ZoneAtr and sitOutAfterLossSec as SitOutSeconds.
            Assert.Equal(new object[] { 700.0, 350.0, 600.0, 400.0, 9.0, 300.0, 0.4, 1.1, 4 },
                new object[] { r.DailyLossFor("Sim101!Sim"), r.BankingFor("Sim101"), r.DailyLossFor("APEX-7"), r.BankingFor("APEX-7"),
                    r.CooldownMinutes, r.SitOutSeconds, r.ZoneAtr, r.ChaseAtr, r.StepBackStreak });
        }
    }
}
