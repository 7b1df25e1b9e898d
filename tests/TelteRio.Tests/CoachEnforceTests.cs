/*
 * Tests the account tags (OK, NOT CONNECTED, SIT OUT, BANKED, STEP BACK, COOL-DOWN and the LOCK
 * forms under enforce mode), the enforce acting code called directly (the licence is never valid
 * here): cancelled entries and adds to a loser, flatten and lock at the daily loss, flatten at the
 * target; that nothing acts unlicensed through the normal events; and ResetLocks.
 */
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using Xunit;

namespace TelteRio.Tests
{
    /// <summary>
    /// xUnit runs the classes of the "Coach" collection one after another, not in parallel, so no
    /// two of these tests drive a coach at the same time.
    /// </summary>
    [Collection("Coach")]
    public class CoachEnforceTests : CoachFixture
    {
        // Sim101 with a daily loss of 100 and a target of 50 unless the account text says otherwise.
        const string Small = "'name': 'Sim101', 'dailyLoss': 100, 'banking': 50";

        /// <summary>
        /// Two hours of rising 1m history, 07:01 to 09:00 and ending at 20029.75, go in before
        /// Start. Single quotes are swapped for double quotes so the JSON can be written without
        /// escapes.
        /// </summary>
        void Go(string account, string rest = "")
        {
            History(Day.AddHours(7).AddMinutes(1), 120, i => 20000 + i * 0.25);
            Start(("{'accounts': [" + account + "]" + rest + "}").Replace('\'', '"'));
        }

        /// <summary>
        /// The clock and price move first, so the market order goes in at 09:00 plus m minutes and
        /// at that price.
        /// </summary>
        Order At(double m, double price, OrderAction a, int qty = 1)
        {
            Play(Day.AddHours(9).AddMinutes(m), price);
            return Submit(Sim, a, qty);
        }

        /// <summary>
        /// Single throws unless exactly one snapshot account has this name.
        /// </summary>
        string Tag(string account = "Sim101") { return Coach.Snapshot().Accounts.Single(a => a.Name == account).Tag; }

        /// <summary>
        /// Net quantity over all positions, with shorts counted negative.
        /// </summary>
        int Position() { return Sim.Positions.Sum(p => p.MarketPosition == MarketPosition.Short ? -p.Quantity : p.Quantity); }

        /// <summary>
        /// Field 19 of the last row of the day's trade log, where the flatten reason is written.
        /// </summary>
        string Notes() { return File.ReadAllLines(Path.Combine(DataDir, "logs", "trades_20261215.csv")).Last().Split(',')[19]; }

        [Fact]
        public void Tags_FromTheDayAndTheConnection()
        {
            // Both moves are 25 points from the 20030 entry. The move up reaches the banking level
            // of 50, while the move down gives only SIT OUT, short of the daily loss. A lost
            // connection then outranks SIT OUT.
            Go("{" + Small + "}, {'name': 'Sim102'}");
            Assert.Equal("OK", Tag());
            Assert.Equal("NOT CONNECTED", Tag("Sim102"));
            At(1, 20030, OrderAction.Buy);
            Play(Day.AddHours(9).AddMinutes(2), 20055);
            Assert.Equal("BANKED", Tag());
            Play(Day.AddHours(9).AddMinutes(3), 20005);
            Assert.Equal("SIT OUT", Tag());
            Sim.Connection.Status = ConnectionStatus.Disconnected;
            Assert.Equal("NOT CONNECTED", Tag());
        }

        [Fact]
        public void Tags_FromTheTimers()
        {
            // A 5-point loss gives SIT OUT. The next trade, a win, gives COOL-DOWN, which is gone
            // two minutes later. A second straight win gives STEP BACK, which is cleared eleven
            // minutes after the close.
            Go("{'name': 'Sim101'}", ", 'rules': {'scalpCooldownMinutes': 3}");
            At(1, 20030, OrderAction.Buy);
            At(2, 20025, OrderAction.Sell);
            Play(Day.AddHours(9).AddMinutes(4), 20025);
            Assert.Equal("SIT OUT", Tag());
            At(5, 20030, OrderAction.Buy);
            At(6, 20040, OrderAction.Sell);
            Assert.Equal("COOL-DOWN", Tag());
            Play(Day.AddHours(9).AddMinutes(8), 20040);
            Assert.Equal("OK", Tag());
            At(9, 20040, OrderAction.Buy);
            At(10, 20050, OrderAction.Sell);
            Assert.Equal("STEP BACK", Tag());
            Play(Day.AddHours(9).AddMinutes(21), 20050);
            Assert.Equal("OK", Tag());
        }

        [Fact]
        public void Tags_UnderEnforce_AreLocksWhereTheirSwitchIsOn()
        {
            // With lockCooldown off, COOL-DOWN stays plain, while BANKED and SIT OUT take the LOCK
            // prefix. Closing the +30 trade at its entry price takes BANKED away. SetEnforce
            // returns null on success.
            Go("{" + Small + "}", ", 'enforce': {'lockCooldown': false}");
            Assert.Null(Coach.SetEnforce("Sim101", true));
            Assert.Equal("Unknown account Nope", Coach.SetEnforce("Nope", true));
            At(1, 20030, OrderAction.Buy);
            Play(Day.AddHours(9).AddMinutes(2), 20060);
            Assert.Equal("LOCK: BANKED", Tag());
            At(3, 20030, OrderAction.Sell);
            Assert.Equal("COOL-DOWN", Tag());
            At(4, 20030, OrderAction.Buy);
            At(5, 20020, OrderAction.Sell);
            Assert.Equal("LOCK: SIT OUT", Tag());
        }

        [Fact]
        public void EnforceOrder_CancelsNewEntriesWhileLocked_NeverAStop()
        {
            // EnforceOrder returns true only when it has cancelled the order. The sell stop
            // reduces the long and stays, the new Entry buy is cancelled, and the buy named AI is
            // left working.
            Go("{" + Small + ", 'enforce': true}");
            At(1, 20030, OrderAction.Buy);
            Play(Day.AddHours(9).AddMinutes(2), 20060);
            Order stop = Submit(Sim, OrderAction.Sell, 1, "Stop1", OrderType.StopMarket, 20020);
            Order add = Submit(Sim, OrderAction.Buy, 1, "Entry", OrderType.Limit, 20050);
            Order copier = Submit(Sim, OrderAction.Buy, 1, "AI", OrderType.Limit, 20050);
            Assert.Equal("LOCK: BANKED", Tag());
            Assert.True(Coach.EnforceOrder("Sim101", add));
            Assert.False(Coach.EnforceOrder("Sim101", stop));
            Assert.False(Coach.EnforceOrder("Sim101", copier));
            Assert.Equal(new[] { OrderState.Working, OrderState.Cancelled, OrderState.Working }, new[] { stop, add, copier }.Select(o => o.OrderState));
        }

        // Whether an order only reduces comes from NinjaTrader's position, which also holds a
        // position opened before the coach started.
        [Fact]
        public void EnforceOrder_LeavesTheStopOfAPositionOpenedBeforeTheCoachStarted()
        {
            // This long is bought before Start. After the day's own buy and sell it is still open,
            // and its stop survives the SIT OUT lock.
            History(Day.AddHours(7).AddMinutes(1), 120, i => 20000 + i * 0.25);
            Submit(Sim, OrderAction.Buy, 1);
            Start(("{'accounts': [{" + Small + ", 'enforce': true}]}").Replace('\'', '"'));
            At(1, 20030, OrderAction.Buy);
            At(2, 20020, OrderAction.Sell);
            Assert.Equal("LOCK: SIT OUT", Tag());
            Order stop = Submit(Sim, OrderAction.Sell, 1, "Stop1", OrderType.StopMarket, 20000);
            Assert.False(Coach.EnforceOrder("Sim101", stop));
            Assert.Equal(OrderState.Working, stop.OrderState);
        }

        [Fact]
        public void EnforceOrder_CancelsAnAddToALoserPastTheAllowedCount()
        {
            // No daily loss or target is set, so the tag stays OK. The first limit add to the
            // losing long is allowed; once a market add has filled, the next limit add is
            // cancelled.
            Go("{'name': 'Sim101', 'enforce': true}");
            At(1, 20030, OrderAction.Buy);
            Play(Day.AddHours(9).AddMinutes(2), 20020);
            Order first = Submit(Sim, OrderAction.Buy, 1, "Entry", OrderType.Limit, 20010);
            Assert.False(Coach.EnforceOrder("Sim101", first));
            At(3, 20020, OrderAction.Buy);
            Play(Day.AddHours(9).AddMinutes(4), 20010);
            Order second = Submit(Sim, OrderAction.Buy, 1, "Entry", OrderType.Limit, 20000);
            Assert.Equal("OK", Tag());
            Assert.True(Coach.EnforceOrder("Sim101", second));
            Assert.Equal((OrderState.Working, OrderState.Cancelled), (first.OrderState, second.OrderState));
        }

        [Fact]
        public void EnforceDay_AtTheDailyLoss_FlattensAndLocksUntil1800()
        {
            // 45 points down does nothing. 50 points down reaches the daily loss of 100, so
            // EnforceDay flattens, writes the note and locks until 18:00; the lock still holds at
            // 17:59.
            Go("{" + Small + ", 'enforce': true}");
            At(1, 20030, OrderAction.Buy);
            Play(Day.AddHours(9).AddMinutes(2), 19985);
            Coach.EnforceDay("Sim101");
            Assert.Equal(1, Position());
            Play(Day.AddHours(9).AddMinutes(3), 19980);
            Coach.EnforceDay("Sim101");
            Assert.Equal(0, Position());
            Assert.Equal("flattened: daily loss", Notes());
            Assert.Equal("LOCK: DAILY LOSS", Tag());
            Play(Day.AddHours(17).AddMinutes(59), 19980);
            Assert.Equal("LOCK: DAILY LOSS", Tag());
            Play(Day.AddHours(18), 19980);
            Assert.Equal("OK", Tag());
        }

        // The window's Restart button must not lift a daily-loss lock or change the day: trades
        // flattened at the daily loss or at the target count live and after Restart.
        [Theory]
        [InlineData(", 'enforce': true", 19980, -100.0, "LOCK: DAILY LOSS", "1 trades  0W/1L  streak 0")]
        [InlineData(", 'flattenAtTarget': true", 20060, 60.0, "BANKED", "1 trades  1W/0L  streak 1")]
        public void EnforcedDailyLoss_SurvivesRestart(string flatten, double price, double day, string tag, string stats)
        {
            // The day P&L shows two account units per point: 50 points down is -100 and 30 points
            // up is 60.
            Go("{" + Small + flatten + "}");
            At(1, 20030, OrderAction.Buy);
            Play(Day.AddHours(9).AddMinutes(3), price);
            Coach.EnforceDay("Sim101");
            var before = Coach.Snapshot().Accounts[0];
            Coach.Restart();
            var after = Coach.Snapshot().Accounts[0];
            Assert.Equal((0, day, tag, stats), (Position(), before.DayPnl, before.Tag, before.Stats));
            Assert.Equal((day, tag, stats), (after.DayPnl, after.Tag, after.Stats));
        }

        [Fact]
        public void EnforceDay_FlattensAtTheTarget_OnlyWithFlattenAtTarget()
        {
            // Enforce is off here. Flattening at the target depends only on the flattenAtTarget
            // switch, which SetFlattenAtTarget turns on and then returns null.
            Go("{" + Small + "}");
            At(1, 20030, OrderAction.Buy);
            Play(Day.AddHours(9).AddMinutes(2), 20060);
            Coach.EnforceDay("Sim101");
            Assert.Equal(1, Position());
            Assert.Null(Coach.SetFlattenAtTarget("Sim101", true));
            Coach.EnforceDay("Sim101");
            Assert.Equal(0, Position());
            Assert.Equal("flattened: target", Notes());
        }

        [Fact]
        public void Unlicensed_NothingActsThroughTheEvents()
        {
            // Enforce and flattenAtTarget are both on, but there is no licence. The limit entry
            // placed under the lock stays working and all three buys fill, leaving 3 long.
            Go("{" + Small + ", 'enforce': true, 'flattenAtTarget': true}");
            At(1, 20030, OrderAction.Buy);
            Play(Day.AddHours(9).AddMinutes(2), 19970);
            Assert.Equal("LOCK: SIT OUT", Tag());
            Order entry = Submit(Sim, OrderAction.Buy, 1, "Entry", OrderType.Limit, 19960);
            Submit(Sim, OrderAction.Buy, 1);
            At(3, 20100, OrderAction.Buy);
            Assert.False(Coach.Licensed);
            Assert.Equal(OrderState.Working, entry.OrderState);
            Assert.Equal(3, Position());
        }

        [Fact]
        public void ResetLocks_ClearsAPracticeAccount_RefusesALiveOne()
        {
            // Live1 is added to Account.All before Start. A reset on Sim101 returns null and
            // zeroes its day P&L and stats, while Live1 is refused although it never traded.
            Account.All.Add(new Account { Name = "Live1" });
            Go("{'name': 'Sim101', 'enforce': true}, {'name': 'Live1', 'enforce': true}");
            At(1, 20030, OrderAction.Buy);
            At(2, 20020, OrderAction.Sell);
            Assert.Equal("LOCK: SIT OUT", Tag());
            Assert.Null(Coach.ResetLocks("Sim101"));
            Assert.Equal("OK", Tag());
            Assert.Equal((0.0, "0 trades  0W/0L  streak 0"), (Coach.Snapshot().Accounts[0].DayPnl, Coach.Snapshot().Accounts[0].Stats));
            string refusal = Coach.ResetLocks("Live1");
            Assert.Contains("Live1 is live", refusal);
        }
    }
}
